namespace VelmeVan.Sync;

/// <summary>
/// Current remote metadata.
/// </summary>
/// <param name="Version">Opaque version such as eTag or content/revision id.</param>
/// <param name="SizeBytes">Payload length in bytes.</param>
/// <param name="ModifiedUtc">Last modification time if available.</param>
public sealed record RemoteMetadata(string Version, long SizeBytes, DateTimeOffset? ModifiedUtc);

/// <summary>
/// Downloaded remote database payload and generation identifier.
/// </summary>
/// <param name="Content">KDBX payload bytes.</param>
/// <param name="Version">Remote version to compare and write against.</param>
public sealed record RemoteDatabase(byte[] Content, string Version);

/// <summary>
/// Raised when an optimistic write fails because someone else changed remote.
/// </summary>
public sealed class SyncConflictException : Exception
{
    /// <summary>
    /// Thrown by upload when the remote version no longer matches; the sync engine catches it and
    /// retries until the three-attempt limit, then reports a conflict.
    /// </summary>
    public SyncConflictException(string message) : base(message) { }
}
