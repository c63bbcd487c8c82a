using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeVan.App;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;
using VelmeVan.Stubs.SyncServers;

namespace VelmeVan.Tests;

/// <summary>Runs alone: these jobs change the process-wide settings and the tray's state.</summary>
[CollectionDefinition(nameof(SettingsJobTests), DisableParallelization = true)]
public sealed class SettingsJobCollection;

/// <summary>Jobs G-J as the app joins them: quick unlock's fallback here, updates against the local feed stand-in,
/// the settings window, help and about, tray and hidden start, quit, crash log and the remembered window state.
/// Dialogs are answered on the headless platform; every test puts the settings back as it found them.</summary>
[Collection(nameof(SettingsJobTests))]
public sealed class SettingsJobTests
{
    static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelmeVan", "settings.json");

    /// <summary>
    /// Assignments through S change the live, process-wide settings.
    /// </summary>
    static AppSettings S => AppSettingsStore.Current;

    /// <summary>Every window shown during the tests, for those the code opens without an owner.</summary>
    static readonly List<Window> Opened = [];

    /// <summary>
    /// A class handler is registered once for the type and sees every window, including those
    /// opened without an owner. HelpCommands.Show opens such a window, and it can only be found
    /// through this list.
    /// </summary>
    static SettingsJobTests() => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));

    /// <summary>
    /// Reads the file freshly on each call, so asserts prove what was saved.
    /// </summary>
    static AppSettings OnDisk() => JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile))!;

    /// <summary>Snapshot of the settings, written back on Dispose; no start-up update check and no last database meanwhile.</summary>
    sealed class Keep : IDisposable
    {
        /// <summary>
        /// The snapshot is a field initializer, so it is taken before the constructor body turns
        /// off the update check and clears the last database. Dispose therefore restores the user's
        /// own values, not these test overrides.
        /// </summary>
        readonly string _json = JsonSerializer.Serialize(AppSettingsStore.Current);
        public readonly string Dir = Directory.CreateTempSubdirectory("velmevan-gj-").FullName;

        public Keep() => (S.IsUpdateCheckEnabled, S.LastDatabasePath) = (false, "");

        public void Dispose()
        {
            var old = JsonSerializer.Deserialize<AppSettings>(_json)!;
            // Copies every writable property onto the live instance that AppSettingsStore.Current
            // returns, instead of handing out a new object. Collections from the snapshot replace
            // the live ones by reference.
            foreach (var p in typeof(AppSettings).GetProperties().Where(p => p.CanWrite)) p.SetValue(S, p.GetValue(old));
            AppSettingsStore.Save();
            Directory.Delete(Dir, true);
        }
    }

    static void Settle()
    {
        // Jobs run before the render tick so pending layout exists, and again after it so work
        // posted by the tick also completes.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Polls up to 1000 rounds with a 10 ms pause, so a probe gets at least ten seconds. A null
    /// result keeps polling; the timeout message names the awaited type.
    /// </summary>
    static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 1000; i++)
        {
            Settle();
            if (probe() is { } found) return found;
            await Task.Delay(10);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    /// <summary>
    /// Takes the newest dialog, in case an earlier one is still listed.
    /// </summary>
    static Task<AppDialogWindow> Dialog(Window owner) => Until(() => owner.OwnedWindows.OfType<AppDialogWindow>().LastOrDefault());

    static string Text(Visual root) => string.Join("\n", root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

    static Button ButtonIn(Visual root, string content) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>Brings a tab of the settings window forward, so its rows are built.</summary>
    static void Tab(Window window, string header)
    {
        var tabs = window.GetVisualDescendants().OfType<TabControl>().First();
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(t => t.Header as string == Strings.Get(header));
        Settle();
    }

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Answer(AppDialogWindow dialog, string button)
    {
        Click(ButtonIn(dialog, button));
        // Waits for the dialog to hide. The dialog itself is returned only as a non-null marker
        // that ends the poll.
        await Until(() => dialog.IsVisible ? null : dialog);
    }

    static MainWindow ShownMainWindow(MainWindowViewModel shell)
    {
        var window = new MainWindow { DataContext = shell };
        window.Show();
        Settle();
        return window;
    }

    static VaultViewModel NewVault(MainWindowViewModel shell, string dir, params string[] titles)
    {
        var session = new DatabaseSession();
        session.New(Path.Combine(dir, "Test.kdbx"), "pw");
        shell.AddTab(session);
        // The tab just added is the last one.
        var vault = shell.Tabs[^1].Vault!;
        foreach (var title in titles)
        {
            vault.AddEntryIn(null);
            vault.Editor!.Title = title;
            vault.Editor.ApplyCommand.Execute(null);
        }
        return vault;
    }

    // ---- quick unlock ----

    [AvaloniaFact]
    public async Task QuickUnlock_WithoutGate_OffersNothing_AsksForThePassword_AndSettingsRevokesAStoredRecord()
    {
        using var keep = new Keep();
        var path = Path.Combine(keep.Dir, "Test.kdbx");
        var owner = new Window();
        owner.Show();

        // After a password unlock nothing is offered and nothing is stored.
        await BiometricUnlockCommands.OfferIfNewAsync(owner, path, "pw");
        // No dialog is owned by the window, so no quick-unlock offer was shown.
        Assert.Empty(owner.OwnedWindows);
        Assert.Empty(S.BiometricUnlocks);

        // A record copied from elsewhere: the unlock still goes to the password.
        S.BiometricUnlocks.Add(new BiometricUnlockRecord { DatabasePath = path, SecretKey = "k", Ciphertext = "c", EnrollmentState = "e" });
        var opened = false;
        Assert.Equal(BiometricUnlockCommands.UnlockOutcome.AskForPassword,
            await BiometricUnlockCommands.TryUnlockAsync(owner, path, _ => opened = true));
        Assert.False(opened);

        var settings = new SettingsWindow();
        settings.Show();
        Settle();
        var vm = (SettingsViewModel)settings.DataContext!;
        Assert.False(vm.IsBiometricAvailable);
        Assert.Equal(path, Assert.Single(vm.BiometricUnlocks).Path);
        Click(ButtonIn(settings, Strings.Get("BiometrieWiderrufen")));
        Assert.Empty(vm.BiometricUnlocks);
        // Revoking writes to disk at once.
        Assert.Empty(OnDisk().BiometricUnlocks);
        settings.Close();
        owner.Close();
    }

    // ---- updates ----

    static UpdateFeedServer ForgedFeed(string dir)
    {
        var feed = new UpdateFeedServer(dir);
        File.WriteAllText(Path.Combine(dir, "latest.json"),
            """{"product":"VelmeVan","version":"9.0.0","packages":[{"rid":"osx-arm64","url":"https://example.org/v.tar.gz","size":10,"sha256":"" + new string('a', 64) + ""}]}""");
        File.WriteAllBytes(Path.Combine(dir, "latest.json.sig"), [0x30, 0x06, 0x02, 0x01, 0x01, 0x02, 0x01, 0x01]);
        S.UpdateFeedUrl = feed.FeedUrl;
        return feed;
    }

    [AvaloniaFact]
    public async Task UpdateCheckAtStart_AgainstTheLocalFeed_IsRefusedQuietly_AndCountsAsNotChecked()
    {
        using var keep = new Keep();
        using var feed = ForgedFeed(keep.Dir);
        (S.IsUpdateCheckEnabled, S.LastUpdateCheckUtc) = (true, default);
        var owner = new Window();
        owner.Show();

        var decided = await UpdateCommands.CheckOnStartupAsync();
        Assert.Equal(UpdateOutcome.Failed, decided.Outcome);
        Assert.Equal(Strings.Get("FehlerSignatur"), decided.Message);
        await UpdateCommands.PromptIfAvailableAsync(owner, new MainWindowViewModel(), decided);
        // A failure at start shows no dialog to the user.
        Assert.Empty(owner.OwnedWindows);
        // A failed check leaves the timestamp untouched, so the next start tries again.
        Assert.Equal(default, S.LastUpdateCheckUtc);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task AboutWindow_ShowsVersionAndRuntime_AndItsUpdateCheckShowsTheSignatureRefusal()
    {
        using var keep = new Keep();
        using var feed = ForgedFeed(keep.Dir);
        var main = ShownMainWindow(new MainWindowViewModel());
        var about = new AboutWindow();
        // ShowDialog is left unawaited, because its task only completes when the window closes.
        _ = about.ShowDialog(main);
        Settle();
        var info = (AboutInfo)about.DataContext!;
        Assert.Equal(AppVersion.Current, info.Version);
        Assert.Contains(Environment.Version.ToString(), info.Runtime);
        Assert.Contains(info.Version, Text(about));

        Click(ButtonIn(about, Strings.Get("NachUpdatesSuchen")));
        var dialog = await Dialog(main);
        // The About window closes before the result dialog opens, so the result dialog belongs to
        // the main window.
        Assert.False(about.IsVisible);
        Assert.Equal("Suche fehlgeschlagen", dialog.Title);
        Assert.Contains(Strings.Get("FehlerSignatur"), Text(dialog));
        await Answer(dialog, Strings.Get("OK"));
        main.Close();
    }

    [AvaloniaFact]
    public async Task Settings_ResetsTheSkippedVersion_AndRollBackIsRefusedWithoutAnAppBundle()
    {
        using var keep = new Keep();
        S.SkippedUpdateVersion = "9.0.0";
        // The settings window's update buttons act on the main window's shell.
        _ = new MainWindow { DataContext = new MainWindowViewModel() };
        var settings = new SettingsWindow();
        settings.Show();
        Settle();
        var vm = (SettingsViewModel)settings.DataContext!;
        Assert.True(vm.HasSkippedVersion);
        Tab(settings, "Erweitert");
        Click(ButtonIn(settings, Strings.Get("Zurucksetzen")));
        Assert.False(vm.HasSkippedVersion);
        // A reset stores an empty string, not null.
        Assert.Equal("", OnDisk().SkippedUpdateVersion);

        // Run from the project folder there is no .app: no restore point, rollback and install are refused,
        // the clean-up at start has nothing to do.
        Assert.Equal(Strings.Get("RestoreKeine"), vm.RestorePointText);
        // Run from the build output there is no installation, and the start-up cleanup must do
        // nothing without throwing.
        Assert.Null(UpdateBundleLocator.FindInstallation(AppContext.BaseDirectory));
        UpdateCommands.CleanUpAfterInterruptedInstall();
        Click(ButtonIn(settings, Strings.Get("Wiederherstellen")));
        var dialog = await Dialog(settings);
        Assert.Equal(Strings.Get("TitelNichtMoglich"), dialog.Title);
        Assert.Contains(Strings.Get("TextKeinBundleRollback"), Text(dialog));
        await Answer(dialog, Strings.Get("OK"));
        settings.Close();
    }

    // ---- settings ----

    [AvaloniaFact]
    public void SettingsWindow_SavesEveryOptionAtOnce_AndAFreshWindowReadsThemBack()
    {
        using var keep = new Keep();
        var settings = new SettingsWindow();
        settings.Show();
        Settle();
        var vm = (SettingsViewModel)settings.DataContext!;
        vm.IsAutoLockEnabled = false;
        vm.AutoLockMinutes = 17;
        vm.ClipboardClearSeconds = 40;
        vm.LockOnSystemLock = false;
        vm.ShowPasswordsInMainWindow = true;
        vm.HideRootGroupInPaths = false;
        vm.DuplicateOpensEditor = false;
        vm.SyncAfterSave = false;
        vm.IsPeriodicSyncEnabled = true;
        // 5000 minutes is above the ceiling, so disk and view model both hold 1440, one day in
        // minutes.
        vm.PeriodicSyncMinutes = 5000;
        // Surrounding spaces are trimmed before saving, for both the feed URL and the token.
        vm.UpdateFeedUrl = "  http://127.0.0.1:9/updates ";
        vm.UpdateToken = " t0k ";
        vm.IsUpdateCheckEnabled = false;
        // Start at login: only from an installed bundle; here the box is off and says why.
        Assert.False(vm.IsLoginItemSupported);
        // The request is refused because no installed bundle is present, so the value stays false
        // and the status text says why.
        vm.StartAtLogin = true;
        Assert.False(vm.StartAtLogin);
        Assert.NotEmpty(vm.LoginItemStatus);

        // The file is read while the window is still open, which shows each change is saved at
        // once, without a save button.
        var disk = OnDisk();
        Assert.Equal((false, 17, 40, false), (disk.IsAutoLockEnabled, disk.AutoLockMinutes, disk.ClipboardClearSeconds, disk.LockOnSystemLock));
        Assert.Equal((true, false, false), (disk.ShowPasswordsInMainWindow, disk.HideRootGroupInPaths, disk.DuplicateOpensEditor));
        Assert.Equal((false, true, 1440), (disk.SyncAfterSave, disk.IsPeriodicSyncEnabled, disk.PeriodicSyncMinutes));
        Assert.Equal(("http://127.0.0.1:9/updates", "t0k", false), (disk.UpdateFeedUrl, disk.UpdateToken, disk.IsUpdateCheckEnabled));
        settings.Close();

        var again = SettingsViewModel.Load();
        Assert.Equal((false, 17, 40, false, true, false, false), (again.IsAutoLockEnabled, again.AutoLockMinutes,
            again.ClipboardClearSeconds, again.LockOnSystemLock, again.ShowPasswordsInMainWindow, again.HideRootGroupInPaths, again.DuplicateOpensEditor));
        Assert.Equal((false, true, 1440, "http://127.0.0.1:9/updates"),
            (again.SyncAfterSave, again.IsPeriodicSyncEnabled, again.PeriodicSyncMinutes, again.UpdateFeedUrl));
    }

    [AvaloniaFact]
    public async Task LanguageChosenFromTheVaultToolbar_IsOfferedForTheNextStart()
    {
        using var keep = new Keep();
        var shell = new MainWindowViewModel();
        var main = ShownMainWindow(shell);
        NewVault(shell, keep.Dir);
        Settle();
        var view = main.GetVisualDescendants().OfType<VaultView>().Single();
        Click(view.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == Strings.Get("Einstellungen")));
        var settings = await Until(() => main.OwnedWindows.OfType<SettingsWindow>().FirstOrDefault());
        // The other language is chosen so the selection really changes and the restart notice
        // appears.
        var other = Strings.Current == "de" ? "en" : "de";
        ((SettingsViewModel)settings.DataContext!).SelectedLanguage = LanguageChoice.For(other);
        settings.Close();

        var dialog = await Dialog(main);
        Assert.Equal(Strings.Get("TitelSpracheGeandert"), dialog.Title);
        Assert.Contains(Strings.Get("TextSpracheNachNeustart"), Text(dialog));
        await Answer(dialog, Strings.Get("OK"));
        // What App.Initialize resolves at the next start.
        Assert.Equal(other, Language.Resolve(OnDisk().Language, Language.SystemUiLanguage));
        main.Close();
    }

    [AvaloniaFact]
    public void SkinAndAppearance_ApplyAtOnce_AndFixedSkinsOverrideTheChoice()
    {
        using var keep = new Keep();
        // Keep restores the stored settings but not the theme already applied to the application.
        // The original skin and appearance are therefore re-selected through the view model at the
        // end.
        var (skin, appearance) = (S.SkinId, S.Appearance);
        var app = Application.Current!;
        var shell = new MainWindowViewModel();
        var main = ShownMainWindow(shell);
        NewVault(shell, keep.Dir);
        Settle();
        var vaultRoot = (Panel)main.GetVisualDescendants().OfType<VaultView>().Single().Content!;
        var vm = SettingsViewModel.Load();
        vm.SelectedSkin = SkinManager.Resolve("win11");
        vm.SelectedAppearance = AppearanceChoice.For("dark");
        Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
        Assert.Equal(Color.Parse("#202020"), ((ISolidColorBrush)vaultRoot.Background!).Color);
        vm.SelectedAppearance = AppearanceChoice.For("light");
        Assert.True(vm.IsAppearanceSelectable);
        Assert.Equal(ThemeVariant.Light, app.RequestedThemeVariant);
        // The open vault follows at once.
        Assert.Equal(Color.Parse("#F3F3F3"), ((ISolidColorBrush)vaultRoot.Background!).Color);
        vm.SelectedAppearance = AppearanceChoice.For("dark");
        Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);

        vm.SelectedAppearance = AppearanceChoice.For("light");
        // A fixed-dark skin overrides the chosen light appearance and disables the choice.
        // Switching to win2000 brings light back.
        vm.SelectedSkin = SkinManager.Resolve("glass");
        Assert.False(vm.IsAppearanceSelectable);
        Assert.Equal(Strings.Get("SkinNurDunkel"), vm.AppearanceFixedHint);
        Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
        vm.SelectedSkin = SkinManager.Resolve("win2000");
        Assert.Equal(ThemeVariant.Light, app.RequestedThemeVariant);
        // The user's appearance choice stays "light" on disk even while a fixed skin overrode it.
        Assert.Equal(("win2000", "light"), (OnDisk().SkinId, OnDisk().Appearance));

        (vm.SelectedSkin, vm.SelectedAppearance) = (SkinManager.Resolve(skin), AppearanceChoice.For(appearance));
        main.Close();
    }

    [AvaloniaFact]
    public void Shortcuts_RecordedByKeystroke_ConflictRefused_ResetToDefaults()
    {
        using var keep = new Keep();
        // Starting from no overrides makes the first recorded chord the only saved one.
        S.ShortcutOverrides.Clear();
        var settings = new SettingsWindow();
        settings.Show();
        Settle();
        var vm = (SettingsViewModel)settings.DataContext!;
        var newEntry = vm.Shortcuts.Single(r => r.Action == VaultShortcut.NewEntry);
        var newGroup = vm.Shortcuts.Single(r => r.Action == VaultShortcut.NewGroup);
        Tab(settings, "Tastatur");

        // Each row's record button carries its row in Tag.
        Click(settings.GetVisualDescendants().OfType<Button>().First(b => b.Tag == newEntry));
        settings.KeyPress(Key.J, RawInputModifiers.Meta, PhysicalKey.J, "j");
        Assert.False(newEntry.IsRecording);
        var saved = Assert.Single(OnDisk().ShortcutOverrides);
        Assert.Equal(("NewEntry", new KeyGesture(Key.J, KeyModifiers.Meta).ToString()), (saved.Action, saved.Gesture));

        // The same chord on another row is refused and that row keeps recording; a bare letter needs a modifier.
        Click(settings.GetVisualDescendants().OfType<Button>().First(b => b.Tag == newGroup));
        settings.KeyPress(Key.J, RawInputModifiers.Meta, PhysicalKey.J, "j");
        Assert.True(newGroup.IsRecording);
        // The hint names the chord and the action that already holds it.
        Assert.Equal(Strings.Format("HinweisBelegt", ShortcutBindings.Display(new KeyGesture(Key.J, KeyModifiers.Meta), true),
            ShortcutBindings.Label(VaultShortcut.NewEntry)), vm.ShortcutHint);
        settings.KeyPress(Key.Q, RawInputModifiers.None, PhysicalKey.Q, "q");
        Assert.Equal(Strings.Get("HinweisZusatztaste"), vm.ShortcutHint);
        // Escape ends recording without closing the settings window.
        settings.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(newGroup.IsRecording);
        Assert.True(settings.IsVisible);

        Click(ButtonIn(settings, Strings.Get("AlleZurucksetzen")));
        Assert.True(newEntry.IsDefault);
        Assert.Empty(OnDisk().ShortcutOverrides);
        settings.Close();
    }

    // ---- help, about, tray, start-up ----

    [AvaloniaFact]
    public void Help_OpensOnce_WithItsTopics_AndTheShortcutsInForce()
    {
        using var keep = new Keep();
        S.ShortcutOverrides.Add(new ShortcutOverride { Action = "NewEntry", Gesture = new KeyGesture(Key.J, KeyModifiers.Meta).ToString() });
        HelpCommands.Show();
        // A second call must not open another window. Single below checks there is exactly one
        // visible help window.
        HelpCommands.Show();
        Settle();
        var help = Assert.Single(Opened.OfType<HelpWindow>().Where(w => w.IsVisible));
        var vm = (HelpViewModel)help.DataContext!;
        Assert.True(vm.Topics.Count > 5);
        var keys = vm.Topics.Single(t => t.ShowsShortcuts);
        Assert.Contains(keys.Items, i => i.Term == ShortcutBindings.Display(new KeyGesture(Key.J, KeyModifiers.Meta), true)
                                         && i.Text == ShortcutBindings.Label(VaultShortcut.NewEntry));
        help.Close();
    }

    /// <summary>The desktop lifetime the tray is installed into (the headless platform has none and Avalonia's own
    /// would end the test dispatcher): counts Shutdown calls, ignores the rest.</summary>
    public class Desktop : System.Reflection.DispatchProxy
    {
        public int Shutdowns;
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
        {
            // Both shutdown forms are counted, since quit may use either.
            if (method?.Name is "Shutdown" or "TryShutdown") Shutdowns++;
            // Calls returning bool report success; every other call returns null.
            return method?.ReturnType == typeof(bool) ? true : null;
        }
    }

    /// <summary>
    /// Raises the click through the bridge interface, as a native menu would, because the headless
    /// platform has no real tray menu.
    /// </summary>
    static void ClickItem(TrayIcon icon, string header) =>
        ((INativeMenuItemExporterEventsImplBridge)icon.Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == header)).RaiseClicked();

    /// <summary>In the order a session has them: hidden start, the tray's menu, close hides, quit asks about unsaved work.</summary>
    [AvaloniaFact]
    public async Task HiddenStart_TrayShowsTheLockedLastDatabase_CloseHides_QuitAsksAboutUnsavedWork()
    {
        using var keep = new Keep();
        var last = Path.Combine(keep.Dir, "Last.kdbx");
        var first = new DatabaseSession();
        first.New(last, "pw");
        first.Save();
        S.LastDatabasePath = last;

        // Parses the same option the app receives at start and sets the process-wide StartHidden
        // flag.
        StartupOptions.Read(["--Hintergrund"]);
        Assert.True(StartupOptions.StartHidden);
        var lifetime = System.Reflection.DispatchProxy.Create<IClassicDesktopStyleApplicationLifetime, Desktop>();
        var desktop = (Desktop)(object)lifetime;
        var shell = new MainWindowViewModel();
        var main = new MainWindow { DataContext = shell };
        // With StartHidden set, installing the tray leaves the main window hidden and opens the
        // last database as a locked tab.
        AppTray.Install(lifetime, main);
        Assert.False(main.IsVisible);
        var tab = Assert.Single(shell.Tabs);
        Assert.True(tab.IsLocked);

        var icon = Assert.Single(TrayIcon.GetIcons(Application.Current!)!);
        Assert.Equal([Strings.Get("VaultAnzeigen"), Strings.Get("PasswortGenerator2"), Strings.Get("EinstellungenMenu"), Strings.Get("VelmeVanBeenden")],
            icon.Menu!.Items.Where(i => i is not NativeMenuItemSeparator).OfType<NativeMenuItem>().Select(i => i.Header));
        ClickItem(icon, Strings.Get("VaultAnzeigen"));
        Settle();
        Assert.True(main.IsVisible);
        // A locked tab shows the locked view, not the vault.
        Assert.NotEmpty(main.GetVisualDescendants().OfType<LockedView>());

        // While not quitting, closing only hides the window, so the tray can show it again.
        main.Close();
        Settle();
        Assert.False(main.IsVisible);
        ClickItem(icon, Strings.Get("VaultAnzeigen"));
        Settle();
        Assert.True(main.IsVisible);

        // The new entry leaves this vault dirty, which is what makes quit ask first.
        var vault = NewVault(shell, Directory.CreateTempSubdirectory("velmevan-gj-").FullName, "Mail");
        ClickItem(icon, Strings.Get("VelmeVanBeenden"));
        var prompt = await Dialog(main);
        Assert.Contains(Strings.Get("TextVelmeVanWirdBeendet").Trim(), Text(prompt));
        // Cancel aborts the quit: no shutdown happens and the vault stays dirty.
        await Answer(prompt, Strings.Get("Abbrechen"));
        Assert.Equal(0, desktop.Shutdowns);
        Assert.True(vault.IsDirty);

        ClickItem(icon, Strings.Get("VelmeVanBeenden"));
        await Answer(await Dialog(main), Strings.Get("SpeichernUndFortfahren"));
        // The shutdown follows the save asynchronously, so the test polls for it.
        await Until(() => desktop.Shutdowns > 0 ? desktop : null);
        Assert.False(vault.IsDirty);
        Assert.True(AppTray.IsQuitting);
        // Once quitting, closing really closes the window instead of hiding it.
        main.Close();
    }

    [AvaloniaFact]
    public void UnhandledErrorOnTheUiThread_IsWrittenToTheCrashLog_AndTheAppGoesOn()
    {
        // The length is taken before the throw so only the appended text is checked. No Keep is
        // needed because no setting changes.
        var before = File.Exists(CrashLog.Path) ? File.ReadAllText(CrashLog.Path).Length : 0;
        // The exception reaches the app's UI-thread handler; the test runs on only if that handler
        // swallows it.
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException("kaputt-" + nameof(SettingsJobTests)));
        Settle();
        var added = File.ReadAllText(CrashLog.Path)[before..];
        Assert.Matches(@"^--- \d{4}-\d\d-\d\d \d\d:\d\d:\d\d \| Oberfläche \| VelmeVan ", added);
        Assert.Contains("kaputt-" + nameof(SettingsJobTests), added);
        Assert.Equal(Strings.Format("FehlerProtokolliert", CrashLog.Path), StatusMessage.Instance.Text);
        // In the user's folder even where the tests' fresh home had no .local/share before.
        Assert.StartsWith(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local", "share", "VelmeVan"), CrashLog.Path);
    }

    [AvaloniaFact]
    public void WindowSizeAndPosition_PreviewHeight_LastEntryAndGroup_AreRememberedForTheNextStart()
    {
        using var keep = new Keep();
        (S.MainWindowWidth, S.MainWindowHeight, S.PreviewPaneHeight) = (900, 600, 150);
        var shell = new MainWindowViewModel();
        var main = ShownMainWindow(shell);
        Assert.Equal((900d, 600d), (main.Width, main.Height));

        var vault = NewVault(shell, keep.Dir, "Mail", "Bank");
        var web = new KeePassLib.PwGroup(true, true, "Web", KeePassLib.PwIcon.Folder);
        vault.Root.Group.AddGroup(web, true);
        vault.AddEntryIn(web);
        vault.SelectedGroup = vault.Root;
        vault.SelectedEntry = vault.Entries.Single(e => e.Title == "Mail");
        vault.SaveCommand.Execute(null);
        Settle();
        var view = main.GetVisualDescendants().OfType<VaultView>().Single();
        var area = view.FindControl<Grid>("EntriesArea")!;
        // Row 1 of EntriesArea is the preview pane. It starts at the stored 150.
        Assert.Equal(150, area.RowDefinitions[1].Height.Value);
        area.RowDefinitions[1].Height = new GridLength(210);
        Settle();
        // Saving the preview height is tied to the splitter's drag-completed event, which is
        // raised by hand after the row changes.
        area.Children.OfType<GridSplitter>().Single()
            .RaiseEvent(new VectorEventArgs { RoutedEvent = Thumb.DragCompletedEvent });
        Assert.Equal(210, OnDisk().PreviewPaneHeight);

        // A width changed after showing is written on close, together with the position.
        main.Width = 950;
        main.Close();
        var disk = OnDisk();
        Assert.Equal((950d, 600d, true), (disk.MainWindowWidth, disk.MainWindowHeight, disk.HasMainWindowPosition));
        Assert.Equal((main.Position.X, main.Position.Y), (disk.MainWindowX, disk.MainWindowY));

        var session = new DatabaseSession();
        session.Open(Path.Combine(keep.Dir, "Test.kdbx"), "pw");
        // A fresh view model over the saved file restores the selected entry and, as the default
        // group for new entries, the group last used for adding.
        var reopened = new VaultViewModel(session, () => { });
        Assert.Equal("Mail", reopened.SelectedEntry?.Title);
        Assert.Equal(web.Uuid, reopened.DefaultGroupForNewEntry().Uuid);
    }

    // ---- rules, branches and error paths these jobs rest on ----

    [Fact]
    public void QuickUnlockDecision_PasswordUnlessGateAndSameEnrollment_InvalidatedWhenItChanged_OfferedOnlyOnce()
    {
        var record = new BiometricUnlockRecord { DatabasePath = "/a.kdbx", SecretKey = "k", Ciphertext = "c", EnrollmentState = "e1" };
        // Biometrics are used only when the gate is present and the enrollment matches. A changed
        // enrollment invalidates the record; no gate or an unknown enrollment means the password
        // is asked for.
        Assert.Equal(BiometricUnlockDecision.Unlock.UseBiometrics, BiometricUnlockDecision.Decide(record, true, "e1"));
        Assert.Equal(BiometricUnlockDecision.Unlock.Invalidate, BiometricUnlockDecision.Decide(record, true, "e2"));
        Assert.Equal(BiometricUnlockDecision.Unlock.AskPassword, BiometricUnlockDecision.Decide(record, false, "e1"));
        Assert.Equal(BiometricUnlockDecision.Unlock.AskPassword, BiometricUnlockDecision.Decide(record, true, null));
        // A declined record always asks for the password and is never offered again.
        record.IsDeclined = true;
        Assert.Equal(BiometricUnlockDecision.Unlock.AskPassword, BiometricUnlockDecision.Decide(record, true, "e1"));
        Assert.False(BiometricUnlockDecision.ShouldOffer(record, true));
        Assert.True(BiometricUnlockDecision.ShouldOffer(null, true));
        Assert.False(BiometricUnlockDecision.ShouldOffer(null, false));
    }

    [Fact]
    public void Updates_CheckAtStartOncePerInterval_InstallOnlyFromAnAppOutsideTranslocation_StaleStagingRemoved()
    {
        var now = DateTime.UtcNow;
        var day = UpdateCheck.DefaultInterval;
        Assert.False(UpdateCheck.ShouldCheckOnStartup(false, default, now, day));
        Assert.True(UpdateCheck.ShouldCheckOnStartup(true, default, now, day));
        // Half a day since the last check is too soon; two days ago is due.
        Assert.False(UpdateCheck.ShouldCheckOnStartup(true, now - day / 2, now, day));
        Assert.True(UpdateCheck.ShouldCheckOnStartup(true, now - day * 2, now, day));

        Assert.Equal("/Applications/VelmeVan.app", UpdateBundleLocator.FindInstallation("/Applications/VelmeVan.app/Contents/MacOS/"));
        // A bundle run from a translocated path is never treated as an installation.
        Assert.Null(UpdateBundleLocator.FindInstallation("/private/var/folders/x/T/AppTranslocation/1/d/VelmeVan.app/Contents/MacOS"));
        Assert.Null(UpdateBundleLocator.FindInstallation("/Applications/VelmeVan/Contents/MacOS"));
        // A bundle name that is only ".app" is refused as well.
        Assert.Null(UpdateBundleLocator.FindInstallation("/Applications/.app/Contents/MacOS"));

        var dir = Directory.CreateTempSubdirectory("velmevan-bundle-").FullName;
        var bundle = Directory.CreateDirectory(Path.Combine(dir, "VelmeVan.app")).FullName;
        // The staging folder lies beside the bundle, under the same parent. Cleanup removes it and
        // leaves the bundle in place.
        var staging = Directory.CreateDirectory(UpdateInstaller.StagingDirectoryFor(bundle, now)).FullName;
        Assert.StartsWith(dir, staging);
        UpdateInstaller.CleanUpStaging(bundle);
        Assert.False(Directory.Exists(staging));
        Assert.True(Directory.Exists(bundle));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Language_SettingWinsOverTheSystem_AutoFollowsItOrFallsBackToEnglish_RestartScriptQuotesAndWaits()
    {
        Assert.Equal("de", Language.Resolve("auto", "de-AT"));
        Assert.Equal("en", Language.Resolve("auto", "pt-BR"));
        Assert.Equal("en", Language.Resolve("en", "de-DE"));
        Assert.Equal("de", Language.Resolve("de", "en-US"));
        // The setting is matched case-sensitively. "DE" is not recognised and gives English, not
        // the system language.
        Assert.Equal("en", Language.Resolve("DE", "de-DE"));

        var script = AppRestart.BuildScript(4242, "/Apps/It's VelmeVan.app");
        // A single quote inside the single-quoted path is written as '\'' so the shell keeps the
        // whole path.
        Assert.Contains("APP='/Apps/It'\\''s VelmeVan.app'", script);
        Assert.Contains("while kill -0 \"$PID\"", script);
        // The wait for the old process is capped at 300 rounds.
        Assert.Contains("[ \"$i\" -gt 300 ] && break", script);
        // No installed bundle here, so restart is not offered.
        Assert.False(AppRestart.IsAvailable);
    }

    [Fact]
    public void Shutdown_IsVetoedUnlessItComesFromQuit_OnWindowsOnlyWithUnsavedWork()
    {
        // On non-Windows, shutdown is vetoed even with no unsaved work. On Windows (the next two
        // rows), only unsaved work vetoes it.
        Assert.True(AppTray.VetoesShutdown(false, false, false));
        // A shutdown coming from quit is not vetoed even with unsaved work.
        Assert.False(AppTray.VetoesShutdown(true, false, true));
        Assert.True(AppTray.VetoesShutdown(false, true, true));
        Assert.False(AppTray.VetoesShutdown(false, true, false));
    }

    [Fact]
    public void WindowAndPreviewMemory_ClampToTheScreen_IgnoreAPositionOffEveryScreen_KeepNormalBoundsOnly()
    {
        // On a 1440×900 screen with an 800×400 minimum, 2000×300 becomes 1440×400.
        Assert.Equal((1440d, 400d), WindowSizeMemory.Clamp(2000, 300, 1440, 900, 800, 400));
        // A zero or NaN size gives NaN for both, leaving the window at its default size.
        var (width, height) = WindowSizeMemory.Clamp(0, double.NaN, 1440, 900, 800, 400);
        Assert.True(double.IsNaN(width) && double.IsNaN(height));
        // An unknown 0×0 screen applies no upper limit.
        Assert.Equal((3000d, 700d), WindowSizeMemory.Clamp(3000, 700, 0, 0, 800, 400));

        PixelRect[] screens = [new(0, 0, 1920, 1040), new(1920, 0, 1280, 1000)];
        // This window spans x 1800–2700 and overlaps both screens, so the position is usable.
        Assert.True(WindowSizeMemory.IsPositionUsable(new PixelRect(1800, 10, 900, 600), screens));
        // Starting at x 3300 lies past the second screen's right edge at 3200.
        Assert.False(WindowSizeMemory.IsPositionUsable(new PixelRect(3300, 10, 900, 600), screens));
        // With no screens, no position is usable.
        Assert.False(WindowSizeMemory.IsPositionUsable(new PixelRect(10, 10, 900, 600), []));
        // x 2000 falls inside the second screen (1920–3200).
        Assert.Equal(1, WindowSizeMemory.IndexOfScreenAt(new PixelPoint(2000, 5), screens));
        // Bounds are not remembered when the first flag is false.
        Assert.False(WindowSizeMemory.ShouldRemember(false, 900, 600));

        // 500 in an area of 300 falls back to 150; 260 in 700 is kept as is.
        Assert.Equal(150, PreviewPaneMemory.Clamp(500, 300, 150, 200));
        Assert.Equal(260, PreviewPaneMemory.Clamp(260, 700, 150, 200));
        // Zero means no height has been stored.
        Assert.False(PreviewPaneMemory.HasStoredHeight(0));
    }

    [Fact]
    public void CrashLog_RotatesPastOneMebibyte_AndNeverThrowsItself()
    {
        var dir = Directory.CreateTempSubdirectory("velmevan-crash-").FullName;
        var log = Path.Combine(dir, "crash.log");
        // The file is 1_048_577 bytes, one byte past 1 MiB. The next write must move it whole to
        // ".1" and start a fresh log with a header.
        File.WriteAllText(log, new string('x', 1_048_577));
        CrashLog.WriteTo(log, "Test", new IOException("voll"));
        Assert.Equal(1_048_577, new FileInfo(log + ".1").Length);
        Assert.StartsWith("--- ", File.ReadAllText(log));
        Assert.Contains("System.IO.IOException: voll", File.ReadAllText(log));
        // A directory given as the log path, together with a null exception, must not throw.
        CrashLog.WriteTo(dir, "Test", null);
        Directory.Delete(dir, true);
    }
}
