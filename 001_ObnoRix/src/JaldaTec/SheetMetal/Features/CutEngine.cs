using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>
/// Cut: trừ các biên dạng dựng trên mặt neo khỏi các mặt và vùng uốn của chi tiết, hoặc khắc vạch (Mark).
/// <para>Phép cắt miền (<see cref="RegionBoolean"/>): chỉ tính là cắt khi diện tích thực sự thay đổi;
/// xoá hết mặt, tách mặt thành nhiều mảnh hoặc cắt đứt vùng uốn ⇒ lỗi.</para>
/// </summary>
public static class CutEngine
{
    public static void Apply(RegenContext ctx, string featureId, string anchorId,
        IReadOnlyList<Loop2> profiles, CutDepth depth, bool parallelFaces, bool projected = false)
    {
        var anchor = ctx.State.FindPanel(anchorId) ?? throw new SmFeatureException("SM-E230",
            $"Không tìm thấy mặt neo '{anchorId}' của cut.");
        double tol = ctx.Tol;
        var cutter = new List<Loop2>();
        for (int k = 0; k < profiles.Count; k++)
        {
            var l = profiles[k];
            // A profile needs at least two points and an area above tol²; e.g. tol = 0.01 rejects
            // anything of 1e-4 or less.
            if (l == null || l.Count < 2 || l.Area <= tol * tol)
                throw new SmFeatureException("SM-E237", $"Biên dạng cut thứ {k+1} không phải vòng kín có diện tích.");
            // Edge tags prefixed with the feature id and profile index keep the cut edges
            // traceable to this feature.
            cutter.Add(l.WithEdgeTags($"{featureId}:c{k}:"));
        }
        // Reached only when the profile list is empty, since any invalid profile has already
        // thrown.
        if (cutter.Count == 0) throw new SmFeatureException("SM-E237", "Cut chưa có biên dạng.");

        // Cut chiếu thẳng trên mặt neo: chỉ hỗ trợ ThroughAll.
        if (projected)
        {
            if (depth != CutDepth.ThroughAll) throw new SmFeatureException("SM-E235",
                "Cut chiếu thẳng chỉ hỗ trợ ThroughAll (không Mark).");
            if (!ProjectedCut.Apply(ctx, featureId, anchor, cutter,
                    (p, l) => CutPanel(p, l, tol), (b, l) => CutStrip(b, l, tol), tol))
            {
                ctx.Log(Model.MessageLevel.Warning, "SM-W234", featureId,
                    "Cut không giao chi tiết — không có gì bị cắt.");
                ctx.State.NoEffect.Add(featureId);
            }
            return;
        }

        // Profiles of one Cut may overlap, so they are unioned before they are subtracted.
        cutter = ProjectedCut.UnionAll(cutter.Select(l => new[] { l }), tol).Loops.ToList();
        // Bends must be recomputed before the layout, because the unfold positions and strip
        // transforms depend on the current bend data.
        Regen.ComputeBends(ctx);
        // Layout messages go to a throwaway list; only PanelToFlat is used to map the flat-space
        // profiles into each panel's own frame.
        var layout = Unfolder.Layout(ctx.State, anchor.Id, new List<RegenMessage>(), tol);
        bool any = false;

        if (depth == CutDepth.Mark)
        {
            // Khắc: giao biên dạng với từng panel, dán vào Panel.Marks; không đổi hình học.
            foreach (var p in ctx.State.Panels)
            {
                // Panels not reached from the anchor in the layout are skipped rather than treated
                // as an error.
                if (!layout.PanelToFlat.TryGetValue(p.Id, out var xf)) continue;
                var local = cutter.Select(l => l.Transform(xf.Inverse())).ToList();
                var mk = RegionBoolean.Intersection(PanelRegion(p), local, tol);
                if (!mk.IsEmpty) { p.Marks.AddRange(mk.Loops); any = true; }
            }
            if (!any)
            {
                ctx.Log(Model.MessageLevel.Warning, "SM-W234", featureId,
                    "Vạch khắc không nằm trên mặt nào của chi tiết.");
                ctx.State.NoEffect.Add(featureId);
            }
            return;
        }

        // 1) panel: trừ biên dạng khỏi từng mặt trong hệ toạ độ riêng của mặt.
        foreach (var p in ctx.State.Panels.ToList())
        {
            if (!layout.PanelToFlat.TryGetValue(p.Id, out var xf)) continue;
            var local = cutter.Select(l => l.Transform(xf.Inverse())).ToList();
            any |= CutPanel(p, local, tol);
        }
        // 2) strip: các vùng uốn có allowance dương.
        foreach (var b in ctx.State.Bends)
        {
            // Strips with zero or negative allowance have no area to cut, and a strip whose face A
            // is not in the layout has no transform to bring the cutter into strip coordinates.
            if (b.AllowanceMm <= tol || !layout.PanelToFlat.TryGetValue(b.PanelA, out var xfb)) continue;
            var toA = BendStrip.StripToFlat(b, xfb).Inverse();
            var local = cutter.Select(l => l.Transform(toA)).ToList();
            any |= CutStrip(b, local, tol);
        }
        // 3) parallelFaces: cắt cả các mặt song song với mặt neo.
        if (parallelFaces) any |= CutParallel(ctx, anchor, cutter, tol);
        if (!any)
        {
            ctx.Log(Model.MessageLevel.Warning, "SM-W234", featureId,
                "Cut không giao chi tiết — không có gì bị cắt.");
            ctx.State.NoEffect.Add(featureId);
        }
    }

