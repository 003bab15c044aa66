using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Civil-month arithmetic on the <c>yyyy-MM</c> strings every module
    /// period is stored as. Month ids and day ids are both zero-padded ISO text, so
    /// <see cref="Month"/> is a 7-character prefix of the day id — no time zone, no
    /// culture, nothing that moves between two machines.</summary>
    public static class FaDates
    {
        /// <summary>Pinned rather than inherited from the machine — every device
        /// reads one "yyyy-MM".</summary>
        public static string Month(DateTime d)
        {
            return d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        public static string Day(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>A real date, or false. <c>TryParseExact</c> refuses 30 February
        /// where the loose parser would roll it into March.</summary>
        public static bool TryDay(string s, out DateTime d)
        {
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        public static bool TryMonth(string s, out DateTime d)
        {
            // A malformed month fails here; "2024-02" becomes the first of February 2024.
            return DateTime.TryParseExact((s + "-01"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>The month stepped by n (negative steps back). Empty on a bad id.</summary>
        public static string AddMonths(string month, int n)
        {
            DateTime d;
            // DateTime.AddMonths handles year rollover: "2024-01" stepped by -1 is "2023-12".
            return TryMonth(month, out d) ? Month(d.AddMonths(n)) : "";
        }

        public static DateTime End(string month)
        {
            DateTime d;
            if (!TryMonth(month, out d)) throw new ArgumentException("month");
            // The last day of the month: "2024-02" ends on the 29th.
            return d.AddMonths(1).AddDays(-1);
        }

        /// <summary>The most recent month that has ENDED — never the current one.</summary>
        public static string LastEnded(DateTime today)
        {
            return Month(new DateTime(today.Year, today.Month, 1).AddMonths(-1));
        }

        public static int Compare(string a, string b)
        {
            // Ordinal comparison gives calendar order only for well-formed zero-padded ids; null
            // counts as empty.
            return string.CompareOrdinal(a ?? "", b ?? "");
        }

        /// <summary>Every month from one to another inclusive, bounded against a
        /// runaway span. Empty on a reversed or malformed range.</summary>
        public static List<string> Range(string from, string to)
        {
            var o = new List<string>();
            DateTime a, b;
            if (!TryMonth(from, out a) || !TryMonth(to, out b)) return o;
            // 2400 months caps even a malformed far-apart range; a reversed range yields nothing.
            for (var d = a; d <= b && o.Count < 2400; d = d.AddMonths(1)) o.Add(Month(d));
            return o;
        }
    }
}
