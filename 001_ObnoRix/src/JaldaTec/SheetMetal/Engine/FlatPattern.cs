using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Phôi 2D luận lý (mm) — output của flat engine, nguồn duy nhất cho drawing/DXF/nesting/BOM.
/// </summary>
public sealed class FlatPattern
{
    public List<Loop2> Outer { get; } = new();
    public List<Loop2> Holes { get; } = new();
    public List<FlatBendLine> BendLines { get; } = new();
    public List<Loop2> Marks { get; } = new();          // vòng dấu (ký hiệu ép, nhãn) — layer ETCH
    public List<FlatForm> Forms { get; } = new();        // outline cạnh dập nổi/lõm — layer FORM
    public List<FlatCrossBreak> CrossBreaks { get; } = new();  // dải xẻ chéo — layer BEND + note
    public OrientedRect BoundingBox { get; set; }
    /// <summary>Ánh xạ panel → tọa độ phôi flat 2D.</summary>
    public Dictionary<string, Xform2> PanelToFlat { get; } = new();
    /// <summary>Định dạng note kỹ thuật + độ chính xác.</summary>
    public string NoteFormat { get; set; } = "<bend-direction> <bend-angle>° R <bend-radius>";
    public int NotePrecision { get; set; } = 2;
    /// <summary>
    /// Net blank area: outer loop areas minus hole areas, so holes must be stored with positive
    /// area here.
    /// </summary>
    public double BlankArea => Outer.Sum(l => l.Area) - Holes.Sum(l => l.Area);
    public double CuttingLengthOuter => Outer.Sum(l => l.Perimeter);
    public double CuttingLengthInner => Holes.Sum(l => l.Perimeter);
}

public sealed class FlatBendLine
{
    public string BendId { get; set; } = "";
    public string RuleId { get; set; } = "";
    public Vec2 CenterStart { get; set; }
    public Vec2 CenterEnd { get; set; }
    public Vec2 TangentAStart { get; set; }
    public Vec2 TangentAEnd { get; set; }
    public Vec2 TangentBStart { get; set; }
    public Vec2 TangentBEnd { get; set; }
    public BendDirection Direction { get; set; }
    public double AngleDeg { get; set; }
    public double InnerRadius { get; set; }
    public double AllowanceMm { get; set; }
    public double DeductionMm { get; set; }
    public int Order { get; set; }
    /// <summary>
    /// Used as the DXF note only when not flipped; a flipped export rebuilds the text from the
    /// fields.
    /// </summary>
    public string Note { get; set; } = "";   // VD: "B1 UP 90° R1.0"
}

/// <summary>Form placed onto the flat blank, with its flat-state visibility.</summary>
public sealed class FlatForm
{
    public string FeatureId { get; set; } = "";
    public string ToolName { get; set; } = "";   // optional per-stamp name
    public string PunchId { get; set; } = "";      // CNC catalog die number
    public Vec2 Insert { get; set; }             // placement point
    public double AngleDeg { get; set; }
    /// <summary>
    /// Carried with the form's placement; the DXF export does not read it.
    /// </summary>
    public bool Reverse { get; set; }
    /// <summary>Outline của form — renvabex lên layer FORM.</summary>
    public Loop2 Outline { get; set; } = new();
    /// <summary>Đoạn thẳng — từng cặp điểm (A,B).</summary>
    public List<Vec2> Lines { get; } = new();
    public FormFlatVisibility Visibility { get; set; }
}

/// <summary>Dải xẻ chéo giữa 2 bend — render như bend line + note mặt cắt.</summary>
public sealed class FlatCrossBreak
{
    public Vec2 A0 { get; set; }
    /// <summary>
    /// The note is placed at the midpoint of A0 and A1; the B pair is drawn but not used for the
    /// note.
    /// </summary>
    public Vec2 A1 { get; set; }                 // đầu dải kia (axis)
    public Vec2 B0 { get; set; }
    public Vec2 B1 { get; set; }
    public BendDirection Direction { get; set; }
    public double AngleDeg { get; set; }
    public double Radius { get; set; }
    /// <summary>
    /// Written as-is only when not flipped; a flipped export formats a new note with order and
    /// allowance of 0.
    /// </summary>
    public string Note { get; set; } = "";       // "BW2 UP 90° R1.6"
}
