using Rhino.Geometry;
using System.Collections.Generic;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 生成二维网格点的抽象工具类（静态类）。
    /// </summary>
    public static class GridPoints
    {
        /// <summary>
        /// 按给定宽高和步长生成网格点（z 固定为 0）。
        /// </summary>
        /// <param name="width">网格总宽度</param>
        /// <param name="height">网格总高度</param>
        /// <param name="dx">x 方向步长</param>
        /// <param name="dy">y 方向步长</param>
        /// <returns>按行（y）再列（x）遍历的网格点序列</returns>
        public static IEnumerable<Point3d> MakeGrid(double width, double height, double dx, double dy)
        {
            // 根据宽/高和步长计算在 x、y 方向上的步数（向下取整）
            int nx = (int)System.Math.Floor(width / dx);
            // Both ends are included, so there are nx+1 by ny+1 points. For example width 10 and
            // dx 3 give x values 0, 3, 6 and 9.
            int ny = (int)System.Math.Floor(height / dy);

            // 双重循环生成所有点：
            for (int j = 0; j <= ny; j++)
                for (int i = 0; i <= nx; i++)
                    yield return new Point3d(i * dx, j * dy, 0);
        }
    }
}
