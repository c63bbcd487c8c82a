/*
 * A SyncException built from a message alone, with no inner exception.
 */
namespace VelmeVan.Sync.Nextcloud;

public sealed class NextcloudAuthException : SyncException
{
    public NextcloudAuthException(string message)
        : base(message, null)
    {
    }
}
