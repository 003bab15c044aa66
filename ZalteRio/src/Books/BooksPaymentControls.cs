/*
 * Builds posting lines that move customer or supplier control accounts when a payment's
 * allocations or unapplied amount change. Build adds the unapplied change to the branch's
 * allocated changes, then turns each branch amount into a signed line on the receivables or
 * payables control. Reclassify moves a payment's unapplied amount from payables to supplier
 * advances. Both go through Add, which drops zero amounts and converts signed amounts into debit
 * or credit.
 */
using System;
using System.Collections.Generic;
using ZalteRio.Suite;

namespace ZalteRio.Books
{
    /// Clearing lines required to keep payment controls subledger-balanced.
    public static class BooksPaymentControls
    {
        public static List<PostingLine> Build(bool purchases, string party, string branch,
            IDictionary<string, long> allocatedChanges, long unallocatedDelta,
            bool advanceAsset = false)
        {
            // The caller's dictionary is copied, so adding the unapplied delta never changes it.
            var result = new Dictionary<string, long>(allocatedChanges, StringComparer.Ordinal);
            // A purchase payment already held as an advance asset keeps its unapplied part on
            // supplier advances instead of the payables control.
            bool deposit = purchases && advanceAsset;
            if (!deposit)
            {
                result.TryGetValue(branch, out long current);
                result[branch] = checked(current + unallocatedDelta);
            }
            var lines = new List<PostingLine>();
            // Purchases post the change as given, and sales negate it. Example: a sale with main
            // branch allocated 50 and unallocated 20 gives main 70, which becomes a 70 credit on
            // "ar".
            foreach (KeyValuePair<string, long> row in result)
                Add(lines, purchases ? "ap" : "ar", purchases ? "supplier" : "customer",
                    party, row.Key, purchases ? row.Value : checked(-row.Value));
            if (deposit)
                Add(lines, "supplier_advances", "supplier", party, branch, unallocatedDelta);
            return lines;
        }

        /// Moves an unapplied supplier payment from payables control to
        /// supplier advances.
        public static List<PostingLine> Reclassify(BooksBillPayment payment)
        {
            // A payment already flagged as an advance asset, or one with a negative unapplied
            // amount, cannot be reclassified. A zero amount yields an empty list.
            if (payment.AdvanceAsset || payment.Unallocated < 0L)
                throw new BooksException("bks_invalid_entry");
            var lines = new List<PostingLine>();
            Add(lines, "supplier_advances", "supplier", payment.Supplier, payment.Branch,
                payment.Unallocated);
            Add(lines, "ap", "supplier", payment.Supplier, payment.Branch,
                checked(-payment.Unallocated));
            return lines;
        }

        /// <summary>
        /// Positive amounts become debits and negative amounts become credits of the absolute
        /// value. Example: -30 gives Credit 30.
        /// </summary>
        static void Add(List<PostingLine> lines, string account, string kind, string party,
                        string branch, long debit)
        {
            if (debit == 0L)
                return;
            lines.Add(new PostingLine
            {
                AccountKey = account, PartyKind = kind, PartyId = party, Branch = branch,
                Debit = debit > 0L ? debit : 0L,
                Credit = debit < 0L ? checked(-debit) : 0L
            });
        }
    }
}
