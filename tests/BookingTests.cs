/*
 * Exercises the booking library against a shop clock fixed at UTC+4. It covers planning an
 * appointment from a request, deposits and settings checks, the status machine and the customer
 * change window, recurring series, permission strings, message and reminder scheduling,
 * calendar-file output, checkout carts and package sessions, reports and country defaults. Each
 * test builds its inputs with the shared helpers At, Open and Cut, and reads error codes through
 * Fault. The Collection attribute keeps these tests from running in parallel with others in the
 * same xUnit collection. That matters because one test replaces ShopClock.Source and another
 * replaces the current culture, each restoring it in a finally block.
 */
using ZalteRio;
using ZalteRio.Bookings;
using ZalteRio.Suite;
using Xunit;

namespace SolsaTec.Tests
{
    // Bookings. The shop sits in Dubai (UTC+4, no clock changes).
    [Collection("Host")]
    public class BookingTests
    {
        /// <summary>
        /// An IANA id. FindSystemTimeZoneById throws if the host cannot resolve it, and because
        /// this is a static initializer, every test in the class then fails.
        /// </summary>
        static readonly TimeZoneInfo Dubai = TimeZoneInfo.FindSystemTimeZoneById("Asia/Dubai");

        /// <summary>
        /// Builds an instant at the fixed +4 offset, defaulting to December 2026, so At(15, 10) is
        /// 06:00 UTC. Assert.Equal on DateTimeOffset compares instants, so results in other offsets
        /// still match.
        /// </summary>
        static DateTimeOffset At(int day, int hour, int minute = 0, int month = 12, int year = 2026)
            => new DateTimeOffset(year, month, day, hour, minute, 0, TimeSpan.FromHours(4));

        /// <summary>
        /// Assert.Throws requires exactly BookingFault, not a subclass, and the returned Code lets
        /// each check name the expected error string.
        /// </summary>
        static string Fault(Action a) => Assert.Throws<BookingFault>(a).Code;

        /// <summary>
        /// Opens every day key from 0 to 6, 09:00 to 18:00; Hours is keyed by the day number
        /// written as a string.
        /// </summary>
        static BookingSettings Open()
        {
            var s = new BookingSettings();
            for (int d = 0; d < 7; d++)
                s.Hours[d.ToString()] = new List<BookingHours> { new BookingHours { From = "09:00", To = "18:00" } };
            return s;
        }

        /// <summary>
        /// A 45-minute service at 20000 with a 25 percent deposit that needs one chair, plus a
        /// 15-minute wash at 5000. The planning test relies on these adding up to 60 minutes and
        /// 25000.
        /// </summary>
        static BookingService Cut() => new BookingService
        {
            Id = "cut", Pid = "P-cut", Name = "Cut", Duration = 45, Price = 20000,
            DepositMode = "percent", DepositValue = 25, ResourceKinds = { "chair" },
            Addons = { new BookingAddon { Id = "wash", Pid = "P-wash", Name = "Wash", Price = 5000, Duration = 15 } }
        };

