using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public sealed class FaCategory
    {
        /// <summary>
        /// Id is a stable reference, so renaming a category leaves existing assets pointing at it.
        /// </summary>
        public string Id = "", Key = "";           // id is a slug for built-ins and a number for custom; key is the UI label, empty for
        //                                            custom ones which carry their own name
        public string Name = "";                   // custom label; empty means "use the Key"
        public string Method = FaKeys.StraightLine;
        public int RateBp;                         // declining only, 0..10000 — hundredths of a percent a year
        public string DefaultCode = "";            // chart code the purchase/depreciation/disposal postings prefill
        public int LifeMonths = 60;                // 1..FaKeys.MaxLifeMonths
        public string AssetAccount = "";           // books dialect: where the cost is posted
        public string AccumAccount = "";           // the counterpart of every depreciation line
        public string ExpenseAccount = "";         // debit side of a depreciation entry
        public string GainAccount = "";            // where a disposal's gain or loss is posted
        public bool Active = true;                 // retired categories stay so existing lines keep their label

        public string Shown(Func<string, string> t)
        {
            // Falls back to the translated key, and then to the raw id when there is no key or no
            // translator.
            return !string.IsNullOrEmpty(Name) ? Name : (!string.IsNullOrEmpty(Key) && t != null ? t(Key) : Id);
        }

        public string Check()
        {
            // A custom category with no key must bring a name of its own.
            if (string.IsNullOrWhiteSpace(Name) && string.IsNullOrEmpty(Key)) return "name";
            if ((Name ?? "").Length > FaKeys.MaxName) return "name";
            if (LifeMonths < 1 || LifeMonths > FaKeys.MaxLifeMonths) return "life";
            if (!FaKeys.KnownMethod(Method)) return "method";
            // The rate is checked even for straight-line categories, which ignore it.
            if (RateBp < 0 || RateBp > 10000) return "rate";
            return "";
        }
    }

    /// <summary>A new install's category table, under stable ids — a sensible start
    /// that an operator may edit.</summary>
    public static class FaDefaults
    {
        public static List<FaCategory> Categories()
        {
            return new List<FaCategory>
            {
                new FaCategory { Id = "equipment", Key = "fa_cat_equipment", LifeMonths = 60,  Method = FaKeys.StraightLine, DefaultCode = "1400" },
                new FaCategory { Id = "furniture", Key = "fa_cat_furniture", LifeMonths = 84,  Method = FaKeys.StraightLine, DefaultCode = "1410" },
                new FaCategory { Id = "vehicles",  Key = "fa_cat_vehicles",  LifeMonths = 60,  Method = FaKeys.Declining,
                    RateBp = FaKeys.DefaultRate(60), DefaultCode = "1420" },
                new FaCategory { Id = "computers", Key = "fa_cat_computers", LifeMonths = 36,  Method = FaKeys.StraightLine, DefaultCode = "1400" },
                new FaCategory { Id = "fitout",    Key = "fa_cat_fitout",    LifeMonths = 60,  Method = FaKeys.StraightLine, DefaultCode = "1410" },
            };
        }
    }
}
