using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeVan.Sync.OneDrive;

/// <summary>
/// Der Empfänger unter der Adresse, an die Microsoft nach der Anmeldung zurücksendet.
/// </summary>
/// <remarks>
/// Angenommen wird nur, was von dieser Maschine kommt und den <c>state</c> dieser Anmeldung trägt;
/// Fremdes erhält 403, anderes 404. Das Warten endet mit der passenden Rücksendung oder mit
/// <c>cancellationToken</c>.
/// </remarks>
internal sealed class LoopbackRedirect : IDisposable
{
    internal int Port { get; }
    /// <summary>
    /// redirect_uri names localhost, so the browser may connect over IPv4 or IPv6.
    /// </summary>
    internal string RedirectUri => $"http://localhost:{Port}/";

    private readonly HttpListener _listener = new();

    internal LoopbackRedirect()
    {
        // The probe binds only 127.0.0.1. The port is taken as free for ::1 as well.
        Port = FreePort();
        // Beide Namen — localhost richtet sich im System je nach Absender auf 127.0.0.1 oder ::1,
        // und jeder ist eine eigene Tür.
        _listener.Prefixes.Add($"http://localhost:{Port}/");
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        // If a prefix cannot be registered or the port is taken, Start throws here in the
        // constructor, before any browser is opened.
        _listener.Start();
    }

    /// <summary>
    /// Wartet auf die Rücksendung mit dem <c>state</c> dieser Anmeldung. <c>/favicon.ico</c> und
    /// fremde Anfragen erhalten 403 bzw. 404, und das Warten geht weiter. Ein Abbruch über
    /// <c>cancellationToken</c> beendet den Empfänger.
    /// </summary>
    internal async Task<string> WaitForCallbackAsync(string expectedState, CancellationToken cancellationToken)
    {
        // Abort closes the listener, so a pending GetContextAsync fails and the loop turns that
        // failure into OperationCanceledException.
        using var registration = cancellationToken.Register(Abort);
        HttpListenerContext context;
        while (true)
        {
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (HttpListenerException) when (cancellationToken.IsCancellationRequested)
            { throw new OperationCanceledException(cancellationToken); }
            catch (ObjectDisposedException)
            { throw new OperationCanceledException(cancellationToken); }

            // Both ends must be loopback. A request that reached the port through another
            // interface is refused even though the port is open.
            if (!IsFromThisMachine(context.Request))
            {
                context.Response.StatusCode = 403;
                context.Response.Close();
                continue;
            }

            // Only the state is checked here. A matching reply that carries an error still ends
            // the wait, so SignInAsync can report that error instead of hanging.
            if (OAuthPkce.CarriesState(context.Request.Url?.Query ?? string.Empty, expectedState))
                break;

            context.Response.StatusCode = 404;
            context.Response.Close();
        }
        var rawQuery = context.Request.Url?.Query ?? string.Empty;

        // Die Antwort zurückschicken, während die Seite im Browser noch auf den Empfänger wartet.
        await RespondAsync(context.Response).ConfigureAwait(false);
        return rawQuery;
    }

    private static bool IsFromThisMachine(HttpListenerRequest request)
        => IsLoopback(request.RemoteEndPoint) && IsLoopback(request.LocalEndPoint);

    private static bool IsLoopback(System.Net.IPEndPoint? endPoint) =>
        endPoint is not null
        && IPAddress.IsLoopback(endPoint.Address.IsIPv4MappedToIPv6 ? endPoint.Address.MapToIPv4() : endPoint.Address);

    private static async Task RespondAsync(HttpListenerResponse response)
    {
        var body = Encoding.UTF8.GetBytes("""
            <!doctype html>
            <html lang="de"><head><meta charset="utf-8"><title>VelmeVan</title>
            <style>
             body{font-family:-apple-system,system-ui,sans-serif;background:#12161a;color:#e8e8ea;
                  display:flex;align-items:center;justify-content:center;height:100vh;margin:0}
             .card{background:#1c1c2e;border-top:3px solid #d9a441;border-radius:10px;
                   padding:32px 40px;text-align:center;max-width:420px}
             h1{font-size:19px;margin:0 0 10px}p{font-size:14px;color:#b6b6c0;margin:0;line-height:1.5}
            </style></head>
            <body><div class="card">
             <h1>Anmeldung abgeschlossen</h1>
             <p>Sie können dieses Fenster schließen und zu VelmeVan zurückkehren.</p>
            </div></body></html>
            """);
        response.StatusCode = 200;
        response.ContentType = "text/html; charset=utf-8";
        // The length is set before writing, so the response is sent with a fixed size and not
        // chunked.
        response.ContentLength64 = body.Length;
        try
        {
            // CancellationToken.None ensures a cancellation that arrives after the code was
            // received does not cut off the confirmation page.
            await response.OutputStream.WriteAsync(body, CancellationToken.None).ConfigureAwait(false);
            response.OutputStream.Close();
        }
        catch (HttpListenerException) { /* der Browser hat den Rücklauf nicht gewartet — die Anmeldung zählt trotzdem */ }
    }

    /// <summary>Eine freie Port-Nummer zum Start des Empfängers. Zwischen Ermitteln und Binden
    /// kann ein anderer Prozess den Port belegen; das wird hingenommen.</summary>
    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The port is read while the socket is still bound. Stop then releases it for
        // HttpListener.
        try { return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public void Dispose()
    {
        // Schon geschlossen ist dasselbe Ergebnis.
        try { _listener.Close(); }
        catch (ObjectDisposedException) { }
    }

    private void Abort()
    {
        // Schon geschlossen ist dasselbe Ergebnis.
        try { _listener.Abort(); }
        catch (ObjectDisposedException) { }
    }
}
