/*
 * Builds a Rectangle3d from a closed five-point polyline.
 */
using Grasshopper.GUI;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalveLio.ClassUseful
{
    internal class PolylineToRectang3d
    {
        /// <summary>
        /// 5点闭曲线 → Rectangle3d（含合法性检查）
        /// </summary>
        public static Rectangle3d change(Polyline polyline)
        {
            Rectangle3d rect = new Rectangle3d(); // 默认无效矩形
            // Five points means four corners plus the repeated start point. Any other count, or an
            // open polyline, falls through to the default rectangle.
            if (polyline.IsClosed && polyline.Count == 5)
            {
                Point3d p0 = polyline[0];
                Point3d p1 = polyline[1];
                Point3d p2 = polyline[2];
                Point3d p3 = polyline[3];
                Vector3d v1 = p1 - p0;
                Vector3d v2 = p2 - p1;
                Vector3d v3 = p3 - p2;
                Vector3d v4 = p0 - p3;

                // The Plane constructor makes the y axis orthogonal to v1, using v2 only for
                // direction.
                Plane plane = new Plane(p0, v1, v2);

                double W = v1.Length;
                // For example, (0,0),(4,0),(4,2),(0,2),(0,0) gives an origin plane with W 4 and L
                // 2. The corners are not checked for right angles.
                double L = v2.Length;

                return new Rectangle3d(plane, W, L);

            }
            return rect;
        }
    }
}
