using System;
using System.Collections.Generic;

namespace ZalteRio {
    // Computes a pay run: one pure function per staff per period; every
    // line carries the inputs that produced it. Edits, the run's state machine, variance and the
    // ledger postings of a finalised run live here too.
    public static class HrPayroll {
        // CONVENTION: these two prefixes and their `+ Id` suffix are frozen; changing either one
        // orphans every settled run and every posted repayment in the field.
        public const string RepayPeriod = "hrrepay:";
        /// <summary>
        /// Both keys are built as prefix plus an id; Repayments reads back only ledger entries
        /// whose period starts with RepayPeriod, so a renamed prefix makes past repayments
        /// invisible and re-collects them.
        /// </summary>
        public const string PayPeriod = "hrpay:";

        // Money is integer minor units in storage; a salary is whole; Round is the one place a
        // fraction is decided. Prorate before round, so the days sum to a month.
        public static long Round(decimal v) { return (long)Math.Round(v, 0, MidpointRounding.AwayFromZero); }

        // Calendar-day prorate across a period, month by month, within the days the employee is on
        // the books.
        public static decimal Prorate(long monthly, DateTime from, DateTime to, DateTime joined, DateTime left) {
            // A non-positive monthly amount or a reversed span yields zero rather than a negative
            // or an exception.
            if (monthly <= 0 || to < from) return 0;
            decimal sum = 0;
            // Walks month by month from the first of the start month; each month divides by its
            // own length, so a span crossing February and March prorates each part on its own
            // days.
            for (DateTime cur = new DateTime(from.Year, from.Month, 1); cur <= to; cur = cur.AddMonths(1)) {
                int daysInMonth = DateTime.DaysInMonth(cur.Year, cur.Month);
                DateTime mFrom = cur < from ? from : cur;
                DateTime mTo = cur.AddDays(daysInMonth - 1) > to ? to : cur.AddDays(daysInMonth - 1);
                // MinValue means no join or leave date is known, so the bound is left at the month
                // edge.
                if (joined != DateTime.MinValue && joined > mFrom) mFrom = joined;
                if (left != DateTime.MinValue && left < mTo) mTo = left;
                if (mTo < mFrom) continue;
                // Days are counted inclusively. Example: 3000 over 1 to 15 of a 30-day month is
                // 3000 * 15 / 30 = 1500, kept unrounded so the caller rounds once.
                sum += monthly * (decimal)((int)(mTo - mFrom).TotalDays + 1) / daysInMonth;
            }
            return sum;
        }

        /// <summary>
        /// Inclusive count of days inside both the period and the employment span; zero when they
        /// do not overlap.
        /// </summary>
        public static int EmployedDays(DateTime from, DateTime to, DateTime joined, DateTime left) {
            DateTime a = joined != DateTime.MinValue && joined > from ? joined : from;
            DateTime b = left != DateTime.MinValue && left < to ? left : to;
            return b < a ? 0 : (int)(b - a).TotalDays + 1;
        }

        // A rest day for a monthly worker is a day they do not work.
        public static bool RestDay(DateTime d, StaffMember m, HrSettings s) { return !HrLeave.Working(d, m, s); }

        // Prorate a monthly amount by the DAYS THE PLACE OPERATES in the span, not by
        // calendar days, month by month.
        public static decimal ProrateWorking(long monthly, DateTime from, DateTime to, DateTime joined, DateTime left, System.Func<DateTime, bool> working) {
            // Same guards as Prorate: nothing for a non-positive amount or a reversed span.
            if (monthly <= 0 || to < from) return 0;
            decimal sum = 0;
            for (DateTime cur = new DateTime(from.Year, from.Month, 1); cur <= to; cur = cur.AddMonths(1)) {
                int daysInMonth = DateTime.DaysInMonth(cur.Year, cur.Month);
                int inMonth = 0;
                // The divisor is the operating days of the WHOLE month, not of the span, so a full
                // month always yields exactly the monthly amount.
                for (int d = 0; d < daysInMonth; d++) if (working(cur.AddDays(d))) inMonth++;
                DateTime mFrom = cur < from ? from : cur;
                DateTime mTo = cur.AddDays(daysInMonth - 1) > to ? to : cur.AddDays(daysInMonth - 1);
                if (joined != DateTime.MinValue && joined > mFrom) mFrom = joined;
                if (left != DateTime.MinValue && left < mTo) mTo = left;
                // A month with no operating day at all is skipped to avoid dividing by zero.
                if (mTo < mFrom || inMonth == 0) continue;
                int working2 = 0;
                for (DateTime d = mFrom; d <= mTo; d = d.AddDays(1)) if (working(d)) working2++;
                // Example: 2600 with 26 operating days in the month and 13 of them in the span
                // gives 2600 * 13 / 26 = 1300.
                sum += monthly * (decimal)working2 / inMonth;
            }
            return sum;
        }

