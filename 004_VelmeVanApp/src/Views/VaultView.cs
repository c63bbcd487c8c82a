/*
 * Handles user interaction on the vault page: the group tree's context menu, dragging groups and
 * entries onto tree nodes, double-click actions and header-edge auto-sizing in the entry grid,
 * menu commands, auto-type, and copying values from the grid and preview panel. A drag starts on a
 * left press, which records the candidate item, the press event and its origin. It begins only
 * once a later move passes a 5 px threshold, and tree nodes then validate and accept the drop
 * through the view model. Both drag kinds share one highlighted drop target, which SetDropTarget
 * keeps to at most one node. Every dialog needs the hosting Window as its owner, so actions
 * quietly do nothing when the view is not inside a Window.
 */
namespace VelmeVan.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

/// <summary>Tree, editor and column behaviour of the vault page.</summary>
public partial class VaultView : UserControl
{
    // --- Context menu ----------------------------------------------------

    void OnGroupTreeContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Without a VaultViewModel the handler returns before setting e.Handled, so no menu is
        // shown.
        if (DataContext is not VaultViewModel vm) return;

        // Right-clicking a node acts on it, as in KeePass.
        if (NodeAt(e.Source) is { } node) vm.SelectedGroup = node;
        // This check runs after the right-clicked node has become the selection, so a click on
        // empty space still uses any existing selection.
        if (vm.SelectedGroup is not { } selected) return;

        // The flyout is rebuilt on every request, so enabled states and the optional items always
        // match the current selection.
        var menu = new MenuFlyout();
        var addEntry = Item(Strings.Get("NeuerEintragDialog"), FluentIcons.Common.Symbol.Add);
        // InputGesture only shows the shortcut text beside the header; unlike HotKey it does not
        // register the keys.
        addEntry.InputGesture = KeyGesture.Parse("Ctrl+N");
        addEntry.Click += async (_, _) => await AddEntryAsync();
        menu.Items.Add(addEntry);
        var addGroup = Item(Strings.Get("NeueUntergruppe"), FluentIcons.Common.Symbol.FolderAdd);
        addGroup.InputGesture = KeyGesture.Parse("Ctrl+G");
        addGroup.Click += async (_, _) => await AddGroupAsync();
        menu.Items.Add(addGroup);
        menu.Items.Add(new Separator());

        var edit = Item(Strings.Get("GruppeBearbeitenDialog"), FluentIcons.Common.Symbol.Rename);
        edit.Click += async (_, _) => await EditGroupAsync(selected);
        menu.Items.Add(edit);

        var duplicate = Item(Strings.Get("GruppeDuplizieren"), FluentIcons.Common.Symbol.Copy);
        // The root group cannot be duplicated, so the item is shown disabled rather than hidden.
        duplicate.IsEnabled = !vm.IsRootGroup(selected.Group);
        // The command gets no parameter and so acts on the view model's current selection, not on
        // the captured node.
        duplicate.Click += (_, _) => vm.DuplicateGroupCommand.Execute(null);
        menu.Items.Add(duplicate);
        menu.Items.Add(new Separator());

        // Restore and empty-bin items are added only when the view model allows them, so the
        // number of menu items varies.
        if (vm.CanRestoreSelectedGroup)
        {
            var restoreGroup = Item(Strings.Get("GruppeWiederherstellen"),
                FluentIcons.Common.Symbol.ArrowUndo);
            restoreGroup.Click += (_, _) => vm.RestoreSelectedGroup();
            menu.Items.Add(restoreGroup);
        }

        if (vm.CanEmptyRecycleBin)
        {
            var emptyBin = Item(Strings.Get("PapierkorbLeeren"),
                FluentIcons.Common.Symbol.Delete);
            emptyBin.Click += async (_, _) =>
            {
                // The bin is emptied only after confirmation. A cancelled dialog, or a missing
                // owner window, yields false and nothing is deleted.
                if (await ConfirmPermanentDeleteAsync(Strings.Get("TextPapierkorbLeeren")))
                    vm.EmptyRecycleBin();
            };
            menu.Items.Add(emptyBin);
        }

        var delete = Item(Strings.Get("GruppeLoschen"), FluentIcons.Common.Symbol.Delete);
        delete.IsEnabled = !vm.IsRootGroup(selected.Group);
        // DeleteGroupAsync reads vm.SelectedGroup again when clicked instead of using the captured
        // node.
        delete.Click += async (_, _) => await DeleteGroupAsync(vm);
        menu.Items.Add(delete);

