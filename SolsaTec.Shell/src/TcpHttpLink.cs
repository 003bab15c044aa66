/*
 * Sends one HTTP/1.1 request over a fresh TCP connection per call and fills the exchange with the
 * status, headers and body of the answer. Send writes the request head and body, then reads until
 * the server closes or 8 MB is passed. It splits the head from the body at the first blank line,
 * which IndexOf finds, and Dechunk rebuilds a chunked body. No socket outlives a call, so an
 * instance holds only the host, port and default timeout.
 */
using System.Net.Sockets;
using System.Text;
using ZalteRio.Devices;

namespace SolsaTec.Shell;

// IHttpLink over a raw TCP socket. One exchange = one connection, closed afterwards, so no stale
// keep-alive socket can feed an old answer into the next exchange. Dechunks.
public sealed class TcpHttpLink : IHttpLink, IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly int _timeout;
    public TcpHttpLink(string host, int port, int timeoutMs) { _host = host; _port = port; _timeout = timeoutMs; }

    public void Send(HttpExchange x, int timeoutMs)
    {
        // A per-call timeout of zero or less falls back to the constructor's value; the chosen
        // value bounds the connect, the send and each read.
        int tmo = timeoutMs > 0 ? timeoutMs : _timeout;
        using var tcp = new TcpClient();
        // The connect is started asynchronously and then waited on so that the timeout also covers
        // connecting, which TcpClient.Connect has no parameter for.
        var r = tcp.BeginConnect(_host, _port, null, null);
        if (!r.AsyncWaitHandle.WaitOne(tmo))
            throw new SocketException(10060);
        tcp.EndConnect(r);
        tcp.ReceiveTimeout = tmo; tcp.SendTimeout = tmo;
        using var s = tcp.GetStream();

        // Content-Length counts UTF-8 bytes, not characters: a body of "é" gives 2.
        var body = Encoding.UTF8.GetBytes(x.Body ?? "");
        var sb = new StringBuilder();
        sb.Append(x.Method).Append(' ').Append(x.Path).Append(" HTTP/1.1\r\n");
        sb.Append("Host: ").Append(_host).Append("\r\n");
        sb.Append("Connection: close\r\n");
        sb.Append("Content-Length: ").Append(body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
        // Caller headers are appended after the fixed ones, so they are sent in addition to them.
        foreach (var kv in x.Headers) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
        sb.Append("\r\n");
        var head = Encoding.ASCII.GetBytes(sb.ToString());
        s.Write(head, 0, head.Length);
        if (body.Length > 0) s.Write(body, 0, body.Length);
        s.Flush();

        // Connection: close - read to EOF
        var ms = new MemoryStream();
        var buf = new byte[16 * 1024]; int n;
        try
        {
            // A read timeout surfaces as an IOException, which is swallowed below, so whatever
            // arrived before it is still parsed.
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                // The cap is checked after each write, so up to one 16 KB buffer beyond 8 MB can
                // be kept.
                if (ms.Length > 8 * 1024 * 1024) break; // cap at 8 MB
            }
        }
        catch (IOException)
        {
        }
        var raw = ms.ToArray();

        int cut = IndexOf(raw, new byte[] { 13, 10, 13, 10 });
        if (cut < 0) throw new IOException("no HTTP answer");
        var head2 = Encoding.ASCII.GetString(raw, 0, cut).Split(new[] { "\r\n" }, StringSplitOptions.None);
        var first = head2[0].Split(' ');
        // The status is the second space-separated token, and only digits are accepted: "HTTP/1.1
        // 200 OK" gives 200, while a missing or non-numeric token gives 0.
        x.Status = first.Length > 1 && int.TryParse(first[1], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var code) ? code : 0;
        x.ResponseHeaders.Clear();
        for (int i = 1; i < head2.Length; i++)
        {
            int c = head2[i].IndexOf(':');
            // Each line is split at its first colon, so values may themselves contain colons. A
            // repeated header keeps its last value, and lines with no name before the colon are
            // skipped.
            if (c > 0) x.ResponseHeaders[head2[i][..c].Trim()] = head2[i][(c + 1)..].Trim();
        }

        int o = cut + 4;
        bool chunked = x.ResponseHeaders.TryGetValue("Transfer-Encoding", out var te)
                       && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
        // An unchunked body is everything after the blank line, decoded as UTF-8, and
        // Content-Length is not consulted.
        x.ResponseBody = chunked ? Dechunk(raw, o) : Encoding.UTF8.GetString(raw, o, raw.Length - o);
    }

    /// <summary>
    /// A plain byte-by-byte search that returns the index of the first match, or -1 if there is
    /// none.
    /// </summary>
    private static int IndexOf(byte[] hay, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= hay.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && hay[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    private static string Dechunk(byte[] raw, int o)
    {
        var ms = new MemoryStream();
        while (o < raw.Length)
        {
            // The CRLF ending the size line is searched for in a copy of the rest of the buffer,
            // so nl is relative to o.
            int nl = IndexOf(new List<byte>(raw).GetRange(o, raw.Length - o).ToArray(), new byte[] { 13, 10 });
            if (nl < 0) break;
            var sizeTxt = Encoding.ASCII.GetString(raw, o, nl).Trim();
            int semi = sizeTxt.IndexOf(';');
            if (semi >= 0) sizeTxt = sizeTxt[..semi];
            // The size is hex, with any ";extension" dropped: "1a;x=1" gives 26. A zero or
            // unreadable size ends the body, so trailers are never read.
            if (!int.TryParse(sizeTxt, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int size) || size == 0) break;
            o += nl + 2;
            // A final chunk cut short by the connection is clipped to the bytes that actually
            // arrived.
            if (o + size > raw.Length) size = raw.Length - o;
            ms.Write(raw, o, size);
            // Skips the CRLF that follows each chunk's data.
            o += size + 2;
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// There is nothing to release, because each Send disposes its own client and stream.
    /// </summary>
    public void Dispose() { }
}