        // Due now from the outstanding balance and the advance's own schedule. Advances are taken
        // oldest first; each repayment is bounded by what the advance still owes and by the room the
        // staff balance leaves. An advance with a loan record follows the loan's schedule, else the
        // employee's per-advance amount, else the settings' default rule.
        public static List<RepayPart> Repayments(PayInput i, HrSettings s, DateTime from, DateTime to, List<RepayPart> loans) {
            var parts = new List<RepayPart>();
            // Without a ledger or a staff member there is nothing to repay against, so the list is
            // empty.
            if (i.Ledger == null || i.Staff == null) return parts;

            // Already-repaid per advance, so a re-run and a second open window do not double-count. A period is per advance.
            var repaid = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (StaffEntry e in i.Ledger) {
                if (e.Staff != i.Staff.Id || e.Kind != "adjustment") continue;
                // Only adjustments carrying the repayment prefix count as repaid; the remainder of
                // the period names the advance.
                if (!e.Period.StartsWith(RepayPeriod, StringComparison.Ordinal)) continue;
                string adv = e.Period.Substring(RepayPeriod.Length);
                long so; repaid.TryGetValue(adv, out so);
                repaid[adv] = so + e.Amount;
            }

            StaffBalance bal = StaffLedger.Of(i.Staff.Id, i.Staff.Name, i.Ledger);
            // Room is what the staff ledger owes the employee plus commission posted this run; it
            // is never negative, so a debit balance permits no repayment.
            long room = Math.Max(0, -bal.Balance + i.CommissionPosted);

            var ordered = new List<StaffEntry>();
            foreach (StaffEntry e in i.Ledger) if (e.Staff == i.Staff.Id && e.Kind == "advance") ordered.Add(e);
            // Oldest advance first; equal moments fall back to the id so the order, and so which
            // advance gets cut, is the same every run.
            ordered.Sort((a, b) => { int c = a.Moment.CompareTo(b.Moment); return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id); });
            foreach (StaffEntry adv in ordered) {
                long done; repaid.TryGetValue(adv.Id, out done);
                long outstanding = Math.Max(0, adv.Amount - done);
                // A settled advance or exhausted room skips further work but keeps the loop going.
                if (outstanding <= 0 || room <= 0) continue;

                HrLoan loan = HrLoan.OfAdvance(i.Loans, adv.Id);
                long due;
                // A loan decides its own due amount for the window, given what is still
                // outstanding.
                if (loan != null) due = loan.Due(from, to, outstanding);
                else {
                    // No loan record: the employee's amount for this advance, else the default rule.
                    long want;
                    // The per-advance amount is capped at what the advance still owes.
                    if (i.File != null && i.File.Repay.TryGetValue(adv.Id, out want)) due = Math.Min(want, outstanding);
                    else due = s.AdvDefault == "full" ? outstanding : 0;
                }
                // Each advance takes from the shared room, so later advances only get what earlier
                // ones leave.
                due = Math.Min(due, room);
                if (due > 0) {
                    room -= due;
                    var part = new RepayPart { Advance = adv.Id, Amount = due, Outstanding = outstanding };
                    // A modelled loan settles through its schedule; it goes to `loans`.
                    if (loan != null && loans != null) loans.Add(part);
                    else parts.Add(part);
                }
            }
            return parts;
        }
        /// <summary>
        /// Whole-time window with no loan list: loan-backed parts then land in the returned list
        /// too.
        /// </summary>
        public static List<RepayPart> Repayments(PayInput i, HrSettings s) { return Repayments(i, s, DateTime.MinValue, DateTime.MaxValue, null); }

