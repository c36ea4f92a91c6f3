/*
 * Flags places in the folded state where one panel's material reaches into another's, and logs a
 * warning for each offending pair and each offending bend. Check samples each panel's edges and
 * near-edge interior points at three depths. It maps them into every other panel's local frame and
 * measures how far they sit inside that panel's slab and outline. CheckBends does the same with
 * points spread through each bend's curved volume. Both share the WorldBox/Overlap box prefilter
 * and the InsideDistance depth measure, and both ignore points that fall in a target panel's
 * holes.
 */
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Kiểm tra va chạm giữa các panel ở trạng thái đã gập: lấy mẫu mép mỗi panel theo chiều dày
/// rồi kiểm tra mẫu có nằm trong vật liệu của panel khác không (bỏ qua lỗ và các cặp panel nối
/// bằng vùng uốn). Báo WARNING, không ERROR; tác giả quyết định cách sửa.
/// </summary>
internal static class PanelInterference
{
    /// <summary>
    /// Tolerance in model units: slab depths, outline distances and penetrations at or below it are
    /// ignored, and world boxes are padded by it.
    /// </summary>
    public const double Eps = 0.001;
    public static void Check(RegenContext ctx, PoseSolver.Result folded, double t)
    {
        List<Panel> panels = ctx.State.Panels.Where(p => folded.Frames.ContainsKey(p.Id)).ToList();
        // Fewer than three panels with a folded frame are never checked.
        if (panels.Count < 3 || t <= 0) return;
        // Both orders of each bend's panel pair are stored, so the lookup below matches whichever
        // panel comes first.
        HashSet<string> exempt = new(ctx.State.Bends.SelectMany(b => new[] { $"{b.PanelA}|{b.PanelB}", $"{b.PanelB}|{b.PanelA}" }));
        var polys = panels.ToDictionary(p => p.Id, p => p.Outline.Sample(32).ToList());
        var boxes = panels.ToDictionary(p => p.Id, p => WorldBox(p.Outline, folded.Frames[p.Id], t));
        // Sample depths are panel a's top face, mid-plane and bottom face, which matches the slab
        // z in [-t, 0] used for panel b.
        double[] offsets = [0, -t / 2, -t];
        HashSet<string> reported = [];
        foreach (Panel a in panels)
        {
            Frame3 fa = folded.Frames[a.Id];
            List<Vec2> samples = Samples(a.Outline, t / 2, t, polys[a.Id]);
            foreach (Panel b in panels)
            {
                if (b.Id == a.Id || exempt.Contains(b.Id + "|" + a.Id)) continue;
                // The key orders the ids ordinally, so a pair found as (a,b) is not reported again
                // as (b,a).
                string key = string.CompareOrdinal(b.Id, a.Id) < 0 ? b.Id + "|" + a.Id : a.Id + "|" + b.Id;
                if (reported.Contains(key) || !Overlap(boxes[b.Id], boxes[a.Id])) continue;
                Frame3 fb = folded.Frames[b.Id];
                double depth = 0;
                foreach (Vec2 uv in samples)
                    foreach (double off in offsets)
                    {
                        Vec3 lb = fb.ToLocal(fa.PointAt(uv, off));
                        // This is positive only when the point lies strictly between b's faces z=0
                        // and z=-t, and it then equals the distance to the nearer face; e.g. t=1,
                        // z=-0.3 gives min(0.3, 0.7)=0.3.
                        double through = Math.Min(-lb.Z, lb.Z + t);
                        if (through <= Eps) continue;
                        var uvb = new Vec2(lb.X, lb.Y);
                        double inside = InsideDistance(polys[b.Id], uvb);
                        if (inside <= Eps) continue;
                        if (b.Holes.Any(h => h.Contains(uvb, Eps))) continue; // window, not material
                        // Penetration is the smaller of the depth into the slab and the distance
                        // in from b's outline edge, maximised over all samples and offsets.
                        depth = Math.Max(depth, Math.Min(through, inside));
                    }
                if (depth <= Eps) continue;
                reported.Add(key);
                // The warning is attributed to the creator of whichever panel appears later in the
                // panel list.
                Panel holder = panels.IndexOf(b) > panels.IndexOf(a) ? b : a, other = ReferenceEquals(holder, b) ? a : b;
                ctx.Log(MessageLevel.Warning, "SM-W123", holder.CreatedBy,
                    $"Panel {holder.Id} xuyên vào panel {other.Id} khi gập (sâu {BendMathFacade.Format(depth)} mm) — sửa chiều dài/góc hoặc chừa khe hở.");
            }
        }
    }
    /// <summary>
    /// Kiểm tra vùng uốn đã gập có xuyên vào panel khác không (trừ hai panel nó nối và uốn kiểu Hem).
    /// </summary>
    public static void CheckBends(RegenContext ctx, PoseSolver.Result folded, double t)
    {
        List<Panel> panels = ctx.State.Panels.Where(p => folded.Frames.ContainsKey(p.Id)).ToList();
        if (panels.Count < 3 || t <= 0) return;
        var polys = panels.ToDictionary(p => p.Id, p => p.Outline.Sample(32).ToList());
        var boxes = panels.ToDictionary(p => p.Id, p => WorldBox(p.Outline, folded.Frames[p.Id], t));

        // Sample a bend ribbon on its actual curved surface, at quarter depths through the thickness.
        foreach (BendPose bp in folded.Bends)
        {
            // Ribbons that are unfolded, have no angle, or are no longer than half a thickness are
            // skipped, because the axial range below trims t/4 from each end.
            if (bp.Unfolded || bp.AngleRad <= 1e-9 || bp.Length <= t / 2) continue;
            Bend? bd = ctx.State.Bends.FirstOrDefault(x => x.Id == bp.BendId);
            if (bd is null || bd.Kind == BendKind.Hem) continue;
            // There is one angular step per 10 degrees with a minimum of 2, so a 90° bend gets 9
            // steps; axial steps are roughly one per thickness, clamped to 2..40.
            int nAngle = Math.Max(2, (int)Math.Ceiling(bp.AngleRad / (Math.PI / 18)));
            int nAxial = Math.Max(2, Math.Min(40, (int)Math.Ceiling((bp.Length - t / 2) / Math.Max(t, 1e-6))));
            List<Vec3> pts = new();
            for (int i = 0; i <= nAxial; i++)
            {
                // Axial positions run from t/4 to Length - t/4, which keeps samples a quarter
                // thickness in from each end of the ribbon.
                double axial = t / 4 + (bp.Length - t / 2) * i / nAxial;
                for (int j = 0; j <= nAngle; j++)
                    foreach (double frac in new[] { .25, .5, .75 })
                        pts.Add(bp.PointAt(axial, bp.AngleRad * j / nAngle,
                            bp.InnerRadius + frac * (bp.OuterRadius - bp.InnerRadius)));
            }
            // This box around the bend samples is unpadded and is tested against the padded panel
            // boxes.
            Vec3 lo = new(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Min(q => q.Z));
            Vec3 hi = new(pts.Max(q => q.X), pts.Max(q => q.Y), pts.Max(q => q.Z));
            foreach (Panel p in panels)
            {
                // The two panels this bend joins are never tested against it.
                if (p.Id == bd.PanelA || p.Id == bd.PanelB || !Overlap(boxes[p.Id], (lo, hi))) continue;
                Frame3 f = folded.Frames[p.Id];
                double depth = 0;
                foreach (Vec3 w in pts)
                {
                    Vec3 q = f.ToLocal(w);
                    double through = Math.Min(-q.Z, q.Z + t);
                    if (through <= Eps) continue;
                    var uv = new Vec2(q.X, q.Y);
                    double d = InsideDistance(polys[p.Id], uv);
                    if (d <= Eps || p.Holes.Any(h => h.Contains(uv, Eps))) continue;
                    depth = Math.Max(depth, Math.Min(through, d));
                }
                if (depth <= Eps) continue;
                ctx.Log(MessageLevel.Warning, "SM-W124", bd.CreatedBy,
                    $"Vùng uốn {bd.Id} xuyên vào panel {p.Id} khi gập (sâu {BendMathFacade.Format(depth)} mm) — đổi bán kính / chiều dài hoặc thêm relief.");
                // Only the first penetrated panel in list order is reported for each bend.
                break;
            }
        }
    }
    /// <summary>
    /// Transforms the eight corners of the outline's local bounding rectangle, at depths 0 and -t,
    /// into world space and pads the result by Eps; it serves only as a cheap rejection before
    /// point sampling.
    /// </summary>
    private static (Vec3 Min, Vec3 Max) WorldBox(Loop2 outline, Frame3 f, double t)
    {
        var (a, b) = outline.BoundingBox();
        double minx = double.MaxValue, miny = double.MaxValue, minz = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue, maxz = double.MinValue;
        foreach (double u in new[] { a.X, b.X })
            foreach (double v in new[] { a.Y, b.Y })
                foreach (double off in new[] { 0, -t })
                {
                    Vec3 p = f.PointAt(u, v, off);
                    minx = Math.Min(minx, p.X); miny = Math.Min(miny, p.Y); minz = Math.Min(minz, p.Z);
                    maxx = Math.Max(maxx, p.X); maxy = Math.Max(maxy, p.Y); maxz = Math.Max(maxz, p.Z);
                }
        return (new(minx - Eps, miny - Eps, minz - Eps), new(maxx + Eps, maxy + Eps, maxz + Eps));
    }
    private static bool Overlap((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b)
        => a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;
    private static List<Vec2> Samples(Loop2 loop, double step, double t, List<Vec2> poly)
    {
        List<Vec2> pts = [];
        // The sign makes n2 the inward normal: for a positive-area loop, the left perpendicular of
        // the travel direction points inside.
        double sign = loop.SignedArea() >= 0 ? 1 : -1;
        foreach (LoopSegment seg in loop.Segments())
        {
            // Arcs get 8 steps per quarter turn with a minimum of 2; lines get one step per
            // `step`, which Check passes as t/2.
            int n = seg.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(seg.SweepAngle) / (Math.PI / 2) * 8)) : Math.Max(1, (int)Math.Ceiling(seg.Length / Math.Max(step, 1e-6)));
            for (int i = 0; i <= n; i++)
            {
                double u = i / (double)n;
                Vec2 p = seg.PointAt(u);
                pts.Add(p);
                // The tangent is a finite difference in the segment parameter, made one-sided at
                // the ends by the clamps; a vanishing tangent skips the interior offsets for that
                // point.
                Vec2 tan = seg.PointAt(Math.Min(1, u + .0001)) - seg.PointAt(Math.Max(0, u - .0001));
                if (tan.Length < 1e-12) continue;
                tan /= tan.Length;
                Vec2 n2 = new Vec2(-tan.Y, tan.X) * sign;
                foreach (double d in new[] { .25, .5, .75 })
                {
                    Vec2 q = p + n2 * (d * t);
                    // Interior points at a quarter, half and three-quarter thickness in from the
                    // edge are kept only if they land inside the sampled outline, so narrow strips
                    // or concave spots drop them.
                    if (InsideDistance(poly, q) > Eps) pts.Add(q);
                }
            }
        }
        return pts;
    }
    private static double SegmentDistance(Vec2 p, Vec2 a, Vec2 b)
    {
        Vec2 ab = b - a;
        double len2 = ab.LengthSquared;
        // The projection is clamped to the segment, and a zero-length segment falls back to the
        // distance from a.
        double q = len2 > 0 ? Math.Max(0, Math.Min(1, Vec2.Dot(p - a, ab) / len2)) : 0;
        return Vec2.Distance(p, a + ab * q);
    }
    /// <summary>
    /// An even-odd ray cast toward +X decides whether the point is inside, while the loop tracks
    /// the distance to the nearest edge. It returns that distance when inside and 0 otherwise, so
    /// points on or outside the boundary never count.
    /// </summary>
    private static double InsideDistance(List<Vec2> poly, Vec2 p)
    {
        bool inside = false;
        double d = double.MaxValue;
        // j trails i and starts at the last vertex, so the closing edge from the last vertex back
        // to the first is included.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Vec2 pi = poly[i], pj = poly[j];
            d = Math.Min(d, SegmentDistance(p, pi, pj));
            if ((pi.Y > p.Y) != (pj.Y > p.Y) && p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X) inside = !inside;
        }
        return inside ? d : 0;
    }
}
