/*
 * Converts a list of rows of numbers into a Grasshopper tree with one branch for each row.
 */
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System.Collections.Generic;

namespace BelbeVan.Utils
{
    /// <summary>
    /// Grasshopper 数据树相关的工具类。
    /// </summary>
    public static class TreeUtils
    {
        /// <summary>
        /// 把嵌套的双维 List 转成按分支（Branch）存储的 GH 数据树。
        /// </summary>
        /// <param name="rows">行列表（每行再是一组数字）</param>
        /// <returns>按分支（行索引）组织的 GH 数据树</returns>
        public static GH_Structure<GH_Number> ToTreeByBranch(List<List<double>> rows)
        {
            var tree = new GH_Structure<GH_Number>();
            for (int r = 0; r < rows.Count; r++)
            {
                // Row r goes to branch path {r}. For example, [[1,2],[3]] becomes {0}: 1,2 and
                // {1}: 3.
                var path = new GH_Path(r);
                // The branch is sized to the row's count, so no resizing happens while it fills.
                var branch = new List<GH_Number>(rows[r].Count);
                foreach (var d in rows[r]) branch.Add(new GH_Number(d));
                tree.AppendRange(branch, path);
            }
            return tree;
        }
    }
}
