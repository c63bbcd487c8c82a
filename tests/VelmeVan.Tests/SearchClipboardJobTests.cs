/*
 * Drives a shown MainWindow on the Avalonia headless platform and checks search, the password
 * generator, the clipboard, auto-type and the system-wide hotkeys. Most tests build a World, which
 * saves six shared settings, opens databases in tabs and puts the settings back on Dispose. Tests
 * press chords, click menu items and buttons, then use Until to poll for async effects such as new
 * windows or clipboard text. Settle pumps the dispatcher after each step so bindings and layout
 * catch up. Static class handlers record every opened window and every loaded MenuItem, because
 * the flyout and the code-built context menus have no owner to search from.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using KeePassLib;
using KeePassLib.Collections;
using KeePassLib.Cryptography;
using KeePassLib.Security;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;

namespace VelmeVan.Tests;

/// <summary>Jobs C (search), D (password generator) and E (clipboard, auto-type, system-wide hotkeys) as the app
/// joins them: a shown main window with its vault view, the windows these jobs open, answered on the headless
/// platform; then the rules these jobs rest on.</summary>
public sealed class SearchClipboardJobTests
{
    /// <summary>One test's world: a shown main window; the settings it changes put back on Dispose.</summary>
    sealed class World : IDisposable
    {
        /// <summary>
        /// Created before Window so the window can bind to it as its DataContext in the
        /// constructor.
        /// </summary>
        public readonly MainWindowViewModel Shell = new();
        public readonly MainWindow Window;
        /// <summary>
        /// Each World gets its own temporary folder, so the database files of different tests never
        /// share paths.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("velmevan-cde-").FullName;
        /// <summary>
        /// AppSettingsStore.Current is one shared object for every test, so any setting a test
        /// changes must be restored in Dispose.
        /// </summary>
        readonly AppSettings _s = AppSettingsStore.Current;
        /// <summary>
        /// Holds the six settings in the same order that the constructor reads them and Dispose
        /// writes them back. Both tuples must list the same members in that order.
        /// </summary>
        readonly (bool, int, string, bool, bool, bool) _old;

        /// <summary>
        /// Takes the snapshot before any setting is touched, so Dispose restores what was there
        /// before the test.
        /// </summary>
        public World()
        {
            _old = (_s.IsClipboardClearEnabled, _s.ClipboardClearSeconds, _s.LastDatabasePath,
                    _s.IsQuickSearchHotkeyEnabled, _s.IsPasswordGeneratorHotkeyEnabled, _s.IsAutoTypeHotkeyEnabled);
            // Cleared before the MainWindow is constructed, so the window starts with an empty
            // value. The saved value is restored in Dispose.
            _s.LastDatabasePath = "";
            Window = new MainWindow { DataContext = Shell };
            // Shown so the window has a visual tree, which View and the menu, key and clipboard
            // helpers need.
            Window.Show();
        }

        /// <summary>
        /// Closes owned windows before the main window, then restores the settings snapshot.
        /// </summary>
        public void Dispose()
        {
            // ToList takes a copy first, because each Close changes OwnedWindows while the loop
            // runs.
            foreach (var owned in Window.OwnedWindows.ToList()) owned.Close();
            Window.Close();
            (_s.IsClipboardClearEnabled, _s.ClipboardClearSeconds, _s.LastDatabasePath,
             _s.IsQuickSearchHotkeyEnabled, _s.IsPasswordGeneratorHotkeyEnabled, _s.IsAutoTypeHotkeyEnabled) = _old;
        }

        /// <summary>A new database in a tab, with entries (title, user name, URL, notes; a PIN field on the first).</summary>
        public VaultViewModel Open(string name, params (string Title, string User, string Url, string Notes)[] entries)
        {
            // Every database is created in the World's folder with the master password "pw".
            var session = new DatabaseSession();
            session.New(Path.Combine(_dir, name), "pw");
            // Shell.Vault is read right after AddTab, as the vault of the tab just added.
            Shell.AddTab(session);
            var vault = Shell.Vault!;
            foreach (var (title, user, url, notes) in entries)
            {
                var entry = vault.AddEntryIn(null);
                // Only the password field is protected. Its value is the title plus "-pw", so the
                // entry "Bank" gets "Bank-pw", which the copy test expects after ⌘C.
                foreach (var (key, value) in new[] { (PwDefs.TitleField, title), (PwDefs.UserNameField, user),
                             (PwDefs.PasswordField, title + "-pw"), (PwDefs.UrlField, url), (PwDefs.NotesField, notes) })
                    entry.Strings.Set(key, new ProtectedString(key == PwDefs.PasswordField, value));
                // The comparison is by title, so any later entry with the same title as the first
                // would also get the PIN. The tests use distinct titles.
                if (entries[0].Title == title) entry.Strings.Set("PIN", new ProtectedString(true, "4711"));
            }
            // Tests start with no entry selected and select one themselves when they need it.
            vault.SelectedEntry = null;
            Settle();
            return vault;
        }

        /// <summary>
        /// Single throws unless there is exactly one VaultView under the window.
        /// </summary>
        public VaultView View => Window.GetVisualDescendants().OfType<VaultView>().Single();

        /// <summary>
        /// Blocks on the async read so Until conditions can compare plainly. The result may be
        /// null, which is why the clearing checks use IsNullOrEmpty.
        /// </summary>
        public string? Clipboard => Window.Clipboard!.TryGetTextAsync().GetAwaiter().GetResult();

        /// <summary>A chord as the vault's shortcuts read it (the mac convention the code uses: ⌘ is Meta).</summary>
        public void Press(PhysicalKey key, RawInputModifiers mods = RawInputModifiers.Meta)
        {
            // Sends a press and a release, then settles. Meta is the default modifier, so
            // Press(PhysicalKey.U) means ⌘U.
            Window.KeyPressQwerty(key, mods);
            Window.KeyReleaseQwerty(key, mods);
            Settle();
        }
    }

    /// <summary>Windows opened without an owner (the quick-search flyout and what it opens).</summary>
    static readonly List<Window> Opened = [];
    /// <summary>Menu items shown (those of the context menus the vault builds in code).</summary>
    static readonly List<MenuItem> ShownItems = [];

    /// <summary>
    /// Registers the handlers once for all tests in this class. The lists are never emptied, so
    /// lookups take the last visible window or the last matching item.
    /// </summary>
    static SearchClipboardJobTests()
    {
        // Records every Window, owned or not. Shown filters this list by type and visibility.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));
        Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => ShownItems.Add(item));
    }

    /// <summary>
    /// Lets waits in Until stop when the test run is cancelled.
    /// </summary>
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Runs queued jobs, forces one render tick, then runs jobs again to pick up the work that the
    /// tick queued, such as layout and binding updates.
    /// </summary>
    static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Checks the condition before checking the clock, so a condition that is already true returns
    /// at once. Otherwise it polls every 20 ms and throws TimeoutException after the given number
    /// of seconds (10 by default).
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20, Ct))
            if (DateTime.UtcNow > end) throw new TimeoutException();
    }

    /// <summary>
    /// Finds the first visible owned window of type T, then settles so its content is laid out
    /// before the test reads it.
    /// </summary>
    static async Task<T> Next<T>(Window owner) where T : Window
    {
        T? found = null;
        await Until(() => (found = owner.OwnedWindows.OfType<T>().FirstOrDefault(w => w.IsVisible)) is not null);
        Settle();
        return found!;
    }

    /// <summary>
    /// Raises the routed Click event on the first visible button whose Content equals the text,
    /// instead of simulating a pointer.
    /// </summary>
    static void Click(Window window, object text) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && Equals(b.Content, text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Finds windows opened without an owner. It takes the newest visible one from the static
    /// Opened list.
    /// </summary>
    static async Task<T> Shown<T>() where T : Window
    {
        T? found = null;
        await Until(() => (found = Opened.OfType<T>().LastOrDefault(w => w.IsVisible)) is not null);
        Settle();
        return found!;
    }

    /// <summary>An item of the window's menu bar (the NativeMenu, exported on Linux through DBus), as its exporter clicks it.</summary>
    internal static void Menu(Window window, string key)
    {
        // Flattens the menu tree recursively, putting each item before its own submenu items, so
        // the lookup can reach items at any depth.
        static IEnumerable<NativeMenuItem> All(NativeMenu menu) =>
            menu.Items.OfType<NativeMenuItem>().SelectMany(i => i.Menu is { } sub ? All(sub).Prepend(i) : [i]);
        ((INativeMenuItemExporterEventsImplBridge)All(NativeMenu.GetMenu(window)!).First(i => i.Header == Strings.Get(key))).RaiseClicked();
        // Settles after the click so windows and status changes that the menu item starts are
        // processed.
        Settle();
    }

    /// <summary>The double tap a double click gives (the headless platform draws no text to hit).</summary>
    static void DoubleTap(Control control)
    {
        // Builds a left-button press with click count 2 at the control's top level. The
        // DoubleTapped event raised next carries this press.
        var press = new PointerPressedEventArgs(control, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
            TopLevel.GetTopLevel(control)!, default, 0, new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonPressed),
            KeyModifiers.None, 2);
        control.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, press));
        Settle();
    }

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Sorts the titles so the assertions do not depend on the list's display order.
    /// </summary>
    static string[] Titles(VaultViewModel vault) => [.. vault.Entries.Select(e => e.Title).Order()];

    // ----- search -----

    [AvaloniaFact]
    public void SearchBox_FiltersTheList_WithGroupColumn_AndClears()
    {
        using var w = new World();
        var vault = w.Open("Suche.kdbx", ("Bank", "anna", "https://bank.example", "Kontonummer"),
            ("Mail", "bob", "https://mail.example", ""), ("Shop", "carl", "", "Bank im Text"));
        var box = w.View.FindControl<TextBox>("SearchBox")!;
        var grid = w.View.FindControl<DataGrid>("EntryGrid")!;
        // The group column is found by its localised header. It stays hidden until a search is in
        // force.
        var groupColumn = grid.Columns.Single(c => Equals(c.Header, Strings.Get("Gruppe")));
        Assert.False(groupColumn.IsVisible);

        // Matches "Bank" by its title and "Shop" by its notes, ignoring case. The group column
        // appears while the filter is active.
        box.Text = "bank";
        Settle();
        Assert.Equal(["Bank", "Shop"], Titles(vault));
        Assert.True(groupColumn.IsVisible);
        // Text wrapped in //…// is a regular expression. Here ^m.il$ matches "Mail" only.
        box.Text = "//^m.il$//";
        Settle();
        Assert.Equal(["Mail"], Titles(vault));

        // ⌘F puts the caret into the box; the clear button ends the search.
        w.Press(PhysicalKey.F);
        // ⌘F was sent by the Press on the line before.
        Assert.True(box.IsFocused);
        // The clear button has no text, so it is found by its localised tooltip.
        Click(w.View.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == Strings.Get("SucheZurucksetzen")));
        Settle();
        // All three entries are back, and the group column is hidden again.
        Assert.Equal(3, vault.Entries.Count);
        Assert.False(groupColumn.IsVisible);
    }

    [AvaloniaFact]
    public async Task AdvancedSearchWindow_AppliesItsOptions_AndRefusesABadPattern()
    {
        using var w = new World();
        var vault = w.Open("Detail.kdbx", ("Bank", "anna", "", "Kontonummer 123"), ("Mail", "bob", "", ""));
        // ⌘⇧F opens the advanced search dialog, owned by the main window.
        w.Press(PhysicalKey.F, RawInputModifiers.Meta | RawInputModifiers.Shift);
        var dialog = await Next<SearchWindow>(w.Window);
        var options = (SearchViewModel)dialog.DataContext!;
        // With UseRegex on, an unclosed parenthesis is an invalid pattern. The warning opens as a
        // window owned by the dialog, and the dialog stays open.
        options.SearchText = "(kont";
        options.UseRegex = true;
        var ok = dialog.GetVisualDescendants().OfType<Button>().Single(b => b.IsDefault);
        Click(ok);
        var warning = await Next<AppDialogWindow>(dialog);
        Assert.Equal(Strings.Get("TitelUngultigerRegex"), warning.Title);
        warning.Close();

        // "Kontonummer 123" is only in the notes of "Bank", so with notes excluded nothing is
        // found.
        options.SearchText = "^kont";
        options.SearchInNotes = false;
        Click(ok);
        await Until(() => !dialog.IsVisible);
        Assert.Empty(vault.Entries);
        Assert.True(vault.IsAdvancedSearch);

        // The dialog opens again on the search in force; with notes searched the entry is found.
        w.Press(PhysicalKey.F, RawInputModifiers.Meta | RawInputModifiers.Shift);
        dialog = await Next<SearchWindow>(w.Window);
        options = (SearchViewModel)dialog.DataContext!;
        // The reopened dialog shows the options of the search in force.
        Assert.Equal(("^kont", true, false), (options.SearchText, options.UseRegex, options.SearchInNotes));
        options.SearchInNotes = true;
        Click(dialog.GetVisualDescendants().OfType<Button>().Single(b => b.IsDefault));
        await Until(() => !dialog.IsVisible);
        Assert.Equal(["Bank"], Titles(vault));
        // The advanced search text also shows in the vault's SearchText.
        Assert.Equal("^kont", vault.SearchText);
    }

    [AvaloniaFact]
    public async Task QuickSearch_SearchesEveryOpenDatabase_CopiesAndRunsItsActions()
    {
        using var w = new World();
        var privat = w.Open("Privat.kdbx", ("Bank", "anna", "http://127.0.0.1:9/", ""));
        var firma = w.Open("Firma.kdbx", ("Online-Banking", "bob", "", ""), ("Mail", "carl", "", ""));
        AppSettingsStore.Current.ClipboardClearSeconds = 60;

        // What the system-wide quick-search hotkey runs.
        QuickSearchCommands.Toggle(w.Window);
        // Toggle is what the system-wide quick-search hotkey runs. The flyout has no owner, so
        // Shown finds it through the Opened list.
        var flyout = await Shown<QuickSearchWindow>();
        var vm = (QuickSearchViewModel)flyout.DataContext!;
        vm.SearchText = "bank";
        // Hits come from both open databases, each named by its file name without the extension.
        Assert.Equal([("Bank", "Privat"), ("Online-Banking", "Firma")], vm.Hits.Select(h => (h.Title, h.DatabaseName)));
        // With two databases open, each hit shows its database. Compare the one-database case
        // later in the file, where none does.
        Assert.All(vm.Hits, h => Assert.True(h.ShowsDatabase));
        Assert.Same(vm.Hits[0], vm.SelectedHit);
        // ⌘U copies the user name of the selected hit. ⌘⇧U then opens its URL and reports that URL
        // in the notice.
        flyout.KeyPressQwerty(PhysicalKey.U, RawInputModifiers.Meta);
        await Until(() => w.Clipboard == "anna");
        Assert.Equal(Strings.Format("SchnellsucheKopiert", Strings.Get("Benutzername")), vm.Notice);
        flyout.KeyPressQwerty(PhysicalKey.U, RawInputModifiers.Meta | RawInputModifiers.Shift);
        Assert.Equal(Strings.Format("SchnellsucheGeoeffnet", "http://127.0.0.1:9/"), vm.Notice);

        // With its Auto-Type off, the entry is not typed, and still opens in the editor.
        vm.SelectedHit!.Entry.AutoType.Enabled = false;
        // ⌘V is refused with a notice because Auto-Type is off for the entry. The flyout stays
        // visible.
        flyout.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Meta);
        Assert.Equal(Strings.Get("AutoTypeIstFuerDiesenEintragAus"), vm.Notice);
        Assert.True(flyout.IsVisible);
        flyout.KeyPressQwerty(PhysicalKey.E, RawInputModifiers.Meta);
        // ⌘E opens the entry editor without an owner, so Shown finds it.
        var bank = await Shown<EditEntryWindow>();
        Assert.Equal("Bank", ((EntryEditorViewModel)bank.DataContext!).Title);
        Click(bank, Strings.Get("Abbrechen"));
        // Reopens the flyout after the editor was cancelled. The key presses below still go to the
        // flyout window first found.
        QuickSearchCommands.Toggle(w.Window);
        vm = (QuickSearchViewModel)(await Shown<QuickSearchWindow>()).DataContext!;

        // A title nothing has becomes a new entry in a group picked in the flyout; it is saved at once.
        vm.SearchText = "Neuer Zugang";
        // No entry is titled "Neuer Zugang", so the NewEntry action is selected.
        Assert.Equal(QuickSearchAction.NewEntry, vm.SelectedAction!.Action);
        flyout.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.True(vm.IsPickingGroup);
        // ⌘Enter keeps the group the flyout shows (the root; plain Enter would ask for a new group's name).
        flyout.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Meta);
        // Choosing the group closes the flyout and opens the editor with the search text as the
        // title.
        var editor = await Shown<EditEntryWindow>();
        Assert.False(flyout.IsVisible);
        Assert.Equal("Neuer Zugang", ((EntryEditorViewModel)editor.DataContext!).Title);
        Click(editor, Strings.Get("OK"));
        // The new entry lands in Firma.kdbx, the tab opened last. Until waits until it is saved
        // and IsDirty is false again.
        await Until(() => !firma.IsDirty && firma.Session.Database.RootGroup.GetEntries(true).Any(e => e.Strings.ReadSafe(PwDefs.TitleField) == "Neuer Zugang"));

        // The generator and the settings as actions; no sync action without a sync link.
        QuickSearchCommands.Toggle(w.Window);
        // No sync link is set, so "sync" offers no SyncNow action.
        vm = (QuickSearchViewModel)(await Shown<QuickSearchWindow>()).DataContext!;
        vm.SearchText = "sync";
        Assert.DoesNotContain(vm.Actions, a => a.Action == QuickSearchAction.SyncNow);
        // Enter runs the generator action. The generator window is owned by the main window, and
        // accepting copies its password.
        vm.SearchText = "generator";
        flyout.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        var generator = await Next<PasswordGeneratorWindow>(w.Window);
        var password = ((PasswordGeneratorViewModel)generator.DataContext!).GeneratedPassword;
        Click(generator.FindControl<Button>("AcceptButton")!);
        await Until(() => w.Clipboard == password);
        QuickSearchCommands.Toggle(w.Window);
        vm = (QuickSearchViewModel)(await Shown<QuickSearchWindow>()).DataContext!;
        vm.SearchText = "einstellungen";
        flyout.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        (await Next<SettingsWindow>(w.Window)).Close();
        // Running the generator and settings actions left the tab order as it was.
        Assert.Same(privat, w.Shell.Tabs[0].Vault);
        flyout.Close();
    }

    // ----- password generator -----

    [AvaloniaFact]
    public async Task GeneratorFromTheMenu_CopiesItsPassword_AndTheClipboardIsClearedAfterTheTimeout()
    {
        using var w = new World();
        (AppSettingsStore.Current.IsClipboardClearEnabled, AppSettingsStore.Current.ClipboardClearSeconds) = (true, 1);
        // Opens the generator from the menu bar, as the exporter would. The clearing timeout was
        // just set to 1 second.
        Menu(w.Window, "PasswortGenerator2");
        var generator = await Next<PasswordGeneratorWindow>(w.Window);
        var vm = (PasswordGeneratorViewModel)generator.DataContext!;
        (vm.Length, vm.UseSpecial, vm.ExcludeLookAlike) = (12, false, true);
        // Length 12 without special characters, and with look-alikes excluded. The pattern allows
        // no 0 or 1, and the next check rules out O, l and I.
        Assert.Matches("^[A-Za-z2-9]{12}$", vm.GeneratedPassword);
        Assert.DoesNotMatch("[O0lI1]", vm.GeneratedPassword);
        Assert.Contains(generator.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.QualityText);
        var accept = generator.FindControl<Button>("AcceptButton")!;
        // Opened from the menu, the accept button copies. In the editor the same button applies
        // instead.
        Assert.Equal(Strings.Get("Kopieren"), accept.Content);
        Click(accept);
        await Until(() => w.Clipboard == vm.GeneratedPassword);
        Assert.Equal(Strings.Format("StatusKopiert", Strings.Get("Kennwort")), StatusMessage.Instance.Text);
        // Waits for the 1-second timeout to clear the clipboard, within Until's 10 seconds.
        await Until(() => string.IsNullOrEmpty(w.Clipboard));
    }

    [AvaloniaFact]
    public async Task GeneratorInTheEntryEditor_FillsPasswordAndRepeat_AndTheQualityFollows()
    {
        using var w = new World();
        var vault = w.Open("Editor.kdbx", ("Bank", "anna", "", ""));
        vault.SelectedEntry = vault.Entries[0];
        // ⌘E opens the editor for the selected entry, owned by the main window.
        w.Press(PhysicalKey.E);
        var editor = await Next<EditEntryWindow>(w.Window);
        var vm = (EntryEditorViewModel)editor.DataContext!;
        // "password" is the weak baseline, below 32 bits. Its quality is captured before the
        // generator replaces it.
        vm.Password = vm.PasswordRepeat = "password";
        var weak = vm.PasswordQualityBits;
        // The generator button has no text, so it is found by its tooltip. Its window is owned by
        // the editor.
        Click(editor.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == Strings.Get("PasswortGenerierenFulltPasswortUndWiederholen")));
        var generator = await Next<PasswordGeneratorWindow>(editor);
        var generated = ((PasswordGeneratorViewModel)generator.DataContext!).GeneratedPassword;
        var accept = generator.FindControl<Button>("AcceptButton")!;
        Assert.Equal(Strings.Get("Ubernehmen"), accept.Content);
        Click(accept);
        await Until(() => vm.Password == generated);
        Assert.Equal(generated, vm.PasswordRepeat);
        // The quality must rise from below 32 bits to at least 96 bits, as the password changes to
        // the generated one.
        Assert.True(weak < 32 && vm.PasswordQualityBits >= 96, $"{weak} → {vm.PasswordQualityBits}");
        Click(editor, Strings.Get("OK"));
        await Until(() => !editor.IsVisible);
        // OK writes the generated password into the stored entry.
        Assert.Equal(generated, vault.Entries[0].Entry.Strings.ReadSafe(PwDefs.PasswordField));
    }

    // ----- clipboard, auto-type, system-wide hotkeys -----

    [AvaloniaFact]
    public async Task CopiedFields_StayUntilTheTimeout_AndLockingClearsWhatIsPending()
    {
        using var w = new World();
        (AppSettingsStore.Current.IsClipboardClearEnabled, AppSettingsStore.Current.ClipboardClearSeconds) = (true, 60);
        // A 60-second timeout keeps each copy in place until the next one replaces it.
        var vault = w.Open("Kopie.kdbx", ("Bank", "anna", "https://bank.example", "Kontonummer"));
        vault.SelectedEntry = vault.Entries[0];
        // Sets up and applies a TOTP secret, so ⌘T has a six-digit code to copy.
        vault.Editor!.TotpInputSecret = "JBFHX9CSUMMI2IFV";
        vault.Editor.SetupTotpCommand.Execute(null);
        vault.Editor.ApplyCommand.Execute(null);
        Settle();

        // ⌘U copies the user name, ⌘C the password ("Bank-pw") and ⌘T the TOTP code.
        w.Press(PhysicalKey.U);
        await Until(() => w.Clipboard == "anna");
        // A pending clear shows as a countdown in the status message.
        Assert.True(StatusMessage.Instance.HasCountdown);
        w.Press(PhysicalKey.C);
        await Until(() => w.Clipboard == "Bank-pw");
        w.Press(PhysicalKey.T);
        await Until(() => w.Clipboard is { Length: 6 } code && code.All(char.IsDigit));
        Menu(w.Window, "URLKopieren");
        await Until(() => w.Clipboard == "https://bank.example");
        // The custom field by a double click in the preview.
        var pin = w.View.GetVisualDescendants().OfType<App.Controls.ColoredPasswordBlock>().First(c => c.DataContext is CustomFieldViewModel { Name: "PIN" });
        // The PIN field in the preview is found by its CustomFieldViewModel and copied by a double
        // tap.
        DoubleTap(pin);
        await Until(() => w.Clipboard == "4711");

        // Notes from the list's context menu.
        w.View.FindControl<DataGrid>("EntryGrid")!.RaiseEvent(new ContextRequestedEventArgs());
        // The context menu is built in code. Its items are caught by the LoadedEvent handler into
        // ShownItems.
        Settle();
        // Last is used because ShownItems keeps items from earlier tests and menus too.
        var notes = ShownItems.Last(m => m.Header as string == Strings.Get("NotizenKopieren"));
        notes.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Settle();
        await Until(() => w.Clipboard == "Kontonummer");

        // Locking empties the clipboard while the copied value waits for its timeout.
        Assert.True(w.Shell.Tabs[0].Lock());
        await Until(() => string.IsNullOrEmpty(w.Clipboard));
    }

    [AvaloniaFact]
    public async Task AutoType_OnThisSystem_EndsInItsErrorDialog_WholeSequenceAndPasswordOnly()
    {
        // On macOS the chords would really type, so the test skips there.
        Assert.SkipWhen(OperatingSystem.IsMacOS(), "macOS types for real");
        using var w = new World();
        var vault = w.Open("Typ.kdbx", ("Bank", "anna", "", ""));
        vault.SelectedEntry = vault.Entries[0];
        // Covers ⌘V and ⌘⇧V, the two chords from the test name.
        foreach (var chord in new[] { RawInputModifiers.Meta, RawInputModifiers.Meta | RawInputModifiers.Shift })
        {
            w.Press(PhysicalKey.V, chord);
            var dialog = await Next<AppDialogWindow>(w.Window);
            Assert.Equal(Strings.Get("TitelAutoTypeFehlgeschlagen"), dialog.Title);
            Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == Strings.Get("AutoTypeZielNichtVorn"));
            // After the failed attempt the main window is left in the Normal state.
            Assert.Equal(WindowState.Normal, w.Window.WindowState);
            // The dialog's button text is compared with the unlocalised "OK".
            Click(dialog, "OK");
            await Until(() => !dialog.IsVisible);
        }

        // Switched off for the entry: a status message, no attempt.
        vault.Entries[0].Entry.AutoType.Enabled = false;
        // Ends in a status message only. No error dialog opens.
        w.Press(PhysicalKey.V);
        Assert.Equal(Strings.Get("AutoTypeIstFuerDiesenEintragAus"), StatusMessage.Instance.Text);
        Assert.DoesNotContain(w.Window.OwnedWindows, o => o is AppDialogWindow);
    }

    [AvaloniaFact]
    public async Task SystemWideHotkeys_InSettings_ShowTheFailedRegistration_RefuseRebinding_AndReset()
    {
        // macOS and Windows have real hotkey registrars, so the failure this test expects only
        // occurs on other systems.
        Assert.SkipWhen(OperatingSystem.IsMacOS() || OperatingSystem.IsWindows(), "a real registrar exists there");
        using var w = new World();
        var s = AppSettingsStore.Current;
        (s.IsQuickSearchHotkeyEnabled, s.IsAutoTypeHotkeyEnabled) = (true, true);
        (s.QuickSearchHotkey, s.QuickSearchHotkeyPhysicalKey) = ("Ctrl+Alt+K", "K");
        // Registration fails here, so every row reports the unsupported status.
        GlobalHotkeys.ApplyAll(w.Window);
        var settings = new SettingsWindow();
        _ = settings.ShowDialog(w.Window);
        // Index 2 selects the third tab, where the hotkey rows are shown.
        settings.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 2;
        Settle();
        var vm = (SettingsViewModel)settings.DataContext!;
        var unsupported = Strings.Get("HotkeyNichtUnterstuetzt");
        Assert.All(vm.GlobalHotkeyRows, row => Assert.Equal(unsupported, row.Status));
        // Three TextBlocks in the window show the unsupported text.
        Assert.Equal(3, settings.GetVisualDescendants().OfType<TextBlock>().Count(t => t.Text == unsupported));

        // The quick-search row is not default because a custom chord was set above.
        var quick = vm.GlobalHotkeyRows.Single(r => r.Which == GlobalHotkey.QuickSearch);
        Assert.False(quick.IsDefault);
        // Clicking the button that shows the current chord starts recording.
        Click(settings, quick.Text);
        Assert.True(quick.IsRecording);
        // The status names ⌘N, as ShortcutBindings displays it.
        settings.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Meta);
        Assert.Contains(ShortcutBindings.Display(new KeyGesture(Key.N, KeyModifiers.Meta), true), quick.Status);
        // ⌘⇧J cannot be registered on this system. The status returns to unsupported and the saved
        // chord stays "Ctrl+Alt+K".
        settings.KeyPressQwerty(PhysicalKey.J, RawInputModifiers.Meta | RawInputModifiers.Shift);
        Assert.Equal(unsupported, quick.Status);
        Assert.Equal("Ctrl+Alt+K", s.QuickSearchHotkey);
        // Escape ends recording without changing the binding.
        settings.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(quick.IsRecording);

        // Standard marks the row as default and empties both stored strings.
        Click(settings, Strings.Get("Standard"));
        Assert.True(quick.IsDefault);
        Assert.Equal(("", ""), (s.QuickSearchHotkey, s.QuickSearchHotkeyPhysicalKey));
        Assert.Equal(unsupported, quick.Status);
        // Disabling a row in the settings is saved as the setting.
        vm.GlobalHotkeyRows.Single(r => r.Which == GlobalHotkey.AutoType).IsEnabled = false;
        settings.Close();
        await Until(() => !settings.IsVisible);
        Assert.False(s.IsAutoTypeHotkeyEnabled);
        // With the auto-type hotkey disabled, its last result reports Ok.
        Assert.True(GlobalHotkeys.AutoType.LastResult.Ok);
    }

    // ----- Rules these jobs rest on -----

    [AvaloniaFact]
    public void SearchOptions_EachChangeWhatIsFound()
    {
        using var w = new World();
        var vault = w.Open("Regeln.kdbx", ("Müller Bank", "anna", "https://bank.example", "Konto"), ("Mail", "bob", "", "work mail"),
            ("Alt", "carl", "", ""), ("Weg", "dora", "", ""));
        PwEntry Get(string title) => vault.Session.Database.RootGroup.GetEntries(true).Single(e => e.Strings.ReadSafe(PwDefs.TitleField) == title);
        var (bank, mail, alt) = (Get("Müller Bank"), Get("Mail"), Get("Alt"));
        // Moves "Müller Bank" into a new group "Banking", for the group name and group path
        // checks.
        vault.MoveEntry(bank, vault.AddGroupIn(vault.Root.Group, "Banking"));
        // Gives Mail a tag, then a history backup in which its title is "Post", before the live
        // title goes back to "Mail".
        mail.Tags = ["privat"];
        mail.Strings.Set(PwDefs.TitleField, new ProtectedString(false, "Post"));
        mail.CreateBackup(vault.Session.Database);
        mail.Strings.Set(PwDefs.TitleField, new ProtectedString(false, "Mail"));
        (alt.Expires, alt.ExpiryTime) = (true, DateTime.UtcNow.AddDays(-1));
        vault.SelectedGroup = vault.Root;
        vault.SelectedEntry = vault.Entries.Single(e => e.Title == "Weg");
        vault.DeleteEntryCommand.Execute(null);

        string[] Find(string text, Action<SearchViewModel>? set = null)
        {
            // Each call starts from fresh options built from default SearchParameters, so no flag
            // carries over between checks.
            var options = new SearchViewModel(new SearchParameters()) { SearchText = text };
            set?.Invoke(options);
            vault.ApplyAdvancedSearch(options.ToSearchParameters());
            return Titles(vault);
        }
        // Asserts the result without the option first, then with it set.
        void Flag(string text, Action<SearchViewModel> set, string[] without, string[] with)
        {
            Assert.Equal(without, Find(text));
            Assert.Equal(with, Find(text, set));
        }
        // "a" with "-mail" excluded. Mail has an "a" but is excluded, and "Weg" (user dora) is not
        // found by default.
        Assert.Equal(["Alt", "Müller Bank"], Find("a -mail"));
        // A quoted phrase matches only in that word order.
        Assert.Equal(["Mail"], Find("\"work mail\""));
        Assert.Empty(Find("\"mail work\""));
        // By default diacritics are ignored, so "muller" finds "Müller".
        Assert.Equal(["Müller Bank"], Find("muller"));
        Assert.Empty(Find("muller", o => o.MatchDiacritics = true));
        // Case counts only together with diacritics.
        Assert.Equal(["Müller Bank"], Find("MÜLLER", o => o.MatchCase = true));
        Assert.Empty(Find("müller", o => (o.MatchCase, o.MatchDiacritics) = (true, true)));
        Assert.Equal(["Müller Bank"], Find("Müller", o => (o.MatchCase, o.MatchDiacritics) = (true, true)));
        // Passwords are searched only when asked, so "Mail-pw" is found only then.
        Flag("Mail-pw", o => o.SearchInPasswords = true, Array.Empty<string>(), new[] { "Mail" });
        Flag("PIN", o => o.SearchInStringNames = true, Array.Empty<string>(), new[] { "Müller Bank" });
        // "4711" is the PIN value, found by default among the other fields.
        Flag("4711", o => o.SearchInOther = false, new[] { "Müller Bank" }, Array.Empty<string>());
        Flag(mail.Uuid.ToHexString(), o => o.SearchInUuids = true, Array.Empty<string>(), new[] { "Mail" });
        Flag("banking", o => o.SearchInGroupNames = true, Array.Empty<string>(), new[] { "Müller Bank" });
        // A leading slash matches the entry's group path.
        Assert.Equal(["Müller Bank"], Find("/banking", o => o.SearchInGroupPaths = true));
        Flag("privat", o => o.SearchInTags = false, new[] { "Mail" }, Array.Empty<string>());
        // "post" is only in Mail's history backup.
        Flag("post", o => o.SearchInHistory = true, Array.Empty<string>(), new[] { "Mail" });
        // "Alt" expired a day ago, so ExcludeExpired hides it.
        Flag("carl", o => o.ExcludeExpired = true, new[] { "Alt" }, Array.Empty<string>());
        Flag("dora", o => o.RespectEntrySearchingDisabled = false, Array.Empty<string>(), new[] { "Weg" });
        // A regex "^m" matches "Mail" and "Müller Bank".
        Assert.Equal(["Mail", "Müller Bank"], Find("^m", o => o.UseRegex = true));
        Assert.Equal(["Mail"], Find("//Entry[String[Key='UserName' and Value='bob']]", o => o.UseXPath = true));

        // Regex and XPath exclude each other; both are checked before the search runs.
        var check = new SearchViewModel(new SearchParameters()) { UseRegex = true, SearchText = "[" };
        // "[" is an invalid regular expression, and the error text is filled in.
        Assert.False(check.TryValidate(out var regexError));
        Assert.NotEmpty(regexError);
        // Turning XPath on clears UseRegex, and "[" is also invalid as XPath.
        check.UseXPath = true;
        Assert.False(check.UseRegex);
        Assert.False(check.TryValidate(out _));
        // As plain text "[" passes validation.
        Assert.True(new SearchViewModel(new SearchParameters()) { SearchText = "[" }.TryValidate(out _));

        // The search box: //…// is a regular expression, a broken one is searched as written.
        vault.SearchText = "//^al//";
        // Only "Alt" begins with "al".
        Assert.Equal(["Alt"], Titles(vault));
        // The pattern "(" is broken, and no entry matches what was written.
        vault.SearchText = "//(//";
        Assert.Empty(vault.Entries);
        Assert.False(vault.IsAdvancedSearch);
    }

    [AvaloniaFact]
    public void QuickSearch_RanksHits_OffersActionsByTheirRules_AndSaysWhenNothingIsOpen()
    {
        using var w = new World();
        var shell = w.Shell;
        // With no database open, only the generator action is offered for "gen".
        var empty = new QuickSearchViewModel(shell) { SearchText = "gen" };
        Assert.True(empty.HasNoDatabase);
        Assert.Equal(Strings.Get("SchnellsucheKeineDatenbank"), empty.StatusText);
        Assert.Equal(QuickSearchAction.PasswordGenerator, Assert.Single(empty.Actions).Action);
        empty.SearchText = "Neu";
        // Without a database there is nowhere to put a new entry, so NewEntry is not offered.
        Assert.DoesNotContain(empty.Actions, a => a.Action == QuickSearchAction.NewEntry);

        var vault = w.Open("Rang.kdbx", ("Online-Banking", "a", "", ""), ("Konto", "b", "", "zur Bank"), ("Bank", "c", "", ""));
        var found = new QuickSearchViewModel(shell) { SearchText = "bank" };
        // The exact title comes first, then a title containing the text, then "Konto", which only
        // has it in its notes.
        Assert.Equal(["Bank", "Online-Banking", "Konto"], found.Hits.Select(h => h.Title));
        Assert.All(found.Hits, h => Assert.False(h.ShowsDatabase));
        // "ba" is not specific enough to offer any action.
        Assert.Empty(new QuickSearchViewModel(shell) { SearchText = "ba" }.Actions);
        // "ein" matches the NewEntry and Settings actions only partly.
        var matches = QuickSearchActions.Find("ein");
        Assert.Equal([QuickSearchAction.NewEntry, QuickSearchAction.Settings], matches.Select(m => m.Action));
        Assert.All(matches, m => Assert.False(m.IsExact));
        // Surrounding spaces are trimmed, so " sync " is an exact match.
        Assert.True(Assert.Single(QuickSearchActions.Find(" sync ")).IsExact);
        // SyncNow is unavailable with the third argument false and available with it true.
        Assert.False(QuickSearchActions.IsAvailable(QuickSearchAction.SyncNow, true, false));
        Assert.True(QuickSearchActions.IsAvailable(QuickSearchAction.SyncNow, true, true));

        // An exact action takes the selection from the hits; otherwise the first hit keeps it.
        var exact = new QuickSearchViewModel(shell) { SearchText = "tresor" };
        // "tresor" names the ShowVault action exactly, so it takes the selection.
        Assert.Equal(QuickSearchAction.ShowVault, exact.SelectedAction!.Action);
        // 30 sources over the same group would give 30 hits for "bank". Find caps the result at
        // 25.
        var max = QuickSearch.Find(Enumerable.Range(0, 30).Select(i => new QuickSearchSource("D" + i, vault.Session.Database.RootGroup)),
            "bank", VaultViewModel.QuickFindParameters);
        Assert.Equal(25, max.Count);

        // Locking the only tab leaves no hits, and the status names that tab.
        Assert.True(shell.Tabs[0].Lock());
        var locked = new QuickSearchViewModel(shell) { SearchText = "bank" };
        Assert.True(locked.IsLocked);
        Assert.Empty(locked.Hits);
        Assert.Equal(Strings.Format("SchnellsucheGesperrt", shell.Tabs[0].Header), locked.StatusText);
    }

    [AvaloniaFact]
    public void AutoTypeHotkey_MatchesTheFrontWindow_ByAssociationThenTitle_AndHereOpensTheFlyoutWithTheReason()
    {
        using var w = new World();
        var vault = w.Open("Fenster.kdbx", ("Bank", "a", "", ""), ("Mail", "b", "", ""), ("Xy", "c", "", ""), ("Aus", "d", "", ""));
        PwEntry Get(string title) => vault.Session.Database.RootGroup.GetEntries(true).Single(e => e.Strings.ReadSafe(PwDefs.TitleField) == title);
        // The wildcard association matches any window title containing "Thunderbird", and uses its
        // own sequence.
        Get("Mail").AutoType.Add(new AutoTypeAssociation("*Thunderbird*", "{PASSWORD}"));
        Get("Xy").AutoType.Add(new AutoTypeAssociation("//^online-.*bank//", ""));
        Get("Aus").AutoType.Enabled = false;

        // Only Mail matches this title, and it keeps its association's sequence.
        Assert.Equal([("Mail", "{PASSWORD}")], AutoTypeHotkeyCommands.Matches(w.Shell, "Posteingang - Mozilla Thunderbird").Select(m => (m.Entry.Strings.ReadSafe(PwDefs.TitleField), m.Sequence)));
        // "Xy" matches by its association's regex, ignoring case ("Online" against "online"),
        // before "Bank" matches because its title is in the window title.
        Assert.Equal(["Xy", "Bank"], AutoTypeHotkeyCommands.Matches(w.Shell, "Online-Bank Aus").Select(m => m.Entry.Strings.ReadSafe(PwDefs.TitleField)));
        Assert.Equal("{USERNAME}{TAB}{PASSWORD}{ENTER}", AutoTypeHotkeyCommands.Matches(w.Shell, "Online-Bank")[0].Sequence);
        // A window titled "Xy" gives no match, even though it equals Xy's own title.
        Assert.Empty(AutoTypeHotkeyCommands.Matches(w.Shell, "Xy"));
        // A broken regex in a pattern matches nothing.
        Assert.False(AutoTypeMatch.MatchesPattern("//(//", "(("));

        // Skipped on macOS, where the next part does not apply.
        if (OperatingSystem.IsMacOS()) return;
        // What the system-wide auto-type hotkey runs: here no window title can be read.
        AutoTypeHotkeyCommands.Run(w.Window);
        // With no readable window title, the run opens the flyout and gives the reason in its
        // notice.
        var flyout = Opened.OfType<QuickSearchWindow>().Last(f => f.IsVisible);
        Assert.Equal(Strings.Get("AutoTypeBedienungshilfenFehlen"), ((QuickSearchViewModel)flyout.DataContext!).Notice);
        flyout.Close();
    }

    [AvaloniaFact]
    public void Generator_Options_AndTheirErrors()
    {
        // The defaults give 20 characters and at least 96 bits of quality.
        var vm = new PasswordGeneratorViewModel();
        Assert.Equal(20, vm.GeneratedPassword.Length);
        Assert.True(vm.QualityBits >= 96);
        var first = vm.GeneratedPassword;
        // Generating again gives a different password.
        vm.GenerateCommand.Execute(null);
        Assert.NotEqual(first, vm.GeneratedPassword);

        (vm.UseUpperCase, vm.UseSpecial, vm.ExcludeCharacters) = (false, false, "abcdefghijklmnopqrstuvwxy");
        // Only "z" and the ten digits remain, eleven characters in all.
        Assert.Matches("^[z0-9]{20}$", vm.GeneratedPassword);
        // Length 20 with no repeats needs 20 distinct characters, but only 11 exist. The result is
        // an empty password, an error and 0 bits.
        vm.NoRepeatingCharacters = true;
        Assert.Equal(("", Strings.Get("GeneratorZuWenigZeichen"), 0u), (vm.GeneratedPassword, vm.Error, vm.QualityBits));
        // Eight distinct characters fit in the pool of 11.
        vm.Length = 8;
        Assert.Equal(8, vm.GeneratedPassword.Distinct().Count());
        Assert.False(vm.HasError);
        (vm.UseLowerCase, vm.UseDigits) = (false, false);
        // Upper case, specials, lower case and digits are now all off, so nothing is left to draw
        // from.
        Assert.Equal(Strings.Get("GeneratorKeinZeichenvorrat"), vm.Error);

        // The pattern ignores length and classes, not the exclusions.
        (vm.NoRepeatingCharacters, vm.UsePattern) = (false, true);
        // Pattern mode ignores length and character classes, but the exclusions still apply:
        // lowercase positions can only be "z".
        Assert.Matches(@"^[A-Z]zzz-[0-9]{4}$", vm.GeneratedPassword);
        vm.ExcludeCharacters = "";
        // u gives an uppercase letter, A{3} three alphanumerics, [xyz] one of those letters, s a
        // special character, \- a literal hyphen and d{2} two digits.
        vm.Pattern = @"uA{3}[xyz]s\-d{2}";
        Assert.Matches(@"^[A-Z][A-Za-z0-9]{3}[xyz][^A-Za-z0-9\s]-[0-9]{2}$", vm.GeneratedPassword);
        // An unclosed brace makes the pattern invalid, and the password comes out empty.
        vm.Pattern = "u{";
        Assert.Equal(("", Strings.Get("GeneratorUngueltigesMuster")), (vm.GeneratedPassword, vm.Error));
        Assert.True(QualityEstimation.EstimatePasswordBits("password".ToCharArray()) < 32);
    }

    [AvaloniaFact]
    public async Task Clipboard_IsClearedOnlyWhileItStillHoldsTheCopy_TheNewestCopyCounts()
    {
        using var w = new World();
        var s = AppSettingsStore.Current;
        var clipboard = w.Window.Clipboard!;
        // An empty value is not copied, and the status names the field instead.
        await ClipboardTimeoutHelper.CopyWithTimeout(w.Window, "", "Feld");
        Assert.Equal(Strings.Format("StatusNichtsZuKopieren", "Feld"), StatusMessage.Instance.Text);

        // Switched off: copied for good, nothing pending that locking could clear.
        s.IsClipboardClearEnabled = false;
        await ClipboardTimeoutHelper.CopyWithTimeout(w.Window, "bleibt");
        // With clearing off nothing is pending, so clearing now leaves the copy in place.
        await ClipboardTimeoutHelper.ClearPendingNowAsync();
        Assert.Equal("bleibt", w.Clipboard);

        (s.IsClipboardClearEnabled, s.ClipboardClearSeconds) = (true, 1);
        // Not awaited yet. The user's own copy replaces "geheim" before the 1-second timeout ends.
        var replaced = ClipboardTimeoutHelper.CopyWithTimeout(w.Window, "geheim");
        await clipboard.SetTextAsync("meins");
        // The task ends without clearing, because the clipboard no longer holds its copy.
        await replaced;
        Assert.Equal("meins", w.Clipboard);

        // The older copy times out after 1 second. The newer one, made 500 ms later with 3
        // seconds, replaces it.
        var older = ClipboardTimeoutHelper.CopyWithTimeout(w.Window, "alt");
        await Task.Delay(500, Ct);
        s.ClipboardClearSeconds = 3;
        var newer = ClipboardTimeoutHelper.CopyWithTimeout(w.Window, "neu");
        // The older copy's clear finds "neu" instead of its own value. About 1.3 s after the first
        // copy, "neu" is still there.
        await older;
        await Task.Delay(800, Ct);
        Assert.Equal("neu", w.Clipboard);
        await clipboard.SetTextAsync("anderes");
        // The clipboard holds foreign text, so clearing the pending copy leaves it alone.
        await ClipboardTimeoutHelper.ClearPendingNowAsync();
        Assert.Equal("anderes", w.Clipboard);
        // Waits for the newer copy's timeout to finish before the World is disposed.
        await newer;
    }
}
