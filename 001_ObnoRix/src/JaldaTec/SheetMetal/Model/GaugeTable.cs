using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.IO;

namespace JaldaTec.SheetMetal.Model;

/// <summary>
/// Bảng gauge → bề dày, các bán kính gập dùng được và K (tùy chọn), nhập từ CSV
/// hoặc từ file Excel (.xlsx).
///
/// Định dạng cột — bắt đầu ở dòng <c>Gauge No.,Thickness,Radius,K-Factor</c>;
/// mỗi dòng một gauge, nhiều bán kính cách nhau ';' (hoặc '|'):
/// <code>
/// Gauge No.,Thickness,Radius,K-Factor
/// 16,1.36,1.19;1.59;2.38,0.444
/// 12,2.73,2.38;3.18;4.76,0.444
/// </code>
/// Dòng trước tiêu đề (tùy chọn): <c>Unit,Millimeters</c> · <c>Type,...</c> ·
/// <c>Material,...</c> · <c>Table,...</c>. Excel nhiều sheet → lấy sheet đầu.
/// Đơn vị áp cho cả bề dày lẫn bán kính; kết quả lưu theo mm.
/// Dòng tiêu đề nhận các tên cột "Thickness/Gauge", "Radius",
/// "K-Factor/K/Value/Allowance/Deduction".
///
/// Gauge có K renvabex ở đây RENVABEX ĐÈ K của thiết lập khi áp; gauge không renvabex K thì giữ
/// nguyên. Đơn vị khác mm/inch chưa hỗ trợ (báo lỗi rõ ràng).
/// </summary>
[DataContract(Namespace = "jaldatec")]
public sealed class GaugeEntry
{
    [DataMember(Order = 1)] public string Name { get; set; } = "";
    [DataMember(Order = 2)] public double Thickness { get; set; }              // mm
    [DataMember(Order = 3)] public List<double> Radii { get; set; } = new(); // mm, bán kính hợp lệ theo bảng
    [DataMember(Order = 4, EmitDefaultValue = false)] public double? KFactor { get; set; } // null = không định nghĩa

    /// <summary>
    /// DataContractSerializer builds the object without running field initializers, so the non-null
    /// defaults are set here before members are read.
    /// </summary>
    [OnDeserializing] private void OnDeserializing(StreamingContext c)
    {
        Name = "";
        Radii = new List<double>();
    }
}

[DataContract(Namespace = "jaldatec")]
public sealed class GaugeTable
{
    /// <summary>Sai số so khớp bán kính với bảng (mm).</summary>
    public const double RadiusTolerance = 0.001;

    [DataMember(Order = 1)] public string Name { get; set; } = "";
    [DataMember(Order = 2)] public string Material { get; set; } = "";
    [DataMember(Order = 3)] public List<GaugeEntry> Entries { get; set; } = new();

    /// <summary>
    /// Entries left out of the stored data would otherwise stay null after reading; reset to empty
    /// so Find and Apply can enumerate them.
    /// </summary>
    [OnDeserializing] private void OnDeserializing(StreamingContext c)
    {
        Name = "";
        Material = "";
        Entries = new List<GaugeEntry>();
    }

