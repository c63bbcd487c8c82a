using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using FluentIcons.Common;

namespace VelmeVan.App.Views;

/// <summary>
/// The main shell: a skin-backed title strip, one tab per open database and a
/// per-tab close button.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _idleTimer;
    private readonly DispatcherTimer _syncTimer;
    private readonly DispatcherTimer _externalTimer;
    private readonly Dictionary<string, DateTime> _lastSyncAttempt = new(StringComparer.OrdinalIgnoreCase);
    private bool _syncRunning;
    // The shell whose property changes keep the native menu on the current database.
    private MainWindowViewModel? _hookedShell;

    public MainWindow()
    {
        InitializeComponent();
        PreferMicaOnWindows();
        NativeMenuBuilder.MainWindow = this;
        NativeMenuBuilder.AttachTo(this);
        // Moves the PropertyChanged subscription from the old view model to the new one, so a
        // replaced DataContext no longer refreshes the menu and is not held by this handler.
        DataContextChanged += (_, _) =>
        {
            if (_hookedShell is not null)
            {
                _hookedShell.PropertyChanged -= OnShellPropertyChanged;
            }

            _hookedShell = DataContext as MainWindowViewModel;
            if (_hookedShell is not null)
            {
                _hookedShell.PropertyChanged += OnShellPropertyChanged;
            }

            NativeMenuBuilder.RefreshForCurrentDatabase();
        };
        _idleTimer = new DispatcherTimer();
        _idleTimer.Tick += OnIdleTimeout;
        _syncTimer = new DispatcherTimer { Interval = PeriodicSync.Heartbeat };
        _syncTimer.Tick += OnSyncHeartbeat;
        _syncTimer.Start();
        _externalTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _externalTimer.Tick += OnExternalChangeHeartbeat;
        _externalTimer.Start();
        // Pointer movement, pointer presses and key presses count as user activity.
        AddHandler(PointerMovedEvent, OnUserActivity, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnUserActivity, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnUserActivity, RoutingStrategies.Tunnel);
        RestartIdleTimer();
        // Restore the remembered window size and position once the window is open.
        Opened += (_, _) => RestoreWindowSize();
        // Keep the blur effect active while the window is inactive.
        Opened += (_, _) => MacWindowEffects.KeepBlurActiveWhenInactive(this);
        // When a database locks, close the dialogs this window owns.
        DatabaseTabViewModel.Locking += CloseOwnedDialogs;
        // Unsubscribes on close so the static Locking event does not keep this window alive or
        // close dialogs for a window that is gone.
        Closed += (_, _) => DatabaseTabViewModel.Locking -= CloseOwnedDialogs;

        // Let the client area reach the top of the window so the title strip can
        // draw the skin behind the system caption buttons.
        ClaimTheTitleBar();

        Opened += async (_, _) =>
        {
            if (DataContext is not MainWindowViewModel shell)
            {
                return;
            }

            // Awaited, so the check runs exactly once before anything else.
            await QuarantineCommands.CheckOnceAsync(this);
            UpdateCommands.CleanUpAfterInterruptedInstall();
            // Started without awaiting so the update check runs while the last databases reopen;
            // the result is awaited only after they are open, so the prompt appears over the
            // reopened tabs.
            var update = UpdateCommands.CheckOnStartupAsync();
            // Reopen the last database(s) so the app doesn't come back to nothing.
            await DatabaseFileCommands.OpenLastUsedAsync(this, shell);
            var decided = await update;
            await UpdateCommands.PromptIfAvailableAsync(this, shell, decided);
        };
        Closing += (_, _) => RememberWindowSize();
    }

    private void PreferMicaOnWindows()
    {
    }

    /// <summary>Stretches the custom title strip across the very top of the window,
    /// under the OS's caption buttons, and lets it hold our skin.</summary>
    private void ClaimTheTitleBar()
    {
        ExtendClientAreaToDecorationsHint = true;
        // -1 leaves the caption band height to the platform. ApplyTitleBarHeight then reads the
        // real value from WindowDecorationMargin.
        ExtendClientAreaTitleBarHeightHint = -1;
        Opened += (_, _) => ApplyTitleBarHeight();
        // The decoration margin can change after opening, for example on a DPI or state change, so
        // the strip height follows it.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowDecorationMarginProperty)
            {
                ApplyTitleBarHeight();
            }
        };
    }

    private void ApplyTitleBarHeight()
    {
        // The strip and its drag area are as tall as the band the decorations reserve.
        double reserved = WindowDecorationMargin.Top;
        TitleStrip.Height = reserved;
        TitleDragArea.Height = reserved;
    }

    private void OnTitleStripPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag. Right and middle presses pass through.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnTitleStripDoubleTapped(object? sender, TappedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void RestoreWindowSize()
    {
        var settings = AppSettingsStore.Current;
        var screens = new List<PixelRect>();
        var activeScreens = new List<Screen>();
        foreach (var screen in Screens.All)
        {
            activeScreens.Add(screen);
            screens.Add(screen.WorkingArea);
        }
        // Use WorkingArea, not Bounds, and clamp the restored size to the monitor
        // the window comes back on, so an oversized window doesn't end up off-screen.
        Screen? restoreScreen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (settings.HasMainWindowPosition)
        {
            int index = WindowSizeMemory.IndexOfScreenAt(
                new PixelPoint(settings.MainWindowX, settings.MainWindowY), screens);
            if (index >= 0)
            {
                restoreScreen = activeScreens[index];
            }
        }

        double scaling = restoreScreen?.Scaling ?? 1;
        // Working areas are in physical pixels, and Width/Height are device-independent. At
        // scaling 1.5, a 2880 px wide area allows at most 1920.
        double screenWidth = restoreScreen is null ? 0 : restoreScreen.WorkingArea.Width / scaling;
        double screenHeight = restoreScreen is null ? 0 : restoreScreen.WorkingArea.Height / scaling;
        var (width, height) = WindowSizeMemory.Clamp(
            settings.MainWindowWidth, settings.MainWindowHeight,
            screenWidth, screenHeight,
            MinWidth, MinHeight);
        // NaN from Clamp means that dimension is kept at its XAML default, 1120 by 700.
        if (!double.IsNaN(width)) Width = width;
        if (!double.IsNaN(height)) Height = height;
        RestoreWindowPosition(settings, scaling, screens);
        // Maximized is applied after size and position, so un-maximizing returns to the remembered
        // normal bounds.
        if (settings.MainWindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Moves the window back to its remembered position when that position is still
    /// usable on the current screens.
    /// </summary>
    private void RestoreWindowPosition(
        AppSettings settings, double scaling, List<PixelRect> areas)
    {
        if (!settings.HasMainWindowPosition)
        {
            return;
        }

        var candidate = new PixelRect(
            settings.MainWindowX,
            settings.MainWindowY,
            (int)Math.Round(Width * scaling),
            (int)Math.Round(Height * scaling));
        // Requires part of the window's 120 by 40 area to fall on a working area, so a position
        // left from a disconnected monitor is ignored.
        if (WindowSizeMemory.IsPositionUsable(candidate, areas, 120, 40))
        {
            Position = candidate.Position;
        }
    }

    private void RememberWindowSize()
    {
        var settings = AppSettingsStore.Current;
        // The maximized flag is always saved. Width, height and position are saved only when
        // WindowSizeMemory allows it, so a maximized or minimized state doesn't overwrite the
        // normal bounds.
        settings.MainWindowMaximized = WindowState == WindowState.Maximized;
        // Size and position are only remembered from the normal window state.
        if (WindowSizeMemory.ShouldRemember(WindowState == WindowState.Normal, Width, Height))
        {
            settings.MainWindowWidth = Width;
            settings.MainWindowHeight = Height;
        }

        if (WindowSizeMemory.ShouldRememberPosition(WindowState == WindowState.Normal))
        {
            settings.HasMainWindowPosition = true;
            settings.MainWindowX = Position.X;
            settings.MainWindowY = Position.Y;
        }

        AppSettingsStore.Save();
    }

    private void OnUserActivity(object? sender, RoutedEventArgs e) => RestartIdleTimer();
    public void NoteUserActivity() => RestartIdleTimer();

    /// <summary>The close button on a database tab - prompt to save unsaved edits.</summary>
    private async void OnCloseTab(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not DatabaseTabViewModel tab)
        {
            return;
        }
        await CloseTabAsync(tab);
    }

    /// <summary>Closes the active database tab, prompting to save just like the
    /// tab's own close button.</summary>
    public async Task CloseActiveDatabaseAsync()
    {
        if (DataContext is not MainWindowViewModel shell || shell.SelectedTab is not DatabaseTabViewModel tab)
        {
            return;
        }
        await CloseTabAsync(tab);
    }

    private async Task CloseTabAsync(DatabaseTabViewModel tab)
    {
        if (DataContext is not MainWindowViewModel shell)
        {
            return;
        }

        // Only a tab with a vault has edits to save.
        if (tab.IsDirty && tab.Vault is { } vault)
        {
            var choice = await new AppDialog
            {
                Title = Strings.Get("TitelUngespeicherteAnderungen"),
                Symbol = Symbol.Warning,
                Content = DialogText.Body(Strings.Format("TextTabUngespeichert", tab.Header)),
                PrimaryButtonText = Strings.Get("Speichern"),
                SecondaryButtonText = Strings.Get("Verwerfen"),
                CloseButtonText = Strings.Get("Abbrechen"),
            }.ShowAsync(this);

            // Closing the dialog or pressing cancel keeps the tab open. Discard falls through and
            // closes without saving.
            if (choice is not (AppDialogResult.Primary or AppDialogResult.Secondary))
            {
                return;
            }

            // A failed save keeps the tab open with its changes.
            if (choice is AppDialogResult.Primary && !vault.TrySave())
            {
                return;
            }
        }

        shell.CloseTab(tab);
    }

    private void RestartIdleTimer()
    {
        // Stopped first so that turning auto-lock off in settings also cancels a countdown already
        // running.
        _idleTimer.Stop();
        var settings = AppSettingsStore.Current;
        if (!settings.IsAutoLockEnabled)
        {
            return;
        }

        // Any setting below one minute, including zero or negative, is raised to one minute.
        _idleTimer.Interval = TimeSpan.FromMinutes(Math.Max(1, settings.AutoLockMinutes));
        _idleTimer.Start();
    }

    /// <summary>
    /// Fires on each PeriodicSync.Heartbeat tick. _syncRunning blocks a second round from starting
    /// while a previous tick is still awaiting a sync, so at most one vault syncs at a time across
    /// overlapping ticks.
    /// </summary>
    private async void OnSyncHeartbeat(object? sender, EventArgs e)
    {
        if (_syncRunning || DataContext is not MainWindowViewModel shell)
        {
            return;
        }

        AppSettings settings = AppSettingsStore.Current;
        if (!settings.IsPeriodicSyncEnabled)
        {
            return;
        }

        // Read once per tick. A dialog opened during an awaited sync is not seen until the next
        // tick.
        bool dialogOpen = OwnedWindows.Count > 0;
        DateTime now = DateTime.UtcNow;
        // Iterates over a snapshot because awaiting a sync yields to the dispatcher, and a tab may
        // be opened or closed meanwhile.
        foreach (DatabaseTabViewModel tab in shell.Tabs.ToList())
        {
            if (tab.Vault is not { DatabasePath: { Length: > 0 } } vault)
            {
                continue;
            }
            DatabaseSyncLink? link = SyncCommands.LinkFor(vault);
            if (!PeriodicSync.CanSync(link is not null, tab.IsLocked, dialogOpen, _syncRunning))
            {
                continue;
            }

            // Before the first attempt in this session, the link's last successful sync time
            // decides whether a round is due. After that, the in-memory attempt time decides.
            // Paths compare case-insensitively.
            DateTime last = _lastSyncAttempt.TryGetValue(vault.DatabasePath, out DateTime attempted)
                ? attempted
                : link!.LastSyncUtc;
            if (!PeriodicSync.IsDue(true, settings.PeriodicSyncMinutes, last, now))
            {
                continue;
            }

            // The attempt time is recorded before syncing, so a failing or slow sync is not
            // retried on every heartbeat; the next try waits a full interval from this attempt
            // rather than from the link's last successful sync.
            _lastSyncAttempt[vault.DatabasePath] = now;
            _syncRunning = true;
            try
            {
                // Silent background round.
                await SyncCommands.SyncAsync(this, vault, silent: true);
            }
            finally
            {
                _syncRunning = false;
            }
        }
    }

    private void OnExternalChangeHeartbeat(object? sender, EventArgs e)
    {
        // Never replace a vault behind an open dialog or a running sync; the next
        // tick retries.
        if (_syncRunning || OwnedWindows.Count > 0)
        {
            return;
        }
        if (DataContext is not MainWindowViewModel shell)
        {
            return;
        }

        // Snapshot, since taking external changes may change the tab collection.
        foreach (DatabaseTabViewModel tab in shell.Tabs.ToList())
        {
            // Skips locked tabs, vaults in the middle of a sync, and sessions that are not open,
            // so reloading never races a sync or touches a closed file.
            if (tab.Vault is { } vault
                && !tab.IsLocked
                && !vault.IsSyncing
                && vault.Session.IsOpen
                && vault.Session.HasExternalChange())
            {
                vault.TakeExternalChanges();
            }
        }
    }

    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainWindowViewModel.Vault))
        {
            return;
        }

        NativeMenuBuilder.RefreshForCurrentDatabase();
        QuickSearchWindow.NoteDatabasesChanged();
    }

    private void CloseOwnedDialogs()
    {
        foreach (Window dialog in OwnedWindows.ToList())
        {
            dialog.Close();
        }

        // A locked vault may not leave a secret on the clipboard.
        ClipboardTimeoutHelper.ClearPendingNowAsync();
    }

    private void OnIdleTimeout(object? sender, EventArgs e)
    {
        // LockAfterIdle returns how many databases it locked. Quick search is told only when at
        // least one actually locked.
        if (DataContext is MainWindowViewModel shell && shell.LockAfterIdle() > 0)
        {
            QuickSearchWindow.NoteDatabasesChanged();
        }
    }
}
