/*
 * Checks the shop's stock and purchasing arithmetic against figures worked by hand. Covered here:
 * ledger lines, stock-take sessions, reorder plans and their settings, cost blending, purchase
 * orders and supplier replies, purchase requests, quote comparison, scorecards, three-way invoice
 * matching, the invoice desk, payables ageing, prepared batches, and warehouse figures and
 * transfers. Each fact builds its products and inputs in memory, calls static helpers, and
 * compares every result with a hand-worked value. Most long amounts are money in hundredths (1500
 * is 15.00) and quantities in thousandths (20000 is 20 units). Facts that write through Host.Stock
 * reset it before and after, and the "Host" collection keeps xUnit from running them in parallel
 * with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    // Stock (cost rise, slow stock and moves between branches are in ShopLogicTests). Figures in the comments are worked by hand.
    [Collection("Host")]
    public class StockTests
    {
        /// <summary>
        /// A fixed two-hour offset for every timestamp, so written times end in "+02:00" as the
        /// ledger assertion expects.
        /// </summary>
        static readonly TimeSpan Cairo = TimeSpan.FromHours(2);

        // Moves -> TSV lines -> parsed back; sums, mismatches and the repair lines.
        [Fact]
        public void Ledger_LinesParseBackAndRepairMismatches()
        {
            // Stock here is the recorded figure compared with the ledger sums: Tea says 10 while
            // its moves add up to 11, so it is the one mismatch; Rice agrees at 4.5.
            var tea = new Product { Id = "p1", Name = "Tea", Stock = 10, Par = 5 };
            var rice = new Product { Id = "p2", Name = "Rice", Stock = 4.5m, Par = 2 };
            // Stands in for a ledger file. It holds a comment line and five written moves, two of
            // them with an unset Stamp and one for an id no product has. It also holds a
            // hand-written six-field line that stops after the stock-after value, and a two-field
            // line too short to read.
            var raw = new List<string>
            {
                "# header",
                StockMoves.Line(Stamps.Make("T1", 1, new DateTimeOffset(2024, 3, 2, 10, 0, 0, Cairo)), "p1", 12, 12, StockMoves.Opening, "first", ""),
                StockMoves.Line(Stamps.Make("T1", 2, new DateTimeOffset(2024, 3, 20, 10, 0, 0, Cairo)), "p1", -2, 10, StockMoves.Sale, "receipt:1", "ann"),
                StockMoves.Line(Stamps.Make("T1", 3, new DateTimeOffset(2024, 4, 1, 10, 0, 0, Cairo)), "p2", 5, 5, StockMoves.Receive, "po:1", "bob"),
                StockMoves.Line(new Stamp(), "p2", -0.5m, 4.5m, StockMoves.Sale, "receipt:2", "ann"),
                StockMoves.Line(new Stamp(), "gone", 3, 3, StockMoves.Receive, "po:2", "ann"),
                "T1\t5\t2024-04-02T10:00:00+02:00\tp1\t1\t11",     // an old line that ends after "after"
                "short\tline"
            };
            // Line writes tab-separated fields in this order: terminal, sequence, ISO time with
            // offset, product, delta, stock after, kind, reference and user, then CRLF.
            Assert.Equal("T1\t2\t2024-03-20T10:00:00+02:00\tp1\t-2\t10\tsale\treceipt:1\tann\r\n", raw[2]);
            // Month keys a time by its local year and month, with a dash between them.
            Assert.Equal("2024-04", StockMoves.Month(new DateTimeOffset(2024, 4, 1, 10, 0, 0, Cairo)));

            // CRLF is trimmed first, as it would be when a file is read line by line, so the last
            // field parses cleanly.
            var moves = StockMoves.ParseAll(raw.Select(l => l.TrimEnd('\r', '\n')));
            // Eight raw lines less the comment and the short line leave six; the six-field line is
            // kept.
            Assert.Equal(6, moves.Count);                                   // comment and short line dropped
            // moves[3] is the unstamped rice sale; its delta keeps the minus sign, and IsSet is
            // false for a default Stamp.
            Assert.Equal(0.5m, -moves[3].Delta);
            Assert.False(moves[3].Stamp.IsSet);
            // The six-field line has no kind column, so Kind reads back as an empty string rather
            // than null.
            Assert.Equal("", moves[5].Kind);
            // Sums adds deltas per product over every parsed move, stamped or not, including the
            // unknown id; n is the number of moves it summed.
            int n; var sums = StockMoves.Sums(moves, out n);
            Assert.Equal(6, n);
            Assert.Equal(11m, sums["p1"]);                                  // 12 - 2 + 1
            Assert.Equal(4.5m, sums["p2"]);

            // Each snapshot pair is a product and its recorded stock. "gone" has a sum but no
            // snapshot entry, and only the Tea row is reported, so a sum without a product yields
            // no mismatch text.
            var snap = new[] { new KeyValuePair<Product, decimal>(tea, 10), new KeyValuePair<Product, decimal>(rice, 4.5m) };
            Assert.Equal(new[] { "p1 Tea: stock 10, movements add up to 11 (difference -1)" }, StockMoves.Mismatches(snap, sums));
            // For each product off its sum, a repair line carries delta = stock − sum and After =
            // stock. Tea gets 10 − 11 = −1, Rice equal at 4.5 gets none, and the orphaned "gone"
            // sum is cancelled by −3 with a note added to the reference.
            var fix = StockMoves.ReconcileLines(new[] { tea, rice }, sums, StockMoves.Edit, "fix", "me");
            Assert.Equal(2, fix.Count);
            Assert.Equal(("p1", -1m, 10m), (fix[0].ProductId, fix[0].Delta, fix[0].After));
            Assert.Equal(("gone", -3m, "fix (not in the list any more)"), (fix[1].ProductId, fix[1].Delta, fix[1].Ref));
            // p1 already has an opening line; rice gets one for the gap, which is nothing.
            var open = StockMoves.OpeningLines(new[] { tea, rice }, moves);
            Assert.Equal("p2", open.Single().ProductId);
            // A zero-delta opening line is still produced, so every product lacking an Opening
            // move ends up with one.
            Assert.Equal(0m, open[0].Delta);
        }

        // A session of counts -> one batch of stock-take moves and the variance text.
        [Fact]
        public void StockTake_CountsBecomeOneBatchOfMoves()
        {
            // Host.Stock is shared state; resetting it first means the movement list holds only
            // this test's moves, and the finally block resets it for whoever runs next.
            Host.Reset();
            try
            {
                var now = new DateTime(2024, 4, 30, 18, 0, 0);
                var tea = new Product { Id = "p1", Name = "Tea", Stock = 10, Cost = 2m, Par = 5 };
                var rice = new Product { Id = "p2", Name = "Rice", Stock = 4.5m, Cost = 3m, Par = 2 };
                var oil = new Product { Id = "p3", Name = "Oil", Stock = 6, Cost = 10m, Par = 3 };
                // Salt has no Par, and the assertions below leave it untouched even when uncounted
                // products are zeroed.
                var salt = new Product { Id = "p4", Name = "Salt", Stock = 2, Cost = 1m };        // not tracked
                // A session is a list of text lines: a start line with time, user and note, then
                // count lines. Rice's count passes the stock seen at counting time (frozen), and
                // Oil's count is cancelled by a later uncount line.
                var session = new[]
                {
                    StockTakeMath.StartLine(now, "ann", "month end"),
                    StockTakeMath.CountLine("p1", 7, now, "ann"),
                    StockTakeMath.CountLine("p2", 4, now, "bob", 4.5m),                         // frozen at 4.5
                    StockTakeMath.CountLine("p3", 1, now, "bob"),
                    StockTakeMath.UncountLine("p3", now, "bob")
                }.Select(l => l.TrimEnd('\r', '\n')).ToList();
                // Info reads the start line back with the time formatted as year-month-day and
                // 24-hour time.
                Assert.Equal(new[] { "2024-04-30 18:00:00", "ann", "month end" }, StockTakeMath.Info(session));

                // Lines yields one entry per product in list order. Tea and Rice have counts;
                // Oil's uncount removed its count and Salt was never counted.
                var lines = StockTakeMath.Lines(new List<Product> { tea, rice, oil, salt }, session);
                Assert.Equal(new[] { true, true, false, false }, lines.Select(l => l.HasCount));
                Assert.True(lines[1].Frozen);
                // Moving stock after a frozen count shows how the frozen figure is used. Counted 4
                // against frozen 4.5 is −0.5, applied to the current 4, which gives the 3.5
                // asserted below.
                rice.Stock = 4;                                                  // half a kilo sold after the count
                string done;
                // With the flag true, tracked products left uncounted are zeroed (Oil 6 → 0). The
                // done id is built from the given local time, and the stamp's sequence 9 ends each
                // move reference.
                var r = StockTakeMath.Apply(lines, "ann", true, Stamps.Make("T1", 9, new DateTimeOffset(now, Cairo)), now, out done);

                Assert.Equal("done-20240430-180000", done);
                // Counted 3 includes the zeroed Oil alongside Tea and Rice; all three changed, and
                // Salt takes no part.
                Assert.Equal((3, 3, 1), (r.Counted, r.Changed, r.Zeroed));     // oil zeroed, salt untracked
                Assert.Equal(-67.5m, r.ValueDiff);                               // -3*2 - 0.5*3 - 6*10
                Assert.Equal((7m, 3.5m, 0m, 2m), (tea.Stock, rice.Stock, oil.Stock, salt.Stock));
                // The moves land in the in-memory stock store in product order; their deltas are
                // count − base per product (7 − 10, −0.5, 0 − 6).
                var moves = ((MemoryStock)Host.Stock).Movements;
                Assert.Equal(new[] { -3m, -0.5m, -6m }, moves.Select(m => m.Delta));
                Assert.All(moves, m => Assert.Equal("stocktake:done-20240430-180000#9", m.Ref));
                // Variance rows are tab-separated: id, name, stock before, counted, difference,
                // unit cost to two decimals, value of the difference, user.
                Assert.Contains("p3\tOil\t6\t0\t-6\t10.00\t-60.00\tann", r.VarianceText);

                // A count that is not frozen is weighed against the stock when applied: one tea came back since.
                var again = StockTakeMath.Lines(new List<Product> { tea }, new[] { StockTakeMath.CountLine("p1", 6, now, "ann").TrimEnd('\r', '\n') });
                // Stock rises to 8 after the count of 6, so the unfrozen count is measured against
                // 8, not 10.
                tea.Stock = 8;
                // With the flag false nothing is zeroed; Tea is simply set to the counted 6.
                var r2 = StockTakeMath.Apply(again, "ann", false, Stamps.Make("T1", 10, new DateTimeOffset(now, Cairo)), now, out done);
                Assert.Equal((-4m, 6m), (r2.ValueDiff, tea.Stock));                // (6 - 8) * 2
                // The variance row shows the current 8 as the before figure, confirming the
                // unfrozen base.
                Assert.Contains("p1\tTea\t8\t6\t-2\t", r2.VarianceText);
            }
            finally { Host.Reset(); }
        }

        // Two months of sales: tea sells 4 a day, rice 1 a day with two weeks out of stock.
        static Dictionary<string, RstHistory> TwoMonths(DateTime today)
        {
            // One sale move per day from the first day of the window up to, but not including,
            // today.
            var moves = new List<RstMove>();
            for (var d = new DateTime(2024, 3, 1); d < today; d = d.AddDays(1))
            {
                // Tea sells 4 every day, stamped mid-morning so each sale falls on its own day.
                moves.Add(new RstMove("p1", d.AddHours(9), -4, "sale"));
                // Rice sells 1 a day except for a fourteen-day gap, which the history reports as
                // out-of-stock days.
                if (d <= new DateTime(2024, 4, 10) || d >= new DateTime(2024, 4, 25)) moves.Add(new RstMove("p2", d, -1, "sale"));
            }
            // A rice delivery on the day sales resume; receipts are stock in, not usage.
            moves.Add(new RstMove("p2", new DateTime(2024, 4, 25), 9, "receive"));
            // A return of 2 on a day Tea sold 4 leaves 2 used that day, while the 50 received the
            // same day is not counted as use.
            moves.Add(new RstMove("p1", new DateTime(2024, 4, 3), 2, "return"));
            moves.Add(new RstMove("p1", new DateTime(2024, 4, 3), 50, "receive"));
            // Current stock per product; p3 and p4 have no moves, so their histories come only
            // from this figure.
            var now = new Dictionary<string, decimal> { { "p1", 10 }, { "p2", 3 }, { "p3", 6 }, { "p4", 0 } };
            // Builds one history per listed product over the window from its start to today.
            return ReorderMath.History(moves, now, new[] { "p1", "p2", "p3", "p4" }, new DateTime(2024, 3, 1), today);
        }

        // Sales, stock and suppliers -> order lines grouped by supplier, PO lines, at-risk, dead.
        [Fact]
        public void Reorder_PlanGroupsBySupplierWithPoLines()
        {
            var today = new DateTime(2024, 5, 1);
            var h = TwoMonths(today);
            Assert.Equal(14, h["p2"].OutDays.Count);                             // 11-24 April, nothing on the shelf
            Assert.Equal(2m, h["p1"].UsedOn(new DateTime(2024, 4, 3)));          // the return takes 2 off the day's 4

            // UnitsPerPack 6 makes Tea's order round up to whole sixes.
            var tea = new Product { Id = "p1", Name = "Tea", Stock = 10, Cost = 2m, Par = 5, UnitsPerPack = 6 };
            var rice = new Product { Id = "p2", Name = "Rice", Stock = 3, Cost = 3m, Par = 2 };
            var oil = new Product { Id = "p3", Name = "Oil", Stock = 6, Cost = 10m, Par = 3 };
            var soap = new Product { Id = "p4", Name = "Soap", Stock = 0, Cost = 1m, Par = 10 };
            var shirt = new Product { Id = "p5", Name = "Shirt", Stock = 3, Par = 1 };
            // The small shirt names p5 as its Parent, which keeps p5 itself out of the plan.
            var small = new Product { Id = "p5s", Name = "Shirt S", Par = 1, Parent = "p5" };
            // Revenue ranks products for the ABC class. Deliveries show which supplier brought
            // rice: s2 twice, s3 once. The settings put Tea with s1 and give s1 a minimum order of
            // 10000 hundredths.
            var x = new RstInput
            {
                Today = today, History = h,
                Products = new List<Product> { tea, rice, oil, soap, shirt, small },
                Revenue = new Dictionary<string, decimal> { { "p1", 400 }, { "p2", 100 } },
                Deliveries = new List<RstDelivery> { new RstDelivery("p2", "s2", "Grain Co", new DateTime(2024, 3, 5)),
                    new RstDelivery("p2", "s2", "Grain Co", new DateTime(2024, 4, 25)), new RstDelivery("p2", "s3", "Other", new DateTime(2024, 4, 26)) },
                Suppliers = new List<Supplier> { new Supplier { Id = "s1", Name = "Tea Ltd" }, new Supplier { Id = "s2", Name = "Grain Co" }, new Supplier { Id = "s3", Name = "Other" } },
                Settings = RstSettings.From(new Dictionary<string, string> { { "rst_p:p1", "sup=s1" }, { "rst_s:s1", "min=10000" } })
            };
            var plan = ReorderMath.Plan(x);

            // Groups come out as s1, s2, then an empty id for products with no supplier. Rice sits
            // with s2, which delivered it twice, not s3, which delivered it once.
            Assert.Equal(new[] { "s1", "s2", "" }, plan.Groups.Select(g => g.SupplierId));
            Assert.False(plan.Abc.ContainsKey("p5"));                            // a parent is never ordered
            var t = plan.Groups[0].Lines.Single();
            // The rate covers the last 28 days: 27 days at 4 plus the return day at 2 is 110.
            Assert.Equal(110m / 28m, t.Rate);                                    // 27 days of 4 and one of 2
            // 110/28 ≈ 3.93 a day; nine days plus one more day as safety is about 39.3, less the
            // 10 on hand is 29.3, which rounds up to 5 sixes = 30 units at 2.00 = 60.00.
            Assert.Equal((30m, 5, 60m, 'A'), (t.Qty, t.Packs, t.Value, t.Abc));   // 9 days forecast + safety - 10, in sixes
            Assert.True(plan.Groups[0].BelowMinimum);                            // 60.00 under the 100.00 minimum
            // The figures match nine days at 1 plus one day of safety, less 3 on hand, giving 7.
            // Inferred marks that the 14 out days were not taken as zero demand.
            var r = plan.Groups[1].Lines.Single();
            Assert.Equal((1m, 7m, true), (r.Rate, r.Qty, r.Inferred));           // out days are not zero use: 9 + 1 - 3
            var n = plan.Groups[2].Lines.Single();
            // Soap has no sales at all, so it is a new item ordered up to its Par of 10 from zero
            // stock.
            Assert.Equal(("p4", 10m, true), (n.Pid, n.Qty, n.NewItem));          // never sold: up to par
            Assert.Equal(new[] { "p1" }, plan.AtRisk.Select(l => l.Pid));
            // Oil has 6 on hand and no sales, so it is dead stock worth 6 × 10.00 = 60.
            Assert.Equal(("p3", 60m), (plan.Dead.Single().Pid, plan.DeadValue));
            // Needed counts the order lines across all groups: Tea, Rice and Soap.
            Assert.Equal(3, plan.Needed);

            // PoLines turns one supplier group into purchase-order lines carrying the same
            // quantity, packs and total.
            var po = ReorderMath.PoLines(plan.Groups[0], x.Products).Single();
            Assert.Equal((30m, 5, 60m), (po.Qty, po.Packs, po.Total));
        }

        // Reorder rules: a budget trims the least urgent lines first; shelf and minimum caps.
        [Fact]
        public void Reorder_BudgetTrimAndCaps()
        {
            var today = new DateTime(2024, 5, 1);
            var tea = new Product { Id = "p1", Name = "Tea", Stock = 10, Cost = 2m, Par = 5, UnitsPerPack = 6 };
            var rice = new Product { Id = "p2", Name = "Rice", Stock = 3, Cost = 3m, Par = 2 };
            // Both products go to s1; rst_budget is 5000 hundredths, i.e. 50.00 for the whole
            // plan.
            var x = new RstInput
            {
                Today = today, History = TwoMonths(today), Products = new List<Product> { tea, rice },
                Suppliers = new List<Supplier> { new Supplier { Id = "s1", Name = "Tea Ltd" } },
                Settings = RstSettings.From(new Dictionary<string, string> { { "rst_p:p1", "sup=s1" }, { "rst_p:p2", "sup=s1" }, { "rst_budget", "5000" } })
            };
            var g = ReorderMath.Plan(x).Groups.Single();
            // 60 + 21 over 50.00: rice (less urgent) goes to 0, then tea loses one six.
            Assert.True(g.Trimmed);
            // Cutting Rice's 21.00 still leaves 60.00 over the limit, so Tea drops from 30 to 24
            // units: 24 × 2.00 = 48.00 fits.
            Assert.Equal(48m, g.Total);
            Assert.Equal(new[] { 24m, 0m }, g.Lines.Select(l => l.Qty));

            // rate 2, nothing on hand: wants 2*9+2 = 20; shelf max 10 caps it to two fours,
            // and the minimum of 12 would not fit under the cap.
            var rate = new RstRate { PerDay = 2, Days = 28 };
            // Suggest works on one product with a given rate and parameters: Max is the shelf cap,
            // Pack the unit multiple, Moq the supplier's minimum.
            var l2 = ReorderMath.Suggest(new Product { Id = "a", Par = 1 }, rate, new RstParams { Max = 10, Pack = 4, Moq = 12 }, 0, today);
            // Two fours (8) is the largest pack multiple under the cap of 10. CapShelf records the
            // cap, and MoqShort records that 8 is under the minimum of 12.
            Assert.Equal((8m, 2, true, true), (l2.Qty, l2.Packs, l2.CapShelf, l2.MoqShort));
            // shelf life 10 with 7 in position (3.5 days): 2 * (2 + 10 - 3.5) = 17 at most, not 2*22+2-7.
            var l3 = ReorderMath.Suggest(new Product { Id = "b", Par = 1, Stock = 7 }, rate, new RstParams { Life = 10, Cover = 20 }, 0, today);
            // Seven on hand lasts 3.5 days at 2 a day. A ten-day shelf life lets stock cover at
            // most 10 + 2 − 3.5 days, so the order is 17, and CapLife is set.
            Assert.Equal((17m, true), (l3.Qty, l3.CapLife));
        }

        // Settings text -> parameters per product, category and supplier; refused values.
        [Fact]
        public void ReorderSettings_ReadWriteCheckAndResolve()
        {
            // Keys are rst_ for shop-wide values, rst_s: per supplier, rst_c: per category and
            // rst_p: per product. Scoped values are semicolon-separated name=value pairs; several
            // below are out of range or unreadable on purpose.
            var s = RstSettings.From(new Dictionary<string, string>
            {
                { "rst_reorder", "1" }, { "rst_window", "500" }, { "rst_cover", "x" }, { "rst_lead", "0" }, { "rst_budget", "-5" },
                { "rst_xp_windows", "30,7,abc,7" }, { "rst_xp_mode", "manual" },
                { "rst_s:s1", "lead=3;cycle=2;cover=5;min=2500;rmode=credit;ret=14" },
                { "rst_c: Dairy ", "cover=10;md=3:20,1:40" },
                { "rst_p:p1", "sup=s1;pack=12;moq=24;max=100;life=30;md=0" }, { "rst_p:p2", "cover=3" }
            });
            // Window 500 is clamped to 120. The unreadable cover falls back to 7, lead 0 is kept,
            // the negative budget reads as 0, and the unknown mode "manual" gives "approve".
            Assert.Equal((true, 120, 7, 0, 0L, "approve"), (s.Reorder, s.Window, s.Cover, s.Lead, s.Budget, s.Mode));
            // The window list drops "abc", removes the repeated 7 and sorts ascending.
            Assert.Equal(new[] { 7, 30 }, s.Windows);
            Assert.True(s.Supplier("s1").TakesReturns);
            // The padded category key " Dairy " is found by "dairy", and StepsText writes the
            // markdown steps sorted by days.
            Assert.Equal("1:40,3:20", RstSettings.StepsText(s.StepsFor("dairy")));

            // The product's own settings win (moq, pack 12 over its UnitsPerPack 6, max, life).
            // Lead and cycle come from supplier s1, and cover 10 from the category rather than the
            // supplier's 5.
            var milk = s.ParamsFor(new Product { Id = "p1", Category = "dairy", UnitsPerPack = 6 }, "s1");
            Assert.Equal((3, 2, 10, 30, 24m, 12m, 100m), (milk.Lead, milk.Cycle, milk.Cover, milk.Life, milk.Moq, milk.Pack, milk.Max));
            var yog = s.ParamsFor(new Product { Id = "p2", Category = "DAIRY", UnitsPerPack = 4 }, "s1");
            Assert.Equal((3, 4m), (yog.Cover, yog.Pack));                        // product cover, the product's own pack
            // Bakery has no category entry, so cover falls back to the supplier's 5.
            Assert.Equal(5, s.ParamsFor(new Product { Id = "p3", Category = "Bakery" }, "s1").Cover);
            // An unknown supplier and even a null product resolve to the shop-wide defaults.
            Assert.Equal((0, 1, 7), (s.ParamsFor(new Product { Id = "p3" }, "zz").Lead, s.ParamsFor(null, "zz").Cycle, s.ParamsFor(null, "zz").Cover));

            var map = s.ToMap();
            // Product values are written in a fixed order (sup, life, moq, pack, max, md) whatever
            // order they were given in, which makes the round trips below comparable.
            Assert.Equal("sup=s1;life=30;moq=24;pack=12;max=100;md=0", map["rst_p:p1"]);
            Assert.Equal(map, RstSettings.From(map).ToMap());
            Assert.Equal(map, RstSettings.FromJsonText(s.ToJsonText()).ToMap());

            // Invalid returns null for an acceptable value, otherwise a short description of the
            // form expected.
            Assert.Null(RstSettings.Invalid("rst_window", "60"));
            Assert.Equal("a whole number from 7 to 120", RstSettings.Invalid("rst_window", "500"));
            Assert.Equal("0 or 1", RstSettings.Invalid("rst_reorder", "yes"));
            // One step above 90 percent refuses the whole list.
            Assert.Equal("days:percent, comma separated (0 < percent ≤ 90)", RstSettings.Invalid("rst_xp_md", "7:30,2:95"));
            Assert.Equal("pack: a quantity", RstSettings.Invalid("rst_p:p1", "pack=abc"));
            // The bad email part is named even though the lead part beside it is fine.
            Assert.Equal("email: an e-mail address", RstSettings.Invalid("rst_s:s1", "email=nope;lead=3"));
            Assert.Equal("unknown key", RstSettings.Invalid("nope", "1"));
        }

        // Branches ShopLogicTests leaves out: the cost blend's edges, the price that keeps a margin.
        [Fact]
        public void CostAveraging_AndKeepMarginEdges()
        {
            // Quantities in thousandths, costs in hundredths: (10 × 5.00 + 5 × 8.00) / 15 = 6.00.
            Assert.Equal(600L, Costs.Averaged(10000, 500, 5000, 800));          // 10 at 5.00 + 5 at 8.00
            Assert.Equal(800L, Costs.Averaged(-2000, 500, 5000, 800));          // nothing on hand: the batch's cost
            Assert.Equal(800L, Costs.Averaged(10000, 0, 5000, 800));            // no cost yet: not diluted by 0
            Assert.Equal(500L, Costs.Averaged(10000, 500, 0, 800));             // a sale or a count changes nothing
            // Cost 6 at a 40% margin is 6 / 0.6 = 10.00; with VAT added at the till the shelf
            // price stays 10.00.
            Assert.Equal(10.00m, CostRiseMath.KeepMargin(6m, 40m, 14m, true, 0.25m));    // VAT added at the till
            // With the price including 14% VAT, 10.00 becomes 11.40, then rises to the next
            // quarter, 11.50.
            Assert.Equal(11.50m, CostRiseMath.KeepMargin(6m, 40m, 14m, false, 0.25m));   // 11.40 inside, up to the quarter
            // A 100% margin or a zero cost gives 0 instead of a price.
            Assert.Equal((0m, 0m), (CostRiseMath.KeepMargin(6m, 100m, 14m, false, 0.25m), CostRiseMath.KeepMargin(0m, 40m, 14m, false, 0.25m)));
        }

        // A supplier's sheet -> PO lines; deliveries checked and received; outstanding; GRN rules.
        [Fact]
        public void PurchaseOrders_SheetReceiveOutstandingAndGrn()
        {
            var cola = new Product { Id = "p1", Name = "Cola Can", Barcode = "111", Cost = 0.5m, UnitsPerPack = 24, PackBarcode = "999" };
            var chips = new Product { Id = "p2", Name = "Chips", Barcode = "222", Cost = 1.2m };
            var soap = new Product { Id = "p3", Name = "Green Soap", Barcode = "333", Cost = 2m };
            var prods = new List<Product> { cola, chips, soap };
            List<string> unknown;
            // The first row is a header, and either ";" or "," separates fields. "p" or "pack"
            // after a number means cartons, names match ignoring case, and "#" rows are skipped.
            // Rows that can't be read, by code or quantity, are returned as unknown. Repeated
            // products merge into one line.
            var lines = PurchaseOrders.FromCsv("code;qty;cost\n111;2p;11.00\n222;10;1.10\nnosuch;5\n222;5\n999;1 pack\ngreen soap,3\n# note\n111;x", prods, out unknown);
            Assert.Equal(new[] { "nosuch;5", "111;x" }, unknown);
            // Cola is 2 cartons plus 1 by pack barcode, 3 × 24 = 72. Chips merge 10 + 5 and keep
            // the 1.10 given on the first row. Soap, with no cost given, takes its product cost.
            Assert.Equal(new[] { 72m, 15m, 3m }, lines.Select(l => l.Qty));     // 3 cartons of 24; 10 + 5 chips
            Assert.Equal((3, 1.10m, 2m), (lines[0].Packs, lines[1].UnitCost, lines[2].UnitCost));

            var po = new PurchaseOrder { Id = "po1", No = 7, SupplierId = "s1", Lines = lines };
            string bad;
            // Validate returns an error code and names the offending product in bad.
            Assert.Equal(PurchaseOrders.ErrNotOnOrder, PurchaseOrders.Validate(po, new List<PoDelivery> { new PoDelivery { ProductId = "p9", Qty = 1 } }, out bad));
            Assert.Equal("p9", bad);
            Assert.Equal(PurchaseOrders.ErrBadQty, PurchaseOrders.Validate(po, new List<PoDelivery> { new PoDelivery { ProductId = "p1", Qty = -1 } }, out bad));
            // A delivery with zero quantity counts as having no lines.
            Assert.Equal(PurchaseOrders.ErrNoLines, PurchaseOrders.Validate(po, new List<PoDelivery> { new PoDelivery { ProductId = "p1" } }, out bad));

            var first = new List<PoDelivery> { new PoDelivery { ProductId = "p1", Qty = 48 }, new PoDelivery { ProductId = "p2", Qty = 10, UnitCost = 1.0m } };
            Assert.Equal("", PurchaseOrders.Validate(po, first, out bad));
            // Receive returns the value taken in. The chips' revised 1.00 prices only this
            // delivery; the outstanding total below still uses the line's 1.10.
            Assert.Equal(538m, PurchaseOrders.Receive(po, first, new DateTime(2024, 3, 5), "ann"));   // 48*11 + 10*1.00 revised
            // Outstanding is 24 cola + 5 chips + 3 soap = 32, valued 24 × 11 + 5 × 1.10 + 3 × 2 =
            // 275.50.
            Assert.Equal((PurchaseOrder.Partial, 32m, 275.5m), (po.Status, po.OutstandingQty, po.OutstandingTotal));
            Assert.Equal(new[] { "p1", "p2", "p3" }, PurchaseOrders.Outstanding(new[] { po }).Select(kv => kv.Value.ProductId));
            // OnOrder maps each product to its remaining quantity on the given orders.
            Assert.Equal(24m, ReorderMath.OnOrder(new[] { po })["p1"]);

            // Goods received note: 3 soap, half a soap broken; chips one more than owed.
            var grn = new List<GrnLine> { new GrnLine { Pid = "p3", Delivered = 3000, Damaged = 500, Outstanding = 3000 }, new GrnLine { Pid = "p2", Delivered = 6000, Outstanding = 5000 } };
            Assert.Equal("", GrnRules.Check(po, grn, out bad));
            // Soap accepts 3 − 0.5 broken = 2.5, so 0.5 of the 3 owed is short; chips delivered 6
            // against 5 owed, 1 over.
            Assert.Equal((2500L, 500L, 1000L), (grn[0].Accepted, grn[0].Short, grn[1].Over));
            // More damaged than delivered is refused, as is the same product twice and a line that
            // delivered nothing.
            Assert.Equal("damaged", GrnRules.Check(po, new List<GrnLine> { new GrnLine { Pid = "p3", Delivered = 1000, Damaged = 2000 } }, out bad));
            Assert.Equal("twice", GrnRules.Check(po, new List<GrnLine> { new GrnLine { Pid = "p3", Delivered = 1 }, new GrnLine { Pid = "p3", Delivered = 1 } }, out bad));
            Assert.Equal(("lines", ""), (GrnRules.Check(po, new List<GrnLine> { new GrnLine { Pid = "p3" } }, out bad), bad));

            Assert.True(PurchaseOrders.Close(po, new DateTime(2024, 4, 2), "bob"));
            // Once closed, the order refuses both GRN checks and new deliveries.
            Assert.Equal("closed", GrnRules.Check(po, grn, out bad));
            Assert.Equal(PurchaseOrders.ErrClosed, PurchaseOrders.Validate(po, first, out bad));
            // Text writes the order as CRLF lines and Parse reads them back, keeping status,
            // closer, total (72 × 11 + 15 × 1.10 + 3 × 2 = 814.50) and received quantities.
            var back = PurchaseOrders.Parse(PurchaseOrders.Text(po).Split(new[] { "\r\n" }, StringSplitOptions.None));
            Assert.Equal((PurchaseOrder.Closed, "bob", 814.5m, 48m), (back.Status, back.ClosedBy, back.Total, back.Lines[0].Received));
            var fresh = new PurchaseOrder { Lines = new List<PoLine> { PurchaseOrders.LineFor(chips, 4, 0, -1) } };
            // An order with nothing received can be cancelled; one that has received goods and is
            // closed cannot.
            Assert.True(PurchaseOrders.Cancel(fresh, DateTime.Now, "z"));
            Assert.False(PurchaseOrders.Cancel(po, DateTime.Now, "z"));

            // Pieces multiplies cartons by UnitsPerPack, or by 1 when there is none; PieceCost 11
            // / 24 ≈ 0.458 rounds to 0.46.
            Assert.Equal((72m, 3m, 0.46m), (Packs.Pieces(cola, 3), Packs.Pieces(chips, 3), Packs.PieceCost(11m, 24)));
            // The match on the carton barcode happens only with the flag true.
            Assert.Same(cola, Packs.FindByPackBarcode(prods, "999", true));
            Assert.Null(Packs.FindByPackBarcode(prods, "999", false));
            Assert.Null(Packs.FindByPackBarcode(prods, "111", true));           // a piece barcode is never a carton
        }

        // The supplier's link and their adjusted answer applied to the order.
        [Fact]
        public void PoLink_TokenAndAdjustedReplyApplied()
        {
            // The order has an expected day and three lines: cola in two cartons of 24, chips with
            // 6 already received, and soap.
            var po = new PurchaseOrder { No = 42, Expected = new DateTime(2024, 3, 10), Lines = new List<PoLine> {
                new PoLine { ProductId = "p1", Qty = 48, UnitCost = 0.5m, Packs = 2, UnitsPerPack = 24 },
                new PoLine { ProductId = "p2", Qty = 10, Received = 6, UnitCost = 1.2m },
                new PoLine { ProductId = "p3", Qty = 5, UnitCost = 2m } } };
            // Token joins tenant, order number, nonce and signature with dots; Url adds a path
            // segment, the token and a language query to the base, with no doubled slash.
            var token = PoLinkRules.Token("shop1", 42, "abcd1234", "SIGsig_0123456789-x");
            Assert.Equal("https://app.x/po/shop1.42.abcd1234.SIGsig_0123456789-x?hl=ar", PoLinkRules.Url("https://app.x/", token, "ar"));
            Assert.Equal("/v1/purchase-orders/42/link", PoLinkRules.SendPath(42));
            string t, nonce, sig; long no;
            Assert.True(PoLinkRules.TryParseToken(token, out t, out no, out nonce, out sig));
            Assert.Equal(("shop1", 42L, "abcd1234"), (t, no, nonce));
            // A negative order number and a signature that is too short are refused.
            Assert.False(PoLinkRules.TryParseToken("shop1.-42.abcd1234.SIGsig_0123456789-x", out t, out no, out nonce, out sig));
            Assert.False(PoLinkRules.TryParseToken("shop1.42.abcd1234.short", out t, out no, out nonce, out sig));

            // The supplier's adjustment: fewer cola at a higher cost because the price changed,
            // and 4 chips because stock is short.
            var reply = new List<PoReplyLine> { new PoReplyLine { Pid = "p1", Qty = 36, Cost = 0.55m, Reason = "price_change" }, new PoReplyLine { Pid = "p2", Qty = 4, Reason = "short_stock" } };
            var when = new DateTime(2024, 3, 12);
            // Check returns an empty string when the reply is acceptable, otherwise a code naming
            // the problem.
            Assert.Equal("", PoLinkRules.Check(po, "adjust", reply, when, ""));
            Assert.Equal("kind", PoLinkRules.Check(po, "maybe", null, when, ""));
            Assert.Equal("reason", PoLinkRules.Check(po, "decline", null, when, "bored"));
            Assert.Equal("pid", PoLinkRules.Check(po, "adjust", new List<PoReplyLine> { new PoReplyLine { Pid = "p9", Qty = 1 } }, when, ""));
            Assert.Equal("number", PoLinkRules.Check(po, "adjust", new List<PoReplyLine> { new PoReplyLine { Pid = "p1", Qty = -1 } }, when, ""));
            // Same quantity and same date changes nothing, which is refused; a changed quantity
            // without a line reason is refused too.
            Assert.Equal("nothing", PoLinkRules.Check(po, "adjust", new List<PoReplyLine> { new PoReplyLine { Pid = "p1", Qty = 48 } }, po.Expected, ""));
            Assert.Equal("line_reason", PoLinkRules.Check(po, "adjust", new List<PoReplyLine> { new PoReplyLine { Pid = "p1", Qty = 24 } }, po.Expected, ""));

            // Diff compares the reply with the order line by line; the new date differs from the
            // expected one, so DateChanged is set.
            var d = PoLinkRules.Diff(po, "adjust", reply, when);
            // 24 + 12 + 10 = 46.00 -> 19.80 + 4.80 + 10 = 34.60, -24.8%
            Assert.Equal((2, 46m, 34.6m, -24.8m, true), (d.Changed, d.Total, d.NewTotal, d.TotalPct, d.DateChanged));
            // Cola's cost rise 0.50 → 0.55 is 10%.
            Assert.Equal(10m, d.Lines[0].CostPct);
            PoLinkRules.ApplyTo(po, d, when, "sup");
            // Chips asked for 4, but 6 have already come, so the line keeps 6.
            Assert.Equal(new[] { 36m, 6m, 5m }, po.Lines.Select(l => l.Qty));   // never below the 6 received
            Assert.Equal((0, 0.55m, when), (po.Lines[0].Packs, po.Lines[0].UnitCost, po.Expected));   // 36 is no whole carton
            // An adjusted order with goods still owed stays open.
            Assert.Equal(PurchaseOrder.Open, po.Status);

            var gone = new PurchaseOrder { Lines = new List<PoLine> { new PoLine { ProductId = "a", Qty = 5, UnitCost = 1 } } };
            // Zeroing every line with nothing received cancels the order.
            PoLinkRules.ApplyTo(gone, PoLinkRules.Diff(gone, "adjust", new List<PoReplyLine> { new PoReplyLine { Pid = "a", Qty = 0, Reason = "discontinued" } }, DateTime.MinValue), when, "s");
            Assert.Equal(PurchaseOrder.Cancelled, gone.Status);
            var done = new PurchaseOrder { Lines = new List<PoLine> { new PoLine { ProductId = "a", Qty = 5, Received = 3, UnitCost = 1 } } };
            // The reply of 2 is raised to the 3 already received, so the line is fully received
            // and the order closes.
            PoLinkRules.ApplyTo(done, PoLinkRules.Diff(done, "adjust", new List<PoReplyLine> { new PoReplyLine { Pid = "a", Qty = 2, Reason = "short_stock" } }, DateTime.MinValue), when, "s");
            Assert.Equal((PurchaseOrder.Closed, 3m), (done.Status, done.Lines[0].Qty));
            // A confirm reply applies neither line changes nor a new date, so Changed is 0.
            Assert.Equal(0, PoLinkRules.Diff(done, "confirm", reply, new DateTime(2030, 1, 1)).Changed);
        }

        // A request goes through budgets, two approval steps, a return, a resend and an order.
        [Fact]
        public void PurchaseRequest_SubmitDecideReturnOrder()
        {
            // Amounts are hundredths. Requests below 50.00 approve themselves, and those above
            // 1000.00 need two steps. Food has a hard 600.00 monthly budget and everything else
            // 2000.00. Only listed users may sign the second step, and supplier s1 pays at 45 days
            // while others default to 30.
            var s = ProcSettings.FromJson("{\"on\":true,\"rules\":{\"*\":{\"auto_below\":5000,\"two_step_above\":100000}},\"budgets\":[{\"cat\":\"food\",\"amount\":60000,\"hard\":true},{\"cat\":\"*\",\"amount\":200000}],\"second_approvers\":[\"boss\"],\"supplier_terms\":{\"s1\":\"45\"}}");
            Assert.Equal(("", 45, 30), (s.Check(), s.TermsFor("s1"), s.TermsFor("s2")));
            // An approved request in the same month already commits 10 × 20.00 = 200.00 of food.
            var earlier = new DeskReq { Id = "r0", No = 1, State = "approved", Month = "2024-03" };
            earlier.Lines.Add(new ReqLine { Cat = "food", Qty = 10000, Cost = 2000 });            // 200.00 food already committed
            var r = new DeskReq { Id = "r1", No = 2, NeededBy = "2024-03-20" };
            // 40 rice at 15.00 = 600.00; the mop's 2.5 × 1.99 = 4.975 rounds to 4.98, so the total
            // is 604.98.
            r.Lines.Add(new ReqLine { Pid = "p1", Name = "Rice", Cat = "food", Qty = 40000, Cost = 1500, Supplier = "s1" });
            r.Lines.Add(new ReqLine { Name = "  Mop ", Cat = "clean", Qty = 2500, Cost = 199 });
            var all = new List<DeskReq> { earlier, r };

            Assert.Equal("", DeskReqFlow.Submit(r, s, all, "u1", "Ann", false, "2024-03-15T10:00:00+02:00"));
            // The total is under the two-step threshold, yet the request needs two steps while it
            // pushes food over its hard budget; after the rework below it needs one.
            Assert.Equal((60498L, "pending", 2, true, "2024-03"), (r.Total, r.State, r.Steps, r.BudgetHard, r.Month));   // 600 + 4.98
            var food = r.Budgets.Single(b => b.Cat == "food");
            // 200.00 committed plus 600.00 added passes the 600.00 hard budget.
            Assert.Equal((20000L, 60000L, true), (food.Committed, food.Adding, food.Over));
            // The raiser can't approve their own request, and a user without the approving right
            // is refused.
            Assert.Equal("own", DeskReqFlow.Decide(r, s, "approve", "u1", "Ann", false, true, true, "", "t1"));
            Assert.Equal("right", DeskReqFlow.Decide(r, s, "approve", "u2", "Bob", false, false, false, "", "t1"));
            Assert.Equal("", DeskReqFlow.Decide(r, s, "approve", "m1", "Mia", false, true, false, "ok", "t2"));
            // One approval moves the request to its second step; it stays pending.
            Assert.Equal(("pending", 2), (r.State, r.NextStep));
            // The first approver can't sign again, and an approver not on the second-step list is
            // refused.
            Assert.Equal("twice", DeskReqFlow.Decide(r, s, "approve", "m1", "Mia", false, true, false, "", "t3"));
            Assert.Equal("not_listed", DeskReqFlow.Decide(r, s, "approve", "m2", "Max", false, true, true, "", "t3"));
            Assert.True(DeskReqFlow.WaitingFor(r, s, "boss", false, false, false));
            // A return needs a note that isn't blank; an unknown action is refused.
            Assert.Equal("note", DeskReqFlow.Decide(r, s, "return", "boss", "Boss", false, false, false, "  ", "t4"));
            Assert.Equal("action", DeskReqFlow.Decide(r, s, "maybe", "boss", "Boss", false, false, false, "x", "t4"));
            Assert.Equal("", DeskReqFlow.Decide(r, s, "return", "boss", "Boss", false, false, false, "too much rice", "t4"));
            // A returned request is open for its raiser to edit.
            Assert.True(DeskReqFlow.MayEdit(r, "u1", false));

            r.Lines[0].Qty = 10000;                                                              // 150.00 now: inside the budget
            // Only the raiser may send it again.
            Assert.Equal("own", DeskReqFlow.Submit(r, s, all, "u9", "Zed", false, "2024-03-16T10:00:00+02:00"));
            Assert.Equal("", DeskReqFlow.Submit(r, s, all, "u1", "Ann", false, "2024-03-16T10:00:00+02:00"));
            // Resubmitting recalculates: 10 rice is 150.00 + 4.98, the food budget holds, one step
            // suffices, and earlier decisions are cleared.
            Assert.Equal((15498L, 1, false, 0), (r.Total, r.Steps, r.BudgetHard, r.Decisions.Count));
            Assert.Equal("", DeskReqFlow.Decide(r, s, "approve", "m1", "Mia", false, true, false, "", "t5"));
            // An approved request can no longer be withdrawn.
            Assert.Equal("state", DeskReqFlow.Withdraw(r, "u1", "Ann", false, "", "t6"));
            List<ReqLine> textOnly;
            // Lines with a product group by supplier; the free-text mop line is returned apart
            // with its name trimmed.
            Assert.Equal(new[] { "s1" }, DeskReqFlow.Groups(r, true, "s0", out textOnly).Keys);
            Assert.Equal("Mop", textOnly.Single().Name);
            Assert.Equal("", DeskReqFlow.Ordered(r, new List<DeskReqOrder> { new DeskReqOrder { Id = "po1", Number = "PO-7" } }, "u1", "Ann", "t7"));
            // The history keeps every event across the return and resend.
            Assert.Equal(new[] { "raised", "approved", "returned", "sent", "approved", "ordered" }, r.History.Select(e => e.What));
            var back = DeskReq.FromJson(r.ToJson());
            // JSON round-trips the request; Number is "PR-" plus No, and Version equals the six
            // history events.
            Assert.Equal(("PR-2", "ordered", 15498L, 6, 6), (back.Number, back.State, back.Total, back.History.Count, back.Version));

            var pens = new DeskReq { Id = "r3", No = 3 };
            pens.Lines.Add(new ReqLine { Name = "Pens", Cat = "office", Qty = 1000, Cost = 4000 });
            Assert.Equal("", DeskReqFlow.Submit(pens, s, all, "u1", "Ann", false, "2024-03-17T09:00:00+02:00"));
            // 10 pens at 4.00 = 40.00 is under the self-approval limit, so the request is approved
            // with no steps.
            Assert.Equal(("approved", 0), (pens.State, pens.Steps));                           // under 50.00: no one signs
            var dup = new DeskReq { Id = "x" };
            dup.Lines.Add(new ReqLine { Pid = "a", Qty = 1 }); dup.Lines.Add(new ReqLine { Pid = "a", Qty = 1 });
            Assert.Equal("product_twice", DeskReqFlow.Check(dup));
            Assert.Equal("lines", DeskReqFlow.Check(new DeskReq()));
            var bad = new ProcSettings(); bad.Rules["*"] = new ProcBranchRule { AutoBelow = 1000, TwoStepAbove = 1000 };
            // A self-approval limit that is not below the two-step threshold is refused.
            Assert.Equal("threshold", bad.Check());
        }

        // Three suppliers' quotes compared; the RFQ link.
        [Fact]
        public void Rfq_CompareQuotesAndLink()
        {
            // Quantities in thousandths, quote prices in hundredths per unit.
            var lines = new List<ReqLine> { new ReqLine { Pid = "rice", Qty = 20000 }, new ReqLine { Pid = "oil", Qty = 5000 }, new ReqLine { Pid = "salt", Qty = 2500 } };
            var a = new Quote { Supplier = "A" }; a.Prices["rice"] = 1500; a.Prices["oil"] = 4000; a.Prices["salt"] = 199;
            // Supplier B can supply only 10 of the 20 rice, which its Qty entry records.
            var b = new Quote { Supplier = "B" }; b.Prices["rice"] = 1400; b.Prices["oil"] = 4100; b.Prices["salt"] = 150; b.Qty["rice"] = 10000;
            var c = new Quote { Supplier = "C" }; c.Prices["rice"] = 1300; c.Prices["oil"] = 0;
            // Supplier D quotes nothing; C prices oil at 0, which counts as no price.
            var q = QuoteCompare.Of(lines, new List<Quote> { a, b, c, new Quote { Supplier = "D" } });
            // A: 300 + 200 + 4.98; B takes only 10 rice: 140 + 205 + 3.75
            Assert.Equal(new[] { 50498L, 34875L, 26000L, 0L }, q.Rows.Select(r => r.Total));
            // Only A prices every line for the full quantity.
            Assert.Equal(new[] { true, false, false, false }, q.Rows.Select(r => r.Full));
            Assert.Equal("A", q.Best);
            // Cheapest per line ignores C's zero oil: A's 40.00 beats B's 41.00, and B's 1.50 salt
            // beats A's 1.99.
            Assert.Equal(("C", "A", "B"), (q.CheapestPerLine["rice"], q.CheapestPerLine["oil"], q.CheapestPerLine["salt"]));
            // With no quote pricing anything, Best is empty.
            Assert.Equal("", QuoteCompare.Of(lines, new List<Quote> { new Quote { Supplier = "D" } }).Best);
            var e = new Quote { Supplier = "E" }; foreach (var l in lines) { e.Prices[l.Pid] = 100; e.Qty[l.Pid] = 0; }
            // E's Qty of 0 on every line means it can supply none, so it loses to B.
            Assert.Equal("B", QuoteCompare.Of(lines, new List<Quote> { b, e }).Best);   // E prices all but can supply none

            // The RFQ token adds a place number between order number and nonce.
            var token = RfqToken.Token("shop1", 12, 3, "nonce1234", "SIG_abcdefghijklmn");
            Assert.Equal("https://x/po/q/shop1.12.3.nonce1234.SIG_abcdefghijklmn?hl=en", RfqToken.Url("https://x/", token, "en"));
            string t, n, s; long no; int place;
            Assert.True(RfqToken.TryParse(token, out t, out no, out place, out n, out s));
            Assert.Equal((12L, 3, "SIG_abcdefghijklmn"), (no, place, s));
            // A three-digit place and a slash inside the tenant are refused.
            Assert.False(RfqToken.TryParse("shop1.12.123.nonce1234.SIG_abcdefghijklmn", out t, out no, out place, out n, out s));
            Assert.False(RfqToken.TryParse("sh/p1.12.3.nonce1234.SIG_abcdefghijklmn", out t, out no, out place, out n, out s));
        }

        // Deliveries and invoices -> on-time, fill, price and damage ratios, late flags.
        [Fact]
        public void Scorecard_RatiosAndLateOrders()
        {
            var today = new DateTime(2024, 5, 1);
            // Quantities in thousandths. Delivery later on the expected day still counts as on
            // time. The second order came two days late and over-delivered, two orders are still
            // owed, and the last is no longer open.
            var orders = new List<ScoreOrder>
            {
                new ScoreOrder { Expected = new DateTime(2024, 3, 10), FirstDelivery = new DateTime(2024, 3, 10, 16, 0, 0), Open = true, Ordered = 10000, Accepted = 9000, Damaged = 1000 },
                new ScoreOrder { Expected = new DateTime(2024, 3, 20), FirstDelivery = new DateTime(2024, 3, 22), Open = true, Ordered = 5000, Accepted = 6000 },
                new ScoreOrder { Expected = new DateTime(2024, 4, 29), Open = true, Ordered = 4000, Outstanding = 4000 },
                new ScoreOrder { Expected = new DateTime(2024, 4, 30), Open = true, Ordered = 1000, Outstanding = 1000 },
                new ScoreOrder { Expected = new DateTime(2024, 1, 1), Open = false, Ordered = 1000, Outstanding = 1000 }
            };
            // Each invoice pair holds an invoiced and an agreed amount; the last argument is the
            // days of grace before an open order counts as late.
            var sc = Scorecards.Of(orders, new[] { new long[] { 10500, 10000 }, new long[] { 2000, 2000 } }, today, 2);
            // Only the open order two days past due is late under 2 days' grace; the closed one is
            // not counted.
            Assert.Equal((5, 2, 1, 1, 1), (sc.Orders, sc.Delivered, sc.OnTime, sc.Late, sc.OpenLate));
            Assert.Equal((21000L, 14000L), (sc.Ordered, sc.Accepted));          // the 6000 on a 5000 order counts 5000
            // Percentages in hundredths. On time 1 of 2 = 50.00%, fill 14000 / 21000 = 66.67%,
            // price (12500 − 12000) / 12000 = 4.17%, damaged 6.67%.
            Assert.Equal((5000L, 6667L, 417L, 667L), (sc.OnTimePct, sc.FillPct, sc.PricePct, sc.DamagedPct));
            Assert.True(Scorecards.IsLate(orders[2], today, 2));
            Assert.False(Scorecards.IsLate(orders[3], today, 2));
            // With zero grace an order still needs one full day past due to be late.
            Assert.True(Scorecards.IsLate(orders[3], today, 0));                 // at least one day
            // DaysLate counts whole days past the expected day and never goes below 0.
            Assert.Equal((11, 0), (Scorecards.DaysLate(new DateTime(2024, 4, 20), today), Scorecards.DaysLate(new DateTime(2024, 5, 20), today)));
            var none = Scorecards.Of(new List<ScoreOrder>(), null, today, 1);
            // With no orders the ratios read −1, meaning no data, while damaged stays 0.
            Assert.Equal((-1L, -1L, 0L), (none.OnTimePct, none.FillPct, none.DamagedPct));
        }

        // PO, receipts and a VAT-inclusive invoice -> matched lines and the differences.
        [Fact]
        public void ThreeWayMatch_LinesTotalsAndKinds()
        {
            // PO unit costs are decimals. GRN entries hold accepted and damaged thousandths: oil
            // had 4 good and 1 damaged.
            var po = new List<PoLine> { new PoLine { ProductId = "rice", Qty = 20, UnitCost = 15m }, new PoLine { ProductId = "oil", Qty = 5, UnitCost = 40m }, new PoLine { ProductId = "salt", Qty = 10, UnitCost = 2m } };
            var grn = new Dictionary<string, long[]> { { "rice", new long[] { 20000, 0 } }, { "oil", new long[] { 4000, 1000 } } };
            // Invoice prices are hundredths including VAT; sugar was never on the order.
            var inv = new List<InvLine> { new InvLine { Pid = "rice", Qty = 20000, Price = 1725 }, new InvLine { Pid = "oil", Qty = 5000, Price = 4600 }, new InvLine { Pid = "sugar", Name = "Sugar", Qty = 1000, Price = 1150 } };
            long net, vat, gross;
            // Gross 20 × 17.25 + 5 × 46.00 + 11.50 = 586.50; at 15% the net is 586.50 / 1.15 =
            // 510.00 and VAT 76.50.
            ThreeWayMatch.Totals(inv, VatModes.Inclusive, 1500, out net, out vat, out gross);
            Assert.Equal((51000L, 7650L, 58650L), (net, vat, gross));
            // Reading the same prices as exclusive makes 586.50 the net, with VAT 15% of it.
            ThreeWayMatch.Totals(inv, VatModes.Exclusive, 1500, out net, out vat, out gross);
            Assert.Equal((58650L, 8798L), (net, vat));                           // 8797.5 rounds up

            var m = ThreeWayMatch.Match(po, grn, inv, VatModes.Inclusive, 1500, true, 0, 100);
            Assert.Equal(InvStates.Exception, m.State);
            // Oil invoiced 5 against 4 accepted gives a quantity variance, and sugar is not on the
            // PO; rice's price agrees once VAT is taken out.
            Assert.Equal(new[] { MatchKinds.QtyVariance, MatchKinds.NotOnPo }, m.Kinds);
            Assert.Equal(new[] { "rice", "oil", "sugar" }, m.Lines.Select(l => l.Pid));      // salt: nothing moved
            Assert.Equal(1500L, m.Lines[0].Price);                               // 17.25 with 15% VAT is 15.00
            Assert.Equal((1000L, 1000L), (m.Lines[1].QtyDiff, m.Lines[1].Damaged));
            // Received value is 20 × 15.00 + 4 × 40.00 = 460.00; the 50.00 variance is one oil at
            // 40.00 plus the sugar's net 10.00.
            Assert.Equal((46000L, 5000L), (m.ReceivedValue, m.Variance));        // one oil and the sugar

            // 15.10 against 15.00 is 0.67%, inside the band, so the invoice matches, and the 20 ×
            // 0.10 difference is still reported.
            var near = ThreeWayMatch.Match(po, new Dictionary<string, long[]> { { "rice", new long[] { 20000 } } }, new List<InvLine> { new InvLine { Pid = "rice", Qty = 20000, Price = 1510 } }, VatModes.None, 0, true, 0, 100);
            Assert.Equal((InvStates.Matched, 200L), (near.State, near.Variance));   // 0.67% inside a 1% band
            // 15.20 is 1.33% over the agreed price, outside the band.
            var dear = ThreeWayMatch.Match(po, new Dictionary<string, long[]> { { "rice", new long[] { 20000 } } }, new List<InvLine> { new InvLine { Pid = "rice", Qty = 20000, Price = 1520 } }, VatModes.None, 0, true, 0, 100);
            Assert.Equal(new[] { MatchKinds.PriceVariance }, dear.Kinds);
            // With no receipts at all the invoice is flagged as missing its GRN.
            var noGrn = ThreeWayMatch.Match(po, null, new List<InvLine> { new InvLine { Pid = "rice", Qty = 20000, Price = 1500 } }, VatModes.None, 0, true, 0, 100);
            Assert.Equal(new[] { MatchKinds.MissingGrn }, noGrn.Kinds);
            // 1030 against 1000 is exactly 3% (300) and not outside; anything against an expected
            // 0 is outside.
            Assert.False(ThreeWayMatch.Outside(1030, 1000, 300));
            Assert.True(ThreeWayMatch.Outside(1, 0, 300));
        }

        // An invoice recorded against what came, disputed, accepted and posted; a return.
        [Fact]
        public void InvoiceDesk_RecordDisputeAcceptPostAndReturn()
        {
            var po = new PurchaseOrder { Id = "po1", No = 7, SupplierId = "s1", SupplierName = "Grain Co", Lines = new List<PoLine> { new PoLine { ProductId = "rice", Qty = 20, UnitCost = 15m }, new PoLine { ProductId = "oil", Qty = 5, UnitCost = 40m } } };
            // Rice came in two deliveries at different costs; the receipt for another order is
            // ignored.
            var recs = new List<Receiving> { new Receiving { PoId = "po1", ProductId = "rice", Qty = 12, UnitCost = 15m }, new Receiving { PoId = "po1", ProductId = "rice", Qty = 8, UnitCost = 15.5m },
                new Receiving { PoId = "po1", ProductId = "oil", Qty = 5, UnitCost = 40m }, new Receiving { PoId = "other", ProductId = "oil", Qty = 9, UnitCost = 1m } };
            var s = new ProcSettings(); s.SupplierTerms["s1"] = 45;
            // Unbilled gives each product's received quantity and value for this order less what
            // earlier invoices billed; the last argument names an invoice to leave out.
            var ub = DeskInvFlow.Unbilled(po, recs, null, "");
            // 12 × 15.00 + 8 × 15.50 = 304.00 for 20 rice.
            Assert.Equal(new[] { 20000L, 30400L }, ub["rice"]);                  // 12*15 + 8*15.50
            Assert.Equal(new[] { 5000L, 20000L }, ub["oil"]);

            var inv = new DeskInv { Id = "i1", No = 1, Number = "INV-100", Date = "2024-03-10" };
            inv.Lines.Add(new InvLine { Pid = "rice", Qty = 20000, Price = 1520 });
            inv.Lines.Add(new InvLine { Pid = "oil", Qty = 5000, Price = 4000 });
            Assert.Equal("", DeskInvFlow.Record(inv, po, ub, s, true, null, "u1", "Ann", "2024-03-11T09:00:00+02:00"));
            // Rice at 15.20 against the order's 15.00 is a price variance; what was booked from
            // receipts equals the gross, so the difference is 0.
            Assert.Equal(("exception", "price_variance", 50400L, 50400L, 0L), (inv.State, inv.Kinds.Single(), inv.Gross, inv.Booked, inv.Difference));
            // Due is the invoice date plus the supplier's 45 days of terms.
            Assert.Equal(("s1", "PO-7", "2024-04-24", 45), (inv.Supplier, inv.PoNumber, inv.Due, inv.TermsDays));
            Assert.Null(DeskInvFlow.Unbilled(po, recs, new[] { inv }, "i2"));    // all billed by i1

            var again = new DeskInv { Id = "i2", No = 2, Number = "inv-100 ", Date = "2024-03-12" };
            again.Lines.Add(new InvLine { Pid = "oil", Qty = 1000, Price = 4000 });
            // Invoice numbers compare ignoring case and trailing spaces, so "inv-100 " repeats
            // INV-100.
            Assert.Equal("duplicate", DeskInvFlow.Record(again, po, null, s, true, new[] { inv }, "u1", "Ann", "t"));
            Assert.Equal("date", DeskInvFlow.Check(new DeskInv { Number = "a", Date = "x" }, null));

            // Accepting needs the right and a non-blank note.
            Assert.Equal("right", DeskInvFlow.Accept(inv, false, "m", "M", "ok", "t"));
            Assert.Equal("note", DeskInvFlow.Accept(inv, true, "m", "M", " ", "t"));
            // Returning 6 oil is refused when only 5 were billed.
            Assert.Equal("qty", DeskInvFlow.ReturnGoods(inv, new Dictionary<string, long> { { "oil", 6000 } }, 1000, true, "m", "M", "bad", "t"));
            Assert.Equal("", DeskInvFlow.AskCredit(inv, true, "m", "M", "rice dearer than agreed", "t"));
            Assert.Equal(("disputed", true), (inv.State, inv.CreditAsked));
            // A disputed invoice can't be posted until it is accepted.
            Assert.Equal("state", DeskInvFlow.Post(inv, true, "m", "M", "t"));
            Assert.Equal("", DeskInvFlow.Accept(inv, true, "m", "M", "agreed by phone", "t"));
            Assert.Equal("", DeskInvFlow.Post(inv, true, "m", "M", "t"));
            Assert.Equal(("posted", 0L), (inv.State, inv.PostedAmount));
            Assert.Equal(new[] { "recorded", "credit_asked", "accepted", "posted" }, inv.History.Select(e => e.What));
            // A posted invoice can't be rematched.
            Assert.Equal("state", DeskInvFlow.Rematch(inv, po, ub, s, true, "u", "U", "t"));
            var back = DeskInv.FromJson(inv.ToJson());
            // Ref is "SI-" plus No, and the match lines and billed products survive the JSON round
            // trip.
            Assert.Equal(("SI-1", "posted", 2, 2), (back.Ref, back.State, back.Match.Count, back.Billed.Count));

            // 6 tins at 42.00 + 14% against 40.00 agreed; two go back, so four are left to bill.
            var po2 = new PurchaseOrder { Id = "po2", No = 8, SupplierId = "s2", Lines = new List<PoLine> { new PoLine { ProductId = "oil", Qty = 6, UnitCost = 40m } } };
            var got = new List<Receiving> { new Receiving { PoId = "po2", ProductId = "oil", Qty = 6, UnitCost = 40m } };
            var tins = new DeskInv { Id = "i3", No = 3, Number = "INV-200", Date = "2024-03-15", VatMode = VatModes.Exclusive, VatRate = 1400 };
            tins.Lines.Add(new InvLine { Pid = "oil", Qty = 6000, Price = 4200 });
            Assert.Equal("", DeskInvFlow.Record(tins, po2, DeskInvFlow.Unbilled(po2, got, null, ""), s, true, null, "u", "U", "t"));
            // Net 6 × 42.00 = 252.00 and VAT 14% = 35.28. Booked is the 240.00 received at 40.00.
            // The due day uses the default 30 days because s2 has no terms set.
            Assert.Equal((25200L, 3528L, 28728L, 24000L, "2024-04-14"), (tins.Net, tins.Vat, tins.Gross, tins.Booked, tins.Due));
            Assert.Equal("", DeskInvFlow.ReturnGoods(tins, new Dictionary<string, long> { { "oil", 2000 } }, 8400, true, "m", "M", "two tins dented", "t"));
            // Two tins at 42.00 make 84.00 returned.
            Assert.Equal(("returned", 8400L), (tins.State, tins.ReturnedValue));
            // With two tins returned, 4 oil worth 4 × 40.00 stay to be billed.
            Assert.Equal(new[] { 4000L, 16000L }, DeskInvFlow.Unbilled(po2, got, new[] { tins }, "")["oil"]);

            // An invoice for 5 of the 20 rice bills only those; the rest and the oil stay to be billed.
            var part = new DeskInv { Id = "i4", No = 4, Number = "INV-300", Date = "2024-03-20" };
            part.Lines.Add(new InvLine { Pid = "rice", Qty = 5000, Price = 1520 });
            Assert.Equal("", DeskInvFlow.Record(part, po, DeskInvFlow.Unbilled(po, recs, null, ""), s, true, null, "u", "U", "t"));
            Assert.Equal((1, 5000L, 7600L), (part.Billed.Count, part.Billed["rice"], part.Booked));      // 304.00 * 5/20
            // The 15 rice left keep their share of the received value: 304.00 − 76.00 = 228.00.
            Assert.Equal(new[] { 15000L, 22800L }, DeskInvFlow.Unbilled(po, recs, new[] { part }, "")["rice"]);
        }

        // Payables -> each supplier's balance spread over its newest invoices, by age.
        [Fact]
        public void PayablesAgeing_BucketsPerSupplier()
        {
            // Only s1 has terms set (45 days); other suppliers use the default.
            var s = new ProcSettings(); s.SupplierTerms["s1"] = 45;
            // Entries without a Type are invoices whose Note is their reference. Payments and
            // credits reduce the balance, while s4's "ADJUST" entry adds to it.
            var pay = new List<PayableEntry>
            {
                new PayableEntry { Time = new DateTime(2024, 1, 10), SupplierId = "s1", SupplierName = "Grain Co", Amount = 500m, Note = "SI-1" },
                new PayableEntry { Time = new DateTime(2024, 3, 1), SupplierId = "s1", Amount = 300m, Note = "SI-2" },
                new PayableEntry { Time = new DateTime(2024, 4, 20), SupplierId = "s1", Amount = 200m, Note = "SI-3" },
                new PayableEntry { Time = new DateTime(2024, 4, 25), Type = PayableEntry.Payment, SupplierId = "s1", Amount = 350m },
                new PayableEntry { Time = new DateTime(2024, 2, 1), SupplierId = "s2", SupplierName = "Oil Ltd", Amount = 100m, Note = "SI-9" },
                new PayableEntry { Time = new DateTime(2024, 2, 2), SupplierId = "s3", Amount = 50m },
                new PayableEntry { Time = new DateTime(2024, 2, 3), Type = PayableEntry.Credit, SupplierId = "s3", Amount = 80m },
                new PayableEntry { Time = new DateTime(2024, 4, 1), Type = PayableEntry.Payment, SupplierId = "s4", Amount = 20m },
                new PayableEntry { Time = new DateTime(2024, 4, 2), Type = "ADJUST", SupplierId = "s4", Amount = 50m }
            };
            var rows = DeskAgeing.Of(pay, s, new DateTime(2024, 5, 1));
            // s3 owes 50 but has 80 credited, so it is in credit and drops out.
            Assert.Equal(new[] { "s1", "s2", "s4" }, rows.Select(r => r.Id));            // s3 is in credit
            // 650 owed: SI-3 (due 4 June) 200 current, SI-2 (due 15 April) 300 at 16 days, 150 of SI-1 at 67 days.
            var a = rows[0].Ageing;
            // Buckets are current, 1–30, 31–60, 61–90 and over 90 days past due; the balance fills
            // the newest invoices first.
            Assert.Equal(new[] { 20000L, 30000L, 0L, 15000L, 0L }, a.Totals);
            // Items are listed oldest first.
            Assert.Equal(new[] { "SI-1", "SI-2", "SI-3" }, a.Items.Select(i => i.Ref));
            Assert.Equal((15000L, 67), (a.Items[0].Open, a.Items[0].DaysOver));
            // s2's invoice, on the default terms, lands in the 31–60 bucket.
            Assert.Equal(new[] { 0L, 0L, 10000L, 0L, 0L }, rows[1].Ageing.Totals);       // 60 days past 2 March
            // s4's 50 added less 20 paid leaves 30.00 with no invoice to explain it, placed in the
            // current bucket.
            Assert.Equal((3000L, 3000L), (rows[2].Ageing.Unexplained, rows[2].Ageing.Totals[0]));   // no invoice behind it
            Assert.Equal((3, 4), (Ageing.Bucket(90), Ageing.Bucket(91)));
            // A negative balance yields no ageing at all.
            Assert.Equal(0, Ageing.Of(new List<AgeItem>(), -500, DateTime.Today).Total);
        }

        // A batch of sauce: ingredients leave, jars arrive at the averaged cost.
        [Fact]
        public void PreparedBatch_CostAndMoves()
        {
            Host.Reset();
            try
            {
                var tom = new Product { Id = "tom", Name = "Tomato", Stock = 50, Cost = 2m, Par = 10 };
                var oil = new Product { Id = "oil", Name = "Oil", Stock = 10, Cost = 8m, Par = 2 };
                // The recipe's "@10" says one batch makes 10 jars, using 3 tomatoes and 0.5 oil.
                var sauce = new Product { Id = "sauce", Name = "Sauce jar", Stock = 5, Cost = 1.5m, Recipe = "@10;tom=3;oil=0.5" };
                var salt = new Product { Id = "salt", Name = "Salt", Stock = 1, Cost = 0.3m };
                var prods = new List<Product> { tom, oil, sauce, salt };
                // A product without a recipe, or a quantity of 0, is refused.
                Assert.Equal(PrepBatches.ErrNoRecipe, PrepBatches.Validate(salt, 1));
                Assert.Equal(PrepBatches.ErrBadQty, PrepBatches.Validate(sauce, 0));
                Assert.Equal("", PrepBatches.Validate(sauce, 20));
                var takes = PrepBatches.Takes(prods, sauce, 20);                  // 20 jars of a recipe making 10
                // 20 jars is two batches: 6 tomatoes and 1 oil.
                Assert.Equal(new[] { 6m, 1m }, takes.Select(t => t.Qty));
                Assert.Equal(2000L, PrepBatches.CostOf(takes, "sauce"));           // 6*2 + 1*8
                var reference = PrepBatches.Reference(sauce, Stamps.Make("T1", 9, new DateTimeOffset(2024, 4, 1, 8, 0, 0, Cairo)));
                // The reference joins "prepare:", the product id and the stamp's terminal and
                // sequence.
                Assert.Equal("prepare:sauce@T1#9", reference);

                // Begin opens a batch of stock moves on the shared store; Apply queues them and
                // nothing lands until Commit.
                var batch = Host.Stock.Begin();
                PrepBatches.Apply(prods, sauce, 20, batch, reference, "chef");
                batch.Commit();
                // 5 at 1.50 and 20 at 1.00 -> 25 at 1.10
                Assert.Equal((25m, 1.1m, 20m, true), (sauce.Stock, sauce.Cost, sauce.Par, sauce.PreparedAhead));
                // 50 − 6 tomatoes and 10 − 1 oil.
                Assert.Equal((44m, 9m), (tom.Stock, oil.Stock));
                var moves = ((MemoryStock)Host.Stock).Movements;
                // Ingredients leave first, then the jars arrive.
                Assert.Equal(new[] { "tom", "oil", "sauce" }, moves.Select(m => m.ProductId));
                Assert.All(moves, m => Assert.Equal((StockMoves.Prepare, reference), (m.Kind, m.Ref)));
                // Selling 2 jars now touches only the sauce's own stock, not its ingredients.
                Assert.Equal("sauce", Recipes.Effect(prods, sauce, 2, "", true).Single().Product.Id);   // sold from its own stock now
            }
            finally { Host.Reset(); }
        }

        // A shelf's value, the refill list from a back room, and what a count changed.
        [Fact]
        public void WarehouseFigures_ValueRefillVariance()
        {
            var costs = new Dictionary<string, long> { { "rice", 1500 }, { "oil", 4000 }, { "salt", 300 } };
            // The key "branch~location" splits into Branch and Loc. Salt at 0 is left out, and
            // sugar counts in units but adds no value without a cost.
            var v = WhMath.Value("main~L2", new Dictionary<string, long> { { "rice", 12500 }, { "oil", 3000 }, { "salt", 0 }, { "sugar", 2000 } }, costs);
            Assert.Equal(("main", "L2", 3, 17500L, 30750L), (v.Branch, v.Loc, v.Products, v.Units, v.Value));   // 187.50 + 120; sugar has no cost

            // Pars are thousandths; oil has only a minimum, and tea has neither, so it never needs
            // refilling.
            var pars = new List<WhPar> { new WhPar { Pid = "rice", Min = 5000, Max = 20000, Bin = "A1" }, new WhPar { Pid = "oil", Min = 4000 }, new WhPar { Pid = "salt", Min = 2000, Max = 10000 }, new WhPar { Pid = "sugar", Min = 1000, Max = 5000 }, new WhPar { Pid = "tea" } };
            var onHand = new Dictionary<string, long> { { "rice", 3000 }, { "oil", 1000 }, { "salt", 500 }, { "sugar", 2000 } };
            var inbound = new Dictionary<string, long> { { "rice", 1000 }, { "oil", 1000 } };
            // Arguments are shelf stock, stock already on its way, pars, back-room stock, the
            // source key, names and costs.
            var refill = WhMath.Refill(onHand, inbound, pars, new Dictionary<string, long> { { "rice", 50000 }, { "salt", 4000 } }, "main~L9", new Dictionary<string, string> { { "rice", "Rice" } }, costs);
            Assert.Equal(new[] { "oil", "salt", "rice" }, refill.Select(r => r.Pid));   // no max first, then the emptiest
            // Oil, with no max, fills to its min: 4000 − (1000 + 1000) = 2000. Salt fills to max:
            // 10000 − 500. Rice fills to max after inbound: 20000 − 4000. Sugar is above its min.
            Assert.Equal(new[] { 2000L, 9500L, 16000L }, refill.Select(r => r.Need));
            Assert.Equal(new[] { 0L, 4000L, 16000L }, refill.Select(r => r.Qty));       // the back room has no oil, 4 salt
            // Without a back room every line is to be bought in full.
            Assert.All(WhMath.Refill(onHand, inbound, pars, null, "", null, null), r => Assert.True(r.Buy && r.Qty == r.Need));

            var count = new List<WhCountLine>
            {
                new WhCountLine { Pid = "rice", Expected = 10000, Counted = 9000, Cost = 1500 },
                new WhCountLine { Pid = "oil", Expected = 3000, Counted = 3500, Cost = 4000 },
                new WhCountLine { Pid = "salt", Expected = 1000, Counted = 1000, Cost = 300 },
                new WhCountLine { Pid = "tea", Expected = 500, Cost = 2500 }
            };
            var x = WhMath.Variance(count);
            Assert.Equal((4, 3, 1, 1, 1), (x.Lines, x.Counted, x.Over, x.Under, x.Same));
            // Values are hundredths: 0.5 oil × 40.00 = 20.00 over, 1 rice × 15.00 = 15.00 under,
            // 5.00 net.
            Assert.Equal((500L, 1000L, 2000L, 1500L, 500L), (x.UnitsOver, x.UnitsUnder, x.ValueOver, x.ValueUnder, x.Net));

            // The shelf under a plain branch key, a negative row and per-row truncation: 9000 + 499 (1.5 milk at 3.33).
            var floor = WhMath.Value("b1", new Dictionary<string, long> { { "flour", 4000 }, { "milk", 1500 }, { "eggs", -2000 } }, new Dictionary<string, long> { { "flour", 2250 }, { "milk", 333 }, { "eggs", 1000 } });
            // A key without "~" gives the branch as location too. The negative eggs row is left
            // out of products, units and value.
            Assert.Equal(("b1", "b1", 2, 5500L, 9499L), (floor.Branch, floor.Loc, floor.Products, floor.Units, floor.Value));
            var fill = WhMath.Refill(new Dictionary<string, long> { { "milk", 1500 }, { "eggs", -2000 } }, new Dictionary<string, long> { { "milk", 500 } },
                new List<WhPar> { new WhPar { Pid = "milk", Min = 2000 }, new WhPar { Pid = "salt", Min = 1500 }, new WhPar { Pid = "jam", Max = 2000 }, new WhPar { Pid = "eggs", Min = 1000, Max = 3000 } },
                new Dictionary<string, long> { { "salt", -5 }, { "jam", 3000 } }, "b1~L2", null, null);
            // Milk's 1.5 on hand plus 0.5 inbound reaches its min. Eggs at −2 need 3 − (−2) = 5
            // but the back room has none. A negative back-room figure for salt gives nothing.
            Assert.Equal(new[] { ("eggs", 5000L, 0L), ("jam", 2000L, 2000L), ("salt", 1500L, 0L) }, fill.Select(r => (r.Pid, r.Need, r.Qty)));   // milk sits at its min; jam and salt tie on 0, by name
            var odd = WhMath.Variance(new[] { new WhCountLine { Expected = 3, Counted = 0, Cost = 2500 }, new WhCountLine { Expected = 1500, Counted = 1501, Cost = 333 } });
            Assert.Equal((1, 1, 0L, 7L, -7L), (odd.Over, odd.Under, odd.ValueOver, odd.ValueUnder, odd.Net));   // -7.5 and +0.333 truncate toward zero

            // Bin scope compares trimmed and ignoring case, while category scope tells "Food" and
            // "food" apart.
            Assert.True(WhMath.InScope(WhMath.ScopeBin, "a1 ", "x", " A1"));
            Assert.False(WhMath.InScope(WhMath.ScopeCategory, "Food", "food", ""));
            List<string> twice;
            // Serials split on line breaks, commas, semicolons and tabs, are upper-cased with
            // spaces removed, and are kept once each; the repeats come back in twice.
            Assert.Equal(new[] { "AB1", "C2" }, WhMath.Serials("ab1\r\nAB 1, c2;c2\tc2", out twice));
            Assert.Equal(new[] { "AB1", "C2" }, twice);
            // A serial over 60 characters reads as empty.
            Assert.Equal("", WhMath.Serial(new string('x', 61)));
            // The transfer number comes from a "no=" query or a leading "#", else 0.
            Assert.Equal((123L, 45L, 0L), (WhMath.TransferNo("https://x/t?no=123"), WhMath.TransferNo("#45"), WhMath.TransferNo("abc")));
            // Kind codes are translated and joined; the empty entry between commas is dropped.
            Assert.Equal("short, damaged", WhText.Kinds(L.For("en"), "short,,damaged"));
        }

        // Pick, send, count, receive with close, then settle every issue.
        [Fact]
        public void BranchTransfer_PickReceiveSettle()
        {
            // Different branches with wh_transit set to "transit" move goods in transit; a move
            // within one branch is instant even with null settings.
            var d = new WhDoc { No = 12, FromBranch = "main", ToBranch = "b2", Mode = WhFlow.ModeFor("main", "b2", WhSettings.From(new Dictionary<string, string> { { "wh_transit", "transit" } })) };
            Assert.Equal(("transit", "instant"), (d.Mode, WhFlow.ModeFor("main", "main", null)));
            var rice = new WhLine { Pid = "rice", Name = "Rice", Qty = 10000, Cost = 1500 };
            rice.Lots.Add(new WhLotPart { Lot = "LA", Ref = "R-1", Qty = 6000 });
            rice.Lots.Add(new WhLotPart { Lot = "LB", Ref = "R-2", Qty = 4000 });
            var oil = new WhLine { Pid = "oil", Name = "Oil", Qty = 5000, Cost = 4000 };
            d.Lines.Add(rice); d.Lines.Add(oil);

            // Counting is refused before the goods are sent.
            Assert.Equal("state", WhFlow.Count(d, "rice", 1, true, false, ""));
            Assert.Equal("no_line", WhFlow.Pick(d, "tea", 1, false, ""));
            // The first pick moves the document into Picking.
            Assert.Equal("", WhFlow.Pick(d, "rice", 9000, false, ""));
            Assert.Equal(WhFlow.Picking, d.Status);
            Assert.Equal("", WhFlow.Pick(d, "oil", 2000, true, "sn-1"));
            // "SN 1" and "sn-1" are taken as the same serial, so the second pick is refused.
            Assert.Equal("serial_twice", WhFlow.Pick(d, "oil", 3000, true, "SN 1"));
            Assert.Equal("", WhFlow.Pick(d, "oil", 3000, true, "sn-2"));
            // Rice was picked 9 of 10; oil was picked in full.
            Assert.True(WhFlow.PickDiffers(rice) && !WhFlow.PickDiffers(oil));

            foreach (var l in d.Lines) l.Sent = l.ToSend;                     // the sender dispatches what was picked
            d.Status = WhFlow.InTransit; d.DispatchedAt = "2024-04-25T23:30:00+02:00";
            // 9 rice and 5 oil are on the way, worth 9 × 15.00 + 5 × 40.00 = 335.00.
            Assert.Equal((14000L, 33500L), (d.InTransit, d.SentValue));       // 9 rice at 15 + 5 oil at 40
            var egypt = TimeZoneInfo.CreateCustomTimeZone("EG", TimeSpan.FromHours(2), "EG", "EG");
            // Days are counted in the given zone from the late-evening dispatch; a limit of 3 days
            // is late only from the fourth.
            Assert.Equal(3, WhFlow.DaysOnTheWay(d, new DateTime(2024, 4, 28), egypt));
            Assert.False(WhFlow.Late(d, new DateTime(2024, 4, 28), egypt, 3));
            Assert.True(WhFlow.Late(d, new DateTime(2024, 4, 29), egypt, 3));

            // The rice count names lot reference R-2, which is lot LB.
            Assert.Equal("", WhFlow.Count(d, "rice", 7000, false, false, "R-2"));
            Assert.Equal("", WhFlow.Count(d, "rice", 1000, true, true, ""));
            // Six oil counted against five sent.
            Assert.Equal("", WhFlow.Count(d, "oil", 6000, false, false, ""));     // one more than sent
            // TakeCount gathers the counts into receive lines.
            var counted = WhFlow.TakeCount(d);
            string err;
            // An unknown product receives nothing and reports no_line.
            Assert.Empty(WhFlow.Receive(d, new List<WhReceiveLine> { new WhReceiveLine { Pid = "tea", Good = 1 } }, false, "t", out err));
            Assert.Equal("no_line", err);
            var fx = WhFlow.Receive(d, counted, true, "2024-04-28T10:00:00+02:00", out err);
            Assert.Equal("", err);
            // Only good rice (7) is booked at the receiving branch, and oil only up to the 5 sent;
            // the extra one waits as an issue.
            Assert.Equal(new[] { ("b2", "rice", 7000L), ("b2", "oil", 5000L) }, fx.Select(e => (e.Key, e.Pid, e.Delta)));
            // The scanned lot LB gives its 4 first, and LA covers the remaining 3.
            Assert.Equal(new[] { "LB:4000", "LA:3000" }, fx[0].Lots.Select(p => p.Lot + ":" + p.Qty));   // the scanned lot first
            // Of 9 rice sent, 7 were good and 1 damaged, leaving 1 short; oil is 1 over.
            Assert.Equal(new[] { "rice damaged 1000", "oil over 1000", "rice short 1000" }, d.Issues.Select(i => i.Pid + " " + i.Kind + " " + i.Qty));
            Assert.Equal((WhFlow.Received, 0L, 3), (d.Status, d.InTransit, d.OpenIssues));

            // Keep-and-deduct is not allowed on the damaged issue; keeping it yields one stock
            // effect.
            Assert.Empty(WhFlow.Settle(d, 0, WhFlow.KeepAndDeduct, "m", "t", out err));
            Assert.Equal("action", err);
            Assert.Single(WhFlow.Settle(d, 0, WhFlow.Keep, "mgr", "t1", out err));
            // Writing off the short rice books it in at the receiver and straight out as waste
            // with the lost reason.
            var lost = WhFlow.Settle(d, 2, WhFlow.WriteOff, "mgr", "t2", out err);
            Assert.Equal(new[] { (WhFlow.KindIn, 1000L, ""), ("waste", -1000L, WhFlow.ReasonLost) }, lost.Select(e => (e.Kind, e.Delta, e.Reason)));
            var over = WhFlow.Settle(d, 1, WhFlow.KeepAndDeduct, "mgr", "t3", out err);
            // Keeping the extra oil adds it at b2 and takes it from main; with every issue settled
            // the transfer is done at that time.
            Assert.Equal(new[] { ("b2", 1000L), ("main", -1000L) }, over.Select(e => (e.Key, e.Delta)));
            Assert.Equal((WhFlow.Done, "t3"), (d.Status, d.DoneAt));
            // An issue already settled can't be settled again.
            Assert.Empty(WhFlow.Settle(d, 1, WhFlow.Keep, "m", "t", out err));
            Assert.Equal(WhFlow.IssueSettled, err);

            // Lots a sender's 7 leave as: the scanned A-1 first, the rest by nearest expiry.
            var lots = new List<Lot> { new Lot { Id = "L1", ProductId = "rice", Qty = 3m, Ref = "A-1", Expiry = new DateTime(2024, 6, 1) }, new Lot { Id = "L2", ProductId = "rice", Qty = 5m, Ref = "B-2", Expiry = new DateTime(2024, 5, 10) } };
            // The scanned "a 1" matches lot reference A-1, so L1 gives its 3 first, then L2 the
            // other 4 of the 7.
            Assert.Equal(new[] { "L1:3000", "L2:4000" }, WhFlow.TakeLots(lots, 7000, new[] { "a 1" }, new DateTime(2024, 4, 28), 10000).Select(p => p.Lot + ":" + p.Qty));
            Assert.Equal(3m, lots[0].Qty);                                        // copied, not changed
        }

        // Warehouse settings read, written and checked; locations and pars checked.
        [Fact]
        public void WarehouseSettings_AndLocations()
        {
            var kv = new Dictionary<string, string> { { "wh_on", "true" }, { "wh_transit", "transit" }, { "wh_late_days", "70" }, { "wh_serial_cats", "Phones, phones,,Laptops" }, { "wh_blind", "no" } };
            var w = WhSettings.From(kv);
            // A late-days value of 70 is out of range, so the default 3 stays.
            Assert.Equal((true, true, 3, true), (w.On, w.InTransit, w.LateDays, w.Blind));     // 70 out of range keeps 3
            // Category names are split on commas, trimmed and emptied entries dropped, but names
            // differing only in case are both kept.
            Assert.Equal(new[] { "Phones", "phones", "Laptops" }, w.SerialCats);
            // Matching a serial-tracked category is exact: case and trailing spaces count.
            Assert.True(w.SerialTracked("Phones") && !w.SerialTracked("Phones "));
            // Check names a refused key and returns empty when all are acceptable; keys outside
            // the wh_ set are refused too.
            Assert.Equal("wh_on", WhSettings.Check(kv));                           // "true" reads, but is not written
            Assert.Equal("wh_late_days", WhSettings.Check(new Dictionary<string, string> { { "wh_late_days", "70" } }));
            Assert.Equal("wh_transit", WhSettings.Check(new Dictionary<string, string> { { "wh_transit", "fast" } }));
            Assert.Equal("rst_x", WhSettings.Check(new Dictionary<string, string> { { "rst_x", "1" } }));
            Assert.Equal("", WhSettings.Check(w.ToMap()));
            // What ToMap writes passes Check and reads back unchanged.
            Assert.Equal(w.ToMap(), WhSettings.From(w.ToMap()).ToMap());

            var locs = new[]
            {
                new WhLocation { Id = "main", Branch = "main", Kind = "floor", Selling = true },
                new WhLocation { Id = "L2", Branch = "main", Name = "Back room", Kind = "back" },
                new WhLocation { Id = "L3", Branch = "main", Name = " ", Kind = "back" },
                new WhLocation { Id = "L4", Branch = "main", Name = "Shop 2", Kind = "floor", Selling = true },
                new WhLocation { Id = "L5", Branch = "main", Name = "Truck", Kind = "truck" },
                new WhLocation { Id = "L6", Branch = "main", Name = "Self", Kind = "van", Source = "L6" }
            };
            // Results, in order: the branch's own floor passes; a back room passes; a blank name
            // is refused; a second selling floor is refused; the truck kind is refused; a location
            // sourcing from itself is refused.
            Assert.Equal(new[] { "", "", "name", "selling", "kind", "source" }, locs.Select(l => l.Check()));
            // A location whose Id equals its branch uses the plain branch key, and others use
            // branch~id.
            Assert.Equal(("main", "main~L2"), (locs[0].Key, locs[1].Key));
            // Min may not be negative, max may not be below min, and a bin over 20 characters is
            // refused.
            Assert.Equal(new[] { "", "min", "max", "", "bin" }, new[] { new WhPar { Min = 5, Max = 10 }, new WhPar { Min = -1 }, new WhPar { Min = 5, Max = 3 }, new WhPar { Min = 5 }, new WhPar { Bin = new string('b', 21) } }.Select(p => p.Check()));
            // "~x" has no branch before the separator, so it is not a location key.
            Assert.Equal(("main", "L2", false), (WhKeys.BranchOfKey("main~L2"), WhKeys.LocationOfKey("main~L2"), WhKeys.IsLocationKey("~x")));
            // New location ids are "L" plus a number, and a bare "L" is not one of them.
            Assert.Equal(("L7", true, false, "wh_kind_floor"), (WhKeys.NewLocationId(7), WhKeys.IsMadeLocationId("L7"), WhKeys.IsMadeLocationId("L"), WhKeys.KindKey("truck")));
        }
    }
}
