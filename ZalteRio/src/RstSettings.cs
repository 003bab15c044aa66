/*
 * Holds the reorder, low-stock and expiry settings as typed fields with defaults. It turns them to
 * and from a flat string map, and to and from a JSON object that carries the same map. From clamps
 * or defaults each global value, then reads prefixed keys into per-supplier, per-category and
 * per-product override records, each parsed from "field=value;…" text by Fields. ParamsFor,
 * WatchFor and StepsFor resolve those overrides against the globals, where -1 or blank text means
 * "not set". ToMap and the *Text methods write the reverse form and omit unset fields, while
 * Invalid checks one incoming key/value strictly instead of clamping it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Reorder, low-stock watch and expiry settings: the global values, the
    /// per-supplier, per-category and per-product overrides, and their
    /// key/value and JSON forms.
    /// </summary>
    public sealed class RstSettings
    {
        // ─── keys ────────────────────────────────────────────────────────
        public const string KReorder = "rst_reorder";     // 0/1
        public const string KExpiry = "rst_expiry";       // 0/1
        /// <summary>
        /// The ranges noted beside these keys are the bounds From clamps to and the bounds Invalid
        /// enforces.
        /// </summary>
        public const string KWindow = "rst_window";       // int 7-120
        public const string KCover = "rst_cover";         // int 1-180
        public const string KLead = "rst_lead";           // int 0-90
        public const string KCycle = "rst_cycle";         // int 1-60
        public const string KSafety = "rst_safety";       // int 0-30
        public const string KDead = "rst_dead";           // int 14-365
        public const string KBudget = "rst_budget";       // whole number, 0 or more
        public const string KTelegram = "rst_tg";         // 0/1
        public const string KWatch = "rst_xp_watch";      // int 1-365
        public const string KWindows = "rst_xp_windows";  // comma ints
        public const string KMd = "rst_xp_md";            // days:pct,…
        public const string KMode = "rst_xp_mode";        // "auto" | "approve"
        public const string KLeft = "rst_xp_left";        // 0/1
        public const string KSell = "rst_xp_sell";        // "block" | "approve" | "warn"
        public const string KAlert = "rst_xp_alert";      // int 0-365

        // ─── owned keys ──────────────────────────────────────────────────
        // Each override is stored under its prefix plus the id or name it
        // belongs to, with a "field=value;…" text as its value.
        public const string SupplierPrefix = "rst_s:";
        public const string CategoryPrefix = "rst_c:";
        public const string ProductPrefix = "rst_p:";

        // ─── values ──────────────────────────────────────────────────────

        /// <summary>Reorder from what sold.</summary>
        public bool Reorder;

        /// <summary>Show the expiry estimate.</summary>
        public bool Expiry;

        /// <summary>Spending cap, 0 or more.</summary>
        public long Budget;

        /// <summary>The sell-through period in days.</summary>
        public int Window = 28;

        /// <summary>Days of cover.</summary>
        public int Cover = 7;

        /// <summary>Lead time in days.</summary>
        public int Lead = 2;

        /// <summary>Days between orders.</summary>
        public int Cycle = 1;

        /// <summary>Safety margin.</summary>
        public int Safety = 1;

        /// <summary>Days after which a line that stopped selling counts as dead.</summary>
        public int Dead = 60;

        /// <summary>Telegram on or off; a missing value reads as on.</summary>
        public bool Telegram = true;

        /// <summary>The global watch period, used where a category sets none.</summary>
        public int Watch = 30;

        /// <summary>Days at which an alert is raised.</summary>
        public int AlertDays = 7;

        /// <summary>
        /// From replaces this default only when the stored text yields at least one distinct day
        /// from 1 to 365.
        /// </summary>
        public List<int> Windows = new List<int> { 7, 30, 60, 90 };
        /// <summary>
        /// From replaces this list whenever its key is present, so a present key whose text yields
        /// no valid steps leaves the list empty.
        /// </summary>
        public List<RstStep> Md = new List<RstStep> { new RstStep(7, 30), new RstStep(2, 50) };
        /// <summary>
        /// Only "auto" or "approve" are taken from storage; any other value keeps the current one.
        /// </summary>
        public string Mode = "approve";
        /// <summary>
        /// Read as true unless the stored value is exactly "0", so a missing key keeps it on.
        /// </summary>
        public bool LeftOnly = true;
        public string Sell = "block";

        /// <summary>
        /// Supplier ids are the key text after the prefix, matched exactly (ordinal,
        /// case-sensitive).
        /// </summary>
        public readonly Dictionary<string, RstSupplier> Suppliers =
            new Dictionary<string, RstSupplier>(StringComparer.Ordinal);
        /// <summary>
        /// Category names are trimmed when loaded and when looked up, and are compared ignoring
        /// case, so "Milk" and "milk " share one override and the later entry read wins.
        /// </summary>
        public readonly Dictionary<string, RstCategory> Categories =
            new Dictionary<string, RstCategory>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, RstProduct> Products =
            new Dictionary<string, RstProduct>(StringComparer.Ordinal);

        public bool Auto { get { return Mode == "auto"; } }

        /// <summary>
        /// Returns the stored override, or a new empty record for a null or unknown id, so callers
        /// never get null; the new record is not added to the dictionary, so changes to it are not
        /// kept.
        /// </summary>
        public RstSupplier Supplier(string sid)
        {
            RstSupplier s;
            return sid != null && Suppliers.TryGetValue(sid, out s) ? s : new RstSupplier();
        }

        public RstCategory Category(string cat)
        {
            RstCategory c;
            return cat != null && Categories.TryGetValue(cat.Trim(), out c) ? c : new RstCategory();
        }

        public RstProduct Product(string pid)
        {
            RstProduct p;
            return pid != null && Products.TryGetValue(pid, out p) ? p : new RstProduct();
        }

        /// <summary>Resolve the parameters actually in force for one line:
        /// cover is product over category over supplier over global; lead
        /// and cycle are supplier over global.</summary>
        public RstParams ParamsFor(Product p, string supplierId)
        {
            // Each override field is -1 when unset (see the Parse methods), which the >= tests
            // below skip past.
            var r = new RstParams();
            var s = Supplier(supplierId);
            var c = Category(p == null ? "" : p.Category);
            var d = Product(p == null ? "" : p.Id);

            // A supplier lead of 0 is a real value and overrides the global, but cycle and cover
            // overrides must be at least 1 to count.
            r.Lead = s.Lead >= 0 ? s.Lead : Lead;
            r.Cycle = s.Cycle >= 1 ? s.Cycle : Cycle;
            // Example: product cover -1, category cover 14, supplier cover 10 gives 14; with all
            // three unset the global Cover (default 7) is used.
            r.Cover = d.Cover >= 1 ? d.Cover : c.Cover >= 1 ? c.Cover : s.Cover >= 1 ? s.Cover : Cover;
            // Safety has no override level and is always the global value.
            r.Safety = Safety;

            // Minimum and maximum order quantities come from the product override only; 0 means
            // none, as Qty returns 0 for missing or non-positive text.
            r.Moq = d.Moq;
            r.Max = d.Max;
            // An unset life (-1) becomes 0.
            r.Life = Math.Max(0, d.Life);
            // Pack size falls back to the product's own UnitsPerPack only when that is above 1.
            // Example: override 0 and UnitsPerPack 12 gives 12, while UnitsPerPack 1 gives 0.
            r.Pack = d.Pack > 0 ? d.Pack : p != null && p.UnitsPerPack > 1 ? p.UnitsPerPack : 0;
            return r;
        }

        /// <summary>The watch period for a category: its own when set,
        /// otherwise the global.</summary>
        public int WatchFor(string category)
        {
            var c = Category(category);
            // ParseCategory leaves Watch at -1 when unset, so anything below 1 falls back to the
            // global.
            return c.Watch < 1 ? Watch : c.Watch;
        }

        /// <summary>Sorted step list for one category (override) or the global.</summary>
        public List<RstStep> StepsFor(string category)
        {
            var c = Category(category);
            // ParseCategory keeps a category's md text only if it yields at least one step. The
            // global list is copied so the sort below cannot reorder Md itself.
            var s = !Fmt.IsBlank(c.Md) ? ParseSteps(c.Md) : new List<RstStep>(Md);
            // Ascending by days. Example: the default steps 7:30, 2:50 come back as 2:50, 7:30.
            s.Sort(delegate (RstStep a, RstStep b) { return a.Days.CompareTo(b.Days); });
            return s;
        }

        // ─── persistence ─────────────────────────────────────────────────

        public static RstSettings From(IDictionary<string, string> kv)
        {
            var s = new RstSettings();
            // A null map gives an object with every default.
            if (kv == null) return s;

            // A missing or unreadable value falls back to the default.
            Func<string, string> g = delegate (string k)
            {
                string v;
                // Values are trimmed; a missing key or a null value reads as null, which Int and
                // the equality tests treat as "use the default".
                return kv.TryGetValue(k, out v) && v != null ? v.Trim() : null;
            };

            // Only exactly "1" turns these on, while Telegram below turns off only on exactly "0".
            s.Reorder = g(KReorder) == "1";
            s.Expiry = g(KExpiry) == "1";
            // Int keeps the default for unreadable text and clamps readable text. Example: "200"
            // gives 120, "abc" keeps 28.
            s.Window = Int(g(KWindow), s.Window, 7, 120);
            s.Cover = Int(g(KCover), s.Cover, 1, 180);
            s.Lead = Int(g(KLead), s.Lead, 0, 90);
            s.Cycle = Int(g(KCycle), s.Cycle, 1, 60);
            s.Safety = Int(g(KSafety), s.Safety, 0, 30);
            s.Dead = Int(g(KDead), s.Dead, 14, 365);
            long b;
            // NumberStyles.None accepts digits only, so "-5", "1,000" or a value past long's range
            // leave Budget at 0.
            if (long.TryParse(g(KBudget) ?? "", NumberStyles.None, CultureInfo.InvariantCulture, out b))
                s.Budget = Math.Max(0, b);
            s.Telegram = g(KTelegram) != "0";
            s.Watch = Int(g(KWatch), s.Watch, 1, 365);
            s.AlertDays = Int(g(KAlert), s.AlertDays, 0, 365);

            var wn = g(KWindows);
            if (wn != null)
            {
                // ParseInts drops bad or out-of-range entries and duplicates, then sorts. Example:
                // "90, 7,7,400" gives [7, 90].
                var list = ParseInts(wn, 1, 365);
                if (list.Count > 0) s.Windows = list;
            }
            var md = g(KMd);
            if (md != null) s.Md = ParseSteps(md);
            var mode = g(KMode);
            if (mode == "auto" || mode == "approve") s.Mode = mode;
            s.LeftOnly = g(KLeft) != "0";
            var sell = g(KSell);
            if (sell == "block" || sell == "approve" || sell == "warn") s.Sell = sell;

            // Scans every entry for override keys. A key equal to a bare prefix is skipped, and an
            // id seen twice keeps the later entry.
            foreach (var kvp in kv)
            {
                if (kvp.Key == null || kvp.Value == null) continue;
                if (kvp.Key.StartsWith(SupplierPrefix, StringComparison.Ordinal) &&
                    kvp.Key.Length > SupplierPrefix.Length)
                    s.Suppliers[kvp.Key.Substring(SupplierPrefix.Length)] = ParseSupplier(kvp.Value);
                else if (kvp.Key.StartsWith(CategoryPrefix, StringComparison.Ordinal) &&
                    kvp.Key.Length > CategoryPrefix.Length)
                    s.Categories[kvp.Key.Substring(CategoryPrefix.Length).Trim()] = ParseCategory(kvp.Value);
                else if (kvp.Key.StartsWith(ProductPrefix, StringComparison.Ordinal) &&
                    kvp.Key.Length > ProductPrefix.Length)
                    s.Products[kvp.Key.Substring(ProductPrefix.Length)] = ParseProduct(kvp.Value);
            }
            return s;
        }

        /// <summary>
        /// Splits on ';' and then at each part's first '=', so a value may still contain '='. Parts
        /// with no '=' or with '=' at position 0 are dropped, and a repeated field keeps its last
        /// value. Example: "lead=3;;cover= 10 ;x" gives lead "3" and cover "10".
        /// </summary>
        public static Dictionary<string, string> Fields(string text)
        {
            var f = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in (text ?? "").Split(';'))
            {
                int e = part.IndexOf('=');
                if (e <= 0) continue;
                f[part.Substring(0, e).Trim()] = part.Substring(e + 1).Trim();
            }
            return f;
        }

        public static RstSupplier ParseSupplier(string text)
        {
            var f = Fields(text);
            var s = new RstSupplier();
            // -1 is the default for every day field and marks it unset; readable values outside a
            // range are clamped into it.
            s.Lead = Int(Get(f, "lead"), -1, 0, 90);
            s.Cycle = Int(Get(f, "cycle"), -1, 1, 60);
            s.Cover = Int(Get(f, "cover"), -1, 1, 180);
            s.Ret = Int(Get(f, "ret"), -1, 0, 365);
            long m;
            // Digits only, as for Budget; anything else leaves MinOrder at its record's default.
            if (long.TryParse(Get(f, "min") ?? "", NumberStyles.None, CultureInfo.InvariantCulture, out m))
                s.MinOrder = Math.Max(0, m);
            s.Lang = Get(f, "lang") ?? "";
            s.Email = Get(f, "email") ?? "";
            s.Wa = Get(f, "wa") ?? "";
            var rm = Get(f, "rmode") ?? "";
            // Any return mode other than the three known words is stored as blank.
            s.RMode = rm == "credit" || rm == "replace" || rm == "none" ? rm : "";
            return s;
        }

        public static RstCategory ParseCategory(string text)
        {
            var f = Fields(text);
            var c = new RstCategory();
            c.Cover = Int(Get(f, "cover"), -1, 1, 180);
            c.Watch = Int(Get(f, "watch"), -1, 1, 365);
            var md = Get(f, "md");
            // The raw text is stored, not the parsed steps, and StepsFor parses it again on each
            // call.
            c.Md = md != null && ParseSteps(md).Count > 0 ? md : "";
            return c;
        }

        public static RstProduct ParseProduct(string text)
        {
            var f = Fields(text);
            var p = new RstProduct();
            p.Sup = Get(f, "sup") ?? "";
            p.Cover = Int(Get(f, "cover"), -1, 1, 180);
            // Shelf life may run from 1 to 3650 days, and -1 marks it unset.
            p.Life = Int(Get(f, "life"), -1, 1, 3650);
            p.Moq = Qty(Get(f, "moq"));
            p.Pack = Qty(Get(f, "pack"));
            p.Max = Qty(Get(f, "max"));
            // Only "md=0" sets the opt-out; any other md text on a product is ignored.
            p.NoMd = Get(f, "md") == "0";
            return p;
        }

        /// <summary>
        /// Reads comma-separated "days:percent" pairs in order, silently skipping malformed parts,
        /// days outside 0–365 and percentages outside (0, 90]. For a repeated day the first pair
        /// wins. Example: "7:30, 2:50, 7:40, 3:95" gives [7:30, 2:50].
        /// </summary>
        public static List<RstStep> ParseSteps(string text)
        {
            var list = new List<RstStep>();
            foreach (var part in (text ?? "").Split(','))
            {
                var pair = part.Trim().Split(':');
                int d;
                decimal pct;
                if (pair.Length != 2 ||
                    !int.TryParse(pair[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out d) ||
                    !decimal.TryParse(pair[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out pct))
                    continue;
                if (d < 0 || d > 365 || pct <= 0 || pct > 90) continue;
                bool dup = false;
                foreach (var x in list) if (x.Days == d) { dup = true; break; }
                if (!dup) list.Add(new RstStep(d, pct));
            }
            return list;
        }

        /// <summary>
        /// Writes the form ParseSteps reads; "0.##" keeps two decimals, so 33.333 is written as
        /// "33.33".
        /// </summary>
        public static string StepsText(IEnumerable<RstStep> steps)
        {
            var sb = new List<string>();
            foreach (var s in steps)
                sb.Add(s.Days.ToString(CultureInfo.InvariantCulture) + ":" +
                       s.Pct.ToString("0.##", CultureInfo.InvariantCulture));
            return string.Join(",", sb.ToArray());
        }

        private static List<int> ParseInts(string text, int min, int max)
        {
            var list = new List<int>();
            foreach (var part in (text ?? "").Split(','))
            {
                int v;
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) &&
                    v >= min && v <= max && !list.Contains(v))
                    list.Add(v);
            }
            list.Sort();
            return list;
        }

        private static string Get(Dictionary<string, string> f, string k)
        {
            string v;
            return f.TryGetValue(k, out v) ? v : null;
        }

        /// <summary>
        /// An empty value, unreadable text or a number past int's range returns def without
        /// clamping. Example: "99999999999" returns def, not max.
        /// </summary>
        private static int Int(string v, int def, int min, int max)
        {
            int n;
            if (string.IsNullOrEmpty(v) ||
                !int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return def;
            return Math.Max(min, Math.Min(max, n));
        }

        /// <summary>
        /// Returns 0 (none) for missing, unreadable, zero or negative text, and caps the result at
        /// 1,000,000.
        /// </summary>
        private static decimal Qty(string v)
        {
            decimal d;
            if (string.IsNullOrEmpty(v) ||
                !decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out d) || d <= 0)
                return 0;
            return Math.Min(d, 1000000m);
        }

        /// <summary>Every key with its current value, overrides included
        /// where they hold any field.</summary>
        public Dictionary<string, string> ToMap()
        {
            // Ints are widened to long so one formatter serves both.
            Func<long, string> s = delegate (long v)
                { return v.ToString(CultureInfo.InvariantCulture); };

            var windows = new List<string>();
            foreach (var w in Windows) windows.Add(s(w));

            // Every scalar key is always written, defaults included.
            var m = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { KReorder, Reorder ? "1" : "0" },
                { KExpiry, Expiry ? "1" : "0" },
                { KWindow, s(Window) },
                { KCover, s(Cover) },
                { KLead, s(Lead) },
                { KCycle, s(Cycle) },
                { KSafety, s(Safety) },
                { KDead, s(Dead) },
                { KBudget, s(Budget) },
                { KTelegram, Telegram ? "1" : "0" },
                { KWatch, s(Watch) },
                { KWindows, string.Join(",", windows.ToArray()) },
                { KMd, StepsText(Md) },
                { KMode, Mode },
                { KLeft, LeftOnly ? "1" : "0" },
                { KSell, Sell },
                { KAlert, s(AlertDays) }
            };
            // An override whose fields are all unset produces empty text and is left out of the
            // map entirely.
            foreach (var kv in Suppliers)
            {
                var t = SupplierText(kv.Value);
                if (t.Length > 0) m[SupplierPrefix + kv.Key] = t;
            }
            foreach (var kv in Categories)
            {
                var t = CategoryText(kv.Value);
                if (t.Length > 0) m[CategoryPrefix + kv.Key] = t;
            }
            foreach (var kv in Products)
            {
                var t = ProductText(kv.Value);
                if (t.Length > 0) m[ProductPrefix + kv.Key] = t;
            }
            return m;
        }

        /// <summary>
        /// Empty values are skipped, which is how N and Q drop unset fields; each field after the
        /// first is preceded by ';'.
        /// </summary>
        private static void Put(StringBuilder sb, string k, string v)
        {
            if (string.IsNullOrEmpty(v)) return;
            if (sb.Length > 0) sb.Append(';');
            // sanitised: a value may never smuggle the field separators in
            sb.Append(k).Append('=').Append(v.Replace(";", "").Replace("=", ""));
        }

        /// <summary>
        /// N blanks only negatives, so 0 (a valid lead or return window) is still written; Q blanks
        /// zero and below.
        /// </summary>
        private static string N(int v) { return v < 0 ? "" : v.ToString(CultureInfo.InvariantCulture); }
        private static string Q(decimal v) { return v <= 0 ? "" : v.ToString("0.###", CultureInfo.InvariantCulture); }

        public static string SupplierText(RstSupplier s)
        {
            var b = new StringBuilder();
            Put(b, "lead", N(s.Lead));
            Put(b, "cycle", N(s.Cycle));
            Put(b, "cover", N(s.Cover));
            // The minimum order is written only when above 0.
            Put(b, "min", s.MinOrder > 0 ? s.MinOrder.ToString(CultureInfo.InvariantCulture) : "");
            Put(b, "lang", s.Lang);
            Put(b, "email", s.Email);
            Put(b, "wa", s.Wa);
            Put(b, "ret", N(s.Ret));
            Put(b, "rmode", s.RMode);
            return b.ToString();
        }

        public static string CategoryText(RstCategory c)
        {
            var b = new StringBuilder();
            Put(b, "cover", N(c.Cover));
            Put(b, "watch", N(c.Watch));
            Put(b, "md", c.Md);
            return b.ToString();
        }

        public static string ProductText(RstProduct p)
        {
            var b = new StringBuilder();
            Put(b, "sup", p.Sup);
            Put(b, "cover", N(p.Cover));
            Put(b, "life", N(p.Life));
            Put(b, "moq", Q(p.Moq));
            Put(b, "pack", Q(p.Pack));
            Put(b, "max", Q(p.Max));
            // Only the opt-out is stored, as "md=0".
            Put(b, "md", p.NoMd ? "0" : "");
            return b.ToString();
        }

        /// <summary>Values are checked before they are stored: an explicit
        /// bad value is refused, not silently replaced (that is left to From).
        /// Returns the reason, or null when the value is acceptable.</summary>
        public static string Invalid(string key, string value)
        {
            // Note the key is not trimmed, only the value.
            string v = (value ?? "").Trim();
            if (key == null) return "unknown key";
            if (key.StartsWith(SupplierPrefix, StringComparison.Ordinal) ||
                key.StartsWith(CategoryPrefix, StringComparison.Ordinal) ||
                key.StartsWith(ProductPrefix, StringComparison.Ordinal))
            {
                // Override keys are limited to 120 characters and their text to 400. Each field
                // must pass FieldInvalid, and the first failing field is reported with its name.
                if (key.Length > 80 + 40 || v.Length > 400) return "too long";
                foreach (var kv in Fields(v))
                {
                    var why = FieldInvalid(kv.Key, kv.Value);
                    if (why != null) return kv.Key + ": " + why;
                }
                return null;
            }
            switch (key)
            {
                case KReorder: case KLeft: case KExpiry: case KTelegram:
                    // An empty value is accepted for these switches.
                    return v == "0" || v == "1" || v.Length == 0 ? null : "0 or 1";
                case KWindow: return Whole(v, 7, 120);
                case KCover: return Whole(v, 1, 180);
                case KLead: return Whole(v, 0, 90);
                case KCycle: return Whole(v, 1, 60);
                case KSafety: return Whole(v, 0, 30);
                case KDead: return Whole(v, 14, 365);
                // The budget cap is checked here, though From itself applies no upper bound.
                case KBudget: return Whole(v, 0, 100000000000L);
                case KWatch: return Whole(v, 1, 365);
                case KAlert: return Whole(v, 0, 365);
                case KWindows:
                    // Accepted when at least one entry is a valid day, even if others are not.
                    return v.Length == 0 || ParseInts(v, 1, 365).Count > 0 ? null : "days, comma separated";
                case KMd:
                    // Every comma part must survive ParseSteps, so a duplicate day or a trailing
                    // comma fails. Example: "7:30,7:40" yields 1 step for 2 parts and is refused.
                    return v.Length == 0 || ParseSteps(v).Count == v.Split(',').Length
                        ? null : "days:percent, comma separated (0 < percent ≤ 90)";
                case KMode:
                    return v == "auto" || v == "approve" ? null : "auto or approve";
                case KSell:
                    return v == "block" || v == "approve" || v == "warn" ? null : "block, approve or warn";
                default: return "unknown key";
            }
        }

        private static string FieldInvalid(string k, string v)
        {
            switch (k)
            {
                case "lead": return Whole(v, 0, 90);
                case "cycle": return Whole(v, 1, 60);
                case "cover": return Whole(v, 1, 180);
                case "watch": case "ret": return Whole(v, 0, 365);
                case "life": return Whole(v, 1, 3650);
                case "min": return Whole(v, 0, 100000000000L);
                // Zero is accepted here, and Qty later reads it as unset.
                case "pack": case "moq": case "max":
                    if (v.Length > 0)
                    {
                        decimal q;
                        if (!decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out q) ||
                            q < 0M || q > 1000000M) return "a quantity";
                    }
                    return null;
                case "md":
                    // "0" is the product opt-out; any other value must pass the same every-part
                    // rule as the global step list.
                    return v.Length == 0 || v == "0" || ParseSteps(v).Count == v.Split(',').Length
                        ? null : "days:percent";
                case "rmode":
                    return v.Length == 0 || v == "credit" || v == "replace" || v == "none" ? null : "credit, replace or none";
                case "lang":
                    // Must match an entry of L.Locales exactly, as Array.IndexOf compares with
                    // default equality.
                    return v.Length == 0 || Array.IndexOf(L.Locales, v) >= 0 ? null : "a language";
                case "email":
                    // At most 120 characters, an '@' that is not the first character, and no
                    // spaces.
                    return v.Length == 0 || (v.Length <= 120 && v.IndexOf('@') > 0 && v.IndexOf(' ') < 0)
                        ? null : "an e-mail address";
                case "wa":
                    // Accepted when PhoneRules.Digits returns at least 8 characters.
                    return v.Length == 0 || PhoneRules.Digits(v).Length >= 8 ? null : "a phone number";
                case "sup":
                    return v.Length <= 80 ? null : "a supplier id";
                // Field names not listed here are refused.
                default: return "unknown field";
            }
        }

        private static string Whole(string v, long min, long max)
        {
            // NumberStyles.None below means signs, decimal points, separators and numbers past
            // long's range are all refused.
            if (v.Length == 0) return null;   // an empty value is never a reason
            long n;
            return long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= min && n <= max
                ? null
                : "a whole number from " + min.ToString(CultureInfo.InvariantCulture) +
                  " to " + max.ToString(CultureInfo.InvariantCulture);
        }

        // ─── JSON ────────────────────────────────────────────────────────

        /// <summary>The key/value map written as a JSON object.</summary>
        public string ToJsonText()
        {
            var o = JsonText.Obj();
            // ToMap yields only strings, so every JSON value is written as a string.
            foreach (var kv in ToMap()) o.Set(kv.Key, kv.Value);
            return JsonText.Write(o);
        }

        public static RstSettings FromJsonText(string json)
        {
            var kv = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!Fmt.IsBlank(json))
            {
                try
                {
                    // A top-level value that is not an object is ignored; each property value is
                    // turned to text with invariant culture.
                    var o = JsonText.Parse(json) as IDictionary<string, object>;
                    if (o != null)
                        foreach (var kvp in o)
                            kv[kvp.Key] = Convert.ToString(kvp.Value, CultureInfo.InvariantCulture);
                }
                catch (FormatException) { }
            }
            // If parsing threw FormatException, the map is empty and From returns defaults.
            return From(kv);
        }

        /// <summary>Every scalar key.</summary>
        public static readonly string[] AllKeys = new string[]
        {
            KReorder, KExpiry, KWindow, KCover, KLead, KCycle, KSafety,
            KDead, KBudget, KTelegram, KWatch, KWindows, KMd, KMode, KLeft, KSell, KAlert
        };
    }
}
