/*
 * Settings window that shares the app's settings view model and lets the user revoke a stored
 * biometric entry: after a confirmation dialog, it deletes that user's entry and reloads the view
 * model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        DataContext = App.CurrentSettingsVm;
    }

    private async void OnRevokeBiometric(object? sender, RoutedEventArgs e)
    {
        // The user name comes from the clicked button's Tag; if there is no string Tag, nothing
        // happens.
        if (sender is not Button btn || btn.Tag is not string user) return;
        var confirm = new ConfirmDialog(
            "Biometrie widerrufen",
            $"Biometrischer Zugang fuer '{user}' wirklich widerrufen? " +
            "Der Adminkey wird per Win-Hello/TPM/CredMan widerruflich gewrappt abgelegt; " +
            "beim naechsten Entsperren wird das Master-Passwort wieder abgefragt.");
        var ok = await confirm.ShowDialog<bool>(this);
        // If the dialog is declined, nothing is deleted.
        if (!ok) return;

        await VelmeVan.App.Services.BiometricStorage.Delete(user);
        // Reloads the view model so the window shows the removal.
        if (DataContext is SettingsViewModel vm) await vm.RefreshAsync();
    }
}
