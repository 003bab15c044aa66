using System;
using System.Collections.Generic;
namespace ZalteRio
{
    /// <summary>Make‑to‑order recipes: a sale of a dish can take its ingredients from stock instead of the
    /// dish itself. A product may carry a Recipe — the things that make up one sale of it, e.g.
    ///     "cola=0.33 l; ice cube=2 pc; lemon=5 g". One further choice is "@qty": a recipe whose slices
    /// make `qty` of the dish rather than one ("@12;roti=1"). Absent means one sale uses exactly one.
    /// Ingredients are products themselves and may carry their own recipe. Recipe and RecipeMods are
    /// the product's text fields.</summary>
    public static class Recipes
    {
        /// <summary>
        /// The feature flag key; On also needs the CapRecipes capability before any recipe gate
        /// opens.
        /// </summary>
        public const string Feature = "feat_recipes";
        public const string CapRecipes = "recipes";
        /// <summary>The prepared-ahead policy's capability.</summary>
        public const string CapPrep = "prep_waste";
        /// <summary>A modifier option's single-ingredient delta that targets EVERY ingredient of its
        /// recipe — the one place "scale the whole dish" has a home.</summary>
        public const string All = "*";
        /// <summary>
        /// Depth 1 is the dish, depth 2 its made ingredient; Collect stops expanding at 2 and
        /// UnitCost stops rolling up past 2, so a third level counts as a plain stock item at its
        /// own cost.
        /// </summary>
        private const int MaxDepth = 2;     // dish → ingredient → nothing: made ingredients nest one level

        /// <summary>Does this product carry work on the books? The ONE predicate every recipe gate branches on.</summary>
        public static bool HasRecipe(Product p) { return p != null && !Fmt.IsBlank(p.Recipe) && Parse(p.Recipe).Count > 0; }

        /// <summary>The master switch: the recipes feature is on and the recipes capability is allowed.</summary>
        public static bool On { get { return Host.Features.Feature(Feature) && Host.Features.Allows(CapRecipes); } }

        /// <summary>Parse "code=qty unit;code=qty unit". Unparsable terms are skipped, not fatal.</summary>
        public static List<RecipeLine> Parse(string text) { decimal _y; return Parse(text, out _y); }

        /// <summary>As Parse, plus the recipe's yield: a leading "@qty" term says how much of the dish this
        /// recipe makes out of the ingredients — 1 when the term is absent. The lines stay raw recipe
        /// quantities and the caller divides by the yield.</summary>
        public static List<RecipeLine> Parse(string text, out decimal yield)
        {
            // Yield defaults to 1 so a recipe with no "@" term divides by one and keeps its
            // per-sale quantities.
            yield = 1;
            var lines = new List<RecipeLine>();
            if (Fmt.IsBlank(text)) return lines;
            foreach (string term in text.Split(';'))
            {
                string t = term.Trim();
                if (t.Length == 0) continue;
                // An "@" term with a zero, negative or unparsable quantity is ignored and the
                // yield stays at its last good value; when "@" appears twice, the later valid one
                // wins.
                if (t[0] == '@') { decimal y = Fmt.ParseQty(t.Substring(1), 0); if (y > 0) yield = y; continue; }
                RecipeLine l = ParseTerm(t);
                if (l != null) lines.Add(l);
            }
            return lines;
        }

        /// <summary>One "code=qty unit" term; null when it does not name an ingredient.</summary>
        private static RecipeLine ParseTerm(string t)
        {
            int eq = t.IndexOf('=');
            // An '=' at position 0 means no product code, and a missing '=' means no quantity;
            // both drop the term.
            if (eq <= 0) return null;
            var line = new RecipeLine();
            line.ProductId = t.Substring(0, eq).Trim();
            string qty, unit;
            SplitQtyUnit(t.Substring(eq + 1), out qty, out unit);
            line.Qty = Fmt.ParseQty(qty, 0);
            line.Unit = unit;
            // A zero or unparsable quantity drops the line, so "salt=" or "salt=pinch" never
            // produces a zero take.
            if (line.ProductId.Length == 0 || line.Qty <= 0) return null;
            return line;
        }

