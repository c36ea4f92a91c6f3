/*
 * Maps a sheet-metal feature onto its pattern or mirror copy under a rigid transform and reports
 * failure as a message string, with null meaning success. Map dispatches on the copy's feature
 * type. Panel-placed features go through MapPanel, which pushes one representative point through
 * the transform and hit-tests it against every posed panel at mid-thickness. That panel's id, a 2D
 * transform into it and a normal-reversal flag then go to a per-type callback. Edge-placed
 * features go through MapEdge, which picks the nearest free straight edge that is parallel to and
 * overlaps the image of the source edge. Gussets search bend axes directly. All helpers read panel
 * frames from the same pose result.
 */
namespace JaldaTec.SheetMetal.Features;

using System;
using System.Collections.Generic;
using System.Linq;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

/// <summary>
/// Ánh xạ feature sang bản sao pattern/mirror: panel feature đặt trên được
/// tìm theo vị trí ảnh (điểm đại diện của profile gốc đổi dạng rigid rồi
/// hit-test xuống sketch plane panel đích). Feature chưa hỗ trợ trả về lỗi.
/// </summary>
internal static class PatternMapper
{
    /// <summary>
    /// Returns null after writing the mapped fields into copy. Fields a branch does not assign keep
    /// whatever copy already holds.
    /// </summary>
    public static string? Map(RegenContext ctx, PoseSolver.Result pose,
        SmFeature src, SmFeature copy, Rigid3 x)
    {
        // Each case also requires src to have the same type as copy; a mismatch falls through to
        // the default error.
        switch (copy)
        {
            case CutFeature c when src is CutFeature s:
                // The hit-test point is the mean of points sampled from all cut profiles. Profiles
                // are re-oriented after transforming because a mirrored Xform2 reverses loop
                // winding.
                return MapPanel(ctx, pose, s.PanelId, Centroid(s.Profiles), x,
                    (pid, m, flip) =>
                    {
                        c.PanelId = pid;
                        c.Profiles = s.Profiles.Select(l => l.Transform(m).Oriented(true)).ToList();
                    });

            case HoleFeature c when src is HoleFeature s:
                // An empty Centers list yields default(Vec2) as the hit-test point.
                return MapPanel(ctx, pose, s.PanelId, s.Centers.FirstOrDefault(), x,
                    (pid, m, flip) =>
                    {
                        c.PanelId = pid;
                        c.Centers = s.Centers.Select(m.Apply).ToList();
                    });

            case FormToolFeature c when src is FormToolFeature s:
                return MapPanel(ctx, pose, s.PanelId, s.Points.FirstOrDefault(), x,
                    (pid, m, flip) =>
                    {
                        c.PanelId = pid;
                        c.Points = s.Points.Select(m.Apply).ToList();
                        // The angle is carried by transforming its unit direction and reading it
                        // back with Atan2, so the result lies in (-180, 180]. For example, 170°
                        // under a 30° rotation comes back as -160°, not 200°.
                        Vec2 d = m.ApplyVector(new Vec2(
                            Math.Cos(s.AngleDeg * Math.PI / 180), Math.Sin(s.AngleDeg * Math.PI / 180)));
                        c.AngleDeg = Math.Atan2(d.Y, d.X) * 180 / Math.PI;
                        if (m.Mirrored)
                        {
                            // Ảnh phản chiếu: lật profile, pierce và flat line
                            // của dụng cụ quanh trục X cục bộ.
                            var fl = new Xform2(Vec2.Zero, Vec2.UnitX, true);
                            c.Tool.Profile = c.Tool.Profile.Transform(fl).Oriented(true);
                            c.Tool.Pierce = c.Tool.Pierce.Select(l => l.Transform(fl).Oriented(true)).ToList();
                            c.Tool.FlatLines = c.Tool.FlatLines.Select(fl.Apply).ToList();
                        }
                        // When the target panel's normal points against the image normal, the
                        // tool's reverse side toggles.
                        c.Reverse = s.Reverse ^ flip;
                    });

            case VentFeature c when src is VentFeature s:
                // The spar radius is copied unchanged because a rigid transform preserves lengths.
                return MapPanel(ctx, pose, s.PanelId, Centroid(new[] { s.Boundary }), x,
                    (pid, m, flip) =>
                    {
                        c.PanelId = pid;
                        c.Boundary = s.Boundary.Transform(m).Oriented(true);
                        c.Ribs = s.Ribs.Select(m.Apply).ToList();
                        c.Spars = s.Spars.Select(sp => new VentSpar { Center = m.Apply(sp.Center), Radius = sp.Radius }).ToList();
                        c.FillIn = s.FillIn.Select(l => l.Transform(m).Oriented(true)).ToList();
                    });

            case CrossBreakFeature c when src is CrossBreakFeature s:
                {
                    // The source panel is needed only for the outline fallback when Points is
                    // empty, but a failed lookup aborts even when points exist.
                    Panel? p = ctx.State.FindPanel(s.PanelId);
                    if (p == null) return "không tìm thấy panel nguồn";
                    return MapPanel(ctx, pose, s.PanelId,
                        s.Points.Count > 0 ? s.Points[0] : Centroid(new[] { p.Outline }), x,
                        (pid, m, flip) =>
                        {
                            c.PanelId = pid;
                            c.Points = s.Points.Select(m.Apply).ToList();
                            c.Direction = Flip(s.Direction, flip);
                        });
                }

            case BreakCornerFeature c when src is BreakCornerFeature s:
                {
                    Panel? p = ctx.State.FindPanel(s.PanelId);
                    if (p == null) return "không tìm thấy panel nguồn";
                    return MapPanel(ctx, pose, s.PanelId,
                        s.Points.Count > 0 ? s.Points[0] : Centroid(new[] { p.Outline }), x,
                        (pid, m, flip) =>
                        {
                            c.PanelId = pid;
                            c.Points = s.Points.Select(m.Apply).ToList();
                        });
                }

            case SketchedBendFeature c when src is SketchedBendFeature s:
                {
                    // The midpoint of the bend line serves as the hit-test point.
                    Vec2 rep = (s.LineStart + s.LineEnd) / 2;
                    return MapPanel(ctx, pose, s.PanelId, rep, x, (pid, m, flip) =>
                    {
                        c.PanelId = pid;
                        c.LineStart = m.Apply(s.LineStart);
                        c.LineEnd = m.Apply(s.LineEnd);
                        c.FixedPoint = m.Apply(s.FixedPoint);
                        c.Direction = Flip(s.Direction, flip);
                    });
                }

            case JogFeature c when src is JogFeature s:
                {
                    Vec2 rep = (s.LineStart + s.LineEnd) / 2;
                    return MapPanel(ctx, pose, s.PanelId, rep, x, (pid, m, flip) =>
                    {
                        c.PanelId = pid;
                        c.LineStart = m.Apply(s.LineStart);
                        c.LineEnd = m.Apply(s.LineEnd);
                        c.FixedPoint = m.Apply(s.FixedPoint);
                        c.Direction = Flip(s.Direction, flip);
                    });
                }

            // Feature gắn trên cạnh (edge tag): target là cạnh tự do nằm tại
            // ảnh của cạnh gốc qua x; không tìm ra → trả lỗi có nguyên do.
            case EdgeFlangeFeature c when src is EdgeFlangeFeature s:
                {
                    // MapEdge also reports whether the target panel faces opposite to the image,
                    // which flips the bend direction.
                    var mr = MapEdge(ctx, pose, s.EdgeTag, x);
                    if (mr.Tag == null) return mr.Err;
                    c.EdgeTag = mr.Tag;
                    c.Direction = Flip(s.Direction, mr.Flip);
                    // Phản chiếu đảo chiều cạnh: hai offset đổi chỗ, profile lật.
                    if (x.Mirrors)
                    {
                        // Mirroring reverses the edge's running direction, so the start offset
                        // becomes the end offset. For example, offsets 5 and 12 become 12 and 5.
                        c.StartOffset = s.EndOffset;
                        c.EndOffset = s.StartOffset;
                        c.ProfileMirrored = !s.ProfileMirrored;
                    }
                    return null;
                }

            case HemFeature c when src is HemFeature s:
                {
                    var mr = MapEdge(ctx, pose, s.EdgeTag, x);
                    if (mr.Tag == null) return mr.Err;
                    c.EdgeTag = mr.Tag;
                    c.Direction = Flip(s.Direction, mr.Flip);
                    return null;
                }

            case MiterFlangeFeature c when src is MiterFlangeFeature s:
                {
                    var tags = new List<string>();
                    bool flip = false;
                    // Any unmapped edge aborts the whole feature. The flip value kept is the one
                    // from the last edge.
                    foreach (string tag in s.EdgeTags)
                    {
                        var mr = MapEdge(ctx, pose, tag, x);
                        if (mr.Tag == null) return mr.Err;
                        tags.Add(mr.Tag);
                        flip = mr.Flip;
                    }
                    if (x.Mirrors) tags.Reverse();   // thứ tự cạnh đảo theo phản chiếu
                    c.EdgeTags = tags;
                    c.Direction = Flip(s.Direction, flip);
                    // The copy's own segments are flipped in place, so this assumes they still
                    // match the source's orientation.
                    if (flip && c.Segments != null)
                        foreach (MiterSegment seg in c.Segments)
                            seg.Direction = Flip(seg.Direction, true);
                    return null;
                }

            case SweptFlangeFeature c when src is SweptFlangeFeature s:
                {
                    var tags = new List<string>();
                    bool flip = false;
                    foreach (string tag in s.EdgeTags)
                    {
                        var mr = MapEdge(ctx, pose, tag, x);
                        if (mr.Tag == null) return mr.Err;
                        tags.Add(mr.Tag);
                        flip = mr.Flip;
                    }
                    if (x.Mirrors) tags.Reverse();
                    c.EdgeTags = tags;
                    if (flip)
                    {
                        try
                        {
                            // Flipping negates each profile point's Y, so (10, 5) becomes (10,
                            // -5). If parsing fails, the error is returned after EdgeTags has
                            // already been written.
                            c.Profile = SweptFlangeFeature.FormatProfile(
                                SweptFlangeFeature.ParseProfile(s.Profile)
                                    .Select(p => new Vec2(p.X, -p.Y)));
                        }
                        catch (FormatException)
                        {
                            return "tiết diện swept flange không đọc được";
                        }
                    }
                    return null;
                }

            case TabSlotFeature c when src is TabSlotFeature s:
                {
                    var mr = MapEdge(ctx, pose, s.EdgeTag, x);
                    if (mr.Tag == null) return mr.Err;
                    string? slot = null;
                    // The slot panel's hit-test point is its outline centroid. A missing panel
                    // gives an empty loop, whose centroid is Vec2.Zero.
                    string? sErr = MapPanel(ctx, pose, s.SlotPanelId,
                        Centroid(new[] { ctx.State.FindPanel(s.SlotPanelId)?.Outline ?? new Loop2() }), x,
                        (pid, _, _) => { slot = pid; });
                    // The callback runs only on success, so slot stays null exactly when no target
                    // was applied.
                    if (sErr != null || slot == null)
                        return sErr ?? "không tìm thấy mặt slot ảnh";
                    c.EdgeTag = mr.Tag;
                    c.SlotPanelId = slot;
                    if (x.Mirrors)
                    {
                        c.StartOffset = s.EndOffset;
                        c.EndOffset = s.StartOffset;
                    }
                    return null;
                }

            // Gusset gắn bend: vị trí dọc trục bend gốc được đổi theo x, tìm
            // bend target có trục chứa điểm đó (hit-test axis).
            case GussetFeature c when src is GussetFeature s:
                {
                    Bend? sb = ctx.State.Bends.FirstOrDefault(y => y.Id == s.BendId);
                    // Bends are located through the frame of PanelA, since the axis coordinates
                    // are in that panel's plane.
                    if (sb == null || !pose.Frames.TryGetValue(sb.PanelA, out Frame3 sfr))
                        return "không tìm thấy bend nguồn";
                    Vec2 sdir = (sb.AxisAEnd - sb.AxisAStart).Unit();
                    double slen = Vec2.Distance(sb.AxisAStart, sb.AxisAEnd);
                    // With no stored positions, a single gusset sits at the middle of the source
                    // axis.
                    var spos = s.Positions.Count == 0 ? new List<double> { slen / 2 } : s.Positions;
                    Bend? tb = null;
                    var offs = new List<double>();
                    foreach (double off in spos)
                    {
                        // The axis point is taken at local Z = 0, not at the mid-thickness plane
                        // used for panels.
                        Vec3 w = x.Point(sfr.PointAt(sb.AxisAStart + sdir * off, 0));
                        foreach (Bend b in ctx.State.Bends)
                        {
                            if (!pose.Frames.TryGetValue(b.PanelA, out Frame3 fr)) continue;
                            foreach ((Vec2 a, Vec2 e) in new[] { (b.AxisAStart, b.AxisAEnd) })
                            {
                                Vec3 p1 = fr.PointAt(a, 0), p2 = fr.PointAt(e, 0);
                                Vec3 u = (p2 - p1).Unit();
                                // t is the projection of the image point onto the candidate axis.
                                // It must fall within the axis length, with 1e-6 slack at each
                                // end.
                                double t = Vec3.Dot(w - p1, u), len = Vec3.Distance(p1, p2);
                                if (t < -1e-6 || t > len + 1e-6) continue;
                                // The perpendicular distance from the axis must be within 1e-4.
                                if ((p1 + u * t - w).Length > 1e-4) continue;
                                // All positions must land on a single bend. A position that hits
                                // no bend is dropped, so Positions can end up shorter than the
                                // source list.
                                if (tb != null && !ReferenceEquals(tb, b)) return "các vị trí gusset rơi vào nhiều bend";
                                tb = b;
                                offs.Add(t);
                            }
                        }
                    }
                    if (tb == null) return "không có bend tại vị trí ảnh";
                    c.BendId = tb.Id;
                    c.Positions = offs;
                    return null;
                }

            default:
                return $"feature loại {src.TypeName} chưa hỗ trợ pattern/mirror";
        }
    }

