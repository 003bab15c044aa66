using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
namespace SolsaTec.Hardware;

public sealed class ScaleConfig
{
    public string Port = "COM1";
    public int Baud = 9600;
    public string Protocol = "toledo";    // toledo (asks "W") | continuous (the scale sends by itself)
    public bool StableOnly = true;        // an unstable reading is an error
    public string Unit = "kg";            // when the scale's answer names none
}

public sealed class ScaleReading
{
    public decimal Weight;
    public string Unit = "";
    public bool Stable;
    public string Reason = "";            // "" | port | timeout | format | unstable
    public string? Error;
}

// One weight from a serial scale.
//   toledo:     send "W"; answer STX weight CR, e.g. "\x02" "01.234" "\r"; STX "?" status CR while moving.
//   continuous: lines such as "ST,GS,+  1.234kg" (US = unstable), sent over and over.
public static class SerialScale
{
    private const int TimeoutMs = 1500;

    public static ScaleReading Read(ScaleConfig c)
    {
        string line;
        try
        {
            using var sp = new SerialPort(c.Port, c.Baud > 0 ? c.Baud : 9600, Parity.None, 8, StopBits.One) { ReadTimeout = TimeoutMs, WriteTimeout = TimeoutMs };
            sp.Open();
            sp.DiscardInBuffer();
            if (c.Protocol == "continuous") ReadLine(sp);   // the first line may be cut off
            else sp.Write("W");
            line = ReadLine(sp);
        }
        catch (TimeoutException) { return new ScaleReading { Reason = "timeout", Error = "the scale did not answer" }; }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException)
        {
            return new ScaleReading { Reason = "port", Error = c.Port + ": " + e.Message };
        }
        return Parse(line, c);
    }

    private static string ReadLine(SerialPort sp)
    {
        var sb = new StringBuilder();
        while (true)
        {
            int b = sp.ReadByte();
            if (b == '\r' || b == '\n') { if (sb.Length > 0) return sb.ToString(); continue; }
            if (b >= 0) sb.Append((char)b);
        }
    }

    public static ScaleReading Parse(string line, ScaleConfig c)
    {
        string raw = line.Trim('\x02', '\x03', ' ');
        var r = new ScaleReading { Unit = c.Unit };
        r.Stable = !raw.StartsWith("?") && !raw.StartsWith("US");
        var m = Regex.Match(raw, @"([-+]?)\s*(\d+(?:\.\d+)?)\s*([a-zA-Z]*)\s*$");
        if (m.Success)
        {
            r.Weight = decimal.Parse(m.Groups[1].Value + m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (m.Groups[3].Value.Length > 0) r.Unit = m.Groups[3].Value.ToLowerInvariant();
        }
        else if (r.Stable) { r.Reason = "format"; r.Error = "unreadable scale answer: " + raw; return r; }
        if (!r.Stable && c.StableOnly) { r.Reason = "unstable"; r.Error = "the weight is not stable"; }
        return r;
    }
}
