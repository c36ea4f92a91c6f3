using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Chi tiết nhận dạng từ mesh: F-feature đầu tiên của cây, như BaseFlange.
/// Id con: {Id}.F{k} = panel k, {Id}.B{j} = bend j.</summary>
[DataContract(Name = "ImportedSheet", Namespace = "jaldatec")]
public sealed class ImportedSheetFeature : SmFeature
{
    /// <summary>Tên kiểu feature "ImportedSheet".</summary>
    public override string TypeName => "ImportedSheet";

    [DataMember(Order = 10)] public List<ImportedPanel> Panels { get; set; } = new();
    [DataMember(Order = 11)] public List<ImportedBend> Bends { get; set; } = new();
    [DataMember(Order = 12)] public int RootPanel { get; set; }
    [DataMember(Order = 13)] public Frame3 RootFrame { get; set; } = Frame3.WorldXY;
    /// <summary>Bề dày đo được (mm) — 0 = không kiểm.</summary>
    [DataMember(Order = 14)] public double RecognizedThickness { get; set; }
    /// <summary>Nhãn nguồn.</summary>
    [DataMember(Order = 15)] public string Source { get; set; } = "";

    /// <summary>Id của panel F{k}.</summary>
    public string PanelId(int k) => $"{Id}.F{k}";
    /// <summary>Id của bend B{j}.</summary>
    public string BendId(int j) => $"{Id}.B{j}";

    /// <inheritdoc />
    public override void Apply(RegenContext ctx)
    {
        // This feature creates the panels from nothing, so it must be applied to an empty state.
        if (ctx.State.Panels.Count > 0)
            throw Error("SM-E101", "Chi tiết nhận dạng phải là feature đầu tiên của chi tiết.");
        if (Panels == null || Panels.Count == 0)
            throw Error("SM-E306", "Chi tiết nhận dạng không có mặt nào.");
        // A RecognizedThickness of 0 or less turns the check off. A mismatch only produces a
        // warning and does not stop the build.
        if (RecognizedThickness > 0 && Math.Abs(ctx.Thickness - RecognizedThickness) > 1e-6)
            ctx.Log(MessageLevel.Warning, "SM-W305", Id,
                $"Bề dày {BendMathFacade.Format(ctx.Thickness)} khác bề dày đo được khi nhận dạng ({BendMathFacade.Format(RecognizedThickness)} mm) — hình gập sẽ lệch khối gốc.");

        // Panels: cạnh mang tag <Id>:f<k>:e<i>
        for (int k = 0; k < Panels.Count; k++)
        {
            var m = Panels[k];
            // Edge tags take the form {Id}:f{k}:e followed by an index. MarkAxisEdge and
            // ShiftAxisEdge rely on these tags.
            var p = new Panel(PanelId(k), m.Outline.WithEdgeTags($"{Id}:f{k}:e"), Id);
            foreach (var h in m.Holes ?? new List<Loop2>()) p.Holes.Add(h.Oriented(false));
            if (m.Marks != null) p.Marks.AddRange(m.Marks);
            ctx.State.Panels.Add(p);
        }
        for (int j = 0; j < (Bends ?? new()).Count; j++)
        {
            var m = Bends[j];
            // Both panel indices must fall within Panels. Checking here catches a bad index before
            // PanelId builds an id for a panel that does not exist.
            if (m.PanelA < 0 || m.PanelA >= Panels.Count || m.PanelB < 0 || m.PanelB >= Panels.Count)
                throw Error("SM-E306", $"Bend {j} tham chiếu mặt không tồn tại.");
            ctx.State.Bends.Add(new Bend
            {
                Id = BendId(j), CreatedBy = Id, PanelA = PanelId(m.PanelA), PanelB = PanelId(m.PanelB),
                AxisAStart = m.AxisAStart, AxisAEnd = m.AxisAEnd, AxisBStart = m.AxisBStart, AxisBEnd = m.AxisBEnd,
                AngleDeg = m.AngleDeg, InnerRadius = m.InnerRadius, Direction = m.Direction,
                Kind = m.Kind, GeometricRadius = m.GeometricRadius,
                StripRegion = m.StripRegion?.Select(l => l.Clone()).ToList(),
                AllowanceOverride = m.AllowanceOverride,
            });
            MarkAxisEdge(ctx, PanelId(m.PanelA), m.AxisAStart, m.AxisAEnd);
            MarkAxisEdge(ctx, PanelId(m.PanelB), m.AxisBStart, m.AxisBEnd);
        }

        for (int j = 0; j < (Bends ?? new()).Count; j++)
        {
            // sửa R sau nhận dạng
            if (Bends[j].EditedRadius is double r1) EditRadius(ctx, ctx.State.Bends.First(x => x.Id == BendId(j)), r1);
        }
        if ((Bends ?? new()).Any(b => b.StripLoops != null && b.StripRegion == null))
        {
            // có bend cần vùng strip từ allowance → tính bend trước
            Regen.ComputeBends(ctx);
            for (int j = 0; j < Bends.Count; j++) if (Bends[j].StripLoops != null && Bends[j].StripRegion == null)
            {
                var bR = ctx.State.Bends.First(x => x.Id == BendId(j));
                double ba = bR.AllowanceMm;
                if (ba <= ctx.Tol) continue;                            // allowance = 0: không có vùng strip
                var toA = JaldaTec.SheetMetal.Engine.BendStrip.StripToA(bR); // xform strip → 2-D-trên-A
                // Each strip-loop vertex keeps its x and has its y multiplied by the bend
                // allowance, so a unit-height loop grows to the allowance width; for example, y =
                // 0.5 with an allowance of 4 mm becomes 2 mm. The result is then moved into panel
                // A's 2-D frame.
                bR.StripRegion = Bends[j].StripLoops!.Select(l => new Loop2(l.Vertices.Select(v => new LoopVertex(   // v'=(v.x, v.y·allowance), Tag rỗng
                    new Vec2(v.Point.X, v.Point.Y * ba), 0.0, null))).Transform(toA)).ToList();
            }
        }

        // RootPanel is clamped to the range [0, Panels.Count−1], so a stale index still selects a
        // panel that exists.
        ctx.SetRoot(PanelId(Math.Max(0, Math.Min(RootPanel, Panels.Count - 1))), RootFrame);
    }

