/*
 * Defines the units weighed goods are sold in and the conversions between them. A unit is a code,
 * a dimension and a size in grams or millilitres. A fixed built-in table is extended by a
 * configured custom list that is searched first. Canon turns typed or localized unit text into a
 * code and Find maps that code to a unit; DimOf, Measured, Convert, ShowUnit, Label and Qty3 build
 * on that pair. ParseCustom and WriteCustom move the custom list to and from JSON with the same
 * code cleaning and name clipping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>A unit of weight or volume; Base is its size in g or ml.</summary>
    public sealed class WeighUnit
    {
        /// <summary>
        /// Set for units read by ParseCustom; Label then prefers Name over localized words.
        /// </summary>
        public bool Custom;
        public string Code = "";
        public WeighDim Dim = WeighDim.Other;
        /// <summary>
        /// Size of one unit in g for mass or ml for volume; Convert divides by the target's Base.
        /// </summary>
        public decimal Base = 1m;
        public string Name = "";

        public WeighUnit()
        {
        }

        public WeighUnit(string code, WeighDim dim, decimal b)
        {
            Code = code;
            Dim = dim;
            Base = b;
        }
    }

    public static class WeighUnits
    {
        public const string G = "g";
        public const string Kg = "kg";
        public const string G100 = "100g";
        public const string Quarter = "quarter";
        public const string Lb = "lb";
        public const string Oz = "oz";
        public const string Tola = "tola";
        public const string Ml = "ml";
        public const string L = "l";
        public const string Pc = "pc";

        /// <summary>
        /// Grams per tola, pound and ounce, used as the Base of those built-in units.
        /// </summary>
        public const decimal TolaGrams = 11.6638038m;
        public const decimal LbGrams = 453.59237m;
        public const decimal OzGrams = 28.349523125m;

        /// <summary>
        /// Sizes are in the smallest unit of each dimension; pc is the only count unit here.
        /// </summary>
        private static readonly WeighUnit[] BuiltIn = new WeighUnit[]
        {
            new WeighUnit(G, WeighDim.Mass, 1m),
            new WeighUnit(Kg, WeighDim.Mass, 1000m),
            new WeighUnit(G100, WeighDim.Mass, 100m),
            new WeighUnit(Quarter, WeighDim.Mass, 250m),
            new WeighUnit(Lb, WeighDim.Mass, LbGrams),
            new WeighUnit(Oz, WeighDim.Mass, OzGrams),
            new WeighUnit(Tola, WeighDim.Mass, TolaGrams),
            new WeighUnit(Ml, WeighDim.Volume, 1m),
            new WeighUnit(L, WeighDim.Volume, 1000m),
            new WeighUnit(Pc, WeighDim.Count, 1m)
        };

        public static string[] Codes
        {
            get
            {
                // A new array on each read, so callers cannot change the table.
                string[] codes = new string[BuiltIn.Length];
                for (int i = 0; i < codes.Length; i++) codes[i] = BuiltIn[i].Code;
                return codes;
            }
        }

        public static string Canon(string unit, IList<WeighUnit> custom)
        {
            // Custom units match by code against the lowercased text or by name against the
            // trimmed text, ignoring case, and win over every alias below.
            string trimmed = (unit ?? "").Trim();
            string lower = trimmed.ToLowerInvariant().Replace("  ", " ");
            if (custom != null)
            {
                foreach (WeighUnit u in custom)
                {
                    if (u == null) continue;
                    if (string.Equals(u.Code, lower, StringComparison.OrdinalIgnoreCase)
                        || (!Fmt.IsBlank(u.Name) && string.Equals(u.Name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
                        return u.Code;
                }
            }
            // Aliases are compared with case, all spaces and trailing dots removed, so '100 g.'
            // and '100G' both give 100g and 'KGS' gives kg.
            switch (lower.Replace(" ", "").TrimEnd('.'))
            {
                case G100:
                case "100غ":
                case "100gm":
                case "100gr":
                case "100جم":
                case "١٠٠جم":
                case "100gram":
                case "100جرام":
                case "١٠٠جرام":
                case "100غرام":
                case "100grams":
                    return G100;
                case "250g":
                case "1/4kg":
                case Quarter:
                case "ربعكيلو":
                case "ربعكيلة":
                case "qtr":
                case "¼kg":
                case "ربع":
                case "١/٤كجم":
                case "1/4كجم":
                    return Quarter;
                case "pound":
                case "باوند":
                case "پاؤنڈ":
                case "पाउंड":
                case "رطل":
                case "lbs":
                case "pounds":
                case Lb:
                    return Lb;
                case "اونس":
                case "ounce":
                case "أوقية":
                case "اوقية":
                case "أونصة":
                case "اونصة":
                case "اونصه":
                case "औंस":
                case "ounces":
                case Oz:
                    return Oz;
                case Tola:
                case "تولة":
                case "توله":
                case "تولا":
                case "तोला":
                case "تولہ":
                case "tolas":
                case "tolah":
                    return Tola;
                case "گرام":
                case "ग्राम":
                case "gms":
                case "gm":
                    return G;
                case "किलो":
                case "کلوگرام":
                case "kgs":
                case "کلو":
                    return Kg;
                case "मिली":
                case "ملیلیٹر":
                case "ملی":
                    return Ml;
                case "लीटर":
                case "لیٹر":
                    return L;
                // Anything else, plain 'kg' or 'ml' included, is resolved by RecipeUnits.Canon
                // from the trimmed text in its original case.
                default:
                    return RecipeUnits.Canon(trimmed);
            }
        }

        public static string Canon(string unit)
        {
            return Canon(unit, null);
        }

        public static WeighUnit Find(string code, IList<WeighUnit> custom)
        {
            // Custom units are searched before built-ins, so a custom unit with a built-in code
            // replaces it; an unknown code gives null.
            string canon = Canon(code, custom);
            if (custom != null)
            {
                foreach (WeighUnit u in custom)
                {
                    if (u != null && u.Code == canon) return u;
                }
            }
            foreach (WeighUnit u in BuiltIn)
            {
                if (u.Code == canon) return u;
            }
            return null;
        }

        public static WeighDim DimOf(string unit, IList<WeighUnit> custom)
        {
            WeighUnit u = Find(unit, custom);
            // Unknown units report Other, which Measured and Convert treat as not measurable.
            if (u != null) return u.Dim;
            return WeighDim.Other;
        }

        public static bool Measured(string unit, IList<WeighUnit> custom)
        {
            WeighDim dim = DimOf(unit, custom);
            return dim == WeighDim.Mass || dim == WeighDim.Volume;
        }

        public static bool Convert(decimal qty, string from, string to, IList<WeighUnit> custom, out decimal result)
        {
            // Result starts as qty, so equal canonical codes return it unchanged even when the
            // unit is unknown.
            result = qty;
            string fromCode = Canon(from, custom);
            string toCode = Canon(to, custom);
            if (fromCode == toCode) return true;
            WeighUnit f = Find(fromCode, custom);
            WeighUnit t = Find(toCode, custom);
            // Fails for unknown units, differing dimensions, the default or Other dimension, or a
            // non-positive target size; result then still holds qty.
            if (f == null || t == null || f.Dim != t.Dim || f.Dim == default(WeighDim) || f.Dim == WeighDim.Other || t.Base <= 0m)
                return false;
            // Scales through the shared base: 2 lb to g is 2 × 453.59237 / 1 = 907.18474, and 1500
            // g to kg is 1500 × 1 / 1000 = 1.5.
            result = qty * f.Base / t.Base;
            return true;
        }

        public static decimal Round(decimal qty)
        {
            // Three places with halves away from zero: 0.0005 becomes 0.001 and -0.0005 becomes
            // -0.001.
            return Math.Round(qty, 3, MidpointRounding.AwayFromZero);
        }

        public static string Label(string unit, string locale, IList<WeighUnit> custom)
        {
            WeighUnit u = Find(unit, custom);
            // Unknown units print as typed, custom units print their name, and built-ins use the
            // localized word for the current or given locale.
            if (u == null) return (unit ?? "").Trim();
            if (u.Custom && !Fmt.IsBlank(u.Name)) return u.Name.Trim();
            string text = locale == null ? ZalteRio.L.T("wgt_u_" + u.Code) : ZalteRio.L.GetIn("wgt_u_" + u.Code, locale);
            // A lookup that echoes its key back means no word exists, so the code prints instead.
            if (!Fmt.IsBlank(text) && text != "wgt_u_" + u.Code) return text;
            return u.Code;
        }

        /// <summary>The unit a sum of this product's quantities is shown in.</summary>
        public static string ShowUnit(string productUnit, IList<WeighUnit> custom)
        {
            WeighUnit u = Find(productUnit, custom);
            // Unknown units default to kg. Grams, millilitres and pounds keep their own unit;
            // every other mass sums in kg and every other volume in l, so oz or quarter totals
            // show in kg.
            if (u == null) return Kg;
            if (u.Dim == WeighDim.Mass)
            {
                if (u.Code == G) return G;
                if (u.Code == Lb) return Lb;
                return Kg;
            }
            if (u.Dim == WeighDim.Volume)
            {
                if (u.Code == Ml) return Ml;
                return L;
            }
            return u.Code;
        }

        public static string Qty3(decimal q, string unit, IList<WeighUnit> custom)
        {
            string canon = Canon(unit, custom);
            // Whole quantities in g or ml print with no decimals, such as 750; everything else
            // gets exactly three, so 0.75 kg prints 0.750.
            if ((canon == G || canon == Ml) && q == Math.Truncate(q))
                return ((long)q).ToString(CultureInfo.InvariantCulture);
            return q.ToString("0.000", CultureInfo.InvariantCulture);
        }

        public static List<WeighUnit> ParseCustom(string json)
        {
            List<WeighUnit> units = new List<WeighUnit>();
            if (Fmt.IsBlank(json)) return units;
            object parsed;
            try
            {
                // JSON that raises FormatException yields an empty list, and so does JSON that is
                // not an array.
                parsed = JsonText.Parse(json);
            }
            catch (FormatException)
            {
                return units;
            }
            List<object> list = parsed as List<object>;
            if (list == null) return units;
            foreach (object o in list)
            {
                string code = CleanCode(JsonText.Str(o, "code"));
                decimal b = JsonText.Dec(o, "base");
                string dim = JsonText.Str(o, "dim").ToLowerInvariant();
                // Entries need a cleaned code, a base above 0 and at most 1,000,000, and a dim of
                // mass or volume; others are skipped.
                if (code.Length == 0 || b <= 0m || b > 1000000m) continue;
                if (dim != "mass" && dim != "volume") continue;
                WeighUnit u = new WeighUnit(code, dim == "mass" ? WeighDim.Mass : WeighDim.Volume, b);
                u.Name = Clip(JsonText.Str(o, "name"), 40);
                u.Custom = true;
                units.Add(u);
                // At most 20 units are kept; the rest of the array is ignored.
                if (units.Count >= 20) break;
            }
            return units;
        }

        public static string WriteCustom(IList<WeighUnit> units)
        {
            List<object> list = new List<object>();
            if (units != null)
            {
                foreach (WeighUnit u in units)
                {
                    // Skips null entries, blank codes, non-positive bases and other dimensions;
                    // codes and names are cleaned and clipped as on reading.
                    if (u == null || CleanCode(u.Code).Length == 0 || u.Base <= 0m) continue;
                    if (u.Dim != WeighDim.Mass && u.Dim != WeighDim.Volume) continue;
                    list.Add(JsonText.Obj()
                        .Set("code", CleanCode(u.Code))
                        .Set("name", Clip(u.Name, 40))
                        .Set("dim", u.Dim == WeighDim.Mass ? "mass" : "volume")
                        .Set("base", u.Base));
                }
            }
            // An empty list writes as an empty string rather than '[]'.
            if (list.Count != 0) return JsonText.Write(list);
            return "";
        }

        public static string CleanCode(string s)
        {
            StringBuilder sb = new StringBuilder();
            string lower = (s ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                // Keeps the letters, digits and hyphens of the lowercased text, cut to 16
                // characters: ' Sack-50 kg ' becomes 'sack-50kg'.
                if (char.IsLetterOrDigit(c) || c == '-') sb.Append(c);
            }
            string code = sb.ToString();
            if (code.Length <= 16) return code;
            return code.Substring(0, 16);
        }

        internal static string Clip(string s, int max)
        {
            // Tabs and line breaks become spaces so the value stays on one line; trimming comes
            // first, then the text is cut to max characters.
            s = (s ?? "").Trim().Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
            if (s.Length <= max) return s;
            return s.Substring(0, max);
        }
    }
}
