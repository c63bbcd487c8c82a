using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using KeePassLib;
using Key = Avalonia.Input.Key;

namespace VelmeVan.App.Views;

public partial class QuickSearchWindow : Window
{
    private static QuickSearchWindow? _instance;

    private IntPtr _previousApp = IntPtr.Zero;

    // Während eine Systemabfrage läuft (Touch ID, Abgleich, Auto-Type),
    // darf das Fokusverlieren das Flyout nicht schliessen.
    private bool _suppressAutoHide;

    // Zähler des Flyouts: nur für das Fokusprotokoll.
    private int _oeffnung;
    private readonly Stopwatch _seitOeffnen = new();
    private bool _verbirgtGerade;
    private bool _tasteGesehen;

    // TOTP-Token ticken - aber nur, solange das Flyout sichtbar ist.
    private readonly DispatcherTimer _totpTimer;

    // Secure Input gilt, solange das Flyout offen ist; die Rücknahme kommt
    // beim Verbergen, beim Auto-Type und beim Schliessen.
    private readonly SecureInputHold _secureInput = new(
        MacSecureInput.Enable, MacSecureInput.Disable);

    private string _letzteSuche = string.Empty;
    private PwUuid? _letzterEintrag;

    // Leert den Hinweis unterm Suchfeld nach kurzer Zeit.
    private readonly DispatcherTimer _noticeTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2.5),
    };

    public QuickSearchWindow()
    {
        InitializeComponent();
        _totpTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The timer runs only between ShowFlyout and hiding, so codes are refreshed only while the
        // flyout is visible.
        _totpTimer.Tick += (_, _) => Vm?.RefreshTotpCodes();
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            if (Vm != null) Vm.Notice = string.Empty;
        };
        NativeMenuBuilder.AttachTo(this);

        Deactivated += (_, _) =>
        {
            Protokoll(_suppressAutoHide
                ? "Deactivated (Systemabfrage läuft, bleibt stehen)"
                : "Deactivated");
            // Losing focus hides the flyout, unless a system prompt, sync or Auto-Type is running.
            if (!_suppressAutoHide) HideFlyout("Fokus verloren");
        };
        Activated += (_, _) =>
        {
            Protokoll("Activated");
            EnsureSearchFocus();
        };
        AddHandler(KeyDownEvent, OnFlyoutKeyDown, RoutingStrategies.Tunnel);

        SizeChanged += (_, e) => ProtokolliereGroesse(e);

        Opened += (_, _) =>
        {
            // Window effects are applied once, when the native window opens. Hide and Show reuse
            // the same window.
            MacWindowEffects.KeepBlurActiveWhenInactive(this);
            MacWindowEffects.RoundBlurCorners(this, 20);
            MacWindowEffects.ClearWindowBackground(this);
            MacWindowEffects.ShowOverFullScreenApps(this);
        };
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private QuickSearchViewModel? Vm => DataContext as QuickSearchViewModel;

    private void Protokoll(string was)
    {
        FlyoutFocusLog.Write($"#{_oeffnung} +{_seitOeffnen.ElapsedMilliseconds} ms {was}");
    }

    private string Zustand()
    {
        IntPtr avaloniaFenster = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        return MacFocusSnapshot.Describe(avaloniaFenster) +
            $" | Avalonia: sichtbar={IsVisible} aktiv={IsActive} | {Geometrie()}";
    }

    private string Geometrie()
    {
        string avaloniaRechnung =
            $"Avalonia {Bounds.Width:0}x{Bounds.Height:0} @{RenderScaling:0.##}; ";
        IntPtr nativesFenster = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        return avaloniaRechnung + MacFocusSnapshot.Geometry(nativesFenster);
    }

    private void ProtokolliereGroesse(SizeChangedEventArgs e)
    {
        if (!IsVisible) return;
        // Captures the opening counter so that late callbacks from an earlier opening write
        // nothing into the log of the current one.
        int oeffnung = _oeffnung;
        var seit = Stopwatch.StartNew();
        bool gezeichnet = false;
        Protokoll($"Grösse {e.PreviousSize.Width:0}x{e.PreviousSize.Height:0} -> " +
            $"{e.NewSize.Width:0}x{e.NewSize.Height:0}: {Geometrie()}");
        // If a frame is drawn, the flag stops the 500 ms check below from reporting a missing
        // frame.
        RequestAnimationFrame(_ =>
        {
            gezeichnet = true;
            if (oeffnung == _oeffnung) Protokoll($"gezeichnet nach {seit.ElapsedMilliseconds} ms: {Geometrie()}");
        });
        // Kommt kein Bild, ist das Fenster sichtbar, aber nicht zu sehen.
        DispatcherTimer.RunOnce(() =>
        {
            if (!gezeichnet && oeffnung == _oeffnung)
                Protokoll($"kein Bild binnen 500 ms nach der Grössenänderung: {Geometrie()}");
        }, TimeSpan.FromMilliseconds(500));
    }

    // Verlauf nach 0,5/1/2 s - so sieht man, ob Avalonia seine Rechnung
    // oder die Plattform sie umgestellt hat.
    private async Task ProtokolliereVerlaufAsync(int oeffnung)
    {
        int verstrichen = 0;
        foreach (int ms in new[] { 500, 1000, 2000 })
        {
            await Task.Delay(ms - verstrichen);
            verstrichen = ms;
            if (oeffnung != _oeffnung || !IsVisible) return;
            Protokoll($"Zustand: {Zustand()}");
        }
    }

    /// <summary>
    /// Zeigt das Schnellsuche-Flyout mit den Übereinstimmungen für das vordere Fenster.
    /// notice: kurzer Zeilentext unterm Suchfeld.
    /// </summary>
    public static void ShowWindowMatches(MainWindowViewModel shell, IReadOnlyList<AutoTypeWindowMatch> matches, string notice)
    {
        // The window is built once and reused. It is only hidden between openings, and _instance
        // is cleared only in Closed.
        _instance ??= Bauen();
        // Matches for an already open flyout replace its hits without running ShowFlyout again, so
        // the remembered front app and the opening counter stay unchanged.
        if (!_instance.IsVisible) _instance.ShowFlyout(shell);
        _instance.Vm?.ShowWindowMatches(matches.Select(m => (m.Entry, m.Tab)).ToList());
        _instance.Notice(notice);
    }

    // Tippt den Treffer in die vordere App, ohne das Flyout zu zeigen.
    public static void TypeWithoutShowing(MainWindowViewModel shell, AutoTypeWindowMatch match)
    {
        _ = TypeMatchAsync(shell, match);
    }

    /// <summary>
    /// Remembers the front app for the duration of typing and releases it in finally, even if
    /// Auto-Type throws.
    /// </summary>
    private static async Task TypeMatchAsync(MainWindowViewModel shell, AutoTypeWindowMatch match)
    {
        IntPtr previous = FrontmostApplication.Remember();
        try
        {
            Views.MainWindow? main = NativeMenuBuilder.MainWindow;
            await AutoTypeCommands.RunAsync(
                main?.IsVisible == true ? main : null,
                match.Sequence,
                placeholder => AutoTypeFields.Resolve(match.Entry, placeholder),
                previous);
        }
        finally
        {
            FrontmostApplication.Forget(previous);
        }
    }

    public static void Toggle(MainWindowViewModel shell)
    {
        if (_instance is { IsVisible: true })
        {
            _instance.HideFlyout("Kürzel erneut gedrückt");
        }
        else
        {
            _instance ??= Bauen();
            _instance.ShowFlyout(shell);
        }
    }

    private static QuickSearchWindow Bauen()
    {
        var fenster = new QuickSearchWindow();
        fenster.Closed += (_, _) =>
        {
            // Freigeben - nichts darf Secure Input hängen lassen.
            fenster._secureInput.Release();
            // Das Flyout verbirgt sich sonst nur; ein Schliessen kommt von
            // aussen und wird deshalb protokolliert.
            CrashLog.Write("Flyout wurde geschlossen (nicht verborgen)", new InvalidOperationException(Environment.StackTrace));
            // Clears the singleton so the next Toggle or ShowWindowMatches builds a new window
            // instead of reusing a closed one.
            _instance = null;
        };
        return fenster;
    }

    /// <summary>Eine offene Schnellsuche wird nach einer Aenderung am Datenbestand neu befuellt.</summary>
    public static void NoteDatabasesChanged()
    {
        if (_instance is { IsVisible: true }) _instance.Vm?.Refresh();
    }

    private void ShowFlyout(MainWindowViewModel shell)
    {
        // Remembers the front app before this window activates itself, because Auto-Type later
        // sends its keystrokes back to that app.
        _previousApp = FrontmostApplication.Remember();

        _oeffnung++;
        _seitOeffnen.Restart();
        _tasteGesehen = false;
        Protokoll($"öffnen, vorher vorn: {MacFocusSnapshot.BundleIdOf(_previousApp)}");

        _secureInput.Acquire();
        Protokoll(_secureInput.IsHeld
            ? "Secure Input eingeschaltet" : "Secure Input nicht eingeschaltet");

        // A new view model is built on every opening. Only the last search text and the selected
        // entry's Uuid survive from the previous one.
        var frisch = new QuickSearchViewModel(shell);
        // An empty saved search leaves the new view model's default search text in place.
        if (_letzteSuche.Length > 0) frisch.SearchText = _letzteSuche;
        frisch.RestoreSelection(_letzterEintrag);
        DataContext = frisch;

        PositionOnActiveScreen();
        Protokoll($"{MacFocusSnapshot.Screens()}, Flyout bei {Position.X},{Position.Y}");
        Show();

        // App und Fenster nach vorn holen, damit die Tastatureingaben hier landen.
        MacApplicationCommands.Activate();
        Activate();
        Protokoll("nach Activate(): " + Zustand());

        _ = ProtokolliereVerlaufAsync(_oeffnung);
        _totpTimer.Start();
        NativeMenuBuilder.MainWindow?.NoteUserActivity();
        _ = ReassertActivationAsync();

        // Posted at Input priority so that focus, selection and scrolling run after Show() and the
        // layout pass have created the controls.
        Dispatcher.UIThread.Post(() =>
        {
            var searchBox = this.FindControl<TextBox>("SearchBox");
            searchBox?.Focus();
            searchBox?.SelectAll();
            // Der vorausgewählte Treffer soll in der Liste sichtbar sein.
            if (Vm?.SelectedHit is { } vorausgewaehlt)
                this.FindControl<ListBox>("HitList")?.ScrollIntoView(vorausgewaehlt);
            // Starts biometric unlock on its own only when the flyout opens locked and biometric
            // unlock is possible.
            if (Vm is { IsLocked: true } locked && locked.CanUnlockBiometrically)
                OnBiometricUnlock(this, new RoutedEventArgs());
        }, DispatcherPriority.Input);
    }

    private void HideFlyout(string grund = "Handlung")
    {
        // Reentrancy guard: Hide() can raise Deactivated, which calls HideFlyout again while this
        // call is still running.
        if (_verbirgtGerade) return;
        if (!IsVisible) return;
        _verbirgtGerade = true;
        Protokoll("verbergen: " + grund);

        // Suche und ausgewählten Eintrag merken - beim nächsten Öffnen
        // sind sie wieder da. Vorher, solange der ViewModel noch steht.
        MerkeSucheUndAuswahl();

        _totpTimer.Stop();
        _noticeTimer.Stop();
        Vm?.Clear();
        Hide();
        // Nur verbergen; das Fenster selbst bleibt bestehen.
        // Secure Input zurücknehmen, bevor die vordere App übernimmt.
        _secureInput.Release();
        // Each Remember() in ShowFlyout is matched by exactly one Forget here. Resetting the field
        // to zero keeps the handle from being released twice.
        FrontmostApplication.Forget(_previousApp);
        _previousApp = IntPtr.Zero;
        _verbirgtGerade = false;
    }

    /// <summary>
    /// Setzt den Tastaturfokus auf das Suchfeld, sofern er nicht schon dort liegt.
    /// </summary>
    private void EnsureSearchFocus()
    {
        if (!IsVisible) return;
        var box = this.FindControl<TextBox>("SearchBox");
        if (box == null) return;
        if (FocusManager?.GetFocusedElement() == box) return;
        box.Focus();
    }

    /// <summary>
    /// Retries activation up to three times, one second apart, in case the platform did not bring
    /// the flyout to the front. It stops when the flyout is hidden, already active, or while a
    /// system prompt is open.
    /// </summary>
    private async Task ReassertActivationAsync()
    {
        for (int versuch = 0; versuch < 3; versuch++)
        {
            await Task.Delay(1000);
            if (!IsVisible || IsActive) return;
            if (_suppressAutoHide) { Protokoll("Nachfassen ausgesetzt: Systemabfrage läuft"); return; }
            Protokoll($"Nachfassen {versuch + 1}: {Zustand()}");
            MacApplicationCommands.Activate();
            Activate();
            EnsureSearchFocus();
        }
    }

    private void PositionOnActiveScreen()
    {
        // Screen choice in order: the screen under the mouse pointer, then the main window's
        // screen, then the primary screen. If none is found, the position stays unchanged.
        Avalonia.Platform.Screen? target = null;
        if (MacPointer.Location() is { } cursor)
            target = Screens.ScreenFromPoint(cursor);

        if (target is null)
        {
            var main = NativeMenuBuilder.MainWindow;
            if (main is not null)
                target = Screens.ScreenFromWindow(main);
        }

        target ??= Screens.Primary;
        if (target is null)
        {
            Protokoll("kein Bildschirm ermittelt");
            return;
        }

        // Im oberen Drittel des Arbeitsbereichs.
        Position = FlyoutPlacement.TopThird(target.WorkingArea, Width, target.Scaling);
        // Index is 1-based only in the log message. If the target is not in the list, this logs
        // "0".
        int index = Screens.All.ToList().IndexOf(target);
        string alleBildschirme = string.Join(" | ",
            Screens.All.Select(s =>
                $"{s.Bounds.X},{s.Bounds.Y} {s.Bounds.Width}x{s.Bounds.Height}"));
        Protokoll($"Bildschirm {index + 1} von {Screens.ScreenCount} gewählt [{alleBildschirme}]");
    }

    private void OnFlyoutKeyDown(object? sender, KeyEventArgs e)
    {
        NativeMenuBuilder.MainWindow?.NoteUserActivity();
        // Logs only the first key press after each opening, to show that keyboard input has
        // arrived.
        if (!_tasteGesehen)
        {
            _tasteGesehen = true;
            Protokoll("erster Tastendruck angekommen");
        }

        // Esc bricht zuerst die Gruppenwahl ab; erst danach schliesst es das Flyout.
        if (e.Key == Key.Escape)
        {
            if (Vm is { IsPickingGroup: true } picker)
            {
                picker.CancelPickGroup();
                e.Handled = true;
                return;
            }
            HideFlyout("Esc");
            e.Handled = true;
            return;
        }

        // Links/Rechts wechseln beim Durchblättern in die übergeordnete
        // bzw. die ausgewählte Gruppe.
        if ((e.Key == Key.Left || e.Key == Key.Right) && Vm is { CanBrowseLevels: true } browser)
        {
            bool moved = e.Key == Key.Right ? browser.EnterSelectedGroup() : browser.LeaveGroup();
            if (moved)
            {
                if (browser.SelectedGroup is { } zielnah) this.FindControl<ListBox>("GroupList")?.ScrollIntoView(zielnah);
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            Vm?.MoveSelection(e.Key == Key.Down ? 1 : -1);
            if (Vm?.SelectedHit is { } selected)
                this.FindControl<ListBox>("HitList")?.ScrollIntoView(selected);
            if (Vm?.SelectedGroup is { } selectedGroup)
                this.FindControl<ListBox>("GroupList")?.ScrollIntoView(selectedGroup);
            e.Handled = true;
            return;
        }

        // Während der Gruppenwahl legt Enter den Eintrag in der gewählten Gruppe an;
        // Cmd+Enter legt ihn direkt in der aktuellen Gruppe an.
        if (e.Key == Key.Return)
        {
            if (Vm is { IsPickingGroup: true } picker)
            {
                // Cmd+Enter takes the group currently being browsed; plain Enter takes the
                // selected row.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Meta) && picker.CurrentGroup is { } parent)
                    _ = CreateEntryInAsync(parent, picker.PendingTitleSeed);
                else if (picker.SelectedGroup is { } chosen)
                    _ = CreateEntryAsync(chosen, picker.PendingTitleSeed);
                e.Handled = true;
                return;
            }
            // Das Kürzel zum Zeigen im Tresor geht vor Aktion und Auto-Type.
            if (ShortcutFor(e) == VaultShortcut.RevealInVault)
            {
                RevealInMainWindow();
                e.Handled = true;
                return;
            }
            if (Vm?.SelectedAction is { } action)
            {
                RunAction(action);
                e.Handled = true;
                return;
            }
            _ = RunAutoTypeAsync();
            e.Handled = true;
            return;
        }

        // Während der Gruppenwahl gilt nur das Kürzel für eine neue Gruppe.
        if (Vm is { IsPickingGroup: true } pickingGroups)
        {
            VaultShortcut shortcut = VaultShortcuts.Resolve(
                e.Key, e.KeyModifiers, ShortcutBindings.Effective(
                    AppSettingsStore.Current.ShortcutOverrides, true), false, false);
            if (shortcut == VaultShortcut.NewGroup)
            {
                _ = NewGroupFromPickerAsync(pickingGroups);
                e.Handled = true;
            }
            return;
        }

        switch (ShortcutFor(e))
        {
            case VaultShortcut.AutoType:
                _ = RunAutoTypeAsync();
                e.Handled = true;
                break;
            case VaultShortcut.AutoTypePasswordOnly:
                // Password-only Auto-Type ignores the entry's own sequence and always types the
                // password followed by Enter.
                _ = RunAutoTypeAsync("{PASSWORD}{ENTER}");
                e.Handled = true;
                break;
            case VaultShortcut.CopyUserName:
                Copy(Vm?.SelectedHit?.UserName, Strings.Get("Benutzername"));
                e.Handled = true;
                break;
            case VaultShortcut.CopyPassword:
                Copy(Vm?.SelectedHit?.Password, Strings.Get("Kennwort"));
                e.Handled = true;
                break;
            case VaultShortcut.CopyTotp:
                Copy(Vm?.SelectedHit?.TotpCode, "OTP");
                e.Handled = true;
                break;
            case VaultShortcut.EditEntry:
                _ = EditHitAsync();
                e.Handled = true;
                break;
            case VaultShortcut.RevealInVault:
                RevealInMainWindow();
                e.Handled = true;
                break;
            case VaultShortcut.OpenUrl:
                if (UrlCommands.Open(Vm?.SelectedHit?.Url) && Vm != null)
                    Vm.Notice = Strings.Format("SchnellsucheGeoeffnet",
                        Vm.SelectedHit?.Url ?? string.Empty);
                e.Handled = true;
                break;
            // FocusSearch/AdvancedSearch bleiben im Flyout unbehandelt.
        }
    }

    /// <summary>
    /// Löst den Tastendruck in ein Tastenkürzel auf.
    /// </summary>
    private VaultShortcut ShortcutFor(KeyEventArgs e)
    {
        return VaultShortcuts.Resolve(
            e.Key, e.KeyModifiers,
            ShortcutBindings.Effective(AppSettingsStore.Current.ShortcutOverrides, true),
            hasSelectedEntry: Vm?.SelectedHit != null, isTextInputFocused: false);
    }

    // Doppelklick auf eine Trefferzeile löst wie Enter Auto-Type aus.
    private void OnHitDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        _ = RunAutoTypeAsync();
    }

    private void OnActionDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (Vm?.SelectedAction is { } action) RunAction(action);
    }

    private void OnGroupDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (Vm is { IsPickingGroup: true } picker && picker.SelectedGroup is { } row)
            _ = CreateEntryAsync(row, Vm.PendingTitleSeed);
    }

    private void RunAction(QuickSearchActionViewModel action)
    {
        switch (action.Action)
        {
            case QuickSearchAction.PasswordGenerator:
                HideFlyout();
                PasswordGeneratorCommands.OpenAndCopyAsync(NativeMenuBuilder.MainWindow);
                break;
            case QuickSearchAction.NewEntry:
                // Lässt sich keine Gruppenwahl beginnen, schliesst das Flyout.
                if (Vm?.BeginPickGroup(action.TitleSeed) != true) HideFlyout();
                break;
            case QuickSearchAction.SyncNow:
                _ = SyncNowAsync();
                break;
            case QuickSearchAction.ShowVault:
                HideFlyout();
                AppTray.ShowMainWindow();
                break;
            case QuickSearchAction.Settings:
                HideFlyout();
                _ = SettingsCommands.ShowAsync(NativeMenuBuilder.MainWindow);
                break;
            case QuickSearchAction.Quit:
                HideFlyout();
                _ = AppTray.QuitAsync();
                break;
        }
    }

    // Der Abgleich läuft bei offenem Flyout: erst der Hinweis "wird abgeglichen",
    // danach das Ergebnis in derselben Zeile.
    private async Task SyncNowAsync()
    {
        if (Vm?.TargetVault is not { } vault) return;
        var main = NativeMenuBuilder.MainWindow;
        if (main == null) return;

        // hold:false keeps the "syncing" notice on screen for the whole sync, however long it
        // takes. The result replaces it afterwards and is cleared after the usual delay.
        Notice(Strings.Get("SchnellsucheWirdAbgeglichen"), hold: false);
        // Kein Ausblenden waehrend des Abgleichs - sonst schliesst sich das
        // Flyout und der Hinweis waere unsichtbar.
        _suppressAutoHide = true;
        bool abgeglichen;
        // finally resets the flag even if the sync throws, so auto-hide on focus loss cannot stay
        // switched off.
        try { abgeglichen = await SyncCommands.SyncAsync(main, vault, true); }
        finally { _suppressAutoHide = false; }

        if (!IsVisible) return;                     // Nutzer hat das Flyout geschlossen
        Notice(abgeglichen ? Strings.Get("SchnellsucheAbgeglichen")
                           : Strings.Get("SchnellsucheAbgleichFehlgeschlagen"));
    }

    private async Task EditHitAsync()
    {
        if (Vm?.SelectedHit is not { } hit) return;
        if (hit.Tab.Vault is not { } vault) return;
        HideFlyout();
        await EntryDialogCommands.EditAsync(null, vault, vault.CreateEditorFor(hit.Entry), true);
    }

    private async Task CreateEntryAsync(QuickSearchGroupViewModel row, string titleSeed)
    {
        if (Vm?.TargetVault is not { } vault) return;
        // Reads parent and group before HideFlyout, which empties the view model with Clear().
        PwGroup parent = Vm.CurrentGroup;
        PwGroup? target = row.Group;
        HideFlyout();
        // A row can ask for a new name in a dialog, create a preset-named group under the current
        // group, or use its existing group. A null result cancels entry creation.
        if (row.AsksForName)
        {
            target = await AskForNewGroupAsync(vault, parent);
        }
        else if (row is { IsNew: true, NewName: { } preset })
        {
            target = vault.AddGroupIn(parent, preset);
        }
        if (target == null) return;
        await EntryDialogCommands.CreateAsync(null, vault, target, titleSeed, true);
    }

    // Legt den Eintrag direkt in der angegebenen Gruppe an.
    private async Task CreateEntryInAsync(PwGroup target, string titleSeed)
    {
        if (Vm?.TargetVault is not { } vault) return;
        HideFlyout();
        await EntryDialogCommands.CreateAsync(null, vault, target, titleSeed, true);
    }

    // Neue Gruppe aus der Gruppenwahl: der Suchtext dient als Vorschlag für
    // den Gruppennamen, danach wird darin der Eintrag angelegt.
    private async Task NewGroupFromPickerAsync(QuickSearchViewModel picker)
    {
        if (picker.TargetVault is not { } vault) return;
        PwGroup parent = picker.NewGroupParent;
        // A search text made only of whitespace gives no name suggestion, so the default group
        // name is used.
        string? nameSeed = picker.SearchText.Trim() is { Length: > 0 } raw ? raw : null;
        string titleSeed = picker.PendingTitleSeed;
        HideFlyout();
        PwGroup? target = await AskForNewGroupAsync(vault, parent, nameSeed);
        if (target == null) return;
        await EntryDialogCommands.CreateAsync(null, vault, target, titleSeed, true);
    }

    private static async Task<PwGroup?> AskForNewGroupAsync(VaultViewModel vault, PwGroup? parent, string? nameSeed = null)
    {
        // The group is created before the dialog opens. If the dialog is cancelled,
        // DiscardNewGroup removes it again.
        var gruppe = vault.AddGroupIn(parent, nameSeed ?? Strings.Get("NeueGruppe"));
        var dialog = new GroupEditWindow(new GroupEditViewModel(gruppe), true, parent?.Name);
        var done = new TaskCompletionSource<bool>();
        // TrySetResult lets the dialog close only once, and takes whether it was accepted.
        dialog.Closed += (_, _) => done.TrySetResult(dialog.Accepted);
        dialog.Show();
        MacApplicationCommands.Activate();
        dialog.Activate();
        if (await done.Task)
        {
            if (dialog.Changed) vault.OnGroupEdited(gruppe);
            return gruppe;
        }
        vault.DiscardNewGroup();
        return null;
    }

    private void MerkeSucheUndAuswahl()
    {
        _letzteSuche = Vm?.RememberedSearchText ?? string.Empty;
        // Only the Uuid is stored, so the next view model can select the entry again without
        // keeping the old hit object.
        _letzterEintrag = Vm?.SelectedHit?.Entry.Uuid;
    }

    private async Task RunAutoTypeAsync(string? sequence = null)
    {
        QuickSearchHitViewModel? hit = Vm?.SelectedHit;
        if (hit == null) return;
        // Auto-Type is refused for entries where it is switched off; the notice explains why.
        if (!AutoTypeFields.IsEnabledFor(hit.Entry))
        {
            Notice(Strings.Get("AutoTypeIstFuerDiesenEintragAus"), hold: true);
            return;
        }
        // Takes over the remembered app and clears the field, so HideFlyout cannot release the
        // handle again. The finally block below releases it exactly once, after typing.
        IntPtr ziel = _previousApp;
        _previousApp = IntPtr.Zero;

        // Das Flyout wird verborgen (Fokus zurück auf die vorige App), aber
        // NICHT geschlossen - sein Fenster bleibt für das nächste Öffnen.
        _suppressAutoHide = true;   // das gewuenschte Ausblenden ist kein Verwerfen
        _totpTimer.Stop();
        _noticeTimer.Stop();
        // The search and selection must be saved before Vm.Clear() empties the view model.
        MerkeSucheUndAuswahl();
        Vm?.Clear();
        Protokoll("verbergen: Auto-Type");
        Hide();
        // Secure Input is released before typing starts, so the keystrokes reach the other app.
        _secureInput.Release();     // vorn kommt eine andere App
        _suppressAutoHide = false;

        try
        {
            await AutoTypeCommands.RunAsync(
                this,
                sequence ?? AutoTypeFields.SequenceFor(hit.Entry),
                placeholder => AutoTypeFields.Resolve(hit.Entry, placeholder),
                ziel);
        }
        finally
        {
            FrontmostApplication.Forget(ziel);
        }
    }

    private void Copy(string? value, string label)
    {
        // A null or empty value copies nothing and shows no notice.
        if (string.IsNullOrEmpty(value)) return;
        ClipboardTimeoutHelper.CopyWithTimeout(this, value, label);
        Notice(Strings.Format("SchnellsucheKopiert", label));
    }

    /// <summary>
    /// Zeigt einen Hinweis unterm Suchfeld. hold=true: der Hinweis wird nach
    /// kurzer Zeit wieder geleert. hold=false: er bleibt stehen, bis ein
    /// neuer Hinweis kommt.
    /// </summary>
    private void Notice(string text, bool hold = true)
    {
        if (Vm == null) return;
        Vm.Notice = text;
        // The timer restarts on every notice, so a new notice always gets the full 2.5 s. A notice
        // with hold=false stops any earlier timer.
        _noticeTimer.Stop();
        if (hold) _noticeTimer.Start();
    }

    // Zeigt den Treffer im Hauptfenster: Tab wählen, Eintrag anzeigen.
    private void RevealInMainWindow()
    {
        if (Vm?.SelectedHit is not { } hit) return;
        // Without a main window or its shell view model, nothing happens and the flyout stays
        // open.
        if (NativeMenuBuilder.MainWindow?.DataContext is not MainWindowViewModel shell) return;
        HideFlyout();
        shell.SelectedTab = hit.Tab;
        hit.Tab.Vault?.Reveal(hit.Entry);
        AppTray.ShowMainWindow();
    }

    // Biometrisches Entsperren direkt aus der Schnellsuche. Die Systemabfrage
    // nimmt dem Flyout den Fokus - ohne _suppressAutoHide würde es sich verbergen.
    private async void OnBiometricUnlock(object? sender, RoutedEventArgs e)
    {
        // Works only for a locked tab with a non-empty file path. The key file remembered for that
        // path is passed along with the passphrase.
        if (Vm?.LockedTab is not { FilePath: { Length: > 0 } path } tab) return;

        _suppressAutoHide = true;
        try
        {
            await BiometricUnlockCommands.TryUnlockAsync(
                this,
                path,
                passphrase => tab.Unlock(
                    passphrase,
                    KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, path)));
        }
        finally
        {
            _suppressAutoHide = false;
        }

        // Refreshes afterwards whether the unlock succeeded or not, then takes focus back from the
        // system prompt.
        Vm.Refresh();
        Activate();
        EnsureSearchFocus();
    }
}
