/*
 * Handles the global Auto-Type shortcut. It reads the frontmost window's title, collects matching
 * entries from every tab that has an open vault, and then either types a single match at once or
 * opens the quick search with the matches and a localised message. A missing permission or a blank
 * title also opens the quick search, with an empty list.
 */
using VelmeVan.App.Localisation;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;
using KeePassLib;

namespace VelmeVan.App.Services;

public sealed record AutoTypeWindowMatch(PwEntry Entry, string Sequence, DatabaseTabViewModel Tab);

/// <summary>
/// The global Auto-Type shortcut: captures the frontmost window first, then types
/// the single matching entry — several matches open the quick search scoped to
/// that window.
/// </summary>
public static class AutoTypeHotkeyCommands
{
    public static void Run(Avalonia.Controls.Window mainWindow)
    {
        if (mainWindow.DataContext is not MainWindowViewModel shell) return;
        // Without permission to inspect other windows no title can be read, so the quick search
        // opens empty with an explanatory message.
        if (!FrontmostWindow.IsPermitted())
        {
            QuickSearchWindow.ShowWindowMatches(shell, [], Strings.Get("AutoTypeBedienungshilfenFehlen"));
            return;
        }
        var title = FrontmostWindow.Title();
        if (string.IsNullOrWhiteSpace(title))
        {
            QuickSearchWindow.ShowWindowMatches(shell, [], Strings.Get("AutoTypeKeinFenstertitel"));
            return;
        }
        var matches = Matches(shell, title);
        // Only an unambiguous single match is typed without asking; with zero or several matches
        // the user chooses.
        switch (matches.Count)
        {
            case 0:
                QuickSearchWindow.ShowWindowMatches(shell, matches,
                    Strings.Format("AutoTypeKeinTrefferFuer", Kurz(title)));
                break;
            case 1:
                QuickSearchWindow.TypeWithoutShowing(shell, matches[0]);
                break;
            default:
                QuickSearchWindow.ShowWindowMatches(shell, matches,
                    Strings.Format("AutoTypeMehrereTreffer", Kurz(title)));
                break;
        }
    }

    /// <summary>
    /// Matches follow tab order and, within a tab, the order FindAll returns, so association hits
    /// precede title hits per tab. Each match records its tab so typing uses the right database.
    /// </summary>
    public static IReadOnlyList<AutoTypeWindowMatch> Matches(MainWindowViewModel shell, string title)
    {
        var list = new List<AutoTypeWindowMatch>();
        foreach (var tab in shell.Tabs)
        {
            if (tab.Vault is null) continue;
            foreach (var candidate in AutoTypeMatch.FindAll(
                tab.Session.Database.RootGroup.GetEntries(true), title))
                list.Add(new AutoTypeWindowMatch(candidate.Entry, candidate.Sequence, tab));
        }
        return list;
    }

    /// <summary>
    /// Titles longer than 48 characters are cut to 47 plus an ellipsis, so a 60-character title is
    /// shown as 48 characters.
    /// </summary>
    private static string Kurz(string title)
        => title.Length > 48 ? title[..47] + "…" : title;
}
