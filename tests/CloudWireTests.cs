/*
 * Checks the mapping between the till's local model and the cloud's JSON wire form.
 * CloudBundle.Parse turns a downloaded bundle into products, users, categories, settings and a
 * subscription. CloudMap.SaleRequest and ReceiptToSale carry a sale out and back. KeepUntouched
 * merges a user's edit with the live cloud copy before ProductToJson writes it. On the wire,
 * prices are in hundredths and quantities in thousandths; the model holds both as decimals.
 */
using ZalteRio;
using Xunit;

namespace SolsaTec.Tests
{
    public class CloudWireTests
    {
        // The till's bundle as the cloud sends it.
        [Fact]
        public void BundleReadsCatalogueUsersAndPlan()
        {
            // The bundle is built to hit edge cases: products and categories out of order, a
            // deleted product, a product without stock, a category with an empty key, an invited
            // user and a lowercase country.
            string json = @"{""change_id"":42,
              ""products"":[{""id"":""p2"",""name"":""Tea"",""price"":1550,""stock"":2500,""ord"":2,""v"":7},
                            {""id"":""p1"",""name"":""Cola"",""price"":1000,""ord"":1,""v"":3},
                            {""id"":""p3"",""name"":""Gone"",""deleted"":true}],
              ""users"":[{""id"":""u1"",""name"":""Mona"",""role"":""owner""},
                         {""id"":""u2"",""name"":""Ali"",""role"":""cashier"",""status"":""invited""}],
              ""categories"":[{""key"":""drinks"",""ord"":2},{""key"":""food"",""ord"":1,""noprint"":true},{""key"":""""}],
              ""settings"":{""vat_pct"":14,""shop_name"":""Corner""},
              ""subscription"":{""status"":""readonly"",""plan"":""shop"",""country"":""eg""},
              ""device"":{""id"":""d1"",""branch"":""main""}}";
            CloudBundle b = CloudBundle.Parse(JsonText.Parse(json));

            Assert.Equal(42, b.ChangeId);
            // The deleted p3 is dropped and the rest are sorted by ord (p1 has 1, p2 has 2), not
            // by their place in the array.
            Assert.Equal(new[] { "p1", "p2" }, b.Products.ConvertAll(p => p.Id));
            // Wire price 1550 in hundredths reads as 15.50; stock 2500 in thousandths reads as
            // 2.5.
            Assert.Equal(15.50m, b.Products[1].Price);
            Assert.Equal(2.5m, b.Products[1].Stock);
            // The per-product v field is kept apart in Versions, keyed by product id.
            Assert.Equal(7, b.Versions["p2"]);
            // The cloud role owner maps to the local role admin.
            Assert.Equal("admin", b.Users[0].Role);
            // An invited user is loaded but is not active.
            Assert.False(b.Users[1].Active);
            // Categories sort by ord (food 1, drinks 2) and the empty key is dropped; a noprint
            // category stays in the list and is also listed apart.
            Assert.Equal(new[] { "food", "drinks" }, b.Categories);
            Assert.Equal(new[] { "food" }, b.NoPrintCategories);
            // Setting values become strings, so the number 14 reads as "14".
            Assert.Equal("14", b.Settings["vat_pct"]);
            // Status readonly sets ReadOnly and the country is upper-cased; the shop plan's
            // features include stock but not kitchen.
            Assert.True(b.Subscription.ReadOnly);
            Assert.Equal("EG", b.Subscription.Country);
            Assert.Contains("stock", b.Subscription.Features);
            Assert.DoesNotContain("kitchen", b.Subscription.Features);
            // The bundle has no shift key, so Shift stays null; the device id comes from the
            // nested device object.
            Assert.Null(b.Shift);
            Assert.Equal("d1", b.DeviceId);
        }

        // A sale goes to the wire and comes back as the same sale.
        [Fact]
        public void SaleRoundTripsThroughTheWire()
        {
            var s = new Sale { Tender = "CARD", Discount = 2m, Paid = 28m, PaidCard = 28m, CustomerId = "c1", VatPercent = 14m, Number = "A-7" };
            s.Lines.Add(new SaleLine { ProductId = "p1", Name = "Cola", Qty = 2m, Price = 10m, Cost = 6m });
            s.Lines.Add(new SaleLine { ProductId = "p2", Name = "Tea", Qty = 0.5m, Price = 20m, Discount = 1m, Promo = "x1" });
            var at = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);

            // The request is serialized and parsed again, so the checks run on the text that would
            // actually be sent.
            JsonObj req = CloudMap.SaleRequest(s, "sh1", at);
            var wire = JsonText.Parse(req.ToString());
            // Discount 2 goes out as 200 hundredths and quantity 0.5 as 500 thousandths.
            Assert.Equal(200, JsonText.Long(wire, "discount"));
            Assert.Equal(500, JsonText.Long(JsonText.Arr(wire, "lines")[1], "qty"));
            Assert.Equal("sh1", JsonText.Str(wire, "shift"));
            // A line with no promo leaves the key out rather than sending an empty value.
            Assert.False(JsonText.Has(JsonText.Arr(wire, "lines")[0], "promo"));

            // ReceiptToSale reads the same shape back, so tender, discount, VAT percent, number,
            // line quantities, promo and Total all match the original.
            Sale back = CloudMap.ReceiptToSale(wire);
            Assert.Equal("CARD", back.Tender);
            Assert.Equal(s.Discount, back.Discount);
            Assert.Equal(s.VatPercent, back.VatPercent);
            Assert.Equal("A-7", back.Number);
            Assert.Equal(2, back.Lines.Count);
            Assert.Equal(0.5m, back.Lines[1].Qty);
            Assert.Equal("x1", back.Lines[1].Promo);
            Assert.Equal(s.Total, back.Total);
        }

        // On a resend, the fields this user left alone take the newer Cloud values.
        [Fact]
        public void ResendKeepsAnotherUsersSortOrder()
        {
            var shown = new Product { Id = "p1", Name = "Cola", Price = 10m, Order = 1 };
            var saved = new Product { Id = "p1", Name = "Cola", Price = 12m, Order = 1 };
            var live = CloudMap.ProductFromJson(JsonText.Parse(@"{""id"":""p1"",""name"":""Cola"",""price"":1000,""ord"":5}"));
            // shown is what this user loaded, saved is their edit and live is the cloud's current
            // copy. Price changed from 10 to 12, so the edit keeps it. Order was left at 1, so it
            // takes the live ord of 5.
            CloudMap.KeepUntouched(saved, shown, live);
            var wire = JsonText.Parse(CloudMap.ProductToJson(saved, 0, false).ToString());
            Assert.Equal(5, JsonText.Long(wire, "ord"));
            Assert.Equal(1200, JsonText.Long(wire, "price"));
        }
    }
}