    /// <summary>
    /// Swaps Up and Down only when flip is set.
    /// </summary>
    private static BendDirection Flip(BendDirection d, bool flip) =>
        flip ? (d == BendDirection.Up ? BendDirection.Down : BendDirection.Up) : d;

    /// <summary>Trung bình các điểm lấy mẫu của các loop.</summary>
    private static Vec2 Centroid(IEnumerable<Loop2> loops)
    {
        // Each loop contributes eight sampled points. With no points at all, the origin is
        // returned.
        var pts = loops.SelectMany(l => l.Sample(8)).ToList();
        return pts.Count == 0 ? Vec2.Zero : new Vec2(pts.Average(p => p.X), pts.Average(p => p.Y));
    }

    /// <summary>
    /// Tìm panel đích qua ảnh của điểm rep (2D, thuộc panelId) trên sketch
    /// plane của nó; apply nhận (panelId id đích, Xform2 v→l phẳng đích,
    /// flipped = đảo chiều bend/độ sâu).
    /// </summary>
    private static string? MapPanel(RegenContext ctx, PoseSolver.Result pose,
        string panelId, Vec2 rep, Rigid3 x, Action<string, Xform2, bool> apply)
    {
        if (!pose.Frames.TryGetValue(panelId, out Frame3 sf))
            return $"không tìm thấy panel nguồn {panelId}";
        double t = ctx.Thickness;
        // The representative point and the normal are taken on the panel's mid-thickness plane at
        // -t/2.
        Vec3 image = x.Point(sf.PointAt(rep, -t / 2));
        Vec3 imageN = x.Vector(sf.ZAxis);

        Panel? best = null;
        Frame3 bestF = default;
        double bestD = double.MaxValue;
        Vec2 LocalOf(Frame3 fr, Vec3 w)
        {
            Vec3 l = fr.ToLocal(w);
            return new Vec2(l.X, l.Y);
        }
        foreach (Panel p in ctx.State.Panels)
        {
            if (!pose.Frames.TryGetValue(p.Id, out Frame3 f)) continue;
            // Only panels whose normal is parallel to the image normal, in either sense, qualify.
            if (Math.Abs(Math.Abs(Vec3.Dot(f.ZAxis, imageN)) - 1) > 1e-6) continue;
            Vec3 lp = f.ToLocal(image);
            // The image must also lie on that panel's mid-plane to within 1e-4.
            if (Math.Abs(lp.Z + t / 2) > 1e-4) continue;
            var loc = new Vec2(lp.X, lp.Y);
            // Distance is 0 inside the outline once holes are taken into account; otherwise it is
            // the nearest outline distance, capped at 1. Points up to 0.5 outside a panel still
            // match. On ties, the earlier panel wins because the comparison is strict.
            double d = RegionBoolean.Contains(new[] { p.Outline }.Concat(p.Holes), loc) ? 0
                : Math.Min(1, p.Outline.Segments().Min(sg => Dist(sg, loc)));
            if (d < bestD) { bestD = d; best = p; bestF = f; }
        }
        if (best == null || bestD > 0.5)
            return "ảnh không nằm trên mặt nào của chi tiết";
        // Dựng Xform2 từ ảnh của gốc và hai trục đơn vị trong hệ panel đích;
        // tích có hướng âm nghĩa là phép phản chiếu.
        Vec2 o = LocalOf(bestF, x.Point(sf.PointAt(Vec2.Zero, -t / 2)));
        Vec2 u = LocalOf(bestF, x.Point(sf.PointAt(Vec2.UnitX, -t / 2))) - o;
        Vec2 v = LocalOf(bestF, x.Point(sf.PointAt(Vec2.UnitY, -t / 2))) - o;
        bool mirrored = Vec2.Cross(u, v) < 0;
        // The flag is true when the target normal opposes the transformed source normal.
        apply(best.Id, new Xform2(o, u, mirrored), Vec3.Dot(bestF.ZAxis, imageN) < 0);
        return null;
    }

