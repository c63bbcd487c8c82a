namespace VelmeVan.App.Localisation;

/// <summary>
/// Schlüssel aus <see cref="StringsEn"/>, die der Code über <c>nameof</c> nennt, damit ein
/// Tippfehler schon beim Übersetzen auffällt. Der Wert ist der Schlüssel selbst.
/// </summary>
public static class StringKeys
{
    public const string SieBearbeitenEinenVorhandenenEintrag = nameof(SieBearbeitenEinenVorhandenenEintrag);
    public const string TitelPassworterStimmenNicht = nameof(TitelPassworterStimmenNicht);
    public const string TextPassworterStimmenNicht = nameof(TextPassworterStimmenNicht);
    public const string AnhangHinzufugen = nameof(AnhangHinzufugen);
    public const string FehlerAnhangLesen = nameof(FehlerAnhangLesen);
    public const string AnhangSpeichern = nameof(AnhangSpeichern);
    public const string FehlerAnhangSpeichern = nameof(FehlerAnhangSpeichern);
    public const string AnhangEntfernen = nameof(AnhangEntfernen);
    public const string FrageAnhangEntfernen = nameof(FrageAnhangEntfernen);
    public const string Entfernen = nameof(Entfernen);
    public const string Abbrechen = nameof(Abbrechen);
    public const string TotpSchlussel = nameof(TotpSchlussel);
}
