using System.Text;
using ZalteRio;
using ZalteRio.Books;
using ZalteRio.Books.Ports;
using ZalteRio.Suite;
using Xunit;

namespace SolsaTec.Tests
{
    // Issue 18: the accounting jobs ACC-01..ACC-26 as library calls.
    [Collection("Host")]
    public class AccountingTests
    {
        static readonly DateTime D1 = new DateTime(2026, 12, 14), D2 = new DateTime(2026, 12, 15);

        static Sale Sold(string till, DateTime at, string tender, params (string cat, decimal qty, decimal price, decimal cost)[] lines)
        {
            var s = new Sale { Till = till, Time = at, Tender = tender, VatPercent = 14, Number = till + "-" + at.Hour };
            foreach (var l in lines) s.Lines.Add(new SaleLine { Category = l.cat, Qty = l.qty, Price = l.price, Cost = l.cost });
            return s;
        }

        // Two days of a two-till shop: sales, an expense, drawer moves and a locked payroll run.
        static AccJournal TwoDays(AccOptions options)
        {
            var receipts = AccSources.Receipts(new[]
            {
                Sold("T1", D1.AddHours(10), "CASH", ("Food", 2, 50, 20), ("Drinks", 1, 14, 0)),
                Sold("T2", D1.AddHours(11), "CARD", ("Food", 1, 57, 30)),
                null,
                Sold("T1", D2.AddHours(9), "CASH", ("Food", 2, 114, 0)),
            });
            var events = new List<AccEvent>();
            AccSources.AddExpenses(events, new[] { new Expense { Time = D1.AddHours(12), Amount = 50, Category = "rent" },
                new Expense { Time = D1.AddHours(13), Amount = 0, Category = "rent" } }, D1, D2);
            AccSources.AddShifts(events, new[]
            {
                new[] { "2026-12-14 08:00:00", "IN", "", "100", "float" },
                new[] { "2026-12-14 15:00:00", "OUT", "", "30", "to bank" },
                new[] { "2026-12-14 22:00:00", "CLOSE", "Mona", "105.50", "", "100" },
                new[] { "14/12/2026", "IN", "", "999", "bad stamp" },
            }, D1, D2);
            var run = new HrRun { Status = HrRun.Final, Journal = true, From = "2026-12-01", To = "2026-12-31", PayDate = "2026-12-15" };
            run.Lines.Add(new PayLine { Basic = 500000, SiEmp = 55000, Tax = 10000 });
            var draft = new HrRun { Status = HrRun.Draft, Journal = true, From = "2026-12-01", To = "2026-12-31", PayDate = "2026-12-15" };
            draft.Lines.Add(new PayLine { Basic = 999 });
            AccSources.AddPayroll(events, new[] { run, draft }, D1, D2);
            return AccBuilder.Build(D2, D1, receipts, events, options);
        }

        // Net per bucket over the vouchers of one number (payroll posts one voucher per kind under one number).
        static Dictionary<string, long> Net(IEnumerable<AccVoucher> vs) => vs.SelectMany(v => v.Lines).GroupBy(l => l.Bucket)
            .Select(g => (g.Key, n: g.Sum(l => l.Debit - l.Credit))).Where(x => x.n != 0).ToDictionary(x => x.Key, x => x.n);

        [Fact]
        public void Acc01_period_journal_from_two_days_of_till_records()
        {
            var j = TwoDays(new AccOptions());
            Assert.True(j.Balanced);
            Assert.Equal((D1, D2, 3, 0), (j.From, j.To, j.Receipts, j.Returns));
            var v = j.Vouchers.GroupBy(x => x.Number).ToDictionary(g => g.Key, g => g.ToList());
            // Each till's sales post on their own voucher (AccReceipt.Of now carries the till).
            Assert.Equal(new Dictionary<string, long> { { "cash", 11400 }, { "vat:1400", -1400 }, { "sales:Drinks", -1228 }, { "sales:Food", -8772 } },
                Net(v["POS-S-20261214-T1"]));
            Assert.Equal(new Dictionary<string, long> { { "card", 5700 }, { "vat:1400", -700 }, { "sales:Food", -5000 } }, Net(v["POS-S-20261214-T2"]));
            Assert.Equal(("T2", 3000L), (v["POS-C-20261214-T2"][0].Branch, Net(v["POS-C-20261214-T2"])["cogs"]));
            Assert.Equal(4000, Net(v["POS-C-20261214-T1"])["cogs"]);
            Assert.Equal(5000, Net(v["POS-EX-20261214"])["exp:rent"]);           // the zero expense made no voucher
            Assert.Equal(10000, Net(v["POS-CI-20261214"])["cash"]);             // the unreadable stamp was skipped
            Assert.Equal(-3000, Net(v["POS-CO-20261214"])["cash"]);
            Assert.Equal(550, Net(v["POS-OS-20261214"])["cash"]);                // 105.50 counted against 100 expected
            // Payroll: 5000.00 earned, 550 insurance and 100 tax held back, 4350 paid; the payable nets out; the draft run is left out.
            Assert.Equal(new Dictionary<string, long> { { "exp:salaries", 500000 }, { "clearing", -435000 }, { "si_payable", -55000 }, { "payroll_tax", -10000 } },
                Net(v["POS-PR-20261215"]));
            Assert.Equal(1400 + 700 + 2800, j.NetVat);
            Assert.Equal(new SortedDictionary<long, long> { { 1400, 4900 } }, j.VatByRate());
        }

