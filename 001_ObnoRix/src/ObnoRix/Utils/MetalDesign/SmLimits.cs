using System.Collections.Generic;
using System.Linq;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>Giới hạn sản xuất lấy từ component, có thể thay hoàn toàn bản mặc định.</summary>
    public sealed class SmLimits
    {
        public double MinHoleFactor  = 1;
        public double EdgeWebFactor  = 1;
        public double HoleWebFactor  = 1;
        public double HoleBendFactor = 2;

        /// <summary>
        /// Compares exactly against the initial field values, so any change, even back to an equal
        /// value computed differently, makes the limits count as entered at the component.
        /// </summary>
        public bool IsDefault =>
            MinHoleFactor == 1 && EdgeWebFactor == 1 && HoleWebFactor == 1 && HoleBendFactor == 2;

        /// <summary>
        /// MemberwiseClone is shallow, which is enough here because every field is a double, so a
        /// caller can change the copy without touching the shared defaults.
        /// </summary>
        public SmLimits Duplicate() => (SmLimits)MemberwiseClone();

        public string SourceText =>
            IsDefault ? "giới hạn mặc định — chưa phải số của xưởng" : "giới hạn nhập ở component";
    }

    public sealed class SmValidationResult
    {
        public List<SmIssue>        Issues = new();
        public SmCheckLevel         Level;
        /// <summary>
        /// Ordinal sorting keeps the order of check codes the same on every culture, so reports
        /// come out identical.
        /// </summary>
        public SortedSet<string>    Checked = new(System.StringComparer.Ordinal);
        public List<string>         Skipped = new();
        public string               Report = "";

        /// <summary>
        /// An empty issue list counts as valid.
        /// </summary>
        public bool     Valid  => !Issues.Any(i => SmIssueMatrix.Blocks(i.Severity));
        public SmSeverity Worst => SmIssueMatrix.Worst(Issues);

        /// <summary>PASS khi không có lỗi chặn VÀ không có cảnh báo. Tách khỏi Valid: một
        ///  cảnh báo vẫn không chặn xuất (Valid = true) nhưng không được tự dán nhãn PASS.</summary>
        public string Status =>
            !Valid ? "BLOCKED"
            : Issues.Any(i => i.Severity == SmSeverity.Warning) ? "WARNING"
            : "PASS";

        /// <summary>Mã kiểm tra đã chạy và không phát sinh issue nào — kể cả info.</summary>
        public IEnumerable<string> PassedCodes =>
            Checked.Where(c => Issues.All(i => i.Code != c));
    }
}
