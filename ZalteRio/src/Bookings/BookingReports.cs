/*
 * Builds the owner report tables from stored visits, profiles, waitlist entries, purchases and
 * messages. Build first drops held visits and duplicate ids, then keeps visits with zero class
 * capacity as the service set that most sections read. Each section is made through a local helper
 * that translates its title and columns and appends it, so sections come back in the order they
 * are built. Minutes merges overlapping time spans and Rate turns counts into one-decimal
 * percentages; both feed the summary and the staff and resource rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio.Bookings
{
    /// <summary>
    /// Owner reports are computed on demand from the bookings and visits already
    /// stored.
    /// </summary>
    public static class BookingReports
    {
        /// <summary>
        /// Sorts the lines by start and keeps one open span. A line that starts after the span's
        /// end closes the span and adds its minutes; otherwise it can only push the end later. For
        /// example, 9:00-10:00, 9:30-11:00 and 12:00-12:30 give 120 + 30 = 150 minutes. A line
        /// starting exactly at the end merges into the span, and empty input returns 0.
        /// </summary>
        public static long Minutes(IEnumerable<BookingLine> lines)
        {
            var all = lines.OrderBy(l => l.Start).ToList();
            if (all.Count == 0) return 0;
            DateTimeOffset start = all[0].Start, end = all[0].End; long total = 0;
            foreach (var line in all.Skip(1))
            {
                if (line.Start > end)
                {
                    // The cast truncates each merged span to whole minutes.
                    total += (long)(end - start).TotalMinutes;
                    start = line.Start; end = line.End;
                }
                else if (line.End > end) end = line.End;
            }
            return total + (long)(end - start).TotalMinutes;
        }

        /// <summary>
        /// Returns n as a percentage of d, rounded to one decimal with halves away from zero, and
        /// returns 0 when d is zero. For example, 1 of 3 gives 33.3 and 1 of 8 gives 12.5.
        /// </summary>
        public static decimal Rate(long n, long d) =>
            d == 0 ? 0 : Math.Round(n * 100M / d, 1, MidpointRounding.AwayFromZero);

        public static List<BookingReportSection> Build(
            BookingReportInput input, TimeZoneInfo zone, string language,
            DateTimeOffset now)
        {
            var l = L.For(language);
            var sections = new List<BookingReportSection>();
            // Adds the section to the list as soon as it is created, so the report order follows
            // the call order.
            BookingReportSection S(string key, string[] columns)
            {
                var r = new BookingReportSection { Key = key,
                    Title = l.T("apt_report_" + key), Columns = columns.Select(c => l.T(c)).ToArray() };
                sections.Add(r); return r;
            }

            // Keeps only visits with no hold and the first entry per Id, so a repeated visit is
            // counted once.
            var visits = input.Visits.Where(a => a.HoldUntil == null)
                .GroupBy(a => a.Id).Select(g => g.First()).ToList();
            var services = visits.Where(a => a.ClassCapacity == 0).ToList();
            var done = services.Where(a => a.Status == "done").ToList();

            var summary = S("summary", new[] { "apt_name", "apt_count" });
            var customers = done.Where(a => a.Cid.Length > 0).Select(a => a.Cid).Distinct().ToList();
            // A customer is returning only when a profile exists and its first visit is earlier
            // than their earliest done visit here. A missing profile or a null first visit counts
            // as new.
            bool Returning(string c) => input.Profiles.TryGetValue(c, out var p) &&
                p.FirstVisit != null && p.FirstVisit < done.Where(a => a.Cid == c).Min(a => a.Start);
            bool Rebooked(string c) => input.Profiles.TryGetValue(c, out var p) && p.NextVisit > now;
            long returning = customers.Count(Returning), rebook = customers.Count(Rebooked);
            // Lead time is the average number of minutes from creation to start, with negative
            // gaps clamped to zero. New customers are the distinct done customers minus the
            // returning ones.
            foreach (var item in new Dictionary<string, object> {
                { "apt_visits", services.Count }, { "apt_s_done", done.Count },
                { "apt_report_revenue", Money.FromMinor(done.Sum(a => a.Items.Sum(i => i.Revenue))) },
                { "apt_report_noshow_rate", Rate(services.Count(a => a.Status == "no_show"), services.Count) },
                { "apt_report_cancel_rate", Rate(services.Count(a => a.Status == "cancelled"), services.Count) },
                { "apt_report_lost", Money.FromMinor(services.Where(a => !BookingRules.Active(a)).Sum(a => a.Total)) },
                { "apt_report_new", customers.Count - returning },
                { "apt_report_returning", returning },
                { "apt_report_rebook", Rate(rebook, customers.Count) },
                { "apt_report_lead", services.Count == 0 ? 0M :
                    Math.Round(services.Sum(a => Math.Max(0M, (decimal)(a.Start - a.Created).TotalMinutes)) / services.Count, 1) } })
                summary.Rows.Add(new object[] { l.T(item.Key), item.Value });

            foreach (var scale in new[] { "day", "week", "month" })
            {
                string Key(Appointment a)
                {
                    var day = ShopClock.Day(a.Start, zone);
                    if (scale == "month") return day.ToString("yyyy-MM");
                    // (DayOfWeek + 6) % 7 is the number of days since Monday, so the key is that
                    // week's Monday. Sunday (0) maps to 6 and goes back six days.
                    if (scale == "week") return day.AddDays(-(((int)day.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd");
                    return day.ToString("yyyy-MM-dd");
                }
                var s = S(scale, new[] { "apt_day", "apt_visits", "apt_s_no_show", "apt_s_cancelled", "apt_report_revenue" });
                // The keys are zero-padded dates, so string order is also date order.
                foreach (var g in services.GroupBy(Key).OrderBy(g => g.Key))
                    s.Rows.Add(new object[] { g.Key, g.Count(), g.Count(a => a.Status == "no_show"),
                        g.Count(a => a.Status == "cancelled"), Money.FromMinor(g.Where(a => a.Status == "done").Sum(a => a.Items.Sum(i => i.Revenue))) });
            }

            foreach (var dimension in new[] { "staff", "resource", "service" })
            {
                var s = S(dimension, new[] { "apt_name", "apt_minutes", "apt_report_available", "apt_report_utilisation", "apt_report_revenue" });
                foreach (var key in dimension == "staff" ? input.Staff.Select(x => new { x.Id, x.Name }) :
                    dimension == "resource" ? input.Resources.Select(x => new { x.Id, x.Name }) :
                    input.Services.Select(x => new { x.Id, x.Name }))
                {
                    Func<BookingLine, bool> match = i => dimension == "staff" ? i.Staff == key.Id :
                        dimension == "resource" ? i.Resources.Contains(key.Id) : i.Sid == key.Id;
                    // Minutes count only active visits without a class id, while revenue below
                    // counts only done visits.
                    var lines = visits.Where(a => BookingRules.Active(a) && a.ClassId.Length == 0)
                        .SelectMany(a => a.Items).Where(match).ToList();
                    // Service minutes are summed without merging, so overlapping lines count
                    // twice. Staff and resource minutes go through Minutes.
                    long minutes = dimension == "service" ? lines.Sum(i => (long)(i.End - i.Start).TotalMinutes) : Minutes(lines);
                    // Services look up the "R:" key, but their availability is not shown. A
                    // missing key leaves avail at 0, which makes Rate return 0.
                    input.Available.TryGetValue((dimension == "staff" ? "S:" : "R:") + key.Id, out var avail);
                    s.Rows.Add(new object[] { key.Name, minutes, dimension == "service" ? "" : avail,
                        dimension == "service" ? "" : Rate(minutes, avail),
                        dimension == "resource" ? "" : Money.FromMinor(done.SelectMany(a => a.Items).Where(match).Sum(i => i.Revenue)) });
                }
            }

            var sourcesSection = S("sources", new[] { "apt_source", "apt_visits", "apt_report_lead" });
            // Groups keep first-seen order. Each group has at least one visit, so the division
            // cannot be by zero.
            foreach (var g in services.GroupBy(a => a.Source))
                sourcesSection.Rows.Add(new object[] { l.T("apt_source_" + g.Key), g.Count(),
                    decimal.Round(g.Sum(a => Math.Max(0M, (decimal)(a.Start - a.Created).TotalMinutes)) / g.Count(), 1) });

            var hours = S("hours", new[] { "apt_day", "apt_time", "apt_visits" });
            // DayOfWeek puts Sunday at 0, so rows start on Sunday and then run by hour.
            foreach (var g in services.GroupBy(a => new { Day = (int)ShopClock.In(a.Start, zone).DayOfWeek, Hour = ShopClock.In(a.Start, zone).Hour })
                .OrderBy(g => g.Key.Day).ThenBy(g => g.Key.Hour))
                hours.Rows.Add(new object[] { l.T("promo_day_" + g.Key.Day), g.Key.Hour.ToString("D2") + ":00", g.Count() });

            var waits = S("waitlist", new[] { "apt_status", "apt_visits" });
            foreach (var status in new[] { "waiting", "offered", "booked", "expired" })
                waits.Rows.Add(new object[] { l.T("apt_wait_" + status), input.Waitlist.Count(w => w.Status == status) });
            // The denominator is every waitlist entry, including statuses outside the four listed
            // above.
            waits.Rows.Add(new object[] { l.T("apt_report_conversion"), Rate(input.Waitlist.Count(w => w.Status == "booked"), input.Waitlist.Count) });

            var prepaid = S("liability", new[] { "apt_name", "apt_sessions", "apt_amount" });
            // Liability is measured at the freeze time when there is one, otherwise at now.
            foreach (var p in input.Purchases)
                prepaid.Rows.Add(new object[] { p.Id, p.Unlimited ? l.T("apt_unlimited") : p.Left,
                    Money.FromMinor(BookingMoney.Liability(p, null, p.FrozenAt ?? now)) });

            var reminders = S("reminders", new[] { "apt_status", "apt_visits", "apt_report_noshow_rate" });
            var reminded = new HashSet<string>(input.Messages.Where(m => m.Kind == "reminder" && m.Status == "sent").Select(m => m.Appointment));
            foreach (var sent in new[] { true, false })
            {
                // Only visits that have already started count, split by whether a sent reminder
                // message names the visit's id.
                var set = services.Where(a => a.Start < now && reminded.Contains(a.Id) == sent).ToList();
                reminders.Rows.Add(new object[] { l.T(sent ? "apt_message_sent" : "apt_not_sent"), set.Count,
                    Rate(set.Count(a => a.Status == "no_show"), set.Count) });
            }

            return sections;
        }
    }
}
