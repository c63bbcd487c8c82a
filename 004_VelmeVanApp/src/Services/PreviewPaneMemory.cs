namespace VelmeVan.App.Services;

/// <summary>
/// Begrenzung der gespeicherten Größe des Vorschaubereichs.
/// </summary>
public static class PreviewPaneMemory
{
    /// <summary>
    /// Nur ein positiver Wert gilt als gespeichert.
    /// </summary>
    public static bool HasStoredHeight(double stored) => stored > 0;

    /// <summary>
    /// <paramref name="stored"/> begrenzt auf <paramref name="minimumPane"/> bis
    /// zur verfügbaren Größe abzüglich <paramref name="minimumList"/>, mindestens
    /// aber <paramref name="minimumPane"/>.
    /// </summary>
    public static double Clamp(double stored, double available, double minimumPane, double minimumList)
    {
        // If the available size minus minimumList is smaller than minimumPane, the limit becomes
        // minimumPane. Math.Clamp would throw if the minimum exceeded the maximum. Example:
        // available 300, minimumList 200, minimumPane 150 gives limit 150, so any stored value
        // returns 150.
        double limit = Math.Max(minimumPane, available - minimumList);
        return Math.Clamp(stored, minimumPane, limit);
    }
}