        /// <summary>"0.33 l" → 0.33, "l"; "5" → 5, "". The numeral is latin OR Arabic-Indic digits —
        /// the unit is whatever follows.</summary>
        private static void SplitQtyUnit(string s, out string qty, out string unit)
        {
            // The numeral ends at the first character that is not a digit, separator or
            // Arabic-Indic digit; "0.33l" and "0.33 l" split the same way.
            s = (s ?? "").Trim();
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == ',' || s[i] == '٫' || (s[i] >= '٠' && s[i] <= '٩') || (s[i] >= '۰' && s[i] <= '۹'))) i++;
            qty = s.Substring(0, i);
            unit = s.Substring(i).Trim();
        }

        /// <summary>Lines back to the field text — the inverse of Parse. The yield rides as a leading
        /// "@qty" term only when it is not one.</summary>
        public static string Format(List<RecipeLine> lines, decimal yield)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // A yield of 1 (or 0 or less) is left out, so Format(Parse(x)) does not add "@1" to a
            // recipe that had no yield term.
            if (yield > 0 && yield != 1) b.Append('@').Append(Fmt.Qty(yield));
            if (lines != null) foreach (var l in lines)
            {
                // Lines that Parse would reject are skipped here too, which keeps the round trip
                // stable.
                if (l == null || Fmt.IsBlank(l.ProductId) || l.Qty <= 0) continue;
                if (b.Length > 0) b.Append(';');
                b.Append(l.ProductId.Trim()).Append('=').Append(Fmt.Qty(l.Qty));
                if (!Fmt.IsBlank(l.Unit)) b.Append(' ').Append(l.Unit.Trim());
            }
            return b.ToString();
        }

        /// <summary>The recipe's yield alone — how much of the dish the listed slices make (1 if unset).</summary>
        public static decimal Yield(string text)
        {
            decimal y; Parse(text, out y); return y;
        }

        /// <summary>Parse "option:code=+qty unit|code=-qty unit;option2:...". Unparsable terms/groups skipped.</summary>
        public static List<RecipeDelta> ParseMods(string text)
        {
            var mods = new List<RecipeDelta>();
            if (Fmt.IsBlank(text)) return mods;
            foreach (string group in text.Split(';'))
            {
                string g = group.Trim();
                if (g.Length == 0) continue;
                int colon = g.IndexOf(':');
                // A group with no option name before ':' is skipped whole, not just the offending
                // delta.
                if (colon <= 0) continue;
                string option = g.Substring(0, colon).Trim();
                if (option.Length == 0) continue;
                string body = g.Substring(colon + 1);
                if (body.Length == 0) continue;
                foreach (string item in body.Split('|'))
                {
                    RecipeDelta d = ParseDelta(option, item.Trim());
                    if (d != null) mods.Add(d);
                }
            }
            return mods;
        }

        /// <summary>One "code=+qty unit" / "code=-qty unit" delta — or, when the quantity opens with x/X
        /// (or ×/*), a scale factor ("*=x1.5": every ingredient 50% heavier). Null when it does not
        /// parse (no '=', empty side, no numeral).</summary>
        private static RecipeDelta ParseDelta(string option, string t)
        {
            int eq = t.IndexOf('=');
            // Rejects "=x" style terms with no product code, and a trailing '=' with nothing after
            // it.
            if (eq <= 0 || eq == t.Length - 1) return null;
            var d = new RecipeDelta();
            d.Option = option;
            d.ProductId = t.Substring(0, eq).Trim();
            string rest = t.Substring(eq + 1).Trim();
            if (d.ProductId.Length == 0 || rest.Length == 0) return null;
            char c = rest[0];
            if (c == 'x' || c == 'X' || c == '×' || c == '*')
            {
                d.Multiply = true;
                d.Value = Fmt.ParseQty(rest.Substring(1), -1);
                // A scale of 0 is kept ("x0" removes the ingredient); only a missing or unparsable
                // factor, returned as -1, drops the delta.
                return d.Value < 0 ? null : d;
            }
            int sign;
            if (c == '+') { sign = 1; rest = rest.Substring(1); }
            else if (c == '-' || c == '−') { sign = -1; rest = rest.Substring(1); }
            else return null;
            string qty, unit;
            SplitQtyUnit(rest, out qty, out unit);
            decimal mag = Fmt.ParseQty(qty, 0);
            // A +0 or -0 delta changes nothing and is dropped.
            if (mag == 0) return null;
            d.Value = sign * mag;
            d.Unit = unit;
            return d;
        }

        /// <summary>Deltas back to the field text — the inverse of ParseMods (invariant decimals).</summary>
        public static string FormatMods(List<RecipeDelta> deltas)
        {
            if (deltas == null || deltas.Count == 0) return "";
            var order = new List<string>();
            var byOption = new Dictionary<string, List<string>>();
            foreach (var d in deltas)
            {
                if (d == null || Fmt.IsBlank(d.Option) || Fmt.IsBlank(d.ProductId)) continue;
                // Mirrors ParseDelta's rules: negative scales and zero additive deltas would not
                // parse back, so they are not written.
                if (d.Multiply ? d.Value < 0 : d.Value == 0) continue;
                List<string> terms;
                // Options keep the order they first appear in, and each option's deltas are joined
                // with '|' under one group.
                if (!byOption.TryGetValue(d.Option, out terms)) { terms = new List<string>(); byOption[d.Option] = terms; order.Add(d.Option); }
                string part = d.Multiply ? "x" + Fmt.Qty(d.Value)
                    : (d.Value > 0 ? "+" : "-") + Fmt.Qty(Math.Abs(d.Value)) + (Fmt.IsBlank(d.Unit) ? "" : " " + d.Unit.Trim());
                terms.Add(d.ProductId.Trim() + "=" + part);
            }
            var sb = new System.Text.StringBuilder();
            foreach (string o in order)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(o.Trim()).Append(':').Append(string.Join("|", byOption[o].ToArray()));
            }
            return sb.ToString();
        }

        /// <summary>Save-time check: null, or the operator message. Every ingredient must exist, must
        /// differ from the dish itself, may carry its own recipe only one level deep, and must speak a
        /// unit that converts to the ingredient's own (RecipeUnits.Convert; the empty unit stands for
        /// the ingredient's own).</summary>
        public static string Validate(string text, IList<Product> products, string self) { return Validate(text, products, self, (k, a) => L.T(k, a)); }
        public static string Validate(string text, IList<Product> products, string self, bool arabic) { return Validate(text, products, self, In(arabic)); }
        private static Func<string, object[], string> In(bool arabic) { return (key, args) => string.Format(Fmt.Inv, L.Get(key, arabic), args); }
        private static string Validate(string text, IList<Product> products, string self, Func<string, object[], string> say)
        {
            if (Fmt.IsBlank(text)) return null;
            foreach (string term in text.Split(';'))
            {
                string t = term.Trim();
                if (t.Length == 0) continue;
                // Unlike Parse, which quietly ignores a bad yield or term, saving refuses it, so
                // stored recipes always parse in full.
                if (t[0] == '@') { if (Fmt.ParseQty(t.Substring(1), 0) <= 0) return say("recipe_bad_term", new object[] { t }); continue; }
                RecipeLine l = ParseTerm(t);
                if (l == null) return say("recipe_bad_term", new object[] { t });
                // Comparing with "" when self is null lets a new, unsaved dish skip the self check
                // without a null reference.
                if (l.ProductId == (self ?? "")) return say("recipe_self", new object[0]);
                Product p = CartPricing.Find(products, l.ProductId);
                if (p == null) return say("recipe_unknown", new object[] { l.ProductId });
                // Checks one level down: an ingredient's own ingredients may not be the dish, and
                // may not carry a recipe themselves; this keeps saved data inside MaxDepth.
                if (HasRecipe(p))
                    foreach (RecipeLine sub in Parse(p.Recipe))
                    {
                        if (sub.ProductId == (self ?? "")) return say("recipe_self", new object[0]);
                        Product s = CartPricing.Find(products, sub.ProductId);
                        // An unknown sub-ingredient is let through here; it was checked when that
                        // ingredient's own recipe was saved.
                        if (s != null && HasRecipe(s)) return say("recipe_too_deep", new object[] { p.Name });
                    }
                decimal r;
                if (!RecipeUnits.Convert(l.Qty, l.Unit, p.Unit, p.UnitsPerPack, out r)) return say("recipe_bad_unit", new object[] { l.Unit, p.Name });
            }
            return null;
        }

        /// <summary>Save-time check for the modifier terms: null, or the operator message. Every option
        /// mentioned must be a known option name; every ingredient must be in the recipe (or "*");
        /// delta units convert against the ingredient's own.</summary>
        public static string ValidateMods(string modsText, string recipeText, string modifiersText,
            IList<Product> products) { return ValidateMods(modsText, recipeText, modifiersText, products, (k, a) => L.T(k, a)); }
        /// <summary>Culture-aware form: messages in the chosen language.</summary>
        public static string ValidateMods(string modsText, string recipeText, string modifiersText,
            IList<Product> products, bool arabic) { return ValidateMods(modsText, recipeText, modifiersText, products, In(arabic)); }
        private static string ValidateMods(string modsText, string recipeText, string modifiersText, IList<Product> products, Func<string, object[], string> say)
        {
            if (Fmt.IsBlank(modsText)) return null;
            var options = new List<string>();
            foreach (var g in ModifierRules.Parse(modifiersText))
                foreach (var o in g.Options) options.Add(o.Name);
            var ingredients = new List<string>();
            foreach (RecipeLine l in Parse(recipeText)) ingredients.Add(l.ProductId);
            foreach (string group in modsText.Split(';'))
            {
                string g = group.Trim();
                if (g.Length == 0) continue;
                int colon = g.IndexOf(':');
                // Here a group without an option name is an error, not skipped as it is in
                // ParseMods.
                if (colon <= 0) return say("recipe_bad_term", new object[] { g });
                string option = g.Substring(0, colon).Trim();
                if (!options.Contains(option)) return say("recipe_mod_unknown", new object[] { option });
                foreach (string t in g.Substring(colon + 1).Split('|'))
                {
                    RecipeDelta d = ParseDelta(option, t.Trim());
                    if (d == null) return say("recipe_bad_term", new object[] { t.Trim() });
                    bool all = d.ProductId == All;    // the every-ingredient scale names no ingredient
                    if (!all && !ingredients.Contains(d.ProductId))
                        return say("recipe_unknown", new object[] { d.ProductId });
                    // "*" names no single product, so there is no unit to check against; scale
                    // factors have no unit at all.
                    if (d.Multiply || all) continue;     // scale factors carry no unit to convert
                    Product p = CartPricing.Find(products, d.ProductId);
                    decimal r;
                    // An ingredient that is missing from the catalogue passes the unit check; the
                    // recipe check above reports it.
                    if (p != null && !RecipeUnits.Convert(Math.Abs(d.Value), d.Unit, p.Unit, p.UnitsPerPack, out r)) return say("recipe_bad_unit", new object[] { d.Unit, p.Name });
                }
            }
            return null;
        }

        /// <summary>The ingredients one sale of a dish takes, the option picks' deltas applied: each an
        /// ingredient and the QUANTITY in the ingredient's own unit. Sums across duplicates of the same
        /// ingredient; empties omitted; an ingredient that is itself a made-to-order dish is EXPANDED
        /// into its own ingredients down to the depth limit. Empty when the product carries no recipe.</summary>
        public static List<RecipeNeed> Needs(IList<Product> products, Product p, decimal qty, string modifiersText)
        {
            var result = new List<RecipeNeed>();
            // A quantity of 0 returns empty. A negative quantity, such as a return, still expands
            // and gives negative needs.
            if (!HasRecipe(p) || qty == 0) return result;
            var acc = new Dictionary<string, decimal>();
            var order = new List<string>();
            // Starts at depth 1, the dish itself. Order records first-seen ingredient ids so the
            // result follows recipe order.
            Collect(products, p, qty, ModifierChoice.Split(modifiersText), acc, order, 1);
            foreach (string id in order)
            {
                Product q = CartPricing.Find(products, id);
                // Ingredients whose totals cancel to zero, for example a sale and a return in one
                // call, are left out.
                if (q == null || acc[id] == 0) continue;
                var n = new RecipeNeed(); n.Product = q; n.Qty = acc[id];
                result.Add(n);
            }
            return result;
        }

        private static void Collect(IList<Product> products, Product p, decimal qty, List<string> picks,
            Dictionary<string, decimal> acc, List<string> order, int depth)
        {
            decimal dYield;     // the recipe's slices → dish ratio
            List<RecipeLine> lines = Parse(p.Recipe, out dYield);   // an unset yield is 1 — qty is then the usual per-sale number
            List<RecipeDelta> mods = picks.Count > 0 ? ParseMods(p.RecipeMods) : new List<RecipeDelta>();   // no picks, no deltas to apply
            foreach (RecipeLine l in lines)
            {
                Product q = CartPricing.Find(products, l.ProductId);
                if (q == null) continue;
                decimal perUnit;
                // Falls back to raw recipe units only for data saved before validation; saved
                // recipes always convert.
                if (!RecipeUnits.Convert(l.Qty, l.Unit, q.Unit, q.UnitsPerPack, out perUnit)) perUnit = l.Qty;   // an unconvertible unit falls back to raw recipe units
                // Example: "@12;flour=600 g" with flour stocked in kg gives 0.6 kg / 12 = 0.05 kg
                // per dish.
                perUnit /= dYield;          // per DISH: the slice amount over the slices-per-dish
                // Scales run before additive deltas, so an option with "x2" and "+10 g" doubles
                // the base and then adds 10 g, not (base+10)*2.
                foreach (RecipeDelta d in mods)     // scales first, THEN the additive deltas
                    if (d.Multiply && picks.Contains(d.Option) && (d.ProductId == All || d.ProductId == l.ProductId)) perUnit *= d.Value;
                foreach (RecipeDelta d in mods)     // additive: the option's own share of the quantity
                    if (!d.Multiply && picks.Contains(d.Option) && d.ProductId == l.ProductId)
                    {
                        decimal dv;
                        if (!RecipeUnits.Convert(d.Value, d.Unit, q.Unit, q.UnitsPerPack, out dv)) dv = d.Value;
                        // A delta is added per dish before multiplying by qty, so it applies once
                        // for each unit sold.
                        perUnit += dv;
                    }
                if (perUnit <= 0) continue;   // a modifier can cancel an ingredient
                decimal need = perUnit * qty;
                // A made ingredient that is stocked prepared-ahead is taken from its own stock,
                // not expanded. At the depth limit it is also taken as itself.
                if (HasRecipe(q) && !q.PreparedAhead && depth < MaxDepth) Collect(products, q, need, new List<string>(), acc, order, depth + 1);   // the sale's option picks belong to this dish, not its sub-recipe
                else { decimal prev; if (!acc.TryGetValue(q.Id, out prev)) order.Add(q.Id); acc[q.Id] = prev + need; }
            }
        }

        /// <summary>What one sale takes from stock: the ingredients when recipes are on and the dish is
        /// made to order; otherwise the product itself at the sold quantity (a prepared-ahead dish
        /// sells from its own stock).</summary>
        public static List<RecipeNeed> Effect(IList<Product> products, Product p, decimal qty, string modifiersText, bool recipesOn)
        {
            // A prepared-ahead dish sells from its own stock even when it has a recipe; the
            // ingredients already left when the batch was recorded.
            if (recipesOn && HasRecipe(p) && !p.PreparedAhead) return Needs(products, p, qty, modifiersText);
            var lineOnly = new List<RecipeNeed>();
            // A null product gives an empty list, not a line with no product.
            if (p != null) { var n = new RecipeNeed(); n.Product = p; n.Qty = qty; lineOnly.Add(n); }
            return lineOnly;
        }

        /// <summary>The cost carried by one base sale of the product — the ingredients' own costs laid
        /// over the recipe, rounded; a plain product's cost is its own.</summary>
        public static decimal LineCost(IList<Product> products, Product p, string modifiersText)
        {
            if (!HasRecipe(p)) return p == null ? 0 : p.Cost;
            decimal sum = 0;
            // Each need comes from the expanded ingredients, and UnitCost at depth 1 gives a plain
            // ingredient its own cost.
            foreach (RecipeNeed n in Needs(products, p, 1, modifiersText)) sum += n.Qty * UnitCost(products, n.Product, 1);
            return Money.Round(sum);
        }

        /// <summary>The cost carried by ONE unit of the product: the ingredients' current costs laid over
        /// the recipe AS LISTED — base sale only, no modifiers.</summary>
        public static decimal CostOf(IList<Product> products, Product p) { return LineCost(products, p, ""); }

        /// <summary>The per-unit cost the recipe itself carries — each ingredient's own cost times the
        /// converted recipe quantity, over the recipe's yield. An ingredient carrying its own recipe
        /// rolls up further until the depth limit, below which it stands at its own cost.</summary>
        private static decimal UnitCost(IList<Product> products, Product p, int depth)
        {
            // A plain ingredient, or one below the depth limit, is priced at its stored cost.
            if (!HasRecipe(p) || depth > MaxDepth) return p.Cost;      // cut-off inner dish stands at its own cost
            decimal dYield; decimal sum = 0;
            foreach (RecipeLine l in Parse(p.Recipe, out dYield))
            {
                Product q = CartPricing.Find(products, l.ProductId);
                if (q == null) continue;
                decimal perUnit;
                if (!RecipeUnits.Convert(l.Qty, l.Unit, q.Unit, q.UnitsPerPack, out perUnit)) perUnit = l.Qty;
                sum += perUnit * UnitCost(products, q, depth + 1);
            }
            // Cost is per dish: with "@12" and sum 6.00 the unit cost is 0.50.
            return dYield > 0 ? sum / dYield : sum;
        }

        /// <summary>Re-freeze every recipe product's cost to its current CostOf. Modifiers stay out of
        /// this base-sale number. Returns how many rows moved; the caller persists them.</summary>
        /// <param name="products">The live catalogue list (every product, any state).</param>
        public static int RefreshCosts(IList<Product> products)
        {
            int moved = 0;
            if (products == null) return 0;
            foreach (var p in products)
            {
                if (!HasRecipe(p)) continue;
                decimal c = CostOf(products, p);   // base sale only
                // Only rows whose cost changed are counted, so a 0 result means there is nothing
                // to persist.
                if (c != p.Cost) { p.Cost = c; moved++; }   // caller persists rows
            }
            return moved;
        }

        /// <summary>Food cost as a percent of price, half-up to one decimal (2.75 → 2.8); 0 when the
        /// price is 0 or less.</summary>
        public static decimal FoodCostPercent(decimal cost, decimal price)
        {
            // Example: cost 3.30 on price 12.00 gives 27.5. A zero price returns 0 so the division
            // never runs.
            return price <= 0 ? 0 : Math.Round(cost * 100m / price, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>The ingredient picker's universe: the ingredients first, then every OTHER active
        /// non-variant product. `selfId` is the dish being edited (omitted); de-duplicated by id.</summary>
        public static List<Product> Candidates(IList<Product> products, string selfId)
        {
            var list = new List<Product>();
            if (products == null) return list;
            var seen = new Dictionary<string, bool>();
            // Ingredients are listed first so the picker shows likely choices at the top; 'seen'
            // stops the second pass from adding them again.
            foreach (Product p in Ingredients(products))
                if (p.Id != selfId && p.Active && !seen.ContainsKey(p.Id)) { seen[p.Id] = true; list.Add(p); }
            foreach (Product p in products)
                if (p.Id != selfId && p.Active && !p.IsVariant && !seen.ContainsKey(p.Id)) { seen[p.Id] = true; list.Add(p); }
            return list;
        }

        /// <summary>Every product that acts AS an ingredient: flagged ingredient or named by some recipe.</summary>
        public static List<Product> Ingredients(IList<Product> products)
        {
            var list = new List<Product>();
            if (products == null) return list;
            var names = new Dictionary<string, bool>();
            foreach (Product p in products)
                if (HasRecipe(p)) foreach (RecipeLine l in Parse(p.Recipe)) names[l.ProductId] = true;
            foreach (Product p in products)
                if (p.Ingredient || names.ContainsKey(p.Id)) list.Add(p);
            return list;
        }

        /// <summary>The dishes whose recipe uses this ingredient; empty for a plain (or unknown) product.</summary>
        public static List<Product> UsedIn(IList<Product> products, string ingredientId)
        {
            var list = new List<Product>();
            if (products == null || Fmt.IsBlank(ingredientId)) return list;
            foreach (Product p in products)
            {
                if (!HasRecipe(p)) continue;
                foreach (RecipeLine l in Parse(p.Recipe)) if (l.ProductId == ingredientId) { list.Add(p); break; }
            }
            return list;
        }

        /// <summary>With recipes on, flagged ingredients are hidden from the till's selling surface.</summary>
        public static bool HiddenFromTill(Product p, bool recipesOn) { return recipesOn && p != null && p.Ingredient; }
    }
}
