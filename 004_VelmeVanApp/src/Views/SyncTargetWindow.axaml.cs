/*
 * Dialog that lets the user browse sync items from a view model built on SyncServices.Graph,
 * optionally choose a local .kdbx path, and close with the built setup, or with null on cancel.
 * One cancellation source, tied to the window's lifetime, is passed to every async model call.
 * Closing the window therefore stops pending loads, and each handler swallows the resulting
 * OperationCanceledException.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class SyncTargetWindow : Window
{
    /// <summary>
    /// Shared by every async model call in this window and cancelled in OnClosed, so in-flight
    /// loads stop once the window closes.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    public SyncTargetWindow()
    {
        InitializeComponent();
        NativeMenuBuilder.AttachTo(this);
    }

    public SyncTargetWindow(string? suggestedFileName, string? localPath)
        : this()
    {
        var model = new SyncTargetViewModel(SyncServices.Graph, suggestedFileName, localPath);
        DataContext = model;

        // Loading starts only when the window is actually shown, not during construction.
        Opened += async (_, _) =>
        {
            try
            {
                await model.StartAsync(_closing.Token);
            }
            catch (OperationCanceledException)
            {
                // Closed while loading; nothing to report.
            }
        };
    }

    private SyncTargetViewModel? Model => DataContext as SyncTargetViewModel;

    private async void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // The selected item is used rather than the tap target, so a double tap with nothing
        // selected does nothing.
        if (ItemList.SelectedItem is not SyncBrowserItem item) return;

        try
        {
            await model.EnterAsync(item, _closing.Token);
        }
        catch (OperationCanceledException)
        {
            // Closed while loading.
        }
    }

    private async void OnOpenShare(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;

        try
        {
            await model.OpenShareAsync(_closing.Token);
        }
        catch (OperationCanceledException)
        {
            // Closed while loading.
        }
    }

    private void OnAccept(object? sender, RoutedEventArgs e)
    {
        var setup = Model?.Build();
        // If there is no model or Build returns null, the window stays open.
        if (setup is null) return;

        Close(setup);
    }

    private async void OnPickLocalPath(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // When the local path is fixed, the picker is never shown.
        if (model is null || model.IsLocalPathFixed) return;

        var path = await FilePickers.SavePathAsync(this, new FilePickerSaveOptions
        {
            Title = "Lokale Datenbank",
            DefaultExtension = "kdbx",
            SuggestedFileName = model.FileName,
            ShowOverwritePrompt = false,
            FileTypeChoices =
            [
                new FilePickerFileType("KeePass-Datenbank") { Patterns = ["*.kdbx"] },
            ],
        });
        // A dismissed picker yields an empty or null path, which keeps the previous LocalPath.
        if (!string.IsNullOrEmpty(path))
        {
            model.LocalPath = path;
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    protected override void OnClosed(EventArgs e)
    {
        // Cancel runs before Dispose so awaiting calls observe the cancellation.
        _closing.Cancel();
        _closing.Dispose();
        base.OnClosed(e);
    }
}
