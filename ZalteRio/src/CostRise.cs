using System;

namespace ZalteRio
{
    // A supplier raising what we pay, measured against what we charge. Goods move, so the
    // margin has to too — or the till quietly stops making money while sales look fine.
    public static class CostRiseMath
    {
        // Margin % on the price we charge, ex VAT. Priced inc VAT that means stripping it
        // off; a VAT-free shop charges what it says. Zero when we charge nothing.
        public static decimal MarginPct(decimal price, decimal cost, decimal vatPct, bool vatAdded)
        {
            if (price <= 0m)
            {
                return 0m;
            }
            var exVat = RecipeReports.ExVat(price, vatPct, vatAdded);
            if (exVat <= 0m)
            {
                return 0m;
            }
            // Rounded to one place, half away from zero: 9.00 ex VAT against a cost of 6.00 gives
            // 33.3.
            return Math.Round((exVat - cost) * 100m / exVat, 1, MidpointRounding.AwayFromZero);
        }

        // % the cost rose by. Nought when it fell or did not move — a cost falling is not
        // something to act on, and dividing by a zero cost means a first-time buy.
        public static decimal RisePct(decimal prevCost, decimal newCost)
        {
            if (prevCost <= 0m || newCost <= prevCost)
            {
                return 0m;
            }
            // A cost going from 4.00 to 4.50 is a rise of 12.5.
            return Math.Round((newCost - prevCost) * 100m / prevCost, 1, MidpointRounding.AwayFromZero);
        }

        // Price up to a sensible step — never down, never below what we have.
        public static decimal RoundUp(decimal price, decimal step)
        {
            if (price <= 0m)
            {
                return 0m;
            }
            if (step <= 0m)
            {
                return Money.Round(price);
            }
            // Rounds up to the next whole step: 2.31 with a step of 0.25 becomes 2.50, and a price
            // already on a step stays where it is.
            return Money.Round(Math.Ceiling(price / step) * step);
        }

        // What to charge now to keep the same margin at the new cost: cost that is M% of
        // the price leaves (1−M%) as margin, so price = cost / (1 − M%). Nought when there
        // is no cost or the margin is 100% or more — the sum has no answer then.
        public static decimal KeepMargin(decimal cost, decimal marginPct, decimal vatPct, bool vatAdded, decimal step)
        {
            if (cost <= 0m || marginPct >= 100m)
            {
                return 0m;
            }
            // At a cost of 6.00 and a 40% margin this gives 6.00 / 0.60 = 10.00 ex VAT.
            var exVat = cost / (1m - marginPct / 100m);
            // A price that includes VAT has to carry it as well; when VAT is added at the
            // till, the ex-VAT figure is the price.
            var inc = vatPct > 0m && !vatAdded ? exVat * (100m + vatPct) / 100m : exVat;
            return RoundUp(inc, step);
        }

        /// <summary>
        /// Returns null when no threshold is set or the rise falls short of it, so a null result
        /// means there is nothing to report.
        /// </summary>
        public static CostRise Check(decimal prevCost, decimal newCost, decimal price, decimal vatPct, bool vatAdded,
                                     int risePct, int floorPct, decimal step)
        {
            if (risePct <= 0)
            {
                return null;
            }
            var rise = RisePct(prevCost, newCost);
            // The threshold is a whole percentage compared against a rise with one decimal place,
            // so a 9.95 rise does not pass a threshold of 10.
            if (rise <= 0m || rise < risePct)
            {
                return null;
            }
            var result = new CostRise
            {
                PrevCost = prevCost,
                NewCost = newCost,
                Price = price,
                RisePct = rise,
                FloorPct = Math.Max(0, floorPct)
            };
            result.PrevMarginPct = MarginPct(price, prevCost, vatPct, vatAdded);
            result.MarginPct = MarginPct(price, newCost, vatPct, vatAdded);
            // The suggestion keeps the margin the old cost gave at the current price, not the
            // floor, so a line can get a suggestion without being squeezed.
            result.SuggestedPrice = price > 0m ? KeepMargin(newCost, result.PrevMarginPct, vatPct, vatAdded, step) : 0m;
            if (result.SuggestedPrice > 0m && result.SuggestedPrice <= price)
            {
                // Already carrying enough to cover the new cost — nothing to put up.
                result.SuggestedPrice = 0m;
            }
            // A floor of zero or below switches the squeezed flag off, and so does a line with no
            // price.
            result.Squeezed = floorPct > 0 && price > 0m && result.MarginPct < floorPct;
            return result;
        }

        // True when a sale of this much would be below margin. A free-price line on a shop
        // that does not track margin is never under — there is nothing to be under.
        public static bool Under(decimal price, decimal cost, decimal vatPct, bool vatAdded, int floorPct)
        {
            return floorPct > 0 && price > 0m && MarginPct(price, cost, vatPct, vatAdded) < floorPct;
        }
    }

    // What CostRiseMath.Check found: the cost change, the margin before and after, and the price to keep it.
    public sealed class CostRise
    {
        public decimal PrevCost, NewCost, Price, RisePct, PrevMarginPct, MarginPct, SuggestedPrice;
        public int FloorPct;
        public bool Squeezed;
        public bool NoPrice { get { return Price <= 0m; } }
    }

    // A buy that pushed the margin below the floor — a decision to price up, taken when the goods arrive.
    public sealed class SqueezedLine
    {
        public string Pid = "";
        public string Name = "";
        public string Branch = "";
        public System.DateTimeOffset At;
        public decimal PrevCost;
        public decimal Cost;
        public decimal Price;
        public decimal SuggestedPrice;
        public decimal MarginPct;
        public int FloorPct;
        public bool Resolved;
    }
}
