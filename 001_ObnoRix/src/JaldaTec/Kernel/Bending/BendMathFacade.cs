using System;
using System.Collections.Generic;
using System.Linq;
using ToolCore.SheetMetal;

namespace JaldaTec.Kernel.Bending
{
    /// <summary>
    /// Facade toán học cho Setback / Re-Flatten. Cầu giữa profile KERNEL và UI: mọi
    /// phép tính đi qua ToolCore.SheetMetal.BendMath + UnfoldRuleResolver (không nhân bản
    /// toán).
    /// </summary>
    public static class BendMathFacade
    {
        public const double MaxResolvableBendAngleDeg = 179.999;
        public const string WarnSharpFallback = "SM-W021";      // r=0 dùng K
        public const string WarnSoltavanWithRadius = "SM-W022";     // SOLTAVAN nhưng r ≠ 0
        public const string InfoRuleFallthrough = "SM-I030";    // luật ưu tiên cao bị loại
        public const string WarnNoShopRule = "SM-W025";         // chỉ có fallback chung
        public const string WarnNegativeAllowance = "SM-W026";  // allowance âm (cực nhọn+mỏng)
        public const string InfoNegativeAllowanceClamped = "SM-I031"; // âm do sai số float → clamp
        /// <summary>Ngưỡng coi allowance âm là lỗi thay vì sai số float: vượt ngưỡng này
        /// → cảnh báo; dưới → chỉ thông tin. Cả hai trường hợp đều clamp về 0.</summary>
        public const double NegativeAllowanceNoiseMm = 0.05;

        /// <summary>Tiền tố id của luật hem: FindHemRule chỉ chọn luật có id bắt đầu
        /// bằng tiền tố này.</summary>
        public const string HemRulePrefix = "hem-";

        /// <summary>Dung sai so sánh biên luật (bề dày, bán kính).</summary>
        private const double RangeTol = 1e-9;

        /// <summary>Góc mở: β = 180° − α.</summary>
        public static double Beta(double alphaDeg)
        {
            return 180.0 - alphaDeg;
        }

        /// <summary>Setback ngoài: jump = tan(α/2) × (r + t).</summary>
        public static double OutsideSetback(double alphaDeg, double insideRadius, double thickness)
        {
            // Dividing by 360 instead of 180 halves the angle in the same step, so this is
            // tan(α/2); for α=90°, r=1, t=2 the jump is 1 × 3 = 3 mm.
            return Math.Tan(alphaDeg * Math.PI / 360.0) * (insideRadius + thickness);
        }

        /// <summary>Setback trong: jump = tan(α/2) × r.</summary>
        public static double InsideSetback(double alphaDeg, double insideRadius)
        {
            // Goes to 0 when r = 0, so a sharp bend has no inside setback.
            return Math.Tan(alphaDeg * Math.PI / 360.0) * insideRadius;
        }

        /// <summary>Allowance hiệu dụng (+ cộng / − trừ) một nhịp uốn.</summary>
        public static double EffectiveAllowance(BendDeduction d, double alphaDeg, double insideRadius, double thickness)
        {
            if (!d.Known)
            {
                return double.NaN;
            }
            switch (d.Datum)
            {
                case LegDatum.ApexIntersection:
                    // For the apex datum the allowance is twice the outside setback less the
                    // deduction; α=90°, r=1, t=2, deduction 4 gives 2×3 − 4 = 2 mm.
                    return (2.0 * OutsideSetback(alphaDeg, insideRadius, thickness)) - d.DeductionMm;
                case LegDatum.DinAcute:
                    // The DIN acute datum uses 2(r + t) without any angle term, so the result
                    // depends on α only through the deduction.
                    return (2.0 * (insideRadius + thickness)) - d.DeductionMm;
                default:
                    // An unrecognised datum yields NaN, which Build does not clamp, so the result
                    // is reported as not known.
                    return double.NaN;
            }
        }

        /// <summary>Allowance hem: θ × (r + K × t).</summary>
        public static double HemAllowance(double alphaDeg, double insideRadius, double thickness, double kFactor)
        {
            // θ is in radians here; a 180° hem with r=0, K=0.5, t=1 gives π × 0.5 ≈ 1.571 mm.
            return (alphaDeg * Math.PI / 180.0) * (insideRadius + (kFactor * thickness));
        }

        /// <summary>Chế độ tra nhanh: giá trị nhập tay đi qua đúng kênh K/BA/BD.</summary>
        public static BendDeduction Quick(QuickAllowanceType type, double value, double alphaDeg,
            double insideRadius, double thickness)
        {
            // The shop kernel takes the opening angle β, not the bend angle, so every quick
            // channel receives β.
            double beta = Beta(alphaDeg);
            switch (type)
            {
                case QuickAllowanceType.KFactor:
                    return BendMath.FromKFactor(thickness, insideRadius, beta, value);
                case QuickAllowanceType.BendAllowance:
                    return BendMath.FromAllowance(thickness, insideRadius, beta, value, UnfoldMethod.Formula);
                case QuickAllowanceType.BendDeduction:
                    return BendMath.FromDeduction(thickness, insideRadius, beta, value, UnfoldMethod.Formula);
                default:
                    return BendDeduction.Unknown(UnfoldMethod.Unknown, "Chưa chọn chế độ nhanh.");
            }
        }

