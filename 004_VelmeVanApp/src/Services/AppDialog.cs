using VelmeVan.App.Views;
using FluentIcons.Common;

namespace VelmeVan.App.Services;

/// <summary>
/// The content model for VelmeVan's dialogs, shown in an Avalonia window.
///
/// With a visible owner the dialog is shown as that owner's dialog; without
/// one it opens on its own in the middle of the screen.
///
/// Callers register their handlers before calling ShowAsync and await the
/// returned task for the result.
/// </summary>
public sealed class AppDialog
{
    /// <summary>
    /// Tracks the open window so Hide can reach it; cleared on close so a later Hide does nothing.
    /// </summary>
    private AppDialogWindow? _window;

    /// <summary>
    /// Called when the primary button is clicked.
    /// </summary>
    public event EventHandler? PrimaryButtonClick;

    public event EventHandler? CloseButtonClick;

    public string Title { get; set; } = string.Empty;

    private string subtitle = string.Empty;

    /// <summary>
    /// The body text. Plain text, never combined with another field into a
    /// message.
    /// </summary>
    public string Subtitle
    {
        // Set by callers before ShowAsync; the dialog window reads it for the body text.
        get => subtitle;
        set => subtitle = value ?? string.Empty;
    }

    public object? Content { get; set; }

    /// <summary>
    /// The symbol shown before the title.
    /// </summary>
    public Symbol Symbol { get; set; } = Symbol.Warning;

    public string? PrimaryButtonText { get; set; }

    public string? SecondaryButtonText { get; set; }

    public string? CloseButtonText { get; set; }

    /// <summary>
    /// Shows the dialog and returns a task that completes with its result.
    /// </summary>
    public Task<AppDialogResult> ShowAsync(Avalonia.Controls.Window? owner)
    {
        var window = new AppDialogWindow(this);
        _window = window;
        window.Closed += (_, _) => _window = null;

        // An owner that exists but is hidden counts as no owner, because a modal parented to a
        // hidden window would not be seen.
        if (owner is { IsVisible: true })
        {
            // Awaiting the dialog's own task keeps this method free of
            // event-loop bookkeeping: the task completes exactly when the window
            // closes, whichever of the two close paths closed it
            return window.ShowDialog<AppDialogResult>(owner);
        }

        // No usable owner (a welcome dialog asking before the main window exists,
        // or the window not yet shown): open it unparented in the middle of the
        // screen.
        window.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
        var done = new TaskCompletionSource<AppDialogResult>();
        // Closed is the only completion path for an unparented window, so the result is whatever
        // the window holds when it closes; TrySetResult tolerates a second Closed.
        window.Closed += (_, _) => done.TrySetResult(window.Result);
        window.Show();
        // The app is activated before the window, otherwise an unowned window can open behind the
        // frontmost app.
        MacApplicationCommands.Activate();
        window.Activate();
        return done.Task;
    }

    public void Hide()
    {
        // Safe to call before ShowAsync or after close: with no window it does nothing.
        _window?.HideDialog();
    }

    internal void RaisePrimaryButtonClick()
    {
        PrimaryButtonClick?.Invoke(this, EventArgs.Empty);
    }

    internal void RaiseCloseButtonClick()
    {
        CloseButtonClick?.Invoke(this, EventArgs.Empty);
    }
}
