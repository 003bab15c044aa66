/*
 * Formats and parses money, quantities and dates with the invariant culture. Parsing also accepts
 * Arabic-Indic and Persian digits and the Arabic separators. Money parsing also works out whether
 * a comma is a thousands separator or a decimal point. Shown dates and the currency suffix come
 * from Host.Country and Host.Settings, and fall back to ISO dates.
 */
using System;
using System.Globalization;

namespace ZalteRio
{
    public static class Fmt
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Always two decimals with a '.' whatever the machine culture, so 12.5 becomes "12.50".
        /// </summary>
        public static string Money(decimal v)
        {
            return v.ToString("0.00", Inv);
        }

        public static string Qty(decimal q)
        {
            // Whole values print with no decimals, so 3.000 gives "3"; others keep up to three
            // decimals, so 2.50 gives "2.5".
            if (q == Math.Truncate(q)) return ((long)q).ToString(Inv);
            return q.ToString("0.###", Inv);
        }

        public static string Qty(decimal q, string unit)
        {
            return IsBlank(unit) ? Qty(q) : (Qty(q) + " " + unit);
        }

        public static decimal ParseQty(string s, decimal fallback)
        {
            return ParseNumber(s, fallback, false);
        }

        public static string MoneyCur(decimal v)
        {
            string code = Host.Settings.Get("currency", "");
            // With a currency code set, the code is appended after a space; an empty setting gives
            // the bare amount.
            return code.Length == 0 ? Money(v) : (Money(v) + " " + code);
        }

        public static decimal ParseMoney(string s, decimal fallback)
        {
            return ParseNumber(s, fallback, true);
        }

        /// <summary>
        /// Money parsing works out separators from their positions. In "1.234,56" the last comma
        /// follows the last dot, so dots are dropped and the comma becomes the point (1234.56).
        /// "1,234" matches the thousands-group pattern and becomes 1234. "1,5" does not match, so
        /// the comma later becomes a point (1.5). Quantity parsing skips that step and always
        /// treats a comma as a decimal point.
        /// </summary>
        static decimal ParseNumber(string s, decimal fallback, bool thousands)
        {
            if (s == null) return fallback;
            s = s.Trim();
            decimal v;
            if (thousands)
            {
                // The Arabic thousands separator is removed and the Arabic decimal separator
                // becomes '.' before the comma and dot positions are compared.
                s = s.Replace("٬", "");
                string t = s.Replace('٫', '.');
                for (int d = 0; d < 10; d++)
                    t = t.Replace((char)('٠' + d), (char)('0' + d)).Replace((char)('۰' + d), (char)('0' + d));
                int c = t.LastIndexOf(','), p = t.LastIndexOf('.');
                if (c >= 0 && p >= 0)
                    s = c > p ? t.Replace(".", "").Replace(',', '.') : t.Replace(",", "");
                else if (c >= 0 && System.Text.RegularExpressions.Regex.IsMatch(t, @"^[-+]?[1-9]\d{0,2}(,\d{3})+$"))
                    s = t.Replace(",", "");
                else s = t;
            }
            // Any comma still present is a decimal comma at this point, so it becomes the
            // invariant point.
            s = s.Replace(',', '.');
            char[] cs = s.ToCharArray();
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs[i] >= '٠' && cs[i] <= '٩') cs[i] = (char)('0' + (cs[i] - '٠'));
                if (cs[i] >= '۰' && cs[i] <= '۹') cs[i] = (char)('0' + (cs[i] - '۰'));
                if (cs[i] == '٫') cs[i] = '.';
            }
            s = new string(cs);
            // Null, empty or unparsable text returns the caller's fallback instead of throwing.
            return decimal.TryParse(s, NumberStyles.Number, Inv, out v) ? v : fallback;
        }

        public static bool IsBlank(string s)
        {
            return s == null || s.Trim().Length == 0;
        }

        public static string Date(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", Inv);
        }

        public static string DateShown(DateTime d)
        {
            return d.ToString(Host.Country.DateFormat, Inv);
        }

        public static string DateTimeShown(DateTime d)
        {
            // When the country uses ISO dates or none, ReceiptDateFormat returns null and ISO is
            // used with the time added.
            string fmt = ReceiptDateFormat() ?? "yyyy-MM-dd";
            return d.ToString(fmt + " HH:mm", Inv);
        }

        public static string Ltr(string s)
        {
            // Wraps the text in left-to-right marks so numbers and codes keep their order inside
            // right-to-left text.
            return "\u200E" + s + "\u200E";
        }

        public static string ReceiptDateFormat()
        {
            string f = Host.Country.DateFormat;
            // Returns null for blank or ISO formats, so callers only get a value when the country
            // format is really different.
            return IsBlank(f) || f == "yyyy-MM-dd" ? null : f;
        }

        public static string DateOrEmpty(DateTime d)
        {
            // DateTime.MinValue stands for "no date" here and prints as empty.
            return d > System.DateTime.MinValue ? Date(d) : "";
        }

        /// <summary>
        /// Blank or unparsable text gives DateTime.MinValue. Only Arabic-Indic digits are converted
        /// here, the text must match one of five exact layouts, and any time part is dropped.
        /// </summary>
        public static DateTime ParseDate(string s)
        {
            if (IsBlank(s)) return System.DateTime.MinValue;
            char[] cs = s.Trim().ToCharArray();
            for (int i = 0; i < cs.Length; i++)
                if (cs[i] >= '٠' && cs[i] <= '٩') cs[i] = (char)('0' + (cs[i] - '٠'));
            s = new string(cs);
            string[] formats = new string[] { "yyyy-MM-dd", "yyyy/MM/dd", "d/M/yyyy", "d-M-yyyy", "dd/MM/yyyy" };
            DateTime v;
            return System.DateTime.TryParseExact(s, formats, Inv, DateTimeStyles.None, out v) ? v.Date : System.DateTime.MinValue;
        }

        public static string DateTime(DateTime d)
        { return d.ToString("yyyy-MM-dd HH:mm:ss", Inv); }

        public static string Time(DateTime d)
        { return d.ToString("HH:mm", Inv); }
    }
}
