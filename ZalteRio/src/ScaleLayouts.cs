/*
 * Reads and builds 13-digit in-store scale labels under configurable layouts, where each layout
 * splits the code into a prefix, an item number, an optional price check digit and a value field
 * holding a weight or a price. Presets and FromOldSettings supply layouts, and Parse and Write
 * move lists of them to and from JSON text. Read turns a scanned code into a product with a
 * quantity or an amount, and Encode builds the digits for one label. Both rely on the same EAN-13
 * check, price check digit and Pow10(Decimals) scaling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public static class ScaleLayouts
    {
        /// <summary>
        /// Message keys that Read puts in ScaleLabel.Error and Encode returns through its out
        /// error; ErrValue is used by both.
        /// </summary>
        public const string ErrCheck = "wgt_err_label_check";
        public const string ErrPriceCheck = "wgt_err_label_price_check";
        public const string ErrItem = "wgt_err_label_item";
        public const string ErrValue = "wgt_err_label_value";
        public const string ErrPlu = "wgt_err_label_plu";
        public const string ErrUnit = "wgt_err_label_unit";

        /// <summary>
        /// A new list is built on each call. In every preset the prefix, item and value lengths,
        /// plus one when a price check digit is present, add up to 12, leaving the last digit for
        /// the EAN-13 check: "2"+6+5 = 12 and "24"+5+1+4 = 12. Weight presets use 3 decimals, which
        /// Read treats as kilograms.
        /// </summary>
        public static List<ScaleLayout> Presets()
        {
            return new List<ScaleLayout> {
                P("w-1-6-5", "2", 6, false, 5, "weight", 3),
                P("p-1-6-5", "2", 6, false, 5, "price", Host.Country.MinorDigits),
                P("w-2-5-5", "21", 5, false, 5, "weight", 3),
                P("p-2-5-5", "22", 5, false, 5, "price", Host.Country.MinorDigits),
                P("p-2-4-c-5", "23", 4, true, 5, "price", Host.Country.MinorDigits),
                P("p-2-5-c-4", "24", 5, true, 4, "price", Host.Country.MinorDigits),
                P("w-2-4-c-5", "25", 4, true, 5, "weight", 3)
            };
        }

        private static ScaleLayout P(string id, string prefix, int item, bool pcd, int value, string kind, int dec)
        {
            return new ScaleLayout { Id = id, Prefix = prefix, Item = item, PriceCheck = pcd,
                Value = value, Kind = kind, Decimals = dec };
        }

        public static ScaleLayout Preset(string id)
        {
            // A linear search over fresh presets, so the caller gets its own object; an unknown id
            // gives null.
            foreach (var p in Presets()) if (p.Id == id) return p;
            return null;
        }

        /// <summary>The old single scale reading (scale_prefix + scale_format)
        /// becomes one custom layout — existing installs keep their label
        /// generator without re-saving a single setting.</summary>
        public static ScaleLayout FromOldSettings(string prefix, string format)
        {
            // A prefix of 1 to 3 characters is kept, and anything else becomes "2". The item
            // length is 7 minus the prefix length, so with the 5-digit value the body is always
            // 12, e.g. prefix "21" gives item 5.
            var p = BarcodeGen.CleanPrefix(prefix);
            if (p.Length == 0 || p.Length > 3) p = "2";
            var l = new ScaleLayout { Id = "scale", Prefix = p, Item = 7 - p.Length, Value = 5 };
            // Only "weight" (any case, spaces trimmed) selects weight; null or any other text
            // means price.
            l.Kind = (format ?? "").Trim().ToLowerInvariant() == "weight" ? "weight" : "price";
            l.Decimals = l.Kind == "weight" ? 3 : Host.Country.MinorDigits;
            return l;
        }

        public static List<ScaleLayout> Parse(string json)
        {
            var list = new List<ScaleLayout>();
            // Blank text, malformed JSON or a non-array all give an empty list instead of
            // throwing.
            if (Fmt.IsBlank(json)) return list;
            object o;
            try { o = JsonText.Parse(json); } catch (FormatException) { return list; }
            var arr = o as List<object>;
            if (arr == null) return list;
            foreach (var v in arr)
            {
                var l = ScaleLayout.FromJson(v);
                if (l.Id.Length == 0 || !l.Valid) continue;
                // The cap is checked after filtering, so only kept layouts count toward the 12.
                if (list.Count >= 12) break;
                list.Add(l);
            }
            return list;
        }

        public static string Write(IList<ScaleLayout> list)
        {
            var arr = new List<object>();
            // Null entries, invalid layouts and blank ids are dropped; when nothing is left the
            // result is "", which Parse reads back as an empty list.
            if (list != null) foreach (var l in list)
                if (l != null && l.Valid && !Fmt.IsBlank(l.Id)) arr.Add(l.ToJson());
            return arr.Count == 0 ? "" : JsonText.Write(arr);
        }

        /// <summary>EAN-13: the check digit that makes the 12+1 divisible by 10.</summary>
        public static int Ean13Check(string twelve)
        {
            // Digits at even positions weigh 1 and at odd positions weigh 3. For "400638133393":
            // 20 + 3×23 = 89, giving (10−9)%10 = 1. The outer %10 turns 10 into 0 when the sum is
            // already a multiple of ten.
            int sum = 0;
            for (int i = 0; i < 12; i++)
            {
                int d = twelve[i] - '0';
                sum += (i % 2 == 0) ? d : 3 * d;
            }
            return (10 - sum % 10) % 10;
        }

        /// <summary>
        /// Per-digit weightings for the price check: TwoMinus(7) takes 14 and gives 4−1 = 3,
        /// FivePlus(7) takes 35 and gives 5+3 = 8, FiveMinus(7) gives 5−3 = 2, and Three(7) gives
        /// 1.
        /// </summary>
        private static int TwoMinus(int d) { int m = d * 2; return (m % 10 - m / 10 + 10) % 10; }
        private static int Three(int d) { return d * 3 % 10; }
        private static int FivePlus(int d) { int m = d * 5; return (m % 10 + m / 10) % 10; }
        private static int FiveMinus(int d) { int m = d * 5; return (m % 10 - m / 10 + 10) % 10; }

        /// <summary>The price check digit of a 4- or 5-digit value; -1 for
        /// any other length or a non-digit.</summary>
        public static int PriceCheckDigit(string digits)
        {
            if (digits == null) return -1;
            foreach (var c in digits) if (c < '0' || c > '9') return -1;
            // Four digits: the weighted sum times 3, mod 10. For "1234": 2+4+9+8 = 23, and 69 % 10
            // = 9.
            if (digits.Length == 4)
                return (TwoMinus(digits[0] - '0') + TwoMinus(digits[1] - '0')
                    + Three(digits[2] - '0') + FiveMinus(digits[3] - '0')) * 3 % 10;
            if (digits.Length == 5)
            {
                // Five digits: r is what brings the weighted sum to a multiple of ten, and the
                // result is the digit whose FiveMinus equals r. For "12345": s = 5+4+4+2+9 = 24, r
                // = 6, and FiveMinus(8) = 6, so the result is 8. An empty string falls through to
                // −1.
                int s = FivePlus(digits[0] - '0') + TwoMinus(digits[1] - '0') + FiveMinus(digits[2] - '0')
                    + FivePlus(digits[3] - '0') + TwoMinus(digits[4] - '0');
                int r = (10 - s % 10) % 10;          // FiveMinus is bijective
                for (int v = 0; v <= 9; v++) if (FiveMinus(v) == r) return v;
            }
            return -1;
        }

        private static bool AllDigits(string s)
        {
            // Only ASCII 0–9 count; null or empty is rejected.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        private static decimal Pow10(int n)
        {
            // Exact decimal power; n of zero or less gives 1.
            decimal p = 1m;
            for (int i = 0; i < n; i++) p *= 10m;
            return p;
        }

        /// <summary>Parse one 13-digit label against the given layouts. Returns
        /// null when no layout's prefix matches, so the caller falls back to its
        /// own reading. Layout order wins on an item match; the first matching
        /// layout decides the error.</summary>
        public static ScaleLabel Read(IList<Product> products, string code, IList<ScaleLayout> layouts,
            Func<Product, decimal> priceOf, IList<WeighUnit> custom)
        {
            // Null means "not a scale label" and leaves the code to the caller's ordinary barcode
            // lookup.
            code = (code ?? "").Trim();
            if (code.Length != 13 || !AllDigits(code) || products == null || layouts == null) return null;
            // An item sold by its own barcode wins.
            foreach (var p in products)
                if (p.Active && !Fmt.IsBlank(p.Barcode) && p.Barcode.Trim() == code) return null;
            if (BarcodeGen.InGeneratedRange(code)) return null;
            // Failures are only remembered, so a later layout sharing the prefix can still
            // succeed; the first failure is returned only if none does.
            ScaleLabel firstError = null;
            foreach (var l in layouts)
            {
                if (l == null || !l.Valid || !code.StartsWith(l.Prefix, StringComparison.Ordinal)) continue;
                if (Ean13Check(code.Substring(0, 12)) != code[12] - '0')
                { if (firstError == null) firstError = Bad(ErrCheck); continue; }
                // p walks the code left to right. Layout "24" with item 5 and a check digit reads
                // the item at 2–6, the check at 7 and the value at 8–11.
                int p = l.Prefix.Length;
                string item = code.Substring(p, l.Item);
                p += l.Item;
                int ck = -1;
                if (l.PriceCheck) { ck = code[p] - '0'; p += 1; }
                string valDigits = code.Substring(p, l.Value);
                if (l.PriceCheck && PriceCheckDigit(valDigits) != ck)
                { if (firstError == null) firstError = Bad(ErrPriceCheck); continue; }
                var prod = MatchItem(products, item);
                if (prod == null) { if (firstError == null) firstError = Bad(ErrItem); continue; }
                var r = new ScaleLabel { Product = prod, Value = long.Parse(valDigits, CultureInfo.InvariantCulture) };
                // A matched product that is not sold by weight returns at once with its product
                // and raw value, ending the search.
                if (!prod.ByWeight) { r.Error = "scale_not_weighed"; return r; }   // an ordinary PLU replayed from a layout scale
                // Raw 01250 with 3 decimals gives 1.25.
                decimal val = r.Value / Pow10(l.Decimals);
                if (val <= 0) { r.Error = ErrValue; return r; }
                var defU = WeighEntry.ProductUnit(prod, custom);
                if (l.Kind == "weight")
                {
                    decimal q;
                    // Weight labels are read as kilograms and converted into the product's own
                    // unit.
                    if (!WeighUnits.Convert(val, "kg", defU, custom, out q)) { r.Error = ErrUnit; return r; }
                    r.Qty = WeighUnits.Round(q);
                }
                else
                {
                    // priceOf overrides SellPrice. Quantity is amount over unit price, so 7.50 at
                    // 3.00 gives 2.5.
                    decimal p2 = priceOf != null ? priceOf(prod) : prod.SellPrice;
                    if (p2 <= 0) { r.Error = "wgt_err_no_price"; return r; }
                    r.Amount = Money.Round(val);
                    r.Qty = WeighUnits.Round(r.Amount / p2);
                }
                if (r.Qty <= 0) { r.Error = ErrValue; return r; }                   // a labelled zero cannot punch a 0 line
                return r;
            }
            return firstError;
        }

        private static ScaleLabel Bad(string code) { return new ScaleLabel { Error = code }; }

        /// <summary>Match the scale item number to a scale product's own
        /// barcode, by exact string or by value with leading zeros aside.
        /// Only barcodes shorter than 13 digits can match.</summary>
        public static Product MatchItem(IList<Product> products, string item)
        {
            // Leading zeros are ignored, so item "00123" matches barcode "123" or "0123". An
            // all-zero item matches only exactly, and the first product in list order wins.
            string value = (item ?? "").TrimStart('0');
            foreach (var p in products)
            {
                if (!p.Active || Fmt.IsBlank(p.Barcode) || !ProductRules.IsScaleItem(p)) continue;
                string b = p.Barcode.Trim();
                if (b.Length >= 13) continue;      // full code = direct label
                if (b == item || (value.Length > 0 && b.TrimStart('0') == value)) return p;
            }
            return null;
        }

        /// <summary>Build one label's digits under a layout. A null result
        /// leaves the message key the caller refuses with in error.</summary>
        public static string Encode(ScaleLayout l, string plu, decimal value, out string error)
        {
            // An empty error means success.
            error = "";
            if (l == null || !l.Valid) { error = "wgt_err_layout_length"; return null; }
            string p = (plu ?? "").Trim();
            // Leading zeros do not count toward the item length, so "000123" fits a 4-digit item.
            if (!AllDigits(p) || p.TrimStart('0').Length > l.Item)
            { error = ErrPlu; return null; }
            string item = p.TrimStart('0').PadLeft(l.Item, '0');
            // Example: 1.2345 with 3 decimals is 1234.5, which rounds away from zero to 1235. With
            // a 5-digit value field, 99999 is the largest value accepted.
            long scaled = (long)Math.Round(value * Pow10(l.Decimals), 0, MidpointRounding.AwayFromZero);
            if (scaled <= 0 || scaled >= Pow10(l.Value))
            { error = ErrValue; return null; }
            string v = scaled.ToString(CultureInfo.InvariantCulture).PadLeft(l.Value, '0');
            var body = new System.Text.StringBuilder(l.Prefix).Append(item);
            // The check digit is taken from the zero-padded value digits, the same string Read
            // checks.
            if (l.PriceCheck) body.Append((char)('0' + PriceCheckDigit(v)));
            body.Append(v);
            string s = body.ToString();
            return s + ((char)('0' + Ean13Check(s))).ToString();
        }
    }
}