        [Fact]
        public void Acc02_account_map_from_settings()
        {
            var set = new Dictionary<string, string> { { AccMap.KeySoftware, " XERO " }, { AccMap.KeyBy, "rate" }, { AccMap.KeyDiscounts, "enabled" },
                { AccMap.KeyMap, "cash=Drawer%20A|090&vat%3A1400=&bogus" } };
            var m = AccMap.Load(k => set.GetValueOrDefault(k), "ae", "");
            Assert.Equal(("xero", "rate", false, true, "AE"), (m.Software, m.SalesBy, m.Discounts, m.Cost, m.Country));
            Assert.Single(m.Own);                                                // the empty and the "=="-less pairs are dropped
            var cash = m.Resolve("cash");
            Assert.Equal(("Drawer A", "090", AccType.Cash), (cash.Name, cash.Code, cash.Type));
            Assert.Equal(("POS Cash Drawer", "094"), (m.Defaults().Resolve("cash").Name, m.Defaults().Resolve("cash").Code));
            Assert.Equal(AccType.Tax, m.Resolve("vat:1400").Type);
            Assert.Equal("Bank Accounts", AccType.TallyGroup(m.Resolve("card_qr").Type));
            Assert.Equal(AccSoftware.Generic, AccSoftware.Normalize("sage"));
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
        public void Acc03_export_files_for_tally_zoho_quickbooks_xero_and_csv()
        {
            var j = TwoDays(new AccOptions { SalesBy = AccOptions.BySingle });
            var map = AccMap.Load(k => null, "EG", "en");
            var shop = new AccShop { Name = "Cafe", Currency = "EGP" };
            string Text(AccFile f) => Encoding.UTF8.GetString(f.Bytes).TrimStart('\uFEFF');
            var csv = AccExport.File(AccExport.Csv, j, map, shop, "en");
            Assert.Equal(("journal-2026-12-14-2026-12-15.csv", "text/csv; charset=utf-8"), (csv.Name, csv.ContentType));
            var rows = AccExport.ParseCsv(Text(csv));
            var lines = j.Vouchers.Sum(v => v.Lines.Count);
            Assert.Equal(lines + 1, rows.Count);
            decimal Sum(List<List<string>> r, int col) => r.Skip(1).Sum(x => x[col].Length == 0 ? 0m : decimal.Parse(x[col], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(Sum(rows, 8), Sum(rows, 9));                           // debits = credits
            Assert.Contains(rows, r => r[1] == "POS-S-20261214-T2" && r[11] == "T2" && r[10] == "EGP");

            var tally = Text(AccExport.File(AccExport.Tally, j, map, shop, "en"));
            Assert.Equal(j.Vouchers.Count, System.Text.RegularExpressions.Regex.Matches(tally, "<VOUCHER ").Count);
            Assert.Contains("<VOUCHER VCHTYPE=\"Sales\"", tally);
            Assert.Contains("<LEDGERNAME>Cash</LEDGERNAME><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE><AMOUNT>-114.00</AMOUNT>", tally);
            var ledgers = Text(AccExport.File(AccExport.TallyLedgers, j, map, shop, "en"));
            Assert.Contains("<LEDGER NAME=\"Cash\" ACTION=\"Create\">", ledgers);
            Assert.Contains("<PARENT>Cash-in-Hand</PARENT>", ledgers);

            var zoho = AccExport.ParseCsv(Text(AccExport.File(AccExport.Zoho, j, map, shop, "en")));
            Assert.Equal(Sum(zoho, 10), Sum(zoho, 11));
            var chart = AccExport.ParseCsv(Text(AccExport.File(AccExport.ZohoAccounts, j, map, shop, "en")));
            Assert.Contains(chart, r => r[0] == "Petty Cash" && r[3] == "Cash");
            var qbo = AccExport.ParseCsv(Text(AccExport.File(AccExport.QuickBooks, j, map, shop, "en")));
            Assert.Contains(qbo, r => r[0] == "POS-S-20261214-T2" && r[1] == "14/12/2026" && r[8] == "T2");
            var xero = AccExport.ParseCsv(Text(AccExport.File(AccExport.Xero, j, map, shop, "en")));
            Assert.Equal(0m, Sum(xero, 5));                                      // signed amounts net to nothing
            Assert.Contains(xero, r => r[3] == "094" && r[5] == "114.00");
        }

        // The Egyptian books chart as a ledger snapshot: account ids are the codes.
        static BooksSnapshot Chart(DateTime day)
        {
            var pack = BooksPack.Of("EG");
            var snap = new BooksSnapshot { Enabled = true, Tenant = "t1", Day = day, Currency = pack.Currency, Period = "2026-12" };
            foreach (var a in pack.Accounts)
            {
                a.Id = a.Code;
                snap.Accounts[a.Id] = a;
                if (a.System.Length > 0) snap.System[a.System] = a.Id;
            }
            snap.Accounts["6100"] = new BooksAccount { Id = "6100", Code = "6100", Name = "Rent", Kind = "expense" };
            snap.CostCentres["CC1"] = new BooksCostCentre { Id = "CC1", Name = "Kitchen" };
            return snap;
        }

        // An in-memory ledger store the host would hand in.
        sealed class MemLedger : IBooksLedgerStore
        {
            public readonly BooksSnapshot Snap;
            public readonly List<(BooksEntry e, bool reversal)> Entries = new();
            public MemLedger(BooksSnapshot snap) { Snap = snap; }
            public bool Enabled(string tenant) => true;
            public Task<BooksSnapshot> Read(string tenant, DateTimeOffset at) { Snap.Day = at.Date; return Task.FromResult(Snap); }
            public Task<BooksEntry> Find(string tenant, string source, string sourceRef, bool reversal) =>
                Task.FromResult(Entries.Where(x => x.e.Source == source && x.e.SourceRef == sourceRef && x.reversal == reversal).Select(x => x.e).FirstOrDefault());
            public Task<bool> Commit(BooksSnapshot snapshot, BooksEntry entry, bool reversal) { Entries.Add((entry, reversal)); Snap.Counter++; return Task.FromResult(true); }
        }

        static PostingLine L(string account, long debit, long credit) => new PostingLine { AccountKey = account, Debit = debit, Credit = credit };

        static string Code(Action a) => Assert.Throws<BooksException>(a).Code;
        static string Code(Func<Task> a) => Assert.ThrowsAsync<BooksException>(a).Result.Code;

        [Fact]
        public async Task Acc04_post_and_reverse_a_manual_entry()
        {
            var store = new MemLedger(Chart(D1));
            var ledger = new BooksLedger(store, () => "E" + store.Entries.Count, () => new DateTimeOffset(D2.AddHours(9), TimeSpan.Zero));
            var at = new DateTimeOffset(D1.AddHours(12), TimeSpan.Zero);
            var rent = new PostingRequest { Tenant = "t1", Source = "books.manual", SourceRef = "rent-dec", At = at, Branch = "main", Memo = "December rent",
                Lines = { L("id:6100", 300000, 0), L("bank_fees", 1500, 0), L("cash", 0, 301500) } };
            var e = await ledger.PostEntry(rent, "owner", false, costCentres: new[] { "CC1", "", "" });
            Assert.Equal(("00000001", "2026-12-14", 301500L), (e.Number, e.Day, e.Total));
            Assert.Equal(new[] { "6100", "5200", "1010" }, e.Lines.Select(l => l.Account));
            Assert.Equal("CC1", e.Lines[0].CostCentre);
            Assert.Same(e, await ledger.PostEntry(rent, "owner", false));                  // the same request again: the entry already posted
            var back = await ledger.ReverseEntry("t1", "books.manual", "rent-dec", "typed twice", "owner");
            Assert.Equal(("00000002", e.Id, "CC1"), (back.Number, back.Reverses, back.Lines[0].CostCentre));
            Assert.Equal(e.Lines.Select(l => (l.Account, l.Credit, l.Debit)), back.Lines.Select(l => (l.Account, l.Debit, l.Credit)));
            Assert.Equal(2, store.Entries.Count);

            rent.SourceRef = "rent-jan";
            rent.Lines[2].Credit = 300000;
            Assert.Equal("bks_unbalanced", Code(() => ledger.PostEntry(rent, "owner", false)));
            rent.Lines[2].Credit = 301500;
            Assert.Equal("bks_invalid_cost_centre", Code(() => ledger.PostEntry(rent, "owner", false, costCentres: new[] { "CC9", "", "" })));
            Assert.Equal("bks_reason_required", Code(() => ledger.ReverseEntry("t1", "books.manual", "rent-dec", " ", "owner")));
            Assert.Equal("bks_not_found", Code(() => ledger.ReverseEntry("t1", "books.manual", "nope", "x", "owner")));
            store.Snap.LockDate = "2026-12-31";
            Assert.Equal("bks_period_closed", Code(() => ledger.PostEntry(rent, "owner", false)));
            Assert.Equal(2, store.Entries.Count);
        }

        [Fact]
        public void Acc13_pos_day_with_expenses_and_payroll_posts_to_the_chart()
        {
            var snap = Chart(D2);
            var j = TwoDays(new AccOptions { SalesBy = AccOptions.BySingle });
            var at = new DateTimeOffset(D2.AddHours(23), TimeSpan.Zero);
            var posted = new Dictionary<string, long>();
            var before = BooksPosFeed.Totals(AccBuilder.Build(D1, D1, null, null, null), BooksPosFeed.SystemAccount);
            var after = BooksPosFeed.Totals(j, BooksPosFeed.SystemAccount);
            Assert.DoesNotContain(after, r => r.AccountKey == "");                  // expense and payroll buckets now have accounts
            var requests = BooksPosFeed.Changes("t1", "main", at, "2026-12-15", 0, before, after);
            Assert.All(requests, r => Assert.True(r.Lines.Count <= 10 && r.Source == "pos.day"));
            Assert.Equal("main#2026-12-15", requests[0].SourceRef);
            Assert.Equal("main#2026-12-15#p2", requests[1].SourceRef);
            foreach (var r in requests)
                foreach (var line in BooksRules.Prepare(r, snap, "E", "pos").Lines)
                    posted[line.Account] = posted.GetValueOrDefault(line.Account) + line.Debit - line.Credit;
            Assert.Equal(0, posted.Values.Sum());
            Assert.Equal(500000, posted["5100"]);                                   // salaries to payroll expense
            Assert.Equal(-65000, posted["2300"]);                                   // still owed: 55000 insurance, 10000 tax
            Assert.Equal(-10000 + 3000 - 435000, posted["1900"]);                  // suspense: drawer in/out and net pay via clearing; rent nets out there
            Assert.Equal(11400 + 10000 - 3000 + 550 + 22800, posted["1010"]);      // cash: two days' cash sales, in, out, over
            Assert.Equal(-(10000 + 5000 + 20000), posted["4010"]);

            // A later snapshot of the same day posts only what changed.
            var more = BooksPosFeed.Totals(AccBuilder.Build(D1, D2, AccSources.Receipts(new[] { Sold("T1", D1.AddHours(10), "CASH", ("Food", 1, 11.4m, 0)) }), null,
                new AccOptions { SalesBy = AccOptions.BySingle }), BooksPosFeed.SystemAccount);
            var delta = BooksPosFeed.Changes("t1", "main", at, "2026-12-15", 2, before, more);
            Assert.Equal("main#2026-12-15#2", delta.Single().SourceRef);
            Assert.Equal(new[] { ("cash", 1140L, 0L), ("vat_out", 0L, 140L), ("sales", 0L, 1000L) }.OrderBy(x => x.Item1),
                delta.Single().Lines.GroupBy(l => l.AccountKey).Select(g => (g.Key, g.Sum(l => l.Debit), g.Sum(l => l.Credit))).OrderBy(x => x.Key));
            after[0].Credit += 1;
            Assert.Equal("bks_unbalanced", Code(() => BooksPosFeed.Changes("t1", "main", at, "2026-12-15", 0, before, after)));
        }

        // The Egyptian tax codes with the chart's VAT accounts.
        static Dictionary<string, BooksTaxCode> Taxes()
        {
            var t = BooksPack.Of("EG").Taxes.ToDictionary(x => x.Code);
            foreach (var x in t.Values) { x.OutputAccount = "2100"; x.InputAccount = "1300"; }
            return t;
        }

        static BooksDocumentLine Item(string text, long qty, long price, string tax, long pct = 0) =>
            new BooksDocumentLine { Description = text, Quantity = qty, Price = price, TaxCode = tax, DiscountPercent = pct };

        [Fact]
        public void Acc05_quote_to_invoice_and_credit_note()
        {
            var taxes = Taxes();
            var quote = new BooksDocument { Id = "Q1", Kind = "quote", Number = "QT-1", Customer = "c1", Day = "2026-12-14", Due = "2026-12-28", DocumentDiscount = 500,
                Lines = { Item("Tables", 2000, 10000, "VAT14"), Item("Delivery", 1000, 5000, "ZERO", 1000) } };
            BooksDocumentRules.Calculate(quote, taxes);
            // 2 x 100.00 + 50.00 less 10% = 245.00; less 5.00 spread by value; 14% on the tables' 195.92 share.
            Assert.Equal((25000L, 1000L, 24000L, 2743L, 26743L), (quote.Subtotal, quote.Discount, quote.Net, quote.Tax, quote.Total));
            Assert.Equal(quote.Total, quote.Lines.Sum(l => l.Total));
            Assert.Equal("bks_conversion_invalid", Code(() => BooksFlow.Convert(quote, "I1", "invoice", "2026-12-15", new[] { new BooksQuantity { Line = 0, Quantity = 1000 } })));
            quote.Status = "accepted";
            var inv = BooksFlow.Convert(quote, "I1", "invoice", "2026-12-15", new[] { new BooksQuantity { Line = 0, Quantity = 1000 } });
            Assert.Equal(("invoice", "Q1", "2026-12-29", 1000L), (inv.Kind, inv.From, inv.Due, inv.Lines.Single().Quantity));
            Assert.Equal(("accepted", 1000L), (quote.Status, quote.Lines[0].Converted));      // half converted: still open
            Assert.Equal("bks_conversion_invalid", Code(() => BooksFlow.Convert(quote, "I2", "invoice", "2026-12-15", new[] { new BooksQuantity { Line = 0, Quantity = 1001 } })));
            BooksDocumentRules.Calculate(inv, taxes);
            var p = BooksDocumentRules.Posting(inv, "t1", DateTimeOffset.UtcNow);
            Assert.Equal(("books.invoice", "I1"), (p.Source, p.SourceRef));
            Assert.Equal(new[] { ("ar", inv.Total, 0L), ("id:2100", 0L, inv.Tax), ("sales", 0L, inv.Net) }, p.Lines.Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal(inv.Total, BooksRules.Prepare(p, Chart(D2), "E1", "u").Total);
            var credit = BooksFlow.Copy(inv, "C1", "2026-12-16");
            credit.Kind = "credit";
            BooksDocumentRules.Calculate(credit, taxes);
            Assert.Equal(("ar", 0L, inv.Total), (BooksDocumentRules.Posting(credit, "t1", DateTimeOffset.UtcNow).Lines[0].AccountKey, 0L, BooksDocumentRules.Posting(credit, "t1", DateTimeOffset.UtcNow).Lines[0].Credit));

            var chair = new BooksProduct { Id = "p1", Active = true, Supported = true, Price = 10000, WholesalePrice = 8000, Unit = "pc" };
            Assert.Equal((8000L, "wholesale"), Pick(BooksCustomerPrices.Select(chair, new BooksPriceProfile(), null, true, null)));
            Assert.Equal((10000L, "retail"), Pick(BooksCustomerPrices.Select(chair, null, null, false, "sale")));      // no sale price set
            Assert.Equal((7000L, "customer"), Pick(BooksCustomerPrices.Select(chair, null, new BooksCustomerPrice { Product = "p1", Price = 7000, Unit = "pc" }, true, null)));
            Assert.Equal("bks_price_unit_changed", Code(() => BooksCustomerPrices.Select(chair, null, new BooksCustomerPrice { Product = "p1", Price = 7000, Unit = "box" }, true, null)));
            var monthly = new BooksRecurring { Next = "2026-01-31", Anchor = 31 };
            monthly.Next = BooksRecurring.Following(monthly);
            Assert.Equal(("2026-02-28", "2026-03-31"), (monthly.Next, BooksRecurring.Following(monthly)));
        }

        static (long, string) Pick(BooksSelectedPrice p) => (p.Price, p.Source);

        [Fact]
        public void Acc06_bill_payment_and_egypt_withholding()
        {
            var bill = new BooksBill { Id = "B1", Supplier = "s1", Day = "2026-12-14", Due = "2027-01-13", Number = "BL-1",
                Lines = { new BooksDocumentLine { Description = "Rent", Price = 300000, TaxCode = "EXEMPT", Account = "6100" },
                          new BooksDocumentLine { Description = "Flour", Quantity = 10000, Price = 1140, TaxCode = "VAT14", Account = "1200" } } };
            BooksPurchaseRules.Calculate(bill, Taxes());
            Assert.Equal((311400L, 1596L, 312996L), (bill.Net, bill.Tax, bill.Total));
            var p = BooksPurchaseRules.Posting(bill, "t1", DateTimeOffset.UtcNow);
            Assert.Equal(new[] { ("ap", 0L, bill.Total), ("id:6100", 300000L, 0L), ("id:1200", 11400L, 0L), ("id:1300", 1596L, 0L) },
                p.Lines.Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal(("books.bill", "supplier", "s1"), (p.Source, p.Lines[0].PartyKind, p.Lines[0].PartyId));
            Assert.Equal(bill.Total, BooksRules.Prepare(p, Chart(D2), "E1", "u").Total);
            bill.Kind = "expense";
            Assert.Equal("bks_invalid_entry", Code(() => BooksPurchaseRules.Calculate(bill, Taxes())));

            var wht = Taxes()["WHT1"];
            var w = BooksWithholdingRules.Prepare("EG", wht, "in", "c1", 100000, 114000);
            Assert.Equal((1000L, "1300", "WHT1"), (w.Amount, w.Account, w.Code));
            Assert.Equal("bks_invalid_entry", Code(() => BooksWithholdingRules.Prepare("AE", wht, "in", "c1", 100000, 114000)));
            Assert.Equal("bks_invalid_entry", Code(() => BooksWithholdingRules.Prepare("EG", wht, "in", "c1", 200000, 114000)));

            // A supplier payment of 80.00: 50.00 and 20.00 applied to bills of two branches, 10.00 left unapplied.
            var lines = BooksPaymentControls.Build(true, "s1", "main", new Dictionary<string, long> { { "main", 5000 }, { "b2", 2000 } }, 1000);
            Assert.Equal(new[] { ("main", 6000L), ("b2", 2000L) }, lines.Select(l => (l.Branch, l.Debit)));
            var advance = BooksPaymentControls.Build(true, "s1", "main", new Dictionary<string, long> { { "main", 5000 } }, 1000, advanceAsset: true);
            Assert.Equal(new[] { ("ap", 5000L), ("supplier_advances", 1000L) }, advance.Select(l => (l.AccountKey, l.Debit)));
            var moved = BooksPaymentControls.Reclassify(new BooksBillPayment { Supplier = "s1", Unallocated = 1000 });
            Assert.Equal(new[] { ("supplier_advances", 1000L, 0L), ("ap", 0L, 1000L) }, moved.Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal("bks_invalid_entry", Code(() => BooksPaymentControls.Reclassify(new BooksBillPayment { Unallocated = -1 })));
        }

        [Fact]
        public void Acc07_currencies_and_month_end_revaluation()
        {
            Assert.Equal(485000, BooksFx.Convert(10000, "USD", "EGP", 48_500000));          // 100.00 USD at 48.5
            Assert.Equal(32000, BooksFx.Convert(1000, "JPY", "EGP", 320000));              // 1000 yen at 0.32
            Assert.Equal(15750, BooksFx.Convert(1000, "KWD", "EGP", 157_500000));          // 1.000 KWD at 157.5
            Assert.Equal("1,000.500", BooksFx.Format(1000500, "KWD", System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal("bks_invalid_currency", Code(() => BooksFx.Validate("USD", "USD", 2_000000)));
            var moves = new[]
            {
                new BooksFxExposure { Kind = "invoice", Currency = "USD", Branch = "main", Month = "2026-11", Amount = 10000, Carrying = 480000 },
                new BooksFxExposure { Kind = "credit", Currency = "USD", Branch = "main", Month = "2026-12", Amount = 2000, Carrying = 96000 },
                new BooksFxExposure { Kind = "bill", Currency = "EUR", Branch = "main", Month = "2026-12", Amount = 5000, Carrying = 260000 },
                new BooksFxExposure { Kind = "bill", Currency = "EUR", Branch = "main", Month = "2027-01", Amount = 9999, Carrying = 9999 },
            };
            var prior = new[] { new BooksFxRevaluationRow { Side = "receivable", Currency = "USD", Branch = "main", Adjustment = 1000, Fx = 48_000000 } };
            var rows = BooksFxRevaluation.Plan(moves, "2026-12", "EGP", new Dictionary<string, long> { { "USD", 48_500000 }, { "EUR", 51_000000 } }, prior);
            Assert.Equal(new[] { ("payable#EUR#main", 5000L, 255000L, -5000L, -5000L), ("receivable#USD#main", 8000L, 388000L, 4000L, 3000L) },
                rows.Select(r => (r.Key, r.Amount, r.Translated, r.Adjustment, r.Delta)));
            Assert.Equal(new[] { ("id:2010", 5000L, 0L), ("fx_gain_loss", 0L, 5000L) }, BooksFxRevaluation.Lines(rows[0], "1100", "2010", false).Select(l => (l.AccountKey, l.Debit, l.Credit)));
            Assert.Equal(new[] { ("id:1100", 0L, 3000L), ("fx_gain_loss", 3000L, 0L) }, BooksFxRevaluation.Lines(rows[1], "1100", "2010", true).Select(l => (l.AccountKey, l.Debit, l.Credit)));
            moves[0].Currency = "EGP";
            Assert.Equal("bks_invalid_entry", Code(() => BooksFxRevaluation.Plan(moves, "2026-12", "EGP", new Dictionary<string, long>(), null)));
        }

        const string KwdOfx = "OFXHEADER:100\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>KWD<BANKACCTFROM><ACCTID>KW-77</ACCTID></BANKACCTFROM><BANKTRANLIST>"
            + "<STMTTRN><TRNTYPE>CREDIT<DTPOSTED>20261214120000[+3:AST]<TRNAMT>12.345<FITID>F1<NAME>ACME CO<MEMO>INV-77</STMTTRN>"
            + "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20261215<TRNAMT>-0.5<FITID>F2<NAME>Bank charge</STMTTRN>"
            + "</BANKTRANLIST><LEDGERBAL><BALAMT>100.000<DTASOF>20261215</LEDGERBAL></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";
        const string JpyMt940 = ":20:STMT1\n:25:EG123/456\n:28C:1/1\n:60F:C261213JPY100000,\n:61:2612141214C12500,NTRFINV-77//B1\n:86:ACME CO payment\nINV-77\n"
            + ":61:261215D2500,NCHGFEE\n:62F:C261215JPY110000,\n";

        [Fact]
        public void Acc08_bank_statements_matching_and_postings()
        {
            // Amounts land in the currency's own minor units: fils for KWD, whole yen for JPY.
            var kwd = BooksStatementText.Ofx(KwdOfx);
            Assert.Equal(("KW-77", "KWD", "2026-12-14", "2026-12-15"), (kwd.Account, kwd.Currency, kwd.Start, kwd.End));
            Assert.Equal(new[] { (12345L, "F1", "ACME CO INV-77"), (-500L, "F2", "Bank charge") }, kwd.Lines.Select(l => (l.Amount, l.ExternalId, l.Description)));
            Assert.Equal(100000L, kwd.Closing);
            Assert.Equal("bks_bank_file_invalid", Code(() => BooksStatementText.Ofx(KwdOfx.Replace("12.345", "12.3456"))));
            Assert.Equal(-50L, BooksStatementText.Ofx(KwdOfx.Replace("KWD", "USD").Replace("12.345", "12.34")).Lines[1].Amount);
            Assert.Equal("bks_bank_file_invalid", Code(() => BooksStatementText.Ofx(KwdOfx.Replace("KWD", "USD"))));   // 12.345 dollars
            var jpy = BooksStatementText.Mt940(JpyMt940.Replace("\n", "\r\n"));
            Assert.Equal(("EG123/456", 100000L, 110000L), (jpy.Account, jpy.Opening, jpy.Closing));
            Assert.Equal(new[] { (12500L, "2026-12-14", "INV-77//B1"), (-2500L, "2026-12-15", "FEE") }, jpy.Lines.Select(l => (l.Amount, l.Day, l.Reference)));
            Assert.Equal("ACME CO payment\nINV-77", jpy.Lines[0].Description);
            Assert.Equal("bks_bank_file_invalid", Code(() => BooksStatementText.Mt940(JpyMt940.Replace("110000,", "110001,"))));  // balances do not add up

            var line = jpy.Lines[0];
            var candidate = new BooksBankCandidate { Amount = 12500, Day = "2026-12-12", Reference = "INV-77", Party = "Acme Co" };
            Assert.Equal(100 + 5 + 40 + 20, BooksBankMatching.Score(line, candidate));
            Assert.Equal(0, BooksBankMatching.Score(line, new BooksBankCandidate { Amount = 12500, Day = "2026-12-01" }));
            var rec = BooksBankMatching.Reconcile("1020", "2026-12-15", 110000, 112500, 110000, 2, 0);
            Assert.Equal((0L, 2500L, true), (rec.Difference, rec.Uncleared, BooksBankMatching.CanFinish(rec)));

            // Posting a line straight to an account, and by a rule with tax: both carry the line's key.
            var snap = Chart(D2);
            var at = DateTimeOffset.UtcNow;
            line.Key = "EG123-L1";
            var entry = BooksBankMatching.Entry(line, "1020", "4010", "t1", "main", at, snap.Accounts, "EGP");
            var posted = BooksRules.Prepare(entry, snap, "E1", "u");
            Assert.Equal(("books.bank", "EG123-L1"), (posted.Source, posted.SourceRef));
            Assert.Equal(new[] { ("1020", 12500L, 0L), ("4010", 0L, 12500L) }, posted.Lines.Select(l => (l.Account, l.Debit, l.Credit)));
            jpy.Lines[1].Key = "EG123-L2";
            var rule = new BooksBankRule { Name = "Fees", Contains = "fee", Direction = "out", Contra = "5200", TaxCode = "VAT14" };
            BooksBankMatching.Validate(rule);
            Assert.True(BooksBankMatching.Applies(rule, "1020", jpy.Lines[1]));
            Assert.False(BooksBankMatching.Applies(rule, "1020", line));
            var byRule = BooksBankRulePosting.Build(jpy.Lines[1], "1020", rule, "t1", "main", at, snap.Accounts, "EGP", Taxes());
            var fee = BooksRules.Prepare(byRule.Request, snap, "E2", "u");
            Assert.Equal(("EG123-L2", 2500L), (fee.SourceRef, fee.Total));
            Assert.Equal(new[] { ("1020", 0L, 2500L), ("5200", 2193L, 0L), ("1300", 307L, 0L) }, fee.Lines.Select(l => (l.Account, l.Debit, l.Credit)));
            Assert.Equal("bks_invalid_account", Code(() => BooksBankMatching.Entry(line, "1020", "2010", "t1", "main", at, snap.Accounts, "EGP")));

            // A transfer between money accounts posts as a transfer; a card settlement as bank, with its fee.
            var move = BooksBanking.Posting(new BooksBankTransaction { Id = "TR1", From = "1010", To = "1020", Amount = 50000 }, "t1", "main", at, snap.Accounts, "EGP");
            Assert.Equal(("books.transfer", 50000L), (move.Source, BooksRules.Prepare(move, snap, "E3", "u").Total));
            var settle = BooksBanking.Posting(new BooksBankTransaction { Id = "TR2", Kind = "settlement", From = "1030", To = "1020", Amount = 10000, Fee = 250 }, "t1", "main", at, snap.Accounts, "EGP");
            Assert.Equal("books.bank", settle.Source);
            Assert.Equal(new[] { ("1020", 9750L), ("5200", 250L), ("1030", -10000L) }, BooksRules.Prepare(settle, snap, "E4", "u").Lines.Select(l => (l.Account, l.Debit - l.Credit)));
            Assert.Equal("bks_invalid_account", Code(() => BooksBanking.Posting(new BooksBankTransaction { Id = "TR3", From = "1010", To = "1020", Amount = 500, Fee = 10 }, "t1", "main", at, snap.Accounts, "EGP")));
        }
    }
}
