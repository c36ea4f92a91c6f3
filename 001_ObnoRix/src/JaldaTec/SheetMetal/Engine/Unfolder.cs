/*
 * Unfolds a sheet-metal part into a flat pattern by breadth-first search from a fixed panel across
 * its bends. Each bend reached places the neighbouring panel in flat coordinates, offset from the
 * shared axis by the bend allowance. When not in layout mode, it also collects the material strip
 * for each bend. After the walk, `Core` checks strip overlaps, transforms panel geometry and
 * forms, and unions panels with strips into the outline. It then reports self-overlap and open
 * edges, adds gussets, applies treatments and fits a bounding box. `Build` and `Layout` share
 * `Core`; `Layout` returns right after placement and bend ordering.
 */
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Trải flat pattern. Panel cấp ngoài nối nhau qua bend line; quay
/// quanh cạnh chung cho tới khi mọi panel có vị trí phẳng. Vùng uốn ăn ngược
/// vào panel theo BA (allowance đã trừ) và được cộng lại là một dải vật liệu.
///
/// Bend chưa có allowance, chu trình không khớp và panel không nối tới panel
/// cố định đều được báo lỗi.
///
/// Sau trải: kiểm chồng dải uốn, gusset, treatments, bounding box.
/// Layout bỏ qua giai đoạn dải thật.
/// </summary>
public static class Unfolder
{
    public static FlatPattern Build(PbgState state, string fixedPanelId, FlatPatternSettings settings,
                                    List<RegenMessage> messages, double tol = 1e-6)
        => Core(state, fixedPanelId, settings, messages, tol, layoutOnly: false);

    /// <summary>Panel layout: chỉ outline phẳng hoá + thứ tự bend, không
    /// dựng dải vật liệu/kiểm chồng/bounding box/notes. Dùng cho panel vẽ phẳng và
    /// để Rebend/Rip làm việc trên trải phẳng tiết diện thật, không offset.</summary>
    public static FlatPattern Layout(PbgState state, string fixedPanelId,
                                     List<RegenMessage> messages, double tol = 1e-6)
        => Core(state, fixedPanelId, new FlatPatternSettings(), messages, tol, layoutOnly: true);

