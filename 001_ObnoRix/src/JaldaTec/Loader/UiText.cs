using System;

namespace JaldaTec.Loader;

/// <summary>
/// Dịch chuỗi giao diện. Tiếng Việt là ngôn ngữ nguồn nên là khoá; Translate
/// được gắn từ bên ngoài, gán null thì trở về giữ nguyên chuỗi.
/// </summary>
public static class UiText
{
    private static Func<string, string> _translate = s => s;

    public static Func<string, string> Translate
    {
        get => _translate;
        // Assigning null puts back the pass-through translator, so _translate is never null.
        set => _translate = value ?? (s => s);
    }

    /// <summary>Dịch một chuỗi tiếng Việt theo ngôn ngữ đang chọn.</summary>
    public static string L(string vi)
    {
        // A failing or null-returning translator falls back to the Vietnamese source text.
        try { return _translate(vi) ?? vi; }
        catch (Exception) { return vi; }
    }
}
