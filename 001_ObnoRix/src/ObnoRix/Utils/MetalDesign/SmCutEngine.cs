/*
 * Cuts material out of a closed sheet-metal solid. Each closed planar profile is matched to the
 * nearest flat face that is parallel to it and contains its centroid. The plate thickness under
 * the profile is measured by rays cast into the part. The profile then becomes a prism that starts
 * a small pre-roll outside that face and runs through the thickness plus twice the pre-roll.
 * NormalCut subtracts all prisms in one boolean, Hole and Vent only build profile curves for it,
 * and CrossBreak returns two diagonal curves without touching the solid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Normal Cut, Simple Hole, Vent No Cross Fold, Cross Fold.
    ///
    /// CONVENTION CHIỀU DAO CẮT: dao đặt trên mặt tấm chứa biên, lệch ra ngoài một đoạn pre-roll,
    /// rồi đâm NGƯỢC outward xuyên hết bề dày t đo được dưới biên.
    /// </summary>
    public static class SmCutEngine
    {
        // ---------- Normal Cut ----------

        /// <summary>
        /// Tìm mặt tấm phẳng song song với biên cắt, chứa hình chiếu tâm biên và gần biên nhất.
        /// Trả về plane đặt trên mặt (trục Z = outward) + bề dày t đo được dưới biên (trung vị các mẫu).
        /// </summary>
        private static bool TryWallUnder(Brep part, Curve c, double tol, out Plane plane, out double t, out string error)
        {
            plane = Plane.Unset; t = double.NaN; error = "";
            if (!c.IsClosed) { error = "Biên cắt phải KÍN."; return false; }
            if (!c.TryGetPlane(out var planeC, 10 * tol)) { error = "Biên cắt phải phẳng."; return false; }
            // The area centroid drives the face search; when it cannot be computed, the curve's
            // start point is used instead.
            var dc = AreaMassProperties.Compute(c)?.Centroid ?? c.PointAtStart;
            BrepFace wall = null; double dist = double.MaxValue;
            foreach (var f in part.Faces)
            {
                if (!f.TryGetPlane(out var fp, tol)) continue;
                // IsParallelTo gives 0 only for non-parallel normals, so faces pointing either way
                // are kept.
                if (fp.ZAxis.IsParallelTo(planeC.ZAxis, 1e-6) == 0) continue;
                double d = Math.Abs(fp.DistanceTo(dc));
                // The centroid projected onto the face plane must fall inside or on the trimmed
                // face. Example: for a profile drawn on the top of a 2 mm plate, the distance is 0
                // to the top and 2 to the bottom, so the top wins.
                if (!f.ClosestPoint(fp.ClosestPoint(dc), out double u, out double v) || f.IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
                if (d < dist) { dist = d; wall = f; plane = fp; }
            }
            if (wall == null) { error = "Không có mặt tấm phẳng nào song song và chứa biên cắt (cắt qua vùng gập chưa hỗ trợ)."; return false; }
            var p = plane.ClosestPoint(dc);
            // The frame moves to the projected centroid with Z taken from SmFlangeEngine.Outward,
            // so the thickness is probed along minus Z.
            var outward = SmFlangeEngine.Outward(part, wall, p);
            plane = new Plane(p, outward);
            double diag = part.GetBoundingBox(true).Diagonal.Length;
            var ts = new List<double>();
            // The samples are the projected centroid plus eight profile points at parameter
            // fractions 0, 1/8 … 7/8, spaced evenly in parameter rather than in arc length.
            var samples = new[] { p }.Concat(Enumerable.Range(0, 8).Select(i => c.PointAt(c.Domain.ParameterAt(i / 8.0))));
            foreach (var s0 in samples)
            {
                var s = plane.ClosestPoint(s0);
                // Unlike the face search, only samples strictly inside the face are measured here.
                if (!wall.ClosestPoint(s, out double uu, out double vv) || wall.IsPointOnFace(uu, vv) != PointFaceRelation.Interior) continue;
                if (!Intersection.CurveBrep(new LineCurve(s - outward * (10 * tol), s - outward * diag), part, tol, out _, out var pts) || pts == null) continue;
                // Hits within 20·tol of the sample are ignored, so the nearest remaining hit is
                // taken as the back surface; no hit gives NaN, which fails the next test and skips
                // the sample.
                double k = pts.Select(h => h.DistanceTo(s)).Where(x => x > 20 * tol).DefaultIfEmpty(double.NaN).Min();
                if (k > tol) ts.Add(k);
            }
            if (ts.Count == 0) { error = "Không đo được bề dày dưới biên cắt."; return false; }
            // The upper median sits at index Count/2. Example: readings 2, 2, 2, 5 give t = 2, so
            // one stray deep reading does not set the depth.
            ts.Sort(); t = ts[ts.Count / 2];
            return true;
        }

        /// <summary>
        /// Dao đâm xuyên ngược outward từ trên cao xuống dưới bề mặt sau của tấm.
        /// </summary>
        public static SmBuildResult NormalCut(Brep part, IList<Curve> profiles, double tol)
        {
            var r = new SmBuildResult();
            var ci = CultureInfo.CurrentCulture;
            if (part == null || !part.IsSolid) return SmFlangeEngine.Fail(r, "Cần KHỐI tôn kín.");
            if (profiles == null || profiles.Count == 0) return SmFlangeEngine.Fail(r, "Chưa có biên cắt.");

            var cutters = new List<Brep>();
            double depth = double.NaN;
            // Null or invalid profiles are skipped without error; depth keeps the last profile's
            // thickness and only feeds the report.
            foreach (var c in profiles.Where(x => x != null && x.IsValid))
            {
                if (!TryWallUnder(part, c, tol, out var bp, out double t, out var err)) return SmFlangeEngine.Fail(r, err);
                depth = t;
                // Example: tol 0.001 and t 2 give a pre-roll of max(0.01, 0.02) = 0.02.
                double pre = Math.Max(10 * tol, 0.01 * t);
                // The profile is projected onto a plane one pre-roll outside the wall and filled;
                // anything other than exactly one region fails.
                var cutter = Brep.CreatePlanarBreps(Curve.ProjectToPlane(c, new Plane(bp.Origin + bp.ZAxis * pre, bp.ZAxis)), tol);
                if (cutter == null || cutter.Length != 1) return SmFlangeEngine.Fail(r, "Biên cắt tự cắt hoặc hở.");
                var face = cutter[0].Faces[0];
                var cm = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
                // The face mid-point only anchors the path. Going t + 2·pre inward (e.g. 2.04 for
                // t 2) makes the prism end one pre-roll past the back surface.
                var ex = face.CreateExtrusion(new LineCurve(cm, cm - bp.ZAxis * (t + 2 * pre)), true);
                if (ex == null || !ex.IsSolid) return SmFlangeEngine.Fail(r, "Không đùn được biên cắt.");
                if (ex.SolidOrientation == BrepSolidOrientation.Inward) ex.Flip();
                cutters.Add(ex);
            }
            // All cutters go into one boolean; a result in several pieces is refused rather than
            // returned.
            var outB = Brep.CreateBooleanDifference(new[] { part }, cutters, tol);
            if (outB == null || outB.Length == 0) return SmFlangeEngine.Fail(r, "Không cắt được (Brep boolean hỏng).");
            if (outB.Length != 1) return SmFlangeEngine.Fail(r, "Biên cắt tách chi tiết làm " + outB.Length + " mảnh.");
            r.Solid = outB[0];
            r.Report = string.Format(ci, "Normal Cut: {0} biên, cắt đúng một bề dày t {1:0.###}.", cutters.Count, depth);
            return r;
        }

        // ---------- Simple Hole ----------

        public static SmBuildResult Hole(Brep part, IList<Point3d> centers, double diameter, double tol)
        {
            if (!(diameter > tol)) return SmFlangeEngine.Fail(new SmBuildResult(), "Diameter phải > 0.");
            var circles = new List<Curve>();
            foreach (var cntr in centers)
            {
                BrepFace host = null; double dist = double.MaxValue; Plane hp = Plane.Unset;
                // Among planar faces whose closest point is not outside the face, the nearest by
                // true distance hosts the hole; no parallel test is made here.
                foreach (var f in part.Faces)
                {
                    if (!f.TryGetPlane(out var pl, tol)) continue;
                    if (!f.ClosestPoint(cntr, out double u, out double v) || f.IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
                    double d0 = f.PointAt(u, v).DistanceTo(cntr);
                    if (d0 < dist) { dist = d0; host = f; hp = pl; }
                }
                if (host == null) return SmFlangeEngine.Fail(new SmBuildResult(), "Điểm lỗ không nằm trên mặt tấm phẳng nào.");
                // NormalCut later runs its own wall search from this circle's plane and centre.
                circles.Add(new ArcCurve(new Circle(new Plane(hp.ClosestPoint(cntr), hp.ZAxis), diameter / 2)));
            }
            var r = NormalCut(part, circles, tol);
            if (r.Ok) r.Report = string.Format(CultureInfo.CurrentCulture, "Simple Hole: {0} lỗ Ø{1:0.###}. ", circles.Count, diameter) + r.Report;
            return r;
        }

        // ---------- Vent No Cross Fold ----------

        /// <summary>
        /// Vent No Cross Fold: trừ gân (rib) và dầm (spar) khỏi vùng boundary, cắt các lỗ còn lại bằng Normal Cut.
        /// Các lỗ được trả riêng qua openings.
        /// </summary>
        public static SmBuildResult Vent(Brep part, Curve boundary, IList<Line> ribs, double ribWidth,
                                         IList<Curve> spars, double sparWidth, double tol, out List<Curve> openings)
        {
            var r = new SmBuildResult();
            openings = new List<Curve>();
            if (boundary == null || !boundary.IsClosed || !boundary.TryGetPlane(out var plane, 10 * tol))
                return SmFlangeEngine.Fail(r, "Boundary phải là curve kín phẳng.");
            if (ribs == null) ribs = new List<Line>();
            if (spars == null) spars = new List<Curve>();
            if (ribs.Count > 0 && !(ribWidth > tol)) return SmFlangeEngine.Fail(r, "Rib width phải > 0.");
            if (spars.Count > 0 && !(sparWidth > tol)) return SmFlangeEngine.Fail(r, "Spar width phải > 0.");

            var cutters = new List<Curve>();
            // Strips are extended by the boundary diagonal at both ends. Example: a 10 long rib
            // with a 200 diagonal gives a strip about 410 long, which crosses the whole boundary.
            var diag = boundary.GetBoundingBox(true).Diagonal.Length;
            foreach (var rib in ribs)
            {
                var d = rib.Direction;
                if (!d.Unitize()) return SmFlangeEngine.Fail(r, "Rib dài ≈ 0.");
                var n = Vector3d.CrossProduct(plane.ZAxis, d); n.Unitize();
                var a = plane.ClosestPoint(rib.From) - d * diag;
                var b = plane.ClosestPoint(rib.To) + d * diag;
                double h = ribWidth / 2;
                cutters.Add(new PolylineCurve(new[] { a + n * h, b + n * h, b - n * h, a - n * h, a + n * h }));
            }
            var sparInner = new List<Curve>();
            foreach (var sp in spars)
            {
                if (sp == null || !sp.IsClosed) return SmFlangeEngine.Fail(r, "Spar phải là curve kín.");
                // Offsetting by ±sparWidth/2 makes a ring; the larger-area offset is its outer
                // edge and becomes a cutter, and the smaller is kept as the inner edge.
                var o1 = sp.Offset(plane, sparWidth / 2, tol, CurveOffsetCornerStyle.Sharp);
                var o2 = sp.Offset(plane, -sparWidth / 2, tol, CurveOffsetCornerStyle.Sharp);
                if (o1 == null || o2 == null || o1.Length != 1 || o2.Length != 1)
                    return SmFlangeEngine.Fail(r, "Không offset được spar (spar quá nhỏ so với Spar width?).");
                bool big = (AreaMassProperties.Compute(o1[0])?.Area ?? 0) > (AreaMassProperties.Compute(o2[0])?.Area ?? 0);
                cutters.Add(big ? o1[0] : o2[0]);
                sparInner.Add(big ? o2[0] : o1[0]);
            }
            var openingsBrep = new List<Curve>(BreachStrips(boundary, cutters, tol));
            // The first ribs.Count cutters are the rib strips only because ribs were added before
            // spars; the area inside each spar ring is then added back minus those strips.
            var openingsRibs = cutters.Take(ribs.Count).ToList();
            foreach (var o in sparInner) openingsBrep.AddRange(BreachStrips(o, openingsRibs, tol));
            // Open or tiny results are dropped: the area must exceed 100·tol², e.g. 0.01 for tol
            // 0.01.
            openingsBrep = openingsBrep.Where(x => x.IsClosed && (AreaMassProperties.Compute(x)?.Area ?? 0) > 100 * tol * tol).ToList();
            if (openingsBrep.Count == 0) return SmFlangeEngine.Fail(r, "Gân/dầm che kín vùng — không còn lỗ nào.");
            openings = openingsBrep;

            var plan = NormalCut(part, openingsBrep, tol);
            if (plan.Ok) plan.Report = "Vent: " + openingsBrep.Count + " lỗ. " + plan.Report;
            return plan;
        }

        /// <summary>Vùng region trừ đi các cutter; không có cutter thì trả nguyên region.</summary>
        private static IEnumerable<Curve> BreachStrips(Curve region, List<Curve> cutters, double tol)
        {
            // A null boolean result becomes an empty sequence, so a failed subtraction adds no
            // openings.
            if (cutters.Count == 0) return new[] { region };
            return Curve.CreateBooleanDifference(region, cutters, tol) ?? Array.Empty<Curve>();
        }

        // ---------- Cross Fold ----------

        /// <summary>Cross-Break (2 đường chéo qua điểm chọn) trên mặt phẳng tứ giác. Trả curve để Emboss (FORM).</summary>
        public static bool CrossBreak(Brep part, Point3d onFace, double tol, out List<Curve> lines, out string error)
        {
            lines = new List<Curve>(); error = "";
            BrepFace host = null; double dist = double.MaxValue;
            foreach (var f in part.Faces)
            {
                if (!f.IsPlanar(tol)) continue;
                if (!f.ClosestPoint(onFace, out double u, out double v)) continue;
                double d = f.PointAt(u, v).DistanceTo(onFace);
                if (d < dist) { dist = d; host = f; }
            }
            if (host == null) { error = "Không có mặt phẳng nào."; return false; }
            var outer = host.OuterLoop.To3dCurve();
            // A quad outer loop read as a closed polyline has 5 points, with the first repeated at
            // the end.
            if (outer == null || !outer.TryGetPolyline(out var pl) || pl.Count != 5) { error = "Cross-Break cần mặt tứ giác (4 cạnh thẳng)."; return false; }
            // The diagonals join corners 0–2 and 1–3; onFace only picks the face and does not
            // position them.
            lines.Add(new LineCurve(pl[0], pl[2]));
            lines.Add(new LineCurve(pl[1], pl[3]));
            return true;
        }
    }
}
