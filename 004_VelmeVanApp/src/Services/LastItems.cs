namespace VelmeVan.App.Services;

/// <summary>
/// Last-used entry and group per database, restored to keep pane selection stable across launches.
/// Distinct from the recent-files list because it names a location inside the database, not the file.
/// </summary>
public sealed class LastEntry
{
    public string DatabasePath { get; set; } = string.Empty;
    public string EntryUuid { get; set; } = string.Empty;
}

/// <summary>
/// Links a database to its key file by path; at most one is expected per database path.
/// </summary>
public sealed class KeyFileLink
{
    public string DatabasePath { get; set; } = string.Empty;
    public string KeyFilePath { get; set; } = string.Empty;
}

/// <summary>
/// Same shape as LastEntry, keyed by database path, but naming a group.
/// </summary>
public sealed class LastGroup
{
    public string DatabasePath { get; set; } = string.Empty;
    public string GroupUuid { get; set; } = string.Empty;
}
