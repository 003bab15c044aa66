using System;
using System.Collections.Generic;

// Dunning for the balance the shop is owed. No network, no clock of its own, no UI.

namespace ZalteRio {

    // =================================================================== BOOK

    // What is still owed, worked out from what one customer did with the credit
    // ledger — bought on credit, paid, returned, cancelled — and from their
    // instalment plans.
    //
    // Money tied to a sale crosses off that sale's debt first, a return crosses
    // off the NEWEST debt, and all other money crosses off the OLDEST.
    //
    // This is computed afresh from the entries every time.
    public static class RemBook {

        public sealed class Totals {
            public long Owed;
            public long Overdue;
            public int Customers;
            public int OverdueCustomers;
            public readonly long[] Ageing = new long[4];
        }

        private sealed class Debit {
            public DateTime Due;
            public DateTime Dated;
            public long Left;
            public long Amount;
            public int Order;
            public string Token = "";
            public string Plan = "";
            public int No;
            public long Receipt;
        }

        // The sale a ledger entry is tied to: its items link, or else its receipt number.
        private static string TieOf(CreditEntry e) {
            // A link naming a sale wins; a receipt number only ties charges and voids, and is
            // prefixed with "#" so it cannot collide with a link token.
            string s = InsLink.Get(e.Link, "s");
            if (s.Length > 0) return s;
            if (e.ReceiptNo <= 0 || (e.Type != "CHARGE" && e.Type != "VOID")) return "";
            return "#" + e.ReceiptNo.ToString(Fmt.Inv);
        }

        private static InsPlan PlanOf(CreditEntry e, List<InsPlan> plans) {
            string s = InsLink.Get(e.Link, "s");
            foreach (InsPlan p in plans) {
                if (s.Length > 0) {
                    if (p.Token == s) return p;
                    continue;
                }
                // Receipt matching applies only to entries with no link at all, so a linked entry
                // never falls back to a receipt number.
                if (string.IsNullOrEmpty(e.Link) && p.ReceiptNo > 0 && e.ReceiptNo == p.ReceiptNo
                    && (e.Type == "CHARGE" || e.Type == "VOID")) return p;
            }
            return null;
        }

