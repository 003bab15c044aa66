using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    /// <summary>Everything the payroll printers show, computed once. The printers are
    /// plain HTML pages and never compute a figure — they receive rows. Kept pure so the
    /// figures can be tested without a database, a currency, or a language loaded.</summary>
    public static class HrPayText
    {
        static string T(string locale, string key, params object[] args) { return HrText.T(locale, key, args); }

        /// <summary>The payroll register sheet — one row per person, the nine totals.
        /// One table shape used everywhere, and a total row that means it.</summary>
        public static TaxSection Register(HrRun run, string locale, Func<long, decimal> money)
        {
            Func<string, string> tx = k => T(locale, k);
            var sec = new TaxSection { Key = "register", Title = tx("hr_register") + " " + run.From + " → " + run.To + (run.Locked ? "" : " (" + tx("hr_run_draft") + ")") };
            sec.Columns = new[] { tx("hr_col_name"), tx("hr_f_scheme"), tx("hr_f_gross"), tx("hr_f_insurable"), tx("hr_f_si_emp"), tx("hr_f_si_er"), tx("hr_f_taxable"), tx("hr_f_tax"), tx("hr_f_stat_other"), tx("hr_f_employer_cost"), tx("hr_f_net") };
            // There are nine sums, one for each money column. Their order must match both the
            // order of n below and the column list after the name and scheme columns.
            long[] sum = new long[9];
            foreach (PayLine l in run.Lines)
            {
                // A line with no statutory block still prints, showing zero insurable, employer SI
                // and taxable amounts, with a blank scheme.
                Statutory s = l.Stat ?? new Statutory();
                long[] n = { l.Gross, s.Insurable, l.SiEmp, s.SiEr, s.Taxable, l.Tax, l.StatOther, l.EmployerCost, l.Net };
                for (int i = 0; i < n.Length; i++) sum[i] += n[i];
                var row = new List<object> { l.Name, s.Scheme };
                foreach (long v in n) row.Add(money(v));
                sec.Rows.Add(row.ToArray());
            }
            var tr = new List<object> { tx("hr_total"), "" };
            foreach (long v in sum) tr.Add(money(v));
            sec.TotalRow = tr.ToArray();
            return sec;
        }

        /// <summary>The cash sheet: each person with a cash element, their net and the cash
        /// part, and a space to sign. The total is what the cashier draws.</summary>
        public static TaxSection CashSheet(HrRun run, string locale, Func<long, decimal> money)
        {
            Func<string, string> tx = k => T(locale, k);
            var sec = new TaxSection { Key = "cash", Title = tx("hr_cash_sheet") + " " + run.From + " → " + run.To };
            sec.Columns = new[] { tx("hr_col_name"), tx("hr_col_title"), tx("hr_f_net"), tx("hr_f_cash_part"), tx("hr_col_signature") };
            long total = 0;
            foreach (PayLine l in run.Lines)
            {
                // People paid with nothing in cash are left off the sheet entirely, so the total
                // equals exactly the cash the cashier needs.
                if (l.CashAmount <= 0) continue;
                total += l.CashAmount;
                sec.Rows.Add(new object[] { l.Name, l.Title, money(l.Net), money(l.CashAmount), "" });
            }
            sec.TotalRow = new object[] { tx("hr_total"), "", "", money(total), "" };
            return sec;
        }

        /// <summary>One line per locked run a person was in — the year's pay record.</summary>
        public static List<YearRow> Year(IEnumerable<HrRun> runs, string staff, int year)
        {
            var rows = new List<YearRow>();
            if (runs == null) return rows;
            var hit = new List<HrRun>();
            foreach (HrRun r in runs)
                if (r != null && r.Locked && r.FromDay.Year == year) hit.Add(r);
            // This sorts by the From text with ordinal comparison. That gives date order only
            // because the days are stored as yyyy-MM-dd.
            hit.Sort(delegate(HrRun a, HrRun b) { return String.CompareOrdinal(a.From, b.From); });
            foreach (HrRun r in hit)
            {
                PayLine l = r.Line(staff);
                if (l == null) continue;
                rows.Add(new YearRow
                {
                    Run = r.Id, Period = r.From + " → " + r.To,
                    Gross = l.Gross, Deductions = l.Deductions, Net = l.Net, Si = l.SiEmp, Tax = l.Tax,
                    Overtime = l.Overtime, Commission = l.Commission, Tips = l.Tips, EmployerCost = l.EmployerCost,
                    Corrected = r.Corrected, Settlement = r.IsSettlement
                });
            }
            return rows;
        }

        /// <summary>Wages of the person's own LOCKED, non-settlement runs falling in a
        /// calendar year, ending before a given day. Wholly a payroll figure
        /// off the run file.</summary>
        public static void Ytd(IEnumerable<HrRun> runs, string staff, DateTime before,
            out long taxable, out long tax, out decimal months)
        {
            taxable = 0; tax = 0; months = 0m;
            if (runs == null) return;
            foreach (HrRun r in runs)
            {
                // A run must end strictly before the given day to count. Runs still open, draft
                // runs and settlement runs never reach the year-to-date figures.
                if (r == null || !r.Locked || r.IsSettlement || r.FromDay.Year != before.Year || !(r.ToDay < before)) continue;
                PayLine l = r.Line(staff);
                if (l == null) continue;
                // The taxable year-to-date here is gross minus employee SI, taken from the line.
                // It is not the taxable figure stored in the statutory block.
                taxable += l.Gross - l.SiEmp;
                tax += l.Tax;
                months += HrPayroll.Months(r.FromDay, r.ToDay);
            }
        }

        /// <summary>The annual statement. Every figure off the locked runs; nothing computed fresh.</summary>
        public static TaxSection Annual(List<YearRow> rows, string name, int year, string locale, Func<long, decimal> money)
        {
            Func<string, string> tx = k => T(locale, k);
            var sec = new TaxSection { Key = "annual", Title = tx("hr_annual_statement") + " " + year.ToString(System.Globalization.CultureInfo.InvariantCulture) + " — " + name };
            sec.Columns = new[] { tx("hr_col_from_to"), tx("hr_f_gross"), tx("hr_f_overtime"), tx("hr_f_commission"), tx("hr_f_tips"), tx("hr_f_si_emp"), tx("hr_f_tax"), tx("hr_f_deductions"), tx("hr_f_net"), tx("hr_f_employer_cost"), "" };
            long[] sum = new long[9];
            foreach (YearRow r in rows)
            {
                // The order of n must match the nine money columns after the period column. The
                // trailing blank column takes the settlement or corrected mark.
                long[] n = { r.Gross, r.Overtime, r.Commission, r.Tips, r.Si, r.Tax, r.Deductions, r.Net, r.EmployerCost };
                for (int i = 0; i < n.Length; i++) sum[i] += n[i];
                var row = new List<object> { r.Period };
                foreach (long v in n) row.Add(money(v));
                row.Add(r.Settlement ? tx("hr_settlement") : (r.Corrected ? tx("hr_ps_corrected") : ""));
                sec.Rows.Add(row.ToArray());
            }
            var tr = new List<object> { tx("hr_total") };
            foreach (long v in sum) tr.Add(money(v));
            tr.Add("");
            sec.TotalRow = tr.ToArray();
            return sec;
        }

        /// <summary>The calculation rendered as steps a person can follow.</summary>
        public static List<string> Steps(Statutory st, string locale, Func<long, string> money)
        {
            var p = new List<string>();
            if (st == null) return p;
            foreach (StatStep s in st.Steps)
            {
                var args = new object[s.Args.Count];
                for (int i = 0; i < args.Length; i++)
                {
                    object a = s.Args[i];
                    // Integer step arguments are printed as money. A plain count passed as int
                    // would come out formatted as money too.
                    if (a is long) args[i] = money((long)a);
                    else if (a is int) args[i] = money((int)a);
                    else if (a is decimal) args[i] = ((decimal)a).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    else if (a is double) args[i] = ((double)a).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    else args[i] = Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture);
                }
                p.Add(T(locale, s.Key, args));
            }
            foreach (TaxStep b in st.TaxSteps)
                p.Add(T(locale, "hr_st_band", money(b.Lower), money(b.Upper),
                    b.Pct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), money(HrPayroll.Round(b.Amount))));
            return p;
        }

        /// <summary>One locked run as printed on a person's year list.</summary>
        public sealed class YearRow
        {
            public string Run = "", Period = "";
            public long Gross, Deductions, Net, Si, Tax;
            public long Overtime, Commission, Tips, EmployerCost;
            public bool Corrected, Settlement;
        }
    }
}
