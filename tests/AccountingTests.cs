/*
 * Exercises the accounting side of the till through direct library calls. It covers a period
 * journal built from sales, expenses, drawer moves and payroll, with its account map and export
 * files, and a double-entry ledger with posting, reversal and refusals. It also covers sales and
 * purchase documents, currencies, bank statements, tax returns, statements and forecasts, fixed
 * assets, year-end closing, VAT reports and settlements, advance deposits, Egyptian e-receipts and
 * group consolidation. Several tests share fixtures: TwoDays builds one journal from the same two
 * days of records, Chart turns the Egyptian chart into a ledger snapshot, MemLedger stands for the
 * store the ledger commits to, and VatSales and Advance give the VAT and deposit scenarios.
 * Expected amounts are minor units, so 11400 is 114.00, and the Host collection makes xUnit run
 * these tests one at a time with the rest of that collection.
 */
using System.Text;
using ZalteRio;
using ZalteRio.Books;
using ZalteRio.Books.Ports;
using ZalteRio.Consolidation;
using ZalteRio.Suite;
using Xunit;

namespace SolsaTec.Tests
{
    // Accounting, as library calls.
    [Collection("Host")]
    public class AccountingTests
    {
        /// <summary>
        /// These are the two business days every fixture uses. Expected voucher numbers, file names
        /// and day keys below are spelled out from them (POS-S-20261214,
        /// journal-2026-12-14-2026-12-15.csv), so moving a date means rewriting those strings.
        /// </summary>
        static readonly DateTime D1 = new DateTime(2026, 12, 14), D2 = new DateTime(2026, 12, 15);

        /// <summary>
        /// Builds a 14% sale from (category, qty, price, cost) tuples with prices in major units.
        /// So ("Food", 2, 50, 20) is two items at 50.00 that cost 20.00 each, and the expectations
        /// read it back in minor units (10000 for 100.00).
        /// </summary>
        static Sale Sold(string till, DateTime at, string tender, params (string cat, decimal qty, decimal price, decimal cost)[] lines)
        {
            // Number is the till and the hour, e.g. "T1-10", so two sales of one till in the same
            // hour would get the same number.
            var s = new Sale { Till = till, Time = at, Tender = tender, VatPercent = 14, Number = till + "-" + at.Hour };
            foreach (var l in lines) s.Lines.Add(new SaleLine { Category = l.cat, Qty = l.qty, Price = l.price, Cost = l.cost });
            return s;
        }

        // Two days of a two-till shop: sales, an expense, drawer moves and a locked payroll run.
        static AccJournal TwoDays(AccOptions options)
        {
            // The list holds three sales and a null, and the first test expects Receipts to be 3,
            // so the null checks that a missing sale is passed over rather than counted. Gross
            // amounts include 14% VAT: 114.00 cash and 57.00 card on D1, and 228.00 cash on D2.
            var receipts = AccSources.Receipts(new[]
            {
                Sold("T1", D1.AddHours(10), "CASH", ("Food", 2, 50, 20), ("Drinks", 1, 14, 0)),
                Sold("T2", D1.AddHours(11), "CARD", ("Food", 1, 57, 30)),
                null,
                Sold("T1", D2.AddHours(9), "CASH", ("Food", 2, 114, 0)),
            });
            var events = new List<AccEvent>();
            // The second expense is zero, and the first test expects a single rent voucher of
            // 50.00, so a zero amount must leave no trace.
            AccSources.AddExpenses(events, new[] { new Expense { Time = D1.AddHours(12), Amount = 50, Category = "rent" },
                new Expense { Time = D1.AddHours(13), Amount = 0, Category = "rent" } }, D1, D2);
            // Drawer rows read as time, kind, name, amount, note and, for CLOSE, the expected
            // amount: 100.00 in, 30.00 out, and a close counting 105.50 against 100. The last row
            // has a day-first stamp, and the 10000 expected for POS-CI shows its 999 is dropped.
            AccSources.AddShifts(events, new[]
            {
                new[] { "2026-12-14 08:00:00", "IN", "", "100", "float" },
                new[] { "2026-12-14 15:00:00", "OUT", "", "30", "to bank" },
                new[] { "2026-12-14 22:00:00", "CLOSE", "Mona", "105.50", "", "100" },
                new[] { "14/12/2026", "IN", "", "999", "bad stamp" },
            }, D1, D2);
            // A final run of 5000.00 basic pay, with 550.00 of social insurance and 100.00 of tax
            // withheld, sits next to a draft run that the expectations leave out. Both have
            // Journal set, so only Status separates them.
            var run = new HrRun { Status = HrRun.Final, Journal = true, From = "2026-12-01", To = "2026-12-31", PayDate = "2026-12-15" };
            run.Lines.Add(new PayLine { Basic = 500000, SiEmp = 55000, Tax = 10000 });
            var draft = new HrRun { Status = HrRun.Draft, Journal = true, From = "2026-12-01", To = "2026-12-31", PayDate = "2026-12-15" };
            draft.Lines.Add(new PayLine { Basic = 999 });
            AccSources.AddPayroll(events, new[] { run, draft }, D1, D2);
            // The bounds go in latest first. The first test expects From D1 and To D2 back, so the
            // builder is expected to put them in order.
            return AccBuilder.Build(D2, D1, receipts, events, options);
        }

        // Net per bucket over the vouchers of one number.
        static Dictionary<string, long> Net(IEnumerable<AccVoucher> vs) => vs.SelectMany(v => v.Lines).GroupBy(l => l.Bucket)
            .Select(g => (g.Key, n: g.Sum(l => l.Debit - l.Credit))).Where(x => x.n != 0).ToDictionary(x => x.Key, x => x.n);

        [Fact]
        public void Period_journal_from_two_days_of_till_records()
        {
            // Default options put sales on per-category buckets (sales:Food, sales:Drinks). The
            // export and feed tests switch to BySingle to get one sales bucket.
            var j = TwoDays(new AccOptions());
            Assert.True(j.Balanced);
            // Receipts counts the three real sales across both days. No sale has a return kind, so
            // Returns is 0.
            Assert.Equal((D1, D2, 3, 0), (j.From, j.To, j.Receipts, j.Returns));
            // Worked through for D1: 114.00 cash and 57.00 card make 171.00 gross. VAT is 14.00 +
            // 7.00 = 21.00. Drinks 14.00 gross is 12.28 net, and Food takes the rest of the 150.00
            // net, 137.72, so the voucher nets to zero.
            var v = j.Vouchers.GroupBy(x => x.Number).ToDictionary(g => g.Key, g => g.ToList());
            // A till is not a branch: both tills' sales of the day post on one voucher.
            Assert.Equal(new Dictionary<string, long> { { "cash", 11400 }, { "card", 5700 }, { "vat:1400", -2100 }, { "sales:Drinks", -1228 }, { "sales:Food", -13772 } },
                Net(v["POS-S-20261214"]));
            // COGS is 2 x 20.00 + 30.00 = 70.00, since D2's sale has zero cost. Branch is empty on
            // the COGS voucher as well.
            Assert.Equal(("", 7000L), (v["POS-C-20261214"].Single().Branch, Net(v["POS-C-20261214"])["cogs"]));
            Assert.Equal(5000, Net(v["POS-EX-20261214"])["exp:rent"]);           // the zero expense made no voucher
            Assert.Equal(10000, Net(v["POS-CI-20261214"])["cash"]);             // the unreadable stamp was skipped
            Assert.Equal(-3000, Net(v["POS-CO-20261214"])["cash"]);
            Assert.Equal(550, Net(v["POS-OS-20261214"])["cash"]);                // 105.50 counted against 100 expected
            // Payroll: 5000.00 earned, 550 insurance and 100 tax held back, 4350 paid; the payable nets out; the draft run is left out.
            Assert.Equal(new Dictionary<string, long> { { "exp:salaries", 500000 }, { "clearing", -435000 }, { "si_payable", -55000 }, { "payroll_tax", -10000 } },
                Net(v["POS-PR-20261215"]));
            // Net VAT sums both days: 14.00 and 7.00 on D1, plus 28.00 on D2's 228.00 sale.
            // VatByRate keys the rate in hundredths of a percent, so 14% appears as 1400.
            Assert.Equal(1400 + 700 + 2800, j.NetVat);
            Assert.Equal(new SortedDictionary<long, long> { { 1400, 4900 } }, j.VatByRate());
        }

        [Fact]
        public void Account_map_from_settings()
        {
            // These are the settings as stored: a padded, upper-case software name, and a map of
            // &-separated key=name|code pairs whose text is URL-escaped (%20 for a space, %3A for
            // a colon).
            var set = new Dictionary<string, string> { { AccMap.KeySoftware, " XERO " }, { AccMap.KeyBy, "rate" }, { AccMap.KeyDiscounts, "enabled" },
                { AccMap.KeyMap, "cash=Drawer%20A|090&vat%3A1400=&bogus" } };
            // Settings are read through the lookup delegate, which gives null for any key not set.
            // The country comes in lower case and is expected back as "AE".
            var m = AccMap.Load(k => set.GetValueOrDefault(k), "ae", "");
            Assert.Equal(("xero", "rate", false, true, "AE"), (m.Software, m.SalesBy, m.Discounts, m.Cost, m.Country));
            Assert.Single(m.Own);                                                // the empty and the "=="-less pairs are dropped
            // The owner's entry wins where one exists: the escaped name decodes to "Drawer A" with
            // code 090, while the built-in default for cash stays POS Cash Drawer 094.
            var cash = m.Resolve("cash");
            Assert.Equal(("Drawer A", "090", AccType.Cash), (cash.Name, cash.Code, cash.Type));
            Assert.Equal(("POS Cash Drawer", "094"), (m.Defaults().Resolve("cash").Name, m.Defaults().Resolve("cash").Code));
            Assert.Equal(AccType.Tax, m.Resolve("vat:1400").Type);
            Assert.Equal("Bank Accounts", AccType.TallyGroup(m.Resolve("card_qr").Type));
            Assert.Equal(AccSoftware.Generic, AccSoftware.Normalize("sage"));
            // Buckets lists the account rows for the given categories, VAT rates (hundredths of a
            // percent) and expense categories. In rate mode sales rows go by rate, the zero rate
            // gets no VAT row, and a payroll row is present.
            var rows = m.Buckets(new[] { "Food" }, new[] { 0L, 1400L }, new[] { "rent" }, false, true);
            Assert.Contains("sales_rate:1400", rows);
            Assert.Contains("payroll_payable", rows);
            Assert.DoesNotContain("sales:Food", rows);                             // rate mode keeps no category rows
            Assert.DoesNotContain("vat:0", rows);
            Assert.True(rows.IndexOf("cash") < rows.IndexOf("exp:rent"));
            m.Set("cash", "POS Cash Drawer", "094");                              // the defaults again: the own entry goes
            Assert.Empty(m.Own);
        }

