using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace ObnoRix.GH
{
    /// <summary>
    /// Builds two sets of rectangle edge pairs from the odd-index branches of a point tree and a
    /// matching line list.
    /// </summary>
    public class RectParallelEdges : LicensedGHComponent
    {
        public RectParallelEdges()
            : base("RectParallelEdges", "Rect2Ln",
                  "Từ tree điểm và list line:\n" +
                  "- Với mỗi nhánh LẺ: dùng point đầu tiên (P0) và point CUỐI CÙNG (Px).\n" +
                  "- Lấy Start của line tương ứng trong list.\n" +
                  "Hai điểm này là 2 góc tương ứng của các hình chữ nhật.\n" +
                  "Kết quả: 2 bộ line song song (trên/dưới) như 2 cặp cạnh hình chữ nhật.",
                  "ObnoRix", "Geometry")
        { }

        public override Guid ComponentGuid => new Guid("F6D3C2C5-0C1C-4A4B-9DB7-4C5C3A5D8A77");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/RectParallelEdges");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddPointParameter("Points", "P", "Danh sách điểm dạng Tree. Mỗi nhánh lẻ: dùng point đầu tiên và point cuối cùng.", GH_ParamAccess.tree);
            p.AddLineParameter("Lines", "L", "Danh sách line tương ứng với từng nhánh point (chỉ dùng cho nhánh lẻ).", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddLineParameter("Bottom Lines", "Btm", "Các cạnh dưới của hình chữ nhật (bộ 1, theo point đầu tiên mỗi nhánh lẻ).", GH_ParamAccess.list);
            p.AddLineParameter("Top Lines", "Top", "Các cạnh trên của hình chữ nhật (bộ 1, đi qua point đầu tiên mỗi nhánh lẻ).", GH_ParamAccess.list);
            p.AddLineParameter("Bottom Lines (Last)", "BtmL", "Các cạnh dưới của hình chữ nhật (bộ 2, theo point cuối mỗi nhánh lẻ).", GH_ParamAccess.list);
            p.AddLineParameter("Top Lines (Last)", "TopL", "Các cạnh trên của hình chữ nhật (bộ 2, đi qua point cuối mỗi nhánh lẻ).", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Point> tree;
            if (!DA.GetDataTree(0, out tree))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không lấy được tree Points.");
                return;
            }

            var lines = new List<Line>();
            if (!DA.GetDataList(1, lines))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không lấy được danh sách Lines.");
                return;
            }

            if (tree.PathCount == 0 || lines.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Tree Points hoặc Lines đang rỗng.");
                return;
            }

            var bottoms = new List<Line>();      // bộ 1: theo point đầu tiên
            var tops = new List<Line>();
            var bottomsLast = new List<Line>();  // bộ 2: theo point cuối cùng
            var topsLast = new List<Line>();
            var paths = tree.Paths;

            // Gom TẤT CẢ các (đầu, cuối) của nhánh lẻ thành 2 list song song.
            var oddStarts = new List<Point3d>();
            var oddEnds = new List<Point3d>();
            for (int i = 0; i < paths.Count; i++)
            {
                // Odd positions in the path list are used, not odd path numbers, so the path order
                // of the tree decides which branches count.
                if (i % 2 == 0) continue; // chỉ xử lý nhánh lẻ (index 1,3,5...)

                GH_Path path = paths[i];
                var branch = tree.get_Branch(path);
                // Empty or non-point branches keep their place with an unset point, so later branches
                // still match their own lines; that pair is skipped below.
                if (branch == null || branch.Count == 0)
                {
                    oddStarts.Add(Point3d.Unset);
                    oddEnds.Add(Point3d.Unset);
                    continue;
                }

                var firstGH = branch[0];
                var lastGH  = branch[branch.Count - 1];
                if (firstGH == null || lastGH == null)
                {
                    oddStarts.Add(Point3d.Unset);
                    oddEnds.Add(Point3d.Unset);
                    continue;
                }

                oddStarts.Add(firstGH.Value);
                oddEnds.Add(lastGH.Value);
            }

            // Pairing is by position and stops at the shorter list; extra branches or lines are
            // ignored.
            int pairCount = Math.Min(Math.Min(oddStarts.Count, oddEnds.Count), lines.Count);
            if (oddStarts.Count != lines.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{oddStarts.Count} nhánh lẻ nhưng {lines.Count} line — chỉ xử lý {pairCount} cặp đầu.");
            }

            for (int i = 0; i < pairCount; i++)
            {
                Point3d start = oddStarts[i];
                Point3d end   = oddEnds[i];
                Line baseLine = lines[i];

                if (!baseLine.IsValid || !start.IsValid)
                    continue;

                // Vector hướng chung của 2 bộ song song.
                Vector3d dir = baseLine.Direction;
                // Unitize fails for a zero-length line, and that pair is skipped with no output in
                // any of the four lists.
                if (!dir.Unitize())
                    continue; // line degenerate, bỏ qua

                // ---- Bộ 1: theo point đầu tiên của nhánh lẻ ----
                double scale = (baseLine.From - start) * dir;
                // When the point sits level with From along the line, the projection is zero, so
                // the full line length is used to avoid zero-length edges.
                if (Math.Abs(scale) <= RhinoMath.ZeroTolerance)
                    scale = baseLine.Length;

                Point3d pA1 = start;
                // Bottom edge runs from the point towards the level of From and top edge runs from
                // From back towards the level of the point, so the two point in opposite directions.
                Point3d pB1 = start + dir * scale;
                Line bottom1 = new Line(pA1, pB1);

                Point3d pA2 = baseLine.From;
                Point3d pB2 = baseLine.From - dir * scale;
                Line top1 = new Line(pA2, pB2);

                bottoms.Add(bottom1);
                tops.Add(top1);

                // ---- Bộ 2: theo point cuối cùng của nhánh lẻ ----
                double scaleLast = (end - baseLine.To) * dir;
                if (Math.Abs(scaleLast) <= RhinoMath.ZeroTolerance)
                    scaleLast = baseLine.Length;

                Point3d pA1Last = end;
                // Bottom runs from the end point towards the level of To and top runs from To
                // towards the level of the end point.
                Point3d pB1Last = end - dir * scaleLast;
                Line bottom2 = new Line(pA1Last, pB1Last);

                Point3d pA2Last = baseLine.To;
                Point3d pB2Last = baseLine.To + dir * scaleLast;
                Line top2 = new Line(pA2Last, pB2Last);

                bottomsLast.Add(bottom2);
                topsLast.Add(top2);
            }

            DA.SetDataList(0, bottoms);
            DA.SetDataList(1, tops);
            DA.SetDataList(2, bottomsLast);
            DA.SetDataList(3, topsLast);
        }
    }
}
