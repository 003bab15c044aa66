using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    // Tell one kind of file apart from another before any of it gets
    // imported.
    //
    // Pure functions over bytes: no form, no disk, no State. Empty bytes,
    // an empty zip, an XLSX with no rows, a damaged .pmb or binary data
    // each come back with their kind and a named message key.
    public static class ImportFiles
    {
        // The largest zip entry read in full. A store catalogue with
        // product photos is a real file; a bigger entry is a zip bomb.
        // HeaderScan is how many rows are searched for a header.
        private const int MaxZipEntry = 100 * 1024 * 1024;
        private const int HeaderScan = 15;

        // Classify the bytes; never touches State or the disk.
        // Everything Import() needs about an unknown file is on the
        // returned record.
        public static ImportFile Inspect(byte[] bytes, string fileName)
        {
            ImportFile f = new ImportFile();
            // A null file name becomes "" so the returned record never carries null.
            f.FileName = fileName ?? "";
            if (bytes == null || bytes.Length == 0)
                return f.Say(ImportFileKind.Empty, "import_empty");
            // The backup check comes before the zip check, and the OLE signature check comes
            // before IsBinary. Each signature is tested ahead of the broader test that would
            // otherwise claim the file.
            if (IsContainer(bytes))
                return FromContainer(f, bytes);
            if (IsZip(bytes))
                return FromZip(f, bytes, 0);
            if (bytes.Length >= 8 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0)
                return f.Say(ImportFileKind.OldExcel, "isn_old_excel");
            if (IsBinary(bytes))
                return f.Say(ImportFileKind.NotATable, "isn_not_table");
            return FromText(f, ProductIO.ReadText(bytes));
        }

        // The rows inside any table-shaped file, for the later steps.
        public static List<string[]> ReadRows(byte[] bytes, out string problem)
        {
            problem = "";
            if (bytes == null || bytes.Length == 0) { problem = "import_empty"; return null; }
            if (IsZip(bytes))
            {
                try
                {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes, false))
                    using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        Dictionary<string, System.IO.Compression.ZipArchiveEntry> map = new Dictionary<string, System.IO.Compression.ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                        foreach (System.IO.Compression.ZipArchiveEntry e in zip.Entries)
                            map[e.FullName.Replace('\\', '/')] = e;
                        if (!map.ContainsKey("xl/workbook.xml")) { problem = "isn_zip_nothing"; return null; }
                        List<string[]> rows = SheetReader.FirstSheet(map);
                        if (rows.Count == 0) { problem = "isn_xlsx_empty"; return null; }
                        return rows;
                    }
                }
                catch (System.IO.InvalidDataException) { problem = "isn_not_table"; return null; }
                catch (System.IO.IOException) { problem = "isn_not_table"; return null; }
            }
            if (bytes.Length >= 8 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0)
            { problem = "isn_old_excel"; return null; }
            if (IsBinary(bytes)) { problem = "isn_not_table"; return null; }
            // The BOM is removed so that it does not become part of the first header cell.
            string text = ProductIO.ReadText(bytes).TrimStart('\uFEFF');
            // Text of only whitespace counts as empty, as it does in Inspect.
            if (text.Trim().Length == 0) { problem = "import_empty"; return null; }
            return ParseTable(text);
        }

        public static string Text(string key, bool arabic, params object[] args)
        {
            // A key with no text is shown as itself. Arguments are formatted with the invariant
            // culture, so numbers look the same in both languages.
            string fmt = L.Get(key, arabic) ?? key;
            if (args == null || args.Length == 0) return fmt;
            return string.Format(CultureInfo.InvariantCulture, fmt, args);
        }

        public static bool IsContainer(byte[] b)
        {
            // A UTF-8 BOM before the magic is skipped, so the magic is compared from offset 3.
            int o = (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) ? 3 : 0;
            byte[] magic = Encoding.ASCII.GetBytes("SolsaTec backup 1");
            if (b.Length < o + magic.Length) return false;
            for (int i = 0; i < magic.Length; i++)
                if (b[o + i] != magic[i]) return false;
            int after = o + magic.Length;
            // The magic must be followed by a line break or the end of the file. That way a header
            // line that merely begins with the same words, with more text after them, is not taken
            // as a backup.
            return after == b.Length || b[after] == (byte)'\n' || b[after] == (byte)'\r';
        }

        // Read a .pmb backup: its product list and the pictures beside it.
        private static ImportFile FromContainer(ImportFile f, byte[] bytes)
        {
            byte[] products = null;
            Dictionary<string, byte[]> pics = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            BackupFileInfo info;
            try
            {
                info = BackupFile.ReadEntries(bytes, delegate (string name, byte[] data)
                {
                    if (name == "products.txt") { products = data; return; }
                    // The "images/" prefix, seven characters, is dropped, so keys match the bare
                    // image names in products.txt.
                    if (name.StartsWith("images/", StringComparison.Ordinal)) pics[name.Substring(7)] = data;
                });
            }
            catch (BackupFileException ex)
            {
                // A backup that reads cleanly but holds no data is reported as having no products,
                // not as damaged.
                if (ex.Key == "rf_no_data")
                { f.Wrapper = "container"; return f.Say(ImportFileKind.NoProducts, "isn_no_products"); }
                return f.Say(ImportFileKind.Damaged, "isn_damaged", ex.Message);
            }
            f.Wrapper = "container";
            f.Shop = info.Shop;
            f.Time = info.Time;
            // A backup may be sound yet lack products.txt. Shop and time are still filled in
            // first.
            if (products == null) return f.Say(ImportFileKind.NoProducts, "isn_no_products");
            return FromProductsTxt(f, products, pics, ImportFileKind.Backup);
        }

        // A products.txt either wrapped or loose: the product TSV. Plain
        // products are listed before variants, with the pictures they name.
        public static ImportFile FromProductsTxt(ImportFile f, byte[] data, Dictionary<string, byte[]> pics, ImportFileKind kind)
        {
            string text = ProductIO.ReadText(data).Replace("\r", "");
            List<Product> list = Tsv.ParseProducts(text.Split('\n'));
            if (list.Count == 0) return f.Say(ImportFileKind.NoProducts, "isn_no_products");

            f.Kind = kind;
            f.MessageKey = "";
            f.Products = list;
            f.Table = new List<string[]>();
            f.Table.Add((string[])ProductIO.Keys.Clone());
            // All plain products are written before any variant, so the table never lists a
            // variant ahead of the rows before it.
            foreach (Product p in list) if (!p.IsVariant) f.Table.Add(ProductIO.ExportRow(p));
            foreach (Product p in list) if (p.IsVariant) f.Table.Add(ProductIO.ExportRow(p));
            if (pics != null)
                foreach (Product p in list)
                {
                    byte[] pic;
                    if (Fmt.IsBlank(p.Image)) continue;
                    // Pictures are looked up by the trimmed image name. Missing or zero-length
                    // pictures are skipped silently.
                    if (!pics.TryGetValue(p.Image.Trim(), out pic) || pic.Length == 0) continue;
                    f.Pictures[p.Image.Trim()] = pic;
                }
            return f;
        }

        private static bool IsZip(byte[] b)
        {
            return b.Length >= 4 && b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x03 && b[3] == 0x04;
        }

        // A zip is not one kind of thing: it is an XLSX report, a SolsaTec
        // backup wrapping products.txt, or a container holding one file
        // worth opening.
        private static ImportFile FromZip(ImportFile f, byte[] bytes, int depth)
        {
            try
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes, false))
                using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
                {
                    Dictionary<string, System.IO.Compression.ZipArchiveEntry> map = new Dictionary<string, System.IO.Compression.ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (System.IO.Compression.ZipArchiveEntry e in zip.Entries)
                        map[e.FullName.Replace('\\', '/')] = e;

                    // A real XLSX: one sheet, handed to the table reader.
                    if (map.ContainsKey("xl/workbook.xml"))
                    {
                        f.Wrapper = "xlsx";
                        List<string[]> rows = SheetReader.FirstSheet(map);
                        if (rows.Count == 0) return f.Say(ImportFileKind.NotATable, "isn_xlsx_empty");
                        return FromTable(f, rows);
                    }

                    // products.txt anywhere in the zip: folder/products.txt
                    // is what a zip of our own export holds; the shallowest
                    // one wins, with the images folder beside it.
                    string inner = null;
                    foreach (string k in map.Keys)
                        if (k.Equals("products.txt", StringComparison.OrdinalIgnoreCase) ||
                            k.EndsWith("/products.txt", StringComparison.OrdinalIgnoreCase))
                            if (inner == null || Depth(k) < Depth(inner))
                                inner = k;
                    if (inner != null)
                    {
                        // For "shop/products.txt" this gives dir "shop/" and images from
                        // "shop/images/". A root products.txt uses "images/".
                        string dir = inner.Substring(0, inner.Length - "products.txt".Length);
                        Dictionary<string, byte[]> pics2 = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                        string prefix = dir + "images/";
                        foreach (KeyValuePair<string, System.IO.Compression.ZipArchiveEntry> kv in map)
                            if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                                kv.Value.Length > 0 && kv.Value.Length < MaxZipEntry)
                                pics2[kv.Key.Substring(prefix.Length)] = Bytes(kv.Value);
                        f.Wrapper = "zip";
                        return FromProductsTxt(f, Bytes(map[inner]), pics2, ImportFileKind.Backup);
                    }

                    // Only at the top level: an entry that is itself a
                    // backup is inspected on its own, and a zip with one
                    // non-empty entry is judged by that entry. A nested zip
                    // is looked into once, no deeper.
                    if (depth == 0)
                    {
                        System.IO.Compression.ZipArchiveEntry single = null;
                        int nonEmpty = 0;
                        foreach (KeyValuePair<string, System.IO.Compression.ZipArchiveEntry> kv in map)
                        {
                            // Directory entries end in "/" and have no data; neither they nor
                            // empty files count toward the single entry.
                            if (kv.Key.EndsWith("/") || kv.Value.Length == 0) continue;
                            // This skip relies on the declared size. The read in Bytes checks the
                            // real decompressed count separately.
                            if (kv.Value.Length > MaxZipEntry) continue;
                            byte[] head = Head(kv.Value, 64);
                            // An entry is opened as a backup when its first 64 bytes carry the
                            // magic, with or without a BOM. The first such entry found returns at
                            // once, so the rest of the zip is never looked at.
                            if (IsContainer(head) || StartsWithMagicPrefix(head))
                            {
                                // The entry goes back through the full Inspect. The outer file
                                // name then replaces the entry's, so messages name the file the
                                // user chose.
                                ImportFile found = Inspect(Bytes(kv.Value), kv.Key);
                                found.FileName = f.FileName;
                                return found;
                            }
                            nonEmpty++;
                            single = kv.Value;
                        }
                        if (nonEmpty == 1)
                        {
                            ImportFile sub = new ImportFile();
                            sub.FileName = f.FileName;
                            byte[] sb = Bytes(single);
                            // The nested zip is read with depth 1, which skips this whole block. A
                            // zip inside a zip inside a zip is therefore reported as holding
                            // nothing.
                            if (IsZip(sb)) return FromZip(sub, sb, depth + 1);
                            if (!IsBinary(sb)) return FromText(sub, ProductIO.ReadText(sb));
                        }
                    }
                    return f.Say(ImportFileKind.NotATable, "isn_zip_nothing");
                }
            }
            catch (System.IO.InvalidDataException) { return f.Say(ImportFileKind.NotATable, "isn_not_table"); }
            catch (System.IO.IOException) { return f.Say(ImportFileKind.NotATable, "isn_not_table"); }
        }

        // An entry whose first bytes, past a BOM, carry the backup magic.
        private static bool StartsWithMagicPrefix(byte[] head)
        {
            string s = Encoding.UTF8.GetString(head).TrimStart('\uFEFF');
            return s.StartsWith("SolsaTec backup 1", StringComparison.Ordinal);
        }

        private static int Depth(string name)
        {
            int d = 0;
            foreach (char c in name) if (c == '/') d++;
            return d;
        }

        private static byte[] Bytes(System.IO.Compression.ZipArchiveEntry e)
        {
            using (System.IO.Stream s = e.Open())
            using (System.IO.MemoryStream m = new System.IO.MemoryStream())
            {
                byte[] buf = new byte[65536];
                int n;
                long guard = 0;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    guard += n;
                    // The count is of bytes actually inflated, not the size the entry declares, so
                    // an entry that lies about its length still stops at MaxZipEntry. The
                    // exception is caught by FromZip's InvalidDataException handler and reported
                    // as isn_not_table.
                    if (guard > MaxZipEntry) throw new System.IO.InvalidDataException("entry too big");
                    m.Write(buf, 0, n);
                }
                return m.ToArray();
            }
        }

        private static byte[] Head(System.IO.Compression.ZipArchiveEntry e, int max)
        {
            using (System.IO.Stream s = e.Open())
            {
                byte[] b = new byte[max];
                int total = 0, n;
                while (total < max && (n = s.Read(b, total, max - total)) > 0) total += n;
                byte[] r = new byte[total];
                Buffer.BlockCopy(b, 0, r, 0, total);
                return r;
            }
        }

        // Known binary signatures (PNG, JPEG, PDF, EXE, RAR, GIF, 7z) or a
        // share of NUL bytes; a UTF-16 byte order mark means text.
        private static bool IsBinary(byte[] b)
        {
            // A UTF-16 byte order mark returns false before the NUL count. UTF-16 text in Latin
            // letters is about half NUL bytes and would otherwise be called binary.
            if (b.Length >= 2 && ((b[0] == 0xFF && b[1] == 0xFE) || (b[0] == 0xFE && b[1] == 0xFF)))
                return false;
            if (b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true;
            if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return true;
            if (b.Length >= 4 && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46) return true;
            if (b.Length >= 2 && b[0] == 0x4D && b[1] == 0x5A) return true;
            if (b.Length >= 4 && b[0] == 0x52 && b[1] == 0x61 && b[2] == 0x72 && b[3] == 0x21) return true;
            if (b.Length >= 4 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return true;
            if (b.Length >= 6 && b[0] == 0x37 && b[1] == 0x7A && b[2] == 0xBC && b[3] == 0xAF) return true;
            int n = Math.Min(b.Length, 4096), zeros = 0;
            for (int i = 0; i < n; i++) if (b[i] == 0) zeros++;
            // Binary means more than one byte in twenty of the first 4096 is NUL. For example, 205
            // NULs in 4096 bytes gives 4100 > 4096, which is binary; 204 NULs is not.
            return zeros > 0 && zeros * 20 > n;
        }

        // Text: the first significant line decides. Everything the tool
        // knows how to write gets its own refusal; anything that IS a
        // table goes to the mapper like before.
        private static ImportFile FromText(ImportFile f, string text)
        {
            text = (text ?? "").TrimStart('\uFEFF');
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            List<string> sig = new List<string>();
            foreach (string l in lines)
            {
                if (l.Trim().Length > 0) sig.Add(l);
                // Only the first 40 non-blank lines are kept. All shape checks work on this
                // sample, not on the whole file.
                if (sig.Count >= 40) break;
            }
            if (sig.Count == 0) return f.Say(ImportFileKind.Empty, "import_empty");
            string first = sig[0].TrimStart('\uFEFF');

            if (first.StartsWith("# id\tcategory\tname", StringComparison.Ordinal))
                return FromProductsTxt(f, Encoding.UTF8.GetBytes(text), null, ImportFileKind.ProductsTxt);

            if (first.StartsWith("# id\tname\trole", StringComparison.Ordinal))
                return f.SayWhat(ImportFileKind.ProgramFile, "isn_what_users");
            // A customers.txt carries a tax column; the supplier list
            // begins the same way without it.
            if (first.StartsWith("# id\tname\tphone\tnote\ttax", StringComparison.Ordinal))
                return f.Say(ImportFileKind.Customers, "isn_customers");
            if (first.StartsWith("# id\tname\tphone\tnote", StringComparison.Ordinal))
                return f.SayWhat(ImportFileKind.ProgramFile, "isn_what_suppliers");
            // Only one writes these: the backup listing, beside every
            // backup file.
            if (first.Trim() == "SolsaTec Cloud export" || first.StartsWith("BRAND\t", StringComparison.Ordinal)
                || first.StartsWith("TIME\t", StringComparison.Ordinal))
                return f.SayWhat(ImportFileKind.ProgramFile, "isn_what_backupinfo");
            // Settings: the key=value file the program wrote. Checked
            // before the tab table below, so no table is ever asked for
            // a key called brand.
            if (LooksLikeSettings(sig))
                return f.SayWhat(ImportFileKind.ProgramFile, "isn_what_settings");

            // Files without a header line, by their shape.
            ImportFile table = FromTable(f, ParseTable(text));
            // Only a table whose header has no recognised name column goes on to the shape checks.
            // A named header has already been judged by FromTable.
            if (table.Kind != ImportFileKind.Table || HeaderRow(table.Table) >= 0) return table;
            if (LooksLikeSalesDay(sig)) return f.SayWhat(ImportFileKind.SalesExport, "isn_what_sales_day");
            if (LooksLikeProductsTxt(sig)) return FromProductsTxt(f, Encoding.UTF8.GetBytes(text), null, ImportFileKind.ProductsTxt);
            if (LooksLikeLog(sig)) return f.SayWhat(ImportFileKind.ProgramFile, "isn_what_log");
            return table;
        }

        // key=value lines — the tool's own written settings file; three
        // such lines making up four fifths of the file are enough to
        // refuse it before the column mapper shows "brand = 3".
        private static bool LooksLikeSettings(List<string> lines)
        {
            int n = 0, kv = 0;
            foreach (string l in lines)
            {
                string t = l.Trim();
                if (t.StartsWith("#")) continue;
                n++;
                if (SettingRx.IsMatch(t) && t.IndexOf('\t') < 0) kv++;
            }
            // At least three non-comment lines are needed, and four fifths of them must be
            // key=value without tabs. For example, 4 of 5 gives 40 >= 40, which counts as
            // settings; 3 of 5 does not.
            return n >= 3 && kv * 10 >= n * 8;
        }

        // The per-day SALES file Export writes: number and instant first,
        // then the receipt; nothing else in the tool is shaped like that.
        private static bool LooksLikeSalesDay(List<string> lines)
        {
            int hits = 0;
            foreach (string l in lines)
            {
                string[] c = l.Split('\t');
                if (c.Length < 9) continue;
                int n;
                if (int.TryParse(c[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n)
                    && DateTimeRx.IsMatch(c[1].Trim())) hits++;
            }
            // Lines with fewer than nine columns still count toward the total. At least 60% of all
            // significant lines must match: 6 of 10 passes, 5 of 10 does not.
            return hits * 10 >= lines.Count * 6;
        }

        // Rows with a name in column 2, a price in column 3 and a whole
        // stock in column 4 are the product list even with the comment
        // line cut off.
        private static bool LooksLikeProductsTxt(List<string> lines)
        {
            int hits = 0;
            foreach (string l in lines)
            {
                string[] c = l.Split('\t');
                if (c.Length < 5) continue;
                decimal d; int n;
                if (c[2].Trim().Length == 0) continue;
                if (decimal.TryParse(c[3].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d)
                    && int.TryParse(c[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) hits++;
            }
            // At least 80% of the significant lines must have a name in column 2, a decimal in
            // column 3 and an integer in column 4.
            return hits * 10 >= lines.Count * 8;
        }

        // The operation log: lines with a date and time in their first
        // or second column.
        private static bool LooksLikeLog(List<string> lines)
        {
            int hits = 0;
            foreach (string l in lines)
            {
                string[] c = l.Split('\t');
                if (c.Length >= 3 && (DateTimeRx.IsMatch(c[0].Trim()) || DateTimeRx.IsMatch(c[1].Trim()))) hits++;
            }
            // The same 60% share as the sales check. This check runs after the sales check, so a
            // sales file with dated rows is reported as sales, not as a log.
            return hits * 10 >= lines.Count * 6;
        }

        // Tab, semicolon or comma table. An Excel "sep=" line names the
        // delimiter; otherwise the delimiter under which a header row
        // names the most known columns wins.
        public static List<string[]> ParseTable(string text)
        {
            text = (text ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
            int nl = text.IndexOf('\n');
            string first = nl < 0 ? text : text.Substring(0, nl);
            Match sep = SepRx.Match(first);
            if (sep.Success)
                return ProductIO.ParseCsv(nl < 0 ? "" : text.Substring(nl + 1), sep.Groups[1].Value[0]);
            // Only the first 40 lines are parsed per delimiter while guessing; the winning
            // delimiter is then applied to the whole text.
            string probe = FirstLines(text, 40);
            char best = '\0'; int bestKnown = 0;
            foreach (char d in new char[] { '\t', ';', ',' })
            {
                List<string[]> t = ProductIO.ParseCsv(probe, d);
                int hr = HeaderRow(t);
                if (hr < 0) continue;
                int known = Known(t[hr]);
                // The comparison is strict, so on a tie the earlier delimiter in tab, semicolon,
                // comma order wins. A header always has a name column, so known is at least 1
                // whenever hr >= 0.
                if (known > bestKnown) { best = d; bestKnown = known; }
            }
            if (best != '\0') return ProductIO.ParseCsv(text, best);
            // No delimiter produced a header, so ParseCsv's own choice is used.
            return ProductIO.ParseCsv(text);
        }

        private static string FirstLines(string text, int n)
        {
            int at = 0;
            for (int i = 0; i < n && at >= 0; i++)
            {
                at = text.IndexOf('\n', at);
                if (at >= 0) at++;
            }
            // This returns the text up to and including the n-th newline, or the whole text when
            // it has fewer lines. For example, n = 2 over "a\nb\nc" gives "a\nb\n".
            return at >= 0 ? text.Substring(0, at) : text;
        }

        // The row a program export puts its column names on: the first of
        // the first few where a name column is recognised.
        public static int HeaderRow(List<string[]> table)
        {
            for (int i = 0; i < table.Count && i < HeaderScan; i++)
                if (Array.IndexOf(ProductIO.GuessMap(table[i]), "name") >= 0) return i;
            return -1;
        }

        private static int Known(string[] header)
        {
            int k = 0;
            foreach (string a in ProductIO.GuessMap(header))
                if (a != null) k++;
            return k;
        }

        // What a table named by its own header is.
        private static ImportFile FromTable(ImportFile f, List<string[]> table)
        {
            f.Kind = ImportFileKind.Table;
            int h = HeaderRow(table);
            if (h < 0)
            {
                // Without a name column, sales and report headers are
                // refused; the rest goes to the mapper.
                for (int i = 0; i < table.Count && i < HeaderScan; i++)
                    if (Has(table[i], SalesColumns) || Has(table[i], ReportColumns))
                        return f.Say(ImportFileKind.SalesExport, "isn_sales");
                // With no header found, the table starts at the first non-blank row and its
                // numbers are not cleaned.
                f.Table = Tidy(table, FirstNonBlank(table));
                return f;
            }
            string[] header = table[h];
            string[] map = ProductIO.GuessMap(header);
            bool priced = Array.IndexOf(map, "price") >= 0 || Array.IndexOf(map, "cost") >= 0
                          || Array.IndexOf(map, "barcode") >= 0;
            // Report words alone are tolerated when the header also has a price, cost or barcode
            // column. Sales words always refuse the file.
            if (Has(header, SalesColumns) || (Has(header, ReportColumns) && !priced))
                return f.Say(ImportFileKind.SalesExport, "isn_sales");
            if (Has(header, new string[] { "tracked" }) && Has(header, new string[] { "value", "القيمه" }))
                return f.Say(ImportFileKind.StockExport, "isn_stock");
            // A phone column means customers only when no price, cost or barcode column is
            // present.
            if (Has(header, PhoneColumns) && !priced)
                return f.Say(ImportFileKind.Customers, "isn_customers");
            f.Table = Tidy(table, h);
            CleanNumbers(f.Table);
            return f;
        }

        // True when a cell of the row, normalised as a header, is one of
        // the words.
        private static bool Has(string[] row, string[] words)
        {
            foreach (string a in row)
            {
                string h = ProductIO.HeaderNorm(a);
                if (h.Length == 0) continue;
                foreach (string w in words) if (h == w) return true;
            }
            return false;
        }

        private static int FirstNonBlank(List<string[]> table)
        {
            for (int i = 0; i < table.Count; i++) if (!Blank(table[i])) return i;
            // An all-blank table starts at row 0.
            return 0;
        }

        private static bool Blank(string[] row)
        {
            foreach (string c in row) if (c.Trim().Length > 0) return false;
            return true;
        }

        // Rows from the header on; trailing blank columns out; cells
        // trimmed. What the mapper shows and what is imported are then
        // the same.
        private static List<string[]> Tidy(List<string[]> table, int header)
        {
            List<string[]> outp = new List<string[]>();
            if (table.Count == 0) return outp;
            int width = 0;
            for (int i = header; i < table.Count; i++)
                for (int c = table[i].Length - 1; c >= 0; c--)
                    if (table[i][c].Trim().Length > 0) { if (c + 1 > width) width = c + 1; break; }
            for (int i = header; i < table.Count; i++)
            {
                // Short rows are not padded, so rows can differ in length.
                string[] row = new string[Math.Min(width, table[i].Length)];
                for (int c = 0; c < row.Length; c++) row[c] = table[i][c].Trim();
                outp.Add(row);
            }
            return outp;
        }

        // Number columns lose currency words, spaces and thousands
        // separators before the mapper reads them; a value that still
        // does not read as money is left as it was.
        private static void CleanNumbers(List<string[]> table)
        {
            // A header with no data rows has nothing to clean.
            if (table.Count < 2) return;
            string[] map = ProductIO.GuessMap(table[0]);
            List<int> cols = new List<int>();
            for (int c = 0; c < map.Length; c++)
                if (map[c] == "price" || map[c] == "cost" || map[c] == "saleprice" || map[c] == "price2"
                    || map[c] == "stock" || map[c] == "par")
                    cols.Add(c);
            // Row 0 is the header and is never cleaned.
            for (int i = 1; i < table.Count; i++)
                foreach (int c in cols)
                    if (c < table[i].Length) table[i][c] = CleanNumber(table[i][c]);
        }

        public static string CleanNumber(string s)
        {
            if (s == null) return "";
            string t = s.Trim();
            if (t.Length == 0) return t;
            decimal plain;
            if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out plain)
                && t.IndexOf(',') < 0) return t;
            string v = CurrencyRx.Replace(t, "").Replace("\u00A0", "").Replace(" ", "").Replace("\u066C", "");
            // When both separators appear, commas are taken as thousands: "1,234.50" becomes
            // "1234.50". Without a dot, only grouped digits lose their commas: "12,500" becomes
            // "12500", while "12,5" is left alone.
            if (v.IndexOf('.') >= 0 && v.IndexOf(',') >= 0) v = v.Replace(",", "");
            else if (Regex.IsMatch(v, @"^\d{1,3}(,\d{3})+$"))
                v = v.Replace(",", "");
            // decimal.MinValue is the failure marker. If the cleaned value does not read as money,
            // the trimmed original is kept.
            return Fmt.ParseMoney(v, decimal.MinValue) != decimal.MinValue ? v : t;
        }

        private static readonly Regex DateTimeRx = new Regex(@"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}", RegexOptions.CultureInvariant);
        private static readonly Regex SettingRx = new Regex(@"^[a-z][a-z0-9_]*\s*=", RegexOptions.CultureInvariant);
        private static readonly Regex SepRx = new Regex(@"^\s*""?sep=(.)""?\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly string[] SalesColumns = { "receipt", "receiptno", "receipt#", "tender", "voided",
            "subtotal", "paidcash", "paidcard", "refreceipt", "customerid", "pricelevel",
            "رقمالفاتوره", "طريقهالدفع", "invoice", "invoiceno" };
        private static readonly string[] ReportColumns = { "amount", "المبلغ", "share", "النسبه", "receipts",
            "عددالفواتير", "hour", "الساعه", "revenue", "المبيعات", "cogs", "تكلفهالبضاعه",
            "profit", "الربح", "margin", "هامشالربح" };
        private static readonly string[] PhoneColumns = { "phone", "mobile", "tel", "telephone",
            "التليفون", "تليفون", "الموبايل", "موبايل", "رقمالموبايل", "الهاتف", "هاتف", "رقمالتليفون" };
        private static readonly Regex CurrencyRx = new Regex(@"(ج\.?\s*م\.?|جنيه(ات)?|جنية|egp|l\.?e\.?|le|£|\$|aed|د\.?\s*إ\.?|dhs?|dirhams?|درهم|دراهم|sar|ر\.?\s*س\.?|ريال|usd)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
