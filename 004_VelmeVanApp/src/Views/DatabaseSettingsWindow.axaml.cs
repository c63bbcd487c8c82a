using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

/// <summary>
/// Dialog for editing database-level settings (name, description, master key
/// policy, compression, recycle bin, history limits). On OK it closes with the
/// result of applying the settings; on Cancel it closes with <c>false</c>.
/// </summary>
public partial class DatabaseSettingsWindow : Window
{
    private readonly DatabaseSettingsViewModel _settings;
    private readonly Func<Window, Task>? _changeMasterKey;

    public DatabaseSettingsWindow(DatabaseSettingsViewModel settings,
        Func<Window, Task>? changeMasterKey = null)
    {
        // This must run first, because the constructor uses ChangeMasterKeyButton afterwards.
        InitializeComponent();
        _settings = settings;
        _changeMasterKey = changeMasterKey;
        DataContext = settings;
        // Only offered when the caller supplies a way to change the master key.
        ChangeMasterKeyButton.IsVisible = changeMasterKey is not null;
        // Give this dialog its own native-menu scope.
        Services.NativeMenuBuilder.AttachTo(this);
    }

    private async void OnChangeMasterKey(object? sender, RoutedEventArgs e)
    {
        // The button is hidden when no delegate was supplied, but this guard still prevents a null
        // call.
        if (_changeMasterKey is null) return;
        // The note is recorded only after the change dialog has fully completed. If the delegate
        // throws, the note is skipped.
        await _changeMasterKey(this);
        _settings.NoteMasterKeyChanged();
    }

    /// <summary>
    /// The dialog result is whatever Apply returns, so OK can still yield false.
    /// </summary>
    private void OnOk(object? sender, RoutedEventArgs e) => Close(_settings.Apply());
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