        public static PayLine Compute(PayInput i, HrSettings s, DateTime from, DateTime to,
                                      IList<PayAdjust> adjusts, IList<PayEdit> edits) {
            StaffMember m = i.Staff;
            // Without an employee file a bare one is made from the staff record, so only the basic
            // salary is known.
            HrEmployee f = i.File ?? new HrEmployee { StaffId = m.Id, Basic = m.Salary };
            var l = new PayLine {
                Staff = m.Id, Name = m.Name,
                Title = f.JobTitle.Length > 0 ? f.JobTitle : m.Role, EmpType = f.EmpType,
                PayMethod = f.PayMethod, Basis = f.PayBasis,
                CashPart = f.PayMethod == "mixed" ? f.CashPart : 0, // the cash does not also go bank
                Iban = f.Iban, Account = f.AccountNo, Bank = f.BankName,
                WpsId = f.WpsPersonId, WpsRouting = f.WpsRouting,
                PeriodDays = (int)(to - from).TotalDays + 1,
            };
            DateTime joined = f.JoinedDay(m), left = f.LeftDay;
            l.EmployedDays = EmployedDays(from, to, joined, left);

            // What the place OPERATES. With the toggle on this is the working days in the span;
            // off, it is every calendar day the employee is on the books.
            var working = (System.Func<DateTime, bool>)(d => HrLeave.Working(d, m, s));
            // Chooses operating-day or calendar-day prorating once, so all four monthly columns
            // use the same rule.
            System.Func<long, decimal> prorated = monthly =>
                s.ProrataWorking ? ProrateWorking(monthly, from, to, joined, left, working)
                                 : Prorate(monthly, from, to, joined, left);
            // A daily and a piece worker have no monthly salary to prorate; their
            // amount comes from the days they worked below.
            if (l.Basis == "monthly") { l.Basic = Round(prorated(f.Basic)); l.Housing = Round(prorated(f.Housing)); l.Transport = Round(prorated(f.Transport)); l.Other = Round(prorated(f.Other)); }
            else if (l.Basis == "weekly") { System.Func<long, long> byWeek = w => Round((decimal)w / 7 * l.EmployedDays); l.Basic = byWeek(f.Basic); l.Housing = byWeek(f.Housing); l.Transport = byWeek(f.Transport); l.Other = byWeek(f.Other); }

            // Divide by the configured day basis, else by the calendar days of the period's first month.
            int div = s.DayBasis > 0 ? s.DayBasis : DateTime.DaysInMonth(from.Year, from.Month);
            // The deduction day rate is based on either the basic or the fixed salary as
            // configured; the hour rate always uses the basic.
            long dedOf = s.DedOn == "basic" ? f.Basic : f.Fixed;
            l.DayRate = l.Basis == "weekly" ? (decimal)dedOf / 7
                      : l.Basis == "daily"  ? f.DailyRate
                      : div > 0 ? (decimal)dedOf / div : 0;
            decimal monthlyDay = l.Basis == "weekly" ? (decimal)f.Basic / 7
                               : l.Basis == "daily"  ? f.DailyRate
                               : div > 0 ? (decimal)f.Basic / div : 0;
            // For non-hourly staff the hour rate is a day of basic split by the overtime day
            // hours, e.g. 3000 / 30 / 8 = 12.5.
            l.HourRate = l.Basis == "hourly" ? f.HourlyRate
                       : s.OtDayHours > 0 ? monthlyDay / s.OtDayHours : 0;

            // Leave marks decide, never guess (K6): an absence on a marked day or a holiday is not counted.
            Dictionary<DateTime, LeaveRequest> marks = HrLeave.Marks(i.Leave, m.Id, from, to);

            if (i.Sheet != null) {
                foreach (TimesheetDay day in i.Sheet.Days) {
                    if (day.Date < from || day.Date > to) continue;
                    l.WorkedMin += day.Worked;
                    if (day.Worked > 0) l.DaysWorked++;
                    // With holiday overtime on, all work on a rest day is paid at the rest rate
                    // and its overtime minutes are not counted again.
                    if (s.HolidayOt && RestDay(day.Date, m, s)) l.RestMin += day.Worked;
                    else l.OtMin += day.Overtime;
                    // An absence counts only when no leave mark covers the day and it is not a
                    // holiday.
                    if (day.Absent && !marks.ContainsKey(day.Date) && !s.IsHoliday(day.Date)) l.AbsentDays++;
                    if (day.Late) l.LateMin += day.LateBy;
                }
            }

            decimal hm = l.HourRate / 60;
            if (l.Basis == "hourly") {
                // Regular minutes exclude overtime and rest minutes so those are paid once, at
                // their own rate.
                int reg = Math.Max(0, l.WorkedMin - l.OtMin - l.RestMin);
                l.HoursPay = Round(reg * hm);
            } else if (l.Basis == "daily") {
                // Only when there is no sheet; with a sheet, the days worked counted above are
                // used.
                if (i.Sheet == null) {
                    // No sheet recorded: every employed working day counts.
                    for (DateTime d = from; d <= to; d = d.AddDays(1))
                        if (EmployedDays(d, d, joined, left) > 0 && working(d)) l.DaysWorked++;
                }
                l.DaysPay = f.DailyRate * l.DaysWorked;
            } else if (l.Basis == "piece") {
                l.Units = Math.Max(0, i.Units);
                l.PiecePay = Round(l.Units * f.PieceRate);
            }

            // Overtime and rest minutes each use their own multiplier on the minute rate.
            l.Overtime = Round(l.OtMin * hm * s.Ot1 + l.RestMin * hm * s.Ot2);

            if (l.Basis == "hourly" && f.HourlyRate <= 0 && l.WorkedMin > 0) l.Warnings.Add("hr_warn_no_rate");
            if (l.Basis == "daily" && f.DailyRate <= 0) l.Warnings.Add("hr_warn_no_rate");
            if (l.Basis == "piece" && f.PieceRate <= 0) l.Warnings.Add("hr_warn_no_rate");
            if ((l.Basis == "monthly" || l.Basis == "weekly") && f.Fixed <= 0) l.Warnings.Add("hr_warn_no_salary");

            // Commission only when the setting is on, and never negative.
            if (s.Commission) l.Commission = Math.Max(0, i.Commission);
            if (i.CommissionUnapproved) l.Warnings.Add("hr_warn_comm_unapproved");
            l.Tips = Math.Max(0, i.Tips);
            foreach (PayItem it in f.Items)
                if (it.Applies(from, to)) {
                    // An item's amount may depend on the prorated basic, not the contract basic.
                    long a = it.Of(l.Basic);
                    if (a > 0) l.Items.Add(new PayAdjust { Id = it.Id, Kind = it.IsAllowance ? "add" : "deduct", Label = it.Label, Amount = a, Reason = it.OneOff ? "one_off" : "recurring" });
                }
            // Unapplied retro items for this staff ride on the line.
            if (i.Retro != null) foreach (PayRetro p in i.Retro) if (!p.Applied && p.Staff == m.Id) l.Retros.Add(p);

            // Only an UNPAID leave deducts.
            l.UnpaidDays = HrLeave.UnpaidDays(i.Leave, m, s, from, to);
            // Unpaid leave and absence are deducted from a salaried worker only, each behind its switch.
            bool salaried = l.Basis == "monthly" || l.Basis == "weekly";
            // Unpaid days may be fractional when a leave type is paid by half.
            if (s.DedUnpaid && salaried) l.Unpaid = Round(l.UnpaidDays * l.DayRate);
            if (s.DedAbsent && salaried) l.Absent = Round(l.AbsentDays * l.DayRate);
            if (s.DedLate) l.Late = Round(l.LateMin * hm);

            // Manual additions ride on the line before the statutory basis is built, so they are taxed and insured.
            if (adjusts != null) l.Adjusts.AddRange(adjusts);
            // Income tax applies only when the country is EG, compared case-insensitively; an
            // empty country means no tax.
            bool tax = string.Equals((s.Country ?? "").ToUpperInvariant(), "EG", StringComparison.Ordinal);
            // The statutory basis is built from the parts of pay, not a rate applied to total pay.
            //   TAXABLE  (Gross)  the pay columns and the time, commission and tips earned, plus
            //                     taxable ADDITIONS.
            //   INSURABLE (Fixed) the monthly columns plus INSURABLE ADDITIONS.
            if (f.Scheme.Length > 0 || tax && !f.TaxOff) {
                long extraTax = 0;
                foreach (PayAdjust a in l.Items)
                    if (a.IsAddition) { PayItem it = Item(f, a.Id); if (it == null || it.Taxable) extraTax += a.Amount; }
                long extraSi = 0;
                foreach (PayAdjust a in l.Items)
                    if (a.IsAddition) { PayItem it = Item(f, a.Id); if (it == null || it.Insurable) extraSi += a.Amount; }
                long colPay = l.Basic + l.Housing + l.Transport + l.Other;
                long gross = colPay + l.HoursPay + l.DaysPay + l.PiecePay + l.Overtime + l.Commission + l.Tips + extraTax + l.Additions + l.RetroPlus;
                // A whole calendar month counts as one month; otherwise days over 30.
                decimal months = Months(from, to);
                var input = new StatInput { Scheme = f.Scheme, TaxOn = tax && !f.TaxOff, Disabled = f.TaxDisabled,
                    Basic = l.Basic, Fixed = colPay + extraSi, Gross = gross, Months = months, Method = s.TaxMethod,
                    YtdTaxable = i.YtdTaxable, YtdTax = i.YtdTax, YtdMonths = i.YtdMonths, PeriodEnd = to };
                l.Stat = StatCalc.Compute(input, s.Tables);
                l.SiEmp = l.Stat.SiEmp; l.Tax = l.Stat.Tax; l.StatOther = l.Stat.OtherEmp;
            }

            // Loan-backed repayments are collected into l.Loans by the call itself; the rest
            // return here as advance parts.
            foreach (RepayPart r in Repayments(i, s, from, to, l.Loans)) { l.Repays.Add(r); l.Advance += r.Amount; }
            foreach (RepayPart r in l.Loans) l.Loan += r.Amount;
            if (edits != null)
                foreach (PayEdit e in edits) {
                    l.Edits.Add(e);
                    // Stored edits are replayed after computing, so a recompute keeps the manual
                    // values.
                    l.Set(e.Field, e.To);
                }

            // Settle runs last so caps see the edited and repaid figures.
            Settle(l, s.Cap);
            if (f.PayMethod != "cash" && f.Iban.Length == 0 && f.AccountNo.Length == 0) l.Warnings.Add("hr_warn_no_account");
            return l;
        }

