using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>
    /// Lưới dạng tam giác rời: mỗi tam giác tự giữ ba điểm riêng, cạnh không chung điểm với nhau.
    /// <para>
    /// <see cref="Build(MeshPolicy)"/> gộp các điểm trùng bằng <see cref="MeshWelder"/>.
    /// </para>
    /// </summary>
    public sealed class MeshSoup
    {
        /// <summary>
        /// The list is flat: points 3k, 3k+1 and 3k+2 form triangle k. The count must stay a
        /// multiple of 3, which MeshWelder.Weld demands.
        /// </summary>
        private readonly List<V3> _points = new List<V3>();

        public int TriangleCount => _points.Count / 3;

        /// <summary>Số tứ giác đã được tách thành hai tam giác.</summary>
        public int QuadsSplit { get; private set; }

        public void AddTriangle(V3 a, V3 b, V3 c)
        {
            _points.Add(a);
            _points.Add(b);
            _points.Add(c);
        }

        /// <summary>
        /// Đưa tứ giác về 2 tam giác, cắt theo đường chéo NGẮN hơn.
        /// <para>
        /// Cắt theo đường chéo dài dễ cho ra các tam giác rất nhọn với góc gần 180°.
        /// </para>
        /// </summary>
        public void AddQuad(V3 a, V3 b, V3 c, V3 d)
        {
            QuadsSplit++;
            // For a planar square both diagonals are equal, and this takes the a–c cut.
            if ((c - a).Length <= (d - b).Length)
            {
                AddTriangle(a, b, c);
                AddTriangle(a, c, d);
            }
            else
            {
                AddTriangle(a, b, d);
                AddTriangle(b, c, d);
            }
        }

        public TriMesh Build(MeshPolicy policy) =>
            MeshWelder.Weld(_points, policy.IsValid ? policy.WeldToleranceMm : 0);

        /// <summary>Dung sai hàn cho phép tính thẳng — <c>0</c> để tự suy.</summary>
        public TriMesh Build(double weldTolerance = 0) => MeshWelder.Weld(_points, weldTolerance);

        /// <summary>
        /// The live list is exposed; adding single points through it can break the multiple-of-3
        /// rule.
        /// </summary>
        public IList<V3> Points => _points;
    }
}
