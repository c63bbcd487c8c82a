namespace VelmeVan.App.Services;

/// <summary>
/// One open database, as far as the guard cares: its display name, whether
/// it has unsaved changes, and whether it is linked to a sync target.
/// </summary>
public readonly record struct TabState(string Header, bool IsDirty, bool IsSyncLinked = false);

/// <summary>
/// What the desktop shell does with a close, quit, or install across its open
/// databases.
///
/// The shell holds several databases at once, and quitting to install could
/// otherwise discard unsaved work without a confirmation. This decides what
/// has to be offered before that happens.
/// </summary>
public static class UnsavedChangesGuard
{
    /// <summary>What should be offered before a close, quit, or install proceeds.</summary>
    public static InstallBlock Evaluate(IReadOnlyList<TabState> tabs)
    {
        var dirty = new List<string>();
        bool anyLinked = false;
        bool anyLocal = false;
        // Clean tabs are skipped entirely, so the two flags describe only tabs with unsaved work.
        foreach (var tab in tabs)
        {
            if (!tab.IsDirty)
            {
                continue;
            }
            // Names are kept in input order, and duplicates are kept, so two tabs with the same
            // header are both listed.
            dirty.Add(tab.Header);
            if (tab.IsSyncLinked)
            {
                // Both flags can be true at once when some dirty tabs are linked and others are
                // not.
                anyLinked = true;
            }
            else
            {
                anyLocal = true;
            }
        }
        return new InstallBlock(dirty, anyLinked, anyLocal);
    }
}

/// <param name="DirtyDatabases">The dirty databases' display names, in tab order.</param>
/// <param name="AnyLinked">At least one dirty database is synchronised, and so can be synchronised from the prompt.</param>
/// <param name="AnyLocal">At least one dirty database is not synchronised, so it can only be saved on this device.</param>
public sealed record InstallBlock(
    IReadOnlyList<string> DirtyDatabases,
    bool AnyLinked,
    bool AnyLocal)
{
    /// <summary>True when a close, quit, or install would discard unsaved work.</summary>
    public bool HasUnsavedChanges => DirtyDatabases.Count > 0;

    /// <summary>
    /// True when at least one dirty database is synchronised, so synchronising is an
    /// option.
    /// </summary>
    public bool OfferSync => AnyLinked;
}
