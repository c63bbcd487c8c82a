using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;

namespace VelmeVan.App.Services;

/// <summary>
/// Das Symbol in der Menüleiste. Das Schliessen des Fensters verbirgt es nur, die App
/// bleibt über das Symbol erreichbar.
/// </summary>
public static class AppTray
{
    private static TrayIcon? _icon;
    private static Window? _mainWindow;
    private static IClassicDesktopStyleApplicationLifetime? _desktop;

    public static bool IsQuitting { get; private set; }

    // Läuft gerade eine Rückfrage?
    private static bool _asking;

    public static void Install(IClassicDesktopStyleApplicationLifetime desktop, Window mainWindow)
    {
        _desktop = desktop;
        _mainWindow = mainWindow;

        // Without a tray icon there is no way back to a hidden window, so closing must end the
        // app.
        if (!TryInstallIcon())
        {
            // Kein Symbol: Schliessen des Fensters beendet die App.
            mainWindow.Closed += (_, _) => Quit();
            GlobalHotkeys.ApplyAll(mainWindow);
            return;
        }

        // Registered only when the icon exists, because only then does closing hide instead of
        // quit.
        desktop.ShutdownRequested += (_, e) =>
        {
            // Ein Beenden, das nicht über Quit() kommt, wird abgelehnt, siehe VetoesShutdown.
            if (VetoesShutdown(IsQuitting, OperatingSystem.IsWindows(), HasUnsavedChanges()))
            {
                e.Cancel = true;
                Dispatcher.UIThread.Post(() => _ = AskThenQuitAsync(
                    OperatingSystem.IsWindows() ? "TextWindowsBeendetVelmeVan" : "TextVelmeVanWirdBeendet",
                    OperatingSystem.IsWindows()));
                return;
            }

            // Quit() already released hotkeys and the icon, so a shutdown it started skips the
            // cleanup below.
            if (IsQuitting) return;

            IsQuitting = true;

            GlobalHotkeyHost.UnregisterAll();
            _icon?.Dispose();
        };

        // Rotes X: das Fenster wird nur verborgen.
        mainWindow.Closing += (_, e) =>
        {
            // During a real quit the close must go through, or Shutdown() would be blocked by the
            // hide.
            if (IsQuitting) return;

            // Cancelling plus Hide keeps the window object alive so ShowMainWindow can reuse it.
            e.Cancel = true;
            mainWindow.Hide();
        };

        // Ein erneutes Aktivieren der App bringt das verborgene Fenster nach vorn.
        if (Application.Current?.TryGetFeature<IActivatableLifetime>() is { } activatable)
        {
            activatable.Activated += (_, e) =>
            {
                // Only Reopen (e.g. clicking the dock icon) restores the window; other activations
                // leave it hidden.
                if (e.Kind == ActivationKind.Reopen)
                    ShowMainWindow();
            };
        }

        GlobalHotkeys.ApplyAll(mainWindow);

        // Beim versteckten Start die zuletzt benutzte Datenbank gesperrt bereitlegen.
        if (StartupOptions.StartHidden
            && mainWindow.DataContext is ViewModels.MainWindowViewModel main)
        {
            DatabaseFileCommands.PrepareLastUsedLocked(main);
            QuarantineCommands.CheckOnceAsync(mainWindow);
        }

        // Beim Sperren des Systems alle Datenbanken sperren (nur macOS meldet es).
        if (OperatingSystem.IsMacOS()) InstallSystemLock(mainWindow);
    }

    private static void InstallSystemLock(Window mainWindow)
    {
        if (!MacSystemLock.Install(() =>
        {
            if (!AppSettingsStore.Current.LockOnSystemLock) return;
            if (mainWindow.DataContext is not ViewModels.MainWindowViewModel mainModel) return;

            // LockAll returns how many databases it locked; the message appears only when at least
            // one was.
            if (mainModel.LockAll(true) > 0)
                StatusMessage.Instance.ShowSuccess(Localisation.Strings.Get("StatusBeimSperrenGesperrt"));

            // Ein offenes Schnellsuche-Fenster über die geänderten Datenbanken informieren.
            Views.QuickSearchWindow.NoteDatabasesChanged();
        }))
            CrashLog.Write("Sperren bei Bildschirmsperre konnte nicht eingehängt werden",
                new InvalidOperationException("MacSystemLock.Install meldete false"));
    }

    public static void ShowMainWindow()
    {
        if (_mainWindow is null) return;

        _mainWindow.Show();
        // Show() alone does not restore a minimized window, so the state is reset explicitly.
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;

        MacApplicationCommands.Activate();
        _mainWindow.Activate();
    }

