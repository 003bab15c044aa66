/*
 * Lists printers and serial ports, using a separate implementation for each operating system. On
 * Windows, printers come from the winspool API, and ports come from the serial port API merged
 * with the SERIALCOMM registry map. Elsewhere, printers are parsed from the text output of lpstat,
 * and ports are found by listing /dev. Both paths fill PrinterInfo with a Target that carries a
 * prefix ("spool:" or "lp:"). Both paths share Sorted, which orders port names by their trailing
 * number.
 */
using System.Diagnostics; using System.IO; using System.IO.Ports;
using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace SolsaTec.Hardware;
/// <summary>
/// Status is filled only by the lpstat parser; the Windows path leaves it empty.
/// </summary>
public sealed class PrinterInfo { public string Name=""; public string Target=""; public bool Default; public string Status=""; }
public sealed class PortInfo { public string Name=""; public string Label=""; }

public static class DeviceEnumerators
{
    /// <summary>
    /// Both macOS and Linux take the lpstat path.
    /// </summary>
    public static IDeviceEnumerator ForThisOs() => Platform.IsWindows ? new WindowsDevices() : new CupsDevices();
}

public sealed class WindowsDevices : IDeviceEnumerator
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4 { public IntPtr pPrinterName; public IntPtr pServerName; public uint Attributes; }
    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr buf, uint cbBuf, out uint needed, out uint returned);
    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinter(StringBuilder name, ref int size);

    public List<PrinterInfo> Printers()
    {
        var list = new List<PrinterInfo>();
        if (!Platform.IsWindows) return list;
        string def = DefaultPrinter();
        // The first call has no buffer and only reports the byte size it needs; the same flags and
        // level must be used in both calls.
        EnumPrinters(0x6, null, 4, IntPtr.Zero, 0, out uint needed, out uint _);
        // A needed size of zero means there is nothing to list, so no buffer is allocated.
        if (needed == 0) return list;
        IntPtr buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinters(0x6, null, 4, buf, needed, out needed, out uint ret)) return list;
            int sz = Marshal.SizeOf(typeof(PRINTER_INFO_4));
            for (int i = 0; i < ret; i++)
            {
                // The records lie back to back at the start of the buffer, so record i starts at i
                // times the struct size.
                var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buf + i * sz);
                string name = Marshal.PtrToStringUni(info.pPrinterName) ?? "";
                if (name.Length == 0) continue;
                list.Add(new PrinterInfo { Name = name, Target = "spool:" + name,
                    Default = string.Equals(name, def, StringComparison.OrdinalIgnoreCase) });
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        // Sorted by name ignoring case, so the order does not depend on the enumeration order.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    public static string DefaultPrinter()
    {
        // Two-call pattern: a first call with no buffer reports the required character count, and
        // the second call fills a builder of that size. Any failure yields "".
        try { int sz = 0; GetDefaultPrinter(null!, ref sz); if (sz <= 0) return "";
              var sb = new StringBuilder(sz); return GetDefaultPrinter(sb, ref sz) ? sb.ToString() : ""; }
        catch { return ""; }
    }

    public List<PortInfo> SerialPorts()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Seeds the map with each name as its own label; registry entries below can overwrite the
        // label.
        try { foreach (string p in SerialPort.GetPortNames()) names[p] = p; } catch { }
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key != null) foreach (string vn in key.GetValueNames())
            {
                if (key.GetValue(vn) is string dev && !string.IsNullOrEmpty(dev))
                {
                    // Registry value names look like "\Device\Serial0" with data "COM1": the
                    // 8-character prefix is stripped, giving the label "COM1 (Serial0)".
                    string kn = vn.StartsWith(@"\Device\") ? vn.Substring(8) : vn;
                    names[dev] = dev + (kn.Length > 0 && kn != dev ? " (" + kn + ")" : "");
                }
            }
        }
        catch { }
        return Sorted(names);
    }

    /// <summary>
    /// Orders ports by the number at the end of the name, then by case-insensitive name. Names
    /// without trailing digits, or with digits too long for an int, count as 0. Example: COM2 sorts
    /// before COM10, and "LPT" ties with "COM0" at 0, so it is ordered alphabetically.
    /// </summary>
    public static List<PortInfo> Sorted(Dictionary<string, string> names)
    {
        var keys = new List<string>(names.Keys);
        keys.Sort((a, b) =>
        {
            int.TryParse(Regex.Match(a, @"\d+$").Value, out int na);
            int.TryParse(Regex.Match(b, @"\d+$").Value, out int nb);
            int c = na.CompareTo(nb);
            return c != 0 ? c : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });
        var list = new List<PortInfo>();
        foreach (string k in keys) list.Add(new PortInfo { Name = k, Label = names[k] });
        return list;
    }
}

