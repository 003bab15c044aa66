using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The commands answered offline, kept in order in queue.tsv in the till's folder until the
    /// cloud has them. Each line is a tag and the record: P a pending command (the last line for
    /// a key wins), D one the cloud kept with its final number, F one it refused. With a protector
    /// the record is the protected JSON in Base64, so it contains no tab or line break.
    /// </summary>
    public sealed class OfflineQueue
    {
        public const string FileName = "queue.tsv";

        public readonly List<OfflineCommand> Pending = new List<OfflineCommand>();
        public readonly List<OfflineDone> Done = new List<OfflineDone>();
        public readonly List<OfflineFailed> Failed = new List<OfflineFailed>();

        private readonly string _dir;
        private readonly IQueueProtector _protector;
        private readonly Action<string> _log;
        private readonly object _lock = new object();

        public OfflineQueue(string dir, IQueueProtector protector, Action<string> log)
        {
            _dir = dir;
            _protector = protector ?? new PlainProtector();
            _log = log ?? delegate { };
        }

        public string Path { get { return System.IO.Path.Combine(_dir ?? "", FileName); } }

        public int Count { get { lock (_lock) return Pending.Count; } }

        /// <summary>Queued sales and returns: their receipts are stored once the cloud has them.</summary>
        public int ReceiptsWaiting
        {
            get { lock (_lock) return Pending.FindAll(c => c.Kind == OfflineCommand.Sale || c.Kind == OfflineCommand.Return).Count; }
        }

        /// <summary>The highest idempotency sequence held by any command the queue knows.</summary>
        public long HighestSeq
        {
            get
            {
                lock (_lock)
                {
                    long top = 0;
                    foreach (OfflineCommand c in Pending) top = Math.Max(top, c.Seq);
                    foreach (OfflineDone d in Done) top = Math.Max(top, d.Seq);
                    foreach (OfflineFailed f in Failed) if (f.Command != null) top = Math.Max(top, f.Command.Seq);
                    return top;
                }
            }
        }

        /// <summary>The highest till receipt number of the series still waiting in the queue.</summary>
        public long HighestLocalSeq(string series)
        {
            long top = 0;
            lock (_lock)
            {
                foreach (OfflineCommand c in Pending)
                {
                    string s;
                    long n;
                    if (ReceiptNumbers.TryParse(JsonText.Str(JsonText.ParseObject(c.Body), "number"), out s, out n) && s == series && n > top) top = n;
                }
            }
            return top;
        }

        public OfflineCommand First { get { lock (_lock) return Pending.Count > 0 ? Pending[0] : null; } }

        public void Load()
        {
            lock (_lock)
            {
                Pending.Clear();
                Done.Clear();
                Failed.Clear();
                if (!File.Exists(Path)) return;
                foreach (string raw in DurableFiles.ReadAllLinesShared(Path))
                {
                    int tab = raw.IndexOf('\t');
                    if (tab <= 0) continue;
                    object o;
                    try
                    {
                        string rec = raw.Substring(tab + 1).Trim();
                        o = JsonText.Parse(_protector is PlainProtector ? rec
                            : Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(rec))));
                    }
                    catch (Exception)
                    {
                        _log("offline queue: skipped a line that does not read");
                        continue;
                    }
                    string tag = raw.Substring(0, tab);
                    if (tag == "P")
                    {
                        OfflineCommand c = OfflineCommand.FromJson(o);
                        int at = Pending.FindIndex(x => x.Key == c.Key);
                        if (at >= 0) Pending[at] = c; else Pending.Add(c);
                    }
                    else if (tag == "D")
                    {
                        Pending.RemoveAll(x => x.Key == JsonText.Str(o, "key"));
                        Done.Add(new OfflineDone
                        {
                            Seq = JsonText.Long(o, "seq"), FinalNo = JsonText.Long(o, "final"),
                            Provisional = JsonText.Str(o, "provisional"), Kind = JsonText.Str(o, "kind"),
                            Receipt = JsonText.Str(o, "receipt"), SyncedAt = JsonText.Str(o, "synced_at"),
                        });
                    }
                    else if (tag == "F")
                    {
                        OfflineCommand c = OfflineCommand.FromJson(JsonText.Get(o, "command"));
                        Pending.RemoveAll(x => x.Key == c.Key);
                        Failed.Add(new OfflineFailed
                        {
                            Command = c, Code = JsonText.Str(o, "code"), Reason = JsonText.Str(o, "reason"),
                            At = JsonText.Str(o, "at"),
                        });
                    }
                }
            }
        }

        /// <summary>Writes the attempt down before the call, so a crash during it still leaves a trace.</summary>
        public void MarkTried(OfflineCommand c)
        {
            lock (_lock) Append("P", c.ToJson().Set("attempts", c.Attempts + 1));
        }

        public void Fail(OfflineCommand c, string code, string reason, string at)
        {
            lock (_lock)
            {
                OfflineFailed f = new OfflineFailed { Command = c, Code = code ?? "", Reason = reason ?? "", At = at ?? "" };
                Append("F", FailedJson(f));
                Pending.Remove(c);
                Failed.Add(f);
            }
        }

        /// <summary>Moves the command to Done with its final number; answers its slot there.</summary>
        public int MarkDone(OfflineCommand c, long finalNo, string receipt, string at)
        {
            lock (_lock)
            {
                OfflineDone d = new OfflineDone
                {
                    Seq = c.Seq, FinalNo = finalNo, Provisional = c.Provisional, Kind = c.Kind,
                    Receipt = receipt ?? "", SyncedAt = at ?? "",
                };
                Append("D", DoneJson(d).Set("key", c.Key));
                Pending.Remove(c);
                Done.Add(d);
                return Done.Count - 1;
            }
        }

        /// <summary>Rewrites the file with one line per record, dropping the superseded ones.</summary>
        public void Compact()
        {
            lock (_lock)
            {
                StringBuilder sb = new StringBuilder();
                foreach (OfflineDone d in Done) sb.Append(Line("D", DoneJson(d)));
                foreach (OfflineFailed f in Failed) sb.Append(Line("F", FailedJson(f)));
                foreach (OfflineCommand c in Pending) sb.Append(Line("P", c.ToJson()));
                Directory.CreateDirectory(_dir);
                WriteDurable(Path, sb.ToString());
            }
        }

        /// <summary>The final number the cloud gave the command with this provisional number.</summary>
        public bool TryFinal(string provisional, out long final)
        {
            final = 0;
            lock (_lock)
                foreach (OfflineDone d in Done)
                    if (d.Provisional == provisional && d.FinalNo > 0) { final = d.FinalNo; return true; }
            return false;
        }

        /// <summary>The cloud's id for a customer made offline under a local id; null when not known.</summary>
        public string MappedCustomer(string local)
        {
            lock (_lock)
                foreach (OfflineDone d in Done)
                {
                    if (d.Kind != OfflineCommand.Customer || d.Provisional != local || d.Receipt.Length == 0) continue;
                    try { return JsonText.Str(JsonText.Parse(d.Receipt), "id"); }
                    catch (FormatException) { return null; }
                }
            return null;
        }

        public static void WriteDurable(string path, string text)
        {
            WriteDurable(path, new UTF8Encoding(false).GetBytes(text ?? ""));
        }

        public static void WriteDurable(string path, byte[] bytes)
        {
            DurableFiles.Write(path, bytes ?? new byte[0]);
        }

        private static JsonObj DoneJson(OfflineDone d)
        {
            return JsonText.Obj().Set("seq", d.Seq).Set("final", d.FinalNo).Set("provisional", d.Provisional)
                .Set("kind", d.Kind).Set("receipt", d.Receipt).Set("synced_at", d.SyncedAt);
        }

        private static JsonObj FailedJson(OfflineFailed f)
        {
            return JsonText.Obj().Set("command", f.Command.ToJson()).Set("code", f.Code)
                .Set("reason", f.Reason).Set("at", f.At);
        }

        private string Line(string tag, JsonObj o)
        {
            string json = JsonText.Write(o);
            return tag + "\t" + (_protector is PlainProtector ? json
                : Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(json)))) + "\n";
        }

        private void Append(string tag, JsonObj o)
        {
            Directory.CreateDirectory(_dir);
            DurableFiles.Append(Path, Line(tag, o));
        }
    }

    /// <summary>What one run of the offline queue did.</summary>
    public sealed class ReplayResult
    {
        public CloudException Error;
        public ReplayStop Stop;
        public OfflineCommand Failed;
        public int Done;
        public readonly List<OfflineCommand> SetAside = new List<OfflineCommand>();
        public readonly List<int> Synced = new List<int>();
    }
}
