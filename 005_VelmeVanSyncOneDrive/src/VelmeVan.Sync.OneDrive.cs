using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelmeVan.Secrets;

namespace VelmeVan.Sync.OneDrive;

/// <summary>
/// Zugang zum Microsoft-Konto: anmelden, Zugriff erneuern, vergessen.
/// </summary>
public sealed class MicrosoftAccount
{
    /// <summary>
    /// Access tokens are treated as expired five minutes early, so a token returned by
    /// GetAccessTokenAsync still has at least that long to run when the caller uses it.
    /// </summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(5);

    private readonly MicrosoftIdentity _identity;
    private readonly ISecretStore _secrets;
    private readonly HttpClient _http;
    private readonly string? _loginUrl;

    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresUtc;
    /// <summary>
    /// Null means the secret store has not been asked yet. The first read caches its answer, and
    /// Accept and SignOut overwrite it.
    /// </summary>
    private bool? _signedIn;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _signOutLock = new();
    private int _signOutCount;

    /// <param name="loginUrl">Adresse des Anmeldedienstes; leer = <c>https://login.microsoftonline.com</c>.</param>
    public MicrosoftAccount(MicrosoftIdentity identity, ISecretStore secrets, HttpClient http, string? loginUrl = null)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _loginUrl = loginUrl;
    }

    public MicrosoftIdentity Identity => _identity;
    public bool IsSignedIn
    {
        get
        {
            // If the store cannot be read, the getter reports signed in and caches nothing. The
            // next call asks the store again, and the real failure comes out of
            // GetAccessTokenAsync as SignInRequiredException.
            if (_signedIn is { } known) return known;
            try { _signedIn = !string.IsNullOrEmpty(_secrets.Get(_identity.SecretKey)); }
            catch (SecretStoreException) { return true; }
            return _signedIn.Value;
        }
    }

    /// <summary>Wo der Zugang aufbewahrt wird (für die Anzeige).</summary>
    public string SecretStoreName => _secrets.DisplayName;

    /// <summary>
    /// Ob der Zugang einen Neustart übersteht. Ohne eine dauerhafte Schlüsselablage hält man
    /// ihn nur für die laufende Sitzung.
    /// </summary>
    public bool SignInSurvivesRestart => _secrets.IsPersistent;

    /// <summary>
    /// Liefert ein gültiges Zugriffstoken und erneuert es bei Bedarf. Löst selbst keine Anmeldung
    /// aus — dafür gibt es <see cref="SignInAsync"/>.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The gate admits one caller at a time, so concurrent callers with an expired token send
        // one refresh, not several. The later callers find the fresh token already cached.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With ExpiresIn = 3600, a token is reused until about 55 minutes after it was
            // accepted.
            if (_accessToken is not null && DateTimeOffset.UtcNow + ExpiryMargin < _accessTokenExpiresUtc)
                return _accessToken;

            // A store read failure arrives here already wrapped as SignInRequiredException.
            var signOuts = Volatile.Read(ref _signOutCount);
            var refreshToken = ReadRefreshToken();
            if (string.IsNullOrEmpty(refreshToken))
                throw new SignInRequiredException("Es ist kein Microsoft-Konto angemeldet.", inner: null);
            TokenResponse token;
            try
            {
                // Only SignInRequiredException leads to the retry with CoreScopes.
                // SyncOfflineException (no network, timeout) passes straight through to the
                // caller.
                token = await RefreshAsync(refreshToken, MicrosoftIdentity.Scopes, cancellationToken).ConfigureAwait(false);
            }
            catch (SignInRequiredException)
            {
                // Einen Zugang, dem Berechtigungen fehlen (ältere Anmeldung), hält man nicht für
                // ungültig: notfalls reicht das, was die Pakete brauchen. Schlägt auch das fehl,
                // ist die Anmeldung wirklich verloren und der Aufrufer fragt nach.
                token = await RefreshAsync(refreshToken, MicrosoftIdentity.CoreScopes, cancellationToken).ConfigureAwait(false);
            }
            // Accept runs inside the gate, so a concurrent SignInAsync cannot interleave its own
            // Accept with this one.
            lock (_signOutLock)
            {
                if (signOuts != _signOutCount)
                    throw new SignInRequiredException("Es ist kein Microsoft-Konto angemeldet.", inner: null);
                Accept(token);
            }
            return _accessToken!;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Meldet das Konto an. Öffnet den Browser; wartet, bis der Nutzer zurückkehrt. Der
    /// Loopback-Empfänger wird auf jedem Weg freigegeben — auch wenn der Nutzer die Anmeldung
    /// nur abbricht.
    /// </summary>
    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        // This is checked before the listener is bound and before the browser opens, so a missing
        // application ID leaves nothing open behind it.
        if (!_identity.IsConfigured)
            throw new SignInRequiredException(
                "Es ist keine Anwendungs-ID hinterlegt. Bitte in den Einstellungen unter \"Synchronisierung\" eintragen.",
                inner: null);

        // The listener binds to a free port, and redirect_uri carries that same address. The
        // authorize request and the token request must send an identical redirect_uri.
        using var redirect = new LoopbackRedirect();
        // The verifier stays in this method. Only its SHA-256 challenge goes to the browser, and
        // the verifier itself is sent only in the token request below.
        var verifier = OAuthPkce.CreateVerifier();
        var state = OAuthPkce.CreateState();

        OpenInBrowser(OAuthPkce.BuildAuthorizeUrl(
            _identity.TenantId, _identity.ClientId,
            redirectUri: redirect.RedirectUri,
            scopes: MicrosoftIdentity.Scopes,
            state: state,
            codeChallenge: OAuthPkce.CreateChallenge(verifier),
            loginUrl: _loginUrl));

        // Any earlier request without the matching state gets 404 inside the wait and never
        // reaches this line. ReadCallback still checks the state again and reads any error.
        var rawQuery = await redirect.WaitForCallbackAsync(state, cancellationToken).ConfigureAwait(false);
        var callback = OAuthPkce.ReadCallback(rawQuery, state);
        if (!callback.IsSuccess)
            throw new SignInRequiredException("Die Anmeldung ist fehlgeschlagen: " + callback.Error, inner: null);

        // The code exchange happens outside the gate, so token requests already in flight are not
        // held up while the browser is open. Only storing the result takes the gate.
        var token = await RequestTokenAsync(new Dictionary<string, string>
        {
            ["client_id"]     = _identity.ClientId,
            ["grant_type"]    = "authorization_code",
            ["code"]          = callback.Code!,
            ["redirect_uri"]  = redirect.RedirectUri,
            ["code_verifier"] = verifier,
            ["scope"]         = string.Join(' ', MicrosoftIdentity.Scopes),
        }, cancellationToken).ConfigureAwait(false);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { Accept(token); }
        finally { _gate.Release(); }
    }

    private Task<TokenResponse> RefreshAsync(string refreshToken, string[] scopes, CancellationToken cancellationToken)
        => RequestTokenAsync(new Dictionary<string, string>
        {
            ["client_id"]     = _identity.ClientId,
            ["grant_type"]    = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["scope"]         = string.Join(' ', scopes),
        }, cancellationToken);

    /// <summary>
    /// Meldet vom Konto ab: vergisst die laufende Sitzung und entfernt den gespeicherten Zugang.
    /// </summary>
    public void SignOut()
    {
        // SignOut does not take the gate. A refresh already running discards its result instead
        // of storing it.
        lock (_signOutLock)
        {
            _signOutCount++;
            _accessToken = null;
            _accessTokenExpiresUtc = default;
            _signedIn = false;
            // A failed delete is swallowed. The in-memory state is already signed out, but the stored
            // secret may remain and be read again after a restart.
            try { _secrets.Delete(_identity.SecretKey); }
            catch (SecretStoreException) { }
        }
    }

    private string? ReadRefreshToken()
    {
        try { return _secrets.Get(_identity.SecretKey); }
        catch (SecretStoreException ex)
        { throw new SignInRequiredException("Der gespeicherte Zugang konnte nicht gelesen werden: " + ex.Message, ex); }
    }

    /// <summary>
    /// The access token and its expiry are updated before the refresh token is saved. If saving
    /// fails, the new access token stays usable for this session while the exception is thrown.
    /// </summary>
    private void Accept(TokenResponse token)
    {
        if (string.IsNullOrEmpty(token.AccessToken))
            throw new SignInRequiredException("Die Antwort enthielt kein Zugriffstoken.", inner: null);

        _accessToken = token.AccessToken;
        // ExpiresIn is in seconds from now. A missing or zero value yields an immediate expiry, so
        // the next call refreshes again.
        _accessTokenExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn);

        // Microsoft stellt den Zugang bei jeder Erneuerung neu aus — so bleibt eine Anmeldung
        // sitzungsübergreifend gültig.
        if (!string.IsNullOrEmpty(token.RefreshToken))
        {
            // _signedIn becomes true only after a successful save. A response without a refresh
            // token keeps the stored one and leaves _signedIn unchanged.
            try { _secrets.Set(_identity.SecretKey, token.RefreshToken); _signedIn = true; }
            catch (SecretStoreException ex)
            { throw new SignInRequiredException("Der Zugang konnte nicht gespeichert werden: " + ex.Message, ex); }
        }
    }

    private async Task<TokenResponse> RequestTokenAsync(Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, OAuthPkce.BuildTokenUrl(_identity.TenantId, _loginUrl))
        { Content = new FormUrlEncodedContent(form) };

        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new SyncOfflineException("Der Anmeldedienst von Microsoft ist nicht erreichbar.", ex); }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        { throw new SyncOfflineException("Der Anmeldedienst von Microsoft hat nicht geantwortet.", ex); }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            TokenResponse? parsed = null;
            try { parsed = JsonSerializer.Deserialize(body, GraphJsonContext.Default.TokenResponse); }
            catch (JsonException) { /* eine nicht lesbare Antwort gilt wie eine ohne Token */ }

            // A 2xx response without an access token counts as a rejection and ends up in the
            // error path below.
            if (response.IsSuccessStatusCode && parsed?.AccessToken is not null)
                return parsed;

            // The most specific text wins: error_description, then error, then the HTTP status.
            // For example, "400 Bad Request" when the body is not JSON.
            var reason = parsed?.ErrorDescription ?? parsed?.Error ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
            // Microsoft schickt mit Trace-ID/Correlation zur Diagnose — für die Anzeige reicht der erste Satz.
            reason = reason.Split('\n', '\r')[0];
            var trace = reason.IndexOf(" Trace ID:", StringComparison.Ordinal);
            // trace > 0 keeps at least one character, so a message that starts with " Trace ID:"
            // is left whole.
            if (trace > 0) reason = reason[..trace];
            reason = reason.Trim();
            throw new SignInRequiredException("Microsoft hat die Anmeldung abgelehnt: " + reason, inner: null);
        }
    }

    /// <summary>
    /// Öffnet die Anmeldeseite im Standardbrowser.
    /// </summary>
    /// <remarks>
    /// Auf .NET Core/5+ ist <c>UseShellExecute</c> standardmäßig <c>false</c>; erst mit
    /// <c>UseShellExecute = true</c> übergibt <see cref="Process.Start(ProcessStartInfo)"/> die Adresse
    /// an die Shell und damit an den Standardbrowser.
    /// </remarks>
    private static void OpenInBrowser(string url)
    {
        try
        {
            var info = new ProcessStartInfo(url) { UseShellExecute = true };
            // Process.Start may return null when the shell hands the URL to an already running
            // browser. The using statement accepts null.
            using var process = Process.Start(info);
        }
        catch (Exception ex)
        {
            // Every failure to launch becomes SignInRequiredException. The URL goes into the
            // message so the user can open it by hand.
            throw new SignInRequiredException(
                "Der Browser konnte nicht geöffnet werden. Bitte diese Adresse von Hand aufrufen:\n" + url, ex);
        }
    }
}

