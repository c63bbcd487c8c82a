using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using FluentAvalonia.Styling;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Services;
using VelmeVan.App.Views;

namespace VelmeVan.App;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
        // Die UI-Sprache muss stehen, bevor das erste Fenster seine Strings liest; App.axaml
        // kann die Wörterbücher selbst nicht einsacken, weil das Sprachpaket erst aus den
        // Einstellungen kommt.
        Localisation.Strings.Use(Localisation.Language.Resolve(
            AppSettingsStore.Current.Language, Localisation.Language.SystemUiLanguage));
        // Loading the XAML after choosing the language lets markup resolve strings in the active
        // language.
        AvaloniaXamlLoader.Load(this);
        TextContextMenu.Install(this);
        NumberFields.Install(this);
        // The theme variant depends on both skin and appearance, so a skin can override the saved
        // light or dark choice.
        RequestedThemeVariant = AppearanceMode.Variant(
            AppearanceMode.Effective(
                AppSettingsStore.Current.SkinId,
                AppSettingsStore.Current.Appearance));
        SkinManager.Apply(AppSettingsStore.Current.SkinId); // legt das Skin-TemplateSet vor das erste Fenster
        SkinManager.FollowThemeVariant(this); // zieht bei system-gemanagten Skins den Hell/Dunkel-Wechsel nach
        PopularPasswordSeed.LoadDefault();
        NativeMenuBuilder.AttachToApplication(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Fängt nicht abgefangene UI-Ausnahmen und schreibt sie ins Diagnose‑Protokoll.
        CrashLog.InstallDispatcherHook();

        // This runs before any window is created, so the first view already gets secure password
        // input.
        PasswordSecureInput.Install();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Das Zuklappen entscheidet das Fensterereignis (MainWindow), nicht der Lauf-Modus.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The window is always built, even when starting hidden, so the tray can show it
            // later.
            var mainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel()
            };

            // Versteckt starten: kein Start‑Fenster aufblitzen; nur das Infobereichssymbol erscheint.
            if (!StartupOptions.StartHidden)
            {
                // Without a main window, start-up shows nothing until the tray reveals the window.
                desktop.MainWindow = mainWindow;
            }
            AppTray.Install(desktop, mainWindow);
        }

        // The base call comes last, after the lifetime has its window and tray.
        base.OnFrameworkInitializationCompleted();
    }
}
