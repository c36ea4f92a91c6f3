/*
 * Finds the point nearest to a query by a full scan, with an RTree built anew on every call.
 */
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System.Collections.Generic;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 最近点索引工具类。
    /// </summary>
    public static class NearestPointIndex
    {
        /// <summary>
        /// 在点集合中找出离 query 最近的点的索引（RTree 版本）。
        /// </summary>
        /// <param name="pts">预先准备好的点集合</param>
        /// <param name="query">查询点</param>
        /// <returns>最近点的索引；pts 为空时返回 -1</returns>
        public static int Find(IList<Point3d> pts, Point3d query)
        {
            var tree = new RTree();
            // Each point is stored with its list index as its id, so e.Id leads back to pts.
            for (int i = 0; i < pts.Count; i++) tree.Insert(pts[i], i);

            int best = -1; double best2 = double.MaxValue;
            // The infinite radius makes the search visit every point. For example, with points
            // (0,0,0) and (3,4,0) and the query at the origin, the squared distances are 0 and 25,
            // so the result is 0.
            tree.Search(new Sphere(query, double.MaxValue), (s, e) =>
            {
                var d2 = query.DistanceToSquared(pts[e.Id]);
                // The strict less-than keeps the first point visited when distances tie.
                if (d2 < best2) { best2 = d2; best = e.Id; }
            });
            return best;
        }
    }
}
