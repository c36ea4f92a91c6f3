/*
 * Builds a chain of mitered flanges along a list of edges. Each edge first gets its own
 * edge-flange sub-feature. Each pair of adjacent flanges that share a corner is extended toward
 * the other, the pose is solved, and each panel is clipped by a half-plane on its side of the
 * bisector plane, leaving a gap. Optional later segments stack more flanges on the far edges of
 * the previous level and reuse the first level's miter planes to extend and clip them, including
 * the bend strips. All work mutates ctx.State in place, so the call order matters: apply, extend,
 * solve, then clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>
/// Flange miter: với chuỗi cạnh, mỗi cạnh → một vạt EdgeFlange; tại mỗi góc
/// giữa hai cạnh liền nhau hai panel mới được gia hạn vào nhau rồi cắt theo
/// nửa-mặt-phẳng phân giác (chừa khe Gap).
/// </summary>
[DataContract(Name = "MiterFlange", Namespace = "jaldatec")]
public sealed class MiterFlangeFeature : SmFeature
{
    public override string TypeName => "MiterFlange";
    /// <summary>
    /// Order matters: consecutive tags form corners, and the last tag wraps to the first.
    /// </summary>
    [DataMember(Order = 10)] public List<string> EdgeTags { get; set; } = new();
    [DataMember(Order = 11)] public double AngleDeg { get; set; } = 90;
    [DataMember(Order = 12)] public double Length { get; set; } = 20;
    [DataMember(Order = 13)] public FlangeLengthOrigin LengthOrigin { get; set; }
    [DataMember(Order = 14)] public FlangePosition Position { get; set; }
    [DataMember(Order = 15)] public BendDirection Direction { get; set; }
    [DataMember(Order = 16)] public double? Radius { get; set; }
    /// <summary>
    /// Total miter gap; each side is cut Gap/2 from the bisector plane, so the two faces end up Gap
    /// apart.
    /// </summary>
    [DataMember(Order = 17)] public double Gap { get; set; } = 0.1;
    [DataMember(Order = 18)] public MiterCut Cut { get; set; }
    /// <summary>
    /// Passed only to the first edge's flange; EndOffset goes only to the last edge's flange.
    /// </summary>
    [DataMember(Order = 19)] public double StartOffset { get; set; }
    [DataMember(Order = 20)] public double EndOffset { get; set; }
    [DataMember(Order = 21, EmitDefaultValue = false)]
    public BendAllowanceSpec? AllowanceOverride { get; set; }
    [DataMember(Order = 22, EmitDefaultValue = false)]
    public ReliefSpec? ReliefOverride { get; set; }
    [DataMember(Order = 23, EmitDefaultValue = false)]
    public List<MiterSegment>? Segments { get; set; }

    /// <summary>
    /// For example, Id "M1" with k = 2 gives "M1.2".
    /// </summary>
    public string SubId(int k) => Id + "." + k;
    /// <summary>Id sub-feature cho cạnh k (0-based) ở đoạn <c>level</c>:
    /// <c>{Id}.{k}.{level}</c> khi level &gt; 1, ngược lại <c>{Id}.{k}</c>.</summary>
    public string SubId(int k, int level)
        => level > 1 ? Id + "." + k + "." + level : SubId(k);
    public override IEnumerable<string> References() => EdgeTags;

    public override void Apply(RegenContext ctx)
    {
        if (EdgeTags.Count == 0) throw Error("SM-E010", "Miter flange chưa có cạnh.");
        // Duplicates are checked before any sub-flange is applied, so a rejected chain leaves the
        // state untouched.
        if (EdgeTags.Distinct().Count() != EdgeTags.Count)
            throw Error("SM-E202", "Một cạnh xuất hiện hai lần trong chuỗi.");
        if (Gap < 0) throw Error("SM-E219", "Khe miter phải ≥ 0.");
        int n = EdgeTags.Count;
        var subs = new List<EdgeFlangeFeature>();
        for (int k = 0; k < n; k++)
        {
            var sub = new EdgeFlangeFeature
            {
                Id = SubId(k), EdgeTag = EdgeTags[k],
                AngleDeg = AngleDeg, Length = Length, LengthOrigin = LengthOrigin,
                Position = Position, Direction = Direction, Radius = Radius,
                AllowanceOverride = AllowanceOverride, ReliefOverride = ReliefOverride,
                StartOffset = k == 0 ? StartOffset : 0,
                EndOffset = k == n - 1 ? EndOffset : 0
            };
            // Rethrows with the same code, prefixed with the 1-based edge number and tag.
            try { sub.Apply(ctx); }
            catch (SmFeatureException e)
            { throw new SmFeatureException(e.Code, "Cạnh " + (k + 1) + " (" + EdgeTags[k] + "): " + e.Message); }
            subs.Add(sub);
        }
        // Bends are looked up only after every sub-flange has been applied, since each Apply
        // creates its bend.
        var bends = subs.Select(f => Find(ctx, f.BendId)).ToList();
        // Góc giữa hai cạnh liền nhau (kể cả cạnh cuối với cạnh đầu);
        // vòng khép 2 cạnh = cùng một góc hai lần ⇒ bỏ, mỗi góc một lần.
        var corners = new List<(int j, BendCorner k)>();
        for (int j = 0; j < n; j++)
        {
            // With n = 3 the pairs are (0,1), (1,2), (2,0). With n = 1, k2 equals j, so nothing is
            // added. With n = 2, only (0,1) is kept, because (1,0) is the same corner.
            int k2 = (j + 1) % n;
            if (k2 == j) continue;
            if (k2 == 0 && n == 2) continue;
            // Only the first corner found within 1e-6 is used; null means the edges do not touch,
            // so that pair gets no miter.
            var corner = CornerTools.Find(new[] { bends[j], bends[k2] }, 1e-6).FirstOrDefault();
            if (corner == null) continue;
            // Swaps so that A is always bend j and B bend k2; the "a"/"b" cut tags and the axes
            // entries rely on this.
            if (!ReferenceEquals(corner.A, bends[j])) corner = new BendCorner
            { A = corner.B, AAtEnd = corner.BAtEnd, B = corner.A, BAtEnd = corner.AAtEnd };
            corners.Add((j, corner));
        }
        if (n > 1 && corners.Count == 0)
            ctx.Log(MessageLevel.Warning, "SM-W219", Id, "Các cạnh không chung góc — tạo flange rời, không cắt miter.");
        // Without corners, the segments get an empty plane list and so are stacked unmitered.
        if (corners.Count == 0)
        {
            ApplySegments(ctx, subs.Select(f => f.NewPanelId).ToList(), new List<(int j, int k, Vec3 x0, Vec3 n)>());
            return;
        }
        double t = ctx.Thickness;
        foreach (var (j, corner) in corners)
        {
            // A single length, computed from both new panels, is applied to both sides of the
            // corner.
            double len = CornerTools.ExtendLength(ctx,
                ctx.State.FindPanel(corner.A.PanelB), ctx.State.FindPanel(corner.B.PanelB));
            CornerTools.Extend(ctx, corner.A, corner.AAtEnd, len, Id + ":x" + j + "a");
            CornerTools.Extend(ctx, corner.B, corner.BAtEnd, len, Id + ":x" + j + "b");
        }
        // Solved once, after all extensions, so every frame reflects the extended panels.
        var pose = CornerTools.Solve(ctx);
        var cuts = new List<(Panel panel, Bend bend, Loop2 half)>();
        var axes = new List<(int j, int k, Vec3 x, Vec3 n)>();
        foreach (var (j, corner) in corners)
        {
            var pA = ctx.State.FindPanel(corner.A.PanelB);
            var pB = ctx.State.FindPanel(corner.B.PanelB);
            if (!pose.Frames.TryGetValue(pA.Id, out var fA) || !pose.Frames.TryGetValue(pB.Id, out var fB))
                throw Error("SM-E219", "Không đặt được flange tại góc " + (j + 1) + " (panel gốc không nối tới gốc chi tiết).");
            var bis = CornerTools.Bisector(fA, CornerTools.InteriorPoint(corner.A, pA),
                fB, CornerTools.InteriorPoint(corner.B, pB), t);
            // A skipped corner adds no axes entry, so later segments also leave that corner uncut.
            if (bis == null) { ctx.Log(MessageLevel.Warning, "SM-W219", Id, "Hai flange tại góc " + (j + 1) + " song song — không cắt miter."); continue; }
            var (x, nv) = bis.Value;
            // Records the corner (j, next edge), plane point x and normal nv for reuse by the
            // segments.
            axes.Add((j, (j + 1) % n, x, nv));
            bool mid = Cut == MiterCut.MidPlane;
            cuts.Add((pA, corner.A, CornerTools.HalfPlane(fA, x, nv, Gap / 2, t, mid, Id + ":mt" + j + "a")));
            // The normal is negated so each panel keeps its own side of the bisector.
            cuts.Add((pB, corner.B, CornerTools.HalfPlane(fB, x, -nv, Gap / 2, t, mid, Id + ":mt" + j + "b")));
        }
        // Clipping waits until all half-planes are built from the same pose; panels are re-fetched
        // by Id.
        foreach (var (panel, bend, half) in cuts)
            CornerTools.Clip(ctx, ctx.State.FindPanel(panel.Id), bend, half);
        // Các đoạn tiếp theo gắn vào cạnh xa của panel mới đã cắt.
        ApplySegments(ctx, subs.Select(f => f.NewPanelId).ToList(), axes);
    }

    /// <summary>Các đoạn tiếp theo: mỗi đoạn = n flange mới (angle &amp;
    /// length riêng) gắn vào cạnh xa của panel đoạn trước; nếu đoạn đầu có
    /// miter thì đoạn này được gia hạn và cắt theo cùng các mặt phẳng miter,
    /// kể cả vùng uốn.</summary>
    private void ApplySegments(RegenContext ctx, List<string> parents,
        List<(int j, int k, Vec3 x0, Vec3 n)> planes)
    {
        if (Segments == null || Segments.Count == 0) return;
        double t = ctx.Thickness;
        int n = EdgeTags.Count;
        for (int s = 0; s < Segments.Count; s++)
        {
            // The first level is level 1, so Segments[0] yields sub-ids "{Id}.{k}.2".
            int seg = s + 2;                       // cấp đoạn (id sub {Id}.{k}.{seg})
            var g = Segments[s];
            var subs = new List<EdgeFlangeFeature>();
            for (int k = 0; k < n; k++)
            {
                // parents is indexed like EdgeTags, so parents[k] is the panel grown from edge k
                // at the previous level.
                var parent = ctx.State.FindPanel(parents[k])
                    ?? throw Error("SM-E219", "Thiếu panel " + parents[k] + ".");
                // The first outline vertex tag ending in ":far" becomes the edge the new flange
                // attaches to.
                string? far = parent.Outline.Vertices.Select(v => v.Tag)
                    .FirstOrDefault(tg => tg != null && tg.EndsWith(":far", StringComparison.Ordinal));
                if (far == null) throw Error("SM-E219", "Đoạn " + seg + ": không tìm thấy cạnh xa của " + parents[k] + ".");
                // Segment flanges fix LengthOrigin and Position and take no offsets or relief
                // override.
                var sub = new EdgeFlangeFeature
                {
                    Id = SubId(k, seg), EdgeTag = far, AngleDeg = g.AngleDeg, Length = g.Length,
                    LengthOrigin = FlangeLengthOrigin.OuterVirtualSharp,
                    Position = FlangePosition.MaterialInside, Direction = g.Direction,
                    Radius = Radius, AllowanceOverride = AllowanceOverride
                };
                try { sub.Apply(ctx); }
                catch (SmFeatureException e)
                { throw new SmFeatureException(e.Code, "Đoạn " + seg + ", cạnh " + (k + 1) + ": " + e.Message); }
                subs.Add(sub);
            }
            // planes is non-empty only if the first level cut at least one corner.
            if (planes.Count > 0)          // đoạn đầu có miter ⇒ cắt miter cả đoạn này
            {
                var pose = CornerTools.Solve(ctx);
                var exts = new List<(int j, int k, Vec3 x0, Vec3 n, Bend A, Bend B)>();
                // Uses the same j/k pairing as the first level, looked up in this segment's bends.
                foreach (var (j, k, x0, nv) in planes)
                    exts.Add((j, k, x0, nv,
                        ctx.State.Bends.First(b => b.Id == subs[j].BendId),
                        ctx.State.Bends.First(b => b.Id == subs[k].BendId)));
                // Phía gia hạn: đầu trục uốn nào gần mặt phẳng miter hơn.
                var fold = exts.Select(e => (
                    NearEnd(pose, e.A, e.x0, e.n),
                    NearEnd(pose, e.B, e.x0, e.n))).ToList();
                // The fold sides were chosen from the pose before any of these extensions.
                for (int i = 0; i < exts.Count; i++)
                {
                    var (j, k, x0, nv, A, B) = exts[i];
                    double lx = CornerTools.ExtendLength(ctx,
                        ctx.State.FindPanel(A.PanelB), ctx.State.FindPanel(B.PanelB));
                    CornerTools.Extend(ctx, A, fold[i].Item1, lx, Id + ":x" + j + "a" + seg);
                    CornerTools.Extend(ctx, B, fold[i].Item2, lx, Id + ":x" + j + "b" + seg);
                }
                // Re-solved so that the half-planes and bend poses include the extensions.
                pose = CornerTools.Solve(ctx);
                var cuts = new List<(Panel panel, Bend bend, Loop2 half, Vec3 x0, Vec3 n)>();
                bool mid = Cut == MiterCut.MidPlane;
                foreach (var (j, k, x0, nv, A, B) in exts)
                {
                    var pA = ctx.State.FindPanel(A.PanelB);
                    var pB = ctx.State.FindPanel(B.PanelB);
                    cuts.Add((pA, A, CornerTools.HalfPlane(pose.Frames[pA.Id], x0, nv, Gap / 2, t, mid,
                        Id + ":mt" + j + "a" + seg), x0, nv));
                    cuts.Add((pB, B, CornerTools.HalfPlane(pose.Frames[pB.Id], x0, -nv, Gap / 2, t, mid,
                        Id + ":mt" + j + "b" + seg), x0, -nv));
                }
                foreach (var (panel, bend, half, x0, nv) in cuts)
                {
                    // A bend with no pose entry keeps its strip; only its panel is clipped.
                    var bp = pose.Bends.FirstOrDefault(x => x.BendId == bend.Id);
                    if (bp != null) ClipStrip(ctx, bend, bp, x0, nv, Gap / 2);
                    ClipLoose(ctx, ctx.State.FindPanel(panel.Id), half);
                }
            }
            // The next segment attaches to the panels created here.
            parents = subs.Select(f => f.NewPanelId).ToList();
        }
    }

    /// <summary>True nếu đầu cuối trục uốn gần mặt phẳng miter hơn đầu đầu.</summary>
    private static bool NearEnd(PoseSolver.Result pose, Bend b, Vec3 x, Vec3 nv)
    {
        // Both ends of axis A are mapped through PanelA's frame; a tie returns false, so the start
        // end is used.
        var f = pose.Frames[b.PanelA];
        double dStart = Math.Abs(Vec3.Dot(f.PointAt(b.AxisAStart, 0) - x, nv));
        return Math.Abs(Vec3.Dot(f.PointAt(b.AxisAEnd, 0) - x, nv)) < dStart;
    }

    /// <summary>
    /// Requires exactly one outer loop after the cut; the holes are replaced by the result's holes.
    /// </summary>
    private void ClipLoose(RegenContext ctx, Panel p, Loop2 half)
    {
        // Cắt theo vùng (outline + lỗ), không theo cạnh outline.
        var r = RegionBoolean.Intersection(new[] { p.Outline }.Concat(p.Holes), new[] { half }, ctx.Tol);
        if (r.Outer.Count != 1) throw Error("SM-E219", "Cắt miter làm " + p.Id + " rỗng hoặc rời mảnh.");
        p.Outline = r.Outer[0];
        p.Holes.Clear();
        p.Holes.AddRange(r.Holes);
    }

    /// <summary>Cắt vùng uốn (strip) của bend theo mặt phẳng miter dời khe g:
    /// biên cắt lấy từ mặt trong/ngoài tại 49 mức dọc bề rộng strip.</summary>
    private void ClipStrip(RegenContext ctx, Bend b, BendPose bp, Vec3 x0, Vec3 n, double g)
    {
        double ba = b.AllowanceMm;
        double len = BendStrip.Length(b);
        // A non-positive or NaN allowance leaves the strip unchanged.
        if (!(ba > ctx.Tol)) return;
        double D(double sx, double sy, double r)
        {
            var (px, py) = bp.MapStrip(sx, sy, ba);
            return Vec3.Dot(bp.PointAt(px, py, r) - x0, n) - g;
        }
        // D is treated as linear in sx; slope is its change per unit sx along the inner surface.
        double slope = D(1, 0, bp.InnerRadius) - D(0, 0, bp.InnerRadius);
        // A plane parallel to the strip's sx direction cannot be cut this way, so the strip is
        // left alone.
        if (Math.Abs(slope) < 1e-9) return;
        var pts = new List<Vec2>();
        // Samples sy at 49 evenly spaced levels from 0 to ba.
        for (int i = 0; i <= 48; i++)
        {
            double sy = ba * i / 48.0;
            double si = -D(0, sy, bp.InnerRadius) / slope;
            double so = -D(0, sy, bp.OuterRadius) / slope;
            // Solves D = 0 on the inner and outer surfaces and keeps the more restrictive root.
            // For example, with slope 2, an inner D of -4 gives 2 and an outer D of -6 gives 3, so
            // the edge is 3; the kept part is sx ≥ 3, where both surfaces are past the plane.
            double edge = slope > 0 ? Math.Max(si, so) : Math.Min(si, so);
            pts.Add(new Vec2(edge, sy));
        }
        // If every edge point lies at or beyond the strip's start (slope > 0) or its end (slope <
        // 0), the whole strip is on the kept side and nothing changes.
        bool trong = slope > 0 ? pts.All(q => q.X <= 1e-9) : pts.All(q => q.X >= len - 1e-9);
        if (trong) return;
        // Closes the edge curve with far points at ±100000 on the kept side to form the cutting
        // polygon.
        var poly = Loop2.Polygon(new List<Vec2>(pts)
        { new Vec2(slope > 0 ? 100000 : -100000, ba), new Vec2(slope > 0 ? 100000 : -100000, 0) }.ToArray()).Oriented(true);
        var res = RegionBoolean.Intersection(BendStrip.Region(b, ctx.Tol).Loops, new[] { poly }, ctx.Tol);
        if (res.IsEmpty) throw Error("SM-E219", "Cắt miter xoá hết vùng uốn " + b.Id + ".");
        // The result is computed in strip coordinates and stored in the frame of PanelA.
        var toA = BendStrip.StripToA(b);
        b.StripRegion = res.Loops.Select(l => l.Transform(toA)).ToList();
    }

    /// <summary>
    /// Throws SM-E219 instead of returning null when the bend is missing.
    /// </summary>
    private Bend Find(RegenContext ctx, string id) =>
        ctx.State.Bends.FirstOrDefault(b => b.Id == id) ??
        throw Error("SM-E219", "Thiếu bend " + id + ".");
}
