/*
 * Fetches the update manifest, its signature and the package from the latest release of a
 * repository via the GitHub REST API, sending a bearer token on every API call. Each public method
 * first resolves the latest release, then looks up the wanted asset by exact name and downloads it
 * by asset id. A redirect from the asset endpoint is followed once by hand, without the token.
 * Missing access, a missing release and a missing asset all surface as HttpRequestException, the
 * same type network errors use.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>Update-Quelle GitHub-Release.
/// <para/>
/// Privates Repository und darum ein Zugriffstoken je Anfrage; Manifest,
/// Signatur und Paket sind Anhänge des neuesten Releases.</summary>
public sealed class GitHubUpdateSource : IUpdateSource
{
    private readonly string _token;
    private readonly string _repository;

    public GitHubUpdateSource(string token, string repository = "example-org/VelmeVan")
    {
        _token = token;
        _repository = repository;
    }

    public async Task<(byte[] Manifest, byte[] Signature)> FetchManifestAsync(CancellationToken cancel)
    {
        // A blank or whitespace-only token fails here, before any request is sent.
        if (string.IsNullOrWhiteSpace(_token))
            // HttpRequestException: Prüfung und Lauf fangen den gemeinsam.
            throw new HttpRequestException(Strings.Get("FehlerKeinToken"));
        var release = await FetchLatestReleaseAsync(cancel);
        // Both assets come from the one release fetched above, so manifest and signature belong
        // together; the caps are 65536 and 512 bytes.
        var manifest = await DownloadAssetAsync(FindAsset(release, "latest.json"), 65536, cancel);
        var signature = await DownloadAssetAsync(FindAsset(release, "latest.json.sig"), 512, cancel);
        return (manifest, signature);
    }

    public async Task DownloadPackageAsync(
        UpdatePackage package, string targetFile, IProgress<long>? progress, CancellationToken cancel)
    {
        var release = await FetchLatestReleaseAsync(cancel);
        // The asset name is the last path segment of the package URL, so "…/v1/app.zip" looks for
        // "app.zip". The release is fetched again here, so the package must be an asset of
        // whatever release is latest now.
        var name = System.IO.Path.GetFileName(new Uri(package.Url).AbsolutePath);
        var asset = FindAsset(release, name);
        using var response = await GetAssetResponseAsync(asset, cancel);
        await UpdateFeed.PipeToFileAsync(response, targetFile, package.SizeBytes, progress, cancel);
    }

    private async Task<GitHubRelease> FetchLatestReleaseAsync(CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"https://api.github.com/repos/{_repository}/releases/latest");
        AddApiHeaders(request, "application/vnd.github+json");
        using var response = await UpdateFeed.Http.SendAsync(request, cancel);
        // 401/403: Token abgelaufen oder ohne Freigabe für Inhalte.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                                or System.Net.HttpStatusCode.Forbidden)
            throw new HttpRequestException("Der Zugriffstoken wurde abgelehnt (Einstellungen › Erweitert).");
        // Kein neuestes Release: leeres Repository oder kein Zugriff darauf.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new HttpRequestException(Strings.Get("FehlerKeinRelease"));
        // The release JSON is capped at 512 KiB. Statuses other than the three handled above reach
        // ReadCappedAsync, which throws on any non-success status.
        var bytes = await UpdateFeed.ReadCappedAsync(response, 524288, cancel);
        return JsonSerializer.Deserialize<GitHubRelease>(bytes, GitHubJsonContext.Default.GitHubRelease)
            ?? throw new HttpRequestException("Die Antwort von GitHub war leer.");
    }

    /// <summary>
    /// The name comparison is ordinal, so case matters, and the first match wins. A release with no
    /// assets falls straight through to the exception.
    /// </summary>
    private static GitHubAsset FindAsset(GitHubRelease release, string name)
    {
        foreach (var asset in release.Assets)
            if (string.Equals(asset.Name, name, StringComparison.Ordinal))
                return asset;
        throw new HttpRequestException("Im Release fehlt die Datei \"" + name + "\".");
    }

    private async Task<byte[]> DownloadAssetAsync(GitHubAsset asset, int cap, CancellationToken cancel)
    {
        using var response = await GetAssetResponseAsync(asset, cancel);
        return await UpdateFeed.ReadCappedAsync(response, cap, cancel);
    }

    /// <summary>Der eigentliche Weg. Der API-Aufruf trägt den Zugriffstoken,
    /// darum steht die automatische Weiterleitung aus: ein fremder Ziel-Host
    /// bekäme den mitgeliefert.</summary>
    private async Task<HttpResponseMessage> GetAssetResponseAsync(GitHubAsset asset, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"https://api.github.com/repos/{_repository}/releases/assets/{asset.Id}");
        AddApiHeaders(request, "application/octet-stream");
        // ResponseHeadersRead lets the body be streamed rather than buffered. The caller owns the
        // returned response and must dispose it.
        var api = await UpdateFeed.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        // Only 301, 302 and 307 are followed, and only for one hop. Any other redirect status is
        // returned unchanged and then fails the caller's success check.
        if (api.StatusCode is System.Net.HttpStatusCode.MovedPermanently
            or System.Net.HttpStatusCode.Redirect
            or System.Net.HttpStatusCode.TemporaryRedirect)
        {
            var target = api.Headers.Location;
            // Only the Location header is needed, so the first response is released before the
            // second request is sent.
            api.Dispose();
            if (target is null)
                throw new HttpRequestException("GitHub hat eine Weiterleitung ohne Ziel geschickt.");
            using var bare = new HttpRequestMessage(HttpMethod.Get, target);
            // Ohne Token an das Weiterleitungsziel.
            return await UpdateFeed.Http.SendAsync(bare, HttpCompletionOption.ResponseHeadersRead, cancel);
        }
        // Returned as is; the caller checks the status.
        return api;
    }

    private void AddApiHeaders(HttpRequestMessage request, string accept)
    {
        // The Accept value differs per call: JSON for the release lookup, octet-stream for the
        // binary asset download.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        request.Headers.Accept.ParseAdd(accept);
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
    }
}

/// <summary>Teilmengen der API-Rückgabe — genau die Felder, die die
/// Abholung braucht.</summary>
internal sealed class GitHubRelease
{
    [System.Text.Json.Serialization.JsonPropertyName("tag_name")]
    public string TagName { get; set; } = string.Empty;

    /// <summary>
    /// If a field is absent in the JSON, the default is kept, so a missing "assets" list leaves an
    /// empty array rather than null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("assets")]
    public GitHubAsset[] Assets { get; set; } = Array.Empty<GitHubAsset>();
}

internal sealed class GitHubAsset
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public long Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("size")]
    public long Size { get; set; }
}
