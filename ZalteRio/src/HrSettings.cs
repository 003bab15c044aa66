/*
 * Holds the HR configuration as typed fields. From builds it from a string key/value map, ToMap
 * turns it back into one, and Invalid checks a single key and value before they are stored. From
 * starts from the field defaults and from the country pack named by its country argument. It then
 * reads each hr_ key, keeping the default, clamping, or dropping entries when a value is missing,
 * malformed or out of range. ToMap writes every key From reads, and the country travels beside the
 * map. Many computed properties parse a stored JSON or text field again, or consult the country
 * pack, on each read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // The object every HR screen works from.  It is read whole off the key/value
    // store, holds typed values, and writes itself back whole.
    public sealed class HrSettings
    {
        /// <summary>
        /// From sets each of these five flags to true only when its stored value is exactly "1";
        /// any other text, or no row at all, leaves it false.
        /// </summary>
        public bool On;
        public bool DedUnpaid;
        public bool DedAbsent;
        public bool DedLate;
        public bool Expense;

        /// <summary>
        /// From replaces this with HrAccess.Parse of the hr_access row, and Invalid accepts any
        /// text for that key.
        /// </summary>
        public HrAccess Access = new HrAccess();
        public List<LeaveType> Leave = new List<LeaveType>();
        public List<Holiday> Holidays = new List<Holiday>();
        /// <summary>
        /// Weekday numbers 0 to 6, where 0 is Sunday as in WeekStartSet. The set is readonly, so
        /// From fills it in place, and a repeated number such as "5,5,6" collapses to two days.
        /// </summary>
        public readonly HashSet<int> Weekend = new HashSet<int>();

        /// <summary>
        /// From passes both overtime rates through Dec with bounds 1 and 5. A stored "7" loads as 5
        /// and "0.5" as 1, while Invalid rejects both before they are stored.
        /// </summary>
        public decimal Ot1 = 1.25M;
        public decimal Ot2 = 1.50M;
        public decimal OtDayHours = 8;        // hours a day counts as
        /// <summary>
        /// From keeps 30 unless the stored value is 0 or lies in 20..31. An out-of-range value such
        /// as 15 is ignored rather than clamped, so the setting stays 30.
        /// </summary>
        public int DayBasis = 30;             // days a month is worth; 0 = actual days in the month
        public string DedOn = "fixed";        // absences and lateness are deducted from: fixed | basic
        public bool Commission = true;
        /// <summary>
        /// From loads "none" only for the exact text "none"; anything else becomes "full".
        /// </summary>
        public string AdvDefault = "full";
        public bool HolidayOt = true;

        /// <summary>
        /// From stores the employer and routing numbers with every space removed, so "123 456" is
        /// kept as "123456".
        /// </summary>
        public string WpsEmployer = "";
        public string WpsRouting = "";
        public string WpsRef = "";
        public string WpsEvp = "auto";        // whether to write the EVP line the bank expects: auto | always | off
        public string WpsBank = "standard";   // which WPS file preset to write; see WpsPresets
        public string WpsScr = "last";        // method code on the record: last | first
        public string WpsMonth = "MMyyyy";    // salary month format: MMyyyy | MM-yyyy
        public string WpsExt = ".SIF";        // file extension: .SIF | .txt | .csv

        /// <summary>
        /// Reminder lead times in days. When hr_rem_windows is present, From replaces this list
        /// with its unique values from 1 to 365, largest first.
        /// </summary>
        public readonly List<int> RemWindows = new List<int> { 90, 60, 30, 7 };
        public bool RemDates = true;

        // Whether and where people are told.
        public bool Notify = true;
        /// <summary>
        /// Ordinal comparison makes channel names case-sensitive, so "Email" is not "email". When
        /// hr_notify_ch is present, From rebuilds the set and always puts "app" back.
        /// </summary>
        public readonly HashSet<string> NotifyChannels = new HashSet<string>(StringComparer.Ordinal)
        { "app", "email" };

        // Days of leave left, at or below which "time off is running out" is raised.
        public int RemLeaveDays = 2;

        // How many days of history are kept;  0 follows the country pack.
        public int RetainDays = 0;

        // The weekday a week starts on, 0 = Sunday .. 6 = Saturday.  -1 follows
        // the country pack.
        public int WeekStartSet = -1;
        /// <summary>
        /// 660 minutes is 11 hours. From accepts 0 to 1440 for this row, and 2880 below is 48
        /// hours, with 0 to 6000 accepted.
        /// </summary>
        public int RestMin = 660;             // minimum gap from one shift's end to the next one's start
        public int WeekMaxMin = 2880;         // most minutes a week may carry
        /// <summary>
        /// Rules hands this text to WorkRules.From together with Country, so an empty value leaves
        /// everything to WorkRules and the country.
        /// </summary>
        public string RulesJson = "";         // each site's own limits; see WorkRules

        // Where each site stands.  See GeoPoint.
        public string GeoJson = "";

        // Recruitment.
        public bool HiringOn = false;
        /// <summary>
        /// Invalid allows up to 600 characters here and 1500 for HiringText, counted after
        /// trimming. HiringRoles splits this text through Hiring.Roles.
        /// </summary>
        public string HiringRolesText = "";   // the roles offered, one per line
        public string HiringText = "";        // the paragraph at the top of the form
        /// <summary>
        /// From accepts 1 to 730 and otherwise keeps 180, so this row can never load as 0.
        /// </summary>
        public int HiringKeepDays = 180;      // how long an application is kept

        public bool SelfService = false;      // signed-in staff may act for their own record
        public bool ApiOn = false;            // outside software may read staff and attendance
        public string DelegatesJson = "";     // who covers a manager's inbox
        /// <summary>
        /// From accepts 0 to 60 here and 0 to 240 for OpenGrace below. Any other value keeps the
        /// default.
        /// </summary>
        public int EscalateDays = 3;
        public decimal LabourPct = 0;
        /// <summary>
        /// Loaded as a long that cannot carry a sign, so any stored value is 0 or more. A value too
        /// large for a long keeps 0.
        /// </summary>
        public long Splh = 0;                 // sales per labour hour
        public int OpenGrace = 15;
        public string LetterheadJson = "";
        public string LetterTplJson = "";
        public string ChecklistTplJson = "";
        public string ReviewScaleText = "";
        // Each country's own end-of-service (gratuity) tables.  See EosTable.
        public string RtEosJson = "";

        // The targets for hiring local staff.  See Emiratisation.
        public string RtEmiJson = "";
        public bool EmiSector = false;

        // The deduction ceilings.  0 means the law's own rate; a value above 0 is the
        // firm's choice.
        public decimal DedCapSet = 0;
        public decimal LoanCapSet = 0;
        /// <summary>
        /// Each read starts from the country's caps in DeductionCap.Of and overrides a percentage
        /// only when its setting is above 0. With DedCapSet 0 and LoanCapSet 40, the deduction cap
        /// stays the country's and the loan cap becomes 40.
        /// </summary>
        public DeductionCap Cap
        {
            get
            {
                var c = DeductionCap.Of(Country);
                if (DedCapSet > 0) c.DedPct = DedCapSet;
                if (LoanCapSet > 0) c.LoanPct = LoanCapSet;
                return c;
            }
        }

        /// <summary>
        /// This flag and Journal, Mobile and Selfie below are set by From only on an exact "1", so
        /// they stay off by default.
        /// </summary>
        public bool TwoPerson = false;

        /// <summary>
        /// From accepts 0 to 100 and otherwise keeps 20.
        /// </summary>
        public int VarPct = 20;

        public bool Journal = false;

        // Mobile check-in.
        public bool Mobile = false;

        // Whether a photograph is asked for and kept with each record.
        public bool Selfie = false;

        // The kiosk's own QR code.
        public bool KioskQr = true;

        // How pay is spread over the days: calendar | working.
        public string Prorata = "calendar";
        /// <summary>
        /// A negative WeekStartSet, the -1 default, defers to the country pack. Any value 0 to 6 is
        /// used as it stands.
        /// </summary>
        public int WeekStart => WeekStartSet < 0 ? Pack.WeekStart : WeekStartSet;     // weekday a week starts on

        /// <summary>
        /// These four properties parse their stored text again on every read, so code that reads
        /// one in a loop gets a new list or object each time.
        /// </summary>
        public List<HrDelegation> Delegates => HrDelegation.Parse(DelegatesJson);
        public Letterhead Letterhead => ZalteRio.Letterhead.Parse(LetterheadJson);
        public List<string> ReviewScale => ZalteRio.ReviewScale.Parse(ReviewScaleText);
        public List<string> HiringRoles => Hiring.Roles(HiringRolesText);

        /// <summary>
        /// The site's own limits are combined with the country here. Each read calls WorkRules.From
        /// again.
        /// </summary>
        public WorkRules Rules => WorkRules.From(RulesJson, Country);

        // Where a branch stands.
        public GeoPoint GeoOf(string branch) => GeoPoint.Of(GeoJson, branch);

        // How tips are divided, and which roles a pooled tip is split between.
        public string TipSource = "service";
        public string TipRule = "equal";
        public string TipPointsJson = "";

        // What a sale is worth to each role it recorded.  See CommScheme.
        public string CommSchemeJson = "";

        /// <summary>
        /// Both parse their JSON on every read. Invalid rejects hr_tip_points text that
        /// TipPool.ParsePoints returns null for.
        /// </summary>
        public CommScheme Scheme => CommScheme.Parse(CommSchemeJson);
        public Dictionary<string, int> TipPoints => TipPool.ParsePoints(TipPointsJson);

        // The editable country rule tables: the income-tax bands and the contribution
        // rates.  Empty keeps the shipped values.  See RuleTables.
        public string RtTaxJson = "";
        public string RtSiJson = "";
        /// <summary>
        /// The tax and contribution tables come from both JSON rows plus the country, so empty rows
        /// leave the values to RuleTables.From.
        /// </summary>
        public RuleTables Tables => RuleTables.From(RtTaxJson, RtSiJson, Country);
        public List<EosTable> EosTables => EosTable.From(RtEosJson, Country);
        /// <summary>
        /// EosTables is rebuilt from RtEosJson for each call, and EosTable.On then picks from that
        /// list for the given day.
        /// </summary>
        public EosTable EosOn(DateTime day) => EosTable.On(EosTables, day);
        public List<EmiTarget> EmiTargets => Emiratisation.From(RtEmiJson);

        // monthly | cumulative
        public string TaxMethod = "monthly";

        /// <summary>
        /// From stores Prorata as exactly "working" or "calendar", so this is false for anything
        /// but a stored "working".
        /// </summary>
        public bool ProrataWorking => Prorata == "working";

        /// <summary>
        /// From sets this from its country argument: null becomes "EG", and other text is trimmed
        /// and upper-cased, so " ae" becomes "AE". Pack, Cap, Rules, Tables and EosTables all
        /// depend on it.
        /// </summary>
        public string Country = "EG";         // the country pack this site follows
        public HrPack Pack => HrPack.Of(Country);
        /// <summary>
        /// A positive RetainDays wins. 0, the default, takes the pack's figure.
        /// </summary>
        public int RetainDaysEffective =>
            RetainDays > 0 ? RetainDays : Pack.RetainDays;

        // The file a bank is told to read, with any override already applied.
        public WpsPreset WpsLayout
        {
            // Builds the layout from the chosen preset and then applies this site's overrides.
            get
            {
                // Works on the result of Copy() rather than on the object WpsPresets.Of returns,
                // and the override steps below change only that result.
                var z = WpsPresets.Of(WpsBank).Copy();
                // The method-code position, month format and extension overrides apply only when
                // the preset's Id is "custom". Any other preset keeps its own values for these
                // three.
                if (z.Id == "custom")
                {
                    z.ScrFirst = WpsScr == "first";
                    z.MonthFormat = WpsMonth == "MM-yyyy" ? "MM-yyyy" : "MMyyyy";
                    z.Extension = WpsExt;
                }
                // The EVP choice applies to every preset. "auto" leaves the preset's own Evp as it
                // is.
                if (WpsEvp == "off") z.Evp = "off";
                else if (WpsEvp == "always") z.Evp = "always";
                return z;
            }
        }

        // ----- lookups -----

        public LeaveType Type(string code)
        {
            // Returns the first leave type whose code matches exactly, or null when none does.
            // Lists loaded by From hold unique codes because ParseLeave drops repeats.
            foreach (var t in Leave) if (t.Code == code) return t;
            return null;
        }

        public bool IsHoliday(DateTime d)
        {
            // The time of day on the argument is dropped before comparing, so 14:30 on a holiday
            // still counts. HolidayOf below uses the same test and returns the first matching
            // entry, or null.
            foreach (var h in Holidays) if (h.Date == d.Date) return true;
            return false;
        }

        public Holiday HolidayOf(DateTime d)
        {
            foreach (var h in Holidays) if (h.Date == d.Date) return h;
            return null;
        }

        /// <summary>
        /// Each row read here keeps the field's default when it is absent, null or unusable. Dec
        /// clamps decimals into range, while integer rows outside their range are ignored.
        /// </summary>
        public static HrSettings From(IDictionary<string, string> kv, string country)
        {
            // The country is fixed first because the pack it selects supplies the fallback leave
            // types, holidays and weekend below.
            var s = new HrSettings { Country = (country ?? "EG").Trim().ToUpperInvariant() };
            var pack = HrPack.Of(s.Country);

            // Returns the trimmed value, or null when the map is null, the key is absent or its
            // value is null. An empty stored string stays "", which some rows below treat
            // differently from null.
            Func<string, string> K = k =>
            {
                string v;
                return (kv != null && kv.TryGetValue(k, out v) && v != null) ? v.Trim() : null;
            };

            // Flags compared with "1" default to off. Later flags compared with != "0" default to
            // on and turn off only for an exact "0".
            s.On = K("hr_on") == "1";
            s.Access = HrAccess.Parse(K("hr_access"));

            // ParseLeave returns null for empty, malformed or non-list JSON and for a list with no
            // usable entries, so each of these falls back to a copy of the pack's leave types.
            s.Leave = ParseLeave(K("hr_leave")) ?? new List<LeaveType>(pack.Leave);
            // ParseHolidays returns an empty list, not null, for "[]" or a list with no usable
            // entries, so only a missing, blank or malformed row takes the pack's holidays.
            s.Holidays = ParseHolidays(K("hr_holidays")) ?? new List<Holiday>(pack.Holidays);

            // Any row that is present, even an empty string, replaces the pack's weekend. This
            // lets "" from ToMap reload as no weekend days, while parts that do not parse or
            // exceed 6 are skipped.
            var weekend = K("hr_weekend");
            if (weekend != null)
                foreach (var p in weekend.Split(','))
                {
                    int n;
                    // NumberStyles.None accepts digits only, with no sign, spaces or separators,
                    // so "-1" and "+5" fail to parse and n >= 0 always holds here.
                    if (int.TryParse(p.Trim(), NumberStyles.None, Inv, out n) && n >= 0 && n <= 6)
                        s.Weekend.Add(n);
                }
            else
                foreach (var d in pack.Weekend) s.Weekend.Add(d);

            // A row of "7" for hr_ot1 loads as 5, "abc" keeps 1.25, and "-2" clamps to 1, because
            // NumberStyles.Number allows a sign.
            s.Ot1 = Dec(K("hr_ot1"), s.Ot1, 1M, 5M);
            s.Ot2 = Dec(K("hr_ot2"), s.Ot2, 1M, 5M);
            s.OtDayHours = Dec(K("hr_ot_day"), s.OtDayHours, 1M, 24M);
            { int n; if (int.TryParse(K("hr_day_basis") ?? "", NumberStyles.None, Inv, out n))
              { if (n == 0 || (n >= 20 && n <= 31)) s.DayBasis = n; } }
            s.DedUnpaid = K("hr_ded_unpaid") == "1";
            s.DedAbsent = K("hr_ded_absent") == "1";
            s.DedLate = K("hr_ded_late") == "1";
            // Only the exact text "basic" selects basic. Anything else, including no row, gives
            // "fixed".
            s.DedOn = K("hr_ded_on") == "basic" ? "basic" : "fixed";
            // Commission and HolidayOt stay on unless the stored value is exactly "0".
            s.Commission = K("hr_comm") != "0";
            s.AdvDefault = K("hr_adv_default") == "none" ? "none" : "full";
            s.Expense = K("hr_expense") == "1";
            s.HolidayOt = K("hr_holiday_ot") != "0";

            // Spaces are removed here just as Invalid removes them before checking digits and
            // length.
            s.WpsEmployer = (K("hr_wps_employer") ?? "").Replace(" ", "");
            s.WpsRouting = (K("hr_wps_routing") ?? "").Replace(" ", "");
            // HrKeys.Cut is given 35, the same length Invalid allows for this row.
            s.WpsRef = HrKeys.Cut(K("hr_wps_ref"), 35);
            // Only "off" and "always" are kept. Any other text becomes "auto", which tells
            // WpsLayout to keep the preset's own EVP setting.
            s.WpsEvp = K("hr_wps_evp") == "off" ? "off" : K("hr_wps_evp") == "always" ? "always" : "auto";
            // An unknown preset name falls back to "standard" rather than being kept.
            s.WpsBank = WpsPresets.Known(K("hr_wps_bank")) ? K("hr_wps_bank") : "standard";
            s.WpsScr = K("hr_wps_scr") == "first" ? "first" : "last";
            s.WpsMonth = K("hr_wps_month") == "MM-yyyy" ? "MM-yyyy" : "MMyyyy";
            // The extension must match exactly, case included, so ".sif" loads as ".SIF" and
            // ".TXT" also falls back to ".SIF".
            s.WpsExt = K("hr_wps_ext") == ".txt" ? ".txt" : K("hr_wps_ext") == ".csv" ? ".csv" : ".SIF";

            s.Notify = K("hr_notify") != "0";
            var ch = K("hr_notify_ch");
            // With no row, the defaults "app" and "email" stay. With a row, only the names given
            // that are app, email or telegram survive, so "email,sms" gives app and email.
            if (ch != null)
            {
                s.NotifyChannels.Clear();
                foreach (var part in ch.Split(','))
                {
                    var c = part.Trim();
                    if (c == "app" || c == "email" || c == "telegram") s.NotifyChannels.Add(c);
                }
                // Added after the loop, so "app" is present even when the row is empty or names
                // only other channels.
                s.NotifyChannels.Add("app");                // the app channel is always on
            }
            { int n; if (int.TryParse(K("hr_rem_leave") ?? "", NumberStyles.None, Inv, out n) && n >= 0 && n <= 60) s.RemLeaveDays = n; }
            { int n; if (int.TryParse(K("hr_retain_days") ?? "", NumberStyles.None, Inv, out n) && n >= 0 && n <= 7300) s.RetainDays = n; }
            { int n; if (int.TryParse(K("hr_week_start") ?? "", NumberStyles.None, Inv, out n) && n <= 6) s.WeekStartSet = n; }
            { int n; if (int.TryParse(K("hr_rest_min") ?? "", NumberStyles.None, Inv, out n) && n <= 1440) s.RestMin = n; }
            { int n; if (int.TryParse(K("hr_week_max") ?? "", NumberStyles.None, Inv, out n) && n <= 6000) s.WeekMaxMin = n; }
            // The bounded integer rows read before this line each keep their default when out of
            // range. Because NumberStyles.None rejects signs, hr_week_start can only load 0 to 6,
            // never -1.
            s.RulesJson = K("hr_rules") ?? "";
            s.GeoJson = K("hr_geo") ?? "";
            s.Mobile = K("hr_mobile") == "1";
            s.Selfie = K("hr_selfie") == "1";
            s.KioskQr = K("hr_kiosk_qr") != "0";
            s.Prorata = K("hr_prorata") == "working" ? "working" : "calendar";
            s.RtTaxJson = K("hr_rt_tax") ?? "";
            s.RtSiJson = K("hr_rt_si") ?? "";
            s.TaxMethod = K("hr_tax_method") == "cumulative" ? "cumulative" : "monthly";
            // Both caps default to 0, meaning the country's rate in Cap, and are clamped into
            // 0..100, so "150" loads as 100.
            s.DedCapSet = Dec(K("hr_ded_cap"), 0, 0, 100);
            s.LoanCapSet = Dec(K("hr_loan_cap"), 0, 0, 100);
            s.TwoPerson = K("hr_two_person") == "1";
            s.Journal = K("hr_journal") == "1";
            s.RtEosJson = K("hr_rt_eos") ?? "";
            s.RtEmiJson = K("hr_rt_emi") ?? "";
            s.EmiSector = K("hr_emi_sector") == "1";
            { int n; if (int.TryParse(K("hr_var_pct") ?? "", NumberStyles.None, Inv, out n) && n <= 100) s.VarPct = n; }
            // TipSource becomes "manual" only on that exact text. TipRule on the next line keeps
            // "hours" or "points" and otherwise becomes "equal".
            s.TipSource = K("hr_tip_source") == "manual" ? "manual" : "service";
            { var t = K("hr_tip_rule"); s.TipRule = t == "hours" || t == "points" ? t : "equal"; }
            s.TipPointsJson = K("hr_tip_points") ?? "";
            s.CommSchemeJson = K("hr_comm_scheme") ?? "";
            s.SelfService = K("hr_self") == "1";
            s.ApiOn = K("hr_api") == "1";
            s.DelegatesJson = K("hr_delegates") ?? "";
            { int n; if (int.TryParse(K("hr_escalate_days") ?? "", NumberStyles.None, Inv, out n) && n <= 60) s.EscalateDays = n; }
            // Clamped into 0..100 with the current 0 as the default.
            s.LabourPct = Dec(K("hr_labour_pct"), s.LabourPct, 0, 100);
            { long n; if (long.TryParse(K("hr_splh") ?? "", NumberStyles.None, Inv, out n) && n >= 0) s.Splh = n; }
            { int n; if (int.TryParse(K("hr_open_grace") ?? "", NumberStyles.None, Inv, out n) && n <= 240) s.OpenGrace = n; }
            s.LetterheadJson = K("hr_letterhead") ?? "";
            s.LetterTplJson = K("hr_letter_tpl") ?? "";
            s.ChecklistTplJson = K("hr_checklist_tpl") ?? "";
            s.ReviewScaleText = K("hr_review_scale") ?? "";
            s.HiringOn = K("hr_hiring") == "1";
            s.HiringRolesText = K("hr_hiring_roles") ?? "";
            s.HiringText = K("hr_hiring_text") ?? "";
            { int n; if (int.TryParse(K("hr_hiring_keep") ?? "", NumberStyles.None, Inv, out n) && n >= 1 && n <= 730) s.HiringKeepDays = n; }
            // "7,30,30,400,90" gives 90, 30 and 7: the repeat and the value above 365 are dropped,
            // and the rest are ordered largest first. A present row with no valid numbers leaves
            // the list empty.
            var rw = K("hr_rem_windows");
            if (rw != null)
            {
                var nums = new List<int>();
                foreach (var part in rw.Split(','))
                {
                    int n;
                    if (int.TryParse(part.Trim(), NumberStyles.None, Inv, out n) && n >= 1 && n <= 365 && !nums.Contains(n)) nums.Add(n);
                }
                // Sorting ascending and then reversing gives descending order, which ToMap then
                // writes out in that order.
                nums.Sort(); nums.Reverse();
                s.RemWindows.Clear(); s.RemWindows.AddRange(nums);
            }
            // Date reminders stay on unless the stored value is exactly "0".
            s.RemDates = K("hr_rem_dates") != "0";
            return s;
        }

        /// <summary>The form as key/value rows, ready to back up or send.</summary>
        public Dictionary<string, string> ToMap()
        {
            // Writes decimals with invariant digits and up to three decimal places, dropping
            // trailing zeros, so 1.50 becomes "1.5" and 8 becomes "8".
            Func<decimal, string> D = v => v.ToString("0.###", Inv);

            var leave = new List<object>();
            foreach (var t in Leave) leave.Add(t.ToJson());
            var hols = new List<object>();
            foreach (var h in Holidays) hols.Add(h.ToJson());

            // The weekend set has no order of its own, so it is sorted to make the written row
            // stable, as in "5,6".
            var week = new List<int>(Weekend); week.Sort();
            var wk = new List<string>();
            foreach (var d in week) wk.Add(d.ToString(Inv));

            var win = new List<string>();
            foreach (var w in RemWindows) win.Add(w.ToString(Inv));

            var ch = new List<string>();
            // Channels are written in the fixed order app, email, telegram, whatever order the set
            // holds them in. Names outside these three are not written.
            foreach (var c in new[] { "app", "email", "telegram" })
                if (NotifyChannels.Contains(c)) ch.Add(c);

            // Keys here match the rows From reads, with booleans as "1" or "0". Country is not
            // among them, so whoever reloads the map passes it to From separately.
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "hr_on", On ? "1" : "0" },
                { "hr_access", Access.ToJson() },
                { "hr_leave", JsonText.Write(leave) },
                { "hr_holidays", JsonText.Write(hols) },
                { "hr_weekend", string.Join(",", wk.ToArray()) },
                { "hr_ot1", D(Ot1) },
                { "hr_ot2", D(Ot2) },
                { "hr_ot_day", D(OtDayHours) },
                { "hr_day_basis", DayBasis.ToString(Inv) },
                { "hr_ded_unpaid", DedUnpaid ? "1" : "0" },
                { "hr_ded_absent", DedAbsent ? "1" : "0" },
                { "hr_ded_late", DedLate ? "1" : "0" },
                { "hr_ded_on", DedOn },
                { "hr_comm", Commission ? "1" : "0" },
                { "hr_adv_default", AdvDefault },
                { "hr_expense", Expense ? "1" : "0" },
                { "hr_holiday_ot", HolidayOt ? "1" : "0" },
                { "hr_wps_employer", WpsEmployer },
                { "hr_wps_routing", WpsRouting },
                { "hr_wps_ref", WpsRef },
                { "hr_wps_evp", WpsEvp },
                { "hr_rem_windows", string.Join(",", win.ToArray()) },
                { "hr_rem_dates", RemDates ? "1" : "0" },
                { "hr_wps_bank", WpsBank },
                { "hr_wps_scr", WpsScr },
                { "hr_wps_month", WpsMonth },
                { "hr_wps_ext", WpsExt },
                { "hr_notify", Notify ? "1" : "0" },
                { "hr_notify_ch", string.Join(",", ch.ToArray()) },
                { "hr_rem_leave", RemLeaveDays.ToString(Inv) },
                { "hr_retain_days", RetainDays.ToString(Inv) },
                { "hr_week_start", WeekStartSet < 0 ? "" : WeekStartSet.ToString(Inv) },
                { "hr_rules", RulesJson },
                { "hr_rest_min", RestMin.ToString(Inv) },
                { "hr_week_max", WeekMaxMin.ToString(Inv) },
                { "hr_geo", GeoJson },
                { "hr_mobile", Mobile ? "1" : "0" },
                { "hr_selfie", Selfie ? "1" : "0" },
                { "hr_kiosk_qr", KioskQr ? "1" : "0" },
                { "hr_prorata", Prorata },
                { "hr_rt_tax", RtTaxJson },
                { "hr_rt_si", RtSiJson },
                { "hr_tax_method", TaxMethod },
                { "hr_ded_cap", D(DedCapSet) },
                { "hr_loan_cap", D(LoanCapSet) },
                { "hr_two_person", TwoPerson ? "1" : "0" },
                { "hr_var_pct", VarPct.ToString(Inv) },
                { "hr_journal", Journal ? "1" : "0" },
                { "hr_tip_source", TipSource },
                { "hr_tip_rule", TipRule },
                { "hr_tip_points", TipPointsJson },
                { "hr_comm_scheme", CommSchemeJson },
                { "hr_self", SelfService ? "1" : "0" },
                { "hr_api", ApiOn ? "1" : "0" },
                { "hr_delegates", DelegatesJson },
                { "hr_escalate_days", EscalateDays.ToString(Inv) },
                { "hr_labour_pct", D(LabourPct) },
                { "hr_splh", Splh.ToString(Inv) },
                { "hr_open_grace", OpenGrace.ToString(Inv) },
                { "hr_letterhead", LetterheadJson },
                { "hr_letter_tpl", LetterTplJson },
                { "hr_checklist_tpl", ChecklistTplJson },
                { "hr_review_scale", ReviewScaleText },
                { "hr_hiring", HiringOn ? "1" : "0" },
                { "hr_hiring_roles", HiringRolesText },
                { "hr_hiring_text", HiringText },
                { "hr_hiring_keep", HiringKeepDays.ToString(Inv) },
                { "hr_rt_eos", RtEosJson },
                { "hr_rt_emi", RtEmiJson },
                { "hr_emi_sector", EmiSector ? "1" : "0" },
            };
        }

        /// <summary>
        /// Checked before anything is stored: a bad value is said so it is fixed,
        /// never quietly turned into its default.  Empty is always allowed, because
        /// empty means "use the default", which is how a cleared field is meant.
        /// </summary>
        public static string Invalid(string key, string value)
        {
            // A null or padded value is trimmed before checking, the same way From's lookup trims.
            // The result is null when the value is acceptable and otherwise a short phrase naming
            // what is expected.
            var v = (value ?? "").Trim();
            switch (key)
            {
                case "hr_on": case "hr_ded_unpaid": case "hr_ded_absent": case "hr_holiday_ot":
                case "hr_ded_late": case "hr_comm": case "hr_expense": case "hr_rem_dates":
                    // Only "0", "1" or empty pass, while From treats any other text as the
                    // default.
                    return (v == "0" || v == "1" || v.Length == 0) ? null : "0 or 1";
                case "hr_ot1": case "hr_ot2":
                {
                    decimal d;
                    return v.Length == 0 || (decimal.TryParse(v, NumberStyles.Number, Inv, out d) && d >= 1M && d <= 5M)
                        ? null : "a rate from 1 to 5";
                }
                case "hr_ot_day":
                {
                    decimal d;
                    return v.Length == 0 || (decimal.TryParse(v, NumberStyles.Number, Inv, out d) && d >= 1M && d <= 24M)
                        ? null : "hours from 1 to 24";
                }
                case "hr_day_basis":
                {
                    int d;
                    // Matches From: 0, or 20 to 31. NumberStyles.None rejects "-1" and " 25" with
                    // its inner space, though the outer spaces are already trimmed.
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && (d == 0 || (d >= 20 && d <= 31)))
                        ? null : "0 or 20 to 31";
                }
                case "hr_ded_on":
                    return (v == "basic" || v == "fixed" || v.Length == 0) ? null : "basic or fixed";
                case "hr_adv_default":
                    return (v == "full" || v == "none" || v.Length == 0) ? null : "full or none";
                case "hr_wps_evp":
                    return (v == "auto" || v == "off" || v == "always" || v.Length == 0) ? null : "auto, always or off";
                case "hr_wps_bank":
                    // The bank name must be one WpsPresets.Known accepts, which is the same test
                    // From uses to fall back to "standard".
                    return (v.Length == 0 || WpsPresets.Known(v)) ? null : "a known bank preset";
                case "hr_wps_scr":
                    return (v.Length == 0 || v == "first" || v == "last") ? null : "first or last";
                case "hr_wps_month":
                    return (v.Length == 0 || v == "MMyyyy" || v == "MM-yyyy") ? null : "MMyyyy or MM-yyyy";
                case "hr_wps_ext":
                    return (v.Length == 0 || v == ".SIF" || v == ".txt" || v == ".csv") ? null : ".SIF, .txt or .csv";
                case "hr_notify":
                    return (v == "0" || v == "1" || v.Length == 0) ? null : "0 or 1";
                // Empty parts are skipped, so "app,,email" passes and "app,sms" fails. Names are
                // compared case-sensitively, as From compares them.
                case "hr_notify_ch":
                    foreach (var p in v.Split(','))
                    {
                        string c = p.Trim();
                        if (c.Length > 0 && c != "app" && c != "email" && c != "telegram") return "app, email or telegram";
                    }
                    return null;
                case "hr_rem_leave":
                {
                    int d;
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d >= 0 && d <= 60)
                        ? null : "days from 0 to 60";
                }
                case "hr_retain_days":
                {
                    int d;
                    // NumberStyles.None already rules out negatives, so only the upper bound of
                    // 7300 needs checking. The same holds for the checks below that test only an
                    // upper bound.
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d <= 7300)
                        ? null : "days from 0 to 7300";
                }
                case "hr_week_start":
                {
                    int d;
                    // Only 0 to 6 pass, so the stored row cannot hold -1. An empty row is how
                    // "follow the country pack" is kept.
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d <= 6)
                        ? null : "a weekday number 0 to 6";
                }
                case "hr_rest_min":
                {
                    int d;
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d >= 0 && d <= 1440)
                        ? null : "minutes from 0 to 1440";
                }
                case "hr_week_max":
                {
                    int d;
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d >= 0 && d <= 6000)
                        ? null : "minutes from 0 to 6000";
                }
                case "hr_rules":
                    // The JSON-backed rows are checked by the types that parse them, and each
                    // returns null or its own message.
                    return WorkRules.Invalid(v);
                case "hr_geo":
                    return GeoPoint.Invalid(v);
                case "hr_two_person":
                case "hr_kiosk_qr":
                case "hr_journal":
                case "hr_mobile": case "hr_selfie":
                    return (v == "0" || v == "1" || v.Length == 0) ? null : "0 or 1";
                case "hr_prorata":
                    return (v == "calendar" || v == "working" || v.Length == 0) ? null : "calendar or working";
                case "hr_rt_tax":
                    return RuleTables.InvalidTax(v);
                case "hr_rt_si":
                    return RuleTables.InvalidSi(v);
                case "hr_rt_eos":
                    return EosTable.Invalid(v);
                case "hr_rt_emi":
                    return Emiratisation.Invalid(v);
                case "hr_emi_sector":
                    return (v == "0" || v == "1" || v.Length == 0) ? null : "0 or 1";
                case "hr_tax_method":
                    return (v == "monthly" || v == "cumulative" || v.Length == 0) ? null : "monthly or cumulative";
                case "hr_loan_cap": case "hr_ded_cap":
                {
                    decimal d;
                    return v.Length == 0 || (decimal.TryParse(v, NumberStyles.Number, Inv, out d) && d >= 0 && d <= 100)
                        ? null : "a percentage 0 to 100";
                }
                case "hr_var_pct":
                {
                    int d;
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d <= 100) ? null : "a percentage 0 to 100";
                }
                case "hr_tip_source":
                    return (v == "service" || v == "manual" || v.Length == 0) ? null : "service or manual";
                case "hr_tip_rule":
                    return (v == "equal" || v == "hours" || v == "points" || v.Length == 0) ? null : "equal, hours or points";
                case "hr_tip_points":
                    // Valid when TipPool.ParsePoints gives a non-null result, which is also what
                    // the TipPoints property returns.
                    return (v.Length == 0 || TipPool.ParsePoints(v) != null) ? null : "a JSON object of role: points";
                case "hr_comm_scheme":
                    return CommScheme.Invalid(v);
                case "hr_self": case "hr_api":
                case "hr_hiring":
                    return (v == "0" || v == "1" || v.Length == 0) ? null : "0 or 1";
                case "hr_letterhead":
                    if (v.Length == 0) return null;
                    // The text must parse and must be a JSON object. A list or a bare value gives
                    // "an object", and only a FormatException from the parser gives "JSON".
                    try { var o = JsonText.Parse(v) as Dictionary<string, object>; return o == null ? "an object" : null; }
                    catch (FormatException) { return "JSON"; }
                case "hr_letter_tpl":
                    return LetterTemplates.Invalid(v);
                case "hr_checklist_tpl":
                    return ChecklistTemplates.Invalid(v);
                case "hr_review_scale":
                    return ZalteRio.ReviewScale.Invalid(v);
                case "hr_hiring_roles":
                    // Lengths are counted after trimming, and empty text passes both checks.
                    return v.Length <= 600 ? null : "up to 600 characters";
                case "hr_hiring_text":
                    return v.Length <= 1500 ? null : "up to 1500 characters";
                case "hr_hiring_keep":
                {
                    int d;
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d >= 1 && d <= 730)
                        ? null : "days from 1 to 730";
                }
                case "hr_escalate_days":
                {
                    int d;
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d <= 60)
                        ? null : "days from 0 to 60";
                }
                case "hr_open_grace":
                {
                    int d;
                    return v.Length == 0 || (int.TryParse(v, NumberStyles.None, Inv, out d) && d <= 240)
                        ? null : "minutes from 0 to 240";
                }
                case "hr_labour_pct":
                {
                    decimal d;
                    return v.Length == 0 || (decimal.TryParse(v, NumberStyles.Number, Inv, out d) && d >= 0 && d <= 100)
                        ? null : "a percentage from 0 to 100";
                }
                case "hr_splh":
                {
                    long d;
                    return v.Length == 0 || (long.TryParse(v, NumberStyles.None, Inv, out d) && d >= 0) ? null : "an amount";
                }
                case "hr_delegates":
                    if (v.Length == 0) return null;
                    try { var o = JsonText.Parse(v) as Dictionary<string, object>; return o == null ? "an object" : null; }
                    catch (FormatException) { return "JSON"; }
                case "hr_wps_employer":
                    // Spaces are removed before both the digit check and the 13-character limit,
                    // matching how From stores the value.
                    return v.Length == 0 || (Wps.Digits(v.Replace(" ", ""), 0) && v.Replace(" ", "").Length <= 13)
                        ? null : "up to 13 digits";
                case "hr_wps_routing":
                    // The message states nine digits, and the check is Wps.Digits with 9 on the
                    // value with its spaces removed.
                    return v.Length == 0 || Wps.Digits(v.Replace(" ", ""), 9) ? null : "9 digits";
                case "hr_wps_ref":
                    // A comma is refused anywhere in the reference, and the 35-character limit
                    // matches the length From passes to HrKeys.Cut.
                    return (v.Length <= 35 && v.IndexOf(',') < 0) ? null : "up to 35 characters, no comma";
                case "hr_weekend":
                    foreach (var p in v.Split(','))
                    {
                        int n;
                        // Blank parts are ignored and repeats are allowed, so "5,,6,6" passes. Any
                        // non-numeric part or a number above 6 fails.
                        if (p.Trim().Length > 0
                            && (!int.TryParse(p.Trim(), NumberStyles.None, Inv, out n) || n > 6))
                            return "weekday numbers 0 to 6";
                    }
                    return null;
                case "hr_rem_windows":
                    foreach (var p in v.Split(','))
                    {
                        int n;
                        if (p.Trim().Length > 0
                            && (!int.TryParse(p.Trim(), NumberStyles.None, Inv, out n) || n < 1 || n > 365))
                            return "days from 1 to 365";
                    }
                    return null;
                case "hr_leave":
                    // Uses the same parsers as From, so anything that passes here also loads
                    // without falling back. For leave, a list with no usable types fails here.
                    return (v.Length == 0 || ParseLeave(v) != null) ? null : "a JSON list of leave types";
                case "hr_holidays":
                    return (v.Length == 0 || ParseHolidays(v) != null) ? null : "a JSON list of holidays";
                case "hr_access":
                    // Any hr_access text passes, and HrAccess.Parse is left to interpret it.
                    return null;          // any text is accepted
            }
            // Reached for every key not listed above, so a new setting must be added to this
            // switch before it can be stored.
            return "unknown key";
        }

        /// <summary>
        /// Returns null for blank or malformed text, for JSON that is not a list, and for a list
        /// with no usable types. From uses that null to fall back to the pack's leave.
        /// </summary>
        public static List<LeaveType> ParseLeave(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var a = JsonText.Parse(json) as List<object>;
                if (a == null) return null;
                var list = new List<LeaveType>();
                foreach (var o in a)
                {
                    var t = LeaveType.FromJson(o);
                    // Entries LeaveType.FromJson returns null for are skipped, and a later entry
                    // with an earlier entry's code is dropped, so the first one wins.
                    if (t != null && !list.Exists(x => x.Code == t.Code)) list.Add(t);
                }
                // An empty result is reported as null, so "[]" is treated like no leave types
                // being stored at all.
                return list.Count > 0 ? list : null;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Returns null only for blank or malformed text or JSON that is not a list. Unlike
        /// ParseLeave, it returns an empty list when no entry is usable.
        /// </summary>
        public static List<Holiday> ParseHolidays(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var a = JsonText.Parse(json) as List<object>;
                if (a == null) return null;
                var list = new List<Holiday>();
                foreach (var o in a)
                {
                    var h = Holiday.FromJson(o);
                    // Entries Holiday.FromJson returns null for are dropped. Repeated dates are
                    // kept.
                    if (h != null) list.Add(h);
                }
                // Sorted by date so callers see holidays in order. IsHoliday and HolidayOf do not
                // depend on this order.
                list.Sort((x, y) => x.Date.CompareTo(y.Date));
                return list;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// The invariant culture keeps digits and decimal points the same whatever the machine's
        /// locale is, for both reading and writing.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// A missing, empty or unparseable value returns def unchanged, without clamping. A parsed
        /// value is clamped into [min, max].
        /// </summary>
        private static decimal Dec(string v, decimal def, decimal min, decimal max)
        {
            decimal d;
            if (string.IsNullOrEmpty(v) || !decimal.TryParse(v, NumberStyles.Number, Inv, out d))
                return def;
            // Clamping rather than rejecting: with min 1 and max 5, 0.8 becomes 1, 9 becomes 5,
            // and 2.5 is kept.
            return Math.Max(min, Math.Min(max, d));
        }
    }
}
