using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.Secrets;
using VelmeVan.Sync;
using VelmeVan.Sync.Nextcloud;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// Where a synced copy of the database should live in a Nextcloud: the server, signed in through
/// Login Flow v2 (the browser is opened through the callback the window passes), a folder browsed
/// over WebDAV, the file name there, plus where it is mirrored on this device.
/// </summary>
public sealed partial class NextcloudTargetViewModel : ObservableObject
{
    private readonly Func<Uri, Task> _openBrowser;
    private NextcloudCredentials? _credentials;
    private WebDavClient? _dav;

    [ObservableProperty] private string _serverUrl = string.Empty;
    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Name of the database as it will appear in Nextcloud. Defaults to the suggested name.</summary>
    [ObservableProperty] private string _fileName = string.Empty;

    /// <summary>Local mirror path.</summary>
    [ObservableProperty] private string _localPath = string.Empty;

    public NextcloudTargetViewModel(string suggestedFileName, string localPath, Func<Uri, Task> openBrowser)
    {
        _openBrowser = openBrowser ?? throw new ArgumentNullException(nameof(openBrowser));
        _fileName = suggestedFileName;
        _localPath = localPath;
    }

    /// <summary>
    /// Opens the dialog with the server used last; an app password still stored for it signs in
    /// without the browser.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var settings = AppSettingsStore.Current;
        if (string.IsNullOrWhiteSpace(ServerUrl))
            ServerUrl = settings.NextcloudServer;
        if (!Uri.TryCreate(settings.NextcloudServer, UriKind.Absolute, out Uri? server))
            return;

