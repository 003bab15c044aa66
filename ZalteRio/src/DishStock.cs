using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Stock of a dish read off its own recipe. A dish holds nothing
    /// itself, so its figure is the number of whole portions its tracked
    /// ingredients can still make.</summary>
    public static class DishStock
    {
        public const string Code = "dish_stock";

        /// <summary>The one test for "this line is a dish whose stock is read
        /// off its ingredients". Prepared-ahead and ingredient lines count for
        /// themselves.</summary>
        public static bool IsDish(Product p, bool recipesOn)
        {
            return recipesOn
                && p != null
                && !p.PreparedAhead
                && !p.Ingredient
                && Recipes.HasRecipe(p);
        }

        /// <summary>The figures for a dish. Null when the product has no
        /// recipe. CanMake is the quantity of the dish the tracked ingredients
        /// could fill; the ingredient that runs out first is the limit.
        /// Components without a product, with no quantity or untracked are
        /// skipped.</summary>
        public static DishFigure Of(IList<Product> products, Product dish)
        {
            if (dish == null || !Recipes.HasRecipe(dish)) return null;

            // Figures start untracked with CanMake 0; they stay so when no component is a tracked
            // product with a positive quantity.
            DishFigure f = new DishFigure();
            f.Dish = dish;
            decimal limit = 0;
            // Needs is asked for one portion, so each need's Qty is the amount of that ingredient
            // per single dish.
            foreach (var need in Recipes.Needs(products, dish, 1, ""))
            {
                if (need.Product == null || need.Qty <= 0 || !need.Product.Tracked)
                    continue;
                /* The quotient is rounded to six places, midpoint away from
                 * zero; a negative stock counts as nothing. */
                decimal max = Math.Round(
                    Math.Max(0, need.Product.Stock) / need.Qty, 6,
                    MidpointRounding.AwayFromZero);
                // The first tracked component always sets the limit, since limit starts at 0 and
                // would otherwise never be undercut. Later ones replace it only when strictly
                // smaller, so on a tie the earlier component stays the limit.
                if (!f.Tracked || max < limit)
                {
                    limit = max;
                    f.Limit = need.Product;
                    f.LimitPer = need.Qty;
                }
                // Set after the comparison so the test above can tell the first tracked component
                // from later ones.
                f.Tracked = true;
            }
            if (f.Tracked)
                f.CanMake = Whole(limit, dish.ByWeight);
            return f;
        }

        /// <summary>The same answer for a product that may be a dish at all.
        /// Null means it is not a reading dish.</summary>
        public static DishFigure For(IList<Product> products, Product p, bool recipesOn)
        {
            if (!IsDish(p, recipesOn)) return null;
            return Of(products, p);
        }

        /// <summary>Every dish reading off its recipe, keyed by product id.</summary>
        public static Dictionary<string, DishFigure> All(IList<Product> products, bool recipesOn)
        {
            var got = new Dictionary<string, DishFigure>(StringComparer.Ordinal);
            if (!recipesOn || products == null) return got;
            foreach (var p in products)
            {
                // A product id seen twice is figured once; the first occurrence wins. A null id
                // shares the empty key.
                if (IsDish(p, true) && !got.ContainsKey(p.Id ?? ""))
                {
                    var f = Of(products, p);
                    if (f != null) got[p.Id ?? ""] = f;
                }
            }
            return got;
        }

        /// <summary>Whole portions: floored to a whole number, or to thousandths
        /// for a dish sold by weight. Nothing or less left is 0.</summary>
        public static decimal Whole(decimal q, bool byWeight)
        {
            if (q <= 0) return 0;
            // Flooring never promises more than the stock covers: 1.9999 portions shows 1, not 2.
            return byWeight ? Math.Floor(q * 1000) / 1000 : Math.Floor(q);
        }

        /// <summary>What a till should SHOW for a dish: the buildable count, or
        /// the product's own stock when the dish is not one.</summary>
        public static decimal Shown(IList<Product> products, Product p, bool recipesOn)
        {
            DishFigure f = For(products, p, recipesOn);
            // A null product shows 0 rather than throwing.
            return f == null ? (p == null ? 0 : p.Stock) : f.CanMake;
        }

        /// <summary>The tracked flag for this product.</summary>
        public static bool Tracked(IList<Product> products, Product p,
                                   bool recipesOn)
        {
            DishFigure f = For(products, p, recipesOn);
            return f == null ? (p != null && p.Tracked) : f.Tracked;
        }

        /// <summary>Whether this line reads "Out of Stock". A dish's own figure
        /// wins; any other product answers with its own flag.</summary>
        public static bool Out(IList<Product> products, Product p, bool recipesOn)
        {
            DishFigure f = For(products, p, recipesOn);
            return f == null ? (p != null && p.OutOfStock) : f.Out;
        }

        /// <summary>True when a dish is tracked and either nothing can be made,
        /// or it sits at or below the threshold percent of its par. With no par
        /// the limiting ingredient's own ratio decides. An untracked dish is
        /// never low.</summary>
        public static bool Low(DishFigure f, int thresholdPercent)
        {
            if (f == null || !f.Tracked) return false;
            // Nothing buildable is always low, whatever the threshold or par.
            if (f.CanMake <= 0) return true;
            if (f.Dish != null && f.Dish.Par > 0)
                return f.CanMake * 100 <= f.Dish.Par * thresholdPercent
                                          + 0.0001m;
            // Without a par, a dish with no limiting ingredient or an untracked one is never low.
            return f.Limit != null && f.Limit.Tracked
                && f.Limit.StockRatio * 100 <= thresholdPercent + 0.0001;
        }

        /// <summary>A dish's stock as a ratio — against the dish's par when it
        /// has one, else the limiting ingredient's own ratio.</summary>
        public static double Ratio(DishFigure f)
        {
            if (f == null || f.Dish == null || f.Dish.Par <= 0)
                return f == null || f.Limit == null ? 1 : f.Limit.StockRatio;
            return (double)(f.CanMake / f.Dish.Par);
        }

        /// <summary>The active dishes that are low (<see cref="Low"/>), lowest
        /// first, ties broken on the name.</summary>
        public static List<DishFigure> LowDishes(IList<Product> products,
                                                 bool recipesOn, int thresholdPercent)
        {
            var list = new List<DishFigure>();
            foreach (var kv in All(products, recipesOn).Values)
                if (kv.Dish.Active && Low(kv, thresholdPercent))
                    list.Add(kv);
            /* Lowest stock first; ties break on the name, ordinally, so the
             * order is stable between calls. */
            list.Sort(delegate(DishFigure a, DishFigure b) {
                // The figures come from the dictionary in All, whose enumeration order is not
                // something to rely on. The explicit name tie-break fixes the order.
                int c = a.CanMake.CompareTo(b.CanMake);
                return c != 0 ? c
                    : string.CompareOrdinal(a.Dish.Name, b.Dish.Name);
            });
            return list;
        }

        /// <summary>The line a refused order dies with.</summary>
        public static string Refusal()
        {
            return L.T("dish_stock_refused");
        }

        public static string Refusal(bool arabic)
        {
            return L.Get("dish_stock_refused", arabic);
        }

        /// <summary>The figure line in the reader's current language: how many
        /// can be made, and which ingredient limits it.</summary>
        public static string Line(DishFigure f)
        {
            if (f == null) return "";
            if (!f.Tracked) return L.T("dish_untracked");
            // Only a dish sold by weight carries its unit; a counted dish shows a bare number.
            string q = Fmt.Qty(f.CanMake, f.Dish != null && f.Dish.ByWeight ? f.Dish.Unit : "");
            string outLine = L.T("dish_can_make", q);
            return f.Limit == null ? outLine
                : outLine + " — " + L.T("dish_limit", f.Limit.Name);
        }

        /// <summary>The dish's old stock line; empty when there is none.</summary>
        public static string OldLine(DishFigure f)
        {
            // A zero old stock means there is no line, so it is not shown as "0".
            if (f == null || f.OldStock == 0) return "";
            return L.T("dish_old_stock", Fmt.Qty(f.OldStock));
        }
    }
}
