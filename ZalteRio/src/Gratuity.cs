using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // End-of-service gratuity (UAE Federal Decree-Law No. 33 of 2021):
    //   21 days' basic wages per year of service for the first five years,
    //   30 days' basic wages per year after that, a daily wage of one 30th of
    //   the basic monthly wage, a cap of 24 months' basic wages, and nothing
    //   under one year of service.
    public static class Gratuity
    {
        public const int FirstYears = 5;
        public const int DaysFirst = 21;
        public const int DaysAfter = 30;
        public const int CapMonths = 24;
        public const int WageDivisor = 30;

        // Both ends of the service count as days of service; a year is 365 days.
        // Unpaid days come off the service before it is measured.
        public static GratuityResult FromDates(long basicMonthly, DateTime joined, DateTime lastDay, int unpaidDays)
        {
            // A missing join day or a last day before joining counts as no service at all. Both
            // ends are inclusive, so joining and leaving on the same day is 1 day.
            int days = joined == DateTime.MinValue || lastDay < joined
                ? 0
                : (int)(lastDay.Date - joined.Date).TotalDays + 1;
            return FromDays(basicMonthly, days, unpaidDays);
        }

        public static GratuityResult FromDays(long basicMonthly, int serviceDays, int unpaidDays)
        {
            // Unpaid days above the service floor the paid days at 0; a negative unpaid count is
            // treated as none.
            int paid = Math.Max(0, serviceDays - Math.Max(0, unpaidDays));
            // A year is 365 paid days, so 730 paid days give exactly 2 years, and 1,900 give about
            // 5.205.
            GratuityResult r = FromYears(basicMonthly, paid / 365m);
            // Overwrites the day count FromYears rebuilt from rounded years, keeping the exact
            // paid days.
            r.ServiceDays = paid;
            r.UnpaidDays = Math.Max(0, unpaidDays);
            return r;
        }

        public static GratuityResult FromYears(long basicMonthly, decimal years)
        {
            GratuityResult r = new GratuityResult();
            r.Years = years < 0 ? 0 : years;
            // Daily wage is basic over 30: a basic of 9,000 gives 300 a day. A negative basic
            // counts as 0.
            r.DailyWage = Math.Max(0, basicMonthly) / (decimal)WageDivisor;
            r.ServiceDays = (int)Math.Round(r.Years * 365m, 0, MidpointRounding.AwayFromZero);

            r.Assumptions.Add("hr_gr_a_basic");
            r.Assumptions.Add("hr_gr_a_daily");
            r.Assumptions.Add("hr_gr_a_rates");
            r.Assumptions.Add("hr_gr_a_cap");
            r.Assumptions.Add("hr_gr_a_unpaid");
            r.Assumptions.Add("hr_gr_a_year");
            r.Assumptions.Add("hr_gr_a_fulltime");

            // Under one full year nothing is paid, though the cap and daily wage are still filled
            // in for display.
            r.Eligible = r.Years >= 1m;
            r.Cap = Math.Max(0, basicMonthly) * CapMonths;
            if (!r.Eligible)
            {
                r.Assumptions.Add("hr_gr_a_under_one");
                return r;
            }

            // The years split at five: 7 years give 5 at the first rate and 2 at the second.
            decimal first = Math.Min(r.Years, FirstYears);
            decimal after = Math.Max(0, r.Years - FirstYears);
            // Each part is rounded on its own before the sum. With a basic of 9,000 and 7 years:
            // 5*21*300 = 31,500 and 2*30*300 = 18,000, so 49,500.
            r.FirstFive = HrPayroll.Round(first * DaysFirst * r.DailyWage);
            r.AfterFive = HrPayroll.Round(after * DaysAfter * r.DailyWage);
            r.Uncapped = r.FirstFive + r.AfterFive;
            // The cap is 24 months' basic, 216,000 for a basic of 9,000; the amount never exceeds
            // it.
            r.Capped = r.Uncapped > r.Cap;
            r.Amount = r.Capped ? r.Cap : r.Uncapped;
            return r;
        }

        // The rule-taking entrance: the rules table (UAE defaults when none is
        // given), the wage divisor, a part-time percentage, and for a resigned
        // employee on an unlimited contract who joined before the table's
        // legacy day, a cut on the service before that day.
        public static GratuityResult Compute(GratuityInput i)
        {
            // With no rules table given, the AE defaults apply; a table with no divisor set falls
            // back to 30.
            EosTable t = i.Rules ?? EosTable.Default("AE");
            int div = t.WageDivisor > 0 ? t.WageDivisor : WageDivisor;
            decimal years = EosCalc.Years(i.Joined, i.LastDay, i.UnpaidDays);
            // A part-time percentage of 0 or less, or of 100 and above, means full time.
            int pct = i.PartPct <= 0 || i.PartPct >= 100 ? 100 : i.PartPct;
            GratuityResult r = new GratuityResult();
            r.Years = years;
            r.DailyWage = Math.Max(0, i.BasicMonthly) / (decimal)div;
            r.UnpaidDays = Math.Max(0, i.UnpaidDays);
            r.PartPct = pct;
            r.ServiceDays = (int)Math.Round(years * 365m, 0, MidpointRounding.AwayFromZero);
            r.Assumptions.Add("hr_gr_a_basic");
            r.Assumptions.Add("hr_gr_a_daily");
            r.Assumptions.Add("hr_gr_a_rates");
            r.Assumptions.Add("hr_gr_a_cap");
            r.Assumptions.Add("hr_gr_a_unpaid");
            r.Assumptions.Add("hr_gr_a_year");
            r.Assumptions.Add(pct < 100 ? "hr_gr_a_part" : "hr_gr_a_fulltime");

            // Eligibility here follows the table's switch and minimum years rather than the fixed
            // one-year rule.
            r.Eligible = t.Gratuity && years >= t.GratMinYears;
            // Unlike FromYears, this cap is rounded through HrPayroll.Round.
            r.Cap = HrPayroll.Round(Math.Max(0, i.BasicMonthly) * t.GratCapMonths);
            if (!r.Eligible) { r.Assumptions.Add("hr_gr_a_under_one"); return r; }

            // days paid for y years of service: step years at the first rate
            // and the rest at the second
            var days = new Func<decimal, decimal>(y =>
                Math.Min(y, t.GratStepYears) * t.GratDaysFirst
                + Math.Max(0, y - t.GratStepYears) * t.GratDaysAfter);

            decimal frac = pct / 100m;
            // The part-time fraction scales each part before rounding: 60% of 31,500 is 18,900.
            r.FirstFive = HrPayroll.Round(Math.Min(years, t.GratStepYears) * t.GratDaysFirst * r.DailyWage * frac);
            r.AfterFive = HrPayroll.Round(Math.Max(0, years - t.GratStepYears) * t.GratDaysAfter * r.DailyWage * frac);
            r.Uncapped = r.FirstFive + r.AfterFive;

            // service before the legacy day earns only its share (the whole of
            // it from five years of service on); the rest is cut
            DateTime cut = t.LegacyDay;
            // The cut applies only when all of these hold: resigned, unlimited contract, a legacy
            // day set, a known join day, and joining before that day.
            if (i.Resigned && i.Unlimited && cut != DateTime.MinValue
                && i.Joined != DateTime.MinValue && i.Joined < cut)
            {
                // The service before the legacy day ends on the day before it, or on the last day
                // if the employee left earlier.
                DateTime boundary = i.LastDay < cut ? i.LastDay : cut.AddDays(-1);
                // Cannot exceed the whole service, which is already net of unpaid days.
                r.YearsBefore = Math.Min(years, EosCalc.Years(i.Joined, boundary, 0));
                // The share depends on the total years, not on the years before the cut. Under one
                // year it is 0, but that case was already refused above unless the table's minimum
                // is lower.
                r.LegacyShare = years < 1m ? 0m : years < 3m ? t.LegacyShare1
                              : years < 5m ? t.LegacyShare3 : 1m;
                if (r.LegacyShare < 1m && r.YearsBefore > 0)
                {
                    // The cut is the unpaid part of the pre-legacy days. With a share of one
                    // third, two thirds of that value is removed.
                    r.LegacyCut = HrPayroll.Round(days(r.YearsBefore) * r.DailyWage * frac
                                                  * (1m - r.LegacyShare));
                    // The cut is taken off before the cap is checked, and it never drives the
                    // amount below zero.
                    r.Uncapped = Math.Max(0, r.Uncapped - r.LegacyCut);
                    r.Assumptions.Add("hr_gr_a_legacy");
                }
            }

            // The cap is compared against the amount after the cut.
            r.Capped = r.Uncapped > r.Cap;
            r.Amount = r.Capped ? r.Cap : r.Uncapped;
            return r;
        }

        // end-of-service leave pay: the leave balance in days times basic
        // wages on a 30-day month
        public static long LeaveEncashment(long basicMonthly, decimal days)
        {
            // Zero or negative days or basic give nothing. A fractional balance is kept, so 10.5
            // days on a basic of 9,000 gives 3,150.
            if (days <= 0 || basicMonthly <= 0) return 0;
            return HrPayroll.Round(days * basicMonthly / WageDivisor);
        }
    }

    // Erasure of a former employee: the personal data goes, the alias takes
    // the name's place wherever the books are kept.
    public static class HrErase
    {
        public static string Alias(string locale, int number)
        {
            // The number is padded to four digits in invariant culture, so 7 shows as 0007.
            return HrText.T(locale, "hr_former", number.ToString("0000", System.Globalization.CultureInfo.InvariantCulture));
        }

        // the first day the file may be erased: a leaver's retention period
        // must have run out. Never for people still on the team.
        public static DateTime DueDay(HrEmployee f, HrSettings s)
        {
            // Anyone who has not left, or whose leaving day is unknown, gets MinValue, which never
            // counts as due.
            if (f == null || !f.HasLeft || f.LeftDay == DateTime.MinValue) return DateTime.MinValue;
            return f.LeftDay.AddDays(s.RetainDaysEffective);
        }

        // empty when the erasure may go ahead, else the reference of why not
        public static string Refusal(StaffMember m, HrEmployee f, HrSettings s, DateTime today, string confirm)
        {
            if (m == null) return "hr_err_unknown_staff";
            if (f == null || !f.HasLeft || f.LeftDay == DateTime.MinValue) return "hr_err_er_not_left";
            if (f.IsErased) return "hr_err_er_done";
            // Erasure is allowed on the due day itself, not only after it.
            if (DueDay(f, s) > today) return "hr_err_er_retention";
            // the click is confirmed by typing the member's name
            if ((confirm ?? "").Trim() != m.Name.Trim()) return "hr_err_er_confirm";
            return "";
        }

        // the profile of a former employee: nothing of the person survives
        // but the alias
        public static void Profile(StaffMember m, string alias)
        {
            // The alias replaces the name in the profile too, so later lookups by name see only
            // the alias.
            m.Name = alias; m.Phone = "";
            m.PinSalt = ""; m.PinHash = "";
            m.CardHash = ""; m.UserId = ""; m.DriverId = "";
            m.Active = false;
            // The schedule and commission are dropped along with pay, so an erased member carries
            // no working terms.
            m.Schedule.Clear();
            m.Salary = 0;
            m.Commission = null;
        }

        public static void File(HrEmployee f, string now, int number)
        {
            f.Nationality = ""; f.Dob = ""; f.Phone = ""; f.Email = ""; f.EmergencyName = "";
            f.EmergencyPhone = ""; f.LeftReason = ""; f.Notes = ""; f.DeviceCode = "";
            f.ProbationEnd = "";
            f.Emirati = false; f.Nafis = false;
            // no bank details and no pay figures survive the erasure
            f.PayMethod = "bank";
            f.BankName = ""; f.Iban = ""; f.AccountNo = ""; f.WpsPersonId = ""; f.WpsRouting = "";
            f.Basic = 0; f.Housing = 0; f.Transport = 0; f.Other = 0; f.HourlyRate = 0;
            f.Repay.Clear();
            // The file's own log is cleared. The kept audit trail is reported separately by
            // Describe.
            f.Log.Clear();
            // Status is forced to left, whatever it was before.
            f.Status = "left";
            f.Erased = now; f.ErasedNo = number;
            f.Upd = now;
        }

        // a leave request of the person: the name goes, the dates stay
        public static bool Leave(LeaveRequest r, string staff, string alias)
        {
            // Only records of this staff id are touched. A mismatch returns false so callers can
            // count how many changed.
            if (r == null || r.Staff != staff) return false;
            r.Name = alias; r.Reason = ""; r.Note = "";
            return true;
        }

        // the payroll of a finished month: the pay line's copy of the person
        // is cleared, the figures stay
        public static bool Run(HrRun run, string staff, string alias)
        {
            // A run without a line for this person is left untouched and returns false.
            PayLine l = run == null ? null : run.Line(staff);
            if (l == null) return false;
            // the bank details copied for the paid run go too
            l.Name = alias; l.Title = "";
            l.Iban = ""; l.Account = ""; l.Bank = "";
            l.WpsId = ""; l.WpsRouting = "";
            return true;
        }

        // the staff ledger: the name and note go, the moves and balances stay
        public static bool Ledger(StaffEntry e, string staff, string alias)
        {
            if (e == null || e.Staff != staff) return false;
            e.Name = alias; e.Note = "";
            return true;
        }

        // the punch log
        public static bool Punch(Punch p, string staff, string alias)
        {
            if (p == null || p.Staff != staff) return false;
            p.Name = alias; p.Reason = "";
            return true;
        }

        public static void Describe(HrEraseReport r)
        {
            r.Erased.Add("hr_er_profile");
            r.Erased.Add("hr_er_personal");
            r.Erased.Add("hr_er_bank");
            r.Erased.Add("hr_er_notes");
            if (r.Documents > 0) r.Erased.Add("hr_er_documents");
            if (r.Photos > 0) r.Erased.Add("hr_er_photos");
            if (r.Devices > 0) r.Erased.Add("hr_er_devices");
            if (r.Links > 0) r.Erased.Add("hr_er_links");
            if (r.Requests > 0) r.Erased.Add("hr_er_requests");
            if (r.Letters > 0) r.Erased.Add("hr_er_letters");
            // Checklists, reviews and warnings share one entry.
            if (r.Checklists > 0 || r.Reviews > 0 || r.Warnings > 0) r.Erased.Add("hr_er_records");
            if (r.Assets > 0) r.Kept.Add("hr_er_k_assets");
            // The job and dates are listed as kept in every report, regardless of the counts.
            r.Kept.Add("hr_er_k_job");
            r.Kept.Add("hr_er_k_dates");
            if (r.Runs > 0) r.Kept.Add("hr_er_k_payroll");
            if (r.Ledger > 0) r.Kept.Add("hr_er_k_ledger");
            if (r.Leave > 0) r.Kept.Add("hr_er_k_leave");
            if (r.Punches > 0 || r.Raw > 0) r.Kept.Add("hr_er_k_punches");
            r.Kept.Add("hr_er_k_audit");
        }
    }

    public sealed class HrEraseReport
    {
        public string Alias = "";
        public readonly List<string> Erased = new List<string>();
        public readonly List<string> Kept = new List<string>();
        public int Number;
        public int Documents;
        public int Scans;
        public int Runs;
        public int Ledger;
        public int Leave;
        public int Punches;
        public int Raw;
        public int Photos;
        public int Audit;
        public int Devices;
        public int Links;
        public int Requests;
        public int Letters;
        public int Checklists;
        public int Assets;
        public int Reviews;
        public int Warnings;
        public int Applicants;
        public JsonObj ToJson()
        {
            // Scans, Requests, Links and Applicants are counted, but not all of them appear in
            // this JSON.
            return JsonText.Obj().Set("alias", Alias).Set("number", Number)
                .Set("erased", new List<object>(Erased.ToArray()))
                .Set("kept", new List<object>(Kept.ToArray()))
                .Set("documents", Documents).Set("scans", Scans).Set("runs", Runs)
                .Set("ledger", Ledger).Set("leave", Leave).Set("punches", Punches)
                .Set("raw", Raw).Set("photos", Photos).Set("audit", Audit).Set("devices", Devices)
                .Set("letters", Letters).Set("checklists", Checklists).Set("assets", Assets)
                .Set("reviews", Reviews).Set("warnings", Warnings).Set("applicants", Applicants);
        }
    }
}
