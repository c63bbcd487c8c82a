/*
 * Synchronizes an in-memory KeePassLib database with a remote copy through ISyncProvider. Each
 * pass reads remote metadata and asks SyncDecision what to do. When a merge is needed, it
 * downloads the remote copy and merges it into the local database. It then runs the caller's save
 * callback and uploads the saved bytes against the version it last saw. A SyncConflictException
 * starts another pass that is forced into merge mode.
 */
using KeePassLib;
using KeePassLib.Keys;

namespace VelmeVan.Sync;

public enum SyncStatus
{
    AlreadyUpToDate,
    Uploaded,
    Merged,
    Created,
    Conflict
}

/// <summary>
/// Result of a synchronization attempt.
/// </summary>
public sealed record SyncResult(
    SyncStatus Status,
    string? RemoteVersion,
    long BytesDownloaded,
    long BytesUploaded,
    int Attempts,
    bool MergedLocally = false)
{
    /// <summary>
    /// True whenever <see cref="Status"/> is <see cref="SyncStatus.Merged"/> or a pull merge
    /// changed the local database before the remote result was taken.
    /// </summary>
    public bool LocalChanged => Status == SyncStatus.Merged || MergedLocally;
}

/// <summary>
/// Orchestrates metadata check, merge, save, and optimistic upload across providers.
/// </summary>
public sealed class SyncEngine
{
    private readonly ISyncProvider _provider;

    public SyncEngine(ISyncProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <summary>
    /// Performs bidirectional synchronization with local-remote merge logic.
    /// </summary>
    public async Task<SyncResult> SyncAsync(
        PwDatabase local,
        CompositeKey remoteKey,
        string? lastSyncedVersion,
        bool localHasChanges,
        Func<CancellationToken, Task> saveLocalAsync,
        CancellationToken cancellationToken = default,
        Func<byte[]?>? readSavedBytes = null)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remoteKey);
        ArgumentNullException.ThrowIfNull(saveLocalAsync);

        // Counters accumulate across all passes, so the result reports totals for the whole sync.
        long down = 0;
        long up = 0;
        int attempts = 0;
        bool mergedAny = false;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempts++;

            var meta = await _provider.GetMetadataAsync(cancellationToken).ConfigureAwait(true);
            var action = SyncDecision.Decide(
                remoteExists: meta is not null,
                remoteVersion: meta?.Version,
                lastSyncedVersion: lastSyncedVersion,
                localHasChanges: localHasChanges);

            if (action == SyncAction.UpToDate)
            {
                return new SyncResult(
                    SyncStatus.AlreadyUpToDate,
                    meta?.Version,
                    down,
                    up,
                    attempts);
            }

            bool merged = false;
            // This is the version the upload must match. It is null when the remote is missing,
            // which the provider contract treats as a create.
            string? expected = meta?.Version;

            if (action == SyncAction.MergeThenUpload)
            {
                var remote = await _provider.DownloadAsync(cancellationToken).ConfigureAwait(true);
                // A missing download after metadata reported a remote is retried while ShouldRetry
                // allows. The next metadata read decides again, and after the third attempt the
                // sync reports Conflict.
                if (remote is null)
                {
                    // Treated as missing remote; loop back to create on next attempt.
                    if (SyncDecision.ShouldRetry(attempts))
                        continue;
                    return new SyncResult(SyncStatus.Conflict, null, down, up, attempts, mergedAny);
                }

                down += remote.Content.Length;
                // The downloaded version replaces the metadata version, because the upload must
                // match the content that was actually merged.
                expected = remote.Version ?? expected;

                PwDatabase remoteDb;
                try
                {
                    remoteDb = await Task.Run(
                        () => KdbxBytes.Load(remote.Content, remoteKey),
                        cancellationToken).ConfigureAwait(true);
                }
                catch (KeePassLib.Keys.InvalidCompositeKeyException ex)
                {
                    // A wrong master key gets its own SyncException, while any other load failure
                    // is wrapped together with the library's message.
                    throw new SyncException(
                        "Die entfernte Datenbank ist mit einem anderen Hauptkennwort verschlüsselt.", ex);
                }
                catch (Exception ex)
                {
                    throw new SyncException(
                        $"Die entfernte Datenbank konnte nicht gelesen werden: {ex.Message}", ex);
                }

                try
                {
                    // Merges remote entries into local in place. The finally block closes remoteDb
                    // even if the merge throws.
                    local.MergeIn(remoteDb, PwMergeMethod.Synchronize);
                    merged = true;
                    mergedAny = true;
                }
                finally
                {
                    remoteDb.Close();
                }
            }

            // Persist merged or local changes before uploading.
            await saveLocalAsync(cancellationToken).ConfigureAwait(true);

            // The bytes produced by the caller's save are uploaded when that callback is supplied
            // and returns non-null. Otherwise local is serialized again.
            byte[] payload = readSavedBytes?.Invoke() ?? KdbxBytes.Save(local);

            try
            {
                var newVersion = await _provider
                    .UploadAsync(payload, expected, cancellationToken)
                    .ConfigureAwait(true);

                up += payload.Length;

                // A merge-mode upload reports Merged only if a merge ran on this pass. For
                // example, a conflict during an Upload pass forces pass 2 into MergeThenUpload,
                // which yields Merged.
                var status = action switch
                {
                    SyncAction.CreateRemote => SyncStatus.Created,
                    SyncAction.Upload => SyncStatus.Uploaded,
                    _ => merged ? SyncStatus.Merged : SyncStatus.Uploaded
                };

                return new SyncResult(status, newVersion, down, up, attempts, mergedAny);
            }
            catch (SyncConflictException)
            {
                // Clearing lastSyncedVersion below makes the next Decide return MergeThenUpload,
                // or CreateRemote if the remote has since vanished.
                if (!SyncDecision.ShouldRetry(attempts))
                    return new SyncResult(SyncStatus.Conflict, null, down, up, attempts, mergedAny);

                // Remote moved between metadata and PUT. Re-read meta and re-evaluate; local
                // changes are still in memory so merging again is safe.
                lastSyncedVersion = null; // force another MergeThenUpload
                localHasChanges = true;
                continue;
            }
        }
    }
}
