/*
 * Turns the remote's existence, the remote and last-synced versions, and pending local edits into
 * one sync step, and limits retries. SyncEngine consults both on every pass.
 */
namespace VelmeVan.Sync;

public enum SyncAction
{
    UpToDate,
    CreateRemote,
    Upload,
    MergeThenUpload
}

/// <summary>
/// Pure decision table used by UI and tests.
/// </summary>
public static class SyncDecision
{
    public static SyncAction Decide(bool remoteExists, string? remoteVersion, string? lastSyncedVersion, bool localHasChanges)
    {
        if (!remoteExists)
            return SyncAction.CreateRemote;

        if (string.IsNullOrEmpty(lastSyncedVersion))
            return SyncAction.MergeThenUpload;

        if (!string.Equals(remoteVersion, lastSyncedVersion, StringComparison.Ordinal))
            return SyncAction.MergeThenUpload;

        if (string.IsNullOrEmpty(remoteVersion))
            return SyncAction.MergeThenUpload;

        return localHasChanges ? SyncAction.Upload : SyncAction.UpToDate;
    }

    /// <summary>
    /// Allows a retry after attempts 1 and 2 but not after 3, so a sync makes at most three passes.
    /// </summary>
    public static bool ShouldRetry(int attemptsSoFar) => attemptsSoFar < 3;
}
