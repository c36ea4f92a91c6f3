using JaldaTec.Kernel.Geometry;
using JaldaTec.Kernel.Bending;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;
using System.Runtime.Serialization;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Vị trí đường uốn theo sketch giữa 2 điểm.</summary>
public enum SketchedBendPosition
{
    MaterialInside,   // mép vật liệu phía trong
    MaterialOutside,  // mép vật liệu phía ngoài
    BendCenterline,   // đường tâm
    BendOutside,      // vùng uốn bắt đầu tại đường vẽ, nằm trọn phía di chuyển
}

/// <summary>SketchedBend — uốn panel theo đường vẽ tay LineStart→LineEnd (không phải edge).
/// Vị trí vùng uốn so với đường vẽ theo Position; phía chứa FixedPoint giữ nguyên, phía còn lại thành panel mới.</summary>
[DataContract(Name = "SketchedBend", Namespace = "jaldatec")]
public sealed class SketchedBendFeature : SmFeature
{
    public override string TypeName => "SketchedBend";
    [DataMember(Order = 10)] public string PanelId { get; set; } = "";
    [DataMember(Order = 11)] public Vec2 LineStart { get; set; }
    [DataMember(Order = 12)] public Vec2 LineEnd { get; set; }
    [DataMember(Order = 13)] public Vec2 FixedPoint { get; set; }
    [DataMember(Order = 14)] public SketchedBendPosition Position { get; set; }
    /// <summary>Góc uốn (độ), trong khoảng (0, 180).</summary>
    [DataMember(Order = 15)] public double AngleDeg { get; set; } = 90;
    [DataMember(Order = 16)] public BendDirection Direction { get; set; }
    [DataMember(Order = 17)] public double? Radius { get; set; }
    [DataMember(Order = 18, EmitDefaultValue = false)] public BendAllowanceSpec? AllowanceOverride { get; set; }

    public string MovingPanelId => Id + ".P";
    public string BendId => Id + ".B";
    public override IEnumerable<string> References() => [PanelId];

    /// <summary>Hệ đường uốn từ LineStart→LineEnd và tham chiếu FixedPoint: dir = hướng đường uốn, n = pháp tuyến chọn theo phía FixedPoint.</summary>
    internal static (Vec2 Dir, Vec2 N) Frame(Vec2 a, Vec2 b, Vec2 fixedPoint, double tol)
    {
        var d = b - a;
        // Zero-length or sub-tolerance lines have no direction and are rejected.
        if (d.Length <= tol) throw new SmFeatureException("SM-E216", "Đường uốn dài 0.");
        d = d.Unit();
        double cross = Vec2.Cross(d, fixedPoint - a);
        if (Math.Abs(cross) <= tol) throw new SmFeatureException("SM-E216", "Điểm phía cố định nằm trên đường uốn.");
        // n is chosen to point away from FixedPoint, so side A (offsets below tA) contains the
        // fixed point and side B becomes the moving panel.
        var n = cross > 0 ? d.PerpRight() : d.PerpLeft();
        return (d, n);
    }

    /// <summary>Offset tangent-start phía A theo vị trí đường uốn. Giá trị mang DẤU ±.</summary>
    internal static double TangentA(SketchedBendPosition pos, double alpha, double r, double t, double ba) => pos switch
    {
        SketchedBendPosition.BendCenterline => -ba / 2,
        SketchedBendPosition.MaterialInside => -BendMathFacade.OutsideSetback(alpha, r, t),
        SketchedBendPosition.MaterialOutside => -BendMathFacade.InsideSetback(alpha, r),
        SketchedBendPosition.BendOutside => 0,
        _ => 0,
    };

    public override void Apply(RegenContext ctx)
    {
        // Written as a negated range test so NaN is also rejected; 180 is excluded by the 179.999
        // cap.
        if (!(AngleDeg > 0 && AngleDeg <= 179.999))
            throw Error("SM-E204", "Góc uốn phải trong (0, 180).");
        var p = ctx.State.FindPanel(PanelId) ?? throw Error("SM-E230", $"Không tìm thấy panel '{PanelId}'.");
        double t = ctx.Thickness;
        // A null Radius falls back to the part's default inner radius.
        double r = Radius ?? ctx.Part.Settings.DefaultInnerRadius;
        var (d, n) = Frame(LineStart, LineEnd, FixedPoint, ctx.Tol);
        double ba = BendSplitter.Allowance(ctx, AngleDeg, r, AllowanceOverride);
        // The tangent offset is negative; the strip then spans a to a + ba. For BendCenterline
        // with ba = 4, the strip is -2..2, centred on the drawn line.
        double a = TangentA(Position, AngleDeg, r, t, ba);
        BendSplitter.Apply(ctx, p, LineStart, d, n, a, a + ba, Id, Id, BendId, MovingPanelId,
            AngleDeg, r, Direction, AllowanceOverride, BendKind.Sketched);
    }
}
