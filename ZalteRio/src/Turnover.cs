/*
 * Counts staff headcount and movement over a date range for a turnover report. Of decides, for
 * each staff member, whether they were employed on the first and last day and whether they joined
 * or left in between, preferring dates from the matching HR file over the member's own start date.
 * Year calls Of once per month and then once for the whole year.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public static class Turnover
    {
        /// <summary>
        /// Employment on a day is judged from the joining day and the leaving day. With no leaving
        /// day known, the member's Active flag decides instead.
        /// </summary>
        private static bool Employed(StaffMember m, HrEmployee f, DateTime day)
        {
            DateTime join = f != null ? f.JoinedDay(m) : HrKeys.ParseDay(m.Start), left = f != null ? f.LeftDay : DateTime.MinValue;
            // An unknown joining day (MinValue) does not exclude anyone.
            if (join != DateTime.MinValue && join > day)
            {
                return false;
            }
            return left != DateTime.MinValue ? left >= day : m.Active;
        }

        public static TurnoverRow Of(IEnumerable<StaffMember> people, IEnumerable<HrEmployee> files, DateTime from, DateTime to)
        {
            List<HrEmployee> list = new List<HrEmployee>(files ?? new HrEmployee[0]);
            TurnoverRow r = new TurnoverRow { From = HrKeys.Day(from) };
            r.To = HrKeys.Day(to);
            foreach (StaffMember m in people ?? new StaffMember[0])
            {
                HrEmployee f = HrEmployee.Find(list, m.Id);
                // An erased HR file with no leaving day is left out of every count.
                if (f != null && f.IsErased && f.LeftDay == DateTime.MinValue)
                {
                    continue;
                }
                if (Employed(m, f, from)) r.Start++;
                if (Employed(m, f, to)) r.End++;
                DateTime joined = f != null ? f.JoinedDay(m) : HrKeys.ParseDay(m.Start);
                if (joined != DateTime.MinValue && joined >= from && joined <= to) r.Joiners++;
                DateTime left = f != null ? f.LeftDay : DateTime.MinValue;
                if (left != DateTime.MinValue && left >= from && left <= to) r.Leavers++;
            }
            // Average is the mean of the opening and closing headcounts. For example, Start 10 and
            // End 8 give 9, and 3 leavers give 3 × 100 / 9 = 33.33. An average of 0 gives a rate
            // of 0.
            r.Average = (decimal)(r.Start + r.End) / 2;
            r.Rate = r.Average <= 0 ? 0 : Math.Round((decimal)r.Leavers * 100 / r.Average, 2, MidpointRounding.AwayFromZero);
            return r;
        }

        // One row per month, then whole year
        public static List<TurnoverRow> Year(IEnumerable<StaffMember> people, IEnumerable<HrEmployee> files, int year, DateTime today)
        {
            List<StaffMember> staff = new List<StaffMember>(people ?? new StaffMember[0]);
            List<HrEmployee> f = new List<HrEmployee>(files ?? new HrEmployee[0]);
            List<TurnoverRow> rows = new List<TurnoverRow>();
            // For the current year, rows stop at today's month and that month ends at today. For
            // example, on 15 March this gives January, February, 1–15 March, and then 1 January–15
            // March.
            int last = year == today.Year ? today.Month : 12;
            for (int m = 1; m <= last; m++)
            {
                DateTime from = new DateTime(year, m, 1), to = from.AddMonths(1).AddDays(-1);
                if (year == today.Year && m == today.Month) to = today;
                rows.Add(Of(staff, f, from, to));
            }
            DateTime yearEnd = year == today.Year ? today : new DateTime(year, 12, 31);
            rows.Add(Of(staff, f, new DateTime(year, 1, 1), yearEnd));
            return rows;
        }
    }
}
