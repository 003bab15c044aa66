using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// A report's date range.
    ///
    /// It carries both ends - the local days or local times as the client expressed them
    /// and the UTC instants they resolve to - so an export can box exactly the range the
    /// screen chose instead of recomputing it.
    ///
    /// UTC instants are computed once, by resolving each local day's midnight through the
    /// tenant time zone.
    /// </summary>
    public sealed class ReportRange
    {
        /// <summary>First local day included.</summary>
        public DateTime FromLocal;
        /// <summary>First local day excluded, or the local time for an exact
        /// instant range.</summary>
        public DateTime ToLocal;

        /// <summary>First instant included, UTC.</summary>
        public DateTimeOffset FromUtc;
        /// <summary>First instant excluded, UTC.</summary>
        public DateTimeOffset ToUtc;

        /// <summary>True when this is a window of whole days, not an instant range.</summary>
        public bool DateOnly;

        /// <summary>True when the start was moved to fit the allowed range.</summary>
        public bool Clamped;

        public bool WholeDays
        {
            // This is true for a shift that starts and ends on the hour at midnight, and not only
            // for presets. Query then sends plain days.
            get { return FromLocal.TimeOfDay == TimeSpan.Zero && ToLocal.TimeOfDay == TimeSpan.Zero; }
        }

        public DateTime FirstDay { get { return FromLocal.Date; } }

        public DateTime LastDay
        {
            get
            {
                // ToLocal is exclusive. An end at midnight means the previous day was the last.
                // For example, 1 May to 8 May 00:00 gives a last day of 7 May.
                var last = ToLocal.TimeOfDay == TimeSpan.Zero ? ToLocal.Date.AddDays(-1) : ToLocal.Date;
                // A range shorter than a day that ends at midnight still counts its first day, so
                // Days is never below 1.
                return last < FirstDay ? FirstDay : last;
            }
        }

        public long FromMs { get { return FromUtc.ToUnixTimeMilliseconds(); } }
        public long ToMs { get { return ToUtc.ToUnixTimeMilliseconds(); } }
        /// <summary>
        /// Calendar days, inclusive. An hour lost or gained to a clock change does not change the
        /// count.
        /// </summary>
        public int Days { get { return (int)(LastDay - FirstDay).TotalDays + 1; } }

        /// <summary>
        /// Half-open, so back-to-back ranges never count the same instant twice.
        /// </summary>
        public bool Contains(DateTimeOffset at) { return at >= FromUtc && at < ToUtc; }

        public bool ContainsMs(long ms) { return ms >= FromMs && ms < ToMs; }

        /// <summary>The start in the tenant zone, with its offset.</summary>
        public string FromIso
        {
            get
            {
                return TimeZoneInfo.ConvertTime(FromUtc, Zone)
                    .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The end in the tenant zone, with its offset.</summary>
        public string ToIso
        {
            get
            {
                return TimeZoneInfo.ConvertTime(ToUtc, Zone)
                    .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The range passed along to queries, exports and downloads, in the shape
        /// Parse accepts: whole days as days, otherwise the local date-times, plus
        /// the offsets of ambiguous ends and the preset when one was picked.
        /// </summary>
        public string Query()
        {
            // A time range keeps its seconds when they are not zero, so a Parse of this text gives
            // back the same instants.
            var q = WholeDays
                ? "from=" + Day(FirstDay) + "&to=" + Day(LastDay)
                : "from=" + Uri.EscapeDataString(ReportRanges.LocalText(FromLocal))
                    + "&to=" + Uri.EscapeDataString(ReportRanges.LocalText(ToLocal));
            // The offsets are sent only for ambiguous ends. Without them Parse would refuse the
            // same local time.
            if (FromOffset.Length > 0) q += "&from_off=" + Uri.EscapeDataString(FromOffset);
            if (ToOffset.Length > 0) q += "&to_off=" + Uri.EscapeDataString(ToOffset);
            // The shift preset is echoed too, so a reparse fetches the current shift's window
            // again rather than these exact times.
            if (Preset != ReportRanges.Custom && Preset.Length > 0) q += "&preset=" + Preset;
            return q;
        }

        private static string Day(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        public System.TimeZoneInfo Zone = TimeZoneInfo.Utc;

        /// <summary>
        /// The preset the client selected, echoed so an exported workbook can say which
        /// window it boxed. "custom" when the range was typed rather than picked.
        /// </summary>
        public string Preset = ReportRanges.Custom;

        /// <summary>
        /// UTC offset, formatted +HH:MM, of the start instant (from_off). Empty unless the
        /// start is a local time that occurs twice at a backward clock change, where only
        /// the offset says which of the two was meant.
        /// </summary>
        public string FromOffset = "";
        /// <summary>Same, for the end instant (to_off).</summary>
        public string ToOffset = "";
    }

    /// <summary>
    /// A range refusal that names the code, the field that was refused, and, for an
    /// ambiguous local time, the offsets that would be accepted instead.
    /// </summary>
    public sealed class ReportRangeError : Exception
    {
        public readonly string Code;
        public readonly string Field;
        public readonly List<string> Offsets = new List<string>();

        public ReportRangeError(string code, string field) : base(code + " (" + field + ")")
        {
            Code = code;
            Field = field;
        }
    }

    /// <summary>
    /// How report ranges are read from a request.
    ///
    /// Dates cross this boundary as text only, parsed with the invariant culture, so a
    /// range cannot shift with the culture of the machine that reads it.
    /// </summary>
    public static class ReportRanges
    {
        public const string Today = "today";
        public const string Yesterday = "yesterday";
        public const string Last7 = "last7";
        public const string ThisWeek = "this_week";
        public const string ThisMonth = "this_month";
        public const string LastMonth = "last_month";
        public const string Shift = "shift";
        public const string Custom = "custom";

        public static readonly string[] Presets = { Today, Yesterday, Shift, Last7, ThisWeek, ThisMonth, LastMonth, Custom };

        /// <summary>
        /// The longest range, in tenant-local calendar days.
        /// </summary>
        public const int MaxDays = 366;

        /// <summary>
        /// Minute precision when the second is zero, so the common case stays short;
        /// seconds otherwise, so a range can continue exactly where another one stopped.
        /// </summary>
        public static string LocalText(DateTime local)
        {
            // Seconds are dropped only when they are zero. Sub-second parts are always dropped,
            // which the shift end's whole-second rounding keeps harmless.
            return local.ToString(local.Second != 0 ? "yyyy-MM-dd'T'HH:mm:ss" : "yyyy-MM-dd'T'HH:mm",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses a range end. Whole days ("2026-05-01") and local times
        /// ("2026-05-01T00:00", "2026-05-01 00:00:30") are both accepted; time reports
        /// which form it was. Which instant a local time names is decided later, in the
        /// tenant zone.
        /// </summary>
        public static bool TryEnd(string s, out DateTime value, out bool time)
        {
            value = DateTime.MinValue;
            time = false;
            s = (s ?? "").Trim();
            if (s.Length == 0) return false;
            // The plain day form is tried first, so a bare date is never reported as a time.
            if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                // Unspecified keeps later zone conversions from treating the value as
                // machine-local or UTC.
                value = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
                return true;
            }
            if (DateTime.TryParseExact(s, TimeForms, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                value = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
                time = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A UTC offset written +HH:MM or -HH:MM, such as +08:00 or -05:30. A leading
        /// space stands for a "+" that arrived unescaped in a URL. "Z" means zero.
        /// </summary>
        public static bool TryOffset(string s, out TimeSpan off)
        {
            off = TimeSpan.Zero;
            // Only the end is trimmed: the leading space is the sign.
            s = (s ?? "").TrimEnd();
            if (s.Length == 0) return false;
            // Z counts as a valid zero offset, unlike an empty string, which is refused.
            if (s == "Z" || s == "z") return true;
            // Exactly six characters with the colon at index 3. For example "+05:30" passes, while
            // "+5:30" and "+0530" do not.
            if (s.Length != 6 || (s[0] != '+' && s[0] != '-' && s[0] != ' ') || s[3] != ':') return false;
            int h, m;
            // NumberStyles.None refuses signs and spaces inside the digits. Hours above 14 are
            // refused, which matches the widest real offsets.
            if (!int.TryParse(s.Substring(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out h)
                || !int.TryParse(s.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out m)
                || h > 14 || m > 59) return false;
            off = new TimeSpan(h, m, 0);
            if (s[0] == '-') off = off.Negate();
            return true;
        }

        /// <summary>
        /// Formats an offset the way TryOffset reads it back, so what the server proposes
        /// and what it accepts are the same set.
        /// </summary>
        public static string OffsetText(TimeSpan off)
        {
            // Hours and minutes carry the same sign, so both are made absolute after the sign is
            // written. For example -05:30 gives "-05:30".
            return (off < TimeSpan.Zero ? "-" : "+")
                + Math.Abs(off.Hours).ToString("00", CultureInfo.InvariantCulture) + ":"
                + Math.Abs(off.Minutes).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The UTC instant of midnight at the start of the day, in the tenant zone.
        /// </summary>
        public static DateTimeOffset DayStart(DateTime day, TimeZoneInfo zone)
        {
            var d = DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified);
            // A local midnight skipped by a clock change gets the zone's standard offset from
            // GetUtcOffset. It is not refused, unlike an invalid time in Instant.
            return new DateTimeOffset(d, zone.GetUtcOffset(d)).ToUniversalTime();
        }

        /// <summary>
        /// Resolves a local time to its UTC instant. A time that does not exist in the
        /// zone (spring-forward) is refused. A time that occurs twice (fall-back) must come
        /// with the offset that says which one is meant; without a matching one it is
        /// refused and the candidate offsets are listed, later one first.
        /// </summary>
        public static DateTimeOffset Instant(DateTime local, TimeZoneInfo zone, string offset, string field)
        {
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(local)) throw new ReportRangeError("time_invalid", field);
            if (zone.IsAmbiguousTime(local))
            {
                var offs = zone.GetAmbiguousTimeOffsets(local);
                // The offsets are sorted descending, so the later-listed, larger offset comes
                // first. For a +02:00/+01:00 fall-back, "+02:00" is listed first.
                Array.Sort(offs);
                Array.Reverse(offs);
                TimeSpan suggested;
                // A given offset is honoured only when it is one of the two real candidates. Any
                // other offset is refused just like a missing one.
                if (TryOffset(offset, out suggested))
                    foreach (var o in offs)
                        if (o == suggested) return new DateTimeOffset(local, o).ToUniversalTime();
                var ex = new ReportRangeError("time_ambiguous", field);
                foreach (var o in offs) ex.Offsets.Add(OffsetText(o));
                throw ex;
            }
            // Ordinary times ignore any offset that was sent.
            return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
        }

        /// <summary>
        /// Resolves a request to a range on the tenant's local calendar.
        ///
        /// A non-empty preset wins over from and to. The shift preset uses the shift's
        /// start instant as-is and ends now; without a shift it falls back to today.
        /// </summary>
        public static ReportRange Parse(string preset, string from, string to,
            string fromOff, string toOff, TimeZoneInfo zone, DateTimeOffset now,
            int defaultDaysBack, int maxDays, DateTimeOffset? shiftStart,
            DayOfWeek weekStart)
        {
            if (zone == null) zone = TimeZoneInfo.Utc;
            var localNow = TimeZoneInfo.ConvertTime(now, zone);
            // "Today" is the tenant's local day, not the server's or UTC, and this matters near
            // midnight.
            var today = DateTime.SpecifyKind(localNow.Date, DateTimeKind.Unspecified);
            preset = (preset ?? "").Trim().ToLowerInvariant();

            var r = new ReportRange { Zone = zone, Preset = Custom };

            if (preset.Length > 0 && preset != Custom)
            {
                DateTime first, end;
                switch (preset)
                {
                    case Today: first = today; end = today.AddDays(1); break;
                    case Yesterday: first = today.AddDays(-1); end = today; break;
                    // Seven days including today: today minus 6 up to the end of today.
                    case Last7: first = today.AddDays(-6); end = today.AddDays(1); break;
                    case ThisWeek: first = LocalDay.WeekStart(today, weekStart); end = today.AddDays(1); break;
                    case ThisMonth: first = new DateTime(today.Year, today.Month, 1); end = today.AddDays(1); break;
                    case LastMonth:
                        // The first of this month is the exclusive end, so the whole of the
                        // previous month is covered whatever its length.
                        end = new DateTime(today.Year, today.Month, 1);
                        first = end.AddMonths(-1);
                        break;
                    case Shift:
                        if (shiftStart.HasValue)
                        {
                            // The instants are the boundaries. The end is the start of
                            // the next whole second after now.
                            var shiftFromValue = shiftStart.Value.ToUniversalTime();
                            // For example, 14:03:07.250 becomes 14:03:08, and an exact 14:03:07
                            // becomes 14:03:08 as well.
                            var shiftToUtc = new DateTimeOffset(
                                now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerSecond + TimeSpan.TicksPerSecond,
                                TimeSpan.Zero);
                            // A shift start in the future would give an empty or backward range,
                            // so the range is forced to one second long.
                            if (shiftToUtc <= shiftFromValue) shiftToUtc = shiftFromValue.AddSeconds(1);
                            r.Preset = Shift;
                            r.FromUtc = shiftFromValue;
                            r.ToUtc = shiftToUtc;
                            r.FromLocal = DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(shiftFromValue, zone).DateTime, DateTimeKind.Unspecified);
                            r.ToLocal = DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(shiftToUtc, zone).DateTime, DateTimeKind.Unspecified);
                            return r;
                        }
                        first = today;
                        end = today.AddDays(1);
                        // Without a shift the request is echoed back as today, so an export does
                        // not claim a shift window.
                        preset = Today;
                        break;
                    default:
                        throw new ReportRangeError("range_invalid", "preset");
                }

                r.Preset = preset;
                Days(r, first, end, zone);
                return r;
            }

            DateTime a, b;
            bool timeA = false, timeB = false;
            bool hasFrom = (from ?? "").Trim().Length > 0;
            bool hasTo = (to ?? "").Trim().Length > 0;
            if (hasFrom && !TryEnd(from, out a, out timeA)) throw new ReportRangeError("range_invalid", "from");
            if (hasTo && !TryEnd(to, out b, out timeB)) throw new ReportRangeError("range_invalid", "to");
            // These repeat calls only assign a, b and the time flags. Empty input leaves them
            // false, and a or b is read only when hasFrom or hasTo is set.
            TryEnd(from, out a, out timeA);
            TryEnd(to, out b, out timeB);

            if (!timeA && !timeB)
            {
                var end = hasTo ? b : today;
                var start = hasFrom ? a : end.AddDays(-defaultDaysBack);
                // Day ranges given backwards are swapped. Timed ranges are refused instead, below.
                if (end < start) { var swap = end; end = start; start = swap; }
                // end is inclusive here, so maxDays 366 lets 367 calendar days through, clamped
                // from the start.
                if ((end - start).TotalDays > maxDays)
                {
                    start = end.AddDays(-maxDays);
                    r.Clamped = true;
                }
                r.DateOnly = true;
                Days(r, start, end.AddDays(1), zone);
                return r;
            }

            // When only the end is timed, the default start counts back from that end's day at
            // midnight and not from its time of day.
            var fromLocal = hasFrom ? a : (timeB && !timeA ? b.Date : b).AddDays(-defaultDaysBack);
            var toLocal = hasTo
                ? (timeB ? b : b.AddDays(1))
                : today.AddDays(1);

            // An explicit start day begins at its midnight. An end before the start is
            // refused below, never corrected.
            if (hasFrom && !timeA) fromLocal = a.Date;

            r.FromLocal = fromLocal;
            r.ToLocal = toLocal;
            r.FromUtc = timeA ? Instant(fromLocal, zone, fromOff, "from") : DayStart(fromLocal, zone);
            r.ToUtc = timeB ? Instant(toLocal, zone, toOff, "to") : DayStart(toLocal, zone);

            // Only an ambiguous end echoes its offset back.
            if (timeA && zone.IsAmbiguousTime(fromLocal))
                r.FromOffset = OffsetText(TimeZoneInfo.ConvertTime(r.FromUtc, zone).Offset);
            if (timeB && zone.IsAmbiguousTime(toLocal))
                r.ToOffset = OffsetText(TimeZoneInfo.ConvertTime(r.ToUtc, zone).Offset);

            if (r.ToUtc <= r.FromUtc) throw new ReportRangeError("range_order", "to");
            // Local span, so one extra day is allowed because the exclusive end lies a day past
            // the last day.
            if ((r.ToLocal - r.FromLocal).TotalDays > maxDays + 1)
                throw new ReportRangeError("range_too_long", "from");
            return r;
        }

        /// <summary>
        /// A range from exact instants, for boundaries a client already holds as
        /// instants rather than dates. Text without an offset is taken as UTC.
        /// </summary>
        public static ReportRange OfInstants(string fromUtc, string toUtc, TimeZoneInfo zone, int maxDays)
        {
            DateTimeOffset a, b;
            if (!DateTimeOffset.TryParse(fromUtc ?? "", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out a))
                throw new ReportRangeError("range_invalid", "from_utc");
            if (!DateTimeOffset.TryParse(toUtc ?? "", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out b))
                throw new ReportRangeError("range_invalid", "to_utc");
            if (zone == null) zone = TimeZoneInfo.Utc;
            var r = new ReportRange { Zone = zone, FromUtc = a.ToUniversalTime(), ToUtc = b.ToUniversalTime() };
            r.FromLocal = LocalOf(r.FromUtc, zone);
            r.ToLocal = LocalOf(r.ToUtc, zone);
            if (r.ToUtc <= r.FromUtc) throw new ReportRangeError("range_order", "to_utc");
            // Measured on UTC instants, so a clock change inside the range can move the limit by
            // an hour.
            if ((r.ToUtc - r.FromUtc).TotalDays > maxDays + 1)
                throw new ReportRangeError("range_too_long", "from_utc");
            return r;
        }

        public static ReportRange OfDays(DateTime first, DateTime last, TimeZoneInfo zone)
        {
            var r = new ReportRange { Zone = zone ?? TimeZoneInfo.Utc, DateOnly = true };
            Days(r, first, last.Date.AddDays(1), r.Zone);
            return r;
        }

        private static void Days(ReportRange r, DateTime a, DateTime b, TimeZoneInfo zone)
        {
            r.FromLocal = DateTime.SpecifyKind(a.Date, DateTimeKind.Unspecified);
            r.ToLocal = DateTime.SpecifyKind(b.Date, DateTimeKind.Unspecified);
            r.FromUtc = DayStart(a, zone);
            r.ToUtc = DayStart(b, zone);
        }

        /// <summary>
        /// A window can never reach earlier than the first day this tenant has data for.
        /// Returns true when the start was actually moved.
        /// </summary>
        public static bool ClampFrom(ReportRange r, DateTime earliest)
        {
            // Compared by day, so earliest is expected to be a date. Any time of day is dropped
            // below.
            if (r.FirstDay >= earliest) return false;
            var d = DateTime.SpecifyKind(earliest.Date, DateTimeKind.Unspecified);
            // When the whole range lies before the data, it becomes the earliest day alone rather
            // than an empty or backward range.
            if (r.ToLocal <= d)
            {
                r.ToLocal = d.AddDays(1);
                r.ToUtc = DayStart(r.ToLocal, r.Zone);
                // Ends recomputed from midnights are no longer ambiguous, so any old offsets must
                // go.
                r.ToOffset = "";
            }
            r.FromLocal = d;
            r.FromUtc = DayStart(d, r.Zone);
            r.FromOffset = "";
            r.Clamped = true;
            return true;
        }

        /// <summary>
        /// The calendar months from the one holding the day before the range to the one
        /// holding the day after it, as yyyy-MM keys in order.
        /// </summary>
        public static List<string> Months(ReportRange r)
        {
            var list = new List<string>();
            // The month before the first day is included only when the range starts on a 1st. The
            // same rule applies at the end, because the day past the last day is checked.
            var m = new DateTime(r.FirstDay.AddDays(-1).Year, r.FirstDay.AddDays(-1).Month, 1);
            for (var last = r.LastDay.AddDays(1); m <= last; m = m.AddMonths(1))
                list.Add(m.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            return list;
        }

        /// <summary>
        /// The tenant-local date and time of an instant.
        /// </summary>
        public static DateTime LocalOf(DateTimeOffset at, TimeZoneInfo zone)
        {
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(at, zone).DateTime, DateTimeKind.Unspecified);
        }

        // The local date-time shapes accepted: ISO "T" or a space, with or without seconds.
        private static readonly string[] TimeForms =
        {
            "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss",
            "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss",
        };
    }
}