        private static PayItem Item(HrEmployee f, string id) {
            foreach (PayItem it in f.Items) if (it.Id == id) return it;
            return null;
        }

        // The months a period covers: a whole calendar month is one, otherwise its days over 30.
        public static decimal Months(DateTime from, DateTime to) {
            // Only the exact first-to-last day of one month counts as 1; e.g. 15 days otherwise
            // gives 0.5.
            if (from.Day == 1 && to == from.AddMonths(1).AddDays(-1)) return 1;
            // Floor of 0.01 keeps the month count above zero.
            return Math.Max(0.01m, (decimal)((int)(to - from).TotalDays + 1) / 30);
        }

        // --- The recompute: one place the invariants are enforced. ---
        public static void Settle(PayLine l) { Settle(l, null); }
        // The cap bounds loan repayment and total deductions against gross pay (not on a settlement
        // line); loan repayment is cut first, then advance. When the net is still negative, loan and
        // then advance repayment are reduced towards zero.
        public static void Settle(PayLine l, DeductionCap cap) {
            // Caps apply only with positive gross and never to a settlement line.
            if (cap != null && l.Gross > 0 && !l.Settlement) {
                // Example: gross 10000 with LoanPct 25 allows a loan repayment of at most 2500.
                long loanCap = Round(l.Gross * cap.LoanPct / 100);
                long dedCap = Round(l.Gross * cap.DedPct / 100);
                if (l.Loan > loanCap) {
                    l.Loan = loanCap;
                    Mark(l, "hr_warn_floor");
                }
                long deductions = l.Advance + l.Loan + l.ItemDeductions + l.OtherDeductions;
                if (deductions > dedCap) {
                    long over = deductions - dedCap;
                    // The excess over the deduction cap comes off the loan first, then the
                    // advance; other deductions are never reduced.
                    long fromLoan = Math.Min(over, l.Loan);
                    l.Loan -= fromLoan;
                    long fromAdvance = Math.Min(over - fromLoan, l.Advance);
                    l.Advance -= fromAdvance;
                    Mark(l, "hr_warn_floor");
                }
            }
            if (l.Net < 0 && l.Loan > 0) {
                // Adding a negative net shrinks the loan just enough to bring net to zero, but not
                // below zero.
                l.Loan = Math.Max(0, l.Loan + l.Net);
                Mark(l, "hr_warn_advance_cut");
            }
            if (l.Net < 0 && l.Advance > 0) {
                l.Advance = Math.Max(0, l.Advance + l.Net);
                Mark(l, "hr_warn_advance_cut");
            }
            // The per-advance and per-loan parts are re-split so their sums match the totals after
            // any cut.
            Resplit(l.Repays, l.Advance);
            Resplit(l.Loans, l.Loan);
            if (l.Net < 0) Mark(l, "hr_warn_negative");
        }
        private static void Mark(PayLine l, string key) {
            if (!l.Warnings.Contains(key)) l.Warnings.Add(key);
        }
        private static void Resplit(List<RepayPart> parts, long total) {
            long sum = 0; foreach (RepayPart p in parts) sum += p.Amount;
            if (total < sum) {
                long cut = sum - total;
                // A cut is taken from the newest parts first, keeping the oldest advances repaid.
                for (int k = parts.Count - 1; k >= 0 && cut > 0; k--) {
                    long c = Math.Min(cut, parts[k].Amount);
                    parts[k].Amount -= c; cut -= c;
                }
            } else if (total > sum && parts.Count > 0) {
                // A repayment is limited to what the advance actually owes, and any amount left
                // over goes back onto the last one.
                long give = total - sum;
                foreach (RepayPart p in parts) {
                    // Growth fills each part up to what it still owes, in order.
                    long room = Math.Min(give, Math.Max(0, p.Outstanding - p.Amount));
                    p.Amount += room; give -= room;
                }
                // What no part can absorb stays on the last part, so the total is always
                // preserved.
                if (give > 0) parts[parts.Count - 1].Amount += give;
            }
        }

