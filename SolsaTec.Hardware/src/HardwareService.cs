/*
 * Front end that turns print jobs into bytes, picks a printer target, sends the bytes through
 * RawPrinter and fires the cash drawer. Config is read at every call, so replacing it affects the
 * next operation. The pole display object lives for the whole service. Printer-mode drawer kicks
 * are built into the job bytes. Serial and network drawers are opened separately after printing.
 */
namespace SolsaTec.Hardware;

public sealed class HardwareService : IHardware
{
    public readonly RawPrinter Printer;
    public readonly IDeviceEnumerator Devices;
    // Pole display lives on the service so its state survives between calls;
    // settings still flow in via Config like everything else.
    private readonly SerialPoleDisplay _pole = new SerialPoleDisplay();
    public DeviceConfig Config { get; set; }
    /// <summary>
    /// Replaceable time source; only the test page timestamp reads it.
    /// </summary>
    public Func<DateTime> Clock = () => DateTime.Now;

    public HardwareService(DeviceConfig config)
        : this(config, new RawPrinter(), DeviceEnumerators.ForThisOs()) { }

    public HardwareService(DeviceConfig config, RawPrinter printer, IDeviceEnumerator devices)
    {
        // A null config is replaced with defaults, so later Config reads do not need null checks.
        Config = config ?? new DeviceConfig();
        Printer = printer;
        Devices = devices;
    }

    /// <summary>
    /// A configured printer name wins after trimming. Otherwise the Target of the first printer
    /// marked default is returned, such as "spool:Office". With neither, it throws.
    /// </summary>
    public string ReceiptPrinter()
    {
        string conf = (Config.Printer ?? "").Trim();
        if (conf.Length > 0) return conf;
        foreach (PrinterInfo p in Devices.Printers())
            if (p.Default) return p.Target;
        throw new InvalidOperationException("no receipt printer configured and no default printer");
    }

    public byte[] Bytes(PrintJob job)
    {
        // A kick is built only for printer-mode drawers; raw escpos jobs are returned as-is and do
        // not get it.
        byte[]? kick = job.Drawer && Config.Drawer.Mode == "printer" ? Config.Drawer.KickBytes() : null;
        if (job.Type == "escpos") return job.Bytes;
        if (job.Type == "raster") return EscPos.RasterJob(job.Bits, job.Width, job.Height, job.Feed, job.Cut, kick!);
        if (job.Type == "receipt")
        {
            ReceiptDoc doc = job.Receipt;
            // Writing the merged flag back into the job's receipt lets Print's drawer check see it
            // later.
            doc.Drawer = doc.Drawer || job.Drawer;
            return ReceiptRenderer.Render(doc, doc.Drawer && Config.Drawer.Mode == "printer" ? Config.Drawer.KickBytes() : null);
        }
        throw new ArgumentException("unknown job type " + job.Type);
    }

    public int Print(PrintJob job)
    {
        if (job == null) throw new ArgumentNullException("job");
        byte[] b = Bytes(job);
        string target = string.IsNullOrWhiteSpace(job.Target) ? ReceiptPrinter() : job.Target!;
        // A count of zero or below still prints once; each copy resends the same bytes.
        int copies = Math.Max(1, job.Copies);
        for (int i = 0; i < copies; i++) Printer.Send(target, b);
        // Serial and network drawers are opened once, after all copies; printer-mode kicks already
        // travelled in the bytes.
        if ((job.Drawer || job.Type == "receipt" && job.Receipt.Drawer) && Config.Drawer.Mode != "printer" && Config.Drawer.Mode != "none")
            Drawer.Open(Config.Drawer, Printer, target);
        // Returns the size of one copy, not the total sent.
        return b.Length;
    }

    public int TestPrint(string? target)
    {
        byte[] b = EscPos.TestPage(Clock());
        Printer.Send(string.IsNullOrWhiteSpace(target) ? ReceiptPrinter() : target!, b);
        return b.Length;
    }

    public void KickDrawer()
    {
        // printer-mode drawer with no dedicated target prints to the receipt
        // printer at kick time, so resolve it now.
        string? printer = null;
        // Only a printer-mode drawer with no dedicated target needs the receipt printer, so serial
        // and network drawers work with no printer configured.
        if (Config.Drawer.Mode == "printer" && string.IsNullOrEmpty(Config.Drawer.Printer)) printer = ReceiptPrinter();
        Drawer.Open(Config.Drawer, Printer, printer!);
    }

    public ScaleReading ReadScale()
    {
        // Reports a disabled scale as a reading with a reason instead of throwing.
        if (!Config.ScaleEnabled) return new ScaleReading { Reason = "port", Error = "scale not enabled" };
        return SerialScale.Read(Config.Scale);
    }

    public void Display(string line1, string line2)
    {
        // Display calls are silently ignored while the display is disabled.
        if (!Config.DisplayEnabled) return;
        _pole.Show(Config.Display, line1, line2);
    }

    public void DisplayIdle()
    {
        if (!Config.DisplayEnabled) return;
        _pole.Idle(Config.Display, Config.ShopName);
    }

    public List<PrinterInfo> Printers() { return Devices.Printers(); }
    public List<PortInfo> SerialPorts() { return Devices.SerialPorts(); }
}
