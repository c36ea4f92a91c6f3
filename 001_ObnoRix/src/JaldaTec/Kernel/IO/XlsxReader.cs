using System.IO.Compression;
using System.Xml.Linq;

namespace JaldaTec.Kernel.IO;

/// <summary>
/// Đọc sheet `.xlsx` thuần .NET qua <see cref="ZipArchive"/> — không kéo
/// thư viện ngoài. Trả dữ liệu dạng <c>List&lt;List&lt;string&gt;&gt;</c>
/// — lớp trên tự hiểu nội dung sheet.
/// </summary>
public static class XlsxReader
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Sheet 1 (index 0). Workbook không có / sheet đầu không phải
    /// <c>sheetData</c> — ném <see cref="FormatException"/>.</summary>
    public static List<List<string>> ReadSheet(string path, int sheetIndex = 0)
    {
        // The file stream is disposed here, so the returned rows must not depend on it staying
        // open.
        using var fs = File.OpenRead(path);
        return ReadSheet(fs, sheetIndex);
    }

    /// <summary>Cùng nghĩa nhưng nhận stream (mẫu/test embed, không đụng đĩa).</summary>
    public static List<List<string>> ReadSheet(Stream stream, int sheetIndex = 0)
    {
        // leaveOpen keeps the caller's stream alive after the archive is disposed; the caller
        // still owns and closes it.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        // Shared strings are loaded once up front because every "s" cell indexes into this list by
        // position.
        var shared = SharedStrings(zip);
        var sheetPath = SheetPath(zip, sheetIndex);
        var doc = Load(zip, sheetPath)
            ?? throw new FormatException($"Không đọc được sheet '{sheetPath}'.");

        var rows = new List<List<string>>();
        var nextRow = 0;
        // Rows are placed by their declared index, so gaps in the sheet become empty inner lists
        // rather than being collapsed.
        foreach (var row in doc.Descendants(Main + "row"))
        {
            // `r` đôi khi thiếu — khi đó lấy dòng ngay sau dòng trước.
            var rowIdx = int.TryParse((string?)row.Attribute("r"), out var declared) && declared > 0
                ? declared - 1
                : nextRow;
            // A missing or non-positive "r" falls back to the slot after the previous row, so rows
            // without references stay in document order.
            nextRow = rowIdx + 1;
            while (rows.Count <= rowIdx) rows.Add(new List<string>());

            var cells = rows[rowIdx];
            var colCursor = 0;
            foreach (var cell in row.Elements(Main + "c"))
            {
                // Cells without a usable reference take the column after the previous cell; for
                // example "C5" gives column 2 and the next unreferenced cell lands in column 3.
                var col = Column((string?)cell.Attribute("r")) ?? colCursor;
                colCursor = col + 1;
                while (cells.Count <= col) cells.Add("");
                cells[col] = Value(cell, shared);
            }
        }
        return rows;
    }

    /// <summary>Giá trị 1 ô. Kiểu: <c>s</c> (shared string) · <c>inlineStr</c> ·
    /// <c>b</c> bool · còn lại (số/ngày/<c>str</c>) lấy thẳng <c>&lt;v&gt;</c>.</summary>
    private static string Value(XElement cell, List<string> shared)
    {
        var type = (string?)cell.Attribute("t") ?? "n";
        var raw = (string?)cell.Element(Main + "v") ?? "";
        switch (type)
        {
            case "s":
                // An index that does not parse or lies outside the shared table yields an empty
                // string instead of throwing.
                return int.TryParse(raw, out var i) && i >= 0 && i < shared.Count ? shared[i] : "";
            case "inlineStr":
                var inline = cell.Element(Main + "is");
                return inline == null ? "" : string.Concat(inline.Descendants(Main + "t").Select(t => t.Value));
            case "b":
                // Only "1" reads as TRUE; any other raw value, including a missing one, reads as
                // FALSE.
                return raw == "1" ? "TRUE" : "FALSE";
            default:
                return raw;
        }
    }

    private static List<string> SharedStrings(ZipArchive zip)
    {
        var doc = Load(zip, "xl/sharedStrings.xml");
        // A workbook without a shared strings part is valid, so an empty table is returned instead
        // of throwing.
        if (doc == null) return new List<string>();
        return doc.Root!.Elements(Main + "si")
            .Select(si =>
                string.Concat(si.Descendants(Main + "t")
                    // bỏ <rPh> ruby phonetic (rich-text CJK) — không thì chữ bị đôi.
                    .Where(t => t.Parent?.Name != Main + "rPh")
                    .Select(t => t.Value)))
            .ToList();
    }

    /// <summary>Map sheet <c>i</c> qua workbook.xml → r:id → rels. Thiếu quan hệ
    /// này thì dùng <c>xl/worksheets/sheet(i+1).xml</c>.</summary>
    private static string SheetPath(ZipArchive zip, int index)
    {
        var workbook = Load(zip, "xl/workbook.xml")
            ?? throw new FormatException("Không phải file .xlsx (thiếu xl/workbook.xml).");
        var sheets = workbook.Descendants(Main + "sheet").ToList();
        if (index < 0 || index >= sheets.Count)
            throw new FormatException($"Workbook có {sheets.Count} sheet, không có sheet số {index + 1}.");
        // The relationship id sits in the relationships namespace, not the main one, so the
        // namespaced attribute name is required.
        var rid = (string?)sheets[index].Attribute(Rel + "id");

        var rels = Load(zip, "xl/_rels/workbook.xml.rels");
        var target = rels?.Root?.Elements(PkgRel + "Relationship")
            .FirstOrDefault(x => (string?)x.Attribute("Id") == rid)
            ?.Attribute("Target")?.Value;
        // Without a matching relationship, the conventional part name is used; sheet index 0 maps
        // to sheet1.xml.
        if (string.IsNullOrEmpty(target))
            return $"xl/worksheets/sheet{index + 1}.xml";
        // A leading slash makes the target package-absolute; otherwise it is relative to the xl
        // folder, where workbook.xml lives.
        return target!.StartsWith("/", StringComparison.Ordinal)
            ? target.Substring(1)
            : "xl/" + target;
    }

    /// <summary>Tìm entry đúng tên trước; không thấy thì so không phân biệt
    /// hoa thường.</summary>
    private static XDocument? Load(ZipArchive zip, string path)
    {
        // The exact-name lookup is tried first; the case-insensitive scan only runs when it
        // misses.
        var entry = zip.GetEntry(path)
                    ?? zip.Entries.FirstOrDefault(x => string.Equals(x.FullName, path, StringComparison.OrdinalIgnoreCase));
        if (entry == null) return null;
        using var s = entry.Open();
        return XDocument.Load(s);
    }

    /// <summary>"B12" → 1 (0-based). <c>null</c> nếu ref rỗng hoặc không có chữ cột.</summary>
    private static int? Column(string? cellRef)
    {
        if (string.IsNullOrEmpty(cellRef)) return null;
        var n = 0;
        var read = 0;
        foreach (var ch in cellRef!)
        {
            var u = char.ToUpperInvariant(ch);
            // Reading stops at the first non-letter, so "AB12" reads only "AB".
            if (u < 'A' || u > 'Z') break;
            // Column letters are bijective base 26, e.g. "AB" gives 1*26 + 2 = 28, which becomes
            // 27 once made 0-based.
            n = n * 26 + (u - 'A' + 1);
            read++;
        }
        // A reference with no leading letters returns null, so the caller falls back to its column
        // cursor.
        return read == 0 ? null : n - 1;
    }
}
