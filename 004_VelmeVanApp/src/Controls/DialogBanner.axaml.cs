using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FluentIcons.Common;

namespace VelmeVan.App.Controls;

/// <summary>
/// Dialog header band: a 66px top-of-dialog strip with a 3px bottom rule, a
/// rounded 40px glyph box around a 22px glyph, and a heading/subtitle pair.
/// Heading/Subtitle/Symbol are bound by the band's own layout, and all colors
/// come from dynamic skin resources so live skin repaints reach the band.
/// </summary>
public partial class DialogBanner : UserControl
{
    public static readonly StyledProperty<string> HeadingProperty =
        AvaloniaProperty.Register<DialogBanner, string>(nameof(Heading), string.Empty);

    public static readonly StyledProperty<string> SubtitleProperty =
        AvaloniaProperty.Register<DialogBanner, string>(nameof(Subtitle), string.Empty);

    public static readonly StyledProperty<Symbol> SymbolProperty =
        AvaloniaProperty.Register<DialogBanner, Symbol>(nameof(Symbol), Symbol.Key);

    public DialogBanner()
    {
        InitializeComponent();
    }

    public string Heading
    {
        set => SetValue(HeadingProperty, value);
    }

    public string Subtitle
    {
        set => SetValue(SubtitleProperty, value);
    }

    public Symbol Symbol
    {
        set => SetValue(SymbolProperty, value);
    }
}
