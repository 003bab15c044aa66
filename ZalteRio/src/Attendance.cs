using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public static class Attendance
    {
        // A shift never runs longer than this; a missed sign-out is closed at `in + 16h`.
        public const int OpenLimitHours = 16;

        /// <summary>
        /// The punches that actually count, after corrections.
        /// Nothing is deleted: a correction names the punch it fixes, and where two corrections name
        /// the same one the newest wins; a voiding correction removes it. Ordered by time, then by id (ordinal).
        /// </summary>
        public static List<Punch> Effective(IEnumerable<Punch> all)
        {
            // Keyed by punch id (ordinal) so a later non-correction punch with an id already kept
            // is skipped, not added twice.
            var alive = new Dictionary<string, Punch>(StringComparer.Ordinal);
            var order = new List<Punch>();
            if (all != null)
                foreach (Punch p in all)
                {
                    if (p == null) continue;
                    if (p.IsCorrection && p.Fix.Length > 0)
                    {
                        string id = p.Fix;
                        // Finds either the punch itself or an earlier correction of it, so a chain
                        // of corrections replaces only its latest link and newest wins.
                        var prev = order.Find(x => x.Id == id || (x.IsCorrection && x.Fix == id));
                        if (prev != null) { order.Remove(prev); alive.Remove(prev.Id); }
                        if (p.Void) continue;               // a voiding correction cancels the punch
                    }
                    else if (p.Void) continue;
                    // A correction keeps its own new id, so it lands here and takes the place of
                    // what it replaced.
                    if (alive.ContainsKey(p.Id)) continue;
                    alive[p.Id] = p;
                    order.Add(p);
                }
            // Equal moments tie-break on id so the order, and everything derived from it, is the
            // same on every run.
            order.Sort((a, b) => { int c = a.Moment.CompareTo(b.Moment); return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id); });
            return order;
        }

        static DateTime Local(DateTimeOffset at, TimeZoneInfo zone)
        {
            // With no zone the offset stored on the punch is used as it stands.
            return Stamps.Local(zone == null ? at : TimeZoneInfo.ConvertTime(at, zone));
        }

        /// <summary>
        /// The state an effective stream leaves a person in: in / break / "" (out). A break only counts
        /// while working, a back only while on break.
        /// </summary>
        public static string StateOf(List<Punch> effective, string staffId, out DateTimeOffset since)
        {
            // Only in and out punches reset the state unconditionally; a stray back or a second
            // break is ignored, never an error.
            string s = ""; since = DateTimeOffset.MinValue;
            foreach (Punch p in effective)
            {
                if (p.Staff != staffId) continue;
                if (p.Kind == "in") { s = "in"; since = p.Moment; }
                else if (p.Kind == "out") { s = ""; since = p.Moment; }
                else if (p.Kind == "break" && s == "in") { s = "break"; since = p.Moment; }
                else if (p.Kind == "back" && s == "break") { s = "in"; since = p.Moment; }
            }
            return s;
        }

        /// <summary>
        /// Whether a punch of this kind is allowed right now: "" on success, or the key of why not.
        /// `in` only while out, `out` while working or on break, `break` only while working, `back` only on break.
        /// </summary>
        public static string CanPunch(string state, string kind)
        {
            switch (kind)
            {
                case "in": return state == "" ? "" : "stf_err_already_in";
                case "out": return state == "in" || state == "break" ? "" : "stf_err_not_in";
                case "break": return state == "in" ? "" : "stf_err_not_in";
                case "back": return state == "break" ? "" : "stf_err_not_on_break";
                default: return "stf_err_kind";
            }
        }

        /// <summary>What the one big button says to do next.</summary>
        public static string NextKind(string state)
        {
            return state == "in" ? "out" : state == "break" ? "back" : "in";
        }

        public sealed class Options
        {
            public decimal OvertimeHours = 8m;
            public int Grace = 5;
            public bool UseSchedule = true;
            public static Options From(Func<string, string, string> setting, bool schedules)
            {
                var o = new Options { UseSchedule = schedules };
                decimal ot;
                // Out-of-range or unparsable settings keep the defaults of 8 hours and 5 minutes
                // rather than failing.
                if (decimal.TryParse(setting("stf_ot_daily", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out ot) && ot >= 0 && ot <= 24) o.OvertimeHours = ot;
                int g;
                if (int.TryParse(setting("stf_grace", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out g) && g >= 0 && g <= 120) o.Grace = g;
                return o;
            }
        }

        /// <summary>
        /// A timesheet over [from,to] from the person's punches only. Facts come out; what's missing is
        /// said, not invented. Worked time is the span in→out minus recorded breaks; overtime per day;
        /// lateness against the schedule. An open shift before today has no out: it's flagged, never
        /// closed with a made-up length.
        /// </summary>
        public static Timesheet Build(StaffMember staff, IEnumerable<Punch> punches, DateTime from, DateTime to, TimeZoneInfo zone, DateTimeOffset now, Options opt)
        {
            if (opt == null) opt = new Options();
            // Time of day is dropped, so both ends are whole days and the range is inclusive.
            from = from.Date; to = to.Date;
            var ts = new Timesheet { Staff = staff, From = from, To = to };
            var eff = new List<Punch>();
            foreach (Punch p in Effective(punches)) if (p.Staff == staff.Id) eff.Add(p);
            bool corrected = false;
            // Looks at the raw punches, voided ones included, so a day can still be marked
            // corrected when its correction voided something.
            foreach (Punch p in punches ?? new List<Punch>()) if (p != null && p.IsCorrection && p.Staff == staff.Id) corrected = true;

            var days = new Dictionary<DateTime, TimesheetDay>();
            DateTime today = Local(now, zone).Date;
            DateTimeOffset shiftIn = DateTimeOffset.MinValue, brk = DateTimeOffset.MinValue;
            // breakMin and brk belong to the current open shift and are reset at every in and
            // every closed out.
            TimesheetDay cur = null; int breakMin = 0;
            foreach (Punch p in eff)
            {
                DateTime l = Local(p.Moment, zone);
                if (p.Kind == "in")
                {
                    // Stays flagged on the earlier day even though the new in starts another day
                    // entry.
                    if (cur != null) cur.MissingOut = true;             // a new in means the open shift never closed
                    cur = Day(days, l.Date, staff);
                    cur.Punches.Add(p);
                    if (cur.FirstIn == DateTime.MinValue || l < cur.FirstIn) cur.FirstIn = l;
                    shiftIn = p.Moment; breakMin = 0; brk = DateTimeOffset.MinValue;
                }
                else if (p.Kind == "break") { if (cur != null && brk == DateTimeOffset.MinValue) { brk = p.Moment; cur.Punches.Add(p); } }
                else if (p.Kind == "back") { if (cur != null && brk != DateTimeOffset.MinValue) { breakMin += Minutes(brk, p.Moment); brk = DateTimeOffset.MinValue; cur.Punches.Add(p); } }
                else if (p.Kind == "out")
                {
                    // Example: in at 08:00, out next day at 09:00 is 25 hours, over the 16-hour
                    // limit, so the in is marked missing its out and this out is treated as an out
                    // with no in.
                    if (cur != null && (p.Moment - shiftIn).TotalHours > OpenLimitHours)
                    {   // the old shift ran to its limit and was never closed: it's missing, not this out's
                        cur.MissingOut = true;
                        cur = null; breakMin = 0; brk = DateTimeOffset.MinValue;
                    }
                    if (cur == null)                                    // an out with no in: flag and stop
                    {
                        TimesheetDay d = Day(days, l.Date, staff);
                        d.MissingIn = true; d.Punches.Add(p);
                        if (l > d.LastOut) d.LastOut = l;
                    }
                    else
                    {
                        // A break still running at sign-out ends at the out, so it counts as
                        // break, not work.
                        if (brk != DateTimeOffset.MinValue) { breakMin += Minutes(brk, p.Moment); brk = DateTimeOffset.MinValue; }
                        int span = Minutes(shiftIn, p.Moment);
                        // Example: in 09:00, out 17:30, 30 break minutes gives 510 - 30 = 480
                        // worked.
                        cur.Worked += Math.Max(0, span - breakMin);
                        cur.Breaks += breakMin;
                        cur.Punches.Add(p);
                        if (l > cur.LastOut) cur.LastOut = l;
                        cur = null; breakMin = 0;
                    }
                }
            }
            if (cur != null)                                            // shift still open (or the day ended without an out)
            {
                // Only a shift from today and under 16 hours counts live time up to now.
                if (cur.Date < today || (now - shiftIn).TotalHours > OpenLimitHours)
                    cur.MissingOut = true;                              // a past day or a runaway shift can't just run on
                else
                {
                    // A break still running is taken off up to now but is not added to Breaks.
                    int span = Minutes(shiftIn, now) - breakMin - (brk != DateTimeOffset.MinValue ? Minutes(brk, now) : 0);
                    cur.Worked += Math.Max(0, span);
                    cur.Breaks += breakMin;
                    cur.OnClock = true;
                    // lastOut stays empty: an open shift has no out to judge by
                }
            }

            if (opt.UseSchedule && staff.Schedule.Count > 0)
            {
                for (DateTime d = from; d <= to; d = d.AddDays(1))
                {
                    ScheduleDay sd = staff.ScheduleOf(d.DayOfWeek);
                    if (sd == null) continue;
                    TimesheetDay day;
                    if (!days.TryGetValue(d, out day))
                    {   // scheduled but nothing clocked by now: absent. Today it stays unmarked until the
                        // scheduled start plus the grace has passed, or every morning starts out as an absence
                        DateTime start = d.AddMinutes(sd.From + opt.Grace);
                        // Example: scheduled from 540 (09:00) with 5 grace; today stays unmarked
                        // until after 09:05 local.
                        if (d < today || (d == today && Local(now, zone) > start))
                        { day = Day(days, d, staff); day.Absent = true; }
                        else continue;
                    }
                    day.Scheduled = sd;
                    if (day.FirstIn != DateTime.MinValue)
                    {
                        // FirstIn is the earliest in of the day, so lateness is judged against the
                        // first arrival only.
                        int late = (int)Math.Floor((day.FirstIn - d.AddMinutes(sd.From)).TotalMinutes);
                        if (late > opt.Grace) { day.Late = true; day.LateBy = late; }
                    }
                    if (day.LastOut != DateTime.MinValue && !day.OnClock)
                    {
                        // From + Minutes is the scheduled end in minutes after midnight; e.g. 540
                        // + 480 ends at 17:00.
                        int early = (int)Math.Floor((d.AddMinutes(sd.From + sd.Minutes) - day.LastOut).TotalMinutes);
                        if (early > opt.Grace) { day.Early = true; day.EarlyBy = early; }
                    }
                }
            }

            // Example: 7.5 hours becomes 450 minutes; zero turns overtime off.
            int otDaily = (int)Math.Round(opt.OvertimeHours * 60m);
            var keys = new List<DateTime>(days.Keys); keys.Sort();
            foreach (DateTime d in keys)
            {
                // Day entries can fall outside the range when punches extend past it; they are
                // dropped here.
                if (d < from || d > to) continue;
                TimesheetDay di = days[d];
                if (otDaily > 0 && di.Worked > otDaily) di.Overtime = di.Worked - otDaily;
                // Corrected only when one of this day's own kept punches is a correction.
                di.Corrected = corrected && di.Punches.Exists(p => p.IsCorrection);
                ts.Days.Add(di);
                ts.Worked += di.Worked; ts.Breaks += di.Breaks; ts.Overtime += di.Overtime;
                if (di.Worked > 0 || di.FirstIn != DateTime.MinValue) ts.DaysWorked++;
                if (di.Late) ts.Late++;
                if (di.Early) ts.Early++;
                if (di.MissingOut || di.MissingIn) ts.Missing++;
                if (di.Absent) ts.Absent++;
            }

            DateTimeOffset since;
            ts.Now = StateOf(eff, staff.Id, out since);
            // Beyond 32 hours the live state is shown as out, looser than the 16-hour limit used
            // for the days.
            if (ts.Now.Length > 0 && (now - since).TotalHours > OpenLimitHours + 16) ts.Now = "";   // a state left open far too long reads as out
            ts.Since = since == DateTimeOffset.MinValue ? DateTime.MinValue : Local(since, zone);
            return ts;
        }

        static TimesheetDay Day(Dictionary<DateTime, TimesheetDay> days, DateTime d, StaffMember staff)
        {
            TimesheetDay day;
            if (!days.TryGetValue(d, out day)) { day = new TimesheetDay { Date = d }; days[d] = day; }
            return day;
        }

        static int Minutes(DateTimeOffset a, DateTimeOffset b)
        {
            // Negative spans clamp to 0 and partial minutes round down.
            return Math.Max(0, (int)Math.Floor((b - a).TotalMinutes));
        }

        /// <summary>A day in hours as "H:MM" for the screens and the paper (ASCII digits only).</summary>
        public static string Hours(int minutes)
        {
            bool neg = minutes < 0; minutes = Math.Abs(minutes);
            // Sign is kept apart so e.g. -75 prints "-1:15", not "-1:-15".
            return (neg ? "-" : "") + (minutes / 60).ToString(CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // ---- corrections ---------------------------------------------------------------------------

        /// <summary>
        /// A correction punch. The original stays on file; the chain reads newest-wins by the corrected
        /// punch. `remove=true` voids the whole punch instead. Who, when, why are on the record.
        /// Value only: the caller writes it.
        /// </summary>
        public static Punch Correction(Punch original, string staffId, string staffName, string kind, string at,
                                       bool remove, string reason, string by, DateTimeOffset made)
        {
            return new Punch
            {
                Id = Ids.New(),
                Staff = original != null ? original.Staff : staffId,
                Name = original != null ? original.Name : staffName,
                Kind = remove && original != null ? original.Kind : kind,
                At = remove && original != null ? original.At : at,
                Via = "manager", By = by ?? "", IsCorrection = true,
                Fix = original != null ? original.Id : "", Void = remove,
                Reason = reason ?? "", Made = Stamps.Iso(made), Dev = original != null ? original.Dev : "", Branch = original != null ? original.Branch : ""
            };
        }

        /// <summary>Why a correction can't be written, or "" if it can: a reason is always needed, the time must parse as ISO.</summary>
        public static string CheckCorrection(Punch original, string kind, string at, bool remove, string reason)
        {
            if (Fmt.IsBlank(reason)) return "stf_err_reason";
            // Voiding needs only a reason and the punch; kind and time are not checked.
            if (remove) return original != null ? "" : "stf_err_punch";
            if (!Punch.KnownKind(kind)) return "stf_err_kind";
            DateTimeOffset o;
            if (!Stamps.TryParseIso(at ?? "", out o)) return "stf_err_time";
            return "";
        }
    }
}
