using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

/// <summary>
/// Eine gesperrte Kartei. Sie laesst sich entsperren (Hauptpasswort oder Biometrie)
/// oder schliessen, womit man in den Starter zurueckkehrt.
/// </summary>
public partial class LockedView : UserControl
{
    public LockedView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// async void because it is an event handler; an exception escaping after an await would go to
    /// the UI thread, so Unlock failures are caught below.
    /// </summary>
    private async void OnUnlock(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LockedViewModel vm) return;
        // The master key dialog and the biometric prompt need an owner Window; any other top level
        // stops here without a message.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;

        var dlg = MasterKeyWindow.Create(Strings.Get("MasterPasswortEingeben"));
        dlg.PresetKeyFile(KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, vm.Session.LockedPath));
        var password = await dlg.ShowDialog<string?>(owner);
        // A null result means the dialog was cancelled, and nothing is changed.
        if (password is null) return;

        // Der Pfad muss vor dem Entsperren genommen werden, sonst fallen Merken und das
        // Anbieten der Biometrie weg.
        var lockedPath = vm.Session.LockedPath;

        try
        {
            // Die Schluesseldatei wird mitgegeben.
            vm.Session.Unlock(password, dlg.KeyFilePath);
        }
        catch (Exception ex)
        {
            // The error text stays visible after later attempts, and it is only replaced by the
            // next error.
            ShowError(Strings.Get("FehlerEntsperrenFehlgeschlagen") + " " + ex.Message);
            return;
        }

        if (lockedPath != null)
        {
            KeyFileMemory.Remember(AppSettingsStore.Current.KeyFiles, lockedPath, dlg.KeyFilePath);
            AppSettingsStore.Save();
        }

        // Fuer eine Datei, deren Geheimnis noch nicht hinterlegt ist, wird die Biometrie
        // angeboten.
        if (lockedPath != null)
            await BiometricUnlockCommands.OfferIfNewAsync(owner, lockedPath, password);

        // This is reached only after a successful unlock.
        vm.OnUnlocked();
    }

    /// <summary>
    /// Entsperrt mit der Biometrie des Betriebssystems; die gemerkte Schluesseldatei
    /// wird mitgegeben.
    /// </summary>
    private async void OnUnlockWithBiometrics(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LockedViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // Biometrics need the locked path to find the stored secret, so a null path does nothing.
        if (vm.Session.LockedPath is not { } path) return;

        var result = await BiometricUnlockCommands.TryUnlockAsync(owner, path, pw =>
            vm.Session.Unlock(pw, KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, path)));

        if (result == BiometricUnlockCommands.UnlockOutcome.Opened)
            vm.OnUnlocked();
    }

    // Schliessen: zurueck in den Starter.
    private void OnCloseToStart(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LockedViewModel vm) return;
        // The session is closed before switching, so the starter never sees an open session.
        vm.Session.Close();
        vm.OnCloseToStart();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
