using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The arithmetic and the validation of the instalment plan. One place, no IO.
    /// Amounts are integers in minor units, so addition is exact and the instalments
    /// always sum to the plan — the last instalment absorbs the remainder.
    /// </summary>
    public static class InsMath
    {
        /// <summary>
        /// Split <paramref name="amount"/> into <paramref name="n"/> parts, each a whole number of
        /// major units (10^minorDigits minor units) when the amount allows it, otherwise of minor
        /// units. The leftover whole units go to the last parts, and the final part also takes
        /// the remainder below one major unit.
        /// </summary>
        public static long[] Split(long amount, int n, int minorDigits)
        {
            // No parts at all for a zero or negative count, so callers never index into an empty
            // schedule by mistake.
            if (n <= 0) return new long[0];
            var a = new long[n];
            // A zero or negative amount gives n zero parts, not an error.
            if (amount <= 0) return a;
            long major = 1;
            // With minorDigits 0 the loop does not run and major stays 1, so the split is in plain
            // units.
            for (int k = 0; k < minorDigits; k++) major *= 10;
            // Whole major units are used only when every part can get at least one, so 250 minor
            // units over 3 parts falls back to minor units: 83, 83, 84.
            if (major <= 1 || amount < major * n) major = 1;
            long minors = amount / major;
            long cut = amount % major;
            // Example: 1005 over 3 with 2 minor digits gives major 100, minors 10, cut 5, part 3,
            // rem 1, so the parts are 300, 300, 400, and the last then takes the cut: 405. The sum
            // is 1005.
            long part = minors / n, rem = minors % n;
            for (int i = 0; i < n; i++)
                a[i] = (part + (i >= n - rem ? 1 : 0)) * major;
            // The sub-unit remainder is added after the loop so that every part but the last stays
            // a round amount.
            a[n - 1] += cut;
            return a;
        }

        /// <summary>Split with the country's own minor-unit count.</summary>
        public static long[] Split(long amount, int n)
        {
            return Split(amount, n, Host.Country.MinorDigits);
        }

        /// <summary>The due dates that follow <paramref name="first"/>.</summary>
        public static DateTime[] Dues(DateTime first, string every, int n)
        {
            if (n <= 0) return new DateTime[0];
            var d = new DateTime[n];
            for (int i = 0; i < n; i++)
                d[i] = (every == InsKeys.Week) ? first.Date.AddDays(7 * i) : first.Date.AddMonths(i);
            return d;
        }

        /// <summary>
        /// The markup: percent of what the debtor has not yet paid, rounded to a whole unit,
        /// plus a fixed fee. The percent part is 0 when nothing is owed.
        /// </summary>
        public static long Fee(long later, long pctHundredths, long fixedFee)
        {
            // pctHundredths is a percent times 100. 250 on 10000 owed gives 250; 150 on 12345
            // gives 185.175, which rounds to 185. Exact halves round away from zero.
            long pct = (later <= 0 || pctHundredths <= 0) ? 0 :
                (long)Math.Round((decimal)later * pctHundredths / 10000m, 0, MidpointRounding.AwayFromZero);
            // A negative fixed fee counts as 0 and never lowers the markup.
            return Math.Max(0, fixedFee) + pct;
        }

        /// <summary>
        /// Validate an ask against a sale. "" when it is sound, otherwise the error key.
        /// </summary>
        public static string Check(InsAsk a, long total, DateTime saleDay, bool markupAllowed, int maxCount)
        {
            if (a == null) return "ins_err_plan";
            if (total <= 0) return "ins_err_total";
            if (a.Down < 0 || a.DepositTotal < 0) return "ins_err_amount";
            foreach (var d in a.Deposits)
                if (d.Value <= 0 || string.IsNullOrEmpty(d.Key)) return "ins_err_amount";
            // Down payment plus deposits may equal the total, which leaves nothing for later. That
            // is allowed only through the Count == 0 branch below.
            if (a.Down + a.DepositTotal > total) return "ins_err_too_much";
            if (a.Down > 0 && !InsKeys.KnownTender(a.DownTender)) return "ins_err_tender";
            if (a.Count < 0) return "ins_err_count";
            // What is left to pay over time.
            long later = total - a.Down - a.DepositTotal;
            // This branch comes before the nothing-left check, so a sale paid in full with no
            // instalments passes.
            if (a.Count == 0)
            {
                // Zero instalments means "no plan" — only legal without any markup.
                if (a.FeeFixed == 0 && a.FeePct == 0) return "";
                return "ins_err_markup";
            }
            if (later <= 0) return "ins_err_nothing_left";
            // A maxCount of 0 or below still allows one instalment.
            if (a.Count > Math.Max(1, maxCount)) return "ins_err_count";
            if (!InsKeys.KnownEvery(a.Every)) return "ins_err_every";
            DateTime first = Fmt.ParseDate(a.First);
            // The first due date must fall between the sale day and one year after it, inclusive.
            // An unparsable date comes back as MinValue and fails here.
            if (first == DateTime.MinValue || first.Date < saleDay.Date ||
                first.Date > saleDay.Date.AddYears(1)) return "ins_err_first";
            // FeePct is in hundredths of a percent, so 10000 is the 100 % ceiling.
            if (a.FeeFixed < 0 || a.FeePct < 0 || a.FeePct > 10000) return "ins_err_markup";
            if ((a.FeeFixed > 0 || a.FeePct > 0) && !markupAllowed) return "ins_err_markup";
            // Id and token are checked last, so a request with other faults reports those first.
            if (string.IsNullOrEmpty(a.PlanId) || string.IsNullOrEmpty(a.Token)) return "ins_err_plan";
            return "";
        }

        /// <summary>Build the plan from a checked ask. The markup is priced here.</summary>
        public static InsPlan Make(InsAsk a, long total, string customerId, string name, string phone,
                                   string receipt, long receiptNo, DateTimeOffset at, string by, string branch,
                                   int minorDigits)
        {
            if (a == null || a.Count <= 0) return null;
            var p = new InsPlan { Id = a.PlanId, Token = a.Token };
            p.Customer = customerId ?? "";
            p.Name = InsPlan.Cut(name, 80);
            p.Phone = InsPlan.Cut(phone, 40);
            p.Receipt = receipt ?? "";
            p.ReceiptNo = receiptNo;
            p.At = Stamps.Iso(at);
            p.By = by ?? "";
            p.Branch = branch ?? "";
            p.Total = total;
            p.Down = a.Down;
            p.DownTender = a.Down > 0 ? a.DownTender : "";
            p.Deposits = a.DepositTotal;
            p.FeePct = a.FeePct;
            p.FeeFixed = a.FeeFixed;
            p.Every = a.Every;
            p.First = a.First;
            p.Note = a.Note ?? "";
            // Fee must be set before Fill, because Financed, which Fill splits, includes Fee.
            p.Fee = Fee(total - a.Down - a.DepositTotal, a.FeePct, a.FeeFixed);
            // Instalments are numbered from 1 and cover Financed: the balance plus markup.
            Fill(p, p.Financed, Fmt.ParseDate(a.First), a.Every, a.Count, 1, minorDigits);
            return p;
        }

        /// <summary>
        /// Appends to p.Items and does not clear it, so Reschedule can keep paid rows in front.
        /// </summary>
        static void Fill(InsPlan p, long amount, DateTime first, string every, int n, int startNo, int minorDigits)
        {
            var parts = Split(amount, n, minorDigits);
            var due = Dues(first, every, n);
            for (int i = 0; i < n; i++)
                p.Items.Add(new InsItem { No = startNo + i, Due = Fmt.Date(due[i]), Amount = parts[i] });
        }

        /// <summary>
        /// A new shape for what is owed: the payments already made stand, the balance is split
        /// afresh. Same plan id and token, one revision higher.
        /// </summary>
        public static InsPlan Reschedule(InsPlan plan, InsPlanState state, int n, string every, string first,
                                         DateTime today, int maxCount, int minorDigits, out string error)
        {
            error = "";
            if (plan == null || state == null || plan.IsVoid) { error = "ins_err_plan"; return null; }
            if (n <= 0 || n > Math.Max(1, maxCount)) { error = "ins_err_count"; return null; }
            if (!InsKeys.KnownEvery(every)) { error = "ins_err_every"; return null; }
            DateTime f = Fmt.ParseDate(first);
            // A restart date up to 31 days in the past is accepted, so an overdue plan can be
            // reshaped from its missed date. Two years ahead is the far limit.
            if (f == DateTime.MinValue || f.Date < today.Date.AddDays(-31) || f.Date > today.Date.AddYears(2))
            { error = "ins_err_first"; return null; }
            if (state.Left <= 0) { error = "ins_err_nothing_left"; return null; }
            var p = plan.Copy();
            p.Items.Clear();
            // Paid rows are renumbered 1..keep with their paid amount and their old due date.
            // Unpaid rows are dropped, and their balance is spread by Fill below.
            int keep = 0;
            foreach (InsItemState st in state.Items)
                if (st.Paid > 0) p.Items.Add(new InsItem { No = ++keep, Due = st.Item.Due, Amount = st.Paid });
            // The new instalments go on numbering after the kept ones.
            Fill(p, state.Left, f, every, n, keep + 1, minorDigits);
            p.Every = every;
            p.First = first;
            // The higher Rev is what makes ParseLines pick this copy over the stored line.
            p.Rev = plan.Rev + 1;
            // Paid amounts plus state.Left must add up to the old schedule. If they do not, the
            // state does not match this plan and nothing is returned.
            if (p.ItemsTotal != plan.ItemsTotal) { error = "ins_err_plan"; return null; }
            return p;
        }

        /// <summary>
        /// Cancellation — the plan is restated as void, never deleted.
        /// Returns the voiding copy, or null when there is nothing to void.
        /// </summary>
        public static InsPlan Cancel(InsPlan plan, DateTimeOffset at, string by, string why)
        {
            if (plan == null || plan.IsVoid) return null;
            var p = plan.Copy();
            // Void is a new revision with a higher Rev. The old line stays in the log and
            // ParseLines gives the void one.
            p.Status = InsPlan.Void;
            p.VoidAt = Stamps.Iso(at);
            p.VoidBy = by ?? "";
            p.VoidWhy = InsPlan.Cut(why, 200);
            p.Rev = plan.Rev + 1;
            return p;
        }

        /// <summary>Parse a typed markup percent → 1/100 %, 0 when empty, or -1 when invalid.</summary>
        public static long ParsePct(string s)
        {
            // Both the comma and the Arabic comma are read as a decimal point, so "2,5" is 2.5 %,
            // and "1,000" is read as 1 %, not a thousand.
            s = (s ?? "").Trim().Replace('،', '.').Replace(',', '.').TrimEnd('%').Trim();
            if (s.Length == 0) return 0;
            decimal p;
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out p)
                || p < 0 || p > 100) return -1;
            return Money.ToPctHundredths(p);
        }

        /// <summary>
        /// The first due date a new plan suggests: a month from the sale, a week for weekly.
        /// </summary>
        public static DateTime DefaultFirst(DateTime saleDay, string every)
        {
            // Matches the spacing of Dues, so the suggested first date is one step after the sale.
            return (every == InsKeys.Week) ? saleDay.Date.AddDays(7) : saleDay.Date.AddMonths(1);
        }
    }

    /// <summary>Vocabulary of the module — settings keys, symbols, rights.</summary>
    public static class InsKeys
    {
        public const string Switch = "feat_instal";
        public const string Plan   = "instalments";
        public const string Markup = "ins_markup";
        public const string MaxCount = "ins_max";

        public const int DefaultMax = 24;
        public const int HardMax = 60;

        public const string RightPlan   = "ins_plan";
        public const string RightEdit   = "ins_edit";
        public const string RightRefund = "ins_refund";

        public const string Week  = "week";
        public const string Month = "month";

        public const string Cash = "CASH";
        public const string Card = "CARD";

        public const string Dep = "DEP";

        public static bool KnownTender(string t) { return t == Cash || t == Card; }
        public static bool KnownEvery(string e) { return e == Week || e == Month; }

        public static int Max(string setting)
        {
            int n;
            // A missing, unparsable or non-positive setting gives DefaultMax (24). Any value is
            // then clamped to 1..HardMax, so 100 becomes 60.
            if (!int.TryParse((setting ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n <= 0)
                n = DefaultMax;
            return Math.Max(1, Math.Min(HardMax, n));
        }
    }

    /// <summary>
    /// The `;`-separated tags (flags and key:value parts) that link log lines to instalments.
    /// </summary>
    public static class InsLink
    {
        public const string Sale = "s";
        public const string Fee = "f";
        public const string Deposit = "d";
        public const string Instalment = "i";
        public const string Refund = "r";

        public static string Make(params string[] parts)
        {
            var a = new List<string>();
            if (parts != null)
                foreach (string s in parts)
                    if (!string.IsNullOrEmpty(s))
                        a.Add(s.Replace(";", "").Replace("\t", "").Replace("\r", "").Replace("\n", ""));
            // Empty parts, such as those Part returns for an empty value, are dropped and leave no
            // stray ";".
            return string.Join(";", a.ToArray());
        }

        public static string Part(string key, string value)
        {
            return string.IsNullOrEmpty(value) ? "" : key + ":" + value;
        }

        public static string Get(string link, string key)
        {
            if (string.IsNullOrEmpty(link)) return "";
            foreach (string s in link.Split(';'))
                if (s.Length > key.Length + 1 && s[key.Length] == ':' && s.StartsWith(key, StringComparison.Ordinal))
                    return s.Substring(key.Length + 1);
            return "";
        }

        public static bool Has(string link, string flag)
        {
            if (string.IsNullOrEmpty(link)) return false;
            foreach (string s in link.Split(';'))
                if (s == flag) return true;
            return false;
        }
    }

    /// <summary>One scheduled payment of a plan.</summary>
    public sealed class InsItem
    {
        public int No;
        public string Due = "";
        public long Amount;

        public DateTime DueDate { get { return Fmt.ParseDate(Due); } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("no", No).Set("due", Due).Set("amt", Amount);
        }

        public static InsItem FromJson(object o)
        {
            return new InsItem { No = JsonText.Int(o, "no", 0), Due = JsonText.Str(o, "due"), Amount = JsonText.Long(o, "amt") };
        }
    }

    /// <summary>
    /// An instalment plan, stored as one JSON line per revision. A revision is a newer
    /// line with the same Id and a higher Rev.
    /// </summary>
    public sealed class InsPlan
    {
        public const string Open = "open";
        public const string Void = "void";

        public string Id = "";
        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        public string Token = "";
        public string Receipt = "";
        public long ReceiptNo;
        public string At = "";
        public string By = "";
        public string Branch = "";
        public long Total;
        public long Down;
        public string DownTender = "";
        public long Deposits;     // the money deposits paid at down
        public long Fee;          // the priced markup
        public long FeePct;
        public long FeeFixed;
        // The markup's own tax as stamped on the plan; empty/0 when none was stamped.
        public string FeeTax = "";
        public long FeeVat;
        public long FeeVatPctH;
        /// <summary>The taxable base of the markup; 0 when none was stamped.</summary>
        public long FeeTaxable;
        public string Every = "month";   // week | month
        public string First = "";        // first due date
        public string Status = "open";   // open | void
        public string VoidAt = "";
        public string VoidBy = "";
        public string VoidWhy = "";
        public int Rev = 1;
        public string Note = "";
        public readonly List<InsItem> Items = new List<InsItem>();

        public bool IsVoid { get { return Status == Void; } }

        /// <summary>What the schedule covers: the balance left to pay, markup included.</summary>
        public long Financed { get { return Total - Down - Deposits + Fee; } }

        public long ItemsTotal { get { long s = 0; foreach (InsItem i in Items) s += i.Amount; return s; } }

        public int Count { get { return Items.Count; } }

        public DateTimeOffset Moment
        {
            get
            {
                DateTimeOffset d;
                return Stamps.TryParseIso(At, out d) ? d : DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// Uses the stamp's own clock time, not converted to local or UTC, so the day is the one
        /// shown in At.
        /// </summary>
        public DateTime Day { get { DateTimeOffset m = Moment; return m == DateTimeOffset.MinValue ? DateTime.MinValue : m.DateTime.Date; } }

        public JsonObj ToJson()
        {
            var items = new List<object>();
            foreach (InsItem i in Items) items.Add(i.ToJson());
            JsonObj j = JsonText.Obj()
                .Set("id", Id).Set("cust", Customer).Set("name", Name)
                .Set("token", Token).Set("receipt", Receipt).Set("no", ReceiptNo).Set("at", At)
                .Set("total", Total).Set("down", Down).Set("n", Items.Count)
                .Set("every", Every).Set("first", First).Set("items", items)
                .Set("status", Status).Set("rev", Rev);
            if (Phone.Length > 0) j.Set("phone", Phone);
            if (By.Length > 0) j.Set("by", By);
            if (Branch.Length > 0) j.Set("branch", Branch);
            if (DownTender.Length > 0) j.Set("down_tender", DownTender);
            if (Deposits != 0) j.Set("deps", Deposits);
            if (Fee != 0) j.Set("fee", Fee);
            if (FeePct != 0) j.Set("fee_pct", FeePct);
            if (FeeFixed != 0) j.Set("fee_fixed", FeeFixed);
            // The optional keys are omitted when zero or empty.
            if (FeeTax.Length > 0) j.Set("fee_tax", FeeTax);
            // The three tax fields are written together, and only when FeeVat is non-zero, so a
            // zero VAT drops the rate and base as well.
            if (FeeVat != 0)
                j.Set("fee_vat", FeeVat).Set("fee_vat_pct", FeeVatPctH).Set("fee_taxable", FeeTaxable);
            if (VoidAt.Length > 0) j.Set("void_at", VoidAt).Set("void_by", VoidBy).Set("void_why", VoidWhy);
            if (Note.Length > 0) j.Set("note", Note);
            return j;
        }

        public static InsPlan FromJson(object o)
        {
            if (o == null) return null;
            var p = new InsPlan
            {
                Id = Cut(JsonText.Str(o, "id"), 40),
                Customer = Cut(JsonText.Str(o, "cust"), 40),
                Name = Cut(JsonText.Str(o, "name"), 80),
                Phone = Cut(JsonText.Str(o, "phone"), 40),
                Token = Cut(JsonText.Str(o, "token"), 40),
                Receipt = Cut(JsonText.Str(o, "receipt"), 30),
                ReceiptNo = JsonText.Long(o, "no"),
                At = JsonText.Str(o, "at"),
                By = Cut(JsonText.Str(o, "by"), 80),
                Branch = JsonText.Str(o, "branch"),
                Total = JsonText.Long(o, "total"),
                Down = JsonText.Long(o, "down"),
                DownTender = JsonText.Str(o, "down_tender"),
                Deposits = JsonText.Long(o, "deps"),
                Fee = JsonText.Long(o, "fee"),
                FeePct = JsonText.Long(o, "fee_pct"),
                FeeFixed = JsonText.Long(o, "fee_fixed"),
                FeeTax = JsonText.Str(o, "fee_tax"),
                FeeVat = Math.Max(0, JsonText.Long(o, "fee_vat")),
                FeeVatPctH = Math.Max(0, JsonText.Long(o, "fee_vat_pct")),
                FeeTaxable = Math.Max(0, JsonText.Long(o, "fee_taxable")),
                Every = JsonText.Str(o, "every", InsKeys.Month),
                First = JsonText.Str(o, "first"),
                Status = JsonText.Str(o, "status", Open) == Void ? Void : Open,
                VoidAt = JsonText.Str(o, "void_at"),
                VoidBy = JsonText.Str(o, "void_by"),
                VoidWhy = Cut(JsonText.Str(o, "void_why"), 200),
                Rev = Math.Max(1, JsonText.Int(o, "rev", 1)),
                Note = Cut(JsonText.Str(o, "note"), 200)
            };
            var items = JsonText.Arr(o, "items");
            if (items != null)
                foreach (object o2 in items)
                {
                    InsItem it = InsItem.FromJson(o2);
                    // Items with no number or no due date are dropped silently, so ItemsTotal can
                    // be less than what the line held.
                    if (it.No > 0 && it.Due.Length > 0) p.Items.Add(it);
                }
            // A line without an id, a customer or a parsable time stamp is not a plan. It gives
            // null, and ParseLines skips it.
            if (p.Id.Length == 0 || p.Customer.Length == 0 || p.Moment == DateTimeOffset.MinValue) return null;
            return p;
        }

        public string Line() { return JsonText.Write(ToJson()) + "\r\n"; }

        /// <summary>
        /// The copy is made through JSON, so it shares no Items list with the source. Text fields
        /// come back trimmed and cut to their limits.
        /// </summary>
        public InsPlan Copy() { return FromJson(JsonText.Parse(JsonText.Write(ToJson()))); }

        /// <summary>
        /// The plans a log holds, one per Id — the newest revision of each, in first-seen
        /// order. A line that will not parse is skipped.
        /// </summary>
        public static List<InsPlan> ParseLines(IEnumerable<string> lines)
        {
            var seen = new Dictionary<string, InsPlan>(StringComparer.Ordinal);
            var order = new List<string>();
            if (lines != null)
                foreach (string line in lines)
                {
                    string t = (line ?? "").Trim();
                    // Anything that does not start with "{" is skipped without trying to parse it.
                    if (t.Length == 0 || t[0] != '{') continue;
                    InsPlan p;
                    // Only FormatException is caught. Other exceptions from the parser still
                    // propagate.
                    try { p = FromJson(JsonText.Parse(t)); } catch (FormatException) { continue; }
                    if (p == null) continue;
                    InsPlan have;
                    if (seen.TryGetValue(p.Id, out have))
                    {
                        // With ">=", a later line of equal Rev replaces an earlier one, so the
                        // last one written wins.
                        if (p.Rev >= have.Rev) seen[p.Id] = p;
                    }
                    else
                    {
                        seen[p.Id] = p;
                        // Only the first sighting records the Id, so list order follows when each
                        // plan first appeared, not when it was last changed.
                        order.Add(p.Id);
                    }
                }
            var result = new List<InsPlan>();
            foreach (string id in order) result.Add(seen[id]);
            return result;
        }

        /// <summary>The first plan with the given Id (null when absent).</summary>
        public static InsPlan Find(IEnumerable<InsPlan> plans, string id)
        {
            if (plans != null)
                foreach (InsPlan p in plans)
                    if (p != null && p.Id == id) return p;
            return null;
        }

        public static string Cut(string s, int max)
        {
            s = (s ?? "").Trim();
            // Trims before cutting, so surrounding spaces do not use up the limit.
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }

    /// <summary>
    /// A request for an instalment plan, as a JSON object.
    /// </summary>
    public sealed class InsAsk
    {
        public string PlanId = "";
        public string Token = "";
        public long Down;
        public string DownTender = InsKeys.Cash;
        /// <summary>Money deposits paid at down: id → amount.</summary>
        public readonly List<KeyValuePair<string, long>> Deposits = new List<KeyValuePair<string, long>>();
        public int Count;                 // instalments — 0 when no plan is asked
        public string Every = InsKeys.Month;
        public string First = "";
        public long FeeFixed;
        public long FeePct;
        public string Note = "";

        public long DepositTotal { get { long s = 0; foreach (var d in Deposits) s += d.Value; return s; } }

        public JsonObj ToJson()
        {
            JsonObj j = JsonText.Obj()
                .Set("plan", PlanId).Set("token", Token)
                .Set("down", Down).Set("down_tender", DownTender)
                .Set("n", Count).Set("every", Every).Set("first", First);
            if (FeeFixed != 0) j.Set("fee_fixed", FeeFixed);
            if (FeePct != 0) j.Set("fee_pct", FeePct);
            if (Deposits.Count > 0)
            {
                var arr = new List<object>();
                foreach (var d in Deposits)
                    arr.Add(JsonText.Obj().Set("id", d.Key).Set("amt", d.Value));
                j.Set("deps", arr);
            }
            if (Note.Length > 0) j.Set("note", Note);
            return j;
        }

        public static InsAsk FromJson(object o)
        {
            if (o == null) return null;
            var a = new InsAsk
            {
                PlanId = InsPlan.Cut(JsonText.Str(o, "plan"), 40),
                Token = InsPlan.Cut(JsonText.Str(o, "token"), 40),
                Down = JsonText.Long(o, "down"),
                DownTender = JsonText.Str(o, "down_tender", InsKeys.Cash).ToUpperInvariant(),
                Count = JsonText.Int(o, "n", 0),
                Every = JsonText.Str(o, "every", InsKeys.Month),
                First = JsonText.Str(o, "first"),
                FeeFixed = JsonText.Long(o, "fee_fixed"),
                FeePct = JsonText.Long(o, "fee_pct"),
                Note = InsPlan.Cut(JsonText.Str(o, "note"), 200)
            };
            var deps = JsonText.Arr(o, "deps");
            if (deps != null)
                foreach (object o2 in deps)
                {
                    string id = JsonText.Str(o2, "id");
                    long amt = JsonText.Long(o2, "amt");
                    // Deposits without an id are dropped here. Zero or negative amounts are kept,
                    // and Check rejects them.
                    if (id.Length > 0) a.Deposits.Add(new KeyValuePair<string, long>(id, amt));
                }
            return a;
        }
    }

    /// <summary>
    /// A printable instalment document: title, rows, total and notes. No IO.
    /// </summary>
    public sealed class InsSlip
    {
        public string Title = "";
        public string Subtitle = "";
        public string TotalLabel = "";
        public string TotalValue = "";
        public readonly List<string[]> Rows = new List<string[]>();
        public readonly List<string> Notes = new List<string>();

        public InsSlip Row(string left, string right) { Rows.Add(new[] { left ?? "", right ?? "", "" }); return this; }

        public InsSlip Bold(string left, string right) { Rows.Add(new[] { left ?? "", right ?? "", "b" }); return this; }

        public JsonObj ToJson()
        {
            var rows = new List<object>();
            foreach (string[] r in Rows)
                rows.Add(JsonText.Obj().Set("l", r[0]).Set("r", r[1]).Set("b", r[2] == "b"));
            var notes = new List<object>();
            foreach (string n in Notes) notes.Add(n);
            return JsonText.Obj().Set("title", Title).Set("subtitle", Subtitle)
                .Set("rows", rows).Set("total_label", TotalLabel).Set("total", TotalValue).Set("notes", notes);
        }

        /// <summary>
        /// The same document as a ReceiptModel of kind "DOC". Row flag "b" maps to size "big";
        /// TotalLabel/TotalValue become the model's single "total" row.
        /// </summary>
        public ReceiptModel ToModel(string number, string when, bool rtl, string currency)
        {
            var m = new ReceiptModel { Kind = "DOC", Rtl = rtl, Number = number ?? "", Currency = currency ?? "" };
            m.Header.Shop = Subtitle;
            m.Header.Title = Title;
            m.Meta.Add(ReceiptRow.PairOf("number", "", number ?? "", "body", true));
            m.Meta.Add(ReceiptRow.PairOf("time", "", when ?? "", "body", true));
            for (int i = 0; i < Rows.Count; i++)
                m.Meta.Add(ReceiptRow.PairOf("row" + i.ToString(CultureInfo.InvariantCulture),
                    Rows[i][0], Rows[i][1], Rows[i][2] == "b" ? "big" : "body", true));
            // The total row is added only when a label or value is set. Otherwise the model has no
            // totals.
            if (TotalLabel.Length > 0 || TotalValue.Length > 0)
                m.Totals.Add(ReceiptRow.PairOf("total", TotalLabel, TotalValue, "big", true));
            foreach (string n in Notes)
                if (!string.IsNullOrEmpty(n)) m.Footer.Lines.Add(n);
            return m;
        }
    }
}
