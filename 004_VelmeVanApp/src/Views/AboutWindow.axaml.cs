using Avalonia.Controls;
using Avalonia.Interactivity;
using VelmeVan.App.Services;

namespace VelmeVan.App.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Dialog showing version, platform, runtime and notice; the update button closes this window
    /// before starting the update check.
    /// </summary>
    public AboutWindow()
    {
        InitializeComponent();
        NativeMenuBuilder.AttachTo(this);
        DataContext = AboutInfo.Current();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnCheckForUpdates(object? sender, RoutedEventArgs e)
    {
        // The Check for Updates dialog opens over the main window, not over Über VelmeVan.
        Close();
        // Closing first means the update check continues after this window is gone.
        await NativeMenuBuilder.CheckForUpdatesAsync();
    }
}
