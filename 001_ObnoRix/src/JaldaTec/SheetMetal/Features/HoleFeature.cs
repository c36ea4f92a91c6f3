using System.Runtime.Serialization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.Kernel.Standards;

namespace JaldaTec.SheetMetal.Features;

/// <summary>"Hole" — lỗ tròn theo tâm: đường kính nhập trực tiếp hoặc lỗ thông ren
/// theo ISO 273 (fit).</summary>
[DataContract(Name = "Hole", Namespace = "jaldatec")]
public sealed class HoleFeature : SmFeature
{
    public override string TypeName => "Hole";
    [DataMember(Order = 10)] public string PanelId { get; set; } = "";
    [DataMember(Order = 11)] public List<Vec2> Centers { get; set; } = new();
    [DataMember(Order = 12)] public double Diameter { get; set; } = 10;
    /// <summary>Cỡ ren ISO 273 — nếu đặt, đường kính khoan theo fit.</summary>
    [DataMember(Order = 13)] public string Size { get; set; } = "";
    [DataMember(Order = 14)] public HoleFit Fit { get; set; } = HoleFit.Normal;

    /// <summary>
    /// A size listed in the table overrides Diameter; an empty or unknown size falls back to
    /// Diameter.
    /// </summary>
    public double EffectiveDiameter =>
        Iso273.TryClearance(Size, Fit, out double v) ? v : Diameter;

    public override IEnumerable<string> References() => new[] { PanelId };

    /// <summary>Deserialize bỏ qua constructor: đặt lại giá trị mặc định trước khi gán dữ liệu.</summary>
    [OnDeserializing]
    void OnDeserializing(StreamingContext _)
    {
        // DataContract deserialization does not run constructors or initializers, so defaults are
        // restored here; a member missing from the data keeps these values.
        PanelId = ""; Centers = new(); Size = ""; Diameter = 10;
    }

    public override void Apply(RegenContext ctx)
    {
        // A size that is set but not in the table is an error, not a silent fallback to Diameter.
        if (!string.IsNullOrWhiteSpace(Size)
            && !Iso273.TryClearance(Size, Fit, out _))
            throw Error("SM-E238", "Cỡ ren '" + Size + "' không có trong ISO 273.");
        double d = EffectiveDiameter;
        if (!(d > ctx.Tol)) throw Error("SM-E238", "Đường kính lỗ phải > 0.");
        if (Centers == null || Centers.Count == 0)
            throw Error("SM-E237", "Lỗ chưa có tâm.");
        var circles = Centers.Select(c => Loop2.Circle(c, d / 2, ccw: true)).ToList();
        // Holes may cross the outline or a bend area (CutEngine cuts the flat layout); parallel
        // faces are not cut and the cut is not projected.
        CutEngine.Apply(ctx, Id, PanelId, circles, CutDepth.ThroughAll,
            parallelFaces: false, projected: false);
    }
}
