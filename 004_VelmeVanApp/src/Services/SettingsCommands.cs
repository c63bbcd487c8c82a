using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using VelmeVan.App.Views;

namespace VelmeVan.App.Services;

public static class SettingsCommands
{
    /// <summary>
    /// Öffnet die Einstellungen: modal über einem sichtbaren Besitzer, sonst als
    /// eigenes Fenster, das nach vorn geholt wird. Kehrt zurück, sobald das Fenster
    /// geschlossen ist.
    /// </summary>
    public static async Task ShowAsync(Window? owner)
    {
        var window = new SettingsWindow();
        // A hidden owner can't host a modal dialog, so the window is shown on its own.
        if (owner != null && owner.IsVisible)
            await window.ShowDialog(owner);
        else
        {
            var done = new TaskCompletionSource();
            // Subscribed before Show so a close can't be missed; TrySetResult tolerates a repeated
            // Closed.
            window.Closed += (_, _) => done.TrySetResult();
            window.Show();
            // The application is activated first so the window comes to the front even when
            // another app has focus.
            MacApplicationCommands.Activate();
            window.Activate();
            await done.Task;
        }
    }
}
