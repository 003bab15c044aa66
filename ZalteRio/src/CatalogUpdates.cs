using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>
    /// Suggests updates to the shop's own products from the product catalogue.
    ///
    /// A product is matched by its trade barcode, or else by its name, and what
    /// the catalogue has that the shop's row lacks or names differently is put
    /// to whoever owns the shop:
    ///
    ///   a corrected name, in the shop's language;
    ///   the pack size, when the name carries none;
    ///   a description;
    ///   a trade barcode;
    ///   a picture;
    ///   a category (asked about, never taken on its own).
    ///
    /// Every offer can be turned down line by line, and a dismissed offer stays
    /// dismissed.
    /// </summary>
    public static class CatalogUpdates
    {
        // The fields the shop chooses between, in the order it is shown them.
        public const string FName = "name";
        public const string FSize = "size";
        public const string FDesc = "description";
        public const string FBarcode = "barcode";
        public const string FPicture = "picture";
        public const string FCategory = "category";
        public static readonly string[] Fields = { FName, FSize, FDesc, FBarcode, FPicture, FCategory };

        // How a product was matched: by exact barcode first, and name after.
        public const string ByBarcode = "barcode";
        public const string ByName = "name";

        /// <summary>Does a name read as it should in the shop's language (right
        /// script, or saying nothing).</summary>
        public static bool InLanguage(string text, string language)
        {
            // An unknown language or an empty name is never a reason to refuse, so both pass.
            if (string.IsNullOrEmpty(language) || string.IsNullOrWhiteSpace(text)) return true;
            bool ar = L.LanguageOf(language) == "ar";
            bool hasArabic = false, hasLatin = false;
            foreach (char c in text)
            {
                // Only the basic Arabic block counts as Arabic here; presentation forms and the
                // supplement blocks do not.
                if (c >= 0x0600 && c <= 0x06FF) hasArabic = true;
                else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) hasLatin = true;
            }
            // For Arabic a name passes when it has Arabic letters, or no Latin letters at all
            // (digits and units only); for any other language it passes only without Arabic
            // letters.
            return ar ? (hasArabic || !hasLatin) : !hasArabic;
        }

        /// <summary>A name with what writes it differently (ا/أ/إ/آ, ى/ي, ة/ه) and
        /// what is only punctuation taken out, so the same product is one
        /// product however it was typed.</summary>
        public static string NameKey(string name)
        {
            string n = ProductIO.Norm(name);
            var sb = new StringBuilder(n.Length);
            foreach (char ch in n)
            {
                char c = ch;
                // Both Arabic-Indic and extended (Persian) digits become ASCII, so "٥٠٠" and "500"
                // give the same key.
                if (c >= 0x0660 && c <= 0x0669) c = (char)('0' + (c - 0x0660));
                else if (c >= 0x06F0 && c <= 0x06F9) c = (char)('0' + (c - 0x06F0));
                // Hamza and madda forms of alif fold to bare alif, matching how the same word is
                // typed with or without them.
                if (c == 'آ' || c == 'أ' || c == 'إ' || c == 'ٱ') c = 'ا';
                else if (c == 'ة') c = 'ه';
                else if (c == 'ى') c = 'ي';
                else if (c == 'ؤ') c = 'و';
                else if (c == 'ئ') c = 'ي';
                // Tatweel only stretches a word: it is dropped with the punctuation.
                if (c == 'ـ' || c == '.' || c == ',' || c == '،' || c == '(' || c == ')' ||
                    c == '/' || c == '\'' || c == '+' || c == '*' || c == '[' || c == ']') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The lookbehind keeps a number inside a longer word or decimal from starting a match; the
        /// lookahead stops a unit such as "l" or "g" matching the first letter of a longer word.
        /// Longer units sit before their prefixes so "مجم" wins over "مج" and "ml" over "m". A pack
        /// like "6 x 330 ml" matches whole.
        /// </summary>
        static readonly Regex SizeRx = new Regex(
            @"(?<![\w.])\d+(?:[.,]\d+)?\s*(?:[x×*]\s*\d+(?:[.,]\d+)?\s*)?(?:مجم|كجم|كيلو|جرام|جم|مل|ملي|لتر|ك|kg|gm|gr|g|mg|ml|ltr|lt|l|قطعة|قطع|كيس|أكياس|اكياس|رول|pcs)(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The pack size that is named in a product name, as written.</summary>
        public static string SizeOf(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Arabic-Indic digits are read as the plain ones.
            var t = new StringBuilder(name.Length);
            // Only the Arabic-Indic range is mapped here, unlike NameKey, which also maps the
            // extended digits.
            foreach (char c in name) t.Append(c >= 0x0660 && c <= 0x0669 ? (char)('0' + (c - 0x0660)) : c);
            var m = SizeRx.Match(t.ToString());
            if (!m.Success) return "";
            // Inner runs of spaces collapse to one, so "500   ml" is offered as "500 ml".
            return Regex.Replace(m.Value.Trim(), @"\s+", " ");
        }

        /// <summary>An offer's identity: the same proposal gives the same key,
        /// so turning it down once keeps it turned down.</summary>
        public static string ValueKey(string field, string value)
        {
            // Text fields are keyed by their NameKey, so the same offer retyped with other
            // spelling or punctuation stays dismissed; barcode and picture values are keyed as
            // written, only trimmed.
            string k = field == FName || field == FDesc || field == FSize || field == FCategory
                ? NameKey(value) : (value ?? "").Trim();
            using (var sha = SHA256.Create())
            {
                // The field name goes into the hash, so the same text offered as a name and as a
                // description gives two keys.
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(field + "\n" + k));
                var sb = new StringBuilder(16);
                // Only the first 8 bytes are kept, giving a 16-character hex key.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static string DismissKey(string productId, string field, string valueKey)
            => productId + "|" + field + "|" + valueKey;
        public static string DismissKey(string productId, Change c)
            => DismissKey(productId, c.Field, c.ValueKey);

        /// <summary>The dismissal keys of every change among the given fields,
        /// and of the size that comes with an offered name.</summary>
        public static List<string> DismissKeys(Mine m, Suggestion s,
            System.Collections.Generic.ICollection<string> fields)
        {
            var keys = new List<string>();
            if (m == null || s == null || fields == null) return keys;
            foreach (var c in s.Changes)
                if (fields.Contains(c.Field)) keys.Add(DismissKey(m.Id, c));
            var nameC = s.Get(FName);
            // An offered name can carry a size that is not offered on its own, so dismissing the
            // name also dismisses that implied size; otherwise the size would turn up on the next
            // run.
            if (nameC != null && fields.Contains(FName))
            {
                var sz = SizeOf(nameC.New);
                // This mirrors the size rule in For: a size is only implied when the shop's name
                // has none.
                if (sz.Length > 0 && SizeOf(m.Name).Length == 0)
                    keys.Add(DismissKey(m.Id, FSize, ValueKey(FSize, sz)));
            }
            return keys;
        }

        public static List<Suggestion> Compute(IList<Mine> mine, Index idx, Options o)
        {
            var list = new List<Suggestion>();
            if (mine == null || idx == null) return list;
            // Taken is built once for the whole list, so every product's offers are checked
            // against the names and barcodes of all the others.
            var taken = new Taken(mine);
            foreach (var m in mine)
            {
                var s = For(m, taken, idx, o);
                if (s != null) list.Add(s);
            }
            return list;
        }

        public static Suggestion For(Mine m, IList<Mine> all, Index idx, Options o)
            => For(m, new Taken(all), idx, o);

        static Suggestion For(Mine m, Taken taken, Index idx, Options o)
        {
            // A sample is not the shop's, and a Skip row is not wanted: neither
            // is asked about.
            if (m == null || m.Skip || m.Sample || idx == null) return null;
            o = o ?? new Options();
            string lang = o.Language ?? "";
            string code = (m.Barcode ?? "").Trim();
            CatalogItem hit;
            string by;
            // Only a code that passes the trade-code check is looked up; an in-house code falls
            // back to the name.
            if (code.Length > 0 && Gtin.IsTradeCode(code))
            {
                // The exact barcode.
                hit = idx.FindBarcode(code);
                by = ByBarcode;
            }
            else
            {
                // By name, when there is no trade barcode to go by.
                hit = idx.FindName(m.Name);
                by = ByName;
            }
            if (hit == null) return null;

            var s = new Suggestion { ProductId = m.Id, ProductName = m.Name, MatchedBy = by, Item = hit };
            string name = (hit.Name ?? "").Trim();
            // A name that does not read in the shop's language is replaced by
            // the item's name in that language, or not offered at all.
            if (!InLanguage(name, lang)) name = (hit.NameIn(lang) ?? "").Trim();
            if (!InLanguage(name, lang)) name = "";
            // An offered name carries its own size, so the size is only offered
            // on its own when no name is.
            bool nameOffered = false;
            // A name already used by another of the shop's products is not offered, so taking it
            // could not make two rows with one name.
            if (name.Length > 0 && NameKey(name) != NameKey(m.Name) && !taken.NameUsed(name, m.Id))
            {
                Add(s, m, o, new Change { Field = FName, Old = m.Name, New = name, On = true });
                // Add may drop the change as dismissed, so whether a name was offered is read back
                // from the suggestion.
                nameOffered = s.Get(FName) != null;
            }
            string size = o.SizeOf == null ? "" : (o.SizeOf(hit) ?? "").Trim();
            // With no size from the options, the size in the catalogue name is used; it can be
            // empty.
            if (size.Length == 0) size = SizeOf(name);
            // The check is on the name as it would read after the size is appended, the same
            // string Resolve builds.
            if (size.Length > 0 && !nameOffered && SizeOf(m.Name).Length == 0
                && !taken.NameUsed(m.Name.Trim() + " " + size, m.Id))
                Add(s, m, o, new Change { Field = FSize, Old = "", New = size, On = true });
            string desc = (hit.EnglishLine ?? "").Trim();
            if (desc.Length > 0 && ProductIO.Norm(desc) != ProductIO.Norm(m.Description))
                Add(s, m, o, new Change { Field = FDesc, Old = m.Description ?? "", New = desc, On = Fmt.IsBlank(m.Description) });
            string bc = (hit.Barcode ?? "").Trim();
            // A barcode is only offered after a name match: on a barcode match the codes already
            // agree.
            if (by == ByName && Gtin.IsTradeCode(bc) && !taken.CodeUsed(bc, m.Id))
            {
                if (code.Length == 0)
                    Add(s, m, o, new Change { Field = FBarcode, Old = "", New = bc, On = true });
                else
                    // A barcode already there and a different one in the
                    // catalogue: which is the right one is on the shop's
                    // packet, not something this could decide on its own.
                    Add(s, m, o, new Change { Field = FBarcode, Old = code, New = bc, On = false, Ask = true, Note = "inhouse" });
            }
            if (o.HasPicture != null ? o.HasPicture(hit) : hit.HasImage)
            {
                if (!m.HasPicture)
                {
                    string src = o.PictureSource == null ? "" : (o.PictureSource(hit) ?? "");
                    Add(s, m, o, new Change
                    {
                        Field = FPicture, Old = "",
                        New = src.Length > 0 ? src : "b:" + bc + "#" + hit.Picture,
                        On = true
                    });
                }
                else if (m.PictureFromCatalog && o.PictureSource != null)
                {
                    string src = o.PictureSource(hit) ?? "";
                    // The same source is what is already here and says nothing.
                    if (src.Length > 0 && !string.Equals(src, m.PictureSource ?? "", StringComparison.OrdinalIgnoreCase))
                        Add(s, m, o, new Change
                        {
                            Field = FPicture, Old = m.PictureSource ?? "", New = src,
                            On = true, Note = "newer"
                        });
                }
            }
            // Returning here keeps a category difference alone from producing a suggestion.
            if (s.Changes.Count == 0) return null;

            // The category is only offered alongside other changes, and is
            // always asked about: a category that resolves to the shop's own
            // is the same choice, whatever string it came out of.
            string cat = (hit.Category ?? "").Trim();
            // A category in the wrong script still passes when CategoryShown gives it a display
            // name.
            if (cat.Length > 0 && (InLanguage(cat, lang) || (o.CategoryShown != null && !string.IsNullOrEmpty(o.CategoryShown(cat)))))
            {
                string key = o.CategoryKey == null ? cat : (o.CategoryKey(cat) ?? cat);
                // The comparison is on the resolved key, case-insensitive, so only a real change
                // of category is offered.
                if (!string.Equals(key.Trim(), (m.Category ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    Add(s, m, o, new Change { Field = FCategory, Old = m.Category ?? "", New = key.Trim(), On = false, Ask = true });
            }
            return s;
        }

        static void Add(Suggestion s, Mine m, Options o, Change c)
        {
            // ValueKey is set before the dismissal check because DismissKey is built from it.
            c.ValueKey = ValueKey(c.Field, c.New);
            if (o.Dismissed != null && o.Dismissed.Contains(DismissKey(m.Id, c))) return;
            s.Changes.Add(c);
        }

        public static int Count(List<Suggestion> list) => list == null ? 0 : list.Count;

        /// <summary>What the product comes to with the chosen offers taken.</summary>
        public static Result Resolve(Mine m, Suggestion s, ICollection<string> accepted)
        {
            // Every field starts from the product's own value, so fields not accepted come back
            // unchanged.
            var r = new Result { Name = m.Name ?? "", Description = m.Description ?? "", Barcode = m.Barcode ?? "", Category = m.Category ?? "" };
            if (s == null || accepted == null) return r;
            Change c;
            // The name carries its size, whether it was taken separately or
            // with it.
            if (accepted.Contains(FName) && (c = s.Get(FName)) != null) { r.Name = c.New; r.Applied.Add(FName); }
            else if (accepted.Contains(FSize) && (c = s.Get(FSize)) != null)
            { r.Name = (m.Name ?? "").Trim() + " " + c.New; r.Applied.Add(FSize); }
            if (accepted.Contains(FDesc) && (c = s.Get(FDesc)) != null) { r.Description = c.New; r.Applied.Add(FDesc); }
            if (accepted.Contains(FBarcode) && (c = s.Get(FBarcode)) != null) { r.Barcode = c.New; r.Applied.Add(FBarcode); }
            if (accepted.Contains(FCategory) && (c = s.Get(FCategory)) != null) { r.Category = c.New; r.Applied.Add(FCategory); }
            // Picture is only flagged; fetching the picture is left to the caller.
            if (accepted.Contains(FPicture) && s.Get(FPicture) != null) { r.Picture = true; r.Applied.Add(FPicture); }
            return r;
        }

        /// <summary>What "take everything" puts forward: every offer except
        /// those that have to be asked about, which can still be ticked one
        /// at a time.</summary>
        public static List<string> SelectAll(Suggestion s)
        {
            var fields = new List<string>();
            if (s == null) return fields;
            foreach (var c in s.Changes)
                if (!c.Ask) fields.Add(c.Field);
            return fields;
        }

        /// <summary>The offers ticked by default, read from the suggestion
        /// itself.</summary>
        public static List<string> Recommended(Suggestion s)
        {
            var fields = new List<string>();
            if (s != null)
                foreach (var c in s.Changes)
                    if (c.On) fields.Add(c.Field);
            return fields;
        }

        public sealed class Mine
        {
            public string Id = "", Name = "", Description = "", Barcode = "", Category = "", PictureSource = "";
            public bool HasPicture, PictureFromCatalog, Skip, Sample;
        }

        public sealed class Change
        {
            public string Field = "", Old = "", New = "", ValueKey = "", Note = "";
            public bool On, Ask;
        }

        public sealed class Suggestion
        {
            public string ProductId = "", ProductName = "", MatchedBy = "";
            public CatalogItem Item;
            public readonly List<Change> Changes = new List<Change>();
            public Change Get(string field)
            {
                foreach (var c in Changes) if (c.Field == field) return c;
                return null;
            }
        }

        public sealed class Index
        {
            public int Count;
            readonly Dictionary<string, CatalogItem> _bc = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
            readonly Dictionary<string, CatalogItem> _name = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);

            public Index(IEnumerable<CatalogItem> items)
            {
                if (items == null) return;
                var tied = new HashSet<string>(StringComparer.Ordinal);
                foreach (var it in items)
                {
                    if (it == null || string.IsNullOrWhiteSpace(it.Name)) continue;
                    Count++;
                    string c = (it.Barcode ?? "").Trim();
                    if (c.Length > 0)
                    {
                        // The first item with a barcode keeps it; later duplicates do not replace
                        // it.
                        if (!_bc.ContainsKey(c)) _bc[c] = it;
                        // Every variant of the code is also indexed, so a lookup in another length
                        // of the same code finds the item.
                        foreach (var alt in Gtin.Variants(c)) if (!_bc.ContainsKey(alt)) _bc[alt] = it;
                    }
                    string k = NameKey(it.Name);
                    // Keys under 3 characters are too short to trust as a match; a key marked tied
                    // stays unusable for the rest of the build.
                    if (k.Length < 3 || tied.Contains(k)) continue;
                    CatalogItem prev;
                    if (_name.TryGetValue(k, out prev))
                    {
                        // Two different products with one name key make the name ambiguous, so it
                        // is removed and never matched by name.
                        if (!SameProduct(prev, it)) { _name.Remove(k); tied.Add(k); }
                    }
                    else _name[k] = it;
                }
            }

            static bool SameProduct(CatalogItem a, CatalogItem b)
            {
                string ca = (a.Barcode ?? "").Trim(), cb = (b.Barcode ?? "").Trim();
                // When either barcode is blank the items are the same only if both are blank.
                if (ca.Length == 0 || cb.Length == 0) return ca == cb;
                return Gtin.Variants(ca).Contains(cb);
            }

            public CatalogItem FindBarcode(string code)
            {
                code = (code ?? "").Trim();
                if (code.Length == 0) return null;
                CatalogItem it;
                if (_bc.TryGetValue(code, out it)) return it;
                foreach (var alt in Gtin.Variants(code)) if (_bc.TryGetValue(alt, out it)) return it;
                return null;
            }

            public CatalogItem FindName(string name)
            {
                string k = NameKey(name);
                CatalogItem it;
                return k.Length >= 3 && _name.TryGetValue(k, out it) ? it : null;
            }
        }

        public sealed class Options
        {
            /// <summary>Where the item's picture comes from, when it is offered.</summary>
            public Func<CatalogItem, string> PictureSource;
            public Func<CatalogItem, bool> HasPicture;
            public Func<CatalogItem, string> SizeOf;
            public Func<string, string> CategoryKey;
            /// <summary>How the item's category is shown, when it has a name
            /// that can be shown.</summary>
            public Func<string, string> CategoryShown;
            public ICollection<string> Dismissed;
            /// <summary>The shop's own language: a name that does not read in
            /// it is not offered, unless the item has one that does.</summary>
            public string Language;
        }

        sealed class Taken
        {
            public readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> Codes = new Dictionary<string, string>(StringComparer.Ordinal);
            public Taken(IList<Mine> all)
            {
                if (all == null) return;
                foreach (var m in all)
                {
                    if (m == null) continue;
                    string key = ProductIO.Norm(m.Name);
                    // The first product with a name owns it; a later duplicate does not replace
                    // it.
                    if (key.Length > 0 && !Names.ContainsKey(key)) Names[key] = m.Id;
                    foreach (var v in Gtin.Variants(m.Barcode)) if (!Codes.ContainsKey(v)) Codes[v] = m.Id;
                }
            }
            /// <summary>
            /// A name belonging to the excepted product itself does not count as used.
            /// </summary>
            public bool NameUsed(string name, string except)
            { string id; return Names.TryGetValue(ProductIO.Norm(name), out id) && id != except; }
            public bool CodeUsed(string code, string except)
            { foreach (var v in Gtin.Variants(code)) { string id; if (Codes.TryGetValue(v, out id) && id != except) return true; } return false; }
        }

        public sealed class Result
        {
            public string Name = "", Description = "", Barcode = "", Category = "";
            public bool Picture;
            public readonly List<string> Applied = new List<string>();
        }
    }
}
