using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>name → amount, plus a plain-language detail shown beside it.</summary>
    public sealed class PayslipRow { public string Label = ""; public string Detail = ""; public long Amount; }

    /// <summary>One pay slip, exactly what the paper must show: where the
    /// money comes from, what it goes to, what is left, and how it is paid.
    /// Built once; the printer, the screen and the mail all read the same.</summary>
    public sealed class Payslip
    {
        public string Shop = "";
        public string Title = "";            // "Payslip" / "Final pay"
        public string Period = "";           // "from → to"
        public string Name = "";
        public string JobTitle = "";
        public readonly List<PayslipRow> Earnings = new List<PayslipRow>();
        public readonly List<PayslipRow> Deductions = new List<PayslipRow>();
        public long Gross, DeductionTotal;
        public long Net;
        public string Paid = "";             // "Bank transfer •••• 1234" / "Cash"
        public readonly List<string> Notes = new List<string>();   // corrected, statutory, draft
        public string Locale = "en";
    }

    /// <summary>Every human sentence the POS itself writes for HR & Payroll:
    /// the payslip, the register, a document's name, a reminder, and the
    /// data of a person who leaves. Plain static code so it composes on
    /// device and desktop.</summary>
    public static class HrText
    {
        /// <summary>One of the HR locale's sentences.</summary>
        public static string T(string locale, string key, params object[] args)
        {
            var loc = L.For(string.IsNullOrEmpty(locale) ? "en" : locale);
            return args == null || args.Length == 0 ? loc.T(key) : loc.T(key, args);
        }

        /// <summary>2 340 min → "39h" / "39h 40m".</summary>
        public static string Hours(int minutes) { return Attendance.Hours(minutes); }

        /// <summary>A document's name the way the receipt prints it: the
        /// word in the staff member's OWN language, because they walk away
        /// with it. "custom" is whatever the shop typed.</summary>
        public static string DocName(HrDocument d, string locale)
        {
            return d.Type == "custom" && d.Name.Length > 0 ? d.Name : T(locale, HrDocTypes.NameKey(d.Type));
        }

        /// <summary>Only the last four digits of an account or IBAN are
        /// printed: a payslip is printed in the shop, a register is handed
        /// to a bank.</summary>
        public static string Masked(string account)
        {
            string a = (account ?? "").Trim();
            return a.Length <= 4 ? a : "•••• " + a.Substring(a.Length - 4);
        }

        /// <summary>The pay slip as its sections. POS builds this once; the
        /// printer, the screen and the e-mail all read it.</summary>
        public static Payslip Payslip(HrRun run, PayLine l, string shop, string locale, Func<DateTime, string> day)
        {
            Func<string, string> t = k => T(locale, k);
            var s = new Payslip
            {
                Shop = shop ?? "", Locale = locale,
                Title = t("hr_payslip"),
                Period = day(run.FromDay) + " → " + day(run.ToDay),
                Name = l.Name, JobTitle = l.Title
            };
            Action<List<PayslipRow>, string, string, long, bool> row = (list, key, detail, amount, always) =>
            {
                if (amount != 0 || always) list.Add(new PayslipRow { Label = t(key), Detail = detail ?? "", Amount = amount });
            };

            // What is owed, broken by pay element.
            row(s.Earnings, "hr_f_basic", l.EmployedDays < l.PeriodDays ? T(locale, "hr_ps_days", l.EmployedDays, l.PeriodDays) : "", l.Basic, l.EmpType != "hourly");
            row(s.Earnings, "hr_f_housing", "", l.Housing, false);
            row(s.Earnings, "hr_f_transport", "", l.Transport, false);
            row(s.Earnings, "hr_f_other", "", l.Other, false);
            // Plain hours exclude overtime and rest-day minutes, which are priced on their own
            // row; the floor at zero keeps a negative span off the slip.
            row(s.Earnings, "hr_f_hours_pay", Hours(Math.Max(0, l.WorkedMin - l.OtMin - l.RestMin)), l.HoursPay, l.Basis == "hourly");
            row(s.Earnings, "hr_f_days_pay", T(locale, "hr_ps_days_n", l.DaysWorked.ToString(CultureInfo.InvariantCulture)), l.DaysPay, l.Basis == "daily");
            row(s.Earnings, "hr_f_piece_pay", l.Units.ToString("0.##", CultureInfo.InvariantCulture), l.PiecePay, l.Basis == "piece");
            row(s.Earnings, "hr_f_overtime", Hours(l.OtMin + l.RestMin), l.Overtime, false);
            row(s.Earnings, "hr_f_commission", "", l.Commission, false);
            row(s.Earnings, "hr_f_tips", "", l.Tips, false);
            // Additions come in a fixed order: items, positive retro amounts, then adjustments;
            // the paper follows the same order.
            foreach (var a in l.Items) if (a.IsAddition) s.Earnings.Add(new PayslipRow { Label = a.Label, Amount = a.Amount });
            foreach (var rt in l.Retros) if (rt.Amount > 0) s.Earnings.Add(new PayslipRow
                { Label = t("hr_f_retro"), Detail = rt.Reason, Amount = rt.Amount });
            foreach (var a in l.Adjusts) if (a.IsAddition) s.Earnings.Add(new PayslipRow { Label = a.Label, Amount = a.Amount });

            // What comes off it.
            row(s.Deductions, "hr_f_unpaid", T(locale, "hr_ps_days_n", l.UnpaidDays.ToString("0.#", CultureInfo.InvariantCulture)), l.Unpaid, false);
            row(s.Deductions, "hr_f_absent", T(locale, "hr_ps_days_n", l.AbsentDays.ToString(CultureInfo.InvariantCulture)), l.Absent, false);
            row(s.Deductions, "hr_f_late", Hours(l.LateMin), l.Late, false);
            row(s.Deductions, "hr_f_si_emp", "", l.SiEmp, false);
            row(s.Deductions, "hr_f_tax", "", l.Tax, false);
            // Only employee-paid statutory lines with a positive amount are deducted here; a line
            // without a label falls back to its key.
            if (l.Stat != null) foreach (var ln in l.Stat.Lines)
                if (ln.Payer == "emp" && ln.Amount > 0)
                    s.Deductions.Add(new PayslipRow
                        { Label = ln.Label.Length > 0 ? ln.Label : ln.Key, Detail = ln.Pct.ToString("0.##", CultureInfo.InvariantCulture) + "%", Amount = ln.Amount });
            row(s.Deductions, "hr_f_advance", "", l.Advance, false);
            row(s.Deductions, "hr_f_loan", "", l.Loan, false);
            foreach (var a in l.Items) if (!a.IsAddition) s.Deductions.Add(new PayslipRow { Label = a.Label, Amount = a.Amount });
            // A negative retro amount is shown as a positive deduction, so every amount on the
            // slip reads as a magnitude.
            foreach (var rt in l.Retros) if (rt.Amount < 0) s.Deductions.Add(new PayslipRow
                { Label = t("hr_f_retro"), Detail = rt.Reason, Amount = -rt.Amount });
            foreach (var a in l.Adjusts) if (!a.IsAddition) s.Deductions.Add(new PayslipRow { Label = a.Label, Amount = a.Amount });

            // The totals are copied from the line, not summed from the rows, so rows hidden at
            // zero or added here cannot change gross, deductions or net.
            s.Gross = l.Gross;
            s.DeductionTotal = l.Deductions;
            s.Net = l.Net;
            // Any method other than cash or mixed is printed as a bank payment; the IBAN wins over
            // the account number when both exist.
            s.Paid = l.PayMethod == "cash" ? t("hr_pay_cash")
                   : l.PayMethod == "mixed" ? T(locale, "hr_ps_paid_mixed", Masked(l.Iban.Length > 0 ? l.Iban : l.Account))
                   : T(locale, "hr_ps_paid_bank", Masked(l.Iban.Length > 0 ? l.Iban : l.Account));
            // A settlement line replaces the title, after the other fields are set.
            if (l.Settlement) s.Title = t("hr_settlement");

            if (run.Corrected) s.Notes.Add(t("hr_ps_corrected"));
            if (l.Stat != null && (l.SiEmp > 0 || l.Tax > 0)) s.Notes.Add(t("hr_ps_stat_note"));
            // An unlocked run is always marked draft, so a slip printed before locking cannot pass
            // for final.
            if (!run.Locked) s.Notes.Add(t("hr_ps_draft"));
            return s;
        }

        /// <summary>The payslip as plain text the way it prints — one
        /// column, each amount after its label. `money` formats one
        /// amount (the currency's own rule).</summary>
        public static string PayslipText(Payslip p, Func<long, string> money)
        {
            var b = new StringBuilder();
            b.Append(p.Shop).Append("\n").Append(p.Title).Append(" — ").Append(p.Period);
            b.Append("\n").Append(p.Name);
            if (p.JobTitle.Length > 0) b.Append(" · ").Append(p.JobTitle);
            b.Append("\n\n").Append(T(p.Locale, "hr_ps_earnings")).Append("\n");
            foreach (var r in p.Earnings) b.Append("  ").Append(r.Label).Append(r.Detail.Length > 0 ? " (" + r.Detail + ")" : "").Append(": ").Append(money(r.Amount)).Append("\n");
            b.Append(T(p.Locale, "hr_f_gross")).Append(": ").Append(money(p.Gross)).Append("\n\n");
            // The deductions block and its total are left out entirely when nothing comes off.
            if (p.Deductions.Count > 0)
            {
                b.Append(T(p.Locale, "hr_ps_deductions")).Append("\n");
                foreach (var r in p.Deductions) b.Append("  ").Append(r.Label).Append(r.Detail.Length > 0 ? " (" + r.Detail + ")" : "").Append(": ").Append(money(r.Amount)).Append("\n");
                b.Append(T(p.Locale, "hr_f_deductions")).Append(": ").Append(money(p.DeductionTotal)).Append("\n\n");
            }
            b.Append(T(p.Locale, "hr_f_net")).Append(": ").Append(money(p.Net)).Append("\n").Append(p.Paid);
            foreach (var n in p.Notes) b.Append("\n").Append(n);
            return b.ToString();
        }

        /// <summary>The payroll report as POS's own sectioned report: one
        /// column per element, one row per staff member, and a total row.</summary>
        public static TaxSection Summary(HrRun run, string locale, Func<long, decimal> money)
        {
            Func<string, string> t = k => T(locale, k);
            var s = new TaxSection
            {
                Key = "payroll",
                Title = t("hr_payroll") + " " + run.From + " → " + run.To + (run.Locked ? "" : " (" + t("hr_run_draft") + ")"),
                Columns = new[] { t("hr_col_name"), t("hr_col_title"), t("hr_f_basic"), t("hr_f_allowances"),
                    t("hr_f_hours_pay"), t("hr_f_overtime"), t("hr_f_commission"), t("hr_f_tips"), t("hr_f_additions"),
                    t("hr_f_gross"), t("hr_f_leave_abs"), t("hr_f_advance"), t("hr_f_loan"), t("hr_f_statutory"),
                    t("hr_f_other_ded"), t("hr_f_net"), t("hr_f_employer_cost"), t("hr_col_method") }
            };
            // Fifteen totals match the fifteen money values per row; name, title and method take
            // no total.
            var tot = new long[15];
            foreach (var l in run.Lines)
            {
                // Adding or removing a value here shifts every column after it, so the array must
                // stay in step with Columns (minus name, title and method).
                var v = new[] { l.Basic, l.Housing + l.Transport + l.Other + l.ItemAllowances, l.HoursPay + l.DaysPay + l.PiecePay,
                    l.Overtime, l.Commission, l.Tips, l.Additions + l.RetroPlus, l.Gross, l.Unpaid + l.Absent + l.Late,
                    l.Advance, l.Loan, l.StatutoryEmp, l.OtherDeductions + l.ItemDeductions + l.RetroMinus, l.Net, l.EmployerCost };
                for (int i = 0; i < v.Length; i++) tot[i] += v[i];
                var row = new List<object> { l.Name, l.Title };
                foreach (var x in v) row.Add(money(x));
                row.Add(t(l.PayMethod == "cash" ? "hr_pay_cash" : l.PayMethod == "mixed" ? "hr_pay_mixed" : "hr_pay_bank"));
                s.Rows.Add(row.ToArray());
            }
            var total = new List<object> { t("hr_total"), "" };
            foreach (var x in tot) total.Add(money(x));
            // The blank entry fills the method column in the total row.
            total.Add("");
            s.TotalRow = total.ToArray();
            return s;
        }

        /// <summary>The org chart as a report, one row per person.</summary>
        public static TaxSection OrgList(IEnumerable<StaffMember> people, Func<string, HrEmployee> file, string locale, Func<string, string> branchName)
        {
            Func<string, string> t = k => T(locale, k);
            var s = new TaxSection { Key = "org", Title = t("hr_org_list"),
                Columns = new[] { t("hr_col_name"), t("hr_col_title"), t("hr_f_dept"), t("hr_f_branch"), t("hr_f_type"), t("hr_f_joined"), t("hr_f_status") } };
            foreach (var m in people)
            {
                // A person with no employee file still gets a row, built from an empty file with
                // only the staff id.
                var f = file(m.Id) ?? new HrEmployee { StaffId = m.Id };
                s.Rows.Add(new object[] { m.Name, f.JobTitle.Length > 0 ? f.JobTitle : m.Role, f.Department, f.Branch.Length > 0 ? branchName(f.Branch) : "",
                    t("hr_type_" + f.EmpType), HrKeys.Day(f.JoinedDay(m)), t(m.Active || f.Status != "active" ? "hr_status_" + f.Status : "hr_status_inactive") });
            }
            return s;
        }

        /// <summary>One line of the cost report: per month per branch.</summary>
        public sealed class CostRow
        {
            public string Month = "", Branch = "";
            public int People;
            public long Gross, Net, Overtime, Commission;
        }

        /// <summary>The cost of the people, by month and branch, from the locked runs.</summary>
        public static List<CostRow> Cost(IEnumerable<HrRun> runs)
        {
            var agg = new Dictionary<string, CostRow>(StringComparer.Ordinal);
            foreach (var r in runs)
            {
                // Draft runs are skipped, so the cost report only counts pay that is final.
                if (!r.Locked) continue;
                string month = r.FromDay.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                // Month comes from the run's first day, so a run crossing a month boundary counts
                // wholly in its starting month.
                string key = month + "|" + r.Branch;
                if (!agg.TryGetValue(key, out var c)) agg[key] = c = new CostRow { Month = month, Branch = r.Branch };
                // People counts lines, so one person in two runs of a month and branch is counted
                // twice.
                c.People += r.Lines.Count;
                c.Gross += r.Gross;
                c.Net += r.Net;
                foreach (var l in r.Lines) { c.Overtime += l.Overtime; c.Commission += l.Commission; }
            }
            var rows = new List<CostRow>(agg.Values);
            // Newest month first, then branches in ordinal order within a month.
            rows.Sort((a, b) => { int d = string.CompareOrdinal(b.Month, a.Month); return d != 0 ? d : string.CompareOrdinal(a.Branch, b.Branch); });
            return rows;
        }

        /// <summary>The cost report as POS's own sectioned report.</summary>
        public static TaxSection CostSection(List<CostRow> rows, string locale, Func<string, string> branchName, Func<long, decimal> money)
        {
            Func<string, string> t = k => T(locale, k);
            var s = new TaxSection { Key = "cost", Title = t("hr_cost_report"),
                Columns = new[] { t("hr_col_month"), t("hr_f_branch"), t("hr_col_people"), t("hr_f_gross"), t("hr_f_overtime"), t("hr_f_commission"), t("hr_f_net") } };
            foreach (var r in rows) s.Rows.Add(new object[] { r.Month, branchName(r.Branch), (long)r.People,
                money(r.Gross), money(r.Overtime), money(r.Commission), money(r.Net) });
            return s;
        }

        /// <summary>A deadline the alert sentence names, in the shop's language.</summary>
        public static string Reminder(HrReminder r, string locale, Func<DateTime, string> day)
        {
            switch (r.Kind)
            {
                case "birthday":
                    return T(locale, "hr_rem_birthday", r.Who);
                case "anniversary":
                    return T(locale, "hr_rem_anniversary", r.Who, r.Years);
                case "probation":
                    return T(locale, "hr_rem_probation", r.Who, day(r.Date));
                case "leave":
                    return T(locale, "hr_rem_leave_waiting", r.Who, r.DaysLeft, day(r.Date));
                case "retention":
                    return T(locale, "hr_rem_retention", r.Who, day(r.Date));
            }
            // Anything not matched above is a document expiry; a known type prints its translated
            // name, else the raw text.
            string what = HrDocTypes.Known(r.What) ? T(locale, HrDocTypes.NameKey(r.What)) : r.What;
            string who = r.Shop ? T(locale, "hr_the_shop") : r.Who;
            // Days left of zero still reads as expiring; below zero the overdue days are printed
            // as a positive number, e.g. -3 prints 3.
            return r.DaysLeft >= 0 ? T(locale, "hr_rem_expires", what, who, r.DaysLeft, day(r.Date))
                                   : T(locale, "hr_rem_expired", what, who, day(r.Date), -r.DaysLeft);
        }

        /// <summary>The same reminder but turned back from an event row:
        /// the kind in Note, the person in Customer, the document in Product,
        /// the date in Number, the days left in Count, the notice window in
        /// Pct and the years in Minutes.</summary>
        public static string Reminder(OwnEvent e, string locale)
        {
            var r = new HrReminder
            {
                Kind = e.Note, Who = e.Customer, What = e.Product,
                Date = HrKeys.ParseDay(e.Number), DaysLeft = e.Count, Window = e.Pct,
                Years = e.Minutes, Shop = e.Note == "doc" && e.Customer.Length == 0
            };
            // Rows written without a kind are read as document reminders.
            if (r.Kind.Length == 0) r.Kind = "doc";
            // When the stored date cannot be parsed, the raw text is printed instead of a minimum
            // date.
            return Reminder(r, locale, d => d == DateTime.MinValue ? e.Number : HrKeys.Day(d));
        }

        /// <summary>
        /// Everything held about one person in a single JSON object; sections always exist, and are
        /// empty when the member is null or a source is null.
        /// </summary>
        public static JsonObj ExportPerson(StaffMember m, HrEmployee f, IEnumerable<HrDocument> docs,
                                           IEnumerable<LeaveRequest> leave, IEnumerable<HrRun> runs,
                                           IEnumerable<StaffEntry> ledger, IEnumerable<Punch> punches, string exportedAt)
        {
            var o = JsonText.Obj().Set("exported_at", exportedAt)
                                 .Set("profile", m == null ? null : m.ToPublicJson(false))
                                 .Set("employee_file", f == null ? null : f.ToJson(true));
            var d = new List<object>();
            if (docs != null) foreach (var x in docs) if (m != null && x.Owner == m.Id) d.Add(x.ToJson());
            o.Set("documents", d);
            var lv = new List<object>();
            if (leave != null) foreach (var x in leave) if (m != null && x.Staff == m.Id) lv.Add(x.ToJson());
            o.Set("leave", lv);
            var pr = new List<object>();
            if (runs != null) foreach (var r in runs)
                {
                    // Only runs that hold a line for this person are exported, each with its run
                    // id, span and status.
                    var l = m == null ? null : r.Line(m.Id);
                    if (l != null) pr.Add(JsonText.Obj().Set("run", r.Id).Set("from", r.From).Set("to", r.To).Set("status", r.Status).Set("line", l.ToJson()));
                }
            o.Set("payroll", pr);
            var le = new List<object>();
            if (ledger != null) foreach (var x in ledger) if (m != null && x.Staff == m.Id) le.Add(x.ToJson());
            o.Set("ledger", le);
            var pu = new List<object>();
            if (punches != null) foreach (var p in punches) if (m != null && p.Staff == m.Id) pu.Add(p.ToJson());
            o.Set("punches", pu);
            return o;
        }
    }
}