        [Fact]
        public void Plan_a_booking_gets_a_free_staff_member_a_chair_and_a_deposit()
        {
            var s = Open();
            BookingRules.Validate(s);
            var cut = Cut();
            BookingRules.Validate(cut);
            var staff = new List<BookingStaff> { new BookingStaff { Id = "amy", Name = "Amy" }, new BookingStaff { Id = "bob", Name = "Bob", Order = 1 } };
            var chairs = new List<BookingResource> { new BookingResource { Id = "c1", Kind = "chair" } };
            // Staff ids in this set are rejected by the availability predicate passed to Build;
            // adding to it later makes the same request collide.
            var busy = new HashSet<string> { "amy" };
            // Builds a one-choice request for the cut with the wash. An empty staff string lets
            // the planner choose, and the final predicate refuses any candidate line whose Staff
            // is in busy.
            Appointment Book(DateTimeOffset start, string who = "") => BookingPlanner.Build(
                new BookingRequest { Id = "A1", Cid = "C1", Start = start, Choices = { new BookingChoice { Service = "cut", Addons = { "wash" }, Staff = who } } },
                "main", s, Dubai, new[] { cut }, staff, chairs, false, l => !busy.Contains(l.Staff));

            // With the first staff member busy, the planner has to fall through to the other one
            // and to the only chair.
            var a = Book(At(15, 10));
            Assert.Equal("bob", a.Items[0].Staff);
            Assert.Equal(new[] { "c1" }, a.Items[0].Resources);
            Assert.Equal(At(15, 11), a.End);                 // 45 minutes plus the 15-minute wash
            Assert.Equal(25000, a.Total);
            Assert.Equal(6250, a.DepositDue);                // 25% of the visit
            Assert.Equal("requested", a.Status);             // a deposit is due, so no auto-confirm
            Assert.Equal("2026-12-15", a.Day);
            Assert.Equal(8, a.Slots.Count);                  // four quarter hours for bob and for c1
            // Slot keys carry the staff id and the quarter-hour start as hhmm: 10:00, 10:15, 10:30
            // and 10:45 make four, the last written 1045.
            Assert.Contains(a.Slots, x => x.Key == "S:bob#1045");

            var shift = new List<StaffWindow> { new StaffWindow { From = At(15, 9), To = At(15, 13), Working = true } };
            Assert.True(BookingRules.WithinStaff(a.Start, a.End, shift));
            // A window without Working set, lying inside the visit, makes WithinStaff fail even
            // though the working shift covers the whole hour.
            shift.Add(new StaffWindow { From = At(15, 10, 30), To = At(15, 10, 45) });
            Assert.False(BookingRules.WithinStaff(a.Start, a.End, shift));

            Assert.Equal("apt_hours", Fault(() => Book(At(15, 17, 30))));  // would end 18:30
            Assert.Equal("apt_invalid", Fault(() => Book(At(15, 10, 5))));  // off the 15-minute grid
            // Naming a busy staff member explicitly is refused rather than reassigned to someone
            // free.
            Assert.Equal("apt_taken", Fault(() => Book(At(15, 10), "amy")));
            // With both staff busy nobody can take the slot, and this is reported with the same
            // taken code.
            busy.Add("bob");
            Assert.Equal("apt_taken", Fault(() => Book(At(15, 10))));
        }

        [Fact]
        public void Deposit_rules_and_settings_checks()
        {
            // A fixed deposit larger than the visit total is capped at the total: 50000 against
            // 25000 gives 25000.
            Assert.Equal(25000, BookingRules.Deposit(new BookingService { DepositMode = "fixed", DepositValue = 50000 }, 25000));
            // 25 percent of 1002 is 250.5, and the result 251 shows the half is kept rather than
            // dropped.
            Assert.Equal(251, BookingRules.Deposit(new BookingService { DepositMode = "percent", DepositValue = 25 }, 1002));
            // A service left at default deposit settings asks for nothing.
            Assert.Equal(0, BookingRules.Deposit(new BookingService(), 1002));
            var s = Open();
            // A span that ends before it starts is rejected by Validate.
            s.Hours["1"] = new List<BookingHours> { new BookingHours { From = "18:00", To = "09:00" } };
            Assert.Equal("apt_invalid", Fault(() => BookingRules.Validate(s)));
            var cut = Cut();
            // A percentage above 100 is rejected.
            cut.DepositMode = "percent"; cut.DepositValue = 101;
            Assert.Equal("apt_invalid", Fault(() => BookingRules.Validate(cut)));
            // A dated exception opens a holiday; without it the holiday is closed.
            var open = Open();
            open.Holidays.Add("2026-12-02");
            // The weekday hours alone would cover 10:00 to 11:00, so the refusal comes from the
            // holiday entry.
            Assert.False(BookingRules.WithinHours(At(2, 10), At(2, 11), Dubai, open.Hours, open.Exceptions, open.Holidays));
            open.Exceptions["2026-12-02"] = new List<BookingHours> { new BookingHours { From = "10:00", To = "12:00" } };
            Assert.True(BookingRules.WithinHours(At(2, 10), At(2, 11), Dubai, open.Hours, open.Exceptions, open.Holidays));
        }

