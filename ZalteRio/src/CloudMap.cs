// CloudMap — conversions between the POS model and the CLOUD JSON wire for the
// product catalogue, lots, customers, users, receipts, returns and credit entries,
// plus the push-patch helpers (ProductPatch / PatchedFields / PatchConflicts /
// KeepUntouched). Touches only .NET Standard framework types + the project's own
// model/serializer/text Fmt — no UI control, no I/O, no globals — so the
// CLOUD-safety rule (push only what changed) can be unit-tested and lives in one place.
namespace ZalteRio
{
    /// <summary>Cloud ⇄ POS model conversion + the update-only push patch.</summary>
    public static class CloudMap
    {
        // ------------------------------------------------------------ product wire

        /// <summary>Maps one Cloud catalogue item (the object <see cref="JsonText"/>'s
        /// <c>Load</c> returns) to a POS <see cref="Product"/>. <c>null</c> for a null
        /// input. Price / Price2 / SalePrice / Cost use the piastre wire, Stock / Par /
        /// UnitsPerPack the thousandth wire, so the matching <c>Money</c> converter is
        /// applied per field.</summary>
        public static Product ProductFromJson(object o)
        {
            if (o == null) return null;
            return new Product
            {
                Id = JsonText.Str(o, "id"),
                Category = JsonText.Str(o, "cat", "General"),
                Name = JsonText.Str(o, "name"),
                Description = JsonText.Str(o, "descr"),
                Price = Money.FromPiastres(JsonText.Long(o, "price")),
                Price2 = Money.FromPiastres(JsonText.Long(o, "price2")),
                SalePrice = Money.FromPiastres(JsonText.Long(o, "sale_price")),
                Cost = Money.FromPiastres(JsonText.Long(o, "cost")),
                Order = JsonText.Int(o, "ord", 0),
                Active = JsonText.Bool(o, "active", true),
                Barcode = JsonText.Str(o, "barcode"),
                Par = Money.FromThousandths(JsonText.Long(o, "par")),
                Stock = Money.FromThousandths(JsonText.Long(o, "stock")),
                Cook = JsonText.Bool(o, "cook", true),
                Unit = JsonText.Str(o, "unit"),
                ByWeight = JsonText.Bool(o, "by_weight"),
                Modifiers = JsonText.Str(o, "modifiers"),
                Image = JsonText.Str(o, "image"),
                Parent = JsonText.Str(o, "parent"),
                Variant = JsonText.Str(o, "variant"),
                EtaCode = JsonText.Str(o, "eta_code"),
                AltName = JsonText.Str(o, "alt_name"),
                Recipe = JsonText.Str(o, "recipe"),
                RecipeMods = JsonText.Str(o, "recipe_mods"),
                Ingredient = JsonText.Bool(o, "ingredient"),
                UnitsPerPack = Money.FromThousandths(JsonText.Long(o, "units_per_pack")),
                PackBarcode = JsonText.Str(o, "pack_barcode"),
                PreparedAhead = JsonText.Bool(o, "prepared_ahead"),
                Expiry = Fmt.ParseDate(JsonText.Str(o, "expiry"))
            };
        }

        /// <summary>The catalogue item's version stamp (<c>"v"</c>), 0 when absent.</summary>
        public static long ProductVersion(object o) => JsonText.Long(o, "v");

        // ------------------------------------------------------------ lot wire

        /// <summary>Maps one Cloud batch/lot item to a POS <see cref="Lot"/> (qty /
        /// received on the thousandth wire, unit cost on the piastre wire); the
        /// Cloud's 'at' instant, when parseable, is read as this desktop's local time.
        /// <c>null</c> for a null input.</summary>
        public static Lot LotFromJson(object o)
        {
            if (o == null) return null;
            var lot = new Lot
            {
                Id = JsonText.Str(o, "id", JsonText.Str(o, "lot")),
                ProductId = JsonText.Str(o, "pid"),
                Qty = Money.FromThousandths(JsonText.Long(o, "qty")),
                Received = Money.FromThousandths(JsonText.Long(o, "received")),
                Expiry = Fmt.ParseDate(JsonText.Str(o, "expiry")),
                SupplierId = JsonText.Str(o, "supplier"),
                SupplierName = JsonText.Str(o, "supplier_name"),
                Ref = JsonText.Str(o, "ref"),
                UnitCost = Money.FromPiastres(JsonText.Long(o, "unit_cost")),
                PoId = JsonText.Str(o, "po")
            };
            // Time stays at its default when "at" is missing or can't be parsed. LotToJson then
            // writes "" for it, so the round trip holds.
            if (Stamps.TryParseIso(JsonText.Str(o, "at"), out var when))
                lot.Time = Stamps.Local(when);
            return lot;
        }

        /// <summary>Maps a POS lot to its Cloud <c>{id,pid,qty,received,expiry,supplier,
        /// supplier_name,ref,unit_cost,po,at}</c> record (the <c>at</c> the stamped
        /// instant of <see cref="Lot.Time"/>, empty when unset). The inverse of
        /// <see cref="LotFromJson(object)"/>.</summary>
        public static JsonObj LotToJson(Lot l) => JsonText.Obj()
            .Set("id", l.Id).Set("pid", l.ProductId)
            .Set("qty", Money.ToThousandths(l.Qty))
            .Set("received", Money.ToThousandths(l.Received))
            .Set("expiry", Fmt.DateOrEmpty(l.Expiry))
            .Set("supplier", l.SupplierId ?? "")
            .Set("supplier_name", l.SupplierName ?? "")
            .Set("ref", l.Ref ?? "")
            .Set("unit_cost", Money.ToPiastres(l.UnitCost))
            .Set("po", l.PoId ?? "")
            .Set("at", l.Time > System.DateTime.MinValue ? Stamps.IsoAt(l.Time, System.TimeZoneInfo.Local) : "");

