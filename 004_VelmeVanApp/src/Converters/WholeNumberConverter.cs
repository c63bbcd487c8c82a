using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace VelmeVan.App.Converters;

/// <summary>
/// Verbindet ein Zahlenfeld (<c>NumericUpDown.Value</c>, ein <c>decimal?</c>) mit einer
/// ganzzahligen Eigenschaft. Ein geleertes Feld ändert die Eigenschaft nicht.
/// </summary>
public sealed class WholeNumberConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int number ? (decimal)number : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is decimal number
            ? (int)Math.Round(number, MidpointRounding.AwayFromZero)
            : BindingOperations.DoNothing;
}
