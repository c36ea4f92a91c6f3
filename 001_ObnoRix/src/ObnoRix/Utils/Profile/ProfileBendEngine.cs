/*
 * Turns a centreline path of straight lines and circular arcs, plus a cross-section, into a
 * straight bar that can be notched and folded, or bent on a machine, back into that path. Run
 * checks the request and splits the path into segments. Arcs either stay as machine bends or
 * become tangent polygons whose corners are notched. It then walks the segments, adding up a
 * station (distance along the straight bar) and turning a section frame (T, A, B) at each arc and
 * corner, and records a Fold with notch stations for every kinked corner. Later stages cut
 * notches, relief holes, seam miters and mapped user cutters from an extruded bar, refold it as a
 * check, and write a text report. Any failure goes through Fail, which keeps the partial result
 * but clears its geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino.Geometry;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.Utils.Profile
{
    public static class ProfileBendEngine
    {
        /// <summary>
        /// Unitizes a copy, because Vector3d is a value type, so the caller's vector is left
        /// unchanged; the bool from Unitize is ignored, so a zero vector comes back as it was.
        /// </summary>
        private static Vector3d Unit(Vector3d v) { v.Unitize(); return v; }

        /// <summary>
        /// Every exit returns the same result object, so callers read Error instead of catching
        /// exceptions. The stages run in order: validate, centre the path, segment, grow radii,
        /// walk the frame, fence frames, check notches, build the bar, subtract, mark, self-check,
        /// fold back, envelope, report.
        /// </summary>
        public static ProfileBendResult Run(ProfileBendRequest q)
        {
            var r  = new ProfileBendResult();
            var ci = CultureInfo.CurrentCulture;
            // Flooring the tolerance keeps a zero or negative request tolerance from turning the
            // later geometric comparisons into exact ones.
            double tol = Math.Max(q.Tolerance, 1e-6);

            if (q.Path is null || !q.Path.IsValid) return Fail(r, "Chưa có đường (Path) hợp lệ.");
            if (q.Section is null || q.Section.Curves.Count == 0) return Fail(r, "Chưa có tiết diện (Section).");
            // These checks are written as negated ranges, so a NaN in any field also fails, since
            // every comparison with NaN is false.
            if (!(q.KFactor >= 0 && q.KFactor < 1))            return Fail(r, "K-factor phải trong [0; 1).");
            if (!(q.HingeRadius >= 0))                         return Fail(r, "Hinge radius phải ≥ 0.");
            if (!(q.WeldGap >= 0 && q.ReliefDiameter >= 0))    return Fail(r, "Weld gap và Relief Ø phải ≥ 0.");
            // The 0.5° floor bounds how many polygon sides an arc can split into: a 90° arc gives
            // at most 180.
            if (!(q.MaxNotchAngleDeg > 0.5 && q.MaxNotchAngleDeg <= 90))
                return Fail(r, "Góc tối đa mỗi rãnh phải trong (0,5°; 90°].");
            if (!(q.SpringbackPercent >= 0 && q.SpringbackPercent < 50))
                return Fail(r, "Springback phải trong [0; 50) %.");
            if (!(q.RadiusGrowthPercent >= 0 && q.RadiusGrowthPercent < 50))
                return Fail(r, "Radius growth phải trong [0; 50) %.");

            var sec = q.Section;
            r.Section = sec;
            // A NaN or non-positive HingeDepth means none was given, so the section's default
            // depth is used.
            double H = double.IsNaN(q.HingeDepth) || q.HingeDepth <= 0 ? sec.DefaultHingeDepth : q.HingeDepth;
            if (!(H > tol)) return Fail(r, "Độ sâu bản lề phải > 0 (tiết diện tuỳ ý: nhập Hinge depth hoặc bề dày).");
            // With zero hinge radius and K = 0 the allowance α·(R + K·H) is zero, so the hinge
            // strip S1..S2 would have no width to fold in.
            if (q.HingeRadius <= tol && q.KFactor <= 0)
                return Fail(r, "K = 0 với Hinge radius 0: dải gập bản lề rộng 0 — chọn K > 0 hoặc bán kính gập > 0.");

            // Bender mode always keeps arcs as machine bends; Auto does so only for round
            // sections; any other mode polygonizes them into notches.
            bool useBender = q.ArcMode == ProfileArcMode.Bender || (q.ArcMode == ProfileArcMode.Auto && sec.IsRound);

            // The path is duplicated because OffsetToCentre may swap it by ref, and the request's
            // curve must stay untouched.
            var path = q.Path.DuplicateCurve();
            // Flatness decides two things: whether edge references are allowed, and which up
            // vector is used when the request gives none.
            bool flat = path.TryGetPlane(out Plane pathPlane, Math.Max(tol, 1e-6));
            if (q.Reference != ProfileReference.Centreline)
            {
                if (!flat)
                    return Fail(r, "Mép trái / mép phải chỉ dùng cho đường PHẲNG — đường 3D hãy vẽ đường tâm (Reference = Tâm).");
                string offErr = OffsetToCentre(ref path, q, sec, pathPlane, tol);
                if (offErr is not null) return Fail(r, offErr);
            }

            // Segments returns null only for free-form pieces, and then segErr holds the message.
            var segs = Segments(path, tol, out string segErr);
            if (segs is null) return Fail(r, segErr);
            bool closed = path.IsClosed;

            // Arcs that will not be machine-bent are replaced by a tangent polygon whose corners
            // each turn at most MaxNotchAngleDeg. For example, a 90° arc with a 30° limit gives
            // parts = 3 and inc = 15°. Its vertices sit at 15°, 45° and 75° from the start, at
            // radius R/cos 15° ≈ 1.035·R, so each edge touches the arc at its midpoint.
            var expanded = new List<Seg>();
            foreach (Seg s in segs)
            {
                if (!s.IsArc) { expanded.Add(s); continue; }
                if (useBender) { s.Bender = true; expanded.Add(s); continue; }
                double k = s.Arc.Angle;
                // Subtracting 1e-9 stops round-off from adding an extra part when the arc angle is
                // an exact multiple of the limit, as with 90/30.
                int parts = Math.Max(1, (int)Math.Ceiling(k * 180 / Math.PI / q.MaxNotchAngleDeg - 1e-9));
                double inc = k / (2 * parts);
                // This is the largest gap between a polygon vertex and the arc. For R = 100 and
                // inc = 15° it is 100·(1/cos 15° − 1) ≈ 3.53, and it is reported later.
                r.MaxArcDeviation = Math.Max(r.MaxArcDeviation, s.Arc.Radius * (1 / Math.Cos(inc) - 1));
                Point3d pp = s.Arc.StartPoint;
                double lo = s.Arc.AngleDomain.T0;
                for (int i = 1; i <= parts; i++)
                {
                    // Vertex i sits on the bisector of the i-th sub-arc of angle 2·inc. It is
                    // pushed out by 1/cos(inc), so both neighbouring edges stay tangent to the
                    // arc.
                    Point3d a = s.Arc.PointAt(lo + (2 * i - 1) * inc);
                    Point3d p = s.Arc.Center + (a - s.Arc.Center) / Math.Cos(inc);
                    expanded.Add(new Seg { Line = new Line(pp, p) });
                    pp = p;
                }
                // The first and last edges run from the arc's own end points, which lie on the
                // tangents there. As a result a tangent straight line next to the arc is collinear
                // with them, and MergeCollinear joins the two.
                expanded.Add(new Seg { Line = new Line(pp, s.Arc.EndPoint) });
            }
            segs = MergeCollinear(expanded, tol);
            if (segs.Count == 0) return Fail(r, "Đường rỗng sau khi đọc.");

            // Radius growth g models a machine bend forming at R·(1+g) instead of R. Each tangent
            // leg then grows by R·g·tan(A/2), so the straight lines on both sides are shortened by
            // that much to keep the design vertices. For example, R = 50, g = 10 % and A = 90°
            // give 5 per side.
            double rg = q.RadiusGrowthPercent / 100.0;
            var shiftA = new double[segs.Count];
            var shiftB = new double[segs.Count];
            if (rg > 0)
            {
                for (int i = 0; i < segs.Count; i++)
                {
                    Seg sg = segs[i];
                    if (!sg.IsArc || !sg.Bender) continue;
                    // Near 180° tan(A/2) runs away and the two legs are parallel, so no shortening
                    // can help. The arc only gets a warning, with the die radius R/(1+g) that
                    // would give R.
                    if (sg.Arc.Angle > Math.PI * 179 / 180)
                    {
                        r.Warnings.Add(string.Format(ci,
                            "Cung R {0} uốn ≈ 180°: giãn bán kính không bù được bằng chiều dài cấp (hai nhánh song song, dang thêm {1:0.###} mm) — dùng khuôn CLR = R/(1 + g) = {2}.",
                            Fmt(sg.Arc.Radius * q.UnitToMm, ci),
                            2 * sg.Arc.Radius * rg * q.UnitToMm,
                            Fmt(sg.Arc.Radius / (1 + rg) * q.UnitToMm, ci)));
                        continue;
                    }
                    double grow = sg.Arc.Radius * rg * Math.Tan(sg.Arc.Angle / 2);
                    // On a closed path the neighbours wrap around; on an open path the ends give
                    // −1, which falls into the warning branch.
                    int prev = i > 0 ? i - 1 : closed ? segs.Count - 1 : -1;
                    int next = i + 1 < segs.Count ? i + 1 : closed ? 0 : -1;
                    foreach (var (j, before) in new[] { (prev, true), (next, false) })
                    {
                        // Only a straight neighbour can absorb the shift: shiftB trims the end of
                        // the line before the arc and shiftA trims the start of the line after it.
                        if (j >= 0 && !segs[j].IsArc)
                        {
                            if (before) shiftB[j] += grow;
                            else shiftA[j] += grow;
                        }
                        else
                        {
                            r.Warnings.Add(string.Format(ci,
                                "Cung R {0}: {1} không phải đoạn thẳng — giãn bán kính không bù được ở phía ấy (lệch {2:0.###} mm).",
                                Fmt(sg.Arc.Radius * q.UnitToMm, ci), before ? "trước nó" : "sau nó", grow * q.UnitToMm));
                        }
                    }
                }
                // A line must keep more than the tolerance after both of its shifts, otherwise the
                // compensation would need a negative length.
                for (int i = 0; i < segs.Count; i++)
                {
                    if (!segs[i].IsArc && segs[i].Line.Length - shiftA[i] - shiftB[i] < tol)
                        return Fail(r, string.Format(ci,
                            "Đoạn thẳng {0} ({1:0.###} mm) quá ngắn để bù giãn bán kính ({2:0.###} mm) — kéo dài đoạn hoặc dùng khuôn CLR nhỏ hơn.",
                            i + 1, segs[i].Line.Length * q.UnitToMm, (shiftA[i] + shiftB[i]) * q.UnitToMm));
                }
            }

            Vector3d t0 = segs[0].StartTangent;
            // The up vector comes from the request when it is valid and non-zero, otherwise from
            // the flat path's plane normal, otherwise from world Z. A plane normal is flipped
            // toward +Z so the choice does not depend on curve direction.
            Vector3d up = q.Up.IsValid && !q.Up.IsZero ? q.Up : flat ? pathPlane.ZAxis : Vector3d.ZAxis;
            if (!q.Up.IsValid & flat && up * Vector3d.ZAxis < -1e-9) up = -up;
            // This removes the tangent component so up is perpendicular to the first tangent. If
            // the two were parallel, the fallback uses world X projected the same way.
            up -= up * t0 * t0;
            if (!up.Unitize())
            {
                up = Vector3d.XAxis - Vector3d.XAxis * t0 * t0;
                up.Unitize();
            }
            // The frame is A = T × up (section X, sideways) and B = up (section Y). Later steps
            // only rotate this frame, so it stays orthonormal along the path.
            Vector3d axA = Vector3d.CrossProduct(t0, up);
            Vector3d axB = up;
            Vector3d axT = t0;
            axA.Unitize();
            // startPlane places the bar's first station on the path start with X along the tangent
            // and Y along A; StraightToDesign later maps onto it.
            var startPlane = new Plane(segs[0].Start, axT, axA);

            // In the straight bar the length runs along world X. Section coordinates map through
            // secPlane, so section X goes to world −Y and section Y to world Z. SecToWorld applies
            // the same map to directions.
            Plane secPlane = new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.ZAxis);
            Transform secToWorld = Transform.PlaneToPlane(Plane.WorldXY, secPlane);
            Vector3d SecToWorld(Vector3d sv) => secPlane.XAxis * sv.X + secPlane.YAxis * sv.Y;

            var folds = new List<Fold>();
            var frames = new List<SegFrame>();
            // station is the length along the straight bar so far. lastBendEnd marks where the
            // last machine bend ended, for the L column of the L-R-A table. lastPhi is the
            // previous bend's direction toward its centre, for the R column.
            double station = 0;
            double lastBendEnd = 0;
            double lastPhi = double.NaN;
            for (int i = 0; i < segs.Count; i++)
            {
                Seg sg = segs[i];
                // Each frame stores the axes at the segment's start and the growth shift at a
                // line's start, so ToDesign can put station S0 on the shifted start point.
                var fr = new SegFrame { Seg = sg, S0 = station, T = axT, A = axA, B = axB, Shift = sg.IsArc ? 0 : shiftA[i] };
                frames.Add(fr);
                if (sg.IsArc)
                {
                    double ang = sg.Arc.Angle;
                    Vector3d toCentre = sg.Arc.Center - sg.Arc.StartPoint;
                    toCentre.Unitize();
                    // phi is the direction to the bend centre in the section's A-B plane. rot is
                    // its change since the previous bend, wrapped into (−π, π]; the first bend
                    // gets 0.
                    double phi = Math.Atan2(toCentre * axB, toCentre * axA);
                    double rot = double.IsNaN(lastPhi) ? 0 : Normalize(phi - lastPhi);
                    lastPhi = phi;
                    // The formed radius includes growth except near 180°, where growth was only
                    // warned about and no leg was shortened.
                    double formed = sg.Arc.Radius * (ang > Math.PI * 179 / 180 ? 1 : 1 + rg);
                    // The bar length used by the bend is the neutral radius times the angle. For
                    // example, R = 50, offset −1 and 90° give 49·π/2 ≈ 76.97.
                    double neutral = formed + q.NeutralOffset;
                    if (!(neutral > 0))
                        return Fail(r, "Bán kính trung hoà ≤ 0 ở cung R " + Fmt(sg.Arc.Radius * q.UnitToMm, ci) + ".");
                    r.Lra.Add((station - lastBendEnd, rot * 180 / Math.PI, ang * 180 / Math.PI));
                    r.Bends.Add(new ProfileBenderBend
                    {
                        StartStation = station,
                        EndStation = station + neutral * ang,
                        AngleDeg = ang * 180 / Math.PI,
                        CentreRadius = sg.Arc.Radius,
                        FormedRadius = formed
                    });
                    station += neutral * ang;
                    lastBendEnd = station;
                    // Rotating by the arc angle about start tangent × centre direction carries T
                    // from the arc's start tangent to its end tangent. Only directions are turned,
                    // so the origin is the pivot.
                    Vector3d bendAxis = Vector3d.CrossProduct(sg.StartTangent, toCentre);
                    Transform bendRot = Transform.Rotation(ang, bendAxis, Point3d.Origin);
                    axA.Transform(bendRot);
                    axB.Transform(bendRot);
                    axT.Transform(bendRot);
                }
                else
                {
                    // A line adds its length minus the growth trimmed from either end.
                    station += sg.Line.Length - shiftA[i] - shiftB[i];
                }
                fr.S1 = station;
                // The last segment has no corner after it, so S1 is final and no fold follows.
                if (i == segs.Count - 1) break;

                Vector3d t1 = sg.EndTangent;
                Vector3d t2 = segs[i + 1].StartTangent;
                double alpha = Vector3d.VectorAngle(t1, t2);
                // Tangent-continuous joins, such as a line into a tangent arc, need no fold.
                if (alpha < 1e-6) continue;
                if (alpha > Math.PI - 1e-3)
                    return Fail(r, "Góc gập ≈ 180° tại " + P(sg.End, q.UnitToMm, ci) + " — thanh gập ngược lên chính nó.");

                // inward is the part of t2 perpendicular to t1, the way the path turns. outward
                // points to the outside of the corner, where the hinge material stays uncut.
                Vector3d inward = t2 - t2 * t1 * t1;
                inward.Unitize();
                Vector3d outward = -inward;
                Vector3d hingeAxis = Vector3d.CrossProduct(t1, t2);
                hingeAxis.Unitize();
                // These are the outward direction and hinge axis in section coordinates, since T
                // equals t1 here and A and B are section X and Y. A non-round section must have
                // them within 0.5° of a section axis, and Snap rounds them to exact ±X/±Y.
                var dLoc = new Vector3d(outward * axA, outward * axB, 0);
                var eLoc = new Vector3d(hingeAxis * axA, hingeAxis * axB, 0);
                if (!sec.IsRound)
                {
                    string snapErr = Snap(ref dLoc, ref eLoc);
                    if (snapErr is not null)
                        return Fail(r, "Góc gập tại " + P(sg.End, q.UnitToMm, ci) + ": mặt phẳng gập lệch trục tiết diện " + snapErr
                            + " — tiết diện không tròn chỉ gập được quanh trục song song một vách (xoay tiết diện / đặt lại Up).");
                }

                var fold = new Fold { Alpha = alpha, D = SecToWorld(dLoc), E = SecToWorld(eLoc), DesignVertex = sg.End, AfterSeg = i };
                // C is the distance from the section origin to the outer face along d; Depth is
                // the full section depth along d. EMin..EMax is the section's span along the hinge
                // axis. CentreY is the depth of the bend centre below the outer face: hinge depth
                // plus inside radius.
                fold.C = sec.Extent(dLoc);
                fold.Depth = fold.C + sec.Extent(-dLoc);
                fold.EMax = sec.Extent(eLoc);
                fold.EMin = -sec.Extent(-eLoc);
                fold.Hinge = H;
                fold.CentreY = H + q.HingeRadius;
                if (!sec.IsRound)
                {
                    // HingeCoverage fails when the band of the outer H depth holds under 80 %
                    // material across the section, because the notch would then open instead of
                    // closing.
                    string covErr = HingeCoverage(sec, dLoc, eLoc, H, tol);
                    if (covErr is not null)
                        return Fail(r, "Góc gập tại " + P(sg.End, q.UnitToMm, ci) + ": " + covErr);
                }

                // allowance is the neutral-layer arc of a hinge H thick bent at inside radius R.
                // setback is the tangent length from the outer vertex to where the bend begins.
                // For example, R = 0, K = 0.4, H = 2 and α = 90° give allowance ≈ 1.257, setback 2
                // and deduction ≈ 2.743.
                double allowance = alpha * (q.HingeRadius + q.KFactor * H);
                double setback = (q.HingeRadius + H) * Math.Tan(alpha / 2);
                // On the outer face the vertex lies C·tan(α/2) past the centreline station; the
                // strip starts one setback before it. The same amount after the strip puts station
                // back on the centreline, now on the outgoing leg. With C = 10 in the example
                // above, s1 = station + 8, s2 = station + 9.257, and station grows by 17.257 = 20
                // − 2.743.
                double s1 = station + fold.C * Math.Tan(alpha / 2) - setback;
                double s2 = s1 + allowance;
                station = s2 + fold.C * Math.Tan(alpha / 2) - setback;
                fold.VertexStation = station;
                // below is the section depth past the bend centre, which the notch walls must
                // clear by below·tan(α/2) on each side. The weld gap is measured across the closed
                // notch faces, so along the bar it widens by 1/cos(α/2). Opening is the full mouth
                // width, or 0 when the hinge takes the whole depth and no notch is cut.
                double below = Math.Max(0, fold.Depth - fold.CentreY);
                double halfGap = q.WeldGap / (2 * Math.Cos(alpha / 2));
                fold.Notch = new ProfileNotch
                {
                    Index = folds.Count,
                    S1 = s1,
                    S2 = s2,
                    AngleDeg = alpha * 180 / Math.PI,
                    Allowance = allowance,
                    Deduction = 2 * setback - allowance,
                    Opening = H < fold.Depth ? s2 - s1 + 2 * halfGap + 2 * below * Math.Tan(alpha / 2) : 0,
                    Side = SideName(dLoc)
                };
                // The bend is expressed in straight-bar coordinates: origin at s1 on the hinge's
                // inner surface (depth H below the outer face), U along the bar, V pointing from
                // the outer face toward the bend centre, and thickness H.
                fold.Bend = new SmFlatBend
                {
                    O = new Point3d(s1, 0, 0) + fold.D * (fold.C - H),
                    U = Vector3d.XAxis,
                    V = -fold.D,
                    E = Unit(Vector3d.CrossProduct(Vector3d.XAxis, -fold.D)),
                    AngleDeg = alpha * 180 / Math.PI,
                    Radius = q.HingeRadius,
                    KFactor = q.KFactor,
                    Thickness = H
                };
                // E0..E1 is the section's span measured along the bend's own E axis. If that axis
                // points against the fold's hinge direction, the range is negated and swapped so
                // E0 stays below E1.
                bool sameSense = fold.Bend.E * fold.E > 0;
                fold.Bend.E0 = sameSense ? fold.EMin : -fold.EMax;
                fold.Bend.E1 = sameSense ? fold.EMax : -fold.EMin;
                folds.Add(fold);

                // The fold turns the frame by α about the hinge axis, carrying T from t1 to t2 for
                // the next segment.
                Transform foldRot = Transform.Rotation(alpha, hingeAxis, Point3d.Origin);
                axA.Transform(foldRot);
                axB.Transform(foldRot);
                axT.Transform(foldRot);
            }

            double cutLength = station;
            r.CutLength = cutLength;
            // Notches are stored before the length check so even a failed result still lists them.
            r.Notches = folds.Select(x => x.Notch).ToList();
            if (!(cutLength > tol)) return Fail(r, "Chiều dài thanh ≤ 0.");

            // mouth is how far the widest part of the notch reaches past each side of the strip.
            // The frame before a corner is rigid only up to S1 − mouth, and the frame after only
            // from S2 + mouth. The Zone fields keep the far edge of that notch so MapCutters can
            // tell a cutter reaching into it.
            foreach (Fold fd in folds)
            {
                double mouth = fd.Hinge < fd.Depth
                    ? Math.Max(0, fd.Depth - fd.CentreY) * Math.Tan(fd.Alpha / 2) + q.WeldGap / (2 * Math.Cos(fd.Alpha / 2))
                    : 0;
                SegFrame before = frames[fd.AfterSeg];
                before.Hi = fd.Notch.S1 - mouth;
                before.ZoneAfter = fd.Notch.S2 + mouth;
                before.CornerAfter = true;
                if (fd.AfterSeg + 1 < frames.Count)
                {
                    SegFrame after = frames[fd.AfterSeg + 1];
                    after.Lo = fd.Notch.S2 + mouth;
                    after.ZoneBefore = fd.Notch.S1 - mouth;
                    after.CornerBefore = true;
                }
            }
            // Machine bends fence their straight neighbours too: the line before is rigid only up
            // to the arc's S0, the line after only from its S1, and the zone is the whole arc.
            for (int i = 0; i < frames.Count; i++)
            {
                if (!frames[i].Seg.IsArc) continue;
                if (i > 0)
                {
                    frames[i - 1].Hi = Math.Min(frames[i - 1].Hi, frames[i].S0);
                    frames[i - 1].ZoneAfter = frames[i].S1;
                }
                if (i + 1 < frames.Count)
                {
                    frames[i + 1].Lo = Math.Max(frames[i + 1].Lo, frames[i].S1);
                    frames[i + 1].ZoneBefore = frames[i].S0;
                }
            }

            // Strips must come in order without overlap, which fails when a line between two
            // corners is too short. On an open bar the first and last mouths must also stay inside
            // 0..cutLength. A closed bar skips the end checks because its ends meet at the seam.
            for (int i = 0; i < folds.Count; i++)
            {
                Fold fd = folds[i];
                double n1 = fd.Notch.S1;
                double n2 = fd.Notch.S2;
                double mouth = fd.Hinge < fd.Depth
                    ? Math.Max(0, fd.Depth - fd.CentreY) * Math.Tan(fd.Alpha / 2) + q.WeldGap / (2 * Math.Cos(fd.Alpha / 2))
                    : 0;
                double prevEnd = i == 0 ? 0 : folds[i - 1].Notch.S2;
                if (n1 < prevEnd - tol)
                    return Fail(r, string.Format(ci,
                        "Rãnh {0}: đoạn thẳng trước góc quá ngắn — dải gập bắt đầu ở s = {1:0.###} mm, trước chỗ kết thúc {2}.",
                        i + 1, n1 * q.UnitToMm, i == 0 ? "đầu thanh" : "dải gập rãnh " + i.ToString()));
                if (i == 0 && !closed && n1 - mouth < -tol)
                    return Fail(r, string.Format(ci,
                        "Rãnh 1 chạm ĐẦU thanh (miệng rãnh rộng {0:0.###} mm): kéo dài đoạn đầu hoặc giảm góc.",
                        fd.Notch.Opening * q.UnitToMm));
                if (i == folds.Count - 1 && !closed && n2 + mouth > cutLength + tol)
                    return Fail(r, string.Format(ci,
                        "Rãnh {0} chạm CUỐI thanh (miệng rãnh rộng {1:0.###} mm): kéo dài đoạn cuối hoặc giảm góc.",
                        i + 1, fd.Notch.Opening * q.UnitToMm));
            }

            List<Curve> secCurves = sec.Curves.Select(c =>
            {
                Curve g = c.DuplicateCurve();
                g.Transform(secToWorld);
                return g;
            }).ToList();
            // A seam exists only when the closed path has a kink where its end meets its start.
            // The bar is then lengthened by twice the larger section size at both ends, so the
            // mitering half-spaces have stock to cut.
            bool seam = closed && Vector3d.VectorAngle(segs[segs.Count - 1].EndTangent, segs[0].StartTangent) > 1e-6;
            double margin = seam ? Math.Max(sec.Width, sec.Height) * 2 : 0;
            Brep bar = Extrude(secCurves, -margin, cutLength + margin, tol);
            if (bar is null) return Fail(r, "Không dựng được thanh thẳng từ tiết diện.");

            var cutters = new List<Brep>();
            foreach (Fold fd in folds)
            {
                // A hinge as deep as the section leaves nothing to notch, so no prism is made and
                // Cutter stays null.
                if (fd.Hinge < fd.Depth - tol)
                {
                    fd.Cutter = NotchPrism(fd, q.WeldGap, tol, out Curve outline);
                    fd.Notch.Outline = outline;
                    if (fd.Cutter is null)
                        return Fail(r, "Không dựng được khối rãnh " + (fd.Notch.Index + 1).ToString() + ".");
                    cutters.Add(fd.Cutter);
                }
                // Relief holes are cylinders at both side edges of the hinge line along E. Each
                // starts outside the edge and reaches one wall thickness (or H when Thickness is
                // not positive) plus margin into the section. A hole that fails to build is
                // skipped silently.
                if (q.ReliefDiameter > tol)
                {
                    double over = 0.05 * (fd.EMax - fd.EMin) + 10 * tol;
                    double holeLength = (sec.Thickness > 0 ? sec.Thickness : fd.Hinge) + over;
                    Point3d hingePt = new Point3d(fd.Notch.Station, 0, 0) + fd.D * (fd.C - fd.Hinge);
                    foreach (var (edge, sign) in new[] { (fd.EMax, 1.0), (fd.EMin, -1.0) })
                    {
                        Brep hole = new Cylinder(
                            new Circle(new Plane(hingePt + fd.E * (edge + sign * over), -sign * fd.E), q.ReliefDiameter / 2),
                            holeLength + over).ToBrep(true, true);
                        if (hole is not null) cutters.Add(hole);
                    }
                }
            }

            // SeamCuts adds two half-spaces that miter the bar ends along the closing bisector,
            // each set back by half the weld gap.
            if (seam)
            {
                string seamErr = SeamCuts(segs, folds, q, sec, cutLength, cutters, SecToWorld, tol);
                if (seamErr is not null) return Fail(r, seamErr);
            }

            // Only neighbouring notches whose boxes overlap along X are tested. The material both
            // prisms remove inside the bar is measured, and more than 1000·tol³ fails because two
            // corners would eat the same metal.
            for (int i = 0; i + 1 < folds.Count; i++)
            {
                Fold f0 = folds[i];
                Fold f1 = folds[i + 1];
                if (f0.Cutter is null || f1.Cutter is null) continue;
                if (f0.Cutter.GetBoundingBox(true).Max.X < f1.Cutter.GetBoundingBox(true).Min.X - tol) continue;
                Brep[] both = Brep.CreateBooleanIntersection(f0.Cutter, f1.Cutter, tol);
                if (both is null || both.Length == 0) continue;
                Brep[] inBar = Brep.CreateBooleanIntersection(both, new[] { bar }, tol) ?? Array.Empty<Brep>();
                double volume = 0;
                foreach (Brep piece in inBar)
                {
                    using (VolumeMassProperties mp = VolumeMassProperties.Compute(piece, true, false, false, false))
                        volume += Math.Abs(mp?.Volume ?? 0);
                }
                if (volume > 1000 * tol * tol * tol)
                    return Fail(r, string.Format(ci,
                        "Rãnh {0} và {1} chồng lên nhau ({2:0.###} mm³ vật liệu) — đoạn giữa hai góc quá ngắn cho góc này; giảm góc mỗi rãnh (cung: tăng số rãnh) hoặc kéo dài đoạn.",
                        i + 1, i + 2, volume * Math.Pow(q.UnitToMm, 3)));
            }

            if (q.Cutters.Count > 0)
            {
                string mapErr = MapCutters(q, sec, frames, folds, cutLength, margin, cutters, r, ci, tol);
                if (mapErr is not null) return Fail(r, mapErr);
            }

            // Subtract tries all cutters in one boolean, then one at a time, and returns null only
            // if that also fails.
            Brep notched = cutters.Count == 0 ? bar : Subtract(bar, cutters, tol);
            if (notched is null) return Fail(r, "Không khoét được rãnh vào thanh (Brep boolean hỏng).");
            r.Straight = notched;

            // Each fold gets a line across the outer face at its notch station. Each machine bend
            // gets a copy of the first section curve at its start and end stations.
            foreach (Fold fd in folds)
            {
                Point3d markPt = new Point3d(fd.Notch.Station, 0, 0) + fd.D * fd.C;
                r.Marks.Add(new LineCurve(markPt + fd.E * fd.EMin, markPt + fd.E * fd.EMax));
            }
            foreach (ProfileBenderBend bend in r.Bends)
            {
                foreach (double st in new[] { bend.StartStation, bend.EndStation })
                {
                    Curve mark = secCurves[0].DuplicateCurve();
                    mark.Transform(Transform.Translation(st, 0, 0));
                    r.Marks.Add(mark);
                }
            }
            // The L-R-A table ends with the straight tail after the last bend, with no rotation
            // and no angle.
            if (r.Bends.Count > 0) r.Lra.Add((cutLength - lastBendEnd, 0.0, 0.0));
            // Set angles scale each bend angle by the springback: 90° at 3 % becomes 92.7°.
            r.SetAngles = r.Lra.Select(x => x.Item3 * (1 + q.SpringbackPercent / 100.0)).ToList();
            // StraightToDesign maps the bar's X along T and its −Y along A at the path start,
            // which puts the first rigid piece on the design path.
            r.StraightToDesign = Transform.PlaneToPlane(new Plane(Point3d.Origin, Vector3d.XAxis, secPlane.XAxis), startPlane);

            // This self-check runs only for fold-only bars. The fold steps are composed in order,
            // and each vertex station and the bar end are mapped back to design space. The largest
            // miss is warned about when it exceeds max(100·tol, 1e-4·length): for a 2000 length at
            // tol 0.001 the limit is 0.2.
            if (r.Bends.Count == 0 && folds.Count > 0)
            {
                Transform acc = Transform.Identity;
                double dev = 0;
                foreach (Fold fd in folds)
                {
                    acc *= fd.Bend.FoldStep();
                    var vp = new Point3d(fd.VertexStation, 0, 0);
                    vp.Transform(r.StraightToDesign * acc);
                    dev = Math.Max(dev, vp.DistanceTo(fd.DesignVertex));
                }
                var endPt = new Point3d(cutLength, 0, 0);
                endPt.Transform(r.StraightToDesign * acc);
                dev = Math.Max(dev, endPt.DistanceTo(segs[segs.Count - 1].End));
                r.MaxFoldDeviation = dev;
                if (dev > Math.Max(100 * tol, 1e-4 * cutLength))
                    r.Warnings.Add(string.Format(ci,
                        "Tự kiểm: đường tâm sau khi gập lệch đường thiết kế {0:0.####} mm — báo lỗi phần mềm kèm file.",
                        dev * q.UnitToMm));
            }

            // Folding back needs rigid pieces between hinges, so it is skipped when any machine
            // bend exists, and its failure only adds a warning.
            if (q.BuildFolded && folds.Count > 0 && r.Bends.Count == 0)
            {
                string foldErr = FoldBack(notched, folds, r, tol);
                if (foldErr is not null) r.Warnings.Add("Không dựng được mô hình gập lại để soát: " + foldErr);
            }
            else if (r.Bends.Count > 0)
            {
                r.Warnings.Add("Có đoạn uốn máy: không dựng mô hình gập lại (ống uốn theo bảng L-R-A).");
            }

            if (q.BuildEnvelope)
            {
                // The envelope mitres its first and last segments only when the closed path has a
                // seam.
                string envErr = BuildEnvelope(frames, sec, closed & seam, segs, r, tol);
                if (envErr is not null) r.Warnings.Add("Không dựng được Envelope: " + envErr);
            }

            r.Report = Report(r, q, sec, H, closed, seam, ci);
            return r;
        }

        /// <summary>
        /// Each user cutter is carried into straight-bar space through the inverse of each line
        /// frame's rigid map. There it is kept only over that frame's rigid stations, so nothing is
        /// cut inside notch or bend zones.
        /// </summary>
        private static string MapCutters(ProfileBendRequest q, ProfileSection sec, List<SegFrame> frames, List<Fold> folds,
            double length, double margin, List<Brep> cutters, ProfileBendResult r, CultureInfo ci, double tol)
        {
            // reach is half the section's bounding diagonal plus a margin, so any point of the bar
            // lies within reach of the centreline in Y and Z; it also pads the bar's X ends.
            double reach = 0.5 * Math.Sqrt(sec.Width * sec.Width + sec.Height * sec.Height) + 10 * tol;
            double xMin = -margin - reach;
            double xMax = length + margin + reach;
            for (int i = 0; i < q.Cutters.Count; i++)
            {
                Brep cutter = q.Cutters[i];
                string name = "Cutter #" + (i + 1).ToString();
                if (cutter is null || !cutter.IsValid)
                {
                    r.Warnings.Add(name + " không hợp lệ — bỏ qua.");
                    continue;
                }
                if (!cutter.IsSolid)
                {
                    r.Warnings.Add(name + " không phải khối KÍN — bỏ qua (khép bằng Cap hoặc dùng Envelope).");
                    continue;
                }

                bool applied = false;
                bool inZone = false;
                foreach (SegFrame fr in frames)
                {
                    // Arc frames are skipped through the test below, because a single rigid map
                    // cannot follow a bend.
                    if (!fr.ToDesign.TryGetInverse(out Transform toStraight)) continue;
                    Brep local = cutter.DuplicateBrep();
                    local.Transform(toStraight);
                    BoundingBox box = local.GetBoundingBox(true);
                    if (box.Min.Y > reach || box.Max.Y < -reach || box.Min.Z > reach || box.Max.Z < -reach || fr.Seg.IsArc)
                        continue;

                    double lo = Math.Max(fr.Lo, xMin);
                    double hi = Math.Min(fr.Hi, xMax);
                    // inZone marks a cutter that crosses a fence into the notch or bend zone next
                    // to it. That part is dropped and reported, not cut.
                    if (double.IsFinite(fr.Hi) && box.Max.X > fr.Hi + tol && box.Min.X < fr.ZoneAfter - tol) inZone = true;
                    if (double.IsFinite(fr.Lo) && box.Min.X < fr.Lo - tol && box.Max.X > fr.ZoneBefore + tol) inZone = true;
                    if (box.Max.X < lo || box.Min.X > hi) continue;

                    // A cutter wholly inside the rigid stretch is used as it is; otherwise it is
                    // clipped by a slab spanning lo..hi in X. The slab is larger than the cutter
                    // in Y and Z, so only X is trimmed.
                    if (box.Min.X >= lo - tol && box.Max.X <= hi + tol)
                    {
                        cutters.Add(local);
                        applied = true;
                        continue;
                    }
                    double big = 2 * (box.Diagonal.Length + reach) + 1;
                    Brep slab = new Box(Plane.WorldXY, new Interval(lo, hi), new Interval(-big, big), new Interval(-big, big)).ToBrep();
                    Brep[] clipped = Brep.CreateBooleanIntersection(local, slab, tol);
                    if (clipped is not null && clipped.Length > 0)
                    {
                        cutters.AddRange(clipped);
                        applied = true;
                    }
                }

                // "Does not touch" is reported only when nothing was applied and no zone was hit,
                // so a cutter is not reported twice.
                if (applied) r.CuttersApplied++;
                else if (!inZone) r.Warnings.Add(name + " không chạm thanh — bỏ qua.");
                if (inZone)
                    r.Warnings.Add(name + " chạm vùng rãnh gập / đoạn uốn máy: phần trong vùng ấy KHÔNG khoét (thanh không cứng ở đó) — dời dao ra khỏi góc.");
            }
            return null;
        }

        /// <summary>
        /// Builds outer-boundary solids in design space, one per segment: arcs revolve the first
        /// section curve about the arc's axis, and lines are extruded along T. At corners or the
        /// seam the line is extended and then trimmed on the bisector plane, so neighbouring pieces
        /// meet in a miter.
        /// </summary>
        private static string BuildEnvelope(List<SegFrame> frames, ProfileSection sec, bool seam, List<Seg> segs, ProfileBendResult r, double tol)
        {
            double big = 4 * (sec.Width + sec.Height) + 1;
            for (int i = 0; i < frames.Count; i++)
            {
                SegFrame fr = frames[i];
                Curve outer = sec.Curves[0].DuplicateCurve();
                if (fr.Seg.IsArc)
                {
                    Arc arc = fr.Seg.Arc;
                    outer.Transform(Transform.PlaneToPlane(Plane.WorldXY, new Plane(arc.StartPoint, fr.A, fr.B)));
                    Vector3d axis = arc.Plane.ZAxis;
                    Point3d test = arc.StartPoint;
                    test.Transform(Transform.Rotation(arc.Angle, axis, arc.Center));
                    // The arc plane's Z may turn the arc either way. Rotating the start point by
                    // the arc angle and checking that it lands on the end point fixes the sign.
                    if (test.DistanceTo(arc.EndPoint) > 100 * tol) axis = -axis;
                    RevSurface rev = RevSurface.Create(outer, new Line(arc.Center, arc.Center + axis), 0, arc.Angle);
                    Brep swept = rev is null ? null : Brep.CreateFromRevSurface(rev, true, true);
                    if (swept is null || !swept.IsSolid)
                        return "đoạn " + (i + 1).ToString() + " (cung): không xoay được biên ngoài.";
                    if (swept.SolidOrientation == BrepSolidOrientation.Inward) swept.Flip();
                    r.Envelope.Add(swept);
                    continue;
                }

                bool cutStart = fr.CornerBefore || seam && i == 0;
                bool cutEnd = fr.CornerAfter || seam && i == frames.Count - 1;
                // Ends at a corner are overextended by big so the bisector trim always has
                // material to remove.
                double extStart = cutStart ? big : 0;
                double extEnd = cutEnd ? big : 0;
                Point3d origin = fr.Seg.Start - fr.T * extStart;
                outer.Transform(Transform.PlaneToPlane(Plane.WorldXY, new Plane(origin, fr.A, fr.B)));
                Brep body = Extrude3(outer, fr.T * (fr.Seg.Line.Length + extStart + extEnd), tol);
                if (body is null)
                    return "đoạn " + (i + 1).ToString() + ": không đùn được biên ngoài.";

                var halves = new List<Brep>();
                if (cutStart)
                {
                    // The sum of the incoming and outgoing unit tangents is the normal of the
                    // miter plane. The start keeps the side along +bisector; the end removes the
                    // side along +bisector.
                    Vector3d bisector = (i > 0 ? frames[i - 1].Seg.EndTangent : segs[segs.Count - 1].EndTangent) + fr.Seg.StartTangent;
                    if (bisector.Unitize()) halves.Add(HalfSpace(fr.Seg.Start, -bisector, big * 4));
                }
                if (cutEnd)
                {
                    Vector3d nextTangent = i + 1 < frames.Count ? frames[i + 1].Seg.StartTangent : segs[0].StartTangent;
                    Vector3d bisector = fr.Seg.EndTangent + nextTangent;
                    if (bisector.Unitize()) halves.Add(HalfSpace(fr.Seg.End, bisector, big * 4));
                }
                Brep trimmed = halves.Count == 0 ? body : Subtract(body, halves, tol);
                if (trimmed is null)
                    return "đoạn " + (i + 1).ToString() + ": không cắt được theo phân giác.";
                r.Envelope.Add(trimmed);
            }
            return null;
        }

        /// <summary>
        /// Needs the curve to make exactly one planar face. It is extruded from the face's mid
        /// point along dir, and the solid is flipped if it faces inward.
        /// </summary>
        private static Brep Extrude3(Curve closed, Vector3d dir, double tol)
        {
            Brep[] planar = Brep.CreatePlanarBreps(closed, tol);
            if (planar is null || planar.Length != 1) return null;
            BrepFace face = planar[0].Faces[0];
            Point3d mid = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
            Brep solid = face.CreateExtrusion(new LineCurve(mid, mid + dir), true);
            if (solid is null || !solid.IsSolid) return null;
            if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
            return solid;
        }

        /// <summary>
        /// Removes the hinge strips from the straight bar and expects exactly folds + 1 rigid
        /// pieces. It sorts them by X and places piece i with the first i fold steps and then
        /// StraightToDesign. Next it checks that closed notch walls do not overlap, and finally
        /// bends each strip through BendMorph.
        /// </summary>
        private static string FoldBack(Brep straight, List<Fold> folds, ProfileBendResult r, double tol)
        {
            // Strips are oversized by delta in depth and width so the difference splits the bar
            // cleanly instead of leaving slivers.
            double delta = Math.Max(10 * tol, 0.01 * folds[0].Hinge);
            List<Brep> strips = folds
                .Select(f => SmBendCore.FlatBox(f.Bend, 0, f.Bend.Ba, -f.Hinge - delta, delta, f.Bend.E0 - delta, f.Bend.E1 + delta))
                .ToList();
            Brep[] pieces = Brep.CreateBooleanDifference(new[] { straight }, strips, tol);
            if (pieces is null || pieces.Length != folds.Count + 1)
                return "tách thanh theo dải bản lề ra " + (pieces?.Length ?? 0).ToString() + " mảnh, cần " + (folds.Count + 1).ToString() + ".";

            List<Brep> ordered = pieces.OrderBy(b => b.GetBoundingBox(true).Center.X).ToList();
            // steps[i] composes the fold steps of all folds before piece i, so steps has one entry
            // per piece.
            var steps = new List<Transform> { Transform.Identity };
            foreach (Fold f in folds) steps.Add(steps[steps.Count - 1] * f.Bend.FoldStep());

            var parts = new List<Brep>();
            for (int i = 0; i < ordered.Count; i++)
            {
                Brep part = ordered[i].DuplicateBrep();
                part.Transform(r.StraightToDesign * steps[i]);
                parts.Add(part);
            }

            // Overlap test: planar faces of the next piece whose normal lies in the fold plane and
            // is not perpendicular to the bar are notch walls. Their mesh centres are nudged by
            // probe into the piece and folded with steps[i + 1]. They are counted inside when they
            // fall within the previous piece folded with steps[i].
            double probe = Math.Max(20 * tol, 0.001 * folds[0].Hinge);
            int samples = 0;
            int inside = 0;
            for (int i = 0; i < folds.Count; i++)
            {
                Fold f = folds[i];
                double reach = f.Notch.Opening + f.Depth;
                Brep prev = ordered[i].DuplicateBrep();
                prev.Transform(steps[i]);
                BoundingBox prevBox = prev.GetBoundingBox(true);
                prevBox.Inflate(2 * tol);
                Brep next = ordered[i + 1];
                foreach (BrepFace face in next.Faces)
                {
                    if (!face.TryGetPlane(out Plane facePlane, tol)) continue;
                    Vector3d normal = facePlane.ZAxis;
                    if (Math.Abs(normal * f.E) > 1e-6 || Math.Abs(normal * Vector3d.XAxis) < 1e-6) continue;
                    BoundingBox faceBox = face.GetBoundingBox(true);
                    // Only faces within the notch mouth plus section depth around this fold are
                    // sampled, skipping walls of other notches.
                    if (faceBox.Max.X < f.Notch.S1 - reach || faceBox.Min.X > f.Notch.S2 + reach) continue;
                    using (Brep faceBrep = face.DuplicateFace(false))
                    {
                        foreach (Mesh mesh in Mesh.CreateFromBrep(faceBrep, MeshingParameters.FastRenderMesh) ?? Array.Empty<Mesh>())
                        {
                            for (int j = 0; j < mesh.Faces.Count; j++)
                            {
                                Point3d centre = mesh.Faces.GetFaceCenter(j);
                                Vector3d nz = facePlane.ZAxis;
                                Point3d pt = centre - nz * probe;
                                // The face normal may point either way, so both sides are probed
                                // and a point outside the piece on both is dropped.
                                if (!next.IsPointInside(pt, tol, true)) pt = centre + nz * probe;
                                if (!next.IsPointInside(pt, tol, true)) continue;
                                pt.Transform(steps[i + 1]);
                                samples++;
                                if (prevBox.Contains(pt) && prev.IsPointInside(pt, tol, true)) inside++;
                            }
                        }
                    }
                }
            }
            // Zero means the walls close without overlap. NaN means no wall was sampled, so the
            // report leaves the line out.
            r.FoldOverlap = samples > 0 ? inside : double.NaN;
            r.FoldSamples = samples;

            foreach (Brep strip in Brep.CreateBooleanIntersection(new[] { straight }, strips, tol) ?? Array.Empty<Brep>())
            {
                double x = strip.GetBoundingBox(true).Center.X;
                // The strips come back unordered, so each is matched to the fold whose notch
                // station is closest to its centre.
                int nearest = Enumerable.Range(0, folds.Count).OrderBy(k => Math.Abs(folds[k].Notch.Station - x)).First();
                Brep bent = strip.DuplicateBrep();
                if (!new BendMorph(folds[nearest].Bend, 0.1 * tol).Morph(bent)) continue;
                bent.Transform(r.StraightToDesign * steps[nearest]);
                parts.Add(bent);
            }
            r.FoldedParts = parts;
            return null;
        }

        /// <summary>
        /// Cuts the path into line and arc segments. Linear is tested before arc, arcs are rebuilt
        /// through start, domain mid and end, and polylines are split into lines. Any other curve
        /// fails with a message and a null list.
        /// </summary>
        private static List<Seg> Segments(Curve path, double tol, out string error)
        {
            error = "";
            var list = new List<Seg>();
            Curve[] pieces = path.DuplicateSegments();
            // A curve that yields no sub-segments is treated as a single piece.
            if (pieces.Length == 0) pieces = new[] { path };
            foreach (Curve c in pieces)
            {
                if (c.IsLinear(tol))
                {
                    list.Add(new Seg { Line = new Line(c.PointAtStart, c.PointAtEnd) });
                }
                else if (c.TryGetArc(out Arc _, tol))
                {
                    list.Add(new Seg { IsArc = true, Arc = new Arc(c.PointAtStart, c.PointAt(c.Domain.Mid), c.PointAtEnd) });
                }
                else if (c.TryGetPolyline(out Polyline pl))
                {
                    for (int j = 0; j + 1 < pl.Count; j++)
                        list.Add(new Seg { Line = new Line(pl[j], pl[j + 1]) });
                }
                else
                {
                    error = "Đường có đoạn cong tự do — thanh gập/uốn chỉ gồm đoạn thẳng và cung tròn. Đổi bằng Curve → Tangent ArcChain, hoặc vẽ polyline.";
                    return null;
                }
            }
            // Zero-length lines are removed because they would have no tangent.
            list.RemoveAll(s => !s.IsArc && s.Line.Length <= tol);
            return list;
        }

        /// <summary>
        /// Joins consecutive lines that touch and point the same way within 1e-9 radians; arcs are
        /// never merged. This is what folds an arc's first or last polygon edge into a tangent line
        /// next to it.
        /// </summary>
        private static List<Seg> MergeCollinear(List<Seg> segs, double tol)
        {
            var merged = new List<Seg>();
            foreach (Seg s in segs)
            {
                if (merged.Count > 0 && !s.IsArc && !merged[merged.Count - 1].IsArc
                    && Vector3d.VectorAngle(merged[merged.Count - 1].EndTangent, s.StartTangent) < 1e-9
                    && merged[merged.Count - 1].End.DistanceTo(s.Start) <= tol)
                {
                    merged[merged.Count - 1] = new Seg { Line = new Line(merged[merged.Count - 1].Start, s.End) };
                    continue;
                }
                merged.Add(s);
            }
            return merged;
        }

        /// <summary>
        /// Moves an edge-reference path onto the centreline by offsetting it in its own plane by
        /// the section's extent on that side. Left edge means the centre lies to the right, toward
        /// section +X = T × up.
        /// </summary>
        private static string OffsetToCentre(ref Curve path, ProfileBendRequest q, ProfileSection sec, Plane plane, double tol)
        {
            Vector3d up = q.Up.IsValid && !q.Up.IsZero ? q.Up : plane.ZAxis;
            if (!q.Up.IsValid && up * Vector3d.ZAxis < -1e-9) up = -up;
            Vector3d right = Vector3d.CrossProduct(path.TangentAtStart, up);
            if (!right.Unitize()) return "Không xác định được phía trái/phải của đường.";
            double dist = q.Reference == ProfileReference.LeftEdge ? sec.Extent(-Vector3d.XAxis) : sec.Extent(Vector3d.XAxis);
            Vector3d side = q.Reference == ProfileReference.LeftEdge ? right : -right;
            var offPlane = new Plane(path.PointAtStart, up);
            // Offset sign against side is not known in advance, so both signs are tried. The
            // result must join into one curve and start on the centre side of the original start.
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                Curve[] off = path.Offset(offPlane, sign * dist, tol, CurveOffsetCornerStyle.Sharp);
                if (off is null || off.Length == 0) continue;
                Curve[] joined = Curve.JoinCurves(off, 10 * tol);
                if (joined.Length == 1 && !((joined[0].PointAtStart - path.PointAtStart) * side <= 0))
                {
                    path = joined[0];
                    return null;
                }
            }
            return "Không offset được đường sang đường tâm (đường tự cắt sau khi offset?).";
        }

        /// <summary>
        /// Accepts d within 0.5° of a section axis (cos 0.5° ≈ 0.99996) and snaps d and e to exact
        /// signed axes. Otherwise it returns the smaller angle from either axis, formatted in
        /// degrees.
        /// </summary>
        private static string Snap(ref Vector3d d, ref Vector3d e)
        {
            double limit = Math.Cos(0.5 * Math.PI / 180);
            if (Math.Abs(d.X) >= limit)
            {
                d = new Vector3d(Math.Sign(d.X), 0, 0);
                e = new Vector3d(0, Math.Sign(e.Y), 0);
                return null;
            }
            if (Math.Abs(d.Y) >= limit)
            {
                d = new Vector3d(0, Math.Sign(d.Y), 0);
                e = new Vector3d(Math.Sign(e.X), 0, 0);
                return null;
            }
            // Min(1, …) keeps Acos defined when round-off pushes a component just past 1.
            double off = Math.Min(Math.Acos(Math.Min(1, Math.Abs(d.X))), Math.Acos(Math.Min(1, Math.Abs(d.Y))));
            return string.Format(CultureInfo.CurrentCulture, "{0:0.##}°", off * 180 / Math.PI);
        }

        /// <summary>
        /// Checks that the band from the outer face down to hinge depth h along d holds material
        /// over at least 80 % of the section's width along e. The band is one unit wider than the
        /// section at each side and reaches tol past the outer face.
        /// </summary>
        private static string HingeCoverage(ProfileSection sec, Vector3d d, Vector3d e, double h, double tol)
        {
            double top = sec.Extent(d);
            double eLo = -sec.Extent(-e);
            double eHi = sec.Extent(e);
            Vector3d eu = e;
            eu.Unitize();
            Vector3d du = d;
            du.Unitize();
            NurbsCurve band = new Rectangle3d(
                new Plane(Point3d.Origin + du * (top - h), eu, du),
                new Interval(eLo - 1, eHi + 1),
                new Interval(0, h + tol)).ToNurbsCurve();
            Curve[] hit = Curve.CreateBooleanIntersection(sec.Curves[0], band, tol);
            if (hit is null || hit.Length == 0) return "phía ngoài góc không có vật liệu làm bản lề.";

            var spans = new List<(double, double)>();
            foreach (Curve c in hit)
            {
                double min = double.MaxValue;
                double max = double.MinValue;
                // Each intersection region is sampled at 65 points to find its span along e.
                for (int i = 0; i <= 64; i++)
                {
                    double v = (c.PointAt(c.Domain.ParameterAt(i / 64.0)) - Point3d.Origin) * eu;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
                spans.Add((min, max));
            }

            // Overlapping spans are merged in order. Spans (0,3), (2,5) and (8,10) cover 3 + 2 + 2
            // = 7, so over a width of 10 the ratio is 70 % and the check fails.
            double covered = 0;
            double reached = double.MinValue;
            foreach (var (s0, s1) in spans.OrderBy(x => x.Item1))
            {
                if (s1 <= reached) continue;
                covered += s1 - Math.Max(s0, reached);
                reached = s1;
            }
            double ratio = covered / Math.Max(eHi - eLo, 1e-12);
            if (!(ratio >= 0.8))
                return string.Format(CultureInfo.CurrentCulture,
                    "phía ngoài góc chỉ là mép cánh ({0:0}% chiều cao tiết diện) — gập về phía này rãnh sẽ MỞ ra, không khép. Xoay tiết diện (Rotate) để cánh/bụng nằm phía ngoài góc, hoặc đảo chiều đường.",
                    ratio * 100);
            return null;
        }

        private static string SideName(Vector3d d)
        {
            // The label is picked by the larger component of d, ties going to X, and then by its
            // sign.
            if (Math.Abs(d.X) >= Math.Abs(d.Y)) return d.X > 0 ? "phải" : "trái";
            return d.Y > 0 ? "trên" : "dưới";
        }

        /// <summary>
        /// The curves are moved to x0 and must make one planar face, so outer and inner loops give
        /// a hollow section; the face is then extruded along X for x1 − x0.
        /// </summary>
        private static Brep Extrude(List<Curve> curves, double x0, double x1, double tol)
        {
            Brep[] planar = Brep.CreatePlanarBreps(curves.Select(c =>
            {
                Curve g = c.DuplicateCurve();
                g.Transform(Transform.Translation(x0, 0, 0));
                return g;
            }).ToList(), tol);
            if (planar is null || planar.Length != 1) return null;
            BrepFace face = planar[0].Faces[0];
            Point3d mid = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
            Brep solid = face.CreateExtrusion(new LineCurve(mid, mid + Vector3d.XAxis * (x1 - x0)), true);
            if (solid is null || !solid.IsSolid) return null;
            if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
            return solid;
        }

        private static Brep NotchPrism(Fold f, double gap, double tol, out Curve outline)
        {
            // Pt maps a bar station x and a depth y below the outer face to straight-bar space.
            Point3d Pt(double x, double y) => new Point3d(x, 0, 0) + f.D * (f.C - y);

            double half = f.Alpha / 2;
            double tan = Math.Tan(half);
            double halfGap = gap / (2 * Math.Cos(half));
            double x1 = f.Notch.S1 - halfGap;
            double x2 = f.Notch.S2 + halfGap;
            // The prism runs 5 % plus margin past the section's far face so the cut clears it.
            double deep = f.Depth + 0.05 * f.Depth + 10 * tol;
            double kink = Math.Min(f.CentreY, deep);
            double slant = deep - kink;

            // The outline is the strip width at hinge depth, then vertical walls down to the
            // bend-centre depth, then walls flaring by tan(α/2) per unit depth to the bottom. The
            // vertical points are left out when the radius is zero, which avoids duplicate
            // vertices.
            var pts = new List<Point3d> { Pt(x1, f.Hinge), Pt(x2, f.Hinge) };
            if (kink > f.Hinge) pts.Add(Pt(x2, kink));
            pts.Add(Pt(x2 + slant * tan, deep));
            pts.Add(Pt(x1 - slant * tan, deep));
            if (kink > f.Hinge) pts.Add(Pt(x1, kink));
            pts.Add(pts[0]);
            outline = new PolylineCurve(pts);

            // The outline is shifted to EMin − over and extruded over the whole span plus margin
            // at both sides.
            double over = 0.05 * (f.EMax - f.EMin) + 10 * tol;
            Curve profile = outline.DuplicateCurve();
            profile.Transform(Transform.Translation(f.E * (f.EMin - over)));
            Brep[] planar = Brep.CreatePlanarBreps(profile, tol);
            if (planar is null || planar.Length != 1) return null;
            BrepFace face = planar[0].Faces[0];
            Point3d mid = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
            Brep solid = face.CreateExtrusion(new LineCurve(mid, mid + f.E * (f.EMax - f.EMin + 2 * over)), true);
            if (solid is null || !solid.IsSolid) return null;
            if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
            return solid;
        }

        /// <summary>
        /// Repeats Run's frame walk with arcs and corners but without stations, to get the frame at
        /// the path end. It expresses the closing bisector in both end frames and places a
        /// half-space at each bar end, offset by half the weld gap.
        /// </summary>
        private static string SeamCuts(List<Seg> segs, List<Fold> folds, ProfileBendRequest q, ProfileSection sec, double length,
            List<Brep> cutters, Func<Vector3d, Vector3d> w, double tol)
        {
            // Local (T, A, B) components map to the straight bar as T to X and A, B through the
            // section-to-world map.
            Vector3d ToStraight(Vector3d local) => Vector3d.XAxis * local.X + w(new Vector3d(local.Y, local.Z, 0));

            Vector3d endTangent = segs[segs.Count - 1].EndTangent;
            Vector3d startTangent = segs[0].StartTangent;
            Vector3d bisector = endTangent + startTangent;
            if (!bisector.Unitize()) return "Góc khép của đường kín ≈ 180°.";

            Vector3d t0 = segs[0].StartTangent;
            // With no valid Up, the normal of the segment vertices' polyline is used when it is
            // planar, flipped toward +Z as in Run.
            Vector3d up = q.Up.IsValid && !q.Up.IsZero ? q.Up : Vector3d.ZAxis;
            if (segs.Count > 0 && !q.Up.IsValid)
            {
                var poly = new PolylineCurve(segs.Select(s => s.Start).Append(segs[segs.Count - 1].End));
                if (poly.TryGetPlane(out Plane pl, 1e-6))
                {
                    up = pl.ZAxis;
                    if (up * Vector3d.ZAxis < -1e-9) up = -up;
                }
            }
            up -= up * t0 * t0;
            if (!up.Unitize())
            {
                up = Vector3d.XAxis - Vector3d.XAxis * t0 * t0;
                up.Unitize();
            }
            Vector3d axA = Vector3d.CrossProduct(t0, up);
            Vector3d axB = up;
            Vector3d axT = t0;
            axA.Unitize();
            var startLocal = new Vector3d(bisector * axT, bisector * axA, bisector * axB);

            // Arcs and kinked corners turn the frame exactly as in Run, so the end frame matches
            // the one the last segment was laid out with.
            for (int i = 0; i < segs.Count - 1; i++)
            {
                Seg sg = segs[i];
                if (sg.IsArc)
                {
                    Vector3d toCentre = sg.Arc.Center - sg.Arc.StartPoint;
                    Transform arcRot = Transform.Rotation(sg.Arc.Angle, Vector3d.CrossProduct(sg.StartTangent, toCentre), Point3d.Origin);
                    axA.Transform(arcRot);
                    axB.Transform(arcRot);
                    axT.Transform(arcRot);
                }
                Vector3d t1 = sg.EndTangent;
                Vector3d t2 = segs[i + 1].StartTangent;
                double alpha = Vector3d.VectorAngle(t1, t2);
                if (alpha < 1e-6) continue;
                Vector3d hingeAxis = Vector3d.CrossProduct(t1, t2);
                hingeAxis.Unitize();
                Transform foldRot = Transform.Rotation(alpha, hingeAxis, Point3d.Origin);
                axA.Transform(foldRot);
                axB.Transform(foldRot);
                axT.Transform(foldRot);
            }
            if (segs[segs.Count - 1].IsArc)
            {
                Seg last = segs[segs.Count - 1];
                Vector3d toCentre = last.Arc.Center - last.Arc.StartPoint;
                Transform arcRot = Transform.Rotation(last.Arc.Angle, Vector3d.CrossProduct(last.StartTangent, toCentre), Point3d.Origin);
                axA.Transform(arcRot);
                axB.Transform(arcRot);
                axT.Transform(arcRot);
            }
            var endLocal = new Vector3d(bisector * axT, bisector * axA, bisector * axB);

            double big = 10 * (Math.Max(sec.Width, sec.Height) + 1);
            double halfGap = q.WeldGap / 2;
            Vector3d nStart = ToStraight(startLocal);
            Vector3d nEnd = ToStraight(endLocal);
            // The start half-space removes the side before the miter plane and the end one the
            // side past it; each plane sits half a weld gap inside the bar end.
            cutters.Add(HalfSpace(new Point3d(0, 0, 0) + nStart * halfGap, -nStart, big));
            cutters.Add(HalfSpace(new Point3d(length, 0, 0) - nEnd * halfGap, nEnd, big));
            return null;
        }

        /// <summary>
        /// Returns a box big deep on the outward side of the plane at at and 2·big wide, so
        /// subtracting it removes that side near the point.
        /// </summary>
        private static Brep HalfSpace(Point3d at, Vector3d outward, double big)
        {
            return new Box(new Plane(at, outward), new Interval(-big, big), new Interval(-big, big), new Interval(0, big)).ToBrep();
        }

        private static Brep Subtract(Brep body, List<Brep> cutters, double tol)
        {
            // A single multi-cutter boolean is tried first. The fallback cuts one at a time and
            // returns null if any step gives other than one piece.
            Brep[] all = Brep.CreateBooleanDifference(new[] { body }, cutters, tol);
            if (all is not null && all.Length == 1) return Clean(all[0], tol);
            Brep current = body;
            foreach (Brep cutter in cutters)
            {
                Brep[] step = Brep.CreateBooleanDifference(current, cutter, tol);
                if (step is null || step.Length != 1) return null;
                current = step[0];
            }
            return Clean(current, tol);
        }

        /// <summary>
        /// Works in place on the given Brep, merging coplanar faces left by the cuts and turning
        /// its normals outward.
        /// </summary>
        private static Brep Clean(Brep b, double tol)
        {
            b.MergeCoplanarFaces(tol);
            if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
            return b;
        }

        /// <summary>
        /// Wraps an angle into (−π, π], so 3π/2 becomes −π/2.
        /// </summary>
        private static double Normalize(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a <= -Math.PI) a += 2 * Math.PI;
            return a;
        }

        private static string Fmt(double v, CultureInfo ci) => v.ToString("0.###", ci);

        private static string P(Point3d p, double k, CultureInfo ci)
            => string.Format(ci, "({0:0.##}, {1:0.##}, {2:0.##})", p.X * k, p.Y * k, p.Z * k);

        /// <summary>
        /// Only Error, Straight, FoldedParts and Report are touched, so warnings, notches and the
        /// cut length set before the failure stay readable.
        /// </summary>
        private static ProfileBendResult Fail(ProfileBendResult r, string error)
        {
            r.Error = error;
            r.Straight = null;
            r.FoldedParts.Clear();
            r.Report = "KHÔNG DỰNG ĐƯỢC: " + error;
            return r;
        }

        /// <summary>
        /// Writes the multi-line report, with lengths converted by UnitToMm and areas by its
        /// square. Optional lines appear only when their value is set or finite.
        /// </summary>
        private static string Report(ProfileBendResult r, ProfileBendRequest q, ProfileSection sec, double h, bool closed, bool seamMiter, CultureInfo ci)
        {
            double k = q.UnitToMm;
            var sb = new StringBuilder();
            sb.AppendLine("Tiết diện : " + sec?.ToString()
                + (sec.Area > 0 ? string.Format(ci, " · diện tích {0:0.##} mm²", sec.Area * k * k) : ""));
            sb.AppendLine(string.Format(ci, "Chiều dài cắt : {0:0.###} mm · {1} rãnh gập · {2} đoạn uốn máy{3}",
                r.CutLength * k, r.Notches.Count, r.Bends.Count,
                closed
                    ? (seamMiter ? " · đường KÍN: hai đầu cắt vát theo phân giác (mối hàn nối)" : " · đường KÍN: nối cắt vuông")
                    : ""));
            if (r.Notches.Count > 0)
            {
                sb.AppendLine(string.Format(ci, "Bản lề : sâu {0:0.###} mm từ mặt ngoài · gập R trong {1:0.###} · K {2:0.###} · khe hàn {3:0.###}{4}",
                    h * k, q.HingeRadius * k, q.KFactor, q.WeldGap * k,
                    q.ReliefDiameter > 0 ? string.Format(ci, " · relief Ø{0:0.###}", q.ReliefDiameter * k) : ""));
            }
            foreach (ProfileNotch n in r.Notches)
            {
                sb.AppendLine(string.Format(ci, "  N{0}: s {1:0.###} mm · {2:0.##}° · bản lề {3} · BA {4:0.###} · BD {5:0.###} · miệng rãnh {6:0.###} mm",
                    n.Index + 1, n.Station * k, n.AngleDeg, n.Side, n.Allowance * k, n.Deduction * k, n.Opening * k));
            }
            if (r.MaxArcDeviation > 0)
            {
                sb.AppendLine(string.Format(ci, "Cung chia rãnh: lệch lớn nhất so với cung thiết kế {0:0.###} mm (đa giác tiếp tuyến, góc tối đa {1:0.##}°/rãnh)",
                    r.MaxArcDeviation * k, q.MaxNotchAngleDeg));
            }
            if (r.Bends.Count > 0)
            {
                sb.AppendLine("Uốn máy (L-R-A, L theo đường tâm):");
                for (int i = 0; i < r.Lra.Count; i++)
                {
                    sb.AppendLine(string.Format(ci, "  {0}: L {1:0.###} · R {2:0.##}° · A {3:0.##}°{4}",
                        i + 1, r.Lra[i].Item1 * k, r.Lra[i].Item2, r.Lra[i].Item3,
                        q.SpringbackPercent > 0 && r.Lra[i].Item3 > 0
                            ? string.Format(ci, " → đặt máy {0:0.##}° (đàn hồi {1:0.##} %)", r.SetAngles[i], q.SpringbackPercent)
                            : ""));
                }
                if (Math.Abs(q.NeutralOffset) > 0)
                {
                    // The elongation per 90° is −offset·π/2: an offset of −1 mm adds about 1.571
                    // mm per quarter turn.
                    sb.AppendLine(string.Format(ci, "  Giãn dài {0:0.###} mm mỗi 90° uốn (lớp trung hoà lệch {1:0.###} mm {2} đường tâm): chiều dài cắt đã bớt theo góc",
                        -q.NeutralOffset * Math.PI / 2 * k, Math.Abs(q.NeutralOffset) * k, q.NeutralOffset < 0 ? "vào trong" : "ra ngoài"));
                }
                if (q.RadiusGrowthPercent > 0)
                {
                    // Radii are grouped after rounding to 9 decimals, so arcs of the same die
                    // share one line. The suggested die radius is R/(1+g): 50 at 10 % gives
                    // 45.455.
                    foreach (var group in r.Bends.GroupBy(b => Math.Round(b.CentreRadius, 9)))
                    {
                        sb.AppendLine(string.Format(ci, "  Giãn bán kính {0:0.##} %: khuôn CLR {1:0.###} → ống ra R {2:0.###}; L đã trừ (R' − R)·tan(A/2) mỗi phía để giữ đỉnh thiết kế · muốn đúng R {1:0.###}: khuôn CLR = {3:0.###}",
                            q.RadiusGrowthPercent, group.Key * k, group.First().FormedRadius * k, group.Key / (1 + q.RadiusGrowthPercent / 100.0) * k));
                    }
                }
            }
            if (double.IsFinite(r.MaxFoldDeviation))
            {
                sb.AppendLine(string.Format(ci, "Tự kiểm: gập lại theo bản lề, đỉnh đường tâm lệch thiết kế {0:0.######} mm", r.MaxFoldDeviation * k));
            }
            if (double.IsFinite(r.FoldOverlap))
            {
                sb.AppendLine(string.Format(ci, "Tự kiểm: sau khi gập, {0}/{1} điểm mẫu ở mép rãnh đoạn sau lọt vào đoạn trước (mép rãnh khép {2})",
                    r.FoldOverlap, r.FoldSamples, r.FoldOverlap == 0 ? "đúng, không chồng" : "SAI — CHỒNG VẬT LIỆU"));
            }
            if (q.Cutters.Count > 0)
            {
                sb.AppendLine(string.Format(ci, "Dao (Cutters): {0}/{1} đã khoét vào thanh (ánh xạ cứng theo đoạn)", r.CuttersApplied, q.Cutters.Count));
            }
            foreach (string warning in r.Warnings)
                sb.AppendLine("! " + warning);
            sb.AppendLine("Số rãnh/bản lề là mô hình hình học — hiệu chỉnh K / bán kính gập bằng thanh thử trên máy (như tôn).");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// One path piece, either a line or an arc. Bender marks an arc kept as a machine bend, and
        /// line tangents are unit vectors along the line.
        /// </summary>
        private sealed class Seg
        {
            public bool IsArc;
            public Line Line;
            public Arc Arc;
            public bool Bender;

            public Point3d Start => IsArc ? Arc.StartPoint : Line.From;
            public Point3d End => IsArc ? Arc.EndPoint : Line.To;
            public Vector3d StartTangent => IsArc ? Arc.TangentAt(Arc.AngleDomain.T0) : Unit(Line.Direction);
            public Vector3d EndTangent => IsArc ? Arc.TangentAt(Arc.AngleDomain.T1) : Unit(Line.Direction);
        }

        /// <summary>
        /// Data for one kinked corner in straight-bar coordinates. D points to the outer face and E
        /// along the hinge. C and Depth are measured along D, and EMin..EMax along E. AfterSeg is
        /// the segment before the corner, and Cutter is null when no notch is cut.
        /// </summary>
        private sealed class Fold
        {
            public Vector3d D;
            public Vector3d E;
            public double C;
            public double Depth;
            public double EMin;
            public double EMax;
            public double Hinge;
            public double CentreY;
            public double Alpha;
            public Brep Cutter;
            public int AfterSeg;
            public double VertexStation;
            public Point3d DesignVertex;
            public ProfileNotch Notch = new ProfileNotch();
            public SmFlatBend Bend = new SmFlatBend();
        }

        /// <summary>
        /// A segment's frame at its start in design space, and its station range S0..S1. Lo..Hi is
        /// the rigid stretch, with infinity meaning no fence, and the Zone fields hold the far
        /// edges of the neighbouring notch or bend zones.
        /// </summary>
        private sealed class SegFrame
        {
            public Seg Seg = new Seg();
            public double S0;
            public double S1;
            public Vector3d T;
            public Vector3d A;
            public Vector3d B;
            public double Shift;
            public double Lo = double.NegativeInfinity;
            public double Hi = double.PositiveInfinity;
            public double ZoneBefore = double.NegativeInfinity;
            public double ZoneAfter = double.PositiveInfinity;
            public bool CornerBefore;
            public bool CornerAfter;

            /// <summary>
            /// The rigid map sends station S0 to the segment start, shifted by Shift along T, bar X
            /// to T and bar −Y to A, matching the section map used for the bar.
            /// </summary>
            public Transform ToDesign => Transform.PlaneToPlane(
                new Plane(new Point3d(S0, 0, 0), Vector3d.XAxis, -Vector3d.YAxis),
                new Plane(Seg.Start + Shift * T, T, A));
        }

        /// <summary>
        /// Adapts the bend's ToBent point map to a SpaceMorph so a Brep strip can be morphed.
        /// Turning PreserveStructure off lets the morph change the Brep's structure instead of only
        /// moving its control points.
        /// </summary>
        private sealed class BendMorph : SpaceMorph
        {
            private readonly SmFlatBend _b;

            public BendMorph(SmFlatBend b, double tol)
            {
                _b = b;
                Tolerance = tol;
                PreserveStructure = false;
                QuickPreview = false;
            }

            public override Point3d MorphPoint(Point3d point) => _b.ToBent(point, 0);
        }
    }
}
