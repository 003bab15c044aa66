/*
 * Writes and verifies a text manifest listing the files of a backup folder with their sizes and
 * SHA-256 digests. Entries are built with HashFile, serialized by Text and saved under FileName.
 * Check later reads that file through Parse and compares each listed file with what is on disk.
 * Parse accepts a manifest only when it has its header and a closing END line whose count matches
 * the rows, so a file cut off part way never verifies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    // ملف يرافق كل نسخة — اسم الملف، الحجم، البصمة، ولازمة في نهايته
    // تُعرف أن النسخة تمت كلها.
    //
    // السطر الأول: الرأس. بعده سطر لكل ملف: الاسم ثم الحجم ثم البصمة
    // مفصولة بتابوت. السطر الآخر: END مع عدد الأسطر وإلا لا يُصدّق.
    public static class BackupManifest
    {
        public const string FileName = "backup.manifest";
        public const string Header = "SolsaTec backup manifest 1";

        /// <summary>
        /// Digests from the stream's current position to its end and writes the 32 result bytes as
        /// 64 lowercase hex characters, two per byte.
        /// </summary>
        public static string Hash(Stream s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] b = sha.ComputeHash(s);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte x in b)
                {
                    sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        public static string HashFile(string path)
        {
            using (FileStream fs = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Hash(fs);
            }
        }

        public sealed class Entry
        {
            public string Path = "";
            public long Size;
            public string Sha256 = "";
        }

        /// <summary>
        /// Rows come out in the order the sequence yields them, each ending in CRLF, and n counts
        /// them for the END line; with no entries the text is just the header and END with a count
        /// of 0.
        /// </summary>
        public static string Text(IEnumerable<Entry> entries)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Header).Append("\r\n");
            int n = 0;
            foreach (Entry e in entries)
            {
                sb.Append(e.Path).Append('\t')
                    .Append(e.Size.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(e.Sha256).Append("\r\n");
                n++;
            }
            sb.Append("END\t").Append(n.ToString(CultureInfo.InvariantCulture))
                .Append("\r\n");
            return sb.ToString();
        }

        // يرجع null إن لم يكن مقروءاً أو لم يطابق اللازمة.
        public static List<Entry> Parse(string text)
        {
            if (text == null)
            {
                return null;
            }
            // Normalizing CRLF to LF lets files saved with either line ending parse the same way,
            // and the header test ignores a leading byte order mark.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0].TrimStart('\uFEFF') != Header)
            {
                return null;
            }
            List<Entry> a = new List<Entry>();
            for (int i = 1; i < lines.Length; i++)
            {
                string l = lines[i];
                // Blank lines are skipped rather than rejected, including the empty piece after
                // the final newline.
                if (l.Length == 0)
                {
                    continue;
                }
                string[] p = l.Split('\t');
                // The END count must be plain digits equal to the rows read so far, so END with 3
                // after two rows gives null; anything after a valid END line is never read.
                if (p[0] == "END")
                {
                    int n;
                    if (p.Length > 1 && int.TryParse(p[1],
                            NumberStyles.None, CultureInfo.InvariantCulture, out n)
                        && n == a.Count)
                    {
                        return a;
                    }
                    return null;
                }
                long sz;
                // A row needs at least three tab fields, a non-empty name, a 64-character hash and
                // a size of digits only, so a signed or blank size fails; extra fields are
                // ignored.
                if (p.Length < 3 || p[0].Length == 0 || p[2].Length != 64
                    || !long.TryParse(p[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out sz))
                {
                    return null;
                }
                a.Add(new Entry { Path = p[0], Size = sz, Sha256 = p[2] });
            }
            return null;
        }

        // "" إن طابقت النسخة الملف. وإلا سبب قصير.
        public static string Check(string dir, bool hashes)
        {
            // Stops at the first problem, in this order: manifest present, manifest complete, name
            // free of .. and not rooted, file present, length equal to Size, and only when hashes
            // is true the digest, which means reading every byte.
            string m = System.IO.Path.Combine(dir, FileName);
            if (!File.Exists(m))
            {
                return "no manifest";
            }
            List<Entry> es = Parse(File.ReadAllText(m, Encoding.UTF8));
            if (es == null)
            {
                return "the manifest is cut short";
            }
            foreach (Entry e in es)
            {
                if (e.Path.IndexOf("..", StringComparison.Ordinal) >= 0
                    || System.IO.Path.IsPathRooted(e.Path))
                {
                    return "a bad name: " + e.Path;
                }
                string f = System.IO.Path.Combine(
                    dir, e.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
                FileInfo fi = new FileInfo(f);
                if (!fi.Exists)
                {
                    return "missing: " + e.Path;
                }
                if (fi.Length != e.Size)
                {
                    return "wrong size: " + e.Path;
                }
                // The comparison is ordinal, so a digest stored in uppercase hex would not match
                // the lowercase text Hash returns.
                if (hashes && HashFile(f) != e.Sha256)
                {
                    return "changed: " + e.Path;
                }
            }
            return "";
        }
    }
}
