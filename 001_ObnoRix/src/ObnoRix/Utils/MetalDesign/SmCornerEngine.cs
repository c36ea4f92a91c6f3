/*
 * Applies corner and edge operations to a closed sheet-metal solid: miter flanges along several
 * edges, fillet or chamfer of the edges that run across the thickness, a relief cut where two
 * bends meet, closing the gap between two perpendicular walls, and rip slots along outer corner
 * edges. Each public method checks its inputs and returns through SmFlangeEngine.Fail with a
 * message at the first problem. On success it fills an SmBuildResult with the new Solid and a
 * Report formatted in the current culture. Thickness comes from MeasureThickness, a ray cast from
 * the widest planar face. Shape changes are Brep booleans against boxes, cylinders and
 * half-spaces, with SmFlangeEngine supplying edge frames, outward normals and unions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Mọi lệnh trên GÓC và CẠNH: Break Corner (bo/vát cạnh góc khối), Corner Relief (khoét góc tại giao
    /// hai chỗ gập), Closed Corner (2 cánh vuông góc khép lại), Rip (xẻ cạnh góc), Miter Flange.
    /// Mọi thao tác khoét/đùn đều là Brep boolean trên khối thật.
    /// </summary>
    public static class SmCornerEngine
    {
        /// <summary>Bề dày: bắn tia từ tâm mặt phẳng lớn nhất vào trong khối, lấy khoảng cách tới điểm giao gần nhất.</summary>
        internal static double MeasureThickness(Brep brep, double tol)
        {
            // Tracks the planar face with the largest area. Because best starts at 0, a face whose
            // area is zero or cannot be computed is never chosen.
            BrepFace widest = null;
            double best = 0.0;
            foreach (var f in brep.Faces)
                if (f.IsPlanar(tol))
                {
                    // Area is computed on a duplicate of the face, and a null mass-property result
                    // counts as 0. On equal areas the first face found is kept.
                    double a = AreaMassProperties.Compute(f.DuplicateFace(false), true, false, false, false)?.Area ?? 0.0;
                    if (a > best) { best = a; widest = f; }
                }
            // With no planar face there is nothing to cast from, so NaN is returned. Every
            // comparison with NaN is false, so a caller's check such as t > tol rejects it.
            if (widest == null) return double.NaN;
            // The centroid of a non-convex face can lie off the face, so it is projected back onto
            // the face before the ray starts there.
            Point3d cen = AreaMassProperties.Compute(widest.DuplicateFace(false), true, true, false, false)?.Centroid ?? Point3d.Unset;
            if (!widest.ClosestPoint(cen, out double u, out double v)) return double.NaN;
            Point3d onFace = widest.PointAt(u, v);
            // The ray runs opposite this outward normal, into the material toward the far face of
            // the plate.
            Vector3d outward = SmFlangeEngine.Outward(brep, widest, onFace);
            double span = brep.GetBoundingBox(true).Diagonal.Length;
            // The segment starts 10·tol inside the face so that it does not hit the face it starts
            // on, and it runs a full bounding-box diagonal so it is sure to reach the other side.
            // Hits closer than 20·tol are dropped and the nearest remaining one gives the
            // thickness. Example: on a 2 mm plate the opposite face is hit 2.0 from onFace, so the
            // result is 2.
            if (Intersection.CurveBrep(new LineCurve(onFace - outward * (10 * tol), onFace - outward * span), brep, tol,
                out _, out Point3d[] hits) && hits != null && hits.Length > 0)
                return hits.Select(hit => hit.DistanceTo(onFace)).Where(d => d > 20 * tol).DefaultIfEmpty(double.NaN).Min();
            // A ray that hits nothing leaves the thickness unknown.
            return double.NaN;
        }

        /// <summary>Half-space giữ phía cùng chiều với Z của mặt phẳng.</summary>
        private static Brep HalfSpace(Plane plane, double size) =>
            new Box(plane, new Interval(-size, size), new Interval(-size, size), new Interval(0.0, size)).ToBrep();

        /// <summary>
        /// Intersects the solid with a box spanning ±size in the plane and 0..size along its Z
        /// axis, so only the part on the +Z side within size survives. Any result other than
        /// exactly one piece returns null.
        /// </summary>
        private static Brep KeepSide(Brep solid, Plane plane, double size, double tol)
        {
            Brep[] r = Brep.CreateBooleanIntersection(solid, HalfSpace(plane, size), tol);
            return (r == null || r.Length != 1) ? null : r[0];
        }

        // ------------------------------------------------------------------
        // Miter Flange — cánh vát ở góc CẮT sharp.
        // ------------------------------------------------------------------

        public static SmBuildResult MiterFlange(Brep part, IList<Point3d> edgeHints, double length, double angleDeg,
                                                double radius, SmFlangePosition position, bool flip, double gap, double tol)
        {
            // Bends are added to res inside the flange loop. A later failure still returns through
            // Fail with the same result object.
            var res = new SmBuildResult();
            var inv = System.Globalization.CultureInfo.CurrentCulture;
            if (part == null || !part.IsSolid) return SmFlangeEngine.Fail(res, "Cần KHỐI tôn kín.");
            if (edgeHints == null || edgeHints.Count == 0) return SmFlangeEngine.Fail(res, "Chưa chỉ cạnh nào.");
            // Written as a negated range so that NaN also fails.
            if (!(angleDeg > 0 && angleDeg < 180)) return SmFlangeEngine.Fail(res, "Angle phải trong (0°; 180°).");
            if (!(gap > tol)) return SmFlangeEngine.Fail(res, "Gap phải > 0 (khe ở góc vát).");
            if (!(radius >= 0)) return SmFlangeEngine.Fail(res, "Radius phải ≥ 0.");

            // One frame per distinct picked edge; thickness T, origin O, direction E, length and
            // the W mapping all come from it.
            var frames = new List<SmFlangeEngine.EdgeFrame>();
            foreach (var pt in edgeHints)
            {
                // flip is passed straight through to the frame, and the frame's error text becomes
                // the failure message.
                var fr = SmFlangeEngine.TryEdgeFrame(part, pt, flip, tol, out string eg);
                if (fr == null) return SmFlangeEngine.Fail(res, eg);
                // A frame with the same origin within tol and the same E is skipped, so picking
                // one edge twice yields a single flange.
                if (!frames.Any(g => g.O.DistanceTo(fr.O) < tol && (g.E - fr.E).Length < 1e-9)) frames.Add(fr);
            }
            // Every edge must match the first edge's thickness within 10·tol.
            double t = frames[0].T;
            if (frames.Any(f => Math.Abs(f.T - t) > 10 * tol)) return SmFlangeEngine.Fail(res, "Các cạnh phải cùng bề dày.");

            // Hai đầu thật của cạnh i (cách = L).
            Point3d End(SmFlangeEngine.EdgeFrame fx, bool atEnd) => fx.W(0, 0, atEnd ? fx.Length : 0) - fx.V * 0;

            // Cùng một mặt tấm: mọi cạnh phải có cùng hướng V.
            for (int i = 1; i < frames.Count; i++)
                if (Math.Abs(frames[i].V * frames[0].V - 1) > 1e-6) return SmFlangeEngine.Fail(res, "Các cạnh phải nằm trên CÙNG một mặt tấm (Miter Flange chạy dọc một mặt).");

            // u is the outer bend radius (rin + t) and k = tan(α/2). ub shifts the bend start
            // according to position: MaterialInside gives −u·k, MaterialOutside gives −rin·k, and
            // any other value gives 0. Example: rin 1, t 2, α 90° gives k = 1 and u = 3, so ub is
            // −3 inside and −1 outside.
            double alpha = angleDeg * Math.PI / 180.0, rin = radius, u = rin + t;
            double k = Math.Tan(alpha / 2.0);
            double ub = position == SmFlangePosition.MaterialInside ? -u * k
                      : position == SmFlangePosition.MaterialOutside ? -rin * k : 0.0;
            // Length is measured to the outer virtual sharp, so the straight leg is shorter by
            // u·k. With the numbers above and a length of 20, straight is 17.
            double straight = length - u * k;
            if (!(straight > tol)) return SmFlangeEngine.Fail(res, "Length phải lớn hơn (r + t)·tan(α/2).");
            // ext is the overrun added at mitered ends, and the miter split trims it off later.
            // Example: 2·(3+20+2) = 50. clip is used as the half-space size, so it must cover the
            // part plus the overruns.
            double ext = 2.0 * (u + length + t);
            double clip = part.GetBoundingBox(true).Diagonal.Length + 4.0 * ext;

            // Nếu hai đầu của hai cạnh SÁT NHAU → góc vát.
            var miter = new List<(int i, bool ei, int j, bool ej)>();
            // Tests every pair of frames and every combination of their ends, where true means the
            // end at Length. Ends closer than 10·tol form a miter corner (i, ei, j, ej).
            for (int i = 0; i < frames.Count; i++)
                for (int j = i + 1; j < frames.Count; j++)
                    foreach (bool ei in new[] { false, true })
                        foreach (bool ej in new[] { false, true })
                            if (End(frames[i], ei).DistanceTo(End(frames[j], ej)) < 10 * tol) miter.Add((i, ei, j, ej));

            // Work is done on a copy, so the input part is never changed.
            Brep body = part.DuplicateBrep();
            var flangeParts = new List<Brep>();
            for (int i = 0; i < frames.Count; i++)
            {
                // For each edge this builds the flange solid, trims the plate under it and records
                // a bend.
                var fr = frames[i];
                // Đầu nào nằm ở góc vát thì kéo dài cánh thêm ext, phần thừa được cắt ở bước sau.
                bool lowEnd = miter.Any(c => (c.i == i && !c.ei) || (c.j == i && !c.ej));
                // An edge mitered at both ends runs from −ext to Length+ext. An edge with no miter
                // keeps 0..Length.
                bool highEnd = miter.Any(c => (c.i == i && c.ei) || (c.j == i && c.ej));
                double s0 = lowEnd ? -ext : 0.0, s1 = highEnd ? fr.Length + ext : fr.Length;
                // The flange is built over the extended span so that the bisector cut at each
                // corner has material to remove on both flanges.
                var cyl = SmFlangeEngine.BuildFlangeSolid(fr, alpha, rin, straight, ub, s0, s1, tol, out string eg);
                if (cyl == null) return SmFlangeEngine.Fail(res, eg);
                flangeParts.Add(cyl);
                // The trim uses the same span as the flange. body is replaced each pass, so later
                // edges trim the already-trimmed plate.
                var trimmed = SmFlangeEngine.TrimUnder(body, fr, ub, lowEnd ? -ext : 0.0, highEnd ? fr.Length + ext : fr.Length, tol, out eg);
                if (trimmed == null) return SmFlangeEngine.Fail(res, eg);
                body = trimmed;
                // The bend line runs from frame point (ub, rin, 0) along E for the unextended edge
                // length.
                var bc = fr.W(ub, rin, 0.0);
                res.Bends.Add(new SmBuiltBend { AngleDeg = angleDeg, InsideRadius = rin,
                    Axis = new Line(bc, bc + fr.E * fr.Length), Note = "Miter" });
            }

            // Tách hai cánh ở mỗi góc vát bằng mặt phân giác, chừa khe gap.
            foreach (var (i, ei, j, ej) in miter)
            {
                // Each flange's outer face plane is computed, and their intersection line is the
                // corner's fold line.
                var p1 = OuterPlane(frames[i], alpha, rin, ub);
                var p2 = OuterPlane(frames[j], alpha, rin, ub);
                // Parallel outer planes have no intersection line, so there is no corner to split.
                if (!Intersection.PlanePlane(p1, p2, out Line cuts))
                    return SmFlangeEngine.Fail(res, "Hai cánh song song — không có góc vát.");
                bool split = false;
                // The difference and the sum of the two normals give the two bisecting planes
                // through the fold line. The plane kept is the one that puts the two flanges'
                // mid-points on opposite sides.
                foreach (var cand in new[] { p1.ZAxis - p2.ZAxis, p1.ZAxis + p2.ZAxis })
                {
                    // A zero vector, from equal or opposite normals, cannot define a plane and is
                    // skipped.
                    if (!cand.Unitize()) continue;
                    Point3d m1 = Mid(frames[i], alpha, rin, straight, ub), m2 = Mid(frames[j], alpha, rin, straight, ub);
                    double s1 = (m1 - cuts.From) * cand, s2 = (m2 - cuts.From) * cand;
                    if (s1 * s2 >= 0) continue;   // cả hai cánh cùng một phía
                    var boundary = new Plane(cuts.From, cand);
                    // Each flange keeps only its own side of the bisector, moved gap/2 toward that
                    // side, so the total gap between the flanges is gap. Example: gap 1 cuts each
                    // flange 0.5 from the bisector.
                    var b1 = KeepSide(flangeParts[i], Offset(boundary, s1 > 0 ? 1 : -1, gap / 2), clip, tol);
                    var b2 = KeepSide(flangeParts[j], Offset(boundary, s2 > 0 ? 1 : -1, gap / 2), clip, tol);
                    if (b1 == null || b2 == null) return SmFlangeEngine.Fail(res, "Không vát được góc (Brep boolean hỏng).");
                    // The list entries are replaced, so a flange that meets two corners is cut
                    // once at each.
                    flangeParts[i] = b1; flangeParts[j] = b2;
                    split = true;
                    break;
                }
                // Neither bisector separated the two flanges.
                if (!split) return SmFlangeEngine.Fail(res, "Không tìm được mặt phân giác tách hai cánh ở góc.");
            }

            // The trimmed plate and all flanges are merged into one solid.
            var pieces = new List<Brep> { body };
            pieces.AddRange(flangeParts);
            var merged = SmFlangeEngine.UnionAll(pieces, tol, out string err);
            if (merged == null) return SmFlangeEngine.Fail(res, err);
            res.Solid = merged;
            // Adds edge count, miter count, gap, length and position to the shared summary.
            res.Report = SmFlangeEngine.Summary(res, "Miter Flange", t, inv) + string.Format(inv,
                "\n{0} cạnh, {1} góc vát, khe {2:0.###}; chiều dài cánh {3:0.###} đo tới virtual sharp ngoài; {4}.",
                frames.Count, miter.Count, gap, length, position);
            return res;
        }

        /// <summary>
        /// Moves the origin d along keepSign·Z and turns the normal toward the kept side. Example:
        /// keepSign −1 and d 0.5 move the origin 0.5 along −Z, and the normal becomes −Z.
        /// </summary>
        private static Plane Offset(Plane p, int keepSign, double d) =>
            new Plane(p.Origin + p.ZAxis * (keepSign * d), keepSign > 0 ? p.ZAxis : -p.ZAxis);

        /// <summary>
        /// In the frame's cross-section, o is the end of the bend arc on the outer radius u and i
        /// is the same end on the inner radius rin. The plane sits on the outer face with normal
        /// i→o. Example: α 90°, rin 1, t 2, ub 0 gives o = (3, 1) and i = (1, 1), so the normal
        /// follows the frame's first axis.
        /// </summary>
        private static Plane OuterPlane(SmFlangeEngine.EdgeFrame f, double alpha, double rin, double ub)
        {
            double u = rin + f.T;
            Point3d o = f.W(ub + u * Math.Sin(alpha), rin - u * Math.Cos(alpha), 0);
            Point3d i = f.W(ub + rin * Math.Sin(alpha), rin - rin * Math.Cos(alpha), 0);
            var n = o - i;
            // The direction is zero only when u equals rin (zero thickness). In that case the
            // arc-end direction from (ub, 0) is used instead.
            if (!n.Unitize()) n = f.W(ub + Math.Sin(alpha), -Math.Cos(alpha), 0) - f.W(ub, 0, 0);
            n.Unitize();
            return new Plane(o, n);
        }

        /// <summary>Tâm dải thẳng phẳng của cánh tại một mặt cắt ngang giữa góc.</summary>
        private static Point3d Mid(SmFlangeEngine.EdgeFrame f, double alpha, double rin, double straight, double ub)
        {
            // Uses the mid-thickness radius, starts at the end of the bend arc, walks half the
            // straight leg along (cos α, sin α), and takes the middle of the edge length. It is
            // used only as a side test for the bisector.
            double u = rin + f.T / 2.0;
            var n = new Vector2d(Math.Cos(alpha), Math.Sin(alpha));
            var o = new Point2d(ub + u * Math.Sin(alpha), rin - u * Math.Cos(alpha));
            var pt = o + n * (straight / 2.0);
            return f.W(pt.X, pt.Y, f.Length / 2.0);
        }

        // ------------------------------------------------------------------
        // Break Corner — bo / vát cạnh góc; biên dạng = Brep.CreateFilletEdges thuần.
        // ------------------------------------------------------------------

        public static SmBuildResult BreakCorner(Brep part, IList<Point3d> corners, SmCornerTreatment treatment,
                                                double size, bool internalOnly, double tol)
        {
            var res = new SmBuildResult();
            var inv = System.Globalization.CultureInfo.CurrentCulture;
            if (part == null || !part.IsSolid) return SmFlangeEngine.Fail(res, "Cần KHỐI tôn kín.");
            if (!(size > tol)) return SmFlangeEngine.Fail(res, "Size phải > 0.");
            // Thickness both defines which edges count as corners and appears in the report. t >
            // tol also rejects NaN.
            double t = MeasureThickness(part, tol);
            if (!(t > tol)) return SmFlangeEngine.Fail(res, "Không đo được bề dày.");

            var cands = new List<(BrepEdge edge, bool inside)>();
            foreach (var e in part.Edges)
            {
                // Corner edges are linear edges whose length matches the thickness within
                // max(20·tol, 0.1%·t). Example: t 2 and tol 0.01 give a band of 0.2, so lengths
                // from 1.8 to 2.2 qualify.
                if (!e.IsLinear(tol) || Math.Abs(e.GetLength() - t) > Math.Max(20 * tol, 1e-3 * t)) continue;   // cạnh góc = cạnh bề dày
                int[] fs = e.AdjacentFaces();
                // Only edges shared by exactly two faces, both planar, are considered.
                if (fs.Length != 2) continue;
                if (!part.Faces[fs[0]].TryGetPlane(out Plane p0, tol) || !part.Faces[fs[1]].TryGetPlane(out Plane p1, tol)) continue;
                // Face normals that are nearly parallel or nearly opposite mark a flat or
                // folded-back joint, not a corner.
                double ang = Vector3d.VectorAngle(p0.ZAxis, p1.ZAxis);
                if (ang < 1e-3 || ang > Math.PI - 1e-3) continue;   // đồng phẳng
                // Concave at the midpoint marks an inside corner, which is what internalOnly
                // keeps.
                cands.Add((e, e.ConcavityAt(e.Domain.Mid, tol) == Concavity.Concave));
            }

            List<(BrepEdge edge, bool inside)> sel;
            // With picks, each point takes the candidate whose midpoint is nearest. An empty
            // candidate list yields a default tuple with a null edge, which is skipped. An edge
            // picked twice is added once.
            if (corners != null && corners.Count > 0)
            {
                sel = new List<(BrepEdge, bool)>();
                foreach (var p in corners)
                {
                    // chọn ứng viên có trung điểm gần điểm chỉ NHẤT.
                    var hit = cands.OrderBy(c => c.edge.PointAt(c.edge.Domain.Mid).DistanceTo(p)).FirstOrDefault();
                    if (hit.edge != null && !sel.Any(c => c.edge.EdgeIndex == hit.edge.EdgeIndex)) sel.Add(hit);
                }
            }
            else sel = cands;
            // The inside-only filter runs after picking, so picked outside corners are dropped
            // too.
            if (internalOnly) sel = sel.Where(x => x.inside).ToList();
            if (sel.Count == 0) return SmFlangeEngine.Fail(res, internalOnly ? "Không có góc TRONG nào." : "Không tìm thấy góc tấm nào (cạnh bề dày).");

            // Every selected edge gets the same size, used as both start and end radius.
            int[] idx = sel.Select(x => x.edge.EdgeIndex).ToArray();
            double[] radii = idx.Select(_ => size).ToArray();
            // Bevel uses a chamfer with distance-from-edge rails. Every other treatment uses a
            // rolling-ball fillet.
            Brep[] r = Brep.CreateFilletEdges(part, idx, radii, radii,
                treatment == SmCornerTreatment.Bevel ? BlendType.Chamfer : BlendType.Fillet,
                treatment == SmCornerTreatment.Bevel ? RailType.DistanceFromEdge : RailType.RollingBall, tol);
            // The result must be exactly one closed solid.
            if (r == null || r.Length != 1 || !r[0].IsSolid)
                return SmFlangeEngine.Fail(res, "Không bo/vát được — Size lớn hơn cạnh kề góc?");
            Brep fillet = r[0];
            // An inward-oriented solid is flipped so the result always faces outward.
            if (fillet.SolidOrientation == BrepSolidOrientation.Inward) fillet.Flip();
            res.Solid = fillet;
            res.Report = string.Format(inv, "Break Corner: {0} {1} góc ({2} trong, {3} ngoài), cỡ {4:0.###}, t {5:0.###}.",
                treatment == SmCornerTreatment.Bevel ? "vát" : "bo", sel.Count, sel.Count(x => x.inside), sel.Count(x => !x.inside), size, t);
            return res;
        }

        // ------------------------------------------------------------------
        // Corner Relief — tìm hai trục gập (mặt trụ) gần điểm chỉ, giao hai trục, rồi trừ một khối hộp
        //   lùi offset theo hai hướng vuông góc với từng trục (thêm lỗ tròn nếu Circular).
        // ------------------------------------------------------------------

        public static SmBuildResult CornerRelief(Brep part, Point3d corner, SmReliefType type,
                                                 double offset, double diameter, double tol)
        {
            var res = new SmBuildResult();
            var inv = System.Globalization.CultureInfo.CurrentCulture;
            if (part == null || !part.IsSolid) return SmFlangeEngine.Fail(res, "Cần KHỐI tôn kín.");
            if (!corner.IsValid) return SmFlangeEngine.Fail(res, "Chưa chỉ góc.");
            if (!(offset >= 0)) return SmFlangeEngine.Fail(res, "Offset phải ≥ 0.");

            // Mọi mặt trụ (chỗ gập) kèm khoảng cách từ điểm chỉ tới mặt; trục trùng nhau gộp lại, giữ bán kính nhỏ nhất.
            var axes = new List<(Cylinder c, double d)>();
            // Every cylindrical face onto which the pick point can be projected counts as a bend.
            // Its distance is measured to the projected surface point.
            foreach (var f in part.Faces)
                if (f.TryGetCylinder(out Cylinder cyl, tol) && f.ClosestPoint(corner, out double u, out double v))
                    axes.Add((cyl, f.PointAt(u, v).DistanceTo(corner)));    // điểm trên MẶT, không phải tâm
            var sorted = new List<(Line ax, double r, double d)>();
            // Faces are taken nearest first, so the first entry for a bend keeps the smallest
            // distance.
            foreach (var a in axes.OrderBy(x => x.d))
            {
                var dir = a.c.Axis; dir.Unitize();
                // Stores the axis as a unit-length line from the cylinder centre.
                var ln = new Line(a.c.Center, a.c.Center + dir);
                // Two axes are the same bend when their directions are parallel within 1e-6 and
                // the new centre lies within 10·tol of the existing infinite line. The inner and
                // outer faces of one bend therefore merge into one entry holding the smaller
                // radius.
                int idx = sorted.FindIndex(b => { return Math.Abs(Math.Abs((b.ax.Direction / b.ax.Length) * dir) - 1) < 1e-6 && b.ax.DistanceTo(a.c.Center, false) < 10 * tol;});
                if (idx >= 0) { if (a.c.Radius < sorted[idx].r) sorted[idx] = (sorted[idx].ax, a.c.Radius, sorted[idx].d); }
                else sorted.Add((ln, a.c.Radius, a.d));
            }
            // The two bends nearest the pick point form the corner.
            var corner2 = sorted.OrderBy(x => x.d).Take(2).ToList();
            if (corner2.Count < 2) return SmFlangeEngine.Fail(res, "Không thấy hai chỗ gập có bán kính gần góc đã chỉ.");

            // Hai trục gần góc phải vuông góc nhau.
            var h = corner2[0].ax.Direction; var i = corner2[1].ax.Direction; h.Unitize(); i.Unitize();
            // The axes must be perpendicular, with the dot product of their unit directions at
            // most 1e-6.
            if (Math.Abs(h * i) > 1e-6)
                return SmFlangeEngine.Fail(res, "Hai chỗ gập gần góc phải vuông góc nhau.");
            // rAxis is normal to both bend axes. The cut box and the hole span it fully.
            var rAxis = Vector3d.CrossProduct(h, i); rAxis.Unitize();
            // Thickness is used here only in the report.
            double t = MeasureThickness(part, tol);
            // Closest points are taken on the infinite lines, and cen is their midpoint, so
            // slightly skew axes still give a corner point.
            if (!Intersection.LineLine(corner2[0].ax, corner2[1].ax, out double sh, out double si, tol, false))
                return SmFlangeEngine.Fail(res, "Không giao được hai trục gập.");
            var cen = 0.5 * (corner2[0].ax.PointAt(sh) + corner2[1].ax.PointAt(si));
            // Hai hướng vuông góc với từng trục, quay về phía điểm chỉ.
            var v1 = Vector3d.CrossProduct(rAxis, h); var v2 = Vector3d.CrossProduct(rAxis, i);
            if ((corner - cen) * v1 < 0) v1 = -v1;
            if ((corner - cen) * v2 < 0) v2 = -v2;
            v1.Unitize(); v2.Unitize();
            // hS is twice the bounding-box diagonal, so the cutters always reach past the part.
            double hS = part.GetBoundingBox(true).Diagonal.Length * 2;

            // Hộp cắt: góc lùi offset khỏi giao trục, phủ trọn bề dày theo rAxis.
            var pA = new Plane(cen - v1 * offset - v2 * offset - rAxis * hS / 2, v1, v2);
            Brep slab = new Box(pA, new Interval(0, hS), new Interval(0, hS), new Interval(0, hS)).ToBrep();
            // If the box's Z axis (v1×v2) opposes rAxis, a Z range of 0..hS from −hS/2 would miss
            // the part. The box is rebuilt from +hS/2 so it still spans ±hS/2 around cen.
            if (pA.ZAxis * rAxis < 0) slab = new Box(new Plane(cen - v1 * offset - v2 * offset + rAxis * hS / 2, v1, v2), new Interval(0, hS), new Interval(0, hS), new Interval(0, hS)).ToBrep();
            var cuts = new List<Brep> { slab };
            if (type == SmReliefType.Circular)
            {
                if (!(diameter > tol)) return SmFlangeEngine.Fail(res, "Circular relief cần Diameter > 0.");
                // A capped cylinder of the given diameter along rAxis, centred on cen and spanning
                // ±hS/2, adds the round part of the relief.
                cuts.Add(new Cylinder(new Circle(new Plane(cen - rAxis * hS / 2, rAxis), diameter / 2.0), hS).ToBrep(true, true));
            }
            // All cutters are subtracted at once, and the result must stay one piece.
            Brep[] cut = Brep.CreateBooleanDifference(new[] { part }, cuts, tol);
            if (cut == null || cut.Length != 1) return SmFlangeEngine.Fail(res, "Không khoét được relief (Brep boolean hỏng).");
            Brep relief = cut[0];
            // Merges the coplanar faces left by the box cut into single faces.
            relief.MergeCoplanarFaces(tol);
            res.Solid = relief;
            res.Report = string.Format(inv, "Corner Relief {0}: lùi {1:0.###}{2}; hai chỗ gập R {3:0.###} / {4:0.###}, t {5:0.###}.",
                type, offset, type == SmReliefType.Circular ? string.Format(inv, ", lỗ Ø{0:0.###}", diameter) : "",
                corner2[0].r, corner2[1].r, t);  
            return res;
        }

        // ------------------------------------------------------------------
        // Closed Corner — 2 cánh vuông góc: kéo đầu cánh A tới mặt phẳng của cánh B, rồi kéo
        //   đầu cánh B tới mặt phẳng của cánh A. Overlap quyết định cánh nào phủ lên cánh kia
        //   và phía nào chừa khe gap.
        // ------------------------------------------------------------------

        public static SmBuildResult ClosedCorner(Brep part, Point3d faceA, Point3d faceB,
                                                 SmClosedCornerType type, double gap, double tol)
        {
            var res = new SmBuildResult();
            var inv = System.Globalization.CultureInfo.CurrentCulture;
            if (part == null || !part.IsSolid) return SmFlangeEngine.Fail(res, "Cần KHỐI tôn kín.");
            if (!(gap > tol)) return SmFlangeEngine.Fail(res, "Gap phải > 0.");
            // t locates each wall's inner face from its outer face.
            double t = MeasureThickness(part, tol);

            // Both picks must lie near a planar face. Each plane's normal is set to point out of
            // the solid.
            if (!TryWall(part, faceA, tol, out Plane pa, out BrepFace fa) || !TryWall(part, faceB, tol, out Plane pb, out BrepFace fb))
                return SmFlangeEngine.Fail(res, "Face A / Face B phải là điểm trên MẶT NGOÀI phẳng của hai cánh.");
            // The walls must be perpendicular, with the dot product of their normals at most 1e-6.
            if (Math.Abs(pa.ZAxis * pb.ZAxis) > 1e-6)
                return SmFlangeEngine.Fail(res, "Hai cánh phải vuông góc nhau.");

            // Mặt trong của mỗi cánh = mặt ngoài lùi bề dày t.
            var innerB = new Plane(pb.Origin - pb.ZAxis * t, pb.ZAxis);
            var innerA = new Plane(pa.Origin - pa.ZAxis * t, pa.ZAxis);
            bool overlap = type == SmClosedCornerType.Overlap;
            Brep body = part;
            // Overlap: A kéo tới mặt ngoài B; ngược lại A dừng trước mặt trong B một khe gap.
            var extended = ExtendWall(body, fa, pa, overlap ? pb : innerB, overlap ? 0.0 : gap, t, tol, out string error);
            if (extended == null) return SmFlangeEngine.Fail(res, error);
            body = extended;
            // The extension produced a new Brep, so B's face is found again from its pick point
            // before the second extension.
            if (!TryWall(body, faceB, tol, out pb, out fb))
                return SmFlangeEngine.Fail(res, "Mất mặt cánh B sau khi kéo A.");
            // Overlap: B dừng trước mặt trong A một khe gap; ngược lại B kéo tới mặt ngoài A.
            extended = ExtendWall(body, fb, pb, overlap ? innerA : pa, overlap ? gap : 0.0, t, tol, out error);
            if (extended == null) return SmFlangeEngine.Fail(res, error);
            body = extended;
            res.Solid = body; res.Report = string.Format(inv, "Closed Corner {0}: khe {1:0.###}, t {2:0.###}.", type, gap, t);
            return res;
        }

        /// <summary>Tìm mặt phẳng NGOÀI liên tục chứa điểm + vector outward; chọn mặt gần điểm nhất.</summary>
        private static bool TryWall(Brep brep, Point3d p, double tol, out Plane outer, out BrepFace face)
        {
            // Keeps the planar face closest to the pick point and uses that face's plane origin
            // with the outward normal at the closest point.
            outer = Plane.Unset; face = null;
            double best = double.MaxValue;
            foreach (var f in brep.Faces)
                if (f.TryGetPlane(out Plane pl, tol) && f.ClosestPoint(p, out double u, out double v))
                {
                    Point3d on = f.PointAt(u, v); double d = on.DistanceTo(p);
                    if (d < best) { best = d; face = f; outer = new Plane(pl.Origin, SmFlangeEngine.Outward(brep, f, on)); }
                }
            // A pick counts only within max(1, 1000·tol) of the face. Example: tol 0.01 allows 10.
            return face != null && best < Math.Max(1.0, tol * 1000);
        }

        /// <summary>Đùn đầu cánh của wall đến mặt phẳng đích (trừ khe gap) rồi union.</summary>
        private static Brep ExtendWall(Brep body, BrepFace wall, Plane outer, Plane target, double gap, double t, double tol, out string error)
        {
            error = "";
            // The extrusion runs along the target's normal, signed toward the target.
            Vector3d d = target.ZAxis;                               // pháp tuyến mặt đích
            var amp = AreaMassProperties.Compute(wall.DuplicateFace(false), true, true, false, false);
            Point3d cen = amp?.Centroid ?? wall.PointAt(wall.Domain(0).Mid, wall.Domain(1).Mid);
            // If the wall's centroid lies on the +Z side of the target plane the shift is −Z,
            // otherwise +Z. The domain midpoint stands in when no centroid is found.
            Vector3d shift = (cen - target.Origin) * target.ZAxis > 0 ? -d : d;
            shift.Unitize();
            // đầu cánh = mặt phẳng kề wall có pháp tuyến ngoài trùng hướng đùn.
            BrepFace end = null;
            // The end face is a planar neighbour of the wall whose outward normal at its centroid
            // matches the shift within a cosine of 0.999999. If several match, the last one wins.
            foreach (int ei in wall.AdjacentEdges())
                foreach (int af in body.Edges[ei].AdjacentFaces())
                {
                    var ff = body.Faces[af];
                    if (ff.FaceIndex == wall.FaceIndex || !ff.TryGetPlane(out Plane pl, tol)) continue;
                    Point3d om = AreaMassProperties.Compute(ff.DuplicateFace(false), true, true, false, false)?.Centroid ?? pl.Origin;
                    if (SmFlangeEngine.Outward(body, ff, om) * shift > 0.999999) end = ff;
                }
            if (end == null) { error = "Không thấy đầu cánh hướng về cánh kia."; return null; }
            var endPoint = AreaMassProperties.Compute(end.DuplicateFace(false), true, true, false, false)?.Centroid ?? Point3d.Origin;
            // D is the end face's distance to the target along its normal, minus gap. Example: 10
            // away with gap 0.5 extrudes 9.5.
            double D = Math.Abs((endPoint - target.Origin) * target.ZAxis) - gap;
            if (!(D > tol)) { error = "Cánh đã chạm/qua mặt đích — không cần hoặc không thể kéo."; return null; }
            // The whole end face is extruded as a solid slab of length D.
            var ext = ExtrudeFace(end, shift * D, tol);
            if (ext == null) { error = "Không đùn được đầu cánh."; return null; }

            // Nếu đầu cánh kề chỗ gập (mặt trụ), chỉ giữ phần khối đùn nằm ngoài dải các mặt gập đó.
            var bendFaces = new List<BrepFace>();
            foreach (int ei in end.AdjacentEdges())
            {
                int[] adj = body.Edges[ei].AdjacentFaces();
                for (int k = 0; k < adj.Length; k++)
                {
                    int fi = adj[k];
                    if (!body.Faces[fi].TryGetCylinder(out _, tol)) continue;
                    if (bendFaces.All(b => b.FaceIndex != fi)) bendFaces.Add(body.Faces[fi]);
                }
            }
            if (bendFaces.Count > 0)
            {
                // up lies in the wall and across the extrusion. It is flipped to point from the
                // bends' average box centre toward the end face.
                var up = Vector3d.CrossProduct(outer.ZAxis, shift);
                up.Unitize();
                var cen2 = bendFaces.Select(b => b.GetBoundingBox(true).Center).Aggregate(Point3d.Origin, (a, p) => a + p) / bendFaces.Count;
                if ((endPoint - cen2) * up < 0) up = -up;   // up hướng từ dải gập về đầu cánh
                // h is the farthest bend box corner along up, so the clip plane clears the whole
                // bend strip. KeepSide then keeps only the slab beyond that plane.
                double h = bendFaces.SelectMany(b => b.GetBoundingBox(true).GetCorners()).Max(c => (c - endPoint) * up);
                var bisector = new Plane(endPoint + up * h, up);
                var clipped = KeepSide(ext, bisector, body.GetBoundingBox(true).Diagonal.Length * 4 + D * 4, tol);
                if (clipped == null) { error = "Không tách được phần thẳng của cánh."; return null; }
                ext = clipped;
            }
            // The clipped slab is merged into the body, and union failures pass their message
            // through error.
            return SmFlangeEngine.UnionAll(new[] { body, ext }, tol, out error);
        }

        /// <summary>Đùn planar BrepFace theo <paramref name="v"/> thành khối đặc.</summary>
        internal static Brep ExtrudeFace(BrepFace face, Vector3d v, double tol)
        {
            // Every loop, outer and holes, is rebuilt as a 3D curve so the plate keeps any
            // openings.
            var loops = new List<Curve>();
            foreach (var lo in face.Loops)
            { var c = lo.To3dCurve(); if (c != null) loops.Add(c); }
            // The loops must form exactly one planar plate.
            Brep[] plates = Brep.CreatePlanarBreps(loops, tol);
            if (plates == null || plates.Length != 1) return null;
            BrepFace pf = plates[0].Faces[0];
            Point3d on = pf.PointAt(pf.Domain(0).Mid, pf.Domain(1).Mid);
            // The plate is extruded along a line of vector v and capped. The result must be
            // closed, and it is flipped outward if needed.
            Brep ext = pf.CreateExtrusion(new LineCurve(on, on + v), true);
            if (ext == null || !ext.IsSolid) return null;
            if (ext.SolidOrientation == BrepSolidOrientation.Inward) ext.Flip();
            return ext;
        }

        // ------------------------------------------------------------------
        // Rip — xẻ khe dọc cạnh góc ngoài tới sát góc trong (boolean cắt; trừ khối cắt).
        // ------------------------------------------------------------------

        public static SmBuildResult Rip(Brep part, IList<Point3d> edges, double gap, double tol)
        {
            // The shortest overload turns corner relief on.
            return Rip(part, edges, gap, true, tol);
        }

        /// <summary>Rip với tuỳ chọn relief góc; cỡ relief mặc định t + gap.</summary>
        public static SmBuildResult Rip(Brep part, IList<Point3d> edges, double gap, bool cornerRelief, double tol)
        {
            // A relief size of 0 selects the default t + gap.
            return Rip(part, edges, gap, cornerRelief, 0.0, tol);
        }

        /// <summary>Rip với cỡ relief riêng (≤ 0: dùng t + gap).</summary>
        public static SmBuildResult Rip(Brep part, IList<Point3d> edges, double gap, bool cornerRelief, double reliefSize, double tol)
        {
            var res = new SmBuildResult();
            var inv = System.Globalization.CultureInfo.CurrentCulture;
            if (part == null || !part.IsSolid) return SmFlangeEngine.Fail(res, "Cần KHỐI tôn kín.");
            if (!(gap > tol)) return SmFlangeEngine.Fail(res, "Gap phải > 0.");
            if (edges == null || edges.Count == 0) return SmFlangeEngine.Fail(res, "Chưa chỉ cạnh cần xẻ.");
            // t sets the minimum edge length, the slot depth and the default relief size.
            double t = MeasureThickness(part, tol);
            var cutters = new List<Brep>();
            foreach (var pt in edges)
            {
                // Candidates are linear edges between two faces and longer than 2t, which excludes
                // edges running across the thickness. The pick takes the edge whose closest point
                // is nearest.
                BrepEdge edge = part.Edges
                    .Where(e => e.IsLinear(tol) && e.AdjacentFaces().Length == 2 && e.GetLength() > 2 * t)
                    .OrderBy(e => { e.ClosestPoint(pt, out double tt); return e.PointAt(tt).DistanceTo(pt); }).FirstOrDefault();
                if (edge == null) return SmFlangeEngine.Fail(res, "Không thấy cạnh góc thẳng gần điểm.");
                // Only convex (outer) edges are ripped.
                if (edge.ConcavityAt(edge.Domain.Mid, tol) != Concavity.Convex)
                    return SmFlangeEngine.Fail(res, "Chỉ xẻ cạnh góc NGOÀI (lồi) giữa hai vách.");
                int[] fi = edge.AdjacentFaces();
                var mid = edge.PointAt(edge.Domain.Mid);
                // The sum of the two walls' outward normals at the midpoint points out along the
                // corner bisector. It is zero when the walls are coplanar.
                var a = SmFlangeEngine.Outward(part, part.Faces[fi[0]], mid);
                var b = SmFlangeEngine.Outward(part, part.Faces[fi[1]], mid);
                var d = a + b;     // hướng mở của góc ngoài, qua tâm góc
                if (!d.Unitize()) return SmFlangeEngine.Fail(res, "Hai vách đồng phẳng — không phải góc.");
                // ang is the angle between the two walls. The inner corner lies t/sin(ang/2) in
                // from the outer edge. Example: 90° and t 2 give 2.83, and a gap of 0.5 makes the
                // depth 3.33 plus 10·tol.
                double ang = Math.PI - Vector3d.VectorAngle(a, b);   // góc giữa hai vách
                double depth = t / Math.Sin(ang / 2.0) + gap + 10 * tol;   // tới sát góc trong

                var e0 = edge.PointAtStart; var ee = edge.PointAtEnd;
                var E = ee - e0; double len = E.Length; E.Unitize();
                // xb runs across the edge, normal to both the edge direction and the bisector, and
                // sets the slot's width direction.
                var xb = Vector3d.CrossProduct(E, d); xb.Unitize();
                if (cornerRelief)
                {
                    // Relief: khoét vuông rSize × rSize ở cạnh góc, vào trong theo hai vách, suốt chiều dài cạnh.
                    double rSize = reliefSize > 0 ? reliefSize : t + gap;
                    var nA = -a; var nB = -b;
                    // The relief box axes are the two inward normals, and its origin sits just
                    // outside the edge. It is rSize deep into each wall and runs past both ends of
                    // the edge.
                    var pR = new Plane(edge.PointAtStart + (a + b) * (10 * tol), nA, nB);
                    double off = Math.Max(rSize, 10 * tol);
                    // The Z range is chosen by the sign of Z·E so the box covers the edge, plus
                    // off, beyond each end.
                    Interval axZ = pR.ZAxis * E > 0 ? new Interval(-off, len + off) : new Interval(-len - off, off);
                    cutters.Add(new Box(pR, new Interval(-10 * tol, rSize), new Interval(-10 * tol, rSize), axZ).ToBrep());
                    // An rSize of at least t removes the whole corner, so no slot is added for
                    // this edge. This is always the case with the default t + gap, since gap is
                    // positive.
                    if (!(rSize < t)) continue;
                }
                // Khe: rộng gap theo xb, phủ suốt cạnh theo E, sâu depth ngược hướng d (vào khối).
                var p = new Plane(edge.PointAtStart + d * (10 * tol), xb, E);
                var cut = new Box(p, new Interval(-gap / 2, gap / 2), new Interval(-10 * tol, len + 10 * tol), new Interval(-depth, 0)).ToBrep();
                // The depth range is flipped when Z points along d, so the slot always runs from
                // outside the corner into the solid.
                if (p.ZAxis * d < 0) cut = new Box(p, new Interval(-gap / 2, gap / 2), new Interval(-10 * tol, len + 10 * tol), new Interval(0, depth)).ToBrep();
                cutters.Add(cut);
            }
            // All cutters are subtracted together, and the result must remain a single piece.
            Brep[] r = Brep.CreateBooleanDifference(new[] { part }, cutters, tol);
            if (r == null || r.Length != 1) return SmFlangeEngine.Fail(res, "Không xẻ được (Brep boolean hỏng) — hoặc khe cắt rời chi tiết.");
            res.Solid = r[0];
            // The edge count reported is the number of picked points.
            res.Report = string.Format(inv, "Rip: {0} cạnh, khe {1:0.###}, t {2:0.###}{3}.", edges.Count, gap, t, cornerRelief ? string.Format(inv, ", relief góc vuông {0:0.###}", reliefSize > 0 ? reliefSize : t + gap) : "");
            return res;
        }
    }
}
