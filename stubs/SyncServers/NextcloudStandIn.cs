// Stand-in for a Nextcloud server as VelmeVan.Sync.Nextcloud uses it: Login Flow v2
// (POST /index.php/login/v2, the login page that grants the flow when opened, the poll endpoint
// answering 404 until then and the app password after) and WebDAV under /remote.php/dav/ with Basic
// auth (PROPFIND depth 0/1, GET, PUT with If-Match / If-None-Match: *). Local HTTP on 127.0.0.1;
// one user, files kept in memory. Type BaseUrl into the app's Nextcloud dialog.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace VelmeVan.Stubs.SyncServers;

public sealed class NextcloudStandIn : IDisposable
{
    private static readonly XNamespace D = "DAV:";

    private sealed class Node
    {
        public bool IsFolder;
        public byte[] Content = [];
        public string ETag = NewETag();
        public DateTimeOffset Modified = DateTimeOffset.UtcNow;
    }

    private sealed record Flow(string LoginToken) { public string? AppPassword; }

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    /// <summary>The user's files by path relative to the files root ("" = root, "a/b.kdbx").</summary>
    private readonly Dictionary<string, Node> _nodes = new(StringComparer.Ordinal) { [""] = new Node { IsFolder = true } };
    private readonly Dictionary<string, Flow> _flows = new(StringComparer.Ordinal);
    private readonly HashSet<string> _appPasswords = new(StringComparer.Ordinal);

    public int Port { get; }
    /// <summary>The server address to type into the Nextcloud dialog.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    /// <summary>The account the login page grants.</summary>
    public string User { get; }