        [Fact]
        public void Status_series_and_rights()
        {
            var now = At(15, 9);
            var a = new Appointment { Id = "A1", Status = "requested", Start = At(15, 10), End = At(15, 11), Items = { new BookingLine { Price = 10000 } } };
            // Going straight from requested to arrived is refused.
            Assert.Equal("apt_state", Fault(() => BookingRules.Transition(a, "arrived", now)));
            BookingRules.Transition(a, "confirmed", now);
            Assert.Equal("apt_state", Fault(() => BookingRules.Transition(a, "no_show", now)));  // not started yet
            // ArrivedAt is stamped with the time passed in, not read from a clock.
            BookingRules.Transition(a, "arrived", now);
            Assert.Equal(now, a.ArrivedAt);
            BookingRules.Transition(a, "in_service", now);
            // Finishing needs a linked sale: with Sale empty the code is apt_checkout, and setting
            // Sale lets done through.
            Assert.Equal("apt_checkout", Fault(() => BookingRules.Transition(a, "done", now)));
            a.Sale = "S1";
            BookingRules.Transition(a, "done", now);
            Assert.Equal("done", a.Status);
            Assert.Equal("apt_state", Fault(() => BookingRules.Transition(a, "cancelled", now)));
            a.PendingMoney = "refund";
            // The same done-to-cancelled move that gave apt_state now gives apt_stale, so the
            // pending-money check is decided before the state check.
            Assert.Equal("apt_stale", Fault(() => BookingRules.Transition(a, "cancelled", now)));

            var s = new BookingSettings { CancelHours = 24 };
            var b = new Appointment { Status = "confirmed", Start = At(17, 10) };
            // With a 24-hour cutoff, a change exactly 24 hours before the start is allowed and one
            // a minute later is refused, so the boundary is inclusive.
            Assert.True(BookingRules.CanCustomerChange(b, s, At(16, 10)));
            Assert.False(BookingRules.CanCustomerChange(b, s, At(16, 10, 1)));
            b.Status = "arrived";
            // Once arrived, customer changes are refused however far ahead of the start.
            Assert.False(BookingRules.CanCustomerChange(b, s, At(1, 10)));

            // Every second week for three visits from At(7, 10); the third lands in January of the
            // following year, so the series crosses the year end.
            var fortnightly = new BookingSeries { Unit = "week", Every = 2, Count = 3, Template = { Start = At(7, 10) } };
            Assert.Equal(new[] { At(7, 10), At(21, 10), At(4, 10, 0, 1, 2027) },
                BookingRecurrence.Dates(fortnightly, Dubai, At(1, 0), At(1, 0, 0, 3, 2027)));
            // Count limits the occurrences generated from the template, not those returned. Four
            // are made, the 7th, 9th, 14th and 16th, and dropping the one before the window leaves
            // three without adding a replacement.
            var monWed = new BookingSeries { Unit = "week", Every = 1, Count = 4, Weekdays = { 1, 3 }, Template = { Start = At(7, 10) } };
            Assert.Equal(new[] { At(9, 10), At(14, 10), At(16, 10) },
                BookingRecurrence.Dates(monWed, Dubai, At(8, 0), At(1, 0, 0, 3, 2027)));   // Dec 7 counts but is before 'from'
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                // The end date holds on a server whose culture uses another calendar.
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ar-SA");
                // With Unit and Every left at their defaults the series is weekly, and Until stops
                // it at the third date well before Count 10. The date string must be read in the
                // Gregorian calendar, because ar-SA defaults to the Umm al-Qura calendar.
                var weekly = new BookingSeries { Count = 10, Until = "2026-12-21", Template = { Start = At(7, 10) } };
                Assert.Equal(new[] { At(7, 10), At(14, 10), At(21, 10) },
                    BookingRecurrence.Dates(weekly, Dubai, At(1, 0), At(1, 0, 0, 3, 2027)));
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

            // An empty user id has no rights even with the second flag set.
            Assert.False(BookingKeys.Can("", true, "", BookingKeys.View));
            // A user with the second flag set gets manage without any grant string.
            Assert.True(BookingKeys.Can("u1", true, "", BookingKeys.Manage));
            // The first entry for a key decides: plus then minus still allows.
            Assert.True(BookingKeys.Can("u1", false, "+bookings_view,-bookings_view", BookingKeys.View));
            // Minus then plus denies for the same reason.
            Assert.False(BookingKeys.Can("u1", false, "-bookings_manage,+bookings_manage", BookingKeys.Manage));
            // A view grant does not imply manage.
            Assert.False(BookingKeys.Can("u1", false, "+bookings_view", BookingKeys.Manage));
        }

