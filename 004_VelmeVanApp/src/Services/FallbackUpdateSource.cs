using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeVan.App.Services;

/// <summary>Zwei Wege in Reihenfolge: der erste, der
/// zustande kommt, gilt. Nur Verbindungsfehler rücken vor — eine Absage
/// (falsche Signatur, abgelaufener Zugriffstoken) reicht nicht an den
/// zweiten weiter.</summary>
public sealed class FallbackUpdateSource : IUpdateSource
{
    private IUpdateSource _primary;
    /// <summary>
    /// Chooses the download route by package URL, independent of which source supplied the
    /// manifest.
    /// </summary>
    private Func<string, bool> _primaryServes;
    private IUpdateSource _fallback;

    public FallbackUpdateSource(
        IUpdateSource primary, Func<string, bool> primaryServes, IUpdateSource fallback)
    {
        _primary = primary;
        _primaryServes = primaryServes;
        _fallback = fallback;
    }

    public async Task<(byte[] Manifest, byte[] Signature)> FetchManifestAsync(CancellationToken cancel)
    {
        // Rejections such as a bad token stay with the primary and are not retried on the
        // fallback.
        try { return await _primary.FetchManifestAsync(cancel); }
        catch (Exception ex) when (IsUnreachable(ex, cancel))
            { return await _fallback.FetchManifestAsync(cancel); }
    }

    /// <summary>Das Paket lädt der Weg, dessen Adresse es trägt.</summary>
    public Task DownloadPackageAsync(
        UpdatePackage package, string targetFile, IProgress<long>? progress, CancellationToken cancel)
    {
        // Packages not under the own host's base address go to GitHub, even when the manifest came
        // from the own host.
        return (_primaryServes(package.Url) ? _primary : _fallback)
            .DownloadPackageAsync(package, targetFile, progress, cancel);
    }

    private static bool IsUnreachable(Exception ex, CancellationToken cancel)
    {
        // Abbruch durch den Nutzer ist kein Ausfall des Hauptwegs,
        // nur der interne Zeitabbruch benutzt denselben Typ.
        return ex is HttpRequestException or IOException
            || (ex is TaskCanceledException && !cancel.IsCancellationRequested);
    }
}
