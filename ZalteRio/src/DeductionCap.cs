using System;

namespace ZalteRio
{
    /// <summary>The deductions cap for a country.</summary>
    public sealed class DeductionCap
    {
        public decimal DedPct;      // cap on deductions + loan instalment
        public decimal LoanPct;     // cap on the loan instalment alone

        public static DeductionCap Of(string country)
        {
            // Null counts as EG; any country but AE gets the 25% / 10% caps.
            if ((country ?? "EG").ToUpperInvariant() == "AE")
                return new DeductionCap { DedPct = 50m, LoanPct = 50m };
            return new DeductionCap { DedPct = 25m, LoanPct = 10m };
        }
    }
}