        NextcloudCredentials? stored;
        try { stored = SyncServices.Nextcloud.Load(server, settings.NextcloudLoginName); }
        catch (SecretStoreException) { stored = null; }
        if (stored is not null)
            await RunAsync(() => ConnectAsync(stored, cancellationToken)).ConfigureAwait(true);
    }

    /// <summary>
    /// Login Flow v2: the server's login page opens in the browser, and this waits (polling) until
    /// access is granted there; the app password is then kept in the secret store.
    /// </summary>
    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        await RunAsync(async () =>
        {
            Uri server = NextcloudServer.Normalise(ServerUrl);
            var flow = new NextcloudLoginFlow(SyncServices.Http);
            NextcloudLoginFlow.Started started = await flow.StartAsync(server, cancellationToken).ConfigureAwait(true);
            await _openBrowser(started.LoginUrl).ConfigureAwait(true);
            StatusText = Strings.Get("NextcloudImBrowserBestaetigen");

            NextcloudCredentials credentials = await flow.WaitAsync(started, cancellationToken).ConfigureAwait(true);
            SyncServices.Nextcloud.Save(credentials);
            var settings = AppSettingsStore.Current;
            settings.NextcloudServer = credentials.Server.AbsoluteUri.TrimEnd('/');
            settings.NextcloudLoginName = credentials.LoginName;
            AppSettingsStore.Save();

            await ConnectAsync(credentials, cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>Forgets the app password on this device; the server keeps it until revoked there.</summary>
    public void SignOut()
    {
        if (_credentials is { } credentials)
        {
            try { SyncServices.Nextcloud.Forget(credentials.Server, credentials.LoginName); }
            catch (SecretStoreException ex) { ErrorMessage = ex.Message; }
        }

        _credentials = null;
        _dav = null;
        _trail.Clear();
        Items.Clear();
        IsSignedIn = false;
        StatusText = Strings.Get("NextcloudAbgemeldetHinweis");
        OnPropertyChanged(nameof(CurrentPath));
    }

    /// <summary>The account is checked (the user id is asked for) before the browser shows its root.</summary>
    private async Task ConnectAsync(NextcloudCredentials credentials, CancellationToken cancellationToken)
    {
        var dav = new WebDavClient(SyncServices.Http, credentials);
        await dav.GetUserIdAsync(cancellationToken).ConfigureAwait(true);

        _credentials = credentials;
        _dav = dav;
        ServerUrl = credentials.Server.AbsoluteUri.TrimEnd('/');
        StatusText = credentials.Describe();
        IsSignedIn = true;
        _trail.Clear();
        await LoadChildrenAsync(cancellationToken).ConfigureAwait(true);
    }

    public async Task EnterAsync(SyncBrowserItem item, CancellationToken cancellationToken = default)
    {
        if (_dav is null)
            return;

        if (!item.IsFolder && !item.IsParentLink)
        {
            // Does not change the folder; Build then targets the current folder with this name.
            FileName = item.Name;
            return;
        }

        await RunAsync(async () =>
        {
            if (item.IsParentLink)
                _trail.RemoveAt(_trail.Count - 1);
            else
                _trail.Add((item.ItemId ?? item.Name, item.Name));
            await LoadChildrenAsync(cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    private async Task LoadChildrenAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<DavItem> items = await _dav!.ListAsync(CurrentFolder, cancellationToken).ConfigureAwait(true);

        Items.Clear();
        if (_trail.Count > 0)
            Items.Add(new SyncBrowserItem { Name = "…", IsParentLink = true });

        // Folders first, then .kdbx files; inside each group alphabetically.
        var folders = new List<SyncBrowserItem>();
        var files = new List<SyncBrowserItem>();
        foreach (DavItem item in items)
        {
            if (item.IsFolder)
                folders.Add(new SyncBrowserItem { Name = item.Name, ItemId = item.RelativePath, IsFolder = true });
            else if (item.Name.EndsWith(".kdbx", StringComparison.OrdinalIgnoreCase))
                files.Add(new SyncBrowserItem { Name = item.Name, ItemId = item.RelativePath, Size = item.Size });
        }

        folders.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        files.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        foreach (SyncBrowserItem item in folders)
            Items.Add(item);
        foreach (SyncBrowserItem item in files)
            Items.Add(item);

        OnPropertyChanged(nameof(CurrentPath));
        OnPropertyChanged(nameof(CanAccept));
    }

    // --- view state

    /// <summary>Every folder entered from the root: relative path and name.</summary>
    private readonly List<(string Path, string Name)> _trail = [];

    /// <summary>Relative path of the folder shown; "" = the root of the user's files.</summary>
    private string CurrentFolder => _trail.Count > 0 ? _trail[^1].Path : string.Empty;

    public string CurrentPath => "/" + CurrentFolder;

    public ObservableCollection<SyncBrowserItem> Items { get; } = [];

    public bool CanSignIn => !IsBusy && !IsSignedIn && !string.IsNullOrWhiteSpace(ServerUrl);

    /// <summary>Shown where the app password cannot outlive this session on this device.</summary>
    public string? LocalHint => SecretStore.Current.IsPersistent ? null : Strings.Get("AufDiesemSystemKannDerZugang");

    /// <summary>
    /// Also false while busy, so Build cannot run against a folder that is still loading.
    /// </summary>
    public bool CanAccept => !IsBusy && IsSignedIn && !string.IsNullOrWhiteSpace(FileName) && !string.IsNullOrWhiteSpace(LocalPath);

    /// <summary>The decision the dialog resolves: this database will live here, mirrored in that place.</summary>
    public NextcloudSetup? Build()
    {
        if (!CanAccept)
            return null;

        var name = FileName.Trim();
        // The folder comes from the list; a path typed into the name would bypass it.
        if (name.Contains('/') || name.Contains('\\'))
        {
            ErrorMessage = Strings.Get("NextcloudDateinameOhneOrdner");
            return null;
        }

        if (!name.EndsWith(".kdbx", StringComparison.OrdinalIgnoreCase))
            name += ".kdbx";

        var folder = CurrentFolder;
        return new NextcloudSetup(_credentials!, folder.Length == 0 ? name : folder + "/" + name, LocalPath.Trim());
    }

    private async Task RunAsync(Func<Task> work)
    {
        // Single-flight guard: overlapping operations are dropped, not queued.
        if (IsBusy)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await work().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = Strings.Get("NextcloudAnmeldungAbgebrochen");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // The status still says "confirm in the browser" when the login did not finish.
            if (!IsSignedIn)
                StatusText = string.Empty;
            OnPropertyChanged(nameof(CurrentPath));
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAccept));
        OnPropertyChanged(nameof(CanSignIn));
    }

    partial void OnIsSignedInChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAccept));
        OnPropertyChanged(nameof(CanSignIn));
    }

    partial void OnServerUrlChanged(string value) => OnPropertyChanged(nameof(CanSignIn));

    partial void OnFileNameChanged(string value) => OnPropertyChanged(nameof(CanAccept));

    partial void OnLocalPathChanged(string value) => OnPropertyChanged(nameof(CanAccept));
}
