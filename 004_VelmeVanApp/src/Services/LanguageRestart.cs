using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using VelmeVan.App.Localisation;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Services;

/// <summary>
/// Offers a restart after the user changed the language.
/// </summary>
/// <remarks>
/// Restarting must not lose unsaved work, so the shell is asked first
/// (<see cref="UnsavedChangesPrompt.ResolveAsync"/>).
/// </remarks>
public static class LanguageRestart
{
    /// <summary>The language that is currently set.</summary>
    public static string CurrentLanguage => AppSettingsStore.Current.Language;

    /// <summary>Offers the restart after a language change, if there was any.</summary>
    /// <remarks>Without a restart being available, the dialog only says that the change applies after the next start.</remarks>
    /// <param name="owner">The window that owns the dialog.</param>
    /// <param name="languageBefore">The language as it was before the selection.</param>
    /// <param name="shell">Shell whose unsaved work may not be lost without asking; <c>null</c> if there is none.</param>
    /// <returns>Task.</returns>
    public static async Task OfferIfChangedAsync(
        Window owner,
        string languageBefore,
        MainWindowViewModel? shell)
    {
        // The comparison is ordinal and case-sensitive. Choosing the same language again shows no
        // dialog.
        if (AppSettingsStore.Current.Language == languageBefore) { return; }

        if (!AppRestart.IsAvailable)
        {
            await new AppDialog
            {
                Title = Strings.Get("TitelSpracheGeandert"),
                Symbol = FluentIcons.Common.Symbol.Globe,
                Content = DialogText.Body(Strings.Get("TextSpracheNachNeustart")),
                CloseButtonText = Strings.Get("OK"),
            }.ShowAsync(owner);

            return;
        }

        var choice = await new AppDialog
        {
            Title = Strings.Get("TitelSpracheGeandert"),
            Symbol = FluentIcons.Common.Symbol.Globe,
            Content = DialogText.Body(Strings.Get("TextSpracheJetztNeustarten")),
            PrimaryButtonText = Strings.Get("JetztNeuStarten"),
            CloseButtonText = Strings.Get("Spater"),
        }.ShowAsync(owner);

        // Choosing "later" or closing the dialog leaves this process running.
        if (choice != AppDialogResult.Primary) { return; }

        // Before the process is replaced, unsaved work may not silently be lost; cancelling the
        // prompt cancels the restart.
        if (shell is not null
            && await UnsavedChangesPrompt.ResolveAsync(owner, shell, "TextFurDenNeustartBeendet") == UnsavedChangesPrompt.Outcome.Cancel)
        {
            // Cancelling the unsaved-changes prompt keeps the process and all open work as they
            // are.
            return;
        }

        // If the new process cannot be started, this one keeps running and no message is shown.
        if (AppRestart.TryStart())
        {
            // The replacing process is already running — this one shuts down.
            if (Avalonia.Application.Current?.ApplicationLifetime is
                IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // Shutdown happens only under a classic desktop lifetime. Under any other lifetime
                // this process is not ended here.
                lifetime.Shutdown();
            }
        }
    }
}
