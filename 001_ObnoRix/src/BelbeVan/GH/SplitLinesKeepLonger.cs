/*
 * For each input line, finds the input points that lie on the segment within tolerance, cuts the
 * line at their parameters and outputs only the longest resulting segment. The output has one line
 * per input line, in input order. Invalid lines and lines that no point touches pass through
 * unchanged, and invalid ones are counted for a single warning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// Cắt line bởi các điểm (chỉ giữ đoạn dài nhất).
    /// </summary>
    public class SplitLinesKeepLonger : LicensedGHComponent
    {
        public SplitLinesKeepLonger()
          : base("SplitLinesKeepLonger", "SplitLn",
              "Cắt các line bởi điểm và chỉ giữ đoạn line dài nhất.\n" +
              "Mỗi line được cắt bởi các Points nằm trên nó (trong Tolerance).",
              "ObnoRix", "Curves") { }
        public override Guid ComponentGuid => new Guid("8F1C6B6C-89B9-4F5F-A9B5-4B7E4A6E1234");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SplitLinesKeepLonger");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddLineParameter("Lines", "L", "Các đường thẳng cần cắt.", GH_ParamAccess.list);
            p.AddPointParameter("Points", "P", "Các điểm dùng để cắt line. Chỉ những điểm nằm trên line (trong Tolerance) mới được dùng.", GH_ParamAccess.list);
            p.AddNumberParameter("Tolerance", "Tol", "Khoảng cách tối đa để coi điểm nằm trên line.", GH_ParamAccess.item, 0.01);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddLineParameter("Longer Segments", "Lout", "Đoạn line dài nhất sau khi cắt bởi các điểm.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var lines = new List<Line>();
            var points = new List<Point3d>();
            double tol = 0.01;

            if (!da.GetDataList(0, lines)) return;
            if (!da.GetDataList(1, points)) return;
            // If no tolerance is supplied, the initial 0.01 stays.
            da.GetData(2, ref tol);

            // Zero is allowed, meaning a point must lie exactly on the line.
            if (!double.IsFinite(tol) || tol < 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance phải là số không âm."); return; }

            int invalidCount = 0;
            var outLines = new List<Line>();

            foreach (var l in lines)
            {
                if (!l.IsValid)
                {
                    invalidCount++;
                    outLines.Add(l);
                    continue;
                }

                var hitParams = new List<double>();

                foreach (var p in points)
                {
                    // The parameter is on the infinite line, so a point beyond either end falls
                    // outside 0..1 and never cuts, even when it is within tol of an endpoint.
                    double t = l.ClosestParameter(p);
                    if (t < 0 || t > 1) continue;

                    var pt = l.PointAt(t);
                    if (pt.DistanceTo(p) <= tol)
                        hitParams.Add(t);
                }

                if (hitParams.Count == 0)
                {
                    outLines.Add(l);
                    continue;
                }

                // Sorting puts the cuts in order along the line, so consecutive parameters bound
                // the segments.
                hitParams.Sort();

                var uniqueParams = new List<double>();
                double? last = null;
                // Converts the length tolerance into parameter units; for example tol 0.01 on a
                // line of length 10 gives 0.001. The floors keep a tolerance of 0 from merging
                // nothing.
                double paramTol = Math.Max(1e-12, Math.Max(tol, 2.3283064365386963e-10) / l.Length);

                foreach (var x in hitParams)
                {
                    // A hit is kept only if it lies more than paramTol past the last kept one, so
                    // a cluster of hits collapses to its first.
                    if (last == null || Math.Abs(x - last.Value) > paramTol)
                    {
                        uniqueParams.Add(x);
                        last = x;
                    }
                }

                // Adding 0 and 1 bounds the end segments; a hit at an end makes an empty segment
                // that is skipped below.
                var paramList = new List<double> { 0.0 };
                paramList.AddRange(uniqueParams);
                paramList.Add(1.0);

                // Starting at -1 lets the first real segment win. If every segment is skipped, the
                // whole line is output.
                double bestLen = -1;
                Line bestSeg = l;

                for (int i = 0; i < paramList.Count - 1; i++)
                {
                    double t0 = paramList[i];
                    double t1 = paramList[i + 1];
                    if (t1 <= t0 + paramTol) continue;

                    var p0 = l.PointAt(t0);
                    var p1 = l.PointAt(t1);
                    double len = p0.DistanceTo(p1);

                    // The comparison is strict, so on a tie the segment nearer the start is kept.
                    // For example, cuts at 0.3 and 0.6 on a line of length 10 give lengths 3, 3
                    // and 4, and the last segment is output.
                    if (len > bestLen)
                    {
                        bestLen = len;
                        bestSeg = new Line(p0, p1);
                    }
                }

                outLines.Add(bestSeg);
            }

            if (invalidCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{invalidCount} line không hợp lệ (dài 0) — trả nguyên như input.");

            da.SetDataList(0, outLines);
        }
    }
}
