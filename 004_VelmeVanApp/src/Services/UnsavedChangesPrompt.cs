using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Services;

/// <summary>
/// Resolves unsaved changes across the whole shell before something else
/// proceeds, such as closing a tab or the window, quitting, replacing or
/// deleting a database, or installing an update.
/// </summary>
public static class UnsavedChangesPrompt
{
    /// <summary>What the caller of <see cref="ResolveAsync"/> may carry on with.</summary>
    public enum Outcome
    {
        /// <summary>Nothing is dirty any more, or the person agreed the remainder can go.</summary>
        Proceed,

        /// <summary>The person wants to go back and look, or a save itself went wrong.</summary>
        Cancel
    }

    /// <summary>
    /// Asks, when anything is dirty, which way the work goes before
    /// <paramref name="closingReasonKey"/> (the Localisation key of the action
    /// that needs the prompt).
    ///
    /// When a dirty database is synchronised, "Sync and continue" is offered as
    /// the primary action, and saving becomes the secondary one. When nothing
    /// dirty is synchronised, only saving is offered.
    ///
    /// The owner must be the window the prompt shows over.
    /// </summary>
    public static async Task<Outcome> ResolveAsync(
        Avalonia.Controls.Window owner,
        MainWindowViewModel shell,
        string closingReasonKey)
    {
        // Kept as view models so they can be saved below; the guard only sees plain snapshots.
        var dirty = shell.Tabs.Where(t => t.IsDirty).ToList();
        var guard = UnsavedChangesGuard.Evaluate(
            shell.Tabs.Select(t => new TabState(t.Header, t.IsDirty, IsLinked(t))).ToList());
        if (!guard.HasUnsavedChanges)
        {
            return Outcome.Proceed;
        }

        var dialog = new AppDialog
        {
            Title = Localisation.Strings.Get("TitelUngespeicherteAnderungen"),
            Symbol = FluentIcons.Common.Symbol.Warning,
            Content = DialogText.Body(
                Localisation.Strings.Get("TextUngespeicherteDatenbanken")
                + string.Join("\n", dirty.Select(Describe))
                + Localisation.Strings.Get(closingReasonKey)),
            CloseButtonText = Localisation.Strings.Get("Abbrechen")
        };
        if (guard.OfferSync)
        {
            dialog.PrimaryButtonText = Localisation.Strings.Get("SynchronisierenUndFortfahren");
            // With local-only databases also dirty, the label says that saving alone still lets
            // the action continue.
            dialog.SecondaryButtonText = guard.AnyLocal
                ? Localisation.Strings.Get("NurSpeichernUndFortfahren")
                : Localisation.Strings.Get("NurSpeichern");
        }
        else
        {
            dialog.PrimaryButtonText = Localisation.Strings.Get("SpeichernUndFortfahren");
        }

        var result = await dialog.ShowAsync(owner);
        // None is the close (Cancel) button; either other button saves every dirty tab.
        if (result == AppDialogResult.None)
        {
            return Outcome.Cancel;
        }

        // Without a sync offer the primary button means save only.
        bool sync = guard.OfferSync && result == AppDialogResult.Primary;
        foreach (var tab in dirty)
        {
            // Execute is not awaited; IsDirty is read straight after it returns.
            tab.Vault?.SaveCommand.Execute(null);
            // A tab still dirty after saving means the save did not go
            // through; stop at the first such tab so the person sees why.
            if (tab.IsDirty)
            {
                // Tabs already saved stay saved, and later tabs are neither saved nor synced.
                return Outcome.Cancel;
            }
            // Only the sync path pushes here, one database at a time, before
            // the next tab is saved.
            if (sync && IsLinked(tab) && tab.Vault is { } vault)
            {
                // The outcome of the sync is not checked, so a failed sync still leads to Proceed.
                await SyncCommands.SyncAsync(owner, vault);
            }
        }
        return Outcome.Proceed;
    }

    /// <summary>
    /// Whether the tab's database is synchronised and so syncable from this
    /// prompt.
    /// </summary>
    private static bool IsLinked(DatabaseTabViewModel tab) =>
        tab.Vault is not null && SyncCommands.LinkFor(tab.Vault) is not null;

    /// <summary>
    /// The marker tells the person which listed databases can be synced from this prompt.
    /// </summary>
    private static string Describe(DatabaseTabViewModel tab) =>
        IsLinked(tab)
            ? tab.Header + " (" + Localisation.Strings.Get("SynchronisiertZusatz") + ")"
            : tab.Header;
}
