/*
 * Holds the tax tables and the social-insurance tables that a payroll run looks up. Defaults seeds
 * them for a country, and From swaps in JSON lists read by ParseTax and ParseSi, one kind at a
 * time. Lookups go through TaxOn and SiOn, which take the latest table whose start is not after
 * the given day; SiOn then rolls the insurance figures forward year by year through Uprated.
 * StatCalc.Compute reads the tables this way. TaxJson and SiJson write the lists back out in the
 * shape the parsers read.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // The tax and the social-insurance rule tables. A built-in table is the seed; a JSON list of tables of either kind replaces the
    // built-ins of that kind outright.
    public sealed class RuleTables
    {
        // The date the built-in defaults were checked.
        public const string AsOf = "2026-10-05";
        // The date the later additions to the reference tables were checked.
        public const string AsOfMore = "2026-10-10";

        /// <summary>
        /// Every tax table of every start day sits in this one list; the lookup methods pick by
        /// date, not by position.
        /// </summary>
        public readonly List<TaxTable> Tax = new List<TaxTable>();
        /// <summary>
        /// Insurance tables of all schemes share one list; SiOn filters by Scheme before it
        /// compares start days, so tables of different schemes never compete.
        /// </summary>
        public readonly List<SiTable> Si = new List<SiTable>();

        /// <summary>
        /// Turns whole units into the long minor units that every amount here is kept in, by
        /// multiplying by 100 and casting. The cast drops any fraction past two places, so
        /// Egp(12.345m) gives 1234, and Egp(20000) gives 2,000,000.
        /// </summary>
        public static long Egp(decimal pounds) { return (long)(pounds * 100m); }

        // ------- the built-in defaults -------
        //
        // EGYPT, personal income tax (Law 91/2005 as amended by Law 7/2024). Bands are by ANNUAL taxable income, each band taxed at
        // its rate only on the part that falls inside it:
        //     0 – 40,000        0%
        //     40,001 – 55,000   10%
        //     55,001 – 70,000   15%
        //     70,001 – 200,000  20%
        //     200,001 – 400,000 22.5%
        //     400,001 – 1,200,000 25%
        //     over 1,200,000    27.5%
        // The annual exemption of EGP 20,000 (EGP 30,000 for the disabled) is taken off the taxable income first. The tiers name, by
        // annual income, the band the scale starts from.
        //
        // SOCIAL INSURANCE (Law 148/2019): 11% employee / 18.75% employer on the gross, within the 2025 band EGP 2,300–14,500 and the
        // 2026 band EGP 2,700–16,700, uprated 15% a year up to 2027 when no newer table is in force. The martyrs' fund line is on; the
        // emergency fund and the universal health insurance lines are left off.
        //
        // UAE: GPSSA, ADPF and the GCC schemes, all on the fixed wage.
        public static RuleTables Defaults(string country)
        {
            RuleTables t = new RuleTables();
            // A null country falls back to EG, and the code is upper-cased so "eg" matches too.
            // Any code other than EG or AE returns a RuleTables with both lists empty.
            string c = (country ?? "EG").ToUpperInvariant();
            if (c == "EG")
            {
                // One tax table with a start day, two exemptions in minor units and a note key.
                // StatCalc uses the disabled exemption over the plain one only when it is set
                // above zero.
                TaxTable tt = new TaxTable {
                    Effective = "2024-03-01",
                    Exemption = Egp(20000),
                    ExemptionDisabled = Egp(30000),
                    Source = "Law 91/2005 Arts 8 and 13 as amended by Law 7/2024 (Mercans, Deloitte, Andersen, PwC summaries, read 2026-10-05)",
                    Note = "hr_rt_note_eg_tax" };
                // Band limits are cumulative annual upper bounds in minor units, in rising order,
                // so each band runs from the previous limit up to its own.
                tt.Bands.Add(new TaxBand { UpTo = Egp(40000), Pct = 0 });
                tt.Bands.Add(new TaxBand { UpTo = Egp(55000), Pct = 10m });
                tt.Bands.Add(new TaxBand { UpTo = Egp(70000), Pct = 15m });
                tt.Bands.Add(new TaxBand { UpTo = Egp(200000), Pct = 20m });
                tt.Bands.Add(new TaxBand { UpTo = Egp(400000), Pct = 22.5m });
                tt.Bands.Add(new TaxBand { UpTo = Egp(1200000), Pct = 25m });
                // The last band carries UpTo 0 where the scale in the header has no upper bound.
                tt.Bands.Add(new TaxBand { UpTo = 0, Pct = 27.5m });
                // FromBand is an index into Bands: annual income up to 600,000 starts at band 0,
                // up to 700,000 at band 1, and so on. The last tier, with IncomeUpTo 0, starts at
                // band 5, the 25% band.
                tt.Tiers.Add(new TaxTier { IncomeUpTo = Egp(600000), FromBand = 0 });
                tt.Tiers.Add(new TaxTier { IncomeUpTo = Egp(700000), FromBand = 1 });
                tt.Tiers.Add(new TaxTier { IncomeUpTo = Egp(800000), FromBand = 2 });
                tt.Tiers.Add(new TaxTier { IncomeUpTo = Egp(900000), FromBand = 3 });
                tt.Tiers.Add(new TaxTier { IncomeUpTo = Egp(1200000), FromBand = 4 });
                tt.Tiers.Add(new TaxTier { IncomeUpTo = 0, FromBand = 5 });
                t.Tax.Add(tt);
                // Both NOSI tables share the scheme key "nosi" and differ in start day, floor and
                // ceiling; SiOn picks whichever started last on or before the day.
                SiTable eg2025 = new SiTable {
                    Effective = "2025-01-01",
                    Scheme = "nosi",
                    Name = "NOSI",
                    EmpPct = 11m,
                    ErPct = 18.75m,
                    Floor = Egp(2300),
                    Ceiling = Egp(14500),
                    Base = "gross",
                    Source = "Law 148/2019; NOSI 2025 limits (Mercans, Amwal Al Ghad, read 2026-10-05)",
                    Note = "hr_rt_note_eg_si" };
                SiTable eg2026 = new SiTable {
                    Effective = "2026-01-01",
                    Scheme = "nosi",
                    Name = "NOSI",
                    EmpPct = 11m,
                    ErPct = 18.75m,
                    Floor = Egp(2700),
                    Ceiling = Egp(16700),
                    Base = "gross",
                    Source = "Law 148/2019; NOSI 2026 limits (Mercans, Zawya, Native Teams, read 2026-10-05)",
                    Note = "hr_rt_note_eg_si" };
                // Both tables get the same uprating settings and the same four statutory lines.
                // The rules are built inside the loop, so each table holds its own StatLineRule
                // objects.
                foreach (SiTable s in new SiTable[] { eg2025, eg2026 })
                {
                    // A positive UpratePct is what makes SiOn roll the table forward. UprateUntil
                    // stops that roll at 2027, and UprateRound is 10,000 minor units.
                    s.UpratePct = 15m;
                    s.UprateRound = Egp(100);
                    s.UprateUntil = 2027;
                    // Pct is a percentage that StatCalc divides by 100: 0.05 on a gross of
                    // 2,000,000 minor units gives 1,000. This is the only line with On set, so
                    // StatCalc adds it and skips the three below.
                    s.Lines.Add(new StatLineRule {
                        Key = "martyrs", Label = "Martyrs' fund", Payer = "emp", Base = "gross", Pct = 0.05m, On = true,
                        Note = "Law 16/2018 as amended by Law 4/2021: 0.05% (5 per 10,000) of the gross — not the 0.25% sometimes quoted (Mondaq, PwC, Eurofast)" });
                    // Lines with On false stay in the table and are carried through SiJson, but
                    // StatCalc skips them.
                    s.Lines.Add(new StatLineRule {
                        Key = "emergency", Label = "Emergency fund", Payer = "er", Base = "insurable", Pct = 1m, On = false,
                        Note = "1% of the insurable wage, employer only; threshold and cap unverified — switch on with your accountant" });
                    s.Lines.Add(new StatLineRule {
                        Key = "uhi", Label = "Universal health insurance (employee)", Payer = "emp", Base = "insurable", Pct = 1m, On = false,
                        Note = "Law 2/2018: 1% of the insurable wage, only in the governorates where the universal health insurance has started (Mondaq, Al Tamimi, Sharkawy summaries, read 2026-10-10) — switch on with your accountant" });
                    s.Lines.Add(new StatLineRule {
                        Key = "uhi_er", Label = "Universal health insurance (employer)", Payer = "er", Base = "insurable", Pct = 4m, On = false,
                        Note = "Law 2/2018: 4% of the insurable wage (3% medical, 1% work injuries; a minimum of EGP 50 is reported and not applied here), same governorates — switch on with your accountant" });
                }
                // The order of adding does not matter to SiOn, which compares start days.
                t.Si.Add(eg2025);
                t.Si.Add(eg2026);
            }
            else if (c == "AE")
            {
                // Every UAE table uses Base "fixed", so StatCalc takes the fixed wage for them.
                // Each scheme key here is distinct, so within a scheme only one table competes in
                // SiOn.
                t.Si.Add(new SiTable {
                    Effective = "2024-01-01",
                    Scheme = "gpssa",
                    Name = "GPSSA (Decree-Law 57/2023)",
                    EmpPct = 11m,
                    ErPct = 15m,
                    GovPct = 2.5m,
                    Floor = Egp(3000),
                    Ceiling = Egp(70000),
                    Base = "fixed",
                    Source = "Federal Decree-Law 57/2023; GPSSA and MOHRE employer guideline, PwC, DLA Piper (read 2026-10-05)",
                    Note = "hr_rt_note_ae_gpssa" });
                // GovPct adds a third share, worked out on the same insurable wage but counted in
                // neither the employee total nor the employer total.
                t.Si.Add(new SiTable {
                    Effective = "2024-01-01",
                    Scheme = "gpssa_old",
                    Name = "GPSSA (Law 7/1999)",
                    EmpPct = 5m,
                    ErPct = 12.5m,
                    GovPct = 2.5m,
                    Floor = Egp(1000),
                    Ceiling = Egp(50000),
                    Base = "fixed",
                    Source = "Federal Law 7/1999 — Emiratis first insured before 31 Oct 2023 (Gulf News, Equiom, read 2026-10-05)",
                    Note = "hr_rt_note_ae_gpssa" });
                t.Si.Add(new SiTable {
                    Effective = "2023-12-01",
                    Scheme = "adpf",
                    Name = "ADPF (new members)",
                    EmpPct = 11m,
                    ErPct = 15m,
                    Floor = Egp(3000),
                    Ceiling = Egp(100000),
                    Base = "fixed",
                    Source = "Abu Dhabi Law 2/2000 as amended 2023 (Abu Dhabi Gazette, Media Office, Zoho, read 2026-10-05)",
                    Note = "hr_rt_note_ae_adpf" });
                t.Si.Add(new SiTable {
                    Effective = "2023-12-01",
                    Scheme = "adpf_old",
                    Name = "ADPF (members before 1 Dec 2023)",
                    EmpPct = 5m,
                    ErPct = 15m,
                    Floor = Egp(3000),
                    Ceiling = Egp(100000),
                    Base = "fixed",
                    Source = "Zoho, Sovereign (read 2026-10-05)",
                    Note = "hr_rt_note_ae_adpf" });
                // The GCC tables set no Floor or Ceiling, so both stay 0. StatCalc treats a zero
                // ceiling as no cap and a zero floor as no lift, so the whole fixed wage is
                // insured.
                t.Si.Add(new SiTable {
                    Effective = "2024-01-01",
                    Scheme = "gcc_om",
                    Name = "GCC: Oman (PASI)",
                    EmpPct = 7.5m,
                    ErPct = 11m,
                    Base = "fixed",
                    Source = "Unified Protection Extension; GPSSA / Zawya, Vialto (read 2026-10-05)",
                    Note = "hr_rt_note_ae_gcc" });
                t.Si.Add(new SiTable {
                    Effective = "2024-01-01",
                    Scheme = "gcc_sa",
                    Name = "GCC: Saudi Arabia (GOSI)",
                    EmpPct = 11.75m,
                    ErPct = 9.75m,
                    Base = "fixed",
                    Source = "paci.ae, Mondaq — single source, unverified (read 2026-10-05)",
                    Note = "hr_rt_note_ae_gcc" });
                t.Si.Add(new SiTable {
                    Effective = "2024-01-01",
                    Scheme = "gcc_kw",
                    Name = "GCC: Kuwait (PIFSS)",
                    EmpPct = 7.5m,
                    ErPct = 11m,
                    Base = "fixed",
                    Source = "paci.ae, Mondaq — single source, unverified (read 2026-10-05)",
                    Note = "hr_rt_note_ae_gcc" });
                t.Si.Add(new SiTable {
                    Effective = "2024-01-01",
                    Scheme = "gcc_bh",
                    Name = "GCC: Bahrain (SIO)",
                    EmpPct = 7m,
                    ErPct = 15m,
                    Base = "fixed",
                    Source = "paci.ae, Mondaq — single source, unverified (read 2026-10-05)",
                    Note = "hr_rt_note_ae_gcc" });
                t.Si.Add(new SiTable {
                    Effective = "2024-01-01",
                    Scheme = "gcc_qa",
                    Name = "GCC: Qatar (GRSIA)",
                    EmpPct = 7m,
                    ErPct = 14m,
                    Base = "fixed",
                    Source = "paci.ae, Mondaq — single source, unverified (read 2026-10-05)",
                    Note = "hr_rt_note_ae_gcc" });
            }
            return t;
        }

        // The schemes in use, in the order they first appear.
        public List<string> Schemes()
        {
            // Keeps first-seen order with a list and Contains; for the EG defaults the two "nosi"
            // tables give a single entry.
            List<string> seen = new List<string>();
            foreach (SiTable t in Si)
            {
                // Tables with an empty Scheme are left out.
                if (t.Scheme.Length > 0 && !seen.Contains(t.Scheme)) { seen.Add(t.Scheme); }
            }
            return seen;
        }

        // The table in force on a date. Ties go to the first one set.
        public TaxTable TaxOn(DateTime day)
        {
            // Returns null when no table has started by the day, for example any day before the EG
            // table's Effective; StatCalc then records a missing-table step.
            TaxTable best = null;
            foreach (TaxTable t in Tax)
            {
                // Tables whose EffectiveDay is DateTime.MinValue are skipped, along with those
                // that start after the day.
                if (t.EffectiveDay == DateTime.MinValue || t.EffectiveDay > day) { continue; }
                // The strict greater-than keeps the earlier entry when two tables start on the
                // same day.
                if (best == null || t.EffectiveDay > best.EffectiveDay) { best = t; }
            }
            return best;
        }

        /// <summary>
        /// Picks the latest table of the given scheme that has started by the day. A null scheme
        /// matches only tables with an empty Scheme, and the result is null when no table
        /// qualifies.
        /// </summary>
        public SiTable SiOn(string scheme, DateTime day)
        {
            SiTable best = null;
            foreach (SiTable t in Si)
            {
                if (t.Scheme != (scheme ?? "") || t.EffectiveDay == DateTime.MinValue || t.EffectiveDay > day) { continue; }
                if (best == null || t.EffectiveDay > best.EffectiveDay) { best = t; }
            }
            if (best == null) { return null; }
            // Tables with no uprating come back as they are.
            if (best.UpratePct <= 0m) { return best; }
            // The uprating is compounded year by year, from the year after the table's own up to the day's year, no further than
            // UprateUntil.
            int target = best.UprateUntil > 0 ? Math.Min(best.UprateUntil, day.Year) : day.Year;
            // Worked: a 2025 table on a day in 2026 gives target 2026 and one call, for 2026. On a
            // day in 2029 the target is min(2027, 2029) = 2027, giving two calls, for 2026 and
            // 2027. A day in the table's own year runs no call, and with UprateUntil 0 the roll
            // runs to the day's year. Each call works on the result of the one before it.
            for (int y = best.EffectiveDay.Year + 1; y <= target; y++) { best = best.Uprated(y); }
            return best;
        }

        // ------- portable text -------

        public static string TaxJson(IEnumerable<TaxTable> list)
        {
            // Puts each table's ToJson into a list and renders it with JsonText.Write, giving the
            // JSON list that ParseTax reads.
            List<object> a = new List<object>();
            foreach (TaxTable t in list) { a.Add(t.ToJson()); }
            return JsonText.Write(a);
        }

        /// <summary>
        /// Same shape for the insurance tables, read back by ParseSi.
        /// </summary>
        public static string SiJson(IEnumerable<SiTable> list)
        {
            List<object> a = new List<object>();
            foreach (SiTable t in list) { a.Add(t.ToJson()); }
            return JsonText.Write(a);
        }

        public static List<TaxTable> ParseTax(string json)
        {
            // Null or blank text returns null, which From reads as keeping the built-ins.
            if (string.IsNullOrWhiteSpace(json)) { return null; }
            try
            {
                object root = JsonText.Parse(json.Trim());
                // A body that parses but is not a JSON list also returns null.
                List<object> a = root as List<object>;
                if (a == null) { return null; }
                List<TaxTable> outp = new List<TaxTable>();
                foreach (object o in a)
                {
                    TaxTable t = TaxTable.FromJson(o);
                    // Entries that TaxTable.FromJson rejects are dropped. So an empty "[]", or a
                    // list whose entries are all rejected, yields an empty list rather than null,
                    // and From then uses no tax tables at all.
                    if (t != null) { outp.Add(t); }
                }
                return outp;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Mirrors ParseTax for the insurance tables, with the same null cases and the same
        /// skipping of rejected entries.
        /// </summary>
        public static List<SiTable> ParseSi(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) { return null; }
            try
            {
                object root = JsonText.Parse(json.Trim());
                List<object> a = root as List<object>;
                if (a == null) { return null; }
                List<SiTable> outp = new List<SiTable>();
                foreach (object o in a)
                {
                    SiTable t = SiTable.FromJson(o);
                    if (t != null) { outp.Add(t); }
                }
                return outp;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Each kind is chosen on its own. A parsed list, even an empty one, replaces all built-ins
        /// of that kind, while a null from parsing keeps the country's defaults, so custom tax
        /// tables can sit beside default insurance tables. The defaults are built on every call,
        /// even when both lists replace them.
        /// </summary>
        public static RuleTables From(string taxJson, string siJson, string country)
        {
            RuleTables outp = Defaults(country);
            RuleTables joined = new RuleTables();
            List<TaxTable> tax = ParseTax(taxJson);
            List<SiTable> si = ParseSi(siJson);
            joined.Tax.AddRange(tax ?? outp.Tax);
            joined.Si.AddRange(si ?? outp.Si);
            return joined;
        }

        // A message when the body is given but is not a list of tables, or null otherwise.
        public static string InvalidTax(string json)
        {
            // Only a non-blank body that fails to parse gets a message. A blank body counts as
            // valid, since From then falls back to the built-ins.
            if (!string.IsNullOrWhiteSpace(json) && ParseTax(json) == null) { return "a JSON list of tax tables"; }
            return null;
        }

        /// <summary>
        /// Same check for the insurance tables, with its own message.
        /// </summary>
        public static string InvalidSi(string json)
        {
            if (!string.IsNullOrWhiteSpace(json) && ParseSi(json) == null) { return "a JSON list of insurance tables"; }
            return null;
        }
    }
}
