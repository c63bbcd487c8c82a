using Avalonia.Controls;
using VelmeVan.App.Localisation;
using VelmeVan.App.Views;

namespace VelmeVan.App.Services;

/// <summary>
/// Der Kennwort-Generator als Befehl: das Ergebnis geht über
/// <see cref="ClipboardTimeoutHelper"/> in die Zwischenablage.
/// </summary>
public static class PasswordGeneratorCommands
{
    /// <summary>
    /// Als Menüaktion: öffnet den Generator und übernimmt das Ergebnis in die
    /// Zwischenablage. Als Dialog über dem Fenster angezeigt, wenn es sichtbar
    /// ist, sonst als eigenes Fenster.
    /// </summary>
    public static async Task OpenAndCopyAsync(Window? owner)
    {
        PasswordGeneratorWindow dlg = new(copiesToClipboard: true);
        // A hidden or missing owner cannot carry a modal dialog, so the generator then opens as
        // its own window.
        var result = owner is { IsVisible: true }
            ? await dlg.ShowDialog<string?>(owner)
            : await ShowStandaloneAsync(dlg);
        if (result is null)
        {
            return;
        }

        // With no owner, the generator window itself is handed over as the clipboard target, even
        // though it is already closed.
        await ClipboardTimeoutHelper.CopyWithTimeout(owner ?? dlg, result, Strings.Get("Kennwort"));
    }

    private static Task<string?> ShowStandaloneAsync(PasswordGeneratorWindow dlg)
    {
        TaskCompletionSource<string?> done = new();
        // TrySetResult tolerates the Closed event arriving more than once.
        dlg.Closed += (_, _) => done.TrySetResult(dlg.Result);

        dlg.Show();
        // The app is activated before the window so that the standalone generator comes to the
        // front.
        MacApplicationCommands.Activate();
        dlg.Activate();
        return done.Task;
    }
}