        // ------------------------------------------------------------ push patch

        /// <summary>Builds the full catalogue item for a product: every base field, the
        /// optional recipe / recipe mods / ingredient / units-per-pack / pack barcode /
        /// prepared-ahead fields only when set, the stock only with
        /// <paramref name="withStock"/>, and the <c>v</c> lock only when positive.</summary>
        public static JsonObj ProductToJson(Product p, long v, bool withStock)
        {
            var o = JsonText.Obj();
            o.Set("id", p.Id).Set("cat", p.Category).Set("name", p.Name).Set("descr", p.Description ?? "")
             .Set("price", Money.ToPiastres(p.Price)).Set("price2", Money.ToPiastres(p.Price2))
             .Set("sale_price", Money.ToPiastres(p.SalePrice)).Set("cost", Money.ToPiastres(p.Cost))
             .Set("active", p.Active).Set("barcode", p.Barcode ?? "")
             .Set("par", Money.ToThousandths(p.Par)).Set("cook", p.Cook)
             .Set("unit", p.Unit ?? "").Set("by_weight", p.ByWeight)
             .Set("modifiers", p.Modifiers ?? "").Set("image", p.Image ?? "")
             .Set("parent", p.Parent ?? "").Set("variant", p.Variant ?? "")
             .Set("eta_code", p.EtaCode ?? "").Set("alt_name", p.AltName ?? "")
             .Set("expiry", p.Expiry > System.DateTime.MinValue ? Fmt.Date(p.Expiry) : "")
             .Set("ord", p.Order);
            // These optional keys are left out unless set, so a full build never writes an empty
            // recipe, a false ingredient flag or a zero pack size over the Cloud value.
            // prepared_ahead goes out whenever a recipe exists, even when false, so a recipe
            // product can clear it.
            if (p.HasRecipe) o.Set("recipe", p.Recipe);
            if (!Fmt.IsBlank(p.RecipeMods)) o.Set("recipe_mods", p.RecipeMods);
            if (p.Ingredient) o.Set("ingredient", true);
            if (p.UnitsPerPack > 0m) o.Set("units_per_pack", Money.ToThousandths(p.UnitsPerPack));
            if (!Fmt.IsBlank(p.PackBarcode)) o.Set("pack_barcode", p.PackBarcode);
            if (p.HasRecipe || p.PreparedAhead) o.Set("prepared_ahead", p.PreparedAhead);
            if (withStock) o.Set("stock", Money.ToThousandths(p.Stock));
            // A non-positive v leaves out the lock, making the build an unconditional write.
            if (v > 0) o.Set("v", v);
            return o;
        }

        /// <summary>Builds the update-only catalogue push for the current form values:
        /// only the id, every field that differs from the last-saved
        /// <paramref name="snap"/> (so an unrelated save can never rewrite a field
        /// another user just changed in Cloud), the stock only with
        /// <paramref name="withStock"/>, plus the optional <c>v</c> lock. A null
        /// <paramref name="snap"/> falls back to the full build.</summary>
        public static JsonObj ProductPatch(Product now, Product snap, long v, bool withStock)
        {
            // Without a baseline there is nothing to diff against, so every field is sent; this is
            // the one path where a save can rewrite fields another user changed.
            if (snap == null) return ProductToJson(now, v, withStock);
            var o = JsonText.Obj();
            o.Set("id", now.Id);
            // Null and empty compare equal on every text field, so a null turning into "" never
            // counts as an edit and never pushes a field.
            if ((now.Category ?? "") != (snap.Category ?? "")) o.Set("cat", now.Category ?? "");
            if ((now.Name ?? "") != (snap.Name ?? "")) o.Set("name", now.Name ?? "");
            if ((now.Description ?? "") != (snap.Description ?? "")) o.Set("descr", now.Description ?? "");
            // Prices / cost: only a moved number pushes the current wire value.
            if (now.Price != snap.Price) o.Set("price", Money.ToPiastres(now.Price));
            if (now.Price2 != snap.Price2) o.Set("price2", Money.ToPiastres(now.Price2));
            if (now.SalePrice != snap.SalePrice) o.Set("sale_price", Money.ToPiastres(now.SalePrice));
            if (now.Cost != snap.Cost) o.Set("cost", Money.ToPiastres(now.Cost));
            if (now.Active != snap.Active) o.Set("active", now.Active);
            if ((now.Barcode ?? "") != (snap.Barcode ?? "")) o.Set("barcode", now.Barcode ?? "");
            if (now.Par != snap.Par) o.Set("par", Money.ToThousandths(now.Par));
            if (now.Cook != snap.Cook) o.Set("cook", now.Cook);
            if ((now.Unit ?? "") != (snap.Unit ?? "")) o.Set("unit", now.Unit ?? "");
            if (now.ByWeight != snap.ByWeight) o.Set("by_weight", now.ByWeight);
            if ((now.Modifiers ?? "") != (snap.Modifiers ?? "")) o.Set("modifiers", now.Modifiers ?? "");
            if ((now.Image ?? "") != (snap.Image ?? "")) o.Set("image", now.Image ?? "");
            if ((now.Parent ?? "") != (snap.Parent ?? "")) o.Set("parent", now.Parent ?? "");
            if ((now.Variant ?? "") != (snap.Variant ?? "")) o.Set("variant", now.Variant ?? "");
            if ((now.EtaCode ?? "") != (snap.EtaCode ?? "")) o.Set("eta_code", now.EtaCode ?? "");
            if ((now.AltName ?? "") != (snap.AltName ?? "")) o.Set("alt_name", now.AltName ?? "");
            // Only the calendar day is compared, so a time-of-day difference alone never pushes
            // expiry. A cleared expiry (MinValue) goes out as "" so the Cloud side can clear it
            // too.
            if (now.Expiry.Date != snap.Expiry.Date) o.Set("expiry", now.Expiry > System.DateTime.MinValue ? Fmt.Date(now.Expiry) : "");
            if (now.Order != snap.Order) o.Set("ord", now.Order);
            if ((now.Recipe ?? "") != (snap.Recipe ?? "")) o.Set("recipe", now.Recipe ?? "");
            if ((now.RecipeMods ?? "") != (snap.RecipeMods ?? "")) o.Set("recipe_mods", now.RecipeMods ?? "");
            if (now.Ingredient != snap.Ingredient) o.Set("ingredient", now.Ingredient);
            if (now.UnitsPerPack != snap.UnitsPerPack) o.Set("units_per_pack", Money.ToThousandths(now.UnitsPerPack));
            if ((now.PackBarcode ?? "") != (snap.PackBarcode ?? "")) o.Set("pack_barcode", now.PackBarcode ?? "");
            if (now.PreparedAhead != snap.PreparedAhead) o.Set("prepared_ahead", now.PreparedAhead);
            // Stock is never diffed: with withStock it is always sent whole, even when unchanged,
            // and without it it is never sent.
            if (withStock) o.Set("stock", Money.ToThousandths(now.Stock));
            // The version lock is added only when positive, so v = 0 sends the patch with no lock
            // at all.
            if (v > 0) o.Set("v", v);
            return o;
        }

