/*
 * Builds a QR symbol from text and renders it as an SVG path. Encode turns the text into UTF-8
 * bytes and picks the first version whose Capacity fits. The constructor then draws the function
 * patterns, places the codewords, chooses a mask and writes the format bits, in that order.
 * Codewords builds the bit stream, splits it into blocks and appends interleaved Reed-Solomon
 * check bytes. _m holds the module colours and _fixed marks the modules that placement and masking
 * must skip, so the patterns have to be drawn before DrawCodewords runs. QrEncoder copies the
 * finished grid out for callers that want a plain array.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Small QR encoder: byte mode, versions 1 to 15, error correction level L, M or H,
    /// rendered as SVG.
    /// </summary>
    public sealed class QrCode
    {
        /// <summary>
        /// Tables are indexed by [level, version-1], where level 0 is L, level 1 is M and level 2 is H.
        /// </summary>
        private static readonly int[] TotalCodewords = new int[] { 26, 44, 70, 100, 134, 172, 196, 242, 292, 346, 404, 466, 532, 581, 655 };
        /// <summary>
        /// Multiply a level's check bytes per block by its block count and subtract that from
        /// TotalCodewords to get the data bytes; Capacity and Codewords both use that difference.
        /// </summary>
        private static readonly int[,] EccPerBlock = new int[,] { { 7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22 },
            { 10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24 }, { 17, 28, 22, 16, 22, 28, 26, 26, 24, 28, 24, 28, 22, 24, 24 } };
        /// <summary>
        /// Blocks splits the data bytes into that many groups, and each group gets its own
        /// EccPerBlock check bytes.
        /// </summary>
        private static readonly int[,] Blocks = new int[,] { { 1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6 },
            { 1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10 }, { 1, 1, 2, 4, 4, 4, 5, 6, 8, 8, 11, 11, 16, 16, 18 } };

        public readonly int Size;
        public int Version;
        /// <summary>
        /// Set once in the constructor to the mask with the lowest Penalty; the same number is
        /// written into the format bits.
        /// </summary>
        public int Mask;
        /// <summary>
        /// Index into the level tables: 0, 1 or 2.
        /// </summary>
        public int Level;

        private readonly bool[,] _m;       // [y, x]
        private readonly bool[,] _fixed;   // function modules, never masked or overwritten

        public bool this[int x, int y]
        {
            // Coordinates outside the grid read as light. Note that this indexer takes (x, y)
            // while the storage is [y, x].
            get { return x >= 0 && y >= 0 && x < Size && y < Size && _m[y, x]; }
        }

        /// <summary>Data bytes that fit, after the mode and length header.</summary>
        public static int Capacity(int version, int level)
        {
            // The 2 bytes are the 4-bit mode, the 8-bit length and the 4-bit terminator, rounded
            // up; from version 10 the length takes 16 bits, so 3 bytes. Version 1-L gives 26 - 7 - 2 = 17 bytes.
            return TotalCodewords[version - 1] - EccPerBlock[level, version - 1] * Blocks[level, version - 1] - (version < 10 ? 2 : 3);
        }

        /// <summary>Smallest version that holds the text; null when it is too long.</summary>
        public static QrCode Encode(string text, int level = 0)
        {
            // Null text encodes as zero bytes, which fits version 1 at any level.
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            for (int version = 1; version <= 15; version++)
                if (data.Length <= Capacity(version, level))
                    return new QrCode(version, level, data);
            // Returns null rather than throwing; QrEncoder turns this into an exception.
            return null;
        }

        private QrCode(int version, int level, byte[] data)
        {
            Version = version;
            Level = level;
            // Version 1 is 21 modules wide and version 15 is 77.
            Size = version * 4 + 17;
            _m = new bool[Size, Size];
            _fixed = new bool[Size, Size];
            // The order matters. The patterns must mark _fixed before DrawCodewords skips those
            // modules. DrawFormat(Mask) has to come last because BestMask leaves the last trial's
            // format bits behind.
            DrawPatterns();
            DrawCodewords(Codewords(version, level, data));
            Mask = BestMask();
            ApplyMask(Mask);
            DrawFormat(Mask);
        }

        private static byte[] Codewords(int version, int level, byte[] data)
        {
            int total = TotalCodewords[version - 1];
            int ecc = EccPerBlock[level, version - 1];
            int blocks = Blocks[level, version - 1];
            // Example for version 5 at level H: 134 total codewords minus 4 blocks of 22 check
            // bytes leaves 46 data bytes.
            int dataLen = total - ecc * blocks;

            List<bool> bits = new List<bool>();
            AppendBits(bits, 4, 4);                 // byte mode
            // The length field is 8 bits up to version 9 and 16 bits from version 10.
            AppendBits(bits, data.Length, version < 10 ? 8 : 16);
            foreach (byte b in data) AppendBits(bits, b, 8);
            int capacity = dataLen * 8;
            // The terminator is up to 4 zero bits, and fewer when the data already fills or nearly
            // fills the capacity.
            AppendBits(bits, 0, Math.Min(4, capacity - bits.Count));
            while (bits.Count % 8 != 0) bits.Add(false);
            // Pad bytes alternate between 0xEC and the value the XOR with 0xFD produces, until the
            // data length is reached.
            for (int pad = 0xEC; bits.Count < capacity; pad ^= 0xFD) AppendBits(bits, pad, 8);

            byte[] bytes = new byte[dataLen];
            // Packs bits most significant first; the list never exceeds dataLen bytes because
            // Encode already checked Capacity.
            for (int i = 0; i < bits.Count; i++)
                if (bits[i]) bytes[i >> 3] |= (byte)(0x80 >> (i & 7));

            // The last longCount blocks get one extra byte. For the 46 bytes in 4 blocks above,
            // shortLen is 11 and longCount is 2, so the blocks run 11, 11, 12, 12.
            int shortLen = dataLen / blocks, longCount = dataLen % blocks;
            List<byte[]> dataBlocks = new List<byte[]>();
            List<byte[]> eccBlocks = new List<byte[]>();
            int offset = 0;
            for (int b = 0; b < blocks; b++)
            {
                int len = shortLen + (b >= blocks - longCount ? 1 : 0);
                byte[] block = new byte[len];
                Array.Copy(bytes, offset, block, 0, len);
                offset += len;
                dataBlocks.Add(block);
                // Each block's check bytes are computed over that block alone.
                eccBlocks.Add(ReedSolomon(block, ecc));
            }

            List<byte> result = new List<byte>();
            // Interleaving takes byte i from each block in turn. i runs to shortLen inclusive so
            // that the extra last byte of the long blocks is included, and short blocks are
            // skipped at that index.
            for (int i = 0; i <= shortLen; i++)
                for (int b = 0; b < blocks; b++)
                    if (i < dataBlocks[b].Length) result.Add(dataBlocks[b][i]);
            // Check bytes follow, interleaved the same way; every check block has exactly ecc
            // bytes.
            for (int i = 0; i < ecc; i++)
                for (int b = 0; b < blocks; b++)
                    result.Add(eccBlocks[b][i]);
            return result.ToArray();
        }

        private static void AppendBits(List<bool> bits, int value, int count)
        {
            // Appends the low count bits of value, most significant first; a count of zero adds
            // nothing.
            for (int i = count - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0);
        }

        private static byte[] ReedSolomon(byte[] data, int degree)
        {
            // The generator is stored without its leading coefficient, which is always 1. Starting
            // from the constant 1, each pass multiplies by (x + root) and then doubles root,
            // giving degree factors over successive powers of 2.
            byte[] generator = new byte[degree];
            generator[degree - 1] = 1;
            int root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < degree; j++)
                {
                    generator[j] = Mul(generator[j], (byte)root);
                    if (j + 1 < degree) generator[j] ^= generator[j + 1];
                }
                root = Mul((byte)root, 2);
            }

            // Polynomial long division: each data byte XORed with the leading remainder term gives
            // a factor, and the generator times that factor is subtracted after the remainder
            // shifts one place left. What remains are the check bytes.
            byte[] remainder = new byte[degree];
            foreach (byte b in data)
            {
                byte factor = (byte)(b ^ remainder[0]);
                Array.Copy(remainder, 1, remainder, 0, degree - 1);
                remainder[degree - 1] = 0;
                for (int i = 0; i < degree; i++) remainder[i] ^= Mul(generator[i], factor);
            }
            return remainder;
        }

        /// <summary>Multiplication in GF(256) over 0x11D.</summary>
        private static byte Mul(byte x, byte y)
        {
            // Shift-and-add multiplication: z doubles at each step and is reduced by the field
            // polynomial whenever it overflows 8 bits, and x is added for each set bit of y, taken
            // from the top.
            int z = 0;
            for (int i = 7; i >= 0; i--)
            {
                z = (z << 1) ^ ((z >> 7) * 0x11D);
                z ^= ((y >> i) & 1) * x;
            }
            return (byte)z;
        }

        /// <summary>
        /// Once a module is marked fixed it stays fixed; later calls can still change its colour,
        /// as DrawFormat does.
        /// </summary>
        private void Set(int x, int y, bool on, bool fix)
        {
            _m[y, x] = on;
            if (fix) _fixed[y, x] = true;
        }

        private void DrawPatterns()
        {
            // The timing lines alternate dark and light along row and column 6; the finders drawn
            // afterwards overwrite their ends.
            for (int i = 0; i < Size; i++)
            {
                Set(6, i, i % 2 == 0, true);
                Set(i, 6, i % 2 == 0, true);
            }
            // Finder centres sit 3 modules in from three of the corners.
            Finder(3, 3);
            Finder(Size - 4, 3);
            Finder(3, Size - 4);

            // Alignment centres sit on every pair of positions; the three corner combinations that
            // fall on finders are skipped.
            int[] pos = Alignment(Version);
            // Example: version 2 gives centres 6 and 18, so only the pattern at (18, 18) is drawn;
            // version 7 gives 6, 22 and 38, so six of the nine combinations are drawn.
            int last = pos.Length - 1;
            for (int i = 0; i < pos.Length; i++)
                for (int j = 0; j < pos.Length; j++)
                {
                    if ((i == 0 && j == 0) || (i == 0 && j == last) || (i == last && j == 0)) continue;
                    // A 5 by 5 block whose ring at distance 1 is light, leaving a dark centre and
                    // a dark outer border.
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                            Set(pos[i] + dx, pos[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1, true);
                }

            // Drawing the format bits now, with a placeholder mask, marks those modules fixed so
            // codewords are not placed on them.
            DrawFormat(0);
            // From version 7 the version number and its BCH(18,6) remainder sit beside two finders.
            int ver = Version;
            // Twelve shift-and-reduce steps leave the 12-bit remainder of the version number,
            // which is appended below it to make 18 bits.
            for (int i = 0; i < 12; i++) ver = (ver << 1) ^ ((ver >> 11) * 0x1F25);
            for (int i = 0; Version >= 7 && i < 18; i++)
            {
                bool on = (((Version << 12 | ver) >> i) & 1) != 0;
                // Bit i goes to column offset i mod 3 and row i / 3 of a 3 by 6 block beside the
                // top-right finder, and to the transposed position beside the bottom-left one.
                Set(Size - 11 + i % 3, i / 3, on, true);
                Set(i / 3, Size - 11 + i % 3, on, true);
            }
            // A single module that is always dark, beside the bottom-left finder.
            Set(8, Size - 8, true, true);
        }

        private static int[] Alignment(int version)
        {
            // Version 1 has no alignment patterns.
            if (version == 1) return new int[0];
            // Spacing is even and equal from the last centre (v*4+10) back; the first is always 6.
            int n = version / 7 + 2, step = (version * 8 + n * 3 + 5) / (n * 4 - 4) * 2;
            int[] pos = new int[n];
            pos[0] = 6;
            for (int i = n - 1; i >= 1; i--) pos[i] = version * 4 + 10 - (n - 1 - i) * step;
            return pos;
        }

        private void Finder(int cx, int cy)
        {
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    int x = cx + dx, y = cy + dy;
                    // Clipping drops the separator ring where it would fall off the symbol, which
                    // happens on the outer sides of every finder.
                    if (x < 0 || y < 0 || x >= Size || y >= Size) continue;
                    int dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    // Chebyshev distances 0 and 1 give the dark 3 by 3 centre and 3 gives the dark
                    // ring; 2 and 4 give the light rings between and around them.
                    Set(x, y, dist != 2 && dist != 4, true);
                }
        }

        private void DrawFormat(int mask)
        {
            // Level bits are 01 for L, 00 for M and 10 for H.
            int data = (new[] { 1, 0, 2 }[Level] << 3) | mask;
            int rem = data;
            for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
            // The 5 format data bits gain a 10-bit remainder from the same shift-and-reduce loop,
            // and the 15 bits are XORed with a fixed mask before they are placed.
            int bits = ((data << 10) | rem) ^ 0x5412;

            // First copy: bits 0 to 8 run down column 8 and bits 9 to 14 run along row 8 around
            // the top-left finder, skipping the timing row and column 6.
            for (int i = 0; i <= 5; i++) Set(8, i, ((bits >> i) & 1) != 0, true);
            Set(8, 7, ((bits >> 6) & 1) != 0, true);
            Set(8, 8, ((bits >> 7) & 1) != 0, true);
            Set(7, 8, ((bits >> 8) & 1) != 0, true);
            for (int i = 9; i < 15; i++) Set(14 - i, 8, ((bits >> i) & 1) != 0, true);

            // Second copy: bits 0 to 7 run along row 8 at the right edge, and bits 8 to 14 run
            // down column 8 at the bottom.
            for (int i = 0; i < 8; i++) Set(Size - 1 - i, 8, ((bits >> i) & 1) != 0, true);
            for (int i = 8; i < 15; i++) Set(8, Size - 15 + i, ((bits >> i) & 1) != 0, true);
            Set(8, Size - 8, true, true);
        }

        private void DrawCodewords(byte[] cw)
        {
            int bit = 0;
            // Column pairs are visited from right to left; column 6 holds timing, so the pair that
            // would start there moves to 5.
            for (int right = Size - 1; right >= 1; right -= 2)
            {
                if (right == 6) right = 5;
                // The direction alternates for each pair and stays alternating across the skipped
                // column. With Size 21, right = 20 goes up and 18 goes down, and after the jump 5
                // goes down and 3 goes up.
                bool upward = ((right + 1) & 2) == 0;
                for (int vert = 0; vert < Size; vert++)
                    for (int j = 0; j < 2; j++)
                    {
                        int x = right - j;
                        int y = upward ? Size - 1 - vert : vert;
                        // Once all codeword bits are placed, the remaining free modules stay
                        // light.
                        if (!_fixed[y, x] && bit < cw.Length * 8)
                        {
                            _m[y, x] = ((cw[bit >> 3] >> (7 - (bit & 7))) & 1) != 0;
                            bit++;
                        }
                    }
            }
        }

        private static bool MaskBit(int mask, int x, int y)
        {
            switch (mask)
            {
                // x is the column and y the row; a true result inverts that module.
                case 0: return (x + y) % 2 == 0;
                case 1: return y % 2 == 0;
                case 2: return x % 3 == 0;
                case 3: return (x + y) % 3 == 0;
                case 4: return (x / 3 + y / 2) % 2 == 0;
                case 5: return x * y % 2 + x * y % 3 == 0;
                case 6: return (x * y % 2 + x * y % 3) % 2 == 0;
                default: return ((x + y) % 2 + x * y % 3) % 2 == 0;
            }
        }

        private void ApplyMask(int mask)
        {
            // This is an XOR with the pattern, so applying the same mask twice restores the grid;
            // BestMask relies on that.
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    if (!_fixed[y, x] && MaskBit(mask, x, y)) _m[y, x] = !_m[y, x];
        }

        private int BestMask()
        {
            int best = 0;
            long lowest = long.MaxValue;
            // Each trial applies a mask with its format bits, scores the result and then undoes
            // the mask; on a tie the lower mask number is kept.
            for (int mask = 0; mask < 8; mask++)
            {
                ApplyMask(mask);
                DrawFormat(mask);
                long penalty = Penalty();
                ApplyMask(mask);
                if (penalty < lowest)
                {
                    lowest = penalty;
                    best = mask;
                }
            }
            return best;
        }

        private long Penalty()
        {
            long penalty = 0;

            // Rows: a run of 5 equal modules adds 3, and each module beyond that adds 1.
            for (int y = 0; y < Size; y++)
            {
                int run = 0;
                bool prev = false;
                for (int x = 0; x < Size; x++)
                {
                    bool cur = _m[y, x];
                    if (x > 0 && cur == prev)
                    {
                        run++;
                        if (run == 5) penalty += 3;
                        else if (run > 5) penalty++;
                    }
                    else run = 1;
                    prev = cur;
                }
            }

            for (int x = 0; x < Size; x++)
            {
                int run = 0;
                bool prev = false;
                for (int y = 0; y < Size; y++)
                {
                    bool cur = _m[y, x];
                    if (y > 0 && cur == prev)
                    {
                        run++;
                        if (run == 5) penalty += 3;
                        else if (run > 5) penalty++;
                    }
                    else run = 1;
                    prev = cur;
                }
            }

            // Every 2 by 2 block of one colour adds 3; overlapping blocks are counted separately.
            for (int y = 0; y < Size - 1; y++)
                for (int x = 0; x < Size - 1; x++)
                {
                    bool c = _m[y, x];
                    if (c == _m[y, x + 1] && c == _m[y + 1, x] && c == _m[y + 1, x + 1]) penalty += 3;
                }

            int dark = 0;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    if (_m[y, x]) dark++;
            int total = Size * Size;
            // k counts the whole 5% steps by which the dark share is away from 50%, less one. With
            // 441 modules and 200 dark, the gap is 410 and (410 + 440) / 441 gives 1, so k is 0
            // and nothing is added.
            int k = (Math.Abs(dark * 20 - total * 10) + total - 1) / total - 1;
            penalty += Math.Max(0, k) * 10;
            return penalty;
        }

        public string Svg(int border = 4)
        {
            StringBuilder sb = new StringBuilder();
            // The border adds a quiet zone of light modules on each side of the viewBox.
            int dim = Size + border * 2;
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(dim).Append(' ').Append(dim)
              .Append("\" shape-rendering=\"crispEdges\" role=\"img\"><rect width=\"100%\" height=\"100%\" fill=\"#fff\"/><path fill=\"#000\" d=\"");
            // Each dark module becomes its own unit square in a single path, offset by the border.
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    if (_m[y, x])
                        sb.Append('M').Append(x + border).Append(',').Append(y + border).Append("h1v1h-1z");
            sb.Append("\"/></svg>");
            return sb.ToString();
        }
    }

    /// <summary>QrCode's modules as a [y, x] grid without the quiet zone, at level M or H.</summary>
    public static class QrEncoder
    {
        /// <summary>
        /// Any level other than H encodes at M, so level L cannot be reached from here.
        /// </summary>
        public static bool[,] Encode(string text, QrLevel level = QrLevel.M)
        {
            QrCode q = QrCode.Encode(text, level == QrLevel.H ? 2 : 1);
            // Unlike QrCode.Encode, text that is too long throws instead of returning null.
            if (q == null) throw new ArgumentException("text too long for a QR code");
            bool[,] grid = new bool[q.Size, q.Size];
            // Copies through the indexer, whose (x, y) order is swapped relative to the [y, x]
            // result.
            for (int y = 0; y < q.Size; y++)
                for (int x = 0; x < q.Size; x++) grid[y, x] = q[x, y];
            return grid;
        }
    }
}
