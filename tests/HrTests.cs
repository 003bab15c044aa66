/*
 * Pins down the HR features with one xUnit fact per area: settings and country packs, employee
 * files, leave, clock punches, timesheets, rosters, pay runs, statutory tables, settlements, bank
 * files, letters, hiring, ledgers and reminders. Each fact builds small in-memory fixtures and
 * asserts exact results. The static helpers (Person, Mona, WeekPunches, WeekSheet, EgFile, EgPay,
 * EgLine, AeFile, AeRetro, AeLine) build new objects on every call, so a fact that edits a line or
 * file does not affect another. Money is an integer count of hundredths, and times of day are
 * minutes past midnight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    // HR: one short test per feature, an Egyptian and a UAE employee.
    public class HrTests
    {
        /// <summary>
        /// The first and last day of the month most facts work in. DateTime is a value type, so
        /// sharing these between facts is harmless.
        /// </summary>
        static readonly DateTime Nov1 = new DateTime(2026, 11, 1), Nov30 = new DateTime(2026, 11, 30);
        /// <summary>
        /// Start is set so that tenure rules have a known join day. Facts that need another join
        /// day overwrite it, as the leave fact does. Nothing else is filled in, so phone, PIN,
        /// card, schedule and role stay at their defaults.
        /// </summary>
        static StaffMember Person(string id, string name) { return new StaffMember { Id = id, Name = name, Start = "2020-01-01" }; }

        // Settings: key/values and country pack -> typed settings, back to keys; errors.
        [Fact]
        public void SettingsPackAccessRules()
        {
            // The country code is passed as " ae " and comes back as AE, so From trims and
            // upper-cases it. hr_ot1 of 9 lies outside the 1..5 range and is clamped rather than
            // rejected. The access value maps user ids to a right name, and u2's unknown right
            // removes u2 altogether.
            var ae = HrSettings.From(new Dictionary<string, string> { { "hr_ot1", "9" }, { "hr_day_basis", "26" },
                { "hr_access", "{\"u1\":\"hr_payroll\",\"u2\":\"bogus\"}" } }, " ae ");
            Assert.Equal("AE", ae.Country);
            // The weekend is a set of DayOfWeek numbers, with 0 for Sunday and 6 for Saturday. It
            // is sorted before the comparison so that only membership is checked.
            Assert.Equal(new[] { 0, 6 }, ae.Weekend.OrderBy(x => x).ToArray());       // the pack's Sat+Sun
            Assert.Equal(5m, ae.Ot1);                                                  // 9 clamped
            Assert.Equal(26, ae.DayBasis);
            // Type finds a leave type by its code. The AE pack's annual type carries 30 days.
            Assert.Equal(30m, ae.Type("annual").Days);
            // ToMap writes every setting back as strings. Reading that map again must give the
            // same values, so the weekend comes out as the comma list "0,6" and the rate as the
            // clamped 5.
            var back = HrSettings.From(ae.ToMap(), "AE");
            Assert.Equal(("26", "0,6", "5"), (back.ToMap()["hr_day_basis"], back.ToMap()["hr_weekend"], back.ToMap()["hr_ot1"]));
            // Invalid returns a short hint for a bad value and null for a good one. " 1.5 "
            // passes, so surrounding spaces are allowed and rates may be fractional.
            Assert.Equal("a rate from 1 to 5", HrSettings.Invalid("hr_ot1", "9"));
            // The day basis accepts 0 or any value from 20 to 31. So 15 fails, while the 26 in the
            // map above was kept.
            Assert.Equal("0 or 20 to 31", HrSettings.Invalid("hr_day_basis", "15"));
            Assert.Null(HrSettings.Invalid("hr_ot1", " 1.5 "));
            // The pack lookup ignores case. The EG pack's weekend is Friday alone, which is
            // DayOfWeek 5.
            Assert.Equal(new List<int> { 5 }, HrPack.Of("eg").Weekend);
            // Assert.Same shows that packs are shared instances: any unknown code returns the very
            // EG pack object.
            Assert.Same(HrPack.Of("EG"), HrPack.Of("ZZ"));                               // unknown -> default pack
            // Access: payroll implies view, not manage; an unknown right drops the user; owner passes.
            Assert.True(ae.Access.Can("u1", false, HrKeys.RView));
            Assert.False(ae.Access.Can("u1", false, HrKeys.RManage));
            Assert.False(ae.Access.Can("u2", false, HrKeys.RView));
            // "nobody" has no entry in the access map, yet the owner flag alone grants even
            // manage.
            Assert.True(ae.Access.Can("nobody", true, HrKeys.RManage));
            // Work rules: EG defaults, a site's late bands, a grace of 10.
            var eg = WorkRules.From("{\"grace\":10,\"ot_rate\":0.8,\"late\":[{\"from\":0,\"to\":60,\"action\":\"warn\"},{\"from\":60,\"to\":0,\"action\":\"deduct\",\"deduct\":120}]}", "EG");
            Assert.Equal((10, 1m, 2m), (eg.Grace, eg.OtRate, eg.RestDayRate));
            // BandOf takes minutes late. Exactly the grace of 10 gives no band, so lateness within
            // grace is never actioned. The eleventh minute already falls in the warn band, and 75
            // falls in the open band from 60, whose DeductMin is 120.
            Assert.Null(eg.BandOf(10));
            Assert.Equal("warn", eg.BandOf(11).Action);
            Assert.Equal(120, eg.BandOf(75).DeductMin);
            // WorkRules only takes a JSON object; an array gets the hint instead.
            Assert.Equal("a JSON object", WorkRules.Invalid("[1]"));
        }

        // Employee file lines -> checked records; documents, checklists, assets.
        [Fact]
        public void EmployeeFileDocumentsChecklistsAssets()
        {
            // ParseLines skips the '#' line, the unparsable line and the line with no staff id.
            // The second eg1 line is dropped because the first line for an id wins. Documents work
            // the other way round, as shown below. An unknown type such as "odd" falls back to
            // "full".
            var files = HrEmployee.ParseLines(new[] {
                "# header",
                "{\"staff\":\"eg1\",\"title\":\"Cashier\",\"joined\":\"2021-03-01\",\"basic\":800000,\"pay_method\":\"cash\"}",
                "{\"staff\":\"eg1\",\"title\":\"dup\"}", "not json {", "{\"title\":\"no id\"}",
                "{\"staff\":\"ae1\",\"type\":\"odd\",\"pay_method\":\"mixed\",\"iban\":\"AE07 0331 2345 6789 0123 456\",\"email\":\"x@\"}" });
            Assert.Equal(new[] { "eg1", "ae1" }, files.Select(f => f.StaffId).ToArray());
            // Basic 800000 is 8,000.00 in hundredths.
            Assert.Equal(("Cashier", 800000L, "full"), (files[0].JobTitle, files[0].Basic, files[1].EmpType));
            // Check returns "" when the record passes, otherwise one error key. The next lines
            // show the order of the checks: the email is checked first, then the cash part of a
            // mixed payment, then the IBAN.
            Assert.Equal("", files[0].Check());
            Assert.Equal("hr_err_email", files[1].Check());
            // Once the email is blank, the "mixed" pay method needs a CashPart.
            files[1].Email = ""; Assert.Equal("hr_err_cash_part", files[1].Check());
            // The IBAN was given with spaces and still passes, so spaces are ignored before the
            // check.
            files[1].CashPart = 100; Assert.Equal("", files[1].Check());                   // the IBAN above is valid
            // Changing the last digit makes the IBAN fail its check digits.
            files[1].Iban = "AE070331234567890123457"; Assert.Equal("hr_err_iban", files[1].Check());
            // Documents are keyed by id. A later line replaces an earlier one but keeps its first
            // position, so d1 stays at index 0 with the later expiry.
            var docs = HrDocument.ParseLines(new[] {
                "{\"id\":\"d1\",\"owner\":\"eg1\",\"type\":\"passport\",\"expires\":\"2027-01-01\"}",
                "{\"id\":\"d2\",\"owner\":\"shop\",\"type\":\"weird\",\"issued\":\"2026-05-01\",\"expires\":\"2026-04-01\"}",
                "{\"id\":\"d1\",\"owner\":\"eg1\",\"type\":\"passport\",\"expires\":\"2028-01-01\"}" });
            Assert.Equal(2, docs.Count);
            Assert.Equal("2028-01-01", docs[0].Expires);                                   // later line wins
            // A type outside the known list needs its own Name. After a name is given, an issue
            // day later than the expiry day fails the date check.
            Assert.Equal("hr_err_doc_name", docs[1].Check());
            docs[1].Name = "Trade licence"; Assert.Equal("hr_err_doc_dates", docs[1].Check());
            // An empty template JSON gives the shipped list for the kind, country and language:
            // seven common items plus three more for AE.
            var lines = ChecklistTemplates.Of("", Checklist.Onboard, "AE", "en");
            Assert.Equal(10, lines.Count);                                                 // 7 + 3 for AE
            // Custom items are trimmed, and blank entries are dropped.
            Assert.Equal(new[] { "Uniform", "Keys" }, ChecklistTemplates.Of("{\"offboard\":[\" Uniform \",\"\",\"Keys\"]}", Checklist.Offboard, "EG", "en").ToArray());
            // A misspelt key is rejected, and the hint names the two keys that are allowed.
            Assert.Equal("onboard or offboard", ChecklistTemplates.Invalid("{\"onbord\":[]}"));
            // Make builds a checklist for one person from the given lines. It also takes the day
            // it is made, who made it and the last working day.
            var c = ChecklistTemplates.Make(Checklist.Offboard, Person("eg1", "Mona"), lines, "2026-11-01", "boss", "2026-11-30");
            c.Items.ForEach(i => i.DoneAt = "2026-11-29");
            // DoneCount counts the items with DoneAt set. AllDone becomes true only when all ten
            // have it.
            Assert.Equal((10, true, "2026-11-30"), (c.DoneCount, c.AllDone, c.LastDay));
            // The assets cover three statuses so that OutstandingOf can be seen choosing among
            // them.
            var assets = new List<HrAsset> { new HrAsset { Name = "Phone", Staff = "eg1", Value = 500000, Status = HrAsset.Issued },
                new HrAsset { Name = "Key", Staff = "eg1", Value = 2000, Status = HrAsset.Lost },
                new HrAsset { Name = "Shirt", Staff = "eg1", Value = 9000, Status = HrAsset.Returned } };
            // Issued and Lost assets stay outstanding, while Returned ones do not: 500000 + 2000 =
            // 502000.
            Assert.Equal(502000, HrAsset.ValueOf(HrAsset.OutstandingOf(assets, "eg1")));
            // A blank, space-only name is rejected.
            Assert.Equal("hr_err_asset_name", new HrAsset { Name = " " }.Check());
        }

        // Staff records, PIN and card.
        [Fact]
        public void StaffPinCard()
        {
            // First line: the negative salary becomes 0 and the commission string "2.5" is read as
            // a number. Of its two schedule rows for day 1, only one is kept. The second s1 line
            // is dropped because the first line for an id wins. s2 has no name and is dropped.
            // s3's commission of 120 is out of range and is read as null.
            var staff = StaffMember.ParseLines(new[] {
                "{\"id\":\"s1\",\"name\":\"Mona\",\"salary\":-5,\"comm\":\"2.5\",\"sched\":[{\"d\":1,\"from\":\"09:00\",\"to\":\"17:00\"},{\"d\":1,\"from\":\"10:00\",\"to\":\"11:00\"}]}",
                "{\"id\":\"s1\",\"name\":\"Again\"}", "{\"id\":\"s2\"}", "{\"id\":\"s3\",\"name\":\"Omar\",\"comm\":\"120\"}" });
            Assert.Equal(new[] { "Mona", "Omar" }, staff.Select(s => s.Name).ToArray());
            // Commission is a nullable decimal, so a rejected value shows as no commission rather
            // than zero.
            Assert.Equal((0L, 2.5m, 1, (decimal?)null), (staff[0].Salary, staff[0].Commission.Value, staff[0].Schedule.Count, staff[1].Commission));
            // A PIN with a letter is refused. SetPin returns false and stores nothing.
            Assert.False(staff[0].SetPin("12a4"));
            // Before any PIN is set, no guess matches.
            Assert.False(staff[0].CheckPin("1234"));                                       // no PIN yet
            Assert.True(staff[0].SetPin("4321"));
            Assert.True(staff[0].CheckPin("4321"));
            Assert.False(staff[0].CheckPin("4322"));
            // CardHashOf returns "" for a card number that is too short. Callers can therefore
            // treat "" as "no card".
            Assert.Equal("", StaffMember.CardHashOf("shop", "123"));                       // too short
            string h = StaffMember.CardHashOf("shop", "00123456");
            // The hash depends on the shop, so the same card number hashes differently in two
            // shops.
            Assert.NotEqual(h, StaffMember.CardHashOf("other", "00123456"));
            staff[1].CardHash = h;
            // OfCard finds the member whose CardHash matches. A new member is active by default,
            // so it is found.
            Assert.Same(staff[1], StaffMember.OfCard(staff, h));
            staff[1].Active = false;
            // Once the member is inactive, the same hash finds no one.
            Assert.Null(StaffMember.OfCard(staff, h));
            // Lines writes the records separated by '\n'. Parsing that text again keeps the PIN
            // usable, so the stored PIN form survives the round trip.
            var again = StaffMember.ParseLines(StaffMember.Lines(staff).Split('\n'));
            Assert.True(again[0].CheckPin("4321"));
            // The feature switch key the staff feature is gated on.
            Assert.Equal("feat_staff", StaffKeys.Switch);
        }

        // Leave (EG pack; the UAE count path is in DataFilesTests): check, balance, carry, unpaid.
        [Fact]
        public void LeaveCheckBalanceCarryUnpaid()
        {
            // Passing null for the map gives the plain EG pack defaults.
            var s = HrSettings.From(null, "EG");
            // The join day is mid-year, so the first year's accrual is pro-rated.
            var m = Person("eg1", "Mona"); m.Start = "2025-07-01";
            // a is last year's approved annual leave, used for the carry-over. b is this
            // November's leave, used for the overlap and the balance. c is a half-day of unpaid
            // leave, used for UnpaidDays.
            var all = new List<LeaveRequest> {
                new LeaveRequest { Id = "a", Staff = "eg1", Type = "annual", From = "2025-10-05", To = "2025-10-09", Status = "approved" },
                new LeaveRequest { Id = "b", Staff = "eg1", Type = "annual", From = "2026-11-02", To = "2026-11-08", Status = "approved" },
                new LeaveRequest { Id = "c", Staff = "eg1", Type = "unpaid", From = "2026-11-15", To = "2026-11-15", Half = true, Status = "approved" } };
            // Mon 2 .. Sun 8 Nov 2026: Friday 6 is the EG weekend -> 6 days.
            Assert.Equal(6m, HrLeave.CountDays(new DateTime(2026, 11, 2), new DateTime(2026, 11, 8), false, m, s));
            // d's first day falls on b's last day, and one shared day is enough to count as an
            // overlap.
            Assert.Equal("hr_err_leave_overlap", HrLeave.Check(new LeaveRequest { Id = "d", Staff = "eg1", Type = "annual", From = "2026-11-08", To = "2026-11-09" }, all, s, m));
            // "vacation" is no leave type in the EG pack.
            Assert.Equal("hr_err_leave_type", HrLeave.Check(new LeaveRequest { Staff = "eg1", Type = "vacation", From = "2026-11-20", To = "2026-11-20" }, all, s, m));
            // The only day asked for is a Friday, so zero days are counted and the request is
            // refused as asking for nothing.
            Assert.Equal("hr_err_leave_none", HrLeave.Check(new LeaveRequest { Staff = "eg1", Type = "annual", From = "2026-11-20", To = "2026-11-20" }, all, s, m)); // a Friday
            // Half is allowed only when From and To are the same day; a two-day request with Half
            // fails.
            Assert.Equal("hr_err_leave_half", HrLeave.Check(new LeaveRequest { Staff = "eg1", Type = "annual", From = "2026-11-22", To = "2026-11-23", Half = true }, all, s, m));
            // Sunday and Monday, two working days with no overlap, pass with "".
            Assert.Equal("", HrLeave.Check(new LeaveRequest { Staff = "eg1", Type = "annual", From = "2026-11-22", To = "2026-11-23" }, all, s, m));
            // 2025: joined 1 Jul -> 21*184/365 = 10.59 accrued, 5 taken (Fri 10 Oct not in 5-9) -> 5.59 carried, no cap though.
            var annual = new LeaveType { Code = "annual", Days = 21, Accrues = true, Carry = 5 };
            // Carry takes the type, the member, the file (null here), all requests, the target
            // year, the settings and a final 0. The expected result is exactly the type's Carry of
            // 5.
            Assert.Equal(5m, HrLeave.Carry(annual, m, null, all, 2026, s, 0));
            // Balance as at the end of June. Accrued is pro-rated over the 181 days already gone.
            // Taken is 6, the six working days of b, even though b lies after the as-at day. So
            // Taken counts the year's approved leave of the type, and c, being unpaid, is not in
            // it.
            var b = HrLeave.Balance(annual, m, null, all, 2026, new DateTime(2026, 6, 30), s);
            Assert.Equal((21m, 10.41m, 5m, 6m), (b.Entitled, b.Accrued, b.Carried, b.Taken)); // 21*181/365
            // UnpaidDays counts only unpaid requests inside the range, and a half flag counts as
            // 0.5.
            Assert.Equal(0.5m, HrLeave.UnpaidDays(all, m, s, Nov1, Nov30));                 // half an unpaid day
        }

        // Raw clock punches -> applied, held, unmapped, duplicate; the card map.
        [Fact]
        public void PunchRulesDecide()
        {
            // Two people whose names differ, so that Suggest has something to choose between.
            var mona = Person("eg1", "Mona Adel"); var omar = Person("eg2", "Omar Said");
            // Only eg1 has a file, and it maps the device code "0042".
            var files = new List<HrEmployee> { new HrEmployee { StaffId = "eg1", DeviceCode = "0042" } };
            // The raw code "42" matches the file's "0042", so leading zeros are ignored when
            // resolving.
            Assert.Same(mona, AttMapping.Resolve("42", new[] { mona, omar }, files));
            // Suggest matches people by name even with a different case and an abbreviated
            // surname, and returns only eg2.
            Assert.Equal(new[] { omar }, AttMapping.Suggest("OMAR s.", new[] { mona, omar }, files));
            // Builds one raw punch from JSON: device serial, card code, time, and the device's
            // numeric status.
            Func<string, string, int, RawPunch> raw = (code, at, st) => RawPunch.FromJson(JsonText.Parse(
                "{\"sn\":\"SN1\",\"code\":\"" + code + "\",\"at\":\"" + at + "\",\"status\":" + st + "}"));
            // Meaning "status" lets the device's status field decide the kind; in the results, 0
            // gives in and 1 gives out. Trusted is not set here, and these punches are applied, so
            // a new device is trusted.
            var input = new PunchRules.Input { Device = new AttDevice { Id = "d1", Meaning = "status" },
                People = new[] { mona, omar }, Files = files, Zone = TimeZoneInfo.Utc };
            // The punches are listed out of time order: the 17:05 out comes first.
            var got = PunchRules.Apply(input, new[] {
                raw("42", "2026-11-02T17:05:00+00:00", 1), raw("42", "2026-11-02T09:10:00+00:00", 0),
                raw("42", "2026-11-02T09:10:30+00:00", 0), raw("77", "2026-11-02T09:00:00+00:00", 0) });
            // The outcomes come back in time order, not input order: code 77 is unmapped at 09:00,
            // then the in, then a second in 30 seconds later marked dup, then the out.
            Assert.Equal(new[] { "unmapped", "applied", "dup", "applied" }, got.Select(d => d.Outcome).ToArray());
            // Only applied decisions carry a Punch. Unmapped and duplicate ones have none.
            Assert.Equal(new[] { "in", "out" }, got.Where(d => d.Punch != null).Select(d => d.Punch.Kind).ToArray());
            // With the device untrusted, the status value is ignored. The punches already applied
            // are passed as Existing so that the kind can be worked out from the day's sequence.
            input.Device.Trusted = false;
            input.Existing = got.Where(d => d.Punch != null).Select(d => d.Punch).ToList();
            var held = PunchRules.Apply(input, new[] { raw("42", "2026-11-03T09:00:00+00:00", 1) });
            // The raw status 1 would mean out, but the punch is held as "in", the kind that
            // follows the existing in/out pair. Why records that the status was ignored.
            Assert.Equal(("hold", "in", "att_why_status_ignored"), (held[0].Outcome, held[0].Punch.Kind, held[0].Why));
            // A time that cannot be parsed gives no RawPunch at all.
            Assert.Null(RawPunch.FromJson(JsonText.Parse("{\"code\":\"42\",\"at\":\"yesterday\"}")));
            // AttHolding trims the code and strips its leading zeros.
            Assert.Equal("42", AttHolding.FromJson(JsonText.Parse("{\"dev\":\"d1\",\"code\":\" 0042 \",\"count\":3}")).Code);
            // A code with no digits leaves nothing once cleaned, and gives null.
            Assert.Null(AttHolding.FromJson(JsonText.Parse("{\"code\":\"!!\"}")));                 // no card number left
            // Line writes a punch in the same form ParseLines reads. The unknown kind "jump" is
            // dropped, so exactly one punch is left.
            var ps = Punch.ParseLines(new[] { input.Existing[0].Line(), "{\"staff\":\"eg1\",\"kind\":\"jump\",\"at\":\"2026-11-02T09:00:00Z\"}" });
            Assert.Equal(("eg1", "in"), (ps.Single().Staff, ps.Single().Kind));
        }

        /// <summary>
        /// Every call gets a fresh id. The fixtures give times to the minute, and P adds zero
        /// seconds and a UTC offset, so every punch is UTC.
        /// </summary>
        static Punch P(string staff, string kind, string at) { return new Punch { Id = Ids.New(), Staff = staff, Kind = kind, At = at + ":00+00:00" }; }

        /// <summary>
        /// Builds eg1 with a fixed 480-minute working day. The timesheet, roster, pay and erase
        /// facts measure lateness, absence and overtime against this schedule. A new object is
        /// returned each time, so the erase fact may change it freely.
        /// </summary>
        static StaffMember Mona()
        {
            var m = Person("eg1", "Mona");
            for (int d = 0; d <= 4; d++) m.Schedule.Add(new ScheduleDay { Day = d, From = 540, To = 1020 });   // Sun-Thu 09-17
            return m;
        }
        // Sun 1 Nov on time, Mon 2 in 40 late, Tue 3 till 19:30 with a 30 min break; nothing Wed 4, Thu 5.
        static List<Punch> WeekPunches()
        {
            // The last punch belongs to eg2. Building eg1's sheet must ignore it, and the export
            // fact expects exactly eight eg1 punches.
            return new List<Punch> {
                P("eg1", "in", "2026-11-01T09:00"), P("eg1", "out", "2026-11-01T17:00"),
                P("eg1", "in", "2026-11-02T09:40"), P("eg1", "out", "2026-11-02T17:00"),
                P("eg1", "in", "2026-11-03T09:00"), P("eg1", "break", "2026-11-03T13:00"), P("eg1", "back", "2026-11-03T13:30"),
                P("eg1", "out", "2026-11-03T19:30"), P("eg2", "in", "2026-11-03T08:00") };
        }
        /// <summary>
        /// Builds the first week (Sunday to Saturday) in UTC. "Now" is a few days after the week,
        /// so no day in it is still open.
        /// </summary>
        static Timesheet WeekSheet(StaffMember m) { return Attendance.Build(m, WeekPunches(), Nov1, new DateTime(2026, 11, 7), TimeZoneInfo.Utc, new DateTimeOffset(2026, 11, 10, 12, 0, 0, TimeSpan.Zero), new Attendance.Options()); }
        /// <summary>
        /// A single approved annual leave day on Thursday the 5th. Evaluation and pay treat that
        /// day as leave, not absence. The list is shared but never changed.
        /// </summary>
        static readonly List<LeaveRequest> Nov5Leave = new List<LeaveRequest> { new LeaveRequest { Staff = "eg1", Type = "annual", From = "2026-11-05", To = "2026-11-05", Status = "approved" } };

        // A week of punches with a late day, overtime, an absence and a leave day -> timesheet and its evaluation.
        [Fact]
        public void TimesheetAndEvaluation()
        {
            var m = Mona(); var punches = WeekPunches();
            // The sheet knows nothing of leave: Thursday counts as absent here, and evaluation
            // below turns it into a leave day.
            var ts = Attendance.Build(m, punches, Nov1, new DateTime(2026, 11, 7), TimeZoneInfo.Utc, new DateTimeOffset(2026, 11, 10, 12, 0, 0, TimeSpan.Zero), new Attendance.Options());
            // 480 + 440 + (630 - 30) worked; 120 over 8 h on Tuesday; Wed and Thu absent on the sheet.
            Assert.Equal((1520, 120, 30, 3, 1, 2), (ts.Worked, ts.Overtime, ts.Breaks, ts.DaysWorked, ts.Late, ts.Absent));
            // LateBy is the raw 40 minutes past the 09:00 start. No grace is taken off at the
            // sheet level.
            Assert.Equal(40, ts.Days.Single(d => d.Date.Day == 2).LateBy);
            // Effective applies corrections and voids. eg1's last effective punch is an out, so
            // StateOf gives "", meaning not clocked in.
            Assert.Equal("", Attendance.StateOf(Attendance.Effective(punches), "eg1", out _));
            // From the "" state an out punch is refused, and the next kind offered is in.
            Assert.Equal(("stf_err_not_in", "in"), (Attendance.CanPunch("", "out"), Attendance.NextKind("")));
            // Hours formats minutes as h:mm and keeps the sign, so -75 gives -1:15.
            Assert.Equal("-1:15", Attendance.Hours(-75));
            var s = HrSettings.From(null, "EG");
            // Evaluation combines the sheet, the EG settings and the leave marks for the month.
            // Today lies after the week, so every day is judged.
            var ev = TimesheetEval.Evaluate(new TimesheetEval.Input { Sheet = ts, Settings = s, Today = new DateTime(2026, 11, 10),
                Leave = HrLeave.Marks(Nov5Leave, "eg1", Nov1, Nov30) });
            // EG rules: 40 late is in the 31..120 deduct band; EG night starts 19:00, so 30 of the 120 OT is night.
            var mon = ev.Days.Single(d => d.Date.Day == 2);
            // LateDeduct is the whole 40 minutes, not just the part past the grace.
            Assert.Equal((40, "deduct", 40), (mon.LateMin, mon.LateAction, mon.LateDeduct));
            var tue = ev.Days.Single(d => d.Date.Day == 3);
            // Tuesday runs from 09:00 to 19:30 less the 30-minute break, which is 600 minutes, 120
            // over the 480 scheduled. The 30 minutes after 19:00 are night, so 90 are normal. EG
            // rules also flag the 30-minute break as short.
            Assert.Equal((90, 30, true), (tue.OtNormal, tue.OtNight, tue.BreakShort));
            // Wednesday is the only absence; Thursday is counted as leave.
            Assert.Equal((1, 1, true), (ev.AbsentDays, ev.LateDays, ev.Days.Single(d => d.Date.Day == 5).OnLeave));
            // A correction needs a reason; with one it voids the Monday in.
            Assert.Equal("stf_err_reason", Attendance.CheckCorrection(punches[2], "in", null, true, " "));
            // Blank fields with the true flag make a correction that voids Monday's in, the third
            // punch.
            var fix = Attendance.Correction(punches[2], "", "", "", "", true, "forgot", "boss", DateTimeOffset.UtcNow);
            // After the void, eight eg1 punches become seven effective ones.
            Assert.Equal(7, Attendance.Effective(punches.Concat(new[] { fix })).Count(p => p.Staff == "eg1"));
        }

        // Clock-in prompt at sign-in.
        [Fact]
        public void ShiftStartPrompt()
        {
            // A fixed "now", so that every age below is exact.
            var now = new DateTimeOffset(2026, 11, 2, 12, 0, 0, TimeSpan.Zero);
            // Mode trims and ignores case, and any unknown mode becomes "prompt". Valid still
            // reports the unknown text as invalid.
            Assert.Equal(("require", "prompt"), (ShiftStart.Mode(" REQUIRE "), ShiftStart.Mode("sometimes")));
            Assert.False(ShiftStart.Valid("sometimes"));
            // An in seen 17 hours ago is treated as stale.
            Assert.Equal("stale", ShiftStart.Seen("in", now.AddHours(-17), now));
            // A break seen two hours ago is still a break.
            Assert.Equal("break", ShiftStart.Seen("break", now.AddHours(-2), now));
            // Three places where the person was last seen: an in at cairo, a more recent break at
            // giza, and a stale entry at alex.
            var open = ShiftStart.OpenShift(new[] {
                new ShiftStart.Where { Branch = "cairo", Seen = "in", Since = now.AddHours(-3) },
                new ShiftStart.Where { Branch = "giza", Seen = "break", Since = now.AddHours(-1) },
                new ShiftStart.Where { Branch = "alex", Seen = "stale", Since = now.AddMinutes(-5) } });
            // The stale alex entry is passed over even though it is the newest, and giza wins over
            // the older cairo in.
            Assert.Equal("giza", open.Branch);
            // Starting at another branch while a shift is open gives shift_other_branch, and the
            // same branch gives shift_already_in. With no open shift the result is "".
            Assert.Equal(("shift_other_branch", "shift_already_in", ""), (ShiftStart.CanStart(open, "cairo"), ShiftStart.CanStart(open, "giza"), ShiftStart.CanStart(null, "giza")));
            // Minutes counts from the open shift's Since, one hour ago.
            Assert.Equal(60L, ShiftStart.Minutes(open, now));
            // Ask takes the mode, a flag and the open shift. It asks under "prompt" when the flag
            // is set and no shift is open.
            Assert.True(ShiftStart.Ask("prompt", true, null));
            // "off" never asks, and a false flag does not ask under "prompt" either.
            Assert.False(ShiftStart.Ask("off", true, null));
            Assert.False(ShiftStart.Ask("prompt", false, null));
            // Blocks is true only under "require" when the open shift belongs to another branch.
            // The same branch, or "prompt" with nothing open, does not block.
            Assert.True(ShiftStart.Blocks("require", true, open, "cairo"));
            Assert.False(ShiftStart.Blocks("require", true, open, "giza"));
            Assert.False(ShiftStart.Blocks("prompt", true, null, "giza"));
        }

        // Geofence a punch.
        [Fact]
        public void Geofence()
        {
            // Two branch fences: main with a radius of 5, and a second one with no radius.
            string doc = "{\"main\":{\"lat\":30.0444,\"lon\":31.2357,\"r\":5},\"dubai\":{\"lat\":25.2048,\"lon\":55.2708}}";
            // Asked for no branch, Of returns main.
            var p = GeoPoint.Of(doc, null);
            Assert.Equal(20, p.Radius);                                                  // r clamped up to 20
            // A fence with no r gets a radius of 150.
            Assert.Equal(150, GeoPoint.Of(doc, "dubai").Radius);
            // Check returns a word and gives a distance band through out. Inside the fence the
            // band is 0.
            Assert.Equal("inside", GeoPoint.Check(p, 30.0444, 31.2357, out int band)); Assert.Equal(0, band);
            // The band is a bucket, not a distance in metres: about 111 m gives 500, and about 3.3
            // km gives 2001.
            Assert.Equal("outside", GeoPoint.Check(p, 30.0454, 31.2357, out band)); Assert.Equal(500, band);   // ~111 m
            Assert.Equal("outside", GeoPoint.Check(p, 30.0744, 31.2357, out band)); Assert.Equal(2001, band);  // ~3.3 km
            // A missing latitude gives "none" with band -1.
            Assert.Equal("none", GeoPoint.Check(p, null, 31.2, out band)); Assert.Equal(-1, band);
            // A branch the document does not list gives "given" for any coordinates, neither
            // inside nor outside.
            Assert.Equal("given", GeoPoint.Check(GeoPoint.Of(doc, "alex"), 30.0, 31.0, out band));
            // 0.001 degrees of latitude is about 111 m, and Metres must agree to within a metre.
            Assert.InRange(GeoPoint.Metres(30.0444, 31.2357, 30.0454, 31.2357), 111, 112);
            // A latitude of 95 lies outside ±90, so the hint is returned.
            Assert.Equal("branch → {lat, lon, r}", GeoPoint.Invalid("{\"main\":{\"lat\":95,\"lon\":0}}"));
        }

        // Weekly roster from a pattern; the rules find double booking, leave, minors, weekly hours.
        [Fact]
        public void RosterWeekPlan()
        {
            // Start and End are minutes past midnight: 06:00 to 14:00 with a 30-minute break, and
            // 22:00 to 06:00.
            var am = new ShiftTemplate { Id = "am", Name = "Morning", Start = 360, End = 840, BreakMin = 30 };
            var night = new ShiftTemplate { Id = "night", Name = "Night", Start = 1320, End = 360 };
            // Paid is the span less the break, 480 - 30 = 450. An End earlier than Start means the
            // shift crosses midnight.
            Assert.Equal((450, true, ""), (am.Paid, night.CrossesMidnight, am.Check()));
            // A 20-minute span is too short to be a shift.
            Assert.Equal("hr_err_shift_span", new ShiftTemplate { Name = "x", Start = 600, End = 620 }.Check());
            // A pattern with zero days off cannot be parsed.
            Assert.Null(RosterPattern.Parse("4-0"));
            // StartOfWeek finds the most recent day whose DayOfWeek is 6 (Saturday), going back
            // from Wednesday the 11th to Saturday the 7th.
            var sat = RosterWeek.StartOfWeek(new DateTime(2026, 11, 11), 6);
            Assert.Equal(new DateTime(2026, 11, 7), sat);
            var week = new RosterWeek { WeekStart = sat };
            // Lay repeats 4 on and 2 off from the week start and stops at the week's end: days
            // 7–10 on, 11–12 off, 13 on again.
            week.Cells.AddRange(RosterPattern.Lay(RosterPattern.Parse("4-2"), sat, "eg1", "am", sat));
            Assert.Equal(new[] { 7, 8, 9, 10, 13 }, week.Cells.Select(c => c.Day.Day).ToArray());   // 4 on, 2 off, on again
            // An extra 13:00–15:00 cell on the 10th, a day already laid with the 06:00–14:00
            // shift.
            var extra = new RosterCell { Id = "x", Staff = "eg1", Shift = "am", Day = new DateTime(2026, 11, 10), Start = 780, End = 900 };
            week.Cells.Add(extra);
            // eg2 works the night shift on the 8th. eg2's file gives an age under 18 at the time.
            week.Cells.Add(new RosterCell { Id = "y", Staff = "eg2", Shift = "night", Day = new DateTime(2026, 11, 8) });
            // An open cell with no staff. It raises no finding.
            week.Cells.Add(new RosterCell { Id = "open", Shift = "am", Day = new DateTime(2026, 11, 8) });
            // The week limit is 2000 minutes. eg1 has approved leave on the 13th, a day the
            // pattern laid out as on. The findings come back as double booking, leave, weekly
            // hours, then minor.
            var found = RosterRules.Check(new RosterRules.Input { Week = week, Shifts = new List<ShiftTemplate> { am, night }, WeekMaxMin = 2000,
                People = new List<StaffMember> { Person("eg1", "Mona"), Person("eg2", "Omar") },
                Files = new List<HrEmployee> { new HrEmployee { StaffId = "eg2", Dob = "2010-01-01" } },
                Leave = new List<LeaveRequest> { new LeaveRequest { Staff = "eg1", From = "2026-11-13", To = "2026-11-13", Status = "approved" } },
                Settings = HrSettings.From(null, "EG") });
            // 13:00-15:00 overlaps 06:00-14:00 by 60; 5 x 450 + (120 - 30) = 2340 paid minutes.
            Assert.Equal(new[] { "hr_rc_double:x:60", "hr_rc_leave::0", "hr_rc_week_hours::2340", "hr_rc_minor:y:480" },
                found.Select(c => c.Key + ":" + (c.Key == "hr_rc_leave" ? "" : c.Cell) + ":" + c.Minutes).ToArray());
        }

        /// <summary>
        /// Basic 10,000.00 a month, in the nosi scheme, paid in cash.
        /// </summary>
        static HrEmployee EgFile() { return new HrEmployee { StaffId = "eg1", JobTitle = "Cashier", Joined = "2021-03-01", Basic = 1000000, Scheme = "nosi", PayMethod = "cash" }; }
        /// <summary>
        /// A value of "1" switches on the absence and late deductions, so EgLine's absence and late
        /// amounts are taken off the pay.
        /// </summary>
        static HrSettings EgPay() { return HrSettings.From(new Dictionary<string, string> { { "hr_ded_absent", "1" }, { "hr_ded_late", "1" } }, "EG"); }

        /// <summary>
        /// A November pay line for eg1 built from the week sheet, Thursday's leave and a 500.00 Eid
        /// bonus. The trailing null is Compute's last argument, left empty.
        /// </summary>
        static PayLine EgLine()
        {
            var m = Mona();
            var bonus = new PayAdjust { Kind = PayAdjust.Bonus, Label = "Eid", Amount = 50000, Reason = "eid" };
            return HrPayroll.Compute(new PayInput { Staff = m, File = EgFile(), Sheet = WeekSheet(m), Leave = Nov5Leave }, EgPay(), Nov1, Nov30, new[] { bonus }, null);
        }
        /// <summary>
        /// Daily pay of 200.00 with one allowance of 300.00. The second item, which has a blank
        /// label, is dropped, as RunRecords confirms with Items.Count.
        /// </summary>
        static HrEmployee AeFile()
        {
            return HrEmployee.FromJson(JsonText.Parse("{\"staff\":\"ae1\",\"joined\":\"2024-01-01\",\"pay_basis\":\"daily\",\"daily\":20000," +
                "\"items\":[{\"id\":\"tr\",\"label\":\"Transport\",\"amount\":30000},{\"label\":\"\"}]}"));
        }
        /// <summary>
        /// A retro of +100.00 and one of -25.00, kept apart as RetroPlus and RetroMinus.
        /// </summary>
        static List<PayRetro> AeRetro()
        {
            return new List<PayRetro> { PayRetro.FromJson(JsonText.Parse("{\"staff\":\"ae1\",\"amount\":10000}")),
                PayRetro.FromJson(JsonText.Parse("{\"staff\":\"ae1\",\"amount\":-2500}")) };
        }
        /// <summary>
        /// The AE line has no timesheet, so every AE working day in the range counts as worked.
        /// </summary>
        static PayLine AeLine(HrEmployee f) { return HrPayroll.Compute(new PayInput { Staff = Person("ae1", "Sara"), File = f, Retro = AeRetro() }, HrSettings.From(null, "AE"), Nov1, Nov30, null, null); }

        // EG pay run for November: the week above, leave, a manual bonus; edits, period, steps, variance, postings.
        [Fact]
        public void PayRun()
        {
            // The line depends on the shared week: the late Monday, the long Tuesday, the absent
            // Wednesday and the leave Thursday.
            var l = EgLine();
            // Day rate 10,000/30; minute rate 333.33/8/60. OT 120 min x 1.25 = 104.17; Wed absent 333.33 (Thu is leave); late 40 min = 27.78.
            Assert.Equal((1000000L, 10417L, 33333L, 2778L, 1, 1520), (l.Basic, l.Overtime, l.Absent, l.Late, l.AbsentDays, l.WorkedMin));
            // Gross is basic + overtime + the bonus: 1000000 + 10417 + 50000. Absence and lateness
            // are deductions and leave it unchanged.
            Assert.Equal(1060417L, l.Gross);
            // The bonus is in the statutory base: SI 11% of 10,604.17 = 1,166.46; martyrs 0.05% = 5.30;
            // tax on (10,604.17 - 1,166.46) x 12 - 20,000 = 93,252.52 a year: 1,500 + 2,250 + 4,650.50 = 8,400.50 -> 700.04 a month.
            Assert.Equal((1060417L, 116646L, 530L, 70004L), (l.Stat.Wage, l.SiEmp, l.StatOther, l.Tax));
            // Net is gross less the absence, lateness, employee SI, martyrs' fund and tax.
            Assert.Equal(1060417L - 33333 - 2778 - 116646 - 530 - 70004, l.Net);
            // For a cash pay method the whole net is paid in cash.
            Assert.Equal(l.Net, l.CashAmount);
            var run = new HrRun { Id = "r11", From = "2026-11-01", To = "2026-11-30" };
            run.Lines.Add(l);
            // CheckEdit takes the run, the staff id, the field, the new value and the reason. A
            // blank reason is refused first.
            Assert.Equal("hr_err_reason", HrPayroll.CheckEdit(run, "eg1", "late", 0, " "));
            // "bonus" is no editable field.
            Assert.Equal("hr_err_field", HrPayroll.CheckEdit(run, "eg1", "bonus", 0, "x"));
            Assert.Equal("", HrPayroll.CheckEdit(run, "eg1", "late", 0, "excused"));
            // Edit records the old value, so that the edit can be traced.
            HrPayroll.Edit(l, "late", 0, "excused", "boss", "2026-11-30");
            Assert.Equal((0L, 2778L), (l.Late, l.Edits.Single().From));
            // A range that overlaps an existing run for the same branch is refused.
            Assert.Equal("hr_err_period_taken", HrPayroll.CheckPeriod(new DateTime(2026, 11, 15), new DateTime(2026, 12, 14), "main", new[] { run }));
            // A range running well beyond a month is refused as a bad period.
            Assert.Equal("hr_err_period", HrPayroll.CheckPeriod(Nov1, new DateTime(2027, 1, 15), "main", null));
            // Approving needs the run to have reached Reviewed first.
            Assert.Equal("hr_err_not_reviewed", HrPayroll.CheckStep(run, "approve", "u1", true));
            run.Status = HrRun.Reviewed; run.ReviewedBy = "u1";
            // When the last flag is true, the same user cannot both hold ReviewedBy and approve.
            Assert.Equal("hr_err_two_person", HrPayroll.CheckStep(run, "approve", "u1", true));
            var prev = new HrRun { Id = "r10" }; prev.Lines.Add(new PayLine { Staff = "eg1", Basic = 600000 });
            // Variance compares each line with the previous run against a percentage threshold.
            // Basic rose from 6,000 to 10,000, above 20%, and From holds the old value.
            Assert.Equal(600000L, HrPayroll.Variance(run, prev, 20).Single().From);
            // A run compared with itself gives no variance.
            Assert.Empty(HrPayroll.Variance(run, run, 20));
            run.Status = HrRun.Final;
            // A Final run refuses all edits.
            Assert.Equal("hr_err_locked", HrPayroll.CheckEdit(run, "eg1", "late", 0, "x"));
            // Postings takes the run, a ledger (null here), who, when and a label mapper. The
            // expense equals the run's net.
            var post = HrPayroll.Postings(run, null, "boss", "2026-12-01", k => k);
            Assert.Equal((run.Net, 0), (post.Expense, post.Entries.Count));              // no commission, no repayments
        }

        // A UAE day-rate line with an allowance and two retro items; the run to JSON lines and back.
        [Fact]
        public void RunRecords()
        {
            var f = AeFile();
            // The pay basis "daily" is kept, and the blank-label item was dropped.
            Assert.Equal(("daily", 1), (f.PayBasis, f.Items.Count));
            Assert.False(PayBasis.Known("yearly"));
            // An item with no amount fails.
            Assert.Equal("hr_err_amount", new PayItem { Label = "x" }.Check());
            // A zero retro amount gives no record.
            Assert.Null(PayRetro.FromJson(JsonText.Parse("{\"staff\":\"ae1\",\"amount\":0}")));
            var l = AeLine(f);
            // No sheet: every AE working day of November counts, 30 - 9 Sat/Sun = 21 x 200.00.
            Assert.Equal((21, 420000L, 30000L, 10000L, 2500L), (l.DaysWorked, l.DaysPay, l.ItemAllowances, l.RetroPlus, l.RetroMinus));
            // Gross is 420000 + 30000 + 10000 = 460000. Net takes off only the 2500 negative
            // retro, because the AE line has no scheme and there is no tax table.
            Assert.Equal((460000L, 457500L), (l.Gross, l.Net));
            // The AE file has no IBAN, so the line carries a no-account warning.
            Assert.Contains("hr_warn_no_account", l.Warnings);
            var run = new HrRun { Id = "r1", From = "2026-11-01", To = "2026-11-30", Country = "AE", Status = HrRun.Final };
            run.Lines.Add(l);
            var draft = new HrRun { Id = "r1", From = "2026-11-01", To = "2026-11-30" };
            // The torn line and the run whose "from" is bad are dropped. Both remaining lines
            // share the id r1.
            var back = HrRun.ParseLines(new[] { JsonText.Write(run.ToJson()), "{torn", JsonText.Write(draft.ToJson()),
                "{\"id\":\"r2\",\"from\":\"bad\"}" });
            Assert.Equal(("r1", HrRun.Final, 457500L), (back.Single().Id, back.Single().Status, back.Single().Net));   // the final run is not replaced
            // The line's parts, with both retros, survive the JSON round trip.
            Assert.Equal((420000L, 30000L, 2), (back[0].Lines[0].DaysPay, back[0].Lines[0].ItemAllowances, back[0].Lines[0].Retros.Count));
        }

        // Social insurance and tax tables: EG monthly and cumulative, disabled exemption, uprating; UAE GPSSA.
        [Fact]
        public void TaxAndSocialInsurance()
        {
            // The EG default tables: tax bands and SI schemes.
            var eg = RuleTables.Defaults("EG");
            var end = new DateTime(2026, 3, 31);
            // Every call below uses the same EG tables.
            Func<StatInput, Statutory> run = i => StatCalc.Compute(i, eg);
            // 10,000 a month, no SI: (120,000 - 20,000) -> 1,500 + 2,250 + 6,000 = 9,750 a year, 812.50 a month.
            Assert.Equal(81250L, run(new StatInput { TaxOn = true, Gross = 1000000, PeriodEnd = end }).Tax);
            // The disabled exemption adds 30,000 to the yearly allowance: (120,000 - 50,000) gives
            // 7,750 a year.
            Assert.Equal(64583L, run(new StatInput { TaxOn = true, Disabled = true, Gross = 1000000, PeriodEnd = end }).Tax); // 30,000 exempt: 7,750/12
            // Cumulative in March: 28,000 so far x 4 = 112,000 - 20,000 -> 8,150 a year; 3/12 = 2,037.50 less 1,200 paid.
            var cum = run(new StatInput { TaxOn = true, Gross = 1000000, PeriodEnd = end, Method = "cumulative", YtdMonths = 2, YtdTaxable = 1800000, YtdTax = 120000 });
            // AnnualTax is the projected year's tax. Tax is this month's share once the tax
            // already paid is taken off: 2,037.50 - 1,200 = 837.50.
            Assert.Equal((815000L, 83750L), (cum.AnnualTax, cum.Tax));
            // NOSI 2026: 20,000 gross is cut to the 16,700 ceiling; 11% / 18.75%.
            var si = run(new StatInput { Scheme = "nosi", Gross = 2000000, PeriodEnd = new DateTime(2026, 6, 30) });
            // 16,700 × 11% = 1,837.00 for the employee and 16,700 × 18.75% = 3,131.25 for the
            // employer.
            Assert.Equal((1670000L, 183700L, 313125L), (si.Insurable, si.SiEmp, si.SiEr));
            // 2027 has no table of its own: 2026's floor 2,700 x 1.15 = 3,105 -> 3,200 (up to EGP 100).
            var t27 = eg.SiOn("nosi", new DateTime(2027, 6, 30));
            Assert.Equal((320000L, true), (t27.Floor, t27.Projected));
            // EG has no gpssa table, so the first step reports that no table was found.
            Assert.Equal("hr_st_no_table", run(new StatInput { Scheme = "gpssa", Gross = 1, PeriodEnd = end }).Steps[0].Key);
            // UAE GPSSA on the fixed wage: 11% / 15% / 2.5% state; a wage under the AED 3,000 floor is raised to it.
            var ae = RuleTables.Defaults("AE");
            // Insurable is the Fixed wage of 20,000, not the basic or the gross: 2,200 / 3,000 /
            // 500 at 11% / 15% / 2.5%. No tax.
            var g = StatCalc.Compute(new StatInput { Scheme = "gpssa", Basic = 1200000, Fixed = 2000000, Gross = 2500000, PeriodEnd = end }, ae);
            Assert.Equal((2000000L, 220000L, 300000L, 50000L, 0L), (g.Insurable, g.SiEmp, g.SiEr, g.SiGov, g.Tax));
            // A fixed wage of 2,000 is raised to the 3,000 floor.
            Assert.Equal(300000L, StatCalc.Compute(new StatInput { Scheme = "gpssa", Fixed = 200000, PeriodEnd = end }, ae).Insurable);
            // AE has no tax table at all.
            Assert.Null(ae.TaxOn(end));
            // An object where a list belongs is rejected.
            Assert.Equal("a JSON list of tax tables", RuleTables.InvalidTax("{\"bands\":1}"));
            // From takes the tax JSON, the SI JSON and the country. An explicit empty tax list
            // stays empty, while the blank SI text falls back to the two default schemes.
            Assert.Equal(2, RuleTables.From("[]", "", "EG").Si.Count);                     // empty tax list kept, SI defaults
        }

        // Payslip, summary, register, cash sheet, year to date, org list, export, timesheet sheet.
        [Fact]
        public void PayslipsAndPrintouts()
        {
            // Both lines come from new helpers, so they are untouched by the PayRun edits.
            var eg = EgLine(); var ae = AeLine(AeFile());
            var run = new HrRun { Id = "r11", From = "2026-11-01", To = "2026-11-30", Status = HrRun.Final };
            run.Lines.Add(eg); run.Lines.Add(ae);
            // The slip uses the shop name as the header, English labels and the day key.
            var slip = HrText.Payslip(run, eg, "Cairo shop", "en", HrKeys.Day);
            // basic, overtime, the bonus; absent, late, SI, tax, martyrs' fund - each side adds up to the line.
            Assert.Equal(new[] { "Basic salary", "Overtime", "Eid" }, slip.Earnings.Select(r => r.Label).ToArray());
            // The earnings rows add up to gross, and the deductions rows to the line's Deductions.
            Assert.Equal(eg.Gross, slip.Earnings.Sum(r => r.Amount));
            // Deductions are 33333 + 2778 + 116646 + 70004 + 530 = 223291.
            Assert.Equal((5, eg.Deductions), (slip.Deductions.Count, slip.Deductions.Sum(r => r.Amount)));
            Assert.Equal(("Cash", "2026-11-01 → 2026-11-30"), (slip.Paid, slip.Period));
            // A final run has only the tables note. A draft run would add a draft note.
            Assert.Equal(new[] { "Social insurance and tax are worked out from the country's published tables." }, slip.Notes.ToArray());   // final run: no draft note
            // The formatter turns hundredths into two decimal places with the invariant culture,
            // so the text does not change with the machine's culture.
            string text = HrText.PayslipText(slip, v => (v / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            // The slip starts with the period, then the person and job title, then the earnings
            // block.
            Assert.Contains("Payslip — 2026-11-01 → 2026-11-30\nMona · Cashier\n\nEarnings\n  Basic salary: 10000.00\n", text);
            Assert.Contains("  Absence (1 day(s)): 333.33", text);
            // The overtime label shows the 120 minutes as 2:00 through the same h:mm format as
            // Hours.
            Assert.Contains("  Overtime (2:00): 104.17", text);
            // 10604.17 - 2232.91 = 8371.26, followed by the payment method.
            Assert.Contains("Total deductions: 2232.91\n\nNet pay: 8371.26\nCash\n", text);
            Func<long, decimal> money = v => v / 100m;
            // Summary has one row per line. Column 9 of the total row holds the gross and column
            // 15 the net.
            var sum = HrText.Summary(run, "en", money);
            Assert.Equal((2, money(eg.Gross + ae.Gross), money(run.Net)), (sum.Rows.Count, (decimal)sum.TotalRow[9], (decimal)sum.TotalRow[15]));
            // Column 1 is the scheme, blank for the AE line. The SI and tax totals equal eg1's
            // because the AE line has neither.
            var reg = HrPayText.Register(run, "en", money);
            Assert.Equal(("nosi", "", money(eg.SiEmp), money(eg.Tax)), ((string)reg.Rows[0][1], (string)reg.Rows[1][1], (decimal)reg.TotalRow[4], (decimal)reg.TotalRow[7]));
            // Only cash lines appear on the cash sheet.
            var cash = HrPayText.CashSheet(run, "en", money);
            Assert.Equal((1, money(eg.Net)), (cash.Rows.Count, (decimal)cash.TotalRow[3]));           // the UAE line is paid by bank
            // Ytd takes the runs, the staff id and a cut-off day, and returns the taxable pay, the
            // tax and the months through out. The taxable pay is gross less employee SI.
            HrPayText.Ytd(new[] { run, new HrRun { Id = "d", From = "2026-10-01", To = "2026-10-31" } }, "eg1", new DateTime(2026, 12, 1), out long taxable, out long tax, out decimal months);
            Assert.Equal((eg.Gross - eg.SiEmp, eg.Tax, 1m), (taxable, tax, months));                 // the draft October run is left out
            // Year gives ae1's runs in the year: only the one.
            Assert.Single(HrPayText.Year(new[] { run }, "ae1", 2026));
            // Row column 5 is the join day. It comes from the file, or from the staff record's
            // Start when there is no file.
            var org = HrText.OrgList(new[] { Mona(), Person("ae1", "Sara") }, id => id == "eg1" ? EgFile() : null, "en", b => b);
            Assert.Equal(("Cashier", "2021-03-01", "2020-01-01"), ((string)org.Rows[0][1], (string)org.Rows[0][5], (string)org.Rows[1][5]));
            // Exports one person's records as JSON. The arguments it takes include the file, the
            // leave, the runs and the punches, plus the export day.
            var x = HrText.ExportPerson(Mona(), EgFile(), null, Nov5Leave, new[] { run }, null, WeekPunches(), "2026-12-01");
            var back = JsonText.Parse(JsonText.Write(x));
            // Eight punches: WeekPunches holds nine, and one of them belongs to eg2.
            Assert.Equal((1, 1, 8), (JsonText.Arr(back, "leave").Count, JsonText.Arr(back, "payroll").Count, JsonText.Arr(back, "punches").Count));
            // The second sheet has five rows; its totals show 1,520 minutes as 25:20 and 120
            // minutes of overtime as 2:00.
            var sheet = StaffExport.Timesheet(WeekSheet(Mona()), k => k, HrKeys.Day);
            Assert.Equal((5, "25:20", "2:00"), (sheet[1].Rows.Count, (string)sheet[1].TotalRow[4], (string)sheet[1].TotalRow[5]));   // 1,520 min, 120 OT
        }

        // UAE gratuity: 21 days a year to five, 30 after, the pre-2022 resignation share; EG compensation; caps.
        [Fact]
        public void GratuityAccrues()
        {
            // A daily wage of 9,000 / 30 = 300. First five years: 5 × 21 × 300 = 31,500. After
            // five: 2 × 30 × 300 = 18,000. The cap is 24 months of basic, 216,000.
            var g = Gratuity.FromYears(900000, 7m);                                           // AED 9,000 basic: 300 a day
            Assert.Equal((3150000L, 1800000L, 4950000L, 21600000L), (g.FirstFive, g.AfterFive, g.Amount, g.Cap));
            // Less than a year of service is not eligible. The last assumption records why.
            var young = Gratuity.FromDates(900000, new DateTime(2026, 1, 1), new DateTime(2026, 11, 30), 0);
            Assert.Equal((false, 0L, "hr_gr_a_under_one"), (young.Eligible, young.Amount, young.Assumptions.Last()));
            // 1 Jan 2020 - 30 Nov 2026 = 2,526 days = 6.92 years: 5 x 21 x 300 + 1.92 x 30 x 300.
            var c = Gratuity.Compute(new GratuityInput { BasicMonthly = 900000, Joined = new DateTime(2020, 1, 1), LastDay = new DateTime(2026, 11, 30), Resigned = true, Unlimited = true });
            // 1.92 years × 30 × 300 ≈ 17,284.93.
            Assert.Equal((3150000L, 1728493L, 0L), (c.FirstFive, c.AfterFive, c.LegacyCut));   // five years or more: the whole share
            // Resigned after 3.0 years, 246 days of them before 2 Feb 2022: a third of those days' gratuity is cut.
            var r = Gratuity.Compute(new GratuityInput { BasicMonthly = 900000, Joined = new DateTime(2021, 6, 1), LastDay = new DateTime(2024, 5, 31), Resigned = true, Unlimited = true });
            // Three years and one day make 1,096 days: 1096/365 × 21 × 300 = 18,917.26. The cut is
            // a third of 246/365 × 6,300, which is 1,415.34. The amount is what is left.
            Assert.Equal((1891726L, 141534L, 1750192L), (r.FirstFive, r.LegacyCut, r.Amount));
            var half = Gratuity.Compute(new GratuityInput { BasicMonthly = 900000, Joined = new DateTime(2020, 1, 1), LastDay = new DateTime(2026, 11, 30), PartPct = 50 });
            // PartPct 50 halves the first five years' share: 31,500 / 2.
            Assert.Equal(1575000L, half.FirstFive);
            // 10.5 days at 300 a day.
            Assert.Equal(315000L, Gratuity.LeaveEncashment(900000, 10.5m));
            // The EG end-of-service table.
            var eg = EosTable.Default("EG");
            // After three years on an open contract, dismissal by the employer pays 60,000, six
            // months at 10,000, and resignation pays nothing.
            Assert.Equal((6000000L, 0L), (EosCalc.Compensation(eg, "employer", "open", 1000000, 3m), EosCalc.Compensation(eg, "resign", "open", 1000000, 3m)));
            // The same three years on a fixed contract pay three months.
            Assert.Equal(3000000L, EosCalc.Compensation(eg, "employer", "fixed", 1000000, 3m));
            // AE allows 50% for loans. A null country falls back to 10%.
            Assert.Equal((50m, 10m), (DeductionCap.Of("ae").LoanPct, DeductionCap.Of(null).LoanPct));
            // Blank JSON gives the AE defaults, which include gratuity.
            Assert.True(EosTable.From("", "AE")[0].Gratuity);
            // This table fails its check.
            Assert.Equal("hr_err_rt_eos", new EosTable { Effective = "2026-01-01", WageDivisor = 10 }.Check());
            // An object where a list of tables belongs is rejected.
            Assert.Equal("a JSON list of end-of-service tables", EosTable.Invalid("{}"));
        }

        // A UAE leaver's final settlement: salary, leave left, notice, gratuity, open advance, assets; edit; pay line.
        [Fact]
        public void FinalSettlement()
        {
            var m = Person("ae2", "Sara");
            // Basic 9,000 and housing 3,000. The notice pay uses the total of 12,000, and the
            // leave encashment and gratuity use the basic.
            var f = new HrEmployee { StaffId = "ae2", Joined = "2020-01-01", Basic = 900000, Housing = 300000, Contract = "open" };
            // An advance of 2,000 with 500 already repaid. The repayment is tied to it through the
            // "hrrepay:a1" period.
            var ledger = StaffEntry.ParseLines(new[] {
                "{\"id\":\"a1\",\"staff\":\"ae2\",\"kind\":\"advance\",\"amount\":200000,\"at\":\"2026-10-01T10:00:00+04:00\"}",
                "{\"id\":\"p1\",\"staff\":\"ae2\",\"kind\":\"adjustment\",\"amount\":50000,\"period\":\"hrrepay:a1\",\"at\":\"2026-10-31T10:00:00+04:00\"}" }).ToList();
            // Five AE working days of approved annual leave already taken this year.
            var leave = new List<LeaveRequest> { new LeaveRequest { Staff = "ae2", Type = "annual", From = "2026-11-02", To = "2026-11-06", Status = "approved" } };
            // The leaver resigned and owes 30 days' notice. 500.00 of assets is charged against
            // the settlement.
            var r = Settlement.Compute(new SettleInput { Staff = m, File = f, Settings = HrSettings.From(null, "AE"), LastDay = new DateTime(2026, 11, 17),
                NoticeDays = 30, NoticeDeducted = true, AssetsValue = 50000, Leave = leave, Ledger = ledger, Reason = "resign" }, "en");
            // 12,000 x 17/30; 30 x 321/365 = 26.38 accrued - 5 taken = 21.38 days x 300; 30 days' notice at 400;
            // 6.885 years: 31,500 + 1.885 x 30 x 300; 2,000 advance less 500 repaid.
            Assert.Equal(new[] { "salary:680000", "encash:641400", "notice:-1200000", "gratuity:4846438", "loans:-150000", "assets:-50000" },
                r.Lines.Select(x => x.Key + ":" + x.Amount).ToArray());
            // Only the settlement's own lines can be edited, and "bonus" is not one of them.
            Assert.Equal("hr_err_field", Settlement.Edit(r, "bonus", 1, "x", "boss"));
            Assert.Equal("hr_err_reason", Settlement.Edit(r, "notice", 0, " ", "boss"));
            // Waiving the notice with a reason returns "".
            Assert.Equal("", Settlement.Edit(r, "notice", 0, "waived", "boss"));
            // Amount becomes 0 while Computed keeps the original -12,000, so the edit can be seen.
            Assert.Equal((0L, -1200000L), (r.Line("notice").Amount, r.Line("notice").Computed));
            // ToLine turns the settlement into a pay line. The salary part becomes Basic, and the
            // open advance is repaid against a1.
            var l = Settlement.ToLine(r, m, f, ledger, "boss", "2026-11-18");
            Assert.Equal((true, 680000L, 150000L, "a1"), (l.Settlement, l.Basic, l.Advance, l.Repays.Single().Advance));
            // Gross is 680000 + 641400 + 4846438. Deductions are the 150000 advance and the 50000
            // of assets; the waived notice adds nothing.
            Assert.Equal((6167838L, 200000L, 5967838L, 641400L), (l.Gross, l.Deductions, l.Net, l.Encashed));
            // A weekly leaver at 700 a week: a day is 100, so 26.14 days and 7 days' notice; gratuity on 100 x 30 a month.
            var w = Settlement.Compute(new SettleInput { Staff = m, File = new HrEmployee { StaffId = "ae2", Joined = "2020-01-01", Basic = 70000, PayBasisSet = "weekly" },
                Settings = HrSettings.From(null, "AE"), LastDay = new DateTime(2026, 11, 14), NoticeDays = 7 }, "en");
            // 700 / 7 = 100 a day, so the encashment is 26.14 × 100 and the notice 7 × 100.
            // DailyWage is in hundredths (10000 = 100.00), and the cap is 24 × 3,000.
            Assert.Equal((261400L, 70000L, 10000m, 7200000L), (w.Line("encash").Amount, w.Line("notice").Amount, w.GratuityDetail.DailyWage, w.GratuityDetail.Cap));
        }

        // A loan on an advance repaid through the pay run, a second advance repaid whole; a Ramadan bonus preset.
        [Fact]
        public void LoansAndBonuses()
        {
            // A loan of 3,000 against advance a1, repaid at 1,000 a month.
            var loan = HrLoan.FromJson(JsonText.Parse("{\"staff\":\"eg1\",\"advance\":\"a1\",\"amount\":300000,\"instalment\":100000,\"start\":\"2026-10-01\"}"));
            // Schedule starts from 2,000 still outstanding and lists two months, the second of
            // which clears the loan.
            Assert.Equal(new[] { "2026-11:100000:100000", "2026-12:100000:0" }, loan.Schedule(200000, Nov1).Select(x => x.Month + ":" + x.Amount + ":" + x.Left).ToArray());
            // A paused loan owes nothing. An instalment larger than the amount fails.
            Assert.Equal((0L, "hr_err_amount"), (new HrLoan { Paused = true, Instalment = 5 }.Due(Nov1, Nov30, 100), new HrLoan { Staff = "x", Amount = 10, Instalment = 11 }.Check()));
            var p = BonusPresets.Find("EG", "ramadan");
            // Item takes the preset, a label, the basic and the month it applies in. Here it gives
            // 50% of the 10,000 basic, with an id built from the preset and the month.
            var item = BonusPresets.Item(p, "Ramadan", 1000000, 0, 0, new DateTime(2026, 11, 15));
            Assert.Equal((500000L, true, true, "bonus-ramadan-2026-11"), (item.Amount, item.OneOff, item.Insurable, item.Id));
            // The AE preset of the same name is not insurable.
            Assert.False(BonusPresets.Find("AE", "ramadan").Insurable);
            // A zero basic gives no item.
            Assert.Null(BonusPresets.Item(p, "x", 0, 0, 0, Nov1));
            var f = new HrEmployee { StaffId = "eg1", Joined = "2021-03-01", Basic = 1000000, PayMethod = "cash" };
            f.Items.Add(item);
            // Advance a1 has 1,000 repaid against it, leaving 2,000; a2 has nothing repaid yet.
            var ledger = StaffEntry.ParseLines(new[] {
                "{\"id\":\"a1\",\"staff\":\"eg1\",\"kind\":\"advance\",\"amount\":300000,\"at\":\"2026-09-01T10:00:00+02:00\"}",
                "{\"id\":\"r1\",\"staff\":\"eg1\",\"kind\":\"adjustment\",\"amount\":100000,\"period\":\"hrrepay:a1\",\"at\":\"2026-10-31T10:00:00+02:00\"}",
                "{\"id\":\"a2\",\"staff\":\"eg1\",\"kind\":\"advance\",\"amount\":50000,\"at\":\"2026-10-05T10:00:00+02:00\"}" });
            // No timesheet is given, so the pay is the full basic plus the bonus.
            var l = HrPayroll.Compute(new PayInput { Staff = Person("eg1", "Mona"), File = f, Ledger = ledger, Loans = new[] { loan } }, HrSettings.From(null, "EG"), Nov1, Nov30, null, null);
            // 100.00 instalment on a1 (under the 10% loan cap of 15,000 gross); a2's 500 repaid whole by default.
            Assert.Equal((1500000L, 100000L, 50000L), (l.Gross, l.Loan, l.Advance));
            // The bonus is taxed: (15,000 x 12 - 20,000) = 160,000 -> 1,500 + 2,250 + 18,000 = 21,750 a year.
            Assert.Equal(181250L, l.Tax);
            // Postings is called on a Final run.
            var run = new HrRun { Id = "r11", From = "2026-11-01", To = "2026-11-30", Status = HrRun.Final };
            run.Lines.Add(l);
            // Each repayment is posted as an entry whose period is "hrrepay:" plus the advance id.
            // Here a2 comes first.
            Assert.Equal(new[] { "hrrepay:a2:50000", "hrrepay:a1:100000" }, HrPayroll.Postings(run, ledger, "boss", "2026-12-01", k => k).Entries.Select(e => e.Period + ":" + e.Amount).ToArray());
            item.Taken = "r11";
            // Once Taken names a run, the one-off item no longer applies in a later month.
            Assert.False(item.Applies(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31)));
        }

        // Salary bank files: WPS SIF for the UAE line, the Egyptian bank CSV, bulk transfer, bank sheet.
        [Fact]
        public void BankFiles()
        {
            // The IBAN is given with spaces. The SIF writes it without them.
            var f = AeFile(); f.Iban = "AE07 0331 2345 6789 0123 456"; f.WpsPersonId = "100123"; f.WpsRouting = "123456789";
            var ae = AeLine(f); var eg = EgLine();
            var run = new HrRun { Id = "r11", From = "2026-11-01", To = "2026-11-30", Country = "AE" };
            run.Lines.Add(ae); run.Lines.Add(eg);
            // The reference "Nov, pay" contains a comma. It appears as "Nov pay" in the SIF and
            // the bulk file, so the comma cannot break a field.
            var s = HrSettings.From(new Dictionary<string, string> { { "hr_wps_employer", "1234567" }, { "hr_wps_routing", "987654321" }, { "hr_wps_ref", "Nov, pay" } }, "AE");
            var when = new DateTime(2026, 12, 1, 9, 30, 0);
            // A run that is not Final gets a single problem, and no file.
            Assert.Equal("hr_sif_not_final", Wps.Build(run, s, null, null, when).Problems.Single().Key);
            run.Status = HrRun.Final;
            // Build takes the run, the settings, a person lookup, a file lookup and the time of
            // creation.
            var sif = Wps.Build(run, s, id => Person(id, id), id => id == "ae1" ? f : null, when);
            // One EDR line for the bank-paid AE employee, then one SCR line with the totals. The
            // person id is padded to 14 digits and the employer id to 13. 4575.00 is the line's
            // net of 457500, and the lines end with CRLF.
            Assert.Equal("EDR,00000000100123,123456789,AE070331234567890123456,2026-11-01,2026-11-30,30,4575.00,0.00,0\r\n" +
                "SCR,0000001234567,987654321,2026-12-01,0930,112026,1,4575.00,AED,Nov pay\r\n", sif.Content);
            // The file name is the padded employer id followed by the creation time as
            // yyMMddHHmmss. The cash-paid EG line is reported, but the problem is not blocking.
            Assert.Equal(("0000001234567261201093000.SIF", "hr_sif_cash", false), (sif.FileName, sif.Problems.Single().Key, sif.Problems.Single().Blocking));
            f.Iban = "AE070331234567890123457"; ae.Iban = f.Iban;
            // The bad IBAN is reported as an account problem for ae1.
            Assert.Contains(Wps.Build(run, s, null, null, when).Problems, x => x.Key == "hr_sif_account" && x.Staff == "ae1");
            // A header row, then one row for the bank line. The same reference is cleaned the same
            // way.
            Assert.Equal("IBAN,PaymentType,Amount,EmployeeId,BeneficiaryName,Remarks\r\nAE070331234567890123457,SAL,4575.00,ae1,Sara,Nov pay\r\n", Wps.BulkTransfer(run, "Nov, pay"));
            // Egypt: the cash line is skipped; paid by bank it lands in the CSV.
            eg.PayMethod = "bank"; eg.Iban = "EG380019000500000000263180002"; eg.Bank = "NBE, Cairo";
            // EgyptBank lists only bank-paid lines. The AE line and the cash line do not appear in
            // it.
            var csv = Wps.EgyptBank(run, "Nov");
            // One row whose total equals eg's net, with one problem keyed hr_bank_eg_iban.
            Assert.Equal((1, eg.Net, "hr_bank_eg_iban"), (csv.Count, csv.Total, csv.Problems.Single().Key));
            // The bank name contains a comma, so it is quoted.
            Assert.EndsWith("Mona,EG380019000500000000263180002," + Wps.Amount(eg.Net) + ",EGP,SALA,Nov,\"NBE, Cairo\",eg1\r\n", csv.Content);
            // Amount keeps the sign and two decimals.
            Assert.Equal("-1.50", Wps.Amount(-150));
            // TotalRow[5] of the bank sheet sums the bank amounts of both lines.
            Assert.Equal((eg.Net + ae.BankAmount) / 100m, (decimal)Wps.BankSheet(run, k => k, v => v / 100m).TotalRow[5]);
        }

        // Letters: the edited body, merged; numbering; letterhead; the record.
        [Fact]
        public void Letters()
        {
            // [unknown] is no known token. It stays in the text after merging.
            string tpl = "{\"salary\":{\"en\":\"To [to]: [name], [title], earns [salary] since [joined]. [unknown]\"}}";
            Assert.Null(LetterTemplates.Invalid(tpl));
            // Only known kinds may be edited.
            Assert.Equal("unknown kind bonus", LetterTemplates.Invalid("{\"bonus\":{}}"));
            // Each kind must map to an object of languages, not to a string.
            Assert.Equal("an object per kind", LetterTemplates.Invalid("{\"noc\":\"text\"}"));
            // The edited English body for the salary kind.
            string body = LetterTemplates.Of(tpl, HrLetterKinds.Salary, "en");
            // Kinds with no edit fall back to the shipped body, which begins with the To, Date and
            // Ref header lines.
            string noc = LetterTemplates.Of(tpl, HrLetterKinds.Noc, "en");                         // no edit: the shipped body
            Assert.StartsWith("To: [to]\nDate: [date]\nRef: [number]\n\nNo objection certificate\n", noc);
            // Merge fills the known [tokens] from the map.
            Assert.Contains("\nZalte Cairo has no objection to Mona, Egyptian, our Cashier since 2021-03-01, for travel.\n", LetterTemplates.Merge(noc, new Dictionary<string, string> {
                { "company", "Zalte Cairo" }, { "name", "Mona" }, { "nationality", "Egyptian" }, { "title", "Cashier" }, { "joined", "2021-03-01" }, { "purpose", "travel" } }));
            // The English edit does not apply to "ar"; the shipped salary body comes back instead.
            Assert.StartsWith("To: [to]\nDate: [date]\nRef: [number]\n\nSalary certificate", LetterTemplates.Of(tpl, HrLetterKinds.Salary, "ar"));
            var merged = LetterTemplates.Merge(body, new Dictionary<string, string> { { "to", "Bank Misr" }, { "name", "Mona" },
                { "title", "Cashier" }, { "salary", "EGP 10,000.00" }, { "joined", "2021-03-01" } });
            // Tokens the map does not hold stay as they are.
            Assert.Equal("To Bank Misr: Mona, Cashier, earns EGP 10,000.00 since 2021-03-01. [unknown]", merged);
            // The sequence number is padded to four digits, and a longer number is kept whole.
            Assert.Equal(("L-2026-0007", "L-2026-12345"), (LetterTemplates.Number(2026, 7), LetterTemplates.Number(2026, 12345)));
            // A noc letter may be asked for, a warning may not.
            Assert.True(HrLetterKinds.Askable("noc")); Assert.False(HrLetterKinds.Askable("warning"));
            // Write and Parse round-trip the letterhead.
            var head = Letterhead.Parse("{\"company\":\"Zalte Cairo\",\"signer\":\"Omar\"}");
            Assert.Equal(("Zalte Cairo", "Omar"), (Letterhead.Parse(head.Write()).Company, head.Signer));
            // Anything but an object gives an empty company.
            Assert.Equal("", Letterhead.Parse("[1]").Company);
            // The record survives a JSON round trip, and a Void day makes IsVoid true.
            var rec = HrLetterRecord.FromJson(JsonText.Parse(JsonText.Write(new HrLetterRecord { Id = "l1", Number = "L-2026-0007", Kind = "salary", Staff = "eg1", Body = merged, Void = "2026-11-02" }.ToJson())));
            Assert.Equal(("L-2026-0007", merged, true), (rec.Number, rec.Body, rec.IsVoid));
        }

        // Hiring: an applicant checked against the roles, moved along, kept for a while.
        [Fact]
        public void HiringPipeline()
        {
            // Split on commas, trimmed, with blanks and repeats dropped and the first order kept.
            var roles = Hiring.Roles("Cashier, Barista,,Cashier");
            Assert.Equal(new[] { "Cashier", "Barista" }, roles.ToArray());
            var a = HrApplicant.FromJson(JsonText.Parse("{\"name\":\"Ali Hassan\",\"phone\":\"+20100\",\"role\":\"Barista\",\"status\":\"weird\",\"at\":\"2026-05-01T10:00:00+02:00\"}"));
            // An unknown status becomes New. Check returns null, not "", when the applicant
            // passes.
            Assert.Equal((HrApplicant.New, (string)null), (a.Status, a.Check(roles)));
            // A role outside the list fails.
            a.Role = "Chef"; Assert.Equal("hr_err_app_role", a.Check(roles));
            // A bad email fails.
            a.Email = "ali"; Assert.Equal("hr_err_email", a.Check(roles));
            // An applicant needs a phone or an email.
            Assert.Equal("hr_err_app_contact", new HrApplicant { Name = "Ali" }.Check(null));
            // A one-letter name is too short.
            Assert.Equal("hr_err_app_name", new HrApplicant { Name = "A", Phone = "1" }.Check(null));
            // Moves go one step at a time: new to interview is allowed, new to offer is not.
            Assert.True(HrApplicant.CanMove("new", "interview"));
            Assert.False(HrApplicant.CanMove("new", "offer"));
            // An offer may still be rejected, but a hire is final.
            Assert.True(HrApplicant.CanMove("offer", "rejected"));
            Assert.False(HrApplicant.CanMove("hired", "rejected"));
            // Expired is only ever true for a closed applicant, however old the record is.
            Assert.False(Hiring.Expired(a, new DateTime(2027, 1, 1), 180));                 // still open
            a.Status = HrApplicant.Rejected;
            // A rejected record expires 180 days after its At.
            Assert.False(Hiring.Expired(a, new DateTime(2026, 10, 27), 180));
            Assert.True(Hiring.Expired(a, new DateTime(2026, 10, 28), 180));                  // 1 May + 180 days
        }

        // Reviews: a cycle, an entry with goals, the employee's own view, the scale.
        [Fact]
        public void Reviews()
        {
            // An unknown status still gives a Live cycle, and the kind "probation" is kept.
            var c = ReviewCycle.FromJson(JsonText.Parse("{\"id\":\"c1\",\"name\":\"H2 2026\",\"kind\":\"probation\",\"status\":\"odd\"}"));
            Assert.Equal((ReviewCycle.Probation, true), (c.Kind, c.Live));
            // The null goal is dropped.
            var e = ReviewEntry.FromJson(JsonText.Parse("{\"id\":\"e1\",\"cycle\":\"c1\",\"staff\":\"eg1\",\"status\":\"self_done\",\"self_rating\":\"Good\"," +
                "\"mgr_rating\":\"Great\",\"mgr_notes\":\"private\",\"goals\":[{\"text\":\"Learn the till\",\"done\":true},null]}"));
            Assert.Equal((1, true), (e.Goals.Count, e.Goals[0].Done));
            // The self view hides the manager's rating and notes until the entry is Done.
            var self = JsonText.Parse(JsonText.Write(e.ToSelfJson()));
            Assert.Equal(("Good", "", ""), (JsonText.Str(self, "self_rating"), JsonText.Str(self, "mgr_rating"), JsonText.Str(self, "mgr_notes")));
            e.Status = ReviewEntry.Done;
            self = JsonText.Parse(JsonText.Write(e.ToSelfJson()));
            // At Done the manager's rating shows, but the notes stay hidden.
            Assert.Equal(("Great", ""), (JsonText.Str(self, "mgr_rating"), JsonText.Str(self, "mgr_notes")));
            Assert.Equal(new[] { "Poor", "Good", "Great" }, ReviewScale.Parse("Poor, Good,Great").ToArray());
            // A single label falls back to the default scale of five.
            Assert.Equal(5, ReviewScale.Parse("Only").Count);
            // The scale takes 2 to 10 labels.
            Assert.Equal("2 to 10 labels", ReviewScale.Invalid("Only"));
            Assert.True(ReviewScale.Has("Poor,Good,Great", "Great"));
            // Has checks for a label, not a position: "4" does not match.
            Assert.False(ReviewScale.Has("Poor,Good,Great", "4"));
        }

        // API keys and webhooks.
        [Fact]
        public void ApiKeysAndWebhooks()
        {
            // Compose joins the key id and the secret into one token. The checks below show the
            // prefix "hrk_".
            string secret = HrApiKey.NewSecret();
            string token = HrApiKey.Compose("k1", secret);
            // Split trims the token and gives back the id and the secret.
            Assert.True(HrApiKey.Split(" " + token + " ", out string id, out string sec));
            Assert.Equal(("k1", secret), (id, sec));
            // A secret that is too short is refused.
            Assert.False(HrApiKey.Split("hrk_k1_short", out _, out _));
            // A different prefix is refused.
            Assert.False(HrApiKey.Split("key_k1_" + secret, out _, out _));
            // The stored hash depends on the key id as well as the secret, so the same secret
            // under k2 does not match.
            string stored = HrApiKey.HashOf("k1", secret);
            Assert.True(HrApiKey.SameHash(stored, HrApiKey.HashOf(id, sec)));
            Assert.False(HrApiKey.SameHash(stored, HrApiKey.HashOf("k2", secret)));
            // The unknown "root" scope is dropped and the repeated one is kept once.
            var key = HrApiKey.FromJson(JsonText.Parse("{\"id\":\"k1\",\"hash\":\"" + stored + "\",\"scopes\":[\"people:read\",\"root\",\"people:read\"]}"));
            // The public JSON leaves the stored hash out.
            Assert.Equal((1, true, false), (key.ScopeList.Count, key.Has(HrApiKey.ScopePeople), JsonText.Write(key.ToPublicJson()).Contains(stored)));
            // RFC 4231-style check with a well-known vector.
            Assert.Equal("sha256=f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8",
                HrWebhook.Sign("key", System.Text.Encoding.UTF8.GetBytes("The quick brown fox jumps over the lazy dog")));
            // Plain http to a public host is refused.
            var hook = new HrWebhook { Url = "http://hooks.example.com/x" };
            Assert.Equal("hr_err_hook_https", hook.Check());
            // Plain http to the loopback address is allowed, and then the hook needs at least one
            // event.
            hook.Url = "http://127.0.0.1:8080/x"; Assert.Equal("hr_err_hook_events", hook.Check());
            hook.EventList.Add(HrWebhook.EvPunch); Assert.Equal("", hook.Check());
            var now = new DateTimeOffset(2026, 11, 2, 10, 0, 0, TimeSpan.FromHours(2));
            // NextTry spaces attempts out: attempt 0 after a minute, attempt 3 after two hours,
            // attempt 40 after a day. The given offset is kept.
            Assert.Equal(("2026-11-02T10:01:00+02:00", "2026-11-02T12:00:00+02:00", "2026-11-03T10:00:00+02:00"),
                (HookDelivery.NextTry(0, now), HookDelivery.NextTry(3, now), HookDelivery.NextTry(40, now)));
            // Envelope takes a delivery id, the event, the time, the shop and a data object.
            string env = HookDelivery.Envelope("d1", HrWebhook.EvPunch, "2026-11-02T10:00:00+02:00", "shop1", JsonText.Obj().Set("staff", "eg1"));
            var o = JsonText.Parse(env);
            // Version 1, and the data object nested unchanged.
            Assert.Equal(("punch.recorded", 1L, "eg1"), (JsonText.Str(o, "event"), JsonText.Long(o, "version"), JsonText.Str(JsonText.Obj(o, "data"), "staff")));
        }

        /// <summary>
        /// Each line is one item of quantity 1 at the given price. The time is parsed with the
        /// invariant culture.
        /// </summary>
        static Sale Sold(string time, params (string cat, string pid, decimal price)[] lines)
        {
            var s = new Sale { Time = DateTime.Parse(time, System.Globalization.CultureInfo.InvariantCulture) };
            foreach (var l in lines) s.Lines.Add(new SaleLine { Category = l.cat, ProductId = l.pid, Qty = 1, Price = l.price });
            return s;
        }

        // Commission over a month's receipts: product, category, personal and tier rates; the team bonus.
        [Fact]
        public void CommissionPerSale()
        {
            // The second Phones entry is dropped, so the first one's 5% stands. The tier with a
            // negative target is dropped.
            var rules = CommissionRules.Parse("{\"pct\":2,\"cats\":[{\"cat\":\"Phones\",\"pct\":5},{\"cat\":\"Phones\",\"pct\":9}]," +
                "\"products\":[{\"pid\":\"p9\",\"pct\":0}],\"tiers\":[{\"target\":100000,\"pct\":3},{\"target\":-5,\"pct\":9}]}");
            Assert.Equal((1, 1), (rules.Categories.Count, rules.Tiers.Count));
            // The cashier id u1 maps sales to eg1 through UserId.
            var mona = Person("eg1", "Mona"); mona.UserId = "u1";
            // eg2 has a personal rate of 1.5%.
            var omar = Person("eg2", "Omar"); omar.Commission = 1.5m;
            // A sale with no staff mapping; it is reported with no staff.
            var guest = Sold("2026-11-04T12:00:00", ("Food", "", 300m)); guest.Cashier = "Guest";
            // Seller names eg2 directly, with no cashier id.
            var byOmar = Sold("2026-11-03T12:00:00", ("Accessories", "", 1000m)); byOmar.Seller = "eg2";
            var receipts = new[] {
                new CommissionSale { Sale = Sold("2026-11-02T12:00:00", ("Phones", "p1", 500m), ("Accessories", "p2", 700m)), CashierId = "u1" },
                new CommissionSale { Sale = Sold("2026-11-20T12:00:00", ("Accessories", "p9", 200m)), CashierId = "u1" },
                new CommissionSale { Sale = byOmar }, new CommissionSale { Sale = guest } };
            // Build takes the receipts, the staff, the users, the rules and the month.
            var rep = Commission.Build(receipts, new List<StaffMember> { mona, omar }, new List<User>(), rules, Nov1, Nov30);
            // Mona: 500 x 5% (category) + 700 x 3% (her month base 1,400 reaches the 1,000 tier) + 200 x 0% (product) = 46.00.
            // Omar: 1,000 at his own 1.5% = 15.00, no tier. The guest's sale is unassigned and last.
            Assert.Equal(new[] { "eg1:140000:4600", "eg2:100000:1500", ":30000:0" }, rep.Rows.Select(r => r.Staff + ":" + r.Sales + ":" + r.Commission).ToArray());
            // The total commission is 4600 + 1500. eg1 sold on two different days.
            Assert.Equal((6100L, 2), (rep.Commission, Commission.Of(rep, "eg1").ByDay.Count));
            // Tiers records the tier rate reached each month.
            Assert.Equal(3m, Commission.Of(rep, "eg1").Tiers["2026-11"]);
            // The empty staff id gives no row.
            Assert.Null(Commission.Of(rep, ""));
            // Teams: a blank (every branch) team listed before Cairo's own must not hide it.
            var scheme = CommScheme.Parse("{\"approve\":true,\"teams\":[{\"branch\":\"\",\"target\":100000,\"pct\":2},{\"branch\":\"cairo\",\"target\":500000,\"pct\":5},{\"branch\":\"x\",\"target\":0,\"pct\":5}]}");
            Assert.Equal(2, scheme.Teams.Count);
            // TeamBonus takes the branch, its sales and the base the rate applies to.
            Assert.Equal(0L, scheme.TeamBonus("cairo", 400000, 40000));                       // Cairo's target 5,000 not reached
            Assert.Equal(2000L, scheme.TeamBonus("cairo", 600000, 40000));                    // 5% of 400.00
            // A branch with no team of its own falls back to the blank team, and 2% of 400.00 is
            // 8.00.
            Assert.Equal(800L, scheme.TeamBonus("giza", 150000, 40000));                      // no team of its own: the blank one, 2%
            // The scheme must be a JSON object.
            Assert.Equal("a JSON object", CommScheme.Invalid("[]"));
            // PeriodKey joins the two days with "..".
            var ap = CommApproval.FromJson(JsonText.Parse(JsonText.Write(new CommApproval { Staff = "eg1", Period = Commission.PeriodKey(Nov1, Nov30),
                Status = CommApproval.Approved, Computed = 4600, Approved_ = 4000, Note = "capped" }.ToJson())));
            Assert.Equal(("approved", 4600L, 4000L, "2026-11-01..2026-11-30"), (ap.Status, ap.Computed, ap.Approved_, ap.Period));
            // IdOf joins branch, month and staff with '|'.
            Assert.Equal("cairo|2026-11|eg1", CommApproval.IdOf("cairo", "2026-11", "eg1"));
        }

        // Tip pool: equal, by hours, by role points.
        [Fact]
        public void TipPoolShares()
        {
            // "Waiter" with a capital still matches role "waiter" below, so role keys ignore case.
            var points = TipPool.ParsePoints("{\"Waiter\":2,\"runner\":1}");
            // 2000 points is out of range and makes the whole map null.
            Assert.Null(TipPool.ParsePoints("{\"waiter\":2000}"));
            Func<List<TipShare>> crew = () => new List<TipShare> { new TipShare { Staff = "a", Role = "waiter", Minutes = 300 },
                new TipShare { Staff = "b", Role = "runner", Minutes = 200 }, new TipShare { Staff = "c", Role = "cook", Minutes = 100 } };
            // The default rule shares equally.
            var pool = new TipPool { Id = "t1", From = "2026-11-01", To = "2026-11-30", Amount = 10000 };
            pool.Share(crew(), points);
            // 10000 / 3 leaves one unit over.
            Assert.Equal(new[] { 3334L, 3333L, 3333L }, pool.Shares.Select(x => x.Amount).ToArray());     // the spare unit to the first
            pool.Rule = TipPool.RuleHours; pool.Share(crew(), points);
            // By minutes: 300, 200 and 100 of 600, so 5000, 3333.33 and 1666.67, rounded so that
            // the sum stays 10000.
            Assert.Equal(new[] { 5000L, 3333L, 1667L }, pool.Shares.Select(x => x.Amount).ToArray());
            pool.Rule = TipPool.RulePoints; pool.Share(crew(), points);
            // Points 2, 1 and 1 out of 4.
            Assert.Equal(new[] { 5000L, 2500L, 2500L }, pool.Shares.Select(x => x.Amount).ToArray());     // the cook has no points: 1
            // Shared is the sum of the shares.
            Assert.Equal((10000L, 2), (pool.Shared, pool.Of("a").Points));
            Assert.Equal("", pool.Check());
            // A range running into the following year is too long.
            Assert.Equal("hr_err_period", new TipPool { From = "2026-11-01", To = "2027-01-15", Amount = 1 }.Check());
            // A zero amount fails.
            Assert.Equal("hr_err_amount", new TipPool { From = "2026-11-01", To = "2026-11-30" }.Check());
            var back = TipPool.FromJson(JsonText.Parse(JsonText.Write(pool.ToJson())));
            // The rule and the shares survive JSON.
            Assert.Equal((TipPool.RulePoints, 3, 2500L), (back.Rule, back.Shares.Count, back.Of("c").Amount));
        }

        // Staff money ledger: entries to a running balance; what may be posted.
        [Fact]
        public void StaffLedgerBalances()
        {
            // The second e1 line is dropped because the first wins, and the unknown kind "gift" is
            // dropped, leaving six. Lines are listed out of time order: e5 comes before e4.
            var all = StaffEntry.ParseLines(new[] {
                "{\"id\":\"e1\",\"staff\":\"eg1\",\"kind\":\"commission\",\"amount\":10000,\"period\":\"2026-10\",\"at\":\"2026-11-01T10:00:00+02:00\"}",
                "{\"id\":\"e2\",\"staff\":\"eg1\",\"kind\":\"advance\",\"amount\":-3000,\"at\":\"2026-11-02T10:00:00+02:00\"}",
                "{\"id\":\"e3\",\"staff\":\"eg1\",\"kind\":\"deduction\",\"amount\":1000,\"at\":\"2026-11-03T10:00:00+02:00\"}",
                "{\"id\":\"e5\",\"staff\":\"eg1\",\"kind\":\"settle\",\"amount\":2000,\"at\":\"2026-11-05T10:00:00+02:00\"}",
                "{\"id\":\"e4\",\"staff\":\"eg1\",\"kind\":\"adjustment\",\"amount\":-500,\"at\":\"2026-11-04T10:00:00+02:00\"}",
                "{\"id\":\"e1\",\"staff\":\"eg1\",\"kind\":\"commission\",\"amount\":99,\"at\":\"2026-11-01T10:00:00+02:00\"}",
                "{\"id\":\"x\",\"staff\":\"eg1\",\"kind\":\"gift\",\"amount\":5,\"at\":\"2026-11-01T10:00:00+02:00\"}",
                "{\"id\":\"o1\",\"staff\":\"eg2\",\"kind\":\"advance\",\"amount\":700,\"at\":\"2026-11-01T10:00:00+02:00\"}" });
            Assert.Equal(6, all.Count);
            var b = StaffLedger.Of("eg1", "Mona", all);
            // Sorted by At: +10000, then the advance takes 3000, the deduction 1000, the
            // adjustment -500, the settlement 2000.
            Assert.Equal(new[] { 10000L, 7000L, 6000L, 5500L, 3500L }, b.Lines.Select(x => x.Value).ToArray());   // in time order
            // Advances count by size whatever the sign written, while adjustments keep their sign.
            Assert.Equal((3000L, 1000L, -500L, 2000L, 3500L), (b.Advances, b.Deductions, b.Adjustments, b.Settled, b.Balance));
            // eg2's advance of 700 leaves a balance of -700.
            Assert.Equal(-700L, StaffLedger.Of("eg2", "Omar", all).Balance);
            // A commission entry needs a period.
            Assert.Equal("stf_err_period", StaffLedger.Check(new StaffEntry { Staff = "eg1", Kind = "commission", Amount = 1 }, all));
            // The period "2026-10" already has a commission entry.
            Assert.Equal("stf_err_posted", StaffLedger.Check(new StaffEntry { Staff = "eg1", Kind = "commission", Amount = 1, Period = "2026-10" }, all));
            // A zero amount fails.
            Assert.Equal("stf_err_amount", StaffLedger.Check(new StaffEntry { Staff = "eg1", Kind = "adjustment" }, all));
            // Drawer payment is refused for a deduction but accepted for an advance.
            Assert.Equal("stf_err_kind", StaffLedger.Check(new StaffEntry { Staff = "eg1", Kind = "deduction", Amount = 5, Drawer = true }, all));
            Assert.Equal("", StaffLedger.Check(new StaffEntry { Staff = "eg1", Kind = "advance", Amount = 5, Drawer = true }, all));
        }

        // Turnover over 2026: a joiner, a leaver, an erased file with no leaving day.
        [Fact]
        public void TurnoverRates()
        {
            var people = new List<StaffMember> { Person("a", "A"), Person("b", "B"), Person("c", "C"), Person("d", "D") };
            // c is inactive, and its file says left in June.
            people[2].Active = false;
            // b joined in March. d's file is erased and has no leaving day, so d counts in neither
            // start nor end.
            var files = new List<HrEmployee> { new HrEmployee { StaffId = "b", Joined = "2026-03-10" },
                new HrEmployee { StaffId = "c", Status = "left", LeftOn = "2026-06-15" }, new HrEmployee { StaffId = "d", Erased = "2026-01-01" } };
            // Of takes the people, the files and the range.
            var r = Turnover.Of(people, files, new DateTime(2026, 1, 1), new DateTime(2026, 12, 14));
            // start A, C; end A, B: average 2, one leaver -> 50%.
            Assert.Equal((2, 2, 1, 1, 2m, 50m), (r.Start, r.End, r.Joiners, r.Leavers, r.Average, r.Rate));
            // Year gives each month plus the whole year, and the last month stops at the given
            // day.
            var year = Turnover.Year(people, files, 2026, new DateTime(2026, 12, 14));
            Assert.Equal(13, year.Count);                                                        // 12 months and the year
            // June holds the one leaver.
            Assert.Equal(("2026-12-14", 1), (year[11].To, year[5].Leavers));
            // Null lists give a rate of 0, not an error.
            Assert.Equal(0m, Turnover.Of(null, null, Nov1, Nov30).Rate);
        }

        // Erase a leaver after the retention period: alias everywhere, report.
        [Fact]
        public void EraseLeaver()
        {
            var s = HrSettings.From(null, "EG");                                                // EG pack keeps 1,826 days
            // A phone and a PIN, so that erasing them can be seen.
            var m = Mona(); m.Phone = "+20100"; m.SetPin("1234");
            var f = EgFile(); f.Status = "left"; f.LeftOn = "2020-01-10"; f.Iban = "EG380019000500000000263180002"; f.Email = "m@x.eg";
            // The due day is 1,826 days after LeftOn.
            Assert.Equal(new DateTime(2025, 1, 9), HrErase.DueDay(f, s));
            // A file that has not left is refused.
            Assert.Equal("hr_err_er_not_left", HrErase.Refusal(m, EgFile(), s, new DateTime(2026, 1, 1), "Mona"));
            // One day before the due day is too early.
            Assert.Equal("hr_err_er_retention", HrErase.Refusal(m, f, s, new DateTime(2025, 1, 8), "Mona"));
            // The typed name must match the name exactly, case included. Surrounding spaces are
            // trimmed.
            Assert.Equal("hr_err_er_confirm", HrErase.Refusal(m, f, s, new DateTime(2025, 1, 9), "mona"));
            Assert.Equal("", HrErase.Refusal(m, f, s, new DateTime(2025, 1, 9), " Mona "));
            // Alias takes the language and a number.
            string alias = HrErase.Alias("en", 7);
            // A pay line carrying the name and IBAN that Run must replace.
            var run = new HrRun { Id = "r1", From = "2019-12-01", To = "2019-12-31" }; run.Lines.Add(new PayLine { Staff = "eg1", Name = "Mona", Iban = f.Iban });
            var punches = WeekPunches();
            var report = new HrEraseReport { Alias = alias, Number = 7 };
            // Profile and File change the objects in place. File takes the erase time and the
            // number.
            HrErase.Profile(m, alias); HrErase.File(f, "2025-01-09T10:00:00+02:00", 7);
            // Run reports whether it changed the run.
            report.Runs = HrErase.Run(run, "eg1", alias) ? 1 : 0;
            // The count includes the eg2 punch, so Punch returns true for all eight of
            // WeekPunches' nine entries... shared list aside, the report expects 8.
            report.Punches = punches.Count(p => HrErase.Punch(p, "eg1", alias));
            report.Leave = Nov5Leave.Count(l => HrErase.Leave(new LeaveRequest { Staff = l.Staff, Name = "Mona" }, "eg1", alias));
            HrErase.Describe(report);
            // The name becomes the alias, the PIN goes, and the file's bank, email and pay are
            // cleared.
            Assert.Equal((alias, false, "", "", 0L), (m.Name, m.HasPin, f.Iban, f.Email, f.Basic));
            Assert.Equal((alias, "", 8, 1), (run.Lines[0].Name, run.Lines[0].Iban, report.Punches, report.Leave));
            // EgFile returns a new object, so earlier erasing does not reach it.
            Assert.Equal(1000000L, EgFile().Basic);
            // Payroll is listed as kept, and documents are not listed as erased.
            Assert.Contains("hr_er_k_payroll", report.Kept); Assert.DoesNotContain("hr_er_documents", report.Erased);
            // Refusal checks the file's erase first: a file already erased is refused even with
            // the right confirmation.
            Assert.Equal("hr_err_er_done", HrErase.Refusal(m, f, s, new DateTime(2026, 1, 1), alias));
        }

        // Self-service links and requests, delegations, notices, warnings, the org chart.
        [Fact]
        public void SelfServiceAndNotices()
        {
            // NewToken has a recognisable shape that LooksLikeToken checks.
            string token = SelfLink.NewToken();
            Assert.True(SelfLink.LooksLikeToken(token)); Assert.False(SelfLink.LooksLikeToken("0" + token.Substring(1)));
            // HashOf trims before hashing.
            Assert.Equal(SelfLink.HashOf(token), SelfLink.HashOf(" " + token + " "));
            // An advance request needs an amount.
            var adv = new HrRequest { Kind = HrRequest.Advance, Staff = "eg1", At = "2026-11-02T09:00:00+02:00" };
            Assert.Equal("hr_err_amount", adv.Check());
            adv.Amount = 50000; Assert.Equal("", adv.Check());
            // Overdue is true once three days have passed since At.
            Assert.Equal((false, true), (adv.Overdue(new DateTime(2026, 11, 4), 3), adv.Overdue(new DateTime(2026, 11, 5), 3)));
            // Only askable letter kinds may be requested.
            Assert.Equal("hr_err_req_letter", new HrRequest { Kind = "letter", Staff = "eg1", What = "warning" }.Check());
            // The day must be in the expected format, so "2/11/2026" is refused.
            Assert.Equal("hr_err_day", new HrRequest { Kind = "punch", Staff = "eg1", What = "in", Day = "2/11/2026", Text = "forgot" }.Check());
            Assert.Equal("hr_err_req_kind", new HrRequest { Kind = "raise", Staff = "eg1" }.Check());
            // boss delegates to deputy until the end of the month, hr with no end.
            var del = HrDelegation.Parse("{\"boss\":{\"to\":\"deputy\",\"until\":\"2026-11-30\"},\"hr\":{\"to\":\"deputy\"}}");
            Assert.Equal(new[] { "boss", "hr" }, HrDelegation.ActingFor(del, "deputy", Nov30).ToArray());
            // After the end day only the open-ended delegation remains.
            Assert.Equal(new[] { "hr" }, HrDelegation.ActingFor(del, "deputy", new DateTime(2026, 12, 1)).ToArray());
            // DeciderFor gives the delegate while the delegation lasts, and otherwise the person
            // themselves.
            Assert.Equal(("deputy", "boss", "clerk"), (HrDelegation.DeciderFor(del, "boss", Nov30), HrDelegation.DeciderFor(del, "boss", new DateTime(2026, 12, 1)), HrDelegation.DeciderFor(del, "clerk", Nov30)));
            var ann = new Announcement { Title = "Eid", Text = "Closed", To = "team:x" };
            // "team:" is not a known target form.
            Assert.Equal("hr_err_ann_to", ann.Check());
            ann.To = "role:Cashier"; ann.Expires = "2026-11-30"; Assert.Equal("", ann.Check());
            var mona = Mona(); mona.Role = "cashier";
            // "role:Cashier" matches the role "cashier" regardless of case.
            Assert.Equal((true, false), (ann.Targets(mona, "x"), ann.Targets(Person("z", "Z"), "x")));
            // The expiry day itself still counts as live.
            Assert.Equal((false, true), (ann.Expired(Nov30), ann.Expired(new DateTime(2026, 12, 1))));
            var w = HrWarning.FromJson(JsonText.Parse("{\"staff\":\"eg1\",\"level\":\"severe\",\"day\":\"2026-11-02\",\"text\":\" \"}"));
            // The unknown level becomes "written", and the blank text is refused.
            Assert.Equal(("written", "hr_err_req_text"), (w.Level, w.Check()));
            // With text given, the day "yesterday" is refused.
            w.Text = "Late three times"; w.Day = "yesterday"; Assert.Equal("hr_err_day", w.Check());
            // x and y manage each other, forming a loop.
            var nodes = new List<OrgNode> { new OrgNode { Id = "boss", Name = "R&D <Head>" }, new OrgNode { Id = "a", Name = "A", Manager = "boss" },
                new OrgNode { Id = "b", Name = "B", Manager = "boss" }, new OrgNode { Id = "c", Name = "C", Manager = "a" },
                new OrgNode { Id = "x", Name = "X", Manager = "y" }, new OrgNode { Id = "y", Name = "Y", Manager = "x" } };
            // Build links children to managers and lays out positions.
            var roots = OrgChart.Build(nodes);
            // The x/y loop is broken into two roots; boss spans two leaves: 150 + 16 + 150.
            Assert.Equal(new[] { "boss", "x", "y" }, roots.Select(r => r.Id).ToArray());
            // A leaf is 150 wide with a gap of 16, so boss spans 316. Its X centres it: (316 -
            // 150) / 2 = 83. The next root starts at 316 + 16 = 332. c sits two levels down.
            Assert.Equal((316, 83, 332, 2), (roots[0].Width, roots[0].X, roots[1].X, nodes[3].Depth));
            // Svg draws the roots side by side.
            string svg = OrgChart.Svg(roots);
            Assert.Contains("width=\"650\" height=\"226\"", svg);                                    // 316+16+150+16+150, 3 rows
            // The name is escaped for XML.
            Assert.Contains("R&amp;D &lt;Head&gt;", svg);
            // One path per manager link inside a tree. The loop's roots have none.
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(svg, "<path").Count);          // boss-a, boss-b, a-c
        }

        // Document expiry board and the reminders due today.
        [Fact]
        public void ExpiryReminders()
        {
            // The day against which days left are counted.
            var today = new DateTime(2026, 11, 10);
            var docs = new List<HrDocument> {
                new HrDocument { Id = "d1", Owner = "eg1", Type = "passport", Expires = "2026-11-22" },
                new HrDocument { Id = "d2", Owner = "eg1", Type = "visa", Expires = "2026-11-09" },
                new HrDocument { Id = "d3", Owner = "shop", Type = "custom", Name = "Trade licence", Expires = "2027-02-18" },
                new HrDocument { Id = "d4", Owner = "eg1", Type = "visa", Expires = "2026-11-11", Archived = true } };
            // Board takes the documents, a name lookup, the day, the reminder windows and a flag.
            // Archived documents are left out. Rows are sorted by days left. Window is the
            // smallest window that holds the days left, and 0 once overdue.
            var board = HrExpiry.Board(docs, id => id == "eg1" ? "Mona" : "", today, new List<int> { 90, 60, 30, 7 }, false);
            Assert.Equal(new[] { "d2:-1:0", "d1:12:30" }, board.Select(r => r.Doc.Id + ":" + r.DaysLeft + ":" + r.Window).ToArray());
            // With the flag true, the document 100 days off appears, and Window is -1 because it
            // lies outside 90.
            Assert.Equal(-1, HrExpiry.Board(docs, null, today, new List<int> { 90 }, true).Single(r => r.Doc.Id == "d3").Window);  // 100 days off
            // A pending leave request is reminded after 3 days.
            var s = HrSettings.From(new Dictionary<string, string> { { "hr_rem_leave", "3" } }, "EG");
            // The staff include a left file for the retention reminder.
            var people = new List<StaffMember> { Mona(), Person("eg2", "Omar"), Person("eg3", "Old") };
            // eg1's birthday and join day fall on today, and probation ends in 5 days.
            var files = new List<HrEmployee> { new HrEmployee { StaffId = "eg1", Dob = "1990-11-10", Joined = "2021-11-10", ProbationEnd = "2026-11-15" },
                new HrEmployee { StaffId = "eg3", Status = "left", LeftOn = "2021-01-01" } };
            // l2 has waited only 2 days, under the 3 set above, so only l1 is due.
            var leave = new List<LeaveRequest> { new LeaveRequest { Id = "l1", Staff = "eg2", Status = "pending", At = "2026-11-07T09:00:00+02:00", From = "2026-12-01" },
                new LeaveRequest { Id = "l2", Staff = "eg2", Status = "pending", At = "2026-11-08T09:00:00+02:00" } };
            // Due gathers every kind of reminder in a fixed order. The last argument maps ids to
            // display text.
            var due = HrExpiry.Due(docs, people, files, leave, s, today, id => id);
            // l1 waited 3 days; eg3's 1,826 days ran out on 2026-01-01; d2 overdue, d1 in the 30-day window;
            // Mona's 36th birthday, 5th anniversary, probation ending in 5 days.
            Assert.Equal(new[] { "leave:3", "retention:313", "doc:-1", "doc:12", "birthday:36", "anniversary:5", "probation:5" },
                due.Select(r => r.Kind + ":" + (r.Kind == "birthday" || r.Kind == "anniversary" ? r.Years : r.DaysLeft)).ToArray());
            // Ref joins the kind, document id, expiry and window, which identifies each reminder.
            Assert.Equal("hr-doc:d1:2026-11-22:30", due[3].Ref);
        }

        // Emiratisation: the share due now and next, and the gap; the exact-count band.
        [Fact]
        public void EmiratisationTargets()
        {
            // Blank text gives the eight default targets.
            var targets = Emiratisation.From("");
            Assert.Equal(8, targets.Count);
            // An empty list also gives the defaults.
            Assert.Equal(8, Emiratisation.From("[]").Count);
            Assert.Equal("a JSON list of targets", Emiratisation.Invalid("{}"));
            // A share above 100% is refused.
            Assert.Null(EmiTarget.FromJson(JsonText.Parse("{\"due\":\"2027-01-01\",\"pct\":120}")));
            // Sixty people, s1 to s60.
            var people = Enumerable.Range(1, 60).Select(i => Person("s" + i, "S" + i)).ToList();
            var files = Enumerable.Range(1, 3).Select(i => new HrEmployee { StaffId = "s" + i, Emirati = true }).ToList();
            // s60 has left, so 59 are counted.
            files.Add(new HrEmployee { StaffId = "s60", Status = "left", LeftOn = "2026-10-31" });
            // Of takes the people, the files, the day, the targets and whether the sector is
            // named.
            var st = Emiratisation.Of(people, files, Nov30, targets, false);
            // 59 on the register, skill unstated so all skilled: 9% of 59 = 5.31 -> 5 now, 10% -> 5.9 -> 5 at year end; 3 Emiratis: gap 2.
            Assert.Equal((59, true, "2026-06-30", 5, "2026-12-31", 5, 2), (st.Staff, st.SkilledAssumed, st.Now.Due, st.RequiredNow, st.Next.Due, st.RequiredNext, st.Gap));
            // NowExact keeps the exact share before rounding down.
            Assert.Equal(5.31m, st.NowExact);
            // 25 staff in a named sector: two Emiratis of any skill by 2025-12-31; one unskilled Emirati -> gap 1.
            var small = people.Take(25).ToList();
            var sf = new List<HrEmployee> { new HrEmployee { StaffId = "s1", Emirati = true }, new HrEmployee { StaffId = "s2", Skilled = true } };
            // A named sector of 25 staff falls in the exact-count band.
            var band = Emiratisation.Of(small, sf, Nov30, targets, true);
            Assert.Equal((2, 1, 1, 1), (band.RequiredNow, band.Emiratis, band.Skilled, band.Gap));
            // Without a named sector, 25 staff have no current target.
            Assert.Null(Emiratisation.Of(small, sf, Nov30, targets, false).Now);
        }
    }
}
