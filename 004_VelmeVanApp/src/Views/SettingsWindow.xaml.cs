/*
 * Builds the settings window's global hotkey row in code and handles its record and reset buttons.
 * The row's controls bind to properties of the window's DataContext for label, state, display
 * text, error and warning. Both button handlers write the new key and modifiers into the app's
 * current preferences, save them, and then call LoadGlobalHotkeyFromConfig on the owning
 * MainWindow. If the owner is not a MainWindow or the application is not App, the handlers change
 * nothing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Global hotkey row: enable toggle, description, record and reset
    /// buttons, followed by the error and warning lines.
    /// </summary>
    private Control BuildGlobalHotkeyRow()
    {
        var row = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var enabled = new CheckBox();
        enabled.Bind(ContentControl.ContentProperty, new Binding("GlobalHotkeyLabel"));
        // IsChecked binds two-way by default in Avalonia, so toggling the box writes back to
        // GlobalHotkeyEnabled.
        enabled.Bind(CheckBox.IsCheckedProperty, new Binding("GlobalHotkeyEnabled"));
        row.Children.Add(enabled);

        // The left margin of 26 indents this and the later lines under the checkbox text rather
        // than under the box.
        var description = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(26, 0, 0, 0)
        };
        description.Bind(TextBlock.TextProperty, new Binding("GlobalHotkeyDescription"));
        row.Children.Add(description);

        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Margin = new Thickness(26, 4, 0, 0)
        };
        // Record and reset are both disabled while the hotkey is switched off.
        buttons.Bind(InputElement.IsEnabledProperty, new Binding("GlobalHotkeyEnabled"));

        var record = new Button
        {
            MinWidth = 140,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(record, 0);
        record.Bind(ContentControl.ContentProperty, new Binding("GlobalHotkeyDisplay"));
        // An empty-path binding sets Tag to the DataContext itself.
        record.Bind(Control.TagProperty, new Binding());
        record.Click += OnRecordGlobalHotkey;
        buttons.Children.Add(record);

        var reset = new Button
        {
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(reset, 1);
        // ProvideValue gets no service provider, and its result may be a binding or a plain value,
        // so both cases are handled below.
        var standard = new TrExtension("Standard").ProvideValue(null!);
        if (standard is BindingBase standardBinding)
            reset.Bind(ContentControl.ContentProperty, standardBinding);
        else
            reset.Content = standard;
        reset.Bind(Control.TagProperty, new Binding());
        // The leading "!" negates the boolean, so reset shows only while the hotkey differs from
        // the default.
        reset.Bind(Visual.IsVisibleProperty, new Binding("!IsDefaultGlobalHotkey"));
        reset.Click += OnResetGlobalHotkey;
        buttons.Children.Add(reset);

        row.Children.Add(buttons);

        var error = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(26, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        error.Bind(TextBlock.TextProperty, new Binding("GlobalHotkeyError"));
        // The error line is hidden whenever GlobalHotkeyError is null or empty.
        error.Bind(Visual.IsVisibleProperty, new Binding("GlobalHotkeyError")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        // The brush comes from a resource observable, so it follows theme changes instead of being
        // read once.
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("SystemFillColorCriticalBrush"));
        row.Children.Add(error);

        var warning = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(26, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85
        };
        warning.Bind(TextBlock.TextProperty, new Binding("GlobalHotkeyWarning"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("GlobalHotkeyWarning")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("SystemFillColorCautionBrush"));
        row.Children.Add(warning);

        return row;
    }

    /// <summary>
    /// Record button on the hotkey row. Opens a
    /// <see cref="HotkeyRecorderWindow"/>, and on Save stores the combination
    /// and calls <see cref="MainWindow.LoadGlobalHotkeyFromConfig"/> to
    /// reinstall the hook.
    /// </summary>
    private async void OnRecordGlobalHotkey(object? sender, RoutedEventArgs e)
    {
        var recorder = new HotkeyRecorderWindow();
        // Waits until the recorder window closes; it is modal to this settings window.
        await recorder.ShowDialog(this);
        // Cancelling, or closing without a result, leaves the preferences untouched.
        if (!recorder.WasSaved || recorder.Result is null) return;

        // Without a MainWindow owner the recorded combination is dropped and not saved.
        if (Owner is MainWindow main
            && Application.Current is App app)
        {
            var prefs = app.Prefs.Current;
            prefs.GlobalHotkeyKey       = recorder.Result.KeyName;
            prefs.GlobalHotkeyModifiers = recorder.Result.KeyBehaviour.Modifiers;

            // Saving comes before the reload so the stored preferences already hold the new
            // combination.
            app.Prefs.Save();

            main.LoadGlobalHotkeyFromConfig();
        }
    }

    /// <summary>
    /// Reset button on the hotkey row. Restores the built-in default
    /// and reinstalls the hook on MainWindow.
    /// </summary>
    private void OnResetGlobalHotkey(object? sender, RoutedEventArgs e)
    {
        if (Owner is MainWindow main
            && Application.Current is App app)
        {
            var prefs = app.Prefs.Current;
            // Overwrites both key and modifiers, so a partly custom combination is replaced as a
            // whole.
            prefs.GlobalHotkeyKey       = GlobalHotkeyConfig.DefaultKeyName;
            prefs.GlobalHotkeyModifiers = GlobalHotkeyConfig.DefaultModifiers;

            app.Prefs.Save();

            main.LoadGlobalHotkeyFromConfig();
        }
    }
}
