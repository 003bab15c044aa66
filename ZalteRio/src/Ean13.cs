using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// EAN-13: the 12 digits printed under a bar carry a 13th (check) digit, and the
    /// first of them is not encoded in the bars at all — it is read from the parity
    /// pattern of the six digits after it. 95 modules:
    /// 101 + 6 + 01010 + 6 + 101.
    /// </summary>
    public static class Ean13
    {
        static readonly string[] Lset = {
            "0001101", "0011001", "0010011", "0111101", "0100011",
            "0110001", "0101111", "0111011", "0110111", "0001011",
        };

        static readonly string[] Parity = {
            "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
            "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL",
        };

        /// <summary>
        /// The right-hand set is the left-hand pattern with every module flipped, so R(d) always
        /// starts with 1 and ends with 0.
        /// </summary>
        static string R(int d) { return Invert(Lset[d]); }

        /// <summary>
        /// The G set is R read backwards; for 0 that turns 1110010 into 0100111, which has even
        /// parity where L has odd.
        /// </summary>
        static string G(int d)
        {
            var a = R(d).ToCharArray();
            Array.Reverse(a);
            return new string(a);
        }

        static string Invert(string s)
        {
            var a = s.ToCharArray();
            for (int i = 0; i < a.Length; i++) a[i] = a[i] == '1' ? '0' : '1';
            return new string(a);
        }

        /// <summary>Bit string for a 13-digit code; throws unless IsEan13.</summary>
        public static string Bits(string code)
        {
            // The check runs on the untrimmed text, so the trim below only matters for surrounding
            // spaces IsEan13 tolerates.
            if (!BarcodeGen.IsEan13(code)) throw new ArgumentException("a valid EAN-13 expected", "code");
            code = code.Trim();
            // The leading digit picks which of the next six are drawn from L and which from G;
            // digit 0 uses L for all six.
            string pattern = Parity[code[0] - '0'];
            var sb = new StringBuilder("101");
            for (int i = 1; i <= 6; i++)
            {
                int d = code[i] - '0';
                sb.Append(pattern[i - 1] == 'L' ? Lset[d] : G(d));
            }
            sb.Append("01010");
            // Digits 8 to 13 always use the right-hand set, whatever the leading digit.
            for (int i = 7; i <= 12; i++) sb.Append(R(code[i] - '0'));
            sb.Append("101");
            return sb.ToString();
        }

        /// <summary>Read a bit string back; null unless the guards, both sets and the
        /// check digit all agree.</summary>
        public static string Decode(string bits)
        {
            // 95 modules: guards at 0..2 and 92..94, the centre guard at 45..49, six 7-module
            // digits each side.
            if (bits == null || bits.Length != 95 || !bits.StartsWith("101", StringComparison.Ordinal)
                || bits.Substring(45, 5) != "01010" || !bits.EndsWith("101", StringComparison.Ordinal))
                return null;
            var body = new StringBuilder();
            var pattern = new StringBuilder();
            for (int i = 0; i < 6; i++)
            {
                string module = bits.Substring(3 + i * 7, 7);
                // L and G never share a pattern, so the first hit decides the set; only when L
                // misses is G tried.
                int d = Array.IndexOf(Lset, module);
                if (d >= 0) { body.Append((char)('0' + d)); pattern.Append('L'); continue; }
                d = -1;
                for (int k = 0; k < 10; k++) if (G(k) == module) d = k;
                if (d < 0) return null;
                body.Append((char)('0' + d));
                pattern.Append('G');
            }
            for (int i = 0; i < 6; i++)
            {
                string module = bits.Substring(50 + i * 7, 7);
                int d = -1;
                for (int k = 0; k < 10; k++) if (R(k) == module) d = k;
                if (d < 0) return null;
                body.Append((char)('0' + d));
            }
            // The L/G sequence must be one of the ten parity rows, or the leading digit cannot be
            // recovered.
            int first = Array.IndexOf(Parity, pattern.ToString());
            if (first < 0) return null;
            string code = ((char)('0' + first)) + body.ToString();
            // The check digit is verified last; a well-formed bar pattern with a wrong check still
            // yields null.
            return BarcodeGen.IsEan13(code) ? code : null;
        }
    }
}
