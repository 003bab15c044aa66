/*
 * Builds printable slips (InsSlip) and report tables (TaxSection) for instalment plans, payments,
 * deposits and a customer's credit account. Every label comes from the caller's t, which turns a
 * key into its text, and every date comes from the caller's date function, so no text or date
 * format is fixed here. Amounts arrive as long minor units and are shown through M or
 * Money.FromMinor. Statement puts its sections in a fixed order: a summary, a running account, one
 * section per plan, then deposits. Its plan and deposit sections, DueSection and DepositSection
 * all read the item and deposit states the caller has already worked out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // The slips and the statement — language-free: two owners render them.
    public static class InsText
    {
        // The TEXT, never the key, on any failure.
        public static string F(Func<string, string> t, string key, params object[] args)
        {
            // The looked-up text is the format. When it is empty, or there are no arguments, it is
            // returned as is, with null turned into "".
            string format = t(key);
            if (string.IsNullOrEmpty(format) || args == null || args.Length == 0) return format ?? "";
            // Formats with the invariant culture. If the text has a placeholder the arguments
            // cannot fill, for example "{2}" with a single argument, FormatException is caught and
            // the unformatted text is returned.
            try { return string.Format(CultureInfo.InvariantCulture, format, args); }
            catch (FormatException) { return format; }
        }

        /// <summary>
        /// Turns minor units into Money and formats them with Fmt.Money, so every slip amount is
        /// shown the same way.
        /// </summary>
        public static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        public static string Tender(string tender, Func<string, string> t)
        {
            // Only "CARD" and "DEP" are matched exactly. Every other value, null included, is
            // shown as cash.
            if (tender == "CARD") return t("ins_tender_card");
            if (tender == "DEP") return t("ins_tender_dep");
            return t("ins_tender_cash");
        }

        /// <summary>A credit line's plain-words reading. A fee and a fee void ARE ordinary CHARGEs
        /// and VOIDs — this names them, against the same link bytes.</summary>
        public static string Describe(CreditEntry e, Func<string, string> t)
        {
            // A line with neither link data nor a tender gets no description at all.
            if (e == null || (string.IsNullOrEmpty(e.Link) && string.IsNullOrEmpty(e.Tender))) return "";
            // The fee test runs first, so a fee CHARGE or VOID is named as a fee before the refund
            // and deposit checks below can claim it.
            bool fee = InsLink.Get(e.Link, "f").Length > 0;
            if (e.Type == "CHARGE" && fee) return t("ins_st_fee");
            if (e.Type == "VOID" && fee) return t("ins_st_fee_void");
            // A CHARGE whose link carries "r" is money paid back, shown with the tender it left
            // by.
            if (e.Type == "CHARGE" && InsLink.Has(e.Link, "r")) return t("ins_st_back") + " (" + Tender(e.Tender, t) + ")";
            // A deposit-tender CHARGE with a "d" value in its link is a deposit handed back.
            if (e.Type == "CHARGE" && e.Tender == "DEP" && InsLink.Get(e.Link, "d").Length > 0) return t("ins_st_dep_back");
            // Any CHARGE or VOID not matched above, and any other type except PAYMENT, gets an
            // empty description.
            if (e.Type != "PAYMENT") return "";
            if (e.Tender == "DEP") return t("ins_st_dep");
            // The order matters: an "s" value means a down payment even if "i" is also present.
            // Otherwise "i" means an instalment, and anything else is a plain payment.
            string kind = InsLink.Get(e.Link, "s").Length > 0 ? t("ins_st_down")
                : (InsLink.Has(e.Link, "i") ? t("ins_st_instalment") : t("ins_st_payment"));
            return kind + " (" + Tender(e.Tender, t) + ")";
        }

        // ── plan creation ──
        public static InsSlip PlanSlip(InsPlan p, Func<string, string> t, Func<DateTime, string> date)
        {
            // The phone is added to the subtitle only when it is not blank.
            var s = new InsSlip { Title = t("ins_slip_plan"), Subtitle = p.Name + (Fmt.IsBlank(p.Phone) ? "" : "  ·  " + p.Phone) };
            s.Row(t("ins_receipt"), p.Receipt);
            s.Row(t("ins_date"), date(p.Day));
            s.Bold(t("ins_total"), M(p.Total));
            // The down payment, deposit and markup rows appear only when their amounts are above
            // zero.
            if (p.Down > 0) s.Row(t("ins_down") + " (" + Tender(p.DownTender, t) + ")", M(p.Down));
            if (p.Deposits > 0) s.Row(t("ins_from_deposit"), M(p.Deposits));
            // The percentage is printed with at most two decimals and no trailing zeros, so 12.50
            // shows as "12.5%". The percentage part is left out when FeePct is zero or less.
            if (p.Fee > 0) s.Row(t("ins_markup") + (p.FeePct > 0 ? " (" + Money.FromPctHundredths(p.FeePct).ToString("0.##", CultureInfo.InvariantCulture) + "%)" : ""), M(p.Fee));
            s.Bold(t("ins_financed"), M(p.Financed));
            // Any Every value other than "week" is read as monthly.
            s.Row(F(t, "ins_n_every", p.Count, t(p.Every == "week" ? "ins_weekly" : "ins_monthly")), "");
            foreach (var i in p.Items) s.Row(i.No.ToString(CultureInfo.InvariantCulture) + ".  " + date(i.DueDate), M(i.Amount));
            // The footer shows ItemsTotal, the sum over the items, under the financed label. The
            // bold row above shows p.Financed.
            s.TotalLabel = t("ins_financed"); s.TotalValue = M(p.ItemsTotal);
            s.Notes.Add(t("ins_slip_note"));
            return s;
        }

        // ── a payment ──
        public static InsSlip PaymentSlip(string name, long amount, string tender, DateTimeOffset at,
            InsCustomerState after, Func<string, string> t, Func<DateTime, string> date)
        {
            var s = new InsSlip { Title = t("ins_slip_payment"), Subtitle = name ?? "" };
            // The time is taken from the offset's own clock in 24-hour form, for example 14:05.
            s.Row(t("ins_date"), date(at.DateTime) + " " + at.ToString("HH:mm", CultureInfo.InvariantCulture));
            s.Bold(t("ins_paid_now"), M(amount));
            s.Row(t("ins_paid_by"), Tender(tender, t));
            // With no account state after the payment, the slip has no summary rows and no balance
            // footer, only the amount, tender and thanks note.
            if (after != null)
            {
                long left = after.PlansLeft;
                // The plans-left row appears only when the customer has at least one plan, even if
                // the amount left is zero.
                if (after.Plans.Count > 0) s.Row(t("ins_plans_left"), M(left));
                if (after.Overdue > 0) s.Row(t("ins_overdue"), M(after.Overdue));
                InsItemState next = after.Next;
                if (next != null) s.Row(t("ins_next_due"), date(next.Item.DueDate) + "  " + M(next.Left));
                // A negative balance means the customer is in credit. It is shown as a positive
                // amount under the credit label, so a balance of -500 prints as credit 500 in
                // minor units.
                s.TotalLabel = after.Balance >= 0 ? t("ins_balance") : t("ins_credit");
                s.TotalValue = M(Math.Abs(after.Balance));
            }
            s.Notes.Add(t("ins_slip_thanks"));
            return s;
        }

        // ── a deposit and its close ──
        public static InsSlip DepositSlip(InsDeposit d, DepositState after, Func<string, string> t, Func<DateTime, string> date)
        {
            // A Kind of "refund" switches the title, the amount label and the closing note to
            // their paid-back forms.
            bool back = d.Kind == "refund";
            var s = new InsSlip { Title = t(back ? "ins_slip_dep_back" : "ins_slip_dep"), Subtitle = d.Name + (Fmt.IsBlank(d.Phone) ? "" : "  ·  " + d.Phone) };
            s.Row(t("ins_date"), date(d.Moment.DateTime) + " " + d.Moment.ToString("HH:mm", CultureInfo.InvariantCulture));
            // The held-order row needs both a deposit state and a non-blank Held value.
            if (after != null && !Fmt.IsBlank(after.Held)) s.Row(t("ins_held_order"), after.Held);
            s.Bold(t(back ? "ins_dep_paid_back" : "ins_dep_amount"), M(d.Amount));
            s.Row(t("ins_paid_by"), Tender(d.Tender, t));
            // The footer shows the amount still held after this movement. It appears only when
            // that state is supplied.
            if (after != null) { s.TotalLabel = t("ins_dep_held"); s.TotalValue = M(after.Left); }
            s.Notes.Add(t(back ? "ins_slip_thanks" : "ins_slip_dep_note"));
            return s;
        }

        public static string State(InsItemState i, Func<string, string> t)
        {
            // "overdue" and "due" get the part-paid marker added. Any other state, such as a
            // future item, shows only the part-paid text when partly paid, otherwise the later
            // text.
            switch (i.State)
            {
                case "paid": return t("ins_state_paid");
                case "overdue": return F(t, "ins_state_overdue", i.DaysLate) + (i.Partly ? " · " + t("ins_state_part") : "");
                case "due": return t("ins_state_due") + (i.Partly ? " · " + t("ins_state_part") : "");
                default: return i.Partly ? t("ins_state_part") : t("ins_state_later");
            }
        }

        // ── the per-customer statement: every plan, its items, the account ──
        public static List<TaxSection> Statement(string name, string phone, List<CreditEntry> entries,
            InsCustomerState state, IList<DepositState> deposits, Func<string, string> t, Func<DateTime, string> date, Func<CreditEntry, string> describe)
        {
            var sections = new List<TaxSection>();
            var summary = new TaxSection { Key = "summary", Title = t("ins_statement") + " — " + name, Pairs = true };
            if (!Fmt.IsBlank(phone)) summary.Rows.Add(new object[] { t("ins_phone"), phone });
            // The balance row is always present. With no state it shows a zero balance.
            summary.Rows.Add(new object[] { state != null && state.Balance < 0 ? t("ins_credit") : t("ins_balance"), Money.FromMinor(state != null ? Math.Abs(state.Balance) : 0) });
            if (state != null && state.Plans.Count > 0)
            {
                summary.Rows.Add(new object[] { t("ins_plans_left"), Money.FromMinor(state.PlansLeft) });
                summary.Rows.Add(new object[] { t("ins_overdue"), Money.FromMinor(state.Overdue) });
                InsItemState next = state.Next;
                if (next != null) summary.Rows.Add(new object[] { t("ins_next_due"), date(next.Item.DueDate) + "  " + M(next.Left) });
            }
            // The held-deposit row appears only when the total liability is above zero.
            long held = Deposits.Liability(deposits);
            if (held > 0) summary.Rows.Add(new object[] { t("ins_dep_held"), Money.FromMinor(held) });
            sections.Add(summary);

            var account = new TaxSection { Key = "account", Title = t("ins_account") };
            account.Columns = new[] { t("ins_date"), t("ins_what"), t("ins_charge"), t("ins_paid"), t("ins_balance") };
            // The running balance starts at zero and follows entries in the order given, so the
            // caller's order decides every row's balance. For example, a 1000 charge and then a
            // 400 reducing entry give 1000 and then 600.
            long b = 0;
            if (entries != null) foreach (var e in entries)
            {
                long amt = Money.ToMinor(e.Amount);
                b += e.Reduces ? -amt : amt;
                // Each amount goes in exactly one of the charge or paid columns, chosen by
                // Reduces. Without a describe function the raw Type is shown.
                account.Rows.Add(new object[] { e.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    describe != null ? describe(e) : e.Type, e.Reduces ? "" : Money.FromMinor(amt), e.Reduces ? Money.FromMinor(amt) : "", Money.FromMinor(b) });
            }
            // The closing balance is the last running value, or zero when there are no entries.
            account.TotalRow = new object[] { t("ins_balance"), "", "", "", Money.FromMinor(b) };
            sections.Add(account);

            if (state != null) foreach (var p in state.Plans)
            {
                // Each plan section key carries the plan's Id, so keys stay distinct per plan. A
                // void plan is marked void even when it is also done.
                var sec = new TaxSection { Key = "plan-" + p.Plan.Id, Title = F(t, "ins_plan_of", p.Plan.Receipt, date(p.Plan.Day)) + (p.Plan.IsVoid ? " — " + t("ins_plan_void") : p.Done ? " — " + t("ins_plan_done") : "") };
                sec.Columns = new[] { t("ins_no"), t("ins_due"), t("ins_amount"), t("ins_paid"), t("ins_left"), t("ins_state") };
                // Every item of a void plan shows the void label instead of its own state.
                foreach (var i in p.Items) sec.Rows.Add(new object[] { i.Item.No, date(i.Item.DueDate), Money.FromMinor(i.Item.Amount), Money.FromMinor(i.Paid), Money.FromMinor(i.Left), p.Plan.IsVoid ? t("ins_plan_void") : State(i, t) });
                sec.TotalRow = new object[] { t("ins_total"), "", Money.FromMinor(p.Plan.ItemsTotal), Money.FromMinor(p.Paid), Money.FromMinor(p.Left), "" };
                sections.Add(sec);
            }

            // The deposits section is added only when at least one deposit state is given.
            if (deposits != null && deposits.Count > 0)
            {
                var dep = new TaxSection { Key = "deposits", Title = t("ins_deposits") };
                dep.Columns = new[] { t("ins_date"), t("ins_held_order"), t("ins_dep_amount"), t("ins_dep_used"), t("ins_dep_paid_back"), t("ins_dep_held") };
                foreach (var d in deposits) dep.Rows.Add(new object[] { date(d.Moment.DateTime), d.Held, Money.FromMinor(d.Taken), Money.FromMinor(d.Applied), Money.FromMinor(d.Refunded), Money.FromMinor(d.Left) });
                sections.Add(dep);
            }
            return sections;
        }

        /// <summary>The overdue list: every overdue item with its customer.</summary>
        public static TaxSection DueSection(List<InsDueRow> rows, Func<string, string> t, Func<DateTime, string> date)
        {
            var s = new TaxSection { Key = "due", Title = t("ins_due_list") };
            s.Columns = new[] { t("ins_customer"), t("ins_phone"), t("ins_receipt"), t("ins_no"), t("ins_due"), t("ins_left"), t("ins_state") };
            long total = 0;
            // rows is read directly, so it must not be null. The total is the sum of each row's
            // Left.
            foreach (var r in rows)
            {
                s.Rows.Add(new object[] { r.Name, r.Phone, r.Receipt, r.Item.Item.No, date(r.Item.Item.DueDate), Money.FromMinor(r.Left), State(r.Item, t) });
                total += r.Left;
            }
            s.TotalRow = new object[] { t("ins_total"), "", "", "", "", Money.FromMinor(total), "" };
            return s;
        }

        public static List<TaxSection> ReportSections(InsReport r, long depositsHeld, int depositsOpen, Func<string, string> t, Func<DateTime, string> date)
        {
            var s = new List<TaxSection>();
            var outs = new TaxSection { Key = "outstanding", Title = t("ins_report") + " — " + date(r.Today), Pairs = true };
            outs.Rows.Add(new object[] { t("ins_open_plans"), r.OpenPlans });
            outs.Rows.Add(new object[] { t("ins_customers"), r.Customers });
            outs.Rows.Add(new object[] { t("ins_outstanding"), Money.FromMinor(r.Outstanding) });
            outs.Rows.Add(new object[] { t("ins_not_due"), Money.FromMinor(r.NotDue) });
            outs.Rows.Add(new object[] { t("ins_overdue"), Money.FromMinor(r.Overdue) });
            // Row 2, counting from zero, is the outstanding total. This index must change if rows
            // are inserted above it.
            outs.BoldRows.Add(2);
            s.Add(outs);

            var age = new TaxSection { Key = "ageing", Title = t("ins_ageing") };
            age.Columns = new[] { t("ins_days_late"), t("ins_amount") };
            // Exactly four ageing buckets are read, so AgeKeys and Ageing need at least four
            // entries. The total row shows r.Overdue, not a sum of the buckets.
            for (int b = 0; b < 4; b++) age.Rows.Add(new object[] { t(InsReport.AgeKeys[b]), Money.FromMinor(r.Ageing[b]) });
            age.TotalRow = new object[] { t("ins_overdue"), Money.FromMinor(r.Overdue) };
            s.Add(age);

            var coll = new TaxSection { Key = "collected", Title = t("ins_collected") + " " + date(r.From) + " → " + date(r.To), Pairs = true };
            coll.Rows.Add(new object[] { t("ins_tender_cash"), Money.FromMinor(r.CollectedCash) });
            coll.Rows.Add(new object[] { t("ins_tender_card"), Money.FromMinor(r.CollectedCard) });
            coll.Rows.Add(new object[] { t("ins_collected"), Money.FromMinor(r.Collected) });
            coll.Rows.Add(new object[] { t("ins_of_which_down"), Money.FromMinor(r.DownPayments) });
            coll.Rows.Add(new object[] { t("ins_tender_dep"), Money.FromMinor(r.FromDeposits) });
            coll.Rows.Add(new object[] { t("ins_plans_made"), r.PlansMade });
            coll.Rows.Add(new object[] { t("ins_financed"), Money.FromMinor(r.Financed) });
            // Row 2 from zero here is the collected total, made bold.
            coll.BoldRows.Add(2);
            s.Add(coll);

            var dep = new TaxSection { Key = "deposits", Title = t("ins_deposits"), Pairs = true };
            // The open count and the liability are passed in, not worked out from the report.
            dep.Rows.Add(new object[] { t("ins_dep_open"), depositsOpen });
            dep.Rows.Add(new object[] { t("ins_dep_liability"), Money.FromMinor(depositsHeld) });
            s.Add(dep);
            return s;
        }

        /// <summary>Every open deposit line, holder by holder, with the total still held.</summary>
        public static TaxSection DepositSection(IEnumerable<DepositState> states, Func<string, string> t, Func<DateTime, string> date)
        {
            var s = new TaxSection { Key = "deposits", Title = t("ins_dep_liability") };
            s.Columns = new[] { t("ins_date"), t("ins_customer"), t("ins_phone"), t("ins_held_order"), t("ins_dep_amount"), t("ins_dep_used"), t("ins_dep_paid_back"), t("ins_dep_held") };
            long held = 0;
            if (states != null) foreach (var d in states)
            {
                // Closed deposits are skipped, so both the rows and the total cover open deposits
                // only.
                if (!d.Open) continue;
                s.Rows.Add(new object[] { date(d.Moment.DateTime), d.Name, d.Phone, d.Held, Money.FromMinor(d.Taken), Money.FromMinor(d.Applied), Money.FromMinor(d.Refunded), Money.FromMinor(d.Left) });
                held += d.Left;
            }
            s.TotalRow = new object[] { t("ins_total"), "", "", "", "", "", "", Money.FromMinor(held) };
            return s;
        }
    }
}
