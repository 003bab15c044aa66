using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio.Consolidation
{
    /// <summary>One record on one side of a Push/Pull. Matched on barcode
    /// first, then on normalised name, so re-pushing the same sheet is a no-op.</summary>
    public sealed class PushItem
    {
        /// <summary>
        /// Computed on every read, so changing Name changes the match key.
        /// </summary>
        public string NameKey { get { return ProductRules.NormName(Name ?? ""); } }
        public string Id = "";
        public string Name = "";
        public string Barcode = "";
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class PushChange
    {
        public string Field = "";
        public string From = "";
        public string To = "";
    }

    public sealed class PushRow
    {
        public const string Add = "add";
        public const string Change = "change";
        public const string Same = "same";

        public string Key = "";
        public string Name = "";
        public string Action = "";
        public string SourceId = "";
        public string TargetId = "";
        public readonly List<PushChange> Changes = new List<PushChange>();
    }

    /// <summary>
    /// The master-data diff behind Push and Pull. Pure: no store, no clock,
    /// deterministic, so two people running the same Push produce the same rows
    /// and the same fingerprint, and a test can pin the exact matching rules.
    /// </summary>
    public static class GroupDiff
    {
        public static readonly string[] ProductFields =
        {
            "name", "cat", "price", "price2", "sale_price", "cost", "barcode", "unit"
        };
        public static readonly string[] PriceFields =
        {
            "price", "price2", "sale_price"
        };
        public static readonly string[] SupplierFields =
        {
            "name", "phone", "note"
        };
        public static readonly string[] IdentityFields = { "name", "barcode" };

        /// <summary>The fields a master-data feed carries, so the sync layer and
        /// the UI never disagree about what a "change" can name.</summary>
        public static string[] FieldsOf(string kind)
        {
            switch (kind)
            {
                case GroupKeys.SyncPrices: return PriceFields;
                case GroupKeys.SyncSuppliers: return SupplierFields;
                default: return ProductFields;
            }
        }

        /// <summary>
        /// Pushes source onto target. Adds and changes; never deletes (a
        /// company's own rows are its own). For prices there are no adds,
        /// because a sync should not invent an item just to carry its price.
        /// </summary>
        public static List<PushRow> Diff(string kind, IEnumerable<PushItem> source, IEnumerable<PushItem> target)
        {
            var fields = FieldsOf(kind);
            var t = (target ?? new PushItem[0]).ToList();
            var byBarcode = new Dictionary<string, PushItem>(StringComparer.Ordinal);
            var byName = new Dictionary<string, List<PushItem>>(StringComparer.Ordinal);
            foreach (var x in t)
            {
                // When barcodes repeat in the target, the first row wins. Barcodes are trimmed on
                // both sides before matching.
                if (!string.IsNullOrWhiteSpace(x.Barcode) && !byBarcode.ContainsKey(x.Barcode.Trim()))
                    byBarcode[x.Barcode.Trim()] = x;
                List<PushItem> ln;
                if (!byName.TryGetValue(x.NameKey, out ln)) byName[x.NameKey] = ln = new List<PushItem>();
                ln.Add(x);
            }

            var rows = new List<PushRow>();
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in source ?? new PushItem[0])
            {
                var key = KeyOf(s);
                // Items with no barcode and an empty name key are skipped. So are repeats of a key
                // already seen, so only the first copy counts.
                if (key.Length == 0 || !used.Add(key)) continue;
                PushItem m = null;
                // A barcode match takes priority over any name match.
                if (!string.IsNullOrWhiteSpace(s.Barcode)) byBarcode.TryGetValue(s.Barcode.Trim(), out m);
                if (m == null)
                {
                    List<PushItem> byKey;
                    // A name shared by several target rows is ambiguous and the
                    // item is left out. A single name match is used only when
                    // either side has no barcode to disprove it.
                    if (byName.TryGetValue(s.NameKey, out byKey))
                    {
                        if (byKey.Count > 1) continue;
                        // If both sides have barcodes that differ, the name match is rejected and
                        // the item becomes an add.
                        if (string.IsNullOrWhiteSpace(s.Barcode) || string.IsNullOrWhiteSpace(byKey[0].Barcode))
                            m = byKey[0];
                    }
                }
                var row = new PushRow { Key = key, Name = s.Name ?? "", SourceId = s.Id ?? "" };
                if (m == null)
                {
                    // An unmatched price row produces no row at all.
                    if (kind == GroupKeys.SyncPrices) continue;
                    row.Action = PushRow.Add;
                    foreach (var f in fields)
                    {
                        string v;
                        // An add lists only fields that are present and non-empty, each going from
                        // "".
                        if (s.Fields.TryGetValue(f, out v) && (v ?? "").Length > 0)
                            row.Changes.Add(new PushChange { Field = f, From = "", To = v });
                    }
                }
                else
                {
                    row.TargetId = m.Id ?? "";
                    foreach (var f in fields)
                    {
                        // Name and barcode identify the match, so they are never reported as
                        // changes.
                        if (Array.IndexOf(IdentityFields, f) >= 0) continue;
                        string sv;
                        // A field the source does not carry is left alone. One missing in the
                        // target counts as "".
                        if (!s.Fields.TryGetValue(f, out sv)) continue;
                        string tv;
                        if (!m.Fields.TryGetValue(f, out tv)) tv = "";
                        if ((sv ?? "") != (tv ?? ""))
                            row.Changes.Add(new PushChange { Field = f, From = tv ?? "", To = sv ?? "" });
                    }
                    row.Action = row.Changes.Count == 0 ? PushRow.Same : PushRow.Change;
                }
                rows.Add(row);
            }
            // Adds come first, then changes, then unchanged rows, each sorted ordinally by name
            // and key, so the same inputs always give the same list.
            return rows
                .OrderBy(r => r.Action == PushRow.Same ? 2 : (r.Action == PushRow.Change ? 1 : 0))
                .ThenBy(r => r.Name, StringComparer.Ordinal)
                .ThenBy(r => r.Key, StringComparer.Ordinal)
                .ToList();
        }

        public static string KeyOf(PushItem s)
        {
            // The prefixes keep barcode keys and name keys apart, so a barcode can never equal a
            // name.
            if (!string.IsNullOrWhiteSpace(s.Barcode)) return "b:" + s.Barcode.Trim();
            var n = s.NameKey;
            return n.Length == 0 ? "" : "n:" + n;
        }

        /// <summary>
        /// Identity of a planned change, so an approval cannot leak across a
        /// change: a push planned against one state cannot be applied once
        /// either side has moved on. Unchanged rows are not part of it.
        /// </summary>
        public static string Fingerprint(IEnumerable<PushRow> rows)
        {
            var sb = new StringBuilder();
            foreach (var r in rows)
            {
                if (r.Action == PushRow.Same) continue;
                // Control characters separate fields, changes and rows, so that values next to
                // each other cannot run together into the same text.
                sb.Append(r.Action).Append('\u001F').Append(r.Key).Append('\u001F').Append(r.TargetId).Append('\u001E');
                foreach (var c in r.Changes)
                    sb.Append(c.Field).Append('\u001F').Append(c.From).Append('\u001F').Append(c.To).Append('\u001E');
                sb.Append('\u001D');
            }
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder();
                // Takes the first 12 bytes of the hash, giving 24 hex characters.
                for (int i = 0; i < 12; i++) hex.Append(h[i].ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