        [Fact]
        public void Messages_reminders_in_quiet_hours_and_calendar_file()
        {
            // Pins the shop clock, which decides which reminders are already too late.
            ShopClock.Source = () => At(13, 12);
            try
            {
                var s = new BookingSettings { Reminders = true };      // 1440 and 120 minutes; quiet 21:00-09:00
                var a = new Appointment
                {
                    Id = "A1", V = 3, Status = "confirmed", Start = At(15, 10), End = At(15, 11), Cid = "C1",
                    Customer = new BookingCustomer { Phone = "0501234567", Email = "mona@example.com", Lang = "ar" }
                };
                var plan = BookingMessages.Plan(a, null, s, Dubai);
                // Ids join the appointment id, the version V and the kind, and reminders add their
                // lead minutes, so planning the same version again yields the same ids.
                Assert.Equal(new[] { "A1:3:confirmed", "A1:3:reminder:1440", "A1:3:reminder:120" }, plan.Select(m => m.Id));
                // 1440 minutes before At(15, 10) is At(14, 10), which lies outside quiet hours and
                // is kept as is.
                Assert.Equal(At(14, 10), plan[1].Due);
                Assert.Equal(At(15, 9), plan[2].Due);                  // 08:00 is quiet, sent at 09:00
                Assert.All(plan, m => Assert.Equal("0501234567", m.Phone));
                Assert.Equal("ar", plan[0].Language);

                var before = new Appointment { Status = "confirmed", Start = At(14, 10) };
                // A previous state with a different start turns the first message from confirmed
                // into rescheduled.
                Assert.Equal("rescheduled", BookingMessages.Plan(a, before, s, Dubai)[0].Kind);
                before.Start = a.Start;
                // With an unchanged start only reminders are planned, and no confirmation is sent
                // again.
                Assert.DoesNotContain(BookingMessages.Plan(a, before, s, Dubai), m => m.Kind != "reminder");
                // The 24-hour reminder would fall a day in the past. The 120-minute one is due at
                // At(13, 12), equal to the pinned now, so a due time equal to now is also dropped.
                a.Start = At(13, 14);                                  // too close for either reminder
                Assert.DoesNotContain(BookingMessages.Plan(a, before, s, Dubai), m => m.Kind == "reminder");

                // Templates are keyed as language:kind, and placeholders are names in braces
                // filled from the values map.
                s.Templates["en:reminder"] = "Hi {customer}, {services} at {time}";
                var values = new Dictionary<string, string> { { "customer", "Mona" }, { "services", "Cut" }, { "time", "10:00" } };
                Assert.Equal("Hi Mona, Cut at 10:00", BookingMessages.Text(s, "en", "reminder", values));
                // A placeholder name outside the known set is rejected.
                Assert.Equal("apt_invalid", Fault(() => BookingMessages.ValidateTemplate("Hi {name}")));
                // A brace that is never closed is rejected too.
                Assert.Equal("apt_invalid", Fault(() => BookingMessages.ValidateTemplate("Hi {time")));

                a.Start = At(15, 10);
                a.Changed = At(13, 12);
                // The arguments are summary, a 100-character description, location and link; the
                // commas, semicolon and long text exercise escaping and line folding.
                var ics = BookingCalendarFile.Write(a, "Salon, Marina", new string('x', 100), "Shop 1; JBR", "https://example.com/b/A1");
                Assert.StartsWith("BEGIN:VCALENDAR\r\n", ics);
                Assert.EndsWith("END:VCALENDAR\r\n", ics);
                // 10:00 at +4 is written in UTC as 06:00 with a Z suffix.
                Assert.Contains("DTSTART:20261215T060000Z\r\n", ics);
                // SEQUENCE comes from the appointment's V.
                Assert.Contains("SEQUENCE:3\r\n", ics);
                // Commas and semicolons in text values are escaped with a backslash.
                Assert.Contains("SUMMARY:Salon\\, Marina\r\n", ics);
                Assert.Contains("LOCATION:Shop 1\\; JBR\r\n", ics);
                // Every physical line, folded ones included, stays within 75 characters; the empty
                // piece after the final CRLF has length zero.
                Assert.All(ics.Split("\r\n"), line => Assert.True(line.Length <= 75));
                // Removing each CRLF followed by a space unfolds the continuation lines, which
                // restores the full description.
                Assert.Contains("DESCRIPTION:" + new string('x', 100), ics.Replace("\r\n ", ""));
            }
            finally { ShopClock.Reset(); }
        }

