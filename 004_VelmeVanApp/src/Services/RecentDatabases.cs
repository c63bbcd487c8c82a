using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using VelmeVan.App.Localisation;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;
using KeePassLib;

namespace VelmeVan.App.Services;

/// <summary>
/// Die zuletzt verwendeten Datenbanken, neueste zuerst.
/// </summary>
public static class RecentDatabases
{
    private const int Maximum = 10;
    private const int Limit = 3;

    public static void Remember(List<string> recent, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The path is removed first in any casing, so re-remembering moves it to the front instead
        // of duplicating it.
        recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, path);
        // Trims to Maximum (10), dropping the oldest entries at the end.
        if (recent.Count > Maximum) recent.RemoveRange(Maximum, recent.Count - Maximum);
    }

    /// <summary>Einen bestimmten Pfad aus der Liste entfernen (Groß-/Kleinschreibung ist egal).</summary>
    public static void Forget(List<string> recent, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Die anzuzeigenden Einträge, höchstens drei: Dateien, die es nicht mehr gibt,
    /// fehlen, und eine schon geöffnete Datenbank braucht keinen zweiten Eintrag.
    /// </summary>
    public static IReadOnlyList<string> ForDisplay(
        IReadOnlyList<string> recent, IReadOnlyCollection<string> alreadyOpen, Func<string, bool> exists)
    {
        var shown = new List<string>();
        foreach (var path in recent)
        {
            // Checked before exists, so at most Limit (3) entries are shown and later paths aren't
            // probed.
            if (shown.Count == Limit) break;
            // Missing files are skipped, not removed from the stored list.
            if (!exists(path)) continue;
            bool isOpen = false;
            foreach (var open in alreadyOpen)
                if (string.Equals(open, path, StringComparison.OrdinalIgnoreCase))
                {
                    isOpen = true;
                    break;
                }
            if (!isOpen) shown.Add(path);
        }
        return shown;
    }
}

/// <summary>
/// Der Papierkorb einer Datenbank: sein Name je Sprache und seine Erkennung
/// per Name oder per Uuid.
/// </summary>
public static class RecycleBin
{
    /// <summary>
    /// Only a German UI culture gets "Papierkorb"; every other language gets "Recycle Bin".
    /// </summary>
    public static string NameFor(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "de" ? "Papierkorb" : "Recycle Bin";

    public static string DefaultName => NameFor(CultureInfo.GetCultureInfo(Strings.Current));

    /// <summary>
    /// Both language names are recognised whatever the current culture, ignoring case and
    /// surrounding spaces.
    /// </summary>
    public static bool LooksLikeBin(string? name) =>
        name != null
        && (name.Trim().Equals("Papierkorb", StringComparison.OrdinalIgnoreCase)
            || name.Trim().Equals("Recycle Bin", StringComparison.OrdinalIgnoreCase));

    public static PwGroup? FindByName(PwGroup rootGroup) =>
        rootGroup.Groups.FirstOrDefault(g => LooksLikeBin(g.Name));

    public static bool Is(PwGroup? group, PwUuid? recycleBinUuid) =>
        group != null
        && recycleBinUuid != null
        && !recycleBinUuid.Equals(PwUuid.Zero)
        && group.Uuid.Equals(recycleBinUuid);

    public static bool IsInside(PwGroup? group, PwUuid? recycleBinUuid)
    {
        // Walks up through parents, so a group nested at any depth inside the bin counts as
        // inside.
        for (var current = group; current != null; current = current.ParentGroup)
            if (Is(current, recycleBinUuid)) return true;
        return false;
    }

    /// <summary>Endgültig löschen, wenn kein Papierkorb aktiv ist oder schon im Papierkorb gelöscht wird.</summary>
    public static bool DeletesPermanently(bool binEnabled, PwGroup? parent, PwUuid? recycleBinUuid) =>
        !binEnabled || IsInside(parent, recycleBinUuid);
}

/// <summary>Suchen im Inhalt einer Datenbank.</summary>
public static class SearchCommands
{
    public static async Task ShowAdvancedSearchAsync(Window owner, VaultViewModel vault)
    {
        var window = new SearchWindow(new SearchViewModel(vault.CurrentSearchParameters));
        var parameters = await window.ShowDialog<SearchParameters?>(owner);
        // A null result means the dialog was cancelled; the current search is left alone.
        if (parameters != null)
            vault.ApplyAdvancedSearch(parameters);
    }
}
