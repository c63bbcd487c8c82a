using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Styling;

namespace VelmeVan.App.Services;

/// <summary>
/// Zahlenfelder zeigen ganze Zahlen. Ein geleertes Feld erhält beim Verlassen
/// seinen letzten Wert zurück.
/// </summary>
public static class NumberFields
{
    /// <summary>
    /// Hängt Stil und Klassenbehandler an das laufende Programm.
    /// </summary>
    public static void Install(Application app)
    {
        // The style applies to every NumericUpDown in the application, so all number fields show
        // whole numbers without decimals.
        app.Styles.Add(WholeNumbers());

        // Only non-null values are remembered, so clearing a field keeps the previous number as
        // the value to restore.
        NumericUpDown.ValueProperty.Changed.AddClassHandler<NumericUpDown>((feld, e) =>
        {
            if (e.GetNewValue<decimal?>() is { } wert)
            {
                feld.SetValue(LastValueProperty, wert);
            }
        });

        // On leaving focus, an emptied field gets its last non-null value back; a field that never
        // had a value stays empty.
        InputElement.LostFocusEvent.AddClassHandler<NumericUpDown>((feld, _) => Restore(feld));
    }

    /// <summary>
    /// Setzt ein leeres Feld auf seinen letzten Wert zurück.
    /// </summary>
    public static void Restore(NumericUpDown field)
    {
        if (field.Value is not null)
        {
            return;
        }

        if (field.GetValue(LastValueProperty) is not { } wert)
        {
            return;
        }

        // SetCurrentValue keeps any binding or style on Value in place, unlike SetValue.
        field.SetCurrentValue(NumericUpDown.ValueProperty, wert);
    }

    /// <summary>
    /// Ein Stil, der allen Zahlenfeldern das Format "0" gibt: ganze Zahlen
    /// ohne Nachkommastellen.
    /// </summary>
    private static Style WholeNumbers()
    {
        Style style = new(x => x.Is<NumericUpDown>());
        style.Setters.Add(new Setter(NumericUpDown.FormatStringProperty, "0"));
        return style;
    }

    /// <summary>
    /// Letzter gesetzter Wert des Feldes.
    /// </summary>
    private static readonly AttachedProperty<decimal?> LastValueProperty =
        AvaloniaProperty.RegisterAttached<NumericUpDown, NumericUpDown, decimal?>("VelmeVanLastValue");
}