        /// <summary>The fields <see cref="ProductPatch"/> carries — everything except the
        /// id + the <c>v</c> version lock. A null/empty patch gives an empty list.</summary>
        public static System.Collections.Generic.List<string> PatchedFields(System.Collections.Generic.Dictionary<string, object> patch)
        {
            var f = new System.Collections.Generic.List<string>();
            if (patch != null)
                foreach (var k in patch.Keys)
                    if (k != "id" && k != "v") f.Add(k);
            return f;
        }

        /// <summary>True when <paramref name="current"/> (the newer Cloud copy) holds a
        /// PATCHED field whose value differs from the last-synced snapshot — i.e. a
        /// resend would overwrite someone else's edit. Stock / par / expiry / image
        /// never count. A null snapshot or current value → conservative true.</summary>
        public static bool PatchConflicts(System.Collections.Generic.Dictionary<string, object> patch, Product snap, object current)
        {
            // With no baseline or no Cloud copy there is no way to tell whose edit is newer, so
            // the caller is told to treat it as a conflict.
            if (current == null || snap == null) return true;
            var c = ProductFromJson(current);
            foreach (var k in PatchedFields(patch))
            {
                // These four are skipped on purpose: stock, par, expiry and image changing in
                // Cloud never blocks a resend, so their Cloud value can be overwritten without
                // warning.
                if (k == "stock" || k == "par" || k == "expiry" || k == "image") continue;
                // The snapshot and the Cloud copy go through the same FieldValue mapping, so text
                // and numbers compare as equal strings. Example: a price of 12.50 is "1250" on
                // both sides whether the model holds 12.5 or 12.50.
                if (FieldValue(snap, k) != FieldValue(c, k)) return true;
            }
            return false;
        }

        /// <summary>One patch field's comparable wire value for <see cref="PatchConflicts"/>.</summary>
        public static string FieldValue(Product p, string f)
        {
            switch (f)
            {
                case "cat": return p.Category ?? "";
                case "name": return p.Name ?? "";
                case "descr": return p.Description ?? "";
                // Invariant culture keeps the digits free of locale grouping, so two machines with
                // different regional settings produce the same string.
                case "price": return Money.ToPiastres(p.Price).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "price2": return Money.ToPiastres(p.Price2).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "sale_price": return Money.ToPiastres(p.SalePrice).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "cost": return Money.ToPiastres(p.Cost).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Booleans become "1"/"0" so they compare the same way as every other field.
                case "active": return p.Active ? "1" : "0";
                case "barcode": return p.Barcode ?? "";
                case "par": return Money.ToThousandths(p.Par).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "cook": return p.Cook ? "1" : "0";
                case "unit": return p.Unit ?? "";
                case "by_weight": return p.ByWeight ? "1" : "0";
                case "modifiers": return p.Modifiers ?? "";
                case "image": return p.Image ?? "";
                case "parent": return p.Parent ?? "";
                case "variant": return p.Variant ?? "";
                case "eta_code": return p.EtaCode ?? "";
                case "alt_name": return p.AltName ?? "";
                case "expiry": return p.Expiry > System.DateTime.MinValue ? Fmt.Date(p.Expiry) : "";
                case "ord": return p.Order.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "recipe": return p.Recipe ?? "";
                case "recipe_mods": return p.RecipeMods ?? "";
                case "ingredient": return p.Ingredient ? "1" : "0";
                case "units_per_pack": return Money.ToThousandths(p.UnitsPerPack).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "pack_barcode": return p.PackBarcode ?? "";
                case "prepared_ahead": return p.PreparedAhead ? "1" : "0";
                // An unknown key maps to "" on both sides, so it never counts as a conflict.
                default: return "";
            }
        }