        [Fact]
        public void Checkout_carts_and_package_sessions()
        {
            // An arrived visit with a 5000 deposit and two lines for different staff, the first
            // carrying a wash extra inside its 25000 price.
            var a = new Appointment
            {
                Id = "A1", Cid = "C1", Status = "arrived", Deposit = "D1", DepositAmount = 5000, Start = At(15, 10),
                Items =
                {
                    new BookingLine { Sid = "cut", Staff = "amy", Pid = "P-cut", Price = 25000,
                        Extras = { new BookingAddon { Id = "wash", Pid = "P-wash", Name = "Wash", Price = 5000 } } },
                    new BookingLine { Sid = "cut", Staff = "bob", Pid = "P-cut", Price = 3000 }
                }
            };
            // One cart per staff member in line order, each keyed by booking, appointment id and
            // seller so that a retried checkout can be recognised.
            var carts = BookingMoney.Carts(a, false);
            Assert.Equal(new[] { "amy", "bob" }, carts.Select(c => c.Seller));
            Assert.Equal("booking-A1-amy", carts[0].IdempotencyKey);
            // The deposit is attached to the first cart only, and the second carries none.
            Assert.Equal(("D1", 5000L), (carts[0].Deposit, carts[0].DepositAmount));
            Assert.Equal(("", 0L), (carts[1].Deposit, carts[1].DepositAmount));
            var lines = BookingMoney.Lines(carts[0]);
            // The 25000 line is split into the service at 20000 and the wash at 5000, so the cart
            // total is unchanged.
            Assert.Equal(new[] { ("P-cut", 20000L), ("P-wash", 5000L) }, lines.Select(l => (l.Pid, l.Price)));
            // With the flag set, every price becomes zero and no deposit is taken.
            var covered = BookingMoney.Carts(a, true);
            Assert.All(covered.SelectMany(c => c.Lines), l => Assert.Equal(0, l.Price));
            Assert.Equal(0, covered[0].DepositAmount);
            a.Status = "confirmed";
            // A visit that is only confirmed cannot be checked out.
            Assert.Equal("apt_state", Fault(() => BookingMoney.Carts(a, false)));

            var package = new BookingPackage { Id = "K1", Services = { "cut" }, Sessions = 10 };
            // Three of ten sessions left from a 100000 payment, valid until the following
            // December.
            var p = new BookingPurchase { PackageId = "K1", CustomerId = "C1", Left = 3, TotalSessions = 10, Paid = 100000, Expires = At(1, 0, 0, 12, 2027) };
            Assert.True(BookingMoney.Covers(p, package, a, At(15, 9)));
            // Liability is the unused share of the payment: 100000 divided by 10 sessions, times 3
            // left, is 30000.
            Assert.Equal(30000, BookingMoney.Liability(p, package, At(15, 9)));
            BookingMoney.Use(p, "A1");
            BookingMoney.Use(p, "A1");                                 // once per appointment
            Assert.Equal((2, 1), (p.Left, p.UsedCount));
            // After one use, 2 sessions times 10000 is 20000.
            Assert.Equal(20000, BookingMoney.Liability(p, package, At(15, 9)));
            BookingMoney.Restore(p, "A1");
            // Restore is idempotent per appointment, mirroring Use.
            BookingMoney.Restore(p, "A1");
            Assert.Equal((3, 0), (p.Left, p.UsedCount));
            Assert.Equal(0, BookingMoney.Liability(p, package, At(2, 0, 0, 12, 2027)));   // expired
            p.Left = 0;
            // With no sessions left, Use fails with apt_package and the package no longer covers
            // the visit.
            Assert.Equal("apt_package", Fault(() => BookingMoney.Use(p, "A2")));
            Assert.False(BookingMoney.Covers(p, package, a, At(15, 9)));
        }

