using System;

namespace SolsaTec.Hardware
{
    // A QR code printed on a receipt, drawn as printer dots.
    public sealed class ReceiptQr
    {
        public string Label = "";

        // The QR cells, one string per row - '1' dark, anything else light. The quiet zone is added by Bits.
        public string[] Rows = new string[0];

        // The size of one QR module, in printer dots. A line of 40 chars or more is taken as 576 dots,
        // a narrower one as 384; the QR takes half the line at most, spread over its rows and an
        // 8-module margin, and a module is kept between 3 and 8 dots.
        public static int ModuleDots(int rows, int widthChars) => Math.Max(3, Math.Min(8, (widthChars >= 40 ? 576 : 384) / 2 / Math.Max(21, rows + 8)));

        /// <summary>
        /// Returns a square 1-bit bitmap, rows packed MSB-first, each row padded to a whole byte.
        /// For 21 rows at 6 dots, side is 174, a row is 22 bytes and the buffer is 3828 bytes.
        /// </summary>
        public byte[] Bits(int mod, out int side)
        {
            int n = Rows == null ? 0 : Rows.Length;
            // The 8 extra modules are the 4-module quiet zone on each side, left light.
            side = (n + 8) * mod;
            int bytes = (side + 7) / 8;
            byte[] buf = new byte[bytes * side];
            for (int r = 0; r < n; r++)
            {
                string line = Rows[r] ?? "";
                // Cells past the row count are dropped, so the image stays square; a short or null
                // row leaves the rest light.
                for (int c = 0; c < line.Length && c < n; c++)
                    if (line[c] == '1')
                        for (int dy = 0; dy < mod; dy++)
                        {
                            int y = (r + 4) * mod + dy;
                            for (int dx = 0; dx < mod; dx++)
                            {
                                int x = (c + 4) * mod + dx;      // + the 4-module quiet zone
                                buf[y * bytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                            }
                        }
            }
            return buf;
        }
    }
}
