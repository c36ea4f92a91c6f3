using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Projected Cut — cắt chiếu THẲNG qua tấm: (a) mỗi panel = tiền-ảnh của cutter qua pose đã giải;
/// (b) mỗi vùng uốn = tiền-ảnh của cùng cutter qua dải của bendpose, CLIP theo dải rồi đưa về nền phẳng.
/// </summary>
public static class ProjectedCut
{
    public const double Step = 0.25;          // bước lấy mẫu đường neo (mm)
    /// <summary>Số đoạn tối thiểu trên mỗi cung 90° khi densify.</summary>
    public const int ArcSegmentsPerQuarter = 32;

    /// <summary>
    /// Áp cắt chiếu xuống mọi panel và vùng uốn. <paramref name="cutPanel"/>(panel, loops trên mặt phẳng panel)
    /// và <paramref name="cutStrip"/>(bend, loops trên dải) trả true nếu thực sự xoá.
    /// </summary>
    public static bool Apply(RegenContext ctx, string featureId, Panel anchor, List<Loop2> cutter,
        Func<Panel, List<Loop2>, bool> cutPanel,
        Func<Bend, List<Loop2>, bool> cutStrip, double tol)
    {
        double t = ctx.Thickness;
        Regen.ComputeBends(ctx);
        var pose = PoseSolver.Solve(ctx.State, ctx.RootPanelId, ctx.RootFrame, t, null, tol);
        if (!pose.Frames.TryGetValue(anchor.Id, out var fa)) return false;

        // Each cutter loop is unioned as its own region, so overlapping or crossing cutter loops
        // are merged once here and every panel and bend below sees the same region.
        var cn = UnionAll(cutter.Select(l1 => (IReadOnlyList<Loop2>)new[] { l1 }), tol);   // merge chéo nhau một lần
        var dense = cn.Loops.Select(l => Densify(l, Step)).ToList();   // cho panel có pose co giãn
        // The anchor is cut with the raw cutter, not the merged cn, because its pose is the frame
        // the cutter is drawn in.
        bool any = cutPanel(anchor, cutter);                      // panel neo: cutter y nguyên

        foreach (var q in ctx.State.Panels.ToList())
        {
            if (q.Id == anchor.Id || !pose.Frames.TryGetValue(q.Id, out var fq)) continue;
            // (a) panel = tiền-ảnh của cn qua pose tại mặt z = 0 và z = −t. Tiền-ảnh dùng loop EXACT;
            //     chỉ pose co giãn mới dùng loop đã densify.
            var preLoops = new List<IReadOnlyList<Loop2>>();
            foreach (double z in new[] { 0.0, -t })
            {
                // Both faces of the panel, z = 0 and z = −t, are preimaged and unioned, so the cut
                // covers whatever either face of the folded panel shows through the cutter.
                var facePreimage = PanelPreimage(fa, fq, z, cn.Loops.ToList(), dense).ToList();
                if (facePreimage.Count > 0) preLoops.Add(facePreimage);
            }
            var pre = UnionAll(preLoops, tol);
            if (!pre.IsEmpty && cutPanel(q, pre.Loops.ToList())) any = true;
        }

        foreach (var bend in ctx.State.Bends)
        {
            var bp = pose.Bends.FirstOrDefault(x => x.BendId == bend.Id);
            var al = bend.AllowanceMm;
            // Bends with no pose, an allowance at or below tol, or an angle of about zero have no
            // strip to map into, so they are skipped without a warning.
            if (bp is null || al <= tol || bp.AngleRad <= 1e-12) continue;
            // The strip preimage assumes the bend axis lies in the anchor plane; any measurable
            // tilt toward the anchor normal takes the warning path instead.
            if (Math.Abs(Vec3.Dot(bp.AxisDirection, fa.ZAxis)) > 1e-9)
            {
                // Trục không song song mặt phẳng neo — không cắt dải này; nếu cutter chạm vùng uốn thì
                // cảnh báo, không âm thầm bỏ qua.
                if (Touches(bp, fa, cn, al, tol))
                    ctx.Log(MessageLevel.Warning, "SM-W235", featureId,
                        $"Cut chiếu thẳng chạm vùng uốn {bend.Id} có trục không song song mặt neo — " +
                        "vùng uốn đó không bị cắt.");
                continue;
            }
            var loopsOut = new List<IReadOnlyList<Loop2>>();
            // The inner and outer surfaces of the bend are preimaged separately, and a radius at
            // or below tol (a sharp inside bend) adds no loops.
            foreach (double radius in new[] { bp.InnerRadius, bp.OuterRadius })
                if (radius > tol)
                    loopsOut.AddRange(StripPreimage(bp, fa, radius, al, cn, tol));
            var bz = UnionAll(loopsOut, tol);
            if (!bz.IsEmpty && cutStrip(bend, bz.Loops.ToList())) any = true;
        }
        return any;
    }

