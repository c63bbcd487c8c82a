/*
 * Handles the start page's buttons by finding the hosting Window and handing it to the static
 * commands in DatabaseFileCommands or SyncCommands. New and open pass any resulting session to the
 * page view model's OnDatabaseOpened callback, while the recent, server, sync and Nextcloud
 * handlers work through the window's MainWindowViewModel instead. Every handler does nothing when
 * the view is not inside a Window or the view model it expects is missing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class StartView : UserControl
{
    public StartView()
    {
        InitializeComponent();
    }

    private async void OnNewDatabase(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not StartViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        var session = await DatabaseFileCommands.CreateNewAsync(window);
        // A null session leaves the start page unchanged; only a returned session is passed on to
        // the callback.
        if (session != null) vm.OnDatabaseOpened.Invoke(session);
    }

    private async void OnOpenDatabase(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not StartViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        var session = await DatabaseFileCommands.OpenExistingAsync(window);
        if (session != null) vm.OnDatabaseOpened.Invoke(session);
    }

    private async void OnOpenRecent(object? sender, RoutedEventArgs e)
    {
        // The RecentDatabases-Item lebt als Button.Tag an der ItemsControl-Item-Vorlage.
        if (sender is not Button { Tag: string path }) return;
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        // Recent entries use the window's view model, not the page's, because OnOpenRecent takes
        // it and the refresh goes through its StartScreen.
        if (window.DataContext is not MainWindowViewModel mainVm) return;

        // A file that is gone has left the stored list; the page drops its row too.
        if (!await DatabaseFileCommands.OpenRecentAsync(window, mainVm, path)) mainVm.StartScreen.Refresh();
    }

    private async void OnConnectToServer(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        // This is the only command here that gets just the window and no view model.
        await SyncCommands.ConnectToServerAsync(window);
    }

    private async void OnSetUpSync(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        if (window.DataContext is not MainWindowViewModel vm) return;

        await SyncCommands.SetUpAsync(window, vm);
    }

    private async void OnSetUpNextcloud(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        if (window.DataContext is not MainWindowViewModel vm) return;

        await SyncCommands.SetUpNextcloudAsync(window, vm);
    }
}
