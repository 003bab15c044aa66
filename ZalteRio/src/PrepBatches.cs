using System;
using System.Collections.Generic;
namespace ZalteRio
{
    /// <summary>Prepared-ahead batches: cook or bottle an amount of a dish at once — the raw
    /// ingredients leave, the prepared dish arrives at its ingredients' cost, and the dish is then
    /// sold from its own stock. This file is the recording half: validation, the references, the
    /// two-sided move; Recipes.Needs is the lookup half.</summary>
    public static class PrepBatches
    {
        public const string ErrNoRecipe = "no_recipe";
        public const string ErrBadQty = "bad_qty";

        /// <summary>"" when a batch may be recorded against the product; otherwise the code names the gate.</summary>
        public static string Validate(Product prepared, decimal qty)
        {
            // Only a dish with a recipe can be prepared; the recipe's ingredients are what leave
            // stock.
            if (!Recipes.HasRecipe(prepared)) return ErrNoRecipe;       // a plain product has nothing to prepare INTO
            if (qty <= 0) return ErrBadQty;
            return "";
        }

        /// <summary>The movement reference of a batch — names the prepared side and, when stamped,
        /// the till and sequence.</summary>
        public static string Reference(Product prepared, Stamp st)
        {
            // Invariant digits in the sequence keep references the same on every till culture.
            return "prepare:" + prepared.Id + (st != null && st.IsSet ? "@" + st.Till + "#" + st.Seq.ToString(Fmt.Inv) : "");
        }

        /// <summary>The ingredient takes of one batch — Needs at the base sale (no modifiers);
        /// quantities in the ingredients' own units.</summary>
        public static List<RecipeNeed> Takes(IList<Product> products, Product prepared, decimal qty)
        {
            return Recipes.Needs(products, prepared, qty, "");
        }

        /// <summary>What the takes carry between them, minor units: each ingredient's CURRENT cost times
        /// its quantity, rounded. The prepared product itself is skipped.</summary>
        public static long CostOf(IList<RecipeNeed> takes, string preparedPid)
        {
            long cost = 0;
            if (takes == null) return 0;
            foreach (RecipeNeed n in takes)
                if (n.Product != null && n.Product.Id != preparedPid && n.Qty > 0 && n.Product.Cost > 0)
                    cost += Money.ToMinor(Money.Round(n.Qty * n.Product.Cost));
            return cost;
        }

        /// <summary>Record a batch: the takes leave, the prepared amount arrives; the prepared dish's
        /// cost becomes the average of its stock on hand and the batch at its ingredients' cost, and a
        /// par that was unset becomes the prepped amount. Returns the takes.</summary>
        public static List<RecipeNeed> Apply(IList<Product> products, Product prepared, decimal qty, IStockBatch moves, string reference, string user)
        {
            List<RecipeNeed> takes = Takes(products, prepared, qty);
            long entry = CostOf(takes, prepared.Id);   // the ingredients' cost today
            long madeTh = Money.ToThousandths(qty);
            // With no cost or no made quantity, the dish keeps its current cost and is not
            // averaged toward zero.
            if (entry > 0 && madeTh > 0)
                prepared.Cost = Money.FromMinor(Costs.Averaged(Money.ToThousandths(Math.Max(0m, prepared.Stock)), Money.ToMinor(prepared.Cost), madeTh, entry * 1000 / madeTh));
            // Ingredients leave before the dish arrives, and both moves share the reference so
            // reports can pair them.
            foreach (RecipeNeed n in takes) moves.Move(n.Product, -n.Qty, "prepare", reference, user);
            moves.Move(prepared, qty, "prepare", reference, user);
            if (prepared.Par <= 0) prepared.Par = qty;
            // Recording a batch marks the dish prepared-ahead.
            prepared.PreparedAhead = true;
            return takes;
        }
    }
}
