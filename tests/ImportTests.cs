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
        static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }

        static byte[] Book(params XlsxSheet[] sheets) { return Xlsx.Write(sheets, false); }

        static XlsxSheet Sheet(string name, params object[][] rows)
        {
            var s = new XlsxSheet(name);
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
            ImpBook b = ImpReader.Read(x, "items.xlsx", ImpLimits.Default);
            Assert.Equal("xlsx", b.Format);
            Assert.Equal(new[] { "Notes", "Items" }, b.Sheets.Select(s => s.Name).ToArray());
            ImpSession s1 = ImpEngine.Start(b, "", new ImpContext());
            Assert.Equal("products", s1.Kind);
            Assert.Equal(1, s1.Sheet);
            Assert.Equal(2, s1.HeaderRow);
            Assert.Equal(new[] { "name", "barcode", "price", "stock" }, s1.Mapping());
            Assert.Equal(new[] { "12.5", "30" }, s1.Columns[2].Samples.ToArray());

            // The same kind of list from an old Arabic Windows program: CP1256 bytes, semicolons.
            byte[] csv = ImpText.EncodeCp1256("اسم الصنف;الباركود;سعر البيع\r\nشاي;6221234567891;12,5\r\nسكر;6221234567884;30\r\n");
            ImpBook c = ImpReader.Read(csv, "old.csv", ImpLimits.Default);
            Assert.Equal("windows-1256", c.Encoding);
            Assert.Equal(';', c.Separator);
            int row, rows, score;
            ImpEngine.FindHeader(c.Sheets[0], "products", out row, out rows, out score);
            Assert.Equal(0, row);
            Assert.True(score >= 30);
            ImpSession s2 = ImpEngine.Start(c, "products", new ImpContext { Locale = "ar" });
            Assert.Equal(new[] { "name", "barcode", "price" }, s2.Mapping());
            Assert.Equal("شاي", s2.Columns[0].Samples[0]);
        }

        [Fact]
        public void Reader_refuses_files_past_its_limits_and_empty_ones_with_its_own_codes()
        {
            Func<Action, string> code = a => Assert.Throws<ImpFileException>(a).Code;
            Assert.Equal("empty", code(() => ImpReader.Read(new byte[0], "a.csv", null)));
            Assert.Equal("empty", code(() => ImpReader.Read(Utf8("\uFEFF \r\n ;; \r\n"), "a.csv", null)));
            Assert.Equal("too_large", code(() => ImpReader.Read(new byte[2001], "a.csv", new ImpLimits { MaxFileBytes = 2000 })));
            Assert.Equal("too_many_columns", code(() => ImpReader.Read(Utf8("a,b,c,d\n1,2,3,4\n"), "a.csv", new ImpLimits { MaxColumns = 3 })));
            Assert.Equal("old_excel", code(() => ImpReader.Read(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0 }, "a.xls", null)));
            Assert.Equal("damaged", code(() => ImpReader.Read(new byte[] { 0x50, 0x4B, 3, 4, 9, 9, 9 }, "a.xlsx", null)));

            // A sheet of zeros packs small and unpacks big: refused by ratio, or by total size.
            var bomb = new XlsxSheet("S");
            for (int i = 0; i < 4000; i++) bomb.Add(false, 0, 0, 0, 0, 0, 0, 0, 0);
            byte[] big = Xlsx.Write(new[] { bomb }, false);
            Assert.Equal("zip_ratio", code(() => ImpReader.Read(big, "z.xlsx", new ImpLimits { MaxRatio = 5 })));
            Assert.Equal("unpacked_too_large", code(() => ImpReader.Read(big, "z.xlsx", new ImpLimits { MaxUnpackedBytes = 10000 })));

            // Rows past the limit are cut, and the sheet says so; the check repeats it.
            ImpBook cut = ImpReader.Read(Utf8("name,price\nA,1\nB,2\nC,3\n"), "a.csv", new ImpLimits { MaxRows = 3 });
            Assert.True(cut.Sheets[0].Truncated);
            Assert.Equal(3, cut.Sheets[0].Rows.Count);
            // Sheets past MaxSheets are not walked.
            ImpBook two = ImpReader.Read(Book(Sheet("A", new object[] { "x" }), Sheet("B", new object[] { "y" })), "b.xlsx", new ImpLimits { MaxSheets = 1 });
            Assert.Single(two.Sheets);
        }

        // ------------------------------------------------------------ 2. dry-run

        static ImpResult Check(string csv, string kind, ImpExisting ex, string mode)
        {
            ImpBook b = ImpReader.Read(Utf8(csv), kind + ".csv", null);
            ImpSession s = ImpEngine.Start(b, kind, new ImpContext());
            s.Options.Mode = mode;
            return ImpEngine.Check(b, s, ex, new ImpContext { Today = new DateTime(2026, 6, 1) });
        }

        static ImpExisting Existing()
        {
            return ImpExisting.FromLists(
                new List<Product> { new Product { Id = "p1", Name = "Tea", Barcode = "6221234567891", Price = 12.5m, Stock = 10 } },
                new List<Customer> { new Customer { Id = "c1", Name = "Ali", Phone = "01001234567" } },
                new List<Supplier> { new Supplier { Id = "s1", Name = "Nile Foods" } }, null, null);
        }

        static string[] Codes(ImpResult r, int line) { return r.Issues.Where(i => i.Row == line).Select(i => i.Code).ToArray(); }

        [Fact]
        public void Check_plans_products_customers_suppliers_and_stock_and_names_what_a_bad_row_does_wrong()
        {
            ImpResult p = Check("name,barcode,price,cost,stock,expiry\n"
                + "Tea,6221234567891,12.5,,10,\n"                      // exists, same price, same stock
                + "Sugar,6221234567884,abc,-3,5,31/02/2026\n"          // three bad cells
                + "Milk,6221234567891,\"1,250\",,3,2026-01-01\n"       // a barcode the file already used
                + "Rice,,\"1,250\",,2,\n", "products", Existing(), ImpModes.Prices);
            Assert.Equal("", p.Blocker);
            Assert.Equal(4, p.Rows);
            // The stock the sheet names for Tea is the stock Tea has: nothing to change.
            Assert.Contains("exists_same", Codes(p, 2));
            Assert.Equal(new[] { "not_number", "negative", "bad_date", "no_price" }, Codes(p, 3));
            Assert.Contains("dup_barcode_file", Codes(p, 4));
            // One thousand two hundred and fifty, not one and a quarter.
            Assert.Equal(1250m, Rec(p, 5).Price);
            Assert.Equal(2, p.Add);
            Assert.True(p.CanRun);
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
            var store = new MemoryImpStore();
            store.Products.Add(new Product { Id = "p1", Name = "Tea", Barcode = "6221234567891", Price = 10m, Stock = 2 });
            ImpBook b = ImpReader.Read(Utf8("name,barcode,price,stock\nTea,6221234567891,12,5\nMilk,,7.5,3\n"), "p.csv", null);
            ImpSession s = ImpEngine.Start(b, "products", new ImpContext());
            s.Options.Mode = ImpModes.All;
            ImpResult r = ImpEngine.Check(b, s, ImpExisting.FromLists(store.Products, null, null, null, null), new ImpContext());
            ImpBatch batch = ImpApply.Run(s, r, store, "amr", "p.csv", ImpReader.Read(Utf8("x"), "x", null).Hash, "en", null);
            Assert.Equal(ImpBatch.Done, batch.Status);
            Assert.Equal(new[] { 1, 1 }, new[] { batch.Added, batch.Updated });
            Product tea = store.Products.Single(p => p.Id == "p1");
            Product milk = store.Products.Single(p => p.Name == "Milk");
            Assert.Equal(new[] { 12m, 5m, 7.5m, 3m }, new[] { tea.Price, tea.Stock, milk.Price, milk.Stock });
            Assert.Contains(store.Batches, x => x.Id == batch.Id);

            var people = new MemoryImpStore();
            ImpBook cb = ImpReader.Read(Utf8("name,phone,balance\nMona,01001234567,50\nHany,01112345678,\n"), "c.csv", null);
            ImpSession cs = ImpEngine.Start(cb, "customers", new ImpContext());
            ImpBatch cbatch = ImpApply.Run(cs, ImpEngine.Check(cb, cs, null, new ImpContext()), people, "amr", "c.csv", "", "en", null);
            Assert.Equal(2, people.Customers.Count);
            Assert.Equal(50m, people.Credit.Sum(e => e.Amount));

            Assert.True(ImpApply.Undo(batch, store, "amr", "en"));
            Assert.Equal(ImpBatch.Undone, batch.Status);
            Assert.Equal(new[] { "p1" }, store.Products.Select(p => p.Id).ToArray());
            Assert.Equal(new[] { 10m, 2m }, new[] { tea.Price, tea.Stock });
            // Hany goes. (Mona and her opening charge go only when the catalogue's opening note
            // carries the batch tag; no catalogue ships, so both are kept as touched.)
            Assert.True(ImpApply.Undo(cbatch, people, "amr", "en"));
            Assert.DoesNotContain(people.Customers, c => c.Name == "Hany");
            // Undone once is undone.
            Assert.False(ImpApply.Undo(batch, store, "amr", "en"));
        }
    }
}
