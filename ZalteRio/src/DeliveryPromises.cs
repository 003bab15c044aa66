using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalteRio
{
    /// <summary>
    /// Delivery-day rules, as plain functions.
    ///
    /// THE RULE THE WHOLE FEATURE HANGS ON: compare in UTC, display in store local time.
    /// Overdue is an instant ("the promised time has passed"), but Today / Upcoming /
    /// Overdue are calendar buckets and a calendar day is zone-relative. So we convert to
    /// the STORE zone and take its .Date, rather than mixing a UTC instant with a local
    /// date offset.
    /// </summary>
    public static class DeliveryPromises
    {
        /// <summary>store_tz holds a zone id; empty means "this PC".</summary>
        public const string ZoneSetting = "store_tz";
        /// <summary>
        /// Most entries kept in an order's DueLog; Apply drops the oldest once the count goes past
        /// this, while DuePending keeps every edit until TakePending.
        /// </summary>
        public const int LogMax = 5;

        public const string Today = "today", Upcoming = "upcoming", Overdue = "overdue",
                            Unscheduled = "unscheduled", All = "all";
        /// <summary>
        /// Counts walks this list, so every filter here gets a count, All included, even when it
        /// matched nothing.
        /// </summary>
        public static readonly string[] Filters = new string[] { Today, Upcoming, Overdue, Unscheduled, All };

        /// <summary>
        /// Column order has to stay in step with the cells Rows builds, one for one.
        /// </summary>
        public static readonly string[] CsvColumns = new string[]
        { "order", "status", "customer", "phone", "address", "promised",
          "promised_day", "promised_time", "promised_until",
          "promised_utc", "promised_until_utc", "store_zone", "overdue",
          "ordered_at", "note" };

        // Error keys.
        public const string ErrGap = "dlv_due_err_gap", ErrWindow = "dlv_due_err_window",
                            ErrTime = "dlv_due_err_time";

        // ---------- Zones ----------

        /// <summary>Null when the id is missing or unknown — callers fall back explicitly.</summary>
        public static TimeZoneInfo FindZone(string id)
        {
            // Null, empty or blank gives null before the lookup, so StoreZone and ZoneOf go to
            // their fallback instead of catching.
            if (string.IsNullOrWhiteSpace(id)) return null;
            // An unknown or badly formed id throws here; any exception becomes null, so a bad
            // stored setting never stops the caller.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id.Trim()); }
            catch (Exception) { return null; }
        }

        /// <summary>The shop's zone, or this PC's when the setting is empty/unknown.</summary>
        public static TimeZoneInfo StoreZone(string setting)
        {
            // Whenever the store_tz setting can't be resolved, dates are bucketed on this PC's
            // clock.
            return FindZone(setting) ?? TimeZoneInfo.Local;
        }

        /// <summary>The zone a promise was entered in, falling back to the given one.</summary>
        private static TimeZoneInfo ZoneOf(DeliveryPromise p, TimeZoneInfo fallback)
        {
            // The promise's own recorded zone wins; then the given fallback; then the PC zone, so
            // a null fallback still gives a zone.
            return FindZone(p.Zone) ?? fallback ?? TimeZoneInfo.Local;
        }

        // ---------- Strict formats ----------

        public static bool TryDay(string s, out DateTime day)
        {
            // Only an exact four-digit year, two-digit month and day are accepted, whatever the UI
            // culture, so "2026-6-3" fails.
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        /// <summary>HH:mm, 00:00-23:59. No seconds, no 12-hour forms.</summary>
        public static bool TryHm(string s, out int minutes)
        {
            minutes = -1;
            s = (s ?? "").Trim();
            // Exactly five characters with a colon in the middle: "9:30" and "09:30:00" are both
            // turned away.
            if (s.Length != 5 || s[2] != ':') return false;
            int h, m;
            // NumberStyles.None rejects signs and blanks, so "-1:30" or " 9:30" cannot slip
            // through as numbers.
            if (!int.TryParse(s.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out h))
                return false;
            if (!int.TryParse(s.Substring(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out m))
                return false;
            // Hours 0-23, minutes 0-59, so 24:00 is refused; 13:45 gives 13*60+45 = 825 minutes.
            if (h > 23 || m > 59) return false;
            minutes = h * 60 + m;
            return true;
        }

        public static bool TryUtc(string s, out DateTimeOffset at)
        {
            // AdjustToUniversal gives back an offset of zero, so two parsed stamps compare as
            // instants whatever the local zone.
            return DateTimeOffset.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out at);
        }

        public static string Hm(int minutes)
        {
            // Inverse of TryHm for 0-1439: 825 gives "13:45". Larger values are not wrapped, so
            // 1500 would give "25:00".
            return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
                   (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        private static string UtcText(DateTimeOffset at)
        {
            // Same shape TryUtc reads, so a stored Utc can always be parsed back.
            return at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // ---------- Building a promise ----------

        /// <summary>A date-only promise: no instant, so never overdue. Zone is still recorded.</summary>
        public static DeliveryPromise OnDay(DateTime day, TimeZoneInfo zone)
        {
            // Zone gets the Id of the zone passed in, not the store setting, so ZoneOf can later
            // recover the zone the date was typed in.
            return new DeliveryPromise
            {
                Day = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Zone = (zone ?? TimeZoneInfo.Local).Id
            };
        }

        /// <summary>
        /// The promise the shop typed: <paramref name="day"/> plus an optional <paramref name="time"/>
        /// and an optional <paramref name="until"/> end of window, in <paramref name="zone"/>.
        /// Empty time means a date-only promise. Errors come back as a key.
        /// </summary>
        public static DeliveryPromise Make(DateTime day, string time, string until,
                                           TimeZoneInfo zone, out string error, out string errArg)
        {
            error = ""; errArg = "";
            zone = zone ?? TimeZoneInfo.Local;
            DeliveryPromise p = OnDay(day, zone);
            // A blank time stops here, so any until text given with it is ignored and the promise
            // is date-only.
            if (string.IsNullOrWhiteSpace(time)) return p;

            // end = -1 means no window; every valid HH:mm is at least 0, so later checks can test
            // end >= 0.
            int start, end = -1;
            if (!TryHm(time, out start)) { error = ErrTime; return null; }
            if (!string.IsNullOrWhiteSpace(until))
            {
                if (!TryHm(until, out end)) { error = ErrTime; return null; }
                // A window must end after it starts on the same day; 22:00-01:00 across midnight
                // is refused.
                if (end <= start) { error = ErrWindow; return null; }
            }
            DateTimeOffset at;
            bool repeated;
            // errArg gets the first valid minute after a spring-forward gap, for the error
            // message.
            if (!Instant(day.Date.AddMinutes(start), zone, out at, out repeated, out errArg))
            {
                error = ErrGap;
                return null;
            }
            p.Time = Hm(start);
            p.Utc = UtcText(at);
            // The offset is stored with the promise so a fall-back repeated time keeps its side;
            // Key adds it, so the two 01:30s differ.
            p.Off = ReportRanges.OffsetText(at.Offset);
            p.Repeated = repeated;
            if (end >= 0)
            {
                DateTimeOffset endAt;
                bool endRepeated;
                // The end of the window is checked on its own: it can fall into a gap even when
                // the start does not.
                if (!Instant(day.Date.AddMinutes(end), zone, out endAt, out endRepeated, out errArg))
                {
                    error = ErrGap;
                    return null;
                }
                p.Until = Hm(end);
                p.UntilUtc = UtcText(endAt);
                p.UntilOff = ReportRanges.OffsetText(endAt.Offset);
                // The promise counts as repeated if either end hit a fall-back hour; Shown then
                // prints the offset.
                p.Repeated = p.Repeated || endRepeated;
            }
            return p;
        }

        /// <summary>
        /// The exact instant a wall-clock time means in a zone.
        /// A spring-forward gap (02:30 when clocks go 02:00 -> 03:00) is invalid: false, with
        /// the first valid minute. A fall-back repeat is valid and repeated, and takes the
        /// EARLIER daylight occurrence.
        /// </summary>
        public static bool Instant(DateTime local, TimeZoneInfo zone, out DateTimeOffset at,
                                   out bool repeated, out string firstValid)
        {
            // Unspecified kind makes the zone read the time as its own wall clock; a Local or Utc
            // kind would be read against that clock instead.
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            at = DateTimeOffset.MinValue;
            repeated = false;
            firstValid = "";
            if (zone.IsInvalidTime(local))
            {
                DateTime d = local;
                // Steps one minute at a time to find the first valid minute; the 1440 cap (one
                // day) stops a bad zone from looping forever.
                for (int n = 0; n < 1440 && zone.IsInvalidTime(d); d = d.AddMinutes(1), n++) { }
                firstValid = d.ToString("HH:mm", CultureInfo.InvariantCulture);
                return false;
            }
            TimeSpan offset;
            if (zone.IsAmbiguousTime(local))
            {
                TimeSpan[] offsets = zone.GetAmbiguousTimeOffsets(local);
                offset = offsets[0];
                // The largest offset is the earlier instant: 01:30 at UTC+2 is 23:30 UTC, an hour
                // before 01:30 at UTC+1.
                foreach (TimeSpan t in offsets) if (t > offset) offset = t;
                repeated = true;
            }
            else
            {
                offset = zone.GetUtcOffset(local);
            }
            at = new DateTimeOffset(local, offset);
            return true;
        }

        // ---------- What a promise means as an instant ----------

        /// <summary>Null for a date-only promise. A window starts at its Time.</summary>
        public static DateTimeOffset? Start(DeliveryPromise p)
        {
            DateTimeOffset at;
            // A promise with no time has no instant; a Utc that won't parse also gives null, as if
            // date-only.
            if (p == null || p.DateOnly) return null;
            return TryUtc(p.Utc, out at) ? at : null;
        }

        /// <summary>
        /// WHEN THE PROMISE IS BROKEN. A windowed promise breaks when the window ends, not when
        /// it starts — "promised 10:00-14:00" is kept at 10:30. A date-only promise has no
        /// instant, so it returns the END of THAT DATE (end of Day) − that is what keeps it
        /// not-overdue: the calendar day has to be over before the promise can be called broken.
        /// </summary>
        public static DateTimeOffset Deadline(DeliveryPromise p, TimeZoneInfo fallback)
        {
            DateTimeOffset at;
            if (!p.DateOnly)
            {
                // When a window's end can't be parsed, the start is used instead; when neither
                // parses, it falls through to the end of the day.
                if (p.HasWindow && TryUtc(p.UntilUtc, out at)) return at;
                if (TryUtc(p.Utc, out at)) return at;
            }
            DateTime day;
            // An unparsable Day leaves DateTime.MinValue here; the deadline then comes out at the
            // start of its next day.
            TryDay(p.Day, out day);
            // Midnight that starts the next day in the promise's zone is the first instant the
            // promise is broken.
            return ReportRanges.DayStart(day.AddDays(1), ZoneOf(p, fallback));
        }

        /// <summary>
        /// The store-zone calendar day a promise falls on by its INSTANT, with a
        /// date-only promise falling back to its own recorded Day. This is what keeps
        /// today/upcoming/overdue/sort in one coordinate system: never compare
        /// .Due.Day against a StoreDay boundary.
        /// </summary>
        public static DateTime DayIn(DeliveryPromise p, TimeZoneInfo storeZone)
        {
            DateTimeOffset? instant = Start(p);
            if (instant.HasValue)
                return ShopClock.Day(instant.Value, storeZone ?? ZoneOf(p, null));
            DateTime day;
            TryDay(p.Day, out day);
            // A date-only Day is used as typed, with no conversion, even when it was typed in
            // another zone.
            return day.Date;
        }

        public static bool IsOpen(OrderInfo o)
        {
            // An empty status is treated as "new", as Rows does for the export.
            return o != null && OrderStatus.IsOpen(o.Status.Length == 0 ? "new" : o.Status);
        }

        /// <summary>
        /// Overdue = a dated promise whose deadline has passed, still open.
        /// Date-only: the calendar day has to be over first — end of that day, so it is
        /// NEVER overdue on the day itself. An order that is no longer open never is.
        /// </summary>
        public static bool IsOverdue(OrderInfo o, DateTimeOffset now, TimeZoneInfo storeZone)
        {
            if (o == null || o.Due == null || !IsOpen(o)) return false;
            DateTimeOffset deadline = Deadline(o.Due, storeZone);
            // A date-only deadline is the next midnight, which already belongs to the next day, so
            // it is overdue from that moment; a timed one only after its minute has passed.
            return o.Due.DateOnly ? now >= deadline : now > deadline;
        }

        /// <summary>One filter, evaluated on ONE store-zone day.</summary>
        public static bool Matches(string filter, OrderInfo o, DateTimeOffset now, TimeZoneInfo storeZone)
        {
            if (o == null) return false;
            storeZone = storeZone ?? TimeZoneInfo.Local;
            // Today is worked out once in the store zone, so every order is measured against the
            // same day boundary.
            DateTime today = ShopClock.Day(now, storeZone);
            if (filter == Today) return o.Due != null && DayIn(o.Due, storeZone) == today;
            if (filter == Upcoming) return o.Due != null && DayIn(o.Due, storeZone) > today;
            if (filter == Overdue) return IsOverdue(o, now, storeZone);
            if (filter == Unscheduled) return o.Due == null;
            // Any filter name not listed above acts like All and lets every order through.
            return true;                     // All
        }

        /// <summary>
        /// Nearest promise first; ties by order number. An order with NO promise never sorts
        /// ABOVE one that has one — it sinks to the bottom, in entry order among itself, so an
        /// order nobody scheduled never jumps the queue.
        /// </summary>
        public static List<HeldOrder> Queue(IEnumerable<HeldOrder> held, string filter,
                                            DateTimeOffset now, TimeZoneInfo storeZone)
        {
            List<HeldOrder> rows = new List<HeldOrder>();
            foreach (HeldOrder h in held)
                if (h != null && h.Order != null && Matches(filter, h.Order, now, storeZone)) rows.Add(h);
            // List.Sort is not stable, so Compare ends on the order number to keep the same rows
            // in the same order.
            rows.Sort(delegate (HeldOrder a, HeldOrder b) { return Compare(a, b, storeZone); });
            return rows;
        }

        /// <summary>Every filter's row count in ONE pass.</summary>
        public static Dictionary<string, int> Counts(IEnumerable<HeldOrder> held,
                                                     DateTimeOffset now, TimeZoneInfo storeZone)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (string f in Filters) counts[f] = 0;
            foreach (HeldOrder h in held)
            {
                if (h == null || h.Order == null) continue;
                // The filters overlap: an order counts in All and also in Today or Upcoming, and
                // it can be Overdue as well.
                foreach (string f in Filters) if (Matches(f, h.Order, now, storeZone)) counts[f]++;
            }
            return counts;
        }

        private static int Compare(HeldOrder a, HeldOrder b, TimeZoneInfo zone)
        {
            DateTimeOffset? ka = SortKey(a.Order, zone), kb = SortKey(b.Order, zone);
            // An order with a promise sorts before one without, in both directions of the compare.
            if (ka.HasValue != kb.HasValue) return ka.HasValue ? -1 : 1;       // dated first
            // Undated orders keep their entry order by Time; dated ones go by instant.
            int cmp = ka.HasValue ? ka.Value.CompareTo(kb.Value) : a.Time.CompareTo(b.Time);
            return cmp != 0 ? cmp : a.No.CompareTo(b.No);
        }

        /// <summary>
        /// The instant an order sorts by. A date-only promise sorts to the END of its day, so
        /// "delivered Jun 3" comes after anything promised earlier that same day.
        /// </summary>
        public static DateTimeOffset? SortKey(OrderInfo o, TimeZoneInfo zone)
        {
            if (o == null || o.Due == null) return null;
            DateTimeOffset? start = Start(o.Due);
            // End of day less one second keeps a date-only promise inside its own day, 23:59:59 in
            // its zone, after every timed promise that day.
            return start ?? Deadline(o.Due, zone).AddSeconds(-1);
        }

        // ---------- Display ----------

        /// <summary>The full promise as one line: "Wednesday 03/06/2026 11:00–13:00".</summary>
        public static string Shown(DeliveryPromise p, TimeZoneInfo zone, string locale,
                                   string allDay, string untilWord = null)
        {
            if (p == null) return "";
            DateTime day;
            TryDay(p.Day, out day);
            // The offset is only shown for a repeated fall-back time, where 01:30 alone could mean
            // two instants.
            string time = p.Time, until = p.Until, off = p.Repeated ? p.Off : "";

            // Render in the STORE zone when one is given: ONE clock for every order.
            // The instant is the canonical value; a foreign record-local Day/Time must
            // never make a queue row, sort, or eligibility disagree about the same promise.
            DateTimeOffset? instant = Start(p);
            string promiseZone = p.Zone;
            // SameZone counts an empty recorded zone as the store zone, so such a promise shows
            // its stored Day and Time unchanged.
            if (instant.HasValue && zone != null && !SameZone(promiseZone, zone))
            {
                DateTimeOffset conv = TimeZoneInfo.ConvertTime(instant.Value, zone);
                day = conv.Date;
                time = conv.ToString("HH:mm", CultureInfo.InvariantCulture);
                // After the switch to the store zone, it is that zone's ambiguity that decides
                // whether the offset is printed.
                off = zone.IsAmbiguousTime(conv.DateTime) ? ReportRanges.OffsetText(conv.Offset) : "";
                DateTimeOffset uinst;
                if (p.HasWindow && TryUtc(p.UntilUtc, out uinst))
                    until = TimeZoneInfo.ConvertTime(uinst, zone).ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            // A right-to-left locale joins the window with the until-word, or a dash held between LRMs.
            string txt = DayName(day, locale) + " " + day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            // In a right-to-left locale a bare dash can be reordered between numbers; the LRM
            // marks keep "11:00–13:00" in order.
            string sep = IsRtl(locale) ? (string.IsNullOrEmpty(untilWord)
                ? "\u200E" + "–" + "\u200E" : " " + untilWord.Trim() + " ") : "–";
            if (time.Length > 0)
            {
                // Time and Until can be null on a promise built outside Make, which would throw
                // here.
                txt = txt + " " + time + (until.Length > 0 ? sep + until : "");
                if (off.Length > 0) txt = txt + " (UTC" + off + ")";       // a zone-local offset, never a stored UTC instant
            }
            else if (!string.IsNullOrEmpty(allDay)) txt = txt + " (" + allDay + ")";
            return txt;
        }

        private static bool IsRtl(string locale)
        {
            string v = (locale ?? "").Trim().ToLowerInvariant();
            // Only the leading language letters are checked, so "ar-EG" and "ar" both count as
            // right-to-left.
            return v.StartsWith("ar", StringComparison.Ordinal) || v.StartsWith("ur", StringComparison.Ordinal)
                || v.StartsWith("fa", StringComparison.Ordinal) || v.StartsWith("he", StringComparison.Ordinal);
        }

        private static bool SameZone(string id, TimeZoneInfo zone)
        {
            // Zone ids are compared without case; an empty id counts as the same zone.
            return string.IsNullOrEmpty(id) || string.Equals(id, zone.Id, StringComparison.OrdinalIgnoreCase);
        }

        public static string DayName(DateTime day, string locale)
        {
            string name = string.IsNullOrEmpty(locale) ? "en" : locale;
            // An unknown culture name throws; the invariant culture's English day name is used
            // then.
            try { return CultureInfo.GetCultureInfo(name).DateTimeFormat.GetDayName(day.DayOfWeek); }
            catch (Exception) { return CultureInfo.InvariantCulture.DateTimeFormat.GetDayName(day.DayOfWeek); }
        }

        /// <summary>The stored promise as a canonical key — what an edit is judged against.</summary>
        public static string Key(DeliveryPromise p)
        {
            if (p == null) return "";
            // Forms: "2026-06-03", "2026-06-03 11:00" or "2026-06-03 11:00-13:00", with the stored
            // offset at the end. KeyShown reads these back.
            return p.DateOnly ? p.Day : p.Day + " " + p.Time + (p.HasWindow ? "-" + p.Until : "") + p.Off;
        }

        /// <summary>Same promise: same key and, when both exist, the same stored instants.</summary>
        public static bool Same(DeliveryPromise a, DeliveryPromise b)
        {
            // Two promises with the same key but different stored instants, say after the zone
            // changed, still count as a change.
            return Key(a) == Key(b) && (a == null || b == null || (a.Utc == b.Utc && a.UntilUtc == b.UntilUtc));
        }

        /// <summary>True when an existing promise would really change.</summary>
        public static bool NeedsRight(OrderInfo before, DeliveryPromise next)
        {
            // A first promise on an order with none never needs this check; only a real change to
            // an existing one does.
            return before != null && before.Due != null && !Same(before.Due, next);
        }

        // ---------- Editing a promise ----------

        /// <summary>
        /// Sets the promised date and records the change. Returns the entry, or null when the
        /// promise did not actually change (so a re-save with the same date logs nothing).
        /// </summary>
        public static PromiseChange Apply(OrderInfo o, DeliveryPromise next, string by, DateTimeOffset at)
        {
            // Setting the same promise again returns null and writes no log entry, so repeated
            // saves add nothing to the audit.
            if (o == null || Same(o.Due, next)) return null;
            PromiseChange c = new PromiseChange
            {
                At = Stamps.Iso(at),
                By = OrderInfo.Cut(by, 80),
                From = Key(o.Due),
                To = Key(next)
            };
            if (next != null)
            {
                // A copy is stamped, so the caller's promise object is left without By and SetAt.
                next = next.Clone();
                next.By = c.By;
                next.SetAt = c.At;
            }
            o.Due = next;
            o.DueLog.Add(c);
            while (o.DueLog.Count > LogMax) o.DueLog.RemoveAt(0);
            if (o.DuePending == null) o.DuePending = new List<PromiseChange>();
            // Pending grows with no limit until TakePending, so no edit can be lost from the audit
            // by the DueLog trim.
            o.DuePending.Add(c);
            return c;
        }

        /// <summary>
        /// The not-yet-audited edits, detached, and DuePending emptied.
        /// </summary>
        public static List<PromiseChange> TakePending(OrderInfo o)
        {
            List<PromiseChange> batch = new List<PromiseChange>();
            if (o == null || o.DuePending == null) return batch;
            batch.AddRange(o.DuePending);
            // Copied first, then cleared: the list handed back belongs to the caller, and a later
            // Apply starts a new batch.
            o.DuePending.Clear();
            return batch;
        }

        // ---------- Export ----------

        public static List<string[]> Rows(IEnumerable<HeldOrder> held, DateTimeOffset now,
                                          TimeZoneInfo storeZone, string locale, string allDay)
        {
            List<string[]> rows = new List<string[]>();
            foreach (HeldOrder h in held)
            {
                if (h == null || h.Order == null) continue;
                OrderInfo o = h.Order;
                DeliveryPromise d = o.Due;
                // Cells in CsvColumns order; the raw stored fields sit beside the shown text, so
                // the export keeps the instants.
                rows.Add(new[]
                {
                    h.No.ToString(CultureInfo.InvariantCulture),
                    o.Status.Length == 0 ? "new" : o.Status,
                    o.Name.Length > 0 ? o.Name : h.CustomerName,
                    o.Phone,
                    CustomerAddress.OneLine(o.AreaName, o.Address, o.Landmark),
                    Shown(d, storeZone, locale, allDay),
                    d == null ? "" : d.Day,
                    d == null ? "" : d.Time,
                    d == null ? "" : d.Until,
                    d == null ? "" : d.Utc,
                    d == null ? "" : d.UntilUtc,
                    d == null ? "" : d.Zone,
                    IsOverdue(o, now, storeZone) ? "1" : "0",
                    o.At,
                    o.DriverNote
                });
            }
            return rows;
        }
        public static string KeyShown(string key, string locale, string allDay,
                                      string untilWord = null)
        {
            key = (key ?? "").Trim();
            if (key.Length == 0) return "";
            DateTime day;
            // Anything not starting with a date, such as "(none)", is given back as it stands.
            if (key.Length < 10 || !TryDay(key.Substring(0, 10), out day)) return key;
            string line = DayName(day, locale) + " " + day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            string rest = key.Substring(10).Trim();
            int hm;
            if (rest.Length >= 5 && TryHm(rest.Substring(0, 5), out hm))
            {
                string sep = IsRtl(locale) ? (string.IsNullOrEmpty(untilWord)
                    ? "\u200E" + "–" + "\u200E" : " " + untilWord.Trim() + " ") : "–";
                line = line + " " + rest.Substring(0, 5);
                int end;
                // Only a window of "-HH:mm" right after the start is shown; the offset suffix of a
                // repeated time is dropped.
                if (rest.Length >= 11 && rest[5] == '-' && TryHm(rest.Substring(6, 5), out end))
                    line = line + sep + rest.Substring(6, 5);
            }
            else if (rest.Length == 0 && !string.IsNullOrEmpty(allDay))
                line = line + " (" + allDay + ")";
            // A key with a date but junk after it shows just the day, with no all-day label.
            return line;
        }

        /// <summary>A change as one audit line: order, from -> to, who, when.</summary>
        public static string AuditLine(string orderRef, PromiseChange c)
        {
            // An empty From or To prints as "(none)", so a first set and a clear read plainly.
            if (c == null) return "";
            return "delivery: order " + orderRef + " promise " +
                   (c.From.Length > 0 ? c.From : "(none)") + " -> " +
                   (c.To.Length > 0 ? c.To : "(none)") +
                   " by " + c.By + " at " + c.At;
        }
    }

    /// <summary>
    /// The live figures for one menu item. Tracked is false when nothing limits the supply;
    /// Out is then never true.
    /// </summary>
    public sealed class DishFigure
    {
        public Product Dish;
        public bool Tracked;
        public decimal OldStock { get { return Dish == null ? 0m : Dish.Stock; } }
        public decimal CanMake;              // the most of THIS item that can still be served
        /// <summary>
        /// An untracked item is never out, even though CanMake is zero by default.
        /// </summary>
        public bool Out { get { return Tracked && CanMake <= 0m; } }
        public Product Limit;                // whichever resource ran out first, or null
        public decimal LimitPer;             // its usage per item
    }
}
