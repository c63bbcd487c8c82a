/*
 * Builds in code the controls for two kinds of list row in the entry editing window: an auto-type
 * association row and a history row. Each call returns a new control tree whose fields bind by
 * path to whatever data context the row later gets, so one builder serves every item. Buttons in
 * both rows send clicks to window-level handlers.
 */
namespace VelmeVan.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;

public partial class EditEntryWindow : Window
{
    private Control BuildAutoTypeAssociationRow()
    {
        // The Auto column fits the delete button, and the two star columns split the rest evenly;
        // for example, 406 px minus a 30 px button and two 6 px gaps leaves 182 px for each text
        // box.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("1*,1*,Auto"), ColumnSpacing = 6, Margin = new Thickness(0, 0, 0, 6) };

        var windowTitle = new TextBox { [Grid.ColumnProperty] = 0, PlaceholderText = Tr("FenstermusterBeispiel") };
        // With no explicit source, the binding resolves against the row's DataContext, and TextBox
        // text binds two-way by default, so edits flow back to the item.
        windowTitle.Bind(TextBox.TextProperty, new Binding("WindowTitle"));
        row.Children.Add(windowTitle);

        var sequence = new TextBox { [Grid.ColumnProperty] = 1, PlaceholderText = Tr("SequenzDesEintrags"), FontFamily = new FontFamily("monospace") };
        sequence.Bind(TextBox.TextProperty, new Binding("Sequence"));
        row.Children.Add(sequence);

        var removeButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            Padding = new Thickness(7, 4),
            [ToolTip.TipProperty] = Tr("ZuordnungEntfernen"),
            Content = new SymbolIcon { Symbol = FluentIcons.Common.Symbol.Delete, FontSize = 14 }
        };
        // Every row subscribes the same handler, so the clicked row can only be told apart through
        // the sender it receives.
        removeButton.Click += OnRemoveAutoTypeAssociation;
        row.Children.Add(removeButton);

        return row;
    }

    private Control BuildHistoryRow()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7),
            Margin = new Thickness(0, 0, 0, 6)
        };
        // A resource observable re-applies the brush when the theme's resources change, which a
        // one-time lookup would not do.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SolidBackgroundFillColorSecondaryBrush"));

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("1*,Auto"), ColumnSpacing = 8 };
        border.Child = row;

        var text = new StackPanel { [Grid.ColumnProperty] = 0, Spacing = 1 };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12 };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var changes = new TextBlock { Opacity = 0.7, FontSize = 11, TextWrapping = TextWrapping.Wrap };
        changes.Bind(TextBlock.TextProperty, new Binding("Changes"));
        // When HasChanges is false, the changes line collapses instead of leaving an empty gap.
        changes.Bind(Visual.IsVisibleProperty, new Binding("HasChanges"));
        text.Children.Add(changes);

        var summary = new TextBlock { Opacity = 0.55, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        text.Children.Add(summary);

        row.Children.Add(text);

        var restoreButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Padding = new Thickness(8, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = Tr("Wiederherstellen")
        };
        restoreButton.Click += OnRestoreHistory;
        row.Children.Add(restoreButton);

        // Returning the border instead of the grid keeps the background and rounded corners around
        // the whole row.
        return border;
    }
}
