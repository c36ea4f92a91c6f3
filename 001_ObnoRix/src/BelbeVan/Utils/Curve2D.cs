using System.Linq;
using Rhino.Geometry;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 2D 曲线相关的抽象类（静态类）。
    /// </summary>
    public static class Curve2D
    {
        /// <summary>
        /// 在指定平面上对一条曲线做 2D 偏移，并过滤掉无效/过短的结果。
        /// </summary>
        /// <param name="c">要偏移的曲线</param>
        /// <param name="plane">偏移所在的平面</param>
        /// <param name="d">偏移距离（正负表示内外）</param>
        /// <returns>有效且长度大于阈值的偏移曲线数组；失败时返回空数组</returns>
        public static Curve[] Offset2D(Curve c, Plane plane, double d)
        {
            // 使用 Rhino 的 Offset 接口执行偏移
            var res = c.Offset(plane, d, 1e-6, CurveOffsetCornerStyle.Sharp);

            // 过滤掉无效对象或长度极小的曲线，再转为数组
            return res?.Where(o => o.IsValid && o.GetLength() > 1e-6).ToArray() ?? System.Array.Empty<Curve>();
        }
    }
}