        /// <summary>Overwrites every field of <paramref name="saved"/> whose value the
        /// user did NOT change from the baseline (<paramref name="shown"/>) with the
        /// newer <paramref name="live"/> Cloud value — so another user's concurrent
        /// change is preserved by the resend while this user's own edits still land.
        /// Untouched = the form value still equals the last-loaded copy (Stock is
        /// never touched).</summary>
        public static void KeepUntouched(Product saved, Product shown, Product live)
        {
            // Any null input leaves saved unchanged, so the caller sends this user's values as
            // they are.
            if (saved == null || shown == null || live == null) return;
            // The comparison is against the shown baseline, not the live copy: a field the user
            // left alone takes the live value, so another user's newer edit survives, while an
            // edited field keeps the form value. The copy is a plain assignment, so a null in live
            // comes through as null.
            if ((saved.Category ?? "") == (shown.Category ?? "")) saved.Category = live.Category;
            if ((saved.Name ?? "") == (shown.Name ?? "")) saved.Name = live.Name;
            if ((saved.Description ?? "") == (shown.Description ?? "")) saved.Description = live.Description;
            if (saved.Price == shown.Price) saved.Price = live.Price;
            if (saved.Price2 == shown.Price2) saved.Price2 = live.Price2;
            if (saved.SalePrice == shown.SalePrice) saved.SalePrice = live.SalePrice;
            if (saved.Cost == shown.Cost) saved.Cost = live.Cost;
            if (saved.Active == shown.Active) saved.Active = live.Active;
            if ((saved.Barcode ?? "") == (shown.Barcode ?? "")) saved.Barcode = live.Barcode;
            if (saved.Par == shown.Par) saved.Par = live.Par;
            if (saved.Cook == shown.Cook) saved.Cook = live.Cook;
            if ((saved.Unit ?? "") == (shown.Unit ?? "")) saved.Unit = live.Unit;
            if (saved.ByWeight == shown.ByWeight) saved.ByWeight = live.ByWeight;
            if ((saved.Modifiers ?? "") == (shown.Modifiers ?? "")) saved.Modifiers = live.Modifiers;
            if ((saved.Image ?? "") == (shown.Image ?? "")) saved.Image = live.Image;
            if ((saved.Parent ?? "") == (shown.Parent ?? "")) saved.Parent = live.Parent;
            if ((saved.Variant ?? "") == (shown.Variant ?? "")) saved.Variant = live.Variant;
            if ((saved.EtaCode ?? "") == (shown.EtaCode ?? "")) saved.EtaCode = live.EtaCode;
            if ((saved.AltName ?? "") == (shown.AltName ?? "")) saved.AltName = live.AltName;
            // As in ProductPatch, only the day counts, so a same-day time difference still counts
            // as untouched and the live expiry is taken.
            if (saved.Expiry.Date == shown.Expiry.Date) saved.Expiry = live.Expiry;
            if (saved.Order == shown.Order) saved.Order = live.Order;
            if ((saved.Recipe ?? "") == (shown.Recipe ?? "")) saved.Recipe = live.Recipe;
            if ((saved.RecipeMods ?? "") == (shown.RecipeMods ?? "")) saved.RecipeMods = live.RecipeMods;
            if (saved.Ingredient == shown.Ingredient) saved.Ingredient = live.Ingredient;
            if (saved.UnitsPerPack == shown.UnitsPerPack) saved.UnitsPerPack = live.UnitsPerPack;
            if ((saved.PackBarcode ?? "") == (shown.PackBarcode ?? "")) saved.PackBarcode = live.PackBarcode;
            // Stock is not in this list, so the saved stock is always kept as the form had it.
            if (saved.PreparedAhead == shown.PreparedAhead) saved.PreparedAhead = live.PreparedAhead;
        }

        // ------------------------------------------------------------ catalogue feed

        /// <summary>Applies the ABSENT-FIELD rules of a Cloud catalogue wire item onto
        /// the freshly converted product <paramref name="np"/>: a wire item WITHOUT
        /// <c>"stock"</c> keeps the CURRENT stock instead of wiping it; without
        /// <c>"par"</c> keeps the current par; and without <c>"expiry"</c> keeps the
        /// current expiry too — but only when the item also carries no stock. Then every
        /// field is adopted over the current record (<paramref name="cur"/>).</summary>
        public static void ApplyFeedProduct(Product np, Product cur, object item)
        {
            if (np == null || cur == null) return;
            // A feed item with no stock key leaves the current stock alone instead of zeroing it.
            if (!JsonText.Has(item, "stock")) np.Stock = cur.Stock;
            if (!JsonText.Has(item, "par")) np.Par = cur.Par;
            // Expiry is kept only when both expiry and stock are missing. An item that carries
            // stock but no expiry clears the expiry, because ProductFromJson parsed the missing
            // value.
            if (!JsonText.Has(item, "expiry") && !JsonText.Has(item, "stock")) np.Expiry = cur.Expiry;
            // Order matters: the kept values go into np first, and only then is np copied over
            // cur, so cur ends up with every field except Id.
            CopyInto(np, cur);
        }

