/*
 * Creates and checks internal EAN-13 item codes built from a two-digit prefix, a ten-digit
 * sequence and a check digit. Pick chooses the first prefix in Prefixes that clashes with no scale
 * prefix. Next and FromBlock turn sequence numbers into codes while skipping any the caller
 * reports as taken. Assign gives such codes to products, with Codes collecting the barcodes
 * already in use and Missing finding the products that need one. The caller owns the running
 * sequence number, which Next and Assign advance through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // توليد أرقام داخلية للأصناف:
    //   علم من رقمين + تسلسل من 10 أرقام + تحقق EAN‑13.
    public static class BarcodeGen
    {
        public const string DefaultPrefix = "29";
        public const string InStorePrefix = "04";
        public const int SeqDigits = 10;
        /// <summary>
        /// Largest sequence that fits the ten sequence digits; Make rejects anything above it and
        /// Next stops there.
        /// </summary>
        public const long MaxSeq = 9999999999L; // 10 أرقام
        // أعلى تسلسل يُعدّ من النطاق الذي يولّده النظام.
        public const long GeneratedRangeSeq = 99999L;

        // رقم التحقق لرقم EAN‑13 من أول 12 رقماً (وزن 1,3).
        public static int CheckDigit(string first12)
        {
            // Weights go 1, 3, 1, … from the left over twelve digits, the same as 3, 1 from the
            // right. Example: 290000000001 gives 2×1 + 9×3 + 1×3 = 32, so the check digit is 8 and
            // the code is 2900000000018.
            if (first12 == null || first12.Length != 12)
            {
                throw new ArgumentException("12 digits expected", "first12");
            }
            int sum = 0;
            for (int i = 0; i < 12; i++)
            {
                char c = first12[i];
                if (c < '0' || c > '9')
                {
                    throw new ArgumentException("digits only", "first12");
                }
                sum += (c - '0') * (i % 2 == 0 ? 1 : 3);
            }
            return (10 - (sum % 10)) % 10;
        }

        public static bool IsEan13(string code)
        {
            if (code == null)
            {
                return false;
            }
            code = code.Trim();
            if (code.Length != 13)
            {
                return false;
            }
            foreach (char c in code)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            // Compares with the digit's numeric value, because this CheckDigit returns an int
            // rather than a char.
            return CheckDigit(code.Substring(0, 12)) == (code[12] - '0');
        }

        // رقم EAN‑13 للتداول الداخلي: يبدأ بـ 2 أو 02 أو بعلم المحل.
        public static bool IsRestricted(string code)
        {
            // Only valid EAN-13 codes qualify; the test then accepts a leading 2, a leading 02, or
            // the in-store prefix.
            if (!IsEan13(code))
            {
                return false;
            }
            code = code.Trim();
            return code[0] == '2' || code.StartsWith("02", StringComparison.Ordinal)
                || code.StartsWith(InStorePrefix, StringComparison.Ordinal);
        }

        // رقم بأحد أعلامنا وتسلسله داخل النطاق الذي يولّده النظام.
        public static bool InGeneratedRange(string code)
        {
            if (!IsEan13(code))
            {
                return false;
            }
            code = code.Trim();
            // The code must start with one of Prefixes and its ten sequence digits must read 1 to
            // GeneratedRangeSeq, so 2900000000018 (sequence 1) is in range while sequence 0 is
            // not.
            string prefix = code.Substring(0, 2);
            if (Array.IndexOf(Prefixes, prefix) < 0)
            {
                return false;
            }
            long seq;
            return long.TryParse(code.Substring(2, SeqDigits), NumberStyles.None, Inv, out seq)
                && seq >= 1 && seq <= GeneratedRangeSeq;
        }

        public static string Make(string prefix, long seq)
        {
            if (prefix == null || prefix.Length != 2 || !Digits(prefix))
            {
                throw new ArgumentException("a two-digit prefix expected", "prefix");
            }
            if (seq < 1 || seq > MaxSeq)
            {
                throw new ArgumentOutOfRangeException("seq");
            }
            // D10 pads the sequence with zeros, so the body is always the twelve digits CheckDigit
            // requires.
            string body = prefix + seq.ToString("D10", Inv);
            return body + CheckDigit(body).ToString(Inv);
        }

        // علم الميزان بعد التنظيف: أرقام فقط وأقصر من 13، وإلا "".
        public static string CleanPrefix(string scalePrefix)
        {
            string s = (scalePrefix ?? "").Trim();
            // Keeps 1 to 12 digits after trimming; null, blanks, any non-digit, or 13 or more
            // digits all give "".
            if (s.Length <= 0 || s.Length >= 13 || !Digits(s))
            {
                return "";
            }
            return s;
        }

        // يتصادم العلمان إن بدأ أحدهما بالآخر.
        public static bool Clashes(string prefix, string scalePrefix)
        {
            string s = CleanPrefix(scalePrefix);
            // Example: scale prefix 2 clashes with 29 and every other 2x prefix, but not with 04.
            // A scale prefix that cleans to "" clashes with nothing.
            if (s.Length == 0 || string.IsNullOrEmpty(prefix))
            {
                return false;
            }
            return s.StartsWith(prefix, StringComparison.Ordinal)
                || prefix.StartsWith(s, StringComparison.Ordinal);
        }

        // ترتيب تجربة الأعلام عند الاختيار.
        public static readonly string[] Prefixes = new string[]
        { "29", "28", "27", "26", "25", "24", "23", "22", "21", "20", "04" };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // أول علم من القائمة لا يتصادم مع أي علم ميزان، أو null إن لم يبق علم حر.
        // blockedBy: أعلام الميزان التي تصطدم بالعلم الافتراضي، أو كلها إن لم يوجد علم حر.
        public static string Pick(System.Collections.Generic.IEnumerable<string> scalePrefixes,
            out System.Collections.Generic.List<string> blockedBy)
        {
            // Scale prefixes are cleaned and deduplicated first, so invalid entries play no part
            // in the choice.
            System.Collections.Generic.List<string> clean =
                new System.Collections.Generic.List<string>();
            if (scalePrefixes != null)
            {
                foreach (string raw in scalePrefixes)
                {
                    string s = CleanPrefix(raw);
                    if (s.Length > 0 && !clean.Contains(s))
                    {
                        clean.Add(s);
                    }
                }
            }
            blockedBy = new System.Collections.Generic.List<string>();
            foreach (string s in clean)
            {
                if (Clashes(DefaultPrefix, s))
                {
                    blockedBy.Add(s);
                }
            }
            // Tries Prefixes in order and returns the first with no clash. Example: with scale
            // prefix 2, every 2x prefix is blocked, 04 is returned, and blockedBy is [2]; with 2
            // and 0 nothing is free and null is returned.
            foreach (string p in Prefixes)
            {
                bool free = true;
                foreach (string s in clean)
                {
                    if (Clashes(p, s))
                    {
                        free = false;
                        break;
                    }
                }
                if (free)
                {
                    return p;
                }
            }
            if (blockedBy.Count == 0)
            {
                blockedBy.AddRange(clean);
            }
            return null;
        }

        // التسلسل التالي الذي لا يأخذه كود قائم.
        public static string Next(string prefix, ref long seq, System.Func<string, bool> taken)
        {
            string code;
            do
            {
                // The sequence is advanced before each Make, so on return seq holds the number of
                // the code handed back, and skipped taken codes still use up numbers. Once MaxSeq
                // has been issued, the next call throws rather than wrapping around.
                if (seq >= MaxSeq)
                {
                    throw new InvalidOperationException("barcode sequence exhausted");
                }
                seq += 1;
                code = Make(prefix, seq);
            } while (taken != null && taken(code));
            return code;
        }

        // أكواد من كتلة تسلسل محددة حتى العدد المطلوب؛ used آخر تسلسل فُحص.
        public static List<string> FromBlock(string prefix, long first, long last, int want,
            Func<string, bool> taken, out long used)
        {
            List<string> codes = new List<string>();
            // Starting at first − 1 means an empty range reports that nothing was scanned.
            used = first - 1;
            // Stops at last, or as soon as want codes are found; numbers outside 1 to MaxSeq and
            // taken codes are scanned but yield nothing. Example: first 5, last 10, want 2, with
            // the code for 5 taken, gives codes for 6 and 7 and used 7.
            for (long seq = first; seq <= last && codes.Count < want; seq++)
            {
                used = seq;
                if (seq >= 1 && seq <= MaxSeq)
                {
                    string code = Make(prefix, seq);
                    if (taken == null || !taken(code))
                    {
                        codes.Add(code);
                    }
                }
            }
            return codes;
        }

        // الأصناف بلا باركود وليست لها أصناف فرعية.
        public static List<Product> Missing(List<Product> products)
        {
            List<Product> list = new List<Product>();
            if (products == null)
            {
                return list;
            }
            foreach (Product p in products)
            {
                // Blankness and variants are judged by Fmt.IsBlank and by ProductRules.HasVariants
                // over the whole list.
                if (Fmt.IsBlank(p.Barcode) && !ProductRules.HasVariants(products, p))
                {
                    list.Add(p);
                }
            }
            return list;
        }

        public static HashSet<string> Codes(List<Product> products)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            if (products != null)
            {
                foreach (Product p in products)
                {
                    if (!Fmt.IsBlank(p.Barcode))
                    {
                        // Stored trimmed and compared ordinally, so the codes Make returns, which
                        // have no spaces, match existing barcodes that carry padding.
                        set.Add(p.Barcode.Trim());
                    }
                }
            }
            return set;
        }

        // يعطي كل صنف مستهدف كوداً جديداً لا يتكرر.
        public static List<string> Assign(List<Product> all, List<Product> targets,
            string prefix, ref long seq)
        {
            // Each new code joins taken at once, so two targets in one call never receive the same
            // code; each target's Barcode is overwritten in place.
            HashSet<string> taken = Codes(all);
            List<string> made = new List<string>();
            foreach (Product p in targets)
            {
                string code = Next(prefix, ref seq, c => taken.Contains(c));
                taken.Add(code);
                p.Barcode = code;
                made.Add(code);
            }
            return made;
        }

        /// <summary>
        /// Accepts ASCII digits 0 to 9 only; an empty string passes, so callers check the length
        /// themselves.
        /// </summary>
        private static bool Digits(string s)
        {
            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
