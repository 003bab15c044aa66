namespace ZalteRio
{
    using System;
    using System.Collections.Generic;

    // One adjustment to an asset's schedule, in whole minor units, and the month it belongs to.
    public sealed class FaAdjust
    {
        public long Amount;
        public string Month = "";
    }

    // The basis of one asset, everything the schedule is computed from.
    public sealed class FaBasis
    {
        public long Cost;
        public long Salvage;
        public int Life = 60;                  // months
        public string Method = "sl";
        public int RateBp;                     // 0 = the method's default
        public DateTime Start;
        public long OpeningAccum;              // accumulated depreciation at the snapshot, minor
        public string OpeningMonth = "";
        public readonly List<FaAdjust> Adjust = new List<FaAdjust>();

        // The annual rate in basis points.
        public int Rate
        {
            // RateBp 0 falls back to the default for the life.
            get { return RateBp > 0 ? RateBp : FaKeys.DefaultRate(Life); }
        }

        // The input guard: the name of the first field that is out of range, or empty.
        public string Check()
        {
            if (Cost <= 0 || Cost > 100000000000000L) { return "cost"; }
            // Salvage must be under cost, so the depreciable amount is at least 1.
            if (Salvage < 0 || Salvage >= Cost) { return "salvage"; }
            if (Life < 1 || Life > 1200) { return "life"; }
            if (!FaKeys.KnownMethod(Method)) { return "method"; }
            if (RateBp < 0 || RateBp > 10000) { return "rate"; }
            if (Start.Year < 1990 || Start.Year > 2200) { return "start"; }
            // Opening depreciation can never exceed cost less salvage.
            if (OpeningAccum < 0 || OpeningAccum > Cost - Salvage) { return "opening_accum"; }
            // An opening month must parse and may not be earlier than the month before Start;
            // an opening balance needs a month.
            if (OpeningMonth.Length > 0)
            {
                DateTime om;
                // The opening month may be the month before Start at the earliest, for a snapshot
                // taken just before the start.
                if (!FaDates.TryMonth(OpeningMonth, out om)
                    || FaDates.Compare(OpeningMonth, FaDates.AddMonths(FaDates.Month(Start), -1)) < 0)
                {
                    return "opening_month";
                }
            }
            else if (OpeningAccum > 0)
            {
                // An opening balance with no month is refused, since the schedule could not place
                // it.
                return "opening_month";
            }
            return "";
        }
    }

    // One period of an asset's schedule.
    public sealed class FaRow
    {
        public decimal Fraction;
        public int FromDay;
        public int ToDay;
        public long Charge;
        public long Accum;
        public long Nbv;
        public long Adjust;
        public bool Opening;
        public string Month = "";
    }

    // What a disposal adds to the owner register, in whole minor units.
    public sealed class FaDisposalAmounts
    {
        public long DepDelta;
        public long AccumAt;
        public long CostTotal;
        public long AccumTotal;
        public long Nbv;
        public long Gain;               // negative is a loss
    }
}
