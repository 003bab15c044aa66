using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalteRio.Consolidation
{
    /// <summary>
    /// Running group figures in integer minor units; every field is combined the same way, so a new
    /// field must be added to Of and Add too.
    /// </summary>
    public sealed class GroupTotals
    {
        public long Sales, Revenue, Cost, Profit, Vat, Receipts, CashSales, StockValue, Drawers, Receivables, Payables;

        /// <summary>
        /// Profit share of revenue to one decimal place, half away from zero; zero revenue gives 0
        /// rather than a division error. Example: profit 1234, revenue 5000 gives 24.7.
        /// </summary>
        public decimal MarginPct =>
            Revenue == 0 ? 0m : decimal.Round(Profit * 100m / Revenue, 1, MidpointRounding.AwayFromZero);

        public static GroupTotals Of(EntityFigures f) => new GroupTotals
        {
            Sales = f.Sales, Revenue = f.Revenue, Cost = f.Cost, Profit = f.Profit, Vat = f.Vat,
            Receipts = f.Receipts, CashSales = f.CashSales, StockValue = f.StockValue, Drawers = f.Drawers,
            Receivables = f.Receivables, Payables = f.Payables,
        };

        /// <summary>
        /// sign -1 subtracts, which is how eliminations come off the sum; checked makes an overflow
        /// throw instead of wrapping.
        /// </summary>
        public void Add(GroupTotals o, int sign = 1)
        {
            Sales = checked(Sales + sign * o.Sales); Revenue = checked(Revenue + sign * o.Revenue);
            Cost = checked(Cost + sign * o.Cost); Profit = checked(Profit + sign * o.Profit);
            Vat = checked(Vat + sign * o.Vat); Receipts = checked(Receipts + sign * o.Receipts);
            CashSales = checked(CashSales + sign * o.CashSales); StockValue = checked(StockValue + sign * o.StockValue);
            Drawers = checked(Drawers + sign * o.Drawers); Receivables = checked(Receivables + sign * o.Receivables);
            Payables = checked(Payables + sign * o.Payables);
        }
    }

    public sealed class GroupLine
    {
        public string Tenant = "", Name = "", Currency = "";
        public decimal Rate = 1m;
        public bool NoRate, Missing;
        public EntityFigures Own, InGroup;
        public GroupTotals Totals;
    }

    public sealed class Consolidated
    {
        public readonly List<GroupLine> Lines = new List<GroupLine>();
        public GroupTotals Sum = new GroupTotals();
        public GroupTotals Eliminations = new GroupTotals();
        public GroupTotals Total = new GroupTotals();
        public long IcUnmatched, Unrealised;
        public readonly List<string> NoRate = new List<string>(), Missing = new List<string>();
        public string Currency = "";
    }

    /// <summary>
    /// Group math in integer minor units, rounded half away from zero. An entity without a usable
    /// rate is excluded with a reason rather than summed or divided by.
    /// </summary>
    public static class GroupMath
    {
        /// <summary>
        /// One entity's minor units restated in the group currency. An identity rate returns the
        /// figure unchanged.
        /// </summary>
        public static long Convert(long minor, decimal rate)
        {
            // Skipping the decimal round-trip keeps same-currency figures exactly as recorded.
            if (rate == 1m) return minor;
            // Example: 1005 minor at rate 1.5 is 1507.5, which rounds to 1508.
            return (long)Math.Round(minor * rate, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>Settings form → decimal, invariant culture. Zero, out-of-range or garbage is
        /// "no rate".</summary>
        public static decimal ParseRate(string s)
        {
            // Invariant culture, so "1,5" is not read as 1.5 under a comma-decimal locale.
            if (!decimal.TryParse((s ?? "").Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture,
                out var v)) return 0m;
            // Returning 0 makes a bad rate look exactly like no rate, so Consolidate excludes the
            // entity.
            if (v <= 0m || v > 1000000m) return 0m;
            // Six decimal places keep stored rates stable. Example: 0.12345675 becomes 0.123457.
            return Math.Round(v, 6, MidpointRounding.AwayFromZero);
        }

        /// <summary>Sums the entities in the group currency and eliminates intercompany figures.</summary>
        public static Consolidated Consolidate(IList<EntityFigures> entities, string currency,
            IDictionary<string, decimal> rates)
        {
            var c = new Consolidated { Currency = currency ?? "" };
            foreach (var f in entities)
            {
                var l = new GroupLine
                {
                    Tenant = f.Tenant, Name = f.Name, Currency = f.Currency,
                    Own = f, Missing = f.Missing,
                };
                c.Lines.Add(l);
                // A line is recorded for every entity, so a missing one still shows in the report
                // but adds nothing to the totals.
                if (f.Missing) { c.Missing.Add(f.Tenant); continue; }

                var same = SameCurrency(f.Currency, c.Currency);
                var rate = 1m;
                if (!same)
                {
                    // Only a positive rate counts. An absent or non-positive rate excludes the
                    // whole entity rather than converting at 1.
                    if (rates == null || !rates.TryGetValue(f.Tenant, out var r) || r <= 0m)
                        { l.NoRate = true; c.NoRate.Add(f.Tenant); continue; }      // excluded, reasoned
                    rate = r;
                }
                l.Rate = rate;
                // Everything after this point, eliminations included, is in the group currency.
                var g = f.Scaled(rate);
                l.InGroup = g;
                l.Totals = GroupTotals.Of(g);
                c.Sum.Add(l.Totals);

                // Elimination: intercompany sales and revenue come out whole, cost less the unrealised
                // margin; the unrealised margin comes off profit and stock.
                c.Eliminations.Sales = checked(c.Eliminations.Sales + g.IcSalesGross);
                c.Eliminations.Revenue = checked(c.Eliminations.Revenue + g.IcSales);
                // Cost comes out less the unrealised margin, so removing revenue and cost together
                // takes exactly that margin off profit.
                c.Eliminations.Cost = checked(c.Eliminations.Cost + g.IcSales - g.IcUnrealised);
                c.Eliminations.Profit = checked(c.Eliminations.Profit + g.IcUnrealised);
                c.Eliminations.StockValue = checked(c.Eliminations.StockValue + g.IcUnrealised);
                // The receivable/payable intercompany pair nets to zero in the consolidated books.
                c.Eliminations.Receivables = checked(c.Eliminations.Receivables + g.IcReceivables);
                c.Eliminations.Payables = checked(c.Eliminations.Payables + g.IcPayables);
                // …and the cash that moved to meet it is one group, not two.
                c.Eliminations.Receipts = checked(c.Eliminations.Receipts + g.IcReceipts);

                // Intercompany sales not matched by intercompany purchases.
                c.IcUnmatched = checked(c.IcUnmatched + g.IcSales - g.IcPurchases);
                // Reported separately so the stock held back from profit can be shown.
                c.Unrealised = checked(c.Unrealised + g.IcUnrealised);
            }
            // Total is Sum minus Eliminations. Sum is added first; the order does not change the
            // result, but an overflow would throw on a different step.
            c.Total.Add(c.Sum, 1);
            c.Total.Add(c.Eliminations, -1);
            return c;
        }

        /// <summary>Currency equality as a tenant row might record it.</summary>
        public static bool SameCurrency(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Intercompany margin still held in the buyer's stock, keyed by product id. Qty and stock
        /// counts are thousandths; the held quantity is capped at the quantity sold across.
        /// </summary>
        public sealed class IcLine { public string Pid = ""; public long Qty, UnitPrice, UnitCost; }
        public static long Unrealised(IEnumerable<IcLine> lines, IDictionary<string, long> buyerStock)
        {
            // Keys are case-sensitive, so "A1" and "a1" are different products.
            var qty = new Dictionary<string, long>(StringComparer.Ordinal);
            var gp = new Dictionary<string, long>(StringComparer.Ordinal);     // markup minor
            foreach (var l in lines ?? Array.Empty<IcLine>())
            {
                // Lines that are null, have no quantity or have no product id are skipped, not
                // rejected.
                if (l == null || l.Qty <= 0 || string.IsNullOrEmpty(l.Pid)) continue;
                qty.TryGetValue(l.Pid, out var q); qty[l.Pid] = checked(q + l.Qty);
                // The margin is rounded per line before summing, which matches how line totals are
                // computed elsewhere.
                gp.TryGetValue(l.Pid, out var m); gp[l.Pid] = checked(m + Line(l.Qty, l.UnitPrice - l.UnitCost));
            }
            long u = 0;
            foreach (var kv in qty)
            {
                if (buyerStock == null || !buyerStock.TryGetValue(kv.Key, out var held)) held = 0;
                // Stock above the quantity sold across came from elsewhere, and negative stock
                // counts as none held.
                var heldQty = Math.Max(0L, Math.Min(held, kv.Value));          // cap, never negative
                var pgm = gp[kv.Key];
                // A product sold across at or below cost adds nothing, so there is no negative
                // unrealised margin.
                if (heldQty <= 0 || pgm <= 0) continue;                        // nets negative: not added
                // Margin scaled to the share still held. Example: margin 900 over 3000 sold with
                // 1000 held gives 300.
                u = checked(u + (long)Math.Round(
                    (decimal)pgm * heldQty / kv.Value, 0, MidpointRounding.AwayFromZero));
            }
            return u;
        }

        /// <summary>qty thousandths × unit minor → line minor, rounded half away from zero per line.</summary>
        public static long Line(long qtyThousandths, long unitMinor) =>
            (long)Math.Round((decimal)qtyThousandths * unitMinor / 1000m, 0, MidpointRounding.AwayFromZero);

        /// <summary>Pace to date for an evenly spread monthly budget: ONE rounding, on the month
        /// budget × elapsed days ÷ days in the month, half away from zero.</summary>
        public static long BudgetToDate(long monthBudget, DateTime day)
        {
            // A zero or negative budget has no pace and is never reported as a shortfall.
            if (monthBudget <= 0) return 0;
            var days = DateTime.DaysInMonth(day.Year, day.Month);
            // Example: budget 31000 on day 10 of a 31-day month gives 10000.
            return (long)Math.Round((decimal)monthBudget * day.Day / days, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>Entities below pace, worst shortfall share first. Deterministic on ties (name).</summary>
        public static List<KeyValuePair<EntityFigures, long>> BelowBudget(IEnumerable<EntityFigures> monthToDate, DateTime today)
        {
            var comp = StringComparer.Ordinal;
            var gaps = new List<KeyValuePair<EntityFigures, long>>();
            foreach (var mtd in monthToDate)
            {
                if (mtd == null || mtd.Missing || mtd.Budget <= 0) continue;
                var gap = BudgetToDate(mtd.Budget, today) - mtd.Revenue;
                if (gap > 0) gaps.Add(new KeyValuePair<EntityFigures, long>(mtd, gap));
            }
            // Ranked by shortfall as a share of pace, not as an amount; Math.Max guards against
            // dividing by zero when the pace rounds to 0.
            return gaps.OrderByDescending(x => (decimal)x.Value / Math.Max(1, BudgetToDate(x.Key.Budget, today)))
                       .ThenBy(x => x.Key.Name, comp).ToList();
        }
    }

    public static class GroupModule
    {
        public const string Id = "consolidation";
        public const int Order = 220;
        public const string Icon = "reports";

        public static readonly string[] PlanKeys = new[] { "group" };
        public static readonly string[] Includes =
            new[] { "grp_inc_dashboard", "grp_inc_statements", "grp_inc_transfers", "grp_inc_shared" };
        public static readonly string[] Pages = new[] { "/group", "/group/view", "/group/manage", "/group/transfers" };
    }
}
