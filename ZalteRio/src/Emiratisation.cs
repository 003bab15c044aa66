using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>One Emiratisation target: a due day, the staff sizes it covers, and either
    /// a share of the skilled staff or an exact number of Emiratis.</summary>
    public sealed class EmiTarget
    {
        public string Due = "";                   // "yyyy-MM-dd"
        public int MinStaff;
        public int MaxStaff;                      // 0 = no upper limit
        public int Count;                         // an exact number, used instead of the share
        public decimal Pct;
        public bool SectorOnly;                   // applies only to establishments in the named sectors

        public DateTime DueDay { get { return HrKeys.ParseDay(Due); } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("due", Due).Set("min", MinStaff).Set("max", MaxStaff)
                .Set("pct", Pct.ToString("0.##", CultureInfo.InvariantCulture))
                .Set("count", Count).Set("sector", SectorOnly);
        }
        public static EmiTarget FromJson(object o)
        {
            if (o == null) return null;
            EmiTarget t = new EmiTarget
            {
                Due = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "due"))),
                MinStaff = Math.Max(0, JsonText.Int(o, "min", 0)),
                MaxStaff = Math.Max(0, JsonText.Int(o, "max", 0)),
                Pct = JsonText.Dec(o, "pct"),
                Count = Math.Max(0, JsonText.Int(o, "count", 0)),
                SectorOnly = JsonText.Bool(o, "sector")
            };
            // The share is read as a percentage from 0 to 100. An unreadable due day drops the
            // whole target rather than keeping it with no date.
            return (t.Due.Length == 0 || t.Pct < 0 || t.Pct > 100) ? null : t;
        }

        /// <summary>Whether the target covers an establishment of this size and sector.</summary>
        public bool Fits(int staff, bool inSector)
        {
            // MinStaff and MaxStaff are both inclusive. A band of 20 to 49 covers 20 and covers
            // 49.
            if (staff < MinStaff) return false;
            if (MaxStaff != 0 && staff > MaxStaff) return false;
            return !SectorOnly || inSector;
        }
    }

    /// <summary>One month's position on the Emiratisation track — computed from the people
    /// and the table, never typed. Nothing is stored; the tables are evidence.</summary>
    public sealed class EmiStatus
    {
        public int Staff;                 // in scope: active, not yet left
        public int Skilled;               // skilled or highly skilled
        public int Emiratis;              // all of them, including the unskilled
        public int EmiratisSkilled;
        public int Nafis;
        public bool SkilledAssumed;       // nobody has declared a skill band yet
        public EmiTarget Now;             // the instalment due on or before the day
        public EmiTarget Next;            // the next one after that, for warning
        public int RequiredNow;
        public int RequiredNext;
        public int Gap;                   // shortfall against Now
        public decimal NowExact;          // the unrounded value, for the workings
        public decimal NextExact;
    }

    /// <summary>The Emiratisation targets: a share of the skilled staff for establishments
    /// of 50 or more, rising from 2% at 31 Dec 2022 to 10% at 31 Dec 2026, and exact counts
    /// for establishments of 20-49 in the named sectors.</summary>
    public static class Emiratisation
    {
        /// <summary>The ladder as published: the percentage steps for 50 staff and more,
        /// then the exact bands for 20-49.</summary>
        public static List<EmiTarget> Defaults()
        {
            var l = new List<EmiTarget>();
            string[] d = { "2022-12-31", "2023-12-31", "2024-12-31", "2025-12-31", "2026-06-30", "2026-12-31" };
            decimal[] p = { 2m, 4m, 6m, 8m, 9m, 10m };
            // These six steps are all open at the top (MaxStaff stays 0) and cover every sector,
            // so any establishment of 50 or more meets all of them. Of then keeps only the latest
            // step that has fallen due.
            for (int i = 0; i < d.Length; i++) l.Add(new EmiTarget { Due = d[i], MinStaff = 50, Pct = p[i] });
            // Companies with 20-49 staff in the named sectors must reach one Emirati by
            // 31 Dec 2024 and two by 31 Dec 2025. These are exact bands, not percentage targets.
            l.Add(new EmiTarget { Due = "2024-12-31", MinStaff = 20, MaxStaff = 49, Count = 1, SectorOnly = true });
            l.Add(new EmiTarget { Due = "2025-12-31", MinStaff = 20, MaxStaff = 49, Count = 2, SectorOnly = true });
            return l;
        }

        public static string Json(System.Collections.Generic.IEnumerable<EmiTarget> l)
        {
            var a = new System.Collections.Generic.List<object>();
            foreach (EmiTarget t in l) a.Add(t.ToJson());
            return JsonText.Write(a);
        }
        public static System.Collections.Generic.List<EmiTarget> Parse(string json)
        {
            // Null means "could not read". From turns that into the defaults, and Invalid turns it
            // into an error message for a non-blank text.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                object o = JsonText.Parse(json.Trim());
                var a = o as System.Collections.Generic.List<object>;
                if (a == null) return null;
                var l = new System.Collections.Generic.List<EmiTarget>();
                // A bad entry is skipped on its own. It does not throw away the rest of the list.
                foreach (object x in a) { EmiTarget t = EmiTarget.FromJson(x); if (t != null) l.Add(t); }
                return l;
            }
            catch (FormatException) { return null; }                 // caller keeps what it had
        }
        public static System.Collections.Generic.List<EmiTarget> From(string json)
        {
            System.Collections.Generic.List<EmiTarget> l = Parse(json);
            // An empty list is treated the same as an unreadable one. A stored "[]" therefore
            // brings back the published ladder; it does not mean "no targets".
            return (l == null || l.Count <= 0) ? Defaults() : l;
        }
        public static string Invalid(string json)
        {
            return (!string.IsNullOrWhiteSpace(json) && Parse(json) == null) ? "a JSON list of targets" : null;
        }

        /// <summary>floor(skilled × pct / 100) — the figure is rounded down — unless the band
        /// fixes an exact number, which needs no rounding. The unrounded value is returned
        /// beside it for the workings rows.</summary>
        private static int Needed(EmiTarget t, int skilled, out decimal exact)
        {
            // A nonzero Count always wins over Pct. For example, 137 skilled staff at 6% gives
            // exact 8.22, which is floored to 8 required.
            exact = t.Count > 0 ? t.Count : skilled * t.Pct / 100m;
            return t.Count > 0 ? t.Count : (int)Math.Floor(exact);
        }

        /// <summary>The register position on one day. People are the staff register (active,
        /// or left after the day), files are the HR extension. Unstated skill counts as
        /// Skilled — most staff records do not carry a band, and guessing the other
        /// way understates the requirement. SkilledAssumed says so out loud.</summary>
        public static EmiStatus Of(System.Collections.Generic.IEnumerable<StaffMember> people,
            System.Collections.Generic.IEnumerable<HrEmployee> files, DateTime day, System.Collections.Generic.IList<EmiTarget> targets, bool inSector)
        {
            var s = new EmiStatus();
            // Files are looked up by staff id. A person with no HR file gets a blank one, so that
            // person counts as staff but not as an Emirati or as Nafis.
            var all = new System.Collections.Generic.List<HrEmployee>(files ?? new HrEmployee[0]);
            var staff = new System.Collections.Generic.List<HrEmployee>();
            foreach (StaffMember m in people ?? new StaffMember[0])
            {
                if (!m.Active) continue;                               // inactive accounts are not the register
                HrEmployee e = HrEmployee.Find(all, m.Id) ?? new HrEmployee { StaffId = m.Id };
                // Someone who left on the day itself still counts. Only a leaving day strictly
                // before the day removes them. A left flag with no readable date keeps the person
                // in.
                if (e.HasLeft && e.LeftDay != DateTime.MinValue && e.LeftDay < day) continue; // gone before the day in question
                staff.Add(e);
            }
            s.Staff = staff.Count;
            bool anySkilled = false; foreach (HrEmployee e in staff) if (e.Skilled) { anySkilled = true; break; }
            s.SkilledAssumed = !anySkilled;
            foreach (HrEmployee e in staff)
            {
                // This is all or nothing. Once one person declares a skill band, everyone without
                // a band counts as unskilled.
                bool skilled = !anySkilled || e.Skilled;
                if (skilled) s.Skilled++;
                if (e.Emirati) { s.Emiratis++; if (skilled) s.EmiratisSkilled++; }
                if (e.Nafis) s.Nafis++;
            }
            foreach (EmiTarget t in targets ?? new EmiTarget[0])
            {
                if (!t.Fits(s.Staff, inSector)) continue;
                DateTime tDay = t.DueDay;
                if (tDay == DateTime.MinValue) continue;
                // Now is the latest fitting target due on or before the day. Next is the earliest
                // fitting target due after it. When two fitting targets share a due day, the first
                // one in the list is kept.
                if (tDay <= day) { if (s.Now == null || tDay > s.Now.DueDay) s.Now = t; }
                else if (s.Next == null || tDay < s.Next.DueDay) s.Next = t;
            }
            if (s.Now != null) s.RequiredNow = Needed(s.Now, s.Skilled, out s.NowExact);
            if (s.Next != null) s.RequiredNext = Needed(s.Next, s.Skilled, out s.NextExact);
            // An exact-count band is met by any Emirati. A percentage target is met only by
            // skilled Emiratis.
            int achieved = s.Now != null && s.Now.Count > 0 ? s.Emiratis : s.EmiratisSkilled;
            // Gap is never negative. A surplus shows as 0.
            s.Gap = Math.Max(0, s.RequiredNow - achieved);
            return s;
        }
    }

    /// <summary>One rule table of the end of service — the ledger's own shape: a date, a
    /// stated reason, every number the calculation reads. An old agreement honours the
    /// tables in force when it was made, so the right list carries several.</summary>
    public sealed class EosTable
    {
        public string Effective = "";             // "yyyy-MM-dd"
        public string Source = "";                // the instrument
        public string Note = "";                  // shown beside the figure on the pay sheet

        // ---- notice, both countries ------------------------------------------------
        public int NoticeDays;
        public int NoticeMaxDays;

        // ---- EG compensation ---------------------------------------------------------
        public decimal CompOpenMonths;            // open-ended contract: months' wage per year
        public decimal CompFixedMonths;           // fixed-term: months' wage per year

        // ---- AE gratuity -------------------------------------------------------------
        public bool Gratuity;
        public decimal GratMinYears = 1m;         // below this, nothing
        public decimal GratStepYears = 5m;        // the 21-day share runs to here
        public decimal GratDaysFirst = 21m;
        public decimal GratDaysAfter = 30m;
        public decimal GratCapMonths = 24m;       // cap counted in months of basic pay
        public int WageDivisor = 30;              // the daily wage is the monthly ÷ this

        // ---- legacy protection -----------------------------------------------------
        public string LegacyBefore = "";          // contracts that ran from before this day
        /// <summary>
        /// The shares are written as decimal fractions so that multiplying by them stays in decimal
        /// arithmetic. They serialise at full precision, unlike the 4-place D() used for the other
        /// fields.
        /// </summary>
        public decimal LegacyShare1 = 0.3333333333333333333333333333m;    // one third
        public decimal LegacyShare3 = 0.6666666666666666666666666667m;    // two thirds

        public DateTime EffectiveDay { get { return HrKeys.ParseDay(Effective); } }
        public DateTime LegacyDay { get { return HrKeys.ParseDay(LegacyBefore); } }

        static string D(decimal v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        public JsonObj ToJson()
        {
            return JsonText.Obj()
                .Set("effective", Effective).Set("source", Source).Set("note", Note)
                .Set("notice_days", NoticeDays).Set("notice_max", NoticeMaxDays)
                .Set("comp_open", D(CompOpenMonths)).Set("comp_fixed", D(CompFixedMonths))
                .Set("gratuity", Gratuity).Set("grat_min", D(GratMinYears)).Set("grat_step", D(GratStepYears))
                .Set("grat_first", D(GratDaysFirst)).Set("grat_after", D(GratDaysAfter)).Set("grat_cap", D(GratCapMonths))
                .Set("divisor", WageDivisor).Set("legacy_before", LegacyBefore)
                .Set("legacy_1", LegacyShare1.ToString(CultureInfo.InvariantCulture)).Set("legacy_3", LegacyShare3.ToString(CultureInfo.InvariantCulture));
        }
        public static EosTable FromJson(object o)
        {
            if (o == null) return null;
            EosTable t = new EosTable
            {
                Effective = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "effective"))),
                Source = HrKeys.Cut(JsonText.Str(o, "source"), 400), Note = HrKeys.Cut(JsonText.Str(o, "note"), 400),
                NoticeDays = JsonText.Int(o, "notice_days", 0), NoticeMaxDays = JsonText.Int(o, "notice_max", 0),
                CompOpenMonths = JsonText.Dec(o, "comp_open"), CompFixedMonths = JsonText.Dec(o, "comp_fixed"),
                Gratuity = JsonText.Bool(o, "gratuity"), WageDivisor = JsonText.Int(o, "divisor", 30),
                LegacyBefore = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "legacy_before")))
            };
            // The gratuity fields are read only when present, so an older stored table that lacks
            // them keeps the built-in defaults (21/30 days, 5-year step, 24-month cap). A missing
            // field is not read as zero.
            if (JsonText.Has(o, "grat_min")) t.GratMinYears = JsonText.Dec(o, "grat_min");
            if (JsonText.Has(o, "grat_step")) t.GratStepYears = JsonText.Dec(o, "grat_step");
            if (JsonText.Has(o, "grat_first")) t.GratDaysFirst = JsonText.Dec(o, "grat_first");
            if (JsonText.Has(o, "grat_after")) t.GratDaysAfter = JsonText.Dec(o, "grat_after");
            if (JsonText.Has(o, "grat_cap")) t.GratCapMonths = JsonText.Dec(o, "grat_cap");
            if (JsonText.Has(o, "legacy_1")) t.LegacyShare1 = JsonText.Dec(o, "legacy_1");
            if (JsonText.Has(o, "legacy_3")) t.LegacyShare3 = JsonText.Dec(o, "legacy_3");
            // FromJson does no range checking. Check is the gate for nonsense numbers.
            return t.Effective.Length == 0 ? null : t;
        }

        /// <summary>What is wrong with these numbers, as a key. A rule the calculation would
        /// silently obey with garbage in it is worse than no rule at all.</summary>
        public string Check()
        {
            if (EffectiveDay == DateTime.MinValue) return "hr_err_rt_date";
            if (NoticeDays < 0 || NoticeDays > 365 || NoticeMaxDays < 0 || NoticeMaxDays > 365) return "hr_err_rt_eos";
            if (CompOpenMonths < 0 || CompOpenMonths > 24 || CompFixedMonths < 0 || CompFixedMonths > 24) return "hr_err_rt_eos";
            if (GratMinYears < 0 || GratMinYears > 10 || GratStepYears < 0 || GratStepYears > 50
                || GratDaysFirst < 0 || GratDaysFirst > 60 || GratDaysAfter < 0 || GratDaysAfter > 60
                || GratCapMonths < 0 || GratCapMonths > 120) return "hr_err_rt_eos";
            // The divisor stays within 20 to 31 so the daily wage keeps a meaningful size. For
            // example, 9000 monthly divided by 30 gives 300 a day.
            if (WageDivisor < 20 || WageDivisor > 31) return "hr_err_rt_eos";
            if (LegacyShare1 < 0 || LegacyShare1 > 1 || LegacyShare3 < 0 || LegacyShare3 > 1) return "hr_err_rt_pct";
            // An empty string means the table passed every check.
            return "";
        }

        /// <summary>The two rules in force today, each with the sentence that says where it
        /// came from. The UAE table carries its legacy day: a contract ended before
        /// 2 Feb 2022 settles under the older law.</summary>
        public static EosTable Default(string country)
        {
            // A null country falls back to EG, so any value other than "AE" gets the Egyptian
            // table.
            if ((country ?? "EG").ToUpperInvariant() == "AE")
            {
                return new EosTable
                {
                    Effective = "2022-02-02", NoticeDays = 30, NoticeMaxDays = 90, Gratuity = true,
                    LegacyBefore = "2022-02-02",
                    Source = "Federal Decree-Law 33/2021 Arts 43 and 51; Cabinet Resolution 1/2022 Art 30 (part-time); Federal Law 8/1980 Art 137 (the old resignation shares) — Al Ramsy, Zoho, Gulf News summaries, read 2026-10-10",
                    Note = "hr_eos_note_ae"
                };
            }
            return new EosTable
            {
                Effective = "2025-09-01", NoticeDays = 90, CompOpenMonths = 2m, CompFixedMonths = 1m, Gratuity = false,
                Source = "Labour Law 14/2025 (in force 1 Sep 2025) — Andersen, Legal500, Legalmondo, Shand summaries, read 2026-10-10",
                Note = "hr_eos_note_eg"
            };
        }

        /// <summary>The table that applies on a day — the latest one that had taken effect by
        /// then. The oldest as a fallback, so a question about an earlier day still gets the only
        /// answer the register has rather than none.</summary>
        public static EosTable On(System.Collections.Generic.IList<EosTable> l, DateTime day)
        {
            EosTable best = null, oldest = null;
            if (l != null) foreach (EosTable t in l)
            {
                DateTime d = t.EffectiveDay;
                if (d == DateTime.MinValue) continue;
                // Tables whose effective date cannot be read are ignored for both best and oldest.
                // If no table has a readable date, the result is null.
                if (oldest == null || d < oldest.EffectiveDay) oldest = t;
                if (d <= day && (best == null || d > best.EffectiveDay)) best = t;
            }
            return best ?? oldest;
        }
        public static string Json(System.Collections.Generic.IEnumerable<EosTable> l)
        {
            var a = new System.Collections.Generic.List<object>();
            foreach (EosTable t in l) a.Add(t.ToJson());
            return JsonText.Write(a);
        }
        public static System.Collections.Generic.List<EosTable> Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                object o = JsonText.Parse(json.Trim());
                var a = o as System.Collections.Generic.List<object>;
                if (a == null) return null;
                var l = new System.Collections.Generic.List<EosTable>();
                foreach (object x in a) { EosTable t = FromJson(x); if (t != null) l.Add(t); }
                return l;
            }
            catch (FormatException) { return null; }
        }
        public static System.Collections.Generic.List<EosTable> From(string json, string country)
        {
            System.Collections.Generic.List<EosTable> l = Parse(json);
            // When nothing usable is stored, the result is always a one-item list holding the
            // country default, never null.
            return (l == null || l.Count <= 0) ? new System.Collections.Generic.List<EosTable> { Default(country) } : l;
        }
        public static string Invalid(string json)
        {
            return (!string.IsNullOrWhiteSpace(json) && Parse(json) == null) ? "a JSON list of end-of-service tables" : null;
        }
    }

    /// <summary>What the gratuity calculation is given. Everything the law asks about —
    /// who ended it, under what sort of contract — is a question, not a default.</summary>
    public sealed class GratuityInput
    {
        public long BasicMonthly;          // basic only
        public DateTime Joined;
        public DateTime LastDay;
        public int UnpaidDays;             // leave and suspension taken without pay — service excludes them
        public int PartPct;                // hours as a share of full-time; 100 = full-time
        public bool Resigned;              // resignation changes the gratuity's shares
        public bool Unlimited;             // the contract has no end date
        public EosTable Rules;
    }

    /// <summary>The end of service, in money.</summary>
    public static class EosCalc
    {
        // ---- who ended it ----------------------------------------------------------
        public const string ReasonResign = "resign";
        public const string ReasonEmployer = "employer";
        public const string ReasonContractEnd = "contract_end";
        public const string ReasonMisconduct = "misconduct";
        public const string ReasonMutual = "mutual";
        public static readonly string[] Reasons = { ReasonResign, ReasonEmployer, ReasonContractEnd, ReasonMutual, ReasonMisconduct };

        // ---- the shape of the contract ---------------------------------------------
        public const string ContractOpen = "open";
        public const string ContractFixed = "fixed";
        /// <summary>Normalise a written answer to one of the known values, or nothing at all.
        /// An unknown answer is not guessed.</summary>
        public static string CleanReason(string r) { return Array.IndexOf(Reasons, r ?? "") >= 0 ? r : ""; }
        /// <summary>
        /// This test is exact and case-sensitive. "Fixed" with a capital becomes "", and
        /// Compensation then prices it as open-ended.
        /// </summary>
        public static string CleanContract(string c) { return c == ContractFixed ? ContractFixed : (c == ContractOpen ? ContractOpen : ""); }

        /// <summary>Years served, calendar days inclusive, joining day included. Time off
        /// without pay is taken out. Partial periods stand as the law wrote them, in days.</summary>
        public static decimal Years(DateTime joined, DateTime lastDay, int unpaidDays)
        {
            if (joined == DateTime.MinValue || lastDay < joined) return 0m;
            // The count includes both end days: joining and leaving on the same day counts as 1
            // day. Unpaid days are subtracted, and a negative unpaid figure is ignored.
            int days = (int)(lastDay.Date - joined.Date).TotalDays + 1 - Math.Max(0, unpaidDays);
            // Years use a flat 365-day year with no leap-year adjustment. For example, 730 days
            // gives exactly 2.0 years.
            return Math.Max(0, days) / 365m;
        }

        /// <summary>The Egyptian termination compensation — not the end-of-service award:
        /// the table's months of wage per year for an open-ended contract, or its fixed-term
        /// share for a fixed-term one. ONLY for a termination by the employer; any
        /// other reason — or a reason that cannot be read off the register — yields nothing.
        /// The caller is responsible for deciding whether the termination is groundless;
        /// this routine only computes what the law would owe if it is.</summary>
        public static long Compensation(EosTable t, string reason, string contract,
            long monthlyWage, decimal years)
        {
            if (t == null || reason != ReasonEmployer || monthlyWage <= 0 || years <= 0) return 0;
            decimal m = contract == ContractFixed ? t.CompFixedMonths : t.CompOpenMonths;
            // For example, open-ended at 2 months, 3.5 years and a wage of 10000 gives 2 × 3.5 ×
            // 10000 = 70000 before rounding. Any contract value other than "fixed", including "",
            // is priced at the open-ended rate.
            return m <= 0 ? 0 : HrPayroll.Round(m * years * monthlyWage);
        }
    }
}
