using System.Collections.Generic;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>Ánh xạ vai trò hình học → lớp DXF. Đổi tên lớp tại đây; không sửa chỗ khác.</summary>
    public sealed class SmLayerMap
    {
        /// <summary>
        /// Changing these names changes the layers written to the file; every role reads its layer
        /// from this map.
        /// </summary>
        public string Outer = "SM_OUTER"; public string Hole = "SM_HOLE"; public string Slot = "SM_SLOT";
        public string Cutout = "SM_INNER"; public string BendUp = "SM_BEND_UP"; public string BendDown = "SM_BEND_DOWN";
        public string Mark = "SM_MARK"; public string Form = "SM_FORM"; public string BoundingBox = "SM_BBOX";
        public string BendZone = "SM_BEND_ZONE";
        /// <summary>
        /// Any role not listed here, including new roles, goes to the Cutout layer.
        /// </summary>
        public string For(SmContourRole r) => r switch { SmContourRole.Outer => Outer, SmContourRole.Hole => Hole, SmContourRole.Slot => Slot, SmContourRole.Form => Form, _ => Cutout };
        /// <summary>Đủ 10 lớp dùng trong xuất, kèm mã màu.</summary>
        public IEnumerable<(string Name, int Color)> All()
        {
            // The numbers are colour indices; Hole and Slot share a colour and are told apart only
            // by layer.
            yield return (Outer, 7); yield return (Hole, 4); yield return (Slot, 4); yield return (Cutout, 3);
            yield return (BendUp, 1); yield return (BendDown, 5); yield return (Mark, 2); yield return (Form, 6);
            yield return (BoundingBox, 8);
            yield return (BendZone, 9);
        }
    }

    /// <summary>Tùy chọn xuất. Mặc định không mark/bbox/vùng gập.</summary>
    public sealed class SmDxfSettings
    {
        public bool PartMark;
        public bool BoundingBox;
        public bool BendZones;
        public SmLayerMap Layers = new SmLayerMap();
        /// <summary>
        /// Sets the largest allowed deviation in millimetres when arcs are approximated.
        /// </summary>
        public double ArcToleranceMm = 0.01;
        public bool BendText = true;
        public double TextHeightMm = 3;
    }

    /// <summary>Thực thể DXF.</summary>
    public sealed class SmDxfEntity
    {
        public SmDxfKind Kind;
        public double X0, Y0, X1, Y1, CX, CY, R, A0, A1;
        /// <summary>
        /// The bulge on each vertex describes the arc to the next vertex; zero gives a straight
        /// segment.
        /// </summary>
        public System.Collections.Generic.List<(double x, double y, double bulge)> Vertices = new System.Collections.Generic.List<(double x, double y, double bulge)>();
        public double Height, Rotation; public string Text = "";
        public bool Closed, Derived;
        public string Layer = "";
    }

    /// <summary>Thống kê DXF đọc lại. Khóa sắp xếp theo thứ tự Ordinal.</summary>
    public sealed class SmDxfSummary
    {
        /// <summary>
        /// Ordinal comparison keeps the layer order the same on every machine culture.
        /// </summary>
        public System.Collections.Generic.SortedDictionary<string, int> Count = new System.Collections.Generic.SortedDictionary<string, int>(System.StringComparer.Ordinal);
        public System.Collections.Generic.SortedDictionary<string, double> Length = new System.Collections.Generic.SortedDictionary<string, double>(System.StringComparer.Ordinal);
        public System.Collections.Generic.SortedDictionary<string, int> Closed = new System.Collections.Generic.SortedDictionary<string, int>(System.StringComparer.Ordinal);
        public Rhino.Geometry.BoundingBox Box = Rhino.Geometry.BoundingBox.Empty;
        public System.Collections.Generic.List<string> Layers = new System.Collections.Generic.List<string>();
        public string Version = "";
    }

    /// <summary>Kết quả dựng DXF: các thực thể, kích thước và thống kê xấp xỉ.</summary>
    public sealed class SmDxfBuild
    {
        public List<SmDxfEntity> Entities = new List<SmDxfEntity>();
        public double Width, Height;
        /// <summary>
        /// These counters record how many entities were approximated and how many tiny segments
        /// were dropped, so the output can be checked against the model.
        /// </summary>
        public int Approximated, DroppedTinySegments;
        public double MaxApproxDeviationMm;
        public string GeometryHash = ""; public string Error = "";
    }
}
