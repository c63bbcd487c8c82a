using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeVan.App.Services;

/// <summary>
/// The manifest comes back as raw bytes together with its signature, so both can be handled before
/// any parsing.
/// </summary>
public interface IUpdateSource
{
    /// <summary>Holt das signierte Manifest samt Signatur.</summary>
    Task<(byte[] Manifest, byte[] Signature)> FetchManifestAsync(CancellationToken cancel);

    /// <summary>Lädt ein Installationspaket in eine Datei.</summary>
    Task DownloadPackageAsync(UpdatePackage package, string targetFile,
        IProgress<long> progress, CancellationToken cancel);
}
