/*
 * Works out a leaving person's final settlement as a list of labelled lines and then turns the
 * approved list into a payroll line. Compute reads the staff member, the HR file, the settings and
 * the end-of-service table. It emits salary, encashment, loans and optional notice, compensation,
 * gratuity and assets lines, each with Amount equal to Computed, plus assumption keys. Edit lets
 * the owner override one line's Amount with a reason, while Computed keeps the original figure.
 * ToLine runs last and maps each nonzero line onto a PayLine as basic pay, advance repayments, or
 * add and deduct adjustments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Final settlement for a person leaving: the last salary, leave
    /// encashment, notice, compensation, gratuity, open loans and assets
    /// not returned. Every line is computed first and can then be changed
    /// by the owner, with a reason.
    /// </summary>
    public static class Settlement
    {
        /// <summary>One day's figures worked out, not yet approved.</summary>
        public static SettleResult Compute(SettleInput i, string locale)
        {
            // Looks up each label key through HrText for the given locale.
            Func<string, string> T = delegate (string k) { return HrText.T(locale, k); };
            StaffMember m = i.Staff;
            // Without an HR file, a minimal one is built from the staff record, with its Basic
            // taken from the staff salary.
            HrEmployee f = i.File ?? new HrEmployee { StaffId = m.Id, Basic = m.Salary };
            HrSettings s = i.Settings;
            SettleResult r = new SettleResult { Staff = m.Id, Name = m.Name, LastDay = HrKeys.Day(i.LastDay) };
            DateTime joined = f.JoinedDay(m);
            // The table in force on the last day; it may be null, and the divisor and gratuity
            // checks below allow for that.
            EosTable p = s.EosOn(i.LastDay);
            r.Eos = p;
            r.Reason = EosCalc.CleanReason(i.Reason);
            // A contract type given on the input wins; otherwise the file's contract type is used.
            r.Contract = EosCalc.CleanContract(i.Contract).Length > 0
                ? EosCalc.CleanContract(i.Contract) : f.Contract;
            // Day rate divisor for encashment and notice: the table's wage divisor, or 30 when
            // there is no table or it is not positive. With 30 and a basic of 9000, one day is
            // worth 300. A weekly basic is a week's pay, as the pay run reads it: a day is a
            // seventh, and a month for compensation and gratuity is div such days.
            int div = p != null && p.WageDivisor > 0 ? p.WageDivisor : 30;
            int days = f.PayBasis == "weekly" ? 7 : div;
            // Converts an amount on the file's pay basis to a month. A weekly 700 with div 30
            // gives 700 × 30 / 7 = 3000; on other bases days equals div, so the amount passes
            // through unchanged.
            Func<long, long> month = w => HrPayroll.Round((decimal)w * div / days);
            // Without a paid-to date, the last salary runs from the first of the leaving month.
            DateTime paid = i.PaidTo != DateTime.MinValue
                ? i.PaidTo : new DateTime(i.LastDay.Year, i.LastDay.Month, 1);
            long pay = 0;
            // When pay already reaches past the last day, the salary stays 0.
            if (i.LastDay >= paid)
            {
                // Each basis has its own rule; any basis other than these three leaves pay at 0.
                if (f.PayBasis == "monthly")
                    pay = HrPayroll.Round(HrPayroll.Prorate(f.Fixed, paid, i.LastDay, joined, DateTime.MinValue));
                else if (f.PayBasis == "weekly")
                    pay = HrPayroll.Round(f.Fixed / 7m
                        * HrPayroll.EmployedDays(paid, i.LastDay, joined, DateTime.MinValue));
                else if (f.PayBasis == "daily")
                {
                    int worked = 0;
                    // Counts working days from paid to the last day with both ends included: a
                    // daily rate of 200 over 5 working days gives 1000.
                    for (DateTime d = paid; d <= i.LastDay; d = d.AddDays(1))
                        if (HrLeave.Working(d, m, s)) worked++;
                    pay = f.DailyRate * worked;
                }
            }
            r.Lines.Add(new SettleLine { Key = "salary", Label = T("hr_se_salary"),
                Detail = HrKeys.Day(paid) + " → " + HrKeys.Day(i.LastDay), Amount = pay, Computed = pay });
            // Hourly and piece pay is not computed here, so the salary line stays 0 and this
            // assumption tells the screen to enter it.
            if (f.PayBasis == "hourly" || f.PayBasis == "piece") r.Assumptions.Add("hr_se_a_hours");

            LeaveType annual = s.Type("annual");
            // Remaining annual leave in the leaving year as of the last day, floored at 0; with no
            // annual leave type nothing is encashed.
            decimal left = annual == null ? 0m
                : Math.Max(0m, HrLeave.Balance(annual, m, f, i.Leave, i.LastDay.Year, i.LastDay, s).Left);
            // Uses Basic, not Fixed: 4.5 days on a basic of 9000 with 30 days gives 1350.
            long enc = left > 0m && f.Basic > 0 ? HrPayroll.Round(left * f.Basic / days) : 0;
            r.Lines.Add(new SettleLine { Key = "encash", Label = T("hr_se_encash"),
                Detail = HrText.T(locale, "hr_ps_days_n", left.ToString("0.#", CultureInfo.InvariantCulture)),
                Amount = enc, Computed = enc });
            // Added even when nothing is encashed.
            r.Assumptions.Add("hr_se_a_encash");

            if (i.NoticeDays > 0)
            {
                // Notice is valued at Fixed per day; deducted notice turns negative so that it
                // lowers the total.
                long nb = HrPayroll.Round((decimal)i.NoticeDays * f.Fixed / days);
                if (i.NoticeDeducted) nb = -nb;
                r.Lines.Add(new SettleLine { Key = "notice", Label = T(i.NoticeDeducted ? "hr_se_notice_ded" : "hr_se_notice"),
                    Detail = HrText.T(locale, "hr_ps_days_n", i.NoticeDays.ToString(CultureInfo.InvariantCulture)),
                    Amount = nb, Computed = nb });
                r.Assumptions.Add("hr_se_a_notice");
            }

            // The monthly wage comes from month(Fixed) and the years of service from
            // EosCalc.Years, which is given the unpaid days.
            long comp = EosCalc.Compensation(p, r.Reason, r.Contract, month(f.Fixed),
                EosCalc.Years(joined, i.LastDay, i.UnpaidDays));
            // A compensation of 0 adds no line.
            if (comp > 0)
            {
                decimal months = r.Contract == "fixed" ? p.CompFixedMonths : p.CompOpenMonths;
                r.Lines.Add(new SettleLine { Key = "comp", Label = T("hr_se_comp"),
                    Detail = HrText.T(locale, "hr_se_comp_detail", months.ToString("0.##", CultureInfo.InvariantCulture),
                        EosCalc.Years(joined, i.LastDay, i.UnpaidDays).ToString("0.##", CultureInfo.InvariantCulture)),
                    Amount = comp, Computed = comp });
                r.Assumptions.Add("hr_se_a_comp");
            }

            // Gratuity needs the settings' pack to enable it and, when a table exists, the table
            // to allow it as well.
            if (s.Pack.Gratuity && (p == null || p.Gratuity))
            {
                // The basic is converted to a month with the same month function, and PartPct is
                // passed only for staff who are not full-time.
                GratuityResult g = Gratuity.Compute(new GratuityInput
                {
                    BasicMonthly = month(f.Basic), Joined = joined, LastDay = i.LastDay,
                    UnpaidDays = i.UnpaidDays,
                    PartPct = f.EmpType == "full" ? 0 : f.PartPct,
                    Resigned = r.Reason == "resign",
                    Unlimited = r.Contract == "open", Rules = p
                });
                r.GratuityDetail = g;
                r.Lines.Add(new SettleLine { Key = "gratuity", Label = T("hr_se_gratuity"),
                    Detail = HrText.T(locale, "hr_gr_years", g.Years.ToString("0.##", CultureInfo.InvariantCulture)),
                    Amount = g.Amount, Computed = g.Amount });
                r.Assumptions.Add("hr_se_a_gratuity");
            }

            long owed = 0;
            if (i.Ledger != null)
            {
                StaffBalance b = StaffLedger.Of(m.Id, m.Name, i.Ledger);
                // Only a negative ledger balance counts as owed; a balance in the person's favour
                // is not paid out here.
                owed = Math.Max(0, -b.Balance);
            }
            // The loans line is always added, and it is 0 when nothing is owed or no ledger was
            // given; ToLine skips zero lines.
            r.Lines.Add(new SettleLine { Key = "loans", Label = T("hr_se_loans"),
                Amount = -owed, Computed = -owed });
            // Unreturned assets appear only with a positive value, and always as a deduction.
            if (i.AssetsValue > 0)
                r.Lines.Add(new SettleLine { Key = "assets", Label = T("hr_se_assets"),
                    Detail = i.AssetsNote ?? "", Amount = -i.AssetsValue, Computed = -i.AssetsValue });

            r.Assumptions.Add("hr_se_a_confirm");
            return r;
        }

        /// <summary>Owner changes one line. Reason is required — this is money.</summary>
        public static string Edit(SettleResult r, string key, long amount, string reason, string by)
        {
            SettleLine l = r.Line(key);
            if (l == null)
            {
                // Only the "other" key may create a new line; any other unknown key is refused.
                if (key != "other") return "hr_err_field";
                l = new SettleLine { Key = "other", Label = "" };
                r.Lines.Add(l);
            }
            if (string.IsNullOrWhiteSpace(reason)) return "hr_err_reason";
            // Only Amount changes; Computed keeps the figure that Compute produced.
            l.Amount = amount;
            // The reason is stored cut to 200 characters, and a null editor is stored as empty.
            l.Reason = HrKeys.Cut(reason, 200);
            l.By = by ?? "";
            return "";
        }

        /// <summary>
        /// Turns approved figures into a pay line — the same shape a normal
        /// month produces, so it lands on the payslip unchanged.
        /// 'loans' becomes a repay against the oldest open advance first;
        /// any remainder stays as a deduction.
        /// </summary>
        public static PayLine ToLine(SettleResult r, StaffMember m, HrEmployee f,
            IList<StaffEntry> ledger, string by, string at)
        {
            // Identity and bank fields come from the staff record and the HR file; the title falls
            // back to the role when the file has none.
            PayLine l = new PayLine
            {
                Staff = m.Id, Name = m.Name, Title = f.JobTitle.Length > 0 ? f.JobTitle : m.Role,
                EmpType = f.EmpType, PayMethod = f.PayMethod, Iban = f.Iban,
                Account = f.AccountNo, Bank = f.BankName, WpsId = f.WpsPersonId,
                WpsRouting = f.WpsRouting, Settlement = true
            };
            foreach (SettleLine c in r.Lines)
            {
                // Zero lines, including an untouched loans line, leave no trace on the pay line.
                if (c.Amount == 0) continue;
                // Salary becomes Basic, and a negative edit is floored at 0.
                if (c.Key == "salary") { l.Basic = Math.Max(0, c.Amount); continue; }
                if (c.Key == "loans")
                {
                    // The loans line is negative, so its negation is the amount to recover.
                    long owed = Math.Max(0, -c.Amount);
                    if (ledger != null)
                    {
                        // what each advance still owes, oldest first
                        List<StaffEntry> opens = new List<StaffEntry>();
                        Dictionary<string, long> repaid = new Dictionary<string, long>(StringComparer.Ordinal);
                        foreach (StaffEntry x in ledger)
                        {
                            if (x.Staff != m.Id) continue;
                            if (x.Kind == "advance") opens.Add(x);
                            // Repayments are adjustment entries whose Period is "hrrepay:"
                            // followed by the advance id; their amounts are summed for each
                            // advance.
                            if (x.Kind == "adjustment" && x.Period.StartsWith("hrrepay:", StringComparison.Ordinal))
                            {
                                string id = x.Period.Substring("hrrepay:".Length);
                                long prior; repaid.TryGetValue(id, out prior);
                                repaid[id] = prior + x.Amount;
                            }
                        }
                        // Orders the advances by Moment so the oldest is repaid first.
                        opens.Sort(delegate (StaffEntry a, StaffEntry b) { return a.Moment.CompareTo(b.Moment); });
                        foreach (StaffEntry a in opens)
                        {
                            long prior; repaid.TryGetValue(a.Id, out prior);
                            long left = Math.Max(0, a.Amount - prior);
                            // Example: owed is 500, advance A of 300 has 100 repaid and so 200
                            // left, and advance B of 400 is unpaid. A takes 200, B takes 300, and
                            // nothing remains.
                            long take = Math.Min(left, owed);
                            if (take <= 0) continue;
                            l.Repays.Add(new RepayPart { Advance = a.Id, Amount = take, Outstanding = left });
                            owed -= take;
                        }
                    }
                    long applied = 0; foreach (RepayPart p in l.Repays) applied += p.Amount;
                    // Advance holds the total placed against advances.
                    l.Advance = applied;
                    // Whatever no advance absorbs becomes a deduction, and that is the whole
                    // amount when no ledger was given.
                    if (owed > 0)
                        l.Adjusts.Add(new PayAdjust { Id = "st-" + c.Key, Kind = "deduct", Label = c.Label,
                            Amount = owed, Reason = c.Reason.Length > 0 ? c.Reason : c.Detail,
                            By = by, At = at });
                    continue;
                }
                // A positive encash line keeps its own kind, other positive lines are additions
                // and negative ones deductions. Each is stored as an absolute amount, with the
                // detail standing in for a missing reason.
                l.Adjusts.Add(new PayAdjust {
                    Id = "st-" + c.Key, Kind = c.Amount > 0 ? (c.Key == "encash" ? "encash" : "add") : "deduct",
                    Label = c.Label.Length > 0 ? c.Label : c.Key, Amount = Math.Abs(c.Amount),
                    Reason = c.Reason.Length > 0 ? c.Reason : c.Detail, By = by, At = at });
            }
            // A negative net does not stop the line; it only adds a warning.
            if (l.Net < 0) l.Warnings.Add("hr_warn_negative");
            return l;
        }
    }
}