        // --- Manual edit of a COMPUTED line: validated and stored; with a reason. ---
        // "" when allowed, otherwise the translation key of why not. No clamps, no capping here.
        public static string CheckEdit(HrRun run, string staff, string field, long value, string reason) {
            if (run == null || run.Locked) return "hr_err_locked";
            if (!run.Editable) return "hr_err_not_draft";
            if (run.Line(staff) == null) return "hr_err_unknown_staff";
            // A null field is treated as empty, which matches no editable field.
            if (Array.IndexOf(PayLine.EditableFields, field ?? "") < 0) return "hr_err_field";
            if (value < 0) return "hr_err_amount";
            if (string.IsNullOrWhiteSpace(reason)) return "hr_err_reason";
            return "";
        }

        public static void Edit(PayLine l, string field, long value, string reason, string by, string at) {
            // Dropping an identical earlier edit keeps re-submissions from stacking duplicates.
            l.Edits.RemoveAll(e => e.Field == field && e.To == value && e.Reason == reason); // an identical re-edit is one record
            // The reason is cut to 200 characters; From records the value before this edit.
            l.Edits.Add(new PayEdit { Field = field, From = l.Get(field), To = value, Reason = HrKeys.Cut(reason, 200), By = by ?? "", At = at ?? "" });
            l.Set(field, value);
            Settle(l); // a cut that frees room for a repayment re-splits, under the same floors
        }

