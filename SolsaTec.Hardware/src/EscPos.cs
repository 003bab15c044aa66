/*
 * Builds ESC/POS byte sequences. These include fixed commands, commands with clamped parameters,
 * cash drawer kicks, hex parsing, a test page and raster images. Each method returns a new array.
 * RasterJob composes the others in a fixed order: Init, an optional kick, left alignment, the
 * image bands, a feed, then an optional partial cut. Hex turns any byte array into readable text.
 */
using System.Globalization;
using System.Text;
namespace SolsaTec.Hardware;

public static class EscPos
{
    public const byte ESC = 0x1B, GS = 0x1D, LF = 0x0A, DLE = 0x10, DC4 = 0x14, BEL = 0x07, FS = 0x1C;
    public static readonly byte[] Init = { 0x1B, 0x40 };
    public static readonly byte[] PartialCut = { 0x1D, 0x56, 0x42, 0x00 };
    public static readonly byte[] FullCut = { 0x1D, 0x56, 0x00 };
    public static readonly byte[] BoldOn = { 0x1B, 0x45, 0x01 };
    public static readonly byte[] BoldOff = { 0x1B, 0x45, 0x00 };
    public static readonly byte[] UnderlineOn = { 0x1B, 0x2D, 0x01 };
    public static readonly byte[] UnderlineOff = { 0x1B, 0x2D, 0x00 };
    public static readonly byte[] KanjiOff = { 0x1C, 0x2E };

    /// <summary>
    /// Out-of-range values are clamped, so -1 gives left (0) and 5 gives right (2).
    /// </summary>
    public static byte[] Align(int n) => new byte[] { ESC, 0x61, (byte)Math.Max(0, Math.Min(2, n)) };
    public static byte[] Size(int width, int height)
    {
        // Each multiplier is clamped to 1..8 and stored minus one: width 2 and height 3 pack to
        // 0x12, with width in the high nibble.
        int w = Math.Max(1, Math.Min(8, width)) - 1;
        int h = Math.Max(1, Math.Min(8, height)) - 1;
        return new byte[] { GS, 0x21, (byte)((w << 4) | h) };
    }
    /// <summary>
    /// Clamped into one byte, so a negative index sends table 0.
    /// </summary>
    public static byte[] CodePageTable(int n) => new byte[] { ESC, 0x74, (byte)Math.Max(0, Math.Min(255, n)) };
    // ESC d n : feed n lines from the current position, no cutter motion.
    public static byte[] FeedLines(int n) => new byte[] { ESC, 0x64, (byte)Math.Max(0, Math.Min(255, n)) };
    // ESC M n : select the character font. 0 = Font A (default), 1 = Font B.
    public static byte[] Font(int n) => new byte[] { ESC, 0x4D, n != 0 ? (byte)1 : (byte)0 };

    public static byte[] Line(string text, Encoding? enc)
    {
        // Null text gives a bare line feed; with no encoding, ASCII is used, which turns non-ASCII
        // characters into '?'.
        byte[] b = (enc ?? Encoding.ASCII).GetBytes(text ?? "");
        var o = new byte[b.Length + 1];
        Buffer.BlockCopy(b, 0, o, 0, b.Length);
        o[b.Length] = LF;
        return o;
    }

    // Cash drawer kick. pin: pin2 | pin5 | both. onMs/2, offMs/2 for ESC p.
    public static byte[] DrawerKick(string cmd, string pin, int onMs, int offMs, string customHex)
    {
        // ESC p counts in 2 ms units clamped to 1..255: onMs 50 gives 25, 0 gives 1, and 1000
        // gives 255.
        byte t1 = (byte)Math.Max(1, Math.Min(255, onMs / 2));
        byte t2 = (byte)Math.Max(1, Math.Min(255, offMs / 2));
        var o = new List<byte>();
        switch (cmd)
        {
            case "dle_dc4":
            {
                // The DLE DC4 pulse is in 100 ms units, clamped to 1..8: onMs 50 gives 1, 300
                // gives 3 and 2000 gives 8.
                byte pulseUnit = (byte)Math.Max(1, Math.Min(8, (onMs / 100) < 1 ? 1 : (onMs / 100)));
                // A pin value other than pin2, pin5 or both adds nothing here or in the ESC p
                // branch, giving an empty kick.
                if (pin == "pin2" || pin == "both") o.AddRange(new byte[] { DLE, DC4, 1, 0, pulseUnit });
                if (pin == "pin5" || pin == "both") o.AddRange(new byte[] { DLE, DC4, 1, 1, pulseUnit });
                break;
            }
            case "bel":
                o.Add(BEL);
                break;
            case "custom":
                o.AddRange(ParseHex(customHex));
                break;
            // Unrecognised command names also fall into this ESC p form.
            default: // esc_p, death_1, death_2 share the ESC p shape
                if (pin == "pin2" || pin == "both") o.AddRange(new byte[] { ESC, 0x70, 0, t1, t2 });
                if (pin == "pin5" || pin == "both") o.AddRange(new byte[] { ESC, 0x70, 1, t1, t2 });
                break;
        }
        return o.ToArray();
    }