        /// <summary>Chuỗi quyết định một nhịp uốn: Quick → giá trị nhập tay; luật chỉ định
        /// hoặc luật V-groove còn lại → áp thẳng; còn lại → UnfoldRuleResolver.</summary>
        public static BendResult Resolve(ManufacturingProfileDocument profile, BendAllowanceSpec spec,
            double alphaDeg, double insideRadius, double thickness)
        {
            if (spec == null)
            {
                throw new ArgumentNullException(nameof(spec));
            }
            var warnings = new List<string>();
            var rejected = new List<RejectedRule>();
            // The negated comparison also rejects NaN, and the upper limit stops tan(α/2) from
            // blowing up near 180°; hems go through HemAllowance instead.
            if (!(alphaDeg > 0.0) || alphaDeg > MaxResolvableBendAngleDeg)
            {
                return Fail(UnfoldMethod.Unknown,
                    "Góc uốn " + alphaDeg.ToString("0.###") + "° ngoài miền (0, " + MaxResolvableBendAngleDeg.ToString()
                        + "]; hem dùng HemAllowance.", rejected, warnings);
            }
            // Quick mode runs before the profile check, so it works even when no shop profile is
            // loaded.
            if (spec.Quick != QuickAllowanceType.Unknown)
            {
                return Build(Quick(spec.Quick, spec.QuickValue, alphaDeg, insideRadius, thickness),
                    alphaDeg, insideRadius, thickness, "quick-" + spec.Quick, rejected, warnings);
            }
            if (profile == null)
            {
                return Fail(UnfoldMethod.Unknown, "Chưa nạp profile xưởng.", rejected, warnings);
            }
            var query = new UnfoldQuery(spec.MaterialId, thickness, insideRadius,
                Beta(alphaDeg), spec.DieVMm);
            var overrideId = spec.RuleIdOverride;
            // A groove rule is looked up only when no rule is named explicitly; an explicit
            // RuleIdOverride always takes precedence.
            if (string.IsNullOrWhiteSpace(overrideId) && spec.GrooveRemainMm > 0.0)
            {
                overrideId = FindGrooveRule(profile, spec.GrooveRemainMm, spec.BackGroove, thickness) ?? "";
            }
            // After the lookup, an empty id together with a groove request means no groove rule
            // matched. This fails instead of falling through to the general resolver.
            if (string.IsNullOrWhiteSpace(overrideId) && spec.GrooveRemainMm > 0.0)
            {
                return Fail(UnfoldMethod.Unknown, "Không có luật V-groove còn lại " + spec.GrooveRemainMm.ToString("0.###")
                    + " mm cho bề dày " + thickness.ToString("0.###") + " mm.", rejected, warnings);
            }
            UnfoldResolution resolution;
            if (!string.IsNullOrWhiteSpace(overrideId))
            {
                var rule = profile.UnfoldRules.FirstOrDefault(r => r != null
                    && string.Equals(r.Id, overrideId, StringComparison.OrdinalIgnoreCase));
                if (rule == null)
                {
                    return Fail(UnfoldMethod.Unknown, "Luật '" + overrideId + "' không có trong profile.", rejected, warnings);
                }
                // Coverage is checked against the rule's own material, so a named rule is accepted
                // regardless of spec.MaterialId.
                if (!rule.Covers(rule.MaterialId, thickness, insideRadius, query.OpeningAngleDeg))
                {
                    return Fail(rule.ResolvedMethod, "Luật '" + overrideId + "' không phủ t="
                        + thickness.ToString("0.###") + ", r=" + insideRadius.ToString("0.###") + ", α=" + alphaDeg.ToString("0.##") + "°.", rejected, warnings);
                }
                var deduction = UnfoldRuleResolver.Apply(profile, rule, query);
                AddRuleWarnings(rule, insideRadius, warnings);
                return Build(deduction, alphaDeg, insideRadius, thickness, rule.Id, rejected, warnings);
            }
            resolution = UnfoldRuleResolver.Resolve(profile, query);
            rejected.AddRange(resolution.Rejected);
            if (resolution.Rejected.Count > 0)
            {
                // Any rule rejected ahead of the chosen one adds one info code, no matter how many
                // were rejected.
                warnings.Add(InfoRuleFallthrough);
            }
            if (resolution.Rule != null)
            {
                AddRuleWarnings(resolution.Rule, insideRadius, warnings);
            }
            // The sharp-fallback and generic-fallback warnings exclude each other, so at most one
            // of them is added.
            if (insideRadius <= 0.0 && resolution.Rule != null
                && resolution.Rule.ResolvedMethod == UnfoldMethod.KFactor)
            {
                warnings.Add(WarnSharpFallback);
            }
            else if (resolution.Rule != null && IsGenericFallback(resolution.Rule))
            {
                warnings.Add(WarnNoShopRule);
            }
            return Build(resolution.Deduction, alphaDeg, insideRadius, thickness,
                resolution.Rule?.Id ?? "", rejected, warnings);
        }