    /// <summary>Sửa bán kính trong R1 của một bend đã nhận dạng: dịch mép trục của hai panel theo bán kính mới.</summary>
    private void EditRadius(RegenContext ctx, Bend b, double r1)
    {
        // The test is written as !(r1 >= 0) so that NaN is rejected along with negative values.
        if (!(r1 >= 0)) throw Error("SM-E307", $"Bán kính sửa của {b.Id} phải ≥ 0.");
        // độ dịch trục: Δ = (R1−R0)·tan(θ/2)
        double delta = (r1 - b.InnerRadius) * Math.Tan(b.AngleDeg * Math.PI / 360.0);
        // When the radius does not change, the outlines are left alone and only the stored radius
        // is updated.
        if (Math.Abs(delta) > 1e-12)
        {
            (b.AxisAStart, b.AxisAEnd) = ShiftAxisEdge(ctx, b, b.PanelA, b.AxisAStart, b.AxisAEnd, left: true, delta);
            (b.AxisBStart, b.AxisBEnd) = ShiftAxisEdge(ctx, b, b.PanelB, b.AxisBStart, b.AxisBEnd, left: false, delta);
        }
        b.InnerRadius = r1;
    }

    /// <summary>Dịch mép trục một panel khi sửa R: cạnh thẳng chứa trục gập được dịch ngang, cắt với hai đoạn kề nếu được; trả trục mới của cạnh bend.</summary>
    private (Vec2, Vec2) ShiftAxisEdge(RegenContext ctx, Bend b, string panelId, Vec2 a0, Vec2 a1, bool left, double delta)
    {
        var panel = ctx.State.FindPanel(panelId);
        var outline = panel.Outline;
        int n = outline.Count, k = -1;
        for (int i = 0; i < n && k < 0; i++)
        {
            var s = outline.Segment(i);
            if (s.IsArc) continue;
            double len = Vec2.Distance(s.Start, s.End);
            if (len <= 1e-6) continue;
            var u = (s.End - s.Start) / len;
            bool On(Vec2 q) => Math.Abs(Vec2.Cross(u, q - s.Start)) <= 1e-6 && Vec2.Dot(q - s.Start, u) >= -1e-6 && Vec2.Dot(q - s.Start, u) <= len + 1e-6;
            if (On(a0) && On(a1)) k = i;
        }
        // The search takes the first straight segment that contains both axis ends within 1e-6. It
        // fails if the outline no longer has such an edge.
        if (k < 0) throw Error("SM-E307", $"Không tìm thấy mép trục của {b.Id} trên {panelId} (panel đã bị sửa?).");
        var dir = a1 - a0; var d = dir.Unit();
        // left: dịch sang trái theo hướng a0→a1, ngược lại sang phải
        var off = (left ? d.PerpLeft() : d.PerpRight()) * delta;
        var mseg = outline.Segment(k); // cạnh chứa trục
        var prev = outline.Segment((k - 1 + n) % n); var next = outline.Segment((k + 1) % n);
        // The bend axis can run opposite to the outline edge. pA and pB are put in edge order
        // here, and the return value swaps back to the axis order a0→a1.
        bool forward = Vec2.Dot(a1 - a0, mseg.End - mseg.Start) > 0;
        var pA = forward ? a0 : a1; var pB = forward ? a1 : a0; // pA theo chiều cạnh
        bool eqA = pA.EpsilonEquals(mseg.Start, 1e-6), eqB = pB.EpsilonEquals(mseg.End, 1e-6);
        var iA = eqA && !prev.IsArc ? EdgeFlangeFeature.IntersectLines(pA + off, pB + off, prev.Start, prev.End) : null;
        var iB = eqB && !next.IsArc ? EdgeFlangeFeature.IntersectLines(pA + off, pB + off, next.Start, next.End) : null;
        var newIn = iA ?? (pA + off); var newOut = iB ?? (pB + off);
        // The shifted edge must keep the direction of the original axis. If the neighbouring
        // intersections cross over or shrink it to a point, the panel is rejected.
        if (Vec2.Dot(newOut - newIn, pB - pA) <= ctx.Tol)
            throw Error("SM-E307", $"Bán kính mới làm panel {panelId} suy biến.");
        // vòng mới: thay đoạn mép bằng đoạn đã dịch
        var verts = outline.Vertices; string t = verts[k].Tag ?? "";
        var nv = new List<LoopVertex>();
        for (int i = 0; i < k; i++) nv.Add(verts[i]);
        // When the segment before is a line and the axis begins at the edge's start vertex, that
        // vertex moves onto the intersection. Otherwise new vertices are inserted and tagged with
        // suffixes a, s, b or e.
        if (iA is not null) nv.Add(verts[k].WithPoint(newIn));           // đỉnh đầu → giao với đoạn trước
        else { nv.Add(verts[k]); if (!eqA) nv.Add(new LoopVertex(pA, 0, t + "a")); nv.Add(new LoopVertex(newIn, 0, t + "s")); }
        if (iB is null) { nv.Add(new LoopVertex(newOut, 0, t + "b")); if (!eqB) nv.Add(new LoopVertex(pB, 0, t + "e")); }
        int start = nv.Count;
        for (int i = k + 1; i < n; i++) nv.Add(verts[i]);
        // If k is the last segment, vertex k+1 wraps around to vertex 0. That vertex is at index 0
        // of the new list, not at start.
        if (iB is not null) { int ri = (k + 1 < n) ? start : 0; nv[ri] = nv[ri].WithPoint(newOut); } // đỉnh k+1 → giao với đoạn sau
        panel.Outline = new Loop2(nv);
        // dịch các đầu trục trùng đỉnh cũ của các bend khác
        if (iA is not null) MoveShared(mseg.Start, newIn);
        if (iB is not null) MoveShared(mseg.End, newOut);
        return forward ? (newIn, newOut) : (newOut, newIn);

        void MoveShared(Vec2 old, Vec2 now)
        {
            foreach (var x in ctx.State.Bends.Where(o => o != b))
            {
                if (x.PanelA == panelId) { if (x.AxisAStart.EpsilonEquals(old, 1e-6)) x.AxisAStart = now; if (x.AxisAEnd.EpsilonEquals(old, 1e-6)) x.AxisAEnd = now; }
                if (x.PanelB == panelId) { if (x.AxisBStart.EpsilonEquals(old, 1e-6)) x.AxisBStart = now; if (x.AxisBEnd.EpsilonEquals(old, 1e-6)) x.AxisBEnd = now; }
            }
        }
    }

