using System.Collections.Generic;

namespace VelmeVan.App.Services;

/// <summary>
/// Which folder was last open in which database, with the most recently used first.
/// </summary>
/// <remarks>
/// Pure and without access to the disc or settings; the caller keeps and stores the list.
/// </remarks>
public static class LastGroupMemory
{
    /// <summary>The most databases remembered.</summary>
    private const int Capacity = 20;

    /// <summary>The uuid of the folder last open in the database, or <c>null</c>.</summary>
    /// <param name="groups">The stored database × folder pairs, with the last access first.</param>
    /// <param name="databasePath">The database sought.</param>
    /// <returns>The uuid as it was last remembered, or <c>null</c> if no folder belongs to the database.</returns>
    public static string? For(IReadOnlyList<LastGroup> groups, string? databasePath)
    {
        // A null or empty path never matches a record.
        if (string.IsNullOrEmpty(databasePath)) { return null; }

        foreach (var group in groups)
        {
            // Only the first match counts. Remember keeps one record per database, with the newest
            // first.
            if (string.Equals(group.DatabasePath, databasePath, System.StringComparison.OrdinalIgnoreCase))
            {
                // An empty stored uuid is treated as if no folder were remembered.
                return group.GroupUuid.Length > 0 ? group.GroupUuid : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Puts the combination at the front and drops the oldest once more than
    /// <see cref="Capacity"/> databases are remembered.
    /// </summary>
    /// <remarks>Without a database or folder uuid the call does nothing.</remarks>
    /// <param name="groups">The stored list; changed in-place.</param>
    /// <param name="databasePath">The database.</param>
    /// <param name="groupUuid">The uuid of the folder.</param>
    public static void Remember(List<LastGroup> groups, string? databasePath, string? groupUuid)
    {
        // A missing uuid leaves the existing record untouched instead of clearing it.
        if (string.IsNullOrEmpty(databasePath) || string.IsNullOrEmpty(groupUuid)) { return; }

        // Removing before inserting keeps at most one record per database.
        groups.RemoveAll(g => string.Equals(g.DatabasePath, databasePath, System.StringComparison.OrdinalIgnoreCase));
        groups.Insert(0, new LastGroup { DatabasePath = databasePath, GroupUuid = groupUuid });

        // The oldest records sit at the end. For example, with 21 records the last one is dropped.
        if (groups.Count > Capacity)
        {
            groups.RemoveRange(Capacity, groups.Count - Capacity);
        }
    }
}
