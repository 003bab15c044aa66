/*
 * Decides which optional features a shop's workspace shows, from its kind, its subtype and
 * per-shop overrides, and stores the choice in four settings. A preset is built from Shown plus
 * SubtypeShown. Custom "+id"/"-id" entries then add or remove features, and EffectiveShown drops
 * any feature whose Requires are not also shown. Choice turns the result into setting values: the
 * hidden list, the store type, and "1" for each shown, entitled feature that has a switch. Hides
 * and TillHides read that hidden list back to hide routes and till tools. Resolve lets a branch
 * without its own kind use the main branch's settings.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Describes one optional feature: its route patterns, its switch setting key (empty when it
    /// has none), the plan keys that entitle it, and the feature ids it depends on.
    /// </summary>
    public sealed class WsFeature
    {
        public string Id = "";
        public string[] Routes = new string[0];
        public string Switch = "";
        public string[] PlanKeys = new string[0];
        public string[] Requires = new string[0];
        /// <summary>
        /// Text keys are derived from Id, so "tables" gives "ws_f_tables" and "ws_fd_tables".
        /// </summary>
        public string NameKey { get { return "ws_f_" + Id; } }
        public string DescKey { get { return "ws_fd_" + Id; } }
    }

    // «مساحة العمل»: نوع المحل + ميزاته
    public static class Workspace
    {
        /// <summary>
        /// Choice writes this number under the ws_v key.
        /// </summary>
        public const int PresetVersion = 2;

        public const string KeyKind = "ws_kind", KeyVersion = "ws_v", KeyCustom = "ws_custom", KeyHidden = "ws_hidden";

        // الفئات الثماني
        public const string Retail = "retail", Restaurant = "restaurant", Grocery = "grocery", Butcher = "butcher",
            Bakery = "bakery", Wholesale = "wholesale", Services = "services", Other = "other";

        public static readonly string[] Kinds = { Retail, Restaurant, Grocery, Butcher, Bakery, Wholesale, Services, Other };

        /// <summary>
        /// The first subtype listed for a kind is the default that SubtypeFor falls back to.
        /// </summary>
        public static readonly Dictionary<string, string[]> Subtypes = new Dictionary<string, string[]> {
            { Retail, new[] { "boutique", "electronics", "mobile-shop", "pharmacy", "perfume" } },
            { Restaurant, new[] { "restaurant", "cafe", "canteen" } },
            { Grocery, new[] { "grocery", "spices" } },
            { Butcher, new[] { "butcher" } },
            { Bakery, new[] { "bakery", "sweets", "roastery" } },
            { Wholesale, new[] { "warehouse", "supplier" } },
            { Services, new[] { "laundry", "tailor", "repair" } },
            { Other, new[] { "general" } }
        };

        /// <summary>
        /// Returns the kind whose list contains the subtype, for example "cafe" gives "restaurant".
        /// Unknown or null subtypes give "".
        /// </summary>
        public static string KindOf(string storeType)
        {
            foreach (var kv in Subtypes)
                if (Array.IndexOf(kv.Value, storeType ?? "") >= 0) return kv.Key;
            return "";
        }

        public static string SubtypeFor(string kind, string asked)
        {
            string[] options;
            // An unknown kind gives "general". An unknown subtype under a known kind gives that
            // kind's first subtype, so ("bakery", "cafe") gives "bakery".
            if (!Subtypes.TryGetValue(kind ?? "", out options)) return "general";
            return Array.IndexOf(options, asked ?? "") >= 0 ? asked : options[0];
        }

        public static bool IsKind(string kind) { return Array.IndexOf(Kinds, kind ?? "") >= 0; }

        /// <summary>
        /// The order of this array sets the order of WriteCustom, HiddenList and Diff output, and
        /// the order in which Find and FeatureOfRoute match.
        /// </summary>
        public static readonly WsFeature[] Features = {
            new WsFeature { Id = "tables", Routes = new[] { "/tables" }, Switch = "feat_tables", PlanKeys = new[] { "tables" } },
            new WsFeature { Id = "kitchen", Routes = new[] { "/kitchen", "/pos/board", "/settings/screens", "/kitchen/timeline", "/reports/service", "/settings/restaurant/targets", "/settings/kitchen/stations" }, Switch = "kitchen_enabled", PlanKeys = new[] { "kitchen" } },
            new WsFeature { Id = "table_qr", Routes = new[] { "/waiter", "/waiter/{spot}", "/waiter/coverage", "/waiter/timeline", "/settings/online/spots", "/settings/online/table-ordering", "/settings/online/spots/print", "/help/table-ordering" }, PlanKeys = new[] { "table_qr" }, Requires = new[] { "tables" } },
            new WsFeature { Id = "service_charge", Switch = "feat_service" },
            new WsFeature { Id = "modifiers", Routes = new[] { "/products/{pid}/modifiers" }, Switch = "feat_modifiers", PlanKeys = new[] { "modifiers" } },
            new WsFeature { Id = "food_cost", Routes = new[] { "/reports/food-cost", "/products/{pid}/recipe", "/reports/ingredients" }, PlanKeys = new[] { "recipes" } },
            new WsFeature { Id = "prep", Routes = new[] { "/stock/prepare" }, PlanKeys = new[] { "prep_waste" }, Requires = new[] { "food_cost" } },
            new WsFeature { Id = "production", Routes = new[] { "/production" }, PlanKeys = new[] { "production" } },
            new WsFeature { Id = "weight", Routes = new[] { "/weigh/formulas", "/weigh/labels", "/reports/weight-stock", "/settings/weight" }, Switch = "feat_weight", PlanKeys = new[] { "scale" } },
            new WsFeature { Id = "processing", Routes = new[] { "/weigh/batch", "/weigh/batches" }, PlanKeys = new[] { "scale" }, Requires = new[] { "weight" } },
            new WsFeature { Id = "expiry", Routes = new[] { "/stock/expiring", "/stock/expiry", "/reports/expired-lots", "/stock/lots" }, Switch = "feat_expiry", PlanKeys = new[] { "expiry", "lots" } },
            new WsFeature { Id = "variants", Routes = new[] { "/products/{pid}/variants" } },
            new WsFeature { Id = "price_tiers", Routes = new[] { "/products/price-levels" }, Switch = "feat_price_tiers", PlanKeys = new[] { "price_levels" } },
            new WsFeature { Id = "jobs", Routes = new[] { "/jobs", "/jobs/{id}", "/reports/jobs", "/settings/jobs", "/customers/{cid}/measures" }, Switch = "feat_jobs", PlanKeys = new[] { "jobs" } }
        };

        public static readonly Dictionary<string, string[]> Shown = new Dictionary<string, string[]> {
            { Retail, new[] { "variants", "price_tiers" } },
            { Restaurant, new[] { "tables", "kitchen", "table_qr", "service_charge", "modifiers", "food_cost", "prep" } },
            { Grocery, new[] { "variants", "price_tiers", "weight", "expiry" } },
            { Butcher, new[] { "price_tiers", "weight", "processing", "expiry", "food_cost", "prep" } },
            { Bakery, new[] { "food_cost", "prep", "production", "weight", "processing", "expiry" } },
            { Wholesale, new[] { "price_tiers" } },
            { Services, new[] { "jobs", "modifiers" } },
            { Other, new string[] { } }
        };

        /// <summary>
        /// These lists are added on top of the kind's list. An empty list, as for canteen, adds
        /// nothing, so that subtype keeps the plain kind preset.
        /// </summary>
        public static readonly Dictionary<string, string[]> SubtypeShown = new Dictionary<string, string[]> {
            { "pharmacy", new[] { "expiry" } }, { "perfume", new[] { "weight" } }, { "spices", new[] { "weight" } },
            { "canteen", new string[] { } }
        };

        public static readonly string[] Live = { "tables", "kitchen", "table_qr" };

        /// <summary>
        /// TillHides checks only these features against the hidden list.
        /// </summary>
        public static readonly string[] TillTools = { "tables", "kitchen", "modifiers" };

        public static readonly string[] SettingKeys = { KeyKind, KeyVersion, KeyCustom, KeyHidden };

        public const string MainBranch = "main";

        /// <summary>
        /// True only for a named branch other than main that has no kind of its own.
        /// </summary>
        public static bool Inherits(string branch, string branchKind) { return !String.IsNullOrEmpty(branch) && branch != MainBranch && String.IsNullOrEmpty(branchKind); }

        public static Dictionary<string, string> Resolve(string branch, Func<string, string> branchGet, Func<string, string> mainGet, out bool inherited)
        {
            var shown = new Dictionary<string, string>(StringComparer.Ordinal);
            // A branch inherits only when the main branch does have a kind. Otherwise it reads its
            // own values, even if they are empty.
            inherited = Inherits(branch, branchGet == null ? "" : branchGet(KeyKind)) && mainGet != null && !String.IsNullOrEmpty(mainGet(KeyKind));
            var get = inherited ? mainGet : branchGet;
            // All four keys are always present in the result. Null or missing getters give "".
            foreach (var k in SettingKeys) shown[k] = get == null ? "" : (get(k) ?? "");
            return shown;
        }

        /// <summary>
        /// Returns true when shopSwitch is the switch key of a till tool that appears in the hidden
        /// list. For example, "kitchen_enabled" with "kitchen" hidden gives true. An empty kind or
        /// switch gives false.
        /// </summary>
        public static bool TillHides(string kind, string hidden, string shopSwitch)
        {
            if (String.IsNullOrEmpty(kind) || String.IsNullOrEmpty(shopSwitch)) return false;
            var set = ParseHidden(hidden);
            foreach (var tool in TillTools)
            {
                var feature = Find(tool);
                if (feature != null && feature.Switch == shopSwitch && set.Contains(tool)) return true;
            }
            return false;
        }

        public static WsFeature Find(string id)
        {
            foreach (var f in Features) if (f.Id == id) return f;
            return null;
        }

        // الميزات الظاهرة افتراضيًا للفئة والفرع
        public static HashSet<string> PresetShown(string kind, string subtype)
        {
            // Unions the kind's list with the subtype's list. An unknown or null kind or subtype
            // contributes nothing.
            var shown = new HashSet<string>(StringComparer.Ordinal);
            string[] list;
            if (Shown.TryGetValue(kind ?? "", out list)) foreach (var f in list) shown.Add(f);
            if (SubtypeShown.TryGetValue(subtype ?? "", out list)) foreach (var f in list) shown.Add(f);
            return shown;
        }

        // قائمة مُعرِّفات مفصولة بفاصلة وقبل كلٍّ منها + أو -
        public static Dictionary<string, bool> ParseCustom(string custom)
        {
            // Entries shorter than two characters, entries without a leading sign, and entries
            // naming an unknown feature are skipped. A later entry for the same id wins. For
            // example, "+weight, -expiry,+x" gives weight true and expiry false.
            var set = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var raw in (custom ?? "").Split(','))
            {
                var part = raw.Trim();
                if (part.Length < 2) continue;
                if (part[0] != '+' && part[0] != '-') continue;
                if (Find(part.Substring(1)) != null) set[part.Substring(1)] = part[0] == '+';
            }
            return set;
        }

        public static string WriteCustom(Dictionary<string, bool> custom)
        {
            var parts = new List<string>();
            // Output follows Features order and includes only ids present in custom. Keys that are
            // not features are dropped.
            foreach (var f in Features)
            {
                bool on;
                if (custom != null && custom.TryGetValue(f.Id, out on)) parts.Add((on ? "+" : "-") + f.Id);
            }
            return String.Join(",", parts.ToArray());
        }

        // الفئة ثم الخصوصيات ثم تنقية التبعيات
        public static HashSet<string> EffectiveShown(string kind, string subtype, Dictionary<string, bool> custom)
        {
            var shown = PresetShown(kind, subtype);
            // Overrides are applied after the preset, so "-id" removes a feature even when the
            // kind shows it by default.
            if (custom != null)
                foreach (var kv in custom)
                {
                    if (kv.Value) shown.Add(kv.Key);
                    else shown.Remove(kv.Key);
                }
            bool changed = true;
            // The loop repeats until a full pass removes nothing, because dropping one feature can
            // break a dependent one. For example, a bakery with "-weight" loses weight, then
            // processing, which requires weight. A table_qr override without tables is also
            // dropped.
            while (changed)
            {
                changed = false;
                foreach (var f in Features)
                {
                    if (!shown.Contains(f.Id)) continue;
                    foreach (var need in f.Requires)
                        if (!shown.Contains(need)) { shown.Remove(f.Id); changed = true; break; }
                }
            }
            return shown;
        }

        // المخزون لا المعروض: إضافةٌ أُخفيت اليوم لا تَظهر مِن تلقاء نفسها غدًا حين تُنشأ ميزاتٌ جديدة
        public static string HiddenList(HashSet<string> shown)
        {
            var parts = new List<string>();
            // Lists, in Features order, every feature id that is not shown.
            foreach (var f in Features) if (!shown.Contains(f.Id)) parts.Add(f.Id);
            return String.Join(",", parts.ToArray());
        }

        public static HashSet<string> ParseHidden(string hidden)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // Entries are trimmed, and empty entries are ignored.
            foreach (var p in (hidden ?? "").Split(',')) { var k = p.Trim(); if (k.Length > 0) set.Add(k); }
            return set;
        }

        // الميزة التي تنتمي إليها الصفحة إن كانت من صفحات الميزات الاختيارية
        public static string FeatureOfRoute(string route)
        {
            // Matching is exact string equality against the route patterns, so "/waiter/{spot}"
            // matches only that literal text. The first feature listing the route wins.
            if (String.IsNullOrEmpty(route)) return "";
            foreach (var f in Features)
                foreach (var r in f.Routes) if (r == route) return f.Id;
            return "";
        }

        public static bool Hides(HashSet<string> hidden, string route)
        {
            // A null or empty hidden set hides nothing, and a route that belongs to no feature is
            // never hidden.
            if (hidden == null || hidden.Count == 0) return false;
            var id = FeatureOfRoute(route);
            return id.Length > 0 && hidden.Contains(id);
        }

        public static Dictionary<string, string> Choice(string kind, string subtype,
            Dictionary<string, bool> custom, Func<string, bool> entitled)
        {
            var shown = EffectiveShown(kind, subtype, custom);
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // The kind is stored as given. It is not checked with IsKind here, while the store
            // type is normalised through SubtypeFor.
            values[KeyKind] = kind;
            values[KeyVersion] = PresetVersion.ToString(Fmt.Inv);
            values[KeyCustom] = WriteCustom(custom);
            values[KeyHidden] = HiddenList(shown);
            values["store_type"] = SubtypeFor(kind, subtype);
            foreach (var f in Features)
                if (f.Switch.Length > 0 && shown.Contains(f.Id) && Entitled(f, entitled)) values[f.Switch] = "1";
            return values;
        }

        public static bool Entitled(WsFeature f, Func<string, bool> has)
        {
            // A feature with no plan keys, or a call with no checker, counts as entitled.
            // Otherwise any one key suffices, so expiry needs either "expiry" or "lots".
            if (f.PlanKeys.Length == 0 || has == null) return true;
            foreach (var k in f.PlanKeys) if (has(k)) return true;
            return false;
        }

        // الخصوصية = الاختيار مقارنة بالفئة والفرع
        public static Dictionary<string, bool> CustomOf(string kind, string subtype, ICollection<string> wanted)
        {
            // Records only the features where the wanted set differs from the preset. For example,
            // a grocery wanting its preset plus jobs gives {jobs: true}. Ids in wanted that are
            // not features are ignored.
            var preset = PresetShown(kind, subtype);
            var custom = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var f in Features)
            {
                bool on = wanted != null && wanted.Contains(f.Id);
                if (on != preset.Contains(f.Id)) custom[f.Id] = on;
            }
            return custom;
        }

        public static List<KeyValuePair<WsFeature, bool[]>> Diff(string oldKind, string oldSub,
            Dictionary<string, bool> oldCustom, string newKind, string newSub, bool keepCustom)
        {
            // With no old kind, every feature counts as shown before. keepCustom carries the old
            // overrides onto the new preset.
            var before = String.IsNullOrEmpty(oldKind) ? AllIds() : EffectiveShown(oldKind, oldSub, oldCustom);
            var after = EffectiveShown(newKind, newSub, keepCustom ? oldCustom : null);
            var result = new List<KeyValuePair<WsFeature, bool[]>>();
            // Each changed feature is paired with {shown before, shown after}, in Features order.
            // Features that do not change are left out.
            foreach (var f in Features)
                if (before.Contains(f.Id) != after.Contains(f.Id))
                    result.Add(new KeyValuePair<WsFeature, bool[]>(f, new[] { before.Contains(f.Id), after.Contains(f.Id) }));
            return result;
        }

        static HashSet<string> AllIds()
        {
            var all = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in Features) all.Add(f.Id);
            return all;
        }
    }
}
