/*
 * Ties an ISyncProvider to one file path in a Nextcloud account, forwarding each call to the
 * WebDavClient with that path. Metadata and download turn the client's results into RemoteMetadata
 * and RemoteDatabase, returning null where the client does; upload passes straight through.
 */
namespace VelmeVan.Sync.Nextcloud;

/// <summary>
/// The database file in a Nextcloud account.
/// </summary>
public sealed class NextcloudProvider : ISyncProvider
{
    private readonly WebDavClient _dav;
    private readonly string _remotePath;

    public NextcloudProvider(WebDavClient dav, string remotePath)
    {
        _dav = dav ?? throw new ArgumentNullException(nameof(dav));
        // Trimming slashes makes "/Backup/db/" and "Backup/db" the same path; a path of only
        // slashes becomes empty and is rejected.
        _remotePath = remotePath.Trim('/');
        if (_remotePath.Length == 0)
            throw new ArgumentException("Kein Pfad in Nextcloud angegeben.", nameof(remotePath));
    }

    public async Task<RemoteMetadata?> GetMetadataAsync(CancellationToken cancellationToken)
    {
        var item = await _dav.GetItemAsync(_remotePath, cancellationToken).ConfigureAwait(false);
        if (item is null)
            return null;

        // A folder at the path is refused, as the provider works with one file.
        if (item.IsFolder)
            throw new SyncException($"„{_remotePath}“ ist in Nextcloud ein Ordner, keine Datei.");

        return new RemoteMetadata(item.ETag, item.Size, item.Modified);
    }

    public async Task<RemoteDatabase?> DownloadAsync(CancellationToken cancellationToken)
    {
        var result = await _dav.DownloadAsync(_remotePath, cancellationToken).ConfigureAwait(false);
        return result is null ? null : new RemoteDatabase(result.Value.Content, result.Value.ETag);
    }

    /// <exception cref="PreconditionFailedException"><paramref name="ifMatchVersion"/> is no longer the file's ETag.</exception>
    public Task<string?> UploadAsync(ReadOnlyMemory<byte> content, string? ifMatchVersion,
        CancellationToken cancellationToken)
        => _dav.UploadAsync(_remotePath, content, ifMatchVersion, cancellationToken);
}