        /// <summary>
        /// A null customerId takes every entry and plan; entries with no customer id are always
        /// taken. The phone is the customer's own, which the ledger does not carry.
        /// </summary>
        public static RemAccount Of(string customerId,
            IEnumerable<CreditEntry> entries, IEnumerable<InsPlan> plans,
            DateTime today, int terms, string phone = "") {
            RemAccount acc = new RemAccount { Customer = customerId ?? "", Phone = phone ?? "" };

            var ces = new List<CreditEntry>();
            if (entries != null)
                foreach (CreditEntry e in entries)
                    if (e != null && (customerId == null || e.CustomerId == customerId
                        || string.IsNullOrEmpty(e.CustomerId)))
                        ces.Add(e);

            // The latest revision of each plan, oldest plan first.
            var psAll = new List<InsPlan>();
            if (plans != null) {
                var nw = new Dictionary<string, InsPlan>(StringComparer.Ordinal);
                var no = new List<string>();
                foreach (InsPlan p in plans) {
                    if (p == null || (customerId != null && p.Customer != customerId)) continue;
                    // Plans keep first-seen order here; a later line with an equal or higher Rev
                    // replaces the earlier one, so on a tie the last line wins.
                    if (!nw.TryGetValue(p.Id, out InsPlan old)) { nw[p.Id] = p; no.Add(p.Id); }
                    else if (p.Rev >= old.Rev) nw[p.Id] = p;
                }
                foreach (string id in no) psAll.Add(nw[id]);
                // Ties on Moment are broken by Id so the order does not depend on input order.
                psAll.Sort((x, y) => { int c = x.Moment.CompareTo(y.Moment); return c != 0 ? c : string.CompareOrdinal(x.Id, y.Id); });
            }

            // A plan is void when it says so or when a VOID entry names it.
            var voidDay = new HashSet<string>(StringComparer.Ordinal);
            foreach (InsPlan q in psAll)
                if (q.IsVoid) voidDay.Add(q.Id);
            foreach (CreditEntry ve in ces)
                if (ve.Type == "VOID") { InsPlan vp = PlanOf(ve, psAll); if (vp != null) voidDay.Add(vp.Id); }

            var planById = new Dictionary<string, InsPlan>(StringComparer.Ordinal);
            foreach (InsPlan id in psAll) planById[id.Id] = id;

            long bal = 0;
            for (int ci = 0; ci < ces.Count; ci++) {
                CreditEntry ce = ces[ci];
                // Balance is the plain signed sum of all entries, so it can differ from Owed,
                // which counts only debts still open after allocation.
                bal += InsBook.Minor(ce.Signed);
                if (ce.Type == "PAYMENT") {
                    acc.PaidTotal += InsBook.Minor(ce.Amount);
                    // Uses >= so that, of payments with the same time, the later one in the list
                    // sets the last payment.
                    if (ce.Time >= acc.LastPayment) { acc.LastPayment = ce.Time; acc.LastPaymentAmount = InsBook.Minor(ce.Amount); }
                }
            }
            acc.Balance = bal;
            if (ces.Count > 0) acc.Name = ces[ces.Count - 1].CustomerName;

            // --- debits, each stamped with whatever ties it to a sale ----------
            var debits = new List<Debit>();
            int ord = 0;
            // Negative terms are treated as zero, so a plain charge is then due the day it was
            // made.
            int t = Math.Max(0, terms);
            foreach (CreditEntry e in ces) {
                if (e.Type != "CHARGE") continue;
                // A charge that belongs to a plan is counted through the plan.
                string pl = InsLink.Get(e.Link, "f");
                // Skipping plan charges here keeps a sale from being counted twice, once as a
                // charge and again through its instalments.
                if (pl.Length > 0 && planById.ContainsKey(pl)) continue;
                if (PlanOf(e, psAll) != null) continue;
                long amt = InsBook.Minor(e.Amount);
                debits.Add(new Debit { Dated = e.Time.Date, Due = e.Time.Date, Left = amt, Amount = amt, Order = ord++, Token = TieOf(e), Receipt = e.ReceiptNo });
            }
            foreach (InsPlan p in psAll) {
                // Void plans add no debits at all, down payment included.
                if (voidDay.Contains(p.Id)) continue;
                // A down payment is due the day the plan was written.
                if (p.Down > 0) debits.Add(new Debit { Dated = p.Day, Due = p.Day, Left = p.Down, Amount = p.Down, Order = ord++, Token = p.Token, Plan = p.Id, Receipt = p.ReceiptNo });
                foreach (InsItem it in p.Items)
                    debits.Add(new Debit { Dated = it.DueDate, Due = it.DueDate, Left = it.Amount, Amount = it.Amount, Order = ord++, Plan = p.Id, No = it.No, Receipt = p.ReceiptNo });
            }

            // --- credits -------------------------------------------------------

            long moneyin = 0, giveback = 0;
            // Money tied to a sale, with the token it is tied by.
            var lines = new List<KeyValuePair<string, long>>();
            foreach (CreditEntry e in ces) {
                if (!e.Reduces) continue;
                long amt = InsBook.Minor(e.Amount);
                if (amt <= 0) continue;
                // A void of a plan sale is dropped because the plan itself is already excluded
                // from the debits.
                if (e.Type == "VOID") {
                    string vi = InsLink.Get(e.Link, "f");
                    if (vi.Length > 0 && planById.ContainsKey(vi)) continue;
                    if (PlanOf(e, psAll) != null) continue;
                    string tok0 = TieOf(e);
                    if (tok0.Length > 0) lines.Add(new KeyValuePair<string, long>(tok0, amt));
                    else moneyin += amt;
                } else if (e.Type == "RETURN") {
                    giveback += amt;
                } else {
                    string lk = InsLink.Get(e.Link, "s");
                    if (lk.Length > 0) lines.Add(new KeyValuePair<string, long>(lk, amt));
                    else moneyin += amt;
                }
            }

            // Due date first, then creation order, so equal due dates keep charges ahead of plan
            // debits.
            debits.Sort((x, y) => { int c = x.Due.CompareTo(y.Due); return c != 0 ? c : x.Order.CompareTo(y.Order); });
            // Tied money goes to its own sale's debits; what they do not take is loose money.
            foreach (KeyValuePair<string, long> line in lines) {
                long left = line.Value;
                foreach (Debit db in debits) {
                    if (left <= 0) break;
                    if (db.Token == line.Key && db.Left > 0) {
                        long take = Math.Min(left, db.Left); db.Left -= take; left -= take;
                    }
                }
                // Tied money its sale cannot absorb, such as an overpayment, joins the loose
                // money.
                moneyin += left;
            }
            // A return crosses off the newest debt.
            for (int i = debits.Count - 1; i >= 0 && giveback > 0; i--) {
                Debit d = debits[i];
                if (d.Left > 0) { long take = Math.Min(giveback, d.Left); d.Left -= take; giveback -= take; }
            }
            // Return money beyond all open debt becomes loose money and finally credit.
            moneyin += giveback;

            // Loose money crosses off the oldest debt; what is left over is credit.
            foreach (Debit d in debits) {
                if (moneyin <= 0) break;
                if (d.Left > 0) { long take = Math.Min(moneyin, d.Left); d.Left -= take; moneyin -= take; }
            }
            // Credit is whatever loose money is left after every debit is covered.
            acc.Credit = moneyin;

            DateTime now = today.Date;
            foreach (Debit d in debits) {
                if (d.Left <= 0) continue;
                RemOpenItem it = new RemOpenItem {
                    Dated = d.Dated,
                    Due = d.Plan.Length == 0 ? d.Dated.AddDays(t) : d.Due,
                    Amount = d.Amount, Left = d.Left, Receipt = d.Receipt,
                    Plan = d.Plan, Instalment = d.No
                };
                acc.Open.Add(it);
                acc.Owed += it.Left;
                // Debts dated after today are counted in the youngest bucket rather than given a
                // negative age.
                if (it.Dated <= now) acc.Ageing[RemKeys.Bucket(it.Age(now))] += it.Left; else acc.Ageing[0] += it.Left;
                if (acc.OldestUnpaid == DateTime.MinValue || it.Dated < acc.OldestUnpaid) acc.OldestUnpaid = it.Dated;
                if (it.Overdue(now)) {
                    acc.Overdue += it.Left;
                    if (acc.OldestDue == DateTime.MinValue || it.Due < acc.OldestDue) acc.OldestDue = it.Due;
                } else if (acc.NextDue == DateTime.MinValue || it.Due < acc.NextDue) acc.NextDue = it.Due;
            }
            acc.Open.Sort((x, y) => { int c = x.Due.CompareTo(y.Due); return c != 0 ? c : x.Dated.CompareTo(y.Dated); });
            // Days from the oldest overdue due date; zero when nothing is overdue.
            acc.DaysOverdue = acc.OldestDue == DateTime.MinValue ? 0 : (int)(now - acc.OldestDue).TotalDays;
            return acc;
        }

