using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One day of putting people and sales side by side.</summary>
    public sealed class LabourDay
    {
        public DateTime Day;
        public int ScheduledMin, WorkedMin;
        public long Cost, Sales, Receipts;
        /// <summary>Labour as a share of what that day took.</summary>
        public decimal LabourPct { get { return Sales > 0 ? Math.Round(Cost * 100m / Sales, 1) : 0; } }
        /// <summary>Sales per hour of *worked* time.</summary>
        public long Splh { get { return WorkedMin > 0 ? (long)Math.Round(Sales * 60m / WorkedMin) : 0; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("day", HrKeys.Day(Day)).Set("scheduled_min", ScheduledMin).Set("worked_min", WorkedMin)
                .Set("cost", Cost).Set("sales", Sales).Set("receipts", Receipts).Set("labour_pct", LabourPct).Set("splh", Splh);
        }
    }

    /// <summary>One person on one day: their scheduled or punched minutes and
    /// what that time cost.</summary>
    public sealed class LabourPerson
    {
        public string Staff = "", Name = "";
        public int ScheduledMin, WorkedMin;
        public long Cost;
        public decimal RatePerMinute;
    }

    /// <summary>Labour beside the sales: what the shop paid the people, how
    /// busy they were, and what their time bought. Nothing here is a payroll;
    /// it is arithmetic over what POS already holds.</summary>
    public static class Labour
    {
        /// <summary>The cost of one minute of a person's time, from the employee
        /// file when there is one and else from the staff record's salary, and
        /// zero when neither pays anything.</summary>
        public static decimal RatePerMinute(HrEmployee f, StaffMember m, HrSettings s)
        {
            // Without settings a day is 8 hours and a month 30 days.
            decimal dayHours = s != null && s.OtDayHours > 0 ? s.OtDayHours : 8;
            int basis = s != null && s.DayBasis > 0 ? s.DayBasis : 30;
            if (f != null)
            {
                string classified = f.PayBasis;
                if (classified == "hourly") return f.HourlyRate / 60m;
                if (classified == "daily") return f.DailyRate / (dayHours * 60m);
                // Piece workers cost nothing per minute here, so their time adds no labour cost.
                if (classified == "piece") return 0; // paid on output, not on time
                long monthly = f.Basic + f.Housing + f.Transport + f.Other;
                // Weekly pay is the file's amount per seven-day week, as the pay run reads it.
                if (classified == "weekly") return monthly / (7m * dayHours * 60m);
                // monthly / basis is integer division in long, so the daily amount drops its
                // remainder before the per-minute step, e.g. 10 000 / 30 gives 333.
                if (monthly > 0) return (monthly / basis) / (dayHours * 60m);
            }
            // The staff salary is only the fallback when there is no file, or the file gives a
            // zero monthly pay.
            return m != null && m.Salary > 0 ? (m.Salary / basis) / (dayHours * 60m) : 0;
        }

        /// <summary>Join the day's people, its sales and its receipts into one
        /// line per day, every day of the range, with the gaps left zero.</summary>
        public static List<LabourDay> Days(DateTime from, DateTime to, Dictionary<DateTime, List<LabourPerson>> people,
                                           Dictionary<DateTime, long> sales, Dictionary<DateTime, long> receipts)
        {
            var @out = new List<LabourDay>();
            // Every day in the range yields a row, so a day with no data still shows as zeros.
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                var row = new LabourDay { Day = d };
                if (people != null && people.TryGetValue(d, out var list))
                    foreach (var p in list) { row.ScheduledMin += p.ScheduledMin; row.WorkedMin += p.WorkedMin; row.Cost += p.Cost; }
                if (sales != null && sales.TryGetValue(d, out var s)) row.Sales = s;
                if (receipts != null && receipts.TryGetValue(d, out var r)) row.Receipts = r;
                @out.Add(row);
            }
            return @out;
        }

        /// <summary>What `minutes` of a person at `ratePerMinute` cost, rounded
        /// to a whole amount. Zero when nobody is paid for the time.</summary>
        public static long CostOf(int minutes, decimal ratePerMinute)
        {
            // Midpoints round away from zero, e.g. 2.5 becomes 3.
            return minutes <= 0 || ratePerMinute <= 0 ? 0 : (long)Math.Round(minutes * ratePerMinute, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>The (hour, minutes) pieces a punch or a shift covers, walking
        /// hour by hour so a period that crosses midnight is kept intact.</summary>
        public static IEnumerable<KeyValuePair<int, int>> HoursOf(int start, int end)
        {
            // An end at or before the start is read as crossing midnight, e.g. 1380 to 60 is 120
            // minutes; equal start and end means a full 1 440.
            int span = end > start ? end - start : end + 1440 - start;
            int at = start;
            while (span > 0)
            {
                // Each piece runs to the next hour edge, so a 9:40 start yields 20 minutes in hour
                // 9 first.
                int h = (at / 60) % 24, edge = (at / 60 + 1) * 60, take = Math.Min(span, edge - at);
                yield return new KeyValuePair<int, int>(h, take);
                at += take;
                span -= take;
            }
        }

        /// <summary>Attendance grouped by weekday and hour of the day: the minutes
        /// people were actually there, spread across the hours they were in the
        /// shop. A day without both a first in and a last out is left out.</summary>
        public static int[,] WorkedHeat(IEnumerable<TimesheetDay> days)
        {
            var h = new int[7, 24];
            if (days == null) return h;
            foreach (var d in days)
            {
                if (d.FirstIn == DateTime.MinValue || d.LastOut == DateTime.MinValue || d.LastOut <= d.FirstIn) continue;
                int start = d.FirstIn.Hour * 60 + d.FirstIn.Minute;
                // The end is capped at 23:59 of the first day, so time after midnight is not
                // carried over.
                int end = (int)Math.Min(1439, start + (d.LastOut - d.FirstIn).TotalMinutes);
                // When worked minutes are fewer than the span, each hour is scaled down, e.g. 360
                // worked over 480 spreads 75% of each hour.
                decimal share = d.Worked > 0 && end > start ? Math.Min(1m, d.Worked / (decimal)(end - start)) : 1m;
                int wd = (int)d.Date.DayOfWeek;
                // A zero-length span is widened to one minute, since HoursOf would treat equal
                // ends as a whole day.
                foreach (var x in HoursOf(start, end == start ? start + 1 : end))
                    h[wd, x.Key] += (int)Math.Round(x.Value * share);
            }
            return h;
        }

        /// <summary>How many people the recorded sales of each hour ask for, as a
        /// whole number of people and never below the floor where anything sold.
        /// The sales are an average per hour.</summary>
        public static StaffingHour[] Suggest(long[] avgSalesByHour, long targetSplh, int floorWhenSelling = 1)
        {
            var @out = new StaffingHour[24];
            for (int h = 0; h < 24; h++)
            {
                long sales = avgSalesByHour != null && h < avgSalesByHour.Length ? avgSalesByHour[h] : 0;
                int need = 0;
                // Needed people rounds up and never falls below the floor, e.g. sales 2 500 at
                // target 1 000 needs 3.
                if (sales > 0 && targetSplh > 0) need = (int)Math.Max(floorWhenSelling, Math.Ceiling(sales / (decimal)targetSplh));
                else if (sales > 0) need = floorWhenSelling;
                @out[h] = new StaffingHour { Hour = h, AvgSales = sales, Need = need };
            }
            return @out;
        }

        /// <summary>The average hourly figures over the days of one weekday that
        /// were actually recorded: the mean, not the sum, because a busy Saturday
        /// repeated over four Saturdays does not mean four times the rota.</summary>
        public static long[] AverageByHour(IEnumerable<Hr.Ports.HrSalesHour> hours, DayOfWeek weekday)
        {
            var byDay = new Dictionary<DateTime, long[]>();
            foreach (var h in hours ?? new List<Hr.Ports.HrSalesHour>())
            {
                if (h.Day.DayOfWeek != weekday || h.Hour < 0 || h.Hour > 23) continue;
                DateTime d = h.Day.Date;
                if (!byDay.TryGetValue(d, out var day)) byDay[d] = day = new long[24];
                day[h.Hour] += h.Sales;
            }
            var avg = new long[24];
            // With no matching days every hour is zero rather than dividing by zero.
            if (byDay.Count == 0) return avg;
            for (int h = 0; h < 24; h++)
            {
                long sum = 0;
                foreach (var day in byDay.Values) sum += day[h];
                // Dividing by recorded days, not hour entries, counts a quiet hour on a recorded
                // day as zero.
                avg[h] = (long)Math.Round(sum / (decimal)byDay.Count);
            }
            return avg;
        }

        /// <summary>What the schedule puts on the floor: one person per shift on
        /// each weekday hour the shift covers. Open shifts promise nobody yet and
        /// count for nothing; a shift counts in an hour only when it covers at
        /// least half of it.</summary>
        public static int[,] ScheduledHeads(RosterWeek week, List<ShiftTemplate> templates)
        {
            var h = new int[7, 24];
            if (week == null) return h;
            foreach (var c in week.Cells)
            {
                if (c.Open) continue;
                var tpl = templates == null ? null : templates.Find(x => x.Id == c.Shift);
                int wd = (int)c.Day.DayOfWeek;
                foreach (var x in HoursOf(c.StartOf(tpl), c.EndOf(tpl)))
                    if (x.Value >= 30) h[wd, x.Key] += 1;
            }
            return h;
        }
    }

    /// <summary>One hour of one weekday: what sold in it and how many people
    /// the shop says that is worth, beside how many the rota has put there.</summary>
    public sealed class StaffingHour
    {
        public int Hour;
        public long AvgSales;
        public int Need, Scheduled;
        /// <summary>
        /// Negative means short of people, positive means more than needed.
        /// </summary>
        public int Gap { get { return Scheduled - Need; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("hour", Hour).Set("avg_sales", AvgSales).Set("need", Need)
                .Set("scheduled", Scheduled).Set("gap", Gap);
        }
    }

    /// <summary>One cashier over one day: the takings on their own till and how
    /// long they were there. Sales per hour and items per hour, because a single
    /// sales number makes the quiet till look idle and the rush till look busy.</summary>
    public sealed class CashierHours
    {
        public string UserId = "", Staff = "", Name = "";
        public long Sales, Receipts, Items, Voids, Refunds;
        public int WorkedMin;
        public long SalesPerHour { get { return WorkedMin > 0 ? (long)Math.Round(Sales * 60m / WorkedMin) : 0; } }
        public decimal ItemsPerHour { get { return WorkedMin > 0 ? Math.Round(Items * 60m / WorkedMin, 1) : 0; } }
        /// <summary>
        /// Integer division truncates the average ticket.
        /// </summary>
        public long AvgTicket { get { return Receipts > 0 ? Sales / Receipts : 0; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("user", UserId).Set("staff", Staff).Set("name", Name).Set("sales", Sales)
                .Set("receipts", Receipts).Set("items", Items).Set("voids", Voids).Set("refunds", Refunds)
                .Set("worked_min", WorkedMin).Set("sales_per_hour", SalesPerHour)
                .Set("items_per_hour", ItemsPerHour).Set("avg_ticket", AvgTicket);
        }
    }
}
