/*
 * Catalog item with pricing, stock, expiry, variant and recipe fields, plus flags worked out from
 * them. Several flags read feature switches through Host.Features, and the expiry checks read
 * Host.Clock.Today. Their values can therefore change without the product itself changing.
 */
using System;

namespace ZalteRio
{
    public class Product
    {
        public string Id = "";
        public string Category = "";
        public string Name = "";
        public string Description = "";
        public decimal Price;
        public bool Active = true;
        public string Barcode = "";
        public bool Cook = true;
        public string Unit = "";
        public int Order;
        public string Modifiers = "";
        public string Image = "";
        public string Parent = "";
        public string Variant = "";
        public decimal Cost;

        public decimal Stock;
        public decimal Par;
        public DateTime Expiry;
        public decimal SalePrice;
        public bool ByWeight;
        public decimal Price2;
        public string EtaCode = "";
        public string AltName = "";
        public bool Ingredient;
        public string Recipe = "";
        public string RecipeMods = "";
        public decimal UnitsPerPack;
        public string PackBarcode = "";

        public bool PreparedAhead;

        public bool IsVariant { get { return !Fmt.IsBlank(Parent); } }
        public bool HasAltName { get { return !Fmt.IsBlank(AltName); } }
        public bool HasRecipe { get { return !Fmt.IsBlank(Recipe); } }
        public bool HasPack { get { return UnitsPerPack > 0m; } }

        /// <summary>
        /// Stock is followed only when a positive par level is set, so untracked products are never
        /// out of stock.
        /// </summary>
        public bool Tracked { get { return Par > 0m; } }
        public bool OutOfStock { get { return Tracked && Stock <= 0m; } }

        public bool OnSale
        {
            get
            {
                // A sale price counts only when it is positive, below the list price and the
                // discounts feature is on; otherwise SellPrice is the list price.
                return SalePrice > 0m && SalePrice < Price
                       && Host.Features.Feature("feat_discounts");
            }
        }

        public decimal SellPrice
        {
            get { return OnSale ? SalePrice : Price; }
        }

        public bool Fractional { get { return ByWeight && Host.Features.Feature("feat_decimal_qty"); } }

        /// <summary>
        /// MinValue means no expiry date, and the expiry field must also be switched on.
        /// </summary>
        public bool HasExpiry { get { return Expiry > DateTime.MinValue && Host.Features.FieldOn("feat_expiry"); } }

        public int DaysToExpiry
        {
            get
            {
                if (!HasExpiry) return int.MaxValue;
                // An expiry date of tomorrow gives 1, today gives 0 and yesterday gives -1;
                // without an expiry it is int.MaxValue, so ExpiringWithin is false.
                return (int)(Expiry.Date - Host.Clock.Today).TotalDays;
            }
        }

        public bool Expired { get { return HasExpiry && Expiry.Date < Host.Clock.Today; } }
        public bool ExpiringWithin(int days) { return HasExpiry && DaysToExpiry <= days; }

        public double StockRatio
        {
            get
            {
                if (!Tracked) return 1.0;
                // Stock 5 against Par 20 gives 0.25. Tracked means Par is above zero, so the
                // division cannot be by zero.
                return (double)(Stock / Par);
            }
        }
    }
}