        // --- Manual addition or deduction: validated, stored, shown. ---
        public static string CheckAdjust(HrRun run, string staff, PayAdjust a) {
            if (run == null || run.Locked) return "hr_err_locked";
            if (!run.Editable) return "hr_err_not_draft";
            if (run.Line(staff) == null) return "hr_err_unknown_staff";
            if (a == null || a.Amount <= 0) return "hr_err_amount";
            if (a.Label.Length == 0) return "hr_err_label";
            if (string.IsNullOrWhiteSpace(a.Reason)) return "hr_err_reason";
            return "";
        }

        // CONVENTION: a period is the calendar-day span, at most 62 days; empty is INVALID, and an
        // overlap with a non-settlement run of the same branch is refused. A settlement run may be
        // open over the same days. A non-settlement run with an unknown cycle still clashes.
        public static string CheckPeriod(DateTime from, DateTime to, string branch, IEnumerable<HrRun> runs) {
            return CheckPeriod(from, to, branch, runs, "");
        }
        public static string CheckPeriod(DateTime from, DateTime to, string branch, IEnumerable<HrRun> runs, string cycle) {
            // Spans longer than 62 days and unset or reversed dates are rejected.
            if (from == DateTime.MinValue || to == DateTime.MinValue || to < from || (to - from).TotalDays > 62)
                return "hr_err_period";
            string kind = cycle ?? "";
            if (runs != null)
                foreach (HrRun r in runs)
                    if (r.Branch == branch && !r.IsSettlement && r.FromDay <= to && r.ToDay >= from) {
                        // Different known cycles may overlap; an empty cycle on either side always
                        // clashes.
                        if (kind.Length == 0 || r.Cycle.Length == 0 || r.Cycle == kind) return "hr_err_period_taken";
                    }
            return "";
        }

