/*
 * Builds an in-memory list of supported clock models from a JSON catalog embedded in the assembly,
 * and answers lookups on it. The first read of All parses the resource under a lock and caches the
 * list, so later calls to Get, Brands and Find all walk that same list in catalog order. Each
 * device entry becomes an AttDeviceModel with its string lists and AttDeviceSteps blocks, and a
 * step entry may instead name a block in a shared table. If the resource cannot be found or
 * parsed, the catalog is empty instead of an exception being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>One exact clock model, and how it was checked.</summary>
    public sealed class AttDeviceModel
    {
        /// <summary>Checked against the simulator.</summary>
        public const string VerifiedSimulator = "simulator";
        /// <summary>Checked on a device.</summary>
        public const string VerifiedDevice = "device";
        public const string VerifiedNone = "";

        /// <summary>Whether it has a wireless path.</summary>
        public bool Wifi;

        /// <summary>Whether this model's firmware answers the route.</summary>
        public bool Supports(string route) { return Routes.Contains(route); }

        /// <summary>
        /// Get matches this exactly and case-sensitively, Find matches it after Fold, and Load
        /// drops any entry whose id or brand is empty.
        /// </summary>
        public string Id = "";
        public string Brand = "";
        public string Model = "";
        /// <summary>The family name of the model.</summary>
        public string Family = "";
        public readonly List<string> Aliases = new List<string>();
        /// <summary>How a user is put onto the device.</summary>
        public readonly List<string> Methods = new List<string>();
        /// <summary>Which of the protocol's routes this model's firmware answers.</summary>
        public readonly List<string> Routes = new List<string>();
        public string Push = "";
        public string Bridge = "";
        public readonly List<string> Files = new List<string>();
        public string Buyer = "";
        /// <summary>
        /// Load also passes VerifiedSimulator as the third argument when it reads the "verified"
        /// key.
        /// </summary>
        public string Verified = VerifiedSimulator;
        public string Notes = "";
        /// <summary>top, or also.</summary>
        public string Tier = "top";
        /// <summary>
        /// Load fills this from the entry's "steps" array, adding one block for each object entry
        /// or resolved shared name.
        /// </summary>
        public readonly List<AttDeviceSteps> Steps = new List<AttDeviceSteps>();
        /// <summary>Where the facts above were read from.</summary>
        public readonly List<string> Sources = new List<string>();
        /// <summary>Where to buy it.</summary>
        public readonly List<string> Listings = new List<string>();

        public AttDeviceModel() { }
    }

    /// <summary>The setup steps for one variant of a model.</summary>
    public sealed class AttDeviceSteps
    {
        /// <summary>The firmware variant.</summary>
        public string Variant = "";
        /// <summary>Wi-Fi or wired.</summary>
        public string Network = "";
        public string Push = "", Time = "", Usb = "", Serial = "", Key = "";
    }

    /// <summary>The supported clocks, from a catalog shipped inside the assembly.</summary>
    public static class AttDeviceCatalog
    {
        static readonly object Gate = new object();
        /// <summary>
        /// Stays null until All is first read. After that it holds the loaded list, which may be
        /// empty, and it is never reloaded.
        /// </summary>
        static List<AttDeviceModel> _all;

        public static List<AttDeviceModel> All
        {
            // The check and the fill both happen inside the lock, so two threads reading All at
            // once parse the resource only once. Callers get the shared list itself, so changing
            // it changes the catalog for every caller.
            get { lock (Gate) { if (_all != null) return _all; _all = Load(); return _all; } }
        }

        public static AttDeviceModel Get(string id)
        {
            // Scans in catalog order and returns the first model whose id matches ordinally; an
            // unknown id gives null.
            foreach (AttDeviceModel m in All) if (m.Id == id) return m;
            return null;
        }

        /// <summary>The brands, in the catalog's order.</summary>
        public static List<string> Brands()
        {
            List<string> brands = new List<string>();
            // Keeps first-seen order and skips repeats. For example, brands A, B, A in the catalog
            // give [A, B].
            foreach (AttDeviceModel m in All) if (!brands.Contains(m.Brand)) brands.Add(m.Brand);
            return brands;
        }

        /// <summary>The model the text names, within one brand or over all of them.</summary>
        public static AttDeviceModel Find(string brand, string text)
        {
            // Both sides are folded, so "SpeedFace-V5L" and "speedface v5l" compare equal. Text
            // with no letters or digits matches nothing.
            string q = Fold(text);
            if (q.Length == 0) return null;
            foreach (AttDeviceModel m in All)
            {
                // An empty brand searches every brand; otherwise the brand must match, ignoring
                // case.
                if (brand.Length > 0 && !string.Equals(m.Brand, brand, StringComparison.OrdinalIgnoreCase)) continue;
                // The first pass looks for an exact match on the folded model, id or any alias
                // across the whole catalog, before any partial match is tried.
                if (Fold(m.Model) == q || Fold(m.Id) == q) return m;
                foreach (string a in m.Aliases) if (Fold(a) == q) return m;
            }
            // The second pass runs only when nothing matched exactly. It accepts containment
            // either way on the model, or text that contains an alias. For example, "K40 Pro"
            // folds to "k40pro", which contains "k40" from a model "K40", so that model is
            // returned; catalog order decides between several partial hits.
            foreach (AttDeviceModel m in All)
            {
                if (brand.Length > 0 && !string.Equals(m.Brand, brand, StringComparison.OrdinalIgnoreCase)) continue;
                if (q.Contains(Fold(m.Model)) || Fold(m.Model).Contains(q)) return m;
                foreach (string a in m.Aliases) if (q.Contains(Fold(a))) return m;
            }
            return null;
        }

        /// <summary>
        /// Lower-cases with the invariant culture and keeps only letters and digits; null becomes
        /// "".
        /// </summary>
        static string Fold(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (s ?? "").ToLowerInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        static List<AttDeviceModel> Load()
        {
            List<AttDeviceModel> list = new List<AttDeviceModel>();
            object root = null;
            try
            {
                // The resource name must match exactly. A missing resource gives a null stream and
                // so an empty list.
                using (Stream s = typeof(AttDeviceCatalog).Assembly.GetManifestResourceStream("hr/devices.json"))
                {
                    if (s == null) return list;
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) root = JsonText.Parse(r.ReadToEnd());
                }
            }
            catch (Exception) { return list; }
            // Any exception while reading or parsing is swallowed in the same way, and a parse
            // that yields null also leaves the catalog empty.
            if (root == null) return list;
            // Holds the named step blocks that device entries can refer to by string. If it is
            // absent the table is empty, and every string reference is skipped.
            Dictionary<string, object> shared = JsonText.Obj(root, "steps_shared") ?? new Dictionary<string, object>();
            foreach (object o in JsonText.Arr(root, "devices"))
            {
                // Tier is normalised: any value other than "also" becomes "top".
                AttDeviceModel m = new AttDeviceModel
                {
                    Id = JsonText.Str(o, "id"), Brand = JsonText.Str(o, "brand"), Model = JsonText.Str(o, "model"),
                    Family = JsonText.Str(o, "family"), Push = JsonText.Str(o, "push"), Bridge = JsonText.Str(o, "bridge"),
                    Buyer = JsonText.Str(o, "buyer"), Verified = JsonText.Str(o, "verified", AttDeviceModel.VerifiedSimulator),
                    Notes = JsonText.Str(o, "notes"), Wifi = JsonText.Bool(o, "wifi"),
                    Tier = JsonText.Str(o, "tier", "top") == "also" ? "also" : "top"
                };
                // Entries without an id or a brand are left out entirely, before their lists and
                // steps are read.
                if (m.Id.Length == 0 || m.Brand.Length == 0) continue;
                Strings(o, "aliases", m.Aliases); Strings(o, "methods", m.Methods); Strings(o, "routes", m.Routes); Strings(o, "files", m.Files);
                Strings(o, "sources", m.Sources); Strings(o, "listings", m.Listings);
                foreach (object st in JsonText.Arr(o, "steps"))
                {
                    // A name stands for the shared block of that name.
                    object v = st is string && shared.ContainsKey((string)st) ? shared[(string)st] : st;
                    // A string that names no shared block is dropped rather than read as a block.
                    if (v is string) continue;
                    m.Steps.Add(new AttDeviceSteps
                    {
                        Variant = JsonText.Str(v, "variant"), Network = JsonText.Str(v, "network"),
                        Push = JsonText.Str(v, "push"), Time = JsonText.Str(v, "time"),
                        Usb = JsonText.Str(v, "usb"), Serial = JsonText.Str(v, "serial"), Key = JsonText.Str(v, "key")
                    });
                }
                // Models are appended in the order of the "devices" array, and Brands and Find
                // rely on that order.
                list.Add(m);
            }
            return list;
        }

        static void Strings(object o, string key, List<string> into)
        {
            foreach (object v in JsonText.Arr(o, key))
            {
                // Each element is turned into text with the invariant culture, so a number becomes
                // its digits. Null and empty elements are skipped.
                string s = Convert.ToString(v, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(s)) into.Add(s);
            }
        }
    }
}
