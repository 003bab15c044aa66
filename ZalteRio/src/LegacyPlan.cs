using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// What to do about the legacy products it finds.
    ///
    /// Each old row is matched to a current product by barcode, then by
    /// variant under its parent's match, or by name for a single product.
    /// A matched row is updated when something would change; an unmatched
    /// one is added when adding is allowed and its barcode is free.
    /// </summary>
    public class LegacyPlan
    {
        /// <summary>
        /// Every row from the legacy copy, parents and variants together, in file order; Analyze
        /// and Apply both walk it.
        /// </summary>
        public List<Product> Old = new List<Product>();
        public bool Prices = true;
        public bool AddNew = true;

        // Keyed by the OLD row's id: what it matches and whether anything actually
        // changes. Computed once (Analyze) and used by the import itself.
        private readonly Dictionary<string, Product> _match = new Dictionary<string, Product>();
        /// <summary>
        /// A false entry means the row matched but applying it would change nothing, so Apply
        /// leaves that product alone.
        /// </summary>
        private readonly Dictionary<string, bool> _changes = new Dictionary<string, bool>();
        // Barcodes being added or already claimed during this run. The database
        // barcode index is only updated when a product is SAVED, so without this
        // the plan would happily add the same code twice.
        private readonly Dictionary<string, bool> _codes = new Dictionary<string, bool>();

        public LegacySource Source;
        public bool Stock, Hidden;
        // The numbers quoted before anything is written (To*, Same) and the
        // numbers of what was written (Added, Updated, Skipped).
        public int ToAdd, ToUpdate, Same;
        public int Added, Updated, Skipped;

        // Copies a stored picture to this dealer's media folder and returns the
        // reference now to write. Null, or a null answer, leaves no picture.
        public delegate string ImageCopier(string image);
        public ImageCopier CopyImage;

        public Product MatchOf(string oldId)
        {
            Product p;
            // Null means the row was not matched at analysis time, either because nothing fit or
            // because it was not wanted.
            return _match.TryGetValue(oldId, out p) ? p : null;
        }

        internal void SetMatch(string oldId, Product p, bool changes)
        {
            _match[oldId] = p;
            _changes[oldId] = changes;
        }

        internal bool Changes(string oldId)
        {
            bool b;
            // An id never analysed reads as unchanged, so a row that was not analysed is never
            // updated.
            return _changes.TryGetValue(oldId, out b) && b;
        }

        /// <summary>
        /// True when THIS barcode would be a second owner. Checks the
        /// barcodes already claimed this run, not just the database: the
        /// database's barcode index does not notice a product added this
        /// run until it has been saved.
        /// </summary>
        internal bool CodeTaken(string code, Product except)
        {
            // A blank barcode never clashes, so any number of products without a code can be
            // added.
            if (Fmt.IsBlank(code)) return false;
            // Codes are compared trimmed, matching how they are stored in the claimed set.
            return ProductIO.BarcodeOwner(code, Host.Data.Products, except) != null
                || _codes.ContainsKey(code.Trim());
        }

        /// <summary>Note a barcode now belongs to something this run added.</summary>
        internal void ClaimCode(string code)
        {
            if (!Fmt.IsBlank(code)) _codes[code.Trim()] = true;
        }

        /// <summary>
        /// Work out what to do with each legacy product, once.
        /// </summary>
        public static LegacyPlan Analyze(LegacySource src, List<Product> old, bool prices, bool addNew, bool stock, bool hidden)
        {
            var plan = new LegacyPlan();
            // Prices and AddNew start true on a new plan, but Analyze sets every option from its
            // arguments.
            plan.Source = src; plan.Prices = prices; plan.AddNew = addNew; plan.Stock = stock; plan.Hidden = hidden;
            plan.Old = old;

            // Parents first, then their variants in a second pass, so a variant
            // is only classified under a parent that matched or will be added.
            foreach (var o in plan.Old)
            {
                if (o.IsVariant) continue;
                Classify(plan, o, null);
            }
            foreach (var o in plan.Old)
            {
                if (!o.IsVariant) continue;
                // The parent's match comes from the first pass, so this loop relies on every
                // parent having been classified before it.
                var m = plan.MatchOf(o.Parent);
                // A variant whose parent had no match is still counted when its parent is wanted
                // and would be added; otherwise the variant is ignored.
                if (m != null || (plan.AddNew && IsWanted(plan, FindOld(plan, o.Parent)) && !plan._match.ContainsKey(o.Parent)))
                    Classify(plan, o, m);
            }
            return plan;
        }

        private static Product FindOld(LegacyPlan plan, string id)
        {
            foreach (var o in plan.Old)
                if (o.Id == id) return o;
            return null;
        }

        private static bool IsWanted(LegacyPlan plan, Product o)
        {
            // A missing row, for example a variant whose parent id is not in the legacy list, is
            // never wanted.
            return o != null && (o.Active || plan.Hidden);
        }

        private static void Classify(LegacyPlan plan, Product o, Product master)
        {
            if (!IsWanted(plan, o)) return;
            var existing = Match(o, master);
            if (existing != null)
            {
                bool changes = Differs(plan, existing, o);
                plan.SetMatch(o.Id, existing, changes);
                // Each wanted matched row counts once, either as an update or as unchanged, never
                // both.
                if (changes) plan.ToUpdate++; else plan.Same++;
                // When the matched product has no barcode, it takes the legacy one during the
                // update, so that code is reserved now.
                if (Fmt.IsBlank(existing.Barcode)) plan.ClaimCode(o.Barcode);
                return;
            }
            if (!plan.AddNew) return;
            // Skipped is counted here, during analysis, for a row whose code is already owned, not
            // only for rows skipped while writing.
            if (plan.CodeTaken(o.Barcode, null)) { plan.Skipped++; plan.SetMatch(o.Id, null, false); return; }
            // The code is claimed before the next row is checked, so two legacy rows with the same
            // barcode produce one add and one skip.
            plan.ClaimCode(o.Barcode);
            plan.ToAdd++;
        }

        private static bool DuplicateCode(Product o)
        {
            // This looks only at saved products, not at codes claimed during this run.
            return ProductIO.BarcodeOwner(o.Barcode, Host.Data.Products, null) != null;
        }

        private static Product Match(Product o, Product master)
        {
            var products = Host.Data.Products;
            if (!Fmt.IsBlank(o.Barcode))
            {
                foreach (var p in products)
                    if (!Fmt.IsBlank(p.Barcode) && p.Barcode.Trim() == o.Barcode.Trim())
                        return p;
            }
            if (o.IsVariant)
            {
                // Only under the group its OWN parent matches.
                if (master == null) return null;
                foreach (var p in products)
                    if (p.Parent == master.Id && ProductIO.Same(p.Variant, o.Variant)) return p;
                return null;
            }
            // Single products are matched by name among non-variants only, and the first hit wins.
            foreach (var p in products)
                if (!p.IsVariant && ProductIO.Same(p.Name, o.Name)) return p;
            return null;
        }

        /// <summary>
        /// True only when applying the row would change something, so a rerun
        /// leaves a row counted as unchanged rather than re-stamped every time.
        /// </summary>
        private static bool Differs(LegacyPlan plan, Product cur, Product o)
        {
            // Cost and Price2 count as different only when the legacy value is positive, matching
            // Update, which never writes a zero over them.
            if (plan.Prices && (cur.Price != o.Price || (o.Cost > 0 && cur.Cost != o.Cost)
                || cur.SalePrice != o.SalePrice || (o.Price2 > 0 && cur.Price2 != o.Price2))) return true;
            if (plan.Stock && (cur.Stock != o.Stock || cur.Par != o.Par || cur.Expiry != o.Expiry)) return true;
            // Descriptive fields count only when the current one is blank, because Update never
            // overwrites a filled one.
            if (Fmt.IsBlank(cur.Barcode) && !Fmt.IsBlank(o.Barcode)) return true;
            if (Fmt.IsBlank(cur.Description) && !Fmt.IsBlank(o.Description)) return true;
            if (Fmt.IsBlank(cur.Modifiers) && !Fmt.IsBlank(o.Modifiers) && ModifierRules.Validate(o.Modifiers) == null) return true;
            if (Fmt.IsBlank(cur.EtaCode) && !Fmt.IsBlank(o.EtaCode)) return true;
            if (Fmt.IsBlank(cur.Unit) && !Fmt.IsBlank(o.Unit)) return true;
            if (Fmt.IsBlank(cur.AltName) && !Fmt.IsBlank(o.AltName)) return true;
            if (cur.UnitsPerPack <= 0 && o.UnitsPerPack > 0) return true;
            if (Fmt.IsBlank(cur.PackBarcode) && !Fmt.IsBlank(o.PackBarcode)) return true;
            return false;
        }

        public static void Apply(LegacyPlan plan)
        {
            // OLD parents in file order, matched to a CURRENT product ONCE each
            // and remembered by OLD id, so each variant lands under the product
            // its own parent became.
            var matched = new Dictionary<string, Product>();
            var oldVariants = new List<Product>();
            foreach (var o in plan.Old)
            {
                // The same filter as in Analyze, so the rows written are the rows that were
                // counted.
                if (!IsWanted(plan, o)) continue;   // inactive rows are not sold - do not bring one back
                if (o.IsVariant) { oldVariants.Add(o); continue; }
                var existing = plan.MatchOf(o.Id);
                if (existing != null)
                {
                    // A row that already matches this product must never fall
                    // through to be added a second time.
                    if (plan.Changes(o.Id)) { Update(plan, existing, o); plan.Updated++; }
                    // Every matched parent is recorded here, changed or not, so its variants can
                    // still find their group.
                    matched[o.Id] = existing;
                    continue;
                }
                // Only when the barcode is free. A stale barcode must not put
                // a second product under a code already on file.
                if (plan.AddNew && !DuplicateCode(o))
                {
                    matched[o.Id] = AddNewProduct(plan, o, null);
                    plan.Added++;
                }
            }
            foreach (var o in oldVariants)
            {
                Product master;
                // A variant whose parent was neither matched nor added is dropped, even when the
                // variant itself had a match.
                if (!matched.TryGetValue(o.Parent, out master)) continue;   // parent never on file - leave it out
                var existing = plan.MatchOf(o.Id);
                if (existing != null)
                {
                    if (plan.Changes(o.Id)) { Update(plan, existing, o); plan.Updated++; }
                    continue;
                }
                if (plan.AddNew && !DuplicateCode(o))
                {
                    AddNewProduct(plan, o, master);
                    plan.Added++;
                }
            }
            // Saved once at the end; until then the database barcode index does not see the
            // products added in this run.
            Host.Data.SaveProducts();
        }

        private static void Update(LegacyPlan plan, Product cur, Product o)
        {
            if (plan.Prices)
            {
                cur.Price = o.Price;
                // A zero or negative legacy cost or second price keeps the current value.
                if (o.Cost > 0) cur.Cost = o.Cost;
                cur.SalePrice = o.SalePrice;
                if (o.Price2 > 0) cur.Price2 = o.Price2;
            }
            // Stock is set through the stock service, so the movement is recorded
            // against this import.
            if (plan.Stock)
            {
                Host.Stock.SetStock(cur, o.Stock, "import", LegacyRef(plan), Session.Name);
                cur.Par = o.Par;
                cur.Expiry = o.Expiry;
            }
            // The legacy barcode is taken only when no saved product already owns it.
            if (Fmt.IsBlank(cur.Barcode) && !DuplicateCode(o)) cur.Barcode = o.Barcode;
            if (Fmt.IsBlank(cur.Description)) cur.Description = o.Description;
            // Modifiers that fail validation are not copied.
            if (Fmt.IsBlank(cur.Modifiers) && ModifierRules.Validate(o.Modifiers) == null) cur.Modifiers = o.Modifiers;
            if (Fmt.IsBlank(cur.EtaCode)) cur.EtaCode = o.EtaCode;
            if (Fmt.IsBlank(cur.AltName)) cur.AltName = o.AltName;
            if (cur.UnitsPerPack <= 0) cur.UnitsPerPack = o.UnitsPerPack;
            if (Fmt.IsBlank(cur.PackBarcode)) cur.PackBarcode = o.PackBarcode;   // the pack read must survive migration
            // The legacy unit, and a weighed flag, are filled only where blank.
            if (Fmt.IsBlank(cur.Unit)) { cur.Unit = o.Unit; if (o.ByWeight) cur.ByWeight = true; }
            // A picture already on this copy is kept; one that only the legacy
            // copy had is copied over under its own reference - see CopyImageOf.
            if (Fmt.IsBlank(cur.Image)) cur.Image = CopyImageOf(plan, o.Image);
        }

        private static Product AddNewProduct(LegacyPlan plan, Product o, Product master)
        {
            var products = Host.Data.Products;
            var p = new Product();
            // Keep the legacy id when it is free; a fresh id is only a collision guard.
            p.Id = (!Fmt.IsBlank(o.Id) && ProductRules.FindById(products, o.Id) == null) ? o.Id : Ids.New();
            // A variant always takes its master's category; a single product with no category is
            // filed under "General".
            p.Category = master != null ? master.Category : (Fmt.IsBlank(o.Category) ? "General" : o.Category);
            p.Name = o.Name;
            p.Description = o.Description;
            p.Price = o.Price;
            p.Cost = o.Cost;
            p.SalePrice = o.SalePrice;
            p.Price2 = o.Price2;
            p.Active = o.Active;
            p.Barcode = o.Barcode;     // decided by DuplicateCode before anything is written - never a second owner
            p.Cook = master != null ? master.Cook : o.Cook;
            p.Unit = o.Unit;
            p.ByWeight = o.ByWeight;
            p.EtaCode = o.EtaCode;
            p.AltName = o.AltName;
            p.UnitsPerPack = o.UnitsPerPack;
            p.PackBarcode = o.PackBarcode;
            // Rules the old system allowed must not become unreadable choices:
            // they would stop the product from ever being sold or recalled.
            if (ModifierRules.Validate(o.Modifiers) == null) p.Modifiers = o.Modifiers;
            if (plan.Stock)
            {
                Host.Stock.SetStock(p, o.Stock, "import", LegacyRef(plan), Session.Name);
                p.Par = o.Par;
                p.Expiry = o.Expiry;
            }
            // A picture, when the legacy copy has one we could keep: copied to
            // this dealer's media folder by CopyImage. With no copier, or no
            // file, this is blank.
            p.Image = CopyImageOf(plan, o.Image);
            if (master != null)
            {
                // A variant joins its master's group, named after the master.
                p.Parent = master.Id; p.Variant = o.Variant;
                p.Name = ProductRules.VariantName(master, o.Variant);
                // A variant goes next to its group rather than at the end of the list.
                ProductIO.InsertAfterGroup(master, p);
            }
            else { p.Variant = o.Variant; products.Add(p); }
            return p;
        }

        /// <summary>
        /// With no source, the reference is "legacy:" alone.
        /// </summary>
        private static string LegacyRef(LegacyPlan plan) { return "legacy:" + (plan.Source != null ? plan.Source.Folder : ""); }

        /// <summary>
        /// The image a legacy product should carry: a copy of the legacy
        /// picture in this dealer's media folder, or blank when there is no
        /// picture or no copier.
        /// </summary>
        private static string CopyImageOf(LegacyPlan plan, string image)
        {
            if (Fmt.IsBlank(image)) return "";
            if (plan.CopyImage == null) return "";
            // A null answer from the copier is returned unchanged.
            return plan.CopyImage(image);
        }
    }
}
