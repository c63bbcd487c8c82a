using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VelmeVan.App.Controls;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

/// <summary>
/// Editor view for an opened vault: group tree and filterable entry list.
/// </summary>
public partial class VaultView : UserControl
{
    private readonly DispatcherTimer _totpRefreshTimer;
    private readonly DispatcherTimer _statusMessageTimer;
    /// <summary>
    /// Whether the entry grid columns already exist; they are built once, for the first vault.
    /// </summary>
    private bool _entryColumnsBuilt;

    /// <summary>
    /// The user-configurable columns: after a DataContextChanged the window-wide names are
    /// matched against the new vault's custom fields.
    /// </summary>
    private readonly Dictionary<string, DataGridColumn> _customColumns = new();

    // Entry grid columns (kept as fields for visibility toggling from the columns menu).
    private DataGridColumn? _userNameColumn;
    private DataGridColumn? _passwordColumn;
    private DataGridColumn? _urlColumn;
    private DataGridColumn? _notesColumn;
    private DataGridColumn? _totpColumn;
    private DataGridColumn? _tagsColumn;
    private DataGridColumn? _groupColumn;
    private DataGridColumn? _titleColumn;

    /// <summary>
    /// The built-in columns keyed by their layout keys ("icon", "title", "username", "password", "url",
    /// "notes", "tags" and "totp").
    /// Set up in SetupEntryColumns and listened to for width and display order changes.
    /// </summary>
    private readonly List<(string Key, DataGridColumn Column)> _layoutColumns = new();
    private readonly DispatcherTimer _layoutSaveTimer;
    private bool _suppressLayoutSave;
    private EntryColumnSettings? _hookedColumns;
    private VaultViewModel? _hookedSaved;
    private DispatcherTimer? _changeSyncTimer;
    private bool _syncingAfterSave;

    private static readonly DataFormat<GroupNodeViewModel> GroupDragFormat;
    private static readonly DataFormat<EntryRowViewModel> EntryDragFormat;
    private EntryRowViewModel? _entryDragCandidate;
    private PointerPressedEventArgs? _entryDragTrigger;
    private Point _entryDragOrigin;
    private GroupNodeViewModel? _dragCandidate;
    private PointerPressedEventArgs? _dragTrigger;
    private Point _dragOrigin;
    private GroupNodeViewModel? _dropTarget;
    private string _typeAhead = string.Empty;
    private DateTime _typeAheadAt;
    private VaultViewModel? _hookedSearchFocus;
    private VaultViewModel? _hookedSearchState;

