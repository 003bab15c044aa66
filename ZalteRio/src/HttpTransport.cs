/*
 * Sends one ProviderRequest over HttpClient and returns its status, body and headers as a
 * ProviderResponse, blocking until the exchange ends. The client's own timeout is disabled so that
 * only the per-request cancellation token bounds each call. A timeout or transport error
 * propagates as an exception rather than a response.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
namespace ZalteRio
{
    // The default IProviderHttp: an HttpClient adapter. Exactly ONE attempt per Send,
    // bounded by the request's timeout (1..120 seconds) over the whole exchange,
    // including reading the response body.
    public sealed class HttpTransport : IProviderHttp
    {
        private readonly HttpClient _client;

        public HttpTransport(HttpMessageHandler handler)
        {
            // With a handler, disposeHandler is false, so the caller keeps ownership of the
            // handler.
            _client = handler == null ? new HttpClient() : new HttpClient(handler, false);
            _client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }

        public ProviderResponse Send(ProviderRequest request)
        {
            if (request == null) { throw new ArgumentNullException("request"); }
            using (var msg = new HttpRequestMessage(new HttpMethod(request.Method ?? "GET"), request.Url))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, Math.Min(
                120, request.TimeoutSec)))))
            {
                foreach (var h in request.Headers)
                {
                    // Headers go on the request message, not its content, so content headers such
                    // as Content-Type are refused here and throw.
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    {
                        // No header the provider set is ever dropped silently.
                        throw new InvalidOperationException("payments: a header the transport cannot send");
                    }
                }
                // GET requests and null bodies send no content; any other body is sent as UTF-8,
                // typed application/json unless ContentType is set.
                if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase) && request.Body != null)
                {
                    msg.Content = new StringContent(request.Body, Encoding.UTF8,
                        string.IsNullOrEmpty(request.ContentType) ? "application/json" : request.ContentType);
                }
                using (HttpResponseMessage resp = _client.SendAsync(msg,
                    HttpCompletionOption.ResponseContentRead, cts.Token).GetAwaiter().GetResult())
                {
                    var r = new ProviderResponse();
                    r.Status = (int)resp.StatusCode;
                    r.Body = resp.Content == null ? "" : resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // Only response headers are copied, not content headers, and repeated values
                    // are joined with commas.
                    foreach (var h in resp.Headers) { r.Headers[h.Key] = string.Join(",", h.Value); }
                    return r;
                }
            }
        }
    }
}
