/*
 * Turns a regenerated sheet-metal part into a punch listing and manufacturability warnings.
 * PunchTable lists a flat pattern's form placements relative to an origin. DfmCheck.Run first
 * groups the state's bends by the panels they join. For each panel it checks forms against bend
 * axes and free edges, a lone non-hem bend against the minimum flange, parallel bend pairs against
 * the close-bend gap, and holes against bends. A last pass checks each bend's inside radius
 * against the shop minimum and the crack floor; findings only go to the context log as coded
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

public static class PunchTable
{
    public static List<PunchRow> Rows(FlatPattern flat, Vec2? origin = null)
    {
        // With no origin given, it is the smallest X and smallest Y over the outer loops sampled
        // with Sample(8), so an insert inside that bounding box gets non-negative coordinates; an
        // empty outline falls back to zero.
        Vec2 o = origin ?? (flat.Outer.Count == 0 ? Vec2.Zero
            : new Vec2(flat.Outer.SelectMany(l => l.Sample(8)).Min(p => p.X),
                       flat.Outer.SelectMany(l => l.Sample(8)).Min(p => p.Y)));
        // The angle is wrapped into [0, 360): -90 gives (-90 + 360) % 360 = 270, and 450 gives 90.
        // Sorting by punch id, then Y, then X makes the row order independent of the order of
        // Forms.
        return flat.Forms.Select(f => new PunchRow
        {
            PunchId = f.PunchId,
            ToolName = f.ToolName,
            X = f.Insert.X - o.X,
            Y = f.Insert.Y - o.Y,
            AngleDeg = ((f.AngleDeg % 360) + 360) % 360,
        })
        .OrderBy(r => r.PunchId).ThenBy(r => r.Y).ThenBy(r => r.X).ToList();
    }
}

/// <summary>Design-for-manufacturability warnings: min flange = 0.77·V, straight between parallel
/// bends ≥ V/2, hole→bend ≥ 2t + r, form→bend ≥ 3t + r, form→edge ≥ 3t, the shop's smallest inside
/// radius, and the crack-prone inside-radius floor.</summary>
public static class DfmCheck
{
    /// <summary>
    /// Length tolerance for points on a line, projections just past an axis end, and distances
    /// treated as zero.
    /// </summary>
    private const double SpanTol = 1e-6;

    public static void Run(RegenContext ctx)
    {
        if (ctx == null)
            return;
        var part = ctx.Part;
        SmSettings s = part.Settings;
        double t = s.Thickness;
        // Written as !(t > 0) so a NaN thickness is rejected too; then nothing is checked.
        if (!(t > 0))
            return;
        PbgState state = ctx.State;

        // Each bend is listed under both panels it joins; Add skips empty panel ids and repeats,
        // so a bend whose two panel ids match is listed once.
        var bendsByPanel = new Dictionary<string, List<Bend>>(StringComparer.Ordinal);
        foreach (Bend b in state.Bends)
        {
            Add(bendsByPanel, b.PanelA, b);
            Add(bendsByPanel, b.PanelB, b);
        }

        foreach (Panel p in state.Panels)
        {
            // Forms runs for every panel, bent or not, because the form-to-edge check needs no
            // bend.
            var bends = bendsByPanel.TryGetValue(p.Id, out var v) ? v : new List<Bend>();
            Forms(ctx, p, bends, t);

            // The flange, close-bend and hole checks all need at least one bend on this panel.
            if (!bendsByPanel.TryGetValue(p.Id, out var pb))
                continue;
            List<Vec2> poly = Sample(p.Outline);
            // Fewer than three sampled points cannot enclose an area, so no depth or centre is
            // taken.
            if (poly.Count < 3)
                continue;
            Vec2 centre = Mean(poly);

            // Only a panel held by exactly one non-hem bend is checked as a flange.
            if (pb.Count == 1 && pb[0].Kind != BendKind.Hem)
            {
                Bend bend = pb[0];
                if (Axis(bend, p.Id, out Vec2 a0, out Vec2 a1))
                {
                    double a = Depth(poly, centre, a0, a1);
                    double ang = Math.Min(bend.AngleDeg, 90.0);
                    // Outside flange length is the depth plus (r + t)·tan(angle/2), with the angle
                    // capped at 90°; e.g. depth 10, r 1, t 2 at 90° gives 10 + 3·tan 45° = 13.
                    double A = a + (Radius(bend) + t) * Math.Tan((ang * Math.PI) / 360.0);
                    double V = DfmRules.DieV(t, Spec(bend, s).DieVMm);
                    // With no declared die and t = 2, DieV picks ratio 6, target 12, die V12, so
                    // min = 0.77·12 = 9.24 and a 13 mm flange passes.
                    double min = DfmRules.MinFlange(V);
                    if (A < min - 1e-9)
                        ctx.Log(MessageLevel.Warning, "SM-W401", p.CreatedBy,
                            "Cánh " + p.Id + " (bend " + bend.Id + "): ngoài " + F(A)
                            + " mm < cánh ngắn nhất " + F(min) + " mm (0.77·V, cối V" + F(V) + ") — tấm tụt vào lòng cối, không chấn được.");
                }
            }

            List<Bend> real = pb.Where(b => b.Kind != BendKind.Hem).ToList();
            for (int i = 0; i < real.Count; i++)
                for (int j = i + 1; j < real.Count; j++)
                {
                    if (!Axis(real[i], p.Id, out Vec2 a0, out Vec2 a1)
                        || !Axis(real[j], p.Id, out Vec2 b0, out Vec2 b1))
                        continue;
                    Vec2 ua = (a1 - a0).Unit();
                    Vec2 ub = (b1 - b0).Unit();
                    // The pair is skipped unless the axes are within 1° of parallel; opposite
                    // directions also pass, since the cross product is near zero either way.
                    if (Math.Abs(Vec2.Cross(ua, ub)) > Math.Sin(Math.PI / 180.0))
                        continue;
                    // [s0, s1] is b's span projected onto a's direction; pairs whose spans do not
                    // overlap within SpanTol are skipped.
                    double s0 = Math.Min(Vec2.Dot(b0 - a0, ua), Vec2.Dot(b1 - a0, ua));
                    double s1 = Math.Max(Vec2.Dot(b0 - a0, ua), Vec2.Dot(b1 - a0, ua));
                    double len = Vec2.Distance(a0, a1);
                    if (s1 < -SpanTol || s0 > len + SpanTol)
                        continue;
                    double dist = Math.Abs(Vec2.Dot(b0 - a0, ua.PerpLeft()));
                    // Zero perpendicular distance means both axes lie on one line, which is not a
                    // straight between two bends.
                    if (dist < SpanTol)
                        continue;
                    // The larger declared die of the two is used; if neither is positive, DieV
                    // falls back to the standard pick, e.g. t = 2 gives V12 and need = 0.5·12 = 6.
                    double V = DfmRules.DieV(t, Math.Max(Spec(real[i], s).DieVMm, Spec(real[j], s).DieVMm));
                    double need = DfmRules.CloseBendsFactor * V;
                    if (dist < need - 1e-9)
                        ctx.Log(MessageLevel.Warning, "SM-W402", p.CreatedBy,
                            "Panel " + p.Id + ": phần thẳng giữa bend " + real[i].Id + " và " + real[j].Id
                            + " = " + F(dist) + " mm < V/2 = " + F(need) + " mm (cối V" + F(V)
                            + ") — cánh vừa gập chạm dao/cối ở lần chấn sau.");
                }

            foreach (Loop2 h in p.Holes)
            {
                List<Vec2> hp = Sample(h);
                if (hp.Count == 0)
                    continue;
                // Hems are included here, unlike the flange and close-bend checks.
                foreach (Bend b in bendsByPanel[p.Id])
                    if (Axis(b, p.Id, out Vec2 a0, out Vec2 a1))
                    {
                        double need = DfmRules.HoleToBendMin(t, Radius(b));
                        // The nearest sampled hole point to the axis segment is used; with t = 2
                        // and r = 1 the limit is 2·2 + 1 = 5.
                        double got = hp.Min(q => DistanceToSegment(q, a0, a1));
                        if (got < need - 1e-9)
                            ctx.Log(MessageLevel.Warning, "SM-W403", p.CreatedBy,
                                "Lỗ trên " + p.Id + " cách bend " + b.Id + " " + F(got)
                                + " mm < 2·t + r = " + F(need) + " mm — lỗ bị kéo méo khi gập.");
                    }
            }
        }

        foreach (Bend b in state.Bends)
        {
            // Hems and bends without a known result are skipped.
            if (b.Kind == BendKind.Hem || b.Result == null || !b.Result.Known)
                continue;
            BendAllowanceSpec spec = Spec(b, s);
            // A bend with no quick allowance type and a non-generic rule id gets neither radius
            // check.
            if (spec.Quick == QuickAllowanceType.None && !IsGeneric(b.Result.RuleId))
                continue;
            double? shopMin = ShopMinRadius(ctx.Profile, spec.MaterialId, t);
            // The shop minimum applies only when no quick allowance type is set.
            if (spec.Quick == QuickAllowanceType.None && shopMin is double mr && Radius(b) < mr - 1e-9)
                ctx.Log(MessageLevel.Warning, "SM-W407", b.CreatedBy,
                    "Bend " + b.Id + ": r = " + F(Radius(b)) + " mm < bán kính nhỏ nhất " + F(mr)
                    + " mm của luật gập xưởng cho " + spec.MaterialId + " t" + F(t)
                    + " — xưởng không có dao cho bán kính này (đang dùng luật chung).");
            bool crackProne = DfmRules.IsCrackProne(spec.MaterialId) || DfmRules.IsCrackProne(s.MaterialName);
            // With t = 2, stainless or aluminium needs r ≥ 2, other materials r ≥ 1.
            double floor = crackProne ? 1.0 : 0.5;
            if (Radius(b) < floor * t - 1e-9)
                ctx.Log(MessageLevel.Warning, "SM-W404", b.CreatedBy,
                    "Bend " + b.Id + ": r = " + F(Radius(b)) + " mm < " + (crackProne ? "t" : "0.5·t") + " = " + F(floor * t)
                    + " mm" + (crackProne ? " (inox/nhôm)" : "") + " — nguy cơ nứt thớ ngoài.");
        }
    }

    /// <summary>
    /// Checks each form footprint against every usable bend axis and against the panel's free
    /// edges.
    /// </summary>
    private static void Forms(RegenContext ctx, Panel p, List<Bend> bends, double t)
    {
        if (p.Forms.Count == 0)
            return;

        var axes = new List<(Vec2 A, Vec2 B, Bend Bend)>();
        foreach (Bend b in bends)
            if (Axis(b, p.Id, out Vec2 a0, out Vec2 a1))
                axes.Add((a0, a1, b));

        var edges = new List<(Vec2 A, Vec2 B)>();
        foreach (LoopSegment seg in p.Outline.Segments())
        {
            // A straight segment with both ends on a bend axis line is a bend line, not a free
            // edge, so it is left out; arcs become 8 chords.
            if (!seg.IsArc && axes.Any(a => DistanceToLine(seg.Start, a.A, a.B) < SpanTol && DistanceToLine(seg.End, a.A, a.B) < SpanTol))
                continue;
            if (!seg.IsArc)
            {
                edges.Add((seg.Start, seg.End));
                continue;
            }
            const int N = 8;
            for (int i = 0; i < N; i++)
                edges.Add((seg.PointAt(i / (double)N), seg.PointAt((i + 1) / (double)N)));
        }

        foreach (FormPlacement fp in p.Forms)
        {
            List<Vec2> fpoly = Sample(fp.Footprint);
            if (fpoly.Count == 0)
                continue;

            foreach (var (a0, a1, b) in axes)
            {
                double d = fpoly.Min(q => DistanceToSegment(q, a0, a1));
                double need = DfmRules.FormToBendMin(t, Radius(b));
                // A distance at or below SpanTol, a footprint touching or crossing the axis, is
                // not reported.
                if (d > SpanTol && d < need - 1e-9)
                    ctx.Log(MessageLevel.Warning, "SM-W405", fp.FeatureId,
                        "Form tool " + fp.Tool.Name + " trên " + p.Id + " cách bend " + b.Id + " " + F(d)
                        + " mm < 3·t + r = " + F(need) + " mm — hình dập kéo méo vùng uốn.");
            }

            if (edges.Count > 0)
            {
                // The shortest distance from any footprint point to any free-edge piece.
                double d = fpoly.Min(q => edges.Min(e => DistanceToSegment(q, e.A, e.B)));
                double need = DfmRules.FormToEdgeMin(t);
                if (d > SpanTol && d < need - 1e-9)
                    ctx.Log(MessageLevel.Warning, "SM-W406", fp.FeatureId,
                        "Form tool " + fp.Tool.Name + " trên " + p.Id + " cách mép tấm " + F(d)
                        + " mm < 3·t = " + F(need) + " mm — mép bị kéo vào / rách khi dập.");
            }
        }
    }

    /// <summary>The shop's smallest inside radius for this material at this gauge. A material the
    /// rule profile doesn't cover returns null.</summary>
    private static double? ShopMinRadius(ToolCore.SheetMetal.ManufacturingProfileDocument profile, string materialId, double t)
    {
        // A rule matches when enabled, for the same material ignoring case, with a positive radius
        // and t inside its bounds, where a non-positive bound means no bound; the smallest
        // matching radius wins, e.g. 2 and 1.5 give 1.5.
        if (profile?.BendRules == null || string.IsNullOrWhiteSpace(materialId))
            return null;
        double best = double.MaxValue;
        foreach (var r in profile.BendRules)
            if (r != null && r.Enabled
                && string.Equals(r.MaterialId, materialId, StringComparison.OrdinalIgnoreCase)
                && r.MinimumInsideRadiusMm > 0
                && !(r.MinimumThicknessMm > 0 && t < r.MinimumThicknessMm - 1e-9)
                && !(r.MaximumThicknessMm > 0 && t > r.MaximumThicknessMm + 1e-9))
                best = Math.Min(best, r.MinimumInsideRadiusMm);
        return best < double.MaxValue ? best : null;
    }

    private static double DistanceToLine(Vec2 q, Vec2 a, Vec2 b)
    {
        Vec2 ab = b - a;
        double len = ab.Length;
        // A degenerate line falls back to the distance to a.
        return !(len > 1e-12) ? Vec2.Distance(q, a) : Math.Abs(Vec2.Cross(ab, q - a)) / len;
    }

    /// <summary>
    /// Prefix match ignoring case; an empty rule id also counts as generic.
    /// </summary>
    private static bool IsGeneric(string ruleId) =>
        ruleId.StartsWith("din6935", StringComparison.OrdinalIgnoreCase)
        || ruleId.StartsWith("kfactor-fallback", StringComparison.OrdinalIgnoreCase)
        || ruleId.Length == 0;

    /// <summary>
    /// The bend's own allowance spec wins over the part setting.
    /// </summary>
    private static JaldaTec.Kernel.Bending.BendAllowanceSpec Spec(Bend b, SmSettings s) =>
        b.AllowanceOverride ?? s.Allowance;

    /// <summary>
    /// Geometric radius is preferred over the inner radius, and negatives are clamped to 0.
    /// </summary>
    private static double Radius(Bend b) => Math.Max(0.0, b.GeometricRadius ?? b.InnerRadius);

    private static void Add(Dictionary<string, List<Bend>> map, string panelId, Bend b)
    {
        if (string.IsNullOrEmpty(panelId))
            return;
        if (!map.TryGetValue(panelId, out var list))
            map[panelId] = list = new List<Bend>();
        if (!list.Contains(b))
            list.Add(b);
    }

    /// <summary>
    /// Picks the axis copy on the given panel's side; returns false for a bend not on that panel or
    /// an axis under 1e-9 long.
    /// </summary>
    private static bool Axis(Bend b, string panelId, out Vec2 a0, out Vec2 a1)
    {
        if (b.PanelA == panelId)
        {
            a0 = b.AxisAStart;
            a1 = b.AxisAEnd;
        }
        else if (b.PanelB == panelId)
        {
            a0 = b.AxisBStart;
            a1 = b.AxisBEnd;
        }
        else
        {
            a0 = a1 = Vec2.Zero;
            return false;
        }
        return Vec2.Distance(a0, a1) > 1e-9;
    }

    private static double Depth(List<Vec2> outline, Vec2 centre, Vec2 a0, Vec2 a1)
    {
        Vec2 u = (a1 - a0).Unit();
        Vec2 n = u.PerpLeft();
        // The side holding the centre sets the sign, so depth is measured into the panel and only
        // from points whose projection falls within the axis span; the result is never below 0.
        double side = Vec2.Dot(centre - a0, n) >= 0 ? 1.0 : -1.0;
        double len = Vec2.Distance(a0, a1);
        double depth = 0;
        foreach (Vec2 p in outline)
        {
            double s = Vec2.Dot(p - a0, u);
            if (s < -SpanTol || s > len + SpanTol)
                continue;
            depth = Math.Max(depth, side * Vec2.Dot(p - a0, n));
        }
        return depth;
    }

    private static double DistanceToSegment(Vec2 q, Vec2 a, Vec2 b)
    {
        Vec2 ab = b - a;
        double l2 = ab.LengthSquared;
        // The projection parameter is clamped to [0, 1]; a zero-length segment gives the distance
        // to a.
        double t = l2 > 0 ? Math.Max(0, Math.Min(1, Vec2.Dot(q - a, ab) / l2)) : 0;
        return Vec2.Distance(q, a + ab * t);
    }

    /// <summary>
    /// Adds each segment's start, plus 7 inner points per arc; end points are not added separately.
    /// </summary>
    private static List<Vec2> Sample(Loop2 loop)
    {
        var pts = new List<Vec2>();
        if (loop == null)
            return pts;
        foreach (LoopSegment seg in loop.Segments())
        {
            pts.Add(seg.Start);
            if (!seg.IsArc)
                continue;
            const int N = 8;
            for (int i = 1; i < N; i++)
                pts.Add(seg.PointAt(i / (double)N));
        }
        return pts;
    }

    private static Vec2 Mean(List<Vec2> pts)
    {
        double x = 0, y = 0;
        foreach (Vec2 p in pts)
        {
            x += p.X;
            y += p.Y;
        }
        // Callers pass at least three points, so the count is never zero here.
        return new Vec2(x / pts.Count, y / pts.Count);
    }

    /// <summary>
    /// Number formatting for warning text.
    /// </summary>
    private static string F(double v) => JaldaTec.Kernel.Bending.BendMathFacade.Format(v);
}
