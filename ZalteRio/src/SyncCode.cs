using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio {
    // ====================== Sync code — pairing, and matching ======================
    /// How two shops find each other: a pairing code of 8 characters, shown as two
    /// halves of four, drawn from an alphabet without the look-alike symbols.
    public static class SyncCode {
        /// <summary>
        /// The alphabet has 30 symbols, and every character must come from it, because Normalize
        /// rejects any other character and so a code drawn from elsewhere could never be typed back
        /// in.
        /// </summary>
        public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";
        /// <summary>
        /// Length must be twice IdLength, because Format and Check split the code at IdLength and
        /// show the two halves as equal.
        /// </summary>
        public const int Length = 8;
        public const int IdLength = 4;
        /// <summary>
        /// How long a pairing code stays good to type in, and how many times it can be
        /// tried.
        /// </summary>
        public const int Minutes = 15;
        public const int Tries = 5;

        /// <summary>
        /// Rolls one.
        ///
        /// <para>Random bytes of 232 and above are rejected and drawn again.</para>
        /// </summary>
        public static string New() {
            byte[] b = new byte[Length];
            Host.Random.GetBytes(b);
            var sb = new StringBuilder(Length);
            int i = 0;
            while (sb.Length < Length) {
                // Rejected bytes can use up the buffer before 8 characters are kept, so a fresh
                // batch is drawn and the loop carries on until the code is full.
                if (i >= b.Length) {
                    Host.Random.GetBytes(b);
                    i = 0;
                }
                int v = b[i++];
                // 232 is the largest multiple of 30 below 256, so each symbol is equally likely.
                // Without this cut, bytes 232..255 would favour the first 24 symbols.
                if (v >= 232) continue;
                sb.Append(Alphabet[v % Alphabet.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// What somebody actually typed -> the 8 characters, or "" when it is not one.
        ///
        /// <para>A phone's keyboard may reformat the text as it is typed — capitalise,
        /// or turn "-" into an en-dash — so separators are dropped and case is folded
        /// before comparing.</para>
        ///
        /// <para>Kept apart from <see cref="Id"/>/<see cref="Check"/>, which assume an
        /// INPUT is already normalised.</para>
        /// </summary>
        public static string Normalize(string typed) {
            if (typed == null) return "";
            var sb = new StringBuilder();
            // These are the ASCII hyphen and the Unicode hyphen, non-breaking hyphen, en-dash and
            // em-dash, which a keyboard may put in place of a typed "-".
            const string dashes = "-\u2010\u2011\u2013\u2014";
            foreach (char raw in typed) {
                // Spaces, tabs, underscores and the bidi marks are not part of a code.
                if (    raw == ' '  || raw == '\t'
                     || raw == '_'
                     || raw == '\u200E' || raw == '\u200F') continue;
                if (dashes.IndexOf(raw) >= 0) continue;
                char c = char.ToUpperInvariant(raw);
                if (Alphabet.IndexOf(c) < 0) return "";
                sb.Append(c);
            }
            // Separators can sit anywhere, so "hkxr 7mq2" and "HKXR-7MQ2" both give "HKXR7MQ2". A
            // correct alphabet with the wrong count still gives "".
            return sb.Length == Length ? sb.ToString() : "";
        }

        /// "HKXR-7MQ2", as the two halves SHOWN.
        public static string Format(string code) {
            string c = Normalize(code);
            // Normalising first means Format can take either raw or already-normalised text. An
            // invalid code gives "" rather than a half-formatted one.
            return c.Length == 0 ? "" : c.Substring(0, IdLength) + "-" + c.Substring(IdLength);
        }
        /// The first half of a normalised code, and the second.
        public static string Id(string normalized) { return normalized.Substring(0, IdLength); }
        public static string Check(string normalized) { return normalized.Substring(IdLength); }

        /// The link the QR encodes.
        public static string Link(string appUrl, string code) {
            // Trailing slashes are trimmed so the path never doubles. A null appUrl gives a
            // relative "/sync?code=...", and a bad code leaves code= empty.
            return (appUrl ?? "").TrimEnd('/') + "/sync?code=" + Format(code);
        }
    }
    // ====================== Sync fields — what a record becomes ======================
    /// <summary>
    /// A product as the text VALUES exchanged between stores, one per field.
    /// </summary>
    public static class SyncFields {
        public const string Name = "name", Cat = "cat", Descr = "descr", Price = "price",
            Price2 = "price2", SalePrice = "sale_price", Cost = "cost", Barcode = "barcode",
            Unit = "unit", ByWeight = "by_weight", Cook = "cook", Modifiers = "modifiers",
            Parent = "parent", Variant = "variant", Active = "active", Par = "par",
            EtaCode = "eta_code", Expiry = "expiry", Pic = "pic", Stock = "stock";
        public const string AltName = "alt_name";
        public const string UnitsPerPack = "units_per_pack", PackBarcode = "pack_barcode";

        public static readonly string[] Product = {
            Name, Cat, Descr, Price, Price2, SalePrice, Cost, Barcode, Unit, ByWeight,
            Cook, Modifiers, Parent, Variant, Active, Par, EtaCode, Expiry, Pic,
            AltName, UnitsPerPack, PackBarcode };

        /// <summary>
        /// Amounts travel as whole piastres, quantities as thousandths.
        /// </summary>
        public static string Money(decimal v) { return ZalteRio.Money.ToPiastres(v).ToString(CultureInfo.InvariantCulture); }
        public static string Qty(decimal v) { return ZalteRio.Money.ToThousandths(v).ToString(CultureInfo.InvariantCulture); }
        public static string Flag(bool b) { return b ? "1" : "0"; }
        public static string Date(DateTime d) {
            // DateTime.MinValue stands for "no date" and is sent as "". Fmt.ParseDate is expected
            // to read "" back.
            return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // ---- normalisation — what counts as THE SAME value ----

        /// <summary>
        /// TEXT. Only trimmed; case and accents are kept.
        /// </summary>
        public static string Text(string s) { return (s ?? "").Trim(); }

        /// <summary>
        /// Text that does not parse, including "" or a decimal point, reads as 0 and does not
        /// throw.
        /// </summary>
        public static decimal ToMoney(string s) {
            long v;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                ? ZalteRio.Money.FromPiastres(v) : 0;
        }
        public static decimal ToQty(string s) {
            long v;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                ? ZalteRio.Money.FromThousandths(v) : 0;
        }
        public static long ToLong(string s) {
            long v;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        /// <summary>
        /// Accepts the "1" sent by Flag and also "true". Any other text, null included, reads as
        /// false.
        /// </summary>
        public static bool ToFlag(string s) { return s == "1" || s == "true"; }
        public static DateTime ToDate(string s) { return Fmt.ParseDate(s); }

        /// <summary>
        /// Only the fields that CHANGED against what was said before. With nothing said
        /// before, every field goes.
        /// </summary>
        public static Dictionary<string, string> Diff(
                IDictionary<string, string> now, IDictionary<string, string> before) {
            var out_ = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in now) {
                string v = kv.Value ?? "";
                if (before == null) { out_[kv.Key] = v; continue; }
                string b;
                // Unknown field: only send it if it HAS a value — an empty one
                // carries nothing.
                if (!before.TryGetValue(kv.Key, out b)) {
                    // An empty value or "0" for a key never sent before is taken as a default and
                    // not sent. A value later cleared to "" still goes, because by then the key is
                    // known.
                    if (v.Length > 0 && v != "0") out_[kv.Key] = v;
                } else if (b != v) out_[kv.Key] = v;
            }
            return out_;
        }


        /// <summary>
        /// A product as a store's VIEW of it: its own values, plus `parent` — the OTHER
        /// store's id of its parent (or "" for a root).
        /// </summary>
        public static Dictionary<string, string> Of(Product p, string parentGid, string pic, SyncCaps caps) {
            var f = new Dictionary<string, string>(StringComparer.Ordinal);
            f[Name] = Text(p.Name);
            f[Cat] = Text(p.Category);
            f[Descr] = Text(p.Description);
            f[Price] = Money(p.Price);
            f[SalePrice] = Money(p.SalePrice);
            f[Cost] = Money(p.Cost);
            f[Barcode] = Text(p.Barcode);
            f[Unit] = Text(p.Unit);
            f[Cook] = Flag(p.Cook);
            f[Active] = Flag(p.Active);
            f[EtaCode] = Text(p.EtaCode);
            // The caller passes the other store's id of the parent, not the local one. ApplyTo
            // maps it back on receipt.
            f[Parent] = parentGid ?? "";
            f[Variant] = Text(p.Variant);
            f[Pic] = pic ?? "";
            // THESE THREE ARE NOT GATED.
            f[AltName] = Text(p.AltName);
            f[UnitsPerPack] = Qty(p.UnitsPerPack);
            f[PackBarcode] = Text(p.PackBarcode);
            // A plan without a feature must not un-set what the other store says, so these
            // are SKIPPED rather than zeroed — see ApplyTo.
            if (caps.Holds(Price2)) f[Price2] = Money(p.Price2);
            if (caps.Holds(Modifiers)) f[Modifiers] = Text(p.Modifiers);
            if (caps.Holds(ByWeight)) f[ByWeight] = Flag(p.ByWeight);
            if (caps.Holds(Par)) f[Par] = Qty(p.Par);
            // Holds(Expiry) also needs Stock, so a side without stock never sends an expiry date.
            if (caps.Holds(Expiry)) f[Expiry] = Date(p.Expiry);
            return f;
        }

        /// <summary>
        /// Writes a delta into a record — only the keys it HAS.
        ///
        /// <para>`localParent` comes from MAPPING the received id back through the sync map.
        /// Pass "" only for a root.</para>
        ///
        /// <para>A missing key never zeroes a field, so a store that skips a feature does
        /// not un-set it here.</para>
        /// </summary>
        public static void ApplyTo(Product p, IDictionary<string, string> f, string localParent) {
            string v;
            if (f.TryGetValue(Name, out v)) p.Name = v;
            if (f.TryGetValue(Cat, out v)) p.Category = v;
            if (f.TryGetValue(Descr, out v)) p.Description = v;
            if (f.TryGetValue(Price, out v)) p.Price = ToMoney(v);
            if (f.TryGetValue(Price2, out v)) p.Price2 = ToMoney(v);
            if (f.TryGetValue(SalePrice, out v)) p.SalePrice = ToMoney(v);
            if (f.TryGetValue(Cost, out v)) p.Cost = ToMoney(v);
            if (f.TryGetValue(Barcode, out v)) p.Barcode = v;
            if (f.TryGetValue(Unit, out v)) p.Unit = v;
            if (f.TryGetValue(ByWeight, out v)) p.ByWeight = ToFlag(v);
            if (f.TryGetValue(Cook, out v)) p.Cook = ToFlag(v);
            if (f.TryGetValue(Modifiers, out v)) p.Modifiers = v;
            // The received value is ignored; only the key's presence matters, and the caller
            // supplies the already-mapped local id.
            if (f.ContainsKey(Parent)) p.Parent = localParent ?? "";
            if (f.TryGetValue(Variant, out v)) p.Variant = v;
            if (f.TryGetValue(Active, out v)) p.Active = ToFlag(v);
            if (f.TryGetValue(Par, out v)) p.Par = ToQty(v);
            if (f.TryGetValue(EtaCode, out v)) p.EtaCode = v;
            if (f.TryGetValue(Expiry, out v)) p.Expiry = ToDate(v);
            if (f.TryGetValue(AltName, out v)) p.AltName = v;
            // Gives the same result as ToQty(v).
            if (f.TryGetValue(UnitsPerPack, out v)) p.UnitsPerPack = ZalteRio.Money.FromThousandths(ToLong(v));
            if (f.TryGetValue(PackBarcode, out v)) p.PackBarcode = v;
            // No picture field here: the column holds a LOCAL id that means nothing on the
            // other side.
        }

        /// <summary>
        /// For the request's JSON body.
        /// </summary>
        public static Dictionary<string, object> ToJson(IDictionary<string, string> f) {
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var kv in f) o[kv.Key] = kv.Value ?? "";
            return o;
        }

        public static Dictionary<string, string> FromJson(object o) {
            var f = new Dictionary<string, string>(StringComparer.Ordinal);
            var dict = o as System.Collections.Generic.IDictionary<string, object>;
            if (dict == null) return f;
            foreach (var kv in dict) {
                object v = kv.Value;
                // A JSON null becomes "", so with ApplyTo it clears the field rather than being
                // skipped.
                if (v == null) { f[kv.Key] = ""; continue; }
                if (v is string) { f[kv.Key] = (string)v; continue; }
                // Booleans become "1" or "0" to match Flag. Numbers use invariant culture so a
                // decimal comma never appears.
                if (v is bool) { f[kv.Key] = (bool)v ? "1" : "0"; continue; }
                f[kv.Key] = System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            return f;
        }
    }

    // ====================== Sync caps — what this side does not hold ======================
    /// <summary>
    /// What THIS side has turned on, as fields — from the plan, or from a desktop's own
    /// feature flags.
    /// </summary>
    public sealed class SyncCaps {
        public bool Price2 = true, Modifiers = true, Variants = true, Stock = true,
            Expiry = true, ByWeight = true, Pictures = true, Tables = true, Loyalty = true;
        /// <summary>
        /// -1 is the value when ForPlan is not used.
        /// </summary>
        public int ProductLimit = -1;

        /// <summary>Whether this side holds a field at all. Expiry needs stock as well.</summary>
        public bool Holds(string field) {
            switch (field) {
                case SyncFields.Price2: return Price2;
                case SyncFields.Modifiers: return Modifiers;
                // Par has no flag of its own and follows Stock.
                case SyncFields.Par:
                case SyncFields.Stock: return Stock;
                case SyncFields.Expiry: return Stock && Expiry;
                case SyncFields.ByWeight: return ByWeight;
                case SyncFields.Pic: return Pictures;
                default: return true;
            }
        }

        /// <summary>How a skipped field is reported.</summary>
        public static string Why(string field) {
            switch (field) {
                case SyncFields.Price2: return "skip_price2";
                case SyncFields.Modifiers: return "skip_modifiers";
                case SyncFields.Par:
                case SyncFields.Stock: return "skip_stock";
                case SyncFields.Expiry: return "skip_expiry";
                case SyncFields.ByWeight: return "skip_by_weight";
                case SyncFields.Pic: return "skip_pictures";
                default: return "skip_" + field;
            }
        }

        /// A desktop, from its own feature flags.
        public static SyncCaps ForDesktop(Func<string, bool> allows) {
            return new SyncCaps {
                Price2 = allows("feat_price_tiers"), Modifiers = allows("feat_modifiers"),
                Variants = allows("feat_variants"), Stock = allows("inventory"),
                Expiry = true, ByWeight = allows("feat_decimal_qty"),
                Pictures = allows("feat_images"), Tables = allows("feat_tables"),
                Loyalty = allows("loyalty")
            };
        }
        public static SyncCaps ForPlan(Func<string, bool> has, int productLimit) {
            return new SyncCaps {
                Price2 = has("price_levels"), Modifiers = has("modifiers"),
                Variants = true, Stock = has("stock"), Expiry = has("expiry"),
                ByWeight = true, Pictures = has("pictures"),
                Tables = has("tables"), Loyalty = has("loyalty"),
                ProductLimit = productLimit
            };
        }
    }
}