public sealed class CupsDevices : IDeviceEnumerator
{
    public List<PrinterInfo> Printers()
    {
        string p = "", d = "";
        // Each lpstat call is capped at 5000 ms; a failure leaves its output empty, and an empty
        // -p output gives an empty list.
        try { Shell.Run("lpstat", new[] { "-p" }, 5000, out p); } catch { }
        try { Shell.Run("lpstat", new[] { "-d" }, 5000, out d); } catch { }
        return ParseLpstat(p, d);
    }

    /// <summary>
    /// Example: the -d output "system default destination: Office" sets the default. The -p line
    /// "printer Office is idle.  enabled since ..." becomes Name "Office", Status "idle" and Target
    /// "lp:Office".
    /// </summary>
    public static List<PrinterInfo> ParseLpstat(string lpstatP, string lpstatD)
    {
        var list = new List<PrinterInfo>();
        string def = "";
        var mdst = Regex.Match(lpstatD ?? "", @"destination:\s*(\S+)");
        if (mdst.Success) def = mdst.Groups[1].Value;
        foreach (string raw in (lpstatP ?? "").Replace("\r", "").Split('\n'))
        {
            var m = Regex.Match(raw, @"^printer\s+(\S+)\s+(.*)$");
            if (!m.Success) continue;
            string name = m.Groups[1].Value;
            string status = m.Groups[2].Value.Trim();
            if (status.StartsWith("is ")) status = status.Substring(3);
            int cut = status.IndexOf('.');
            // The text is cut at the first period only when it is past position 0; a status
            // starting with a period is kept whole.
            if (cut > 0) status = status.Substring(0, cut);
            list.Add(new PrinterInfo { Name = name, Target = "lp:" + name, Default = name == def, Status = status });
        }
        return list;
    }

    public List<PortInfo> SerialPorts()
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (Directory.Exists("/dev"))
            {
                // macOS uses the cu.* callout devices; Linux checks USB adapters, then ACM modems,
                // then built-in ttyS ports, in that order.
                string[] pats = Platform.IsMac ? new[] { "cu.*" } : new[] { "ttyUSB*", "ttyACM*", "ttyS*" };
                foreach (string pat in pats)
                    foreach (string p in Directory.GetFiles("/dev", pat))
                    {
                        if (Platform.IsMac && (p.EndsWith("cu.Bluetooth-Incoming-Port") || p.Contains("cu.debug"))) continue;
                        // A ttyS device is added only while no other entry has been collected, so
                        // the built-in ports are only a fallback.
                        if (Platform.IsLinux && pat == "ttyS*" && names.Count > 0) continue;
                        names[p] = p;
                    }
            }
        }
        catch { }
        // The serial port API is consulted only when the /dev scan found nothing or failed.
        if (names.Count == 0) try { foreach (string p in SerialPort.GetPortNames()) names[p] = p; } catch { }
        // The dictionary is case-sensitive, but the shared sort breaks ties ignoring case.
        return WindowsDevices.Sorted(names);
    }
}
