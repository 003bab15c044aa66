/*
 * Maps a CloudRequest onto one HTTP exchange through a shared HttpClient and copies status, body
 * and headers back into a CloudResponse, turning timeouts and network errors into
 * CloudTransportException.
 */
using System.Net.Http;
using ZalteRio;

namespace SolsaTec.Shell;

/// <summary>
/// Sends a signed request to the cloud over HTTP, once, within its timeout. A connection that
/// never opened throws with NotSent set, so the caller knows nothing reached the cloud.
/// </summary>
public sealed class HttpCloudTransport : ICloudTransport
{
    static readonly HttpClient Client = new(new SocketsHttpHandler { UseCookies = false }, false)
    {
        // No client-wide timeout; the per-request token below is the only deadline.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    public CloudResponse Send(string apiBase, CloudRequest request)
    {
        using var msg = new HttpRequestMessage(new HttpMethod(request.Method), request.Url(apiBase));
        // A non-GET request always carries content, even when its body is empty.
        if (request.Body.Length > 0 || request.Method != "GET") msg.Content = new ByteArrayContent(request.Body);
        // Headers the request collection rejects, such as Content-Type, go on the content instead;
        // with no content they are dropped.
        foreach (var h in request.Headers)
            if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
        // Max keeps the deadline at 1 ms or more, so a zero or negative TimeoutMs never reaches
        // the token source as it is.
        using var cts = new CancellationTokenSource(Math.Max(1, request.TimeoutMs));
        try
        {
            using var resp = Client.Send(msg, HttpCompletionOption.ResponseContentRead, cts.Token);
            var r = new CloudResponse { Status = (int)resp.StatusCode };
            using (var reader = new StreamReader(resp.Content.ReadAsStream(cts.Token))) r.Body = reader.ReadToEnd();
            foreach (var h in resp.Headers) r.Headers[h.Key] = string.Join(",", h.Value);
            // Content headers are copied last, so when a name appears in both sets the content
            // value wins.
            foreach (var h in resp.Content.Headers) r.Headers[h.Key] = string.Join(",", h.Value);
            return r;
        }
        catch (OperationCanceledException e)
        {
            throw new CloudTransportException("the cloud did not answer in time", true, e);
        }
        catch (HttpRequestException e)
        {
            throw new CloudTransportException(e.Message, false, e)
            {
                NotSent = e.HttpRequestError == HttpRequestError.ConnectionError || e.HttpRequestError == HttpRequestError.NameResolutionError,
            };
        }
        catch (IOException e)
        {
            throw new CloudTransportException(e.Message, false, e);
        }
    }
}
