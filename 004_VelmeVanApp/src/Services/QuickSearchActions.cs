using System;
using System.Collections.Generic;

namespace VelmeVan.App.Services;

/// <summary>Was eine Schnellsuche-Aktion bewirkt.</summary>
public enum QuickSearchAction
{
    NewEntry,
    PasswordGenerator,
    SyncNow,
    ShowVault,
    Settings,
    Quit
}

/// <summary>
/// Ein Treffer der Aktions-Suche. <c>LabelKey</c>/<c>HintKey</c> sind Textschlüssel,
/// keine fertigen Texte.
/// </summary>
public readonly record struct QuickSearchActionMatch(
    QuickSearchAction Action, string LabelKey, string HintKey, bool IsExact);

/// <summary>
/// Die Verben des Programms, durchsuchbar: "neuer Eintrag", "Generator", "Sync" u. a.
/// </summary>
public static class QuickSearchActions
{
    /// <summary>
    /// Words are matched by prefix, so a short query can hit several actions; "ein" matches both
    /// "eintrag" and "einstellungen".
    /// </summary>
    private static readonly (QuickSearchAction Action, string LabelKey, string HintKey, string[] Words)[] Table =
    {
        (QuickSearchAction.NewEntry, "SchnellsucheAktionNeu", "SchnellsucheAktionNeuErklaerung",
         new[] { "new", "new entry", "add", "neu", "neuer eintrag", "anlegen", "eintrag" }),
        (QuickSearchAction.PasswordGenerator, "PasswortGenerator", "SchnellsucheAktionGenerator",
         new[] { "generator", "generate", "generieren", "passwortgenerator", "erzeugen", "kennwortgenerator",
                 "passwort erzeugen" }),
        (QuickSearchAction.SyncNow, "SchnellsucheAktionSync", "SchnellsucheAktionSyncErklaerung",
         new[] { "sync", "synchronisieren", "abgleichen", "abgleich" }),
        (QuickSearchAction.ShowVault, "SchnellsucheAktionVault", "SchnellsucheAktionVaultErklaerung",
         new[] { "vault", "tresor", "fenster", "window", "show", "anzeigen" }),
        (QuickSearchAction.Settings, "SchnellsucheAktionEinstellungen", "SchnellsucheAktionEinstellungenErklaerung",
         new[] { "settings", "einstellungen", "optionen", "options", "preferences" }),
        (QuickSearchAction.Quit, "SchnellsucheAktionBeenden", "SchnellsucheAktionBeendenErklaerung",
         new[] { "quit", "beenden", "exit", "schliessen" }),
    };

    /// <summary>
    /// Treffer für einen Suchtext, erst ab 3 Zeichen. Eine Aktion trifft, wenn eines
    /// ihrer Wörter mit dem Suchtext beginnt. Die Reihenfolge folgt der Tabelle.
    /// </summary>
    public static IReadOnlyList<QuickSearchActionMatch> Find(string? text)
    {
        string query = (text ?? string.Empty).Trim();
        // The query is trimmed before the length check, so "  ne " is too short and gives nothing.
        if (query.Length < 3) return Array.Empty<QuickSearchActionMatch>();

        var hits = new List<QuickSearchActionMatch>();
        foreach (var (action, label, hint, words) in Table)
        {
            bool fits = false;
            bool exact = false;
            foreach (string word in words)
            {
                // The word must start with the query, not the reverse: "new entry" matches "new",
                // but "newest" matches nothing.
                if (!word.StartsWith(query, StringComparison.CurrentCultureIgnoreCase)) continue;
                fits = true;
                // Exakt: der Suchtext ist ein ganzes Aktionswort.
                if (word.Length == query.Length) exact = true;
            }
            // An action appears at most once even if several of its words match.
            if (fits) hits.Add(new QuickSearchActionMatch(action, label, hint, exact));
        }
        return hits;
    }

    /// <summary>
    /// Gilt eine Aktion gerade? Ein neuer Eintrag braucht eine entsperrte Datenbank,
    /// Sync zusätzlich eine Sync-Verbindung; die übrigen Aktionen gelten immer.
    /// </summary>
    public static bool IsAvailable(QuickSearchAction action, bool hasUnlockedDatabase, bool hasSyncLink) => action switch
    {
        QuickSearchAction.PasswordGenerator => true,
        QuickSearchAction.ShowVault => true,
        QuickSearchAction.Settings => true,
        QuickSearchAction.Quit => true,
        QuickSearchAction.NewEntry => hasUnlockedDatabase,
        QuickSearchAction.SyncNow => hasUnlockedDatabase && hasSyncLink,
        _ => false
    };
}
