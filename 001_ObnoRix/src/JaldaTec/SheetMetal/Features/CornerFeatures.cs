/*
 * Four sheet-metal features run during regeneration, each taking a RegenContext in Apply and
 * changing the shared ctx.State. Break corner rewrites a panel's outline and hole loops in place,
 * trimming chosen straight-edge vertices into a chamfer or an arc. Corner relief and welded corner
 * both locate two-bend corners with CornerTools.Find over the non-hem bends. Corner relief then
 * cuts a through-all hole at each corner through CutEngine, while welded corner only appends weld
 * bead records. Cut passes its stored profiles straight to CutEngine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>
/// Break Corner — xử lý góc biên tấm tại các đỉnh không nối vùng uốn: Chamfer cắt thẳng
/// cách đỉnh d; Round bo cung bán kính R (cắt cách đỉnh R·tan(θ/2), θ góc ngoài).
/// Áp dụng cho cả viền ngoài và lỗ; điểm không phải đỉnh bỏ qua kèm cảnh báo.
/// </summary>
[DataContract(Name = "BreakCorner", Namespace = "jaldatec")]
public sealed class BreakCornerFeature : SmFeature
{
    public override string TypeName => "BreakCorner";

    /// <summary>Panel chứa góc.</summary>
    [DataMember(Order = 10)] public string PanelId { get; set; } = "";

    /// <summary>Các đỉnh cần xử lý; rỗng = mọi đỉnh không thuộc vùng uốn.</summary>
    [DataMember(Order = 11)] public List<Vec2> Points { get; set; } = new();

    /// <summary>Mode: Chamfer hoặc Round.</summary>
    [DataMember(Order = 12)] public BreakCornerType Type { get; set; }

    /// <summary>Kích thước break corner — d cho Chamfer, R cho Round.</summary>
    [DataMember(Order = 13)] public double Size { get; set; } = 5;

    /// <summary>Phạm vi khi không chọn điểm: External (góc lồi) hoặc Internal (góc lõm).</summary>
    [DataMember(Order = 14)] public CornerScope Scope { get; set; }

    public override IEnumerable<string> References() => new[] { PanelId };

    public override void Apply(RegenContext ctx)
    {
        // The panel lookup fails hard, but bends are gathered only for this panel so that vertices
        // touching any of its bend axes are left alone.
        var p = ctx.State.FindPanel(PanelId) ?? throw Error("SM-E230", $"Không tìm thấy panel '{PanelId}'.");
        // Writing the test as !(Size > 0) rejects NaN as well as zero and negative sizes.
        if (!(Size > 0)) throw Error("SM-E260", "Kích thước break corner phải > 0.");
        var bends = ctx.State.Bends.Where(b => b.PanelA == p.Id || b.PanelB == p.Id).ToList();

        bool OnBend(LoopSegment s) => bends.Any(b => BendStrip.IsOnAxis(b, p.Id, s, 1e-6));

        // n numbers the new arc tags and is shared by the outline and every hole, so tags stay
        // unique across the panel; count tallies the corners actually rewritten.
        int n = 0, count = 0;
        // Marks which requested points matched some vertex, so the rest can be reported after all
        // loops are processed.
        var used = new bool[Points.Count];

        // Three passes: flag corner vertices, compute each corner's trim distance, then rebuild
        // the vertex list. Vertex i is the start of segs[i], with segs[i-1] entering it.
        Loop2 Process(Loop2 loop, bool isHole)
        {
            var segs = loop.Segments().ToList();
            int m = segs.Count;
            // Convexity is judged from the material side, so a hole's winding is inverted before
            // the turn sign is read.
            bool ccw = isHole ? !loop.IsCounterClockwise : loop.IsCounterClockwise;
            var isCorner = new bool[m];
            for (int i = 0; i < m; i++)
            {
                var ins = segs[(i - 1 + m) % m];
                var outS = segs[i];
                // A vertex next to an arc or a bend-axis edge is never a corner, even when it was
                // requested explicitly.
                if (ins.IsArc || outS.IsArc || OnBend(ins) || OnBend(outS)) continue;
                var cross = Vec2.Cross((ins.End - ins.Start).Unit(), (outS.End - outS.Start).Unit());
                if (Math.Abs(cross) < 1e-9) continue; // thẳng hàng — không phải góc
                bool convex = ccw ? cross > 0 : cross < 0;
                
                if (Points.Count > 0)
                {
                    // A requested point matches a vertex within 0.01 in each coordinate's sense of
                    // EpsilonEquals; unmatched vertices are skipped entirely.
                    int ui = Points.FindIndex(q => q.EpsilonEquals(outS.Start, 0.01));
                    if (ui < 0) continue;
                    used[ui] = true;
                }
                else
                {
                    // With no points given, Scope filters by convexity alone.
                    if ((Scope == CornerScope.External && !convex) || (Scope == CornerScope.Internal && convex))
                        continue;
                }
                isCorner[i] = true;
            }
            if (!isCorner.Any(x => x)) return loop;
            var cut = new double[m];
            for (int i = 0; i < m; i++)
            {
                if (!isCorner[i]) continue;
                var ins = segs[(i - 1 + m) % m];
                var outS = segs[i];
                var ui = (ins.End - ins.Start).Unit();
                var uo = (outS.End - outS.Start).Unit();
                // theta is the signed turn angle from the incoming to the outgoing direction.
                var theta = Math.Atan2(Vec2.Cross(ui, uo), Vec2.Dot(ui, uo));
                // The Round trim is R·tan(|θ|/2): for R = 5 at a 90° turn, tan 45° = 1, so each
                // edge is cut back 5; at a 60° turn it is 5·tan 30° ≈ 2.89. Chamfer trims Size on
                // both edges.
                cut[i] = Type == BreakCornerType.Chamfer ? Size : Size * Math.Tan(Math.Abs(theta) / 2.0);
            }
            // segs[i] loses cut[i] at its start and cut[i+1] at its end; with both 5 on an 8 mm
            // edge, 10 > 8 and the feature fails instead of producing crossing vertices.
            for (int i = 0; i < m; i++)
                if (cut[i] + cut[(i + 1) % m] > segs[i].Length + 1e-9)
                    throw Error("SM-E260", $"Break corner {Kernel.Bending.BendMathFacade.Format(Size)} mm quá lớn so với cạnh dài {Kernel.Bending.BendMathFacade.Format(segs[i].Length)} mm.");
            var outV = new List<LoopVertex>();
            for (int i = 0; i < m; i++)
            {
                var ins = segs[(i - 1 + m) % m];
                var outS = segs[i];
                // Untouched vertices keep their original bulge and tag.
                if (!isCorner[i]) { outV.Add(new LoopVertex(outS.Start, outS.Bulge, outS.Tag)); continue; }
                var u1 = (ins.End - ins.Start).Unit();
                var u2 = (outS.End - outS.Start).Unit();
                var theta = Math.Atan2(Vec2.Cross(u1, u2), Vec2.Dot(u1, u2));
                // s1 lies on the incoming edge and s2 on the outgoing edge, each cut[i] from the
                // old vertex.
                var s1 = outS.Start - u1 * cut[i];
                var s2 = outS.Start + u2 * cut[i];
                // The bulge on s1 shapes the segment from s1 to s2; tan(θ/4) gives the arc for a
                // turn of θ, about 0.414 for 90°, and its sign follows the turn direction. Chamfer
                // uses 0 for a straight cut.
                var cb = Type == BreakCornerType.Round ? Math.Tan(theta / 4) : 0.0;
                outV.Add(new LoopVertex(s1, cb, $"{Id}:k{n++}"));
                // s2 starts the remainder of the outgoing edge, which is straight here, so bulge 0
                // and its old tag are kept.
                outV.Add(new LoopVertex(s2, 0, outS.Tag));
                count++;
            }
            return new Loop2(outV);
        }

        p.Outline = Process(p.Outline, false);
        // Holes are rebuilt into a new list first, then copied into the panel's existing list
        // rather than replacing it.
        var newHoles = p.Holes.Select(h => Process(h, true)).ToList();
        p.Holes.Clear();
        p.Holes.AddRange(newHoles);

        for (int i = 0; i < Points.Count; i++)
            if (!used[i]) ctx.Log(MessageLevel.Warning, "SM-W261", Id,
                $"Điểm {Points[i]} không phải đỉnh xử lý được (cạnh cong, cạnh nối vùng uốn hoặc không phải đỉnh).");
        // Nothing changed, so the feature is recorded as having no effect.
        if (count == 0)
        {
            ctx.Log(MessageLevel.Warning, "SM-W261", Id, "Không có góc nào được xử lý.");
            ctx.State.NoEffect.Add(Id);
        }
    }
}

/// <summary>
/// Corner Relief — lỗ giảm áp tại giao 2 vùng uốn (circular Ø, rectangular a×a, obround Ø×a).
/// Góc từ <c>Regen.ComputeBends</c> (hem bỏ qua). Lỗ cắt xuyên hết tấm. Tâm tại giao hai
/// đường giữa vùng uốn (lệch allowance/2); CenteredOnBendLines=false: tâm tại điểm góc.
/// </summary>
[DataContract(Name = "CornerRelief", Namespace = "jaldatec")]
public sealed class CornerReliefFeature : SmFeature
{
    public override string TypeName => "CornerRelief";

    /// <summary>Điểm góc cụ thể ("bendA.Id|bendB.Id"); rỗng = mọi góc.</summary>
    [DataMember(Order = 10)] public List<string> Corners { get; set; } = new();

    [DataMember(Order = 11)] public CornerReliefType Type { get; set; } = CornerReliefType.Circular;

    /// <summary>Kích thước lỗ (circular: đường kính; rectangular: cạnh; obround: dài); ≤ 0 = tự tính.</summary>
    [DataMember(Order = 12)] public double Size { get; set; }

    [DataMember(Order = 13)] public bool CenteredOnBendLines { get; set; } = true;

    public override IEnumerable<string> References() => Corners.SelectMany(c => c.Split('|'));

    public override void Apply(RegenContext ctx)
    {
        // Bends are recomputed first so the corner search sees the current bend state.
        Regen.ComputeBends(ctx);
        double T = ctx.Thickness;
        var corners = CornerTools.Find(ctx.State.Bends.Where(b => b.Kind != BendKind.Hem).ToList(), 1e-6);
        List<BendCorner> selected;
        if (Corners.Count == 0) selected = corners;
        else
        {
            selected = new List<BendCorner>();
            foreach (var key in Corners)
            {
                var p = key.Split('|');
                // A key must split into exactly two bend ids; either order matches.
                var hit = p.Length == 2 ? corners.FirstOrDefault(c => (c.A.Id == p[0] && c.B.Id == p[1]) || (c.A.Id == p[1] && c.B.Id == p[0])) : null;
                if (hit == null) throw Error("SM-E010", $"Không tìm thấy góc '{key}'.");
                selected.Add(hit);
            }
        }
        // An empty selection is only a warning plus a no-effect mark, not an error.
        if (selected.Count == 0) { ctx.Log(MessageLevel.Warning, "SM-W262", Id, "Chi tiết không có góc hai bend."); ctx.State.NoEffect.Add(Id); return; }
        int n = 0;
        foreach (var c in selected)
        {
            var P = c.Point;
            var u1 = (c.A.AxisAEnd - c.A.AxisAStart).Unit();
            var u2 = (c.B.AxisAEnd - c.B.AxisAStart).Unit();
            var n1 = u1.PerpRight(); var n2 = u2.PerpRight(); // pháp tuyến hướng vào vùng uốn
            // The default size follows the wider of the two bend allowances.
            var a1 = c.A.AllowanceMm; var a2 = c.B.AllowanceMm; var aMax = Math.Max(a1, a2);
            Vec2 center = P;
            if (CenteredOnBendLines)
            {
                // Each bend axis is shifted by half its allowance along its normal, and the two
                // shifted lines are intersected to place the relief centre.
                var ci = EdgeFlangeFeature.IntersectLines(P + n1 * (a1 / 2), P + n1 * (a1 / 2) + u1, P + n2 * (a2 / 2), P + n2 * (a2 / 2) + u2);
                if (ci == null) throw Error("SM-E263", "Hai vùng uốn song song — không có góc.");
                center = ci.Value;
            }
            // The bisector of the two normals orients the obround; if they cancel, n1 is used.
            var outward = (n1 + n2).Length > 1e-9 ? (n1 + n2).Unit() : n1;
            Loop2 profile;
            switch (Type)
            {
                case CornerReliefType.Rectangular:
                    // Default square side aMax + T: with aMax = 4 and T = 2 the side is 6, edges
                    // along the two bend normals.
                    double side = Size > 0 ? Size : aMax + T;
                    var hx = n1 * (side / 2); var hy = n2 * (side / 2);
                    profile = Loop2.Polygon(new[] { center - hx - hy, center + hx - hy, center + hx + hy, center - hx + hy });
                    break;
                case CornerReliefType.Obround:
                    // Default obround length aMax·√2 + 2T with width T; for aMax = 4, T = 2 that
                    // is about 9.66 by 2.
                    double len = Size > 0 ? Size : aMax * Math.Sqrt(2) + T * 2;
                    profile = Slot(center, outward, len, T);
                    break;
                default:
                    // Default diameter aMax·√2 + T, about 7.66 for aMax = 4, T = 2.
                    double dia = Size > 0 ? Size : aMax * Math.Sqrt(2) + T;
                    profile = Loop2.Circle(center, dia / 2.0, true);
                    break;
            }
            profile = profile.Oriented(true);
            // Each relief is cut through all on the first panel of bend A, with sub-ids Id.0, Id.1
            // and so on.
            CutEngine.Apply(ctx, $"{Id}.{n++}", c.A.PanelA, new[] { profile }, CutDepth.ThroughAll, false, false);
        }
    }

    /// <summary>
    /// Builds a stadium: two straight sides joined by bulge-1 semicircles of radius width/2. For
    /// length 10, width 2 the straight part runs 4 either side of c; halfLen is clamped at 0, so a
    /// length below the width yields a circle of diameter width.
    /// </summary>
    internal static Loop2 Slot(Vec2 c, Vec2 dir, double length, double width)
    {
        double rr = width / 2.0, halfLen = Math.Max(0, length / 2.0 - rr);
        var side = dir.PerpLeft();
        return new Loop2(new[]
        {
            new LoopVertex(c - dir * halfLen - side * rr, 0, null),
            new LoopVertex(c + dir * halfLen - side * rr, 1, null),
            new LoopVertex(c + dir * halfLen + side * rr, 0, null),
            new LoopVertex(c - dir * halfLen + side * rr, 1, null),
        });
    }
}

/// <summary>
/// Welded Corner — thêm sợi hàn (<see cref="WeldBeadSpec"/>) tại góc hai bend.
/// Hàn <b>không thay hình học</b>: chỉ renvabex nhận vào trạng thái chi tiết.
/// </summary>
[DataContract(Name = "WeldedCorner", Namespace = "jaldatec")]
public sealed class WeldedCornerFeature : SmFeature
{
    public override string TypeName => "WeldedCorner";

    [DataMember(Order = 10)] public List<string> Corners { get; set; } = new();

    /// <summary>Kích thước mối hàn; ≤ 0 = bằng độ dày.</summary>
    [DataMember(Order = 11)] public double Size { get; set; }

    [DataMember(Order = 12)] public bool AddWeldSymbol { get; set; } = true;

    public override IEnumerable<string> References() => Corners.SelectMany(c => c.Split('|'));

    public override void Apply(RegenContext ctx)
    {
        // All keys are resolved by ToList before any bead is added, so one bad key leaves the
        // state unchanged.
        var all = CornerTools.Find(ctx.State.Bends.Where(b => b.Kind != BendKind.Hem).ToList(), 1e-6);
        IEnumerable<BendCorner> selected = all;
        if (Corners.Count > 0)
            selected = Corners.Select(c =>
            {
                var p = c.Split('|');
                var hit = p.Length == 2 ? all.FirstOrDefault(x => (x.A.Id == p[0] && x.B.Id == p[1]) || (x.A.Id == p[1] && x.B.Id == p[0])) : null;
                if (hit == null) throw Error("SM-E010", $"Không tìm thấy góc '{c}'.");
                return hit;
            }).ToList();
        int n = 0;
        foreach (var c in selected)
        {
            // Adds a weld bead record only; the panel geometry is not touched. The bead joins the
            // PanelB side of each of the two bends.
            ctx.State.WeldBeads.Add(new WeldBeadSpec
            {
                Id = $"{Id}.{n++}", FeatureId = Id,
                PanelA = c.A.PanelB, PanelB = c.B.PanelB,
                Size = Size > 0 ? Size : ctx.Thickness, Symbol = AddWeldSymbol,
            });
        }
        // n doubles as the bead count, so zero means no corner was found.
        if (n == 0) { ctx.Log(MessageLevel.Warning, "SM-W262", Id, "Chi tiết không có góc hai bend để hàn."); ctx.State.NoEffect.Add(Id); }
    }
}

/// <summary>
/// Cut — lỗ/rãnh/hộp khuyết: các profile 2D cắt tới <see cref="CutDepth"/> trên panel.
/// </summary>
[DataContract(Name = "Cut", Namespace = "jaldatec")]
public sealed class CutFeature : SmFeature
{
    public override string TypeName => "Cut";

    /// <summary>Panel chứa profile.</summary>
    [DataMember(Order = 10)] public string PanelId { get; set; } = "";

    [DataMember(Order = 11)] public List<Loop2> Profiles { get; set; } = new();

    [DataMember(Order = 12)] public CutDepth Depth { get; set; }

    [DataMember(Order = 13)] public bool ParallelFaces { get; set; }

    [DataMember(Order = 14)] public bool DefinedInFlat { get; set; }

    [DataMember(Order = 15, EmitDefaultValue = false)] public bool Projected { get; set; }

    /// <summary>
    /// DataContract deserialization does not run constructors or field initializers, so the
    /// defaults are restored here before members are read.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext c)
    {
        PanelId = "";
        Profiles = new List<Loop2>();
    }

    public override IEnumerable<string> References() => new[] { PanelId };

    /// <summary>
    /// A null Profiles list is passed on as empty.
    /// </summary>
    public override void Apply(RegenContext ctx) => CutEngine.Apply(ctx, Id, PanelId, Profiles ?? new(), Depth, ParallelFaces, Projected);
}
