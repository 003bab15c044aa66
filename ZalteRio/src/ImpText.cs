using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>
    /// What actually comes out of a cashier's machine: UTF-8 with a byte-order mark from
    /// Excel's "CSV", UTF-16 from Notepad and Excel's "Unicode Text", a Windows code page
    /// from anything older, and numbers typed in Arabic-Indic, Eastern Arabic or western
    /// digits. This turns all of them into text, numbers and dates.
    /// </summary>
    public static class ImpText
    {
        // Bytes 0x80 upwards of each Windows code page, in order. Bytes CP1252 leaves
        // undefined read as the replacement character.
        static readonly string Cp1256 =
            "€پ‚ƒ„…†‡ˆ‰ٹ‹Œچژڈگ‘’“”•–—ک™ڑ›œ\u200C\u200Dں\u00A0،¢£¤¥¦§¨©ھ«¬\u00AD®¯°±²³´µ¶·¸¹؛»¼½¾؟ہءآأؤإئابةتثجحخدذرزسشصض×طظعغـفقكàلâمنهوçèéêëىيîïًٌٍَôُِ÷ّùْûü\u200E\u200Fے";

        static readonly string Cp1252 =
            "€�‚ƒ„…†‡ˆ‰Š‹Œ�Ž��‘’“”•–—˜™š›œ�žŸ\u00A0¡¢£¤¥¦§¨©ª«¬\u00AD®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖ×ØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõö÷øùúûüýþÿ";

        /// <summary>A catalogue line in the given locale, formatted with the arguments if any.</summary>
        public static string T(string locale, string key, params object[] args)
        {
            string s;
            if (string.IsNullOrEmpty(locale)) s = L.T(key);
            else { var strings = L.For(locale); s = strings != null ? strings.T(key) : L.T(key); }
            // A key with no translation is shown as the key itself.
            if (s == null) s = key;
            if (args == null || args.Length == 0) return s;
            // A line whose placeholders do not match the arguments is returned unformatted rather
            // than throwing.
            try { return string.Format(CultureInfo.InvariantCulture, s, args); }
            catch (FormatException) { return s; }
        }

        // Which UTF-16 a byte stream is: a BOM settles it, otherwise a Latin file holds a
        // zero in every second byte and an Arabic one a 0x06 in every second byte - once the
        // window is big enough that this is statistics, not a guess.
        public static int Utf16Order(byte[] b)
        {
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return 1;
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return 2;
            // At most the first 4000 bytes are sampled, rounded down to an even count so each step
            // reads a full pair. Under four bytes there is nothing to judge and the answer is 0,
            // meaning not UTF-16.
            int n = Math.Min(b.Length, 4000) & ~1;
            if (n < 4) return 0;
            int zLo = 0, zHi = 0;
            for (int i = 0; i < n; i += 2) { if (b[i] == 0) zLo++; if (b[i + 1] == 0) zHi++; }
            int halves = n / 2, arLo = 0, arHi = 0;
            for (int i = 0; i < n; i += 2)
            {
                if (b[i] == 0x06) arLo++;
                if (b[i + 1] == 0x06) arHi++;
            }
            // Little-endian needs at least 70% of the high bytes to be zero or 0x06 and under 10%
            // of the low bytes zero. For 100 bytes (50 pairs) that is 35 or more high bytes and
            // fewer than 5 zero low bytes.
            if ((zHi + arHi) * 10 >= halves * 7 && zLo * 10 < halves) return 1;
            if ((zLo + arLo) * 10 >= halves * 7 && zHi * 10 < halves) return 2;
            return 0;
        }

        public static string Decode(byte[] b, out string encoding)
        {
            // The UTF-8 BOM is checked before the UTF-16 sniff, so a file this program's own
            // template wrote always reads as UTF-8.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                encoding = "utf-8-bom";
                return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            }
            int u16 = Utf16Order(b);
            if (u16 == 1)
            {
                encoding = "utf-16le";
                bool bom = b[0] == 0xFF && b[1] == 0xFE;
                // The length is rounded down to an even count, so a trailing odd byte is dropped
                // rather than decoded.
                return Encoding.Unicode.GetString(b, bom ? 2 : 0, (b.Length - (bom ? 2 : 0)) & ~1);
            }
            if (u16 == 2)
            {
                encoding = "utf-16be";
                bool bom = b[0] == 0xFE && b[1] == 0xFF;
                return Encoding.BigEndianUnicode.GetString(b, bom ? 2 : 0, (b.Length - (bom ? 2 : 0)) & ~1);
            }
            try
            {
                // This decoder throws on invalid sequences instead of substituting, which is what
                // lets a code-page file fall through to the single-byte tables.
                var s = new UTF8Encoding(false, true).GetString(b);
                encoding = "utf-8";
                return s;
            }
            catch (DecoderFallbackException) { /* not UTF-8 */ }
            // Only after strict UTF-8 fails is the choice between the two Windows tables made, and
            // anything not judged Arabic is read as CP1252.
            if (LooksArabic(b))
            {
                encoding = "windows-1256";
                return Single(b, Cp1256);
            }
            encoding = "windows-1252";
            return Single(b, Cp1252);
        }

        // Enough Arabic that it is a language and not a stray byte: the CP1256 bytes the
        // runs sit in are the giveaway, and a BOM has decided by this point.
        public static bool LooksArabic(byte[] b)
        {
            int run = 0, ar = 0, lo = 0, strong = 0;
            // At most the first 200000 bytes are scanned.
            int n = Math.Min(b.Length, 200000);
            for (int i = 0; i < n; i++)
            {
                byte x = b[i];
                if (x >= 0xC1)
                {
                    run++;
                    // Only the bytes that are Arabic letters in CP1256 count as strong evidence.
                    if ((x >= 0xC1 && x <= 0xDA) || (x >= 0xDC && x <= 0xDF) || x == 0xE1 || (x >= 0xE3 && x <= 0xE6) || x == 0xEC || x == 0xED)
                        strong++;
                    continue;
                }
                // A run of three or more high bytes counts as a word; shorter runs count against,
                // as stray accented letters would.
                if (run >= 3) ar++; else if (run > 0) lo++;
                run = 0;
            }
            // The run still open at the end of the data is counted the same way.
            if (run >= 3) ar++; else if (run > 0) lo++;
            if (ar == 0) return false;
            // With no long runs at all the answer is always false. Otherwise long runs must at
            // least equal short ones, or, with more than 20 letter bytes, reach a third of them.
            return ar >= lo || (strong > 20 && ar * 3 >= lo);
        }

        static string Single(byte[] b, string high)
        {
            var c = new char[b.Length];
            // Bytes under 0x80 map to themselves; each higher byte indexes its table at byte minus
            // 0x80.
            for (int i = 0; i < b.Length; i++) c[i] = b[i] < 0x80 ? (char)b[i] : high[b[i] - 0x80];
            return new string(c);
        }

        public static byte[] EncodeCp1256(string s) { return EncodeSingle(s, Cp1256); }
        public static byte[] EncodeCp1252(string s) { return EncodeSingle(s, Cp1252); }
        static byte[] EncodeSingle(string s, string high)
        {
            var b = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < 0x80) b[i] = (byte)c;
                else { int j = high.IndexOf(c); b[i] = j >= 0 ? (byte)(0x80 + j) : (byte)'?'; }
            }
            return b;
        }

        // Arabic-Indic, Eastern Arabic, Devanagari, Malayalam and Bengali digits to ASCII;
        // the Arabic decimal separator becomes a point and its thousands separator goes.
        public static string AsciiDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= 0x0660 && c <= 0x0669) sb.Append((char)('0' + c - 0x0660));
                else if (c >= 0x06F0 && c <= 0x06F9) sb.Append((char)('0' + c - 0x06F0));
                else if (c >= 0x0966 && c <= 0x096F) sb.Append((char)('0' + c - 0x0966));
                else if (c >= 0x0D66 && c <= 0x0D6F) sb.Append((char)('0' + c - 0x0D66));
                else if (c >= 0x09E6 && c <= 0x09EF) sb.Append((char)('0' + c - 0x09E6));
                else if (c == 0x066B) sb.Append('.');   // the Arabic decimal separator
                else if (c == 0x066C) continue;          // the Arabic thousands separator
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static readonly Regex CurrencyRx = new Regex(
            "(ج\\.?\\s*م\\.?|جنيه(ات)?|جنية|egp|l\\.?\\s?e\\.?|£|\\$|€|₹|aed|د\\.?\\s*إ\\.?|dhs?\\.?|dirhams?|درهم|دراهم|sar|ر\\.?\\s*س\\.?|ريال|usd|eur|inr|rs\\.?|pkr|روپے|rupees?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        static string Strip(string s, out bool negative, out bool percent)
        {
            negative = false; percent = false;
            string t = AsciiDigits(s ?? "").Trim();
            // Currency words and signs are removed after the digits are folded, so "١٢٣ ج.م" and
            // "123 EGP" strip alike.
            t = CurrencyRx.Replace(t, "");
            var sb = new StringBuilder(t.Length);
            foreach (char c in t)
            {
                if (c == ' ' || c == '\u00A0' || c == '\u202F' || c == '\u2009' || c == '\'' || c == '\u2019'
                    || c == '\u200E' || c == '\u200F' || c == '\u061C') continue;
                // The percent sign is only reported; TryNumber does not scale the value by it.
                if (c == '%' || c == '\u066A') { percent = true; continue; }
                sb.Append(c);
            }
            t = sb.ToString();
            // Accounting parentheses are negative in the exporter's own convention.
            if (t.StartsWith("(") && t.EndsWith(")") && t.Length > 2)
            { negative = true; t = t.Substring(1, t.Length - 2); }

            // One trailing dash is how accounting exports write a debit ("10-").
            if (t.EndsWith("-") && t.Length > 1) { negative = !negative; t = t.Substring(0, t.Length - 1); }
            if (t.StartsWith("−") || t.StartsWith("-")) { negative = !negative; t = t.Substring(1); }
            else if (t.StartsWith("+")) t = t.Substring(1);
            return t;
        }

        /// <summary>Parse a number the way the file wrote it.</summary>
        public static bool TryNumber(string s, ImpDecimal style, out decimal value)
        {
            value = 0;
            bool negative, percent;
            string t = Strip(s, out negative, out percent);
            if (t.Length == 0) return false;

            int comma = t.LastIndexOf(','), dot = t.LastIndexOf('.');
            if (comma >= 0 && dot >= 0)
            {
                // The later mark is the decimal point; "1.234,56" and "1,234.56"
                // are both one number in one locale and not the other.
                t = comma > dot ? t.Replace(".", "").Replace(',', '.') : t.Replace(",", "");
            }
            else if (comma >= 0)
            {
                // Unless the mark is a comma, a clean thousands grouping like "1,234" is
                // grouping; a lone comma, or any comma under a comma mark, is the decimal
                // point; several commas under a point mark are grouping.
                if (style != ImpDecimal.Comma && System.Text.RegularExpressions.Regex.IsMatch(t, "^\\d{1,3}(,\\d{3})+$"))
                    t = t.Replace(",", "");
                else if (style == ImpDecimal.Comma || t.IndexOf(',') == comma)
                    t = t.Replace(',', '.');
                else
                    t = t.Replace(",", "");
            }
            else if (dot >= 0 && style == ImpDecimal.Comma
                     && System.Text.RegularExpressions.Regex.IsMatch(t, "^\\d{1,3}(\\.\\d{3})+$"))
                t = t.Replace(".", "");

            // Only digits and a single point may be left.
            foreach (char c in t)
                if (!((c >= '0' && c <= '9') || c == '.')) return false;
            if (t.IndexOf('.') != t.LastIndexOf('.')) return false;

            // Only digits and one point reach here, so the sign is applied afterwards from Strip's
            // flag.
            if (!decimal.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
                return false;
            if (negative) value = -value;
            return true;
        }

        /// <summary>ImpDecimal.Auto - guess the decimal mark from what a file actually holds.
        /// A single mark with exactly three digits after it reads either way and counts for
        /// neither; the tells are everything else.</summary>
        public static ImpDecimal DetectDecimal(IEnumerable<string> values)
        {
            int dot = 0, comma = 0;
            foreach (var raw in values)
            {
                bool neg, pct;
                string t = Strip(raw, out neg, out pct);
                if (t.Length == 0) continue;
                int c = t.LastIndexOf(','), d = t.LastIndexOf('.');
                // A value with both marks is decided by whichever comes later.
                if (c >= 0 && d >= 0) { if (c > d) comma++; else dot++; continue; }
                if (c >= 0)
                {
                    int after = t.Length - c - 1;
                    // "1,234" counts for neither mark, but "1,5" counts as comma and "1.5" as
                    // point.
                    if (after == 3) continue;      // "1,234" or "1,234,567"
                    comma++;
                }
                else if (d >= 0 && t.Length - d - 1 == 3 && t.IndexOf('.') == d) continue; // "1.234"
                else if (d >= 0) dot++;
            }
            // A tie, an empty file included, means Point.
            return comma > dot ? ImpDecimal.Comma : ImpDecimal.Point;
        }

        /// <summary>ImpDateOrder.Auto - a "17/01/2026" cannot be a month, so impossible
        /// values settle the file; a file with no such value gets the fallback.</summary>
        public static ImpDateOrder DetectDateOrder(IEnumerable<string> values, ImpDateOrder fallback)
        {
            int day = 0, month = 0;
            foreach (var raw in values)
            {
                var p = Parts(AsciiDigits(raw ?? "").Trim());
                // Year-first dates say nothing about day order and are skipped.
                if (p == null || p[0].Length == 4) continue;
                int a, b;
                if (!int.TryParse(p[0], out a) || !int.TryParse(p[1], out b)) continue;
                // "17/01/2026" counts for day-first and "01/17/2026" for month-first; "05/06/2026"
                // counts for neither.
                if (a > 12 && b <= 12) day++;
                else if (b > 12 && a <= 12) month++;
            }
            if (day > month) return ImpDateOrder.DayFirst;
            if (month > day) return ImpDateOrder.MonthFirst;
            return fallback;
        }

        // The three parts of a slash-, dash- or dot-separated date, any time of day
        // dropped; null unless there are exactly three non-empty parts.
        static string[] Parts(string s)
        {
            int sp = Regex.Match(s, " |(?<=\\d)T").Index;
            if (sp > 0) s = s.Substring(0, sp);  // a spreadsheet's "yyyy-mm-dd hh:mm"
            var p = s.Split('/', '-', '.');
            if (p.Length != 3) return null;
            foreach (var x in p) if (x.Length == 0) return null;
            return p;
        }

        static readonly string[] Months = new[]
        {
            "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec",
        };

        /// <summary>
        /// A date in any of the shapes a machine writes one: the spreadsheet serial,
        /// year-first or day/month orders joined by slashes, dashes or dots, and
        /// month-named forms. Eastern-Arabic digits are folded first.
        /// MinValue is a date we could not prove.
        /// </summary>
        public static DateTime ParseDate(string raw, ImpDateOrder order)
        {
            string t = AsciiDigits(raw ?? "").Trim();
            if (t.Length == 0) return DateTime.MinValue;

            // A spreadsheet day count: a plain number in range.
            double serial;
            // A plain number from 20000 to 80000 is read as a spreadsheet day count from
            // 1899-12-30, with the fraction of a day dropped. "2026.01.17" fails the number parse
            // and reaches Parts instead.
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out serial)
                && serial >= 20000 && serial <= 80000 && t.IndexOfAny(new[] { '/', '-' }) < 0)
                return new DateTime(1899, 12, 30).AddDays(Math.Floor(serial));

            var p = Parts(t);
            if (p != null)
            {
                int n0, n1, n2;
                if (int.TryParse(p[0], out n0) && int.TryParse(p[1], out n1) && int.TryParse(p[2], out n2))
                {
                    int y, m, d;
                    if (p[0].Length == 4) { y = n0; m = n1; d = n2; }
                    else
                    {
                        y = p[2].Length == 2 ? 2000 + n2 : n2;  // "26" is 2026
                        // Month-first is taken only when the parts allow it; otherwise, and under
                        // every other order, the first part is the day.
                        if (order == ImpDateOrder.MonthFirst && n1 <= 31 && n0 <= 12) { m = n0; d = n1; }
                        else { d = n0; m = n1; }
                        // A month over 12 is the day, whatever the order.
                        if (m > 12 && d <= 12) { int s = m; m = d; d = s; }
                    }
                    // Every numeric form must land between 1900 and 2200 and name a real day, so
                    // "31/02/2026" gives MinValue.
                    if (y >= 1900 && y <= 2200 && m >= 1 && m <= 12 && d >= 1 && d <= DateTime.DaysInMonth(y, m))
                        return new DateTime(y, m, d);
                }
                else
                {
                    // "17-Jan-2026" and "07-Jan-26": day, month name, year.
                    int mo = MonthOf(p[1]), day, year;
                    // A month name is matched by its first three letters, so "Jan" and "January"
                    // both give 1.
                    if (mo > 0 && int.TryParse(p[0], out day) && int.TryParse(p[2], out year))
                    {
                        // A two-digit year is taken as 20xx here as well.
                        if (year < 100) year += 2000;
                        if (year <= 9999 && day >= 1 && day <= DateTime.DaysInMonth(year, mo)) return new DateTime(year, mo, day);
                    }
                }
            }

            // The named-month forms are tried last, with the invariant culture, so only English
            // month names are read.
            string[] named = { "MMM d, yyyy", "MMMM d, yyyy", "d MMM yyyy", "d MMMM yyyy", "MMM d yyyy" };
            DateTime dt;
            if (DateTime.TryParseExact(t, named, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out dt)) return dt.Date;

            return DateTime.MinValue;
        }

        static int MonthOf(string s)
        {
            string t = (s ?? "").Trim().ToLowerInvariant();
            if (t.Length < 3) return 0;
            for (int i = 0; i < 12; i++)
                if (t.StartsWith(Months[i], StringComparison.Ordinal)) return i + 1;
            return 0;
        }

        // A cell that _starts_ with one of these is a formula once anyone opens our export
        // in a spreadsheet and we serve it raw. Defusing strips the leading formula characters.
        static bool Risky(char c) { return c == '=' || c == '+' || c == '-' || c == '@' || c == '\t' || c == '\r' || c == '\n'; }

        public static bool Defuse(ref string s)
        {
            if (string.IsNullOrEmpty(s) || !Risky(s[0])) return false;
            decimal n;
            // A signed number such as "-5" or "+1,200.50" is left alone; only non-numbers starting
            // with a risky character are changed.
            if ((s[0] == '-' || s[0] == '+') && decimal.TryParse(s,
                NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return false;
            int i = 0;
            while (i < s.Length && (Risky(s[i]) || s[i] == '\'' || s[i] == ' ')) i++;
            s = s.Substring(i).Trim();
            return true;
        }

        /// <summary>Whitespace runs, non-breaking spaces included, become one space;
        /// zero-width and direction marks go.</summary>
        public static string Tidy(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            bool space = false;
            foreach (char c in s)
            {
                // Zero-width, BOM and directional characters are dropped without leaving a space.
                if (c == 0x200B || c == 0x200C || c == 0x200D || c == 0x200E || c == 0x200F
                    || c == 0xFEFF || c == 0x061C || (c >= 0x202A && c <= 0x202E) || (c >= 0x2066 && c <= 0x2069)) continue;
                if (char.IsWhiteSpace(c) || c == 0xA0) { space = true; continue; }
                // Leading and trailing whitespace disappears, because a space is emitted only
                // between two kept characters.
                if (space && b.Length > 0) b.Append(' ');
                space = false;
                b.Append(c);
            }
            return b.ToString();
        }
    }
}
