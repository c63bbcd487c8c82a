namespace VelmeVan.Sync.Nextcloud;

/// <summary>
/// The pair an app password works with: the account is tied to the server it was created on, and
/// that is only ever one of several.
/// </summary>
public sealed record NextcloudCredentials(Uri Server, string LoginName, string AppPassword)
{
    /// <summary>For a message: "login @ host".</summary>
    public string Describe() => $"{LoginName} @ {Server.Host}";
}
