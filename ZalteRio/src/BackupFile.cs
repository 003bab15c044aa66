using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>What a backup file promised, read without applying it.</summary>
    public sealed class BackupFileInfo
    {
        public int Files, Pictures, SalesDays;
        public long Bytes;
        public bool HasSettings, HasProducts, HasCustomers, HasUsers, HasSales;
        public string Get(string key) { string v; return Header.TryGetValue(key, out v) ? v : ""; }
        public string Shop { get { return Get("shop"); } }
        public string Time { get { return Get("time"); } }
        public string Version { get { return Get("version"); } }
        /// <summary>
        /// Matched without regard to case.
        /// </summary>
        public bool FromCloud { get { return Version.StartsWith("cloud", StringComparison.OrdinalIgnoreCase); } }
        public bool HasData { get { return HasSettings || HasProducts || HasCustomers || HasUsers || HasSales; } }
        public readonly Dictionary<string, string> Header = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class BackupFileException : Exception
    {
        public readonly string Key;
        /// <summary>
        /// The message is localized from the key, while Key keeps the raw id for callers to branch
        /// on.
        /// </summary>
        public BackupFileException(string key, params object[] args) : base(L.T(key, args)) { Key = key; }
    }

    /// <summary>The one-file backup. Flat on purpose, so it stays one file that is
    /// readable in the worst case from a text editor: a preamble of tab-separated
    /// header lines, then <c>--- FILE name [base64] length</c>, then that many bytes,
    /// then a newline, for every entry.
    /// </summary>
    public static class BackupFile
    {
        /// <summary>The first line of every file.</summary>
        public const string Magic = "SolsaTec backup 1";
        public const string InfoName = "bundle.info";

        // Re-checked here rather than trusted: a name is where the payload is
        // written when the file is unpacked.
        static readonly Regex SafeRx = new Regex("^[A-Za-z0-9][A-Za-z0-9._-]*(/[A-Za-z0-9][A-Za-z0-9._-]*)*$", RegexOptions.CultureInvariant);
        public static bool SafeName(string name)
        {
            // Null, blank and names over 200 characters are refused before the regex runs.
            if (string.IsNullOrEmpty(name) || name.Trim().Length == 0 || name.Length > 200) return false;
            if (!SafeRx.IsMatch(name)) return false;
            // The regex already lets each segment start only with a letter or digit, so this check
            // stands against "." and ".." segments as well.
            foreach (string seg in name.Split('/')) if (seg == "." || seg == "..") return false;
            return true;
        }

        /// <summary>What the file promises, read without applying it and without
        /// writing a byte to disk — the operator must see how many files, how many
        /// days, from which shop and at what time before he is asked to confirm.
        /// The count the operator is shown and the verdict come from the same pass
        /// over the same entries, so the two cannot disagree.</summary>
        public static BackupFileInfo Check(Stream s)
        {
            return Read(s, null);
        }

        /// <summary>One file's bytes, already taken off the wire — returns the same
        /// count the streaming reader returns for a file, so Unpack(raw, dir) and
        /// UnpackFile of the saved file agree. Used where the upload arrived whole.</summary>
        public static BackupFileInfo Unpack(byte[] raw, string dir)
        {
            if (raw == null || raw.Length == 0) throw new BackupFileException("rf_empty");
            // Reading twice means a refused file writes nothing to the directory.
            using (var ms = new MemoryStream(raw, false)) Check(ms);          // verdict before bytes
            using (var ms = new MemoryStream(raw, false)) return Read(ms, dir);
        }

        public static BackupFileInfo UnpackFile(string file, string dir)
        {
            try
            {
                // A zero-length file reports empty rather than not a backup.
                if (new FileInfo(file).Length == 0) throw new BackupFileException("rf_empty");
                // Verdict first. Writing as you read would leave the shop's data
                // directory holding the files of a backup that was then refused.
                using (var a = OpenRead(file)) Check(a);
                using (var a = OpenRead(file)) return Read(a, dir);
            }
            catch (BackupFileException) { throw; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is NotSupportedException || ex is ArgumentException)
            { throw new BackupFileException("rf_cannot_read", ex.Message); }
        }

        static FileStream OpenRead(string file)
        {
            // ReadWrite sharing lets the file be read while another process still holds it open.
            return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
        }

        static BackupFileInfo Read(Stream input, string dir)
        {
            return Read(input, dir, null);
        }

        /// <summary>Hand each entry to a caller that stores the bytes somewhere of its
        /// own instead of in a data directory.</summary>
        public static BackupFileInfo ReadEntries(byte[] raw, EntrySink sink)
        {
            if (raw == null || raw.Length == 0) throw new BackupFileException("rf_empty");
            using (var ms = new MemoryStream(raw, false)) return Read(ms, null, sink);
        }

        public delegate void EntrySink(string name, byte[] data);

        static BackupFileInfo Read(Stream input, string dir, EntrySink sink)
        {
            var info = new BackupFileInfo();
            // Buffered AND bounded: byte-wise line reads stay cheap, and an untrusted
            // file cannot make this process allocate without limit.
            const int MaxLine = 100000;
            const int MaxEntry = 512 * 1024 * 1024;
            // A MemoryStream is already cheap byte by byte, so only other streams are wrapped.
            Stream s = input is BufferedStream || input is MemoryStream ? input : new BufferedStream(input, 65536);
            bool truncated;
            // The magic line is read with a 64-byte limit, so a file that is not a backup is
            // refused without reading a long line.
            string first = ReadLine(s, 64, out truncated);
            if (first == null) throw new BackupFileException("rf_empty");
            // A UTF-8 byte order mark added by a text editor is tolerated.
            if (first.Length > 0 && first[0] == '\uFEFF') first = first.Substring(1);
            if (truncated || first != Magic) throw new BackupFileException("rf_not_backup");
            // Created only after the magic line has passed.
            if (dir != null) Directory.CreateDirectory(dir);
            bool inPayload = false, afterLastEntry = false;
            string last = "";
            // Every distinct entry under sales/ counts as one day.
            var salesDays = new Dictionary<string, bool>(StringComparer.Ordinal);
            for (;;)
            {
                string line = ReadLine(s, MaxLine, out truncated);
                if (line == null) break;
                if (truncated)
                    throw new BackupFileException("rf_damaged", last.Length > 0 ? last : Magic);
                // A blank line after the entries marks the end; any later content is damage.
                if (line.Length == 0) { if (inPayload) afterLastEntry = true; continue; }
                if (afterLastEntry)
                    throw new BackupFileException("rf_damaged", last);
                if (line.StartsWith("--- FILE ", StringComparison.Ordinal))
                {
                    inPayload = true;
                    // Names cannot hold spaces, so the split gives name, an optional "base64",
                    // then the length.
                    string[] p = line.Substring(9).Split(' ');
                    if (p.Length < 2 || p.Length > 3) throw new BackupFileException("rf_bad_entry", Short(line));
                    string name = p[0];
                    bool b64 = p.Length == 3 && p[1] == "base64";
                    if (p.Length == 3 && !b64) throw new BackupFileException("rf_bad_entry", Short(line));
                    if (!SafeName(name)) throw new BackupFileException("rf_bad_name", Short(name));
                    int len;
                    // NumberStyles.None refuses signs and spaces; the 512 MiB cap limits the
                    // buffer allocated before any byte is read.
                    if (!int.TryParse(p[p.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out len)
                        || len < 0 || len > MaxEntry)
                        throw new BackupFileException("rf_bad_entry", Short(line));

                    byte[] data = new byte[len];
                    int got = 0;
                    while (got < len)
                    {
                        int r = s.Read(data, got, len - got);
                        if (r <= 0) throw new BackupFileException("rf_cut", name);
                        got += r;
                    }
                    // Each payload must be followed by a newline or end of file; anything else
                    // means the length was wrong.
                    int term = s.ReadByte();
                    if (term != -1 && term != 10)
                        throw new BackupFileException("rf_damaged", name);

                    if (b64)
                    {
                        // Invalid base64 is reported as damage, naming the entry.
                        try { data = Convert.FromBase64String(Encoding.ASCII.GetString(data)); }
                        catch (FormatException) { throw new BackupFileException("rf_damaged", name); }
                    }

                    last = name;
                    info.Files++;
                    // Bytes counts decoded payload, not bytes in the file.
                    info.Bytes += data.Length;
                    Note(info, name, salesDays);

                    if (sink != null) sink(name, data);
                    if (dir != null)
                    {
                        // The name passed SafeName, so the combined path stays under dir.
                        string file = Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllBytes(file, data);
                    }
                    continue;
                }
                // Header text after an entry means the file is damaged.
                if (inPayload) throw new BackupFileException("rf_damaged", last);
                string[] kv = line.Split('\t');
                // A line with several tab pairs sets each pair; an odd trailing field is ignored.
                if (kv.Length == 2) info.Header[kv[0].Trim()] = kv[1].Trim();
                else
                {
                    // Header lines are accepted only before the first entry.
                    for (int i = 0; i + 1 < kv.Length; i += 2) info.Header[kv[i].Trim()] = kv[i + 1].Trim();
                }
            }
            // The day count is finished at the end of the stream; everything else was
            // decided on the way.
            info.SalesDays = salesDays.Count;

            // A bundle with only pictures or unknown files is refused; entries already written to
            // dir stay, which is why the unpack methods run Check first.
            if (info.Files == 0 || !info.HasData) throw new BackupFileException("rf_no_data");
            // Write the preamble once all the checks have passed, unless the bundle
            // contained its own.
            if (dir != null && !File.Exists(Path.Combine(dir, InfoName)))
            {
                var p = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in info.Header) p.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
                File.WriteAllText(Path.Combine(dir, InfoName), p.ToString(), new UTF8Encoding(false));
            }
            return info;
        }

        /// <summary>What one entry tells the operator, judged by its NAME. A sales day
        /// is counted but never listed, so one file under sales/ is enough to call the
        /// data present.</summary>
        static void Note(BackupFileInfo info, string name, Dictionary<string, bool> salesDays)
        {
            if (name == "settings.txt") info.HasSettings = true;
            else if (name == "products.txt") info.HasProducts = true;
            else if (name == "customers.txt" || name == "credit.tsv") info.HasCustomers = true;
            else if (name == "users.txt") info.HasUsers = true;
            else if (name.StartsWith("sales/", StringComparison.Ordinal)) { info.HasSales = true; salesDays[name] = true; }
            else if (name.StartsWith("images/", StringComparison.Ordinal) && name.IndexOf('/', 7) < 0) info.Pictures++;
        }

        static string Short(string s)
        {
            s = s ?? "";
            // Shortened to 60 characters for the error message.
            return s.Length <= 60 ? s : s.Substring(0, 60) + "…";
        }

        /// <summary>One line, reading at most <paramref name="max"/> bytes of it; a
        /// longer line sets <paramref name="tooLong"/>.</summary>
        static string ReadLine(Stream s, int max, out bool tooLong)
        {
            tooLong = false;
            var ms = new MemoryStream(); int b; bool any = false;
            while ((b = s.ReadByte()) != -1)
            {
                any = true;
                if (b == 10) break;
                // The length is checked before the write, so at most max bytes are kept and the
                // rest of the line is left unread.
                if (ms.Length >= max) { tooLong = true; break; }
                ms.WriteByte((byte)b);
            }
            // Null only at true end of stream; an empty line returns "".
            if (!any) return null;
            // A trailing CR is dropped, so files saved with CRLF line endings still read.
            return Encoding.UTF8.GetString(ms.ToArray()).TrimEnd('\r');
        }
    }
}
