using System.Globalization;

namespace VelmeVan.App.Localisation;

/// <summary>
/// Die Zeichenketten der Oberfläche.
///
/// Die Schlüssel sind englische Bezeichner. Fehlt zu einer Sprache ein
/// Schlüssel, steht der englische Eintrag da (<see cref="Get"/>).
/// </summary>
public static class Strings
{
    private static IReadOnlyDictionary<string, string> _current = StringsEn.Values;
    private static string _language = "en";

    /// <summary>Die Sprache, die gerade verwendet wird; ein Sprachcode der
    /// Liste <see cref="Language.Supported"/>.</summary>
    public static string Current => _language;

    /// <summary>
    /// Legt die verwendeten Zeichenketten fest. Eine unbekannte Sprache ergibt Englisch;
    /// was keine eigene Übersetzung hat, fällt auf Englisch (<see cref="Get"/>) zurück.
    /// </summary>
    public static void Use(string language)
    {
        // An unknown language is stored as "en", so Current always holds a supported code.
        _language = Language.IsSupported(language) ? language : "en";
        _current = _language switch
        {
            "de" => StringsDe.Values,
            _ => StringsEn.Values,
        };
    }

    /// <summary>Die Zeichenkette zum Schlüssel, nötigenfalls aus der englischen Sprache; ein unbekannter Schlüssel wird nicht still zu einem leeren Eintrag.</summary>
    public static string Get(string key)
        => _current.TryGetValue(key, out string? value) ? value
           : StringsEn.Values.TryGetValue(key, out value) ? value
           : key;

    /// <summary>Die Zeichenkette zum Schlüssel, mit Platzhaltern.</summary>
    public static string Format(string key, params object?[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
