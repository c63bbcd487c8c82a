using Avalonia;
using Avalonia.Controls;

namespace VelmeVan.App.Controls;

/// <summary>
/// A <see cref="DataGridTextColumn"/> whose generated cell elements carry no
/// margin, so its content aligns with the DataGrid's flush header text.
/// </summary>
public sealed class FlushTextColumn : DataGridTextColumn
{
    /// <summary>
    /// Overrides cell generation only; editing elements keep the base column's margins.
    /// </summary>
    protected override Control GenerateElement(DataGridCell cell, object dataItem)
    {
        Control element = base.GenerateElement(cell, dataItem);
        // Clears the base column's cell margin so text starts flush with the header.
        element.Margin = default;

        return element;
    }
}
