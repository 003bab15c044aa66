using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio {
    // ====================== Sync matching — pairing two existing shops ======================
    /// <summary>
    /// How pairing decides that a product on one side is the SAME product as a row on the
    /// other: by id, then by barcode, then by normalised name. Each of theirs is claimed
    /// at most once.
    ///
    /// Pure: product lists in, a LOCAL→AUTHORITY map out.
    /// </summary>
    public static class SyncMatch {
        public sealed class Item {
            public string Id = "";
            public string Barcode = "";
            public string Name = "";
        }

        public sealed class Result {
            public readonly Dictionary<string, string> Map =
                new Dictionary<string, string>(StringComparer.Ordinal);
            public int ById, ByBarcode, ByName, Kept;
            public int Matched { get { return ById + ByBarcode + ByName; } }
        }

        /// <summary>
        /// Lower-cases, trims, and squashes each run of whitespace into one space; drops
        /// nothing else.
        /// </summary>
        public static string NameKey(string name) {
            var sb = new StringBuilder();
            bool sep = false;
            string low = (name ?? "").Trim().ToLowerInvariant();
            foreach (char raw in low) {
                if (char.IsWhiteSpace(raw)) {
                    sep = true;
                    continue;
                }
                // A space is written only before the next non-space character, so leading,
                // trailing and repeated whitespace never reach the key. For example, " Cola  Zero
                // " becomes "cola zero".
                if (sep && sb.Length > 0) sb.Append(' ');
                sep = false;
                sb.Append(raw);
            }
            return sb.ToString();
        }

        public static Result Match(IEnumerable<Item> mine, IEnumerable<Item> group) {
            var r = new Result();

            // AN INDEX PER WAY, BUILT ONCE, before any matching — then every id match,
            // then every barcode match, then every name match.
            var byId = new Dictionary<string, Item>(StringComparer.Ordinal);
            var byBarcode = new Dictionary<string, Item>(StringComparer.Ordinal);
            var byName = new Dictionary<string, Item>(StringComparer.Ordinal);
            foreach (var t in group) {
                // On a duplicate id, barcode or name, the first row of theirs wins and later ones
                // cannot be found by that way.
                if (t.Id.Length > 0 && !byId.ContainsKey(t.Id)) byId[t.Id] = t;
                string bc = (t.Barcode ?? "").Trim();
                if (bc.Length > 0 && !byBarcode.ContainsKey(bc)) byBarcode[bc] = t;
                string nk = NameKey(t.Name);
                if (nk.Length > 0 && !byName.ContainsKey(nk)) byName[nk] = t;
            }

            var used = new HashSet<string>(StringComparer.Ordinal);
            var rest = new List<Item>();
            foreach (var m in mine) {
                Item h;
                // used.Add fails when their row is already claimed, which keeps each of theirs
                // matched at most once. The local item then drops to the next way.
                if (m.Id.Length > 0 && byId.TryGetValue(m.Id, out h) && used.Add(h.Id)) {
                    r.Map[m.Id] = h.Id;
                    r.ById++;
                } else rest.Add(m);
            }
            var rest2 = new List<Item>();
            foreach (var m in rest) {
                Item h;
                string bc = (m.Barcode ?? "").Trim();
                if (bc.Length > 0 && byBarcode.TryGetValue(bc, out h) && used.Add(h.Id)) {
                    // A mine item with an empty Id can still match by barcode or name, and is
                    // stored under the key "".
                    r.Map[m.Id] = h.Id;
                    r.ByBarcode++;
                } else rest2.Add(m);
            }
            foreach (var m in rest2) {
                Item h;
                string nk = NameKey(m.Name);
                if (nk.Length > 0 && byName.TryGetValue(nk, out h) && used.Add(h.Id)) {
                    r.Map[m.Id] = h.Id;
                    r.ByName++;
                } else r.Kept++;
            }
            return r;
        }
    }
}
