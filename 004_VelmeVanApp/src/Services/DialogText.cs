using Avalonia.Controls;
using Avalonia.Media;

namespace VelmeVan.App.Services;

/// <summary>Body text for the dialogs.</summary>
public static class DialogText
{
    /// <summary>
    /// A wrapping text block with a fixed line height.
    /// </summary>
    public static TextBlock Body(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 20,
    };
}
