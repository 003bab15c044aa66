/*
 * Turns operational journals into accounting postings. Totals folds each voucher's lines into
 * debit and credit totals keyed by receipt group, bucket and mapped account. Changes takes two
 * such snapshots and splits them by group. For each group, Delta nets after minus before per
 * bucket and account, and Parts pairs the resulting debits and credits into balanced postings of
 * at most ten lines. SystemAccount maps a bucket's family to a system account key and matches the
 * account-mapping callback that Totals takes. Only the difference between snapshots becomes
 * postings, so identical snapshots produce none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalteRio.Books.Ports;
using ZalteRio.Suite;

namespace ZalteRio.Books
{
    /// Maps immutable operational vouchers to original-currency accounting balances.
    public static class BooksPosFeed
    {
        /// Sums lines independently of voucher order and rejects unbalanced vouchers.
        /// With receipt grouping, vouchers that carry a reference are grouped by
        /// their number.
        public static List<BooksFeedBalance> Totals(AccJournal journal, Func<string, string> account,
                                                    bool perReceipt = false)
        {
            // A sorted ordinal map keeps the output order fixed by key, not by voucher order.
            var total = new SortedDictionary<string, BooksFeedBalance>(StringComparer.Ordinal);
            foreach (AccVoucher voucher in journal.Vouchers)
            {
                long debits = 0L, credits = 0L;
                foreach (AccLine line in voucher.Lines)
                {
                    // Negative amounts are rejected before they can offset other lines.
                    if (line.Debit < 0L || line.Credit < 0L)
                        throw new BooksException("bks_amount_too_large");
                    debits = checked(debits + line.Debit);
                    credits = checked(credits + line.Credit);
                    // Without receipt grouping, or without a voucher reference, lines fall into
                    // the empty group that Changes references by day. Otherwise the group is "r#"
                    // plus the voucher number.
                    string group = perReceipt && voucher.Reference.Length > 0
                        ? "r#" + voucher.Number : "";
                    string mapped = account(line.Bucket);
                    // The newline-separated key keeps a bucket mapped to two different accounts,
                    // or repeated in two groups, as separate rows.
                    string key = group + "\n" + line.Bucket + "\n" + mapped;
                    if (!total.TryGetValue(key, out BooksFeedBalance row))
                        total[key] = row = new BooksFeedBalance
                            { Bucket = line.Bucket, AccountKey = mapped, Group = group };
                    row.Debit = checked(row.Debit + line.Debit);
                    row.Credit = checked(row.Credit + line.Credit);
                }
                // The balance check runs after all of a voucher's lines are summed, so a single
                // unbalanced voucher aborts the whole call.
                if (debits != credits)
                    throw new BooksException("bks_unbalanced");
            }
            return new List<BooksFeedBalance>(total.Values);
        }

        /// Routes an operational bucket family to its indivisible system account.
        public static string SystemAccount(string bucket)
        {
            // Families without a case map to an empty account key.
            switch (AccBucket.Family(bucket))
            {
                case "cash":
                    return "cash";
                case "card":
                case "card_terminal":
                    return "card_clearing";
                case "card_qr":
                    return "wallet_clearing";
                case "receivables":
                    return "ar";
                case "payables":
                    return "ap";
                case "inventory":
                case "purchases":
                    return "inventory";
                case "sales_rate:":
                case "sales":
                case "sales:":
                    return "sales";
                case "vat:":
                    return "vat_out";
                case "service":
                    return "service_income";
                case "discounts":
                    return "sales_discounts";
                case "returns":
                    return "sales_returns";
                case "cogs":
                    return "cogs";
                case "rounding":
                    return "rounding";
                case "cash_over_short":
                    return "cash_over_short";
                case "staff_advances":
                    return "employee_advances";
                case "staff_payable":
                    return "payroll_payable";
                case "commission":
                    return "payroll_expense";
                case "loyalty":
                case "clearing":
                    return "suspense";
                // Payroll costs go to payroll expense and what the run owes to the payroll
                // liability; any other spend waits in suspense for the accountant to classify.
                case "exp:":
                    return bucket == "exp:salaries" || bucket == "exp:employer_contributions" ? "payroll_expense" : "suspense";
                case "payroll_payable":
                case "si_payable":
                case "payroll_tax":
                    return "payroll_payable";
                default:
                    return "";
            }
        }

        /// Produces only the signed balance change that must be posted upstream.
        public static List<PostingLine> Delta(IEnumerable<BooksFeedBalance> before,
                                              IEnumerable<BooksFeedBalance> after)
        {
            // Group is not part of this key, so Changes filters both sides to one group before
            // calling here.
            var map = new SortedDictionary<string, BooksFeedBalance>(StringComparer.Ordinal);
            foreach (var side in new[] { new { rows = before, sign = -1L }, new { rows = after, sign = 1L } })
                foreach (BooksFeedBalance row in side.rows)
                {
                    if (row.Debit < 0L || row.Credit < 0L)
                        throw new BooksException("bks_invalid_entry");
                    string key = row.Bucket + "\n" + row.AccountKey;
                    if (!map.TryGetValue(key, out BooksFeedBalance current))
                        map[key] = current = new BooksFeedBalance
                            { Bucket = row.Bucket, AccountKey = row.AccountKey };
                    // Before rows are subtracted and after rows added. Example: debit 100 before
                    // and 70 after nets to -30, which Add emits as a 30 credit.
                    current.Debit = checked(current.Debit + row.Debit * side.sign);
                    current.Credit = checked(current.Credit + row.Credit * side.sign);
                }
            var result = new List<PostingLine>();
            foreach (BooksFeedBalance row in map.Values)
            {
                // Debit and credit nets are emitted independently, so one bucket can yield both a
                // debit line and a credit line.
                Add(result, row, row.Debit, true);
                Add(result, row, row.Credit, false);
            }
            return result;
        }

        /// Emits the balance change of each group as postings referenced by
        /// branch and by day or receipt group; a non-zero sequence is appended
        /// so each snapshot gets a distinct reference.
        public static List<PostingRequest> Changes(string tenant, string branch, DateTimeOffset at,
            string day, long sequence, IEnumerable<BooksFeedBalance> before, IEnumerable<BooksFeedBalance> after)
        {
            var requests = new List<PostingRequest>();
            // Groups from both snapshots are included, so a group that disappeared still gets its
            // reversal.
            string[] groups = System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Select(before, b => b.Group),
                System.Linq.Enumerable.Select(after, b => b.Group))
                .Distinct(StringComparer.Ordinal).OrderBy(g => g, StringComparer.Ordinal).ToArray();
            foreach (string group in groups)
            {
                // The empty group is referenced by day and other groups by their group name.
                // Example: branch "main", group "r#17", sequence 3 gives "main#r#17#3".
                string reference = branch + "#" + (group.Length == 0 ? day : group)
                    + (sequence == 0L ? "" : "#" + sequence.ToString(CultureInfo.InvariantCulture));
                requests.AddRange(Parts(tenant, branch, at, reference, Delta(
                    System.Linq.Enumerable.Where(before, b => b.Group == group),
                    System.Linq.Enumerable.Where(after, b => b.Group == group))));
            }
            return requests;
        }
        static void Add(List<PostingLine> result, BooksFeedBalance row, long value, bool debit)
        {
            if (value == 0L)
                return;
            // long.MinValue has no positive counterpart, so Math.Abs would overflow on it.
            if (value == long.MinValue)
                throw new BooksException("bks_amount_too_large");
            var line = new PostingLine { AccountKey = row.AccountKey, Memo = row.Bucket };
            // A positive net on the debit side, or a negative net on the credit side, becomes a
            // debit. The other two cases become credits.
            if ((value > 0L) == debit)
                line.Debit = Math.Abs(value);
            else
                line.Credit = Math.Abs(value);
            result.Add(line);
        }

        /// Splits one correction's signed lines into balanced postings with at most ten lines each.
        public static List<PostingRequest> Parts(string tenant, string branch, DateTimeOffset at,
                                                 string reference, IList<PostingLine> delta)
        {
            // Amounts are copied into new lines, so the reductions below never alter the caller's
            // lines.
            var debits = new List<PostingLine>();
            var credits = new List<PostingLine>();
            foreach (PostingLine line in delta)
            {
                if (line.Debit > 0L)
                    debits.Add(new PostingLine { AccountKey = line.AccountKey, Debit = line.Debit, Memo = line.Memo });
                if (line.Credit > 0L)
                    credits.Add(new PostingLine { AccountKey = line.AccountKey, Credit = line.Credit, Memo = line.Memo });
            }
            long debitTotal = 0L, creditTotal = 0L;
            foreach (PostingLine line in debits)
                checked { debitTotal += line.Debit; }
            foreach (PostingLine line in credits)
                checked { creditTotal += line.Credit; }
            // Only a balanced delta can be paired off completely.
            if (debitTotal != creditTotal)
                throw new BooksException("bks_unbalanced");

            var result = new List<PostingRequest>();
            int left = 0, right = 0;
            PostingRequest current = null;
            // Each iteration pairs the current debit with the current credit for the smaller
            // amount and advances whichever is used up, so every pair and every posting balances.
            // Example: cash debit 100 against sales 60 and VAT 40 gives cash/sales 60, then
            // cash/VAT 40.
            while (left < debits.Count && right < credits.Count)
            {
                // Lines are added two at a time, so a posting is closed at ten lines. The first
                // posting keeps the bare reference, and later ones add "#p2", "#p3" and so on.
                if (current == null || current.Lines.Count >= 10)
                {
                    current = new PostingRequest
                    {
                        Tenant = tenant, Branch = branch, At = at, Source = "pos.day",
                        SourceRef = reference + (result.Count == 0 ? "" :
                            "#p" + (result.Count + 1).ToString(CultureInfo.InvariantCulture)),
                        Memo = reference
                    };
                    result.Add(current);
                }
                long amount = Math.Min(debits[left].Debit, credits[right].Credit);
                current.Lines.Add(new PostingLine
                    { AccountKey = debits[left].AccountKey, Debit = amount, Memo = debits[left].Memo });
                current.Lines.Add(new PostingLine
                    { AccountKey = credits[right].AccountKey, Credit = amount, Memo = credits[right].Memo });
                debits[left].Debit -= amount;
                credits[right].Credit -= amount;
                if (debits[left].Debit == 0L) left++;
                if (credits[right].Credit == 0L) right++;
            }
            return result;
        }
    }
}
