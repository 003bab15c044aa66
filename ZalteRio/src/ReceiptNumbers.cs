/*
 * Builds, reads and converts receipt numbers such as F12-000042, where the series is a letter
 * prefix followed by the till number. CleanPrefix and Series build the series, and Digits and
 * Format pad the number. TryParse reads a number back, with IsSeries checking the part before the
 * dash. TillOf and ToInt turn a parsed number into one int by giving each till its own block of
 * TillRange values.
 */
using System;
using System.Text;

namespace ZalteRio
{
    public static class ReceiptNumbers
    {
        public const string SettingSeries  = "receipt_series";
        public const string SettingPrefix  = "receipt_prefix";
        public const string SettingDigits  = "receipt_digits";
        public const string ModeTill       = "till";
        public const string ModeServer     = "server";
        public const string DefaultPrefix  = "T";
        public const int    DefaultDigits  = 6;
        public const int    MinDigits      = 1;
        public const int    MaxDigits      = 9;
        public const int    TillRange      = 1000000;

        /// <summary>
        /// Keeps ASCII letters only, upper-cased and cut at six, so " ab-3c " gives "ABC"; input
        /// with no letters at all, null included, gives DefaultPrefix.
        /// </summary>
        public static string CleanPrefix(string prefix)
        {
            var sb = new StringBuilder();
            var s = (prefix ?? "").Trim();
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    sb.Append(char.ToUpperInvariant(c));
                    if (sb.Length == 6) break;
                }
            }
            return sb.Length == 0 ? DefaultPrefix : sb.ToString();
        }

        /// <summary>
        /// NumberStyles.None rejects a sign, so "-3" gives DefaultDigits, while any parsed value is
        /// clamped to MinDigits..MaxDigits: "0" gives 1 and "12" gives 9.
        /// </summary>
        public static int Digits(string setting)
        {
            int n;
            if (!int.TryParse((setting ?? "").Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out n)) return DefaultDigits;
            return Math.Max(MinDigits, Math.Min(MaxDigits, n));
        }

        public static string Series(string prefix, int tillNo)
        {
            // A till number of zero or below yields an empty series, which Format then prints as a
            // bare, unpadded number.
            if (tillNo <= 0) return "";
            return CleanPrefix(prefix) + tillNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string Format(string series, long seq, int digits)
        {
            if (string.IsNullOrEmpty(series))
                return seq.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The D format only pads and never cuts: seq 42 at 6 digits gives F12-000042, while
            // seq 1234567 prints in full.
            return series + "-" + seq.ToString("D" + Math.Max(1, Math.Min(9, digits))
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a receipt number: either a plain number, or "SERIES-number" where the series is
        /// a few letters followed by the till number - T12 for till 12.
        /// </summary>
        public static bool TryParse(string s, out string series, out long seq)
        {
            series = "";
            seq = 0;
            if (s == null) return false;
            s = s.Trim();
            if (s.Length == 0 || s.Length > 40) return false;

            // Splits at the last dash; with no dash, head and tail are both the whole string,
            // which must then be all digits.
            var dash = s.LastIndexOf('-');
            var head = dash < 0 ? s : s.Substring(0, dash);
            var tail = dash < 0 ? s : s.Substring(dash + 1);

            if (tail.Length == 0 || tail.Length > 12) return false;
            foreach (var c in tail) if (c < '0' || c > '9') return false;
            if (!long.TryParse(tail, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out seq)) return false;
            if (seq <= 0) return false;
            if (dash < 0) return true;

            var ls = head;
            // The series keeps the case it was typed in, so "f12-7" gives "f12", not "F12"; seq is
            // reset so that a failed read leaves both outputs empty.
            if (ls.Length < 2 || !IsSeries(ls)) { seq = 0; return false; }
            series = ls;
            return true;
        }

        public static bool IsSeries(string head)
        {
            if (string.IsNullOrEmpty(head) || head.Length > 12) return false;
            var i = 0;
            while (i < head.Length &&
                ((head[i] >= 'A' && head[i] <= 'Z') || (head[i] >= 'a' && head[i] <= 'z'))) i++;
            // Needs at least one letter followed by at least one digit and nothing else: "T", "12"
            // and "T1A" all fail.
            if (i == 0 || i == head.Length) return false;
            for (var j = i; j < head.Length; j++)
                if (head[j] < '0' || head[j] > '9') return false;
            return true;
        }

        public static bool IsTillNumber(string s)
        {
            string s_; long n;
            return TryParse(s, out s_, out n) && s_.Length > 0;
        }

        /// <summary>The till number at the end of a series - F12 is till 12. 0 when there is none.</summary>
        public static int TillOf(string series)
        {
            if (string.IsNullOrEmpty(series)) return 0;
            var i = series.Length;
            while (i > 0 && series[i - 1] >= '0' && series[i - 1] <= '9') i--;
            // A series with no trailing digits gives 0, and so do trailing digits too long for an
            // int, through the failed TryParse.
            if (i >= series.Length) return 0;
            int till;
            return int.TryParse(series.Substring(i), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out till) ? till : 0;
        }

        public static int ToInt(string series, long seq)
        {
            var till = TillOf(series);
            if (till <= 0) return (int)Math.Min(seq, int.MaxValue);
            // Computed in long so the product cannot overflow before the cap below; till 12 with
            // seq 42 gives 12,000,042.
            var v = (long)till * TillRange + seq;
            return v > int.MaxValue ? int.MaxValue : (int)v;
        }

        public static int ToInt(string number)
        {
            string s; long q;
            return TryParse(number, out s, out q) ? ToInt(s, q) : 0;
        }

        public static string Ltr(string number)
        {
            // The Unicode left-to-right mark keeps the digits and dash in their order when the
            // number sits inside right-to-left text.
            return string.IsNullOrEmpty(number) ? "" : "\u200E" + number;
        }
    }
}
