using Rhino.Geometry;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 曲线清洗工具类（抽象类体现在静态类型上）。
    /// </summary>
    public static class CurveFix
    {
        /// <summary>
        /// 对传入的曲线做一些"准备"处理：1: 处理闭合容差 2: 删除非常短的段
        /// </summary>
        /// <param name="c">要处理的曲线</param>
        /// <param name="tol">容差阈值</param>
        /// <returns>处理后的曲线；如果输入无效则返回 null</returns>
        public static Curve Prep(Curve c, double tol)
        {
            // 如果曲线为 null 或无效则直接返回 null
            if (c is null || !c.IsValid) return null;

            // 如果曲线未闭合，但首尾点距离在容差范围内，则强制变为封闭曲线
            if (!c.IsClosed)
            {
                double t0 = c.Domain.Min, t1 = c.Domain.Max;
                // Squared distances are compared to avoid a square root; for example tol 0.01
                // closes ends less than 0.01 apart.
                if (c.PointAt(t0).DistanceToSquared(c.PointAt(t1)) < tol * tol)
                    c.MakeClosed(tol);
            }

            // 移除长度小于容差一半的短段
            c.RemoveShortSegments(tol * 0.5);
            return c;
        }
    }
}
