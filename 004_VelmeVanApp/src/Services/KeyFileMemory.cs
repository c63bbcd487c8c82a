using System.Collections.Generic;

namespace VelmeVan.App.Services;

/// <summary>
/// Which key file belongs to which database, with the most recently used first.
/// </summary>
/// <remarks>
/// Pure and without access to the disc or settings; the caller keeps and stores the list.
/// </remarks>
public static class KeyFileMemory
{
    /// <summary>The most databases remembered.</summary>
    private const int Capacity = 20;

    /// <summary>The remembered key file for the database, or <c>null</c> if none belongs to it.</summary>
    /// <param name="links">The stored memory, with the last access first.</param>
    /// <param name="databasePath">The database to search for — compared without regard to letter case.</param>
    /// <returns>The path as it was last remembered, or <c>null</c>.</returns>
    public static string? For(IReadOnlyList<KeyFileLink> links, string? databasePath)
    {
        // A null or empty path never matches a record.
        if (string.IsNullOrEmpty(databasePath)) { return null; }

        foreach (var link in links)
        {
            // Only the first match counts. Remember keeps at most one record per database, so that
            // match is the newest.
            if (string.Equals(link.DatabasePath, databasePath, System.StringComparison.OrdinalIgnoreCase))
            {
                // An empty stored path is treated as if there were no record.
                return link.KeyFilePath.Length > 0 ? link.KeyFilePath : null;
            }
        }

        return null;
    }

    /// <summary>Sets the key file for the database at the front, or removes its record.</summary>
    /// <remarks>
    /// A database carries one key file or none; a new path replaces the old one, and an empty path
    /// clears the record so the key file is no longer offered on unlock.
    /// </remarks>
    /// <param name="links">The memory; changed in-place.</param>
    /// <param name="databasePath">The database.</param>
    /// <param name="keyFilePath">The key file, or <c>null</c>/empty to clear for this database.</param>
    public static void Remember(List<KeyFileLink> links, string? databasePath, string? keyFilePath)
    {
        if (string.IsNullOrEmpty(databasePath)) { return; }

        // Removing before inserting keeps one record per database. The old record is removed even
        // when keyFilePath is empty.
        links.RemoveAll(l => string.Equals(l.DatabasePath, databasePath, System.StringComparison.OrdinalIgnoreCase));

        // With an empty key file the record stays removed and nothing is inserted.
        if (string.IsNullOrEmpty(keyFilePath)) { return; }

        links.Insert(0, new KeyFileLink { DatabasePath = databasePath, KeyFilePath = keyFilePath });

        // The oldest records sit at the end. For example, with 21 records only the last one is
        // dropped.
        if (links.Count > Capacity)
        {
            links.RemoveRange(Capacity, links.Count - Capacity);
        }
    }

    /// <summary>Moves the key file from <paramref name="from"/> to <paramref name="to"/>.</summary>
    /// <remarks>
    /// Built on <see cref="Remember"/>: the record of the old database is cleared and the key file is
    /// remembered for the new one.
    /// </remarks>
    public static void Move(List<KeyFileLink> links, string? from, string? to)
    {
        // Nothing moves when from has no key file. If to is null or empty, the second Remember
        // does nothing, so the key file is dropped.
        var path = For(links, from);
        if (path is null) { return; }

        // The order matters when from and to differ only in letter case: the second call then
        // restores the record.
        Remember(links, from, null);
        Remember(links, to, path);
    }
}
