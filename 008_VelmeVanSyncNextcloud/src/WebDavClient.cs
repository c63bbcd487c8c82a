using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace VelmeVan.Sync.Nextcloud;

/// <summary>
/// The WebDAV traffic of the Nextcloud connector, and the only place that deals in HTTP at all:
/// every method has plain inputs (a relative path, bytes, a validator) and returns plain data.
/// </summary>
public sealed partial class WebDavClient
{
    private static readonly XNamespace Dav = "DAV:";
    private readonly HttpClient _http;
    private readonly NextcloudCredentials _credentials;
    private string? _userId;

    public WebDavClient(HttpClient http, NextcloudCredentials credentials)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
    }

    public NextcloudCredentials Credentials => _credentials;

    /// <summary>
    /// The trailing slash is trimmed so the fixed "/remote.php/..." suffixes never produce "//".
    /// </summary>
    private string ServerBase => _credentials.Server.AbsoluteUri.TrimEnd('/');

    /// <summary>
    /// The Nextcloud user id behind the stored loginName - Nextcloud names the principal
    /// percent-encoded (a space in a user name becomes %20), so the id is not necessarily
    /// what the login name says. Cached per client; falls back to the loginName if the
    /// answer names no principal.
    /// </summary>
    public async Task<string> GetUserIdAsync(CancellationToken cancellationToken)
    {
        // The id is cached per instance; a failed lookup throws before assigning, so the next call
        // asks the server again.
        if (_userId is not null)
            return _userId;
        string principalQuery = "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:current-user-principal/></d:prop></d:propfind>";
        XDocument doc = await PropfindAsync(new Uri(ServerBase + "/remote.php/dav/"), "0", principalQuery,
                cancellationToken).ConfigureAwait(false)
            ?? throw new SyncException("Nextcloud hat das Benutzerkonto nicht genannt.", null);
        string? href = doc.Descendants(Dav + "current-user-principal").Elements(Dav + "href")
            .FirstOrDefault()?.Value;
        // The last non-empty segment of the principal href is the encoded user id, e.g.
        // "/remote.php/dav/principals/users/jo%20ann/" gives "jo%20ann", then "jo ann".
        string? encoded = href?.TrimEnd('/').Split('/').LastOrDefault();
        // The id is decoded here and escaped again in UriForAsync, so it is never escaped twice.
        _userId = string.IsNullOrEmpty(encoded) ? _credentials.LoginName : Uri.UnescapeDataString(encoded);
        return _userId;
    }

    internal async Task<Uri> UriForAsync(string relativePath, bool folder, CancellationToken cancellationToken)
    {
        string user = await GetUserIdAsync(cancellationToken).ConfigureAwait(false);
        // Each segment is escaped separately so the slashes between them survive, and empty
        // entries drop doubled or edge slashes, e.g. "/a b//c/" becomes "a%20b/c".
        string tail = string.Join("/", relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));
        string uri = ServerBase + "/remote.php/dav/files/" + Uri.EscapeDataString(user) + "/" + tail;
        // The root folder already ends in "/" after the user segment, so it gets no second slash.
        if (folder && tail.Length > 0)
            uri += "/";
        return new Uri(uri);
    }

    private const string ItemProps = "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:getetag/><d:getcontentlength/><d:getlastmodified/><d:resourcetype/></d:prop></d:propfind>";

    /// <summary>The item itself, or null if it does not exist (plain 404).</summary>
    public async Task<DavItem?> GetItemAsync(string relativePath, CancellationToken cancellationToken)
    {
        Uri uri = await UriForAsync(relativePath, folder: false, cancellationToken).ConfigureAwait(false);
        XDocument? doc = await PropfindAsync(uri, "0", ItemProps, cancellationToken).ConfigureAwait(false);
        return doc is null
            ? null
            : ParseItems(doc, ParentOf(relativePath)).FirstOrDefault();
    }

    /// <summary>
    /// Every direct child of a folder. Unlike <see cref="GetItemAsync"/> a missing folder
    /// is not answered with null but with a plain error.
    /// </summary>
    public async Task<IReadOnlyList<DavItem>> ListAsync(string relativeFolder, CancellationToken cancellationToken)
    {
        Uri uri = await UriForAsync(relativeFolder, folder: true, cancellationToken).ConfigureAwait(false);
        XDocument? doc = await PropfindAsync(uri, "1", ItemProps, cancellationToken).ConfigureAwait(false)
            ?? throw new SyncException("Den Ordner „" + relativeFolder + "“ gibt es in Nextcloud nicht.", null);
        /* The folder's own entry is skipped, compared by its decoded path. */
        string self = uri.AbsolutePath.TrimEnd('/');
        // The folder path is trimmed so children get paths like "a/b/x" without leading or
        // trailing slashes.
        return ParseItems(doc, relativeFolder.Trim('/'), self).ToList();
    }

    /// <summary>The bytes and the ETag that goes with them; null if the file does not exist.</summary>
    public async Task<(byte[] Content, string? ETag)?> DownloadAsync(string relativePath, CancellationToken cancellationToken)
    {
        Uri uri = await UriForAsync(relativePath, folder: false, cancellationToken).ConfigureAwait(false);
        using var response = await SendAsync(
            new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        EnsureSuccess(response, "Herunterladen");
        byte[] content = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        return (content, ETagOf(response));
    }

    /// <param name="ifMatch">
    /// The ETag the write was based on, or <c>null</c> for "only if the file does not exist
    /// yet"; on a mismatch (412) → <see cref="SyncConflictException"/>.
    /// </param>
    /// <returns>The new ETag of the file (read back if the response carries none).</returns>
    public async Task<string?> UploadAsync(string relativePath, ReadOnlyMemory<byte> content,
        string? ifMatch, CancellationToken cancellationToken)
    {
        Uri uri = await UriForAsync(relativePath, folder: false, cancellationToken).ConfigureAwait(false);
        var request = new HttpRequestMessage(HttpMethod.Put, uri)
        {
            Content = new ReadOnlyMemoryContent(content),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // "If-None-Match: *" makes the server refuse the PUT with 412 when a file already exists,
        // so a first upload cannot overwrite a file another device created meanwhile.
        if (ifMatch is null)
            request.Headers.TryAddWithoutValidation("If-None-Match", "*");
        else
            request.Headers.TryAddWithoutValidation("If-Match", ifMatch);

        using HttpResponseMessage response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // 412 is checked before EnsureSuccess so a lost race surfaces as SyncConflictException,
        // which callers can tell apart from other sync errors.
        if (response.StatusCode == HttpStatusCode.PreconditionFailed)
            throw new SyncConflictException("Die Datei in Nextcloud wurde inzwischen von einem anderen Gerät geändert.");
        // A PUT into a missing parent folder answers 409, which is reported as a missing folder
        // rather than as a generic failure.
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new SyncException("Den Ordner für diese Datei gibt es in Nextcloud nicht mehr.", null);
        EnsureSuccess(response, "Hochladen");

        string? etag = ETagOf(response);
        // Some responses carry no ETag; the file is queried again so the caller still gets a
        // validator for the next write. This may be null if that lookup finds nothing.
        if (etag is null)
            etag = (await GetItemAsync(relativePath, cancellationToken).ConfigureAwait(false))?.ETag;
        return etag;
    }

    private static string? ETagOf(HttpResponseMessage response)
    {
        if (response.Headers.ETag is { } header)
            return header.ToString();
        // OC-ETag is tried before a raw ETag header that the typed parser rejected; either value
        // gets its quotes through Quote.
        if (response.Headers.TryGetValues("OC-ETag", out var v) || response.Headers.TryGetValues("ETag", out v))
            return Quote(v.FirstOrDefault());
        return null;
    }

    /// <summary>EntityTags are quoted strings; a bare value gets its quotes here.</summary>
    private static string? Quote(string? value)
        => string.IsNullOrEmpty(value)
            ? null
            : value.StartsWith('"') || value.StartsWith("W/", StringComparison.Ordinal)
                ? value
                : $"\"{value}\"";

    private async Task<XDocument?> PropfindAsync(Uri uri, string depth, string body,
        CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), uri)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/xml"),
        };
        request.Headers.TryAddWithoutValidation("Depth", depth);
        using HttpResponseMessage response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // 404 becomes null so callers decide for themselves whether a missing resource is an
        // error.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        EnsureSuccess(response, "Abfragen");
        string xml = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return XDocument.Parse(xml);
        }
        catch (XmlException ex)
        {
            /* An HTML error page with a non-error status code, a proxy's idea of a reply -
               reported as a plain sync error. */
            throw new SyncException("Die Antwort des Servers sieht nicht nach Nextcloud aus.", ex);
        }
    }

    /// <summary>
    /// Parses a multistatus answer into items. <paramref name="parentRelative"/> is the relative
    /// path of the folder the answer lists, so each item can say where it lives;
    /// <paramref name="skipHref"/> drops the folder's own entry (the path part of that href,
    /// percent-encoded and without trailing slash).
    /// </summary>
    internal static IEnumerable<DavItem> ParseItems(XDocument doc, string parentRelative, string? skipHref = null)
    {
        foreach (XElement response in doc.Descendants(Dav + "response"))
        {
            string href = response.Element(Dav + "href")?.Value ?? string.Empty;
            /* hrefs may be absolute URIs (proxied instances) - keep only the path part, with
               its percent-encoding intact. */
            string hrefPath = href.Contains("://", StringComparison.Ordinal)
                ? new Uri(href).AbsolutePath
                : href;
            // Both sides are decoded before comparing, because the server may escape characters
            // differently (or in lowercase hex) than the requested URI did.
            if (skipHref is not null && string.Equals(Uri.UnescapeDataString(hrefPath.TrimEnd('/')),
                    Uri.UnescapeDataString(skipHref), StringComparison.Ordinal))
                continue;

            // The name is decoded only after the href is split, so an encoded slash inside a name
            // stays part of that name, e.g. "a%2Fb" gives the name "a/b".
            string name = Uri.UnescapeDataString(hrefPath.TrimEnd('/').Split('/').Last());
            /* Every propstat has its own status - properties that could not be answered
               come on a 404 propstat; only 200 counts. */
            XElement? prop = response.Elements(Dav + "propstat")
                .Where(ps => (ps.Element(Dav + "status")?.Value ?? string.Empty).Contains(" 200 ", StringComparison.Ordinal))
                .Select(ps => ps.Element(Dav + "prop"))
                .FirstOrDefault(p => p is not null);
            // An entry with no successful propstat gives no usable properties and is left out
            // instead of producing an empty item.
            if (prop is null)
                continue;

            bool isFolder = prop.Element(Dav + "resourcetype")?.Element(Dav + "collection") is not null;
            string? etag = prop.Element(Dav + "getetag")?.Value;
            // A bare server ETag gets its quotes here so it matches the form ETagOf returns, and
            // an If-Match built from a listed item compares equal to one read from a download.
            string? quotedEtag = Quote(etag);
            yield return new DavItem(
                Name: name,
                RelativePath: parentRelative.Length == 0 ? name : parentRelative + "/" + name,
                IsFolder: isFolder,
                ETag: quotedEtag,
                Size: long.TryParse(prop.Element(Dav + "getcontentlength")?.Value,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out long len) ? len : 0,
                Modified: DateTimeOffset.TryParse(prop.Element(Dav + "getlastmodified")?.Value,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var modified)
                    ? modified
                    : null);
        }
    }

    private static string ParentOf(string relativePath)
    {
        string clean = relativePath.Trim('/');
        int slash = clean.LastIndexOf('/');
        // A path with no slash lives in the root folder, which is represented as an empty string.
        return slash < 0 ? string.Empty : clean[..slash];
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Credentials are encoded on every send, so each request carries Basic auth and no session
        // state is relied on.
        string credentials = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(_credentials.LoginName + ":" + _credentials.AppPassword));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
        /* Every WebDAV request gets this header. */
        request.Headers.TryAddWithoutValidation("OCS-APIRequest", "true");
        return SendOrOfflineAsync(_http, request, cancellationToken);
    }

    private void EnsureSuccess(HttpResponseMessage response, string what)
    {
        if (response.IsSuccessStatusCode)
            return;
        SyncException ex;
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                ex = new NextcloudAuthException("Nextcloud (" + _credentials.Server.Host + ") hat den Zugang abgelehnt. Vermutlich wurde das App-Passwort widerrufen - bitte neu verbinden.");
                break;
            case HttpStatusCode.Forbidden:
                ex = new SyncException("Für diese Datei in Nextcloud fehlt die Berechtigung.", null);
                break;
            // 423 Locked is mapped to a message asking the user to try again later.
            case HttpStatusCode.Locked: // Nextcloud's answer when something else has the file
                ex = new SyncException("Die Datei ist in Nextcloud gerade gesperrt (wird sie woanders bearbeitet?). Später noch einmal versuchen.", null);
                break;
            case HttpStatusCode.InsufficientStorage:
                ex = new SyncException("In Nextcloud ist kein Speicherplatz mehr frei.", null);
                break;
            default:
                ex = new SyncException(
                    $"Nextcloud: {what} fehlgeschlagen ({(int)response.StatusCode} {response.ReasonPhrase}).", null);
                break;
        }
        throw ex;
    }
}
