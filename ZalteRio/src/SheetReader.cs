/*
 * Reads the first worksheet of an .xlsx package into a list of string rows, given its zip entries
 * keyed by path. SheetPath finds the worksheet part through workbook.xml and its relationships
 * file, and SharedStrings builds the table that "s" cells index into. FirstSheet then walks rows
 * and cells, padding gaps with empty rows and empty strings so positions follow the sheet's own
 * row and column references. Every XML part goes through Load, and numeric cells are normalised by
 * Number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace ZalteRio
{
    /** Minimal .xlsx reader: first worksheet only.
        XML DTDs are prohibited (no entity expansion). */
    internal static class SheetReader
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        // Highest column a worksheet can hold (XFD).
        private const int MaxColumns = 16384;

        /// <summary>
        /// Returns an empty list when no worksheet part resolves. When row "r" values skip, empty
        /// rows are inserted, up to a million rows in total: rows r=1 then r=4 give two empty
        /// arrays between them. A repeated or smaller row number adds no gap, and the row is simply
        /// appended.
        /// </summary>
        public static List<string[]> FirstSheet(Dictionary<string, ZipArchiveEntry> entries)
        {
            var rows = new List<string[]>();
            var sheetPath = SheetPath(entries);
            ZipArchiveEntry sheetEntry;
            if (sheetPath == null || !entries.TryGetValue(sheetPath, out sheetEntry))
                return rows;
            var shared = SharedStrings(entries);
            var doc = Load(sheetEntry);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("m", Main);
            int next = 0;
            foreach (XmlNode rowNode in doc.SelectNodes("//m:sheetData/m:row", ns))
            {
                int idx;
                // NumberStyles.None accepts digits only, so a missing, signed or padded reference
                // falls back to the row after the previous one.
                if (!int.TryParse(Attr(rowNode, "r"), NumberStyles.None, CultureInfo.InvariantCulture, out idx)) idx = next + 1;
                // Bound the gap-fill loop: a sheet claiming a huge row
                // number must not spin or exhaust memory.
                while (next + 1 < idx && rows.Count < 1000000)
                {
                    rows.Add(new string[0]);
                    next++;
                }
                next = idx;
                var cells = new List<string>();
                foreach (XmlNode cell in rowNode.SelectNodes("m:c", ns))
                {
                    // "C5" gives column 2. A missing or invalid reference places the cell right
                    // after the last one.
                    int c = Column(Attr(cell, "r"));
                    if (c < 0) c = cells.Count;
                    while (cells.Count < c) cells.Add("");
                    var type = Attr(cell, "t");
                    string value;
                    if (type == "inlineStr")
                    {
                        var sb = new StringBuilder();
                        foreach (XmlNode t in cell.SelectNodes(".//m:t", ns)) sb.Append(t.InnerText);
                        value = sb.ToString();
                    }
                    else
                    {
                        var v = cell.SelectSingleNode("m:v", ns);
                        var raw = v == null ? "" : v.InnerText;
                        int si;
                        // An index outside the shared table yields "". An "s" cell whose value is
                        // not digits falls through to Number below.
                        if (type == "s" && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out si))
                            value = si >= 0 && si < shared.Count ? shared[si] : "";
                        else if (type == "b")
                            value = raw == "1" ? "1" : "0";
                        else if (type == "str" || type == "e")
                            value = raw;
                        else
                            value = Number(raw); // numbers arrive in invariant XML form
                    }
                    // A repeated or backward column reference overwrites the earlier slot instead
                    // of appending.
                    if (cells.Count == c) cells.Add(value); else cells[c] = value;
                }
                rows.Add(cells.ToArray());
            }
            return rows;
        }

        /// <summary>
        /// Unparseable text, including "", comes back unchanged, and so does a magnitude of at
        /// least 1e15. Otherwise the value is rounded to six decimals and trailing zeros are
        /// dropped, so "2.50" becomes "2.5" and "1E3" becomes "1000".
        /// </summary>
        internal static string Number(string raw)
        {
            double d;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return raw;
            if (Math.Abs(d) >= 1e15) return raw; // beyond integral precision: keep as written
            // Round away float tail noise but keep price-precise decimals.
            return decimal.Round((decimal)d, 6).ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the first sheet element, so the path can name a part that is absent; FirstSheet
        /// checks that. If there is no sheet element, no matching relationship or no relationship
        /// id, it falls back to xl/worksheets/sheet1.xml when that entry exists.
        /// </summary>
        private static string SheetPath(Dictionary<string, ZipArchiveEntry> entries)
        {
            ZipArchiveEntry wbEntry;
            if (!entries.TryGetValue("xl/workbook.xml", out wbEntry)) return null;
            var wb = Load(wbEntry);
            var ns = new XmlNamespaceManager(wb.NameTable);
            ns.AddNamespace("m", Main);
            ns.AddNamespace("r", Rel);
            var sheet = wb.SelectSingleNode("//m:sheets/m:sheet", ns);
            if (sheet == null) return entries.ContainsKey("xl/worksheets/sheet1.xml") ? "xl/worksheets/sheet1.xml" : null;
            var rId = sheet.Attributes["id", Rel] != null ? sheet.Attributes["id", Rel].Value : "";
            ZipArchiveEntry relEntry;
            if (rId.Length > 0 && entries.TryGetValue("xl/_rels/workbook.xml.rels", out relEntry))
            {
                foreach (XmlNode r in Load(relEntry).GetElementsByTagName("Relationship", PkgRel))
                {
                    if (Attr(r, "Id") != rId) continue;
                    var target = Attr(r, "Target").Replace('\\', '/');
                    // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml", while
                    // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                    if (target.StartsWith("/")) return target.Substring(1);
                    return "xl/" + target; // targets are relative to xl/
                }
            }
            return entries.ContainsKey("xl/worksheets/sheet1.xml") ? "xl/worksheets/sheet1.xml" : null;
        }

        /// <summary>
        /// Adds one entry per si, in document order, so list positions match the indexes stored in
        /// "s" cells. Text runs inside an si are concatenated, but text under phonetic rPh elements
        /// is skipped. A missing part gives an empty list.
        /// </summary>
        internal static List<string> SharedStrings(Dictionary<string, ZipArchiveEntry> entries)
        {
            var list = new List<string>();
            ZipArchiveEntry e;
            if (!entries.TryGetValue("xl/sharedStrings.xml", out e)) return list;
            var doc = Load(e);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("m", Main);
            foreach (XmlNode si in doc.SelectNodes("//m:sst/m:si", ns))
            {
                var sb = new StringBuilder();
                foreach (XmlNode t in si.SelectNodes(".//m:t", ns))
                {
                    if (t.ParentNode == null || t.ParentNode.LocalName != "rPh") sb.Append(t.InnerText);
                }
                list.Add(sb.ToString());
            }
            return list;
        }

        private static XmlDocument Load(ZipArchiveEntry e)
        {
            // With both resolvers null, nothing external is fetched. A DOCTYPE makes the reader
            // throw, and that exception reaches the caller.
            var doc = new XmlDocument { XmlResolver = null };
            using (var s = e.Open())
            using (var r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                doc.Load(r);
            }
            return doc;
        }

        private static string Attr(XmlNode n, string name)
        {
            // Looks up the unqualified name, and returns "" when the attribute or the whole
            // attribute collection is absent.
            var a = n.Attributes == null ? null : n.Attributes[name];
            return a == null ? "" : a.Value;
        }

        /// <summary>
        /// Reads the leading letters case-insensitively as a base-26 number with digits 1 to 26,
        /// then returns it zero-based. "AB12" gives A=1, then 1*26+2=28, so 27. It returns -1 when
        /// there are no leading letters or the value passes 16384.
        /// </summary>
        internal static int Column(string r)
        {
            int col = 0, len = 0;
            var s = r ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = char.ToUpperInvariant(s[i]);
                if (ch < 'A' || ch > 'Z') break;
                col = col * 26 + (ch - 'A' + 1);
                if (col > MaxColumns) return -1;
                len++;
            }
            return len == 0 ? -1 : col - 1;
        }
    }
}
