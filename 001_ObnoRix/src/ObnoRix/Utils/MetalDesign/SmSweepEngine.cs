/*
 * Builds a sheet-metal swept flange solid and its flat pattern with RhinoCommon. SweptFlange
 * checks an open polyline profile and a planar path, then has SmFlangeEngine.ThickSection thicken
 * the profile into a closed section. It splits the path into lines and arcs with Flatten, fillets
 * sharp line-to-line corners, then extrudes or revolves every section edge per segment and joins
 * the patches into one outward-facing solid. The same segment list, together with the section's
 * mid-fibre samples, drives the developed length, the rectangular or path-following outline, the
 * bend lines, a strain estimate and the report. Every failure returns early through
 * SmFlangeEngine.Fail.
 */
using System;
using System.Linq;
using Rhino.Geometry;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Sheet-metal Swept Flange:
    ///   1. Profile (open polyline) must lie on the plane perpendicular to the Path start; it is thickened into a closed section.
    ///   2. The section is swept along the Path by a rigid frame per segment: extruded along lines, revolved around arcs.
    ///   3. Corners between two Path lines are auto-filleted with an arc of radius Radius plus the section's inside bulge.
    /// Flat pattern is LINEAR like SolidWorks: either a rectangle or the filleted Path offset by the developed section width.
    /// </summary>
    public static class SmSweepEngine
    {
        /// <summary>
        /// Per-segment record of the working path. Turn is +1 when the arc centre lies left of
        /// travel about the plane normal and −1 otherwise. AutoFillet marks arcs inserted at
        /// corners. Length is read from the current Curve, so it reflects trims made by the corner
        /// loop.
        /// </summary>
        sealed class Seg { public Curve Curve = new LineCurve(); public bool IsArc; public int Turn; public bool AutoFillet; public double Length => Curve.GetLength(); public Arc Arc; }

        /// <summary>Splits the curve into lines and arcs; free-form segments are approximated by arcs and lines.</summary>
        static System.Collections.Generic.List<Curve> Flatten(Curve c, double tol)
        {
            var tokens = new System.Collections.Generic.List<Curve>();
            // A curve with no sub-segments yields itself through DefaultIfEmpty, so a lone line or
            // arc is still classified.
            foreach (var s in c.DuplicateSegments().DefaultIfEmpty(c))
            {
                if (s.IsLinear(tol)) tokens.Add(new LineCurve(s.PointAtStart, s.PointAtEnd));
                else if (s.TryGetArc(out var a, tol)) tokens.Add(new ArcCurve(a));
                else
                {
                    // Free-form pieces are approximated with a 1° angle tolerance. A failed
                    // conversion, or any piece that is still neither line nor arc, empties the
                    // whole result, and the caller treats an empty result as failure.
                    var piece = s.ToArcsAndLines(tol, Rhino.RhinoMath.ToRadians(1), 0.0, 0.0);
                    if (piece is null) return new System.Collections.Generic.List<Curve>();
                    foreach (var p in piece.DuplicateSegments())
                    {
                        if (p.IsLinear(tol)) tokens.Add(new LineCurve(p.PointAtStart, p.PointAtEnd));
                        else if (p.TryGetArc(out var pieceArc, tol)) tokens.Add(new ArcCurve(pieceArc));
                        else return new System.Collections.Generic.List<Curve>();
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// Returns the profile's polyline vertices with near-duplicates and straight-through
        /// vertices removed, so each interior vertex left is a real fold. error is set on failure,
        /// but a list is always returned.
        /// </summary>
        static System.Collections.Generic.List<Point3d> ProfilePoints(Curve profile, double tol, out string error)
        {
            error = "";
            if (!profile.TryGetPolyline(out var poly)) { error = "Profile phải là polyline (đoạn thẳng) — góc gập tự bo theo Radius."; return new System.Collections.Generic.List<Point3d>(); }
            var pts = new System.Collections.Generic.List<Point3d>();
            foreach (var p in poly) if (pts.Count == 0 || pts[^1].DistanceTo(p) > tol) pts.Add(p);
            // Walking backwards keeps the indices of unvisited points valid after RemoveAt. For
            // example, (0,0),(1,0),(2,0),(2,1) loses (1,0).
            for (int i = pts.Count - 2; i >= 1; i--) if (Vector3d.VectorAngle(pts[i] - pts[i - 1], pts[i + 1] - pts[i]) < 1e-9) pts.RemoveAt(i);
            // A single remaining point, for example when all vertices lie within tol, is rejected.
            // Two points give one flat leg.
            if (pts.Count < 2) error = "Profile cần ít nhất một đoạn.";
            return pts;
        }

        /// <summary>Swept Flange on a path. <paramref name="flat"/> gets the developed reference view; <paramref name="flattenAlongPath"/> unwraps the path arcs (SolidWorks "flatten along path" option).</summary>
        public static SmBuildResult SweptFlange(Curve profile, Curve path, double thickness, double radius, bool flipSide,
            bool flattenAlongPath, double kFactor, double tol, out SmSweptFlat flat)
        {
            flat = new SmSweptFlat();
            var result = new SmBuildResult();
            var ci = System.Globalization.CultureInfo.CurrentCulture;
            if (profile is null || !profile.IsValid) return SmFlangeEngine.Fail(result, "Profile không hợp lệ.");
            if (path is null || !path.IsValid) return SmFlangeEngine.Fail(result, "Path không hợp lệ.");
            if (profile.IsClosed) return SmFlangeEngine.Fail(result, "Profile phải HỞ (như SolidWorks) — tấm kín thì dùng Base Flange/Tab.");
            // The negated comparisons here and below make NaN inputs fail as well.
            if (!(thickness > tol)) return SmFlangeEngine.Fail(result, "Thickness phải > dung sai.");
            if (!(radius >= 0) || !double.IsFinite(radius)) return SmFlangeEngine.Fail(result, "Radius phải ≥ 0.");
            if (!(kFactor > 0 && kFactor < 1)) return SmFlangeEngine.Fail(result, "K-factor phải trong (0; 1).");
            double t = thickness;
            var pts = ProfilePoints(profile, tol, out var error);
            if (error.Length > 0) return SmFlangeEngine.Fail(result, error);
            var tokens = Flatten(path, tol);
            if (tokens.Count == 0) return SmFlangeEngine.Fail(result, "Path phải gồm đoạn thẳng và cung tròn (curve tự do được xấp xỉ bằng cung — thất bại).");
            bool closed = path.IsClosed;

            Vector3d t0 = tokens[0].TangentAtStart; t0.Unitize();
            // The morph's normal-to-angle mapping is only consistent on a PLANAR path.
            Vector3d? planeNormal = null;
            // A planar path with any arc or change of direction uses its own plane normal, flipped
            // so it never points below world XY. A straight line path has no unique plane, so a
            // world axis not nearly parallel to t0 is orthogonalised against t0 instead. Anything
            // else is rejected as non-planar.
            if (path.TryGetPlane(out var pathPlane, 10 * tol) && tokens.Any(c => !(c is LineCurve) || Vector3d.VectorAngle(c.TangentAtStart, t0) > 1e-9)) { Vector3d nrm = pathPlane.ZAxis; if (nrm * Vector3d.ZAxis < -1e-12) nrm = -nrm; planeNormal = nrm; }
            else if (tokens.All(c => c is LineCurve && Vector3d.VectorAngle(c.TangentAtStart, t0) < 1e-9)) { Vector3d nrm = Math.Abs(t0 * Vector3d.ZAxis) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis; nrm -= t0 * (nrm * t0); nrm.Unitize(); planeNormal = nrm; }
            else return SmFlangeEngine.Fail(result, "Path phải PHẲNG (nằm trên một mặt phẳng).");

            Point3d s0 = tokens[0].PointAtStart;
            // b0 = normal × t0 points left of travel in the path plane. t0, b0 and the normal form
            // a right-handed frame, and every lateral offset below is measured along b0.
            Vector3d b0 = Vector3d.CrossProduct(planeNormal.Value, t0); b0.Unitize();
            // Like SolidWorks, the profile must lie in the plane PERPENDICULAR to the Path start.
            foreach (var p in pts) if (Math.Abs((p - s0) * t0) > 10 * tol)
                return SmFlangeEngine.Fail(result, "Profile phải nằm trên mặt phẳng VUÔNG GÓC đường dẫn tại điểm đầu của Path (như SolidWorks).");
            // The section is built in the plane spanned by b0 and the normal, so its X coordinate
            // is the lateral offset.
            var basePlane = new Plane(s0, b0, planeNormal.Value);
            var section = SmFlangeEngine.ThickSection(pts, basePlane, t, radius, flipSide, kFactor, tol, out error);
            if (section is null) return SmFlangeEngine.Fail(result, error);

            // section deviation along the path normal
            var bands = new System.Collections.Generic.List<double>();
            // 257 evenly spaced samples of the closed section give its lateral extent: hi is the
            // furthest point left of the path start and lo the furthest right.
            for (int i = 0; i <= 256; i++) bands.Add(((section.Closed.PointAt(section.Closed.Domain.ParameterAt(i / 256.0)) - s0) * b0));
            double hi = bands.Max(), lo = bands.Min();

            // path segments and the auto-filleted path
            var segs = new System.Collections.Generic.List<Seg>();
            foreach (var tk in tokens)
            {
                var seg = new Seg { Curve = tk };
                // Turn is the sign of normal·(tangent × (centre − start)), which is +1 when the
                // arc bends left.
                if (tk is ArcCurve ac) { seg.IsArc = true; seg.Arc = ac.Arc; var p = tk.PointAtStart; var ta = tk.TangentAtStart; seg.Turn = Math.Sign(planeNormal.Value * Vector3d.CrossProduct(ta, ac.Arc.Center - p)); }
                segs.Add(seg);
            }
            // An open path has one corner fewer than segments. A closed one also joins the last
            // segment to the first.
            int joins = closed ? segs.Count : segs.Count - 1;
            for (int i = 0; i < joins; i++)
            {
                int a = i, b = (i + 1) % segs.Count;
                var ta = segs[a].Curve.TangentAtEnd; var tb = segs[b].Curve.TangentAtStart; ta.Unitize(); tb.Unitize();
                // Signed turn angle in the path plane, positive for a left turn, for example +π/2
                // at a 90° left corner.
                double turn = Math.Atan2(planeNormal.Value * Vector3d.CrossProduct(ta, tb), ta * tb);
                // Tangent joins, including smooth line-to-arc joins, need no fillet.
                if (Math.Abs(turn) < 1e-6) continue;
                if (segs[a].IsArc || segs[b].IsArc) return SmFlangeEngine.Fail(result, "Path có góc nhọn cạnh cung tròn — bo góc ấy trên Path trước (chỉ góc giữa hai đoạn thẳng được bo tự động).");
                // Near a reversal tan(turn/2) grows without bound, so such corners are refused.
                if (Math.Abs(turn) > Math.PI - 1e-3) return SmFlangeEngine.Fail(result, "Path quay ngược 180° tại một góc.");
                int s = Math.Sign(turn);
                double rIn = radius + Math.Max(0.0, s > 0 ? hi : -lo);            // radius needed to clear the profile system's inside bulge
                // Distance from the corner vertex back to each fillet end. Radius 2 with hi 5 on a
                // 90° left turn gives rIn 7 and setback 7·tan 45° = 7.
                double setback = rIn * Math.Tan(Math.Abs(turn) / 2);
                var v = segs[a].Curve.PointAtEnd;
                // Both legs must keep at least 10 × tol after the setback. Lengths are the current,
                // already trimmed ones, so a segment trimmed at both ends is checked at each corner.
                if (segs[a].Length - setback < tol * 10 || segs[b].Length - setback < tol * 10)
                    return SmFlangeEngine.Fail(result, string.Format(ci, "Đoạn Path quá ngắn cho góc bo tự động R {0:0.###} (cần lùi {1:0.###} mỗi phía).", rIn, setback));
                var set1 = v - ta * setback;
                var set2 = v + tb * setback;
                segs[a].Curve = new LineCurve(segs[a].Curve.PointAtStart, set1);
                segs[b].Curve = new LineCurve(set2, segs[b].Curve.PointAtEnd);
                // The arc starts at set1 tangent to the incoming direction and ends at set2, so it
                // is tangent to both trimmed legs.
                var arc = new Arc(set1, ta, set2);
                segs.Insert(a + 1, new Seg { Curve = new ArcCurve(arc), IsArc = true, Arc = arc, Turn = s, AutoFillet = true });
                // Inserting at a+1 shifts segment b by one, and the extra increment makes the loop
                // resume at b. At the closing corner of a closed path b is 0 and the arc is
                // appended at the end, so nothing shifts. joins is recounted because the list
                // grew.
                if (b > a) i++;
                joins = closed ? segs.Count : segs.Count - 1;
            }
            // Only arcs from the original path are checked, since fillets already got rIn. The
            // inside sheet radius is the arc radius minus the section's bulge toward the centre: R
            // 10 turning left with hi 5 leaves 5, which may not fall below radius by more than
            // 10·tol.
            foreach (var a in segs.Where(x => x.IsArc && !x.AutoFillet))
                if (a.Arc.Radius - (a.Turn > 0 ? hi : -lo) < radius - 10 * tol)
                    return SmFlangeEngine.Fail(result, string.Format(ci, "Cung R {0:0.###} của Path quá nhỏ: mặt trong tấm chỉ còn bán kính {1:0.###} < r = {2:0.###} (cần R ≥ {3:0.###}).", a.Arc.Radius, a.Arc.Radius - (a.Turn > 0 ? hi : -lo), radius, a.Arc.Radius - (a.Arc.Radius - (a.Turn > 0 ? hi : -lo)) + radius));

            // sweep the section profile along the path (rigid frame transform per segment)
            var profiles = section.Closed.DuplicateSegments();
            var patches = new System.Collections.Generic.List<Brep>();
            foreach (var seg in segs)
            {
                // Each segment gets the base frame rigidly moved to its start, with X turned to
                // the segment's left direction. All section edges share that transform.
                var p = seg.Curve.PointAtStart; var ta = seg.Curve.TangentAtStart; ta.Unitize();
                var tb = Vector3d.CrossProduct(planeNormal.Value, ta);
                var xf = Transform.PlaneToPlane(new Plane(s0, b0, planeNormal.Value), new Plane(p, tb, planeNormal.Value));
                foreach (var prof in profiles)
                {
                    var sweep = prof.DuplicateCurve(); sweep.Transform(xf);
                    Brep patch;
                    // Lines extrude each mapped edge by the segment chord. Arcs revolve it through
                    // the arc angle about an axis through the centre along normal × Turn, which
                    // covers both turn sides.
                    if (!seg.IsArc) { var ex = Surface.CreateExtrusion(sweep, seg.Curve.PointAtEnd - p); patch = ex is null ? null : Brep.CreateFromSurface(ex); }
                    else { var axis = new Line(seg.Arc.Center, seg.Arc.Center + planeNormal.Value * seg.Turn); var rs = RevSurface.Create(sweep, axis, 0, seg.Arc.Angle); patch = rs is null ? null : Brep.CreateFromRevSurface(rs, false, false); }
                    if (patch is null) return SmFlangeEngine.Fail(result, "Không quét được tiết diện dọc Path.");
                    patches.Add(patch);
                }
            }
            var joined = Brep.JoinBreps(patches, 10 * tol);
            // More than one joined piece means patch edges did not meet within 10·tol.
            if (joined == null || joined.Length != 1) return SmFlangeEngine.Fail(result, "Không nối được các mặt quét (tiết diện tự chạm khi quét?).");
            var solid = joined[0];
            // On an open path the planar end sections are capped, and the solid is flipped if its
            // normals point inward.
            if (!solid.IsSolid) solid = solid.CapPlanarHoles(10 * tol) ?? solid;
            if (!solid.IsSolid) return SmFlangeEngine.Fail(result, "Khối quét không kín.");
            if (solid.SolidOrientation == Rhino.Geometry.BrepSolidOrientation.Inward) solid.Flip();
            result.Solid = solid;
            new SmSheetInfo { Thickness = t, Radius = radius, KFactor = kFactor, Source = "Swept" }.WriteTo(solid);

            // bend records: one per profile bend, one per auto-filleted path corner
            foreach (var (p, a) in section.Bends) result.Bends.Add(new SmBuiltBend { AngleDeg = a, InsideRadius = radius, Axis = new Line(p, p + t0 * segs[0].Length), Note = "profile" });
            foreach (var q in segs.Where(x => x.AutoFillet)) result.Bends.Add(new SmBuiltBend { AngleDeg = q.Arc.Angle * 180 / Math.PI, InsideRadius = radius, Axis = new Line(q.Arc.Center, q.Arc.Center + planeNormal.Value * 10), Note = "góc Path, R Path " + q.Arc.Radius.ToString("0.###", ci) });

            // developed length of a thickness layer along the path: sum over segments of (angle × radius − neutral fibre × factor(s))
            var mids = section.Mid;
            var thick = new System.Collections.Generic.List<double>();
            // thick[i] equals |tin·normal| for the unit mid-fibre tangent tin, found by central
            // difference and one-sided at the ends. This is the b0 component of the
            // through-thickness direction, and it scales the (0.5 − k)·t shift from mid surface to
            // neutral fibre.
            for (int i = 0; i < mids.Count; i++) { var tin = mids[Math.Min(i + 1, mids.Count - 1)].Item1 - mids[Math.Max(i - 1, 0)].Item1; tin.Unitize(); var ex = Vector3d.CrossProduct(t0, tin); thick.Add(Math.Abs(ex * b0)); }
            double lines = segs.Where(x => !x.IsArc).Sum(x => x.Length);
            double fbar0 = section.DevelopedWidth, fbar = 0;
            // Trapezoidal average of Fcf over the section's arc length (Item2), divided by the
            // developed width. A zero-width section falls back to Fcf(0).
            for (int i = 1; i < mids.Count; i++) fbar += 0.5 * (Fcf(i) + Fcf(i - 1)) * (mids[i].Item2 - mids[i - 1].Item2);
            fbar = fbar0 > 0 ? fbar / fbar0 : Fcf(0);
            flat.DevelopedWidth = fbar0;
            double maxStrain = 0;
            // x0 is the first mid sample's lateral offset, and dir is the side on which the last
            // sample lies, +1 when both share an offset.
            var x0 = (mids[0].Item1 - s0) * b0;
            int dir = Math.Sign((mids[mids.Count - 1].Item1 - s0) * b0 - x0); if (dir == 0) dir = 1;
            for (int i = 0; i < mids.Count; i++)
            {
                double f = Fcf(i);
                // lay is the length the pattern gives sample i: the constant fbar for the
                // rectangle, or along the path the arc lengths at the pattern position x0 + dir·s.
                // Strain is its relative difference from the true fibre length f.
                double lay = flattenAlongPath ? lines + segs.Where(q => q.IsArc).Sum(q => q.Arc.Angle * (q.Arc.Radius - q.Turn * (x0 + dir * mids[i].Item2))) : fbar;
                maxStrain = Math.Max(maxStrain, Math.Abs(lay - f) / f);
            }
            flat.MaxStrain = maxStrain;
            // Neutral-fibre path length at mid sample i: straight lengths plus, per arc, angle ×
            // (radius − Turn × lateral offset − (0.5 − k)·t·thick[i]). A 90° left arc of R 10 with
            // a sample at offset 2 contributes π/2 × 8 before the neutral shift.
            double Fcf(int i) => lines + segs.Where(q => q.IsArc).Sum(q => q.Arc.Angle * (q.Arc.Radius - q.Turn * ((mids[i].Item1 - s0) * b0) - (0.5 - kFactor) * t * thick[i]));
            // Arc length at the section's length-weighted mean lateral offset, used to share the
            // rectangle's length among segments.
            double Fcg(Seg q) => q.Arc.Angle * (q.Arc.Radius - q.Turn * Mean(mids, s0, b0));

            if (!flattenAlongPath)
            {
                // linear pattern: the flange blank (raw L×W rectangle, like SolidWorks) and straight transversal bend lines
                flat.Length = fbar;
                // X runs along the path over length fbar, and Y runs across the developed width
                // fbar0, starting at the origin.
                var outline = new Polyline(new[] { Point3d.Origin, new Point3d(fbar, 0, 0), new Point3d(fbar, fbar0, 0), new Point3d(0, fbar0, 0), Point3d.Origin });
                flat.Outline.Add(outline.ToPolylineCurve());
                double bendTotal = 0;
                int bk = 0;
                foreach (var (p, a) in section.Bends)
                {
                    // Bend allowance angle(rad) × (radius + k·t). For example, 90° with r 1, k
                    // 0.5, t 2 gives π/2 × 2 ≈ 3.1416. The bend line sits at the middle of that
                    // allowance.
                    var ba = a * Math.PI / 180 * (radius + kFactor * t);
                    var start = BendStart(mids, section, bk, radius, kFactor, t);
                    flat.BendLines.Add(new LineCurve(new Point3d(0, start + ba / 2, 0), new Point3d(fbar, start + ba / 2, 0)));
                    flat.BendInfo.Add(string.Format(ci, "profile {0:0.##}° · R {1:0.###} · BA {2:0.####}", a, radius, ba));
                    bk++; bendTotal += ba;
                }
                double x = 0;
                // Segment lengths taken at the mean offset are rescaled to sum exactly to fbar.
                // Each arc's bend line falls at the middle of its scaled length.
                double scale = fbar / Math.Max(1e-12, lines + segs.Where(q => q.IsArc).Sum(Fcg));
                foreach (var q in segs)
                {
                    var len = q.IsArc ? q.Arc.Angle * (q.Arc.Radius - q.Turn * Mean(mids, s0, b0)) * scale : q.Length * scale;
                    if (q.IsArc) { flat.BendLines.Add(new LineCurve(new Point3d(x + len / 2, 0, 0), new Point3d(x + len / 2, fbar0, 0))); flat.BendInfo.Add(string.Format(ci, "{0} {1:0.##}° · R Path {2:0.###} · dài {3:0.####}", q.AutoFillet ? "góc Path" : "cuốn", q.Arc.Angle * 180 / Math.PI, q.Arc.Radius, len)); }
                    x += len;
                }
            }
            else
            {
                // path-morphed pattern (SolidWorks "flatten along path"): the filleted path offset by the developed section width
                Curve pathFilleted = Curve.JoinCurves(segs.Select(q => q.Curve), 10 * tol).FirstOrDefault();
                if (pathFilleted == null) return SmFlangeEngine.Fail(result, "Không nối lại được Path.");
                var plane = new Plane(s0, planeNormal.Value);
                // Offsets the filleted path to lateral position x in the path plane. Both signs
                // are tried because the offset side depends on curve direction. A result is
                // accepted only if it is a single curve whose start lies within 100·tol of x, and
                // null is returned otherwise.
                Curve Offset(double x) { if (Math.Abs(x) < tol) return pathFilleted.DuplicateCurve(); foreach (var d in new[] { x, -x }) { var c = pathFilleted.Offset(plane, d, 0.1 * tol, Rhino.Geometry.CurveOffsetCornerStyle.Sharp); if (c != null && c.Length == 1 && Math.Abs((c[0].PointAtStart - s0) * b0 - x) < 100 * tol) return c[0]; } return null; }
                var leg1 = Offset(x0);
                var leg2 = Offset(x0 + dir * fbar0);
                if (leg1 == null || leg2 == null) return SmFlangeEngine.Fail(result, "Không lệch được Path cho hình trải theo đường dẫn (cung quá nhỏ so với bề rộng trải?).");
                // Order is leg1 forward, across at the end, leg2 reversed, then across at the
                // start, so the pieces join head to tail into a closed loop.
                var outline = new System.Collections.Generic.List<Curve> { leg1, new LineCurve(leg1.PointAtEnd, leg2.PointAtEnd) };
                var l2 = leg2.DuplicateCurve(); l2.Reverse();
                outline.Add(l2);
                outline.Add(new LineCurve(leg2.PointAtStart, leg1.PointAtStart));
                var closed0 = Curve.JoinCurves(outline, 10 * tol).FirstOrDefault();
                if (closed0 == null || !closed0.IsClosed) return SmFlangeEngine.Fail(result, "Không khép được hình trải theo đường dẫn.");
                flat.Outline.Add(closed0);
                // Length is measured along leg1, the edge at the first mid sample's offset.
                flat.Length = leg1.GetLength();
                int k2 = 0;
                foreach (var (p, a) in section.Bends)
                {
                    var ba = a * Math.PI / 180 * (radius + kFactor * t);
                    // Profile bend lines follow the path shape, offset from x0 in direction dir to
                    // the middle of each bend allowance.
                    var line = Offset(x0 + dir * (BendStart(mids, section, k2, radius, kFactor, t) + ba / 2));
                    if (line != null) flat.BendLines.Add(line);
                    flat.BendInfo.Add(string.Format(ci, "profile {0:0.##}° · R {1:0.###} · BA {2:0.####}", a, radius, ba));
                    k2++;
                }
            }

            var printFaces = Brep.CreatePlanarBreps(flat.Outline, tol);
            // The face is kept only when the outline yields exactly one planar brep.
            flat.Flat = printFaces != null && printFaces.Length == 1 ? printFaces[0] : null;

            // The threshold 0.0001 is 0.01% relative fibre strain.
            if (maxStrain > 0.0001)
                result.Warnings.Add(string.Format(ci, "Hình trải là phép tính TUYẾN TÍNH (như SolidWorks): thớ trung hoà phải giãn/nén tới {0:0.##}% — phần quét này không khai triển được chính xác (mép/gân chạy theo cung).", maxStrain * 100));
            result.Report = SmFlangeEngine.Summary(result, "Swept Flange", t, ci) +
                string.Format(ci, "\nPath {0} đoạn ({1} góc bo tự động); tiết diện rộng trải {2:0.####}; hình trải {3}: {4:0.####} × {2:0.####}; {5}.",
                    segs.Count, segs.Count(x => x.AutoFillet), fbar0,
                    flattenAlongPath ? "theo đường dẫn" : "chữ nhật", flat.Length,
                    maxStrain <= 0.0001 ? "trải CHÍNH XÁC (biến dạng ≤ 0,01%)" : string.Format(ci, "biến dạng tối đa {0:0.##}%", maxStrain * 100));
            return result;
        }

        /// <summary>Arc-length where the index-th fold of the section starts (folds have 8 samples each, separated by 8 flat ones).</summary>
        static double BendStart(System.Collections.Generic.List<(Point3d, double)> mids, SmFlangeEngine.SmSection section, int index, double r, double k, double t)
        {
            int s = 0;
            // Each earlier fold adds 16 samples (8 fold, 8 flat) and the current one 8, so fold 0
            // starts at sample 8 and fold 1 at 24. The index is clamped to the last sample before
            // its arc length is read.
            for (int i = 0; i <= index; i++) { s += 8; if (i < index) s += 8; }
            return mids[Math.Min(s, mids.Count - 1)].Item2;
        }

        /// <summary>
        /// Arc-length-weighted mean lateral offset of the mid samples by the trapezoid rule. With
        /// zero total length it falls back to the first sample's offset.
        /// </summary>
        static double Mean(System.Collections.Generic.List<(Point3d, double)> mids, Point3d s0, Vector3d b0)
        {
            double w = 0, len = 0;
            for (int i = 1; i < mids.Count; i++) { var dl = mids[i].Item2 - mids[i - 1].Item2; w += 0.5 * ((mids[i].Item1 - s0) * b0 + (mids[i - 1].Item1 - s0) * b0) * dl; len += dl; }
            return len > 0 ? w / len : (mids[0].Item1 - s0) * b0;
        }
    }
}
