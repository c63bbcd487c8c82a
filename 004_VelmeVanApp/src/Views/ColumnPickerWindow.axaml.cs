using Avalonia.Controls;
using Avalonia.Interactivity;
using VelmeVan.App.Services;

namespace VelmeVan.App.Views;

public partial class ColumnPickerWindow : Window
{
    // Required for the design-time tooling and for the XAML loader.
    public ColumnPickerWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the native menu attaches to a loaded window.
        NativeMenuBuilder.AttachTo(this);
    }

    /// <summary>
    /// Create the window bound to the given column settings.
    /// </summary>
    public ColumnPickerWindow(EntryColumnSettings columns) : this()
    {
        // Checkbox bindings read and write this settings object directly, so each toggle applies
        // at once; closing has nothing to commit.
        DataContext = columns;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
