using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // The money-side tally, free of forms, printing and Host, so a build with different local
    // rules (VAT on or off, tiers, discounts) prices a ticket exactly as this one does. Methods
    // return numbers or an error; they never print, never read a preference, and never change
    // the stock. A caller passes null rules to get the default rules.
    public sealed class CartLineAsk
    {
        public string Pid = "";
        public string Variant = "";   // "" when the product needs none
        public string Mods = "";      // chosen add-ons and notes as joined text; read only when Picks is unset
        public long Qty;              // thousandths; truncated to a count when not weighed
        public long Disc;             // amount discount, minor units, ONE unit
        public long DiscPct;          // percent discount, basis points (5.25% = 525); wins over Disc
        public long Label;            // a cashier-typed scale amount, minor units
        public string Lot = "";       // batch/lot number for this line; text only, no stock math
        public List<string> Picks;    // chosen add-ons in order; when set, Mods is not read
    }

    public sealed class CartRules
    {
        public bool Variants;
        public bool Modifiers;
        public bool PriceTiers;
        public bool Discounts;
        public bool DecimalQty;
        public bool CanDiscountOver;
        public bool Recipes;          // a dish without its own cost prices from its recipe
        public decimal VatPercent;    // 14.5 = 14.5%
        public decimal ServicePercent;
        public decimal MaxDiscountPercent; // the cap; used by the caller's dialog, not by Price
        public bool VatAdded;
        public IList<Promotion> Promotions;   // when set, applied over the tallied sale (saved order)
        public Customer Customer;       // for customer-group promotions
        public IList<Lot> Lots;         // batches handed to the promotions, read against LotsToday
        public DateTime Now = DateTime.MinValue;
        public string Locale = "";
        public DateTime LotsToday = DateTime.MinValue;
    }

    // What Price handed back: the balanced sale, plus the cap verdict and the manual line
    // discount total, for a caller putting up a choice instead of failing on OverCap.
    public sealed class CartPriced
    {
        public Sale Sale;
        public bool OverCap;
        public decimal MaxPct;
        public decimal LineDiscount;
    }

    // One resolved scan: a product, or a scale label already read into its quantity and amount.
    public sealed class CartScan
    {
        public string Kind = "product";
        public Product Product;
        public decimal Qty;       // weighed quantity, when the label carries a weight
        public long Value;        // minor units, when it carries an amount
        public decimal Amount;
    }

    public static class CartPricing
    {
        // The same rule the counter's Price used (MainForm.Pricing): the wholesale figure when the
        // caller asked for wholesale and the product has one, else the sale figure exactly when it
        // is positive AND below the list price, else the list figure. A bad import value counts
        // as not set.
        public static decimal PriceOf(Product p, string level, bool priceTiers, bool discounts)
        {
            if (p == null) return 0m;
            // Wholesale is checked before the sale price, so it wins even over a lower sale
            // figure.
            if (level == "W" && priceTiers && p.Price2 > 0m) return p.Price2;
            // A sale price equal to or above the list price is ignored.
            if (discounts && p.SalePrice > 0m && p.SalePrice < p.Price) return p.SalePrice;
            return p.Price;
        }

        public static Product Find(IList<Product> products, string id)
        {
            if (products == null || string.IsNullOrEmpty(id)) return null;
            foreach (Product p in products) if (p.Id == id) return p;
            return null;
        }

        // Whether a product has any variant below it, active or not, matching the counter's own
        // test: the product image names one a child rather than being one itself.
        public static bool HasVariants(IList<Product> products, Product p)
        {
            if (p == null || p.IsVariant || products == null) return false;
            foreach (Product c in products) if (c.Parent == p.Id) return true;
            return false;
        }

        // The pounds a quantity key records, kept to three places (the grid's own two half-up
        // rule); a count line keeps a whole count with nothing smaller than one. Throws
        // ArgumentException when the quantity is not above zero, which the counter's own
        // qty arithmetic already fell over on rather than priced.
        public static decimal NormalQty(decimal typed, bool weighed)
        {
            if (typed <= 0m) throw new ArgumentException("qty");
            // A count quantity is truncated: 2.7 gives 2, and 0.4 gives 1.
            if (!weighed) return Math.Max(1m, Math.Truncate(typed));
            // A weighed quantity is rounded to three places: 1.2345 gives 1.235.
            return Math.Round(typed, 3, MidpointRounding.AwayFromZero);
        }

        // The amount a cash tender records for the cash part when a card takes part: the rest of
        // the total, never less than nothing, for a caller reading the same math back.
        public static decimal SplitCash(decimal due, decimal card)
        {
            // For example, due 100 and card 120 gives 0.
            return Math.Max(0m, due - card);
        }

        // Whether nothing of the product is left to sell: a dish by its recipe's stock when
        // recipes are on, else every ACTIVE variant's stock when the caller turned on choosing
        // one (inactive never counts), else the product's own stock facts.
        public static bool SoldOut(IList<Product> products, Product p, bool variants, bool recipesOn)
        {
            if (DishStock.IsDish(p, recipesOn)) return DishStock.Out(products, p, true);
            return SoldOut(products, p, variants);
        }

        public static bool SoldOut(IList<Product> products, Product p, bool variants)
        {
            if (p == null) return false;
            if (variants && HasVariants(products, p))
            {
                decimal total = 0m;
                bool any = false;
                foreach (Product v in products)
                    if (v.Parent == p.Id && v.Active) { total += v.Stock; any |= v.Tracked; }
                // Sold out needs at least one tracked active variant. Stock is summed, so one
                // variant's negative stock offsets another's positive stock.
                return any && total <= 0m;
            }
            return p.OutOfStock;
        }

        // The one pricing pass over a raw cart and a receipt discount, reproducing the counter's
        // own tally exactly: a line's gross from list or wholesale rate plus modifier prices;
        // each promotion's own off over the tallied sale; over what is left of the line a manual
        // discount (amount minor units per unit, or a basis-points percentage, which wins when
        // both are set); over the subtotal the one receipt discount. Authoritative about prices
        // and discounts, never about stock. Throws ArgumentException for an empty cart or a line
        // whose quantity is not above zero, and CloudException on an unknown product or variant,
        // its body naming the id.
        public static CartPriced Price(IList<Product> products, CartRules r,
                                       IList<CartLineAsk> lines, string level, long discount)
        {
            if (r == null) r = new CartRules();
            if (lines == null || lines.Count == 0) throw new ArgumentException("lines");
            Sale s = new Sale();
            // "W" sticks only when price tiers are on; otherwise the sale takes the plain level.
            s.PriceLevel = level == "W" && r.PriceTiers ? "W" : "";
            s.VatPercent = r.VatPercent;
            s.VatAdded = r.VatAdded;
            s.ServicePercent = r.ServicePercent;
            decimal lineTotal = 0m;
            var asked = new List<CartLineAsk>();
            foreach (CartLineAsk ask in lines)
            {
                Product p = Find(products, ask.Pid);
                if (p == null || !p.Active)
                    throw new CloudException(404, "not_found", L.Get("err_product_missing", true),
                                             L.Get("err_product_missing", false),
                                             JsonText.Obj().Set("what", "product").Set("pid", ask.Pid ?? ""));
                // The quantity check comes after the lookup, so an unknown product is reported
                // before a bad quantity.
                if (ask.Qty <= 0) throw new ArgumentException("qty");
                if (r.Variants)
                {
                    // A Variant equal to the product's own id means the product itself.
                    if (!String.IsNullOrEmpty(ask.Variant) && ask.Variant != p.Id)
                    {
                        Product v = Find(products, ask.Variant);
                        if (v == null || !v.Active || v.Parent != p.Id)
                            throw new CloudException(404, "not_found", L.Get("err_variant_missing", true),
                                                     L.Get("err_variant_missing", false),
                                                     JsonText.Obj().Set("what", "variant").Set("pid", ask.Variant));
                        // From here on, the line is named, priced and costed from the variant.
                        p = v;
                    }
                    else if (HasVariants(products, p))
                        throw new CloudException(400, "variant_required", L.Get("err_variant_required", true),
                                                 L.Get("err_variant_required", false), JsonText.Obj().Set("pid", p.Id));
                }
                // The picks in order, Picks when set, else the joined Mods; notes are taken out
                // first and put back after the add-ons are resolved.
                var picks = new List<string>(ask.Picks ?? ModifierChoice.Split(ask.Mods));
                // picks is a copy, so taking the notes out leaves the caller's Picks unchanged.
                List<string> notes = WeighEntry.TakeNotes(picks);
                string mods;
                decimal modPrice = 0m;
                if (r.Modifiers && !Fmt.IsBlank(p.Modifiers))
                {
                    // The picks resolved by name against the product's own add-on groups and
                    // priced from them; two picks of one group, or one the product does not
                    // define, are refused.
                    string resolved, bad; decimal mp;
                    string rr = ModifierChoice.Resolve(p.Modifiers, picks, r.Locale, out resolved, out mp, out bad);
                    if (rr.Length > 0) throw new CloudException(400, rr,
                        string.Format(Fmt.Inv, L.Get(rr == "one_choice" ? "err_one_choice" : "err_addon_unknown", true), bad),
                        string.Format(Fmt.Inv, L.Get(rr == "one_choice" ? "err_one_choice" : "err_addon_unknown", false), bad),
                        JsonText.Obj().Set("pid", p.Id).Set("name", bad));
                    mods = resolved;
                    modPrice = mp;
                }
                else
                {
                    // No catalogue definition, or no picks asked: keep whatever the caller
                    // named, joined the way the counter stores it.
                    mods = ModifierChoice.Join(picks, r.Locale);
                }
                if (notes.Count > 0) mods = WeighEntry.WithNotes(mods, notes, r.Locale);
                SaleLine line = new SaleLine();
                line.ProductId = p.Id;
                line.Name = p.Name;
                line.Category = p.Category ?? "";
                line.Cook = p.Cook;
                line.Unit = p.Unit ?? "";
                line.Modifiers = mods;
                // Qty is in thousandths: 1500 gives 1.5 when weighed, and 1 as a count.
                line.Qty = NormalQty(Money.FromThousandths(ask.Qty), p.ByWeight && r.DecimalQty);
                line.Price = PriceOf(p, s.PriceLevel, r.PriceTiers, r.Discounts) + modPrice;
                // Recipe cost is used unless the dish is prepared ahead and has its own positive
                // cost.
                line.Cost = r.Recipes && Recipes.HasRecipe(p) && (!p.PreparedAhead || p.Cost <= 0m)
                    ? Recipes.LineCost(products, p, mods) : p.Cost;
                // A scale amount typed at the register prices the line when it fits the
                // quantity and unit price.
                bool priced = ask.Label > 0 && SaleLine.LabelFits(Money.FromMinor(ask.Label), line.Qty, line.Price);
                line.Label = priced ? Money.FromMinor(ask.Label) : 0m;
                // The batch number as typed, text only.
                line.Lot = ask.Lot ?? "";
                s.Lines.Add(line);
                // asked stays index-aligned with s.Lines, so asked[i] below is line i's request.
                asked.Add(ask);
            }
            // Promotions over the tallied sale, the saved order one by one.
            if (r.Promotions != null && r.Promotions.Count > 0)
            {
                PromoContext pc = new PromoContext();
                pc.Now = r.Now;
                pc.Level = s.PriceLevel;
                pc.Customer = r.Customer;
                pc.Products = products;
                pc.Lots = r.Lots;
                pc.Today = r.LotsToday;
                Promotions.Apply(r.Promotions, s, pc);
            }
            if (r.Discounts)
                for (int i = 0; i < s.Lines.Count; ++i)
                {
                    SaleLine line = s.Lines[i];
                    CartLineAsk ask = asked[i];
                    // The manual discount works on what the promotions left of the line.
                    decimal lineGross = line.Gross - line.Discount;
                    decimal d = ask.DiscPct > 0
                        ? Money.Round(lineGross * ask.DiscPct / 10000m) : Money.Round(Money.FromMinor(ask.Disc) * line.Qty);
                    // The discount is clamped to between 0 and the line's remaining gross, so a
                    // line never goes negative.
                    decimal ld = Math.Max(0m, Math.Min(d, lineGross));
                    line.Discount += ld;
                    lineTotal += ld;
                }
            // The receipt discount is taken last, clamped to between 0 and the subtotal. It is 0
            // whenever discounts are off.
            s.Discount = r.Discounts ? Math.Max(0m, Math.Min(Money.FromMinor(discount), s.Subtotal)) : 0m;
            return new CartPriced { Sale = s, MaxPct = r.MaxDiscountPercent,
                LineDiscount = lineTotal, OverCap = OverCap(s.Subtotal, lineTotal, s.Discount,
                r.MaxDiscountPercent, r.CanDiscountOver) };
        }

        // The counter's own test (Ui.OverCap): a cap shy of 100 percent, a discount above it.
        // A caller whose rules let anyone discount over the cap passes canOver true and never
        // sees it.
        public static bool OverCap(decimal subtotal, decimal lineManual, decimal receiptDiscount,
                                   decimal maxPct, bool canOver)
        {
            if (canOver) return false;
            // Manual line discounts are added back so the cap is measured against the total before
            // them. For example, subtotal 90, line discounts 10, receipt 5 and cap 10%: gross 100
            // and discount 15 > 10, so it is over the cap.
            decimal gross = subtotal + lineManual, disc = receiptDiscount + lineManual;
            if (disc <= 0m) return false;
            // A cap of 0 or below puts any discount over the cap. A cap of 100 or more never does,
            // unless the gross is zero or less.
            return maxPct <= 0m || gross <= 0m || (maxPct < 100m && disc > gross * maxPct / 100m);
        }

        // The same test over a built (still unbalanced) sale: the manual line total is every
        // line's own discount less the promotions' own off.
        public static bool OverCap(Sale s, decimal maxPct, bool canOver)
        {
            if (s == null) return false;
            decimal manual = 0m;
            // PromoOff is subtracted, so promotion savings never count toward the cap.
            foreach (SaleLine l in s.Lines) manual += l.Discount - l.PromoOff;
            return OverCap(s.Subtotal, manual, s.Discount, maxPct, canOver);
        }

        // One scan against the same product list the POS's own Add uses: the exact code first,
        // then, when scale barcodes are turned on, a label by its own prefix. Null when nothing
        // matches. Throws CloudException 409 scale_not_weighed when a label's product is not
        // sold by weight.
        public static CartScan Scan(List<Product> products, string code,
                                    bool scaleBarcodes, string prefix, string format, string level,
                                    bool priceTiers, bool discounts)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0 || products == null) return null;
            foreach (Product p in products)
                if (p.Active && !Fmt.IsBlank(p.Barcode) && p.Barcode.Trim() == code)
                    return new CartScan { Product = p };
            if (scaleBarcodes)
            {
                ScaleLabel l = ProductRules.ReadScaleLabel(products, code,
                    String.IsNullOrEmpty(prefix) ? "2" : prefix, "weight", 0m);
                if (l != null && l.Product != null && l.Product.Active)
                {
                    if (l.Error == ScaleLabel.ErrNotWeighed)
                        throw new CloudException(409, ScaleLabel.ErrNotWeighed,
                            string.Format(Fmt.Inv, L.Get("err_scale_not_weighed", true), l.Product.Name),
                            string.Format(Fmt.Inv, L.Get("err_scale_not_weighed", false), l.Product.Name),
                            JsonText.Obj().Set("pid", l.Product.Id).Set("name", l.Product.Name));
                    decimal qty, value = 0m;
                    if (format == "weight") qty = l.Qty;
                    else
                    {
                        decimal unit = PriceOf(l.Product, level, priceTiers, discounts);
                        value = Money.FromMinor(l.Value);
                        // For example, a label amount of 25.00 at a unit price of 10.00 gives
                        // 2.500. A zero unit price gives 0, and the scan then matches nothing.
                        qty = unit > 0m ? Math.Round(value / unit, 3, MidpointRounding.AwayFromZero) : 0m;
                    }
                    // A zero quantity falls through to null.
                    if (qty > 0m) return new CartScan { Kind = "scale", Product = l.Product,
                                                        Qty = qty, Value = l.Value, Amount = value };
                }
            }
            return null;
        }
    }
}
