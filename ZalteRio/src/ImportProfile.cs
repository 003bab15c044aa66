/*
 * Describes the known column vocabularies of outside catalogues and uses them to recognise and map
 * a file's header. Each profile pairs normalised headers with target fields, and can also list
 * header prefixes that carry a store or branch name after them. The list is built once on first
 * access and cached. Detect picks the profile whose required headers are all present. FieldOf then
 * resolves each raw header, trying the prefixes before the normalised map.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // One vendor's column vocabulary. Matching is on the normalised header spelling.
    public sealed class ImpProfile
    {
        public string Id = "";
        public string Name = "";
        public string Kind = "";             // products | customers | suppliers

        // Normalised header -> field. An empty field marks a known column that is not imported.
        // Per-store columns are in StorePrefixes instead.
        public readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys here are raw prefixes, not normalised, and are matched case-insensitively against
        /// the trimmed header. A value of "" marks a per-store column that is recognised but not
        /// imported.
        /// </summary>
        public readonly Dictionary<string, string> StorePrefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string[] Sources = new string[0];    // where the field list was confirmed
        /// <summary>
        /// Detect also uses the length of this array as a tie-breaker, so a longer signature counts
        /// as a more specific claim.
        /// </summary>
        public string[] Signature = new string[0];  // normalised headers that must ALL be present to claim a file
        public bool MonthFirst;                     // the vendor writes dates month first
        public bool ExcerptOnly;                    // no complete blank template was found
        public const string UnconfirmedKey = "fxl_imp_unconfirmed";
        /// <summary>
        /// Adds the translated unconfirmed note only for excerpt-only profiles and only when a
        /// translator is given; otherwise it returns the bare name.
        /// </summary>
        public string Shown(Func<string, string> t)
        {
            if (!ExcerptOnly || t == null) return Name;
            return Name + " (" + t(UnconfirmedKey) + ")";
        }

        /// <summary>
        /// Maps every listed header, after normalising it, to one field and returns the profile so
        /// calls can be chained. A header given twice keeps the last field it was assigned.
        /// </summary>
        internal ImpProfile M(string field, params string[] headers)
        {
            foreach (var h in headers) Map[ProductIO.HeaderNorm(h)] = field;
            return this;
        }
    }

    // Catalogues with a published CSV column vocabulary, each citing the vendor's own help article.
    public static class ImpProfiles
    {
        private static List<ImpProfile> _all;
        public static List<ImpProfile> All
        {
            get
            {
                // After the first call, every caller gets this same list instance, so changing it
                // changes what Detect, Get and FieldOf see.
                if (_all != null) return _all;
                var list = new List<ImpProfile>();
                ImpProfile p;

                p = new ImpProfile { Id = "loyverse", Name = "Loyverse", Kind = "products",
                    Sources = new[] { "https://help.loyverse.com/help/importing-and-exporting" },
                    Signature = Norms("Handle", "SKU", "Sold by weight") };
                p.M("group", "Handle").M("code", "SKU").M("name", "Name").M("category", "Category")
                 .M("description", "Description").M("cost", "Cost").M("price", "Price", "Default price")
                 .M("active", "Available for sale").M("byweight", "Sold by weight")
                 .M("variant", "Option 1 value", "Option 2 value", "Option 3 value")
                 .M("", "Option 1 name", "Option 2 name", "Option 3 name", "SKU of included item",
                    "Quantity of included item", "Use production", "Supplier", "Purchase cost",
                    "Track stock", "Low stock")
                 .M("barcode", "Barcode")
                 .M("stock", "In stock");
                // Per branch: the branch's name rides in the header, like "In stock [Downtown]".
                p.StorePrefixes["In stock ["] = "stock";
                // Bracketed per-branch headers are tried as prefixes before the map, so "Low stock
                // [North]" is caught here even though a bare "Low stock" is mapped to "" in Map.
                p.StorePrefixes["Price ["] = "price";
                p.StorePrefixes["Low stock ["] = "";
                p.StorePrefixes["Available for sale ["] = "";
                list.Add(p);

                p = new ImpProfile { Id = "square", Name = "Square", Kind = "products",
                    Sources = new[] { "https://squareup.com/help/us/en/article/5153-import-items-online" },
                    Signature = Norms("Item Name", "Variation Name", "SKU") };
                p.M("name", "Item Name").M("variant", "Variation Name").M("code", "SKU")
                 .M("description", "Description")
                 .M("category", "Categories", "Category", "Reporting Category")
                 .M("price", "Price").M("barcode", "GTIN").M("stock", "Current Quantity", "New Quantity")
                 .M("", "Token", "Modifier Set", "Item Type", "Unit Precision", "Enabled", "Tax - Sales")
                 .M("unit", "Unit Type");
                // These prefixes end in a space, and FieldOf trims the header first, so a bare
                // "Current Quantity" or "New Quantity" misses them and falls through to Map, where
                // both map to stock. Only a suffixed "New Quantity X" is ignored.
                p.StorePrefixes["Current Quantity "] = "stock";
                p.StorePrefixes["Enabled "] = "";
                p.StorePrefixes["New Quantity "] = "";
                list.Add(p);

                // This profile defines no store prefixes, so every one of its headers resolves
                // through Map alone.
                p = new ImpProfile { Id = "shopify", Name = "Shopify", Kind = "products",
                    Sources = new[] { "https://help.shopify.com/en/manual/products/import-export/using-csv" },
                    Signature = Norms("Title", "URL handle", "Cost per item") };
                p.M("name", "Title").M("group", "URL handle").M("description", "Description")
                 .M("category", "Product category").M("code", "SKU").M("barcode", "Barcodes")
                 .M("variant", "Option1 value", "Option2 value", "Option3 value")
                 .M("price", "Price").M("cost", "Cost per item").M("stock", "Inventory quantity")
                 .M("", "Vendor", "Type", "Tags", "Published on online store", "Status", "Option1 name",
                    "Option2 name", "Option3 name", "Option1 LinkedTo", "Compare-at price", "Charge tax",
                    "Inventory tracker", "Continue selling when out of stock", "Requires shipping",
                    "Fulfillment service", "Product image URL", "Image position", "Image alt text",
                    "Variant image URL", "Gift card", "SEO title", "SEO description");
                list.Add(p);

                // A single required header makes this signature the shortest in the list, so any
                // other fitting profile of the same kind beats it.
                p = new ImpProfile { Id = "qbo-items", Name = "QuickBooks Online", Kind = "products", MonthFirst = true,
                    Sources = new[] { "https://plugin-qbo.intuit.com/qbo-ush/helpcontent/production/119/en_US/QBO_Essentials/Content/Topics/admin/help_admin_import_ps_which_fields.htm" },
                    Signature = Norms("Sales Price/Rate") };
                p.M("name", "Name", "Product/Service Name", "Product/Service").M("code", "SKU")
                 .M("description", "Sales Description").M("price", "Sales Price/Rate")
                 .M("cost", "Purchase Cost").M("stock", "Quantity on Hand")
                 .M("", "Type", "Income Account", "Purchase Description", "Expense Account",
                    "Inventory Asset Account", "Quantity as-of Date", "Taxable");
                list.Add(p);

                // Builds two profiles that are identical except for Id and Kind. Their signatures
                // are equal, so Detect can only tell them apart through its kind argument; without
                // one, the customers profile is found first and the tie keeps it.
                foreach (var kind in new[] { "customers", "suppliers" })
                {
                    p = new ImpProfile { Id = kind == "customers" ? "qbo-customers" : "qbo-vendors",
                        Name = "QuickBooks Online", Kind = kind, MonthFirst = true,
                        Sources = new[] { "https://quickbooks.intuit.com/learn-support/en-us/help-article/list-management/contact-fields-imported-excel/L0fwkOCms_US_en_US" },
                        Signature = Norms("Opening Balance", "Opening Balance Date") };
                    // Four separate address parts all map to the same address field.
                    p.M("name", "Full Name", "Name").M("note", "Company").M("email", "Email")
                     .M("phone", "Phone", "Mobile")
                     .M("address", "Street", "City", "State/Territory/Province/Region", "Country")
                     .M("balance", "Opening Balance").M("taxno", "Tax Identification Number", "Tax Number")
                     .M("", "Opening Balance Date", "Fax", "Website", "Zip Code", "Report Basis", "Resale Number");
                    list.Add(p);
                }

                // Excerpt-only: no single blank template with every column was found.
                p = new ImpProfile { Id = "lightspeed-x", Name = "Lightspeed Retail (X-Series)", Kind = "products", ExcerptOnly = true,
                    Sources = new[] { "https://x-series-support.lightspeedhq.com/hc/en-us/articles/25534045864731-Importing-products-in-bulk",
                                      "https://x-series-support.lightspeedhq.com/hc/en-us/articles/25533914545179-Is-it-mandatory-to-complete-all-the-columns-of-the-Retail-POS-X-Series-product-CSV-template-to-import-new-products" },
                    Signature = Norms("handle", "supply_price", "retail_price") };
                p.M("group", "handle").M("code", "sku").M("name", "name").M("category", "product_category")
                 .M("cost", "supply_price").M("price", "retail_price")
                 .M("", "id", "tags", "track_inventory");
                // Per location: the location's name ends the header.
                p.StorePrefixes["inventory_"] = "stock";
                // For this profile the location name simply follows the prefix, so
                // "inventory_Main" yields the store "Main" and the stock field.
                p.StorePrefixes["reorder_point_"] = "";
                p.StorePrefixes["reorder_quantity_"] = "";
                p.StorePrefixes["restock_level_"] = "";
                list.Add(p);

                // Excerpt-only: no official column-name table was found.
                p = new ImpProfile { Id = "foodics", Name = "Foodics", Kind = "products", ExcerptOnly = true,
                    Sources = new[] { "https://help.foodics.com/hc/en-us/articles/4404348287250-Importing-Products-in-Bulk",
                                      "https://help.foodics.com/hc/en-us/articles/4404348305298-Exporting-Products" },
                    Signature = Norms("name_localized", "category_reference") };
                // The localised name column fills the alternate name, while the plain name column
                // fills the main name.
                p.M("name", "name").M("altname", "name_localized").M("code", "sku")
                 .M("category", "category_reference").M("byweight", "is_sold_by_weight")
                 .M("description", "description")
                 .M("", "tax_group_reference", "preparation_time", "calories", "image");
                list.Add(p);

                _all = list;
                return list;
            }
        }

        /// <summary>
        /// Normalises each header the same way Map keys and Detect's header set are normalised, so
        /// signature entries compare directly.
        /// </summary>
        private static string[] Norms(params string[] headers)
        {
            var a = new string[headers.Length];
            for (int i = 0; i < headers.Length; i++) a[i] = ProductIO.HeaderNorm(headers[i]);
            return a;
        }

        /// <summary>
        /// A linear search that returns the first profile with this exact, case-sensitive Id, or
        /// null when none has it.
        /// </summary>
        public static ImpProfile Get(string id)
        {
            foreach (var p in All) if (p.Id == id) return p;
            return null;
        }

        // The profile whose signature fits this header, or null.
        // When several fit, the one with the longest signature wins.
        public static ImpProfile Detect(string[] header, string kind)
        {
            if (header == null) return null;
            var h = new HashSet<string>(StringComparer.Ordinal);
            // Headers that normalise to an empty string are dropped, and duplicates collapse into
            // one set entry.
            foreach (var x in header) { var n = ProductIO.HeaderNorm(x); if (n.Length > 0) h.Add(n); }
            ImpProfile best = null;
            foreach (var p in All)
            {
                // A null or empty kind lets every profile compete.
                if (!string.IsNullOrEmpty(kind) && p.Kind != kind) continue;
                bool hit = true;
                foreach (var s in p.Signature) if (!h.Contains(s)) { hit = false; break; }
                // A strictly longer signature is needed to replace the current best, so on equal
                // lengths the profile earlier in All wins.
                if (hit && (best == null || p.Signature.Length > best.Signature.Length)) best = p;
            }
            return best;
        }

        /// <summary>
        /// Returns null when there is no profile or the header is unknown, and "" for a known but
        /// ignored column. The store output is non-empty only when a prefix matched.
        /// </summary>
        public static string FieldOf(ImpProfile p, string rawHeader, out string store)
        {
            store = "";
            if (p == null) return null;
            var raw = (rawHeader ?? "").Trim();
            // "In stock [Main Warehouse]": the store name follows the prefix.
            foreach (var q in p.StorePrefixes)
                if (raw.StartsWith(q.Key, StringComparison.OrdinalIgnoreCase) && raw.Length > q.Key.Length)
                {
                    // Trims, strips brackets, then trims again: "In stock [Downtown]" leaves
                    // "Downtown]", which becomes "Downtown", and the field returned is stock.
                    store = raw.Substring(q.Key.Length).Trim().Trim('[', ']').Trim();
                    return q.Value;
                }
            string f;
            // Falls back to the normalised spelling, so case and spacing differences that
            // HeaderNorm removes still find the map entry.
            return p.Map.TryGetValue(ProductIO.HeaderNorm(raw), out f) ? f : null;
        }
    }
}