        [Fact]
        public void Export_files_for_tally_zoho_quickbooks_xero_and_csv()
        {
            // BySingle posts all sales to one bucket, and the export expectations below (one Sales
            // line, 114.00 on account 094) rely on that.
            var j = TwoDays(new AccOptions { SalesBy = AccOptions.BySingle });
            // An empty settings lookup leaves every account on the map's defaults.
            var map = AccMap.Load(k => null, "EG", "en");
            var shop = new AccShop { Name = "Cafe", Currency = "EGP" };
            // Export bytes start with a UTF-8 byte order mark. Text drops it so the parser and the
            // string checks see the first cell's text directly.
            string Text(AccFile f) => Encoding.UTF8.GetString(f.Bytes).TrimStart('\uFEFF');
            var csv = AccExport.File(AccExport.Csv, j, map, shop, "en");
            // The file name is built from the journal's From and To days.
            Assert.Equal(("journal-2026-12-14-2026-12-15.csv", "text/csv; charset=utf-8"), (csv.Name, csv.ContentType));
            var rows = AccExport.ParseCsv(Text(csv));
            var lines = j.Vouchers.Sum(v => v.Lines.Count);
            // The file has one CSV row per voucher line plus the header row.
            Assert.Equal(lines + 1, rows.Count);
            Assert.Equal(new[] { "Date", "Voucher", "Type", "Reference", "Account code", "Account", "Party", "Description", "Debit", "Credit", "Currency", "Branch" }, rows[0]);
            // Column indexes follow the header: 1 voucher, 2 type, 7 description, 8 debit, 9
            // credit. The 5.50 over is the 550 minor units from the drawer close, written with two
            // decimals.
            Assert.Contains(rows, r => r[1] == "POS-OS-20261214" && r[2] == "Cash over/short" && r[7] == "Cash over/short 2026-12-14" && r[8] == "5.50");
            Assert.Contains(rows, r => r[1] == "POS-PR-20261215" && r[2] == "Payroll gross pay" && r[5] == "Social Insurance Payable" && r[9] == "550.00");
            // Sums a money column over the data rows, counting a blank cell as zero.
            decimal Sum(List<List<string>> r, int col) => r.Skip(1).Sum(x => x[col].Length == 0 ? 0m : decimal.Parse(x[col], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(Sum(rows, 8), Sum(rows, 9));                           // debits = credits
            // Branch, in column 11, is empty on the till sales voucher, and its currency column
            // holds the shop's EGP.
            Assert.Contains(rows, r => r[1] == "POS-S-20261214" && r[11] == "" && r[10] == "EGP");

            var tally = Text(AccExport.File(AccExport.Tally, j, map, shop, "en"));
            // Tally's XML must hold exactly one VOUCHER element per journal voucher.
            Assert.Equal(j.Vouchers.Count, System.Text.RegularExpressions.Regex.Matches(tally, "<VOUCHER ").Count);
            Assert.Contains("<VOUCHER VCHTYPE=\"Sales\"", tally);
            Assert.Contains("<NARRATION>Payroll gross pay 2026-12-15 (4)</NARRATION>", tally);
            // In Tally's convention a debit is written with ISDEEMEDPOSITIVE Yes and a negative
            // amount, so the 114.00 cash debit of D1's sales appears as -114.00.
            Assert.Contains("<LEDGERNAME>Cash</LEDGERNAME><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE><AMOUNT>-114.00</AMOUNT>", tally);
            // TallyLedgers is the separate masters file that creates the ledgers the vouchers
            // name, each placed under a Tally group such as Cash-in-Hand.
            var ledgers = Text(AccExport.File(AccExport.TallyLedgers, j, map, shop, "en"));
            Assert.Contains("<LEDGER NAME=\"Cash\" ACTION=\"Create\">", ledgers);
            Assert.Contains("<PARENT>Cash-in-Hand</PARENT>", ledgers);

            var zoho = AccExport.ParseCsv(Text(AccExport.File(AccExport.Zoho, j, map, shop, "en")));
            // Zoho's journal layout puts debit and credit in columns 10 and 11, and the two
            // columns must total the same.
            Assert.Equal(Sum(zoho, 10), Sum(zoho, 11));
            var chart = AccExport.ParseCsv(Text(AccExport.File(AccExport.ZohoAccounts, j, map, shop, "en")));
            Assert.Contains(chart, r => r[0] == "Petty Cash" && r[3] == "Cash");
            var qbo = AccExport.ParseCsv(Text(AccExport.File(AccExport.QuickBooks, j, map, shop, "en")));
            // QuickBooks rows start with the voucher number, followed by a day-first date,
            // 14/12/2026.
            Assert.Contains(qbo, r => r[0] == "POS-S-20261214" && r[1] == "14/12/2026" && r[5] == "Sales 2026-12-14 (2)" && r[8] == "");
            var xero = AccExport.ParseCsv(Text(AccExport.File(AccExport.Xero, j, map, shop, "en")));
            // Xero takes one signed amount column, so a balanced journal sums to exactly zero
            // there.
            Assert.Equal(0m, Sum(xero, 5));                                      // signed amounts net to nothing
            // Xero's first column joins the voucher number and the description, and the account
            // goes by code (094 for cash) rather than by name.
            Assert.Contains(xero, r => r[0] == "POS-S-20261214 Sales 2026-12-14 (2)" && r[3] == "094" && r[5] == "114.00");
        }

        // The Egyptian books chart as a ledger snapshot: account ids are the codes.
        static BooksSnapshot Chart(DateTime day)
        {
            // The Egyptian pack's accounts become the snapshot's chart. Setting Id to Code lets
            // postings say id:6100 and lets assertions compare account ids with chart codes.
            // Accounts with a System key are also listed under that key, so keys like cash and
            // bank_fees resolve to 1010 and 5200 in the posting test.
            var pack = BooksPack.Of("EG");
            var snap = new BooksSnapshot { Enabled = true, Tenant = "t1", Day = day, Currency = pack.Currency, Period = "2026-12" };
            foreach (var a in pack.Accounts)
            {
                a.Id = a.Code;
                snap.Accounts[a.Id] = a;
                if (a.System.Length > 0) snap.System[a.System] = a.Id;
            }
            // Rent (6100) and the Kitchen cost centre CC1 are added for the posting, bill and
            // merge tests.
            snap.Accounts["6100"] = new BooksAccount { Id = "6100", Code = "6100", Name = "Rent", Kind = "expense" };
            snap.CostCentres["CC1"] = new BooksCostCentre { Id = "CC1", Name = "Kitchen" };
            return snap;
        }

        // An in-memory ledger store the host would hand in.
        sealed class MemLedger : IBooksLedgerStore
        {
            public readonly BooksSnapshot Snap;
            /// <summary>
            /// Each commit is kept in order with its reversal flag. Find searches this list by
            /// source, source ref and flag, which is how a repeated post of the same request finds
            /// its earlier entry.
            /// </summary>
            public readonly List<(BooksEntry e, bool reversal)> Entries = new();
            public MemLedger(BooksSnapshot snap) { Snap = snap; }
            public bool Enabled(string tenant) => true;
            /// <summary>
            /// Read hands back this one snapshot object each time, with Day moved to the requested
            /// date. So a change a test makes to it, such as LockDate, is seen by the ledger's next
            /// call.
            /// </summary>
            public Task<BooksSnapshot> Read(string tenant, DateTimeOffset at) { Snap.Day = at.Date; return Task.FromResult(Snap); }
            public Task<BooksEntry> Find(string tenant, string source, string sourceRef, bool reversal) =>
                Task.FromResult(Entries.Where(x => x.e.Source == source && x.e.SourceRef == sourceRef && x.reversal == reversal).Select(x => x.e).FirstOrDefault());
            /// <summary>
            /// Commit always succeeds and bumps Counter, and the posting test expects entry numbers
            /// 00000001 and then 00000002 across two commits.
            /// </summary>
            public Task<bool> Commit(BooksSnapshot snapshot, BooksEntry entry, bool reversal) { Entries.Add((entry, reversal)); Snap.Counter++; return Task.FromResult(true); }
        }

        /// <summary>
        /// An account key is either id: plus an account id or a system key such as cash; the
        /// snapshot resolves it when the entry is prepared.
        /// </summary>
        static PostingLine L(string account, long debit, long credit) => new PostingLine { AccountKey = account, Debit = debit, Credit = credit };

        /// <summary>
        /// Both helpers return the BooksException code, so a test can assert which rule refused.
        /// The async one waits on the task's Result instead of awaiting it.
        /// </summary>
        static string Code(Action a) => Assert.Throws<BooksException>(a).Code;
        static string Code(Func<Task> a) => Assert.ThrowsAsync<BooksException>(a).Result.Code;

        [Fact]
        public async Task Post_and_reverse_a_manual_entry()
        {
            var store = new MemLedger(Chart(D1));
            // Entry ids are E plus the number of committed entries, and the clock reads D2 09:00.
            // The expected Day of 2026-12-14 shows the entry is dated by At, not by the clock.
            var ledger = new BooksLedger(store, () => "E" + store.Entries.Count, () => new DateTimeOffset(D2.AddHours(9), TimeSpan.Zero));
            var at = new DateTimeOffset(D1.AddHours(12), TimeSpan.Zero);
            // The entry books 3000.00 of rent and 15.00 of bank fees against 3015.00 of cash. Cost
            // centres are given per line by position, so CC1 lands only on the rent line.
            var rent = new PostingRequest { Tenant = "t1", Source = "books.manual", SourceRef = "rent-dec", At = at, Branch = "main", Memo = "December rent",
                Lines = { L("id:6100", 300000, 0), L("bank_fees", 1500, 0), L("cash", 0, 301500) } };
            var e = await ledger.PostEntry(rent, "owner", false, costCentres: new[] { "CC1", "", "" });
            Assert.Equal(("00000001", "2026-12-14", 301500L), (e.Number, e.Day, e.Total));
            // System keys resolve through the chart: bank_fees to 5200 and cash to 1010.
            Assert.Equal(new[] { "6100", "5200", "1010" }, e.Lines.Select(l => l.Account));
            Assert.Equal("CC1", e.Lines[0].CostCentre);
            Assert.Same(e, await ledger.PostEntry(rent, "owner", false));                  // the same request again: the entry already posted
            // A reversal needs a reason and names the entry by source and source ref. Its lines
            // mirror the original with debit and credit swapped, keep the cost centre, and point
            // back through Reverses.
            var back = await ledger.ReverseEntry("t1", "books.manual", "rent-dec", "typed twice", "owner");
            Assert.Equal(("00000002", e.Id, "CC1"), (back.Number, back.Reverses, back.Lines[0].CostCentre));
            Assert.Equal(e.Lines.Select(l => (l.Account, l.Credit, l.Debit)), back.Lines.Select(l => (l.Account, l.Debit, l.Credit)));
            // There are only two commits, because the repeated post added nothing.
            Assert.Equal(2, store.Entries.Count);

            // A new source ref means the earlier entry is not found and the rules run again. Then
            // 3015.00 of debits against 3000.00 of credit is 15.00 out of balance.
            rent.SourceRef = "rent-jan";
            rent.Lines[2].Credit = 300000;
            Assert.Equal("bks_unbalanced", Code(() => ledger.PostEntry(rent, "owner", false)));
            // With the credit restored, the next refusal can only come from CC9, which the chart
            // does not hold.
            rent.Lines[2].Credit = 301500;
            Assert.Equal("bks_invalid_cost_centre", Code(() => ledger.PostEntry(rent, "owner", false, costCentres: new[] { "CC9", "", "" })));
            // A reason made only of a space counts as no reason.
            Assert.Equal("bks_reason_required", Code(() => ledger.ReverseEntry("t1", "books.manual", "rent-dec", " ", "owner")));
            Assert.Equal("bks_not_found", Code(() => ledger.ReverseEntry("t1", "books.manual", "nope", "x", "owner")));
            // Locking through 31 December closes the entry's day. The count of 2 that follows
            // shows none of the refused calls reached Commit.
            store.Snap.LockDate = "2026-12-31";
            Assert.Equal("bks_period_closed", Code(() => ledger.PostEntry(rent, "owner", false)));
            Assert.Equal(2, store.Entries.Count);
        }

        [Fact]
        public void Pos_day_with_expenses_and_payroll_posts_to_the_chart()
        {
            // The snapshot only turns the feed's account keys into chart accounts, and nothing is
            // committed.
            var snap = Chart(D2);
            var j = TwoDays(new AccOptions { SalesBy = AccOptions.BySingle });
            var at = new DateTimeOffset(D2.AddHours(23), TimeSpan.Zero);
            var posted = new Dictionary<string, long>();
            // An empty one-day journal stands for what was already posted, so the changes cover
            // the whole of TwoDays.
            var before = BooksPosFeed.Totals(AccBuilder.Build(D1, D1, null, null, null), BooksPosFeed.SystemAccount);
            var after = BooksPosFeed.Totals(j, BooksPosFeed.SystemAccount);
            Assert.DoesNotContain(after, r => r.AccountKey == "");                  // expense and payroll buckets now have accounts
            // The feed splits the day's totals into requests of at most ten lines: the first takes
            // the day's ref and the second adds #p2. Revision 0 leaves the ref without a revision
            // suffix.
            var requests = BooksPosFeed.Changes("t1", "main", at, "2026-12-15", 0, before, after);
            Assert.All(requests, r => Assert.True(r.Lines.Count <= 10 && r.Source == "pos.day"));
            Assert.Equal("main#2026-12-15", requests[0].SourceRef);
            Assert.Equal("main#2026-12-15#p2", requests[1].SourceRef);
            // Sums debit minus credit per chart account across every request, so a balanced feed
            // totals zero.
            foreach (var r in requests)
                foreach (var line in BooksRules.Prepare(r, snap, "E", "pos").Lines)
                    posted[line.Account] = posted.GetValueOrDefault(line.Account) + line.Debit - line.Credit;
            Assert.Equal(0, posted.Values.Sum());
            Assert.Equal(500000, posted["5100"]);                                   // salaries to payroll expense
            Assert.Equal(-65000, posted["2300"]);                                   // still owed: 55000 insurance, 10000 tax
            Assert.Equal(-10000 + 3000 - 435000, posted["1900"]);                  // suspense: drawer in/out and net pay via clearing; rent nets out there
            Assert.Equal(11400 + 10000 - 3000 + 550 + 22800, posted["1010"]);      // cash: two days' cash sales, in, out, over
            // Both days' sales fall in one bucket under BySingle: 100.00 and 50.00 on D1 and
            // 200.00 on D2 net of VAT, all on the credit side.
            Assert.Equal(-(10000 + 5000 + 20000), posted["4010"]);

            // A later snapshot of the same day posts only what changed.
            var more = BooksPosFeed.Totals(AccBuilder.Build(D1, D2, AccSources.Receipts(new[] { Sold("T1", D1.AddHours(10), "CASH", ("Food", 1, 11.4m, 0)) }), null,
                new AccOptions { SalesBy = AccOptions.BySingle }), BooksPosFeed.SystemAccount);
            // The new totals are compared with the same empty starting point, and revision 2 gives
            // the ref suffix #2. The single 11.40 sale splits into 10.00 of sales and 1.40 of VAT
            // against 11.40 of cash.
            var delta = BooksPosFeed.Changes("t1", "main", at, "2026-12-15", 2, before, more);
            Assert.Equal("main#2026-12-15#2", delta.Single().SourceRef);
            Assert.Equal(new[] { ("cash", 1140L, 0L), ("vat_out", 0L, 140L), ("sales", 0L, 1000L) }.OrderBy(x => x.Item1),
                delta.Single().Lines.GroupBy(l => l.AccountKey).Select(g => (g.Key, g.Sum(l => l.Debit), g.Sum(l => l.Credit))).OrderBy(x => x.Key));
            // One minor unit more on the first credit unbalances the totals, and the feed refuses
            // them instead of posting.
            after[0].Credit += 1;
            Assert.Equal("bks_unbalanced", Code(() => BooksPosFeed.Changes("t1", "main", at, "2026-12-15", 0, before, after)));
        }

        // The Egyptian tax codes with the chart's VAT accounts.
        static Dictionary<string, BooksTaxCode> Taxes()
        {
            // Every Egyptian tax code posts output VAT to 2100 and input VAT to 1300, so the
            // postings below land on those accounts.
            var t = BooksPack.Of("EG").Taxes.ToDictionary(x => x.Code);
            foreach (var x in t.Values) { x.OutputAccount = "2100"; x.InputAccount = "1300"; }
            return t;
        }

        /// <summary>
        /// Quantity is in thousandths and price in minor units, so Item("Tables", 2000, 10000, ...)
        /// is two at 100.00. pct is in hundredths of a percent, so 1000 is 10%.
        /// </summary>
        static BooksDocumentLine Item(string text, long qty, long price, string tax, long pct = 0) =>
            new BooksDocumentLine { Description = text, Quantity = qty, Price = price, TaxCode = tax, DiscountPercent = pct };

        [Fact]
        public void Quote_to_invoice_and_credit_note()
        {
            var taxes = Taxes();
            // DocumentDiscount is 5.00 taken off the whole quote, on top of the 10% line discount
            // on delivery.
            var quote = new BooksDocument { Id = "Q1", Kind = "quote", Number = "QT-1", Customer = "c1", Day = "2026-12-14", Due = "2026-12-28", DocumentDiscount = 500,
                Lines = { Item("Tables", 2000, 10000, "VAT14"), Item("Delivery", 1000, 5000, "ZERO", 1000) } };
            BooksDocumentRules.Calculate(quote, taxes);
            // 2 x 100.00 + 50.00 less 10% = 245.00; less 5.00 spread by value; 14% on the tables' 195.92 share.
            Assert.Equal((25000L, 1000L, 24000L, 2743L, 26743L), (quote.Subtotal, quote.Discount, quote.Net, quote.Tax, quote.Total));
            // Line totals must add up to the document total, so the document discount is spread
            // over the lines rather than kept apart.
            Assert.Equal(quote.Total, quote.Lines.Sum(l => l.Total));
            // A quote that is not yet accepted cannot be converted.
            Assert.Equal("bks_conversion_invalid", Code(() => BooksFlow.Convert(quote, "I1", "invoice", "2026-12-15", new[] { new BooksQuantity { Line = 0, Quantity = 1000 } })));
            quote.Status = "accepted";
            // Converting one of the two tables keeps the quote's 14-day term, so an invoice dated
            // 15 December is due on 29 December, and From links back to Q1.
            var inv = BooksFlow.Convert(quote, "I1", "invoice", "2026-12-15", new[] { new BooksQuantity { Line = 0, Quantity = 1000 } });
            Assert.Equal(("invoice", "Q1", "2026-12-29", 1000L), (inv.Kind, inv.From, inv.Due, inv.Lines.Single().Quantity));
            Assert.Equal(("accepted", 1000L), (quote.Status, quote.Lines[0].Converted));      // half converted: still open
            // Only 1000 of the line is left to convert, so 1001 is refused.
            Assert.Equal("bks_conversion_invalid", Code(() => BooksFlow.Convert(quote, "I2", "invoice", "2026-12-15", new[] { new BooksQuantity { Line = 0, Quantity = 1001 } })));
            BooksDocumentRules.Calculate(inv, taxes);
            var p = BooksDocumentRules.Posting(inv, "t1", DateTimeOffset.UtcNow);
            Assert.Equal(("books.invoice", "I1"), (p.Source, p.SourceRef));
            // The receivable is debited the gross, 2100 is credited the VAT, and sales is credited
            // the net.
            Assert.Equal(new[] { ("ar", inv.Total, 0L), ("id:2100", 0L, inv.Tax), ("sales", 0L, inv.Net) }, p.Lines.Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal(inv.Total, BooksRules.Prepare(p, Chart(D2), "E1", "u").Total);
            // A credit note starts as a copy of the invoice. After recalculation, its posting puts
            // the full total on the credit side of the receivable.
            var credit = BooksFlow.Copy(inv, "C1", "2026-12-16");
            credit.Kind = "credit";
            BooksDocumentRules.Calculate(credit, taxes);
            Assert.Equal(("ar", 0L, inv.Total), (BooksDocumentRules.Posting(credit, "t1", DateTimeOffset.UtcNow).Lines[0].AccountKey, 0L, BooksDocumentRules.Posting(credit, "t1", DateTimeOffset.UtcNow).Lines[0].Credit));

            // Retail is 100.00 and wholesale 80.00. A price profile gives the wholesale price.
            // Asking for a sale price the chair lacks falls back to retail. A customer price of
            // 70.00 in the product's unit wins, and the same price in box rather than pc is
            // refused.
            var chair = new BooksProduct { Id = "p1", Active = true, Supported = true, Price = 10000, WholesalePrice = 8000, Unit = "pc" };
            Assert.Equal((8000L, "wholesale"), Pick(BooksCustomerPrices.Select(chair, new BooksPriceProfile(), null, true, null)));
            Assert.Equal((10000L, "retail"), Pick(BooksCustomerPrices.Select(chair, null, null, false, "sale")));      // no sale price set
            Assert.Equal((7000L, "customer"), Pick(BooksCustomerPrices.Select(chair, null, new BooksCustomerPrice { Product = "p1", Price = 7000, Unit = "pc" }, true, null)));
            Assert.Equal("bks_price_unit_changed", Code(() => BooksCustomerPrices.Select(chair, null, new BooksCustomerPrice { Product = "p1", Price = 7000, Unit = "box" }, true, null)));
            // Anchor 31 keeps monthly dates on the month end: 31 January gives 28 February, and
            // the next step returns to 31 March instead of staying on the 28th.
            var monthly = new BooksRecurring { Next = "2026-01-31", Anchor = 31 };
            monthly.Next = BooksRecurring.Following(monthly);
            Assert.Equal(("2026-02-28", "2026-03-31"), (monthly.Next, BooksRecurring.Following(monthly)));
        }

        static (long, string) Pick(BooksSelectedPrice p) => (p.Price, p.Source);

        [Fact]
        public void Bill_payment_and_egypt_withholding()
        {
            // The rent line sets no Quantity, yet the expected net counts it at its full 3000.00.
            // Flour is 10 at 11.40 = 114.00, with 14% VAT of 15.96.
            var bill = new BooksBill { Id = "B1", Supplier = "s1", Day = "2026-12-14", Due = "2027-01-13", Number = "BL-1",
                Lines = { new BooksDocumentLine { Description = "Rent", Price = 300000, TaxCode = "EXEMPT", Account = "6100" },
                          new BooksDocumentLine { Description = "Flour", Quantity = 10000, Price = 1140, TaxCode = "VAT14", Account = "1200" } } };
            BooksPurchaseRules.Calculate(bill, Taxes());
            Assert.Equal((311400L, 1596L, 312996L), (bill.Net, bill.Tax, bill.Total));
            // The payable is credited the gross, each line's own account is debited its net, and
            // the input VAT goes to 1300. The payable line carries the supplier as its party.
            var p = BooksPurchaseRules.Posting(bill, "t1", DateTimeOffset.UtcNow);
            Assert.Equal(new[] { ("ap", 0L, bill.Total), ("id:6100", 300000L, 0L), ("id:1200", 11400L, 0L), ("id:1300", 1596L, 0L) },
                p.Lines.Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal(("books.bill", "supplier", "s1"), (p.Source, p.Lines[0].PartyKind, p.Lines[0].PartyId));
            Assert.Equal(bill.Total, BooksRules.Prepare(p, Chart(D2), "E1", "u").Total);
            // With Kind changed to expense, the same bill is refused as an invalid entry.
            bill.Kind = "expense";
            Assert.Equal("bks_invalid_entry", Code(() => BooksPurchaseRules.Calculate(bill, Taxes())));

            var wht = Taxes()["WHT1"];
            // WHT1 on a base of 1000.00 within a gross of 1140.00 comes to 10.00, one percent, on
            // account 1300. It is refused for the AE country and whenever the base exceeds the
            // gross.
            var w = BooksWithholdingRules.Prepare("EG", wht, "in", "c1", 100000, 114000);
            Assert.Equal((1000L, "1300", "WHT1"), (w.Amount, w.Account, w.Code));
            Assert.Equal("bks_invalid_entry", Code(() => BooksWithholdingRules.Prepare("AE", wht, "in", "c1", 100000, 114000)));
            Assert.Equal("bks_invalid_entry", Code(() => BooksWithholdingRules.Prepare("EG", wht, "in", "c1", 200000, 114000)));

            // A supplier payment of 80.00: 50.00 and 20.00 applied to bills of two branches, 10.00 left unapplied.
            var lines = BooksPaymentControls.Build(true, "s1", "main", new Dictionary<string, long> { { "main", 5000 }, { "b2", 2000 } }, 1000);
            // The 10.00 left over goes to the paying branch, main, so main's line is 50.00 + 10.00
            // = 60.00, while b2 gets its 20.00 as given.
            Assert.Equal(new[] { ("main", 6000L), ("b2", 2000L) }, lines.Select(l => (l.Branch, l.Debit)));
            // With advanceAsset set, the unapplied 10.00 goes to supplier_advances instead of
            // staying on the payable.
            var advance = BooksPaymentControls.Build(true, "s1", "main", new Dictionary<string, long> { { "main", 5000 } }, 1000, advanceAsset: true);
            Assert.Equal(new[] { ("ap", 5000L), ("supplier_advances", 1000L) }, advance.Select(l => (l.AccountKey, l.Debit)));
            // Reclassify later moves an unallocated amount from the payable to advances. A
            // negative amount is refused.
            var moved = BooksPaymentControls.Reclassify(new BooksBillPayment { Supplier = "s1", Unallocated = 1000 });
            Assert.Equal(new[] { ("supplier_advances", 1000L, 0L), ("ap", 0L, 1000L) }, moved.Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal("bks_invalid_entry", Code(() => BooksPaymentControls.Reclassify(new BooksBillPayment { Unallocated = -1 })));
        }

        [Fact]
        public void Currencies_and_month_end_revaluation()
        {
            // Rates are fixed-point with six decimals, so 48_500000 is 48.5. Each currency keeps
            // its own minor unit: cents for USD, whole yen for JPY, fils (three decimals) for KWD
            // and piastres for EGP.
            Assert.Equal(485000, BooksFx.Convert(10000, "USD", "EGP", 48_500000));          // 100.00 USD at 48.5
            Assert.Equal(32000, BooksFx.Convert(1000, "JPY", "EGP", 320000));              // 1000 yen at 0.32
            Assert.Equal(15750, BooksFx.Convert(1000, "KWD", "EGP", 157_500000));          // 1.000 KWD at 157.5
            // KWD is formatted with three decimals, so 1000500 fils is 1,000.500.
            Assert.Equal("1,000.500", BooksFx.Format(1000500, "KWD", System.Globalization.CultureInfo.InvariantCulture));
            // A currency cannot be converted to itself.
            Assert.Equal("bks_invalid_currency", Code(() => BooksFx.Validate("USD", "USD", 2_000000)));
            // Each exposure carries a foreign amount and its carrying value in EGP. The November
            // invoice is 100.00 USD at 48 (4800.00), the credit note 20.00 USD at 48 (960.00), and
            // the bill 50.00 EUR at 52 (2600.00). The January bill lies after the period.
            var moves = new[]
            {
                new BooksFxExposure { Kind = "invoice", Currency = "USD", Branch = "main", Month = "2026-11", Amount = 10000, Carrying = 480000 },
                new BooksFxExposure { Kind = "credit", Currency = "USD", Branch = "main", Month = "2026-12", Amount = 2000, Carrying = 96000 },
                new BooksFxExposure { Kind = "bill", Currency = "EUR", Branch = "main", Month = "2026-12", Amount = 5000, Carrying = 260000 },
                new BooksFxExposure { Kind = "bill", Currency = "EUR", Branch = "main", Month = "2027-01", Amount = 9999, Carrying = 9999 },
            };
            // A revaluation of 10.00 was already booked for the USD receivable, at 48.
            var prior = new[] { new BooksFxRevaluationRow { Side = "receivable", Currency = "USD", Branch = "main", Adjustment = 1000, Fx = 48_000000 } };
            // USD receivable: 100.00 less 20.00 leaves 80.00, which at 48.5 is 3880.00 against
            // 3840.00 carried, a 40.00 adjustment of which 30.00 is new after the prior 10.00. EUR
            // payable: 50.00 at 51 is 2550.00 against 2600.00, so -50.00, all of it new. Rows come
            // ordered by key.
            var rows = BooksFxRevaluation.Plan(moves, "2026-12", "EGP", new Dictionary<string, long> { { "USD", 48_500000 }, { "EUR", 51_000000 } }, prior);
            Assert.Equal(new[] { ("payable#EUR#main", 5000L, 255000L, -5000L, -5000L), ("receivable#USD#main", 8000L, 388000L, 4000L, 3000L) },
                rows.Select(r => (r.Key, r.Amount, r.Translated, r.Adjustment, r.Delta)));
            // The payable that shrank is debited, with fx_gain_loss credited. For the receivable,
            // passing true gives the opposite sides: a 30.00 credit to 1100 and a debit to
            // fx_gain_loss.
            Assert.Equal(new[] { ("id:2010", 5000L, 0L), ("fx_gain_loss", 0L, 5000L) }, BooksFxRevaluation.Lines(rows[0], "1100", "2010", false).Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal(new[] { ("id:1100", 0L, 3000L), ("fx_gain_loss", 3000L, 0L) }, BooksFxRevaluation.Lines(rows[1], "1100", "2010", true).Select(l => (l.AccountKey, l.Debit, l.Credit)));
            // An exposure in the base currency itself is refused.
            moves[0].Currency = "EGP";
            Assert.Equal("bks_invalid_entry", Code(() => BooksFxRevaluation.Plan(moves, "2026-12", "EGP", new Dictionary<string, long>(), null)));
        }

        /// <summary>
        /// A KWD statement with three-decimal amounts; DTPOSTED appears both with and without a
        /// time and zone.
        /// </summary>
        const string KwdOfx = "OFXHEADER:100\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>KWD<BANKACCTFROM><ACCTID>KW-77</ACCTID></BANKACCTFROM><BANKTRANLIST>"
            + "<STMTTRN><TRNTYPE>CREDIT<DTPOSTED>20261214120000[+3:AST]<TRNAMT>12.345<FITID>F1<NAME>ACME CO<MEMO>INV-77</STMTTRN>"
            + "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20261215<TRNAMT>-0.5<FITID>F2<NAME>Bank charge</STMTTRN>"
            + "</BANKTRANLIST><LEDGERBAL><BALAMT>100.000<DTASOF>20261215</LEDGERBAL></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";
        /// <summary>
        /// A JPY statement whose :60F: opening of 100000 plus a 12500 credit less a 2500 debit
        /// gives the :62F: closing of 110000.
        /// </summary>
        const string JpyMt940 = ":20:STMT1\n:25:EG123/456\n:28C:1/1\n:60F:C261213JPY100000,\n:61:2612141214C12500,NTRFINV-77//B1\n:86:ACME CO payment\nINV-77\n"
            + ":61:261215D2500,NCHGFEE\n:62F:C261215JPY110000,\n";

        [Fact]
        public void Bank_statements_matching_and_postings()
        {
            // Amounts land in the currency's own minor units: fils for KWD, whole yen for JPY.
            var kwd = BooksStatementText.Ofx(KwdOfx);
            Assert.Equal(("KW-77", "KWD", "2026-12-14", "2026-12-15"), (kwd.Account, kwd.Currency, kwd.Start, kwd.End));
            // The description joins NAME and MEMO with a space.
            Assert.Equal(new[] { (12345L, "F1", "ACME CO INV-77"), (-500L, "F2", "Bank charge") }, kwd.Lines.Select(l => (l.Amount, l.ExternalId, l.Description)));
            Assert.Equal(100000L, kwd.Closing);
            // A fourth decimal cannot be held in fils, so the file is refused rather than rounded.
            Assert.Equal("bks_bank_file_invalid", Code(() => BooksStatementText.Ofx(KwdOfx.Replace("12.345", "12.3456"))));
            // Under USD the same -0.5 becomes -50 cents, while 12.345 dollars has a third decimal
            // that cents cannot hold.
            Assert.Equal(-50L, BooksStatementText.Ofx(KwdOfx.Replace("KWD", "USD").Replace("12.345", "12.34")).Lines[1].Amount);
            Assert.Equal("bks_bank_file_invalid", Code(() => BooksStatementText.Ofx(KwdOfx.Replace("KWD", "USD"))));   // 12.345 dollars
            // Lines are given CRLF endings here, while the balance check further down uses bare
            // newlines.
            var jpy = BooksStatementText.Mt940(JpyMt940.Replace("\n", "\r\n"));
            Assert.Equal(("EG123/456", 100000L, 110000L), (jpy.Account, jpy.Opening, jpy.Closing));
            // Days come from the six-digit value date, such as 261214, and the reference is what
            // follows the four-character type code NTRF or NCHG.
            Assert.Equal(new[] { (12500L, "2026-12-14", "INV-77//B1"), (-2500L, "2026-12-15", "FEE") }, jpy.Lines.Select(l => (l.Amount, l.Day, l.Reference)));
            Assert.Equal("ACME CO payment\nINV-77", jpy.Lines[0].Description);
            Assert.Equal("bks_bank_file_invalid", Code(() => BooksStatementText.Mt940(JpyMt940.Replace("110000,", "110001,"))));  // balances do not add up

            var line = jpy.Lines[0];
            // The candidate has the same amount, is two days earlier, and carries the reference
            // and the party in other letter case.
            var candidate = new BooksBankCandidate { Amount = 12500, Day = "2026-12-12", Reference = "INV-77", Party = "Acme Co" };
            // This close candidate's expected score is a sum of four parts, while the same amount
            // thirteen days away scores 0.
            Assert.Equal(100 + 5 + 40 + 20, BooksBankMatching.Score(line, candidate));
            Assert.Equal(0, BooksBankMatching.Score(line, new BooksBankCandidate { Amount = 12500, Day = "2026-12-01" }));
            // Uncleared is the 2500 between 112500 and 110000, and the difference is zero, so the
            // reconciliation may be finished.
            var rec = BooksBankMatching.Reconcile("1020", "2026-12-15", 110000, 112500, 110000, 2, 0);
            Assert.Equal((0L, 2500L, true), (rec.Difference, rec.Uncleared, BooksBankMatching.CanFinish(rec)));

            // Posting a line straight to an account, and by a rule with tax: both carry the line's key.
            var snap = Chart(D2);
            var at = DateTimeOffset.UtcNow;
            // The key is set by hand here, and both postings below carry it as their source ref.
            line.Key = "EG123-L1";
            // Posted straight to a contra account, an incoming 12500 debits bank 1020 and credits
            // sales 4010.
            var entry = BooksBankMatching.Entry(line, "1020", "4010", "t1", "main", at, snap.Accounts, "EGP");
            var posted = BooksRules.Prepare(entry, snap, "E1", "u");
            Assert.Equal(("books.bank", "EG123-L1"), (posted.Source, posted.SourceRef));
            Assert.Equal(new[] { ("1020", 12500L, 0L), ("4010", 0L, 12500L) }, posted.Lines.Select(l => (l.Account, l.Debit, l.Credit)));
            jpy.Lines[1].Key = "EG123-L2";
            // The rule is for outgoing lines whose text contains "fee". The FEE line matches
            // though it is upper case, and the incoming payment does not. With VAT14 the 25.00
            // charge splits into 21.93 of fee and 3.07 of input VAT (2500 / 1.14 = 2192.98).
            var rule = new BooksBankRule { Name = "Fees", Contains = "fee", Direction = "out", Contra = "5200", TaxCode = "VAT14" };
            BooksBankMatching.Validate(rule);
            Assert.True(BooksBankMatching.Applies(rule, "1020", jpy.Lines[1]));
            Assert.False(BooksBankMatching.Applies(rule, "1020", line));
            var byRule = BooksBankRulePosting.Build(jpy.Lines[1], "1020", rule, "t1", "main", at, snap.Accounts, "EGP", Taxes());
            var fee = BooksRules.Prepare(byRule.Request, snap, "E2", "u");
            Assert.Equal(("EG123-L2", 2500L), (fee.SourceRef, fee.Total));
            Assert.Equal(new[] { ("1020", 0L, 2500L), ("5200", 2193L, 0L), ("1300", 307L, 0L) }, fee.Lines.Select(l => (l.Account, l.Debit, l.Credit)));
            // Payable 2010 is refused as the contra of a bank line.
            Assert.Equal("bks_invalid_account", Code(() => BooksBankMatching.Entry(line, "1020", "2010", "t1", "main", at, snap.Accounts, "EGP")));

            // A transfer between money accounts posts as a transfer; a card settlement as bank, with its fee.
            var move = BooksBanking.Posting(new BooksBankTransaction { Id = "TR1", From = "1010", To = "1020", Amount = 50000 }, "t1", "main", at, snap.Accounts, "EGP");
            Assert.Equal(("books.transfer", 50000L), (move.Source, BooksRules.Prepare(move, snap, "E3", "u").Total));
            // A card settlement of 100.00 from 1030 reaches the bank less its 2.50 fee: 97.50 to
            // 1020 and 2.50 to 5200.
            var settle = BooksBanking.Posting(new BooksBankTransaction { Id = "TR2", Kind = "settlement", From = "1030", To = "1020", Amount = 10000, Fee = 250 }, "t1", "main", at, snap.Accounts, "EGP");
            Assert.Equal("books.bank", settle.Source);
            Assert.Equal(new[] { ("1020", 9750L), ("5200", 250L), ("1030", -10000L) }, BooksRules.Prepare(settle, snap, "E4", "u").Lines.Select(l => (l.Account, l.Debit - l.Credit)));
            // A fee on a plain transfer between cash and bank is refused.
            Assert.Equal("bks_invalid_account", Code(() => BooksBanking.Posting(new BooksBankTransaction { Id = "TR3", From = "1010", To = "1020", Amount = 500, Fee = 10 }, "t1", "main", at, snap.Accounts, "EGP")));
        }

        [Fact]
        public void Uae_return_by_emirate_and_egypt_pos_day()
        {
            // UAE codes as used here: SR is standard at 5%, ZR is zero-rated and RC is reverse
            // charge. As in Taxes, output goes to 2100 and input to 1300.
            var taxes = BooksPack.Of("AE").Taxes.ToDictionary(x => x.Code);
            foreach (var x in taxes.Values) { x.OutputAccount = "2100"; x.InputAccount = "1300"; }
            var inv = new BooksDocument { Id = "I1", Customer = "c1", Day = "2026-12-14", Due = "2026-12-14",
                Lines = { Item("Cake", 1000, 10000, "SR"), Item("Export juice", 1000, 2000, "ZR") } };
            BooksDocumentRules.Calculate(inv, taxes);
            var bill = new BooksBill { Supplier = "s1", Day = "2026-12-14", Due = "2026-12-14",
                Lines = { Item("Flour", 1000, 4000, "SR"), Item("Software abroad", 1000, 1000, "RC") } };
            BooksPurchaseRules.Calculate(bill, taxes);
            // Sales facts are tagged with Dubai (DXB) as the emirate, and purchase facts carry
            // none.
            var facts = BooksTaxReturns.Sales("AE", inv, "DXB").Concat(BooksTaxReturns.Purchases("AE", bill)).ToList();
            // A three-month period starting October runs through December.
            var r = BooksTaxReturns.Build("AE", "2026-10", 3, facts);
            Assert.Equal(("2026-10-01", "2026-12-31"), (r.From, r.Through));
            // Output is 5.00 on the cake plus 0.50 of reverse charge on the 10.00 software. Input
            // is 2.00 on flour plus the same 0.50. Net is 3.00.
            Assert.Equal((500L + 50, 200L + 50, 300L, 0L), (r.Output, r.Input, r.Net, r.Review));
            BooksTaxBox Box(string b, string e = "") => r.Boxes.Single(x => x.Box == b && x.Emirate == e);
            Assert.Equal((10000L, 500L), (Box("1", "DXB").Base, Box("1", "DXB").Tax));
            Assert.Equal((2000L, 200L, 50L, 50L), (Box("4").Base, Box("9").Tax, Box("3").Tax, Box("10").Tax));
            Assert.Equal(7 + 1 + 11, r.Boxes.Count);                               // seven emirates, the unassigned row, the rest
            // Settling clears output VAT by debiting 2100 and input VAT by crediting 1300, and the
            // 3.00 balance goes to the settlement account.
            Assert.Equal(new[] { ("id:2100", 550L, 0L), ("id:1300", 0L, 250L), ("vat_settlement", 0L, 300L) },
                BooksTaxReturns.Settlement(facts, "vat_settlement").Select(l => (l.AccountKey, l.Debit, l.Credit)));
            // An unknown emirate code leaves the emirate empty and flags the fact for review.
            var stray = BooksTaxReturns.Sales("AE", inv, "XX").Single(a => a.Box == "1");
            Assert.Equal(("", 1L, "emirate"), (stray.Emirate, stray.Review, stray.Reason));
            Assert.Equal("bks_invalid_entry", Code(() => BooksTaxReturns.Build("EG", "2026-10", 3, facts)));     // UAE boxes in an Egyptian return
            // A two-month UAE period is refused.
            Assert.Equal("bks_invalid_entry", Code(() => BooksTaxReturns.Build("AE", "2026-10", 2, facts)));

            // TaxVat must match the VAT of the rate rows, as the mismatch refused below shows:
            // 14.00 on 100.00, plus 5.00 at zero rate.
            var day = new BooksPosDay { Branch = "main", TaxVersion = 1, TaxVat = 1400, TaxBase = 10500,
                Taxes = { new BooksPosTax { Rate = 1400, Base = 10000, Tax = 1400 }, new BooksPosTax { Rate = 0, Base = 500 } } };
            var eg = BooksTaxReturns.Build("EG", "2026-12", 1, BooksTaxReturns.Pos("EG", day, "2100", null));
            Assert.Equal((1400L, 1400L, 1L), (eg.Output, eg.Net, eg.Review));
            Assert.Equal(500L, eg.Boxes.Single(b => b.Box == "review").Base);   // a zero-rate till sale waits for review
            day.TaxVat = 1500;
            Assert.Equal("bks_feed_mismatch", Code(() => BooksTaxReturns.Pos("EG", day, "2100", null)));
        }

        /// <summary>
        /// Gives one account's movement in a month and branch; the branch defaults to main.
        /// </summary>
        static BooksMonthBalance Month(string month, string account, long debit, long credit, string branch = "main") =>
            new BooksMonthBalance { Month = month, Account = account, Branch = branch, Debit = debit, Credit = credit };

        [Fact]
        public void Statements_budget_forecast_and_owner_figures()
        {
            var accounts = Chart(D1).Accounts.Values.ToList();
            // November has 500.00 of capital paid in as cash. December has cash of 300.00 in and
            // 100.00 out, sales of 250.00 at main and 50.00 at b2, and 100.00 of rent at b2.
            var balances = new[]
            {
                Month("2026-11", "1010", 50000, 0), Month("2026-11", "3010", 0, 50000),                // capital paid in
                Month("2026-12", "1010", 30000, 10000), Month("2026-12", "4010", 0, 25000), Month("2026-12", "4010", 0, 5000, "b2"),
                Month("2026-12", "6100", 10000, 0, "b2"),
            };
            // December's profit and loss is 300.00 of income less 100.00 of expenses, and
            // PreviousFrom is the month before.
            var pl = BooksFinancials.Build(accounts, balances, "2026-12", "2026-12", false);
            Assert.Equal((30000L, 10000L, 20000L, "2026-11"), (pl.Income, pl.Expenses, pl.Profit, pl.PreviousFrom));
            Assert.Equal(new[] { "4010", "6100" }, pl.Rows.Select(x => x.Code));
            // Cash is 500 + 300 - 100 = 700.00, and equity is the 500.00 capital plus the 200.00
            // profit not yet closed.
            var bs = BooksFinancials.Build(accounts, balances, "2026-12", "2026-12", true);
            Assert.Equal((70000L, 70000L, 70000L, true), (bs.Assets, bs.Equity, bs.Cash, bs.Balanced));     // 50000 capital + 20000 unclosed profit
            // By branch, b2's 50.00 of sales less its 100.00 of rent is a 50.00 loss, and main
            // keeps its 250.00.
            Assert.Equal(new[] { ("b2", 5000L, 10000L, -5000L), ("main", 25000L, 0L, 25000L) },
                BooksFinancials.BranchProfit(accounts, balances, "2026-12", "2026-12").Select(b => (b.Branch, b.Income, b.Expenses, b.Profit)));
            // A period that ends before it starts is refused.
            Assert.Equal("bks_invalid_date", Code(() => BooksFinancials.Build(accounts, balances, "2026-12", "2026-11", false)));

            var sales = accounts.Single(a => a.Code == "4010");
            // The budget is 250.00 for each of twelve months, so December's actual of 300.00 is
            // 50.00 over.
            var budget = new BooksBudget { Account = "4010", Year = 2026, Months = Enumerable.Repeat(25000L, 12).ToList() };
            BooksBudgets.Validate(budget, sales);
            var br = BooksBudgets.Build(accounts, new[] { budget }, balances, "2026-12", "2026-12", "");
            Assert.Equal((25000L, 30000L, 5000L), (br.Rows.Single(x => x.Account == "4010").Budget, br.Rows.Single(x => x.Account == "4010").Actual, br.Rows.Single(x => x.Account == "4010").Variance));
            // Eleven months no longer make a full year.
            budget.Months.RemoveAt(0);
            Assert.Equal("bks_invalid_entry", Code(() => BooksBudgets.Validate(budget, sales)));

            // A monthly plan of 100.00 rent, starting 20 December.
            var rent = new BooksCashPlan { Name = "Rent", Day = "2026-12-20", Unit = "month", Amount = 10000 };
            var moves = BooksCashForecast.Planned(rent, D1).Concat(new[]
            {
                new BooksCashMovement { Day = "2026-12-10", Kind = "receivable", Amount = 5000 },
                new BooksCashMovement { Day = "2026-12-22", Kind = "payable", Amount = 3000 },
                new BooksCashMovement { Day = "2026-12-28", Kind = "payroll", Amount = 20000 },
                new BooksCashMovement { Day = "2027-06-01", Kind = "in", Amount = 99999 },
            }).ToList();
            Assert.Equal(3, moves.Count(m => m.Kind == "out"));                   // 20 Dec, 20 Jan, 20 Feb inside 90 days
            Assert.Equal("2026-12-14", BooksCashForecast.Planned(new BooksCashPlan { Name = "Wages", Day = "2026-12-14", Unit = "month", Amount = 5000 }, D1.AddHours(9)).First().Day);   // due today, asked at 09:00
            // Opening cash is 1000.00. The 50.00 receivable due 10 December is already past on the
            // 14th, so it counts as overdue income, and the 999.99 in June lies beyond the 13
            // weeks. Closing is therefore 1000 + 50 - 30 - 200 - 3 x 100.
            var f = BooksCashForecast.Build(D1, 100000, moves);
            Assert.Equal((13, 5000L, 100000L + 5000 - 3000 - 20000 - 30000), (f.Weeks.Count, f.OverdueIn, f.Closing));
            Assert.Equal(105000L - 10000 - 3000, f.Weeks[1].Closing);              // week 2 (21-27 Dec) holds the payable
            Assert.Equal("bks_invalid_entry", Code(() => BooksCashForecast.Build(D1, 0, new[] { new BooksCashMovement { Day = "2026-12-15", Kind = "gift", Amount = 1 } })));

            // Receivables are 10.00, overdue since the 13th, and 20.00. Payables are 5.00 due on
            // the 17th, inside the week, and 7.00 in January.
            var o = BooksOwnerDashboard.Obligations(D1, new[] { new BooksDueAmount { Day = "2026-12-13", Balance = 1000 }, new BooksDueAmount { Day = "2026-12-21", Balance = 2000 } },
                new[] { new BooksDueAmount { Day = "2026-12-17", Balance = 500 }, new BooksDueAmount { Day = "2027-01-13", Balance = 700 } });
            Assert.Equal((3000L, 1000L, 1200L, 500L), (o.Receivables, o.OverdueReceivables, o.Payables, o.PayablesDueWeek));
            // Quarterly periods starting February run Feb-Apr, May-Jul, Aug-Oct and Nov-Jan, so 14
            // December falls in the one that starts 2026-11.
            Assert.Equal("2026-11", BooksOwnerDashboard.TaxPeriod(D1, 3, "2026-02"));
        }

        [Fact]
        public void Fixed_asset_schedule_depreciation_and_disposal()
        {
            // 1200.00 over 12 months from January is 100.00 a month, straight line.
            var oven = new BooksAsset { Id = "A1", Name = "Oven", Acquired = "2026-01-10", Start = "2026-01", Cost = 120000, LifeMonths = 12,
                AssetAccount = "1600", AccumulatedAccount = "1610", ExpenseAccount = "5600" };
            var plan = BooksAssets.Schedule(oven, "2027-06");
            Assert.Equal(12, plan.Count);                                          // never past its life
            Assert.All(plan, r => Assert.Equal(10000, r.Charge));
            Assert.Equal(0, plan[^1].Closing);
            Assert.Equal("bks_invalid_date", Code(() => BooksAssets.Next(oven, "2026-02")));      // January first
            // January charges 100.00 to expense 5600 against accumulated 1610.
            var jan = BooksAssets.Next(oven, "2026-01");
            Assert.Equal(new[] { ("id:5600", 10000L, 0L), ("id:1610", 0L, 10000L) }, BooksAssets.Depreciation(oven, jan).Select(l => (l.AccountKey, l.Debit, l.Credit)));
            // AnnualRate is in hundredths of a percent, so 2400 is 24% a year, or 2% a month on
            // what is left: 1000.00, then 980.00, then 960.40, which gives 20.00, 19.60 and 19.21.
            var van = new BooksAsset { Id = "A2", Name = "Van", Acquired = "2026-01-01", Start = "2026-01", Cost = 100000, Method = "declining_balance", AnnualRate = 2400,
                AssetAccount = "1600", AccumulatedAccount = "1610", ExpenseAccount = "5600" };
            Assert.Equal(new[] { 2000L, 1960L, 1921L }, BooksAssets.Schedule(van, "2026-03").Select(r => r.Charge));   // 2% a month of what is left

            // Three months are charged through March, so 300.00 is accumulated.
            oven.LastMonth = "2026-03"; oven.Accumulated = 30000;
            // Sold on 10 April for 950.00 against a carrying value of 1200.00 - 300.00 = 900.00,
            // it makes a 50.00 gain credited to 4900. The cost comes off 1600 and the accumulated
            // amount off 1610.
            var sale = new BooksAssetDisposal { Day = "2026-04-10", Proceeds = 95000, Account = "1020", GainAccount = "4900", LossAccount = "5900" };
            Assert.Equal(new[] { ("id:1020", 95000L, 0L), ("id:1610", 30000L, 0L), ("id:1600", 0L, 120000L), ("id:4900", 0L, 5000L) },
                BooksAssets.Disposal(oven, sale).Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal((90000L, 5000L), (sale.Carrying, sale.Gain));
            // A June sale, with depreciation charged only through March, is refused with a date
            // error.
            Assert.Equal("bks_invalid_date", Code(() => BooksAssets.Disposal(oven, new BooksAssetDisposal { Day = "2026-06-01", GainAccount = "4900", LossAccount = "5900" })));
        }

        [Fact]
        public void Year_end_closes_income_and_opens_balances()
        {
            var chart = Chart(D1).Accounts;
            // A year starting 1 July 2026 runs through June 2027.
            Assert.Equal(("2026-07", "2027-06"), BooksYearClosing.Period(2026, "07-01"));
            Assert.False(BooksSetup.FiscalStart("07-15"));
            // February has no 30th.
            Assert.Equal("bks_invalid_date", Code(() => BooksYearClosing.Period(2026, "02-30")));
            // The input is comma-separated with spaces. The result keeps hr_view first and then
            // lists the books rights in a fixed order.
            Assert.Equal("+hr_view,+books_view,+books_sales,+books_purchases,+books_bank,+books_post,+books_close",
                BooksSetup.AccountantPermissions("+books_view, -books_close, +hr_view,x"));     // other rights kept, every books right granted
            // A year of balances: 900.00 of cash and 500.00 of capital at main, 400.00 of sales at
            // main, and 100.00 of expense 5300 paid from cash at b2.
            var year = new List<BooksYearBalance>
            {
                new() { Month = "2026-01", Account = "1010", Branch = "main", Debit = 90000 }, new() { Month = "2026-01", Account = "3010", Branch = "main", Credit = 50000 },
                new() { Month = "2026-06", Account = "4010", Branch = "main", Credit = 40000 }, new() { Month = "2026-09", Account = "5300", Branch = "b2", Debit = 10000 },
                new() { Month = "2026-09", Account = "1010", Branch = "b2", Credit = 10000 },
            };
            // Only income and expense accounts carry over to the closing: sales nets to a 400.00
            // credit and 5300 to a 100.00 debit.
            var moves = BooksYearClosing.Transfers(chart, year, "2026-01", "2026-12");
            Assert.Equal(new[] { ("4010", "main", -40000L), ("5300", "b2", 10000L) }, moves.Select(m => (m.Account, m.Branch, m.Net)));
            // Closing the sales account debits 4010 and credits retained earnings 3100 by the same
            // 400.00.
            Assert.Equal(new[] { ("id:4010", 40000L, 0L), ("id:3100", 0L, 40000L) }, BooksYearClosing.Lines(moves[0], "3100").Select(l => (l.AccountKey, l.Debit, l.Credit)));
            // Closing 2027 is refused while 2026 still holds income and expense balances.
            Assert.Equal("bks_prior_year_open", Code(() => BooksYearClosing.Transfers(chart, year, "2027-01", "2027-12")));
            // The closing lines are written back as December movements, and Substring(3) drops the
            // id: prefix from the account key.
            foreach (var m in moves)
                foreach (var l in BooksYearClosing.Lines(m, "3100"))
                    year.Add(new BooksYearBalance { Month = "2026-12", Account = l.AccountKey.Substring(3), Branch = m.Branch, Debit = l.Debit, Credit = l.Credit });
            var open = BooksYearClosing.Opening(chart, year, "2026-12");
            Assert.Empty(BooksYearClosing.Transfers(chart, year, "2027-01", "2027-12"));            // last year now closed
            // Retained earnings opens with the 400.00 credit on main.
            Assert.Contains(open, x => (x.Account, x.Branch, x.Balance) == ("3100", "main", -40000));
            Assert.Contains(open, x => (x.Account, x.Branch, x.Balance) == ("1010", "", 80000));      // all branches together
            Assert.Equal(0, open.Where(x => x.Branch.Length > 0).Sum(x => x.Balance));
            // Eleven months is not a whole fiscal year.
            Assert.Equal("bks_invalid_date", Code(() => BooksYearClosing.Transfers(chart, year, "2026-01", "2026-11")));
        }

        [Fact]
        public void Recurring_journal_and_journal_search()
        {
            var snap = Chart(D1);
            // A prepared 3000.00 rent entry serves as the schedule's template.
            var rent = BooksRules.Prepare(new PostingRequest { Tenant = "t1", Source = "books.manual", SourceRef = "m1", Branch = "main", Memo = "December rent",
                Lines = { L("id:6100", 300000, 0), L("cash", 0, 300000) } }, snap, "E1", "owner");
            // Anchor 31 keeps the schedule on month ends. The name is given padded and comes back
            // trimmed.
            var plan = new BooksJournalSchedule { Id = "S1", Name = " Rent ", Next = "2026-12-31", Anchor = 31, Entry = rent };
            // Each run's source ref is JSCHED, the schedule id and the run date.
            var due = BooksJournalSchedule.Request(plan, "t1", DateTimeOffset.UtcNow);
            Assert.Equal(("Rent", "books.manual", "JSCHED#S1#2026-12-31"), (plan.Name, due.Source, due.SourceRef));
            Assert.Equal(300000, BooksRules.Prepare(due, snap, "E2", "auto").Total);
            // Forecast lists outflows for the cash accounts given, here 1010, within 90 days of
            // D1.
            var cash = BooksJournalSchedule.Forecast(plan, D1, new HashSet<string> { "1010" }).ToList();
            Assert.Equal(new[] { "2026-12-31", "2027-01-31", "2027-02-28" }, cash.Select(m => m.Day));    // within 90 days, anchored to month end
            Assert.All(cash, m => Assert.Equal(("out", 300000L), (m.Kind, m.Amount)));
            // A reversing schedule that repeats monthly is refused.
            plan.Reverse = true; plan.Reason = "wrong month";
            Assert.Equal("bks_invalid_entry", Code(() => BooksJournalSchedule.Validate(plan)));     // a reversal runs once
            // As a one-off reversal, the request reuses the template's source ref m1 and swaps
            // sides, so the 3000.00 rent debit on the first line comes back as a credit.
            plan.Unit = "once";
            Assert.Equal(("m1", 300000L), (BooksJournalSchedule.Request(plan, "t1", DateTimeOffset.UtcNow).SourceRef, BooksJournalSchedule.Request(plan, "t1", DateTimeOffset.UtcNow).Lines[0].Credit));

            // Search terms carry a kind prefix: T for each upper-cased word of the text, A for an
            // amount and N for the entry number.
            var terms = BooksJournalSearch.Terms(rent);
            Assert.Contains("T|DECEMBER", terms);
            Assert.Contains("A|300000", terms);
            Assert.Contains("N|00000001", terms);
            // The text is split on commas and spaces, the full-width letters fold to plain
            // DECEMBER, and the filter terms come back sorted. Months lists every month the date
            // range touches.
            var q = BooksJournalSearch.Query(new BooksJournalQuery { From = "2026-11-20", To = "2027-01-05", Text = "rent, ＤＥＣＥＭＢＥＲ", Amount = 300000 });
            Assert.Equal(new[] { "A|300000", "T|DECEMBER", "T|RENT" }, q.Filters);
            Assert.Equal(new[] { "2026-11", "2026-12", "2027-01" }, q.Months);
            Assert.True(q.Filters.All(terms.Contains));                           // every filter term is one of the entry's terms
            // A date range on its own yields only the date term.
            Assert.Equal(new[] { BooksJournalSearch.DateTerm }, BooksJournalSearch.Query(new BooksJournalQuery { From = "2026-12-01", To = "2026-12-31" }).Filters);
            // Text with no letters or digits gives no term and is refused.
            Assert.Equal("bks_search_invalid", Code(() => BooksJournalSearch.Query(new BooksJournalQuery { From = "2026-12-01", To = "2026-12-31", Text = "!!!" })));
            Assert.Equal("bks_invalid_date", Code(() => BooksJournalSearch.Query(new BooksJournalQuery { From = "2026-12-31", To = "2026-12-01" })));
        }

        [Fact]
        public void Books_csv_and_attachment_rules()
        {
            // The rows mix cells: text with quotes, a decimal, a long and a formula-looking
            // string.
            var csv = BooksExport.Csv(new List<object[]> { new object[] { "Code", "Name", "Amount" }, new object[] { "4010", "Sales \"dine-in\"", 1234.5m }, new object[] { 7L, "=SUM(A1)", -3m } });
            // The file starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, csv.Take(3));
            // Every cell is quoted with inner quotes doubled, decimals get two places, and rows
            // end in CRLF. A cell starting with = gets a leading apostrophe, so a spreadsheet
            // shows it as text.
            Assert.Equal("\"Code\",\"Name\",\"Amount\"\r\n\"4010\",\"Sales \"\"dine-in\"\"\",\"1234.50\"\r\n\"7\",\"'=SUM(A1)\",\"-3.00\"\r\n", Encoding.UTF8.GetString(csv, 3, csv.Length - 3));

            // Only the last segment of the path survives, with backslash separators handled too
            // and the trailing space trimmed.
            Assert.Equal("receipt.pdf", BooksAttachmentRules.Name(@"C:\docs\..\receipt.pdf "));
            // A name that is just .. is refused.
            Assert.Equal("bks_file_invalid", Code(() => BooksAttachmentRules.Name("scans/..")));
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n%abc\n");
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 };
            // The content type comes from the leading bytes: %PDF for a PDF and the eight-byte PNG
            // signature for a PNG. HTML is refused.
            Assert.Equal(("application/pdf", "image/png"), (BooksAttachmentRules.ContentType(pdf), BooksAttachmentRules.ContentType(png)));
            Assert.Equal("bks_file_invalid", Code(() => BooksAttachmentRules.ContentType(Encoding.ASCII.GetBytes("<html>hello</html>"))));
            // A target key is kind, day and id joined with #. Journal targets need the day, and
            // bills must have none.
            Assert.Equal(("journal#2026-12-14#E1", "bill##B1"), (BooksAttachmentRules.Target("journal", "E1", "2026-12-14"), BooksAttachmentRules.Target("bill", "B1", "")));
            Assert.Equal("bks_invalid_entry", Code(() => BooksAttachmentRules.Target("bill", "B1", "2026-12-14")));
            // payslip is not a kind an attachment can target.
            Assert.Equal("bks_not_found", Code(() => BooksAttachmentRules.Target("payslip", "P1", "")));
            Assert.Equal(("books_post", "books_sales", "books_purchases"), (BooksAttachmentRules.Right("journal"), BooksAttachmentRules.Right("document"), BooksAttachmentRules.Right("bill")));
        }

        // Two days at the till: a 14% sale and an untaxed one, then the first voided and a return of an earlier receipt.
        static List<Sale> VatSales()
        {
            // Works like Sold, but each sale gets a receipt number, a sale kind and a VAT percent,
            // and no cost.
            Sale S(int no, DateTime at, string kind, decimal pct, params (string cat, decimal qty, decimal price)[] lines)
            {
                var s = new Sale { ReceiptNo = no, Number = no.ToString(), Time = at, Kind = kind, VatPercent = pct };
                foreach (var l in lines) s.Lines.Add(new SaleLine { Category = l.cat, Qty = l.qty, Price = l.price });
                return s;
            }
            // A return on the 15th of one 57.00 Food line from receipt 77, which is none of these
            // sales.
            var ret = S(5, D2.AddHours(12), Sale.KindReturn, 14, ("Food", -1, 57));
            ret.RefNo = 77;
            // Receipt 1 is 114.00 at 14% and receipt 2 is 50.00 at 0%. On the 15th receipt 1 is
            // voided with negated lines.
            return new List<Sale> { S(1, D1.AddHours(10), Sale.KindSale, 14, ("Food", 2, 50), ("Drinks", 1, 14)), S(2, D1.AddHours(11), Sale.KindSale, 0, ("Bread", 1, 50)),
                S(1, D2.AddHours(9), Sale.KindVoid, 14, ("Food", -2, 50), ("Drinks", -1, 14)), ret };
        }

        [Fact]
        public void Vat_summary_by_rate_day_category_and_deposit()
        {
            var sales = VatSales();
            // The e-receipt status delegate answers Valid only for sale receipt 1 and null for
            // everything else.
            var r = TaxReport.OfSales(D1, D2, sales, true, s => s.Kind == Sale.KindSale && s.ReceiptNo == 1 ? "Valid" : null);
            var t = r.Total;
            Assert.Equal((2, 1, 1), (t.Receipts, t.Voids, t.Returns));
            // Sales are 114.00 + 50.00 = 164.00 with 14.00 VAT. Given back are the 114.00 void and
            // the 57.00 return, 171.00 with 21.00 VAT. Net VAT is 14.00 - 21.00 = -7.00.
            Assert.Equal((16400L, 1400L, 17100L, 2100L, -700L), (t.SalesTotal, t.SalesVat, t.BackTotal, t.BackVat, t.NetVat));
            Assert.Equal(new[] { 1400L, 0L }, r.Rates.Keys);                           // highest rate first
            // The zero rate holds only the 50.00 bread sale, with no VAT.
            Assert.Equal((1, 5000L, 0L), (r.Rates[0].Receipts, r.Rates[0].SalesTotal, r.Rates[0].SalesVat));
            Assert.Equal((1400L, 2100L), (r.Rates[1400].SalesVat, r.Rates[1400].BackVat));
            Assert.Equal((1, 700L), (r.BackOfEarlier, r.BackOfEarlierVat));        // the return of no. 77, sold before the period
            // Sale 1 is accepted, while sale 2 got null from the delegate and counts as not sent.
            Assert.Equal((1, 1), (r.EtaAccepted, r.EtaNotSent));
            Assert.Equal(new[] { "2026-12-14", "2026-12-15" }, r.Days.Keys);
            // Categories are gross: Food 100.00, Drinks 14.00 and Bread 50.00.
            Assert.Equal((10000L, 1400L, 5000L), (r.Categories["Food"].SalesTotal + r.Categories["Drinks"].SalesTotal - 1400, r.Categories["Drinks"].SalesTotal, r.Categories["Bread"].SalesTotal));
            Assert.Equal(t.NetTotal, r.Categories.Values.Sum(c => c.NetTotal));
            // For the 15th alone, the two sales of the 14th fall outside.
            Assert.Equal(2, TaxReport.Build(D2, D2, sales.Select(TaxEntry.Of), false).Outside);

            // A deposit taken on the 14th folds into the sums without counting as a receipt.
            var withDeposit = new TaxReport(D1, D2, false);
            // Entries are added one at a time and Finish closes the sums; the deposit tests below
            // follow the same order.
            foreach (var s in sales) withDeposit.Add(TaxEntry.Of(s));
            // A 114.00 advance with 14.00 VAT raises net VAT from -7.00 to 7.00 without adding a
            // receipt. The 5.00 forfeit is only counted.
            withDeposit.AddAdvance(new TaxAdvance { Day = D1, Kind = TaxAdvance.Take, VatPctH = 1400, Total = 11400, Vat = 1400, Doc = "AV-1" });
            withDeposit.AddAdvance(new TaxAdvance { Day = D1, Kind = TaxAdvance.Forfeit, Total = 500 });
            withDeposit.Finish();
            Assert.Equal((2, 700L, 1400L), (withDeposit.Total.Receipts, withDeposit.Total.NetVat, withDeposit.Advances.TakenVat));
            Assert.Equal(1, withDeposit.Advances.Forfeits);

            // On 14 December, the last full quarter is July to September.
            TaxPeriod.Resolve(TaxPeriod.LastQuarter, "", default, default, D1, out var f, out var to);
            Assert.Equal((new DateTime(2026, 7, 1), new DateTime(2026, 9, 30)), (f, to));
            // 2028 is a leap year, so February ends on the 29th.
            TaxPeriod.Resolve(TaxPeriod.Month, "2028-02", default, default, D1, out f, out to);
            Assert.Equal((new DateTime(2028, 2, 1), new DateTime(2028, 2, 29)), (f, to));
            // A range from D1 back to 2020 is swapped, then cut to 366 days ending at D1.
            TaxPeriod.Resolve(TaxPeriod.Custom, "", D1, new DateTime(2020, 1, 1), D1, out f, out to);
            Assert.Equal((D1.AddDays(-366), D1), (f, to));                           // reversed and too long: swapped and capped
            TaxPeriod.Resolve(TaxPeriod.Month, "Feb 2028", default, default, D1, out f, out to);
            Assert.Equal(new DateTime(2026, 12, 1), f);                             // unreadable month: this month
        }

        [Fact]
        public void Vat_settlements_gaps_changes_and_proposal()
        {
            var sales = VatSales();
            // The same sales, this time without the e-receipt lookup.
            var r = TaxReport.OfSales(D1, D2, sales, false, null);
            var early = new TaxSettlement { Id = "S1", From = new DateTime(2026, 12, 1), To = new DateTime(2026, 12, 10), Amount = 5000 };
            var d1 = new TaxSettlement { Id = "S2", From = D1, To = D1, Amount = 1400, Note = "paid\tat the bank\n" };
            // Against the early settlement alone d1 has no clash, so the message is empty.
            Assert.Equal("", TaxSettlements.Validate(new[] { early }, d1, D2, null, out _));
            // Normalize sets PaidOn to the given today, D2, and folds the note's tab and trailing
            // newline.
            TaxSettlements.Normalize(d1, D2);
            // TakeNumbers copies the report's figures for the settled day: 14.00 VAT over the two
            // receipts of the 14th, plus a snapshot text to compare with later.
            d1.TakeNumbers(r);
            Assert.Equal((1400L, 2, "2026-12-14:2:16400:1400:0", D2, "paid at the bank"), (d1.Vat, d1.Receipts, d1.Snapshot, d1.PaidOn, d1.Note));
            var all = new List<TaxSettlement> { d1, early };
            // A new settlement over the 14th and 15th overlaps S2, which comes back as the clash.
            Assert.Equal(TaxSettlements.ErrOverlap, TaxSettlements.Validate(all, new TaxSettlement { From = D1, To = D2 }, D2, null, out var clash));
            Assert.Equal("S2", clash.Id);
            // Ending after today (D2) is refused, and so is a negative amount.
            Assert.Equal(TaxSettlements.ErrFuture, TaxSettlements.Validate(all, new TaxSettlement { From = D2, To = D2.AddDays(1) }, D2, null, out _));
            Assert.Equal(TaxSettlements.ErrAmount, TaxSettlements.Validate(all, new TaxSettlement { From = D2, To = D2, Amount = -1 }, D2, null, out _));
            // Between the settlement ending on the 10th and the one on the 14th lie the 11th to
            // the 13th.
            Assert.Equal(new[] { new KeyValuePair<DateTime, DateTime>(new DateTime(2026, 12, 11), new DateTime(2026, 12, 13)) }, TaxSettlements.Gaps(all));

            // A sale rung late for the 14th shows as a change against the settled snapshot.
            sales.Add(new Sale { ReceiptNo = 3, Time = D1.AddHours(23), VatPercent = 14, Lines = { new SaleLine { Qty = 1, Price = 114 } } });
            var again = TaxReport.OfSales(D1, D2, sales, false, null);
            // The late 114.00 sale raises the 14th from 2 to 3 records and from 14.00 to 28.00 of
            // VAT against S2's snapshot.
            var change = TaxSettlements.Changes(all, again).Single();
            Assert.Equal(("2026-12-14", "S2", 2L, 3L, 1400L, 2800L), (change.Day, change.SettlementId, change.WasRecords, change.NowRecords, change.WasVat, change.NowVat));
            var st = TaxSettlements.Status(all, again, D2);
            // The books are settled through the 14th and unsettled from the 15th, with one settled
            // day inside the report.
            Assert.Equal((D1, D2, 1), (st.LastSettled, st.UnsettledSince, st.SettledDaysInRange));
            var next = TaxSettlements.Proposal(again, st, D2);
            Assert.Equal((D2, D2, 0L), (next.From, next.To, next.Amount));        // the 15th nets to a refund: nothing to pay

            // A settlement round-trips through its tab-separated line. The header line and a row
            // with an unreadable date both give null.
            var back = TaxSettlement.FromTsv(d1.ToTsv());
            Assert.Equal((d1.Id, d1.From, d1.Amount, d1.Snapshot, d1.Note), (back.Id, back.From, back.Amount, back.Snapshot, back.Note));
            Assert.Null(TaxSettlement.FromTsv(TaxSettlement.TsvHeader));
            Assert.Null(TaxSettlement.FromTsv("S9\tnot a day\t2026-12-14\t\t100"));
        }

        [Fact]
        public void Vat_report_as_sections_csv_and_thermal_lines()
        {
            var r = TaxReport.OfSales(D1, D2, VatSales(), true, null);
            var settled = new TaxSettlement { Id = "S2", From = D1, To = D1, Amount = 1400 };
            settled.TakeNumbers(r);
            var st = TaxSettlements.Status(new[] { settled }, r, D2);
            // Sections come in a fixed order, and the branch table is absent when there is only
            // one branch.
            var sections = TaxExport.Sections(r, st, new[] { settled }, false, false);
            Assert.Equal(new[] { "summary", "rates", "days", "categories", "status", "settlements" }, sections.Select(x => x.Key));   // one branch: no branch table
            var sum = sections[0];
            Assert.Equal(("Summary", "By VAT rate", "VAT settlements"), (sum.Title, sections[1].Title, sections[5].Title));
            // Section cells hold decimal major units, so net VAT of -7.00 is the report's -700.
            Assert.Equal(-7.00m, sum.Rows.Single(x => (string)x[0] == "Net VAT")[1]);
            Assert.Contains(sum.BoldRows, i => (string)sum.Rows[i][0] == "Net VAT");
            // Both sides go through Cell, so the total row compares as formatted text rather than
            // by the boxed type of each value.
            Assert.Equal(new object[] { "Total", 2L, 0.00m, 14.00m, 21.00m, -7.00m, 0.00m }.Select(TaxExport.Cell), sections[1].TotalRow.Select(TaxExport.Cell));

            // A title starting with = is written with a leading apostrophe, the same guard the
            // books CSV applies.
            var csv = Encoding.UTF8.GetString(TaxExport.Csv(sections, "=VAT Dec")).TrimStart('\uFEFF');
            var rows = AccExport.ParseCsv(csv);
            Assert.Equal("'=VAT Dec", rows[0][0]);                                 // a formula-looking title is defused
            Assert.Contains(rows, x => x.Count == 2 && x[0] == "Net VAT" && x[1] == "-7.00");
            Assert.Contains(rows, x => x.SequenceEqual(new[] { "Rate", "Receipts", "Sales before VAT", "VAT collected", "VAT back", "Net VAT", "Net service" }));
            Assert.Contains(rows, x => x.SequenceEqual(new[] { "Total", "2", "0.00", "14.00", "21.00", "-7.00", "0.00" }));
            // The return of receipt 77 gets a note line of its own, with its 7.00 VAT.
            Assert.Contains(rows, x => x.Count == 2 && x[0] == "Includes returns and voids of receipts from before the period: 1 (7.00 VAT).");
            Assert.Contains(rows, x => x.Count == 2 && x[0] == "Not settled since 2026-12-15: VAT 0.00, service 0.00.");

            // Thermal lines carry left and right text with bold and rule flags for the receipt
            // printer.
            var lines = TaxExport.Thermal(r, st, false);
            Assert.Equal(("Period", true), (lines[0].Left, lines[0].Bold));
            Assert.Contains(lines, l => l.Left == "Net VAT" && l.Right == "-7.00" && l.Bold);
            // VAT given back prints negative, as -21.00.
            Assert.Contains(lines, l => l.Left == "VAT given back" && l.Right == "-21.00");
            Assert.Contains(lines, l => l.Left == "Receipts 2 · voids 1 · returns 1");
            Assert.Contains(lines, l => l.Rule);
            Assert.Contains(lines, l => l.Left.StartsWith("12-15 (0)"));           // the day lines, for a two-day period
            // The file name spans the report's first and last days.
            Assert.Equal("tax-2026-12-14-2026-12-15.csv", TaxExport.FileName(r, "csv"));
        }

        // A 114.00 advance at 14% taken on the 14th; 57.00 of it used on a sale and 22.80 refunded on the 15th.
        static List<DepositState> Advance() => Deposits.States(new[]
        {
            new InsDeposit { Id = "D1", Kind = InsDeposit.Take, Customer = "c1", Name = "Mona", Held = "Sofa", Amount = 11400, Tender = "CASH", At = "2026-12-14T10:00:00+02:00",
                VatMode = DvtKeys.ModeAdvance, Vat = 1400, VatPctH = 1400, Doc = "AV1-000001", Branch = "main" },
            new InsDeposit { Id = "D2", Kind = InsDeposit.Apply, Dep = "D1", Amount = 5700, Receipt = "R-9", At = "2026-12-15T10:00:00+02:00" },
            new InsDeposit { Id = "D3", Kind = InsDeposit.Refund, Dep = "D1", Amount = 2280, Tender = "CASH", Doc = "CN1-000001", At = "2026-12-15T12:00:00+02:00" },
        });

        /// <summary>
        /// Strips the direction marks U+200E and U+200F and the isolate controls U+2066 to U+2069,
        /// so bidi-wrapped amounts compare as plain digits.
        /// </summary>
        static string Bare(string s) => new string(s.Where(c => c != '\u200E' && c != '\u200F' && (c < '\u2066' || c > '\u2069')).ToArray());
        /// <summary>
        /// Maps each slip row's label to its value. The labels stay text keys because the tests
        /// translate with k =&gt; k.
        /// </summary>
        static Dictionary<string, string> Rows(InsSlip s) => s.Rows.ToDictionary(r => r[0], r => Bare(r[1]));

        [Fact]
        public void Advance_vat_documents_rows_and_tax_entries()
        {
            // 57.00 of 114.00 is half, so 7.00 of the 14.00 VAT; 22.80 is a fifth, so 2.80.
            var st = Advance().Single();
            Assert.Equal((5700L, 700L, 2280L, 280L), (st.Applied, st.VatApplied, st.Refunded, st.VatRefunded));   // VAT follows the money pro rata
            var shop = new DvtShop { Name = "Sofa House", TaxNo = "123-456-789" };
            // The identity translator leaves text keys unchanged, so titles and row labels read as
            // keys.
            Func<string, string> t = k => k;
            var adv = DvtText.Document(st.Events[0], st, shop, t, d => Fmt.Date(d), false);
            // The advance's own document shows 100.00 net and 14.00 VAT in a 114.00 total,
            // numbered AV1-000001 and carrying the shop's tax number.
            Assert.Equal(("dvt_doc_adv_title", "Sofa House", "114.00"), (adv.Title, adv.Subtitle, adv.TotalValue));
            var rows = Rows(adv);
            Assert.Equal(("AV1-000001", "100.00", "14.00", "123-456-789"), (rows["dvt_doc_no"], rows["dvt_doc_net"], rows["dvt_doc_vat"], rows["dvt_doc_trn"]));
            // The date keeps the wall time of the +02:00 stamp, 10:00.
            Assert.Equal("2026-12-14 10:00", rows["dvt_doc_date"]);
            var cn = DvtText.Document(st.Events.Single(e => e.Id == "D3"), st, shop, t, d => Fmt.Date(d), false);
            rows = Rows(cn);
            // 57.00 was left after the use and 34.20 is left after the 22.80 refund, so the change
            // is 20.00 net with 2.80 VAT.
            Assert.Equal(("dvt_doc_cn_title", "57.00", "34.20", "20.00", "2.80", "22.80"),
                (cn.Title, rows["dvt_doc_cn_was"], rows["dvt_doc_cn_now"], rows["dvt_doc_cn_diff"], rows["dvt_doc_vat"], cn.TotalValue));
            Assert.Null(DvtText.Document(st.Events.Single(e => e.Id == "D2"), st, shop, t, d => Fmt.Date(d), false));     // a use prints on its sale
            // Using the advance on a sale prints rows of -57.00, -7.00 and 7.00 on that receipt.
            Assert.Equal(new[] { "-57.00", "-7.00", "7.00" }, DvtText.ReceiptRows(new[] { new DvtUse { Doc = "AV1-000001", Amount = 5700, Vat = 700 } }, null, 1400, t).Select(r => Bare(r[1])));
            // A 40.00 refund is more than the 34.20 left on the advance.
            Assert.Equal("ins_err_dep_left", Deposits.Check(new InsDeposit { Id = "D4", Kind = InsDeposit.Refund, Dep = "D1", Amount = 4000, Tender = "CASH" }, new[] { st }));

            // The tax entries are the take on the 14th and the use and the credit note on the
            // 15th, each carrying its share of VAT.
            var entries = DvtReport.Entries(Advance(), null, null);
            Assert.Equal(new[] { ("take", D1, 1400L), ("use", D2, 700L), ("credit", D2, 280L) }, entries.Select(e => (e.Kind, e.Day, e.Vat)));
            Assert.Equal("CN1-000001", entries[2].Doc);
            var r = new TaxReport(D1, D2, false);
            DvtReport.AddTo(r, entries);
            r.Finish();
            // Net VAT is 14.00 - 7.00 - 2.80 = 4.20, all of it on advances, and none of it counts
            // as a receipt.
            Assert.Equal((1400L - 700 - 280, 420L, 0), (r.Total.NetVat, r.Advances.NetVat, r.Total.Receipts));
            // Filtering by branch b2 finds nothing, since the advance was taken at main.
            Assert.Empty(DvtReport.Entries(Advance(), null, "b2"));
            // The same entries feed the journal: the advance voucher on the 14th and the reversal
            // voucher on the 15th, and the journal balances.
            var j = AccBuilder.Build(D1, D2, null, DvtReport.AccEvents(entries), null);
            Assert.True(j.Balanced);
            Assert.Equal(1400 - 700 - 280, j.NetVat);
            Assert.Equal(new[] { "POS-AV-20261214", "POS-AVR-20261215" }, j.Vouchers.Select(v => v.Number));
        }

        /// <summary>
        /// Settings for an Egyptian e-receipt: tax number, shop name and POS serial.
        /// </summary>
        static MemorySettings EtaShop()
        {
            var st = new MemorySettings();
            st.Set("vat_number", "123456789");                                      // no eta_rin: the VAT number stands in
            st.Set("shop_name", "Cafe Nile");
            st.Set("eta_pos_serial", "SN-1");
            return st;
        }

        // A value in parsed JSON, as invariant text.
        static string At(object json, params object[] path)
        {
            // Walks parsed JSON, where an int indexes a list and a string indexes a dictionary,
            // and prints the value in the invariant culture so 125.4 reads the same on any
            // machine.
            foreach (var p in path) json = p is int i ? ((List<object>)json)[i] : ((Dictionary<string, object>)json)[(string)p];
            return Convert.ToString(json, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Eta_e_receipt_with_uuid_and_queue_check()
        {
            var st = EtaShop();
            var products = new List<Product> { new Product { Id = "p1", Name = "Latte", EtaCode = "6221234567890" } };
            // Latte 2 x 57.00 = 114.00 and cake 11.40, both with 14% inside, give nets of 100.00 +
            // 10.00 = 110.00, VAT of 15.40 and a total of 125.40.
            var sale = new Sale { ReceiptNo = 7, Time = D1.AddHours(10), VatPercent = 14, Tender = "CARD",
                Lines = { new SaleLine { ProductId = "p1", Name = "Latte", Qty = 2, Price = 57 }, new SaleLine { ProductId = "p9", Name = "Cake", Qty = 1, Price = 11.40m } } };
            var doc = EtaReceipt.Build(sale, st, products, null, "", "");
            var json = JsonText.Parse(doc.Json);
            // The UUID is 64 lower-case hex digits, the length of a SHA-256 hash, and it is also
            // written into the JSON header.
            Assert.Matches("^[0-9a-f]{64}$", doc.Uuid);
            Assert.Equal(doc.Uuid, At(json, "header", "uuid"));
            // Issued is the sale time in UTC with a Z suffix.
            Assert.Equal(sale.Time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), doc.Issued);
            Assert.Equal((125.4m, "125.4", "110", "15.4"), (doc.Total, At(json, "totalAmount"), At(json, "netAmount"), At(json, "taxTotals", 0, "amount")));
            // A product with an ETA code goes out as a GS1 item with that code.
            Assert.Equal(("GS1", "6221234567890", "100", "14"), (At(json, "itemData", 0, "itemType"), At(json, "itemData", 0, "itemCode"), At(json, "itemData", 0, "netSale"), At(json, "itemData", 0, "taxableItems", 0, "amount")));
            Assert.Equal(("EGS", "EG-123456789-p9"), (At(json, "itemData", 1, "itemType"), At(json, "itemData", 1, "itemCode")));   // unknown product: the VAT number too
            Assert.Equal(("123456789", "Cafe Nile", "V", "S"), (At(json, "seller", "rin"), At(json, "seller", "companyTradeName"), At(json, "paymentMethod"), At(json, "documentType", "receiptType")));
            Assert.Equal(doc.Uuid, EtaReceipt.Build(sale, st, products, null, "", "").Uuid);                    // the same receipt hashes the same
            Assert.NotEqual(doc.Uuid, EtaReceipt.Build(sale, st, products, null, "prev", "").Uuid);           // the chain is in the hash
            // The UUID log gets one line per receipt: number, kind, UUID, issue time and total,
            // tab-separated and ending in CRLF.
            Assert.Equal("7\tSALE\t" + doc.Uuid + "\t" + doc.Issued + "\t125.4\r\n", EtaReceipt.UuidLine(sale, doc));

            sale.Kind = Sale.KindReturn;
            // A return to a business buyer has receipt type R, the original's UUID as its
            // reference, and buyer type B with the buyer's tax number.
            var back = JsonText.Parse(EtaReceipt.Build(sale, st, products, new Customer { Name = "Acme", TaxNo = "987654321" }, doc.Uuid, doc.Uuid).Json);
            Assert.Equal(("R", doc.Uuid, "B", "987654321"), (At(back, "documentType", "receiptType"), At(back, "header", "referenceUUID"), At(back, "buyer", "type"), At(back, "buyer", "id")));
            // The setting switches the type to SC, and the return form to RC.
            st.Set("eta_receipt_type", "sc");
            Assert.Equal(("SC", "RC"), (EtaReceipt.ReceiptType(st, false), EtaReceipt.ReceiptType(st, true)));

            // The queue check names a problem in a stored document, or gives null for one it
            // accepts.
            Assert.Null(EtaQueueCheck.Problem(doc.Json));
            Assert.Equal("no uuid", EtaQueueCheck.Problem("{\"header\":{\"uuid\":\"\"}}"));
            Assert.Equal("empty", EtaQueueCheck.Problem("  "));
            Assert.StartsWith("not JSON", EtaQueueCheck.Problem("{\"uuid\":"));
            // Egypt has an e-invoice scheme, and the UAE pack gives none.
            Assert.Same(EtaScheme.Instance, EInvoice.Of(CountryPacks.Of("EG")));
            Assert.Null(EInvoice.Of(CountryPacks.Of("AE")));
        }

        [Fact]
        public void Eta_documents_for_an_advance_its_use_and_refund()
        {
            var docs = EtaAdvance.Of(Advance(), null, null);
            // Each deposit event becomes a document keyed by kind and event id: AV for the take,
            // AU for the use and AC for the credit note. The use and the credit note are returns
            // that refer back to AV:D1.
            Assert.Equal(new[] { ("AV:D1", "sale", "AV1-000001", 11400L, 1400L, ""), ("AU:D2", "return", "AV1-000001-U1", 5700L, 700L, "AV:D1"), ("AC:D3", "return", "CN1-000001", 2280L, 280L, "AV:D1") },
                docs.Select(d => (d.Key, d.Kind, d.Number, d.Gross, d.Vat, d.RefKey)));
            Assert.Empty(EtaAdvance.Of(Advance(), null, "b2"));
            var st = EtaShop();
            var take = EtaAdvance.Build(docs[0], st, null, "", "");
            var json = JsonText.Parse(take.Json);
            Assert.Equal((114m, "100", "14", "EG-123456789-ADVANCE", "ADVANCE", "S"),
                (take.Total, At(json, "itemData", 0, "netSale"), At(json, "taxTotals", 0, "amount"), At(json, "itemData", 0, "itemCode"), At(json, "itemData", 0, "internalCode"), At(json, "documentType", "receiptType")));
            Assert.Equal("2026-12-14T08:00:00Z", take.Issued);                       // 10:00 in Cairo
            var use = JsonText.Parse(EtaAdvance.Build(docs[1], st, null, take.Uuid, take.Uuid).Json);
            // The use returns half the advance, 50.00 net and 7.00 VAT, with the take's UUID as
            // its reference.
            Assert.Equal(("R", take.Uuid, "50", "7"), (At(use, "documentType", "receiptType"), At(use, "header", "referenceUUID"), At(use, "netAmount"), At(use, "taxTotals", 0, "amount")));
            // The item code defaults to the tax number plus ADVANCE, and a setting can replace it.
            st.Set("eta_advance_code", "EG-123456789-DEP");
            Assert.Equal("EG-123456789-DEP", EtaAdvance.ItemCode(st, "advance"));
            // A document round-trips through its JSON, and one with a zero gross gives null.
            var again = EtaAdvanceDoc.FromJson(JsonText.Parse(docs[2].ToJson().ToString()));
            Assert.Equal((docs[2].Key, docs[2].Number, docs[2].Gross, docs[2].Vat, docs[2].RefKey), (again.Key, again.Number, again.Gross, again.Vat, again.RefKey));
            Assert.Null(EtaAdvanceDoc.FromJson(JsonText.Parse("{\"key\":\"AV:x\",\"gross\":0}")));
            var state = Advance().Single();
            Assert.Null(EtaAdvance.ForEvent(state, state.Events[0], 0));             // the take is not an event doc
        }

        [Fact]
        public void Asset_depreciation_schedule_disposal_and_categories()
        {
            // 1200.00 over 12 months, bought on 21 January: January is charged 11/31 of a month, the last month the rest.
            var oven = new FaBasis { Cost = 120000, Life = 12, Method = FaKeys.StraightLine, Start = new DateTime(2026, 1, 21) };
            Assert.Equal("", oven.Check());
            var rows = FaMath.Schedule(oven);
            Assert.Equal(("2026-01", 3548L, 21, 31), (rows[0].Month, rows[0].Charge, rows[0].FromDay, rows[0].ToDay));
            Assert.Equal(10000, rows[1].Charge);
            Assert.Equal(("2027-01", 20, 120000L, 0L), (rows[^1].Month, rows[^1].ToDay, rows[^1].Accum, rows[^1].Nbv));
            Assert.Equal(120000, rows.Sum(r => r.Charge));
            // Through 14 February is 14 of 28 days, so half of 100.00, on top of January.
            Assert.Equal(3548 + 5000, FaMath.AccumAt(oven, new DateTime(2026, 2, 14)));        // half of February
            Assert.Equal(10000, FaMath.Charge(oven, 3548, "2026-02"));
            // Sold on 14 February for 1000.00, it takes 50.00 more depreciation, leaving a
            // carrying value of 1200.00 - 85.48 = 1114.52 and a loss of 114.52.
            var sold = FaMath.Disposal(oven, 3548, new DateTime(2026, 2, 14), 100000);
            Assert.Equal((5000L, 120000L, 111452L, -11452L), (sold.DepDelta, sold.CostTotal, sold.Nbv, sold.Gain));
            var van = new FaBasis { Cost = 100000, Life = 60, Method = FaKeys.Declining, Start = new DateTime(2026, 1, 1) };
            // 1000.00 / 30 = 33.33, then 966.67 / 30 = 32.22: a thirtieth a month is the 40% a
            // year.
            Assert.Equal(new[] { 3333L, 3222L }, FaMath.Schedule(van).Take(2).Select(r => r.Charge));   // 40% a year on what is left
            van.Adjust.Add(new FaAdjust { Month = "2025-12", Amount = 20000 });                          // an upgrade before it ran
            // The 200.00 added before the first month raises the base to 1200.00, and 1200.00 / 30
            // = 40.00.
            Assert.Equal(4000, FaMath.Schedule(van)[0].Charge);
            // Salvage equal to cost leaves nothing to depreciate.
            Assert.Equal("salvage", new FaBasis { Cost = 100, Salvage = 100, Start = D1 }.Check());
            Assert.Equal("opening_month", new FaBasis { Cost = 100, OpeningAccum = 10, Start = D1 }.Check());
            // 14% of 10.00 is 1.40: the rate is in hundredths of a percent and the amount in minor
            // units.
            Assert.Equal(140, FaMath.Vat(1000, 1400));

            // Zero warranty days is refused, and the defaults pass.
            Assert.Equal(FaKeys.KWarrantyDays, new FaSettings { WarrantyDays = 0 }.Check());
            Assert.Equal("", new FaSettings().Check());
            var cats = FaDefaults.Categories();
            // Vehicles default to declining balance at 4000, which is 40%.
            Assert.Equal((FaKeys.Declining, 4000), (cats.Single(c => c.Id == "vehicles").Method, cats.Single(c => c.Id == "vehicles").RateBp));
            Assert.All(cats, c => Assert.Equal("", c.Check()));
            // Shown passes the category's text key through the translator.
            Assert.Equal("[fa_cat_furniture]", cats[1].Shown(k => "[" + k + "]"));
            Assert.Equal("name", new FaCategory { Id = "7" }.Check());
            // The status lost is shown with the in-use text.
            Assert.Equal(FaText.Status(FaKeys.InUse, "en"), FaText.Status("lost", "en"));
            Assert.Equal(new[] { "2026-11", "2026-12", "2027-01", "2027-02" }, FaDates.Range("2026-11", "2027-02"));
            // February 2028 ends on the 29th, the last month ended by 14 December is November, and
            // an unreadable month gives an empty string.
            Assert.Equal((new DateTime(2028, 2, 29), "2026-11", ""), (FaDates.End("2028-02"), FaDates.LastEnded(D1), FaDates.AddMonths("2026-13", 1)));
        }

        [Fact]
        public void Asset_count_against_the_register()
        {
            // Scanned text is parsed into tag numbers, so fa 1 reads as 1. "not a tag" and
            // FA-000000 end up in none of the lists.
            var scanned = new[] { "FA-000003", "fa 1", "FA-000001", "FA-000009", "not a tag", "FA-000000" }.Select(FaKeys.ParseTag);
            // The register lists 3 twice, and the results come sorted without repeats.
            var r = FaCount.Compare(new long[] { 5, 1, 2, 3, 3 }, scanned);
            Assert.Equal(new long[] { 1, 3 }, r.Found);                              // the double read of no. 1 counts once
            Assert.Equal(new long[] { 2, 5 }, r.Missing);
            Assert.Equal(new long[] { 9 }, r.Extra);                                 // unreadable tags are dropped, not extra
            // A null scan leaves the whole register missing.
            Assert.Equal(new long[] { 1, 2 }, FaCount.Compare(new long[] { 2, 1 }, null).Missing);
            Assert.Equal("FA-000042", FaKeys.Tag(FaKeys.ParseTag("fa - 000042")));
        }

        [Fact]
        public void Group_consolidation_in_one_currency()
        {
            // Cairo reports in EGP. Of its 10000.00 of revenue, 1000.00 was sold inside the group,
            // and 100.00 of that margin is still unsold in Dubai's stock.
            var cairo = new EntityFigures { Tenant = "cai", Name = "Cairo", Currency = "EGP", Sales = 1140000, Revenue = 1000000, Cost = 600000, Profit = 400000,
                Receivables = 200000, IcSales = 100000, IcSalesGross = 114000, IcReceivables = 50000, IcUnrealised = 10000, Receipts = 100 };
            // Dubai's currency code is given in lower case with a space, and it converts at 12.5.
            // Riyadh has no rate, and Alex sent no figures.
            var dubai = new EntityFigures { Tenant = "dxb", Name = "Dubai", Currency = "aed ", Revenue = 100000, Cost = 70000, Profit = 30000, Payables = 4000, IcPurchases = 8000, IcPayables = 4000, Receipts = 10 };
            var riyadh = new EntityFigures { Tenant = "ruh", Name = "Riyadh", Currency = "SAR", Revenue = 5000 };
            var alex = new EntityFigures { Tenant = "alx", Name = "Alex", Currency = "EGP", Missing = true };
            var c = GroupMath.Consolidate(new[] { cairo, dubai, riyadh, alex }, "EGP", new Dictionary<string, decimal> { { "dxb", GroupMath.ParseRate(" 12.5 ") } });
            Assert.Equal(("ruh", "alx"), (c.NoRate.Single(), c.Missing.Single()));
            Assert.Equal((2250000L, 100000L, 2150000L), (c.Sum.Revenue, c.Eliminations.Revenue, c.Total.Revenue));    // 1000.00 AED at 12.5 = 12500.00 EGP
            // Cost is 6000.00 + 700.00 x 12.5 = 14750.00, less 900.00: the 1000.00 of group sales
            // less the 100.00 of margin still unsold. Profit is 4000.00 + 300.00 x 12.5 = 7750.00,
            // less that 100.00.
            Assert.Equal((1475000L - 90000, 775000L - 10000, 110L), (c.Total.Cost, c.Total.Profit, c.Total.Receipts));  // the margin still in Dubai's stock stays out
            Assert.Equal(c.Total.Revenue - c.Total.Cost, c.Total.Profit);
            // Cairo's 500.00 receivable from the group is eliminated, leaving 1500.00. Dubai's
            // 40.00 AED payable is all owed to the group, 500.00 EGP, so payables are 0, and the
            // payable matches Cairo's receivable exactly.
            Assert.Equal((150000L, 0L, 0L, 10000L), (c.Total.Receivables, c.Total.Payables, c.IcUnmatched, c.Unrealised));
            // Rates are rounded to six decimals, and zero or unreadable text gives 0.
            Assert.Equal((0m, 0m, 0.123457m, 0m), (GroupMath.ParseRate("0"), GroupMath.ParseRate("abc"), GroupMath.ParseRate("0.12345675"), GroupMath.ParseRate("12,5")));   // a decimal comma is no rate
            // Three units sold inside the group at 10.00 that cost 7.00, with one still in stock,
            // leave 3.00 of unrealised margin. Quantities are in thousandths.
            Assert.Equal(300, GroupMath.Unrealised(new[] { new GroupMath.IcLine { Pid = "p1", Qty = 3000, UnitPrice = 1000, UnitCost = 700 } }, new Dictionary<string, long> { { "p1", 1000 } }));
            // A 310.00 budget through the 10th of a 31-day month is 100.00.
            Assert.Equal(10000, GroupMath.BudgetToDate(31000, new DateTime(2026, 12, 10)));

            // A statement row holds the account, kind, sub-kind and an amount in the entity's
            // currency.
            StatementRow R(string acc, string kind, string sub, long amount) => new StatementRow { Account = acc, Kind = kind, Sub = sub, Amount = amount };
            var books = new[]
            {
                new EntityStatement { Tenant = "cai", Available = true, IcReceivables = 50000, Rows = { R("1010", "asset", "cash", 500000), R("1100", "asset", "receivable", 200000), R("3010", "equity", "equity", 700000) } },
                new EntityStatement { Tenant = "dxb", Available = true, Rate = 12.5m, IcPayables = 3200, Rows = { R("1010", "asset", "cash", 40000), R("2010", "liability", "payable", 3200), R("3100", "equity", "retained", 36800) } },
                new EntityStatement { Tenant = "ruh", Available = false, Rows = { R("1010", "asset", "cash", 999) } },
            };
            // Only Cairo has its own map: 1010 to G110, and 1100 to G400, which does not fit a
            // receivable.
            var maps = new Dictionary<string, IDictionary<string, string>> { { "cai", new Dictionary<string, string> { { "1010", "G110" }, { "1100", "G400" } } } };
            var bs = GroupChart.Build(true, "EGP", books, maps);
            GroupStatementRow Row(string code) => bs.Rows.Single(r => r.Account.Code == code);
            // Cairo's cash goes to G110 by its map, and Dubai's 400.00 AED x 12.5 = 5000.00 goes
            // to G100 by default. Receivables fall back to G120 and lose the 500.00 owed within
            // the group.
            Assert.Equal((500000L, 500000L, 150000L), (Row("G110").Total, Row("G100").Total, Row("G120").Total));   // owner's map; a wrong-kind map falls back
            // Dubai's 32.00 AED payable to the group is 400.00 EGP against Cairo's 500.00
            // receivable, and the 100.00 difference goes to G390.
            Assert.Equal((0L, -10000L, -10000L), (Row("G200").Total, bs.IcDifference, Row("G390").Total));        // payables 400 short of receivables
            // Assets are 5000 + 5000 + 1500 = 11500.00. Equity is 7000.00 + 368.00 x 12.5 =
            // 11600.00 less the 100.00 on G390, which is also 11500.00.
            Assert.Equal((1150000L, 0L, 1150000L, true), (bs.Assets, bs.Liabilities, bs.Equity, bs.Balanced));
            Assert.False(Row("G100").PerEntity.ContainsKey("ruh"));
        }

        [Fact]
        public void Group_master_data_push()
        {
            // Builds a push item with a field map, so a missing field differs from one set to an
            // empty string.
            PushItem P(string id, string name, string barcode, params (string f, string v)[] fields)
            {
                var p = new PushItem { Id = id, Name = name, Barcode = barcode };
                foreach (var f in fields) p.Fields[f.f] = f.v;
                return p;
            }
            // s5 shares s1's barcode, and s4 matches two target muffins by name; neither appears
            // in the expected rows.
            var source = new[] { P("s1", "Latte", "111", ("price", "50"), ("cost", "20")), P("s2", "Tea", "", ("price", "20")), P("s3", "Cake", "333", ("name", "Cake"), ("price", "30"), ("unit", "")),
                P("s4", "Muffin", "", ("price", "15")), P("s5", "Latte copy", "111", ("price", "99")) };
            // t1 matches Latte by barcode once its leading space is trimmed, and t2 matches Tea by
            // name regardless of case.
            var target = new[] { P("t1", "LATTE", " 111", ("price", "45"), ("cost", "20")), P("t2", "tea", "", ("price", "20")), P("t3", "Muffin", ""), P("t4", "muffin", "9") };
            var rows = GroupDiff.Diff(GroupKeys.SyncProducts, source, target);
            // Rows come ordered by name: Cake is new, Latte differs only in price, and Tea is the
            // same.
            Assert.Equal(new[] { ("Cake", PushRow.Add, ""), ("Latte", PushRow.Change, "t1"), ("Tea", PushRow.Same, "t2") }, rows.Select(r => (r.Name, r.Action, r.TargetId)));
            Assert.Equal(new[] { ("name", "", "Cake"), ("price", "", "30") }, rows[0].Changes.Select(x => (x.Field, x.From, x.To)));     // blank fields are not pushed
            Assert.Equal(new[] { ("price", "45", "50") }, rows[1].Changes.Select(x => (x.Field, x.From, x.To)));
            // In price sync only the barcode-keyed Latte differs, and the price plan adds no
            // items.
            Assert.Equal(new[] { "b:111" }, GroupDiff.Diff(GroupKeys.SyncPrices, source, target).Where(r => r.Action != PushRow.Same).Select(r => r.Key));   // prices add nothing new

            // The fingerprint covers the planned rows and their changes, so an approved plan can
            // be checked against a fresh diff.
            var print = GroupDiff.Fingerprint(rows);
            Assert.Matches("^[0-9a-f]{24}$", print);
            target[1].Fields["cost"] = "5";                                          // a field the source does not carry: still the same plan
            Assert.Equal(print, GroupDiff.Fingerprint(GroupDiff.Diff(GroupKeys.SyncProducts, source, target)));
            target[0].Fields["price"] = "48";                                        // the target moved on: the approval no longer fits
            Assert.NotEqual(print, GroupDiff.Fingerprint(GroupDiff.Diff(GroupKeys.SyncProducts, source, target)));

            // Kinds are trimmed, unknown ones dropped and repeats removed, and the result comes in
            // a fixed order rather than the input's.
            Assert.Equal(new[] { "products", "prices" }, GroupKeys.CleanKinds(new[] { " prices", "bogus", "products", "prices" }));
            // Runs of spaces collapse to one, and a name that is too short gives null.
            Assert.Equal(("Nile Group", null), (GroupKeys.CleanName("  Nile   Group "), GroupKeys.CleanName("x")));
            // Accountants may use the books but not manage the group, and viewers may not use the
            // books.
            Assert.Equal((true, false, false), (GroupKeys.CanBooks(GroupKeys.RoleAccountant), GroupKeys.CanBooks(GroupKeys.RoleViewer), GroupKeys.CanManage(GroupKeys.RoleAccountant)));
            Assert.Contains(GroupKeys.Plan, GroupModule.PlanKeys);
            Assert.Equal(GroupDiff.PriceFields, GroupDiff.FieldsOf(GroupKeys.SyncPrices));
        }

        [Fact]
        public void Refunded_service_keeps_its_share_of_tax()
        {
            // 100.00 of goods with 10% service and 14% VAT inside: the service is 10.00, 8.77 of it before tax.
            var s = new Sale { Time = D1.AddHours(10), Tender = "CASH", VatPercent = 14, ServicePercent = 10, Number = "T1-1", Lines = { new SaleLine { Qty = 1, Price = 100 } } };
            var gone = AccReceipt.Of(s, 0, 0, 0);                                    // refunded in full
            Assert.Equal((0L, 0L), (gone.ServiceExVat, gone.GoodsExVat));
            // Half of 877 is 438.5, which comes out as 439.
            Assert.Equal(439, AccReceipt.Of(s, 5500, 676, 500).ServiceExVat);      // half the service refunded: half of 8.77
        }

        [Fact]
        public async Task Account_merge_moves_cost_centre_balances()
        {
            var store = new MemLedger(Chart(D1));
            store.Snap.Accounts["6110"] = new BooksAccount { Id = "6110", Code = "6110", Name = "Rent and rates", Kind = "expense" };
            // The clock reads D2, but entries take their date from At.
            var ledger = new BooksLedger(store, () => "E" + store.Entries.Count, () => new DateTimeOffset(D2, TimeSpan.Zero));
            var at = new DateTimeOffset(D1.AddHours(12), TimeSpan.Zero);
            // The rent line carries CC1, and the cash line has no cost centre.
            var rent = await ledger.PostEntry(new PostingRequest { Tenant = "t1", Source = "books.manual", SourceRef = "rent-dec", At = at, Branch = "main",
                Lines = { L("id:6100", 300000, 0), L("cash", 0, 300000) } }, "owner", false, costCentres: new[] { "CC1", "" });
            // The posted entry's balances are read back as December month balances per account,
            // branch and cost centre, the shape the merge works on.
            var months = BooksRules.Balances(rent).Select(b => new BooksMonthBalance { Month = "2026-12", Account = b.Account, Branch = b.Branch, CostCentre = b.CostCentre, Debit = b.Debit, Credit = b.Credit });
            // Transfers moves every balance of 6100 out. Lines posts those balances to 6110 and
            // returns the cost centres line by line for PostEntry.
            var lines = BooksAccountMerge.Lines(BooksAccountMerge.Transfers(months, "6100"), "6100", "6110", out var centres);
            var merge = await ledger.PostEntry(new PostingRequest { Tenant = "t1", Source = "books.manual", SourceRef = "merge-6100", At = at, Branch = "main", Lines = lines },
                "owner", false, costCentres: centres);
            // The kitchen's rent leaves the merged account and arrives on the kept one.
            Assert.Equal(new Dictionary<string, long> { { "6100", -300000 }, { "6110", 300000 } },
                BooksRules.Balances(merge).Where(b => b.CostCentre == "CC1" && b.Branch == "").ToDictionary(b => b.Account, b => b.Net));
        }

        [Fact]
        public void Refused_delivery_leaves_the_order_as_it_was()
        {
            // An order for 2 tables and 4 chairs, with quantities in thousandths.
            var order = new BooksDocument { Id = "O1", Kind = "order", Status = "sent", Customer = "c1", Day = "2026-12-14", Due = "2026-12-28",
                Lines = { Item("Tables", 2000, 10000, "VAT14"), Item("Chairs", 4000, 5000, "VAT14") } };
            // A delivery note converted for the whole order.
            var note = BooksFlow.Convert(order, "N1", "delivery", "2026-12-15", new[] { new BooksQuantity { Line = 0, Quantity = 2000 }, new BooksQuantity { Line = 1, Quantity = 4000 } });
            note.Lines[1].Quantity = 5000;                                           // one chair more than ordered
            // Completing with 5 chairs is refused, and nothing on the order is marked complete,
            // not even the tables, which were within their quantity.
            Assert.Equal("bks_conversion_invalid", Code(() => BooksFlow.Complete(order, note)));
            Assert.Equal(0L, order.Lines[0].Completed);
            note.Lines[1].Quantity = 4000;
            // Once the note matches, every line is complete and the order becomes delivered.
            BooksFlow.Complete(order, note);
            Assert.Equal(("delivered", 2000L), (order.Status, order.Lines[0].Completed));
        }

        [Fact]
        public void Use_undone_later_shows_in_the_report_and_on_the_credit_note()
        {
            // 114.00 taken and 57.00 used on the 14th; the sale is undone on the 15th and 22.80 refunded.
            var st = Deposits.States(new[]
            {
                new InsDeposit { Id = "D1", Kind = InsDeposit.Take, Customer = "c1", Name = "Mona", Amount = 11400, Tender = "CASH", At = "2026-12-14T10:00:00+02:00",
                    VatMode = DvtKeys.ModeAdvance, Vat = 1400, VatPctH = 1400, Doc = "AV1-000001", Branch = "main" },
                new InsDeposit { Id = "D2", Kind = InsDeposit.Apply, Dep = "D1", Amount = 5700, Receipt = "R-9", At = "2026-12-14T11:00:00+02:00" },
                new InsDeposit { Id = "D3", Kind = InsDeposit.Unapply, Dep = "D1", Amount = 5700, Receipt = "R-9", At = "2026-12-15T09:00:00+02:00" },
                new InsDeposit { Id = "D4", Kind = InsDeposit.Refund, Dep = "D1", Amount = 2280, Tender = "CASH", Doc = "CN1-000001", At = "2026-12-15T12:00:00+02:00" },
            }).Single();
            // The use was undone before the refund, so the credit note starts from the full 114.00
            // and ends at 114.00 - 22.80 = 91.20.
            var rows = Rows(DvtText.Document(st.Events.Single(e => e.Id == "D4"), st, new DvtShop { Name = "Sofa House" }, k => k, d => Fmt.Date(d), false));
            Assert.Equal(("114.00", "91.20"), (rows["dvt_doc_cn_was"], rows["dvt_doc_cn_now"]));
            // The report covers the 15th only, so the use on the 14th falls outside it and the
            // undo falls inside.
            var r = new TaxReport(D2, D2, false);
            DvtReport.AddTo(r, DvtReport.Entries(new[] { st }, null, null));
            r.Finish();
            // The undo shows on the advances row as a count of -1, with the 57.00 and its 7.00
            // VAT.
            var used = TaxExport.Sections(r, null, null, false, false).Single(x => x.Key == "advances").Rows.Single(x => (string)x[0] == "Advances used on sales");
            Assert.Equal((-1L, 57.00m, 7.00m), ((long)used[1], (decimal)used[2], (decimal)used[3]));
        }
    }
}
