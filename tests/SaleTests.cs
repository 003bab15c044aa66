/*
 * Checks the shop's sale arithmetic and the records built around it with exact figures: cart
 * pricing and scans, promotions, returns and voids, exports, receipts and their numbering, shift
 * and rollup totals, deposits, instalment plans, ledgers and sync keys. Most tests start from the
 * shared fixtures, the Cart sale and the Catalogue list, so changing either one shifts expected
 * numbers in many tests at once. Several tests change Host settings or Host.Clock, and Dispose
 * resets Host after each test so those changes do not reach the next one. Amounts appear either as
 * decimals in the major unit or as long counts of minor units, and Money.ToMinor links the two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    // Sales, pricing, receipts, customer money. Every test may touch Host, so the
    // class runs in the Host collection and puts Host back after each test.
    [Collection("Host")]
    public class SaleTests : IDisposable
    {
        /// <summary>
        /// xUnit calls Dispose after every test, so a Fact that sets a feature flag, a rate or the
        /// clock hands the next test a Host in the state Reset gives.
        /// </summary>
        public void Dispose() { Host.Reset(); }

        /// <summary>
        /// Builds one sale line whose Name equals its product id; discount and cost default to
        /// zero, so tests that only need quantity and price stay short.
        /// </summary>
        static SaleLine Line(string pid, decimal qty, decimal price, decimal disc = 0m, decimal cost = 0m)
        {
            return new SaleLine { ProductId = pid, Name = pid, Qty = qty, Price = price, Discount = disc, Cost = cost };
        }

        // 2 x 10.00 less 1.00 and 1 x 5.50; bill discount 2.45; 10% service; 14% VAT added.
        static Sale Cart()
        {
            // Receipt number 7 is what returns copy into RefNo; VatAdded true puts VAT on top of
            // net plus service instead of inside the prices.
            Sale s = new Sale { ReceiptNo = 7, Discount = 2.45m, ServicePercent = 10m, VatPercent = 14m, VatAdded = true };
            // Line A: 2 x 10.00 less a 1.00 line discount is 19.00, with a unit cost of 6.00, so
            // this line's goods cost is 12.00.
            s.Lines.Add(Line("A", 2m, 10m, 1m, 6m));
            // Line B: 1 x 5.50 with cost 2.00; with A the subtotal is 24.50 and the cost of goods
            // 14.00, the 1400 minor units the rollup test expects.
            s.Lines.Add(Line("B", 1m, 5.5m, 0m, 2m));
            return s;
        }

        /// <summary>
        /// A clock frozen at At; Today drops the time part and NowOffset reports At with a zero
        /// offset, so date rules such as expiry run against one fixed moment.
        /// </summary>
        sealed class FixedClock : IClock
        {
            public DateTime At;
            public DateTime Now { get { return At; } }
            public DateTime UtcNow { get { return At; } }
            public DateTime Today { get { return At.Date; } }
            public DateTimeOffset NowOffset { get { return new DateTimeOffset(At, TimeSpan.Zero); } }
        }

        /// <summary>
        /// Host.Settings is cast to MemorySettings so tests can write values with Set; the cast
        /// throws if Host holds another settings type.
        /// </summary>
        static MemorySettings Settings() { return (MemorySettings)Host.Settings; }

        // A small catalogue: A 10.00 (on sale 8.00), B 5.00 (wholesale 4.00), shirt S with two
        // variants, and a weighed cheese with a 7-digit scale code.
        static List<Product> Catalogue()
        {
            // Tests address these items by position (0 A, 1 B, 2 shirt parent, 3 size M, 4 size L,
            // 5 cheese), so new items belong at the end.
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

        [Fact]
        public void CartPricing_PricesACartAndResolvesScans()
        {
            var cat = Catalogue();
            // The rules turn on discounts, price tiers, variants and fractional quantities, with a
            // 14% VAT rate and a 10% cap on total discount.
            var rules = new CartRules { Discounts = true, PriceTiers = true, Variants = true, DecimalQty = true, VatPercent = 14m, MaxDiscountPercent = 10m };
            // Qty is in thousandths (2000 is 2 units), DiscPct in hundredths of a percent (1000 is
            // 10%) and Disc in minor units off each unit (50 is 0.50); A is priced at its 8.00
            // sale price because discounts are on.
            var asks = new List<CartLineAsk>
            {
                new CartLineAsk { Pid = "A", Qty = 2000, DiscPct = 1000 },        // 2 x 8.00 less 10%
                new CartLineAsk { Pid = "B", Qty = 1000, Disc = 50 },             // 1 x 5.00 less 0.50
                new CartLineAsk { Pid = "S", Variant = "S-L", Qty = 1000 },       // 22.00
            };
            // The empty string asks for no price tier, and 190 is a bill discount in minor units:
            // 40.90 less 1.90 gives the 39.00 total asserted below.
            CartPriced r = CartPricing.Price(cat, rules, asks, "", 190);
            Assert.Equal(new[] { 14.40m, 4.50m, 22.00m }, r.Sale.Lines.Select(l => l.Total).ToArray());
            // Naming the variant puts the variant's own id and its 22.00 price on the line, not
            // the parent S.
            Assert.Equal("S-L", r.Sale.Lines[2].ProductId);
            Assert.Equal(40.90m, r.Sale.Subtotal);
            Assert.Equal(39.00m, r.Sale.Total);                 // VAT inside
            // With VAT inside, the tax is taken out of the total: 39.00 x 14 / 114 = 4.789...,
            // rounded to 4.79.
            Assert.Equal(4.79m, r.Sale.Vat);                   // 39 x 14/114
            // LineDiscount is the line-level discounts alone: 1.60 (10% of 16.00 on A) plus 0.50
            // on B.
            Assert.Equal(2.10m, r.LineDiscount);
            Assert.False(r.OverCap);                            // 4.00 of 43.00 is under 10%
            // A 3.00 bill discount on top of the 2.10 of line discounts makes 5.10 against the
            // 43.00 before any discount, about 11.9%, which is over the 10% cap.
            Assert.True(CartPricing.OverCap(r.Sale.Subtotal, r.LineDiscount, 3m, 10m, false));
            // Tier "W" prices B at its second price, 4.00 instead of 5.00.
            Assert.Equal(4m, CartPricing.Price(cat, rules, new List<CartLineAsk> { new CartLineAsk { Pid = "B", Qty = 1000 } }, "W", 0).Sale.Total);
            Assert.Equal(9.00m, CartPricing.Price(cat, rules, new List<CartLineAsk> { new CartLineAsk { Pid = "B", Qty = 2000, Disc = 50 } }, "", 0).Sale.Lines[0].Total);   // 0.50 off each of 2
            // An unknown product id fails the whole call with a CloudException instead of skipping
            // the line.
            var miss = Assert.Throws<CloudException>(() => CartPricing.Price(cat, rules, new List<CartLineAsk> { new CartLineAsk { Pid = "Z", Qty = 1000 } }, "", 0));
            Assert.Equal("not_found", miss.Code);
            // A parent that has variants cannot be sold without naming one; the error code is
            // variant_required.
            Assert.Equal("variant_required", Assert.Throws<CloudException>(() => CartPricing.Price(cat, rules, new List<CartLineAsk> { new CartLineAsk { Pid = "S", Qty = 1000 } }, "", 0)).Code);

            // A plain scan that equals a product barcode returns that product; scale parsing is
            // off in this call.
            Assert.Equal("A", CartPricing.Scan(cat, "111", false, "", "", "", false, false).Product.Id);
            // With scale barcodes on, prefix "2" and weight mode, the cheese's code is found
            // inside the scan and the following digits read as 1.250, giving a quantity of 1.25.
            CartScan w = CartPricing.Scan(cat, "2123450012503", true, "2", "weight", "", false, false);
            Assert.Equal("scale", w.Kind);
            Assert.Equal(1.25m, w.Qty);
            // In price mode the same digit field reads as 25.00, and the quantity is derived as
            // 25.00 / 20.00 per unit = 1.25.
            CartScan v = CartPricing.Scan(cat, "2123450025008", true, "2", "price", "", false, false);
            Assert.Equal(1.25m, v.Qty);                        // 25.00 at 20.00
            // A scan matching neither a barcode nor the scale layout gives null, unlike Price,
            // which throws.
            Assert.Null(CartPricing.Scan(cat, "999", true, "2", "weight", "", false, false));
            // With the final flag set, PriceOf gives A its 8.00 sale price.
            Assert.Equal(8m, CartPricing.PriceOf(cat[0], "", false, true));
            // The shirt parent reads as sold out because both its variants hold zero stock; A does
            // not.
            Assert.True(CartPricing.SoldOut(cat, cat[2], true));     // both tracked variants at 0
            Assert.False(CartPricing.SoldOut(cat, cat[0], true));
        }

        [Fact]
        public void ProductRules_PricesFlagsVariantsAndRates()
        {
            var cat = Catalogue();
            Product a = cat[0];
            // SellPrice uses the sale price only while the feat_discounts setting, read through
            // Host, is on.
            Assert.Equal(10m, a.SellPrice);                   // discounts feature off
            Settings().Set("feat_discounts", true);
            Assert.True(a.OnSale);
            Assert.Equal(8m, a.SellPrice);
            // The fixed clock puts today one day after the expiry set next, so Expired is true;
            // switching feat_expiry off then makes the same product read as not expired.
            Host.Clock = new FixedClock { At = new DateTime(2026, 12, 14, 10, 0, 0) };
            a.Expiry = new DateTime(2026, 12, 13);
            Assert.True(a.Expired);
            Settings().Set("feat_expiry", false);
            Assert.False(a.Expired);                           // the expiry field is off

            // VariantIndex groups products by Parent in catalogue order, so Variants("S") lists M
            // before L.
            var idx = new VariantIndex(cat);
            Assert.Equal(new[] { "S-M", "S-L" }, idx.Variants("S").Select(p => p.Id).ToArray());
            Assert.True(idx.HasVariants(cat[2]));
            // A variant has no children of its own, so HasVariants is false for it.
            Assert.False(idx.HasVariants(cat[3]));
            // Stock becomes M 3 and L 2, but L is made inactive.
            cat[3].Stock = 3m; cat[4].Stock = 2m; cat[4].Active = false;
            Assert.Equal(3m, idx.VariantStock(cat[2]));        // inactive L not counted
            cat[2].Name = "Tee"; cat[2].Category = "Wear";
            // SyncVariants copies the parent's new name and category into each child; a child's
            // name is rebuilt as parent name, " - ", variant.
            ProductRules.SyncVariants(cat, cat[2]);
            Assert.Equal("Tee - M", cat[3].Name);
            Assert.Equal("Wear", cat[4].Category);
            // FindByBarcode finds the cheese by its exact barcode string.
            Assert.Equal("C", ProductRules.FindByBarcode(cat, "123450").Id);
            cat[3].Stock = 1m;                                 // 20% of par; L is at 40%
            // Against a 25% threshold, M at 1 of par 5 (20%) is listed and L at 2 of 5 (40%) is
            // left out.
            Assert.Equal(new[] { "S-M" }, ProductRules.LowStock(cat, 25).Select(p => p.Id).ToArray());

            // Rates reads these settings as strings: a 150% VAT is held to 100, "added" puts VAT
            // on top, and service is returned only when the second argument is true.
            Settings().Set("vat_percent", "150");
            Settings().Set("vat_mode", "added");
            Settings().Set("service_percent", "12");
            Assert.Equal(100m, Rates.VatPercent(Host.Settings));
            Assert.True(Rates.VatAdded(Host.Settings));
            Assert.Equal(12m, Rates.ServicePercent(Host.Settings, true));
            Assert.Equal(0m, Rates.ServicePercent(Host.Settings, false));
        }

        [Fact]
        public void Promotions_ApplyCheckBadgeReturnAndUsage()
        {
            var cat = Catalogue();
            // A percent promotion needs a product list; an amount promotion with basket scope
            // applies once to the whole sale.
            var pct = new Promotion { Id = "p1", Name = "Twenty", Kind = "percent", Value = 20m, Products = { "A" } };
            var off = new Promotion { Id = "p2", Name = "Basket", Kind = "amount", Scope = "basket", Value = 1m };
            var rules = new List<Promotion> { pct, off };
            // Check returns an empty string for a valid promotion and an error key otherwise: a
            // percent above 100 gives promo_value, a percent rule without products gives
            // promo_products.
            Assert.Equal("", Promotions.Check(pct));
            Assert.Equal("promo_value", Promotions.Check(new Promotion { Name = "x", Kind = "percent", Value = 120m, Products = { "A" } }));
            Assert.Equal("promo_products", Promotions.Check(new Promotion { Name = "x", Kind = "percent", Value = 5m }));
            // BadgeFor returns the promotion that would show on A's label, and Badge formats a
            // percent rule as a minus sign and the percent.
            Assert.Same(pct, Promotions.BadgeFor(rules, cat[0], DateTime.Now, "", cat));
            Assert.Equal("-20%", Promotions.Badge(pct));
            // B has no product-specific promotion, and the basket offer gives it no badge.
            Assert.Null(Promotions.BadgeFor(rules, cat[1], DateTime.Now, "", cat));

            Sale s = new Sale { ReceiptNo = 1 };
            s.Lines.Add(Line("A", 2m, 10m));
            s.Lines.Add(Line("B", 1m, 5m));
            // Apply writes its savings into the sale itself (each line's PromoOff, the sale's
            // PromoSaving and the reduced Total) and returns one hit per rule that saved money.
            var hits = Promotions.Apply(rules, s, new PromoContext { Products = cat, Now = new DateTime(2026, 12, 14, 12, 0, 0) });
            Assert.Equal(2, hits.Count);
            Assert.Equal(4m, hits[0].Saving);                  // 20% of 20.00
            Assert.Equal(1m, hits[1].Saving);                  // 1.00 over the basket
            Assert.Equal(5m, s.PromoSaving);
            // 25.00 of goods less 5.00 of offers; this sale sets no VAT or service.
            Assert.Equal(20m, s.Total);
            Assert.Equal(5m, s.Lines.Sum(l => l.PromoOff));
            // A line the cashier already took 9.00 off keeps 1.00 for the offers, and only that is recorded.
            Sale m = new Sale();
            m.Lines.Add(Line("A", 1m, 10m, 9m));
            // Only one hit comes back, and it saves the 1.00 the line had left after the cashier's
            // discount.
            Assert.Equal(new[] { 1m }, Promotions.Apply(rules, m, new PromoContext { Products = cat }).Select(h => h.Saving).ToArray());
            // Clear takes the promotion share back off the line, leaving the cashier's own 9.00
            // discount.
            Promotions.Clear(m);
            Assert.Equal(9m, m.Lines[0].Discount);

            // PromoVerify runs the rules again and compares them with what the sale records; the
            // untouched sale passes.
            PromoVerdict ok = PromoVerify.Check(rules, s, new PromoContext { Products = cat, Now = new DateTime(2026, 12, 14, 12, 0, 0) });
            Assert.True(ok.Ok);
            s.Lines[0].Promo = "p1=6.00|p2=0.80";                 // claims 6.00 where 4.00 is allowed
            // The line discount and the sale's recorded saving are both raised by 2.00 so they
            // agree with each other, leaving the rule check as what catches the excess.
            s.Lines[0].Discount += 2m; s.Promos[0].Saving = 6m;
            PromoVerdict bad = PromoVerify.Check(rules, s, new PromoContext { Products = cat, Now = new DateTime(2026, 12, 14, 12, 0, 0) });
            // ReasonOver marks a claim above what the rule allows; the verdict can hold other
            // reasons as well.
            Assert.Contains(PromoVerdict.ReasonOver, bad.Reasons);

            // Apply runs again to rebuild a consistent sale before a return is built from it.
            Promotions.Apply(rules, s, new PromoContext { Products = cat });
            Sale ret = Returns.Build(s, new List<ReturnLine> { new ReturnLine { ProductId = "A", Qty = 1m } }, "CASH", "c");
            // The basket 1.00 went 0.80 / 0.20 by gross, so one A back refunds 10.00 - 2.00 - 0.40.
            Assert.Equal("p1=-2.00|p2=-0.40", ret.Lines[0].Promo);
            // Refund gives the positive amount handed back: 7.60 for the one A.
            Assert.Equal(7.60m, Returns.Refund(ret));
            // Usage over the sale and its return reports p1 first, with one receipt.
            var use = Promotions.Usage(new[] { s, ret });
            Assert.Equal("p1", use[0].Id);
            Assert.Equal(1, use[0].Receipts);
        }

        [Fact]
        public void ReturnsAndVoids_RefundWhatWasSoldAndRefuseTwice()
        {
            Sale sale = Cart();                                // total 27.66
            var records = new List<Sale> { sale };
            var one = new List<ReturnLine> { new ReturnLine { ProductId = "A", Qty = 1m } };
            string bad; decimal left;
            // CanReturn returns an empty string when the return is allowed; bad and left name the
            // product and the quantity still returnable when it is refused.
            Assert.Equal("", SaleChecks.CanReturn(sale, records, one, out bad, out left));
            // ReturnedSoFar and RefundedSoFar pass earlier returns of this sale in, so a later
            // return can take whatever refund is left and the parts add up to the sale total.
            Sale r1 = Returns.Build(sale, one, "CASH", "c", SaleChecks.ReturnedSoFar(sale, records), SaleChecks.RefundedSoFar(sale, records));
            // RefNo keeps the original receipt number 7.
            Assert.Equal(7, r1.RefNo);
            Assert.Equal(-1m, r1.Lines[0].Qty);
            // One of two A units back takes half of the 1.00 line discount, negative like the
            // quantity.
            Assert.Equal(-0.50m, r1.Lines[0].Discount);        // half the line discount
            records.Add(r1);
            // An over-return: 2 more A where only 1 is left.
            var over = new List<ReturnLine> { new ReturnLine { ProductId = "A", Qty = 2m } };
            // Two more A are asked for where one is left, so the check names A and reports 1 left.
            Assert.Equal(Returns.ErrExceeds, SaleChecks.CanReturn(sale, records, over, out bad, out left));
            Assert.Equal("A", bad);
            Assert.Equal(1m, left);
            // A zero quantity is refused as a bad quantity.
            Assert.Equal(Returns.ErrBadQty, SaleChecks.CanReturn(sale, records, new List<ReturnLine> { new ReturnLine { ProductId = "B", Qty = 0m } }, out bad, out left));
            // A sale with a return on file can no longer be voided.
            Assert.Equal(SaleChecks.ErrHasReturns, SaleChecks.CanVoid(sale, records));
            var rest = new List<ReturnLine> { new ReturnLine { ProductId = "A", Qty = 1m }, new ReturnLine { ProductId = "B", Qty = 1m } };
            Sale r2 = Returns.Build(sale, rest, "CREDIT", "c", SaleChecks.ReturnedSoFar(sale, records), SaleChecks.RefundedSoFar(sale, records));
            Assert.Equal("CASH", r2.Tender);                   // a credit refund only for a credit sale
            // Because the second return is given what was refunded so far, any rounding remainder
            // lands on it, and the two refunds equal 27.66 exactly.
            Assert.Equal(sale.Total, Returns.Refund(r1) + Returns.Refund(r2));
            records.Add(r2);
            Assert.Equal(sale.Total, SaleChecks.RefundedSoFar(sale, records));

            Sale fresh = Cart();
            // NegativeCopy mirrors the sale with negated amounts and keeps its receipt number, so
            // the void can be matched to the sale.
            Sale v = Voids.NegativeCopy(fresh, "m", DateTime.Now);
            Assert.Equal(-fresh.Total, v.Total);
            Assert.Equal(fresh.ReceiptNo, v.ReceiptNo);
            var book = new List<Sale> { fresh };
            Assert.Equal(SaleChecks.Ok, SaleChecks.CanVoid(fresh, book));
            book.Add(v);
            Assert.Equal(SaleChecks.ErrVoided, SaleChecks.CanVoid(fresh, book));
            // A void record is not a sale, so it cannot be voided itself.
            Assert.Equal(SaleChecks.ErrNotSale, SaleChecks.CanVoid(v, book));
            // A voided sale also refuses returns, with the same ErrVoided code.
            Assert.Equal(SaleChecks.ErrVoided, SaleChecks.CanReturn(fresh, book, one, out bad, out left));
        }

        [Fact]
        public void SalesCsvAndJournalLines_AddUpAndReadBack()
        {
            Sale sale = Cart();                                // line discount 1.00, bill discount 2.45
            sale.Time = new DateTime(2026, 12, 14, 9, 30, 0);
            sale.CustomerName = "=cmd";
            // The void five minutes later marks the sale as voided in the export.
            Sale v = Voids.NegativeCopy(sale, "m", sale.Time.AddMinutes(5));
            int rows;
            // Export in UTC with a comma separator; rows reports the data rows written, two here.
            string csv = SalesExport.Csv(new[] { sale, v }, TimeZoneInfo.Utc, ",", out rows);
            // Records end in CRLF, and dropping empty entries removes the piece after the last
            // one, leaving the header and two rows.
            string[] lines = csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, rows);
            Assert.Equal(3, lines.Length);
            string[] head = lines[0].Split(',');
            string[] cells = lines[1].Split(',');
            // Reads a named column of the first data row as an invariant-culture decimal, so the
            // checks do not depend on column order.
            Func<string, decimal> col = n => decimal.Parse(cells[Array.IndexOf(head, n)], Fmt.Inv);
            Assert.Equal("1", cells[Array.IndexOf(head, "voided")]);
            // A cell that starts with "=" is written with a leading apostrophe, so a spreadsheet
            // reads it as text.
            Assert.Equal("'=cmd", cells[Array.IndexOf(head, "customer")]);
            // The columns add up: subtotal - discount + service + vat (added on top) = total.
            Assert.Equal(25.50m, col("subtotal"));
            // The export's subtotal is the gross 20.00 + 5.50 before any discount, and its
            // discount column joins the 1.00 line discount and the 2.45 bill discount.
            Assert.Equal(3.45m, col("discount"));
            // Traced: 25.50 - 3.45 + 2.21 + 3.40 = 27.66.
            Assert.Equal(col("total"), col("subtotal") - col("discount") + col("service") + col("vat"));

            // SaleTsv writes the sale as tab-separated text and ParseSaleTsv reads back a list;
            // the first record must keep its lines, totals and each line's discount.
            Sale back = Tsv.ParseSaleTsv(Tsv.SaleTsv(sale))[0];
            Assert.Equal(2, back.Lines.Count);
            Assert.Equal(sale.Total, back.Total);
            Assert.Equal(sale.Discount, back.Discount);
            Assert.Equal(1m, back.Lines[0].Discount);

            var c = new Customer { Id = "c1", Name = "Mona" };
            // Trailing whitespace is trimmed before parsing back; the receipt number and the link
            // must survive the round trip.
            CreditEntry ce = Tsv.ParseCreditLine(Tsv.CreditLine(sale.Time, "CHARGE", c, 27.66m, 7, "n", new Stamp(), "CARD", "L1").TrimEnd());
            Assert.Equal(27.66m, ce.Amount);
            Assert.Equal(7, ce.ReceiptNo);
            Assert.Equal("L1", ce.Link);
            PayableEntry pe = Tsv.ParsePayableLine(Tsv.PayableLine(sale.Time, "CREDIT", new Supplier { Id = "s1", Name = "S" }, 9m, "", "w", new Stamp()).TrimEnd());
            Assert.Equal("CREDIT", pe.Type);
            Expense ex = Tsv.ParseExpenseLine(Tsv.ExpenseLine(sale.Time, "Rent", 100m, "dec", "w", new Stamp()).TrimEnd());
            Assert.Equal(100m, ex.Amount);
            // StaffEntryOf reads the staff entry column back from a split shift line.
            string sh = Tsv.ShiftLine(sale.Time, "CLOSE", "w", 50m, "", 48m, new Stamp(), "e9");
            Assert.Equal("e9", Tsv.StaffEntryOf(sh.TrimEnd().Split('\t')));
        }

        [Fact]
        public void CheckerBook_AddPairAuthenticateRenewAndLimit()
        {
            var book = new CheckerBook();
            DateTime now = new DateTime(2026, 12, 14, 9, 0, 0);
            string code, token, err;
            // Add returns the device and hands out an eight-character pairing code through the out
            // parameter.
            CheckerDevice d = book.Add("Aisle 3", now, out code);
            book.Add("Aisle 4", now, out _);
            Assert.Equal(8, code.Length);
            Assert.Equal(6, d.Id.Length);
            Assert.Null(book.Pair("12", now, out token, out err));           // a bad code
            Assert.Equal("bad_code", err);
            // Pairing accepts the code split by a hyphen, one minute later, and issues a token
            // that Authenticate maps back to the same device.
            Assert.Same(d, book.Pair(code.Substring(0, 4) + "-" + code.Substring(4), now.AddMinutes(1), out token, out err));
            Assert.Equal("", err);
            Assert.Same(d, book.Authenticate(token));
            // A code is spent on first use, so pairing with it again fails.
            Assert.Null(book.Pair(code, now.AddMinutes(2), out _, out err));  // a code works once
            // Write and Parse carry both devices and the token across, so a reloaded book still
            // authenticates.
            CheckerBook back = CheckerBook.Parse(book.Write());
            Assert.Equal(2, back.Devices.Count);
            Assert.Equal(d.Id, back.Authenticate(token).Id);
            // Renew issues a new code and drops the old token; the new code lasts ten minutes from
            // renewal, so a try 17 minutes later fails.
            string code2 = book.Renew(d, now.AddMinutes(3));
            Assert.Null(book.Authenticate(token));
            Assert.Null(book.Pair(code2, now.AddMinutes(20), out _, out err));  // the window is 10 minutes

            // A limiter allowing 2 at once and 30 a minute: two takes pass, a third at the same
            // moment fails, one more passes 2 seconds later, and each key is counted on its own.
            var lim = new CheckerLimiter(2, 30);
            Assert.True(lim.Take("ip", now));
            Assert.True(lim.Take("ip", now));
            Assert.False(lim.Take("ip", now));
            Assert.True(lim.Take("ip", now.AddSeconds(2)));                  // 30 a minute: one back in 2 s
            Assert.True(lim.Take("other", now));
        }

        [Fact]
        public void PriceCheck_LooksUpItemsFamiliesAndLabels()
        {
            var cat = Catalogue();
            cat[2].Barcode = "333";
            Settings().Set("feat_variants", true);
            Settings().Set("feat_discounts", true);
            Settings().Set("feat_scale_barcodes", true);
            Settings().Set("vat_percent", "14");
            // FromHost picks up the flags and the VAT rate just written to Host settings.
            PriceCheckRules rules = PriceCheckRules.FromHost(null, null, DateTime.MinValue);
            Assert.True(rules.Variants);
            // The escaped digits resolve to A's barcode, as the 8.00 sale price shows; Json
            // formats the answer with the given currency.
            var item = JsonText.ParseObject(PriceCheck.Json(PriceCheck.Lookup(cat, rules, "\u0661\u0661\u0661"), "EGP"));
            Assert.Equal("8.00", JsonText.Str(item, "price", ""));          // A on sale, VAT inside
            Assert.Equal("10.00", JsonText.Str(item, "was", ""));
            Assert.Equal("14", JsonText.Str(item, "vat", ""));
            // A family quotes the range, and its cheapest size's unit price (was 0.00).
            var fam = JsonText.ParseObject(PriceCheck.Json(PriceCheck.Lookup(cat, rules, "333"), "EGP"));
            // Scanning the parent's barcode quotes the variant range 20.00 to 22.00 and the unit
            // price of the cheapest size.
            Assert.Equal("variants", JsonText.Str(fam, "kind", ""));
            Assert.Equal("20.00", JsonText.Str(fam, "from", ""));
            Assert.Equal("22.00", JsonText.Str(fam, "to", ""));
            Assert.Equal("20.00", JsonText.Str(fam, "unit_price", ""));
            // The price-mode scale code gives the 25.00 total and derives 1.25 units at 20.00.
            PriceCheckAnswer w = PriceCheck.Lookup(cat, rules, "2123450025008");
            Assert.Equal(PriceCheckAnswer.KindWeighed, w.Kind);
            Assert.Equal(25m, w.Total);
            Assert.Equal(1.25m, w.Qty);
            Assert.Equal(PriceCheckAnswer.NotFound, PriceCheck.Lookup(cat, rules, "999").Status);
            // A control character makes the input malformed, with reason bad_char, instead of not
            // found.
            PriceCheckAnswer bad = PriceCheck.Lookup(cat, rules, "ab\u0001");
            Assert.Equal(PriceCheckAnswer.Malformed, bad.Status);
            Assert.Equal("bad_char", bad.Reason);
            // The page title is fixed text and the shop name is HTML-escaped, so the raw "<Shop>"
            // never appears.
            string html = CheckerPage.Html("<Shop>", "en", "", 30);
            Assert.Contains("<title>Scan here to check a price</title>", html);
            Assert.DoesNotContain("<Shop>", html);
        }

        // A till's own release kept its reason only until reload.
        [Fact]
        public void LinkHolds_ReleaseReasonAndFreezeSurviveReload()
        {
            // A unique temp file per run keeps runs apart; the finally block deletes it.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sale-holds-" + Guid.NewGuid().ToString("N") + ".tsv");
            try
            {
                DateTime now = new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc);
                var book = new LinkHoldBook(path);
                // The judge allows a hold while what is held plus 200 stays within 500 points: two
                // holds fit, a third would leave only 100.
                LinkHoldBook.Judge ok = held => HoldRules.Points(500, held, 200);
                Assert.True(book.Ask("points", "@t1:1", "c1", 200, "t1", "ali", false, now, ok).Allowed);
                Assert.True(book.Ask("points", "@t1:2", "c1", 200, "t1", "ali", false, now, ok).Allowed);
                Assert.False(book.Ask("points", "@t1:3", "c1", 200, "t1", "ali", false, now, ok).Allowed);  // 100 left
                // A release from the holding till keeps the reason but records no releaser; a
                // release from another till with the override flag records who released it.
                Assert.Equal(LinkHoldBook.ReleasedOk, book.Release("@t1:1", now, "ali", "customer left", false, "t1"));
                Assert.Equal(LinkHoldBook.ReleasedOk, book.Release("@t1:2", now, "boss", "wrong card", true, "t2"));
                // A new book on the same path reads reasons, releasers and states back from the
                // file.
                var back = new LinkHoldBook(path);
                Assert.Equal("customer left", back.Find("@t1:1").ReleaseReason);
                Assert.Equal("", back.Find("@t1:1").ReleasedBy);
                Assert.Equal("boss", back.Find("@t1:2").ReleasedBy);
                Assert.Equal(LinkHold.Released, back.Find("@t1:2").State);
                // With both holds released, nothing is held for the customer.
                Assert.Equal(0, back.Held("points", "c1", now));
                // A restore freezes the book: a new hold is refused and names the restore, a known id is
                // still answered, the freeze outlasts a reload and only its own name thaws it.
                back.Freeze("", now);
                // Freezing with an empty name leaves the book unfrozen.
                Assert.Equal("", back.Frozen);
                back.Freeze("rst-1", now);
                HoldReply frozen = back.Ask("points", "@t1:4", "c1", 100, "t1", "ali", false, now, ok);
                // A frozen book refuses a new hold with the Restore verdict and puts the restore's
                // name in Error.
                Assert.Equal((false, HoldReply.Restore, "rst-1"), (frozen.Allowed, frozen.Verdict, frozen.Error));
                // The id @t1:3 was asked before, so it is answered as a repeat even while frozen.
                Assert.True(back.Ask("points", "@t1:3", "c1", 200, "t1", "ali", false, now, ok).Repeat);
                var restored = new LinkHoldBook(path);
                Assert.Equal("rst-1", restored.Frozen);
                // Thaw succeeds only with the name that froze the book; the thaw is written to the
                // file, so a fresh load is no longer frozen.
                Assert.False(restored.Thaw("rst-0", "boss", "old", now));
                Assert.True(restored.Thaw("rst-1", "boss", "checked", now));
                Assert.True(restored.Ask("points", "@t1:4", "c1", 100, "t1", "ali", false, now, ok).Allowed);
                Assert.Equal("", new LinkHoldBook(path).Frozen);
            }
            finally { System.IO.File.Delete(path); }
        }

        /// <summary>
        /// Collects the key and value of rows typed "pair" in one JSON array of the receipt,
        /// skipping other row types; a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> Rows(Dictionary<string, object> receipt, string part)
        {
            var d = new Dictionary<string, string>();
            foreach (object o in JsonText.Arr(receipt, part))
            {
                var row = (Dictionary<string, object>)o;
                if (JsonText.Str(row, "type", "") == "pair") d[JsonText.Str(row, "key", "")] = JsonText.Str(row, "value", "");
            }
            return d;
        }

        [Fact]
        public void ReceiptModel_BuildsLinesTotalsAndReviewQr()
        {
            Sale s = Cart();
            // Paid 30.00 against the 27.66 total.
            s.Paid = 30m;
            var shop = new ReceiptShop { Name = "Corner", TaxNumber = "123-456" };
            // ForReceipt turns the bare address into the https link checked below; Arabic off
            // gives English labels.
            var opt = new ReceiptOptions { Arabic = false, Review = ReviewLink.ForReceipt("shop.example.com/r", false) };
            ReceiptModel m = ReceiptModel.Build(s, shop, opt);
            var j = JsonText.ParseObject(m.ToJsonString());
            Assert.Equal("7", JsonText.Str(j, "number", ""));
            Assert.Equal(2, JsonText.Arr(j, "lines").Count);
            // The default layout's totals start from the 24.50 subtotal after line discounts, so
            // only the 2.45 bill discount shows as negative.
            var t = Rows(j, "totals");
            Assert.Equal("24.50", t["subtotal"]);
            Assert.Equal("-2.45", t["discount"]);
            Assert.Equal("2.21", t["service"]);
            Assert.Equal("3.40", t["vat"]);
            Assert.Contains("27.66", t["total"]);
            var foot = JsonText.Obj(j, "footer");
            var review = JsonText.Obj(foot, "review");
            Assert.Equal("https://shop.example.com/r", JsonText.Str(review, "link", ""));
            Assert.NotEmpty(JsonText.Arr(review, "qr"));                  // QR rows of 1/0
            Assert.Equal("Scan to leave us a review", JsonText.Str(review, "label", ""));
            // Normalize rejects a mailto address and returns null.
            Assert.Null(ReviewLink.Normalize("mailto:x@y.z"));

            // The desktop layout starts from the gross before any discount, and it still foots.
            ReceiptModel d = ReceiptModel.Build(s, shop, new ReceiptOptions { Arabic = false, Profile = ReceiptProfile.Desktop });
            // The desktop subtotal is the 25.50 gross, and its discount joins 1.00 of line
            // discount to 2.45 of bill discount.
            Assert.Equal("25.50", d.Find("subtotal").Value);
            Assert.Equal("-3.45", d.Find("discount").Value);
            Assert.Equal("123-456", d.Find("vat_no").Value);
            // Labels carry the sale's own rates, service 10% and VAT 14%, and the shop's tax
            // number is printed under its own key.
            Assert.Equal(new[] { "Subtotal", "Discount", "Service 10%", "VAT 14%", "Total", "Tax reg. no." },
                new[] { "subtotal", "discount", "service", "vat", "total", "vat_no" }.Select(k => d.Find(k).Label));
            // A return prints what was refunded.
            Sale r = Returns.Build(s, new List<ReturnLine> { new ReturnLine { ProductId = "B", Qty = 1m } }, "CASH", "c");
            // The return of one B is built from the same cart and printed in the desktop layout.
            ReceiptModel rm = ReceiptModel.Build(r, shop, new ReceiptOptions { Arabic = false, Profile = ReceiptProfile.Desktop });
            // The return's total line shows its refund amount as formatted by Fmt.Money.
            Assert.Contains(Fmt.Money(Returns.Refund(r)), rm.Find("total").Value);
            // B's share of the bill discount is 0.55, given back whole with the one unit of B.
            Assert.Equal("-0.55", ReceiptModel.Build(r, shop, new ReceiptOptions { Arabic = false }).Find("discount").Value);
            // With no country given, the currency falls back to EGP.
            Assert.Equal("EGP", ReceiptCountryRules.For(null).Currency.Get(false));
        }

        [Fact]
        public void ReceiptCopy_PolicyFromSettings()
        {
            var set = new Dictionary<string, string>();
            // The lookup returns an empty string for unset keys, like an empty settings store.
            Func<string, string> get = k => set.TryGetValue(k, out var v) ? v : "";
            Assert.Equal(ReceiptCopy.Print, ReceiptCopy.Default(get));           // nothing set
            // The value is trimmed and matched regardless of case.
            set[ReceiptCopy.DefaultSetting] = " Digital ";
            Assert.Equal(ReceiptCopy.Digital, ReceiptCopy.Default(get));
            // While the cashier may choose, the cashier's "none" wins; an empty choice with
            // digital not sendable falls back to print.
            Assert.Equal(ReceiptCopy.None, ReceiptCopy.Effective(get, "none", true));
            Assert.Equal(ReceiptCopy.Print, ReceiptCopy.Effective(get, "", false)); // digital can't be sent
            // With cashier choice off, the cashier's "none" is ignored and the shop default of
            // digital is used.
            set[ReceiptCopy.ChoiceSetting] = "0";
            Assert.False(ReceiptCopy.CashierMayChoose(get));
            Assert.Equal(ReceiptCopy.Digital, ReceiptCopy.Effective(get, "none", true));
            // The paper setting forces a printed copy even when digital was asked for.
            set[ReceiptCopy.PaperSetting] = "yes";
            Assert.Equal(ReceiptCopy.Print, ReceiptCopy.Effective(get, "digital", true));
            // Invalid returns the key of the setting whose value is not a known option.
            Assert.Equal(ReceiptCopy.DefaultSetting, ReceiptCopy.Invalid(new Dictionary<string, string> { { ReceiptCopy.DefaultSetting, "fax" } }));
            // The legacy setting, read through Host, makes the default no copy at all.
            Settings().Set(ReceiptCopy.LegacySetting, "0");
            Assert.Equal(ReceiptCopy.None, ReceiptCopy.Default(Host.Settings));
        }

        [Fact]
        public void ReceiptNumbers_FollowTheirSeries()
        {
            // Series trims, upper-cases and keeps only the letters of the prefix, then appends the
            // till number: " t-1x " and 12 give TX12.
            string series = ReceiptNumbers.Series(" t-1x ", 12);
            Assert.Equal("TX12", series);
            // Digits("6") gives a six-digit, zero-padded sequence.
            Assert.Equal("TX12-000345", ReceiptNumbers.Format(series, 345, ReceiptNumbers.Digits("6")));
            Assert.True(ReceiptNumbers.TryParse("TX12-000345", out string ser, out long seq));
            Assert.Equal(("TX12", 345L), (ser, seq));
            // ToInt folds till and sequence into one integer: 12 x 1,000,000 + 345.
            Assert.Equal(12000345, ReceiptNumbers.ToInt("TX12-000345"));
            // TryParse rejects both forms below, so callers must handle false.
            Assert.False(ReceiptNumbers.TryParse("T12-0", out _, out _));        // a bad receipt number
            Assert.False(ReceiptNumbers.TryParse("1A-5", out _, out _));
            // A digits value above the allowed range is held to 9.
            Assert.Equal(9, ReceiptNumbers.Digits("12"));
            // LastTaken adopts a known-taken figure above the stored counter and reports a repair;
            // the far larger 1000003 is not adopted, and 40 stands.
            Assert.Equal(57, ReceiptCounter.LastTaken("40", 57, out bool repaired));
            Assert.True(repaired);
            Assert.Equal(40, ReceiptCounter.LastTaken("40", 1000003, out repaired));
            // A negative stored counter reads as -1.
            Assert.Equal(-1, ReceiptCounter.Parse("-5"));

            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sale-nums-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                // Series T3 with four digits and nothing known taken starts at 0001.
                TillSeries t = TillSeries.Load(dir, "T3", 4, 0, null);
                Assert.Equal("T3-0001", t.Next(out seq));
                Assert.Equal("T3-0002", t.Next(out seq));
                // GiveBack only returns the number issued last, so 1 is refused once 2 has been
                // taken.
                Assert.False(t.GiveBack(1));                                   // only the last one
                Assert.True(t.GiveBack(2));
                // After Raise(10) the next number is 11.
                t.Raise(10);
                Assert.Equal("T3-0011", t.Next(out seq));
                // Reloading with 20 known taken repairs the counter past the stored 11, so the
                // next number is 21.
                TillSeries again = TillSeries.Load(dir, "T3", 4, 20, null);     // 20 is known taken
                Assert.True(again.Repaired);
                Assert.Equal("T3-0021", again.Next(out seq));
            }
            finally { System.IO.Directory.Delete(dir, true); }
        }

        [Fact]
        public void TillSequence_ReservesBlocksAndStampsRecords()
        {
            // ParseFile skips lines starting with # and reads key=value pairs.
            var kv = TillSequence.ParseFile(new[] { "# x", "till_id=K1", "machine=M", "seq_reserved=2000" });
            // The lambdas supply the mirror's last sequence for a till, a new till id and the
            // current time as text.
            TillSequence s = TillSequence.Load(kv, "M", t => 0, () => "NEW", () => "2026-12-14T09:00:00+02:00");
            Assert.Equal("K1", s.Till);
            // Sequences are reserved in blocks of 1000: the first number past the 2000 reservation
            // moves it to 3000 and asks for a file write, and the next one inside the block does
            // not.
            Assert.Equal(2001, s.NextSeq(out bool write));
            Assert.True(write);
            Assert.Equal(3000, s.Reserved);
            Assert.Equal(2002, s.NextSeq(out write));
            Assert.False(write);
            Assert.Contains("seq_reserved=3000", s.FileText());
            // Copied to another machine: a new till keeps the old one as previous.
            TillSequence copy = TillSequence.Load(kv, "OTHER", t => 0, () => "NEW", () => "now");
            // A different machine name makes the stored till id stale: the copy takes a new id,
            // keeps K1 as Previous and starts again at 1.
            Assert.Equal(("NEW", "K1", 1L), (copy.Till, copy.Previous, copy.NextSeq(out write)));
            // Restored from an older copy: never below the mirror.
            Assert.Equal(5001, TillSequence.Load(kv, "M", t => 5000, () => "X", () => "").NextSeq(out write));

            // Make keeps the time as ISO-8601 text with its offset.
            Stamp st = Stamps.Make("K1", 2001, new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.FromHours(2)));
            Assert.Equal("2026-12-14T09:00:00+02:00", st.At);
            // Read takes the stamp's columns starting at the given index, so the leading field is
            // skipped.
            Stamp back = Stamp.Read(("x\t" + st.Cols()).Split('\t'), 1);
            Assert.Equal((st.Till, st.Seq, st.At), (back.Till, back.Seq, back.At));
            Assert.True(back.TryAt(out DateTimeOffset at));
            Assert.Equal(TimeSpan.FromHours(2), at.Offset);
            // TryParseIso refuses text with a space instead of the T separator and no offset.
            Assert.False(Stamps.TryParseIso("2026-12-14 09:00", out at));
            // A negative sequence leaves the stamp unset.
            Assert.False(Stamp.Read(new[] { "K1", "-3", "" }, 0).IsSet);
        }

        [Fact]
        public void ReceiptPlacement_CentresOnPaper()
        {
            // Without a driver-reported width the result is not Measured; with one it is; a width
            // wider than the driver's is cut to it and the negative shift is clamped to 0.
            var r = ReceiptPlacement.Compute(80, 0, 0, 3, 0);                   // no driver width
            Assert.Equal((72.0, 1.0, false), (r.WidthMm, r.OffsetMm, r.Measured));
            r = ReceiptPlacement.Compute(80, 0, 76, 3, 2);                      // driver reports 76
            Assert.Equal((72.0, 4.0, true), (r.WidthMm, r.OffsetMm, r.Measured));
            r = ReceiptPlacement.Compute(58, 90, 48, 0, -30);                   // too wide, shift clamped
            Assert.Equal((48.0, 0.0), (r.WidthMm, r.OffsetMm));
            // UsualHeadMm(50) gives 42.
            Assert.Equal(42, ReceiptPlacement.UsualHeadMm(50));
        }

        [Fact]
        public void ReceiptRequests_WindowSwitchesAndText()
        {
            var sold = new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.FromHours(2));
            // ReturnDays parses the setting; an out-of-range 400 falls back to 14.
            int days = ReceiptRequestRules.ReturnDays("10");
            // The window is inclusive: exactly ten days after the sale is in, one second later is
            // out.
            Assert.True(ReceiptRequestRules.InWindow(sold, sold.AddDays(10), days));
            Assert.False(ReceiptRequestRules.InWindow(sold, sold.AddDays(10).AddSeconds(1), days));
            Assert.Equal(14, ReceiptRequestRules.ReturnDays("400"));
            // An empty setting leaves returns on, while "0" turns asking off.
            Assert.True(ReceiptRequestRules.ReturnsOn(""));
            Assert.False(ReceiptRequestRules.AskOn("0"));
            // Invalid returns a hint for a bad value and null for a good one.
            Assert.Equal("0 or 1", ReceiptRequestRules.Invalid(ReceiptRequestRules.KeyAsk, "2"));
            Assert.Null(ReceiptRequestRules.Invalid(ReceiptRequestRules.KeyReturnDays, "30"));
            Assert.True(ReceiptRequestRules.IsOpen(ReceiptRequestRules.Accepted));
            Assert.False(ReceiptRequestRules.KnownReason("bored"));
            // Clean trims, turns CRLF into LF and a tab into a space, and drops control
            // characters, within the given length.
            Assert.Equal("a\nb c", ReceiptRequestRules.Clean(" a\r\nb\tc\u0007 ", 10));
        }

        [Fact]
        public void Shift_XZRowsAndExpectedCash()
        {
            var day = new DateTime(2026, 12, 14);
            // Rows parses tab-separated shift records and drops a line that does not parse.
            var rows = ShiftMath.Rows(new[]
            {
                "2026-12-13 08:00:00\tOPEN\tali\t50.00", "2026-12-13 20:00:00\tCLOSE\tali\t0.00",
                "2026-12-14 08:00:00\tOPEN\tmona\t100.00", "2026-12-14 09:00:00\tIN\tmona\t20.00\tchange",
                "2026-12-14 10:00:00\tOUT\tmona\t5.00", "bad line",
            });
            // The earlier shift closed, so the open shift is the second one with its 100.00 float.
            ShiftInfo open = ShiftMath.Current(rows);
            Assert.Equal(("mona", 100m), (open.Cashier, open.Float));
            Sale cash = Cart(); cash.Time = day.AddHours(9);                                  // 27.66 cash
            Sale card = Cart(); card.Tender = "CARD"; card.ReceiptNo = 8; card.Time = day.AddHours(10);
            Sale credit = Cart(); credit.Tender = "CREDIT"; credit.ReceiptNo = 9; credit.Time = day.AddHours(11);
            Sale ret = Returns.Build(cash, new List<ReturnLine> { new ReturnLine { ProductId = "B", Qty = 1m } }, "CASH", "mona");
            ret.Time = day.AddHours(12);
            Sale old = Cart(); old.Time = day.AddDays(-1);                                    // an earlier shift
            Sale other = Cart(); other.Till = "T2"; other.Time = day.AddHours(13);
            var credits = new List<CreditEntry> { new CreditEntry { Type = "PAYMENT", Amount = 10m, Time = day.AddHours(14) } };
            var sales = new List<Sale> { cash, card, credit, ret, old, other };
            // Summarize counts the cash, card and credit sales of the open shift on this till; the
            // earlier-day sale falls outside the shift, the other till's sale is kept apart, and
            // the return is counted on its own.
            ShiftSummary z = ShiftMath.Summarize(open, sales, credits, rows, day.AddHours(18), "mona", "T1", "T1");
            Assert.Equal(3, z.Receipts);
            Assert.Equal(1, z.Returns);
            Assert.Equal(Returns.Refund(ret), z.Refunds);
            // A cash return lowers cash sales by its refund.
            Assert.Equal(27.66m - Returns.Refund(ret), z.CashSales);
            Assert.Equal(27.66m, z.CardSales);
            Assert.Equal(27.66m, z.CreditSales);
            Assert.Equal((20m, 5m, 10m), (z.CashIn, z.CashOut, z.CreditPayments));
            // Expected drawer cash = float + cash sales + credit payments + cash in - cash out.
            Assert.Equal(100m + z.CashSales + 10m + 20m - 5m, z.Expected);
            Assert.True(z.OtherTills);
            Assert.Equal(1, z.Tills[1].Receipts);
            // The first card row is keyed z_card_manual.
            Assert.Equal("z_card_manual", ShiftMath.CardRows(z)[0][0]);
            // Movements holds the IN and OUT records of the open shift.
            Assert.Equal(2, z.Movements.Count);

            // The same figures one sale at a time, in minor units.
            long cashMinor = 0;
            // ShiftDelta gives one sale's contribution in minor units, and the sum over the same
            // sales must match the batch summary.
            foreach (Sale x in new[] { cash, card, credit, ret }) cashMinor += ShiftDelta.Of(x).CashSales;
            Assert.Equal(Money.ToMinor(z.CashSales), cashMinor);
            // In minor units: 10000 float + cash sales + 1000 credit payments + 2000 in - 500 out.
            Assert.Equal(Money.ToMinor(z.Expected), ShiftDelta.Expected(10000, cashMinor, 1000, 2000, 500));
            ShiftDelta v = ShiftDelta.Of(Voids.NegativeCopy(cash, "m", day));
            // A void adds no receipt, counts one void and takes its 27.66 back out of cash.
            Assert.Equal((0L, 1L, -2766L), (v.Receipts, v.Voids, v.CashSales));
        }

        [Fact]
        public void Rollup_DeltasAndProfit()
        {
            Sale s = Cart();                                   // cost 2 x 6.00 + 2.00
            RollupDelta d = RollupDelta.Of(s);
            // Sales 27.66 includes service and VAT; Net 22.05 is after both discounts; Cost is 2 x
            // 6.00 + 2.00 = 14.00.
            Assert.Equal((2766L, 2205L, 1L, 1400L), (d.Sales, d.Net, d.Receipts, d.Cost));
            Assert.Equal(2205L - 1400L, d.ProfitGoods);
            // Per-product sales are the line nets after each line's share of the bill discount:
            // 19.00 - 1.90 and 5.50 - 0.55.
            Assert.Equal(d.Net, d.Products["A"].Sales + d.Products["B"].Sales);   // 17.10 + 4.95
            Assert.Equal(1710L, d.Products["A"].Sales);
            RollupDelta v = RollupDelta.Of(Voids.NegativeCopy(s, "m", DateTime.Now));
            // A void removes one receipt, counts a void and negates sales, and its cost cancels
            // the sale's.
            Assert.Equal((-1L, 1L, -2766L), (v.Receipts, v.Voids, v.Sales));
            Assert.Equal(0L, d.Cost + v.Cost);
            Sale r = Returns.Build(s, new List<ReturnLine> { new ReturnLine { ProductId = "A", Qty = 1m } }, "CASH", "c");
            RollupDelta rd = RollupDelta.Of(r);
            // A return leaves the receipt count alone, counts one return and reports refunds as
            // the negative of its sales.
            Assert.Equal((0L, 1L, -rd.Sales), (rd.Receipts, rd.Returns, rd.Refunds));

            // VAT inside with service: the minor-unit profit matches the sale's own.
            Sale inc = Cart(); inc.VatAdded = false;
            // With VAT inside, each part is converted to minor units on its own before ProfitMath
            // recombines them.
            long sales = Money.ToMinor(inc.Total), net = Money.ToMinor(inc.Net), svc = Money.ToMinor(inc.Service), vat = Money.ToMinor(inc.Vat);
            // ProfitMath recomputes goods profit and total profit from the minor-unit parts,
            // matching the sale's own decimal figures.
            Assert.Equal(Money.ToMinor(inc.GoodsProfit), ProfitMath.GoodsProfit(sales, net, svc, vat, Money.ToMinor(inc.CostOfGoods)));
            Assert.Equal(Money.ToMinor(inc.Profit), ProfitMath.Profit(sales, vat, 1400));
            // With no service, VAT or cost, all 100 of the sales is goods, a ratio of 1.
            Assert.Equal(1m, ProfitMath.GoodsRatio(100, 0, 0, 0));
        }

        [Fact]
        public void SellerWire_ToColumnAndBack()
        {
            Sale s = Cart(); s.Seller = "u7"; s.SellerName = "Nour\tA";
            // ToColumn writes the seller as JSON, so the tab in the name is escaped and the
            // tab-separated column stays whole.
            string col = SellerWire.ToColumn(s);
            Assert.DoesNotContain("\t", col);
            Sale back = new Sale { Seller = "old" };
            SellerWire.Apply(back, col);
            Assert.Equal(("u7", "Nour\tA"), (back.Seller, back.SellerName));   // escaped in JSON, whole again
            // A name without an id clears both fields.
            SellerWire.Apply(back, "{\"name\":\"nobody\"}");                  // a name without an id
            Assert.Equal(("", ""), (back.Seller, back.SellerName));
            // Text that is not JSON gives an empty id and name.
            SellerWire.Read("not json", out string id, out string name);
            Assert.Equal("", id);
            // A sale with no seller writes an empty column.
            Assert.Equal("", SellerWire.ToColumn(new Sale()));
            // A return and a void carry the seller along.
            Assert.Equal("u7", Returns.Build(s, new List<ReturnLine> { new ReturnLine { ProductId = "B", Qty = 1m } }, "CASH", "c").Seller);
            Assert.Equal("u7", Voids.NegativeCopy(s, "m", DateTime.Now).Seller);
        }

        [Fact]
        public void SameAgain_LinkRoundTripAndMatch()
        {
            // Token joins branch, receipt reference and signature with dots.
            string token = SameAgain.Token("b1", "T3-000042", "abcdef12");
            // Url drops the base's trailing slash and puts the shop name and the token under
            // /menu/ and /r/.
            string url = SameAgain.Url("https://menu.example.com/", "Corner", token);
            Assert.Equal("https://menu.example.com/menu/Corner/r/b1.T3-000042.abcdef12", url);
            // TryParseLink ignores the query string and lower-cases the shop slug.
            Assert.True(SameAgain.TryParseLink(url + "?x=1", out string slug, out string tok));
            Assert.Equal(("corner", token), (slug, tok));
            Assert.True(SameAgain.TryParseToken(tok, out string branch, out string reference, out string sig));
            Assert.Equal(("b1", "T3-000042", "abcdef12"), (branch, reference, sig));
            // Both malformed tokens are rejected.
            Assert.False(SameAgain.TryParseToken("b1.T3-0.abcdef12", out _, out _, out _));  // a bad receipt number
            Assert.False(SameAgain.TryParseToken("b1.42.short", out _, out _, out _));

            var cat = Catalogue();
            // B is made inactive so it lands in Missing.
            cat[1].Active = false;
            var lines = new List<SaleLine> { Line("A", 2m, 10m), Line("C", 0.75m, 20m), Line("A", 0.4m, 10m), Line("B", 1m, 5m), Line("Z", 1m, 1m) };
            // Match merges repeated products in order of first appearance and lists inactive or
            // unknown ids as missing.
            AgainResult r = SameAgain.Match(lines, cat);
            Assert.Equal(new[] { "A", "C" }, r.Lines.Select(l => l.Pid).ToArray());
            Assert.Equal(3m, r.Lines[0].Qty);                  // 2 + a stored 0.4 counted as 1
            Assert.Equal(0.75m, r.Lines[1].Qty);               // weighed goods keep their weight
            Assert.Equal(new[] { "B", "Z" }, r.Missing.ToArray());
        }

        [Fact]
        public void TillFigures_PriceFitsAndChargesKey()
        {
            // Option groups are written as Name:option=extra|option=extra.
            string groups = "Size:Small=0|Large=3";
            // The Large option adds 3.00, so 13.00 fits a 10.00 item and 10.00 does not.
            Assert.True(TillFigures.PriceFits(13m, 10m, 0m, 0m, "", groups, "Large"));
            Assert.False(TillFigures.PriceFits(10m, 10m, 0m, 0m, "", groups, "Large"));
            Assert.True(TillFigures.PriceFits(8m, 10m, 8m, 0m, "", "", ""));        // sale price
            Assert.False(TillFigures.PriceFits(12m, 10m, 12m, 0m, "", "", ""));     // a sale price above list
            // The wholesale 4.00 fits only under tier W.
            Assert.True(TillFigures.PriceFits(4m, 5m, 0m, 4m, "W", "", ""));
            Assert.False(TillFigures.PriceFits(4m, 5m, 0m, 4m, "", "", ""));
            // ChargesKey joins VAT in hundredths, the VAT mode and service in hundredths: 14%
            // added with 10% service.
            Assert.Equal("1400|added|1000", TillFigures.ChargesKey(Cart()));
            var set = new Dictionary<string, string> { { "vat_percent", "14" }, { "service_percent", "10" } };
            // Read from settings with no vat_mode, VAT counts as included and the service part is
            // 0.
            Assert.Equal("1400|included|0", TillFigures.ChargesKey(k => set.TryGetValue(k, out var v) ? v : null));
            // A negative VAT rate becomes 0 and the mode shows as "-".
            Assert.Equal("0|-|0", TillFigures.ChargesKey(-5m, true, 0m));
        }

        /// <summary>
        /// Builds a deposit event: a take is its own deposit and other kinds point at dep; every
        /// time falls on one fixed day with a zero offset.
        /// </summary>
        static InsDeposit Dep(string id, string kind, long amt, string at, string tender = "", string dep = "")
        {
            return new InsDeposit { Id = id, Kind = kind, Dep = kind == InsDeposit.Take ? id : dep, Customer = "c1", Name = "Mona", Amount = amt, Tender = tender, At = "2026-12-14T" + at + ":00+00:00" };
        }

        [Fact]
        public void Deposits_BalancesLiabilityChecksAndShiftRows()
        {
            // ParseLines drops text that is not JSON, a zero amount and a repeated id, so four of
            // the seven lines remain.
            var events = InsDeposit.ParseLines(new[]
            {
                Dep("D1", InsDeposit.Take, 10000, "09:00", "CASH").Line(),
                Dep("D2", InsDeposit.Take, 5000, "09:30", "CARD").Line(),
                Dep("R1", InsDeposit.Refund, 2000, "10:00", "CASH", "D1").Line(),
                Dep("F1", InsDeposit.Forfeit, 5000, "10:30", "", "D2").Line(),
                Dep("D1", InsDeposit.Take, 99999, "11:00", "CASH").Line(),      // a repeated id
                "not json", "{\"id\":\"x\",\"kind\":\"take\",\"amt\":0}",
            });
            Assert.Equal(4, events.Count);
            // Applied to sales through the customer ledger: 30.00 (given back whole) and 20.00.
            var pay = new CreditEntry { Type = "PAYMENT", Tender = "DEP", CustomerId = "c1", Amount = 30m, ReceiptNo = 7, Link = InsLink.Make(InsLink.Part("d", "D1"), InsLink.Part("s", "T1-7")), Time = new DateTime(2026, 12, 14, 11, 0, 0) };
            // A ledger payment with tender DEP links to deposit D1 and sale T1-7 through InsLink
            // parts.
            var ledger = new List<CreditEntry> { pay };
            // UseReversal builds the entry that gives a deposit use back; it returns null once a
            // reversal exists.
            ledger.Add(Deposits.UseReversal(ledger, pay, new DateTime(2026, 12, 14, 11, 30, 0)));
            // A link written directly in the same d:...;s:... form is read the same way, and #8
            // names receipt 8.
            ledger.Add(new CreditEntry { Type = "PAYMENT", Tender = "DEP", CustomerId = "c1", Amount = 20m, Link = "d:D1;s:#8", Time = new DateTime(2026, 12, 14, 12, 0, 0) });
            // FromLedger turns ledger uses into events, so the states see the 20.00 use and not
            // the reversed 30.00.
            events.AddRange(Deposits.FromLedger(ledger));
            var states = Deposits.States(events);
            DepositState d1 = Deposits.Find(states, "D1");
            // D1: 100.00 taken, 20.00 applied, 20.00 refunded, so 60.00 left; D2 was forfeited and
            // is closed, so only D1's 60.00 is owed.
            Assert.Equal((10000L, 2000L, 2000L), (d1.Taken, d1.Applied, d1.Refunded));
            Assert.Equal(6000L, d1.Left);
            Assert.False(Deposits.Find(states, "D2").Open);
            Assert.Equal(6000L, Deposits.Liability(states));
            Assert.Single(Deposits.OpenOf(states, "c1"));
            Assert.Single(Deposits.UsesOf(ledger, "T1-7"));
            Assert.Null(Deposits.UseReversal(ledger, pay, DateTime.Now));          // given back once only
            Assert.Equal("8", events.Last().Receipt);
            // Check allows applying exactly what is left and refuses one minor unit more, an
            // unknown deposit and an unknown tender.
            Assert.Equal("", Deposits.Check(Dep("A9", InsDeposit.Apply, 6000, "13:00", "", "D1"), states));
            Assert.Equal("ins_err_dep_left", Deposits.Check(Dep("A9", InsDeposit.Apply, 6001, "13:00", "", "D1"), states));
            Assert.Equal("ins_err_dep", Deposits.Check(Dep("A9", InsDeposit.Apply, 1, "13:00", "", "D7"), states));
            Assert.Equal("ins_err_tender", Deposits.Check(Dep("T9", InsDeposit.Take, 1, "13:00", "GOLD"), states));

            // The day's totals in minor units: cash and card taken, cash refunded and deposit
            // used.
            var z = InsShiftTotals.Of(ledger, events, new DateTime(2026, 12, 14), new DateTime(2026, 12, 14, 23, 0, 0), null);
            Assert.Equal((10000L, 5000L, 2000L, 2000L), (z.DepInCash, z.DepInCard, z.DepOutCash, z.DepUsed));
            Assert.Equal(new[] { "ins_z_dep_in_cash", "ins_z_dep_in_card", "ins_z_dep_out_cash", "ins_z_dep_used" }, z.Rows().Select(r => r.Key).ToArray());
        }

        [Fact]
        public void DepositVat_PolicyMathMarkupNumbersAndStamp()
        {
            var set = new Dictionary<string, string> { { DvtKeys.On, "1" }, { "vat_percent", "14" }, { DvtKeys.MarkupTax, "cbe" }, { DvtKeys.CbeRate, "20" } };
            // With the feature on and the CBE markup tax chosen, Read returns VAT and the CBE rate
            // in hundredths.
            DvtPolicy pol = DvtPolicy.Read(k => set.TryGetValue(k, out var v) ? v : null, null, true, true);
            Assert.True(pol.Decided && pol.Charges && pol.MarkupCharges);
            Assert.Equal((1400L, 2000L), (pol.VatPctH, pol.CbeRateH));
            // With only a VAT rate set and nothing decided, the policy needs confirmation and
            // stays off; Answer returns the settings to write, including the confirmation day and
            // the on flag.
            DvtPolicy ask = DvtPolicy.Read(k => k == "vat_percent" ? "14" : null, null, true, false);
            Assert.True(ask.NeedsConfirm);
            Assert.False(ask.On);
            Assert.Equal("2026-12-14", ask.Answer(false, new DateTime(2026, 12, 14))[DvtKeys.Confirmed]);
            Assert.Equal("0", ask.Answer(false, DateTime.Today)[DvtKeys.On]);

            // VatIn takes VAT out of an inclusive amount: 11400 x 14/114 = 1400.
            Assert.Equal(1400L, DvtMath.VatIn(11400, 1400));
            Assert.Equal(65L, DvtMath.TakeVat(500, 1400, 2000, 260));
            // CBE interest is simple: 10000 at 20% for 6 months is 1000.
            Assert.Equal(1000L, DvtMath.CbeInterest(10000, 2000, 6, "month"));
            // A 80.00 markup on 800.00 financed over 4 months: 53.33 of it is CBE interest, the rest taxed.
            var plan = new InsPlan { Total = 100000, Down = 20000, Fee = 8000, Every = "month" };
            for (int i = 0; i < 4; i++) plan.Items.Add(new InsItem { No = i + 1, Amount = 22000 });
            DvtMarkup.Apply(plan, pol);
            // The 80.00 fee less 53.33 of interest (800.00 x 20% x 4/12) leaves 26.67 taxable, and
            // the 3.28 VAT is taken inside it: 26.67 x 14/114.
            Assert.Equal(("cbe", 2667L, 328L, 1400L), (plan.FeeTax, plan.FeeTaxable, plan.FeeVat, plan.FeeVatPctH));

            // The advance series joins its prefix with till 11, and TillOf reads the till back.
            string series = DvtNumbers.Series(DvtKeys.AdvanceSeries, 11);
            Assert.Equal("AV11-000097", DvtNumbers.Format(series, 97));
            Assert.True(DvtNumbers.TryParse("AV11-000097", out string ser, out long seq));
            Assert.Equal(("AV11", 97L, 11), (ser, seq, DvtNumbers.TillOf(ser)));
            // A series with another prefix, and one with too short a sequence, are rejected.
            Assert.False(DvtNumbers.TryParse("T11-000097", out _, out _));
            Assert.False(DvtNumbers.TryParse("CN2-0", out _, out _));

            // An advance deposit of 114.00 carrying 14.00 VAT; half of it applied to receipt 7.
            var take = new InsDeposit { Id = "D1", Kind = "take", Dep = "D1", Customer = "c1", Amount = 11400, Tender = "CASH", VatMode = "adv", Vat = 1400, VatSet = true, VatPctH = 1400, Doc = "AV11-000001", At = "2026-12-14T09:00:00+00:00" };
            var use = new InsDeposit { Id = "A1", Kind = "apply", Dep = "D1", Amount = 5700, Receipt = "7", At = "2026-12-14T10:00:00+00:00" };
            var states = Deposits.States(new[] { take, use });
            // Half the deposit applied carries half its VAT: 700 applied and 700 left.
            Assert.Equal((700L, 700L), (states[0].VatApplied, states[0].VatLeft));
            // FromEvents gathers the deposit uses on receipt 7 with their document number and VAT,
            // plus the plan's fee VAT.
            DvtReceipt stamp = DvtReceipt.FromEvents(states, e => e.Receipt == "7", plan);
            Assert.Equal(("AV11-000001", 5700L, 700L), (stamp.Uses[0].Doc, stamp.Uses[0].Amount, stamp.Uses[0].Vat));
            // The stamp survives a JSON round trip.
            DvtReceipt back = DvtReceipt.FromJson(JsonText.Parse(JsonText.Write(stamp.ToJson())));
            Assert.Equal((700L, 328L), (back.Uses[0].Vat, back.FeeVat));
            Sale sale = Cart();
            // Attach stores the stamp on the sale, and On returns that same object.
            DvtReceipt.Attach(sale, back);
            Assert.Same(back, DvtReceipt.On(sale));
            // DvtUse works out the VAT share of 5700 applied to D1.
            Assert.Equal(700L, DvtUse.Of(new[] { new KeyValuePair<string, long>("D1", 5700) }, states)[0].Vat);
        }

        static InsAsk PlanAsk()
        {
            // Down is in minor units, Count is four monthly instalments, and FeePct 1000 is 10%.
            return new InsAsk { PlanId = "P1", Token = "TK1", Down = 20000, Count = 4, Every = "month", First = "2027-01-14", FeePct = 1000 };
        }

        // 1000.00 on credit: 200.00 down, 10% markup on the 800.00 later, four monthly 220.00; the
        // ledger holds the sale, the markup, the down payment and 300.00 paid since.
        static InsPlan PlanAndLedger(out List<CreditEntry> ledger)
        {
            var day = new DateTime(2026, 12, 14);
            // Make builds the plan for a 1000.00 sale on receipt 7 at the given time.
            InsPlan plan = InsMath.Make(PlanAsk(), 100000, "c1", "Mona", "010", "T1-7", 7, new DateTimeOffset(day.AddHours(10), TimeSpan.Zero), "ali", "", 2);
            Func<string, decimal, string, int, CreditEntry> e = (type, amt, link, d) =>
                new CreditEntry { Type = type, CustomerId = "c1", CustomerName = "Mona", Amount = amt, Link = link, Time = day.AddDays(d) };
            // The sale, markup and down payment link to token TK1 and the markup also to plan P1;
            // the 300.00 paid 40 days later carries no link.
            ledger = new List<CreditEntry> { e("CHARGE", 1000m, "s:TK1", 0), e("CHARGE", 80m, "f:P1;s:TK1", 0), e("PAYMENT", 200m, "s:TK1", 0), e("PAYMENT", 300m, "", 40) };
            return plan;
        }

        [Fact]
        public void Instalments_CheckMakeLedgerDueRescheduleCancel()
        {
            var saleDay = new DateTime(2026, 12, 14);
            InsAsk ask = PlanAsk();
            // Check returns "" when valid; refusing markup, a down payment above the total, a
            // count above the 24 limit and a first date before the sale each give their own key.
            Assert.Equal("", InsMath.Check(ask, 100000, saleDay, true, 24));
            Assert.Equal("ins_err_markup", InsMath.Check(ask, 100000, saleDay, false, 24));
            Assert.Equal("ins_err_too_much", InsMath.Check(new InsAsk { PlanId = "P", Token = "T", Down = 200000, Count = 1 }, 100000, saleDay, true, 24));
            Assert.Equal("ins_err_count", InsMath.Check(new InsAsk { PlanId = "P", Token = "T", Count = 30, First = "2027-01-14" }, 100000, saleDay, true, 24));
            Assert.Equal("ins_err_first", InsMath.Check(new InsAsk { PlanId = "P", Token = "T", Count = 2, First = "2026-12-01" }, 100000, saleDay, true, 24));
            // Split rounds shares down to whole hundreds of minor units and puts the rest on the
            // last: 1005 over 3 gives 300, 300, 405.
            Assert.Equal(new long[] { 300, 300, 405 }, InsMath.Split(1005, 3, 2));

            InsPlan plan = PlanAndLedger(out var ledger);
            // 80000 left after the down payment at 10% gives the 8000 fee; financed 88000 = 80000
            // + 8000, in four 22000.
            Assert.Equal((8000L, 88000L), (plan.Fee, plan.Financed));        // 10% of 800.00 later
            Assert.Equal(new long[] { 22000, 22000, 22000, 22000 }, plan.Items.Select(i => i.Amount).ToArray());
            Assert.Equal(new[] { "2027-01-14", "2027-02-14", "2027-03-14", "2027-04-14" }, plan.Items.Select(i => i.Due).ToArray());

            var today = new DateTime(2027, 2, 20);
            InsCustomerState cs = InsBook.Of("c1", ledger, new[] { plan }, today);
            InsPlanState st = cs.Plans[0];
            // The first instalment is paid and 80.00 went to the second: 580.00 left, 140.00
            // overdue, six days past its due date.
            Assert.Equal((0L, 30000L, 58000L, 14000L, 6), (st.DownLeft, st.Paid, st.Left, st.Overdue, st.DaysLate));
            // The ledger agrees: 1000 + 80 - 200 - 300 = 580.
            Assert.Equal(st.Left, cs.Balance);                 // the ledger agrees with the plan
            Assert.Equal(InsItemState.StatePaid, st.Items[0].State);
            Assert.Equal(InsItemState.StateOverdue, st.Items[1].State);
            // Looking 30 days ahead, the due list holds the 140.00 overdue remainder and the next
            // 220.00.
            var due = InsBook.DueList(InsBook.All(ledger, new[] { plan }, today), today, 30);
            Assert.Equal(new[] { 14000L, 22000L }, due.Select(r => r.Left).ToArray());

            // Rescheduling the 580.00 left: the paid item stays, the part-paid one is cut to its
            // 80.00, and 500.00 goes into two new monthly 290.00; the revision becomes 2.
            InsPlan re = InsMath.Reschedule(plan, st, 2, "month", "2027-03-01", today, 24, 2, out string err);
            Assert.Equal("", err);
            Assert.Equal(new long[] { 22000, 8000, 29000, 29000 }, re.Items.Select(i => i.Amount).ToArray());
            Assert.Equal(2, re.Rev);
            // A count of 0 returns null with ins_err_count.
            Assert.Null(InsMath.Reschedule(plan, st, 0, "month", "2027-03-01", today, 24, 2, out err));
            Assert.Equal("ins_err_count", err);
            // Cancel makes a void revision; cancelling a void again returns null.
            InsPlan gone = InsMath.Cancel(re, DateTimeOffset.Now, "boss", "returned");
            Assert.True(gone.IsVoid);
            Assert.Null(InsMath.Cancel(gone, DateTimeOffset.Now, "boss", "again"));  // a void of a void
            // ParseLines keeps one plan per id, the latest revision, even when lines come out of
            // order.
            var latest = InsPlan.ParseLines(new[] { plan.Line(), gone.Line(), re.Line() });
            Assert.Single(latest);
            Assert.True(latest[0].IsVoid);
        }

        [Fact]
        public void InstalmentSlips_PlanPaymentDepositAndStatement()
        {
            Func<string, string> t = k => k;                   // words are keys here, so rows are found by key
            Func<DateTime, string> date = d => d.ToString("yyyy-MM-dd");
            InsPlan plan = PlanAndLedger(out var ledger);
            InsSlip ps = InsText.PlanSlip(plan, t, date);
            // Rows are keyed by label, and labels here are keys, so each row is found directly.
            var rows = ps.Rows.ToDictionary(r => r[0], r => r[1]);
            Assert.Equal("1000.00", rows["ins_total"]);
            // Labels carry details: the down payment names its tender, the markup its percent, and
            // instalment rows their number and due date.
            Assert.Equal("200.00", rows["ins_down (ins_tender_cash)"]);
            Assert.Equal("80.00", rows["ins_markup (10%)"]);
            Assert.Equal("220.00", rows["4.  2027-04-14"]);
            // The slip's total is the financed 880.00.
            Assert.Equal(("ins_financed", "880.00"), (ps.TotalLabel, ps.TotalValue));
            // ToModel builds a DOC receipt with two meta rows beyond the slip's rows.
            ReceiptModel m = ps.ToModel("T1-7", "2026-12-14 10:00", false, "EGP");
            Assert.Equal("DOC", m.Kind);
            Assert.Equal(2 + ps.Rows.Count, m.Meta.Count);
            Assert.Equal("880.00", m.Find("total").Value);

            var today = new DateTime(2027, 2, 20);
            InsCustomerState after = InsBook.Of("c1", ledger, new[] { plan }, today);
            // 300.00 by card leaves 580.00 across plans with 140.00 overdue; the next-due row
            // pairs the due date with the 140.00 still owed on it.
            InsSlip pay = InsText.PaymentSlip("Mona", 30000, "CARD", new DateTimeOffset(2027, 1, 23, 12, 5, 0, TimeSpan.Zero), after, t, date);
            rows = pay.Rows.ToDictionary(r => r[0], r => r[1]);
            Assert.Equal(("300.00", "ins_tender_card", "580.00", "140.00"), (rows["ins_paid_now"], rows["ins_paid_by"], rows["ins_plans_left"], rows["ins_overdue"]));
            Assert.Equal("2027-02-14  140.00", rows["ins_next_due"]);
            Assert.Equal(("ins_balance", "580.00"), (pay.TotalLabel, pay.TotalValue));

            var take = Dep("D1", InsDeposit.Take, 5000, "09:00", "CASH");
            // A deposit slip totals the amount taken, 50.00.
            InsSlip ds = InsText.DepositSlip(take, Deposits.States(new[] { take })[0], t, date);
            Assert.Equal(("ins_slip_dep", "50.00"), (ds.Title, ds.TotalValue));

            // The statement has a summary, the account, and one section per plan keyed by plan id.
            var sections = InsText.Statement("Mona", "010", ledger, after, null, t, date, e => InsText.Describe(e, t));
            Assert.Equal(new[] { "summary", "account", "plan-P1" }, sections.Select(x => x.Key).ToArray());
            // The account closes at 580.00 in column 4; its second and third rows are the markup
            // and the down payment.
            Assert.Equal(580m, sections[1].TotalRow[4]);
            Assert.Equal("ins_st_fee", sections[1].Rows[1][1]);
            Assert.Equal("ins_st_down (ins_tender_cash)", sections[1].Rows[2][1]);
            // Item states are joined with " · ": the second instalment is overdue and part paid.
            Assert.Equal("ins_state_overdue · ins_state_part", sections[2].Rows[1][5]);
        }

        /// <summary>
        /// Builds a one-line sale of A with a till and sequence stamp, for ledger and sync tests.
        /// </summary>
        static Sale Stamped(string kind, int no, string tender, string cid, decimal price, string till, long seq)
        {
            Sale s = new Sale { Kind = kind, ReceiptNo = no, Tender = tender, CustomerId = cid, CustomerName = cid, Stamp = new Stamp { Till = till, Seq = seq } };
            s.Lines.Add(Line("A", 1m, price));
            return s;
        }

        [Fact]
        public void Ledgers_BalancesMissingChargesVoidsAndSuppliers()
        {
            var t = new DateTime(2026, 12, 14, 10, 0, 0);
            Func<string, string, decimal, int, CreditEntry> e = (type, cid, amt, no) => new CreditEntry { Type = type, CustomerId = cid, CustomerName = cid, Amount = amt, ReceiptNo = no, Time = t };
            // c1: 100 + 20 - 30 - 10 = 80; c2: 50; an unknown customer: 0.
            var ledger = new List<CreditEntry> { e("CHARGE", "c1", 100m, 5), e("CHARGE", "c1", 20m, 5), e("PAYMENT", "c1", 30m, 0), e("RETURN", "c1", 10m, 9), e("CHARGE", "c2", 50m, 6) };
            Assert.Equal((80m, 50m, 0m), (Ledgers.CustomerBalance(ledger, "c1"), Ledgers.CustomerBalance(ledger, "c2"), Ledgers.CustomerBalance(ledger, "zz")));

            // Only #7 is owed: #5 is charged, #8 voided later in the batch, #10 cash, #11 another
            // till's, #12 has no customer; the repeated #7 row is charged once.
            var records = new List<Sale> { Stamped("SALE", 5, "CREDIT", "c1", 120m, "T1", 1), Stamped("SALE", 7, "CREDIT", "c1", 40m, "T1", 2),
                Stamped("SALE", 7, "CREDIT", "c1", 40m, "T1", 2), Stamped("SALE", 8, "CREDIT", "c2", 25m, "T1", 3), Stamped("SALE", 10, "CASH", "c2", 25m, "T1", 4),
                Stamped("SALE", 11, "CREDIT", "c2", 25m, "T2", 1), Stamped("SALE", 12, "CREDIT", "", 25m, "T1", 5), Stamped("VOID", 8, "CREDIT", "c2", 25m, "T1", 6) };
            // MissingCharges for till T1 returns the credit sales with a customer that have no
            // charge and no void, once per receipt.
            CreditEntry owed = Assert.Single(Ledgers.MissingCharges(records, ledger, "T1", t));
            Assert.Equal(("CHARGE", "c1", 40m, 7), (owed.Type, owed.CustomerId, owed.Amount, owed.ReceiptNo));
            // An empty till id finds nothing.
            Assert.Empty(Ledgers.MissingCharges(records, ledger, "", t));

            // Both charges on #5 are reversed together, once, and only for their own customer.
            CreditEntry back = Ledgers.VoidReversal(ledger, 5, "c1", t);
            // The reversal sums every charge on receipt 5 for the customer: 100 + 20 = 120.
            Assert.Equal(("VOID", "c1", 120m), (back.Type, back.CustomerId, back.Amount));
            // The wrong customer, receipt 0 or an existing reversal each give null.
            Assert.Null(Ledgers.VoidReversal(ledger, 5, "c2", t));
            Assert.Null(Ledgers.VoidReversal(ledger, 0, "c1", t));
            ledger.Add(back);
            Assert.Null(Ledgers.VoidReversal(ledger, 5, "c1", t));
            // 80 - 120 = -40.
            Assert.Equal(-40m, Ledgers.CustomerBalance(ledger, "c1"));

            var payables = new List<PayableEntry> { new PayableEntry { SupplierId = "s1", Amount = 500m }, new PayableEntry { Type = "PAYMENT", SupplierId = "s1", Amount = 200m },
                new PayableEntry { Type = "CREDIT", SupplierId = "s1", Amount = 50m }, new PayableEntry { SupplierId = "s2", Amount = 100m }, new PayableEntry { Type = "PAYMENT", SupplierId = "s2", Amount = 120m } };
            var owes = Ledgers.SupplierBalances(payables);
            // Entries without a type add, PAYMENT and CREDIT subtract: s1 500 - 200 - 50 = 250, s2
            // 100 - 120 = -20; the total counts only what is owed, so s2's -20 does not lower it.
            Assert.Equal((250m, -20m), (owes["s1"], owes["s2"]));
            Assert.Equal(250m, Ledgers.TotalOwedToSuppliers(payables));
        }

        [Fact]
        public void LinkNumbers_BlocksCountersDuplicatesClockAndReconcile()
        {
            Assert.Equal((32000000, 21000000, 2139000000), (LinkNumbers.BlockStart(3, 2), LinkNumbers.BlockStart(0, 1), LinkNumbers.BlockStart(213, 9)));
            int b = 32000000;
            // LastTakenInBlock ignores candidates outside the block and takes the largest inside
            // it, marking a repair; unreadable text with nothing in the block gives the block
            // start minus one.
            Assert.Equal((32000040, true), (LinkNumbers.LastTakenInBlock("32000010", new[] { 32000040, 5 }, b, out bool rep), rep));
            Assert.Equal((32999999, false), (LinkNumbers.LastTakenInBlock("32999999", null, b, out rep), rep));   // a full block is kept
            Assert.Equal((31999999, true), (LinkNumbers.LastTakenInBlock("x1", new[] { 33000001 }, b, out rep), rep));
            Assert.Equal(7, LinkNumbers.OfflineLastTaken("5", "9", new[] { 2000007, 3000009 }, 2));
            Assert.Equal(9, LinkNumbers.OfflineLastTaken("x", "9", null, 2));
            var now = new DateTime(2026, 12, 14, 10, 0, 0);
            Assert.True(LinkNumbers.UseLocalRange(now, now.AddMinutes(-5), now.AddSeconds(-10)));
            Assert.False(LinkNumbers.UseLocalRange(now, now.AddMinutes(-5), now.AddSeconds(-30)));

            Sale a = Stamped("SALE", 5, "CASH", "", 10m, "T1", 4), bare = Stamped("SALE", 5, "CASH", "", 10m, "", 0), v = Stamped("VOID", 5, "CASH", "", 10m, "", 0);
            // Missing keys stamped records by @till:seq and unstamped ones by receipt number and
            // kind, and returns the keys not found in the list given.
            Assert.Equal(new[] { "5:SALE", "5:VOID" }, LinkNumbers.Missing(new[] { a, bare, v }, new[] { "@T1:4", null }).Select(LinkNumbers.SaleKey).ToArray());
            // AlreadyBooked matches till and sequence and skips null entries; a stamp without a
            // sequence does not match.
            Assert.True(LinkIdempotency.AlreadyBooked(new[] { null, new Stamp { Till = "T1", Seq = 4 } }, a.Stamp));
            Assert.False(LinkIdempotency.AlreadyBooked(new[] { new Stamp { Till = "T1" } }, new Stamp { Till = "T1" }));

            var clock = new PeerClock();
            // Learn ignores a gap under a minute and keeps a 75-second gap, which Now then adds; a
            // zero peer time is refused.
            Assert.False(clock.Learn(1045, 1000));               // under a minute is no offset
            Assert.True(clock.Learn(1075, 1000));
            Assert.Equal(2075, clock.Now(2000));
            Assert.False(clock.Learn(0, 2000));

            // From starts two days before the given day; with no earlier point it goes 31 days
            // back.
            Assert.Equal(new DateTime(2026, 12, 8), LinkReconcile.From(new DateTime(2026, 12, 10, 15, 0, 0), now));
            Assert.Equal(new DateTime(2026, 11, 13), LinkReconcile.From(DateTime.MinValue, now));
            Assert.True(LinkReconcile.LegacyGap(new DateTime(2026, 12, 1), new DateTime(2026, 12, 5), now));
            a.Lines.Add(Line("B", 1.5m, 2m)); a.Paid = a.PaidCash = 13m;
            // The fingerprint includes the 1300 total in minor units, CASH, the line count 2 and
            // 2500 thousandths of quantity (1 + 1.5).
            Assert.Equal("SALE/5/1300/0/1300/CASH/1300/0/0/0/2/2500", LinkReconcile.Fingerprint(a));
            var c = LinkReconcile.Compare(new Dictionary<string, string> { { "@T1:4", "fpA" }, { "@T1:5", "fpB" }, { "@T1:6", "fpC" }, { "7:SALE", "x" } },
                new[] { "@T1:4|fpA", "@T1:4", "@T1:5|fpZ", "7:SALE", "7:SALE", "" });
            // Compare reports keys on file but not sent, keys sent twice with their count, and
            // keys whose fingerprint differs; a key sent without a fingerprint still counts as
            // seen.
            Assert.Equal(("@T1:6", 2, "@T1:5"), (string.Join(",", c.Missing), c.Twice["@T1:4"], string.Join(",", c.Differs)));
            Assert.Single(c.Twice);                              // unstamped keys are only looked for
        }

        [Fact]
        public void MktMath_ChannelPriceStockFeesAndPayout()
        {
            // Base uses the sale price only below list, the wholesale price when one is set, and
            // list otherwise.
            Assert.Equal((800L, 1000L, 700L, 1000L), (MktMath.Base(" Sale ", 1000, 800, 700), MktMath.Base("sale", 1000, 1200, 700), MktMath.Base("wholesale", 1000, 800, 700), MktMath.Base("wholesale", 1000, 800, 0)));
            // ChannelPrice adds a markup in hundredths of a percent and rounds up to the step:
            // 1000 + 12.5% = 1125, which becomes 1150 with step 50; a 200% cut stops at 0.
            Assert.Equal((1150L, 1125L, 900L, 0L), (MktMath.ChannelPrice(1000, 1250, 50), MktMath.ChannelPrice(1000, 1250, 1), MktMath.ChannelPrice(1000, -1000, 0), MktMath.ChannelPrice(1000, -20000, 0)));
            // Stock in thousandths is counted in whole units and never goes below zero: 2500 gives
            // 2, -500 gives 0.
            Assert.Equal((2L, 0L, 5L, 6L), (MktMath.Available(2500, true, 0, 0, 99), MktMath.Available(-500, true, 0, 0, 99), MktMath.Available(10000, true, 3, 2, 0), MktMath.Available(0, false, 1, -5, 7)));
            // Counts 3 apart exceed a tolerance of 2; counts 2 apart do not.
            Assert.True(MktMath.Mismatch(10, 13, 2));
            Assert.False(MktMath.Mismatch(10, 12, 2));

            // 100.00 sold at 15% + 2.00 fee, 14% VAT on the fee; a fee the channel reported wins, even 0.
            long fee = MktMath.Fee(10000, 1500, 200, -1), vat = MktMath.FeeVat(fee, 1400);
            // 15% of 100.00 plus 2.00 is a 17.00 fee, 14% VAT on it 2.38, payout 100.00 - 17.00 -
            // 2.38 = 80.62, a 17% commission.
            Assert.Equal((1700L, 238L, 8062L, 17.00m), (fee, vat, MktMath.Payout(10000, fee, vat), MktMath.CommissionPct(10000, fee)));
            // A reported fee of 0 or 3.33 replaces the computed one; 15% of 33.33 is 4.9995,
            // rounded to 5.00.
            Assert.Equal((0L, 333L, 500L), (MktMath.Fee(10000, 1500, 200, 0), MktMath.Fee(10000, 1500, 200, 333), MktMath.Fee(3333, 1500, 0, -1)));
            // A payout goes negative when fees exceed the sale.
            Assert.Equal(-1838L, MktMath.Payout(100, 1700, 238));
            // VatInside: 1000 x 14/114 = 122.8, rounded to 123; ShopUnitPrice with VAT inside
            // returns the net 10000.
            Assert.Equal((1400L, 123L, 10000L), (MktMath.VatInside(11400, 1400), MktMath.VatInside(1000, 1400), MktMath.ShopUnitPrice(11400, 1400, true)));

            // Scope names match regardless of case; a listed product id keeps a product out even
            // when its category is in, and with the final flag false a product is left out even
            // under "all".
            Assert.True(MktMath.Included("Categories", new[] { "c1" }, null, null, "p1", "c1", true));
            Assert.False(MktMath.Included("categories", new[] { "c1" }, null, new[] { "p1" }, "p1", "c1", true));
            Assert.False(MktMath.Included("all", null, null, null, "p1", "", false));
            // Gtin returns the code only when its check digit is valid and its length fits, ""
            // otherwise; GtinType names 13 digits ean and 12 upc.
            Assert.Equal(("4006381333931", "ean", "", ""), (MktMath.Gtin("4006381333931"), MktMath.GtinType("4006381333931"), MktMath.Gtin("4006381333932"), MktMath.Gtin("12345")));
            Assert.Equal("upc", MktMath.GtinType(MktMath.Gtin("036000291452")));
            // The fingerprint keeps field boundaries, so "ab" + "c" differs from "a" + "bc".
            Assert.NotEqual(MktMath.Fingerprint("ab", "c"), MktMath.Fingerprint("a", "bc"));
            var total = MktMath.Total(new[] { new MktMath.Row { Channel = "amz", Orders = 3, Sales = 10000, Returns = 1000, Fees = 1500, FeeVat = 210 }, new MktMath.Row { Channel = "noon", Orders = 1, Sales = 1 } });
            // Totals: net = 10001 sales - 1000 returns - 1500 fees - 210 fee VAT = 7291; average
            // 10001 / 4 orders = 2500; the channel is blank.
            Assert.Equal((4L, 7291L, 2500L, ""), (total.Orders, total.Net, total.Average, total.Channel));
        }

        [Fact]
        public void SaleTotals_AddUpThroughDiscountServiceAndVat()
        {
            Sale s = Cart();
            Assert.Equal(24.50m, s.Subtotal);
            Assert.Equal(22.05m, s.Net);
            Assert.Equal(2.21m, s.Service);          // 2.205 rounds away from zero
            Assert.Equal(3.40m, s.Vat);              // 24.26 x 14%
            Assert.Equal(27.66m, s.Total);
            // The bill discount is shared by line totals: 2.45 x 19/24.5 = 1.90 and 2.45 x
            // 5.5/24.5 = 0.55.
            Assert.Equal(new[] { 1.90m, 0.55m }, s.DiscountShares());
            // Line nets: 19.00 - 1.90 and 5.50 - 0.55.
            Assert.Equal(new[] { 17.10m, 4.95m }, s.LineNets());
            // TotalDiscount adds the 1.00 line discount to the 2.45 bill discount.
            Assert.Equal(3.45m, s.TotalDiscount);
            // VAT splits into goods and service parts that add up to exactly the rounded total.
            Assert.Equal(s.Vat, s.GoodsVat + s.ServiceVat);
            // VAT inside the price: 114.00 holds 14.00; a 10.00 bill discount over three equal
            // lines gives 3.33 + 3.33 and the largest (first) takes 3.34.
            Sale inc = new Sale { VatPercent = 14m, Discount = 10m };
            // Three equal 38.00 lines make 114.00 with VAT inside.
            for (int i = 0; i < 3; i++) inc.Lines.Add(Line("X" + i, 1m, 38m));
            Assert.Equal(new[] { 3.34m, 3.33m, 3.33m }, inc.DiscountShares());
            // 114 less 10 is 104, and the VAT inside it is 104 x 14/114 = 12.77.
            Assert.Equal(104m, inc.Total);
            Assert.Equal(12.77m, inc.Vat);
        }
    }
}
