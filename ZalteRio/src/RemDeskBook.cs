using System;
using System.Collections.Generic;

// Customer reminder profiles, the reminder queue and the notes, as read from
// the credit book.
namespace ZalteRio {

    public sealed class RemDeskBook {
        readonly Dictionary<string, RemProfile> _profiles = new Dictionary<string, RemProfile>(StringComparer.Ordinal);
        readonly Dictionary<string, RemQueueEntry> _queue = new Dictionary<string, RemQueueEntry>(StringComparer.Ordinal);
        readonly List<string> _order = new List<string>();
        public readonly List<RemNote> Notes = new List<RemNote>();

        internal void PutProfile(RemProfile p) { _profiles[p.Customer] = p; }
        internal void PutEntry(RemQueueEntry e) {
            // Order records the first time an id is seen; a later line replaces the entry but
            // keeps its place.
            if (!_queue.ContainsKey(e.Id)) _order.Add(e.Id);
            _queue[e.Id] = e;
        }

        // A customer who has never been contacted has a record all the same — a copy,
        // so editing it is not a question of remembering to write it back.
        public RemProfile Profile(string cid) { return cid != null && _profiles.TryGetValue(cid, out RemProfile p) ? p.Copy() : new RemProfile { Customer = cid ?? "" }; }
        public bool HasProfile(string cid) { return cid != null && _profiles.ContainsKey(cid); }
        public RemQueueEntry Entry(string id) { return id != null && _queue.TryGetValue(id, out RemQueueEntry e) ? e : null; }
        /// <summary>
        /// Builds a new list each call, so callers can change it without touching the book.
        /// </summary>
        public List<RemQueueEntry> Queue { get { var list = new List<RemQueueEntry>(); foreach (string id in _order) list.Add(_queue[id]); return list; } }

        // Open entries of the last fortnight, newest day and largest amount first,
        // then the ones already dealt with today.
        public List<RemQueueEntry> ToSend(DateTime today) {
            string since = Fmt.Date(today.Date.AddDays(-14));
            string day = Fmt.Date(today.Date);
            var open = new List<RemQueueEntry>();
            var done = new List<RemQueueEntry>();
            foreach (RemQueueEntry e in Queue) {
                if (string.CompareOrdinal(e.Day, since) < 0) continue;
                if (e.State == RemKeys.Open) open.Add(e);
                else if (e.Day == day || (e.At.Length >= 10 && e.At.Substring(0, 10) == day)) done.Add(e);
            }
            open.Sort((x, y) => { int c = string.CompareOrdinal(y.Day, x.Day); return c != 0 ? c : y.Amount.CompareTo(x.Amount); });
            open.AddRange(done);
            return open;
        }

        // One customer's notes, newest first; notes with the same stamp keep the
        // later-written one first.
        public List<RemNote> NotesOf(string cid) {
            var mine = new List<RemNote>();
            for (int i = Notes.Count - 1; i >= 0; i--)
                if (Notes[i].Customer == cid) mine.Add(Notes[i]);
            var keyed = new List<KeyValuePair<int, RemNote>>();
            for (int i = 0; i < mine.Count; i++) keyed.Add(new KeyValuePair<int, RemNote>(i, mine[i]));
            // Mine is already reversed, so ordering equal stamps by index puts the later-written
            // note first.
            keyed.Sort((a, b) => { int c = string.CompareOrdinal(b.Value.At, a.Value.At); return c != 0 ? c : a.Key.CompareTo(b.Key); });
            var list = new List<RemNote>();
            foreach (KeyValuePair<int, RemNote> kv in keyed) list.Add(kv.Value);
            return list;
        }
    }
}
