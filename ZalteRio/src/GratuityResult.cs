/*
 * Holds the figures, flags and assumption notes that one severance pay calculation produces, with
 * no logic of its own.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Outcome of a severance pay calculation.
    /// </summary>
    public sealed class GratuityResult
    {
        public int ServiceDays;
        public int UnpaidDays;
        public decimal Years;
        public decimal DailyWage;
        public long FirstFive;
        public long AfterFive;
        public long Uncapped;
        public long Cap;
        public long Amount;
        public bool Eligible;
        public bool Capped;
        public decimal YearsBefore;
        public long LegacyCut;
        /// <summary>
        /// PartPct starts at 100 and LegacyShare at 1. The readonly Assumptions list cannot be
        /// replaced, but entries can be added to it.
        /// </summary>
        public int PartPct = 100;
        public decimal LegacyShare = 1m;
        public readonly List<string> Assumptions = new List<string>();
    }
}
