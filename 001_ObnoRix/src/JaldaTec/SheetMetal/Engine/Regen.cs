/*
 * Runs a full sheet-metal regeneration. It applies the part's features in order, recording a
 * status for each one. It then resolves bend allowances and checks them against the gauge table.
 * If a root panel was set, it solves the folded pose, builds gussets and weld beads, unfolds the
 * flat pattern, runs DFM checks and computes the cut list. Every step reports through the shared
 * RegenContext, whose State holds the bends, panels and messages that later steps read.
 */
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Diagnostics;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;
using ToolCore.SheetMetal;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Vòng regen đầy đủ: features chạy thật; &ge;1 panel &rarr; gập on-demand
/// (PoseSolver) + trải phẳng + flat props + DFM + cut list.
/// </summary>
public static class Regen
{
    /// <summary>Gauge bookkeeping: formulas → bán kính lẻ; bề dày lệch gauge → warning.</summary>
    internal static void CheckGauge(RegenContext ctx)
    {
        SmSettings s = ctx.Part.Settings;
        // Nothing is checked unless both a gauge table and a gauge name are set.
        if (s.Gauge == null || string.IsNullOrEmpty(s.GaugeName)) return;
        GaugeEntry? entry = s.Gauge.Find(s.GaugeName!);
        if (entry == null)
        {
            ctx.Log(MessageLevel.Warning, "SM-W024", "", $"Không còn gauge '{s.GaugeName}' trong bảng {s.Gauge.Name}.");
            return;
        }
        // The thickness comparison uses a fixed absolute tolerance of 1e-6, not ctx.Tol.
        if (Math.Abs(entry.Thickness - s.Thickness) > 1e-6)
            ctx.Log(MessageLevel.Warning, "SM-W024", "", $"Bề dày {BendMathFacade.Format(s.Thickness)} khác gauge {entry.Name} ({BendMathFacade.Format(entry.Thickness)} mm).");
        // A gauge entry with no listed radii skips the radius check entirely.
        if (entry.Radii.Count == 0) return;
        // Hems are excluded. Any other bend whose inner radius is not within
        // GaugeTable.RadiusTolerance of some listed radius gets SM-W020. For example, radius 1.5
        // against radii 1 and 2 warns unless that tolerance reaches 0.5.
        foreach (Bend b in ctx.State.Bends.Where(b => b.Kind != BendKind.Hem))
            if (!entry.Radii.Any(r => Math.Abs(r - b.InnerRadius) <= GaugeTable.RadiusTolerance))
                ctx.Log(MessageLevel.Warning, "SM-W020", b.CreatedBy, $"Bán kính {BendMathFacade.Format(b.InnerRadius)} của {b.Id} không có trong gauge {entry.Name} ({string.Join("; ", entry.Radii.Select(BendMathFacade.Format))}).");
    }

    public static RegenResult Run(SmPart part, ManufacturingProfileDocument profile,
        int? rollbackBefore = null, double tol = 1e-6, CancellationToken cancel = default, Action<int, int>? progress = null)
    {
        if (part == null) throw new ArgumentNullException(nameof(part));
        // The perf scope closes whether RunCore returns normally or throws, including on
        // cancellation.
        using (Perf.Scope("regen.total")) return RunCore(part, profile, rollbackBefore, tol, cancel, progress);
    }

