/*
 * Applies a 180° hem to one straight edge of an existing panel. It rejects unsupported hem types,
 * unknown or already used edges, and arcs. It may move the edge along its left normal, then adds a
 * new rectangular panel for the flat leg and a Hem bend joining the two. Edge usage is shared
 * through ctx, so the edge must be free before the call, and afterwards both it and the new
 * panel's ":tan" edge are marked used.
 */
using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>"Hem" — hem trên một cạnh thẳng, gấp 180° tạo panel mới.
///  • Closed: khe 0, bán kính hình học hiển thị nhỏ;
///  • Open: khe theo Gap;
///  • TearDrop/Rolled: chưa hỗ trợ.</summary>
[DataContract(Name = "Hem", Namespace = "jaldatec")]
public sealed class HemFeature : SmFeature
{
    public override string TypeName => "Hem";
    [DataMember(Order = 10)] public string EdgeTag { get; set; } = "";
    [DataMember(Order = 11)] public HemType Type { get; set; }
    [DataMember(Order = 12)] public HemPosition Position { get; set; }
    [DataMember(Order = 13)] public double Length { get; set; } = 10;
    [DataMember(Order = 14)] public double Gap { get; set; } = 1.0;
    [DataMember(Order = 15)] public BendDirection Direction { get; set; }

    /// <summary>
    /// Derived only from the feature Id, so the new panel's id, its vertex tags and the bend id
    /// ".B" all follow from Id.
    /// </summary>
    public string NewPanelId => Id + ".P";

    /// <summary>Bán kính hình học dùng để hiển thị hem kín.</summary>
    public const double ClosedHemDisplayRadius = 0.005;

    public override IEnumerable<string> References() => new[] { EdgeTag };

    public override void Apply(RegenContext ctx)
    {
        // Checked before any lookup, so an unsupported type fails without changing the model.
        if (Type is HemType.TearDrop or HemType.Rolled)
            throw Error("SM-E211", "Hem "
                + Type.ToString()
                + " chưa hỗ trợ trong bản này (Closed/Open có sẵn).");
        (Panel panel, int index)? target = ctx.State.FindEdge(EdgeTag);
        if (target is null) throw Error("SM-E010", "Không tìm thấy cạnh '" + EdgeTag + "'.");
        // An edge joined to a bend, or already hemmed, cannot take a hem.
        if (ctx.IsEdgeUsed(EdgeTag))
            throw Error("SM-E202", "Cạnh '" + EdgeTag + "' đã nối với một bend.");
        Panel panel0 = target.Value.panel;
        int index = target.Value.index;
        LoopSegment seg = panel0.Outline.Segment(index);
        if (seg.IsArc) throw Error("SM-E205", "Hem trên cạnh cong chưa hỗ trợ.");
        double t = ctx.Thickness;

        // Khe trong: Open = Gap/2, Closed = 0; hem ngoài lùi mép thêm khe + t.
        double gap = (Type == HemType.Open) ? Gap / 2 : 0.0;
        // !(Gap > 0) also rejects NaN.
        if (Type == HemType.Open && !(Gap > 0))
            throw Error("SM-E212", "Hem mở cần khe > 0.");
        // Example: Open hem with Gap 1 and t 1 gives gap 0.5, and Outside gives edgeShift 1.5;
        // with Length 10, flat = 10 - 1.5 = 8.5 (Closed gives gap 0 and flat 9).
        double edgeShift = Position == HemPosition.Outside ? gap + t : 0.0;
        double flat = Length - (gap + t);
        if (flat <= ctx.Tol)
            throw Error("SM-E201", "Chân hem quá ngắn: phần phẳng còn "
                + BendMathFacade.Format(flat) + " mm.");

        Vec2 dir = (seg.End - seg.Start).Unit();
        (Vec2 p0n, Vec2 p1n) = EdgeFlangeFeature.OffsetEdge(panel0.Outline, index,
            dir.PerpLeft() * edgeShift, ctx.Tol);
        // Only the two endpoint vertices of the edge are replaced; % n wraps to vertex 0 when the
        // edge is the loop's last segment.
        var nv = new List<LoopVertex>(panel0.Outline.Vertices);
        int n = nv.Count;
        nv[index] = nv[index].WithPoint(p0n);
        nv[(index + 1) % n] = nv[(index + 1) % n].WithPoint(p1n);
        panel0.Outline = new Loop2(nv);

        double closedRadius = ClosedHemDisplayRadius;
        string newPanelId = NewPanelId;
        double width = Vec2.Distance(p0n, p1n);

        // The new panel is built in its own coordinates as a width × flat rectangle below y = 0;
        // its side0→tan edge on y = 0 is axis B of the bend.
        var far = new Vec2(0, -flat);
        var far1 = new Vec2(width, -flat);
        var side = new Vec2(0, 0);
        var tan = new Vec2(width, 0);
        var newPanel = new Panel(newPanelId, new Loop2(new[]
        {
            new LoopVertex(far, 0, Id + ":far"),
            new LoopVertex(far1, 0, Id + ":side1"),
            new LoopVertex(tan, 0, Id + ":tan"),
            new LoopVertex(side, 0, Id + ":side0"),
        }), Id);
        ctx.State.Panels.Add(newPanel);

        // InnerRadius is the half-gap (0 for Closed); only a Closed hem gets the small display
        // radius as GeometricRadius.
        ctx.State.Bends.Add(new Bend
        {
            Id = Id + ".B", CreatedBy = Id,
            PanelA = panel0.Id, PanelB = newPanelId,
            AxisAStart = p0n, AxisAEnd = p1n,
            AxisBStart = side, AxisBEnd = tan,
            AngleDeg = 180, InnerRadius = gap,
            GeometricRadius = Type == HemType.Open ? null : closedRadius,
            Direction = Direction, Kind = BendKind.Hem,
        });
        ctx.MarkEdgeUsed(EdgeTag);
        ctx.MarkEdgeUsed(Id + ":tan");
    }
}