    /// <summary>Đánh dấu các cạnh outline nằm trên trục gập là đã dùng.</summary>
    private static void MarkAxisEdge(RegenContext ctx, string panelId, Vec2 a, Vec2 b)
    {
        var panel = ctx.State.FindPanel(panelId);
        if (panel is null) return;
        double len = Vec2.Distance(a, b);
        if (len <= 1e-9) return;
        var u = (b - a) / len;
        bool OnAxis(Vec2 q)
        {
            double t = Vec2.Dot(q - a, u);
            return Math.Abs(Vec2.Cross(u, q - a)) <= 1e-6 && t >= -1e-6 && t <= len + 1e-6;
        }
        for (int i = 0; i < panel.Outline.Count; i++)
        {
            var s = panel.Outline.Segment(i);
            string? tag = panel.Outline.Vertices[i].Tag;
            // Only straight segments that lie fully on the axis and carry a tag are marked. Arcs
            // and untagged edges are ignored.
            if (!s.IsArc && tag is not null && OnAxis(s.Start) && OnAxis(s.End)) ctx.MarkEdgeUsed(tag);
        }
    }

    // ---- serialization: khởi tạo mặc định trước khi deserialize ----
    [OnDeserializing] private void OnDeserializing(StreamingContext c)
    {
        // The serializer does not run the field initializers, so missing members would otherwise
        // stay null. These defaults apply when the data omits them.
        Panels = new(); Bends = new(); Source = ""; RootFrame = Frame3.WorldXY;
    }
}
