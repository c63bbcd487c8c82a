using System.Net.Http.Headers;

namespace VelmeVan.Sync.Nextcloud;

/// <summary>
/// One entry in a listing: what a browser needs to show one line.
/// </summary>
public sealed record DavItem(
    string Name, string RelativePath, bool IsFolder, string? ETag, long Size, DateTimeOffset? Modified);
