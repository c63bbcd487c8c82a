using System;
using Avalonia.Markup.Xaml;

namespace VelmeVan.App.Localisation;

/// <summary>
/// XAML catalogue lookup: returns <c>Strings.Get(Key)</c> when the markup is loaded.
/// Usage: Text="{loc:Tr Key=some.key}" in windows that declare
/// xmlns:loc="clr-namespace:VelmeVan.App.Localisation".
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TrExtension()
    {
    }

    /// <summary>Lets XAML use the positional form {loc:Tr some.key} (common in this codebase).</summary>
    public TrExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The lookup runs once when the markup is loaded, so changing the catalogue language later
        // does not update text already shown.
        return Strings.Get(Key);
    }
}
