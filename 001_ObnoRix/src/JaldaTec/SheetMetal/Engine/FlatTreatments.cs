using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Hậu xử lý flat pattern: bend notch tại các đầu bend line nằm trên biên, corner trim tại các
/// góc lõm của outer, rồi vê tròn (fillet) các góc lồi của outer.
/// </summary>
public static class FlatTreatments
{
    /// <summary>Áp notch, corner trim, convex fillet vào flat đã cắt outer hiện tại.</summary>
    public static void Apply(FlatPattern flat, FlatPatternSettings s, List<RegenMessage> messages, double tol)
    {
        // All cutters from notches and corner trims are collected first so the flat is subtracted
        // once; otherwise later boundary tests would see earlier cuts.
        var extra = new List<Loop2>();
        if (s.NotchType != BendNotchType.None)
        {
            // Circular notches only use the width, so a zero depth is accepted for them alone.
            if (s.NotchWidth <= 0 || (s.NotchType == BendNotchType.Circular ? false : s.NotchDepth <= 0))
                messages.Add(new RegenMessage(MessageLevel.Warning, "SM-W270", "",
                    "Bend notch: bề rộng/chiều sâu phải > 0 — bỏ qua."));
            else foreach (var bl in flat.BendLines)
                foreach (var (a, b) in new[] { (bl.CenterStart, bl.CenterEnd), (bl.CenterEnd, bl.CenterStart) })
                {
                    // Only bend ends that touch a loop edge get a notch; interior ends would cut
                    // an isolated hole.
                    if (!OnBoundary(flat, a, 1e-4)) continue;
                    extra.Add(Notch(s, a, (b - a).Unit()));
                }
        }
        if (s.CornerTrim != CornerTrimType.None && s.CornerTrimSize > 0)
            foreach (var outer in flat.Outer)
            {
                // Orienting CCW makes a negative cross product mean a concave corner for every
                // outer loop.
                List<LoopSegment> segs = outer.Oriented(true).Segments().ToList();   // CCW
                for (int i = 0; i < segs.Count; i++)
                {
                    LoopSegment prev = segs[(i - 1 + segs.Count) % segs.Count], cur = segs[i];
                    if (prev.IsArc || cur.IsArc) continue;
                    Vec2 pd = (prev.End - prev.Start).Unit(), cd = (cur.End - cur.Start).Unit();
                    // Cross at or above -1e-9 is a convex or straight corner, which the fillet
                    // pass handles instead.
                    if (Vec2.Cross(pd, cd) > -1e-9) continue;            // chỉ góc lõm
                    // The square cutter has half-size hl along both edge directions, so side
                    // length equals CornerTrimSize; e.g. size 4 gives a 4×4 square centred on the
                    // corner.
                    Vec2 corner = cur.Start; double hl = s.CornerTrimSize / 2;
                    extra.Add(s.CornerTrim == CornerTrimType.Circular
                        ? Loop2.Circle(corner, hl, true)
                        : Loop2.Polygon(corner - pd * hl - cd * hl, corner + pd * hl - cd * hl,
                            corner + pd * hl + cd * hl, corner - pd * hl + cd * hl).Oriented(true));
                }
            }
        if (extra.Count > 0)
        {
            // Holes are passed with the outers so the result rebuilds both lists; cutters reaching
            // a hole merge into it. Cutters overlap at a corner, so they are unioned first.
            RegionResult r = RegionBoolean.Difference(flat.Outer.Concat(flat.Holes).ToList(), ProjectedCut.UnionAll(extra.Select(l => new[] { l }), tol).Loops.ToList(), tol);
            flat.Outer.Clear(); flat.Holes.Clear();
            // Merge re-joins collinear pieces the boolean may split, which the fillet pass needs
            // to see single straight edges.
            flat.Outer.AddRange(r.Outer.Select(l => LoopTools.Merge(l, tol)));
            flat.Holes.AddRange(r.Holes.Select(l => LoopTools.Merge(l, tol)));
        }
        // Fillet runs after the boolean so trim and notch corners it creates are not rounded.
        if (s.ConvexFilletRadius > 0)
            for (int i = 0; i < flat.Outer.Count; i++)
                flat.Outer[i] = FilletConvex(flat.Outer[i].Oriented(true), s.ConvexFilletRadius, messages);
    }

    /// <summary>Điểm nằm trên biên (segment hoặc cung) của bất kỳ loop nào trong flat.</summary>
    private static bool OnBoundary(FlatPattern flat, Vec2 p, double tol)
        => flat.Outer.Concat(flat.Holes).SelectMany(l => l.Segments()).Any(sg => Distance(sg, p) <= tol);

