/*
 * Builds pieces of the vault view's entry list. A context menu of checkable items shows or hides
 * columns by reading and writing an EntryColumnSettings object through a getter and a setter per
 * column. A cell template shows a bound text on one line, trims it by path segments and repeats
 * the full text as its tooltip.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views;

public partial class VaultView : UserControl
{
    /// <summary>Kontextmenü mit den Spalten-Ein/Ausblendern.</summary>
    private Avalonia.Controls.ContextMenu EintragsZeileKontext(EntryColumnSettings columns)
    {
        var menu = new Avalonia.Controls.ContextMenu();
        // Six items in fixed order; each label is looked up through Strings.Get by key.
        menu.Items.Add(SpaltenEinblendenItem(Strings.Get("SpalteBenutzername"), (v) => columns.ShowUserName = v, () => columns.ShowUserName));
        menu.Items.Add(SpaltenEinblendenItem(Strings.Get("SpaltePasswort"), (v) => columns.ShowPassword = v, () => columns.ShowPassword));
        menu.Items.Add(SpaltenEinblendenItem(Strings.Get("SpalteUrl"), (v) => columns.ShowUrl = v, () => columns.ShowUrl));
        menu.Items.Add(SpaltenEinblendenItem(Strings.Get("SpalteNotizen"), (v) => columns.ShowNotes = v, () => columns.ShowNotes));
        menu.Items.Add(SpaltenEinblendenItem(Strings.Get("SpalteTags"), (v) => columns.ShowTags = v, () => columns.ShowTags));
        menu.Items.Add(SpaltenEinblendenItem(Strings.Get("SpalteOtp"), (v) => columns.ShowTotp = v, () => columns.ShowTotp));
        return menu;
    }

    private Avalonia.Controls.MenuItem SpaltenEinblendenItem(string header, Action<bool> write, Func<bool> read)
    {
        // StaysOpenOnClick lets several columns be toggled without reopening the menu.
        var item = new Avalonia.Controls.MenuItem
        {
            Header = header,
            ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox,
            StaysOpenOnClick = true,
            IsChecked = read(),
        };
        // The handler is attached only after the initializer has set IsChecked, so the initial
        // value is never written back to the settings.
        item.IsCheckedChanged += (_, _) => write(item.IsChecked);
        return item;
    }

    /// <summary>Zellvorlage für Eintragszeilen: einzeiliger, segmentweise gekürzter Text mit dem vollen Text als Tooltip.</summary>
    private static FuncDataTemplate<EntryRowViewModel> GekuerzteTextVorlage(string pfad) =>
        new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(pfad),
            [!ToolTip.TipProperty] = new Binding(pfad),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.PathSegmentEllipsis,
        });
}
