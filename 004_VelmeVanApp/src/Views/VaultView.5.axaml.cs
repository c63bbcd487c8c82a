/*
 * Builds the cells of the vault's entry grid in code, each call returning a fresh control tree. No
 * binding names a source, so each resolves against the row's inherited data context, an entry row
 * view model. The password cell takes its text and colour switch from the row and its brushes from
 * theme resources. The TOTP cell pairs the current code with a countdown bar. The name cell wraps
 * an icon and the name in a border that styles can mark as a drop target.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VelmeVan.App.Controls;
using VelmeVan.App.ViewModels;
using FluentIcons.Avalonia;

namespace VelmeVan.App.Views;

public partial class VaultView : UserControl
{
    private static Control CreatePasswordCell()
    {
        var passwordBlock = new ColoredPasswordBlock();
        passwordBlock.Bind(ColoredPasswordBlock.PasswordProperty, new Binding("Plain"));
        passwordBlock.Bind(ColoredPasswordBlock.IsColorizedProperty, new Binding("IsColorized"));
        // Dynamic resources rather than fixed brushes, so digit and symbol colours follow a theme
        // change without rebuilding the cell.
        passwordBlock.Bind(ColoredPasswordBlock.DigitBrushProperty, new DynamicResourceExtension("PasswordDigitBrush"));
        passwordBlock.Bind(ColoredPasswordBlock.SymbolBrushProperty, new DynamicResourceExtension("PasswordSymbolBrush"));
        // With hit testing off, pointer presses reach the row underneath instead of stopping on
        // the text.
        passwordBlock.IsHitTestVisible = false;
        passwordBlock.VerticalAlignment = VerticalAlignment.Center;
        passwordBlock.TextWrapping = TextWrapping.NoWrap;
        passwordBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        return passwordBlock;
    }

    private static IDataTemplate CreateTotpTemplate()
    {
        // Both lambda arguments are ignored, so each realized cell builds a new tree and finds its
        // row through the data context.
        return new FuncDataTemplate<EntryRowViewModel>((_, _) => CreateTotpCell());
    }

    private static Control CreateTotpCell()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Hides the code and the bar together for rows without TOTP.
        grid.Bind(Visual.IsVisibleProperty, new Binding(nameof(EntryRowViewModel.IsTotpEnabled)));

        var codeText = new TextBlock
        {
            FontFamily = new FontFamily("monospace"),
            FontSize = 13.0
        };
        Grid.SetRow(codeText, 0);
        codeText.Bind(TextBlock.TextProperty, new Binding(nameof(EntryRowViewModel.TotpCode)));
        grid.Children.Add(codeText);

        var progressBar = new ProgressBar
        {
            Minimum = 0.0,
            MinWidth = 0.0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 3.0,
            Margin = new Thickness(0.0, 3.0, 6.0, 0.0)
        };
        Grid.SetRow(progressBar, 1);
        // With a minimum of 0, a period of 30 and 12 seconds left gives a bar 40% full that
        // empties as the code ages.
        progressBar.Bind(ProgressBar.MaximumProperty, new Binding(nameof(EntryRowViewModel.TotpPeriodSeconds)));
        progressBar.Bind(ProgressBar.ValueProperty, new Binding(nameof(EntryRowViewModel.TotpRemainingSeconds)));
        // Adds the totpExpiring class while IsTotpExpiring is true and removes it otherwise,
        // leaving the look to styles.
        progressBar.BindClass("totpExpiring", new Binding(nameof(EntryRowViewModel.IsTotpExpiring)), null);
        grid.Children.Add(progressBar);

        return grid;
    }

    private static Control CreateEntryNameCell()
    {
        // The negative margin and matching padding cancel out, so the content stays in place while
        // the border's outline reaches 4 px left and 3 px above and below it.
        var border = new Border
        {
            Margin = new Thickness(-4.0, -3.0, 0.0, -3.0),
            Padding = new Thickness(4.0, 3.0, 0.0, 3.0)
        };
        border.Classes.Add("dropOutline");
        border.BindClass("dropTarget", new Binding(nameof(EntryRowViewModel.IsDropTarget)), null);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var typeIcon = new SymbolIcon
        {
            FontSize = 15.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(typeIcon, 0);
        typeIcon.Bind(SymbolIcon.SymbolProperty, new Binding(nameof(EntryRowViewModel.EntryTypeIcon)));
        grid.Children.Add(typeIcon);

        var nameText = new TextBlock
        {
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding(nameof(EntryRowViewModel.DisplayName)));
        // The tooltip repeats the name because the text is cut with an ellipsis when the column is
        // narrow.
        nameText.Bind(ToolTip.TipProperty, new Binding(nameof(EntryRowViewModel.DisplayName)));
        grid.Children.Add(nameText);

        border.Child = grid;
        return border;
    }

    private static Control CreateEntryTypeIconCell()
    {
        var typeIcon = new SymbolIcon
        {
            FontSize = 16.0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        typeIcon.Bind(SymbolIcon.SymbolProperty, new Binding(nameof(EntryRowViewModel.EntryTypeIcon)));
        return typeIcon;
    }
}
