using Rhino.Geometry;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 框架/坐标系工具类（静态类）。
    /// </summary>
    public static class Frames
    {
        /// <summary>
        /// 从两个点构建一个坐标系：X 轴沿 a→b，Z 轴近似 hintUp，Y 轴为叉积辅助方向。
        /// </summary>
        /// <param name="a">坐标系原点</param>
        /// <param name="b">X 方向上的另一个点</param>
        /// <param name="hintUp">Z 方向的参考朝上向量</param>
        /// <returns>构建好的 Plane 坐标系</returns>
        public static Plane MakeFrame(Point3d a, Point3d b, Vector3d hintUp)
        {
            // 计算方向向量
            var xAxis = b - a;

            // 尝试单位化；单位化失败则退化为世界 X 轴
            if (!xAxis.Unitize())
                xAxis = Vector3d.XAxis;

            // 用叉积构造一个辅助向量
            var cross = Vector3d.CrossProduct(hintUp, xAxis);

            // 尝试单位化，失败则退化为世界 Z 轴
            if (!cross.Unitize())
                cross = Vector3d.ZAxis;

            // 辅助向量即为最终的 Y 轴
            var yAxis = cross;
            return new Plane(a, xAxis, yAxis);
        }
    }
}
