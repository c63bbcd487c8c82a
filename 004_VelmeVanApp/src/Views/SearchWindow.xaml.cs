/*
 * Modal search dialog backed by the view model. On OK it validates the input and closes with the
 * built search parameters as its result. Invalid input shows a warning dialog and keeps the window
 * open, and Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using FluentIcons.Common;

namespace VelmeVan.App.Views;

public partial class SearchWindow : Window
{
    private readonly SearchViewModel _search;

    public SearchWindow(SearchViewModel search)
    {
        InitializeComponent();
        _search = search;
        DataContext = search;

        NativeMenuBuilder.AttachTo(this);

        // Focusing and selecting all text on open lets typing replace the previous query.
        Opened += (_, _) =>
        {
            SearchInput.Focus();
            SearchInput.SelectAll();
        };
    }

    private async void OnOk(object? sender, RoutedEventArgs e)
    {
        if (!_search.TryValidate(out var message))
        {
            await new AppDialog
            {
                Title = Strings.Get("TitelUngultigerRegex"),
                Symbol = Symbol.Warning,
                Content = DialogText.Body(message),
                CloseButtonText = "OK"
            }.ShowAsync(this);
            return;
        }
        // The value passed to Close becomes the result of the awaited ShowDialog call.
        Close(_search.ToSearchParameters());
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
