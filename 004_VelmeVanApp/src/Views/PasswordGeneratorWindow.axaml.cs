/*
 * Window that shows a password generator and closes with the generated text on accept, or with
 * null on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelmeVan.App.Localisation;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class PasswordGeneratorWindow : Window
{
    public PasswordGeneratorWindow(bool copiesToClipboard = false)
    {
        InitializeComponent();
        DataContext = new PasswordGeneratorViewModel();
        // Only the button label depends on copiesToClipboard; the window never copies anything
        // itself.
        AcceptButton.Content = Strings.Get(copiesToClipboard ? "Kopieren" : "Ubernehmen");
        Services.NativeMenuBuilder.AttachTo(this);
    }

    // Set when the user taps "Übernehmen"; null when they cancel so the caller knows nothing was generated.
    public string? Result { get; private set; }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnAccept(object? sender, RoutedEventArgs e)
    {
        // The cast assumes the constructor's view model is still the DataContext.
        var vm = (PasswordGeneratorViewModel)DataContext!;
        Result = vm.GeneratedPassword;
        Close(Result);
    }
}
