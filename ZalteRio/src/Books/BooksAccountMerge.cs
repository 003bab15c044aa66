/*
 * Checks that one ledger account can be merged into another, works out which branch and
 * cost-centre balances must move, turns them into paired posting lines, and follows merge chains
 * when an entry is reversed. Validate is the gate. Transfers reads the source account's month
 * balances and returns a sorted list that feeds Lines. Failures surface as BooksException codes,
 * and arithmetic overflow in Transfers is reported as bks_amount_too_large.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalteRio.Suite;

namespace ZalteRio.Books
{
    /// <summary>
    /// One branch and cost-centre pair with the net debit-minus-credit amount to move; an empty
    /// CostCentre holds the branch-level remainder.
    /// </summary>
    public sealed class BooksAccountTransfer
    {
        public string Branch = "", CostCentre = "";
        public long Balance;
    }

    public static class BooksAccountMerge
    {
        public static void Validate(BooksAccount? source, BooksAccount? target,
            IEnumerable<BooksAccount> chart, string currency)
        {
            // Every failed condition gives the same bks_merge_invalid. Both accounts must exist,
            // differ, be unlocked, not be system accounts, not be merged already, match in Kind
            // and Sub, and not count as money accounts for BooksCashFlow. Each must carry either
            // no currency or the given one, the target must be active, and no account in the chart
            // may have the source as Parent.
            if (source == null || target == null || source.Id == target.Id || source.Locked ||
                target.Locked || source.System.Length > 0 || target.System.Length > 0 || !target.Active ||
                source.MergedTo.Length > 0 || target.MergedTo.Length > 0 || source.Kind != target.Kind ||
                source.Sub != target.Sub || BooksCashFlow.Money(source) || BooksCashFlow.Money(target) ||
                (source.Currency.Length > 0 && source.Currency != currency) ||
                (target.Currency.Length > 0 && target.Currency != currency) ||
                chart.Any(a => a.Parent == source.Id)) throw new BooksException("bks_merge_invalid");
        }

        /// <summary>Branch and cost-centre balances of the source account to move. In each month and
        /// cost centre, the rows without a branch must balance the rows with one.</summary>
        public static List<BooksAccountTransfer> Transfers(IEnumerable<BooksMonthBalance> balances, string source)
        {
            try
            {
                var rows = balances.Where(b => b.Account == source).ToList();
                var dimensions = new Dictionary<string, BooksAccountTransfer>(StringComparer.Ordinal);
                foreach (var month in rows.GroupBy(b => b.Month + "\n" + b.CostCentre))
                {
                    var unassigned = Sum(month.Where(b => b.Branch.Length == 0));
                    if (unassigned != Sum(month.Where(b => b.Branch.Length > 0)))
                        throw new BooksException("bks_merge_invalid");
                }
                foreach (var row in rows.Where(r => r.Branch.Length > 0))
                {
                    if (!BooksKeys.Identifier(row.Branch)) throw new BooksException("bks_merge_invalid");
                    var delta = checked(row.Debit - row.Credit);
                    Add(dimensions, row.Branch, row.CostCentre, delta);
                    // A movement on a branch inside a cost centre is offset on that branch's
                    // blank-centre entry. A debit of 100 on branch b1, centre c1 gives b1/c1 +100
                    // and b1/'' −100; rows that already have no centre land on b1/'' directly.
                    if (row.CostCentre.Length > 0) Add(dimensions, row.Branch, "", checked(0 - delta));
                }
                var result = dimensions.Values.Where(t => t.Balance != 0)
                    .OrderBy(t => t.Branch, StringComparer.Ordinal).ThenBy(t => t.CostCentre, StringComparer.Ordinal).ToList();
                // The sum is discarded; it runs only so that checked addition or Math.Abs throws
                // OverflowException when the moved amounts cannot be totalled, which is then
                // reported as bks_amount_too_large.
                result.Aggregate(0L, (total, row) => checked(total + Math.Abs(row.Balance)));
                return result;
            }
            catch (OverflowException) { throw new BooksException("bks_amount_too_large"); }
        }

        private static long Sum(IEnumerable<BooksMonthBalance> rows) =>
            rows.Aggregate(0L, (total, row) => checked(total + (row.Debit - row.Credit)));

        private static void Add(IDictionary<string, BooksAccountTransfer> rows,
            string branch, string centre, long amount)
        {
            var key = branch + "\n" + centre;
            if (!rows.TryGetValue(key, out var row))
                rows[key] = row = new BooksAccountTransfer { Branch = branch, CostCentre = centre };
            row.Balance = checked(row.Balance + amount);
        }

        public static List<PostingLine> Lines(IList<BooksAccountTransfer> transfers, string source, string target, out List<string> centres)
        {
            var lines = new List<PostingLine>(); centres = new List<string>();
            foreach (var t in transfers)
            {
                var amount = Math.Abs(t.Balance);
                // A positive balance is credited off the source and debited to the target, and a
                // negative one the reverse, so a balance of 250 gives a source credit of 250 and a
                // target debit of 250. Each transfer adds its cost centre to centres twice, once
                // per line, so centres[i] belongs to lines[i].
                lines.Add(new PostingLine { AccountKey = "id:" + source, Branch = t.Branch,
                    Debit = t.Balance < 0 ? amount : 0, Credit = t.Balance > 0 ? amount : 0 });
                lines.Add(new PostingLine { AccountKey = "id:" + target, Branch = t.Branch,
                    Debit = t.Balance > 0 ? amount : 0, Credit = t.Balance < 0 ? amount : 0 });
                centres.Add(t.CostCentre); centres.Add(t.CostCentre);
            }
            return lines;
        }

        /// <summary>Follows the merge chain for a day on or after each merge day; a cycle check
        /// protects against stored-data corruption.</summary>
        public static BooksAccount ResolveReversal(
            BooksAccount account, IDictionary<string, BooksAccount> chart, string day)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (account.MergedTo.Length > 0)
            {
                // Each hop needs day to be at or after that account's MergedDay in ordinal string
                // order, a MergedTo present in chart, and an Id not seen before; otherwise it
                // throws bks_account_merged.
                if (!seen.Add(account.Id) || string.CompareOrdinal(day, account.MergedDay) < 0 ||
                    !chart.TryGetValue(account.MergedTo, out account))
                    throw new BooksException("bks_account_merged");
            }
            return account;
        }
    }
}
