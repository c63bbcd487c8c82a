using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Security;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;

namespace VelmeVan.Tests;

/// <summary>Runs alone: these jobs change the process-wide settings (last and recent databases, key files).</summary>
[CollectionDefinition(nameof(DatabaseJobTests), DisableParallelization = true)]
public sealed class DatabaseJobCollection;

/// <summary>Jobs A (databases and the vault) as the app joins them: a shown main window with its tabs, the
/// master-key, settings and question dialogs answered on the headless platform. The file pickers in front of
/// create, open, save as and merge have no headless stand-in, so those jobs start at the call the picker leads to.</summary>
[Collection(nameof(DatabaseJobTests))]
public sealed class DatabaseJobTests
{
    const string Pw = "pw1";
    static AppSettings S => AppSettingsStore.Current;

    /// <summary>One test's world: a folder, a shown main window; the settings put back on Dispose.</summary>
    sealed class World : IDisposable
    {
        readonly string _json = JsonSerializer.Serialize(S);
        public readonly string Dir = Directory.CreateTempSubdirectory("velmevan-a-").FullName;
        public readonly MainWindowViewModel Shell = new();
        public MainWindow Window = null!;

        public World(bool show = true)
        {
            (S.IsUpdateCheckEnabled, S.LastDatabasePath) = (false, "");
            if (show) Show();
        }

        public void Show()
        {
            Window = new MainWindow { DataContext = Shell };
            Window.Show();
            Settle();
        }

        public string P(string name) => Path.Combine(Dir, name);

        /// <summary>A new database with these entries, saved, open in a new tab.</summary>
        public VaultViewModel NewVault(string name, string? keyFile = null, params string[] titles)
        {
            var session = new DatabaseSession();
            session.New(P(name), Pw, keyFile);
            Shell.AddTab(session);
            foreach (var title in titles) Add(Shell.Vault!, title);
            Shell.Vault!.SaveCommand.Execute(null);
            return Shell.Vault;
        }

        public void Dispose()
        {
            Window?.Close();
            var old = JsonSerializer.Deserialize<AppSettings>(_json)!;
            // The saved values are copied back onto the live Current object, property by property,
            // because the tests read and change that same instance.
            foreach (var p in typeof(AppSettings).GetProperties().Where(p => p.CanWrite)) p.SetValue(S, p.GetValue(old));
            AppSettingsStore.Save();
        }
    }

    static void Settle()
    {
        // Jobs are run again after the forced render tick, so work posted by layout or rendering
        // also finishes.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    static async Task Until(Func<bool> done, int seconds = 10)
    {
        // Polls every 20 ms, settling the UI on each round, and throws TimeoutException once the
        // limit has passed.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20))
        {
            Settle();
            if (DateTime.UtcNow > end) throw new TimeoutException();
        }
    }

    static async Task<T> Next<T>(Window owner) where T : Window
    {
        T? found = null;
        // The newest visible owned window of that type is taken, so an earlier closed or hidden
        // one is not matched.
        await Until(() => (found = owner.OwnedWindows.OfType<T>().LastOrDefault(w => w.IsVisible)) is not null);
        return found!;
    }

    /// <summary>Clicks the button that shows this text, as content or in a text block inside.</summary>
    static void Click(Visual root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && (Equals(b.Content, text)
            || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text)))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Answer(Window owner, string titleKey, string buttonKey)
    {
        AppDialogWindow? dialog = null;
        // Dialogs are matched by their localised title, so this needs the same Strings table as
        // the app.
        await Until(() => (dialog = owner.OwnedWindows.OfType<AppDialogWindow>().FirstOrDefault(d => d.Title == Strings.Get(titleKey))) is not null);
        Click(dialog!, Strings.Get(buttonKey));
    }

    static async Task<MasterKeyWindow> Enter(Window owner, string password, string? confirm = null)
    {
        var prompt = await Next<MasterKeyWindow>(owner);
        prompt.FindControl<TextBox>("PasswordBox")!.Text = password;
        // With no confirm given, the box is set to null.
        prompt.FindControl<TextBox>("ConfirmBox")!.Text = confirm;
        Click(prompt, Strings.Get("OK"));
        Settle();
        return prompt;
    }

