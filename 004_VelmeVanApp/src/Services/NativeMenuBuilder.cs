/*
 * Builds the native menus for the application and its main window, and keeps the state-dependent
 * items in step with the open database. The menu builders create items and wire their clicks to
 * short handlers. Each handler reads the current window, shell view model and vault through the
 * settable MainWindow property, returns early if a needed one is null, and passes them to a
 * command class. Items registered through Track are held weakly in a shared list together with a
 * dependency kind. Apply sets each item's state when it is built, and RefreshForCurrentDatabase
 * sets it again, dropping entries whose items have been collected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;

namespace VelmeVan.App.Services;

/// <summary>Extracted command handlers for the main window menu bar.</summary>
public static class NativeMenuBuilder
{
    /// <summary>
    /// Root of all state the menus read: Vault and Shell are derived from its DataContext. While it
    /// is null, every handler returns without acting, and tracked items fall back to their
    /// no-database state.
    /// </summary>
    public static MainWindow? MainWindow { get; set; }

    /// <summary>
    /// Each call builds a fresh menu tree, so every attached window registers its own set of
    /// tracked items in the shared list.
    /// </summary>
    public static void AttachTo(Window window)
        => NativeMenu.SetMenu(window, Build());

    // Items whose enabled/visible/header/contents depend on state. Stored with how
    // to refresh — held weakly so a window that closed its per-window File menu
    // can go away without us keeping its items alive.
    private static readonly System.Collections.Generic.List<(System.WeakReference<NativeMenuItem> Item, MenuDependency Depends)>
        Tracked = new();

    /// <summary>
    /// Registers the item for later refreshes and applies its dependency at once, so a newly built
    /// menu starts in the right state rather than waiting for the next refresh.
    /// </summary>
    private static NativeMenuItem Track(NativeMenuItem item, MenuDependency depends)
    {
        Tracked.Add((new System.WeakReference<NativeMenuItem>(item), depends));
        return Apply(item, depends);
    }

    /// <summary>
    /// Sets only the property that matches the dependency kind and returns the same item, so Track
    /// can be used inline while building a menu.
    /// </summary>
    private static NativeMenuItem Apply(NativeMenuItem item, MenuDependency depends)
    {
        switch (depends)
        {
            case MenuDependency.NeedsVault:
                item.IsEnabled = HasVault;
                break;
            // Linked-only items are hidden rather than disabled, so they disappear from the menu
            // when the vault has no sync link.
            case MenuDependency.NeedsLink:
                item.IsVisible = IsSyncLinked;
                break;
            case MenuDependency.SaveLabel:
                // The label comes from the open database, and it only means
                // anything when there is something to save over.
                item.IsEnabled = HasVault;
                // Falls back to the localised default both when no vault is open and when the
                // vault gives a null label.
                item.Header = Vault?.SaveLabel
                    ?? Localisation.Strings.Get("Speichern");
                break;
            case MenuDependency.RecentList:
                FillRecent(item);
                break;
            case MenuDependency.NeedsEntry:
                // Enabled only when a vault is open and it has a selected entry; with no vault the
                // comparison is null != null, which is false.
                item.IsEnabled = Vault?.SelectedEntry != null;
                break;
            case MenuDependency.NeedsTotp:
                // The == true turns the nullable result into false when no vault is open.
                item.IsEnabled = Vault?.HasSelectedTotp == true;
                break;
        }
        return item;
    }

    // The "Zuletzt verwendet" submenu, rebuilt on every refresh so the
    // cloud marker reflects links added or removed since the last one.
    private static void FillRecent(NativeMenuItem item)
    {
        // Creates the submenu on first use. Clearing it before refilling keeps repeated refreshes
        // from stacking duplicate rows.
        var submenu = item.Menu ??= new NativeMenu();
        submenu.Items.Clear();

        // Collects the file paths of the databases open in the shell's tabs. Tabs with a null or
        // empty session path are skipped, so unsaved databases add nothing.
        var openPaths = new System.Collections.Generic.List<string>();
        var shell = Shell;
        if (shell != null)
            foreach (var db in shell.Tabs)
                if (!string.IsNullOrEmpty(db.Session.Path))
                    openPaths.Add(db.Session.Path!);

        // The display list is computed from the stored recent paths, the open paths and
        // File.Exists as a predicate. The result is what gets shown here, so rows follow whatever
        // filtering and ordering ForDisplay applies.
        var recents = VelmeVan.App.Services.RecentDatabases.ForDisplay(
            VelmeVan.App.Services.AppSettingsStore.Current.RecentDatabases,
            openPaths,
            System.IO.File.Exists);

        foreach (var recent in recents)
        {
            // A recent path counts as linked when the stored sync links have a match for it, and
            // linked rows get a marker prefix on their label.
            bool linked = VelmeVan.App.Services.SyncLinkMemory
                .For(VelmeVan.App.Services.AppSettingsStore.Current.SyncLinks, recent) != null;

            var label = EscapeAccessKeys(System.IO.Path.GetFileName(recent));

            var row = new NativeMenuItem(linked ? $"\u2601\uFE0E  {label}" : label);
            // Each lambda captures its own loop value, so every row opens its own path. MainWindow
            // and Shell are checked at click time, because they can change after the submenu is
            // built.
            row.Click += async (_, _) =>
            {
                if (MainWindow == null || Shell == null) return;
                await DatabaseFileCommands.OpenRecentAsync(MainWindow, Shell, recent);
            };
            submenu.Items.Add(row);
        }

        // Disables the submenu when the list is empty, so an empty submenu is never offered.
        item.IsEnabled = recents.Count > 0;
    }

    // NativeMenu is strings, so underscore-as-access-key is spelled by doubling it.
    private static string EscapeAccessKeys(string text)
        => text.Replace("_", "__");

    // Called from the main window when the loaded database changes identity.
    public static void RefreshForCurrentDatabase()
    {
        // Walks backwards so RemoveAt on a collected entry does not shift entries that have not
        // been visited yet. Dead entries are only pruned here, so the list grows with each Build
        // until the next refresh.
        for (int i = Tracked.Count - 1; i >= 0; i--)
        {
            if (Tracked[i].Item.TryGetTarget(out var item))
                Apply(item, Tracked[i].Depends);
            else
                Tracked.RemoveAt(i);
        }
    }


private static bool IsSyncLinked => Vault?.IsSyncLinked == true;

    /// <summary>
    /// Vault is read again on every access, so this reflects the vault current at the moment of the
    /// check, not at build time.
    /// </summary>
    private static bool HasVault => Vault != null;

    /// <summary>
    /// The application-level menu is built separately from Build(), and none of its items are
    /// tracked, so they are never disabled by database state.
    /// </summary>
    public static void AttachToApplication(Application app)
        => NativeMenu.SetMenu(app, BuildAppMenu());

    /// <summary>
    /// Top-level order here is the order the menus appear in the bar. Each submenu builder runs
    /// once per call.
    /// </summary>
    public static NativeMenu Build()
    {
        var fileMenu = new NativeMenuItem(Localisation.Strings.Get("DateiMenu")) { Menu = BuildDateiMenu() };
        var editMenu = new NativeMenuItem(Localisation.Strings.Get("BearbeitenMenu")) { Menu = BuildBearbeitenMenu() };
        var viewMenu = new NativeMenuItem(Localisation.Strings.Get("AnsichtMenu")) { Menu = BuildAnsichtMenu() };
        var extrasMenu = new NativeMenuItem(Localisation.Strings.Get("Extras")) { Menu = BuildExtrasMenu() };
        var helpMenu = new NativeMenuItem(Localisation.Strings.Get("HilfeMenu")) { Menu = BuildHilfeMenu() };

        var menu = new NativeMenu();
        menu.Add(fileMenu);
        menu.Add(editMenu);
        menu.Add(viewMenu);
        menu.Add(extrasMenu);
        menu.Add(helpMenu);
        return menu;
    }

    private static NativeMenu BuildAppMenu()
    {
        var about = new NativeMenuItem(Localisation.Strings.Get("UberVelmeVan"));
        // The handler's task is awaited inside an async void event lambda, so an exception thrown
        // there is not returned to any caller.
        about.Click += async (_, _) =>
        {
            await OnShowAbout();
        };
        var preferences = new NativeMenuItem(Localisation.Strings.Get("EinstellungenMenu"))
        {
            Gesture = new KeyGesture(Key.OemComma, KeyModifiers.Meta)
        };
        preferences.Click += async (_, _) =>
        {
            await OnOpenSettings();
        };
        var checkUpdates = new NativeMenuItem(Localisation.Strings.Get("NachUpdatesSuchen"));
        checkUpdates.Click += async (_, _) =>
        {
            await CheckForUpdatesAsync();
        };
        var quit = new NativeMenuItem(Localisation.Strings.Get("VelmeVanBeenden"))
        {
            Gesture = new KeyGesture(Key.Q, KeyModifiers.Meta)
        };
        // The quit task is discarded, so the click returns at once and the quit continues on its
        // own.
        quit.Click += (_, _) =>
            _ = AppTray.QuitAsync();
        var hide = new NativeMenuItem(Localisation.Strings.Get("VelmeVanAusblenden"))
        {
            Gesture = new KeyGesture(Key.H, KeyModifiers.Meta)
        };
        hide.Click += (_, _) => MacApplicationCommands.Hide();
        var hideOthers = new NativeMenuItem(Localisation.Strings.Get("AndereAusblenden"))
        {
            Gesture = new KeyGesture(Key.H, KeyModifiers.Meta | KeyModifiers.Alt)
        };
        hideOthers.Click += (_, _) => MacApplicationCommands.HideOthers();
        var showAll = new NativeMenuItem(Localisation.Strings.Get("AlleEinblenden"));
        showAll.Click += (_, _) => MacApplicationCommands.ShowAll();

        var appMenu = new NativeMenu();
        appMenu.Add(about);
        appMenu.Add(new NativeMenuItemSeparator());
        appMenu.Add(preferences);
        appMenu.Add(checkUpdates);
        appMenu.Add(new NativeMenuItemSeparator());
        // A disabled item with an empty submenu, kept to fill its slot in the application menu.
        appMenu.Add(new NativeMenuItem(Localisation.Strings.Get("Dienste")) { IsEnabled = false, Menu = new NativeMenu() });
        appMenu.Add(new NativeMenuItemSeparator());
        appMenu.Add(hide);
        appMenu.Add(hideOthers);
        appMenu.Add(showAll);
        appMenu.Add(new NativeMenuItemSeparator());
        appMenu.Add(quit);
        return appMenu;
    }

    private static NativeMenu BuildHilfeMenu()
    {
        var startHelp = new NativeMenuItem(Localisation.Strings.Get("HilfeTitel"))
        { Gesture = new KeyGesture(Key.OemQuestion, KeyModifiers.Meta | KeyModifiers.Shift) };
        startHelp.Click += (_, _) => HelpCommands.Show();

        var helpMenu = new NativeMenu();
        helpMenu.Add(startHelp);

        return helpMenu;
    }

    private static NativeMenu BuildDateiMenu()
    {
        // Save is built with the default header, and Apply replaces it right away with the vault's
        // label when one is open.
        var save = Track(new NativeMenuItem(Localisation.Strings.Get("Speichern"))
        { Gesture = new KeyGesture(Key.S, KeyModifiers.Meta) }, MenuDependency.SaveLabel);
        save.Click += (_, _) => Vault?.SaveCommand.Execute(null);
        var lock_ = Track(new NativeMenuItem(Localisation.Strings.Get("Sperren")), MenuDependency.NeedsVault);
        // Lock goes through the shell's command, while save goes through the active vault's
        // command.
        lock_.Click += (_, _) => Shell?.LockCommand.Execute(null);
        var saveAs = Track(new NativeMenuItem(Localisation.Strings.Get("SpeichernUnter")), MenuDependency.NeedsVault);
        saveAs.Click += async (_, _) => await OnSaveAs();
        var merge = Track(new NativeMenuItem(Localisation.Strings.Get("Zusammenfuhren")), MenuDependency.NeedsVault);
        merge.Click += async (_, _) => await OnMerge();
        var sync = Track(new NativeMenuItem(Localisation.Strings.Get("Synchronisieren"))
        { Gesture = new KeyGesture(Key.S, KeyModifiers.Meta | KeyModifiers.Shift) }, MenuDependency.NeedsLink);
        sync.Click += async (_, _) => await OnSync();
        // The set-up and connect items are not tracked, so they stay enabled with no database
        // open. Their handlers check only the window and, where needed, the shell.
        var setUpSync = new NativeMenuItem(Localisation.Strings.Get("MitOneDriveSharePointOderTeams"));
        setUpSync.Click += async (_, _) => await OnSetUpSync();
        var setUpNextcloud = new NativeMenuItem(Localisation.Strings.Get("MitNextcloudVerbinden"));
        setUpNextcloud.Click += async (_, _) => await OnSetUpNextcloud();
        var connectServer = new NativeMenuItem(Localisation.Strings.Get("MitVelmeVanServerVerbinden"));
        connectServer.Click += async (_, _) => await OnConnectToServer();
        var unlinkSync = Track(new NativeMenuItem(Localisation.Strings.Get("VerknupfungAufheben")), MenuDependency.NeedsLink);
        unlinkSync.Click += async (_, _) => await OnUnlinkSync();
        var dbSettings = Track(new NativeMenuItem(Localisation.Strings.Get("DatenbankEinstellungen2")), MenuDependency.NeedsVault);
        var closeDb = Track(new NativeMenuItem(Localisation.Strings.Get("DatenbankSchliessen")), MenuDependency.NeedsVault);
        closeDb.Click += async (_, _) => await OnCloseDatabase();
        dbSettings.Click += async (_, _) => await OnDatabaseSettings();
        var newDb = new NativeMenuItem(Localisation.Strings.Get("NeueDatenbank"));
        newDb.Click += async (_, _) => await OnNewDatabase();
        // The recent submenu is filled by Apply during Track, and refilled on every later refresh.
        var recentMenu = Track(new NativeMenuItem(Localisation.Strings.Get("ZuletztVerwendetMenu")) { Menu = new NativeMenu() }, MenuDependency.RecentList);
        var openDb = new NativeMenuItem(Localisation.Strings.Get("DatenbankOffnen"));
        openDb.Click += async (_, _) => await OnOpenDatabase();

        // Display order is set by the Add calls below, not by the order in which the items were
        // created above.
        var bar = new NativeMenu();
        bar.Add(newDb);
        bar.Add(openDb);
        bar.Add(recentMenu);
        bar.Add(setUpSync);
        bar.Add(setUpNextcloud);
        bar.Add(connectServer);
        bar.Add(new NativeMenuItemSeparator());
        bar.Add(save);
        bar.Add(saveAs);
        bar.Add(new NativeMenuItemSeparator());
        bar.Add(merge);
        bar.Add(new NativeMenuItemSeparator());
        bar.Add(sync);
        bar.Add(unlinkSync);
        bar.Add(new NativeMenuItemSeparator());
        bar.Add(dbSettings);
        bar.Add(new NativeMenuItemSeparator());
        bar.Add(lock_);
        bar.Add(closeDb);
        return bar;
    }

    private static NativeMenu BuildBearbeitenMenu()
    {
        var search = new NativeMenuItem(Localisation.Strings.Get("Suchen"))
        { Gesture = new KeyGesture(Key.F, KeyModifiers.Meta) };
        // Search has no dependency, but it does nothing while no vault is open because of the
        // null-conditional call.
        search.Click += (_, _) => Vault?.RequestSearchFocus();
        var advSearch = new NativeMenuItem(Localisation.Strings.Get("Detailsuche2"))
        { Gesture = new KeyGesture(Key.F, KeyModifiers.Meta | KeyModifiers.Shift) };
        advSearch.Click += async (_, _) => await OnAdvancedSearch();
        var newEntry = Track(new NativeMenuItem(Localisation.Strings.Get("NeuerEintragDialog")), MenuDependency.NeedsVault);
        newEntry.Click += async (_, _) => await OnNewEntry();
        var newGroup = Track(new NativeMenuItem(Localisation.Strings.Get("NeueGruppeDialog")), MenuDependency.NeedsVault);
        newGroup.Click += async (_, _) => await OnNewGroup();
        var editEntry = Track(new NativeMenuItem(Localisation.Strings.Get("EintragBearbeitenDialog")), MenuDependency.NeedsEntry);
        editEntry.Click += async (_, _) => await OnEditEntry();
        var duplicateEntry = Track(new NativeMenuItem(Localisation.Strings.Get("EintragDuplizieren")), MenuDependency.NeedsEntry);
        duplicateEntry.Click += async (_, _) => await OnDuplicateEntry();
        var deleteEntry = Track(new NativeMenuItem(Localisation.Strings.Get("EintragLoschen")), MenuDependency.NeedsEntry);
        deleteEntry.Click += async (_, _) => await OnDeleteEntry();

        var editMenu = new NativeMenu();
        editMenu.Add(newEntry);
        editMenu.Add(newGroup);
        editMenu.Add(new NativeMenuItemSeparator());
        editMenu.Add(editEntry);
        editMenu.Add(duplicateEntry);
        editMenu.Add(deleteEntry);
        editMenu.Add(new NativeMenuItemSeparator());
        // The username, password and URL are read from the editor, but the OTP is read from the
        // selected entry. That is why the OTP item is gated on NeedsTotp instead of NeedsEntry.
        editMenu.Add(CopyItem("BenutzernameKopieren", v => v.Editor?.UserName, "Benutzername", MenuDependency.NeedsEntry));
        editMenu.Add(CopyItem("PasswortKopieren", v => v.Editor?.Password, "Kennwort", MenuDependency.NeedsEntry));
        editMenu.Add(CopyItem("OTPKopieren", v => v.SelectedEntry?.TotpCode, "OTP", MenuDependency.NeedsTotp));
        editMenu.Add(CopyItem("URLKopieren", v => v.Editor?.Url, "URL", MenuDependency.NeedsEntry));
        editMenu.Add(new NativeMenuItemSeparator());
        editMenu.Add(search);
        editMenu.Add(advSearch);
        return editMenu;
    }

    // Each copies with a timeout, so the value does not stay on the clipboard.
    private static NativeMenuItem CopyItem(
        string labelKey, Func<VaultViewModel, string?> read, string fieldKey,
        MenuDependency depends)
    {
        var item = Track(new NativeMenuItem(Localisation.Strings.Get(labelKey)), depends);
        item.Click += (_, _) =>
        {
            // Both checks run at click time. A null read result is copied as an empty string
            // rather than skipped.
            if (MainWindow == null || Vault == null) return;
            ClipboardTimeoutHelper.CopyWithTimeout(
                MainWindow, read(Vault) ?? string.Empty, Localisation.Strings.Get(fieldKey));
        };
        return item;
    }

    private static async Task OnNewEntry()
    {
        if (MainWindow == null || Vault == null) return;
        // Creates an entry with no title seed and without saving afterwards, so the database stays
        // unsaved until the user saves it.
        await EntryDialogCommands.CreateAsync(MainWindow, Vault, titleSeed: null, saveAfterwards: false);
    }

    private static async Task OnNewGroup()
    {
        if (MainWindow == null || Vault == null) return;
        await EntryDialogCommands.CreateGroupAsync(MainWindow, Vault);
    }

    private static async Task OnEditEntry()
    {
        if (MainWindow == null || Vault == null) return;
        // Passes null as the entry, so which entry gets edited is left to EditAsync.
        await EntryDialogCommands.EditAsync(MainWindow, Vault, null, saveAfterwards: false);
    }

    private static async Task OnDuplicateEntry()
    {
        if (MainWindow == null || Vault == null) return;
        await EntryDialogCommands.DuplicateAsync(MainWindow, Vault);
    }

    private static async Task OnDeleteEntry()
    {
        if (MainWindow == null || Vault == null) return;
        await EntryDialogCommands.DeleteAsync(MainWindow, Vault);
    }

    private static async Task OnAdvancedSearch()
    {
        if (MainWindow == null || Vault == null) return;
        await SearchCommands.ShowAdvancedSearchAsync(MainWindow, Vault);
    }

    private static NativeMenu BuildAnsichtMenu()
    {
        var columnPicker = new NativeMenuItem(Localisation.Strings.Get("SpaltenKonfigurieren2"));
        // Column configuration is not tracked, so it stays enabled without a vault. Its handler
        // then returns without opening anything.
        columnPicker.Click += (_, _) => OnPickColumns();
        var fieldSchema = Track(new NativeMenuItem(Localisation.Strings.Get("EigeneFelderMenu")), MenuDependency.NeedsVault);
        fieldSchema.Click += async (_, _) => await OnFieldSchema();

        var viewMenu = new NativeMenu();
        viewMenu.Add(columnPicker);
        viewMenu.Add(fieldSchema);
        return viewMenu;
    }

    private static NativeMenu BuildExtrasMenu()
    {
        var generator = new NativeMenuItem(Localisation.Strings.Get("PasswortGenerator2"));
        generator.Click += async (_, _) => await OnOpenPasswordGenerator();

        var extrasMenu = new NativeMenu();
        extrasMenu.Add(generator);
        return extrasMenu;
    }

    /// <summary>
    /// Derived on every access from the window's DataContext. If the DataContext is not a
    /// MainWindowViewModel, both this and Shell are null.
    /// </summary>
    private static VaultViewModel? Vault =>
        (MainWindow?.DataContext as MainWindowViewModel)?.Vault;

    private static MainWindowViewModel? Shell => MainWindow?.DataContext as MainWindowViewModel;

    private static async Task OnNewDatabase()
    {
        if (MainWindow == null || Shell == null) return;
        await DatabaseFileCommands.NewDatabaseIntoTabAsync(MainWindow, Shell);
    }

    private static async Task OnOpenDatabase()
    {
        if (MainWindow == null || Shell == null) return;
        await DatabaseFileCommands.OpenDatabaseIntoTabAsync(MainWindow, Shell);
    }

    private static async Task OnSaveAs()
    {
        if (MainWindow == null || Vault == null) return;
        await DatabaseFileCommands.SaveAsAsync(MainWindow, Vault);
    }

    private static async Task OnMerge()
    {
        if (MainWindow == null || Vault == null) return;
        await DatabaseFileCommands.MergeAsync(MainWindow, Vault);
    }

    private static async Task OnSync()
    {
        if (MainWindow == null || Vault == null) return;
        await SyncCommands.SyncAsync(MainWindow, Vault);
    }

    private static async Task OnCloseDatabase()
    {
        // Unlike the other database handlers, this checks only the window and leaves the
        // no-database case to CloseActiveDatabaseAsync.
        if (MainWindow is { } mainWindow)
            await mainWindow.CloseActiveDatabaseAsync();
    }

    private static async Task OnConnectToServer()
    {
        if (MainWindow == null) return;
        await SyncCommands.ConnectToServerAsync(MainWindow);
    }

    private static async Task OnSetUpSync()
    {
        if (MainWindow == null || Shell == null) return;
        await SyncCommands.SetUpAsync(MainWindow, Shell);
    }

    private static async Task OnSetUpNextcloud()
    {
        if (MainWindow == null || Shell == null) return;
        await SyncCommands.SetUpNextcloudAsync(MainWindow, Shell);
    }

    private static async Task OnUnlinkSync()
    {
        if (MainWindow == null || Vault == null) return;
        await SyncCommands.UnlinkAsync(MainWindow, Vault);
    }

    private static async Task OnDatabaseSettings()
    {
        if (MainWindow == null || Vault == null) return;
        await DatabaseFileCommands.ShowDatabaseSettingsAsync(MainWindow, Vault);
    }

    private static async Task OnFieldSchema()
    {
        if (MainWindow == null || Vault == null) return;
        await DatabaseFileCommands.ShowFieldSchemaAsync(MainWindow, Vault);
    }

    /// <summary>
    /// This is public, unlike the other handlers, so it can be called outside the menu as well as
    /// from the application menu item.
    /// </summary>
    public static async Task CheckForUpdatesAsync()
    {
        if (MainWindow == null || Shell == null) return;
        await UpdateCommands.CheckManuallyAsync(MainWindow, Shell);
    }

    private static async Task OnOpenSettings()
    {
        if (MainWindow == null) return;
        // The language is captured before the dialog opens, so that afterwards OfferIfChangedAsync
        // can compare it with the language chosen in the dialog.
        var language = LanguageRestart.CurrentLanguage;
        await SettingsCommands.ShowAsync(MainWindow);
        // Display settings take effect on the open database right away rather
        // than on next open — settings are already saved at this point.
        Vault?.RefreshDisplaySettings();
        // Runs after the display refresh, so the open vault already shows the new display settings
        // when a restart is offered.
        await LanguageRestart.OfferIfChangedAsync(MainWindow, language, MainWindow.DataContext as MainWindowViewModel);
    }

    private static void OnPickColumns()
    {
        // The vault is read once into a local, so the null check and the column list use the same
        // instance.
        var vault = Vault;
        if (MainWindow == null || vault == null) return;
        // The dialog task is not awaited, so this method returns as soon as the dialog has been
        // shown.
        new ColumnPickerWindow(vault.Columns).ShowDialog(MainWindow);
    }

    private static async Task OnOpenPasswordGenerator()
    {
        if (MainWindow == null) return;
        await PasswordGeneratorCommands.OpenAndCopyAsync(MainWindow);
    }


    private static async Task OnShowAbout()
    {
        if (MainWindow is null) return;
        await new AboutWindow().ShowDialog(MainWindow);
    }

    /// <summary>
    /// Selects which property Apply updates for a tracked item: enabled state, visibility, save
    /// header, or recent list contents.
    /// </summary>
    private enum MenuDependency
    {
        NeedsVault = 0,
        NeedsLink = 1,
        SaveLabel = 2,
        RecentList = 3,
        NeedsEntry = 4,
        NeedsTotp = 5,
    }
}
