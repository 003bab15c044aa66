/*
 * Picks the unit price for a product on an invoice line. With no selection or "customer", an
 * active customer-specific price wins outright; otherwise the profile level, or the wholesale flag
 * when that level is "inherit", chooses among the product's retail, wholesale and sale prices. An
 * explicit selection skips the customer step.
 */
using System;

namespace ZalteRio.Books
{
    /// <summary>مستويات سعر الفاتورة، وأولوية الخاص تُحسم مرة واحدة سلفاً لا في السطر.</summary>
    public static class BooksCustomerPrices
    {
        public static readonly string[] Levels = { "inherit", "retail", "wholesale", "sale" };

        public static BooksSelectedPrice Select(Ports.BooksProduct product, BooksPriceProfile profile, BooksCustomerPrice item, bool wholesale, string selection)
        {
            if (product == null || !product.Active || !product.Supported) throw new BooksException("bks_product_unavailable");
            // A null selection is treated as "customer", so the per-customer price is tried before
            // the profile.
            string level = selection ?? "customer";
            if (level == "customer")
            {
                if (item != null && item.Active)
                {
                    if (item.Product != product.Id || item.Price < 0) throw new BooksException("bks_invalid_entry");
                    // Unit names are compared ordinally, so a stored price is refused once the
                    // product's unit has changed, even if only the case differs.
                    if (!string.Equals(item.Unit, product.Unit, StringComparison.Ordinal)) throw new BooksException("bks_price_unit_changed");
                    return new BooksSelectedPrice { Price = item.Price, Source = "customer" };
                }
                level = profile?.Level ?? "inherit";
                // Example: with no profile and wholesale true, the level becomes "wholesale".
                if (level == "inherit") level = wholesale ? "wholesale" : "retail";
            }
            if (level != "retail" && level != "wholesale" && level != "sale") throw new BooksException("bks_invalid_entry");
            long price = level == "wholesale" ? product.WholesalePrice : level == "sale" ? product.SalePrice : product.Price;
            // A zero wholesale or sale price counts as unset and falls back to retail. For
            // example, level "sale" with SalePrice 0 and Price 1500 returns 1500 with Source
            // "retail".
            if (price == 0 && level != "retail") { level = "retail"; price = product.Price; }
            if (price < 0) throw new BooksException("bks_invalid_entry");
            return new BooksSelectedPrice { Price = price, Source = level };
        }
    }
}
