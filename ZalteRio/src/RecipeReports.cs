using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// How much of each ingredient the shift used, against what was counted.
    /// </summary>
    public sealed class UsageRow
    {
        public Product Product;
        public decimal Sold;
        public decimal Prepared;   // taken out of stock to make a partial
        public decimal Produced;   // made in the kitchen and put back
        public decimal Waste;
        public decimal Received;
        public decimal Variance;   // what stock takes found above or below
        public bool HasStockTake;

        /// <summary>What was used: sold, prepared and wasted, less what stock takes found above.</summary>
        public decimal Actual { get { return Sold + Prepared + Waste - Variance; }}

        /// <summary>The ingredients the sales used, valued at what they cost today.</summary>
        public decimal UsedValue
        {
            // Valued at today's cost, not the cost at the time of the movement. Produced stock is
            // not counted as used.
            get { return Product == null ? 0m : Money.Round((Sold + Prepared) * Product.Cost); }
        }

        /// <summary>The waste, valued at what the ingredients cost today.</summary>
        public decimal WasteValue
        {
            get { return Product == null ? 0m : Money.Round(Waste * Product.Cost); }
        }
    }

    /// <summary>The waste of one product for one reason.</summary>
    public sealed class WasteRow
    {
        public Product Product;
        public int Count;
        public decimal Qty;
        public decimal Value;
        public string Reason = "";
    }

    /// <summary>
    /// What the department is doing, after what it cost to make.
    ///
    /// The price is compared to the cost TODAY.  Selling below it is shown as such; nothing is
    /// marked up for it.
    /// </summary>
    public sealed class FoodCostRow
    {
        public Product Product;
        public decimal Price;          // sold price, including tax
        public decimal PriceExVat;
        public decimal Cost;

        /// <summary>
        /// The percentage uses the price without VAT, so tax does not lower the food cost.
        /// </summary>
        public decimal Percent { get { return Recipes.FoodCostPercent(Cost, PriceExVat); }}
        public decimal Margin { get { return PriceExVat - Cost; }}
    }

    /// <summary>Reports over stock movements and recipes.</summary>
    public static class RecipeReports
    {
        /// <summary>One row per ingredient that took part in anything in the range.</summary>
        public static List<UsageRow> Usage(IEnumerable<Movement> movements, IList<Product> products,
                                           bool keepEmpty)
        {
            var byId = new Dictionary<string, UsageRow>();
            var rows = new List<UsageRow>();
            // Every ingredient gets a row first, so ones with no movements still show when
            // keepEmpty is set.
            foreach (var p in Recipes.Ingredients(products))
            {
                var r = new UsageRow { Product = p };
                byId[p.Id] = r;
                rows.Add(r);
            }

            if (movements != null)
            {
                foreach (var m in movements)
                {
                    if (m == null) continue;
                    UsageRow row;
                    // Movements of products that are not ingredients are skipped.
                    if (!byId.TryGetValue(m.ProductId, out row)) continue;
                    switch (m.Kind)
                    {
                        case "sale":
                        case "void":
                        case "return":
                            // Sale deltas are negative, so negating counts them as used. A
                            // return's positive delta lowers Sold again, and void is handled the
                            // same way.
                            row.Sold += -m.Delta;
                            break;
                        case "prepare":
                            // Making a partial uses stock; putting it back makes some.
                            if (m.Delta < 0) row.Prepared += -m.Delta;
                            else row.Produced += m.Delta;
                            break;
                        case "waste":
                            row.Waste += -m.Delta;
                            break;
                        case "receive":
                        case "transfer_in":
                            row.Received += m.Delta;
                            break;
                        case "stocktake":
                            // Variance keeps its sign: above zero means the count found more than
                            // expected.
                            row.Variance += m.Delta;
                            row.HasStockTake = true;
                            break;
                    }
                }
            }

            if (keepEmpty) return rows;
            var kept = new List<UsageRow>();
            foreach (var r in rows)
                if (r.Sold != 0m || r.Prepared != 0m || r.Produced != 0m || r.Waste != 0m
                    || r.Received != 0m || r.HasStockTake) kept.Add(r);
            return kept;
        }

        /// <summary>One row per product and waste reason, valued at what the product costs today.</summary>
        public static List<WasteRow> WasteByReason(IEnumerable<Movement> movements, IList<Product> products)
        {
            var byKey = new Dictionary<string, WasteRow>();
            var rows = new List<WasteRow>();
            if (movements == null) return rows;
            foreach (var m in movements)
            {
                if (m == null || m.Kind != "waste") continue;
                var p = CartPricing.Find(products, m.ProductId);
                if (p == null) continue;
                var reason = Waste.ReasonOf(m);
                var key = p.Id + "|" + reason;
                WasteRow row;
                if (!byKey.TryGetValue(key, out row))
                {
                    row = new WasteRow { Product = p, Reason = reason };
                    byKey[key] = row;
                    rows.Add(row);
                }
                row.Count++;
                row.Qty += -m.Delta;
                // The value is recomputed from the running quantity each time, not summed per
                // movement, so rounding happens only once.
                row.Value = Money.Round(row.Qty * p.Cost);
            }
            return rows;
        }

        public static List<FoodCostRow> FoodCost(IList<Product> products)
        {
            return FoodCost(products, 0m, false);
        }

        /// <summary>The VAT from the settings - a sold price may include it and an ingredient's does not.</summary>
        public static List<FoodCostRow> FoodCost(IList<Product> products, ISettings settings)
        {
            // A VAT setting that cannot be parsed is taken as 0, which leaves prices unchanged.
            var vat = settings == null ? 0m : Fmt.ParseMoney(settings.Get("vat_percent", "0"), 0m);
            return FoodCost(products, vat, settings != null && Rates.VatAdded(settings));
        }

        public static List<FoodCostRow> FoodCost(IList<Product> products, decimal vatPercent, bool vatAdded)
        {
            var rows = new List<FoodCostRow>();
            if (products == null) return rows;
            foreach (var p in products)
            {
                // Inactive products and products without a recipe are left out.
                if (!p.Active || !Recipes.HasRecipe(p)) continue;
                var row = new FoodCostRow();
                row.Product = p;
                row.Price = p.Price;
                row.PriceExVat = ExVat(p.Price, vatPercent, vatAdded);
                row.Cost = Recipes.CostOf(products, p);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The sold price with no VAT in it - the cost percentage is worked out on this, because
        /// the cost of an ingredient is not taxed and the sold price may be.
        /// </summary>
        public static decimal ExVat(decimal price, decimal vatPercent, bool vatAdded)
        {
            // When VAT is added on top, the shelf price already excludes it. Example: 114 at 14%
            // gives 114 × 100 / 114 = 100.
            if (vatPercent <= 0 || vatAdded) return price;
            return Money.Round(price * 100m / (100m + vatPercent));
        }

        /// <summary>True when the movement's day lies from one date to the other, both included.</summary>
        public static bool InRange(Movement m, DateTime from, DateTime to)
        {
            DateTimeOffset at;
            if (m == null || !m.Stamp.TryAt(out at)) return false;
            // The movement's own offset decides the day, with no conversion to local time. from
            // and to count only by date.
            var day = at.DateTime.Date;
            return day >= from.Date && day <= to.Date;
        }
    }
}
