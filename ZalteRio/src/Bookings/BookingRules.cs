/*
 * Holds the booking rules. Settings and services are validated, wall-clock times are turned into
 * instants, opening hours and staff cover are checked, appointments are expanded into time-bucket
 * slot keys, status changes are gated, and deposits and quiet-hour send times are worked out.
 * Every failed rule goes through Require, so callers get a BookingFault carrying a code instead of
 * a false result. BookingRecurrence uses Instants and ShopClock to expand a series into concrete
 * start instants. The Ports namespace adds plain data carriers and NullBookingSuite, whose suite
 * members all do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio.Bookings
{
    public static class BookingRules
    {
        /// <summary>
        /// The default code is "apt_invalid" when no code is passed; callers pass specific codes
        /// such as "apt_state" or "apt_too_long" where the reason matters.
        /// </summary>
        public static void Require(bool valid, string code = "apt_invalid") { if (!valid) throw new BookingFault(code); }
        /// <summary>
        /// Only cancelled and no_show are inactive, so done, arrived and in_service appointments
        /// still count as active.
        /// </summary>
        public static bool Active(Appointment a) => a.Status != "cancelled" && a.Status != "no_show";
        /// <summary>
        /// An active appointment without HoldUntil always occupies its time; with a hold it stops
        /// occupying once now reaches HoldUntil, since equality already counts as expired.
        /// </summary>
        public static bool Occupies(Appointment a, DateTimeOffset now) => Active(a) ? !a.HoldUntil.HasValue || a.HoldUntil.Value > now : false;
        /// <summary>
        /// Treats [a,b) and [c,d) as half-open, so back-to-back ranges where b equals c do not
        /// overlap.
        /// </summary>
        public static bool Overlaps(DateTimeOffset a, DateTimeOffset b, DateTimeOffset c, DateTimeOffset d) => a < d && c < b;
        public static void Validate(BookingSettings s)
        {
            // Slot length must be one of five fixed values, the same list Slots checks for its
            // unit; CancelHours is capped at 720 (30 days).
            Require((new[] { 5, 10, 15, 20, 30 }).Contains(s.Slot) && s.MinNotice >= 0 && s.MaxDays > 0 && s.MaxDays <= 366 && s.CancelHours >= 0 && s.CancelHours <= 720);
            Require(s.NoShowFee >= 0 && s.DailyPhoneCap > 0 && s.DailyPhoneCap <= 30 && s.ReminderMinutes.Count <= 10);
            // Quiet bounds are minutes of the day, 0 to 1439; equal values switch quiet hours off
            // in NextSend.
            Require(s.QuietFrom >= 0 && s.QuietFrom < 1440 && s.QuietTo >= 0 && s.QuietTo < 1440);
            // Every TableTurnMinutes entry needs a key from 1 to 100 and a value from 1 to 720.
            Require((new[] { "customer_choice", "any_free", "round_robin", "least_busy" }).Contains(s.Assignment) && s.TableHoldMinutes >= 0 && s.TableHoldMinutes <= 120 && s.TableTurnMinutes.Count <= 30 && s.TableTurnMinutes.All(v => v.Key > 0 && v.Key <= 100 && v.Value > 0 && v.Value <= 720));
            Require(s.Intro.Length <= 4000 && s.Policy.Length <= 8000 && s.PaymentInstructions.Length <= 4000 && s.Templates.Count <= 100 && s.Exceptions.Count <= 366 && s.Holidays.Count <= 366);
            // Each reminder offset runs from 1 to 20160 minutes, which is 14 days.
            Require(s.ReminderMinutes.All(n => n > 0 && n <= 20160));
            foreach (var pair in s.Templates) BookingMessages.ValidateTemplate(pair.Value);
            // Windows from weekday hours and date exceptions must be non-empty and end by 24:00; a
            // From of "24:00" parses to 1440 and can never be below To.
            foreach (var window in s.Hours.Values.Concat(s.Exceptions.Values)) foreach (var h in window) Require(Minute(h.From) < Minute(h.To) && Minute(h.To) <= 1440);
        }
        public static int Minute(string text)
        {
            // Exact HH:mm parsing rejects "24:00", so it is mapped first to 1440, the end of the
            // day.
            if (text == "24:00") return 1440;
            // Anything that is not an exact HH:mm time in the invariant culture fails with
            // apt_invalid; "09:30" yields 570.
            Require(DateTime.TryParseExact(text, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var value));
            return value.Hour * 60 + value.Minute;
        }
        public static void Validate(BookingService s)
        {
            Require(!string.IsNullOrWhiteSpace(s.Name) && s.Name.Length <= 120 && s.Duration > 0 && s.Duration <= 720);
            Require(s.Before >= 0 && s.After >= 0 && s.Before <= 180 && s.After <= 180 && s.Price >= 0 && s.Capacity >= 1 && s.Capacity <= 500);
            Require(s.DepositMode == "none" || s.DepositMode == "fixed" || s.DepositMode == "percent");
            // A percent deposit may not exceed 100; a fixed deposit has no cap here because
            // Deposit clamps it to the price.
            Require(s.DepositValue >= 0 && !(s.DepositMode == "percent" && s.DepositValue > 100));
            Require(s.LeadMin >= 0 && s.LeadMaxDays > 0 && s.LeadMaxDays <= 366 && s.ResourceKinds.Count <= 8 && s.Addons.Count <= 30);
            Require(s.Questions.Count <= 20 && s.Questions.All(q => !string.IsNullOrWhiteSpace(q) && q.Length <= 300) && s.RebookWeeks >= 0 && s.RebookWeeks <= 104);
            foreach (var a in s.Addons) Require(a.Duration >= 0 && a.Duration <= 240 && a.Price >= 0 && a.Name.Length > 0);
        }
        /// <summary>
        /// Turns a wall-clock time in the zone into UTC instants: none inside a spring-forward gap,
        /// two inside a repeated fall-back hour, and one otherwise, ordered earliest first.
        /// </summary>
        public static List<DateTimeOffset> Instants(DateTime local, TimeZoneInfo zone)
        {
            // The kind is forced to Unspecified so the zone methods read the value as wall-clock
            // time in that zone, not as machine-local or UTC time.
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(local)) return new List<DateTimeOffset>();
            IEnumerable<TimeSpan> offsets = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local) : new[] { zone.GetUtcOffset(local) };
            return offsets.Select(o => new DateTimeOffset(local, o).ToUniversalTime()).OrderBy(x => x).ToList();
        }
        /// <summary>
        /// Checks the range one minute at a time, and every minute must fall inside an opening
        /// window for its own local date. A date in exceptions replaces the weekday hours and also
        /// overrides a holiday. Holidays and exception keys are yyyy-MM-dd strings.
        /// </summary>
        public static bool WithinHours(DateTimeOffset start, DateTimeOffset end, TimeZoneInfo zone, Dictionary<string, List<BookingHours>> hours, Dictionary<string, List<BookingHours>> exceptions = null, List<string> holidays = null)
        {
            // The cost grows with the range, so a 90-minute range makes 90 lookups; the seconds of
            // start are kept on every step.
            for (DateTimeOffset cursor = start; cursor < end; cursor = cursor.AddMinutes(1))
            {
                DateTimeOffset local = ShopClock.In(cursor, zone);
                string day = local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                List<BookingHours> windows;
                if (exceptions == null || !exceptions.TryGetValue(day, out windows))
                {
                    if (holidays != null && holidays.Contains(day)) return false;
                    // The weekday key is the numeric DayOfWeek as text, so Sunday is "0" and
                    // Saturday is "6"; a weekday with no entry is closed.
                    if (!hours.TryGetValue(((int)local.DayOfWeek).ToString(System.Globalization.CultureInfo.InvariantCulture), out windows)) return false;
                }
                int minute = local.Hour * 60 + local.Minute;
                if (!windows.Any(w => Minute(w.From) <= minute && minute < Minute(w.To))) return false;
            }
            // The loop never runs for an empty or reversed range, so such a range returns false.
            return start < end;
        }
        /// <summary>
        /// Any non-working window that overlaps rejects the range outright. Working windows, sorted
        /// by start, must then chain from `from` with no gap until they reach `to`. From 9:00 to
        /// 11:00, windows 8–10 and 10–12 move covered to 10:00 and then 12:00, giving true. Windows
        /// 8–10 and 10:30–12 stop at the gap, giving false. An empty list gives false.
        /// </summary>
        public static bool WithinStaff(DateTimeOffset from, DateTimeOffset to, IEnumerable<Suite.StaffWindow> windows)
        {
            List<Suite.StaffWindow> all = windows.ToList();
            if (all.Any(w => !w.Working && Overlaps(from, to, w.From, w.To))) return false;
            DateTimeOffset covered = from;
            foreach (Suite.StaffWindow w in all.Where(x => x.Working).OrderBy(x => x.From))
            {
                if (w.From > covered) break;
                if (w.To > covered) covered = w.To;
                if (covered >= to) return true;
            }
            return false;
        }
        /// <summary>
        /// Expands each line, padded by its before and after buffers, into unit-minute buckets
        /// aligned to the local clock. Each bucket yields one staff key and one key per resource,
        /// partitioned by local date. The result is de-duplicated and sorted by Identity in ordinal
        /// order.
        /// </summary>
        public static List<BookingSlot> Slots(Appointment a, int unit, TimeZoneInfo zone, IList<BookingResource> resources)
        {
            Require((new[] { 5, 10, 15, 20, 30 }).Contains(unit));
            Dictionary<string, BookingSlot> slots = new Dictionary<string, BookingSlot>(StringComparer.Ordinal);
            foreach (BookingLine line in a.Items)
            {
                // Each line must have a positive length of no more than 12 hours.
                Require(line.End > line.Start && line.End - line.Start <= TimeSpan.FromHours(12));
                DateTimeOffset from = line.Start.AddMinutes(-line.Before);
                DateTimeOffset to = line.End.AddMinutes(line.After);
                DateTimeOffset local = ShopClock.In(from, zone);
                // Snaps the first bucket to the local grid: a buffered start of 10:07 with unit 15
                // gives shift 7, so buckets begin at 10:00. The next line also strips seconds and
                // sub-second ticks.
                int shift = (local.Hour * 60 + local.Minute) % unit;
                for (DateTimeOffset cursor = from.AddMinutes(-shift).AddSeconds(-from.Second).AddTicks(-(from.Ticks % TimeSpan.TicksPerSecond)); cursor < to; cursor = cursor.AddMinutes(unit))
                {
                    DateTimeOffset here = ShopClock.In(cursor, zone);
                    string day = here.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    // The bucket is the local HHmm time. Inside a repeated fall-back hour the
                    // offset in minutes is appended, so the two passes through 01:30 get different
                    // keys.
                    string bucket = here.ToString("HHmm", System.Globalization.CultureInfo.InvariantCulture) + (zone.IsAmbiguousTime(here.DateTime) ? "@" + ((int)here.Offset.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
                    // The staff partition carries no branch, so one staff member's buckets share
                    // keys across branches.
                    if (line.Staff.Length > 0) Add(slots, new BookingSlot { Partition = "_staff#" + day, Key = "S:" + line.Staff + "#" + bucket });
                    foreach (string id in line.Resources)
                    {
                        // SingleOrDefault throws if two resources share an id; an unknown,
                        // inactive or other-branch resource fails with apt_invalid.
                        BookingResource resource = resources.SingleOrDefault(x => x.Id == id);
                        Require(resource != null && resource.Active && resource.Branch == a.Branch);
                        // A table must seat the whole party unless the line combines several
                        // resources.
                        Require(resource.Kind != "table" || resource.Capacity >= a.Party || line.Resources.Count > 1);
                        // Shared non-table resources take capacity and use units equal to the
                        // party size; every other resource is exclusive, with capacity 1 and 1
                        // unit.
                        Add(slots, new BookingSlot { Partition = a.Branch + "#" + day, Key = "R:" + id + "#" + bucket, Capacity = resource.Shared && resource.Kind != "table" ? resource.Capacity : 1, Units = resource.Shared && resource.Kind != "table" ? a.Party : 1 });
                    }
                }
            }
            // Caps distinct slots at 90: with unit 15, a staff member plus one resource use 2
            // slots per bucket, so 45 buckets (11.25 hours) is the limit.
            Require(slots.Count <= 90, "apt_too_long");
            return slots.Values.OrderBy(x => x.Identity, StringComparer.Ordinal).ToList();
        }
        static void Add(Dictionary<string, BookingSlot> slots, BookingSlot slot)
        {
            // When two lines of one appointment hit the same key, the larger unit count is kept
            // instead of the sum, so overlapping lines do not double-book a resource.
            if (slots.TryGetValue(slot.Identity, out BookingSlot existing)) existing.Units = Math.Max(existing.Units, slot.Units);
            else slots.Add(slot.Identity, slot);
        }
        /// <summary>
        /// Any change is refused while money is pending, and the target must be a known state.
        /// Setting the current state is a no-op, after the pending-money and known-state checks.
        /// </summary>
        public static void Transition(Appointment a, string state, DateTimeOffset now)
        {
            Require(a.PendingMoney.Length == 0, "apt_stale");
            Require(BookingKeys.States.Contains(state));
            if (a.Status == state) return;
            // Statuses move forward only, with cancellation allowed before done; from done,
            // cancelled, no_show or any other status no move is allowed.
            string allowed = a.Status == "requested" ? "confirmed,cancelled" : a.Status == "confirmed" ? "arrived,no_show,cancelled" : a.Status == "arrived" ? "in_service,cancelled" : a.Status == "in_service" ? "done,cancelled" : "";
            Require(allowed.Split(',').Contains(state), "apt_state");
            // No-show can only be set once the start time has been reached.
            Require(state != "no_show" || now >= a.Start, "apt_state");
            // Done needs a linked sale, a zero total or a package.
            Require(state != "done" || a.Sale.Length > 0 || a.Total == 0 || a.Package.Length > 0, "apt_checkout");
            a.Status = state;
            // Changed and the stamp for the new state share the same `now`.
            a.Changed = now;
            if (state == "arrived") a.ArrivedAt = now;
            if (state == "in_service") a.StartedAt = now;
            if (state == "done") a.DoneAt = now;
            if (state == "cancelled") a.CancelledAt = now;
        }
        public static long Deposit(BookingService service, long price)
        {
            // A fixed deposit never exceeds the price; with a price of 800 and a value of 1000 the
            // result is 800.
            if (service.DepositMode == "fixed") return Math.Min(service.DepositValue, price);
            // Percent rounds half away from zero: a price of 1255 at 10% gives 125.5, which
            // becomes 126.
            if (service.DepositMode == "percent") return (long)decimal.Round(price * (decimal)service.DepositValue / 100m, 0, MidpointRounding.AwayFromZero);
            return 0;
        }
        /// <summary>
        /// Only requested or confirmed appointments can be changed, and only at least CancelHours
        /// before start; exactly CancelHours ahead still qualifies.
        /// </summary>
        public static bool CanCustomerChange(Appointment a, BookingSettings s, DateTimeOffset now) => (a.Status == "requested" || a.Status == "confirmed") && a.Start - now >= TimeSpan.FromHours(s.CancelHours);
        /// <summary>
        /// Moves `at` forward one minute at a time until it leaves the quiet window, keeping its
        /// seconds.
        /// </summary>
        public static DateTimeOffset NextSend(DateTimeOffset at, BookingSettings s, TimeZoneInfo zone)
        {
            if (s.QuietFrom == s.QuietTo) return at;
            for (int i = 0; i <= 1440; i++)
            {
                DateTimeOffset here = ShopClock.In(at, zone);
                int minute = here.Hour * 60 + here.Minute;
                // When From exceeds To the window wraps midnight: with 1320 to 420 (22:00 to
                // 07:00), 23:15 and 03:00 are quiet and 07:00 is not.
                bool quiet = s.QuietFrom < s.QuietTo ? minute >= s.QuietFrom && minute < s.QuietTo : minute >= s.QuietFrom || minute < s.QuietTo;
                if (!quiet) return at;
                at = at.AddMinutes(1);
            }
            // Reached only if no minute in 1441 steps is outside the quiet window.
            throw new BookingFault("apt_invalid");
        }
    }
    /// <summary>
    /// Describes a recurring booking: Template supplies the first start, and Unit, Every, Weekdays,
    /// Count and Until shape the repeats that BookingRecurrence.Dates expands.
    /// </summary>
    public sealed class BookingSeries : BookingEntity
    {
        public string Branch { get; set; } = "main";
        public BookingRequest Template { get; set; } = new BookingRequest();
        public string Unit { get; set; } = "week";
        public int Every { get; set; } = 1;
        public List<int> Weekdays { get; set; } = new List<int>();
        public int Count { get; set; } = 52;
        public string Until { get; set; } = "";
        public bool Active { get; set; } = true;
        public bool Changing { get; set; }
        public string ChangeHash { get; set; } = "";
        public string ChangeRequest { get; set; } = "";
        public DateTimeOffset ChangeFrom { get; set; }
        public string ReplacementId { get; set; } = "";
    }
    public static class BookingRecurrence
    {
        /// <summary>
        /// Walks each local day from the template's start date to the horizon's date. It counts due
        /// days against Count and returns the instants that fall between from and horizon. Wall
        /// times that do not exist in the zone are reported through gaps.
        /// </summary>
        public static List<DateTimeOffset> Dates(BookingSeries s, TimeZoneInfo zone, DateTimeOffset from, DateTimeOffset horizon, ICollection<string> gaps = null)
        {
            BookingRules.Require((s.Unit == "day" || s.Unit == "week") && s.Every >= 1 && s.Every <= 52 && s.Count > 0 && s.Count <= 1000 && s.Weekdays.All(d => d >= 0 && d <= 6));
            DateTime start = ShopClock.In(s.Template.Start, zone).DateTime;
            List<DateTimeOffset> values = new List<DateTimeOffset>();
            int created = 0;
            for (DateTime day = start.Date; day <= ShopClock.Day(horizon, zone) && created < s.Count; day = day.AddDays(1))
            {
                int age = (int)(day - start.Date).TotalDays;
                // Weekly mode counts 7-day blocks from the start date, not calendar weeks: with
                // Every 2, days 0 to 6 are due and days 7 to 13 are skipped. Without Weekdays only
                // the start's weekday is used.
                bool due = s.Unit == "day" ? age % s.Every == 0 : age / 7 % s.Every == 0 && (s.Weekdays.Count == 0 ? day.DayOfWeek == start.DayOfWeek : s.Weekdays.Contains((int)day.DayOfWeek));
                if (!due) continue;
                // Until is compared as an ordinal yyyy-MM-dd string and is inclusive, so a
                // malformed Until still compares character by character.
                if (s.Until.Length > 0 && string.CompareOrdinal(day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), s.Until) > 0) break;
                // Counting happens before the gap and range checks, so days before `from` and gap
                // days still use up Count.
                created++;
                List<DateTimeOffset> instants = BookingRules.Instants(day + start.TimeOfDay, zone);
                if (instants.Count == 0)
                {
                    // Gap days are reported only from `from`'s local date onward, written as local
                    // date and time.
                    if (day >= ShopClock.Day(from, zone) && gaps != null) gaps.Add((day + start.TimeOfDay).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                    continue;
                }
                // In a repeated hour the earlier of the two instants is used.
                DateTimeOffset value = instants.First();
                if (value >= from && value <= horizon) values.Add(value);
            }
            return values;
        }
    }
    /// <summary>
    /// A waitlist entry for a From–To range holding the request to book later, with its status,
    /// offer time, linked appointment id and optional expiry.
    /// </summary>
    public sealed class BookingWait : BookingEntity
    {
        public string Branch { get; set; } = "main";
        public DateTimeOffset From { get; set; }
        public DateTimeOffset To { get; set; }
        public BookingRequest Request { get; set; } = new BookingRequest();
        public string Status { get; set; } = "waiting";
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? OfferedAt { get; set; }
        public string Appointment { get; set; } = "";
        public DateTimeOffset? Expires { get; set; }
    }
}
namespace ZalteRio.Bookings.Ports
{
    public sealed class BookingCart
    {
        public string Appointment { get; set; } = ""; public string IdempotencyKey { get; set; } = ""; public string Branch { get; set; } = ""; public string Customer { get; set; } = ""; public string Deposit { get; set; } = ""; public long DepositAmount { get; set; } public string Seller { get; set; } = ""; public bool AnySeller { get; set; } public string InsToken { get; set; } = ""; public List<BookingLine> Lines { get; set; } = new List<BookingLine>();
    }
    public sealed class BookingCartLine { public string Pid { get; set; } = ""; public string Name { get; set; } = ""; public long Qty { get; set; } = 1000; public long Price { get; set; } }
    public sealed class BookingDepositDocument { public string Id = ""; public string Json = ""; public long Left; }
    public sealed class BookingPerson { public string Id = ""; public string Name = ""; public string UserId = ""; public bool Active; }
    public sealed class BookingProduct { public string Id = ""; public string Name = ""; public long Price; }
    public sealed class BookingBranch { public string Id = ""; public string Name = ""; public bool Enabled; public BookingSettings Settings = new BookingSettings(); }
    public sealed class BookingBrand { public string Slug = ""; public string Name = ""; public bool Menu; public bool Shop; public string Language = ""; public string LogoVersion = ""; public string Accent = ""; }
    public sealed class BookingImportSheet { public string Hash = ""; public List<string[]> Rows = new List<string[]>(); }
    /// <summary>
    /// Every member is a no-op: Enabled is false, actions complete at once, Windows returns an
    /// empty list and Balance returns 0. An empty window list makes WithinStaff return false.
    /// </summary>
    public sealed class NullBookingSuite : Suite.ILedgerPosting, Suite.IStaffAvailability, Suite.IPartyLedger, Suite.ISuiteNotifier
    {
        public bool Enabled(string tenant) => false;
        public System.Threading.Tasks.Task Post(Suite.PostingRequest request) => System.Threading.Tasks.Task.CompletedTask;
        public System.Threading.Tasks.Task Reverse(string tenant, string source, string sourceRef, string reason) => System.Threading.Tasks.Task.CompletedTask;
        public System.Threading.Tasks.Task<List<Suite.StaffWindow>> Windows(string tenant, string branch, string staffId, DateTimeOffset from, DateTimeOffset to) => System.Threading.Tasks.Task.FromResult(new List<Suite.StaffWindow>());
        public System.Threading.Tasks.Task<long> Balance(string tenant, string partyKind, string partyId) => System.Threading.Tasks.Task.FromResult(0L);
        public System.Threading.Tasks.Task Charge(string tenant, string partyKind, string partyId, long amount, string source, string sourceRef, DateTimeOffset at, string memo) => System.Threading.Tasks.Task.CompletedTask;
        public System.Threading.Tasks.Task Settle(string tenant, string partyKind, string partyId, long amount, string method, string source, string sourceRef, DateTimeOffset at, string memo) => System.Threading.Tasks.Task.CompletedTask;
        public System.Threading.Tasks.Task Send(string tenant, string audienceKind, string audienceId, string templateKey, Dictionary<string, string> values, string linkPath) => System.Threading.Tasks.Task.CompletedTask;
    }
}
