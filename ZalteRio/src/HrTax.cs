/*
 * Holds a dated progressive income-tax scale as data and computes a year's tax from it. Each band
 * has a rising upper limit and a percent, and the last band is open-ended. Tiers choose, by
 * income, which band the computation starts from, so higher incomes can lose the cheaper lower
 * bands. FromJson and ToJson round-trip the scale, and Check validates it. Annual uses FirstBand
 * to pick the starting band before walking the bands, and it taxes the figure it is given without
 * subtracting either exemption.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A bracket: up to this much of the year's taxable income.</summary>
    public sealed class TaxBand
    {
        public long UpTo;           // 0 = no upper bound
        public decimal Pct;
        /// <summary>
        /// Pct is written with at most three decimals in invariant culture, so finer percents are
        /// rounded when saved.
        /// </summary>
        public JsonObj ToJson() { return JsonText.Obj().Set("upto", UpTo).Set("pct", Pct.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); }
        public static TaxBand FromJson(object o)
        {
            // A negative limit is clamped to zero, which reads as open-ended.
            return o == null ? null : new TaxBand { UpTo = Math.Max(0, JsonText.Long(o, "upto")), Pct = JsonText.Dec(o, "pct") };
        }
    }

    /// <summary>Where a flatter band stops — the tier grid. Taxable income up to
    /// IncomeUpTo is taxed from band FromBand; 0 = no cap.</summary>
    public sealed class TaxTier
    {
        public long IncomeUpTo;     // 0 = no upper bound
        public int FromBand;        // index into the table's bands
        public JsonObj ToJson() { return JsonText.Obj().Set("upto", IncomeUpTo).Set("from", FromBand); }
        public static TaxTier FromJson(object o)
        {
            // FromBand is clamped to at least zero here. Its upper range is checked in Check and
            // clamped again in FirstBand.
            return o == null ? null : new TaxTier { IncomeUpTo = Math.Max(0, JsonText.Long(o, "upto")), FromBand = Math.Max(0, JsonText.Int(o, "from", 0)) };
        }
    }

    /// <summary>A versioned progressive tax scale, held as data.</summary>
    public sealed class TaxTable
    {
        public string Effective = "";
        public string Source = "";
        public string Note = "";
        public long Exemption;          // annual
        public long ExemptionDisabled;  // annual, for a disabled employee
        public readonly List<TaxBand> Bands = new List<TaxBand>();
        public readonly List<TaxTier> Tiers = new List<TaxTier>();

        public DateTime EffectiveDay { get { return HrKeys.ParseDay(Effective); } }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("effective", Effective).Set("exemption", Exemption)
                .Set("exemption_disabled", ExemptionDisabled).Set("source", Source).Set("note", Note);
            List<object> b = new List<object>();
            foreach (TaxBand x in Bands) b.Add(x.ToJson());
            o.Set("bands", b);
            List<object> t = new List<object>();
            foreach (TaxTier tier in Tiers) t.Add(tier.ToJson());
            o.Set("tiers", t);
            return o;
        }

        public static TaxTable FromJson(object o)
        {
            if (o == null) return null;
            TaxTable t = new TaxTable();
            // Effective is parsed and rewritten through HrKeys.Day; if that leaves it empty, the
            // whole table is rejected at the end.
            t.Effective = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "effective")));
            t.Exemption = Math.Max(0, JsonText.Long(o, "exemption"));
            t.ExemptionDisabled = Math.Max(0, JsonText.Long(o, "exemption_disabled"));
            t.Source = HrKeys.Cut(JsonText.Str(o, "source"), 400);
            t.Note = HrKeys.Cut(JsonText.Str(o, "note"), 400);
            foreach (object bo in JsonText.Arr(o, "bands"))
            {
                TaxBand band = TaxBand.FromJson(bo);
                if (band != null) t.Bands.Add(band);
            }
            foreach (object to in JsonText.Arr(o, "tiers"))
            {
                TaxTier tier = TaxTier.FromJson(to);
                if (tier != null) t.Tiers.Add(tier);
            }
            return t.Effective.Length == 0 ? null : t;
        }

        /// <summary>Blank on a valid scale; otherwise the first problem's key.</summary>
        public string Check()
        {
            if (EffectiveDay == DateTime.MinValue) return "hr_err_rt_date";
            // The last band must be open-ended, with UpTo 0, so that any income falls in some
            // band.
            if (Bands.Count == 0 || Bands[Bands.Count - 1].UpTo != 0) return "hr_err_rt_bands";
            for (int i = 0; i < Bands.Count; i++)
            {
                if (Bands[i].Pct < 0 || Bands[i].Pct > 100) return "hr_err_rt_pct";
                // Every band but the last needs a positive limit above the one before it.
                if (i > 0 && i < Bands.Count - 1 && Bands[i].UpTo <= Bands[i - 1].UpTo) return "hr_err_rt_bands";
                if (i < Bands.Count - 1 && Bands[i].UpTo <= 0) return "hr_err_rt_bands";
            }
            for (int i = 0; i < Tiers.Count; i++)
            {
                if (Tiers[i].FromBand >= Bands.Count) return "hr_err_rt_tiers";
                // Only the last tier may be uncapped, and the capped tiers must rise strictly.
                if (i > 0 && Tiers[i - 1].IncomeUpTo == 0) return "hr_err_rt_tiers";
                if (i > 0 && Tiers[i].IncomeUpTo != 0 && Tiers[i].IncomeUpTo <= Tiers[i - 1].IncomeUpTo) return "hr_err_rt_tiers";
            }
            return "";
        }

        /// <summary>First band to taper from for this income — the first tier
        /// whose income limit covers it.</summary>
        public int FirstBand(long income)
        {
            // The first tier whose cap covers the income, or an uncapped tier, decides, and its
            // FromBand is clamped to the last band. With no tiers, or none covering, taxation
            // starts at band 0. Example: tiers (600000, 0), (700000, 1), (0, 2) send an income of
            // 650000 to band 1.
            foreach (TaxTier t in Tiers)
                if (t.IncomeUpTo == 0 || income <= t.IncomeUpTo)
                    return Math.Min(t.FromBand, Bands.Count - 1);
            return 0;
        }

        /// <summary>The year's tax on taxable income, rounded once at the end.</summary>
        public long Annual(long taxable, List<TaxStep> steps)
        {
            if (taxable <= 0 || Bands.Count == 0) return 0;
            int start = FirstBand(taxable);
            decimal dec = 0;
            // from starts at zero whatever the start band, so income below the start band is taxed
            // at the start band's rate. Example with bands 15000 at 0%, 30000 at 10% and open at
            // 20%: taxable 20000 from band 0 gives 0 + 5000 × 10% = 500, while from band 1 it
            // gives 20000 × 10% = 2000.
            long from = 0;
            for (int i = start; i < Bands.Count; i++)
            {
                long to = Bands[i].UpTo == 0 ? long.MaxValue : Bands[i].UpTo;
                long part = Math.Min(taxable, to) - from;
                // The walk stops when a band's limit is not above what is already taxed.
                if (part <= 0) break;
                decimal amount = part * Bands[i].Pct / 100m;
                dec += amount;
                // Each step keeps its unrounded amount; only the summed total goes through
                // HrPayroll.Round.
                if (steps != null) steps.Add(new TaxStep { Lower = from, Upper = Math.Min(taxable, to), Pct = Bands[i].Pct, Amount = amount });
                from = Math.Min(taxable, to);
                if (from >= taxable) break;
            }
            return HrPayroll.Round(dec);
        }
    }

    /// <summary>One worked segment of the annual tax.</summary>
    public sealed class TaxStep
    {
        public long Lower, Upper;
        public decimal Pct, Amount;
    }
}
