using System.Runtime.Serialization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Standards;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Định nghĩa chày/cối/đột lỗ dùng lại nhiều lần trong panel library.</summary>
[DataContract(Name = "FormTool", Namespace = "jaldatec")]
public sealed class FormToolDef
{
    [DataMember(Order = 1)] public string Name { get; set; } = "";
    [DataMember(Order = 2)] public string PunchId { get; set; } = "";
    [DataMember(Order = 3)] public string Description { get; set; } = "";
    [DataMember(Order = 4)] public FormToolKind Kind { get; set; }
    /// <summary>Biên dạng chân (CCW) tại origin mặt gia công.</summary>
    [DataMember(Order = 5)] public Loop2 Profile { get; set; } = new();
    /// <summary>Chiều cao dập.</summary>
    [DataMember(Order = 6)] public double Depth { get; set; } = 2;
    [DataMember(Order = 7)] public double DraftDeg { get; set; }
    [DataMember(Order = 8)] public double DieRadius { get; set; }
    [DataMember(Order = 9)] public double PunchRadius { get; set; }
    /// <summary>Lỗ đột thủng kèm tool: vòng lồng trong origin.</summary>
    [DataMember(Order = 10)] public List<Loop2> Pierce { get; set; } = new();
    /// <summary>Các điểm của đường dập thể hiện trên flat pattern.</summary>
    [DataMember(Order = 11)] public List<Vec2> FlatLines { get; set; } = new();
    /// <summary>File thân tool (đường dẫn tương đối).</summary>
    [DataMember(Order = 12, EmitDefaultValue = false)] public string? BodyFile { get; set; }
    /// <summary>Chiều dày thiết kế (0 = không kiểm tra).</summary>
    [DataMember(Order = 13)] public double DesignThickness { get; set; }

    /// <summary>Sâu sao chép để gán/cấu hình không làm đổi toạ độ tool trong thư viện dùng chung.</summary>
    public FormToolDef Clone() => Engine.SmJson.CloneTool(this);
}

/// <summary>Các tool dựng sẵn.</summary>
public static class FormToolLibrary
{
    public static IReadOnlyList<string> Names { get; } =
        new[] { "Dimple", "Emboss", "Louver", "ExtrudedHole" };

    /// <summary>
    /// The PunchId embeds the formatted diameter, so Dimple(10) gives "DMP10" and Dimple(2.5) gives
    /// "DMP2.5"; two dimples of different sizes never share an id.
    /// </summary>
    public static FormToolDef Dimple(double d = 10, double depth = 2) => new()
    {
        Name = "Dimple", PunchId = "DMP" + Fmt(d), Kind = FormToolKind.Stamp,
        Profile = Loop2.Circle(Vec2.Zero, d / 2, ccw: true), Depth = depth, DraftDeg = 30,
        DieRadius = 0.5, PunchRadius = 0.5,
        Description = "Dimple Ø" + Fmt(d) + " × " + Fmt(depth),
    };
    public static FormToolDef Emboss(double l = 40, double w = 10, double depth = 2) => new()
    {
        Name = "Emboss", PunchId = "EMB" + Fmt(l) + "x" + Fmt(w), Kind = FormToolKind.Stamp,
        Profile = Loop2.Rectangle(-l / 2, -w / 2, l / 2, w / 2), Depth = depth, DraftDeg = 15,
        Description = "Emboss " + Fmt(l) + " × " + Fmt(w),
    };
    /// <summary>Louver: nắp mở về +V.</summary>
    public static FormToolDef Louver(double l = 50, double w = 8, double h = 4) => new()
    {
        Name = "Louver", PunchId = "LVR" + Fmt(l) + "x" + Fmt(w), Kind = FormToolKind.Louver,
        Profile = Loop2.Rectangle(-l / 2, -w / 2, l / 2, w / 2), Depth = h,
        Pierce = { Loop2.Rectangle(-l / 2, w / 2 - 0.2, l / 2, w / 2) },
        FlatLines = { new Vec2(-l / 2, -w / 2), new Vec2(l / 2, -w / 2) },
        Description = "Louver " + Fmt(l) + " × " + Fmt(w) + " h" + Fmt(h),
    };
    /// <summary>
    /// The footprint radius is d/2 + h, so the flange is counted as occupied ground: d = 8, h = 3
    /// gives a 7 mm footprint around a 4 mm pierce.
    /// </summary>
    public static FormToolDef ExtrudedHole(double d = 8, double h = 3) => new()
    {
        Name = "ExtrudedHole", PunchId = "EXH" + Fmt(d), Kind = FormToolKind.Stamp,
        Profile = Loop2.Circle(Vec2.Zero, d / 2 + h, ccw: true),
        Pierce = { Loop2.Circle(Vec2.Zero, d / 2, ccw: true) },
        Depth = h, DraftDeg = 0,
        Description = "Extruded hole Ø" + Fmt(d) + " h" + Fmt(h),
    };