    private static RegenResult RunCore(SmPart part, ManufacturingProfileDocument profile,
        int? rollbackBefore, double tol, CancellationToken cancel, Action<int, int>? progress)
    {
        // An explicit argument overrides the model's rollback index; the model value is used only
        // when the argument is null.
        rollbackBefore ??= part.RollbackBefore; // tham số thắng model
        var ctx = new RegenContext(part, profile, tol);
        ProfileStamp.Check(ctx, profile); // UnfoldRules fingerprint
        // The result is created before any checks, so the early returns below still hand back a
        // result with the logged messages.
        var result = new RegenResult(ctx.State);
        // Written as a negated comparison so that a NaN thickness is also rejected. In that case
        // no feature runs.
        if (!(part.Settings.Thickness > 0))
        {
            ctx.Log(MessageLevel.Error, "SM-E110", "", "Bề dày phải > 0."); return result;
        }

        using (Perf.Scope("regen.features"))
        for (int i = 0; i < part.Features.Count; i++)
        {
            // Progress is reported before each feature, so the last call is (Count-1, Count). No
            // call with Count itself is made.
            progress?.Invoke(i, part.Features.Count);
            cancel.ThrowIfCancellationRequested();
            SmFeature f = part.Features[i];
            // Features at or after the rollback index are skipped. For example, rollbackBefore = 2
            // with five features runs only features 0 and 1.
            if (rollbackBefore != null && i >= rollbackBefore) { result.FeatureStatus[f.Id] = FeatureStatus.RolledBack; continue; }
            if (f.Suppressed) { result.FeatureStatus[f.Id] = FeatureStatus.Suppressed; continue; }
            // Remembers the message count so that only messages logged by this feature are
            // inspected below.
            int mark = ctx.State.Messages.Count;
            using (Perf.Enabled ? Perf.Scope("feature." + f.TypeName) : default)
            try { f.Apply(ctx); result.FeatureStatus[f.Id] = FeatureStatus.Ok; }
            catch (SmFeatureException ex) { ctx.Log(MessageLevel.Error, ex.Code, f.Id, ex.Message); result.FeatureStatus[f.Id] = FeatureStatus.Error; }
            // A feature that ran without throwing but logged a warning is downgraded from Ok to
            // Warning. A logged error without an exception leaves it Ok.
            if (result.FeatureStatus[f.Id] == FeatureStatus.Ok && ctx.State.Messages.Skip(mark).Any(m => m.Level == MessageLevel.Warning))
                result.FeatureStatus[f.Id] = FeatureStatus.Warning;
        }

        cancel.ThrowIfCancellationRequested();
        using (Perf.Scope("regen.bends"))
        { ComputeBends(ctx); CheckGauge(ctx); }
        result.RootPanelId = ctx.RootPanelId;
        result.RootFrame = ctx.RootFrame;
        // Without a root panel, folding, unfolding, DFM and the cut list are all skipped.
        if (string.IsNullOrEmpty(ctx.RootPanelId)) return result;

        cancel.ThrowIfCancellationRequested();
        using (Perf.Scope("regen.pose"))
        {
            // With no bends held unfolded for preview, the pose is solved fully and interference
            // is checked. Interference checks are skipped during a preview.
            if (ctx.UnfoldedBends.Count == 0)
            {
                result.Folded = PoseSolver.Solve(ctx.State, ctx.RootPanelId, ctx.RootFrame, part.Settings.Thickness, null, tol);
                PanelInterference.Check(ctx, result.Folded, part.Settings.Thickness);
                PanelInterference.CheckBends(ctx, result.Folded, part.Settings.Thickness);
            }
            else
            {
                // Bends in UnfoldedBends are left flat by the solver during preview.
                result.Folded = PoseSolver.Solve(ctx.State, ctx.RootPanelId, ctx.RootFrame, part.Settings.Thickness, ctx.UnfoldedBends, tol);
                result.UnfoldedBends.AddRange(ctx.UnfoldedBends);
                // Reset solve chỉ cho panel cố định (root / goal còn sống / neo trải-rời): remap mọi pose về.
                // Neo bind trên topology valid (head còn trong part) thì trả đúng frame bind-live đã khớp khi mở.
                string fixedPanel = ctx.UnfoldFixedPanelId;
                // The remap happens only when a fixed panel is set, differs from the root, and
                // appears in both the preview solve and a second solve with nothing unfolded. The
                // folded frames are then mapped so that panel keeps its reset pose.
                if (!string.IsNullOrEmpty(fixedPanel) && fixedPanel != ctx.RootPanelId &&
                    result.Folded.Frames.TryGetValue(fixedPanel, out var bindFrame) &&
                    PoseSolver.Solve(ctx.State, ctx.RootPanelId, ctx.RootFrame, part.Settings.Thickness, null, tol).Frames.TryGetValue(fixedPanel, out var resetFrame))
                    PoseSolver.Remap(result.Folded, bindFrame, resetFrame);
            }

            // Gussets and weld beads are built from the final folded pose, so this runs after any
            // remap.
            result.Gussets.AddRange(GussetFeature.Solids(ctx.State, result.Folded, part.Settings.Thickness));
            foreach (var spec in ctx.State.WeldBeads)
            {
                var bead = WeldGeometry.Compute(ctx.State, result.Folded, spec, part.Settings.Thickness);
                if (bead != null) result.WeldBeads.Add(bead);
                else ctx.Log(MessageLevel.Warning, "SM-W264", spec.FeatureId,
                    $"Không dựng được đường hàn {spec.Id} (hai flange song song hoặc không chung đoạn).");
            }
        }
        cancel.ThrowIfCancellationRequested();
        // The flat pattern keeps its chosen fixed panel only if that panel still exists; otherwise
        // the root panel is used.
        string fixedPanelId = !string.IsNullOrEmpty(part.FlatPattern.FixedPanelId) && ctx.State.FindPanel(part.FlatPattern.FixedPanelId) != null ? part.FlatPattern.FixedPanelId : ctx.RootPanelId;
        using (Perf.Scope("regen.unfold"))
            result.Flat = global::JaldaTec.SheetMetal.Engine.Unfolder.Build(ctx.State, fixedPanelId, part.FlatPattern, ctx.State.Messages, tol);
        // W311 — vòng uốn list dead-end khi gập (không flange-only): renvabex nhận việc gập không khép.
        if (result.Folded != null)
            foreach (string bendId in result.Folded.Unreached.Distinct())
            {
                var bend = ctx.State.Bends.FirstOrDefault(x => x.Id == bendId);
                if (bend != null && !ctx.State.Messages.Any(m => m.Code == "SM-E310" && m.FeatureId == bend.CreatedBy))
                    ctx.Log(MessageLevel.Warning, "SM-W311", bend.CreatedBy, $"Vòng uốn qua {bendId} không khép khi gập — hình 3D hở hoặc chồng tại đó.");
            }
        using (Perf.Scope("regen.dfm"))
            DfmCheck.Run(ctx);
        using (Perf.Scope("regen.cutlist"))
            result.CutList = CutListProps.Compute(part, ctx.State, result.Flat, profile);
        return result;
    }

