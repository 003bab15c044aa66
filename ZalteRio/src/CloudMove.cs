using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    // Moves a shop's data to another installation in one file. The file is
    // plain text except inside the length-prefixed file entries:
    //
    //   SolsaTec backup 1
    //   code    PMB-5748
    //   shop    Sample Shop
    //   version V2
    //   time    2026-01-14 10:00
    //   mode    full
    //   --- FILE products.txt 9100
    //   ...exactly 9100 bytes of the file, then ONE line feed...
    //   --- FILE images/CODE.jpg base64 12000
    //   ...12000 bytes of base64 data, then ONE line feed...
    //
    // Offsets, not fences: a product name is free text and may legitimately
    // look like a fence line itself.
    public static class CloudMove
    {
        public const string Magic = "SolsaTec backup 1";

        public static string FileName(string shop, DateTime day)
        {
            // A null shop name is treated as empty, so it ends up as "shop".
            var s = (shop ?? "").Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '-');
            // Spaces become dashes, and leading or trailing dashes and dots are trimmed so the
            // name cannot start or end with a dot.
            s = s.Replace(' ', '-').Trim('-', '.');
            // The cut comes after the cleaning, so the 60 characters are all usable ones. A cut
            // can leave a trailing dash.
            if (s.Length > 60) s = s.Substring(0, 60);
            if (s.Length == 0) s = "shop";
            return BrandPack.MoveFilePrefix + s + "-"
                + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".pmbak";
        }

        // Sales days and stock months older than this are not moved.
        public const int SalesDays = 400;

        // The whole move file must stay under this many bytes; when it would
        // not, the oldest sales days go first, then pictures.
        public const long MaxBytes = 50069504L;
        public static readonly string[] Files = new string[] {
            "settings.txt", "products.txt", "customers.txt", "users.txt",
            "credit.tsv", "counter.txt", "logo.png",
            // Stock, receiving and money.
            "suppliers.txt", "receiving.tsv", "shifts.tsv", "payables.tsv",
            "expenses.tsv",
            // Product lots.
            "lots.tsv" };

        // The product line's picture column.
        public const int ImageColumn = 17;

        // Bounded: longest side, and a JPEG quality.
        public const int MaxSide = 1200;
        public const int Quality = 82;

        sealed class Entry
        {
            public string Name = "";
            public byte[] Data = new byte[0];
            public bool Base64;
            public bool Picture;
            // For a picture, the image name the product lines used, so
            // they can be pointed at the moved name.
            public string Source = "";
            // For a sales or stock file: which day it is, or MinValue for
            // anything else.
            public DateTime Day = DateTime.MinValue;
        }

        /// <summary>
        /// Sales and stock are moved only from the last SalesDays days. Pictures are shrunk through
        /// the callback, and dated files and then pictures are dropped until the estimate fits
        /// MaxBytes. Throws when nothing is left to drop and it still does not fit. Writes to the
        /// stream's current position and does not rewind it.
        /// </summary>
        public static MoveResult Write(Stream output, MoveHeader header,
            string dataDir, string salesDir, string stockDir, string imagesDir,
            string maskedSettings, string backupInfo, DateTime today,
            PictureShrink shrink, MoveProgress progress)
        {
            if (output == null) throw new ArgumentNullException("output");
            if (shrink == null) throw new ArgumentNullException("shrink");
            var result = new MoveResult();
            var entries = new List<Entry>();
            byte[] productsRaw = null;

            foreach (var f in Files)
            {
                string p = Path.Combine(dataDir, f);
                if (!File.Exists(p)) continue;
                var e = new Entry();
                e.Name = f;
                // The settings entry is added only when settings.txt exists on disk, even though
                // its content comes from maskedSettings.
                if (f == "settings.txt")
                    // The settings travel in the masked form the caller gives.
                    e.Data = Encoding.UTF8.GetBytes(maskedSettings ?? "");
                else
                    e.Data = ReadShared(p);
                e.Base64 = IsBinary(f);
                // The original bytes are kept so picture names can be rewritten later from the
                // untouched text.
                if (f == "products.txt") productsRaw = e.Data;
                entries.Add(e);
            }
            if (backupInfo != null)
            {
                var e = new Entry();
                e.Name = BackupFile.InfoName;
                e.Data = new UTF8Encoding(false).GetBytes(backupInfo);
                entries.Add(e);
            }

            // Sales by day: each day is its own file, within the last
            // SalesDays days.
            var today2 = today.Date;
            // An example: when today is 400 days after a sales day, that day is still kept,
            // because only days strictly before oldest are skipped.
            var oldest = today2.AddDays(-SalesDays);
            if (!string.IsNullOrEmpty(salesDir) && Directory.Exists(salesDir))
            {
                // The sales layout is one level of subfolders. Files whose name is not a
                // yyyy-MM-dd date are ignored.
                foreach (var dir in Directory.GetDirectories(salesDir))
                    foreach (var file in Directory.GetFiles(dir))
                    {
                        DateTime d;
                        if (!DateTime.TryParseExact(
                            Path.GetFileNameWithoutExtension(file),
                            "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out d)) continue;
                        if (d < oldest) continue;
                        var e = new Entry();
                        e.Name = "sales/" + Path.GetFileName(dir) + "/"
                            + Path.GetFileName(file);
                        e.Data = ReadShared(file);
                        e.Day = d;
                        entries.Add(e);
                    }
            }
            if (!string.IsNullOrEmpty(stockDir) && Directory.Exists(stockDir))
            {
                foreach (var file in Directory.GetFiles(stockDir, "????-??.tsv"))
                {
                    DateTime d;
                    if (!DateTime.TryParseExact(
                        Path.GetFileNameWithoutExtension(file), "yyyy-MM",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out d)) continue;
                    // A month is kept if any of its days falls on or after oldest. Its first day
                    // plus one month must be past oldest.
                    if (d.AddMonths(1) <= oldest) continue;   // a whole past month
                    var e = new Entry();
                    e.Name = "stock/" + Path.GetFileName(file);
                    e.Data = ReadShared(file);
                    e.Day = d;
                    entries.Add(e);
                }
            }
            // Purchase orders.
            string poDir = Path.Combine(dataDir, "po");
            if (Directory.Exists(poDir))
                foreach (var file in Directory.GetFiles(poDir, "*.tsv"))
                {
                    var e = new Entry();
                    e.Name = "po/" + Path.GetFileName(file);
                    e.Data = ReadShared(file);
                    entries.Add(e);
                }

            // ---- The pictures, bounded, and the map taken with them.
            var lines = productsRaw != null
                ? SplitLines(productsRaw) : new List<string>();
            result.Products = Tsv.ParseProducts(lines).Count;

            var wanted = new List<string>();
            // Each picture name is shrunk once however many products use it. The match ignores
            // case, matching the rename map.
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in lines)
            {
                var img = ImageOf(l);
                if (img.Length == 0 || seen.ContainsKey(img)) continue;
                seen[img] = true;
                wanted.Add(img);
            }
            var rename = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var taken = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var gathered = new List<Entry>();   // the pictures that have a file
            int n = 0;
            if (progress != null) progress(0, wanted.Count);
            foreach (var img in wanted)
            {
                n++;
                var path = PicturePath(imagesDir, img);
                if (path == null || !File.Exists(path))
                {
                    // A missing file counts once per product line that uses it, not once per
                    // picture.
                    result.PicturesMissing += CountUsing(lines, img);
                    if (progress != null) progress(n, wanted.Count);
                    continue;
                }
                byte[] small = null;
                // A shrink that throws, returns null or returns nothing is counted as unreadable
                // and does not stop the move.
                try { small = shrink(ReadShared(path), MaxSide, Quality); }
                catch (Exception) { small = null; }
                if (small == null || small.Length == 0)
                {
                    result.PicturesUnreadable++;
                    if (progress != null) progress(n, wanted.Count);
                    continue;
                }
                var e = new Entry();
                // Unique names are given in product order, so an earlier product keeps the plain
                // name and a later clash gets -2, -3 and so on.
                e.Name = "images/" + UniqueName(img, taken);
                e.Data = small;
                e.Base64 = true;
                e.Picture = true;
                e.Source = img;
                gathered.Add(e);
                if (progress != null) progress(n, wanted.Count);
            }
            var budget = MaxBytes;
            // This is an estimate that uses Size. The written total can differ, because Size
            // counts name characters, not UTF-8 bytes.
            long projected = HeaderBytes(header);
            foreach (var e in entries) projected += Size(e);
            foreach (var e in gathered) projected += Size(e);
            while (projected > budget)
            {
                // If the levers are spent and there is STILL too much, the
                // collector refuses.
                //
                // Dated files go first, oldest first, so the window shrinks
                // rather than vanishing.
                int oldestDay = -1;
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].Day == DateTime.MinValue) continue;
                    // A stock month is dated at its first day, so it is dropped before the sales
                    // days of that same month.
                    if (oldestDay < 0 || entries[i].Day < entries[oldestDay].Day)
                        oldestDay = i;
                }
                if (oldestDay >= 0)
                {
                    projected -= Size(entries[oldestDay]);
                    entries.RemoveAt(oldestDay);
                    // Stock months are counted here too, not only sales days.
                    result.SalesLeftOut++;
                    continue;
                }
                if (gathered.Count == 0)
                    throw new InvalidOperationException(L.T("move_too_big"));
                // Pictures are dropped from the end of the product order, so pictures used by
                // earlier product lines are kept longest.
                var small = gathered[gathered.Count - 1];
                projected -= Size(small);
                gathered.RemoveAt(gathered.Count - 1);
                result.PicturesLeftOut++;
            }
            foreach (var e in gathered)
            {
                // The rename map holds only the pictures that were kept. Dropped pictures keep
                // their old name in products.txt.
                rename[e.Source] = e.Name.Substring(7);   // images/<name>
                entries.Add(e);
            }
            result.Pictures = gathered.Count;

            if (productsRaw != null && rename.Count > 0)
                foreach (var e in entries)
                    if (e.Name == "products.txt")
                        e.Data = RewriteImages(productsRaw, rename);

            // Ordinal sorting makes the order stable across cultures, and bundle.info sorts ahead
            // of the data files.
            entries.Sort(delegate(Entry a, Entry b)
            {
                return string.CompareOrdinal(a.Name, b.Name);
            });

            // This value is never read again. Bytes counts from the first header byte whatever the
            // stream's position was.
            long start = output.CanSeek ? output.Position : 0;
            var hb = Encoding.UTF8.GetBytes(Header(header));
            output.Write(hb, 0, hb.Length);
            long total = hb.Length;
            foreach (var e in entries)
            {
                byte[] body = e.Base64
                    ? Encoding.ASCII.GetBytes(Convert.ToBase64String(e.Data))
                    : e.Data;
                // The length is the length of the body as written: the base64 text for a binary
                // entry, otherwise the raw bytes.
                var frame = Encoding.UTF8.GetBytes("--- FILE " + e.Name
                    + (e.Base64 ? " base64 " : " ") + body.Length.ToString(CultureInfo.InvariantCulture)
                    + "\n");
                output.Write(frame, 0, frame.Length);
                output.Write(body, 0, body.Length);
                // The single line feed after the body is not included in the length, and readers
                // skip exactly one byte.
                output.WriteByte((byte)'\n');
                total += frame.Length + body.Length + 1;
            }
            // No end marker: each entry's length says where it stops.
            output.Flush();
            result.Bytes = total;
            return result;
        }

        /// <summary>
        /// The shop name is flattened to one line so it cannot break the key and value lines. Code
        /// and version are written as they are given.
        /// </summary>
        public static string Header(MoveHeader h)
        {
            var sb = new StringBuilder();
            sb.Append(Magic).Append('\n');
            sb.Append("code\t").Append(h.Code ?? "").Append('\n');
            sb.Append("shop\t").Append(OneLine(h.Shop)).Append('\n');
            sb.Append("version\t").Append(h.Version ?? "").Append('\n');
            sb.Append("time\t").Append(Fmt.DateTime(h.Time)).Append('\n');
            // Never empty: the mode is always written out.
            sb.Append("mode\t").Append("full").Append('\n');
            return sb.ToString();
        }

        static long HeaderBytes(MoveHeader h)
        {
            return Encoding.UTF8.GetByteCount(Header(h));
        }

        static long Size(Entry e)
        {
            // 64 bytes is an allowance for the frame line. Base64 rounds up to whole groups of
            // four: 10 bytes gives (12/3)*4 = 16.
            return 64 + e.Name.Length
                + (e.Base64 ? (e.Data.Length + 2) / 3 * 4 : e.Data.Length);
        }

        static string OneLine(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        public static bool IsBinary(string name)
        {
            var ext = Path.GetExtension(name).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg"
                || ext == ".gif" || ext == ".bmp" || ext == ".ico";
        }

        static byte[] ReadShared(string path)
        {
            // Reads a file that another program may be writing, renaming or deleting at the same
            // time, instead of failing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // Splits on LF, drops a leading BOM and each line's trailing CR.
        static List<string> SplitLines(byte[] raw)
        {
            var text = Encoding.UTF8.GetString(raw);
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            var list = new List<string>();
            foreach (var l in text.Split('\n'))
                list.Add(l.TrimEnd('\r'));
            return list;
        }

        // One definition of "which column is the image".
        public static string ImageOf(string line)
        {
            // Comment lines and lines that are too short have no picture. An empty result means no
            // picture.
            if (Tsv.IsProductComment(line)) return "";
            var f = line.Split('\t');
            // f.Length must be at least 18 for column 17 to exist, so the first test adds nothing
            // once ImageColumn is 17.
            if (f.Length < 4 || f.Length <= ImageColumn) return "";
            return f[ImageColumn].Trim();
        }

        static int CountUsing(List<string> lines, string img)
        {
            int n = 0;
            foreach (var l in lines)
                if (string.Equals(ImageOf(l), img, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        static string PicturePath(string imagesDir, string name)
        {
            if (string.IsNullOrEmpty(imagesDir) || string.IsNullOrEmpty(name))
                return null;
            // The name IS the file name; one that carried a separator must
            // not climb out of the folder.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name == "." || name == "..") return null;
            return Path.Combine(imagesDir, name);
        }

        // A name the destination can always put on disk: only
        // A-Z a-z 0-9 - _ . survive, with ALWAYS .jpg at the end, and two
        // pictures that simplify to the same word never overwrite each
        // other.
        public static string UniqueName(string img, Dictionary<string, bool> taken)
        {
            var sb = new StringBuilder();
            // The stem keeps dots, so "a.b.png" gives "a.b", while the original extension is
            // dropped for .jpg.
            var stem = Path.GetFileNameWithoutExtension(img) ?? "";
            foreach (var c in stem)
            {
                bool keep = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.';
                sb.Append(keep ? c : '-');
            }
            var safe = sb.ToString().Trim('-', '.', '_');
            while (safe.Contains("--")) safe = safe.Replace("--", "-");
            if (safe.Length > 80) safe = safe.Substring(0, 80).Trim('-', '.', '_');
            // When under half of the stem survives as non-dash characters, a numbered fallback is
            // used. "picture-N" is built from the count of names taken so far.
            if (safe.Length == 0 || safe.Replace("-", "").Length * 2 < stem.Length)
                safe = "picture-" + (taken.Count + 1).ToString(CultureInfo.InvariantCulture);
            var name = safe + ".jpg";
            int n = 2;
            // Suffixes start at 2. Checking against taken ignores case, so "A.jpg" and "a.jpg"
            // clash.
            while (taken.ContainsKey(name))
                name = safe + "-" + n++.ToString(CultureInfo.InvariantCulture) + ".jpg";
            taken[name] = true;
            return name;
        }

        // Points each product line's picture column at its moved name,
        // keeping the BOM and line endings as they were.
        public static byte[] RewriteImages(byte[] raw, Dictionary<string, string> renamed)
        {
            var text = Encoding.UTF8.GetString(raw);
            bool bom = text.Length > 0 && text[0] == '\uFEFF';
            if (bom) text = text.Substring(1);
            // Splitting on LF alone keeps each CR on its own line, so CRLF and LF files both come
            // back as they were.
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                bool cr = line.EndsWith("\r");
                var body = cr ? line.Substring(0, line.Length - 1) : line;
                var img = ImageOf(body);
                string to;
                if (img.Length > 0 && renamed.TryGetValue(img, out to))
                {
                    var f = body.Split('\t');
                    // ImageOf returned something only when the line had more than ImageColumn
                    // fields, so this index exists.
                    f[ImageColumn] = to;
                    lines[i] = string.Join("\t", f) + (cr ? "\r" : "");
                }
            }
            var joined = string.Join("\n", lines);
            var outb = Encoding.UTF8.GetBytes(joined);
            if (!bom) return outb;
            // The UTF-8 BOM is put back in front only when the input had one.
            var o = new byte[outb.Length + 3];
            o[0] = 0xEF; o[1] = 0xBB; o[2] = 0xBF;
            Array.Copy(outb, 0, o, 3, outb.Length);
            return o;
        }

    }
}
