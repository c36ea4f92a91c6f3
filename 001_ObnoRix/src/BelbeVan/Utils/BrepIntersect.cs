using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using System.Linq;
using System.Linq.Expressions;
using RalveLio.ClassUseful;

namespace BelbeVan.Utils
{
    /// <summary>
    /// Brep 求交工具类
    /// </summary>
    public static class BrepIntersect
    {
        /// <summary>
        /// 两个 Brep 求交并做轻量清洗（去超短曲线）。
        /// </summary>
        /// <param name="a">第一个 Brep</param>
        /// <param name="b">第二个 Brep</param>
        /// <param name="tol">容差</param>
        /// <returns>去掉超短后的交线数组（可能为空）</returns>
        public static Curve[] IntersectClean(Brep a, Brep b, double tol = 1e-6)
        {
            // 尝试求两个 Brep 的交线和交点
            if (!Intersection.BrepBrep(a, b, tol, out Curve[] curves, out _) ||
                curves is null) return System.Array.Empty<Curve>();

            // 使用 LINQ 过滤掉长度小于容差十倍的超短曲线
            return curves.Where(c => c.GetLength() > tol * 10).ToArray();
        }
    }
}
