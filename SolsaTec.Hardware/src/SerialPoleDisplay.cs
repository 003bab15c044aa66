using System.IO.Ports;
using System.Text;
namespace SolsaTec.Hardware;

// A customer pole display on a serial port. The port stays open between calls and is opened
// again when the configured port or speed changes, or after a failed write.
//   epson: ESC @, clear, then the lines (the cursor wraps to the next row)
//   clear: clear (FF), then the lines, for displays that take no ESC @
//   hex:   the lines alone, each ended by CR LF
public sealed class SerialPoleDisplay
{
    private SerialPort? _port;

    public void Show(DisplayConfig c, string line1, string line2)
    {
        int cols = Math.Max(1, c.Cols);
        var o = new List<byte>();
        if (c.Cmd == "epson") o.AddRange(new byte[] { 0x1B, 0x40, 0x0C });
        else if (c.Cmd == "clear") o.Add(0x0C);
        Encoding enc = c.AsciiOnly ? Encoding.ASCII : Encoding.UTF8;
        string[] lines = c.Rows >= 2 ? new[] { line1, line2 } : new[] { line1 };
        foreach (string l in lines)
        {
            string t = l ?? "";
            t = t.Length > cols ? t.Substring(0, cols) : t.PadRight(cols);
            o.AddRange(enc.GetBytes(t));
            if (c.Cmd == "hex") o.AddRange(new byte[] { 0x0D, 0x0A });
        }
        Write(c, o.ToArray());
    }

    // The welcome text with the shop name under it; the shop name alone when there is no welcome.
    public void Idle(DisplayConfig c, string shopName)
    {
        if (c.Welcome.Length > 0) Show(c, c.Welcome, shopName);
        else Show(c, shopName, "");
    }

    private void Write(DisplayConfig c, byte[] b)
    {
        int baud = c.Baud > 0 ? c.Baud : 9600;
        if (_port != null && (_port.PortName != c.Port || _port.BaudRate != baud || !_port.IsOpen)) Close();
        if (_port == null)
        {
            var sp = new SerialPort(c.Port, baud, Parity.None, 8, StopBits.One) { WriteTimeout = 1000 };
            sp.Open();
            _port = sp;
        }
        try { _port.Write(b, 0, b.Length); }
        catch { Close(); throw; }
    }

    private void Close()
    {
        try { _port?.Close(); _port?.Dispose(); } catch { }
        _port = null;
    }
}
