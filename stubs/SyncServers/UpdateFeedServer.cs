// Stand-in for VelmeVan's own update host (the setting UpdateFeedUrl, built-in https://velmevan.example/updates):
// a static file server on 127.0.0.1 that serves one folder under /updates/ — latest.json, latest.json.sig and the
// packages — with the open Range requests HttpUpdateSource sends to resume a download (206, 416 past the end).
// Point the program at it with the setting UpdateFeedUrl = FeedUrl. Only the release keys' owner can sign a
// manifest, so the program refuses whatever this feed serves with its signature error.
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace VelmeVan.Stubs.SyncServers;

public sealed class UpdateFeedServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public int Port { get; }
    /// <summary>Value for the setting UpdateFeedUrl.</summary>
    public string FeedUrl => $"http://127.0.0.1:{Port}/updates";

    public UpdateFeedServer(string folder, int port = 0)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public static UpdateFeedServer StartFromCommandLine(int port, string folder)
    {
        var server = new UpdateFeedServer(folder, port);
        Console.WriteLine($"Update feed stand-in on {server.FeedUrl}, serving {server._folder}");
        Console.WriteLine($"  settings.json: \"UpdateFeedUrl\": \"{server.FeedUrl}\"");
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            string name = path.StartsWith("/updates/", StringComparison.Ordinal) ? path["/updates/".Length..] : "";
            string file = Path.Combine(_folder, Uri.UnescapeDataString(name));
            // Only plain files of the folder itself; no sub-paths, no way out of it.
            if (context.Request.HttpMethod != "GET" || name.Length == 0 || name.Contains('/')
                || Path.GetDirectoryName(Path.GetFullPath(file)) != _folder.TrimEnd('/') || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }

            byte[] content = File.ReadAllBytes(file);
            long from = 0;
            var range = Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-$");
            if (range.Success)
            {
                from = long.Parse(range.Groups[1].Value);
                if (from >= content.Length)
                {
                    response.StatusCode = 416;
                    response.Headers["Content-Range"] = $"bytes */{content.Length}";
                    return;
                }
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{content.Length - 1}/{content.Length}";
            }

            response.ContentType = name.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream";
            response.ContentLength64 = content.Length - from;
            response.OutputStream.Write(content, (int)from, (int)(content.Length - from));
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException)
        {
            // The client went away mid-transfer: nothing to answer any more.
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }
}