    /// <summary>Vùng panel = outline cùng các lỗ.</summary>
    private static List<Loop2> PanelRegion(Panel p)
    {
        var all = new List<Loop2> { p.Outline };
        all.AddRange(p.Holes);
        return all;
    }

    /// <summary>Hộp bao hai nhóm vòng (nới thêm tol) có chồng nhau hay không.</summary>
    private static bool BoxesOverlap(IEnumerable<Loop2> a, IEnumerable<Loop2> b, double tol)
    {
        var ba = Bounds(a);
        var bb = Bounds(b);
        return ba.mn.X <= bb.mx.X + tol && bb.mn.X <= ba.mx.X + tol
            && ba.mn.Y <= bb.mx.Y + tol && bb.mn.Y <= ba.mx.Y + tol;
    }

    // Trừ biên dạng khỏi mặt: true nếu diện tích thực sự thay đổi. Xoá hết mặt hoặc tách mặt
    // thành nhiều mảnh ⇒ lỗi.
    private static bool CutPanel(Panel p, List<Loop2> local, double tol)
    {
        // A cheap bounding-box test skips the boolean when the profiles cannot reach the panel.
        if (!BoxesOverlap(PanelRegion(p), local, tol)) return false;
        // Net area before the cut, used to detect whether the difference actually removed
        // material.
        double before = p.Outline.Area - p.Holes.Sum(h => h.Area);
        var res = RegionBoolean.DifferenceNear(p.Outline, p.Holes, local, tol);
        // A cut counts only if the net area (outline minus holes) changes by more than tol or a
        // relative 1e-9 of it; e.g. before = 10000 gives a threshold of max(tol, 1e-5), so
        // boundary-touching profiles that leave the area unchanged report no effect.
        if (Math.Abs(res.Area - before) <= Math.Max(tol, 1e-9 * before)) return false;
        if (res.IsEmpty)
            throw new SmFeatureException("SM-E231", $"Cut xoá toàn bộ mặt {p.Id}.");
        if (res.Outer.Count > 1)
            throw new SmFeatureException("SM-E232",
                $"Cut tách mặt {p.Id} thành {res.Outer.Count} mảnh rời — chi tiết nhiều thân chưa hỗ trợ.");
        // The outline and holes are replaced only after every error check has passed, so a failing
        // cut leaves the panel untouched.
        p.Outline = res.Outer[0];
        p.Holes.Clear();
        p.Holes.AddRange(res.Holes);
        return true;
    }

