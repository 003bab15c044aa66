using System;

namespace ZalteRio
{
    /// <summary>How stock's running average cost moves.</summary>
    public static class Costs
    {
        /// <summary>The stock's new running average cost, from the units in hand and what
        /// the incoming batch cost. A sale or a stock take passes <b>made</b> as zero and
        /// costs nothing — the average only moves when stock is bought or brought back.</summary>
        public static long Averaged(long onHand, long cost, long made, long unitCost)
        {
            // A zero or negative incoming quantity leaves the average untouched, so returns and
            // stock takes must not reach the blend below.
            if (made <= 0) return cost;                 // a sale or a stock take — nothing changes
            // With nothing in hand, or no known cost yet, the batch's unit cost becomes the whole
            // average rather than being diluted by a zero.
            if (onHand <= 0 || cost <= 0) return unitCost;
            // Weighted blend in decimal to avoid long overflow: 10 on hand at 500 plus 5 bought at
            // 800 gives 9000/15 = 600; a midpoint rounds away from zero.
            return (long)Math.Round(((decimal)onHand * cost + (decimal)made * unitCost) / (onHand + made), MidpointRounding.AwayFromZero);
        }
    }
}
