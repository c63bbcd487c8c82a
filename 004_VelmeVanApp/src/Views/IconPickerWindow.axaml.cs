using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelmeVan.App.Services;
using KeePassLib;

namespace VelmeVan.App.Views;

/// <summary>
/// Picker for the "change entry icon" dialog. Close with
/// <see cref="PwIcon"/> on a pick, null on cancel.
/// </summary>
public partial class IconPickerWindow : Window
{
    public IconPickerWindow()
    {
        InitializeComponent();
        NativeMenuBuilder.AttachTo(this);
        // The item template binds directly to this collection.
        DataContext = PwIconChoices.All;
    }

    private void OnPick(object? sender, RoutedEventArgs e)
    {
        // Each button's Tag is bound to its own PwIconChoice, so the sender identifies the pick; a
        // sender without a choice tag leaves the dialog open.
        if ((sender as Control)?.Tag is PwIconChoice choice) Close(choice.Icon);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    public static async Task<PwIcon?> ShowAsync(Window owner)
        => await new IconPickerWindow().ShowDialog<PwIcon?>(owner);
}