        [Fact]
        public void Report_counts_visits_minutes_and_reminders()
        {
            // Each visit is one hour on day 15 with one line priced 20000; revenue is recorded
            // only when passed in.
            Appointment Visit(string id, string status, string staff, int hour, long revenue = 0) => new Appointment
            {
                Id = id, Status = status, Cid = "C1", Source = "staff", Start = At(15, hour), End = At(15, hour + 1), Created = At(13, hour),
                Items = { new BookingLine { Sid = "cut", Staff = staff, Start = At(15, hour), End = At(15, hour + 1), Price = 20000, Revenue = revenue } }
            };
            var input = new BookingReportInput
            {
                Visits = { Visit("V1", "done", "amy", 10, 20000), Visit("V2", "no_show", "amy", 12), Visit("V3", "cancelled", "bob", 14), Visit("V1", "done", "amy", 10, 20000) },
                Staff = { new BookingStaff { Id = "amy", Name = "Amy" }, new BookingStaff { Id = "bob", Name = "Bob" } },
                Services = { new BookingService { Id = "cut", Name = "Cut" } },
                Messages = { new BookingMessage { Appointment = "V1", Kind = "reminder", Status = "sent" } },
                Available = { { "S:amy", 480 } }
            };
            var held = Visit("V4", "confirmed", "bob", 16);
            held.HoldUntil = At(15, 17);
            input.Visits.Add(held);

            // The report time falls after V4's hold has lapsed.
            var report = BookingReports.Build(input, Dubai, "en", At(16, 9)).ToDictionary(r => r.Key);
            // Sections come back in this fixed order.
            Assert.Equal(new[] { "summary", "day", "week", "month", "staff", "resource", "service", "sources", "hours", "waitlist", "liability", "reminders" }, report.Keys);
            var summary = report["summary"].Rows.ToDictionary(r => (string)r[0], r => r[1]);
            Assert.Equal(3, summary["Visits"]);
            Assert.Equal(1, summary["Done"]);
            // A stored 20000 is reported as 200, so amounts are shown in hundredths.
            Assert.Equal(200m, summary["Revenue"]);
            // One no-show among three visits, rounded to one decimal place.
            Assert.Equal(33.3m, summary["No-show rate %"]);
            // 400 is two lines of 20000 each, reported in hundredths.
            Assert.Equal(400m, summary["Value lost"]);
            // 60 booked minutes out of 480 available is 12.5 percent. Counting a single hour shows
            // that the repeated V1 is merged and the no-show hour is left out.
            Assert.Equal(new object[] { "Amy", 60L, 480L, 12.5m, 200m }, report["staff"].Rows[0]);
            // Week rows are keyed by the Monday that starts the week.
            Assert.Equal(new object[] { "2026-12-14", 3, 1, 1, 200m }, report["week"].Rows.Single());
            var reminders = report["reminders"].Rows;
            Assert.Equal(new object[] { 1, 0m }, reminders[0].Skip(1));
            Assert.Equal(new object[] { 2, 50m }, reminders[1].Skip(1));
        }

        [Fact]
        public void Country_defaults_give_hours_holidays_and_a_starter_service()
        {
            // A country code and a business type select the defaults, and the lowercase code is
            // accepted.
            var s = BookingDefaults.Settings("ae", "restaurant");
            BookingRules.Validate(s);
            Assert.Contains("2026-12-02", s.Holidays);                // UAE National Day, from countries/AE.json
            Assert.Equal(("09:00", "17:00"), (s.Hours["5"][0].From, s.Hours["5"][0].To));
            // A restaurant gets the reservation page instead of the booking page, with reminders
            // on.
            Assert.True(s.ReservePage && !s.BookPage && s.Reminders);
            Assert.False(BookingRules.WithinHours(At(2, 10), At(2, 11), Dubai, s.Hours, s.Exceptions, s.Holidays));
            // An ordinary weekday in the same month stays open, so only the holiday closes the
            // shop.
            Assert.True(BookingRules.WithinHours(At(8, 10), At(8, 11), Dubai, s.Hours, s.Exceptions, s.Holidays));

            // The salon starter list holds exactly one service, which must itself pass validation.
            var service = Assert.Single(BookingDefaults.Services("salon", "en"));
            BookingRules.Validate(service);
            Assert.Equal(new[] { "chair" }, service.ResourceKinds);
            Assert.Equal((30, 1), (service.Duration, service.Capacity));

            // An unknown country yields empty hours and holidays instead of failing.
            var unknown = BookingDefaults.Settings("ZZ");
            Assert.Empty(unknown.Holidays);
            Assert.Empty(unknown.Hours);
        }
    }
}
