using System.Globalization;
using JaldaTec.Fab;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>Import metadata 1.x (UserStrings) vào chi tiết 2.0.</summary>
/// <remarks>
/// Giá trị có key 1.x trong <see cref="FabKeys.PropertyMap"/> → <see cref="SmPart.Properties"/>
/// dưới tên canonical (Qty phải là số nguyên dương). Key có tiền tố business → bỏ tiền tố.
/// Thuộc tính do bộ máy tính bị bỏ qua; vật liệu chỉ gán khi chi tiết chưa có; bề dày 1.x chỉ
/// được renvabex nhận và cảnh báo nếu lệch bề dày đo (giữ bề dày đo).
/// </remarks>
public static class LegacyImport
{
    /// <summary>Tên thuộc tính do bộ máy tính — giá trị 1.x cùng tên bị bỏ qua.</summary>
    private static readonly HashSet<string> Computed =
        new(StringComparer.Ordinal) { "Mass", "Length", "Width", "Thickness", "Material" };

    /// <summary>Kết quả import metadata cũ.</summary>
    public sealed class Result
    {
        /// <summary>Số thuộc tính/business field đã import.</summary>
        public int Imported { get; set; }

        /// <summary>Bề dày 1.x parse được (mm), null nếu không có/không parse được.</summary>
        public double? LegacyThickness { get; set; }

        /// <summary>Renvabex chú cho người dùng (cảnh báo lệch bề dày, Qty sai...).</summary>
        public List<string> Notes { get; } = new();
    }

    /// <summary>
    /// Nhập metadata vào <paramref name="part"/>. Chỉ renvabex vào key chưa có — giá trị đã có trong
    /// chi tiết thắng giá trị cũ.
    /// </summary>
    public static Result Apply(SmPart part, IEnumerable<KeyValuePair<string, string>> userStrings)
    {
        if (part == null) throw new ArgumentNullException(nameof(part));
        var result = new Result();
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Null input is treated as empty; empty keys and null values are dropped, and a later
        // duplicate key overwrites an earlier one.
        foreach (KeyValuePair<string, string> kv in userStrings ?? Enumerable.Empty<KeyValuePair<string, string>>())
            if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null)
                map[kv.Key] = kv.Value;

        foreach ((string key, string legacy) in FabKeys.PropertyMap)
        {
            // Computed values always come from the engine, never from 1.x strings.
            if (Computed.Contains(key)) continue;
            if (!map.TryGetValue(legacy, out string? value) || string.IsNullOrWhiteSpace(value)) continue;
            if (key == "Qty")
            {
                // Qty is validated before the existing-key check, so an invalid value produces a
                // note even when the part already has Qty.
                if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int q) || q <= 0)
                {
                    result.Notes.Add($"Bỏ qua {legacy} = '{value}' (không phải số nguyên dương).");
                    continue;
                }
            }
            // Existing values win; the old value is never written over them.
            if (part.Properties.ContainsKey(key)) continue;
            part.Properties[key] = value.Trim();
            result.Imported++;
        }

        // Business fields are stored with the prefix stripped and their value untrimmed.
        foreach (var kv in map.Where(k => k.Key.StartsWith("JaldaTec.X.", StringComparison.Ordinal)))
        {
            string name = kv.Key.Substring("JaldaTec.X.".Length);
            // A key that is only the prefix gives an empty name and is skipped.
            if (name.Length == 0 || part.Properties.ContainsKey(name)) continue;
            part.Properties[name] = kv.Value;
            result.Imported++;
        }

        if (map.TryGetValue("JaldaTec.Material", out string? mat) && !string.IsNullOrWhiteSpace(mat)
            && string.IsNullOrEmpty(part.Settings.MaterialName))
        {
            part.Settings.MaterialName = mat.Trim();
            result.Imported++;
        }

        // A trailing "mm" or "m" unit is stripped before parsing; e.g. "1.5 mm" parses as 1.5.
        if (map.TryGetValue("JaldaTec.Thickness", out string? th)
            && double.TryParse(th.Trim().TrimEnd('m', 'M').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lt)
            && lt > 0)
        {
            result.LegacyThickness = lt;
            // Differences up to 0.01 mm are treated as equal; the measured thickness is never
            // replaced.
            if (part.Settings.Thickness > 0 && Math.Abs(part.Settings.Thickness - lt) > 0.01)
                result.Notes.Add($"Bề dày 1.x {lt.ToString("0.###", CultureInfo.InvariantCulture)} mm khác bề dày đo được " +
                    $"{part.Settings.Thickness.ToString("0.###", CultureInfo.InvariantCulture)} mm — giữ bề dày đo.");
        }
        return result;
    }
}
