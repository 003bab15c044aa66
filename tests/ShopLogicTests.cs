/*
 * Tests the shop logic by building small inputs in memory around one fixed day, calling each
 * helper directly and checking exact figures. Several tests chain results: slow-stock rows feed
 * the branch move suggestions, owner events feed the digest and the norms check, derived batch
 * timings feed the kitchen report, and one sale passes through redeem, return and void. The shared
 * builders Sold, Removed, Basket and Entry make the fixtures. SmallSales implements IHrSales with
 * fixed hourly rows for the labour test.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using ZalteRio;
using ZalteRio.Consolidation;
using ZalteRio.Hr.Ports;
using ZalteRio.Restaurant;

namespace SolsaTec.Tests
{
    public class ShopLogicTests
    {
        /// <summary>
        /// Every relative date below is taken from this day, which falls on a Monday one week after
        /// the labour test's Monday, so all expected figures stay fixed.
        /// </summary>
        static readonly DateTime Today = new DateTime(2026, 12, 14);

        // Cost rise, slow stock and moves between branches.
        [Fact]
        public void StockFigures_CostRiseSlowStockAndMoves()
        {
            // Price 11.40 with 14% VAT inside is 10.00 ex VAT; cost 6.00 -> 7.20.
            var r = CostRiseMath.Check(6.00m, 7.20m, 11.40m, 14m, false, 10, 30, 0.25m);
            // The rise is (7.20 − 6.00) / 6.00 = 20%.
            Assert.Equal(20m, r.RisePct);
            // The old margin on the ex-VAT price is (10.00 − 6.00) / 10.00 = 40%.
            Assert.Equal(40m, r.PrevMarginPct);
            // The new margin is (10.00 − 7.20) / 10.00 = 28%.
            Assert.Equal(28m, r.MarginPct);
            Assert.Equal(13.75m, r.SuggestedPrice);   // 7.20 / 0.6 = 12.00 ex, 13.68 inc, up to the quarter
            // 28% is below the 30 floor passed in, so the result is marked as squeezed.
            Assert.True(r.Squeezed);
            // 6.00 → 6.50 is about an 8.3% rise, below the 10 passed as the fifth argument, and
            // the expected result is null, meaning there is nothing to report.
            Assert.Null(CostRiseMath.Check(6m, 6.5m, 11.4m, 14m, false, 10, 30, 0.25m));
            // A price of 8 against a cost of 10 is expected to count as under.
            Assert.True(CostRiseMath.Under(10m, 8m, 0m, false, 25));
            Assert.Equal("Cost 6.00 → 7.20 (+20%). Margin now 28% at price 11.40 (was 40%). Price 13.75 keeps the 40% margin. Below the 30% margin floor.",
                StockAlertText.RiseLine(r, "en", v => v.ToString("0.00")));

            // This is the home branch. Old tea last sold 80 days ago, milk was used two days ago,
            // and the jar has no history but has 6 units on order.
            var here = new RstInput { Today = Today };
            here.Products.Add(new Product { Id = "p1", Name = "Old tea", Stock = 12, Cost = 10m, Price = 14m, Par = 5 });
            here.Products.Add(new Product { Id = "p2", Name = "Milk", Stock = 4, Cost = 3m, Price = 5m, Par = 5 });
            here.Products.Add(new Product { Id = "p3", Name = "Jar", Stock = 2, Cost = 5m, Price = 5.5m, Par = 2 });
            var milk = new RstHistory(); milk.Used[Today.AddDays(-2)] = 3; here.History["p2"] = milk;
            here.History["p1"] = new RstHistory { LastSale = Today.AddDays(-80) };
            here.OnOrder["p3"] = 6;
            here.Deliveries.Add(new RstDelivery("p1", "s1", "Tea Co", Today.AddDays(-75)));
            // With a 60-day threshold, milk drops out because of its recent use. The jar, which
            // has no sales at all, is kept.
            var rows = SlowStockMath.Rows(here, 60, Today, 0m, false);
            Assert.Equal(new[] { "p1", "p3" }, rows.ConvertAll(x => x.Pid));
            Assert.Equal(80, rows[0].DaysSince);
            // Old tea offers a return because a supplier delivery for it is on record.
            Assert.Equal(new[] { "discount", "bundle", "return" }, rows[0].Actions);
            Assert.Equal(new[] { "stop" }, rows[1].Actions);   // 5.50 is under cost x 1.15, two units, no supplier
            // The total is stock at cost: 12 × 10.00 + 2 × 5.00 = 130.
            Assert.Equal(130m, SlowStockMath.Total(rows));

            // The receiving branch holds 1 old tea and has sold one a day for each of the last 28
            // days.
            var mall = new RstInput { Today = Today };
            mall.Products.Add(new Product { Id = "p1", Name = "Old tea", Stock = 1, Cost = 10m, Price = 14m, Par = 5 });
            var sold = new RstHistory(); for (int i = 1; i <= 28; i++) sold.Used[Today.AddDays(-i)] = 1; mall.History["p1"] = sold;
            // Only the slow rows of the home branch are offered to the other branches.
            var moves = StockMoveMath.Suggest(new MoveBranch { Id = "b1", Name = "Downtown", Input = here }, rows,
                new[] { new MoveBranch { Id = "b2", Name = "Mall", Input = mall } }, Today);
            var t = Assert.Single(Assert.Single(moves).Targets);
            // The whole stock of 12 old tea counts as spare.
            Assert.Equal(12m, moves[0].Spare);
            Assert.Equal(10, t.TargetDays);                   // lead 2 + cover 7 + safety 1
            Assert.Equal(9m, t.Qty);                          // 1 a day x 10 days - 1 on hand
            var by = Assert.Single(StockMoveMath.ByTarget(moves));
            // The moved value is 9 units × cost 10.00 = 90.
            Assert.Equal(90m, by.Value);
            Assert.StartsWith("Mall: ", StockMoveText.Target(t, "en"));
            // The trailing zero is dropped, so 1.250 reads as 1.25.
            Assert.Equal("1.25", StockMoveText.Num(1.250m));
            // The quantity is held in thousandths, so 6000 shows as 6. The amount is in minor
            // units and the formatter turns 1800 into 18.00.
            var soon = new OwnEvent { Kind = "expires_soon", Product = "Yoghurt", Qty = 6000, Count = 3, Note = "LOT7", Amount = 1800 };
            Assert.Equal("Yoghurt: 6 expire in 3 days, worth 18.00 — LOT7", OwnText.Body(soon, "en", v => (v / 100m).ToString("0.00")));
        }

        // Owner alerts over sales, shift closes, stock moves and till events.
        [Fact]
        public void OwnerAlerts_FromSalesShiftsMovesAndTillEvents()
        {
            // Settings arrive as strings. Times are read as minutes from midnight, so 09:00
            // becomes 540.
            var set = OwnSettings.From(new Dictionary<string, string> {
                { "own_on", "1" }, { "own_open", "09:00" }, { "own_close", "21:00" }, { "own_void_min", "1000" },
                { "own_rm_n", "2" }, { "own_rm_min", "0" } });
            Assert.True(set.On);
            Assert.Equal(540, set.Open);
            // The receipt at hour 22 falls outside the 09:00–21:00 hours. The void and the return
            // each raise their own event.
            var sales = new List<Sale> { Sold("SALE", 1, 10, 100m), Sold("VOID", 2, 11, 50m), Sold("RETURN", 3, 12, 30m), Sold("SALE", 4, 22, 100m) };
            // A discount of 60 on 200 is 30%, which is reported as discount_cap with Pct 30.
            var disc = Sold("SALE", 5, 13, 200m); disc.Discount = 60m; sales.Add(disc);
            // The shift close row carries the counted 940.00 and the expected 1000.00.
            var shifts = new List<string[]> { new[] { "2026-12-14 20:00:00", "CLOSE", "amr", "940.00", "", "1000.00" } };
            // A manual edit that takes 3 units away is expected to raise stock_down, valued at
            // cost.
            var moves = new List<Movement> { new Movement { Kind = "edit", Delta = -3m, ProductId = "p1", Ref = "broken", User = "amr",
                Stamp = new Stamp { Till = "T1", Seq = 9, At = "2026-12-14T15:00:00+02:00" } } };
            var products = new Dictionary<string, Product> { { "p1", new Product { Id = "p1", Name = "Tea", Price = 100m, Cost = 40m } } };
            // With own_rm_n at 2 and own_rm_min at 0, the two line removals make one line_deleted
            // event with Count 2. The no-sale event becomes drawer_open.
            var till = new List<TillEvent> {
                Removed("e1", "16:00", 10000), Removed("e2", "16:05", 2000),
                new TillEvent { Id = "e3", Kind = "no_sale", At = "2026-12-14T16:10:00+02:00", Cashier = "amr", Till = "T1" } };
            var ev = OwnLocal.Events(sales, shifts, moves, products, set, 20m, null, Today, Today, till);

            // Sorting with an ordinal comparer makes the kind check independent of the order in
            // which events come out.
            var kinds = ev.ConvertAll(e => e.Kind);
            kinds.Sort(StringComparer.Ordinal);
            // The two ordinary sales at hours 10 and 22 add no sale event of their own. The late
            // one only shows up as outside_hours.
            Assert.Equal(new[] { "discount_cap", "drawer_open", "line_deleted", "outside_hours", "refund", "shift_diff", "stock_down", "void" }, kinds);
            Assert.Equal(-6000, ev.Find(e => e.Kind == "shift_diff").Amount);   // counted 940 against 1000
            Assert.Equal(12000, ev.Find(e => e.Kind == "stock_down").Amount);   // 3 x 40.00
            Assert.Equal(2, ev.Find(e => e.Kind == "line_deleted").Count);
            Assert.Equal(30, ev.Find(e => e.Kind == "discount_cap").Pct);
            Assert.Equal("outside_hours", ev[0].Kind);                          // newest first: 22:00

            // Amounts are in minor units and are shown with two decimals.
            Func<long, string> money = v => (v / 100m).ToString("0.00");
            // Three failed sign-ins at 16:00 local time, two hours ahead of UTC.
            var login = OwnRules.OfLoginFailures(set, "amr", "u1", "T1", 3, new DateTimeOffset(Today.AddHours(16), TimeSpan.FromHours(2)));
            // The message is split into lines: heading, count, who/where/when, and then the link
            // to the team activity page.
            var msg = OwnText.Message(login, "en", money, null, "https://app.example/").Split('\n');
            Assert.Equal(new[] { "🚨 Failed sign-ins", "3 failed sign-in attempts", "by amr · T1 · 16:00" }, msg[..3]);
            Assert.Equal("https://app.example/team/activity", msg[3]);
            // The digest shows at most 3 items. After the header comes a tally by kind, then the
            // three newest items, then "and 5 more" (8 − 3), then the alerts link.
            var digest = OwnText.Digest(ev, "en", money, "Shop", "https://app.example", 3).Split('\n');
            Assert.Equal("🔔 8 alerts — Shop", digest[0]);
            Assert.StartsWith("Void ×1 · Refund ×1 · Discount over the cap ×1", digest[1]);
            Assert.Equal("• 22:00 Sale outside opening hours: Receipt 4 at 22:00, outside opening hours 09:00–21:00 (by amr)", digest[2]);
            Assert.Equal("• 20:00 Cash difference: Cash short by 60.00: counted 940.00, expected 1000.00 (by amr)", digest[3]);
            Assert.Equal(new[] { "… and 5 more", "https://app.example/owner/alerts" }, new[] { digest[5], digest[6] });

            // Norms: three voids today against one in ten earlier days.
            var history = new List<Sale>();
            // There are ten earlier days, each with one sale at 10:00.
            for (int d = 1; d <= 10; d++) { var s = Sold("SALE", 100 + d, 10, 50m); s.Time = Today.AddDays(-d).AddHours(10); history.Add(s); }
            // One void three days back gives a usual rate of 1 void over 10 days, which is 0.1.
            var old = Sold("VOID", 200, 11, 5m); old.Time = Today.AddDays(-3).AddHours(11); history.Add(old);
            // Today has three voids against that usual 0.1, so Voids is flagged.
            history.AddRange(new[] { Sold("SALE", 1, 10, 50m), Sold("VOID", 2, 11, 5m), Sold("VOID", 3, 12, 5m), Sold("VOID", 4, 13, 5m) });
            var need = Assert.Single(OwnLocal.Needs(history, ev, Today));
            Assert.True(need.Voids);
            Assert.Equal(10, need.DaysKnown);
            Assert.Equal(0.1, need.UsualVoids, 3);
            // The day's alert count for the cashier matches the events that carry the same
            // cashier.
            Assert.Equal(ev.FindAll(e => e.Cashier == "amr").Count, need.Today.Alerts);
        }

        // A group owner's question, in English and in Arabic.
        [Fact]
        public void GroupAsk_ReadsIntentPeriodAndWindow()
        {
            // The English and Arabic phrasings must parse to the same intent, period and window.
            foreach (var text in new[] { "sales this month by branch", "مبيعات الشهر ده لكل فرع" })
            {
                var q = GroupAsk.Parse(text, Today);
                Assert.Equal(GroupAsk.Sales, q.Intent);
                Assert.Equal("month", q.Period);
                Assert.True(q.PeriodGiven);
                // "month" runs from the first of Today's month up to and including Today.
                Assert.Equal(new DateTime(2026, 12, 1), q.From);
                Assert.Equal(Today, q.To);
                // The separate AskParser picks up the per-branch breakdown from the same text.
                Assert.Equal(AskBreaks.Branch, AskParser.Parse(text, new AskContext { Today = Today }).Break);
            }
            var ar = GroupAsk.Parse("أرباح الأسبوع اللي فات؟", Today);
            // Last week is the Monday to Sunday before Today's week. Today is a Monday, so the
            // window ends yesterday.
            Assert.Equal((GroupAsk.Profit, "last_week", new DateTime(2026, 12, 7), new DateTime(2026, 12, 13)), (ar.Intent, ar.Period, ar.From, ar.To));
            var days = GroupAsk.Parse("sales last 7 days", Today);
            // "Last 7 days" counts Today, so it starts six days back.
            Assert.Equal((new DateTime(2026, 12, 8), Today), (days.From, days.To));
            // A question it can't read gets the help text, not a guessed answer.
            var odd = GroupAsk.Parse("how is the weather", Today);
            Assert.Equal(GroupAsk.Help, odd.Intent);
            Assert.False(odd.PeriodGiven);
            // A money question with no period asks about today; budget wording always the month.
            var bare = GroupAsk.Parse("profit", Today);
            Assert.Equal(("today", Today, Today), (bare.Period, bare.From, bare.To));
            // Budget wording is read as the month even when the text says "this week".
            Assert.Equal((GroupAsk.Budget, "month"), (GroupAsk.Parse("are we behind budget this week", Today).Intent, GroupAsk.Parse("budget", Today).Period));
        }

        // Kitchen timing: facts to batches, batches to performance, against the targets.
        [Fact]
        public void KitchenTiming_BatchesPerformanceAndTargets()
        {
            // Noon UTC is the time every fact is offset from.
            var t0 = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
            // The rule scoped to "table" is dropped, which leaves the station and product rules.
            var rules = ServiceTargets.Parse("[{\"id\":\"r1\",\"scope\":\"station\",\"key\":\"grill\",\"queue\":120,\"prep\":600,\"serve\":60,\"from\":\"2026-01-01T00:00:00Z\"},"
                + "{\"id\":\"r2\",\"scope\":\"product\",\"key\":\"steak\",\"prep\":900,\"from\":\"2026-01-01T00:00:00Z\"},"
                + "{\"id\":\"r3\",\"scope\":\"table\",\"key\":\"x\",\"prep\":5,\"from\":\"2026-01-01T00:00:00Z\"}]");
            Assert.Equal(2, rules.Count);
            // The steak product rule's prep of 900 wins over the station's 600, and PrepFrom
            // records where it came from. Queue and serve come from the station rule.
            var snap = ServiceTargets.Resolve(rules, "grill", new[] { new TargetLine { Product = "steak" }, new TargetLine { Product = "salad" } }, t0);
            Assert.Equal((120, 900, "product:steak", 60), (snap.QueueSec, snap.PrepSec, snap.PrepFrom, snap.ServeSec));

            // The counter gives each fact a unique id and a rising version.
            int v = 0;
            // The target snapshot rides only on the Submitted fact.
            Func<string, string, int, string, string, ServiceEvent> ev = (batch, action, sec, actor, to) => new ServiceEvent {
                Id = batch + "-" + (++v), Batch = batch, Station = "grill", Action = action, At = t0.AddSeconds(sec), Version = v,
                Actor = actor, To = to, Targets = action == ServiceActions.Submitted ? snap : null };
            // B1 waits 60 s in the queue, is paused from 300 to 360, and is ready at 700. Prep is
            // therefore 700 − 60 − 60 = 580. Served at 760 gives 60 s from ready to served. B2 is
            // cancelled after it starts.
            var facts = new List<ServiceEvent> {
                ev("B1", ServiceActions.Submitted, 0, "waiter1", ""), ev("B1", ServiceActions.Start, 60, "cook1", ""),
                ev("B1", ServiceActions.Pause, 300, "cook1", ""), ev("B1", ServiceActions.Resume, 360, "cook1", ""),
                ev("B1", ServiceActions.Ready, 700, "cook1", BatchStates.Done), ev("B1", ServiceActions.Served, 760, "waiter1", BatchStates.Served),
                ev("B2", ServiceActions.Submitted, 0, "waiter1", ""), ev("B2", ServiceActions.Start, 30, "cook2", ""), ev("B2", ServiceActions.Cancel, 90, "cook2", "") };
            facts.Add(facts[1]);   // a repeated fact counts once
            var b = ServiceTiming.Derive(facts);
            Assert.Equal((BatchTiming.Completed, 60L, 580L, 60L, 60L, 760L), (b[0].Outcome, b[0].QueueSec, b[0].PrepSec, b[0].PausedSec, b[0].ReadyToServedSec, b[0].TotalSec));
            // All three timings are within target: queue 60 ≤ 120, prep 580 ≤ 900 and serve 60 ≤
            // 60.
            Assert.True(b[0].OnTarget);
            Assert.Equal(BatchTiming.Cancelled, b[1].Outcome);

            // The name lookup returns null for the second cook.
            var rep = ServicePerformance.Build(b, k => k == "waiter1" ? "Mona" : k == "cook1" ? "Sami" : null);
            // The median and the on-target share come only from the one completed batch. The
            // cancelled batch is counted apart.
            Assert.Equal((1, 1, 580L, 100), (rep.Total.Completed, rep.Total.Cancelled, rep.Total.Median, rep.Total.OnTargetPct));
            // Exactly one person row is expected: the cook of the completed batch.
            var cook = Assert.Single(rep.People);
            Assert.Equal(("Sami", 580L), (cook.Name, cook.Median));
            var waiter = Assert.Single(rep.Waiters);
            Assert.Equal(("Mona", 60L), (waiter.Name, waiter.ReadyToServedMedian));
        }

        // Labour against the sales of each hour and the rota.
        [Fact]
        public async Task Labour_AgainstSalesAndRota()
        {
            var monday = new DateTime(2026, 12, 7);
            // The fixed rows ignore the branch and dates passed in. They include a Sunday with
            // very high sales that the Monday average must leave out.
            var hours = await new SmallSales().ByHour("main", monday.AddDays(-7), monday);
            var avg = Labour.AverageByHour(hours, DayOfWeek.Monday);
            // Hour 10 averages (250000 + 150000) / 2. Hour 11 appears on only one Monday, so 40000
            // / 2 = 20000.
            Assert.Equal(new[] { 200000L, 20000L }, new[] { avg[10], avg[11] });   // two Mondays, the Sunday left out
            // 200000 at 100000 per head needs 2 heads. The 20000 in hour 11 still needs 1.
            var need = Labour.Suggest(avg, 100000);
            var week = new RosterWeek { WeekStart = monday };
            week.Cells.Add(new RosterCell { Staff = "s1", Day = monday, Start = 9 * 60, End = 13 * 60 + 20 });
            // This open shift has no staff assigned, and it is expected not to add a scheduled
            // head.
            week.Cells.Add(new RosterCell { Day = monday, Start = 9 * 60, End = 17 * 60 });   // open shift: nobody yet
            // The result is indexed by [day of week, hour], and Monday is index 1.
            var heads = Labour.ScheduledHeads(week, null);
            foreach (var h in need) h.Scheduled = heads[1, h.Hour];
            // Gap is Scheduled − Need, so hour 10 gives 1 − 2 = −1 and hour 11 gives 1 − 1 = 0.
            Assert.Equal((2, 1, -1), (need[10].Need, need[10].Scheduled, need[10].Gap));
            Assert.Equal((1, 0), (need[11].Need, need[11].Gap));
            Assert.Equal(0, need[13].Scheduled);                                  // 20 minutes is under half the hour

            // (300000 + 60000) / 25 = 14400 minutes, which is 30 days of 8 hours.
            Assert.Equal(25m, Labour.RatePerMinute(new HrEmployee { Basic = 300000, Housing = 60000 }, null, null));
            // The clock spans 9:40 to 12:40, which is 180 minutes. Only 135 of those are worked,
            // so each hour's clock minutes (20, 60, 60, 40) are scaled by 0.75.
            var heat = Labour.WorkedHeat(new[] { new TimesheetDay { Date = monday, FirstIn = monday.AddHours(9).AddMinutes(40), LastOut = monday.AddHours(12).AddMinutes(40), Worked = 135 } });
            Assert.Equal(new[] { 15, 45, 45, 30 }, new[] { heat[1, 9], heat[1, 10], heat[1, 11], heat[1, 12] });
            // 480 minutes at 12.5 a minute costs 6000.
            var days = Labour.Days(monday, monday.AddDays(1),
                new Dictionary<DateTime, List<LabourPerson>> { { monday, new List<LabourPerson> { new LabourPerson { WorkedMin = 480, Cost = Labour.CostOf(480, 12.5m) } } } },
                new Dictionary<DateTime, long> { { monday, 60000 } }, null);
            // 6000 / 60000 is 10% labour, and sales of 60000 over 8 hours give 7500 per labour
            // hour.
            Assert.Equal((6000L, 10m, 7500L), (days[0].Cost, days[0].LabourPct, days[0].Splh));
            // The second day has no sales entry, so it is filled with zero.
            Assert.Equal(0, days[1].Sales);
        }

        [Fact]
        public void Labour_WeeklyBasicIsPerWeek()
        {
            // A weekly 700.00 over 7 days of 8 hours: 70000 / 3360 a minute, as the pay run reads it.
            Assert.Equal(70000m / 3360m, Labour.RatePerMinute(new HrEmployee { PayBasisSet = "weekly", Basic = 70000 }, null, null));
        }

        /// <summary>
        /// Only ByHour is used. The other members throw NotSupportedException.
        /// </summary>
        sealed class SmallSales : IHrSales
        {
            public Task<List<HrSalesHour>> ByHour(string branch, DateTime from, DateTime to)
            {
                return Task.FromResult(new List<HrSalesHour> {
                    new HrSalesHour { Day = new DateTime(2026, 11, 30), Hour = 10, Sales = 250000 },
                    new HrSalesHour { Day = new DateTime(2026, 11, 30), Hour = 11, Sales = 40000 },
                    new HrSalesHour { Day = new DateTime(2026, 12, 7), Hour = 10, Sales = 150000 },
                    new HrSalesHour { Day = new DateTime(2026, 12, 6), Hour = 10, Sales = 999999 } });
            }
            public Task<Dictionary<DateTime, HrSalesHour>> ByDay(string branch, DateTime from, DateTime to) { throw new NotSupportedException(); }
            public Task<Dictionary<string, CashierHours>> ByCashier(string branch, DateTime from, DateTime to) { throw new NotSupportedException(); }
            public Task<HashSet<string>> SellingToday(string branch, DateTime day) { throw new NotSupportedException(); }
        }

        // Loyalty points and the stamp card.
        [Fact]
        public void Loyalty_EarnRedeemReverseExpireMembersAndStamps()
        {
            // "yes" switches the scheme on. The excluded categories are de-duplicated regardless
            // of case, so only "Tobacco" is kept.
            var rules = LoyaltyRules.From(new Dictionary<string, string> {
                { "loyalty_enabled", "yes" }, { "loyalty_point_value", "0.05" }, { "loyalty_min_redeem", "100" },
                { "loyalty_expiry_months", "6" }, { "loyalty_exclude_cats", "Tobacco|tobacco" } });
            // EarnPer and MaxPercent are not in the dictionary, so they come from the rules'
            // defaults.
            Assert.Equal((true, 10m, 50, 6), (rules.On, rules.EarnPer, rules.MaxPercent, rules.ExpiryMonths));
            Assert.Equal(new[] { "Tobacco" }, rules.Excluded);
            var t = new DateTime(2026, 6, 1, 10, 0, 0);
            var sale = Basket(Sale.KindSale, 1, t);
            // Redeeming 50 points is under the minimum of 100.
            Assert.Equal(Loyalty.ErrMin, Loyalty.ApplyRedeem(rules, sale, 500, 50).Error);
            // Asking for 300 points against a balance of 200 is refused.
            Assert.Equal(Loyalty.ErrBalance, Loyalty.ApplyRedeem(rules, sale, 200, 300).Error);
            Assert.True(Loyalty.ApplyRedeem(rules, sale, 500, 300).Ok);
            // 300 points at 0.05 each pay 15.00, leaving 80 − 15 = 65 due.
            Assert.Equal((15.00m, 65.00m), (sale.PointsPaid, sale.Due));
            sale.PointsEarned = Loyalty.Earned(rules, sale);
            Assert.Equal(4, sale.PointsEarned);                         // 65.00 x 60/80 eligible = 48.75 -> 4
            var entries = Loyalty.EntriesOf(sale, 500, t, "amr");
            // The redemption entry comes before the earn entry.
            Assert.Equal(new[] { PointsEntry.Redeem, PointsEntry.Earn }, entries.ConvertAll(e => e.Type));

            var ret = Basket(Sale.KindReturn, 2, t.AddDays(2)); ret.RefNo = 1;
            // A full return reverses everything the sale earned, redeemed and paid with points.
            Loyalty.ApplyReturn(sale, ret, 0);
            Assert.Equal((-4L, -300L, -15.00m), (ret.PointsEarned, ret.PointsRedeemed, ret.PointsPaid));
            var v = new Sale { Kind = Sale.KindVoid, CustomerId = "c1" };
            Loyalty.ApplyVoid(sale, v, 40m);                            // half returned before: half left to reverse
            // The void takes half of 4, 300 and 15.00.
            Assert.Equal((-2L, -150L, -7.50m), (v.PointsEarned, v.PointsRedeemed, v.PointsPaid));

            var history = new List<PointsEntry> { Entry(PointsEntry.Earn, 2026, 1, 5, 100), Entry(PointsEntry.Redeem, 2026, 3, 1, -30), Entry(PointsEntry.Earn, 2026, 5, 5, 50) };
            // By the test date the earn from six months earlier has expired. 30 of its 100 were
            // already spent, so −70 is due.
            var due = Assert.Single(Loyalty.DueExpiries(history, new DateTime(2026, 8, 1), 6));
            Assert.Equal((-70L, "earned:" + Fmt.Date(new DateTime(2026, 1, 5))), (due.Points, due.Note));
            // What remains is the later earn of 50.
            Assert.Equal(50, Loyalty.BalanceAt(history, new DateTime(2026, 8, 1), 6));
            // Within 30 days of this earlier date, the 70 left of the oldest earn come up for
            // expiry.
            Assert.Equal(70, Loyalty.ExpiringWithin(history, new DateTime(2026, 6, 20), 6, 30));
            // An offline redemption of 80 on a balance of 50: the later earn clears the 30 owed first.
            var owed = new List<PointsEntry> { Entry(PointsEntry.Earn, 2026, 1, 5, 50), Entry(PointsEntry.Redeem, 2026, 1, 6, -80), Entry(PointsEntry.Earn, 2026, 2, 5, 100) };
            // By this point both earns have expired. The later earn's 100 first covers the 30
            // owed, so 70 expire and the balance is 0.
            Assert.Equal((-70L, 0L), (Loyalty.Balance(Loyalty.DueExpiries(owed, new DateTime(2026, 9, 1), 6)), Loyalty.BalanceAt(owed, new DateTime(2026, 9, 1), 6)));
            // A customer with no entries gets no member row. The balance is 100 − 30 + 50 = 120.
            var members = Loyalty.Members(history, new[] { new Customer { Id = "c2", Name = "Laila", Phone = "0100" }, new Customer { Id = "c9", Name = "Never" } });
            var m = Assert.Single(members);
            Assert.Equal(("Laila", 120L, 150L, 30L), (m.Name, m.Balance, m.Earned, m.Redeemed));

            // Stamps are given per item, only for Coffee, with 3 needed and a 30-day life.
            var stamps = StampRules.From(new Dictionary<string, string> { { "stamp_enabled", "1" }, { "stamp_needed", "3" }, { "stamp_earn", "item" }, { "stamp_cats", "Coffee" }, { "stamp_expiry_days", "30" } });
            var coffee = new Sale { CustomerId = "c1" };
            coffee.Lines.Add(new SaleLine { Category = "coffee", Qty = 2.5m, Price = 10m });
            coffee.Lines.Add(new SaleLine { Category = "Cake", Qty = 1, Price = 10m });
            // The category matches regardless of case and only whole units count, so 2.5 coffees
            // earn 2 stamps. Cake earns none.
            Assert.Equal(2, StampCard.Earned(stamps, coffee));
            // The first two stamps are past 30 days by the check date. Of the later 2, one was
            // taken back, leaving 1, and those expire 30 days after they were earned.
            var card = StampCard.State(new[] {
                new StampEntry { Kind = StampEntry.Earn, Count = 2, Ref = "r1", Time = new DateTime(2026, 6, 1) },
                new StampEntry { Kind = StampEntry.Earn, Count = 2, Ref = "r2", Time = new DateTime(2026, 6, 20) },
                new StampEntry { Kind = StampEntry.Back, Count = -1, Ref = "r2", Time = new DateTime(2026, 6, 21) } }, stamps.Needed, stamps.ExpiryDays, new DateTime(2026, 7, 5));
            Assert.Equal((1, 2, 1, new DateTime(2026, 7, 20)), (card.Have, card.Expired, card.TakenBack, card.NextExpiry));
            // 1 of the 3 stamps needed is not enough to redeem.
            Assert.Equal(StampCard.ErrNotFull, StampCard.CheckRedeem(card));
            // With 13 held and 10 needed, the card shows the 3 over a full card and a reward that
            // is ready.
            var block = StampCard.ForReceipt(new StampState { Have = 13, Needed = 10 }, "", "https://s.example/c", "en");
            Assert.Equal(("Stamps", "3 of 10", "Reward ready: a free item", "Your stamp card"), (block.Label, block.Value, block.Reward, block.LinkLabel));
            // Take-backs: per item the coffees come back (cake doesn't count), never more than the
            // receipt still has; per visit only a full return or a void takes the stamp.
            var back = new Sale { Kind = Sale.KindReturn, CustomerId = "c1" };
            back.Lines.Add(new SaleLine { Category = "Coffee", Qty = -2m, Price = 10m });
            back.Lines.Add(new SaleLine { Category = "Cake", Qty = -1m, Price = 10m });
            // With 5 on the receipt and none taken yet, the 2 coffees come back. With 4 already
            // taken, only 1 is left to take. With the first flag set, the rest are taken: 5 − 1 =
            // 4.
            Assert.Equal((2, 1, 4), (StampCard.TakeBack(stamps, back, false, false, 5, 0), StampCard.TakeBack(stamps, back, false, false, 5, 4), StampCard.TakeBack(stamps, back, true, false, 5, 1)));
            var visit = StampRules.From(new Dictionary<string, string> { { "stamp_enabled", "1" } });
            // When stamps are given per visit, a partial return takes nothing, the second flag
            // takes the one stamp, and a stamp already taken is not taken again.
            Assert.Equal((0, 1, 0), (StampCard.TakeBack(visit, back, false, false, 1, 0), StampCard.TakeBack(visit, back, false, true, 1, 0), StampCard.TakeBack(visit, back, true, true, 1, 1)));
        }

        [Fact]
        public void Loyalty_ReturnOnLowBalance_PutsRedeemedPointsBackBeforeTheClawback()
        {
            // The return reverses this sale in full.
            var sale = Basket(Sale.KindSale, 1, new DateTime(2026, 6, 1));
            sale.PointsRedeemed = 300; sale.PointsPaid = 15m; sale.PointsEarned = 4;
            var ret = Basket(Sale.KindReturn, 2, new DateTime(2026, 6, 3));
            Loyalty.ApplyReturn(sale, ret, 0);
            // The customer has 2 points left: the 300 go back first, so no ADJUST tops the balance up.
            var rev = Loyalty.EntriesOf(ret, 2, ret.Time, "amr");
            Assert.Equal(new[] { 300L, -4L }, rev.ConvertAll(e => e.Points));
            // 2 + 300 − 4 = 298.
            Assert.Equal(298, 2 + Loyalty.Balance(rev));
        }

        /// <summary>
        /// A two-line basket: 60 of food and 20 of tobacco, so 60 of the 80 can earn points.
        /// Returns and voids carry negative quantities.
        /// </summary>
        static Sale Basket(string kind, int no, DateTime at)
        {
            int sign = kind == Sale.KindSale ? 1 : -1;
            var s = new Sale { Kind = kind, ReceiptNo = no, Time = at, CustomerId = "c1", CustomerName = "Laila" };
            s.Lines.Add(new SaleLine { Name = "Rice", Category = "Food", Qty = sign, Price = 60m });
            s.Lines.Add(new SaleLine { Name = "Smokes", Category = "Tobacco", Qty = sign, Price = 20m });
            return s;
        }

        /// <summary>
        /// All entries belong to one customer, so balances add up across the list.
        /// </summary>
        static PointsEntry Entry(string type, int y, int mo, int d, long points)
        {
            return new PointsEntry { Type = type, Time = new DateTime(y, mo, d), CustomerId = "c2", CustomerName = "L", Points = points };
        }

        // Portal commands and the trial days a till reports.
        [Fact]
        public void PortalCommands_RepliesResultsAndTrialDays()
        {
            // The ack list holds a duplicate and a malformed id. Among the commands are a repeated
            // id, an unknown type, commands with unusable payloads, and a bare number.
            var reply = PortalCommands.ParseReply("{\"ok\":true,\"ack\":[\"r1\",\"r1\",\"bad id\",\"r2\"],\"commands\":["
                + "{\"id\":\"c1\",\"type\":\"upload_settings\",\"products\":true},{\"id\":\"c1\",\"type\":\"upload_settings\"},"
                + "{\"id\":\"c2\",\"type\":\"key\",\"wrapped\":\"XYZ\"},{\"id\":\"c3\",\"type\":\"ext\",\"code\":\"nope\"},"
                + "{\"id\":\"c4\",\"type\":\"dance\"},{\"id\":\"c5\",\"type\":\"block\",\"token\":\"junk\"},5]}");
            Assert.True(reply.Ok);
            // The duplicate and the malformed id are dropped, and order is kept.
            Assert.Equal(new[] { "r1", "r2" }, reply.Ack);
            // Only the first c1 survives, with its products flag.
            var cmd = Assert.Single(reply.Commands);
            Assert.Equal(("c1", PortalCommands.UploadSettings, true), (cmd.Id, cmd.Type, cmd.Products));
            Assert.False(PortalCommands.ParseReply("not json").Ok);

            // The list can start from null.
            var list = PortalCommands.AddResult(null, new PortalResult { Id = "c1", Type = "upload_settings", State = PortalCommands.Failed });
            list = PortalCommands.AddResult(list, new PortalResult { Id = "c9", Type = "key", State = PortalCommands.Refused });
            // A result for an id already held replaces it and moves it to the end. The CR and LF
            // in Detail each become a space.
            list = PortalCommands.AddResult(list, new PortalResult { Id = "c1", Type = "upload_settings", State = PortalCommands.Applied, Detail = "sent\r\nok" });
            var json = PortalCommands.ResultsJson(list);
            Assert.Equal("[{\"id\":\"c9\",\"type\":\"key\",\"state\":\"refused\",\"detail\":\"\"},{\"id\":\"c1\",\"type\":\"upload_settings\",\"state\":\"applied\",\"detail\":\"sent  ok\"}]", json);
            var back = PortalCommands.ParseResults(json);
            Assert.Equal(new[] { "c9", "c1" }, back.ConvertAll(r => r.Id));
            // Malformed JSON yields an empty list, not an exception.
            Assert.Empty(PortalCommands.ParseResults("{"));
            Assert.Equal("c9", Assert.Single(PortalCommands.DropAcked(back, new[] { "c1" })).Id);
            // After 42 results the list keeps only the newest 30, so c9, c1 and x0–x9 fall away.
            for (int i = 0; i < 40; i++) list = PortalCommands.AddResult(list, new PortalResult { Id = "x" + i });
            Assert.Equal((30, "x10"), (list.Count, list[0].Id));

            var now = new DateTime(2026, 12, 14, 9, 0, 0);
            var trial = new LicenseStatus { Mode = LicenseMode.Trial, DaysLeft = 2, TrialEnd = new DateTime(2026, 12, 16, 12, 0, 0, DateTimeKind.Utc) };
            Assert.Equal(3, PortalCommands.TrialDaysLeft(trial, now));  // 2.125 days, rounded up
            // The trial end is written as a UTC date.
            Assert.Equal("2026-12-16", PortalCommands.TrialUntilUtc(trial));
            var licensed = new LicenseStatus { Mode = LicenseMode.Licensed, TrialEnd = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc) };
            // A licensed till reports no trial days.
            Assert.Null(PortalCommands.TrialDaysLeft(licensed, now));
            Assert.Equal("", PortalCommands.TrialUntilUtc(licensed));
            var reseller = new LicenseStatus { Mode = LicenseMode.Reseller, DaysLeft = 45 };
            // A reseller's DaysLeft is passed through as it is.
            Assert.Equal(45, PortalCommands.TrialDaysLeft(reseller, now));
            Assert.Equal("", PortalCommands.TrialUntilUtc(reseller));
            // A trial that has already ended reports 0, never a negative number.
            Assert.Equal(0, PortalCommands.TrialDaysLeft(new LicenseStatus { Mode = LicenseMode.Trial, TrialEnd = new DateTime(2026, 12, 10) }, now));
        }

        [Fact]
        public void OwnSettings_LoginCountReadsBackWhatItAccepts()
        {
            // 150 is accepted and read back unchanged, while 201 is rejected.
            Assert.Null(OwnSettings.Invalid(OwnSettings.KLoginN, "150"));
            Assert.Equal(150, OwnSettings.From(new Dictionary<string, string> { { OwnSettings.KLoginN, "150" } }).LoginN);
            Assert.NotNull(OwnSettings.Invalid(OwnSettings.KLoginN, "201"));
        }

        /// <summary>
        /// A one-line receipt for p1 at the given hour of Today. Anything other than SALE gets a
        /// quantity of −1.
        /// </summary>
        static Sale Sold(string kind, int no, int hour, decimal price, string cashier = "amr")
        {
            var s = new Sale { Kind = kind, ReceiptNo = no, Time = Today.AddHours(hour), Cashier = cashier, Till = "T1" };
            s.Lines.Add(new SaleLine { ProductId = "p1", Name = "Tea", Qty = kind == "SALE" ? 1 : -1, Price = price });
            return s;
        }

        /// <summary>
        /// Qty 1000 is one unit in thousandths, and the time is local at two hours ahead of UTC.
        /// </summary>
        static TillEvent Removed(string id, string hhmm, long amount)
        {
            return new TillEvent { Id = id, Kind = "line_removed", At = "2026-12-14T" + hhmm + ":00+02:00", Cashier = "amr", CashierId = "u1",
                Shift = "s1", Till = "T1", Name = "Tea", Qty = 1000, Amount = amount };
        }
    }
}
