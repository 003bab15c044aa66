/*
 * Records card-terminal and QR payment attempts as an append-only log of lines. PaymentJournal
 * keeps an in-memory map keyed by payment key and writes each Begin or Save as one appended line,
 * optionally protected and base64-encoded. On Load it replays all lines in order, and the last
 * line for a key wins. Find and All hand out copies, so changes persist only through Save. Compact
 * rewrites the store with one line per entry still worth keeping, and the two store classes hold
 * the lines in memory or in a file.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// One payment attempt as written to the journal. Every saved version of the same attempt
    /// shares its Key.
    /// </summary>
    public sealed class PaymentJournalEntry
    {
        public const string MethodTerminal = "terminal";

        public const string MethodQr = "qr";

        public string Key = "";

        public string SaleKey = "";

        public string Method = MethodTerminal;

        public string Provider = "";

        public PaymentKind Kind;

        public long AmountMinor;

        public string Currency = "";

        public JournalState State;

        public string Created = "";

        public string Updated = "";

        public string OriginalRef = "";

        public string OriginalKey = "";

        public string Note = "";

        public PaymentResult Result;

        public string QrId = "";

        public string QrPayload = "";

        public string ExpiresAt = "";

        public string Cart = "";

        public string SaleRef = "";

        public string Remark = "";

        public string RefundKey = "";

        public bool IsQr { get { return Method == MethodQr; } }
        /// <summary>
        /// Open covers a request that was sent or whose outcome is unknown; Unmatched is none of
        /// Open, AwaitsCommit or Done.
        /// </summary>
        public bool Open { get { return State == JournalState.Sent || State == JournalState.Unknown; } }

        public bool AwaitsCommit { get { return State == JournalState.Approved; } }

        /// <summary>
        /// Only Done entries can be dropped by PaymentJournal.Compact.
        /// </summary>
        public bool Done
        {
            get { return State == JournalState.Committed || State == JournalState.Closed || State == JournalState.Refunded; }
        }

        /// <summary>
        /// Returns def when ExpiresAt is empty or does not parse as an ISO stamp.
        /// </summary>
        public DateTimeOffset ExpiresAtOr(DateTimeOffset def)
        {
            DateTimeOffset d;
            return Stamps.TryParseIso(ExpiresAt, out d) ? d : def;
        }

        /// <summary>
        /// Rebuilds the request from stored fields alone, so the same key and amount come back from
        /// a reloaded entry.
        /// </summary>
        public PaymentRequest Request()
        {
            return new PaymentRequest { Key = Key, Kind = Kind, AmountMinor = AmountMinor, Currency = Currency, OriginalRef = OriginalRef, OriginalKey = OriginalKey, Note = Note };
        }

        /// <summary>
        /// Deep copy by a JSON round trip, including Result, so the copy shares no objects with the
        /// original; anything ToJson does not write is lost.
        /// </summary>
        public PaymentJournalEntry Copy()
        {
            return FromJson(JsonText.Parse(JsonText.Write(ToJson())));
        }

        /// <summary>
        /// Core fields are always written. Optional text fields are written only when non-empty,
        /// and Result only when set.
        /// </summary>
        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj()
                .Set("key", Key).Set("sale", SaleKey).Set("method", Method).Set("provider", Provider)
                .Set("kind", KindName(Kind)).Set("amount", AmountMinor).Set("currency", Currency)
                .Set("state", StateName(State)).Set("created", Created).Set("updated", Updated);
            if (OriginalRef.Length > 0) { o.Set("orig_ref", OriginalRef); }
            if (OriginalKey.Length > 0) { o.Set("orig_key", OriginalKey); }
            if (Note.Length > 0) { o.Set("note", Note); }
            if (Result != null) { o.Set("result", Result.ToJson()); }
            if (QrId.Length > 0) { o.Set("qr_id", QrId); }
            if (QrPayload.Length > 0) { o.Set("qr_payload", QrPayload); }
            if (ExpiresAt.Length > 0) { o.Set("expires", ExpiresAt); }
            if (Cart.Length > 0) { o.Set("cart", Cart); }
            if (SaleRef.Length > 0) { o.Set("sale_ref", SaleRef); }
            if (Remark.Length > 0) { o.Set("remark", Remark); }
            if (RefundKey.Length > 0) { o.Set("refund_key", RefundKey); }
            return o;
        }

        /// <summary>
        /// Returns null for anything that is not a JSON object and for an entry without a key; Load
        /// counts either as skipped. A missing method reads as terminal.
        /// </summary>
        public static PaymentJournalEntry FromJson(object o)
        {
            if (!(o is IDictionary<string, object>)) { return null; }
            PaymentJournalEntry e = new PaymentJournalEntry();
            e.Key = JsonText.Str(o, "key");
            e.SaleKey = JsonText.Str(o, "sale");
            e.Method = JsonText.Str(o, "method", MethodTerminal);
            e.Provider = JsonText.Str(o, "provider");
            e.Kind = ParseKind(JsonText.Str(o, "kind"));
            e.AmountMinor = JsonText.Long(o, "amount");
            e.Currency = JsonText.Str(o, "currency");
            e.State = ParseState(JsonText.Str(o, "state"));
            e.Created = JsonText.Str(o, "created");
            e.Updated = JsonText.Str(o, "updated");
            e.OriginalRef = JsonText.Str(o, "orig_ref");
            e.OriginalKey = JsonText.Str(o, "orig_key");
            e.Note = JsonText.Str(o, "note");
            e.Result = PaymentResult.FromJson(JsonText.Obj(o, "result"));
            e.QrId = JsonText.Str(o, "qr_id");
            e.QrPayload = JsonText.Str(o, "qr_payload");
            e.ExpiresAt = JsonText.Str(o, "expires");
            e.Cart = JsonText.Str(o, "cart");
            e.SaleRef = JsonText.Str(o, "sale_ref");
            e.Remark = JsonText.Str(o, "remark");
            e.RefundKey = JsonText.Str(o, "refund_key");
            return e.Key.Length == 0 ? null : e;
        }

        /// <summary>
        /// Sale and any value other than Refund or Void are written as "sale", and ParseKind reads
        /// unknown text back as Sale.
        /// </summary>
        public static string KindName(PaymentKind k)
        {
            switch (k)
            {
                case PaymentKind.Refund: return "refund";
                case PaymentKind.Void: return "void";
                default: return "sale";
            }
        }

        public static PaymentKind ParseKind(string s)
        {
            return s == "refund" ? PaymentKind.Refund : s == "void" ? PaymentKind.Void : PaymentKind.Sale;
        }

        /// <summary>
        /// Sent is written through the default branch. ParseState maps "sent" back explicitly and
        /// any unknown or empty text to Unknown, which leaves such entries Open.
        /// </summary>
        public static string StateName(JournalState s)
        {
            switch (s)
            {
                case JournalState.Unknown: return "unknown";
                case JournalState.Approved: return "approved";
                case JournalState.Committed: return "committed";
                case JournalState.Closed: return "closed";
                case JournalState.Unmatched: return "unmatched";
                case JournalState.Refunded: return "refunded";
                default: return "sent";
            }
        }

        public static JournalState ParseState(string s)
        {
            switch (s)
            {
                case "sent": return JournalState.Sent;
                case "approved": return JournalState.Approved;
                case "committed": return JournalState.Committed;
                case "closed": return JournalState.Closed;
                case "unmatched": return JournalState.Unmatched;
                case "refunded": return JournalState.Refunded;
                default: return JournalState.Unknown;
            }
        }
    }

    /// <summary>
    /// Keeps lines in a list and locks on the list for each call; Read returns a snapshot copy.
    /// </summary>
    public sealed class MemoryJournalStore : IJournalStore
    {
        public readonly List<string> Lines = new List<string>();

        public List<string> Read()
        {
            lock (Lines) { return new List<string>(Lines); }
        }

        public void Append(string line)
        {
            lock (Lines) { Lines.Add(line); }
        }

        public void Replace(List<string> lines)
        {
            lock (Lines) { Lines.Clear(); Lines.AddRange(lines); }
        }
    }

    /// <summary>
    /// Store backed by one UTF-8 text file holding one line per written entry.
    /// </summary>
    public sealed class FileJournalStore : IJournalStore
    {
        public const string FileName = "payments.journal";

        private readonly string _path;

        public FileJournalStore(string path)
        {
            _path = path;
        }

        public string Path { get { return _path; } }

        /// <summary>
        /// A missing file reads as an empty journal, and blank lines are skipped.
        /// </summary>
        public List<string> Read()
        {
            List<string> lines = new List<string>();
            if (!System.IO.File.Exists(_path))
            {
                return lines;
            }
            foreach (string l in System.IO.File.ReadAllLines(_path, Encoding.UTF8))
            {
                if (l.Trim().Length > 0)
                {
                    lines.Add(l);
                }
            }
            return lines;
        }

        /// <summary>
        /// Each line ends with CRLF, matching Replace, so appended and rewritten files read the
        /// same way.
        /// </summary>
        public void Append(string line)
        {
            DurableFiles.Append(_path, line + "\r\n");
        }

        /// <summary>
        /// Rewrites the whole file in one write, as UTF-8 without a byte order mark.
        /// </summary>
        public void Replace(List<string> lines)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string l in lines)
            {
                sb.Append(l).Append("\r\n");
            }
            DurableFiles.Write(_path, new UTF8Encoding(false).GetBytes(sb.ToString()));
        }
    }

    /// <summary>
    /// Every public method takes _lock, and the first one to run loads the store if Load has not
    /// run yet.
    /// </summary>
    public sealed class PaymentJournal : IPaymentJournal
    {
        private readonly IJournalStore _store;

        private readonly IQueueProtector _protector;

        private readonly Action<string> _log;

        private readonly object _lock = new object();

        private readonly Dictionary<string, PaymentJournalEntry> _byKey = new Dictionary<string, PaymentJournalEntry>(StringComparer.Ordinal);

        /// <summary>
        /// Keys in order of first appearance; All returns entries and Compact rewrites them in this
        /// order.
        /// </summary>
        private readonly List<string> _order = new List<string>();

        private bool _loaded;

        /// <summary>
        /// Number of lines the last Load could not read, reset at the start of each Load.
        /// </summary>
        public int Skipped;

        public PaymentJournal(IJournalStore store)
            : this(store, null, null) { }

        public PaymentJournal(IJournalStore store, IQueueProtector protector, Action<string> log)
        {
            if (store == null) { throw new ArgumentNullException("store"); }
            _store = store;
            _protector = protector;
            _log = log ?? delegate { };
        }

        public static PaymentJournal InFolder(string dir, IQueueProtector protector, Action<string> log)
        {
            return new PaymentJournal(new FileJournalStore(System.IO.Path.Combine(dir, "payments.journal")), protector, log);
        }

        /// <summary>
        /// A later line for a known key replaces the entry but keeps its first position, so a key
        /// begun and then saved twice ends as one entry holding the last save. Lines that fail to
        /// read are counted and logged without their content, and loading carries on.
        /// </summary>
        public void Load()
        {
            lock (_lock)
            {
                _byKey.Clear();
                _order.Clear();
                Skipped = 0;
                foreach (string raw in _store.Read())
                {
                    PaymentJournalEntry e = Unwrap(raw);
                    if (e == null)
                    {
                        Skipped++;
                        _log("payment journal: skipped a line that does not read");
                        continue;
                    }
                    if (!_byKey.ContainsKey(e.Key))
                    {
                        _order.Add(e.Key);
                    }
                    _byKey[e.Key] = e;
                }
                _loaded = true;
            }
        }

        /// <summary>
        /// Callers already hold _lock; Load takes the same lock again, which the lock statement
        /// allows on the same thread.
        /// </summary>
        private void Ensure()
        {
            if (!_loaded)
            {
                Load();
            }
        }

        /// <summary>
        /// With a protector, the JSON is protected as UTF-8 bytes and written as base64. Every line
        /// in such a store must then be read back with the same protector.
        /// </summary>
        private string Wrap(PaymentJournalEntry e)
        {
            string json = JsonText.Write(e.ToJson());
            return _protector == null ? json : Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// Any failure, including bad base64, an unprotect error or bad JSON, gives null instead of
        /// throwing.
        /// </summary>
        private PaymentJournalEntry Unwrap(string line)
        {
            try
            {
                string json = line.Trim();
                if (_protector != null)
                {
                    json = Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(json)));
                }
                return PaymentJournalEntry.FromJson(JsonText.Parse(json));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a copy, so the caller's changes are kept only once passed to Save.
        /// </summary>
        public PaymentJournalEntry Find(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            lock (_lock)
            {
                Ensure();
                PaymentJournalEntry e;
                return _byKey.TryGetValue(key, out e) ? e.Copy() : null;
            }
        }

        /// <summary>
        /// Returns false without writing when the key already exists, so a repeated Begin does not
        /// create a second attempt. The line is appended before the map is updated, so if the store
        /// throws, the in-memory state is unchanged.
        /// </summary>
        public bool Begin(PaymentJournalEntry e)
        {
            if (e == null || Fmt.IsBlank(e.Key))
            {
                throw new ArgumentException("payment journal: an entry needs its key");
            }
            lock (_lock)
            {
                Ensure();
                if (_byKey.ContainsKey(e.Key))
                {
                    return false;
                }
                PaymentJournalEntry mine = e.Copy();
                _store.Append(Wrap(mine));
                _byKey[mine.Key] = mine;
                _order.Add(mine.Key);
                return true;
            }
        }

        /// <summary>
        /// Throws when the key was never begun. Otherwise it appends the full entry as a new line,
        /// which Load prefers over earlier lines for that key.
        /// </summary>
        public void Save(PaymentJournalEntry e)
        {
            if (e == null || Fmt.IsBlank(e.Key))
            {
                throw new ArgumentException("payment journal: an entry needs its key");
            }
            lock (_lock)
            {
                Ensure();
                if (!_byKey.ContainsKey(e.Key))
                {
                    throw new InvalidOperationException("payment journal: " + e.Key + " was never begun");
                }
                PaymentJournalEntry mine = e.Copy();
                _store.Append(Wrap(mine));
                _byKey[mine.Key] = mine;
            }
        }

        public List<PaymentJournalEntry> All()
        {
            lock (_lock)
            {
                Ensure();
                List<PaymentJournalEntry> l = new List<PaymentJournalEntry>();
                foreach (string k in _order)
                {
                    l.Add(_byKey[k].Copy());
                }
                return l;
            }
        }

        /// <summary>
        /// Drops entries that are Done and whose Updated stamp parses and is before keepFrom. Other
        /// entries are kept, including Open, approved and unmatched ones and any with an unreadable
        /// stamp. Each kept entry is written once, so older lines for its key disappear. The store
        /// is replaced before the map is pruned, and the return value is the number of entries
        /// dropped.
        /// </summary>
        public int Compact(DateTimeOffset keepFrom)
        {
            lock (_lock)
            {
                Ensure();
                List<string> keep = new List<string>();
                List<string> order = new List<string>();
                int dropped = 0;
                foreach (string key in _order)
                {
                    PaymentJournalEntry e = _byKey[key];
                    DateTimeOffset u;
                    if (e.Done && Stamps.TryParseIso(e.Updated, out u) && u < keepFrom)
                    {
                        dropped++;
                        continue;
                    }
                    order.Add(key);
                    keep.Add(Wrap(e));
                }
                _store.Replace(keep);
                foreach (string k in new List<string>(_order))
                {
                    if (!order.Contains(k))
                    {
                        _byKey.Remove(k);
                    }
                }
                _order.Clear();
                _order.AddRange(order);
                return dropped;
            }
        }
    }
}
