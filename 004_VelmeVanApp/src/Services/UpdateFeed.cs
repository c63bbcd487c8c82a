using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>Web-Anbindung des Updaters: die eine geteilte HTTP-Instanz und
/// die Wahl der Quelle. Eigener Host zuerst, GitHub-Release nur bei
/// Verbindungsfehlern und nur mit hinterlegtem Zugriffstoken. Zeit-Limit je
/// Anfrage bis zu den Kopfzeilen, beim Körper je Lesung: ein großes Paket
/// darf dauern, eine einzelne Lesung nicht ewig.
/// <para/>
/// Statische Fabrik und ein Lazy — die Instanz bleibt für die Lebenszeit des
/// Prozesses. HttpClient pro Prüfung anzulegen gäbe bei jedem Lauf neue
/// Verbindungspools.</summary>
public static class UpdateFeed
{
    /// <summary>
    /// One client for the process lifetime; the Lazy builds it on first use, so settings read
    /// afterwards cannot change its handler or headers.
    /// </summary>
    private static readonly Lazy<HttpClient> Client = new(() =>
    {
        var c = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        })
        { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"VelmeVan/{AppVersion.Current} (macOS)");
        return c;
    });

    /// <summary>Die geteilte Instanz; disposen nie — die Prüfung und die
    /// Quellen haben sie gemeinsam.</summary>
    public static HttpClient Http => Client.Value;

    /// <summary>Limit je Lesung: kommt so lange kein Byte, gilt der Download
    /// als stockend.</summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Fabrik: die Quelle aus den Einstellungen. Eigener Host zuerst,
    /// GitHub dahinter als Rückfallposition, wenn ein Token gesetzt ist.</summary>
    public static IUpdateSource Create(AppSettings settings)
    {
        // An empty or whitespace feed URL falls back to the built-in host; otherwise surrounding
        // whitespace is trimmed.
        var http = new HttpUpdateSource(string.IsNullOrWhiteSpace(settings.UpdateFeedUrl)
            ? "https://velmevan.example/updates"
            : settings.UpdateFeedUrl.Trim());
        // Without a token there is no GitHub fallback at all, so the own host is the only source.
        return string.IsNullOrWhiteSpace(settings.UpdateToken)
            ? http
            : new FallbackUpdateSource(http, http.Serves,
                new GitHubUpdateSource(settings.UpdateToken.Trim()));
    }

    /// <summary>Manifest holen, Größe deckeln, Signatur prüfen und
    /// einlesen.</summary>
    public static async Task<(UpdateManifest? Manifest, string Problem)> FetchVerifiedManifestAsync(
        IUpdateSource source, CancellationToken cancel)
    {
        byte[] raw, sig;
        // Only network, timeout and IO failures become a user message; any other exception
        // propagates to the caller.
        try { (raw, sig) = await source.FetchManifestAsync(cancel); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        { return (null, Strings.Format("FehlerUpdatePruefung", ex.Message)); }

        // Antwort-Bedeckel — ein falscher Endpunkt soll nicht den Speicher sprengen.
        if (raw.Length > 65536 || sig.Length > 512)
            return (null, Strings.Get("FehlerAntwortUnplausibel"));
        // Verification runs on the raw bytes before parsing, so an unsigned or altered manifest is
        // never parsed.
        if (!UpdateSignature.Verify(raw, sig))
            return (null, Strings.Get("FehlerSignatur"));
        // Parsing selects the running platform's entry; a null result carries its reason in problem.
        var manifest = UpdateManifest.Parse(raw, UpdateCommands.RuntimeIdentifier, out var problem);
        return manifest is null ? (null, problem) : (manifest, string.Empty);
    }

    /// <summary>Lädt eine Antwort in einen Byte-Puffer – gedeckelt.</summary>
    internal static async Task<byte[]> ReadCappedAsync(
        HttpResponseMessage response, int cap, CancellationToken cancel)
    {
        // A non-success status throws HttpRequestException before any body is read.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancel)) > 0)
        {
            // The cap is checked after each write, so the buffer can exceed cap by up to one
            // 8192-byte chunk before the throw.
            buffer.Write(chunk, 0, read);
            // Überschreitet der Stream den Deckel, stimmt der Endpunkt nicht.
            if (buffer.Length > cap)
                throw new IOException(Strings.Get("FehlerAntwortUnplausibel"));
        }
        return buffer.ToArray();
    }

    /// <summary>Zieht den Antwortkörper in die Datei.</summary>
    internal static async Task PipeToFileAsync(
        HttpResponseMessage response, string targetFile, long expectedSize,
        IProgress<long>? progress, CancellationToken cancel)
    {
        response.EnsureSuccessStatusCode();
        // File.Create truncates any existing file, so this path always starts from byte zero.
        await using var file = File.Create(targetFile);
        var copied = await CopyToAsync(response, file, 0, expectedSize,
            progress, StallTimeout, cancel);
        // Endet der Körper vorzeitig, gilt der Download als abgebrochen.
        if (copied < expectedSize)
            throw new DownloadInterruptedException(Strings.Get("FehlerDownloadAbgebrochen"));
    }

    /// <summary>Kopiert ab <paramref name="offset"/> und meldet den Stand
    /// nach jedem geschriebenen Block.</summary>
    internal static async Task<long> CopyToAsync(
        HttpResponseMessage response, FileStream file, long offset,
        long expectedSize, IProgress<long>? progress, TimeSpan stall,
        CancellationToken cancel)
    {
        await using var input = await response.Content.ReadAsStreamAsync(cancel);
        var buf = new byte[81920];
        // total counts from offset, so the returned value and progress reports are absolute file
        // positions, not bytes of this response.
        var total = offset;
        while (true)
        {
            int read;
            // A fresh linked source per read restarts the stall timer, so only a single read that
            // exceeds the limit aborts, not a long transfer.
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // Abbruch der Lesung, nicht des Streams.
                idle.CancelAfter(stall);
                // A cancellation while the caller's token is unset can only be the stall timer, so
                // it becomes a resumable interruption; a user cancel propagates unchanged.
                try { read = await input.ReadAsync(buf, idle.Token); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                { throw new DownloadInterruptedException(Strings.Get("FehlerDownloadStockt")); }
            }
            // Zero bytes means end of body; a short total is handled by the caller, not here.
            if (read == 0) break;
            total += read;
            // Mehr als angekündigt kommt von einem falschen Endpunkt.
            if (total > expectedSize)
                throw new System.IO.InvalidDataException(Strings.Get("FehlerUpdateGroesser"));
            // The size check runs before writing, so bytes beyond expectedSize never reach the
            // file.
            await file.WriteAsync(buf.AsMemory(0, read), cancel);
            // Erst nach dem Schreiben gemeldet.
            progress?.Report(total);
        }
        return total;
    }
}
