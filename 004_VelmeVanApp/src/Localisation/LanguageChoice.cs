using System.Linq;

namespace VelmeVan.App.Localisation;

/// <summary>
/// Ein Eintrag im Sprachauswahlfeld der Einstellungen. Die Bezeichnung der
/// Automatik zeigt die Sprache an, die sie gerade wählen würde.
/// </summary>
public sealed record LanguageChoice(string Code, string Name)
{
    public string Code { get; } = Code;

    /// <summary>
    /// Built once, on first use. The automatic label uses the system language and the active
    /// Strings language at that moment, and does not change afterwards.
    /// </summary>
    public static readonly IReadOnlyList<LanguageChoice> All = Build();

    /// <summary>Der Eintrag mit diesem Code; unbekannte fallen auf die Automatik zurück.</summary>
    public static LanguageChoice For(string code)
        => All.FirstOrDefault(c => c.Code == code) ?? All[0];

    /// <summary>
    /// Zuerst die Automatik (<see cref="Language.Resolve"/>), dann die Sprachen
    /// in der Reihenfolge von Language.Supported.
    /// </summary>
    private static IReadOnlyList<LanguageChoice> Build()
    {
        string automatic = Language.Resolve("auto", Language.SystemUiLanguage);
        var choices = new List<LanguageChoice>
        {
            new("auto",
                Strings.Get("LanguageAutomatic")
                + " (" + Language.DisplayName(automatic) + ")"),
        };
        choices.AddRange(Language.Supported.Select(code => new LanguageChoice(code, Language.DisplayName(code))));
        return choices;
    }
}