        public static Totals Sum(IEnumerable<RemAccount> accounts) {
            Totals s = new Totals();
            if (accounts != null) foreach (RemAccount a in accounts) {
                // Accounts owing nothing are skipped, so Customers counts only debtors.
                if (a == null || a.Owed <= 0) continue;
                s.Customers++; s.Owed += a.Owed; s.Overdue += a.Overdue;
                if (a.Overdue > 0) s.OverdueCustomers++;
                for (int b = 0; b < s.Ageing.Length; b++) s.Ageing[b] += a.Ageing[b];
            }
            return s;
        }

        public static bool Matches(RemAccount a, RemProfile p, RemSettings s, string filter, string q, int bucket) {
            if (a == null || a.Owed <= 0) return false;
            // Bucket values outside 0 to 3 mean no ageing filter.
            if (bucket >= 0 && bucket < 4 && a.Ageing[bucket] <= 0) return false;
            switch (filter ?? "") {
                case "overdue": if (a.Overdue <= 0) return false; break;
                case "promised": if (p == null || !p.HasPromise) return false; break;
                // A limit below zero means no limit, so such accounts never match over_limit.
                case "over_limit": { long l = p != null ? p.LimitOf(s) : (s == null ? -1 : s.Limit); if (l < 0 || a.Balance <= l) return false; break; }
                case "opted_out": if (p == null || !p.OptOut) return false; break;
            }
            string text = (q ?? "").Trim();
            if (text.Length == 0) return true;
            if ((a.Name ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string digits = PhoneRules.Digits(text);
            // Phone search needs at least three digits so a short number does not match most
            // customers.
            if (digits.Length >= 3) return PhoneRules.Digits(a.Phone ?? "").Contains(digits);
            return false;
        }
    }
}