    /// <summary>
    /// Tag cạnh target: tìm outline segment chưa dùng, cùng phương, chồng lấn
    /// với ảnh của cạnh gốc và gần nhất.
    /// </summary>
    private static (string? Tag, bool Flip, string? Err) MapEdge(RegenContext ctx,
        PoseSolver.Result pose, string tag, Rigid3 x)
    {
        (Panel p, int i)? eh = ctx.State.FindEdge(tag);
        if (eh == null) return (null, false, $"không tìm thấy cạnh nguồn {tag}");
        Panel sp = eh.Value.p;
        if (!pose.Frames.TryGetValue(sp.Id, out Frame3 sf))
            return (null, false, "panel nguồn chưa đặt");
        LoopSegment seg = sp.Outline.Segment(eh.Value.i);
        double t = ctx.Thickness;
        // Candidates at least this far away are rejected. For example, an inner radius of 1 and t
        // = 2 give 2·(1+2)+1 = 7.
        double minLen = 2 * (ctx.Part.Settings.DefaultInnerRadius + t) + 1;
        Vec3 w1 = x.Point(sf.PointAt(seg.Start, -t / 2));
        Vec3 w2 = x.Point(sf.PointAt(seg.End, -t / 2));
        Vec3 wz = x.Vector(sf.ZAxis);
        string? best = null;
        bool bestFlip = false;
        double bestDist = minLen;
        foreach (Panel p in ctx.State.Panels)
        {
            if (!pose.Frames.TryGetValue(p.Id, out Frame3 f)) continue;
            if (Math.Abs(Math.Abs(Vec3.Dot(f.ZAxis, wz)) - 1) > 1e-6) continue;
            Vec3 l1 = f.ToLocal(w1), l2 = f.ToLocal(w2);
            if (Math.Abs(l1.Z + t / 2) > 1e-4
                || Math.Abs(l2.Z + t / 2) > 1e-4) continue;
            var q1 = new Vec2(l1.X, l1.Y);
            var q2 = new Vec2(l2.X, l2.Y);
            Vec2 dir = (q2 - q1).Unit();
            foreach (LoopSegment cand in p.Outline.Segments())
            {
                // Arcs, untagged edges, the source edge itself and edges already used are all
                // excluded.
                if (cand.IsArc || string.IsNullOrEmpty(cand.Tag) || cand.Tag == tag
                    || ctx.IsEdgeUsed(cand.Tag)) continue;
                Vec2 cd = (cand.End - cand.Start).Unit();
                // The candidate must be parallel to the image edge, in either direction.
                if (Math.Abs(Math.Abs(Vec2.Dot(cd, dir)) - 1) > 1e-6) continue;
                // d is the perpendicular distance of the image edge's midpoint from the
                // candidate's line.
                double d = Math.Abs(Vec2.Cross(cd, (q1 + q2) / 2 - cand.Start));
                // This is the overlap of the projected image interval with [0, length]. For
                // example, a = -2, b = 5 and length 4 give min(5, 4) - max(-2, 0) = 4.
                double a = Vec2.Dot(q1 - cand.Start, cd), b = Vec2.Dot(q2 - cand.Start, cd);
                double overlap = Math.Min(Math.Max(a, b), cand.Length)
                               - Math.Max(Math.Min(a, b), 0);
                if (overlap <= 1e-6 || d >= bestDist) continue;
                bestDist = d;
                best = cand.Tag;
                // As with panels, the flip comes from the target normal opposing the image normal.
                bestFlip = Vec3.Dot(f.ZAxis, wz) < 0;
            }
        }
        return best != null ? (best, bestFlip, null)
            : (null, false, $"không tìm thấy cạnh tự do tại vị trí ảnh của {tag}");
    }

    private static double Dist(LoopSegment s, Vec2 q)
    {
        Vec2 d = s.End - s.Start;
        // The projection parameter is clamped to the segment. A zero-length segment measures the
        // distance to its start.
        double u = d.LengthSquared <= 0 ? 0
            : Math.Max(0, Math.Min(1, Vec2.Dot(q - s.Start, d) / d.LengthSquared));
        return Vec2.Distance(q, s.Start + d * u);
    }
}
