using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    /// <summary>
    /// Cắt từng line bởi các point nằm trên nó (trong Tolerance) rồi chỉ giữ đoạn
    /// cắt được dài nhất trên mỗi line. Line không có point nào nằm trên sẽ giữ
    /// nguyên (không có đoạn nào bị cắt ra). Line invalid (dài 0) giữ nguyên như input.
    /// </summary>
    public class SplitLinesKeepLonger : LicensedGHComponent
    {
        public SplitLinesKeepLonger()
            : base("SplitLinesKeepLonger", "SplitLn",
                "Cắt các line bởi điểm và chỉ giữ đoạn line dài nhất.\nMỗi line được cắt bởi các Points nằm trên nó (trong Tolerance).",
                "ObnoRix", "Geometry") { }

        public override Guid ComponentGuid => new Guid("8F1C6B6C-89B9-4F5F-A9B5-4B7E4A6E1234");

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SplitLinesKeepLonger");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddLineParameter("Lines", "L", "Các đường thẳng cần cắt.", GH_ParamAccess.list);
            p.AddPointParameter("Points", "P", "Các điểm dùng để cắt line. Chỉ những điểm nằm trên line (trong Tolerance) mới được dùng.", GH_ParamAccess.list);
            p.AddNumberParameter("Tolerance", "Tol", "Khoảng cách tối đa để coi điểm nằm trên line (≤ 0 = dung sai tài liệu).", GH_ParamAccess.item, 0.01);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddLineParameter("Longer Segments", "Lout", "Đoạn line dài nhất sau khi cắt bởi các điểm.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var lines = new List<Line>();
            var pts = new List<Point3d>();
            double tol = 0.01;
            if (!da.GetDataList(0, lines)) return;
            if (!da.GetDataList(1, pts)) return;
            da.GetData(2, ref tol);
            if (!double.IsFinite(tol))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance phải là số hữu hạn.");
                return;
            }
            // A non-positive tolerance falls back to the active document's absolute tolerance, or
            // 0.01 when no document is open.
            if (tol <= 0) tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // Second guard in case the document tolerance is itself zero or negative; every later
            // step needs tol strictly positive.
            if (!(tol > 0)) tol = 0.01;
            int nInvalid = 0;
            var outSegs = new List<Line>();

            // The RTree pays off only for larger point sets; with 16 or fewer points a full scan
            // is cheaper, and the null tree then makes using a no-op.
            using var rtree = pts.Count > 16 ? RTree.CreateFromPointArray(pts) : null;
            var candidates = new List<int>();

            foreach (var seg in lines)
            {
                // Invalid lines are passed through unchanged and counted for the warning after the
                // loop.
                if (!seg.IsValid)
                {
                    nInvalid++;
                    outSegs.Add(seg);
                    continue;
                }

                // 1) Find all points within tolerance of this line, record their
                //    normalized parameter (0..1). RTree bbox query keeps this linear
                //    in the points lying near the line instead of O(lines×points).
                var ts = new List<double>();
                candidates.Clear();
                if (rtree is not null)
                {
                    var bb = seg.BoundingBox;
                    // Padding slightly beyond tol so a point exactly at tolerance distance, or one
                    // off the end of an axis-aligned line with a flat bbox, is not missed by the
                    // box test.
                    bb.Inflate(tol * 1.01 + 1e-6);
                    rtree.Search(bb, (_, e) => candidates.Add(e.Id));
                    // Sorting makes the candidate order match the index order of the brute-force
                    // branch, so results do not depend on RTree traversal order.
                    candidates.Sort();
                }
                else
                {
                    for (int i = 0; i < pts.Count; i++) candidates.Add(i);
                }
                foreach (int idx in candidates)
                {
                    var pt = pts[idx];
                    double t = seg.ClosestParameter(pt);
                    // Points whose closest parameter falls beyond the ends project off the segment
                    // and never split it, even if near an endpoint.
                    if (t < 0.0 || t > 1.0) continue;
                    if (seg.PointAt(t).DistanceTo(pt) <= tol) ts.Add(t);
                }

                // No point lies on this line, so it is returned whole.
                if (ts.Count == 0) { outSegs.Add(seg); continue; }

                // 2) Sort, dedupe near-duplicates → split points; t=0 & t=1 are the ends.
                ts.Sort();
                var breaks = new List<double>();
                double? last = null;
                // Param dedupe scaled by segment length + tolerance: a far-apart pair
                // within the point tolerance still maps to DISTINCT parameters on a
                // short line; a fixed tiny epsilon would then keep a near-zero segment.
                double paramEps = Math.Max(Math.Max(tol, 2.3283064365386963e-10) / seg.Length, 1e-12);
                foreach (double t in ts)
                {
                    if (last is null || Math.Abs(t - last.Value) > paramEps) { breaks.Add(t); last = t; }
                }
                var allT = new List<double> { 0.0 };
                allT.AddRange(breaks);
                allT.Add(1.0);

                // 3) Pick the longest piece.
                double longest = -1.0;
                Line piece = seg;
                // Breaks at t=0 or t=1 coincide with the added ends and produce empty intervals,
                // which the paramEps check below skips.
                for (int i = 0; i < allT.Count - 1; i++)
                {
                    double t0 = allT[i], t1 = allT[i + 1];
                    if (t1 <= t0 + paramEps) continue;
                    var p0 = seg.PointAt(t0);
                    var p1 = seg.PointAt(t1);
                    double d = p0.DistanceTo(p1);
                    // Strict comparison keeps the first of equally long pieces.
                    if (d > longest) { longest = d; piece = new Line(p0, p1); }
                }
                outSegs.Add(piece);
            }

            if (nInvalid > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{nInvalid} line không hợp lệ (dài 0) — trả nguyên như input.");
            da.SetDataList(0, outSegs);
        }
    }
}