        // --- State machine. "" when the move is legal, else why not. ---
        // review: from a draft. approve: from reviewed, never by the reviewer when two people are
        // required. finalise: with two people, from approved and never by the approver; then for
        // good. `back` reopens a decision.
        public static string CheckStep(HrRun run, string step, string user, bool twoPerson) {
            if (run == null) return "hr_err_unknown_run";
            if (run.Locked) return "hr_err_locked";
            switch (step) {
                case "review":
                    if (run.Status != "draft") return "hr_err_not_draft";
                    break;
                case "approve":
                    if (run.Status != "reviewed") return "hr_err_not_reviewed";
                    // The reviewer may not also approve when two people are required.
                    if (twoPerson && run.ReviewedBy == user) return "hr_err_two_person";
                    break;
                case "back":
                    if (run.Status != "reviewed" && run.Status != "approved") return "hr_err_not_draft";
                    break;
                case "finalise":
                    // With one person, finalise is allowed from any unlocked state.
                    if (twoPerson) {
                        if (run.Status != "approved") return "hr_err_not_approved";
                        if (run.ApprovedBy == user) return "hr_err_two_person";
                    }
                    break;
                default: return "hr_err_field";
            }
            return "";
        }

        // --- Variance: threshold, storage, recall. Advisory, not a block. ---
        public sealed class VarianceRow {
            public string Staff = "", Name = "";
            public long From, To;
            public decimal Pct;
            public JsonObj ToJson() { return JsonText.Obj().Set("staff", Staff).Set("name", Name).Set("from", From).Set("to", To).Set("pct", Math.Round(Pct, 1)); }
        }

        public static List<VarianceRow> Variance(HrRun run, HrRun previous, int pct) {
            var rows = new List<VarianceRow>();
            if (run == null || previous == null) return rows;
            foreach (PayLine l in run.Lines) {
                PayLine p = previous.Line(l.Staff);
                long was = p == null ? 0 : p.Net;
                // From zero, any nonzero net is a 100% change; otherwise the change is relative to
                // the previous net.
                decimal d = was == 0 ? (l.Net == 0 ? 0m : 100m) : Math.Abs((decimal)(l.Net - was) * 100 / was);
                if (d > pct) rows.Add(new VarianceRow { Staff = l.Staff, Name = l.Name, From = was, To = l.Net, Pct = d });
            }
            foreach (PayLine p in previous.Lines) // a staff who dropped off the run used to vanish from this view
                if (run.Line(p.Staff) == null && p.Net != 0) rows.Add(new VarianceRow { Staff = p.Staff, Name = p.Name, From = p.Net, To = 0, Pct = 100 });
            return rows;
        }