    /// <summary>Tra gauge theo tên (không phân biệt hoa thường; cắt khoảng trắng).</summary>
    public GaugeEntry? Find(string name) =>
        Entries.FirstOrDefault(e => string.Equals(e.Name.Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Đọc bảng gauge từ nội dung CSV. <paramref name="name"/> là tên hiển thị
    /// (mặc định ""). Mọi dòng lỗi → <see cref="FormatException"/>
    /// kèm số dòng để người dùng sửa đúng chỗ.
    /// </summary>
    public static GaugeTable ParseCsv(string text, string name = "")
    {
        var rows = new List<(int No, IList<string> Cells)>();
        int lineNo = 0;
        // CRLF is folded to LF before splitting so each line number matches what an editor shows;
        // lone '\r' endings are not split.
        foreach (string raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            lineNo++;
            string line = raw.Trim();
            // Blank and '#' lines still advance lineNo, so error messages point at the real line
            // in the file.
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            rows.Add((lineNo, SplitCsv(line)));
        }
        return ParseRows(rows, name, "Dòng ");
    }

    /// <summary>
    /// Đọc một bảng gauge từ file Excel (.xlsx). Sheet đầu; dòng trống bỏ qua.
    /// Quy tắc đọc như <see cref="ParseCsv"/>.
    /// </summary>
    public static GaugeTable ParseXlsx(Stream stream, string name = "")
    {
        List<List<string>> grid;
        try { grid = XlsxReader.ReadSheet(stream, 0); }
        catch (InvalidDataException ex)
        {
            throw new FormatException($"File Excel hỏng hoặc không phải .xlsx: {ex.Message}", ex);
        }
        var rows = new List<(int No, IList<string> Cells)>();
        // Excel row numbers are the 1-based grid index, so rows that are entirely blank are
        // skipped but still counted.
        for (int i = 0; i < grid.Count; i++)
            if (grid[i].Any(c => c.Trim().Length > 0))
                rows.Add((i + 1, grid[i]));
        return ParseRows(rows, name, "Hàng ");
    }

    /// <summary>
    /// Nạp bảng từ file bất kỳ: đuôi .xlsx thì đọc như Excel, còn lại như CSV
    /// (tên bảng lấy từ tên file, bỏ đuôi "(.gauge)").
    /// </summary>
    public static GaugeTable Load(string path)
    {
        // Strips ".gauge" anywhere in the base name, so "steel.gauge.csv" gives the table name
        // "steel".
        string nm = Path.GetFileNameWithoutExtension(path).Replace(".gauge", "");
        // Every extension other than .xlsx, including none, is read as CSV text.
        if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
            return ParseCsv(File.ReadAllText(path), nm);
        using var fs = File.OpenRead(path);
        return ParseXlsx(fs, nm);
    }

    /// <summary>Đọc bảng gauge từ các dòng đã tách ô (cả CSV lẫn Excel chạy qua đây).</summary>
    private static GaugeTable ParseRows(IEnumerable<(int No, IList<string> Cells)> rows,
                                        string name, string where)
    {
        var table = new GaugeTable { Name = name };
        // Unit applies only to rows read after the Unit line, so it must appear above the header
        // to affect thickness and radii.
        double unit = 1.0;                // hệ số về mm: mm×1, inch×25,4
        bool header = false;
        // False when Type mentions allowance or deduction; K cells are then ignored for every
        // following row, because those values are not K-factors.
        bool typeOk = true;               // Type là allowance/deduction ⇒ bỏ qua cột K
        // Used only when the header line does not name a column; a header that names none keeps
        // thickness in 1, radius in 2 and K in 3.
        int cThk = 1, cRad = 2, cK = 3;   // vị trí cột theo tiêu đề (mặc định)
        GaugeEntry? current = null;
        foreach (var (lineNo, cells) in rows)
        {
            string Cell(int i) => i < cells.Count ? (cells[i] ?? "").Trim() : "";
            string a0 = Cell(0).TrimEnd(':').Trim();

            if (!header)
            {
                // Định nghĩa phần trên dòng tiêu đề; chặn an toàn: dòng dữ liệu thường
                // có cột 2 là số — dòng tiêu đề không thể.
                string a1 = Cell(1);
                if (a0.Equals("Unit", StringComparison.OrdinalIgnoreCase)
                    || a0.Equals("Units", StringComparison.OrdinalIgnoreCase))
                {
                    // A Unit line with an empty second cell is not consumed here and drops through
                    // to the ignored-metadata branch.
                    if (a1.Length > 0)
                    {
                        string u = a1.ToLowerInvariant();
                        unit = u.StartsWith("in", StringComparison.Ordinal) ? 25.4
                            : u.StartsWith("mm", StringComparison.Ordinal) || u.StartsWith("milli", StringComparison.Ordinal)
                            ? 1.0
                            : throw new FormatException($"{where}{lineNo}: đơn vị '{a1}' không hỗ trợ (Millimeters/Inches).");
                        continue;
                    }
                }
                if (a0.Equals("Type", StringComparison.OrdinalIgnoreCase) && a1.Length > 0)
                {
                    typeOk = a1.IndexOf("allowance", StringComparison.OrdinalIgnoreCase) < 0
                          && a1.IndexOf("deduction", StringComparison.OrdinalIgnoreCase) < 0;
                    continue;
                }
                if (a0.Equals("Material", StringComparison.OrdinalIgnoreCase) && a1.Length > 0) { table.Material = a1; continue; }
                if ((a0.Equals("Table", StringComparison.OrdinalIgnoreCase)
                     || a0.Equals("Name", StringComparison.OrdinalIgnoreCase)) && a1.Length > 0) { table.Name = a1; continue; }
                // The second cell must not parse as a number, so a data row whose gauge name
                // starts with "Gauge" is not mistaken for the header.
                if (a0.StartsWith("Gauge", StringComparison.OrdinalIgnoreCase)
                    && cells.Count >= 2 && !double.TryParse(a1, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    header = true;
                    for (int k = 1; k < cells.Count; k++)
                    {
                        string h = Cell(k).ToLowerInvariant();
                        // Matched in order radius, K, thickness; a heading such as "Radius Factor"
                        // is taken as the radius column.
                        if (h.Contains("radi")) cRad = k;
                        else if (h.Contains("factor") || h == "k" || h.Contains("value")
                                 || h.Contains("allowance") || h.Contains("deduction")) cK = k;
                        else if (h.Contains("thick") || h.StartsWith("gauge", StringComparison.Ordinal)) cThk = k;
                    }
                    continue;
                }
                continue;                 // metadata khác / renvabex chú trước tiêu đề: bỏ qua
            }

            string thkCell = Cell(cThk), radCell = Cell(cRad), kCell = Cell(cK);
            // A row with an empty first cell adds radii to the previous gauge; its K is used only
            // if that gauge has none yet.
            if (a0.Length == 0)
            {
                // Dòng nối: bán kính tiếp theo của gauge trên
                if (current == null) throw new FormatException($"{where}{lineNo}: thiếu tên gauge.");
                AddRadii(current, radCell, unit, where, lineNo);
                if (current.KFactor == null && typeOk && kCell.Length > 0)
                    current.KFactor = ParseK(kCell, where, lineNo);
                continue;
            }
            if (thkCell.Length == 0)
                throw new FormatException($"{where}{lineNo}: thiếu bề dày.");
            // The negated comparison also rejects NaN, which TryParse accepts.
            if (!double.TryParse(thkCell, NumberStyles.Float, CultureInfo.InvariantCulture, out double thk) || !(thk > 0))
                throw new FormatException($"{where}{lineNo}: bề dày '{thkCell}' không hợp lệ.");
            var entry = new GaugeEntry { Name = a0, Thickness = thk * unit };
            AddRadii(entry, radCell, unit, where, lineNo);
            if (typeOk && kCell.Length > 0)
                entry.KFactor = ParseK(kCell, where, lineNo);
            // Duplicate names are compared case-insensitively and trimmed, the same rule Find
            // uses, so "16" and " 16 " clash.
            if (table.Find(entry.Name) != null)
                throw new FormatException($"{where}{lineNo}: gauge '{entry.Name}' bị lặp.");
            table.Entries.Add(entry);
            current = entry;
        }
        if (table.Entries.Count == 0)
            throw new FormatException("Bảng gauge không có dòng dữ liệu (cần dòng tiêu đề 'Gauge No.,Thickness,…').");
        return table;
    }

    private static void AddRadii(GaugeEntry e, string cell, double unit, string where, int lineNo)
    {
        // Empty pieces such as "1.2;;2" are dropped, so an empty radius cell adds no radii and
        // raises no error.
        foreach (string r0 in cell.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Zero radius is allowed; only negative or non-numeric values fail.
            if (!double.TryParse(r0.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double r) || r < 0)
                throw new FormatException($"{where}{lineNo}: bán kính '{r0}' không hợp lệ.");
            double mm = r * unit;
            // Radii that are the same within 1e-9 mm after unit conversion are stored once; the
            // tolerance is far tighter than RadiusTolerance.
            if (!e.Radii.Any(x => Math.Abs(x - mm) <= 1e-9)) e.Radii.Add(mm);
        }
    }

    private static double ParseK(string cell, string where, int lineNo)
    {
        // Both bounds are exclusive and written negated so NaN also fails; 0 and 1 are rejected.
        if (!double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double k) || !(k > 0) || !(k < 1))
            throw new FormatException(
                $"{where}{lineNo}: K '{cell}' phải trong (0, 1) — lõi gập không nhận K = 1.");
        return k;
    }

    /// <summary>Tách một dòng CSV theo dấu phẩy, hỗ trợ ngoặc kép bao cả chữ lẫn số ("1,5").</summary>
    private static List<string> SplitCsv(string line)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool inQuote = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                // Inside quotes a doubled quote is a literal quote; outside quotes it toggles
                // quoting twice and adds nothing.
                if (inQuote && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else inQuote = !inQuote;
            }
            else if (ch == ',' && !inQuote) { cells.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        // The last cell is always added, so a trailing comma yields an empty final cell and an
        // empty line yields one empty cell.
        cells.Add(cur.ToString());
        return cells;
    }

    /// <summary>
    /// Áp một gauge lên bộ thiết lập: bề dày, bán kính trong bảng gần nhất với
    /// <c>DefaultInnerRadius</c> hiện tại (giữ nguyên nếu đã khớp), và K nếu gauge
    /// có định nghĩa; lưu luôn tham chiếu bảng + tên gauge.
    /// </summary>
    public void Apply(SmSettings s, string gaugeName)
    {
        var e = Find(gaugeName) ?? throw new ArgumentException($"Không có gauge '{gaugeName}' trong bảng {Name}.");
        s.Thickness = e.Thickness;
        // The radius is kept when it already matches an entry within 0.001 mm; otherwise the
        // nearest wins, and ties go to the earlier radius in table order.
        if (e.Radii.Count > 0 && !e.Radii.Any(r => Math.Abs(r - s.DefaultInnerRadius) <= RadiusTolerance))
            s.DefaultInnerRadius = e.Radii.OrderBy(r => Math.Abs(r - s.DefaultInnerRadius)).First();
        // K from the table replaces any allowance in the settings; gauges without K leave it as it
        // is.
        if (e.KFactor is double k) s.Allowance = BendAllowanceSpec.KFactor(k);
        // Stores this table object itself, so the settings refer to it and it is also serialized
        // with them.
        s.Gauge = this;
        s.GaugeName = e.Name;
    }
}
