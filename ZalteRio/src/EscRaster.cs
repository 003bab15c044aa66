// thermal rasterizer. converts a black-on-white receipt into a
// 1-bit raster with gs v 0 commands.
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Turns gray pixels into ESC/POS printer bytes: ToBits dithers them to 1-bit rows, Bands wraps
    /// those rows in GS v 0 commands, and Job adds reset, feed and cut around them.
    /// </summary>
    public static class EscRaster
    {
        public const int Dpi = 203;
        public const string TextOnlyDriver = "Generic / Text Only";

        /// <summary>
        /// Spaces and case are ignored, so "GENERIC/TEXT ONLY" matches; null or blank input gives
        /// false.
        /// </summary>
        public static bool IsTextOnlyDriver(string driver)
        {
            if (string.IsNullOrWhiteSpace(driver)) return false;
            return driver.Replace(" ", "").ToLowerInvariant() == "generic/textonly";
        }

        /// <summary>
        /// Paper 58 mm or narrower gives 384 dots, up to 82 mm gives 576, and anything wider gives
        /// 832.
        /// </summary>
        public static int HeadDots(double paperMm)
        {
            if (paperMm <= 58) return 384;
            if (paperMm <= 82) return 576;
            return 832;
        }

        public static double DotsToMm(int dots) { return dots * 25.4 / Dpi; }
        /// <summary>
        /// At 203 dpi, 80 mm is 80*203/25.4 = 639.37, which rounds to 639 dots.
        /// </summary>
        public static int MmToDots(double mm) { return (int)Math.Round(mm * Dpi / 25.4); }

        // gray bitmap as width*height bytes, top to bottom, 0 black 255 white.
        // floyd steinberg error diffusion down to 1 bit per dot.
        public static byte[] ToBits(byte[] gray, int width, int height, int threshold)
        {
            if (width <= 0 || height <= 0) return new byte[0];
            if (gray == null || gray.Length < width * height)
                throw new ArgumentException("gray is shorter than " + width + "x" + height);

            // Rows are padded to whole bytes, so a width of 500 dots needs 63 bytes per row.
            int bytesPerRow = (width + 7) / 8;
            byte[] bits = new byte[bytesPerRow * height];
            // Both error rows have one spare slot at each end, so x-1 and x+1 stay in range; cur
            // holds the error carried into the current row.
            int[] cur = new int[width + 2], next = new int[width + 2];

            for (int row = 0; row < height; row++)
            {
                for (int x = 0; x < width; x++)
                {
                    int want = gray[row * width + x] + cur[x + 1];
                    bool dark = want < threshold;
                    int err = want - (dark ? 0 : 255);
                    if (dark)
                        bits[row * bytesPerRow + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                    if (err != 0)
                    {
                        // Spreads 7/16 of the error to the right and 3/16, 5/16 and 1/16 to the
                        // row below; integer division truncates, so err=-100 gives -43, -18, -31
                        // and -6.
                        cur[x + 2] += err * 7 / 16;
                        next[x]    += err * 3 / 16;
                        next[x + 1] += err * 5 / 16;
                        next[x + 2] += err / 16;
                    }
                }
                var swap = cur; cur = next; next = swap;
                // Clearing after the swap makes the row after next start with no carried error.
                Array.Clear(next, 0, next.Length);
            }
            return bits;
        }

        public static byte[] Bands(byte[] bits, int width, int height, int bandRows)
        {
            if (width <= 0 || height <= 0) return new byte[0];
            // 2040 dots is 255 bytes per row.
            if (width > 2040) throw new ArgumentOutOfRangeException("width", "raster wider than 2040 dots");
            int bytesPerRow = (width + 7) / 8;
            if (bits == null || bits.Length < bytesPerRow * height)
                throw new ArgumentException("raster bits too short for " + width + "x" + height);
            // A band size below 1 sends the whole image as one band.
            if (bandRows < 1) bandRows = height;

            var o = new List<byte>(bytesPerRow * height + 8 * (height / bandRows + 1));
            for (int y = 0; y < height; y += bandRows)
            {
                int n = Math.Min(bandRows, height - y);
                // The GS v 0 header is followed by the row byte count and the band row count, each
                // as two bytes, low byte first.
                o.Add(0x1D); o.Add((byte)'v'); o.Add(0x30); o.Add(0x00);
                o.Add((byte)(bytesPerRow & 0xFF)); o.Add((byte)(bytesPerRow >> 8));
                o.Add((byte)(n & 0xFF)); o.Add((byte)(n >> 8));
                for (int i = 0; i < n * bytesPerRow; i++)
                    o.Add(bits[y * bytesPerRow + i]);
            }
            return o.ToArray();
        }

        public static int BandCount(int height, int bandRows)
        {
            if (height <= 0) return 0;
            if (bandRows < 1) return 1;
            // Ceiling division: a height of 100 with 24-row bands gives 5 bands.
            return (height + bandRows - 1) / bandRows;
        }

        public static byte[] Job(byte[] bits, int width, int height, int bandRows,
                                 int feedLines, bool cut, byte[] lead)
        {
            var o = new List<byte>();
            // ESC @ resets the printer first, so the lead bytes and the left alignment set by ESC
            // a 0 take effect after the reset.
            o.Add(0x1B); o.Add((byte)'@');
            if (lead != null && lead.Length > 0) o.AddRange(lead);
            o.Add(0x1B); o.Add(0x61); o.Add(0x00);
            o.AddRange(Bands(bits, width, height, bandRows));
            if (feedLines > 0) { o.Add(0x1B); o.Add((byte)'d'); o.Add((byte)Math.Min(255, feedLines)); }
            // GS V with m=66 and n=0 is the feed-and-cut form.
            if (cut) { o.Add(0x1D); o.Add((byte)'V'); o.Add(0x42); o.Add(0x00); }
            return o.ToArray();
        }
    }
}