        /// <summary>True when two products differ in any synced attribute
        /// (barcode/cost/image alone count). A null side counts as different.</summary>
        public static bool ProductDiffers(Product a, Product b)
        {
            if (a == null || b == null) return true;
            // Unlike most lines below, Category and Name are compared without null folding, so
            // null against "" counts as a difference here. Stock is included, which the patch diff
            // leaves out.
            return a.Category != b.Category ||
                   a.Name != b.Name ||
                   (a.Description ?? "") != (b.Description ?? "") ||
                   a.Price != b.Price ||
                   a.Price2 != b.Price2 ||
                   a.SalePrice != b.SalePrice ||
                   a.Cost != b.Cost ||
                   a.Order != b.Order ||
                   a.Active != b.Active ||
                   (a.Barcode ?? "") != (b.Barcode ?? "") ||
                   a.Par != b.Par ||
                   a.Stock != b.Stock ||
                   a.Cook != b.Cook ||
                   (a.Unit ?? "") != (b.Unit ?? "") ||
                   a.ByWeight != b.ByWeight ||
                   (a.Modifiers ?? "") != (b.Modifiers ?? "") ||
                   (a.Image ?? "") != (b.Image ?? "") ||
                   (a.Parent ?? "") != (b.Parent ?? "") ||
                   (a.Variant ?? "") != (b.Variant ?? "") ||
                   (a.EtaCode ?? "") != (b.EtaCode ?? "") ||
                   (a.AltName ?? "") != (b.AltName ?? "") ||
                   a.Expiry.Date != b.Expiry.Date ||
                   (a.Recipe ?? "") != (b.Recipe ?? "") ||
                   (a.RecipeMods ?? "") != (b.RecipeMods ?? "") ||
                   a.Ingredient != b.Ingredient ||
                   a.UnitsPerPack != b.UnitsPerPack ||
                   (a.PackBarcode ?? "") != (b.PackBarcode ?? "") ||
                   a.PreparedAhead != b.PreparedAhead;
        }

        /// <summary>Field-by-field copy of a product.</summary>
        public static Product CopyProduct(Product p) => new Product
        {
            Id = p.Id, Category = p.Category, Name = p.Name, Description = p.Description, Price = p.Price,
            Order = p.Order, Active = p.Active, Barcode = p.Barcode, Cost = p.Cost,
            Stock = p.Stock, Par = p.Par, Cook = p.Cook, Expiry = p.Expiry, SalePrice = p.SalePrice,
            Unit = p.Unit, ByWeight = p.ByWeight, Modifiers = p.Modifiers, Image = p.Image,
            Parent = p.Parent, Variant = p.Variant, EtaCode = p.EtaCode, Price2 = p.Price2, AltName = p.AltName,
            Recipe = p.Recipe, RecipeMods = p.RecipeMods, Ingredient = p.Ingredient, UnitsPerPack = p.UnitsPerPack,
            PackBarcode = p.PackBarcode, PreparedAhead = p.PreparedAhead
        };

        /// <summary>Copies every field except the id of <paramref name="src"/> onto
        /// <paramref name="dst"/> (same fields as <see cref="CopyProduct"/>).
        /// Must cover EVERY synced product field.</summary>
        public static void CopyInto(Product src, Product dst)
        {
            // Id is not copied, so cur keeps its own identity. Any new product field has to be
            // added here, in CopyProduct, ProductDiffers, ProductPatch, FieldValue and
            // KeepUntouched, or it silently stops syncing.
            dst.Category = src.Category; dst.Name = src.Name; dst.Description = src.Description;
            dst.Price = src.Price; dst.Order = src.Order; dst.Active = src.Active; dst.Barcode = src.Barcode;
            dst.Cost = src.Cost; dst.Stock = src.Stock; dst.Par = src.Par; dst.Cook = src.Cook;
            dst.Expiry = src.Expiry; dst.SalePrice = src.SalePrice; dst.Unit = src.Unit;
            dst.ByWeight = src.ByWeight; dst.Modifiers = src.Modifiers; dst.Image = src.Image;
            dst.Parent = src.Parent; dst.Variant = src.Variant; dst.EtaCode = src.EtaCode;
            dst.Price2 = src.Price2; dst.AltName = src.AltName;
            dst.Recipe = src.Recipe; dst.RecipeMods = src.RecipeMods; dst.Ingredient = src.Ingredient;
            dst.UnitsPerPack = src.UnitsPerPack; dst.PackBarcode = src.PackBarcode;
            dst.PreparedAhead = src.PreparedAhead;
        }

        // ------------------------------------------------------------ customer wire

        /// <summary>Maps one Cloud customer item to a POS <see cref="Customer"/>
        /// (balance from piastres; the last-activity ISO stamp applied only when
        /// parseable). <c>null</c> for a null input.</summary>
        public static Customer CustomerFromJson(object o)
        {
            if (o == null) return null;
            var c = new Customer
            {
                Id = JsonText.Str(o, "id"),
                Name = JsonText.Str(o, "name"),
                Phone = JsonText.Str(o, "phone"),
                Note = JsonText.Str(o, "note"),
                TaxNo = JsonText.Str(o, "tax_no"),
                Wholesale = JsonText.Bool(o, "wholesale"),
                Balance = Money.FromPiastres(JsonText.Long(o, "balance")),
                Points = JsonText.Long(o, "points"),
                CreditLimit = JsonText.Long(o, "credit_limit", -1)
            };
            if (Stamps.TryParseIso(JsonText.Str(o, "last_activity"), out var ticks))
                c.LastActivity = Stamps.Local(ticks);
            return c;
        }

        // ------------------------------------------------------------ user wire

        /// <summary>Maps one Cloud user item to a POS <see cref="User"/>
        /// (Cloud rows carry no card, only its hash: <see cref="User.Card"/> stays
        /// <c>""</c>, so no tap-card sign-in counts or matches it); an owner/manager role becomes
        /// <c>"admin"</c>, every other role <c>"cashier"</c>. An invited user is
        /// inactive. <c>null</c> for a null input.</summary>
        public static User UserFromJson(object o)
        {
            if (o == null) return null;
            // The default and any role other than owner or manager map to cashier, so only those
            // two roles become admin.
            var role = JsonText.Str(o, "role", "cashier");
            var u = new User
            {
                Id = JsonText.Str(o, "id"),
                Name = JsonText.Str(o, "name"),
                Role = role == "owner" || role == "manager" ? "admin" : "cashier",
                Perms = JsonText.Str(o, "perms"),
                Active = JsonText.Bool(o, "active", true) && JsonText.Str(o, "status", "active") != "invited"
            };
            u.Salt = JsonText.Str(o, "salt");
            u.Hash = JsonText.Str(o, "hash");
            u.PwAlgo = JsonText.Str(o, "pw_algo");
            u.CardHash = JsonText.Str(o, "card_hash");
            return u;
        }

