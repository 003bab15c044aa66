using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // Leave domain rules: the working days a leave covers, accrual, overlap and the reports.
    //
    // One rule above all: a day someone is not scheduled to work is never a day of their leave. A
    // 3-day leave over a public holiday costs 2 days, and one over the weekend costs the days between
    // only.
    public static class HrLeave
    {
        // ---------- working days ----------

        // Is this staff member scheduled to work on `d` — the holiday always wins, then their rota when
        // they have one, then the shop's weekend.
        public static bool Working(DateTime d, StaffMember m, HrSettings s)
        {
            // A holiday is checked first so it beats even a rota that lists that weekday.
            if (s.IsHoliday(d)) return false;
            // Once a person has any rota entry, the shop weekend no longer applies to them: only
            // days their rota names count as working.
            if (m != null && m.Schedule.Count > 0) return m.ScheduleOf(d.DayOfWeek) != null;
            return !s.Weekend.Contains((int)d.DayOfWeek);
        }

        // How many working days the period costs. A half-day leave on a single working day counts 0.5.
        public static decimal CountDays(DateTime from, DateTime to, bool half, StaffMember m, HrSettings s)
        {
            // An unset start or a reversed period costs nothing rather than a negative count.
            if (from == DateTime.MinValue || to < from) return 0m;
            decimal n = 0m;
            // Both ends are taken by date only and the last day is included, so a request from
            // Monday to Wednesday walks three days.
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
                if (Working(d, m, s)) n++;
            // The half only applies when the single day is a working day; a half-day on a holiday
            // stays at 0, and a multi-day request is never halved here.
            if (half && from.Date == to.Date && n == 1m) n = 0.5m;
            return n;
        }

        // ---------- validation ----------

        // Empty string when the request is fit to save: a known type, real dates inside a year at most,
        // a period that actually covers working time, and no overlap with the person's own live
        // requests (found through `Own()`).
        public static string Check(LeaveRequest r, IEnumerable<LeaveRequest> existing, HrSettings s, StaffMember m)
        {
            if (r == null || s.Type(r.Type) == null) return "hr_err_leave_type";
            DateTime a = r.FromDay, b = r.ToDay;
            if (a == DateTime.MinValue || b == DateTime.MinValue || b < a) return "hr_err_leave_dates";
            // This guards against a runaway loop in CountDays over a bad date. The limit is 366
            // days between the ends, so a full leap year still passes.
            if ((b - a).TotalDays > 366) return "hr_err_leave_dates";
            if (r.Half && a != b) return "hr_err_leave_half";
            // A period made only of weekend or holiday days is rejected, since saving it would
            // charge nothing.
            if (CountDays(a, b, r.Half, m, s) <= 0m) return "hr_err_leave_none";
            // The loop returns on its first item, so the check only asks whether any clash exists.
            foreach (LeaveRequest x in Own(existing, r)) return "hr_err_leave_overlap";
            return "";
        }

        // The same person's live requests that share days with this one. The request's own id is
        // ignored, so editing never blocks itself.
        public static List<LeaveRequest> Own(IEnumerable<LeaveRequest> existing, LeaveRequest r)
        {
            List<LeaveRequest> keep = new List<LeaveRequest>();
            if (existing != null) foreach (LeaveRequest x in existing)
                    if (x.Id != r.Id && x.Staff == r.Staff && x.Live && Overlap(x, r.FromDay, r.ToDay)) keep.Add(x);
            return keep;
        }

        // A conflict between two people is a team matter, not a save blocker.
        public static List<LeaveRequest> Team(IEnumerable<LeaveRequest> existing, LeaveRequest r)
        {
            List<LeaveRequest> keep = new List<LeaveRequest>();
            if (existing != null) foreach (LeaveRequest x in existing)
                    if (x.Id != r.Id && x.Staff != r.Staff && x.Live && Overlap(x, r.FromDay, r.ToDay)) keep.Add(x);
            return keep;
        }

        public static bool Overlap(LeaveRequest x, DateTime from, DateTime to)
        {
            // Both ends are inclusive, so two requests that share only their edge day still
            // overlap.
            return x.FromDay <= to && x.ToDay >= from;
        }

        // ---------- accrual, bank and carry-over ----------

        private static decimal DaysOfYear(int year)
        {
            return DateTime.IsLeapYear(year) ? 366m : 365m;
        }

        // Whole days of `year` the person was with the shop: joined up to leaving, counted up to
        // `upTo`, clipped to the year itself.
        public static int EmployedDays(int year, DateTime joined, DateTime left, DateTime upTo)
        {
            DateTime a = new DateTime(year, 1, 1), b = new DateTime(year, 12, 31);
            // A join before the year starts, or an unset join, leaves the year start in place.
            if (joined != DateTime.MinValue && joined > a) a = joined.Date;
            if (left != DateTime.MinValue && left < b) b = left.Date;
            // The upTo value is not passed through `.Date` before this test, so a time on the last
            // day still counts that whole day.
            if (upTo < b) b = upTo.Date;
            if (b < a) return 0;
            // This adds 1 because both ends are included. The whole of a non-leap year gives 365.
            return (int)(b - a).TotalDays + 1;
        }

        // The annual entitlement accrued by `upTo`: the yearly figure spread over the days of the year,
        // with a part-year employment pro rata, rounded to 2 decimals. Zero when there is no yearly
        // figure.
        public static decimal Accrual(decimal perYear, int year, DateTime joined, DateTime left, DateTime upTo)
        {
            if (perYear <= 0m) return 0m;
            // The day count is multiplied before dividing so the rate is not rounded early. For
            // example, 21 days a year with a 1 July join in a 365-day year gives 21*184/365 =
            // 10.59.
            return Math.Round(perYear * EmployedDays(year, joined, left, upTo) / DaysOfYear(year),
                              2, MidpointRounding.AwayFromZero);
        }

        // Days of one person with the given status inside an interval, working days only: a request is
        // clipped to the interval and counted through `CountDays`, so weekends and holidays in the
        // middle of a period are not charged. A half-day request counts 0.5 when its day is a working
        // day.
        public static decimal DaysIn(IEnumerable<LeaveRequest> all, string staffId, string type,
                                     string status, DateTime from, DateTime to, StaffMember m, HrSettings s)
        {
            decimal n = 0m;
            if (all == null) return 0m;
            foreach (LeaveRequest r in all)
            {
                // A null type counts every type, while status is matched exactly.
                if (r.Staff != staffId || r.Status != status || (type != null && r.Type != type)) continue;
                DateTime a = r.FromDay > from ? r.FromDay : from;
                DateTime b = r.ToDay < to ? r.ToDay : to;
                if (b < a) continue;
                // A half-day is only charged when its single day is a working day, so a half-day
                // that falls on a holiday costs nothing.
                n += r.Half && r.FromDay == r.ToDay
                         ? (Working(a, m, s) ? 0.5m : 0m)
                         : CountDays(a, b, false, m, s);
            }
            return n;
        }

        // Where one staff member stands on one type for `year`. `f` may be null (file not linked):
        // the join day then comes from the staff record, with no exit cut.
        public static LeaveBalance Balance(LeaveType t, StaffMember m, HrEmployee f,
                                           IEnumerable<LeaveRequest> all, int year, DateTime asOf, HrSettings s)
        {
            // A yearly figure of zero or less marks the type as unlimited. Entitled and Accrued
            // then carry that raw figure for non-accruing types.
            LeaveBalance b = new LeaveBalance { Type = t.Code, Year = year, Unlimited = t.Days <= 0m };
            DateTime joined = f != null ? f.JoinedDay(m) : (m == null ? DateTime.MinValue : HrKeys.ParseDay(m.Start));
            DateTime left = f != null ? f.LeftDay : DateTime.MinValue;
            DateTime yearEnd = new DateTime(year, 12, 31);
            // For a past year the figures are taken as at year end, and for the current year as at
            // asOf.
            DateTime upTo = asOf < yearEnd ? asOf : yearEnd;

            if (t.Accrues)
            {
                // Entitled uses the year end so a part-year joiner sees the full pro-rata share of
                // the year ahead.
                b.Entitled = Accrual(t.Days, year, joined, left, yearEnd); // what the full year will bring
                b.Accrued = Accrual(t.Days, year, joined, left, upTo);     // what has come due by now
            }
            else
            {
                b.Entitled = t.Days;
                b.Accrued = t.Days;
            }
            // Carry-over only exists for accruing types with a positive cap.
            if (t.Accrues && t.Carry > 0m) b.Carried = Carry(t, m, f, all, year, s, 0);

            // Both the staff record and the file may be missing; the empty id then matches no
            // request, so Taken and Pending are both 0.
            string sid = m != null ? m.Id : (f != null ? f.StaffId : "");
            b.Taken = DaysIn(all, sid, t.Code, "approved", new DateTime(year, 1, 1), yearEnd, m, s);
            b.Pending = DaysIn(all, sid, t.Code, "pending", new DateTime(year, 1, 1), yearEnd, m, s);
            return b;
        }

        // Carry-over: last year's bank that survived last year's own cap, capped again now. `depth`
        // guards the recursion (the year before's carry, the year before's, ...) against runaway chains.
        public static decimal Carry(LeaveType t, StaffMember m, HrEmployee f, IEnumerable<LeaveRequest> all,
                                    int year, HrSettings s, int depth)
        {
            DateTime joined = f != null ? f.JoinedDay(m) : (m == null ? DateTime.MinValue : HrKeys.ParseDay(m.Start));
            int prev = year - 1;
            // The recursion stops at the join year, because nothing carries from before it. The
            // depth limit caps the chain at about 11 years.
            if (depth > 10 || joined == DateTime.MinValue || joined.Year > prev) return 0m;
            DateTime left = f != null ? f.LeftDay : DateTime.MinValue;
            decimal accrued = Accrual(t.Days, prev, joined, left, new DateTime(prev, 12, 31));
            decimal before = Carry(t, m, f, all, prev, s, depth + 1);
            string sid = m != null ? m.Id : (f != null ? f.StaffId : "");
            decimal taken = DaysIn(all, sid, t.Code, "approved", new DateTime(prev, 1, 1), new DateTime(prev, 12, 31), m, s);
            // The result is clamped between 0 and the cap: overspending never carries a debt, and
            // a large bank carries only t.Carry. For example, with cap 5, accrued 21, carried 3
            // and taken 15, the carry is min(5, 9) = 5.
            return Math.Max(0m, Math.Min(t.Carry, accrued + before - taken));
        }

        // day -> the approved request covering that day (a later request overwrites an earlier one on
        // a clash).
        public static Dictionary<DateTime, LeaveRequest> Marks(IEnumerable<LeaveRequest> all, string staffId,
                                                               DateTime from, DateTime to)
        {
            Dictionary<DateTime, LeaveRequest> d = new Dictionary<DateTime, LeaveRequest>();
            if (all == null) return d;
            foreach (LeaveRequest r in all)
            {
                // The days here are not clipped to working days, so weekends inside a request are
                // marked too.
                if (r.Staff != staffId || r.Status != "approved") continue;
                DateTime a = r.FromDay > from ? r.FromDay : from;
                DateTime b = r.ToDay < to ? r.ToDay : to;
                // When a request lies outside the range, a > b and the loop adds nothing.
                for (DateTime day = a; day <= b; day = day.AddDays(1))
                    d[day] = r;
            }
            return d;
        }

        // ---------- payroll cut ----------

        // The days of approved leave inside a period, each weighted by its type's DeductShare; types
        // that deduct nothing are skipped.
        public static decimal UnpaidDays(IEnumerable<LeaveRequest> all, StaffMember m, HrSettings s,
                                         DateTime from, DateTime to)
        {
            decimal days = 0m;
            if (all == null || m == null) return 0m;
            foreach (LeaveRequest r in all)
            {
                if (r.Staff != m.Id || r.Status != "approved") continue;
                LeaveType t = s.Type(r.Type);
                // Types with no deduction are skipped early. A share of 0.5 makes each unpaid day
                // weigh half.
                if (t == null || t.DeductShare == 0m) continue;
                DateTime a = r.FromDay > from ? r.FromDay : from;
                DateTime b = r.ToDay < to ? r.ToDay : to;
                if (b < a) continue;
                decimal n = r.Half && r.FromDay == r.ToDay ? (Working(a, m, s) ? 0.5m : 0m) : CountDays(a, b, false, m, s);
                days += n * t.DeductShare;
            }
            return days;
        }

        // ---------- calendar ----------

        public sealed class CalendarDay
        {
            public DateTime Date;
            public Holiday Holiday;
            public bool Weekend;
            /// <summary>
            /// These are all live requests covering the day, for any staff member.
            /// </summary>
            public readonly List<LeaveRequest> Off = new List<LeaveRequest>();
        }

        // One entry per day in the period, already labelled with its holiday and weekend; each day's
        // people are its live requests.
        public static List<CalendarDay> Calendar(IEnumerable<LeaveRequest> all, HrSettings s,
                                                 DateTime from, DateTime to)
        {
            List<CalendarDay> days = new List<CalendarDay>();
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                // Weekend uses only the shop setting, not each person's rota.
                CalendarDay c = new CalendarDay { Date = d, Holiday = s.HolidayOf(d), Weekend = s.Weekend.Contains((int)d.DayOfWeek) };
                if (all != null) foreach (LeaveRequest r in all)
                        if (r.Live && r.FromDay <= d && r.ToDay >= d) c.Off.Add(r);
                days.Add(c);
            }
            return days;
        }

        // ---------- display ----------

        // The type's own name, else its system translation, else the raw code.
        public static string TypeName(LeaveType t, string locale)
        {
            if (t == null) return "";
            if (t.Name.Length > 0) return t.Name;
            // The translator is assumed to echo the key back when it has no entry, so an unchanged
            // key falls back to the raw code.
            string k = "hr_lt_" + t.Code, v = ZalteRio.L.For(locale).T(k);
            return v != k ? v : t.Code;
        }
    }
}