    /// <summary>Cắt vùng uốn: mỗi mảnh còn lại phải chạm ít nhất một tangent và phải có mảnh nối
    /// cả hai tangent; kết quả lưu vào <c>Bend.StripRegion</c> theo hệ toạ độ mặt A.</summary>
    private static bool CutStrip(Bend b, List<Loop2> local, double tol)
    {
        var sr = BendStrip.Region(b, tol);
        if (!BoxesOverlap(sr.Loops, local, tol)) return false;
        var res = RegionBoolean.Difference(sr.Loops, local, tol);
        if (Math.Abs(res.Area - sr.Area) <= Math.Max(tol, 1e-9 * sr.Area)) return false;
        // Mảnh không chạm tangent nào ⇒ mảnh rời (SM-E232); không mảnh nào nối cả hai tangent ⇒ đứt (SM-E233).
        double ba = b.AllowanceMm;
        bool anyBridge = false;
        foreach (var (body, holes) in res.Group(tol))
        {
            static bool TouchesAt(LoopSegment s, double y, double e, double tol)
                => BendStrip.OnTangent(s, e, tol) && Math.Abs(s.Start.Y - y) <= tol;
            // Inner tangent is the segment at y = 0 and outer at y = allowance; a piece touching
            // neither is floating, and only a piece touching both still joins the two faces.
            bool inner = body.Segments().Any(s => TouchesAt(s, 0.0, ba, tol));
            bool outer = body.Segments().Any(s => TouchesAt(s, ba, ba, tol));
            if (!inner && !outer)
                throw new SmFeatureException("SM-E232",
                    $"Cut để lại một mảnh rời trong vùng uốn {b.Id}.");
            anyBridge |= inner && outer;
        }
        // An empty result has no groups, so anyBridge stays false as well; both cases mean the
        // faces are no longer connected.
        if (res.IsEmpty || !anyBridge)
            throw new SmFeatureException("SM-E233",
                $"Cut cắt đứt hoàn toàn vùng uốn {b.Id} — hai mặt không còn nối nhau.");
        var toA = BendStrip.StripToA(b);
        b.StripRegion = res.Loops.Select(l => l.Transform(toA)).ToList();
        return true;
    }

    /// <summary>Cắt trên mọi mặt có pháp song song với pháp mặt neo, qua ánh xạ 2D từ mặt neo sang mặt đó.</summary>
    private static bool CutParallel(RegenContext ctx, Panel anchor, List<Loop2> cutter, double tol)
    {
        var poses = PoseSolver.Solve(ctx.State, ctx.RootPanelId, ctx.RootFrame, ctx.Thickness, tol: tol);
        if (!poses.Frames.TryGetValue(anchor.Id, out var fa)) return false;
        bool any = false;
        foreach (var q in ctx.State.Panels.ToList())
        {
            if (q.Id == anchor.Id || !poses.Frames.TryGetValue(q.Id, out var fq)) continue;
            double cos = Vec3.Dot(fa.ZAxis, fq.ZAxis);
            // Only exactly parallel or antiparallel normals qualify (|cos| within 1e-9 of 1);
            // tilted faces are skipped, not approximated.
            if (Math.Abs(Math.Abs(cos) - 1.0) > 1e-9) continue;
            // Ánh xạ 2D mặt neo → mặt q; pháp ngược chiều thì lật.
            Vec2 byp(Vec3 w) => new Vec2(Vec3.Dot(w - fq.Origin, fq.XAxis), Vec3.Dot(w - fq.Origin, fq.YAxis));
            var dot00 = Vec3.Dot(fa.XAxis, fq.XAxis);
            var dot10 = Vec3.Dot(fa.XAxis, fq.YAxis);
            // The anchor origin expressed in q's plane gives the translation, and the anchor X
            // axis in q's basis gives the rotation; the flag mirrors when the normals point
            // opposite ways (cos < 0).
            var map = new Xform2(byp(fa.Origin), new Vec2(dot00, dot10), cos < 0);
            Loop2 byq(Loop2 l) => l.Transform(map);
            any |= CutPanel(q, cutter.Select(byq).ToList(), tol);
        }
        return any;
    }

    /// <summary>Hộp bao 2D của các vòng.</summary>
    internal static (Vec2 mn, Vec2 mx) Bounds(IEnumerable<Loop2> ls)
    {
        // With an empty input the box stays inverted (min = MaxValue), so BoxesOverlap returns
        // false.
        double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
        foreach (var l in ls)
        {
            var (mn, mx) = l.BoundingBox();
            mnx = Math.Min(mnx, mn.X); mny = Math.Min(mny, mn.Y);
            mxx = Math.Max(mxx, mx.X); mxy = Math.Max(mxy, mx.Y);
        }
        return (new Vec2(mnx, mny), new Vec2(mxx, mxy));
    }
}
