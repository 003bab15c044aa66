using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    // HR (issue 17): one short test per job HR-01..HR-30, an Egyptian and a UAE employee.
    public class HrTests
    {
        static readonly DateTime Nov1 = new DateTime(2026, 11, 1), Nov30 = new DateTime(2026, 11, 30);
        static StaffMember Person(string id, string name) { return new StaffMember { Id = id, Name = name, Start = "2020-01-01" }; }

        // HR-01. Settings: key/values and country pack -> typed settings, back to keys; errors.
        [Fact]
        public void Hr01_SettingsPackAccessRules()
        {
            var ae = HrSettings.From(new Dictionary<string, string> { { "hr_ot1", "9" }, { "hr_day_basis", "26" },
                { "hr_access", "{\"u1\":\"hr_payroll\",\"u2\":\"bogus\"}" } }, " ae ");
            Assert.Equal("AE", ae.Country);
            Assert.Equal(new[] { 0, 6 }, ae.Weekend.OrderBy(x => x).ToArray());       // the pack's Sat+Sun
            Assert.Equal(5m, ae.Ot1);                                                  // 9 clamped
            Assert.Equal(26, ae.DayBasis);
            Assert.Equal(30m, ae.Type("annual").Days);
            var back = HrSettings.From(ae.ToMap(), "AE");
            Assert.Equal(("26", "0,6", "5"), (back.ToMap()["hr_day_basis"], back.ToMap()["hr_weekend"], back.ToMap()["hr_ot1"]));
            Assert.Equal("a rate from 1 to 5", HrSettings.Invalid("hr_ot1", "9"));
            Assert.Equal("0 or 20 to 31", HrSettings.Invalid("hr_day_basis", "15"));
            Assert.Null(HrSettings.Invalid("hr_ot1", " 1.5 "));
            Assert.Equal(new List<int> { 5 }, HrPack.Of("eg").Weekend);
            Assert.Same(HrPack.Of("EG"), HrPack.Of("ZZ"));                               // unknown -> default pack
            // Access: payroll implies view, not manage; an unknown right drops the user; owner passes.
            Assert.True(ae.Access.Can("u1", false, HrKeys.RView));
            Assert.False(ae.Access.Can("u1", false, HrKeys.RManage));
            Assert.False(ae.Access.Can("u2", false, HrKeys.RView));
            Assert.True(ae.Access.Can("nobody", true, HrKeys.RManage));
            // Work rules: EG defaults, a site's late bands, a grace of 10.
            var eg = WorkRules.From("{\"grace\":10,\"ot_rate\":0.8,\"late\":[{\"from\":0,\"to\":60,\"action\":\"warn\"},{\"from\":60,\"to\":0,\"action\":\"deduct\",\"deduct\":120}]}", "EG");
            Assert.Equal((10, 1m, 2m), (eg.Grace, eg.OtRate, eg.RestDayRate));
            Assert.Null(eg.BandOf(10));
            Assert.Equal("warn", eg.BandOf(11).Action);
            Assert.Equal(120, eg.BandOf(75).DeductMin);
            Assert.Equal("a JSON object", WorkRules.Invalid("[1]"));
        }

        // HR-02. Employee file lines -> checked records; documents, checklists, assets.
        [Fact]
        public void Hr02_EmployeeFileDocumentsChecklistsAssets()
        {
            var files = HrEmployee.ParseLines(new[] {
                "# header",
                "{\"staff\":\"eg1\",\"title\":\"Cashier\",\"joined\":\"2021-03-01\",\"basic\":800000,\"pay_method\":\"cash\"}",
                "{\"staff\":\"eg1\",\"title\":\"dup\"}", "not json {", "{\"title\":\"no id\"}",
                "{\"staff\":\"ae1\",\"type\":\"odd\",\"pay_method\":\"mixed\",\"iban\":\"AE07 0331 2345 6789 0123 456\",\"email\":\"x@\"}" });
            Assert.Equal(new[] { "eg1", "ae1" }, files.Select(f => f.StaffId).ToArray());
            Assert.Equal(("Cashier", 800000L, "full"), (files[0].JobTitle, files[0].Basic, files[1].EmpType));
            Assert.Equal("", files[0].Check());
            Assert.Equal("hr_err_email", files[1].Check());
            files[1].Email = ""; Assert.Equal("hr_err_cash_part", files[1].Check());
            files[1].CashPart = 100; Assert.Equal("", files[1].Check());                   // the IBAN above is valid
            files[1].Iban = "AE070331234567890123457"; Assert.Equal("hr_err_iban", files[1].Check());
            var docs = HrDocument.ParseLines(new[] {
                "{\"id\":\"d1\",\"owner\":\"eg1\",\"type\":\"passport\",\"expires\":\"2027-01-01\"}",
                "{\"id\":\"d2\",\"owner\":\"shop\",\"type\":\"weird\",\"issued\":\"2026-05-01\",\"expires\":\"2026-04-01\"}",
                "{\"id\":\"d1\",\"owner\":\"eg1\",\"type\":\"passport\",\"expires\":\"2028-01-01\"}" });
            Assert.Equal(2, docs.Count);
            Assert.Equal("2028-01-01", docs[0].Expires);                                   // later line wins
            Assert.Equal("hr_err_doc_name", docs[1].Check());
            docs[1].Name = "Trade licence"; Assert.Equal("hr_err_doc_dates", docs[1].Check());
            var lines = ChecklistTemplates.Of("", Checklist.Onboard, "AE", "en");
            Assert.Equal(10, lines.Count);                                                 // 7 + 3 for AE
            Assert.Equal(new[] { "Uniform", "Keys" }, ChecklistTemplates.Of("{\"offboard\":[\" Uniform \",\"\",\"Keys\"]}", Checklist.Offboard, "EG", "en").ToArray());
            Assert.Equal("onboard or offboard", ChecklistTemplates.Invalid("{\"onbord\":[]}"));
            var c = ChecklistTemplates.Make(Checklist.Offboard, Person("eg1", "Mona"), lines, "2026-11-01", "boss", "2026-11-30");
            c.Items.ForEach(i => i.DoneAt = "2026-11-29");
            Assert.Equal((10, true, "2026-11-30"), (c.DoneCount, c.AllDone, c.LastDay));
            var assets = new List<HrAsset> { new HrAsset { Name = "Phone", Staff = "eg1", Value = 500000, Status = HrAsset.Issued },
                new HrAsset { Name = "Key", Staff = "eg1", Value = 2000, Status = HrAsset.Lost },
                new HrAsset { Name = "Shirt", Staff = "eg1", Value = 9000, Status = HrAsset.Returned } };
            Assert.Equal(502000, HrAsset.ValueOf(HrAsset.OutstandingOf(assets, "eg1")));
            Assert.Equal("hr_err_asset_name", new HrAsset { Name = " " }.Check());
        }

        // HR-03. Staff records, PIN and card.
        [Fact]
        public void Hr03_StaffPinCard()
        {
            var staff = StaffMember.ParseLines(new[] {
                "{\"id\":\"s1\",\"name\":\"Mona\",\"salary\":-5,\"comm\":\"2.5\",\"sched\":[{\"d\":1,\"from\":\"09:00\",\"to\":\"17:00\"},{\"d\":1,\"from\":\"10:00\",\"to\":\"11:00\"}]}",
                "{\"id\":\"s1\",\"name\":\"Again\"}", "{\"id\":\"s2\"}", "{\"id\":\"s3\",\"name\":\"Omar\",\"comm\":\"120\"}" });
            Assert.Equal(new[] { "Mona", "Omar" }, staff.Select(s => s.Name).ToArray());
            Assert.Equal((0L, 2.5m, 1, (decimal?)null), (staff[0].Salary, staff[0].Commission.Value, staff[0].Schedule.Count, staff[1].Commission));
            Assert.False(staff[0].SetPin("12a4"));
            Assert.False(staff[0].CheckPin("1234"));                                       // no PIN yet
            Assert.True(staff[0].SetPin("4321"));
            Assert.True(staff[0].CheckPin("4321"));
            Assert.False(staff[0].CheckPin("4322"));
            Assert.Equal("", StaffMember.CardHashOf("shop", "123"));                       // too short
            string h = StaffMember.CardHashOf("shop", "00123456");
            Assert.NotEqual(h, StaffMember.CardHashOf("other", "00123456"));
            staff[1].CardHash = h;
            Assert.Same(staff[1], StaffMember.OfCard(staff, h));
            staff[1].Active = false;
            Assert.Null(StaffMember.OfCard(staff, h));
            var again = StaffMember.ParseLines(StaffMember.Lines(staff).Split('\n'));
            Assert.True(again[0].CheckPin("4321"));
            Assert.Equal("feat_staff", StaffKeys.Switch);
        }

        // HR-04. Leave (EG pack; the UAE count path is in DataFilesTests): check, balance, carry, unpaid.
        [Fact]
        public void Hr04_LeaveCheckBalanceCarryUnpaid()
        {
            var s = HrSettings.From(null, "EG");
            var m = Person("eg1", "Mona"); m.Start = "2025-07-01";
            var all = new List<LeaveRequest> {
                new LeaveRequest { Id = "a", Staff = "eg1", Type = "annual", From = "2025-10-05", To = "2025-10-09", Status = "approved" },
                new LeaveRequest { Id = "b", Staff = "eg1", Type = "annual", From = "2026-11-02", To = "2026-11-08", Status = "approved" },
                new LeaveRequest { Id = "c", Staff = "eg1", Type = "unpaid", From = "2026-11-15", To = "2026-11-15", Half = true, Status = "approved" } };
            // Mon 2 .. Sun 8 Nov 2026: Friday 6 is the EG weekend -> 6 days.
            Assert.Equal(6m, HrLeave.CountDays(new DateTime(2026, 11, 2), new DateTime(2026, 11, 8), false, m, s));
            Assert.Equal("hr_err_leave_overlap", HrLeave.Check(new LeaveRequest { Id = "d", Staff = "eg1", Type = "annual", From = "2026-11-08", To = "2026-11-09" }, all, s, m));
            Assert.Equal("hr_err_leave_type", HrLeave.Check(new LeaveRequest { Staff = "eg1", Type = "vacation", From = "2026-11-20", To = "2026-11-20" }, all, s, m));
            Assert.Equal("hr_err_leave_none", HrLeave.Check(new LeaveRequest { Staff = "eg1", Type = "annual", From = "2026-11-20", To = "2026-11-20" }, all, s, m)); // a Friday
            Assert.Equal("hr_err_leave_half", HrLeave.Check(new LeaveRequest { Staff = "eg1", Type = "annual", From = "2026-11-22", To = "2026-11-23", Half = true }, all, s, m));
            Assert.Equal("", HrLeave.Check(new LeaveRequest { Staff = "eg1", Type = "annual", From = "2026-11-22", To = "2026-11-23" }, all, s, m));
            // 2025: joined 1 Jul -> 21*184/365 = 10.59 accrued, 5 taken (Fri 10 Oct not in 5-9) -> 5.59 carried, no cap though.
            var annual = new LeaveType { Code = "annual", Days = 21, Accrues = true, Carry = 5 };
            Assert.Equal(5m, HrLeave.Carry(annual, m, null, all, 2026, s, 0));
            var b = HrLeave.Balance(annual, m, null, all, 2026, new DateTime(2026, 6, 30), s);
            Assert.Equal((21m, 10.41m, 5m, 6m), (b.Entitled, b.Accrued, b.Carried, b.Taken)); // 21*181/365
            Assert.Equal(0.5m, HrLeave.UnpaidDays(all, m, s, Nov1, Nov30));                 // half an unpaid day
        }

        // HR-05. Raw clock punches -> applied, held, unmapped, duplicate; the card map.
        [Fact]
        public void Hr05_PunchRules()
        {
            var mona = Person("eg1", "Mona Adel"); var omar = Person("eg2", "Omar Said");
            var files = new List<HrEmployee> { new HrEmployee { StaffId = "eg1", DeviceCode = "0042" } };
            Assert.Same(mona, AttMapping.Resolve("42", new[] { mona, omar }, files));
            Assert.Equal(new[] { omar }, AttMapping.Suggest("OMAR s.", new[] { mona, omar }, files));
            Func<string, string, int, RawPunch> raw = (code, at, st) => RawPunch.FromJson(JsonText.Parse(
                "{\"sn\":\"SN1\",\"code\":\"" + code + "\",\"at\":\"" + at + "\",\"status\":" + st + "}"));
            var input = new PunchRules.Input { Device = new AttDevice { Id = "d1", Meaning = "status" },
                People = new[] { mona, omar }, Files = files, Zone = TimeZoneInfo.Utc };
            var got = PunchRules.Apply(input, new[] {
                raw("42", "2026-11-02T17:05:00+00:00", 1), raw("42", "2026-11-02T09:10:00+00:00", 0),
                raw("42", "2026-11-02T09:10:30+00:00", 0), raw("77", "2026-11-02T09:00:00+00:00", 0) });
            Assert.Equal(new[] { "unmapped", "applied", "dup", "applied" }, got.Select(d => d.Outcome).ToArray());
            Assert.Equal(new[] { "in", "out" }, got.Where(d => d.Punch != null).Select(d => d.Punch.Kind).ToArray());
            input.Device.Trusted = false;
            input.Existing = got.Where(d => d.Punch != null).Select(d => d.Punch).ToList();
            var held = PunchRules.Apply(input, new[] { raw("42", "2026-11-03T09:00:00+00:00", 1) });
            Assert.Equal(("hold", "in", "att_why_status_ignored"), (held[0].Outcome, held[0].Punch.Kind, held[0].Why));
            Assert.Null(RawPunch.FromJson(JsonText.Parse("{\"code\":\"42\",\"at\":\"yesterday\"}")));
            var ps = Punch.ParseLines(new[] { input.Existing[0].Line(), "{\"staff\":\"eg1\",\"kind\":\"jump\",\"at\":\"2026-11-02T09:00:00Z\"}" });
            Assert.Equal(("eg1", "in"), (ps.Single().Staff, ps.Single().Kind));
        }
    }
}
