using System.Net;
using System.Net.Http.Headers;

namespace VelmeVan.Sync.Nextcloud;

/// <summary>
/// The Login Flow v2: hand over a short path, Nextcloud answers with an address to open in a
/// browser and an address to ask back at, interactive login happens there - and the answer that
/// comes back contains the password.
/// </summary>
public sealed class NextcloudLoginFlow
{
    private readonly HttpClient _http;

    /// <summary>How often to ask; Nextcloud 404s until the user has logged in, which can take a while.</summary>
    internal TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(2);

    public NextcloudLoginFlow(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <exception cref="SyncException">The server is not a Nextcloud, or not reachable.</exception>
    public async Task<Started> StartAsync(Uri server, CancellationToken cancellationToken)
    {
        // The trim keeps a server with or without a trailing slash from producing a doubled slash
        // in the path.
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server.AbsoluteUri.TrimEnd('/') + "/index.php/login/v2"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await WebDavClient.SendOrOfflineAsync(_http, request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new SyncException($"Unter {server.Host} antwortet kein Nextcloud (Anmeldung nicht gefunden). Stimmt die Adresse?");
        if (!response.IsSuccessStatusCode)
            throw new SyncException($"Nextcloud hat die Anmeldung nicht begonnen ({(int)response.StatusCode}).");

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(body);
            var poll = json.RootElement.GetProperty("poll");

            // Both addresses come from the server's answer, so they face the same https rule as
            // the typed one before the browser is sent there or the token is posted.
            var loginUrl = NextcloudServer.RequireSecure(
                json.RootElement.GetProperty("login").GetString()!, "die Anmeldeseite");
            var endpoint = NextcloudServer.RequireSecure(
                poll.GetProperty("endpoint").GetString()!, "die Rückmeldung");
            var token = poll.GetProperty("token").GetString()
                ?? throw new SyncException("Nextcloud hat kein Anmelde-Token geschickt.");

            return new Started(loginUrl, endpoint, token);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            throw new SyncException("Die Antwort des Servers sieht nicht nach Nextcloud aus.", ex);
        }
    }

    /// <summary>Asks until the login completes; cancellation is how the user gives up waiting.</summary>
    /// <exception cref="OperationCanceledException">Cancelled while waiting.</exception>
    /// <exception cref="SyncException">The login was refused or aborted.</exception>
    public async Task<NextcloudCredentials> WaitAsync(Started started, CancellationToken cancellationToken)
    {
        while (true)
        {
            // Checked before every request, so a cancel during a slow answer ends the loop at the
            // next turn as well as during the delay.
            cancellationToken.ThrowIfCancellationRequested();

            var request = new HttpRequestMessage(HttpMethod.Post, started.PollEndpoint)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = started.Token }),
            };

            // Each response is disposed before the wait, so a long login holds no connection open
            // between polls.
            using (var response = await WebDavClient.SendOrOfflineAsync(_http, request, cancellationToken).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.OK)
                    return Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

                // Not done yet. Anything that is neither "not yet" (404) nor "here it is" (200) is an
                // answer worth stopping for.
                if (response.StatusCode != HttpStatusCode.NotFound)
                    throw new SyncException($"Nextcloud hat die Anmeldung abgebrochen ({(int)response.StatusCode}).");
            }

            // About every 2 seconds; a cancel during the delay throws OperationCanceledException
            // straight out.
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    internal static NextcloudCredentials Parse(string body)
    {
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(body);
            // The server named in the answer replaces the one typed, after the same https check
            // and normalising, so the stored key follows the address the password was issued for.
            var server = NextcloudServer.Normalise(
                NextcloudServer.RequireSecure(
                    json.RootElement.GetProperty("server").GetString()!, "den Server").AbsoluteUri);

            var loginName = json.RootElement.GetProperty("loginName").GetString() ?? string.Empty;
            var appPassword = json.RootElement.GetProperty("appPassword").GetString() ?? string.Empty;

            // An empty login or password would give an account that can never sign in, so it is
            // refused here rather than saved.
            if (loginName.Length == 0 || appPassword.Length == 0)
                throw new SyncException("Nextcloud hat keinen Zugang zurückgegeben.");

            return new NextcloudCredentials(server, loginName, appPassword);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            throw new SyncException("Die Antwort des Servers sieht nicht nach Nextcloud aus.", ex);
        }
    }

    public sealed record Started(Uri LoginUrl, Uri PollEndpoint, string Token);
}