    private static FlatPattern Core(PbgState state, string fixedPanelId, FlatPatternSettings settings,
                                    List<RegenMessage> messages, double tol, bool layoutOnly)
    {
        // An unknown fixed panel yields an empty pattern with no message.
        var flat = new FlatPattern { NoteFormat = settings.BendNoteFormat, NotePrecision = settings.NotePrecision };
        if (state.FindPanel(fixedPanelId) is null) return flat;

        // The fixed panel defines the flat frame; every other panel's transform is derived from it
        // through a chain of bends.
        flat.PanelToFlat[fixedPanelId] = Xform2.Identity;

        var queue = new Queue<string>();
        queue.Enqueue(fixedPanelId);
        var usedBend = new HashSet<string>();
        var strips = new List<Loop2>();
        var stripIds = new List<string>();
        var stripHoles = new List<Loop2>();
        var order = 0;

        // Maps each panel id to its bends so the walk can find neighbours. A bend whose two sides
        // are the same panel is listed only once under it.
        var adjacency = new Dictionary<string, List<Bend>>(StringComparer.Ordinal);
        foreach (var b in state.Bends)
        {
            foreach (var pid in b.PanelA == b.PanelB ? new[] { b.PanelA } : new[] { b.PanelA, b.PanelB })
            {
                if (!adjacency.TryGetValue(pid, out var list)) adjacency[pid] = list = new List<Bend>();
                list.Add(b);
            }
        }

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!adjacency.TryGetValue(current, out var bends)) continue;
            foreach (var bend in bends)
            {
                // A bend is marked used before its allowance is checked, so a bend with no
                // allowance is reported once and is not retried from the other side. If it is the
                // only link, the panel behind it stays unplaced and is reported later as SM-E301.
                if (usedBend.Contains(bend.Id)) continue;
                usedBend.Add(bend.Id);

                var allowance = bend.AllowanceMm;
                if (double.IsNaN(allowance))
                {
                    messages.Add(new RegenMessage(MessageLevel.Error, "SM-E150", bend.CreatedBy,
                        $"Bend {bend.Id} chưa tính được bend allowance — không trải phẳng qua được."));
                    continue;
                }

                // The view orients the bend from the current panel: the known axis is in the
                // current panel's coordinates and the other axis is in the neighbour's.
                var view = BendView.From(bend, current);
                var toFlat = flat.PanelToFlat[current];
                var s0 = toFlat.Apply(view.AxisKnownStart);
                var s1 = toFlat.Apply(view.AxisKnownEnd);
                var uAxis = (s1 - s0).Unit();
                var uOut = uAxis.PerpRight();
                // The neighbour's axis start sits one allowance away from the known axis, on the
                // right-hand side of the axis direction.
                var center0 = s0 + uOut * allowance;
                // Khớp hình học 2D: trục bend của phía kia phải chồng center0.
                var otherDir = (view.AxisOtherEnd - view.AxisOtherStart).Unit();
                // Under this basis the neighbour's axis direction maps exactly onto uAxis:
                // linear·dx + normal·dy = uAxis·(dx²+dy²). The translation then puts
                // AxisOtherStart on center0.
                var linear = uAxis * otherDir.X + uOut * otherDir.Y;
                var normal = uAxis * otherDir.Y - uOut * otherDir.X;
                var target = new Xform2(
                    center0 - linear * view.AxisOtherStart.X - normal * view.AxisOtherStart.Y,
                    linear);

                if (flat.PanelToFlat.TryGetValue(view.Other, out var existing))
                {
                    // Only the image of the origin is compared, with a fixed 1e-4 tolerance. A
                    // closing bend is never given a strip or a bend line, whether or not it
                    // matches.
                    if (!existing.Apply(Vec2.Zero).EpsilonEquals(target.Apply(Vec2.Zero), 1e-4))
                    {
                        messages.Add(new RegenMessage(MessageLevel.Error, "SM-E310", bend.CreatedBy,
                            $"Đồ thị bend có chu trình không trải được qua {bend.Id} — cần Rip."));
                    }
                    continue;
                }

                flat.PanelToFlat[view.Other] = target;
                queue.Enqueue(view.Other);

                var axisLen = Vec2.Distance(s0, s1);
                // The neighbour's axis endpoints are moved back across the allowance and projected
                // onto the known axis. The shared span is the overlap with [0, axisLen]. Example:
                // axisLen 100, proj0 −10, proj1 80 gives from 0 and to 80.
                var proj0 = Vec2.Dot(target.Apply(view.AxisOtherStart) - uOut * allowance - s0, uAxis);
                var proj1 = Vec2.Dot(target.Apply(view.AxisOtherEnd) - uOut * allowance - s0, uAxis);
                var from = Math.Max(0d, Math.Min(proj0, proj1));
                var to = Math.Min(axisLen, Math.Max(proj0, proj1));
                // Axes that do not overlap by more than tol get no order number and no bend line.
                if (to - from <= tol) continue;

                var ta = s0 + uAxis * from;
                var tb = s0 + uAxis * to;

                if (layoutOnly)
                {
                    // Panel layout: vẽ phẳng, không dựng dải — chỉ đánh thứ tự bend.
                    order++;
                    bend.Order = order;
                    continue;
                }

                // A zero or near-zero allowance still gets a bend line but no strip.
                if (allowance > tol)
                {
                    // The strip is placed through panel A's transform, not the current panel's.
                    // Both sides are already placed at this point.
                    var stripToFlat = BendStrip.StripToFlat(bend, flat.PanelToFlat[bend.PanelA]);
                    var region = BendStrip.Region(bend, tol);
                    foreach (var loop in region.Outer)
                    {
                        // stripIds stays parallel to strips, so one bend can own several outer
                        // loops.
                        strips.Add(loop.Transform(stripToFlat).Oriented(true));
                        stripIds.Add(bend.Id);
                    }
                    foreach (var hole in region.Holes)
                        stripHoles.Add(hole.Transform(stripToFlat).Oriented(false));
                }

                order++;
                bend.Order = order;
                // Tangent line A lies on the known axis span. Tangent line B is offset by the full
                // allowance and the centre line by half of it. A bend without a result gets NaN
                // deduction and an empty rule id.
                flat.BendLines.Add(new FlatBendLine
                {
                    BendId = bend.Id,
                    TangentAStart = ta, TangentAEnd = tb,
                    TangentBStart = ta + uOut * allowance, TangentBEnd = tb + uOut * allowance,
                    CenterStart = ta + uOut * (allowance / 2), CenterEnd = tb + uOut * (allowance / 2),
                    Direction = bend.Direction, AngleDeg = bend.AngleDeg, InnerRadius = bend.InnerRadius,
                    AllowanceMm = allowance, DeductionMm = bend.Result?.DeductionMm ?? double.NaN,
                    RuleId = bend.Result?.RuleId ?? "", Order = order,
                    Note = BendNote.Format(settings.BendNoteFormat, bend.Direction, bend.AngleDeg,
                                           bend.InnerRadius, order, allowance, settings.NotePrecision),
                });
            }
        }

        // Layout mode skips strips, overlap checks, outline union, gussets, treatments and the
        // bounding box.
        if (layoutOnly) return flat;   // Panel layout: xong khi đã trải đủ mọi panel

        CheckStripOverlaps(strips, stripIds, messages, tol);

        var panelLoops = new List<Loop2>();
        foreach (var panel in state.Panels)
        {
            // Panels the walk never reached add no geometry to the pattern.
            if (!flat.PanelToFlat.TryGetValue(panel.Id, out var panelFlat))
            {
                messages.Add(new RegenMessage(MessageLevel.Error, "SM-E301", panel.CreatedBy,
                    $"Panel {panel.Id} không nối tới panel cố định."));
                continue;
            }
            panelLoops.Add(panel.Outline.Transform(panelFlat));
            foreach (var h in panel.Holes) flat.Holes.Add(h.Transform(panelFlat).Oriented(false));
            foreach (var m in panel.Marks) flat.Marks.Add(m.Transform(panelFlat));
            foreach (var cb in panel.CrossBreaks)
                flat.CrossBreaks.Add(new FlatCrossBreak
                {
                    A0 = panelFlat.Apply(cb.A0), A1 = panelFlat.Apply(cb.A1),
                    B0 = panelFlat.Apply(cb.B0), B1 = panelFlat.Apply(cb.B1),
                    Direction = cb.Direction, AngleDeg = cb.AngleDeg, Radius = cb.Radius,
                    Note = BendNote.Format(settings.BendNoteFormat, cb.Direction, cb.AngleDeg, cb.Radius, 0, 0, settings.NotePrecision),
                });
            foreach (var form in panel.Forms)
            {
                if (form.Visibility == FormFlatVisibility.Off) continue;
                var world = panelFlat.Compose(form.ToPanel);
                // The image of the unit x vector minus the image of the origin gives the form's
                // rotation. atan2 turns it into degrees.
                var x = world.Apply(new Vec2(1, 0)) - world.Apply(Vec2.Zero);
                var f = new FlatForm
                {
                    FeatureId = form.FeatureId, ToolName = form.Tool.Name, PunchId = form.Tool.PunchId,
                    Insert = world.Apply(Vec2.Zero), AngleDeg = Math.Atan2(x.Y, x.X) * 180.0 / Math.PI,
                    Reverse = form.Reverse, Visibility = form.Visibility,
                    Outline = form.Tool.Profile.Transform(world),
                };
                // Hidden → UNSEEN line theo footprint profile.flatLines.
                if (form.Visibility == FormFlatVisibility.Unseen)
                    f.Lines.AddRange(form.Tool.FlatLines.Select(world.Apply));
                flat.Forms.Add(f);
            }
        }

        var panelCount = panelLoops.Count;
        var parts = new List<Loop2>(panelLoops);
        parts.AddRange(strips);
        // Strip holes bypass the union and go straight into the pattern's holes.
        flat.Holes.AddRange(stripHoles);
        var union = PlanarUnion.Union(parts, tol);

        // Mảnh chồng lấn = tổng diện tích - diện tích hình hợp.
        var inputArea = panelLoops.Take(panelCount).Sum(l => l.Area)
                        + (strips.Count == 0 ? 0 : NetArea(PlanarUnion.Union(strips, tol)));
        var outArea = Area(union);
        var overlap = inputArea - outArea;
        // The threshold is the larger of 0.01 mm² and a relative part. Example: an input of
        // 1,000,000 mm² tolerates 1 mm², while 5,000 mm² tolerates 0.01 mm².
        if (overlap > Math.Max(0.01, 1e-6 * inputArea))
            messages.Add(new RegenMessage(MessageLevel.Warning, "SM-W321", "",
                $"Flat pattern tự chồng {BendMathFacade.Format(overlap)} mm² — các phần chi tiết đè lên nhau khi trải, không cắt phôi được."));

        flat.Outer.AddRange(union.Outer.Select(l => LoopTools.Merge(l, tol)));
        flat.Holes.AddRange(union.Holes.Select(l => LoopTools.Merge(l, tol)));

        if (union.DanglingSegments > 0)
            messages.Add(new RegenMessage(MessageLevel.Error, "SM-E320", "",
                $"Biên flat pattern không khép ({union.DanglingSegments} cạnh hở)."));
        // More than one outer loop after the union means disconnected pieces.
        if (flat.Outer.Count > 1)
            messages.Add(new RegenMessage(MessageLevel.Warning, "SM-W320", "",
                $"Flat pattern gồm {flat.Outer.Count} mảnh rời hoặc chồng lấn."));

        foreach (var bend in state.Bends.Where(x => x.Gussets.Count > 0 && flat.PanelToFlat.ContainsKey(x.PanelA)))
        {
            var toFlat = flat.PanelToFlat[bend.PanelA];
            // Gusset geometry is built in panel A's local coordinates, across the bend from axis
            // A, and then mapped by panel A's transform.
            var u = (bend.AxisAEnd - bend.AxisAStart).Unit();
            var hidden = BendMathFacade.InsideSetback(bend.AngleDeg, bend.InnerRadius);
            var allowance = bend.AllowanceMm;
            foreach (var g in bend.Gussets.Where(g => g.ShowInFlat))
            {
                var c = bend.AxisAStart + u * g.Position;
                var o = u.PerpRight();
                var half = u * (g.Width / 2);
                // Each leg is shortened by the inside setback. Example: LegA 10 and setback 2 put
                // pA 8 mm back from the axis, and pB lies allowance + LegB − 2 across it.
                var pA = c - o * (g.LegA - hidden);
                var pB = c + o * (allowance + g.LegB - hidden);
                var ring = (g.Rounded ? Obround(pA, pB, g.Width) : Loop2.Polygon(pA - half, pA + half, pB + half, pB - half))
                               .Oriented(true).Transform(toFlat);
                flat.Forms.Add(new FlatForm
                {
                    FeatureId = g.FeatureId, ToolName = "Gusset", PunchId = "GUSSET",
                    Insert = toFlat.Apply(c + o * (allowance / 2)), Outline = ring,
                });
            }
        }

        // Treatments sau trải.
        FlatTreatments.Apply(flat, settings, messages, tol);

        // Bounding box trên outline sau treatments.
        Vec2? grain = settings.GrainX == 0 && settings.GrainY == 0 ? null : new Vec2(settings.GrainX, settings.GrainY);
        // The fit uses samples of the outer loops after treatments. A zero grain vector means no
        // grain direction is passed.
        flat.BoundingBox = MinAreaRect.Compute(flat.Outer.SelectMany(l => l.Sample()), grain);

        return flat;

        // Net area here is outer loop areas minus hole areas.
        static double Area(PlanarUnion.Output o) => o.Outer.Sum(l => l.Area) - o.Holes.Sum(l => l.Area);
    }

    /// <summary>Hinh obround (ho stadium) giua hai diem, chieu rong <paramref name="width"/>.
    /// Dung cho gusset vien tron 2 dau.</summary>
    internal static Loop2 Obround(Vec2 pa, Vec2 pb, double width)
    {
        // The length from pa to pb includes both caps, so the straight sides are shortened by half
        // the width at each end. The distance should be at least the width.
        var d = (pb - pa).Unit();
        var half = d.PerpLeft() * (width / 2);
        var hs = pa + d * (width / 2);
        var he = pb - d * (width / 2);
        // The sides run hs−half→he−half and he+half→hs+half. The two vertices given 1 start the
        // edges that cross the width at each end, forming the caps.
        return new Loop2(new[]
        {
            new LoopVertex(hs - half, 0),
            new LoopVertex(he - half, 1),
            new LoopVertex(he + half, 0),
            new LoopVertex(hs + half, 1),
        });
    }

    /// <summary>
    /// Kiểm chồng chéo dải vật liệu: vùng uốn của hai bend chung góc đè lên nhau
    /// thì vật lý không gập được. Cùng bend (hai panel giáp cạnh) thì không tính.
    /// Báo cảnh báo để thêm Corner Relief.
    /// </summary>
    private static void CheckStripOverlaps(List<Loop2> strips, List<string> ids,
                                           List<RegenMessage> messages, double tol)
    {
        for (var i = 0; i < strips.Count; i++)
            for (var j = i + 1; j < strips.Count; j++)
            {
                // Loops that come from the same bend are never compared with each other.
                if (ids[i] == ids[j]) continue;
                var a = strips[i];
                var b = strips[j];
                bool overlap;
                // Dải tứ giác không có cung: dùng SAT; còn lại giao vùng có diện tích dương.
                if (a.Count == 4 && b.Count == 4 &&
                    a.Vertices.All(v => !v.IsArcStart) && b.Vertices.All(v => !v.IsArcStart))
                    overlap = ConvexOverlap(a, b, tol);
                else
                    overlap = RegionBoolean.Intersection(new[] { a }, new[] { b }, tol).Area > 1e-6;
                if (overlap)
                    messages.Add(new RegenMessage(MessageLevel.Warning, "SM-W330", "",
                        $"Vùng uốn {ids[i]} và {ids[j]} chồng nhau ở góc — cần Corner Relief."));
            }
    }

    /// <summary>SAT cho hình convex: tách trục khi có một trục ngăn chồng chéo diện tích.</summary>
    internal static bool ConvexOverlap(Loop2 p, Loop2 q, double tol)
    {
        // Every edge normal of both polygons is tried as a separating axis. The test is valid only
        // for convex loops.
        foreach (var loop in new[] { p, q })
            for (var k = 0; k < loop.Count; k++)
            {
                var edge = loop.Vertices[(k + 1) % loop.Count].Point - loop.Vertices[k].Point;
                var n = edge.PerpLeft().Unit();
                double minP = p.Vertices.Min(v => Vec2.Dot(v.Point, n)), maxP = p.Vertices.Max(v => Vec2.Dot(v.Point, n));
                double minQ = q.Vertices.Min(v => Vec2.Dot(v.Point, n)), maxQ = q.Vertices.Max(v => Vec2.Dot(v.Point, n));
                // Touching within tol counts as separated. Example: with tol 1e-6, P on [0, 5] and
                // Q on [5.0000005, 8] do not overlap.
                if (maxP <= minQ + tol || maxQ <= minP + tol) return false;
            }
        return true;
    }

    /// <summary>
    /// Used for the strip union in the overlap estimate; it subtracts the hole areas from the outer
    /// areas, like the local Area in Core.
    /// </summary>
    internal static double NetArea(PlanarUnion.Output o) => o.Outer.Sum(l => l.Area) - o.Holes.Sum(l => l.Area);
}
