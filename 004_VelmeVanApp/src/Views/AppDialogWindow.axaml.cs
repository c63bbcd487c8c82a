using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelmeVan.App.Services;
using Avalonia.Platform;

namespace VelmeVan.App.Views;

/// <summary>
/// The one window every application dialog runs in.
/// </summary>
/// <remarks>
/// The standard button is default and focused on open so <c>Enter</c>
/// activates it, <c>Escape</c> cancels.
/// </remarks>
public partial class AppDialogWindow : Window
{
    private readonly AppDialog _dialog;
    private bool _answered;
    private bool _programmatic;

    public AppDialogResult Result { get; private set; } = AppDialogResult.None;

    public AppDialogWindow(AppDialog dialog)
    {
        InitializeComponent();   NativeMenuBuilder.AttachTo(this);
        _dialog = dialog;

        Title = dialog.Title;
        Banner.Heading = dialog.Title;
        Banner.Subtitle = dialog.Subtitle;
        Banner.Symbol = dialog.Symbol;
        Body.Content = dialog.Content;

        Button? standard = null;
        Button? closeButton = null;
        foreach (var spec in AppDialogButtons.Lay(dialog.CloseButtonText, dialog.SecondaryButtonText, dialog.PrimaryButtonText))
        {
            var button = new Button { Content = spec.Text, MinWidth = 88 };
            if (spec.IsAccent)
            {
                button.Classes.Add("accent");
            }
            // Copied into a local so each Click handler keeps its own button's result.
            var result = spec.Result;
            button.Click += (_, _) => Answer(result);

            if (spec.IsDefault)
            {
                standard = button;
            }
            if (spec.IsCancel)
            {
                closeButton = button;
            }
            ButtonRow.Children.Add(button);
        }

        // Enter is the default command, Escape the cancel command.
        if (standard is not null)
        {
            standard.IsDefault = true;
        }
        if (closeButton is not null)
        {
            closeButton.IsCancel = true;
        }

        // Focus the default command so Enter works without a click.
        Opened += (_, _) => standard?.Focus();

        // Answer Escape as "dismissed".
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

        // Runs on every close, including those started by Answer and HideDialog; the two flags
        // keep those from raising a second dismissal event.
        Closing += (_, _) =>
        {
            // The window can also be closed by its title-bar button or Alt+F4;
            // that is the same as dismissing the dialog.
            if (!_answered && !_programmatic)
            {
                _dialog.RaiseCloseButtonClick();
            }
        };
    }

    /// <summary>
    /// Closes the dialog without reporting a result.
    /// </summary>
    public void HideDialog()
    {
        // After an answer the window is already closing, so a later hide is ignored.
        if (_answered) return;
        // Set before Close so the Closing handler does not report this close as a dismissal.
        _programmatic = true;
        Close(AppDialogResult.None);
    }

    private void Answer(AppDialogResult result)
    {
        // A second click or Escape arriving while the window closes would otherwise raise events
        // twice.
        if (_answered) return;
        // Set before Close so the Closing handler sees the dialog as answered.
        _answered = true;
        Result = result;

        // Only Primary and None raise events; any other result (such as Secondary) just sets
        // Result and closes.
        if (result == AppDialogResult.Primary)
        {
            _dialog.RaisePrimaryButtonClick();
        }
        else if (result == AppDialogResult.None)
        {
            _dialog.RaiseCloseButtonClick();
        }

        Close(result);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Tunnel routing lets Escape be seen here before the focused control can handle it.
        if (e.Key != Key.Escape || _answered) return;
        // Escape dismisses the dialog.
        Answer(AppDialogResult.None);
        e.Handled = true;
    }
}