    /// <summary>Tiền-ảnh của các loop trong hệ panel neo <paramref name="fa"/> về mặt z của panel <paramref name="fq"/>.
    /// Pose có |det| = 1 thì nghịch đảo EXACT bằng Xform2; ngược lại ánh xạ từng vertex của loop đã densify.</summary>
    internal static IEnumerable<Loop2> PanelPreimage(Frame3 fa, Frame3 fq, double z,
        List<Loop2> exact, List<Loop2> dense)
    {
        var o = fa.ToLocal(fq.PointAt(0, 0, z));                  // point(q,0,z) trong hệ panel
        var da0 = fa.ToLocal(fq.Origin + fq.XAxis) - fa.ToLocal(fq.Origin);
        var db0 = fa.ToLocal(fq.Origin + fq.YAxis) - fa.ToLocal(fq.Origin);
        double l11 = da0.X, l21 = da0.Y, l12 = db0.X, l22 = db0.Y;
        double det = l11 * l22 - l12 * l21;
        // A near-zero determinant means panel q is seen edge-on from the anchor, so its preimage
        // is degenerate and nothing is yielded.
        if (Math.Abs(det) < 1e-9) yield break;
        var c = new Vec2(o.X, o.Y);
        // Pose panel unit-determinant (kể cả gương, det = −1): nghịch đảo EXACT bằng Xform2.
        if (Math.Abs(Math.Abs(det) - 1.0) < 1e-9)
        {
            // With |det| = 1 the map is a rigid motion, possibly mirrored, so the exact loops and
            // their arcs can be inverted without densifying.
            var path = new Xform2(c, new Vec2(l11, l21), mirrored: det < 0);
            var inv = path.Inverse();
            foreach (var l in exact)
                yield return l.Transform(inv).Oriented(l.IsCounterClockwise);
            yield break;
        }
        foreach (var l in dense) {
            // A non-rigid pose cannot map arcs exactly, so the densified vertices are mapped one
            // by one through the 2×2 inverse in cq.
            var pre = new Loop2(l.Vertices.Select(v => new LoopVertex(cq(v.Point), 0, v.Tag)));
            if (pre.Area > 1e-12) yield return pre.Oriented(l.IsCounterClockwise);
        }
        Vec2 cq(Vec2 p)
        {
            var r = p - c;
            return new Vec2((l22 * r.X - l12 * r.Y) / det, (-l21 * r.X + l11 * r.Y) / det);
        }
    }

    /// <summary>
    /// Tiền-ảnh của <paramref name="cut"/> qua dải bán kính r của bp về nền phẳng. Chia [0,α] tại cực trị của
    /// f(φ) = r(ga·cosφ + gb·sinφ) để mỗi mảnh đơn điệu, clip cut vào dải h ∈ [lo,hi] rồi giải φ theo h
    /// bằng bisection.
    /// </summary>
    internal static IEnumerable<IReadOnlyList<Loop2>> StripPreimage(BendPose bp, Frame3 fa, double r,
        double ba, RegionResult cut, double tol)
    {
        var o = fa.ToLocal(bp.Center);
        var ax0 = fa.ToLocal(bp.Center + bp.AxisDirection) - o;
        var d = new Vec2(o.X, o.Y); var a = new Vec2(ax0.X, ax0.Y);
        var u = a.Unit(); var v = u.PerpLeft();                      // u = dọc trục, v = ⊥ trong hệ neo
        // hướng ⊥ trục trong mặt neo, dạng 3D:
        var g3 = fa.XAxis * v.X + fa.YAxis * v.Y;
        var k3 = bp.RotationAxis; var k = k3.Unit();
        double ga = Vec3.Dot(bp.StartRadial, g3);
        double gb = Vec3.Dot(Vec3.Cross(k, bp.StartRadial), g3);
        double alpha = bp.AngleRad;

        var phis = new List<double> { 0, alpha };                     // chia tại cực trị của f: mỗi mảnh đơn điệu
        // f(φ) = r(ga·cosφ + gb·sinφ) has extrema only at peak + kπ; k from −3 to 3 covers any
        // bend angle up to about 2π. Example: ga = 0, gb = 1 gives peak = π/2, so a 180° bend
        // splits at 90°.
        double peak = Math.Atan2(gb, ga);                             // f'(φ*)=0 ⟺ φ* = peak + kπ
        for (int kk = -3; kk <= 3; kk++)
        {
            double ph = peak + kk * Math.PI;
            if (ph > 1e-9 && ph < alpha - 1e-9) phis.Add(ph);
        }
        phis.Sort();
        var toBand = new Xform2(d, u, mirrored: false).Inverse();         // hệ dải: gốc tại tâm, trục x dọc trục uốn
        var cutBand = cut.Loops.Select(l => l.Transform(toBand)).ToList();    // cut đưa về hệ dải một lần
        double f(double phi) => r * (ga * Math.Cos(phi) + gb * Math.Sin(phi));
        for (int i = 0; i + 1 < phis.Count; i++)
        {
            double p0 = phis[i], p1 = phis[i + 1];
            if (p1 - p0 < 1e-12) continue;
            double e0 = f(p0), e1 = f(p1);
            double lo = Math.Min(e0, e1), hi = Math.Max(e0, e1);
            if (hi - lo < 1e-9) continue;
            // The ±1e5 bounds only need to be wider than any cut along the axis; the clip limits
            // height alone.
            var clip = Loop2.Rectangle(-1e5, lo, 1e5, hi);            // dải h ∈ [lo,hi]
            var res = RegionBoolean.Intersection(cutBand, new[] { clip }, tol);
            var pieces = new List<Loop2>();
            foreach (var piece in res.Loops)
            {
                var sq = new Loop2(Densify(piece, Step).Vertices.Select(w =>
                {
                    // Height is clamped to [lo, hi], because clipping and densifying can put a
                    // vertex just outside the band, where the bisection has no root.
                    double h = Math.Max(lo, Math.Min(hi, w.Point.Y));
                    // phiL is the bend fraction from 0 to 1. Example: α = π/2 and a solved φ of
                    // π/4 give phiL = 0.5, which lands halfway across the allowance.
                    double phiL = Solve(f, h, p0, p1, increasing: (e1 > e0)) / alpha;
                    double xp = w.Point.X;
                    // For a bend unfolded from the far side, both the axis position and the bend
                    // fraction are reversed so the strip keeps the flat pattern's coordinates.
                    var pb = bp.FromA ? new Vec2(xp, phiL * ba) : new Vec2(bp.Length - xp, (1 - phiL) * ba);
                    return new LoopVertex(pb, 0, w.Tag);
                }).ToList());
                if (sq.Area > 1e-12) pieces.Add(sq.Oriented(piece.IsCounterClockwise));
            }
            if (pieces.Count > 0) yield return pieces;
        }
    }

