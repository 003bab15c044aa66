/*
 * Exercises the import pipeline end to end and the export and pack formats around it. The pipeline
 * runs in this order: ImpReader turns raw bytes into an ImpBook of string rows. ImpEngine maps the
 * columns and checks the rows against existing records, and ImpApply writes the result and can
 * undo it. Later tests cover dropped product files, time clock exports, supplier price lists,
 * spreadsheet exports, legacy installs, backup and settings packs, catalogue packs and
 * tab-separated data files. Every input is built in memory or in a temporary folder. Tests that
 * touch the shared Host data are in the xUnit "Host" collection, so they never run in parallel,
 * and each calls Host.Reset before and after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    // IMP: imports and spreadsheet files. Files are built in the tests; nothing under tests/data.
    [Collection("Host")]
    public class ImportTests
    {
        /// <summary>
        /// UTF-8 bytes with no byte order mark, because GetBytes never adds a preamble.
        /// </summary>
        static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }

        /// <summary>
        /// Builds workbook bytes in memory with the same Xlsx writer that production code uses, so
        /// each xlsx input is made inside the test.
        /// </summary>
        static byte[] Book(params XlsxSheet[] sheets) { return Xlsx.Write(sheets, false); }

        static XlsxSheet Sheet(string name, params object[][] rows)
        {
            var s = new XlsxSheet(name);
            // Only the first row is added with the header flag set; every later row goes in as
            // plain data.
            for (int i = 0; i < rows.Length; i++) s.Add(i == 0, rows[i]);
            return s;
        }

        static ImpRec Rec(ImpResult r, int line) { return r.Records.First(x => x.Row == line); }

        // ------------------------------------------------------------ 1. map a sheet

        [Fact]
        public void Start_maps_an_xlsx_with_a_title_row_and_a_cp1256_csv_with_arabic_headers()
        {
            // An xlsx whose heading sits under a company line, on the second (visible) sheet.
            byte[] x = Book(Sheet("Notes", new object[] { "nothing here" }),
                Sheet("Items", new object[] { "Corner Shop price list" }, new object[0],
                    new object[] { "Item Name", "Barcode", "Price", "Qty" },
                    new object[] { "Tea", "6221234567891", 12.5m, 10 },
                    new object[] { "Sugar", "6221234567884", 30m, 4 }));
            // Reading lists every sheet. It does not pick one; choosing the sheet and the header
            // row is left to ImpEngine.Start.
            ImpBook b = ImpReader.Read(x, "items.xlsx", ImpLimits.Default);
            Assert.Equal("xlsx", b.Format);
            Assert.Equal(new[] { "Notes", "Items" }, b.Sheets.Select(s => s.Name).ToArray());
            // An empty kind makes Start guess the kind from the headers as well as the sheet,
            // header row and mapping.
            ImpSession s1 = ImpEngine.Start(b, "", new ImpContext());
            Assert.Equal("products", s1.Kind);
            // Both indexes are zero-based. The second sheet is chosen because the first has no
            // heading. On it, row 0 is the title and row 1 is empty, so the header sits at index
            // 2.
            Assert.Equal(1, s1.Sheet);
            Assert.Equal(2, s1.HeaderRow);
            // Mapping returns one field per header column, in column order. "Item Name" maps to
            // name and "Qty" maps to stock.
            Assert.Equal(new[] { "name", "barcode", "price", "stock" }, s1.Mapping());
            // Samples are text taken from the data rows. The decimals 12.5 and 30 come back as
            // "12.5" and "30", with no trailing zeros.
            Assert.Equal(new[] { "12.5", "30" }, s1.Columns[2].Samples.ToArray());

            // The same kind of list from an old Arabic Windows program: CP1256 bytes, semicolons.
            byte[] csv = ImpText.EncodeCp1256("اسم الصنف;الباركود;سعر البيع\r\nشاي;6221234567891;12,5\r\nسكر;6221234567884;30\r\n");
            // The bytes carry no byte order mark and are not valid UTF-8, so the reader has to
            // pick the Arabic Windows code page and the semicolon separator itself.
            ImpBook c = ImpReader.Read(csv, "old.csv", ImpLimits.Default);
            Assert.Equal("windows-1256", c.Encoding);
            Assert.Equal(';', c.Separator);
            int row, rows, score;
            // FindHeader can be called on its own. It reports the chosen row, a row count and a
            // score, and here the first line scores at least 30 as a products header.
            ImpEngine.FindHeader(c.Sheets[0], "products", out row, out rows, out score);
            Assert.Equal(0, row);
            Assert.True(score >= 30);
            // The Arabic locale lets the Arabic header words map to the same field names as
            // English ones.
            ImpSession s2 = ImpEngine.Start(c, "products", new ImpContext { Locale = "ar" });
            Assert.Equal(new[] { "name", "barcode", "price" }, s2.Mapping());
            Assert.Equal("شاي", s2.Columns[0].Samples[0]);

            // A Loyverse export with a stock column per store: each goes to the branch it names
            // when the shop's branches are handed in, else the first feeds the one stock.
            ImpBook l = ImpReader.Read(Utf8("Handle,SKU,Name,Price,Sold by weight,In stock [Downtown],In stock [Mall]\ntea,T1,Tea,5,N,4,7\n"), "l.csv", null);
            // Branches maps a branch id to its display name; the per-store headers are matched
            // against the names.
            var branches = new Dictionary<string, string> { { "b1", "Downtown" }, { "b2", "Mall" } };
            // The first five columns are the id, SKU, name, price and weight flag. The two store
            // columns map to "stock@" plus the branch id. Restart with sheet 0 and header row 0
            // gives the same mapping as Start.
            Assert.Equal(new[] { "stock@b1", "stock@b2" }, ImpEngine.Start(l, "", new ImpContext { Branches = branches }).Mapping().Skip(5).ToArray());
            Assert.Equal(new[] { "stock@b1", "stock@b2" }, ImpEngine.Restart(l, 0, 0, "products", new ImpContext { Branches = branches }).Mapping().Skip(5).ToArray());
            // With no context there are no branches, so only the first store column maps to the
            // plain stock field and the second is left unmapped ("").
            ImpSession one = ImpEngine.Start(l, "", null);
            Assert.Equal("loyverse", one.ProfileId);
            Assert.Equal(new[] { "stock", "" }, one.Mapping().Skip(5).ToArray());

            // Read with a wider column limit: a data row one cell wider than a 250-column header
            // keeps every header column (the last is Price), it does not cut the map to 200.
            string wideHead = string.Join(",", Enumerable.Range(0, 249).Select(i => "Col" + i)) + ",Price";
            ImpBook wide = ImpReader.Read(Utf8(wideHead + "\n" + string.Join(",", Enumerable.Range(0, 251)) + "\n"), "w.csv", new ImpLimits { MaxColumns = 400 });
            var ws = new ImpSession { Kind = "products" };
            // AutoMap fills the session's Columns from the header directly, without Start; the
            // null last argument is passed as the test has it.
            ImpEngine.AutoMap(wide, ws, new ImpContext(), null);
            // Columns follow the header width (250), not the wider data row and not a lower
            // default, so the last column at index 249 still maps to price.
            Assert.Equal(250, ws.Columns.Count);
            Assert.Equal("price", ws.Columns[249].Field);
        }

        [Fact]
        public void Reader_refuses_files_past_its_limits_and_empty_ones_with_its_own_codes()
        {
            // Returns the Code of the ImpFileException the action throws. Assert.Throws fails the
            // test if the type differs or nothing is thrown.
            Func<Action, string> code = a => Assert.Throws<ImpFileException>(a).Code;
            Assert.Equal("empty", code(() => ImpReader.Read(new byte[0], "a.csv", null)));
            // A byte order mark followed only by spaces, line breaks and separators counts as
            // empty, the same as zero bytes.
            Assert.Equal("empty", code(() => ImpReader.Read(Utf8("\uFEFF \r\n ;; \r\n"), "a.csv", null)));
            // One byte over MaxFileBytes is enough to refuse the file.
            Assert.Equal("too_large", code(() => ImpReader.Read(new byte[2001], "a.csv", new ImpLimits { MaxFileBytes = 2000 })));
            // Four columns against a MaxColumns of 3 refuses the whole file; rows are not cut to
            // fit.
            Assert.Equal("too_many_columns", code(() => ImpReader.Read(Utf8("a,b,c,d\n1,2,3,4\n"), "a.csv", new ImpLimits { MaxColumns = 3 })));
            // These leading bytes, under an .xls name, are refused with their own code.
            Assert.Equal("old_excel", code(() => ImpReader.Read(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0 }, "a.xls", null)));
            // A zip-style start followed by garbage is reported as damaged, not as empty or old.
            Assert.Equal("damaged", code(() => ImpReader.Read(new byte[] { 0x50, 0x4B, 3, 4, 9, 9, 9 }, "a.xlsx", null)));

            // A sheet of zeros packs small and unpacks big: refused by ratio, or by total size.
            var bomb = new XlsxSheet("S");
            // 4000 rows of eight zeros is 32,000 repeated cells. They compress very well, so one
            // workbook can trip either unpacking limit.
            for (int i = 0; i < 4000; i++) bomb.Add(false, 0, 0, 0, 0, 0, 0, 0, 0);
            byte[] big = Xlsx.Write(new[] { bomb }, false);
            // Refused on the compression ratio alone when MaxRatio is 5, while the other limits
            // stay at their defaults.
            Assert.Equal("zip_ratio", code(() => ImpReader.Read(big, "z.xlsx", new ImpLimits { MaxRatio = 5 })));
            // The same bytes with a ratio that passes are refused on MaxUnpackedBytes instead.
            Assert.Equal("unpacked_too_large", code(() => ImpReader.Read(big, "z.xlsx", new ImpLimits { MaxUnpackedBytes = 10000 })));

            // Rows past the limit are cut, and the sheet says so; the check repeats it.
            ImpBook cut = ImpReader.Read(Utf8("name,price\nA,1\nB,2\nC,3\n"), "a.csv", new ImpLimits { MaxRows = 3 });
            Assert.True(cut.Sheets[0].Truncated);
            // MaxRows counts the header line. Three kept rows are the header, A and B, and C is
            // dropped with Truncated set.
            Assert.Equal(3, cut.Sheets[0].Rows.Count);
            // Sheets past MaxSheets are not walked.
            ImpBook two = ImpReader.Read(Book(Sheet("A", new object[] { "x" }), Sheet("B", new object[] { "y" })), "b.xlsx", new ImpLimits { MaxSheets = 1 });
            // MaxSheets 1 keeps only sheet "A"; sheet "B" is not read at all.
            Assert.Single(two.Sheets);
        }

        // ------------------------------------------------------------ 2. dry-run

        static ImpResult Check(string csv, string kind, ImpExisting ex, string mode)
        {
            // The file is named after the kind, and the same kind goes to Start, so mapping never
            // depends on guessing the kind.
            ImpBook b = ImpReader.Read(Utf8(csv), kind + ".csv", null);
            ImpSession s = ImpEngine.Start(b, kind, new ImpContext());
            s.Options.Mode = mode;
            // Check takes the book, the session with its mapping and mode, and the existing
            // records to match against. Today is fixed in the context passed to it.
            return ImpEngine.Check(b, s, ex, new ImpContext { Today = new DateTime(2026, 6, 1) });
        }

        static ImpExisting Existing()
        {
            // One product with a barcode, price 12.5 and stock 10, one customer with a phone, and
            // one supplier. The last two lists are null.
            return ImpExisting.FromLists(
                new List<Product> { new Product { Id = "p1", Name = "Tea", Barcode = "6221234567891", Price = 12.5m, Stock = 10 } },
                new List<Customer> { new Customer { Id = "c1", Name = "Ali", Phone = "01001234567" } },
                new List<Supplier> { new Supplier { Id = "s1", Name = "Nile Foods" } }, null, null);
        }

        /// <summary>
        /// Issue codes for one file line, in the order Check recorded them; the tests that compare
        /// whole arrays depend on that order.
        /// </summary>
        static string[] Codes(ImpResult r, int line) { return r.Issues.Where(i => i.Row == line).Select(i => i.Code).ToArray(); }

        [Fact]
        public void A_cell_of_separators_only_is_no_barcode_and_a_bad_phone()
        {
            // Under Skip mode both rows are new, so Add is 2. A barcode cell holding only "/" is
            // treated as no barcode, not as a bad one.
            ImpResult p = Check("name,barcode,price\nRice,/,5\nSugar,6221234567884,30\n", "products", Existing(), ImpModes.Skip);
            Assert.Equal(2, p.Add);
            Assert.Null(Rec(p, 2).Barcode);
            ImpResult c = Check("name,phone\nMona,/\n", "customers", Existing(), ImpModes.Skip);
            // The same "/" in a phone column is not dropped silently; it is reported as a bad
            // phone.
            Assert.Contains("bad_phone", Codes(c, 2));
        }

        [Fact]
        public void Check_plans_products_customers_suppliers_and_stock_and_names_what_a_bad_row_does_wrong()
        {
            // Prices mode, with the four rows below checked against Existing().
            ImpResult p = Check("name,barcode,price,cost,stock,expiry\n"
                + "Tea,6221234567891,12.5,,10,\n"                      // exists, same price, same stock
                + "Sugar,6221234567884,abc,-3,5,31/02/2026\n"          // three bad cells
                + "Milk,6221234567891,\"1,250\",,3,2026-01-01\n"       // a barcode the file already used
                + "Rice,,\"1,250\",,2,\n", "products", Existing(), ImpModes.Prices);
            // An empty Blocker means the file as a whole can be planned; problems in single rows
            // show up as issues instead.
            Assert.Equal("", p.Blocker);
            // Rows counts data rows only: four lines under the header.
            Assert.Equal(4, p.Rows);
            // The stock the sheet names for Tea is the stock Tea has: nothing to change.
            Assert.Contains("exists_same", Codes(p, 2));
            // Sugar's row shows the order issues are recorded in. Price "abc" is not_number, cost
            // -3 is negative and the day 31 in February is bad_date. Last comes no_price, because
            // the row has no usable price.
            Assert.Equal(new[] { "not_number", "negative", "bad_date", "no_price" }, Codes(p, 3));
            Assert.Contains("dup_barcode_file", Codes(p, 4));
            // One thousand two hundred and fifty, not one and a quarter.
            Assert.Equal(1250m, Rec(p, 5).Price);
            Assert.Equal(2, p.Add);
            // Rows with errors don't block the run; CanRun stays true.
            Assert.True(p.CanRun);
            // Summary needs a kind and a language and has to produce some text for them.
            Assert.False(string.IsNullOrEmpty(p.Summary("products", "en")));

            ImpResult c = Check("name,phone,balance\nAli,01001234567,100\nMona,0100,50\nSara,01112345678,-20\n", "customers", Existing(), ImpModes.Skip);
            Assert.Contains("exists_skipped", Codes(c, 2));
            Assert.Contains("bad_phone", Codes(c, 3));
            Assert.Contains("negative_balance", Codes(c, 4));
            Assert.Equal(new[] { 2, 1, 1, 50m }, new object[] { c.Add, c.Skip, c.Balances, c.Owed }.Select(Convert.ToDecimal).ToArray());

            ImpResult s = Check("supplier name,phone,balance\nNile Foods,,300\nDelta,01001234567,abc\n", "suppliers", Existing(), ImpModes.Skip);
            Assert.Equal(1, s.Add);
            Assert.Contains("not_number", Codes(s, 3));

            ImpResult k = Check("barcode,qty\n6221234567891,12\n999,5\n6221234567891,-1\n", "stock", Existing(), ImpModes.Skip);
            Assert.Equal("p1", Rec(k, 2).Target);
            Assert.Equal(12m, k.StockUnits);
            Assert.Contains("no_product", Codes(k, 3));
            Assert.Equal(new[] { "negative_stock", "dup_product_file" }, Codes(k, 4));

            // Without a column to find a product by, a stock file has no plan.
            Assert.Equal("no_key_column", Check("qty,cost\n1,2\n", "stock", Existing(), ImpModes.Skip).Blocker);
        }

        // ------------------------------------------------------------ 3. apply and undo

        [Fact]
        public void Apply_writes_the_checked_rows_and_undo_takes_them_back()
        {
            // An in-memory store that holds products, customers, credit entries and batches, so
            // applying and undoing can be checked directly.
            var store = new MemoryImpStore();
            store.Products.Add(new Product { Id = "p1", Name = "Tea", Barcode = "6221234567891", Price = 10m, Stock = 2 });
            ImpBook b = ImpReader.Read(Utf8("name,barcode,price,stock\nTea,6221234567891,12,5\nMilk,,7.5,3\n"), "p.csv", null);
            ImpSession s = ImpEngine.Start(b, "products", new ImpContext());
            // All mode lets a row that matches an existing product update it, so the Tea row
            // becomes an update.
            s.Options.Mode = ImpModes.All;
            ImpResult r = ImpEngine.Check(b, s, ImpExisting.FromLists(store.Products, null, null, null, null), new ImpContext());
            // Run needs the session and check result, the store, a user, a file name, a hash, a
            // language and a last argument passed as null. The hash comes from a separate read of
            // a one-byte file.
            ImpBatch batch = ImpApply.Run(s, r, store, "amr", "p.csv", ImpReader.Read(Utf8("x"), "x", null).Hash, "en", null);
            Assert.Equal(ImpBatch.Done, batch.Status);
            // The Tea row updates p1 and the Milk row adds a new product.
            Assert.Equal(new[] { 1, 1 }, new[] { batch.Added, batch.Updated });
            Product tea = store.Products.Single(p => p.Id == "p1");
            Product milk = store.Products.Single(p => p.Name == "Milk");
            // Tea now has price 12 and stock 5 from the file, and the new Milk has 7.5 and 3.
            Assert.Equal(new[] { 12m, 5m, 7.5m, 3m }, new[] { tea.Price, tea.Stock, milk.Price, milk.Stock });
            // The batch is saved in the store; Undo needs it there.
            Assert.Contains(store.Batches, x => x.Id == batch.Id);

            var people = new MemoryImpStore();
            ImpBook cb = ImpReader.Read(Utf8("name,phone,balance\nMona,01001234567,50\nHany,01112345678,\n"), "c.csv", null);
            ImpSession cs = ImpEngine.Start(cb, "customers", new ImpContext());
            // A null existing set means nothing to match, so both customers are new.
            ImpBatch cbatch = ImpApply.Run(cs, ImpEngine.Check(cb, cs, null, new ImpContext()), people, "amr", "c.csv", "", "en", null);
            Assert.Equal(2, people.Customers.Count);
            // Only the first row's balance of 50 becomes a credit entry; the blank balance on the
            // second row adds none.
            Assert.Equal(50m, people.Credit.Sum(e => e.Amount));

            Assert.True(ImpApply.Undo(batch, store, "amr", "en"));
            Assert.Equal(ImpBatch.Undone, batch.Status);
            // Undo removes the added product, and p1 is the only one left.
            Assert.Equal(new[] { "p1" }, store.Products.Select(p => p.Id).ToArray());
            // tea is the object fetched before the undo, so undo has to restore Price and Stock on
            // that same instance.
            Assert.Equal(new[] { 10m, 2m }, new[] { tea.Price, tea.Stock });
            // Hany goes. (Mona and her opening charge go only when the catalogue's opening note
            // carries the batch tag; no catalogue ships, so both are kept as touched.)
            Assert.True(ImpApply.Undo(cbatch, people, "amr", "en"));
            Assert.DoesNotContain(people.Customers, c => c.Name == "Hany");
            // Undone once is undone.
            Assert.False(ImpApply.Undo(batch, store, "amr", "en"));
        }

        // ------------------------------------------------------------ 4. templates

        [Fact]
        public void Templates_come_as_a_two_sheet_workbook_and_as_a_utf8_csv()
        {
            // The last argument to Build is passed as null in every call here.
            byte[] x = ImpTemplates.Build("products", "en", "xlsx", null);
            ImpBook b = ImpReader.Read(x, ImpTemplates.FileName("products", "xlsx"), null);
            Assert.Equal(new[] { "Products", "How to fill in" }, b.Sheets.Select(s => s.Name).ToArray());
            // The header row of the products sheet lists nine columns in this order.
            Assert.Equal(new[] { "Name", "Alternative name", "Barcode", "Category", "Price", "Cost", "Unit", "Stock", "Expiry date" }, b.Sheets[0].Rows[0]);
            // The sample row gives a value under the name, barcode, price and stock columns
            // (indexes 0, 2, 4 and 7).
            Assert.Equal(new[] { "Mineral water 600 ml", "6223000000014", "6", "48" },
                new[] { b.Sheets[0].Rows[1][0], b.Sheets[0].Rows[1][2], b.Sheets[0].Rows[1][4], b.Sheets[0].Rows[1][7] });
            Assert.Equal(new[] { "How to fill in this template" }, b.Sheets[1].Rows[0]);
            // The help sheet is a title row plus four more rows.
            Assert.Equal(5, b.Sheets[1].Rows.Count);
            Assert.Equal("template-customers.csv", ImpTemplates.FileName("customers", "csv"));

            // The Arabic locale changes the sample data but not the headers, which stay English.
            byte[] c = ImpTemplates.Build("customers", "ar", "csv", null);
            ImpBook cb = ImpReader.Read(c, "t.csv", null);
            // The csv template starts with a UTF-8 byte order mark, which the reader reports as
            // "utf-8-bom".
            Assert.Equal("utf-8-bom", cb.Encoding);
            // Three rows: the header and two sample customers.
            Assert.Equal(3, cb.Sheets[0].Rows.Count);
            Assert.Equal("أحمد علي", cb.Sheets[0].Rows[1][0]);
            // The sample opening balance sits in the fourth column, "Opening balance (customer
            // owes you)".
            Assert.Equal("250", cb.Sheets[0].Rows[1][3]);
            Assert.Equal(new[] { "Customer name", "Phone", "Email", "Opening balance (customer owes you)", "Tax number", "Address", "Note" }, cb.Sheets[0].Rows[0]);   // no Arabic table yet: English

            // Read back, every template maps each of its columns to the field it was written for.
            foreach (var kind in ImpKinds.All)
                foreach (var fmt in new[] { "xlsx", "csv" })
                {
                    ImpBook t = ImpReader.Read(ImpTemplates.Build(kind, "en", fmt, null), ImpTemplates.FileName(kind, fmt), null);
                    Assert.Equal(ImpTemplates.Columns(kind), ImpEngine.Start(t, kind, new ImpContext()).Mapping());
                }
            // The supplier template words its balance header the other way round from the customer
            // one.
            Assert.Equal("Opening balance (you owe the supplier)", ImpReader.Read(ImpTemplates.Build("suppliers", "en", "csv", null), "s.csv", null).Sheets[0].Rows[0][3]);
        }

        // ------------------------------------------------------------ 5. dropped product files

        [Fact]
        public void A_dropped_csv_or_xlsx_is_inspected_planned_and_applied_to_the_shop()
        {
            // The price "1,250" is quoted because it holds the separator. The Milk row has no
            // barcode.
            byte[] csv = Utf8("Name,Barcode,Price,Stock\nTea,6221234567891,\"1,250\",10\nMilk,,7,3\n");
            ImportFile f = ImportFiles.Inspect(csv, "p.csv");
            // A plain table that can be imported straight away, with no question to the user
            // first.
            Assert.Equal(ImportFileKind.Table, f.Kind);
            Assert.True(f.CanImport);
            Assert.False(f.AskFirst);
            // Count is the number of data rows; the header is not counted.
            Assert.Equal(2, f.Count);
            // Table cells are normalised when inspected: the quoted "1,250" comes back as "1250".
            Assert.Equal("1250", f.Table[1][2]);

            var x = new XlsxSheet("P");
            x.Add(true, "Name", "Price");
            x.Add(false, "Tea", 5m);
            string problem;
            // ReadRows returns every row, header included, so the two-row sheet gives 2.
            Assert.Equal(2, ImportFiles.ReadRows(Xlsx.Write(new[] { x }, false), out problem).Count);
            // On empty input ReadRows returns null and reports the reason through problem instead
            // of throwing.
            Assert.Null(ImportFiles.ReadRows(new byte[0], out problem));
            Assert.Equal("import_empty", problem);
            // Wrapper names the container the table came in.
            Assert.Equal("xlsx", ImportFiles.Inspect(Xlsx.Write(new[] { x }, false), "p.xlsx").Wrapper);
            // An old Arabic program's file, neither UTF-8 nor marked: read as Windows-1256.
            ImportFile ar = ImportFiles.Inspect(ImpText.EncodeCp1256("الاسم,السعر\nشاي,5\n"), "ar.csv");
            Assert.Equal(new[] { "شاي", "5" }, ar.Table[1]);
            // Empty bytes give the Empty kind; Inspect does not throw.
            Assert.Equal(ImportFileKind.Empty, ImportFiles.Inspect(new byte[0], "e.csv").Kind);

            // Host data is shared. Reset clears it here and again in finally, and the locale and
            // culture are saved so they can be put back.
            Host.Reset();
            string locale = L.Locale;
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                Host.Data.Products.Add(new Product { Id = "p1", Name = "Tea", Barcode = "6221234567891", Price = 10m, Stock = 2 });
                // Read builds a plan against Host.Data and writes nothing; Apply does the writing.
                ProductIO.Plan plan = ProductIO.Read(csv, "p.csv");
                Assert.Empty(plan.Errors);
                // Tea matches p1 by barcode and is an update; Milk is an add.
                Assert.Equal(new[] { 1, 1 }, new[] { plan.ToAdd, plan.ToUpdate });
                // Source records where the plan came from, as the "csv:" prefix plus the file
                // name.
                Assert.Equal("csv:p.csv", plan.Source);
                ProductIO.Apply(plan);
                Product tea = Host.Data.Products.Single(p => p.Id == "p1");
                // After Apply, p1 holds the file's 1250 price and stock 10.
                Assert.Equal(new[] { 1250m, 10m }, new[] { tea.Price, tea.Stock });
                Assert.Equal(7m, Host.Data.Products.Single(p => p.Name == "Milk").Price);
                // Build takes rows directly, header first. Without a name column it reports an
                // error instead of throwing.
                Assert.Contains("The file has no name column.", ProductIO.Build(new List<string[]> { new[] { "Price" }, new[] { "1" } }, null).Errors);

                // The shop exported: a variant after its parent, a cell holding the separator
                // quoted, headers in the UI's language; the file reads back as three updates.
                Host.Data.Products.Insert(0, new Product { Id = "v1", Name = "Tea - Big", Parent = "p1", Variant = "Big", Price = 15m, Description = "big, hot" });
                // Invariant culture makes prices print with a dot and two decimals, such as
                // "1250.00".
                System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                // English headers, so the header line can be compared with the key names.
                L.IsArabic = false;
                string[] lines = ProductIO.ExportText().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // The export's header line is the first BaseColumns keys, comma-joined.
                Assert.Equal(string.Join(",", ProductIO.Keys.Take(ProductIO.BaseColumns)), lines[0]);
                // Export order is parent, its variant, then Milk, whatever the list order, so
                // variants are written after their parent. A plain Split on ',' is enough for
                // indexes 2 and 3 because the quoted description comes later in the line.
                Assert.Equal(new[] { "Tea:1250.00", "Tea - Big:15.00", "Milk:7.00" }, lines.Skip(1).Select(x => x.Split(',')[2] + ":" + x.Split(',')[3]).ToArray());
                // The description holds a comma, so it is written quoted.
                Assert.Contains(",\"big, hot\",", lines[2]);
                ProductIO.Plan back = ProductIO.Read(Utf8(string.Join("\n", lines)), "back.csv");
                // The exported file reads back as three updates: every row matches an existing
                // product and none is added.
                Assert.Equal(new[] { 0, 3, 0 }, new[] { back.ToAdd, back.ToUpdate, back.Errors.Count });
                L.IsArabic = true;
                // With Arabic headers, GuessMap still maps each exported header back to its key.
                Assert.Equal(ProductIO.Keys.Take(ProductIO.BaseColumns), ProductIO.GuessMap(ProductIO.ExportText().Split('\n')[0].TrimEnd('\r').Split(',')));
            }
            finally { Host.Reset(); L.Locale = locale; System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        // ------------------------------------------------------------ 6. clock export files

        [Fact]
        public void Clock_exports_read_from_a_titled_csv_and_from_a_zk_attlog()
        {
            // A title line sits above the header. The data has two good punches, a row with no
            // employee code, a row with an unreadable time, and a repeat of the first punch.
            byte[] csv = Utf8("Company X attendance\nEmployee ID,First Name,Punch Time,Punch State,Verify Type,Terminal SN\n"
                + "7,Ali,2026-10-05 08:58:00,Check In,Fingerprint,ABC123\n7,Ali,2026-10-05 17:03:10,Check Out,Fingerprint,ABC123\n"
                + ",Nobody,2026-10-05 09:00,Check In,Face,ABC123\n8,Mona,yesterday,Check In,Face,ABC123\n"
                + "7,Ali,2026-10-05 08:58:00,Check In,Fingerprint,ABC123\n");
            ImpBook b = AttFiles.Read(csv, "t.csv");
            // The profile is detected from the header row alone, which is at index 1 under the
            // title.
            Assert.Equal("zk_biotime", AttFileProfiles.Detect(b.Sheets[0].Rows[1]).Id);
            AttFileSession s = AttFiles.Start(b);
            Assert.Equal(1, s.HeaderRow);
            // Roles gives one role per column, in column order.
            Assert.Equal(new[] { "code", "name", "when", "status", "verify", "device" }, s.Roles.ToArray());
            // The device, the time zone and the last string argument (passed empty for the second
            // file) are given for this parse.
            AttFileResult r = AttFiles.Parse(b, s, new AttDevice { Id = "d1" }, TimeZoneInfo.Utc, "2026-10-06T00:00:00Z");
            // DeviceTime keeps the time as text, seconds included.
            Assert.Equal(new[] { "2026-10-05 08:58:00", "2026-10-05 17:03:10" }, r.Punches.Select(p => p.DeviceTime).ToArray());
            // The "Check In" and "Check Out" texts map to RawPunch status values.
            Assert.Equal(new[] { RawPunch.CheckIn, RawPunch.CheckOut }, r.Punches.Select(p => p.Status).ToArray());
            // Serial comes from the terminal column of each row.
            Assert.Equal("ABC123", r.Punches[0].Serial);
            // Issues hold the missing code, then the unreadable time, in file order. The duplicate
            // row is counted, not listed.
            Assert.Equal(new[] { "att_fe_code", "att_fe_time" }, r.Issues.Select(i => i.Reason).ToArray());
            // The repeated first punch is dropped and counted once.
            Assert.Equal(1, r.Duplicates);

            // A tab-separated log with no header. Codes are padded with leading spaces and each
            // row has four more numeric fields.
            byte[] log = Encoding.ASCII.GetBytes("        1\t2026-10-05 08:01:02\t0\t1\t0\t0\n        2\t2026-10-05 08:03:00\t0\t15\t0\t0\n        1\t2026-10-05 17:00:59\t1\t1\t0\t0\n");
            ImpBook lb = AttFiles.Read(log, "1_attlog.dat");
            // The reader detects the tab separator even though the file name is not .csv.
            Assert.Equal('\t', lb.Separator);
            AttFileSession ls = AttFiles.Start(lb);
            Assert.Equal("zk_attlog", ls.ProfileId);
            // HeaderRow -1 means the file has no header row, and the profile gives the column
            // roles.
            Assert.Equal(-1, ls.HeaderRow);
            // A null device and an empty last argument are accepted.
            AttFileResult lr = AttFiles.Parse(lb, ls, null, TimeZoneInfo.Utc, "");
            // Codes come back trimmed of their padding.
            Assert.Equal(new[] { "1", "2", "1" }, lr.Punches.Select(p => p.Code).ToArray());
            // Codes counts punches per employee code: code "1" has two.
            Assert.Equal(2, lr.Codes["1"]);
        }

        // ------------------------------------------------------------ 7. supplier price lists

        [Fact]
        public void A_supplier_price_list_reads_from_csv_or_xlsx_and_marks_bad_rows()
        {
            PriceListResult r = SupplierPriceList.Read(Utf8("Nile Foods price list\nBarcode,Description,Price,Pack\n"
                + "6221234567891,Tea 100g,12.50,12\n6221234567891,Tea again,13,12\n1234,Bad code,5,1\n,No price,abc,1\n"));
            Assert.True(r.Ok);
            // Columns maps each role to the header text it was found under.
            Assert.Equal("Barcode", r.Columns["gtin"]);
            // The price 12.50 is stored as 1250 (hundredths) and the pack of 12 as 12000
            // (thousandths).
            Assert.Equal(new[] { 1250L, 12000L }, new[] { r.Rows[0].Price, r.Rows[0].PackQty });
            // An empty Error marks a good row. Rows with errors are still listed, so the file as a
            // whole stays Ok.
            Assert.Equal(new[] { "", "smi_err_dup", "smi_err_gtin", "smi_err_price" }, r.Rows.Select(x => x.Error).ToArray());

            var x = new XlsxSheet("L");
            x.Add(true, "EAN", "Item", "Cost");
            x.Add(false, "6221234567891", "Tea", 12.5m);
            // Other header words work too: "EAN" is read as the barcode and "Cost" as the price.
            PriceListResult rx = SupplierPriceList.Read(Xlsx.Write(new[] { x }, false));
            Assert.Equal(1250L, rx.Rows.Single().Price);
            // Headers with no known words give a Problem instead of rows.
            Assert.Equal("smi_no_header", SupplierPriceList.Read(Utf8("a,b\n1,2\n")).Problem);
        }

        // ------------------------------------------------------------ 8. spreadsheet exports

        [Fact]
        public void Exports_write_workbooks_that_read_back_with_numbers_bold_rows_and_direction()
        {
            // The title holds ":" and "/", which sheet names can't hold, and both sections share
            // the same title.
            var sec = new TaxSection { Key = "sales", Title = "Sales by rate: 14% / 0%", Columns = new[] { "Rate", "Net", "VAT" } };
            sec.Rows.Add(new object[] { "14%", 100m, 14m });
            sec.TotalRow = new object[] { "Total", 100m, 14m };
            var pairs = new TaxSection { Key = "k", Title = "Sales by rate: 14% / 0%", Pairs = true };
            pairs.Rows.Add(new object[] { "Receipts", 12L });
            // The true flag makes the sheets right-to-left.
            byte[] tax = TaxExport.Excel(new List<TaxSection> { sec, pairs }, "ضريبة يونيو", true);
            ImpBook t = ImpReader.Read(tax, "tax.xlsx", null);
            // Names Excel would refuse (":" "/", twice the same) are made legal and kept apart.
            Assert.Equal(2, t.Sheets.Select(x => x.Name).Distinct().Count());
            // Both names stay distinct after cleaning, and each is at most 31 characters with
            // neither character.
            Assert.All(t.Sheets, x => Assert.True(x.Name.Length <= 31 && x.Name.IndexOfAny(":/".ToCharArray()) < 0));
            // The total row reads back as text cells, with the decimals written as plain "100" and
            // "14".
            Assert.Equal(new[] { "Total", "100", "14" }, t.Sheets[0].Rows[4]);
            string sheet1 = Part(tax, "xl/worksheets/sheet1.xml");
            Assert.Contains("rightToLeft=\"1\"", sheet1);
            // The total row's cell has style 1 and a numeric <v> value, not a string, so it stays
            // a number in the sheet.
            Assert.Contains("<c r=\"B5\" s=\"1\"><v>100</v></c>", sheet1);      // a bold row, the number a number
            // The pairs section is written to the second sheet with a first column 60 wide.
            Assert.Contains("<col min=\"1\" max=\"1\" width=\"60\"", Part(tax, "xl/worksheets/sheet2.xml"));

            // false gives left-to-right. The "<&>" in a cell has to be escaped in the XML and
            // still read back as the same text.
            byte[] books = ZalteRio.Books.BooksExport.Excel("Trial balance", new List<object[]> { new object[] { "Account", "Debit" }, new object[] { "Sales <&>", 1200.75m } }, false);
            Assert.Equal(new[] { "Sales <&>", "1200.75" }, ImpReader.Read(books, "b.xlsx", null).Sheets[0].Rows[1]);
            Assert.DoesNotContain("rightToLeft", Part(books, "xl/worksheets/sheet1.xml"));

            // A cell that looks like a formula, and a negative int, go through the display report
            // writer.
            byte[] shown = DisplayReportExport.Write(new List<object[]> { new object[] { "Hour", "Sales" }, new object[] { "=SUM(A1)", -3 } },
                "xlsx", true, new DateTime(2026, 6, 1), new DateTime(2026, 6, 2));
            Assert.Equal(new[] { "=SUM(A1)", "-3" }, ImpReader.Read(shown, "d.xlsx", null).Sheets[0].Rows[1]);
            // No <f> element means the "=SUM(A1)" cell is stored as text and never runs as a
            // formula.
            Assert.DoesNotContain("<f>", Part(shown, "xl/worksheets/sheet1.xml"));   // text, never a formula

            // The byte order mark is dropped, and the quoted "x,1" stays one cell after conversion
            // to xlsx.
            byte[] conv = CsvFormatExport.Convert(Utf8("\uFEFFa,b\r\n\"x,1\",2\r\n"), "e.csv", "xlsx", false);
            Assert.Equal(new[] { "x,1", "2" }, ImpReader.Read(conv, "c.xlsx", null).Sheets[0].Rows[1]);

            // One voucher with a Cash debit and a Sales credit of 11400 each, so the voucher
            // balances.
            var j = new AccJournal { From = new DateTime(2026, 6, 1), To = new DateTime(2026, 6, 30), Receipts = 3 };
            var v = new AccVoucher { Day = new DateTime(2026, 6, 2), Number = "S-1" };
            v.Lines.Add(new AccLine { Bucket = AccBucket.Cash, Debit = 11400 });
            v.Lines.Add(new AccLine { Bucket = AccBucket.Sales, Credit = 11400 });
            j.Vouchers.Add(v);
            // Every format must produce some bytes; only xlsx is read back here.
            foreach (string format in AccExport.Formats)
            {
                AccFile f = AccExport.File(format, j, new AccMap(), new AccShop { Name = "Shop", Currency = "EGP" }, "en");
                Assert.NotEmpty(f.Bytes);
                if (format != AccExport.Xlsx) continue;
                ImpBook a = ImpReader.Read(f.Bytes, f.Name, null);
                Assert.Equal(3, a.Sheets.Count);
                // The journal sheet shows the 11400 debit as "114", so amounts are kept in
                // hundredths. The bucket name is in column 5 and the amount in column 8.
                Assert.Contains(a.Sheets[0].Rows, row => row.Length > 8 && row[5] == "Cash" && row[8] == "114");
            }
        }

        static string Part(byte[] xlsx, string name)
        {
            // Reads one part of the package as text. GetEntry returns null for a missing name, so
            // a wrong part name fails the test with an exception.
            using (var z = new ZipArchive(new MemoryStream(xlsx)))
            using (var r = new StreamReader(z.GetEntry(name).Open())) return r.ReadToEnd();
        }

        // ------------------------------------------------------------ cells

        [Fact]
        public void ImpText_reads_encodings_arabic_digits_number_shapes_and_dates()
        {
            string enc;
            // GetBytes adds no byte order mark, so UTF-16 little-endian has to be detected from
            // the bytes alone.
            Assert.Equal("name\tprice\nTea\t5\n", ImpText.Decode(Encoding.Unicode.GetBytes("name\tprice\nTea\t5\n"), out enc));
            Assert.Equal("utf-16le", enc);
            // Big-endian works the same way, and the Arabic-Indic digit stays as it is; Decode
            // does not turn it into a Western digit.
            Assert.Equal("شاي\t٥\n", ImpText.Decode(Encoding.BigEndianUnicode.GetBytes("شاي\t٥\n"), out enc));
            // Accented Latin letters in bytes that are not valid UTF-8 are read as Windows-1252.
            Assert.Equal("Café;Crème", ImpText.Decode(ImpText.EncodeCp1252("Café;Crème"), out enc));
            Assert.Equal("windows-1252", enc);
            decimal d;
            // Arabic-Indic digits and the Arabic decimal mark parse, and the currency text after
            // the number is ignored.
            Assert.True(ImpText.TryNumber("١٢٫٥٠ ج.م", ImpDecimal.Auto, out d) && d == 12.5m);
            // Parentheses mean a negative number, and the comma in it is grouping.
            Assert.True(ImpText.TryNumber("(1,234.50)", ImpDecimal.Auto, out d) && d == -1234.5m);
            // With a currency prefix, the dot is grouping and the comma is the decimal mark,
            // because the comma comes last.
            Assert.True(ImpText.TryNumber("EGP 1.234,56", ImpDecimal.Auto, out d) && d == 1234.56m);
            // A lone grouping comma is grouping unless the file's mark is a comma.
            Assert.True(ImpText.TryNumber("1,250", ImpDecimal.Point, out d) && d == 1250m);
            // With the mark set to a comma, the same text is 1.25.
            Assert.True(ImpText.TryNumber("1,250", ImpDecimal.Comma, out d) && d == 1.25m);
            // "1,5" and "2,25" can only be decimals with a comma, so Comma wins even though
            // "1,250" could be grouping.
            Assert.Equal(ImpDecimal.Comma, ImpText.DetectDecimal(new[] { "1,5", "2,25", "1,250" }));
            // 17 can't be a month, so the sample has to be day first.
            Assert.Equal(ImpDateOrder.DayFirst, ImpText.DetectDateOrder(new[] { "05/06/2026", "17/01/2026" }, ImpDateOrder.Auto));
            // One ambiguous sample can't decide the order, so Auto stays Auto.
            Assert.Equal(ImpDateOrder.Auto, ImpText.DetectDateOrder(new[] { "05/06/2026" }, ImpDateOrder.Auto));
            // Under Auto, an ambiguous slash date is read day first.
            Assert.Equal(new DateTime(2026, 6, 5), ImpText.ParseDate("05/06/2026", ImpDateOrder.Auto));
            // MonthFirst puts the 17 in the day slot.
            Assert.Equal(new DateTime(2026, 1, 17), ImpText.ParseDate("01/17/2026", ImpDateOrder.MonthFirst));
            // Year-first dates in Arabic-Indic digits parse under Auto.
            Assert.Equal(new DateTime(2026, 1, 17), ImpText.ParseDate("٢٠٢٦-٠١-١٧", ImpDateOrder.Auto));
            // A bare whole number also parses as a date.
            Assert.Equal(new DateTime(2025, 12, 9), ImpText.ParseDate("46000", ImpDateOrder.Auto));
            // A day that doesn't exist in the month returns DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, ImpText.ParseDate("31/02/2026", ImpDateOrder.Auto));
            // An upper-case month name holding a T is still a month; a mistyped year is no date.
            Assert.Equal(new DateTime(2026, 10, 17), ImpText.ParseDate("17-OCT-2026", ImpDateOrder.Auto));
            // A five-digit year returns MinValue.
            Assert.Equal(DateTime.MinValue, ImpText.ParseDate("17-Jan-20266", ImpDateOrder.Auto));
            string f = "=1+2", n = "-5";
            // A cell starting with "=" is stripped of that sign, and Defuse returns true.
            Assert.True(ImpText.Defuse(ref f));
            Assert.Equal("1+2", f);
            // A leading minus on a number is left alone, and Defuse returns false.
            Assert.False(ImpText.Defuse(ref n));
        }

        // ------------------------------------------------------------ legacy install

        [Fact]
        public void A_legacy_install_is_planned_then_written_matching_by_barcode_name_and_variant()
        {
            // A unique temp folder per run; it is deleted in finally along with the Host data.
            string dir = Path.Combine(Path.GetTempPath(), "legacy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Host.Reset();
            try
            {
                var shop = Host.Data.Products;
                // The shop: Tea with barcode "111", Coffee with no barcode, its Large variant, and
                // Juice.
                shop.Add(new Product { Id = "p1", Name = "Tea", Barcode = "111", Price = 10m, Stock = 2 });
                shop.Add(new Product { Id = "p2", Name = "Coffee", Price = 20m, Category = "Hot" });
                shop.Add(new Product { Id = "p2L", Name = "Coffee - Large", Parent = "p2", Variant = "Large", Price = 25m, Category = "Hot" });
                shop.Add(new Product { Id = "p3", Name = "Juice", Barcode = "333", Price = 5m });
                var src = new LegacySource { File = Path.Combine(dir, "items.dat"), Pictures = new Dictionary<string, byte[]> { { "cola.png", new byte[] { 1, 2, 3 } } },
                    Products = new List<Product> {
                        new Product { Id = "o1", Name = "Tea", Barcode = "111", Price = 12m, Cost = 8m, Stock = 10, Description = "Black" },
                        new Product { Id = "o2", Name = "coffee", Barcode = "222", Price = 20m },
                        new Product { Id = "o2L", Name = "Coffee Large", Parent = "o2", Variant = "Large", Price = 25m },
                        new Product { Id = "o2S", Name = "Coffee Small", Parent = "o2", Variant = "Small", Price = 15m, Barcode = "223" },
                        new Product { Id = "o3", Name = "Cola", Barcode = "444", Price = 7m, Stock = 5, Image = "cola.png", Modifiers = "bad" },
                        new Product { Id = "o5", Name = "Gone", Active = false, Price = 1m },
                        // The same code again: skipped, and its variant has no parent to go under.
                        new Product { Id = "o6", Name = "Water", Barcode = "444", Price = 7m },
                        new Product { Id = "o6B", Name = "Water Big", Parent = "o6", Variant = "Big", Price = 9m } } };
                // The four flags are passed as the test has them. Analyze only plans; nothing in
                // the shop changes until Apply.
                LegacyPlan plan = LegacyPlan.Analyze(src, src.Products, true, true, true, false);
                // Adds are the Small variant and Cola. Updates are Tea and the lower-case coffee,
                // which brings a barcode. The Large variant matches and is Same. The second "444"
                // row is skipped, and the inactive row and the variant under the skipped row are
                // in no count.
                Assert.Equal(new[] { 2, 2, 1, 1 }, new[] { plan.ToAdd, plan.ToUpdate, plan.Same, plan.Skipped });
                // Tea matches by barcode. "coffee" matches Coffee by name without regard to case.
                // "Coffee Large" matches the shop's variant through its parent and its variant
                // name.
                Assert.Equal(new[] { "p1", "p2", "p2L" }, new[] { "o1", "o2", "o2L" }.Select(id => plan.MatchOf(id).Id).ToArray());
                string media = Path.Combine(dir, "media");
                // CopyImage is run by Apply for each picture it keeps. It writes the bytes under
                // media and returns the path stored on the product.
                plan.CopyImage = img => { Directory.CreateDirectory(media); File.WriteAllBytes(Path.Combine(media, img), src.Pictures[img]); return "media/" + img; };
                LegacyPlan.Apply(plan);
                // Saves is 1, so all changes go to the data in one save.
                Assert.Equal(new[] { 2, 2, 1 }, new[] { plan.Added, plan.Updated, ((MemoryData)Host.Data).Saves });
                // Updated rows keep the shop's id and name. The new Small variant is named "parent
                // - variant" and placed after its parent's group, before Juice, while Cola goes at
                // the end.
                Assert.Equal(new[] { "p1:Tea:12:8:10:Black:111", "p2:Coffee:20:0:0::222", "p2L:Coffee - Large:25:0:0::", "o2S:Coffee - Small:15:0:0::223", "p3:Juice:5:0:0::333", "o3:Cola:7:0:5::444" },
                    shop.Select(p => string.Join(":", p.Id, p.Name, p.Price.ToString("0"), p.Cost.ToString("0"), p.Stock.ToString("0"), p.Description, p.Barcode)).ToArray());
                Product cola = shop.Single(p => p.Id == "o3");
                // The new variant takes its parent's category. A new product with no category gets
                // "General". The bad modifiers value is cleared, and the image becomes the path
                // CopyImage returned.
                Assert.Equal(new[] { "Hot", "General", "", "media/cola.png" }, new[] { shop.Single(p => p.Id == "o2S").Category, cola.Category, cola.Modifiers, cola.Image });
                Assert.True(File.Exists(Path.Combine(media, "cola.png")));
                // A stock change is logged as a movement with its delta and the stock after it.
                // Tea goes from 2 to 10, a delta of 8; new Cola goes from 0 to 5. Ref is "legacy:"
                // plus the folder of the source file.
                Assert.Equal(new[] { "p1 8 10 legacy:" + dir, "o3 5 5 legacy:" + dir }, ((MemoryStock)Host.Stock).Movements.Select(m => m.ProductId + " " + m.Delta.ToString("0") + " " + m.After.ToString("0") + " " + m.Ref).ToArray());
                // Run again with nothing new to add: every row now matches and nothing would change.
                LegacyPlan again = LegacyPlan.Analyze(src, src.Products, true, false, false, false);
                // With different flags, all six counted rows are Same, and nothing is added or
                // updated.
                Assert.Equal(new[] { 0, 0, 6 }, new[] { again.ToAdd, again.ToUpdate, again.Same });
            }
            finally { Host.Reset(); Directory.Delete(dir, true); }
        }

        // ------------------------------------------------------------ backups and the cloud move

        [Fact]
        public void A_cloud_move_file_checks_unpacks_with_its_own_info_and_inspects_as_a_backup()
        {
            string root = Path.Combine(Path.GetTempPath(), "impmove" + Guid.NewGuid().ToString("N"));
            try
            {
                // The data folder, sales grouped by month, and images, set out the way Write reads
                // them.
                string data = Path.Combine(root, "data"), sales = Path.Combine(root, "sales"), imgs = Path.Combine(root, "images");
                Directory.CreateDirectory(data); Directory.CreateDirectory(Path.Combine(sales, "2026-06")); Directory.CreateDirectory(imgs);
                File.WriteAllText(Path.Combine(data, "products.txt"), Tsv.ProductsText(new List<Product> {
                    new Product { Id = "p1", Name = "Tea", Price = 5, Image = "tea.jpg" }, new Product { Id = "p2", Name = "Milk", Price = 7, Image = "none.jpg" } }));
                File.WriteAllText(Path.Combine(data, "settings.txt"), "smtp_pass=secret\n");
                File.WriteAllText(Path.Combine(sales, "2026-06", "2026-06-10.tsv"), "1\t2026-06-10 10:00:00\n");
                // This day's file falls before the cutoff date given to Write, so it is not
                // packed.
                File.WriteAllText(Path.Combine(sales, "2026-06", "2025-01-01.tsv"), "too old\n");
                File.WriteAllBytes(Path.Combine(imgs, "tea.jpg"), new byte[] { 1, 2, 3, 4 });
                var ms = new MemoryStream();
                MoveResult m = CloudMove.Write(ms, new MoveHeader { Time = new DateTime(2026, 6, 11, 9, 0, 0), Code = "C1", Shop = "Corner\tShop", Version = "desk 5" },
                    data, sales, null, imgs, "smtp_pass=***\n", "BRAND\tX\r\nTIME\t2026-06-11\r\n", new DateTime(2026, 6, 11), (b, side, q) => b, null);
                // Two products, one picture packed and one picture missing.
                Assert.Equal(new[] { 2, 1, 1 }, new[] { m.Products, m.Pictures, m.PicturesMissing });
                byte[] raw = ms.ToArray();
                // Bytes reports exactly what was written to the stream.
                Assert.Equal(m.Bytes, raw.Length);
                // The file name is built from the shop name and the day, and always ends in the
                // pack's extension.
                Assert.EndsWith(".pmbak", CloudMove.FileName(" My/Shop. ", new DateTime(2026, 6, 11)));

                BackupFileInfo info = BackupFile.Check(new MemoryStream(raw));
                // Check reads only the header. The tab in the shop name comes back as a space.
                Assert.Equal(new object[] { "Corner Shop", 5, 1, 1, true }, new object[] { info.Shop, info.Files, info.SalesDays, info.Pictures, info.HasProducts });
                string un = Path.Combine(root, "un");
                BackupFile.Unpack(raw, un);
                // The listing the move carried is the one the unpacked folder keeps.
                Assert.Equal("BRAND\tX\r\nTIME\t2026-06-11\r\n", File.ReadAllText(Path.Combine(un, BackupFile.InfoName)));
                // settings.txt holds the text passed to Write, not the file from the data folder.
                Assert.Equal("smtp_pass=***\n", File.ReadAllText(Path.Combine(un, "settings.txt")));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(Path.Combine(un, "images", "tea.jpg")));

                ImportFile f = ImportFiles.Inspect(raw, "x.pmbak");
                // Count is the two products. AskFirst is set because a backup replaces data.
                Assert.Equal(new object[] { ImportFileKind.Backup, 2, 1, true }, new object[] { f.Kind, f.Count, f.Pictures.Count, f.AskFirst });

                // A name climbing out of the target folder is refused with its own key.
                Assert.Equal("rf_bad_name", Assert.Throws<BackupFileException>(() =>
                    BackupFile.Unpack(Utf8("SolsaTec backup 1\n--- FILE ../evil 3\nabc\n"), Path.Combine(root, "bad"))).Key);
                // A pack holding only an image has no data to restore.
                Assert.Equal("rf_no_data", Assert.Throws<BackupFileException>(() =>
                    BackupFile.Unpack(Utf8("SolsaTec backup 1\n--- FILE images/a.png 3\nabc\n"), Path.Combine(root, "bad2"))).Key);
                // On refusal the target folder is left uncreated.
                Assert.False(Directory.Exists(Path.Combine(root, "bad2")));
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        // ------------------------------------------------------------ settings pack

        [Fact]
        public void A_settings_pack_round_trips_and_its_plan_keeps_secrets_hardware_and_licence_out()
        {
            // Only these four groups are chosen, so settings outside them are skipped with reason
            // "group".
            var pk = new SettingsMove.Package { Id = "x1", Target = "PM-ABCD-EFGH-JKMN", SourceShop = "Shop A",
                Groups = { SettingsMove.Shop, SettingsMove.Receipt, SettingsMove.Products, SettingsMove.Features } };
            foreach (var kv in new[] { "shop_name=Corner", "printer=EPSON", "license_key=AAA", "vat_percent=14", "kitchen_enabled=1", "receipt_footer=***" })
                pk.Settings.Add(new KeyValuePair<string, string>(kv.Split('=')[0], kv.Split('=')[1]));
            pk.ProductsText = Tsv.ProductsText(new List<Product> { new Product { Id = "a", Name = "Tea", Price = 5, Barcode = "6221234567891" }, new Product { Id = "b", Name = "New", Price = 3 } });
            // Build and Parse round-trip: all six settings come back.
            SettingsMove.Package back = SettingsMove.Parse(SettingsMove.Build(pk));
            Assert.Equal(6, back.Settings.Count);
            SettingsMove.Plan plan = SettingsMove.MakePlan(back, LicenseTier.Base);
            // Under the Base tier only shop_name is applied.
            Assert.Equal(new[] { "shop_name" }, plan.Set.Select(k => k.Key).ToArray());
            // printer is hardware and the licence key is never moved. vat_percent is outside the
            // chosen groups, the kitchen flag needs a higher tier, and "***" is a masked value.
            Assert.Equal(new[] { "hardware", "never", "group", "tier", "masked" },
                new[] { "printer", "license_key", "vat_percent", "kitchen_enabled", "receipt_footer" }.Select(plan.SkipReason).ToArray());
            List<string> added, updated;
            // Products match by barcode. The existing "z" keeps its id and takes the pack's price;
            // "b" is new and added.
            List<Product> merged = SettingsMove.MergeProducts(new List<Product> { new Product { Id = "z", Name = "Tea", Price = 4, Barcode = "6221234567891" } },
                plan.Products, out added, out updated);
            Assert.Equal(new[] { "z:5", "b:3" }, merged.Select(p => p.Id + ":" + p.Price.ToString("0")).ToArray());
            // JSON with an unknown format value throws FormatException.
            Assert.Throws<FormatException>(() => SettingsMove.Parse(Utf8("{\"format\":\"x\"}")));
            // The byte order mark is dropped. A masked value is replaced by the value held in the
            // dictionary, and every line ends in CRLF.
            Assert.Equal("smtp_pass=s3\r\nshop_name=A\r\n", RestoreRules.SettingsText(new[] { "\uFEFFsmtp_pass=***", "shop_name=A" },
                new Dictionary<string, string> { { "smtp_pass", "s3" } }));
            // Spaces round the equals sign leave the mask a mask.
            Assert.Equal("smtp_pass=s3\r\n", RestoreRules.SettingsText(new[] { "smtp_pass = ***" },
                new Dictionary<string, string> { { "smtp_pass", "s3" } }));
        }

        // ------------------------------------------------------------ catalogue

        [Fact]
        public void A_catalogue_pack_opens_with_its_key_only()
        {
            // Each pack is locked to the key it was written with.
            byte[] key = CatalogPack.NewKey();
            var ms = new MemoryStream();
            CatalogPack.Write(ms, new List<CatalogPack.Entry> {
                new CatalogPack.Entry { Barcode = "6221234567891", Name = "Tea", Category = "Beverages", Jpeg = new byte[] { 0xFF, 0xD8, 1, 2 } },
                new CatalogPack.Entry { Barcode = "6221234567884", Name = "Sugar" } }, "v7", new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc), key, 256);
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, ms.ToArray());
                // PeekVersion reads the version without the key.
                Assert.Equal("v7", CatalogPack.PeekVersion(path));
                CatalogPack pack = CatalogPack.Open(path, key);
                Assert.Equal(new[] { 2, 1 }, new[] { pack.Items.Count, pack.PictureCount });
                // ByBarcode gives the entry to pass to Picture, which returns the stored bytes
                // unchanged.
                Assert.Equal(new byte[] { 0xFF, 0xD8, 1, 2 }, pack.Picture(pack.ByBarcode["6221234567891"]));
                // A fresh key fails with Reason "key".
                Assert.Equal("key", Assert.Throws<CatalogPack.Refused>(() => CatalogPack.Open(path, CatalogPack.NewKey())).Reason);
                string wrapped = CatalogKeys.Wrap(key, "MACHINE1", "v7");
                // Wrap binds the key to a machine id and version; unwrapping with the same pair
                // gives the key back.
                Assert.Equal(key, CatalogKeys.Unwrap(wrapped, "MACHINE1", "v7"));
                // Another machine unwraps another key, which the pack refuses.
                Assert.Throws<CatalogPack.Refused>(() => CatalogPack.Open(path, CatalogKeys.Unwrap(wrapped, "MACHINE2", "v7")));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Catalogue_answers_name_their_state_and_a_refused_upload_is_retried_once()
        {
            // Code 200 with an empty body is Ok.
            Assert.True(CatalogReach.FromHttp(200, "", 0).Ok);
            // 403 with reason "share" means uploads are not allowed.
            Assert.Equal(CatalogState.NoUpload, CatalogReach.FromHttp(403, "{\"reason\":\"share\"}", 0).State);
            // 429 is Busy; the third argument is passed as 30 here.
            Assert.Equal(CatalogState.Busy, CatalogReach.FromHttp(429, "{\"error\":\"rate limited\"}", 30).State);
            Assert.Equal(CatalogState.NotReady, CatalogReach.FromHttp(503, "{\"error\":\"pack\"}", 0).State);
            // An unknown status keeps "HTTP " plus the number as its code.
            Assert.Equal("HTTP 500", CatalogReach.FromHttp(500, "", 0).Code);
            // The "trial_ended" reason can't be fixed by retrying.
            Assert.False(CatalogReach.FromHttp(403, "{\"reason\":\"trial_ended\"}", 0).CanRetry);
            // No answer at all: offline when the network is down or the OS says no internet, and a
            // name that did not resolve unless the OS says the internet is there; else unreachable.
            Assert.Equal(new[] { CatalogState.Offline, CatalogState.Offline, CatalogState.Offline, CatalogState.Unreachable, CatalogState.Unreachable },
                new[] { CatalogReach.FromFailure(NetFailure.Timeout, false, true), CatalogReach.FromFailure(NetFailure.Connect, true, false),
                    CatalogReach.FromFailure(NetFailure.NameResolution, true, null), CatalogReach.FromFailure(NetFailure.NameResolution, true, true),
                    CatalogReach.FromFailure(NetFailure.Timeout, true, null) }.Select(x => x.State).ToArray());
            // A failed secure connection is unreachable and can be retried. Code keeps the
            // failure's name.
            CatalogAnswer down = CatalogReach.FromFailure(NetFailure.Secure, true, null);
            Assert.Equal(("Secure", "catr_unreachable", true), (down.Code, down.Key, down.CanRetry));
            int calls = 0;
            // The first call answers "share" and the second answers 200. The callback reports
            // success with an empty error, so GetWithRetry retries exactly once and returns the
            // second answer.
            CatalogAnswer a = CatalogReach.GetWithRetry(() => ++calls == 1 ? CatalogReach.FromHttp(403, "{\"reason\":\"share\"}", 0) : CatalogReach.FromHttp(200, "", 0),
                true, (out string err) => { err = ""; return true; }, null, null);
            Assert.True(a.Ok);
            Assert.Equal(2, calls);
        }

        [Fact]
        public void Catalogue_suggestions_offer_what_the_catalogue_knows_better()
        {
            // Picture 0 marks the first item as having a picture; the second item has none.
            var idx = new CatalogUpdates.Index(new[] {
                new CatalogItem { Barcode = "6221234567891", Name = "Tea Lipton 100g", Category = "Beverages", Picture = 0 },
                new CatalogItem { Barcode = "6221234567884", Name = "Sugar 1kg" } });
            // p1 matches by barcode. p2 has no barcode and matches by exact name.
            var mine = new List<CatalogUpdates.Mine> { new CatalogUpdates.Mine { Id = "p1", Name = "tea", Barcode = "6221234567891" }, new CatalogUpdates.Mine { Id = "p2", Name = "Sugar 1kg" } };
            List<CatalogUpdates.Suggestion> s = CatalogUpdates.Compute(mine, idx, new CatalogUpdates.Options { Language = "en" });
            // For p1 the catalogue offers a better name, a picture and a category, in that order.
            Assert.Equal(new[] { "name", "picture", "category" }, s[0].Changes.Select(c => c.Field).ToArray());
            // The category offer is made but off by default.
            Assert.False(s[0].Get("category").On);
            // A product matched by name is offered the catalogue's barcode.
            Assert.Equal("6221234567884", s[1].Get("barcode").New);
            // Resolve applies the chosen changes to the product; SelectAll chooses every offer in
            // the suggestion.
            CatalogUpdates.Result r = CatalogUpdates.Resolve(mine[0], s[0], CatalogUpdates.SelectAll(s[0]));
            Assert.Equal("Tea Lipton 100g", r.Name);
            // A dismissed offer is not made again.
            var again = CatalogUpdates.Compute(mine, idx, new CatalogUpdates.Options { Language = "en", Dismissed = CatalogUpdates.DismissKeys(mine[0], s[0], new[] { "name" }) });
            Assert.Null(again[0].Get("name"));
        }

        // ------------------------------------------------------------ report tables and data files

        [Fact]
        public void Report_tables_parse_and_convert_and_the_shops_data_files_round_trip()
        {
            // The byte order mark is dropped, a doubled quote becomes one, and a quoted line break
            // stays in the cell. Trailing empty cells are kept.
            Assert.Equal(new[] { new[] { "a", "b\"c", "d\ne" }, new[] { "x", "", "" } }, ExportCsvRows.Parse("\uFEFFa,\"b\"\"c\",\"d\ne\"\r\nx,,\r\n"));
            // A cell starting with "=" gets a leading quote so it won't run as a formula.
            Assert.Equal("'=HYPERLINK()", CsvSafe.Cell("=HYPERLINK()"));
            // A negative number is not prefixed.
            Assert.Equal("-12.5", CsvSafe.Cell("-12.5"));
            // Restore takes the added quote off again.
            Assert.Equal("=x", CsvSafe.Restore("'=x"));
            // The JSON export puts the table under "rows" as arrays of text cells.
            Assert.Contains("\"rows\":[[\"a\",\"1\"]]", Encoding.UTF8.GetString(CsvFormatExport.Convert(Utf8("a,1\r\n"), "e.csv", "json", false)));
            // This call, with an empty table and an upper-case format name, throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => DisplayReportExport.Write(new List<object[]>(), "XLSX", false, new DateTime(2026, 1, 1), new DateTime(2026, 1, 2)));

            string users = Tsv.UsersText(new List<User> { new User { Id = "u1", Name = "Amr", Role = "admin", Active = true, Perms = "refund" } });
            // Lines that aren't user records parse as null, so exactly one user comes back.
            User u = users.Split('\n').Select(Tsv.ParseUserLine).Single(x => x != null);
            Assert.Equal(new[] { "u1", "Amr", "admin", "refund" }, new[] { u.Id, u.Name, u.Role, u.Perms });
            string customers = Tsv.CustomersText(new List<Customer> { new Customer { Id = "c1", Name = "Mona\tX", Phone = "0100", TaxNo = "T9" } });
            Customer c = customers.Split('\n').Select(Tsv.ParseCustomerLine).Single(x => x != null);
            // A tab in a name would break the tab-separated line, so it is written as a space.
            Assert.Equal(new[] { "c1", "Mona X", "0100", "T9" }, new[] { c.Id, c.Name, c.Phone, c.TaxNo });
            Supplier s = Tsv.SuppliersText(new List<Supplier> { new Supplier { Id = "s1", Name = "Nile", Phone = "02" } }).Split('\n').Select(Tsv.ParseSupplierLine).Single(x => x != null);
            Assert.Equal("Nile", s.Name);
            List<Product> p = Tsv.ParseProducts(Tsv.ProductsText(new List<Product> {
                new Product { Id = "a", Name = "Tea", Price = 5.5m, Stock = 3, Category = "Beverages" },
                new Product { Id = "v", Name = "Tea Big", Parent = "a", Variant = "Big", Price = 9 } }).Split('\n'));
            // Price comes back with two decimals and stock as a whole number, even for the variant
            // that had no stock set.
            Assert.Equal(new[] { "a:Tea:5.50:3", "v:Tea Big:9.00:0" }, p.Select(x => x.Id + ":" + x.Name + ":" + x.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ":" + x.Stock.ToString("0")).ToArray());
            // The parent link survives the round trip; a base product has an empty parent.
            Assert.Equal(new[] { "", "a" }, p.Select(x => x.Parent).ToArray());
        }
    }
}
