using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    /// <summary>Pipeline stages. A small closed set rather than the ten-odd labels an enterprise
    /// tool would offer.</summary>
    public static class CrmStages
    {
        public const string Lead = "lead";
        public const string Contacted = "contacted";
        public const string Quote = "quote";
        public const string Won = "won";
        public const string Lost = "lost";

        public static readonly string[] All = { Lead, Contacted, Quote, Won, Lost };
        public static readonly string[] Open = { Lead, Contacted, Quote };

        public static bool Known(string s) => Array.IndexOf(All, s ?? "") >= 0;
        public static bool IsOpen(string s) => Array.IndexOf(Open, s ?? "") >= 0;

        /// <summary>A deal may move between any two different known stages.</summary>
        public static bool CanMove(string from, string to) => Known(from) && Known(to) && from != to;

        /// <summary>The natural next stage for a given one, for the one-tap advance. Won and lost
        /// have no next.</summary>
        public static string Next(string s)
        {
            switch (s)
            {
                case Lead: return Contacted;
                case Contacted: return Quote;
                case Quote: return Won;
                default: return "";
            }
        }
    }

    /// <summary>Counts and values by stage, the win rate and the average time to win. Computed
    /// over current records rather than every stage change ever written.</summary>
    public sealed class CrmConversion
    {
        public readonly Dictionary<string, int> Count =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, long> Value =
            new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>Won over decided, in basis points. Decided rather than total, so open deals
        /// do not dilute the figure.</summary>
        public long WinRateBp;

        /// <summary>Average days from creation to close over the won deals that carry both
        /// dates.</summary>
        public int AvgDaysToWin;

        public static CrmConversion Of(IEnumerable<(string Stage, long Value, DateTime Created, DateTime Closed)> deals)
        {
            var c = new CrmConversion();
            // Every stage starts at zero, so callers can index any known stage even when it has no
            // deals.
            foreach (var s in CrmStages.All) { c.Count[s] = 0; c.Value[s] = 0; }
            int days = 0, counted = 0;
            foreach (var d in deals)
            {
                // Unknown stages are ignored in the counts and in the win rate.
                if (!CrmStages.Known(d.Stage)) { continue; }
                c.Count[d.Stage]++;
                c.Value[d.Stage] += d.Value;
                if (d.Stage == CrmStages.Won && d.Closed != DateTime.MinValue && d.Created != DateTime.MinValue)
                {
                    counted++;
                    // Close dates that fall before the creation date count as 0 days rather than
                    // reducing the sum.
                    days += Math.Max(0, (int)(d.Closed - d.Created).TotalDays);
                }
            }
            int won = c.Count[CrmStages.Won], lost = c.Count[CrmStages.Lost];
            // The rate is in basis points: 3 won and 1 lost gives 7500. Decimal arithmetic avoids
            // floating-point rounding at the midpoint.
            c.WinRateBp = won + lost == 0 ? 0 : (long)Math.Round(won * 10000m / (won + lost), MidpointRounding.AwayFromZero);
            // Example: 3 won deals with a total of 10 days give 3.33, which rounds to 3.
            c.AvgDaysToWin = counted == 0 ? 0 : (int)Math.Round((double)days / counted, MidpointRounding.AwayFromZero);
            return c;
        }
    }
}