        /// <summary>Maps a POS user to its Cloud wire item (id / name /
        /// role — admin → <c>"manager"</c>, else <c>"cashier"</c> / perms / active /
        /// status / has_card — in place of the raw card — / has_password + salt +
        /// hash + pw_algo + card_hash). Only the hashes travel: a plaintext password
        /// or card code never leaves the machine.</summary>
        public static JsonObj UserToJson(User u)
        {
            var o = JsonText.Obj();
            // Admin goes out as "manager", so a Cloud "owner" comes back as admin but is pushed as
            // "manager".
            o.Set("id", u.Id).Set("name", u.Name).Set("role", u.IsAdmin ? "manager" : "cashier").Set("perms", u.Perms ?? "")
             .Set("active", u.Active).Set("status", u.Active ? "active" : "inactive")
             .Set("has_card", (u.Card ?? "").Length > 0 || (u.CardHash ?? "").Length > 0)
             .Set("has_password", (u.Hash ?? "").Length > 0)
             .Set("salt", u.Salt ?? "").Set("hash", u.Hash ?? "").Set("pw_algo", u.PwAlgo ?? "").Set("card_hash", u.CardHash ?? "");
            return o;
        }

        /// <summary>Maps a POS customer to its Cloud wire item
        /// (balance to piastres; points pushed only when non-zero, last_activity
        /// omitted while unset).</summary>
        public static JsonObj CustomerToJson(Customer c)
        {
            var o = JsonText.Obj();
            o.Set("id", c.Id).Set("name", c.Name ?? "").Set("phone", c.Phone ?? "").Set("note", c.Note ?? "")
             .Set("tax_no", c.TaxNo ?? "").Set("wholesale", c.Wholesale).Set("balance", Money.ToPiastres(c.Balance));
            // Zero points are left out, so this push never resets the Cloud points to zero.
            if (c.Points != 0) o.Set("points", c.Points);
            // The limit goes back out as CustomerFromJson read it; -1 (none) stays absent.
            if (c.CreditLimit >= 0) o.Set("credit_limit", c.CreditLimit);
            if (c.LastActivity > System.DateTime.MinValue)
                o.Set("last_activity", Stamps.IsoAt(c.LastActivity, System.TimeZoneInfo.Local));
            return o;
        }

        // ------------------------------------------------------------ receipt wire

        /// <summary>Maps one Cloud RECEIPT item to a POS <see cref="Sale"/> (money
        /// from piastres; the 'at' instant read into Time + <see cref="Sale.Stamp"/>
        /// when parseable, else Time falls back to <see cref="Host"/> <c>Clock</c>).
        /// Absent fields carry the Sale defaults. A companion <c>"dvt"</c> payload is
        /// attached via <see cref="DvtReceipt"/>. <c>null</c> for a null input.</summary>
        public static Sale ReceiptToSale(object o)
        {
            if (o == null) return null;
            var s = new Sale
            {
                ReceiptNo = JsonText.Int(o, "no", 0),
                Kind = JsonText.Str(o, "kind", "SALE"),
                Tender = JsonText.Str(o, "tender", "CASH"),
                Discount = Money.FromPiastres(JsonText.Long(o, "discount")),
                Paid = Money.FromPiastres(JsonText.Long(o, "paid")),
                PaidCash = Money.FromPiastres(JsonText.Long(o, "paid_cash")),
                PaidCard = Money.FromPiastres(JsonText.Long(o, "paid_card")),
                CustomerId = JsonText.Str(o, "customer"),
                CustomerName = JsonText.Str(o, "customer_name"),
                Cashier = JsonText.Str(o, "cashier_name"),
                CreditBalance = Money.FromPiastres(JsonText.Long(o, "credit_after")),
                VatPercent = Money.FromPctHundredths(JsonText.Long(o, "vat_pct")),
                VatAdded = JsonText.Bool(o, "vat_added"),
                ServicePercent = Money.FromPctHundredths(JsonText.Long(o, "service_pct")),
                Table = JsonText.Str(o, "tbl"),
                PriceLevel = JsonText.Str(o, "price_level"),
                RefNo = JsonText.Int(o, "ref_no", 0),
                Provisional = JsonText.Str(o, "provisional"),
                Offline = JsonText.Bool(o, "offline"),
                Number = JsonText.Str(o, "number"),
                RefNumber = JsonText.Str(o, "ref_number"),
                PointsPaid = Money.FromPiastres(JsonText.Long(o, "points_paid")),
                PointsRedeemed = JsonText.Long(o, "points_redeemed"),
                PointsEarned = JsonText.Long(o, "points_earned"),
                PointsBalance = JsonText.Long(o, "points_after"),
                Promos = Promotions.HitsFromJson(JsonText.Arr(o, "promos"), true),
                // Split-bill: parts carry part_no/part_of; a merged receipt carries
                // split_from (the original numbers) and the header-level guest_name.
                PartNo = JsonText.Int(o, "part_no", 0),
                PartOf = JsonText.Int(o, "part_of", 0),
                SplitFrom = JsonText.Str(o, "split_from"),
                GuestName = JsonText.Str(o, "guest_name"),
                PartAdjust = Money.FromPiastres(JsonText.Long(o, "part_adjust")),
                PromoUnverified = Money.FromPiastres(JsonText.Long(o, "promo_unverified"))
            };
            // These are set only when the key is present, so an absent key keeps the Sale default
            // and is not turned into zero.
            if (JsonText.Get(o, "service_fixed") != null)
                s.ServiceFixed = Money.FromPiastres(JsonText.Long(o, "service_fixed"));
            if (JsonText.Get(o, "vat_fixed") != null)
                s.VatFixed = Money.FromPiastres(JsonText.Long(o, "vat_fixed"));
            // Payment legs, the order block nested at "dlv" and the seller block at "sp".
            s.Pay = SalePayments.FromJson(JsonText.Arr(o, "pay"));
            s.Order = OrderInfo.FromJson(JsonText.Get(o, "dlv"));
            SellerWire.Apply(s, JsonText.Get(o, "sp"));
            // The 'at' instant drives TIME (local) and the stamp.
            if (Stamps.TryParseIso(JsonText.Str(o, "at"), out var receiptAt))
            {
                s.Time = Stamps.Local(receiptAt);
                // The stamp is built from device, sequence and the instant; missing dev or seq
                // fall back to the JsonText defaults.
                s.Stamp = Stamps.Make(JsonText.Str(o, "dev"), JsonText.Long(o, "seq"), receiptAt);
            }
            else s.Time = Host.Clock.Now;
            foreach (var li in JsonText.Arr(o, "lines"))
            {
                var line = new SaleLine
                {
                    ProductId = JsonText.Str(li, "pid"),
                    Name = JsonText.Str(li, "name"),
                    Category = JsonText.Str(li, "cat"),
                    Qty = Money.FromThousandths(JsonText.Long(li, "qty")),
                    Price = Money.FromPiastres(JsonText.Long(li, "price")),
                    Cost = Money.FromPiastres(JsonText.Long(li, "cost")),
                    Discount = Money.FromPiastres(JsonText.Long(li, "disc")),
                    Modifiers = JsonText.Str(li, "mods"),
                    Unit = JsonText.Str(li, "unit"),
                    Cook = JsonText.Bool(li, "cook", true),
                    Promo = JsonText.Str(li, "promo"),
                    Lot = JsonText.Str(li, "lot"),
                    ExpiredLot = JsonText.Bool(li, "lot_expired"),
                    Label = Money.FromPiastres(JsonText.Long(li, "label"))
                };
                s.Lines.Add(line);
            }
            // This runs after the lines are filled, so the dvt payload is attached to a finished
            // sale.
            DvtReceipt.Attach(s, DvtReceipt.FromJson(JsonText.Get(o, "dvt")));
            return s;
        }

