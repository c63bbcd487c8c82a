/*
 * Lets the user sign in, open entries in a list and pick a local save path through a view model,
 * then closes with the model's Build result, or null on cancel. The two-argument constructor gives
 * the model a browser-opening callback and starts it once the window has opened. Event handlers
 * only forward input to the model. One cancellation source is passed to every async model call and
 * is cancelled when the window closes, so pending work stops.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

/// <summary>Interactive dialog for linking a database to a Nextcloud target.</summary>
public partial class NextcloudTargetWindow : Window
{
    /// <summary>
    /// Shared by all async model calls; cancelled and disposed only in OnClosed.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    public NextcloudTargetWindow()
    {
        InitializeComponent();
        NativeMenuBuilder.AttachTo(this);
    }

    public NextcloudTargetWindow(string suggestedFileName, string localPath)
        : this()
    {
        var model = new NextcloudTargetViewModel(suggestedFileName, localPath, OpenBrowserAsync);
        DataContext = model;
        // Cancellation is swallowed because it occurs when the window closes mid-start.
        Opened += async (_, _) =>
        {
            try { await model.StartAsync(_closing.Token); }
            catch (OperationCanceledException) { }
        };
    }

    private NextcloudTargetViewModel? Model => DataContext as NextcloudTargetViewModel;

    private static Task OpenBrowserAsync(Uri url)
    {
        // UseShellExecute lets the OS open the URL with its default handler; the returned process
        // handle is disposed at once.
        using var _ = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private async void OnSignIn(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            await model.SignInAsync(_closing.Token);
    }

    private void OnSignOut(object? sender, RoutedEventArgs e) => Model?.SignOut();

    private async void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (Model is not { } model)
            return;
        // Acts on the current selection, so a double-tap with nothing selected does nothing.
        if (ItemList.SelectedItem is not SyncBrowserItem item)
            return;
        try { await model.EnterAsync(item, _closing.Token); }
        catch (OperationCanceledException) { }
    }

    private void OnAccept(object? sender, RoutedEventArgs e)
    {
        // A null Build result keeps the dialog open.
        if (Model?.Build() is not { } result)
            return;
        Close(result);
    }

    private async void OnPickLocalPath(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
            return;
        var path = await FilePickers.SavePathAsync(this, new FilePickerSaveOptions
        {
            Title = "Lokale Datenbank",
            DefaultExtension = "kdbx",
            SuggestedFileName = model.FileName,
            ShowOverwritePrompt = false,
            FileTypeChoices = [new FilePickerFileType("KeePass-Datenbank") { Patterns = ["*.kdbx"] }],
        });
        // A null or empty path means the picker was dismissed, so LocalPath keeps its value.
        if (!string.IsNullOrEmpty(path))
            model.LocalPath = path;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    protected override void OnClosed(EventArgs e)
    {
        // Cancel runs before Dispose so awaiting calls see the cancellation.
        _closing.Cancel();
        _closing.Dispose();
        base.OnClosed(e);
    }
}
