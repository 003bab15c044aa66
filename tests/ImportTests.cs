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
                    new object[] { "Tea", "6221234567890", 12.5m, 10 },
                    new object[] { "Sugar", "6221234567891", 30m, 4 }));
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
            byte[] csv = ImpText.EncodeCp1256("اسم الصنف;الباركود;سعر البيع\r\nشاي;6221234567890;12,5\r\nسكر;6221234567891;30\r\n");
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
    }
}
