namespace VelmeVan.Sync.OneDrive;

/// <summary>
/// The Microsoft consumer/business OneDrive (and SharePoint document
/// library) implementation of <see cref="ISyncProvider"/>, addressed by
/// drive/parent/file ID rather than a mutable path, using
/// <see cref="GraphClient"/> operations.
///
/// Upload conditionality is configured once at composition. Unless it has
/// been marked as verified, this provider reports itself unconditional.
/// </summary>
public sealed class OneDriveProvider : ISyncProvider
{
    private readonly GraphClient _graph;
    private readonly OneDriveTarget _target;

    /// <summary>
    /// Configured once at composition and never changed afterwards —
    /// exposed publicly only so a host can report it, never so a host can
    /// switch it on at runtime.
    /// </summary>
    public bool SupportsConditionalUpload { get; }

    /// <exception cref="ArgumentNullException"><paramref name="graph"/> or <paramref name="target"/> is null.</exception>
    /// <param name="graph">
    /// Client used for the metadata, download, and upload calls.
    /// </param>
    /// <param name="target">
    /// Describes the Microsoft Graph drive, folder, and filename whose
    /// metadata, download, and upload operations this provider exposes.
    /// </param>
    /// <param name="conditionalUploadVerified">
    /// Whether conditional upload has already been explicitly proven for
    /// the Graph endpoint described by this provider; reported via
    /// <see cref="SupportsConditionalUpload"/>.
    /// </param>
    public OneDriveProvider(
        GraphClient graph,
        OneDriveTarget target,
        bool conditionalUploadVerified = false)
    {
        // Both dependencies are checked here, so every later call can rely on them being present.
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        // This is fixed for the provider's lifetime; the default of false means the provider
        // reports unconditional uploads until it is explicitly verified.
        SupportsConditionalUpload = conditionalUploadVerified;
    }

    /// <inheritdoc/>
    public async Task<RemoteMetadata?> GetMetadataAsync(CancellationToken cancellationToken)
    {
        // A null item means the remote file could not be read, and null is passed through as "no
        // metadata".
        var item = await _graph.GetItemAsync(_target, cancellationToken).ConfigureAwait(false);
        return item is null ? null : new RemoteMetadata(item.ETag, item.Size, item.LastModifiedDateTime);
    }

    /// <inheritdoc/>
    public async Task<RemoteDatabase?> DownloadAsync(CancellationToken cancellationToken)
    {
        var result = await _graph.DownloadAsync(_target, cancellationToken).ConfigureAwait(false);
        // The content and the ETag come from the same download, so the version stays paired with
        // exactly those bytes.
        return result is null ? null : new RemoteDatabase(result.Value.Content, result.Value.ETag);
    }

    /// <inheritdoc/>
    public async Task<string?> UploadAsync(
        ReadOnlyMemory<byte> content,
        string? ifMatchVersion,
        CancellationToken cancellationToken)
    {
        // ifMatchVersion is forwarded whether or not SupportsConditionalUpload is set, so the flag
        // only reports the behaviour and does not control it.
        var item = await _graph.UploadAsync(_target, content, ifMatchVersion, cancellationToken).ConfigureAwait(false);
        // A null item gives a null version, so callers cannot record a new ETag for that upload.
        return item?.ETag;
    }
}
