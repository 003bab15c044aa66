using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One statutory contribution line: who pays it, which figure the
    /// percent is taken of, and the percent.</summary>
    public sealed class StatLineRule
    {
        public const string Employee = "emp";
        public const string Employer = "er";
        public const string OnGross = "gross";
        public const string OnInsurable = "insurable";
        public const string OnBasic = "basic";

        public string Key = "";
        public string Label = "";
        public string Payer = Employee;       // who pays it
        public string Base = OnGross;         // which figure the percent is of
        public decimal Pct;
        public bool On = true;
        public string Note = "";

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("key", Key).Set("label", Label).Set("payer", Payer)
                .Set("base", Base).Set("pct", Pct.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                .Set("on", On).Set("note", Note);
        }

        public static StatLineRule FromJson(object o)
        {
            if (o == null) return null;
            string payer = JsonText.Str(o, "payer"), b = JsonText.Str(o, "base");
            StatLineRule l = new StatLineRule
            {
                Key = HrKeys.Cut(JsonText.Str(o, "key"), 40),
                Label = HrKeys.Cut(JsonText.Str(o, "label"), 80),
                Payer = payer == Employer ? Employer : Employee,
                Base = b == OnInsurable ? OnInsurable : (b == OnBasic ? OnBasic : OnGross),
                Pct = JsonText.Dec(o, "pct"),
                On = JsonText.Bool(o, "on"),
                Note = HrKeys.Cut(JsonText.Str(o, "note"), 400),
            };
            // A missing "on" means enabled; only an explicit false switches a line off.
            if (!JsonText.Has(o, "on")) l.On = true;
            // Lines without a key are dropped.
            return l.Key.Length == 0 ? null : l;
        }
    }

    /// <summary>A versioned statutory social-insurance / pension rate card, like
    /// TaxTable: each row applies from its Effective day. Extra contributions are
    /// rows in Lines.</summary>
    public sealed class SiTable
    {
        public const string BaseGross = "gross";
        public const string BaseFixed = "fixed";
        public const string BaseBasic = "basic";

        public string Effective = "";       // first day this scheme applies
        public string Scheme = "";
        public string Name = "";
        public string Source = "";
        public string Note = "";
        public string Base = BaseGross;     // insurable earnings the table uses
        public decimal EmpPct;              // employee share, legal percent
        public decimal ErPct;               // employer share
        public decimal GovPct;              // government share
        public long Floor;                  // insurable-wage floor (0 = none)
        public long Ceiling;                // insurable-wage ceiling (0 = none)
        public readonly List<StatLineRule> Lines = new List<StatLineRule>();

        /// <summary>This scheme's own yearly uprate percent. UprateRound is the
        /// step the uprated floor and ceiling round up to.</summary>
        public decimal UpratePct;
        public long UprateRound;
        public int UprateUntil;
        // Set on a table produced by Uprated; ProjectedFrom is the effective day
        // of the statutory table it was projected from.
        public bool Projected;
        public string ProjectedFrom = "";

        public DateTime EffectiveDay { get { return HrKeys.ParseDay(Effective); } }

        /// <summary>This table advanced to the given year at its own uprate,
        /// keeping every percent. The result is Projected, carrying its basis.</summary>
        public SiTable Uprated(int year)
        {
            SiTable t = new SiTable
            {
                Effective = HrKeys.Day(new DateTime(year, 1, 1)), Scheme = Scheme, Name = Name,
                Source = Source, Note = Note, Base = Base, EmpPct = EmpPct, ErPct = ErPct, GovPct = GovPct,
                Floor = UpRound(Floor * (1 + UpratePct / 100m), UprateRound),
                Ceiling = UpRound(Ceiling * (1 + UpratePct / 100m), UprateRound),
                UpratePct = UpratePct, UprateRound = UprateRound, UprateUntil = UprateUntil,
                Projected = true, ProjectedFrom = Projected ? ProjectedFrom : Effective,
            };
            // The lines are copied through JSON so the projection shares no line objects with this
            // table.
            foreach (StatLineRule l in Lines) t.Lines.Add(StatLineRule.FromJson(l.ToJson()));
            return t;
        }

        /// <summary>Round a figure up to the given step. A step of 0 or 1 is no
        /// rounding.</summary>
        public static long UpRound(decimal amount, long step)
        {
            // Zero or negative amounts give 0, which keeps a 0 floor or ceiling meaning none.
            if (amount <= 0) return 0;
            decimal s = step <= 1 ? 1 : step;
            // 5350 with step 100 becomes 5400; an exact multiple stays as it is.
            return (long)(Math.Ceiling(amount / s) * s);
        }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("effective", Effective).Set("scheme", Scheme)
                .Set("name", Name).Set("source", Source).Set("note", Note).Set("base", Base)
                .Set("emp_pct", EmpPct.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                .Set("er_pct", ErPct.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                .Set("gov_pct", GovPct.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                .Set("floor", Floor).Set("ceiling", Ceiling);
            // Uprate fields are written only when a percent is set; on load, absent keys come back
            // as 0.
            if (UpratePct > 0)
                o.Set("uprate_pct", UpratePct.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                 .Set("uprate_round", UprateRound).Set("uprate_until", UprateUntil);
            // Projected tables say so in JSON, keeping their basis when reloaded by other code.
            if (Projected) o.Set("projected", true).Set("projected_from", ProjectedFrom);
            List<object> lines = new List<object>();
            foreach (StatLineRule l in Lines) lines.Add(l.ToJson());
            o.Set("lines", lines);
            return o;
        }

        public static SiTable FromJson(object o)
        {
            if (o == null) return null;
            string mode = JsonText.Str(o, "base");
            SiTable t = new SiTable
            {
                Effective = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "effective"))),
                Scheme = HrKeys.Cut(JsonText.Str(o, "scheme"), 20),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 80),
                Source = HrKeys.Cut(JsonText.Str(o, "source"), 400),
                Note = HrKeys.Cut(JsonText.Str(o, "note"), 400),
                Base = mode == BaseFixed ? BaseFixed : (mode == BaseBasic ? BaseBasic : BaseGross),
                EmpPct = JsonText.Dec(o, "emp_pct"), ErPct = JsonText.Dec(o, "er_pct"), GovPct = JsonText.Dec(o, "gov_pct"),
                Floor = Math.Max(0, JsonText.Long(o, "floor")), Ceiling = Math.Max(0, JsonText.Long(o, "ceiling")),
                UpratePct = JsonText.Dec(o, "uprate_pct"), UprateRound = Math.Max(0, JsonText.Long(o, "uprate_round")),
                UprateUntil = Math.Max(0, JsonText.Int(o, "uprate_until", 0)),
            };
            foreach (object lo in JsonText.Arr(o, "lines"))
            {
                StatLineRule l = StatLineRule.FromJson(lo);
                if (l != null) t.Lines.Add(l);
            }
            // A row without a readable effective day is dropped, since rows are picked by that
            // day.
            return t.Effective.Length == 0 ? null : t;
        }

        /// <summary>Blank on a valid row; otherwise the first problem's key.</summary>
        public string Check()
        {
            if (EffectiveDay == DateTime.MinValue) return "hr_err_rt_date";
            if (EmpPct < 0 || EmpPct > 100 || ErPct < 0 || ErPct > 100 || GovPct < 0 || GovPct > 100)
                return "hr_err_rt_pct";
            // The floor may exceed the ceiling only when no ceiling is set.
            if (Ceiling > 0 && Floor > Ceiling) return "hr_err_rt_floor";
            foreach (StatLineRule l in Lines) if (l.Pct < 0 || l.Pct > 100) return "hr_err_rt_pct";
            if (UpratePct < 0 || UpratePct > 100) return "hr_err_rt_pct";
            // 0 means no limit; other values must be a plausible year.
            if (UprateUntil != 0 && (UprateUntil < 2000 || UprateUntil > 2100)) return "hr_err_rt_date";
            return "";
        }

        /// <summary>The insurable wage the table bases its shares on, raised to
        /// the floor and capped at the ceiling.</summary>
        public long Insurable(long wage)
        {
            // Zero or negative wages insure nothing, so the floor never lifts a zero wage.
            if (wage <= 0) return 0;
            long ins = wage;
            // The floor is applied before the ceiling; with floor 2000, ceiling 10000, a 1500 wage
            // insures 2000 and a 12000 wage insures 10000.
            if (Floor > 0 && ins < Floor) ins = Floor;
            if (Ceiling > 0 && ins > Ceiling) ins = Ceiling;
            return ins;
        }
    }
}
