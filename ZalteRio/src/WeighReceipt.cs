/*
 * Rewrites a sale's receipt items in place when the sale holds weighed goods. Shape walks the sale
 * lines and the item list side by side by index. A line that Blends.TryTag recognizes starts a run
 * of consecutive lines sharing the same note tag, and Group folds that run into one summary item.
 * Every other line keeps its own item: Notes moves its notes, and Measured rewrites quantity and
 * per-unit price when the unit is a mass or volume. Applies and HasNote decide whether any of this
 * is needed, and all wording goes through the caller's word lookup, which falls back to the key
 * itself.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Shapes the printable receipt items of a sale that carries weighed goods:
    /// blended lines collapse into one item, noted lines get their notes, and measured
    /// lines show quantity and price per unit.</summary>
    public static class WeighReceipt
    {
        /// <summary>
        /// True when the weigh configuration is switched on, or else when at least one line carries
        /// a note modifier; a null sale gives false.
        /// </summary>
        public static bool Applies(Sale s, WeighConfig cfg)
        {
            if (s == null) return false;
            if (cfg != null && cfg.On) return true;
            foreach (SaleLine line in s.Lines)
            {
                if (HasNote(line.Modifiers)) return true;
            }
            return false;
        }

        public static bool HasNote(string mods)
        {
            // The '[' test skips splitting modifier text that has no bracket at all; otherwise
            // each split choice is tested as a note.
            if (Fmt.IsBlank(mods) || mods.IndexOf('[') < 0) return false;
            foreach (string choice in ModifierChoice.Split(mods))
            {
                if (WeighEntry.IsNote(choice)) return true;
            }
            return false;
        }

        public static void Shape(Sale s, List<ReceiptItem> items, WeighConfig cfg, bool desktop, bool isReturn, bool rtl, IReceiptWords words, Func<decimal, string> money)
        {
            // Items must pair one-to-one with sale lines by index; on a count mismatch or any null
            // the list is left untouched.
            if (s == null || items == null || items.Count != s.Lines.Count) return;
            IList<WeighUnit> custom = cfg == null ? null : cfg.Units;
            // A missing configuration still prints blend recipes.
            bool recipe = cfg == null || cfg.BlendRecipe;
            // Returns the looked-up word, or the key itself when there is no lookup or the word is
            // blank; Unit relies on this echo to spot missing unit words.
            Func<string, string> word = k =>
            {
                string w = words == null ? null : words.Word(k);
                if (!Fmt.IsBlank(w)) return w;
                return k;
            };
            List<ReceiptItem> shaped = new List<ReceiptItem>();
            int i = 0;
            while (i < s.Lines.Count)
            {
                SaleLine line = s.Lines[i];
                int no;
                string name;
                if (Blends.TryTag(line.Modifiers, out no, out name))
                {
                    // The run extends while following lines carry the same note tag; line i always
                    // matches itself, so end is at least i + 1 and the outer loop always advances.
                    string tag = TagOf(line.Modifiers);
                    int end = i;
                    while (end < s.Lines.Count && TagOf(s.Lines[end].Modifiers) == tag) end++;
                    // Group reads the run's items only for their promos and returns a fresh item,
                    // so the run's own items are dropped.
                    shaped.Add(Group(s, i, end, items, no, name, recipe, desktop, isReturn, rtl, custom, word, money));
                    i = end;
                }
                else
                {
                    ReceiptItem item = items[i];
                    if (HasNote(line.Modifiers)) Notes(line, item, desktop, rtl);
                    Measured(line, item, custom, money, desktop, isReturn);
                    shaped.Add(item);
                    i++;
                }
            }
            // Built aside and copied back so the caller's list holds the result, which can be
            // shorter than the sale's line list.
            items.Clear();
            items.AddRange(shaped);
        }

        /// <summary>
        /// Returns the first trimmed note choice whose second character is '#' and which is longer
        /// than two characters, or an empty string; lines without such a note all share the empty
        /// tag.
        /// </summary>
        private static string TagOf(string mods)
        {
            foreach (string choice in ModifierChoice.Split(mods))
            {
                string c = choice.Trim();
                if (WeighEntry.IsNote(c) && c.Length > 2 && c[1] == '#') return c;
            }
            return "";
        }

        private static void Notes(SaleLine l, ReceiptItem it, bool desktop, bool rtl)
        {
            string rest;
            // NotesOf separates the notes and hands back the remaining modifiers in rest.
            List<string> notes = WeighEntry.NotesOf(l.Modifiers, out rest);
            string joined = string.Join(" · ", notes.ToArray());
            // Desktop receipts rebuild the name from the line name plus the remaining modifiers
            // and append the notes to the description; other layouts append them to the modifier
            // text.
            if (desktop)
            {
                SaleLine plain = new SaleLine();
                plain.Name = l.Name;
                plain.Modifiers = rest;
                it.Name = plain.DisplayFor(rtl);
                it.Description = Fmt.IsBlank(it.Description) ? joined : it.Description + " · " + joined;
                return;
            }
            it.Modifiers = Fmt.IsBlank(rest) ? joined : rest + " · " + joined;
        }

        private static void Measured(SaleLine l, ReceiptItem it, IList<WeighUnit> custom, Func<decimal, string> money, bool desktop, bool isReturn)
        {
            if (Fmt.IsBlank(l.Unit) || !WeighUnits.Measured(l.Unit, custom)) return;
            // Desktop sales keep the signed quantity; returns and other layouts print it as
            // positive.
            decimal q = desktop && !isReturn ? l.Qty : Math.Abs(l.Qty);
            it.Qty = WeighUnits.Qty3(q, l.Unit, custom);
            // The unit price gets the trimmed unit as a suffix, so a per-kg price prints as the
            // money text followed by '/kg'.
            it.Price = money(l.Price) + "/" + l.Unit.Trim();
        }

        private static ReceiptItem Group(Sale s, int from, int to, List<ReceiptItem> items, int no, string name, bool recipe, bool desktop, bool isReturn, bool rtl, IList<WeighUnit> custom, Func<string, string> word, Func<decimal, string> money)
        {
            decimal total = 0m;
            decimal discount = 0m;
            decimal measuredSum = 0m;
            string sumUnit = "";
            bool summable = true;
            List<string> measured = new List<string>();
            List<string> others = new List<string>();
            List<string> promos = new List<string>();
            // Sums money over the run and adds measured quantities in the unit chosen from the
            // first measured line. Example: 500 g then 0.25 kg picks g (ShowUnit keeps g), and 500
            // + 250 gives 750 in g.
            for (int n = from; n < to; n++)
            {
                SaleLine line = s.Lines[n];
                total += line.Total;
                discount += line.Discount;
                if (!Fmt.IsBlank(items[n].Promo)) promos.Add(items[n].Promo);
                string unit = line.Unit ?? "";
                if (WeighUnits.Measured(unit, custom))
                {
                    decimal q = Math.Abs(line.Qty);
                    measured.Add(Fmt.Qty(q) + " " + unit.Trim() + " " + line.Name);
                    string target = sumUnit.Length == 0 ? WeighUnits.ShowUnit(unit, custom) : sumUnit;
                    decimal converted;
                    // Once any conversion fails, summable stays false and no amount is printed,
                    // though every line is still listed in the recipe text.
                    if (summable && WeighUnits.Convert(q, unit, target, custom, out converted))
                    {
                        measuredSum += converted;
                        sumUnit = target;
                    }
                    else
                    {
                        summable = false;
                    }
                }
                else
                {
                    others.Add(line.Name);
                }
            }
            ReceiptItem item = new ReceiptItem();
            // Without a blend name the title is the wgt_blend_custom word formatted with the blend
            // number.
            string title = Fmt.IsBlank(name) ? string.Format(Fmt.Inv, word("wgt_blend_custom"), no) : name;
            string amount = summable && measuredSum > 0m ? Fmt.Qty(WeighUnits.Round(measuredSum)) + " " + Unit(sumUnit, word) : "";
            string recipeText = string.Join(" + ", measured.ToArray())
                + (others.Count > 0 ? (measured.Count > 0 ? " + " : "") + string.Join(" + ", others.ToArray()) : "");
            // Desktop returns show positive amounts; the price is the run's total plus its
            // discount.
            decimal shownTotal = desktop && isReturn ? Math.Abs(total) : total;
            item.Qty = "1";
            item.Unit = "";
            item.Price = money(desktop && isReturn ? Math.Abs(total + discount) : total + discount);
            item.Total = money(shownTotal);
            if (desktop)
            {
                // On right-to-left receipts the bracketed amount is wrapped in U+200F
                // right-to-left marks.
                item.Name = Fmt.IsBlank(amount) ? title : rtl ? title + " \u200F(" + amount + ")\u200F" : title + " (" + amount + ")";
                if (recipe) item.Description = recipeText;
                if (discount != 0m)
                {
                    item.Discount = money(Math.Abs(discount));
                    item.DiscountLabel = word("line_discount");
                }
            }
            else
            {
                item.Name = title;
                // Other layouts put amount and recipe together in the modifier line, or only the
                // amount when recipes are off; the discount keeps its sign here but is made
                // positive on desktop.
                item.Modifiers = recipe ? (Fmt.IsBlank(amount) ? recipeText : amount + " · " + recipeText) : amount;
                if (discount != 0m)
                {
                    item.Discount = money(discount);
                    item.DiscountLabel = word("line_discount");
                }
            }
            if (promos.Count > 0) item.Promo = string.Join(" · ", promos.ToArray());
            return item;
        }

        private static string Unit(string code, Func<string, string> word)
        {
            // The unit word is used only when the lookup found one, shown by word returning
            // something other than its key; otherwise the raw code prints.
            string w = word("wgt_u_" + code);
            if (w != "wgt_u_" + code) return w;
            return code;
        }
    }
}
