/*
 * Answers product questions over an in-memory product list: lookup by id and barcode,
 * parent-variant links held in each product's Parent field, category placement and ordering, and
 * the semicolon list of no-print categories kept in settings. It also reads weighed or priced
 * scale labels and handles stock, expiry and name matching, while Rates reads and clamps numeric
 * settings. VariantIndex builds dictionaries once, so repeated lookups avoid the linear scans
 * ProductRules performs on every call. A scale label passes from ReadScaleLabel, which screens the
 * code, to MatchScaleLabel, which finds the product with the help of IsScaleItem and computes the
 * quantity.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    // Products by id and their variants by parent id, built once per list.
    public sealed class VariantIndex
    {
        /// <summary>
        /// Shared empty result for parents without variants. Variants returns this list and the
        /// index's own lists, so a caller that adds to a returned list changes what later calls
        /// see.
        /// </summary>
        private static readonly List<Product> None = new List<Product>();
        private readonly Dictionary<string, List<Product>> _kids = new Dictionary<string, List<Product>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Product> _byId = new Dictionary<string, Product>(StringComparer.Ordinal);

        public VariantIndex(List<Product> products)
        {
            foreach (Product p in products)
            {
                if (p == null) continue;
                // With duplicate ids the first product wins; products without an id can only be
                // reached as variants.
                if (p.Id != null && !_byId.ContainsKey(p.Id)) _byId[p.Id] = p;
                // A product is grouped as a variant by its Parent value alone, even if no product
                // has that id.
                if (!Fmt.IsBlank(p.Parent))
                {
                    List<Product> kids;
                    if (!_kids.TryGetValue(p.Parent, out kids))
                    {
                        kids = new List<Product>();
                        _kids[p.Parent] = kids;
                    }
                    kids.Add(p);
                }
            }
        }

        public Product FindById(string id)
        {
            Product p;
            return id != null && _byId.TryGetValue(id, out p) ? p : null;
        }

        public List<Product> Variants(string parentId)
        {
            List<Product> kids;
            return !Fmt.IsBlank(parentId) && _kids.TryGetValue(parentId, out kids) ? kids : None;
        }

        public bool HasVariants(Product p)
        {
            // Variants themselves never report variants, even if some product names them as
            // parent.
            return p != null && !p.IsVariant && p.Id != null && _kids.ContainsKey(p.Id);
        }

        public decimal VariantStock(Product parent)
        {
            decimal total = 0m;
            // Only active variants add to the total.
            foreach (Product v in Variants(parent.Id)) if (v.Active) total += v.Stock;
            return total;
        }
    }

    public static class ProductRules
    {
        public static Product FindById(List<Product> products, string id)
        {
            // Linear scan that returns the first match; the index above avoids this cost for
            // repeated lookups.
            foreach (Product p in products) if (p.Id == id) return p;
            return null;
        }

        public static Product FindByBarcode(List<Product> products, string code)
        {
            if (Fmt.IsBlank(code)) return null;
            code = code.Trim();
            foreach (Product p in products)
            {
                // Both sides are trimmed, so " 123 " matches a stored "123".
                if (!Fmt.IsBlank(p.Barcode) && p.Barcode.Trim() == code) return p;
            }
            return null;
        }

        public static List<Product> Variants(List<Product> products, string parentId)
        {
            List<Product> found = new List<Product>();
            if (Fmt.IsBlank(parentId)) return found;
            foreach (Product p in products) if (p.Parent == parentId) found.Add(p);
            return found;
        }

        public static bool HasVariants(List<Product> products, Product p)
        {
            if (p == null || p.IsVariant) return false;
            foreach (Product v in products) if (v.Parent == p.Id) return true;
            return false;
        }

        public static string VariantName(Product parent, string label)
        {
            return Fmt.IsBlank(label) ? parent.Name : parent.Name + " - " + label.Trim();
        }

        // Variants follow their parent's name, category and kitchen flag, and
        // go inactive with it.
        public static void SyncVariants(List<Product> products, Product parent)
        {
            foreach (Product v in Variants(products, parent.Id))
            {
                // For example, parent "Tea" with variant label " Large " gives "Tea - Large", and
                // a blank label gives just "Tea".
                v.Name = VariantName(parent, v.Variant);
                v.Category = parent.Category;
                v.Cook = parent.Cook;
                // Deactivation is one-way: an inactive parent turns its variants off, but
                // reactivating the parent leaves them off.
                if (!parent.Active) v.Active = false;
            }
        }

        public static decimal VariantStock(List<Product> products, Product parent)
        {
            decimal total = 0m;
            foreach (Product v in Variants(products, parent.Id)) if (v.Active) total += v.Stock;
            return total;
        }

        public static List<string> Categories(List<Product> products)
        {
            List<string> found = new List<string>();
            // Distinct categories in first-seen order, variants included.
            foreach (Product p in products) if (!found.Contains(p.Category)) found.Add(p.Category);
            return found;
        }

        // Inserts after the last product of the same category (variants count
        // by their parent's category), else at the end.
        public static void AddInCategory(List<Product> products, Product p)
        {
            // For example, given [A1 in A, B1 in B, A2 in A, V a variant of A2 with a blank
            // category], a new A product goes to index 4, after V.
            int last = -1;
            for (int i = 0; i < products.Count; i++)
            {
                Product q = products[i];
                if (q.Category == p.Category)
                {
                    last = i;
                }
                else if (q.IsVariant)
                {
                    // Each variant triggers a linear parent lookup, so this is quadratic in the
                    // list size.
                    Product parent = FindById(products, q.Parent);
                    if (parent != null && parent.Category == p.Category) last = i;
                }
            }
            if (last < 0)
            {
                products.Add(p);
                return;
            }
            products.Insert(last + 1, p);
        }

        public static int CategoryCount(List<Product> products, string category)
        {
            int n = 0;
            // Variants are not counted here, while MoveCategory below does move them.
            foreach (Product p in products) if (p.Category == category && !p.IsVariant) n++;
            return n;
        }

        public static int MoveCategory(List<Product> products, string from, string to)
        {
            int n = 0;
            foreach (Product p in products)
            {
                if (p.Category == from)
                {
                    p.Category = to;
                    n++;
                }
            }
            return n;
        }

        public static List<string> NoPrintCategories(ISettings settings)
        {
            List<string> found = new List<string>();
            if (settings == null) return found;
            // The setting is one semicolon-separated string; entries are trimmed, blanks are
            // skipped and duplicates are dropped.
            foreach (string part in settings.Get("cat_noprint", "").Split(';'))
            {
                string key = part.Trim();
                if (key.Length > 0 && !found.Contains(key)) found.Add(key);
            }
            return found;
        }

        public static bool CategoryNoPrint(ISettings settings, string key)
        {
            return !Fmt.IsBlank(key) && NoPrintCategories(settings).Contains(key.Trim());
        }

        public static void SetCategoryNoPrint(ISettings settings, string key, bool on)
        {
            if (settings == null || Fmt.IsBlank(key)) return;
            // Semicolons are removed from the key so it cannot split into two entries when the
            // list is joined again.
            string k = key.Trim().Replace(";", "");
            List<string> list = NoPrintCategories(settings);
            if (on && !list.Contains(k)) list.Add(k);
            if (!on) list.Remove(k);
            settings.Set("cat_noprint", string.Join(";", list.ToArray()));
        }

        // A receipt is needed unless every line is in a no-print category.
        public static bool SaleNeedsReceipt(Sale s, List<string> noPrintCategories)
        {
            // An empty or missing sale, or an empty no-print list, always needs a receipt. A line
            // with a null category is compared as an empty category.
            if (s == null || s.Lines.Count == 0) return true;
            if (noPrintCategories.Count == 0) return true;
            foreach (SaleLine line in s.Lines)
            {
                if (!noPrintCategories.Contains(line.Category ?? "")) return true;
            }
            return false;
        }

        // Products in the given category order, each parent followed by its
        // variants; anything left over keeps its place at the end.
        public static void ReorderCategories(List<Product> products, List<string> order)
        {
            List<Product> sorted = new List<Product>();
            foreach (string category in order)
            {
                foreach (Product p in products)
                {
                    if (p.Category != category || sorted.Contains(p)) continue;
                    // A variant whose parent is in the list is skipped here and is added right
                    // after that parent when the parent is placed, whatever the variant's own
                    // category. A variant whose parent is missing is placed by its own category
                    // like any product.
                    if (p.IsVariant && FindById(products, p.Parent) != null) continue;
                    sorted.Add(p);
                    foreach (Product v in Variants(products, p.Id))
                    {
                        if (!sorted.Contains(v)) sorted.Add(v);
                    }
                }
            }
            // Products in no listed category keep their relative order after the sorted ones; the
            // caller's list is then refilled in place.
            foreach (Product p in products) if (!sorted.Contains(p)) sorted.Add(p);
            products.Clear();
            products.AddRange(sorted);
        }

        public static bool InferCook(string category)
        {
            // These are exact, case-sensitive matches; every other category, null included, is
            // treated as cooked.
            return category != "Beverages" && category != "Snacks" && category != "Sweets" && category != "Essentials";
        }

        public static Product ParseScaleBarcode(List<Product> products, string code, string prefix, string format, out decimal qty)
        {
            // A price of -1 makes MatchScaleLabel fall back to each product's SellPrice. Any
            // failure or error label yields null with qty 0.
            ScaleLabel label = ReadScaleLabel(products, code, prefix, format, -1m);
            qty = label != null && label.Error.Length == 0 ? label.Qty : 0m;
            return label == null || label.Error.Length != 0 ? null : label.Product;
        }

        // A 13-digit in-store scale label: prefix + item code up to digit 7,
        // then a 5-digit weight in grams or price in minor units.
        public static ScaleLabel ReadScaleLabel(List<Product> products, string code, string prefix, string format, decimal price)
        {
            if (Fmt.IsBlank(code) || products == null) return null;
            code = code.Trim();
            prefix = (prefix ?? "").Trim();
            // The prefix must be 1 to 6 characters so that at least one item digit remains before
            // position 7.
            if (code.Length != 13 || prefix.Length == 0 || prefix.Length >= 7 || !code.StartsWith(prefix, StringComparison.Ordinal))
            {
                return null;
            }
            foreach (char ch in code) if (ch < '0' || ch > '9') return null;
            // Screens in order: a code already assigned to a product, a code in the generated
            // range, or a failed GS1 check each mean this is not a scale label.
            if (FindByBarcode(products, code) != null) return null;
            if (BarcodeGen.InGeneratedRange(code)) return null;
            if (!BarcodeCheck.IsValidGs1(code)) return null;
            decimal qty;
            Product p = MatchScaleLabel(products, code, prefix, out qty, format, price);
            if (p == null) return null;
            ScaleLabel label = new ScaleLabel();
            label.Product = p;
            // Digits 7 to 11 form the 5-digit value; the final digit is the check digit.
            label.Value = long.Parse(code.Substring(7, 5), Fmt.Inv);
            // A product matched through a short numeric barcode but not sold by weight still
            // yields a label. That label carries only the error and the value, with Qty left at 0.
            if (!p.ByWeight)
            {
                label.Error = "scale_not_weighed";
                return label;
            }
            // Zero weight or a zero unit price leaves qty at 0, and the label is dropped.
            if (qty <= 0m) return null;
            label.Qty = qty;
            // Only price-format labels carry an amount, taken from the value in minor units.
            if (format != "weight") label.Amount = Money.FromMinor(label.Value);
            return label;
        }

        private static Product MatchScaleLabel(List<Product> products, string code, string prefix, out decimal qty, string format, decimal priceNow)
        {
            qty = 0m;
            // The item code is the digits between the prefix and position 7. With prefix "2" and a
            // code starting 2001234, item is "001234".
            string item = code.Substring(prefix.Length, 7 - prefix.Length);
            int value;
            // This always succeeds because ReadScaleLabel has already checked that every character
            // is a digit.
            if (!int.TryParse(code.Substring(7, 5), out value)) return null;
            Product found = null;
            foreach (Product p in products)
            {
                if (Fmt.IsBlank(p.Barcode) || !IsScaleItem(p)) continue;
                string bc = p.Barcode.Trim();
                // Shorter barcodes also match when leading zeros are ignored, so "1234" or "01234"
                // match item "001234". An all-zero barcode never matches this way.
                if (bc == item || bc.Length < 13 && bc.TrimStart('0').Length > 0 && bc.TrimStart('0') == item.TrimStart('0'))
                {
                    found = p;
                    break;
                }
            }
            if (found == null)
            {
                // Fallback for weighed products stored with a full 13-digit barcode: its first
                // seven digits, prefix and item, must equal the label's.
                foreach (Product p in products)
                {
                    if (Fmt.IsBlank(p.Barcode) || !p.ByWeight) continue;
                    string bc = p.Barcode.Trim();
                    if (bc.Length == 13 && bc.Substring(0, 7) == code.Substring(0, 7))
                    {
                        found = p;
                        break;
                    }
                }
            }
            if (found == null) return null;
            if (format == "weight")
            {
                // Weight labels hold grams, so value 01234 gives 1.234.
                qty = value / 1000m;
            }
            else
            {
                decimal unit = priceNow >= 0m ? priceNow : found.SellPrice;
                // Price labels divide the amount by the unit price and round to 3 places away from
                // zero; a zero unit price gives 0.
                qty = unit > 0m ? Math.Round(Money.FromMinor(value) / unit, 3, MidpointRounding.AwayFromZero) : 0m;
            }
            return found;
        }

        public static bool IsScaleItem(Product p)
        {
            if (p == null) return false;
            // Anything sold by weight qualifies. Otherwise the barcode must be 1 to 7 digits,
            // short enough to be an item code.
            if (p.ByWeight) return true;
            string bc = (p.Barcode ?? "").Trim();
            if (bc.Length == 0 || bc.Length > 7) return false;
            foreach (char ch in bc) if (ch < '0' || ch > '9') return false;
            return true;
        }

        public static List<Product> LowStock(List<Product> products, int thresholdPercent)
        {
            List<Product> found = new List<Product>();
            foreach (Product p in products)
            {
                // The 0.0001 tolerance absorbs floating-point error, so a ratio exactly at the
                // threshold still counts. Results run from the lowest ratio up.
                if (p.Tracked && p.StockRatio * 100d <= thresholdPercent + 0.0001) found.Add(p);
            }
            found.Sort((a, b) => a.StockRatio.CompareTo(b.StockRatio));
            return found;
        }

        public static List<Product> Expiring(List<Product> products, int days)
        {
            List<Product> found = new List<Product>();
            // Returns an empty list while the expiry feature is off; otherwise the soonest expiry
            // comes first.
            if (!Host.Features.FieldOn("feat_expiry")) return found;
            foreach (Product p in products) if (p.ExpiringWithin(days)) found.Add(p);
            found.Sort((a, b) => a.Expiry.CompareTo(b.Expiry));
            return found;
        }

        // Folds Arabic letter variants, collapses whitespace, lower case.
        public static string NormName(string s)
        {
            s = (s ?? "").Trim();
            // For example, "  آلة   Box " becomes "الة box".
            s = s.Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ى', 'ي').Replace('ة', 'ه');
            return Regex.Replace(s, "\\s+", " ").ToLowerInvariant();
        }

        public static Customer FindCustomerByName(List<Customer> customers, string name)
        {
            string n = NormName(name);
            // A blank name never matches, not even a customer whose name is blank.
            if (n.Length == 0) return null;
            foreach (Customer c in customers) if (NormName(c.Name) == n) return c;
            return null;
        }

        public static Supplier FindSupplierByName(List<Supplier> suppliers, string name)
        {
            string n = NormName(name);
            if (n.Length == 0) return null;
            foreach (Supplier s in suppliers) if (NormName(s.Name) == n) return s;
            return null;
        }

        public static User FindUserByName(List<User> users, string name)
        {
            // Here a blank name is not rejected, so it returns the first user whose name
            // normalizes to empty.
            string n = NormName(name);
            foreach (User u in users) if (NormName(u.Name) == n) return u;
            return null;
        }
    }

    public static class Rates
    {
        public static decimal VatPercent(ISettings settings)
        {
            // Parsed with a default of 0 and clamped to 0..100, so "120" gives 100.
            decimal v = Fmt.ParseMoney(settings.Get("vat_percent", "0"), 0m);
            if (v < 0m) return 0m;
            if (v > 100m) return 100m;
            return v;
        }

        public static bool VatAdded(ISettings settings)
        {
            // Only the exact value "added" counts; a missing setting reads as "included".
            return settings.Get("vat_mode", "included") == "added";
        }

        public static decimal ServicePercent(ISettings settings, bool featureOn)
        {
            // With the feature off, the setting is ignored; when on, the default comes from the
            // host country's text.
            if (!featureOn) return 0m;
            decimal v = Fmt.ParseMoney(settings.Get("service_percent", Host.Country.ServicePercentText), 0m);
            if (v < 0m) return 0m;
            if (v > 100m) return 100m;
            return v;
        }

        public static int LowStockThreshold(ISettings settings)
        {
            // Defaults to 25 and is clamped to 0..100, matching the percentage LowStock compares
            // against.
            int v = settings.GetInt("low_stock_threshold", 25);
            if (v < 0) return 0;
            if (v > 100) return 100;
            return v;
        }

        public static int ExpiryWarnDays(ISettings settings)
        {
            // Defaults to 7 days and is clamped to 0..365.
            int v = settings.GetInt("expiry_warn_days", 7);
            if (v < 0) return 0;
            if (v > 365) return 365;
            return v;
        }
    }
}
