using System.Text;

namespace ToolCore.SheetMetal;

/// <summary>
/// Phép chuẩn hóa tên theo QUY TẮC để so trùng.
/// </summary>
public static class SheetMetalText
{
    /// <summary>
    /// Chuẩn hóa một tên: bỏ đầu-đuôi, GỘP mọi khoảng trắng, gạch nối và gạch dưới về một khoảng trắng,
    /// rồi đưa về chữ hoa THEO BẤT BIẾN văn hóa. Tên thành rỗng => rỗng.
    /// </summary>
    public static string NormalizeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var sb = new StringBuilder();
        bool pendingSpace = false;
        // Upper-casing happens before the scan, so the separator tests see the already converted
        // characters.
        string trimmed = value.Trim().ToUpperInvariant();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            if (char.IsWhiteSpace(c) || c == '-' || c == '_')
            {
                pendingSpace = true;
                continue;
            }

            // A separator sets a flag that is written only before the next kept character, so
            // leading, trailing and repeated separators collapse: "sus__-304 " gives "SUS 304".
            if (pendingSpace && sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(c);
            pendingSpace = false;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Hai tên có trùng KHÔNG PHÂN BIỆT hoa thường sau khi chuẩn hóa hay không. Tên rỗng không trùng với tên nào.
    /// </summary>
    public static bool SameName(string a, string b) =>
        NormalizeName(a).Length > 0
        && string.Equals(NormalizeName(a), NormalizeName(b), StringComparison.Ordinal);
}
