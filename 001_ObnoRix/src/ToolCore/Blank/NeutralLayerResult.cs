using System;
using System.Globalization;

namespace ToolCore.Blank
{
    public sealed class NeutralLayerResult
    {
        public bool Ok = true;
        public string Failure = "";
        public TriMesh Mesh;
        public double ThicknessMm;
        public double KFactor = 0.5;
        public SheetFace Face;
        public double OffsetTowardConcaveMm;
        public int BendSign;
        public double MixedFraction;
        public int CreaseNodes;
        public double MaxShiftMm;
        public double InputAreaMm2;
        public double LayerAreaMm2;
        public bool Shifted;

        private V3[] _source;
        private V3[] _shifted;
        private Tri[] _triangles;
        private TriangleGrid _grid;

        /// <summary>
        /// The arrays are stored by reference, and the grid is built lazily from them on first use.
        /// </summary>
        internal void Attach(V3[] source, V3[] shifted, Tri[] triangles)
        {
            _source = source;
            _shifted = shifted;
            _triangles = triangles;
        }

        /// <summary>
        /// Dịch một điểm về lớp trung hoà: tìm điểm gần nhất trên lưới gốc, rồi nội suy toạ độ
        /// trọng tâm của tam giác ấy sang lưới đã dời.
        /// Trả chính điểm đó khi không dời lưới, nên gọi vô điều kiện không làm đổi gì của lưới thường.
        /// </summary>
        public V3 MapPoint(V3 point)
        {
            if (!Shifted || _source == null || _shifted == null || _triangles == null)
                return point;
            // The grid is built once on first call and reused; it is not rebuilt if Attach runs
            // again.
            if (_grid == null)
                _grid = new TriangleGrid(_source, _triangles);
            V3 closest = _grid.ClosestPoint(point, out int index);
            if (index < 0)
                return point;
            Tri t = _triangles[index];
            // The weights come from the source triangle and are applied to the shifted corners, so
            // a point keeps its place within the same triangle.
            NeutralLayer.Barycentric(_source[t.A], _source[t.B], _source[t.C], closest,
                                     out double wa, out double wb, out double wc);
            V3 a = _shifted[t.A], b = _shifted[t.B], c = _shifted[t.C];
            return new V3(wa * a.X + wb * b.X + wc * c.X,
                          wa * a.Y + wb * b.Y + wc * c.Y,
                          wa * a.Z + wb * b.Z + wc * c.Z);
        }

        /// <summary>
        /// Dòng tóm tắt — luôn nói rõ đã dời bao nhiêu, về đâu, hay chưa dời.
        /// </summary>
        public string Summary()
        {
            CultureInfo c = CultureInfo.CurrentCulture;
            if (!Ok)
                return "Bề dày: " + Failure;
            string faceName = Face == SheetFace.Outer ? "mặt ngoài" : Face == SheetFace.Inner ? "mặt trong" : "mặt giữa";
            string head = string.Format(c, "Bề dày: t {0:0.###} mm · hình đưa vào là {1} · K {2:0.###}", ThicknessMm, faceName, KFactor);
            if (!Shifted)
                return head + (BendSign == 0 && Math.Abs(OffsetTowardConcaveMm) > 0
                    ? " → mặt phẳng, lớp trung hoà không đổi hình trải"
                    : " → lớp trung hoà trùng mặt đưa vào");
            string crease = CreaseNodes > 0 ? string.Format(c, " · {0} nút trên nếp gấp sắc", CreaseNodes) : "";
            // The percentage is area change. Example: 1000 → 1010 mm² shows +1%. A zero input area
            // shows 0.
            return head + string.Format(c, " → dời {0:0.###} mm về phía {1}{2} · diện tích {3:0.#} → {4:0.#} mm² ({5:+0.###;-0.###;0}%)",
                Math.Abs(OffsetTowardConcaveMm),
                OffsetTowardConcaveMm > 0 ? "lõm" : "lồi",
                crease, InputAreaMm2, LayerAreaMm2,
                InputAreaMm2 > 0 ? 100.0 * (LayerAreaMm2 / InputAreaMm2 - 1.0) : 0);
        }
    }
}