    /// <summary>Hợp lần lượt các vùng thành một RegionResult.</summary>
    public static RegionResult UnionAll(IEnumerable<IReadOnlyList<Loop2>> regions, double tol)
    {
        var acc = new RegionResult();
        // The first region is unioned with an empty set so it gets normalized, and an empty
        // sequence returns an empty result.
        foreach (var r in regions)
            acc = acc.IsEmpty ? RegionBoolean.Union(r, Array.Empty<Loop2>(), tol)
                              : RegionBoolean.Union(acc.Loops.ToList(), r, tol);
        return acc;
    }

    /// <summary>Bisection nghịch đảo đơn điệu f trên [a,b].</summary>
    private static double Solve(Func<double, double> f, double target, double a, double b, bool increasing)
    {
        // 64 halvings shrink the interval by 2⁻⁶⁴, below double precision for any bend angle, so
        // the loop never needs an early exit.
        for (int i = 0; i < 64; i++)
        {
            double m = (a + b) / 2;
            // When f decreases on the piece, the comparison is inverted so the same halving rule
            // still closes on the target.
            if ((f(m) < target) == increasing) a = m; else b = m;
        }
        return (a + b) / 2;
    }

    /// <summary>Lấy mẫu lưới 21×9 trên dải của bp (mặt trong và mặt ngoài) — true nếu có điểm nào,
    /// chiếu xuống mặt neo, nằm trong cut.</summary>
    private static bool Touches(BendPose bp, Frame3 fa, RegionResult cut, double ba, double tol)
    {
        for (int i = 0; i <= 20; i++)
        {
            for (int j = 0; j <= 8; j++)
            {
                var (s, phi) = bp.MapStrip(bp.Length * i / 20.0, ba * j / 8.0, ba);
                foreach (double radius in new[] { bp.InnerRadius, bp.OuterRadius })
                {
                    var p = fa.ToLocal(bp.PointAt(s, phi, radius));
                    if (RegionBoolean.Contains(cut.Loops, new Vec2(p.X, p.Y))) return true;
                }
            }
        }
        return false;
    }

    /// <summary>Chia nhỏ loop thành đa giác: đoạn thẳng theo bước step, cung thêm tối thiểu
    /// ArcSegmentsPerQuarter đoạn mỗi 90°.</summary>
    public static Loop2 Densify(Loop2 l, double step)
    {
        var vs = new List<LoopVertex>();
        foreach (var s in l.Segments())
        {
            // Arc segment count is the larger of the angle rule and the length rule. Example: a
            // 90° arc 40 mm long at step 0.25 gives max(32, 160) = 160 segments.
            int n = s.IsArc ? Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(s.SweepAngle) / (Math.PI / 2) * ArcSegmentsPerQuarter, s.Length / step)))
                            : Math.Max(1, (int)Math.Ceiling(s.Length / step));
            // i runs only up to n−1, so each segment's end point is left to the next segment's
            // start, and the closed loop has no duplicate vertices.
            for (int i = 0; i < n; i++) vs.Add(new LoopVertex(s.PointAt((double)i / n), 0, s.Tag));
        }
        return new Loop2(vs);
    }
}
