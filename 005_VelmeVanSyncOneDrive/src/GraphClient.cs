using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelmeVan.Sync.OneDrive;

/// <summary>
/// Der kleine Teil von Microsoft Graph, den die Synchronisation braucht.
/// Geschrieben direkt über HTTP, ohne die Microsoft-Bibliothek.</summary>
/// <remarks>
/// Gebraucht werden im Wesentlichen: das Konto lesen (<see cref="GetMeAsync"/>),
/// eine Freigabe auflösen (<see cref="ResolveShareAsync"/>),
/// die Metadaten einer Datei mit ihrem Versionsschild lesen (<see cref="GetItemAsync"/>)
/// und die veränderte Datei schreiben (<see cref="UploadAsync"/>) —
/// bedingt, mit dem Schild in „If-Match“.</remarks>
public sealed class GraphClient
{
    private readonly HttpClient _http;
    private readonly MicrosoftAccount _account;
    private readonly string _graphUrl;

    /// <param name="graphUrl">Adresse von Microsoft Graph; leer = <c>https://graph.microsoft.com/v1.0</c>.</param>
    public GraphClient(HttpClient http, MicrosoftAccount account, string? graphUrl = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _graphUrl = string.IsNullOrWhiteSpace(graphUrl) ? "https://graph.microsoft.com/v1.0" : graphUrl.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Wer bin ich?
    ///
    /// Dient nur dazu, jemandem zu zeigen, ob er am richtigen Konto hängt.</summary>
    public async Task<GraphUser?> GetMeAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/me", cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Jede Ablehnung gilt hier als „nicht da“, nicht als Störung.
        return response.IsSuccessStatusCode
            ? await ReadAsync(response, GraphJsonContext.Default.GraphUser, cancellationToken)
                .ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// Das OneDrive des Kontos.</summary>
    public async Task<Drive?> GetMyDriveAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/me/drive", cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, "Das OneDrive konnte nicht gelesen werden", cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync(response, GraphJsonContext.Default.Drive, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Die Teams, in denen der Nutzer Mitglied ist.
    ///
    /// Wird die Anmeldung verlangt oder lehnt Graph ab, ist das Ergebnis leer.
    /// Archivierte Teams und solche ohne Kennung werden ausgelassen.</summary>
    public async Task<IReadOnlyList<Team>> ListJoinedTeamsAsync(CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        try
        {
            // SignInRequiredException can come from fetching the token in SendAsync. Catching it
            // makes a missing sign-in read as "no teams".
            response = await SendAsync(HttpMethod.Get, "/me/joinedTeams", cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SignInRequiredException)
        {
            return [];
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                return [];

            var teams = await ReadAsync(response, GraphJsonContext.Default.TeamCollection, cancellationToken)
                .ConfigureAwait(false);
            if (teams?.Value is null)
                return [];

            // A team whose IsArchived field is missing counts as not archived and is kept.
            return [.. teams.Value.Where(team => !string.IsNullOrEmpty(team.Id) && !team.IsArchived.GetValueOrDefault())];
        }
    }

    /// <summary>
    /// Die Bibliothek eines Teams.
    ///
    /// Gibt <c>null</c>, wenn die Gruppe keine Bibliothek hat.</summary>
    public async Task<Drive?> GetGroupDriveAsync(string groupId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(
            HttpMethod.Get,
            "/groups/" + Uri.EscapeDataString(groupId) + "/drive",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // A 404 means the group has no library and is checked before EnsureSuccessAsync. Any other
        // failure still throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        await EnsureSuccessAsync(response, "Die Bibliothek des Teams konnte nicht geöffnet werden", cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync(response, GraphJsonContext.Default.Drive, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Liest einen Ordner, seitenweise; ohne <paramref name="itemId"/> das Stammverzeichnis.
    /// </summary>
    public async Task<IReadOnlyList<DriveItem>> ListChildrenAsync(
        string driveId, string? itemId, CancellationToken cancellationToken = default)
    {
        var itemsPath = itemId is null
            ? "/drives/" + Uri.EscapeDataString(driveId) + "/root/children"
            : $"/drives/{Uri.EscapeDataString(driveId)}/items/{Uri.EscapeDataString(itemId)}/children";

        var all = new List<DriveItem>();
        // Every page after the first is fetched by its absolute next link, which already carries
        // the query. So only this first address is built here, and the loop sends with absolute
        // set to true.
        string? next = _graphUrl + itemsPath
            + "?$top=200&$select=id,name,size,eTag,cTag,file,folder,parentReference,lastModifiedDateTime,webUrl";

        // The loop ends only when Graph stops sending a next link. A page that parses to null also
        // ends it, because its NextLink reads as null. An empty folder yields an empty list, not
        // null.
        while (next is not null)
        {
            using var response = await SendAsync(HttpMethod.Get, next, absolute: true,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            await EnsureSuccessAsync(response, "Der Ordner konnte nicht gelesen werden", cancellationToken)
                .ConfigureAwait(false);

            var page = await ReadAsync(response, GraphJsonContext.Default.DriveItemCollection, cancellationToken)
                .ConfigureAwait(false);

            if (page?.Value is not null)
                all.AddRange(page.Value);
            // If a page is not readable JSON, ReadAsync throws before this point. A half-read
            // folder is therefore never returned as if it were complete.
            next = page?.NextLink;
        }
        return all;
    }

    /// <summary>
    /// Löst eine Freigabe auf. Gibt <c>null</c> bei 404.
    /// </summary>
    public async Task<DriveItem?> ResolveShareAsync(string sharingUrl, CancellationToken cancellationToken = default)
    {
        var encoded = EncodeSharingUrl(sharingUrl);
        var path = "/shares/" + encoded + "/driveItem?$select=id,name,size,eTag,cTag,file,folder,parentReference,webUrl";

        using var response = await SendAsync(HttpMethod.Get, path,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        await EnsureSuccessAsync(response, "Die Adresse konnte nicht aufgelöst werden", cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync(response, GraphJsonContext.Default.DriveItem, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Kodierung einer Freigabe-Adresse zum Schlüssel: 'u!' plus Base64url ohne Padding.
    /// </summary>
    public static string EncodeSharingUrl(string sharingUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sharingUrl);

        // The address is trimmed before encoding, so leading or trailing blanks do not change the
        // key. For example, a URL whose Base64 ends in "==" loses both characters, and every '/'
        // and '+' becomes '_' and '-'.
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sharingUrl.Trim()));
        var unpadded = base64.TrimEnd('=').Replace('/', '_').Replace('+', '-');
        return "u!" + unpadded;
    }

    /// <summary>
    /// Holt die Metadaten (mit eTag) einer Datei. Gibt <c>null</c> bei 404.
    /// </summary>
    public async Task<DriveItem?> GetItemAsync(OneDriveTarget target, CancellationToken cancellationToken = default)
    {
        var path = target.ItemPath
                 + "?$select=id,name,size,eTag,cTag,lastModifiedDateTime,file,parentReference";

        using var response = await SendAsync(HttpMethod.Get, path,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        await EnsureSuccessAsync(response, "Die Datei konnte nicht gelesen werden", cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync(response, GraphJsonContext.Default.DriveItem, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lädt den Inhalt der Datei und ihr Schild.
    /// <c>null</c>, wenn es die Datei nicht gibt.</summary>
    public async Task<(byte[] Content, string? ETag)?> DownloadAsync(
        OneDriveTarget target, CancellationToken cancellationToken = default)
    {
        var path = target.ItemPath + "/content";
        using var response = await SendAsync(HttpMethod.Get, path,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        await EnsureSuccessAsync(response, "Die Datei konnte nicht geladen werden", cancellationToken)
            .ConfigureAwait(false);

        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        return (content, Normalise(response.Headers.ETag?.ToString()));
    }

    /// <summary>
    /// Überträgt einen neuen Inhalt der Datei.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Mit gesetztem <paramref name="ifMatch"/> nur unter diesem Schild; weicht es ab,
    /// antwortet Graph mit 409 oder 412, und es wird ein Konflikt gemeldet.</para>
    ///
    /// <para>Ohne <paramref name="ifMatch"/> wird nur neu angelegt: eine vorhandene Datei
    /// wird nicht überschrieben.</para>
    /// </remarks>
    /// <returns>Der Gegenstand nach der Übertragung. Fehlt sein Schild in der Antwort,
    /// wird es aus dem Kopf der Antwort ergänzt.</returns>
    public async Task<DriveItem?> UploadAsync(
        OneDriveTarget target, ReadOnlyMemory<byte> content, string? ifMatch, CancellationToken cancellationToken = default)
    {
        // 262144000 bytes is 250 × 1048576, the 250 MB in the message. The MB figure shown uses
        // integer division, so 262144001 bytes reports 250 MB.
        if (content.Length > 262144000L)
            throw new SyncException(
                $"Die Datenbank ist mit {content.Length / 1048576} MB zu groß für einen " +
                "einfachen Upload (Grenze 250 MB).", inner: null);

        var path = target.ItemPath + "/content";

        // Ohne Schild nur, wenn es die Datei nicht schon gibt.
        if (ifMatch is null)
            path += "?%40microsoft.graph.conflictBehavior=fail";

        // The content is copied into an array here because ByteArrayContent cannot take
        // ReadOnlyMemory. The request disposes this body when it is disposed in SendAsync.
        var body = new ByteArrayContent(content.ToArray());
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var response = await SendAsync(HttpMethod.Put, path, content: body, ifMatch: ifMatch,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Both codes are checked before EnsureSuccessAsync, so a version mismatch raises
        // SyncConflictException rather than a generic SyncException. A rejected create under
        // conflictBehavior=fail lands here too.
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed)
            throw new SyncConflictException(
                "Die Datei wurde zwischenzeitlich von jemand anderem geändert.");

        await EnsureSuccessAsync(response, "Die Datei konnte nicht geschrieben werden", cancellationToken)
            .ConfigureAwait(false);

        var item = await ReadAsync(response, GraphJsonContext.Default.DriveItem, cancellationToken)
            .ConfigureAwait(false);

        // The tag from the response header is used only when the body lacks one, so the body's tag
        // wins when both are present.
        if (item is not null && string.IsNullOrEmpty(item.ETag))
            item.ETag = Normalise(response.Headers.ETag?.ToString());

        return item;
    }

    /// <summary>
    /// Besteht die bedingte Übertragung diese Probe?
    ///
    /// Lädt die Datei und überträgt sie mit <b>veraltetem</b> Schild zurück.
    /// <c>true</c>, wenn Graph das als Konflikt ablehnt; <c>false</c>, wenn die Übertragung durchgeht.
    /// Die Datei muss bereits vorhanden sein.</summary>
    public async Task<bool> VerifyConditionalUploadAsync(OneDriveTarget target, CancellationToken cancellationToken = default)
    {
        // A missing file stops the probe with an exception instead of returning false. Otherwise
        // an upload under a made-up tag would be tried against nothing.
        var downloaded = await DownloadAsync(target, cancellationToken).ConfigureAwait(false)
            ?? throw new SyncException("Für die Probe muss die Datei bereits vorhanden sein.", inner: null);

        try
        {
            // Der eigene Inhalt wird zurückgeschrieben, damit ein Durchgehen nichts verändert.
            await UploadAsync(target, downloaded.Content, ifMatch: "\"veraltet-absichtlich-falsch\"",
                cancellationToken).ConfigureAwait(false);
            // Reaching this line means the PUT went through despite a wrong tag. The stored file
            // is unchanged only because the same bytes were written back.
            return false;
        }
        catch (SyncConflictException)
        {
            // Other failures, such as being offline or signed out, are not caught and propagate.
            // Only a conflict counts as a passed check.
            return true;
        }
    }

    /// <summary>
    /// An empty or blank header value becomes null, so callers test for one missing state only.
    /// </summary>
    private static string? Normalise(string? etag) =>
        string.IsNullOrWhiteSpace(etag) ? null : etag.Trim();

    /// <summary>
    /// Sendet eine Anfrage an Microsoft Graph mit dem Bearer-Token.
    /// </summary>
    /// <remarks>
    /// <paramref name="path"/> ist relativ zur Graph-Adresse, außer bei <paramref name="absolute"/>.
    /// </remarks>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, HttpContent? content = null, string? ifMatch = null,
        bool absolute = false, CancellationToken cancellationToken = default)
    {
        // A fresh token is requested for every request, including each page of a folder listing.
        var token = await _account.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);

        // SendAsync disposes the request, and with it any content passed in. Callers must not
        // reuse a body after sending it.
        using var request = new HttpRequestMessage(method, absolute ? path : _graphUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        if (content is not null)
            request.Content = content;

        // Das Schild wird unverändert übernommen, ohne Prüfung des Formats.
        if (ifMatch is not null)
            request.Headers.TryAddWithoutValidation("If-Match", ifMatch);

        try
        {
            // ResponseContentRead buffers the whole body before returning. This lets ReadAsync and
            // EnsureSuccessAsync read the content after the call.
            return await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new SyncOfflineException("Microsoft Graph ist nicht erreichbar.", e);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SyncOfflineException("Microsoft Graph hat nicht geantwortet.", e);
        }
    }

    private static async Task<T?> ReadAsync<T>(
        HttpResponseMessage response, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An empty body, such as one from a 204 response, gives the default value instead of a
        // parse error. For class types like DriveItem, this default is null.
        if (string.IsNullOrWhiteSpace(text))
            return default;

        try
        {
            return JsonSerializer.Deserialize(text, typeInfo);
        }
        catch (JsonException e)
        {
            throw new SyncException("Die Antwort von Microsoft Graph war nicht lesbar.", e);
        }
    }

    // Meldet einen Fehler mit der Mitteilung von Graph, sonst mit Statuscode und Grund.
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response, string what, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // 401: Die Anmeldung ist nicht mehr gültig.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new SignInRequiredException("Microsoft hat den Zugriff abgelehnt. Bitte erneut anmelden.", null);

        var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        string? graphMessage = null;
        try
        {
            graphMessage = JsonSerializer.Deserialize(detail,
                GraphJsonContext.Default.GraphErrorEnvelope)?.Error?.Message;
        }
        catch (JsonException)
        {
            // Unlesbar: dann Statuscode und Grund.
        }

        // The inner exception is left null on purpose. Callers see only the combined text, such as
        // "Die Datei konnte nicht geschrieben werden: 500 Internal Server Error" when Graph's
        // message is missing.
        throw new SyncException(
            what + ": " + (graphMessage ?? $"{(int)response.StatusCode} {response.ReasonPhrase}"),
            inner: null);
    }
}

/// <summary>
/// Ein OneDrive/SharePoint-Element, wie Microsoft Graph es liefert —
/// nur mit den Feldern, die gebraucht werden.</summary>
public sealed class DriveItem
{
    [JsonPropertyName("id")] public string? Id { get; set; }

    [JsonPropertyName("name")] public string? Name { get; set; }

    [JsonPropertyName("size")] public long Size { get; set; }

    /// <summary>
    /// Versionsschild der Datei, das für <c>If-Match</c> verwendet wird.
    /// </summary>
    [JsonPropertyName("eTag")] public string? ETag { get; set; }

    /// <summary>
    /// Schild des Inhalts der Datei.</summary>
    [JsonPropertyName("cTag")] public string? CTag { get; set; }

    /// <summary>
    /// Zeitpunkt der letzten Änderung.</summary>
    [JsonPropertyName("lastModifiedDateTime")] public DateTimeOffset? LastModifiedDateTime { get; set; }

    /// <summary>
    /// Adresse der Datei im Browser.</summary>
    [JsonPropertyName("webUrl")] public string? WebUrl { get; set; }

    [JsonPropertyName("file")] public FileFacet? File { get; set; }

    [JsonPropertyName("folder")] public FolderFacet? Folder { get; set; }

    /// <summary>
    /// Wo das Element liegt.</summary>
    [JsonPropertyName("parentReference")] public ItemReference? ParentReference { get; set; }

    /// <summary>
    /// An item with neither a file facet nor a folder facet counts as not a folder.
    /// </summary>
    [JsonIgnore] public bool IsFolder => Folder is not null;
}

public sealed class FileFacet
{
    [JsonPropertyName("mimeType")] public string? MimeType { get; set; }
}

public sealed class FolderFacet
{
    [JsonPropertyName("childCount")] public int ChildCount { get; set; }
}

public sealed class DriveItemCollection
{
    [JsonPropertyName("value")] public List<DriveItem>? Value { get; set; }

    [JsonPropertyName("@odata.nextLink")] public string? NextLink { get; set; }
}

/// <summary>Der Anteil von <c>/me/joinedTeams</c>, den wir lesen.</summary>
public sealed class TeamCollection
{
    [JsonPropertyName("value")] public List<Team>? Value { get; set; }
}
