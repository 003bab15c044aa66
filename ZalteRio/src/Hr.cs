/*
 * Holds the HR model types and their JSON form. WorkRules.From starts from the country's Defaults
 * and then overlays only the keys that are present and valid, clamping each number into a range,
 * so bad settings fall back instead of failing. SelfLink stores only the hash of a random token;
 * HrRequest, Announcement and OrgUnit each have a Check that returns an error key or an empty
 * string. HrDelegation keeps its list as one JSON object keyed by the absent person.
 * OrgChart.Build links nodes and sets their Depth, Width and X in place, and Svg must be given the
 * roots Build returned, because it reads that layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>The working-time rules in force for a company, read by the rota, attendance and payroll.</summary>
    public sealed class WorkRules
    {
        /// <summary>
        /// Lateness of this many minutes or fewer has no band, since BandOf returns null before
        /// looking at LateBands. From clamps it to 0..120.
        /// </summary>
        public int Grace = 5;
        /// <summary>
        /// Kept in order and read first-match by BandOf. From replaces the whole list when JSON
        /// carries one, keeping at most 8 bands.
        /// </summary>
        public readonly List<LateBand> LateBands = new List<LateBand>();
        public int EarlyGrace = 5;
        /// <summary>
        /// From accepts only "warn" or "deduct" here and for AbsentAction; any other value keeps
        /// the default.
        /// </summary>
        public string EarlyAction = "deduct";
        public string AbsentAction = "deduct";
        public int MinBreakMin = 60;
        public int MinBreakAfterMin = 300;
        public int AutoBreakMin = 0;
        public int AutoBreakAfterMin = 360;
        public int DailyOtAfterMin = 480;
        public int WeeklyOtAfterMin = 2880;
        public int MaxOtDailyMin = 120;
        public decimal OtRate = 1.25M;
        public decimal OtNightRate = 1.5M;
        public decimal RestDayRate = 1.5M;
        public decimal HolidayRate = 1.5M;
        /// <summary>
        /// Minutes since midnight. The defaults start later than they end (1320 and 240), so this
        /// window runs past midnight.
        /// </summary>
        public int NightFrom = 22 * 60;
        public int NightTo = 4 * 60;
        /// <summary>
        /// Zero makes Round return minutes unchanged. From keeps only 5, 10, 15 or 30.
        /// </summary>
        public int RoundTo = 0;
        public bool Toil = false;
        /// <summary>
        /// Filled by Defaults from the country pack, and replaced by From only when the JSON holds
        /// a "ramadan" list.
        /// </summary>
        public readonly List<DateRange> Ramadan = new List<DateRange>();
        public int RamadanReduceMin = 120;
        public string Country = "EG";

        /// <summary>Whether a day falls inside one of the listed Ramadan periods.</summary>
        public bool InRamadan(DateTime d) { foreach (var p in Ramadan) if (p.Has(d)) return true; return false; }

        /// <summary>The minutes expected on that day, reduced inside a Ramadan period.</summary>
        public int ExpectedOf(int paidMin, DateTime day) { return InRamadan(day) ? Math.Max(0, paidMin - RamadanReduceMin) : paidMin; }

        /// <summary>The tier in force for a lateness, or null inside the grace window or past the
        /// last tier. Bands are stored in order, a band with To 0 reaches on.</summary>
        public LateBand BandOf(int lateMin)
        {
            // The grace test comes before the bands. With Grace 5 and the default bands, 3 minutes
            // late gives null and 10 gives the "warn" band, even though that band starts at 0.
            if (lateMin <= Grace) return null;
            // To is exclusive and the first match wins, so 31 minutes falls in the second default
            // band, not the first.
            foreach (var b in LateBands)
                if (lateMin >= b.From && (b.To == 0 || lateMin < b.To)) return b;
            // Reached when no band covers the lateness, for example through a gap in a stored list
            // or an empty list.
            return null;
        }

        /// <summary>The default rules for a country, with its Ramadan periods.</summary>
        public static WorkRules Defaults(string country)
        {
            // A null country becomes "EG", and the value is trimmed and upper-cased, so " ae"
            // selects the AE branch.
            var wr = new WorkRules { Country = (country ?? "EG").Trim().ToUpperInvariant() };
            // Default tiers: 0–30 warns, 31–120 deducts, and 121 or more (To 0, open-ended)
            // deducts with DeductMin 240.
            wr.LateBands.Add(new LateBand { From = 0, To = 31, Action = "warn" });
            wr.LateBands.Add(new LateBand { From = 31, To = 121, Action = "deduct" });
            wr.LateBands.Add(new LateBand { From = 121, To = 0, Action = "deduct", DeductMin = 240 });
            // The AE branch restates the field initialisers. Every other country gets the values
            // in the else branch.
            if (wr.Country == "AE") {
                wr.DailyOtAfterMin = 480; wr.WeeklyOtAfterMin = 2880; wr.MaxOtDailyMin = 120;
                wr.OtRate = 1.25M; wr.OtNightRate = 1.5M; wr.RestDayRate = 1.5M; wr.HolidayRate = 1.5M;
                wr.NightFrom = 22 * 60; wr.NightTo = 4 * 60;
                wr.MinBreakMin = 60; wr.MinBreakAfterMin = 5 * 60; wr.RamadanReduceMin = 2 * 60;
            } else {
                wr.DailyOtAfterMin = 480; wr.WeeklyOtAfterMin = 2880; wr.MaxOtDailyMin = 120;
                wr.OtRate = 1.35M; wr.OtNightRate = 1.7M; wr.RestDayRate = 2M; wr.HolidayRate = 2M;
                // 19:00 to 07:00, written as 1140 and 420 minutes, again wrapping past midnight.
                wr.NightFrom = 19 * 60; wr.NightTo = 7 * 60;
                wr.MinBreakMin = 60; wr.MinBreakAfterMin = 5 * 60; wr.RamadanReduceMin = 60;
            }
            // The periods come from the country's pack and are added to the list Defaults has just
            // created.
            foreach (var p in HrPack.Of(wr.Country).Ramadan) wr.Ramadan.Add(p);
            return wr;
        }

        /// <summary>
        /// Rounds to the nearest multiple of RoundTo, with ties going up. With 15, 37 gives 30 and
        /// 38 gives 45; with 10, 25 gives 30. Decimal division keeps the fraction that int division
        /// would drop.
        /// </summary>
        public int Round(int minutes)
        {
            if (RoundTo <= 0) return minutes;
            return (int)Math.Round((decimal)minutes / RoundTo, 0, MidpointRounding.AwayFromZero) * RoundTo;
        }

        /// <summary>
        /// The key names match the ones From reads, so a saved object loads back into the same
        /// settings.
        /// </summary>
        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("grace", Grace).Set("early_grace", EarlyGrace)
                .Set("early", EarlyAction).Set("absent", AbsentAction)
                .Set("min_break", MinBreakMin).Set("min_break_after", MinBreakAfterMin)
                .Set("auto_break", AutoBreakMin).Set("auto_break_after", AutoBreakAfterMin)
                .Set("round", RoundTo).Set("ot_daily", DailyOtAfterMin).Set("ot_weekly", WeeklyOtAfterMin)
                .Set("ot_max", MaxOtDailyMin).Set("ot_rate", OtRate).Set("ot_night_rate", OtNightRate)
                .Set("rest_rate", RestDayRate).Set("holiday_rate", HolidayRate)
                .Set("night_from", NightFrom).Set("night_to", NightTo).Set("toil", Toil)
                .Set("ramadan_reduce", RamadanReduceMin);
            var bands = new List<object>();
            foreach (var b in LateBands) bands.Add(b.ToJson());
            o.Set("late", bands);
            var ram = new List<object>();
            foreach (var r in Ramadan) ram.Add(r.ToJson());
            o.Set("ramadan", ram);
            return o;
        }

        /// <summary>
        /// Never starts empty: blank text, unparsable text or a non-object all return the plain
        /// country defaults. Each key that is present then replaces its default only after passing
        /// its type and range check.
        /// </summary>
        public static WorkRules From(string json, string country)
        {
            var wr = Defaults(country);
            if (string.IsNullOrWhiteSpace(json)) return wr;
            object o;
            // Only FormatException is caught here; it is how JsonText.Parse is expected to report
            // bad text.
            try { o = JsonText.Parse(json); } catch (FormatException) { return wr; }
            if (!(o is Dictionary<string, object>)) return wr;
            // Only a value JsonText.Get returns as a long counts; anything else keeps the default.
            // Grace 500 is clamped to 120, and -3 becomes 0.
            Func<string, int, int, int, int> num = (k, def, min, max) => {
                var v = JsonText.Get(o, k);
                // The clamp is done in long before the cast, so a huge number cannot overflow int.
                return v is long ? (int)Math.Max(min, Math.Min(max, (long)v)) : def;
            };
            // Unlike num, this also accepts decimal and double values. They are read through
            // JsonText.Dec and clamped to 1..5, so 0.8 becomes 1 and 7 becomes 5.
            Func<string, decimal, decimal> rate = (k, def) => {
                // a multiplier below 1 would be a rebate, not pay
                var v = JsonText.Get(o, k);
                return v is decimal || v is long || v is double
                    ? Math.Max(1M, Math.Min(5M, JsonText.Dec(o, k))) : def;
            };
            wr.Grace = num("grace", wr.Grace, 0, 120);
            wr.EarlyGrace = num("early_grace", wr.EarlyGrace, 0, 120);
            var early = JsonText.Str(o, "early"); if (early == "warn" || early == "deduct") wr.EarlyAction = early;
            var absent = JsonText.Str(o, "absent"); if (absent == "warn" || absent == "deduct") wr.AbsentAction = absent;
            wr.MinBreakMin = num("min_break", wr.MinBreakMin, 0, 240);
            wr.MinBreakAfterMin = num("min_break_after", wr.MinBreakAfterMin, 60, 720);
            wr.AutoBreakMin = num("auto_break", wr.AutoBreakMin, 0, 120);
            wr.AutoBreakAfterMin = num("auto_break_after", wr.AutoBreakAfterMin, 60, 720);
            // Clamped to 0..30 first and then limited to the allowed steps: 20 becomes 0, while 45
            // is first clamped to 30 and so is kept as 30.
            var round = num("round", wr.RoundTo, 0, 30);
            wr.RoundTo = round == 5 || round == 10 || round == 15 || round == 30 ? round : 0;
            wr.DailyOtAfterMin = num("ot_daily", wr.DailyOtAfterMin, 0, 960);
            wr.WeeklyOtAfterMin = num("ot_weekly", wr.WeeklyOtAfterMin, 0, 4800);
            wr.MaxOtDailyMin = num("ot_max", wr.MaxOtDailyMin, 0, 480);
            wr.OtRate = rate("ot_rate", wr.OtRate);
            wr.OtNightRate = rate("ot_night_rate", wr.OtNightRate);
            wr.RestDayRate = rate("rest_rate", wr.RestDayRate);
            wr.HolidayRate = rate("holiday_rate", wr.HolidayRate);
            // Both ends are limited to a minute of the day, 0..1439.
            wr.NightFrom = num("night_from", wr.NightFrom, 0, 24 * 60 - 1);
            wr.NightTo = num("night_to", wr.NightTo, 0, 24 * 60 - 1);
            // Only a real JSON boolean changes Toil. A string "true" is ignored.
            if (JsonText.Get(o, "toil") is bool tn) wr.Toil = tn;
            wr.RamadanReduceMin = num("ramadan_reduce", wr.RamadanReduceMin, 0, 240);
            // Each list is only read when present: an older system sends none, and must not
            // erase the period set the country was read from.
            if (JsonText.Get(o, "late") is List<object> lb) {
                // A present but empty list clears every band, after which BandOf returns null for
                // any lateness. Entries that LateBand.FromJson rejects are skipped.
                wr.LateBands.Clear();
                foreach (var bo in lb) { var band = LateBand.FromJson(bo); if (band != null && wr.LateBands.Count < 8) wr.LateBands.Add(band); }
            }
            if (JsonText.Get(o, "ramadan") is List<object> pl) {
                // Same replace-when-present rule as the bands, with up to 20 periods.
                wr.Ramadan.Clear();
                foreach (var po in pl) { var p = DateRange.FromJson(po); if (p != null && wr.Ramadan.Count < 20) wr.Ramadan.Add(p); }
            }
            return wr;
        }

        /// <summary>
        /// Returns null when the text is acceptable, including blank text, which From reads as the
        /// defaults. Otherwise it returns a short description of what was expected. Values are not
        /// checked here, because From clamps them.
        /// </summary>
        public static string Invalid(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonText.Parse(json) is Dictionary<string, object> ? null : "a JSON object"; }
            catch (FormatException) { return "a JSON object"; }
        }
    }

    /// <summary>A private link an employee opens without an account. The token travels in the
    /// address, and only its hash is stored: a leaked database yields nothing to reuse.</summary>
    public sealed class SelfLink
    {
        /// <summary>
        /// Hash holds HashOf(token), never the token itself. A non-empty Revoked marks the link
        /// dead.
        /// </summary>
        public string Id = "", Staff = "", Hash = "", Created = "", By = "", Revoked = "", LastUsed = "";
        public int Uses = 0;
        public string Lang = "";
        /// <summary>What the link is for, free text by staff, used to tell links apart.</summary>
        public string Label = "";
        /// <summary>What the link is good for. Empty for an ordinary employee link, <see cref="KindWhatsApp"/>
        /// for the one the messaging account uses.</summary>
        public string Kind = "";
        /// <summary>
        /// FromJson maps any stored kind other than this one to "", the ordinary link.
        /// </summary>
        public const string KindWhatsApp = "wa";

        public bool Live { get { return Revoked.Length == 0; } }

        /// <summary>A fresh token, 32 characters of unambiguous letters and digits.</summary>
        public static string NewToken()
        {
            // One random byte per output character, drawn from the platform's cryptographic
            // generator.
            var b = new byte[32];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            var sb = new StringBuilder(32);
            // The 30 characters leave out i, l, o, u, 0 and 1.
            const string alphabet = "abcdefghjkmnpqrstvwxyz23456789";
            // Each byte's remainder modulo 30 picks the character.
            for (int i = 0; i < 32; i++) sb.Append(alphabet[b[i] % alphabet.Length]);
            return sb.ToString();
        }

        /// <summary>
        /// The fixed "hr-self|" prefix keeps these hashes apart from other values hashed the same
        /// way. Trimming lets a token pasted with surrounding spaces match, and null hashes like
        /// the empty string.
        /// </summary>
        public static string HashOf(string token)
        {
            return TillSigning.Sha256Hex(Encoding.UTF8.GetBytes("hr-self|" + (token ?? "").Trim()));
        }

        /// <summary>Enough of a token to tell it from anything else typed into the box.</summary>
        public static bool LooksLikeToken(string token)
        {
            // This checks shape only, not whether a link exists. Any lowercase letter passes,
            // including those the alphabet leaves out, as does any digit from 2 to 9.
            var t = (token ?? "").Trim();
            if (t.Length != 32) return false;
            foreach (char c in t)
                if (!(c >= 'a' && c <= 'z') && !(c >= '2' && c <= '9')) return false;
            return true;
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("hash", Hash)
                .Set("created", Created).Set("by", By).Set("revoked", Revoked)
                .Set("last_used", LastUsed).Set("uses", Uses).Set("lang", Lang).Set("label", Label)
                .Set("kind", Kind);
        }

        public static SelfLink FromJson(object o)
        {
            // No validation happens on load, apart from the kind being reduced to "wa" or empty.
            return new SelfLink {
                Id = JsonText.Str(o, "id"), Staff = JsonText.Str(o, "staff"), Hash = JsonText.Str(o, "hash"),
                Created = JsonText.Str(o, "created"), By = JsonText.Str(o, "by"),
                Revoked = JsonText.Str(o, "revoked"), LastUsed = JsonText.Str(o, "last_used"),
                Uses = JsonText.Int(o, "uses", 0), Lang = JsonText.Str(o, "lang"), Label = JsonText.Str(o, "label"),
                Kind = JsonText.Str(o, "kind") == KindWhatsApp ? KindWhatsApp : ""
            };
        }
    }

    /// <summary>A request an employee makes without going through a manager's transaction screen.</summary>
    public sealed class HrRequest
    {
        public string Id = "";
        public string Kind = "";
        public string Staff = "", Name = "", Branch = "", Text = "", Day = "";
        public const string Advance = "advance", Letter = "letter", Expense = "expense", Correction = "correction", Punch = "punch";
        public static readonly string[] Kinds = { Advance, Letter, Expense, Correction, Punch };
        public static readonly string[] LetterKinds = { "salary", "employment", "noc", "experience" };
        public const int MaxText = 600;
        public string Status = Pending;
        /// <summary>
        /// Check requires a positive amount for advances and expenses. Other kinds may leave it at
        /// zero.
        /// </summary>
        public long Amount = 0;
        /// <summary>The sub-type of a letter, and the claim a correction refers to ("in" or "out").</summary>
        public string What = "";
        public string File = "";
        public string By = "", At = "", DecidedBy = "", DecidedAt = "", Note = "", EscalatedAt = "";
        public const string RepayPayroll = "payroll", RepayCash = "cash";
        /// <summary>How an advance is taken back: a deduction off a payslip, or cash the employee
        /// hands back at the till. Left empty the decider chooses.</summary>
        public string Repay = "";
        public const string Pending = "pending", Approved = "approved", Refused = "refused", Cancelled = "cancelled";
        /// <summary>
        /// Only a pending request is live. Approved, refused and cancelled ones are settled.
        /// </summary>
        public bool Live { get { return Status == Pending; } }
        public bool Escalated { get { return EscalatedAt.Length > 0; } }

        /// <summary>Kinds that may be decided in bulk. Money requests are reviewed one by one.</summary>
        public bool BulkSafe { get { return Kind == Letter || Kind == Correction || Kind == Punch; } }

        /// <summary>
        /// Returns the error key of the first rule that fails, or "" when the request is valid. The
        /// kind is checked first, so an unknown kind never reaches the per-kind checks.
        /// </summary>
        public string Check()
        {
            if (Array.IndexOf(Kinds, Kind) < 0) return "hr_err_req_kind";
            if (Staff.Length == 0) return "hr_err_unknown_staff";
            if (Kind == Advance || Kind == Expense) { if (Amount <= 0) return "hr_err_amount"; }
            if (Kind == Letter && Array.IndexOf(LetterKinds, What) < 0) return "hr_err_req_letter";
            if (Kind == Punch && What != "in" && What != "out") return "hr_err_req_punch";
            // A punch request must name a day that HrKeys.ParseDay can read. An unreadable day
            // yields DateTime.MinValue.
            if (Kind == Punch && HrKeys.ParseDay(Day) == DateTime.MinValue) return "hr_err_day";
            if (Kind == Correction || Kind == Punch) { if (Text.Trim().Length == 0) return "hr_err_req_text"; }
            return "";
        }

        /// <summary>Past a stage's age, counted in days since it was filed. Zero disables it.</summary>
        public bool Overdue(DateTime today, int days)
        {
            // Settled requests, a zero or negative limit, and an unreadable filing stamp all count
            // as not overdue.
            if (!Live || days <= 0) return false;
            DateTimeOffset at;
            if (!Stamps.TryParseIso(At, out at)) return false;
            // Counted from the start of the filing day. Filed on the 1st and checked on the 4th
            // gives 3 days, so a limit of 3 is reached. Any time of day on today adds a fraction.
            return (today - at.Date).TotalDays >= days;
        }

        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("staff", Staff).Set("name", Name)
                .Set("branch", Branch).Set("text", Text).Set("day", Day)
                .Set("status", Status).Set("amount", Amount).Set("what", What)
                .Set("by", By).Set("at", At).Set("decided_by", DecidedBy).Set("decided_at", DecidedAt).Set("note", Note);
            // These three are written only when set, which keeps ordinary records shorter.
            if (File.Length > 0) o.Set("file", File);
            if (EscalatedAt.Length > 0) o.Set("escalated_at", EscalatedAt);
            if (Repay.Length > 0) o.Set("repay", Repay);
            return o;
        }

        /// <summary>
        /// Loads fields as stored, with no Check, so an invalid stored record stays invalid.
        /// </summary>
        public static HrRequest FromJson(object o)
        {
            return new HrRequest {
                Id = JsonText.Str(o, "id"), Kind = JsonText.Str(o, "kind"), Staff = JsonText.Str(o, "staff"),
                Name = JsonText.Str(o, "name"), Branch = JsonText.Str(o, "branch"), Text = JsonText.Str(o, "text"),
                Day = JsonText.Str(o, "day"),
                Status = JsonText.Str(o, "status"), Amount = JsonText.Long(o, "amount"), What = JsonText.Str(o, "what"),
                File = JsonText.Str(o, "file"), By = JsonText.Str(o, "by"), At = JsonText.Str(o, "at"),
                DecidedBy = JsonText.Str(o, "decided_by"), DecidedAt = JsonText.Str(o, "decided_at"),
                Note = JsonText.Str(o, "note"), EscalatedAt = JsonText.Str(o, "escalated_at"), Repay = JsonText.Str(o, "repay")
            };
        }
    }

    /// <summary>One row of the manager's approvals inbox.</summary>
    public sealed class InboxItem
    {
        /// <summary>
        /// Holds one of the Src* constants below.
        /// </summary>
        public string Source = "";   // leave | request | shift | punch
        public string Id = "";
        public string Kind = "";
        public string Staff = "", Name = "", Branch = "", At = "", Summary = "", Link = "";
        /// <summary>Minor currency units where one is at stake, 0 otherwise (a leave is in days).</summary>
        public long Amount = 0;
        /// <summary>
        /// A leave's length. Amount stays 0 for leave.
        /// </summary>
        public decimal Days = 0;
        public bool BulkSafe = false;
        public bool Escalated = false;
        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("source", Source).Set("id", Id).Set("kind", Kind).Set("staff", Staff)
                .Set("name", Name).Set("branch", Branch).Set("at", At).Set("summary", Summary).Set("link", Link)
                .Set("amount", Amount).Set("days", Days).Set("bulk", BulkSafe).Set("escalated", Escalated);
        }
        public const string SrcLeave = "leave", SrcShift = "shift", SrcRequest = "request", SrcPunch = "punch";
    }

    /// <summary>Handing one's own decisions on to a stand-in while away, keyed by the person who is away.</summary>
    public sealed class HrDelegation
    {
        public string From = "";
        public string To = "";
        /// <summary>The last day it applies, as YYYYMMDD. Empty while it stands.</summary>
        public string Until = "";
        /// <summary>
        /// Expects one object keyed by the person away, whose values hold "to" and "until".
        /// Non-object values are skipped, and blank, malformed or non-object text gives an empty
        /// list.
        /// </summary>
        public static List<HrDelegation> Parse(string json)
        {
            var l = new List<HrDelegation>();
            if (string.IsNullOrWhiteSpace(json)) return l;
            Dictionary<string, object> o;
            try { o = JsonText.Parse(json) as Dictionary<string, object>; } catch (FormatException) { return l; }
            if (o == null) return l;
            foreach (var kv in o) {
                var d = kv.Value as Dictionary<string, object>;
                if (d != null) l.Add(new HrDelegation { From = kv.Key, To = JsonText.Str(d, "to"), Until = JsonText.Str(d, "until") });
            }
            return l;
        }
        /// <summary>
        /// Entries missing either person are dropped, so writing and parsing again can return fewer
        /// entries.
        /// </summary>
        public static string Write(List<HrDelegation> l)
        {
            var o = JsonText.Obj();
            foreach (var d in l ?? new List<HrDelegation>())
                if (d.From.Length > 0 && d.To.Length > 0) o.Set(d.From, JsonText.Obj().Set("to", d.To).Set("until", d.Until));
            return JsonText.Write(o);
        }
        /// <summary>Who this user may act as, right now.</summary>
        public static List<string> ActingFor(List<HrDelegation> l, string user, DateTime today)
        {
            // Lists everyone who has handed their decisions to this user. A self-delegation is
            // ignored.
            var who = new List<string>();
            foreach (var d in l ?? new List<HrDelegation>()) {
                if (d.To != user || d.From == user) continue;
                DateTime until = HrKeys.ParseDay(d.Until);
                // An empty or unreadable Until parses to MinValue and never expires. On the Until
                // day itself the delegation still applies; it is skipped only from the next day.
                if (until != DateTime.MinValue && until < today) continue;
                who.Add(d.From);
            }
            return who;
        }
        /// <summary>The person allowed to decide for <paramref name="user"/> right now.</summary>
        public static string DeciderFor(List<HrDelegation> l, string user, DateTime today)
        {
            // The first unexpired delegation from this user wins, and its target is returned
            // without following it further: if A hands to B and B to C, A's decider is B.
            foreach (var d in l ?? new List<HrDelegation>()) {
                if (d.From != user) continue;
                DateTime until = HrKeys.ParseDay(d.Until);
                if (until != DateTime.MinValue && until < today) continue;
                return d.To;
            }
            // With no live delegation the user decides for themselves.
            return user;
        }
    }

    /// <summary>A notice from management, to everyone, to one branch or to one role.</summary>
    public sealed class Announcement
    {
        public string Id = "";
        public string Title = "";
        public string Text = "";
        /// <summary>
        /// Either "all", "branch:" followed by a branch, or "role:" followed by a role name; Check
        /// rejects anything else.
        /// </summary>
        public string To = "all";
        public string By = "";
        public string At = "";
        public string Expires = ""; // YYYYMMDD, empty keeps it until removed
        public bool Pinned = false;
        public const string ToAll = "all";
        public const int MaxTitle = 80, MaxText = 2000;
        /// <summary>
        /// Loaded from the stored "reads" object and written back unchanged by ToJson; keys compare
        /// ordinally.
        /// </summary>
        public readonly Dictionary<string, string> Reads = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Check()
        {
            if (Title.Trim().Length == 0) return "hr_err_ann_title";
            if (Text.Trim().Length == 0) return "hr_err_ann_text";
            if (To != ToAll && !To.StartsWith("branch:", StringComparison.Ordinal)
                && !To.StartsWith("role:", StringComparison.Ordinal)) return "hr_err_ann_to";
            // An empty expiry is allowed. A non-empty one must be a readable day.
            if (Expires.Length > 0 && HrKeys.ParseDay(Expires) == DateTime.MinValue) return "hr_err_day";
            return "";
        }
        public bool Expired(DateTime today)
        {
            // Empty or unreadable means never expired. The expiry day itself still counts as
            // current.
            DateTime d = HrKeys.ParseDay(Expires);
            return d != DateTime.MinValue && d < today;
        }
        /// <summary>Whether someone should see it: everyone, their branch, or their role.</summary>
        public bool Targets(StaffMember m, string branch)
        {
            if (To == ToAll) return true;
            // Seven characters skip the "branch:" prefix, and the rest must equal the branch
            // exactly. A null branch is compared as "".
            if (To.StartsWith("branch:", StringComparison.Ordinal)) return To.Substring(7) == (branch ?? "");
            if (To.StartsWith("role:", StringComparison.Ordinal))
                return string.Equals(To.Substring(5), m != null ? m.Role : "", StringComparison.OrdinalIgnoreCase);
            // Reached only by a stored target Check would have refused, and such a notice reaches
            // no one.
            return false;
        }
        public JsonObj ToJson()
        {
            var reads = JsonText.Obj();
            foreach (var kv in Reads) reads.Set(kv.Key, kv.Value);
            return JsonText.Obj().Set("id", Id).Set("title", Title).Set("text", Text).Set("to", To)
                .Set("by", By).Set("at", At).Set("expires", Expires).Set("pinned", Pinned).Set("reads", reads);
        }
        public static Announcement FromJson(object o)
        {
            var a = new Announcement {
                Id = JsonText.Str(o, "id"), Title = JsonText.Str(o, "title"), Text = JsonText.Str(o, "text"),
                To = JsonText.Str(o, "to"), By = JsonText.Str(o, "by"), At = JsonText.Str(o, "at"),
                Expires = JsonText.Str(o, "expires"), Pinned = JsonText.Bool(o, "pinned")
            };
            // A stored notice with no target goes to everyone.
            if (a.To.Length == 0) a.To = ToAll;
            var r = JsonText.Get(o, "reads") as Dictionary<string, object>;
            // Read values that are not strings are kept as "".
            if (r != null) foreach (var kv in r) a.Reads[kv.Key] = kv.Value as string ?? "";
            return a;
        }
    }

    /// <summary>One box of the organisation structure: "dept" is a department, "pos" a position.</summary>
    public sealed class OrgUnit
    {
        public const string Dept = "dept", Position = "pos";
        public string Id = "";
        public string Kind = Dept;
        public string Name = "";
        public string Parent = "";
        public string Head = "";
        /// <summary>
        /// Used as the sort position among siblings; defaults to 0 on load.
        /// </summary>
        public int Order = 0;
        public bool Active = true;
        public const int MaxName = 60;
        public string Check()
        {
            if (Kind != Dept && Kind != Position) return "hr_err_org_kind";
            if (Name.Trim().Length == 0) return "hr_err_org_name";
            return "";
        }
        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("name", Name).Set("parent", Parent)
                .Set("head", Head).Set("order", Order).Set("active", Active);
        }
        /// <summary>
        /// Active defaults to true when the stored object has no "active" key.
        /// </summary>
        public static OrgUnit FromJson(object o)
        {
            return new OrgUnit {
                Id = JsonText.Str(o, "id"), Kind = JsonText.Str(o, "kind"), Name = JsonText.Str(o, "name"),
                Parent = JsonText.Str(o, "parent"), Head = JsonText.Str(o, "head"),
                Order = JsonText.Int(o, "order", 0), Active = JsonText.Bool(o, "active", true)
            };
        }
    }

    /// <summary>One box of the drawn chart, with its depth and the width of its subtree laid out.</summary>
    public sealed class OrgNode
    {
        public string Id = "";
        public string Name = "";
        public string Title = "";
        public string Manager = "";
        public string Dept = "";
        /// <summary>
        /// Cleared and refilled by OrgChart.Build on each call.
        /// </summary>
        public readonly List<OrgNode> Reports = new List<OrgNode>();
        public int Depth = 0;
        /// <summary>
        /// X is the left edge of this node's own box, and Width is the span its whole subtree
        /// takes.
        /// </summary>
        public int X = 0;
        public int Width = 0;
    }

    /// <summary>Reporting lines laid out as a tree, so the same layout serves the screen, the SVG and the print.</summary>
    public static class OrgChart
    {
        /// <summary>
        /// Box size and gaps in SVG user units, shared by the layout and the drawing.
        /// </summary>
        public const int BoxW = 150, BoxH = 48, GapX = 16, GapY = 40;

        /// <summary>
        /// Works on the given nodes in place: it clears and relinks Reports and sets Depth, Width
        /// and X. Roots come back in input order. With a duplicate Id, the last node in the list is
        /// the one looked up as a manager.
        /// </summary>
        public static List<OrgNode> Build(List<OrgNode> people)
        {
            var by = new Dictionary<string, OrgNode>(StringComparer.Ordinal);
            foreach (var p in people) { p.Reports.Clear(); by[p.Id] = p; }
            var roots = new List<OrgNode>();
            foreach (var p in people) {
                OrgNode parent;
                // A node becomes a root when it has no manager, manages itself, names an unknown
                // manager, or would close a loop under that manager.
                if (p.Manager.Length == 0 || p.Manager == p.Id || !by.TryGetValue(p.Manager, out parent) || Ancestor(by, parent, p.Id))
                    roots.Add(p);
                else
                    parent.Reports.Add(p);
            }
            // Every width must be known before Place runs, because each parent centres itself over
            // its children's widths.
            foreach (var r in roots) Measure(r, 0);
            int x = 0;
            // Roots sit side by side, GapX apart.
            foreach (var r in roots) { Place(r, x); x += r.Width + GapX; }
            return roots;
        }

        // A people file saved before the rule went in can already contain a loop between two
        // people, and building a tree over one sends the layout round it forever. A manager
        // counted back to their own subtree is promoted to a root instead of taking the page
        // down; the next save will not let it happen again.
        private static bool Ancestor(Dictionary<string, OrgNode> by, OrgNode from, string id)
        {
            // Walks up from the would-be parent. The seen set ends the walk on a loop that does
            // not pass through id. With A managed by B and B managed by A, each finds the other's
            // manager is itself, so both become roots.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var cur = from; cur != null && seen.Add(cur.Id); cur = cur.Manager.Length > 0 && by.TryGetValue(cur.Manager, out OrgNode up) ? up : null)
                if (cur.Manager == id) return true;
            return false;
        }

        /// <summary>
        /// A leaf is one box wide. A parent spans its children plus the gaps between them, and at
        /// least one box: two leaves give 150 + 16 + 150 = 316.
        /// </summary>
        private static void Measure(OrgNode n, int depth)
        {
            n.Depth = depth;
            if (n.Reports.Count == 0) { n.Width = BoxW; return; }
            int w = 0;
            foreach (var c in n.Reports) { Measure(c, depth + 1); w += c.Width + GapX; }
            n.Width = Math.Max(BoxW, w - GapX);
        }

        private static void Place(OrgNode n, int x)
        {
            // Centres the box over its subtree: a width of 316 puts X at x + 83. Children are then
            // placed left to right from the subtree's left edge.
            n.X = x + (n.Width - BoxW) / 2;
            int cx = x;
            foreach (var c in n.Reports) { Place(c, cx); cx += c.Width + GapX; }
        }

        /// <summary>The chart drawn as one standalone SVG, for the print and for anyone who wants the file.</summary>
        public static string Svg(List<OrgNode> roots, string font = "sans-serif")
        {
            // Reads Width and Depth set by Build. One level below the roots gives a height of 2 ×
            // 88 − 40 = 136.
            int w = 0, deep = 0;
            foreach (var r in roots) { w += r.Width + GapX; deep = Math.Max(deep, Deepest(r)); }
            w = Math.Max(BoxW, w - GapX);
            int h = (deep + 1) * (BoxH + GapY) - GapY;
            var sb = new StringBuilder();
            // The extra 2 units and the viewBox offset of −1 leave room for strokes on the outer
            // edges.
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(w + 2).Append("\" height=\"").Append(h + 2)
              .Append("\" viewBox=\"-1 -1 ").Append(w + 2).Append(' ').Append(h + 2).Append("\" font-family=\"").Append(Esc(font))
              .Append("\" font-size=\"12\">\n");
            foreach (var r in roots) Draw(sb, r);
            sb.Append("</svg>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the largest Depth in the subtree, which sizes the SVG's height.
        /// </summary>
        private static int Deepest(OrgNode n)
        {
            int d = n.Depth;
            foreach (var c in n.Reports) d = Math.Max(d, Deepest(c));
            return d;
        }

        private static void Draw(StringBuilder sb, OrgNode n)
        {
            int y = n.Depth * (BoxH + GapY);
            sb.Append("<g data-org=\"").Append(Esc(n.Id)).Append("\"><rect x=\"").Append(n.X).Append("\" y=\"").Append(y)
              .Append("\" width=\"").Append(BoxW).Append("\" height=\"").Append(BoxH).Append("\" rx=\"6\" fill=\"#fff\" stroke=\"#8a8f98\"/>");
            // The name sits 20 units below the box top and the title 37 below it, each cut to fit
            // one line.
            sb.Append("<text x=\"").Append(n.X + BoxW / 2).Append("\" y=\"").Append(y + 20).Append("\" text-anchor=\"middle\" font-weight=\"bold\">")
              .Append(Esc(Cut(n.Name, 22))).Append("</text>");
            if (n.Title.Length > 0)
                sb.Append("<text x=\"").Append(n.X + BoxW / 2).Append("\" y=\"").Append(y + 37).Append("\" text-anchor=\"middle\" fill=\"#555\">")
                  .Append(Esc(Cut(n.Title, 24))).Append("</text>");
            sb.Append("</g>\n");
            foreach (var c in n.Reports) {
                int cy = c.Depth * (BoxH + GapY);
                // The connector drops from the parent's bottom centre to halfway down the gap,
                // runs across, then drops to the child's top.
                int x1 = n.X + BoxW / 2, y1 = y + BoxH;
                int x2 = c.X + BoxW / 2, mid = y1 + GapY / 2;
                sb.Append("<path d=\"M").Append(x1).Append(' ').Append(y1).Append(" V").Append(mid).Append(" H").Append(x2).Append(" V").Append(cy)
                  .Append("\" fill=\"none\" stroke=\"#8a8f98\"/>\n");
                Draw(sb, c);
            }
        }

        /// <summary>
        /// Keeps n − 1 characters and adds an ellipsis, so a cut string is exactly n characters;
        /// null becomes "".
        /// </summary>
        private static string Cut(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n - 1) + "…"; }
        /// <summary>
        /// The ampersand is replaced first, so the entities added afterwards are not escaped a
        /// second time.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
    }

    /// <summary>Who came in and who left, over a span, against the average headcount.</summary>
    public sealed class TurnoverRow
    {
        public string From = "", To = "";
        public int Start, End;            // YYYYMMDD bounds of the slice this row covers
        public int Joiners;
        public int Leavers;
        public decimal Average;           // mean headcount over the slice
        public decimal Rate;              // leavers, as a percentage of the average
        public JsonObj ToJson()
        {
            // Average and Rate are written as invariant-culture text with at most two decimals, so
            // 10 becomes "10" and 12.5 stays "12.5".
            return JsonText.Obj().Set("from", From).Set("to", To).Set("start", Start).Set("end", End)
                .Set("joiners", Joiners).Set("leavers", Leavers)
                .Set("average", Average.ToString("0.##", CultureInfo.InvariantCulture))
                .Set("rate", Rate.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}
