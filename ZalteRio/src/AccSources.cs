using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Turns the POS ledgers into the journal's normalised inputs.  Every function is a
    /// pure function of what it is handed — no clock, no store — so the export is
    /// reproducible and a test can drive it.
    ///
    /// Receipts are built by <see cref="AccReceipt.Of"/>.  The remaining functions here turn
    /// the service ledgers (<see cref="Expense"/>, <see cref="PayableEntry"/>,
    /// <see cref="CreditEntry"/>, shifts, staff entries, payroll, receivings) into events.
    /// </summary>
    public static class AccSources
    {
        /// <summary>Normalise the sales handed in; null entries are skipped.</summary>
        public static List<AccReceipt> Receipts(IEnumerable<Sale> sales)
        {
            var outList = new List<AccReceipt>();
            // A null source gives an empty list, not an exception.
            if (sales == null) return outList;
            foreach (Sale s in sales)
                if (s != null) outList.Add(AccReceipt.Of(s));
            return outList;
        }

        /// <summary>Day in window by calendar date, both ends inclusive, so time‑of‑day can never exclude a record.</summary>
        static bool In(DateTime t, DateTime from, DateTime to) { return t.Date >= from.Date && t.Date <= to.Date; }

        /// <summary>
        /// Day is the calendar date of the time, so records group by day while the full time is
        /// kept; null name and note become "".
        /// </summary>
        static AccEvent E(string kind, DateTime time, long amount, string name, string note)
        {
            return new AccEvent { Kind = kind, Day = time.Date, Time = time, Amount = amount, Name = name ?? "", Note = note ?? "" };
        }

        /// <summary>Expenses, posted with their amount as entered.</summary>
        public static void AddExpenses(List<AccEvent> into, IEnumerable<Expense> expenses, DateTime from, DateTime to)
        {
            if (expenses == null) return;
            foreach (Expense x in expenses)
            {
                // Zero-amount rows are skipped so they never produce empty vouchers.
                if (x == null || !In(x.Time, from, to) || x.Amount == 0) continue;
                into.Add(E("expense", x.Time, Money.ToMinor(x.Amount), x.Category, x.Note));
            }
        }

        /// <summary>
        /// Credit payments received.  Only PAYMENT rows touch cash: a CHARGE is a sale already
        /// posted in full, so re‑posting it would count the revenue twice.
        /// </summary>
        public static void AddCredit(List<AccEvent> into, IEnumerable<CreditEntry> credit, DateTime from, DateTime to)
        {
            if (credit == null) return;
            foreach (CreditEntry x in credit)
            {
                // The type match is exact and case-sensitive, so "payment" is left out. The
                // magnitude is posted because the event kind already says the direction.
                if (x == null || x.Type != "PAYMENT" || !In(x.Time, from, to) || x.Amount == 0) continue;
                into.Add(E("credit_payment", x.Time, Money.ToMinor(Math.Abs(x.Amount)), x.CustomerName, x.Note));
            }
        }

        /// <summary>
        /// Supplier invoices, payments and credits.  Each posts its magnitude; the kind
        /// carries the direction.  Other row types are left out.
        /// </summary>
        public static void AddPayables(List<AccEvent> into, IEnumerable<PayableEntry> payables, DateTime from, DateTime to)
        {
            if (payables == null) return;
            foreach (PayableEntry x in payables)
            {
                if (x == null || !In(x.Time, from, to)) continue;
                // A zero row is skipped before the type check, so an unknown type with a zero
                // amount is dropped the same way as a known one.
                if (x.Amount == 0) continue;
                string kind = x.Type == "INVOICE" ? "supplier_invoice"
                    : x.Type == "PAYMENT" ? "supplier_payment"
                    : x.Type == "CREDIT" ? "supplier_credit" : null;
                if (kind == null) continue;
                into.Add(E(kind, x.Time, Money.ToMinor(Math.Abs(x.Amount)), x.SupplierName, x.Note));
            }
        }

        /// <summary>
        /// IN / OUT / CLOSE shift rows.  CLOSE posts over/short = (closing cash) − (expected), and only when the row carries
        /// an Expected figure recorded at close — otherwise there is nothing to difference against and the shift is left out
        /// rather than being given an invented zero.
        ///
        /// STAFF rows are left out: a staff payment's drawer effect is IN or OUT in this same ledger,
        /// so it is already on the books — posting the STAFF row as well would count the money twice.
        /// </summary>
        public static void AddShifts(List<AccEvent> into, IEnumerable<string[]> rows, DateTime from, DateTime to)
        {
            if (rows == null) return;
            foreach (string[] r in rows)
            {
                if (r == null || r.Length < 4) continue;
                DateTime t = ShiftMath.T(r[0]);
                // A time stamp that does not parse comes back as DateTime.MinValue and the row is
                // skipped.
                if (t == DateTime.MinValue || !In(t, from, to)) continue;
                decimal amount = Num(r[3]);
                string note = r.Length > 4 ? r[4] : "";
                // The staff check runs after the time and window filters, so an out-of-window
                // staff row is dropped either way.
                if (Tsv.StaffEntryOf(r).Length > 0) continue;
                switch (r[1])
                {
                    case "IN":
                        if (amount == 0) break;
                        into.Add(E("cash_in", t, Money.ToMinor(Math.Abs(amount)), "", note));
                        break;
                    case "OUT":
                        if (amount == 0) break;
                        into.Add(E("cash_out", t, Money.ToMinor(Math.Abs(amount)), "", note));
                        break;
                    case "CLOSE":
                        // The expected figure sits in column 5. An empty or absent column means
                        // there is no figure to compare against.
                        if (r.Length < 6 || r[5].Length == 0) break;
                        // The difference is taken in minor units, so both sides round the same
                        // way. For example, closing 105.50 against expected 100.00 gives over =
                        // 550, a surplus; a negative result is a shortage.
                        long over = Money.ToMinor(amount) - Money.ToMinor(Num(r[5]));
                        if (over == 0) break;
                        // For a CLOSE row the note comes from column 2, not column 4.
                        into.Add(E("over_short", t, over, "", r.Length > 2 ? r[2] : ""));
                        break;
                }
            }
        }

        /// <summary>
        /// Staff entries: advances, settlements, commissions and adjustments, each posted on
        /// its local day in <paramref name="zone"/>.  Advances, settlements and commissions post
        /// their magnitude; an adjustment posts as a commission with its sign as entered.
        /// </summary>
        public static void AddStaff(List<AccEvent> into, IEnumerable<StaffEntry> entries, TimeZoneInfo zone, DateTime from, DateTime to)
        {
            if (entries == null) return;
            foreach (StaffEntry row in entries)
            {
                if (row == null) continue;
                // A MinValue moment marks an entry with no time stamp, so it is skipped.
                DateTimeOffset at = row.Moment;
                if (at == DateTimeOffset.MinValue) continue;
                // When the zone is null the moment's own offset is used, so the day depends on how
                // the entry was stamped.
                DateTime t = Stamps.Local(zone == null ? at : TimeZoneInfo.ConvertTime(at, zone));
                if (!In(t, from, to)) continue;
                string kind = null;
                // Most kinds post their magnitude. The adjustment case below overrides this with
                // its signed value, so a negative adjustment reduces commission.
                long amount = Math.Abs(row.Amount);
                switch (row.Kind)
                {
                    // The Drawer flag picks between the drawer-paid kind and the "_out" kind,
                    // which is paid from outside the drawer.
                    case "advance": kind = row.Drawer ? "staff_advance" : "staff_advance_out"; break;
                    case "settle": kind = row.Drawer ? "staff_settle" : "staff_settle_out"; break;
                    case "commission": kind = "staff_commission"; break;
                    case "adjustment":
                        // The adjustment's sign is its direction, so it is used as entered.
                        kind = "staff_commission";
                        amount = row.Amount;
                        break;
                }
                // An unknown kind or a zero amount posts nothing.
                if (kind == null || amount == 0) continue;
                AccEvent e = E(kind, t, amount, row.Name, row.Note);
                e.Branch = row.Branch ?? "";
                into.Add(e);
            }
        }

        /// <summary>
        /// Locked payroll runs marked for the journal, each posted once on its pay date
        /// (or the run's last day when no pay date parses).
        /// </summary>
        public static void AddPayroll(List<AccEvent> into, IEnumerable<HrRun> runs, DateTime from, DateTime to)
        {
            if (runs == null) return;
            foreach (HrRun run in runs)
            {
                // Only runs that are both locked and flagged for the journal post; a draft run
                // never does.
                if (run == null || !run.Locked || !run.Journal) continue;
                DateTime day = HrKeys.ParseDay(run.PayDate);
                // When the pay date does not parse, the run posts on its last day, so it always
                // has a day.
                if (day == DateTime.MinValue) day = run.ToDay;
                if (!In(day, from, to)) continue;
                foreach (AccEvent e in PayrollEvents(run, day))
                    into.Add(e);
            }
        }

        /// <summary>
        /// The events one locked run posts on its pay date: earned pay, the employer burden on
        /// it and the same gross split by who carries it (insurance staff share, income tax,
        /// the statutory minimum-wage top-up), the advances and loans the run cleared, the
        /// ledger-only deductions (absences, lateness, unpaid penalties, items, retro clawback),
        /// and net cash paid out.  Kept apart from <see cref="AddPayroll"/> so a crafted row can
        /// be posted without a journal around it.
        /// </summary>
        public static List<AccEvent> PayrollEvents(HrRun r, DateTime day)
        {
            var evs = new List<AccEvent>();
            string note = "Payroll " + r.From + " → " + r.To;
            long gross = 0, employer = 0, si = 0, tax = 0, advances = 0, other = 0, net = 0;
            foreach (PayLine l in r.Lines)
            {
                // Commission is taken out of both gross and net. It is posted through the
                // staff_commission events instead, and leaving it in would count it twice.
                gross += l.Gross - l.Commission;
                employer += l.EmployerCost;
                si += l.SiEmp;
                // Statutory other amounts are grouped with income tax under payroll_tax.
                tax += l.Tax + l.StatOther;
                advances += l.Advance + l.Loan;
                other += l.Unpaid + l.Absent + l.Late + l.ItemDeductions + l.OtherDeductions + l.RetroMinus;
                net += l.Net - l.Commission;
            }
            // Every event's amount is a magnitude and the kind is the direction.
            Action<string, long> add = delegate (string kind, long amount)
            {
                // Kinds with a zero total add no event, so a run with no deductions posts no
                // payroll_other.
                if (amount == 0) return;
                AccEvent x = E(kind, day, Math.Abs(amount), "", note);
                x.Branch = r.Branch ?? "";
                evs.Add(x);
            };
            add("payroll_gross", gross);
            add("payroll_employer", employer);
            add("payroll_si", si);
            add("payroll_tax", tax);
            add("payroll_advance", advances);
            add("payroll_other", other);
            add("payroll_net", net);
            return evs;
        }

        static decimal Num(string s)
        {
            decimal v;
            // Invariant culture with NumberStyles.Number means "1,234.50" parses as 1234.50
            // whatever the machine's locale. Text that does not parse counts as 0.
            return decimal.TryParse((s ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : 0m;
        }

        /// <summary>Total of the receivings dated within the window, in minor units.</summary>
        public static long StockReceived(IEnumerable<Receiving> receiving, DateTime from, DateTime to)
        {
            long t = 0;
            if (receiving == null) return t;
            foreach (Receiving r in receiving)
            {
                if (r == null) continue;
                // Receivings use the same whole-day window as the journal events, so the stock
                // figure covers the same days.
                if (In(r.Time, from, to)) t += Money.ToMinor(r.Total);
            }
            return t;
        }
    }
}
