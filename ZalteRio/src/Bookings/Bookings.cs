/*
 * Handles booking money and builds appointments from booking requests. BookingMoney splits an
 * amount across lines in proportion to their prices, turns an appointment into one sale cart per
 * staff member, and flattens a cart into priced sale lines. It also tracks package sessions:
 * whether a purchase covers an appointment, using and restoring a session, and how much paid value
 * is still outstanding. BookingPlanner.Build checks a request and creates one line per choice,
 * chained in time. For each line it picks the first staff member and resource combination that the
 * caller's free predicate accepts, and it adds up the deposit due. The remaining classes only
 * carry request and report data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio.Bookings
{
    public static class BookingMoney
    {
        /// <summary>
        /// Gives each item the rounded cumulative share of amount minus what earlier items already
        /// received, so the Revenue values always add up to amount exactly. For example, amount 100
        /// over prices 1, 1, 1 gives cumulative shares 33.33→33, 66.67→67 and 100, so the items get
        /// 33, 34 and 33. An empty list assigns nothing.
        /// </summary>
        public static void Revenue(
            IEnumerable<BookingLine> items, long amount)
        {
            // Materialised once so the sum and the loop see the same objects, and Revenue is
            // written onto them.
            var all = items.ToList();
            var value = all.Sum(l => l.Price);
            var ratio = 0m;
            var given = 0L;
            foreach (var item in all)
            {
                // When every price is zero, each item weighs 1 and the divisor becomes the item
                // count, so amount is split evenly.
                ratio += value == 0 ? 1 : item.Price;
                var next = (long)decimal.Round(amount * ratio
                    / (value == 0 ? all.Count : value),
                    0, MidpointRounding.AwayFromZero);
                item.Revenue = next - given;
                given = next;
            }
        }

        /// <summary>
        /// Only works on an appointment that has arrived, is in service or is done, and has no
        /// pending money. It makes one cart per distinct Staff value. The idempotency key combines
        /// appointment id and staff, so repeated calls produce the same keys.
        /// </summary>
        public static List<Ports.BookingCart> Carts(Appointment a,
            bool covered)
        {
            BookingRules.Require(a.Status == "arrived"
                || a.Status == "in_service"
                || a.Status == "done", "apt_state");
            BookingRules.Require(a.PendingMoney.Length == 0, "apt_stale");
            var list = new List<Ports.BookingCart>();
            // Covered lines get zero prices and freshly copied zero-priced addons, so the
            // appointment's own addons keep their prices. Uncovered lines share the original
            // Extras list.
            foreach (var group in a.Items.GroupBy(l => l.Staff))
            {
                var cart = new Ports.BookingCart
                {
                    Appointment = a.Id, Branch = a.Branch,
                    Customer = a.Cid, Seller = group.Key,
                    IdempotencyKey = "booking-" + a.Id + "-" + group.Key,
                    InsToken = a.Id,
                    Lines = group.Select(l => new BookingLine
                    {
                        Pid = l.Pid,
                        Price = covered ? 0L : l.Price,
                        Extras = covered
                            ? l.Extras.Select(e => new BookingAddon
                            {
                                Id = e.Id, Pid = e.Pid,
                                Name = e.Name, Price = 0
                            }).ToList()
                            : l.Extras,
                        Staff = l.Staff
                    }).ToList()
                };
                // Only the first cart carries the deposit. Its amount is capped at that cart's
                // line total, so under coverage the cap is zero.
                if (list.Count == 0)
                {
                    cart.Deposit = a.Deposit;
                    cart.DepositAmount = Math.Min(a.DepositAmount,
                        cart.Lines.Sum(l => l.Price));
                }
                list.Add(cart);
            }
            return list;
        }

        /// <summary>
        /// Build folds addon prices into the line Price, so each base line is priced without its
        /// addons and every addon becomes its own line. A line of 50 with addons of 10 and 5 yields
        /// 35, 10 and 5, which keeps the total.
        /// </summary>
        public static List<Ports.BookingCartLine> Lines(
            Ports.BookingCart cart)
        {
            var list = new List<Ports.BookingCartLine>();
            foreach (var line in cart.Lines)
            {
                list.Add(new Ports.BookingCartLine
                {
                    Pid = line.Pid,
                    Price = line.Price - line.Extras.Sum(e => e.Price)
                });
                foreach (var extra in line.Extras)
                    list.Add(new Ports.BookingCartLine
                    {
                        Pid = extra.Pid, Name = extra.Name,
                        Price = extra.Price
                    });
            }
            return list;
        }

        /// <summary>
        /// A purchase covers the appointment only for the same customer and package, when not
        /// frozen, and when both the check time and the appointment start fall before expiry. It
        /// also needs a session: unlimited, a free unreserved one left, or this appointment already
        /// reserved or used. Every service in the appointment must belong to the package.
        /// </summary>
        public static bool Covers(BookingPurchase p,
            BookingPackage package, Appointment a, DateTimeOffset at)
        {
            return p != null && package != null
                && p.CustomerId == a.Cid
                && p.PackageId == package.Id
                && p.FrozenAt == null
                && at < p.Expires
                && a.Start < p.Expires
                && (p.Unlimited || p.Left > p.Reserved.Count
                    || p.Reserved.Contains(a.Id)
                    || p.Uses.Contains(a.Id))
                && a.Items.All(l => package.Services.Contains(l.Sid));
        }

        /// <summary>
        /// Does nothing if this appointment already used a session. Otherwise it turns any
        /// reservation into a use and decrements Left unless the purchase is unlimited.
        /// </summary>
        public static void Use(BookingPurchase p, string appointment)
        {
            if (p.Uses.Contains(appointment)) return;
            BookingRules.Require(p.Unlimited || p.Left > 0,
                "apt_package");
            p.Reserved.Remove(appointment);
            if (!p.Unlimited) p.Left--;
            p.UsedCount++;
            p.Uses.Add(appointment);
            // Keeps the use history at most 1000 entries by dropping the oldest.
            if (p.Uses.Count > 1000) p.Uses.RemoveAt(0);
        }

        /// <summary>
        /// Reverses Use only for an appointment recorded in Uses. It does not put back a
        /// reservation.
        /// </summary>
        public static void Restore(BookingPurchase p, string appointment)
        {
            if (!p.Uses.Remove(appointment)) return;
            if (!p.Unlimited) p.Left++;
            p.UsedCount--;
        }

        /// <summary>
        /// An expired purchase with nothing reserved owes nothing. An unlimited one counts the full
        /// paid amount. Otherwise the paid amount is prorated by sessions left, e.g. paid 1000,
        /// left 3 of 10 gives 300. Zero total sessions gives 0 instead of dividing by zero.
        /// </summary>
        public static long Liability(BookingPurchase p,
            BookingPackage package, DateTimeOffset at)
        {
            if (at >= p.Expires && p.Reserved.Count == 0) return 0;
            return p.Unlimited ? p.Paid
                : p.TotalSessions == 0 ? 0
                : (long)decimal.Round((decimal)p.Paid * p.Left
                    / p.TotalSessions, 0, MidpointRounding.AwayFromZero);
        }
    }

    public sealed class BookingChoice
    {
        public string Service { get; set; } = "";
        public List<string> Addons { get; set; } = new List<string>();
        public string Staff { get; set; } = "";
        /// <summary>
        /// Null means the service starts where the previous one ended. A value is minutes after the
        /// request start, from 0 to 720.
        /// </summary>
        public int? OffsetMinutes { get; set; }
        public List<string> Resources { get; set; } = new List<string>();
        /// <summary>
        /// Replaces the computed end. Build accepts it only for non-online bookings, from 1 to 720
        /// minutes.
        /// </summary>
        public int? DurationMinutes { get; set; }
    }
    public sealed class BookingRequest
    {
        public long V { get; set; }
        public string Id { get; set; } = "";
        public DateTimeOffset Start { get; set; }
        public string ClassId { get; set; } = "";
        public List<BookingChoice> Choices { get; set; } =
            new List<BookingChoice>();
        public string Cid { get; set; } = "";
        public BookingCustomer Customer { get; set; } = new BookingCustomer();
        /// <summary>
        /// Build accepts 1 to 100.
        /// </summary>
        public int Party { get; set; } = 1;
        public string Notes { get; set; } = "";
        public string PrivateNotes { get; set; } = "";
        /// <summary>
        /// Replaced by "online" for online bookings.
        /// </summary>
        public string Source { get; set; } = "staff";
        public string Hold { get; set; } = "";
        public string Honeypot { get; set; } = "";
        public string SeatingPreference { get; set; } = "";
        public string Occasion { get; set; } = "";
        public string Package { get; set; } = "";
        public Dictionary<string, string> Answers { get; set; } =
            new Dictionary<string, string>();
    }

    public static class BookingPlanner
    {
        public static Appointment Build(BookingRequest ask, string branch,
            BookingSettings settings, TimeZoneInfo zone,
            IList<BookingService> services, IList<BookingStaff> people,
            IList<BookingResource> resources, bool online,
            Func<BookingLine, bool> free, long rotation = 0,
            Func<string, int> load = null)
        {
            // At most 12 choices, so one appointment holds at most 12 lines.
            BookingRules.Require(ask.Choices != null
                && ask.Choices.Count > 0 && ask.Choices.Count <= 12
                && ask.Party > 0 && ask.Party <= 100
                && ask.Notes.Length <= 4000
                && ask.PrivateNotes.Length <= 8000, "apt_invalid");
            // 600000000 ticks is one minute, so the start must be a whole minute with no seconds
            // or fractions.
            BookingRules.Require(ask.Start.Second == 0
                && ask.Start.Ticks % 600000000L == 0, "apt_invalid");
            var local = ShopClock.In(ask.Start, zone);
            // The shop-local minute of day must fall on the slot grid. With a 15-minute slot,
            // 10:30 (630) passes and 10:40 (640) fails.
            BookingRules.Require((local.Hour * 60 + local.Minute)
                % settings.Slot == 0, "apt_invalid");
            // Online requests lose private notes and are always tagged online.
            var a = new Appointment
            {
                Id = ask.Id.Length > 0 ? ask.Id : Ids.New(),
                Branch = branch, Cid = ask.Cid, Customer = ask.Customer,
                Start = ask.Start.ToUniversalTime(), Party = ask.Party,
                Notes = ask.Notes, PrivateNotes = online
                    ? "" : ask.PrivateNotes,
                Source = online ? "online" : ask.Source,
                Package = ask.Package, Answers = ask.Answers
            };
            var cursor = ask.Start;
            foreach (var choice in ask.Choices)
            {
                // SingleOrDefault throws if two services share the id. Online bookings only see
                // services marked for online.
                var s = services.SingleOrDefault(x => x.Id == choice.Service
                    && x.Active && (!online || x.Online));
                BookingRules.Require(s != null, "apt_invalid");
                var start = choice.OffsetMinutes == null ? cursor
                    : ask.Start.AddMinutes(choice.OffsetMinutes.Value);
                BookingRules.Require(choice.OffsetMinutes == null
                    || (choice.OffsetMinutes.Value >= 0
                    && choice.OffsetMinutes.Value <= 720),
                    "apt_invalid");
                // Online lines must start at least the larger of the shop and service notice from
                // now, and at most the smaller of the two booking horizons ahead.
                if (online) BookingRules.Require(start
                    >= ShopClock.UtcNow.AddMinutes(Math.Max(
                        settings.MinNotice, s.LeadMin))
                    && start <= ShopClock.UtcNow.AddDays(Math.Min(
                        settings.MaxDays, s.LeadMaxDays)),
                    "apt_policy");
                var line = new BookingLine
                {
                    Sid = s.Id, Pid = s.Pid, Start = start,
                    End = start.AddMinutes(s.Duration),
                    Before = s.Before, After = s.After, Price = s.Price,
                    Xids = choice.Addons.Distinct().ToList()
                };
                if (s.ResourceKinds.Contains("table"))
                {
                    // Picks the turn time of the smallest party-size key that seats the party.
                    // With keys 2, 4 and 8 and a party of 3, key 4 is used. If none fits, the
                    // default pair has Value 0 and the service duration stays.
                    var fit = settings.TableTurnMinutes
                        .OrderBy(x => x.Key)
                        .FirstOrDefault(x => x.Key >= ask.Party);
                    if (fit.Value > 0)
                        line.End = start.AddMinutes(fit.Value);
                    a.SeatingPreference = ask.SeatingPreference;
                    a.Occasion = ask.Occasion;
                }
                // Addon ids are deduplicated and each must exist on the service. Each addon
                // extends the end and adds its price, and checked arithmetic throws on overflow.
                foreach (var id in line.Xids)
                {
                    var e = s.Addons.SingleOrDefault(v => v.Id == id);
                    BookingRules.Require(e != null, "apt_invalid");
                    line.Extras.Add(new BookingAddon
                    {
                        Id = e.Id, Pid = e.Pid, Name = e.Name,
                        Name2 = e.Name2, Price = e.Price,
                        Duration = e.Duration
                    });
                    line.End = line.End.AddMinutes(e.Duration);
                    line.Price = checked(line.Price + e.Price);
                }
                if (choice.DurationMinutes != null)
                {
                    BookingRules.Require(!online
                        && choice.DurationMinutes.Value > 0
                        && choice.DurationMinutes.Value <= 720,
                        "apt_invalid");
                    line.End = start.AddMinutes(
                        choice.DurationMinutes.Value);
                }
                // The opening-hours check covers the line widened by its before and after buffers.
                BookingRules.Require(BookingRules.WithinHours(
                    line.Start.AddMinutes(-line.Before),
                    line.End.AddMinutes(line.After), zone,
                    settings.Hours, settings.Exceptions,
                    settings.Holidays), "apt_hours");
                // A staff member's own Slot, when set, must also divide the local start minute.
                // Ordering by Order and then ordinal Id makes the fallback order deterministic.
                var candidates = people.Where(p => p.Bookable
                    && (p.Slot == 0 || (ShopClock.In(start, zone).Hour * 60
                        + ShopClock.In(start, zone).Minute) % p.Slot == 0)
                    && (p.Branch.Length == 0 || p.Branch == branch)
                    && (!online || p.Online)
                    && (choice.Staff.Length == 0 || p.Id == choice.Staff)
                    && (s.Staff.Count == 0 || s.Staff.Contains(p.Id))
                    && (p.Services.Count == 0 || p.Services.Contains(s.Id)))
                    .OrderBy(p => p.Order)
                    .ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
                // OrderBy is stable, so staff with equal load keep their Order/Id order.
                if (settings.Assignment == "least_busy" && load != null)
                    candidates = candidates
                        .OrderBy(p => load(p.Id)).ToList();
                if (settings.Assignment == "round_robin"
                    && candidates.Count > 0)
                {
                    // Rotates the list. With 3 candidates and rotation 4, the offset is 1, so B,
                    // C, A is tried.
                    var offset = (int)(rotation % candidates.Count);
                    candidates = candidates.Skip(offset)
                        .Concat(candidates.Take(offset)).ToList();
                }
                // Smallest capacity comes first, so the tightest fitting table is tried before
                // larger ones.
                var available = resources.Where(r => r.Active
                    && r.Branch == branch)
                    .OrderBy(r => r.Capacity).ThenBy(r => r.Order)
                    .ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
                // Starts with one empty combination. Each required kind multiplies it by that
                // kind's options, capped at 100 combinations.
                var combos = new List<List<string>> {
                    new List<string>() };
                foreach (var kind in s.ResourceKinds)
                {
                    var options = available.Where(r => r.Kind == kind
                        && (choice.Resources.Count == 0
                        || choice.Resources.Contains(r.Id))
                        && (kind != "table" || r.Capacity >= ask.Party))
                        .Select(r => new List<string> { r.Id }).ToList();
                    // Combined tables qualify when the anchor and all its partners are active
                    // tables whose capacities together seat the party. The && short-circuit lets
                    // Single run only after every id is known to exist.
                    if (kind == "table")
                    {
                        foreach (var anchor in available.Where(r =>
                            r.Kind == kind && r.Combines.Count > 0))
                        {
                            var group = new[] { anchor.Id }.Concat(
                                anchor.Combines).Distinct().ToList();
                            if (group.All(id => available.Any(v =>
                                v.Id == id && v.Kind == "table"))
                                && group.Sum(id => available.Single(v =>
                                    v.Id == id).Capacity) >= ask.Party
                                && (choice.Resources.Count == 0
                                || group.All(choice.Resources.Contains)))
                                options.Add(group);
                        }
                    }
                    // A kind with no options empties combos, so no line can be placed and the
                    // request fails as taken.
                    combos = combos.SelectMany(c => options.Select(o => c
                        .Concat(o).Distinct().ToList())).Take(100).ToList();
                }
                // Table services without a staff constraint are searched over tables alone, using
                // one default staff entry.
                if (s.ResourceKinds.Contains("table")
                    && choice.Staff.Length == 0 && s.Staff.Count == 0)
                    candidates = new List<BookingStaff> { new BookingStaff() };
                var selected = false;
                // Takes the first staff and combination that does not clash, in buffered time,
                // with an earlier line of this appointment on the same staff or a shared resource,
                // and that free accepts. Empty staff ids never count as a clash.
                foreach (var person in candidates)
                {
                    line.Staff = person.Id;
                    foreach (var combo in combos)
                    {
                        line.Resources = combo;
                        if (a.Items.Any(x => BookingRules.Overlaps(
                            x.Start.AddMinutes(-x.Before),
                            x.End.AddMinutes(x.After),
                            line.Start.AddMinutes(-line.Before),
                            line.End.AddMinutes(line.After))
                            && ((line.Staff.Length > 0
                                && x.Staff == line.Staff)
                            || x.Resources.Intersect(combo).Any())))
                            continue;
                        if (!free(line)) continue;
                        selected = true;
                        break;
                    }
                    if (selected) break;
                }
                BookingRules.Require(selected, "apt_taken");
                a.Items.Add(line);
                // The next chained line starts at this line's end, not after its after buffer.
                cursor = line.End;
                a.DepositDue = checked(a.DepositDue
                    + BookingRules.Deposit(s, line.Price));
            }
            // Offsets can put lines before the request start or after the last line, so the bounds
            // are recomputed from all lines.
            a.Start = a.Items.Min(x => x.Start);
            a.End = a.Items.Max(x => x.End);
            a.Day = ShopClock.DayKey(a.Start, zone);
            // Auto-confirm applies only when no deposit is due.
            a.Status = settings.AutoConfirm && a.DepositDue == 0
                ? "confirmed" : "requested";
            a.Slots = BookingRules.Slots(a, settings.Slot, zone, resources);
            return a;
        }
    }

    /// <summary>
    /// One report table: a key, a title, column headers and rows of cell values.
    /// </summary>
    public sealed class BookingReportSection
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public string[] Columns { get; set; } = new string[0];
        public List<object[]> Rows { get; set; } = new List<object[]>();
    }
    public sealed class BookingReportInput
    {
        public List<Appointment> Visits = new List<Appointment>();
        public List<BookingService> Services = new List<BookingService>();
        public List<BookingStaff> Staff = new List<BookingStaff>();
        public List<BookingResource> Resources = new List<BookingResource>();
        public List<BookingWait> Waitlist = new List<BookingWait>();
        public List<BookingPurchase> Purchases = new List<BookingPurchase>();
        public List<BookingMessage> Messages = new List<BookingMessage>();
        public Dictionary<string, long> Available =
            new Dictionary<string, long>();
        public Dictionary<string, BookingProfile> Profiles =
            new Dictionary<string, BookingProfile>();
    }
}
