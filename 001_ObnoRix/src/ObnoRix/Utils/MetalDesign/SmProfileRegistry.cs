/*
 * Holds a loaded manufacturing profile and the result of a bend-rule lookup. Each has a Describe
 * method that builds the label shown in reports.
 */
using ToolCore.SheetMetal;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Hồ sơ gia công đã nạp.
    /// </summary>
    public sealed class SmProfileHandle
    {
        public ManufacturingProfileDocument Document = new ManufacturingProfileDocument();

        /// <summary><c>true</c> nếu lấy từ file mẫu.</summary>
        public bool IsSample;
        /// <summary>
        /// A null profile id or revision reads as an empty string, so Describe can test Length.
        /// </summary>
        public string Id => Document.ProfileId ?? "";
        public string Revision => Document.Revision ?? "";

        public string SourcePath = "";
        public string Note = "";

        public string Describe()
        {
            // A sample profile always gets the same fixed label, whatever its id or path.
            return IsSample
            ? "hồ sơ MẪU 'MAU-CHUA-KIEM' (chưa kiểm — chỉ để thử)"
            : "hồ sơ '" + Id + "' rev " +
              (Revision.Length > 0 ? Revision : "?") +
              (SourcePath.Length > 0 ? " (" + SourcePath + ")" : "");
        }
    }

    /// <summary>
    /// Kết quả tra luật gập: BD và nguồn gốc của nó.
    /// </summary>
    public sealed class SmBendResolution
    {
        public BendDeduction Deduction;
        public SmProvenance Provenance;
        public string RuleId = "";
        public string Method = "";
        public string Source = "";
        public string RuleRevision = "";

        public string Explain = "";

        /// <summary>
        /// Known comes from the deduction itself, and when it is false Describe ignores the rule
        /// fields.
        /// </summary>
        public bool Known => Deduction.Known;

        public string Describe()
            => Known ? "luật '" + RuleId + "' (" + Method +
                       (Source.Length > 0 ? ", " + Source : "") + ")"
                     : "không tra được";
    }
}
