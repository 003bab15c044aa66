/*
 * Builds an accounting journal for a date window from till receipts and account events. Build
 * keeps only the records inside the window and sorts them. It cancels each void against a
 * same-key, same-day sale that it exactly negates, then groups what remains into vouchers keyed by
 * kind and number. Each receipt or event adds signed amounts to a Sums accumulator through the two
 * Post overloads: positive is debit and negative is credit. Open creates a voucher head and
 * accumulator the first time a key is seen and records that order; the finish step turns nonzero
 * balances into sorted debit and credit lines and orders the vouchers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Builds a correct journal out of a branch's own records.</summary>
    public static class AccBuilder
    {
        /// <summary>
        /// Turns receipts and account events into balanced vouchers.
        /// Nothing is renumbered, filled in or "fixed" — a void that has no
        /// matching sale is posted exactly as it stands.
        /// </summary>
        public static AccJournal Build(DateTime from, DateTime to,
            IEnumerable<AccReceipt> receipts, IEnumerable<AccEvent> events, AccOptions options)
        {
            var journal = new AccJournal();
            journal.From = from.Date;
            journal.To = to.Date;
            // Bounds given backwards are swapped, so the inclusive date filter below still works.
            if (journal.To < journal.From) { var t = journal.From; journal.From = journal.To; journal.To = t; }
            // Null options fall back to defaults, and the journal keeps the object actually used.
            journal.Options = options ?? new AccOptions();
            var o = journal.Options;

            // ── only what actually happened in the window ─────────────
            var sales = new List<AccReceipt>();
            // Only the date part is compared and both ends are inclusive; null entries are
            // skipped.
            if (receipts != null)
                foreach (var r in receipts)
                    if (r != null && r.Day.Date >= journal.From && r.Day.Date <= journal.To)
                        sales.Add(r);

            // Ties on time are broken by ordinal receipt number, so the order is repeatable; this
            // order also decides which sale a void may pair with.
            sales.Sort((a, b) => { var c = a.Time.CompareTo(b.Time); return c != 0 ? c : string.CompareOrdinal(a.Number, b.Number); });

            // ── a void and its sale on this journal cancel out ────────
            var bySale = new Dictionary<string, AccReceipt>(StringComparer.Ordinal);
            // If two sales share a key and day, the later one in sort order overwrites the
            // earlier, so a void can only pair with that one.
            foreach (var r in sales)
                if (r.IsSale) bySale[r.Key + "@" + Fmt.Date(r.Day)] = r;

            var cancelled = new HashSet<AccReceipt>();
            foreach (var r in sales)
            {
                if (r.Kind != "VOID") continue;
                AccReceipt s;
                if (!bySale.TryGetValue(r.Key + "@" + Fmt.Date(r.Day), out s)) continue;
                // A sale already paired is not reused, so two voids for one sale cancel it once.
                // Amounts must negate exactly: a sale of 1500 with VAT 250 pairs only with a void
                // of -1500 and -250. An unmatched void is posted as a reversal voucher.
                if (cancelled.Contains(s) || s.Total != -r.Total || s.Vat != -r.Vat) continue;
                cancelled.Add(s); cancelled.Add(r);
                // Counts pairs, not receipts.
                journal.VoidedOut++;
            }

            // ── group into vouchers ───────────────────────────────────
            var order = new List<string>();
            var groups = new Dictionary<string, Sums>(StringComparer.Ordinal);
            var heads = new Dictionary<string, AccVoucher>(StringComparer.Ordinal);

            foreach (var r in sales)
            {
                if (cancelled.Contains(r)) continue;
                // Any kind other than RETURN or VOID is treated as a sale.
                string kind = r.Kind == "RETURN" ? "return" : r.Kind == "VOID" ? "void" : "sales";
                switch (kind) { case "sales": journal.Receipts++; break; case "return": journal.Returns++; break; default: journal.VoidReversals++; break; }

                string day = Fmt.Date(r.Day).Replace("-", "");
                string pre = kind == "sales" ? "S" : kind == "return" ? "R" : "V";
                // Per-receipt mode gives a voucher per receipt, such as "S-1042". Otherwise there
                // is one voucher per kind per day, numbered with the day's digits without hyphens.
                string num = o.PerReceipt ? pre + "-" + r.Number : pre + "-" + day;
                // A branch other than empty or "main" is appended, so branches never share a
                // voucher.
                if (r.Branch.Length > 0 && r.Branch != "main") num += "-" + r.Branch;

                string gk = kind + "|" + num;
                Sums s = Open(gk, kind, num, r.Day, r.Branch, order, groups, heads);
                s.Count++;
                // A return references the receipt in RefNumber; the others reference their own
                // number.
                if (o.PerReceipt) heads[gk].Reference = kind == "return" ? r.RefNumber : r.Number;
                Post(s, r, o);

                if (o.Cost && r.Cost != 0)
                {
                    // Cost goes to its own voucher. In per-receipt mode a return or void gets a
                    // "-R" or "-V" suffix so it does not share the sale's cost voucher. In daily
                    // mode all kinds add into one cost voucher for the day.
                    string cnum = (o.PerReceipt ? "C-" + r.Number + (kind == "sales" ? "" : "-" + pre) : "C-" + day)
                                + (r.Branch.Length > 0 && r.Branch != "main" ? "-" + r.Branch : "");
                    string cgk = "cogs|" + cnum;
                    Sums cs = Open(cgk, "cogs", cnum, r.Day, r.Branch, order, groups, heads);
                    cs.Count++;
                    if (o.PerReceipt) heads[cgk].Reference = r.Number;
                    // A positive cost debits cogs and credits inventory; a negative cost reverses
                    // both.
                    cs.Add("cogs", "", r.Cost);
                    cs.Add("inventory", "", -r.Cost);
                }
            }

            var evs = new List<AccEvent>();
            if (events != null)
                foreach (var e in events)
                    if (e != null && e.Amount != 0 && e.Day.Date >= journal.From && e.Day.Date <= journal.To)
                        evs.Add(e);
            evs.Sort((a, b) => a.Time.CompareTo(b.Time));

            var seq = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var ev in evs)
            {
                string code = EventCode(ev.Kind);
                // Kinds with no code are not posted at all.
                if (code == null) continue;
                string day = Fmt.Date(ev.Day).Replace("-", "");
                string num = code + "-" + day + (ev.Branch.Length > 0 && ev.Branch != "main" ? "-" + ev.Branch : "");
                if (o.PerReceipt)
                {
                    // Each event gets its own voucher, numbered 1, 2, … in time order within code,
                    // day and branch; for example, the second cash_out of a day ends in "-2". A
                    // missing key leaves n at 0.
                    int n; seq.TryGetValue(num, out n); n++; seq[num] = n;
                    num += "-" + n.ToString(CultureInfo.InvariantCulture);
                }
                // The key uses the code while the head gets the event's kind, so in daily mode all
                // payroll kinds share one PR voucher whose Kind is that of its first event.
                string gk = code + "|" + num;
                Sums s = Open(gk, ev.Kind, num, ev.Day, ev.Branch, order, groups, heads);
                s.Count++;
                if (o.PerReceipt) heads[gk].Narration = ev.Note ?? "";
                Post(s, ev, o);
            }

            // ── finish ────────────────────────────────────────────────
            foreach (var gk in order)
            {
                AccVoucher v = heads[gk];
                Sums s = groups[gk];
                v.Count = s.Count;
                foreach (var key in s.Keys)
                {
                    long bal = s.Amounts[key];
                    // Legs that net to zero are dropped. If all of them do, for example equal cash
                    // in and out on one daily voucher, the voucher is left out of the journal.
                    if (bal == 0) continue;
                    // Splits at the newline that Sums.Add puts between bucket and party.
                    int cut = key.IndexOf('\n');
                    var line = new AccLine { Bucket = key.Substring(0, cut), Party = key.Substring(cut + 1) };
                    if (bal > 0) line.Debit = bal; else line.Credit = -bal;
                    v.Lines.Add(line);
                }
                if (v.Lines.Count == 0) continue;
                v.Lines.Sort((a, b) =>
                {
                    // Debit lines come first, then lines are ordered by bucket rank, bucket name
                    // and party.
                    int c = (a.Debit > 0 ? 0 : 1).CompareTo(b.Debit > 0 ? 0 : 1);
                    if (c != 0) return c;
                    c = AccBucket.Rank(a.Bucket).CompareTo(AccBucket.Rank(b.Bucket));
                    if (c != 0) return c;
                    c = string.CompareOrdinal(a.Bucket, b.Bucket);
                    return c != 0 ? c : string.CompareOrdinal(a.Party, b.Party);
                });
                journal.Vouchers.Add(v);
            }
            // Vouchers are ordered by day, then KindRank; kinds ranked 12 share a rank and fall to
            // ordinal number order.
            journal.Vouchers.Sort((a, b) =>
            {
                int c = a.Day.CompareTo(b.Day);
                if (c != 0) return c;
                c = KindRank(a.Kind).CompareTo(KindRank(b.Kind));
                return c != 0 ? c : string.CompareOrdinal(a.Number, b.Number);
            });
            return journal;
        }

        /// <summary>
        /// Per-voucher accumulator of signed balances keyed by bucket and party.
        /// </summary>
        private sealed class Sums
        {
            public int Count;
            // Insertion order, so two runs of the same data agree exactly.
            public readonly List<string> Keys = new List<string>();
            public readonly Dictionary<string, long> Amounts = new Dictionary<string, long>(StringComparer.Ordinal);
            public void Add(string bucket, string party, long signed)
            {
                // Zero amounts are skipped, so a leg never given a real amount never enters Keys.
                if (signed == 0) return;
                string key = bucket + "\n" + party;
                long cur;
                // For a new key, cur stays 0, so the first amount is stored as given.
                if (!Amounts.TryGetValue(key, out cur)) Keys.Add(key);
                Amounts[key] = cur + signed;
            }
        }

        private static Sums Open(string gk, string kind, string number, DateTime day, string branch,
            List<string> order, Dictionary<string, Sums> groups, Dictionary<string, AccVoucher> heads)
        {
            Sums s;
            // An existing group is returned unchanged, so the head's day and branch are those of
            // the first record that opened it.
            if (groups.TryGetValue(gk, out s)) return s;
            s = new Sums();
            groups[gk] = s; order.Add(gk);
            heads[gk] = new AccVoucher
            {
                Kind = kind,
                Number = "POS-" + number,
                Day = day.Date,
                Branch = branch ?? ""
            };
            return s;
        }

        /// <summary>
        /// Maps an event kind to its voucher code; several staff and payroll kinds share a code,
        /// and null means the kind is not posted.
        /// </summary>
        private static string EventCode(string kind)
        {
            switch (kind)
            {
                case "credit_payment": return "CR";
                case "cash_in": return "CI";
                case "cash_out": return "CO";
                case "expense": return "EX";
                case "supplier_invoice": return "PI";
                case "supplier_payment": return "PP";
                case "supplier_credit": return "PC";
                case "over_short": return "OS";
                case "staff_advance": case "staff_advance_out": return "SA";
                case "staff_settle_out": case "staff_settle": return "SS";
                case "staff_commission": return "SC";
                case "payroll_employer": case "payroll_advance": case "payroll_si":
                case "payroll_gross": case "payroll_other": case "payroll_tax": case "payroll_net": return "PR";
                case "advance_vat": return "AV";
                case "advance_vat_back": return "AVR";
                default: return null;
            }
        }

        /// <summary>
        /// Order the kinds of vouchers on one day are listed in.
        /// </summary>
        public static int KindRank(string kind)
        {
            // Payroll, staff, over-short and advance VAT kinds are not listed and rank 12.
            switch (kind)
            {
                case "sales": return 1;
                case "return": return 2;
                case "void": return 3;
                case "cogs": return 4;
                case "credit_payment": return 5;
                case "cash_in": return 6;
                case "cash_out": return 7;
                case "expense": return 8;
                case "supplier_invoice": return 9;
                case "supplier_payment": return 10;
                case "supplier_credit": return 11;
                default: return 12;
            }
        }

        /// <summary>One till transaction — signed the same way its number is.</summary>
        private static void Post(Sums s, AccReceipt r, AccOptions o)
        {
            // With Parties off, all receivables are lumped under an empty party.
            string who = o.Parties ? (r.CustomerName ?? "") : "";

            s.Add("cash", "", r.Cash);
            s.Add("card", "", r.Card);
            s.Add("card_terminal", "", r.CardTerminal);
            s.Add("card_qr", "", r.CardQr);
            s.Add("receivables", who, r.Credit);
            s.Add("loyalty", "", r.Points);

            // Whatever the payments don't cover goes to rounding,
            // so the voucher keeps its balance.
            s.Add("rounding", "", r.Total - (r.Cash + r.Card + r.CardTerminal + r.CardQr + r.Credit + r.Points));

            // So far the debit side sums to Total. The credits below balance it only when Vat,
            // ServiceExVat and the goods net add up to Total. For example, a Total of 1000 paid
            // with 995 cash gives a rounding debit of 5.
            s.Add(AccBucket.OfVat(r.VatPctH), "", -r.Vat);
            s.Add("service", "", -r.ServiceExVat);

            // ── goods ────────────────────────────────────────────────
            long goods = r.GoodsExVat;
            // Returns credit the returns bucket with the recorded sign and skip the discount and
            // sales split.
            if (r.Kind == "RETURN") { s.Add("returns", "", -goods); return; }

            bool discount = o.Discounts && r.DiscountExVat != 0;
            // The discount is shown gross. For example, goods of 900 with a discount of 100 credit
            // sales 1000 and debit discounts 100, which nets to 900.
            long lines = discount ? goods + r.DiscountExVat : goods;
            if (discount) s.Add("discounts", "", r.DiscountExVat);

            // Any SalesBy value other than "single" or "rate" falls through to the category split.
            if (o.SalesBy == "single") { s.Add("sales", "", -lines); return; }

            if (o.SalesBy == "rate") { s.Add(AccBucket.OfRate(r.VatPctH), "", -lines); return; }

            // ── by category ──────────────────────────────────────────
            // Split the net over the buckets in proportion to each line's
            // weight in the sale, so the legs add up to the total to the cent.
            var cats = new List<string>();
            var weights = new List<long>();
            var amounts = new List<long>();
            long wsum = 0;
            foreach (var l in r.Lines)
            {
                // With a discount, each line's Gross is used; otherwise its NetExVat is used.
                long amt = discount ? l.Gross : l.NetExVat;
                // A null category is grouped with the empty one, and categories match by exact
                // string.
                int i = cats.IndexOf(l.Category ?? "");
                if (i < 0) { cats.Add(l.Category ?? ""); weights.Add(Math.Abs(amt)); amounts.Add(amt); }
                else { weights[i] += Math.Abs(amt); amounts[i] += amt; }
                wsum += amt;
            }
            // A receipt with no lines posts the whole amount to the empty category's bucket.
            if (cats.Count == 0) { s.Add(AccBucket.OfCategory(""), "", -lines); return; }

            // If line amounts already sum exactly to the target, they are used as they stand;
            // otherwise the target is handed to TaxReport.Share with the absolute weights.
            long[] split = wsum == lines ? amounts.ToArray() : TaxReport.Share(lines, weights);
            for (int i = 0; i < cats.Count; i++)
                s.Add(AccBucket.OfCategory(cats[i]), "", -split[i]);
        }

        /// <summary>One non-sale event — signed with the channel's own convention.</summary>
        private static void Post(Sums s, AccEvent e, AccOptions o)
        {
            string who = o.Parties ? (e.Name ?? "") : "";
            // Each case adds equal and opposite amounts, so every event balances on its own; every
            // kind EventCode maps has a case here.
            long v = e.Amount;
            switch (e.Kind)
            {
                case "credit_payment": s.Add("cash", "", v); s.Add("receivables", who, -v); break;
                case "cash_in": s.Add("cash", "", v); s.Add("clearing", "", -v); break;
                case "cash_out": s.Add("clearing", "", v); s.Add("cash", "", -v); break;
                // The expense bucket is chosen by the event's Name, which is also the party when
                // Parties is on.
                case "expense": s.Add(AccBucket.OfExpense(e.Name), "", v); s.Add("clearing", "", -v); break;
                case "supplier_invoice": s.Add("purchases", "", v); s.Add("payables", who, -v); break;
                case "supplier_payment": s.Add("payables", who, v); s.Add("clearing", "", -v); break;
                case "supplier_credit": s.Add("payables", who, v); s.Add("purchases", "", -v); break;
                // A positive amount debits cash; a negative one reverses both legs.
                case "over_short": s.Add("cash", "", v); s.Add("cash_over_short", "", -v); break;
                case "staff_advance": s.Add("staff_advances", who, v); s.Add("cash", "", -v); break;
                // The "_out" kinds go through clearing instead of the till.
                case "staff_advance_out": s.Add("staff_advances", who, v); s.Add("clearing", "", -v); break;
                case "staff_settle": s.Add("staff_payable", who, v); s.Add("cash", "", -v); break;
                case "staff_settle_out": s.Add("staff_payable", who, v); s.Add("clearing", "", -v); break;
                case "staff_commission": s.Add("commission", "", v); s.Add("staff_payable", who, -v); break;
                case "advance_vat": s.Add("clearing", "", v); s.Add(AccBucket.OfVat(e.VatPctH), "", -v); break;
                case "advance_vat_back": s.Add(AccBucket.OfVat(e.VatPctH), "", v); s.Add("clearing", "", -v); break;
                case "payroll_gross": s.Add(AccBucket.OfExpense("salaries"), "", v); s.Add("payroll_payable", who, -v); break;
                case "payroll_employer": s.Add(AccBucket.OfExpense("employer_contributions"), "", v); s.Add("si_payable", "", -v); break;
                case "payroll_si": s.Add("payroll_payable", who, v); s.Add("si_payable", "", -v); break;
                case "payroll_tax": s.Add("payroll_payable", who, v); s.Add("payroll_tax", "", -v); break;
                case "payroll_advance": s.Add("payroll_payable", who, v); s.Add("staff_advances", who, -v); break;
                case "payroll_other": s.Add("payroll_payable", who, v); s.Add(AccBucket.OfExpense("salaries"), "", -v); break;
                case "payroll_net": s.Add("payroll_payable", who, v); s.Add("clearing", "", -v); break;
            }
        }
    }

    /// <summary>
    /// The shop's own details.
    /// </summary>
    public sealed class AccShop
    {
        public string Name = "";
        public string TaxNumber = "";
        public string TaxLabel = "";
        public string Currency = "";
    }

    /// <summary>An import document, ready to hand over as raw bytes.</summary>
    public sealed class AccFile
    {
        public string Name = "";
        public string ContentType = "application/octet-stream";
        /// <summary>
        /// A new instance starts with an empty array, not null.
        /// </summary>
        public byte[] Bytes = new byte[0];
    }

    /// <summary>
    /// One posting, flattened back out with its voucher and account.
    /// </summary>
    public sealed class AccRow
    {
        /// <summary>
        /// The fields are filled by code outside this builder; Build never creates an AccRow.
        /// </summary>
        public AccVoucher Voucher;
        public AccLine Line;
        public AccAccount Account;
        public string Ledger = "";
        public string Contact = "";
    }
}