        // ------------------------------------------------------------ sale / return request

        /// <summary>Builds the POST body for a SALE receipt:
        /// <c>{kind,at,lines[{pid,name,cat,qty,price,cost,disc,mods,unit,cook,lot,lot_expired?,promo?,label?}],discount,tender,paid,paid_cash,paid_card,customer,…,total}</c>.
        /// Money to piastres, qty to thousandths, percentages to hundredths. Optional
        /// keys are emitted ONLY when set.</summary>
        public static JsonObj SaleRequest(Sale s, string shift, System.DateTimeOffset at)
        {
            var arr = new System.Collections.Generic.List<object>();
            foreach (var l in s.Lines)
            {
                var li = JsonText.Obj()
                 .Set("pid", l.ProductId).Set("name", l.Name).Set("cat", l.Category ?? "")
                 .Set("qty", Money.ToThousandths(l.Qty)).Set("price", Money.ToPiastres(l.Price))
                 .Set("cost", Money.ToPiastres(l.Cost)).Set("disc", Money.ToPiastres(l.Discount))
                 .Set("mods", l.Modifiers ?? "").Set("unit", l.Unit ?? "").Set("cook", l.Cook)
                 .Set("lot", l.Lot ?? "");
                // The optional line keys are left out while false, empty or zero, so the body
                // stays minimal.
                if (l.ExpiredLot) li.Set("lot_expired", true);
                if (!string.IsNullOrEmpty(l.Promo)) li.Set("promo", l.Promo);
                if (l.Label != 0m) li.Set("label", Money.ToPiastres(l.Label));
                arr.Add(li);
            }
            var req = JsonText.Obj();
            // "total" is the sale's own computed total. vat_added and service_pct go alongside it
            // so the Cloud can recompute the total and check it.
            req.Set("kind", "SALE").Set("at", Stamps.Iso(at)).Set("lines", arr)
             .Set("discount", Money.ToPiastres(s.Discount))
             .Set("tender", s.Tender ?? "CASH")
             .Set("paid", Money.ToPiastres(s.Paid))
             .Set("paid_cash", Money.ToPiastres(s.PaidCash))
             .Set("paid_card", Money.ToPiastres(s.PaidCard))
             .Set("customer", s.CustomerId ?? "")
             .Set("customer_name", s.CustomerName ?? "")
             .Set("price_level", s.PriceLevel ?? "")
             .Set("tbl", s.Table ?? "")
             .Set("vat_pct", Money.ToPctHundredths(s.VatPercent))
             // Added-VAT basis + service % let the Cloud check the sent total.
             .Set("vat_added", s.VatAdded)
             .Set("service_pct", Money.ToPctHundredths(s.ServicePercent))
             .Set("shift", shift ?? "")
             .Set("total", Money.ToPiastres(s.Total));
            // Points redemption rides only when points were redeemed.
            if (s.PointsRedeemed > 0)
                req.Set("points_redeem", s.PointsRedeemed).Set("points_paid", Money.ToPiastres(s.PointsPaid));
            // Promotion hits, and the promo version only alongside them.
            if (s.Promos.Count > 0) req.Set("promos", Promotions.HitsJson(s.Promos, true));
            // promo_version is never sent without promos.
            if (s.Promos.Count > 0 && !string.IsNullOrEmpty(s.PromoVersion))
                req.Set("promo_version", s.PromoVersion);
            // A blank Number is omitted entirely.
            if (!string.IsNullOrEmpty(s.Number)) req.Set("number", s.Number);
            // Split-bill: a part carries its index/parent; a merged receipt carries
            // the original numbers as text.
            if (s.PartOf > 0) req.Set("part_no", s.PartNo).Set("part_of", s.PartOf);
            if (!string.IsNullOrEmpty(s.SplitFrom)) req.Set("split_from", s.SplitFrom);
            if (!string.IsNullOrEmpty(s.GuestName)) req.Set("guest_name", s.GuestName);
            // Residual payment adjustment as an absolute piastre amount; absent when zero.
            if (s.PartAdjust != 0m) req.Set("part_adjust", Money.ToPiastres(s.PartAdjust));
            // Payment legs only when declared; the order and seller blocks only when set.
            WithPay(req, s.Pay);
            WithOrder(req, s.Order);
            WithSeller(req, s);
            return req;
        }

