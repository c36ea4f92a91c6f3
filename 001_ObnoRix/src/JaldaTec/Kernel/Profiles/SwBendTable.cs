/*
 * Turns a bend table sheet exported from the CAD tool into profile data. Read opens the workbook
 * and passes the first sheet's rows to Parse, which walks them top to bottom. Key rows set unit,
 * kind and material, and each thickness row opens a block. The first non-blank unkeyed row after
 * it gives the radius axis, and numeric-keyed rows give one angle each. ToTable merges the blocks
 * onto shared axes as a flat lookup table. AddTo writes into a profile either that table with one
 * Table rule, or one KFactor rule per thickness/radius pair, replacing rows from an earlier import
 * with the same id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JaldaTec.Kernel.IO;
using ToolCore.SheetMetal;

namespace JaldaTec.Kernel.Profiles;

// Bảng tra gia công xuất từ phần mềm CAD (SOLIDWORKS): Excel nhiều khối, mỗi
// khối một bề dày, trục gốc = BÁN KÍNH TRONG, trục đứng = GÓC, ô rỗng là vùng
// phần mềm không định nghĩa.
//
// Import viết bằng C#, biên lỗi rõ ràng, không cần Python trên máy thợ.
// Kết quả là DỮ LIỆU bảng và luật trong hồ sơ.
//
// Trên đỉnh bảng mỗi khối còn "角度/Angle" — tên trục góc, KHÔNG phải giá trị.
public sealed class SwBendBlock
{
    /// <summary>
    /// Stored in millimetres, already multiplied by the sheet's unit scale.
    /// </summary>
    public double ThicknessMm { get; set; }
    public List<double> RadiiMm { get; } = new();              // mm
    public List<double> AnglesDeg { get; } = new();            // độ nguyên văn
    // values[góc][bán kính]; null = phần mềm không định nghĩa.
    public List<double?[]> Values { get; } = new();
}

public sealed class SwBendTable
{
    /// <summary>
    /// Holds one of the three strings KindOf returns; the empty default makes Parse fail at its end
    /// if no type key was seen.
    /// </summary>
    public string Kind { get; set; } = "";                     // Deduction/BendAllowance/KFactor
    public string Material { get; set; } = "";
    public List<SwBendBlock> Blocks { get; } = new();
}

public static class SwBendTableImport
{
    public static SwBendTable Read(string path)
    {
        // The stream stays open for the whole parse and is disposed when Read returns.
        using var fs = File.OpenRead(path);
        return Read(fs);
    }

    public static SwBendTable Read(Stream xlsx)
    {
        List<List<string>> rows;
        // Only the first sheet, index 0, is read.
        try { rows = XlsxReader.ReadSheet(xlsx, 0); }
        // File hỏng/cắt cụt lộ thành InvalidDataException; đổi sang FormatException.
        catch (InvalidDataException ex) { throw new FormatException("File Excel hỏng hoặc không phải .xlsx: " + ex.Message, ex); }
        return Parse(rows);
    }

    public static SwBendTable Parse(IList<List<string>> rows)
    {
        var table = new SwBendTable();
        // The unit key must come before any thickness row; otherwise scale stays NaN and the
        // thickness branch throws.
        double scale = double.NaN;     // mm mỗi đơn vị; NaN = chưa thấy khoá unit
        SwBendBlock? block = null;
        // Marks that the current block's radius row has been read; each new thickness block resets
        // it.
        bool axisDone = false;
        for (int ri = 0; ri < rows.Count; ri++)
        {
            var r = rows[ri];
            string Cell(int c) => c < r.Count ? (r[c] ?? "").Trim() : "";
            // A trailing ASCII or full-width colon is dropped, so "Units:" and "Units" are treated
            // the same.
            var key = Cell(0).TrimEnd(':', '：').Trim();
            // Has is a case-insensitive substring test, so the branch order decides which key
            // wins: a first cell containing "unit" is always a unit row. Rows whose key matches
            // nothing and is not a number are skipped.
            if (Has(key, "単位", "unit")) scale = UnitScale(Cell(1), ri);
            else if (Has(key, "種類", "type")) table.Kind = KindOf(Cell(1), ri);
            else if (Has(key, "材料", "material")) table.Material = Cell(1);
            else if (Has(key, "厚み", "板厚", "thickness"))
            {
                if (double.IsNaN(scale)) throw new FormatException($"Hàng {ri + 1}: thiếu khoá đơn vị (単位:/Units:) trước khối bề dày.");
                if (!Num(Cell(1), out var th) || !(th > 0)) throw new FormatException($"Hàng {ri + 1}: bề dày '{Cell(1)}' không hợp lệ.");
                // Example: unit cm (scale 10) and thickness cell "0.15" give a 1.5 mm block.
                block = new SwBendBlock { ThicknessMm = th * scale };
                // The duplicate check compares scaled values within 1e-9.
                if (table.Blocks.Any(b => Math.Abs(b.ThicknessMm - block.ThicknessMm) < 1e-9))
                    throw new FormatException($"Hàng {ri + 1}: bề dày {Cell(1)} bị lặp.");
                table.Blocks.Add(block);
                axisDone = false;
            }
            else if (block != null && !Has(key, "角度", "angle"))
            {
                // Hàng "角度/Angle" là tên TRỤC góc, không phải giá trị.
                if (key.Length == 0)
                {
                    // Only the first unkeyed row with a non-blank cell after column 0 becomes the
                    // radius axis; blank rows before it and later unkeyed rows are ignored.
                    if (!axisDone && !r.Skip(1).All(c => (c ?? "").Trim().Length == 0))
                    {
                        for (int c = 1; c < r.Count; c++)
                        {
                            var rv = Cell(c);
                            // The first blank cell ends the radius axis, and columns after it are
                            // never read as radii.
                            if (rv.Length == 0) break;
                            // A zero radius is accepted; negative or non-numeric text throws.
                            if (!Num(rv, out var rr) || rr < 0)
                                throw new FormatException($"Hàng {ri + 1}: bán kính '{rv}' không hợp lệ.");
                            block.RadiiMm.Add(rr * scale);
                        }
                        axisDone = true;
                    }
                }
                else if (Num(key, out var angle))
                {
                    // An angle row needs the block's radius axis first.
                    if (!axisDone) throw new FormatException($"Hàng {ri + 1}: khối bề dày thiếu hàng bán kính.");
                    // There is one slot per radius, so cells past the radius count are ignored and
                    // blank cells stay null. Example: radii 1, 2, 3 and the row "90 | 0.5 | | 0.7"
                    // give [0.5, null, 0.7] before scaling.
                    var vals = new double?[block.RadiiMm.Count];
                    for (int i = 0; i < vals.Length; i++)
                    {
                        var cell = Cell(i + 1);
                        if (cell.Length == 0) continue;                  // SW không định nghĩa
                        if (!Num(cell, out var v)) throw new FormatException($"Hàng {ri + 1}: giá trị '{cell}' không phải số.");
                        // K-factor là TỶ LỆ, không thứ nguyên: chỉ riêng nó miễn
                        // đổi đơn vị.
                        vals[i] = table.Kind == "KFactor" ? v : v * scale;
                    }
                    // Angles keep their written value, with no unit scaling and no duplicate check
                    // within the block.
                    block.AnglesDeg.Add(angle);
                    block.Values.Add(vals);
                }
            }
        }
        // A missing type key is only reported after the whole sheet has been walked.
        if (table.Kind.Length == 0) throw new FormatException("Thiếu khoá loại bảng (種類:/Type:).");
        // Blocks with no angle rows can remain in Blocks; ToTable and AddTo filter them out by
        // AnglesDeg.Count.
        if (table.Blocks.Count == 0 || table.Blocks.All(b => b.AnglesDeg.Count == 0))
            throw new FormatException("Bảng uốn không có khối bề dày nào có dữ liệu.");
        return table;
    }

    public static UnfoldTableRow ToTable(SwBendTable t, string id, string source)
    {
        if (t.Kind == "KFactor")
            throw new FormatException("Bảng K-factor không thành bảng tra BD/BA — dùng AddTo (luật KFactor).");
        // Ordering blocks by thickness makes the thickness axis ascending.
        var blocks = t.Blocks.Where(b => b.AnglesDeg.Count > 0).OrderBy(b => b.ThicknessMm).ToList();
        // The axes are the sorted union over all blocks, so a block lacking a radius or angle
        // present in another block gets null cells there.
        var radii = Axis(blocks.SelectMany(b => b.RadiiMm));
        var angles = Axis(blocks.SelectMany(b => b.AnglesDeg));
        var tr = new UnfoldTableRow
        {
            Id = id, Enabled = true, ValueKind = t.Kind, Interpolation = "Linear", AngleConvention = "Bend",
            ThicknessAxisMm = blocks.Select(b => b.ThicknessMm).ToList(),
            InsideRadiusAxisMm = radii, AngleAxisDeg = angles, Source = source
        };
        // Values are flattened thickness first, then radius, with angle varying fastest. Example:
        // 2 thicknesses, 3 radii and 4 angles give 24 entries, and zero-based thickness 1, radius
        // 2, angle 3 sits at (1*3+2)*4+3 = 23.
        foreach (var b in blocks)
            foreach (var r in radii)
            {
                for (int ia = 0; ia < angles.Count; ia++)
                {
                    // The block's own angle and radius positions are found by matching the merged
                    // axis values within 1e-9.
                    var ai = b.AnglesDeg.FindIndex(x => Math.Abs(x - angles[ia]) < 1e-9);
                    var ri = b.RadiiMm.FindIndex(x => Math.Abs(x - r) < 1e-9);
                    tr.Values.Add(ai >= 0 && ri >= 0 ? b.Values[ai][ri] : null);
                }
            }
        return tr;
    }

    public static List<UnfoldRuleRow> AddTo(ManufacturingProfileDocument p, SwBendTable t, string id, string source, string revision = "")
    {
        var prefix = "swtable-" + id;
        // Priority is 50 plus the count of distinct priorities among rules from other imported
        // ids; this id's own old rules are not counted. Example: other imports at 50 and 51 give
        // 52.
        var priority = 50 + p.UnfoldRules.Where(x => x.Id.StartsWith("swtable-", StringComparison.Ordinal)
                                      && x.Id != prefix && !x.Id.StartsWith(prefix + "-", StringComparison.Ordinal))
                                  .Select(x => x.Priority).Distinct().Count();
        // MaterialId can add a new material entry to the profile.
        var matId = MaterialId(p, t.Material);
        var blocks = t.Blocks.Where(b => b.AnglesDeg.Count > 0).ToList();
        // Min and Max need at least one block with angle rows, which Parse ensures for tables it
        // returns.
        var tMin = blocks.Min(b => b.ThicknessMm);
        var tMax = blocks.Max(b => b.ThicknessMm);
        var rules = new List<UnfoldRuleRow>();

        if (t.Kind != "KFactor")
        {
            var table = ToTable(t, prefix, source);
            table.Revision = revision;
            // Import lặp lại phải THAY rule+bảng cũ, không chồng.
            p.UnfoldTables.RemoveAll(x => x.Id == prefix);
            p.UnfoldTables.Add(table);
            // The radius range comes from the merged axis ends. The opening angle is 180 minus the
            // bend angle, so the order flips: bend angles 30 to 120 give openings 60 to 150.
            rules.Add(new UnfoldRuleRow
            {
                Id = prefix, Priority = priority, Enabled = true, MaterialId = matId,
                MinimumThicknessMm = tMin, MaximumThicknessMm = tMax,
                MinimumInsideRadiusMm = table.InsideRadiusAxisMm.First(), MaximumInsideRadiusMm = table.InsideRadiusAxisMm.Last(),
                MinimumOpeningAngleDeg = 180 - table.AngleAxisDeg.Last(), MaximumOpeningAngleDeg = 180 - table.AngleAxisDeg.First(),
                Method = "Table", TableId = prefix, Source = source, Revision = revision
            });
        }
        else
        {
            foreach (var b in blocks)
                for (int ir = 0; ir < b.RadiiMm.Count; ir++)
                {
                    // Collects the K values of every angle row that has a value at this radius.
                    var ks = b.Values.Select(v => v[ir]).Where(v => v.HasValue).Select(v => v!.Value).ToList();
                    if (ks.Count == 0) continue;
                    // K must be constant over angle within 1e-9, because each rule covers openings
                    // 0 to 180 for a single thickness and radius.
                    if (ks.Max() - ks.Min() > 1e-9)
                        throw new FormatException($"Bảng K-factor: K đổi theo góc ở t = {Fmt(b.ThicknessMm)}, r = {Fmt(b.RadiiMm[ir])} — chưa hỗ trợ.");
                    // Example rule id: id "A", t 1.5 and r 2 give "swtable-A-t1.5-r2".
                    var k = ks[0];
                    if (!(k > 0 && k <= 1)) throw new FormatException($"Bảng K-factor: K {Fmt(k)} ngoài (0, 1].");
                    // KFactor nguyên văn: một luật cho mỗi cặp bề dày/bán kính.
                    rules.Add(new UnfoldRuleRow
                    {
                        Id = $"{prefix}-t{Fmt(b.ThicknessMm)}-r{Fmt(b.RadiiMm[ir])}", Priority = priority,
                        Enabled = true, MaterialId = matId,
                        MinimumThicknessMm = b.ThicknessMm, MaximumThicknessMm = b.ThicknessMm,
                        MinimumInsideRadiusMm = b.RadiiMm[ir], MaximumInsideRadiusMm = b.RadiiMm[ir],
                        MinimumOpeningAngleDeg = 0, MaximumOpeningAngleDeg = 180,
                        Method = "KFactor", KFactor = k, Source = source, Revision = revision
                    });
                }
        }
        // Rules are added only after every check passes; the old table and rules are removed
        // only at this point.
        if (t.Kind == "KFactor") p.UnfoldTables.RemoveAll(x => x.Id == prefix);
        // Matching the prefix exactly or the prefix plus "-" removes this id's Table rule and
        // KFactor rules, but leaves ids such as "swtable-AB".
        p.UnfoldRules.RemoveAll(x => x.Id == prefix || x.Id.StartsWith(prefix + "-", StringComparison.Ordinal));
        p.UnfoldRules.AddRange(rules);
        return rules;
    }

    // SW renvabex tên vật liệu dài và dùng tên hiển thị SOLIDWORKS khác hồ sơ tối giản.
    // Nhận exact/alias/prefix trước; chỉ tạo entry mới khi tên thật sự không có.
    static string MaterialId(ManufacturingProfileDocument p, string name)
    {
        // A null or blank name gives "", and no material is added.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return "";
        // Resolve also accepts a name that starts with a material Id.
        var resolved = ProfileMaterials.Resolve(p, n);
        if (!string.IsNullOrEmpty(resolved)) return resolved!;
        // A trimmed, case-insensitive exact check on Id, canonical name and aliases, run only if
        // Resolve found nothing.
        var hit = p.Materials.FirstOrDefault(x => Eq(x.Id, n) || Eq(x.CanonicalName, n) || (x.Aliases ?? new List<string>()).Any(a => Eq(a, n)));
        if (hit != null) return hit.Id;
        // The new entry uses the trimmed name as both Id and canonical name.
        p.Materials.Add(new MaterialProfile { Id = n, CanonicalName = n });
        return n;
    }

    static bool Eq(string? a, string b) => string.Equals((a ?? "").Trim(), b, StringComparison.OrdinalIgnoreCase);
    static List<double> Axis(IEnumerable<double> values)
    {
        var axis = new List<double>();
        // A value within 1e-9 of the last kept one is dropped. Example: 1.0, 2.0 and 1.0000000001
        // give [1.0, 2.0].
        foreach (var v in values.OrderBy(x => x))
            if (axis.Count == 0 || v - axis[^1] > 1e-9) axis.Add(v);
        return axis;
    }

    /// <summary>
    /// An empty key never matches, so unkeyed rows never enter the key branches.
    /// </summary>
    static bool Has(string key, params string[] words)
        => key.Length > 0 && words.Any(w => key.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Uses invariant culture, so the decimal separator is a dot. NaN and infinity are rejected
    /// even when the text parses as them.
    /// </summary>
    static bool Num(string s, out double v)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);

    static double UnitScale(string s, int row)
    {
        // The order of checks matters: "mm" and "milli" come before the bare "m", so millimetres
        // scale by 1 and not 1000, and "centi" is tested before "meter". Example: "Centimeters"
        // lowercases and matches "centi", giving 10.
        var q = s.ToLowerInvariant();
        if (Contains(q, "ﾐﾘ", "ミリ", "milli", "mm")) return 1.0;
        if (Contains(q, "ｾﾝﾁ", "センチ", "centi", "cm")) return 10.0;
        if (Contains(q, "ｲﾝﾁ", "インチ", "inch", "in")) return 25.4;
        if (Contains(q, "ﾌｨｰﾄ", "フィート", "feet", "foot", "ft")) return 304.8;
        if (Contains(q, "ﾒｰﾄﾙ", "メートル", "meter", "metre", "m")) return 1000.0;
        throw new FormatException($"Hàng {row + 1}: đơn vị '{s}' không hỗ trợ.");
    }

    static string KindOf(string s, int row)
    {
        var q = s.ToLowerInvariant();
        // Lowercasing lets "Bend Deduction" and "K-Factor" match the lower-case terms.
        if (Contains(q, "展開長補正", "deduction")) return "Deduction";
        if (Contains(q, "許容差", "allowance")) return "BendAllowance";
        if (Contains(q, "k係数", "k-factor", "k factor", "kfactor")) return "KFactor";
        throw new FormatException($"Hàng {row + 1}: loại bảng '{s}' không hỗ trợ (Bend Deduction / Bend Allowance / K-Factor).");
    }

    static bool Contains(string s, params string[] parts) => parts.Any(p => s.IndexOf(p, StringComparison.Ordinal) >= 0);
    /// <summary>
    /// Prints up to three decimals with trailing zeros dropped: 1.5 gives "1.5" and 2.0 gives "2".
    /// </summary>
    static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
