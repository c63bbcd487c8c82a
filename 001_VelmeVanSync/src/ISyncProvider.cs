namespace VelmeVan.Sync;

/// <summary>
/// Backend replication abstraction.
/// </summary>
public interface ISyncProvider
{
    /// <summary>
    /// Read remote metadata without downloading content.
    /// </summary>
    Task<RemoteMetadata?> GetMetadataAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Read remote content and its version. Returns null if the remote does not exist yet.
    /// </summary>
    Task<RemoteDatabase?> DownloadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Upload bytes and require the current remote version to match ifMatchVersion.
    /// Pass null when the remote does not exist yet.
    /// </summary>
    Task<string> UploadAsync(
        ReadOnlyMemory<byte> content,
        string? ifMatchVersion,
        CancellationToken cancellationToken);
}
