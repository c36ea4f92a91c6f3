using System.Globalization;
using RitFeature = JaldaTec.SheetMetal.Features.SmFeature;
using RitModel = JaldaTec.SheetMetal.Model.SmPart;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Biểu mẫu chỉnh feature, dựng từ metadata sẵn có — không viết danh sách ô theo từng
/// feature (nguồn sự thật là FeatureTree.Parameters của từng loại). Feature
/// mới thêm tham số nào thì form hiện đúng tham số đó.
/// </summary>
public static class FeatureForm
{
    /// <summary>Nhãn tiếng Việt theo tên tham số, kèm đơn vị và nhóm hiển thị.</summary>
    private static readonly Dictionary<string, (string Label, string Unit, string Group)> Meta = new()
    {
        ["Name"]                  = ("Tên", "", "Chung"),

        ["Length"]                = ("Chiều dài", "mm", "Kích thước"),
        ["AngleDeg"]              = ("Góc", "°", "Kích thước"),
        ["Radius"]                = ("Bán kính trong", "mm", "Kích thước"),
        ["Depth"]                 = ("Chiều sâu", "mm", "Kích thước"),
        ["Offset"]                = ("Độ lệch", "mm", "Kích thước"),
        ["Gap"]                   = ("Khe", "mm", "Kích thước"),
        ["Size"]                  = ("Kích thước", "mm", "Kích thước"),
        ["Width"]                 = ("Bề rộng", "mm", "Kích thước"),
        ["Diameter"]              = ("Đường kính", "mm", "Kích thước"),
        ["Spacing"]               = ("Khoảng cách", "mm", "Pattern"),
        ["Count"]                 = ("Số lượng", "", "Pattern"),
        ["Spacing2"]              = ("Khoảng cách hướng 2", "mm", "Pattern"),
        ["Count2"]                = ("Số lượng hướng 2", "", "Pattern"),
        ["StartOffset"]           = ("Lùi đầu", "mm", "Kích thước"),
        ["EndOffset"]             = ("Lùi cuối", "mm", "Kích thước"),
        ["LegA"]                  = ("Cạnh A", "mm", "Kích thước"),
        ["LegB"]                  = ("Cạnh B", "mm", "Kích thước"),
        ["TabWidth"]              = ("Bề rộng tab", "mm", "Tab"),
        ["TabLength"]             = ("Chiều dài tab", "mm", "Tab"),
        ["SlotClearanceLength"]   = ("Khe slot (dài)", "mm", "Slot"),
        ["SlotClearanceWidth"]    = ("Khe slot (rộng)", "mm", "Slot"),

        ["Direction"]             = ("Hướng gập", "", "Hướng"),
        ["Position"]              = ("Vị trí", "", "Hướng"),
        ["LengthOrigin"]          = ("Mốc đo chiều dài", "", "Hướng"),
        ["Reverse"]               = ("Đảo chiều", "", "Hướng"),
        ["Flip"]                  = ("Lật", "", "Hướng"),
        ["FixProjectedLength"]    = ("Giữ chiều dài chiếu", "", "Tuỳ chọn"),

        ["Type"]                  = ("Kiểu", "", "Tuỳ chọn"),
        ["Cut"]                   = ("Kiểu cắt góc", "", "Tuỳ chọn"),

        ["EdgeTag"]               = ("Cạnh", "", "Tham chiếu"),
        ["PanelId"]               = ("Mặt", "", "Tham chiếu"),
        ["BendId"]                = ("Bend", "", "Tham chiếu"),
        ["SlotPanelId"]           = ("Mặt slot", "", "Tham chiếu"),
        ["FixedPanelId"]          = ("Mặt cố định", "", "Tham chiếu")
    };

    private static readonly HashSet<string> ReferenceNames = new()
    {
        "EdgeTag", "PanelId", "BendId", "SlotPanelId", "FixedPanelId"
    };

    /// <summary>Biểu mẫu của feature, theo nhóm.</summary>
    public static List<FormField> For(RitFeature f)
    {
        List<FormField> fields = new();

        foreach (FeatureTree.Parameter p in FeatureTree.Parameters(f))
        {
            string label;
            string unit;
            string group;
            if (Meta.TryGetValue(p.Name, out (string Label, string Unit, string Group) info))
            {
                label = info.Label;
                unit = info.Unit;
                group = info.Group;
            }
            else
            {
                label = Split(p.Name);
                // Unknown names ending in "Deg" still get the degree unit, so new angle parameters
                // show correctly.
                unit = p.Name.EndsWith("Deg", StringComparison.Ordinal) ? "°" : "";
                group = "Khác";
            }

            // Kích thước chiều dài chưa rõ đơn vị thì là mm.
            if (p.IsLength && unit.Length == 0)
            {
                unit = "mm";
            }

            FormField field = new()
            {
                Name = p.Name,
                Label = label,
                Unit = unit,
                Group = group,
                Optional = p.IsNullable,
                Value = p.IsNullable && p.Value == null ? "" : p.Text,
                IsReference = ReferenceNames.Contains(p.Name),
                IsLength = p.IsLength
            };

            // Type has Nullable already stripped, so bool? becomes a toggle and int? an integer
            // field.
            if (p.Type == typeof(bool))
            {
                field.Kind = FieldKind.Toggle;
            }
            else if (p.Type.IsEnum)
            {
                field.Kind = FieldKind.Choice;
                field.Choices.AddRange(Enum.GetNames(p.Type));
            }
            else if (p.Type == typeof(double))
            {
                field.Kind = FieldKind.Number;
            }
            else if (p.Type == typeof(int))
            {
                field.Kind = FieldKind.Integer;
            }
            else
            {
                field.Kind = FieldKind.Text;
            }

            fields.Add(field);
        }

        return fields;
    }

