using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Features;

namespace JaldaTec.SheetMetal.Model;

/// <summary>
/// Panel — một mặt phẳng trong dàn trải. <see cref="Outline"/> 2D (mm);
/// <see cref="Holes"/> = các lỗ; <see cref="Marks"/> = đường vẽ trong panel
/// không cắt xuyên.
/// </summary>
public sealed class Panel
{
    public Panel(string id, Loop2 outline, string createdBy)
    {
        Id = id;
        // The outline is always stored with the orientation given by Oriented(true); assigning
        // Outline later skips this step.
        Outline = outline.Oriented(true);
        CreatedBy = createdBy;
    }

    public string Id { get; }
    public Loop2 Outline { get; set; }
    public List<Loop2> Holes { get; } = new();
    public List<Loop2> Marks { get; } = new();
    public string CreatedBy { get; }
    public List<FormPlacement> Forms { get; } = new();
    public List<CrossBreakMark> CrossBreaks { get; } = new();
    public List<VentRibSolid> VentRibs { get; } = new();
}

/// <summary>Vùng gân rãnh lượn của một feature trong flat.</summary>
public sealed class VentRibSolid
{
    public string FeatureId { get; set; } = "";
    public double Top { get; set; }
    public double Bottom { get; set; }
    public List<Loop2> Region { get; set; } = new();
}

/// <summary>Đường gập giữa hai panel A và B.</summary>
public sealed class Bend
{
    public string Id { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public string PanelA { get; set; } = "";
    public string PanelB { get; set; } = "";
    public Vec2 AxisAStart { get; set; }
    public Vec2 AxisAEnd { get; set; }
    public Vec2 AxisBStart { get; set; }
    public Vec2 AxisBEnd { get; set; }
    public double AngleDeg { get; set; }
    public double InnerRadius { get; set; }           // mm
    public List<GussetSpec> Gussets { get; } = new();
    public double? GeometricRadius { get; set; }
    public BendDirection Direction { get; set; }
    /// <summary>
    /// NaN until Result is set, so callers must check for NaN before using it as a length.
    /// </summary>
    public double AllowanceMm { get => Result?.EffectiveAllowanceMm ?? double.NaN; }
    public BendKind Kind { get; set; }
    /// <summary>
    /// When non-null, this spec is used for this bend only.
    /// </summary>
    public BendAllowanceSpec? AllowanceOverride { get; set; } // riêng cho nếp gập này
    public BendResult? Result { get; set; }
    /// <summary>Thứ tự gập.</summary>
    public int Order { get; set; }
    /// <summary>Vùng dải gập trong flat.</summary>
    public List<Loop2>? StripRegion { get; set; }
}

/// <summary>Vân gập chéo trong flat: hai đường A0→A1 và B0→B1.</summary>
public sealed class CrossBreakMark
{
    public string FeatureId { get; set; } = "";
    public Vec2 A0 { get; set; }
    public Vec2 A1 { get; set; }
    public Vec2 B0 { get; set; }
    public Vec2 B1 { get; set; }
    public double AngleDeg { get; set; }
    public double Radius { get; set; }
    public BendDirection Direction { get; set; }
}

/// <summary>Gusset: tấm gia cường trên một nếp gập.</summary>
public sealed class GussetSpec
{
    public string FeatureId { get; set; } = "";
    public double Position { get; set; }
    public double LegA { get; set; }           // mm
    public double LegB { get; set; }           // mm
    public double Width { get; set; }          // mm
    public bool Rounded { get; set; }
    public double EdgeFillet { get; set; }     // mm
    public bool ShowInFlat { get; set; } = true;
}

/// <summary>Mối hàn giữa hai panel.</summary>
public sealed class WeldBeadSpec
{
    public string Id { get; set; } = "";
    public string FeatureId { get; set; } = "";
    public double Size { get; set; }            // mm
    public string PanelA { get; set; } = "";
    public string PanelB { get; set; } = "";
    public bool Symbol { get; set; }            // hiện ký hiệu hàn
}

/// <summary>Gusset dựng 3D sau gập.</summary>
public sealed class GussetSolid
{
    public string FeatureId { get; set; } = "";
    public string BendId { get; set; } = "";
    public Vec3 Corner { get; set; }
    public Vec3 DirA { get; set; }
    public Vec3 DirB { get; set; }
    public Vec3 Axis { get; set; }
    public double LegA { get; set; }
    public double LegB { get; set; }
    public double Width { get; set; }
    public double EdgeFillet { get; set; }
    public bool Rounded { get; set; }
}

/// <summary>Mối hàn dựng 3D: Start→End.</summary>
public sealed class WeldBead
{
    public string Id { get; set; } = "";
    public string FeatureId { get; set; } = "";
    public Vec3 Start { get; set; }
    public Vec3 End { get; set; }
    public Vec3 LegA { get; set; }
    public Vec3 LegB { get; set; }
    public double Size { get; set; }
    public bool Symbol { get; set; }

    /// <summary>
    /// Derived from the two end points each time and not stored; for example (0,0,0) to (3,4,0)
    /// gives 5.
    /// </summary>
    public double Length => Vec3.Distance(Start, End);
}