    public static byte[] ParseHex(string? s)
    {
        var o = new List<byte>();
        if (s == null) return o.ToArray();
        // Commas and 0x prefixes become spaces, so "1B,70 0x00 19" gives 1B 70 00 19. Only spaces
        // split tokens, so tab- or newline-separated text stays joined.
        foreach (string tok in s.Replace(",", " ").Replace("0x", " ").Replace("0X", " ").Split(' '))
        {
            string t = tok.Trim();
            if (t.Length == 0) continue;
            // Tokens that are not valid hex or exceed FF are dropped without error.
            try { o.Add(Convert.ToByte(t, 16)); } catch { }
        }
        return o.ToArray();
    }

    public static byte[] WithPrint(byte[] kick)
    {
        var o = new List<byte>();
        o.AddRange(Init);
        // A null kick still yields Init followed by a line feed.
        o.AddRange(kick ?? new byte[0]);
        o.Add(LF);
        return o.ToArray();
    }

    public static byte[] TestPage(DateTime now)
    {
        var o = new List<byte>();
        o.AddRange(Init);
        o.AddRange(Align(1));
        o.AddRange(Encoding.ASCII.GetBytes("SolsaTec RAW TEST\n"));
        // The invariant culture keeps the timestamp format the same whatever the machine locale.
        o.AddRange(Encoding.ASCII.GetBytes(now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\n"));
        // The blank lines feed the text past the cutter before the cut.
        o.AddRange(Encoding.ASCII.GetBytes("If you can read this, raw ESC/POS works.\n\n\n\n"));
        o.AddRange(PartialCut);
        return o.ToArray();
    }

    // GS v 0 raster image command. Bits are MSB-first, 1 bit = black. Width
    // is at most 2040 dots; a taller image is split into chunks of at most
    // bandRows rows. Rows must already be packed to the byte boundary.
    public static byte[] Raster(byte[] bits, int width, int height, int bandRows = 256)
    {
        // An empty image produces no bytes rather than a command header with zero size.
        if (width <= 0 || height <= 0) return new byte[0];
        if (width > 2040) throw new ArgumentOutOfRangeException(nameof(width), "raster wider than 2040 dots");
        // Rows are padded to whole bytes: a width of 385 dots needs 49 bytes per row.
        int rowBytes = (width + 7) / 8;
        if (bits == null || bits.Length < rowBytes * height)
            throw new ArgumentException("raster bits too short for " + width + "x" + height);
        // A band size below 1 sends the whole image as one band.
        if (bandRows < 1) bandRows = height;
        // The capacity allows 8 header bytes per band on top of the pixel data.
        var o = new List<byte>(rowBytes * height + 8 * (height / bandRows + 1));
        for (int y = 0; y < height; y += bandRows)
        {
            // Example: height 600 with bands of 256 gives bands of 256, 256 and 88 rows.
            int rows = Math.Min(bandRows, height - y);
            o.Add(GS); o.Add(0x76); o.Add(0x30); o.Add(0x00);
            // Row width in bytes and band height in rows are each written low byte first.
            o.Add((byte)(rowBytes & 0xFF)); o.Add((byte)(rowBytes >> 8));
            o.Add((byte)(rows & 0xFF)); o.Add((byte)(rows >> 8));
            // Each band copies its rows starting at byte offset y times rowBytes.
            for (int i = 0; i < rows * rowBytes; i++) o.Add(bits[y * rowBytes + i]);
        }
        return o.ToArray();
    }

    // Full job framing: init, optional drawer kick, left alignment, the
    // raster itself, line feed past the cut knife, then a partial cut.
    public static byte[] RasterJob(byte[] bits, int width, int height, int feedLines, bool cut, byte[] drawerKick)
    {
        var o = new List<byte>();
        o.AddRange(Init);
        // The kick goes before the image, so the drawer fires as printing starts.
        if (drawerKick != null && drawerKick.Length > 0) o.AddRange(drawerKick);
        o.AddRange(Align(0));
        // Uses the default band size; size or length errors from Raster propagate out of the job.
        o.AddRange(Raster(bits, width, height));
        if (feedLines > 0) o.AddRange(FeedLines(feedLines));
        if (cut) o.AddRange(PartialCut);
        return o.ToArray();
    }

    public static string Hex(byte[] b)
    {
        if (b == null) return "";
        var sb = new StringBuilder(b.Length * 3);
        // Produces upper-case pairs separated by spaces, such as "1B 40", with the trailing space
        // trimmed.
        foreach (byte x in b) { sb.Append(x.ToString("X2", CultureInfo.InvariantCulture)); sb.Append(' '); }
        return sb.ToString().Trim();
    }
}
