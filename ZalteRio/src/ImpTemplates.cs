using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The fillable spreadsheet offered as a download on the import page. Two sheets,
    /// because one sheet with clever conditional prose is the thing a cashier gets wrong:
    /// the data sheet holds nothing but a header row and example lines they can overwrite,
    /// and the guidance sits on a second sheet they are never asked to fill in by mistake.
    ///
    /// This is NOT an invoice template. It is tailored to ZalteRio's own screens, columns
    /// and validation.
    ///
    /// csv stays a download rather than being retired: it is the interchange copy and the
    /// last resort for a plain-text editor.
    /// </summary>
    public static class ImpTemplates
    {
        // Headers for one kind, in the order the pages take fields.
        public static string[] Columns(string kind)
        {
            if (kind == "customers") return new[] { "name", "phone", "email", "balance", "taxno", "address", "note" };
            if (kind == "suppliers") return new[] { "name", "phone", "email", "balance", "taxno", "address", "note" };
            if (kind == "stock") return new[] { "barcode", "name", "stock", "cost", "expiry" };
            return new[] { "name", "altname", "barcode", "category", "price", "cost", "unit", "stock", "expiry" };
        }

        // Two example rows per kind, in the chrome's language and with phone numbers
        // shaped like the shop country's.
        static object[] Example(string kind, int n, CountryPack c, bool ar)
        {
            // Only an AE shop gets the 05-prefixed ten-digit numbers; every other country gets the
            // eleven-digit 01 shape.
            string phone = c.Code == "AE" ? (n == 1 ? "0501234567" : "0559876543") : (n == 1 ? "01001234567" : "01112345678");
            if (kind == "customers" && n == 1) return new object[] { ar ? "أحمد علي" : "Ahmed Ali", phone, "ahmed@example.com", 250m, "", "", "" };
            if (kind == "customers") return new object[] { ar ? "سارة حسن" : "Sara Hassan", phone, "", 0m, "", "", "" };
            if (kind == "suppliers" && n == 1) return new object[] { ar ? "شركة النور للتوزيع" : "Al Noor Trading", phone, "orders@example.com", 1500m, "", "", "" };
            if (kind == "suppliers") return new object[] { ar ? "مخبز الفجر" : "Fajr Bakery", phone, "", 0m, "", "", "" };
            if (kind == "stock" && n == 1) return new object[] { "6223000000014", ar ? "مياه معدنية 600 مل" : "Mineral water 600 ml", 48m, 4.5m, "" };
            if (kind == "stock") return new object[] { "", ar ? "عصير برتقال 1 لتر" : "Orange juice 1 L", 12m, 22m, "2027-03-31" };
            // The second column holds the other language's name, so an Arabic download shows an
            // English altname and the reverse.
            if (n == 1) return new object[] { ar ? "مياه معدنية 600 مل" : "Mineral water 600 ml", ar ? "Mineral water 600 ml" : "مياه معدنية 600 مل", "6223000000014", ar ? "مشروبات" : "Beverages", 6m, 4.5m, "", 48m, "" };
            return new object[] { ar ? "عصير برتقال 1 لتر" : "Orange juice 1 L", "", "", ar ? "مشروبات" : "Beverages", 30m, 22m, "", 12m, "2027-03-31" };
        }

        public static string FileName(string kind, string format)
        {
            return "template-" + kind + "." + (format == "csv" ? "csv" : "xlsx");
        }

        public static string ContentType(string format)
        {
            return format == "csv" ? "text/csv; charset=utf-8" : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        }

        /// <summary>
        /// An unknown kind falls back to products, so the file and the headers always agree with
        /// Columns for the kind actually built.
        /// </summary>
        public static byte[] Build(string kind, string locale, string format, CountryPack country)
        {
            if (!ImpKinds.Known(kind)) kind = "products";
            // A null country gets the default pack, which picks the non-AE phone shapes in
            // Example.
            country = country ?? CountryPacks.Default;
            bool ar = L.LanguageOf(locale) == "ar";
            string[] cols = Columns(kind);
            var labels = new string[cols.Length];
            for (int i = 0; i < cols.Length; i++) labels[i] = ImpKinds.Label(kind, cols[i], locale, null);

            if (format == "csv")
            {
                var csv = new StringBuilder();
                csv.Append(Line(labels));
                for (int n = 1; n <= 2; n++)
                {
                    var raw = Example(kind, n, country, ar);
                    var cells = new string[raw.Length];
                    for (int x = 0; x < raw.Length; x++)
                        cells[x] = raw[x] is decimal d ? d.ToString("0.##", Fmt.Inv) : Convert.ToString(raw[x], Fmt.Inv);
                    csv.Append(Line(cells));
                }
                var cp = Encoding.UTF8.GetBytes(csv.ToString());
                // The first three bytes are the UTF-8 byte-order mark; without them Excel reads
                // the Arabic text in the local code page. Decode below recognises the same three
                // bytes and strips them.
                byte[] o = new byte[cp.Length + 3];
                o[0] = 0xEF; o[1] = 0xBB; o[2] = 0xBF;
                Buffer.BlockCopy(cp, 0, o, 3, cp.Length);
                return o;
            }

            var data = new XlsxSheet(ImpText.T(locale, "imp_kind_" + kind));
            var head = new object[labels.Length];
            for (int i = 0; i < head.Length; i++) head[i] = labels[i];
            data.Add(true, head);
            data.Add(false, Example(kind, 1, country, ar));
            data.Add(false, Example(kind, 2, country, ar));
            data.Widths = new int[labels.Length];
            // Column widths follow the label length plus four, held between 14 and 40: "name"
            // gives 8, raised to 14; a 50-character label is capped at 40.
            for (int i = 0; i < labels.Length; i++) data.Widths[i] = Math.Max(14, Math.Min(40, labels[i].Length + 4));

            var help = new XlsxSheet(ImpText.T(locale, "imp_tpl_help_sheet"));
            help.Add(true, new object[] { ImpText.T(locale, "imp_tpl_help_title") });
            foreach (var k in new[] { "imp_tpl_help_1", "imp_tpl_help_2", "imp_tpl_help_3", "imp_tpl_help_4" })
                help.Add(false, new object[] { ImpText.T(locale, k) });
            help.Widths = new[] { 110 };

            // The sheets are laid out right to left only when the locale's strings exist and say
            // so. An unknown locale gives left to right.
            return Xlsx.Write(new List<XlsxSheet> { data, help }, L.For(locale) != null && L.For(locale).IsRtl);
        }

        // Each cell quoted only where it must be, with the defuse applied to our own
        // file too, since Excel will open it.
        static string Line(string[] cells)
        {
            var b = new StringBuilder();
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) b.Append(',');
                // The defuse runs before quoting, so the quote check sees the text as it will be
                // written.
                string s = CsvSafe.Cell(cells[i] ?? "");
                // A cell holding a comma, a quote or a line break must be quoted so it
                // reads back as one column.
                bool quote = s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0;
                b.Append(quote ? "\"" + s.Replace("\"", "\"\"") + "\"" : s);
            }
            // Every row, the last included, ends in CRLF.
            b.Append("\r\n");
            return b.ToString();
        }
    }
}
