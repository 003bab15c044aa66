using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>One weekday of a schedule: "09:00" → "17:00" with minute resolution.
    ///
    /// Times are local wall-clock strings "HH:mm" held as minutes since midnight, so "9:00" and
    /// "09:00" are the same value.</summary>
    public sealed class ScheduleDay
    {
        public int Day;
        public int From;
        public int To;

        /// <summary>"08:05" → 485. Returns -1 on anything that is not a real HH:mm (0-23, 0-59).</summary>
        public static int ParseHm(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return -1;
            int h, m = 0;
            int colon = s.IndexOf(':');
            if (colon >= 0)
            {
                if (!int.TryParse(s.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out h)) return -1;
                if (!int.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out m)) return -1;
            }
            else
            {
                // A bare number (h, hh, hmm or hhmm), for the operator who types "930".
                int n;
                if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return -1;
                // One or two digits are hours only, so "9" is 09:00; "930" gives 9 and 30.
                if (s.Length <= 2) { h = n; }
                else { h = n / 100; m = n % 100; }
            }
            // Out-of-range parts are rejected, never wrapped, so "2460" returns -1.
            if (h < 0 || h > 23 || m < 0 || m > 59) return -1;
            return h * 60 + m;
        }

        public static string Hm(int minutes)
        {
            // Wraps any value into one day, negatives included: -30 becomes 1410, which prints
            // "23:30".
            minutes = ((minutes % 1440) + 1440) % 1440;
            return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
                + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Scheduled length; a window that crosses midnight (To before From) wraps.</summary>
        public int Minutes
        {
            get
            {
                if (To > From) return To - From;
                // From 22:00 (1320) to 06:00 (360) gives 360 + 1440 - 1320 = 480 minutes.
                return (To + 1440) - From;
            }
        }
    }
}