/// <summary>
/// Kennung der bei Microsoft angemeldeten Anwendung — die auf ihrer Anmeldeseite vermerkte
/// «Anwendung» samt der Mandanten-Kennung darunter. Beides gehört bei Microsoft zu einer einzigen
/// Anwendungsregistrierung und liegt in den Einstellungen.
/// </summary>
public sealed record MicrosoftIdentity(string ClientId, string TenantId)
{
    /// <summary>
    /// Alle Berechtigungen — die Anwendung braucht alle. Man erteilt sie geschlossen.
    /// </summary>
    /// <remarks>
    /// Ein früher angemeldeter Zugang kennt <c>Team.ReadBasic.All</c> womöglich nicht; für ihn gibt es
    /// <see cref="CoreScopes"/>.
    /// </remarks>
    public static readonly string[] Scopes = ["offline_access", "User.Read", "Files.ReadWrite.All", "Team.ReadBasic.All"];

    /// <summary>Berechtigungen ohne den neueren Bereich <c>Team.ReadBasic.All</c> — für einen früher
    /// angemeldeten Zugang, den Microsoft nur für diese kennt, und für ein Konto, das ihn nicht hat.</summary>
    public static readonly string[] CoreScopes = ["offline_access", "User.Read", "Files.ReadWrite.All"];

