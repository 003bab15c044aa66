using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Everything the rules need about one install.  Unknown is "not known", never
    /// "known and fine": <see cref="WeekSales"/> and <see cref="PriorSales"/> are
    /// <c>-1</c> until read.
    /// </summary>
    public sealed class RiskFacts
    {
        /// <summary>
        /// Strings default to "" and never null, so the rules can compare them without null checks.
        /// </summary>
        public string Tenant = "";
        public string Name = "";
        public string Flag = "";
        public string Status = "";
        public string ReadonlyReason = "";
        public string ReadonlySince = "";
        public string TrialUntil = "";
        public string PaidUntil = "";

        public string EmailState = "";

        public DateTime? Created;
        public DateTime? LastSale;
        public long Tills;
        public bool PaymentFailed;
        public DateTime? PaymentFailedOn;
        public DateTime? SupportLast;
        public long SupportCount;

        /// <summary>Sales in the recent period.  -1 when not known.</summary>
        public long WeekSales = -1;
        /// <summary>Sales in the period before that.  -1 when not known.</summary>
        public long PriorSales = -1;
    }

    /// <summary>One thing that made the shop at risk, with the numbers it ran on.</summary>
    public sealed class RiskReason
    {
        public string Code = "";
        /// <summary>yyyy-MM-dd, or "".</summary>
        public string Day = "";
        /// <summary>
        /// The points this reason adds to the result's Score.
        /// </summary>
        public int Points;
        public long N;
        public string Kind = "";
    }

    public sealed class RiskResult
    {
        public int Score;
        public readonly List<RiskReason> Reasons = new List<RiskReason>();

        /// <summary>
        /// At risk is decided by whether any reason exists, not by the score, so zero-point reasons
        /// still count.
        /// </summary>
        public bool AtRisk { get { return Reasons.Count > 0; } }
        /// <summary>
        /// Top is simply the first reason added, so the order of Reasons decides which one is
        /// shown.
        /// </summary>
        public RiskReason Top { get { return Reasons.Count > 0 ? Reasons[0] : null; } }

        public List<string> Codes()
        {
            var outList = new List<string>();
            foreach (RiskReason r in Reasons) outList.Add(r.Code);
            return outList;
        }
    }
}
