using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    /// <summary>One customer's history, flattened to what a rule can ask of it, with an
    /// ordered list of the purchases themselves.</summary>
    public sealed class CrmFacts
    {
        public string Cid = "";

        public string Name = "";
        public string Phone = "";
        public string Email = "";
        public string City = "";
        public string Birthday = "";    // "MM-dd" only - the year is never kept
        public string Rfm = "";         // segment, filled by <see cref="CrmRfm.Score"/>
        public string Branch = "";      // most recently seen branch
        public List<string> Tags = new List<string>();

        /// <summary>Consent entries by channel.</summary>
        public Dictionary<string, CrmConsentEntry> Consent =
            new Dictionary<string, CrmConsentEntry>(StringComparer.Ordinal);

        /// <summary>Stamps into the next free voucher, or -1 when the card has no stamp card.</summary>
        public int StampsLeft = -1;

        /// <summary>Start of the current overdue spell, or <see cref="DateTime.MinValue"/> when
        /// never owed.</summary>
        public DateTime CreditSince = DateTime.MinValue;

        public DateTime Created = DateTime.MinValue;

        public readonly List<CrmPurchase> Purchases = new List<CrmPurchase>();

        public long Balance;
        public long Points;
        public int R;
        public int F;
        public int M;

        /// <summary>
        /// Returns are left out of first and last purchase, so a refund does not count as a visit.
        /// MinValue means no purchase at all.
        /// </summary>
        public DateTime First =>
            Purchases.Any(p => !p.Return) ? Purchases.Where(p => !p.Return).Min(p => p.Day) : DateTime.MinValue;

        public DateTime Last =>
            Purchases.Any(p => !p.Return) ? Purchases.Where(p => !p.Return).Max(p => p.Day) : DateTime.MinValue;

        public int Count => Purchases.Count(p => !p.Return);
        /// <summary>
        /// Spent includes returns, unlike Count, so refund amounts are added into the total.
        /// </summary>
        public long Spent => Purchases.Sum(p => p.Amount);
        public long SpentSince(DateTime from) => Purchases.Where(p => p.Day >= from).Sum(p => p.Amount);
        public int VisitsSince(DateTime from) => Purchases.Count(p => p.Day >= from && !p.Return);

        /// <summary>Ticket-line names bought most often, ties broken by name. Never more than
        /// <paramref name="top"/> of them.</summary>
        public List<KeyValuePair<string, int>> Favourites(int top)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var p in Purchases)
            {
                if (p.Return) { continue; }
                // A product appearing twice on one ticket counts twice.
                foreach (var n in p.Products) { counts.TryGetValue(n, out var c); counts[n] = c + 1; }
            }
            return counts.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal)
                         .Take(top).ToList();
        }

        /// <summary>Where this customer buys - the most recently seen <see cref="Branch"/> when
        /// known, otherwise the branch recorded against most purchases, ties broken by name.</summary>
        public string MainBranch() =>
            Branch.Length > 0 ? Branch
            : Purchases.Where(p => p.Branch.Length > 0 && !p.Return)
                .GroupBy(p => p.Branch).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key).FirstOrDefault() ?? "";
    }

    /// <summary>One committed sale, as a rule or a segment needs to see it.</summary>
    public sealed class CrmPurchase
    {
        public DateTime Day;
        public long Amount;
        public bool Return;
        public string Branch = "";
        public string No = "";
        public List<string> Products = new List<string>();
    }
}
