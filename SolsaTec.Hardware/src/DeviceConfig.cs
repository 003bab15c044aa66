/*
 * Holds the settings for printer, cash drawer, scale and pole display, loads them from JSON and
 * writes them back. FromJson starts from the defaults set on the fields and hands the parsed root
 * to Apply. Apply overlays only the keys that are present, reading each through the PrintJob
 * helpers with the field's current value as the last argument. It edits the existing Drawer, Scale
 * and Display objects in place rather than replacing them. ToObject builds a nested dictionary
 * with the same key names Apply reads, and ToJson serialises that dictionary, so its output can be
 * passed back into FromJson.
 */
using System.Text.Json;
namespace SolsaTec.Hardware;

public sealed class DeviceConfig
{
    public string Printer = "";          // "" = system default printer
    public int PaperMm = 80;
    public DrawerConfig Drawer = new DrawerConfig();
    public ScaleConfig Scale = new ScaleConfig();
    public DisplayConfig Display = new DisplayConfig();
    public bool ScaleEnabled;
    public bool DisplayEnabled;
    public string ShopName = "";

    public static DeviceConfig FromJson(string? json)
    {
        var c = new DeviceConfig();
        // Null, empty or whitespace-only input returns the defaults; malformed JSON is not caught,
        // so JsonDocument.Parse throws to the caller.
        if (string.IsNullOrWhiteSpace(json)) return c;
        using var doc = JsonDocument.Parse(json);
        Apply(c, doc.RootElement);
        return c;
    }

    public static void Apply(DeviceConfig c, JsonElement e)
    {
        // A root that is an array, string or number leaves every default untouched.
        if (e.ValueKind != JsonValueKind.Object) return;
        c.Printer = PrintJob.Str(e, "printer", c.Printer)!;
        c.PaperMm = PrintJob.Int(e, "paperMm", c.PaperMm);
        c.ShopName = PrintJob.Str(e, "shopName", c.ShopName)!;
        c.ScaleEnabled = PrintJob.Bool(e, "scaleEnabled", c.ScaleEnabled);
        c.DisplayEnabled = PrintJob.Bool(e, "displayEnabled", c.DisplayEnabled);
        // Each section is applied only when it is a JSON object; a section given as null or as a
        // scalar is skipped whole.
        if (e.TryGetProperty("drawer", out JsonElement d) && d.ValueKind == JsonValueKind.Object)
        {
            var x = c.Drawer;
            x.Mode = PrintJob.Str(d, "mode", x.Mode)!;
            x.Cmd = PrintJob.Str(d, "cmd", x.Cmd)!;
            x.Pin = PrintJob.Str(d, "pin", x.Pin)!;
            x.OnMs = PrintJob.Int(d, "onMs", x.OnMs);
            x.OffMs = PrintJob.Int(d, "offMs", x.OffMs);
            x.CustomHex = PrintJob.Str(d, "customHex", x.CustomHex)!;
            x.WithPrint = PrintJob.Bool(d, "withPrint", x.WithPrint);
            x.Printer = PrintJob.Str(d, "printer", x.Printer)!;
            x.Port = PrintJob.Str(d, "port", x.Port)!;
            x.Baud = PrintJob.Int(d, "baud", x.Baud);
            x.Trigger = PrintJob.Str(d, "trigger", x.Trigger)!;
            x.PulseMs = PrintJob.Int(d, "pulseMs", x.PulseMs);
            x.Host = PrintJob.Str(d, "host", x.Host)!;
            x.TcpPort = PrintJob.Int(d, "tcpPort", x.TcpPort);
        }
        if (e.TryGetProperty("scale", out JsonElement s) && s.ValueKind == JsonValueKind.Object)
        {
            var q = c.Scale;
            q.Port = PrintJob.Str(s, "port", q.Port)!;
            q.Baud = PrintJob.Int(s, "baud", q.Baud);
            q.Protocol = PrintJob.Str(s, "protocol", q.Protocol)!;
            q.StableOnly = PrintJob.Bool(s, "stableOnly", q.StableOnly);
            q.Unit = PrintJob.Str(s, "unit", q.Unit)!;
            // The nested "enabled" is read after the top-level "scaleEnabled", so it wins:
            // {"scaleEnabled":true,"scale":{"enabled":false}} ends with ScaleEnabled false.
            if (s.TryGetProperty("enabled", out JsonElement enabledElem)) c.ScaleEnabled = PrintJob.Bool(s, "enabled", c.ScaleEnabled);
        }
        if (e.TryGetProperty("display", out JsonElement dm) && dm.ValueKind == JsonValueKind.Object)
        {
            var disp = c.Display;
            disp.Port = PrintJob.Str(dm, "port", disp.Port)!;
            disp.Baud = PrintJob.Int(dm, "baud", disp.Baud);
            disp.Cmd = PrintJob.Str(dm, "cmd", disp.Cmd)!;
            disp.Cols = PrintJob.Int(dm, "cols", disp.Cols);
            disp.Rows = PrintJob.Int(dm, "rows", disp.Rows);
            disp.AsciiOnly = PrintJob.Bool(dm, "asciiOnly", disp.AsciiOnly);
            disp.Welcome = PrintJob.Str(dm, "welcome", disp.Welcome)!;
            // The display flag follows the same rule as the scale: a nested "enabled" overrides
            // "displayEnabled".
            if (dm.TryGetProperty("enabled", out JsonElement dmEnabled)) c.DisplayEnabled = PrintJob.Bool(dm, "enabled", c.DisplayEnabled);
        }
    }

    public object ToObject()
    {
        // The enabled flags are written both at the top level and inside their sections with the
        // same value, so either reading path in Apply gets the same result.
        return new Dictionary<string, object?>
        {
            ["printer"] = Printer, ["paperMm"] = PaperMm, ["shopName"] = ShopName,
            ["scaleEnabled"] = ScaleEnabled, ["displayEnabled"] = DisplayEnabled,
            ["drawer"] = new Dictionary<string, object?>
            {
                ["mode"] = Drawer.Mode, ["cmd"] = Drawer.Cmd, ["pin"] = Drawer.Pin,
                ["onMs"] = Drawer.OnMs, ["offMs"] = Drawer.OffMs, ["customHex"] = Drawer.CustomHex,
                ["withPrint"] = Drawer.WithPrint, ["printer"] = Drawer.Printer,
                ["port"] = Drawer.Port, ["baud"] = Drawer.Baud, ["trigger"] = Drawer.Trigger,
                ["pulseMs"] = Drawer.PulseMs, ["host"] = Drawer.Host, ["tcpPort"] = Drawer.TcpPort
            },
            ["scale"] = new Dictionary<string, object?>
            {
                ["enabled"] = ScaleEnabled,
                ["port"] = Scale.Port, ["baud"] = Scale.Baud, ["protocol"] = Scale.Protocol,
                ["stableOnly"] = Scale.StableOnly, ["unit"] = Scale.Unit
            },
            ["display"] = new Dictionary<string, object?>
            {
                ["enabled"] = DisplayEnabled,
                ["port"] = Display.Port, ["baud"] = Display.Baud, ["cmd"] = Display.Cmd,
                ["cols"] = Display.Cols, ["rows"] = Display.Rows, ["asciiOnly"] = Display.AsciiOnly,
                ["welcome"] = Display.Welcome
            }
        };
    }

    public string ToJson()
    {
        // Serialising as object makes System.Text.Json use the runtime dictionary type, so the
        // keys become JSON property names.
        return JsonSerializer.Serialize<object>(ToObject(), new JsonSerializerOptions { WriteIndented = true });
    }
}
