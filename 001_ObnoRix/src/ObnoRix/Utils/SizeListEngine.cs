using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ObnoRix.Utils;

/// <summary>
/// Engine thuần (không Grasshopper/Rhino): đọc danh sách kích thước Part Number/Width/Height/Qty,
/// chuẩn hoá số (dấu . hoặc , CSV châu Âu), nhóm kích thước giống hệt (sai số tuỳ chọn), và renvabex
/// danh sách sau sắp xếp/xuất nhóm ra CSV.
/// </summary>
internal static class SizeListEngine
{
    /// Sai số mặc định khi gom nhóm: giá trị lệch rất nhỏ (như <c>1500.0000001</c>) vẫn coi là cùng kích thước.
    internal const double DefaultSnap = 1e-6;
    /// Dòng tiêu đề chuẩn khi xuất: Part Number, Width, Height, Qty.
    internal const string Header = "PartNo,Width,Height,Qty";

    /// Một kích thước: index gốc (để ổn định sắp xếp), mã mảnh, Width/Height (Rhino units), Qty.
    internal sealed record SizeRow(int Index, string PartNo, double Width, double Height, double Qty);

    /// Một nhóm kích thước giống hệt: Width/Height đại diện (của dòng đầu sau sắp xếp), Qty = tổng Qty,
    /// Rows = các dòng gốc trong nhóm (để gộp mã mảnh và sắp sub-key).
    internal sealed record SizeGroup(double Width, double Height, double Qty, IReadOnlyList<SizeRow> Rows)
    {
        /// <summary>
        /// Part numbers are joined in natural order because Rows is stored after that sort.
        /// </summary>
        internal string Merge(string separator) =>
            string.Join(separator, Rows.Select(row => row.PartNo));
    }

    /// <summary>
    /// So khớp tự nhiên theo số: <c>FT1</c>, <c>FT2</c>, <c>FT10</c> không lẫn lộn theo thứ tự ASCII.
    /// Chuỗi số so giá trị sau khi bỏ số không có nghĩa, cùng giá trị thì số 0 đệm trước xếp trước
    /// (<c>01</c> trước <c>1</c>); phần chữ không phân biệt hoa/thường.
    /// </summary>
    internal sealed class NaturalComparer : IComparer<string>
    {
        internal static readonly NaturalComparer Instance = new();

        public int Compare(string? a, string? b)
        {
            string left = a ?? string.Empty, right = b ?? string.Empty;
            int i = 0, j = 0;
            while (i < left.Length && j < right.Length)
            {
                bool da = char.IsDigit(left[i]), db = char.IsDigit(right[j]);
                if (da && db)
                {
                    int is_ = i, js = j;
                    while (i < left.Length && char.IsDigit(left[i])) i++;
                    while (j < right.Length && char.IsDigit(right[j])) j++;
                    string sa = left.Substring(is_, i - is_).TrimStart('0');
                    string sb = right.Substring(js, j - js).TrimStart('0');
                    // Digit runs compare by length after leading zeros are stripped, so "10" ranks
                    // above "9" without parsing; runs of any length work because no integer
                    // conversion happens.
                    if (sa.Length != sb.Length) return sa.Length - sb.Length;
                    int cmpNum = string.CompareOrdinal(sa, sb);
                    if (cmpNum != 0) return cmpNum;
                    // Equal numeric values keep scanning; a padded "01" versus "1" ties here and
                    // only the ordinal fallback at the end breaks the tie.
                    continue;
                }
                // At the same position a digit sorts before a letter, e.g. "A1" before "AB".
                if (da != db) return da ? -1 : 1; // phần số trước phần chữ cùng vị trí
                int cmp = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
                if (cmp != 0) return cmp;
                i++; j++;
            }
            // When one string is a prefix of the other, the shorter sorts first; a full tie falls
            // back to ordinal so distinct strings never compare equal, e.g. "A01" before "A1"
            // because '0' < '1'.
            return i < left.Length ? 1 : j < right.Length ? -1 : string.CompareOrdinal(left, right);
        }
    }

