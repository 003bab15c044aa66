/*
 * Exercises the back-office helpers through xUnit facts: customer scoring and messaging, credit
 * reminders, the till event log, expenses and petty cash, project billing, subscriptions, country
 * packs, names, help links, input masks, the feature finder, screen layout and workspaces. The
 * first class works only on inputs built around a fixed test day, so its day counts and ageing
 * figures do not depend on the clock. Amounts are whole minor units, so 7000 reads as 70.00. The
 * second class changes host settings and static brand, theme and locale state, so it sits in a
 * named collection and resets that state in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    public class BackOfficeTests
    {
        /// <summary>
        /// Relative days in the first class are counted back from this fixed day, so results do not
        /// move with the real date.
        /// </summary>
        static readonly DateTime Today = new DateTime(2026, 12, 14);

        /// <summary>
        /// Builds a customer whose name is its id, with one purchase of the given amount for each
        /// entry in daysAgo. No entries gives a customer with no purchases.
        /// </summary>
        static CrmFacts Cust(string cid, long amount, params int[] daysAgo)
        {
            var f = new CrmFacts { Cid = cid, Name = cid };
            foreach (int d in daysAgo) f.Purchases.Add(new CrmPurchase { Day = Today.AddDays(-d), Amount = amount });
            return f;
        }

        // RFM groups, rule segments, own-pace churn and the deal win rate.
        [Fact]
        public void Crm_SegmentsScoresChurnAndWinRate()
        {
            // Twelve purchases five days apart, the latest three days back.
            var champ = Cust("c1", 1000, 3, 8, 13, 18, 23, 28, 33, 38, 43, 48, 53, 58);   // 12 visits, 12000
            var fresh = Cust("c2", 500, 2);
            var lapsed = Cust("c3", 300, 200, 210, 220, 230);                            // 1200, gap 10
            var gone = Cust("c4", 900, 400);
            // No days are passed, so this customer has no purchases and its RFM label comes out
            // empty.
            var never = Cust("c5", 0);
            var all = new List<CrmFacts> { champ, fresh, lapsed, gone, never };
            // Score writes R, F, M and the Rfm label onto each fact in place, judged against the
            // test day.
            CrmRfm.Score(all, Today);
            // M by rank over the three active: 500 -> 1, 1200 -> 2, 12000 -> 4.
            Assert.Equal(new[] { 5, 5, 4 }, new[] { champ.R, champ.F, champ.M });
            Assert.Equal(new[] { "champions", "new", "at_risk", "lost", "" }, all.Select(f => f.Rfm).ToArray());

            // Both rules must hold. c1 also spent over 1000 within the year but is champions, and
            // c4 spent only 900, so c3, with 1200 within 365 days and labelled at_risk, is the
            // only member.
            var rules = new List<CrmRule> {
                new CrmRule { Kind = "spent_over", Amount = 1000, Days = 365 },
                new CrmRule { Kind = "rfm", Value = "at_risk" } };
            Assert.Equal(new[] { "c3" }, CrmSegments.Members(all, rules, Today).Select(f => f.Cid));
            // An empty rule list filters nothing, so even the customer with no purchases is
            // included.
            Assert.Equal(5, CrmSegments.Members(all, new List<CrmRule>(), Today).Count);
            // Invalid returns the name of the bad field: a visits rule with a zero Amount fails on
            // amount, and an rfm rule with an unknown label fails on value.
            Assert.Equal("amount", new CrmRule { Kind = "visits", Days = 30, Amount = 0 }.Invalid());
            Assert.Equal("value", new CrmRule { Kind = "rfm", Value = "vip" }.Invalid());

            // Champ buys every 5 days and was here 3 days ago; c3's gap is 10 and she is 200 days out.
            Assert.Equal(new[] { "c3" }, CrmChurn.List(all, Today, 10).Select(f => f.Cid));

            // Each tuple is stage, value, opened and closed. The lead has MinValue as its close
            // day, and the unknown stage is not among the three decided deals.
            var conv = CrmConversion.Of(new[] {
                ("won", 1000L, Today.AddDays(-13), Today.AddDays(-3)),
                ("won", 500L, Today.AddDays(-4), Today.AddDays(-2)),
                ("lost", 300L, Today.AddDays(-9), Today),
                ("lead", 200L, Today, DateTime.MinValue),
                ("bogus", 999L, Today, Today) });
            // 2 / 3 = 0.66667, which is 6666.7 basis points, rounded to 6667.
            Assert.Equal(6667, conv.WinRateBp);          // 2 won of 3 decided
            Assert.Equal(6, conv.AvgDaysToWin);          // (10 + 2) / 2
            // Value sums per stage: 1000 + 500 for the two won deals.
            Assert.Equal(1500, conv.Value["won"]);
            // Count tallies deals per stage, so the open lead counts once.
            Assert.Equal(1, conv.Count["lead"]);
        }

        // Consent gate, template check and fill, pacing, settings, ad reference.
        [Fact]
        public void Crm_MessagingRules()
        {
            var consent = new Dictionary<string, CrmConsentEntry> {
                ["whatsapp"] = new CrmConsentEntry { State = "yes" }, ["sms"] = new CrmConsentEntry { State = "no" } };
            // Only an explicit yes allows sending. A recorded no refuses, and so does a channel
            // with no entry at all.
            Assert.True(CrmConsent.MaySend(consent, "whatsapp"));
            Assert.False(CrmConsent.MaySend(consent, "sms"));
            Assert.False(CrmConsent.MaySend(consent, "email"));
            // Surrounding spaces, upper case and punctuation still leave the opt-out word
            // recognised.
            Assert.True(CrmConsent.IsStop(" STOP! "));

            var v = new Dictionary<string, string> { ["name"] = "Sara", ["points"] = "120" };
            // Unknown reports the misspelt key and does not report the capitalised {Name}.
            Assert.Equal("nmae", CrmTemplate.Unknown("Hi {nmae} {Name}, {points}"));
            Assert.Equal("Hi Sara, 120 points", CrmTemplate.Fill("Hi {name}, {points} points", v));
            // The check passes {Name} and { name } as known, so Fill must fill them too.
            Assert.Equal("Hi Sara / Sara", CrmTemplate.Fill("Hi {Name} / { name }", v));

            var pace = new CrmPacing();                                   // 200 a day, quiet 21:00-09:00
            // Ten in the morning local time at a +2 offset, inside the sending window.
            var at10 = new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.FromHours(2));
            Assert.Equal(2, pace.Allowed(at10, 0));                       // 200 over 132 passes
            Assert.Equal(0, pace.Allowed(at10.AddHours(12), 0));          // 22:00 is quiet
            // The 200 for the day are already used, so nothing more is allowed.
            Assert.Equal(0, pace.Allowed(at10, 200));

            // Settings are read from JSON for a country code. Out-of-range values are clamped, not
            // rejected, so Check still passes afterwards.
            var s = CrmSettings.FromJson("{\"daily_cap\":5000,\"quiet_to\":780,\"stuck_days\":20}", "AE");
            // 5000 was asked for, and 1000 is kept as the ceiling.
            Assert.Equal(1000, s.Pacing.DailyCap);
            Assert.Equal(720, s.Pacing.QuietTo);                          // 13:00 pulled back to noon
            // An empty string from Check means every field is valid; otherwise Check returns the
            // field's name.
            Assert.Equal("", s.Check());
            s.StuckDays = 0;
            Assert.Equal("stuck_days", s.Check());

            // A fixed prefix followed by 24 lowercase letters; the uppercase variant below is
            // rejected by CleanReference.
            string reference = "BG-" + new string('a', 24);
            // With consent granted the reference passes unchanged; with consent denied it becomes
            // empty.
            Assert.Equal(reference, AdMeasurement.ConsentedReference("granted", reference));
            Assert.Equal("", AdMeasurement.ConsentedReference("denied", reference));
            Assert.Equal("", AdMeasurement.CleanReference("BG-" + new string('A', 24)));
        }

        /// <summary>
        /// Builds one ledger entry. Amounts here are decimal major units, and RemBook reports them
        /// in minor units, so 100m becomes 10000.
        /// </summary>
        static CreditEntry Ce(string cid, string type, decimal amount, DateTime at, int receipt = 0) =>
            new CreditEntry { CustomerId = cid, CustomerName = cid == "c1" ? "Mona Adel" : "Karim", Type = type, Amount = amount, Time = at, ReceiptNo = receipt };

        /// <summary>
        /// c1 has two charges and a part payment, and c2 has one recent charge. Each call returns a
        /// fresh list.
        /// </summary>
        static List<CreditEntry> Ledger() => new List<CreditEntry> {
            Ce("c1", "CHARGE", 100m, new DateTime(2026, 9, 1), 1),
            Ce("c1", "CHARGE", 50m, new DateTime(2026, 11, 20), 2),
            Ce("c1", "PAYMENT", 30m, new DateTime(2026, 12, 1)),
            Ce("c2", "CHARGE", 20m, new DateTime(2026, 12, 10), 3) };

        // Debt allocation, ageing, totals, search and the credit limit.
        [Fact]
        public void Rem_DebtAgeingAndLimit()
        {
            // The 30 is the payment term in days, and the last argument is the phone number.
            var a = RemBook.Of("c1", Ledger(), null, Today, 30, "01001234567");
            // The charges 10000 + 5000, less the 3000 payment, give 12000.
            Assert.Equal(12000, a.Balance);
            Assert.Equal(12000, a.Owed);
            Assert.Equal(7000, a.Overdue);                          // the loose 30.00 crossed off the oldest
            // The 5000 charge is not yet due and sits in the first bucket. The 7000 still open on
            // the oldest charge sits in the last bucket.
            Assert.Equal(new long[] { 5000, 0, 0, 7000 }, a.Ageing);
            // The oldest charge plus the 30-day term gives its due day, 74 days before the test
            // day.
            Assert.Equal(74, a.DaysOverdue);                        // due 1 Oct
            // The second charge is 24 days old, so it falls due 6 days after the test day.
            Assert.Equal(new DateTime(2026, 12, 20), a.NextDue);
            // c2's only charge is 4 days old, so c2 owes 2000 with nothing overdue.
            var b = RemBook.Of("c2", Ledger(), null, Today, 30);
            var t = RemBook.Sum(new[] { a, b });
            // Two customers, 12000 + 2000 owed, and only c1's 7000 overdue, so one customer is
            // overdue.
            Assert.Equal(new long[] { 2, 14000, 7000, 1 }, new long[] { t.Customers, t.Owed, t.Overdue, t.OverdueCustomers });

            // A shop-wide limit of 150.00, with sales past it blocked.
            var s = new RemSettings { On = true, Limit = 15000, Block = true };
            // The overdue filter holds, and the search matches the name regardless of case.
            Assert.True(RemBook.Matches(a, null, s, "overdue", "mona", -1));
            Assert.False(RemBook.Matches(b, null, s, "overdue", "", -1));
            // Spaces in the search are ignored against the phone digits: 100123 appears inside the
            // stored number.
            Assert.True(RemBook.Matches(a, null, s, "", "100 123", -1));   // by phone digits
            // A balance of 12000 is under the 15000 limit.
            Assert.False(RemBook.Matches(a, null, s, "over_limit", "", -1));

            // -1 means the customer has no limit of her own, so the shop limit applies: 12000 +
            // 5000 = 17000, which is 2000 over.
            var c = RemLimitCheck.Of(s, -1, a.Balance, 5000);
            Assert.True(c.Refused);
            Assert.Equal(2000, c.Over);
            Assert.Equal("ok", RemLimitCheck.Of(s, 20000, a.Balance, 5000).Verdict);   // her own limit wins
            s.Block = false;
            // With Block off, the same overrun only warns.
            Assert.Equal("warn", RemLimitCheck.Of(s, -1, a.Balance, 5000).Verdict);
        }

        // Settings, a pass over the credit book, the queue, the report and the text.
        [Fact]
        public void Rem_ReminderPassQueueAndText()
        {
            var cfg = new Dictionary<string, string> { ["feat_remind"] = "1", ["rem_auto"] = "1", ["rem_every"] = "500", ["rem_ch"] = "whatsapp" };
            // Read pulls each key through the lookup, where null means the key is unset.
            var s = RemSettings.Read(k => cfg.TryGetValue(k, out var x) ? x : null);
            Assert.Equal(90, s.Every);                                              // clamped
            // Invalid returns the user-facing message for a bad value, and zero is out of range.
            Assert.Equal("a whole number from 1 to 90", RemSettings.Invalid("rem_every", "0"));
            s.Every = 7;

            var a = RemBook.Of("c1", Ledger(), null, Today, 30, "01001234567");
            var b = RemBook.Of("c2", Ledger(), null, Today, 30, "01112223344");
            // Due picks the reminder for a customer: c1 has 7000 overdue, which gives the overdue
            // stage in a friendly tone.
            var due = RemRules.Due(a, null, s, Today);
            Assert.Equal(new object[] { "overdue", "friendly", 7000L }, new object[] { due.Stage, due.Tone, due.Amount });
            Assert.Null(RemRules.Due(b, null, s, Today));                           // nothing overdue yet
            var eg = CountryPacks.Of("EG");
            // With whatsapp set and a phone on file, it is the only channel offered under the EG
            // pack.
            Assert.Equal(new[] { "whatsapp" }, RemRules.Channels(null, a.Phone, s, eg));

            // Parse skips a leading byte-order mark and a line that is not JSON, keeps the
            // profile, and drops a note that has no customer.
            var book = RemFile.Parse(new[] {
                "\uFEFF{\"rec\":\"profile\",\"cid\":\"c9\",\"lang\":\"ar\"}", "not json", "{\"rec\":\"note\",\"cid\":\"\",\"kind\":\"note\"}" });
            Assert.True(book.HasProfile("c9"));
            Assert.Empty(book.Notes);                                                // no customer: dropped
            // A pass over both accounts queues exactly one reminder, for c1; c2 has nothing due,
            // and no customer lacks a channel.
            var pass = RemFile.Pass(book, new[] { a, b }, s, eg, Today, "en", false, "2026-12-14T10:00:00+02:00");
            Assert.Equal(0, pass.NoChannel);
            var e = Assert.Single(pass.Added);
            Assert.Equal(new object[] { "c1", "01001234567", 7000L, "whatsapp" }, new object[] { e.Customer, e.Phone, e.Amount, e.Channel });

            // The queued entry round-trips through the file and comes up to send today.
            var again = RemFile.Parse(new[] { RemFile.QueueLine(e) });
            // ToSend returns the queued entry for the test day.
            Assert.Equal(e.Id, Assert.Single(again.ToSend(Today)).Id);
            // A second pass finds c1 already queued, so it counts a skip instead of adding an
            // entry.
            Assert.Equal(1, RemFile.Pass(again, new[] { a }, s, eg, Today, "en", false, "x").Skipped);
            s.On = false;
            // With the feature off, the pass stops and Why carries the off error key.
            Assert.Equal(RemKeys.ErrOff, RemFile.Pass(again, new[] { a }, s, eg, Today, "en", false, "x").Why);

            // Paid 30.00 on 1 Dec, reminded on 5 Dec, paid 20.00 on 8 Dec; one promise made and kept.
            var sentBook = RemFile.Parse(new[] {
                RemFile.QueueLine(new RemQueueEntry { Id = "q1", Day = "2026-12-05", Customer = "c1", State = RemKeys.Sent, At = "2026-12-05T10:00:00+02:00" }),
                RemFile.NoteLine(new RemNote { Customer = "c1", Kind = RemFile.NotePromise, At = "2026-12-06T09:00:00+02:00" }),
                RemFile.NoteLine(new RemNote { Customer = "c1", Kind = RemFile.NotePromiseKept, At = "2026-12-10T09:00:00+02:00" }) });
            // PaymentsOf lists c1's payments and names each cashier through the lookup. The report
            // covers the first of the month through the test day.
            var rep = RemFile.Report(new DateTime(2026, 12, 1), Today, 7, RemReport.PaymentsOf("c1",
                Ledger().Where(x => x.CustomerId == "c1").Append(Ce("c1", "PAYMENT", 20m, new DateTime(2026, 12, 8))), x => "amr"), sentBook);
            // Reminded once. The 20.00 payment 3 days after the reminder counts as paid after.
            // Both payments total 5000 under the one cashier, and the one promise was kept, so
            // none is broken.
            Assert.Equal(new long[] { 1, 1, 2000, 5000, 1, 1, 0 },
                new long[] { rep.Reminded, rep.PaidAfter, rep.PaidAfterAmount, rep.ByCashier["amr"], rep.Promises, rep.PromisesKept, rep.PromisesBroken });

            // Turns minor units into two-decimal major units, so 7000 becomes 70.00.
            Func<long, string> money = m => (m / 100m).ToString("0.00");
            Assert.Equal("Hello Mona, a friendly reminder from Nile Shop: 70.00 has been due since 2026-10-01.\nYour statement: https://pay.example/c1",
                RemText.Message(s, "en", due.Stage, due.Tone, a.Name, due.Amount, due.Due, "https://pay.example/c1", "Nile Shop", money, d => d.ToString("yyyy-MM-dd")));
            // A template stored under tone|language replaces the built-in text, and the name,
            // amount and shop placeholders are filled from the call.
            s.Templates["friendly|en"] = "Hi {name}, {amount} is due. {shop}";
            string text = RemText.Message(s, "en", due.Stage, due.Tone, a.Name, due.Amount, due.Due, "", "Nile Shop",
                money, d => d.ToString("yyyy-MM-dd"));
            Assert.Equal("Hi Mona, 70.00 is due. Nile Shop", text);
        }

        // The till event log appends, hands on the unsent tail and never goes back.
        [Fact]
        public void TillEventLog_AppendUnsentMarkSent()
        {
            // A unique temp folder per run, deleted in finally even when an assert fails.
            string dir = Path.Combine(Path.GetTempPath(), "backa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var log = new TillEventLog(Path.Combine(dir, "till-events.jsonl"));
                log.Append(new TillEvent { Id = "e1", Kind = TillEvent.LineRemoved, At = "2026-12-14T10:00:00+02:00", Amount = 1500 });
                log.Append(new TillEvent { Id = "e2", Kind = "teleport", At = "2026-12-14T10:01:00+02:00" });   // unknown kind
                log.Append(new TillEvent { Id = "e3", Kind = TillEvent.CartCleared, At = "2026-12-14T10:02:00+02:00", Lines = 3 });
                File.AppendAllText(log.Path, "{\"id\":\"e4\",\"ki");                                            // still being written
                // Unsent returns up to 10 whole events and reports through upTo how many lines it
                // read. The unknown kind counts toward upTo but is not returned, and the torn last
                // line is not counted.
                var batch = log.Unsent(10, out int upTo);
                Assert.Equal(new[] { "e1", "e3" }, batch.Select(x => x.Id));
                Assert.Equal(3, upTo);
                Assert.Equal(1500, batch[0].Amount);
                log.MarkSent(upTo);
                log.MarkSent(1);                                                     // never backwards
                // The sent mark stays at 3 after the smaller call.
                Assert.Equal(3, log.SentCount());
                // Nothing waits once the three complete lines are marked.
                Assert.Equal(0, log.Waiting);
            }
            finally { Directory.Delete(dir, true); }
        }

        // A claim against the policy, VAT recovery, duplicates and the category guess.
        [Fact]
        public void Exp_ClaimChecksVatAndGuess()
        {
            var s = ExpSettings.Defaults("AE");                          // receipt above 25.00
            // Meals are capped at 50.00.
            s.Categories["meals"] = new ExpCategoryPolicy { Limit = 5000 };
            // l2 is 36421 Km at Rate 50, which charges 1821. l3 is two days at 100.00, paid by
            // card.
            var lines = new List<ExpLine> {
                new ExpLine { Id = "l1", Category = "meals", Gross = 6000, Day = "2026-12-04" },
                new ExpLine { Id = "l2", Kind = "mileage", Category = "mileage", Km = 36421, Rate = 50 },
                new ExpLine { Id = "l3", Kind = "per_diem", Category = "per_diem", Days = 2, Rate = 10000, Card = true },
                new ExpLine { Id = "l4", Category = "other", Gross = 0 } };
            var c = ExpMath.Check(s, lines, Today);
            // l1 breaks the 5000 cap with 6000 and has no receipt above 2500, and l4 has no
            // amount.
            Assert.Equal(new[] { "cat_limit:l1", "no_receipt:l1", "no_amount:l4" }, c.Breaches.Select(x => x.Kind + ":" + x.Line));
            // Any breach here blocks the claim, and the default approval chain is the owner alone.
            Assert.True(c.Blocked);
            Assert.Equal(new[] { "owner" }, c.Steps);
            // The second total is the card-paid 20000, and the third is the rest: 27821 - 20000 =
            // 7821.
            Assert.Equal((27821L, 20000L, 7821L), ExpMath.Totals(lines));   // 6000 + 1821 + 20000
            // Two steps put a manager ahead of the owner.
            s.Steps = 2;
            Assert.Equal(new[] { "manager", "owner" }, ExpMath.Approvers(s, false));

            var r = new ExpLine { Gross = 6000, Vat = 286, Trn = "100-123456789012" };
            // 286 of VAT is recoverable because the AE rule accepts this registration number,
            // dashes included.
            Assert.Equal(286, ExpVat.Recoverable("AE", r, "standard", true, out string why));
            Assert.Equal("ok", why);
            // This number is refused, so nothing is recovered and why says no_trn.
            r.Trn = "200123456789012";
            Assert.Equal(0, ExpVat.Recoverable("AE", r, "standard", true, out why));
            Assert.Equal("no_trn", why);
            // Key ignores case, hyphens and spacing in the vendor name, so the same receipt typed
            // two ways produces one key.
            Assert.Equal(ExpDup.Key("Al-Noor Cafe", "2026-12-04", 6000), ExpDup.Key("al noor CAFE", "2026-12-04", 6000));
            // With no vendor there is no key, so the receipt can never match as a duplicate.
            Assert.Equal("", ExpDup.Key("", "2026-12-04", 6000));

            // A hotel name falls under lodging.
            Assert.Equal("lodging", ExpCategories.Guess("Hilton Hotels"));
            Assert.Equal("fuel", ExpCategories.Guess("محطة بنزين"));
            // Hints are words: "dinner" holds "inn", "business" holds "bus".
            Assert.Equal("meals", ExpCategories.Guess("Team dinner at Zaitoon Restaurant"));
            Assert.Equal("supplies", ExpCategories.Guess("Business Centre Printing"));
            // A name with no hint word falls to other, even though it contains the letters inn.
            Assert.Equal("other", ExpCategories.Guess("Winner Trading"));
            // A short whole word in the name can decide the category.
            Assert.Equal("phone", ExpCategories.Guess("du store Mall"));
        }

        // The petty cash box.
        [Fact]
        public void Exp_PettyCashBox()
        {
            // The box is low below 2000 bp of the 50000 float, which is 10000, so 9999 is low and
            // 10000 is not.
            Assert.True(ExpBoxMath.Low(9999, 50000, 2000));
            Assert.False(ExpBoxMath.Low(10000, 50000, 2000));
            // The result is the second argument less the first: 4800 - 5000 = -200.
            Assert.Equal(-200, ExpBoxMath.Variance(5000, 4800));
            // The top-up back to the float is 50000 - 9999 = 40001, and a box already above the
            // float needs none.
            Assert.Equal(40001, ExpBoxMath.ToFloat(9999, 50000));
            Assert.Equal(0, ExpBoxMath.ToFloat(60000, 50000));
            var t = L.For("en");
            // The English alert fills in the box name and the amount text.
            Assert.Equal("Petty cash Main box is low: 99.99 left", ExpText.Alert(t, "exp_box_low", "", "Main box", 0, "99.99"));
            // An unknown alert key comes back as itself.
            Assert.Equal("exp_nonsense", ExpText.Alert(t, "exp_nonsense", "", "", 0, ""));
        }

        // A contract billed by progress with retention, advance and VAT; T&M; profit.
        [Fact]
        public void Prj_InvoiceTmProfitAndStates()
        {
            long gross = PrjMath.ProgressGross(1000000, 4000, 250000);                 // 40% of 1,000,000 less 250,000
            Assert.Equal(150000, gross);
            // Retention of 500 bp is 7500, and 60000 of the 100000 advance is recovered, so the
            // net is 150000 - 7500 - 60000 = 82500. VAT at 14% is 11550, for a total of 94050.
            var inv = PrjMath.Invoice(gross, 500, 100000, 60000, 1400);
            Assert.Equal(new long[] { 150000, 7500, 60000, 82500, 11550, 94050 },
                new[] { inv.Gross, inv.Retention, inv.Advance, inv.Net, inv.Vat, inv.Total });

            // Only approved, billable, uninvoiced time is charged, so the open line and the line
            // already on invoice 7 are left out.
            var time = new[] {
                new PrjTimeLine { Minutes = 90, BillRate = 2500, CostRate = 1000, Billable = true, State = "approved" },
                new PrjTimeLine { Minutes = 60, Billable = true, State = "open" },
                new PrjTimeLine { Minutes = 30, Billable = true, State = "approved", Invoice = 7 } };
            var costs = new[] { new PrjCostLine { Amount = 10000, MarkupBp = 1000, Billable = true, Kind = "material" } };
            // 90 minutes at 25.00 an hour is 3750, and 10000 of cost with a 10% markup charges
            // 11000, for a total of 14750.
            var tm = PrjMath.Tm(time, costs, 2000);
            Assert.Equal(new long[] { 90, 3750, 11000, 14750 }, new[] { tm.Minutes, tm.Labour, tm.CostsCharged, tm.Total });

            var invoices = new[] {
                new PrjInvoiceLine { Kind = "advance", Gross = 100000, Net = 100000 },
                new PrjInvoiceLine { Kind = "progress", Gross = 150000, Retention = 7500, Advance = 60000, Net = 82500, Paid = 50000 },
                new PrjInvoiceLine { Kind = "progress", Gross = 99999, Void = true } };
            // Void invoices are skipped. Retention held is 7500, the advance left is 100000 -
            // 60000 = 40000, and progress billed is 150000.
            PrjMath.Balances(invoices, out long retention, out long advance, out long progress);
            Assert.Equal(new long[] { 7500, 40000, 150000 }, new[] { retention, advance, progress });
            var p = PrjMath.Profit(200000, time, costs, invoices);
            Assert.Equal(150000, p.Revenue);
            // Profit counts all 180 minutes logged, whatever their state.
            Assert.Equal(180, p.Minutes);
            Assert.Equal(11500, p.CostTotal);                                      // 1500 labour cost + 10000 material
            // Invoiced is the net of the two live invoices: 100000 + 82500.
            Assert.Equal(182500, p.Invoiced);

            // Numbers are padded to six digits. ParseNumber ignores case and returns 0 for a
            // negative input.
            Assert.Equal("PRJ-000123", PrjKeys.Number(123));
            Assert.Equal(123, PrjKeys.ParseNumber("prj-000123"));
            Assert.Equal(0, PrjKeys.ParseNumber("-5"));
            // Done and cancelled are end states here: neither can move on.
            Assert.True(PrjStates.CanMove("quote", "active"));
            Assert.False(PrjStates.CanMove("done", "cancelled"));
            Assert.False(PrjStates.CanMove("cancelled", "active"));
            // A 60% retention is refused by field name, while a zero entry in the rates map still
            // passes.
            Assert.Equal("retention_bp", PrjSettings.FromJson("{\"retention_bp\":6000}").Check());
            Assert.Equal("", PrjSettings.FromJson("{\"retention_bp\":500,\"rates\":{\"eng\":3000,\"x\":0}}").Check());
        }

        // A plan, its periods, a mid-period switch, the invoice and churn.
        [Fact]
        public void Sub_PlanDatesProrationInvoiceChurn()
        {
            var plan = SubPlanDef.FromJson("{\"name\":\"Coffee club\",\"cycle\":\"monthly\",\"price\":6000,\"includes\":[{\"pid\":\"p1\",\"qty\":10}]}");
            Assert.Equal("", plan.Check());
            // An unknown cycle fails on cycle, and every = 2 on a weekly cycle fails on every.
            Assert.Equal("cycle", SubPlanDef.FromJson("{\"name\":\"x\",\"cycle\":\"fortnightly\"}").Check());
            Assert.Equal("every", SubPlanDef.FromJson("{\"name\":\"x\",\"cycle\":\"weekly\",\"every\":2}").Check());

            // A month-end anchor lands on the last day of a shorter month, and two months on it
            // returns to the 31st rather than staying on the 29th.
            Assert.Equal(new DateTime(2024, 2, 29), SubDates.Add(new DateTime(2024, 1, 31), "monthly", 1, 1));
            Assert.Equal(new DateTime(2024, 3, 31), SubDates.Add(new DateTime(2024, 1, 31), "monthly", 1, 2));
            // Period finds the monthly period that holds the given day, counted from the anchor,
            // as a start and an exclusive end.
            SubDates.Period(new DateTime(2026, 1, 1), "monthly", 1, new DateTime(2026, 12, 21), out var start, out var end);
            Assert.Equal((new DateTime(2026, 12, 1), new DateTime(2027, 1, 1)), (start, end));

            // Switch from 30.00 to 60.00 with 11 of 31 days left.
            var pr = SubMath.Prorate("prorate", 3000, 6000, start, end, new DateTime(2026, 12, 21));
            // The credit is 3000 × 11 / 31 = 1064.5, rounded to 1065. The charge is 6000 × 11 / 31
            // = 2129.03, rounded to 2129. The net is 2129 - 1065 = 1064.
            Assert.Equal(new long[] { 11, 31, 1065, 2129, 1064 }, new long[] { pr.DaysLeft, pr.Days, pr.Credit, pr.Charge, pr.Net });
            // The full mode charges the whole new price less the same credit.
            Assert.Equal(6000 - 1065, SubMath.Prorate("full", 3000, 6000, start, end, new DateTime(2026, 12, 21)).Net);

            // 6000 + 1000 - 1065 of credit = 5935 net. VAT at 14% is 830.9, rounded to 831, for a
            // total of 6766.
            SubMath.Invoice(6000, 1000, 1065, 1400, true, out long net, out long vat, out long total, out long used);
            Assert.Equal(new long[] { 5935, 831, 6766, 1065 }, new[] { net, vat, total, used });
            SubMath.Invoice(500, 0, 9000, 1400, true, out net, out vat, out total, out used);
            Assert.Equal(new long[] { 0, 0, 500 }, new[] { net, total, used });     // credit capped at the gross
            // 3 of 40 is 7.5%, or 750 bp, and zero subscribers gives 0 instead of dividing by
            // zero.
            Assert.Equal(750, SubMath.Churn(40, 3));
            Assert.Equal(0, SubMath.Churn(0, 3));
            // 100 a week × 52 / 12 = 433.3, kept as 433.
            Assert.Equal(433, SubMath.Monthly(100, "weekly", 1));
        }

        // Dunning calendar, retries, quiet hours, included usage and alert text.
        [Fact]
        public void Sub_DunningUsageAndAlert()
        {
            var s = SubSettings.Default();
            // Due returns the next unsent step whose day has come: by day 5 that is d3, once d0 is
            // sent.
            Assert.Equal("d3:remind", s.Due(5, new HashSet<string> { "d0:link" }).Key);
            // With d0 and d3 sent, d7 has not yet come by day 5, so nothing is due.
            Assert.Null(s.Due(5, new HashSet<string> { "d0:link", "d3:remind" }));
            Assert.Equal("d14:suspend", s.Due(20, new HashSet<string> { "d0:link", "d3:remind", "d7:remind2" }).Key);
            // Retry day 3 has come by day 4 and has not been tried; once it has been tried,
            // nothing is due.
            Assert.True(s.RetryDue(4, new HashSet<int> { 1 }));
            Assert.False(s.RetryDue(4, new HashSet<int> { 1, 3 }));
            Assert.Equal(3, s.RetryDay(4));
            // Quiet hours are checked in minutes from midnight: 1260 is 21:00 and quiet, 540 is
            // 09:00 and not.
            Assert.True(s.QuietAt(1260));
            Assert.False(s.QuietAt(540));
            // A steps list holding only a day-2 sms step is refused under steps.
            Assert.Equal("steps", SubSettings.FromJson("{\"steps\":[{\"day\":2,\"action\":\"sms\"}]}").Check());

            var plan = new SubPlanDef();
            plan.Includes.Add(new SubInclude { Pid = "p1", Qty = 10 });
            // An include given by name is keyed as n: plus the trimmed name.
            plan.Includes.Add(new SubInclude { Name = " Croissant ", Qty = 4 });
            var u = SubUsage.For(plan, "2026-12", "2026-11", new Dictionary<string, int> { ["p1"] = 9 });
            Assert.Equal(10, u.Left("p1"));                                        // last month's use is not carried
            // Redeeming within the allowance succeeds and lowers what is left.
            Assert.True(u.Redeem("p1", 3));
            Assert.Equal(7, u.Left("p1"));
            // Asking for more than is left fails and takes nothing.
            Assert.False(u.Redeem("n:Croissant", 5));
            Assert.Equal(4, u.Left("n:Croissant"));

            var t = L.For("en");
            // 1255 bp shows as 12.6%, with 12.55 rounded up.
            Assert.Equal("Churn at 12.6%: 4 subscriptions cancelled", SubText.Alert(t, "sub_churn", "", 4, 1255, ""));
            // The owner event body fills in the count and the formatted amount.
            Assert.Equal("3 subscriptions past due, 180.00 owed", OwnText.Body(new OwnEvent { Kind = "sub_past_due", Count = 3, Amount = 18000 }, "en", m => (m / 100m).ToString("0.00")));
            Assert.Equal("sub_what", SubText.Alert(t, "sub_what", "", 0, 0, ""));
        }

        // A country file read by Parse (what DataFilesTests does not cover), and tokens.
        [Fact]
        public void CountryPack_ParseAndTokens()
        {
            // Parse trims and uppercases the code, reads the VAT percent from a string, strips the
            // plus from the dialling code, and trims and lowercases the QR method names.
            var sa = CountryPack.Parse("{\"code\":\" sa \",\"currency\":{\"code\":\"SAR\",\"symbol_en\":\"SAR\",\"short_ar\":\"ر.س\"},"
                + "\"tax\":{\"vat_percent\":\"15\"},\"phone\":{\"country_code\":\"+966\"},\"time\":{\"week_start\":\"sunday\"},"
                + "\"payments\":{\"qr\":[\" STC-Pay \"]}}");
            Assert.Equal(("SA", "SAR", 15m, "966", DayOfWeek.Sunday), (sa.Code, sa.CurrencyCode, sa.VatPercent, sa.PhoneCountryCode, sa.WeekStart));
            Assert.Equal(new[] { "stc-pay" }, sa.PayQr);
            Assert.Equal(CountryPack.BuiltInEgypt().Languages, sa.Languages);     // none given: defaults kept
            // For {cur_short}, English takes the English symbol and Arabic takes the short form.
            Assert.Equal("12 SAR / 12 ر.س", CountryTokens.Fill("12 {cur_short} / ", "en", sa) + CountryTokens.Fill("12 {cur_short}", "ar", sa));
            // An unknown country code returns null instead of a default pack.
            Assert.Null(CountryPacks.Get("XX"));
            // An invalid mobile pattern makes Parse throw an argument exception.
            Assert.ThrowsAny<ArgumentException>(() => CountryPack.Parse("{\"phone\":{\"mobile_pattern\":\"(\"}}"));
        }

        // A product's second-language name on receipts and tiles.
        [Fact]
        public void AltNames_LineAndTile()
        {
            // In both mode the two names are joined by a spaced dot; alt shows only the
            // alternative and main only the name.
            Assert.Equal("Tea  ·  شاي", AltNames.Line("Tea", "شاي", "both"));
            Assert.Equal("شاي", AltNames.Line("Tea", "شاي", "alt"));
            Assert.Equal("Tea", AltNames.Line("Tea", "شاي", "main"));
            Assert.Equal("Tea  ·  شاي", AltNames.Line("Tea", "شاي", "sideways"));   // unknown mode reads as both
            Assert.Equal("Tea", AltNames.First("Tea", " ", "alt"));                 // no alternative: the name
            // Second is empty when the alternative equals the name.
            Assert.Equal("", AltNames.Second("Tea", "Tea", "both"));
            var p = new Product { Id = "p1", Name = "Tea", AltName = "شاي" };
            var set = new Dictionary<string, string>();
            AltNames.Tile(p, "both", true, (k, v) => set[k] = v);                    // Arabic reader leads with Arabic
            // For an Arabic reader the Arabic name becomes show and cart, and the English name
            // becomes alt.
            Assert.Equal("alt_name=شاي;show=شاي;alt=Tea;cart=شاي", string.Join(";", set.Select(kv => kv.Key + "=" + kv.Value)));
            set.Clear();
            // Without an alternative name the tile is left untouched.
            AltNames.Tile(new Product { Name = "Tea" }, "both", (k, v) => set[k] = v);
            Assert.Empty(set);
        }

        // Help links for a screen.
        [Fact]
        public void ContextHelp_ScreenLinks()
        {
            // Screen keys map to manual pages per platform. The web English page carries a
            // language prefix, while the desktop page for an Arabic locale has none.
            Assert.Equal("https://vendor.example/en/manual/online/checkout/", ContextHelp.ForScreen("web", "Sell", "en"));
            Assert.Equal("https://vendor.example/manual/desktop/checkout/", ContextHelp.ForScreen("desktop", "MainForm", "ar-EG"));
            // Some screens point to an anchor inside a guide instead of a manual page.
            Assert.Equal("https://vendor.example/guide-account/#web-accountemail", ContextHelp.ForScreen("web", "AccountEmail", "ar"));
            Assert.Equal("", ContextHelp.ForScreen("web", "sell", "en"));               // keys are case-sensitive
            // A language with no manual of its own falls back to English.
            Assert.Equal("https://vendor.example/en/manual/", ContextHelp.Manual("fr"));
            Assert.True(ContextHelp.UsesEnglish("fr"));
        }

        // Typing, deleting and pasting a licence key through the mask.
        [Fact]
        public void CodeMask_TypeDeletePaste()
        {
            var f = CodeFormat.LicenceKey;
            Assert.Equal("ABCD10", CodeMask.Clean("ab-cd lo u", f));                      // L->1, O->0, U not in the alphabet
            // Format adds a dash after each full group of four, including the last typed group.
            Assert.Equal("ABCD-1234-", CodeMask.Format("ABCD1234", f));
            // Canonical finds the key inside surrounding text and uppercases it.
            Assert.Equal("ABCD-1234-EFGH-JKMN", CodeMask.Canonical("key: abcd-1234-efgh-jkmn, thanks", f));
            // Typing E after a full group inserts the dash and moves the caret past it, from 5 to
            // 6.
            var typed = CodeMask.Apply("ABCD", "ABCDE", 5, EditKey.Other, f);
            Assert.Equal(("ABCD-E", 6), (typed.Text, typed.Caret));
            var back = CodeMask.Apply("ABCD-E", "ABCDE", 4, EditKey.Backspace, f);       // backspace over the dash
            // The character before the dash is removed, leaving ABCE; a full group again gets its
            // dash, and the caret sits at 3.
            Assert.Equal(("ABCE-", 3), (back.Text, back.Caret));
            // Letters drop out, and Eastern Arabic digits become ASCII digits in the pairing code.
            var pin = CodeMask.Apply("", "code ١٢٣٤٥٦", 11, EditKey.Other, CodeFormat.PairingCode);
            Assert.Equal(("123456", 6), (pin.Text, pin.Caret));
            // Step strips the EXT- prefix and uppercases the shown code, while the raw input is
            // kept as typed.
            var st = CodeMask.Step("", "", "EXT-ab12-cd34", 13, EditKey.Other, CodeFormat.ExtensionCode, null);
            Assert.Equal(("AB12-CD34", "EXT-ab12-cd34"), (st.Shown, st.Raw));
        }

        // The feature finder on English, Arabic and misspelt queries.
        [Fact]
        public void Finder_ParseAndRank()
        {
            // Parse trims and lowercases, and the plural still finds the concept.
            Assert.NotNull(FinderQuery.Parse("  Waiters ").Concept("waiter"));
            var typo = FinderQuery.Parse("kitchn").Concept("kitchen");
            Assert.True(typo.Typo);
            Assert.NotNull(FinderQuery.Parse("ترابيزة").Concept("table"));
            // A hash followed by digits and a dash reads as a reference number.
            Assert.True(FinderQuery.Parse("#12-34").IsReference);
            Assert.False(FinderQuery.Parse("split bill").IsReference);
            // Long input is cut to MaxLength.
            Assert.Equal(FinderQuery.MaxLength, FinderQuery.Parse(new string('a', 200)).Raw.Length);

            var tables = new FinderDoc { Titles = new[] { "Tables" } };
            Assert.Equal(FinderRank.Exact, FinderRank.Score(FinderQuery.Parse("tables"), tables).Tier);
            var pre = FinderRank.Score(FinderQuery.Parse("tab"), tables);
            // A three-letter prefix of the title scores the prefix tier with weight 50.
            Assert.Equal((FinderRank.Prefix, 50), (pre.Tier, pre.Weight));
            Assert.Equal(FinderRank.Typo, FinderRank.Score(FinderQuery.Parse("tabels"), tables).Tier);
            Assert.False(FinderRank.Score(FinderQuery.Parse("kitchen"), tables).Matched);
            Assert.Contains("/tables", FinderLexicon.Concepts.First(c => c.Id == "table").Routes);
        }

        // Offer windows, window fit, UI scale and the touch scroll.
        [Fact]
        public void Screen_ScheduleFitScaleAndPan()
        {
            // An overnight window from 22:00 to 02:00, with only Friday set.
            var fri = new OfferWindow { From = ScreenSchedule.ParseHm("22:00"), To = ScreenSchedule.ParseHm("2:00"), Days = ScreenSchedule.DayBit(DayOfWeek.Friday) };
            Assert.True(ScreenSchedule.Live(fri, new DateTime(2026, 12, 19, 1, 30, 0)));     // Saturday 01:30 is Friday night
            // Saturday at 23:00 starts Saturday night, which is not set.
            Assert.False(ScreenSchedule.Live(fri, new DateTime(2026, 12, 19, 23, 0, 0)));
            // Hours past 23 are invalid and return -1.
            Assert.Equal(-1, ScreenSchedule.ParseHm("24:30"));

            // A 1400-wide box in a 1000-wide area with 8 px margins is cut to 1000 - 16 = 984. Its
            // height of 600 fits within 700 and is kept.
            var fit = ScreenFit.Fit(new FitBox(500, 100, 1400, 600), new FitBox(0, 0, 1000, 700), true, 8);
            Assert.Equal("16,100,984,600", $"{fit.Left},{fit.Top},{fit.Width},{fit.Height}");    // shrunk to the area less margins, slid inside

            // A large screen keeps 100 without an automatic pick, while a small one auto-picks 90.
            Assert.Equal(100, ScreenScale.Initial("", true, 1920, 1080, out bool auto));
            Assert.False(auto);
            Assert.Equal(90, ScreenScale.Initial("", true, 1024, 768, out auto));
            Assert.True(auto);
            Assert.Equal(120, ScreenScale.Initial("118", true, 1024, 768, out auto));          // stored wins, snapped
            Assert.Equal(34, ScreenScale.Px(40, 70, ScreenScale.TouchMinPx));                   // 28 raised to the touch floor

            // Movement must pass a 10 px threshold before a press counts as a drag.
            var pan = new PanGesture(10);
            pan.Begin(100, 100, 0);
            Assert.False(pan.Move(105, 100, 20, out _, out _));                                // under the threshold
            // Once past the threshold, the move reports 30 px from the start.
            Assert.True(pan.Move(130, 100, 40, out int dx, out _));
            Assert.Equal(30, dx);
            pan.Move(160, 100, 60, out _, out _);
            // End returns false after a drag and gives the release velocity.
            Assert.False(pan.End(70, out double vx, out _));
            Assert.Equal(1000, vx);                                                            // 60 px over 60 ms
            pan.Begin(0, 0, 0);
            // A press with no movement ends as a tap.
            Assert.True(pan.End(50, out vx, out _));                                           // a tap
            var glide = new PanGlide(1000, 0);
            glide.Step(160, out int gx, out _);
            Assert.Equal(115, gx);                                                             // 1000 px/s x 0.16 s x 0.721
            Assert.Equal(0, PanGlide.Clamp(10, 50, 300));
        }

        // A shop kind's settings rows and what each role sees.
        [Fact]
        public void Workspace_ChoiceAndRoles()
        {
            var custom = Workspace.ParseCustom("+jobs,-food_cost,+bogus,tables");
            Assert.Equal("-food_cost,+jobs", Workspace.WriteCustom(custom));          // unknown and unsigned dropped
            var shown = Workspace.EffectiveShown("restaurant", "cafe", custom);
            Assert.DoesNotContain("prep", shown);                                   // needs food_cost
            Assert.Contains("jobs", shown);
            // The plan check rejects kitchen, so its setting row is not written.
            var rows = Workspace.Choice("restaurant", "diner", custom, k => k != "kitchen");
            Assert.Equal("restaurant", rows["store_type"]);                         // unknown subtype: the kind's first
            Assert.Equal("1", rows["feat_tables"]);
            Assert.False(rows.ContainsKey("kitchen_enabled"));                      // not on the plan
            Assert.Contains("food_cost", rows["ws_hidden"].Split(','));
            // Once kitchen is in the hidden list, the till hides kitchen_enabled; with an empty
            // list it does not.
            Assert.True(Workspace.TillHides("restaurant", rows["ws_hidden"] + ",kitchen", "kitchen_enabled"));
            Assert.False(Workspace.TillHides("restaurant", "", "kitchen_enabled"));

            // With sell and reports allowed, the user gets cashier and accountant, plus
            // self-service.
            var mine = RoleWorkspaces.Of(false, r => r == "sell" || r == "reports", true);
            Assert.Equal(new[] { "cashier", "accountant", "self" }, mine);
            Assert.True(RoleWorkspaces.Visible(mine, "cashier", "/pos/sell"));
            Assert.False(RoleWorkspaces.Visible(mine, "cashier", "/books/ledger"));
            Assert.True(RoleWorkspaces.Visible(mine, "cashier", "/hr/me/leave"));   // self-service from anywhere
            Assert.True(RoleWorkspaces.Visible(mine, "nobody", "/help/start"));
            // A user with no workspace lands on the none page.
            Assert.Equal(RoleWorkspaces.NonePage, RoleWorkspaces.LandingOf("nobody"));
        }
    }

    /// <summary>
    /// Sharing one collection makes these tests, which change host settings and static state, run
    /// one after another.
    /// </summary>
    [Collection("Host")]
    public class BackOfficeHostTests
    {
        // The brand name, links and plan tokens (no brand.json ships: code defaults).
        [Fact]
        public void Brand_NamePlansAndPrices()
        {
            // Host.Reset in finally restores the settings for the next test.
            try
            {
                // Without a brand setting, the name is the built-in default.
                Assert.Equal("SolsaTec", Brand.Name);
                ((MemorySettings)Host.Settings).Set("brand", "  Nile Mart ");
                Assert.Equal("Nile Mart", Brand.Name);
                Assert.Equal("Nile Mart", Brand.DesktopTitle);
                Assert.Equal("PM", BrandPack.LicensePrefix);
                Assert.Equal("https://app.vendor.example/buy", BrandPack.OfflinePurchaseUrl);
                // Fill replaces the known tokens and leaves an unknown one such as {price_x} as
                // written.
                Assert.Equal("five plans: Basic 499, Cashier 999, Shop 1,999, Business 2,500, Chain 5,000; branch 750; chain 5,000; x {price_x}",
                    BrandPlans.Fill("{plan_count} plans: {plans}; branch {price_branch}; chain {price_chain}; x {price_x}", "en"));
                Assert.StartsWith("أساسي 499، كاشير 999", BrandPlans.List("ar"));
                // Amount formats minor units with two decimals.
                Assert.Equal("132.50", BrandPlans.Amount(13250));
                // Text with no tokens passes through unchanged.
                Assert.Equal("no plan here", BrandPlans.Fill("no plan here", "en"));
            }
            finally { Host.Reset(); }
        }

        // Theme choice and colours (no brand.json ships: the classic theme).
        [Fact]
        public void BrandTheme_SelectResolveContrast()
        {
            try
            {
                // An unknown theme id selects the default.
                Assert.Equal("classic", BrandTheme.Select("ocean"));                 // unknown id: the default
                // Resolve trims and lowercases the id.
                Assert.Equal("classic", BrandTheme.Resolve(" Classic "));
                Assert.Equal(BrandTheme.DefaultPrimary, BrandTheme.Primary);
                Assert.Equal(BrandTheme.DefaultTiles, BrandTheme.Tiles);
                Assert.Equal("/* SolsaTec brand tokens (brand.json theme.web) */\n", BrandTheme.WebCss());
                // Norm expands three-digit hex and uppercases it, and a colour name gives null.
                Assert.Equal("#AABBCC", BrandTheme.Norm("#abc"));
                Assert.Null(BrandTheme.Norm("red"));
                // White on black gives the maximum ratio, 21.
                Assert.Equal(21.0, BrandTheme.Contrast("#fff", "#000"), 3);
                Assert.Equal(1.0, BrandTheme.Contrast("red", "#000000"), 3);          // unreadable reads as black
            }
            finally { BrandTheme.Select(null); Host.Reset(); }
        }

        // Localised text (the English table, country texts, locale rules).
        [Fact]
        public void L_TextLocalesAndFonts()
        {
            // The locale is saved here so finally can restore it.
            string before = L.Locale;
            try
            {
                // The Egyptian Arabic locale uses the pack's own word.
                Assert.Equal("فاتورة", L.For("ar-EG").T("inv_title"));              // the EG pack's own words
                Assert.Equal("Invoice", L.For("en").T("inv_title"));
                // T shows a missing key as itself, while GetIn returns null for it.
                Assert.Equal("no_such_key", L.For("en").T("no_such_key"));
                Assert.Null(L.GetIn("no_such_key", "en"));
                // The chain normalises the tag, then falls back to the bare language and then to
                // English.
                Assert.Equal(new[] { "ar-SA", "ar", "en" }, L.Chain("AR_sa"));
                Assert.True(L.IsRtlLocale("ur-PK"));
                Assert.False(L.IsRtlLocale("hi"));
                Assert.Equal(new[] { "Nirmala UI", "Vrinda" }, L.UiFontsFor("bn"));
                ((MemorySettings)Host.Settings).Set("language", "EN_gb");
                // Init re-reads the language setting and picks a shipped locale.
                L.Init();
                Assert.Equal("en", L.Locale);                                           // no en-GB shipped: same language
                ((MemorySettings)Host.Settings).Set("language", "fr");
                L.Init();
                Assert.Equal("ar-EG", L.Locale);                                        // unknown: the brand default
            }
            finally { L.Locale = before; Host.Reset(); }
        }
    }
}
