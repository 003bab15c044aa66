using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The journal: the voucher list plus the verification.  <see cref="Journal"/>
    /// builds it; nothing downstream re‑derives records.  The trial balance, the
    /// ledgers, the P&amp;L, the VAT return and the day‑book all read this one
    /// structure — which is what makes them agree.
    /// </summary>
    public sealed class AccJournal
    {
        /// <summary>The period, as posted.</summary>
        public DateTime From, To;
        /// <summary>
        /// Voucher counts for the window, set by the builder, not by anything in this class.
        /// </summary>
        public int Receipts, VoidedOut, VoidReversals, Returns;
        /// <summary>Stock taken in over the window (receivings) — goods bought, not cost of sales.</summary>
        public long StockReceived;
        public AccOptions Options = new AccOptions();

        public readonly List<AccVoucher> Vouchers = new List<AccVoucher>();

        /// <summary>Balanced when every voucher is.</summary>
        public bool Balanced
        {
            get
            {
                // One unbalanced voucher makes the whole journal unbalanced; an empty journal
                // counts as balanced.
                foreach (AccVoucher v in Vouchers) if (!v.Balanced) return false;
                return true;
            }
        }

        /// <summary>Sum of credits minus debits over the bucket(s) satisfying <paramref name="bucket"/> — the form every report uses.</summary>
        public long NetCredit(Func<string, bool> bucket)
        {
            // Credit minus debit, so revenue and VAT collected come out positive and refunds or
            // reversals reduce them.
            long t = 0;
            foreach (AccVoucher v in Vouchers)
                foreach (AccLine l in v.Lines)
                    if (bucket(l.Bucket)) t += l.Credit - l.Debit;
            return t;
        }

        /// <summary>Net collected per VAT bucket — the return's columns.</summary>
        public SortedDictionary<long, long> VatByRate()
        {
            var map = new SortedDictionary<long, long>();
            foreach (AccVoucher v in Vouchers)
                foreach (AccLine l in v.Lines)
                {
                    // Only VAT buckets count; the ordinal comparison keeps the prefix match
                    // independent of culture.
                    if (!l.Bucket.StartsWith("vat:", StringComparison.Ordinal)) continue;
                    long rate;
                    // A tail that does not parse leaves the rate at 0, so its amounts fold into
                    // the zero-rate column rather than being dropped.
                    long.TryParse(AccBucket.Tail(l.Bucket), NumberStyles.Integer, CultureInfo.InvariantCulture, out rate);
                    // A missing key leaves cur at 0, so the first line for a rate starts its
                    // total.
                    long cur; map.TryGetValue(rate, out cur);
                    map[rate] = cur + l.Credit - l.Debit;
                }
            return map;
        }

        public long NetVat { get { return NetCredit(b => b.StartsWith("vat:", StringComparison.Ordinal)); } }
        public long NetBase { get { return NetCredit(b =>
        {
            string f = AccBucket.Family(b);
            // The net base is sales before VAT with discounts and returns netted in; each family
            // name listed here must match what AccBucket.Family returns.
            return f == "sales" || f == "sales:" || f == "sales_rate:" || f == "service" || f == "discounts" || f == "returns";
        }); } }

        /// <summary>Buckets present, in report order.</summary>
        public List<string> Buckets()
        {
            var seen = new List<string>();
            foreach (AccVoucher v in Vouchers)
                foreach (AccLine l in v.Lines)
                    if (!seen.Contains(l.Bucket)) seen.Add(l.Bucket);
            // Buckets sort by rank first and then ordinally, so every report lists them in the
            // same order whatever the voucher order.
            seen.Sort((a, b) =>
            {
                int c = AccBucket.Rank(a).CompareTo(AccBucket.Rank(b));
                return c != 0 ? c : string.CompareOrdinal(a, b);
            });
            return seen;
        }
    }
}
