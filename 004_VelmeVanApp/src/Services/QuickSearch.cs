using System;
using System.Collections.Generic;
using System.Linq;
using KeePassLib;
using KeePassLib.Collections;

namespace VelmeVan.App.Services;

/// <summary>Eine durchsuchbare Datenbank samt frei wählbarem Zusatzobjekt.</summary>
public readonly record struct QuickSearchSource(string DatabaseName, PwGroup Root, object? Tag = null);

/// <summary>Ein Eintrag mit dem Datenbanknamen, in der er gefunden wurde.</summary>
public readonly record struct QuickSearchHit(PwEntry Entry, string DatabaseName, object? Tag);

/// <summary>
/// Suche des Schnellsuche-Dialogs. Der Aufrufer liefert die
/// <see cref="SearchParameters"/> für den Suchtext.
/// </summary>
public static class QuickSearch
{
    public static IReadOnlyList<QuickSearchHit> Find(
        IEnumerable<QuickSearchSource> sources,
        string? text,
        Func<string, SearchParameters> parameters,
        int max = 25)
    {
        // Null, empty or whitespace text yields no hits and never calls the parameters factory.
        if (String.IsNullOrWhiteSpace(text)) return Array.Empty<QuickSearchHit>();

        var hits = new List<QuickSearchHit>();
        foreach (var source in sources)
        {
            // A source without a root is skipped instead of throwing.
            if (source.Root == null) continue;
            var results = new PwObjectList<PwEntry>();
            // The parameters are built anew for each source, so the factory runs once per
            // database.
            source.Root.SearchEntries(parameters(text), results);
            foreach (var entry in results)
                hits.Add(new QuickSearchHit(entry, source.DatabaseName, source.Tag));
        }
        // The ranking compares against the raw text, untrimmed, so leading spaces can push a title
        // out of tier 0.
        return Rank(hits, text!, max);
    }

    /// <summary>
    /// Ordnet die Treffer: erst Titel, die mit dem Suchtext BEGINNEN, dann Titel,
    /// die ihn irgendwo enthalten, zuletzt der Rest. Innerhalb einer Stufe nach
    /// Titel, dann nach Datenbank.
    /// </summary>
    internal static IReadOnlyList<QuickSearchHit> Rank(List<QuickSearchHit> hits, string text, int max)
    {
        return hits
            .OrderBy(h => Score(Title(h.Entry), text))
            .ThenBy(h => Title(h.Entry), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(h => h.DatabaseName, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Max(0, max))
            .ToList();
    }

    private static string Title(PwEntry entry) => entry.Strings.ReadSafe(PwDefs.TitleField);

    private static int Score(string title, string text)
    {
        // Example: for "ban", "Bank" scores 0, "Online-Banking" 1, anything else 2.
        if (title.StartsWith(text, StringComparison.CurrentCultureIgnoreCase)) return 0;
        if (title.Contains(text, StringComparison.CurrentCultureIgnoreCase)) return 1;
        return 2;
    }
}