    /// <summary>
    /// Tách một dòng CSV thành các cột: tự nhận dấu phân cách ngoài ngoặc kép theo trình tự
    /// <b>tab</b> → <b><c>;</c></b> → mặc định dấu phẩy. Ngoặc kép (<c>"..."</c>) chỉ mở khi đứng
    /// đầu ô; nội dung trong ngoặc giữ nguyên văn gồm cả dấu phân cách bên trong, <c>""</c> là một
    /// ngoặc kép thật.
    /// </summary>
    internal static List<string> Split(string line)
    {
        char delim = Separator(line);
        var cols = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false, atStart = true;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else sb.Append(ch);

                continue;
            }

            // A quote in the middle of a cell is kept as a literal character, e.g. 12"x4 stays as
            // typed.
            if (ch == '"' && atStart) { quoted = true; continue; } // chỉ khi dẫn đầu ô

            if (ch == delim)
            {
                // Cells are trimmed, so padding around the separator never reaches TryNumber or
                // PartNo.
                cols.Add(sb.ToString().Trim());
                sb.Clear();
                atStart = true;
                continue;
            }

            if (!char.IsWhiteSpace(ch)) atStart = false;
            sb.Append(ch);
        }

        // The last cell is always added, so an empty line still yields one column and a trailing
        // separator yields an empty final column.
        cols.Add(sb.ToString().Trim());
        return cols;
    }

    private static char Separator(string line)
    {
        // Chọn delimiter ngoài ngoặc kép: tab → ';' → ','.
        bool quoted = false, sawTab = false, sawSemi = false, atStart = true;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            // A quote opens only at the start of a cell and "" inside quotes is a literal quote,
            // so it agrees with Split.
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') i++;
                    else quoted = false;
                }
            }
            else if (ch == '"' && atStart) quoted = true;
            else
            {
                if (ch == '\t') sawTab = true;
                else if (ch == ';') sawSemi = true;
                if (ch == '\t' || ch == ';' || ch == ',') atStart = true;
                else if (!char.IsWhiteSpace(ch)) atStart = false;
            }
        }
        // Priority, not frequency, picks the separator: any tab wins even if semicolons and commas
        // also appear, which lets European lines like "P1;1500,5;800" keep the comma as a decimal
        // mark.
        return sawTab ? '\t' : sawSemi ? ';' : ',';
    }

    /// <summary>
    /// Chuẩn hoá số thô: xoá khoảng trắng và nháy đơn (nhóm nghìn). Có cả dấu chấm lẫn dấu phẩy thì
    /// dấu đứng sau là dấu thập phân, dấu kia là nhóm nghìn; chỉ có dấu phẩy thì phẩy là dấu thập phân
    /// kiểu châu Âu, đổi thành chấm (nhiều hơn một phẩy để InvariantCulture từ chối).
    /// Trả <c>false</c> khi không đọc nổi.
    /// </summary>
    internal static bool TryNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Spaces and apostrophes are dropped first, so "1 500" and "1'500" both read as 1500.
        string s = new(text.Where(c => !char.IsWhiteSpace(c) && c != '\'').ToArray());
        int lastDot = s.LastIndexOf('.');
        int lastComma = s.LastIndexOf(',');
        // "1.234,5" becomes 1234.5 and "1,234.5" becomes 1234.5; whichever mark comes last is the
        // decimal point.
        if (lastDot >= 0 && lastComma >= 0)
        {
            // Dấu nào đứng sau là thập phân, dấu trước là nhóm nghìn.
            s = lastComma > lastDot
                ? s.Replace(".", string.Empty).Replace(',', '.')
                : s.Replace(",", string.Empty);
        }
        else if (lastComma >= 0)
        {
            // Không có dấu chấm: phẩy là dấu thập phân châu Âu.
            s = s.Replace(',', '.');
        }

        // Infinity and NaN are rejected even if the text parses, so no non-finite size reaches
        // grouping.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Đọc từng dòng thành <see cref="SizeRow"/> (cột 1: Part Number; cột 2: Width; cột 3: Height; cột 4:
    /// Qty, thiếu thì <c>Qty = 1</c> kèm cảnh báo). Dòng không đọc được (thiếu cột, số không đọc được)
    /// trở thành <em>cảnh báo</em> và bị bỏ qua: trước dòng dữ liệu hợp lệ đầu tiên coi là tiêu đề,
    /// sau đó là lỗi.
    /// </summary>
    internal static List<SizeRow> Parse(IEnumerable<string> lines, IList<string> warnings)
    {
        var rows = new List<SizeRow>();
        int lineNumber = 0;
        bool sawData = false;
        foreach (string rawLine in lines)
        {
            lineNumber++;
            string line = (rawLine ?? string.Empty).Trim();
            if (line.Length == 0) continue;

            var cols = Split(line);
            if (cols.Count < 3)
            {
                warnings.Add(sawData
                    ? $"Dòng {lineNumber}: cần ít nhất 3 cột (PartNo, Rộng, Cao) — bỏ qua «{line}»."
                    : $"Dòng {lineNumber}: coi là tiêu đề, bỏ qua «{line}».");
                continue;
            }

            bool okW = TryNumber(cols[1], out double w);
            bool okH = TryNumber(cols[2], out double h);
            double q = 1;
            // A Qty present but unreadable makes the whole row fail like a bad Width or Height,
            // rather than quietly defaulting to 1.
            if (cols.Count >= 4 && cols[3].Length > 0 && !TryNumber(cols[3], out q)) { okW = okH = false; q = 1; }

            if (!okW || !okH)
            {
                warnings.Add(sawData
                    ? $"Dòng {lineNumber}: không đọc được số — bỏ qua «{line}»."
                    : $"Dòng {lineNumber}: coi là tiêu đề, bỏ qua «{line}».");
                continue;
            }

            bool hasExplicitQty = cols.Count >= 4 && cols[3].Length > 0;
            if (!hasExplicitQty)
                warnings.Add($"Dòng {lineNumber}: thiếu cột Qty, lấy Qty = 1.");
            // Only a valid data row switches later failures from being treated as headers to being
            // reported as errors, so several leading header lines are all tolerated.
            sawData = true;
            // Index is the position among accepted rows, not the line number, and it breaks ties
            // in sorting.
            rows.Add(new SizeRow(rows.Count, cols[0], w, h, q));
        }

        return rows;
    }

    /// <summary>Các đầu vào song song PartNo/Width/Height/Qty: nếu <c>Qty</c> rỗng lấy 1, một phần tử
    /// thì dùng chung cho mọi dòng.</summary>
    internal static List<SizeRow> FromLists(IReadOnlyList<string?> partNumbers, IReadOnlyList<double> widths,
        IReadOnlyList<double> heights, IReadOnlyList<double> quantities)
    {
        int n = partNumbers.Count;
        // A Qty list with one value is broadcast to every row, and an empty list means 1 each; any
        // other length must match exactly.
        if (widths.Count != n || heights.Count != n ||
            (quantities.Count > 1 && quantities.Count != n))
            throw new ArgumentException(
                $"PartNo, Width, Height, Qty phải cùng số phần tử ({n}, {widths.Count}, {heights.Count}, {quantities.Count}).");

        var rows = new List<SizeRow>(n);
        for (int i = 0; i < n; i++)
        {
            double q = quantities.Count == 0 ? 1 : (quantities.Count == 1 ? quantities[0] : quantities[i]);
            // Non-finite values throw here, unlike Parse, which only warns and skips.
            if (!double.IsFinite(widths[i]) || !double.IsFinite(heights[i]) || !double.IsFinite(q))
                throw new ArgumentException($"Phần tử {i + 1}: Width/Height/Qty phải là số hữu hạn.");
            rows.Add(new SizeRow(i, partNumbers[i] ?? string.Empty, widths[i], heights[i], q));
        }

        return rows;
    }

    /// <summary>
    /// Gom nhóm theo kích thước giống hệt. Sắp theo <c>Width</c> rồi <c>Height</c> (giảm dần nếu
    /// <paramref name="descending"/>), cùng giá trị xếp theo Index gốc. Sai số = max(<paramref name="tolerance"/>,
    /// <paramref name="snap"/>). Các dòng có Width lệch ≤ sai số so với dòng đầu cụm tạo một cụm; trong cụm
    /// sắp theo Height và tách nhóm theo cùng cách. Mỗi nhóm sắp mã mảnh tự nhiên, Qty là tổng, đại diện
    /// là dòng đầu theo thứ tự sắp xếp.
    /// </summary>
    internal static List<SizeGroup> Group(IReadOnlyList<SizeRow> rows, bool descending, double tolerance,
        double snap = DefaultSnap)
    {
        // Sai số = max(tolerance do người dùng nhập, snap).
        double tol = Math.Max(Math.Max(0d, tolerance),
            double.IsFinite(snap) ? Math.Max(0d, snap) : 0d);
        IOrderedEnumerable<SizeRow> Order(IEnumerable<SizeRow> source) =>
            (descending
                    ? source.OrderByDescending(r => r.Width).ThenByDescending(r => r.Height)
                    : source.OrderBy(r => r.Width).ThenBy(r => r.Height))
                .ThenBy(r => r.Index);

        // Đại diện = dòng đầu theo (Width, Height, Index) để khớp sắp xếp.
        SizeGroup Close(List<SizeRow> rowsOfGroup, Func<IEnumerable<SizeRow>, IOrderedEnumerable<SizeRow>> order)
        {
            var sorted = rowsOfGroup
                .OrderBy(r => r.PartNo, NaturalComparer.Instance)
                .ThenBy(r => r.Index)
                .ToList();
            // The representative is taken in the full Width, Height, Index order, so group size
            // follows the output sort and not the PartNo order of Rows.
            SizeRow rep = rowsOfGroup.Count == 1 ? rowsOfGroup[0] : order(rowsOfGroup).First();
            // Qty is summed, so 2 rows with Qty 3 and 4 give a group Qty of 7.
            return new SizeGroup(rep.Width, rep.Height, rowsOfGroup.Sum(r => r.Qty), sorted);
        }

        var sorted = Order(rows).ToList();
        var groups = new List<SizeGroup>();
        for (int i = 0; i < sorted.Count;)
        {
            double width = sorted[i].Width;
            // Cụm Width (lệch ≤ tol so với dòng đầu cụm) — trong cụm tách theo Height.
            int j = i + 1;
            while (j < sorted.Count && Math.Abs(sorted[j].Width - width) <= tol) j++;
            // Height is resorted inside each Width cluster because the Width tolerance may have
            // mixed rows whose Heights were not in order.
            var byHeight = (descending ? sorted.GetRange(i, j - i).OrderByDescending(r => r.Height)
                    : sorted.GetRange(i, j - i).OrderBy(r => r.Height))
                .ToList();
            for (int k = 0; k < byHeight.Count;)
            {
                double height = byHeight[k].Height;
                int l = k + 1;
                while (l < byHeight.Count && Math.Abs(byHeight[l].Height - height) <= tol) l++;
                groups.Add(Close(byHeight.GetRange(k, l - k), Order));
                k = l;
            }

            i = j;
        }

        return groups;
    }

    /// <summary>Một số kích thước cho ra CSV: bỏ phần thập phân thừa và ánh xạ dấu chấm của InvariantCulture.</summary>
    internal static string Number(double value)
    {
        double r = Math.Round(value, 3, MidpointRounding.AwayFromZero);
        // Values are rounded to 3 decimals first; 1500.0004 prints as "1500" and 2.5 prints as
        // "2.5". The long cast assumes the value fits in range.
        return r == Math.Floor(r) ? ((long)r).ToString(CultureInfo.InvariantCulture) : r.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>Xuất một dòng: mã mảnh giữ như nhập, bọc ngoặc kép khi chứa dấu phân cách, ngoặc kép hoặc xuống dòng.</summary>
    internal static string Line(string? partNo, double width, double height, double qty)
    {
        string p = partNo ?? string.Empty;
        // The check also covers ';' and tab so a quoted PartNo survives being read back by Split,
        // whichever separator it picks.
        if (p.IndexOfAny(new[] { ',', '"', '\n', '\r', ';', '\t' }) >= 0)
            p = "\"" + p.Replace("\"", "\"\"") + "\"";
        // Output always uses a comma separator with invariant dots, whatever separator the input
        // used.
        return p + "," + Number(width) + "," + Number(height) + "," + Number(qty);
    }
}
