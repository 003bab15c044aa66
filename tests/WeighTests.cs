/*
 * Tests for the weighing features. They cover reading cashier entries into quantities, building a
 * weighing config from shop-type templates and settings, blend and yield arithmetic, weighed-stock
 * reports, packet labels and scale barcodes, receipt shaping, in-store barcode generation,
 * expiry-ordered lots and write-offs. Values sent to the weighing screen are integers, with
 * quantities multiplied by 1000 and money by 100, and the wire assertions trace those scales. Lot
 * and expiry tests pin every date to the Today field, and they also put a FixedClock on Host.
 */
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    // WEIGH: weighing, labels, barcodes, lots, expiry. Money rounds by Host.Country (the default
    // Egypt pack, two minor digits), and lots/stock go through Host, so the class runs with Host.
    [Collection("Host")]
    public class WeighTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so resetting here and again in Dispose starts
        /// every test on a clean Host. No test's settings, clock, products, stock or lots carry
        /// into the next one.
        /// </summary>
        public WeighTests() { Host.Reset(); }
        public void Dispose() { Host.Reset(); }

        /// <summary>
        /// Reference day for lots, labels and the expiry board; every relative expiry in those
        /// tests is a day offset from it.
        /// </summary>
        static readonly DateTime Today = new DateTime(2026, 12, 14);

        /// <summary>
        /// Clock pinned at 9:00 on Today; UtcNow returns the same value as Now, so every clock
        /// reading lands on the same date.
        /// </summary>
        sealed class FixedClock : IClock
        {
            public DateTime Now { get { return WeighTests.Today.AddHours(9); } }
            public DateTime UtcNow { get { return Now; } }
            public DateTime Today { get { return Now.Date; } }
            public DateTimeOffset NowOffset { get { return new DateTimeOffset(Now); } }
        }

        /// <summary>
        /// By-weight product whose name equals its id; the barcode defaults to empty, which the
        /// label test uses to reach the no-PLU error.
        /// </summary>
        static Product Weighed(string id, string unit, decimal price, string barcode = "")
        {
            return new Product { Id = id, Name = id, Price = price, ByWeight = true, Unit = unit, Barcode = barcode };
        }

        /// <summary>
        /// Appends the EAN-13 check digit to a 12-digit body, so tests can write readable scale
        /// codes that still pass the reader's check.
        /// </summary>
        static string Ean(string twelve) { return twelve + ScaleLayouts.Ean13Check(twelve); }

        [Fact]
        public void WeighEntry_turns_cashier_words_into_quantities()
        {
            var coffee = Weighed("coffee", "kg", 400m);
            var piece = new WeighItem { Pid = "coffee", PieceBase = 250m };
            // Every entry in this test goes through Parse and then ForProduct, for coffee sold per
            // kg at 400 with a 250 g piece.
            Func<string, WeighLine> line = t => WeighEntry.ForProduct(WeighEntry.Parse(t), coffee, piece, 400m, null, "en");

            // 250 g becomes 0.25 in the product's kg unit.
            Assert.Equal(0.25m, line("250 g").Qty);
            Assert.Equal(0.25m, line("٢٥٠ جم").Qty);           // Arabic digits and unit
            // 2 lb is 907.18474 g, which comes out as 0.907 kg at three decimals.
            Assert.Equal(0.907m, line("2 lb").Qty);             // 2 × 453.59237 g
            var money = line("10 EGP");
            Assert.Equal(WeighAsk.MoneyKind, WeighEntry.Parse("10 EGP").Kind);
            // A money entry divides by the price: 10 / 400 = 0.025 kg.
            Assert.Equal(0.025m, money.Qty);
            Assert.Equal(10m, money.Label);                     // 0.025 × 400 gives the 10 back
            var pcs = line("3x");
            Assert.Equal(0.75m, pcs.Qty);                       // 3 pieces of 250 g
            // The piece count stays visible as a note on the line.
            Assert.Equal("[3 pcs]", pcs.Note);
            // A bare number is read in the product's own unit.
            Assert.Equal(1.5m, line("1.5").Qty);

            // With blank units, the expected values read the 1.2 gross as kg and the 150 tare as
            // grams, so the net is 1.2 − 0.15 = 1.05.
            var tared = WeighEntry.Tared(1.2m, "", 150m, "", "Jar", coffee, null, "en");
            Assert.Equal(1.05m, tared.Qty);
            Assert.Equal(1.2m, tared.Gross);
            Assert.Equal(0.15m, tared.Tare);
            // The note gives gross and tare to three decimals after the container name.
            Assert.Equal("[Jar: gross 1.200 kg - tare 0.150 kg]", tared.Note);

            // the code's own refusals
            Assert.Equal(WeighEntry.ErrUnit, line("3 l").Error);
            // Empty text is refused rather than read as zero.
            Assert.Equal(WeighEntry.ErrEmpty, line("").Error);
            // A bare 200000, read as kg, is refused as too much.
            Assert.Equal(WeighEntry.ErrTooMuch, line("200000").Error);
            // A 150 g tare against a 100 g gross is refused instead of giving a negative net.
            Assert.Equal(WeighEntry.ErrTareBig, WeighEntry.Tared(100m, "g", 150m, "g", "", coffee, null, "en").Error);
            var cup = new Product { Id = "cup", Price = 5m };
            // A money entry needs a product sold by weight, and the cup isn't one.
            Assert.Equal(WeighEntry.ErrNotWeighed, WeighEntry.ForProduct(WeighEntry.Parse("10 EGP"), cup, null, 5m, null, "en").Error);
            // A piece count on a plain product is just the item count, 3.
            Assert.Equal(3m, WeighEntry.ForProduct(WeighEntry.Parse("3x"), cup, null, 5m, null, "en").Qty);
        }

        [Fact]
        public void Shop_type_template_becomes_a_weighing_config()
        {
            // The roastery template yields setting rows that switch weighing on and record the
            // template name; cafe has no weighing profile and yields no rows.
            var rows = WeighTemplates.ShopTypeProfile("roastery", "en");
            Assert.Equal("1", rows["feat_weight"]);
            Assert.Equal("roastery", rows[WeighKeys.Template]);
            Assert.Empty(WeighTemplates.ShopTypeProfile("cafe", "en"));
            // As the assertions below read this item: pw is the piece base, life is the shelf days
            // and refill is a bar-separated size list.
            rows[WeighKeys.Items] = "{\"coffee\":{\"pw\":250,\"life\":30,\"refill\":\"0.25|0.5|0.25|-1\"}}";
            // The second layout has a one-digit prefix, a three-digit item and a five-digit value,
            // nine digits in all, where w's widths add to 12.
            rows[WeighKeys.Layouts] = "[{\"id\":\"w\",\"prefix\":\"21\",\"item\":5,\"value\":5,\"kind\":\"weight\"},"
                + "{\"id\":\"bad\",\"prefix\":\"2\",\"item\":3,\"value\":5}]";

            // The second argument gates the feature: the same rows with false give a config that
            // is off.
            var cfg = WeighConfig.From(rows, true);
            Assert.True(cfg.On);
            // The rows set no containers, so these four come from the roastery template.
            Assert.Equal(new[] { "bag250", "bag500", "bag1k", "tin" }, cfg.Containers.Select(c => c.Id));
            Assert.Equal(120m, WeighEntry.TareOf(cfg, "tin"));
            Assert.Equal(new[] { 0.25m, 0.5m }, cfg.Item("coffee").Refills);   // duplicate and negative dropped
            Assert.Equal(30, cfg.Item("coffee").ShelfDays);
            Assert.Equal("w", Assert.Single(cfg.Layouts).Id);                  // the 12-digit layout is dropped
            Assert.False(WeighConfig.From(rows, false).On);                    // the plan locks it

            // Round trip: ToSettings writes the config back to rows and From reads them again;
            // containers, piece base and label layout all survive.
            var again = WeighConfig.From(cfg.ToSettings(), true);
            Assert.Equal(4, again.Containers.Count);
            Assert.Equal(250m, again.Item("coffee").PieceBase);
            Assert.Equal("w", again.LabelLayout.Id);

            // The two older keys still yield one layout: prefix 22, a five-digit item, the price
            // kind and two decimals.
            var old = WeighConfig.From(new Dictionary<string, string> { { "scale_prefix", "22" }, { "scale_format", "price" } }, true);
            Assert.Equal(("22", 5, "price", 2), (old.Layouts[0].Prefix, old.Layouts[0].Item, old.Layouts[0].Kind, old.Layouts[0].Decimals));

            // FromHost reads the same keys from Host.Settings, so these values hold until the next
            // reset.
            Host.Settings.Set("feat_weight", "1");
            Host.Settings.Set(WeighKeys.Template, "spices");
            Assert.True(WeighConfig.FromHost().On);
            Assert.Equal("spices", WeighConfig.FromHost().Template);

            // Invalid returns null for an accepted value; otherwise it returns a short message
            // naming what is allowed.
            Assert.Null(WeighKeys.Invalid(WeighKeys.Template, "spices"));
            Assert.Equal("one of roastery, spices, sweets, fresh, perfume", WeighKeys.Invalid(WeighKeys.Template, "bakery"));
            Assert.Equal("a JSON array", WeighKeys.Invalid(WeighKeys.Units, "{}"));
            Assert.Equal("0 or 1", WeighKeys.Invalid(WeighKeys.BlendRecipe, "2"));
        }

        /// <summary>
        /// Shared perfumery setup built on the perfume template. It adds a fee product, a 30 ml
        /// bottle priced through product bot, a 95 g jar with no product, and oud and rose marked
        /// blendable, with rose given a piece base of 5. The product list is handed back through
        /// out.
        /// </summary>
        static WeighConfig Perfumery(out List<Product> products)
        {
            var rows = WeighTemplates.ShopTypeProfile("perfume", "en");
            rows[WeighKeys.BlendFee] = "fee";
            rows[WeighKeys.Containers] = "[{\"id\":\"b30\",\"name\":\"Bottle 30\",\"kind\":\"bottle\",\"tare\":45,\"pid\":\"bot\",\"cap\":30,\"cap_unit\":\"ml\"},"
                + "{\"id\":\"jar\",\"name\":\"Jar\",\"tare\":95}]";
            rows[WeighKeys.Items] = "{\"oud\":{\"blend\":true},\"rose\":{\"blend\":true,\"pw\":5}}";
            products = new List<Product> {
                Weighed("oud", "ml", 2.5m), Weighed("rose", "ml", 1.2m), Weighed("musk", "ml", 3m), Weighed("coffee", "kg", 400m),
                new Product { Id = "fee", Name = "Mixing fee", Price = 10m }, new Product { Id = "bot", Name = "Bottle", Price = 15m } };
            return WeighConfig.From(rows, true);
        }

        [Fact]
        public void Weighing_screen_gets_config_line_and_blend_json()
        {
            List<Product> products;
            var cfg = Perfumery(out products);
            // Config builds the screen's settings map, with quantities multiplied by 1000 and
            // money by 100.
            var conf = WeighWire.Config(cfg, products, p => p.Price, "en", false);
            var cont = (List<object>)conf["containers"];
            // Tare 45 × 1000.
            Assert.Equal(45000L, JsonText.Long(cont[0], "tare"));
            // The bottle's product price, 15.00 × 100.
            Assert.Equal(1500L, JsonText.Long(cont[0], "price"));
            // The jar names no product, so it carries no price.
            Assert.False(JsonText.Bool(cont[1], "priced"));
            // Only items flagged blend are listed; musk is a weighed oil without the flag, so it
            // is absent.
            Assert.Equal(new[] { "oud", "rose" }, ((List<object>)conf["blendables"]).Select(o => JsonText.Str(o, "pid")));
            Assert.Equal("tola-ml", JsonText.Str(((List<object>)conf["units"]).Last(), "code"));
            Assert.True((bool)conf["fee"]);
            // A default config sends only the off flag.
            Assert.Equal("{\"on\":false}", JsonText.Write(WeighWire.Config(new WeighConfig(), products, p => p.Price, "en", false)));

            // Coffee at 1.2 kg in the 95 g jar nets 1.2 − 0.095 = 1.105, sent as 1105 with gross
            // 1200 and tare 95.
            var line = WeighWire.LineJson(WeighWire.Line(products[3], cfg, Host.Country, "1.2 kg", "jar", 0m, 400m, "en"));
            Assert.Equal((1105L, 1200L, 95L, "Jar"), ((long)line["qty"], (long)line["gross"], (long)line["tare"], (string)line["container"]));
            // 20 EGP gives a label amount of 20.00, sent as 2000.
            Assert.Equal(2000L, WeighWire.LineJson(WeighWire.Line(products[3], cfg, Host.Country, "20 EGP", "", 0m, 400m, "en"))["label"]);
            // An unknown container id fails the line with the blend module's container error.
            Assert.Equal(Blends.ErrContainer, WeighWire.Line(products[3], cfg, Host.Country, "1", "nojar", 0m, 400m, "en").Error);

            // Wire values arrive scaled: size 30000 is 30 ml and pct 6000 is 60.00 percent.
            var ask = WeighWire.Ask(JsonText.Parse("{\"name\":\"Night\",\"no\":2,\"size\":30000,\"size_unit\":\"ml\",\"container\":\"b30\","
                + "\"parts\":[{\"pid\":\"oud\",\"pct\":6000},{\"pid\":\"rose\",\"pct\":4000}]}"));
            var built = Blends.Build(products, cfg, ask, "en");
            var json = WeighWire.BlendJson(products, cfg, ask, built, Blends.Total(products, built, p => p.Price), "en");
            Assert.Equal(8440L, json["total"]);      // 18 ml × 2.50 + 12 ml × 1.20 + fee 10 + bottle 15
            Assert.Equal(30000L, json["size"]);
            // The tag joins the blend number and name.
            Assert.Equal("[#2 Night]", json["tag"]);
            // The recipe lists each part in the size unit and leaves out the fee and the bottle.
            Assert.Equal("18 ml oud + 12 ml rose", json["recipe"]);
        }

        [Fact]
        public void Blends_build_tagged_lines_fee_and_formulas()
        {
            List<Product> products;
            var cfg = Perfumery(out products);
            var ask = new BlendAsk { Name = "Night", No = 2, Size = 30m, SizeUnit = "ml", Container = "b30",
                Parts = { new BlendPart { Pid = "oud", Percent = 60 }, new BlendPart { Pid = "rose", Percent = 40 } } };
            // 30 ml at 60/40 gives 18 ml of oud and 12 ml of rose. The fee product and the b30
            // bottle's product follow as one each, with their roles.
            var b = Blends.Build(products, cfg, ask, "en");
            Assert.True(b.Ok);
            Assert.Equal(new[] { "oud:18:part", "rose:12:part", "fee:1:fee", "bot:1:container" },
                b.Lines.Select(l => l.Pid + ":" + Fmt.Qty(l.Qty) + ":" + l.Role));
            // Every line carries the same tag, fee and container included, so the receipt can
            // group them.
            Assert.All(b.Lines, l => Assert.Equal("[#2 Night]", l.Note));
            // 45 + 14.40 + 10 + 15 = 84.40.
            Assert.Equal(84.4m, Blends.Total(products, b, p => p.Price));
            // Asks multiply each quantity by 1000, pieces included.
            Assert.Equal(new[] { 18000L, 12000L, 1000L, 1000L }, Blends.Asks(b).Select(a => a.Qty));

            // thirds: the rounding remainder goes to the last part so the cup is whole
            var thirds = Blends.Build(products, cfg, new BlendAsk { Size = 20m, SizeUnit = "ml", Fee = false, Parts = {
                new BlendPart { Pid = "oud", Percent = 33.33m }, new BlendPart { Pid = "rose", Percent = 33.33m },
                new BlendPart { Pid = "musk", Percent = 33.34m } } }, "en");
            // 20 × 33.33% = 6.666 twice, and the three parts add to exactly 20.
            Assert.Equal(new[] { 6.666m, 6.666m, 6.668m }, thirds.Lines.Select(l => l.Qty));

            // by amounts, a repeated part merges and a custom unit converts (tola-ml = 12 ml)
            var amounts = new BlendAsk { No = 0, Fee = false, Parts = { new BlendPart { Pid = "oud", Amount = 5, Unit = "ml" },
                new BlendPart { Pid = "musk", Amount = 0.5m, Unit = "tola-ml" }, new BlendPart { Pid = "oud", Amount = 2 } } };
            var m = Blends.Build(products, cfg, amounts, "en");
            // Oud 5 + 2 merges into 7, with the unitless part read in ml, and half a tola-ml is 6
            // ml. With the fee off, no extra lines appear.
            Assert.Equal(new[] { 7m, 6m }, m.Lines.Select(l => l.Qty));
            // The size is the 13 ml total; No 0 still gives the tag #1.
            Assert.Equal((13m, "ml", "[#1]"), (m.Size, m.SizeUnit, m.Tag));

            // a saved formula asked again at another size
            string err;
            // FromAsk saves the measured amounts, and For rescales them to 26 ml, twice the 13, as
            // blend number 4.
            var again = BlendFormula.FromAsk(amounts, "Mine", "", products, cfg.Units).For(26m, "ml", 4, cfg.Units, out err);
            // 7 and 6 double to 14 and 12.
            Assert.Equal(new[] { 14m, 12m }, Blends.Build(products, cfg, again, "en").Lines.Select(l => l.Qty));
            // A kg size for a formula measured in ml isn't converted; For reports ErrSize through
            // err.
            BlendFormula.FromAsk(ask, "Night", "c1", products, cfg.Units).For(1m, "kg", 3, cfg.Units, out err);
            Assert.Equal(Blends.ErrSize, err);

            var bad = Blends.Build(products, cfg, new BlendAsk { Size = 30, SizeUnit = "ml",
                Parts = { new BlendPart { Pid = "oud", Percent = 60 }, new BlendPart { Pid = "rose", Percent = 30 } } }, "en");
            // 60 + 30 = 90, and that sum is the error argument.
            Assert.Equal((Blends.ErrPercent, "90"), (bad.Error, bad.ErrorArg));
            // The fee product isn't weighed, so an amount of it has no unit to convert and fails.
            Assert.Equal(Blends.ErrUnit, Blends.Build(products, cfg, new BlendAsk { Parts = { new BlendPart { Pid = "fee", Amount = 1 } } }, "en").Error);
        }

        [Fact]
        public void Yield_batch_shares_the_carcass_cost_and_moves_stock()
        {
            // Lamb has 50 kg on hand at cost 300, chop already holds 2 at 400, mince counts in
            // grams and trim is a counted product.
            var products = new List<Product> {
                new Product { Id = "lamb", Name = "Lamb", Cost = 300m, ByWeight = true, Unit = "kg", Stock = 50 },
                new Product { Id = "leg", Name = "Leg", ByWeight = true, Unit = "kg" },
                new Product { Id = "chop", Name = "Chops", Cost = 400m, ByWeight = true, Unit = "kg", Stock = 2, Par = 5 },
                new Product { Id = "mince", Name = "Mince", ByWeight = true, Unit = "g" },
                new Product { Id = "trim", Name = "Trim pack" } };
            var cfg = new WeighConfig();
            // At 500 g a piece, 3 trim packs count as 1.5 kg in the mass balance.
            cfg.Items["trim"] = new WeighItem { Pid = "trim", PieceBase = 500 };   // count bridged to mass
            // Carcass mode balances outputs plus loss against the input, and the measured loss is
            // compared with DeclaredLoss.
            var ask = new YieldAsk { InPid = "lamb", InQty = 20, ExtraCost = 100, Carcass = true, DeclaredLoss = 2.95m, Outs = {
                new YieldOut { Pid = "leg", Qty = 6 }, new YieldOut { Pid = "chop", Qty = 4 },
                new YieldOut { Pid = "mince", Qty = 5500 }, new YieldOut { Pid = "trim", Qty = 3, Role = "byproduct" } } };

            // Apply writes its movements into this batch, and the checks below run after Commit.
            var batch = Host.Stock.Begin();
            var r = WeighBatches.Apply(products, cfg, ask, batch, WeighBatches.Reference("lamb", null), "u1");
            batch.Commit();
            Assert.True(r.Ok, r.Error);
            Assert.Equal(6100m, r.BatchCost);                                   // 20 × 300 + 100
            // Each basis is the output in kg: mince 5500 g is 5.5 and trim 3 × 0.5 is 1.5, so the
            // bases total 17.
            Assert.Equal(new[] { 6m, 4m, 5.5m, 1.5m }, r.Shares.Select(s => s.Basis));
            Assert.Equal(r.BatchCost, r.Shares.Sum(s => s.Cost));
            // A loss of 3 out of 20 is the 15 percent.
            Assert.Equal((3m, 15m, 0.05m), (r.LossQty, r.LossPercent, r.Gap));   // 20 - 17; 20 - 17 - 2.95
            var chop = r.Shares[1];
            // The new cost averages the 2 on hand at 400 with the 4 received at the chop share's
            // cost, over 6 units, rounded as money.
            Assert.Equal(Money.Round((2 * 400m + chop.Cost) / 6), products[2].Cost);    // weighted with the 2 on hand
            // Lamb falls 50 − 20 = 30, chop rises 2 + 4 = 6, and mince gains 5500 in its gram
            // unit.
            Assert.Equal((30m, 6m, 5500m), (products[0].Stock, products[2].Stock, products[3].Stock));
            var moves = ((MemoryStock)Host.Stock).Movements;
            // One outflow for lamb and one inflow for each of the four outputs.
            Assert.Equal(5, moves.Count);
            Assert.All(moves, m => Assert.Equal(("prepare", "process:lamb"), (m.Kind, m.Ref)));
            // CostWithout takes the batch's 4 back out of the 6 at the new cost, recovering the 2
            // at 400.
            Assert.Equal(400m, WeighBatches.CostWithout(6, products[2].Cost, 4, chop.Cost, chop.NewCost, 2, 400));
            // 4.33 matches (10 × 5 − 24) / 6, rounded as money.
            Assert.Equal(4.33m, WeighBatches.CostWithout(10, 5, 4, 24, 6, 0, 0));

            var short1 = new YieldAsk { InPid = "lamb", InQty = 20, Carcass = true, Outs = { new YieldOut { Pid = "leg", Qty = 10 } } };
            // A carcass of 20 with only 10 out leaves 10 unaccounted for, returned as the error
            // argument.
            Assert.Equal((WeighBatches.ErrBalance, "10"), (WeighBatches.Plan(products, cfg, short1).Error, WeighBatches.Plan(products, cfg, short1).ErrorArg));
            var gain = new YieldAsk { InPid = "lamb", InQty = 10, Outs = { new YieldOut { Pid = "leg", Qty = 8 }, new YieldOut { Pid = "chop", Qty = 3 } } };
            // 11 out from 10 in is a gain, refused unless allowed.
            Assert.Equal(WeighBatches.ErrGain, WeighBatches.Plan(products, cfg, gain).Error);
            gain.Alloc = "percent";
            gain.AllowGain = true; gain.Note = "brine";
            gain.Outs[0].Pct = 70; gain.Outs[1].Pct = 20;
            // Even with gain allowed, percent allocation needs 100; 70 + 20 fails and names 90%.
            Assert.Equal((WeighBatches.ErrAlloc, "90%"), (WeighBatches.Plan(products, cfg, gain).Error, WeighBatches.Plan(products, cfg, gain).ErrorArg));
        }

        [Fact]
        public void Weighed_stock_report_bulk_entry_and_refill_prices()
        {
            // Perfume units, two bottles (30 ml, and 0.1 l = 100 ml), and oud refill sizes of 50
            // and 12.
            var cfg = WeighConfig.From(new Dictionary<string, string> {
                { WeighKeys.Units, WeighTemplates.Settings("perfume", "en")[WeighKeys.Units] },
                { WeighKeys.Containers, "[{\"id\":\"b30\",\"pid\":\"bot30\",\"cap\":30,\"cap_unit\":\"ml\"},{\"id\":\"b100\",\"pid\":\"bot100\",\"cap\":0.1,\"cap_unit\":\"l\"}]" },
                { WeighKeys.Items, "{\"oud\":{\"refill\":\"50|12\"}}" } }, true);
            var products = new List<Product> {
                new Product { Id = "oud", Price = 2.5m, Cost = 1.5m, ByWeight = true, Unit = "ml", Stock = 1250, Par = 1000 },
                new Product { Id = "rice", Price = 40m, Cost = 30m, ByWeight = true, Unit = "kg", Stock = 23.5m, Par = 100, UnitsPerPack = 10 },
                new Product { Id = "saffron", Cost = 20m, ByWeight = true, Unit = "g", Stock = 500 },
                new Product { Id = "cup", Price = 5m, Stock = 10 },
                new Product { Id = "bot30", Price = 15m }, new Product { Id = "bot100", Price = 25m } };

            // Only weighed products get rows; the cup and the two bottles don't.
            var rows = WeighStock.Report(products, cfg, 25);
            Assert.Equal(new[] { "oud", "rice", "saffron" }, rows.Select(r => r.Product.Id));
            // 1250 ml shows as 1.25 l and is valued at 1250 × 1.5 = 1875; it is above par 1000, so
            // not low.
            Assert.Equal((1.25m, "l", 1875m, false), (rows[0].BaseQty, rows[0].BaseUnit, rows[0].Value, rows[0].Low));
            // With 10 kg packs, 23.5 kg is 2 packs and 3.5 loose.
            Assert.Equal((2m, 3.5m, true), (rows[1].Packs, rows[1].Loose, rows[1].Low));   // 23.5 of par 100
            decimal kg, litres, value;
            WeighStock.Totals(rows, out kg, out litres, out value);
            // The value adds 1875, 23.5 × 30 = 705 and 500 × 20 = 10000.
            Assert.Equal((24m, 1.25m, 12580m), (kg, litres, value));                       // 23.5 + 0.5 kg

            decimal q;
            // A sack is the 10 kg pack: 2 × 10 + 3.5 = 23.5.
            Assert.True(WeighStock.ParseBulk("2 sacks + 3.5 kg", products[1], cfg.Item("rice"), cfg.Units, out q));
            Assert.Equal(23.5m, q);
            // Parts can follow each other without a plus: 10 kg + 0.5 kg.
            Assert.True(WeighStock.ParseBulk("1 sack 500 g", products[1], null, cfg.Units, out q));
            Assert.Equal(10.5m, q);
            // Boxes is neither a known unit nor a pack, so it fails.
            Assert.False(WeighStock.ParseBulk("2 boxes", products[1], null, cfg.Units, out q));
            // Litres don't convert to a kg product.
            Assert.False(WeighStock.ParseBulk("3 l", products[1], null, cfg.Units, out q));

            // Each refill size is priced alone and again with every container large enough, adding
            // that container's product price.
            var refills = WeighStock.Refills(products, cfg, p => p.Price);
            // Sizes come smallest first: 12 ml × 2.50 = 30.0, plus 15 or 25 for the bottles. 50 ml
            // × 2.50 = 125.0 fits only the 100 ml bottle, giving 150.0.
            Assert.Equal(new[] { "12:30.0:b30=45.0,b100=55.0", "50:125.0:b100=150.0" },
                refills.Select(r => r.Size + ":" + r.Fill + ":" + string.Join(",", r.WithContainer.Select(kv => kv.Key.Id + "=" + kv.Value))));
        }

        [Fact]
        public void Packet_label_prints_net_price_and_a_code_that_scans_back()
        {
            var cheese = Weighed("cheese", "kg", 180m, "01234");
            var products = new List<Product> { cheese };
            var packed = new DateTime(2026, 12, 14, 10, 30, 0);
            // Weight preset: a one-digit prefix, a six-digit item and a five-digit value in grams.
            var weight = ScaleLayouts.Preset("w-1-6-5");
            // Five shelf days put best-before five days after packing.
            var w = WeighLabels.Build(cheese, new WeighItem { ShelfDays = 5 }, 0.755m, 180m, packed, weight, null, "en");
            Assert.True(w.Ok, w.Error);
            // 0.755 × 180 = 135.90.
            Assert.Equal(("0.755 kg", "180.00/kg", "135.90", 135.90m), (w.Net, w.UnitPrice, w.Total, w.Amount));
            // 2, PLU 001234, 00755 grams, then the check digit.
            Assert.Equal("2001234007559", w.Code);
            Assert.Equal(new DateTime(2026, 12, 19), w.BestBefore);
            Assert.Equal(new[] { "cheese", "Net 0.755 kg  180.00/kg", "Total 135.90 EGP", "Packed 2026-12-14", "Best before 2026-12-19" }, w.Lines);
            // Reading the code back with the same layout recovers the net weight.
            Assert.Equal(0.755m, ScaleLayouts.Read(products, w.Code, new[] { weight }, null, null).Qty);

            // Price preset: a two-digit prefix, a five-digit item and a five-digit amount.
            var price = ScaleLayouts.Preset("p-2-5-5");
            var wp = WeighLabels.Build(cheese, null, 0.755m, 180m, packed, price, null, "en");
            // 22, 01234, 13590, then the check digit.
            Assert.Equal("2201234135904", wp.Code);                  // the amount 135.90 in piastres
            var back = ScaleLayouts.Read(products, wp.Code, new[] { price }, p => p.Price, null);
            // The reader divides the amount by the price function's 180 to recover 0.755.
            Assert.Equal((135.9m, 0.755m), (back.Amount, back.Qty));
            // The JSON carries the amount multiplied by 100.
            Assert.Equal(135.90m, JsonText.Dec(JsonText.Parse(wp.ToJson().ToString()), "amount") / 100m);

            Assert.Equal(WeighEntry.ErrNotWeighed, WeighLabels.Build(new Product { Id = "b", Barcode = "4321" }, null, 1m, 5m, packed, weight, null, "en").Error);
            Assert.Equal(ScaleLayouts.ErrValue, WeighLabels.Build(cheese, null, 150m, 180m, packed, weight, null, "en").Error);   // 150 kg overflows 5 digits
            // The weight layout holds mass, so it has no field for an ml product.
            Assert.Equal(ScaleLayouts.ErrUnit, WeighLabels.Build(Weighed("oil", "ml", 2m, "777"), null, 100m, 2m, packed, weight, null, "en").Error);
            // With no barcode there is no PLU to put in the item field.
            Assert.Equal(WeighLabels.ErrNoPlu, WeighLabels.Build(Weighed("x", "kg", 2m), null, 1m, 2m, packed, weight, null, "en").Error);
        }

        [Fact]
        public void Receipt_collapses_a_blend_and_shows_measured_lines()
        {
            // The shared modifier that ties the blend's lines together on the receipt.
            var tag = Blends.Tag(2, "Night");
            var s = new Sale();
            s.Lines.Add(new SaleLine { ProductId = "oud", Name = "Oud oil", Qty = 18, Price = 2.5m, Unit = "ml", Modifiers = tag });
            // Rose's 1.40 discount carries into the collapsed line.
            s.Lines.Add(new SaleLine { ProductId = "rose", Name = "Rose oil", Qty = 12, Price = 1.2m, Unit = "ml", Modifiers = tag, Discount = 1.4m });
            s.Lines.Add(new SaleLine { ProductId = "fee", Name = "Mixing fee", Qty = 1, Price = 10m, Modifiers = tag });
            s.Lines.Add(new SaleLine { ProductId = "cheese", Name = "Cheese", Qty = 0.755m, Price = 180m, Unit = "kg" });
            // WithNotes puts the Dark modifier and the container note together in the line's
            // modifiers.
            s.Lines.Add(new SaleLine { ProductId = "coffee", Name = "Coffee", Qty = 1.05m, Price = 400m, Unit = "kg",
                Modifiers = WeighEntry.WithNotes("Dark", new List<string> { WeighEntry.Note("Jar: 1.2 - 0.15") }, "en") });
            s.Lines.Add(new SaleLine { ProductId = "cup", Name = "Cup", Qty = 2, Price = 5m });
            Assert.True(WeighReceipt.Applies(s, null));
            // One receipt item per sale line, as a plain receipt would have; Shape relies on that
            // one-to-one match.
            Func<List<ReceiptItem>> items = () => s.Lines.Select(l => new ReceiptItem { Name = l.Display, Qty = Fmt.Qty(l.Qty), Price = Fmt.Money(l.Price), Total = Fmt.Money(l.Total) }).ToList();

            var desk = items();
            WeighReceipt.Shape(s, desk, null, true, false, false, null, Fmt.Money);
            // The three tagged lines fold into one, leaving the blend, cheese, coffee and cup.
            Assert.Equal(4, desk.Count);
            // 45 + 14.40 + 10 = 69.40 before the 1.40 discount and 68.00 after; the size is 18 +
            // 12 = 30 ml.
            Assert.Equal(("Night (30 ml)", "1", "69.40", "68.00", "1.40"), (desk[0].Name, desk[0].Qty, desk[0].Price, desk[0].Total, desk[0].Discount));
            Assert.Equal("18 ml Oud oil + 12 ml Rose oil + Mixing fee", desk[0].Description);
            // Measured lines show the bare quantity and a price per unit.
            Assert.Equal(("0.755", "180.00/kg"), (desk[1].Qty, desk[1].Price));
            // The modifier joins the name and the note becomes the description.
            Assert.Equal(("Coffee (Dark)", "Jar: 1.2 - 0.15", "1.050"), (desk[2].Name, desk[2].Description, desk[2].Qty));
            // Plain items keep their quantity and price.
            Assert.Equal(("2", "5.00"), (desk[3].Qty, desk[3].Price));

            var till = items();
            // With the recipe off and the first flag false, the size leaves the name and goes to
            // Modifiers.
            WeighReceipt.Shape(s, till, new WeighConfig { BlendRecipe = false }, false, false, false, null, Fmt.Money);
            Assert.Equal(("Night", "30 ml"), (till[0].Name, till[0].Modifiers));
            // This form joins the modifier and the note with a dot.
            Assert.Equal("Dark · Jar: 1.2 - 0.15", till[2].Modifiers);

            var odd = items();
            odd.RemoveAt(0);
            WeighReceipt.Shape(s, odd, null, true, false, false, null, Fmt.Money);   // not one item a line: left alone
            Assert.Equal(5, odd.Count);
        }

        [Fact]
        public void Scale_barcodes_encode_and_read_by_layout()
        {
            // Cheese has PLU 01234, saffron sells in grams with PLU 555, bread isn't weighed and
            // full carries a 13-digit trade code.
            var products = new List<Product> { Weighed("cheese", "kg", 180m, "01234"), Weighed("saffron", "g", 30m, "555"),
                new Product { Id = "bread", Price = 5m, Barcode = "4321" }, new Product { Id = "full", Price = 5m, Barcode = "6221234567890" } };
            string err;
            var weight = ScaleLayouts.Preset("w-1-6-5");
            // 1.25 kg becomes 01250, and PLU 1234 pads to 001234.
            var code = ScaleLayouts.Encode(weight, "1234", 1.25m, out err);
            // 2 | 001234 | 01250 | check digit 8.
            Assert.Equal("2001234012508", code);
            var one = new[] { weight };
            Assert.Equal(("cheese", 1.25m), (ScaleLayouts.Read(products, code, one, null, null).Product.Id, ScaleLayouts.Read(products, code, one, null, null).Qty));
            Assert.Equal(1.25m * 1000, ScaleLayouts.Read(products, Ean("200055501250"), one, null, null).Qty);    // kg on the label, g product
            // Changing the last digit fails the EAN check.
            Assert.Equal(ScaleLayouts.ErrCheck, ScaleLayouts.Read(products, code.Substring(0, 12) + "9", one, null, null).Error);
            // PLU 9999 matches no product.
            Assert.Equal(ScaleLayouts.ErrItem, ScaleLayouts.Read(products, Ean("200999901250"), one, null, null).Error);
            // PLU 4321 is bread, which isn't sold by weight.
            Assert.Equal(ScaleLabel.ErrNotWeighed, ScaleLayouts.Read(products, Ean("200432101250"), one, null, null).Error);
            Assert.Null(ScaleLayouts.Read(products, "6221234567890", ScaleLayouts.Presets(), null, null));   // an item's own code
            // A generated in-store 29 code isn't read as a scale label either.
            Assert.Null(ScaleLayouts.Read(products, BarcodeGen.Make("29", 5), ScaleLayouts.Presets(), null, null));

            var pcd = ScaleLayouts.Preset("p-2-4-c-5");        // price check digit over the 5-digit value
            code = ScaleLayouts.Encode(pcd, "1234", 45.67m, out err);
            // 23, 1234, price check 5, amount 04567, EAN check 6.
            Assert.Equal("2312345045676", code);
            var lab = ScaleLayouts.Read(products, code, new[] { pcd }, p => p.Price, null);
            // 45.67 / 180 = 0.2537, kept as 0.254.
            Assert.Equal((45.67m, 0.254m), (lab.Amount, lab.Qty));
            // The same body with 6 in the price-check place fails that check rather than the EAN
            // one.
            Assert.Equal(ScaleLayouts.ErrPriceCheck, ScaleLayouts.Read(products, Ean("231234604567"), new[] { pcd }, null, null).Error);
            Assert.Equal(9, ScaleLayouts.PriceCheckDigit("1234"));
            // A seven-digit PLU doesn't fit the six-digit item field.
            Assert.Null(ScaleLayouts.Encode(weight, "1234567", 1m, out err));
            Assert.Equal(ScaleLayouts.ErrPlu, err);
            // Check returns the message key when the widths don't fit the code length.
            Assert.Equal("wgt_err_layout_length", new ScaleLayout { Item = 7 }.Check());

            decimal qty;
            // The older reader takes a prefix and a format and puts the quantity in qty.
            Assert.Equal("cheese", ProductRules.ParseScaleBarcode(products, Ean("200123401250"), "2", "weight", out qty).Id);
            Assert.Equal(1.25m, qty);
            Assert.Equal("cheese", ProductRules.ParseScaleBarcode(products, Ean("200123401000"), "2", "price", out qty).Id);
            Assert.Equal(0.056m, qty);                                   // 10.00 at 180.00 a kg
            // Bread isn't weighed, so this reader returns null, while ReadScaleLabel returns the
            // reason.
            Assert.Null(ProductRules.ParseScaleBarcode(products, Ean("200432101000"), "2", "price", out qty));
            Assert.Equal(ScaleLabel.ErrNotWeighed, ProductRules.ReadScaleLabel(products, Ean("200432101000"), "2", "price", -1m).Error);
            Assert.Null(ProductRules.ParseScaleBarcode(products, "2001234012500", "2", "weight", out qty));   // bad check digit
        }

        [Fact]
        public void Barcodes_validate_vary_and_draw_as_bars()
        {
            // The GS1 check holds for 13-, 8-, 12- and 14-digit codes.
            Assert.True(BarcodeCheck.IsValidGs1("4006381333931"));
            Assert.True(BarcodeCheck.IsValidGs1("96385074"));       // EAN-8
            Assert.True(BarcodeCheck.IsValidGs1("036000291452"));   // UPC-A
            Assert.True(BarcodeCheck.IsValidGs1("00036000291452")); // GTIN-14
            // A wrong check digit and a letter both fail.
            Assert.False(BarcodeCheck.IsValidGs1("4006381333932"));
            Assert.False(BarcodeCheck.IsValidGs1("40063813339a1"));
            // IsEan13 trims surrounding spaces, and a 12-digit UPC-A doesn't count.
            Assert.True(BarcodeGen.IsEan13(" 4006381333931 "));
            Assert.False(BarcodeGen.IsEan13("036000291452"));
            // Clashes holds when either prefix starts the other, as 29 under 2 and 291 under 29; a
            // non-digit prefix never clashes.
            Assert.True(BarcodeGen.Clashes("29", "2"));
            Assert.True(BarcodeGen.Clashes("29", "291"));
            Assert.False(BarcodeGen.Clashes("28", "29"));
            Assert.False(BarcodeGen.Clashes("29", "abc"));

            // A 12-digit code also gives its 13- and 14-digit zero-padded forms.
            Assert.Equal(new[] { "036000291452", "0036000291452", "00036000291452" }, Gtin.Variants("036000291452"));
            // An 8-digit code gives its 14-digit padding plus 12- and 13-digit expanded forms.
            Assert.Equal(new[] { "01234565", "00000001234565", "012345000065", "0012345000065" }, Gtin.Variants("01234565"));
            // Non-numeric input comes back unchanged as its only variant.
            Assert.Equal(new[] { "abc" }, Gtin.Variants("abc"));
            Assert.True(Gtin.IsTradeCode("4006381333931"));
            Assert.True(Gtin.IsInHouse(BarcodeGen.Make("29", 5)));

            var bits = Ean13.Bits("4006381333931");
            // EAN-13 has 95 modules: 3 guard, 42 left, 5 centre, 42 right, 3 guard.
            Assert.Equal(95, bits.Length);
            Assert.StartsWith("101" + "0001101", bits);              // guard, then 0 from the L set
            // Modules 45 to 49 are the centre guard.
            Assert.Equal("01010", bits.Substring(45, 5));
            Assert.Equal("4006381333931", Ean13.Decode(bits));
            // Flipping one module in the right half makes the decode fail and return null.
            Assert.Null(Ean13.Decode(bits.Substring(0, 60) + (bits[60] == '1' ? '0' : '1') + bits.Substring(61)));
            // Bits refuses a code with a wrong check digit.
            Assert.Throws<ArgumentException>(() => Ean13.Bits("4006381333932"));
        }

        [Fact]
        public void In_store_codes_avoid_scale_prefixes_and_taken_codes()
        {
            List<string> blocked;
            // With nothing taken, the first choice is 29.
            Assert.Equal("29", BarcodeGen.Pick(null, out blocked));
            // The test expects 27 here, with only 29 reported as blocked.
            Assert.Equal("27", BarcodeGen.Pick(new[] { "29", "281", " 28 ", "x" }, out blocked));
            Assert.Equal(new[] { "29" }, blocked);
            // A taken 2 covers every 2x prefix, so the pick moves to 04.
            Assert.Equal("04", BarcodeGen.Pick(new[] { "2" }, out blocked));
            // With 2 and 0 both taken, no prefix is left.
            Assert.Null(BarcodeGen.Pick(new[] { "2", "0" }, out blocked));
            Assert.Equal(new[] { "2" }, blocked);

            // 29, serial 5 padded to ten digits, then check digit 6.
            Assert.Equal("2900000000056", BarcodeGen.Make("29", 5));
            Assert.True(BarcodeGen.InGeneratedRange(BarcodeGen.Make("29", 5)));
            // Serial 100000 lies outside the generated range.
            Assert.False(BarcodeGen.InGeneratedRange(BarcodeGen.Make("29", 100000)));
            // A one-digit prefix is refused.
            Assert.Throws<ArgumentException>(() => BarcodeGen.Make("2", 1));

            // a already holds serial 4 under 28, and v1 names par as its parent.
            var products = new List<Product> { new Product { Id = "a", Barcode = BarcodeGen.Make("28", 4) }, new Product { Id = "b" },
                new Product { Id = "c" }, new Product { Id = "par" }, new Product { Id = "v1", Parent = "par", Barcode = "111" } };
            var missing = BarcodeGen.Missing(products);
            // Only b and c count as missing; par, named as v1's parent, is left out.
            Assert.Equal(new[] { "b", "c" }, missing.Select(p => p.Id));
            long seq = 2;
            // seq is the last serial used, and Assign steps it past codes already held.
            var made = BarcodeGen.Assign(products, missing, "28", ref seq);
            Assert.Equal(new[] { BarcodeGen.Make("28", 3), BarcodeGen.Make("28", 5) }, made);   // 4 is a's
            // seq ends on the last serial handed out, and b gets the first code.
            Assert.Equal((5L, made[0]), (seq, products[1].Barcode));
            // Next takes the following free serial, 6.
            Assert.Equal(BarcodeGen.Make("28", 6), BarcodeGen.Next("28", ref seq, BarcodeGen.Codes(products).Contains));
            long used;
            // Starting at 3 for 2 codes with a limit of 10: 3 to 5 are held, so 6 and 7.
            Assert.Equal(new[] { BarcodeGen.Make("28", 6), BarcodeGen.Make("28", 7) },
                BarcodeGen.FromBlock("28", 3, 10, 2, BarcodeGen.Codes(products).Contains, out used));
            Assert.Equal(7L, used);                                          // 3 to 5 taken, skipped
        }

        /// <summary>
        /// int.MinValue days means no expiry (DateTime.MinValue); every lot was received ten days
        /// before Today.
        /// </summary>
        static Lot NewLot(string id, string pid, decimal qty, int days)
        {
            return new Lot { Id = id, ProductId = pid, Qty = qty, Expiry = days == int.MinValue ? DateTime.MinValue : Today.AddDays(days), Time = Today.AddDays(-10) };
        }

        /// <summary>
        /// Renders a take plan as lot:qty, with - for loose stock outside any lot and x on an
        /// expired lot.
        /// </summary>
        static string Takes(List<LotTake> plan)
        {
            return string.Join(" ", plan.Select(t => (t.Lot == null ? "-" : t.Lot.Id) + ":" + Fmt.Qty(t.Qty) + (t.Expired ? "x" : "")));
        }

        [Fact]
        public void Lots_go_first_expiry_first_out_through_the_lot_book()
        {
            // L1 expired yesterday, L3 and L2 go off in 1 and 3 days, L4 has no expiry and L5 is
            // empty.
            var lots = new List<Lot> { NewLot("L1", "milk", 4, -1), NewLot("L2", "milk", 5, 3), NewLot("L3", "milk", 6, 1),
                NewLot("L4", "milk", 2, int.MinValue), NewLot("L5", "milk", 0, 0) };
            // Soonest expiry first with no expiry last; the empty L5 is left out.
            Assert.Equal("L1 L3 L2 L4", string.Join(" ", Lots.Of(lots, "milk", true).Select(l => l.Id)));
            // 8 comes from L3's 6, then 2 of L2; expired L1 is skipped.
            Assert.Equal("L3:6 L2:2", Takes(Lots.Plan(lots, 8, "", Today)));
            // The last argument is 3 loose: 6 + 5 + 2 + 3 + 4 expired makes 20.
            Assert.Equal("L3:6 L2:5 L4:2 -:3 L1:4x", Takes(Lots.Plan(lots, 20, "", Today, 3)));   // expired last, after loose stock
            Assert.Equal("L1:4x L3:1", Takes(Lots.Plan(lots, 5, "L1", Today)));                  // a picked lot goes first
            // Waste takes expired stock first, with the reason given padded and capitalised.
            Assert.Equal("L1:4x L3:2", Takes(Lots.WastePlan(lots, 6, " Expired ", Today, 1)));
            // The lots hold 4 + 5 + 6 + 2 = 17; the takes remove 7, expired L1 first, leaving 10.
            Assert.Equal("L1:4x L3:3", Takes(Lots.Trim(lots, 10, Today)));
            // Nothing to take gives an empty plan.
            Assert.Empty(Lots.Plan(lots, 0, "", Today));

            // Pins the Host clock to Today for LotBook, and switches the lots feature on.
            Host.Clock = new FixedClock();
            Host.Settings.Set(Lots.Feature, "1");
            var milk = new Product { Id = "milk", Name = "Milk", Price = 20, Cost = 12 };
            Host.Data.Products.Add(milk);
            var st = new Stamp { Till = "T1", Seq = 12 };
            // Lot a: 10 at 12, good for 2 more days, with a supplier, invoice and a stamp for till
            // T1, sequence 12.
            var a = LotBook.Receive(milk, 10, 12, Today.AddDays(2), new Supplier { Id = "S1", Name = "Dairy" }, "inv-9", "po1", Today.AddHours(-30), st, "u");
            // Receive books only the lot; stock moves separately through Host.Stock.
            Host.Stock.MoveStock(milk, 10, "receive", "r", "u");
            // Lot b is already expired.
            var b = LotBook.Receive(milk, 5, 11, Today.AddDays(-1), null, "", "", Today.AddHours(-50), st, "u");
            Host.Stock.MoveStock(milk, 5, "receive", "r", "u");
            // Stock is 10 + 5, and the product's expiry is the soonest lot's, b's.
            Assert.Equal((15m, 10m, Today.AddDays(-1)), (milk.Stock, milk.Par, milk.Expiry));
            // A fresh assignment picks a, the good lot.
            Assert.Equal(a.Id, LotBook.Assign(milk, 3, ""));

            var sale = new Sale { Lines = { new SaleLine { ProductId = "milk", Qty = 12 } } };
            // 12 exceeds a's 10, so the line is also flagged as drawing on an expired lot.
            LotBook.Assign(sale);
            Assert.Equal((a.Id, true), (sale.Lines[0].Lot, sale.Lines[0].ExpiredLot));
            // The stock move splits over the lots: 10 from a, then 2 from b.
            Host.Stock.MoveStock(milk, -12, "sale", "R-5", "u");
            // The waste of 1 comes from b, leaving 2.
            Host.Stock.MoveStock(milk, -1, "waste", Waste.Reference("expired", ""), "u");
            Assert.Equal((0m, 2m, 2m), (a.Qty, b.Qty, milk.Stock));
            var moves = ((MemoryLots)Host.Lots).Moves;
            // The receive reference joins the stamp's sequence and the supplier id.
            Assert.Equal("receiving#12 supplier:S1", moves[0].Ref);
            Assert.Equal(new[] { "receive:10", "receive:5", "sale:-10", "sale:-2", "waste:-1" }, moves.Select(m => m.Kind + ":" + Fmt.Qty(m.Delta)));
            // An unknown lot id yields an empty result.
            Assert.Equal("", LotBook.OnMove(milk, 3, "sale", "x", "u", "no-such-lot", null));

            var s1 = new Sale { Number = "R-1", Till = "T1", Time = Today.AddHours(10), Lines = { new SaleLine { Name = "Milk", Qty = 2, ExpiredLot = true, Lot = b.Id } } };
            // s2 is the earlier sale, so it comes first in the result.
            var s2 = new Sale { Number = "R-2", Till = "T1", Time = Today.AddHours(9), Lines = { new SaleLine { Name = "Milk", Qty = 1, ExpiredLot = true, Lot = "gone" } } };
            // The R-2 void on T1 matches s2; the R-1 void on T2 doesn't match s1's till.
            var sold = Lots.ExpiredSales(new[] { s1, s2, new Sale { Kind = "VOID", Number = "R-2", Till = "T1" }, new Sale { Kind = "VOID", Number = "R-1", Till = "T2" } },
                Host.Lots.Lots);
            // A known lot shows its expiry date; an unknown id stays as given.
            Assert.Equal(new[] { "R-2:gone:True", "R-1:2026-12-13:False" }, sold.Select(e => e.Receipt + ":" + e.Lot + ":" + e.Voided));
        }

        [Fact]
        public void Expiry_board_marks_down_returns_and_writes_off()
        {
            var products = new List<Product> {
                new Product { Id = "milk", Name = "Milk", Category = "Dairy", Price = 20m, Cost = 12m, Stock = 25, Par = 10 },
                new Product { Id = "yog", Name = "Yogurt", Category = "Dairy", Price = 2.49m, Cost = 1m },
                new Product { Id = "bread", Name = "Bread", Category = "Bakery", Price = 5m, Cost = 2m } };
            // m0 to m2 get supplier S1 below, and nx has no expiry.
            var lots = new List<Lot> { NewLot("m1", "milk", 10, 2), NewLot("m2", "milk", 8, 5), NewLot("m0", "milk", 3, -2),
                NewLot("y1", "yog", 2.3m, 1), NewLot("b1", "bread", 5, 40), NewLot("nx", "milk", 4, int.MinValue) };
            // Only m1 has its own unit cost.
            lots[0].UnitCost = 11;
            foreach (var l in lots.Take(3)) l.SupplierId = "S1";
            // Markdown tiers of 50% at 2 days and 30% at 7; supplier S1 takes returns within 3
            // days for credit; Bakery watches 60 days out.
            var s = RstSettings.From(new Dictionary<string, string> { { "rst_xp_md", "2:50,7:30" }, { "rst_s:S1", "ret=3;rmode=credit" }, { "rst_c:Bakery", "watch=60" } });
            // Daily sales rates; bread has none.
            var rates = new Dictionary<string, decimal> { { "milk", 4m }, { "yog", 0.5m } };
            // m1 already has a 30% expiry cut, rstmd-old points at a lot that doesn't exist, and
            // summer isn't an expiry promotion.
            var existing = new List<Promotion> {
                new Promotion { Id = "rstmd-m1", Name = "-30%", Mark = "expiry", Value = 30, Lots = { "m1" }, End = Today.AddDays(2) },
                new Promotion { Id = "rstmd-old", Name = "-50%", Mark = "expiry", Value = 50, Lots = { "gone" }, End = Today.AddDays(1) },
                new Promotion { Id = "summer", Name = "Summer", Value = 10 } };

            var board = ExpiryMath.Board(lots, products, rates, existing, s, Today, false);
            // Ordered by expiry, with nx absent.
            Assert.Equal(new[] { "m0", "y1", "m1", "m2", "b1" }, board.Select(r => r.LotId));
            // Sales count rate × (days to expiry + 1): m1 gets 4 × 3 = 12 ≥ 10, m2 then 4 × 6 − 10
            // = 14 ≥ 8, and yogurt 0.5 × 2 = 1 of its 2.3.
            Assert.Equal(new[] { "0/3", "1/1.3", "10/0", "8/0", "0/5" }, board.Select(r => Fmt.Qty(r.WillSell) + "/" + r.LeftOver));
            // Yogurt is due the 50% tier.
            Assert.Equal((50m, 1.24m), (board[1].DuePct, board[1].NewPrice));    // 2.49 less 1.25
            // m1 stays on its 30%: 20 × 0.7 = 14; its value is 10 × lot cost 11 = 110.
            Assert.Equal((30m, 14m, 110m), (board[2].OnPct, board[2].NewPrice, board[2].Value));
            Assert.Equal(96m, board[3].Value);                                   // no lot cost: the product's 12
            // 100 milk going off in 2 days sell only 12; the 20 behind them still sell 4 a day after that.
            var glut = ExpiryMath.Board(new List<Lot> { NewLot("g1", "milk", 100, 2), NewLot("g2", "milk", 20, 6) }, products, rates, null, s, Today, true);
            // g1 sells 4 × 3 = 12 of 100; g2 sells 4 × 7 − 12 = 16 of 20.
            Assert.Equal(new[] { "12/88", "16/4" }, glut.Select(r => Fmt.Qty(r.WillSell) + "/" + r.LeftOver));

            var wanted = ExpiryMath.Wanted(board);
            // Only y1 needs a new cut.
            Assert.Equal("y1", Assert.Single(wanted).LotId);
            // Open lot ids tell which promotions still point at live stock, and the lambda names
            // each cut.
            var sync = ExpiryMath.Sync(existing, wanted, new HashSet<string>(lots.Where(l => l.Open).Select(l => l.Id)), Today, p => "-" + Fmt.Qty(p) + "%");
            var put = Assert.Single(sync.Put);
            // The new cut ends on yogurt's expiry day.
            Assert.Equal(("rstmd-y1", 50m, Today.AddDays(1), "-50%"), (put.Id, put.Value, put.End, put.Name));
            Assert.Equal(new[] { "rstmd-m1", "rstmd-old" }, sync.Delete);   // m1 sells in time: its cut is retired
            // Yogurt's 2.3 needs 3 labels, and milk labels the 10 of m1.
            Assert.Equal(new[] { "Yogurt:3", "Milk:10" }, ExpiryMath.Labels(board, false).Select(l => l.Name + ":" + l.Count));
            // Inside S1's 3-day window are m0 and m1, but not m2 at 5 days.
            Assert.Equal(new[] { "m0", "m1" }, ExpiryMath.Returnable(board, s, "S1").Select(r => r.LotId));

            Host.Settings.Set(Lots.Feature, "1");
            Host.Data.Products.AddRange(products);
            Host.Lots.Lots.AddRange(lots);
            // 3 × the product's cost of 12 = 36.
            Assert.Equal(36m, ExpiryMath.Post(products[0], lots[2], 5, ExpiryMath.WriteOffRef(""), "u"));   // capped at the lot's 3
            // One unit back, valued at m1's own 11.
            Assert.Equal(11m, ExpiryMath.Post(products[0], lots[0], 1, ExpiryMath.ReturnRef("S 1", "credit", ""), "u"));
            // 25 − 3 − 1 = 21.
            Assert.Equal((0m, 9m, 21m), (lots[2].Qty, lots[0].Qty, products[0].Stock));

            var lines = ((MemoryStock)Host.Stock).Movements
                .Select(m => ExpiryMath.WasteLine(m.ProductId, Today, m.Delta, m.Kind, m.Ref, products, pid => "S9", id => "Sup " + id)).ToList();
            lines.Add(ExpiryMath.WasteLine("bread", Today.AddMonths(-1), -2, "waste", Waste.Reference("spoiled", "mould"), products, null, null));
            lines.Add(ExpiryMath.WasteLine("bread", Today, 2, "waste", "x", products, null, null));   // an inflow: no line
            var rep = ExpiryMath.Report(lines);
            // Written off is 36 + bread's 2 × 2 = 40, and the report values the return at 12.
            Assert.Equal((40m, 12m, 3), (rep.WrittenOff, rep.Returned, rep.Lines.Count));
            Assert.Equal(new[] { "Dairy:36:12", "Bakery:4:0" }, rep.ByCategory.Select(g => g.Key + ":" + g.WrittenOff + ":" + g.Returned));
            Assert.Equal(new[] { "S9", "", "S1" }, rep.BySupplier.Select(g => g.Key));
            // Months sort ascending, so last month's bread comes first.
            Assert.Equal(new[] { "2026-11", "2026-12" }, rep.ByMonth.Select(g => g.Key));
        }

        [Fact]
        public void Waste_write_off_is_checked_and_referenced()
        {
            // An empty string means the write-off is valid.
            Assert.Equal("", Waste.Validate(2m, "spoiled"));
            Assert.Equal("", Waste.Validate(1m, " Expired "));
            Assert.Equal("", Waste.Validate(0.5m, "shrinkage"));          // a weighed-waste reason
            Assert.Equal(Waste.ErrBadQty, Waste.Validate(0m, "spoiled"));
            Assert.Equal(Waste.ErrBadReason, Waste.Validate(1m, "stolen"));
            Assert.Equal(Waste.ErrBadReason, Waste.Validate(1m, null));

            var r = Waste.Reference("Spoiled", "fell\toff shelf");
            // The reason is lowercased, the tab becomes a space, and the result follows the waste:
            // prefix.
            Assert.Equal("waste:spoiled fell off shelf", r);
            var m = new Movement { Kind = "waste", Ref = r };
            Assert.Equal(("spoiled", "spoiled", "fell off shelf"), (Waste.ReasonOfRef(r), Waste.ReasonOf(m), Waste.NoteOf(m)));
            // A blank note leaves just the trimmed reason.
            Assert.Equal("waste:dropped", Waste.Reference(" dropped ", ""));
            // A waste move whose reference lacks the prefix counts as Other.
            Assert.Equal(Waste.Other, Waste.ReasonOf(new Movement { Kind = "waste", Ref = "R-5" }));
            // A move that isn't waste has no reason.
            Assert.Equal("", Waste.ReasonOf(new Movement { Kind = "sale", Ref = r }));
            Assert.Equal("", Waste.ReasonOfRef("R-5"));
            // An unknown reason is labelled Other.
            Assert.Equal(("Other", "Spoiled", "Shrinkage"), (Waste.Label("weird"), Waste.Label("spoiled"), Waste.Label("shrinkage")));
        }
    }
}
