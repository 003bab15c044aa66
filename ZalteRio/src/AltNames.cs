namespace ZalteRio
{
    using System;
    using System.Collections.Generic;

    // How a product's alternative name is shown: the main name, the alternative, or both.
    // Default 'both'.
    public static class AltNames
    {
        public const string ShowSetting = "alt_name_show";
        public const string ReceiptSetting = "receipt_alt_name";

        public const string Main = "main";
        public const string Alt = "alt";
        public const string Both = "both";
        public static readonly string[] Modes = new string[] { Main, Alt, Both };

        // Unknown or empty reads as the default. A caller that wants to tell "invalid" from "unset"
        // checks Modes itself.
        public static string Mode(string value)
        {
            string v = (value ?? "").Trim().ToLowerInvariant();
            if (v == Main) { return Main; }
            // "alternative" and "alt_name" are also accepted as Alt.
            if (v == Alt || v == "alternative" || v == "alt_name") { return Alt; }
            // Anything not recognised, including null or empty, reads as Both.
            return Both;
        }

        public static string Mode(ISettings settings)
        {
            return Mode(settings == null ? null : settings.Get(ShowSetting, Both));
        }

        // What this reader gets of a mode setting: under 'both', an Arabic-script reader leads with
        // the alternative name when only that one is in Arabic script.
        public static string ForReader(string mode, string name, string alt, bool readerArabic)
        {
            string m = Mode(mode);
            if (m != Both || !readerArabic) { return m; }
            // Only under Both for an Arabic reader, and only when the alternative alone is Arabic
            // script.
            return HasArabic(alt) && !HasArabic(name) ? Alt : m;
        }

        // Whether a string holds any Arabic-script letter.
        public static bool HasArabic(string s)
        {
            if (string.IsNullOrEmpty(s)) { return false; }
            foreach (char c in s)
            {
                if ((c >= '\u0620' && c <= '\u064a') ||   // Arabic letters
                    (c >= '\u066e' && c <= '\u06d3') ||   // Arabic extended letters
                    (c >= '\u0750' && c <= '\u077f') ||   // Arabic supplement
                    (c >= '\ufb50' && c <= '\ufdff') ||   // presentation forms A
                    (c >= '\ufe70' && c <= '\ufefc'))     // presentation forms B
                {
                    return true;
                }
            }
            return false;
        }

        public static bool OnReceipt(ISettings settings)
        {
            return settings != null && settings.GetBool(ReceiptSetting, false);
        }

        // The name a product is shown by first: 'alt' -> the alternative name, otherwise the name.
        // An 'alt' with no alternative name falls back to the name, so a caption is never empty.
        public static string First(string name, string alt, string mode)
        {
            name = (name ?? "").Trim();
            alt = (alt ?? "").Trim();
            // An Alt mode with a blank alternative shows the name, so a caption is never empty.
            return Mode(mode) == Alt && alt.Length > 0 ? alt : name;
        }

        public static string First(Product p, string mode)
        {
            return First(p.Name, p.AltName, mode);
        }

        // The name shown second: nothing under 'main', the name under 'alt', the alternative under
        // 'both'. Empty when there is no alternative or it equals the name.
        public static string Second(string name, string alt, string mode)
        {
            name = (name ?? "").Trim();
            alt = (alt ?? "").Trim();
            // An alternative equal to the name is never shown twice.
            if (alt.Length == 0 || alt == name) { return ""; }
            switch (Mode(mode))
            {
                case Main: return "";
                case Alt: return name;
                default: return alt;
            }
        }

        public static string Second(Product p, string mode)
        {
            return Second(p.Name, p.AltName, mode);
        }

        // One line for every surface that names a product without pictures.
        public static string Line(string name, string alt, string mode)
        {
            string a = First(name, alt, mode);
            string b = Second(name, alt, mode);
            if (b.Length == 0) { return a; }
            // Only Both joins the two names; under Alt the name is second but not joined into the
            // line.
            return Mode(mode) == Both
                ? a + "  ·  " + b
                : a;
        }

        // Stock search over name, alternative name and barcode.
        public static bool Matches(Product p, string q)
        {
            if (p == null) { return false; }
            if (string.IsNullOrEmpty(q)) { return true; }
            // Both the product text and q are lower-cased, so the match ignores case.
            q = q.ToLowerInvariant();
            if ((p.Name ?? "").ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0) { return true; }
            if (p.HasAltName && p.AltName.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0) { return true; }
            return !Fmt.IsBlank(p.Barcode) && p.Barcode.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0;
        }

        // Sets a tile's captions for the show mode. Only captions that differ from the name are set.
        public static void Tile(Product p, string mode, bool readerArabic, Action<string, string> set)
        {
            if (p == null) { return; }
            Tile(p, ForReader(mode, p.Name, p.AltName, readerArabic), set);
        }

        public static void Tile(Product p, string mode, Action<string, string> set)
        {
            // Products without an alternative name set nothing at all.
            if (p == null || !p.HasAltName || set == null) { return; }
            string alt = p.AltName.Trim();
            set("alt_name", alt);
            string show = First(p, mode);
            string second = Second(p, mode);
            string cart = Line(p.Name, alt, mode);
            // Each caption is set only when it differs from the trimmed name, so a tile falls back
            // to its name.
            if (show != (p.Name ?? "").Trim()) { set("show", show); }
            if (second.Length > 0) { set(Alt, second); }
            if (cart != (p.Name ?? "").Trim()) { set("cart", cart); }
        }

        // Product id -> alternative name, for the products that have one; null when none has.
        public static Dictionary<string, string> Map(IEnumerable<Product> products)
        {
            Dictionary<string, string> m = null;
            // A null sequence reads as empty; the list copy walks the input once.
            foreach (Product p in products == null ? new Product[0] : new List<Product>(products).ToArray())
            {
                if (p == null || !p.HasAltName || Fmt.IsBlank(p.Id)) { continue; }
                if (m == null) { m = new Dictionary<string, string>(StringComparer.Ordinal); }
                // A later product with the same id overwrites the earlier one.
                m[p.Id] = p.AltName.Trim();
            }
            // Callers get null, not an empty map, when no product has an alternative.
            return m;
        }

        // Name and alternative name from a catalog's Amharic and English names. An Amharic shop, or a
        // row with no English name, leads with the Amharic name and keeps the English as the
        // alternative; otherwise the English leads and the Amharic is the alternative.
        public static void FromCatalog(string nameAr, string nameEn, bool arabicShop, out string name, out string alt)
        {
            nameAr = (nameAr ?? "").Trim();
            nameEn = (nameEn ?? "").Trim();
            if (arabicShop || nameEn.Length == 0)
            {
                name = nameAr.Length > 0 ? nameAr : nameEn;
                // The English name stays behind only when the Amharic one took its place.
                alt = name == nameAr ? nameEn : "";
            }
            else
            {
                name = nameEn;
                alt = nameAr;
            }
            // Identical names keep no alternative.
            if (alt == name) { alt = ""; }
        }
    }
}