    static void ClearKeyFile(MasterKeyWindow prompt) =>
        prompt.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == Strings.Get("SchluesseldateiEntfernen"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static void Add(VaultViewModel vault, string title) =>
        vault.AddEntryIn(null).Strings.Set(PwDefs.TitleField, new ProtectedString(false, title));

    static PwDatabase Open(string path, string password, string? keyFile = null)
    {
        var session = new DatabaseSession();
        session.Open(path, password, keyFile);
        return session.Database;
    }

    static string[] Titles(PwDatabase db) =>
        [.. db.RootGroup.GetEntries(true).Select(e => e.Strings.ReadSafe(PwDefs.TitleField)).Order()];

    static string[] Titles(VaultViewModel vault) => [.. vault.Entries.Select(e => e.Title).Order()];

    static string KeyFile(World w)
    {
        var key = w.P("key.keyx");
        KcpKeyFile.Create(key, null);
        return key;
    }

    // ---- the jobs ----

    [AvaloniaFact]
    public void CreateDatabase_WithPasswordAndNewKeyFile_TabOpens_SavedFileNeedsBoth()
    {
        using var w = new World();
        var key = KeyFile(w);
        var session = new DatabaseSession();
        session.New(w.P("Neu.kdbx"), Pw, key);
        w.Shell.AddTab(session);
        Add(w.Shell.Vault!, "Mail");

        Assert.Equal("Neu", w.Shell.SelectedTab!.Header);
        // A new database is only written on the first save.
        Assert.False(File.Exists(w.P("Neu.kdbx")));
        w.Shell.Vault!.SaveCommand.Execute(null);
        Assert.Equal(["Mail"], Titles(Open(w.P("Neu.kdbx"), Pw, key)));
        // Both parts of the composite key are required; either one alone is refused.
        Assert.Throws<InvalidCompositeKeyException>(() => Open(w.P("Neu.kdbx"), Pw));
        Assert.Throws<InvalidCompositeKeyException>(() => Open(w.P("Neu.kdbx"), "", key));
    }

    [AvaloniaFact]
    public async Task OpenDatabase_PromptHasTheRememberedKeyFile_WrongPasswordReportedAsSuch()
    {
        using var w = new World();
        var key = KeyFile(w);
        w.NewVault("A.kdbx", key, "Mail");
        w.Shell.CloseTab(w.Shell.Tabs[0]);
        // The remembered key file must be preset in the open prompt (checked at 699).
        KeyFileMemory.Remember(S.KeyFiles, w.P("A.kdbx"), key);

        var job = DatabaseFileCommands.OpenRecentAsync(w.Window, w.Shell, w.P("A.kdbx"));
        var prompt = await Enter(w.Window, "falsch");
        Assert.Equal(key, prompt.KeyFilePath);
        var error = await Next<AppDialogWindow>(w.Window);
        Assert.Equal(Strings.Get("FehlerOffnenFehlgeschlagen"), error.Title);
        Assert.Contains(new InvalidCompositeKeyException().Message, string.Join(" ",
            error.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)));
        Click(error, Strings.Get("OK"));
        Assert.False(await job);
        // A failed open still leaves the database as a locked tab, but it is not added to the
        // recent list.
        Assert.True(w.Shell.SelectedTab!.IsLocked);
        Assert.DoesNotContain(w.P("A.kdbx"), S.RecentDatabases);
    }