    public NextcloudStandIn(string user = "velmevan", int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        User = user;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public static NextcloudStandIn StartFromCommandLine(int port)
    {
        var server = new NextcloudStandIn(port: port);
        server.AddFolder("Passwörter");
        Console.WriteLine($"Nextcloud stand-in on {server.BaseUrl} (user {server.User})");
        Console.WriteLine($"  Nextcloud dialog, Server: {server.BaseUrl}  (the login page opens through stubs/bin/xdg-open)");
        return server;
    }

    /// <summary>A folder in the user's files, e.g. "Passwörter" or "a/b" (the parent must exist).</summary>
    public void AddFolder(string path)
    {
        lock (_gate) _nodes[path.Trim('/')] = new Node { IsFolder = true };
    }

    public void Dispose() => _listener.Close();

    private static string NewETag() => "\"" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() + "\"";

    private static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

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
                catch (Exception ex) { Reply(context, new Answer(500, Encoding.UTF8.GetBytes(ex.Message), "text/plain")); }
            });
        }
    }

    private sealed record Answer(int Status, byte[]? Body = null, string? ContentType = null, string? ETag = null);

    private static Answer Status(int status) => new(status);

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var raw = request.RawUrl ?? "/";
        var path = raw.Split('?')[0];
        byte[] body;
        using (var buffer = new MemoryStream())
        {
            await request.InputStream.CopyToAsync(buffer);
            body = buffer.ToArray();
        }

        Answer answer;
        lock (_gate)
        {
            var method = request.HttpMethod;
            if (method == "POST" && path == "/index.php/login/v2")
                answer = StartFlow();
            else if (method == "GET" && path.StartsWith("/index.php/login/v2/flow/", StringComparison.Ordinal))
                answer = Grant(path["/index.php/login/v2/flow/".Length..]);
            else if (method == "POST" && path == "/index.php/login/v2/poll")
                answer = Poll(Encoding.UTF8.GetString(body));
            else if (path == "/remote.php/dav" || path.StartsWith("/remote.php/dav/", StringComparison.Ordinal))
                answer = Authorised(request.Headers["Authorization"])
                    ? Dav(method, path, request.Headers, body)
                    : Status(401);
            else
                answer = Status(404);
        }
        if (answer.Status == 401)
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Nextcloud\", charset=\"UTF-8\"");
        Reply(context, answer);
    }

    private static void Reply(HttpListenerContext context, Answer answer)
    {
        var response = context.Response;
        response.StatusCode = answer.Status;
        if (answer.ETag is not null)
        {
            response.AddHeader("ETag", answer.ETag);
            response.AddHeader("OC-ETag", answer.ETag);
        }
        var bytes = answer.Body ?? [];
        if (answer.ContentType is not null) response.ContentType = answer.ContentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    // ----- Login Flow v2 -----

    private Answer StartFlow()
    {
        var pollToken = NewSecret();
        var flow = new Flow(NewSecret());
        // A flow stays here until it is polled after being granted. Nextcloud drops an unused
        // Login Flow v2 token after 20 minutes.
        _flows[pollToken] = flow;
        var json = new
        {
            poll = new { token = pollToken, endpoint = BaseUrl + "/index.php/login/v2/poll" },
            login = BaseUrl + "/index.php/login/v2/flow/" + flow.LoginToken,
        };
        return new Answer(200, JsonSerializer.SerializeToUtf8Bytes(json), "application/json");
    }

    /// <summary>The login page: opening it stands for signing in and pressing "Zugriff gewähren".</summary>
    private Answer Grant(string loginToken)
    {
        var flow = _flows.Values.FirstOrDefault(f => f.LoginToken == loginToken);
        if (flow is null)
            return new Answer(404, Encoding.UTF8.GetBytes("<html><body>Diese Anmeldung ist abgelaufen.</body></html>"), "text/html; charset=utf-8");
        if (flow.AppPassword is null)
        {
            flow.AppPassword = NewSecret();
            _appPasswords.Add(flow.AppPassword);
        }
        return new Answer(200, Encoding.UTF8.GetBytes($"<html><body>Konto verbunden: {User}. Dieses Fenster kann geschlossen werden.</body></html>"),
            "text/html; charset=utf-8");
    }

    /// <summary>404 until the login page granted the flow, then the account once.</summary>
    private Answer Poll(string form)
    {
        string? token = null;
        foreach (var part in form.Split('&'))
            if (part.StartsWith("token=", StringComparison.Ordinal))
                token = Uri.UnescapeDataString(part[6..].Replace('+', ' '));
        if (token is null || !_flows.TryGetValue(token, out var flow) || flow.AppPassword is null)
            return Status(404);
        _flows.Remove(token);
        var json = new { server = BaseUrl, loginName = User, appPassword = flow.AppPassword };
        return new Answer(200, JsonSerializer.SerializeToUtf8Bytes(json), "application/json");
    }

    // ----- WebDAV -----

    private bool Authorised(string? header)
    {
        if (header is null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
        catch (FormatException) { return false; }
        var colon = pair.IndexOf(':');
        // Only app passwords from a granted flow get in here. Nextcloud also accepts the account's
        // own password unless two-factor login is on.
        return colon > 0 && pair[..colon] == User && _appPasswords.Contains(pair[(colon + 1)..]);
    }

    private string FilesRoot => "/remote.php/dav/files/" + Uri.EscapeDataString(User) + "/";

    private Answer Dav(string method, string path, System.Collections.Specialized.NameValueCollection headers, byte[] body)
    {
        if (path.TrimEnd('/') == "/remote.php/dav")
            return method == "PROPFIND" ? Propfind(null, "/remote.php/dav/", "0", body) : Status(405);

        const string files = "/remote.php/dav/files/";
        if (!path.StartsWith(files, StringComparison.Ordinal))
            return Status(404);
        var segments = path[files.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        if (segments.Count == 0 || segments[0] != User)
            return Status(403);
        var relative = string.Join('/', segments.Skip(1));

        switch (method)
        {
            case "PROPFIND":
                return _nodes.ContainsKey(relative)
                    ? Propfind(relative, Href(relative), headers["Depth"] ?? "1", body)
                    : Status(404);
            case "GET":
                return _nodes.TryGetValue(relative, out var file) && !file.IsFolder
                    ? new Answer(200, file.Content, "application/octet-stream", file.ETag)
                    : Status(_nodes.ContainsKey(relative) ? 405 : 404);
            case "PUT":
                return Put(relative, headers["If-Match"], headers["If-None-Match"], body);
            // MKCOL, DELETE, MOVE, COPY and every other method answer 405 here, although
            // Nextcloud's WebDAV supports them.
            default:
                return Status(405);
        }
    }

    private string Href(string relative)
    {
        var href = FilesRoot + string.Join('/', relative.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        return relative.Length > 0 && _nodes[relative].IsFolder ? href + "/" : href;
    }

    private Answer Put(string relative, string? ifMatch, string? ifNoneMatch, byte[] body)
    {
        var slash = relative.LastIndexOf('/');
        var parent = slash < 0 ? "" : relative[..slash];
        if (relative.Length == 0 || !_nodes.TryGetValue(parent, out var folder) || !folder.IsFolder)
            return Status(409);
        _nodes.TryGetValue(relative, out var node);
        if (node is { IsFolder: true })
            return Status(405);
        if (ifNoneMatch?.Trim() == "*" && node is not null)
            return Status(412);
        if (ifMatch is not null && (node is null
            || !(ifMatch.Trim() == "*" || ifMatch.Split(',').Select(t => t.Trim()).Contains(node.ETag))))
            return Status(412);

        var created = node is null;
        node ??= _nodes[relative] = new Node();
        node.Content = body;
        node.ETag = NewETag();
        node.Modified = DateTimeOffset.UtcNow;
        return new Answer(created ? 201 : 204, ETag: node.ETag);
    }

    /// <summary>
    /// A multistatus for the resource (and with depth 1 its children): each asked-for property in
    /// a 200 propstat when the resource has it, else in a 404 propstat; no body means all of them.
    /// </summary>
    private Answer Propfind(string? relative, string selfHref, string depth, byte[] body)
    {
        List<XName>? asked = null;
        if (body.Length > 0)
        {
            try
            {
                var prop = XDocument.Parse(Encoding.UTF8.GetString(body)).Root?.Element(D + "prop");
                asked = prop?.Elements().Select(e => e.Name).ToList();
            }
            catch (System.Xml.XmlException) { return Status(400); }
        }

        var responses = new List<XElement> { Response(relative, selfHref, asked) };
        if (relative is not null && depth != "0" && _nodes[relative].IsFolder)
        {
            var prefix = relative.Length == 0 ? "" : relative + "/";
            foreach (var child in _nodes.Keys.Where(k => k.Length > prefix.Length && k.StartsWith(prefix, StringComparison.Ordinal)
                                                        && !k[prefix.Length..].Contains('/')).Order(StringComparer.Ordinal))
                responses.Add(Response(child, Href(child), asked));
        }
        var doc = new XDocument(new XElement(D + "multistatus", new XAttribute(XNamespace.Xmlns + "d", D.NamespaceName), responses));
        return new Answer(207, Encoding.UTF8.GetBytes(doc.Declaration + doc.ToString(SaveOptions.DisableFormatting)),
            "application/xml; charset=utf-8");
    }

    private XElement Response(string? relative, string href, List<XName>? asked)
    {
        var node = relative is null ? null : _nodes[relative];
        var known = new Dictionary<XName, object?>
        {
            [D + "resourcetype"] = node is { IsFolder: false } ? null : new XElement(D + "collection"),
            [D + "current-user-principal"] = new XElement(D + "href", "/remote.php/dav/principals/users/" + Uri.EscapeDataString(User) + "/"),
        };
        if (node is not null)
        {
            known[D + "getetag"] = node.ETag;
            known[D + "getlastmodified"] = node.Modified.ToString("R");
            if (!node.IsFolder) known[D + "getcontentlength"] = node.Content.Length;
        }

        var names = asked ?? known.Keys.ToList();
        var found = names.Where(known.ContainsKey).Select(n => new XElement(n, known[n])).ToList();
        var missing = names.Where(n => !known.ContainsKey(n)).Select(n => new XElement(n)).ToList();
        var response = new XElement(D + "response", new XElement(D + "href", href));
        if (found.Count > 0 || missing.Count == 0)
            response.Add(PropStat(found, "HTTP/1.1 200 OK"));
        if (missing.Count > 0)
            response.Add(PropStat(missing, "HTTP/1.1 404 Not Found"));
        return response;
    }

    private static XElement PropStat(List<XElement> props, string status)
        => new(D + "propstat", new XElement(D + "prop", props), new XElement(D + "status", status));
}
