/*
 * Builds two data-template cells for the vault view in code: a trimmed entry title and a
 * two-column preview row for one custom field. Every displayed value comes from a binding on the
 * row's data context, so the cells follow the view model's change notifications. The preview row
 * also wires double-tap to copy, using the root VaultView taken from the service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VelmeVan.App.Controls;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class VaultView : UserControl
{
    private partial class XamlClosure_18
    {
        /// <summary>
        /// Entry title cell: trimmed title, "expired" style class and a tooltip.
        /// </summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // The "expired" style class is present only while IsExpired is true, so styles can
            // mark expired entries.
            title.BindClass("expired", new Binding("IsExpired"), null);
            title.Bind(ToolTip.TipProperty, new Binding("TitleToolTip"));
            return title;
        }

        /// <summary>
        /// Custom field preview row: name label on the left, colored value on
        /// the right; double-tapping the value copies it.
        /// </summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            // The label column is fixed at 110 pixels and the value column takes all remaining
            // width.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,*"),
                ColumnSpacing = 12,
            };

            var label = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 0);
            label.Classes.Add("previewLabel");
            label.Bind(TextBlock.TextProperty, new Binding(nameof(CustomFieldViewModel.Name)));
            label.Bind(ToolTip.TipProperty, new Binding(nameof(CustomFieldViewModel.Name)));
            row.Children.Add(label);

            var value = new ColoredPasswordBlock
            {
                IsTabStop = false,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(value, 1);
            value.Classes.Add("previewValue");
            // While a protected value is hidden, PreviewValue is the mask dots and IsValueVisible
            // is false, so the dots are shown uncolored.
            value.Bind(ColoredPasswordBlock.PasswordProperty, new Binding(nameof(CustomFieldViewModel.PreviewValue)));
            value.Bind(ColoredPasswordBlock.IsColorizedProperty, new Binding(nameof(CustomFieldViewModel.IsValueVisible)));
            // The brushes follow the resource lookup, so they update if those resources change.
            value.Bind(ColoredPasswordBlock.DigitBrushProperty, value.GetResourceObservable("PasswordDigitBrush"));
            value.Bind(ColoredPasswordBlock.SymbolBrushProperty, value.GetResourceObservable("PasswordSymbolBrush"));
            // Without a VaultView root, the value block gets no double-tap handler and nothing is
            // copied.
            if (serviceProvider.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider { RootObject: VaultView view })
            {
                value.AddHandler(
                    InputElement.DoubleTappedEvent,
                    view.OnPreviewCopyCustomField,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
            row.Children.Add(value);

            return row;
        }
    }
}
