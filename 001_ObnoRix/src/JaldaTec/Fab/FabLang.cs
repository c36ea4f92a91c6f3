using System;
using System.IO;
using System.Text.Json;

namespace JaldaTec.Fab;

/// <summary>
/// Picks the Vietnamese, English or Japanese text for the designer's language, read from the
/// catalog's Language setting ("vi" when unset, unknown or unreadable).
/// </summary>
public static class FabLang
{
    public static string T(string vi, string en, string ja)
    {
        string lang;
        try { lang = (FabCatalog.Data.Language ?? "vi").Trim().ToLowerInvariant(); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { lang = "vi"; }
        return lang == "en" ? en : lang == "ja" ? ja : vi;
    }
}
