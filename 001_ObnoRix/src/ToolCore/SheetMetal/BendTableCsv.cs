/*
 * Turns a delimited text table of bend values into an UnfoldTableRow grid, and writes such a grid
 * back out as comma-separated text. Import drops blank and '#' lines, picks the separator from the
 * header, and maps header names to the four column roles. It then parses each data row into a cell
 * keyed by rounded thickness, radius and angle. The distinct keys become three sorted axes, and
 * each axis combination with no row is stored as null and counted as a hole. Problems are
 * collected in the result's Errors and Warnings instead of being thrown, and Export writes headers
 * that Import reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ToolCore.SheetMetal
{
    /// <summary>
    /// Nhập bảng gập/trừ vật liệu từ CSV + xuất ngược lại để bổ sung sang ITool.
    /// </summary>
    public static class BendTableCsv
    {
        /// <summary>
        /// Candidate column separators, tried in this order by DetectSeparator; on a tie the
        /// earlier one wins.
        /// </summary>
        static readonly char[] Separators = { ',', ';', '\t' };

        /// <summary>
        /// Nhập CSV thành bảng mới.
        ///
        ///   header : thickness, bendAngle|openingAngle, radius|insideRadius, bendAllowance|deduction
        ///   Dòng bắt đầu bằng '#' là chú thích và bị bỏ qua.
        /// </summary>
        public static BendTableCsvResult Import(string csv, string tableId)
        {
            var result = new BendTableCsvResult();
            if (string.IsNullOrWhiteSpace(csv))
            {
                result.Errors.Add("File CSV rỗng.");
                return result;
            }

            // Line endings are unified first so CRLF, LF and lone CR files split the same way. The
            // 1-based index is taken before filtering, so messages name each line as it appears in
            // the file.
            var rows = csv.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                          .Select((text, index) => (Index: index + 1, Text: text))
                          .Where(x => !string.IsNullOrWhiteSpace(x.Text) && !x.Text.TrimStart().StartsWith("#", StringComparison.Ordinal))
                          .ToList();
            // This count leaves out blank and comment lines, so a file holding only a header and
            // comments is rejected.
            if (rows.Count < 2)
            {
                result.Errors.Add("CSV cần một dòng tiêu đề và ít nhất một dòng dữ liệu.");
                return result;
            }

            char separator = DetectSeparator(rows[0].Text);
            // Phân cách kiểu Châu Âu: phẩy là dấu thập phân, chấm phẩy là phân cách cột.
            bool commaIsDecimal = separator != ',';

            if (!TryReadHeader(rows[0].Text, separator, result, out Header header))
            {
                return result;
            }

            // Gom và dedupe các ô — key là tổ hợp giá trị lưới.
            var cells = new Dictionary<(double, double, double), double>();
            var thickness = new SortedSet<double>();
            var radius = new SortedSet<double>();
            var angle = new SortedSet<double>();

            for (int r = 1; r < rows.Count; r++)
            {
                string[] parts = Split(rows[r].Text, separator);
                int line = rows[r].Index;
                // MaxIndex is the highest column any role uses; for example, roles at 0..3 need at
                // least four fields.
                if (parts.Length <= header.MaxIndex)
                {
                    result.Errors.Add("Dòng " + line + ": thiếu cột (cần ít nhất " + (header.MaxIndex + 1) + ").");
                    continue;
                }
                if (!TryNumber(parts[header.Thickness], commaIsDecimal, out double t)) { result.Errors.Add("Dòng " + line + ": bề dày '" + parts[header.Thickness].Trim() + "' không đọc được."); continue; }
                if (!TryNumber(parts[header.Radius], commaIsDecimal, out double rr)) { result.Errors.Add("Dòng " + line + ": bán kính '" + parts[header.Radius].Trim() + "' không đọc được."); continue; }
                if (!TryNumber(parts[header.Angle], commaIsDecimal, out double a)) { result.Errors.Add("Dòng " + line + ": góc '" + parts[header.Angle].Trim() + "' không đọc được."); continue; }

                string textValue = parts[header.Value].Trim();
                // A row with a blank value adds nothing, not even to the axes, and is not counted
                // in DataRowCount. Its grid point becomes a hole only if other rows supply those
                // axis values.
                if (textValue.Length == 0) continue; // ô trống = hole, đếm ở cuối

                if (!TryNumber(textValue, commaIsDecimal, out double value)) { result.Errors.Add("Dòng " + line + ": giá trị '" + textValue + "' không đọc được."); continue; }
                // Written as !(t > 0) so that zero, negatives and any value that compares false,
                // such as NaN, are all rejected.
                if (!(t > 0d)) { result.Errors.Add("Dòng " + line + ": bề dày phải lớn hơn 0."); continue; }
                if (rr < 0d) { result.Errors.Add("Dòng " + line + ": bán kính không được âm."); continue; }

                // Rounding to six decimals merges inputs that differ only past that point, so
                // 1.0000001 and 1.0 share a key. The rounded parts also feed the axes, so the grid
                // lookup below matches them exactly.
                var key = (Math.Round(t, 6), Math.Round(rr, 6), Math.Round(a, 6));
                // A repeated key keeps the first value. A different value (off by more than 1e-9)
                // is an error and an equal one only a warning; neither changes the axes or
                // DataRowCount.
                if (cells.TryGetValue(key, out double existing))
                {
                    if (Math.Abs(existing - value) > 1e-9)
                    {
                        result.Errors.Add("Dòng " + line + ": trùng tổ hợp (bề dày " + Num(t) + ", bán kính " + Num(rr) + ", góc " + Num(a) + ") với hai giá trị khác nhau: " + Num(existing) + " và " + Num(value) + ".");
                    }
                    else
                    {
                        result.Warnings.Add("Dòng " + line + ": lặp lại một ô đã có, cùng giá trị.");
                    }
                    continue;
                }
                cells[key] = value;
                thickness.Add(key.Item1);
                radius.Add(key.Item2);
                angle.Add(key.Item3);
                result.DataRowCount++;
            }

            // When every row failed, the row errors already explain why, so the generic message is
            // added only if nothing else was reported; Table stays unset.
            if (cells.Count == 0)
            {
                if (result.Errors.Count == 0) result.Errors.Add("CSV không có ô dữ liệu nào.");
                return result;
            }

            // Reaching here means at least one cell parsed, so a table is built even when other
            // rows reported errors, and callers must check Errors themselves. Kind, convention and
            // interpolation are stored by enum name, and interpolation is always Linear.
            var table = new UnfoldTableRow
            {
                Id = string.IsNullOrWhiteSpace(tableId) ? "csv" : tableId,
                Enabled = true,
                ValueKind = header.Kind.ToString(),
                Interpolation = UnfoldInterpolation.Linear.ToString(),
                AngleConvention = header.Convention.ToString(),
                ThicknessAxisMm = thickness.ToList(),
                InsideRadiusAxisMm = radius.ToList(),
                AngleAxisDeg = angle.ToList(),
                Values = new List<double?>()
            };

            // Values is filled with thickness outermost and angle innermost, so the flat index is
            // (t * radiusCount + r) * angleCount + a. For example, rows at (1,1,90) and (2,1,45)
            // give 2×1×2 axes: four slots, two of them null.
            foreach (double t in table.ThicknessAxisMm)
            {
                foreach (double rr in table.InsideRadiusAxisMm)
                {
                    foreach (double a in table.AngleAxisDeg)
                    {
                        if (cells.TryGetValue((t, rr, a), out double v))
                        {
                            table.Values.Add(v);
                        }
                        else
                        {
                            table.Values.Add(null);
                            result.HoleCount++;
                        }
                    }
                }
            }

            if (result.HoleCount > 0)
            {
                result.Warnings.Add("Lưới " + table.ThicknessCount + "×" + table.RadiusCount + "×" + table.AngleCount + " có " + result.HoleCount + " ô trống — mọi phép nội suy chạm vào chúng sẽ trả UNKNOWN.");
            }

            result.Table = table;
            return result;
        }

        /// <summary>
        /// Xuất bảng thành CSV để bổ sung sang ITool. Ô trống xuất thành ô trống.
        /// </summary>
        public static string Export(UnfoldTableRow table)
        {
            // A null table yields an empty string rather than a header-only file.
            if (table == null) return "";
            // Headers follow the table's convention and kind so that Import recovers both.
            // Anything other than Bend is written as openingAngle, and anything other than
            // BendAllowance as deduction.
            string angleHeader = table.Convention == TableAngleConvention.Bend ? "bendAngle" : "openingAngle";
            string valueHeader = table.Kind == UnfoldTableValueKind.BendAllowance ? "bendAllowance" : "deduction";

            var sb = new StringBuilder();
            // Both lines start with '#', which Import skips, so the output reads back without
            // edits.
            sb.Append("# Bảng gập '").Append(table.Id).Append("' — xuất từ ITool smdata\n");
            sb.Append("# Đơn vị: mm và độ. Dấu thập phân là dấu chấm.\n");
            // Output is always comma-separated with dot decimals. On re-import all four names
            // match under comma, so comma is detected and is not treated as a decimal mark.
            sb.Append("thickness,radius,").Append(angleHeader).Append(',').Append(valueHeader).Append('\n');
            for (int t = 0; t < table.ThicknessCount; t++)
            {
                for (int r = 0; r < table.RadiusCount; r++)
                {
                    for (int a = 0; a < table.AngleCount; a++)
                    {
                        // Holes come back as null and are written as an empty last field, which
                        // Import skips again.
                        double? value = table.ValueAt(t, r, a);
                        sb.Append(Num(table.ThicknessAxisMm[t])).Append(',')
                          .Append(Num(table.InsideRadiusAxisMm[r])).Append(',')
                          .Append(Num(table.AngleAxisDeg[a])).Append(',')
                          .Append(value.HasValue ? Num(value.Value) : "")
                          .Append('\n');
                    }
                }
            }
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        #region parser

        struct Header
        {
            /// <summary>
            /// Column position of each role; -1 means the header did not name it.
            /// </summary>
            public int Thickness, Radius, Angle, Value;
            public TableAngleConvention Convention;
            public UnfoldTableValueKind Kind;
            public int MaxIndex
            {
                get { return Math.Max(Math.Max(Thickness, Radius), Math.Max(Angle, Value)); }
            }
        }

        static bool TryReadHeader(string line, char separator, BendTableCsvResult result, out Header header)
        {
            // Unmatched names are ignored. If a role appears twice, the later column wins, and so
            // does its convention or kind.
            header = new Header { Thickness = -1, Radius = -1, Angle = -1, Value = -1 };
            string[] cells = Split(line, separator);
            for (int i = 0; i < cells.Length; i++)
            {
                string name = Normalize(cells[i]);
                switch (name)
                {
                    case "thickness":
                    case "bedaymm":
                    case "beday":
                    case "t":
                        header.Thickness = i;
                        break;
                    case "bankinh":
                    case "radius":
                    case "insideradius":
                    case "bankinhtrong":
                    case "r":
                        header.Radius = i;
                        break;
                    case "gocmo":
                    case "openingangle":
                        header.Angle = i;
                        header.Convention = TableAngleConvention.Opening;
                        break;
                    case "bendangle":
                    case "gocgap":
                        header.Angle = i;
                        header.Convention = TableAngleConvention.Bend;
                        break;
                    case "deduction":
                    case "butru":
                    case "v":
                        header.Value = i;
                        header.Kind = UnfoldTableValueKind.Deduction;
                        break;
                    case "chieudaicung":
                    case "bendallowance":
                    case "ba":
                        header.Value = i;
                        header.Kind = UnfoldTableValueKind.BendAllowance;
                        break;
                }
            }

            // Không đoán quy ước góc: hai quy ước trùng nhau ở 90°.
            if (header.Thickness < 0) result.Errors.Add("Thiếu cột bề dày ('thickness').");
            if (header.Radius < 0) result.Errors.Add("Thiếu cột bán kính ('radius').");
            if (header.Angle < 0) result.Errors.Add("Thiếu cột góc. Phải đặt tên rõ 'openingAngle' (180° = phẳng) hoặc 'bendAngle' (0° = phẳng) — hai quy ước này trùng nhau ở 90° nên không được đoán.");
            if (header.Value < 0) result.Errors.Add("Thiếu cột giá trị. Phải đặt tên rõ 'deduction' hoặc 'bendAllowance'.");
            // Errors is empty when Import calls this, so the result is true only when all four
            // roles were found. Every missing role is reported, not just the first.
            return result.Errors.Count == 0;
        }

        /// <summary>
        /// Scores each candidate by how many header fields name a known column and keeps the
        /// highest. Comma's score of 0 already beats the initial -1, so a header with no known
        /// names falls back to comma.
        /// </summary>
        static char DetectSeparator(string headerLine)
        {
            char best = ',';
            int bestScore = -1;
            foreach (char candidate in Separators)
            {
                int score = Split(headerLine, candidate).Count(x => IsKnownColumn(Normalize(x)));
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// Accepts exactly the names TryReadHeader maps to a role. Keeping the two lists equal
        /// keeps separator detection and header reading in agreement.
        /// </summary>
        static bool IsKnownColumn(string normalized)
        {
            switch (normalized)
            {
                case "thickness": case "bendangle": case "deduction":
                case "bedaymm": case "bankinh": case "beday": case "gocmo": case "butru":
                case "radius": case "gocgap": case "insideradius": case "bankinhtrong":
                case "openingangle": case "chieudaicung": case "bendallowance": case "ba":
                case "r": case "t": case "v":
                    return true;
                default:
                    return false;
            }
        }

        static string[] Split(string line, char separator)
        {
            // A null line splits into a single empty field, so callers always get an array.
            return (line ?? "").Split(separator);
        }

        static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // FormD splits accented letters into a base letter plus combining marks, which the
            // loop drops. Only letters and digits are kept, lowercased, so "Inside Radius",
            // "inside_radius" and "\"insideRadius\"" all become "insideradius".
            string decomposed = value.Trim().Trim('"').Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            // The stroked d has no decomposition, so it survives mark removal and is mapped to d
            // here.
            return sb.ToString().Replace("đ", "d");
        }

        static bool TryNumber(string text, bool commaIsDecimal, out double value)
        {
            string s = (text ?? "").Trim().Trim('"');
            if (commaIsDecimal) s = s.Replace(',', '.');
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separators. The invariant culture fixes the point as the decimal mark whatever the
            // machine's locale.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Up to six decimals with trailing zeros dropped: 2.50 prints "2.5" and 1.0 prints "1".
        /// The six places match the rounding Import applies to keys.
        /// </summary>
        static string Num(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
