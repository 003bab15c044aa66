using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The tax summary's period selection: which date range a period kind
    /// stands for. The kinds are this month, last month, this quarter, last
    /// quarter, a picked day, month or quarter, and a custom range; a picked
    /// value that does not parse falls back to that kind's own default.
    /// </summary>
    public static class TaxPeriod
    {
        public const string ThisMonth = "this_month";
        public const string LastMonth = "last_month";
        public const string ThisQuarter = "this_quarter";
        public const string LastQuarter = "last_quarter";
        public const string Day = "day";
        public const string Month = "month";
        public const string Quarter = "quarter";
        public const string Custom = "custom";

        /// <summary>Every selectable kind.</summary>
        public static readonly string[] Kinds = {
            "this_month", "last_month", "this_quarter", "last_quarter",
            "day", "month", "quarter", "custom"
        };

        /// <summary>First day of a date's quarter (Jan/Apr/Jul/Oct 1).</summary>
        public static DateTime QuarterStart(DateTime d)
        {
            // Integer division maps months 1-3, 4-6, 7-9 and 10-12 to 1, 4, 7 and 10.
            return new DateTime(d.Year, ((d.Month - 1) / 3) * 3 + 1, 1);
        }

        /// <summary>A quarter's number, 1-4.</summary>
        public static int QuarterOf(DateTime d) { return (d.Month - 1) / 3 + 1; }
        /// <summary>A quarter's id: "2026-Q2".</summary>
        public static string QuarterKey(DateTime d)
        { return d.Year.ToString(CultureInfo.InvariantCulture) + "-Q" + QuarterOf(d).ToString(CultureInfo.InvariantCulture); }
        /// <summary>A month's id: "2026-06" (the value the month kind
        /// expects back).</summary>
        public static string MonthKey(DateTime d) { return d.ToString("yyyy-MM", CultureInfo.InvariantCulture); }

        public static DateTime ParseQuarter(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            int y, q;
            // Only the exact form "YYYY-QN" is taken after trimming and upper-casing, so "2026-q2"
            // parses as well.
            if (s.Length == 7 && s[4] == '-' && s[5] == 'Q' &&
                int.TryParse(s.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out y) &&
                int.TryParse(s.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out q) &&
                y >= 2000 && y <= 2100 && q >= 1 && q <= 4)
                return new DateTime(y, (q - 1) * 3 + 1, 1);
            // MinValue means the text did not parse; Resolve then falls back to its default.
            return DateTime.MinValue;
        }

        public static DateTime ParseMonth(string s)
        {
            DateTime d;
            if (!DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d)) return DateTime.MinValue;
            return d;
        }

        /// <summary>Resolve a kind (+ its prompted value for day/month/quarter)
        /// to a concrete range. <paramref name="today"/> is the current day;
        /// the <paramref name="from"/>/<paramref name="to"/>
        /// values are the custom range's picks.</summary>
        public static void Resolve(string kind, string value, DateTime from, DateTime to,
                                   DateTime today, out DateTime f, out DateTime t)
        {
            today = today.Date;
            DateTime mStart = new DateTime(today.Year, today.Month, 1);
            DateTime qStart = QuarterStart(today);
            switch (kind ?? "")
            {
                // Going back from the first of the month avoids month-length issues. Example: for
                // 15 Mar, this gives 1 Feb to 28 or 29 Feb.
                case LastMonth: f = mStart.AddMonths(-1); t = mStart.AddDays(-1); return;
                case ThisQuarter: f = qStart; t = qStart.AddMonths(3).AddDays(-1); return;
                case LastQuarter: f = qStart.AddMonths(-3); t = qStart.AddDays(-1); return;
                case Day:
                    DateTime dd = Fmt.ParseDate(value);
                    // A day that does not parse resolves to today.
                    DateTime d = dd == DateTime.MinValue ? today : dd;
                    f = d; t = d; return;
                case Month:
                    DateTime md = ParseMonth(value);
                    if (md == DateTime.MinValue) md = mStart;
                    // Adding one month and going back a day gives the month's last day, whatever
                    // its length.
                    f = md; t = md.AddMonths(1).AddDays(-1); return;
                case Quarter:
                    DateTime qd = ParseQuarter(value);
                    if (qd == DateTime.MinValue) qd = qStart;
                    f = qd; t = qd.AddMonths(3).AddDays(-1); return;
                case Custom:
                    // an unset start falls back to the month's first day,
                    // an unset end to today
                    f = from == DateTime.MinValue ? mStart : from.Date;
                    t = to == DateTime.MinValue ? today : to.Date;
                    // A reversed pair is swapped, just as in the TaxReport constructor.
                    if (t < f) { DateTime swap = f; f = t; t = swap; }
                    // a mistyped range is capped at 366 days
                    if ((t - f).TotalDays > 366) f = t.AddDays(-366);
                    return;
                // Unknown kinds, null and "this_month" all resolve to the current month.
                default:            // this_month (and every fallback)
                    f = mStart; t = mStart.AddMonths(1).AddDays(-1); return;
            }
        }
    }
}
