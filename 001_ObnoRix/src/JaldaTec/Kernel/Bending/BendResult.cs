using System.Collections.Generic;
using ToolCore.SheetMetal;

namespace JaldaTec.Kernel.Bending
{
    /// <summary>Gói kết quả một nhịp uốn: allowance hiệu dụng, id luật đã dùng, các luật
    /// bị loại và mọi cảnh báo dưới dạng mã máy.</summary>
    public sealed class BendResult
    {
        internal BendResult(BendDeduction deduction, double effectiveAllowance, string ruleId,
            string method, IReadOnlyList<RejectedRule> rejected, IReadOnlyList<string> warnings)
        {
            Deduction = deduction;
            EffectiveAllowanceMm = effectiveAllowance;
            RuleId = ruleId;
            Method = method;
            Rejected = rejected;
            Warnings = warnings;
        }

        /// <summary>Gói kết quả từ allowance hình học (K-factor), không qua luật profile.</summary>
        public static BendResult Geometric(double allowanceMm, double kFactor, string ruleId,
            IReadOnlyList<string> warnings)
        {
            // Only the allowance and K are known here. Deduction and the other value are NaN and
            // the datum is Unknown, so DeductionMm reads NaN.
            return new BendResult(BendDeduction.Ok(double.NaN, allowanceMm, kFactor, double.NaN, LegDatum.Unknown, UnfoldMethod.KFactor),
                allowanceMm, ruleId, "Geometric", System.Array.Empty<RejectedRule>(), warnings);
        }

        public BendDeduction Deduction { get; }

        /// <summary>True khi deduction đã biết và allowance hiệu dụng hữu hạn.</summary>
        public bool Known => Deduction.Known
            && !double.IsNaN(EffectiveAllowanceMm) && !double.IsInfinity(EffectiveAllowanceMm);

        /// <summary>Allowance hiệu dụng (mm); NaN khi không xác định.</summary>
        public double EffectiveAllowanceMm { get; }

        /// <summary>Độ trừ của deduction nguồn.</summary>
        public double DeductionMm => Deduction.DeductionMm;

        /// <summary>K tương đương của deduction nguồn.</summary>
        public double EquivalentK => Deduction.NeutralFactorK;

        /// <summary>Id luật đã dùng. Rỗng = không qua luật; "quick-*" = giá trị nhập nhanh.</summary>
        public string RuleId { get; }

        /// <summary>
        /// Holds the name of the method enum, or "Geometric" for results made by Geometric.
        /// </summary>
        public string Method { get; }
        /// <summary>
        /// Passes through the deduction's text, so a failure message from Fail shows up here.
        /// </summary>
        public string Reason => Deduction.Reason;
        /// <summary>
        /// Filled only on the resolver path; the override and quick paths leave it empty.
        /// </summary>
        public IReadOnlyList<RejectedRule> Rejected { get; }
        public IReadOnlyList<string> Warnings { get; }
    }
}
