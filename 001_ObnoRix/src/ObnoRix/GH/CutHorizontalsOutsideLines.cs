/*
 * Cuts each horizontal line where it crosses two boundary lines, and keeps only the parts outside
 * the span between the two crossings. Both boundaries are intersected as infinite lines. A hit
 * counts only if it lies on both segments, within the model tolerance converted to parameter
 * units. A line with fewer than two qualifying hits passes through unchanged. Otherwise the pieces
 * before the first hit and after the second are output, and both hit points are collected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ObnoRix.Helps;

namespace ObnoRix.GH
{
    public class CutHorizontalsOutsideLines : LicensedGHComponent
    {
        public CutHorizontalsOutsideLines()
          : base(
                "CutHorizontalsOutsideLines",
                "HOutCut",
                "Cắt các line ngang (Horizontals) bằng 2 line biên và chỉ giữ phần NẰM NGOÀI khoảng giữa 2 line.\n" +
                "Đồng thời xuất ra các điểm được dùng để cắt.",
                "ObnoRix",
                "Geometry")
        { }

        public override Guid ComponentGuid => new Guid("A63F1D5A-3C4B-4C5F-9F77-73C2B6C1A123");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/CutHorizontalsOutsideLines");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddLineParameter("Horizontals", "H", "Các line ngang cần cắt.", GH_ParamAccess.list);
            p.AddLineParameter("Line A", "A", "Line biên thứ nhất.", GH_ParamAccess.item);
            p.AddLineParameter("Line B", "B", "Line biên thứ hai.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddLineParameter("Result", "R", "Các đoạn line nằm NGOÀI khoảng giữa hai line biên.", GH_ParamAccess.list);
            p.AddPointParameter("Cut Points", "P", "Các điểm được dùng để cắt các line ngang.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var horizontals = new List<Line>();
            var lineA = Line.Unset;
            var lineB = Line.Unset;

            if (!da.GetDataList(0, horizontals)) return;
            if (!da.GetData(1, ref lineA)) return;
            if (!da.GetData(2, ref lineB)) return;

            // Without an active document, 1e-6 is used as the absolute tolerance.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-6;

            var results = new List<Line>();
            var cutPoints = new List<Point3d>();
            int skipped = 0;

            foreach (var h in horizontals)
            {
                // Invalid lines and lines shorter than the tolerance are counted and reported once
                // after the loop, not output.
                if (!h.IsValid || h.Length < tol)
                {
                    skipped++;
                    continue;
                }

                // eh converts the absolute tolerance into the horizontal's parameter units. For
                // example, a length of 100 and tol 0.01 give eh 1e-4, so hits up to 0.01 beyond
                // either end still count.
                double eh = tol / Math.Max(h.Length, tol);
                // An invalid or zero-length boundary cannot be scaled by its own length, so it
                // borrows the horizontal's margin.
                double ea = lineA.IsValid && lineA.Length > 0 ? tol / lineA.Length : eh;
                double eb = lineB.IsValid && lineB.Length > 0 ? tol / lineB.Length : eh;

                var qualified = new List<double>();

                // The false argument intersects infinite lines. The t and u range checks then keep
                // only hits that lie on both segments.
                bool ok1 = Intersection.LineLine(h, lineA, out var t1, out var u1, tol, false);
                if (ok1 && t1 >= -eh && t1 <= 1 + eh && u1 >= -ea && u1 <= 1 + ea)
                    qualified.Add(t1);

                bool ok2 = Intersection.LineLine(h, lineB, out var t2, out var u2, tol, false);
                if (ok2 && t2 >= -eh && t2 <= 1 + eh && u2 >= -eb && u2 <= 1 + eb)
                    qualified.Add(t2);

                // Parallel boundaries, or a boundary that misses the segment, leave fewer than two
                // hits, and the whole line is kept.
                if (qualified.Count < 2)
                {
                    results.Add(h);
                    continue;
                }

                // After sorting, clamping moves hits that lie slightly past an end onto that
                // endpoint. For example, -0.00005 becomes 0.
                qualified.Sort();
                double t1c = Math.Max(0, Math.Min(1, qualified[0]));
                double t2c = Math.Max(0, Math.Min(1, qualified[1]));
                if (t1c > t2c) (t1c, t2c) = (t2c, t1c);

                var p1 = h.PointAt(t1c);
                var p2 = h.PointAt(t2c);
                // Two cut points are recorded per cut line, even when neither remaining piece is
                // long enough to output.
                cutPoints.Add(p1);
                cutPoints.Add(p2);

                // Bỏ các đoạn gần bằng không → output không còn những line có điểm đầu/cuối trùng lặp.
                if (t1c > eh)
                {
                    var from = h.From;
                    if (from.DistanceTo(p1) > tol)
                        results.Add(new Line(from, p1));
                }
                // For example, hits at 0.3 and 0.7 output From→p(0.3) and p(0.7)→To, dropping the
                // middle.
                if (t2c < 1 - eh)
                {
                    var to = h.To;
                    if (p2.DistanceTo(to) > tol)
                        results.Add(new Line(p2, to));
                }
            }

            if (skipped > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Bỏ {skipped} line ngang không hợp lệ/quá ngắn.");

            // This remark is added after the loop has run, whatever happened to the individual
            // horizontals.
            if (!lineA.IsValid || !lineB.IsValid)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Line A hoặc Line B không hợp lệ — các line ngang được giữ nguyên.");

            da.SetDataList(0, results);
            da.SetDataList(1, cutPoints);
        }
    }
}
