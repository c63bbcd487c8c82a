using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using VelmeVan.App.Localisation;
using VelmeVan.Sync;

namespace VelmeVan.App.Services;

/// <summary>Update-Quelle eigener Server via HTTP: Manifest und Signatur
/// unter der eingestellten Basisadresse, das Paket durchlaufend gestreamt
/// und bei Abbruch per Range-Anfrage fortgesetzt.</summary>
public sealed class HttpUpdateSource : IUpdateSource
{
    private readonly string _baseUrl;
    private readonly HttpClient _http;
    private readonly TimeSpan _stall;
    private readonly TimeSpan _pause;

    /// <summary>Die Zeiten nur für Tests; im Betrieb die
    /// Vorgaben (UpdateFeed.StallTimeout, eine Sekunde).</summary>
    public HttpUpdateSource(string baseUrl, HttpClient? http = null,
                            TimeSpan? stallTimeout = null, TimeSpan? retryPause = null)
    {
        // Trailing slashes are removed so appended paths carry exactly one slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _http = http ?? UpdateFeed.Http;
        _stall = stallTimeout ?? UpdateFeed.StallTimeout;
        _pause = retryPause ?? TimeSpan.FromSeconds(1);
    }

    /// <summary>Ob das Paket unter der eingestellten Basisadresse liegt.</summary>
    public bool Serves(string packageUrl) =>
        Uri.TryCreate(_baseUrl + "/", UriKind.Absolute, out var prefix) &&
        Uri.TryCreate(packageUrl, UriKind.Absolute, out var target) &&
        prefix.IsBaseOf(target);

    /// <summary>Rohbytes liefern: die Signatur hängt an genau diesen Bytes.
    /// Die Obergrenze schützt gegen eine falsche Adresse.</summary>
    public async Task<(byte[] Manifest, byte[] Signature)> FetchManifestAsync(CancellationToken cancel)
    {
        var manifest = await GetAsync(_baseUrl + "/latest.json", 65536, cancel);
        var sig = await GetAsync(_baseUrl + "/latest.json.sig", 512, cancel);
        return (manifest, sig);
    }

    /// <summary>Das Paket durchlaufend gestreamt; bricht die Verbindung ab,
    /// wird ab dem vorhandenen Stand fortgesetzt.</summary>
    public async Task DownloadPackageAsync(
        UpdatePackage package, string targetFile, IProgress<long>? progress, CancellationToken cancel)
    {
        // The file is created empty and owned by this method; every retry resumes from its current
        // length.
        var file = File.Create(targetFile);
        try
        {
            int fruitless = 0;
            while (true)
            {
                long have = file.Length;
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, package.Url);
                    // An open range from the bytes on disk; without a file there is no Range
                    // header.
                    if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
                    using var response = await _http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancel);
                    switch (DownloadResume.Decide(have, package.SizeBytes,
                                            (int)response.StatusCode,
                                            response.Content.Headers.ContentRange?.From))
                    {
                        case DownloadResume.Step.Complete:
                            return;
                        case DownloadResume.Step.Restart:
                            // A server that ignores the range sends the whole body, so the partial
                            // file is discarded first.
                            file.SetLength(0);
                            have = 0;
                            goto case DownloadResume.Step.Append;
                        case DownloadResume.Step.Append:
                            // Writes continue at the end of what is present, matching the offset
                            // passed to CopyToAsync.
                            file.Position = have;
                            if (await UpdateFeed.CopyToAsync(response, file, have, package.SizeBytes,
                                    progress, _stall, cancel)
                                >= package.SizeBytes) return;
                            throw new DownloadInterruptedException(Strings.Get("FehlerDownloadAbgebrochen"));
                        default:
                            // Eine Antwort ohne Erfolg meldet ihren Status.
                            response.EnsureSuccessStatusCode();
                            throw new HttpRequestException(Strings.Get("FehlerDownloadFortsetzen"));
                    }
                }
                catch (Exception ex) when (DownloadResume.IsResumable(ex, cancel))
                {
                    // Jeder Fortschritt setzt die Zählung zurück, vier folgenlose
                    // Abbrüche in Folge beenden den Lauf.
                    fruitless = file.Length > have ? 1 : fruitless + 1;
                    if (fruitless >= 4) throw;
                    // The pause grows linearly: one, two, then three times the base pause.
                    await Task.Delay(_pause * fruitless, cancel);
                }
            }
        }
        finally { await file.DisposeAsync(); }
    }

    private async Task<byte[]> GetAsync(string url, int cap, CancellationToken cancel)
    {
        using var response = await _http.GetAsync(url, cancel);
        return await UpdateFeed.ReadCappedAsync(response, cap, cancel);
    }
}
