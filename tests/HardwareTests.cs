using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SolsaTec.Hardware;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests;

// Devices through HardwareService as the till uses it. The printer is stubs/cups (lp, lpstat put
// first on PATH in this process); scale, pole display and serial drawer are stubs/serial on a
// socat pseudo-terminal; TCP peers listen on 127.0.0.1.
public sealed class HardwareTests : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binary's folder, so stubs and data resolve wherever the
    /// build output lives.
    /// </summary>
    static readonly string Root = FindRoot();
    static readonly byte[] Kick = { 0x1B, 0x70, 0, 25, 250, 0x1B, 0x70, 1, 25, 250 };   // esc_p, both pins, 50/500 ms
    /// <summary>
    /// Every printed receipt and test page is expected to end with these four bytes.
    /// </summary>
    static readonly byte[] Cut = { 0x1D, 0x56, 0x42, 0x00 };
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder for jobs and serial
    /// output.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("hwtest").FullName;
    /// <summary>
    /// Stub processes started by Start; Dispose kills each one with its child processes.
    /// </summary>
    readonly List<Process> _procs = new();

    static HardwareTests()
    {
        // The stub folder goes first, so its lp and lpstat are found before any real ones.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "cups") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The stub reports these printers in this order, and the Printers test expects the first
        // to be the default.
        Environment.SetEnvironmentVariable("CUPS_STUB_PRINTERS", "receipt kitchen");
    }

    /// <summary>
    /// Set per instance rather than once, so each test reads only its own jobs.
    /// </summary>
    public HardwareTests() { Environment.SetEnvironmentVariable("CUPS_STUB_DIR", Path.Combine(_dir, "jobs")); }

    public void Dispose()
    {
        // Each step is guarded, so a stub that already exited or a folder still in use does not
        // fail teardown or skip the rest.
        foreach (var p in _procs) { try { p.Kill(true); p.WaitForExit(2000); } catch { } p.Dispose(); }
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void DeviceConfig_reads_merges_and_writes_json()
    {
        // Nested objects carry the drawer, scale and display settings; top-level keys such as
        // printer and paperMm set the rest.
        var c = DeviceConfig.FromJson(@"{""printer"":""lp:kitchen"",""paperMm"":58,""scaleEnabled"":false,
            ""drawer"":{""mode"":""net"",""host"":""127.0.0.1"",""tcpPort"":9101},
            ""scale"":{""enabled"":true,""port"":""/dev/ttyUSB0"",""baud"":4800,""protocol"":""continuous""},
            ""display"":{""cols"":16,""welcome"":""Hi""}}");
        var hw = new HardwareService(c);
        // When a printer is configured, ReceiptPrinter returns it as given.
        Assert.Equal("lp:kitchen", hw.ReceiptPrinter());
        Assert.Equal(58, c.PaperMm);
        // Cmd is not in the JSON, so it takes the default esc_p.
        Assert.Equal(("net", "127.0.0.1", 9101, "esc_p"), (c.Drawer.Mode, c.Drawer.Host, c.Drawer.TcpPort, c.Drawer.Cmd));
        Assert.True(c.ScaleEnabled);   // the nested "enabled" wins over "scaleEnabled"
        Assert.Equal(("/dev/ttyUSB0", 4800, "continuous"), (c.Scale.Port, c.Scale.Baud, c.Scale.Protocol));
        // Rows is not given and defaults to 2.
        Assert.Equal((16, 2, "Hi"), (c.Display.Cols, c.Display.Rows, c.Display.Welcome));

        // Apply merges only the keys given.
        DeviceConfig.Apply(c, JsonDocument.Parse(@"{""drawer"":{""pin"":""pin2""},""display"":{""enabled"":true}}").RootElement);
        // Mode keeps its earlier value and only pin changes; display.enabled sets DisplayEnabled.
        Assert.Equal(("net", "pin2"), (c.Drawer.Mode, c.Drawer.Pin));
        Assert.True(c.DisplayEnabled);

        string json = hw.Config.ToJson();
        // Writing, reading and writing again gives the same text.
        Assert.Equal(json, DeviceConfig.FromJson(json).ToJson());
        // Blank input yields a default config with an empty printer, while malformed JSON throws.
        Assert.Equal("", DeviceConfig.FromJson("  ").Printer);
        Assert.ThrowsAny<JsonException>(() => DeviceConfig.FromJson("{bad"));
    }

    [Fact]
    public void Printers_and_serial_ports_of_this_os()
    {
        var hw = new HardwareService(new DeviceConfig());
        var printers = hw.Printers();
        // Names follow the stub's CUPS_STUB_PRINTERS list in order, and each target is the name
        // prefixed with lp:.
        Assert.Equal(new[] { "receipt", "kitchen" }, printers.Select(p => p.Name));
        Assert.Equal(new[] { "lp:receipt", "lp:kitchen" }, printers.Select(p => p.Target));
        Assert.True(printers[0].Default);
        Assert.Equal("idle", printers[1].Status);
        Assert.Equal("lp:receipt", hw.ReceiptPrinter());   // no printer configured: the default one
        // Which ports exist depends on the machine, so only the prefix is checked.
        Assert.All(hw.SerialPorts(), p => Assert.StartsWith("/dev/tty", p.Name));

        // Text as lpstat of CUPS 2.4 prints it.
        var real = CupsDevices.ParseLpstat(File.ReadAllText(Data("lpstat-p.txt")), File.ReadAllText(Data("lpstat-d.txt")));
        // ParseLpstat takes the printer listing and the default-printer text separately. Only
        // POS-80 is marked default, and a disabled printer keeps its full status text.
        Assert.Equal(new[] { "Kitchen_TM-T20", "Label", "POS-80" }, real.Select(p => p.Name));
        Assert.Equal(new[] { false, false, true }, real.Select(p => p.Default));
        Assert.Equal("idle", real[0].Status);
        Assert.StartsWith("disabled since", real[1].Status);
        // Null inputs give an empty list rather than throwing.
        Assert.Empty(CupsDevices.ParseLpstat(null!, null!));
    }

    [Fact]
    public void Print_test_page_receipt_raster_and_raw_bytes()
    {
        var hw = new HardwareService(new DeviceConfig());
        // A fixed clock makes the test page's timestamp line predictable.
        hw.Clock = () => new DateTime(2026, 12, 14, 9, 30, 0);
        // A null target prints on the default printer, receipt, and the returned count equals the
        // bytes sent.
        int n = hw.TestPrint(null);
        byte[] page = Jobs("receipt").Single();
        Assert.Equal(n, page.Length);
        Assert.Contains("2026-12-14 09:30:00\n", Encoding.ASCII.GetString(page));
        Assert.Equal(Cut, page[^4..]);

        // A receipt the way the till prints a document: InsSlip -> ReceiptModel -> ReceiptDoc, two copies.
        var slip = new InsSlip { Title = "ADVANCE", Subtitle = "Solsa Cafe", TotalLabel = "Total", TotalValue = "150.00" }.Row("Paid", "100.00");
        // Width is in characters: Paid, 22 spaces and 100.00 fill exactly 32.
        var doc = new ReceiptDoc { Model = slip.ToModel("A-17", "2026-12-14 09:30", false, "EGP"), Width = 32 };
        // Copies = 2 makes two identical lp jobs; Drawer = true puts the kick straight after the
        // two-byte init, before any text.
        hw.Print(new PrintJob { Type = "receipt", Receipt = doc, Target = "lp:kitchen", Copies = 2, Drawer = true });
        var copies = Jobs("kitchen");
        Assert.Equal(2, copies.Count);
        Assert.Equal(copies[0], copies[1]);
        byte[] r = copies[0];
        // 12 bytes: the 2-byte init followed by the 10-byte kick.
        Assert.Equal(new byte[] { 0x1B, 0x40 }.Concat(Kick), r[..12]);   // init, then the drawer kick
        string text = Encoding.ASCII.GetString(r);
        Assert.Contains("Paid" + new string(' ', 22) + "100.00\n", text);
        Assert.Contains("Solsa Cafe\n", text);
        Assert.Equal(Cut, r[^4..]);

        // Raster: ZalteRio's dithered bits, framed exactly like EscRaster.Job with the kick as lead.
        byte[] gray = Enumerable.Range(0, 24 * 3).Select(i => (byte)(i % 24 < 12 ? 0 : 255)).ToArray();
        // Each 24-pixel row is 12 pixels of 0 then 12 of 255; at threshold 128 that packs into 3
        // bytes per row.
        byte[] bits = EscRaster.ToBits(gray, 24, 3, 128);
        // No target is given, so this is the receipt printer's second job. It must equal, byte for
        // byte, what EscRaster.Job builds from the same bits with the kick as lead.
        hw.Print(new PrintJob { Type = "raster", Bits = bits, Width = 24, Height = 3, Feed = 3, Drawer = true });
        Assert.Equal(EscRaster.Job(bits, 24, 3, 256, 3, true, Kick), Jobs("receipt")[1]);

        // Raw ESC/POS goes as given, once per copy; zero copies still print one.
        byte[] raw = { 0x1B, 0x40, (byte)'h', (byte)'i', 0x0A, 0x1D, 0x56, 0x00 };
        hw.Print(new PrintJob { Type = "escpos", Bytes = raw, Target = "lp:kitchen", Copies = 3 });
        hw.Print(new PrintJob { Type = "escpos", Bytes = raw, Target = "lp:kitchen", Copies = 0 });
        // Two receipt copies, three raw copies and one job for Copies = 0 make six; every job
        // after the first two is the raw bytes unchanged.
        Assert.Equal(6, Jobs("kitchen").Count);
        Assert.All(Jobs("kitchen").Skip(2), j => Assert.Equal(raw, j));

        // An unknown queue surfaces as an IOException that carries the stub lp's message. Bytes
        // rejects an unknown job type with ArgumentException before anything prints.
        var e = Assert.Throws<IOException>(() => hw.Print(new PrintJob { Type = "escpos", Bytes = raw, Target = "lp:gone" }));
        Assert.Contains("does not exist", e.Message);
        Assert.Throws<ArgumentException>(() => hw.Bytes(new PrintJob { Type = "pdf" }));
    }

    [Fact]
    public void Cash_drawer_opens_through_printer_serial_and_tcp()
    {
        var c = new DeviceConfig();
        var hw = new HardwareService(c);
        hw.KickDrawer();                                   // printer mode: the receipt printer
        c.Drawer.Printer = "lp:kitchen";
        c.Drawer.WithPrint = true;
        hw.KickDrawer();                                   // its own printer, framed as a print
        // The receipt printer got the bare kick. With WithPrint, the kitchen printer got it
        // wrapped in an init and a trailing newline.
        Assert.Equal(Kick, Jobs("receipt").Single());
        Assert.Equal(new byte[] { 0x1B, 0x40 }.Concat(Kick).Append((byte)0x0A), Jobs("kitchen").Single());

        string link = Path.Combine(_dir, "drawer"), got = Path.Combine(_dir, "drawer.out");
        Start("pole", link, got);
        // Pin is left unset and two five-byte commands go out; OnMs 300 appears as the 3 in each.
        c.Drawer = new DrawerConfig { Mode = "serial", Port = link, Trigger = "escpos", Cmd = "dle_dc4", OnMs = 300 };
        // The kick goes out; then Fire drops DTR and RTS, which a pseudo-terminal does not have.
        Assert.Contains("ioctl", Assert.Throws<IOException>(() => hw.KickDrawer()).Message);
        // The bytes are in the stub's file even though KickDrawer threw, because the write comes
        // before the failing line-control call.
        Assert.Equal(new byte[] { 0x10, 0x14, 1, 0, 3, 0x10, 0x14, 1, 1, 3 }, WaitBytes(got, 10));

        // Net mode; a receipt whose own Drawer flag is set opens it too, after the print.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The listener is bound to port 0, so the OS picks a free port, which is read back from
        // LocalEndpoint.
        c.Drawer = new DrawerConfig { Mode = "net", Host = "127.0.0.1", TcpPort = ((IPEndPoint)l.LocalEndpoint).Port };
        // The accept is started before the kick; ReadOne finishes once the drawer side closes its
        // connection.
        var first = ReadOne(l);
        hw.KickDrawer();
        Assert.Equal(Kick, first.Result);
        var second = ReadOne(l);
        // In net mode, a receipt with Drawer set opens the net drawer after printing.
        hw.Print(new PrintJob { Type = "receipt", Receipt = new ReceiptDoc { Drawer = true } });
        // A timeout makes a missing kick fail the test instead of hanging it.
        Assert.True(second.Wait(5000), "the net drawer did not open for the receipt");
        Assert.Equal(Kick, second.Result);
        Assert.Equal(-1, IndexOf(Jobs("receipt")[1], Kick));   // no printer-mode kick inside the receipt

        // With mode none there is no drawer to open, so KickDrawer throws.
        c.Drawer.Mode = "none";
        Assert.Throws<InvalidOperationException>(() => hw.KickDrawer());
    }

    [Fact]
    public void Drawer_commands_port_order_and_no_printer()
    {
        var c = new DeviceConfig();
        var hw = new HardwareService(c);
        c.Drawer.Cmd = "custom";
        c.Drawer.CustomHex = "0x1B,0x70 00 zz 19 FA";      // tokens that are not hex bytes drop out
        // In printer mode each kick is its own job on the receipt printer, so the three commands
        // land as three jobs in order.
        hw.KickDrawer();
        c.Drawer.Cmd = "bel";
        hw.KickDrawer();
        // Choosing pin5 sends one five-byte command, where the unset pin above sent two; OnMs 50
        // appears as 1.
        c.Drawer = new DrawerConfig { Cmd = "dle_dc4", Pin = "pin5", OnMs = 50 };
        hw.KickDrawer();
        Assert.Equal(new[] { new byte[] { 0x1B, 0x70, 0, 0x19, 0xFA }, new byte[] { 7 }, new byte[] { 0x10, 0x14, 1, 1, 1 } }, Jobs("receipt"));

        // /dev/ttyUSB sorts first here, and COM ports follow by number rather than by text, so
        // COM10 comes after COM2.
        var ports = WindowsDevices.Sorted(new[] { "COM10", "COM2", "/dev/ttyUSB", "COM1" }.ToDictionary(p => p, p => p));
        Assert.Equal(new[] { "/dev/ttyUSB", "COM1", "COM2", "COM10" }, ports.Select(p => p.Name));

        // The enumerator finds nothing and no printer is configured, so there is no receipt
        // printer: TestPrint and the printer-mode drawer both throw.
        var bare = new HardwareService(new DeviceConfig(), new RawPrinter(), new NoDevices());
        Assert.Throws<InvalidOperationException>(() => bare.TestPrint(null));
        Assert.Throws<InvalidOperationException>(() => bare.KickDrawer());
    }

    /// <summary>
    /// Device enumerator that reports no printers and no serial ports.
    /// </summary>
    sealed class NoDevices : IDeviceEnumerator
    {
        public List<PrinterInfo> Printers() => new();
        public List<PortInfo> SerialPorts() => new();
    }

    [Fact]
    public void Scale_reads_weight_over_serial()
    {
        var c = new DeviceConfig();
        var hw = new HardwareService(c);
        // A disabled scale reports Reason port with a message and reads nothing.
        var off = hw.ReadScale();
        Assert.Equal(("port", "scale not enabled"), (off.Reason, off.Error));

        string state = Path.Combine(_dir, "weight"), link = Path.Combine(_dir, "scale");
        // The stub takes the weight from this state file, so rewriting the file changes the next
        // reading.
        File.WriteAllText(state, "2.345\n");
        Start("scale", link, "toledo", state);
        c.ScaleEnabled = true;
        c.Scale.Port = link;
        var r = hw.ReadScale();
        Assert.Null(r.Error);
        Assert.Equal((2.345m, "kg", true), (r.Weight, r.Unit, r.Stable));

        File.WriteAllText(state, "2.3 unstable\n");
        r = hw.ReadScale();
        // With StableOnly on, an unstable reading fails with Reason unstable; with it off, the
        // reading comes back with Stable false.
        Assert.Equal(("unstable", false), (r.Reason, r.Stable));
        Assert.NotNull(r.Error);
        c.Scale.StableOnly = false;
        r = hw.ReadScale();
        Assert.Null(r.Error);
        Assert.False(r.Stable);

        string link2 = Path.Combine(_dir, "scale2");
        File.WriteAllText(state, "0.750\n");
        Start("scale", link2, "continuous", state);
        // A new ScaleConfig starts from its defaults, so StableOnly is back on.
        c.Scale = new ScaleConfig { Port = link2, Protocol = "continuous" };
        r = hw.ReadScale();
        Assert.Null(r.Error);
        Assert.Equal((0.750m, "kg", true), (r.Weight, r.Unit, r.Stable));

        // A port that does not exist fails with Reason port, the same as a disabled scale.
        c.Scale.Port = Path.Combine(_dir, "no-such-port");
        Assert.Equal("port", hw.ReadScale().Reason);
    }

    [Fact]
    public void Pole_display_shows_two_lines_and_idle_text()
    {
        string link = Path.Combine(_dir, "pole"), got = Path.Combine(_dir, "pole.out");
        Start("pole", link, got);
        var c = new DeviceConfig { ShopName = "Solsa Cafe" };
        c.Display.Port = link;
        c.Display.Welcome = "Welcome";
        var hw = new HardwareService(c);
        // While the display is disabled nothing is written; the exact byte check below proves it.
        hw.Display("ignored", "while disabled");
        c.DisplayEnabled = true;
        hw.Display("Tea x2", "Total 30.00 and more");
        hw.DisplayIdle();
        // Each update starts with this clear. Lines are padded to 20 columns, and the second line,
        // exactly 20 characters, is kept whole.
        string clear = "\x1B@\x0C";
        // DisplayIdle shows the welcome text over the shop name.
        string want = clear + "Tea x2".PadRight(20) + "Total 30.00 and more" + clear + "Welcome".PadRight(20) + "Solsa Cafe".PadRight(20);
        Assert.Equal(want, Encoding.ASCII.GetString(WaitBytes(got, want.Length)));
    }

    [Fact]
    public void TerminalWire_talks_tcp()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The peer echoes one read back behind a single 0x06 byte, then blocks until the wire
        // closes.
        var peer = Task.Run(() =>
        {
            using var s = l.AcceptTcpClient();
            var st = s.GetStream();
            var b = new byte[16];
            int n = st.Read(b, 0, b.Length);
            st.Write(new byte[] { 0x06 }.Concat(b.Take(n)).ToArray());
            st.Read(b, 0, 1);   // until the wire closes
        });
        // The transport is chosen by the prefix of the address; tcp: carries host and port.
        ITerminalTransport t = new TerminalWire("tcp:127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port);
        Assert.False(t.IsOpen);
        t.Open();
        Assert.True(t.IsOpen);
        t.Write(new byte[] { 0x02, 0x31, 0x03 });
        var buf = new byte[16];
        var got = new List<byte>();
        // Timed reads repeat until four bytes arrive or 20 tries pass, because TCP may deliver the
        // reply in pieces.
        for (int i = 0; i < 20 && got.Count < 4; i++) got.AddRange(buf.Take(t.Read(buf, 100)));
        Assert.Equal(new byte[] { 0x06, 0x02, 0x31, 0x03 }, got);
        Assert.Equal(0, t.Read(buf, 200));                 // nothing more: a timeout reads as 0
        t.Close();
        Assert.False(t.IsOpen);
        // Close ends the peer's last blocking read, so its task can finish.
        Assert.True(peer.Wait(5000));
        // Write after Close throws, and an unsupported prefix is rejected at Open rather than in
        // the constructor.
        Assert.Throws<InvalidOperationException>(() => t.Write(new byte[] { 1 }));
        Assert.Throws<ArgumentException>(() => new TerminalWire("usb:1").Open());
    }

    [Fact]
    public void Raster_bits_and_bands()
    {
        // Mid grey dithers to about half the dots; rows pad to whole bytes.
        byte[] bits = EscRaster.ToBits(Enumerable.Repeat((byte)128, 10 * 8).ToArray(), 10, 8, 128);
        // 10 pixels need 2 bytes per row; 8 rows make 16 bytes.
        Assert.Equal(16, bits.Length);
        int dark = bits.Sum(b => System.Numerics.BitOperations.PopCount(b));
        Assert.InRange(dark, 30, 50);
        // In each row's second byte, only the top two bits hold pixels 8 and 9; the six padding
        // bits stay clear.
        Assert.All(Enumerable.Range(0, 8), y => Assert.Equal(0, bits[y * 2 + 1] & 0x3F));
        // 600 rows go in bands of 256, 256 and 88, each with its own GS v 0 header.
        byte[] tall = EscPos.Raster(new byte[600], 8, 600);
        // EscPos.Raster must produce exactly what Bands produces with 256-row bands.
        Assert.Equal(EscRaster.Bands(new byte[600], 8, 600, 256), tall);
        // Each band adds an 8-byte header: 600 data bytes plus 3 headers.
        Assert.Equal(600 + 3 * 8, tall.Length);
        // Two full bands take 264 bytes each (8 + 256), so the third header starts at 528. It
        // gives a width of 1 byte and a height of 88, low byte first.
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0, 1, 0, 88, 0 }, tall[(2 * 264)..(2 * 264 + 8)]);
        // A width of 2048 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => EscPos.Raster(new byte[256], 2048, 1));
    }

    [Fact]
    public void Printer_presence_from_the_printers_found()
    {
        var hw = new HardwareService(new DeviceConfig());
        var names = hw.Printers().Select(p => p.Name).ToList();
        // With no queue configured, Decide picks the default printer, receipt, and reports Ready.
        var st = PrinterPresence.Decide("", names, null);
        Assert.Equal((PrinterPresence.Ready, "receipt"), (st.Kind, st.Queue));
        // Moving from an empty state to ready counts as an arrival; going from ready to ready
        // again does not.
        Assert.True(PrinterPresence.Arrived(new PrinterPresence.State(), st));
        Assert.False(PrinterPresence.Arrived(st, PrinterPresence.Decide("receipt", names, null)));
        Assert.Equal("kitchen", PrinterPresence.Decide("kitchen", names, null).Queue);
        // IsNoPrinter recognises an OpenPrinter failure message, and below, the stub lp's
        // missing-queue text passed as the second argument.
        Assert.True(PrinterPresence.IsNoPrinter("OpenPrinter failed (1801)", null));
        var e = Assert.Throws<IOException>(() => hw.Print(new PrintJob { Type = "escpos", Bytes = new byte[] { 1 }, Target = "gone" }));
        Assert.True(PrinterPresence.IsNoPrinter(e.Message, "printer or class does not exist"));
    }

    [Fact]
    public void Receipt_qr_rows_become_raster_dots()
    {
        var qr = new ReceiptQr { Rows = new[] { "101", "01", null! } };
        // At 2 dots per module the side is (3 + 8) * 2 = 22, packed 3 bytes per row over 22 rows.
        byte[] b = qr.Bits(2, out int side);
        Assert.Equal(22, side);                              // (3 + 8 quiet modules) * 2 dots
        Assert.Equal(3 * 22, b.Length);
        // Reads one dot from the packed rows: 3 bytes per row, most significant bit first.
        bool Dot(int x, int y) => (b[y * 3 + (x >> 3)] & (0x80 >> (x & 7))) != 0;
        // The 4-module quiet zone is 8 dots, so module (0,0) covers dots 8-9. A '1' prints; a '0',
        // a missing position in a short row or a null row stays white.
        Assert.True(Dot(8, 8) && Dot(9, 9) && Dot(12, 8) && Dot(10, 10));
        Assert.False(Dot(10, 8) || Dot(8, 10) || Dot(7, 8) || Dot(8, 12));
        // ModuleDots picks dots per module from the symbol size and the paper width in characters.
        // 21 modules get 8 dots at width 48 and 6 at width 32; 90 modules drop to 3.
        Assert.Equal((8, 6, 3), (ReceiptQr.ModuleDots(21, 48), ReceiptQr.ModuleDots(21, 32), ReceiptQr.ModuleDots(90, 32)));

        // On a receipt the stamp-card QR is printed at the module size for the paper.
        var doc = new ReceiptDoc { Width = 32 };
        doc.Model.Footer.StampLink = "https://example.test/s/7";
        var rows = ReceiptModel.QrRows(doc.Model.Footer.StampLink);
        Assert.NotEmpty(rows);
        // Expected side: the symbol's modules plus 8 quiet modules, times ModuleDots for
        // 32-character paper.
        int s = (rows.Count + 8) * ReceiptQr.ModuleDots(rows.Count, 32);
        byte[] r = ReceiptRenderer.Render(doc, null);
        // The first raster header in the output is the QR's. Bytes 4-5 are its width in bytes and
        // 6-7 its height in dots, low byte first.
        int at = IndexOf(r, new byte[] { 0x1D, 0x76, 0x30, 0 });
        Assert.Equal(((s + 7) / 8, s), (r[at + 4] | r[at + 5] << 8, r[at + 6] | r[at + 7] << 8));
    }

    // ------------------------------------------------------------ helpers
    static int IndexOf(byte[] hay, byte[] needle)
    {
        // Returns the first offset where needle occurs, or -1 when it does not.
        for (int i = 0; i + needle.Length <= hay.Length; i++)
            if (hay.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return -1;
    }

    /// <summary>
    /// Walks up the parent folders from the test output until one holds stubs/cups, and throws if
    /// none does.
    /// </summary>
    static string FindRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs", "cups"))) return d.FullName;
        throw new DirectoryNotFoundException("stubs/cups not found above " + AppContext.BaseDirectory);
    }

    static string Data(string name) => Path.Combine(Root, "tests", "data", "hw", name);

    // The jobs the lp stand-in got for one printer, oldest first.
    List<byte[]> Jobs(string printer)
    {
        string d = Path.Combine(_dir, "jobs", printer);
        if (!Directory.Exists(d)) return new List<byte[]>();
        // Files are ordered by the number after the first four characters of their name, so job 10
        // sorts after job 9, not after job 1.
        return Directory.GetFiles(d).OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f).Substring(4))).Select(File.ReadAllBytes).ToList();
    }

    // Starts a stubs/serial stand-in and waits for its pseudo-terminal.
    void Start(string stub, string link, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Root, "stubs", "serial", stub)) { RedirectStandardError = true };
        psi.ArgumentList.Add(link);
        foreach (var a in args) psi.ArgumentList.Add(a);
        _procs.Add(Process.Start(psi)!);
        // Polls up to 100 times at 50 ms, about five seconds, for the link the stub creates.
        for (int i = 0; i < 100 && !File.Exists(link); i++) Thread.Sleep(50);
        Assert.True(File.Exists(link), stub + " stand-in did not start (is socat installed?)");
    }

    static byte[] WaitBytes(string file, int count)
    {
        byte[] b = Array.Empty<byte>();
        for (int i = 0; i < 100; i++)
        {
            // Stops as soon as the file holds count bytes; otherwise it returns what is there
            // after about five seconds, and the caller's equality check reports the short read.
            if (File.Exists(file) && (b = File.ReadAllBytes(file)).Length >= count) break;
            Thread.Sleep(50);
        }
        return b;
    }

    // Accepts one connection and returns all it sent.
    static Task<byte[]> ReadOne(TcpListener l) => Task.Run(() =>
    {
        // Blocks until one client connects; CopyTo reads until that client closes, so the task
        // ends only after the sender hangs up.
        using var c = l.AcceptTcpClient();
        using var ms = new MemoryStream();
        c.GetStream().CopyTo(ms);
        return ms.ToArray();
    });
}
