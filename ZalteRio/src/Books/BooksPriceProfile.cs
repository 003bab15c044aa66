/*
 * Holds customer pricing data: a price level per customer that defaults to inherit, a customer's
 * price per product and unit, and a chosen price with its source.
 */
using System;

namespace ZalteRio.Books
{
    public sealed class BooksPriceProfile
    {
        public long Version;
        public string Customer = "";
        public string Level = "inherit";
    }
    public sealed class BooksCustomerPrice
    {
        public long Version;
        public long Price;
        public string Customer = "";
        public string Product = "";
        public string Name = "";
        public string Unit = "";
        public bool Active = true;
    }
    public sealed class BooksSelectedPrice { public long Price; public string Source = ""; }
}
