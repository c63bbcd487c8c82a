using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using VelmeVan.App.Localisation;
using VelmeVan.Sync;
using VelmeVan.Sync.OneDrive;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// Where a synced copy of the database should live: a folder of the user's normal OneDrive or a
/// SharePoint document library (incl. Teams), plus where it is mirrored on this device.
///
/// <see cref="OneDriveTarget"/> carries the drive and item ids, so the sync engine only ever sees
/// opaque identifiers.
/// </summary>
public sealed partial class SyncTargetViewModel : ObservableObject
{
    private readonly GraphClient _graph;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _accountName = string.Empty;

    /// <summary>Name of the database as it will appear online. Defaults to the suggested name.</summary>
    [ObservableProperty] private string _fileName = string.Empty;

    /// <summary>Pasted share address; resolved by <see cref="OpenShareAsync"/>.</summary>
    [ObservableProperty] private string _shareUrl = string.Empty;

    [ObservableProperty] private string _driveName = string.Empty;

    /// <summary>Local mirror path.</summary>
    [ObservableProperty] private string _localPath = string.Empty;

    [ObservableProperty] private SyncStorageOption _selectedStorage;

    /// <summary>Write-back guard: setting the storage by code must not trigger a second load.</summary>
    private bool _switchingStorage;

    public SyncTargetViewModel(GraphClient graph, string suggestedFileName, string localPath)
    {
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _fileName = suggestedFileName;
        _localPath = localPath;
        IsLocalPathFixed = !string.IsNullOrEmpty(localPath);
    }

    /// <summary>True when the caller already passed a local path.</summary>
    public bool IsLocalPathFixed { get; }

