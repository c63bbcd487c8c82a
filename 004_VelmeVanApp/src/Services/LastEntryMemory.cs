using System.Collections.Generic;

namespace VelmeVan.App.Services;

/// <summary>
/// Which entry was last open in which database, with the most recently used first.
/// </summary>
/// <remarks>
/// Pure and without access to the disc or settings; the caller keeps and stores the list.
/// </remarks>
public static class LastEntryMemory
{
    /// <summary>The most databases remembered.</summary>
    private const int Capacity = 20;

    /// <summary>The uuid of the entry last open in the database, or <c>null</c>.</summary>
    /// <param name="entries">The stored database × entry pairs, with the last access first.</param>
    /// <param name="databasePath">The database sought.</param>
    /// <returns>The uuid as it was last remembered, or <c>null</c> if none belongs to the database.</returns>
    public static string? For(IReadOnlyList<LastEntry> entries, string? databasePath)
    {
        // A null or empty path never matches a record.
        if (string.IsNullOrEmpty(databasePath)) { return null; }

        foreach (var entry in entries)
        {
            // Only the first match counts. Remember keeps one record per database, with the newest
            // first.
            if (string.Equals(entry.DatabasePath, databasePath, System.StringComparison.OrdinalIgnoreCase))
            {
                // An empty stored uuid is treated as if no entry were remembered.
                return entry.EntryUuid.Length > 0 ? entry.EntryUuid : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Puts the combination at the front and drops the oldest once more than
    /// <see cref="Capacity"/> databases are remembered.
    /// </summary>
    /// <remarks>
    /// A database remembers one entry; remembering another replaces the previous one. Without a
    /// database or uuid the call does nothing.
    /// </remarks>
    /// <param name="entries">The stored list; changed in-place.</param>
    /// <param name="databasePath">The database.</param>
    /// <param name="entryUuid">The uuid of the opened entry.</param>
    public static void Remember(List<LastEntry> entries, string? databasePath, string? entryUuid)
    {
        // A missing uuid leaves the existing record untouched instead of clearing it.
        if (string.IsNullOrEmpty(databasePath) || string.IsNullOrEmpty(entryUuid)) { return; }

        // Removing before inserting keeps at most one record per database.
        entries.RemoveAll(e => string.Equals(e.DatabasePath, databasePath, System.StringComparison.OrdinalIgnoreCase));
        entries.Insert(0, new LastEntry { DatabasePath = databasePath, EntryUuid = entryUuid });

        // The oldest records sit at the end. For example, with 21 records the last one is dropped.
        if (entries.Count > Capacity)
        {
            entries.RemoveRange(Capacity, entries.Count - Capacity);
        }
    }
}
