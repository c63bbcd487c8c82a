/*
 * Holds one entry-list column's stored layout; AppSettings keeps a list of these in
 * EntryColumnLayout.
 */
namespace VelmeVan.App.Services;

public sealed class EntryColumnLayout
{
    public string Key { get; set; } = string.Empty;
    public int DisplayIndex { get; set; }
    public double Width { get; set; }
    public bool IsStar { get; set; }
    public bool IsAuto { get; set; }
}
