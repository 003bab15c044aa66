using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    // SALE (issue 12): sales, pricing, receipts, customer money. Every test may touch Host, so the
    // class runs in the Host collection and puts Host back after each test.
    [Collection("Host")]
    public class SaleTests : IDisposable
    {
        public void Dispose() { Host.Reset(); }

        static SaleLine Line(string pid, decimal qty, decimal price, decimal disc = 0m, decimal cost = 0m)
        {
            return new SaleLine { ProductId = pid, Name = pid, Qty = qty, Price = price, Discount = disc, Cost = cost };
        }

        // 2 x 10.00 less 1.00 and 1 x 5.50; bill discount 2.45; 10% service; 14% VAT added.
        static Sale Cart()
        {
            Sale s = new Sale { ReceiptNo = 7, Discount = 2.45m, ServicePercent = 10m, VatPercent = 14m, VatAdded = true };
            s.Lines.Add(Line("A", 2m, 10m, 1m, 6m));
            s.Lines.Add(Line("B", 1m, 5.5m, 0m, 2m));
            return s;
        }

        sealed class FixedClock : IClock
        {
            public DateTime At;
            public DateTime Now { get { return At; } }
            public DateTime UtcNow { get { return At; } }
            public DateTime Today { get { return At.Date; } }
            public DateTimeOffset NowOffset { get { return new DateTimeOffset(At, TimeSpan.Zero); } }
        }

        static MemorySettings Settings() { return (MemorySettings)Host.Settings; }

        // A small catalogue: A 10.00 (on sale 8.00), B 5.00 (wholesale 4.00), shirt S with two
        // variants, and a weighed cheese with a 7-digit scale code.
        static List<Product> Catalogue()
        {
            return new List<Product>
            {
                new Product { Id = "A", Name = "A", Price = 10m, SalePrice = 8m, Cost = 5m, Barcode = "111" },
                new Product { Id = "B", Name = "B", Price = 5m, Price2 = 4m, Cost = 2m },
                new Product { Id = "S", Name = "Shirt", Price = 20m },
                new Product { Id = "S-M", Name = "Shirt - M", Parent = "S", Variant = "M", Price = 20m, Stock = 0m, Par = 5m },
                new Product { Id = "S-L", Name = "Shirt - L", Parent = "S", Variant = "L", Price = 22m, Stock = 0m, Par = 5m, Barcode = "222" },
                new Product { Id = "C", Name = "Cheese", Price = 20m, ByWeight = true, Barcode = "123450" },
            };
        }

        // SALE-02
        [Fact]
        public void CartPricing_PricesACartAndResolvesScans()
        {
            var cat = Catalogue();
            var rules = new CartRules { Discounts = true, PriceTiers = true, Variants = true, DecimalQty = true, VatPercent = 14m, MaxDiscountPercent = 10m };
            var asks = new List<CartLineAsk>
            {
                new CartLineAsk { Pid = "A", Qty = 2000, DiscPct = 1000 },        // 2 x 8.00 less 10%
                new CartLineAsk { Pid = "B", Qty = 1000, Disc = 50 },             // 1 x 5.00 less 0.50
                new CartLineAsk { Pid = "S", Variant = "S-L", Qty = 1000 },       // 22.00
            };
            CartPriced r = CartPricing.Price(cat, rules, asks, "", 190);
            Assert.Equal(new[] { 14.40m, 4.50m, 22.00m }, r.Sale.Lines.Select(l => l.Total).ToArray());
            Assert.Equal("S-L", r.Sale.Lines[2].ProductId);
            Assert.Equal(40.90m, r.Sale.Subtotal);
            Assert.Equal(39.00m, r.Sale.Total);                 // VAT inside
            Assert.Equal(4.79m, r.Sale.Vat);                   // 39 x 14/114
            Assert.Equal(2.10m, r.LineDiscount);
            Assert.False(r.OverCap);                            // 4.00 of 43.00 is under 10%
            Assert.True(CartPricing.OverCap(r.Sale.Subtotal, r.LineDiscount, 3m, 10m, false));
            Assert.Equal(4m, CartPricing.Price(cat, rules, new List<CartLineAsk> { new CartLineAsk { Pid = "B", Qty = 1000 } }, "W", 0).Sale.Total);
            var miss = Assert.Throws<CloudException>(() => CartPricing.Price(cat, rules, new List<CartLineAsk> { new CartLineAsk { Pid = "Z", Qty = 1000 } }, "", 0));
            Assert.Equal("not_found", miss.Code);
            Assert.Equal("variant_required", Assert.Throws<CloudException>(() => CartPricing.Price(cat, rules, new List<CartLineAsk> { new CartLineAsk { Pid = "S", Qty = 1000 } }, "", 0)).Code);

            Assert.Equal("A", CartPricing.Scan(cat, "111", false, "", "", "", false, false).Product.Id);
            CartScan w = CartPricing.Scan(cat, "2123450012503", true, "2", "weight", "", false, false);
            Assert.Equal("scale", w.Kind);
            Assert.Equal(1.25m, w.Qty);
            CartScan v = CartPricing.Scan(cat, "2123450025008", true, "2", "price", "", false, false);
            Assert.Equal(1.25m, v.Qty);                        // 25.00 at 20.00
            Assert.Null(CartPricing.Scan(cat, "999", true, "2", "weight", "", false, false));
            Assert.Equal(8m, CartPricing.PriceOf(cat[0], "", false, true));
            Assert.True(CartPricing.SoldOut(cat, cat[2], true));     // both tracked variants at 0
            Assert.False(CartPricing.SoldOut(cat, cat[0], true));
        }

        // SALE-01
        [Fact]
        public void SaleTotals_AddUpThroughDiscountServiceAndVat()
        {
            Sale s = Cart();
            Assert.Equal(24.50m, s.Subtotal);
            Assert.Equal(22.05m, s.Net);
            Assert.Equal(2.21m, s.Service);          // 2.205 rounds away from zero
            Assert.Equal(3.40m, s.Vat);              // 24.26 x 14%
            Assert.Equal(27.66m, s.Total);
            Assert.Equal(new[] { 1.90m, 0.55m }, s.DiscountShares());
            Assert.Equal(new[] { 17.10m, 4.95m }, s.LineNets());
            Assert.Equal(3.45m, s.TotalDiscount);
            Assert.Equal(s.Vat, s.GoodsVat + s.ServiceVat);
            // VAT inside the price: 114.00 holds 14.00; a 10.00 bill discount over three equal
            // lines gives 3.33 + 3.33 and the largest (first) takes 3.34.
            Sale inc = new Sale { VatPercent = 14m, Discount = 10m };
            for (int i = 0; i < 3; i++) inc.Lines.Add(Line("X" + i, 1m, 38m));
            Assert.Equal(new[] { 3.34m, 3.33m, 3.33m }, inc.DiscountShares());
            Assert.Equal(104m, inc.Total);
            Assert.Equal(12.77m, inc.Vat);
        }
    }
}
