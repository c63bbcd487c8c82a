using System.Net.Http.Headers;
using VelmeVan.Secrets;
using VelmeVan.Sync.Nextcloud;
using VelmeVan.Sync.OneDrive;

namespace VelmeVan.App.Services;

/// <summary>
/// The desktop app's cloud-sync services: the one shared HTTP client and the
/// two accounts (Microsoft and Nextcloud). The app is single-process, so all
/// windows share these — sign-in and the cached token live in one place.
///
/// The Microsoft account is built from the identity settings, so a redistributed
/// build can use its own registered Microsoft app without a code change.
///
/// The Microsoft account is also rebuilt when the settings change. The account
/// captures the identity at construction, so without this a changed client or
/// tenant id would be ignored until the next restart.
/// </summary>
public static class SyncServices
{
    /// <summary>
    /// One shared client. HttpMessageHandler pooling and socket reuse is why
    /// this is not created per request. Built lazily on first use.
    /// </summary>
    private static readonly Lazy<HttpClient> Client = new(() =>
    {
        // Five minutes instead of the 100-second default leaves room for large uploads and
        // downloads on slow links.
        HttpClient value = new() { Timeout = TimeSpan.FromMinutes(5) };
        // Built from the app version, so every request shows which build sent it.
        value.DefaultRequestHeaders.UserAgent.ParseAdd(
            "VelmeVan/" + AppVersion.Current + " (macOS)");
        return value;
    });

    /// <summary>The single shared HTTP client for the app's cloud-sync requests.</summary>
    public static HttpClient Http => Client.Value;

    private static readonly object Gate = new();
    private static MicrosoftAccount? _account;
    private static MicrosoftIdentity? _accountIdentity;
    private static string? _accountLoginUrl;

    /// <summary>The Microsoft (OneDrive) identity from the settings, or the default one when the settings leave it blank.</summary>
    public static MicrosoftIdentity Identity
    {
        get
        {
            var settings = AppSettingsStore.Current;
            string clientId = settings.MicrosoftClientId;
            string tenantId = settings.MicrosoftTenantId;
            // Both ids must be present; with only one set, the default identity is used rather
            // than a half-custom one.
            return string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(tenantId)
                ? MicrosoftIdentity.Default
                : new MicrosoftIdentity(clientId.Trim(), tenantId.Trim());
        }
    }

    /// <returns>The shared Microsoft (OneDrive) account sign-in for the app. Rebuilt when the Microsoft identity settings change, and unchanged in between.</returns>
    public static MicrosoftAccount Account
    {
        get
        {
            // Read outside the lock; the settings lookup does not need the gate.
            MicrosoftIdentity identity = Identity;
            string loginUrl = AppSettingsStore.Current.MicrosoftLoginUrl;
            lock (Gate)
            {
                // This relies on value equality of MicrosoftIdentity, so equal ids keep the
                // existing account and its cached sign-in.
                if (_account is null || _accountIdentity != identity || _accountLoginUrl != loginUrl)
                {
                    // The old account is simply dropped, so a changed identity means signing in
                    // again.
                    _account = new MicrosoftAccount(
                        identity, SecretStore.Current, Http, loginUrl);
                    _accountIdentity = identity;
                    _accountLoginUrl = loginUrl;
                }
                return _account;
            }
        }
    }

    /// <returns>The Microsoft Graph drive client for the app, signed in through <see cref="Account">the shared account</see>.</returns>
    public static GraphClient Graph => new(Http, Account, AppSettingsStore.Current.MicrosoftGraphUrl);

    /// <returns>The shared Nextcloud account sign-in for the app.</returns>
    public static NextcloudAccounts Nextcloud { get; } = new(SecretStore.Current);
}
