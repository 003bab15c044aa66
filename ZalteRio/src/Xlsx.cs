/*
 * Builds an .xlsx workbook in memory as a zip of SpreadsheetML parts and returns its bytes. Write
 * first cleans the sheet names. One loop then fills the content types, the workbook's sheet list
 * and the workbook relationships, so that sheet i, rId i and worksheets/sheet i.xml line up, and
 * the styles part takes the next id. Sheet renders each worksheet: numeric cells become values,
 * everything else becomes an inline string passed through Esc, and bold rows use style 1 from
 * styles.xml. The rtl flag applies to every sheet alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZalteRio
{
    /** Minimal .xlsx writer: one worksheet per XlsxSheet, strings inline, numbers as
        numbers, bold rows, column widths and right-to-left sheets. */
    public static class Xlsx
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";

        public static byte[] Write(IList<XlsxSheet> sheets, bool rtl)
        {
            var names = Names(sheets);
            var types = new StringBuilder(Head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
            var book = new StringBuilder(Head + "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\"><sheets>");
            var rels = new StringBuilder(Head + "<Relationships xmlns=\"" + PkgRel + "\">");
            // The loop counts from 1 because sheetId, rId and part names are 1-based, while names
            // is indexed from 0.
            for (int i = 1; i <= sheets.Count; i++)
            {
                types.Append("<Override PartName=\"/xl/worksheets/sheet").Append(i)
                     .Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                book.Append("<sheet name=\"").Append(Esc(names[i - 1])).Append("\" sheetId=\"").Append(i).Append("\" r:id=\"rId").Append(i).Append("\"/>");
                rels.Append("<Relationship Id=\"rId").Append(i).Append("\" Type=\"" + Rel + "/worksheet\" Target=\"worksheets/sheet").Append(i).Append(".xml\"/>");
            }
            types.Append("</Types>");
            book.Append("</sheets></workbook>");
            // The styles part is the relationship after the last sheet.
            rels.Append("<Relationship Id=\"rId").Append(sheets.Count + 1).Append("\" Type=\"" + Rel + "/styles\" Target=\"styles.xml\"/></Relationships>");

            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable; the archive must be disposed, which
                // writes its central directory, before ToArray reads the bytes.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    Put(zip, "[Content_Types].xml", types.ToString());
                    Put(zip, "_rels/.rels", Head + "<Relationships xmlns=\"" + PkgRel + "\"><Relationship Id=\"rId1\" Type=\"" + Rel
                        + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    Put(zip, "xl/workbook.xml", book.ToString());
                    Put(zip, "xl/_rels/workbook.xml.rels", rels.ToString());
                    // Style 0 is plain, style 1 uses the bold font.
                    Put(zip, "xl/styles.xml", Head + "<styleSheet xmlns=\"" + Main + "\">"
                        + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                        + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                        + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                        + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                        + "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                        + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>"
                        + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
                    // These part names match the overrides and relationships built in the loop
                    // above.
                    for (int i = 0; i < sheets.Count; i++) Put(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", Sheet(sheets[i], rtl));
                }
                return ms.ToArray();
            }
        }

        private static string Sheet(XlsxSheet s, bool rtl)
        {
            var b = new StringBuilder(Head + "<worksheet xmlns=\"" + Main + "\">");
            // rightToLeft makes column A appear at the right edge.
            if (rtl) b.Append("<sheetViews><sheetView rightToLeft=\"1\" workbookViewId=\"0\"/></sheetViews>");
            if (s.Widths != null && s.Widths.Length > 0)
            {
                b.Append("<cols>");
                for (int i = 0; i < s.Widths.Length; i++)
                    b.Append("<col min=\"").Append(i + 1).Append("\" max=\"").Append(i + 1).Append("\" width=\"").Append(s.Widths[i]).Append("\" customWidth=\"1\"/>");
                b.Append("</cols>");
            }
            b.Append("<sheetData>");
            for (int r = 0; r < s.Rows.Count; r++)
            {
                // A null row still emits an empty row element, so later rows keep their numbers.
                object[] cells = s.Rows[r] ?? new object[0];
                // Bold holds 0-based row indexes; the style index goes on each cell too, because
                // the cell's own s attribute is what formats its content.
                string style = s.Bold.Contains(r) ? " s=\"1\"" : "";
                b.Append("<row r=\"").Append(r + 1).Append('"').Append(style).Append('>');
                for (int c = 0; c < cells.Length; c++)
                {
                    object v = cells[c];
                    // Null cells are left out, but c still advances, so later cells keep their
                    // columns.
                    if (v == null) continue;
                    // For example, c = 27 and r = 0 give "AB1".
                    string at = Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
                    string num = Number(v);
                    if (num != null)
                        b.Append("<c r=\"").Append(at).Append('"').Append(style).Append("><v>").Append(num).Append("</v></c>");
                    else
                        b.Append("<c r=\"").Append(at).Append('"').Append(style).Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                         .Append(Esc(Convert.ToString(v, CultureInfo.InvariantCulture))).Append("</t></is></c>");
                }
                b.Append("</row>");
            }
            b.Append("</sheetData></worksheet>");
            return b.ToString();
        }

        // The invariant text of a numeric value, or null when the value is to be written as text.
        private static string Number(object v)
        {
            // Integer types and decimal are written invariantly, so 1234.5m gives "1234.5"; bool
            // is not listed and is written as the text "True" or "False".
            if (v is decimal || v is int || v is long || v is short || v is byte || v is uint || v is ulong || v is ushort || v is sbyte)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            if (v is double || v is float)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // NaN and infinities have no numeric cell form, so they fall back to text such as
                // "NaN".
                return double.IsNaN(d) || double.IsInfinity(d) ? null : d.ToString("R", CultureInfo.InvariantCulture);
            }
            return null;
        }

        // Excel refuses names over 31 characters, with []:*?/\ in them, or used twice.
        private static List<string> Names(IList<XlsxSheet> sheets)
        {
            // Names are compared ignoring case, so "Sales" and "sales" collide.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            foreach (var s in sheets)
            {
                var sb = new StringBuilder();
                foreach (char ch in (s.Name ?? "").Trim()) sb.Append("[]:*?/\\".IndexOf(ch) >= 0 || ch < 0x20 ? ' ' : ch);
                // Apostrophes and spaces are stripped from both ends; a name left empty becomes
                // "Sheet".
                string n = sb.ToString().Trim('\'', ' ');
                if (n.Length == 0) n = "Sheet";
                if (n.Length > 31) n = n.Substring(0, 31);
                string name = n;
                // A second "Sales" becomes "Sales (2)", then "Sales (3)"; a 31-character name is
                // cut to 27 characters before " (2)" so the result stays at 31.
                for (int k = 2; !seen.Add(name); k++)
                {
                    string tail = " (" + k + ")";
                    name = (n.Length + tail.Length > 31 ? n.Substring(0, 31 - tail.Length) : n) + tail;
                }
                list.Add(name);
            }
            return list;
        }

        private static string Column(int c)
        {
            string s = "";
            // Bijective base 26 on the 1-based column number: 0 gives "A"; 27 becomes 28, whose
            // last letter is (28-1)%26 = 1, B, and whose remaining (27)/26 = 1 gives A, so the
            // result is "AB".
            for (c++; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        // XML escaping; characters XML 1.0 cannot hold are dropped.
        private static string Esc(string s)
        {
            var b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // The quote is escaped because Esc also fills attribute values such as sheet
                // names.
                if (ch == '&') b.Append("&amp;");
                else if (ch == '<') b.Append("&lt;");
                else if (ch == '>') b.Append("&gt;");
                else if (ch == '"') b.Append("&quot;");
                else if (ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r') continue;
                else if (ch == '\uFFFE' || ch == '\uFFFF') continue;
                else b.Append(ch);
            }
            return b.ToString();
        }

        private static void Put(ZipArchive zip, string name, string xml)
        {
            // The bytes are UTF-8 without a BOM, matching the encoding declared in Head.
            var e = zip.CreateEntry(name, CompressionLevel.Optimal);
            using (var s = e.Open())
            {
                var bytes = new UTF8Encoding(false).GetBytes(xml);
                s.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
