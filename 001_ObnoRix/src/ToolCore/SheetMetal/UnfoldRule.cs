using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ToolCore.SheetMetal
{
    // =====================================================================
    // UnfoldRuleResolver — chọn luật trải đúng cho một cặp (bề dày, R)
    // ---------------------------------------------------------------------
    // Quy trình:
    //   1) lọc UnfoldRule Enabled & phủ được điểm này
    //      Không tìm được luật nào -> Unknown, reason nêu vật liệu, bề dày,
    //      bán kính và góc mở.
    //   2) sắp Priority TĂNG dần (nhỏ = ưu tiên cao = thắng), cùng Priority
    //      thì giữ thứ tự trong profile
    //   3) THỬ TỪ NGƯỜI ĐẦU:
    //        Kết quả Known đầu tiên THẮNG, KHÔNG ghim tên luật.
    //   4) hết: Unknown, reason kèm số luật ta đã thử; lý do của từng luật
    //      bị loại nằm trong danh sách RejectedRule.
    // =====================================================================
    public static class UnfoldRuleResolver
    {
        // profile == null -> Unknown.
        public static UnfoldResolution Resolve(ManufacturingProfileDocument profile, UnfoldQuery query)
        {
            // Every rule that covers the query but fails to compute gets a RejectedRule here, so a
            // caller can see why each candidate lost even when a later one wins.
            var errors = new List<RejectedRule>();
            if (profile == null)
            {
                return new UnfoldResolution(BendDeduction.Unknown(UnfoldMethod.Unknown, "Chưa nạp profile."), null, errors);
            }

            // Disabled rules drop out inside Covers. The original list position is kept as a
            // tie-breaker, so equal Priority keeps profile order. OrderBy is stable anyway, but
            // the explicit index makes the rule visible.
            var candidates = (profile.UnfoldRules ?? new List<UnfoldRuleRow>())
                .Where(x => x != null)
                .Select((rule, index) => new { rule, index })
                .Where(x => x.rule.Covers(query.MaterialId, query.ThicknessMm, query.InsideRadiusMm, query.OpeningAngleDeg))
                .OrderBy(x => x.rule.Priority)
                .ThenBy(x => x.index)
                .Select(x => x.rule)
                .ToList();

            // Reaching this point means no enabled rule covers the point at all, which is a
            // different failure from every rule being tried and failing. The message names all
            // four query values so the missing range can be found in the profile.
            if (candidates.Count == 0)
            {
                string missing = "Không luật trải nào phủ vật liệu '" + query.MaterialId + "', bề dày "
                               + query.ThicknessMm.ToString("0.###") + " mm, bán kính "
                               + query.InsideRadiusMm.ToString("0.###") + " mm, góc mở "
                               + query.OpeningAngleDeg.ToString("0.##") + "°.";
                return new UnfoldResolution(BendDeduction.Unknown(UnfoldMethod.Unknown, missing), null, errors);
            }

            // Thử từ người đầu — Known đầu tiên THẮNG, không ghim tên nào.
            foreach (UnfoldRuleRow rule in candidates)
            {
                BendDeduction result = Apply(profile, rule, query);
                // The first Known result wins. Later candidates are never evaluated, so their
                // reasons are not recorded in errors.
                if (result.Known)
                {
                    return new UnfoldResolution(result, rule, errors);
                }
                errors.Add(new RejectedRule(rule.Id, result.Reason));
            }

            // The count here is the number of covering rules tried. Each one's individual reason
            // is already in errors.
            string exhausted = "Có " + candidates.Count + " luật phủ điểm này nhưng không luật nào tính được.";
            return new UnfoldResolution(BendDeduction.Unknown(UnfoldMethod.Unknown, exhausted), null, errors);
        }

        // Áp MỘT luật khi GIẢ ĐỊNH nó là kết quả duy nhất — API đơn tách riêng.
        // Table: phải trỏ bảng CÓ TRONG profile, không thì Unknown "bảng không có".
        // Method lạ/rỗng: Unknown kèm lý do, KHÔNG ném.
        // Disabled: Unknown KHÔNG ném (trả lý do "luật đang tắt").
        public static BendDeduction Apply(ManufacturingProfileDocument profile, UnfoldRuleRow rule, UnfoldQuery query)
        {
            // Apply is also callable on its own outside Resolve. It therefore rechecks null and
            // Enabled instead of relying on Covers having filtered them.
            if (rule == null)
            {
                return BendDeduction.Unknown(UnfoldMethod.Unknown, "Không có luật.");
            }
            if (!rule.Enabled)
            {
                return BendDeduction.Unknown(rule.ResolvedMethod, "Luật đang tắt.");
            }

            switch (rule.ResolvedMethod)
            {
                case UnfoldMethod.Din6935:
                {
                    return BendMath.Din6935(query.ThicknessMm, query.InsideRadiusMm, query.OpeningAngleDeg);
                }

                case UnfoldMethod.KFactor:
                {
                    return BendMath.FromKFactor(query.ThicknessMm, query.InsideRadiusMm,
                                                query.OpeningAngleDeg, rule.KFactor);
                }

                // A rule of this method depends on a second profile row. A rule whose TableId is
                // missing or blank resolves to no table and comes back Unknown rather than
                // throwing.
                case UnfoldMethod.Table:
                {
                    UnfoldTableRow table = FindTable(profile, rule.TableId);
                    if (table == null)
                    {
                        return BendDeduction.Unknown(UnfoldMethod.Table,
                            "Luật '" + rule.Id + "' trỏ tới bảng '" + rule.TableId + "' không có trong profile.");
                    }
                    return UnfoldTableLookup.Resolve(table, query.ThicknessMm, query.InsideRadiusMm, query.OpeningAngleDeg);
                }

                case UnfoldMethod.Formula:
                {
                    return ApplyFormula(rule, query);
                }
            }

            // Mọi method không hiểu được
            return BendDeduction.Unknown(UnfoldMethod.Unknown,
                "Luật '" + rule.Id + "' khai method '" + rule.Method + "' không hiểu được.");
        }

        /// <summary>
        /// The result kind is checked before parsing the expression, so a rule with no
        /// formulaResult fails with that reason even if the expression itself is bad.
        /// </summary>
        private static BendDeduction ApplyFormula(UnfoldRuleRow rule, UnfoldQuery query)
        {
            if (rule.ResolvedFormulaResult == UnfoldTableValueKind.Unknown)
            {
                return BendDeduction.Unknown(UnfoldMethod.Formula,
                    "Luật '" + rule.Id + "' chưa khai formulaResult (Deduction hay BendAllowance).");
            }
            if (!BendFormula.TryParse(rule.FormulaExpr, out BendFormula formula, out string parseReason))
            {
                return BendDeduction.Unknown(UnfoldMethod.Formula, "Luật '" + rule.Id + "': " + parseReason);
            }

            // Hệ số hiệu chỉnh DIN nếu tính được, không thì NaN; V chỉ khi > 0,
            // không thì NaN.
            double k = BendMath.TryDinCorrectionFactor(query.ThicknessMm, query.InsideRadiusMm,
                                                       out double factor, out string factorReason)
                       ? factor : double.NaN;

            // A V opening of zero or less is passed as NaN rather than 0, so a formula that uses V
            // cannot silently evaluate with a zero opening.
            bool hasOpening = query.VOpeningMm > 0;
            var variables = new BendFormulaVariables(
                query.ThicknessMm,
                query.InsideRadiusMm,
                query.OpeningAngleDeg,
                k,
                hasOpening ? query.VOpeningMm : double.NaN);
            if (!formula.TryEvaluate(variables, out double value, out string evaluateReason))
            {
                return BendDeduction.Unknown(UnfoldMethod.Formula, "Luật '" + rule.Id + "': " + evaluateReason);
            }

            // Any kind other than Deduction goes through the allowance path. Unknown was already
            // rejected above, so in practice this is the BendAllowance case.
            if (rule.ResolvedFormulaResult != UnfoldTableValueKind.Deduction)
            {
                return BendMath.FromAllowance(query.ThicknessMm, query.InsideRadiusMm, query.OpeningAngleDeg,
                                              value, UnfoldMethod.Formula);
            }

            return BendMath.FromDeduction(query.ThicknessMm, query.InsideRadiusMm,
                                          query.OpeningAngleDeg, value, UnfoldMethod.Formula);
        }

        // Tìm bảng theo Id (không phân biệt hoa thường); null nếu không có.
        internal static UnfoldTableRow FindTable(ManufacturingProfileDocument profile, string tableId)
        {
            // A null profile, a null table list, or a blank id all give null, and the caller
            // reports that as a missing table.
            if (profile?.UnfoldTables == null || string.IsNullOrWhiteSpace(tableId))
            {
                return null;
            }

            return profile.UnfoldTables.FirstOrDefault(
                x => x != null && string.Equals(x.Id, tableId, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Bán kính đạt được cho (vật liệu, bề dày, V): chọn dòng đang bật, khớp
        /// vật liệu (rỗng = mọi vật liệu), bề dày nằm trong khoảng và khẩu độ V
        /// trùng khớp; vật liệu CỤ THỂ thắng "bất kỳ". Tra THẲNG, không nội suy.
        /// Không khớp dòng nào -> false kèm lý do.
        /// </summary>
        public static bool TryAchievableRadius(ManufacturingProfileDocument profile, string materialId,
                                                double thicknessMm, double vOpeningMm,
                                                out double insideRadiusMm, out string reason)
        {
            insideRadiusMm = double.NaN;
            if (profile?.AchievableRadius == null || profile.AchievableRadius.Count == 0)
            {
                reason = "Profile chưa khai bảng bán kính đạt được.";
                return false;
            }

            // Only an exact V match counts, within 1e-6 mm: V 12 does not match V 12.5, and no
            // interpolation happens between rows. A blank row material matches any material. Among
            // matches, the rows are ordered by key 0 for a specific material and 1 for blank, and
            // the first one is taken.
            AchievableRadiusRow hit = profile.AchievableRadius
                .Where(x => x != null && x.Enabled)
                .Where(x => string.IsNullOrWhiteSpace(x.MaterialId) || string.Equals(x.MaterialId, materialId ?? "", System.StringComparison.OrdinalIgnoreCase))
                .Where(x => UnfoldRuleRow.InRange(thicknessMm, x.MinimumThicknessMm, x.MaximumThicknessMm))
                .Where(x => System.Math.Abs(x.VOpeningMm - vOpeningMm) <= 1e-6)
                .OrderBy(x => string.IsNullOrWhiteSpace(x.MaterialId) ? 1 : 0)   // vật liệu CỤ THỂ thắng "bất kỳ"
                .FirstOrDefault();
            if (hit == null)
            {
                // The message is built from the caller's inputs, so a null materialId shows as
                // empty quotes.
                reason = "Không có số đo bán kính đạt được cho vật liệu '" + materialId + "', bề dày "
                       + thicknessMm.ToString("0.###") + " mm, khẩu độ V" + vOpeningMm.ToString("0.###") + ".";
                return false;
            }
            // Values are set only on success. On failure the out value stays NaN.
            insideRadiusMm = hit.InsideRadiusMm;
            reason = "";
            return true;
        }
    }

    [DataContract]
    public sealed class UnfoldRuleRow
    {
        /// <summary>
        /// The tolerance of 1e-9 absorbs floating-point noise at the range ends. For example, a
        /// thickness of 2.0000000001 still falls inside a range of 1–2.
        /// </summary>
        internal const double RangeTolerance = 1e-9;
        [DataMember(Order = 1)]
        public string Id { get; set; } = "";

        [DataMember(Order = 2)]
        public int Priority { get; set; }

        [DataMember(Order = 3)]
        public bool Enabled { get; set; } = true;

        // Rỗng = phủ mọi vật liệu — KHÔNG tra chuỗi đặc biệt "ANY".
        [DataMember(Order = 4)]
        public string MaterialId { get; set; } = "";

        [DataMember(Order = 5)]
        public double MinimumThicknessMm { get; set; }

        [DataMember(Order = 6)]
        public double MaximumThicknessMm { get; set; }

        [DataMember(Order = 7)]
        public double MinimumInsideRadiusMm { get; set; }

        [DataMember(Order = 8)]
        public double MaximumInsideRadiusMm { get; set; }

        [DataMember(Order = 9)]
        public double MinimumOpeningAngleDeg { get; set; }

        [DataMember(Order = 10)]
        public double MaximumOpeningAngleDeg { get; set; }

        // Vẫn nhận chuỗi rác/rỗng -> ResolvedMethod Unknown, KHÔNG ném.
        [DataMember(Order = 11)]
        public string Method { get; set; } = "";

        [DataMember(Order = 12)]
        public double KFactor { get; set; }

        [DataMember(Order = 13)]
        public string TableId { get; set; } = "";

        [DataMember(Order = 14)]
        public string FormulaExpr { get; set; } = "";   // biểu thức nguyên

        [DataMember(Order = 15)]
        public string FormulaResult { get; set; } = ""; // "BendAllowance" hoặc "Deduction"

        [DataMember(Order = 16)]
        public string Source { get; set; } = "";

        [DataMember(Order = 17)]
        public string Revision { get; set; } = "";

        /// <summary>Phương pháp đã chuẩn hóa; luôn Unknown nếu chuỗi rác.</summary>
        public UnfoldMethod ResolvedMethod => Enum.TryParse<UnfoldMethod>(Method ?? "", true, out UnfoldMethod m)
                                              ? m : UnfoldMethod.Unknown;

        /// <summary>Loại kết quả công thức đã chuẩn hóa; Unknown nếu rỗng hoặc không hiểu.</summary>
        public UnfoldTableValueKind ResolvedFormulaResult => Enum.TryParse<UnfoldTableValueKind>(
                                                              FormulaResult ?? "", true, out UnfoldTableValueKind k)
                                                              ? k : UnfoldTableValueKind.Unknown;

        /// <summary>
        /// Phủ điểm này? Vật liệu so THẲNG (KHÔNG có "ANY"). Các cận tính cả hai
        /// đầu, kèm dung sai <see cref="RangeTolerance"/> — không kẹp ngầm.
        /// </summary>
        public bool Covers(string materialId, double thicknessMm, double insideRadiusMm, double openingAngleDeg)
        {
            // Disabled rules never cover a point, so Resolve never tries them.
            if (!Enabled) return false;
            if (!string.IsNullOrWhiteSpace(MaterialId)
                && !string.Equals(MaterialId, materialId ?? "", StringComparison.OrdinalIgnoreCase)) return false;

            return InRange(thicknessMm,    MinimumThicknessMm,    MaximumThicknessMm)
                   && InRange(insideRadiusMm, MinimumInsideRadiusMm, MaximumInsideRadiusMm)
                   && InRange(openingAngleDeg, MinimumOpeningAngleDeg, MaximumOpeningAngleDeg);
        }

        /// <summary>
        /// Both bounds are inclusive, widened by RangeTolerance. If minimum is greater than
        /// maximum, no value is ever in range.
        /// </summary>
        internal static bool InRange(double value, double minimum, double maximum)
            => value >= minimum - RangeTolerance && value <= maximum + RangeTolerance;
    }
}
