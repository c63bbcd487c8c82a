/*
 * Code-behind for an Avalonia entry editor window. It builds the item rows for custom fields and
 * attachments in code and handles the buttons on those rows. Each button receives its row item
 * through an empty binding on Tag. The click handlers recover that item by pattern matching on the
 * sender, then act on the EditEntryViewModel held in DataContext. Removals ask the user to confirm
 * first. Opening and saving an attachment ask for a size confirmation and show any exception
 * message in a dialog.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VelmeVan.App.Converters;
using VelmeVan.App.Models;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Localisation;
using VelmeVan.Core.Models;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace VelmeVan.App.Views;

/// <summary>Editor für Keepass-Einträge inkl. benutzerdefinierter Felder und Anhänge.</summary>
public partial class EditEntryWindow : Window
{
    public EditEntryWindow()
    {
        // Loads the window's markup at runtime. Until this runs, none of the controls declared in
        // markup exist.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Konverter für das Maskierungszeichen verborgener Werte.</summary>
    public static RevealToPasswordCharConverter RevealToPasswordChar => new();

    /// <summary>Konverter für das Augensymbol des Anzeigen-Schalters.</summary>
    public static RevealToEyeSymbolConverter RevealToEyeSymbol => new();

    /// <summary>Konverter für den Rahmen bei (nicht) übereinstimmenden Werten.</summary>
    public static MatchToBorderBrushConverter MatchToBorderBrush => new();

    /// <summary>Vorlage einer Zeile der benutzerdefinierten Felder.</summary>
    public IDataTemplate CustomFieldTemplate => new FuncDataTemplate<CustomField>((_, _) => BuildCustomFieldRow());

    /// <summary>Vorlage einer Zeile der Anhänge.</summary>
    public IDataTemplate AttachmentTemplate => new FuncDataTemplate<Attachment>((_, _) => BuildAttachmentRow());

    /// <summary>Baut eine Zeile mit Name, Wert, Anzeigen-Schalter und Entfernen-Knopf eines Feldes.</summary>
    private Control BuildCustomFieldRow()
    {
        // Columns: the name has a fixed width of 140, the value takes the remaining space, and the
        // toggle and remove button size to their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*,Auto,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 0, 0, 6)
        };

        // The tooltip repeats the name so that text cut off by the ellipsis can still be read in
        // full.
        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Name"),
            [!ToolTip.TipProperty] = new Binding("Name")
        };
        Grid.SetColumn(nameText, 0);
        grid.Children.Add(nameText);

        // The bindings resolve against the CustomField that the items control sets as this row's
        // DataContext. PasswordChar comes from the item, so the masking follows its reveal state.
        var valueBox = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Value"),
            [!TextBox.PasswordCharProperty] = new Binding("PasswordChar")
        };
        Grid.SetColumn(valueBox, 1);
        grid.Children.Add(valueBox);

        // The toggle writes IsRevealed through its IsChecked binding. It is visible only when the
        // field's IsProtected is true.
        var revealToggle = new ToggleButton
        {
            Padding = new Thickness(7, 4, 7, 4),
            Content = new SymbolIcon { Symbol = Symbol.Eye, FontSize = 14 },
            [!ToggleButton.IsCheckedProperty] = new Binding("IsRevealed"),
            [!Visual.IsVisibleProperty] = new Binding("IsProtected")
        };
        ToolTip.SetTip(revealToggle, AppHinweisBot.Tr("WertAnzeigen"));
        Grid.SetColumn(revealToggle, 2);
        grid.Children.Add(revealToggle);

        // The empty Binding puts the row's own CustomField into Tag, which OnRemoveCustomField
        // reads. The leading "!" negates IsStandardField, so standard fields show no remove
        // button.
        var removeButton = new Button
        {
            Padding = new Thickness(7, 4, 7, 4),
            Content = new SymbolIcon { Symbol = Symbol.Delete, FontSize = 14 },
            [!Control.TagProperty] = new Binding(),
            [!Visual.IsVisibleProperty] = new Binding("!IsStandardField")
        };
        removeButton.AddHandler(Button.ClickEvent, OnRemoveCustomField, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(removeButton, AppHinweisBot.Tr("FeldNurHierEntfernen"));
        Grid.SetColumn(removeButton, 3);
        grid.Children.Add(removeButton);

        return grid;
    }

    /// <summary>Baut eine Zeile mit Dateiname, Größe sowie Speichern- und Entfernen-Knopf eines Anhangs.</summary>
    private Control BuildAttachmentRow()
    {
        // Same layout as a field row, except that the file name takes the flexible column and the
        // size, save and remove columns fit their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var fileNameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("FileName")
        };
        Grid.SetColumn(fileNameText, 0);
        grid.Children.Add(fileNameText);

        var sizeText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
            FontSize = 11,
            Margin = new Thickness(0, 0, 6, 0),
            [!TextBlock.TextProperty] = new Binding("SizeText")
        };
        Grid.SetColumn(sizeText, 1);
        grid.Children.Add(sizeText);

        // As in the field row, Tag holds the row's Attachment so that the shared handlers know
        // which item was clicked.
        var saveButton = new Button
        {
            Padding = new Thickness(7, 4, 7, 4),
            Content = new SymbolIcon { Symbol = Symbol.Save, FontSize = 14 },
            [!Control.TagProperty] = new Binding()
        };
        saveButton.AddHandler(Button.ClickEvent, OnSaveAttachment, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(saveButton, AppHinweisBot.Tr("AnhangSpeichern"));
        Grid.SetColumn(saveButton, 2);
        grid.Children.Add(saveButton);

        var removeButton = new Button
        {
            Padding = new Thickness(7, 4, 7, 4),
            Content = new SymbolIcon { Symbol = Symbol.Delete, FontSize = 14 },
            [!Control.TagProperty] = new Binding()
        };
        removeButton.AddHandler(Button.ClickEvent, OnRemoveAttachment, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(removeButton, AppHinweisBot.Tr("AnhangEntfernen"));
        Grid.SetColumn(removeButton, 3);
        grid.Children.Add(removeButton);

        return grid;
    }

    /// <summary>Entfernt das benutzerdefinierte Feld der geklickten Zeile aus der Liste.</summary>
    private void OnRemoveCustomField(object? sender, RoutedEventArgs e)
    {
        // The handler acts only when the sender is a Button whose Tag is a CustomField, which is
        // the case for buttons built by BuildCustomFieldRow.
        if (sender is Button { Tag: CustomField field })
        {
            // If the user declines the confirmation, the method returns before anything is
            // removed.
            if (!AppHinweisBot.FrageEntfernung(
                    AppHinweisBot.Tr("FeldLoeschen"),
                    string.Format(AppHinweisBot.Tr("FeldNurHierEntfernungText"), field.Name), this))
                return;

            (DataContext as EditEntryViewModel)?.CustomFields.Remove(field);
        }
    }

    /// <summary>Öffnet die ausgewählte Datei zur Ansicht über ein temporäres, entsperrtes Format.</summary>
    private async void OnOpenAttachment(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Attachment attachment }
            && DataContext is EditEntryViewModel vm)
        {
            // Both divisions use long integer arithmetic, so each one truncates. The result fills
            // the size placeholder in the localised confirmation text.
            int accepted = await AppHinweisBot.FrageBestaetigung(this, AppHinweisBot.Tr("BestaetigungGroesseTitel"), string.Format(AppHinweisBot.Tr("BestaetigungGroesse"), (attachment.Data.LongLength / 1048576) / 1000));
            // The method continues only when the dialog returns 1. Any other result leaves the
            // attachment unopened.
            if(accepted == 1){
                try
                {
                    // The view model writes the attachment to a temporary location and returns
                    // that path.
                    string tempPath = await vm.OpenAttachmentInTempAsync(attachment);

                    // With UseShellExecute set, the operating system opens the path with the
                    // application associated with its file type.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = tempPath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    // Any failure in writing the file or starting the process is caught here and
                    // shown as a message to the user.
                    await AppHinweisBot.HinweisAnMeldung(this, AppHinweisBot.Tr("FehlerOeffnen"), ex.Message);
                }
            }
        }
    }

    /// <summary>Speichert den ausgewählten Anhang am vom Nutzer bestimmten Ort ab.</summary>
    private async void OnSaveAttachment(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Attachment attachment }
            && DataContext is EditEntryViewModel vm)
        {
            // The null-forgiving operator assumes the window is attached to a top level when the
            // click happens.
            IStorageProvider provider = TopLevel.GetTopLevel(this)!.StorageProvider;

            // The picker returns null when the user cancels, and the check below then skips the
            // save.
            IStorageFile? file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = AppHinweisBot.Tr("AnhangSpeichern"),
                SuggestedFileName = attachment.FileName
            });

            if (file is not null)
            {
                // The size confirmation comes after the target has been chosen. A result other
                // than 1 drops the save, even though a file was already picked.
                int accepted = await AppHinweisBot.FrageBestaetigung(this, AppHinweisBot.Tr("BestaetigungGroesseTitel"), string.Format(AppHinweisBot.Tr("BestaetigungGroesse"), (attachment.Data.LongLength / 1048576) / 1000));
                if (accepted == 1)
                {
                    try
                    {
                        // The picker result is converted to a local filesystem path for the view
                        // model.
                        await vm.SaveAttachmentToFileAsync(attachment, file.Path.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        await AppHinweisBot.HinweisAnMeldung(this, AppHinweisBot.Tr("FehlerSpeichern"), ex.Message);
                    }
                }
            }
        }
    }

    /// <summary>Entfernt den ausgewählten Anhang aus dem Bearbeitungsdialog.</summary>
    private void OnRemoveAttachment(object? sender, RoutedEventArgs e)
    {
        // This handler follows the same pattern as field removal, but it requires the view model
        // up front rather than using a null-conditional call.
        if (sender is Button { Tag: Attachment attachment }
            && DataContext is EditEntryViewModel vm)
        {
            if (!AppHinweisBot.FrageEntfernung(
                    AppHinweisBot.Tr("AnhangLoeschen"),
                    string.Format(AppHinweisBot.Tr("AnhangNurHierEntfernungText"), attachment.FileName), this))
                return;

            // Only the dialog's Attachments collection changes here, and the removed item is no
            // longer shown in the list.
            vm.Attachments.Remove(attachment);
        }
    }
}
