using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace ObnoRix.Utils;

/// <summary>
/// Thông số sinh Waffle từ Sheet.
/// </summary>
public sealed class WaffleSheetOptions
{
    /// <summary>Khe hở mỗi bên để tránh lắp ráp bị nghiến chặt.</summary>
    public double Gap;
    /// <summary>Khoảng vượt của dao trim khi cắt Sheet, đơn vị Rhino.</summary>
    public double CutExtension = 5.0;
    /// <summary>Bắt đầu từ phía âm trục pháp tuyến thay vì phía dương.</summary>
    public bool Flip;
    /// <summary>Bán kính cong của miệng khoan; 0 = vuông góc.</summary>
    public double ToolRadius;
    /// <summary>Chiều dày tấm Sheet, đơn vị Rhino.</summary>
    public double Thickness = 1.0;
    /// <summary>Hướng snap cho các joint; Unset lấy trung bình pháp tuyến các liên kết.</summary>
    public Vector3d Reference = Vector3d.Unset;
    /// <summary>Dung sai hình học và dung sai ngắt cắt, đơn vị Rhino.</summary>
    public double Tolerance = 0.001;
    /// <summary>Góc nhỏ nhất cho phép giữa U/V, đơn vị độ.</summary>
    public double MinAngleDegrees = 10.0;
}

/// <summary>
/// Thông tin kiểm tra một joint Waffle.
/// </summary>
public sealed class WaffleJointInfo
{
    /// <summary>Chỉ số panel Sheet U.</summary>
    public int IndexU;
    /// <summary>Chỉ số panel Sheet V.</summary>
    public int IndexV;
    /// <summary>Góc giữa hướng giao tuyến và pháp tuyến nền.</summary>
    public double AngleDegrees;
    /// <summary>Kích thước khe sau trừ khe hở.</summary>
    public double SlotWidth;
    /// <summary>Sai lệch so với tâm giao nối.</summary>
    public double Deviation;
    /// <summary>True nếu điều kiện hình học và cắt đều hợp lệ.</summary>
    public bool Assemblable;
    /// <summary>Lý do không thể tạo joint, nếu có.</summary>
    public string Note = string.Empty;

    public override string ToString()
    {
        // Invariant culture keeps the decimal point fixed whatever the machine locale; Note is
        // appended only when it is not empty.
        return string.Format(CultureInfo.InvariantCulture,
            "U{0}-V{1}: goc={2:0.0} do | ranh={3:0.00} | lech={4:0.000} | {5}{6}",
            IndexU,
            IndexV,
            AngleDegrees,
            SlotWidth,
            Deviation,
            Assemblable ? "rap duoc" : "KHONG RAP DUOC",
            string.IsNullOrEmpty(Note) ? string.Empty : " | " + Note);
    }
}

/// <summary>
/// Toàn bộ bộ sinh Waffle Sheet.
/// </summary>
public sealed class WaffleSheetResult
{
    /// <summary>Panel U.</summary>
    public List<Brep> ResultU = new List<Brep>();
    /// <summary>Panel V.</summary>
    public List<Brep> ResultV = new List<Brep>();
    /// <summary>Dao trim theo vị trí panel gốc trong không gian Sheet.</summary>
    public List<Brep> Cutters = new List<Brep>();
    /// <summary>Đường trung tâm khe ghép theo vị trí panel gốc.</summary>
    public List<Curve> Joints = new List<Curve>();
    /// <summary>Báo cáo từng joint.</summary>
    public List<WaffleJointInfo> Report = new List<WaffleJointInfo>();
    /// <summary>Nhật ký giải thích cách sinh và kiểm tra kết quả.</summary>
    public List<string> Log = new List<string>();
    /// <summary>Mũi tên pháp tuyến của Sheet U trong không gian Sheet.</summary>
    public List<Line> ArrowsU = new List<Line>();
    /// <summary>Mũi tên pháp tuyến của Sheet V trong không gian Sheet.</summary>
    public List<Line> ArrowsV = new List<Line>();
}

/// <summary>
/// Bộ nhớ đệm cho các panel, làm mới khi chiều dày hoặc dung sai thay đổi.
/// </summary>
public sealed class WaffleSheetPanelCache
{
    /// <summary>
    /// Keys are matched by reference, not by geometry, so an equal but separate Brep instance gets
    /// its own entry.
    /// </summary>
    private Dictionary<Brep, Entry> _entries = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Starting at NaN makes the first Begin always clear and record, because NaN.Equals(x) is
    /// false for any number x.
    /// </summary>
    private double _thickness = double.NaN;
    private double _tolerance = double.NaN;

    internal sealed class Entry
    {
        public Brep? Panel;
        public List<string> Notes = new List<string>();
    }

    internal Dictionary<Brep, Entry> Begin(double thickness, double tolerance)
    {
        // double.Equals treats NaN as equal to NaN, so a caller passing NaN twice keeps the cache
        // instead of clearing it each time.
        if (!thickness.Equals(_thickness) || !tolerance.Equals(_tolerance))
        {
            // Panels built for another thickness or tolerance are dropped here; Begin does this
            // before the dictionary is handed out.
            _entries.Clear();
            _thickness = thickness;
            _tolerance = tolerance;
        }
        // The live dictionary is returned, not a copy, so the caller's writes go straight into the
        // cache.
        return _entries;
    }

    /// <summary>
    /// Swaps in the caller's dictionary as the whole cache; the old entries are replaced, not
    /// merged.
    /// </summary>
    internal void Commit(Dictionary<Brep, Entry> current)
    {
        _entries = current;
    }

    /// <summary>
    /// Empties the entries but keeps the recorded thickness and tolerance, so the next Begin with
    /// the same values does not clear again.
    /// </summary>
    public void Clear()
    {
        _entries.Clear();
    }
}
