/*
 * Offsets many curves at once with Parallel.For. The results are gathered in a thread-safe bag,
 * and null inputs and invalid results are skipped.
 */
using Rhino.Geometry;
using Rhino.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 几何物料的并行处理工具类（静态类）。
    /// </summary>
    public static class ParallelGeom
    {
        /// <summary>
        /// 并行地对一批曲线执行 2D 偏移，适合大量曲线的场合。
        /// </summary>
        /// <param name="curves">要偏移的曲线集合</param>
        /// <param name="d">偏移距离</param>
        /// <param name="plane">偏移所在的平面</param>
        /// <returns>所有偏移结果曲线的数组（可能包含多段）</returns>
        public static Curve[] OffsetMany(IList<Curve> curves, double d, Plane plane)
        {
            // 使用线程安全的集合收集并发计算的结果
            var bag = new ConcurrentBag<Curve>();
            System.Threading.Tasks.Parallel.For(0, curves.Count, i =>
            {
                // This uses a tolerance of 1e-3, which is coarser than the 1e-6 used by
                // Curve2D.Offset2D.
                var res = curves[i]?.Offset(plane, d, 1e-3, CurveOffsetCornerStyle.Sharp);
                if (res is not null)
                    foreach (var c in res) if (c.IsValid) bag.Add(c); // 合法结果入包
            });
            // The order of a ConcurrentBag is not fixed. The result need not follow the input
            // order, so an offset can't be traced back to its source curve.
            return bag.ToArray();
        }
    }
}
