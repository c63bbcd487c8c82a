/*
 * Presents an unlocked KeePass database as a group tree, an entry list and an editor for the
 * selected entry, and carries out group, entry, recycle-bin, field-schema, save and sync actions
 * on `_session.Database`. Each action changes the `PwDatabase` objects first. It then rebuilds the
 * tree with `RebuildRoot`, refills `Entries` with `RefreshEntries`, and sets `IsDirty`. Selection
 * drives the rest through the generated change hooks: a new `SelectedGroup` refills `Entries`, and
 * a new `SelectedEntry` builds a fresh editor. Because the tree and the entry rows are recreated
 * so often, selections are looked up again by group reference or by entry UUID after each rebuild,
 * never kept as old view-model objects. The sync-related flags feed a set of derived display
 * properties that decide which save and sync indicators are shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using KeePassLib;
using KeePassLib.Collections;
using KeePassLib.Security;

namespace VelmeVan.App.ViewModels;

public sealed partial class VaultViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the database and its file path; every edit in this class goes through
    /// `_session.Database`.
    /// </summary>
    private readonly DatabaseSession _session;
    /// <summary>
    /// Invoked by the `Lock` command; locking itself is left to the caller.
    /// </summary>
    private readonly Action _onLock;

    /// <summary>
    /// Starts as `null!` and is set to `Root` in the constructor. Assigning a different node runs
    /// `OnSelectedGroupChanged`, which refills `Entries`.
    /// </summary>
    [ObservableProperty] private GroupNodeViewModel _selectedGroup = null!;

    /// <summary>
    /// Assigning a row runs `OnSelectedEntryChanged`, which replaces `Editor`, and also re-raises
    /// `HasSelectedTotp`.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedTotp))]
    private EntryRowViewModel? _selectedEntry;

    [ObservableProperty] private EntryEditorViewModel? _editor;

    /// <summary>
    /// Replaced as a whole by `RebuildRoot`. It is not an observable field, so `RebuildRoot` raises
    /// its change notification by hand.
    /// </summary>
    public GroupNodeViewModel Root { get; private set; }
    /// <summary>
    /// A one-element sequence wrapping `Root`, so a tree control can bind to a list; a new array is
    /// created on every read.
    /// </summary>
    public IReadOnlyList<GroupNodeViewModel> RootNodes => new[] { Root };

    public bool HasSelectedTotp => SelectedEntry?.HasTotp == true;

    public StatusMessage Status => StatusMessage.Instance;

    /// <summary>
    /// `Path.GetFileName` returns null only for a null path, so the localized fallback applies when
    /// the session has no path.
    /// </summary>
    public string DatabaseName => Path.GetFileName(_session.Path) ?? Strings.Get("Unbenannt");

    public string DatabasePath => _session.Path ?? string.Empty;

    /// <summary>
    /// Refilled in one call to `ReplaceAll` by `RefreshEntries`; the rows are new objects each
    /// time.
    /// </summary>
    public BulkObservableCollection<EntryRowViewModel> Entries { get; } = new();

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isAdvancedSearch;

    /// <summary>
    /// True whenever `_search` is non-null. While a search is active, `Entries` shows search
    /// results instead of the selected group's entries.
    /// </summary>
    [ObservableProperty] private bool _isSearchActive;
    /// <summary>
    /// Either quick-find parameters built from `SearchText` or the parameters of an advanced
    /// search; null means no search.
    /// </summary>
    private SearchParameters? _search;
    /// <summary>
    /// Set around code that writes `SearchText`, so `OnSearchTextChanged` does not replace
    /// `_search` with quick-find parameters.
    /// </summary>
    private bool _suppressSearchTextSync;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDirtyBadge))]
    private bool _isDirty;
    /// <summary>
    /// Set by `ReloadView` while it reselects the group, so that reselection does not end an active
    /// search.
    /// </summary>
    private bool _restoringSelection;
    /// <summary>
    /// A one-shot flag set by `RevokeBiometricsAfterNextSave`. It is consumed either by
    /// `AfterSessionSaved` or by `SaveAs`.
    /// </summary>
    private bool _revokeBiometricsOnSave;
    /// <summary>
    /// The last external-change error that was shown. A repeated identical reason is not shown
    /// again; the field is cleared after a successful merge or after a save that reported an
    /// external change.
    /// </summary>
    private string? _reportedExternalError;

    /// <summary>
    /// Many derived display flags depend on this value, so each of them is re-raised when it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSyncOk))]
    [NotifyPropertyChangedFor(nameof(ShowSyncPending))]
    [NotifyPropertyChangedFor(nameof(ShowSyncRunning))]
    [NotifyPropertyChangedFor(nameof(ShowDirtyBadge))]
    [NotifyPropertyChangedFor(nameof(ShowSaveButton))]
    [NotifyPropertyChangedFor(nameof(ShowSyncActions))]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    private bool _isSyncLinked;

    /// <summary>
    /// Set to true by `TrySave` when the file is linked, set to the current `IsDirty` by
    /// `MarkSynced`, and cleared by `ReloadAfterSync`.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSyncOk))]
    [NotifyPropertyChangedFor(nameof(ShowSyncPending))]
    private bool _hasUnsyncedChanges;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSyncOk))]
    [NotifyPropertyChangedFor(nameof(ShowSyncPending))]
    [NotifyPropertyChangedFor(nameof(ShowSyncRunning))]
    private bool _isSyncing;

    /// <summary>
    /// Loaded once, when this view model is created.
    /// </summary>
    public EntryColumnSettings Columns { get; } = EntryColumnSettings.Load();

    [ObservableProperty] private string _syncStateText = string.Empty;
    [ObservableProperty] private string _lastSyncText = string.Empty;

    public VaultViewModel(DatabaseSession session, Action onLock)
    {
        // Construction order matters. Groups are sorted before the tree is built, and
        // `SelectedGroup = Root` fills `Entries` with the root's entries. `RestoreLastEntry` may
        // then move the selection elsewhere.
        _session = session;
        _onLock = onLock;

        SortGroups();
        Root = new GroupNodeViewModel(_session.Database.RootGroup, _session.Database.RecycleBinUuid);
        SelectedGroup = Root;
        Root.IsExpanded = true;

        RestoreLastEntry();
    }

    /// <summary>
    /// Looks up the entry UUID remembered for this file path and searches the whole database for
    /// it. It expands the tree to the entry's parent and selects that group, which refills
    /// `Entries`, then picks the matching row. If any lookup fails, the method returns and `Root`
    /// stays selected.
    /// </summary>
    private void RestoreLastEntry()
    {
        string? lastUuid = LastEntryMemory.For(AppSettingsStore.Current.LastEntries, _session.Path);
        if (lastUuid == null)
        {
            return;
        }

        PwEntry? entry = FindEntryByUuid(lastUuid);
        if (entry?.ParentGroup == null)
        {
            return;
        }

        GroupNodeViewModel? node = GroupNodeViewModel.ExpandTo(Root, entry.ParentGroup);
        if (node == null)
        {
            return;
        }

        SelectedGroup = node;
        // This only works because the group assignment just before it has already refilled
        // `Entries` with the rows of the parent group.
        SelectedEntry = Entries.FirstOrDefault(e => e.Entry.Uuid.Equals(entry.Uuid));
    }

    /// <summary>
    /// Does the same expand-and-select as `RestoreLastEntry`, but for an entry object passed in. If
    /// the assigned node differs from the current one, the group change also ends an active search.
    /// </summary>
    public void Reveal(PwEntry entry)
    {
        if (entry.ParentGroup == null)
        {
            return;
        }

        GroupNodeViewModel? node = GroupNodeViewModel.ExpandTo(Root, entry.ParentGroup);
        if (node == null)
        {
            return;
        }

        SelectedGroup = node;
        SelectedEntry = Entries.FirstOrDefault(e => e.Entry.Uuid.Equals(entry.Uuid));
    }

    /// <summary>
    /// Scans every entry in the database, including subgroups, in order. It compares hex strings
    /// without regard to case and returns the first match, or null when there is none.
    /// </summary>
    private PwEntry? FindEntryByUuid(string hexUuid)
    {
        foreach (PwEntry entry in _session.Database.RootGroup.GetEntries(true))
        {
            if (string.Equals(entry.Uuid.ToHexString(), hexUuid, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Does not refill `Entries` itself; its only caller, `OnSelectedGroupChanged`, refreshes right
    /// afterwards. The suppress flag wraps the `SearchText` write so emptying the box does not
    /// re-run quick find.
    /// </summary>
    private void ClearSearch()
    {
        _search = null;
        IsAdvancedSearch = false;
        IsSearchActive = false;
        _suppressSearchTextSync = true;
        SearchText = string.Empty;
        _suppressSearchTextSync = false;
    }

    /// <summary>
    /// Stores the given parameters and shows their search string in the search box without
    /// triggering quick find, then refills `Entries` with the matches.
    /// </summary>
    public void ApplyAdvancedSearch(SearchParameters sp)
    {
        _search = sp;
        IsAdvancedSearch = true;
        IsSearchActive = true;
        _suppressSearchTextSync = true;
        SearchText = sp.SearchString;
        _suppressSearchTextSync = false;
        RefreshEntries();
    }

    /// <summary>
    /// When no search is active, returns new parameters that hold only the current text; all other
    /// options keep their defaults.
    /// </summary>
    public SearchParameters CurrentSearchParameters => _search ?? new SearchParameters { SearchString = SearchText };

    /// <summary>
    /// Text wrapped in `//` on both sides, with at least one character between, is treated as a
    /// regular expression. For example, `//ab+//` has length 7, and `Substring(2, 3)` gives `ab+`.
    /// An invalid pattern such as `//(//` falls back to a literal search for the whole text. Every
    /// searchable field is switched on in both cases.
    /// </summary>
    public static SearchParameters QuickFindParameters(string text)
    {
        var sp = new SearchParameters();

        string? regex = null;
        if (text.Length > 4 &&
            text.StartsWith("//", StringComparison.Ordinal) &&
            text.EndsWith("//", StringComparison.Ordinal))
        {
            regex = text.Substring(2, text.Length - 4);
        }

        if (regex != null && IsValidRegex(regex))
        {
            sp.SearchString = regex;
            sp.RegularExpression = true;
        }
        else
        {
            sp.SearchString = text;
        }

        sp.SearchInTitles = true;
        sp.SearchInUserNames = true;
        sp.SearchInUrls = true;
        sp.SearchInNotes = true;
        sp.SearchInOther = true;
        sp.SearchInUuids = true;
        sp.SearchInGroupPaths = true;
        sp.SearchInGroupNames = true;
        sp.SearchInTags = true;
        return sp;
    }

    /// <summary>
    /// Builds a `Regex` only to test the pattern. Parse errors are raised as `ArgumentException`
    /// (or a subclass), and this method turns them into false.
    /// </summary>
    private static bool IsValidRegex(string pattern)
    {
        try
        {
            _ = new Regex(pattern);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the editor built in `OnSelectedEntryChanged`, this one receives null as its last
    /// argument instead of the database.
    /// </summary>
    public EntryEditorViewModel CreateEditorFor(PwEntry entry) =>
        new(entry, OnEntrySaved, GroupChoicesFor(), OnEntryMovedTo, FieldSchema(), null);

    /// <summary>
    /// Called by the editor after it moves an entry. It selects the destination group's node, or
    /// `Root` if the node is not found, and the selection change refills `Entries`.
    /// </summary>
    private void OnEntryMovedTo(PwGroup group)
    {
        SelectedGroup = FindNode(Root, group) ?? Root;
    }

    /// <summary>
    /// The selected row is captured before the refresh because `RefreshEntries` creates new row
    /// objects. The matching new row is then found by UUID; assigning it builds a new editor
    /// through `OnSelectedEntryChanged`.
    /// </summary>
    private void OnEntrySaved()
    {
        IsDirty = true;

        EntryRowViewModel? selected = SelectedEntry;
        RefreshEntries();

        if (selected != null)
        {
            SelectedEntry = Entries.FirstOrDefault(e => e.Entry.Uuid.Equals(selected.Entry.Uuid));
        }
    }

    /// <summary>
    /// With no search active, shows only the entries placed directly in the selected group, not
    /// those in its subgroups. With a search active, it searches from the root group across the
    /// whole database.
    /// </summary>
    private void RefreshEntries()
    {
        IEnumerable<PwEntry> results;
        if (_search == null)
        {
            results = SelectedGroup?.Group.Entries ?? Enumerable.Empty<PwEntry>();
        }
        else
        {
            results = Search(_search);
        }

        Entries.ReplaceAll(results.Select(pe => new EntryRowViewModel(pe)));
    }

    /// <summary>
    /// KeePassLib's `SearchEntries` appends the matches to the list passed in, which is then
    /// returned.
    /// </summary>
    private IEnumerable<PwEntry> Search(SearchParameters sp)
    {
        var list = new PwObjectList<PwEntry>();
        _session.Database.RootGroup.SearchEntries(sp, list);
        return list;
    }

    [RelayCommand]
    private void AddGroup() => AddGroupIn(null, "Neue Gruppe");

    /// <summary>
    /// The parent is chosen in this order: the explicit group, then the selected group, then the
    /// database root. The tree is rebuilt with the new group expanded into view before the new
    /// group's node is selected.
    /// </summary>
    public PwGroup AddGroupIn(PwGroup? parentGroup, string name)
    {
        PwGroup parent = parentGroup
            ?? SelectedGroup?.Group
            ?? _session.Database.RootGroup;

        var group = new PwGroup(true, true, name, PwIcon.Folder);
        parent.AddGroup(group, true);

        RebuildRoot(group);
        SelectedGroup = FindNode(Root, group) ?? Root;
        IsDirty = true;
        return group;
    }

    /// <summary>
    /// The root group cannot be duplicated. `CreateNewItemUuids` gives new UUIDs to the copied
    /// contents, and the copy itself then gets a fresh UUID, so nothing shares an identity with the
    /// source. The copy is added next to the source, under the same parent.
    /// </summary>
    [RelayCommand]
    private void DuplicateGroup()
    {
        PwGroup? source = SelectedGroup?.Group;
        if (source == null || source == _session.Database.RootGroup)
        {
            return;
        }

        PwGroup parent = source.ParentGroup ?? _session.Database.RootGroup;
        PwGroup copy = source.CloneDeep();
        copy.CreateNewItemUuids(true, true, true);
        copy.Uuid = new PwUuid(true);
        copy.Name = source.Name + " - Kopie";
        copy.Touch(true, false);

        parent.AddGroup(copy, true, true);

        RebuildRoot(copy);
        SelectedGroup = FindNode(Root, copy) ?? Root;
        IsDirty = true;
    }

    /// <summary>
    /// Always deletes permanently, bypassing the recycle bin.
    /// </summary>
    public void DiscardNewGroup() => RemoveGroup(forcePermanent: true);

    [RelayCommand]
    private void DeleteGroup() => RemoveGroup(forcePermanent: false);

    /// <summary>
    /// The root group is never removed. When the recycle bin applies, the group is moved into it
    /// and its former parent is stored in `PreviousParentGroup` for a later restore. If
    /// `CanMoveGroup` refuses that move, execution falls through to permanent deletion. Permanent
    /// deletion removes the contents with `DeleteAllObjects`, detaches the group, records its UUID
    /// as deleted with a UTC time, and selects `Root`.
    /// </summary>
    private void RemoveGroup(bool forcePermanent)
    {
        PwGroup? group = SelectedGroup?.Group;
        PwDatabase database = _session.Database;
        if (group == null || group == database.RootGroup)
        {
            return;
        }

        if (!forcePermanent &&
            !RecycleBin.DeletesPermanently(database.RecycleBinEnabled, group, database.RecycleBinUuid))
        {
            PwGroup bin = EnsureRecycleBin();
            if (CanMoveGroup(group, bin))
            {
                PwGroup? previousParent = group.ParentGroup;
                previousParent?.Groups.Remove(group);
                group.PreviousParentGroup = previousParent?.Uuid ?? PwUuid.Zero;
                bin.AddGroup(group, true, true);

                RebuildRoot(previousParent);
                SelectedGroup = FindNode(Root, previousParent ?? database.RootGroup) ?? Root;
                IsDirty = true;
                return;
            }
        }

        group.DeleteAllObjects(database);
        group.ParentGroup?.Groups.Remove(group);
        database.DeletedObjects.Add(new PwDeletedObject(group.Uuid, DateTime.UtcNow));

        RebuildRoot();
        SelectedGroup = Root;
        IsDirty = true;
    }

    /// <summary>
    /// The group is chosen in this order: the target, then the selected group, then the root. The
    /// chosen group is remembered as the last-used group for this file. Only an explicit target
    /// that differs from the selected group switches the selection. Selecting the new row at the
    /// end opens it in the editor.
    /// </summary>
    public PwEntry AddEntryIn(PwGroup? target)
    {
        PwGroup group = target
            ?? SelectedGroup?.Group
            ?? _session.Database.RootGroup;

        var entry = new PwEntry(true, true);
        group.AddEntry(entry, true);
        LastGroupMemory.Remember(AppSettingsStore.Current.LastGroups, _session.Path, group.Uuid.ToHexString());

        if (target != null && SelectedGroup?.Group != target)
        {
            SelectedGroup = FindNode(Root, target) ?? Root;
        }

        RefreshEntries();
        SelectedEntry = Entries.FirstOrDefault(e => e.Entry.Uuid.Equals(entry.Uuid));
        IsDirty = true;
        return entry;
    }

    public IReadOnlyList<GroupChoice> GroupChoicesFor() =>
        GroupChoices.Build(_session.Database.RootGroup, AppSettingsStore.Current.HideRootGroupInPaths, _session.Database.RecycleBinUuid);

    /// <summary>
    /// Prefers the remembered last-used group, but only if it still appears among the current group
    /// choices. Otherwise it falls back to the selected group, then to the root.
    /// </summary>
    public PwGroup DefaultGroupForNewEntry()
    {
        IReadOnlyList<GroupChoice> choices = GroupChoicesFor();
        string? preferred = LastGroupMemory.For(AppSettingsStore.Current.LastGroups, _session.Path);

        return GroupChoices.FindByUuid(choices, preferred)?.Group
            ?? SelectedGroup?.Group
            ?? _session.Database.RootGroup;
    }

    /// <summary>
    /// Rejects a move into the entry's current parent and a move to any target inside the recycle
    /// bin; every other target is allowed.
    /// </summary>
    public bool CanMoveEntry(PwEntry entry, PwGroup target)
    {
        if (entry.ParentGroup == target)
        {
            return false;
        }

        return !RecycleBin.IsInside(target, _session.Database.RecycleBinUuid);
    }

    /// <summary>
    /// After the move, the destination group is selected and the moved entry is reselected by UUID,
    /// so its new row is shown in the editor.
    /// </summary>
    public bool MoveEntry(PwEntry entry, PwGroup target)
    {
        if (!CanMoveEntry(entry, target))
        {
            return false;
        }

        entry.ParentGroup?.Entries.Remove(entry);
        target.AddEntry(entry, true, true);

        SelectedGroup = FindNode(Root, target) ?? Root;
        RefreshEntries();
        SelectedEntry = Entries.FirstOrDefault(e => e.Entry.Uuid.Equals(entry.Uuid));
        IsDirty = true;
        return true;
    }

    /// <summary>
    /// The title is read with `ReadSafe`, which yields an empty string when no title is set. The
    /// new title is stored as an unprotected string. The copy is placed in the same group as the
    /// original, and its row is selected.
    /// </summary>
    [RelayCommand]
    private void DuplicateEntry()
    {
        if (SelectedEntry == null)
        {
            return;
        }

        PwEntry entry = SelectedEntry.Entry;
        PwGroup parent = entry.ParentGroup ?? _session.Database.RootGroup;

        PwEntry copy = entry.CloneDeep();
        copy.SetUuid(new PwUuid(true), true);

        string title = copy.Strings.ReadSafe(PwDefs.TitleField);
        copy.Strings.Set(PwDefs.TitleField, new ProtectedString(false, title + " - Kopie"));

        copy.Touch(true, false);
        parent.AddEntry(copy, true);

        RefreshEntries();
        SelectedEntry = Entries.FirstOrDefault(e => e.Entry.Uuid.Equals(copy.Uuid));
        IsDirty = true;
    }

    /// <summary>
    /// Makes the given group the database's recycle bin and stamps the change time in UTC.
    /// </summary>
    private void RecordRecycleBin(PwGroup bin)
    {
        _session.Database.RecycleBinUuid = bin.Uuid;
        _session.Database.RecycleBinChanged = DateTime.UtcNow;
    }

    /// <summary>
    /// Finds or creates the recycle bin in three steps. First it looks for the configured UUID.
    /// Next it looks for a group found by name, which it adopts, recording its UUID and rebuilding
    /// the tree so the nodes are built with the new recycle-bin UUID. Last, it creates a new group
    /// under the root with auto-type and searching disabled.
    /// </summary>
    private PwGroup EnsureRecycleBin()
    {
        PwDatabase database = _session.Database;

        PwGroup? bin = database.RootGroup.FindGroup(database.RecycleBinUuid, true);
        if (bin != null)
        {
            return bin;
        }

        bin = RecycleBin.FindByName(database.RootGroup);
        if (bin != null)
        {
            RecordRecycleBin(bin);

            PwGroup? selected = SelectedGroup?.Group;
            RebuildRoot(selected);
            SelectedGroup = (selected == null ? null : FindNode(Root, selected)) ?? Root;
            return bin;
        }

        bin = new PwGroup(true, true, RecycleBin.DefaultName, PwIcon.TrashBin)
        {
            EnableAutoType = false,
            EnableSearching = false
        };

        database.RootGroup.AddGroup(bin, true);
        RecordRecycleBin(bin);
        // The new node is appended directly to the tree without a `RebuildRoot`, so it sits at the
        // end until the next rebuild sorts the groups.
        Root.Children.Add(new GroupNodeViewModel(bin, database.RecycleBinUuid));
        return bin;
    }

    /// <summary>
    /// Uses the same lookup as `EnsureRecycleBin`, but never creates a bin or records one; it
    /// returns null when neither lookup finds a group.
    /// </summary>
    private PwGroup? FindRecycleBin()
    {
        PwDatabase database = _session.Database;
        return database.RootGroup.FindGroup(database.RecycleBinUuid, true)
            ?? RecycleBin.FindByName(database.RootGroup);
    }

    /// <summary>
    /// True for a group anywhere below the recycle bin whose parent is the bin or lies inside it;
    /// it is false for the bin itself.
    /// </summary>
    public bool CanRestoreSelectedGroup
    {
        get
        {
            PwGroup? group = SelectedGroup?.Group;
            PwUuid recycleBin = _session.Database.RecycleBinUuid;

            return group != null
                && !RecycleBin.Is(group, recycleBin)
                && RecycleBin.IsInside(group.ParentGroup, recycleBin);
        }
    }

    /// <summary>
    /// Restores the group to its recorded previous parent if that group still exists. The root is
    /// used instead when the parent is gone, lies inside the bin, or `CanMoveGroup` refuses the
    /// move. `PreviousParentGroup` is then reset to zero.
    /// </summary>
    public void RestoreSelectedGroup()
    {
        if (!CanRestoreSelectedGroup)
        {
            return;
        }

        PwGroup group = SelectedGroup!.Group;
        PwDatabase database = _session.Database;

        PwGroup target = database.RootGroup.FindGroup(group.PreviousParentGroup, true)
            ?? database.RootGroup;
        if (RecycleBin.IsInside(target, database.RecycleBinUuid) || !CanMoveGroup(group, target))
        {
            target = database.RootGroup;
        }

        group.ParentGroup?.Groups.Remove(group);
        group.PreviousParentGroup = PwUuid.Zero;
        target.AddGroup(group, true, true);

        RebuildRoot(group);
        SelectedGroup = FindNode(Root, group) ?? Root;
        RefreshEntries();
        IsDirty = true;
    }

    public bool CanEmptyRecycleBin
    {
        get
        {
            PwGroup? bin = FindRecycleBin();
            // Uses `UCount`, so the result is true when the bin holds at least one entry or one
            // subgroup.
            return bin != null && (bin.Entries.UCount > 0 || bin.Groups.UCount > 0);
        }
    }

    /// <summary>
    /// Removes everything the bin contains through `DeleteAllObjects`; the bin group itself stays
    /// and is selected afterwards.
    /// </summary>
    public void EmptyRecycleBin()
    {
        PwGroup? bin = FindRecycleBin();
        if (bin == null)
        {
            return;
        }

        bin.DeleteAllObjects(_session.Database);
        RebuildRoot(bin);
        SelectedGroup = FindNode(Root, bin) ?? Root;
        RefreshEntries();
        IsDirty = true;
    }

    /// <summary>
    /// Checks the selected group when `forGroup` is true, otherwise the parent of the selected
    /// entry. The location may be null when nothing is selected.
    /// </summary>
    public bool SelectedDeletionIsPermanent(bool forGroup)
    {
        PwDatabase database = _session.Database;
        PwGroup? location = forGroup ? SelectedGroup?.Group : SelectedEntry?.Entry.ParentGroup;

        return RecycleBin.DeletesPermanently(database.RecycleBinEnabled, location, database.RecycleBinUuid);
    }

    public bool CanRestoreSelectedEntry =>
        SelectedEntry != null && RecycleBin.IsInside(SelectedEntry.Entry.ParentGroup, _session.Database.RecycleBinUuid);

    /// <summary>
    /// Restores the entry to its previous parent if that group exists and lies outside the bin;
    /// otherwise it goes to the root. Unlike group restore, no move check is needed. Selection and
    /// editor are cleared afterwards.
    /// </summary>
    public void RestoreSelectedEntry()
    {
        if (SelectedEntry == null)
        {
            return;
        }

        PwEntry entry = SelectedEntry.Entry;
        PwDatabase database = _session.Database;
        if (!RecycleBin.IsInside(entry.ParentGroup, database.RecycleBinUuid))
        {
            return;
        }

        PwGroup target = database.RootGroup.FindGroup(entry.PreviousParentGroup, true)
            ?? database.RootGroup;
        if (RecycleBin.IsInside(target, database.RecycleBinUuid))
        {
            target = database.RootGroup;
        }

        entry.ParentGroup?.Entries.Remove(entry);
        entry.PreviousParentGroup = PwUuid.Zero;
        target.AddEntry(entry, true, true);

        SelectedEntry = null;
        Editor = null;
        RefreshEntries();
        IsDirty = true;
    }

    public void DiscardNewEntry() => RemoveEntry(forcePermanent: true);

    [RelayCommand]
    private void DeleteEntry() => RemoveEntry(forcePermanent: false);

    /// <summary>
    /// Permanent deletion detaches the entry and records its UUID as deleted. The recycle-bin path
    /// calls `EnsureRecycleBin` first, which may rebuild the tree, and then moves the entry,
    /// remembering its former parent. Both paths clear the selection and the editor.
    /// </summary>
    private void RemoveEntry(bool forcePermanent)
    {
        if (SelectedEntry == null)
        {
            return;
        }

        PwEntry entry = SelectedEntry.Entry;
        PwDatabase database = _session.Database;
        PwGroup? location = entry.ParentGroup;

        if (forcePermanent ||
            RecycleBin.DeletesPermanently(database.RecycleBinEnabled, location, database.RecycleBinUuid))
        {
            location?.Entries.Remove(entry);
            database.DeletedObjects.Add(new PwDeletedObject(entry.Uuid, DateTime.UtcNow));
        }
        else
        {
            PwGroup bin = EnsureRecycleBin();
            location?.Entries.Remove(entry);
            entry.PreviousParentGroup = location?.Uuid ?? PwUuid.Zero;
            bin.AddEntry(entry, true, true);
        }

        SelectedEntry = null;
        Editor = null;
        RefreshEntries();
        IsDirty = true;
    }

    /// <summary>
    /// Walks upward from the target through every ancestor. Finding the source among them would
    /// make the group its own descendant. For example, moving A into A/B/C visits C, then B, then
    /// A, and returns false.
    /// </summary>
    public bool CanMoveGroup(PwGroup source, PwGroup target)
    {
        if (source == target) return false;
        if (source == _session.Database.RootGroup) return false;
        if (source.ParentGroup == target) return false;

        for (PwGroup? ancestor = target; ancestor != null; ancestor = ancestor.ParentGroup)
        {
            if (ancestor == source) return false;
        }
        return true;
    }

    public bool TryMoveGroup(PwGroup source, PwGroup target)
    {
        if (!CanMoveGroup(source, target))
        {
            return false;
        }

        // Moves the group under its new parent, then rebuilds the tree with the moved group
        // expanded into view and selects it.
        source.ParentGroup?.Groups.Remove(source);
        target.AddGroup(source, true, true);

        RebuildRoot(source);
        SelectedGroup = FindNode(Root, source) ?? Root;
        IsDirty = true;
        return true;
    }

    /// <summary>
    /// A depth-first search comparing groups by reference. It returns null when the group has no
    /// node, for example because it was removed from the tree.
    /// </summary>
    private static GroupNodeViewModel? FindNode(GroupNodeViewModel node, PwGroup group)
    {
        if (node.Group == group)
        {
            return node;
        }

        foreach (GroupNodeViewModel child in node.Children)
        {
            GroupNodeViewModel? found = FindNode(child, group);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// The tree is rebuilt, not patched, because a renamed group can change the sort order.
    /// </summary>
    public void OnGroupEdited(PwGroup group)
    {
        RebuildRoot(group);
        SelectedGroup = FindNode(Root, group) ?? Root;
        IsDirty = true;
    }

    public void RevokeBiometricsAfterNextSave() => _revokeBiometricsOnSave = true;

    /// <summary>
    /// Does nothing unless a revoke is pending. The flag is cleared before revoking, and no revoke
    /// happens when the session has no path.
    /// </summary>
    public void AfterSessionSaved()
    {
        if (!_revokeBiometricsOnSave)
        {
            return;
        }

        _revokeBiometricsOnSave = false;
        if (!string.IsNullOrEmpty(_session.Path))
        {
            BiometricUnlockCommands.Revoke(_session.Path!);
        }
    }

    /// <summary>
    /// If `_session.ChangeMasterKey` throws, the dirty flag and the success message are skipped.
    /// </summary>
    public void ChangeMasterKey(string password, string? keyFilePath)
    {
        _session.ChangeMasterKey(password, keyFilePath);
        IsDirty = true;
        StatusMessage.Instance.ShowSuccess(Strings.Get("StatusHauptkennwortGeaendert"));
    }

    /// <summary>
    /// Read from the database on each call, so it reflects the latest `ApplyFieldSchema`.
    /// </summary>
    public IReadOnlyList<FieldDefinition> FieldSchema() => DatabaseFieldSchema.Read(_session.Database);

    public IReadOnlyList<string> CustomFieldNames() => FieldSchema().Select(f => f.Name).ToList();

    /// <summary>
    /// The editor for the selected entry is rebuilt so it picks up the new schema.
    /// </summary>
    public void ApplyFieldSchema(IReadOnlyList<FieldDefinition> schema)
    {
        DatabaseFieldSchema.Write(_session.Database, schema);
        IsDirty = true;

        if (SelectedEntry != null)
        {
            Editor = CreateEditorFor(SelectedEntry.Entry);
        }
    }

    /// <summary>
    /// The database is marked dirty only when at least one entry changed, but the list is always
    /// refreshed. The returned count is whatever `DatabaseFieldSchema` reports.
    /// </summary>
    public int RenameFieldEverywhere(string oldName, string newName)
    {
        int count = DatabaseFieldSchema.Rename(_session.Database, oldName, newName);
        if (count > 0) IsDirty = true;
        RefreshEntries();
        return count;
    }

    /// <summary>
    /// Follows the same pattern as `RenameFieldEverywhere`: dirty only on a non-zero count, and the
    /// list is always refreshed.
    /// </summary>
    public int RemoveFieldEverywhere(string name)
    {
        int count = DatabaseFieldSchema.RemoveEverywhere(_session.Database, name);
        if (count > 0) IsDirty = true;
        RefreshEntries();
        return count;
    }

    /// <summary>
    /// Follows the same pattern as the rename and remove methods above.
    /// </summary>
    public int SetFieldProtectionEverywhere(string name, bool isProtected)
    {
        int count = DatabaseFieldSchema.SetProtection(_session.Database, name, isProtected);
        if (count > 0) IsDirty = true;
        RefreshEntries();
        return count;
    }

    public int CountEntriesUsing(string name) => DatabaseFieldSchema.CountUsing(_session.Database, name);

    public IReadOnlyList<string> UnlistedFieldNames() => DatabaseFieldSchema.Unlisted(_session.Database, FieldSchema());

    public bool IsRootGroup(PwGroup group) => group == _session.Database.RootGroup;

    public DatabaseSettingsViewModel CreateDatabaseSettings() => new(_session.Database);

    public void MarkDirty() => IsDirty = true;

    public event Action? SearchFocusRequested;

    public void RequestSearchFocus() => SearchFocusRequested?.Invoke();

    /// <summary>
    /// Runs before every tree build, so nodes are created in the order `GroupOrder.Sort` leaves the
    /// groups in.
    /// </summary>
    private void SortGroups()
    {
        GroupOrder.Sort(_session.Database.RootGroup, _session.Database.RecycleBinUuid);
    }

    /// <summary>
    /// Saves the UUIDs of expanded nodes, builds a new tree, and reapplies that expansion. It also
    /// expands the paths to the previous selection and to `reveal`. It does not reassign
    /// `SelectedGroup`, which still points into the old tree, so every caller selects a node
    /// afterwards.
    /// </summary>
    private void RebuildRoot(PwGroup? reveal = null)
    {
        var expanded = new HashSet<PwUuid>();
        GroupNodeViewModel.CollectExpanded(Root, expanded);

        PwGroup? previousSelection = SelectedGroup?.Group;

        SortGroups();
        Root = new GroupNodeViewModel(_session.Database.RootGroup, _session.Database.RecycleBinUuid);
        OnPropertyChanged(nameof(Root));
        OnPropertyChanged(nameof(RootNodes));

        GroupNodeViewModel.RestoreExpanded(Root, expanded);
        Root.IsExpanded = true;

        if (previousSelection != null)
        {
            GroupNodeViewModel.ExpandTo(Root, previousSelection);
        }

        if (reveal != null)
        {
            GroupNodeViewModel.ExpandTo(Root, reveal);
        }
    }

    /// <summary>
    /// The old path is captured before saving, because the per-path settings are moved from it to
    /// the new path afterwards: sync link, biometric unlock, key file, and the recent-database
    /// entry. If `_session.SaveAs` throws, none of these updates run.
    /// </summary>
    public void SaveAs(string path)
    {
        string oldPath = _session.Path ?? string.Empty;
        _session.SaveAs(path);

        if (_revokeBiometricsOnSave)
        {
            _revokeBiometricsOnSave = false;
            BiometricUnlockCommands.Revoke(oldPath);
        }

        SyncLinkMemory.Move(AppSettingsStore.Current.SyncLinks, oldPath, path);
        BiometricUnlockCommands.Move(oldPath, path);
        RecentDatabases.Forget(AppSettingsStore.Current.RecentDatabases, oldPath);
        RecentDatabases.Remember(AppSettingsStore.Current.RecentDatabases, path);
        KeyFileMemory.Move(AppSettingsStore.Current.KeyFiles, oldPath, path);
        AppSettingsStore.Current.LastDatabasePath = path;
        AppSettingsStore.Save();

        IsDirty = false;
        OnPropertyChanged(nameof(DatabaseName));
        OnPropertyChanged(nameof(DatabasePath));
        StatusMessage.Instance.ShowSuccess(Strings.Format("StatusGespeichertUnter", DatabaseName));
    }

    /// <summary>
    /// Afterwards the whole tree is rebuilt, `Root` is selected and the list is refilled.
    /// </summary>
    public void MergeFrom(string path, string masterPassword, string? keyFilePath = null)
    {
        _session.Merge(path, masterPassword, keyFilePath);

        RebuildRoot();
        SelectedGroup = Root;
        RefreshEntries();
        IsDirty = true;
    }

    public DatabaseSession Session => _session;

    /// <summary>
    /// `keepDirty` lets a caller keep the unsaved-changes flag after the view is rebuilt.
    /// </summary>
    public void ReloadAfterSync(bool keepDirty = false)
    {
        ReloadView();

        if (!keepDirty)
        {
            IsDirty = false;
        }

        HasUnsyncedChanges = false;
    }

    /// <summary>
    /// A thrown exception is reported every time. A failed merge without an exception reports
    /// `ExternalChangeError` only when it differs from the last reported reason, so repeated checks
    /// do not repeat the same message.
    /// </summary>
    public bool TakeExternalChanges()
    {
        bool merged;
        try
        {
            merged = _session.MergeExternalChanges(false);
        }
        catch (Exception ex)
        {
            StatusMessage.Instance.ShowError(Strings.Format("ExternGeaendertNichtLesbar", ex.Message));
            return false;
        }

        if (!merged)
        {
            string? reason = _session.ExternalChangeError;
            if (reason != null && reason != _reportedExternalError)
            {
                _reportedExternalError = reason;
                StatusMessage.Instance.ShowError(reason);
            }

            return false;
        }

        _reportedExternalError = null;

        ReloadView();
        StatusMessage.Instance.ShowSuccess(Strings.Format("ExternGeaendertUebernommen", DatabaseName));
        return true;
    }

    /// <summary>
    /// Remembers the group by reference and the entry by UUID, because the rows are recreated.
    /// `_restoringSelection` stops the group reselection from ending an active search, and the
    /// `finally` block resets it even if a change hook throws. If the old group is gone, `Root` is
    /// selected.
    /// </summary>
    private void ReloadView()
    {
        PwGroup? previousGroup = SelectedGroup?.Group;
        PwUuid? previousEntry = SelectedEntry?.Entry.Uuid;

        RebuildRoot(previousGroup);

        _restoringSelection = true;
        try
        {
            SelectedGroup = (previousGroup == null ? null : FindNode(Root, previousGroup)) ?? Root;
        }
        finally
        {
            _restoringSelection = false;
        }

        RefreshEntries();

        if (previousEntry != null)
        {
            foreach (EntryRowViewModel row in Entries)
            {
                if (row.Entry.Uuid.Equals(previousEntry))
                {
                    SelectedEntry = row;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// After a sync, pending changes remain only if there are still unsaved edits.
    /// </summary>
    public void MarkSynced()
    {
        HasUnsyncedChanges = IsDirty;
    }

    /// <summary>
    /// The badge is hidden for linked files, where the sync indicators take its place.
    /// </summary>
    public bool ShowDirtyBadge => IsDirty && !IsSyncLinked;

    /// <summary>
    /// Reads an app setting that raises no notification, so `RefreshDisplaySettings` re-raises this
    /// property by hand.
    /// </summary>
    public bool ShowSaveButton => !IsSyncLinked || !AppSettingsStore.Current.SyncAfterSave;

    public bool ShowSyncActions => IsSyncLinked;

    public string SaveLabel => IsSyncLinked && AppSettingsStore.Current.SyncAfterSave
        ? Strings.Get("SpeichernUndAbgleichen")
        : Strings.Get("Speichern");

    /// <summary>
    /// For a linked file exactly one of these three flags is true. Without a link, all three are
    /// false.
    /// </summary>
    public bool ShowSyncRunning => IsSyncLinked && IsSyncing;

    public bool ShowSyncPending => IsSyncLinked && !IsSyncing && HasUnsyncedChanges;

    public bool ShowSyncOk => IsSyncLinked && !IsSyncing && !HasUnsyncedChanges;

    /// <summary>
    /// Re-raises the display-dependent properties of every row and of the editor after the app
    /// settings change.
    /// </summary>
    public void RefreshDisplaySettings()
    {
        foreach (EntryRowViewModel row in Entries)
        {
            row.RaisePasswordVisibilityChanged();
            row.RaiseGroupPathChanged();
        }

        Editor?.RaisePasswordVisibilityChanged();
        Editor?.RaiseGroupPathChanged();
        OnPropertyChanged(nameof(ShowSaveButton));
        OnPropertyChanged(nameof(SaveLabel));
    }

    [RelayCommand]
    private void Save() => TrySave();

    /// <summary>
    /// On an exception, the error is shown, false is returned and `IsDirty` stays set. A true
    /// result from `_session.Save` rebuilds the view and selects a different status message.
    /// `raiseSaved` lets a caller save without firing `Saved`.
    /// </summary>
    public bool TrySave(bool raiseSaved = true)
    {
        bool externalChange;
        try
        {
            externalChange = _session.Save();
        }
        catch (Exception ex)
        {
            StatusMessage.Instance.ShowError(Strings.Format("StatusSpeichernFehlgeschlagen", ex.Message));
            return false;
        }

        AfterSessionSaved();
        IsDirty = false;
        if (externalChange)
        {
            _reportedExternalError = null;
            ReloadView();
        }

        StatusMessage.Instance.ShowSuccess(Strings.Format(
            externalChange ? "StatusGespeichertMitExtern" : "StatusGespeichert", DatabaseName));

        // A save of a linked file marks the sync state as pending.
        if (IsSyncLinked)
        {
            HasUnsyncedChanges = true;
        }

        if (raiseSaved)
        {
            Saved?.Invoke();
        }

        return true;
    }

    public event Action? Saved;

    [RelayCommand]
    private void Lock() => _onLock();

    /// <summary>
    /// The generated hook runs only when a different node is assigned. Any group change ends an
    /// active search unless `ReloadView` is restoring the selection.
    /// </summary>
    partial void OnSelectedGroupChanged(GroupNodeViewModel value)
    {
        if (!_restoringSelection && IsSearchActive)
        {
            ClearSearch();
        }

        RefreshEntries();
    }

    /// <summary>
    /// Every selection change gets a new editor. The selected entry's UUID is remembered for this
    /// file path, which is what `RestoreLastEntry` reads when the view model is next created.
    /// </summary>
    partial void OnSelectedEntryChanged(EntryRowViewModel? value)
    {
        Editor = value == null
            ? null
            : new EntryEditorViewModel(value.Entry, OnEntrySaved, GroupChoicesFor(), OnEntryMovedTo, FieldSchema(), _session.Database);

        if (value != null)
        {
            LastEntryMemory.Remember(AppSettingsStore.Current.LastEntries, _session.Path, value.Entry.Uuid.ToHexString());
        }
    }

    /// <summary>
    /// Empty or whitespace text ends the search and shows the group's entries again. Any other text
    /// replaces an advanced search with quick find.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        if (_suppressSearchTextSync)
        {
            return;
        }

        _search = string.IsNullOrWhiteSpace(value) ? null : QuickFindParameters(value);
        IsAdvancedSearch = false;
        IsSearchActive = _search != null;
        RefreshEntries();
    }
}
