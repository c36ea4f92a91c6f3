/*
 * Finds where the input breps intersect each other and builds one cutting plane per intersection
 * curve. Each plane is recorded for both breps of the pair. Every brep is then split by its own
 * planes in turn, and only the pieces whose area reaches MinArea are kept. An RTree of
 * tolerance-inflated bounding boxes limits the costly brep-brep intersections to pairs whose boxes
 * overlap. Cancellation checks inside the pair and split loops throw, and the caller catches the
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ToolCore.Blank;

namespace ObnoRix.GH
{
    public class SplitByIntersectionPlanes : LicensedGHComponent
    {
        public SplitByIntersectionPlanes()
            : base("SplitByIntersectionPlanes", "SFxPlane",
                "Tìm curve giao giữa các surface, tạo mặt phẳng qua Start-End-Mid của curve đó, rồi dùng các plane này để cắt surface và lọc mảnh nhỏ.",
                "ObnoRix", "Geometry")
        { }

        protected override System.Drawing.Bitmap Icon =>
            Helpers.BitmapFromResource("Icons/SplitByIntersectionPlanes");

        public override Guid ComponentGuid => new Guid("5A0E0B7D-2AD3-4F5B-8F31-2C0F98A4C321");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Surfaces", "S", "Danh sách Surface/Brep cần xử lý.", GH_ParamAccess.list);
            p.AddNumberParameter("MinArea", "Amin", "Diện tích nhỏ nhất được giữ lại (≤ 0 = dung sai tài liệu, tính theo bình phương Tol).", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Tolerance", "Tol", "Sai số hình học (≤ 0 = dung sai tài liệu).", GH_ParamAccess.item, 0.01);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Result", "S", "Các mảnh Brep sau khi cắt bằng plane và lọc diện tích.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            // A cancellation thrown from inside SolveCore lands here before SetDataList runs, so
            // the output is left empty and only a warning is shown.
            try { using (new EscapeWatch()) SolveCore(da); }
            catch (OperationCanceledException)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc) — không có kết quả.");
            }
        }

        private void SolveCore(IGH_DataAccess da)
        {
            var srcs = new List<Brep>();
            double minA = 0.0, tol = 0.01;
            if (!da.GetDataList(0, srcs)) return;
            if (!da.GetData(1, ref minA)) return;
            if (!da.GetData(2, ref tol)) return;

            int n = srcs.Count;
            if (n == 0) return;
            // This check runs before the defaults because NaN <= 0 is false, so a NaN tolerance
            // would otherwise pass through unchanged.
            if (!double.IsFinite(tol) || !double.IsFinite(minA))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance và MinArea phải là số hữu hạn.");
                return;
            }
            // A non-positive tolerance falls back to the active document's absolute tolerance, or
            // 0.01 if there is no document. The next line covers a document tolerance that is
            // itself not positive.
            if (tol <= 0) tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            if (!(tol > 0)) tol = 0.01;
            // The default minimum area is tol squared, so tol 0.01 gives 0.0001.
            if (minA <= 0) minA = tol * tol;

            // Cắt vô cực tạo kết quả dài/phình vô nghĩa; cap chiều dài mặt phẳng cắt
            // theo bounding tổng của các brep (tự co theo model). Fallback 9999.
            var unionBB = BoundingBox.Empty;
            foreach (var b in srcs)
                if (b is not null) unionBB.Union(b.GetBoundingBox(accurate: false));
            // The cutting plane's origin lies on an intersection curve inside the union box, so a
            // half-size equal to the box diagonal covers every brep. For example, a diagonal of 50
            // with tol 0.01 gives max(50, 10) = 50, which makes a 100 by 100 plane.
            double bigHalf = unionBB.IsValid ? Math.Max(unionBB.Diagonal.Length, tol * 1000.0) : 9999.0;

            // RTree phủ nhanh AABB của từng surface: (1) giao giữa các cặp kề nhau rồi
            // mới chạy BrepBrep.Intersection (tính đắt) cho CHỈ các cặp thực sự chạm.
            // (2) Khi cắt surface i, plane của cặp (i,j) chỉ áp dụng cho i,j.
            var bbs = new BoundingBox[n];
            var invalidIdx = new List<int>();
            using var rtree = new RTree();
            for (int i = 0; i < n; i++)
            {
                bbs[i] = BoundingBox.Empty;
                if (srcs[i] is null) continue;
                var bb = srcs[i].GetBoundingBox(accurate: false);
                // Breps with an invalid box keep Empty in bbs, and the pair loop below pairs them
                // with every other brep.
                if (!bb.IsValid) { invalidIdx.Add(i); continue; } // bbox vô hợp lệ (rất hiếm) → không đưa vào RTree, test toàn bộ
                // Inflating by tol lets breps that touch within tolerance still overlap in the box
                // search.
                bb.Inflate(tol);
                bbs[i] = bb;
                rtree.Insert(bb, i);
            }

            // planesBy[i] = danh sách plane để cắt surface i
            var planesBy = new List<Plane>[n];
            for (int i = 0; i < n; i++) planesBy[i] = new List<Plane>();

            var candidates = new List<int>();
            for (int i = 0; i < n; i++)
            {
                var a = srcs[i];
                if (a is null) continue;
                candidates.Clear();
                if (bbs[i].IsValid)
                {
                    int self = i;
                    // Only ids greater than i are kept, so each unordered pair is intersected
                    // once, from its lower index.
                    rtree.Search(bbs[i], (_, e) => { if (e.Id > self) candidates.Add(e.Id); });
                    foreach (int k in invalidIdx) if (k > i) candidates.Add(k); // brep không bbox → luôn test cặp (i,j), j>i
                    // Sorting makes the pair order, and with it the order of planes per brep,
                    // independent of the RTree's traversal order.
                    candidates.Sort();
                }
                else
                {
                    // A brep with no valid box is tested against every later brep.
                    for (int j = i + 1; j < n; j++) candidates.Add(j);
                }
                foreach (int j in candidates)
                {
                    BlankCancellation.ThrowIfRequested();
                    var b = srcs[j];
                    if (b is null) continue;
                    bool ok = Intersection.BrepBrep(a, b, tol, out Curve[] crvs, out _);
                    if (!ok || crvs is null || crvs.Length == 0) continue;

                    foreach (var crv in crvs)
                    {
                        if (crv is null) continue;
                        // Curves shorter than five tolerances are skipped, so with tol 0.01
                        // anything under 0.05 makes no plane.
                        if (crv.GetLength() < tol * 5) continue;

                        if (!TryCutPlane(crv, a, b, tol, out Plane plane))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Giao tuyến giữa surface {i} và {j} không dựng được mặt phẳng cắt — bỏ qua.");
                            continue;
                        }

                        // The same plane goes to both breps, so brep j is also cut by planes found
                        // while processing a lower i.
                        planesBy[i].Add(plane);
                        planesBy[j].Add(plane);
                    }
                }
            }

            var resultBreps = new List<Brep>();

            for (int i = 0; i < n; i++)
            {
                var a = srcs[i];
                if (a is null) continue;
                var planes = planesBy[i];

                // An uncut brep still has to pass the area filter.
                if (planes.Count == 0)
                {
                    if (AreaOK(a, minA)) resultBreps.Add(a);
                    continue;
                }

                // Tách dần bằng từng plane
                var cur = new List<Brep> { a };

                foreach (var pl in planes)
                {
                    // The plane surface is a square with side 2*bigHalf, centred on the plane
                    // origin.
                    var planeSurface = new PlaneSurface(pl,
                        new Interval(-bigHalf, bigHalf),
                        new Interval(-bigHalf, bigHalf));

                    var planeBrep = planeSurface.ToBrep();
                    var nxt = new List<Brep>();

                    foreach (var b in cur)
                    {
                        if (b is null) continue;
                        BlankCancellation.ThrowIfRequested();
                        // Every piece from the previous plane is split again, so the piece count
                        // can grow with each plane. A null or empty result means the plane missed,
                        // and the piece is carried on unchanged.
                        var parts = b.Split(planeBrep, tol);
                        if (parts is null || parts.Length == 0)
                            nxt.Add(b);
                        else
                            nxt.AddRange(parts);
                    }

                    cur = nxt;
                }

                // Only the final pieces are filtered by area, not the intermediate ones.
                foreach (var b in cur)
                    if (AreaOK(b, minA)) resultBreps.Add(b);
            }

            da.SetDataList(0, resultBreps);
        }

        // Dựng plane cắt: linear curve → plane chứa dây cung, pháp tuyến = trung bình
        // pháp tuyến surface giao tại trung điểm; curve cong → plane qua Start/End/Mid,
        // nếu suy biến thì fit plane qua 17 điểm phân bố đều. Plane suy biến luôn
        // fail-safe (không dựng blade mỏng).
        private static bool TryCutPlane(Curve crv, Brep a, Brep b, double tol, out Plane plane)
        {
            plane = Plane.Unset;
            var s = crv.PointAtStart;
            var e = crv.PointAtEnd;
            var m = crv.PointAtNormalizedLength(0.5);

            // On a straight curve the start, end and mid points are collinear, so the three-point
            // plane below would be invalid. Instead, the plane is built from the chord and the
            // surface normals.
            if (crv.IsLinear(tol))
            {
                var chord = e - s;
                if (!chord.Unitize()) return false;
                // Each brep's surface normal is taken at the curve midpoint, and the plane's
                // normal is built from the two.
                if (!a.ClosestPoint(m, out _, out _, out _, out _, 0.0, out var na) ||
                    !b.ClosestPoint(m, out _, out _, out _, out _, 0.0, out var nb))
                    return false;
                na.Unitize();
                nb.Unitize();
                // For example, with na=(0,0,1) and nb=(1,0,0) the sum (1,0,1) points between the
                // surfaces. Nearly opposite normals sum to almost zero, so their difference is
                // used instead.
                var normal = na + nb;
                if (normal.Length < 1e-6) normal = na - nb; // hai pháp tuyến gần đối song → xét |·|
                // normal*chord is a dot product, so this removes the component along the chord and
                // leaves the chord line inside the plane. For example, normal (1,1,0) with chord
                // (1,0,0) becomes (0,1,0).
                normal -= normal * chord * chord; // đưa vuông góc chord (graham-schmidt)
                if (!normal.Unitize()) return false;
                plane = new Plane(m, normal);
                return plane.IsValid;
            }

            // This three-point plane fails when the points are collinear or coincide, for instance
            // on a closed curve where start equals end.
            plane = new Plane(s, e, m);
            if (plane.IsValid) return true;

            // k/(samples-1) runs from 0 to 1 in steps of 1/16, so both curve ends are among the
            // fitted points.
            const int samples = 17;
            var pts = Enumerable.Range(0, samples)
                .Select(k => crv.PointAtNormalizedLength(k / (samples - 1.0)))
                .ToArray();
            var fit = Plane.FitPlaneToPoints(pts, out plane);
            return fit == PlaneFitResult.Success && plane.IsValid;
        }

        private bool AreaOK(Brep b, double minArea)
        {
            // Only the area is requested from the computation. A null result makes the brep fail
            // the filter, so it is dropped from the output.
            var amp = AreaMassProperties.Compute(b, true, false, false, false);
            if (amp is null) return false;
            return amp.Area >= minArea;
        }
    }
}