        // --- A pay run's default crew: someone is paid because they belong to the
        // branch. ---
        // `InRun` decides which staff row a run pays. A row with NO branch belongs to the place the
        // master list was built for: `main`. A row stamped another branch is excluded.
        public static bool InRun(StaffMember m, HrEmployee f, string branch, DateTime from, DateTime to) {
            if (m == null) return false;
            if (f != null && f.Branch.Length > 0 && f.Branch != branch) return false;
            if (f == null || f.Branch.Length == 0) {
                if (branch != "main") return false; // a second place's run never sweeps the master list
            }
            // An inactive member stays in the run only when their file records a departure, so a
            // final partial period is still paid.
            if (!m.Active) { if (f == null || !f.HasLeft) return false; }
            DateTime joined = f != null ? f.JoinedDay(m) : HrKeys.ParseDay(m.Start);
            DateTime left = f != null ? f.LeftDay : DateTime.MinValue;
            // Someone who left before the period starts is not paid.
            if (f != null && f.HasLeft && left != DateTime.MinValue && left < from) return false;
            return EmployedDays(from, to, joined, left) > 0;
        }

        // What the ledger receives when a run is FINALISED, and only then. A
        // settle is always a NEW entry: a mistaken one is corrected by hand, and posting it
        // twice would double the ledger-reported liability.
        public static RunPostings Postings(HrRun run, IEnumerable<StaffEntry> ledger, string by, string at, System.Func<string, string> t) {
            var r = new RunPostings();
            // Commission is posted once per commission period; the check below skips it when
            // already on the ledger.
            string per = Commission.PeriodKey(run.FromDay, run.ToDay);
            string when = run.From + " → " + run.To;
            long netOwed = 0;
            foreach (PayLine l in run.Lines) {
                if (l.Commission > 0) {
                    bool earned = false;
                    if (ledger != null)
                        foreach (StaffEntry e in ledger)
                            if (e.Staff == l.Staff && e.Kind == "commission" && e.Period == per) earned = true;
                    if (!earned) r.Entries.Add(new StaffEntry {
                        Id = "hr-" + run.Id + "-" + l.Staff + "-c", Staff = l.Staff, Name = l.Name,
                        Kind = "commission", Amount = l.Commission, At = at, By = by, Period = per,
                        Branch = run.Branch, Note = when });
                    r.Entries.Add(new StaffEntry {
                        Id = "hr-" + run.Id + "-" + l.Staff + "-s", Staff = l.Staff, Name = l.Name,
                        Kind = "settle", Amount = l.Commission, At = at, By = by, Period = PayPeriod + run.Id,
                        Branch = run.Branch, Note = t("hr_ledger_paid") + " " + when });
                    netOwed += l.Commission;
                }
                foreach (RepayPart p in l.Repays)
                    if (p.Amount > 0) r.Entries.Add(new StaffEntry {
                        Id = "hr-" + run.Id + "-" + l.Staff + "-r-" + p.Advance, Staff = l.Staff, Name = l.Name,
                        Kind = "adjustment", Amount = p.Amount, At = at, By = by, Period = RepayPeriod + p.Advance,
                        Branch = run.Branch, Note = t("hr_ledger_repaid") + " " + when });
                foreach (RepayPart p in l.Loans)
                    if (p.Amount > 0) r.Entries.Add(new StaffEntry {
                        Id = "hr-" + run.Id + "-" + l.Staff + "-l-" + p.Advance, Staff = l.Staff, Name = l.Name,
                        Kind = "adjustment", Amount = p.Amount, At = at, By = by, Period = RepayPeriod + p.Advance,
                        Branch = run.Branch, Note = t("hr_ledger_loan") + " " + when });
            }
            long placeExp = 0;
            foreach (PayLine l in run.Lines) placeExp += l.Reimbursement;
            // Expense excludes reimbursements and commission owed, and never goes negative.
            r.Expense = Math.Max(0, run.Net - placeExp - netOwed);
            r.ExpenseNote = t("hr_expense_note") + " " + when;
            return r;
        }
    }

}
