using System;

namespace ZalteRio
{
    /// <summary>The shop's clock. The source is injectable so that a caller can
    /// read the time once and tests can stub it.</summary>
    public static class ShopClock
    {
        /// <summary>The machine's clock, the default <see cref="Source"/>.</summary>
        private static System.DateTimeOffset SystemNow()
        {
            // UTC, so the offset stays zero and ToUniversalTime below changes nothing for the
            // default source.
            return System.DateTimeOffset.UtcNow;
        }

        /// <summary>Puts <see cref="Source"/> back on the machine's clock.</summary>
        public static void Reset() { Source = SystemNow; }

        /// <summary>The instant every caller reads first - once.</summary>
        public static DateTimeOffset UtcNow
        {
            get
            {
                var o = Source();
                // A stubbed source may return any offset; this normalises it so every caller sees
                // a UTC instant.
                return o.ToUniversalTime();
            }
        }

        /// <summary>The same instant as <see cref="UtcNow"/>, as a UTC
        /// <c>DateTime</c>.</summary>
        public static DateTime UtcDateTime { get { return UtcNow.UtcDateTime; } }

        /// <summary>
        /// The instant in the machine's own time zone, not the shop's.
        /// </summary>
        public static DateTimeOffset LocalNow
        {
            get { return TimeZoneInfo.ConvertTime(UtcNow, TimeZoneInfo.Local); }
        }

        /// <summary>The zone's wall clock, offset-aware.</summary>
        public static DateTimeOffset Now(TimeZoneInfo zone)
        {
            // A null zone falls back to the machine's zone.
            return TimeZoneInfo.ConvertTime(UtcNow, zone ?? TimeZoneInfo.Local);
        }

        /// <summary>The zone's calendar day.</summary>
        public static DateTime Today(TimeZoneInfo zone)
        {
            // The date in the zone's wall clock, which can differ from the UTC date near midnight.
            return Now(zone).Date;
        }

        /// <summary>An instant read in the zone; a null zone leaves it as it
        /// is.</summary>
        public static DateTimeOffset In(DateTimeOffset at, TimeZoneInfo zone)
        {
            return zone == null ? at : TimeZoneInfo.ConvertTime(at, zone);
        }

        /// <summary>An instant's calendar day in <c>zone</c>, as "yyyy-MM-dd".</summary>
        public static string DayKey(DateTimeOffset at, TimeZoneInfo zone)
        {
            return Day(at, zone).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The zone for an id: the id itself first, then the home
        /// country pack's IANA and Windows ids, then the machine's own zone.</summary>
        public static TimeZoneInfo Zone(string id)
        {
            var pack = CountryPacks.Home;
            // Order decides precedence: the explicit id wins, then the IANA id, then the Windows
            // id; a host knows only one naming scheme.
            var ids = new string[] { id, pack == null ? null : pack.TimeZoneIana,
                pack == null ? null : pack.TimeZoneWindows };
            foreach (var candidate in ids)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                // Lookup failures (unknown id, bad data) are swallowed so the next candidate is
                // tried; the id is trimmed first.
                try { return TimeZoneInfo.FindSystemTimeZoneById(candidate.Trim()); }
                catch (Exception) { /* not on this host - next candidate */ }
            }
            // If no candidate resolves, the machine's own zone is used, so this never returns
            // null.
            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// The calendar day of an instant in the zone, or in its own offset when zone is null.
        /// </summary>
        public static DateTime Day(DateTimeOffset at, TimeZoneInfo zone)
        {
            return In(at, zone).Date;
        }

        /// <summary>Where <see cref="UtcNow"/> reads the time from.</summary>
        public static Func<DateTimeOffset> Source = SystemNow;
    }
}