    /// <summary>Khoảng cách từ điểm p tới segment/cung loop.</summary>
    private static double Distance(LoopSegment s, Vec2 p)
    {
        // For arcs the distance is to the full circle, not limited to the arc's sweep.
        if (s.IsArc) return Math.Abs(Vec2.Distance(p, s.Center) - s.Radius);
        Vec2 d = s.End - s.Start;
        // t is clamped to [0,1] so the nearest point stays on the segment; a zero-length segment
        // uses its start.
        double t = d.LengthSquared > 0 ? Math.Max(0, Math.Min(1, Vec2.Dot(p - s.Start, d) / d.LengthSquared)) : 0;
        return Vec2.Distance(p, s.Start + d * t);
    }

    /// <summary>Relief notch tại một đầu bend line: <paramref name="end"/> là điểm đầu bend, <paramref name="inward"/> hướng dọc bend line vào trong vật liệu.</summary>
    internal static Loop2 Notch(FlatPatternSettings s, Vec2 end, Vec2 inward)
    {
        // The cutter extends one width past the boundary so the subtraction leaves no sliver along
        // the edge.
        double w = s.NotchWidth, depth = s.NotchDepth, overshoot = w;
        Vec2 perp = inward.PerpLeft();
        switch (s.NotchType)
        {
            case BendNotchType.Rectangular:   // chữ nhật rộng w, sâu depth, lấn ra ngoài biên một đoạn overshoot
                return Loop2.Polygon(end - inward * overshoot - perp * (w / 2), end + inward * depth - perp * (w / 2),
                    end + inward * depth + perp * (w / 2), end - inward * overshoot + perp * (w / 2)).Oriented(true);
            case BendNotchType.Circular:      // tròn đường kính w tâm tại điểm đầu bend
                return Loop2.Circle(end, w / 2, true);
            default:                          // Triangular: đỉnh cách depth, đáy nằm ngoài biên
                // The triangle narrows linearly from base to apex, so the half-base is scaled by
                // (depth+overshoot)/depth; e.g. w=2, depth=1 gives dn=2, width 2 at the bend end.
                // Needs depth > 0, which Apply checks.
                double dn = w / 2 * (depth + overshoot) / depth;   // nửa đáy sao cho bề rộng tại điểm đầu bend bằng w
                return Loop2.Polygon(end - inward * overshoot - perp * dn, end + inward * depth,
                    end - inward * overshoot + perp * dn).Oriented(true);
        }
    }

    /// <summary>Fillet mọi góc lồi giữa hai đoạn thẳng của outer. Đặt SAU corner trim.</summary>
    private static Loop2 FilletConvex(Loop2 l, double r, List<RegenMessage> messages)
    {
        var segs = l.Segments().ToList(); int n = segs.Count;
        double[] t = new double[n];   // tangent inset từng đỉnh; 0 = không fillet
        for (int i = 0; i < n; i++)
        {
            LoopSegment prev = segs[(i - 1 + n) % n], cur = segs[i];
            if (prev.IsArc || cur.IsArc) continue;
            Vec2 pd = (prev.End - prev.Start).Unit(), cd = (cur.End - cur.Start).Unit();
            // Signed turn angle at the vertex; on a CCW loop positive means convex.
            double th = Math.Atan2(Vec2.Cross(pd, cd), Vec2.Dot(pd, cd));
            // Tangent inset for radius r is r·tan(θ/2); a 90° corner with r=3 gives 3.
            if (th > 1e-9) t[i] = r * Math.Tan(th / 2);
        }
        for (int i = 0; i < n; i++)
            if (t[i] != 0)
            {
                // Each edge must hold the insets at both its ends, so the limit subtracts the
                // neighbouring vertex's inset.
                double maxT = Math.Min(segs[i].Length - t[(i + 1) % n], segs[(i - 1 + n) % n].Length - t[(i - 1 + n) % n]);
                if (t[i] > maxT + 1e-9)
                {
                    messages.Add(new RegenMessage(MessageLevel.Warning, "SM-W271", "",
                        $"Vê góc flat r = {r} không vừa tại {segs[i].Start} — bỏ qua góc này."));
                    t[i] = 0;
                }
            }
        var vs = new List<LoopVertex>();
        for (int i = 0; i < n; i++)
        {
            LoopSegment prev = segs[(i - 1 + n) % n], cur = segs[i];
            // Unfilleted vertices keep their original bulge and tag.
            if (t[i] == 0) { vs.Add(new LoopVertex(cur.Start, cur.Bulge, cur.Tag)); continue; }
            Vec2 pd = (prev.End - prev.Start).Unit(), cd = (cur.End - cur.Start).Unit();
            double th = Math.Atan2(Vec2.Cross(pd, cd), Vec2.Dot(pd, cd));
            // The fillet arc's bulge is tan(sweep/4), and the sweep equals the turn angle θ; the
            // arc vertex has no tag.
            vs.Add(new LoopVertex(cur.Start - pd * t[i], Math.Tan(th / 4), null));
            vs.Add(new LoopVertex(cur.Start + cd * t[i], 0, cur.Tag));
        }
        return new Loop2(vs);
    }
}
