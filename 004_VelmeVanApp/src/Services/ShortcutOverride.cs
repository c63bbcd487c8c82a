namespace VelmeVan.App.Services;

/// <summary>Ein vom Anwender geändertes Tastenkürzel für eine Aktion.</summary>
public sealed class ShortcutOverride
{
    /// <summary>
    /// Action and Gesture start as empty strings, so a file entry missing either field still
    /// deserializes without nulls.
    /// </summary>
    public string Action { get; set; } = string.Empty;

    public string Gesture { get; set; } = string.Empty;
}
