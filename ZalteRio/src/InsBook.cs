using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One item as it stands against the payments received.</summary>
    public sealed class InsItemState
    {
        public InsItem Item;
        public long Paid;       // applied to this item so far
        public long Left;         // still to pay on it

        /// <summary>Part of the item has been paid but not all of it — shown as partial.</summary>
        public bool Partly { get { return Paid > 0 && Left > 0; } }

        public const string StatePaid = "paid";
        public const string StateOverdue = "overdue";
        /// <summary>
        /// Due means a due date from today up to six days ahead, as set in InsBook.Of.
        /// </summary>
        public const string StateDue = "due";   // due within the coming week
        public const string StateLater = "later";
        public string State = InsItemState.StateLater;

        public int DaysLate;
    }

    /// <summary>One plan and what is left of it.</summary>
    public sealed class InsPlanState
    {
        public InsPlan Plan;
        public readonly List<InsItemState> Items = new List<InsItemState>();
        public long Paid;
        public long Left;         // still to pay on the instalments
        public long Overdue;      // portion of Left in instalments already late
        public long DownLeft;
        public InsItemState Next;   // first unpaid instalment, in time order
        public int DaysLate;

        /// <summary>
        /// A voided plan is never done, even when nothing is left on it.
        /// </summary>
        public bool Done { get { return !Plan.IsVoid && Left <= 0 && DownLeft <= 0; } }
    }

    /// <summary>
    /// Everything one customer owes, money set against money.
    ///
    /// A payment is first set against the debt its own link names. A payment
    /// without a link is set against the whole account and reduces the earliest
    /// debt, plan or not; a return reduces the latest. Anything left over once
    /// the account is level is credit on account.
    /// </summary>
    public sealed class InsCustomerState
    {
        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        public long Balance;          // the ledger's own running balance
        public readonly List<InsPlanState> Plans = new List<InsPlanState>();

        /// <summary>Debts with no plan behind them — the customer owes these without instalments.</summary>
        public long PlainLeft;

        /// <summary>Credit on account after everything attributable to normal debts is done.</summary>
        public long Credit;

        public long PlansLeft
        {
            get
            {
                long t = 0;
                // Voided plans are left out; their items are kept at zero anyway.
                foreach (InsPlanState e in Plans) if (!e.Plan.IsVoid) t += e.Left + e.DownLeft;
                return t;
            }
        }

        public long Overdue
        {
            get { long t = 0; foreach (InsPlanState e in Plans) t += e.Overdue; return t; }
        }

        /// <summary>The next unpaid instalment across all plans.</summary>
        public InsItemState Next
        {
            get
            {
                InsItemState n = null;
                foreach (InsPlanState e in Plans)
                    if (e.Next != null && (n == null || string.CompareOrdinal(e.Next.Item.Due, n.Item.Due) < 0)) n = e.Next;
                return n;
            }
        }
    }

    /// <summary>One row of the due list.</summary>
    public sealed class InsDueRow
    {
        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        public string PlanId = "";
        public string Receipt = "";
        public InsItemState Item;
        public long Left { get { return Item.Left; } }
    }

    /// <summary>
    /// Installment sales over a period: what is open and late today, and what was
    /// collected and sold within the period.
    /// </summary>
    public sealed class InsReport
    {
        public DateTime From;
        public DateTime To;
        public DateTime Today;

        public int OpenPlans;
        public int Customers;
        /// <summary>
        /// Outstanding is the sum of unpaid instalments; down payments and plain debts are not
        /// included.
        /// </summary>
        public long Outstanding;    // computed from plans only — not the live balances
        public long NotDue;
        public long Overdue;

        /// <summary>How late the overdue money is: [0-30] [31-60] [61-90] [90+] days.</summary>
        public readonly long[] Ageing = new long[4];

        public static readonly string[] AgeKeys = { "ins_age_30", "ins_age_60", "ins_age_90", "ins_age_more" };

        public long CollectedCash;     // every tender that is neither card nor deposit
        public long CollectedCard;     // card
        public long Collected { get { return CollectedCash + CollectedCard; } }
        public long DownPayments;   // how much of the collected money was tied to a plan's down payment
        public long FromDeposits;   // collected by moving a held deposit
        public long Financed;       // financed by the plans made in the period
        public int PlansMade;
    }

    /// <summary>The arithmetic of installment sales.</summary>
    public static class InsBook
    {
        public static long Minor(decimal v) { return Money.ToMinor(v); }

        /// <summary>The key a ledger line settles: its own link, or for a charge or voiding its receipt number.</summary>
        private static string TieOf(CreditEntry e)
        {
            string tie = InsLink.Get(e.Link, "s");
            if (tie.Length > 0) return tie;
            // Only charges and voidings without a link are keyed by receipt number; other unlinked
            // lines settle nothing by key and return empty.
            if (e.ReceiptNo <= 0 || e.Type != "CHARGE" && e.Type != "VOID") return "";
            return "#" + e.ReceiptNo.ToString(Fmt.Inv);
        }

        /// <summary>The plan a ledger line belongs to, by its link or, for an unlinked charge or voiding, by its receipt number.</summary>
        private static InsPlan PlanOf(CreditEntry e, List<InsPlan> plans)
        {
            string tie = InsLink.Get(e.Link, "s");
            foreach (InsPlan p in plans)
            {
                if (tie.Length > 0)
                {
                    // A linked line matches only the plan with that token and is never matched by
                    // receipt number.
                    if (p.Token == tie) return p;
                    continue;
                }
                if (string.IsNullOrEmpty(e.Link) && p.ReceiptNo > 0 && e.ReceiptNo == p.ReceiptNo
                    && (e.Type == "CHARGE" || e.Type == "VOID")) return p;
            }
            return null;
        }

        /// <summary>
        /// One customer's state: each plan's latest revision, its instalments set
        /// against the payments, and what is left as plain debt or as credit.
        /// </summary>
        public static InsCustomerState Of(string customerId, IEnumerable<CreditEntry> entries, IEnumerable<InsPlan> plans, DateTime today)
        {
            InsCustomerState cs = new InsCustomerState { Customer = customerId ?? "" };

            List<CreditEntry> mine = new List<CreditEntry>();
            if (entries != null)
                foreach (CreditEntry e in entries)
                    if (e != null && (customerId == null || e.CustomerId == customerId)) mine.Add(e);

            List<InsPlan> ps = new List<InsPlan>();
            if (plans != null)
            {
                Dictionary<string, InsPlan> latest = new Dictionary<string, InsPlan>(StringComparer.Ordinal);
                List<string> firstSeen = new List<string>();
                foreach (InsPlan p in plans)
                {
                    if (p == null || (customerId != null && p.Customer != customerId)) continue;
                    InsPlan old;
                    // Only the highest revision of each plan id is kept, and equal revisions are
                    // won by the later one; the order plans were first seen is kept and then
                    // overridden by the sort below.
                    if (!latest.TryGetValue(p.Id, out old)) { latest[p.Id] = p; firstSeen.Add(p.Id); }
                    else if (p.Rev >= old.Rev) latest[p.Id] = p;
                }
                foreach (string id in firstSeen) ps.Add(latest[id]);
                ps.Sort(delegate(InsPlan a, InsPlan b)
                {
                    // Plans are sorted by moment and then by id, so the order in which debts are
                    // created, and ties broken, stays stable from run to run.
                    int c = a.Moment.CompareTo(b.Moment);
                    return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
                });
            }

            // A plan counts as voided when it says so or when the ledger voided it.
            HashSet<string> voided = new HashSet<string>(StringComparer.Ordinal);
            foreach (InsPlan p in ps) if (p.IsVoid) voided.Add(p.Id);
            foreach (CreditEntry e in mine)
            {
                if (e.Type != "VOID") continue;
                InsPlan p = PlanOf(e, ps);
                if (p != null) voided.Add(p.Id);
            }

            Dictionary<string, InsPlan> byId = new Dictionary<string, InsPlan>(StringComparer.Ordinal);
            foreach (InsPlan p in ps) byId[p.Id] = p;

            List<Debit> debits = new List<Debit>();
            int seq = 0;

            long balance = 0;
            // The balance sums every signed ledger line, before any attribution, so it can differ
            // from what the plans show.
            foreach (CreditEntry e in mine) balance += Minor(e.Signed);
            cs.Balance = balance;
            if (mine.Count > 0) cs.Name = mine[mine.Count - 1].CustomerName;

            // Charges with no plan behind them are plain debts.
            foreach (CreditEntry e in mine)
            {
                if (e.Type != "CHARGE") continue;
                string planId = InsLink.Get(e.Link, "f");
                // A charge that belongs to a plan, either by its link or by its receipt, is
                // already counted by that plan's down payment and instalments; counting it again
                // would double the debt.
                if (planId.Length > 0 && byId.ContainsKey(planId)) continue;
                if (PlanOf(e, ps) != null) continue;
                debits.Add(new Debit { Due = e.Time.Date, Left = Minor(e.Amount), Order = seq++, Token = TieOf(e) });
            }

            foreach (InsPlan p in ps)
            {
                InsPlanState st = new InsPlanState { Plan = p };
                cs.Plans.Add(st);

                if (voided.Contains(p.Id))
                {
                    // A plan the ledger voided is shown through a copy marked void, so the
                    // caller's plan object is not changed.
                    if (!p.IsVoid)
                    {
                        InsPlan copy = p.Copy();
                        copy.Status = "void";
                        st.Plan = copy;
                    }
                    // The items of a voided plan are kept only for display, at zero, and add no
                    // debt.
                    foreach (InsItem i in p.Items)
                        st.Items.Add(new InsItemState { Item = i, Left = 0, Paid = 0, State = InsItemState.StateLater });
                    continue;
                }

                if (p.Down > 0)
                    debits.Add(new Debit { Due = p.Day, Left = p.Down, Order = seq++, Token = p.Token, Plan = st, Down = true });

                foreach (InsItem i in p.Items)
                {
                    InsItemState its = new InsItemState { Item = i, Left = i.Amount };
                    st.Items.Add(its);
                    debits.Add(new Debit { Due = i.DueDate, Left = i.Amount, Order = seq++, Plan = st, Item = its });
                }
            }

            long loose = 0, returned = 0;
            List<KeyValuePair<string, long>> tied = new List<KeyValuePair<string, long>>();
            foreach (CreditEntry e in mine)
            {
                if (!e.Reduces) continue;
                long amount = Minor(e.Amount);
                // Lines with a zero or negative amount are ignored, so they never add credit.
                if (amount <= 0) continue;

                if (e.Type == "VOID")
                {
                    // A voiding of a plan is already counted by the plan itself.
                    string planId = InsLink.Get(e.Link, "f");
                    // A voiding tied to a plan is skipped here, because the plan's debts were
                    // already dropped above.
                    if (planId.Length > 0 && byId.ContainsKey(planId) || PlanOf(e, ps) != null) continue;
                    string tie = TieOf(e);
                    if (tie.Length > 0) tied.Add(new KeyValuePair<string, long>(tie, amount));
                    else loose += amount;
                }
                else if (e.Type == "RETURN")
                {
                    returned += amount;
                }
                else
                {
                    string tie = InsLink.Get(e.Link, "s");
                    if (tie.Length > 0) tied.Add(new KeyValuePair<string, long>(tie, amount));
                    else loose += amount;
                }
            }

            List<Debit> byDue = new List<Debit>(debits);
            byDue.Sort(delegate(Debit a, Debit b)
            {
                int c = a.Due.CompareTo(b.Due);
                // Ties on due date keep the order in which the debts were created, which is plain
                // charges, then each plan's down payment, then its items.
                return c != 0 ? c : a.Order.CompareTo(b.Order);
            });

            // Linked money goes to the debts it names; what they cannot take goes on account.
            foreach (KeyValuePair<string, long> t in tied)
            {
                long rest = t.Value;
                foreach (Debit d in byDue)
                {
                    if (rest <= 0) break;
                    if (d.Token != t.Key || d.Left <= 0) continue;
                    long take = Math.Min(rest, d.Left);
                    d.Left -= take;
                    rest -= take;
                }
                // Linked money that finds no open debt with its key joins the money on account
                // rather than being lost.
                loose += rest;
            }

            // Returns reduce the latest debts first.
            for (int k = byDue.Count - 1; k >= 0 && returned > 0; k--)
            {
                Debit d = byDue[k];
                if (d.Left <= 0) continue;
                long take = Math.Min(returned, d.Left);
                d.Left -= take;
                returned -= take;
            }
            loose += returned;

            // Money on account reduces the earliest debts first.
            foreach (Debit d in byDue)
            {
                if (loose <= 0) break;
                if (d.Left <= 0) continue;
                long take = Math.Min(loose, d.Left);
                d.Left -= take;
                loose -= take;
            }
            // Whatever is left after every debt is met becomes credit; when money runs short this
            // is zero.
            cs.Credit = loose;

            foreach (Debit d in debits)
            {
                if (d.Plan == null) cs.PlainLeft += d.Left;
                else if (d.Down) d.Plan.DownLeft += d.Left;
                else
                {
                    d.Item.Left = d.Left;
                    // Paid is worked out from what is left, so it includes money from returns; for
                    // example an item of 5000 with 1200 left shows 3800 paid.
                    d.Item.Paid = d.Item.Item.Amount - d.Left;
                }
            }

            foreach (InsPlanState st in cs.Plans)
            {
                if (st.Plan.IsVoid) continue;
                foreach (InsItemState its in st.Items)
                {
                    st.Paid += its.Paid;
                    st.Left += its.Left;
                    DateTime due = its.Item.DueDate;
                    if (its.Left <= 0) its.State = InsItemState.StatePaid;
                    else if (due < today.Date)
                    {
                        its.State = InsItemState.StateOverdue;
                        // The days late are whole days from the due date to today, so an item due
                        // yesterday is 1 day late.
                        its.DaysLate = (int)(today.Date - due).TotalDays;
                        st.Overdue += its.Left;
                        if (its.DaysLate > st.DaysLate) st.DaysLate = its.DaysLate;
                    }
                    else if (due <= today.Date.AddDays(6)) its.State = InsItemState.StateDue;
                    else its.State = InsItemState.StateLater;

                    // Items are walked in plan order, so Next is the first unpaid item as listed
                    // in the plan.
                    if (its.Left > 0 && st.Next == null) st.Next = its;
                }
            }

            return cs;
        }

        /// <summary>The state of every customer who has a plan, in the order customers first appear among the plans.</summary>
        public static List<InsCustomerState> All(IEnumerable<CreditEntry> ledger, IEnumerable<InsPlan> plans, DateTime today)
        {
            Dictionary<string, List<CreditEntry>> entries = new Dictionary<string, List<CreditEntry>>(StringComparer.Ordinal);
            if (ledger != null)
            {
                foreach (CreditEntry e in ledger)
                {
                    if (e == null) continue;
                    List<CreditEntry> list;
                    // Ledger lines are grouped by customer id as written; a null id would throw
                    // here.
                    if (!entries.TryGetValue(e.CustomerId, out list)) entries[e.CustomerId] = list = new List<CreditEntry>();
                    list.Add(e);
                }
            }

            Dictionary<string, List<InsPlan>> byCustomer = new Dictionary<string, List<InsPlan>>(StringComparer.Ordinal);
            List<string> customers = new List<string>();
            if (plans != null)
            {
                foreach (InsPlan p in plans)
                {
                    if (p == null) continue;
                    List<InsPlan> list;
                    if (!byCustomer.TryGetValue(p.Customer, out list))
                    {
                        byCustomer[p.Customer] = list = new List<InsPlan>();
                        customers.Add(p.Customer);
                    }
                    list.Add(p);
                }
            }

            List<InsCustomerState> states = new List<InsCustomerState>();
            foreach (string id in customers)
            {
                List<CreditEntry> es;
                entries.TryGetValue(id, out es);
                List<InsPlan> own = byCustomer[id];
                // Each customer is given only their own lines and plans, so the customer filter
                // inside Of only confirms the match.
                InsCustomerState s = Of(id, es ?? new List<CreditEntry>(), own, today);
                InsPlan last = own[own.Count - 1];
                // The ledger's latest name is preferred, and the last plan's name is used only
                // when that is blank; the phone always comes from the last plan.
                if (Fmt.IsBlank(s.Name)) s.Name = last.Name;
                s.Phone = last.Phone;
                states.Add(s);
            }
            return states;
        }

        /// <summary>Unpaid instalments due within the given number of days, earliest first.</summary>
        public static List<InsDueRow> DueList(IEnumerable<InsCustomerState> customers, DateTime today, int days)
        {
            List<InsDueRow> rows = new List<InsDueRow>();
            // The window includes today, so days = 7 runs to today plus six and days = 0 or less
            // runs to yesterday; overdue items always pass the check.
            DateTime until = today.Date.AddDays(Math.Max(0, days) - 1);

            if (customers != null)
            {
                foreach (InsCustomerState cs in customers)
                    foreach (InsPlanState st in cs.Plans)
                    {
                        if (st.Plan.IsVoid) continue;
                        foreach (InsItemState its in st.Items)
                        {
                            if (its.Left <= 0 || its.Item.DueDate > until) continue;
                            rows.Add(new InsDueRow
                            {
                                Customer = cs.Customer,
                                Name = Fmt.IsBlank(cs.Name) ? st.Plan.Name : cs.Name,
                                Phone = Fmt.IsBlank(cs.Phone) ? st.Plan.Phone : cs.Phone,
                                PlanId = st.Plan.Id,
                                Receipt = st.Plan.Receipt,
                                Item = its
                            });
                        }
                    }
            }

            rows.Sort(delegate(InsDueRow a, InsDueRow b)
            {
                // Items are sorted by their due text, ordinally, and then by name.
                int c = string.CompareOrdinal(a.Item.Item.Due, b.Item.Item.Due);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });
            return rows;
        }

        /// <summary>The period report: open and late money today, money collected and plans made in the period.</summary>
        public static InsReport Report(IEnumerable<InsCustomerState> customers, IEnumerable<CreditEntry> ledger, IEnumerable<InsPlan> plans, DateTime from, DateTime to, DateTime today)
        {
            InsReport r = new InsReport { From = from.Date, To = to.Date, Today = today.Date };

            HashSet<string> planCustomers = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> planTokens = new HashSet<string>(StringComparer.Ordinal);
            if (plans != null)
            {
                foreach (InsPlan p in plans)
                {
                    if (p == null) continue;
                    planCustomers.Add(p.Customer);
                    // Every revision's token counts, including those of voided plans, when
                    // payments are marked as down payments.
                    planTokens.Add(p.Token);
                }
            }

            if (customers != null)
            {
                foreach (InsCustomerState cs in customers)
                {
                    bool open = false;
                    foreach (InsPlanState st in cs.Plans)
                    {
                        if (st.Plan.IsVoid || st.Done) continue;
                        open = true;
                        r.OpenPlans++;
                        foreach (InsItemState its in st.Items)
                        {
                            if (its.Left <= 0) continue;
                            r.Outstanding += its.Left;
                            if (its.State != InsItemState.StateOverdue) r.NotDue += its.Left;
                            else
                            {
                                r.Overdue += its.Left;
                                r.Ageing[its.DaysLate <= 30 ? 0 : its.DaysLate <= 60 ? 1 : its.DaysLate <= 90 ? 2 : 3] += its.Left;
                            }
                        }
                    }
                    if (open) r.Customers++;
                }
            }

            if (ledger != null)
            {
                foreach (CreditEntry e in ledger)
                {
                    if (e == null || e.Type != "PAYMENT" || !planCustomers.Contains(e.CustomerId)) continue;
                    if (e.Time.Date < r.From || e.Time.Date > r.To) continue;
                    long amount = Minor(e.Amount);
                    // Deposit transfers are counted apart and never as collected money or as down
                    // payments.
                    if (e.Tender == "DEP")
                    {
                        r.FromDeposits += amount;
                        continue;
                    }
                    if (e.Tender == "CARD") r.CollectedCard += amount;
                    else r.CollectedCash += amount;
                    if (planTokens.Contains(InsLink.Get(e.Link, "s"))) r.DownPayments += amount;
                }
            }

            if (plans != null)
            {
                Dictionary<string, InsPlan> latest = new Dictionary<string, InsPlan>(StringComparer.Ordinal);
                foreach (InsPlan p in plans)
                {
                    if (p == null) continue;
                    InsPlan old;
                    // Here an equal revision also replaces the earlier one, the same rule Of uses
                    // to pick the latest.
                    if (!latest.TryGetValue(p.Id, out old) || p.Rev >= old.Rev) latest[p.Id] = p;
                }
                foreach (InsPlan p in latest.Values)
                {
                    if (p.IsVoid || p.Day < r.From || p.Day > r.To) continue;
                    r.PlansMade++;
                    r.Financed += p.Financed;
                }
            }

            return r;
        }

        /// <summary>One debt waiting to be paid: a plain charge, a down payment or an instalment.</summary>
        private sealed class Debit
        {
            public DateTime Due;
            public long Left;
            public int Order;
            public InsItemState Item;
            public InsPlanState Plan;
            public bool Down;
            public string Token = "";
        }
    }
}
