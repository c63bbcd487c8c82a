/*
 * Code-behind for the settings window, which wires button clicks and key presses to the settings
 * view model and to shared update, sign-in, biometric and hotkey commands. It loads the view model
 * as DataContext on construction. Many handlers reach the main window through
 * NativeMenuBuilder.MainWindow and quietly return when it or its view model is missing. Row
 * buttons find their row through the sender's Tag. Closing saves the global hotkey enabled flags
 * and re-applies every hotkey to the main window.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        DataContext = SettingsViewModel.Load();
        // A standalone Window doesn't reliably inherit the application's
        // global native menu bar, so attach the same one explicitly —
        // no-ops on platforms with no native global menu.
        NativeMenuBuilder.AttachTo(this);
        // Registered on the window with bubble routing, so key presses from focused child controls
        // reach this handler while a shortcut is being recorded.
        AddHandler(InputElement.KeyDownEvent, OnSettingsKeyDown, RoutingStrategies.Bubble);

        Closing += (_, _) =>
        {
            // The main window owns the live registration, so it must reflect
            // the toggle immediately (not only on the next launch).
            if (DataContext is SettingsViewModel vm)
            {
                // Each row writes its toggle into the settings store first; otherwise Save would
                // persist stale enabled flags.
                foreach (var row in vm.GlobalHotkeyRows)
                    row.StoreEnabled();
                AppSettingsStore.Save();
            }

            // Runs even when the DataContext is not the settings view model, and does nothing
            // without a main window.
            if (NativeMenuBuilder.MainWindow is { } main)
                GlobalHotkeys.ApplyAll(main);
        };
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnCheckForUpdates(object? sender, RoutedEventArgs e)
    {
        if (NativeMenuBuilder.MainWindow?.DataContext is not MainWindowViewModel main)
            return;

        await UpdateCommands.CheckManuallyAsync(this, main);

        // Refreshed only after the awaited check finishes, so the shown last-check time includes
        // this check.
        if (DataContext is SettingsViewModel vm)
            vm.RefreshLastUpdateCheck();
    }

    private async void OnToggleSignIn(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
            return;

        if (vm.IsSignedIn)
            SyncServices.Account.SignOut();
        else
            await SyncCommands.EnsureSignedInAsync(this);

        // Refreshed in both branches, including when sign-in ends without an account, so the
        // button state matches the service.
        vm.RefreshSignInState();
    }

    private async void OnRollBack(object? sender, RoutedEventArgs e)
    {
        if (NativeMenuBuilder.MainWindow?.DataContext is not MainWindowViewModel main)
            return;

        await UpdateCommands.RollBackAsync(this, main);
    }

    private void OnRecordShortcut(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
            return;

        if ((sender as Button)?.Tag is ShortcutRowViewModel row)
            vm.StartRecording(row);
    }

    private void OnResetOneShortcut(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
            return;

        if ((sender as Button)?.Tag is ShortcutRowViewModel row)
        {
            // The default goes through ApplyShortcut, the same path a recorded key takes, rather
            // than being assigned to the row directly.
            var d = ShortcutBindings.Default(row.Action, true);
            vm.ApplyShortcut(row, d.Key, d.KeyModifiers);
        }
    }

    private void OnResetShortcuts(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.ResetShortcuts();
    }

    private void OnRevokeBiometric(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
            return;

        if ((sender as Button)?.Tag is BiometricUnlockRowViewModel row)
        {
            BiometricUnlockCommands.Revoke(row.Path);
            // Reloads the list so it reflects the revoked entry.
            vm.RefreshBiometricUnlocks();
        }
    }

    private void OnRevokeAllBiometric(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
            return;

        BiometricUnlockCommands.RevokeAll();
        vm.RefreshBiometricUnlocks();
    }

    private void OnRecordGlobalHotkey(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
            return;

        // Casts to Control rather than Button, so any control carrying the row in its Tag can
        // start recording.
        if ((sender as Control)?.Tag is GlobalHotkeyRowViewModel row)
            vm.StartRecordingGlobalHotkey(row);
    }

    private void OnResetGlobalHotkey(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is GlobalHotkeyRowViewModel row)
        {
            // Directly applies the default and re-registers live, so the action
            // works right away on platforms that can register it.
            if (NativeMenuBuilder.MainWindow is { } w)
                row.Reset(w);
        }

        // Overlap is re-reported even when no row or main window was found.
        if (DataContext is SettingsViewModel vm)
            vm.ReportOverlap();
    }

    /// <summary>
    /// True for the left and right Shift, Ctrl, Alt and Win keys, which never complete a binding on
    /// their own. Holding Ctrl and then pressing K arrives as Key.K with the Control modifier.
    /// </summary>
    private static bool IsBareModifier(Key key) => key is Key.LeftShift or Key.RightShift
        or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin;

    private void OnSettingsKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
            return;

        // A recording panel, if either is recording, owns the next keypress.
        if (vm.RecordingGlobalHotkey() is { } globalHotkeyRow)
        {
            if (e.Key == Key.Escape)
            {
                // Esc cancels, but it still belongs to the recorder — don't let
                // it fall through and close the whole window.
                globalHotkeyRow.StopRecording();
                e.Handled = true;
                return;
            }

            if (IsBareModifier(e.Key))
            {
                e.Handled = true;
                return; // just modifiers held down so far
            }

            // Without a main window the key is still consumed but nothing is applied, so recording
            // stays active.
            if (NativeMenuBuilder.MainWindow is { } w)
                vm.ApplyGlobalHotkey(globalHotkeyRow, w, e.Key, e.PhysicalKey, e.KeyModifiers);

            e.Handled = true;
            return;
        }

        // Global hotkey recording takes priority; among shortcut rows only the first one recording
        // receives the key.
        var row = vm.Shortcuts.FirstOrDefault(r => r.IsRecording);
        // With nothing recording, the key is left unhandled for normal processing.
        if (row is null)
            return;

        if (e.Key == Key.Escape)
        {
            vm.StopRecording();
            e.Handled = true;
            return;
        }

        if (IsBareModifier(e.Key))
        {
            e.Handled = true;
            return;
        }

        // Pressing Ctrl+Shift+S records Key.S with Control and Shift as modifiers.
        vm.ApplyShortcut(row, e.Key, e.KeyModifiers);
        e.Handled = true;
    }

    private void OnResetSkippedVersion(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.SkippedUpdateVersion = string.Empty;
    }
}
