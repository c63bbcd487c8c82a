/*
 * Opens or closes the quick-search window for the view model behind the given main window.
 */
using Avalonia.Controls;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;

namespace VelmeVan.App.Services;

public static class QuickSearchCommands
{
    /// <summary>Einblenden oder — falls schon offen — schließen.</summary>
    public static void Toggle(Window mainWindow)
    {
        // Does nothing when the window's DataContext is null or not a MainWindowViewModel.
        if (mainWindow.DataContext is MainWindowViewModel vm)
            QuickSearchWindow.Toggle(vm);
    }
}