        /// <summary>Luật hem cho vật liệu, bề dày và bán kính cho trước (ưu tiên nhỏ nhất,
        /// rồi theo id).</summary>
        public static UnfoldRuleRow FindHemRule(ManufacturingProfileDocument profile, string materialId,
            double thickness, double insideRadius)
        {
            if (profile?.UnfoldRules == null)
            {
                return null;
            }
            // Rows with an empty material match every material. Ties on priority are broken by
            // ordinal id, which keeps the pick deterministic.
            return profile.UnfoldRules
                .Where(r => r != null && r.Enabled
                    && r.Id.StartsWith(HemRulePrefix, StringComparison.OrdinalIgnoreCase)
                    && r.ResolvedMethod == UnfoldMethod.KFactor && r.KFactor > 0.0 && r.KFactor < 1.0
                    && (string.IsNullOrWhiteSpace(r.MaterialId)
                        || string.Equals(r.MaterialId, materialId ?? "", StringComparison.OrdinalIgnoreCase))
                    && thickness >= r.MinimumThicknessMm - RangeTol && thickness <= r.MaximumThicknessMm + RangeTol
                    && insideRadius >= r.MinimumInsideRadiusMm - RangeTol && insideRadius <= r.MaximumInsideRadiusMm + RangeTol)
                .OrderBy(r => r.Priority).ThenBy(r => r.Id, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Builds the id prefix from the remaining depth; for remain 0.5 the prefix is
        /// "soltavan-vgroove-r0.5-t". The radius is not checked.
        /// </summary>
        public static string FindGrooveRule(ManufacturingProfileDocument profile, double remainMm, bool backGroove, double thickness)
        {
            var prefix = (backGroove ? "soltavan-backgroove-r" : "soltavan-vgroove-r") + Format(remainMm) + "-t";
            // Unlike FindHemRule, this reads UnfoldRules without a null check.
            return profile.UnfoldRules
                .Where(r => r != null && r.Enabled
                    && r.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && thickness >= r.MinimumThicknessMm - RangeTol && thickness <= r.MaximumThicknessMm + RangeTol)
                .OrderBy(r => r.Priority).ThenBy(r => r.Id)
                .Select(r => r.Id)
                .FirstOrDefault();
        }

        public static string Format(double v)
        {
            // The invariant culture keeps a decimal point in rule ids on every locale, so 0.5
            // never becomes "0,5".
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void AddRuleWarnings(UnfoldRuleRow rule, double insideRadius, List<string> warnings)
        {
            // The tolerance keeps float noise around r = 0 from raising the soltavan-with-radius
            // warning.
            if (insideRadius > RangeTol
                && rule.Id.StartsWith("soltavan-", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(WarnSoltavanWithRadius);
            }
        }

        /// <summary>Luật không gắn vật liệu, theo DIN 6935 hoặc K-factor = fallback chung.</summary>
        public static bool IsGenericFallback(UnfoldRuleRow rule)
        {
            return rule != null && string.IsNullOrWhiteSpace(rule.MaterialId)
                && (rule.ResolvedMethod == UnfoldMethod.Din6935 || rule.ResolvedMethod == UnfoldMethod.KFactor);
        }

        private static BendResult Build(BendDeduction d, double alphaDeg, double r, double t, string ruleId,
            List<RejectedRule> rejected, List<string> warnings)
        {
            var allowance = EffectiveAllowance(d, alphaDeg, r, t);
            // NaN compares false here, so an unknown result keeps NaN and is never clamped.
            if (allowance < 0.0)
            {
                // For example, −0.03 mm counts as float noise and gets the info code, while −0.2
                // mm gets the warning; both are clamped to 0.
                warnings.Add(-allowance <= NegativeAllowanceNoiseMm
                    ? InfoNegativeAllowanceClamped : WarnNegativeAllowance);
                allowance = 0.0;
            }
            // Distinct removes duplicate codes that come from combining several paths.
            return new BendResult(d, allowance, ruleId, d.Method.ToString(), rejected, warnings.Distinct().ToList());
        }

        private static BendResult Fail(UnfoldMethod m, string reason, List<RejectedRule> rejected, List<string> warnings)
        {
            // Fail always reports NaN allowance and an empty rule id, so the result's Known is
            // false.
            return new BendResult(BendDeduction.Unknown(m, reason), double.NaN, "", m.ToString(), rejected, warnings);
        }
    }
}
