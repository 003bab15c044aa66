/*
 * Decides which of a till's settings, products and users may be copied to another till, and
 * carries them as a JSON package inside a line-based backup container. On the sending side Build
 * serializes a Package and Container wraps it with the other files. On the receiving side Parse
 * reads and bounds the package, and MakePlan re-sorts every setting into a set list or a skipped
 * list, using its own key tables and the licence tier. MergeProducts and MergeUsers fold the
 * incoming rows into the current lists, and UndoProducts and UndoUsers reverse those merges from
 * the earlier lists and the ids reported as added. The key tables are filled once by the static
 * constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio {
    // Moving a shop's SETTINGS pack between tills (backup "settings" mode, entries
    // settings.json + products.txt/users.txt/images/logo.png).
    //
    // Every entry is classified as a setting, a same-hardware setting, or
    // never-transferable identity (Never, below).  Identity, connection and
    // secret keys never travel.
    public static class SettingsMove {
        // Keys come in groups; a package lists which are present.
        public const string Shop = "shop";
        public const string Receipt = "receipt";
        public const string Tax = "tax";
        public const string Features = "features";
        public const string Products = "products";
        public const string Users = "users";
        public const string Labels = "labels";
        public const string Devices = "devices";
        /// <summary>
        /// This array also sets the order in which MakePlan lists a plan's groups, and the names
        /// IsGroup accepts; Parse drops any group name not in it.
        /// </summary>
        public static readonly string[] Groups = new string[] {
            Shop, Receipt, Tax, Features, Products, Users, Labels, Devices
        };

        // Every setting that may travel, by the group that carries it.  Anything
        // not named here (or matched by a prefix) is skipped on ingest.
        static readonly Dictionary<string, string> Plain = new Dictionary<string, string>(StringComparer.Ordinal);
        // Same-hardware only.
        static readonly Dictionary<string, string> Hardware = new Dictionary<string, string>(StringComparer.Ordinal);
        // Groups by key prefix.
        static readonly string[][] Prefixes = new string[][] {
            new string[] { "feat_", Features }, new string[] { "label_", Labels },
            new string[] { "loyalty_", Tax }
        };
        // Identity and connection keys, matched exactly.
        static readonly HashSet<string> NeverExact = new HashSet<string>(StringComparer.Ordinal) {
            "mode", "brand", "admin_pin", "machine_code", "request_code",
            "phone_home", "auto_backup_dir", "last_backup",
            "feed_enabled", "feed_token", "kitchen_path", "kitchen_port",
            "kitchen_server", "kitchen_server_ip", "kitchen_connect",
            "kitchen_autohide_min", "catalog_offered", "pics_offered",
            "users_nudge_shown"
        };
        // Identity (license*), runtime (activated_*, till_*, link_*, relay_*,
        // sync_*, cloud_*, smtp_*, email_*, summary_*, eta_*, web_*, update_*,
        // integrate_*, diag_*, phone_*, shortcuts_*), and the move's own record.
        static readonly string[] NeverPrefixes = new string[] {
            "license", "activated_", "till_", "link_", "relay_", "sync_",
            "cloud_", "smtp_", "email_", "summary_", "eta_", "web_",
            "update_", "integrate_", "diag_", "phone_", "shortcuts_",
            "support_", "catalog_", "settings_move"
        };
        // Anything, under any name, that is secret or points at one.
        static readonly string[] SecretParts = new string[] {
            "pass", "secret", "token", "pin", "key", "license", "cert"
        };
        // Feature switches that carry no licence gate.
        static readonly HashSet<string> FieldSwitches = new HashSet<string>(StringComparer.Ordinal) {
            "feat_cost", "feat_expiry", "feat_stock_fields"
        };

        /// <summary>
        /// Fills Plain and Hardware once, before first use, so each key maps to exactly one group;
        /// a key repeated in a later list would overwrite the earlier group. Classify looks in
        /// Hardware before Plain, so a key in both tables would count as same-hardware only.
        /// </summary>
        static SettingsMove() {
            foreach (string k in new string[] { "shop_name", "receipt_header", "receipt_footer",
                "vat_number", "currency", "store_type" }) Plain[k] = Shop;
            foreach (string k in new string[] { "paper_mm", "printable_mm", "font_scale", "copies",
                "logo_mm", "feed_mm", "print_desc", "print_on_sale", "ask_amount", "language",
                "invoice_format", "invoice_auto_client", "pay_qr_label", "pay_qr_receipt",
                "kitchen_print", "drawer_on_sale", "drawer_with_print" }) Plain[k] = Receipt;
            foreach (string k in new string[] { "vat_percent", "vat_mode", "service_percent",
                "discount_max_percent" }) Plain[k] = Tax;
            foreach (string k in new string[] { "parties_enabled", "kitchen_enabled", "hide_out_of_stock",
                "low_stock_threshold", "expiry_warn_days", "expiry_alert_day", "table_count",
                "auto_backup" }) Plain[k] = Features;
            foreach (string k in new string[] { "barcode_seq", "cat_noprint" }) Plain[k] = Products;
            foreach (string k in new string[] { "scale_enabled", "scale_format", "scale_prefix",
                "scale_protocol", "scale_unit", "scale_stable_only", "cust_display_type", "cust_msg",
                "cust_pole_ascii_names", "cust_pole_cmd", "cust_pole_cols", "cust_pole_rows",
                "cust_pole_welcome" }) Plain[k] = Devices;

            // Machine wiring.  This till's own printers and ports are no guide
            // to the target's, so they only cross between the same hardware.
            foreach (string k in new string[] { "printer", "a4_printer", "kitchen_printer", "drawer_mode",
                "drawer_cmd", "drawer_custom_hex", "drawer_on_ms", "drawer_off_ms", "drawer_pulse_ms",
                "drawer_port", "drawer_baud", "drawer_host", "drawer_tcp_port",
                "drawer_trigger" }) Hardware[k] = Receipt;
            // The label printer is the only Labels key looked up by name; other label_ keys reach
            // that group through the prefix table.
            Hardware["label_printer"] = Labels;
            foreach (string k in new string[] { "scale_port", "scale_baud", "cust_pole_port", "cust_pole_baud",
                "cust_screen", "card_gap_ms" }) Hardware[k] = Devices;
        }

        /// <summary>
        /// This is an exact ordinal match against Groups, so "Shop" or " shop" is not a group, and
        /// null also returns false.
        /// </summary>
        public static bool IsGroup(string g) { return System.Array.IndexOf(Groups, g) >= 0; }

        // Keys are lowercase letters, digits and underscores only; identity,
        // runtime and secret keys never travel.
        public static bool Never(string key) {
            // The checks run from the narrowest to the broadest, and any hit refuses the key:
            // length over 64, then the character rule, then exact names, then prefixes, then
            // secret words anywhere in the key. For example "Shop_Name" fails on the capital S,
            // "till_id" on its prefix, and "drawer_keycode" on the word key.
            if (string.IsNullOrEmpty(key) || key.Length > 64) return true;
            foreach (char c in key)
                if (('a' > c || c > 'z') && ('0' > c || c > '9') && c != '_') return true;
            if (NeverExact.Contains(key)) return true;
            foreach (string p in NeverPrefixes) if (key.StartsWith(p, StringComparison.Ordinal)) return true;
            // This is a plain substring test, so a secret word inside a longer word also refuses
            // the key; "shipping_fee" is refused because it contains pin.
            foreach (string s in SecretParts) if (key.IndexOf(s, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Returns the group that carries a key, or null when the key must never travel or is not
        /// known. Callers that need to tell those two cases apart call Never again, as MakePlan
        /// does. hardware is cleared first, so it is false on every null return.
        /// </summary>
        public static string Classify(string key, out bool hardware) {
            hardware = false;
            if (Never(key)) return null;
            string g;
            if (Hardware.TryGetValue(key, out g)) { hardware = true; return g; }
            if (Plain.TryGetValue(key, out g)) return g;
            // A prefix matches only when something follows it, so "feat_" alone is unknown, while
            // "label_width" goes to Labels and "loyalty_rate" goes to Tax.
            foreach (string[] p in Prefixes)
                if (key.StartsWith(p[0], StringComparison.Ordinal) && key.Length > p[0].Length)
                    return p[1];
            return null;
        }

        // The licence slot a setting belongs to, so the licence gate compares
        // switch to switch.
        public static string CapOf(string key) {
            // Null means the key has no licence slot, and MakePlan treats that as always allowed.
            // The three field switches are excluded first, so "feat_cost" is never tier-checked
            // even though it starts with feat_. Every other feat_ key is its own slot name, and
            // four fixed keys map to short slot names.
            if (key == null || FieldSwitches.Contains(key)) return null;
            if (key.StartsWith("feat_", StringComparison.Ordinal)) return key;
            if (key == "parties_enabled") return "parties";
            if (key == "kitchen_enabled") return "kitchen";
            if (key == "loyalty_enabled") return "loyalty";
            if (key == "auto_backup") return "auto_backup";
            return null;
        }

        /// <summary>
        /// True only for 1, true or yes after trimming and ignoring case, so "0", "off", an empty
        /// string and null all count as off. MakePlan relies on this, so switching a feature off is
        /// never blocked by the licence.
        /// </summary>
        static bool On(string v) {
            string r = (v ?? "").Trim().ToLowerInvariant();
            return r == "1" || r == "true" || r == "yes";
        }

        // ---------------------------------------------------------------------
        // Package format
        //
        // A UTF-8 JSON object, entry name settings.json inside a SolsaTec
        // backup.  JSON rather than INI because a receipt header carries real
        // newlines and quotes.
        // ---------------------------------------------------------------------
        public const string Format = "solsatec-settings 1";
        /// <summary>
        /// 16 &lt;&lt; 20 is 16,777,216 bytes; Parse refuses a larger file before decoding it.
        /// </summary>
        public const int MaxPackageBytes = 16 << 20;   // logo + users, not stock
        public const int UndoDays = 7;

        /// <summary>
        /// The in-memory form of settings.json, filled by the sender for Build or produced by Parse
        /// on the receiver. Text members default to empty, while Logo, ProductsText and Users stay
        /// null when absent. Build writes those three only when non-null, and Parse sets them only
        /// when present, so absent and empty stay distinct.
        /// </summary>
        public sealed class Package {
            public string Id = "";
            public string Target = "";           // the request code
            public string SourceCode = "";
            public string SourceShop = "";
            public string SourceFrom = "";
            public string SourceTime = "";
            public string Created = "";
            public List<string> Groups = new List<string>();
            /// <summary>
            /// Set by the sender; while it is false, MakePlan skips every same-hardware key.
            /// </summary>
            public bool SameHardware;
            public List<KeyValuePair<string, string>> Settings
                = new List<KeyValuePair<string, string>>();
            public byte[] Logo;
            public string ProductsText;           // null = absent
            public List<User> Users;              // names/roles/permission strings only
            /// <summary>
            /// An ordinal list search; Parse keeps Groups free of duplicates and unknown names.
            /// </summary>
            public bool Has(string group) { return Groups.Contains(group); }
        }

        /// <summary>
        /// Writes the JSON by hand in a fixed member order: format, id, target, source, created,
        /// groups, same_hardware, settings, then the optional logo, products and users. Every text
        /// value goes through JsonText.WriteString, so quotes and newlines in a receipt header
        /// survive. Settings are written in list order, so a key listed twice appears twice in the
        /// object.
        /// </summary>
        public static byte[] Build(Package p) {
            StringBuilder o = new StringBuilder("{");
            o.Append("\"format\":"); JsonText.WriteString(o, Format);
            o.Append(",\"id\":"); JsonText.WriteString(o, p.Id);
            o.Append(",\"target\":"); JsonText.WriteString(o, p.Target);
            o.Append(",\"source\":{\"code\":"); JsonText.WriteString(o, p.SourceCode);
            o.Append(",\"shop\":"); JsonText.WriteString(o, p.SourceShop);
            o.Append(",\"from\":"); JsonText.WriteString(o, p.SourceFrom);
            o.Append(",\"time\":"); JsonText.WriteString(o, p.SourceTime);
            o.Append("},\"created\":"); JsonText.WriteString(o, p.Created);
            o.Append(",\"groups\":[");
            for (int i = 0; i < p.Groups.Count; i++) {
                if (i > 0) o.Append(',');
                JsonText.WriteString(o, p.Groups[i]);
            }
            o.Append("],\"same_hardware\":").Append(p.SameHardware ? "true" : "false");

            o.Append(",\"settings\":{");
            for (int i = 0; i < p.Settings.Count; i++) {
                if (i > 0) o.Append(',');
                JsonText.WriteString(o, p.Settings[i].Key);
                o.Append(':');
                JsonText.WriteString(o, p.Settings[i].Value);
            }
            o.Append('}');

            // The logo is stored as base64 text; Parse turns it back into bytes and refuses it
            // above 2 MiB.
            if (p.Logo != null) {
                o.Append(",\"logo\":");
                JsonText.WriteString(o, Convert.ToBase64String(p.Logo));
            }
            if (p.ProductsText != null) {
                o.Append(",\"products\":");
                JsonText.WriteString(o, p.ProductsText);
            }
            // Each user is written with five fields only, so no salt, hash or card data enters the
            // package even when the User objects carry them.
            if (p.Users != null) {
                o.Append(",\"users\":[");
                for (int i = 0; i < p.Users.Count; i++) {
                    User u = p.Users[i];
                    if (i > 0) o.Append(',');
                    o.Append("{\"id\":"); JsonText.WriteString(o, u.Id);
                    o.Append(",\"name\":"); JsonText.WriteString(o, u.Name);
                    o.Append(",\"role\":"); JsonText.WriteString(o, u.Role);
                    o.Append(",\"active\":").Append(u.Active ? "true" : "false");
                    o.Append(",\"perms\":"); JsonText.WriteString(o, u.Perms);
                    o.Append('}');
                }
                o.Append(']');
            }
            o.Append('}');
            return Encoding.UTF8.GetBytes(o.ToString());
        }

        // Throws FormatException on a malformed or hostile file.  Unknown keys are
        // KEPT here and discarded by MakePlan, so adding a setting later never makes
        // an older build refuse to read the file.
        public static Package Parse(byte[] data) {
            // Size is checked on the raw bytes before any decoding, so a file over MaxPackageBytes
            // is never parsed.
            if (data == null || data.Length == 0) throw new FormatException("empty package");
            if (data.Length > MaxPackageBytes) throw new FormatException("package too large");
            string s = Encoding.UTF8.GetString(data);
            // A leading byte order mark is dropped, so the first character the JSON parser sees is
            // the opening brace.
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            object node = JsonText.Parse(s);
            Dictionary<string, object> root = node as Dictionary<string, object>;
            if (root == null) throw new FormatException("not a JSON object");
            // The format string must match exactly; a package in any other format is refused
            // rather than partly read.
            if (JsonText.Str(root, "format") != Format) throw new FormatException("not a settings package");

            Package p = new Package();
            p.Id = Clip(JsonText.Str(root, "id"), 40);
            // The target must parse as a request code or the whole package is refused, whereas the
            // source code may come out empty without error.
            p.Target = TrialExtension.ParseRequestCode(JsonText.Str(root, "target")) ?? "";
            if (p.Target.Length == 0) throw new FormatException("no target");
            Dictionary<string, object> src = JsonText.Obj(root, "source");
            p.SourceCode = TrialExtension.ParseRequestCode(JsonText.Str(src, "code")) ?? "";
            // Clip keeps at most the given number of characters after dropping control characters,
            // which bounds every header text the listing may show.
            p.SourceShop = Clip(JsonText.Str(src, Shop), 80);
            p.SourceFrom = Clip(JsonText.Str(src, "from"), 16);
            p.SourceTime = Clip(JsonText.Str(src, "time"), 25);
            p.Created = Clip(JsonText.Str(root, "created"), 25);

            // Only known group names are kept, each once, in the order the file lists them;
            // anything else in the array is ignored.
            foreach (object g in JsonText.Arr(root, "groups")) {
                string gs = g as string;
                if (gs != null && IsGroup(gs) && !p.Groups.Contains(gs)) p.Groups.Add(gs);
            }
            p.SameHardware = JsonText.Bool(root, "same_hardware");

            // Non-string values, keys over 64 characters and values over 4000 characters are
            // dropped one by one, and at most 2000 settings are kept.
            Dictionary<string, object> set = JsonText.Obj(root, "settings");
            if (set != null)
                foreach (KeyValuePair<string, object> kv in set) {
                    string v = kv.Value as string;
                    if (v != null && kv.Key.Length <= 64 && v.Length <= 4000 && p.Settings.Count < 2000)
                        p.Settings.Add(new KeyValuePair<string, string>(kv.Key, v));
                }

            string logo = JsonText.Str(root, "logo");
            if (logo.Length > 0) {
                try { p.Logo = Convert.FromBase64String(logo); }
                catch (FormatException) { throw new FormatException("bad logo"); }
                // 2 << 20 is 2,097,152 bytes, checked against the decoded logo.
                if (p.Logo.Length > 2 << 20) throw new FormatException("logo too large");
            }
            // ProductsText is set only when the member exists, so an empty string still means
            // present while a missing member leaves null.
            if (JsonText.Has(root, Products)) p.ProductsText = JsonText.Str(root, Products);
            // Users is created only when the member is an array. Each entry must be an object, at
            // most 500 are read, the role is forced to admin or cashier, and active defaults to
            // true. An entry whose name is empty after clipping and trimming is dropped.
            if (JsonText.Get(root, Users) is List<object>) {
                p.Users = new List<User>();
                foreach (object u in JsonText.Arr(root, Users)) {
                    if (!(u is Dictionary<string, object>) || p.Users.Count >= 500) continue;
                    User x = new User {
                        Id = Clip(JsonText.Str(u, "id"), 40).Trim(),
                        Name = Clip(JsonText.Str(u, "name"), 60).Trim(),
                        Role = JsonText.Str(u, "role") == "admin" ? "admin" : "cashier",
                        Active = JsonText.Bool(u, "active", true),
                        Perms = Clip(JsonText.Str(u, "perms"), 400).Trim()
                    };
                    if (x.Name.Length > 0 && x.Name.IndexOf('\t') < 0
                            && x.Id.IndexOf('\t') < 0) p.Users.Add(x);
                }
            }
            return p;
        }

        /// <summary>
        /// Keeps characters with code 32 or above until max have been kept, so control characters
        /// neither appear nor count toward the limit. Clip("a\tb", 2) keeps a, drops the tab and
        /// keeps b, returning "ab". Null becomes empty.
        /// </summary>
        static string Clip(string s, int max) {
            s = s ?? "";
            StringBuilder b = new StringBuilder();
            foreach (char c in s) {
                if (b.Length >= max) break;
                if (c >= 32) b.Append(c);   // control characters are dropped
            }
            return b.ToString();
        }

        // ---------------------------------------------------------------------
        // The plan
        //
        // Every setting is reclassified HERE on ingest (never trusting the
        // sender); rejected settings carry a reason the listing prints, never
        // a hard fail.
        public sealed class Plan {
            /// <summary>
            /// Groups is in canonical order, Set holds each accepted key once in first-seen order,
            /// and Skipped holds every refused key with one of the Skip reasons below.
            /// </summary>
            public List<string> Groups = new List<string>();
            public List<KeyValuePair<string, string>> Set = new List<KeyValuePair<string, string>>();
            public List<KeyValuePair<string, string>> Skipped = new List<KeyValuePair<string, string>>();
            public byte[] Logo;
            public List<Product> Products;
            public List<User> Users;
            /// <summary>
            /// A linear search that returns the first reason recorded for a key, or null when the
            /// key was not skipped.
            /// </summary>
            public string SkipReason(string key) {
                foreach (KeyValuePair<string, string> k in Skipped) if (k.Key == key) return k.Value;
                return null;
            }
        }

        /// <summary>
        /// These are the reason codes stored in Plan.Skipped; MakePlan records the first one that
        /// applies, in the order of its checks.
        /// </summary>
        public const string SkipNever = "never";      // identity / connection / secret
        public const string SkipGroup = "group";      // group or its entry absent
        public const string SkipHardware = "hardware";
        public const string SkipMasked = "masked";    // a viewer's leftover ***
        public const string SkipTier = "tier";       // the licence does not allow it
        public const string SkipUnknown = "unknown";

        /// <summary>
        /// Builds the plan without changing the package. Groups are copied in the order of the
        /// Groups array, whatever order the file used.
        /// </summary>
        public static Plan MakePlan(Package p, LicenseTier tier) {
            Plan o = new Plan();
            foreach (string g in Groups) if (p.Has(g)) o.Groups.Add(g); // licence-independent

            // at maps a key to its slot in o.Set, so a key accepted twice keeps its first position
            // but takes the later value.
            Dictionary<string, int> at = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> kv in p.Settings) {
                string key = kv.Key;
                string value = kv.Value ?? "";
                bool hardware;
                string group = Classify(key, out hardware);
                string why = null;
                // The checks run in a fixed order and the first hit is the reason: never or
                // unknown, then group absent, then hardware, then masked, then tier. For example,
                // "printer" in a package carrying receipt but not flagged same-hardware is skipped
                // as hardware. "feat_x" = "1" is skipped as tier when the licence does not allow
                // slot feat_x, while "feat_x" = "0" is set.
                if (group == null) why = Never(key) ? SkipNever : SkipUnknown;
                else if (!p.Has(group)) why = SkipGroup;
                else if (hardware && !p.SameHardware) why = SkipHardware;
                else if (value.Trim() == "***") why = SkipMasked;
                else if (On(value) && CapOf(key) != null && !LicenseKeys.Allows(tier, CapOf(key)))
                    why = SkipTier;
                if (why != null) { o.Skipped.Add(new KeyValuePair<string, string>(key, why)); continue; }
                int found;
                if (at.TryGetValue(key, out found)) o.Set[found] = new KeyValuePair<string, string>(key, value);
                else { at[key] = o.Set.Count; o.Set.Add(new KeyValuePair<string, string>(key, value)); }
            }
            // The logo travels with the shop group.
            if (p.Has(Shop) && p.Logo != null && p.Logo.Length > 0) o.Logo = p.Logo;
            // Products text is split on LF after CRLF is turned into LF, then parsed as rows; this
            // needs the products group, just as users need the users group.
            if (p.Has(Products) && p.ProductsText != null) o.Products = Tsv.ParseProducts(p.ProductsText.Replace("\r\n", "\n").Split('\n'));
            if (p.Has(Users) && p.Users != null) o.Users = p.Users;
            return o;
        }

        /// <summary>
        /// Returns a new list: every incoming row in incoming order, matched or new, followed by
        /// every current row nothing matched, unchanged. A matched row takes the incoming values
        /// but keeps the existing id, stock and expiry. added and updated receive the resulting
        /// ids, and UndoProducts needs added to reverse the merge.
        /// </summary>
        public static List<Product> MergeProducts(List<Product> current, List<Product> incoming,
                out List<string> added, out List<string> updated) {
            added = new List<string>();
            updated = new List<string>();
            current = current ?? new List<Product>();
            // The lookup tables keep only the first current row for each id, trimmed barcode and
            // normalized name; later duplicates are not indexed.
            Dictionary<string, Product> by = new Dictionary<string, Product>(StringComparer.Ordinal);
            Dictionary<string, Product> byBarcode = new Dictionary<string, Product>(StringComparer.Ordinal);
            Dictionary<string, Product> byName = new Dictionary<string, Product>(StringComparer.Ordinal);
            foreach (Product p in current) {
                if (!by.ContainsKey(p.Id)) by[p.Id] = p;
                if (!Fmt.IsBlank(p.Barcode) && !byBarcode.ContainsKey(p.Barcode.Trim()))
                    byBarcode[p.Barcode.Trim()] = p;
                string nm = ProductRules.NormName(p.Name);
                if (nm.Length > 0 && !byName.ContainsKey(nm)) byName[nm] = p;
            }
            // Each existing row is matched at most once.
            HashSet<Product> used = new HashSet<Product>();
            // ids maps an incoming id to the id its row ends up with, for rewriting Parent links;
            // issued holds every id already taken, both current ones and those assigned so far.
            Dictionary<string, string> ids = new Dictionary<string, string>(StringComparer.Ordinal);
            HashSet<string> issued = new HashSet<string>(StringComparer.Ordinal);
            foreach (Product p in current) issued.Add(p.Id);
            List<Product> o = new List<Product>();
            foreach (Product s in incoming ?? new List<Product>()) {
                Product h = null;
                Product x;
                // Matching tries id, then trimmed barcode, then normalized name, skipping rows
                // already used. For example, current row p1 has barcode 123 and incoming row x9
                // has barcode " 123 ". The id lookup fails but the barcode matches, so the result
                // keeps id p1 and p1's stock, and ids maps x9 to p1. byName holds no empty key, so
                // a name that normalizes to empty matches nothing.
                if (!Fmt.IsBlank(s.Id) && by.TryGetValue(s.Id, out x) && !used.Contains(x)) h = x;
                if (h == null && !Fmt.IsBlank(s.Barcode)
                        && byBarcode.TryGetValue(s.Barcode.Trim(), out x) && !used.Contains(x)) h = x;
                if (h == null && byName.TryGetValue(ProductRules.NormName(s.Name), out x) && !used.Contains(x)) h = x;

                Product v = Copy(s);
                if (h != null) {
                    used.Add(h);
                    v.Id = h.Id;
                    v.Stock = h.Stock;
                    v.Expiry = h.Expiry;
                    updated.Add(v.Id);
                } else {
                    string id = s.Id;
                    // A blank or already used id gets a fresh one.
                    if (Fmt.IsBlank(id) || issued.Contains(id)) id = Ids.New();
                    v.Id = id;
                    // A new row starts with no stock and no expiry date, whatever the sender had.
                    v.Stock = 0;
                    v.Expiry = DateTime.MinValue;
                    added.Add(id);
                }
                issued.Add(v.Id);
                // Only the first incoming row with a given id is recorded, so Parent links to a
                // duplicated id follow the first such row.
                if (!Fmt.IsBlank(s.Id) && !ids.ContainsKey(s.Id)) ids[s.Id] = v.Id;
                o.Add(v);
            }
            // Parent links are rewritten among incoming rows only, before the current leftovers
            // are appended; a Parent naming an id absent from the incoming set is left as it is.
            foreach (Product v in o) {
                string rewrite;
                if (!Fmt.IsBlank(v.Parent) && ids.TryGetValue(v.Parent, out rewrite)) v.Parent = rewrite;
            }
            // Unmatched current rows are kept, so the merge never deletes a product.
            foreach (Product p in current)
                if (!used.Contains(p)) o.Add(p);
            return o;
        }

        // Remove ADDED ROWS ONLY and restore the rest to their earlier values,
        // keeping their current stock and expiry.
        public static List<Product> UndoProducts(List<Product> current, List<Product> before,
                IEnumerable<string> added) {
            // Rows whose id is in added are dropped, and rows whose id is in before get before's
            // copy back with their current stock and expiry. Any other row passes through
            // unchanged. A row present in before but missing from current is not brought back,
            // because only current is walked.
            HashSet<string> gone = new HashSet<string>(added ?? new string[0], StringComparer.Ordinal);
            Dictionary<string, Product> was = new Dictionary<string, Product>(StringComparer.Ordinal);
            foreach (Product p in before ?? new List<Product>())
                if (!was.ContainsKey(p.Id)) was[p.Id] = p;
            List<Product> o = new List<Product>();
            foreach (Product p in current ?? new List<Product>()) {
                if (gone.Contains(p.Id)) continue;
                Product x;
                if (was.TryGetValue(p.Id, out x)) {
                    Product v = Copy(x);
                    v.Stock = p.Stock;
                    v.Expiry = p.Expiry;
                    o.Add(v);
                } else {
                    o.Add(p);   // created after the move: outside this undo's reach
                }
            }
            return o;
        }

        /// <summary>
        /// Copies field by field so that overwriting Id, Stock and Expiry on the result leaves the
        /// source Product as it was.
        /// </summary>
        static Product Copy(Product s) {
            return new Product {
                Id = s.Id, Category = s.Category, Name = s.Name, Description = s.Description,
                Price = s.Price, Order = s.Order, Active = s.Active, Barcode = s.Barcode,
                Cost = s.Cost, Stock = s.Stock, Par = s.Par, Cook = s.Cook, Expiry = s.Expiry,
                SalePrice = s.SalePrice, Unit = s.Unit, ByWeight = s.ByWeight,
                Modifiers = s.Modifiers, Image = s.Image, Parent = s.Parent, Variant = s.Variant,
                EtaCode = s.EtaCode, Price2 = s.Price2, AltName = s.AltName,
                UnitsPerPack = s.UnitsPerPack, PackBarcode = s.PackBarcode
            };
        }

        // ---------------------------------------------------------------------
        // Users merge
        //
        // Password handling: ADD missing accounts with an unusable random
        // password (inactive).  Matched accounts keep their id, name and
        // password; only role and permissions are taken over.
        public static List<User> MergeUsers(List<User> current, List<User> incoming,
                out List<string> added, out List<string> updated) {
            // Works on copies of the current users, so the caller's objects are not changed. The
            // working list also grows with each added user. Accounts nothing matched are kept, and
            // the ids in added are what UndoUsers later removes.
            added = new List<string>();
            updated = new List<string>();
            List<User> o = new List<User>();
            foreach (User u in current ?? new List<User>()) o.Add(CopyUser(u));
            // Matched by id first, then by name; each account at most once.
            HashSet<User> used = new HashSet<User>();
            foreach (User s in incoming ?? new List<User>()) {
                User h = null;
                foreach (User c in o)
                    if (!used.Contains(c) && !Fmt.IsBlank(s.Id) && c.Id == s.Id) { h = c; break; }
                if (h == null)
                    foreach (User c in o)
                        if (!used.Contains(c) && ProductRules.NormName(c.Name) == ProductRules.NormName(s.Name)) { h = c; break; }
                if (h != null) {
                    // Marking the account used stops a later incoming row from matching it again.
                    // For the guard below: if Ana is the only active admin, an incoming row
                    // calling her cashier leaves her admin, but with two active admins she is
                    // demoted.
                    used.Add(h);
                    // The last active admin keeps the admin role.
                    if (!(h.IsAdmin && h.Active && s.Role != "admin" && ActiveAdmins(o) <= 1))
                        h.Role = s.Role == "admin" ? "admin" : "cashier";
                    // Permissions are replaced outright, with null taken as empty.
                    h.Perms = s.Perms ?? "";
                    // Active is NOT copied to a matched account.
                    updated.Add(h.Id);
                } else {
                    // A new account is inactive, has no card and takes a normalized role. Its id
                    // is replaced when blank or when any account in the list already has it.
                    User v = new User {
                        Id = s.Id, Name = s.Name,
                        Role = s.Role == "admin" ? "admin" : "cashier",
                        Perms = s.Perms ?? "", Active = false, Card = ""
                    };
                    bool seen = Fmt.IsBlank(v.Id);
                    foreach (User c in o)
                        if (c.Id == v.Id) seen = true;
                    if (seen) v.Id = Ids.New();
                    // The password set here is the random value from RandomSecret, which is not
                    // kept anywhere else in this code.
                    Passwords.Set(v, RandomSecret());
                    // Adding the new account to used keeps a later incoming row from matching it.
                    used.Add(v);
                    o.Add(v);
                    added.Add(v.Id);
                }
            }
            return o;
        }

        public static List<User> UndoUsers(List<User> current, List<User> before,
                IEnumerable<string> added) {
            // Drops added accounts and, for accounts present in before, restores role, permissions
            // and active state; name, password and card stay as they are now. Accounts not in
            // before pass through as copies.
            HashSet<string> gone = new HashSet<string>(added ?? new string[0], StringComparer.Ordinal);
            Dictionary<string, User> was = new Dictionary<string, User>(StringComparer.Ordinal);
            foreach (User u in before ?? new List<User>())
                if (!was.ContainsKey(u.Id)) was[u.Id] = u;
            List<User> o = new List<User>();
            foreach (User u in current ?? new List<User>()) {
                if (gone.Contains(u.Id)) continue;
                User h = CopyUser(u);
                User x;
                if (was.TryGetValue(u.Id, out x)) {
                    h.Role = x.Role;
                    h.Perms = x.Perms;
                    h.Active = x.Active;
                }
                o.Add(h);
            }
            return o;
        }

        /// <summary>
        /// Counts accounts that are both admin and active in the working list; accounts added
        /// earlier in the same merge are inactive and so never count.
        /// </summary>
        static int ActiveAdmins(List<User> users) {
            int n = 0;
            foreach (User u in users) if (u.IsAdmin && u.Active) n++;
            return n;
        }

        static User CopyUser(User s) {
            return new User {
                Id = s.Id, Name = s.Name, Role = s.Role, Salt = s.Salt, Hash = s.Hash,
                Active = s.Active, Perms = s.Perms, Card = s.Card,
                PwAlgo = s.PwAlgo, CardHash = s.CardHash
            };
        }

        /// <summary>
        /// 24 bytes from Host.Random encode to 32 base64 characters.
        /// </summary>
        static string RandomSecret() {
            byte[] b = new byte[24];
            Host.Random.GetBytes(b);
            return Convert.ToBase64String(b);
        }

        // Exported users.txt carries no password or card material.
        public static string SafeUsersText(List<User> users) {
            // Builds new User objects with five fields only, so the text cannot include
            // credentials whatever fields Tsv.UsersText writes, and the caller's users are not
            // changed.
            List<User> o = new List<User>();
            foreach (User u in users ?? new List<User>()) {
                o.Add(new User {
                    Id = u.Id, Name = u.Name, Role = u.Role,
                    Active = u.Active, Perms = u.Perms
                    // Salt/Hash/Card/PwAlgo/CardHash intentionally omitted
                });
            }
            return Tsv.UsersText(o);
        }

        // ---------------------------------------------------------------------
        // The container.
        //
        // Each backup file is wrapped as "--- FILE <name> <len>\n", then exactly
        // <len> bytes, then "\n".  A PNG logo is base64 and everything else is
        // written as it is.
        // ---------------------------------------------------------------------
        public static byte[] Container(string code, string shop, string version, DateTime time,
                IList<KeyValuePair<string, byte[]>> files) {
            // Writes the header lines first, then one framed entry per file in the order given.
            // The length counts the body's bytes as written, so for a PNG it is the base64 length:
            // a 3-byte logo becomes 4 characters and the line "--- FILE logo.png base64 4".
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                StringBuilder h = new StringBuilder();
                h.Append("SolsaTec backup 1").Append('\n');
                // Line turns tabs and line breaks into spaces, so a shop name cannot add or split
                // a header line.
                h.Append("code\t").Append(Line(code)).Append('\n');
                h.Append("shop\t").Append(Line(shop)).Append('\n');
                h.Append("version\t").Append(Line(version)).Append('\n');
                h.Append("time\t").Append(time.ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
                h.Append("mode\tsettings\n");
                byte[] head = Encoding.UTF8.GetBytes(h.ToString());
                ms.Write(head, 0, head.Length);
                foreach (KeyValuePair<string, byte[]> f in files) {
                    // Files with null content, or with a name BackupFile.SafeName refuses, are
                    // left out without error.
                    if (f.Value == null || !BackupFile.SafeName(f.Key)) continue;
                    bool png = f.Key.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
                    byte[] body = png ? Encoding.ASCII.GetBytes(Convert.ToBase64String(f.Value)) : f.Value;
                    byte[] fh = Encoding.UTF8.GetBytes("--- FILE " + f.Key + (png ? " base64 " : " ")
                        + body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
                    ms.Write(fh, 0, fh.Length);
                    ms.Write(body, 0, body.Length);
                    ms.WriteByte((byte)'\n');
                }
                return ms.ToArray();
            }
        }

        static string Line(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        // "Shop, stock and prices, ..." from a groups list.
        public static string GroupWords(IEnumerable<string> groups) {
            // Unknown group names are dropped. Each known group is shown by its localized text
            // under sm_g_ plus the name, joined with the localized list separator.
            List<string> o = new List<string>();
            foreach (string g in groups ?? new string[0])
                if (IsGroup(g)) o.Add(L.T("sm_g_" + g));
            return string.Join(L.T("list_comma"), o.ToArray());
        }
    }
}