        // The second argument opens the flyout at the pointer. Marking the event handled keeps any
        // other context menu from opening.
        menu.ShowAt(GroupTree, true);
        e.Handled = true;
    }

    async Task<bool> ConfirmPermanentDeleteAsync(string message)
    {
        // With no owner window this returns false, which callers treat the same as Cancel, so a
        // permanent delete never runs unconfirmed.
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        var result = await new AppDialog
        {
            Title = Strings.Get("TitelEndgultigLoschen"),
            Symbol = FluentIcons.Common.Symbol.Delete,
            Content = DialogText.Body(message),
            PrimaryButtonText = Strings.Get("EndgultigLoschen"),
            CloseButtonText = Strings.Get("Abbrechen"),
        }.ShowAsync(owner);
        // Only the primary button confirms; the close button or any other dismissal gives false.
        return result == AppDialogResult.Primary;
    }

    async Task DeleteEntryAsync(VaultViewModel vm)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await EntryDialogCommands.DeleteAsync(owner, vm);
    }

    async Task DeleteGroupAsync(VaultViewModel vm)
    {
        if (vm.SelectedGroup is not { } group) return;
        // The dialog appears only when the view model reports the deletion as permanent; otherwise
        // the delete command runs straight away.
        if (vm.SelectedDeletionIsPermanent(forGroup: true) &&
            !await ConfirmPermanentDeleteAsync(Strings.Format(
                "TextGruppeEndgultigLoschen", group.Name)))
            return;
        vm.DeleteGroupCommand.Execute(null);
    }

    /// <summary>
    /// Builds a menu item with a header and a 14-point Fluent symbol icon.
    /// </summary>
    static MenuItem Item(string header, FluentIcons.Common.Symbol symbol) => new()
    {
        Header = header,
        Icon = new FluentIcons.Avalonia.SymbolIcon { Symbol = symbol, FontSize = 14 },
    };

    async Task EditGroupAsync(GroupNodeViewModel node)
    {
        if (DataContext is not VaultViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var dialog = new GroupEditWindow(new GroupEditViewModel(node.Group));
        // The view model is told about the edit only when the dialog returns true and Changed is
        // set, so confirming without changes triggers nothing.
        if (await dialog.ShowDialog<bool>(owner) && dialog.Changed)
            vm.OnGroupEdited(node.Group);
    }

    async Task AddGroupAsync()
    {
        if (DataContext is not VaultViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await EntryDialogCommands.CreateGroupAsync(owner, vm);
    }

    // --- Group tree action buttons ----------------------------------------

    async void OnAddGroup(object? sender, RoutedEventArgs e) => await AddGroupAsync();

    // --- Group tree drag & drop ------------------------------------------

    void OnGroupTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press arms a drag. The candidate may be null when the press misses every
        // node. The press event is kept because DoDragDropAsync needs the triggering pointer
        // event.
        if (!e.GetCurrentPoint(GroupTree).Properties.IsLeftButtonPressed) return;
        _dragCandidate = NodeAt(e.Source);
        _dragTrigger = e;
        _dragOrigin = e.GetPosition(GroupTree);
    }

    async void OnGroupTreePointerMoved(object? sender, PointerEventArgs e)
    {
        // Nothing armed means nothing to do, which also covers presses over empty tree space.
        if (_dragCandidate is not { } node || _dragTrigger is not { } trigger) return;
        if (!e.GetCurrentPoint(GroupTree).Properties.IsLeftButtonPressed)
        {
            // Released without leaving the threshold: a plain click.
            _dragCandidate = null;
            _dragTrigger = null;
            return;
        }

        var position = e.GetPosition(GroupTree);
        // Movement under 5 px on both axes is still a click. For example, origin (100,40) to
        // (103,44) stays a click, while (106,44) starts a drag because X moved 6.
        if (Math.Abs(position.X - _dragOrigin.X) < 5 &&
            Math.Abs(position.Y - _dragOrigin.Y) < 5) return;

        // The candidate is disarmed before the await so that move events during the drag cannot
        // start a second one.
        _dragCandidate = null;
        _dragTrigger = null;
        var item = DataTransferItem.Create(GroupDragFormat, node);
        // Adds a text form from DragText alongside the node itself.
        item.SetText(DragText(node.Name));
        var data = new DataTransfer();
        data.Add(item);
        await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Move);
        // After the drag ends, whether by drop or cancel, any highlight left by DragOver is
        // cleared.
        SetDropTarget(null);
    }

    void OnGroupDragOver(object? sender, DragEventArgs e)
    {
        // Validity is rechecked on every drag-over. Only a valid node is highlighted, and None
        // shows the no-drop cursor.
        var valid = IsValidGroupDrop(e);
        e.DragEffects = valid ? DragDropEffects.Move : DragDropEffects.None;
        SetDropTarget(valid ? NodeAt(e.Source) : null);
        e.Handled = true;
    }

    void OnGroupDragLeave(object? sender, DragEventArgs e)
    {
        var bounds = GroupTree.Bounds;
        // DragLeave also fires when moving between elements inside the tree. The highlight is
        // cleared only when the pointer is really outside; a Rect built from Size alone starts at
        // 0,0, matching GetPosition in tree coordinates.
        if (!new Rect(bounds.Size).Contains(e.GetPosition(GroupTree)))
            SetDropTarget(null);
    }

    void SetDropTarget(GroupNodeViewModel? node)
    {
        // Returns early for the same node; otherwise the old flag is cleared first, so at most one
        // node has IsDropTarget set.
        if (ReferenceEquals(node, _dropTarget)) return;
        if (_dropTarget is not null) _dropTarget.IsDropTarget = false;
        _dropTarget = node;
        if (node is not null) node.IsDropTarget = true;
    }

    bool IsValidGroupDrop(DragEventArgs e)
    {
        if (DataContext is not VaultViewModel vm) return false;
        if (NodeAt(e.Source) is not { } target) return false;
        // Entries can land on groups in the tree.
        if (e.DataTransfer.TryGetValue(EntryDragFormat) is { } row)
            return vm.CanMoveEntry(row.Entry, target.Group);
        // Groups can land on groups in the tree.
        if (e.DataTransfer.TryGetValue(GroupDragFormat) is not { } source) return false;
        // Whether the source group may go under the target is decided wholly by CanMoveGroup.
        return vm.CanMoveGroup(source.Group, target.Group);
    }

    void OnGroupDrop(object? sender, DragEventArgs e)
    {
        // The highlight is cleared first, so it also disappears when the drop is ignored.
        SetDropTarget(null);
        if (DataContext is not VaultViewModel vm ||
            NodeAt(e.Source) is not { } target) return;
        // Checks payloads in the same order as IsValidGroupDrop: entries first, then groups.
        if (e.DataTransfer.TryGetValue(EntryDragFormat) is { } row)
        {
            vm.MoveEntry(row.Entry, target.Group);
            e.Handled = true;
            return;
        }
        if (e.DataTransfer.TryGetValue(GroupDragFormat) is not { } source) return;
        // The result of TryMoveGroup is not used; the event is marked handled either way.
        vm.TryMoveGroup(source.Group, target.Group);
        e.Handled = true;
    }

    void OnClearSearch(object? sender, RoutedEventArgs e)
    {
        // Clearing means setting the search text to an empty string.
        if (DataContext is VaultViewModel vm) vm.SearchText = string.Empty;
    }

    // --- Menus -----------------------------------------------------------

    void OnPickColumns(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not VaultViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // ShowDialog is not awaited, so the handler returns while the modal picker edits
        // vm.Columns.
        new ColumnPickerWindow(vm.Columns).ShowDialog(owner);
    }

    void OnExit(object? sender, RoutedEventArgs e) => (TopLevel.GetTopLevel(this) as Window)?.Close();

    async void OnOpenPasswordGenerator(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await PasswordGeneratorCommands.OpenAndCopyAsync(owner);
    }

    void OnOpenHelp(object? sender, RoutedEventArgs e) => HelpCommands.Show();

    async void OnShowAbout(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window owner) await new AboutWindow().ShowDialog(owner);
    }

    async void OnOpenSettings(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // The language is captured before the settings dialog so OfferIfChangedAsync can compare
        // against it afterwards; display settings are refreshed first.
        var language = LanguageRestart.CurrentLanguage;
        await new SettingsWindow().ShowDialog(owner);
        if (DataContext is VaultViewModel vm) vm.RefreshDisplaySettings();
        await LanguageRestart.OfferIfChangedAsync(owner, language, owner.DataContext as MainWindowViewModel);
    }

    void OnEntryGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Every action below reads vm.Editor or the selection, so without an editor a double-tap
        // does nothing.
        if (DataContext is not VaultViewModel vm || vm.Editor is null) return;

        // The column under the pointer decides. Value columns copy their
        // value; Title opens the entry editor and Group reveals the entry.
        var column = EntryGrid.CurrentColumn;
        // The grid's CurrentColumn is matched by reference against the stored column fields; a
        // column that matches none does nothing.
        if (column is null) return;
        if (ReferenceEquals(column, _titleColumn))
        {
            // The edit task is discarded, so the handler returns without waiting for the dialog.
            _ = EditEntryAsync();
        }
        else if (ReferenceEquals(column, _userNameColumn))
        {
            CopyToClipboardWithTimeout(vm.Editor.UserName, Strings.Get("Benutzername"));
        }
        else if (ReferenceEquals(column, _passwordColumn))
        {
            CopyToClipboardWithTimeout(vm.Editor.Password, Strings.Get("Kennwort"));
        }
        else if (ReferenceEquals(column, _totpColumn) && vm.Editor.HasTotp)
        {
            CopyToClipboardWithTimeout(vm.Editor.TotpCode, Strings.Get("OTP"));
        }
        else if (ReferenceEquals(column, _urlColumn))
        {
            UrlCommands.Open(vm.Editor.Url);
        }
        else if (ReferenceEquals(column, _groupColumn))
        {
            if (vm.SelectedEntry is { } row) vm.Reveal(row.Entry);
        }
    }

    async void OnAddEntry(object? sender, RoutedEventArgs e) => await AddEntryAsync();

    async Task EditEntryAsync()
    {
        if (DataContext is not VaultViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await EntryDialogCommands.EditAsync(owner, vm);
        // Custom columns are rebuilt after every create, edit or duplicate dialog, whatever its
        // outcome.
        RebuildCustomColumns();
    }

    async Task AddEntryAsync()
    {
        if (DataContext is not VaultViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await EntryDialogCommands.CreateAsync(owner, vm);
        RebuildCustomColumns();
    }

    async Task DuplicateEntryAsync()
    {
        if (DataContext is not VaultViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await EntryDialogCommands.DuplicateAsync(owner, vm);
        RebuildCustomColumns();
    }

    // A single left click in a row arms the entry drag; a double click on a
    // column header's edge fits that column to its content.
    void OnEntryGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Arms an entry drag only for a single left click inside a row whose DataContext is an
        // EntryRowViewModel and not inside a header. Passing true to FindAncestorOfType includes
        // the source visual itself.
        if (e.ClickCount == 1 &&
            e.GetCurrentPoint(EntryGrid).Properties.IsLeftButtonPressed &&
            e.Source is Visual v &&
            v.FindAncestorOfType<DataGridColumnHeader>(true) is null &&
            v.FindAncestorOfType<DataGridRow>(true)?.DataContext is EntryRowViewModel row)
        {
            _entryDragCandidate = row;
            _entryDragTrigger = e;
            _entryDragOrigin = e.GetPosition(EntryGrid);
        }

        // Only double clicks on a column header go on to auto-sizing.
        if (e.ClickCount != 2) return;
        if (e.Source is not Visual source) return;
        // Over a header divider, fit the column to the content.
        var header = source.FindAncestorOfType<DataGridColumnHeader>(true);
        if (header is null) return;

        // The event is handled only when a column was resized, so a double click on the header
        // body keeps its normal behaviour.
        if (TryAutoSizeColumnAtEdge(header, e.GetPosition(header)))
            e.Handled = true;
    }

    async void OnEntryGridPointerMoved(object? sender, PointerEventArgs e)
    {
        // Works like the group drag: release before the threshold disarms, and the same 5 px rule
        // applies.
        if (_entryDragCandidate is not { } row || _entryDragTrigger is not { } trigger) return;
        if (!e.GetCurrentPoint(EntryGrid).Properties.IsLeftButtonPressed)
        {
            _entryDragCandidate = null;
            _entryDragTrigger = null;
            return;
        }

        var position = e.GetPosition(EntryGrid);
        if (Math.Abs(position.X - _entryDragOrigin.X) < 5 &&
            Math.Abs(position.Y - _entryDragOrigin.Y) < 5) return;

        _entryDragCandidate = null;
        _entryDragTrigger = null;
        var item = DataTransferItem.Create(EntryDragFormat, row);
        item.SetText(DragText(row.Title));
        var data = new Avalonia.Input.DataTransfer();
        data.Add(item);
        await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Move);
        // Entries are dropped onto tree nodes highlighted through SetDropTarget, so the highlight
        // is cleared here too.
        SetDropTarget(null);
    }

    // Fits the column at a header's edge to its content. Returns false for a
    // click on the header body itself (sorting).
    bool TryAutoSizeColumnAtEdge(DataGridColumnHeader header, Point p)
    {
        // Edge zones are 10 px wide. With a 120 px header, X at or below 10 is the left edge, X at
        // or above 110 is the right edge, and X of 60 returns false.
        var onLeftEdge = p.X <= 10;
        var onEdge = onLeftEdge || p.X >= header.Bounds.Width - 10;
        if (!onEdge) return false;
        // Visible columns sorted by DisplayIndex, so list positions match the on-screen order.
        var columns = EntryGrid.Columns.Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayIndex).ToList();
        // The header shows the column's Header as its Content.
        var index = columns.FindIndex(c => Equals(c.Header, header.Content));
        // The left edge belongs to the preceding column.
        if (onLeftEdge) index--;
        // Fails when no column's Header equals the header content (FindIndex gives -1), or when
        // the left edge of the first column steps the index to -1.
        if (index < 0) return false;
        // Auto width makes the grid size the column to its content.
        columns[index].Width = DataGridLength.Auto;
        return true;
    }

    async void OnDeleteEntry(object? sender, RoutedEventArgs e)
    {
        if (DataContext is VaultViewModel vm) await DeleteEntryAsync(vm);
    }

    /// <summary>
    /// The returned task is discarded. OnAutoType uses the editor's sequence, while the
    /// password-only variant passes a fixed sequence instead.
    /// </summary>
    void OnAutoType(object? sender, RoutedEventArgs e) => RunAutoTypeAsync();
    void OnAutoTypePasswordOnly(object? sender, RoutedEventArgs e) =>
        RunAutoTypeAsync("{PASSWORD}{ENTER}");

    async Task RunAutoTypeAsync(string? sequence = null)
    {
        if (DataContext is not VaultViewModel vm || vm.Editor is null) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var editor = vm.Editor;
        // Auto-type can be disabled per entry.
        if (vm.SelectedEntry is { } row &&
            !AutoTypeFields.IsEnabledFor(row.Entry))
        {
            StatusMessage.Instance.ShowError(Strings.Get("AutoTypeIstFuerDiesenEintragAus"));
            return;
        }
        // An explicit sequence overrides the editor's, and placeholders are resolved through the
        // editor's callback.
        await AutoTypeCommands.RunAsync(owner, sequence ?? editor.AutoTypeSequence,
            editor.ResolveAutoTypePlaceholder);
    }

    // --- Preview panel actions -------------------------------------------

    void OnPreviewCopyCustomField(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // The tapped control's DataContext must be a CustomFieldViewModel; its Name labels the
        // copy.
        if ((sender as Avalonia.Controls.Control)?.DataContext is not CustomFieldViewModel field) return;
        CopyToClipboardWithTimeout(field.Value, field.Name);
    }

    void OnPreviewCopyUserName(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is VaultViewModel vm && vm.Editor is not null)
            CopyToClipboardWithTimeout(vm.Editor.UserName, Strings.Get("Benutzername"));
    }

    void OnPreviewCopyPassword(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is VaultViewModel vm && vm.Editor is not null)
            CopyToClipboardWithTimeout(vm.Editor.Password, Strings.Get("Kennwort"));
    }

    void OnPreviewOpenUrl(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is VaultViewModel vm && vm.Editor is not null)
            UrlCommands.Open(vm.Editor.Url);
    }

    void OnPreviewCopyTotp(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // The null-conditional test rejects both a missing editor and an entry without TOTP in one
        // check.
        if (DataContext is VaultViewModel vm && vm.Editor?.HasTotp == true)
            CopyToClipboardWithTimeout(vm.Editor.TotpCode, Strings.Get("OTP"));
    }

    void OnCopyUserName(object? sender, RoutedEventArgs e)
    {
        // Menu copies read from the grid's selected row, whereas the preview handlers read from
        // vm.Editor.
        if (EntryGrid.SelectedItem is EntryRowViewModel r)
            CopyToClipboardWithTimeout(r.UserName, Strings.Get("Benutzername"));
    }

    void OnCopyPassword(object? sender, RoutedEventArgs e)
    {
        if (EntryGrid.SelectedItem is EntryRowViewModel r)
            CopyToClipboardWithTimeout(r.Password, Strings.Get("Kennwort"));
    }

    void OnCopyTotp(object? sender, RoutedEventArgs e)
    {
        if (EntryGrid.SelectedItem is EntryRowViewModel r && r.HasTotp)
            CopyToClipboardWithTimeout(r.TotpCode, Strings.Get("OTP"));
    }

    /// <summary>
    /// True while a text field or read-only text is focused. Single-key
    /// shortcuts yield then, so typing stays typing.
    /// </summary>
    static bool IsTextFocused(object? focused) =>
        focused is Avalonia.Controls.TextBox or Avalonia.Controls.SelectableTextBlock
            { CanCopy: true };
}
