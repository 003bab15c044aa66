/*
 * Opens a byte connection to a card terminal from a target string and holds one of two transports:
 * a TCP client with its stream, or a serial port. Open parses the target and connects; Write and
 * Read then go to whichever transport is set, and throw when neither is. Close releases everything
 * and clears the fields, so Open can connect again.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace SolsaTec.Hardware
{
    // One open connection to a card terminal. The port is one thing, a serial port or a TCP
    // connection, and everything above it only ever reads and writes bytes.
    //
    //   tcp:<host>:<port>    a terminal listening on the network
    //   serial:<port>:<baud> a terminal cabled to a serial port on this computer
    public sealed class TerminalWire : ZalteRio.ITerminalTransport
    {
        public readonly string Target;
        private TcpClient _tcp;
        private System.IO.Stream _net;
        private SerialPort _port;

        public TerminalWire(string target)
        {
            Target = (target ?? "").Trim();
        }

        public bool IsOpen => (_net != null && _tcp != null && _tcp.Connected) || (_port != null && _port.IsOpen);

        public void Open()
        {
            if (IsOpen) return;
            var parts = Target.Split(':');
            if (parts.Length >= 3 && parts[0].Equals("tcp", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(parts[parts.Length - 1], out var port)) throw new ArgumentException("terminal port");
                // The port is the last field and the host is everything between, rejoined, so a
                // host with colons survives: "tcp:fe80::1:9000" splits into tcp, fe80, "", 1, 9000
                // and gives host "fe80::1" and port 9000.
                var host = string.Join(":", parts, 1, parts.Length - 2);
                // The host can be a name as well as an address.
                _tcp = new TcpClient { NoDelay = true };
                // The connect is bounded at five seconds; on timeout the client is dropped and
                // nulled, so IsOpen stays false.
                if (!_tcp.ConnectAsync(host, port).Wait(5000)) { _tcp.Dispose(); _tcp = null; throw new IOException("the terminal did not answer on " + host + ":" + port); }
                _net = _tcp.GetStream();
            }
            else if (parts.Length >= 2 && parts[0].Equals("serial", StringComparison.OrdinalIgnoreCase))
            {
                int baud = 9600;
                // A baud that fails to parse leaves 0, which the constructor below turns into
                // 9600; "serial:COM3" also gets 9600.
                if (parts.Length >= 3) int.TryParse(parts[parts.Length - 1], out baud);
                var name = parts.Length >= 3 ? string.Join(":", parts, 1, parts.Length - 2) : parts[1];
                _port = new SerialPort(name, baud > 0 ? baud : 9600, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    ReadTimeout = 500,
                    WriteTimeout = 3000
                };
                _port.Open();
            }
            else throw new ArgumentException("a terminal target is tcp:<host>:<port> or serial:<port>:<baud>");
        }

        public void Write(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            if (_net != null) { _net.Write(data, 0, data.Length); _net.Flush(); return; }
            if (_port != null) { _port.Write(data, 0, data.Length); return; }
            throw new InvalidOperationException("the terminal wire is not open");
        }

        // Reads whatever has come, up to timeoutMs; a timeout reads as 0.
        public int Read(byte[] buffer, int timeoutMs)
        {
            if (buffer == null || buffer.Length == 0) return 0;
            try
            {
                // The timeout is set on each call, and kept at least 1 ms because a socket receive
                // timeout of 0 means waiting forever.
                if (_net != null) { _tcp.ReceiveTimeout = Math.Max(1, timeoutMs); return _net.Read(buffer, 0, buffer.Length); }
                if (_port != null) { _port.ReadTimeout = Math.Max(1, timeoutMs); return _port.Read(buffer, 0, buffer.Length); }
            }
            catch (TimeoutException) { return 0; }
            catch (IOException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut) { return 0; }
            // Reached only when neither a stream nor a serial port is set.
            throw new InvalidOperationException("the terminal wire is not open");
        }

        public void Close()
        {
            // Each release has its own try, so one failure does not skip the rest.
            try { _net?.Dispose(); } catch (Exception) { }
            try { _tcp?.Dispose(); } catch (Exception) { }
            try { if (_port != null) { if (_port.IsOpen) _port.Close(); _port.Dispose(); } } catch (Exception) { }
            // With the fields cleared, IsOpen is false and Write or Read throw until Open runs
            // again.
            _net = null; _tcp = null; _port = null;
        }

        public void Dispose() => Close();
    }
}
