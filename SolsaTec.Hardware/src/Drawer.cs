using System.IO.Ports;
namespace SolsaTec.Hardware;
public sealed class DrawerConfig
{
    public string Mode = "printer";      // printer | serial | net | none
    // printer mode: ESC/POS kick
    public string Cmd = "esc_p";          // esc_p | death_1 | death_2 | dle_dc4 | bel | custom
    public string Pin = "both";           // pin2 | pin5 | both
    public int OnMs = 50, OffMs = 500;
    public string CustomHex = "";
    public bool WithPrint;                // wrap the kick in init + line feed
    public string Printer = "";           // optional dedicated printer target; empty => receipt printer
    // serial mode
    public string Port = "COM1";
    public int Baud = 9600;
    public string Trigger = "all";        // escpos | dtr | rts | all
    public int PulseMs = 300;
    // network mode: drawer hangs off a TCP print server / printer NIC
    public string Host = "";
    public int TcpPort = 9100;

    /// <summary>
    /// Serial mode does not use this: it builds the kick without the WithPrint framing.
    /// </summary>
    public byte[] KickBytes()
    {
        var kick = EscPos.DrawerKick(Cmd, Pin, OnMs, OffMs, CustomHex);
        return WithPrint ? EscPos.WithPrint(kick) : kick;
    }

    public override string ToString()
    {
        if (Mode == "printer") return "printer -> " + (Printer.Length == 0 ? "(receipt printer)" : Printer) + " [" + Cmd + "]";
        if (Mode == "serial") return "serial -> " + Port + " @ " + Baud + " [" + Trigger + "]";
        if (Mode == "net") return "net -> " + Host + ":" + TcpPort + " [" + Cmd + "]";
        return "none";
    }
}

public static class Drawer
{
    public static void Open(DrawerConfig c, RawPrinter printer, string receiptPrinter)
    {
        if (c == null || string.IsNullOrEmpty(c.Mode) || c.Mode == "none") throw new InvalidOperationException("no cash drawer configured");
        if (c.Mode == "printer")
        {
            // An empty dedicated printer falls back to the receipt printer passed in.
            string target = string.IsNullOrEmpty(c.Printer) ? receiptPrinter : c.Printer;
            printer.Send(target, c.KickBytes());
            return;
        }
        if (c.Mode == "net")
        {
            // Network drawer: same ESC/POS kick, sent straight to a TCP print
            // server / printer NIC instead of a print queue name.
            var t = new PrintTarget { Kind = "tcp", Name = c.Host, Port = c.TcpPort };
            printer.Send(t, c.KickBytes());
            return;
        }
        if (c.Mode == "serial")
        {
            byte[] kick = EscPos.DrawerKick(c.Cmd, c.Pin, c.OnMs, c.OffMs, c.CustomHex);
            Fire(c.Port, c.Baud, c.Trigger, c.PulseMs, kick);
            return;
        }
        throw new InvalidOperationException("unknown drawer mode " + c.Mode);
    }

    /// <summary>
    /// trigger "all" sends the ESC/POS kick and also raises DTR and RTS; a write failure is
    /// swallowed then, so the line pulse still runs.
    /// </summary>
    public static void Fire(string port, int baud, string trigger, int pulseMs, byte[] kick)
    {
        using (var sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One))
        {
            sp.WriteTimeout = 1000;
            sp.Open();
            if (trigger == "escpos" || trigger == "all")
            {
                try { sp.Write(kick, 0, kick.Length); }
                catch (Exception) { if (trigger == "escpos") throw; }
            }
            if (trigger == "dtr" || trigger == "all") sp.DtrEnable = true;
            if (trigger == "rts" || trigger == "all") sp.RtsEnable = true;
            // Holds the lines high for at least 50 ms; escpos alone skips the wait.
            if (trigger != "escpos") System.Threading.Thread.Sleep(Math.Max(50, pulseMs));
            // Both lines are dropped even if never raised, leaving the port idle before close.
            sp.DtrEnable = false;
            sp.RtsEnable = false;
            sp.Close();
        }
    }
}
