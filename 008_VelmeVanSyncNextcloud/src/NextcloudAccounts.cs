using VelmeVan.Secrets;

namespace VelmeVan.Sync.Nextcloud;

/// <summary>
/// The app passwords, one per (server, login) pair, each in a slot of its own rather than next
/// to the file they open: see <see cref="ISecretStore"/> for why a machine can hold several.
/// </summary>
public sealed class NextcloudAccounts
{
    private readonly ISecretStore _store;

    public NextcloudAccounts(ISecretStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// The server part is lower-cased and slash-trimmed so spellings of one address share a slot;
    /// the login name keeps its case.
    /// </summary>
    internal static string KeyFor(Uri server, string loginName)
        => $"velmevan.nextcloud|{server.AbsoluteUri.TrimEnd('/').ToLowerInvariant()}|{loginName}";

    public NextcloudCredentials? Load(Uri server, string loginName)
    {
        // An empty login cannot name a slot, so it counts as no stored account.
        if (string.IsNullOrEmpty(loginName))
            return null;

        var password = _store.Get(KeyFor(server, loginName));
        return string.IsNullOrEmpty(password) ? null : new NextcloudCredentials(server, loginName, password);
    }

    public void Save(NextcloudCredentials credentials)
        => _store.Set(KeyFor(credentials.Server, credentials.LoginName), credentials.AppPassword);

    public void Forget(Uri server, string loginName)
        => _store.Delete(KeyFor(server, loginName));
}
