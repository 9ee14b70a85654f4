using System.Globalization;

namespace ZalvoRix.Core.Services;

/// <summary>
/// Every text a user sees is written in both languages; the UI culture picks one.
/// </summary>
public static class L10n
{
    public static string T(string english, string spanish)
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? spanish : english;
}
