/*
 * Exercises the restaurant side of the till as plain calculations. It covers splitting and sharing
 * a table bill, round-tripping held orders and kitchen tickets through tab-separated text, the
 * table floor and waiter routing, modifiers and recipes, stock and food-cost reports, delivery
 * orders, channels, drivers and promised times, kiosk limits, and the order and team boards. Each
 * test builds its own sales, products or settings through small helpers (Ln, Held, Kitchen, Move,
 * Delivered) and asserts exact decimals or minor-unit longs. FixedRandom is swapped into
 * Host.Random only inside the kiosk test, and Host.Reset restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using ZalteRio;
using ZalteRio.Restaurant;

namespace SolsaTec.Tests
{
    // Restaurant and food (kitchen timing lives in ShopLogicTests). Money runs on the
    // default country (two minor digits), read through Host, hence the collection.
    [Collection("Host")]
    public class RestaurantTests
    {
        /// <summary>
        /// Name copies the id so asserts can read lines by product id. Discount applies to the
        /// whole line, not per unit: 3.00 off four units is 0.75 each once the line is split.
        /// </summary>
        static SaleLine Ln(string id, decimal qty, decimal price, decimal disc = 0m)
            => new SaleLine { ProductId = id, Name = id, Qty = qty, Price = price, Discount = disc };

        // Kofta 4 x 50 less 3, tea 3 x 10, a refund of -2 x 20; bill discount 10, service 12%,
        // VAT 14% on top: net 177, service 21.24, VAT 27.75, total 225.99.
        static Sale TableBill5()
        {
            // VAT is taken on net plus service: (177 + 21.24) × 14% = 27.7536, kept as 27.75.
            var b = new Sale { Table = "5", VatPercent = 14m, VatAdded = true, ServicePercent = 12m, Discount = 10m };
            b.Lines.Add(Ln("kofta", 4, 50m, 3m)); b.Lines.Add(Ln("tea", 3, 10m)); b.Lines.Add(Ln("refund", -2, 20m));
            return b;
        }

        /// <summary>
        /// Builds one line of one unit whose product id is p followed by the number; partOf passes
        /// straight to PartOf.
        /// </summary>
        static HeldOrder Held(int no, string table, decimal price, int partOf = 0)
        {
            var h = new HeldOrder { No = no, Table = table, PartOf = partOf };
            h.Lines.Add(Ln("p" + no, 1, price));
            return h;
        }

        [Fact]
        public void BillSplit_PartRestRoundMoveAndMerge()
        {
            var bill = TableBill5();
            Assert.Equal(225.99m, bill.Total);
            // Each ask is (line index, units): here one of the four kofta and all three teas.
            var r = BillSplit.ByItems(bill, new[] { new SplitAsk(0, 1), new SplitAsk(1, 3) }, "T5");
            Assert.Equal(new[] { 1m, 3m }, r.Part.Lines.ConvertAll(l => l.Qty));
            Assert.Equal(0.75m, r.Part.Lines[0].Discount);                 // 3.00 over 4 units, one taken
            // Tea was taken in full, so it leaves the rest bill altogether.
            Assert.Equal(new[] { "kofta", "refund" }, r.Rest.Lines.ConvertAll(l => l.ProductId));
            // The line discount follows the units: 3 of the 4 kofta stay, so 2.25 stays with them.
            Assert.Equal(2.25m, r.Rest.Lines[0].Discount);
            Assert.Equal(4.24m, r.Part.Discount);                           // 10 x 79.25 / 187
            // 10 × 79.25 / 187 = 4.238, shown as 4.24; the rest takes 5.76, so the two discounts
            // add back to 10 exactly.
            Assert.Equal(bill.Discount, r.Part.Discount + r.Rest.Discount);
            Assert.Equal("T5", r.Rest.SplitFrom);
            decimal delta;
            // PartsSumToWhole checks the split bills against the original and reports any gap
            // through delta.
            Assert.True(BillSplit.PartsSumToWhole(bill, new[] { r.Part, r.Rest }, out delta));

            int bad;
            // Asks on the same line are summed before the check, and bad reports that line's
            // index.
            Assert.Equal(BillSplit.ErrBadQty, BillSplit.Validate(bill, new[] { new SplitAsk(1, 2), new SplitAsk(1, 2) }, out bad));
            Assert.Equal(1, bad);                                           // 2 + 2 of a 3-unit line
            // Taking all four kofta, all three teas and both refund units would leave nothing
            // behind, so the split is refused. The refund's −2 is asked as 2.
            Assert.Equal(BillSplit.ErrEverything, BillSplit.Validate(bill, new[] { new SplitAsk(0, 4), new SplitAsk(1, 3), new SplitAsk(2, 2) }, out bad));
            // An index past the end of the lines throws, with the error code as the message.
            Assert.Equal(BillSplit.ErrBadLine, Assert.Throws<ArgumentException>(() => BillSplit.ByItems(bill, new[] { new SplitAsk(7, 1) }, "")).Message);
            // 100 over 3 is 33.33 with one cent left over, and that cent goes to the first part.
            Assert.Equal(new[] { 33.34m, 33.33m, 33.33m }, BillSplit.EqualParts(100m, 3));
            // The amounts must cover the bill, and 60 + 30 falls 10 short.
            Assert.Equal(BillSplit.ErrAmounts, BillSplit.ValidateAmounts(100m, new[] { 60m, 30m }));

            var held = new HeldOrder { No = 12, Table = "5", Cashier = "amy" };
            held.Lines.Add(Ln("kofta", 2, 50m)); held.Lines.Add(Ln("tea", 1, 10m));
            // Snapshot records what the kitchen already has. The edits after it raise kofta from 2
            // to 3 and add a cake.
            var sent = BillSplit.Snapshot(held.Lines);
            held.Lines[0].Qty = 3; held.Lines.Add(Ln("cake", 1, 25m));
            // The round holds only the difference, one kofta and one cake, and leaves out the
            // unchanged tea. With a null cashier argument, the held order's cashier is used.
            var round = BillSplit.KitchenRound(held, sent, null);
            Assert.Equal(new[] { "kofta:1", "cake:1" }, round.Lines.ConvertAll(l => l.ProductId + ":" + l.Qty));
            Assert.Equal("amy", round.Cashier);
            // Nothing has changed since this snapshot, so there is no round.
            Assert.Null(BillSplit.KitchenRound(held, BillSplit.Snapshot(held.Lines), "amy"));

            var other = new Sale { Table = "7", CustomerId = "c9", CustomerName = "Nour", Discount = 5m };
            other.Lines.Add(Ln("cola", 2, 15m));
            // Transfer moves the rest to table 9 before the merge, and the merged bill keeps that
            // table.
            BillSplit.Transfer(r.Rest, "9");
            // The merged bill takes its customer from the other bill, the only one with a
            // customer. Its three lines are the rest's kofta and refund plus the cola.
            var merged = BillSplit.Merge(r.Rest, other);
            Assert.Equal("9", merged.Table);
            Assert.Equal(3, merged.Lines.Count);
            Assert.Equal(10.76m, merged.Discount);                          // 5.76 + 5
            Assert.Equal("c9", merged.CustomerId);
            // Merging a bill with itself is refused.
            Assert.Equal(BillSplit.ErrSame, Assert.Throws<ArgumentException>(() => BillSplit.Merge(merged, merged)).Message);
        }

        // BillSplit.cs: both halves of a refund line used to come out positive.
        [Fact]
        public void BillSplit_NegativeLineKeepsItsSignInBothHalves()
        {
            var bill = TableBill5();
            // One unit of the −2 refund line is asked as 1, and both halves keep the minus sign.
            var r = BillSplit.ByItems(bill, new[] { new SplitAsk(0, 1), new SplitAsk(2, 1) }, "");
            Assert.Equal(-1m, r.Part.Lines[1].Qty);
            Assert.Equal(-1m, r.Rest.Lines[2].Qty);
            // Subtotals and totals must add back to the original bill to the cent.
            Assert.Equal(bill.Subtotal, r.Part.Subtotal + r.Rest.Subtotal);
            Assert.Equal(bill.Total, r.Part.Total + r.Rest.Total);
        }

        [Fact]
        public void BillShares_ExactGuestSharesDueAndMerge()
        {
            // Pizza 90, cola 3 x 15 less 1, salad 40; discount 10, service 12%, VAT 14% on top.
            var bill = new Sale { VatPercent = 14m, VatAdded = true, ServicePercent = 12m, Discount = 10m };
            // Goods are 90 + 44 + 40 = 174, less 10 is 164. Service is 19.68, VAT is (164 + 19.68)
            // × 14% = 25.72, and the total is 209.40.
            bill.Lines.Add(Ln("pizza", 1, 90m)); bill.Lines.Add(Ln("cola", 3, 15m, 1m)); bill.Lines.Add(Ln("salad", 1, 40m));
            Assert.Equal(209.40m, bill.Total);
            var plan = new SharePlan();
            foreach (var id in new[] { "a", "b", "c" })
            {
                var g = new ShareGuest { Id = id };
                // Each guest takes one of three parts of the pizza and one of the three colas; the
                // first guest also takes the whole salad (added after the loop).
                g.Items.Add(new ShareItem(0, 1, 3)); g.Items.Add(BillShares.OfQty(1, 1m, 3m));
                plan.Guests.Add(g);
            }
            plan.Guests[0].Items.Add(new ShareItem(2, 1, 1));
            var r = BillShares.Share(bill, plan);
            Assert.True(r.Complete);
            Assert.Equal(84.66m, r.Guests[0].Goods);                        // 30 + 14.66 + 40
            // The three guest totals add up to 209.40 exactly.
            Assert.Equal(new[] { 101.90m, 53.75m, 53.75m }, r.Guests.ConvertAll(g => g.Total));
            // Due works in minor units: the first guest has already paid 10190 of 10190, so owes
            // 0.
            var due = BillShares.Due(r, bill.Total, new Dictionary<string, long> { { "a", 10190 } });
            Assert.Equal(new long[] { 0, 5375, 5375 }, new[] { due["a"], due["b"], due["c"] });
            // Merging the third guest into the second leaves two guests, the second carrying 53.75
            // twice.
            var two = BillShares.Share(bill, BillShares.MergeGuests(plan, r, "c", "b"));
            Assert.Equal(107.50m, two.Guests[1].Total);

            var eq = new SharePlan { Mode = SharePlan.Equally };
            foreach (var id in new[] { "x", "y", "z" }) eq.Guests.Add(new ShareGuest { Id = id });
            var re = BillShares.Share(bill, eq);
            // 209.40 / 3 divides evenly into 69.80 each.
            Assert.Equal(new[] { 69.80m, 69.80m, 69.80m }, re.Guests.ConvertAll(g => g.Total));
            // Merging in equal mode turns the plan into fixed amounts, so the surviving guest
            // holds two shares: 2 × 6980 = 13960 minor units.
            var fixedPlan = BillShares.MergeGuests(eq, re, "z", "x");
            Assert.Equal(SharePlan.Amounts, fixedPlan.Mode);
            Assert.Equal(13960, fixedPlan.Guests[0].Amount);
            // Guests entered without an id share one key; what they owe still adds up to the bill.
            var anon = new SharePlan { Mode = SharePlan.Equally };
            for (int i = 0; i < 3; i++) anon.Guests.Add(new ShareGuest());
            // 20940 is the whole 209.40 in minor units, held under the single empty key.
            Assert.Equal(20940, BillShares.Due(BillShares.Share(bill, anon), bill.Total, null)[""]);

            // Half the pizza and the salad taken: the rest stays unallocated and still adds up.
            var part = new SharePlan();
            // Half the pizza (45) and the salad are taken, so the other 45 of the pizza and the 44
            // of cola leave 89 unallocated.
            part.Guests.Add(new ShareGuest { Id = "a", Items = { new ShareItem(0, 1, 2) } });
            part.Guests.Add(new ShareGuest { Id = "b", Items = { new ShareItem(2, 1, 1) } });
            var rp = BillShares.Share(bill, part);
            Assert.False(rp.Complete);
            Assert.Equal(89m, rp.UnallocatedGoods);
            // The guest totals plus the unallocated total still equal the bill total.
            Assert.Equal(bill.Total, rp.Guests[0].Total + rp.Guests[1].Total + rp.UnallocatedTotal);

            int bad;
            var over = new SharePlan();
            // Two thirds plus one half of the pizza is more than the whole line, so Validate
            // reports ErrOver.
            over.Guests.Add(new ShareGuest { Id = "a", Items = { new ShareItem(0, 2, 3) } });
            over.Guests.Add(new ShareGuest { Id = "b", Items = { new ShareItem(0, 1, 2) } });
            Assert.Equal(BillShares.ErrOver, BillShares.Validate(bill, over, out bad));
            Assert.Equal(1, bad);
            // An unknown mode throws, with ErrMode as the message.
            var odd = new SharePlan { Mode = "halves" };
            odd.Guests.Add(new ShareGuest()); odd.Guests.Add(new ShareGuest());
            Assert.Equal(BillShares.ErrMode, Assert.Throws<ArgumentException>(() => BillShares.Share(bill, odd)).Message);
        }

        [Fact]
        public void HeldOrder_TextRoundTripSaleAndKitchenTicket()
        {
            // Every field is set, so a field lost by HeldText or ParseHeld shows up as a text
            // mismatch.
            var h = new HeldOrder
            {
                No = 31, Time = new DateTime(2026, 12, 14, 13, 5, 0), Table = "Table 4", Cashier = "amy", Discount = 2.5m,
                CustomerId = "c1", CustomerName = "Nour", TicketNo = 88, PartOf = 2, SplitFrom = "T4", Guests = 3,
                KitchenNote = "no onion", Seller = "s1", SellerName = "Sam", PartsTotal = 40m,
                Order = new OrderInfo { Type = "delivery", Channel = "phone", Fee = 1.5m }
            };
            h.PartPlan.Add(20m); h.PartPlan.Add(25.5m);
            h.Parts.Add(new HeldPart { Amount = 20m, Tender = "CARD", Time = h.Time.AddMinutes(3), Cashier = "amy" });
            h.Lines.Add(new SaleLine { ProductId = "p1", Name = "Kofta", Qty = 2, Price = 12.5m, Cost = 5m, Discount = 1m, Modifiers = "Large", Unit = "pc" });
            h.Lines.Add(new SaleLine { ProductId = "p2", Name = "Water", Qty = 1, Price = 3m, Cook = false });
            // HeldText writes CRLF-separated lines, and ParseHeld reads them back.
            var back = Tsv.ParseHeld(Tsv.HeldText(h).Split("\r\n"));
            // Comparing the text with itself checks every written field without an object
            // comparer.
            Assert.Equal(Tsv.HeldText(h), Tsv.HeldText(back));
            // 2 × 12.5 − 1 + 3 = 27, less the 2.5 discount is 24.5; the 1.5 delivery fee is not
            // included.
            Assert.Equal(24.5m, back.Total);
            // KitchenNo comes back equal to the ticket number, 88.
            Assert.Equal(88, back.KitchenNo);
            Assert.False(back.Lines[1].Cook);
            Assert.Equal(1.5m, back.Order.Fee);

            // ToSale carries the held number over as the receipt number, along with the order info
            // and guest count.
            var sale = back.ToSale();
            Assert.Equal(31, sale.ReceiptNo);
            Assert.Equal(24.5m, sale.Total);
            Assert.Equal("phone", sale.Order.Channel);
            Assert.Equal(3, sale.Guests);

            var ticket = Tsv.OrderOf(sale, h.Time.AddMinutes(1));
            Assert.Equal(new[] { "1", "0" }, ticket.Lines.ConvertAll(l => l[2]));   // water goes, not cooked
            // Paused is set only to check that it survives the text round trip.
            ticket.Paused = true;
            var kb = Tsv.ParseOrder(Tsv.SerializeOrder(ticket).Split("\r\n"));
            Assert.Equal(Tsv.SerializeOrder(ticket), Tsv.SerializeOrder(kb));
            Assert.True(kb.Paused);
            // The ticket read back still has status New.
            Assert.Equal(KitchenOrder.New, kb.Status);

            var drinksOnly = new Sale(); drinksOnly.Lines.Add(new SaleLine { Qty = 1, Name = "Water", Cook = false });
            // A sale with no cooked lines gives no kitchen ticket.
            Assert.Null(Tsv.OrderOf(drinksOnly, h.Time));
            // Bad input is skipped: a non-number gives 0, a short LINE is dropped, an unknown key
            // is ignored and a negative guest count becomes 0.
            var junk = Tsv.ParseHeld(new[] { "NO\tabc", "LINE\tp1\tshort", "WHAT\t1", "GUESTS\t-4" });
            Assert.Equal(0, junk.No); Assert.Empty(junk.Lines); Assert.Equal(0, junk.Guests);
        }

        // Tsv.cs: ParseOrder read KEY, SerializeOrder never wrote it.
        [Fact]
        public void KitchenTicket_KeySurvivesTheText()
        {
            var o = new KitchenOrder { OrderNo = 5, Key = "k-5-a" };
            o.Lines.Add(new[] { "1", "Tea", "1" });
            // Key must come back from the serialized text.
            Assert.Equal("k-5-a", Tsv.ParseOrder(Tsv.SerializeOrder(o).Split("\r\n")).Key);
        }

        [Fact]
        public void TableBoard_FloorMoveMergeAndWaiters()
        {
            var held = new List<HeldOrder> { Held(1, "2", 30m), Held(2, "Table 2", 20m, 2), Held(3, "طاولة ٣", 15m),
                Held(4, "Terrace", 50m), Held(5, "takeaway", 9m), Held(6, "", 7m) };
            // There are 4 tables on the floor, and the 3 marks table 3 as the one in the cart, as
            // floor[2] shows.
            var floor = TableBoard.Build(held, 4, 3);
            // Spots 1 to 4 appear even when empty. Terrace is added after them as its own spot,
            // while the takeaway order and the blank-table order get no spot.
            Assert.Equal(new[] { "Table 1", "Table 2", "Table 3", "Table 4", "Terrace" }, floor.ConvertAll(s => s.Label));
            // "2" and "Table 2" both land on table 2, and the Arabic label with an Arabic-Indic
            // three lands on table 3.
            Assert.Equal(new[] { 0, 2, 1, 0, 1 }, floor.ConvertAll(s => s.Orders));
            // Table 2's total is 30 + 20.
            Assert.Equal(50m, floor[1].Total);
            Assert.Equal(1, floor[1].Held.No);                          // "2" and "Table 2" both on table 2's spot
            Assert.True(floor[2].InCart);
            // Only the order marked takeaway is listed; the blank-table order is not.
            Assert.Equal(5, Assert.Single(TableBoard.Takeaway(held, 0)).No);

            // "2" and "Table 2" are the same table, table 3 is taken and table 1 is free. A move
            // to takeaway is accepted in this spelling too.
            Assert.Equal(TableBoard.MoveCheck.SameTable, TableBoard.CheckMove(held[0], "Table 2", held));
            Assert.Equal(TableBoard.MoveCheck.TargetBusy, TableBoard.CheckMove(held[0], "3", held));
            Assert.Equal(TableBoard.MoveCheck.Ok, TableBoard.CheckMove(held[0], "1", held));
            Assert.Equal(TableBoard.MoveCheck.Ok, TableBoard.CheckMove(held[0], "Take-Away", held));
            HeldOrder into;
            // A merge needs an occupied target; the Arabic-Indic three finds order 3 and returns
            // it through into.
            Assert.Equal(TableBoard.MergeCheck.Ok, TableBoard.CheckMerge(held[3], "٣", held, out into));
            Assert.Equal(3, into.No);
            Assert.Equal(TableBoard.MergeCheck.TargetFree, TableBoard.CheckMerge(held[3], "1", held, out into));
            Assert.Null(into);

            // Keys fold table words and digits: the English and Arabic forms of table 22 both give
            // T22, an unknown word keeps its text, and "take away" gives TAKEAWAY.
            Assert.Equal(new[] { "T22", "T22", "Room 12", "TAKEAWAY" },
                new[] { TableText.Key("Table 22"), TableText.Key("طاولة ٢٢"), TableText.Key("Room 12"), TableText.Key("take away") });
            // From Available, epoch 4 moves to 5.
            Assert.Equal(5, TableStates.NextEpoch(TableStates.Available, 4));
            Assert.False(TableStates.CanSeat(TableStates.Dirty));
            // A dirty table cannot be seated and refuses guests with table_not_ready; an occupied
            // one answers visit_closed for the arguments given.
            Assert.Equal("table_not_ready", TableStates.GuestRefusal(TableStates.Dirty, 4, -1));
            Assert.Equal("visit_closed", TableStates.GuestRefusal(TableStates.Occupied, 4, 3));

            var a = new TableAssignment { Spot = "T2", Primary = "w1", Assistants = { "w2", "w1" } };
            // The primary is absent from the first list but an assistant is present, so routing
            // goes to that assistant only.
            var r = ServiceRouting.Route(a, new[] { "w2", "w3", "m1" }, new[] { "w1", "w2", "w3" });
            Assert.Equal(RouteResult.Assigned, r.Mode);
            Assert.Equal(new[] { "w2" }, r.Recipients);
            // No assigned waiter is in the first list, so the mode falls back to AllOnDuty and
            // both listed names are reached, in the order given.
            r = ServiceRouting.Route(a, new[] { "W10", "w3" }, new[] { "w1", "w3", "W10" });
            Assert.Equal(RouteResult.AllOnDuty, r.Mode);
            Assert.Equal(new[] { "W10", "w3" }, r.Recipients);
            // A first list with no one from the second list gives Exception.
            Assert.Equal(RouteResult.Exception, ServiceRouting.Route(a, new[] { "m1" }, new[] { "w1" }).Mode);
            // The assistant alone does not make the holder active.
            Assert.False(ServiceRouting.HolderActive(a, new[] { "w2" }));
        }

        [Fact]
        public void Modifiers_ParseResolveAndDescribe()
        {
            const string spec = "Size:Small=0|Medium=5|Large=9.50; Extras*:Cheese=3|Olives=2.25; :bad; Empty:";
            // Parsing keeps two groups: a star after the name makes Extras multi-choice, and the
            // group with no name and the group with no options are dropped.
            var groups = ModifierRules.Parse(spec);
            Assert.Equal(new[] { "Size", "Extras" }, groups.ConvertAll(g => g.Name));
            Assert.True(groups[1].Multi);
            // Format drops spaces and trailing zeros, so 9.50 is written 9.5.
            Assert.Equal("Size:Small=0|Medium=5|Large=9.5;Extras*:Cheese=3|Olives=2.25", ModifierRules.Format(groups));
            // Options without prices are valid, and text that is not Group:options gives a message
            // quoting it.
            Assert.Null(ModifierRules.Validate("Size:S|M"));
            Assert.Equal("Cannot read the modifiers at \"oops\"; write Group:Option=price|Option", ModifierRules.Validate("Size:S;oops"));

            string text, bad; decimal delta;
            // An empty return means no error. Picks are trimmed and duplicates count once, so the
            // delta is 9.50 + 3 + 2.25 = 14.75.
            Assert.Equal("", ModifierChoice.Resolve(spec, new[] { "Cheese", " Large ", "Olives", "Cheese" }, "en", out text, out delta, out bad));
            Assert.Equal("Large, Cheese, Olives", text);                   // rule order, picks once
            Assert.Equal(14.75m, delta);
            // With no picks, the single-choice group falls back to its first option.
            ModifierChoice.Resolve(spec, new string[0], "en", out text, out delta, out bad);
            Assert.Equal("Small", text);                                    // exactly-one group's default
            // Two picks in a single-choice group fail with one_choice, and bad names the group; an
            // unknown pick fails with bad_modifier, and bad names the pick.
            Assert.Equal("one_choice", ModifierChoice.Resolve(spec, new[] { "Small", "Large" }, "en", out text, out delta, out bad));
            Assert.Equal("Size", bad);
            Assert.Equal("bad_modifier", ModifierChoice.Resolve(spec, new[] { "Ketchup" }, "en", out text, out delta, out bad));
            Assert.Equal("Ketchup", bad);
            // With Arabic, the joiner is the Arabic comma.
            ModifierChoice.Resolve(spec, new[] { "Cheese" }, "ar", out text, out delta, out bad);
            Assert.Equal("Small، Cheese", text);
            // Split accepts both the Arabic and the Latin comma.
            Assert.Equal(new[] { "Large", "Cheese", "Olives" }, ModifierChoice.Split("Large، Cheese, Olives"));
            // Describe gives deltas in minor units, so 9.5 becomes 950.
            Assert.Equal("[{\"name\":\"Size\",\"multi\":false,\"options\":[{\"name\":\"S\",\"delta\":0},{\"name\":\"L\",\"delta\":950}]}]",
                JsonText.Write(ModifierChoice.Describe("Size:S=0|L=9.5")));
        }

        [Fact]
        public void OnlineMenu_PublishVerdictsSignatureAndPages()
        {
            var now = new DateTime(2026, 12, 14, 12, 0, 0);
            // The two calls differ only in the last flag, which turns Wait into Publish.
            Assert.Equal(MenuAutoPlan.Verdict.Wait, MenuAutoPlan.Decide(true, true, true, now.AddMinutes(-5), now, 3, false));
            Assert.Equal(MenuAutoPlan.Verdict.Publish, MenuAutoPlan.Decide(true, true, true, now.AddMinutes(-5), now, 3, true));
            // A count of 20 gives CapReached.
            Assert.Equal(MenuAutoPlan.Verdict.CapReached, MenuAutoPlan.Decide(true, true, true, now.AddHours(-1), now, 20, true));
            // With the second flag off, there is nothing to publish.
            Assert.Equal(MenuAutoPlan.Verdict.Nothing, MenuAutoPlan.Decide(true, false, true, DateTime.MinValue, now, 0, false));
            // A count of 7 stored for the day before reads as 0 today.
            Assert.Equal(0, MenuAutoPlan.CountToday("2026-12-13", 7, now));
            // A claim is not yet due at 10 minutes but is due at 16.
            Assert.False(MenuAutoPlan.ClaimDue(true, true, false, true, now.AddMinutes(-10), now));
            Assert.True(MenuAutoPlan.ClaimDue(true, true, false, true, now.AddMinutes(-16), now));

            var ps = new List<Product> {
                new Product { Id = "1", Name = "Tea", Category = "Drinks", Price = 10m, SalePrice = 8m, Active = true, Image = "tea.png" },
                new Product { Id = "2", Name = "Flour", Category = "Drinks", Price = 1m, Active = true, Ingredient = true },
                new Product { Id = "3", Name = "Cake", Category = "Sweets", Price = 25m, Active = true } };
            // The image version comes from the callback, fixed here at v1, so only product and
            // shop changes move the signature.
            Func<string> sig = () => MenuAutoPlan.Signature(new[] { "Drinks", "Sweets" }, ps, true, true, "Shop", "0100", "ar", 10, img => "v1");
            string s1 = sig();
            // A category with no products leaves the signature unchanged.
            Assert.Equal(s1, MenuAutoPlan.Signature(new[] { "Drinks", "Sweets", "Empty" }, ps, true, true, "Shop", "0100", "ar", 10, img => "v1"));
            ps[1].Price = 2m;                                                // an ingredient is not on the menu
            Assert.False(MenuAutoPlan.Changed(s1, sig()));
            // A sale-price change on a menu item does change it.
            ps[0].SalePrice = 7m;
            Assert.True(MenuAutoPlan.Changed(s1, sig()));

            var cats = new List<KeyValuePair<string, List<int>>> {
                new("A", new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 }), new("B", new List<int>()), new("C", new List<int> { 1, 2, 3 }) };
            // 13 items at up to 6 per page need 3 pages, spread 5, 4, 4 rather than 6, 6, 1; the
            // empty category B gives no page.
            var pages = MenuPaging.Pages(cats, 6);
            Assert.Equal(new[] { "A1/3:5", "A2/3:4", "A3/3:4", "C1/1:3" }, pages.ConvertAll(p => p.Cat + p.Part + "/" + p.Parts + ":" + p.Items.Count));
            // A page size of 0 gives no pages.
            Assert.Empty(MenuPaging.Pages(cats, 0));
        }

        static List<Product> Kitchen() => new List<Product> {
            new Product { Id = "cola", Name = "Cola", Unit = "l", Cost = 20m, Active = true, Ingredient = true, Par = 10m, Stock = 2m },
            new Product { Id = "ice", Name = "Ice", Unit = "pc", Cost = 0.1m, Active = true, Ingredient = true, Par = 100m, Stock = 9m },
            new Product { Id = "lemon", Name = "Lemon", Unit = "kg", Cost = 40m, Active = true, Stock = 0.5m },
            new Product { Id = "syrup", Name = "Syrup", Unit = "l", Active = true, Recipe = "@2;lemon=100 g;cola=0.5 l" },
            new Product { Id = "drink", Name = "Cola drink", Price = 11.40m, Active = true, Recipe = "cola=0.33 l; ice=2 pc; lemon=5 g",
                RecipeMods = "Large:*=x1.5|ice=+1 pc;No ice:ice=x0", Modifiers = "Size:Regular|Large;Ice*:No ice" },
            new Product { Id = "roti", Name = "Roti", Price = 3m, Active = true, Recipe = "@12;cola=600 ml" },
            new Product { Id = "punch", Name = "Punch", Price = 20m, Active = true, Recipe = "syrup=0.2 l;ice=3" },
            new Product { Id = "stew", Name = "Stew", Price = 30m, Cost = 9m, Active = true, Recipe = "lemon=1", PreparedAhead = true, Par = 5m } };

        [Fact]
        public void Recipes_ParseFormatValidateAndUnits()
        {
            var ps = Kitchen();
            decimal y;
            // @12 is the yield; items without an equals sign, a value or a name are dropped.
            var lines = Recipes.Parse("@12; cola=0.33 l;ice=2 pc; bad; salt=; =3", out y);
            Assert.Equal(12m, y);
            Assert.Equal("@12;cola=0.33 l;ice=2 pc", Recipes.Format(lines, y));
            // Mod entries with no option name, and the one whose value has neither x nor +, do not
            // survive Format.
            var mods = Recipes.ParseMods("Large:*=x1.5|ice=+1 pc;No ice:ice=x0; :cola=+1;X:cola=5");
            Assert.Equal("Large:*=x1.5|ice=+1 pc;No ice:ice=x0", Recipes.FormatMods(mods));

            // A quantity without a unit is accepted.
            Assert.Null(Recipes.Validate("cola=0.33 l;ice=2", ps, "drink"));
            Assert.Equal("A dish cannot be an ingredient of itself", Recipes.Validate("drink=1", ps, "drink"));
            Assert.Equal("Unit \"kg\" does not convert to the unit of Cola", Recipes.Validate("cola=2 kg", ps, "drink"));
            // A yield of 0 cannot be read.
            Assert.Equal("Cannot read \"@0\"; write ingredient=qty unit", Recipes.Validate("@0;cola=1", ps, "x"));
            // Punch's recipe uses syrup, which has a recipe of its own, so punch is refused as an
            // ingredient.
            Assert.Equal("Punch has a recipe with made ingredients of its own; recipes go one level deep only", Recipes.Validate("punch=1", ps, "x"));
            var drink = ps[4];
            Assert.Null(Recipes.ValidateMods(drink.RecipeMods, drink.Recipe, drink.Modifiers, ps));
            // Huge is not an option of the drink's modifiers.
            Assert.Equal("Unknown option: Huge", Recipes.ValidateMods("Huge:ice=+1", drink.Recipe, drink.Modifiers, ps));
            foreach (bool arabic in new[] { false, true })                  // only English ships, so both read it
            {
                Assert.Equal("Unknown ingredient: milk", Recipes.Validate("milk=1", ps, "drink", arabic));
                Assert.Equal("A dish cannot be an ingredient of itself", Recipes.Validate("drink=1", ps, "drink", arabic));
                Assert.Equal("Unknown ingredient: syrup", Recipes.ValidateMods("Large:syrup=+1", drink.Recipe, drink.Modifiers, ps, arabic));
                Assert.Equal("Unit \"kg\" does not convert to the unit of Ice", Recipes.ValidateMods("Large:ice=+1 kg", drink.Recipe, drink.Modifiers, ps, arabic));
            }

            // Lemon and syrup are not flagged as ingredients yet come back; each is named in
            // another product's recipe.
            Assert.Equal(new[] { "cola", "ice", "lemon", "syrup" }, Recipes.Ingredients(ps).ConvertAll(p => p.Id));
            // Punch reaches cola only through syrup, so it is not listed.
            Assert.Equal(new[] { "syrup", "drink", "roti" }, Recipes.UsedIn(ps, "cola").ConvertAll(p => p.Id));
            decimal r;
            // 250 gram is 0.25 kg, and box to pc uses the given 24 per box. Litres to kilograms
            // fails, as does pc to pack with no factor.
            Assert.True(RecipeUnits.Convert(250m, "gram", "kg", 0m, out r)); Assert.Equal(0.25m, r);
            Assert.True(RecipeUnits.Convert(2m, "box", "pc", 24m, out r)); Assert.Equal(48m, r);
            Assert.False(RecipeUnits.Convert(1m, "l", "kg", 0m, out r));
            Assert.False(RecipeUnits.Convert(3m, "pc", "pack", 0m, out r));
        }

        [Fact]
        public void Recipes_IngredientsTakenAndDishCost()
        {
            var ps = Kitchen();
            Func<List<RecipeNeed>, string> show = n => string.Join(" ", n.ConvertAll(x => x.Product.Id + "=" + x.Qty.ToString("0.####", Fmt.Inv)));
            // For two drinks: cola 0.33 × 2, ice 2 × 2, and lemon 5 g × 2 = 10 g, shown as 0.01 in
            // lemon's kg.
            Assert.Equal("cola=0.66 ice=4 lemon=0.01", show(Recipes.Needs(ps, ps[4], 2, "")));
            // Ice is (2 × 1.5 + 1) × 2 = 8, and cola is 0.33 × 1.5 × 2 = 0.99.
            Assert.Equal("cola=0.99 ice=8 lemon=0.015", show(Recipes.Needs(ps, ps[4], 2, "Large")));   // x1.5, then +1 ice
            Assert.Equal("cola=0.15", show(Recipes.Needs(ps, ps[5], 3, "")));                            // 0.6 l over 12, x3
            // Punch takes 0.2 l of syrup that yields 2, a factor of 0.1: lemon 100 g becomes 10 g
            // = 0.01 kg and cola 0.5 becomes 0.05, plus 3 ice.
            Assert.Equal("lemon=0.01 cola=0.05 ice=3", show(Recipes.Needs(ps, ps[6], 1, "")));           // syrup expanded
            // A quantity of −1 gives negative amounts of each ingredient. With the last flag off,
            // the dish itself is the only item.
            Assert.Equal("cola=-0.33 ice=-2 lemon=-0.005", show(Recipes.Effect(ps, ps[4], -1, "", true)));
            Assert.Equal("drink=2", show(Recipes.Effect(ps, ps[4], 2, "", false)));
            // Zero dishes need nothing.
            Assert.Empty(Recipes.Needs(ps, ps[4], 0, ""));
            Assert.Empty(Recipes.Needs(ps, ps[0], 1, ""));                  // cola carries no recipe
            // Stew is prepared ahead, so even with the flag on its effect falls on the stew
            // itself.
            Assert.Equal("stew=2", show(Recipes.Effect(ps, ps[7], 2, "", true)));

            Assert.Equal(7.00m, Recipes.CostOf(ps, ps[4]));                 // 6.60 + 0.20 + 0.20
            // Large: cola 0.495 × 20 = 9.90, ice 4 × 0.10 = 0.40 and lemon 0.0075 kg × 40 = 0.30,
            // for 10.60.
            Assert.Equal(10.60m, Recipes.LineCost(ps, ps[4], "Large"));
            // Syrup costs (0.1 kg × 40 + 0.5 l × 20) / 2 = 7 per litre; 0.2 l is 1.40, plus 3 ice
            // at 0.10.
            Assert.Equal(1.70m, Recipes.CostOf(ps, ps[6]));
            // A product with no recipe costs its own Cost.
            Assert.Equal(20m, Recipes.LineCost(ps, ps[0], ""));
            Assert.Equal(5, Recipes.RefreshCosts(ps));                      // syrup, drink, roti, punch, stew
            // A second refresh changes nothing, so it counts 0, and syrup's stored cost is now the
            // 7.00 worked out from its recipe.
            Assert.Equal(0, Recipes.RefreshCosts(ps));
            Assert.Equal(7.00m, ps[3].Cost);
            // 3.30 / 12 = 27.5%.
            Assert.Equal(27.5m, Recipes.FoodCostPercent(3.30m, 12m));
        }

        /// <summary>
        /// Builds a stock movement; Ref carries the waste reason where there is one.
        /// </summary>
        static Movement Move(string id, string kind, decimal d, string at, string rf = "")
            => new Movement { ProductId = id, Kind = kind, Delta = d, Ref = rf, Stamp = new Stamp { At = at } };

        [Fact]
        public void RecipeReports_UsageWasteAndFoodCost()
        {
            var ps = Kitchen();
            var ms = new List<Movement> {
                Move("cola", "sale", -0.66m, "2026-12-14T10:00:00+02:00"), Move("cola", "return", 0.33m, "2026-12-14T11:00:00+02:00"),
                Move("cola", "waste", -0.5m, "2026-12-14T12:00:00+02:00", "waste:spoiled flat"), Move("cola", "waste", -0.25m, "2026-12-14T12:30:00+02:00", "waste:spoiled"),
                Move("cola", "receive", 12m, "2026-12-14T08:00:00+02:00"), Move("cola", "stocktake", 0.1m, "2026-12-14T23:00:00+02:00"),
                Move("ice", "prepare", -10m, "2026-12-13T09:00:00+02:00"), Move("ice", "prepare", 4m, "2026-12-13T09:00:00+02:00"),
                Move("ice", "waste", -3m, "2026-12-13T09:00:00+02:00", "broken"), Move("stew", "sale", -5m, "2026-12-14T10:00:00+02:00"), null };
            // The range is inclusive at both ends of a single day. The null entry and the three
            // movements of the day before are left out, leaving 7.
            var day = ms.FindAll(m => RecipeReports.InRange(m, new DateTime(2026, 12, 14), new DateTime(2026, 12, 14)));
            Assert.Equal(7, day.Count);

            // Only one ingredient, cola, moved that day; the stew sale is a dish.
            var cola = Assert.Single(RecipeReports.Usage(day, ps, false));
            // Sold is the 0.66 sale less the 0.33 return, waste is 0.5 + 0.25, and variance is the
            // stocktake's +0.1.
            Assert.Equal(new[] { 0.33m, 0.75m, 12m, 0.1m }, new[] { cola.Sold, cola.Waste, cola.Received, cola.Variance });
            Assert.Equal(0.98m, cola.Actual);                               // 0.33 + 0.75 - 0.1
            // Values use cola's cost of 20: 0.33 × 20 = 6.60 and 0.75 × 20 = 15.00.
            Assert.Equal(6.60m, cola.UsedValue);
            Assert.Equal(15.00m, cola.WasteValue);
            var ice = RecipeReports.Usage(ms, ps, false)[1];
            // For ice, the −10 prepare counts as prepared and the +4 as produced; actual 13
            // matches 10 prepared plus 3 waste.
            Assert.Equal(new[] { 10m, 4m, 3m, 13m }, new[] { ice.Prepared, ice.Produced, ice.Waste, ice.Actual });
            // With no movements and the flag on, every ingredient is listed.
            Assert.Equal(4, RecipeReports.Usage(null, ps, true).Count);     // cola, ice, lemon, syrup

            var waste = RecipeReports.WasteByReason(ms, ps);
            // Reasons come from the word after waste:, so "spoiled flat" and "spoiled" group
            // together; a ref without that prefix counts as other.
            Assert.Equal(new[] { "cola spoiled 2 0.75 15.00", "ice other 1 3 0.3" },
                waste.ConvertAll(w => w.Product.Id + " " + w.Reason + " " + w.Count + " " + w.Qty + " " + w.Value));

            var settings = new MemorySettings(); settings.Set("vat_percent", "14");
            var food = RecipeReports.FoodCost(ps, settings).Find(f => f.Product.Id == "drink");
            // 11.40 / 1.14 = 10.00, 7 / 10 = 70%, and the margin is 10 − 7 = 3.
            Assert.Equal(10.00m, food.PriceExVat);                          // 11.40 with 14% inside
            Assert.Equal(7.00m, food.Cost);
            Assert.Equal(70m, food.Percent);
            Assert.Equal(3.00m, food.Margin);
        }

        [Fact]
        public void DishStock_PortionsLimitAndLowDishes()
        {
            var ps = Kitchen();
            ps.Add(new Product { Id = "shake", Name = "Shake", Active = true, Recipe = "lemon=10 g" });
            ps.Add(new Product { Id = "soup", Name = "Soup", Active = true, Recipe = "cola=0.25 l", ByWeight = true, Par = 20m });
            ps.Add(new Product { Id = "icecup", Name = "Ice cup", Active = true, Recipe = "ice=10" });
            var drink = DishStock.Of(ps, ps[4]);
            // Lemon would allow 0.5 kg / 0.005 = 100; the lowest figure, ice at 4.5, rounds down
            // to 4.
            Assert.Equal(4m, drink.CanMake);                                // ice 9 / 2; cola 2 / 0.33 = 6
            Assert.Equal("ice", drink.Limit.Id);
            Assert.Equal(2m, drink.LimitPer);
            Assert.True(DishStock.Low(drink, 30));                          // no par: ice at 9% of its own
            Assert.False(DishStock.Of(ps, ps[8]).Tracked);                  // lemon is not tracked
            // Cola has no recipe, so it has no dish stock.
            Assert.Null(DishStock.Of(ps, ps[0]));
            // Soup: 2 l of cola / 0.25 = 8.
            Assert.Equal(8m, DishStock.Of(ps, ps[9]).CanMake);
            Assert.False(DishStock.Low(DishStock.Of(ps, ps[9]), 30));       // 8 of par 20 is 40%

            // The ice cup needs 10 ice with 9 in stock, so it is out when the flag is on and not
            // when it is off.
            Assert.True(DishStock.Out(ps, ps[10], true));
            Assert.True(DishStock.Out(ps, ps[7], true));                    // prepared ahead: its own stock (0)
            Assert.False(DishStock.Out(ps, ps[10], false));
            // For a plain product, the shown figure is its own stock, 2.
            Assert.Equal(2m, DishStock.Shown(ps, ps[0], true));
            // Stew, prepared ahead, is not in the dish table; with the flag off there is no table
            // at all.
            Assert.DoesNotContain("stew", DishStock.All(ps, true).Keys);
            Assert.Empty(DishStock.All(ps, false));
            // Five dishes come back in this order; stew, shake and soup are not among them.
            Assert.Equal(new[] { "icecup", "punch", "drink", "syrup", "roti" }, DishStock.LowDishes(ps, true, 30).ConvertAll(f => f.Dish.Id));
        }

        [Fact]
        public void DeliveryOrder_WireAndStatusMoves()
        {
            // Phone and address carry a tab and a newline that the one-column form cannot hold.
            var o = new OrderInfo { Type = "delivery", Channel = "talabat", Phone = "0100\t123", Name = "Nour", Address = "12 Nile St\nFlat 3",
                Area = "a1", AreaName = "Zamalek", Fee = 15.5m, AppCollects = true, Commission = 17.5m, DriverId = "d1", Status = "out", Ext = "T-991",
                Due = new DeliveryPromise { Day = "2026-12-14", Time = "13:30", Utc = "2026-12-14T11:30:00Z", Off = "+02:00" } };
            var s = new Sale { Order = o };
            var back = DeliveryWire.FromColumn(DeliveryWire.ToColumn(s));
            Assert.Equal("0100 123", back.Phone);                          // cut to one column
            Assert.Equal("12 Nile St Flat 3", back.Address);
            Assert.Equal(new[] { "delivery", "talabat", "out", "T-991", "13:30" }, new[] { back.Type, back.Channel, back.Status, back.Ext, back.Due.Time });
            Assert.Equal(15.5m, back.Fee);
            Assert.Equal(17.5m, back.Commission);
            Assert.True(back.AppCollects && back.IsDelivery && back.HasDriver);
            // A JSON array or broken text gives null.
            Assert.Null(DeliveryWire.FromColumn("[1,2]"));
            Assert.Null(DeliveryWire.FromColumn("{bad"));
            // The unknown type, a channel code with capitals and a space, and an unknown status
            // fall back to empty, empty and New. A commission of 150 becomes 0, and an unpadded
            // due day drops the promise.
            var odd = OrderInfo.FromJson("{\"type\":\"Boat\",\"ch\":\"Bad Code!\",\"st\":\"lost\",\"comm\":\"150\",\"due\":{\"day\":\"2026-6-3\"}}");
            Assert.Equal(new[] { "", "", OrderStatus.New }, new[] { odd.Type, odd.Channel, odd.Status });
            Assert.Equal(0m, odd.Commission);
            Assert.Null(odd.Due);

            // Out can be reached straight from new and can go back to preparing. Preparing cannot
            // return to new, delivered cannot become returned, and an unknown state is refused.
            Assert.True(OrderStatus.CanMove("new", "out"));
            Assert.True(OrderStatus.CanMove("out", "preparing"));          // back to the kitchen
            Assert.False(OrderStatus.CanMove("preparing", "new"));
            Assert.False(OrderStatus.CanMove("delivered", "returned"));
            Assert.False(OrderStatus.CanMove("out", "xx"));
            // A sale with a table is dine-in.
            Assert.Equal("dine_in", OrderTypes.Of(new Sale { Table = "3" }));
        }

        [Fact]
        public void DeliveryChannels_AreasDriversAndAddresses()
        {
            // The pack lists four channels, and the one whose code has a space and capitals is
            // dropped.
            var pack = CountryPack.Parse("{\"code\":\"EG\",\"order_channels\":[{\"code\":\"talabat\",\"comm\":\"18\",\"name\":{\"en\":\"Talabat\",\"ar\":\"طلبات\"}},"
                + "{\"code\":\"phone\",\"comm\":\"5\"},{\"code\":\"Bad Code\"},{\"code\":\"elmenus\",\"comm\":\"12.5\",\"app_collects\":false}]}");
            // The stored setting overrides the pack with a new commission, an attempt to switch
            // off the counter, an own channel marked inactive and app-collected, and a custom
            // channel whose code gets lowercased.
            var list = OrderChannels.Load(pack, "[{\"code\":\"talabat\",\"comm\":\"20\"},{\"code\":\"counter\",\"active\":false},"
                + "{\"code\":\"whatsapp\",\"app_collects\":true,\"active\":false},{\"code\":\"FoodGo\",\"name\":\"Food Go\",\"comm\":\"150\"}]");
            // Built-in own channels come first, then the pack's channels, then custom ones.
            Assert.Equal(new[] { "counter", "phone", "whatsapp", "shop", "talabat", "elmenus", "foodgo" }, list.ConvertAll(c => c.Code));
            var tal = OrderChannels.Find(list, "talabat");
            // The stored 20 replaces the pack's 18.
            Assert.Equal(20m, tal.Commission);
            // The Arabic name is chosen for ar-EG.
            Assert.Equal("طلبات", tal.Shown("ar-EG"));
            Assert.True(OrderChannels.Find(list, "counter").Active);        // never off
            var wa = OrderChannels.Find(list, "whatsapp");
            Assert.False(wa.AppCollects || wa.Active);                      // own channels never collect
            Assert.Equal(0m, OrderChannels.Find(list, "foodgo").Commission); // 150% is no percent
            string setting = OrderChannels.ToSetting(pack, list);
            // The setting text stays the same through a load and a write.
            Assert.Equal(setting, OrderChannels.ToSetting(pack, OrderChannels.Load(pack, setting)));
            // Unreadable setting text gives no overrides.
            Assert.Equal("[]", OrderChannels.ToSetting(pack, OrderChannels.Load(pack, "{not json")));
            // A name with no usable letters gets a numbered code.
            Assert.Equal("c-1", OrderChannels.NewCode(list, "!!!"));
            // Lookup ignores case; commission and app-collects come from the channel, and a
            // delivery starts as new.
            var start = OrderChannels.Start(list, "delivery", "TALABAT");
            Assert.Equal(new object[] { "talabat", 20m, true, "new" }, new object[] { start.Channel, start.Commission, start.AppCollects, start.Status });
            // A takeaway with an unknown channel gets no status.
            Assert.Equal("", OrderChannels.Start(list, "takeaway", "nope").Status);

            // Fee and minimum are given in minor units, so 1500 is 15 and 10000 is 100. A negative
            // fee becomes 0, and the entry with no name is dropped.
            var areas = DeliveryArea.Parse("[{\"id\":\"z1\",\"name\":\"Zamalek\",\"fee\":1500,\"min\":10000},{\"name\":\"Dokki\",\"fee\":-5},{\"id\":\"x\"}]");
            Assert.Equal(new[] { "Zamalek", "Dokki" }, areas.ConvertAll(a => a.Name));
            Assert.Equal(new[] { 15m, 100m, 0m }, new[] { areas[0].Fee, areas[0].Min, areas[1].Fee });
            // An area without an id gets one.
            Assert.NotEqual("", areas[1].Id);
            // 80 is under the first area's minimum of 100, but not under the second area's, which
            // was given none.
            Assert.True(DeliveryMath.BelowMinimum(80m, areas[0], 50m));
            Assert.False(DeliveryMath.BelowMinimum(80m, areas[1], 50m));
            // Float is in minor units, so 20000 becomes 200, and the channel code is lowercased;
            // the three entries give two drivers.
            var drivers = Driver.Parse("[{\"id\":\"d1\",\"name\":\"Omar\",\"kind\":\"rider\",\"ch\":\"Talabat\",\"float\":20000},{\"name\":\"Ali\",\"active\":false},{\"id\":\"d3\"}]");
            Assert.Equal(2, drivers.Count);
            Assert.Equal(new object[] { Driver.Rider, "talabat", 200m }, new object[] { drivers[0].Kind, drivers[0].Channel, drivers[0].Float });
            // ToJson writes the float back in minor units, with the lowercased channel.
            Assert.Equal("[{\"id\":\"d1\",\"name\":\"Omar\",\"kind\":\"rider\",\"ch\":\"talabat\",\"float\":20000}]", Driver.ToJson(drivers.GetRange(0, 1)));
            // The address without text is dropped, leaving one.
            var addrs = CustomerAddress.ParseList("[{\"id\":\"a1\",\"label\":\"Home\",\"area_name\":\"Zamalek\",\"text\":\"12 Nile St\",\"mark\":\"near bank\"},{\"label\":\"Empty\"}]");
            // OneLine joins area, text and landmark as area — text (landmark).
            Assert.Equal("Zamalek — 12 Nile St (near bank)", CustomerAddress.OneLine(addrs[0].AreaName, Assert.Single(addrs).Text, addrs[0].Landmark));
        }

        static Sale Delivered(int no, string kind, decimal price, string ch, string drv, decimal fee = 0m, bool app = false, decimal comm = 0m, string tender = "CASH", string type = "delivery")
        {
            var s = new Sale { ReceiptNo = no, Kind = kind, Tender = tender };
            // Any kind other than SALE gets a −1 line, so voids and returns subtract.
            s.Lines.Add(Ln("x", kind == "SALE" ? 1 : -1, price));
            // The driver name is N followed by the id, or empty when there is no driver.
            s.Order = new OrderInfo { Type = type, Channel = ch, DriverId = drv, DriverName = drv.Length == 0 ? "" : "N" + drv, Fee = fee, AppCollects = app, Commission = comm };
            return s;
        }

        [Fact]
        public void DeliveryMath_ChannelsDriversAndSettlement()
        {
            // Receipt 2 is voided, 30 of receipt 3 is returned, and receipt 7 is a takeaway with
            // no channel.
            var sales = new List<Sale> {
                Delivered(1, "SALE", 100m, "phone", "d1", 10m), Delivered(2, "SALE", 60m, "phone", "d1", 10m),
                Delivered(3, "SALE", 200m, "talabat", "d2", 0m, true, 17.5m), Delivered(4, "SALE", 80m, "phone", "d2", 10m, false, 0m, "CARD"),
                Delivered(2, "VOID", 60m, "phone", "d1", 10m), Delivered(3, "RETURN", 30m, "talabat", "d2", 0m, true, 17.5m),
                Delivered(7, "SALE", 45m, "", "", 0m, false, 0m, "CASH", "takeaway") };
            var rows = DeliveryMath.ByChannel(sales, OrderChannels.Load(null, "[{\"code\":\"talabat\",\"name\":\"Talabat\"}]"), "en");
            // The takeaway falls under counter. Phone is 100 + 80 because receipt 2 is voided out,
            // and the app channel is 200 − 30.
            Assert.Equal(new[] { "counter 1 4500", "phone 2 18000", "talabat 1 17000" }, rows.ConvertAll(r => r.Key + " " + r.Orders + " " + r.Sales));
            // Fees come from receipts 1 and 4; cash is receipt 1 alone, because receipt 4 was paid
            // by card.
            Assert.Equal(new long[] { 2000, 10000 }, new[] { rows[1].Fees, rows[1].Cash });   // void takes its fee and cash back
            Assert.Equal(2975, rows[2].Commission);                          // 3500 less 525 on the return
            // The app collects the whole net, 17000.
            Assert.Equal(17000, rows[2].Collected);
            var total = DeliveryMath.Total(rows);
            // 4500 + 18000 + 17000 = 39500, and less the 2975 commission the net is 36525.
            Assert.Equal(new long[] { 4, 39500, 36525 }, new[] { total.Orders, total.Sales, total.Net });
            Assert.Equal(new[] { "takeaway", "delivery" }, DeliveryMath.ByType(sales).ConvertAll(r => r.Key));
            var sold = Delivered(8, "SALE", 50m, "phone", "", 10m);           // a void made at the till takes its fee back
            // A till void made with Voids.NegativeCopy cancels the sale's 10 fee, leaving 0.
            Assert.Equal(0, DeliveryMath.ByChannel(new[] { sold, Voids.NegativeCopy(sold, "m", DateTime.Now) }, null, "en")[0].Fees);

            var drivers = Driver.Parse("[{\"id\":\"d1\",\"name\":\"Omar\"},{\"id\":\"d2\",\"name\":\"Ali\"}]");
            var dr = DeliveryMath.Drivers(sales, null, drivers);
            // The first driver holds receipt 1's cash of 10000. The second driver's 28000 is
            // receipts 3 and 4, 200 + 80, with nothing outstanding.
            Assert.Equal(new[] { "Omar 1 10000 10000", "Ali 2 28000 0" }, dr.ConvertAll(r => r.Name + " " + r.Orders + " " + r.Sales + " " + r.Outstanding));
            Assert.Equal(1, Assert.Single(dr[0].Unsettled).ReceiptNo);      // receipt 2 was voided
            var settle = DeliveryMath.Settle(dr[0], 50m, 145m, "amy", "evening", new DateTimeOffset(2026, 12, 14, 22, 0, 0, TimeSpan.FromHours(2)));
            // Settle takes the driver's open 100 and reports a variance of −5 for the figures
            // given.
            Assert.Equal(new[] { 100m, -5m }, new[] { settle.Collected, settle.Variance });
            Assert.Equal(new[] { "1" }, settle.Receipts);
            var after = DeliveryMath.Drivers(sales, new[] { settle }, drivers)[0];
            // After the settlement nothing is outstanding, 10000 is settled, and the −5 shows as
            // −500 minor units.
            Assert.Equal(new long[] { 0, 10000, -500 }, new[] { after.Outstanding, after.Settled, after.Variance });
            // The variance survives both the line form and the JSON form.
            Assert.Equal(-5m, DriverSettlement.ParseLine(settle.Line()).Variance);
            Assert.Equal(-5m, DriverSettlement.FromJson(settle.ToJson()).Variance);
            decimal cash, handedIn;
            DeliveryMath.Shift(sales, new[] { settle }, new DateTime(2026, 12, 14, 8, 0, 0), new DateTime(2026, 12, 14, 23, 0, 0), out cash, out handedIn);
            // Over the shift, 100 of driver cash was due and 145 was handed in.
            Assert.Equal(new[] { 100m, 145m }, new[] { cash, handedIn });
        }

        [Fact]
        public void DeliveryPromises_MakeQueueOverdueRowsAndAudit()
        {
            var cairo = TimeZoneInfo.FindSystemTimeZoneById("Africa/Cairo");
            string err, arg;
            // Cairo is UTC+2 on this date, so 13:30 local is 11:30Z.
            var at1330 = DeliveryPromises.Make(new DateTime(2026, 12, 14), "13:30", "", cairo, out err, out arg);
            Assert.Equal(new[] { "2026-12-14T11:30:00Z", "+02:00", "2026-12-14 13:30+02:00" }, new[] { at1330.Utc, at1330.Off, DeliveryPromises.Key(at1330) });
            var window = DeliveryPromises.Make(new DateTime(2026, 12, 14), "11:00", "12:00", cairo, out err, out arg);
            // A window is shown with an en dash between its ends.
            Assert.Equal("Monday 14/12/2026 11:00–12:00", DeliveryPromises.Shown(window, cairo, "en", "all day"));
            var tomorrow = DeliveryPromises.Make(new DateTime(2026, 12, 15), "", "", cairo, out err, out arg);
            // A day with no time gives a date-only promise.
            Assert.True(tomorrow.DateOnly);
            // A single-digit hour is refused.
            Assert.Null(DeliveryPromises.Make(new DateTime(2026, 12, 14), "9:30", "", cairo, out err, out arg));
            Assert.Equal(DeliveryPromises.ErrTime, err);
            // A window that ends before it starts is refused.
            Assert.Null(DeliveryPromises.Make(new DateTime(2026, 12, 14), "22:00", "01:00", cairo, out err, out arg));
            Assert.Equal(DeliveryPromises.ErrWindow, err);
            // 02:30 falls in the hour skipped when New York clocks go forward, so it is refused,
            // with 03:00 as the first valid time.
            Assert.Null(DeliveryPromises.Make(new DateTime(2026, 3, 8), "02:30", "", TimeZoneInfo.FindSystemTimeZoneById("America/New_York"), out err, out arg));
            Assert.Equal(new[] { DeliveryPromises.ErrGap, "03:00" }, new[] { err, arg });

            Func<int, DeliveryPromise, string, int, HeldOrder> order = (no, due, st, min) => new HeldOrder { No = no, Time = new DateTime(2026, 12, 14, 10, min, 0),
                CustomerName = "C" + no, Order = new OrderInfo { Type = "delivery", Status = st, Due = due, AreaName = "Zamalek", Address = "St " + no } };
            // Orders 4 and 7 have no promise and were taken at 10:05 and 10:01; order 5 is
            // delivered, and order 6 is due on the day before.
            var held = new List<HeldOrder> { order(1, at1330, "new", 0), order(2, window, "new", 0), order(3, tomorrow, "new", 0), order(4, null, "new", 5),
                order(5, window, "delivered", 0), order(6, DeliveryPromises.OnDay(new DateTime(2026, 12, 13), cairo), "new", 0), order(7, null, "new", 1) };
            var now = new DateTimeOffset(2026, 12, 14, 12, 30, 0, TimeSpan.FromHours(2));
            Func<string, int[]> queue = f => DeliveryPromises.Queue(held, f, now, cairo).ConvertAll(h => h.No).ToArray();
            // Today's list puts the 11:00–12:00 window (orders 2 and the delivered 5) before 13:30
            // (order 1).
            Assert.Equal(new[] { 2, 5, 1 }, queue(DeliveryPromises.Today));
            Assert.Equal(new[] { 6, 2 }, queue(DeliveryPromises.Overdue));  // yesterday's day, the window past 12:00
            // All puts overdue first, then today, then tomorrow (3), then the unscheduled orders
            // by time taken, 7 before 4.
            Assert.Equal(new[] { 6, 2, 5, 1, 3, 7, 4 }, queue(DeliveryPromises.All));
            Assert.Equal(2, DeliveryPromises.Counts(held, now, cairo)[DeliveryPromises.Unscheduled]);
            // At exactly 12:00 the window's end has not passed, so the order is not overdue.
            Assert.False(DeliveryPromises.IsOverdue(held[1].Order, new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.FromHours(2)), cairo));
            var rows = DeliveryPromises.Rows(held, now, cairo, "en", "all day");
            // Row 0 is the header.
            Assert.Equal(DeliveryPromises.CsvColumns.Length, rows[0].Length);
            // The first data row here is order 2, with area and address joined and the window's
            // start and end in their own columns.
            Assert.Equal(new[] { "2", "new", "C2", "Zamalek — St 2", "11:00", "12:00", "1" }, new[] { rows[1][0], rows[1][1], rows[1][2], rows[1][4], rows[1][7], rows[1][8], rows[1][12] });

            var o = held[0].Order;
            // Apply records the change from the old key to the new one and stamps who made it.
            var change = DeliveryPromises.Apply(o, window, "amy", now);
            Assert.Equal(new[] { "2026-12-14 13:30+02:00", "2026-12-14 11:00-12:00+02:00", "amy" }, new[] { change.From, change.To, o.Due.By });
            // Applying the same promise again is no change.
            Assert.Null(DeliveryPromises.Apply(o, window, "amy", now));
            // A null promise clears it.
            DeliveryPromises.Apply(o, null, "bob", now.AddMinutes(1));
            // TakePending returns the queued changes and empties the queue.
            var pending = DeliveryPromises.TakePending(o);
            Assert.Empty(o.DuePending);
            string dir = Path.Combine(Path.GetTempPath(), "rest-audit-" + Guid.NewGuid().ToString("N"));
            try
            {
                string path = Path.Combine(dir, PromiseAuditFile.FileName);
                // The audit file gets the two changes, and then garbage and an unknown object are
                // appended after them.
                PromiseAuditFile.Append(path, pending.ConvertAll(c => PromiseAuditEntry.Of(c, "4410", "2026-12-14T10:00:00+02:00", "Till 1", "t1")));
                File.AppendAllText(path, "garbage\r\n{\"x\":1}\r\n");
                // Read skips lines it cannot use, leaving the change and the clear.
                var read = PromiseAuditFile.Read(path);
                Assert.Equal(new[] { PromiseAuditEntry.Change, PromiseAuditEntry.Clear }, read.ConvertAll(e => e.Action));
                string[] csv = PromiseAuditFile.Csv(read).Split("\r\n");
                Assert.Equal(string.Join(",", PromiseAuditFile.CsvColumns), csv[0]);
                // Row 2 is the clear, made a minute later: 12:31+02:00, which is 10:31Z.
                Assert.StartsWith("4410,2026-12-14T10:00:00+02:00,2026-12-14T12:31:00+02:00,2026-12-14T10:31:00Z,bob,clear,", csv[2]);
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Fills every byte with one value, so a random draw is either all zeros or all ones.
        /// </summary>
        sealed class FixedRandom : IRandomSource
        {
            readonly byte _b;
            public FixedRandom(byte b) { _b = b; }
            public void GetBytes(byte[] buffer) { for (int i = 0; i < buffer.Length; i++) buffer[i] = _b; }
        }

        [Fact]
        public void Kiosk_TendersLimitsBagCheckAndStaff()
        {
            var s = new MemorySettings();
            // With nothing set, only paying at the counter is offered.
            Assert.Equal(new[] { KioskRules.PayCounter }, KioskRules.PayMethods(s, null));
            s.Set("kiosk_pay_methods", " CARD, qr ,counter,card,bitcoin");
            // The list is trimmed, lowercased and deduplicated, and unknown methods are dropped.
            // Given a card driver, a live QR mode and a provider, card and qr are offered as well
            // as counter.
            Assert.Equal(new[] { "counter" }, KioskRules.PayMethods(s, new PaySetup()));   // manual card, QR off
            Assert.Equal(new[] { "card", "qr", "counter" }, KioskRules.PayMethods(s, new PaySetup { CardDriver = "geidea", QrMode = "live", QrProvider = "fawry" }));
            s.Set("kiosk_max_total", "500"); s.Set("kiosk_max_items", 10);
            // 600 is over the total limit of 500; 400 passes the total, but 12 items exceed 10.
            Assert.Equal("kiosk_over_total", KioskRules.OverLimit(600m, 12m, s, "kiosk_max_total", "kiosk_max_items"));
            Assert.Equal("kiosk_over_items", KioskRules.OverLimit(400m, 12m, s, "kiosk_max_total", "kiosk_max_items"));
            // Values equal to the limits pass, and with no limits set nothing is over.
            Assert.Equal("", KioskRules.OverLimit(500m, 10m, s, "kiosk_max_total", "kiosk_max_items"));
            Assert.Equal("", KioskRules.OverLimit(9999m, 99m, new MemorySettings(), "kiosk_max_total", "kiosk_max_items"));
            // Staff categories split on bars and newlines, are trimmed, and match regardless of
            // case.
            s.Set("kiosk_staff_categories", "Alcohol| tobacco \nKnives");
            Assert.True(KioskRules.NeedsStaff("TOBACCO", s));
            Assert.True(KioskRules.NeedsStaff("Knives", s));
            Assert.False(KioskRules.NeedsStaff("Bread", s));
            Assert.False(KioskRules.RemoveNeedsStaff(0, s));
            // TenderAllowed does match case: CARD is allowed, card is not.
            Assert.True(KioskRules.TenderAllowed("CARD"));
            Assert.False(KioskRules.TenderAllowed("card"));
            try
            {
                // Host.Random is shared, so the finally block resets it for the other tests in the
                // collection.
                Host.Random = new FixedRandom(0x00);
                Assert.True(KioskRules.BagCheck(s));                        // 0 < 2^32 / 10
                Host.Random = new FixedRandom(0xFF);
                // All-ones bytes give the largest draw, which falls below the threshold only for a
                // rate of 1; a rate of 0 never checks.
                Assert.False(KioskRules.BagCheck(10));
                Assert.True(KioskRules.BagCheck(1));
                Assert.False(KioskRules.BagCheck(0));
            }
            finally { Host.Reset(); }
        }

        [Fact]
        public void Boards_StatusVisibilityPairCodesRankingAndPaths()
        {
            // Status letters: any start goes to P, P goes to R on ready, R goes to C on collected,
            // C ignores ready but goes to X on void, and X stays X.
            Assert.Equal("PRCCXX", OrderBoard.Next("", "x") + OrderBoard.Next("P", "ready") + OrderBoard.Next("R", "collected")
                + OrderBoard.Next("C", "ready") + OrderBoard.Next("C", "void") + OrderBoard.Next("X", "ready"));
            var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
            // Preparing shows for less than 120 minutes.
            Assert.True(OrderBoard.Visible(OrderBoard.Preparing, now.AddMinutes(-119), DateTime.MinValue, now, 5));
            Assert.False(OrderBoard.Visible(OrderBoard.Preparing, now.AddMinutes(-120), DateTime.MinValue, now, 5));
            // Ready shows for less than the 5 minutes given, and collected never shows.
            Assert.True(OrderBoard.Visible(OrderBoard.Ready, now, now.AddMinutes(-4), now, 5));
            Assert.False(OrderBoard.Visible(OrderBoard.Ready, now, now.AddMinutes(-5), now, 5));
            Assert.False(OrderBoard.Visible(OrderBoard.Collected, now, now, now, 5));
            // Leading zeros after the prefix are dropped and short keeps three digits; a number
            // with a letter is left as is, and all zeros give 0.
            Assert.Equal(new[] { "A-42", "042", "T-12b", "0" }, new[] { OrderBoard.Shown("A-0042", ""), OrderBoard.Shown("A-0042", "short"), OrderBoard.Shown("T-12b", ""), OrderBoard.Shown("000", "") });
            // The first word is the first name; a single letter or an e-mail gives nothing.
            Assert.Equal(new[] { "Mohamed", "", "" }, new[] { OrderBoard.FirstName("Mohamed Ali"), OrderBoard.FirstName("x"), OrderBoard.FirstName("amy@x.com") });
            Assert.Equal(new[] { "online", "kiosk", "counter", "table", "counter" }, new[] { OrderBoard.ChannelOf(true, "delivery", "", true),
                OrderBoard.ChannelOf(true, "delivery", "", false), OrderBoard.ChannelOf(false, "takeaway", "3", false),
                OrderBoard.ChannelOf(false, "", "3", false), OrderBoard.ChannelOf(false, "", " ", false) });

            int i = 0;
            // The picker returns 0, 1, 2, … in turn, so the code is 01234567, shown in two groups
            // of four.
            string code = PairCodes.New(n => i++ % n);
            Assert.Equal("0123 4567", PairCodes.Shown(code));
            // Arabic-Indic digits become Latin and spaces are removed; a dash or seven digits
            // gives empty.
            Assert.Equal("12345678", PairCodes.Normalize("١٢٣٤ ٥٦٧٨"));
            Assert.Equal("", PairCodes.Normalize("1234-567"));

            var sellers = new List<TeamBoard.Seller> {
                new() { Name = "Amy", Receipts = 10, Sales = 5000 }, new() { Name = "Bob", Receipts = 12, Sales = 3000 }, new() { Name = "Cy", Receipts = 10, Sales = 7000 },
                new() { Name = "Dee", Receipts = 40, Sales = 90000, Hidden = true }, new() { Name = "Eve", Receipts = 3, Sales = 0 }, new() { Name = "Fay", Receipts = 1, Sales = 100 } };
            // Only three sellers are ranked: the hidden one and the two with the fewest receipts
            // are not. The two tied at ten receipts come back with the larger amount first.
            Assert.Equal(new[] { "Bob", "Cy", "Amy" }, TeamBoard.Rank(sellers, "zzz").ConvertAll(x => x.Name));   // unknown metric = count
            Assert.Equal(new[] { "Cy", "Amy", "Bob" }, TeamBoard.Rank(sellers, TeamBoard.ByAmount).ConvertAll(x => x.Name));
            // A single seller gives no ranking.
            Assert.Empty(TeamBoard.Rank(sellers.GetRange(0, 1), TeamBoard.ByCount));
            // A week starting on Saturday goes back two days from a Monday.
            Assert.Equal(new DateTime(2026, 12, 12), TeamBoard.Range(TeamBoard.Week, new DateTime(2026, 12, 14), DayOfWeek.Saturday).Item1);
            // Tags and the trailing number are dropped from the shown name.
            Assert.Equal("Amy", TeamBoard.ShownName("<b>Amy</b> 1", "x", "y"));

            string key, rest;
            // A 19-character key is split from the rest of the path.
            Assert.True(SessionPath.Split("/s/abcdefghij_KLMNOP-1/menu/x", out key, out rest));
            Assert.Equal(new[] { "abcdefghij_KLMNOP-1", "/menu/x" }, new[] { key, rest });
            // A key that is too short fails, and rest keeps the whole path; a key with no path
            // after it fails too.
            Assert.False(SessionPath.Split("/s/short/menu", out key, out rest));
            Assert.Equal("/s/short/menu", rest);
            Assert.False(SessionPath.Split("/s/abcdefghijklmnopqrst", out key, out rest));
        }
    }
}
