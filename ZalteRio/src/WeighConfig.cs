using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Everything the scale module needs, read once from the settings table. One switch
    /// turns all of it on; each part inside is removable on its own.</summary>
    public sealed class WeighConfig
    {
        /// <summary>Master switch: the feature flag AND the plan allowing it.</summary>
        public bool On;
        /// <summary>The shop-type template that was applied ("" for custom).</summary>
        public string Template = "";
        /// <summary>Shopkeeper-made measures.</summary>
        public List<WeighUnit> Units = new List<WeighUnit>();
        /// <summary>Per-product scale settings, product id → metadata.</summary>
        public Dictionary<string, WeighItem> Items = new Dictionary<string, WeighItem>(StringComparer.Ordinal);
        /// <summary>Packaging the shop weighs against.</summary>
        public List<Container> Containers = new List<Container>();
        /// <summary>How scanned barcodes are read — several shapes at once.</summary>
        public List<ScaleLayout> Layouts = new List<ScaleLayout>();
        /// <summary>Layout id used to print labels ("" → the first one).</summary>
        public string LabelLayoutId = "";
        /// <summary>Let custom shop units merge in the blend recipes.</summary>
        public bool BlendRecipe = true;
        /// <summary>PLU that blends are filed under.</summary>
        public string BlendFeePid = "";

        /// <summary>Read the whole configuration from a settings source (unknown keys tolerated),
        /// with the plan's feature flag as an extra lock.</summary>
        public static WeighConfig From(Func<string, string> setting, bool planOk)
        {
            WeighConfig c = new WeighConfig();
            Func<string, string> g = delegate(string k)
            { string v = setting == null ? null : setting(k); return v == null ? "" : v; };

            string flag = g("feat_weight").Trim().ToLowerInvariant();
            c.On = planOk && (flag == "1" || flag == "true" || flag == "yes" || flag == "on");

            c.Template = g("wgt_template").Trim();
            c.Units = WeighUnits.ParseCustom(g("wgt_units"));
            c.Items = ParseItems(g("wgt_items"));
            c.Containers = ParseContainers(g("wgt_containers"));
            c.Layouts = ScaleLayouts.Parse(g("wgt_layouts"));
            if (c.Layouts.Count == 0)
                c.Layouts.Add(ScaleLayouts.FromOldSettings(
                    g("scale_prefix"), g("scale_format")));
            c.LabelLayoutId = g("wgt_label_layout").Trim();
            c.BlendRecipe = g("wgt_blend_recipe").Trim() != "0";
            c.BlendFeePid = g("wgt_blend_fee").Trim();
            return c;
        }

        public static WeighConfig From(IDictionary<string, string> settings, bool planOk)
        {
            return From(delegate(string k)
            { string v; return settings == null || !settings.TryGetValue(k, out v) ? null : v; }, planOk);
        }

        /// <summary>Configuration as the shop currently has it.</summary>
        public static WeighConfig FromHost()
        {
            ISettings st = Host.Settings;
            bool plan = Host.Features.Allows("feat_weight");
            return From(delegate(string k) { return st == null ? null : st.Get(k, ""); }, plan);
        }

        /// <summary>Scale metadata for a product code ("" empty record when none is set).</summary>
        public WeighItem Item(string pid)
        {
            WeighItem w;
            return !Fmt.IsBlank(pid) && Items.TryGetValue(pid, out w) ? w : new WeighItem { Pid = pid ?? "" };
        }

        /// <summary>A container by id (null when unknown).</summary>
        public Container FindContainer(string id)
        {
            if (Fmt.IsBlank(id)) return null;
            foreach (Container x in Containers) if (x.Id == id.Trim()) return x;
            return null;
        }

        /// <summary>The layout used for printed labels, falling back to the first one.</summary>
        public ScaleLayout LabelLayout
        {
            get
            {
                foreach (ScaleLayout l in Layouts) if (l.Id == LabelLayoutId) return l;
                return Layouts.Count > 0 ? Layouts[0] : ScaleLayouts.FromOldSettings("2", "weight");
            }
        }

        // --- item metadata as stored in one setting: an id-keyed JSON object --------------

        public static Dictionary<string, WeighItem> ParseItems(string json)
        {
            Dictionary<string, WeighItem> map = new Dictionary<string, WeighItem>(StringComparer.Ordinal);
            if (Fmt.IsBlank(json)) return map;
            Dictionary<string, object> root;
            try { root = JsonText.Parse(json) as Dictionary<string, object>; }
            catch (FormatException) { return map; }
            if (root == null) return map;
            foreach (KeyValuePair<string, object> kv in root)
            {
                if (Fmt.IsBlank(kv.Key) || map.Count >= 2000) continue;
                WeighItem w = WeighItem.FromJson(kv.Key.Trim(), kv.Value);
                if (!w.IsEmpty) map[w.Pid] = w;
            }
            return map;
        }

        public static string WriteItems(IDictionary<string, WeighItem> items)
        {
            JsonObj root = JsonText.Obj();
            if (items != null) foreach (KeyValuePair<string, WeighItem> kv in items)
                if (kv.Value != null && !kv.Value.IsEmpty) root.Set(kv.Key, kv.Value.ToJson());
            return root.Count == 0 ? "" : root.ToString();
        }

        public static List<Container> ParseContainers(string json)
        {
            List<Container> list = new List<Container>();
            if (Fmt.IsBlank(json)) return list;
            List<object> arr;
            try { arr = JsonText.Parse(json) as List<object>; }
            catch (FormatException) { return list; }
            if (arr == null) return list;
            foreach (object o in arr)
            {
                Container c = Container.FromJson(o);
                if (c == null || list.Count >= 60) continue;
                bool dup = false;
                foreach (Container x in list) if (x.Id == c.Id) { dup = true; break; }
                if (!dup) list.Add(c);
            }
            return list;
        }

        public static string WriteContainers(IList<Container> list)
        {
            List<object> arr = new List<object>();
            if (list != null) foreach (Container c in list)
                if (c != null && !Fmt.IsBlank(c.Id)) arr.Add(c.ToJson());
            return arr.Count == 0 ? "" : JsonText.Write(arr);
        }

        /// <summary>The whole configuration as settings rows (the screen saves these).</summary>
        public Dictionary<string, string> ToSettings()
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "wgt_template", Template ?? "" },
                { "wgt_units", WeighUnits.WriteCustom(Units) },
                { "wgt_items", WriteItems(Items) },
                { "wgt_containers", WriteContainers(Containers) },
                { "wgt_layouts", ScaleLayouts.Write(Layouts) },
                { "wgt_label_layout", LabelLayoutId ?? "" },
                { "wgt_blend_recipe", BlendRecipe ? "1" : "0" },
                { "wgt_blend_fee", BlendFeePid ?? "" }
            };
        }
    }

    /// <summary>Shop-type templates: one click lays down a sensible scale setup (containers,
    /// units). Everything it creates stays editable and removable.</summary>
    public static class WeighTemplates
    {
        public const string Roastery = "roastery";
        public const string Spices = "spices";
        public const string Sweets = "sweets";
        public const string Fresh = "fresh";
        public const string Perfume = "perfume";

        public static readonly string[] Keys = { Roastery, Spices, Sweets, Fresh, Perfume };
        /// <summary>Shop types that get a weighing profile.</summary>
        public static readonly string[] ShopTypes = { Roastery, Spices, Sweets, "perfume", "butcher" };

        public static string TemplateOfShopType(string type)
        {
            switch (type ?? "")
            {
                case Roastery: return Roastery;
                case Spices: return Spices;
                case Sweets: return Sweets;
                case "butcher": return Fresh;
                case "perfume": return Perfume;
                default: return "";
            }
        }

        private static Container C(string id, string kind, decimal tare, decimal cap, string capUnit,
            string locale)
        {
            Container c = new Container { Id = id, Kind = kind, TareGrams = tare,
                Capacity = cap, CapacityUnit = capUnit };
            string nm = locale == null ? L.T("wgt_c_" + id) : L.GetIn("wgt_c_" + id, locale);
            c.Name = Fmt.IsBlank(nm) || nm == "wgt_c_" + id ? id : nm;
            return c;
        }

        /// <summary>Settings rows a template writes (names follow the chosen language — they are
        /// the shop's own data afterwards; pass locale=null to localise in the shopkeeper's tongue).</summary>
        public static Dictionary<string, string> Settings(string key, string locale)
        {
            WeighConfig c = new WeighConfig { Template = Array.IndexOf(Keys, key) >= 0 ? key : "" };
            switch (c.Template)
            {
                case Roastery:
                    c.Containers.Add(C("bag250", "bag", 6m, 250m, "g", locale));
                    c.Containers.Add(C("bag500", "bag", 9m, 500m, "g", locale));
                    c.Containers.Add(C("bag1k", "bag", 14m, 1m, "kg", locale));
                    c.Containers.Add(C("tin", "jar", 120m, 500m, "g", locale));
                    break;
                case Spices:
                    c.Containers.Add(C("bag-s", "bag", 3m, 100m, "g", locale));
                    c.Containers.Add(C("bag-l", "bag", 6m, 500m, "g", locale));
                    c.Containers.Add(C("jar", "jar", 95m, 250m, "g", locale));
                    break;
                case Sweets:
                    c.Containers.Add(C("box-s", "box", 45m, 250m, "g", locale));
                    c.Containers.Add(C("box-l", "box", 90m, 1m, "kg", locale));
                    c.Containers.Add(C("tray", "tray", 60m, 1m, "kg", locale));
                    break;
                case Fresh:
                    c.Containers.Add(C("tray", "tray", 15m, 1m, "kg", locale));
                    c.Containers.Add(C("bag-s", "bag", 4m, 1m, "kg", locale));
                    break;
                case Perfume:
                    c.Containers.Add(C("b3", "bottle", 9m, 3m, "ml", locale));
                    c.Containers.Add(C("b6", "bottle", 12m, 6m, "ml", locale));
                    c.Containers.Add(C("b12", "bottle", 18m, 12m, "ml", locale));
                    c.Containers.Add(C("b30", "bottle", 45m, 30m, "ml", locale));
                    c.Containers.Add(C("b50", "bottle", 70m, 50m, "ml", locale));
                    c.Containers.Add(C("b100", "bottle", 120m, 100m, "ml", locale));
                    // tola: 12 ml, a custom unit
                    WeighUnit tola = new WeighUnit("tola-ml", WeighDim.Volume, 12m) { Custom = true };
                    string nm = locale == null ? L.T("wgt_u_tola_ml") : L.GetIn("wgt_u_tola_ml", locale);
                    tola.Name = Fmt.IsBlank(nm) ? "tola (12 ml)" : nm;
                    c.Units.Add(tola);
                    c.BlendRecipe = false;
                    break;
            }
            Dictionary<string, string> rows = new Dictionary<string, string>(StringComparer.Ordinal);
            rows["wgt_template"] = c.Template;
            rows["wgt_containers"] = WeighConfig.WriteContainers(c.Containers);
            if (c.Units.Count > 0) rows["wgt_units"] = WeighUnits.WriteCustom(c.Units);
            rows["wgt_blend_recipe"] = c.BlendRecipe ? "1" : "0";
            return rows;
        }

        /// <summary>The rows the wizard writes for a shop-type answer: the feature flags for
        /// weighing plus the right template for the shop type (nothing when the type has none).</summary>
        public static Dictionary<string, string> ShopTypeProfile(string type, string locale)
        {
            Dictionary<string, string> rows = new Dictionary<string, string>(StringComparer.Ordinal);
            string t = TemplateOfShopType(type);
            if (t.Length == 0) return rows;
            rows["feat_decimal_qty"] = "1";   // by-weight items sell in fractions
            rows["feat_scale_barcodes"] = "1"; // scanned scale barcodes are understood
            rows["feat_weight"] = "1";
            foreach (KeyValuePair<string, string> kv in Settings(t, locale)) rows[kv.Key] = kv.Value;
            return rows;
        }
    }
}