    /// <summary>BendAllowance đầy đủ chỉ cho bend đang bị regen engine consume.</summary>
    internal static void ComputeBends(RegenContext ctx)
    {
        SmSettings s = ctx.Part.Settings;
        foreach (Bend b in ctx.State.Bends)
        {
            // Bends that already carry a result are left unchanged.
            if (b.Result != null) continue; // Double-Bend đã gắn
            // A per-bend allowance override takes precedence over the part setting.
            BendAllowanceSpec spec = b.AllowanceOverride ?? s.Allowance;
            // Hems, and bends sharper than the maximum resolvable angle, use the hem allowance
            // formula instead of the general resolver.
            if (b.Kind == BendKind.Hem || b.AngleDeg > BendMathFacade.MaxResolvableBendAngleDeg)
            {
                bool quick = spec.Quick == QuickAllowanceType.KFactor;
                // A hem rule is looked up only for LookupYr. KFactor uses its QuickValue, and any
                // other mode falls back to K = 0.5. For example, LookupYr with no matching row
                // gives K = 0.5, rule "hem-geometric" and warning SM-W023.
                UnfoldRuleRow? hemRow = quick || spec.Quick != QuickAllowanceType.LookupYr
                    ? null : BendMathFacade.FindHemRule(ctx.Profile, spec.MaterialId, s.Thickness, b.InnerRadius); // gấp vào
                double kh = quick ? spec.QuickValue : hemRow?.KFactor ?? 0.5;
                b.Result = BendResult.Geometric(BendMathFacade.HemAllowance(b.AngleDeg, b.InnerRadius, s.Thickness, kh), kh,
                    hemRow?.Id ?? "hem-geometric", !quick && hemRow == null ? new List<string> { "SM-W023" } : new List<string>());
            }
            else b.Result = BendMathFacade.Resolve(ctx.Profile, spec, b.AngleDeg, b.InnerRadius, s.Thickness); // per-bend override
            // An unresolved allowance is logged as an error, but the loop still resolves the
            // remaining bends.
            if (!b.Result.Known) ctx.Log(MessageLevel.Error, "SM-E150", b.CreatedBy, $"Bend {b.Id}: {b.Result.Reason}");
            // Codes starting with "SM-I" are logged as Info; all other codes are logged as
            // Warning.
            foreach (string w in b.Result.Warnings)
                ctx.Log(w.StartsWith("SM-I", StringComparison.Ordinal) ? MessageLevel.Info : MessageLevel.Warning, w, b.CreatedBy,
                    $"Bend {b.Id} ({spec.MaterialId} t={BendMathFacade.Format(s.Thickness)} r={BendMathFacade.Format(b.InnerRadius)} α={BendMathFacade.Format(b.AngleDeg)}°) dùng luật '{b.Result.RuleId}'" + (b.Result.Rejected.Count > 0 ? "; đã bỏ qua: " + string.Join(" · ", b.Result.Rejected.Select(r => $"{r.RuleId}: {r.Reason}")) : ""));
        }
    }
}
