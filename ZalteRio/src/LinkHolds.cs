using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>
    /// The mirror's book of card-link holds: a till reserves a customer's credit or
    /// points here before it books a sale. Not a sale, no stock movement.
    ///
    /// Every change is appended to a tab-separated file and replayed on load. A hold
    /// stays open until the till releases it or the receipt it was for is settled.
    /// </summary>
    public sealed class LinkHoldBook
    {
        public const string Credit = "credit";
        public const string Points = "points";

        public const string FileName = "link-holds.tsv";
        public const int DefaultMinutes = 15;

        /// <summary>Decides a new hold, given what is already held for the customer.</summary>
        public delegate HoldReply Judge(long held);

        private readonly object _gate = new object();
        private readonly Dictionary<string, LinkHold> _byId = new Dictionary<string, LinkHold>(StringComparer.Ordinal);
        private readonly string _path;

        // ---- freeze (a restore keeps new holds refused until it is thawed) -------
        private string _frozen = "";
        private DateTime _frozenAt = DateTime.MinValue;

        public int Minutes = DefaultMinutes;

        public const int CompactLines = 20000;
        public const int HistoryDays = 400;

        public LinkHoldBook(string path)
        {
            _path = path;
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) Load();
        }

        public static bool ValidKind(string kind) { return kind == Credit || kind == Points; }

        /// <summary>A hold id is "@till:seq": a till name free of tabs, line breaks, '|', ':' and '@', and a positive sequence.</summary>
        public static bool ValidId(string id)
        {
            // Id layout is '@', a till of at least one character, ':', then digits. The
            // 90-character cap bounds what is written to each line.
            if (string.IsNullOrEmpty(id) || id.Length > 90 || id[0] != '@') return false;
            // Since ':' is rejected in the till part, the last colon is the only one. colon < 2
            // rejects an empty till such as "@:5".
            int colon = id.LastIndexOf(':');
            if (colon < 2 || colon == id.Length - 1) return false;
            for (int i = 1; i < colon; i++)
            {
                char ch = id[i];
                if (ch == '\t' || ch == '\r' || ch == '\n' || ch == '|' || ch == ':' || ch == '@') return false;
            }
            long seq;
            // NumberStyles.None rejects signs, spaces and separators, so the sequence is plain
            // digits. With "> 0", "@a:0" is invalid.
            return long.TryParse(id.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out seq) && seq > 0;
        }

        /// <summary>The till part of a valid hold id; empty otherwise.</summary>
        public static string TillOf(string id)
        {
            return ValidId(id) ? id.Substring(1, id.LastIndexOf(':') - 1) : "";
        }

        /// <summary>Tokens must not reach the tab-separated file raw.</summary>
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        // ---- files ---------------------------------------------------------------

        private static string L(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        private static string HoldLine(LinkHold h)
        {
            var r = h.Reply;
            // The field order here is the index map Load reads from (1 = id through 20 = release
            // reason). Moving or inserting a field means changing both. Customer, from and by are
            // passed through Clean so no tab or line break can split the record.
            return "HOLD\t" + h.Id + "\t" + h.Kind + "\t" + Clean(h.Customer) + "\t" + L(h.Amount) + "\t"
                   + h.From + "\t" + h.By + "\t" + h.State + "\t" + L(h.CreatedUtc.Ticks) + "\t" + L(h.ExpiresUtc.Ticks) + "\t"
                   + r.Verdict + "\t" + (r.Allowed ? "1" : "0") + "\t" + L(r.Limit) + "\t" + L(r.Used) + "\t" + L(r.Available) + "\t"
                   + (r.Override ? "1" : "0") + "\t" + L(h.Receipt) + "\t" + (h.Rearmed ? "r" : "") + "\t" + L(h.Late) + "\t"
                   + h.ReleasedBy + "\t" + h.ReleaseReason;
        }

        private void Append(string line)
        {
            if (string.IsNullOrEmpty(_path)) return;
            DurableFiles.Append(_path, line + "\r\n");
        }

        private static long P(string[] f, int i)
        {
            long v; return i < f.Length && long.TryParse(f[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private void Load()
        {
            var lines = DurableFiles.ReadAllLinesShared(_path);
            foreach (var line in lines)
            {
                var f = line.Split('\t');
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    case "HOLD":
                        // HOLD lines with fewer than 16 fields are skipped whole. Fields 16 to 20
                        // are optional and default to 0, false or empty.
                        if (f.Length < 16) break;
                        var h = new LinkHold
                        {
                            Id = f[1], Kind = f[2], Customer = f[3], Amount = P(f, 4),
                            From = f[5], By = f[6], State = f[7],
                            CreatedUtc = new DateTime(P(f, 8), DateTimeKind.Utc),
                            ExpiresUtc = new DateTime(P(f, 9), DateTimeKind.Utc)
                        };
                        var r = new HoldReply { Id = h.Id, Kind = h.Kind, Amount = h.Amount, By = h.By,
                            Verdict = f[10], Allowed = f[11] == "1", Limit = P(f, 12), Used = P(f, 13), Available = P(f, 14), Override = f[15] == "1" };
                        h.Reply = r;
                        h.Receipt = (int)P(f, 16);
                        h.Rearmed = f.Length > 17 && f[17] == "r";
                        h.Late = (int)P(f, 18);
                        if (f.Length > 20) { h.ReleasedBy = f[19]; h.ReleaseReason = f[20]; }
                        // A later HOLD line for the same id replaces the earlier one. A compacted
                        // file, which holds one HOLD line per hold, replays to the same state.
                        _byId[h.Id] = h;
                        break;
                    case "RCPT":
                        LinkHold rr; if (!_byId.TryGetValue(f[1], out rr) || f.Length <= 2) break;
                        rr.Receipt = (int)P(f, 2); break;
                    case "SET":
                        LinkHold ss; if (!_byId.TryGetValue(f[1], out ss)) break;
                        ss.State = LinkHold.Settled; ss.Rearmed = false; break;
                    case "REL":
                        // On replay a REL only acts on an open hold, which is the same condition
                        // Release checks before writing one.
                        LinkHold rr2; if (!_byId.TryGetValue(f[1], out rr2) || rr2.State != LinkHold.Open) break;
                        rr2.State = LinkHold.Released;
                        // Release writes the name and reason after the time (the literal "manager"
                        // follows only for manager releases); older lines may lack them.
                        if (f.Length > 4) { rr2.ReleasedBy = f[3]; rr2.ReleaseReason = f[4]; }
                        break;
                    case "ARM":
                        // ARM only reopens a settled hold, matching Rearm, which only writes ARM
                        // for settled holds.
                        LinkHold aa; if (!_byId.TryGetValue(f[1], out aa) || aa.State != LinkHold.Settled) break;
                        aa.State = LinkHold.Open; aa.Rearmed = true; break;
                    case "LATE":
                        LinkHold ll; if (!_byId.TryGetValue(f[1], out ll) || f.Length <= 2) break;
                        ll.Late = (int)P(f, 2); break;
                    case "FRZ":
                        _frozen = f[1]; _frozenAt = new DateTime(P(f, 2), DateTimeKind.Utc); break;
                    case "THAW":
                        // A THAW only clears the freeze it names. A stale THAW for an earlier
                        // restore leaves a later freeze standing.
                        if (f[1] == _frozen) _frozen = "";
                        break;
                }
            }
            // Compaction runs only on load, and only once the file has passed CompactLines lines.
            if (lines.Length > CompactLines) Compact(DateTime.UtcNow, lines.Length);
        }

        /// <summary>
        /// Rewrites the file as one HOLD line per kept hold, dropping closed holds
        /// older than <see cref="HistoryDays"/>. Skipped when the file is not at least
        /// twice the size the rewrite would have. An open freeze is carried over.
        /// </summary>
        private void Compact(DateTime nowUtc, int lines)
        {
            var drop = new List<string>();
            var sb = new StringBuilder();
            var kept = 0;
            foreach (var h in _byId.Values)
            {
                // Open holds are never aged out.
                if (h.State != LinkHold.Open && h.CreatedUtc < nowUtc.AddDays(-HistoryDays)) drop.Add(h.Id);
                else { sb.Append(HoldLine(h)).Append("\r\n"); kept++; }
            }
            // Example: 30000 lines with 16000 holds kept is skipped, because 30000 < 32000. With
            // 9000 kept the file is rewritten. Nothing is removed from memory when the rewrite is
            // skipped, because the drop list is applied only after this check.
            if (lines < 2 * kept) return;
            // The rewrite contains only HOLD lines. Without this line a standing freeze would be
            // lost when the file is replaced. THAW lines are not needed because a cleared freeze
            // simply writes no FRZ.
            if (_frozen.Length > 0)
                sb.Append("FRZ\t" + _frozen + "\t" + L(_frozenAt.Ticks) + "\r\n");
            foreach (var id in drop) _byId.Remove(id);
            DurableFiles.Write(_path, new System.Text.UTF8Encoding(false).GetBytes(sb.ToString()));
        }

        // ---- the two calls -------------------------------------------------------

        public HoldReply Ask(string kind, string id, string customer, long amount, string from, string by,
                             bool goOn, DateTime nowUtc, Judge judge)
        {
            // Malformed input is refused before the lock and never written, so a bad ask leaves no
            // trace in the file and takes no id.
            if (!ValidKind(kind) || !ValidId(id) || string.IsNullOrEmpty(customer) || amount <= 0 || judge == null)
                return HoldReply.Refused(kind, id, "bad", amount);
            lock (_gate)
            {
                LinkHold existing;
                // An id already on file is answered from the book rather than judged again. That
                // keeps a till's retry of the same sale from reserving twice.
                if (_byId.TryGetValue(id, out existing))
                {
                    if (existing.Kind != kind || existing.Customer != customer || existing.Amount != amount)
                        return HoldReply.Refused(kind, id, "conflict", amount);   // an id is its sale
                    // Only two states let a known id be decided afresh: a released hold, and a
                    // denied warning the till now asks to go on with. Every other state replays
                    // the stored answer.
                    bool resume = existing.State == LinkHold.Released;            // a released hold may be asked for again
                    bool continueOn = existing.State == LinkHold.Denied && existing.Reply.Verdict == "warn" && goOn;
                    if (!resume && !continueOn)
                    {
                        var asking = existing.Reply.Copy();
                        asking.Repeat = true;                              // a repeat is not a new decision
                        return asking;                                    // and never an override of one
                    }
                }
                // The freeze is checked only after the known-id branch. Repeats of existing holds
                // are still answered during a restore; only new decisions are refused.
                if (_frozen.Length > 0)
                {
                    var refusedWhileFrozen = HoldReply.Refused(kind, id, "restore", amount);
                    refusedWhileFrozen.Error = _frozen;        // the operator re-asking names it
                    return refusedWhileFrozen;                // no hold is taken while frozen
                }
                // The id being asked for is excluded from the total. A released or warned hold
                // asked again therefore does not count against itself.
                var held = HeldLocked(kind, customer, id, nowUtc);
                // A judge that returns null is treated as a refusal, so a hold is still recorded,
                // as denied.
                var r = judge(held) ?? HoldReply.Refused(kind, id, "bad", amount);
                r.Id = id; r.Kind = kind; r.Amount = amount; r.By = by ?? "";
                var h = new LinkHold
                {
                    Id = id, Kind = kind, Customer = customer, Amount = amount,
                    From = Clean(from), By = Clean(by), State = r.Allowed ? LinkHold.Open : LinkHold.Denied,
                    CreatedUtc = nowUtc, ExpiresUtc = nowUtc.AddMinutes(Minutes), Reply = r.Copy()
                };
                _byId[id] = h;
                // The HOLD line is appended after the dictionary write, inside the lock. File
                // order therefore matches decision order, and on replay the last HOLD line for an
                // id wins.
                Append(HoldLine(h));
                return r;
            }
        }

        /// <summary>
        /// The receipt the till printed for an open hold. The same number a second time
        /// records nothing; a new number replaces the last. A receipt arriving for a
        /// released hold is noted as late. Returns true only when this call recorded a
        /// receipt on an open hold.
        /// </summary>
        public bool NoteReceipt(string id, int receipt)
        {
            // Receipt numbers of zero or below are ignored; 0 is the "no receipt yet" value of
            // LinkHold.Receipt.
            if (string.IsNullOrEmpty(id) || receipt <= 0) return false;
            lock (_gate)
            {
                LinkHold h;
                if (!_byId.TryGetValue(id, out h)) return false;
                // Comparing with Late means a repeated late receipt writes one LATE line, not one
                // per call. A different late number replaces the earlier one.
                if (h.State == LinkHold.Released && h.Late != receipt)
                {
                    h.Late = receipt;
                    Append("LATE\t" + id + "\t" + receipt.ToString(CultureInfo.InvariantCulture) + "\t" + L(DateTime.UtcNow.Ticks));
                    return false;
                }
                // A repeated number is a no-op, so a till resending the same receipt returns false
                // and appends nothing.
                if (h.State != LinkHold.Open || h.Receipt == receipt) return false;
                h.Receipt = receipt;
                Append("RCPT\t" + id + "\t" + receipt.ToString(CultureInfo.InvariantCulture));
                return true;
            }
        }

        /// <summary>
        /// The push says the receipt exists on that till: the open holds taken for it
        /// are settled and stop counting. Matched by kind, till and receipt number, since
        /// a receipt number alone does not name a till.
        /// </summary>
        public int Settle(string kind, string stampTill, int receipt, DateTime nowUtc)
        {
            if (!ValidKind(kind) || string.IsNullOrEmpty(stampTill) || receipt <= 0) return 0;
            int n = 0;
            lock (_gate)
            {
                foreach (var h in _byId.Values)
                {
                    // Matching uses the till taken from the hold id. Two tills that print the same
                    // receipt number settle only their own holds.
                    if (h.State != LinkHold.Open || h.Kind != kind || h.Receipt != receipt || h.StampTill != stampTill) continue;
                    h.State = LinkHold.Settled;
                    Append("SET\t" + h.Id + "\t" + nowUtc.Ticks.ToString(CultureInfo.InvariantCulture));
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The till abandoned the sale. Idempotent. Refused once the receipt is on
        /// file. True only when something was freed.
        /// </summary>
        public bool Release(string id, DateTime nowUtc)
        {
            return Release(id, nowUtc, "", "", false, "") == ReleasedOk;
        }

        /// <summary>
        /// The outcomes of a release. A link manager may free a hold another till made;
        /// anyone else only frees holds asked for from the same place.
        /// </summary>
        public const string ReleasedOk = "released";     // freed; the amount is back
        public const string ReleaseNone = "none";        // nothing freed: no such open hold, or not yours to free
        public const string ReleaseReceipt = "receipt";  // REFUSED: the receipt is already on file

        public string Release(string id, DateTime nowUtc, string by, string reason, bool manager, string from)
        {
            if (string.IsNullOrEmpty(id)) return ReleaseNone;
            lock (_gate)
            {
                LinkHold h;
                if (!_byId.TryGetValue(id, out h) || h.State != LinkHold.Open) return ReleaseNone;
                // The origin check applies only when both the caller and the hold name an origin.
                // A blank origin on either side lets the release through.
                if (!manager && !string.IsNullOrEmpty(from) && h.From.Length > 0 && h.From != Clean(from)) return ReleaseNone;
                // Once a receipt is recorded the hold stays open until settled. A till cannot free
                // credit behind a printed sale, even as a manager.
                if (h.Receipt > 0) return ReleaseReceipt;             // the till printed it: it is a sale
                h.State = LinkHold.Released;
                // The releasing name is kept only for manager releases; the reason is kept for
                // every release, and the REL line carries both.
                h.ReleasedBy = manager ? Clean(by) : "";
                h.ReleaseReason = Clean(reason);
                Append("REL\t" + id + "\t" + L(nowUtc.Ticks) + "\t" + h.ReleasedBy + "\t" + h.ReleaseReason + (manager ? "\tmanager" : ""));
                return ReleasedOk;
            }
        }

        // ---- restore -------------------------------------------------------------

        /// <summary>
        /// The mirror was restored. Open holds stand; SETTLED ones whose receipts the
        /// restored sales do not carry are set back to open and flagged, so that a
        /// manager reviews them.
        /// </summary>
        public List<LinkHold> Rearm(Func<string, string, int, bool> booked, DateTime nowUtc)
        {
            var armed = new List<LinkHold>();
            if (booked == null) return armed;
            lock (_gate)
            {
                foreach (var h in _byId.Values)
                {
                    // Only settled holds that have a receipt are checked. An open hold already
                    // counts and needs no re-arming.
                    if (h.State != LinkHold.Settled || h.Receipt <= 0) continue;
                    // booked is asked by kind, till and receipt number, the same key Settle
                    // matched on.
                    if (booked(h.Kind, h.StampTill, h.Receipt)) continue;
                    h.State = LinkHold.Open;                   // the hold counts again
                    h.Rearmed = true;                          // and a manager is TOLD
                    Append("ARM\t" + h.Id + "\t" + L(nowUtc.Ticks));
                    // Copies are returned, so the caller cannot change the book's holds outside
                    // the lock.
                    armed.Add(h.Copy());
                }
            }
            return armed;
        }

        public void Freeze(string restoreId, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(restoreId)) return;
            lock (_gate)
            {
                // The stored name is cleaned, so Thaw compares against the cleaned form as well.
                _frozen = Clean(restoreId);
                _frozenAt = nowUtc;
                Append("FRZ\t" + _frozen + "\t" + L(nowUtc.Ticks));
            }
        }

        /// <summary>
        /// Clears the freeze. A named restore only clears its own freeze; a blank name
        /// clears whatever freeze stands.
        /// </summary>
        public bool Thaw(string restoreId, string by, string reason, DateTime nowUtc)
        {
            lock (_gate)
            {
                // A blank name clears any freeze. A non-blank name that differs leaves it in place
                // and returns false without writing.
                if (_frozen.Length == 0 || (!string.IsNullOrEmpty(restoreId) && Clean(restoreId) != _frozen)) return false;
                Append("THAW\t" + _frozen + "\t" + L(nowUtc.Ticks) + "\t" + Clean(by) + "\t" + Clean(reason));
                _frozen = "";
                return true;
            }
        }

        public string Frozen { get { lock (_gate) { return _frozen; } } }

        /// <summary>The work for a review: open holds past their time or re-armed, and holds with a late receipt.</summary>
        public List<LinkHold> Exceptions(DateTime nowUtc)
        {
            var list = new List<LinkHold>();
            lock (_gate)
                foreach (var h in _byId.Values)
                    if (h.State == LinkHold.Open && (h.Overdue(nowUtc) || h.Rearmed) || h.Late > 0) list.Add(h.Copy());
            // Sorting happens outside the lock, on copies, oldest first.
            list.Sort(delegate(LinkHold a, LinkHold b) { return a.CreatedUtc.CompareTo(b.CreatedUtc); });
            return list;
        }

        // ---- reads for the judge -------------------------------------------------

        public long Held(string kind, string customer, DateTime nowUtc) { lock (_gate) return HeldLocked(kind, customer, null, nowUtc); }

        private long HeldLocked(string kind, string customer, string except, DateTime nowUtc)
        {
            long t = 0;
            foreach (var h in _byId.Values)
                if (h.Kind == kind && h.Customer == customer && h.Id != except && h.LiveAt(nowUtc)) t += h.Amount;
            return t;
        }

        public LinkHold Find(string id) { lock (_gate) { LinkHold h; return id != null && _byId.TryGetValue(id, out h) ? h.Copy() : null; } }

        public List<LinkHold> Live(DateTime nowUtc)
        {
            var list = new List<LinkHold>();
            lock (_gate) foreach (var h in _byId.Values) if (h.LiveAt(nowUtc)) list.Add(h.Copy());
            return list;
        }

        public int Count { get { lock (_gate) return _byId.Count; } }
    }

    /// <summary>One reservation on a mirror ledger, or a refusal to take one.</summary>
    public sealed class HoldReply
    {
        public bool Allowed;
        public string Id = "";
        public string Kind = "";
        public string Verdict = "ok";
        public bool Override;
        public bool Repeat;
        public long Amount;
        public long Limit = -1;      // -1 = none
        public long Used;
        public long Available = -1;
        public string By = "";
        public string Error = "";

        public HoldReply Copy() { return (HoldReply)MemberwiseClone(); }

        public static HoldReply Refused(string kind, string id, string verdict, long amount)
        {
            return new HoldReply { Kind = kind ?? "", Id = id ?? "", Verdict = verdict, Amount = amount, Allowed = false };
        }

        /// <summary>No answer at all: an unreachable mirror and one that predates the route are different to an operator.</summary>
        public static HoldReply Failed(string kind, string id, long amount, string error)
        {
            // Only the exact text "HTTP 404" means the mirror predates the route. Every other
            // failure is reported as down.
            var r = Refused(kind, id, error == "HTTP 404" ? Old : Down, amount);
            r.Error = error ?? "";
            return r;
        }

        public string ToJson()
        {
            var sb = new StringBuilder(200);
            sb.Append("{\"ok\":true,\"id\":"); JsonText.WriteString(sb, Id);
            sb.Append(",\"kind\":"); JsonText.WriteString(sb, Kind);
            sb.Append(",\"allowed\":").Append(Allowed ? "true" : "false");
            sb.Append(",\"verdict\":"); JsonText.WriteString(sb, Verdict);
            sb.Append(",\"amount\":").Append(Amount.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"limit\":").Append(Limit.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"used\":").Append(Used.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"available\":").Append(Available.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"override\":").Append(Override ? "true" : "false");
            sb.Append(",\"repeat\":").Append(Repeat ? "true" : "false");
            sb.Append(",\"by\":"); JsonText.WriteString(sb, By);
            return sb.Append('}').ToString();
        }

        /// <summary>Null means the mirror did not answer in a readable way: a failure to ask, never a verdict.</summary>
        public static HoldReply Parse(string json)
        {
            Dictionary<string, object> d;
            try { d = JsonText.ParseObject(json ?? ""); } catch { return null; }
            // A reply lacking allowed or verdict is treated as no answer (null), not as a refusal.
            if (d == null || !JsonText.Has(d, "allowed") || !JsonText.Has(d, "verdict")) return null;
            return new HoldReply
            {
                Id = JsonText.Str(d, "id"), Kind = JsonText.Str(d, "kind"), Verdict = JsonText.Str(d, "verdict"),
                By = JsonText.Str(d, "by"), Allowed = JsonText.Bool(d, "allowed"), Override = JsonText.Bool(d, "override"),
                Repeat = JsonText.Bool(d, "repeat"), Amount = JsonText.Long(d, "amount"),
                Limit = JsonText.Long(d, "limit", -1), Used = JsonText.Long(d, "used"), Available = JsonText.Long(d, "available", -1)
            };
        }

        public const string Ok = "ok";
        public const string Warn = "warn";
        public const string Block = "block";
        public const string Short = "short";
        public const string Conflict = "conflict";
        public const string Bad = "bad";
        public const string Down = "down";
        public const string Old = "old";
        public const string Restore = "restore";
    }

    /// <summary>
    /// The pure half of the mirror's answer: what a reservation does to a ledger.
    /// Credit uses the same limit check as the till, counting what is already held.
    /// </summary>
    public static class HoldRules
    {
        public static HoldReply Credit(RemSettings s, long customerLimit, long balance, long held,
                                       long amount, bool goOn)
        {
            // The limit applies to the balance plus what is already held, so a second
            // hold sees the first.
            var c = RemLimitCheck.Of(s, customerLimit, balance + held, amount);
            var r = new HoldReply { Kind = LinkHoldBook.Credit, Amount = amount, Limit = c.Limit, Used = balance + held };
            // Example: limit 1000, balance 700, held 200 gives used 900 and available 100. An
            // over-limit position shows available 0, not a negative number. Limit -1 means no
            // limit, and available is then -1.
            r.Available = c.Limit < 0 ? -1 : Math.Max(0, c.Limit - r.Used);
            if (c.Verdict == RemLimitCheck.Ok) { r.Verdict = HoldReply.Ok; r.Allowed = true; }
            else if (c.Verdict == RemLimitCheck.Warn) { r.Verdict = HoldReply.Warn; r.Allowed = goOn; r.Override = goOn; }
            else { r.Verdict = HoldReply.Block; r.Allowed = false; }
            return r;
        }

        public static HoldReply Points(long balance, long held, long amount)
        {
            var r = new HoldReply { Kind = LinkHoldBook.Points, Amount = amount, Used = held, Limit = balance };
            // Example: balance 500 with 200 held leaves 300. A request for 300 is ok and 301 is
            // short. The limit field carries the points balance.
            r.Available = Math.Max(0, balance - held);
            r.Allowed = amount > 0 && amount <= r.Available;
            r.Verdict = r.Allowed ? HoldReply.Ok : HoldReply.Short;
            return r;
        }
    }

    public sealed class LinkHold
    {
        public const string Open = "open";          // the SALE holds them: counted until released or settled
        public const string Denied = "denied";      // the ANSWER holds them: a refusal is not a standing hold
        public const string Settled = "settled";    // the receipt it was for is behind the mirror
        public const string Released = "released";  // the till abandoned the sale before taking the number

        public long Amount;
        public int Receipt;                   // the till's own number, once it has one (0 until then)
        public bool Rearmed;                  // carried open across a restore; a manager must look
        public int Late;                      // a receipt that arrived after the release (0 = none)
        public DateTime CreatedUtc;
        public DateTime ExpiresUtc;

        public string StampTill { get { return LinkHoldBook.TillOf(Id); } }

        public bool LiveAt(DateTime nowUtc) { return State == Open; }
        public bool Overdue(DateTime nowUtc) { return State == Open && nowUtc >= ExpiresUtc; }
        public LinkHold Copy() { var h = (LinkHold)MemberwiseClone(); h.Reply = Reply.Copy(); return h; }

        public string Id = "", Kind = "", Customer = "", From = "", By = "";
        public string State = Open;
        public string ReleasedBy = "", ReleaseReason = "";
        public HoldReply Reply = new HoldReply();
    }

    /// <summary>
    /// A sale shipped twice is one sale: true when a booked sale carries the same
    /// stamp (till and sequence) as the incoming one. Unstamped sales never match.
    /// </summary>
    public static class LinkIdempotency
    {
        public static bool AlreadyBooked(IEnumerable<Stamp> booked, Stamp incoming)
        {
            if (incoming == null || !incoming.IsSet || booked == null) return false;
            foreach (var b in booked)
                if (b != null && b.Seq == incoming.Seq && string.Equals(b.Till, incoming.Till, StringComparison.Ordinal))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Receipt numbers while the till cannot reach the holder of its numbers. After a
    /// failed ask the till uses its own range for <see cref="RetrySeconds"/>. Ranges are
    /// blocks of <see cref="BlockSize"/> numbers, chosen from the epoch and the till
    /// number among <see cref="Blocks"/> blocks starting at block <see cref="FirstBlock"/>.
    /// </summary>
    public static class LinkNumbers
    {
        public const int RetrySeconds = 30;
        public const int AskTimeoutMs = 2500;
        public const int BlockSize = 1000000;
        public const int FirstBlock = 20;
        public const int Blocks = 2120;

        /// <summary>True while the last ask failed after the last success, and less than <see cref="RetrySeconds"/> ago.</summary>
        public static bool UseLocalRange(DateTime now, DateTime lastOk, DateTime lastFail)
        {
            // A failure that is not newer than the last success never switches the till to its
            // local range.
            if (lastFail == DateTime.MinValue || lastFail <= lastOk) return false;
            double since = (now - lastFail).TotalSeconds;
            // since >= 0 rejects a failure stamped in the future, such as after a clock step back.
            return since >= 0 && since < RetrySeconds;
        }

        /// <summary>The first number of the block for this epoch (at least 2) and till (1 to 9).</summary>
        public static int BlockStart(int epoch, int tillNo)
        {
            long till = Math.Max(1, Math.Min(9, tillNo));
            // Example: epoch 3, till 2 gives slot 3*10+2-20 = 12, which is block 32, starting at
            // 32,000,000. The double modulo keeps negative slots in range. The highest start, 2139
            // × 1,000,000, stays below int.MaxValue, so the cast holds.
            long slot = Math.Max(2, epoch) * 10L + till - FirstBlock;
            return (int)(((slot % Blocks + Blocks) % Blocks + FirstBlock) * BlockSize);
        }

        public static bool InBlock(int receiptNo, int blockStart)
        {
            return blockStart > 0 && receiptNo >= blockStart && receiptNo - blockStart < BlockSize;
        }

        /// <summary>
        /// The last number taken in the block: the counter, unless it points outside the
        /// block (and is not the block's end) or lags behind a receipt on file, in which
        /// case the highest receipt on file in the block wins and <paramref name="repaired"/> is set.
        /// </summary>
        public static int LastTakenInBlock(string counterText, IEnumerable<int> receiptNumbersOnFile, int blockStart, out bool repaired)
        {
            int taken = ReceiptCounter.Parse(counterText);
            int before = blockStart - 1;
            int highest = before;
            if (receiptNumbersOnFile != null)
                foreach (var n in receiptNumbersOnFile)
                    if (InBlock(n, blockStart) && n > highest) highest = n;
            repaired = false;
            // A counter exactly at the block's last number (start + 999,999) is a full block and
            // is kept. Any other counter whose next number falls outside the block is replaced by
            // the highest receipt on file, or by start - 1 when there is none.
            if (!InBlock(taken + 1, blockStart) && taken != before + BlockSize)
            {
                repaired = true;
                taken = highest;
            }
            // The counter is never allowed to lag a receipt already on file, so the next number
            // cannot repeat one.
            if (highest > taken)
            {
                taken = highest;
                repaired = true;
            }
            return taken;
        }

        /// <summary>
        /// The last offset taken in the till's own range (till number × <see cref="BlockSize"/>):
        /// the till's counter, else the legacy counter, raised to the highest receipt on file in the range.
        /// </summary>
        public static int OfflineLastTaken(string tillCounterText, string legacyCounterText, IEnumerable<int> receiptNumbersOnFile, int tillNo)
        {
            int taken = ReceiptCounter.Parse(tillCounterText);
            if (taken < 0)
            {
                int legacy = ReceiptCounter.Parse(legacyCounterText);
                // The legacy counter is used only when the till counter is unreadable, and only if
                // it fits a block. Otherwise the count starts at 0.
                taken = legacy >= 0 && legacy < BlockSize ? legacy : 0;
            }
            if (taken >= BlockSize) taken = 0;
            int rangeBase = Math.Max(1, Math.Min(9, tillNo)) * BlockSize;
            if (receiptNumbersOnFile != null)
                foreach (var n in receiptNumbersOnFile)
                    if (n > rangeBase && n - rangeBase < BlockSize && n - rangeBase > taken) taken = n - rangeBase;
            return taken;
        }

        /// <summary>"@till:seq" for a stamped sale, "receipt:kind" otherwise.</summary>
        public static string SaleKey(Sale s)
        {
            if (s == null) return "";
            if (s.Stamp != null && s.Stamp.IsSet)
                return "@" + s.Stamp.Till + ":" + s.Stamp.Seq.ToString(CultureInfo.InvariantCulture);
            // Unstamped sales are keyed by receipt number and kind, so the same number under two
            // kinds gives two keys.
            return s.ReceiptNo.ToString(CultureInfo.InvariantCulture) + ":" + s.Kind;
        }

        public static bool SameSale(Sale a, Sale b)
        {
            if (a == null || b == null) return false;
            bool aStamped = a.Stamp != null && a.Stamp.IsSet;
            bool bStamped = b.Stamp != null && b.Stamp.IsSet;
            // Stamps are compared only when both sales carry one. A stamped sale and an unstamped
            // one fall back to receipt number and kind.
            if (aStamped && bStamped) return a.Stamp.Till == b.Stamp.Till && a.Stamp.Seq == b.Stamp.Seq;
            return a.ReceiptNo == b.ReceiptNo && a.Kind == b.Kind;
        }

        /// <summary>My sales whose keys the other side does not have.</summary>
        public static List<Sale> Missing(IEnumerable<Sale> mine, IEnumerable<string> theirKeys)
        {
            var theirs = new HashSet<string>(StringComparer.Ordinal);
            if (theirKeys != null)
                foreach (var k in theirKeys)
                    if (k != null) theirs.Add(k);
            var missing = new List<Sale>();
            if (mine != null)
                foreach (var s in mine)
                    if (!theirs.Contains(SaleKey(s))) missing.Add(s);
            return missing;
        }
    }

    /// <summary>
    /// The offset to a peer's clock, in seconds. Differences under
    /// <see cref="AdoptSeconds"/> are treated as none.
    /// </summary>
    public sealed class PeerClock
    {
        public const int AdoptSeconds = 60;

        private long _offset;

        public long OffsetSeconds { get { return Interlocked.Read(ref _offset); } }

        public long Now(long localUnix) { return localUnix + OffsetSeconds; }

        /// <summary>True when the offset changed.</summary>
        public bool Learn(long peerUnix, long localUnix)
        {
            // A missing or zero peer time leaves the offset as it was.
            if (peerUnix <= 0) return false;
            long diff = peerUnix - localUnix;
            // Example: a peer 45 seconds ahead leaves the offset at 0; 75 seconds ahead sets it to
            // 75. Exchange returns the previous value, so this reports a change without a separate
            // read.
            long adopted = Math.Abs(diff) >= AdoptSeconds ? diff : 0;
            return Interlocked.Exchange(ref _offset, adopted) != adopted;
        }

        public void Reset() { Interlocked.Exchange(ref _offset, 0); }
    }

    public static class LinkReconcile
    {
        /// <summary>How many days before the peer's last backup a reconciliation starts reading.</summary>
        public const int MarginDays = 2;

        /// <summary>With no backup yet, how many days back a reconciliation reads.</summary>
        public const int DefaultDays = 31;

        /// <summary>The first day to read: the margin before the last backup, or the default span back from today; never after today.</summary>
        public static DateTime From(DateTime backupTime, DateTime today)
        {
            var f = backupTime > DateTime.MinValue ? backupTime.Date.AddDays(-MarginDays) : today.Date.AddDays(-DefaultDays);
            // A backup dated after today is clamped to start at today.
            return f > today.Date ? today.Date : f;
        }

        /// <summary>True when the range read starts before the journal does, so earlier gaps cannot be told.</summary>
        public static bool LegacyGap(DateTime backupTime, DateTime journalSince, DateTime from)
        {
            if (journalSince == DateTime.MinValue) return true;              // nothing received at all: everything is legacy
            // With a backup, the gap test compares the backup to the journal start. Without one,
            // it compares the first day read.
            return backupTime > DateTime.MinValue ? backupTime < journalSince : from < journalSince;
        }

        /// <summary>Money as integer minor units, never formatted text.</summary>
        private static string M(decimal v) { return Money.ToMinor(v).ToString(CultureInfo.InvariantCulture); }

        /// <summary>What a till committed for a sale: kind, receipt number, amounts, tender, points, line count and total quantity.</summary>
        public static string Fingerprint(Sale s)
        {
            if (s == null) return "";
            decimal qty = 0m;
            foreach (var l in s.Lines) qty += l.Qty;
            return s.Kind + "/" + s.ReceiptNo.ToString(CultureInfo.InvariantCulture)
                   + "/" + M(s.Total) + "/" + M(s.Vat) + "/" + M(s.Paid) + "/" + s.Tender
                   + "/" + M(s.PaidCash) + "/" + M(s.PaidCard)
                   + "/" + s.PointsEarned.ToString(CultureInfo.InvariantCulture)
                   + "/" + s.PointsRedeemed.ToString(CultureInfo.InvariantCulture)
                   + "/" + s.Lines.Count.ToString(CultureInfo.InvariantCulture)
                   + "/" + Money.ToMinor(qty * 10m).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares my sales (key → fingerprint) with the other side's entries
        /// ("key" or "key|fingerprint"). A key they lack is missing. For stamped keys
        /// ("@..."), a key they hold more than once is counted as twice, and a
        /// fingerprint of theirs that differs from mine is a difference.
        /// </summary>
        public static Compared Compare(IDictionary<string, string> mine, IEnumerable<string> theirs)
        {
            var c = new Compared();
            var theirCount = new Dictionary<string, int>(StringComparer.Ordinal);
            // One fingerprint per key: the last one read wins.
            var theirPrint = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var d in theirs ?? new string[0])
                if (!string.IsNullOrEmpty(d))
                {
                    int at = d.IndexOf('|');
                    string id = at < 0 ? d : d.Substring(0, at);
                    string fp = at < 0 ? "" : d.Substring(at + 1);
                    // A key's count includes bare entries and fingerprinted entries alike.
                    int n; theirCount.TryGetValue(id, out n); theirCount[id] = n + 1;
                    if (fp.Length > 0) theirPrint[id] = fp;
                }
            foreach (var kv in mine)
            {
                int n;
                if (!theirCount.TryGetValue(kv.Key, out n)) { c.Missing.Add(kv.Key); continue; }
                // Unstamped keys are checked only for presence. Duplicates and fingerprint
                // differences are judged only for stamped keys.
                if (kv.Key.StartsWith("@", StringComparison.Ordinal))
                {
                    if (n > 1) c.Twice[kv.Key] = n;
                    // only where both sides carry a fingerprint (older wires confirm bare)
                    string theirs2; if (theirPrint.TryGetValue(kv.Key, out theirs2) && theirs2 != kv.Value) c.Differs.Add(kv.Key);
                }
            }
            return c;
        }

        public sealed class Compared
        {
            public List<string> Missing = new List<string>();
            public Dictionary<string, int> Twice = new Dictionary<string, int>(StringComparer.Ordinal);
            public List<string> Differs = new List<string>();
        }
    }

    /// <summary>One received batch of a product, with its remaining quantity, cost and expiry.</summary>
    public class Lot
    {
        public decimal Qty;
        public decimal Received;
        public DateTime Expiry;
        public decimal UnitCost;
        public DateTime Time;

        public bool Open { get { return Qty > 0m; } }

        public bool HasExpiry { get { return Expiry > DateTime.MinValue; } }

        public int DaysToExpiry(DateTime today)
        {
            if (!HasExpiry) return int.MaxValue;
            // Whole days from date to date, ignoring time of day. An expiry of today gives 0, and
            // past expiries are negative.
            return (int)(Expiry.Date - today.Date).TotalDays;
        }

        /// <summary>
        /// A lot expiring today is not yet expired; it is only from the next day on.
        /// </summary>
        public bool Expired(DateTime today) { return HasExpiry && Expiry.Date < today.Date; }

        /// <summary>
        /// A lot without an expiry never counts as expiring, whatever the number of days.
        /// </summary>
        public bool ExpiringWithin(int days, DateTime today) { return HasExpiry && DaysToExpiry(today) <= days; }

        public decimal Value { get { return Qty * UnitCost; } }

        /// <summary>The reference and the expiry (or receipt) date, whichever are known; the id when neither is.</summary>
        public string Label
        {
            get
            {
                string date = HasExpiry ? Fmt.Date(Expiry) : Time > DateTime.MinValue ? Fmt.Date(Time) : "";
                // With no reference and no date, the label falls back to the id.
                if (Fmt.IsBlank(Ref)) return date.Length > 0 ? date : Id;
                return date.Length > 0 ? Ref + " · " + date : Ref;
            }
        }

        public string Id = "";
        public string ProductId = "";
        public string SupplierId = "";
        public string SupplierName = "";
        public string Ref = "";
        public string PoId = "";
        public Stamp Stamp = new Stamp();
    }
}
