// Stand-in for Microsoft's servers as VelmeVan.Sync.OneDrive uses them: the sign-in
// (login.microsoftonline.com, OAuth 2.0 authorization code with PKCE and refresh) and the part of
// Microsoft Graph (graph.microsoft.com/v1.0) that GraphClient calls: /me, /me/drive, /me/joinedTeams,
// /groups/{id}/drive, folder listings with @odata.nextLink, /shares/u!…/driveItem, item metadata,
// download and conditional upload. Local HTTP on 127.0.0.1; files are kept in memory.
// Point the program at it with the settings MicrosoftLoginUrl = LoginUrl and MicrosoftGraphUrl = GraphUrl.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelmeVan.Stubs.SyncServers;

public sealed class OneDriveServer : IDisposable
{
    private sealed class Node
    {
        public required string Id, DriveId, Name;
        public string? ParentId;
        public bool IsFolder;
        public byte[] Content = [];
        public readonly Guid Tag = Guid.NewGuid();
        public int Version = 1;
        public DateTimeOffset Modified = DateTimeOffset.UtcNow;
        public string ETag => $"\"{{{Tag.ToString().ToUpperInvariant()}}},{Version}\"";
    }

    private sealed record Grant(string Tenant, string ClientId, string RedirectUri, string Challenge, string[] Scopes);
    private sealed record Group(string DisplayName, bool Archived, string DriveId);

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Node> _nodes = new();
    private readonly Dictionary<string, (string Name, string RootId)> _drives = new();
    private readonly Dictionary<string, Group> _groups = new();
    private readonly Dictionary<string, Grant> _codes = new();
    private readonly Dictionary<string, Grant> _refreshTokens = new();
    private readonly Dictionary<string, DateTimeOffset> _accessTokens = new();

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    /// <summary>Value for the setting MicrosoftLoginUrl.</summary>
    public string LoginUrl => BaseUrl;
    /// <summary>Value for the setting MicrosoftGraphUrl.</summary>
    public string GraphUrl => BaseUrl + "/v1.0";
    public string MyDriveId { get; }
    /// <summary>Most items per listing page (Graph may send fewer than $top asks for).</summary>
    public int PageSize { get; set; } = 200;

    public OneDriveServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        MyDriveId = AddDrive("OneDrive");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public static OneDriveServer StartFromCommandLine(int port)
    {
        var server = new OneDriveServer(port);
        server.AddTeam("Familie");
        Console.WriteLine($"OneDrive stand-in on {server.BaseUrl}");
        Console.WriteLine($"  settings.json: \"MicrosoftLoginUrl\": \"{server.LoginUrl}\", \"MicrosoftGraphUrl\": \"{server.GraphUrl}\"");
        return server;
    }

    /// <summary>A team (group) with its own document library; returns the group id.</summary>
    public string AddTeam(string displayName, bool archived = false)
    {
        var groupId = Guid.NewGuid().ToString();
        lock (_gate) _groups[groupId] = new Group(displayName, archived, AddDrive("Dokumente"));
        return groupId;
    }

    /// <summary>A folder; <paramref name="parentId"/> null = the drive's root. Returns the folder id.</summary>
    public string AddFolder(string driveId, string? parentId, string name)
    {
        lock (_gate)
        {
            var folder = NewNode(driveId, parentId ?? _drives[driveId].RootId, name, isFolder: true);
            return folder.Id;
        }
    }

    public void Dispose() => _listener.Close();

    private string AddDrive(string name)
    {
        var driveId = "b!" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        lock (_gate)
        {
            var root = new Node { Id = driveId + "!root", DriveId = driveId, Name = "root", IsFolder = true };
            _nodes[root.Id] = root;
            _drives[driveId] = (name, root.Id);
        }
        return driveId;
    }

