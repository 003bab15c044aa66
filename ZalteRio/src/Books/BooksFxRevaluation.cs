/*
 * Computes month-end foreign-currency revaluation for open receivables and payables, turns each
 * revaluation row's change into balancing posting lines, runs manual journal schedules, and builds
 * the terms that journal search matches against. Plan folds exposures into one row per side,
 * currency and branch, overlays the previous run's adjustment and rate, then applies current rates
 * to derive Adjustment and Delta; Lines then posts only that Delta. BooksJournalSchedule.Request
 * validates a schedule before building its posting, while Forecast only projects cash from it.
 * BooksJournalSearch.Terms indexes an entry and Query turns a search request into filters and
 * month keys drawn from the same term prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalteRio.Suite;

namespace ZalteRio.Books
{
    public static class BooksFxRevaluation
    {
        // Net open semantic exposure by side × currency × branch through a month end.
        // A carried credit note/supplier credit nets against its receivable/payable exposure,
        // so revaluation tracks the amount the business still expects to collect or pay.
        public static List<BooksFxRevaluationRow> Plan(IEnumerable<BooksFxExposure> movements, string through, string baseCurrency,
            IReadOnlyDictionary<string, long> rates, IEnumerable<BooksFxRevaluationRow> previous, bool calculate = true)
        {
            // ParseMonth rejects a through value that is not yyyy-MM with bks_invalid_date; both
            // results here are discarded and the calls serve only as input checks.
            BooksKeys.ParseMonth(through);
            BooksFx.Digits(baseCurrency);
            if (movements == null || rates == null) throw new BooksException("bks_invalid_entry");
            var byKey = new Dictionary<string, BooksFxRevaluationRow>(StringComparer.Ordinal);
            // yyyy-MM strings sort chronologically under ordinal comparison, so this keeps every
            // movement up to and including the through month. Grouping is by raw kind, so an
            // invoice group and a credit group for the same currency and branch arrive separately
            // and are merged below.
            foreach (var group in (movements ?? Enumerable.Empty<BooksFxExposure>()).Where(m => string.CompareOrdinal(m.Month, through) <= 0).GroupBy(m => m.Kind + "#" + m.Currency + "#" + m.Branch))
            {
                var first = group.First();
                // All members of a group share kind, currency and branch, so the first element
                // speaks for the whole group. Exposure already in the base currency is rejected
                // because it has nothing to revalue.
                if (Array.IndexOf(new[] { "invoice", "credit", "bill", "supplier_credit" }, first.Kind) < 0 ||
                    !BooksKeys.Identifier(first.Branch) || first.Currency == baseCurrency) throw new BooksException("bks_invalid_entry");
                BooksFx.Digits(first.Currency);
                // Every month is parsed, not just the first, so a malformed month that still sorts
                // before through is rejected.
                foreach (var m in group) BooksKeys.ParseMonth(m.Month);
                // Checked sums throw OverflowException instead of wrapping, and each group's
                // totals must be non-negative before the kind's sign is applied.
                var amount = group.Aggregate(0L, (n, m) => checked(n + m.Amount));
                var carrying = group.Aggregate(0L, (n, m) => checked(n + m.Carrying));
                if (amount < 0 || carrying < 0) throw new BooksException("bks_invalid_entry");
                // Credit notes and supplier credits reverse their parent's exposure.
                var side = first.Kind == "invoice" || first.Kind == "credit" ? "receivable" : "payable";
                // Example: invoices of 1000 and credits of 300 in one currency and branch give a
                // receivable row with Amount 1000 - 300 = 700.
                var sign = first.Kind == "credit" || first.Kind == "supplier_credit" ? -1 : 1;
                var key = side + "#" + first.Currency + "#" + first.Branch;
                BooksFxRevaluationRow row;
                // The row is created by whichever kind arrives first; the opposite kind on the
                // same side then adds into that same row.
                if (!byKey.TryGetValue(key, out row)) byKey[key] = row = new BooksFxRevaluationRow { Side = side, Currency = first.Currency, Branch = first.Branch };
                row.Amount = checked(row.Amount + sign * amount);
                row.Carrying = checked(row.Carrying + sign * carrying);
            }
            // Apply prior-run adjustments and rates.
            var priorKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in previous ?? Enumerable.Empty<BooksFxRevaluationRow>())
            {
                // A previous row must have a known side, a valid branch, a non-base currency and a
                // key not yet seen in this list; any failure aborts the whole plan.
                if (p == null || (p.Side != "receivable" && p.Side != "payable") || !BooksKeys.Identifier(p.Branch) || !priorKeys.Add(p.Key) || p.Currency == baseCurrency) throw new BooksException("bks_invalid_entry");
                BooksFx.Digits(p.Currency);
                BooksFxRevaluationRow row;
                // A prior row with no current exposure still gets a row, so its earlier adjustment
                // can be unwound toward zero in this run.
                if (!byKey.TryGetValue(p.Key, out row)) byKey[p.Key] = row = new BooksFxRevaluationRow { Side = p.Side, Currency = p.Currency, Branch = p.Branch };
                // The prior rate is kept as a fallback and is overwritten below only when rates
                // has an entry for the currency.
                row.Previous = p.Adjustment;
                row.Fx = p.Fx;
            }
            // Current rates replace any prior-run rate.
            foreach (var row in byKey.Values) { long rate; if (rates.TryGetValue(row.Currency, out rate)) row.Fx = rate; if (!calculate) continue;
                // Rows whose amount and carrying are both zero skip rate validation, so a fully
                // settled currency needs no rate.
                if (row.Amount != 0 || row.Carrying != 0) BooksFx.Validate(row.Currency, baseCurrency, row.Fx);
                row.Translated = row.Amount == 0 ? 0 : BooksFx.Convert(row.Amount, row.Currency, baseCurrency, row.Fx);
                row.Adjustment = checked(row.Translated - row.Carrying);
                // Example: Translated 1050 and Carrying 1000 give Adjustment 50; with Previous 30,
                // Delta is 20, the only amount this run posts.
                row.Delta = checked(row.Adjustment - row.Previous);
            }
            // Ordinal ordering by Key keeps the output order independent of dictionary insertion
            // order.
            return byKey.Values.OrderBy(r => r.Key, StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Builds a control-account line and an fx_gain_loss line that always balance, or none when
        /// the signed change is zero. reverse negates Delta first. Example: a payable row with
        /// Delta 20 gives control -20, so the payable account is credited 20 and fx_gain_loss is
        /// debited 20; the same Delta on a receivable debits the receivable account 20 and credits
        /// fx_gain_loss 20.
        /// </summary>
        public static List<PostingLine> Lines(BooksFxRevaluationRow row, string receivableAccount, string payableAccount, bool reverse)
        {
            var d = reverse ? checked(0 - row.Delta) : row.Delta;
            var control = row.Side == "receivable" ? d : checked(0 - d);
            // Control-account debit/credit polarity is negative for payable, so side-aware sign determines branch balances.
            if (control == 0) return new List<PostingLine>();
            return new List<PostingLine> {
                new PostingLine { AccountKey = "id:" + (row.Side == "receivable" ? receivableAccount : payableAccount), Branch = row.Branch,
                    Debit = control > 0 ? control : 0, Credit = control < 0 ? checked(0 - control) : 0, Memo = row.Currency },
                new PostingLine { AccountKey = "fx_gain_loss", Branch = row.Branch, Debit = control < 0 ? checked(0 - control) : 0, Credit = control > 0 ? control : 0, Memo = row.Currency } };
        }
    }

    /// <summary>
    /// A stored journal template plus its cadence; Next is the day of the next occurrence and End,
    /// when non-empty, is the last day an occurrence may fall on.
    /// </summary>
    public sealed class BooksJournalSchedule
    {
        public string Id = ""; public long Version; public string Name = ""; public bool Active = true; public string Next = ""; public string End = "";
        public string Unit = "month"; public int Every = 1; public int Anchor; public string By = ""; public BooksEntry Entry = new BooksEntry();
        public bool Reverse; public string Reason = ""; public string LastId = ""; public string LastDay = "";
        /// <summary>
        /// Copies the cadence into a new object, so advancing it in Forecast leaves the schedule's
        /// own Next untouched.
        /// </summary>
        public BooksRecurring Cadence() { return new BooksRecurring { Next = Next, Unit = Unit, Every = Every, Anchor = Anchor }; }
        /// <summary>
        /// Trims Name and Reason in place, then requires a manual, non-reversing entry with at
        /// least two lines and a positive total, a Next no earlier than the entry's day, and an End
        /// no earlier than Next. A reversing schedule must be one-off and carry a reason of 1 to
        /// 500 characters. For recurring units the result of Following is discarded.
        /// </summary>
        public static void Validate(BooksJournalSchedule r)
        {
            r.Name = (r.Name ?? "").Trim(); r.Reason = (r.Reason ?? "").Trim(); var next = BooksKeys.ParseDay(r.Next);
            if (r.Name.Length == 0 || r.Name.Length > 120 || r.Entry == null || r.Entry.Source != "books.manual" || r.Entry.Reverses.Length > 0 ||
                r.Entry.Lines == null || r.Entry.Lines.Count < 2 || r.Entry.Total <= 0 || next < BooksKeys.ParseDay(r.Entry.Day) ||
                (!string.IsNullOrEmpty(r.End) && BooksKeys.ParseDay(r.End) < next)) throw new BooksException("bks_invalid_entry");
            if (r.Reverse && (r.Reason.Length == 0 || r.Reason.Length > 500)) throw new BooksException("bks_reason_required");
            if (r.Reverse && r.Unit != "once") throw new BooksException("bks_invalid_entry");
            if (r.Unit != "once") BooksRecurring.Following(r.Cadence());
        }
        // The returned request carries every original line and every explicit party, so the
        // existing ledger preserves party attribution on automatically generated entries.
        // The schedule id and occurrence day combine with the manual source to form a
        // unique source reference.
        public static ZalteRio.Suite.PostingRequest Request(BooksJournalSchedule r, string tenant, DateTimeOffset at)
        {
            // Validation runs first and may mutate the schedule. A reversing schedule returns the
            // opposite of the stored entry with only the tenant overridden, so its SourceRef does
            // not use the JSCHED form.
            Validate(r); if (r.Reverse) { var op = BooksRules.Opposite(r.Entry, at, r.Reason); op.Tenant = tenant; return op; }
            // SourceRef has the form JSCHED#<schedule id>#<Next>, so each occurrence day of a
            // schedule gets its own reference.
            var p = new ZalteRio.Suite.PostingRequest { Tenant = tenant, Source = "books.manual", SourceRef = "JSCHED#" + r.Id + "#" + r.Next, At = at, Branch = r.Entry.Branch, Memo = r.Entry.Memo };
            foreach (var l in r.Entry.Lines) { p.Lines.Add(new ZalteRio.Suite.PostingLine { AccountKey = "id:" + l.Account, Debit = l.Debit, Credit = l.Credit,
                Branch = l.Branch, PartyKind = l.PartyKind, PartyId = l.PartyId, TaxCode = l.TaxCode, Memo = l.Memo }); }
            return p;
        }
        /// <summary>
        /// A lazy iterator: nothing, including the checks that throw, runs until the caller
        /// enumerates it. Net is debit minus credit over lines whose account is in money, negated
        /// for a reversing schedule; for example a money-account debit of 500 yields "in" movements
        /// of 500. Occurrences are yielded up to 90 days after today and not past End, a one-off
        /// schedule yields at most once, and enumeration throws bks_entry_too_large once 5000
        /// movements have been yielded.
        /// </summary>
        public static IEnumerable<BooksCashMovement> Forecast(BooksJournalSchedule source, DateTime today, ISet<string> money)
        {
            if (!source.Active) yield break; long net = 0;
            foreach (var l in source.Entry.Lines) if (money.Contains(l.Account)) net = checked(net + (l.Debit - l.Credit));
            if (source.Reverse) net = checked(0 - net); if (net == 0) { yield break; }
            var r = source.Cadence(); var through = today.AddDays(90); int count = 0;
            while (true)
            {
                // End is compared as text, which orders correctly because both values are
                // yyyy-MM-dd.
                if (BooksKeys.ParseDay(r.Next) > through || (!string.IsNullOrEmpty(source.End) && string.CompareOrdinal(r.Next, source.End) > 0)) { yield break; }
                if (count++ >= 5000) throw new BooksException("bks_entry_too_large");
                yield return new BooksCashMovement { Day = r.Next, Kind = net > 0 ? "in" : "out", Amount = net > 0 ? net : checked(0 - net) };
                if (source.Unit == "once") { yield break; }
                r.Next = BooksRecurring.Following(r);
            }
        }
    }

    // Parsed transaction-search request. Every non-empty term must match; Months lists each
    // calendar month touched by the reporting window.
    public sealed class BooksJournalQuery { public string From = "", To = "", Branch = "", Text = "", Number = "", PartyKind = "", PartyId = "";
        /// <summary>
        /// Filters and Months are outputs filled in by BooksJournalSearch.Query, which clears
        /// Filters before rebuilding it.
        /// </summary>
        public long? Amount; public List<string> Filters = new List<string>(); public List<string> Months = new List<string>(); }
    public static class BooksJournalSearch
    {
        /// <summary>
        /// Terms adds this term to every entry, so a query with no other filter still matches every
        /// entry.
        /// </summary>
        public const string DateTerm = "D"; // Carried by every entry; used when no other filter is given.
        /// <summary>
        /// A token starts with a letter or digit and continues with letters, combining marks,
        /// digits or zero-width joiner and non-joiner characters; every other character splits
        /// tokens.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Words = new System.Text.RegularExpressions.Regex(
            @"[\p{L}\p{N}][\p{L}\p{M}\p{N}\u200c\u200d]*", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// NFKC plus invariant upper-casing makes compatibility forms and case variants compare
        /// equal; null becomes empty, and a string that cannot be normalised is reported as
        /// bks_search_invalid.
        /// </summary>
        static string Normal(string value) { try { return (value ?? "").Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant(); } catch (ArgumentException) { throw new BooksException("bks_search_invalid"); } }
        /// <summary>
        /// Returns each distinct token once, in ordinal order.
        /// </summary>
        public static List<string> Tokens(string text)
        {
            return Words.Matches(Normal(text)).Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value)
                .Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Example: 1250 becomes "A|1250", written with the invariant culture and no separators.
        /// </summary>
        static string Money(long amount) { return "A|" + amount.ToString("0", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Every term carries a prefix: D for all entries, N for the normalised number, A for the
        /// total and each positive line amount, T for memo tokens, B for line branches, and P only
        /// for customer or supplier parties. The set removes duplicates before the ordinal sort.
        /// </summary>
        public static List<string> Terms(BooksEntry entry)
        {
            var result = new HashSet<string>(StringComparer.Ordinal) { "D", "N|" + Normal(entry.Number).Trim(), Money(entry.Total) };
            foreach (var token in Tokens(entry.Memo)) result.Add("T|" + token);
            foreach (var line in entry.Lines)
            {
                result.Add("B|" + line.Branch); if (line.Debit > 0) result.Add(Money(line.Debit)); if (line.Credit > 0) result.Add(Money(line.Credit));
                if (line.PartyKind == "customer" || line.PartyKind == "supplier") result.Add("P|" + line.PartyKind + "#" + line.PartyId);
                foreach (var token in Tokens(line.Memo)) result.Add("T|" + token);
            }
            return result.OrderBy(t => t, StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Validates and normalises the query in place and returns the same object. The month count
        /// is inclusive: a range from January to March of one year gives 3, and more than 36 months
        /// is rejected.
        /// </summary>
        public static BooksJournalQuery Query(BooksJournalQuery query)
        {
            var first = BooksKeys.ParseDay(query.From); var last = BooksKeys.ParseDay(query.To);
            int months = (last.Year - first.Year) * 12 + last.Month - first.Month + 1;
            if (last < first || months > 36) throw new BooksException("bks_invalid_date");
            query.Branch = query.Branch ?? ""; query.Text = query.Text ?? ""; query.Number = Normal(query.Number).Trim(); query.PartyKind = query.PartyKind ?? ""; query.PartyId = query.PartyId ?? "";
            // PartyKind and PartyId must be given together or not at all, and an amount filter
            // must be positive.
            if (query.Text.Length > 200 || query.Number.Length > 40 || (query.Amount.HasValue && query.Amount.Value <= 0) ||
                (query.Branch.Length > 0 && !BooksKeys.Identifier(query.Branch)) ||
                (query.PartyKind.Length == 0) != (query.PartyId.Length == 0) ||
                (query.PartyKind.Length > 0 && (Array.IndexOf(new[] { "customer", "supplier" }, query.PartyKind) < 0 || !BooksKeys.Identifier(query.PartyId)))) throw new BooksException("bks_search_invalid");
            // At most eight distinct tokens are allowed, and text that is not blank but yields no
            // tokens, such as punctuation only, is rejected.
            var tokens = Tokens(query.Text); if (tokens.Count > 8 || (query.Text.Trim().Length > 0 && tokens.Count == 0)) throw new BooksException("bks_search_invalid");
            query.Filters.Clear(); if (query.Number.Length > 0) query.Filters.Add("N|" + query.Number); if (query.PartyId.Length > 0) query.Filters.Add("P|" + query.PartyKind + "#" + query.PartyId);
            if (query.Amount.HasValue) query.Filters.Add(Money(query.Amount.Value));
            // Filters are ordered as number, party, amount, text tokens by descending length and
            // then ordinal order, and branch; the date term is added only when none of these
            // exist.
            query.Filters.AddRange(tokens.OrderByDescending(w => w.Length).ThenBy(w => w, StringComparer.Ordinal).Select(w => "T|" + w));
            if (query.Branch.Length > 0) query.Filters.Add("B|" + query.Branch); if (query.Filters.Count == 0) query.Filters.Add(DateTerm);
            // Months starts from the first day of From's month and lists each month through To as
            // yyyy-MM.
            var start = new DateTime(first.Year, first.Month, 1); query.Months = Enumerable.Range(0, months).Select(n => BooksKeys.Month(start.AddMonths(n))).ToList(); return query;
        }
    }
}
