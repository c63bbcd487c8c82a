/*
 * Runs the app's sync features end to end against local OneDrive and Nextcloud test servers. Each
 * test builds a World that redirects the shared AppSettings to those servers and shows a main
 * window. It then creates a vault and drives SyncCommands, polling for the dialogs they open and
 * clicking buttons by their localised text. A command waits on the user's answer, so a test starts
 * it as an unawaited task, answers its dialogs, and awaits it last. The closing facts check the
 * pure decision helpers ChangeSync, PeriodicSync and SyncLinkMemory with fixed inputs.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Security;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;
using VelmeVan.Stubs.SyncServers;
using VelmeVan.Sync;
using VelmeVan.Sync.Nextcloud;
using VelmeVan.Sync.OneDrive;

namespace VelmeVan.Tests;

/// <summary>Jobs F (sync) as the app joins them: SyncCommands, the setup windows with their view models,
/// the VaultView and MainWindow timers, the settings window's sign-in; against the local stand-ins,
/// the browser step through stubs/bin/xdg-open, the dialogs answered on the headless platform.</summary>
public sealed class SyncJobTests
{
    /// <summary>
    /// Master password of every vault created here; Key() uses it to read downloaded bytes, and
    /// EnterPassword types it into the prompt unless a wrong one is given.
    /// </summary>
    const string Pw = "geheim";

    /// <summary>One test's world: both stand-ins, the settings pointed at them (put back on Dispose), a shown main window.</summary>
    sealed class World : IDisposable
    {
        /// <summary>
        /// A OneDrive server per World, so each test starts with its own drive; Dispose stops it,
        /// and OfflineTheChangeStaysPending stops it early to cut the connection.
        /// </summary>
        public readonly OneDriveServer OneDrive = new();
        public readonly NextcloudStandIn Nextcloud = new();
        /// <summary>
        /// Owns the tabs: NewVault adds tabs to it, and the setup commands receive it so they can
        /// open a fetched database in a new tab.
        /// </summary>
        public readonly MainWindowViewModel Shell = new();
        public readonly MainWindow Window;
        /// <summary>
        /// A fresh temp directory per World; Dispose uses its path as an ordinal prefix so that
        /// only settings records for databases made here are removed.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("velmevan-sync-").FullName;
        /// <summary>
        /// The process-wide settings object is changed in place, so later tests in the process see
        /// these values until Dispose puts them back.
        /// </summary>
        readonly AppSettings _s = AppSettingsStore.Current;
        /// <summary>
        /// The ten scalar settings that the World or its tests change, captured in the same order
        /// as the deconstruction in Dispose that restores them; both lists must stay in step.
        /// </summary>
        readonly (string, string, string, string, string, string, string, bool, bool, int) _old;
        /// <summary>
        /// Copy of the recent databases list, so Dispose can put back the list as it was, whatever
        /// the test adds to it.
        /// </summary>
        readonly string[] _recent;

        public World()
        {
            // Taken before any assignment below; taking it later would restore the test values
            // instead of the user's.
            _old = (_s.MicrosoftLoginUrl, _s.MicrosoftGraphUrl, _s.MicrosoftClientId, _s.MicrosoftTenantId, _s.NextcloudServer,
                    _s.NextcloudLoginName, _s.LastDatabasePath, _s.SyncAfterSave, _s.IsPeriodicSyncEnabled, _s.PeriodicSyncMinutes);
            // The spread builds a new array; keeping only the list reference would also see every
            // later change.
            _recent = [.. _s.RecentDatabases];
            (_s.MicrosoftLoginUrl, _s.MicrosoftGraphUrl) = (OneDrive.LoginUrl, OneDrive.GraphUrl);
            // A client id of its own, so no sign-in of another test's server is found in the secret store.
            (_s.MicrosoftClientId, _s.MicrosoftTenantId) = (Guid.NewGuid().ToString(), "common");
            (_s.NextcloudServer, _s.NextcloudLoginName, _s.LastDatabasePath) = ("", "", "");
            (_s.SyncAfterSave, _s.IsPeriodicSyncEnabled) = (false, false);
            // Built after the settings point at the test servers, and shown so its dialogs have a
            // visible owner that Next can search through OwnedWindows.
            Window = new MainWindow { DataContext = Shell };
            Window.Show();
        }

        public void Dispose()
        {
            // The window closes before the settings are restored.
            Window.Close();
            (_s.MicrosoftLoginUrl, _s.MicrosoftGraphUrl, _s.MicrosoftClientId, _s.MicrosoftTenantId, _s.NextcloudServer,
             _s.NextcloudLoginName, _s.LastDatabasePath, _s.SyncAfterSave, _s.IsPeriodicSyncEnabled, _s.PeriodicSyncMinutes) = _old;
            // A new list is assigned from the saved array rather than changing the live list in
            // place.
            _s.RecentDatabases = [.. _recent];
            // Only records whose database path starts with Dir are removed; links and remembered
            // groups or entries of other tests and of the user stay.
            _s.SyncLinks.RemoveAll(l => l.DatabasePath.StartsWith(Dir, StringComparison.Ordinal));
            _s.KeyFiles.RemoveAll(k => k.DatabasePath.StartsWith(Dir, StringComparison.Ordinal));
            _s.LastGroups.RemoveAll(g => g.DatabasePath.StartsWith(Dir, StringComparison.Ordinal));
            _s.LastEntries.RemoveAll(e => e.DatabasePath.StartsWith(Dir, StringComparison.Ordinal));
            // The servers stop last; the OneDrive one may already have been disposed by the test
            // itself.
            OneDrive.Dispose();
            Nextcloud.Dispose();
        }

        /// <summary>A new database saved under <paramref name="name"/>, open in a tab.</summary>
        public VaultViewModel NewVault(string name, params string[] titles)
        {
            // Creates the database file at Dir/name with Pw and adds it as a tab; the code after
            // this relies on Shell.Vault being that new tab.
            var session = new DatabaseSession();
            session.New(Path.Combine(Dir, name), Pw);
            Shell.AddTab(session);
            // Entries go through the view model (see AddEntry), so they count as edits of the open
            // vault.
            foreach (var title in titles) AddEntry(Shell.Vault!, title);
            // Saving after the entries puts them in the file on disk before any link or sync reads
            // it.
            Shell.Vault!.SaveCommand.Execute(null);
            return Shell.Vault;
        }

        /// <summary>
        /// Returns null once the vault is unlinked, as UnlinkForgetsTheLink checks.
        /// </summary>
        public DatabaseSyncLink? Link(VaultViewModel vault) => SyncCommands.LinkFor(vault);
    }

    /// <summary>
    /// The test's cancellation token from xUnit's TestContext, passed to every delay and direct
    /// server call.
    /// </summary>
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Polls done every 20 ms and throws TimeoutException once the deadline (20 s by default) has
    /// passed. The condition is checked before the first delay, so one that already holds returns
    /// at once. Each await yields, letting the app's pending work on the same thread run between
    /// polls.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20, Ct))
            if (DateTime.UtcNow > end) throw new TimeoutException();
    }

    /// <summary>The next window of that kind the owner shows (optionally with that title).</summary>
    static async Task<T> Next<T>(Window owner, string? title = null) where T : Window
    {
        // Assigned inside the lambda below, so when Until returns it holds the window that made
        // the condition true.
        T? found = null;
        // Only visible windows match; a null title accepts any window of that type, and the first
        // match in OwnedWindows wins.
        await Until(() => (found = owner.OwnedWindows.OfType<T>().FirstOrDefault(w => w.IsVisible && (title is null || w.Title == title))) is not null);
        return found!;
    }

    /// <summary>
    /// Takes the first effectively visible button whose Content equals the text and raises
    /// ClickEvent on it directly. Content is compared as an object, so only plain string content
    /// matches; First throws if no such button is showing.
    /// </summary>
    static void Click(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && Equals(b.Content, text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Answers the app dialog with that title by the button with that text.</summary>
    static async Task Answer(Window owner, string titleKey, string buttonKey) =>
        Click(await Next<AppDialogWindow>(owner, Strings.Get(titleKey)), Strings.Get(buttonKey));

    /// <summary>
    /// Waits for the master key prompt, fills PasswordBox by name and confirms with the localised
    /// OK button.
    /// </summary>
    static async Task EnterPassword(Window owner, string password = Pw)
    {
        var prompt = await Next<MasterKeyWindow>(owner);
        // The null-forgiving operator means a renamed control fails here with a
        // NullReferenceException.
        prompt.FindControl<TextBox>("PasswordBox")!.Text = password;
        Click(prompt, Strings.Get("OK"));
    }

    /// <summary>
    /// Adds through the view model's AddEntryIn with a null group and then sets the title; the
    /// tests expect the vault to become dirty this way, unlike Entry, which builds a detached
    /// PwEntry.
    /// </summary>
    static void AddEntry(VaultViewModel vault, string title) =>
        vault.AddEntryIn(null).Strings.Set(PwDefs.TitleField, new ProtectedString(false, title));

    static PwEntry Entry(string title)
    {
        // KeePassLib's constructor flags ask for a new UUID and set the entry times.
        var entry = new PwEntry(true, true);
        entry.Strings.Set(PwDefs.TitleField, new ProtectedString(false, title));
        return entry;
    }

    /// <summary>
    /// All entries, searched recursively, with their titles sorted, so assertions compare against
    /// alphabetical arrays whatever the group order; ReadSafe gives an empty string for a missing
    /// title.
    /// </summary>
    static string[] Titles(PwDatabase db) =>
        [.. db.RootGroup.GetEntries(true).Select(e => e.Strings.ReadSafe(PwDefs.TitleField)).Order()];

    static CompositeKey Key()
    {
        // A new composite key from the UTF-8 bytes of Pw on each call, for loading or saving KDBX
        // bytes outside the app.
        var key = new CompositeKey();
        key.AddUserKey(new KcpPassword(System.Text.Encoding.UTF8.GetBytes(Pw)));
        return key;
    }

    /// <summary>The browser sign-in the app asks for before it goes to OneDrive.</summary>
    static async Task<bool> SignedIn(Window owner, Task<bool> job)
    {
        // The prompt must be answered before job is awaited, because job waits on that answer.
        await Answer(owner, "TitelBeiMicrosoftAnmelden", "Anmelden");
        return await job;
    }

    /// <summary>Links the open database through the setup dialog: the drive's root, the suggested name.</summary>
    static async Task LinkOneDrive(World w)
    {
        // Started without await, because the command waits for the dialogs answered below.
        var setup = SyncCommands.SetUpAsync(w.Window, w.Shell);
        await Answer(w.Window, "TitelBeiMicrosoftAnmelden", "Anmelden");
        var dialog = await Next<SyncTargetWindow>(w.Window);
        // Waits until the dialog accepts its target and local path before pressing the link
        // button.
        await Until(() => ((SyncTargetViewModel)dialog.DataContext!).CanAccept);
        Click(dialog, Strings.Get("Verknupfen"));
        // Awaiting last surfaces any exception from the command and makes sure the link is stored
        // before callers read it.
        await setup;
    }

    static async Task<SyncResult> OtherDeviceAdds(OneDriveTarget target, string title)
    {
        // Acts as a second device: its own provider on the same target downloads the file, adds an
        // entry, and syncs through SyncEngine.
        var provider = new OneDriveProvider(SyncServices.Graph, target, true);
        var remote = (await provider.DownloadAsync(Ct))!;
        var other = KdbxBytes.Load(remote.Content, Key());
        other.RootGroup.AddEntry(Entry(title), true);
        // Hands back the version it just downloaded, together with an empty callback; callers
        // expect SyncStatus.Uploaded because nothing writes to the file between the download and
        // this call.
        return await new SyncEngine(provider).SyncAsync(other, Key(), remote.Version, true, _ => Task.CompletedTask, Ct);
    }

    /// <summary>
    /// Rebuilds the OneDrive target from a stored link's drive, folder and file name, so the tests
    /// can query the server directly.
    /// </summary>
    static OneDriveTarget TargetOf(DatabaseSyncLink link) => new(link.DriveId, link.ParentItemId, link.FileName);

    // ----- OneDrive -----

    [AvaloniaFact]
    public async Task OneDrive_SignInAndOutFromSettings()
    {
        using var w = new World();
        var settings = new SettingsWindow();
        // Discarded rather than awaited, since a dialog's task completes only when the window
        // closes.
        _ = settings.ShowDialog(w.Window);
        var vm = (SettingsViewModel)settings.DataContext!;
        Assert.False(vm.IsSignedIn);
        // Selecting this tab makes its buttons effectively visible, which Click requires; the
        // delay gives layout time to run.
        settings.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 3;    // Synchronisierung
        await Task.Delay(50, Ct);

        // Read before each click because the same button switches between signing in and signing
        // out, so its text changes.
        Click(settings, vm.SignInButtonText);
        await Answer(settings, "TitelBeiMicrosoftAnmelden", "Anmelden");
        await Until(() => vm.IsSignedIn);
        Assert.True(SyncServices.Account.IsSignedIn);
        Assert.StartsWith("Angemeldet.", vm.SignInStateText);

        // Signing out completes without waiting: both assertions run right after the click.
        Click(settings, vm.SignInButtonText);
        Assert.False(vm.IsSignedIn);
        Assert.False(SyncServices.Account.IsSignedIn);
        settings.Close();
    }

    [AvaloniaFact]
    public async Task OneDrive_SetUpDialog_BrowsesDriveTeamAndShare_ThenLinksTheOpenDatabase()
    {
        using var w = new World();
        // The folder id returned here is compared later with the link's ParentItemId; the team
        // below adds a second storage.
        var folder = w.OneDrive.AddFolder(w.OneDrive.MyDriveId, null, "Tresore");
        w.OneDrive.AddTeam("Familie");
        var vault = w.NewVault("Haus.kdbx", "Bank");

        var setup = SyncCommands.SetUpAsync(w.Window, w.Shell);
        await Answer(w.Window, "TitelBeiMicrosoftAnmelden", "Anmelden");
        var dialog = await Next<SyncTargetWindow>(w.Window);
        var vm = (SyncTargetViewModel)dialog.DataContext!;
        // Two storages (own drive and team) and one item, the folder made above, before the
        // assertions run.
        await Until(() => vm.Storages.Count == 2 && vm.Items.Count == 1 && !vm.IsBusy);
        Assert.Equal("Test Nutzer (nutzer@example.test)", vm.AccountName);
        Assert.Equal(vault.DatabasePath, vm.LocalPath);

        await vm.EnterAsync(vm.Items[0], Ct);
        Assert.Equal("OneDrive – OneDrive / Tresore", vm.Breadcrumb);
        // Switching storage reloads the listing; the new team drive is empty and must load without
        // an error.
        vm.SelectedStorage = vm.Storages[1];
        await Until(() => !vm.IsBusy && vm.DriveName == "Familie");
        Assert.Null(vm.Error);
        Assert.Empty(vm.Items);

        // A web link to the folder in the own drive, built on the server's base URL; its listing
        // offers no parent link.
        vm.ShareUrl = $"{w.OneDrive.BaseUrl}/web/{w.OneDrive.MyDriveId}/Tresore";
        await vm.OpenShareAsync(Ct);
        Assert.Null(vm.Error);
        Assert.DoesNotContain(vm.Items, i => i.IsParentLink);
        // After going up, the view model is expected at the own drive and the folder made above.
        await vm.GoUpAsync(Ct);
        Assert.Equal((w.OneDrive.MyDriveId, folder), (vm.DriveId, vm.CurrentFolderId));
        // Given without an extension; the stored link's file name ends in .kdbx.
        vm.FileName = "Haus Familie";
        Click(dialog, Strings.Get("Verknupfen"));
        await setup;

        var link = w.Link(vault)!;
        Assert.Equal(("onedrive", w.OneDrive.MyDriveId, folder, "Haus Familie.kdbx"), (link.Provider, link.DriveId, link.ParentItemId, link.FileName));
        Assert.True(vault.IsSyncLinked);
    }

    [AvaloniaFact]
    public async Task OneDrive_LinkedDatabaseSyncs_FirstCreatingThenUploading()
    {
        using var w = new World();
        var vault = w.NewVault("Haus.kdbx", "Bank");
        await LinkOneDrive(w);

        // With no remote file yet, the first sync creates it: the status reports the created-in
        // message with the link's DisplayPath, and the link remembers the server's ETag.
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        var link = w.Link(vault)!;
        var remote = await SyncServices.Graph.GetItemAsync(TargetOf(link), Ct);
        Assert.Equal(remote!.ETag, link.LastSyncedVersion);
        Assert.Equal(Strings.Format("SyncAngelegtIn", link.DisplayPath), StatusMessage.Instance.Text);
        Assert.True(vault.ShowSyncOk);

        // An edit followed by a sync uploads; afterwards the vault is no longer dirty and the
        // remote file holds both titles.
        AddEntry(vault, "Mail");
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        Assert.Equal(Strings.Get("SyncHochgeladen"), StatusMessage.Instance.Text);
        var download = await SyncServices.Graph.DownloadAsync(TargetOf(link), Ct);
        Assert.Equal(["Bank", "Mail"], Titles(KdbxBytes.Load(download!.Value.Content, Key())));
        Assert.Equal(download.Value.ETag, link.LastSyncedVersion);
        Assert.False(vault.IsDirty);
    }

    [AvaloniaFact]
    public async Task OneDrive_SecondSyncChecksOnceThatAStaleUploadIsRefused()
    {
        using var w = new World();
        var vault = w.NewVault("Haus.kdbx", "Bank");
        await LinkOneDrive(w);
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        var link = w.Link(vault)!;
        // False after the creating sync; the second sync, with nothing changed, sets it, reports
        // up to date, and leaves the remote ETag as remembered.
        Assert.False(link.ConditionalUploadVerified);

        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        Assert.True(link.ConditionalUploadVerified);
        Assert.Equal(Strings.Get("SyncBereitsAktuell"), StatusMessage.Instance.Text);
        Assert.Equal(link.LastSyncedVersion, (await SyncServices.Graph.GetItemAsync(TargetOf(link), Ct))!.ETag);
    }

    [AvaloniaFact]
    public async Task OneDrive_OpenADatabaseThatLivesOnlyThere()
    {
        using var w = new World();
        var vault = w.NewVault("Quelle.kdbx", "Bank");
        await LinkOneDrive(w);
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        // The tab closes, so the only open copy to fetch from is the remote file.
        w.Shell.CloseTab(w.Shell.Tabs[0]);

        var local = Path.Combine(w.Dir, "Geholt", "Tresor.kdbx");
        // No sign-in prompt is answered this time; the account signed in earlier in this World is
        // still used.
        var setup = SyncCommands.SetUpAsync(w.Window, w.Shell);
        var dialog = await Next<SyncTargetWindow>(w.Window);
        var vm = (SyncTargetViewModel)dialog.DataContext!;
        await Until(() => vm.Items.Count == 1 && !vm.IsBusy);
        // Entering the file item selects its name instead of opening a folder.
        await vm.EnterAsync(vm.Items[0], Ct);
        Assert.Equal("Quelle.kdbx", vm.FileName);
        // A subfolder of Dir that does not exist yet.
        vm.LocalPath = local;
        Click(dialog, Strings.Get("Verknupfen"));
        // The file exists remotely but not locally, so linking opens the downloaded copy and asks
        // for its master password.
        await EnterPassword(w.Window);
        await setup;

        var opened = w.Shell.Vault!;
        Assert.Equal(local, opened.DatabasePath);
        Assert.Equal(["Bank"], Titles(opened.Session.Database));
        Assert.True(opened.IsSyncLinked);
        var link = w.Link(opened)!;
        Assert.Equal((await SyncServices.Graph.GetItemAsync(TargetOf(link), Ct))!.ETag, link.LastSyncedVersion);
        // The fetched file becomes the last opened database.
        Assert.Equal(local, AppSettingsStore.Current.LastDatabasePath);
    }

    [AvaloniaFact]
    public async Task OneDrive_ChangesOnBothSidesAreMerged()
    {
        using var w = new World();
        var vault = w.NewVault("Haus.kdbx", "Bank");
        await LinkOneDrive(w);
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        var link = w.Link(vault)!;

        // The other device uploads first and the local edit follows, so both sides changed since
        // the last sync; the result must hold all three titles locally and remotely with nothing
        // left unsynced.
        Assert.Equal(SyncStatus.Uploaded, (await OtherDeviceAdds(TargetOf(link), "Shop")).Status);
        AddEntry(vault, "Mail");
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));

        Assert.Equal(Strings.Get("SyncZusammengefuhrtUndHochgeladen"), StatusMessage.Instance.Text);
        Assert.Equal(["Bank", "Mail", "Shop"], Titles(vault.Session.Database));
        // The view model's entry list is refreshed too, not only the database.
        Assert.Contains(vault.Entries, e => e.Entry.Strings.ReadSafe(PwDefs.TitleField) == "Shop");
        var remote = await SyncServices.Graph.DownloadAsync(TargetOf(link), Ct);
        Assert.Equal(["Bank", "Mail", "Shop"], Titles(KdbxBytes.Load(remote!.Value.Content, Key())));
        Assert.False(vault.HasUnsyncedChanges);
    }

    // ----- Nextcloud -----

    /// <summary>The Nextcloud dialog up to the signed-in root listing.</summary>
    static async Task<(NextcloudTargetWindow, NextcloudTargetViewModel)> NextcloudDialog(World w)
    {
        // Points the dialog at the test server, signs in, and waits until signed in and idle with
        // no error message.
        var dialog = await Next<NextcloudTargetWindow>(w.Window);
        var vm = (NextcloudTargetViewModel)dialog.DataContext!;
        vm.ServerUrl = w.Nextcloud.BaseUrl;
        Click(dialog, Strings.Get("Anmelden"));
        await Until(() => vm.IsSignedIn && !vm.IsBusy);
        Assert.Null(vm.ErrorMessage);
        return (dialog, vm);
    }

    [AvaloniaFact]
    public async Task Nextcloud_SetUpDialog_LogsInBrowsesAndLinks_ThenSyncs()
    {
        using var w = new World();
        w.Nextcloud.AddFolder("Passwörter");
        var vault = w.NewVault("Haus.kdbx", "Bank");

        // The Nextcloud setup shows no Microsoft sign-in prompt.
        var setup = SyncCommands.SetUpNextcloudAsync(w.Window, w.Shell);
        var (dialog, vm) = await NextcloudDialog(w);
        // Signing in stores the server address in the settings.
        Assert.Equal(w.Nextcloud.BaseUrl, AppSettingsStore.Current.NextcloudServer);
        // The root holds only the folder made above.
        await vm.EnterAsync(Assert.Single(vm.Items), Ct);
        Assert.Equal("/Passwörter", vm.CurrentPath);
        vm.FileName = "Familie";
        Click(dialog, Strings.Get("Verknupfen"));
        await setup;

        var link = w.Link(vault)!;
        // The stored remote path has no leading slash, unlike CurrentPath, and the login name
        // comes from the server.
        Assert.Equal(("nextcloud", w.Nextcloud.BaseUrl, "velmevan", "Passwörter/Familie.kdbx"),
                     (link.Provider, link.NextcloudServer, link.NextcloudLoginName, link.RemotePath));
        // The stored app password, found by server and login name, is used to download the file
        // directly.
        var credentials = SyncServices.Nextcloud.Load(new Uri(link.NextcloudServer), link.NextcloudLoginName)!;
        var remote = await new NextcloudProvider(new WebDavClient(SyncServices.Http, credentials), link.RemotePath).DownloadAsync(Ct);
        Assert.Equal(remote!.Version, link.LastSyncedVersion);
        Assert.Equal(["Bank"], Titles(KdbxBytes.Load(remote.Content, Key())));
        Assert.True(vault.ShowSyncOk);
    }

    [AvaloniaFact]
    public async Task Nextcloud_OpenADatabaseThatLivesOnlyThere()
    {
        using var w = new World();
        w.Nextcloud.AddFolder("Passwörter");
        var setup = SyncCommands.SetUpNextcloudAsync(w.Window, w.Shell);
        var (dialog, vm) = await NextcloudDialog(w);

        // Another device puts the database there while the dialog is open.
        var db = new PwDatabase { MasterKey = Key() };
        db.RootGroup.AddEntry(Entry("Bank"), true);
        var credentials = SyncServices.Nextcloud.Load(new Uri(w.Nextcloud.BaseUrl), w.Nextcloud.User)!;
        await new NextcloudProvider(new WebDavClient(SyncServices.Http, credentials), "Passwörter/Familie.kdbx")
            .UploadAsync(KdbxBytes.Save(db), null, Ct);

        // Enters the folder, then the file item, skipping the parent link.
        await vm.EnterAsync(Assert.Single(vm.Items), Ct);
        await vm.EnterAsync(vm.Items.Single(i => !i.IsParentLink), Ct);
        var local = Path.Combine(w.Dir, "Familie.kdbx");
        vm.LocalPath = local;
        Click(dialog, Strings.Get("Verknupfen"));
        await EnterPassword(w.Window);
        await setup;

        var opened = w.Shell.Vault!;
        Assert.Equal(local, opened.DatabasePath);
        Assert.Equal(["Bank"], Titles(opened.Session.Database));
        Assert.Equal("Passwörter/Familie.kdbx", w.Link(opened)!.RemotePath);
    }

    // ----- both -----

    [AvaloniaFact]
    public async Task AnEditIsSavedAndSyncedByItself()
    {
        using var w = new World();
        // Set after the World's constructor, which turned it off; Dispose puts back the earlier
        // value.
        AppSettingsStore.Current.SyncAfterSave = true;
        var vault = w.NewVault("Haus.kdbx", "Bank");
        await LinkOneDrive(w);
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        var link = w.Link(vault)!;
        var before = link.LastSyncedVersion;

        AddEntry(vault, "Mail");
        Assert.True(vault.IsDirty);
        // Nothing calls sync here: the wait ends only when the app's own save and sync has changed
        // the remembered version and finished.
        await Until(() => link.LastSyncedVersion != before && !vault.IsSyncing);
        Assert.False(vault.IsDirty);
        var remote = await SyncServices.Graph.DownloadAsync(TargetOf(link), Ct);
        Assert.Equal(["Bank", "Mail"], Titles(KdbxBytes.Load(remote!.Value.Content, Key())));
        Assert.True(vault.ShowSyncOk);
    }

    [AvaloniaFact]
    public async Task PeriodicSyncRunsWhenDue()
    {
        using var w = new World();
        var vault = w.NewVault("Haus.kdbx", "Bank");
        await LinkOneDrive(w);
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        var link = w.Link(vault)!;
        (AppSettingsStore.Current.IsPeriodicSyncEnabled, AppSettingsStore.Current.PeriodicSyncMinutes) = (true, 5);
        link.LastSyncUtc = DateTime.UtcNow.AddMinutes(-6);
        // Gives the periodic sync a remote change to pull.
        Assert.Equal(SyncStatus.Uploaded, (await OtherDeviceAdds(TargetOf(link), "Shop")).Status);

        // The heartbeat the window's timer raises every 30 seconds.
        var heartbeat = typeof(MainWindow).GetMethod("OnSyncHeartbeat", BindingFlags.Instance | BindingFlags.NonPublic)!;
        heartbeat.Invoke(w.Window, [null, EventArgs.Empty]);
        // Waits until the last sync time falls within the past minute and no sync is running.
        await Until(() => link.LastSyncUtc > DateTime.UtcNow.AddMinutes(-1) && !vault.IsSyncing);
        Assert.Equal(["Bank", "Shop"], Titles(vault.Session.Database));

        // Not due again within the interval.
        var last = link.LastSyncUtc;
        // The last sync is only seconds old, under five minutes, so nothing may run; the delay
        // gives a wrongly started sync time to change the time.
        heartbeat.Invoke(w.Window, [null, EventArgs.Empty]);
        await Task.Delay(300, Ct);
        Assert.Equal(last, link.LastSyncUtc);
    }

    [AvaloniaFact]
    public async Task OfflineTheChangeStaysPending()
    {
        using var w = new World();
        var vault = w.NewVault("Haus.kdbx", "Bank");
        await LinkOneDrive(w);
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        var version = w.Link(vault)!.LastSyncedVersion;

        // With the server stopped, a silent sync returns false and opens no dialog, marks the
        // change pending with the offline reason, and keeps the remembered version.
        w.OneDrive.Dispose();
        AddEntry(vault, "Mail");
        Assert.False(await SyncCommands.SyncAsync(w.Window, vault, silent: true));
        Assert.True(vault.ShowSyncPending);
        Assert.Equal(Strings.Get("GrundOffline"), vault.SyncStateText);
        Assert.Equal(Strings.Get("SyncOffline"), StatusMessage.Instance.Text);
        Assert.Equal(version, w.Link(vault)!.LastSyncedVersion);
    }

    [AvaloniaFact]
    public async Task UnlinkForgetsTheLink()
    {
        using var w = new World();
        var vault = w.NewVault("Haus.kdbx", "Bank");
        await LinkOneDrive(w);

        var unlink = SyncCommands.UnlinkAsync(w.Window, vault);
        await Answer(w.Window, "TitelVerknupfungAufheben", "Aufheben");
        Assert.True(await unlink);
        Assert.Null(w.Link(vault));
        Assert.False(vault.IsSyncLinked);
        Assert.False(await SyncCommands.UnlinkAsync(w.Window, vault));
    }

    [AvaloniaFact]
    public async Task ConnectToServerOnlyShowsThatItDoesNotExistYet()
    {
        using var w = new World();
        var connect = SyncCommands.ConnectToServerAsync(w.Window);
        await Answer(w.Window, "TitelServerNochNicht", "OK");
        await connect;
        Assert.Empty(w.Shell.Tabs);
    }

    // ----- rules and error paths -----

    [AvaloniaFact]
    public async Task WithoutAccessASyncOnlyMarksPending_AndAsksOnlyWhenNotSilent()
    {
        using var w = new World();
        var vault = w.NewVault("Haus.kdbx", "Bank");
        var links = AppSettingsStore.Current.SyncLinks;
        // Added by hand with a made-up drive; this World's fresh client id has no stored sign-in.
        links.Add(new DatabaseSyncLink { DatabasePath = vault.DatabasePath, DriveId = "d", ParentItemId = "root", FileName = "Haus.kdbx" });

        // OneDrive, never signed in: a background sync asks nobody.
        Assert.False(await SyncCommands.SyncAsync(w.Window, vault, silent: true));
        Assert.Equal(Strings.Get("GrundNichtAngemeldet"), vault.SyncStateText);
        // A silent sync opens no window at all.
        Assert.Empty(w.Window.OwnedWindows);
        // The menu bar's sync is the user's own: it asks for the sign-in.
        SearchClipboardJobTests.Menu(w.Window, "Synchronisieren");
        await Answer(w.Window, "TitelBeiMicrosoftAnmelden", "Abbrechen");

        // Nextcloud without a stored app password (a new start): asks to connect again.
        links[^1] = new DatabaseSyncLink { DatabasePath = vault.DatabasePath, Provider = "nextcloud",
                                           NextcloudServer = w.Nextcloud.BaseUrl, NextcloudLoginName = "niemand", RemotePath = "Haus.kdbx" };
        // Cleared so the assertion below proves this sync set the reason again.
        vault.SyncStateText = "";
        // No app password is stored for this login name, so a non-silent sync asks the user to
        // sign in again and returns false.
        var sync = SyncCommands.SyncAsync(w.Window, vault);
        await Answer(w.Window, "TitelAnmeldungErforderlich", "OK");
        Assert.False(await sync);
        Assert.Equal(Strings.Get("GrundNichtAngemeldet"), vault.SyncStateText);
        Assert.True(vault.ShowSyncPending);
    }

    [AvaloniaFact]
    public async Task FetchingFromOneDrive_RefusesAMissingFileAndAWrongPassword_WritingNothing()
    {
        using var w = new World();
        var vault = w.NewVault("Quelle.kdbx", "Bank");
        await LinkOneDrive(w);
        Assert.True(await SyncCommands.SyncAsync(w.Window, vault));
        w.Shell.CloseTab(w.Shell.Tabs[0]);
        var local = Path.Combine(w.Dir, "Neu.kdbx");

        // Opens the setup dialog, enters a remote file name and the local path, presses link, then
        // lets then answer the dialog that follows.
        async Task Fetch(string fileName, Func<Task> then)
        {
            var setup = SyncCommands.SetUpAsync(w.Window, w.Shell);
            var dialog = await Next<SyncTargetWindow>(w.Window);
            var vm = (SyncTargetViewModel)dialog.DataContext!;
            await Until(() => vm.Items.Count == 1 && !vm.IsBusy);
            (vm.FileName, vm.LocalPath) = (fileName, local);
            Click(dialog, Strings.Get("Verknupfen"));
            await then();
            await setup;
        }

        // A missing remote name ends with the not-found dialog and a wrong password with the
        // open-failed one; neither writes the local file nor opens a tab.
        await Fetch("Fehlt", () => Answer(w.Window, "TitelNichtGefunden", "OK"));
        await Fetch("Quelle", async () =>
        {
            await EnterPassword(w.Window, "falsch");
            await Answer(w.Window, "FehlerOffnenFehlgeschlagen", "OK");
        });
        Assert.False(File.Exists(local));
        Assert.Empty(w.Shell.Tabs);
    }

    [AvaloniaFact]
    public async Task SetUpDialogs_RefuseWhatTheyCannotUse()
    {
        using var w = new World();
        var setup = SyncCommands.SetUpAsync(w.Window, w.Shell);
        await Answer(w.Window, "TitelBeiMicrosoftAnmelden", "Anmelden");
        var dialog = await Next<SyncTargetWindow>(w.Window);
        var vm = (SyncTargetViewModel)dialog.DataContext!;
        await Until(() => vm.Storages.Count > 0 && !vm.IsBusy);
        // No database is open in this World, so no local path is filled in and linking is refused.
        Assert.False(vm.CanAccept);                     // no local path yet
        // An address with a non-web scheme gives the no-address error; an unknown web path gives
        // an error too and keeps the typed address.
        vm.ShareUrl = "ftp://example.test/x";
        await vm.OpenShareAsync(Ct);
        Assert.Equal(Strings.Get("TextKeineAdresse"), vm.Error);
        vm.ShareUrl = w.OneDrive.BaseUrl + "/web/nirgends";
        await vm.OpenShareAsync(Ct);
        Assert.NotNull(vm.Error);
        Assert.Equal(w.OneDrive.BaseUrl + "/web/nirgends", vm.ShareUrl);
        // Cancelling ends the setup without a link.
        Click(dialog, Strings.Get("Abbrechen"));
        await setup;

        var next = SyncCommands.SetUpNextcloudAsync(w.Window, w.Shell);
        var (ncDialog, nc) = await NextcloudDialog(w);
        (nc.FileName, nc.LocalPath) = ("a/b", Path.Combine(w.Dir, "b.kdbx"));
        Click(ncDialog, Strings.Get("Verknupfen"));
        Assert.Equal(Strings.Get("NextcloudDateinameOhneOrdner"), nc.ErrorMessage);
        Assert.True(ncDialog.IsVisible);
        // Signing out removes the stored app password for that server and user.
        nc.SignOut();
        Assert.Null(SyncServices.Nextcloud.Load(new Uri(w.Nextcloud.BaseUrl), w.Nextcloud.User));
        Click(ncDialog, Strings.Get("Abbrechen"));
        await next;
        // Neither cancelled dialog left a link for a database under Dir.
        Assert.Empty(AppSettingsStore.Current.SyncLinks.Where(l => l.DatabasePath.StartsWith(w.Dir, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Not dirty gives Nothing whatever else holds; dirty with a dialog open or a sync running
    /// gives WaitLonger; dirty with neither gives SaveAndSync.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, ChangeSyncAction.Nothing)]
    [InlineData(false, true, true, ChangeSyncAction.Nothing)]
    [InlineData(true, true, false, ChangeSyncAction.WaitLonger)]
    [InlineData(true, false, true, ChangeSyncAction.WaitLonger)]
    [InlineData(true, false, false, ChangeSyncAction.SaveAndSync)]
    public void ChangeSyncWaitsForDialogsAndRunningSyncs(bool dirty, bool dialog, bool syncing, ChangeSyncAction expected) =>
        Assert.Equal(expected, ChangeSync.Decide(dirty, dialog, syncing));

    [Fact]
    public void PeriodicSyncDueAndAllowed()
    {
        // A fixed UTC instant, so every interval below is exact.
        var now = new DateTime(2025, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // Disabled is never due, a default time counts as never synced and is due, four minutes is
        // under five, and exactly five minutes is due.
        Assert.False(PeriodicSync.IsDue(false, 5, default, now));
        Assert.True(PeriodicSync.IsDue(true, 5, default, now));
        Assert.False(PeriodicSync.IsDue(true, 5, now.AddMinutes(-4), now));
        Assert.True(PeriodicSync.IsDue(true, 5, now.AddMinutes(-5), now));
        Assert.True(PeriodicSync.IsDue(true, 5, now.AddMinutes(1), now));       // clock went back
        Assert.True(PeriodicSync.IsDue(true, 0, now.AddMinutes(-1), now));      // at least one minute
        Assert.False(PeriodicSync.IsDue(true, 5000, now.AddHours(-23), now));   // at most a day
        // With the first flag set and the others clear, syncing is allowed; setting the second or
        // third flag, or clearing the first, refuses it.
        Assert.True(PeriodicSync.CanSync(true, false, false, false));
        Assert.False(PeriodicSync.CanSync(true, true, false, false));
        Assert.False(PeriodicSync.CanSync(true, false, true, false));
        Assert.False(PeriodicSync.CanSync(false, false, false, false));
        Assert.False(ChangeSync.ShouldSchedule(true, false));
    }

    [Fact]
    public void LocalChangesAreSeenByDirtinessOrByTheFileTime()
    {
        // Not dirty with the file time equal to the recorded write time means no local change.
        // Dirtiness, an earlier file time, an unknown file time, or a link without
        // LastSyncedVersion each count as a change.
        var t = new DateTime(2025, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var link = new DatabaseSyncLink { LastSyncedVersion = "\"v1\"", LastSyncedLocalWriteUtc = t };
        Assert.False(SyncLinkMemory.HasLocalChanges(link, false, t));
        Assert.True(SyncLinkMemory.HasLocalChanges(link, true, t));
        Assert.True(SyncLinkMemory.HasLocalChanges(link, false, t.AddSeconds(-1)));
        Assert.True(SyncLinkMemory.HasLocalChanges(link, false, null));
        Assert.True(SyncLinkMemory.HasLocalChanges(new DatabaseSyncLink { LastSyncedLocalWriteUtc = t }, false, t));
    }
}
