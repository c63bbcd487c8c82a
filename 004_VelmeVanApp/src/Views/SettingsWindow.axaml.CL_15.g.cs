namespace VelmeVan.App.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using VelmeVan.App.Localisation;

    partial class SettingsWindow : Window
    {
        private partial class XamlClosure_15
        {
            public static object Build_6(IServiceProvider param)
            {
                var rootProvider = (IRootObjectProvider)param.GetService(typeof(IRootObjectProvider));
                var root = (SettingsWindow)rootProvider.RootObject;

                var grid = new Grid();
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1D, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0D, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0D, GridUnitType.Auto))
                };
                grid.Margin = new Thickness(0D, 0D, 0D, 6D);

                var nameText = new TextBlock();
                grid.Children.Add(nameText);
                Grid.SetColumn(nameText, 0);
                nameText.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.etj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(param));
                nameText.VerticalAlignment = VerticalAlignment.Center;

                var recordButton = new Button();
                grid.Children.Add(recordButton);
                Grid.SetColumn(recordButton, 1);
                recordButton.Bind(ContentControl.ContentProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.etl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(param));
                recordButton.MinWidth = 120D;
                recordButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root.OnRecordShortcut), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                recordButton.Bind(Control.TagProperty, new CompiledBindingExtension().ProvideValue(param));
                recordButton.HorizontalContentAlignment = HorizontalAlignment.Center;

                var resetButton = new Button();
                grid.Children.Add(resetButton);
                Grid.SetColumn(resetButton, 2);
                var standardText = new TrExtension("Standard").ProvideValue(param);
                if (standardText is BindingBase standardBinding)
                    resetButton.Bind(ContentControl.ContentProperty, standardBinding);
                else
                    resetButton.Content = standardText;
                resetButton.Margin = new Thickness(6D, 0D, 0D, 0D);
                resetButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root.OnResetOneShortcut), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                resetButton.Bind(Control.TagProperty, new CompiledBindingExtension().ProvideValue(param));
                resetButton.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Not()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.eto(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(param));

                return grid;
            }
        }
    }
}