        /// <summary>Adds the settlement-legs block ONLY when legs are declared.</summary>
        public static JsonObj WithPay(JsonObj body, System.Collections.Generic.IList<SalePayment> pay)
        {
            if (body != null && pay != null && pay.Count > 0)
                body.Set("pay", SalePayments.ToJson(pay));
            return body;
        }

        /// <summary>Adds the order block ONLY when an order is present.</summary>
        public static JsonObj WithOrder(JsonObj body, OrderInfo order)
        {
            if (body != null && order != null) body.Set("dlv", order.ToJson());
            return body;
        }

        /// <summary>Carries the seller block ONLY when a seller was stamped.</summary>
        public static JsonObj WithSeller(JsonObj body, Sale s)
        {
            if (body != null && s != null && !string.IsNullOrEmpty(s.Seller))
                body.Set("sp", SellerWire.ToJson(s.Seller, s.SellerName));
            return body;
        }

        /// <summary>Builds the POST body for a return:
        /// <c>{kind,ref_no,lines[{pid,qty,lot,restock?}],tender,at,shift}</c>.</summary>
        public static JsonObj ReturnRequest(long refNo, System.Collections.Generic.List<SaleLine> lines, string tender, string shift, System.DateTimeOffset at)
        {
            // This overload sends no ref and no number.
            return ReturnRequest(refNo, "", "", lines, tender, shift, at);
        }

        /// <summary>Variant that also stamps the optional <c>ref</c> print identifier
        /// and the return's own <c>number</c>, each only when non-blank.</summary>
        public static JsonObj ReturnRequest(long refNo, string refNumber, string number, System.Collections.Generic.List<SaleLine> lines, string tender, string shift, System.DateTimeOffset at)
        {
            var arr = new System.Collections.Generic.List<object>();
            foreach (var l in lines)
            {
                var li = JsonText.Obj().Set("pid", l.ProductId)
                 .Set("qty", Money.ToThousandths(System.Math.Abs(l.Qty))) // return qty is sent positive
                 .Set("lot", l.Lot ?? "");
                if (!string.IsNullOrEmpty(l.Restock)) li.Set("restock", l.Restock);
                arr.Add(li);
            }
            var req = JsonText.Obj();
            req.Set("kind", "RETURN").Set("ref_no", refNo).Set("lines", arr)
             .Set("tender", tender ?? "CASH").Set("at", Stamps.Iso(at)).Set("shift", shift ?? "");
            if (!string.IsNullOrEmpty(refNumber)) req.Set("ref", refNumber);
            if (!string.IsNullOrEmpty(number)) req.Set("number", number);
            return req;
        }

        // ------------------------------------------------------------ credit / ledger wire

        /// <summary>Maps one Cloud credit-ledger item into a POS
        /// <see cref="CreditEntry"/>. A PAYMENT whose note starts with
        /// <c>"void of #"</c> is read back as a VOID, one starting with
        /// <c>"return of #"</c> as a RETURN. <paramref name="c"/> is the bound
        /// customer (<c>null</c> → the item's <c>cid</c> and no name).</summary>
        public static CreditEntry CreditFromJson(object o, Customer c)
        {
            // There is no null check here, unlike the other FromJson readers; all reads go through
            // JsonText.
            var e = new CreditEntry();
            // The Cloud records voids and returns as PAYMENT rows with a mirror note;
            // reclassify them so they don't count as plain payments.
            var kind = JsonText.Str(o, "kind", "CHARGE");
            var note = JsonText.Str(o, "note");
            // StartsWith without a comparison argument is culture-sensitive and case-sensitive.
            // Only PAYMENT rows are reclassified; any other kind is kept as sent.
            if (kind == "PAYMENT" && note.StartsWith("void of #")) kind = "VOID";
            else if (kind == "PAYMENT" && note.StartsWith("return of #")) kind = "RETURN";
            e.Type = kind;
            e.Amount = Money.FromPiastres(JsonText.Long(o, "amount"));
            e.ReceiptNo = JsonText.Int(o, "receipt_no", 0);
            e.Note = note;
            // With a bound customer its Id and Name are used and the wire cid is ignored. Without
            // one, the name is left empty.
            e.CustomerId = c != null ? c.Id : JsonText.Str(o, "cid");
            e.CustomerName = c != null ? c.Name : "";
            // Time + stamp from the 'at' instant, only when parseable.
            if (Stamps.TryParseIso(JsonText.Str(o, "at"), out var entryAt))
            {
                e.Time = Stamps.Local(entryAt);
                e.Stamp = Stamps.Make(JsonText.Str(o, "dev"), JsonText.Long(o, "seq"), entryAt);
            }
            return e;
        }
    }
}
