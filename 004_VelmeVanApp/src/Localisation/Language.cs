using System.Globalization;

namespace VelmeVan.App.Localisation;

/// <summary>
/// Welche Sprachen die App kennt und wie aus der gewählten Einstellung die
/// tatsächlich verwendete wird.
/// </summary>
public static class Language
{
    /// <summary>Die Sprachen, die die App kennt, in der Reihenfolge,
    /// in der die Einstellung sie anbietet.</summary>
    public static readonly string[] Supported = { "en", "de" };

    /// <summary>
    /// An unknown code is shown as the code itself.
    /// </summary>
    public static string DisplayName(string code)
        => code switch
        {
            "de" => "Deutsch",
            "en" => "English",
            _ => code,
        };

    /// <summary>
    /// Ob der Code eine Sprache meint, die die App hat.
    /// </summary>
    public static bool IsSupported(string code)
        => code is not null && Array.IndexOf(Supported, code) >= 0;

    /// <summary>
    /// Welche Sprache gelten soll. <paramref name="systemUiLanguage"/> ist die
    /// bevorzugte Oberflächensprache des Systems, wie .NET sie liefert; eine
    /// unbekannte Einstellung außer der Automatik ergibt Englisch.
    /// </summary>
    public static string Resolve(string? setting, string systemUiLanguage)
    {
        // Matching is exact and case-sensitive, so "DE" is not "de".
        if (IsSupported(setting!))
        {
            return setting!;
        }
        // Only null, empty or "auto" defer to the system language. Any other unknown setting gives
        // English.
        if (setting is not null && setting != "auto" && setting.Length > 0)
        {
            return "en";
        }

        // Both "de-AT" and "de_AT" give "de". "pt-BR" gives "pt", which is unsupported, so the
        // result is English.
        string? fromSystem = TwoLetter(systemUiLanguage);
        return IsSupported(fromSystem!) ? fromSystem! : "en";
    }

    /// <summary>Die bevorzugte Sprache, wie sie das System meldet.</summary>
    public static string SystemUiLanguage => CultureInfo.CurrentUICulture.Name;

    private static string? TwoLetter(string cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            return null;
        }

        int cut = cultureName.IndexOfAny(new[] { '-', '_' });
        string language = cut < 0 ? cultureName : cultureName[..cut];
        return language.Length == 0 ? null : language.ToLowerInvariant();
    }
}
