using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{

    /// <summary>
    /// The tax summary: one pure calculation over already-gathered tax
    /// entries, so every printed or on-screen tax note shows the same
    /// numbers. Nothing here touches the framework or any disk.
    ///
    /// A sale counts by its own day and so does a back (void or return).
    /// Backs subtract. A back whose original this report has never seen
    /// is still netted, and is also counted beside the nets
    /// (BackOfEarlier).
    /// </summary>
    public sealed class TaxReport
    {
        public DateTime From, To;
        public bool WithCategories;
        // E-invoice status counts over the sales, filled when a status source is given.
        public bool EtaOn;
        public int EtaAccepted, EtaPending, EtaRejected, EtaNotSent;

        /// <summary>Backs whose original sale is not in this report -
        /// counted beside the nets.</summary>
        public int BackOfEarlier;
        public long BackOfEarlierVat, BackOfEarlierService;

        /// <summary>Records dated outside [From,To] - ignored, counted.</summary>
        public int Outside;

        public readonly TaxTotals Total = new TaxTotals();
        public readonly SortedDictionary<long, TaxTotals> Rates = new SortedDictionary<long, TaxTotals>(
            Comparer<long>.Create((a, b) => b.CompareTo(a)));   // rate % desc (17 before 8 to 0)
        public readonly SortedDictionary<string, TaxTotals> Days =
            new SortedDictionary<string, TaxTotals>(StringComparer.Ordinal);
        public readonly SortedDictionary<string, TaxTotals> Branches =
            new SortedDictionary<string, TaxTotals>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> BranchNames =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly SortedDictionary<string, TaxTotals> Categories =
            new SortedDictionary<string, TaxTotals>(StringComparer.Ordinal);
        /// <summary>Tax-advance totals, kept apart from the sales buckets;
        /// signed advances are also folded into the nets without being
        /// counted as records.</summary>
        public readonly TaxAdvanceTotals Advances = new TaxAdvanceTotals();

        private readonly Dictionary<string, bool> _sales =
            new Dictionary<string, bool>(StringComparer.Ordinal);   // sale keys this report has
        private readonly List<TaxEntry> _back = new List<TaxEntry>();

        public TaxReport(DateTime from, DateTime to, bool withCategories)
        {
            // Both ends are cut to midnight and swapped when given backwards, so Add can compare
            // whole days inclusively at both ends.
            From = from.Date; To = to.Date;
            if (To < From) { DateTime t = From; From = To; To = t; }
            WithCategories = withCategories;
        }

        public static string DayKey(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static TaxTotals Bucket<TK>(IDictionary<TK, TaxTotals> d, TK key)
        {
            TaxTotals t;
            if (!d.TryGetValue(key, out t)) { t = new TaxTotals(); d[key] = t; }
            return t;
        }

        public void Add(TaxEntry e)
        {
            if (e == null) return;
            // Out-of-range records are counted in Outside but never reach any bucket or the
            // sale-key set, so a back whose sale fell outside the range is later counted as
            // BackOfEarlier.
            if (e.Day.Date < From || e.Day.Date > To) { Outside++; return; }
            // Any kind other than VOID or RETURN, including null or lowercase text, is treated as
            // a sale.
            string kind = (e.Kind == "VOID" || e.Kind == "RETURN") ? e.Kind : "SALE";
            // The same signed amounts go to the total and to every bucket, so the rate, day and
            // branch buckets each sum back to Total.
            Total.Add(kind, e.Total, e.Vat, e.Service, true);
            Bucket(Rates, e.VatPctH).Add(kind, e.Total, e.Vat, e.Service, true);
            Bucket(Days, DayKey(e.Day)).Add(kind, e.Total, e.Vat, e.Service, true);
            Bucket(Branches, e.Branch ?? "").Add(kind, e.Total, e.Vat, e.Service, true);
            if (WithCategories) AddCategories(kind, e);
            if (kind == "SALE")
            {
                // The key is branch plus "#" plus the number key, so equal receipt numbers at two
                // branches never match each other's backs.
                _sales[(e.Branch ?? "") + "#" + NumberKey(e.Number, e.ReceiptNo)] = true;
                string es = (e.Eta ?? "").ToLowerInvariant();
                // Status text is compared case-insensitively; any non-empty status not listed as
                // accepted or rejected counts as pending, and an empty one as not sent.
                if (es == "accepted" || es == "valid") EtaAccepted++;
                else if (es == "rejected" || es == "dead" || es == "invalid") EtaRejected++;
                else if (es.Length > 0) EtaPending++;
                else EtaNotSent++;
            }
            else _back.Add(e);
        }

        /// <summary>Adds a tax advance: always tallied in Advances; an advance
        /// with a sign also folds its signed amounts into the totals, rate,
        /// day and branch buckets (and the unassigned category), without
        /// counting as a record.</summary>
        public void AddAdvance(TaxAdvance a)
        {
            if (a == null) return;
            if (a.Day.Date < From || a.Day.Date > To) { Outside++; return; }
            Advances.Add(a);

            // A zero sign leaves only the Advances tally; the sales buckets stay untouched.
            if (a.Sign == 0) return;                       // report-only, no sales fold
            string kind = a.Sign > 0 ? "SALE" : "VOID";
            // The sign is multiplied in, so a negative sign turns the amounts negative and files
            // them as a VOID.
            long tot = a.Sign * a.Total, vat = a.Sign * a.Vat;
            // count is false: the money lands in the nets but Receipts and Voids stay unchanged.
            Total.Add(kind, tot, vat, 0, false);
            Bucket(Rates, a.VatPctH).Add(kind, tot, vat, 0, false);
            Bucket(Days, DayKey(a.Day)).Add(kind, tot, vat, 0, false);
            Bucket(Branches, a.Branch ?? "").Add(kind, tot, vat, 0, false);
            if (WithCategories) Bucket(Categories, "").Add(kind, tot, vat, 0, false);
        }

        // Which category lines this ticket's money lands on: weight = the
        // sum of the ticket's ABSOLUTE line totals per tag; no tag line at
        // all = bucket "" with weight 1, so money never vanishes.
        private void AddCategories(string kind, TaxEntry e)
        {
            List<string> cats = new List<string>();
            List<long> weights = new List<long>();
            foreach (System.Collections.Generic.KeyValuePair<string, long> kv in e.Lines)
            {
                // A null tag joins the "" bucket, so untagged lines and tickets with no lines
                // share one category row.
                int i = cats.IndexOf(kv.Key ?? "");
                // Absolute values are used so a negative line still gets a positive weight; with
                // signed weights a refund line could cancel its own tag's share.
                if (i < 0) { cats.Add(kv.Key ?? ""); weights.Add(Math.Abs(kv.Value)); }
                else weights[i] += Math.Abs(kv.Value);
            }
            // The single weight of 1 gives this bucket the whole amount.
            if (cats.Count == 0) { cats.Add(""); weights.Add(1); }
            // Total, VAT and service are each shared separately, so each column sums exactly to
            // the ticket's own value across categories.
            long[] t = Share(e.Total, weights);
            long[] v = Share(e.Vat, weights);
            long[] s = Share(e.Service, weights);
            for (int i = 0; i < cats.Count; i++)
                Bucket(Categories, cats[i]).Add(kind, t[i], v[i], s[i], true);
        }

        /// <summary>Split an amount across weights, SIGN-PRESERVING and
        /// summing back EXACTLY to |amount| (a back is its sale mirrored:
        /// the same shares with the opposite sign): floor each share,
        /// then hand the leftover integers out one at a time by largest
        /// fractional remainder (ties lowest index - deterministic).</summary>
        public static long[] Share(long amount, IList<long> weights)
        {
            int n = weights.Count;
            long[] outp = new long[n];
            // No weights give an empty array, and the amount goes nowhere.
            if (n == 0) return outp;
            long wsum = 0;
            foreach (long w in weights) wsum += w;
            long sign = amount < 0 ? -1 : 1;
            long abs = Math.Abs(amount), used = 0;
            decimal[] rem = new decimal[n];
            for (int i = 0; i < n; i++)
            {
                // When all weights are zero the amount is split evenly. Example: 10 over weights
                // 1,1,1 gives 3.33 each, floors 3,3,3, and the one left over goes to index 0,
                // giving 4,3,3.
                decimal exact = wsum > 0 ? (decimal)abs * weights[i] / wsum : (decimal)abs / n;
                long floor = (long)Math.Floor(exact);
                outp[i] = floor; rem[i] = exact - floor; used += floor;
            }
            // The leftover is below n, so each share gets at most one extra unit.
            for (long left = abs - used; left > 0; left--)
            {
                int best = 0;
                // The strict > keeps the lowest index on ties; setting rem to -1 stops a share
                // from winning twice.
                for (int i = 1; i < n; i++) if (rem[i] > rem[best]) best = i;
                outp[best]++; rem[best] = -1;
            }
            // The sign goes on last, so a back of -10 splits to -4,-3,-3, mirroring its sale
            // exactly.
            for (int i = 0; i < n; i++) outp[i] *= sign;
            return outp;
        }

        // The key a sale is matched on: the parsed number (with its prefix)
        // when present, else the plain receipt no.
        private static string NumberKey(string number, int no)
        {
            string pre; long n;
            // A number that parses is matched by prefix and numeric value, so "A-007" and "A-7"
            // give the same key.
            if (!string.IsNullOrEmpty(number) && ReceiptNumbers.TryParse(number, out pre, out n))
                return pre.Length > 0
                    ? pre + "-" + n.ToString(CultureInfo.InvariantCulture)
                    : n.ToString(CultureInfo.InvariantCulture);
            return no.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>ONE pass after every Add: a back whose original this
        /// report never saw is counted beside the nets. Days is FILLED across
        /// the range when it spans at most 400 days, so every day is present
        /// (zeroed when nothing moved).</summary>
        public void Finish()
        {
            // Reset first so a second call to Finish does not count the backs twice.
            BackOfEarlier = 0; BackOfEarlierVat = 0; BackOfEarlierService = 0;
            foreach (TaxEntry e in _back)
            {
                // A void names its sale by its own number; a return names it through the Ref
                // fields.
                int no = e.Kind == "VOID" ? e.ReceiptNo : e.RefNo;
                string number = e.Kind == "VOID" ? e.Number : e.RefNumber;
                // A back with no usable reference is always counted as an earlier one.
                if ((no <= 0 && string.IsNullOrEmpty(number)) ||
                    !_sales.ContainsKey((e.Branch ?? "") + "#" + NumberKey(number, no)))
                {
                    BackOfEarlier++;
                    // The VAT and service are subtracted, so each back adds its amounts back in as
                    // positive magnitudes.
                    BackOfEarlierVat -= e.Vat;
                    BackOfEarlierService -= e.Service;
                }
            }

            // the 400-day bound keeps a typo'd range from allocating years
            // of buckets; wider ranges just stay sparse
            if ((To - From).TotalDays <= 400)
                for (DateTime d = From; d <= To; d = d.AddDays(1)) Bucket(Days, DayKey(d));
        }

        /// <summary>The pure entry point: Add each entry, then Finish.</summary>
        public static TaxReport Build(DateTime from, DateTime to,
                                      IEnumerable<TaxEntry> entries, bool withCategories)
        {
            TaxReport r = new TaxReport(from, to, withCategories);
            if (entries != null) foreach (TaxEntry e in entries) r.Add(e);
            r.Finish();
            return r;
        }

        /// <summary>Convenience off the live model: each sale becomes one
        /// tax entry; when <paramref name="eta"/> is given it supplies each
        /// sale's e-invoice status and the status counts are switched on.</summary>
        public static TaxReport OfSales(
            DateTime from, DateTime to, IEnumerable<Sale> sales, bool withCategories,
            Func<Sale, string> eta)
        {
            TaxReport r = new TaxReport(from, to, withCategories);
            // Status counts are filled for every sale anyway; EtaOn only records whether a status
            // source was given.
            r.EtaOn = eta != null;
            if (sales != null) foreach (Sale s in sales)
            {
                TaxEntry te = TaxEntry.Of(s);
                // A null status becomes "" so the sale is counted as not sent.
                if (eta != null) te.Eta = eta(s) ?? "";
                r.Add(te);
            }
            r.Finish();
            return r;
        }

        /// <summary>One fixed display for a rate: "0%", "8%", "17%" -
        /// whole percents print clean, a fraction keeps two places.</summary>
        public static string RateText(long pctH)
        {
            decimal p = Money.FromPctHundredths(pctH);
            // "0.##" drops zero decimals: 800 hundredths prints "8%", and 825 prints "8.25%".
            return p.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>The report as JSON.</summary>
        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj()
                .Set("from", DayKey(From)).Set("to", DayKey(To))
                .Set("categories_on", WithCategories)
                .Set("total", Total.ToJson());
            List<object> rats = new List<object>();
            foreach (KeyValuePair<long, TaxTotals> kv in Rates)
                rats.Add(kv.Value.ToJson().Set("rate", kv.Key));
            List<object> days = new List<object>();
            foreach (KeyValuePair<string, TaxTotals> kv in Days)
                days.Add(kv.Value.ToJson().Set("day", kv.Key));
            List<object> brs = new List<object>();
            foreach (KeyValuePair<string, TaxTotals> kv in Branches)
            {
                string nm; BranchNames.TryGetValue(kv.Key, out nm);
                // A branch with no stored name shows its code as the name.
                brs.Add(kv.Value.ToJson().Set("branch", kv.Key).Set("name", nm ?? kv.Key));
            }
            List<object> cats = new List<object>();
            foreach (KeyValuePair<string, TaxTotals> kv in Categories)
                cats.Add(kv.Value.ToJson().Set("cat", kv.Key));   // name or "" = the unassigned bucket
            o.Set("rates", rats).Set("days", days).Set("branches", brs).Set("categories", cats);
            o.Set("eta", JsonText.Obj().Set("on", EtaOn).Set("accepted", (long)EtaAccepted)
                .Set("pending", (long)EtaPending).Set("rejected", (long)EtaRejected).Set("not_sent", (long)EtaNotSent));
            o.Set("back_of_earlier", JsonText.Obj().Set("count", (long)BackOfEarlier)
                .Set("vat", BackOfEarlierVat).Set("service", BackOfEarlierService));
            if (Advances.Any) o.Set("advances", Advances.ToJsonAll());
            return o;
        }

        /// <summary>Back from ToJson's shape.</summary>
        public static TaxReport FromJson(object o)
        {
            // The constructor normalizes the range again, so a swapped from/to in the JSON comes
            // back ordered.
            TaxReport r = new TaxReport(Fmt.ParseDate(JsonText.Str(o, "from")),
                                        Fmt.ParseDate(JsonText.Str(o, "to")),
                                        JsonText.Bool(o, "categories_on"));
            // The net fields in the JSON are not read; they are recomputed from the sales and back
            // fields.
            r.Total.AddAll(TaxTotals.FromJson(JsonText.Get(o, "total")));
            foreach (object row in JsonText.Arr(o, "rates"))
                r.Rates[JsonText.Long(row, "rate")] = TaxTotals.FromJson(row);
            foreach (object row in JsonText.Arr(o, "days"))
                r.Days[JsonText.Str(row, "day")] = TaxTotals.FromJson(row);
            foreach (object row in JsonText.Arr(o, "branches"))
            {
                string b = JsonText.Str(row, "branch");
                r.Branches[b] = TaxTotals.FromJson(row);
                r.BranchNames[b] = JsonText.Str(row, "name", b);
            }
            foreach (object row in JsonText.Arr(o, "categories"))
                r.Categories[JsonText.Str(row, "cat")] = TaxTotals.FromJson(row);
            object eta = JsonText.Get(o, "eta");
            r.EtaOn = JsonText.Bool(eta, "on");
            r.EtaAccepted = JsonText.Int(eta, "accepted", 0);
            r.EtaPending = JsonText.Int(eta, "pending", 0);
            r.EtaRejected = JsonText.Int(eta, "rejected", 0);
            r.EtaNotSent = JsonText.Int(eta, "not_sent", 0);
            object orphan = JsonText.Get(o, "back_of_earlier");
            r.BackOfEarlier = JsonText.Int(orphan, "count", 0);
            r.BackOfEarlierVat = JsonText.Long(orphan, "vat");
            r.BackOfEarlierService = JsonText.Long(orphan, "service");
            object adv = JsonText.Get(o, "advances");
            // A missing advances object leaves the totals empty, matching ToJson, which omits them
            // when there are none.
            if (adv != null) r.Advances.AddAll(TaxAdvanceTotals.FromJson(adv));
            return r;
        }
    }

    /// <summary>The totals of one summary bucket: sales and backs (voids
    /// and returns) with their counts; the nets are sales less backs.</summary>
    public sealed class TaxTotals
    {
        public int Receipts, Voids, Returns;
        public long SalesTotal, SalesBase, SalesVat, SalesService;
        /// <summary>
        /// The back amounts are positive magnitudes even though Add receives backs as negative
        /// amounts.
        /// </summary>
        public long BackTotal, BackBase, BackVat, BackService;   // CN magnitudes (voids + returns)
        public int Records { get { return Receipts + Voids + Returns; } }
        public long NetTotal { get { return SalesTotal - BackTotal; } }
        public long NetBase { get { return SalesBase - BackBase; } }
        public long NetVat { get { return SalesVat - BackVat; } }
        public long NetService { get { return SalesService - BackService; } }

        public void Add(string kind, long total, long vat, long service, bool count)
        {
            // The base is derived as total minus VAT. Example: a 1170 sale with 170 VAT gives a
            // base of 1000.
            long bse = total - vat;
            if (kind == "VOID" || kind == "RETURN")
            {
                // Backs arrive negative, so subtracting them keeps the back magnitudes positive,
                // and the nets become sales less backs.
                BackTotal -= total; BackBase -= bse; BackVat -= vat; BackService -= service;
                // With count false, only the money moves and Records stays unchanged.
                if (count) { if (kind == "VOID") Voids++; else Returns++; }
            }
            else
            {
                SalesTotal += total; SalesBase += bse;
                SalesVat += vat; SalesService += service;
                if (count) Receipts++;
            }
        }

        public void AddAll(TaxTotals o)
        {
            Receipts += o.Receipts; Voids += o.Voids; Returns += o.Returns;
            SalesTotal += o.SalesTotal; SalesBase += o.SalesBase;
            SalesVat += o.SalesVat; SalesService += o.SalesService;
            BackTotal += o.BackTotal; BackBase += o.BackBase;
            BackVat += o.BackVat; BackService += o.BackService;
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj()
                .Set("receipts", (long)Receipts).Set("voids", (long)Voids).Set("returns", (long)Returns)
                .Set("sales_total", SalesTotal).Set("sales_base", SalesBase)
                .Set("sales_vat", SalesVat).Set("sales_service", SalesService)
                .Set("back_total", BackTotal).Set("back_base", BackBase)
                .Set("back_vat", BackVat).Set("back_service", BackService)
                .Set("net_total", NetTotal).Set("net_base", NetBase)
                .Set("net_vat", NetVat).Set("net_service", NetService);
        }

        public static TaxTotals FromJson(object o)
        {
            TaxTotals t = new TaxTotals();
            // A missing object gives zeroed totals instead of failing.
            if (o == null) return t;
            t.Receipts = JsonText.Int(o, "receipts", 0);
            t.Voids = JsonText.Int(o, "voids", 0);
            t.Returns = JsonText.Int(o, "returns", 0);
            t.SalesTotal = JsonText.Long(o, "sales_total"); t.SalesBase = JsonText.Long(o, "sales_base");
            t.SalesVat = JsonText.Long(o, "sales_vat"); t.SalesService = JsonText.Long(o, "sales_service");
            t.BackTotal = JsonText.Long(o, "back_total"); t.BackBase = JsonText.Long(o, "back_base");
            t.BackVat = JsonText.Long(o, "back_vat"); t.BackService = JsonText.Long(o, "back_service");
            return t;
        }
    }
}
