using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Outstanding-debt reminders.
    ///
    /// Work queue, not a mailer: what is queued only identifies who could be
    /// asked (phone, email), while amount/tone/stage are decided again from
    /// the account, the profile and the settings.
    /// </summary>
    public static class RemRules
    {
        /// <summary>
        /// What is due for this customer today, or null.
        ///
        /// Overdue wins over an invoice that falls due today. The stage is
        /// overdue, or a broken promise, never "due", when anything is past
        /// due at all.
        ///
        /// The cadence is the gap since the last reminder, or, before the
        /// first one, the age of the oldest overdue amount.
        /// </summary>
        public static RemDue Due(RemAccount a, RemProfile p, RemSettings s, DateTime today)
        {
            if (a == null || s == null || !s.On || !s.Auto) return null;
            if (p == null) p = new RemProfile { Customer = a.Customer };
            if (p.OptOut) return null;

            var day = today.Date;
            if (a.Owed <= 0 || a.Owed < s.Min) return null;
            // Last is stored as a date string and compared as a date, so one reminder per calendar
            // day is the most this ever yields, whatever the stage.
            if (p.Last.Length > 0 && p.LastDate >= day) return null;
            // A snooze holds through its own day: a snooze until today still returns null, and the
            // queue resumes the day after.
            if (p.SnoozeUntil.Length > 0 && Fmt.ParseDate(p.SnoozeUntil) >= day) return null;

            // Nth counts the reminder about to go out, so the first one is 1.
            var nth = p.Count + 1;

            var d = new RemDue { Owed = a.Owed, Overdue = a.Overdue, Nth = nth };

            // A promise holds the queue until its day; after that, if it was
            // not kept, the customer is reminded of the broken promise.
            if (p.HasPromise)
            {
                var promised = Fmt.ParseDate(p.PromiseDay);
                // Before the promised day, and on it, nothing is due; only the day after a promise
                // can turn it into a broken one.
                if (promised >= day) return null;
                if (PromiseKept(a, p)) return null;
                d.Stage = "promise";
                d.Broken = true;
                // A broken promise is never friendly; it turns final once this reminder would
                // reach the Max setting.
                d.Tone = p.Count + 1 >= s.Max ? "final" : "firm";
                d.Due = promised;
                // A partial pledge is asked for as promised but never above the balance, e.g. a
                // promise of 500 with 300 owed asks for 300.
                d.Amount = p.PromiseAmount > 0 ? Math.Min(p.PromiseAmount, a.Owed) : a.Owed;
                return d;
            }

            // The Max cap is checked after the promise branch, so a broken promise is still
            // reported when the count already sits at Max.
            if (p.Count >= s.Max) return null;

            if (a.Overdue > 0 && a.OldestDue > DateTime.MinValue)
            {
                // The age is whole days since the oldest amount fell due, e.g. 10 days overdue
                // with Every = 7 makes the first reminder due.
                var age = (int)(day - a.OldestDue).TotalDays;
                // Before any reminder, the age of the debt sets the cadence; after one, the gap
                // since the last reminder does.
                var due = p.Last.Length == 0
                    ? age >= s.Every
                    : (day - p.LastDate).TotalDays >= s.Every;
                if (!due) return null;
                d.Stage = "overdue";
                d.Due = a.OldestDue;
                // Only the overdue part is asked for here, not the whole balance.
                d.Amount = a.Overdue;
                // The first overdue reminder is friendly, later ones are firm, and the one that
                // reaches Max is final; with Max = 1 the first one is already final.
                d.Tone = p.Count + 1 >= s.Max ? "final" : p.Count == 0 ? "friendly" : "firm";
                return d;
            }

            // With nothing overdue and no next due date there is nothing to remind about ahead of
            // time.
            if (a.NextDue == DateTime.MinValue) return null;

            if (s.OnDue && a.NextDue == day)
            {
                d.Stage = "due";
                d.Due = day;
                d.Amount = a.DueAmountAt(day);
                d.Tone = "friendly";
                return d;
            }

            if (s.Before > 0)
            {
                // The gap is whole days until the next due date, so the invoice due today (gap 0)
                // never falls in the "before" window.
                var gap = (int)(a.NextDue - day).TotalDays;
                var windowStart = a.NextDue.AddDays(-s.Before);
                // One "before" reminder per window: a reminder sent after windowStart blocks
                // another until the due date, e.g. Before = 3, due on the 10th gives a window from
                // the 7th.
                if (gap > 0 && gap <= s.Before && (p.Last.Length == 0 || p.LastDate < windowStart))
                {
                    d.Stage = "before";
                    d.Due = a.NextDue;
                    d.Amount = a.DueAmountAt(a.NextDue);
                    d.Tone = "friendly";
                    return d;
                }
            }

            return null;
        }

        /// <summary>
        /// A promised day kept by the ledger alone, judged the same way on
        /// the screen and at send time.
        /// </summary>
        public static bool PromiseKept(RemAccount a, RemProfile p)
        {
            if (a == null || p == null || !p.HasPromise) return false;
            // A settled balance counts as kept, whatever was promised.
            if (a.Owed <= 0) return true;
            // Only payments made since the promise count; the baseline removes everything paid
            // before it.
            var paid = a.PaidTotal - p.PromisePaidBase;
            // With no amount promised, any payment since the promise keeps it.
            return p.PromiseAmount > 0 ? paid >= p.PromiseAmount : paid > 0;
        }

        /// <summary>
        /// Brings the profile in line with the ledger: nothing owed means
        /// the reminder count starts over, and a kept promise is cleared, not
        /// left to age into a broken one the day it expires over money
        /// already in the till.
        /// </summary>
        public static bool Tidy(RemAccount a, RemProfile p, DateTime today)
        {
            if (a == null || p == null) return false;
            var changed = false;
            // Only a change is reported, so the caller saves the profile only when something
            // moved.
            if (a.Owed <= 0 && (p.Count > 0 || p.Last.Length > 0))
            {
                p.Count = 0;
                p.Last = ""; p.LastChannel = "";
                changed = true;
            }
            if (p.HasPromise && PromiseKept(a, p))
            {
                ClearPromise(p);
                // Still owing: no reminder on the day the promise was kept.
                if (a.Owed > 0) p.Last = Fmt.Date(today.Date);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Removes a PromiseDay together with its amount and its baseline.
        /// A stale amount and baseline left on the profile would make a later
        /// payment look like a kept promise; either the whole pledge stays
        /// or all of it goes.
        /// </summary>
        public static void ClearPromise(RemProfile p)
        {
            p.PromiseDay = "";
            p.PromiseMade = "";
            p.PromiseAmount = 0;
            p.PromisePaidBase = 0;
        }

        /// <summary>
        /// Records what just went out. The count rises once per day, so a
        /// second record on the same day does not count twice.
        /// </summary>
        public static void Sent(RemProfile p, DateTime today, string channel, RemDue due)
        {
            var day = Fmt.Date(today.Date);
            // Comparing the stored day string makes a repeated "sent" on the same day leave the
            // count alone.
            if (p.Last != day) p.Count++;
            p.Last = day;
            p.LastChannel = channel ?? "";
            if (due != null && due.Broken)
            {
                // This promise is done with whether or not it was kept; the
                // ledger settles that on its own from here.
                ClearPromise(p);
                p.Broken++;
            }
        }

        /// <summary>
        /// Applies one queue entry's outcome to the profile, exactly as the
        /// UI does, so a remote queue and the local one cannot drift apart.
        /// </summary>
        public static string Apply(RemQueueEntry e, RemProfile p, RemAccount a, string outcome, DateTime today, string until, long amount, string by, string at)
        {
            if (e == null || p == null) return "rem_not_found";
            if (e.State != "open") return "rem_invalid";
            var day = today.Date;
            switch (outcome)
            {
                // The queue entry carries only the Broken flag, which is all Sent reads from a
                // due.
                case "sent": Sent(p, day, e.Channel, e.Broken ? new RemDue { Broken = true } : null); break;
                case "snooze":
                    var snoozed = Fmt.ParseDate(until);
                    // An empty or unreadable day means a default snooze of three days.
                    if (snoozed == DateTime.MinValue) snoozed = day.AddDays(3);
                    // A snooze must end after today and at most 90 days out; today itself is
                    // refused.
                    if (snoozed <= day || snoozed > day.AddDays(90)) return "rem_invalid";
                    p.SnoozeUntil = Fmt.Date(snoozed);
                    e.Until = p.SnoozeUntil;
                    break;
                case "promise":
                    var error = Promise(p, a, day, until, amount);
                    if (error != null) return error;
                    e.Until = p.PromiseDay;
                    break;
                case "skip": break;
                default: return "rem_invalid";
            }
            // The outcome is stored only after it succeeded, so a refused one leaves the entry
            // open for another try.
            e.State = outcome;
            e.By = by ?? "";
            e.At = at ?? "";
            return null;
        }

        /// <summary>
        /// Records what the customer promised, with the baseline the ledger
        /// will be judged against. It stops the queue for as long as it
        /// holds; a day already past or outside the horizon is refused.
        /// </summary>
        public static string Promise(RemProfile p, RemAccount a, DateTime today, string day, long amount)
        {
            var when = Fmt.ParseDate(day);
            // Today is accepted as a promised day, up to 180 days out; an amount of 0 means "some
            // payment".
            if (when == DateTime.MinValue || when < today.Date ||
                when > today.Date.AddDays(180) || amount < 0) return "rem_invalid";
            p.PromiseDay = Fmt.Date(when);
            p.PromiseMade = Fmt.Date(today.Date);
            p.PromiseAmount = amount;
            // Without an account the baseline is 0, so the customer's whole paid total counts
            // toward the promise.
            p.PromisePaidBase = a == null ? 0 : a.PaidTotal;
            // A promise replaces any snooze, since it holds the queue itself.
            p.SnoozeUntil = "";
            return null;
        }

        /// <summary>
        /// Channels a customer can be reached by, in order of who to tell
        /// first.
        /// </summary>
        public static List<string> Channels(RemProfile p, string phone, RemSettings s, CountryPack c)
        {
            var list = new List<string>();
            if (s.Email && p != null && !p.EmailOff && EmailOk(p.Email)) list.Add("email");
            // A number is usable once it forms at least 8 characters in international form for the
            // country, or the home one when none is given.
            if (s.WhatsApp && PhoneRules.International(phone ?? "", c ?? CountryPacks.Home).Length >= 8)
                list.Add("whatsapp");
            return list;
        }

        /// <summary>
        /// A syntax check only: delivery is what tells the truth about an
        /// address, and a stricter test here just drops real ones.
        /// </summary>
        public static bool EmailOk(string e)
        {
            var t = (e ?? "").Trim();
            var at = t.IndexOf('@');
            // Needs one '@' not at the start, a dot at least one character after it, no spaces and
            // 5 to 254 characters.
            return t.Length >= 5 && t.Length <= 254 && at > 0 && t.IndexOf('.', at) > at + 1
                && t.IndexOf(' ') < 0 && t.LastIndexOf('@') == at;
        }
    }

    /// <summary>
    /// Whether reminding got money in. The honest measure for a debt
    /// relationship: not who opened a message, but who paid.
    /// </summary>
    public sealed class RemReport
    {
        public DateTime From, To;
        public int Days = 7;
        public long Collected, CollectedCash, CollectedCard, CollectedOther;
        public readonly SortedDictionary<string, long> ByCashier = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public readonly SortedDictionary<string, long> ByDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public int Reminded;
        public int PaidAfter;
        public int Promises, PromisesKept, PromisesBroken;
        public long PaidAfterAmount;

        public sealed class Payment
        {
            public DateTime Day;
            public long Amount;
            public string Customer = "", Tender = "", Cashier = "";
        }

        public sealed class Sent { public DateTime Day; public string Customer = ""; }

        /// <summary>
        /// PAYMENT entries of one credit trail, turned into what Build
        /// reads. The caller supplies how a cashier is found for an entry.
        /// </summary>
        public static List<Payment> PaymentsOf(string customer, IEnumerable<CreditEntry> ledger, Func<CreditEntry, string> cashier)
        {
            var list = new List<Payment>();
            if (ledger == null) return list;
            foreach (var x in ledger)
            {
                if (x == null || x.Type != "PAYMENT") continue;
                list.Add(new Payment { Customer = customer ?? x.CustomerId, Tender = x.Tender ?? "",
                    Cashier = cashier == null ? "" : (cashier(x) ?? ""), Day = x.Time.Date, Amount = InsBook.Minor(x.Amount) });
            }
            return list;
        }

        /// <summary>
        /// Whether reminding got money in. A payment counts as after a
        /// reminder when it came on the reminder's day or within Days days
        /// of it.
        /// </summary>
        public static RemReport Build(DateTime from, DateTime to, int days,
            IEnumerable<Payment> payments, IEnumerable<Sent> reminders, int promises, int kept, int broken)
        {
            // The window is clamped to 1 to 90 days, and the period to whole dates, so times of
            // day never move a boundary.
            var r = new RemReport { From = from.Date, To = to.Date,
                Days = Math.Max(1, Math.Min(90, days)),
                Promises = promises, PromisesKept = kept, PromisesBroken = broken };
            var byCustomer = new Dictionary<string, List<Payment>>(StringComparer.Ordinal);
            if (payments != null) foreach (var p in payments)
            {
                if (p == null) continue;
                List<Payment> list;
                // Every payment is indexed per customer, even outside the period, so a reminder
                // near the end of the period still sees payments that came later.
                if (!byCustomer.TryGetValue(p.Customer ?? "", out list)) byCustomer[p.Customer ?? ""] = list = new List<Payment>();
                list.Add(p);
                if (p.Day.Date < r.From || p.Day.Date > r.To) continue;
                r.Collected += p.Amount;
                // Any tender other than CARD or DEP, including an empty one, counts as cash.
                if (p.Tender == "CARD") r.CollectedCard += p.Amount;
                else if (p.Tender == "DEP") r.CollectedOther += p.Amount;
                else r.CollectedCash += p.Amount;
                long v;
                var cashier = p.Cashier ?? "";
                r.ByCashier.TryGetValue(cashier, out v);
                r.ByCashier[cashier] = v + p.Amount;
                // Day keys use the storage date form, so the sorted dictionary lists days in the
                // order Fmt.Date's strings sort.
                var key = Fmt.Date(p.Day.Date);
                r.ByDay.TryGetValue(key, out v);
                r.ByDay[key] = v + p.Amount;
            }
            if (reminders != null) foreach (var m in reminders)
            {
                // Reminders are filtered by the period but payments after them are not, so a
                // reminder on the last day is still judged over the full window.
                if (m == null || m.Day.Date < r.From || m.Day.Date > r.To) continue;
                r.Reminded++;
                List<Payment> theirs;
                if (!byCustomer.TryGetValue(m.Customer ?? "", out theirs)) continue;
                long after = 0;
                foreach (var p in theirs)
                    if (p.Day.Date >= m.Day.Date && p.Day.Date <= m.Day.Date.AddDays(r.Days)) after += p.Amount;
                if (after > 0) { r.PaidAfter++; r.PaidAfterAmount += after; }
            }
            return r;
        }
    }

    /// <summary>
    /// A reminder the connector may still send, and at what amount.
    /// </summary>
    public sealed class RemDue
    {
        public string Stage = "overdue", Tone = "friendly";
        public DateTime Due;
        public long Amount, Owed, Overdue;
        public bool Broken;
        public int Nth;
    }

    /// <summary>
    /// The operator's reminder settings, read once from the shop settings
    /// store. Every value has a sane default so an install that never opens
    /// the page behaves like one that did, and a value out of range is
    /// corrected on the way in rather than trusted.
    /// </summary>
    public sealed class RemSettings
    {
        public bool On;
        public bool Auto;
        public bool OnDue = true;
        public int Days = 30;
        public int Before = 3, Every = 7, Max = 4;
        public long Limit = -1, Min;
        public int QuietFrom = -1, QuietTo = -1, SendAt = 600;
        public bool Email = true, WhatsApp = true, Block, NudgeTelegram = true, NudgeEmail;
        public string Pay = "";
        public string Lang = "";
        public readonly Dictionary<string, string> Templates = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// "HH:mm" to a minute of the day, or -1 for "not set". 08:00 and
        /// 8:00 both read as the same minute.
        /// </summary>
        public static int Minute(string hhmm)
        {
            TimeSpan t;
            if (string.IsNullOrWhiteSpace(hhmm) ||
                !TimeSpan.TryParseExact(hhmm.Trim(), new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out t) ||
                t.TotalMinutes >= 1440) return -1;
            return (int)t.TotalMinutes;
        }

        /// <summary>
        /// Storage spelling of a minute of the day, "HH:mm", or empty when
        /// not set.
        /// </summary>
        public static string Hhmm(int minute)
        {
            return minute < 0 ? "" : (minute / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minute % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        static int Int(string v, int def, int min, int max)
        {
            int n;
            // Out-of-range numbers are clamped rather than refused, e.g. rem_every = 500 reads as
            // 90; unreadable ones take the default.
            return int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? Math.Max(min, Math.Min(max, n)) : def;
        }

        static long Long(string v, long def)
        {
            long n;
            // Negative or unreadable amounts fall back to the default, so -1 (no limit) cannot be
            // stored directly.
            return long.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0 ? n : def;
        }

        public static RemSettings Read(Func<string, string> get)
        {
            Func<string, string> g = k => (get(k) ?? "").Trim();
            var s = new RemSettings();
            s.On = g("feat_remind") == "1";
            s.Auto = g("rem_auto") == "1";
            s.Days = Int(g("rem_days"), 30, 0, 3650);
            s.Limit = Long(g("rem_limit"), -1);
            s.Block = g("rem_limit_mode") == "block";
            // The payment text is kept untrimmed so its own spacing survives.
            s.Pay = get("rem_pay") ?? "";
            // An empty value gives 3, but an explicit 0 turns the "before" reminder off.
            s.Before = g("rem_before").Length == 0 ? 3 : Int(g("rem_before"), 3, 0, 60);
            s.OnDue = g("rem_on_due") != "0";
            s.Every = Int(g("rem_every"), 7, 1, 90);
            s.Max = Int(g("rem_max"), 4, 1, 30);
            s.Min = Long(g("rem_min"), 0);
            s.QuietFrom = Minute(g("rem_quiet_from"));
            s.QuietTo = Minute(g("rem_quiet_to"));
            var at = Minute(g("rem_send_at"));
            s.SendAt = at < 0 ? 600 : at;
            var ch = g("rem_ch");
            // Once the channel list is set, a channel missing from it is off; only an empty
            // setting keeps both defaults.
            if (ch.Length > 0) { s.Email = Has(ch, "email"); s.WhatsApp = Has(ch, "whatsapp"); }
            var n = g("rem_nudge");
            if (n.Length > 0) { s.NudgeTelegram = Has(n, "telegram"); s.NudgeEmail = Has(n, "email"); }
            s.Lang = g("rem_lang");
            foreach (var tone in RemKeys.Tones)
                foreach (var loc in new[] { "en", "ar", "ar-EG", "hi", "ur", "ml", "bn" })
                {
                    var t = (get(RemKeys.Template(tone, loc)) ?? "").Trim();
                    if (t.Length > 0) s.Templates[tone + "|" + loc] = t;
                }
            return s;
        }

        static bool Has(string list, string v)
        {
            foreach (var x in list.Split(','))
                if (x.Trim() == v) return true;
            return false;
        }

        /// <summary>
        /// Whether a local minute falls in the quiet window. A window that
        /// crosses midnight (21:30 to 09:00) is handled; an unset or empty
        /// window never holds anything back.
        /// </summary>
        public bool QuietAt(int minute)
        {
            if (QuietFrom < 0 || QuietTo < 0 || QuietFrom == QuietTo) return false;
            // From is inclusive and To exclusive: with 21:30 to 09:00, 21:30 is quiet and 09:00 is
            // not.
            return QuietFrom < QuietTo ? minute >= QuietFrom && minute < QuietTo : minute >= QuietFrom || minute < QuietTo;
        }

        /// <summary>
        /// Text the operator wrote for this tone and language, or null when
        /// the built-in one should be used.
        /// </summary>
        public string Custom(string tone, string locale)
        {
            string t;
            return Templates.TryGetValue(tone + "|" + locale, out t) ? t : null;
        }

        /// <summary>
        /// Why one editable value is unacceptable after parsing. The UI uses
        /// this to keep the form open; <see cref="Read"/> stays forgiving.
        /// </summary>
        public static string Invalid(string key, string value)
        {
            var v = (value ?? "").Trim();
            // An empty value is always accepted, since Read then applies the default.
            if (v.Length == 0) return null;
            switch (key)
            {
                case "feat_remind":
                case "rem_auto":
                case "rem_on_due":
                    return v == "0" || v == "1" ? null : "0 or 1";
                case "rem_days":
                    int d;
                    // NumberStyles.None refuses signs and spaces, so a negative number or "+5" is
                    // rejected here though Read would clamp it.
                    return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out d) && d <= 3650 ? null : "a whole number from 0 to 3650";
                case "rem_before":
                    int b;
                    return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out b) && b <= 60 ? null : "a whole number from 0 to 60";
                case "rem_every":
                    int e;
                    return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out e) && e >= 1 && e <= 90 ? null : "a whole number from 1 to 90";
                case "rem_max":
                    int m;
                    return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out m) && m >= 1 && m <= 30 ? null : "a whole number from 1 to 30";
                case "rem_limit":
                case "rem_min":
                    long n;
                    // Any non-negative whole number passes; the form shows a negative limit as
                    // invalid, although -1 is the stored default.
                    return long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? null : "an amount in minor units";
                case "rem_limit_mode":
                    return v == "warn" || v == "block" ? null : "warn or block";
                case "rem_send_at":
                case "rem_quiet_from":
                case "rem_quiet_to":
                    return Minute(v) >= 0 ? null : "a time HH:mm";
                case "rem_pay":
                    return v.Length <= 600 ? null : "at most 600 characters";
                default:
                    if (key.StartsWith("rem_tpl_", StringComparison.Ordinal))
                        return v.Length <= 700 ? null : "at most 700 characters";
                    return null;
            }
        }
    }

    /// <summary>
    /// One customer's standing with reminders. Limit and Days are
    /// per-customer overrides; -1 means use the shop setting. Promises and
    /// snoozes are judged against the ledger, never believed outright.
    /// </summary>
    public sealed class RemProfile
    {
        public string Customer = "", Email = "", Lang = "", Token = "";
        public long Limit = -1;
        public int Days = -1;
        public bool OptOut, EmailOff;
        public int Count;
        public string Last = "";
        public string LastChannel = "";
        public string SnoozeUntil = "";
        public string PromiseDay = "";
        public string PromiseMade = "";
        /// <summary>The amount promised, and the customer's paid total on the
        /// day it was made, so a later payment is judged as progress rather
        /// than against the whole balance.</summary>
        public long PromiseAmount;
        public long PromisePaidBase;
        public int Broken;

        public DateTime LastDate { get { return Fmt.ParseDate(Last); } }
        public bool HasPromise { get { return PromiseDay.Length > 0; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("cid", Customer).Set("email", Email).Set("lang", Lang)
                .Set("limit", Limit).Set("days", Days).Set("opt_out", OptOut).Set("email_off", EmailOff)
                .Set("count", Count).Set("last", Last).Set("last_ch", LastChannel)
                .Set("snooze", SnoozeUntil).Set("promise", PromiseDay).Set("promise_made", PromiseMade)
                .Set("promise_amount", PromiseAmount).Set("promise_base", PromisePaidBase)
                .Set("broken", Broken)
                .Set("token", Token);
        }

        public static RemProfile FromJson(object o, string cid)
        {
            var p = new RemProfile { Customer = cid ?? "" };
            if (o == null) return p;
            p.Email = JsonText.Str(o, "email");
            p.Lang = JsonText.Str(o, "lang");
            p.Limit = JsonText.Long(o, "limit", -1);
            p.Days = JsonText.Int(o, "days", -1);
            p.OptOut = JsonText.Bool(o, "opt_out");
            p.EmailOff = JsonText.Bool(o, "email_off");
            p.Count = JsonText.Int(o, "count", 0);
            p.Last = JsonText.Str(o, "last");
            p.LastChannel = JsonText.Str(o, "last_ch");
            p.SnoozeUntil = JsonText.Str(o, "snooze");
            p.PromiseDay = JsonText.Str(o, "promise");
            p.PromiseMade = JsonText.Str(o, "promise_made");
            p.PromiseAmount = JsonText.Long(o, "promise_amount");
            p.PromisePaidBase = JsonText.Long(o, "promise_base");
            p.Broken = JsonText.Int(o, "broken", 0);
            p.Token = JsonText.Str(o, "token");
            return p;
        }

        /// <summary>
        /// A deep copy read through the ordinary JSON serializer, so the
        /// field list lives in one place.
        /// </summary>
        public RemProfile Copy()
        {
            // The copy goes through the serializer, so a field added without a JSON key would come
            // back with its default.
            return FromJson(JsonText.Parse(JsonText.Write(ToJson())), Customer);
        }

        /// <summary>The limit in force for this customer when a shop setting applies, in minor units.</summary>
        public long LimitOf(RemSettings s) { return Limit >= 0 ? Limit : (s == null ? -1 : s.Limit); }
        /// <summary>
        /// Without settings the day count falls back to 30, the same default RemSettings uses.
        /// </summary>
        public int DaysOf(RemSettings s) { return Days >= 0 ? Days : (s == null ? 30 : s.Days); }
    }

    /// <summary>
    /// One reminder in the work queue, with the outcome recorded on it.
    /// </summary>
    public sealed class RemQueueEntry
    {
        public string Id = "", Day = "", Customer = "", Name = "", Phone = "";
        public string Channel = "whatsapp", Tone = "friendly", Stage = "overdue", Lang = "";
        public long Amount, Overdue;
        public string Due = "", State = "open", By = "", At = "", Until = "", Note = "";
        public bool Broken;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("day", Day).Set("cid", Customer).Set("name", Name)
                .Set("phone", Phone).Set("ch", Channel).Set("tone", Tone).Set("stage", Stage)
                .Set("lang", Lang).Set("amount", Amount).Set("overdue", Overdue).Set("due", Due)
                .Set("state", State).Set("by", By).Set("at", At).Set("until", Until)
                .Set("note", Note).Set("broken", Broken);
        }

        public static RemQueueEntry FromJson(object o)
        {
            if (o == null) return null;
            return new RemQueueEntry
            {
                Id = JsonText.Str(o, "id"), Day = JsonText.Str(o, "day"), Customer = JsonText.Str(o, "cid"),
                Name = JsonText.Str(o, "name"), Phone = JsonText.Str(o, "phone"),
                Channel = JsonText.Str(o, "ch", "whatsapp"), Tone = JsonText.Str(o, "tone", "friendly"),
                Stage = JsonText.Str(o, "stage", "overdue"), Lang = JsonText.Str(o, "lang"),
                Amount = JsonText.Long(o, "amount"), Overdue = JsonText.Long(o, "overdue"),
                Due = JsonText.Str(o, "due"), State = JsonText.Str(o, "state", "open"),
                By = JsonText.Str(o, "by"), At = JsonText.Str(o, "at"), Until = JsonText.Str(o, "until"),
                Note = JsonText.Str(o, "note"), Broken = JsonText.Bool(o, "broken")
            };
        }
    }
}
