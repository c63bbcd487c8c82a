/*
 * Sets up a help window by loading its XAML layout, passing it to NativeMenuBuilder.AttachTo and
 * binding a new HelpViewModel; OnClose closes it.
 */
using Avalonia.Controls;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        NativeMenuBuilder.AttachTo(this);
        DataContext = new HelpViewModel();
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
