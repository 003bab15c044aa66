/*
 * Turns one balanced journal entry into cash-flow facts, one per branch. A caller can then split
 * each branch's cash into operating, investing, financing, exchange and transfer buckets. The
 * facts are flattened into named totals, and Reconcile derives figures from those totals where a
 * nonzero difference marks cash nothing explains. Project must run before Allocate, and Allocate
 * accepts only facts whose Mode is activity. A second class builds a 13-week cash forecast: posted
 * daily balances, cash plans and recurring documents each become dated movements, which Build
 * sorts into weeks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio.Books
{
    public static class BooksCashFlow
    {
        /// <summary>
        /// Keys shared by Values and Sum. Sum totals only these keys, so a value added to Values
        /// but not listed here is dropped from every summed row.
        /// </summary>
        public static readonly string[] Fields = new string[] {
            "cash_in", "cash_out", "profit", "working", "other", "branch_balance", "opening", "transfer", "review", "historical",
            "operating_in", "operating_out", "investing_in", "investing_out", "financing_in", "financing_out",
            "exchange_in", "exchange_out", "transfer_in", "transfer_out"
        };
        /// <summary>
        /// An account counts as cash when its kind is asset and its System or Sub tag is cash or
        /// bank. Project counts only these lines as cash in or out.
        /// </summary>
        public static bool Money(BooksAccount account)
        {
            return account.Kind == "asset" && (account.System == "cash" || account.System == "bank" || account.Sub == "cash" || account.Sub == "bank");
        }
        /// <summary>
        /// Matches on either list, by Sub tag or by System tag. Project books changes to these
        /// accounts under WorkingCapital and changes to every other balance-sheet account under
        /// OtherBalances.
        /// </summary>
        private static bool Working(BooksAccount account)
        {
            return (new[] { "receivable", "inventory", "tax_receivable", "prepaid", "payable", "tax_payable", "customer_deposits", "payroll_payable" }.Contains(account.Sub) || new[] { "card_clearing", "wallet_clearing", "employee_advances", "contrib_payable", "tips_payable", "fx_receivable_adjustment", "fx_payable_adjustment" }.Contains(account.System));
        }
        /// <summary>
        /// Builds one fact per branch on the entry, in ordinal branch order. An entry with no lines
        /// passes the balance check and yields an empty list.
        /// </summary>
        public static List<BooksCashFlowFact> Project(BooksEntry entry, IDictionary<string, BooksAccount> accounts)
        {
            var result = new List<BooksCashFlowFact>();
            // Opening entries come from the close source with an opening# reference. Their cash is
            // reported as Opening instead of being explained by other accounts.
            bool opening = entry.Source == "books.close" && entry.SourceRef.StartsWith("opening#", StringComparison.Ordinal);
            // True only when every line is on a known cash account. An unknown account makes this
            // false, and its line then throws below.
            bool transfer = entry.Lines.All(l => accounts.ContainsKey(l.Account) && Money(accounts[l.Account]));
            // Debits minus credits must total zero over all branches. A single branch may still be
            // out of balance, and BranchBalance records that.
            long balance = entry.Lines.Aggregate(0L, (n, l) => checked(n + (l.Debit - l.Credit)));
            if (balance != 0) throw new BooksException("bks_unbalanced");
            foreach (var group in entry.Lines.GroupBy(l => l.Branch).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var fact = new BooksCashFlowFact { Branch = group.Key, Allocation = new BooksCashFlowAllocation { Branch = group.Key } };
                foreach (var line in group)
                {
                    BooksAccount account; if (!accounts.TryGetValue(line.Account, out account)) throw new BooksException("bks_invalid_account");
                    long net = checked(line.Debit - line.Credit);
                    if (Money(account))
                    {
                        // Debits and credits are added separately, so a line carrying both keeps
                        // gross figures rather than a net.
                        fact.CashIn = checked(fact.CashIn + line.Debit);
                        fact.CashOut = checked(fact.CashOut + line.Credit);
                    }
                    else if (!entry.YearClosing && !opening)
                    {
                        // Income and expense lines flip the sign: crediting income 100 gives net
                        // -100 and raises Profit by 100.
                        if (account.Kind == "income" || account.Kind == "expense") fact.Profit = checked(fact.Profit - net);
                        else
                        {
                            // Other accounts also use the negated net, so a 50 credit to a
                            // receivable records +50 under WorkingCapital or OtherBalances.
                            var change = new BooksCashFlowChange { Account = account.Id, Code = account.Code, Name = account.Name, Name2 = account.Name2, Kind = account.Kind, Sub = account.Sub, Amount = checked(0 - net), WorkingCapital = Working(account) };
                            fact.Changes.Add(change);
                            if (change.WorkingCapital) fact.WorkingCapital = checked(fact.WorkingCapital + change.Amount);
                            else fact.OtherBalances = checked(fact.OtherBalances + change.Amount);
                        }
                    }
                    // Every line adds its net, cash lines included. For an activity fact,
                    // BranchBalance therefore equals cash net minus Profit, WorkingCapital and
                    // OtherBalances; it is zero for a branch that balances alone and holds the
                    // inter-branch share otherwise.
                    fact.BranchBalance = checked(fact.BranchBalance + net);
                }
                // Year-closing facts may not move cash and report nothing. Opening and transfer
                // facts move their net cash into Opening or Transfer and zero BranchBalance. All
                // remaining facts keep their Mode and are flagged for review when cash moved,
                // until Allocate clears the flag.
                if (entry.YearClosing)
                {
                    if (fact.CashIn != 0 || fact.CashOut != 0) throw new BooksException("bks_invalid_entry");
                    fact.BranchBalance = 0; fact.Mode = "closing";
                }
                else if (opening) { fact.Opening = checked(fact.CashIn - fact.CashOut); fact.BranchBalance = 0; fact.Mode = "opening"; }
                else if (transfer) { fact.Transfer = checked(fact.CashIn - fact.CashOut); fact.BranchBalance = 0; fact.Mode = "transfer"; }
                else fact.NeedsReview = fact.CashIn != 0 || fact.CashOut != 0;
                result.Add(fact);
            }
            return result;
        }
        /// <summary>
        /// Checks every branch row before writing any, so a failing call leaves all facts
        /// untouched. It needs exactly one allocation per fact, with distinct branches.
        /// </summary>
        public static void Allocate(IList<BooksCashFlowFact> facts, IList<BooksCashFlowAllocation> allocations)
        {
            if (allocations == null || allocations.Count != facts.Count || allocations.Select(a => a == null ? null : a.Branch).Distinct().Count() != allocations.Count)
                throw new BooksException("bks_invalid_entry");
            long all = 0;
            foreach (var fact in facts)
            {
                var row = allocations.SingleOrDefault(r => r != null && r.Branch == fact.Branch);
                if (row == null) throw new BooksException("bks_invalid_entry");
                var inflows = new[] { row.OperatingIn, row.InvestingIn, row.FinancingIn, row.ExchangeIn, row.TransferIn };
                var outflows = new[] { row.OperatingOut, row.InvestingOut, row.FinancingOut, row.ExchangeOut, row.TransferOut };
                // Every bucket must be non-negative, inflow buckets must add up to CashIn and
                // outflow buckets to CashOut, and the fact must be in activity mode. For CashIn
                // 100 and CashOut 40, OperatingIn 70, TransferIn 30 and OperatingOut 40 pass.
                if (!inflows.Concat(outflows).Any(n => n < 0) && inflows.Aggregate(0L, (n, v) => checked(n + v)) == fact.CashIn && outflows.Aggregate(0L, (n, v) => checked(n + v)) == fact.CashOut && fact.Mode == "activity")
                { }
                else throw new BooksException("bks_invalid_entry");
                // Across the whole entry, allocated transfers in must equal transfers out. The
                // TransferIn of 30 above therefore needs a TransferOut of 30 on another branch.
                all = checked(all + (row.TransferIn - row.TransferOut));
            }
            if (all != 0) throw new BooksException("bks_unbalanced");
            foreach (var fact in facts) { fact.Allocation = allocations.Single(a => a.Branch == fact.Branch); fact.NeedsReview = false; }
        }
        /// <summary>
        /// Flattens a fact and its allocation under the Fields keys. Booleans become 1 or 0, so
        /// flags are counted when rows are summed.
        /// </summary>
        public static Dictionary<string, long> Values(BooksCashFlowFact f)
        {
            var c = f.Allocation;
            return new Dictionary<string, long> {
                {"cash_in",f.CashIn},{"cash_out",f.CashOut},{"profit",f.Profit},{"working",f.WorkingCapital},{"other",f.OtherBalances},
                {"branch_balance",f.BranchBalance},{"opening",f.Opening},{"transfer",f.Transfer},{"review",f.NeedsReview?1L:0},{"historical",f.Historical?1L:0},
                {"operating_in",c.OperatingIn},{"operating_out",c.OperatingOut},{"investing_in",c.InvestingIn},{"investing_out",c.InvestingOut},
                {"financing_in",c.FinancingIn},{"financing_out",c.FinancingOut},{"exchange_in",c.ExchangeIn},{"exchange_out",c.ExchangeOut},
                {"transfer_in",c.TransferIn},{"transfer_out",c.TransferOut}};
        }
        /// <summary>
        /// Starts every Fields key at zero and adds matching keys from each row. Missing keys count
        /// as zero, and any other keys are ignored.
        /// </summary>
        public static Dictionary<string, long> Sum(IEnumerable<Dictionary<string, long>> rows)
        {
            var result = Fields.ToDictionary(f => f, f => 0L);
            foreach (var row in rows) foreach (var field in Fields) { long n; if (row.TryGetValue(field, out n)) result[field] = checked(result[field] + n); }
            return result;
        }
        /// <summary>
        /// Summing the single row fills missing keys with zero before the derived totals are added
        /// to that copy.
        /// </summary>
        public static Dictionary<string, long> Reconcile(Dictionary<string, long> values)
        {
            var r = Sum(new[] { values });
            r["cash_change"] = checked(r["cash_in"] - r["cash_out"]);
            r["investing"] = checked(r["investing_in"] - r["investing_out"]);
            r["financing"] = checked(r["financing_in"] - r["financing_out"]);
            r["exchange"] = checked(r["exchange_in"] - r["exchange_out"]);
            r["transfers"] = checked(r["transfer"] + (r["transfer_in"] - r["transfer_out"]));
            // Allocated investing, financing, exchange and transfer cash is taken back out of
            // operating. This is needed because Profit, WorkingCapital, OtherBalances and
            // BranchBalance together already equal the whole net cash of an activity fact.
            r["reclassification"] = checked(0 - r["investing"] - r["financing"] - r["exchange"] - (r["transfer_in"] - r["transfer_out"]));
            r["operating"] = checked(r["profit"] + r["working"] + r["other"] + r["branch_balance"] + r["reclassification"]);
            // Zero for facts from Project and Allocate. For example, cash in 100 from income 100
            // gives cash_change 100, which matches operating 100.
            r["difference"] = checked(r["cash_change"] - r["opening"] - r["transfers"] - r["exchange"] - r["investing"] - r["financing"] - r["operating"]);
            // Shows cash not yet put into buckets. The fact above gives 100 here until OperatingIn
            // 100 is allocated.
            r["allocation_difference"] = checked(r["operating"] - (r["operating_in"] - r["operating_out"]));
            return r;
        }
    }
    public sealed class BooksCashPlan { public long Version, Amount; public string Id="", Name="", Day="", End="", Unit="once", Kind="other", Direction="out", By=""; public int Every=1; public bool Active=true; }
    public sealed class BooksCashMovement { public string Day="", Kind=""; public long Amount; }
    public sealed class BooksCashWeek { public string From="", Through=""; public long Opening, Receivables, Payables, Recurring, Payroll, PlannedIn, PlannedOut, Closing; }
    /// <summary>
    /// Covers today through 90 days ahead, with past-due receivables and payables also totalled
    /// separately.
    /// </summary>
    public sealed class BooksCashForecast {
        public string From = "", Through = "";
        public long Opening, Closing, OverdueIn, OverdueOut;
        public List<BooksCashWeek> Weeks = new List<BooksCashWeek>();
        /// <summary>
        /// Runs lazily, so the completeness check throws only when enumeration starts. Debits and
        /// Credits are indexed by day of the month, counting from zero.
        /// </summary>
        public static IEnumerable<BooksCashMovement> Posted(BooksDailyBalance row, DateTime today)
        {
            if (!BooksDailyBalances.Complete(row)) throw new BooksException("bks_daily_balances_pending");
            var month = BooksKeys.ParseMonth(row.Month); var through = today.Date.AddDays(90);
            for (int n = 0; n < DateTime.DaysInMonth(month.Year, month.Month); n++)
            {
                // Emits only days after today and at most 90 days ahead, as plain in and out
                // movements.
                var d = month.AddDays(n); if (d <= today.Date || d > through) continue; var day = BooksKeys.Day(d);
                if (row.Debits[n] > 0) yield return new BooksCashMovement { Day = day, Kind = "in", Amount = row.Debits[n] };
                if (row.Credits[n] > 0) yield return new BooksCashMovement { Day = day, Kind = "out", Amount = row.Credits[n] };
            }
        }
        /// <summary>
        /// Builds 13 seven-day weeks starting today, covering days 0 to 90. Each movement is placed
        /// by its distance in days from today's date.
        /// </summary>
        public static BooksCashForecast Build(DateTime today, long opening, IEnumerable<BooksCashMovement> movements)
        {
            var r = new BooksCashForecast { From = BooksKeys.Day(today), Through = BooksKeys.Day(today.AddDays(90)), Opening = opening };
            for (int n = 0; n < 13; n++) r.Weeks.Add(new BooksCashWeek { From = BooksKeys.Day(today.AddDays(n * 7)), Through = BooksKeys.Day(today.AddDays(n * 7 + 6)) });
            foreach (var m in movements)
            {
                if (m.Amount < 0) throw new BooksException("bks_invalid_entry");
                // Movements 91 or more days ahead are dropped. Others land in week days / 7, so a
                // movement on day 10 goes to week 1.
                int days = (BooksKeys.ParseDay(m.Day) - today.Date).Days; if (days >= 91) continue;
                // Past-dated movements fall into the first week. Receivables and payables among
                // them are also added to the overdue totals.
                var w = r.Weeks[Math.Max(0, days) / 7];
                switch (m.Kind) {
                case "receivable": w.Receivables = checked(w.Receivables + m.Amount); if (days < 0) r.OverdueIn = checked(r.OverdueIn + m.Amount); break;
                case "payable": w.Payables = checked(w.Payables + m.Amount); if (days < 0) r.OverdueOut = checked(r.OverdueOut + m.Amount); break;
                case "recurring": w.Recurring = checked(w.Recurring + m.Amount); break;
                case "payroll": w.Payroll = checked(w.Payroll + m.Amount); break;
                case "in": w.PlannedIn = checked(w.PlannedIn + m.Amount); break;
                case "out": w.PlannedOut = checked(w.PlannedOut + m.Amount); break;
                default: throw new BooksException("bks_invalid_entry");
                }
            }
            long balance = opening;
            // Each week opens at the previous week's closing, starting from the given opening. It
            // closes after receivables, recurring and planned inflows less payables, payroll and
            // planned outflows.
            foreach (var w in r.Weeks) { w.Opening = balance; balance = checked(balance + (w.Receivables + w.Recurring + w.PlannedIn - w.Payables - w.Payroll - w.PlannedOut)); w.Closing = balance; }
            r.Closing = balance;
            return r;
        }
        /// <summary>
        /// Trims Name in place. Rejects an empty or over-120 name, a non-positive amount, an
        /// unknown kind, unit or direction, inbound payroll, an Every outside 1 to 120, and an End
        /// before Day.
        /// </summary>
        public static void Validate(BooksCashPlan p)
        {
            p.Name = (p.Name ?? "").Trim(); var day = BooksKeys.ParseDay(p.Day);
            if (p.Name.Length == 0 || p.Name.Length > 120 || p.Amount <= 0 || (p.Kind != "payroll" && p.Kind != "other") ||
                (p.Direction != "in" && p.Direction != "out") || (p.Kind == "payroll" && p.Direction != "out") || p.Every < 1 || p.Every > 120 ||
                !new[]{"once","day","week","month","year"}.Contains(p.Unit) || (!string.IsNullOrEmpty(p.End) && BooksKeys.ParseDay(p.End) < day))
                throw new BooksException("bks_invalid_entry");
        }
        public static IEnumerable<BooksCashMovement> Planned(BooksCashPlan p, DateTime today)
        {
            // Validation runs on the first enumeration even for inactive plans, so an invalid
            // inactive plan still throws.
            Validate(p); if (!p.Active) yield break; today = today.Date;
            // Occurrences stop at End or at 90 days after today, whichever is earlier.
            var first = BooksKeys.ParseDay(p.Day); var through = today.AddDays(90); var end = string.IsNullOrEmpty(p.End) ? through : BooksKeys.ParseDay(p.End); if (end > through) end = through;
            // Jumps over whole periods already past instead of stepping from the first day. For a
            // weekly plan starting 10 days ago, n = 1 gives 3 days ago, which is skipped, and n =
            // 2 lands 4 days ahead.
            int n = 0; if (first < today && p.Unit != "once") n = p.Unit == "day" || p.Unit == "week"
                ? Math.Max(0, (today - first).Days / (p.Every * (p.Unit == "week" ? 7 : 1))) : Math.Max(0, ((today.Year - first.Year) * 12 + today.Month - first.Month) / (p.Every * (p.Unit == "year" ? 12 : 1)));
            while (true)
            {
                // Each date is computed from the first day, not from the previous date, so monthly
                // dates from the 31st fall to shorter month ends without drifting. A date beyond
                // the calendar range ends the sequence.
                DateTime d; try { d = p.Unit == "once" ? first : p.Unit == "day" || p.Unit == "week" ? first.AddDays((long)n * p.Every * (p.Unit == "week" ? 7 : 1)) : first.AddMonths(checked(n * p.Every * (p.Unit == "year" ? 12 : 1))); } catch (ArgumentOutOfRangeException) { yield break; }
                if (d > end) yield break;
                // Payroll plans emit payroll movements and all others emit in or out, matching the
                // kinds Build accepts.
                if (d >= today) yield return new BooksCashMovement { Day = BooksKeys.Day(d), Kind = p.Kind == "payroll" ? "payroll" : p.Direction, Amount = p.Amount };
                if (p.Unit == "once") yield break; n++;
            }
        }
        public static IEnumerable<BooksCashMovement> Recurring(BooksRecurring source, BooksDocument pending, DateTime today)
        {
            if (!source.Active) yield break;
            // Stepping uses a copy of the schedule fields, so advancing Next does not write to the
            // source.
            var r = new BooksRecurring { Next = source.Next, Unit = source.Unit, Every = source.Every, Anchor = source.Anchor };
            var through = today.AddDays(90);
            // Payment terms are the template's days from issue to due, added again to each
            // projected issue day.
            int terms = (BooksKeys.ParseDay(source.Document.Due) - BooksKeys.ParseDay(source.Document.Day)).Days;
            int count = 0;
            while (true)
            {
                var artificial = BooksKeys.ParseDay(r.Next);
                // Next is compared with End as strings, in ordinal order.
                if (artificial > through || (!string.IsNullOrEmpty(source.End) && string.CompareOrdinal(r.Next, source.End) > 0)) yield break;
                // Caps the projection at 5000 occurrences.
                if (count >= 5000) throw new BooksException("bks_entry_too_large");
                // The first occurrence is skipped when a non-draft pending document exists. A
                // draft pending document supplies that occurrence's due day and total in place of
                // the template.
                if (count != 0 || pending == null || pending.Status == "draft")
                {
                    string due = count == 0 && pending != null ? pending.Due : BooksKeys.Day(artificial.AddDays(terms));
                    yield return new BooksCashMovement { Day = due, Kind = "recurring", Amount = count == 0 && pending != null ? BooksFx.Total(pending) : BooksFx.Total(source.Document) };
                }
                r.Next = BooksRecurring.Following(r); count++;
            }
        }
    }
}
