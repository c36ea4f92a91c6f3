/*
 * Builds a manufacturing profile document from a bend-deduction table held as static data. Each
 * row that IsUsed accepts becomes an unfold table and a matching unfold rule with the same id. The
 * table's cells are 2·X·tan(α/2) over the 37-angle grid, and the rule is limited to that row's
 * thickness ±0.01 mm. RuleId, GrooveValue and Fmt keep those ids and X values consistent between
 * table and rule. Create also adds one material and one bend rule per alias group, two wide unfold
 * rules (DIN 6935 and K = 0.5), and one thickness entry per distinct material/thickness pair.
 * Every call builds a new document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ToolCore.SheetMetal;

namespace JaldaTec.Kernel.Profiles
{
    /// <summary>
    /// Hồ sơ Soltavan-2024: bảng trừ uốn (BD) cho triển khai tấm kim loại.
    /// Nguồn dữ liệu: swTemplete-2024/BendTable — BD = 2·X·tan(α/2), X theo bề dày đúng.
    /// Luật triển khai dùng theo góc mở φ = 180° − α; nội suy tuyến tính như SolidWorks.
    /// Bề dày ngoài bảng: DIN 6935, sau cùng K = 0.5.
    /// </summary>
    public static class SoltavanProfile
    {
        /// <summary>
        /// Copied into the document header by Create.
        /// </summary>
        public const string ProfileId = "SOLTAVAN-2024";
        /// <summary>
        /// Stamped on every table, rule and bend rule that Create emits, so they all share one
        /// revision string.
        /// </summary>
        public const string Revision = "swTemplete-2024 (BD_Soltavan_ST chuẩn; bảng 37 góc, nội suy như SolidWorks)";

        /// <summary>
        /// Half-width of every exact-thickness window: a 1.2 mm row matches 1.19 to 1.21 mm, both
        /// in the table's thickness axis and in the rule's min/max. It also serves as the minimum
        /// inside radius of the per-material bend rules.
        /// </summary>
        public const double ThicknessMatchToleranceMm = 0.01;   // 1.20 ≠ 1.2
        /// <summary>
        /// Thin table rules get 40 and per-material table rules get 100. Groove rules take 9000
        /// plus an encounter counter.
        /// </summary>
        public const int PriorityThin = 40;                      // Thin < vật liệu < DIN < K
        /// <summary>
        /// Shared by the per-material bend rules and the per-material unfold table rules.
        /// </summary>
        public const int PriorityMaterial = 100;
        /// <summary>
        /// Priority of the single DIN 6935 rule, which covers 0.1 to 25 mm, radius 0 to 500 and
        /// opening angles 0 to 180.
        /// </summary>
        public const int PriorityDin = 1000;
        /// <summary>
        /// Priority of the single K-factor rule, which has the same bounds as the DIN rule.
        /// </summary>
        public const int PriorityKFallback = 2000;
        /// <summary>
        /// Create adds the encounter order to this base, starting at 1.
        /// </summary>
        public const int PriorityGrooveBase = 9000;              // tệp VGroove < BackGroove
        /// <summary>
        /// Written into the K-factor rule's KFactor field.
        /// </summary>
        public const double FallbackK = 0.5;

        /// <summary>Góc bẻ α (°), lưới 37 góc: 0.001, 5…175 bước 5°, 179.999.</summary>
        public static readonly IReadOnlyList<double> TableAnglesDeg = new[] { 0.001 }
            .Concat(Enumerable.Range(1, 35).Select(i => 5.0 * i))
            .Concat([179.999]).ToArray();

        /// <summary>Toàn bộ hàng Excel, trích nguyên trạng.</summary>
        public static readonly IReadOnlyList<SoltavanRow> Rows = new SoltavanRow[]
        {
            new("BD_Soltavan_AL", SoltavanTableKind.AL, 0, 1, 1),
            new("BD_Soltavan_AL", SoltavanTableKind.AL, 0, 1.2, 1),
            new("BD_Soltavan_AL", SoltavanTableKind.AL, 0, 1.5, 1.2),
            new("BD_Soltavan_AL", SoltavanTableKind.AL, 0, 2, 1.6),
            new("BD_Soltavan_AL", SoltavanTableKind.AL, 0, 2.5, 2),
            new("BD_Soltavan_AL", SoltavanTableKind.AL, 0, 3, 2.4),
            new("BD_Soltavan_AL", SoltavanTableKind.AL, 0, 4, 3.3),
            new("BD_Soltavan_RBs,Bs,Cu", SoltavanTableKind.CuBs, 0, 1, 1),
            new("BD_Soltavan_RBs,Bs,Cu", SoltavanTableKind.CuBs, 0, 1.5, 1.2),
            new("BD_Soltavan_RBs,Bs,Cu", SoltavanTableKind.CuBs, 0, 2, 1.6),
            new("BD_Soltavan_RBs,Bs,Cu", SoltavanTableKind.CuBs, 0, 2.5, 2),
            new("BD_Soltavan_RBs,Bs,Cu", SoltavanTableKind.CuBs, 0, 3, 2.4),
            new("BD_Soltavan_ST", SoltavanTableKind.ST, 0, 1.2, 1),
            new("BD_Soltavan_ST", SoltavanTableKind.ST, 0, 1.6, 1.35),
            new("BD_Soltavan_ST", SoltavanTableKind.ST, 0, 2.3, 1.85),
            new("BD_Soltavan_ST", SoltavanTableKind.ST, 0, 3.2, 2.7),
            new("BD_Soltavan_ST", SoltavanTableKind.ST, 0, 4.5, 3.8),
            new("BD_Soltavan_ST", SoltavanTableKind.ST, 0, 6, 5.2),
            new("BD_Soltavan_ST", SoltavanTableKind.ST, 0, 9, 8.2),
            new("BD_Soltavan_ST", SoltavanTableKind.ST, 0, 12, 11),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 0.5, 0.5),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 0.6, 0.6),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 0.8, 0.8),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 1, 1),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 1.2, 1),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 1.5, 1.4),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 2, 1.8),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 2.5, 2.3),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 3, 2.7),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 4, 3.8),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 5, 5),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 6, 6),
            new("BD_Soltavan_SUS", SoltavanTableKind.SUS, 0, 9, 7.9),
            new("BD_Soltavan_溝0.2残シ", SoltavanTableKind.VGroove, 0.2, 1.5, 0.2),
            new("BD_Soltavan_溝0.2残シ", SoltavanTableKind.VGroove, 0.2, 1.6, 0.2),
            new("BD_Soltavan_溝0.2残シ", SoltavanTableKind.VGroove, 0.2, 2, 0.2),
            new("BD_Soltavan_溝0.2残シ", SoltavanTableKind.VGroove, 0.2, 2.3, 0.2),
            new("BD_Soltavan_溝0.2残シ", SoltavanTableKind.VGroove, 0.2, 2.5, 0.2),
            new("BD_Soltavan_溝0.2残シ", SoltavanTableKind.VGroove, 0.2, 3, 0.2),
            new("BD_Soltavan_溝0.2残シ", SoltavanTableKind.VGroove, 0.2, 3.2, 0.2),
            new("BD_Soltavan_溝0.2残シ", SoltavanTableKind.VGroove, 0.2, 4, 0.2),
            new("BD_Soltavan_溝0.3残シ", SoltavanTableKind.VGroove, 0.3, 1.5, 0.3),
            new("BD_Soltavan_溝0.3残シ", SoltavanTableKind.VGroove, 0.3, 1.6, 0.3),
            new("BD_Soltavan_溝0.3残シ", SoltavanTableKind.VGroove, 0.3, 2, 0.3),
            new("BD_Soltavan_溝0.3残シ", SoltavanTableKind.VGroove, 0.3, 2.3, 0.3),
            new("BD_Soltavan_溝0.3残シ", SoltavanTableKind.VGroove, 0.3, 2.5, 0.3),
            new("BD_Soltavan_溝0.3残シ", SoltavanTableKind.VGroove, 0.3, 3, 0.3),
            new("BD_Soltavan_溝0.3残シ", SoltavanTableKind.VGroove, 0.3, 3.2, 0.3),
            new("BD_Soltavan_溝0.3残シ", SoltavanTableKind.VGroove, 0.3, 4, 0.3),
            new("BD_Soltavan_溝0.4残シ", SoltavanTableKind.VGroove, 0.4, 1.5, 0.4),
            new("BD_Soltavan_溝0.4残シ", SoltavanTableKind.VGroove, 0.4, 1.6, 0.4),
            new("BD_Soltavan_溝0.4残シ", SoltavanTableKind.VGroove, 0.4, 2, 0.4),
            new("BD_Soltavan_溝0.4残シ", SoltavanTableKind.VGroove, 0.4, 2.3, 0.4),
            new("BD_Soltavan_溝0.4残シ", SoltavanTableKind.VGroove, 0.4, 2.5, 0.4),
            new("BD_Soltavan_溝0.4残シ", SoltavanTableKind.VGroove, 0.4, 3, 0.4),
            new("BD_Soltavan_溝0.4残シ", SoltavanTableKind.VGroove, 0.4, 3.2, 0.4),
            new("BD_Soltavan_溝0.4残シ", SoltavanTableKind.VGroove, 0.4, 4, 0.4),
            new("BD_Soltavan_溝0.55残シ", SoltavanTableKind.VGroove, 0.55, 1.5, 0.55),
            new("BD_Soltavan_溝0.55残シ", SoltavanTableKind.VGroove, 0.55, 1.6, 0.55),
            new("BD_Soltavan_溝0.55残シ", SoltavanTableKind.VGroove, 0.55, 2, 0.55),
            new("BD_Soltavan_溝0.55残シ", SoltavanTableKind.VGroove, 0.55, 2.3, 0.55),
            new("BD_Soltavan_溝0.55残シ", SoltavanTableKind.VGroove, 0.55, 2.5, 0.55),
            new("BD_Soltavan_溝0.55残シ", SoltavanTableKind.VGroove, 0.55, 3, 0.55),
            new("BD_Soltavan_溝0.55残シ", SoltavanTableKind.VGroove, 0.55, 3.2, 0.55),
            new("BD_Soltavan_溝0.55残シ", SoltavanTableKind.VGroove, 0.55, 4, 0.55),
            new("BD_Soltavan_溝0.5残シ", SoltavanTableKind.VGroove, 0.5, 1.5, 0.5),
            new("BD_Soltavan_溝0.5残シ", SoltavanTableKind.VGroove, 0.5, 1.6, 0.5),
            new("BD_Soltavan_溝0.5残シ", SoltavanTableKind.VGroove, 0.5, 2, 0.5),
            new("BD_Soltavan_溝0.5残シ", SoltavanTableKind.VGroove, 0.5, 2.3, 0.5),
            new("BD_Soltavan_溝0.5残シ", SoltavanTableKind.VGroove, 0.5, 2.5, 0.5),
            new("BD_Soltavan_溝0.5残シ", SoltavanTableKind.VGroove, 0.5, 3, 0.5),
            new("BD_Soltavan_溝0.5残シ", SoltavanTableKind.VGroove, 0.5, 3.2, 0.5),
            new("BD_Soltavan_溝0.5残シ", SoltavanTableKind.VGroove, 0.5, 4, 0.5),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 1.5, 0.65),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 1.6, 0.65),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 2, 0.65),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 2.3, 0.65),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 2.5, 0.65),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 3, 0.65),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 3.2, 0.65),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 4, 0.65),
            new("BD_Soltavan_溝0.65残シ", SoltavanTableKind.VGroove, 0.65, 5, 0.65),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 1.5, 0.6),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 1.6, 0.6),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 2, 0.6),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 2.3, 0.6),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 2.5, 0.6),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 3, 0.6),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 3.2, 0.6),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 4, 0.6),
            new("BD_Soltavan_溝0.6残シ", SoltavanTableKind.VGroove, 0.6, 5, 0.6),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 1.5, 0.75),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 1.6, 0.75),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 2, 0.75),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 2.3, 0.75),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 2.5, 0.75),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 3, 0.75),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 3.2, 0.75),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 4, 0.75),
            new("BD_Soltavan_溝0.75残シ", SoltavanTableKind.VGroove, 0.75, 5, 0.75),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 1, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 1.5, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 1.6, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 2, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 2.3, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 2.5, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 3, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 3.2, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 4, 0.7),
            new("BD_Soltavan_溝0.7残シ", SoltavanTableKind.VGroove, 0.7, 5, 0.7),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 1.5, 0.8),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 1.6, 0.8),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 2, 0.8),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 2.3, 0.8),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 2.5, 0.8),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 3, 0.8),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 3.2, 0.8),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 4, 0.8),
            new("BD_Soltavan_溝0.8残シ", SoltavanTableKind.VGroove, 0.8, 5, 0.8),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 1.5, 0.9),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 1.6, 0.9),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 2, 0.9),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 2.3, 0.9),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 2.5, 0.9),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 3, 0.9),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 3.2, 0.9),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 4, 0.9),
            new("BD_Soltavan_溝0.9残シ", SoltavanTableKind.VGroove, 0.9, 5, 0.9),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 1.5, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 1.6, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 2, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 2.3, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 2.5, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 3, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 3.2, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 4, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 5, 1),
            new("BD_Soltavan_溝1.0残シ", SoltavanTableKind.VGroove, 1.0, 6, 1),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 1.5, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 1.6, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 2, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 2.3, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 2.5, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 3, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 3.2, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 4, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 5, 1.2),
            new("BD_Soltavan_溝1.2残シ", SoltavanTableKind.VGroove, 1.2, 6, 1.2),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 1.5, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 1.6, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 2, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 2.3, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 2.5, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 3, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 3.2, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 4, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 5, 1.5),
            new("BD_Soltavan_溝1.5残シ", SoltavanTableKind.VGroove, 1.5, 6, 1.5),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 1.5, 1.6),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 1.6, 1.6),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 2, 1.6),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 2.3, 1.6),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 2.5, 1.6),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 3, 1.6),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 3.2, 1.6),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 4, 1.6),
            new("BD_Soltavan_溝1.6残シ", SoltavanTableKind.VGroove, 1.6, 5, 1.6),
            new("BD_Soltavan_溝2.5残シ", SoltavanTableKind.VGroove, 2.5, 6, 2.3),

            new("BD_Soltavan_薄板", SoltavanTableKind.Thin, 0, 0.4, 0.4),
            new("BD_Soltavan_薄板", SoltavanTableKind.Thin, 0, 0.5, 0.5),
            new("BD_Soltavan_薄板", SoltavanTableKind.Thin, 0, 0.6, 0.6),
            new("BD_Soltavan_薄板", SoltavanTableKind.Thin, 0, 0.7, 0.7),
            new("BD_Soltavan_薄板", SoltavanTableKind.Thin, 0, 0.8, 0.8),
            new("BD_Soltavan_薄板", SoltavanTableKind.Thin, 0, 0.9, 0.9),
            new("BD_Soltavan_薄板", SoltavanTableKind.Thin, 0, 1, 1),
            new("BD_Soltavan_ﾗﾌﾄｰﾝ(ドロ目101)", SoltavanTableKind.Embossed101, 0, 1.5, 1.25),
            new("BD_Soltavan_ﾗﾌﾄｰﾝ(ドロ目101)", SoltavanTableKind.Embossed101, 0, 2, 1.75),
            new("BD_Soltavan_ﾗﾌﾄｰﾝ(ドロ目101)", SoltavanTableKind.Embossed101, 0, 2.5, 2),
            new("BD_Soltavan_ﾗﾌﾄｰﾝ(松波102)", SoltavanTableKind.Embossed102, 0, 1.5, 1.5),
            new("BD_Soltavan_ﾗﾌﾄｰﾝ(松波102)", SoltavanTableKind.Embossed102, 0, 2, 2),
            new("BD_Soltavan_ﾗﾌﾄｰﾝ(松波102)", SoltavanTableKind.Embossed102, 0, 2.5, 2.5),

            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 1.5, 0.8),
            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 1.6, 0.9),
            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 2, 1.3),
            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 2.3, 1.6),
            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 2.5, 1.8),
            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 3, 2.3),
            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 3.2, 2.5),
            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 4, 3.3),
            new("BD_内曲げ裏ミゾ‐溝0.7", SoltavanTableKind.BackGroove, 0.7, 5, 4.3),
        };

        /// <summary>
        /// Each key is a material id used in four ways: as the Materials entry id, as the key into
        /// DensityKgM3, as the bend rule id suffix, and in the bend table file name. A key added
        /// here without a density entry makes Create throw KeyNotFoundException.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string[]> MaterialAliases = new Dictionary<string, string[]>
        {
            ["AL"] = ["AL-", "A1100-", "A3003-", "A5052-", "ALSKY-", "AL", "AL-エキスパンド", "A5052", "A1100"],
            ["ST"] =
            [
                "St-", "PEN-", "BON-", "StKU-", "StMI-", "ZAM-", "NSD-", "StSA-", "St", "St ミガキ", "St クロカワ",
                "St ユニクロ", "St ジンクロ", "St HDZ", "St HDZ35", "St HDZ45", "St HDZ55", "St 白メッキ", "NSD",
                "SS400", "SPCC", "SPHC", "SECC",
            ],
            ["SUS"] =
            [
                "SUS-", "SUS2B-", "SUS2D-", "SUSBA-", "SUSHL-", "SUSPHL-", "SUSNo.1-", "SUSNo.4-", "SUSM400-",
                "SUSM800-", "SUS316HL-", "SUS3162B-", "NSS445-", "SUSVB.BK-", "SUSVB.BK.FG3-", "SUSM800.BK-",
                "SUSHL.BK-", "SUS", "SUS HL", "SUS #400", "SUS #800", "SUS PHL", "SUS304", "SUS316", "SUS430",
            ],
            ["CuBs"] = ["Cu-", "Bs-", "RBs-", "Cu", "Bs", "RBs", "C1100", "C2801"],
        };

        /// <summary>
        /// Looked up by alias key in Create, so it must hold every key of MaterialAliases.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, double> DensityKgM3 = new Dictionary<string, double>
        {
            ["AL"] = 2700,
            ["ST"] = 7860,
            ["SUS"] = 7900,
            ["CuBs"] = 8900,
        };

        /// <summary>
        /// Only the four plain material kinds are mapped. Indexing it with Thin, groove or embossed
        /// kinds would throw, which is why RuleId and Create reach it only after handling those
        /// kinds.
        /// </summary>
        private static readonly Dictionary<SoltavanTableKind, string> MaterialOf = new()
        {
            [SoltavanTableKind.AL] = "AL",
            [SoltavanTableKind.ST] = "ST",
            [SoltavanTableKind.SUS] = "SUS",
            [SoltavanTableKind.CuBs] = "CuBs",
        };

        /// <summary>Tệp rãnh renvabex 2.5 dùng giá trị còn lại 2.3.</summary>
        public const double MisnamedGrooveFrom = 2.5, MisnamedGrooveTo = 2.3;

        /// <summary>
        /// Uses a 1e-9 tolerance instead of exact equality on the double. A remainder of 2.5
        /// becomes 2.3, and every other remainder passes through unchanged. Only VGroove rows go
        /// through this, so BackGroove rows keep their raw remainder.
        /// </summary>
        private static double GrooveValue(SoltavanRow row)
            => Math.Abs(row.GrooveRemainMm - MisnamedGrooveFrom) < 1e-9 ? MisnamedGrooveTo : row.GrooveRemainMm;

        /// <summary>Các tệp dùng làm bảng triển khai (bỏ các tệp ﾗﾌﾄｰﾝ 101 và 102).</summary>
        public static bool IsUsed(SoltavanRow row) =>
            row.Kind != SoltavanTableKind.Embossed101 &&
            row.Kind != SoltavanTableKind.Embossed102;

        /// <summary>
        /// The invariant culture keeps '.' as the decimal point whatever the machine locale, so ids
        /// stay stable. Trailing zeros are dropped and at most three decimals are kept: 1.0 gives
        /// "1", 0.55 gives "0.55" and 1.2 gives "1.2".
        /// </summary>
        public static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// VGroove ids use the corrected remainder, so the 2.5 file yields
        /// "soltavan-vgroove-r2.3-t6". BackGroove ids use the raw remainder. Ids must stay unique
        /// because each is both a rule id and its table id.
        /// </summary>
        public static string RuleId(SoltavanRow row) => row.Kind switch
        {
            SoltavanTableKind.VGroove => $"soltavan-vgroove-r{Fmt(GrooveValue(row))}-t{Fmt(row.ThicknessMm)}",
            SoltavanTableKind.BackGroove => $"soltavan-backgroove-r{Fmt(row.GrooveRemainMm)}-t{Fmt(row.ThicknessMm)}",
            SoltavanTableKind.Thin => $"soltavan-thin-t{Fmt(row.ThicknessMm)}",
            _ => $"soltavan-{MaterialOf[row.Kind]}-t{Fmt(row.ThicknessMm)}",
        };

        /// <summary>BD = 2·X·tan(α/2), α = góc bẻ (convention Bend).</summary>
        public static double CellDeduction(double x, double bendAngleDeg)
            => 2.0 * x * Math.Tan(bendAngleDeg * Math.PI / 360.0);

        /// <summary>
        /// The table's values do not change with thickness or radius; only the angle affects the
        /// result.
        /// </summary>
        private static UnfoldTableRow Table(string id, double thickness, double x, string source)
        {
            // The thickness axis has two points, thickness ±0.01, and the radius axis spans 0 to
            // 100. ToList gives each table its own copy of the angle grid.
            var table = new UnfoldTableRow
            {
                Id = id,
                Enabled = true,
                ValueKind = "Deduction",
                Interpolation = "Linear",
                AngleConvention = "Bend",
                ThicknessAxisMm = [thickness - ThicknessMatchToleranceMm, thickness + ThicknessMatchToleranceMm],
                InsideRadiusAxisMm = [0, 100],
                AngleAxisDeg = TableAnglesDeg.ToList(),
                Source = source,
                Revision = Revision,
            };

            // values[thickness][radius][angle], row-major.
            for (var t = 0; t < 2; t++)
            {
                // The thickness loop is outermost, then radius, then angle, so the flat list reads
                // [t0r0 angles][t0r1 angles][t1r0 angles][t1r1 angles].
                for (var r = 0; r < 2; r++)
                {
                    // Each corner of the thickness/radius box gets the same 37 angle values, so
                    // interpolating across thickness or radius leaves the deduction unchanged.
                    foreach (var angle in TableAnglesDeg)
                    {
                        // Example: with X = 1.35 and α = 90°, tan(45°) = 1, so BD = 2.7. With α =
                        // 0.001° the value is close to 0, and it rises steeply as α nears
                        // 179.999°.
                        table.Values.Add(CellDeduction(x, angle));
                    }
                }
            }

            // A finished table holds 2 × 2 × 37 = 148 values.
            return table;
        }

        /// <summary>
        /// Builds materials and bend rules first, then one table and rule per used row, then the
        /// DIN and K-factor rules, and last the thickness list. The rows and tables are appended in
        /// Rows order.
        /// </summary>
        public static ManufacturingProfileDocument Create()
        {
            // A new document is created on every call, so callers never share collections between
            // documents.
            var doc = new ManufacturingProfileDocument
            {
                SchemaVersion = "1.2",
                ProfileId = ProfileId,
                Revision = Revision,
                EffectiveUtc = "2026-09-30",
            };

            // One MaterialProfile and one BendProfileRow per alias group. DensityKgM3[id] is
            // indexed directly here.
            foreach (var (id, aliases) in MaterialAliases)
            {
                // CanonicalName is set equal to the id. ToList copies the alias array, so the
                // static array is not exposed through the document.
                doc.Materials.Add(new MaterialProfile
                {
                    Id = id,
                    CanonicalName = id,
                    Aliases = aliases.ToList(),
                    DensityKgM3 = DensityKgM3[id],
                });
                // Bend rule ids are "ba-AL", "ba-ST", "ba-SUS" and "ba-CuBs". All of them accept
                // 0.4 to 12 mm. The file name maps CuBs to "RBs,Bs,Cu", matching that group's File
                // value in Rows.
                doc.BendRules.Add(new BendProfileRow
                {
                    Id = $"ba-{id}",
                    Priority = PriorityMaterial,
                    Enabled = true,
                    MaterialId = id,
                    MinimumThicknessMm = 0.4,
                    MaximumThicknessMm = 12,
                    MinimumInsideRadiusMm = ThicknessMatchToleranceMm,
                    MaximumInsideRadiusMm = 100,
                    AllowedSources = ["BendDeduction", "BendTable", "KFactor"],
                    TableFileName = $"BD_Soltavan_{(id == "CuBs" ? "RBs,Bs,Cu" : id)}.xlsx",
                    TableRevision = Revision,
                });
            }

            // Triển khai: một luật bảng theo từng bề dày khớp đúng.
            var thicknesses = new SortedSet<(string Material, double T)>();
            // Increments only when a new groove key appears, so priorities run 9001, 9002, … with
            // no gaps.
            var grooveOrder = 0;
            // Maps "Kind+remainder" to its assigned priority, so every thickness row of one groove
            // file shares a single priority.
            var grooveRules = new Dictionary<string, int>();
            // The embossed 101/102 rows are filtered out here. Their kinds are absent from
            // MaterialOf, so RuleId would throw on them.
            foreach (var row in Rows.Where(IsUsed))
            {
                // Thin and groove rows set this to "", and plain material rows set it to their
                // material id.
                string material;
                // Assigned on every branch below before it is used in the rule.
                int priority;
                // Thin rows are checked first and get priority 40.
                if (row.Kind == SoltavanTableKind.Thin)
                {
                    // A thin row carries no entry from MaterialOf and does not feed the thickness
                    // list.
                    material = "";
                    priority = PriorityThin;
                }
                else if (row.Kind is SoltavanTableKind.VGroove or SoltavanTableKind.BackGroove)
                {
                    // VGroove và BackGroove tách riêng; mỗi cặp (loại, còn lại) một ưu tiên theo thứ tự gặp.
                    var key = $"{row.Kind}{Fmt(row.GrooveRemainMm)}";
                    // The key uses the raw remainder, so the 2.5 file gets its own key
                    // "VGroove2.5" even though its id shows r2.3. In Rows order, 0.2 gets 9001,
                    // 0.3 gets 9002, 0.4 gets 9003, 0.55 gets 9004 and 0.5 gets 9005, because 0.55
                    // is listed before 0.5. The 2.5 VGroove file ends at 9016, and BackGroove 0.7
                    // gets 9017.
                    if (!grooveRules.TryGetValue(key, out priority))
                    {
                        // The pre-increment makes the first groove key 9001, not 9000, and the
                        // value is stored before it is reused for later rows of the same file.
                        grooveRules[key] = priority = PriorityGrooveBase + (++grooveOrder);
                    }
                    // Groove rows carry no material id and do not feed the thickness list.
                    material = "";
                }
                else
                {
                    // Only AL, ST, SUS and CuBs rows can reach this branch, because embossed rows
                    // were filtered out.
                    material = MaterialOf[row.Kind];
                    // Material table rules share priority 100 with the bend rules.
                    priority = PriorityMaterial;
                    // The sorted set drops duplicate (material, thickness) pairs and orders them
                    // by material, then thickness, before the thickness list is built.
                    thicknesses.Add((material, row.ThicknessMm));
                }

                // For VGroove, X is the corrected remainder, so the 2.5 file uses 2.3. Every other
                // kind uses the row's X column: for example, BackGroove at t = 2 uses 1.3, not its
                // 0.7 remainder.
                var groove = row.Kind == SoltavanTableKind.VGroove ? GrooveValue(row) : row.X;
                // This one id serves as both the table id and the rule id, and it links them
                // through TableId.
                var id = RuleId(row);
                // Records the file and the X that was used, for example
                // "swTemplete/BendTable/BD_Soltavan_ST.xlsx (BD = 2·X·tan(α/2), X=1.35)".
                var source = $"swTemplete/BendTable/{row.File}.xlsx (BD = 2·X·tan(α/2), X={Fmt(groove)})";

                // Tables are added in the same order as their rules.
                doc.UnfoldTables.Add(Table(id, row.ThicknessMm, groove, source));
                // The thickness bounds are the row's thickness ±0.01. The opening-angle bounds are
                // 180 − 179.999 = 0.001 and 180 − 0.001 = 179.999, so they mirror the bend-angle
                // grid.
                doc.UnfoldRules.Add(new UnfoldRuleRow
                {
                    Id = id,
                    Priority = priority,
                    Enabled = true,
                    MaterialId = material,
                    MinimumThicknessMm = row.ThicknessMm - ThicknessMatchToleranceMm,
                    MaximumThicknessMm = row.ThicknessMm + ThicknessMatchToleranceMm,
                    MinimumInsideRadiusMm = 0,
                    MaximumInsideRadiusMm = 100,
                    MinimumOpeningAngleDeg = 180.0 - TableAnglesDeg[^1],
                    MaximumOpeningAngleDeg = 180.0 - TableAnglesDeg[0],
                    Method = "Table",
                    TableId = id,
                    Source = source,
                    Revision = Revision,
                });
            }

            // Added after all table rules. Its thickness range (0.1 to 25) and radius range (0 to
            // 500) are wider than any table rule's, so it covers thicknesses the tables lack.
            doc.UnfoldRules.Add(new UnfoldRuleRow
            {
                Id = "din6935-base",
                Priority = PriorityDin,
                Enabled = true,
                MaterialId = "",
                MinimumThicknessMm = 0.1,
                MaximumThicknessMm = 25,
                MinimumInsideRadiusMm = 0,
                MaximumInsideRadiusMm = 500,
                MinimumOpeningAngleDeg = 0,
                MaximumOpeningAngleDeg = 180,
                Method = "Din6935",
                Source = "DIN 6935 — dự phòng khi bề dày không có trong bảng Soltavan",
                Revision = Revision,
            });
            // It has the same bounds as the DIN rule but uses method KFactor with K = 0.5.
            doc.UnfoldRules.Add(new UnfoldRuleRow
            {
                Id = "kfactor-fallback",
                Priority = PriorityKFallback,
                Enabled = true,
                MaterialId = "",
                MinimumThicknessMm = 0.1,
                MaximumThicknessMm = 25,
                MinimumInsideRadiusMm = 0,
                MaximumInsideRadiusMm = 500,
                MinimumOpeningAngleDeg = 0,
                MaximumOpeningAngleDeg = 180,
                Method = "KFactor",
                KFactor = FallbackK,
                Source = "K = 0.5 dự phòng cuối (SHARP ngoài miền DIN) — cảnh báo SM-W021",
                Revision = Revision,
            });

            // Only plain material rows fed this set, so thin and groove thicknesses get no
            // ThicknessRow.
            foreach (var (material, t) in thicknesses)
            {
                // Ids look like "ST-2.3". Every entry gets the same ±0.05 tolerance and the same
                // two sheet sizes, 1219×2438 and 1524×3048.
                doc.Thicknesses.Add(new ThicknessRow
                {
                    Id = $"{material}-{Fmt(t)}",
                    Enabled = true,
                    MaterialId = material,
                    ThicknessMm = t,
                    ToleranceMm = 0.05,
                    SheetSizes =
                    [
                        new SheetSize { WidthMm = 1219, LengthMm = 2438, Label = "4x8" },
                        new SheetSize { WidthMm = 1524, LengthMm = 3048, Label = "5x10" },
                    ],
                });
            }

            // The returned document holds 4 materials, 4 bend rules, one table per used row, that
            // many table rules plus the two wide rules, and one thickness per distinct pair.
            return doc;
        }
    }
}
