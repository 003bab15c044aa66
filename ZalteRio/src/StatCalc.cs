/*
 * Works out one pay period's social insurance, extra statutory lines and income tax, keeping every
 * figure and step so the result can be shown and stored. Compute first asks RuleTables.SiOn for
 * the scheme's table at PeriodEnd, clamps the chosen wage between a floor and ceiling scaled to
 * the period, and splits it into shares and extra lines. It then asks TaxOn for the tax scale,
 * takes the employee share off the gross and annualises the result. It applies the scale through
 * TaxTable.Annual and brings the tax back to the period, either directly or net of the year to
 * date. Statutory carries the totals, the lines, the steps and the band steps, and round-trips
 * through JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // One statutory line beside the social insurance and the tax, with the party that pays it ('emp'/'er').
    public sealed class StatLine
    {
        public string Key = "";
        public string Label = "";
        public string Payer = "emp";
        public long Base;
        public long Amount;
        public decimal Pct;
        public JsonObj ToJson()
        {
            // Pct is written as text with up to four decimals and read back with JsonText.Dec,
            // while amounts go out as whole minor units.
            return JsonText.Obj().Set("key", Key).Set("label", Label).Set("payer", Payer)
                .Set("base", Base).Set("pct", Pct.ToString("0.####", CultureInfo.InvariantCulture)).Set("amount", Amount);
        }
        public static StatLine FromJson(object o)
        {
            if (o == null) { return null; }
            return new StatLine { Key = JsonText.Str(o, "key"), Label = JsonText.Str(o, "label"), Payer = JsonText.Str(o, "payer"),
                Base = JsonText.Long(o, "base"), Pct = JsonText.Dec(o, "pct"), Amount = JsonText.Long(o, "amount") };
        }
    }

    // One step of the arithmetic: a text key and its arguments.
    public sealed class StatStep
    {
        public string Key = "";
        public readonly List<object> Args = new List<object>();
        /// <summary>
        /// A null args array leaves Args empty instead of failing.
        /// </summary>
        public static StatStep Of(string key, params object[] args)
        {
            StatStep step = new StatStep { Key = key };
            if (args != null) { step.Args.AddRange(args); }
            return step;
        }
        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("key", Key).Set("args", new List<object>(Args));
        }
        public static StatStep FromJson(object o)
        {
            if (o == null) { return null; }
            StatStep step = new StatStep { Key = JsonText.Str(o, "key") };
            foreach (object arg in JsonText.Arr(o, "args")) { step.Args.Add(arg); }
            // A step without a key is dropped on read.
            return step.Key.Length == 0 ? null : step;
        }
    }

    // The statutory result of one period, with the tables it was made from and the steps that led to it.
    public sealed class Statutory
    {
        public const string Monthly = "monthly";
        public const string Cumulative = "cumulative";
        public string Scheme = "";
        /// <summary>
        /// Compute sets Method to Cumulative only for that exact text; any other input method
        /// becomes Monthly.
        /// </summary>
        public string Method = "monthly";
        public string TaxEffective = "";
        public string SiEffective = "";
        public long Wage;
        public long Insurable;
        public long SiEmp;
        public long SiEr;
        public long SiGov;
        public long Taxable;
        public long AnnualTaxable;
        public long AnnualTax;
        public long Tax;
        public long Exemption;
        public bool Disabled;
        /// <summary>
        /// Mirrors the chosen table's Projected flag and is written to JSON only when true.
        /// </summary>
        public bool SiProjected;
        public readonly List<StatLine> Lines = new List<StatLine>();
        public readonly List<StatStep> Steps = new List<StatStep>();
        public readonly List<TaxStep> TaxSteps = new List<TaxStep>();

        /// <summary>
        /// Only lines whose Payer is exactly "emp" count here, and only "er" lines count in
        /// OtherEr; a line with any other payer is in neither.
        /// </summary>
        public long OtherEmp
        {
            get
            {
                long sum = 0;
                foreach (StatLine l in Lines) { if (l.Payer == "emp") { sum += l.Amount; } }
                return sum;
            }
        }
        public long OtherEr
        {
            get
            {
                long sum = 0;
                foreach (StatLine l in Lines) { if (l.Payer == "er") { sum += l.Amount; } }
                return sum;
            }
        }
        /// <summary>
        /// The government share SiGov is part of neither total.
        /// </summary>
        public long EmployeeTotal { get { return SiEmp + Tax + OtherEmp; } }
        public long EmployerTotal { get { return SiEr + OtherEr; } }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("scheme", Scheme).Set("method", Method).Set("tax_effective", TaxEffective).Set("si_effective", SiEffective)
                .Set("wage", Wage).Set("insurable", Insurable).Set("si_emp", SiEmp).Set("si_er", SiEr).Set("si_gov", SiGov)
                .Set("taxable", Taxable).Set("annual_taxable", AnnualTaxable).Set("annual_tax", AnnualTax).Set("tax", Tax)
                .Set("exemption", Exemption).Set("disabled", Disabled).Set("other_emp", OtherEmp).Set("other_er", OtherEr);
            if (SiProjected) { o.Set("si_projected", true); }
            List<object> lines = new List<object>();
            foreach (StatLine l in Lines) { lines.Add(l.ToJson()); }
            o.Set("lines", lines);
            List<object> steps = new List<object>();
            foreach (StatStep s in Steps) { steps.Add(s.ToJson()); }
            o.Set("steps", steps);
            List<object> taxSteps = new List<object>();
            foreach (TaxStep t in TaxSteps)
            {
                // Band steps are written with the rate to three decimals and the amount through
                // HrPayroll.Round, so they are read back as whole minor units.
                taxSteps.Add(JsonText.Obj().Set("lower", t.Lower).Set("upper", t.Upper)
                    .Set("pct", t.Pct.ToString("0.###", CultureInfo.InvariantCulture)).Set("amount", HrPayroll.Round(t.Amount)));
            }
            o.Set("tax_steps", taxSteps);
            return o;
        }

        public static Statutory FromJson(object o)
        {
            if (o == null) { return null; }
            Statutory s = new Statutory {
                Scheme = JsonText.Str(o, "scheme"), Method = JsonText.Str(o, "method", Monthly),
                TaxEffective = JsonText.Str(o, "tax_effective"), SiEffective = JsonText.Str(o, "si_effective"),
                Wage = JsonText.Long(o, "wage"), Insurable = JsonText.Long(o, "insurable"),
                SiEmp = JsonText.Long(o, "si_emp"), SiEr = JsonText.Long(o, "si_er"), SiGov = JsonText.Long(o, "si_gov"),
                Taxable = JsonText.Long(o, "taxable"), AnnualTaxable = JsonText.Long(o, "annual_taxable"),
                AnnualTax = JsonText.Long(o, "annual_tax"), Tax = JsonText.Long(o, "tax"), Exemption = JsonText.Long(o, "exemption"),
                Disabled = JsonText.Bool(o, "disabled"), SiProjected = JsonText.Bool(o, "si_projected") };
            foreach (object item in JsonText.Arr(o, "lines"))
            {
                StatLine l = StatLine.FromJson(item);
                if (l != null) { s.Lines.Add(l); }
            }
            foreach (object item in JsonText.Arr(o, "steps"))
            {
                StatStep st = StatStep.FromJson(item);
                if (st != null) { s.Steps.Add(st); }
            }
            foreach (object item in JsonText.Arr(o, "tax_steps"))
            {
                s.TaxSteps.Add(new TaxStep { Lower = JsonText.Long(item, "lower"), Upper = JsonText.Long(item, "upper"),
                    Pct = JsonText.Dec(item, "pct"), Amount = JsonText.Long(item, "amount") });
            }
            return s;
        }
    }

    // What the calculation is asked for: the wages of the period and, for the cumulative method, the year to date.
    public sealed class StatInput
    {
        /// <summary>
        /// Without TaxOn no tax is worked out, whatever the tables hold.
        /// </summary>
        public bool TaxOn;
        public bool Disabled;
        public long Basic;
        public long Fixed;
        public long Gross;
        /// <summary>
        /// The year-to-date figures are read only on the cumulative path.
        /// </summary>
        public long YtdTaxable;
        public long YtdTax;
        public decimal YtdMonths;
        public DateTime PeriodEnd;
        public string Scheme = "";
        public decimal Months = 1m;
        public string Method = "monthly";
    }

    public static class StatCalc
    {
        public static Statutory Compute(StatInput i, RuleTables tables)
        {
            Statutory s = new Statutory {
                Scheme = i.Scheme ?? "",
                Method = i.Method == Statutory.Cumulative ? Statutory.Cumulative : Statutory.Monthly,
                Disabled = i.Disabled };
            // Months scales the period, and zero or a negative value becomes 1. A half month
            // halves the floor, the ceiling and the period's share of the annual tax.
            decimal months = i.Months <= 0m ? 1m : i.Months;

            // No insurance is worked out when there are no tables or no scheme. A scheme with no
            // table started by PeriodEnd records hr_st_no_table and leaves every insurance figure
            // at 0.
            SiTable si = tables == null || s.Scheme.Length == 0 ? null : tables.SiOn(s.Scheme, i.PeriodEnd);
            if (s.Scheme.Length > 0 && si == null) { s.Steps.Add(StatStep.Of("hr_st_no_table", s.Scheme)); }
            if (si != null)
            {
                s.SiEffective = si.Effective;
                if (si.Projected)
                {
                    s.SiProjected = true;
                    s.Steps.Add(StatStep.Of("hr_st_projected", si.Effective, si.ProjectedFrom, si.UpratePct));
                }
                // Base "basic" takes the basic wage, "fixed" the fixed wage, and any other value
                // the gross.
                s.Wage = si.Base == "basic" ? i.Basic : si.Base == "fixed" ? i.Fixed : i.Gross;
                long floor = HrPayroll.Round(si.Floor * months);
                long ceiling = HrPayroll.Round(si.Ceiling * months);
                // A wage of zero or less insures nothing. Otherwise the wage is lifted to the
                // floor and capped at the ceiling, with a zero ceiling meaning no cap. Worked: a
                // gross of 2,000,000 on the EG 2026 table for one month, with floor 270,000 and
                // ceiling 1,670,000, gives 1,670,000.
                s.Insurable = s.Wage <= 0 ? 0 : Math.Min(ceiling > 0 ? ceiling : long.MaxValue, Math.Max(floor, s.Wage));
                // Continuing that case, the employee share is 1,670,000 × 11 / 100 = 183,700 and
                // the employer share is × 18.75 / 100 = 313,125. There is no government share,
                // since GovPct is 0.
                s.SiEmp = HrPayroll.Round(s.Insurable * si.EmpPct / 100m);
                s.SiEr = HrPayroll.Round(s.Insurable * si.ErPct / 100m);
                s.SiGov = HrPayroll.Round(s.Insurable * si.GovPct / 100m);
                s.Steps.Add(StatStep.Of("hr_st_wage", si.Name.Length > 0 ? si.Name : si.Scheme, s.Wage, si.Base));
                // The clamp step is added only when the floor or ceiling changed the wage.
                if (s.Insurable != s.Wage) { s.Steps.Add(StatStep.Of("hr_st_clamped", s.Insurable, floor, ceiling)); }
                s.Steps.Add(StatStep.Of("hr_st_shares", s.Insurable, si.EmpPct, s.SiEmp, si.ErPct, s.SiEr));
                if (s.SiGov > 0) { s.Steps.Add(StatStep.Of("hr_st_gov", si.GovPct, s.SiGov)); }
                foreach (StatLineRule rule in si.Lines)
                {
                    if (!rule.On) { continue; }
                    // A line's base is the clamped wage for "insurable", the basic wage for
                    // "basic", and the gross for anything else. The martyrs' line on a 2,000,000
                    // gross gives 2,000,000 × 0.05 / 100 = 1,000.
                    long lineBase = rule.Base == "insurable" ? s.Insurable : rule.Base == "basic" ? i.Basic : i.Gross;
                    long amount = HrPayroll.Round(lineBase * rule.Pct / 100m);
                    // Lines that are off, or that come to zero, add neither a line nor a step.
                    if (amount <= 0) { continue; }
                    s.Lines.Add(new StatLine { Key = rule.Key, Label = rule.Label, Payer = rule.Payer, Base = lineBase, Pct = rule.Pct, Amount = amount });
                    s.Steps.Add(StatStep.Of(rule.Payer == "er" ? "hr_st_line_er" : "hr_st_line_emp",
                        rule.Label.Length > 0 ? rule.Label : rule.Key, lineBase, rule.Pct, amount));
                }
            }

            // Tax is skipped unless TaxOn is set and tables exist. When tax is asked for but no
            // table has started, only hr_st_no_tax_table is recorded.
            TaxTable tax = tables == null || !i.TaxOn ? null : tables.TaxOn(i.PeriodEnd);
            if (i.TaxOn && tax == null) { s.Steps.Add(StatStep.Of("hr_st_no_tax_table")); }
            if (tax != null)
            {
                s.TaxEffective = tax.Effective;
                // The disabled exemption is used only when the input says disabled and the table
                // sets it above zero.
                s.Exemption = i.Disabled && tax.ExemptionDisabled > 0 ? tax.ExemptionDisabled : tax.Exemption;
                // Only the employee insurance share comes off the gross; the other employee lines
                // are not deducted, and a share above the gross leaves 0.
                s.Taxable = Math.Max(0L, i.Gross - s.SiEmp);
                // The cumulative path needs some year-to-date months; with YtdMonths at 0, even a
                // cumulative run takes the monthly path.
                if (s.Method == Statutory.Cumulative && i.YtdMonths > 0m)
                {
                    decimal monthsSoFar = i.YtdMonths + months;
                    long taxableSoFar = i.YtdTaxable + s.Taxable;
                    // Worked: 3 months to date with 5,400,000 taxable, plus 1,800,000 now, gives
                    // 7,200,000 over 4 months, annualised to 21,600,000 before the exemption.
                    long annualised = HrPayroll.Round(taxableSoFar * 12m / monthsSoFar);
                    s.AnnualTaxable = Math.Max(0L, annualised - s.Exemption);
                    s.Steps.Add(StatStep.Of("hr_st_cumulative", taxableSoFar, monthsSoFar, annualised, s.Exemption, s.AnnualTaxable));
                    s.AnnualTax = tax.Annual(s.AnnualTaxable, s.TaxSteps);
                    long dueSoFar = HrPayroll.Round(s.AnnualTax * monthsSoFar / 12m);
                    // The period pays the tax due for the months so far less the tax already
                    // withheld; a year to date already above that gives 0, not a refund.
                    s.Tax = Math.Max(0L, dueSoFar - i.YtdTax);
                    s.Steps.Add(StatStep.Of("hr_st_tax_cumulative", s.AnnualTax, dueSoFar, i.YtdTax, s.Tax));
                }
                else
                {
                    // Worked: a taxable 1,816,300 for one month becomes 21,795,600 a year, and the
                    // 2,000,000 exemption leaves 19,795,600 to put through the scale.
                    long annualised = HrPayroll.Round(s.Taxable * 12m / months);
                    s.AnnualTaxable = Math.Max(0L, annualised - s.Exemption);
                    s.Steps.Add(StatStep.Of("hr_st_annualised", i.Gross, s.SiEmp, s.Taxable, annualised, s.Exemption, s.AnnualTaxable));
                    s.AnnualTax = tax.Annual(s.AnnualTaxable, s.TaxSteps);
                    // The annual tax is shared back by months, so a one-month period takes a
                    // twelfth of it.
                    s.Tax = HrPayroll.Round(s.AnnualTax * months / 12m);
                    s.Steps.Add(StatStep.Of("hr_st_tax_monthly", s.AnnualTax, months, s.Tax));
                }
                // FirstBand gives the band the scale starts from for that annual income. A step
                // naming that band's rate is added only when it is past the first band.
                int first = tax.FirstBand(s.AnnualTaxable);
                if (first > 0) { s.Steps.Add(StatStep.Of("hr_st_tier", s.AnnualTaxable, tax.Bands[first].Pct)); }
            }
            return s;
        }
    }
}
