using System.Text.Json;
using System.Text.Json.Serialization;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>
/// Der Inhalt von <c>latest.json</c>: Produkt, Version, Hinweise je Sprache und die Pakete je Plattform
/// (RID) und Art (<c>tar.gz</c>, <c>msi</c>). Gelesen wird erst, wenn die Signatur über genau diese
/// Bytes bestätigt ist (UpdateFeed.FetchVerifiedManifestAsync).
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("product")]
    public string Product { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>Release notes by language code ("de", "en").</summary>
    [JsonPropertyName("notes")]
    public Dictionary<string, string> Notes { get; set; } = new();

    [JsonPropertyName("packages")]
    public List<UpdatePackage> Packages { get; set; } = new();

    [JsonIgnore]
    public UpdateVersion ParsedVersion { get; private set; }

    /// <summary>
    /// The manifest when it is VelmeVan's, with a readable version and a usable package for
    /// <paramref name="rid"/>; otherwise <c>null</c> and the reason in <paramref name="problem"/>.
    /// </summary>
    public static UpdateManifest? Parse(byte[] raw, string rid, out string problem)
    {
        UpdateManifest? manifest;
        try { manifest = JsonSerializer.Deserialize(raw, UpdateManifestJsonContext.Default.UpdateManifest); }
        catch (JsonException) { manifest = null; }

        // Was nicht VelmeVans Manifest mit lesbarer Version ist, wird als Ganzes abgelehnt.
        if (manifest is null || manifest.Product != "VelmeVan"
            || !UpdateVersion.TryParse(manifest.Version, out var version))
        {
            problem = Strings.Get("FehlerManifestFremd");
            return null;
        }

        manifest.ParsedVersion = version;
        UpdatePackage? package = manifest.Find(rid);
        if (package is null)
        {
            problem = Strings.Format("FehlerKeinPaketFurRid", rid);
            return null;
        }

        return package.IsValid(out problem) ? manifest : null;
    }

    /// <summary>The archive (tar.gz) for <paramref name="rid"/>.</summary>
    public UpdatePackage? Find(string rid) => FindDownload(rid, "tar.gz");

    /// <summary>The first package for <paramref name="rid"/> of the given kind; names compare exactly.</summary>
    public UpdatePackage? FindDownload(string rid, string kind) =>
        Packages.FirstOrDefault(p => p is not null && p.Rid == rid && p.Kind == kind);

    /// <summary>The notes in <paramref name="language"/>, else the English ones, else <c>null</c>.</summary>
    public string? NotesFor(string language) =>
        Notes.TryGetValue(language, out var notes) || Notes.TryGetValue("en", out notes) ? notes : null;
}

/// <summary>Ein ladbares Paket: Adresse, Größe in Bytes und SHA-256 (hex), alles aus dem signierten Manifest.</summary>
public sealed class UpdatePackage
{
    [JsonPropertyName("rid")]
    public string Rid { get; set; } = string.Empty;

    /// <summary>"tar.gz" (the .app bundle) or "msi".</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "tar.gz";

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>The exact size; the download stops at it and must reach it.</summary>
    [JsonPropertyName("size")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>Whether the package can be loaded and checked; if not, why, as a user message.</summary>
    public bool IsValid(out string reason)
    {
        reason = !Uri.TryCreate(Url, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http")
            ? Strings.Format("FehlerKeinPaketFurRid", Rid)
            : SizeBytes <= 0
                ? Strings.Get("FehlerGroessenangabeFehlt")
                : Sha256.Length != 64 || !Sha256.All(char.IsAsciiHexDigit)
                    ? Strings.Get("FehlerPruefsummeUngultig")
                    : string.Empty;
        return reason.Length == 0;
    }
}
