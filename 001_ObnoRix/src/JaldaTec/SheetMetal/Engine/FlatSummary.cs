/*
 * Renders a regeneration result as plain text for golden-file tests and compares two such texts.
 * Of writes one space-separated line per fact: it always writes the status, the sorted message
 * codes and the panel and bend counts, then adds flat-pattern measures only when a flat exists.
 * Same compares two texts line by line and token by token, and lets numbers differ slightly.
 */
using System.Globalization;
using System.Text;
using JaldaTec.Kernel.Geometry;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>Tóm đặc trưng phôi phẳng cho test so golden.</summary>
public static class FlatSummary
{
    public static string Of(RegenResult res)
    {
        // Rounds to six decimals and drops trailing zeros in invariant culture: 1.2000004 becomes
        // 1.2 and 2.0 becomes 2.
        static string F(double v) => Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        sb.Append("ok ").Append(res.Ok ? "1" : "0").Append('\n');
        sb.Append("messages ").Append(string.Join(",",
            res.Messages.Select(m => m.Code).OrderBy(c => c, StringComparer.Ordinal))).Append('\n');
        sb.Append("panels ").Append(res.State.Panels.Count)
          .Append(" bends ").Append(res.State.Bends.Count).Append('\n');
        // Không có flat thì golden chỉ chốt status+messages.
        if (res.Flat is not { } f) return sb.ToString();
        sb.Append("bbox ").Append(F(f.BoundingBox.Length)).Append(' ').Append(F(f.BoundingBox.Width)).Append('\n');
        sb.Append("area ").Append(F(f.BlankArea)).Append('\n');
        sb.Append("cut ").Append(F(f.CuttingLengthOuter)).Append(' ').Append(F(f.CuttingLengthInner)).Append('\n');
        sb.Append("loops ").Append(f.Outer.Count).Append(' ').Append(f.Holes.Count)
          .Append(" arcs ").Append(f.Outer.Concat(f.Holes).Sum(l => l.Segments().Count(s => s.IsArc))).Append('\n');
        // Bends are sorted ordinally by id, and the last number on each line is the length of the
        // bend line.
        foreach (var b in f.BendLines.OrderBy(b => b.BendId, StringComparer.Ordinal))
            sb.Append("bend ").Append(b.BendId).Append(' ').Append(b.Direction).Append(' ').Append(F(b.AngleDeg))
              .Append(' ').Append(F(b.InnerRadius)).Append(' ').Append(F(b.AllowanceMm)).Append(' ')
              .Append(F(Vec2.Distance(b.CenterStart, b.CenterEnd))).Append('\n');
        sb.Append("forms ").Append(f.Forms.Count).Append(" marks ").Append(f.Marks.Count)
          .Append(" crossbreaks ").Append(f.CrossBreaks.Count).Append('\n');
        return sb.ToString();
    }

    /// <summary>So golden: giống từng token, số cho sai số 1e-6 (xuyên máy/văn hoá).</summary>
    public static bool Same(string expected, string actual, out string diff)
    {
        // CRLF is normalized and trailing newlines are dropped, so line-ending or final-newline
        // differences do not fail the match.
        string[] ea = expected.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        string[] aa = actual.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        diff = "";
        if (ea.Length != aa.Length) { diff = $"số dòng {ea.Length} ≠ {aa.Length}"; return false; }
        for (int i = 0; i < ea.Length; i++)
        {
            var x = ea[i].Split(' ');
            var y = aa[i].Split(' ');
            // Tokens match if they are equal as text, or if both parse as numbers within 1e-6
            // relative, or 1e-6 absolute below magnitude 1. For example, 90 and 90.00005 match
            // because the tolerance is 9e-5.
            if (x.Length != y.Length || !x.Zip(y, (ta, tb) =>
                    ta == tb || (double.TryParse(ta, NumberStyles.Float, CultureInfo.InvariantCulture, out var da)
                                 && double.TryParse(tb, NumberStyles.Float, CultureInfo.InvariantCulture, out var db)
                                 && Math.Abs(da - db) <= 1e-6 * Math.Max(1, Math.Abs(da))))
                .All(ok => ok))
            {
                // Reports the 1-based line number together with both lines.
                diff = $"dòng {i + 1}: golden '{ea[i]}' / hiện tại '{aa[i]}'";
                return false;
            }
        }
        return true;
    }
}
