namespace VelmeVan.Sync.Nextcloud;

public sealed partial class WebDavClient
{
    /// <summary>
    /// Sends one request of the connector (login flow and WebDAV alike). A server that cannot be
    /// reached or does not answer in time becomes <see cref="SyncOfflineException"/>; a cancel by
    /// the caller stays an <see cref="OperationCanceledException"/>.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendOrOfflineAsync(HttpClient http, HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        using (request)
        {
            string host = request.RequestUri?.Host ?? "Nextcloud";
            try
            {
                // ResponseContentRead buffers the body, so callers read it after the call.
                return await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new SyncOfflineException($"Nextcloud ({host}) ist nicht erreichbar.", e);
            }
            catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
            {
                throw new SyncOfflineException($"Nextcloud ({host}) hat nicht geantwortet.", e);
            }
        }
    }
}