    /// <summary>
    /// Each call builds a fresh definition with default sizes; an unknown name returns null rather
    /// than throwing.
    /// </summary>
    public static FormToolDef? Get(string name) => name switch
    {
        "Dimple" => Dimple(), "Emboss" => Emboss(), "Louver" => Louver(),
        "ExtrudedHole" => ExtrudedHole(), _ => null,
    };
    /// <summary>
    /// Invariant culture keeps ids and descriptions identical on every machine: 2.5 prints as
    /// "2.5", never "2,5", and at most two decimals are kept.
    /// </summary>
    static string Fmt(double v) => v.ToString("0.##",
        System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Một tool ép đã đặt (đã resolve toạ độ trên panel).</summary>
public sealed class FormPlacement
{
    public string FeatureId { get; set; } = "";
    public FormToolDef Tool { get; set; } = new();
    public Vec2 Insert { get; set; }           // điểm gia công trên panel
    public double AngleDeg { get; set; }
    public bool Reverse { get; set; }
    public FormFlatVisibility Visibility { get; set; }

    /// <summary>
    /// This is a rotation by AngleDeg about Insert; Reverse is not used here, so a reversed tool
    /// has the same footprint and pierce position.
    /// </summary>
    public Xform2 ToPanel => new(Insert, new Vec2(
        Math.Cos(AngleDeg * Math.PI / 180), Math.Sin(AngleDeg * Math.PI / 180)), false);

    /// <summary>Footprint (CCW) của tool trên panel — dùng cho kiểm va chạm.</summary>
    public Loop2 Footprint => Tool.Profile.Transform(ToPanel);
}

/// <summary>"FormTool" — đặt tool ép tại nhiều điểm trên một panel,
/// kèm lỗ đột thủng (Pierce) nếu tool có.</summary>
[DataContract(Name = "FormTool", Namespace = "jaldatec")]
public sealed class FormToolFeature : SmFeature
{
    public override string TypeName => "FormTool";
    [DataMember(Order = 10)] public string PanelId { get; set; } = "";
    [DataMember(Order = 11)] public FormToolDef Tool { get; set; } = FormToolLibrary.Dimple();
    /// <summary>Các điểm ép trên panel (mm).</summary>
    [DataMember(Order = 12)] public List<Vec2> Points { get; set; } = new();
    [DataMember(Order = 13)] public double AngleDeg { get; set; }
    [DataMember(Order = 14)] public bool Reverse { get; set; }
    [DataMember(Order = 15)]
    public FormFlatVisibility FlatVisibility { get; set; }

    public override IEnumerable<string> References() => new[] { PanelId };

    public override void Apply(RegenContext ctx)
    {
        // Validation runs before anything is added to the panel, so a bad tool or empty point list
        // leaves the panel untouched.
        Panel panel = ctx.State.FindPanel(PanelId)
            ?? throw Error("SM-E230", "Không tìm thấy panel '" + PanelId + "'.");
        if (Points.Count == 0) throw Error("SM-E253", "Form tool chưa có điểm đặt.");
        if (Tool.Profile.Count < 2 || Tool.Profile.Area < 1e-9)
            throw Error("SM-E253",
                "Tool '" + Tool.Name + "' không có biên dạng chân.");
        if (!(Tool.Depth > 0)) throw Error("SM-E253", "Chiều cao dập phải > 0.");
        // A DesignThickness of 0 skips the check; a mismatch only warns, it does not stop
        // placement.
        if (Tool.DesignThickness > 0 && Math.Abs(Tool.DesignThickness - ctx.Thickness) > 1e-6)
            ctx.Log(MessageLevel.Warning, "SM-W254", Id,
                "Tool '" + Tool.Name + "' thiết kế cho t = "
                + BendMathFacade.Format(Tool.DesignThickness) + " mm, chi tiết t = "
                + BendMathFacade.Format(ctx.Thickness) + " mm.");

        // Các cạnh của panel nằm trên trục của bend nối với panel này.
        List<Bend> panelBends = ctx.State.Bends
            .Where(b => b.PanelA == panel.Id || b.PanelB == panel.Id)
            .ToList();
        // A panel edge counts as a bend edge if it lies on the axis of any bend attached to this
        // panel, within 1e-6.
        List<LoopSegment> bendSegs = panel.Outline.Segments()
            .Where(s => panelBends.Any(b => BendStrip.IsOnAxis(b, panel.Id, s, 1e-6)))
            .ToList();

        var placedFoots = new List<Loop2>();
        foreach (Vec2 p in Points)
        {
            var place = new FormPlacement
            {
                FeatureId = Id, Tool = Tool, Insert = p,
                AngleDeg = AngleDeg, Reverse = Reverse, Visibility = FlatVisibility,
            };
            // The footprint is reoriented CCW so the boolean operations below see a consistent
            // winding even when the transform flips it.
            Loop2 foot = place.Footprint.Oriented(ccw: true);
            // Không được chạm vùng uốn, phải nằm trên mặt panel,
            // không đè lỗ, và không chồng tool khác.
            if (bendSegs.Any(s => Touches(foot, s, ctx.Tol)))
                throw Error("SM-E250", "Form tool tại " + p + " chạm/cắt vùng uốn.");
            // Subtracting the outline and its holes leaves whatever part of the footprint lies off
            // the face or over a hole; any area above 1e-6 rejects the point.
            double outside = RegionBoolean.Difference(
                new[] { foot }, new[] { panel.Outline }.Concat(panel.Holes), ctx.Tol).Area;
            if (outside > 1e-6)
                throw Error("SM-E252", "Form tool tại " + p + " ra ngoài mặt hoặc đè lên lỗ.");
            // Each footprint is compared only with earlier points of this feature, so placement
            // order decides which point is reported in the error.
            if (placedFoots.Any(o => RegionBoolean.Intersection(new[] { o }, new[] { foot }, ctx.Tol).Area > 1e-6))
                throw Error("SM-E255", "Hai vị trí form tool chồng nhau tại " + p + ".");
            placedFoots.Add(foot);
            // A placement is added right after its checks pass, so a later failing point leaves
            // the earlier ones already in panel.Forms.
            panel.Forms.Add(place);
        }

        // Đột thủng pierce của tool: cắt khỏi mặt như lỗ thường.
        if (Tool.Pierce.Count > 0)
        {
            // Pierce loops use the same Insert and AngleDeg as the footprints, so the cut-outs
            // stay in step with the placed tools.
            List<Loop2> piercings = Points.SelectMany(pt =>
                    Tool.Pierce.Select(l => l.Transform(
                        new FormPlacement { Insert = pt, AngleDeg = AngleDeg }.ToPanel)
                        .Oriented(ccw: true)))
                .ToList();
            RegionResult r = RegionBoolean.Difference(
                new[] { panel.Outline }.Concat(panel.Holes), piercings, ctx.Tol);
            // The difference must leave exactly one outer loop; a pierce that splits the face in
            // two is rejected.
            if (r.Outer.Count != 1)
                throw Error("SM-E252", "Lỗ đục của tool làm mặt rời mảnh.");
            panel.Outline = r.Outer[0];
            // The holes are replaced by the boolean result, which already holds the old holes
            // merged with the new pierces.
            panel.Holes.Clear();
            panel.Holes.AddRange(r.Holes);
        }
    }

    /// <summary>Footprint chạm đoạn thẳng nếu có điểm mẫu nằm sát đoạn hoặc chứa điểm của đoạn.</summary>
    static bool Touches(Loop2 foot, LoopSegment s, double tol)
    {
        // The footprint is sampled at 16 points, each checked against its closest point on the
        // segment; t is clamped to [0,1] so the ends count too.
        foreach (Vec2 q in foot.Sample(16))
        {
            Vec2 d = s.End - s.Start;
            double t = Math.Max(0, Math.Min(1, Vec2.Dot(q - s.Start, d) / d.LengthSquared));
            if (Vec2.Distance(q, s.Start + d * t) <= Math.Max(tol, 1e-6)) return true;
        }
        // The contains tests catch a segment that lies wholly inside the footprint, where no
        // sample point comes close to it.
        return foot.Contains((s.Start + s.End) / 2, 1e-9)
            || foot.Contains(s.Start, 1e-9)
            || foot.Contains(s.End, 1e-9);
    }
}
