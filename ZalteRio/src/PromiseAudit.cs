/*
 * Keeps every change to an order's promised delivery time as one JSON object per line in an
 * append-only text file, and reads, filters, merges and exports those lines. PromiseAuditEntry.Of
 * turns a PromiseChange into an entry with clipped fields and a fresh id, Line writes it out and
 * Parse reads it back, returning null for anything unusable. PromiseAuditFile runs appends and
 * reads for one full path under a shared per-path lock and retries a busy write. For and Sorted
 * put a trail in order by the moment of change, Merge copies over the entries a target file lacks,
 * and Csv exports the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>One line of the delivery audit file: a single change to an order's promised date.</summary>
    public sealed class PromiseAuditEntry
    {
        public const int Version = 1;
        /// <summary>
        /// The three action values; Parse keeps a stored action only when it is one of these, and
        /// otherwise derives one again from From and To.
        /// </summary>
        public const string Set = "set", Change = "change", Clear = "clear";

        public string Order = "";
        public string Ordered = "";
        public string At = "";
        public string Utc = "";
        public string By = "";
        public string Action = "";
        public string From = "";
        public string To = "";
        public string Till = "";
        public string TillId = "";
        public string Id = "";

        /// <summary>No previous promise is a set, no new one a clear, anything else a change.</summary>
        public static string ActionOf(string from, string to)
        {
            // From is checked first, so an empty From with an empty To is a set, not a clear.
            if (string.IsNullOrEmpty(from)) return Set;
            return string.IsNullOrEmpty(to) ? Clear : Change;
        }

        /// <summary>
        /// Each field is clipped with the same widths Parse uses, so an entry read back from the
        /// file matches the one written. The id is a GUID in "N" form, 32 hex characters, which
        /// fits the 40-character clip Parse applies to it.
        /// </summary>
        public static PromiseAuditEntry Of(PromiseChange c, string order, string ordered, string till, string tillId)
        {
            if (c == null) return null;
            PromiseAuditEntry e = new PromiseAuditEntry
            {
                Order = Clean(order, 40),
                Ordered = Clean(ordered, 40),
                At = Clean(c.At, 40),
                By = Clean(c.By, 80),
                From = Clean(c.From, 60),
                To = Clean(c.To, 60),
                Till = Clean(till, 80),
                TillId = Clean(tillId, 80),
                Id = Guid.NewGuid().ToString("N")
            };
            // Derived from the clipped From and To, so the action always agrees with the stored
            // values.
            e.Action = ActionOf(e.From, e.To);
            DateTimeOffset at;
            // Utc is filled only when At parses as an ISO stamp; otherwise it stays empty and When
            // falls back to At.
            if (Stamps.TryParseIso(e.At, out at))
                e.Utc = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return e;
        }

        private static string Clean(string s, int max)
        {
            return OrderInfo.Cut(s, max);
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj()
                .Set("v", (long)Version)
                .Set("order", Order)
                .Set("ordered", Ordered)
                .Set("at", At)
                .Set("utc", Utc)
                .Set("by", By)
                .Set("action", Action)
                .Set("from", From)
                .Set("to", To)
                .Set("till", Till)
                .Set("till_id", TillId)
                .Set("id", Id);
        }

        /// <summary>One JSON object, CRLF-terminated.</summary>
        public string Line()
        {
            // Each entry ends with CRLF, so Read can split the file into lines and parse them one
            // at a time.
            return JsonText.Write(ToJson()) + "\r\n";
        }

        /// <summary>Null for an empty, malformed or non-object line.</summary>
        public static PromiseAuditEntry Parse(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            // The byte-order mark is removed so the first line of a file written with one still
            // parses.
            line = line.Trim().TrimStart('\uFEFF');
            // A line that does not start with a brace is rejected before the JSON parser runs.
            if (line.Length < 2 || line[0] != '{') return null;
            object json;
            try { json = JsonText.Parse(line); }
            catch (FormatException) { return null; }
            // Valid JSON that is not an object, such as an array or a bare string, counts as
            // unreadable.
            if (!(json is IDictionary<string, object>)) return null;
            PromiseAuditEntry e = new PromiseAuditEntry
            {
                Order = Clean(JsonText.Str(json, "order"), 40),
                Ordered = Clean(JsonText.Str(json, "ordered"), 40),
                At = Clean(JsonText.Str(json, "at"), 40),
                Utc = Clean(JsonText.Str(json, "utc"), 40),
                By = Clean(JsonText.Str(json, "by"), 80),
                From = Clean(JsonText.Str(json, "from"), 60),
                To = Clean(JsonText.Str(json, "to"), 60),
                Till = Clean(JsonText.Str(json, "till"), 80),
                TillId = Clean(JsonText.Str(json, "till_id"), 80),
                Id = Clean(JsonText.Str(json, "id"), 40)
            };
            string action = JsonText.Str(json, "action");
            // A missing or unknown action is recomputed from From and To rather than kept.
            e.Action = action == Set || action == Change || action == Clear ? action : ActionOf(e.From, e.To);
            // A line with neither an order nor a stamp carries nothing to show, so it is dropped
            // like a malformed one.
            if (e.Order.Length == 0 && e.At.Length == 0) return null;
            return e;
        }

        /// <summary>The moment of the change: the UTC stamp, else the local one, else MinValue.</summary>
        public DateTimeOffset When
        {
            get
            {
                DateTimeOffset at;
                // Neither stamp parsing gives MinValue, so such entries sort before every dated
                // entry in Sorted.
                if (DeliveryPromises.TryUtc(Utc, out at)) return at;
                if (Stamps.TryParseIso(At, out at)) return at;
                return DateTimeOffset.MinValue;
            }
        }
    }

    /// <summary>The append-only file of every promise change.</summary>
    public static class PromiseAuditFile
    {
        public const string FileName = "delivery-audit.txt";

        public static readonly string[] CsvColumns = new string[]
        { "order", "ordered_at", "changed_at", "changed_utc", "by", "action",
          "from", "to", "till", "till_id", "id" };

        /// <summary>
        /// One lock object per full path, with keys that ignore case. Entries are never removed.
        /// The lock only orders threads inside this process.
        /// </summary>
        private static readonly Dictionary<string, object> _locks =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One lock object per full path.</summary>
        private static object LockOf(string path)
        {
            // Normalising to a full path makes relative and absolute spellings of the same file
            // share one lock.
            string full = Path.GetFullPath(path);
            // The dictionary itself is locked only for the lookup and insert, not for the file
            // work.
            lock (_locks)
            {
                object l;
                if (!_locks.TryGetValue(full, out l))
                {
                    l = new object();
                    _locks[full] = l;
                }
                return l;
            }
        }

        /// <summary>Appends the entries in one write, retrying a busy file a few times.</summary>
        public static void Append(string path, IEnumerable<PromiseAuditEntry> entries)
        {
            if (entries == null) return;
            // All lines are built first so the entries reach the file in a single
            // DurableFiles.Append call.
            StringBuilder text = new StringBuilder();
            foreach (PromiseAuditEntry e in entries)
                if (e != null) text.Append(e.Line());
            if (text.Length == 0) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            lock (LockOf(path))
            {
                // Attempts run from 0 to 20. That gives 21 tries with 20 pauses of 25 ms, about
                // half a second, before the last IOException is rethrown. Other exceptions are not
                // retried.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        DurableFiles.Append(path, text.ToString());
                        return;
                    }
                    catch (IOException)
                    {
                        if (attempt >= 20) throw;
                        Thread.Sleep(25);
                    }
                }
            }
        }

        public static void Append(string path, PromiseAuditEntry e)
        {
            if (e != null) Append(path, new PromiseAuditEntry[] { e });
        }

        /// <summary>Every readable entry; malformed lines are skipped.</summary>
        public static List<PromiseAuditEntry> Read(string path)
        {
            List<PromiseAuditEntry> list = new List<PromiseAuditEntry>();
            // A missing path or file gives an empty list, not an error.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return list;
            // Reading under the same lock keeps a read from overlapping an append made by this
            // process.
            lock (LockOf(path))
            {
                foreach (string line in DurableFiles.ReadAllLinesShared(path))
                {
                    PromiseAuditEntry e = PromiseAuditEntry.Parse(line);
                    if (e != null) list.Add(e);
                }
            }
            return list;
        }

        /// <summary>
        /// One order's trail, oldest first. An entry without an ordered stamp, or an empty
        /// <paramref name="ordered"/>, matches on the order number alone.
        /// </summary>
        public static List<PromiseAuditEntry> For(IEnumerable<PromiseAuditEntry> all, string order, string ordered)
        {
            List<PromiseAuditEntry> list = new List<PromiseAuditEntry>();
            if (all == null || string.IsNullOrEmpty(order)) return list;
            foreach (PromiseAuditEntry e in all)
            {
                // Order numbers are compared exactly, with case and ordinal comparison.
                if (e.Order != order) continue;
                // When both the entry and the caller have an ordered stamp, the stamps must match
                // exactly. Otherwise the order number alone decides.
                if (string.IsNullOrEmpty(ordered) || e.Ordered.Length == 0 || e.Ordered == ordered) list.Add(e);
            }
            return Sorted(list);
        }

        /// <summary>By moment of change; equal moments keep their file order.</summary>
        public static List<PromiseAuditEntry> Sorted(IEnumerable<PromiseAuditEntry> list)
        {
            // List.Sort is not stable, so the original position is carried along as the
            // tie-breaker for equal moments.
            List<KeyValuePair<int, PromiseAuditEntry>> indexed = new List<KeyValuePair<int, PromiseAuditEntry>>();
            int n = 0;
            foreach (PromiseAuditEntry e in list)
                indexed.Add(new KeyValuePair<int, PromiseAuditEntry>(n++, e));
            indexed.Sort(delegate (KeyValuePair<int, PromiseAuditEntry> a, KeyValuePair<int, PromiseAuditEntry> b)
            {
                int cmp = a.Value.When.CompareTo(b.Value.When);
                return cmp != 0 ? cmp : a.Key.CompareTo(b.Key);
            });
            List<PromiseAuditEntry> sorted = new List<PromiseAuditEntry>();
            foreach (KeyValuePair<int, PromiseAuditEntry> kv in indexed) sorted.Add(kv.Value);
            return sorted;
        }

        /// <summary>
        /// Appends to <paramref name="intoPath"/> the entries of <paramref name="fromPath"/> it
        /// does not hold yet, matched by id (or by the whole line when there is none), each
        /// copy counted once. Returns how many were added.
        /// </summary>
        public static int Merge(string fromPath, string intoPath)
        {
            if (string.IsNullOrEmpty(fromPath) || !File.Exists(fromPath)) return 0;
            // Counts act as a multiset. If the target holds key K twice and the source holds K
            // three times, the first two source copies use up the counts and only the third is
            // added.
            Dictionary<string, int> have = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (PromiseAuditEntry e in Read(intoPath))
            {
                string key = KeyOf(e);
                int count;
                have.TryGetValue(key, out count);
                have[key] = count + 1;
            }
            List<PromiseAuditEntry> added = new List<PromiseAuditEntry>();
            foreach (PromiseAuditEntry e in Read(fromPath))
            {
                string key = KeyOf(e);
                int count;
                if (have.TryGetValue(key, out count) && count > 0) have[key] = count - 1;
                else added.Add(e);
            }
            // Append writes nothing when no entry was added.
            Append(intoPath, added);
            return added.Count;
        }

        private static string KeyOf(PromiseAuditEntry e)
        {
            // Without an id the key is the whole serialized line, so only entries identical in
            // every field match.
            return e.Id.Length > 0 ? "id:" + e.Id : "line:" + e.Line();
        }

        public static List<string[]> Rows(IEnumerable<PromiseAuditEntry> list)
        {
            List<string[]> rows = new List<string[]>();
            foreach (PromiseAuditEntry e in list)
                rows.Add(new string[] { e.Order, e.Ordered, e.At, e.Utc, e.By, e.Action, e.From, e.To, e.Till, e.TillId, e.Id });
            return rows;
        }

        public static string Csv(IEnumerable<PromiseAuditEntry> list)
        {
            StringBuilder csv = new StringBuilder();
            csv.Append(string.Join(",", CsvColumns)).Append("\r\n");
            foreach (string[] row in Rows(list))
                csv.Append(SalesExport.Join(SalesExport.SafeCells(row), ",")).Append("\r\n");
            return csv.ToString();
        }
    }
}
