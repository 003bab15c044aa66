using System.Text.Json;
namespace SolsaTec.Hardware;

public sealed class PrintJob
{
    public string Type = "receipt";       // receipt | raster | escpos
    public string? Target;                // empty = the receipt printer
    public int Copies = 1;
    public bool Drawer;                   // open the cash drawer with this job
    public ReceiptDoc Receipt = new ReceiptDoc();
    // raster: packed 1-bit rows, MSB first
    public byte[] Bits = Array.Empty<byte>();
    public int Width, Height, Feed = 4;
    public bool Cut = true;
    // escpos: sent as given
    public byte[] Bytes = Array.Empty<byte>();

    // JSON readers: a missing, null or wrongly typed key gives the default.
    public static string? Str(JsonElement e, string key, string? def)
    {
        if (!e.TryGetProperty(key, out JsonElement v)) return def;
        if (v.ValueKind == JsonValueKind.String) return v.GetString();
        if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
        return def;
    }

    public static int Int(JsonElement e, string key, int def)
    {
        if (!e.TryGetProperty(key, out JsonElement v)) return def;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n)) return n;
        return def;
    }

    public static bool Bool(JsonElement e, string key, bool def)
    {
        if (!e.TryGetProperty(key, out JsonElement v)) return def;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        return def;
    }
}
