/*
 * Routes window-wide shortcut keys to vault actions and ties the vault view to its view model, the
 * shared status message and three timers. Key presses are caught at the top level in the tunnel
 * phase. They are resolved against the effective shortcut bindings and sent to entry, clipboard,
 * auto-type or search actions. When the grid loads, the view subscribes to the view model's
 * search-focus request and property changes, and a switch to dirty can schedule change-sync ticks
 * that save once nothing blocks them. Attaching and detaching start and stop the TOTP and
 * status-message timers and the key handler.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class VaultView : UserControl
{
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Presses already consumed are ignored, so one key never triggers a second action here.
        if (e.Handled)
        {
            return;
        }

        if (DataContext is not VaultViewModel)
        {
            return;
        }

        // This may be null; only the flag selected != null reaches Resolve, and several cases
        // below read selected without checking it again.
        var selected = EntryGrid.SelectedItem as EntryRowViewModel;
        var bindings = ShortcutBindings.Effective(AppSettingsStore.Current.ShortcutOverrides, true);
        var textFocused = IsTextFocused(TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement());

        switch (VaultShortcuts.Resolve(e.Key, e.KeyModifiers, bindings, selected != null, textFocused))
        {
            case VaultShortcut.NewEntry:
                // Async actions are started and discarded rather than awaited, so the key is
                // marked handled at once.
                _ = AddEntryAsync();
                break;
            case VaultShortcut.NewGroup:
                _ = AddGroupAsync();
                break;
            case VaultShortcut.DuplicateEntry:
                _ = DuplicateEntryAsync();
                break;
            case VaultShortcut.EditEntry:
                _ = EditEntryAsync();
                break;
            case VaultShortcut.RevealInVault:
                // Repeats the earlier type check only to get a typed reference for the call.
                if (DataContext is not VaultViewModel revealVm)
                {
                    return;
                }
                revealVm.Reveal(selected.Entry);
                break;
            case VaultShortcut.Save:
                // Returning here leaves e.Handled false when saving is not possible, so the key
                // keeps routing.
                if (DataContext is not VaultViewModel saveVm || !saveVm.SaveCommand.CanExecute(null))
                {
                    return;
                }
                saveVm.SaveCommand.Execute(null);
                break;
            case VaultShortcut.CopyUserName:
                _ = CopyToClipboardWithTimeout(selected.UserName, Strings.Get("Benutzername"));
                break;
            case VaultShortcut.CopyPassword:
                _ = CopyToClipboardWithTimeout(selected.Password, Strings.Get("Kennwort"));
                break;
            case VaultShortcut.CopyTotp:
                // Without a TOTP the key is likewise left unhandled.
                if (!selected.HasTotp)
                {
                    return;
                }
                _ = CopyToClipboardWithTimeout(selected.TotpCode, Strings.Get("OTP"));
                break;
            case VaultShortcut.OpenUrl:
                UrlCommands.Open(selected.Url);
                break;
            case VaultShortcut.AutoType:
                OnAutoType(this, new RoutedEventArgs());
                break;
            case VaultShortcut.AutoTypePasswordOnly:
                OnAutoTypePasswordOnly(this, new RoutedEventArgs());
                break;
            case VaultShortcut.FocusSearch:
                FocusSearchBox();
                break;
            case VaultShortcut.AdvancedSearch:
                _ = ShowAdvancedSearchAsync();
                break;
            // Unresolved keys return before being marked handled, so focused controls still
            // receive them.
            default:
                return;
        }

        e.Handled = true;
    }

    private void FocusSearchBox()
    {
        SearchBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        // Selecting the existing text lets typing replace the old query.
        SearchBox.SelectAll();
    }

    /// <summary>
    /// Unhooks the previously hooked view model before hooking the new one, so repeated loads don't
    /// stack handlers; passing null just unhooks.
    /// </summary>
    private void HookSearchFocus(VaultViewModel vm)
    {
        if (_hookedSearchFocus != null)
        {
            _hookedSearchFocus.SearchFocusRequested -= FocusSearchBox;
        }
        _hookedSearchFocus = vm;
        if (_hookedSearchFocus != null)
        {
            _hookedSearchFocus.SearchFocusRequested += FocusSearchBox;
        }
    }

    private void HookSearchState(VaultViewModel vm)
    {
        if (_hookedSearchState != null)
        {
            _hookedSearchState.PropertyChanged -= OnVaultPropertyChanged;
        }
        _hookedSearchState = vm;
        if (_hookedSearchState != null)
        {
            _hookedSearchState.PropertyChanged += OnVaultPropertyChanged;
        }
        // Applied right away because the current search state won't raise a change event.
        ApplyGroupColumnVisibility();
    }

    private void OnVaultPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsSearchActive")
        {
            ApplyGroupColumnVisibility();
        }
        if (e.PropertyName == "IsDirty")
        {
            OnBecameDirty();
        }
        if (e.PropertyName == "IsSyncLinked")
        {
            NativeMenuBuilder.RefreshForCurrentDatabase();
        }
        if (e.PropertyName is "SelectedEntry" or "HasSelectedTotp")
        {
            NativeMenuBuilder.RefreshForCurrentDatabase();
        }
    }

    private void OnBecameDirty()
    {
        // The change event fires both when IsDirty turns true and when it turns false; only the
        // switch to dirty goes on.
        if (DataContext is not VaultViewModel { IsDirty: true } vm)
        {
            return;
        }

        // Scheduling depends on the sync link and the SyncAfterSave setting together.
        if (!ChangeSync.ShouldSchedule(vm.IsSyncLinked, AppSettingsStore.Current.SyncAfterSave))
        {
            return;
        }

        ScheduleChangeSync();
    }

    private void ApplyGroupColumnVisibility()
    {
        if (_groupColumn == null)
        {
            return;
        }
        // The group column shows only during an active search; with no vault view model it is
        // hidden.
        _groupColumn.IsVisible = (DataContext as VaultViewModel)?.IsSearchActive ?? false;
    }

    private void OnFocusSearch(object sender, RoutedEventArgs e)
    {
        FocusSearchBox();
    }

    private async void OnAdvancedSearch(object sender, RoutedEventArgs e)
    {
        await ShowAdvancedSearchAsync();
    }

    private async Task ShowAdvancedSearchAsync()
    {
        if (DataContext is not VaultViewModel vm)
        {
            return;
        }
        // Advanced search needs a Window as owner; under any other top level this does nothing.
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }
        await SearchCommands.ShowAdvancedSearchAsync(window, vm);
    }

    private void OnStatusMessageChanged(object sender, PropertyChangedEventArgs e)
    {
        // The status timer runs only while a status message is active.
        if (e.PropertyName != "IsActive")
        {
            return;
        }
        if (StatusMessage.Instance.IsActive)
        {
            _statusMessageTimer.Start();
            return;
        }
        _statusMessageTimer.Stop();
    }

    private Task CopyToClipboardWithTimeout(string value, string label)
    {
        var top = TopLevel.GetTopLevel(this);
        // Without a top level nothing is copied and a completed task is returned.
        if (top != null)
        {
            return ClipboardTimeoutHelper.CopyWithTimeout(top, value, label);
        }
        return Task.CompletedTask;
    }

    private void OnStatusMessageTick(object sender, EventArgs e)
    {
        // Ticks continue while Update returns true and the timer stops on the first false.
        if (!StatusMessage.Instance.Update())
        {
            _statusMessageTimer.Stop();
        }
    }

    private void OnTotpTick(object sender, EventArgs e)
    {
        if (DataContext is not VaultViewModel vm)
        {
            return;
        }

        // Skip the 1-second tick while the window is not on screen. A
        // hidden vault just recomputes codes nobody sees.
        var top = TopLevel.GetTopLevel(this);
        if (top is Window window && !window.IsVisible)
        {
            return;
        }

        // The open editor's TOTP display is refreshed along with the grid rows.
        if (vm.Editor is { HasTotp: true } editor)
        {
            editor.RefreshTotpDisplay();
        }

        foreach (var row in vm.Entries)
        {
            // Rows without a TOTP are skipped.
            if (row.HasTotp)
            {
                row.RefreshTotpCode();
            }
        }
    }

    private void OnAttached(object sender, RoutedEventArgs e)
    {
        // If a status message is already active, no PropertyChanged will report it, so its timer
        // is started here directly.
        _totpRefreshTimer.Start();
        StatusMessage.Instance.PropertyChanged += OnStatusMessageChanged;
        if (StatusMessage.Instance.IsActive)
        {
            _statusMessageTimer.Start();
        }
    }

    private void OnPreviewPaneLoaded(object sender, RoutedEventArgs e)
    {
        RestorePreviewPaneHeight();
    }

    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null)
        {
            return;
        }
        // Removing before adding keeps a repeated Loaded from registering the handler twice;
        // tunnel routing lets the window-level handler see keys before the focused child.
        top.RemoveHandler(InputElement.KeyDownEvent, OnWindowKeyDown);
        top.AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnDetaching(object sender, RoutedEventArgs e)
    {
        // Reverses OnAttached and OnViewLoaded so no timer or shared-event subscription outlives
        // the view.
        _totpRefreshTimer.Stop();
        StatusMessage.Instance.PropertyChanged -= OnStatusMessageChanged;
        _statusMessageTimer.Stop();
        var top = TopLevel.GetTopLevel(this);
        if (top != null)
        {
            top.RemoveHandler(InputElement.KeyDownEvent, OnWindowKeyDown);
        }
    }

    private void OnColumnLayoutChanged(object sender, EventArgs e)
    {
        SaveColumnLayout();
    }

    /// <summary>
    /// Sets up the entry columns and the column settings, then hooks the
    /// view model's search and save notifications.
    /// </summary>
    private void OnGridLoaded(object sender, EventArgs e)
    {
        // Columns are set up before the column settings are hooked, and the view-model hooks
        // follow.
        SetupEntryColumns();
        HookColumnSettings();
        HookSearchFocus(DataContext as VaultViewModel);
        HookSearchState(DataContext as VaultViewModel);
        HookSaved(DataContext as VaultViewModel);
        NativeMenuBuilder.RefreshForCurrentDatabase();
    }

    private void OnChangeSyncTick(object sender, EventArgs e)
    {
        // With no hooked view model, ticking has no target, so the timer is stopped.
        if (_hookedSaved is not { } vm)
        {
            _changeSyncTimer?.Stop();
            return;
        }

        // Any open owned window, such as a dialog, counts as pending and holds off the save.
        var ownedWindowPending = TopLevel.GetTopLevel(this) is Window window &&
                                 window.OwnedWindows.Count > 0;

        // The third argument is true while the view model syncs or while the view's own after-save
        // sync flag is set.
        switch (ChangeSync.Decide(vm.IsDirty, ownedWindowPending, vm.IsSyncing || _syncingAfterSave))
        {
            case ChangeSyncAction.SaveAndSync:
                // The timer stops before saving so a later tick cannot start a second save.
                _changeSyncTimer?.Stop();
                vm.SaveCommand.Execute(null);
                break;
            // The timer keeps running and the decision is made again on the next tick.
            case ChangeSyncAction.WaitLonger:
                break;
            default:
                // Any other outcome ends the scheduled change sync.
                _changeSyncTimer?.Stop();
                break;
        }
    }
}
