// STAND-IN: not part of the product. Puts the code's own clock simulators on a 127.0.0.1 port,
// handing each connection to the simulator: ZK packets in their TCP frame (50 50 82 7D, u32
// length) to ZkSimulator.Handle, HTTP requests (one per connection) to HikSimulator.Send.
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZalteRio.Devices;

namespace ClockStandIn;

public sealed class ClockListener : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Action<NetworkStream> _serve;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private ClockListener(int port, Action<NetworkStream> serve)
    {
        _serve = serve;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public static ClockListener Zk(ZkSimulator sim, int port) => new ClockListener(port, s =>
    {
        var head = new byte[8];
        while (Fill(s, head))
        {
            var payload = new byte[ZkProtocol.Get32(head, 4)];
            if (!Fill(s, payload)) return;
            List<byte[]> replies;
            lock (sim) replies = sim.Handle(payload);
            foreach (var r in replies)
            {
                var frame = new byte[8 + r.Length];
                Array.Copy(head, frame, 4);
                ZkProtocol.Put32(frame, 4, (uint)r.Length);
                Array.Copy(r, 0, frame, 8, r.Length);
                s.Write(frame, 0, frame.Length);
            }
        }
    });

    public static ClockListener Hik(HikSimulator sim, int port) => new ClockListener(port, s =>
    {
        var raw = new List<byte>();
        int b;
        while ((b = s.ReadByte()) >= 0)
        {
            raw.Add((byte)b);
            int n = raw.Count;
            if (n >= 4 && raw[n - 4] == 13 && raw[n - 3] == 10 && raw[n - 2] == 13 && raw[n - 1] == 10) break;
        }
        var lines = Encoding.ASCII.GetString(raw.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 2) return;
        var x = new HttpExchange { Method = first[0], Path = first[1] };
        foreach (var line in lines.Skip(1))
        {
            int c = line.IndexOf(':');
            if (c > 0) x.Headers[line[..c].Trim()] = line[(c + 1)..].Trim();
        }
        // Only a Content-Length body is read; a chunked request body is not decoded here, unlike
        // an HTTP/1.1 server, which must accept chunked transfer encoding.
        var body = new byte[x.Headers.TryGetValue("Content-Length", out var len) ? int.Parse(len) : 0];
        Fill(s, body);
        x.Body = Encoding.UTF8.GetString(body);
        x.Headers.Remove("Content-Length"); x.Headers.Remove("Host"); x.Headers.Remove("Connection");
        lock (sim) sim.Send(x, 0);
        var answer = Encoding.UTF8.GetBytes(x.ResponseBody ?? "");
        // Every status other than 200 gets the reason phrase "Error", whereas HTTP defines a
        // phrase for each status; clients act on the numeric code.
        var sb = new StringBuilder("HTTP/1.1 " + x.Status + " " + (x.Status == 200 ? "OK" : "Error") + "\r\n");
        foreach (var kv in x.ResponseHeaders) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
        sb.Append("Content-Type: application/json\r\nContent-Length: ").Append(answer.Length).Append("\r\nConnection: close\r\n\r\n");
        var h = Encoding.ASCII.GetBytes(sb.ToString());
        s.Write(h, 0, h.Length);
        s.Write(answer, 0, answer.Length);
    });

    private static bool Fill(NetworkStream s, byte[] b)
    {
        for (int o = 0; o < b.Length;)
        {
            int k = s.Read(b, o, b.Length - o);
            if (k <= 0) return false;
            o += k;
        }
        return true;
    }

    private void Accept()
    {
        try
        {
            while (true)
            {
                var c = _listener.AcceptTcpClient();
                Task.Run(() =>
                {
                    using (c)
                    {
                        try { _serve(c.GetStream()); } catch (IOException) { }
                    }
                });
            }
        }
        catch (SocketException) { } // stopped
        catch (ObjectDisposedException) { }
    }

    public void Dispose() => _listener.Stop();
}
