using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    /// <summary>Lapse that is unusual <i>for this customer</i> rather than past a calendar number:
    /// someone who buys every two weeks is gone at a month, someone who buys twice a year is not.
    /// The pace is the customer's own median gap between purchase days; with fewer than three
    /// purchase days there is no pace to know, and nobody is flagged.</summary>
    public static class CrmChurn
    {
        /// <summary>Median days between a customer's purchase days, 0 until there are three.</summary>
        public static int UsualGap(CrmFacts f)
        {
            // Several sales on one day count as a single purchase day, so a busy day does not
            // shrink the gap to zero.
            var days = f.Purchases.Where(p => !p.Return).Select(p => p.Day).Distinct().OrderBy(d => d).ToList();
            if (days.Count < 3) { return 0; }
            var gaps = new List<int>();
            for (int i = 1; i < days.Count; i++) { gaps.Add((int)(days[i] - days[i - 1]).TotalDays); }
            gaps.Sort();
            // With an even number of gaps this takes the upper middle. Days 1, 3, 10 and 11 give
            // sorted gaps 1, 2 and 7, so the result is 2. The floor of 1 guards against whole-day
            // gaps that truncate to 0.
            return Math.Max(1, gaps[gaps.Count / 2]);
        }

        public static bool AtRisk(CrmFacts f, DateTime today)
        {
            int gap = UsualGap(f);
            // Twice her usual gap, and never before two weeks.
            return gap > 0 && (today - f.Last).TotalDays > Math.Max(14, gap * 2);
        }

        /// <summary>Who to look at first: those her own pattern says have left, biggest spend
        /// over the last year first.</summary>
        public static List<CrmFacts> List(IEnumerable<CrmFacts> all, DateTime today, int top)
        {
            var from = today.AddDays(-365);
            // Spend over the last year only orders the list and does not affect who is flagged.
            // Cid breaks ties so the order stays stable.
            return all.Where(f => AtRisk(f, today))
                .OrderByDescending(f => f.SpentSince(from)).ThenBy(f => f.Cid, StringComparer.Ordinal)
                .Take(top).ToList();
        }
    }
}
