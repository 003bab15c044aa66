using System;
using System.Collections.Generic;
namespace ZalteRio
{
    /// <summary>Unit names for recipe ratios — normalized so 250ml, 1l and "1 litre" agree, and the
    /// ingredient's own pack size decides when an ingredient is used by the PACK. An empty unit means
    /// the ingredient's own unit.</summary>
    public static class RecipeUnits
    {
        public const string G = "g", Kg = "kg", Ml = "ml", L = "l", Pc = "pc", Pack = "pack";

        /// <summary>The canonical spelling of a unit name: trimmed, lowercase, trailing dots dropped;
        /// known aliases fold to their canonical unit, empty → pc, otherwise the cleaned text.</summary>
        public static string Canon(string unit)
        {
            // Trailing dots are dropped so "pcs." and "kg." match their aliases. Lowercasing does
            // not change Arabic or Indic scripts.
            string u = (unit ?? "").Trim().ToLowerInvariant().TrimEnd('.');
            switch (u)
            {
                case Pc: case "ea": case "नग": case "pcs": case "حبة": case "حبه": case "عدد":
                case "पीस": case "piece": case "pieces": case "unit": case "each": case "قطعة": case "قطعه":
                // The empty unit folds to pc, so an ingredient with no unit converts as pieces.
                case "وحدة": case "وحده": case "": return Pc;
                case "حصة": case "حصه":
                case "পিস": case "بورشن": case "پورشن": case "പോർഷൻ": case "पोर्शन": case "পোর্শন": case "പീസ്":
                case "portion":
                case "serving": case "portions": case "servings": return Pc;
                case "gm": case "gr": case "جم":
                case "grams": case "جرامات": case "gram": case "جرام": case "غرام": case "g": case "غ": return G;
                case Kg: case "كغ": case "kgs": case "كجم": case "kilo": case "كيلو": case "kilogram": case "كيلوجرام": case "كيلوغرام": case "kilograms": return Kg;
                case Ml: case "مل": case "ملل": case "مللي": case "ملليلتر": case "millilitre": case "milliliter": return Ml;
                case "lt": case "ltr": case "لتر": case "liter": case "litre": case "لترات": case "liters": case "litres": case "l": case "ل": return L;
                case "pk": case "box": case "كيس": case "पैक": case "پیک": case "packs": case "باكيت": case "প্যাক": case "carton": case "كرتونة": case "كرتونه": case "പാക്ക്": case Pack: case "case": case "علبة": case "علبه": case "باكو": return Pack;
            }
            // An unknown unit comes back cleaned, so two spellings of it still match each other
            // under f == t in Convert.
            return u;
        }

        /// <summary>User-facing form of a unit; pc and pack read from the strings, anything else as typed.</summary>
        public static string Label(string unit)
        {
            string u = (unit ?? "").Trim();
            if (u.Length == 0 || u.ToLowerInvariant() == Pc) return ZalteRio.L.T("recipe_unit_pc");
            if (u.ToLowerInvariant() == Pack) return ZalteRio.L.T("recipe_unit_pack");
            return u;
        }

        /// <summary>Convert qty in `from` into the ingredient's `to` unit. An empty `from` is the
        /// ingredient's own unit. Weight and volume never convert into each other; the pack rung
        /// converts when `unitsPerPack` is set. Returns false when there is no conversion.</summary>
        public static bool Convert(decimal qty, string from, string to, decimal unitsPerPack, out decimal result)
        {
            result = qty;
            // This runs before Canon, because an empty `from` means the ingredient's own unit,
            // whatever that is, and not pieces.
            if (Fmt.IsBlank(from)) return true;          // own unit — the catalogue's absent-unit meaning
            string f = Canon(from), t = Canon(to);
            // Canon on both sides makes "Litre" to "l" an identity, with result left as qty.
            if (f == t) return true;
            if (f == G && t == Kg) { result = qty / 1000m; return true; }
            if (f == Kg && t == G) { result = qty * 1000m; return true; }
            if (f == Ml && t == L) { result = qty / 1000m; return true; }
            if (f == L && t == Ml) { result = qty * 1000m; return true; }
            // Pack and pc convert only with a positive pack size. Example: 2 pack with 24 per pack
            // gives 48 pc.
            if (unitsPerPack > 0)
            {
                if (f == Pack && t == Pc) { result = qty * unitsPerPack; return true; }
                if (f == Pc && t == Pack) { result = qty / unitsPerPack; return true; }
            }
            return false;
        }

        /// <summary>The units a recipe line may pick for an ingredient: its own unit (blank = pc) and
        /// the one unit it converts to.</summary>
        public static List<string> Choices(string ingredientUnit, decimal unitsPerPack)
        {
            // The first entry keeps the ingredient's unit as typed; only the added alternative
            // uses canonical spelling.
            var list = new List<string> { Fmt.IsBlank(ingredientUnit) ? Pc : ingredientUnit.Trim() };
            string u = Canon(ingredientUnit);
            if (u == G) list.Add(Kg);
            else if (u == Kg) list.Add(G);
            else if (u == Ml) list.Add(L);
            else if (u == L) list.Add(Ml);
            else if (unitsPerPack > 0)
            {
                if (u == Pc) list.Add(Pack);
                else if (u == Pack) list.Add(Pc);
            }
            return list;
        }
    }
}
