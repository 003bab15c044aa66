/*
 * Turns one shop's input into slow-stock rows, each valued at cost and tagged with the actions
 * that fit it, and turns those rows and the cost-rise results into localized alert text and a
 * report section. SlowStockMath.Rows keeps the products ReorderMath.Considered accepts and asks
 * ReorderMath.Dead which of them are slow over the given days. For each slow product it adds the
 * price, whole days since the last sale, the quantity on order and the supplier of the latest
 * recent delivery, then Fill picks the actions. StockAlertText reads SlowRow, CostRise and
 * SqueezedLine objects and looks up every piece of wording through T, so the rows have to be
 * filled before any text is built.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    // Stock lying in a back room that earns no interest. Reorder money lives against what
    // is on the shelf and what is on order — this is the same figure for the goods that
    // are already bought, which is the larger sum and usually the one nobody tots up.
    public sealed class SlowRow
    {
        public string Pid = "";
        public string Name = "";
        public string Category = "";
        public decimal Stock;
        public decimal Cost;
        public decimal Price;
        /// <summary>
        /// DateTime.MinValue stands for "no sale known"; Rows copies it from the dead entry, and
        /// Since checks for it before printing a date.
        /// </summary>
        public DateTime LastSale = DateTime.MinValue;
        /// <summary>
        /// Stays -1 unless Rows finds a real last sale, and Since treats any negative value as "no
        /// sale in the window".
        /// </summary>
        public int DaysSince = -1;
        public decimal OnOrder;
        public string SupplierId = "";
        public string SupplierName = "";
        /// <summary>
        /// Filled by Fill, which clears it first. The list object itself never changes, so code
        /// holding a reference to it sees each refill.
        /// </summary>
        public readonly List<string> Actions = new List<string>();

        /// <summary>
        /// Stock times unit cost, rounded per row by Money.Round. Total, SlowSection and SlowBlock
        /// add up these rounded figures, so a total is a sum of rounded rows, not one rounding of
        /// the whole.
        /// </summary>
        public decimal Value
        {
            get { return Money.Round(Stock * Cost); }
        }
    }

    public static class SlowStockMath
    {
        /// <summary>
        /// Each action key is also the suffix of its wording key: StockAlertText.Action looks up
        /// "sta_act_" plus this value.
        /// </summary>
        public const string ActDiscount = "discount";
        public const string ActBundle = "bundle";
        public const string ActReturn = "return";
        public const string ActStop = "stop";

        // How far back a delivery still names the supplier a return could go to.
        public const int ReturnDays = 90;

        /// <summary>
        /// In the same order Fill adds them: discount, bundle, return, stop.
        /// </summary>
        public static readonly string[] Actions = { ActDiscount, ActBundle, ActReturn, ActStop };

        // Discounting below cost gives the margin away on goods that did not move; only
        // offered when the price cover actually shows in hand.
        public const decimal DiscountRoom = 1.15m;

        /// <summary>
        /// A null input gives an empty list. The days value is passed through to ReorderMath.Dead,
        /// and the rows come out in the order Dead yields them.
        /// </summary>
        public static List<SlowRow> Rows(RstInput x, int days, DateTime today, decimal vatPct, bool vatAdded)
        {
            var rows = new List<SlowRow>();
            if (x == null)
            {
                return rows;
            }
            // Every id that some product names as its Parent is collected before any product is
            // judged, because Considered receives the whole set.
            var parents = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in x.Products)
            {
                if (p != null && !Fmt.IsBlank(p.Parent))
                {
                    parents.Add(p.Parent);
                }
            }
            var products = new List<Product>();
            // Holds only products that passed Considered. A dead entry whose Pid is missing here
            // is skipped below, so Price always comes from a considered product.
            var byId = new Dictionary<string, Product>(StringComparer.Ordinal);
            foreach (var p in x.Products)
            {
                if (ReorderMath.Considered(p, parents))
                {
                    products.Add(p);
                    byId[p.Id] = p;
                }
            }
            // The latest receipt that named a supplier, so the return can be addressed —
            // goods brought in without one mean only "ask".
            var lastSupplier = new Dictionary<string, RstDelivery>(StringComparer.Ordinal);
            // Cut-off for supplier lookup: a delivery whose date falls before today minus
            // ReturnDays, or which has no supplier id, is ignored.
            var since = today.AddDays(-ReturnDays);
            foreach (var d in x.Deliveries)
            {
                if (Fmt.IsBlank(d.SupplierId) || d.Time.Date < since)
                {
                    continue;
                }
                RstDelivery cur;
                // A strictly later delivery replaces the stored one. On equal times the first one
                // seen stays.
                if (!lastSupplier.TryGetValue(d.Pid, out cur) || d.Time > cur.Time)
                {
                    lastSupplier[d.Pid] = d;
                }
            }
            foreach (var dead in ReorderMath.Dead(products, x.History, today, days))
            {
                Product p;
                if (!byId.TryGetValue(dead.Pid, out p))
                {
                    continue;
                }
                var row = new SlowRow
                {
                    Pid = dead.Pid,
                    Name = dead.Name,
                    Category = dead.Category,
                    Stock = dead.Stock,
                    Cost = dead.Cost,
                    Price = p.Price,
                    LastSale = dead.LastSale
                };
                // Only a real last sale gets a day count; otherwise DaysSince keeps its -1.
                if (dead.LastSale > DateTime.MinValue)
                {
                    // Whole days, never negative — a clock a few minutes out says zero.
                    row.DaysSince = Math.Max(0, (int)(today.Date - dead.LastSale.Date).TotalDays);
                }
                decimal onOrder;
                // The on-order map may be null or lack the product. Then OnOrder stays 0, and Fill
                // will not offer "stop".
                if (x.OnOrder != null && x.OnOrder.TryGetValue(dead.Pid, out onOrder))
                {
                    row.OnOrder = onOrder;
                }
                RstDelivery d0;
                if (lastSupplier.TryGetValue(dead.Pid, out d0))
                {
                    row.SupplierId = d0.SupplierId;
                    row.SupplierName = d0.SupplierName;
                }
                // Runs after OnOrder and SupplierId are set, because Fill bases the return and
                // stop actions on them.
                Fill(row, vatPct, vatAdded);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Chooses actions from the row alone. Discount needs a price and either no cost or an
        /// ex-VAT price at least 1.15 times cost: ex-VAT 10 with cost 8 gives 8 × 1.15 = 9.20, so
        /// discount is offered; with cost 9 it is 10.35, so it is not. Bundle needs at least 3
        /// units, return a known supplier, and stop something on order.
        /// </summary>
        public static void Fill(SlowRow r, decimal vatPct, bool vatAdded)
        {
            // Clearing first lets Fill be called again on the same row without adding duplicate
            // actions.
            r.Actions.Clear();
            var exVat = RecipeReports.ExVat(r.Price, vatPct, vatAdded);
            if (r.Price > 0m && (r.Cost <= 0m || exVat >= r.Cost * DiscountRoom))
            {
                r.Actions.Add(ActDiscount);
            }
            if (r.Stock >= 3m)
            {
                r.Actions.Add(ActBundle);
            }
            if (!Fmt.IsBlank(r.SupplierId))
            {
                r.Actions.Add(ActReturn);
            }
            if (r.OnOrder > 0m)
            {
                r.Actions.Add(ActStop);
            }
            // The fallback skips the tests above: a priced row gets discount even when below the
            // 1.15 cover, and an unpriced row gets bundle even with fewer than 3 units.
            if (r.Actions.Count == 0)
            {
                // Nothing lines up — the one action left stays on offer rather than none.
                r.Actions.Add(r.Price > 0m ? ActDiscount : ActBundle);
            }
        }

        /// <summary>
        /// A null sequence totals 0.
        /// </summary>
        public static decimal Total(IEnumerable<SlowRow> rows)
        {
            decimal t = 0m;
            if (rows != null)
            {
                foreach (var r in rows)
                {
                    t += r.Value;
                }
            }
            return t;
        }
    }

    public static class StockAlertText
    {
        /// <summary>
        /// A null or empty locale falls back to "en". Arguments are passed only when there are
        /// some, so a bare key goes through the one-argument lookup.
        /// </summary>
        public static string T(string locale, string key, params object[] args)
        {
            var s = L.For(string.IsNullOrEmpty(locale) ? "en" : locale);
            return args != null && args.Length > 0 ? s.T(key, args) : s.T(key);
        }

        // The shop's own rounding for whole percentages — 17.5 stays 17.5, a clean 60 prints as such.
        public static string Pct(decimal v)
        {
            // A whole value prints with no decimals and anything else with one, always with a dot
            // because the culture is invariant: 60 → "60", 12.34 → "12.3".
            return v.ToString(v == Math.Floor(v) ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null result gives "". Otherwise the cost sentence comes first, then either the
        /// no-price note alone, or the margin part followed by the optional suggestion and floor
        /// parts, in that order. The caller supplies the money formatter.
        /// </summary>
        public static string RiseLine(CostRise r, string locale, Func<decimal, string> money)
        {
            if (r == null)
            {
                return "";
            }
            var line = T(locale, "sta_rise_costs", money(r.PrevCost), money(r.NewCost), Pct(r.RisePct));
            // With no price, Check left the margins at 0 and made no suggestion, so only the
            // no-price note follows.
            if (r.NoPrice)
            {
                return line + " " + T(locale, "sta_rise_no_price");
            }
            line += " " + T(locale, "sta_rise_margin", Pct(r.MarginPct), money(r.Price), Pct(r.PrevMarginPct));
            if (r.SuggestedPrice > 0m)
            {
                line += " " + T(locale, "sta_rise_suggest", money(r.SuggestedPrice), Pct(r.PrevMarginPct));
            }
            if (r.Squeezed)
            {
                line += " " + T(locale, "sta_rise_floor", r.FloorPct);
            }
            return line;
        }

        /// <summary>
        /// All figures arrive already formatted. A blank suggested price leaves the short
        /// suggestion off.
        /// </summary>
        public static string Squeezed(string product, string prevCost, string cost, string marginPct,
                                      string price, int floorPct, string suggested, string locale)
        {
            var line = T(locale, "own_t_margin_squeezed", product, prevCost, cost, marginPct, price, floorPct);
            if (!Fmt.IsBlank(suggested))
            {
                line += " " + T(locale, "sta_rise_suggest_short", suggested);
            }
            return line;
        }

        public static string Slow(int count, int days, string value, string top, string locale)
        {
            // A blank top name prints as a dash.
            return T(locale, "own_t_slow_stock", count, days, value, Fmt.IsBlank(top) ? "—" : top);
        }

        public static string Action(string act, string locale)
        {
            return T(locale, "sta_act_" + act);
        }

        public static string ActionList(IEnumerable<string> acts, string locale)
        {
            var parts = new List<string>();
            if (acts != null)
            {
                foreach (var a in acts)
                {
                    parts.Add(Action(a, locale));
                }
            }
            // Each action's wording, in list order, joined with " · "; a null list gives "".
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// A negative day count or a MinValue last sale gives the "no sale in N days" wording.
        /// Otherwise the date goes through the caller's formatter, or Fmt.Date when none is given.
        /// </summary>
        public static string Since(SlowRow r, int days, string locale, Func<DateTime, string> day)
        {
            if (r.DaysSince < 0 || r.LastSale == DateTime.MinValue)
            {
                return T(locale, "sta_no_sale_in", days);
            }
            var when = day != null ? day(r.LastSale) : Fmt.Date(r.LastSale);
            return T(locale, "sta_days_since", when, r.DaysSince);
        }

        public static TaxSection SlowSection(IEnumerable<SlowRow> rows, int days, string locale,
                                             Func<DateTime, string> day)
        {
            // There are seven column headings, and each row below supplies exactly seven cells in
            // the same order.
            var sec = new TaxSection { Key = "slow_stock", Title = T(locale, "sta_slow_title") };
            sec.Columns = new[]
            {
                T(locale, "rst_col_product"),
                T(locale, "rst_col_category"),
                T(locale, "rst_col_stock"),
                T(locale, "rst_col_cost"),
                T(locale, "rst_col_value"),
                T(locale, "rst_col_last_sale"),
                T(locale, "sta_col_actions")
            };
            decimal value = 0m;
            foreach (var r in rows)
            {
                // Cost and Value go in as raw decimals, while stock is formatted with
                // StockMoveText.Num.
                sec.Rows.Add(new object[]
                {
                    r.Name, r.Category, StockMoveText.Num(r.Stock), r.Cost, r.Value,
                    Since(r, days, locale, day), ActionList(r.Actions, locale)
                });
                value += r.Value;
            }
            // The value sits in the fifth cell, under the value column. It is the same sum
            // SlowStockMath.Total would give.
            sec.TotalRow = new object[] { T(locale, "rst_doc_total_col"), "", "", "", value, "", "" };
            return sec;
        }

        // The day's summary alert block — at most `top` lines.
        public static string SlowBlock(IList<SlowRow> rows, int days, string locale,
                                       Func<decimal, string> money, Func<DateTime, string> day, int top = 5)
        {
            if (rows == null || rows.Count == 0)
            {
                return "";
            }
            var sb = new StringBuilder();
            // The count and total cover every row, not only the lines printed below.
            sb.Append("🐢 ").Append(T(locale, "sta_slow_head", rows.Count, days, money(SlowStockMath.Total(rows)))).Append('\n');
            // Prints the first `top` rows in the order given, so any ranking has to be done by the
            // caller.
            for (int i = 0; i < rows.Count && i < top; i++)
            {
                var r = rows[i];
                sb.Append("• ").Append(r.Name).Append(" — ")
                  .Append(T(locale, "sta_slow_line", StockMoveText.Num(r.Stock), money(r.Value), Since(r, days, locale, day)))
                  .Append(" · ").Append(ActionList(r.Actions, locale)).Append('\n');
            }
            // For example, 8 rows with top 5 print five lines and then a "more" line for 3.
            if (rows.Count > top)
            {
                sb.Append(T(locale, "sta_more", rows.Count - top)).Append('\n');
            }
            // TrimEnd drops the trailing newline after the last line.
            return sb.ToString().TrimEnd();
        }

        // The day's squeezed-margin block — at most `top` lines.
        public static string SqueezedBlock(IList<SqueezedLine> lines, string locale, Func<decimal, string> money, int top = 5)
        {
            if (lines == null || lines.Count == 0)
            {
                return "";
            }
            var sb = new StringBuilder();
            sb.Append("📉 ").Append(T(locale, "sta_sqz_head", lines.Count)).Append('\n');
            for (int i = 0; i < lines.Count && i < top; i++)
            {
                var l = lines[i];
                // A zero suggested price becomes an empty string, which makes Squeezed leave the
                // suggestion off.
                sb.Append("• ").Append(Squeezed(l.Name, money(l.PrevCost), money(l.Cost), Pct(l.MarginPct),
                    money(l.Price), l.FloorPct, l.SuggestedPrice > 0m ? money(l.SuggestedPrice) : "", locale)).Append('\n');
            }
            if (lines.Count > top)
            {
                sb.Append(T(locale, "sta_more", lines.Count - top)).Append('\n');
            }
            return sb.ToString().TrimEnd();
        }
    }
}