    /// <summary>
    /// Stand-Anwendung des Entwicklers — für jeden, der bei der Einrichtung nichts ändert.
    /// </summary>
    public static readonly MicrosoftIdentity Default = new(
        ClientId: "<client-id>",
        TenantId: "<tenant-id>");

    /// <summary>Eine Anmeldung gilt nur mit eingetragenen Kennungen.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(TenantId);

    /// <summary>Unter dieser Bezeichnung liegt der erneuerbare Zugang in der Ablage.</summary>
    public string SecretKey => "microsoft.refresh-token." + TenantId + "." + ClientId;
}

public sealed class SignInRequiredException : Exception
{
    public SignInRequiredException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Anmeldung nach OAuth 2.0 mit Erweiterung nach PKCE.
/// </summary>
/// <remarks>
/// Sämtliche Rechenschritte hier sind von der Umgebung gelöst — Zufall, Prüfzeichen, Adresse,
/// Antwort — und damit ohne Netz und ohne Browser prüfbar.
/// </remarks>
public static class OAuthPkce
{
    /// <summary>Eine frische Prüfzahl für diese Anmeldung. Sie ist 64 Zeichen lang — im Rahmen
    /// dessen, was das Verfahren erlaubt.</summary>
    public static string CreateVerifier()
        => RandomNumberGenerator.GetString(
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~", 64);

    /// <summary>
    /// Das Prüfzeichen nach PKCE mit <c>S256</c>: der SHA-256-Wert der Prüfzahl, Base64url-kodiert.
    /// </summary>
    public static string CreateChallenge(string verifier)
    {
        ArgumentException.ThrowIfNullOrEmpty(verifier, nameof(verifier));
        // ASCII is enough here because CreateVerifier draws only from unreserved ASCII characters.
        return Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    /// <summary>Ein frischer Zufallswert, über den die Rücksendung dieser Anmeldung zugeordnet wird.</summary>
    public static string CreateState()
        => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>Unpaddete Base64-Form.</summary>
    public static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Die Adresse, unter der die Anmeldung beginnt.
    /// </summary>
    public static string BuildAuthorizeUrl(string tenantId, string clientId, string redirectUri,
        IReadOnlyList<string> scopes, string state, string codeChallenge, string? loginUrl = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(tenantId, nameof(tenantId));
        ArgumentException.ThrowIfNullOrEmpty(clientId, nameof(clientId));
        ArgumentException.ThrowIfNullOrEmpty(redirectUri, nameof(redirectUri));
        ArgumentException.ThrowIfNullOrEmpty(state, nameof(state));
        ArgumentException.ThrowIfNullOrEmpty(codeChallenge, nameof(codeChallenge));
        if (scopes is null || scopes.Count == 0)
            throw new ArgumentException("Keine Scopes.", nameof(scopes));

        var query = new StringBuilder();
        void Add(string name, string value)
            => query.Append(query.Length == 0 ? '?' : '&').Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
        Add("client_id", clientId);
        Add("response_type", "code");
        Add("redirect_uri", redirectUri);
        Add("response_mode", "query");
        Add("scope", string.Join(' ', scopes));
        Add("state", state);
        Add("code_challenge", codeChallenge);
        Add("code_challenge_method", "S256");
        // Microsoft lässt das Konto jedes Mal auswählen.
        Add("prompt", "select_account");

        // The tenant is escaped as a path segment, so a value containing "/" or "?" cannot change
        // the endpoint's path.
        return $"{LoginBase(loginUrl)}/{Uri.EscapeDataString(tenantId)}/oauth2/v2.0/authorize{query}";
    }

    /// <summary>Die Adresse, über die der Zugang selbst bekannt wird: ein Aufruf im Inhalt der
    /// Anfrage, samt dem einmaligen Beweis aus der Anmeldung.</summary>
    public static string BuildTokenUrl(string tenantId, string? loginUrl = null)
        => LoginBase(loginUrl) + "/" + Uri.EscapeDataString(tenantId) + "/oauth2/v2.0/token";

    /// <summary>Die Adresse des Anmeldedienstes; leer = die von Microsoft.</summary>
    private static string LoginBase(string? loginUrl)
        => string.IsNullOrWhiteSpace(loginUrl) ? "https://login.microsoftonline.com" : loginUrl.Trim().TrimEnd('/');

    /// <summary>
    /// Liest die Rücksendung der Anmeldung: den Code oder den gemeldeten Fehler.
    /// </summary>
    /// <remarks>
    /// Welche Rücksendung unsere ist, entscheidet der mitgeschickte <c>state</c> — Absicherung gegen
    /// einen Dritten auf derselben Maschine.
    /// </remarks>
    public static AuthorizationCallback ReadCallback(string rawQuery, string expectedState)
    {
        ArgumentException.ThrowIfNullOrEmpty(expectedState, nameof(expectedState));
        var parameters = ParseQuery(rawQuery);

        // A missing state is rejected the same way as a wrong one. FixedTimeEquals returns false
        // at once for differing lengths and compares equal-length inputs in constant time.
        if (!parameters.TryGetValue("state", out var state)
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(expectedState)))
            return AuthorizationCallback.Failed("Die Antwort der Anmeldung gehört nicht zu dieser Anfrage und wurde verworfen.");

        // An error reply wins over any code that arrives with it.
        if (parameters.TryGetValue("error", out var error))
        {
            parameters.TryGetValue("error_description", out var description);
            // TryGetValue leaves description null when it is absent. IsNullOrWhiteSpace covers
            // that and falls back to the bare error code.
            return AuthorizationCallback.Failed(string.IsNullOrWhiteSpace(description) ? error : description!);
        }

        if (parameters.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code))
            return AuthorizationCallback.Succeeded(code);

        return AuthorizationCallback.Failed("Die Anmeldung hat keinen Code zurückgegeben.");
    }

