/*
 * For each horizontal line, finds where it crosses two boundary lines within the model tolerance
 * and keeps only the pieces before the first crossing and after the second, which lie outside the
 * span between the boundaries. The crossing points go to a second output, two for each horizontal
 * that was cut. A horizontal that crosses fewer than two boundaries is passed through whole.
 * Invalid or shorter-than-tolerance horizontals are dropped and counted in a warning.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    public class CutHorizontalsOutsideLines : LicensedGHComponent
    {
        public CutHorizontalsOutsideLines()
          : base("CutHorizontalsOutsideLines", "HOutCut",
                 "Cắt các line ngang (Horizontals) bằng 2 line biên và chỉ giữ phần NẰM NGOÀI khoảng giữa 2 line.\n" +
                 "Đồng thời xuất ra các điểm được dùng để cắt.",
                 "ObnoRix", "Curves")
        { }

        public override Guid ComponentGuid => new Guid("A63F1D5A-3C4B-4C5F-9F77-73C2B6C1A123");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/CutHorizontalsOutsideLines");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddLineParameter("Horizontals", "H", "Các line ngang cần cắt.", GH_ParamAccess.list);
            p.AddLineParameter("Line A", "A", "Line biên thứ nhất.", GH_ParamAccess.item);
            p.AddLineParameter("Line B", "B", "Line biên thứ hai.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddLineParameter("Result", "R", "Các đoạn line nằm NGOÀI khoảng giữa hai line biên.", GH_ParamAccess.list);
            p.AddPointParameter("Cut Points", "P", "Các điểm được dùng để cắt các line ngang.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var horizontals = new List<Line>();
            Line a = Line.Unset, b = Line.Unset;

            // Any missing input ends the solve before outputs are set.
            if (!da.GetDataList(0, horizontals)) return;
            if (!da.GetData(1, ref a)) return;
            if (!da.GetData(2, ref b)) return;

            // Falls back to 1e-6 when no Rhino document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-6;
            var outside = new List<Line>();
            var cutPts = new List<Point3d>();

            int skipped = 0;
            foreach (var h in horizontals)
            {
                if (!h.IsValid || h.Length < tol)
                {
                    skipped++;
                    continue;
                }

                // Line parameters run 0..1 over each segment, so the distance tolerance is scaled
                // per line. For example, tol 0.01 on a 10-unit line gives 0.001. An invalid or
                // zero-length boundary borrows the horizontal's value.
                double parTol = tol / h.Length;
                double parTolA = (a.IsValid && a.Length > 0) ? tol / a.Length : parTol;
                double parTolB = (b.IsValid && b.Length > 0) ? tol / b.Length : parTol;
                var cuts = new List<double>();

                // With finiteSegments false the infinite lines are intersected, so both parameters
                // are checked here to lie on the actual segments. A small slack at each end lets a
                // crossing right at an end point still count.
                if (Intersection.LineLine(h, a, out double t1, out double u1, tol, false)
                    && t1 >= -parTol && t1 <= 1 + parTol
                    && u1 >= -parTolA && u1 <= 1 + parTolA)
                {
                    cuts.Add(t1);
                }

                if (Intersection.LineLine(h, b, out double t2, out double u2, tol, false)
                    && t2 >= -parTol && t2 <= 1 + parTol
                    && u2 >= -parTolB && u2 <= 1 + parTolB)
                {
                    cuts.Add(t2);
                }

                // Parallel boundaries also land here, because LineLine reports no intersection for
                // them.
                if (cuts.Count < 2)
                {
                    // Không cắt được đủ 2 lần → giữ nguyên phần line ngang.
                    outside.Add(h);
                    continue;
                }

                cuts.Sort();
                // Clamping pulls cuts that fall within the slack just outside the segment back
                // onto its end points.
                double tA = Math.Max(0, Math.Min(1, cuts[0]));
                double tB = Math.Max(0, Math.Min(1, cuts[1]));
                if (tA > tB)
                {
                    (tA, tB) = (tB, tA);
                }

                var ptA = h.PointAt(tA);
                var ptB = h.PointAt(tB);
                cutPts.Add(ptA);
                cutPts.Add(ptB);

                // A start piece is kept only if the first cut lies beyond the start by more than
                // the tolerance, in both parameter and distance. A cut at the start therefore adds
                // no zero-length piece.
                if (tA > parTol)
                {
                    var start = h.From;
                    if (start.DistanceTo(ptA) > tol) outside.Add(new Line(start, ptA));
                }

                // Mirrors the start test for the piece after the second cut, so a cut at the end
                // adds nothing.
                if (tB < 1 - parTol)
                {
                    var end = h.To;
                    if (ptB.DistanceTo(end) > tol) outside.Add(new Line(ptB, end));
                }
            }

            if (skipped > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Bỏ {skipped} line ngang không hợp lệ/quá ngắn.");
            // Reported after the loop. Horizontals handled with an invalid boundary were kept
            // whole by the fewer-than-two-cuts branch.
            if (!a.IsValid || !b.IsValid)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Line A hoặc Line B không hợp lệ — các line ngang được giữ nguyên.");

            da.SetDataList(0, outside);
            da.SetDataList(1, cutPts);
        }
    }
}
