/*
 * Handles the clicks of a window whose bindings resolve against a FieldSchemaViewModel. Each row
 * handler reads a field row or a field name from the clicked control's DataContext and passes it
 * to the view model. Removal first asks for confirmation.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using FluentIcons.Common;

namespace VelmeVan.App.Views;

/// <summary>Fenster für selbst angelegte Felder: Kopf, eigenes Feld,
/// Felderliste, nicht vereinbarte Felder.</summary>
public partial class FieldSchemaWindow : Window
{
    /// <summary>
    /// Every handler sends its work to this view model, which is also the window's DataContext.
    /// </summary>
    private readonly FieldSchemaViewModel _schema;

    public FieldSchemaWindow(FieldSchemaViewModel schema)
    {
        InitializeComponent();
        _schema = schema;
        DataContext = schema;
        NativeMenuBuilder.AttachTo(this);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnRename(object? sender, RoutedEventArgs e)
    {
        // Any other DataContext makes the click do nothing.
        if ((sender as Control)?.DataContext is FieldRowViewModel row)
            _schema.RenameCommand.Execute(row);
    }

    private void OnAdopt(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is string name)
            _schema.AdoptCommand.Execute(name);
    }

    private void OnToggleProtection(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle
            || toggle.DataContext is not FieldRowViewModel row)
            return;

        // IsChecked is nullable, so the indeterminate state also counts as unprotected.
        _schema.SetProtection(row, toggle.IsChecked == true);
    }

    private async void OnRemove(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not FieldRowViewModel row) return;

        var dialog = new AppDialog
        {
            Title = Strings.Get("FeldUeberallEntfernen"),
            Symbol = Symbol.Delete,
            Content = DialogText.Body(Strings.Format(
                "FrageFeldEntfernen", row.Definition.Name, row.UsageCount)),
            PrimaryButtonText = Strings.Get("Entfernen"),
            CloseButtonText = Strings.Get("Abbrechen")
        };
        // Any result other than the primary button, including closing the dialog, cancels the
        // removal.
        if (await dialog.ShowAsync(this) != AppDialogResult.Primary) return;

        _schema.Remove(row);
    }
}