    private Node NewNode(string driveId, string parentId, string name, bool isFolder)
    {
        var node = new Node
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) + "!" + (_nodes.Count + 1),
            DriveId = driveId, ParentId = parentId, Name = name, IsFolder = isFolder,
        };
        _nodes[node.Id] = node;
        return node;
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(context); }
                catch (Exception ex) { Reply(context, 500, Error("generalException", ex.Message)); }
            });
        }
    }

    private sealed record Answer(int Status, object? Json = null, byte[]? Bytes = null, string? ETag = null, string? Location = null);

    private static Answer Error(string code, string message) => new(0, new { error = new { code, message } });
    private static Answer Fail(int status, string code, string message) => Error(code, message) with { Status = status };

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var raw = request.RawUrl ?? "/";
        var cut = raw.IndexOf('?');
        var path = cut < 0 ? raw : raw[..cut];
        var query = ParseForm(cut < 0 ? "" : raw[(cut + 1)..]);
        byte[] body;
        using (var buffer = new MemoryStream())
        {
            await request.InputStream.CopyToAsync(buffer);
            body = buffer.ToArray();
        }

        Answer answer;
        lock (_gate)
        {
            var login = Regex.Match(path, "^/([^/]+)/oauth2/v2\\.0/(authorize|token)$");
            if (login.Success && login.Groups[2].Value == "authorize" && request.HttpMethod == "GET")
                answer = Authorize(Uri.UnescapeDataString(login.Groups[1].Value), query);
            else if (login.Success && login.Groups[2].Value == "token" && request.HttpMethod == "POST")
                answer = Token(Uri.UnescapeDataString(login.Groups[1].Value), ParseForm(Encoding.UTF8.GetString(body)));
            else if (path.StartsWith("/v1.0/", StringComparison.Ordinal))
                answer = Authorised(request.Headers["Authorization"])
                    ? Graph(request.HttpMethod, path["/v1.0".Length..], query, request.Headers["If-Match"], body)
                    : Fail(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
            else
                answer = Fail(404, "notFound", "No such address.");
        }
        Reply(context, answer.Status, answer);
    }

    private static void Reply(HttpListenerContext context, int status, Answer answer)
    {
        var response = context.Response;
        response.StatusCode = status;
        if (answer.Location is not null) response.AddHeader("Location", answer.Location);
        if (answer.ETag is not null) response.AddHeader("ETag", answer.ETag);
        var bytes = answer.Bytes ?? (answer.Json is null ? [] : JsonSerializer.SerializeToUtf8Bytes(answer.Json));
        response.ContentType = answer.Bytes is not null ? "application/octet-stream" : "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    private static Dictionary<string, string> ParseForm(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            var name = Uri.UnescapeDataString((eq < 0 ? part : part[..eq]).Replace('+', ' '));
            result.TryAdd(name, eq < 0 ? "" : Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' ')));
        }
        return result;
    }

    // ----- sign-in -----

    private Answer Authorize(string tenant, Dictionary<string, string> q)
    {
        // Stub difference: only loopback http redirect addresses are accepted here. The Microsoft
        // sign-in also accepts any https redirect URI registered for the app.
        if (!q.TryGetValue("redirect_uri", out var redirect)
            || !Uri.TryCreate(redirect, UriKind.Absolute, out var redirectUri)
            || redirectUri.Scheme != "http" || !redirectUri.IsLoopback)
            return Fail(400, "invalid_request", "redirect_uri must be a loopback http address.");

        string Back(string parameters)
        {
            q.TryGetValue("state", out var state);
            var sep = redirect.Contains('?') ? '&' : '?';
            return redirect + sep + parameters + (state is null ? "" : "&state=" + Uri.EscapeDataString(state));
        }

        string? problem =
            string.IsNullOrEmpty(q.GetValueOrDefault("client_id")) ? "client_id is missing."
            : q.GetValueOrDefault("response_type") != "code" ? "response_type must be code."
            : q.GetValueOrDefault("code_challenge_method") != "S256" || string.IsNullOrEmpty(q.GetValueOrDefault("code_challenge"))
                ? "PKCE with S256 is required."
            : null;
        if (problem is not null)
            return new Answer(302, Location: Back("error=invalid_request&error_description=" + Uri.EscapeDataString(problem)));

        // Stub difference: codes here stay valid until they are redeemed. Microsoft's
        // authorization codes expire within minutes.
        var code = NewSecret();
        _codes[code] = new Grant(tenant, q["client_id"], redirect, q["code_challenge"],
            q.GetValueOrDefault("scope", "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return new Answer(302, Location: Back("code=" + Uri.EscapeDataString(code)));
    }

    private Answer Token(string tenant, Dictionary<string, string> form)
    {
        static Answer Refuse(string error, string description) =>
            new(400, new Dictionary<string, string> { ["error"] = error, ["error_description"] = description });

        Grant? grant;
        switch (form.GetValueOrDefault("grant_type"))
        {
            case "authorization_code":
                if (!_codes.Remove(form.GetValueOrDefault("code", ""), out grant)
                    || grant.Tenant != tenant || grant.ClientId != form.GetValueOrDefault("client_id")
                    || grant.RedirectUri != form.GetValueOrDefault("redirect_uri"))
                    return Refuse("invalid_grant", "AADSTS70008: The authorization code is invalid or has expired.");
                var verifier = form.GetValueOrDefault("code_verifier", "");
                var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (challenge != grant.Challenge)
                    return Refuse("invalid_grant", "AADSTS501481: The code_verifier does not match the code_challenge.");
                break;
            case "refresh_token":
                if (!_refreshTokens.Remove(form.GetValueOrDefault("refresh_token", ""), out grant)
                    || grant.Tenant != tenant || grant.ClientId != form.GetValueOrDefault("client_id"))
                    return Refuse("invalid_grant", "AADSTS70000: The refresh token is invalid or has expired.");
                var asked = form.GetValueOrDefault("scope", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (asked.Except(grant.Scopes).FirstOrDefault() is { } extra)
                {
                    _refreshTokens[form["refresh_token"]] = grant;
                    return Refuse("invalid_grant", $"AADSTS65001: The user has not consented to {extra}.");
                }
                break;
            default:
                return Refuse("unsupported_grant_type", "AADSTS70003: The grant type is not supported.");
        }

        var access = NewSecret();
        var refresh = NewSecret();
        _accessTokens[access] = DateTimeOffset.UtcNow.AddHours(1);
        _refreshTokens[refresh] = grant;
        return new Answer(200, new Dictionary<string, object>
        {
            ["token_type"] = "Bearer", ["scope"] = string.Join(' ', grant.Scopes),
            ["expires_in"] = 3600, ["access_token"] = access, ["refresh_token"] = refresh,
        });
    }

    private bool Authorised(string? header) =>
        header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal)
        && _accessTokens.TryGetValue(header[7..], out var expires) && expires > DateTimeOffset.UtcNow;

    private static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // ----- Graph -----

    private Answer Graph(string method, string path, Dictionary<string, string> q, string? ifMatch, byte[] body)
    {
        Match m = Match.Empty;
        string U(int group) => Uri.UnescapeDataString(m.Groups[group].Value);
        bool Is(string pattern) => (m = Regex.Match(path, pattern)).Success;

        if (method == "GET" && Is("^/me$"))
            return new Answer(200, new { displayName = "Test Nutzer", userPrincipalName = "nutzer@example.test", mail = "nutzer@example.test" });
        if (method == "GET" && Is("^/me/drive$"))
            return new Answer(200, DriveJson(MyDriveId));
        if (method == "GET" && Is("^/me/joinedTeams$"))
            return new Answer(200, new { value = _groups.Select(g => new { id = g.Key, displayName = g.Value.DisplayName, isArchived = g.Value.Archived }) });
        if (method == "GET" && Is("^/groups/([^/]+)/drive$"))
            return _groups.TryGetValue(U(1), out var group)
                ? new Answer(200, DriveJson(group.DriveId))
                : Fail(404, "itemNotFound", "The group has no document library.");
        if (method == "GET" && (Is("^/drives/([^/]+)/root/children$") || Is("^/drives/([^/]+)/items/([^/:]+)/children$")))
        {
            var folder = Resolve(U(1), m.Groups[2].Success ? U(2) : "root");
            if (folder is not { IsFolder: true })
                return Fail(404, "itemNotFound", "The folder does not exist.");
            var top = Math.Min(PageSize, int.TryParse(q.GetValueOrDefault("$top"), out var t) ? t : 200);
            // Stub difference: here $skiptoken is a plain item offset. In Graph it is an opaque
            // value that only the nextLink carries.
            var skip = int.TryParse(q.GetValueOrDefault("$skiptoken"), out var s) ? s : 0;
            var children = Children(folder).OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var page = new Dictionary<string, object> { ["value"] = children.Skip(skip).Take(top).Select(ItemJson).ToList() };
            if (skip + top < children.Count)
                page["@odata.nextLink"] = $"{GraphUrl}{path}?$top={top}&$skiptoken={skip + top}";
            return new Answer(200, page);
        }
        if (method == "GET" && Is("^/shares/u!([^/]+)/driveItem$"))
        {
            string url;
            try
            {
                var b64 = m.Groups[1].Value.Replace('_', '/').Replace('-', '+');
                url = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
            }
            catch (FormatException) { return Fail(400, "invalidRequest", "The sharing token is malformed."); }
            var shared = _nodes.Values.FirstOrDefault(n => WebUrl(n) == url);
            return shared is null ? Fail(404, "itemNotFound", "The sharing link does not exist.") : new Answer(200, ItemJson(shared));
        }
        if (Is("^/drives/([^/]+)/items/([^/:]+):/([^/]+):(/content)?$"))
        {
            var parent = Resolve(U(1), U(2));
            if (parent is not { IsFolder: true })
                return Fail(404, "itemNotFound", "The parent folder does not exist.");
            var name = U(3);
            var item = Children(parent).FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            var content = m.Groups[4].Success;
            if (method == "GET" && !content)
                return item is null ? Fail(404, "itemNotFound", "The item does not exist.") : new Answer(200, ItemJson(item));
            if (method == "GET")
                return item is not { IsFolder: false }
                    ? Fail(404, "itemNotFound", "The item does not exist.")
                    : new Answer(200, Bytes: item.Content, ETag: item.ETag);
            if (method == "PUT" && content)
                return Upload(parent, name, item, q, ifMatch, body);
        }
        return Fail(400, "invalidRequest", $"Unsupported request: {method} {path}");
    }

    private Answer Upload(Node parent, string name, Node? item, Dictionary<string, string> q, string? ifMatch, byte[] body)
    {
        if (ifMatch is not null && (item is null || (ifMatch.Trim() != "*" && ifMatch.Trim() != item.ETag)))
            return Fail(412, "resourceModified", "ETag does not match current item's value");
        if (item is not null && q.GetValueOrDefault("@microsoft.graph.conflictBehavior") == "fail")
            return Fail(409, "nameAlreadyExists", "The specified item name already exists.");
        if (item is { IsFolder: true })
            return Fail(409, "nameAlreadyExists", "A folder with this name already exists.");

        var created = item is null;
        item ??= NewNode(parent.DriveId, parent.Id, name, isFolder: false);
        if (!created) item.Version++;
        // Stub difference: the same fixed user comes back for every token, whereas Graph returns
        // the user who signed in.
        item.Content = body;
        item.Modified = DateTimeOffset.UtcNow;
        return new Answer(created ? 201 : 200, ItemJson(item), ETag: item.ETag);
    }

    private Node? Resolve(string driveId, string itemId)
    {
        if (!_drives.TryGetValue(driveId, out var drive)) return null;
        var node = _nodes.GetValueOrDefault(itemId == "root" ? drive.RootId : itemId);
        return node?.DriveId == driveId ? node : null;
    }

    private IEnumerable<Node> Children(Node folder) => _nodes.Values.Where(n => n.ParentId == folder.Id);

    private string WebUrl(Node node)
    {
        var parts = new List<string>();
        for (var n = node; n.ParentId is not null; n = _nodes[n.ParentId]) parts.Insert(0, Uri.EscapeDataString(n.Name));
        return $"{BaseUrl}/web/{node.DriveId}/" + string.Join('/', parts);
    }

    /// <summary>
    /// Stub difference: every drive, team libraries included, reports driveType "personal". Graph
    /// gives a group's library "documentLibrary".
    /// </summary>
    private object DriveJson(string driveId) => new { id = driveId, name = _drives[driveId].Name, driveType = "personal" };

    private Dictionary<string, object?> ItemJson(Node n)
    {
        // Stub difference: a folder's size counts only the files directly in it. Graph counts
        // everything below the folder.
        var json = new Dictionary<string, object?>
        {
            ["id"] = n.Id, ["name"] = n.Name, ["eTag"] = n.ETag, ["cTag"] = n.ETag.Replace("\"{", "\"c:{"),
            ["size"] = n.IsFolder ? Children(n).Sum(c => (long)c.Content.Length) : n.Content.Length,
            ["lastModifiedDateTime"] = n.Modified, ["webUrl"] = WebUrl(n),
        };
        if (n.ParentId is not null) json["parentReference"] = new { driveId = n.DriveId, id = n.ParentId };
        // Stub difference: every file gets mimeType application/octet-stream. Graph reports the
        // type it detects.
        if (n.IsFolder) json["folder"] = new { childCount = Children(n).Count() };
        else json["file"] = new { mimeType = "application/octet-stream" };
        return json;
    }
}