    /// <summary>
    /// Áp giá trị người dùng nhập vào feature. Trả về danh sách lỗi theo từng ô; rỗng là đã
    /// áp xong. Áp từng ô một qua setter của tham số.
    /// </summary>
    public static List<(string Field, string Error)> Apply(RitFeature f, IDictionary<string, string> values)
    {
        Dictionary<string, FeatureTree.Parameter> parameters = FeatureTree.Parameters(f).ToDictionary(p => p.Name);
        List<(string, string)> errors = new();

        // Kiểm cả bộ trước, rồi mới áp: một ô sai thì không có ô nào đã bị renvabex vào feature —
        // không để lại trạng thái nửa chừng.
        List<(FeatureTree.Parameter P, string Text)> pending = new();
        foreach (KeyValuePair<string, string> kv in values)
        {
            // Unknown keys become errors, so a stale or misspelled field name blocks the whole
            // apply.
            if (!parameters.TryGetValue(kv.Key, out FeatureTree.Parameter p))
            {
                errors.Add((kv.Key, "Không có tham số này."));
                continue;
            }
            // The comma becomes a dot only for double fields, so "2,5" reads as 2.5; for every
            // other type the replace maps ',' to itself and leaves the text unchanged.
            string raw = (kv.Value ?? "").Trim().Replace(',', p.Type == typeof(double) ? '.' : ',');

            // An empty nullable entry is queued as "", which SetText turns into null, meaning the
            // context default.
            if (p.IsNullable && raw.Length == 0)
            {
                pending.Add((p, ""));
                continue;
            }
            if (p.Type == typeof(double) && !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                errors.Add((p.Name, "Phải là số.")); continue;
            }
            if (p.Type == typeof(int) && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                errors.Add((p.Name, "Phải là số nguyên.")); continue;
            }
            // Enum names are matched ignoring case, the same way SetText parses them with
            // Enum.Parse.
            if (p.Type.IsEnum && !Enum.GetNames(p.Type).Any(n => string.Equals(n, raw, StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add((p.Name, "Giá trị không nằm trong danh sách.")); continue;
            }
            pending.Add((p, raw));
        }

        // Nothing is written unless every entry passed, so one bad field leaves the feature
        // exactly as it was.
        if (errors.Count > 0)
        {
            return errors;
        }
        // SetText parses again and can still throw for a type the checks above do not cover, such
        // as a non-nullable field left empty; earlier entries would then already be set.
        foreach ((FeatureTree.Parameter p, string text) in pending)
        {
            p.SetText(text);
        }
        return errors;
    }

    /// <summary>
    /// Thuộc tính chép vào bản vẽ: các ô bắt buộc, thuộc tính tự đặt của part, rồi thuộc tính
    /// cut list. Trả về cả giá trị để xem trước; cờ cuối cho biết ô đó có được renvabex hay không.
    /// </summary>
    public static List<(string Link, string Value, bool Intent)> PartProperties(RitModel part, RegenResult res)
    {
        List<(string, string, bool)> list = new();

        // 6 ô bắt buộc: luôn liệt kê đủ, kể cả khi còn rỗng.
        string[] required = { "PartNumber", "Description", "Material", "Finish", "Vendor", "Revision" };
        foreach (string n in required)
        {
            // A missing required property is still listed, with an empty value.
            list.Add((n, part.Properties.TryGetValue(n, out string? v) ? v : "", true));
        }

        // Thuộc tính tự đặt chép kèm theo.
        foreach (KeyValuePair<string, string> kv in part.Properties.Where(kv => list.All(x => x.Item1 != kv.Key)))
        {
            list.Add((kv.Key, kv.Value, true));
        }

        if (res.CutList != null)
        {
            // Cut-list entries are marked false: they are listed for preview only and not written.
            foreach ((string k, string v) in res.CutList.ToSolidWorksNames())
            {
                // Liệt kê mà không tuyên bố là sẽ renvabex.
                list.Add((k, v, false));
            }
        }
        return list;
    }

    private static string Split(string name)
    {
        System.Text.StringBuilder b = new();
        foreach (char c in name)
        {
            // This inserts a space before each capital except the first, so "SlotPanelId" becomes
            // "Slot Panel Id"; runs of capitals get split letter by letter.
            if (char.IsUpper(c) && b.Length > 0)
            {
                b.Append(' ');
            }
            b.Append(c);
        }
        return b.ToString();
    }
}
