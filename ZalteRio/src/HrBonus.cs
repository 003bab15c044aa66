/*
 * Builds the four bonus presets a country gets and turns one of them into a one-off allowance item
 * for a single month. Every preset is taxable. For country "AE" none is insurable, and for any
 * other country, or a null one, all are. Find rebuilds that list on each call and matches the code
 * exactly, so any other spelling or case finds nothing and returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public sealed class BonusPreset
    {
        public string Code = "";           // thirteenth | ramadan | eid_fitr | eid_adha
        public decimal Pct;                // % of basic salary
        public bool Taxable = true;        // part of the taxable base
        public bool Insurable = true;      // part of the insurable wage
    }

    public static class BonusPresets
    {
        public const string Thirteenth = "thirteenth";
        public const string Ramadan = "ramadan";
        public const string EidFitr = "eid_fitr";
        public const string EidAdha = "eid_adha";
        public static readonly string[] Codes = { Thirteenth, Ramadan, EidFitr, EidAdha };

        public static List<BonusPreset> For(string country)
        {
            bool ae = (country ?? "EG").ToUpperInvariant() == "AE";
            return new List<BonusPreset>
            {
                new BonusPreset { Code = Thirteenth, Pct = 100m, Insurable = !ae },
                new BonusPreset { Code = Ramadan, Pct = 50m, Insurable = !ae },
                new BonusPreset { Code = EidFitr, Pct = 50m, Insurable = !ae },
                new BonusPreset { Code = EidAdha, Pct = 50m, Insurable = !ae },
            };
        }

        public static BonusPreset Find(string country, string code)
        {
            foreach (BonusPreset p in For(country)) if (p.Code == code) return p;
            return null;
        }

        /// <summary>A preset becomes a one-off allowance item for one month.</summary>
        public static PayItem Item(BonusPreset p, string label, long basic, decimal pct, long amount, DateTime day)
        {
            // An explicit positive amount wins. Otherwise the percent given is taken of basic,
            // clamped at zero; when that percent is zero or less, the preset's own is used
            // instead. Example: basic 8000, pct 0 and the Ramadan preset's 50 give 8000 × 50 / 100
            // = 4000 before HrPayroll.Round.
            long a = amount > 0 ? amount : HrPayroll.Round(Math.Max(0, basic) * (pct > 0 ? pct : p.Pct) / 100m);
            if (a <= 0) return null;
            // The Id is built from the preset code and this month, so the same preset given twice
            // in one month yields the same Id. p must not be null, since its Code forms the Id.
            string month = day.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            return new PayItem
            {
                Id = "bonus-" + p.Code + "-" + month, Kind = "allow",
                Label = HrKeys.Cut(label, 60), Amount = a, OneOff = true,
                Taxable = p.Taxable, Insurable = p.Insurable, Start = HrKeys.Day(day),
            };
        }
    }
}
