using VelmeVan.Sync;

namespace VelmeVan.App.Services;

/// <summary>
/// Decides whether a reopened database may reuse its remembered link instead
/// of being re-bound from scratch.
///
/// Reusing the remembered binding is right exactly when nothing happened to
/// the file since that binding was built. Otherwise the binding is rebuilt
/// from the file's own record, the same as when the link came off the disk.
///
/// Dirtiness alone is not enough for this, since it is only this session's
/// in-memory edits and is always clean at open. It is the file's last
/// modification time that reveals a write made in the meantime.
/// </summary>
public static class SyncLinkMemory
{
    /// <summary>
    /// The remembered link that binds <paramref name="databasePath"/>, or null.
    /// Paths are compared ignoring case.
    /// </summary>
    public static DatabaseSyncLink? For(
        IReadOnlyList<DatabaseSyncLink> links, string databasePath)
    {
        // An empty path never matches, so a link whose path was never set cannot be returned for a
        // blank query.
        if (string.IsNullOrEmpty(databasePath))
        {
            return null;
        }
        foreach (var link in links)
        {
            // Ordinal ignoring case: "Vault.kdbx" and "vault.KDBX" count as the same file, which
            // matches the case-insensitive default on macOS.
            if (string.Equals(link.DatabasePath, databasePath, StringComparison.OrdinalIgnoreCase))
            {
                return link;
            }
        }
        return null;
    }

    /// <summary>
    /// Records <paramref name="link"/>, replacing any remembered link for the
    /// same file. One link per file.
    /// </summary>
    public static void Remember(List<DatabaseSyncLink> links, DatabaseSyncLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        // A link without a path cannot be looked up again, so it is not stored at all.
        if (string.IsNullOrEmpty(link.DatabasePath))
        {
            return;
        }
        // Removing before adding keeps the one-link-per-file rule even when the list already held
        // a stale entry for this path.
        links.RemoveAll(existing =>
            string.Equals(existing.DatabasePath, link.DatabasePath, StringComparison.OrdinalIgnoreCase));
        links.Add(link);
    }

    /// <summary>Forgets any link for the file. Silent when there is none.</summary>
    public static void Forget(List<DatabaseSyncLink> links, string databasePath)
    {
        if (string.IsNullOrEmpty(databasePath))
        {
            return;
        }
        links.RemoveAll(link =>
            string.Equals(link.DatabasePath, databasePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the file at <paramref name="link"/>'s path or in the tab that
    /// reads it differs from what the remembered link was built to describe.
    ///
    /// <paramref name="isDirty"/> is in-memory edit state and is always clean
    /// right after a (re)open, so <paramref name="localWriteTimeUtc"/> is what
    /// sees a write made since the link was recorded.
    ///
    /// Conservative throughout:
    /// - no synced version means the link has nothing to compare against;
    /// - a missing write time on either side means the file may have changed,
    ///   and rebinding is the safe reading.
    ///
    /// The caller supplies the local file's <c>LastWriteTimeUtc</c>.
    /// </summary>
    public static bool HasLocalChanges(
        DatabaseSyncLink link, bool isDirty, DateTime? localWriteTimeUtc)
    {
        ArgumentNullException.ThrowIfNull(link);
        if (isDirty)
        {
            return true;
        }
        // Without a version there is no synced state that the file could still equal.
        if (string.IsNullOrEmpty(link.LastSyncedVersion))
        {
            return true;
        }
        // An unset write time means the link was recorded without one, so
        // whether the file changed since cannot be told.
        if (link.LastSyncedLocalWriteUtc == default)
        {
            return true;
        }
        if (localWriteTimeUtc is null)
        {
            return true;
        }
        // Exact equality, not ordering: a time earlier than the recorded one, for example after a
        // restore, also counts as a change.
        return localWriteTimeUtc.Value != link.LastSyncedLocalWriteUtc;
    }

    /// <summary>
    /// Re-keys the remembered link for <paramref name="fromPath"/> onto
    /// <paramref name="toPath"/>, so a renamed, moved, or saved-as database
    /// keeps its link under its new name. A no-op when there is nothing
    /// remembered for <paramref name="fromPath"/> or the path did not change.
    /// </summary>
    public static void Move(List<DatabaseSyncLink> links, string fromPath, string toPath)
    {
        if (string.IsNullOrEmpty(fromPath) || string.IsNullOrEmpty(toPath))
        {
            return;
        }
        // A pure case change counts as the same path, so the link keeps its key.
        if (string.Equals(fromPath, toPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var link = For(links, fromPath);
        if (link is null)
        {
            return;
        }
        // Forget runs before the path is changed, because afterwards the predicate could no longer
        // find the old entry.
        Forget(links, fromPath);
        link.DatabasePath = toPath;
        // Remember also drops any link that was already stored under the new path, so the moved
        // link wins.
        Remember(links, link);
    }
}
