/*
 * Turns a batch of sheet-metal parts into bill-of-material rows and writes them as CSV. Build
 * generates each part's DXF only to get its geometry hash, copies in cut-list figures, records
 * data issues, merges repeats of the same part, and sorts the result. ToCsv then formats the rows
 * with invariant culture, writes blank cells for unknown numbers, and quotes fields through Esc.
 * The two methods share no state apart from the Inv culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>Một dòng Bill of Material.</summary>
    public sealed class SmBomRow
    {
        public string PartId = "";
        public string Revision = "";
        public string MaterialId = "";
        public double ThicknessMm;
        public int Quantity;
        public double WidthMm;
        public double HeightMm;
        public double AreaMm2;
        /// <summary>
        /// NaN marks a value that could not be computed, and ToCsv writes it as an empty cell.
        /// </summary>
        public double WeightEachKg = double.NaN;
        public double WeightTotalKg = double.NaN;
        public string Finish = "";
        public int BendCount;
        public string DxfFile = "";
        public string GeometryHash = "";
        public double CuttingLengthOuterMm = double.NaN;
        public double CuttingLengthInnerMm = double.NaN;
        public int CutOuts;
        public double BoundingBoxLengthMm = double.NaN;
        public double BoundingBoxWidthMm = double.NaN;
    }

    public static class SmBom
    {
        /// <summary>Xây BOM từ lô part. Cảnh báo PartId đụng (khác hình) renvabex vào issues.</summary>
        public static List<SmBomRow> Build(IReadOnlyList<SmPart> parts, SmDxfSettings settings, out List<SmIssue> issues)
        {
            issues = new List<SmIssue>();
            var rows = new List<SmBomRow>();

            foreach (var p in parts)
            {
                var dxf = SmDxf.Build(p, settings);
                var (w, h) = p.Pattern.SizeMm();
                // For example, PartId "A1" with revision "B" gives "A1_REV-B.dxf", and an empty
                // revision gives "A1.dxf". A row with no PartId gets an empty DxfFile.
                var dxfName = p.PartId + (p.Revision.Length > 0 ? "_REV-" + p.Revision : "") + ".dxf";
                var row = new SmBomRow
                {
                    PartId = p.PartId, Revision = p.Revision, MaterialId = p.MaterialId,
                    ThicknessMm = p.Pattern.ThicknessMm, Quantity = p.Quantity,
                    WidthMm = w, HeightMm = h, AreaMm2 = p.Pattern.FlatAreaMm2,
                    WeightEachKg = p.WeightKg, Finish = p.Finish, BendCount = p.Pattern.Bends.Count,
                    DxfFile = p.PartId.Length > 0 ? dxfName : "",
                    GeometryHash = dxf.GeometryHash,
                };
                // A NaN weight per piece makes the total NaN as well.
                row.WeightTotalKg = row.WeightEachKg * row.Quantity;
                var cut = SmCutList.From(p);
                row.CuttingLengthOuterMm = cut.CuttingLengthOuterMm;
                row.CuttingLengthInnerMm = cut.CuttingLengthInnerMm;
                row.CutOuts = cut.CutOuts;
                row.BoundingBoxLengthMm = cut.BoundingBoxLengthMm;
                row.BoundingBoxWidthMm = cut.BoundingBoxWidthMm;

                // These checks only add issues, so the row is still kept.
                if (p.PartId.Length == 0)
                    issues.Add(Issue("SM-DATA-001", SmSeverity.Error, p, "Dòng BOM không có Part ID."));
                if (p.Quantity <= 0)
                    issues.Add(Issue("SM-DATA-004", SmSeverity.Error, p, "Số lượng phải > 0."));
                if (double.IsNaN(p.WeightKg))
                    issues.Add(Issue("BOM-002", SmSeverity.Warning, p, "Không tính được khối lượng (thiếu vật liệu hoặc khối lượng riêng)."));

                // PartId đụng hình khác → BOM-001; PartId giống + hình giống → gộp qty.
                var existing = rows.FirstOrDefault(r => r.PartId.Length > 0
                    && string.Equals(r.PartId, row.PartId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.Revision, row.Revision, StringComparison.OrdinalIgnoreCase));
                // Rows with an empty PartId never match here, so each one stays a separate row.
                if (existing != null)
                {
                    // A merge needs an exact hash match, a case-sensitive material match, and
                    // thicknesses within 1e-9 mm.
                    if (existing.GeometryHash == row.GeometryHash && existing.MaterialId == row.MaterialId
                        && Math.Abs(existing.ThicknessMm - row.ThicknessMm) < 1e-9)
                    {
                        // For example, an existing quantity of 3 plus 2 gives 5. The total is
                        // recomputed from the first row's weight per piece, and the later row's
                        // other fields are dropped.
                        existing.Quantity += row.Quantity;
                        existing.WeightTotalKg = existing.WeightEachKg * existing.Quantity;
                        continue; // gộp
                    }
                    // The conflicting row is still added after the error, so both versions appear
                    // in the BOM.
                    issues.Add(Issue("BOM-001", SmSeverity.Error, p, "Part ID " + p.PartId + " rev " + p.Revision + " trỏ tới hai chi tiết KHÁC nhau (hình/vật liệu/bề dày)."));
                }
                rows.Add(row);
            }

            // Rows are sorted by material (ordinal), then thickness ascending, then PartId, then
            // revision, so the output order does not depend on input order.
            return rows.OrderBy(r => r.MaterialId, StringComparer.Ordinal).ThenBy(r => r.ThicknessMm)
                       .ThenBy(r => r.PartId, StringComparer.Ordinal).ThenBy(r => r.Revision, StringComparer.Ordinal).ToList();
        }

        /// <summary>CSV, CRLF.</summary>
        public static string ToCsv(IEnumerable<SmBomRow> rows)
        {
            var sb = new StringBuilder();
            sb.Append("PartId,Revision,Material,Thickness_mm,Qty,Width_mm,Height_mm,FlatArea_mm2,WeightEach_kg,WeightTotal_kg,Finish,Bends,DXF,GeometryHash,CutLenOuter_mm,CutLenInner_mm,CutOuts,BBoxL_mm,BBoxW_mm\r\n");
            foreach (var r in rows)
            {
                sb.Append(string.Join(",",
                    Esc(r.PartId), Esc(r.Revision), Esc(r.MaterialId), N(r.ThicknessMm), r.Quantity.ToString(Inv), N(r.WidthMm), N(r.HeightMm), N(r.AreaMm2),
                    N(r.WeightEachKg, "0.####"), N(r.WeightTotalKg, "0.####"), Esc(r.Finish), r.BendCount.ToString(Inv), Esc(r.DxfFile), Esc(r.GeometryHash),
                    N(r.CuttingLengthOuterMm), N(r.CuttingLengthInnerMm), r.CutOuts.ToString(Inv), N(r.BoundingBoxLengthMm), N(r.BoundingBoxWidthMm)));
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// NaN and infinities become empty cells. The default format rounds to three decimals, so
        /// 12.34567 becomes "12.346", while weights use four decimals.
        /// </summary>
        private static string N(double v, string format = "0.###") => double.IsFinite(v) ? v.ToString(format, Inv) : "";

        private static string Esc(string s)
        {
            s ??= "";
            // A leading =, +, - or @ gets an apostrophe in front, so spreadsheet programs read the
            // cell as text rather than a formula. For example, "-5" becomes "'-5".
            if (s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0) s = "'" + s;
            // Fields that contain a comma, quote, CR or LF are wrapped in quotes with inner quotes
            // doubled, so a"b,c becomes "a""b,c".
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        /// <summary>
        /// Every BOM issue is put in the Fixed rule group and tagged with the part's PartId, which
        /// may be empty.
        /// </summary>
        private static SmIssue Issue(string code, SmSeverity severity, SmPart part, string message)
            => new SmIssue { Code = code, Severity = severity, Group = SmRuleGroup.Fixed, Message = message, PartId = part.PartId };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
