namespace VelmeVan.Sync;

/// <summary>
/// Typed synchronization failure.
/// </summary>
public class SyncException : Exception
{
    /// <summary>
    /// Inner exception is optional so callers can wrap a library failure or raise a plain message.
    /// </summary>
    public SyncException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Raised when the network or remote service is unavailable.
/// </summary>
public sealed class SyncOfflineException : SyncException
{
    /// <summary>
    /// Distinguishes unreachable remote from other sync failures so callers can handle offline
    /// separately.
    /// </summary>
    public SyncOfflineException(string message, Exception? inner = null) : base(message, inner) { }
}
