namespace ZalteRio
{
    using System;

    // The shop's calendar. Dates and hours are read off the instant's own offset, so a day stays
    // the same when the clock or the till's zone moves after the sale.
    public static class LocalDay
    {
        // Month, day, day-of-month and hour, in fixed invariant formats.
        public static string Month(DateTimeOffset at) { return at.ToString("yyyy-MM", Fmt.Inv); }
        /// <summary>
        /// Formats read the instant's own offset, not the local zone, so the day does not move with
        /// the server.
        /// </summary>
        public static string Day(DateTimeOffset at) { return at.ToString("yyyy-MM-dd", Fmt.Inv); }
        public static string Dd(DateTimeOffset at) { return at.ToString("dd", Fmt.Inv); }
        public static string Hh(DateTimeOffset at) { return at.ToString("HH", Fmt.Inv); }
        // Whole hours off the instant's own wall time.
        public static int Hour(DateTimeOffset at) { return at.Hour; }
        // Milliseconds since the Unix epoch, and the same zero-padded to 13 digits.
        public static long UtcMs(DateTimeOffset at)
        {
            // TotalMilliseconds is truncated toward zero by the cast, so pre-epoch instants round
            // up.
            return (long)(at.UtcDateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
        /// <summary>
        /// D13 pads to 13 digits so strings sort in time order; it widens past 13 digits without an
        /// error.
        /// </summary>
        public static string Utc13(DateTimeOffset at) { return UtcMs(at).ToString("D13", Fmt.Inv); }

        // The day that starts the week holding a shop day. The one-argument form uses the
        // country's own week start.
        public static DateTime WeekStart(DateTime day)
        { return WeekStart(day, Host.Country.WeekStart); }
        public static DateTime WeekStart(DateTime day, DayOfWeek first)
        {
            // +7 keeps the modulo non-negative: Sunday with Monday first gives back 6.
            int back = ((int)day.DayOfWeek - (int)first + 7) % 7;
            return day.Date.AddDays(-back);
        }
    }
}
