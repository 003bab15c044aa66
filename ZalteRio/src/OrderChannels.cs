/*
 * Builds the delivery channel list in layers: built-in own channels, then the country pack's app
 * channels, then the saved overrides. ToSetting writes back only the entries that differ from the
 * first two layers. Start reads that list to seed a new order's channel, commission and status.
 * Areas, drivers and addresses each have a Parse/ToJson pair that stores money in minor units,
 * drops nameless entries and assigns missing ids. Driver settlements can also be written as a
 * tab-separated line and read back from one.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    // Delivery orders: order CHANNELS with commissions, a COVERAGE AREA list
    // with fees and minimums, DRIVERS with their cash float, saved customer
    // addresses, and per-driver SETTLEMENT of the cash collected.
    //
    // Pure functions live here (parsing, rules, derivations). Lists are stored
    // as plain JSON blobs in the settings rows.

    /// <summary>One order channel: an own channel (counter, phone, WhatsApp,
    /// shop) or an aggregator app with its commission.</summary>
    public sealed class OrderChannel
    {
        /// <summary>
        /// Kept in CleanCode form: lowercase a–z, digits, '-' or '_', at most 24 characters. Find
        /// matches it exactly.
        /// </summary>
        public string Code = "";
        public string Name = ""; // local override; empty = built-in/locale name
        /// <summary>
        /// Per-language names keyed by canonical language code; FromPack fills them from the
        /// country pack.
        /// </summary>
        public Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool App;
        /// <summary>
        /// Start copies this onto each new order.
        /// </summary>
        public decimal Commission;
        public bool Active = true;
        /// <summary>
        /// Load forces this false for any channel that is not an app.
        /// </summary>
        public bool AppCollects;

        /// <summary>
        /// Falls back in this order: the local Name, the exact language in Names, "ar" for any
        /// other language starting with "ar", then "en". After that comes the "dlv_ch_" locale
        /// string for own channels, and finally the bare code. For example, own "phone" with no
        /// names gives L.GetIn("dlv_ch_phone", lang), or "phone" if that returns null.
        /// </summary>
        public string Shown(string locale)
        {
            if (!Fmt.IsBlank(Name)) return Name;
            string text;
            string lang = L.Canonical(locale ?? "en");
            if (Names.TryGetValue(lang, out text) && text.Length > 0) return text;
            if (lang.StartsWith("ar", StringComparison.Ordinal) && Names.TryGetValue("ar", out text) && text.Length > 0) return text;
            if (Names.TryGetValue("en", out text) && text.Length > 0) return text;
            if (OrderChannels.IsOwn(Code)) return L.GetIn("dlv_ch_" + Code, lang) ?? Code;
            return Code;
        }

        public OrderChannel Clone()
        {
            // MemberwiseClone shares the Names dictionary, so it is replaced here. Without that,
            // edits to the clone would change the pack's names.
            OrderChannel c = (OrderChannel)MemberwiseClone();
            c.Names = new Dictionary<string, string>(Names, StringComparer.Ordinal);
            return c;
        }
    }

    public static class OrderChannels
    {
        public const string Counter = "counter";
        public const string Phone = "phone";
        public const string WhatsApp = "whatsapp";
        public const string Shop = "shop";
        /// <summary>
        /// Also the order in which Load places the built-ins at the head of the list.
        /// </summary>
        public static readonly string[] Own = new[] { Counter, Phone, WhatsApp, Shop };
        public const string SettingKey = "dlv_channels";

        /// <summary>
        /// A null code is compared as "", which is never in Own.
        /// </summary>
        public static bool IsOwn(string code) { return Array.IndexOf(Own, code ?? "") >= 0; }

        public static string CleanCode(string code)
        {
            // Any rejected code comes back as "", which callers treat as "skip". For example, "
            // My_App " becomes "my_app", while "my app" fails on the space.
            code = (code ?? "").Trim().ToLowerInvariant();
            if (code.Length == 0 || code.Length > 24) return "";
            foreach (char c in code)
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_') return "";
            return code;
        }

        // Setting: JSON list of {code, name, comm, app_collects, active} overriding
        // the built-in own channels and adding aggregator apps. Built-ins are never
        // lost: a saved entry only overrides fields, code is fixed.
        public static List<OrderChannel> Load(CountryPack pack, string settingJson)
        {
            // Built-ins go first so that every own code, the counter included, is always present
            // before overrides apply.
            List<OrderChannel> list = new List<OrderChannel>();
            foreach (string code in Own)
                list.Add(new OrderChannel { Code = code });
            if (pack != null)
                foreach (OrderChannel c in pack.OrderChannels)
                    list.Add(c.Clone());

            List<object> root = null;
            if (!Fmt.IsBlank(settingJson))
            {
                // Only FormatException is caught. A non-array root also ends up null and means no
                // overrides.
                try { root = JsonText.Parse(settingJson.Trim()) as List<object>; }
                catch (FormatException) { root = null; }
            }
            if (root != null)
            {
                foreach (object item in root)
                {
                    string code = CleanCode(JsonText.Str(item, "code"));
                    if (code.Length == 0) continue;
                    OrderChannel ch = Find(list, code);
                    // An unknown code becomes a new app channel, which is how added aggregator
                    // apps reappear on load.
                    if (ch == null) { ch = new OrderChannel { Code = code, App = true }; list.Add(ch); }
                    // Each field changes only when its key is present, so a partial entry keeps
                    // the other built-in values.
                    if (JsonText.Has(item, "name")) ch.Name = OrderInfo.Cut(JsonText.Str(item, "name"), 40);
                    if (JsonText.Has(item, "comm")) ch.Commission = OrderInfo.Pct(JsonText.Str(item, "comm"));
                    if (JsonText.Has(item, "app_collects")) ch.AppCollects = JsonText.Bool(item, "app_collects");
                    if (JsonText.Has(item, "active")) ch.Active = JsonText.Bool(item, "active", true);
                }
            }
            // Runs after the overrides, so a saved app_collects cannot stick to an own channel.
            foreach (OrderChannel c in list) if (!c.App) c.AppCollects = false;
            // Find cannot return null here because every Own code was added first.
            Find(list, Counter).Active = true; // the counter can never be turned off
            return list;
        }

        public static OrderChannel Find(List<OrderChannel> list, string code)
        {
            if (list != null) foreach (OrderChannel c in list) if (c.Code == code) return c;
            return null;
        }

        /// <summary>
        /// Compares each channel with a fresh built-in baseline from Load(pack, "") and skips
        /// unchanged built-ins. The stored JSON therefore holds only differences and added apps,
        /// and Load rebuilds the same list from it. Names dictionaries are neither compared nor
        /// written; they come from the pack on every load.
        /// </summary>
        public static string ToSetting(CountryPack pack, List<OrderChannel> list)
        {
            List<OrderChannel> built = Load(pack, "");
            List<object> rows = new List<object>();
            foreach (OrderChannel c in list)
            {
                // Channels whose code fails CleanCode are dropped instead of saved.
                if (CleanCode(c.Code).Length == 0) continue;
                OrderChannel b = Find(built, c.Code);
                if (b != null && b.Name == (c.Name ?? "") && b.Commission == c.Commission
                    && b.AppCollects == c.AppCollects && b.Active == c.Active) continue; // unchanged built-in
                JsonObj o = JsonText.Obj().Set("code", c.Code);
                if (!Fmt.IsBlank(c.Name)) o.Set("name", OrderInfo.Cut(c.Name, 40));
                // "0.##" with the invariant culture writes 15 as "15" and 12.5 as "12.5".
                o.Set("comm", c.Commission.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                    .Set("app_collects", c.App && c.AppCollects)
                    .Set("active", c.Active);
                rows.Add(o);
            }
            return JsonText.Write(rows);
        }

        /// <summary>
        /// Produces "c-" plus the ASCII letters and digits of the name, up to 16 characters
        /// including the prefix. If the name has none of these, the result is "c-1". On a collision
        /// it appends 2, 3 and so on. For example, "Fast Food 24" gives "c-fastfood24"; if that is
        /// taken, it gives "c-fastfood242".
        /// </summary>
        public static string NewCode(List<OrderChannel> list, string name)
        {
            StringBuilder sb = new StringBuilder("c-");
            string lower = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { sb.Append(c); if (sb.Length >= 16) break; }
            }
            string baseCode = sb.Length > 2 ? sb.ToString() : "c-1", candidate = baseCode;
            int n = 2;
            while (Find(list, candidate) != null) { candidate = baseCode + n.ToString(System.Globalization.CultureInfo.InvariantCulture); n++; }
            return candidate;
        }

        // Building a delivery/pickup order: the picked channel decides the initial
        // status, the app fee, and whether the app collects the payment.
        public static OrderInfo Start(List<OrderChannel> list, string type, string channel)
        {
            OrderInfo o = new OrderInfo();
            o.Type = OrderTypes.Normalize(type);
            // An unknown or invalid channel falls back to the counter.
            OrderChannel c = Find(list, CleanCode(channel)) ?? Find(list, Counter);
            // When the list has no counter at all, the order still records "counter", with zero
            // commission.
            o.Channel = c == null ? Counter : c.Code;
            if (c != null) { o.Commission = c.Commission; o.AppCollects = c.App && c.AppCollects; }
            // Delivery orders and orders from any non-counter channel start as "new". Counter
            // pickups get "".
            o.Status = (o.IsDelivery || (c != null && c.Code != Counter)) ? "new" : "";
            return o;
        }

        /// <summary>
        /// Reads the country pack's channel array. Own codes are skipped so a pack cannot redefine
        /// built-ins. app_collects uses true as its fallback.
        /// </summary>
        internal static List<OrderChannel> FromPack(List<object> arr)
        {
            List<OrderChannel> list = new List<OrderChannel>();
            if (arr == null) return list;
            foreach (object item in arr)
            {
                string code = CleanCode(JsonText.Str(item, "code"));
                if (code.Length == 0 || IsOwn(code)) continue;
                OrderChannel ch = new OrderChannel
                {
                    Code = code,
                    App = true,
                    Commission = OrderInfo.Pct(JsonText.Str(item, "comm")),
                    AppCollects = JsonText.Bool(item, "app_collects", true)
                };
                Dictionary<string, object> names = JsonText.Obj(item, "name");
                if (names != null)
                    foreach (KeyValuePair<string, object> kv in names)
                        ch.Names[L.Canonical(kv.Key)] = Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                list.Add(ch);
            }
            return list;
        }
    }

    /// <summary>An own-delivery coverage area with its fee and minimum order.</summary>
    public sealed class DeliveryArea
    {
        /// <summary>
        /// Parse assigns an Ids.New value when it is missing, so Find can always address the area.
        /// </summary>
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// Stored in JSON as minor units through Money.FromMinor/ToMinor. Negative stored values
        /// are clamped to 0.
        /// </summary>
        public decimal Fee;
        public decimal Min; // 0 = no minimum for this area

        /// <summary>
        /// Invalid JSON or a non-array root gives an empty list. Entries without a name are
        /// dropped. A generated id persists only once the list is saved again with ToJson.
        /// </summary>
        public static List<DeliveryArea> Parse(string json)
        {
            List<DeliveryArea> list = new List<DeliveryArea>();
            if (Fmt.IsBlank(json)) return list;
            List<object> root;
            try { root = JsonText.Parse(json.Trim()) as List<object>; }
            catch (FormatException) { return list; }
            if (root == null) return list;
            foreach (object item in root)
            {
                DeliveryArea a = new DeliveryArea
                {
                    Id = OrderInfo.Cut(JsonText.Str(item, "id"), 40),
                    Name = OrderInfo.Cut(JsonText.Str(item, "name"), 80),
                    Fee = Money.FromMinor(Math.Max(0, JsonText.Long(item, "fee"))),
                    Min = Money.FromMinor(Math.Max(0, JsonText.Long(item, "min")))
                };
                if (a.Name.Length == 0) continue;
                if (a.Id.Length == 0) a.Id = Ids.New();
                list.Add(a);
            }
            return list;
        }

        public static string ToJson(List<DeliveryArea> list)
        {
            List<object> rows = new List<object>();
            foreach (DeliveryArea a in list)
                rows.Add(JsonText.Obj().Set("id", a.Id).Set("name", a.Name)
                    .Set("fee", Money.ToMinor(a.Fee)).Set("min", Money.ToMinor(a.Min)));
            return JsonText.Write(rows);
        }

        public static DeliveryArea Find(List<DeliveryArea> list, string id)
        {
            // A null id is compared as "".
            if (list != null) foreach (DeliveryArea a in list) if (a.Id == (id ?? "")) return a;
            return null;
        }
    }

    /// <summary>A delivery driver, staff or rider, optionally tied to one channel,
    /// with the cash float handed out at shift start.</summary>
    public sealed class Driver
    {
        public const string Staff = "staff";
        public const string Rider = "rider";

        public string Id = "";
        public string Name = "";
        public string Phone = "";
        /// <summary>
        /// Parse maps every kind other than exactly "rider" to staff.
        /// </summary>
        public string Kind = Staff;
        /// <summary>
        /// Parse passes the stored value through CleanCode, so an invalid code becomes "", meaning
        /// any channel.
        /// </summary>
        public string Channel = ""; // own-delivery channel this driver serves, "" = any
        public decimal Float; // cash handed out at shift start
        public bool Active = true;

        public static List<Driver> Parse(string json)
        {
            List<Driver> list = new List<Driver>();
            if (Fmt.IsBlank(json)) return list;
            List<object> root;
            try { root = JsonText.Parse(json.Trim()) as List<object>; }
            catch (FormatException) { return list; }
            if (root == null) return list;
            foreach (object item in root)
            {
                Driver d = new Driver
                {
                    Id = OrderInfo.Cut(JsonText.Str(item, "id"), 40),
                    Name = OrderInfo.Cut(JsonText.Str(item, "name"), 60),
                    Phone = OrderInfo.Cut(JsonText.Str(item, "phone"), 32),
                    Kind = JsonText.Str(item, "kind") == Rider ? Rider : Staff,
                    Channel = OrderChannels.CleanCode(JsonText.Str(item, "ch")),
                    Float = Money.FromMinor(Math.Max(0, JsonText.Long(item, "float"))),
                    Active = JsonText.Bool(item, "active", true)
                };
                if (d.Name.Length == 0) continue;
                if (d.Id.Length == 0) d.Id = Ids.New();
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Omits fields that hold their default value (no phone, staff, no channel, zero float,
        /// active). Parse restores the same defaults, with active's fallback being true.
        /// </summary>
        public static string ToJson(List<Driver> list)
        {
            List<object> rows = new List<object>();
            foreach (Driver d in list)
            {
                JsonObj o = JsonText.Obj().Set("id", d.Id).Set("name", d.Name);
                if (d.Phone.Length > 0) o.Set("phone", d.Phone);
                if (d.Kind == Rider) o.Set("kind", Rider);
                if (d.Channel.Length > 0) o.Set("ch", d.Channel);
                if (d.Float != 0) o.Set("float", Money.ToMinor(d.Float));
                if (!d.Active) o.Set("active", false);
                rows.Add(o);
            }
            return JsonText.Write(rows);
        }

        public const string SettingKey = "dlv_drivers";

        public static Driver Find(List<Driver> list, string id)
        {
            if (list != null) foreach (Driver d in list) if (d.Id == (id ?? "")) return d;
            return null;
        }
    }

    /// <summary>A customer's saved address: what the delivery sheet prints and a
    /// repeat customer picks from. Text plus the area list.</summary>
    public sealed class CustomerAddress
    {
        /// <summary>
        /// ParseList keeps only the first 10 valid entries; any further ones are dropped.
        /// </summary>
        public const int Max = 10;
        public string Id = "";
        public string Label = ""; // Home / Office / …
        public string Area = "";
        public string AreaName = ""; // denormalized so deleting the area keeps history valid
        public string Text = "";
        public string Landmark = "";

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("id", Id).Set("text", Text);
            if (Label.Length > 0) o.Set("label", Label);
            if (Area.Length > 0) o.Set("area", Area);
            if (AreaName.Length > 0) o.Set("area_name", AreaName);
            if (Landmark.Length > 0) o.Set("mark", Landmark);
            return o;
        }

        /// <summary>
        /// Returns null for a non-object, or when both the text and area name are empty. Each field
        /// is cut to its length limit.
        /// </summary>
        public static CustomerAddress FromJson(object o)
        {
            if (!(o is IDictionary<string, object>)) return null;
            CustomerAddress a = new CustomerAddress
            {
                Id = OrderInfo.Cut(JsonText.Str(o, "id"), 40),
                Label = OrderInfo.Cut(JsonText.Str(o, "label"), 40),
                Area = OrderInfo.Cut(JsonText.Str(o, "area"), 40),
                AreaName = OrderInfo.Cut(JsonText.Str(o, "area_name"), 80),
                Text = OrderInfo.Cut(JsonText.Str(o, "text"), 300),
                Landmark = OrderInfo.Cut(JsonText.Str(o, "mark"), 200)
            };
            if (a.Text.Length == 0 && a.AreaName.Length == 0) return null;
            if (a.Id.Length == 0) a.Id = Ids.New();
            return a;
        }

        public static List<CustomerAddress> ParseList(string json)
        {
            List<CustomerAddress> list = new List<CustomerAddress>();
            if (Fmt.IsBlank(json)) return list;
            List<object> root;
            try { root = JsonText.Parse(json.Trim()) as List<object>; }
            catch (FormatException) { return list; }
            if (root != null) foreach (object o in root)
            {
                CustomerAddress a = FromJson(o);
                if (a != null && list.Count < Max) list.Add(a);
            }
            return list;
        }

        public static string ListJson(List<CustomerAddress> list)
        {
            List<object> rows = new List<object>();
            if (list != null) foreach (CustomerAddress a in list) rows.Add(a.ToJson());
            return JsonText.Write(rows);
        }

        /// <summary>Single-line form for places that only print a line (running
        /// table, short queue rows): "Area — address (landmark)".</summary>
        public static string OneLine(string areaName, string text, string landmark)
        {
            string line = (areaName ?? "").Trim();
            if (!Fmt.IsBlank(text)) line = line.Length > 0 ? line + " — " + text.Trim() : text.Trim();
            if (!Fmt.IsBlank(landmark)) line = line + " (" + landmark.Trim() + ")";
            return line;
        }
    }

    /// <summary>One driver settlement: what the driver collected in cash, plus
    /// the float handed out, against what they counted; variance = counted −
    /// collected − float. Has a JSON and a TSV line form.</summary>
    public sealed class DriverSettlement
    {
        public DateTime Time;
        public string Id = "";
        public string DriverId = "";
        public string DriverName = "";
        public decimal Collected;
        public decimal Float;
        public decimal Counted;
        public int Orders;
        public List<string> Receipts = new List<string>();
        public string Cashier = "";
        public string Note = "";
        public string At = ""; // ISO timestamp

        /// <summary>
        /// For example, collected 120, float 50 and counted 165 gives −5, so the drawer is short by
        /// 5.
        /// </summary>
        public decimal Variance { get { return Counted - Collected - Float; } }

        /// <summary>
        /// Amounts are written in minor units. Variance is stored too, but FromJson doesn't read it
        /// back and recomputes it from the other three amounts.
        /// </summary>
        public JsonObj ToJson()
        {
            List<object> rows = new List<object>();
            foreach (string r in Receipts) rows.Add(r);
            JsonObj o = JsonText.Obj().Set("id", Id).Set("drv", DriverId).Set("drv_name", DriverName)
                .Set("at", At).Set("collected", Money.ToMinor(Collected)).Set("float", Money.ToMinor(Float))
                .Set("counted", Money.ToMinor(Counted)).Set("variance", Money.ToMinor(Variance))
                .Set("orders", Orders).Set("receipts", rows);
            if (Cashier.Length > 0) o.Set("cashier", Cashier);
            if (Note.Length > 0) o.Set("note", Note);
            return o;
        }

        /// <summary>
        /// Receipts are converted to strings and empty ones skipped. Time comes from At and stays
        /// at its default if At doesn't parse.
        /// </summary>
        public static DriverSettlement FromJson(object o)
        {
            if (!(o is IDictionary<string, object>)) return null;
            DriverSettlement d = new DriverSettlement
            {
                Id = JsonText.Str(o, "id"), DriverId = JsonText.Str(o, "drv"), DriverName = JsonText.Str(o, "drv_name"),
                At = JsonText.Str(o, "at"), Collected = Money.FromMinor(JsonText.Long(o, "collected")),
                Float = Money.FromMinor(JsonText.Long(o, "float")), Counted = Money.FromMinor(JsonText.Long(o, "counted")),
                Orders = JsonText.Int(o, "orders", 0), Cashier = JsonText.Str(o, "cashier"), Note = JsonText.Str(o, "note")
            };
            List<object> receipts = JsonText.Arr(o, "receipts");
            if (receipts != null) foreach (object r in receipts)
            {
                string raw = Convert.ToString(r, System.Globalization.CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(raw)) d.Receipts.Add(raw);
            }
            DateTimeOffset stamp;
            if (Stamps.TryParseIso(d.At, out stamp)) d.Time = stamp.DateTime;
            return d;
        }

        // TSV line: datetime, id, driver_id, name, collected,
        // float, counted, orders, receipts(csv), cashier, note, at.
        public string Line()
        {
            return Fmt.DateTime(Time) + "\t" + Tsv.Clean(Id) + "\t" + Tsv.Clean(DriverId) + "\t" + Tsv.Clean(DriverName) + "\t"
                + Fmt.Money(Collected) + "\t" + Fmt.Money(Float) + "\t" + Fmt.Money(Counted) + "\t"
                + Orders.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + Tsv.Clean(string.Join(",", Receipts.ToArray())) + "\t"
                + Tsv.Clean(Cashier) + "\t" + Tsv.Clean(Note) + "\t" + Tsv.Clean(At) + "\r\n";
        }

        public static DriverSettlement ParseLine(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Needs the first eight fields; receipts, cashier, note and at are optional, so
            // shorter lines still load.
            string[] f = raw.TrimEnd('\r').Split('\t');
            if (f.Length < 8) return null;
            DriverSettlement d = new DriverSettlement();
            // On failure TryParseExact leaves Time as DateTime.MinValue. A bad orders field
            // likewise leaves 0.
            DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, System.Globalization.DateTimeStyles.None, out d.Time);
            d.Id = f[1]; d.DriverId = f[2]; d.DriverName = f[3];
            d.Collected = Fmt.ParseMoney(f[4], 0); d.Float = Fmt.ParseMoney(f[5], 0); d.Counted = Fmt.ParseMoney(f[6], 0);
            int.TryParse(f[7], System.Globalization.NumberStyles.Integer, Fmt.Inv, out d.Orders);
            // Receipts are split on commas, trimmed, and blanks dropped.
            if (f.Length > 8) foreach (string r in f[8].Split(','))
                if (r.Trim().Length > 0) d.Receipts.Add(r.Trim());
            d.Cashier = f.Length > 9 ? f[9] : "";
            d.Note = f.Length > 10 ? f[10] : "";
            d.At = f.Length > 11 ? f[11] : "";
            return d;
        }
    }

    /// <summary>One aggregated row of the delivery report (a channel, an area, a
    /// driver, or the grand total): count, sales, commission, fees, cash,
    /// collected, net after commission.</summary>
    public sealed class DeliveryRow
    {
        public string Key = "";
        public string Name = "";
        public long Orders;
        public long Sales;
        public long Commission;
        public long Fees;
        public long Cash;
        public long Collected;

        public long Net { get { return Sales - Commission; } }
        /// <summary>
        /// Rounds half away from zero: sales 1001 over 2 orders gives 501. Zero orders gives 0
        /// instead of dividing.
        /// </summary>
        public long Average { get { return Orders > 0 ? (long)Math.Round((decimal)Sales / Orders, 0, MidpointRounding.AwayFromZero) : 0; } }
    }

    /// <summary>Per-driver settlement row: orders, sales, cash, fees, settled,
    /// outstanding and variance, plus the sales not yet settled.</summary>
    public sealed class DriverRow
    {
        public string DriverId = "";
        public string Name = "";
        public long Orders;
        public long Sales;
        public long Cash;
        public long Fees;
        public long Settled;
        public long Outstanding;
        public long Variance;
        public int OpenOrders;
        public List<Sale> Unsettled = new List<Sale>();
    }
}