    /// <summary>
    /// Lehnt ein Beenden ab, das nicht über Quit() ausgelöst wurde: ausser unter Windows
    /// immer, unter Windows nur bei ungespeicherten Änderungen.
    /// </summary>
    public static bool VetoesShutdown(bool isQuitting, bool isWindows, bool hasUnsavedChanges)
        => !isQuitting && (!isWindows || hasUnsavedChanges);

    private static bool HasUnsavedChanges()
        => _mainWindow?.DataContext is ViewModels.MainWindowViewModel main && main.Tabs.Any(t => t.IsDirty);

    /// <summary>Beendet die App, bei ungespeicherten Änderungen erst nach Rückfrage.</summary>
    public static Task QuitAsync() => AskThenQuitAsync("TextVelmeVanWirdBeendet", false);

    /// <summary>
    /// Fragt bei ungespeicherten Änderungen nach, bevor die App beendet wird. Ohne
    /// ungespeicherte Änderungen wird sofort beendet.
    /// </summary>
    private static async Task AskThenQuitAsync(string closingReasonKey, bool fromSystem)
    {
        // Guards against a second prompt while one is open and against prompting after a quit
        // began.
        if (_asking || IsQuitting) return;

        if (HasUnsavedChanges()
            && _mainWindow?.DataContext is ViewModels.MainWindowViewModel main)
        {
            _asking = true;

            // Zero when no native handle is available; the same value is used for Set and Clear.
            var hWnd = _mainWindow.TryGetPlatformHandle()?.Handle ?? nint.Zero;

            try
            {
                // Beim Beenden durch das System den Grund für die Verzögerung hinterlegen.
                if (fromSystem)
                    WindowsShutdownBlock.Set(hWnd,
                        Localisation.Strings.Get("GrundUngespeicherteAnderungen"));

                ShowMainWindow();

                if (await UnsavedChangesPrompt.ResolveAsync(_mainWindow, main, closingReasonKey)
                    != UnsavedChangesPrompt.Outcome.Proceed) return;
            }
            finally
            {
                // Runs even if the prompt throws or the user cancels, so the shutdown block never
                // lingers.
                if (fromSystem) WindowsShutdownBlock.Clear(hWnd);

                _asking = false;
            }
        }

        // Eine noch ausstehende Leerung der Zwischenablage sofort ausführen.
        await ClipboardTimeoutHelper.ClearPendingNowAsync();

        // Reached when there were no unsaved changes or the user chose Proceed.
        Quit();
    }

    public static void Quit()
    {
        // Set before Shutdown() so the Closing and ShutdownRequested handlers let the quit
        // through.
        IsQuitting = true;

        GlobalHotkeyHost.UnregisterAll();
        _icon?.Dispose();
        _desktop?.Shutdown();
    }

    private static bool TryInstallIcon()
    {
        try
        {
            _icon = Build();
            var icons = new TrayIcons { _icon };
            TrayIcon.SetIcons(Application.Current!, icons);

            return true;
        }
        catch (Exception)
        {
            // A partially built icon is dropped so later Dispose calls do nothing.
            _icon = null;
            return false;
        }
    }

    private static TrayIcon Build()
    {
        var menu = new NativeMenu();

        var show = new NativeMenuItem(Localisation.Strings.Get("VaultAnzeigen"));
        show.Click += (_, _) => ShowMainWindow();

        var generate = new NativeMenuItem(Localisation.Strings.Get("PasswortGenerator2"));
        generate.Click += (_, _) => PasswordGeneratorCommands.OpenAndCopyAsync(_mainWindow);

        var settings = new NativeMenuItem(Localisation.Strings.Get("EinstellungenMenu"));
        settings.Click += (_, _) => SettingsCommands.ShowAsync(_mainWindow);

        var quit = new NativeMenuItem(Localisation.Strings.Get("VelmeVanBeenden"));
        quit.Click += (_, _) => QuitAsync();

        menu.Add(show);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(generate);
        menu.Add(settings);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(quit);

        // Als Template-Symbol passt macOS es an helle und dunkle Menüleisten an.
        var icon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(
                new Uri("avares://VelmeVan.App/Assets/velmevan-tray.png"))),
            ToolTipText = "VelmeVan",
            Menu = menu,
            IsVisible = true
        };
        // Must be set on the icon before it is returned and shown.
        MacOSProperties.SetIsTemplateIcon(icon, true);

        return icon;
    }
}
