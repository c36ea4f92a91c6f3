using Rhino.Geometry;
using Rhino.Collections;
using System.Collections.Generic;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 多段线鼓出近似工具类。
    /// </summary>
    public static class PolyBulge
    {
        /// <summary>
        /// 把一串带"凸度（bulge）"信息的点连成多段线（bulge 值不参与计算）。
        /// </summary>
        /// <param name="pts">点序列（item1 为点，item2 为 bulge 值）</param>
        /// <returns>以多段线形式返回的近似曲线</returns>
        public static PolylineCurve Make(IList<(Point3d, double)> pts)
        {
            // 先构造一个没有 bulge 的简单折线
            var pl = new Polyline();
            var arcs = new List<Arc>();   // 目前未使用

            // Points are joined by straight segments; bulge values never affect the shape.
            for (int i = 0; i < pts.Count; i++) pl.Add(pts[i].Item1);

            return new PolylineCurve(pl);
        }
    }
}
