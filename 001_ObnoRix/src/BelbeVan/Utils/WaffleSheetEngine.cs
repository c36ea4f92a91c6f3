/*
 * Cuts two families of sheet surfaces, U and V, into interlocking half-lap waffle panels. Solve
 * first thickens every U and V input into a solid panel. It then intersects each U mid-surface
 * with each V mid-surface, and for every open joint curve builds one slot cutter per panel, with
 * the two slots opening in opposite directions along the joint, plus optional tool-radius relief
 * cylinders. Cutters are gathered per panel index and only subtracted at the end by ApplyCutters,
 * which falls back through several boolean strategies and finally a split. Every step records
 * problems in the result's Log and adds a per-joint entry to Report instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BelbeVan.Utils
{
    /// <summary>
    /// Cắt hai nhóm vạt Brep (U và V) thành hệ lưới waffle bằng mối ghép half-lap.
    ///
    /// Mặt giữa được offset đối xứng thành tấm dày `thickness`. Tại mỗi đường
    /// giao, mỗi tấm bị trừ một rãnh mở về một phía của mối giao; rãnh rộng
    /// theo `thickness + gap` và tăng theo 1/sin(góc) khi hai tấm nghiêng nhau.
    /// </summary>
    public static class WaffleSheetEngine
    {
        /// <param name="surfacesU">Các tấm nhóm U.</param>
        /// <param name="surfacesV">Các tấm nhóm V.</param>
        public static WaffleSheetResult Solve(
            IReadOnlyList<Brep> surfacesU,
            IReadOnlyList<Brep> surfacesV,
            WaffleSheetOptions options)
        {
            // The result object collects the output geometry, and its Log is passed into every
            // helper that can fail.
            var result = new WaffleSheetResult();
            // The tolerance is floored at 1e-9, so a zero or negative option still gives non-zero
            // thresholds such as tol * 20.
            double tol = Math.Max(options.Tolerance, 1e-9);
            double t = options.Thickness;
            // The base slot clearance is the sheet thickness plus the fit gap. For example, t = 6
            // and gap = 0.5 give 6.5.
            double clearance = t + options.Gap;
            // The minimum angle is clamped to 0.1–89 degrees and stored as a sine threshold. For
            // example, 30 degrees gives 0.5. Joints below this threshold are still cut but are
            // flagged.
            double sinOk = Math.Sin(Clamp(options.MinAngleDegrees, 0.1, 89.0) * Math.PI / 180.0);

            // Panel lists keep the same index as the inputs, and failed builds stay as null
            // entries, so panelU[iu] and cutU[iu] always refer to the same sheet.
            var panelU = new List<Brep>(surfacesU.Count);
            var panelV = new List<Brep>(surfacesV.Count);
            for (int i = 0; i < surfacesU.Count; i++)
                panelU.Add(BuildPanel(surfacesU[i], t, tol, $"U{i}", result.Log));
            for (int j = 0; j < surfacesV.Count; j++)
                panelV.Add(BuildPanel(surfacesV[j], t, tol, $"V{j}", result.Log));

            // Each panel gets its own cutter list. The lists are filled joint by joint and only
            // consumed by ApplyCutters after all pairs are done.
            var cutU = Enumerable.Range(0, surfacesU.Count)
                .Select(_ => new List<Brep>()).ToArray();
            var cutV = Enumerable.Range(0, surfacesV.Count)
                .Select(_ => new List<Brep>()).ToArray();
            // The reference direction is used only when it is valid and longer than tol. Otherwise
            // it becomes Unset, and PreferPlus falls back to the joint's dominant axis.
            var reference = options.Reference;
            if (reference.IsValid && reference.Length > tol)
                reference.Unitize();
            else
                reference = Vector3d.Unset;

            // Every U sheet is tested against every V sheet. Inputs that are null or invalid, or
            // whose panel could not be built, are skipped on either side.
            for (int iu = 0; iu < surfacesU.Count; iu++)
            {
                var midU = surfacesU[iu];
                if (midU == null || !midU.IsValid || panelU[iu] == null)
                    continue;
                // Reach is the bounding-box diagonal plus the extension. It is used as the
                // half-length of the slot wall curves, so the walls run past the whole sheet.
                double reachU = ReachOf(midU, options.CutExtension);
                for (int iv = 0; iv < surfacesV.Count; iv++)
                {
                    var midV = surfacesV[iv];
                    if (midV == null || !midV.IsValid || panelV[iv] == null)
                        continue;
                    double reachV = ReachOf(midV, options.CutExtension);
                    // One sheet pair can meet along several separate curves, and each curve
                    // becomes its own joint with its own report entry.
                    foreach (var joint in JointCurves(midU, midV, tol))
                    {
                        var info = new WaffleJointInfo { IndexU = iu, IndexV = iv };
                        var start = joint.PointAtStart;
                        var end = joint.PointAtEnd;
                        // The chord from start to end defines the joint axis. On a closed curve
                        // start equals end, so Unitize fails and the joint is skipped.
                        var along = end - start;
                        if (!along.Unitize())
                        {
                            result.Log.Add($"U{iu}-V{iv}: đường giao khép kín, không phải mối half-lap.");
                            continue;
                        }
                        // The midpoint is taken by arc length. It anchors the normals, the slot
                        // bottom and the direction arrows.
                        var mid = MidPoint(joint);
                        // Deviation is the largest distance of the curve's samples from the
                        // straight chord. It is reported only and does not change the cut.
                        info.Deviation = ChordDeviation(joint, start, along);

                        // The normals come from the face nearest the midpoint, so on a multi-face
                        // sheet only that face's orientation matters.
                        var normalU = NormalAt(midU, mid);
                        var normalV = NormalAt(midV, mid);
                        if (!normalU.Unitize() || !normalV.Unitize())
                        {
                            result.Log.Add($"U{iu}-V{iv}: không xác định được pháp tuyến tấm.");
                            continue;
                        }
                        // With unit normals, the cross-product length is sin θ. The absolute dot
                        // product gives cos θ regardless of which way either sheet faces.
                        // Perpendicular sheets give sin 1 and cos 0.
                        double sinTheta = Vector3d.CrossProduct(normalU, normalV).Length;
                        double cosTheta = Math.Abs(normalU * normalV);
                        // Asin maps the angle into 0–90 degrees, so a 120-degree crossing is
                        // reported as 60.
                        info.AngleDegrees = Math.Asin(Math.Min(1.0, sinTheta)) * 180.0 / Math.PI;

                        // Near-parallel sheets are skipped because the slot width is divided by
                        // sinTheta further down.
                        if (sinTheta <= 1e-6)
                        {
                            result.Log.Add($"U{iu}-V{iv}: hai tấm gần song song, không tạo rãnh.");
                            continue;
                        }

                        // A tilted sheet needs extra room of t·cos θ. For example, t = 6, gap =
                        // 0.5 and θ = 60° give 6.5 + 3 = 9.5, and a width of 9.5 / 0.866 ≈ 10.97
                        // along the sheet. At 90° the width stays 6.5.
                        double slotClear = clearance + t * cosTheta;
                        // A too-sharp joint is still cut. The note and log only record the widened
                        // slot.
                        if (sinTheta < sinOk)
                        {
                            info.Note = string.Format(CultureInfo.InvariantCulture,
                                "goc nho hon {0:0.#} do, ranh rong {1:0.0}",
                                options.MinAngleDegrees, slotClear / sinTheta);
                            result.Log.Add($"U{iu}-V{iv}: góc quá nhọn, rãnh rộng "
                                + (slotClear / sinTheta).ToString("0.0", CultureInfo.InvariantCulture) + ".");
                        }

                        // Endpoints count as lying on a sheet's open boundary within 20 × tol.
                        double endTol = tol * 20.0;
                        bool endOfU = TouchesNakedEdge(midU, end, endTol);
                        bool endOfV = TouchesNakedEdge(midV, end, endTol);
                        bool startOfU = TouchesNakedEdge(midU, start, endTol);
                        bool startOfV = TouchesNakedEdge(midV, start, endTol);
                        // bothEnds means U can open toward the joint's end and V toward its start,
                        // because each slot then runs out through its own sheet's boundary.
                        // bothStarts is the mirrored case.
                        bool bothEnds = endOfU && startOfV;
                        bool bothStarts = startOfU && endOfV;
                        bool plus;
                        // When both arrangements fit, the choice comes from the reference or the
                        // dominant axis, and Flip inverts it.
                        if (bothEnds && bothStarts)
                            plus = PreferPlus(along, reference) ^ options.Flip;
                        else if (bothEnds)
                            plus = true;
                        else if (bothStarts)
                            plus = false;
                        else
                        {
                            // When neither arrangement fits, one sheet overhangs the other at both
                            // ends. The slot is still made, using the same preference, and the
                            // overhang is noted.
                            plus = PreferPlus(along, reference) ^ options.Flip;
                            info.Note = Join(info.Note, "co ranh ho thua ngoai vung chong");
                            result.Log.Add($"U{iu}-V{iv}: một tấm dài hơn tấm kia ở cả hai đầu; "
                                + "vẫn ráp được nhưng rãnh sẽ hở thừa ra ngoài vùng chồng.");
                        }

                        // Closed sheets have no naked edge for a slot to exit through. The joint
                        // is marked not assemblable, but cutting continues.
                        bool hostHasNaked = HasNakedEdge(midU);
                        bool otherHasNaked = HasNakedEdge(midV);
                        info.Assemblable = hostHasNaked && otherHasNaked;
                        if (!info.Assemblable)
                        {
                            info.Note = Join(info.Note, "mat kin, khong co mep ho de xe ranh");
                            result.Log.Add($"U{iu}-V{iv}: mặt kín, rãnh không có mép hở nào "
                                + "để chạy ra.");
                        }

                        // The two slots open in opposite directions along the joint, so each sheet
                        // drops onto the other from its own side.
                        var openU = plus ? along : -along;
                        var openV = -openU;
                        // This value is passed as the overlap, which pushes each slot bottom past
                        // the midpoint so the two slots overlap. For example, gap 0.5 gives 0.25,
                        // with a floor of 5 × tol.
                        var halfClearance = Math.Max(5.0 * tol, options.Gap * 0.5);

                        // Relief cylinders are gathered per joint and attached to the panels only
                        // if both main cutters succeed.
                        var reliefU = new List<Brep>();
                        var reliefV = new List<Brep>();
                        // The slot clearance and the wall clearance are passed in the callee's
                        // order. Here the overlap argument is the small halfClearance value, and
                        // the callee's wallClearance argument receives clearance.
                        var cutU1 = BuildCutter(midU, midV, joint, mid, normalU, openU,
                            slotClear, clearance, sinTheta, t, reachU, halfClearance,
                            options, tol, out double wU, reliefU, result.Log, $"U{iu}-V{iv} (U)");
                        // The V cutter mirrors the U call, with the sheets swapped, V's normal and
                        // reach, and the opposite opening direction.
                        var cutV1 = BuildCutter(midV, midU, joint, mid, normalV, openV,
                            slotClear, clearance, sinTheta, t, reachV, halfClearance,
                            options, tol, out double wV, reliefV, result.Log, $"U{iu}-V{iv} (V)");
                        // The reported width is the larger of the two final widths, after any
                        // widening for curved sheets.
                        info.SlotWidth = Math.Max(wU, wV);

                        // If either cutter fails, neither panel is cut at this joint, its reliefs
                        // are dropped, and the joint is reported as not assemblable.
                        if (cutU1 == null || cutV1 == null)
                        {
                            info.Note = Join(info.Note, "khong dung duoc cutter");
                            info.Assemblable = false;
                            result.Report.Add(info);
                            continue;
                        }

                        // Cutters are only collected here. The actual subtraction happens once per
                        // panel in ApplyCutters.
                        cutU[iu].Add(cutU1);
                        cutV[iv].Add(cutV1);
                        cutU[iu].AddRange(reliefU);
                        cutV[iv].AddRange(reliefV);
                        // Copies go to the preview output, separate from the instances that
                        // ApplyCutters subtracts.
                        result.Cutters.Add(cutU1.DuplicateBrep());
                        result.Cutters.Add(cutV1.DuplicateBrep());
                        result.Joints.Add(joint);

                        // The arrows show each sheet's opening direction. Their length is half the
                        // joint length but never less than the clearance.
                        double mark = Math.Max(joint.GetLength() * 0.5, clearance);
                        result.ArrowsU.Add(new Line(mid, mid + openU * mark));
                        result.ArrowsV.Add(new Line(mid, mid + openV * mark));
                        result.Report.Add(info);
                    }
                }
            }

            // Subtraction runs last, so every panel receives all of its cutters in one batch.
            result.ResultU = ApplyCutters(panelU, cutU, tol, "U", result.Log);
            result.ResultV = ApplyCutters(panelV, cutV, tol, "V", result.Log);
            return result;
        }

        /// <summary>
        /// Các đường giao giữa mặt giữa tấm U và tấm V, đã nối lại và bỏ đoạn quá ngắn.
        /// </summary>
        private static IEnumerable<Curve> JointCurves(Brep midU, Brep midV, double tol)
        {
            // Meeting curves use a looser tolerance of 10 × tol. Joining uses twice that, and the
            // minimum length is 10 × meetTol, which is 100 × tol.
            double meetTol = tol * 10.0;
            // A failed intersection or no hits ends the lazy sequence with nothing.
            if (!Intersection.BrepBrep(midU, midV, meetTol, out var hits, out _) || hits == null)
                yield break;
            // Fragments are joined into whole joint curves. If JoinCurves returns null, the raw
            // hits are used as they are.
            var joined = Curve.JoinCurves(hits.Where(c => c != null && c.IsValid), meetTol * 2.0) ?? hits;
            foreach (var joint in joined)
            {
                if (joint == null || !joint.IsValid)
                    continue;
                // Very short curves are dropped because they cannot carry a slot.
                if (joint.GetLength() <= meetTol * 10.0)
                    continue;
                yield return joint;
            }
        }

        /// <summary>
        /// Builds the slot solid for one sheet at one joint. It splits the host face with two side
        /// walls and a bottom line, picks the region on the opening side, and thickens it through
        /// the panel. It returns null with a log entry at any failed step. slotWidth reports the
        /// final width, and any relief cylinders are appended to reliefs.
        /// </summary>
        private static Brep BuildCutter(
            Brep host, Brep other, Curve joint, Point3d mid,
            Vector3d hostNormal, Vector3d open,
            double slotClearance, double wallClearance, double sinTheta,
            double thickness, double reach, double overlap,
            WaffleSheetOptions options, double tol, out double slotWidth,
            ICollection<Brep> reliefs, ICollection<string> log, string tag)
        {
            // Chiều rộng rãnh đo dọc tấm tăng theo 1/sinθ.
            slotWidth = slotClearance / sinTheta;
            // Only the face nearest the joint midpoint is slotted, so on multi-face hosts the
            // cutter lies on that one face.
            var face = NearestFace(host, mid);
            if (face == null)
            {
                log.Add($"{tag}: không tìm được mặt chứa mối giao.");
                return null;
            }

            // Hướng mở rãnh chiếu vào mặt tấm chứa.
            var planarOpen = open - hostNormal * (open * hostNormal);
            // Projecting the opening direction onto the sheet plane fails only when that direction
            // is parallel to the sheet normal.
            if (!planarOpen.Unitize())
            {
                log.Add($"{tag}: hướng ráp trùng pháp tuyến tấm.");
                return null;
            }
            // Normal × opening direction gives the in-sheet direction across the slot. The plus
            // and minus sides are measured along it.
            var width = Vector3d.CrossProduct(hostNormal, planarOpen);
            if (!width.Unitize())
            {
                log.Add($"{tag}: không dựng được khung rãnh.");
                return null;
            }

            // Khi một trong hai tấm không phẳng, nới rãnh theo vệt giao của
            // tấm kia trên tấm này.
            Curve plus = null;
            Curve minus = null;
            // Flat pairs keep the straight symmetric slot. Only when a sheet is curved or
            // multi-face are the actual crossing traces measured for widening.
            if (!IsSinglePlanar(host, tol) || !IsSinglePlanar(other, tol))
            {
                WallTraces(host, face, other, mid, planarOpen, width,
                    wallClearance, thickness, reach, tol, out plus, out minus);
            }

            // The walls start at ±slotWidth / 2 around the axis. The traces can only move them
            // outward, never narrow the slot.
            double halfPlus = slotWidth * 0.5;
            double halfMinus = -slotWidth * 0.5;
            if (plus != null)
                halfPlus = Math.Max(halfPlus,
                    ExtremeOffset(plus, face, mid, planarOpen, width, true));
            if (minus != null)
                halfMinus = Math.Min(halfMinus,
                    ExtremeOffset(minus, face, mid, planarOpen, width, false));

            // The walls follow the host surface, or are straight lines on planar faces, offset by
            // the signed half-widths.
            var wallPlus = SurfaceWall(face, mid, planarOpen, width, halfPlus, reach, tol);
            var wallMinus = SurfaceWall(face, mid, planarOpen, width, halfMinus, reach, tol);
            // The width is recomputed from the possibly asymmetric walls. For example, +6 and
            // −5.49 give 11.49.
            slotWidth = halfPlus - halfMinus;

            // Đáy rãnh lùi `overlap` qua điểm giữa mối giao; mặt tấm được tách
            // bằng hai thành rãnh và đường cắt đáy.
            var junction = mid - planarOpen * overlap;
            // The bottom cut is the plane through the pulled-back junction point, perpendicular to
            // the opening direction.
            var joinPlane = new Plane(junction, planarOpen);
            var bounds = new List<Curve> { wallPlus, wallMinus };
            // The whole host is intersected with this plane, so the bottom curve spans the sheet.
            // If no curve results, a straight line across the slot is used instead.
            if (Intersection.BrepPlane(host, joinPlane, tol, out var edges, out _)
                && edges != null && edges.Length > 0)
            {
                bounds.AddRange(edges.Where(c => c != null && c.IsValid));
            }
            else
            {
                // Không cắt được tấm bằng mặt phẳng đáy: dùng đoạn thẳng ngang.
                bounds.Add(StraightWall(junction, width, Math.Max(slotWidth, reach)));
            }

            Brep trimmed;
            try
            {
                // The split must produce at least two faces, otherwise no slot region was
                // separated.
                trimmed = face.Split(bounds, tol);
            }
            catch
            {
                trimmed = null;
            }
            if (trimmed == null || trimmed.Faces.Count < 2)
            {
                log.Add($"{tag}: không tách được vệt rãnh trên mặt tấm.");
                return null;
            }

            // The probe point lies inside the slot strip on the opening side of the bottom, and it
            // selects which split face becomes the cutter.
            var probe = ProbePoint(joint, mid, planarOpen, overlap, slotWidth);
            // The match distance scales with the slot. It is a quarter of the width, with a floor
            // of 20 × tol.
            var part = FaceContaining(trimmed, probe, Math.Max(tol * 20.0, slotWidth * 0.25));
            if (part == null)
            {
                log.Add($"{tag}: không định vị được vùng rãnh sau khi tách.");
                return null;
            }

            // Đùn vùng rãnh về hai phía, dày hơn tấm một chút để cắt xuyên.
            double halfThickness = thickness * 0.5
                + Math.Max(thickness * 0.25, 10.0 * tol);
            // halfThickness is t/2 + max(t/4, 10·tol). For t = 6 that is 3 + 1.5 = 4.5 per side, a
            // 9-thick cutter for a 6-thick panel, so the cut passes through both skins.
            Brep cutter;
            try
            {
                // The slot region is offset to both sides and capped into a solid. An exception or
                // an invalid result is treated as failure.
                cutter = Brep.CreateFromOffsetFace(part, halfThickness, tol, true, true);
            }
            catch
            {
                cutter = null;
            }
            if (cutter == null || !cutter.IsValid)
            {
                log.Add($"{tag}: không đùn được vùng rãnh thành cutter solid.");
                return null;
            }

            // Khoét lỗ dao phay ở hai góc đáy rãnh.
            if (options.ToolRadius > tol)
            {
                // One relief is made for each bottom corner: +1 uses the plus wall and −1 the
                // minus wall.
                foreach (int side in new[] { 1, -1 })
                {
                    var anchor = junction + width * (side > 0 ? halfPlus : halfMinus);
                    // The tool axis points diagonally into the slot, away from the wall and toward
                    // the opening side. The center sits one tool radius along it from the corner.
                    var toolAxis = planarOpen - width * side;
                    if (!toolAxis.Unitize())
                        continue;
                    var center = anchor + toolAxis * options.ToolRadius;
                    // The cylinder runs along the sheet normal from −halfThickness to
                    // +halfThickness, the same span as the cutter.
                    var relief = new Cylinder(
                        new Circle(new Plane(center - hostNormal * halfThickness, hostNormal),
                            options.ToolRadius),
                        halfThickness * 2.0).ToBrep(true, true);
                    if (relief != null && relief.IsValid)
                        reliefs.Add(relief);
                }
            }
            return cutter;
        }

        /// <summary>
        /// Finds, on each side of the slot axis, the curve where the other sheet's side walls cross
        /// this sheet and that reaches farthest from the axis. Either output stays null when no
        /// trace is found on that side.
        /// </summary>
        private static void WallTraces(
            Brep host, BrepFace hostFace, Brep other, Point3d mid,
            Vector3d along, Vector3d across, double wallClearance, double thickness, double reach,
            double tol, out Curve plus, out Curve minus)
        {
            plus = null;
            minus = null;
            var otherFace = NearestFace(other, mid);
            if (otherFace == null)
                return;
            // The host is tested at its mid-surface and at both skins, ±t/2, so crossings anywhere
            // through the thickness widen the slot.
            var hostBodies = new List<Brep> { host };
            foreach (double d in new[] { thickness * 0.5, -thickness * 0.5 })
            {
                var body = OffsetWall(hostFace, d, tol);
                if (body != null)
                    hostBodies.Add(body);
            }

            // Offset mặt tấm kia ra hai phía wallClearance/2, lấy giao với tấm
            // này và giữ vệt xa nhất về mỗi phía của rãnh.
            double maxPlus = 0.0;
            double maxMinus = 0.0;
            // Traces whose closest point lies farther across than this bound are ignored. For
            // example, clearance 6.5, t = 6 and reach 100 give 12.5 × 4 + 50 = 100.
            double bound = (wallClearance + thickness) * 4.0 + reach * 0.5;
            // The other sheet's face is offset by ±wallClearance / 2 to stand in for its side
            // walls plus the fit clearance.
            foreach (double d in new[] { wallClearance * 0.5, -wallClearance * 0.5 })
            {
                var body = OffsetWall(otherFace, d, tol);
                if (body == null)
                    continue;
                foreach (var hb in hostBodies)
                {
                    if (!Intersection.BrepBrep(hb, body, tol * 10.0, out var hits, out _)
                        || hits == null)
                        continue;
                    foreach (var hit in hits.Where(c => c != null && c.IsValid))
                    {
                        if (hit.GetLength() <= tol * 10.0)
                            continue;
                        if (!hit.ClosestPoint(mid, out double tm))
                            continue;
                        var onHit = hit.PointAt(tm);
                        // The sign of the closest point's offset along the across direction
                        // decides the side. A value of zero counts as the plus side.
                        double sign = (onHit - mid) * across;
                        // Bỏ các vệt nằm quá xa vùng rãnh.
                        if (Math.Abs(sign) > bound)
                            continue;
                        double extentPlus = ExtremeOffset(hit, hostFace, mid, along, across, true);
                        double extentMinus = ExtremeOffset(hit, hostFace, mid, along, across, false);
                        if (sign >= 0)
                        {
                            // The running extremes start at 0, so a trace only counts if it
                            // reaches outward on its own side.
                            if (extentPlus > maxPlus)
                            {
                                maxPlus = extentPlus;
                                plus = hit;
                            }
                        }
                        else if (extentMinus < maxMinus)
                        {
                            maxMinus = extentMinus;
                            minus = hit;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Offsets the untrimmed underlying surface, so the result ignores the face's trim
        /// boundary. A planar surface is moved along its plane normal, while a curved one uses
        /// Surface.Offset. Any exception gives null.
        /// </summary>
        private static Brep OffsetWall(BrepFace face, double distance, double tol)
        {
            try
            {
                var surface = face.UnderlyingSurface();
                if (surface.TryGetPlane(out var plane, tol))
                {
                    var brep = surface.ToBrep();
                    if (brep == null)
                        return null;
                    brep.Transform(Transform.Translation(plane.Normal * distance));
                    return brep;
                }
                return surface.Offset(distance, tol)?.ToBrep();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trừ các cutter khỏi từng tấm: thử hợp nhất cutter rồi trừ một lượt,
        /// trừ bản chưa hợp nhất, trừ tuần tự, cuối cùng là split.
        /// </summary>
        private static List<Brep> ApplyCutters(
            IReadOnlyList<Brep> panels, IReadOnlyList<List<Brep>> cutters,
            double tol, string group, ICollection<string> log)
        {
            var result = new List<Brep>();
            for (int i = 0; i < panels.Count; i++)
            {
                var panel = panels[i];
                if (panel == null)
                    continue;
                var tools = cutters[i];
                // Panels without cutters are passed through as copies.
                if (tools.Count == 0)
                {
                    result.Add(panel.DuplicateBrep());
                    continue;
                }
                // Hợp nhất các khối trên cùng tấm trước khi trừ.
                var tools0 = tools;
                // Union is tried only when there are several cutters, and its result is kept only
                // if every piece is valid.
                if (tools.Count > 1)
                {
                    Brep[] aggregated = null;
                    try
                    {
                        aggregated = Brep.CreateBooleanUnion(tools, tol);
                    }
                    catch
                    {
                    }
                    if (aggregated != null && aggregated.Length > 0
                        && aggregated.All(b => b != null && b.IsValid))
                    {
                        tools0 = aggregated.ToList();
                    }
                }
                var cut = Difference(panel, tools0, tol);
                // The raw cutter list is retried only when the union actually replaced it.
                if (cut == null && !ReferenceEquals(tools0, tools))
                {
                    cut = Difference(panel, tools, tol);
                    if (cut != null)
                        log.Add($"{group}{i}: boolean trên cutter đã hợp nhất thất bại; đã trừ bản chưa hợp nhất.");
                }
                if (cut == null)
                {
                    // In sequential mode, each cutter that fails is skipped while the others still
                    // apply.
                    cut = Sequential(panel, tools0, tol);
                    if (cut != null)
                        log.Add($"{group}{i}: boolean một lượt thất bại; đã trừ tuần tự.");
                }
                if (cut == null)
                {
                    Brep[] split;
                    try
                    {
                        // As a last resort, the panel is split by the cutters and the largest
                        // valid piece is kept.
                        split = panel.Split(tools0, tol) ?? Array.Empty<Brep>();
                    }
                    catch
                    {
                        split = Array.Empty<Brep>();
                    }
                    cut = LargestValid(split);
                    log.Add(cut == null
                        ? $"{group}{i}: boolean và split đều thất bại; giữ tấm chưa cắt."
                        : $"{group}{i}: boolean thất bại; đã dùng split fallback.");
                }
                // If everything fails, the uncut panel is kept. Null panels are skipped entirely,
                // so output indices shift relative to the inputs whenever a panel failed to build.
                result.Add((cut ?? panel).DuplicateBrep());
            }
            return result;
        }

        private static Brep Difference(
            Brep panel, IEnumerable<Brep> tools, double tol)
        {
            try
            {
                // From several resulting pieces only the largest valid one is kept. An exception
                // or no valid piece gives null.
                var pieces = Brep.CreateBooleanDifference(new[] { panel }, tools, tol, false);
                return LargestValid(pieces ?? Array.Empty<Brep>());
            }
            catch
            {
                return null;
            }
        }

        private static Brep Sequential(Brep panel, IEnumerable<Brep> tools, double tol)
        {
            // Returns null only when no single cutter could be subtracted. Otherwise it returns
            // the panel with all the cutters that succeeded removed.
            var current = panel;
            bool any = false;
            foreach (var tool in tools)
            {
                var next = Difference(current, new[] { tool }, tol);
                if (next != null)
                {
                    current = next;
                    any = true;
                }
            }
            return any ? current : null;
        }

        /// <summary>
        /// Dựng tấm solid: Brep đặc được giữ nguyên, mặt giữa được offset đối
        /// xứng thành tấm dày `thickness`; nhiều mặt thì union rồi chọn khối lớn nhất.
        /// </summary>
        private static Brep BuildPanel(Brep source, double thickness, double tol,
            string tag, ICollection<string> log)
        {
            // Null, invalid or face-less input gives a null panel and a log entry.
            if (source == null || !source.IsValid || source.Faces.Count == 0)
            {
                log.Add($"{tag}: Brep không hợp lệ.");
                return null;
            }
            // Input that is already solid is used as the panel without thickening.
            if (source.IsSolid)
                return source.DuplicateBrep();

            var halves = new List<Brep>();
            foreach (var face in source.Faces)
            {
                Brep body;
                try
                {
                    // Each face is offset both ways by t/2 and capped, giving a slab of thickness
                    // t centred on the mid-surface.
                    body = Brep.CreateFromOffsetFace(face, thickness * 0.5, tol, true, true);
                }
                catch
                {
                    body = null;
                }
                if (body != null && body.IsValid)
                    halves.Add(body);
            }
            if (halves.Count == 0)
            {
                log.Add($"{tag}: không offset được mặt giữa thành tấm solid.");
                return null;
            }
            if (halves.Count == 1)
                return halves[0];

            Brep[] merged = null;
            try
            {
                // The per-face slabs are unioned. If the union does not give exactly one body,
                // this is logged, and the largest union piece, or else the largest slab, is
                // returned.
                merged = Brep.CreateBooleanUnion(halves, tol);
            }
            catch
            {
            }
            if (merged == null || merged.Length != 1)
            {
                log.Add($"{tag}: mặt giữa gồm {source.Faces.Count} mặt; rãnh chỉ "
                    + "dựng trên mặt chứa mối giao.");
            }
            return LargestValid(merged ?? Array.Empty<Brep>()) ?? LargestValid(halves);
        }

        /// <summary>Độ dài đủ phủ toàn bộ tấm, cộng phần kéo dài thêm.</summary>
        private static double ReachOf(Brep brep, double extension)
        {
            // For example, a 100 × 50 × 0 box gives 111.8 plus the extension. A negative extension
            // is treated as 0.
            return brep.GetBoundingBox(true).Diagonal.Length + Math.Max(0.0, extension);
        }

        private static Curve StraightWall(Point3d origin, Vector3d direction, double reach)
        {
            // A straight segment of length 2 × reach centered on origin.
            return new LineCurve(origin - direction * reach, origin + direction * reach);
        }

        /// <summary>
        /// Thành rãnh nằm trên mặt thực của tấm, cách trục rãnh `half` theo
        /// phương ngang; mặt phẳng thì dùng đoạn thẳng.
        /// </summary>
        private static Curve SurfaceWall(BrepFace face, Point3d origin,
            Vector3d along, Vector3d across, double half, double reach, double tol)
        {
            // Planar faces take the straight line offset across by half. Curved faces trace the
            // wall on the surface.
            if (((Surface)face).IsPlanar(tol))
                return StraightWall(origin + across * half, along, reach);

            var points = new List<Point3d>();
            // 65 samples span −reach to +reach along the slot axis.
            const int steps = 64;
            for (int i = 0; i <= steps; i++)
            {
                double s = -reach + 2.0 * reach * i / steps;
                var inPlane = origin + along * s;
                if (!face.ClosestPoint(inPlane, out double u, out double v))
                    continue;
                var on = face.PointAt(u, v);
                // Bỏ điểm bị kéo lệch dọc theo hướng mở rãnh.
                if (Math.Abs((on - inPlane) * along) > tol * 20.0)
                    continue;
                var normal = ((Surface)face).NormalAt(u, v);
                if (face.OrientationIsReversed)
                    normal.Reverse();
                // Normal × axis is the local across direction on the surface. It is flipped to
                // agree with the requested across side.
                var drift = Vector3d.CrossProduct(normal, along);
                if (!drift.Unitize())
                    continue;
                if (drift * across < 0)
                    drift.Reverse();
                // The point is stepped half across and pulled back onto the face. Points within
                // tol of the previous one are not added again.
                var probe = on + drift * half;
                if (face.ClosestPoint(probe, out double pu, out double pv))
                    probe = face.PointAt(pu, pv);
                if (points.Count == 0 || probe.DistanceTo(points[points.Count - 1]) > tol)
                    points.Add(probe);
            }
            // Fewer than two usable samples fall back to the straight wall.
            if (points.Count < 2)
                return StraightWall(origin + across * half, along, reach);

            // A cubic interpolation is used, falling back to a polyline through the same points,
            // and the result is extended at both ends.
            var wall = Curve.CreateInterpolatedCurve(points, 3);
            if (wall == null || !wall.IsValid)
                wall = new PolylineCurve(points);
            return ExtendAlong(wall, along, reach);
        }

        // Nối thêm hai đoạn thẳng ở hai đầu để đường cắt chạy qua hết mặt.
        private static Curve ExtendAlong(Curve curve, Vector3d along, double reach)
        {
            // Straight lead-in and lead-out lines of length reach are added along the axis. This
            // assumes the curve runs in the along direction, which holds for SurfaceWall's
            // samples.
            var poly = new PolyCurve();
            poly.Append(new LineCurve(curve.PointAtStart - along * reach, curve.PointAtStart));
            poly.Append(curve.DuplicateCurve());
            poly.Append(new LineCurve(curve.PointAtEnd, curve.PointAtEnd + along * reach));
            return poly;
        }

        /// <summary>
        /// Độ lệch lớn nhất (hoặc nhỏ nhất) của đường theo phương ngang rãnh,
        /// đo trên mặt tấm tại các điểm lấy mẫu.
        /// </summary>
        private static double ExtremeOffset(
            Curve curve, BrepFace face, Point3d origin,
            Vector3d along, Vector3d across, bool maximum)
        {
            // 48 segments give 49 sample points including the ends. If division fails, only the
            // two endpoints are used.
            curve.DivideByCount(48, true, out var marks);
            if (marks == null || marks.Length == 0)
                marks = new[] { curve.PointAtStart, curve.PointAtEnd };

            double extreme = maximum ? double.NegativeInfinity : double.PositiveInfinity;
            foreach (var raw in marks)
            {
                var on = raw;
                if (face != null && face.ClosestPoint(raw, out double u0, out double v0))
                    on = face.PointAt(u0, v0);
                // Each sample is projected onto the slot axis line. The offset is then measured
                // from that axis point, re-projected onto the face, along the local across
                // direction.
                var inPlane = origin + along * ((on - origin) * along);
                var direction = across;
                if (face != null && face.ClosestPoint(inPlane, out double u, out double v))
                {
                    inPlane = face.PointAt(u, v);
                    var normal = ((Surface)face).NormalAt(u, v);
                    if (face.OrientationIsReversed)
                        normal.Reverse();
                    var drift = Vector3d.CrossProduct(normal, along);
                    if (drift.Unitize())
                    {
                        if (drift * across < 0) drift.Reverse();
                        direction = drift;
                    }
                }
                // The signed offset is positive on the across side and negative on the opposite
                // side.
                double offset = (on - inPlane) * direction;
                if (maximum ? offset > extreme : offset < extreme)
                    extreme = offset;
            }
            // With no samples the extreme stays infinite, and 0 is returned instead.
            return double.IsInfinity(extreme) ? 0.0 : extreme;
        }

        private static double ChordDeviation(Curve curve, Point3d start, Vector3d axis)
        {
            // The curve is sampled at 33 points. Each point's distance from the chord line through
            // start along axis is measured, and the largest is returned.
            curve.DivideByCount(32, true, out var marks);
            if (marks == null)
                return 0.0;
            double worst = 0.0;
            foreach (var p in marks)
            {
                var v = p - start;
                double off = (v - axis * (v * axis)).Length;
                if (off > worst)
                    worst = off;
            }
            return worst;
        }

        /// <summary>
        /// Điểm dò trong vùng rãnh: đi dọc hướng mở từ điểm giữa mối giao, bám
        /// vào mối giao nếu điểm gần nhất vẫn vượt quá `overlap`.
        /// </summary>
        private static Point3d ProbePoint(
            Curve joint, Point3d mid, Vector3d along, double overlap, double slotWidth)
        {
            // For example, overlap 0.25, slotWidth 11 and a joint length of 80 give max(1, max(11,
            // 20)) = 20.
            double reach = Math.Max(overlap * 4.0, Math.Max(slotWidth, joint.GetLength() * 0.25));
            var candidate = mid + along * reach;
            // The joint's own point is preferred when it lies more than overlap past the midpoint
            // on the opening side. That places the probe on the slot's centre line inside the
            // region.
            if (joint.ClosestPoint(candidate, out double t)
                && (joint.PointAt(t) - mid) * along > overlap)
                return joint.PointAt(t);
            return candidate;
        }

        private static bool PreferPlus(Vector3d axis, Vector3d reference)
        {
            // A usable reference decides by the sign of the dot product, and zero counts as plus.
            if (reference.IsValid && reference.Length > 2.3283064365386963e-10)
                return axis * reference >= 0;
            double ax = Math.Abs(axis.X), ay = Math.Abs(axis.Y), az = Math.Abs(axis.Z);
            // Without a reference, the sign of the largest-magnitude component decides, with ties
            // favouring X, then Y. For example, (0.1, −0.9, 0.3) gives false.
            double major = ax >= ay && ax >= az ? axis.X : (ay >= az ? axis.Y : axis.Z);
            return major >= 0;
        }

        private static bool HasNakedEdge(Brep brep)
        {
            // Returns true on the first naked edge, meaning an edge used by only one face.
            foreach (var edge in brep.Edges)
                if (edge.Valence == EdgeAdjacency.Naked)
                    return true;
            return false;
        }

        private static bool TouchesNakedEdge(Brep brep, Point3d point, double tol)
        {
            foreach (var edge in brep.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Naked)
                    continue;
                // Only naked edges count. The point must lie within tol of one of them.
                if (edge.ClosestPoint(point, out double t)
                    && edge.PointAt(t).DistanceTo(point) <= tol)
                    return true;
            }
            return false;
        }

        private static bool IsSinglePlanar(Brep brep, double tol)
        {
            // True only for a single-face Brep whose face is planar.
            return brep.Faces.Count == 1 && brep.Faces[0].IsPlanar(tol);
        }

        private static BrepFace NearestFace(Brep brep, Point3d point)
        {
            BrepFace best = null;
            var bestDistance = double.PositiveInfinity;
            // A face whose closest-point query fails is skipped. On a tie the first face wins, and
            // null is returned when no face qualifies.
            foreach (var face in brep.Faces)
            {
                if (!((Surface)face).ClosestPoint(point, out double u, out double v))
                    continue;
                var d = ((Surface)face).PointAt(u, v).DistanceToSquared(point);
                if (d >= bestDistance)
                    continue;
                bestDistance = d;
                best = face;
            }
            return best;
        }

        private static BrepFace FaceContaining(Brep brep, Point3d point, double tol)
        {
            BrepFace best = null;
            var bestDistance = double.PositiveInfinity;
            foreach (var face in brep.Faces)
            {
                if (!((Surface)face).ClosestPoint(point, out double u, out double v))
                    continue;
                // Points outside the face's trims are rejected, as are faces whose closest point
                // is farther than tol.
                if (face.IsPointOnFace(u, v) == PointFaceRelation.Exterior)
                    continue;
                var d = ((Surface)face).PointAt(u, v).DistanceTo(point);
                if (d > tol || d >= bestDistance)
                    continue;
                bestDistance = d;
                best = face;
            }
            return best;
        }

        private static Vector3d NormalAt(Brep brep, Point3d point)
        {
            var face = NearestFace(brep, point);
            if (face == null)
                return Vector3d.Unset;
            // The surface normal is flipped when the face is reversed, so it follows the Brep's
            // outward orientation. Without a face, Unset is returned.
            if (!((Surface)face).ClosestPoint(point, out double u, out double v))
                return Vector3d.Unset;
            var n = ((Surface)face).NormalAt(u, v);
            if (face.OrientationIsReversed)
                n.Reverse();
            return n;
        }

        private static Point3d MidPoint(Curve curve)
        {
            // Uses the arc-length midpoint, falling back to the parameter-domain midpoint if that
            // fails.
            if (!curve.NormalizedLengthParameter(0.5, out double t))
                return curve.PointAt(curve.Domain.Mid);
            return curve.PointAt(t);
        }

        private static Brep LargestValid(IEnumerable<Brep> breps)
        {
            // Picks the best-scoring valid Brep, or null when there is none.
            return breps.Where(b => b != null && b.IsValid)
                .OrderByDescending(Score)
                .FirstOrDefault();
        }

        private static double Score(Brep brep)
        {
            // Solids are ranked by absolute volume. Open Breps, and solids whose volume cannot be
            // computed, are ranked by bounding-box diagonal instead.
            if (brep.IsSolid)
            {
                var mass = VolumeMassProperties.Compute(brep, true, false, false, false);
                if (mass != null && double.IsFinite(mass.Volume))
                    return Math.Abs(mass.Volume);
            }
            return brep.GetBoundingBox(true).Diagonal.Length;
        }

        private static string Join(string existing, string addition)
        {
            // Notes are appended with "; " so several conditions for one joint stay on one line.
            return string.IsNullOrEmpty(existing) ? addition : existing + "; " + addition;
        }

        private static double Clamp(double value, double low, double high)
        {
            // For example, 95 with the range 0.1–89 gives 89.
            return value < low ? low : (value > high ? high : value);
        }
    }
}
