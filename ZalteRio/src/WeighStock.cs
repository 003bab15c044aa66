/*
 * Builds stock and refill reports for goods sold by weight or volume, and parses typed bulk
 * quantities. Report turns each weighed product into a row in its own unit and in kg or l, and
 * Totals adds those rows up. Refills prices each configured refill size alone and with each
 * container that can hold it. ParseBulk reads free text mixing pack counts and units into one
 * quantity in the product's unit. All unit handling goes through WeighUnits with the
 * configuration's custom units.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One weighed product in the stock report, in its own unit and in kg or l.</summary>
    public sealed class WeighStockRow
    {
        public Product Product;
        /// <summary>
        /// Stock in the product's unit; BaseQty is the same stock converted to BaseUnit and rounded
        /// to three places.
        /// </summary>
        public decimal Qty;
        public decimal BaseQty;
        /// <summary>
        /// Stock times cost, rounded by Money.Round.
        /// </summary>
        public decimal Value;
        /// <summary>
        /// Whole packs and the remainder; both stay zero when the product has no pack size.
        /// </summary>
        public decimal Packs;
        public decimal Loose;
        public bool Low;
        public string Unit = "";
        public string BaseUnit = "";
    }

    /// <summary>One refill size of a product, with the price of the fill alone and with each
    /// container that can hold it.</summary>
    public sealed class RefillRow
    {
        public Product Product;
        public decimal Size;
        /// <summary>
        /// Size times the product price, rounded; each WithContainer value adds that container
        /// product's price to it.
        /// </summary>
        public decimal Fill;
        public string Unit = "";
        public List<KeyValuePair<Container, decimal>> WithContainer = new List<KeyValuePair<Container, decimal>>();
    }

    public static class WeighStock
    {
        public static List<WeighStockRow> Report(IList<Product> products, WeighConfig cfg, int lowPercent)
        {
            List<WeighStockRow> rows = new List<WeighStockRow>();
            if (products == null) return rows;
            IList<WeighUnit> custom = cfg == null ? null : cfg.Units;
            foreach (Product p in products)
            {
                // Only weighed products whose unit resolves to mass or volume get a row; count and
                // unknown units are skipped.
                if (p == null || !p.ByWeight) continue;
                string unit = WeighEntry.ProductUnit(p, custom);
                WeighDim dim = WeighUnits.DimOf(unit, custom);
                if (dim != WeighDim.Mass && dim != WeighDim.Volume) continue;
                WeighStockRow row = new WeighStockRow();
                row.Product = p;
                row.Unit = unit;
                row.Qty = p.Stock;
                row.BaseUnit = dim == WeighDim.Mass ? "kg" : "l";
                decimal baseQty;
                WeighUnits.Convert(p.Stock, unit, row.BaseUnit, custom, out baseQty);
                row.BaseQty = WeighUnits.Round(baseQty);
                row.Value = Money.Round(p.Stock * p.Cost);
                if (p.UnitsPerPack > 0m)
                {
                    // Negative stock counts as zero. Example: stock 23.5 with 10 per pack gives 2
                    // packs and 3.5 loose.
                    row.Packs = Math.Floor(Math.Max(0m, p.Stock) / p.UnitsPerPack);
                    row.Loose = WeighUnits.Round(Math.Max(0m, p.Stock) - row.Packs * p.UnitsPerPack);
                }
                // The 0.0001 margin lets a double ratio that lands a hair above the threshold
                // still count as low; untracked products are never low.
                row.Low = p.Tracked && p.StockRatio * 100d <= lowPercent + 0.0001;
                rows.Add(row);
            }
            return rows;
        }

        public static void Totals(IList<WeighStockRow> rows, out decimal kg, out decimal litres, out decimal value)
        {
            kg = 0m;
            litres = 0m;
            value = 0m;
            foreach (WeighStockRow row in rows)
            {
                // Any row whose base unit is not kg is counted as litres.
                if (row.BaseUnit == "kg") kg += row.BaseQty;
                else litres += row.BaseQty;
                value += row.Value;
            }
        }

        /// <summary>Reads a typed bulk quantity such as "2 sacks + 3.5 kg" into the product's unit.
        /// A number without a unit is in the product's unit; a pack word counts whole packs.</summary>
        public static bool ParseBulk(string text, Product p, WeighItem item, IList<WeighUnit> custom, out decimal qty)
        {
            qty = 0m;
            if (p == null || Fmt.IsBlank(text)) return false;
            string productUnit = WeighEntry.ProductUnit(p, custom);
            // '+' only separates parts, so '2 sacks + 3.5 kg' becomes the parts (2, sacks) and
            // (3.5, kg).
            string t = text.Trim().Replace("+", " ");
            List<KeyValuePair<string, string>> parts = new List<KeyValuePair<string, string>>();
            int pos = 0;
            while (pos < t.Length)
            {
                while (pos < t.Length && char.IsWhiteSpace(t[pos])) pos++;
                int start = pos;
                while (pos < t.Length && IsNumberChar(t[pos])) pos++;
                string number = t.Substring(start, pos - start);
                while (pos < t.Length && char.IsWhiteSpace(t[pos])) pos++;
                int unitStart = pos;
                while (pos < t.Length && !char.IsDigit(t[pos]) && (t[pos] < '\u0660' || t[pos] > '\u0669')) pos++;
                string unit = t.Substring(unitStart, pos - unitStart).Trim();
                if (number.Length == 0) return false;
                parts.Add(new KeyValuePair<string, string>(number, unit));
            }
            if (parts.Count == 0) return false;
            decimal sum = 0m;
            foreach (KeyValuePair<string, string> part in parts)
            {
                // A value below zero, including the -1 fallback, rejects the whole text.
                decimal n = Fmt.ParseQty(part.Key, -1m);
                if (n < 0m) return false;
                string unit = part.Value;
                // Pack words count whole packs: with 25 per pack and product unit kg, the example
                // gives 2 × 25 + 3.5 = 53.5. A bare number is in the product unit, and any unit
                // that cannot convert fails the parse.
                if (unit.Length > 0 && IsPackWord(unit, item))
                {
                    if (p.UnitsPerPack <= 0m) return false;
                    sum += n * p.UnitsPerPack;
                }
                else
                {
                    decimal converted;
                    if (!WeighUnits.Convert(n, unit.Length == 0 ? productUnit : unit, productUnit, custom, out converted)) return false;
                    sum += converted;
                }
            }
            qty = WeighUnits.Round(sum);
            return true;
        }

        private static bool IsNumberChar(char c)
        {
            // Accepts ASCII digits, '.' and ',', Arabic-Indic digits and the Arabic decimal
            // separator U+066B.
            return char.IsDigit(c) || c == '.' || c == ',' || (c >= '\u0660' && c <= '\u0669') || c == '\u066B';
        }

        private static bool IsPackWord(string unit, WeighItem item)
        {
            // The item's own pack word matches ignoring case, with or without a trailing 's';
            // TrimEnd strips every trailing 's'.
            if (item != null && !Fmt.IsBlank(item.Pack)
                && (string.Equals(unit, item.Pack.Trim(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(unit.TrimEnd('s'), item.Pack.Trim(), StringComparison.OrdinalIgnoreCase)))
                return true;
            // Otherwise a fixed set of generic pack words is accepted, including three written in
            // Arabic script and compared exactly.
            return RecipeUnits.Canon(unit) == "pack"
                || string.Equals(unit.TrimEnd('s'), "sack", StringComparison.OrdinalIgnoreCase)
                || unit == "شوال"
                || unit == "جوال"
                || unit == "شيكارة";
        }

        public static List<RefillRow> Refills(IList<Product> products, WeighConfig cfg, Func<Product, decimal> priceOf)
        {
            List<RefillRow> rows = new List<RefillRow>();
            if (products == null || cfg == null) return rows;
            foreach (Product p in products)
            {
                // Only active products with at least one configured refill size appear.
                if (p == null || !p.Active) continue;
                WeighItem item = cfg.Item(p.Id);
                if (item.Refills.Count == 0) continue;
                string unit = WeighEntry.ProductUnit(p, cfg.Units);
                decimal price = priceOf != null ? priceOf(p) : p.Price;
                // Sorted on a copy so the configured list keeps its order; each product's rows
                // come out smallest size first.
                List<decimal> sizes = new List<decimal>(item.Refills);
                sizes.Sort();
                foreach (decimal size in sizes)
                {
                    RefillRow row = new RefillRow();
                    row.Product = p;
                    row.Size = size;
                    row.Unit = unit;
                    row.Fill = Money.Round(size * price);
                    foreach (Container container in cfg.Containers)
                    {
                        // Containers whose product id is blank or not found in the list are
                        // skipped.
                        Product containerProduct = Fmt.IsBlank(container.Pid) ? null : CartPricing.Find(products, container.Pid);
                        if (containerProduct == null) continue;
                        // A capacity of zero or less fits every size; otherwise it is converted to
                        // the product unit, with its own unit defaulting to that, and must be at
                        // least the refill size.
                        if (container.Capacity > 0m)
                        {
                            decimal capacity;
                            if (!WeighUnits.Convert(container.Capacity, Fmt.IsBlank(container.CapacityUnit) ? unit : container.CapacityUnit, unit, cfg.Units, out capacity) || capacity < size)
                                continue;
                        }
                        // Example: 0.5 kg at 8 per kg gives a fill of 4, and a container priced
                        // 1.5 gives 5.5; the sum is not rounded again.
                        row.WithContainer.Add(new KeyValuePair<Container, decimal>(container,
                            row.Fill + (priceOf != null ? priceOf(containerProduct) : containerProduct.Price)));
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
