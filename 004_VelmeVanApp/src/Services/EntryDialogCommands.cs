using VelmeVan.App.Localisation;
using KeePassLib;
using FluentIcons.Common;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;
using System;
using System.Threading.Tasks;

namespace VelmeVan.App.Services;

/// <summary>
/// The dialog-level half of the edit commands: show the editor, then react
/// to its outcome (reveal a new entry, select a duplicate, confirm deletion).
/// </summary>
public static class EntryDialogCommands
{
    /// <param name="titleSeed">
    /// Prefills the new entry's title, so it can be accepted as it stands.
    /// </param>
    public static async Task<bool> CreateAsync(
        Avalonia.Controls.Window owner, VaultViewModel vault,
        KeePassLib.PwGroup? target = null, string? titleSeed = null,
        bool saveAfterwards = false)
    {
        // The entry exists in the vault before the editor opens, so a cancelled dialog has to
        // discard it.
        var entry = vault.AddEntryIn(target);
        var editor = vault.Editor;
        if (editor is null)
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(titleSeed))
        {
            // The seed is trimmed. A blank or whitespace-only seed leaves the editor's title as it
            // is.
            editor.Title = titleSeed.Trim();
        }
        var dialog = new EditEntryWindow(editor, EntryDialogMode.New);
        // The continuation resumes on the UI thread, where the vault and the entry are touched
        // afterwards.
        var accepted = await ShowAsync(dialog, owner).ConfigureAwait(true);
        if (!accepted)
        {
            vault.DiscardNewEntry();
            return false;
        }

        // The remembered location comes from the group the entry ended up in,
        // which need not be the one named here.
        var placed = entry.ParentGroup;
        if (placed is not null)
        {
            LastGroupMemory.Remember(
                AppSettingsStore.Current.LastGroups, vault.DatabasePath,
                placed.Uuid.ToHexString());
        }
        // Saving happens only when the caller asks for it and the command allows it. Otherwise the
        // change stays unsaved in the vault.
        if (saveAfterwards && vault.SaveCommand.CanExecute(null))
        {
            vault.SaveCommand.Execute(null);
        }
        return true;
    }

    public static async Task<bool> EditAsync(
        Avalonia.Controls.Window owner, VaultViewModel vault, EntryEditorViewModel? editor = null,
        bool saveAfterwards = false)
    {
        // Without an explicit editor, this edits whatever the vault's current editor holds.
        editor ??= vault.Editor;
        if (editor is null)
        {
            return false;
        }
        var dialog = new EditEntryWindow(editor, EntryDialogMode.Edit);
        var accepted = await ShowAsync(dialog, owner).ConfigureAwait(true);
        if (!accepted)
        {
            // Cancel discards the draft: the vault's shared editor is rebuilt from the unchanged entry.
            if (ReferenceEquals(editor, vault.Editor) && vault.SelectedEntry is { } row)
            {
                vault.Editor = vault.CreateEditorFor(row.Entry);
            }
            return false;
        }
        if (saveAfterwards && vault.SaveCommand.CanExecute(null))
        {
            vault.SaveCommand.Execute(null);
        }
        return true;
    }

    public static async Task<bool> DuplicateAsync(Avalonia.Controls.Window owner, VaultViewModel vault)
    {
        if (vault.SelectedEntry is null)
        {
            return false;
        }
        // The duplicate is created before any editor opens. With the setting off, it is kept as it
        // is and counts as success.
        vault.DuplicateEntryCommand.Execute(null);
        if (!AppSettingsStore.Current.DuplicateOpensEditor)
        {
            return true;
        }
        var editor = vault.Editor;
        if (editor is null)
        {
            // With no editor, the duplicate still exists, so this reports success.
            return true;
        }
        var dialog = new EditEntryWindow(editor, EntryDialogMode.Duplicate);
        var accepted = await ShowAsync(dialog, owner).ConfigureAwait(true);
        if (!accepted)
        {
            // Cancelling removes the duplicate. Accepting keeps it.
            vault.DiscardNewEntry();
        }
        return accepted;
    }

    /// <summary>
    /// Shows the editor. When there is no visible window to attach to, a dialog
    /// attached to a hidden parent would never appear and its task would never
    /// complete, so it is shown on its own instead.
    /// </summary>
    private static Task<bool> ShowAsync(EditEntryWindow dialog, Avalonia.Controls.Window? owner)
    {
        if (owner is not null && owner.IsVisible)
        {
            return dialog.ShowDialog<bool>(owner);
        }
        return ShowStandaloneAsync(dialog);
    }

    /// <summary>
    /// Shows the editor with no window owning it. The completion is driven by the
    /// dialog's own Closed event rather than its return value, because nothing is
    /// awaiting a parent window in this case.
    /// </summary>
    private static Task<bool> ShowStandaloneAsync(EditEntryWindow dialog)
    {
        var done = new System.Threading.Tasks.TaskCompletionSource<bool>();
        // Subscribed before Show, so a close cannot be missed. TrySetResult tolerates the event
        // firing more than once.
        dialog.Closed += (_, _) => done.TrySetResult(dialog.Accepted);
        dialog.Show();
        // With no visible owner to bring it forward, the application is activated first and then
        // the dialog.
        MacApplicationCommands.Activate();
        dialog.Activate();
        return done.Task;
    }

    /// <summary>
    /// Confirms only when the deletion is permanent; entries in the recycle
    /// bin are recoverable and go without prompting.
    /// </summary>
    public static async Task DeleteAsync(Avalonia.Controls.Window owner, VaultViewModel vault)
    {
        var entry = vault.SelectedEntry;
        if (entry is null)
        {
            return;
        }
        // Only a permanent deletion asks for confirmation. Anything else is deleted straight away.
        if (vault.SelectedDeletionIsPermanent(false))
        {
            var dialog = new AppDialog
            {
                Title = Strings.Get("TitelEndgultigLoschen"),
                Symbol = Symbol.Delete,
                Content = DialogText.Body(Strings.Format("TextEintragEndgultigLoschen", entry.Title)),
                PrimaryButtonText = Strings.Get("EndgultigLoschen"),
                CloseButtonText = Strings.Get("Abbrechen"),
            };
            var result = await dialog.ShowAsync(owner).ConfigureAwait(true);
            // Any answer but the primary button, including dismissing the dialog, leaves the entry
            // in place.
            if (result != AppDialogResult.Primary)
            {
                return;
            }
        }
        vault.DeleteEntryCommand.Execute(null);
    }

    /// <summary>
    /// Creates a group and opens its editor straight away. Cancelling the editor
    /// discards the new group; returns whether it was kept.
    /// </summary>
    public static async Task<bool> CreateGroupAsync(Avalonia.Controls.Window owner, VaultViewModel vault)
    {
        // The new group is read back from the selection. If nothing is selected, this returns
        // false.
        vault.AddGroupCommand.Execute(null);
        var node = vault.SelectedGroup;
        if (node is null)
        {
            return false;
        }
        var editor = new GroupEditViewModel(node.Group);
        var dialog = new GroupEditWindow(editor, isNew: true);
        var accepted = await dialog.ShowDialog<bool>(owner).ConfigureAwait(true);
        if (!accepted)
        {
            vault.DiscardNewGroup();
        }
        else if (dialog.Changed)
        {
            // Listeners are notified only when the dialog reports a change.
            vault.OnGroupEdited(node.Group);
        }
        return accepted;
    }
}