    [AvaloniaFact]
    public async Task OpenRecentFromTheStartPage_VanishedFileLeavesTheList_OpenedOneComesFirst()
    {
        using var w = new World();
        w.NewVault("A.kdbx", null, "Mail");
        w.NewVault("Weg.kdbx");
        // Weg.kdbx is listed first and then deleted. Clicking its row drops it from the settings
        // and the start screen without a prompt.
        S.RecentDatabases = [w.P("Weg.kdbx"), w.P("A.kdbx")];
        while (w.Shell.Tabs.Count > 0) w.Shell.CloseTab(w.Shell.Tabs[0]);
        File.Delete(w.P("Weg.kdbx"));
        Settle();
        var start = w.Window.GetVisualDescendants().OfType<StartView>().Single();
        void Row(string name) => start.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Tag, w.P(name)))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Row("Weg.kdbx");
        Settle();
        Assert.Equal([w.P("A.kdbx")], S.RecentDatabases);
        Assert.Equal([w.P("A.kdbx")], w.Shell.StartScreen.Recent.Select(r => r.Path));

        Row("A.kdbx");
        await Enter(w.Window, Pw);
        await Until(() => w.Shell.Vault is not null);
        Assert.Equal(["Mail"], Titles(w.Shell.Vault!));
        Assert.Equal(w.P("A.kdbx"), S.LastDatabasePath);
        // Opening a path that is already open reports success without adding a second tab.
        Assert.True(await DatabaseFileCommands.OpenRecentAsync(w.Window, w.Shell, w.P("A.kdbx")));
        Assert.Single(w.Shell.Tabs);
    }

    [AvaloniaFact]
    public async Task StartUp_ReopensTheLastDatabase()
    {
        // The window is not shown yet, so LastDatabasePath can be set first. Showing the window
        // then prompts for that file by name.
        using var w = new World(show: false);
        w.NewVault("Zuletzt.kdbx", null, "Mail");
        w.Shell.CloseTab(w.Shell.Tabs[0]);
        S.LastDatabasePath = w.P("Zuletzt.kdbx");

        w.Show();
        var prompt = await Enter(w.Window, Pw);
        Assert.Contains(prompt.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == Strings.Format("PromptMasterPasswortFur", "Zuletzt.kdbx"));
        await Until(() => w.Shell.Vault is not null);
        Assert.Equal(["Mail"], Titles(w.Shell.Vault!));
    }

    [AvaloniaFact]
    public void Tabs_EachKeepsItsGroupAndEntries_WhenSwitchingBackAndForth()
    {
        using var w = new World();
        var a = w.NewVault("A.kdbx", null, "Mail");
        var b = w.NewVault("B.kdbx", null, "Bank", "Shop");
        Settle();
        Assert.True(w.Shell.HasMultipleTabs);

        w.Shell.SelectedTab = w.Shell.Tabs[0];
        Settle();
        w.Shell.SelectedTab = w.Shell.Tabs[1];
        Settle();
        var tree = w.Window.GetVisualDescendants().OfType<VaultView>().Single().FindControl<TreeView>("GroupTree")!;
        Assert.Same(b, w.Shell.Vault);
        // After switching away and back, each vault keeps its own selected group and entries.
        Assert.Same(b.Root, tree.SelectedItem);
        Assert.Equal(["Bank", "Shop"], Titles(b));
        Assert.Same(a.Root, a.SelectedGroup);
        Assert.Equal(["Mail"], Titles(a));
    }

    [AvaloniaFact]
    public void Save_TakesInWhatChangedOnDiskFirst()
    {
        using var w = new World();
        var vault = w.NewVault("A.kdbx", null, "Mail");
        var other = new DatabaseSession();
        other.Open(w.P("A.kdbx"), Pw);
        var theirs = new PwEntry(true, true);
        theirs.Strings.Set(PwDefs.TitleField, new ProtectedString(false, "Theirs"));
        other.Database.RootGroup.AddEntry(theirs, true);
        // Another session adds "Theirs" on disk. Saving merges it first, giving three entries in
        // memory and in the file, with a status that names the merge.
        other.Save();

        Add(vault, "Mine");
        vault.SaveCommand.Execute(null);
        Assert.Equal(Strings.Format("StatusGespeichertMitExtern", "A.kdbx"), StatusMessage.Instance.Text);
        Assert.False(vault.IsDirty);
        Assert.Equal(["Mail", "Mine", "Theirs"], Titles(vault));
        Assert.Equal(["Mail", "Mine", "Theirs"], Titles(Open(w.P("A.kdbx"), Pw)));
    }

    [AvaloniaFact]
    public void SaveAs_WritesTheNewFile_AndMovesWhatWasRememberedForTheOldPath()
    {
        using var w = new World();
        var key = KeyFile(w);
        var vault = w.NewVault("A.kdbx", key, "Mail");
        KeyFileMemory.Remember(S.KeyFiles, w.P("A.kdbx"), key);
        RecentDatabases.Remember(S.RecentDatabases, w.P("A.kdbx"));

        vault.SaveAs(w.P("B.kdbx"));
        Assert.Equal("B", w.Shell.SelectedTab!.Header);
        Assert.Equal(["Mail"], Titles(Open(w.P("B.kdbx"), Pw, key)));
        Assert.Equal(w.P("B.kdbx"), S.LastDatabasePath);
        Assert.Equal(w.P("B.kdbx"), S.RecentDatabases[0]);
        Assert.DoesNotContain(w.P("A.kdbx"), S.RecentDatabases);
        Assert.Equal(key, KeyFileMemory.For(S.KeyFiles, w.P("B.kdbx")));
        Assert.Null(KeyFileMemory.For(S.KeyFiles, w.P("A.kdbx")));
    }

    [AvaloniaFact]
    public void Merge_BringsTheOtherFilesEntries_UnsavedUntilSave()
    {
        using var w = new World();
        w.NewVault("A.kdbx", null, "Mail");
        var b = w.NewVault("B.kdbx", null, "Bank");

        // A wrong password throws; only the merge with the right key adds Mail.
        Assert.Throws<InvalidCompositeKeyException>(() => b.MergeFrom(w.P("A.kdbx"), "falsch"));
        b.MergeFrom(w.P("A.kdbx"), Pw);
        Assert.True(b.IsDirty);
        Assert.Equal(["Bank", "Mail"], Titles(b));
        // A merge changes memory only; the file keeps "Bank" alone until saved.
        Assert.Equal(["Bank"], Titles(Open(w.P("B.kdbx"), Pw)));
        b.SaveCommand.Execute(null);
        Assert.Equal(["Bank", "Mail"], Titles(Open(w.P("B.kdbx"), Pw)));
    }

    [AvaloniaFact]
    public async Task ChangeSavedElsewhere_AppearsInTheOpenVaultByItself()
    {
        using var w = new World();
        var vault = w.NewVault("A.kdbx", null, "Mail");
        var other = new DatabaseSession();
        other.Open(w.P("A.kdbx"), Pw);
        other.Database.RootGroup.Entries.First().Strings.Set(PwDefs.TitleField, new ProtectedString(false, "Post"));
        // Touch marks the entry as newer, so the external version wins the merge. Until is needed
        // because the open vault picks the change up by itself.
        other.Database.RootGroup.Entries.First().Touch(true);
        other.Save();

        await Until(() => Titles(vault).SequenceEqual(["Post"]));
        Assert.Equal(Strings.Format("ExternGeaendertUebernommen", "A.kdbx"), StatusMessage.Instance.Text);
        Assert.False(vault.IsDirty);
    }

    [AvaloniaFact]
    public async Task CloseTabWithUnsavedChanges_CancelAndFailedSaveKeepIt_SaveWritesAndCloses()
    {
        using var w = new World();
        var vault = w.NewVault("A.kdbx");
        Add(vault, "Mail");
        Assert.True(w.Shell.SelectedTab!.IsDirty);

        var job = w.Window.CloseActiveDatabaseAsync();
        await Answer(w.Window, "TitelUngespeicherteAnderungen", "Abbrechen");
        await job;
        Assert.Single(w.Shell.Tabs);

        // A save that fails keeps the tab and its unsaved entry.
        Directory.Move(w.Dir, w.Dir + ".weg");
        try
        {
            job = w.Window.CloseActiveDatabaseAsync();
            await Answer(w.Window, "TitelUngespeicherteAnderungen", "Speichern");
            await job;
        }
        finally
        {
            Directory.Move(w.Dir + ".weg", w.Dir);
        }
        Assert.Single(w.Shell.Tabs);
        Assert.True(w.Shell.SelectedTab!.IsDirty);
        Assert.Equal(["Mail"], Titles(vault));

        job = w.Window.CloseActiveDatabaseAsync();
        await Answer(w.Window, "TitelUngespeicherteAnderungen", "Speichern");
        await job;
        Settle();
        Assert.Empty(w.Shell.Tabs);
        // Closing the last tab brings back the start view.
        Assert.NotEmpty(w.Window.GetVisualDescendants().OfType<StartView>());
        Assert.Equal(["Mail"], Titles(Open(w.P("A.kdbx"), Pw)));
    }

    [AvaloniaFact]
    public void LockByHand_SavesFirst_ThenShowsTheLockedCard()
    {
        using var w = new World();
        var vault = w.NewVault("A.kdbx");
        Add(vault, "Mail");

        // Locking by hand saves first, so the new entry is in the file afterwards.
        w.Shell.LockCommand.Execute(null);
        Settle();
        Assert.True(w.Shell.SelectedTab!.IsLocked);
        Assert.False(w.Shell.Tabs[0].Session.IsOpen);
        Assert.Single(w.Window.GetVisualDescendants().OfType<LockedView>());
        Assert.Equal(["Mail"], Titles(Open(w.P("A.kdbx"), Pw)));
    }

    [AvaloniaFact]
    public void IdleLock_WhenSavingFails_KeepsAnEncryptedCopy_MergedBackOnUnlock()
    {
        using var w = new World();
        var vault = w.NewVault("A.kdbx", null, "Mail");
        Add(vault, "Pending");
        // The copy's path is taken before the folder moves; it lies in the recovery folder, not
        // beside the database.
        var copy = UnsavedRecovery.PathFor(w.P("A.kdbx"), DatabaseTabViewModel.RecoveryDirectory);

        Directory.Move(w.Dir, w.Dir + ".weg");
        try
        {
            Assert.Equal(1, w.Shell.LockAfterIdle());
        }
        finally
        {
            Directory.Move(w.Dir + ".weg", w.Dir);
        }
        Assert.True(w.Shell.SelectedTab!.IsLocked);
        Assert.Equal(Strings.Get("StatusGesperrtMitSicherung"), StatusMessage.Instance.Text);
        Assert.True(File.Exists(copy));
        // The copy is encrypted, so the entry title does not appear in its text.
        Assert.DoesNotContain("Pending", File.ReadAllText(copy));

        // Unlocking merges the copy back, leaves the vault dirty because the entry is still
        // unsaved, and deletes the copy.
        w.Shell.SelectedTab.Unlock(Pw, null);
        Assert.Equal(["Mail", "Pending"], Titles(w.Shell.Vault!));
        Assert.True(w.Shell.Vault!.IsDirty);
        Assert.False(File.Exists(copy));
    }

    [AvaloniaFact]
    public async Task Unlock_WrongPasswordInRed_ThenPasswordWithRememberedKeyFileOpens()
    {
        using var w = new World();
        var key = KeyFile(w);
        w.NewVault("A.kdbx", key, "Mail");
        KeyFileMemory.Remember(S.KeyFiles, w.P("A.kdbx"), key);
        w.Shell.LockCommand.Execute(null);
        Settle();
        var locked = w.Window.GetVisualDescendants().OfType<LockedView>().Single();

        Click(locked, Strings.Get("Entsperren"));
        var prompt = await Enter(w.Window, "falsch");
        Assert.Equal(key, prompt.KeyFilePath);
        var error = locked.FindControl<TextBlock>("ErrorText")!;
        await Until(() => error.IsVisible);
        // StartsWith because the message is followed by the error's details.
        Assert.StartsWith(Strings.Get("FehlerEntsperrenFehlgeschlagen"), error.Text);
        Assert.True(w.Shell.SelectedTab!.IsLocked);

        Click(locked, Strings.Get("Entsperren"));
        await Enter(w.Window, Pw);
        await Until(() => w.Shell.Vault is not null);
        Assert.Equal(["Mail"], Titles(w.Shell.Vault!));
    }

    [AvaloniaFact]
    public async Task DatabaseSettings_OkAppliesEveryField_SavedInTheFile()
    {
        using var w = new World();
        var vault = w.NewVault("A.kdbx");
        var job = DatabaseFileCommands.ShowDatabaseSettingsAsync(w.Window, vault);
        var window = await Next<DatabaseSettingsWindow>(w.Window);
        var s = (DatabaseSettingsViewModel)window.DataContext!;
        (s.Name, s.Description, s.DefaultUserName) = ("Arbeit", "Team", "anna");
        (s.IsRecycleBinEnabled, s.IsCompressed) = (false, false);
        (s.MaintenanceHistoryDays, s.HistoryMaxItems, s.IsHistorySizeLimited) = (30, 12, false);
        (s.IsMasterKeyChangeRecommended, s.MasterKeyChangeRecommendedDays) = (true, 90);
        Click(window, Strings.Get("OK"));
        await job;
        Assert.True(vault.IsDirty);

        vault.SaveCommand.Execute(null);
        var db = Open(w.P("A.kdbx"), Pw);
        Assert.Equal(("Arbeit", "Team", "anna"), (db.Name, db.Description, db.DefaultUserName));
        Assert.Equal((false, PwCompressionAlgorithm.None), (db.RecycleBinEnabled, db.Compression));
        // An unticked size limit is stored as -1, so 30 days, 12 items and -1 are expected.
        Assert.Equal((30u, 12, -1L), (db.MaintenanceHistoryDays, db.HistoryMaxItems, db.HistoryMaxSize));
        // Only the recommendation was set; MasterKeyChangeForce stays at -1.
        Assert.Equal((90L, -1L), (db.MasterKeyChangeRec, db.MasterKeyChangeForce));
    }

    [AvaloniaFact]
    public async Task ChangeMasterKey_FromDatabaseSettings_OldKeyNoLongerOpensAfterSave()
    {
        using var w = new World();
        var key = KeyFile(w);
        var vault = w.NewVault("A.kdbx", key, "Mail");
        KeyFileMemory.Remember(S.KeyFiles, w.P("A.kdbx"), key);
        var job = DatabaseFileCommands.ShowDatabaseSettingsAsync(w.Window, vault);
        var window = await Next<DatabaseSettingsWindow>(w.Window);

        // The second tab holds the change-master-key button.
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        Settle();
        Click(window, Strings.Get("HauptkennwortAendern"));
        var prompt = await Next<MasterKeyWindow>(window);
        Assert.Equal(key, prompt.KeyFilePath);
        // Clearing the preset key file makes the new key password-only, so the remembered key file
        // is forgotten (checked at 996).
        ClearKeyFile(prompt);
        await Enter(window, "neu", "neu");
        await Answer(window, "TitelHauptkennwortGeaendert", "OK");
        await Until(() => ((DatabaseSettingsViewModel)window.DataContext!).WasMasterKeyChanged);
        Click(window, Strings.Get("OK"));
        await job;
        Assert.Null(KeyFileMemory.For(S.KeyFiles, w.P("A.kdbx")));

        // The new key applies in memory only; the file keeps the old key until saved.
        Assert.Equal(["Mail"], Titles(Open(w.P("A.kdbx"), Pw, key)));
        vault.SaveCommand.Execute(null);
        Assert.Throws<InvalidCompositeKeyException>(() => Open(w.P("A.kdbx"), Pw, key));
        Assert.Equal(["Mail"], Titles(Open(w.P("A.kdbx"), "neu")));
    }

    [AvaloniaFact]
    public async Task MasterKeyWindow_NeedsPasswordOrKeyFile_ClearedKeyFileGone_KeyFileAloneIsAKey()
    {
        using var w = new World();
        var key = KeyFile(w);
        var prompt = MasterKeyWindow.Create("Neu", requireConfirmation: true);
        var result = prompt.ShowDialog<string?>(w.Window);
        Settle();
        var error = prompt.FindControl<TextBlock>("ErrorText")!;

        Click(prompt, Strings.Get("OK"));
        // Empty password and no key file is refused before any mismatch check.
        Assert.Equal(Strings.Get("BitteKennwortOderSchluesseldatei"), error.Text);
        prompt.FindControl<TextBox>("PasswordBox")!.Text = "a";
        prompt.FindControl<TextBox>("ConfirmBox")!.Text = "b";
        Click(prompt, Strings.Get("OK"));
        Assert.Equal(Strings.Get("TextPassworterStimmenNichtKurz"), error.Text);

        prompt.PresetKeyFile(key);
        Settle();
        ClearKeyFile(prompt);
        Assert.Null(prompt.KeyFilePath);
        Assert.Empty(prompt.FindControl<TextBox>("KeyFileBox")!.Text!);

        prompt.PresetKeyFile(key);
        // An empty password with a key file is accepted and returns "" rather than null. The key
        // file alone is then the key.
        prompt.FindControl<TextBox>("PasswordBox")!.Text = prompt.FindControl<TextBox>("ConfirmBox")!.Text = "";
        Click(prompt, Strings.Get("OK"));
        Assert.Equal("", await result);
        var session = new DatabaseSession();
        session.New(w.P("Nur.kdbx"), "", prompt.KeyFilePath);
        session.Save();
        Assert.Empty(Titles(Open(w.P("Nur.kdbx"), "", key)));
        Assert.Throws<InvalidCompositeKeyException>(() => Open(w.P("Nur.kdbx"), "x", key));
    }

    // ---- rules, branches and error paths the jobs rest on ----

    [AvaloniaFact]
    public void FileReKeyedElsewhere_SaveRefusesToOverwriteIt_ExternalCheckReportsItOnce()
    {
        using var w = new World(show: false);
        var vault = w.NewVault("A.kdbx", null, "Mail");
        var other = new DatabaseSession();
        other.Open(w.P("A.kdbx"), Pw);
        // The other session saves the file under a different key, which this vault cannot open to
        // merge.
        other.ChangeMasterKey("anders");
        other.Save();
        var theirs = File.ReadAllBytes(w.P("A.kdbx"));

        Assert.True(vault.Session.HasExternalChange());
        Assert.False(vault.TakeExternalChanges());
        Assert.Equal(Strings.Get("ExternGeaendertAndererSchluessel"), StatusMessage.Instance.Text);
        StatusMessage.Instance.ShowSuccess("-");
        Assert.False(vault.Session.HasExternalChange());
        // The re-keyed file is reported only once: after the status is replaced, the check finds
        // no new change and leaves the status alone.
        Assert.False(vault.TakeExternalChanges());
        Assert.Equal("-", StatusMessage.Instance.Text);

        Add(vault, "Mine");
        Assert.False(vault.TrySave());
        Assert.StartsWith(Strings.Format("StatusSpeichernFehlgeschlagen", "").TrimEnd('.', ' '), StatusMessage.Instance.Text);
        Assert.True(vault.IsDirty);
        // The refused save leaves the other session's bytes untouched.
        Assert.Equal(theirs, File.ReadAllBytes(w.P("A.kdbx")));
    }

    [AvaloniaFact]
    public void LockByHand_WhenSavingFails_StaysOpenWithoutACopy_LockedSessionUnlocksOnlyWithItsKey()
    {
        using var w = new World(show: false);
        var vault = w.NewVault("A.kdbx");
        Add(vault, "Mail");
        var tab = w.Shell.SelectedTab!;

        Directory.Move(w.Dir, w.Dir + ".weg");
        try
        {
            // Unlike the idle lock, a manual lock whose save fails stays open and writes no
            // recovery copy.
            Assert.False(tab.Lock());
        }
        finally
        {
            Directory.Move(w.Dir + ".weg", w.Dir);
        }
        Assert.Same(vault, tab.Vault);
        Assert.True(vault.IsDirty);
        Assert.False(File.Exists(UnsavedRecovery.PathFor(w.P("A.kdbx"), DatabaseTabViewModel.RecoveryDirectory)));

        vault.SaveCommand.Execute(null);
        Assert.True(tab.Lock());
        // Locking a tab that is already locked returns false.
        Assert.False(tab.Lock());
        // A wrong password throws and keeps LockedPath, so the tab can still be unlocked with its
        // key.
        Assert.Throws<InvalidCompositeKeyException>(() => tab.Session.Unlock("falsch"));
        Assert.Equal(w.P("A.kdbx"), tab.Session.LockedPath);
        tab.Unlock(Pw, null);
        Assert.Equal(["Mail"], Titles(tab.Vault!));
    }

    [Fact]
    public void DatabaseSettings_UntickedLimitsWriteOff_UnchangedFieldsKeepTheirStamps_NegativeDaysCountAsZero()
    {
        var db = new PwDatabase { Name = "A", HistoryMaxItems = 10, MasterKeyChangeRec = 30 };
        var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        (db.NameChanged, db.DescriptionChanged, db.SettingsChanged) = (stamp, stamp, stamp);

        // Apply with nothing changed returns false and leaves SettingsChanged as it was.
        Assert.False(new DatabaseSettingsViewModel(db).Apply());
        Assert.Equal(stamp, db.SettingsChanged);

        var s = new DatabaseSettingsViewModel(db) { Description = "neu", IsHistoryItemLimited = false, MaintenanceHistoryDays = -5 };
        Assert.Equal(30, s.MasterKeyChangeRecommendedDays);
        s.IsMasterKeyChangeRecommended = false;
        Assert.True(s.Apply());
        // An unticked item limit gives -1, an unticked key-change recommendation gives -1, and -5
        // days is stored as 0.
        Assert.Equal((-1, -1L, 0u), (db.HistoryMaxItems, db.MasterKeyChangeRec, db.MaintenanceHistoryDays));
        Assert.Equal(stamp, db.NameChanged);
        Assert.NotEqual(stamp, db.DescriptionChanged);
        Assert.NotEqual(stamp, db.SettingsChanged);

        var again = new DatabaseSettingsViewModel(db);
        // With the limits off, the dialog shows the defaults 10 items and 182 days instead of -1.
        Assert.Equal((false, 10, false, 182), (again.IsHistoryItemLimited, again.HistoryMaxItems, again.IsMasterKeyChangeRecommended, again.MasterKeyChangeRecommendedDays));
    }

    [Fact]
    public void RecentList_ShowsAtMostThree_LeavesOutOpenAndMissingFiles_RecoveryNameIgnoresCase()
    {
        var recent = new[] { "/a.kdbx", "/gone.kdbx", "/B.kdbx", "/c.kdbx", "/d.kdbx", "/e.kdbx" };
        // At most three are shown. "/B.kdbx" is left out as open (compared ignoring case) and
        // "/gone.kdbx" as missing, leaving a, c and d.
        Assert.Equal(["/a.kdbx", "/c.kdbx", "/d.kdbx"],
            RecentDatabases.ForDisplay(recent, ["/b.KDBX"], p => p != "/gone.kdbx"));
        Assert.Equal(UnsavedRecovery.PathFor("/X/A.kdbx", "/r"), UnsavedRecovery.PathFor("/x/a.KDBX", "/r"));
        // The recovery name is 32 hex digits plus .kdbx and is the same for paths that differ only
        // in case.
        Assert.Matches("^/r/[0-9a-f]{32}\\.kdbx$", UnsavedRecovery.PathFor("/x/a.kdbx", "/r"));
    }
}
