/*
 * Entry point: installs crash logging, parses command-line options, then builds and runs the
 * Avalonia desktop app with platform detection and the Inter font.
 */
using Avalonia;
using System;
using VelmeVan.App.Services;

namespace VelmeVan.App;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        CrashLog.Install();
        // Must run before the app starts, because App reads StartupOptions.StartHidden when it
        // sets up the main window.
        StartupOptions.Read(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = true })
            .WithInterFont()
            .LogToTrace();
    }
}
