using System.Globalization;
using System.Text;
using JaldaTec.Fab;

namespace JaldaTec.Kernel.Dxf;

/// <summary>
/// Reads an exported DXF without a DXF library — the whole format is group code / value
/// pairs, and the entities a fabrication DXF carries (LINE, ARC, CIRCLE, POLYLINE/VERTEX)
/// are simple enough to measure directly.
///
/// This is deliberately a <b>checker</b>, not a round-trip parser: it answers "is this file
/// valid, complete, and does it measure what it should".
/// </summary>
public static class DxfCheck
{
    /// <summary>
    /// Reads the whole file into memory at once; a missing file or I/O failure throws here and is
    /// never turned into a summary error.
    /// </summary>
    public static DxfSummary ReadFile(string path)
    {
        // Read raw bytes and decode as UTF-8; invalid bytes become replacement characters
        // instead of throwing. GetString keeps a byte order mark as a leading U+FEFF, which Trim
        // does not remove, so it is dropped here.
        var bytes = File.ReadAllBytes(path);
        var text = new UTF8Encoding(false, throwOnInvalidBytes: false).GetString(bytes);
        return Read(text.StartsWith('\uFEFF') ? text[1..] : text);
    }

    /// <summary>
    /// Problems become entries in Errors rather than exceptions; the summary is returned with
    /// whatever was measured up to that point.
    /// </summary>
    public static DxfSummary Read(string text)
    {
        var s = new DxfSummary();
        text ??= "";
        // A binary DXF begins "AutoCAD Binary DXF". Its entity records are not these pairs.
        if (text.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
        {
            s.Errors.Add(FabLang.T("DXF nhị phân — không hỗ trợ.", "Binary DXF — not supported.", "バイナリDXF — 未対応。"));
            return s;
        }

        // CRLF is replaced before lone CR, so a Windows line ending yields one break, not an empty
        // line between two.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        // A trailing newline is normal; anything past it is not.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count % 2 != 0)
        {
            s.Errors.Add(FabLang.T("Số dòng lẻ — file bị cắt cụt?", "Odd number of lines — truncated file?", "行数が奇数 — ファイルが途切れていますか?"));
            // The unpaired last line is dropped so the pair loop below never reads past the end.
            lines.RemoveAt(lines.Count - 1);
        }

        // (code, value, 1-based line of the value line). The value line of the pair that
        // starts at 0-based line k is k+1, so the 1-based number is k+2.
        var pairs = new List<(int Code, string Value, int Line)>(lines.Count / 2);
        for (var k = 0; k + 1 < lines.Count; k += 2)
        {
            if (!int.TryParse(lines[k].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                s.Errors.Add(FabLang.T($"Mã nhóm không đọc được ở dòng {k + 1}: '{lines[k].Trim()}'.", $"Unreadable group code at line {k + 1}: '{lines[k].Trim()}'.", $"{k + 1} 行目のグループコードが読めません: '{lines[k].Trim()}'。"));
                // Returning here leaves the summary without the ENTITIES and EOF checks; only this
                // one error is reported.
                return s; // A misaligned stream would make every number after it noise.
            }
            // Example: the pair starting at 0-based line 4 has its value on 0-based line 5,
            // reported as line 6.
            pairs.Add((code, lines[k + 1], k + 2));
        }

        string? section = null;
        var sawEntities = false;
        var sawEof = false;
        var headerVar = "";

        // Handle references — pointer codes 330/340/350/360.
        var refs = new List<(string Handle, int Line)>();

        DxfEntity? poly = null;       // Open POLYLINE awaiting its VERTEX run and SEQEND.

        var i = 0;
        while (i < pairs.Count)
        {
            var (code, val, line) = pairs[i];
            var v = val.Trim();

            if (code == 0 && v == "EOF") { sawEof = true; break; }

            if (code == 0 && v == "SECTION")
            {
                // A SECTION with no following code-2 name gets an empty section name, so nothing
                // below treats its content as HEADER or ENTITIES.
                section = i + 1 < pairs.Count && pairs[i + 1].Code == 2 ? pairs[i + 1].Value.Trim() : "";
                if (section == "ENTITIES") sawEntities = true;
                // Skips the name pair as well, so the name is not read as content of the section.
                i += 2;
                continue;
            }
            if (code == 0 && v == "ENDSEC")
            {
                // A POLYLINE still open at the end of a section is measured and reported rather
                // than carried into the next section.
                if (poly != null) { MissingSeqend(s, poly); poly = null; }
                section = null;
                i++;
                continue;
            }

            if (section == "HEADER")
            {
                // Header variables are tracked by their code-9 name; a value pair is only taken
                // while that name is current.
                if (code == 9) headerVar = v;
                else if (headerVar == "$ACADVER" && code == 1) s.Version = v;
                else if (headerVar == "$HANDSEED" && code == 5) s.HandSeed = v;
                i++;
                continue;
            }

            // Entity boundary = the next group-0 code. Collect the entity's pairs and we
            // are done with it; what inspection needs is the whole run per entity anyway
            // (a VERTEX belongs to the POLYLINE above it, not to its own record).
            var j = i + 1;
            while (j < pairs.Count && pairs[j].Code != 0) j++;
            // Entities outside ENTITIES are also grouped, so their handles and references still
            // feed the handle check.
            var group = pairs.GetRange(i, j - i);

            foreach (var g in group)
            {
                // Code 105 is collected alongside code 5, so both count as declared handles.
                if (g.Code is 5 or 105) s.Handles.Add(g.Value.Trim());
                else if (g.Code is 330 or 340 or 350 or 360)
                {
                    // A "0" reference means none, not a dangling reference.
                    var r = g.Value.Trim();
                    if (r.Length > 0 && r != "0") refs.Add((r, g.Line));
                }
            }

            if (section == "ENTITIES")
            {
                if (code == 0)
                {
                    var type = v;
                    if (type == "VERTEX")
                    {
                        if (poly == null)
                        {
                            s.Errors.Add(FabLang.T($"VERTEX nằm ngoài POLYLINE (dòng {line}).", $"VERTEX outside POLYLINE (line {line}).", $"POLYLINE 外の VERTEX ({line} 行目)。"));
                        }
                        else
                        {
                            // A missing code adds 0 and an unreadable one adds NaN, which then
                            // runs through the polyline's length and area.
                            poly.Vertices.Add((Num(s, group, 10), Num(s, group, 20), Num(s, group, 42)));
                        }
                    }
                    else if (type == "SEQEND")
                    {
                        if (poly == null) s.Errors.Add(FabLang.T($"SEQEND không có POLYLINE (dòng {line}).", $"SEQEND without POLYLINE (line {line}).", $"POLYLINE のない SEQEND ({line} 行目)。"));
                        else { FinishPolyline(s, poly); poly = null; }
                    }
                    else
                    {
                        // Any other entity arriving while a POLYLINE is open ends that POLYLINE
                        // with a missing-SEQEND error.
                        if (poly != null) { MissingSeqend(s, poly); poly = null; }

                        var e = new DxfEntity { Type = type };
                        foreach (var g in group)
                        {
                            if (g.Code == 8) e.Layer = g.Value.Trim();
                            else if (g.Code == 5) e.Handle = g.Value.Trim();
                        }

                        if (type == "POLYLINE")
                        {
                            e.Closed = (Int(s, group, 70) & 1) != 0;
                            // Its length and area are added only when its VERTEX run ends, in
                            // FinishPolyline; its count is taken now.
                            poly = e;
                            s.Entities.Add(e);
                            Count(s, e);
                        }
                        else
                        {
                            Measure(s, e, group);
                            s.Entities.Add(e);
                            Count(s, e);
                            AddMeasures(s, e);
                        }
                    }
                }
            }

            i = j;
        }

        // Covers a file that stops with a POLYLINE still open, even after EOF breaks the loop.
        if (poly != null) MissingSeqend(s, poly);
        if (!sawEntities) s.Errors.Add(FabLang.T("Không có mục ENTITIES.", "No ENTITIES section.", "ENTITIES セクションがありません。"));
        if (!sawEof) s.Errors.Add(FabLang.T("Thiếu dấu kết thúc EOF — file bị cắt cụt?", "Missing EOF — truncated file?", "EOF がありません — ファイルが途切れていますか?"));

        CheckHandles(s, refs);
        return s;
    }

    /// <summary>Closed-form measurements for the primitive entities, in the file's units.</summary>
    private static void Measure(DxfSummary s, DxfEntity e, List<(int Code, string Value, int Line)> g)
    {
        switch (e.Type)
        {
            case "LINE":
            {
                double x1 = Num(s, g, 10), y1 = Num(s, g, 20), x2 = Num(s, g, 11), y2 = Num(s, g, 21);
                e.Vertices.Add((x1, y1, 0.0));
                e.Vertices.Add((x2, y2, 0.0));
                e.Length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                break;
            }
            case "CIRCLE":
                e.X = Num(s, g, 10); e.Y = Num(s, g, 20); e.Radius = Num(s, g, 40);
                e.Closed = true;
                e.Length = 2 * Math.PI * Math.Abs(e.Radius);
                e.Area = Math.PI * e.Radius * e.Radius;
                break;
            case "ARC":
            {
                e.X = Num(s, g, 10); e.Y = Num(s, g, 20); e.Radius = Num(s, g, 40);
                e.StartDeg = Num(s, g, 50); e.EndDeg = Num(s, g, 51);
                var sweep = e.EndDeg - e.StartDeg;
                while (sweep <= 0) sweep += 360;
                while (sweep > 360) sweep -= 360;
                e.Length = Math.Abs(e.Radius) * sweep * Math.PI / 180.0;
                break;
            }
            case "LWPOLYLINE":
            {
                e.Closed = (Int(s, g, 70) & 1) != 0;
                // A vertex is an X (10) with optional Y (20) and a bulge (42) on the <i>vertex
                // it is a segment start for</i>.
                var declared = Int(s, g, 90);
                foreach (var p in g)
                {
                    // Each code 10 starts a new vertex; a 20 or 42 before any 10 is ignored.
                    if (p.Code == 10) e.Vertices.Add((ParseNum(s, p), 0.0, 0.0));
                    else if (p.Code == 20 && e.Vertices.Count > 0)
                    {
                        var v = e.Vertices[^1];
                        e.Vertices[^1] = (v.X, ParseNum(s, p), v.Bulge);
                    }
                    else if (p.Code == 42 && e.Vertices.Count > 0)
                    {
                        var v = e.Vertices[^1];
                        e.Vertices[^1] = (v.X, v.Y, ParseNum(s, p));
                    }
                }
                if (declared != e.Vertices.Count)
                    s.Errors.Add(FabLang.T($"LWPOLYLINE {e.Handle}: khai {declared} đỉnh nhưng có {e.Vertices.Count}.", $"LWPOLYLINE {e.Handle}: declares {declared} vertices but has {e.Vertices.Count}.", $"LWPOLYLINE {e.Handle}: 頂点数 {declared} と実際の {e.Vertices.Count} が不一致。"));
                PolyMeasure(e);
                break;
            }
            case "TEXT":
            case "MTEXT":
                // Where the annotation sits, and its text.
                e.X = Num(s, g, 10);
                e.Y = Num(s, g, 20);
                e.Text = g.Where(p => p.Code == 1).Select(p => p.Value).FirstOrDefault() ?? "";
                break;
            case "SPLINE":
                // A spline is only <i>noted</i>; it is not measured.
                s.HasSpline = true;
                e.Closed = (Int(s, g, 70) & 1) != 0;
                break;
        }
    }

    /// <summary>
    /// A POLYLINE's extent comes from its VERTEX run: positions, with an optional bulge on
    /// each vertex for the segment <i>starting</i> there (the last closes, or not).
    /// </summary>
    private static void FinishPolyline(DxfSummary s, DxfEntity e)
    {
        PolyMeasure(e);
        AddMeasures(s, e);
    }

    private static void MissingSeqend(DxfSummary s, DxfEntity poly)
    {
        s.Errors.Add(FabLang.T($"POLYLINE {poly.Handle} trên layer {poly.Layer} thiếu SEQEND.", $"POLYLINE {poly.Handle} on layer {poly.Layer} has no SEQEND.", $"レイヤー {poly.Layer} の POLYLINE {poly.Handle} に SEQEND がありません。"));
        FinishPolyline(s, poly);
    }

    /// <summary>
    /// Vertices are (X, Y, bulge); with fewer than two, Length and Area keep their defaults.
    /// </summary>
    private static void PolyMeasure(DxfEntity e)
    {
        var v = e.Vertices;
        var n = v.Count;
        if (n < 2) return;
        // A closed polyline gets one extra segment from the last vertex back to the first.
        var segments = e.Closed ? n : n - 1;
        double len = 0, shoelace = 0, bulgeArea = 0;
        for (var i = 0; i < segments; i++)
        {
            var (x1, y1, b) = v[i];
            var (x2, y2, _) = v[(i + 1) % n];
            // The shoelace term is added before the zero-chord skip, so coincident vertices still
            // count toward the area.
            shoelace += x1 * y2 - x2 * y1;
            var chord = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            // Skips a zero-length segment, which would make the radius below divide by zero.
            if (chord < 1e-15) continue;
            if (Math.Abs(b) < 1e-12)
            {
                len += chord;
                continue;
            }
            // Bulge = tan(theta/4); arc length = r * theta, segment area from the circular sector.
            var theta = 4 * Math.Atan(b);
            // Example: bulge 1 gives theta = pi, a half circle; a chord of 2 gives r = 1 and
            // length pi.
            var r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            len += r * Math.Abs(theta);
            // The signed segment area follows the bulge's sign, so it adds to or subtracts from
            // the shoelace area with the arc's direction.
            bulgeArea += r * r / 2 * (theta - Math.Sin(theta));
        }
        e.Length = len;
        if (e.Closed) e.Area = Math.Abs(shoelace / 2 + bulgeArea);
    }

    private static void Count(DxfSummary s, DxfEntity e)
    {
        // A missing key leaves c at 0, so the first entity on a layer counts as 1.
        s.CountByLayer.TryGetValue(e.Layer, out var c);
        s.CountByLayer[e.Layer] = c + 1;
    }

    private static readonly HashSet<string> Curves = new(StringComparer.Ordinal) { "LINE", "ARC", "CIRCLE", "POLYLINE", "LWPOLYLINE" };

    private static void AddMeasures(DxfSummary s, DxfEntity e)
    {
        if (!Curves.Contains(e.Type)) return;
        s.LengthByLayer.TryGetValue(e.Layer, out var l);
        s.LengthByLayer[e.Layer] = l + e.Length;
        // NaN areas, from unreadable numbers, are left out of ClosedAreas; NaN lengths still go
        // into the layer total.
        if (e.Closed && !double.IsNaN(e.Area)) s.ClosedAreas.Add((e.Layer, e.Area));
    }

    private static void CheckHandles(DxfSummary s, List<(string Handle, int Line)> refs)
    {
        // A DXF without any handles (R12) is allowed.
        if (s.Handles.Count == 0) return;

        // Handles are hex, so they compare without regard to case: "1A" and "1a" are the same
        // handle and count as duplicates.
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long max = 0;
        foreach (var h in s.Handles)
        {
            if (!have.Add(h)) s.Errors.Add(FabLang.T($"Handle {h} bị trùng.", $"Duplicate handle {h}.", $"ハンドル {h} が重複。"));
            // Handles that do not parse as hex are reported and left out of the maximum used for
            // the $HANDSEED check.
            if (long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) max = Math.Max(max, v);
            else s.Errors.Add(FabLang.T($"Handle '{h}' không phải số hex.", $"Handle '{h}' is not hex.", $"ハンドル '{h}' が16進数ではありません。"));
        }
        foreach (var (h, line) in refs)
            if (!have.Contains(h)) s.Errors.Add(FabLang.T($"Tham chiếu tới handle {h} không tồn tại (dòng {line}).", $"Reference to missing handle {h} (line {line}).", $"存在しないハンドル {h} への参照 ({line} 行目)。"));

        // $HANDSEED must be above every handle in use; an unparseable seed is reported the same
        // way.
        if (s.HandSeed.Length > 0
            && (!long.TryParse(s.HandSeed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var seed) || seed <= max))
            s.Errors.Add(FabLang.T($"$HANDSEED {s.HandSeed} không lớn hơn handle lớn nhất {max:X}.", $"$HANDSEED {s.HandSeed} is not above the largest handle {max:X}.", $"$HANDSEED {s.HandSeed} が最大ハンドル {max:X} 以下です。"));
    }

    private static double Num(DxfSummary s, List<(int Code, string Value, int Line)> g, int code)
    {
        foreach (var p in g)
            if (p.Code == code) return ParseNum(s, p);
        // A missing code reads as 0 without an error; only a code that is present but unreadable
        // is reported.
        return 0;
    }

    private static int Int(DxfSummary s, List<(int Code, string Value, int Line)> g, int code)
    {
        foreach (var p in g)
            if (p.Code == code)
            {
                if (int.TryParse(p.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return v;
                s.Errors.Add(Bad(p));
                return 0;
            }
        return 0;
    }

    private static double ParseNum(DxfSummary s, (int Code, string Value, int Line) p)
    {
        if (double.TryParse(p.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v;
        s.Errors.Add(Bad(p));
        // NaN rather than 0 lets later code tell an unreadable value from a missing one.
        return double.NaN;
    }

    private static string Bad((int Code, string Value, int Line) p) =>
        FabLang.T($"Số không đọc được ở dòng {p.Line} (mã {p.Code}): '{p.Value.Trim()}'.", $"Unreadable number at line {p.Line} (code {p.Code}): '{p.Value.Trim()}'.", $"{p.Line} 行目 (コード {p.Code}) の数値が読めません: '{p.Value.Trim()}'。");
}
