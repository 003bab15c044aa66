using System.Net.Sockets;
using ZalteRio.Devices;

namespace SolsaTec.Shell;

// The links the till's bridge reaches the shop's time clocks through: a TCP connection for the
// binary clock protocols, a TcpHttpLink for the HTTP terminals.
public sealed class SocketBridgeLinks : IBridgeLinks
{
    public IDeviceLink Tcp(string host, int port, int timeoutMs) => new TcpDeviceLink(host, port, timeoutMs);

    public IHttpLink Http(string host, int port, int timeoutMs) => new TcpHttpLink(host, port, timeoutMs);
}

// One TCP connection to a clock. On TCP a ZK terminal wraps each packet in a frame:
// 50 50 82 7D, the packet length (u32, little-endian), the packet.
public sealed class TcpDeviceLink : IDeviceLink
{
    private readonly TcpClient _tcp = new TcpClient();
    private readonly NetworkStream _stream;

    public TcpDeviceLink(string host, int port, int timeoutMs)
    {
        var r = _tcp.BeginConnect(host, port, null, null);
        if (!r.AsyncWaitHandle.WaitOne(timeoutMs))
        {
            _tcp.Dispose();
            throw new SocketException(10060);
        }
        _tcp.EndConnect(r);
        _tcp.SendTimeout = timeoutMs;
        _stream = _tcp.GetStream();
    }

    public void Send(byte[] payload)
    {
        var frame = new byte[8 + payload.Length];
        frame[0] = 0x50; frame[1] = 0x50; frame[2] = 0x82; frame[3] = 0x7D;
        ZkProtocol.Put32(frame, 4, (uint)payload.Length);
        Array.Copy(payload, 0, frame, 8, payload.Length);
        _stream.Write(frame, 0, frame.Length);
    }

    // Null when nothing arrives in time or the clock closed the connection, as a dead clock
    // gives no answer.
    public byte[]? Receive(int timeoutMs)
    {
        _tcp.ReceiveTimeout = timeoutMs;
        try
        {
            var head = ReadExactly(8);
            if (head == null || head[0] != 0x50 || head[1] != 0x50 || head[2] != 0x82 || head[3] != 0x7D) return null;
            return ReadExactly((int)ZkProtocol.Get32(head, 4));
        }
        catch (IOException)
        {
            return null;
        }
    }

    private byte[]? ReadExactly(int n)
    {
        var b = new byte[n];
        for (int o = 0; o < n;)
        {
            int k = _stream.Read(b, o, n - o);
            if (k <= 0) return null;
            o += k;
        }
        return b;
    }

    public void Dispose() => _tcp.Dispose();
}