    static VaultView()
    {
        GroupDragFormat = DataFormat.CreateInProcessFormat<GroupNodeViewModel>("VelmeVan.Group");
        EntryDragFormat = DataFormat.CreateInProcessFormat<EntryRowViewModel>("VelmeVan.Entry");

        // Narrower expand/collapse chevron area for tree items.
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<TreeViewItem>((item, e) =>
        {
            // Templates without this part are left alone.
            if (e.NameScope.Find<Panel>("PART_ExpandCollapseChevronContainer") is not { } chevron) return;
            chevron.Margin = new Thickness(0);
            chevron.Width = 24;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    public VaultView()
    {
        InitializeComponent();
        InWindowMenu.IsVisible = false;

        _totpRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _totpRefreshTimer.Tick += (_, _) =>
        {
            if (DataContext is not VaultViewModel vm) return;
            // No point minting codes for a window nobody can see (e.g. while tray-hidden).
            if (TopLevel.GetTopLevel(this) is Window { IsVisible: false }) return;
            if (vm.Editor is { HasTotp: true } editor)
                editor.RefreshTotpDisplay();
            // Also tick the list rows, so an entry's OTP picks up changes (method, digits,
            // period) made in its editor without reselecting it.
            foreach (var row in vm.Entries)
                if (row.HasTotp)
                    row.RefreshTotpCode();
        };

        _statusMessageTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // The timer runs only while a status message is active and stops itself once Update
        // reports nothing left to do.
        _statusMessageTimer.Tick += (_, _) => { if (!StatusMessage.Instance.Update()) _statusMessageTimer.Stop(); };

        Loaded += (_, _) =>
        {
            _totpRefreshTimer.Start();
            StatusMessage.Instance.PropertyChanged += OnStatusMessageChanged;
            // A message that became active before this view loaded would otherwise never be
            // ticked.
            if (StatusMessage.Instance.IsActive) _statusMessageTimer.Start();
        };
        Loaded += (_, _) => RestorePreviewPaneHeight();
        Loaded += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is not { } top) return;
            // Preview navigation is a tunnel handler on the window, so it sees Space before
            // the grid consumes it (to collapse the expander) and can handle Space/arrows.
            top.RemoveHandler(KeyDownEvent, OnWindowKeyDown);
            top.AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        };
        Unloaded += (_, _) =>
        {
            _totpRefreshTimer.Stop();
            StatusMessage.Instance.PropertyChanged -= OnStatusMessageChanged;
            _statusMessageTimer.Stop();
            if (TopLevel.GetTopLevel(this) is { } top)
                top.RemoveHandler(KeyDownEvent, OnWindowKeyDown);
        };

        _layoutSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _layoutSaveTimer.Tick += (_, _) => SaveColumnLayout();

        // Tunnel handlers on the grid itself, so drag-and-drop can start a drag and the
        // group list catch entries dropped on it, but the grid's built-in left handling
        // (row/cell selection) stays untouched.
        EntryGrid.AddHandler(PointerPressedEvent, OnEntryGridPointerPressed, RoutingStrategies.Tunnel);
        EntryGrid.AddHandler(PointerMovedEvent, OnEntryGridPointerMoved, RoutingStrategies.Tunnel);
        EntriesArea.AddHandler(ContextRequestedEvent, OnEntriesAreaContextRequested, RoutingStrategies.Tunnel);
        GroupTree.AddHandler(ContextRequestedEvent, OnGroupTreeContextRequested, RoutingStrategies.Tunnel);
        GroupTree.AddHandler(PointerPressedEvent, OnGroupTreePointerPressed, RoutingStrategies.Tunnel);
        GroupTree.AddHandler(PointerMovedEvent, OnGroupTreePointerMoved, RoutingStrategies.Tunnel);
        GroupTree.AddHandler(DragDrop.DragOverEvent, OnGroupDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        GroupTree.AddHandler(DragDrop.DropEvent, OnGroupDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        GroupTree.AddHandler(DragDrop.DragLeaveEvent, OnGroupDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        GroupTree.AddHandler(TextInputEvent, OnGroupTreeTextInput, RoutingStrategies.Tunnel);
        GroupTree.AddHandler(KeyDownEvent, OnGroupTreeKeyDown, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(GroupTree, true);

        DataContextChanged += (_, _) =>
        {
            SetupEntryColumns();
            HookColumnSettings();
            HookSearchFocus(DataContext as VaultViewModel);
            HookSearchState(DataContext as VaultViewModel);
            HookSaved(DataContext as VaultViewModel);
            NativeMenuBuilder.RefreshForCurrentDatabase();
        };
    }

    private void HookSaved(VaultViewModel? vm)
    {
        // Unsubscribe from the previous vault before taking the new one, so a save there no longer
        // triggers a sync here; the pending change-sync timer belongs to that vault and is stopped
        // too.
        if (_hookedSaved is not null) _hookedSaved.Saved -= OnVaultSaved;
        _changeSyncTimer?.Stop();
        _hookedSaved = vm;
        if (_hookedSaved is null) return;
        _hookedSaved.Saved += OnVaultSaved;
        var link = SyncCommands.LinkFor(_hookedSaved);
        _hookedSaved.IsSyncLinked = link is not null;
        // Pending changes are only computed when a link exists; without one the flag keeps
        // whatever value it had.
        if (link is not null) _hookedSaved.HasUnsyncedChanges = SyncCommands.HasPendingChanges(_hookedSaved, link);
    }

    private void ScheduleChangeSync()
    {
        _changeSyncTimer ??= CreateChangeSyncTimer();
        // Stop then Start restarts the interval, so a burst of calls results in one tick after the
        // last of them.
        _changeSyncTimer.Stop();
        _changeSyncTimer.Start();
    }

    private DispatcherTimer CreateChangeSyncTimer()
    {
        var timer = new DispatcherTimer { Interval = ChangeSync.Debounce };
        timer.Tick += OnChangeSyncTick;
        return timer;
    }

    private async void OnVaultSaved()
    {
        // The flag keeps a save raised during the sync itself from starting a second, overlapping
        // sync.
        if (_syncingAfterSave || !AppSettingsStore.Current.SyncAfterSave) return;
        if (DataContext is not VaultViewModel vm) return;
        if (SyncCommands.LinkFor(vm) is null) return;
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        // Set before the await and cleared in finally, so a failing sync does not block later
        // ones.
        _syncingAfterSave = true;
        try { await SyncCommands.SyncAsync(window, vm, silent: true); }
        finally { _syncingAfterSave = false; }
    }

    private void HookColumnSettings()
    {
        if (_hookedColumns is not null)
            _hookedColumns.PropertyChanged -= OnColumnSettingsChanged;
        _hookedColumns = (DataContext as VaultViewModel)?.Columns;
        if (_hookedColumns is null) return;
        _hookedColumns.PropertyChanged += OnColumnSettingsChanged;
        ApplyColumnVisibility(_hookedColumns);
        RebuildCustomColumns();
    }

    /// <summary>
    /// Shows/removes a column's custom field columns for the current vault; the settings
    /// still list names from other vaults.
    /// </summary>
    private void RebuildCustomColumns()
    {
        // Columns from the previous vault are taken out of the grid before the dictionary is
        // cleared; clearing first would leave them orphaned in the grid.
        foreach (var column in _customColumns.Values)
            EntryGrid.Columns.Remove(column);
        _customColumns.Clear();
        if (DataContext is not VaultViewModel vm) return;
        // Case-insensitive, so a settings name "url" matches a vault field "URL".
        var available = new HashSet<string>(vm.CustomFieldNames(), StringComparer.CurrentCultureIgnoreCase);
        foreach (var name in AppSettingsStore.Current.VisibleCustomColumns)
        {
            // Names come from window-wide settings; a name not present in this vault gets no
            // column, and a repeat that differs only in case is added once because the set and the
            // dictionary both see it as already handled.
            if (!available.Contains(name) || _customColumns.ContainsKey(name)) continue;
            DataGridColumn column = new FlushTextColumn
            {
                Header = name,
                Width = new DataGridLength(140),
                Binding = new Avalonia.Data.Binding($"[{name}]"),
                CanUserSort = false,
            };
            _customColumns[name] = column;
            EntryGrid.Columns.Add(column);
        }
    }

    private void OnColumnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_hookedColumns is not null) ApplyColumnVisibility(_hookedColumns);
    }

    /// <summary>
    /// Builds the entry list's columns in code so headers and column sizes come from the settings.
    /// Runs once, as soon as a vault view model is set.
    /// </summary>
    private void SetupEntryColumns()
    {
        // The columns are built once, for the first vault; later vaults reuse them and only the
        // custom columns are rebuilt. Without a vault view model nothing is built and the flag
        // stays false, so a later DataContext can still build them.
        if (_entryColumnsBuilt) return;
        if (DataContext is not VaultViewModel) return;
        _entryColumnsBuilt = true;

        _userNameColumn = new FlushTextColumn
        {
            Header = Strings.Get("Benutzername"),
            Width = new DataGridLength(150),
            Binding = new Avalonia.Data.Binding("UserName"),
        };
        _passwordColumn = new DataGridTemplateColumn
        {
            Header = Strings.Get("Kennwort"),
            Width = new DataGridLength(110),
            CellTemplate = (IDataTemplate)Resources["PasswordCellTemplate"]!,
            SortMemberPath = "MaskedPassword",
        };
        _urlColumn = new FlushTextColumn
        {
            Header = Strings.Get("URL"),
            Width = new DataGridLength(160),
            Binding = new Avalonia.Data.Binding("Url"),
        };
        _notesColumn = new FlushTextColumn
        {
            Header = Strings.Get("Notizen"),
            Width = new DataGridLength(130),
            Binding = new Avalonia.Data.Binding("Notes"),
        };
        _tagsColumn = new FlushTextColumn
        {
            Header = Strings.Get("Stichworter"),
            Width = new DataGridLength(130),
            Binding = new Avalonia.Data.Binding("Tags"),
        };
        _totpColumn = new DataGridTemplateColumn
        {
            Header = Strings.Get("OTP"),
            Width = new DataGridLength(105),
            CellTemplate = (IDataTemplate)Resources["TotpCellTemplate"]!,
            CanUserSort = false, // the column cell's live code can't be sorted
        };
        _groupColumn = new DataGridTemplateColumn
        {
            Header = Strings.Get("Gruppe"),
            Width = new DataGridLength(300),
            CellTemplate = (IDataTemplate)Resources["GroupCellTemplate"]!,
            IsVisible = false,
            SortMemberPath = "GroupPath",
        };

        // Insert before the Adds: index 2 assumes the markup already holds exactly the icon and
        // title columns at 0 and 1, and the line below reads the title column from index 1 for
        // that reason.
        EntryGrid.Columns.Insert(2, _groupColumn); // after the icon and title columns
        EntryGrid.Columns.Add(_userNameColumn);
        EntryGrid.Columns.Add(_passwordColumn);
        EntryGrid.Columns.Add(_urlColumn);
        EntryGrid.Columns.Add(_notesColumn);
        EntryGrid.Columns.Add(_tagsColumn);
        EntryGrid.Columns.Add(_totpColumn);
        // Read only after the insert at 2, which leaves the columns at 0 and 1 where they were.
        _titleColumn = EntryGrid.Columns[1];

        _layoutColumns.Add(("icon", EntryGrid.Columns[0]));
        _layoutColumns.Add(("title", _titleColumn));
        _layoutColumns.Add(("username", _userNameColumn));
        _layoutColumns.Add(("password", _passwordColumn));
        _layoutColumns.Add(("url", _urlColumn));
        _layoutColumns.Add(("notes", _notesColumn));
        _layoutColumns.Add(("tags", _tagsColumn));
        _layoutColumns.Add(("totp", _totpColumn));

        ApplySavedColumnLayout();

        // Width handlers are attached only after the saved layout is applied, so restoring widths
        // does not schedule a save.
        foreach (var item in _layoutColumns)
            item.Column.PropertyChanged += (_, args) =>
            {
                if (args.Property == DataGridColumn.WidthProperty)
                    ScheduleColumnLayoutSave();
            };
        EntryGrid.ColumnDisplayIndexChanged += (_, _) => ScheduleColumnLayoutSave();
    }

    /// <summary>
    /// Gives the built-in columns their saved widths and display order.
    /// </summary>
    private void ApplySavedColumnLayout()
    {
        var saved = AppSettingsStore.Current.EntryColumnLayout;
        foreach (var (key, column) in _layoutColumns)
        {
            var item = saved.Find(s => s.Key == key);
            if (item is null) continue;
            // Star takes precedence over Auto, and a zero or negative fixed width keeps the
            // default set in SetupEntryColumns.
            if (item.IsStar) column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            else if (item.IsAuto) column.Width = DataGridLength.Auto;
            else if (item.Width > 0) column.Width = new DataGridLength(item.Width);
        }
        var order = EntryColumnOrder.Arrange(
            _layoutColumns.ConvertAll(c => c.Key), saved, "group", "title");
        // DisplayIndex assignments below raise ColumnDisplayIndexChanged; the flag keeps those
        // from scheduling a save of the layout that is only being restored. The finally makes sure
        // it is cleared again even if a DisplayIndex setter throws.
        _suppressLayoutSave = true;
        try
        {
            var index = 0;
            foreach (var key in order)
            {
                // The group column is not among the layout columns, so "group" is looked up
                // separately; for a key with no matching layout column the default tuple's null
                // Column is skipped without consuming an index.
                var column = key == "group"
                    ? _groupColumn
                    : _layoutColumns.Find(c => c.Key == key).Column;
                // Indexes are handed out in sequence, so the resulting order has no gaps: for the
                // order icon, title, group, username the display indexes become 0, 1, 2, 3.
                if (column is not null) column.DisplayIndex = index++;
            }
        }
        finally { _suppressLayoutSave = false; }
    }

    /// <summary> The preview pane's row in the entries area. </summary>
    private RowDefinition PreviewRow => EntriesArea.RowDefinitions[1];

    /// <summary>
    /// Gives the preview pane back its remembered height: the first time a vault view is
    /// shown, and clamped to the room the window gives it now.
    /// </summary>
    private void RestorePreviewPaneHeight()
    {
        // Only the first Loaded restores the height; later reloads keep whatever height the user
        // has dragged to since.
        if (_previewHeightRestored) return;
        _previewHeightRestored = true;
        var stored = AppSettingsStore.Current.PreviewPaneHeight;
        if (!PreviewPaneMemory.HasStoredHeight(stored)) return;
        // Clamped against the current area height and both rows' minimum heights, so a height
        // stored in a larger window cannot push the list row below its minimum.
        PreviewRow.Height = new GridLength(PreviewPaneMemory.Clamp(
            stored, EntriesArea.Bounds.Height,
            PreviewRow.MinHeight, EntriesArea.RowDefinitions[0].MinHeight));
    }

    private bool _previewHeightRestored;

    /// <summary> Remembers the pane height when the splitter drag ends. </summary>
    private void OnPreviewSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        // ActualHeight is stored, so the next restore gets a pixel value rather than a star or
        // auto length.
        AppSettingsStore.Current.PreviewPaneHeight = PreviewRow.ActualHeight;
        AppSettingsStore.Save();
    }

    /// <summary>
    /// Saves the column layout after a short pause, so a drag saves once.
    /// </summary>
    private void ScheduleColumnLayoutSave()
    {
        if (_suppressLayoutSave) return;
        // Restarting the timer means a column drag that fires many width changes saves once, 600
        // ms after the last change.
        _layoutSaveTimer.Stop();
        _layoutSaveTimer.Start();
    }
}
