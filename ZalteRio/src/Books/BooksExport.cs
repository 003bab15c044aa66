/*
 * Turns rows of cells into CSV bytes or a single-sheet Excel workbook. The CSV output quotes every
 * cell and passes strings through CsvSafe.Cell. It writes decimals with two places and other
 * values in invariant culture, ends rows with CRLF, and prefixes a UTF-8 byte-order mark. Excel
 * treats the first row as the header and passes the rtl flag to Xlsx.Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalteRio.Books
{
    /// <summary>تحويل الصفوف إلى ملف CSV أو Excel.</summary>
    public static class BooksExport
    {
        /// <summary>نص CSV بترميز UTF-8 مع علامة BOM، وكل خلية بين علامتي تنصيص.</summary>
        public static byte[] Csv(IList<object[]> rows)
        {
            StringBuilder b = new StringBuilder();
            foreach (object[] row in rows)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    if (i > 0) b.Append(',');
                    // Example: the decimal 3.5 is written as "3.50", whatever the current culture.
                    string cell = row[i] is string text ? CsvSafe.Cell(text) : row[i] is decimal value ? value.ToString("0.00", CultureInfo.InvariantCulture) : Convert.ToString(row[i], CultureInfo.InvariantCulture);
                    // Embedded quotes are doubled, so a"b becomes "a""b". Null cells become empty
                    // quoted cells.
                    b.Append('"').Append((cell ?? "").Replace("\"", "\"\"")).Append('"');
                }
                b.Append("\r\n");
            }
            return new UTF8Encoding(true).GetPreambleAndBytes(b.ToString());
        }

        /// <summary>
        /// Writes the encoding's preamble ahead of the text bytes; with UTF8Encoding(true), that
        /// preamble is the UTF-8 byte-order mark.
        /// </summary>
        private static byte[] GetPreambleAndBytes(this Encoding encoding, string text)
        {
            byte[] data = encoding.GetBytes(text);
            byte[] preamble = encoding.GetPreamble();
            byte[] result = new byte[preamble.Length + data.Length];
            Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
            Buffer.BlockCopy(data, 0, result, preamble.Length, data.Length);
            return result;
        }

        public static byte[] Excel(string title, IList<object[]> rows, bool rtl)
        {
            XlsxSheet sheet = new XlsxSheet(title);
            // Only row 0 is flagged as the header, so an empty rows list produces a sheet with no
            // rows.
            for (int i = 0; i < rows.Count; i++) sheet.Add(i == 0, rows[i]);
            return Xlsx.Write(new[] { sheet }, rtl);
        }
    }
}
