/*
 * Splits one panel along a straight bend line into a fixed side and a new moving side, and records
 * a Bend between them. Apply intersects the panel region with three half-plane bands built by Band
 * and sized by Big: side A up to offset tA along n, side B from tB onward, and the bend strip
 * between them. Every validation failure throws before the commit block at the end, so on error
 * the regeneration state is left untouched.
 */
using JaldaTec.Kernel.Geometry;
using JaldaTec.Kernel.Bending;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Tách panel theo một đường uốn (edge hoặc sketch). Phía B thành panel mới được trượt.</summary>
internal static class BendSplitter
{
    public static double Allowance(RegenContext ctx, double alphaDeg, double r, BendAllowanceSpec? overrideSpec)
    {
        // The allowance spec is taken from the override if one is given, otherwise from the part
        // settings; an unresolved result becomes an SM-E150 error instead of a number.
        var a = BendMathFacade.Resolve(ctx.Profile, overrideSpec ?? ctx.Part.Settings.Allowance, alphaDeg, r, ctx.Thickness);
        if (!a.Known)
        {
            throw new SmFeatureException("SM-E150", "Không tính được bend allowance: " + a.Reason);
        }
        return a.EffectiveAllowanceMm;
    }
    internal sealed class Split
    {
        public Panel Fixed = null!, Moving = null!;
        public Bend Bend = null!;
    }

    // Band phải luôn vượt kích thước panel.
    internal static Loop2 Band(Vec2 c, Vec2 dir, Vec2 n, double u0, double u1, double big, string? tag0, string? tag1)
    {
        // The quad spans ±big along dir and u0..u1 along n. tag0 is placed on the edge lying at
        // offset u0 and tag1 on the edge lying at offset u1.
        var l = new Loop2([new LoopVertex(c - dir * big + n * u0, 0, tag0), new LoopVertex(c + dir * big + n * u0), new LoopVertex(c + dir * big + n * u1, 0, tag1), new LoopVertex(c - dir * big + n * u1)]);
        // If the quad winds clockwise, it is rebuilt in reverse order, and each tag stays on the
        // vertex at the same offset.
        return l.IsCounterClockwise ? l : new Loop2([new LoopVertex(c - dir * big + n * u1, 0, tag1), new LoopVertex(c + dir * big + n * u1), new LoopVertex(c + dir * big + n * u0, 0, tag0), new LoopVertex(c - dir * big + n * u0)]);
    }

    internal static double Big(Panel p, params double[] offsets)
    {
        var (min, max) = p.Outline.BoundingBox();
        // For example, a bounding box from (0,0) to (30,40) with offsets -1 and 2 gives
        // 10*(50+3+1) + 50 = 590.
        return 10.0 * (Vec2.Distance(min, max) + offsets.Sum(Math.Abs) + 1) + Math.Max(min.Length, max.Length);
    }

