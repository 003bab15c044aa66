using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The commission rules: the base percent, whether the base is taken after or before discounts, the
    /// categories and products that earn their own rate, and the monthly tiers; stored as JSON. Rates are
    /// percent, 0 to 100; an unset rate is 0.
    /// </summary>
    public sealed class CommissionRules
    {
        public const string After = "after", Before = "before";

        public decimal Pct;
        public string Discounts = After;
        public readonly List<KeyValuePair<string, decimal>> Categories = new List<KeyValuePair<string, decimal>>();
        public readonly List<KeyValuePair<string, decimal>> Products = new List<KeyValuePair<string, decimal>>();
        public readonly List<KeyValuePair<decimal, decimal>> Tiers = new List<KeyValuePair<decimal, decimal>>();   // target, percent

        public static bool ValidPct(decimal p) { return p >= 0 && p <= 100; }

        /// <summary>Rules out of the line; blank or malformed JSON gives the defaults. Rates clamp to 0..100.</summary>
        public static CommissionRules Parse(string json)
        {
            var r = new CommissionRules();
            if (Fmt.IsBlank(json)) return r;
            object o;
            // Only FormatException is caught; other exceptions from the parser pass through.
            try { o = JsonText.Parse(json.Trim()); } catch (FormatException) { return r; }
            r.Pct = Clamp(JsonText.Dec(o, "pct"));
            // Anything but exactly "before" reads as after.
            r.Discounts = JsonText.Str(o, "disc") == Before ? Before : After;
            foreach (object it in JsonText.Arr(o, "cats"))
            {
                string c = StaffMember.Cut(JsonText.Str(it, "cat"), 80);
                // Duplicates keep the first rate; names are cut to 80 characters before comparing.
                if (c.Length > 0 && !Find(r.Categories, c).HasValue) r.Categories.Add(new KeyValuePair<string, decimal>(c, Clamp(JsonText.Dec(it, "pct"))));
            }
            foreach (object it in JsonText.Arr(o, "products"))
            {
                string p = StaffMember.Cut(JsonText.Str(it, "pid"), 60);
                if (p.Length > 0 && !Find(r.Products, p).HasValue) r.Products.Add(new KeyValuePair<string, decimal>(p, Clamp(JsonText.Dec(it, "pct"))));
            }
            foreach (object it in JsonText.Arr(o, "tiers"))
            {
                // Targets are stored in minor units; negative or zero targets are dropped.
                decimal t = Money.FromMinor(Math.Max(0, JsonText.Long(it, "target")));
                if (t > 0) r.Tiers.Add(new KeyValuePair<decimal, decimal>(t, Clamp(JsonText.Dec(it, "pct"))));
            }
            // Sorted ascending so the tier loop in Build ends on the highest target reached.
            r.Tiers.Sort((a, b) => a.Key.CompareTo(b.Key));
            return r;
        }

        static decimal Clamp(decimal p) { return p < 0 ? 0 : p > 100 ? 100 : p; }

        public static decimal? Find(List<KeyValuePair<string, decimal>> list, string key)
        {
            foreach (var e in list) if (e.Key == key) return e.Value;
            return null;
        }

        public string ToJson()
        {
            // "0.##" keeps at most two decimal places, so a finer rate is rounded on save.
            var o = JsonText.Obj().Set("pct", Pct.ToString("0.##", CultureInfo.InvariantCulture)).Set("disc", Discounts);
            var cats = new List<object>();
            foreach (var e in Categories) cats.Add(JsonText.Obj().Set("cat", e.Key).Set("pct", e.Value.ToString("0.##", CultureInfo.InvariantCulture)));
            var pr = new List<object>();
            foreach (var e in Products) pr.Add(JsonText.Obj().Set("pid", e.Key).Set("pct", e.Value.ToString("0.##", CultureInfo.InvariantCulture)));
            var tr = new List<object>();
            foreach (var e in Tiers) tr.Add(JsonText.Obj().Set("target", Money.ToMinor(e.Key)).Set("pct", e.Value.ToString("0.##", CultureInfo.InvariantCulture)));
            if (cats.Count > 0) o.Set("cats", cats);
            if (pr.Count > 0) o.Set("products", pr);
            if (tr.Count > 0) o.Set("tiers", tr);
            return JsonText.Write(o);
        }

        /// <summary>Anything that would ever earn. Off is a valid answer.</summary>
        public bool Any
        {
            get
            {
                if (Pct > 0) return true;
                foreach (var e in Categories) if (e.Value > 0) return true;
                foreach (var e in Products) if (e.Value > 0) return true;
                foreach (var e in Tiers) if (e.Value > 0) return true;
                return false;
            }
        }
    }

    /// <summary>One receipt as the commission sees it: the sale and the account that rang it up (the seller, else the cashier).</summary>
    public sealed class CommissionSale
    {
        public Sale Sale;
        public string CashierId = "";
    }

    /// <summary>One person's slice of the report. An empty Staff is the unassigned sales:
    /// they count in the sales and move nothing in anyone's envelope.</summary>
    public sealed class CommissionRow
    {
        public string Staff = "", Name = "";
        public int Receipts;                                       // sale minus void
        public long Sales;                                          // gross, lines + VAT
        public long Base;
        public long Commission;
        public readonly SortedDictionary<long, long[]> ByRate = new SortedDictionary<long, long[]>();   // rate -> {base, commission}
        public readonly SortedDictionary<string, long[]> ByDay = new SortedDictionary<string, long[]>(StringComparer.Ordinal);   // date -> {sales, base, commission}
        public readonly SortedDictionary<string, decimal> Tiers = new SortedDictionary<string, decimal>(StringComparer.Ordinal);   // month -> the tier rate applied
        public bool Unassigned { get { return Staff.Length == 0; } }
    }

    /// <summary>The whole report over one period.</summary>
    public sealed class CommissionReport
    {
        public DateTime From, To;
        public long Sales, Base, Commission;
        public int Receipts;
        public readonly List<CommissionRow> Rows = new List<CommissionRow>();
    }

    /// <summary>
    /// Commission over sales. A person's earnings are the sales they rang up, at the rate of each line:
    /// a product rate beats its category's, which beats the person's own, which beats the base rate.
    /// </summary>
    public static class Commission
    {
        /// <summary>Who a sale belongs to: its seller, else the account that rang it up. Null for the unassigned.</summary>
        public static StaffMember PersonOf(Sale s, string cashierId, List<StaffMember> staff, List<User> users)
        {
            if (s == null) return null;
            if (!Fmt.IsBlank(s.Seller))
                return StaffMember.Find(staff, s.Seller) ?? new StaffMember { Id = s.Seller, Name = Fmt.IsBlank(s.SellerName) ? s.Seller : s.SellerName };
            string id = cashierId ?? "";
            // Without a cashier id the cashier name is matched to an account; the first name match
            // wins.
            if (id.Length == 0 && users != null && !Fmt.IsBlank(s.Cashier))
                foreach (User u in users) if (u.Name == s.Cashier) { id = u.Id; break; }
            return StaffMember.OfUser(staff, id);        // not on the roster: the unassigned sales
        }

        /// <summary>The rate a line earns at, and whether it is the base rate (not a product, category or person rate).</summary>
        public static decimal RateOf(SaleLine l, StaffMember person, CommissionRules rules, out bool baseRate)
        {
            baseRate = false;
            // Products are checked before categories, so a product rate wins even when it is 0.
            decimal? p = CommissionRules.Find(rules.Products, l.ProductId ?? "");
            if (p != null) return p.Value;
            decimal? c = CommissionRules.Find(rules.Categories, l.Category ?? "");
            if (c != null) return c.Value;
            // A person's own rate, even 0, keeps tiers from applying to their lines.
            if (person != null && person.Commission != null) return person.Commission.Value;
            baseRate = true; return rules.Pct;
        }

        /// <summary>Each line's share of the commission base: the line nets ex VAT ("after"), or the line gross ex VAT ("before").</summary>
        public static decimal[] Bases(Sale s, CommissionRules rules)
        {
            if (rules.Discounts == CommissionRules.Before)
            {
                var b = new decimal[s.Lines.Count];
                for (int i = 0; i < s.Lines.Count; i++)
                {
                    decimal g = s.Lines[i].Gross;
                    // Example: gross 12.00 at 20% VAT included gives 12.00 * 100 / 120 = 10.00.
                    b[i] = s.VatAdded || s.VatPercent <= 0 ? g : Money.Round(g * 100m / (100m + s.VatPercent));
                }
                return b;
            }
            return s.LineNetsExVat();
        }

        /// <summary>
        /// The report over the given receipts. Lines at the base rate take the highest monthly tier the
        /// person's base for that month reaches; rates never leak between people. Commission is computed
        /// per rate over the summed base.
        /// </summary>
        public static CommissionReport Build(IEnumerable<CommissionSale> receipts, List<StaffMember> staff, List<User> users, CommissionRules rules, DateTime from, DateTime to)
        {
            if (rules == null) rules = new CommissionRules();
            var report = new CommissionReport { From = from.Date, To = to.Date };
            var rows = new Dictionary<string, CommissionRow>(StringComparer.Ordinal);    // "S:id" or "U:name"
            var staffByKey = new Dictionary<string, StaffMember>(StringComparer.Ordinal);
            var sold = new List<KeyValuePair<CommissionSale, StaffMember>>();
            var shopMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);     // "id|yyyy-MM" -> the base in it
            // First pass only sums each person's monthly base, so tiers in the second pass see the
            // whole month before any line is billed.
            foreach (CommissionSale cs in receipts ?? new List<CommissionSale>())
            {
                if (cs == null || cs.Sale == null) continue;
                StaffMember p = PersonOf(cs.Sale, cs.CashierId, staff, users);
                sold.Add(new KeyValuePair<CommissionSale, StaffMember>(cs, p));
                if (p == null) continue;
                decimal[] bs = Bases(cs.Sale, rules);
                for (int i = 0; i < cs.Sale.Lines.Count; i++)
                {
                    bool bb;
                    // The rate is discarded; every line adds to the month base, whatever its rate.
                    RateOf(cs.Sale.Lines[i], p, rules, out bb);
                    string k = p.Id + "|" + cs.Sale.Time.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                    decimal cur; shopMonth.TryGetValue(k, out cur); shopMonth[k] = cur + bs[i];
                }
            }
            var staffRate = new Dictionary<string, decimal>(StringComparer.Ordinal);     // "S:id|rate" -> base billed at `rate`
            foreach (KeyValuePair<CommissionSale, StaffMember> pair in sold)
            {
                Sale s = pair.Key.Sale; StaffMember person = pair.Value;
                // Unassigned sales are grouped by cashier name so each cashier's unassigned sales
                // get their own row.
                string key = person != null ? "S:" + person.Id : "U:" + s.Cashier;
                CommissionRow row;
                if (!rows.TryGetValue(key, out row))
                {
                    row = new CommissionRow { Staff = person != null ? person.Id : "", Name = person != null ? person.Name : s.Cashier ?? "" };
                    rows[key] = row; report.Rows.Add(row);
                    if (person != null) staffByKey[person.Id] = person;
                }
                long gross = Money.ToMinor(s.Total);
                // Receipts count as SALE +1, VOID -1, any other kind 0, while gross is added for
                // every kind.
                int sign = s.Kind == "SALE" ? 1 : s.Kind == "VOID" ? -1 : 0;
                row.Receipts += sign; row.Sales += gross;
                string day = s.Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string mon = s.Time.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                long[] d; if (!row.ByDay.TryGetValue(day, out d)) { d = new long[3]; row.ByDay[day] = d; }
                d[0] += gross;
                if (person == null) continue;
                decimal[] b = Bases(s, rules);
                decimal bestRate = -1;
                decimal mv; shopMonth.TryGetValue(person.Id + "|" + mon, out mv);
                // Example: tiers 1000 at 2% and 5000 at 3% with a month base of 6000 gives 3%;
                // below 1000 it stays -1, no tier.
                foreach (KeyValuePair<decimal, decimal> tr in rules.Tiers) if (mv >= tr.Key) bestRate = tr.Value;
                if (bestRate >= 0 && person.Commission == null) row.Tiers[mon] = bestRate;        // the tier is recorded for people without a rate of their own
                for (int i = 0; i < s.Lines.Count; i++)
                {
                    bool baseRate;
                    decimal rate = RateOf(s.Lines[i], person, rules, out baseRate);
                    // Tiers replace only the base rate; product, category and person rates are
                    // kept.
                    if (baseRate && bestRate >= 0) rate = bestRate;
                    // Rates are keyed in hundredths of a percent so equal rates share one bucket
                    // exactly.
                    long rt = Money.ToPctHundredths(rate), bp = Money.ToMinor(b[i]);
                    long[] a; if (!row.ByRate.TryGetValue(rt, out a)) { a = new long[2]; row.ByRate[rt] = a; }
                    a[0] += bp;
                    string rk = key + "|" + rt.ToString(CultureInfo.InvariantCulture);
                    decimal cur; staffRate.TryGetValue(rk, out cur); staffRate[rk] = cur + b[i];
                    // Daily commission is rounded per line, so the days may not add up to the
                    // row's commission.
                    row.Base += bp; d[1] += bp; d[2] += Money.ToMinor(b[i] * rate / 100m);
                }
            }
            foreach (CommissionRow row in report.Rows)
            {
                if (row.Unassigned) continue;
                string prefix = "S:" + row.Staff + "|";
                foreach (KeyValuePair<long, long[]> kv in row.ByRate)
                {
                    decimal bm; staffRate.TryGetValue(prefix + kv.Key.ToString(CultureInfo.InvariantCulture), out bm);
                    // Commission per rate is taken from the unrounded summed base, rounded once,
                    // to keep rounding error from building up per line.
                    kv.Value[1] = Money.ToMinor(bm * Money.FromPctHundredths(kv.Key) / 100m);
                    row.Commission += kv.Value[1];
                }
            }
            // assigned people first by their sales, then by name; the unassigned always last
            report.Rows.Sort((a, b) =>
            {
                // Unassigned rows sort last whatever their sales.
                if (a.Unassigned != b.Unassigned) return a.Unassigned ? 1 : -1;
                int c = b.Sales.CompareTo(a.Sales);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
            });
            foreach (CommissionRow row in report.Rows) { report.Sales += row.Sales; report.Base += row.Base; report.Commission += row.Commission; report.Receipts += row.Receipts; }
            return report;
        }

        /// <summary>A person's row in the report, null if the report has none (unassigned doesn't count).</summary>
        public static CommissionRow Of(CommissionReport rep, string staffId)
        {
            if (rep != null) foreach (CommissionRow r in rep.Rows) if (r.Staff == (staffId ?? "") && !r.Unassigned) return r;
            return null;
        }

        /// <summary>The key a salary advance's period line carries: "from..to", ASCII dates.</summary>
        public static string PeriodKey(DateTime from, DateTime to)
        {
            return from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".." + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
