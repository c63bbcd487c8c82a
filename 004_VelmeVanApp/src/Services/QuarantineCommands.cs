/*
 * Offers, at most once per process, to remove the quarantine marker from the app's own bundle.
 * Each dialog is shown over the given window and awaited, and a second dialog then reports whether
 * the clearing was complete or partial.
 */
using Avalonia.Controls;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>
/// Offers to remove the quarantine marker from the app's own bundle.
/// Owner-relative and awaited.
/// </summary>
public static class QuarantineCommands
{
    private static bool _asked;

    /// <summary>
    /// Asks once per process, and only when the own bundle is marked.
    /// </summary>
    public static async Task CheckOnceAsync(Window? owner)
    {
        if (_asked)
        {
            return;
        }

        // The flag is set before any check, so a later call returns at once even when the bundle
        // was unmarked or the offer was declined.
        _asked = true;
        string? bundle = QuarantineGuard.OwnBundle();
        if (!QuarantineGuard.ShouldOffer(true, bundle, bundle is not null && QuarantineGuard.IsMarked(bundle)))
        {
            return;
        }

        var choice = new AppDialog
        {
            Title = Strings.Get("TitelQuarantaene"),
            Symbol = FluentIcons.Common.Symbol.ShieldLock,
            Content = DialogText.Body(Strings.Format("TextQuarantaene", bundle!)),
            PrimaryButtonText = Strings.Get("MarkierungEntfernen"),
            CloseButtonText = Strings.Get("Spaeter"),
        };
        if (await choice.ShowAsync(owner) != AppDialogResult.Primary)
        {
            return;
        }

        // The result decides the second dialog's title, symbol and text, and the partial text also
        // shows the failure count and the bundle path.
        var result = QuarantineGuard.Clear(bundle!);

        var done = new AppDialog
        {
            Title = Strings.Get(result.Complete ? "TitelQuarantaeneEntfernt" : "TitelQuarantaeneTeilweise"),
            Symbol = result.Complete ? FluentIcons.Common.Symbol.CheckmarkCircle : FluentIcons.Common.Symbol.Warning,
            Content = DialogText.Body(result.Complete
                ? Strings.Format("TextQuarantaeneEntfernt", result.Cleared)
                : Strings.Format("TextQuarantaeneTeilweise", result.Cleared, result.Failed, bundle!)),
            CloseButtonText = Strings.Get("OK"),
        };
        await done.ShowAsync(owner);
    }
}
