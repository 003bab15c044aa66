/*
 * Checks chart accounts and turns posting requests into numbered journal entries. Account
 * validates an account save against its previous state and the chart's parent chain. Prepare
 * checks a request against a snapshot, resolves account keys and builds a balanced entry numbered
 * from the snapshot counter. Balances folds an entry's lines into account balances per branch and
 * cost centre. Opposite builds the request that reverses an entry, with account keys in the "id:"
 * form that Prepare resolves directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ZalteRio.Suite;

namespace ZalteRio.Books
{
    /// Pure accounting rules: balanced journal entries and account contracts.
    public static class BooksRules
    {
        /// Validates one chart object and its parent graph.
        public static void Account(BooksAccount a, BooksAccount before,
                                   IDictionary<string, BooksAccount> chart)
        {
            // A merged account is retired and can no longer be edited.
            if (before != null && before.MergedTo.Length > 0)
                throw new BooksException("bks_account_merged");
            // A save never carries merge state.
            if (a != null && (!string.IsNullOrEmpty(a.MergedTo) || !string.IsNullOrEmpty(a.MergedDay)))
                throw new BooksException("bks_merge_invalid");
            // Nulls become empty strings before validation, so the length checks and comparisons
            // below can read these fields safely.
            if (a != null)
            {
                a.Name2 = a.Name2 ?? "";
                a.Note = a.Note ?? "";
                a.Parent = a.Parent ?? "";
                a.System = a.System ?? "";
                a.Sub = a.Sub ?? "";
                a.Currency = a.Currency ?? "";
                a.MergedTo = a.MergedTo ?? "";
                a.MergedDay = a.MergedDay ?? "";
            }
            // The limits are: Id must be an identifier; Name 1 to 120 characters and not blank;
            // Name2 up to 120 characters; Note up to 1000 characters. Code takes 1 to 10 letters,
            // digits, "_" or "-". Currency is empty or three capital letters, Sub up to 40
            // characters, and Kind one of the five account kinds.
            if (a == null || !BooksKeys.Identifier(a.Id)
                || string.IsNullOrWhiteSpace(a.Name) || a.Name.Length > 120
                || a.Name2.Length > 120 || a.Note.Length > 1000
                || !Regex.IsMatch(a.Code ?? "", "^[A-Za-z0-9_-]{1,10}$")
                || a.Currency.Length > 0 && !Regex.IsMatch(a.Currency, "^[A-Z]{3}$")
                || a.Sub.Length > 40
                || Array.IndexOf(new[] { "asset", "liability", "equity", "income", "expense" }, a.Kind) < 0)
                throw new BooksException("bks_invalid_account");
            // An account that absorbed merged accounts keeps its kind, sub-type and currency.
            if (before != null && (a.Kind != before.Kind || a.Sub != before.Sub ||
                a.Currency != before.Currency))
                foreach (BooksAccount child in chart.Values)
                    if (child.MergedTo == a.Id)
                        throw new BooksException("bks_merge_invalid");
            // System accounts keep their kind, role and code and stay active and locked.
            if (before != null && before.Locked)
            {
                if (a.Kind != before.Kind || a.System != before.System ||
                    a.Code != before.Code || !a.Active || !a.Locked)
                    throw new BooksException("bks_system_locked");
            }
            // New accounts cannot be created as system or locked accounts.
            if (before == null && (a.Locked || a.System.Length > 0))
                throw new BooksException("bks_system_locked");
            // Seeding the set with the account's own id catches a parent chain that leads back to
            // it. Example: A with parent B and B with parent A fails when A is met again.
            var seen = new HashSet<string>(StringComparer.Ordinal) { a.Id };
            string parent = a.Parent;
            while (parent.Length > 0)
            {
                // Every ancestor must exist, have the same kind and be active.
                if (!seen.Add(parent) || !chart.TryGetValue(parent, out BooksAccount p) ||
                    p.Kind != a.Kind || !p.Active)
                    throw new BooksException("bks_invalid_parent");
                parent = p.Parent;
            }
        }

        /// Converts source lines to an immutable numbered balanced journal entry.
        public static BooksEntry Prepare(PostingRequest r, BooksSnapshot s, string id, string by,
                                         bool reversal = false)
        {
            // A request must match the snapshot tenant and use a known source. It needs a
            // non-blank reference of up to 240 characters without NUL, 2 to 200 lines, a memo of
            // up to 1000 characters and a valid branch.
            if (r == null || r.Tenant != s.Tenant || Array.IndexOf(BooksKeys.Sources, r.Source) < 0 ||
                string.IsNullOrWhiteSpace(r.SourceRef) || r.SourceRef.Length > 240 ||
                r.SourceRef.IndexOf('\0') >= 0 || r.Lines == null || r.Lines.Count < 2 ||
                r.Lines.Count > 200 || (r.Memo ?? "").Length > 1000 || !BooksKeys.Identifier(r.Branch))
                throw new BooksException("bks_invalid_entry");
            string day = BooksKeys.Day(s.Day);
            // The day strings are compared ordinally, so a day equal to or before the lock date is
            // refused.
            if (s.Closed || s.LockDate.Length > 0 && string.CompareOrdinal(day, s.LockDate) <= 0)
                throw new BooksException("bks_period_closed");
            // This guard keeps Counter + 1 from overflowing. Example: counter 41 gives entry
            // number "00000042".
            if (s.Counter == long.MaxValue)
                throw new BooksException("bks_amount_too_large");
            var e = new BooksEntry
            {
                Id = id, Tenant = r.Tenant,
                // The entry number follows the snapshot counter.
                Number = (s.Counter + 1L).ToString("D8", CultureInfo.InvariantCulture),
                Source = r.Source, SourceRef = r.SourceRef, At = r.At.ToUniversalTime(),
                Day = day, Period = s.Period, Memo = r.Memo ?? "", Branch = r.Branch, By = by,
                Currency = s.Currency
            };
            long debit = 0L, credit = 0L;
            try
            {
                foreach (PostingLine src in r.Lines)
                {
                    // Each line must carry exactly one positive side: both zero or both set is
                    // rejected. A party kind and a party id must be present together.
                    if (src == null || src.Debit < 0L || src.Credit < 0L ||
                        src.Debit == 0L == (src.Credit == 0L) || (src.Memo ?? "").Length > 500 ||
                        (src.TaxCode ?? "").Length > 40 ||
                        Array.IndexOf(new[] { "", "customer", "supplier", "employee" },
                                      src.PartyKind ?? "") < 0 ||
                        string.IsNullOrEmpty(src.PartyKind) != string.IsNullOrEmpty(src.PartyId) ||
                        !string.IsNullOrEmpty(src.PartyId) && !BooksKeys.Identifier(src.PartyId))
                        throw new BooksException("bks_invalid_entry");
                    string reference = src.AccountKey ?? "";
                    string accountId;
                    // An "id:" key names the account directly. Any other key is looked up as a
                    // system role in the snapshot.
                    if (reference.StartsWith("id:", StringComparison.Ordinal))
                        accountId = reference.Substring(3);
                    else if (!s.System.TryGetValue(reference, out accountId))
                        throw new BooksException("bks_invalid_account");
                    if (!s.Accounts.TryGetValue(accountId, out BooksAccount account))
                        throw new BooksException("bks_invalid_account");
                    // New postings never name a merged account; a reversal
                    // lands on the survivor.
                    if (account.MergedTo.Length > 0)
                    {
                        if (!reversal)
                            throw new BooksException("bks_account_merged");
                        // Only reversals reach this point, so a reversal of an entry on a merged
                        // account is moved to the account that merge resolution returns for the
                        // day.
                        account = BooksAccountMerge.ResolveReversal(account, s.Accounts, day);
                        accountId = account.Id;
                    }
                    // Inactive accounts accept reversals but not new postings.
                    if (!account.Active && !reversal)
                        throw new BooksException("bks_invalid_account");
                    // Lines without their own branch inherit the request's branch.
                    string lineBranch = string.IsNullOrEmpty(src.Branch) ? r.Branch : src.Branch;
                    if (!BooksKeys.Identifier(lineBranch))
                        throw new BooksException("bks_invalid_entry");
                    checked { debit += src.Debit; credit += src.Credit; }
                    e.Lines.Add(new BooksLine
                    {
                        Account = accountId, Debit = src.Debit, Credit = src.Credit,
                        PartyKind = src.PartyKind ?? "", PartyId = src.PartyId ?? "",
                        Branch = lineBranch, TaxCode = src.TaxCode ?? "", Memo = src.Memo ?? ""
                    });
                }
            }
            catch (OverflowException) { throw new BooksException("bks_amount_too_large"); }
            // The entry must balance and cannot total zero. Total records the debit sum.
            if (debit != credit || debit == 0L)
                throw new BooksException("bks_unbalanced");
            e.Total = debit;
            return e;
        }

        /// Reduces entry lines to independent account and analysis balances.
        public static List<BooksBalance> Balances(BooksEntry entry)
        {
            var rows = new Dictionary<string, BooksBalance>(StringComparer.Ordinal);
            foreach (BooksLine line in entry.Lines)
            {
                // Each line feeds up to four rows: the account total, plus account by branch, by
                // cost centre, and by both, when those are set.
                Add(rows, line.Account, "", "", line);
                if (line.Branch.Length > 0)
                    Add(rows, line.Account, line.Branch, "", line);
                if (line.CostCentre.Length > 0)
                    Add(rows, line.Account, "", line.CostCentre, line);
                if (line.Branch.Length > 0 && line.CostCentre.Length > 0)
                    Add(rows, line.Account, line.Branch, line.CostCentre, line);
            }
            return new List<BooksBalance>(rows.Values);
        }
        private static void Add(Dictionary<string, BooksBalance> rows, string account, string branch,
                                string cc, BooksLine line)
        {
            // NUL separators keep parts such as "a"+"bc" and "ab"+"c" from producing the same key.
            string key = account + "\0" + branch + "\0" + cc;
            if (!rows.TryGetValue(key, out BooksBalance row))
                rows[key] = row = new BooksBalance { Account = account, Branch = branch, CostCentre = cc };
            checked { row.Debit += line.Debit; row.Credit += line.Credit; }
        }

        /// Creates the opposite posting for a correction.
        public static PostingRequest Opposite(BooksEntry e, DateTimeOffset at, string reason)
        {
            if (string.IsNullOrWhiteSpace(reason) || reason.Length > 500)
                throw new BooksException("bks_reason_required");
            var request = new PostingRequest
            {
                Tenant = e.Tenant, Source = e.Source, SourceRef = e.SourceRef,
                At = at, Branch = e.Branch, Memo = reason
            };
            // Debit and credit are swapped line by line, and party, tax code and branch are kept,
            // so the reversal nets the original to zero. Each line's memo becomes the reason.
            foreach (BooksLine line in e.Lines)
                request.Lines.Add(new PostingLine
                {
                    AccountKey = "id:" + line.Account, Debit = line.Credit, Credit = line.Debit,
                    Branch = line.Branch, PartyKind = line.PartyKind, PartyId = line.PartyId,
                    TaxCode = line.TaxCode, Memo = reason
                });
            return request;
        }
    }
}