    /// <summary>Ob die Rücksendung den <c>state</c> dieser Anmeldung trägt — ohne Prüfung darauf,
    /// <em>was</em> sie bringt.</summary>
    public static bool CarriesState(string rawQuery, string expectedState)
    {
        ArgumentException.ThrowIfNullOrEmpty(expectedState, nameof(expectedState));
        return ParseQuery(rawQuery).TryGetValue("state", out var state)
               && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(expectedState));
    }

    private static Dictionary<string, string> ParseQuery(string rawQuery)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(rawQuery)) return result;
        // Empty pieces from "&&" are skipped, and a piece without "=" is ignored, so "?a&b=1"
        // yields only b.
        foreach (var part in rawQuery.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = part.IndexOf('=');
            if (cut < 0) continue;
            var name = Uri.UnescapeDataString(part[..cut]);
            // "+" becomes a space before unescaping, so a literal plus that arrives as "%2B"
            // survives as "+".
            var value = Uri.UnescapeDataString(part[(cut + 1)..].Replace('+', ' '));
            // For a repeated name the first value wins. A second state= cannot replace the one
            // that was checked.
            result.TryAdd(name, value);
        }
        return result;
    }
}

/// <summary>
/// Was die Anmeldung zurücksendet: den Code, oder warum nicht.
/// </summary>
public sealed record AuthorizationCallback(bool IsSuccess, string? Code, string? Error)
{
    public static AuthorizationCallback Succeeded(string code) => new(IsSuccess: true, Code: code, Error: null);
    public static AuthorizationCallback Failed(string error) => new(IsSuccess: false, Code: null, Error: error);
}
