using System.Linq;
using Rhino.Geometry;

namespace BelbeVan.Utils
{
    /// <summary>
    /// Mesh 布尔运算工具类。
    /// </summary>
    public static class MeshBool
    {
        /// <summary>
        /// 从网格 a 中切除网格 b，返回布尔差集结果。
        /// </summary>
        /// <param name="a">被切除的主网格</param>
        /// <param name="b">用于切除的工具网格</param>
        /// <returns>差集后的网格，失败时返回 null</returns>
        public static Mesh Cut(Mesh a, Mesh b)
        {
            // 如果任意输入网格无效，则直接返回 null
            if (!a.IsValid || !b.IsValid) return null;

            // 计算顶点法线和面法线，并根据 2 度角容差做焊接
            a.Normals.ComputeNormals(); b.Normals.ComputeNormals();
            // Welding and compaction change a and b in place before the difference is taken.
            a.FaceNormals.ComputeFaceNormals(); b.FaceNormals.ComputeFaceNormals();
            // Edges with normals within 2° are merged, which joins faces that are nearly coplanar.
            a.Weld(Rhino.RhinoMath.ToRadians(2)); b.Weld(Rhino.RhinoMath.ToRadians(2));
            a.Compact(); b.Compact();

            // 使用 Rhino API 计算两个网格的布尔差集
            var res = Mesh.CreateBooleanDifference(new[] { a }, new[] { b });
            if (res is null || res.Length == 0) return null;

            // 把可能的多个结果网格拼成一个大的网格返回
            var ret = new Mesh();
            // Separate result pieces are appended as disjoint parts of one mesh, not joined.
            foreach (var m in res) ret.Append(m);
            ret.Compact();
            return ret;
        }
    }
}