    /// <summary>Opens the dialog: who am I, where can I write, and what storages are there.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await RunAsync(async () =>
        {
            GraphUser? me = await _graph.GetMeAsync(cancellationToken).ConfigureAwait(true);
            // Prefers "DisplayName (principal)"; without a display name it falls back to the
            // principal name, then mail, then a fixed label, so AccountName is never null.
            AccountName = me?.DisplayName is { Length: > 0 }
                ? me.DisplayName + " (" + (me.UserPrincipalName ?? me.Mail) + ")"
                : me?.UserPrincipalName ?? me?.Mail ?? "angemeldet";

            Drive? own = await _graph.GetMyDriveAsync(cancellationToken).ConfigureAwait(true);
            if (own?.Id is null)
            {
                throw new SyncException("Es wurde kein OneDrive gefunden.");
            }

            // Cleared only after the own drive is found, so a failed start leaves earlier storages
            // in place.
            Storages.Clear();
            SyncStorageOption ownDrive = new()
            {
                Name = "OneDrive – " + (string.IsNullOrWhiteSpace(own.Name) ? "Dateien" : own.Name),
                DriveId = own.Id,
            };
            Storages.Add(ownDrive);

            // Teams are added with only a GroupId; their drive id is looked up lazily in
            // SwitchCoreAsync on first selection.
            foreach (Team team in await _graph.ListJoinedTeamsAsync(cancellationToken).ConfigureAwait(true))
            {
                Storages.Add(new SyncStorageOption
                {
                    Name = team.DisplayName ?? "Team",
                    GroupId = team.Id,
                });
            }

            await SwitchCoreAsync(ownDrive, cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>Switches the browser to the start of the given storage.</summary>
    private async Task SwitchCoreAsync(SyncStorageOption storage, CancellationToken cancellationToken)
    {
        // Resolves a team's library once and stores the id on the option, so later switches to the
        // same team skip the lookup.
        if (storage.DriveId is null && storage.GroupId is not null)
        {
            Drive? groupDrive = await _graph.GetGroupDriveAsync(storage.GroupId, cancellationToken).ConfigureAwait(true);
            if (groupDrive?.Id is null)
            {
                throw new SyncException("Dieses Team hat keine Dokumentbibliothek, auf die zugegriffen werden kann.");
            }

            storage.DriveId = groupDrive.Id;
        }

        if (storage.DriveId is null)
        {
            throw new SyncException("Diese Ablage hat kein Laufwerk.");
        }

        DriveId = storage.DriveId;
        DriveName = storage.Name;
        // The trail is reset per storage; a share start folder becomes its single entry so GoUp
        // can step back to it but not above it.
        _trail.Clear();
        CurrentFolderId = storage.StartItemId;
        if (storage.StartItemId is not null)
        {
            // The start folder's real name is not known here.
            _trail.Add((storage.StartItemId, "Ordner"));
        }

        // The flag must be set before SelectedStorage changes, because the change handler would
        // otherwise start a second switch and load for the same storage.
        _switchingStorage = true;
        try
        {
            SelectedStorage = storage;
        }
        finally
        {
            _switchingStorage = false;
        }

        await LoadChildrenAsync(cancellationToken).ConfigureAwait(true);
    }

    public async Task EnterAsync(SyncBrowserItem item, CancellationToken cancellationToken = default)
    {
        if (item.IsParentLink)
        {
            await GoUpAsync(cancellationToken).ConfigureAwait(true);
            return;
        }

        if (!item.IsFolder)
        {
            // Does not change the folder; Build then targets the current folder with this name.
            FileName = item.Name; // clicking an existing file turns this into an overwrite target
            return;
        }

        await RunAsync(async () =>
        {
            _trail.Add((item.ItemId, item.Name));
            CurrentFolderId = item.ItemId;
            await LoadChildrenAsync(cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// False at the storage start: an empty trail, or only a share's start folder left.
    /// </summary>
    private bool CanGoUp => _trail.Count > (SelectedStorage?.StartItemId is null ? 0 : 1);

    public async Task GoUpAsync(CancellationToken cancellationToken = default)
    {
        if (!CanGoUp)
        {
            return;
        }

        await RunAsync(async () =>
        {
            _trail.RemoveAt(_trail.Count - 1);
            // After popping, the new last hop is the current folder; an empty trail means the
            // drive root (null).
            CurrentFolderId = _trail.Count > 0 ? _trail[^1].ItemId : null;
            await LoadChildrenAsync(cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>Resolves a pasted share address and takes over its location as the target.</summary>
    public async Task OpenShareAsync(CancellationToken cancellationToken = default)
    {
        var url = ShareUrl.Trim();
        if (url.Length == 0)
        {
            return;
        }

        // Only absolute http or https addresses reach Graph; anything else is rejected without
        // going busy.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            Error = Strings.Get("TextKeineAdresse");
            return;
        }

        await RunAsync(async () =>
        {
            DriveItem? item = await _graph.ResolveShareAsync(url, cancellationToken).ConfigureAwait(true);
            if (item is null)
            {
                throw new SyncException("Zu dieser Adresse wurde nichts gefunden.");
            }

            var drive = item.ParentReference?.DriveId;
            if (string.IsNullOrEmpty(drive))
            {
                throw new SyncException("Die Adresse verweist auf kein Laufwerk, in das geschrieben werden kann.");
            }

            // A share to a folder gives the browser a root to stand on; a share to one file
            // gives its name as the default filename.
            var root = item.IsFolder ? item.Id : item.ParentReference?.Id;
            if (!item.IsFolder && !string.IsNullOrEmpty(item.Name))
            {
                FileName = item.Name;
            }

            SyncStorageOption storage = new()
            {
                Name = (item.IsFolder ? item.Name : null) ?? Strings.Get("OrdnerAusAdresse"),
                DriveId = drive,
                StartItemId = root,
            };
            // Each resolved share adds a new option, so pasting the same address twice lists it
            // twice.
            Storages.Add(storage);
            await SwitchCoreAsync(storage, cancellationToken).ConfigureAwait(true);
            // Cleared only on success, so a failing address stays in the box for correction.
            ShareUrl = string.Empty;
        }).ConfigureAwait(true);
    }

    private async Task LoadChildrenAsync(CancellationToken cancellationToken)
    {
        // DriveId is always set by SwitchCoreAsync before any load, which is why the
        // null-forgiving operator holds here.
        var items = await _graph.ListChildrenAsync(DriveId!, CurrentFolderId, cancellationToken).ConfigureAwait(true);

        Items.Clear();
        // The parent link is shown only where GoUp has somewhere to go.
        if (CanGoUp)
        {
            Items.Add(new SyncBrowserItem { Name = "…", IsParentLink = true });
        }

        // Folders first, then files; inside each group alphabetically: like Explorer.
        var folders = new List<SyncBrowserItem>();
        var files = new List<SyncBrowserItem>();
        foreach (DriveItem item in items)
        {
            // Nameless items cannot be shown or chosen, so they are dropped; files other than
            // .kdbx are dropped too.
            if (item.Name is null)
            {
                continue;
            }

            if (item.IsFolder)
            {
                folders.Add(new SyncBrowserItem { Name = item.Name, ItemId = item.Id, IsFolder = true });
            }
            else if (item.Name.EndsWith(".kdbx", StringComparison.OrdinalIgnoreCase))
            {
                files.Add(new SyncBrowserItem { Name = item.Name, ItemId = item.Id, Size = item.Size });
            }
        }

        folders.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        files.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        foreach (SyncBrowserItem item in folders)
        {
            Items.Add(item);
        }

        foreach (SyncBrowserItem item in files)
        {
            Items.Add(item);
        }

        // Breadcrumb and CanAccept are computed, so their bindings are refreshed by hand after
        // each load.
        OnPropertyChanged(nameof(Breadcrumb));
        OnPropertyChanged(nameof(CanAccept));
    }

    // --- view state

    public string? DriveId { get; private set; }

    /// <summary>Current parent folder; null = drive root.</summary>
    public string? CurrentFolderId { get; private set; }

    /// <summary>Every hop away from where the drive starts: a share can start mid-tree.</summary>
    private readonly List<(string ItemId, string Name)> _trail = [];

    public string Breadcrumb
    {
        get
        {
            if (_trail.Count == 0)
            {
                return DriveName;
            }

            return DriveName + " / " + string.Join(" / ", _trail.ConvertAll(static step => step.Name));
        }
    }

    public ObservableCollection<SyncBrowserItem> Items { get; } = [];

    public ObservableCollection<SyncStorageOption> Storages { get; } = [];

    /// <summary>
    /// Also false while busy, so Build cannot run against a folder that is still loading.
    /// </summary>
    public bool CanAccept => !IsBusy && !string.IsNullOrWhiteSpace(FileName) && !string.IsNullOrEmpty(DriveId) && !string.IsNullOrWhiteSpace(LocalPath);

    /// <summary>The decision the dialog resolves: this database will live here, mirrored in that place.</summary>
    public SyncSetup? Build()
    {
        if (!CanAccept)
        {
            return null;
        }

        var name = FileName.Trim();
        // Adds the extension case-insensitively, e.g. "Vault" becomes "Vault.kdbx" while
        // "vault.KDBX" stays unchanged.
        if (!name.EndsWith(".kdbx", StringComparison.OrdinalIgnoreCase))
        {
            name += ".kdbx";
        }

        // "root" is the folder id used when no folder is chosen, i.e. at the drive root.
        var folder = string.IsNullOrEmpty(CurrentFolderId) ? "root" : CurrentFolderId;

        return new SyncSetup(new OneDriveTarget(DriveId!, folder, name)
        {
            DisplayPath = Breadcrumb + " / " + name,
            DriveName = DriveName,
        }, LocalPath.Trim());
    }

    private async Task RunAsync(Func<Task> work)
    {
        // Single-flight guard: overlapping operations are dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        Error = null;
        try
        {
            await work().ConfigureAwait(true);
        }
        catch (SignInRequiredException ex)
        {
            Error = ex.Message;
        }
        catch (SyncException ex)
        {
            Error = ex.Message;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported like any other failure, through Error.
            Error = "Abgebrochen.";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Raised even on failure, because the trail may have changed before the exception.
            OnPropertyChanged(nameof(Breadcrumb));
        }
    }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanAccept));

    partial void OnFileNameChanged(string value) => OnPropertyChanged(nameof(CanAccept));

    partial void OnLocalPathChanged(string value) => OnPropertyChanged(nameof(CanAccept));

    partial void OnSelectedStorageChanged(SyncStorageOption value)
    {
        // SwitchCoreAsync sets the selection itself, so no second 'go to the start'.
        if (_switchingStorage || value is null)
        {
            return;
        }

        // Not awaited; errors are still captured inside RunAsync, and a selection made while busy
        // is ignored, leaving the combo out of step with the browser.
        RunAsync(() => SwitchCoreAsync(value, CancellationToken.None));
    }
}
