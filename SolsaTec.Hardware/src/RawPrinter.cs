/*
 * Turns a target string into a PrintTarget and sends a byte array to it over one of four routes: a
 * CUPS lp job, a Windows spooler document, a TCP stream or a serial port. Send dispatches on Kind
 * and opens a fresh job or connection for each call, so nothing is kept between prints. Failures
 * come back as exceptions, and TimeoutMs bounds the TCP connect and write, the serial write and
 * the lp run.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
namespace SolsaTec.Hardware;

// Where raw bytes go: lp:NAME (CUPS), spool:NAME (Windows spooler), tcp:HOST:PORT or HOST:PORT
// (printer NIC / print server), serial:PORT[:BAUD], COMn or /dev/tty* (serial port).
public sealed class PrintTarget
{
    public string Kind = "";     // lp | spool | tcp | serial
    public string Name = "";     // queue, host or port name
    public int Port;             // tcp port, or serial baud

    /// <summary>
    /// Checked in order: a known prefix, then a bare serial device, then HOST:PORT, then a bare
    /// queue name. Example: "tcp:printhost:9100" gives head "tcp" and rest "printhost:9100", so
    /// Name "printhost" and Port 9100; "kitchen" with no colon becomes an lp or spool queue.
    /// </summary>
    public static PrintTarget Parse(string target)
    {
        string t = (target ?? "").Trim();
        if (t.Length == 0) throw new ArgumentException("empty printer target");
        int c = t.IndexOf(':');
        string head = c > 0 ? t.Substring(0, c).ToLowerInvariant() : "";
        string rest = c > 0 ? t.Substring(c + 1) : t;
        if (head == "lp" || head == "spool") return new PrintTarget { Kind = head, Name = rest };
        // Split on the last colon so only the final segment is read as the port; a missing port
        // gives 9100 for tcp and 9600 baud for serial, and a non-numeric one makes int.Parse
        // throw.
        int last = rest.LastIndexOf(':');
        if (head == "tcp")
            return new PrintTarget { Kind = "tcp", Name = last > 0 ? rest.Substring(0, last) : rest, Port = last > 0 ? int.Parse(rest.Substring(last + 1)) : 9100 };
        if (head == "serial")
            return new PrintTarget { Kind = "serial", Name = last > 0 ? rest.Substring(0, last) : rest, Port = last > 0 ? int.Parse(rest.Substring(last + 1)) : 9600 };
        // Tested on the whole string, since these forms carry no prefix; the COM match ignores
        // case.
        if (t.StartsWith("/dev/tty") || System.Text.RegularExpressions.Regex.IsMatch(t, @"^COM\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return new PrintTarget { Kind = "serial", Name = t, Port = 9600 };
        // Only when everything after the first colon is an integer, so "host:abc" falls through
        // and becomes a queue name with the colon in it.
        if (c > 0 && int.TryParse(rest, out int port)) return new PrintTarget { Kind = "tcp", Name = t.Substring(0, c), Port = port };
        // A bare name is a queue of this system's spooler.
        return new PrintTarget { Kind = Platform.IsWindows ? "spool" : "lp", Name = t };
    }
}

// Sends bytes to a printer as they are (no driver), the way ESC/POS printers take them.
public sealed class RawPrinter
{
    public int TimeoutMs = 10000;

    public void Send(string target, byte[] data) => Send(PrintTarget.Parse(target), data);

    public void Send(PrintTarget t, byte[] data)
    {
        if (t.Kind == "lp") { SendLp(t.Name, data); return; }
        if (t.Kind == "spool") { SendSpool(t.Name, data); return; }
        if (t.Kind == "tcp")
        {
            using var tcp = new TcpClient { SendTimeout = TimeoutMs };
            // Wait returns false once TimeoutMs passes with no connection; a refused connection
            // faults the task, and Wait rethrows that as an AggregateException.
            if (!tcp.ConnectAsync(t.Name, t.Port).Wait(TimeoutMs)) throw new IOException("printer " + t.Name + ":" + t.Port + " did not answer");
            using var s = tcp.GetStream();
            s.Write(data, 0, data.Length);
            s.Flush();
            return;
        }
        if (t.Kind == "serial")
        {
            // A baud of zero or less falls back to 9600; the line is always 8 data bits, no
            // parity, one stop bit.
            using var sp = new SerialPort(t.Name, t.Port > 0 ? t.Port : 9600, Parity.None, 8, StopBits.One) { WriteTimeout = TimeoutMs };
            sp.Open();
            sp.Write(data, 0, data.Length);
            sp.Close();
            return;
        }
        throw new ArgumentException("unknown printer target kind " + t.Kind);
    }

    // CUPS: a raw job through lp, from a temporary file.
    private void SendLp(string queue, byte[] data)
    {
        // GetTempFileName creates the file; the finally deletes it whether lp succeeds or not, and
        // a failed delete is swallowed so it cannot hide the lp error.
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, data);
            int rc = Shell.Run("lp", new[] { "-d", queue, "-o", "raw", file }, TimeoutMs, out string output);
            if (rc != 0) throw new IOException("lp -d " + queue + " failed (" + rc + "): " + output.Trim());
        }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>
    /// Sequential layout keeps the three string pointers in the order StartDocPrinter expects for
    /// level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOC_INFO_1 { public string? pDocName; public string? pOutputFile; public string? pDataType; }
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out IntPtr h, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr h);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr h, int level, [In] DOC_INFO_1 di);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr h, byte[] buf, int count, out int written);

    // Windows spooler: one RAW document, so the driver passes the bytes through untouched.
    private static void SendSpool(string queue, byte[] data)
    {
        if (!Platform.IsWindows) throw new PlatformNotSupportedException("spool: targets need Windows");
        if (!OpenPrinter(queue, out IntPtr h, IntPtr.Zero)) throw new IOException("OpenPrinter failed (" + Marshal.GetLastWin32Error() + ")");
        try
        {
            if (StartDocPrinter(h, 1, new DOC_INFO_1 { pDocName = "SolsaTec", pDataType = "RAW" }) == 0) throw new IOException("StartDocPrinter failed (" + Marshal.GetLastWin32Error() + ")");
            try
            {
                StartPagePrinter(h);
                // A write that reports fewer bytes than it was given counts as a failure.
                if (!WritePrinter(h, data, data.Length, out int written) || written != data.Length) throw new IOException("WritePrinter failed (" + Marshal.GetLastWin32Error() + ")");
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }
}