    /// <summary>Tách `p` theo đoạn uốn (c,dir) với offset tA..tB; trả panel mới `movingId`.</summary>
    public static Split Apply(RegenContext ctx, Panel p, Vec2 c, Vec2 dir, Vec2 n, double tA, double tB, string featureId,
        string tagPrefix, string bendId, string movingId, double alphaDeg, double r, BendDirection direction, BendAllowanceSpec? spec, BendKind kind)
    {
        double tol = ctx.Tol;
        // The moving id must be new, because the B piece is added under this id.
        if (ctx.State.FindPanel(movingId) != null) throw new SmFeatureException("SM-E216", $"Panel '{movingId}' đã tồn tại.");

        // Ba band-mask + intersect: phía A, phía B và vùng uốn.
        var pRegion = new List<Loop2> { p.Outline }; pRegion.AddRange(p.Holes);
        double big = Big(p, tA, tB);
        string tanA = tagPrefix + ":tanA", tanB = tagPrefix + ":tanB";
        // Tagging the band edges at tA and tB gives the new tangent edges the known names tanA and
        // tanB.
        var cutA = RegionBoolean.Intersection(pRegion, [Band(c, dir, n, -big, tA, big, null, tanA)], tol);
        var cutB = RegionBoolean.Intersection(pRegion, [Band(c, dir, n, tB, big, big, tanB, null)], tol);
        var allow = RegionBoolean.Intersection(pRegion, [Band(c, dir, n, tA, tB, big, null, null)], tol);
        if (cutA.IsEmpty || cutB.IsEmpty) throw new SmFeatureException("SM-E216", $"Đường uốn không cắt ngang panel {p.Id} (một phía không có vật liệu).");
        // More than one outer loop on either side means the line cuts the panel into several
        // pieces.
        if (cutA.Outer.Count > 1 || cutB.Outer.Count > 1) throw new SmFeatureException("SM-E216", $"Đường uốn cắt panel {p.Id} thành nhiều mảnh — chưa hỗ trợ (panel lõm).");
        if (allow.IsEmpty) throw new SmFeatureException("SM-E216", "Vùng uốn không có vật liệu.");

        // Bend cũ cắt đường uốn mới?
        var inherit = new List<(Bend B, bool AIsP)>();
        // An existing bend whose axis on p lies wholly beyond tB moves with side B. If the axis
        // straddles the strip, the split throws.
        foreach (var b in ctx.State.Bends.Where(b => b.PanelA == p.Id || b.PanelB == p.Id))
        {
            bool aIsP = b.PanelA == p.Id;
            var s0 = aIsP ? b.AxisAStart : b.AxisBStart; var s1 = aIsP ? b.AxisAEnd : b.AxisBEnd;
            double u0 = Vec2.Dot(s0 - c, n), u1 = Vec2.Dot(s1 - c, n);
            if (Math.Max(u0, u1) <= tA + tol) continue;             // hoàn toàn phía A → giữ nguyên
            if (Math.Min(u0, u1) >= tB - tol) { inherit.Add((b, aIsP)); continue; } // phía B → kế thừa
            throw new SmFeatureException("SM-E210", $"Đường uốn cắt qua bend có sẵn {b.Id}.");
        }

        // Phạm vi của vùng uốn dọc theo dir.
        double uMin = double.MaxValue, uMax = double.MinValue;
        // The bend's extent along dir is estimated from 64 samples per outer loop of the strip, so
        // a curved strip boundary is only approximated.
        foreach (var l in allow.Outer) foreach (var q in l.Sample(64)) { double u = Vec2.Dot(q - c, dir); uMin = Math.Min(uMin, u); uMax = Math.Max(uMax, u); }
        bool aLeft = Vec2.Dot(n.PerpLeft(), dir) > 0;
        // The axis endpoints are ordered by whether n lies clockwise or counterclockwise from dir.
        double ua0 = aLeft ? uMin : uMax, ua1 = aLeft ? uMax : uMin;

        var pA = new Panel(p.Id, cutA.Outer[0], p.CreatedBy);
        pA.Holes.AddRange(cutA.Holes);
        var pB = new Panel(movingId, cutB.Outer[0], featureId);
        pB.Holes.AddRange(cutB.Holes);

        // Tag trên outline panel trượt trùng với tag của panel cố định được đổi thành tag riêng (`:m:`).
        var fixedTags = new HashSet<string>(pA.Outline.Vertices.Where(v => v.Tag != null).Select(v => v.Tag!));
        // Vertex tags that also appear on the fixed outline are renamed on the moving outline, so
        // one tag never names edges on both panels.
        LoopVertex relabel(LoopVertex v) => v.Tag != null && fixedTags.Contains(v.Tag) ? v.WithTag($"{featureId}:m:{v.Tag}") : v;
        pB.Outline = new Loop2(pB.Outline.Vertices.Select(relabel));

        // Mark/form phân về phía A hoặc B.
        foreach (var lp in p.Marks)
        {
            // A mark goes to one side whole, chosen by where its bounding-box centre falls
            // relative to the strip's midline.
            var (lo, hi) = lp.BoundingBox(); var mid = (lo + hi) / 2;
            (Vec2.Dot(mid - c, n) < (tA + tB) / 2 ? pA : pB).Marks.Add(lp);
        }
        foreach (var cb in p.CrossBreaks)
        {
            var us = new[] { cb.A0, cb.A1, cb.B0, cb.B1 }.Select(q => Vec2.Dot(q - c, n)).ToArray();
            // A cross-break is kept only when all four of its points lie clear of the strip.
            // Otherwise it is dropped with a warning, and the split does not fail.
            if (us.Max() <= tA + tol) pA.CrossBreaks.Add(cb);
            else if (us.Min() >= tB - tol) pB.CrossBreaks.Add(cb);
            else ctx.Log(MessageLevel.Warning, "SM-W258", featureId, $"Cross-break {cb.FeatureId} bị đường uốn cắt — bỏ trên panel {p.Id}.");
        }
        foreach (var f in p.Forms)
        {
            double umin = double.MaxValue, umax = double.MinValue;
            // Sixteen footprint samples decide the side. A form that reaches into the strip aborts
            // the split.
            foreach (var q in f.Footprint.Sample(16)) { double u = Vec2.Dot(q - c, n); umin = Math.Min(umin, u); umax = Math.Max(umax, u); }
            if (umax <= tA + tol) { pA.Forms.Add(f); continue; }
            if (umin >= tB - tol) { pB.Forms.Add(f); continue; }
            throw new SmFeatureException("SM-E250", $"Đường uốn cắt qua form tool {f.FeatureId}.");
        }

        // Commit.
        ctx.State.Panels[ctx.State.Panels.IndexOf(p)] = pA;
        ctx.State.Panels.Add(pB);
        foreach (var (b, aIsP) in inherit) { if (aIsP) b.PanelA = movingId; else b.PanelB = movingId; }
        var bend = new Bend { Id = bendId, CreatedBy = featureId, PanelA = p.Id, PanelB = movingId, Kind = kind,
            AxisAStart = c + dir * ua0 + n * tA, AxisAEnd = c + dir * ua1 + n * tA, AxisBStart = c + dir * ua0 + n * tB, AxisBEnd = c + dir * ua1 + n * tB,
            AngleDeg = alphaDeg, InnerRadius = r, Direction = direction, AllowanceOverride = spec };
        double stripArea = Math.Abs(ua1 - ua0) * (tB - tA);
        // The strip loops are stored only if the strip is not a plain rectangle. For example, with
        // an extent of 100 and a width of 2, the expected area is 200, so an actual area of 180
        // stores the loops.
        if (allow.Holes.Count > 0 || Math.Abs(allow.Area - stripArea) > Math.Max(tol, 1e-9 * stripArea)) bend.StripRegion = allow.Loops.ToList();
        ctx.State.Bends.Add(bend);
        ctx.MarkEdgeUsed(tanA); ctx.MarkEdgeUsed(tanB);
        return new Split { Fixed = pA, Moving = pB, Bend = bend };
    }
}
