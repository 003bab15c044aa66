using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // Delivery — sales outside the table-service flow (delivery / takeaway, also via
    // companion apps such as FoodPanda or Talabat): fees, commission, areas, drivers,
    // fulfilment states, and channel totals.
    //
    // The order record rides on the sale itself, as JSON under a reserved key ("dlv").
    public sealed class OrderInfo
    {
        public string Type = "";               // OrderTypes — normalised or ""
        public string Channel = "";            // OrderChannels.CleanCode — normalised or ""
        public string Phone = "";              // optional
        public string Name = "";
        // The address as printed on the slip.
        public string AddressId = "";
        public string Address = "";
        public string Area = "";
        public string AreaName = "";
        public string Landmark = "";
        public string KitchenNote = "";
        public string DriverNote = "";
        public decimal Fee;                    // delivery fee (0 = none)
        public bool AppCollects;               // the channel already collected from the customer
        public decimal Commission;             // percent owed to the channel (0 = none)
        public string DriverId = "";
        public string DriverName = "";
        public string Status = "";             // OrderStatus, or "" when not set
        /// <summary>
        /// When the customer expects it — day + time (or day + window), JSON on disk as
        /// "due":{"day":"2024-03-16","time":"19:30"}. Null = no promise.
        /// </summary>
        public DeliveryPromise Due;
        public List<PromiseChange> DueLog = new List<PromiseChange>();    // last few changes, newest last
        public string At = "";                 // UTC ISO
        public string OutAt = "";              // when it left for delivery
        public string DoneAt = "";             // delivered or returned
        public string Ext = "";                // channel order id (FoodPanda #, Talabat ref)
        /// <summary>
        /// DuePending is never written by ToJson and never filled by FromJson, so it is lost on
        /// every save and reload.
        /// </summary>
        public List<PromiseChange> DuePending = new List<PromiseChange>();   // pending changes, not serialized

        public bool IsDelivery { get { return Type == OrderTypes.Delivery; } }
        public bool HasDriver { get { return DriverId.Length > 0 || DriverName.Length > 0; } }

        public OrderInfo Clone()
        {
            // MemberwiseClone shares the lists and Due. They are replaced below so that editing
            // the copy cannot change the original.
            OrderInfo o = (OrderInfo)MemberwiseClone();
            o.Due = Due == null ? null : Due.Clone();
            o.DueLog = new List<PromiseChange>(DueLog ?? new List<PromiseChange>());
            o.DuePending = new List<PromiseChange>(DuePending ?? new List<PromiseChange>());
            return o;
        }

        // Stamps and times do not travel — a reversal is a different event and gets its own.
        public OrderInfo ForReversal()
        {
            // Only classification, fee and driver travel to the reversal, so a void stays in the same
            // channel, type and driver row as the sale it cancels and takes its fee back out.
            return new OrderInfo {
                Type = Type, Channel = Channel, Fee = Fee, AppCollects = AppCollects, Commission = Commission,
                DriverId = DriverId, DriverName = DriverName, Status = Status
            };
        }

        public JsonObj ToJson()
        {
            JsonObj d = JsonText.Obj();
            Put(d, "type", Type);
            Put(d, "ch", Channel);
            Put(d, "phone", Phone);
            Put(d, "name", Name);
            Put(d, "addr_id", AddressId);
            Put(d, "addr", Address);
            Put(d, "area", Area);
            Put(d, "area_name", AreaName);
            Put(d, "mark", Landmark);
            Put(d, "k_note", KitchenNote);
            Put(d, "d_note", DriverNote);
            Put(d, "drv", DriverId);
            Put(d, "drv_name", DriverName);
            Put(d, "st", Status);
            Put(d, "at", At);
            Put(d, "out_at", OutAt);
            Put(d, "done_at", DoneAt);
            Put(d, "ext", Ext);
            // Fee is stored in minor units as an integer, which keeps a decimal from changing on
            // its way through JSON.
            if (Fee != 0) d.Set("fee", Money.ToMinor(Fee));
            if (AppCollects) d.Set("app", true);
            // Commission is written as invariant text with at most two decimals, matching the
            // rounding in Pct, so it reads back unchanged.
            if (Commission != 0) d.Set("comm", Commission.ToString("0.##", CultureInfo.InvariantCulture));
            // Optional: null = no deadline.
            if (Due != null) d.Set("due", Due.ToJson());
            if (DueLog != null && DueLog.Count > 0)
            {
                List<object> log = new List<object>();
                foreach (PromiseChange c in DueLog) log.Add(c.ToJson());
                d["due_log"] = log;
            }
            return d;
        }

        private static void Put(JsonObj o, string k, string v) { if (!string.IsNullOrEmpty(v)) o.Set(k, v); }

        public static OrderInfo FromJson(object j)
        {
            // The value may arrive either as JSON text or as an already parsed object.
            // Both must mean the same thing; anything else is not an order.
            string raw = j as string;
            if (raw != null)
            {
                if (Fmt.IsBlank(raw)) return null;
                try { j = JsonText.Parse(raw.Trim()); }
                catch (FormatException) { return null; }
            }
            // After any parsing, only a JSON object is accepted. Arrays, numbers and malformed
            // text all give null rather than an empty order.
            if (!(j is System.Collections.Generic.IDictionary<string, object>)) return null;
            OrderInfo o = new OrderInfo();
            o.Type = OrderTypes.Normalize(JsonText.Str(j, "type"));
            o.Channel = OrderChannels.CleanCode(JsonText.Str(j, "ch"));
            o.Phone = Cut(JsonText.Str(j, "phone"), 32);
            o.Name = Cut(JsonText.Str(j, "name"), 80);
            o.AddressId = Cut(JsonText.Str(j, "addr_id"), 40);
            o.Address = Cut(JsonText.Str(j, "addr"), 300);
            o.Area = Cut(JsonText.Str(j, "area"), 40);
            o.AreaName = Cut(JsonText.Str(j, "area_name"), 80);
            o.Landmark = Cut(JsonText.Str(j, "mark"), 200);
            o.KitchenNote = Cut(JsonText.Str(j, "k_note"), 300);
            o.DriverNote = Cut(JsonText.Str(j, "d_note"), 300);
            o.Fee = Money.FromMinor(JsonText.Long(j, "fee"));
            o.AppCollects = JsonText.Bool(j, "app");
            o.Commission = Pct(JsonText.Str(j, "comm"));
            o.DriverId = Cut(JsonText.Str(j, "drv"), 40);
            o.DriverName = Cut(JsonText.Str(j, "drv_name"), 80);
            string st = JsonText.Str(j, "st");
            // An absent status stays "" instead of becoming New, so that "not set" still
            // round-trips through ToJson, which drops empty strings.
            o.Status = st.Length == 0 ? "" : OrderStatus.Normalize(st);
            o.At = Cut(JsonText.Str(j, "at"), 40);
            o.OutAt = Cut(JsonText.Str(j, "out_at"), 40);
            o.DoneAt = Cut(JsonText.Str(j, "done_at"), 40);
            o.Ext = Cut(JsonText.Str(j, "ext"), 40);
            o.Due = DeliveryPromise.FromJson(JsonText.Get(j, "due"));
            foreach (object o2 in JsonText.Arr(j, "due_log"))
            {
                PromiseChange c = PromiseChange.FromJson(o2);
                if (c != null) o.DueLog.Add(c);
            }
            while (o.DueLog.Count > 5) o.DueLog.RemoveAt(0);
            return o;
        }

        public static decimal Pct(string s)
        {
            decimal d;
            // Text that will not parse, and values outside 0 to 100, both read as 0 (no
            // commission) instead of failing the whole record. For example, "12.345" reads back as
            // 12.35.
            if (!decimal.TryParse((s ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                return 0;
            if (d < 0 || d > 100) return 0;
            return Math.Round(d, 2, MidpointRounding.AwayFromZero);
        }

        public static string Cut(string s, int max)
        {
            // Tabs and line breaks become spaces before the length cap, so a field can never break
            // the tab-separated column it is stored in.
            s = (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }

    public static class OrderTypes
    {
        public const string DineIn = "dine_in", Takeaway = "takeaway", Delivery = "delivery";
        public static readonly string[] All = { DineIn, Takeaway, Delivery };

        public static string Normalize(string t)
        {
            t = (t ?? "").Trim().ToLowerInvariant();
            foreach (string a in All) if (a == t) return a;
            return "";
        }

        // Which flow the sale served. "" = a counter sale with no order record.
        public static string Of(Sale s)
        {
            if (s == null) return "";
            if (s.Order != null && s.Order.Type.Length > 0) return s.Order.Type;
            // A sale with a table but no typed order record counts as dine-in. No table and no
            // type means it counts as a plain counter sale.
            return Fmt.IsBlank(s.Table) ? "" : DineIn;
        }
    }

    public static class OrderStatus
    {
        public const string New = "new", Preparing = "preparing", Out = "out",
                            Delivered = "delivered", Returned = "returned";
        public static readonly string[] All = { New, Preparing, Out, Delivered, Returned };

        public static string Normalize(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            foreach (string a in All) if (a == s) return a;
            // Anything unrecognised reads back as New rather than "", so a record with a damaged
            // status still shows up as open. FromJson keeps "" only when the key is absent.
            return New;
        }

        public static bool IsOpen(string s) { s = Normalize(s); return s == New || s == Preparing || s == Out; }

        // Forward by default; any open order may be closed as delivered or returned, and an
        // order that is out may be taken back to the kitchen.
        public static bool CanMove(string from, string to)
        {
            from = Normalize(from); to = Normalize(to);
            // Unknown or blank statuses normalise to New, so a garbage "from" counts as an open
            // new order and a garbage "to" counts as New, which can never be a forward move.
            if (!IsOpen(from) || from == to) return false;
            if (to == Delivered || to == Returned) return true;
            int f = Array.IndexOf(All, from), t = Array.IndexOf(All, to);
            // Moving forward means a later index in All (New < Preparing < Out). The only backward
            // move allowed is Out to Preparing, so New -> Out is allowed but Preparing -> New is
            // not.
            return t > f || (from == Out && to == Preparing);     // taken back to the kitchen
        }
    }

    // Reads and writes the order record as a single column value.
    public static class DeliveryWire
    {
        public const string Field = "dlv";          // the reserved key for the order record

        public static string ToColumn(Sale s)
        {
            // The JSON is passed through Tsv.Clean so that it fits in one column. An absent order
            // gives an empty column, which FromColumn reads back as null.
            return (s != null && s.Order != null) ? Tsv.Clean(JsonText.Write(s.Order.ToJson())) : "";
        }

        public static OrderInfo FromColumn(string col)
        {
            if (Fmt.IsBlank(col)) return null;
            try { return OrderInfo.FromJson(JsonText.Parse(col.Trim())); }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>
    /// When an order is promised: a day, optionally a time, optionally a window end.
    /// On disk as "due":{"day":"2024-03-16","time":"19:30","by":"…"} (or with
    /// "until":"20:30" for a window). Each time travels with its UTC instant and offset.
    /// </summary>
    public sealed class DeliveryPromise
    {
        public string Day = "";        // yyyy-MM-dd — the calendar day the customer gave
        public string Time = "";       // HH:mm — the time given; "" = a day only. When Until is
                                       // set this is the start of the window
        public string Until = "";      // HH:mm — the end of a time window; "" = the single time
                                       // above, or no time at all
        /// <summary>True for a repeating window; only read back together with a time.</summary>
        public bool Repeated;
        /// <summary>Who wrote it.</summary>
        public string By = "";         // "" when unknown
        public string SetAt = "";      // when this promise was made
        public string Off = "";        // the utc offset the time was quoted in ("+05:30")
        public string Utc = "";        // the instant the time falls on
        public string UntilOff = "";   // the window's end: the offset the "until" time is quoted in,
        public string UntilUtc = "";   // and the instant it falls on

        /// <summary>The zone the promise was quoted in.</summary>
        public string Zone = "";

        /// <summary>A day without a time.</summary>
        public bool DateOnly { get { return Time.Length == 0; } }
        /// <summary>A "from HH:mm until HH:mm" window.</summary>
        public bool HasWindow { get { return Until.Length > 0; } }

        public DeliveryPromise Clone() { return (DeliveryPromise)MemberwiseClone(); }

        public JsonObj ToJson()
        {
            JsonObj d = JsonText.Obj();
            Put(d, "day", Day);
            Put(d, "time", Time);
            Put(d, "until", Until);
            Put(d, "utc", Utc);
            Put(d, "until_utc", UntilUtc);
            Put(d, "off", Off);
            Put(d, "until_off", UntilOff);
            Put(d, "tz", Zone);
            if (Repeated) d.Set("rep", true);
            Put(d, "by", By);
            Put(d, "set_at", SetAt);
            return d;
        }

        private static void Put(JsonObj o, string k, string v) { if (!string.IsNullOrEmpty(v)) o.Set(k, v); }

        /// <summary>Null when the object is not a promise at all (no valid day); a promise whose
        /// time or instant will not read back is returned as a day only.</summary>
        public static DeliveryPromise FromJson(object j)
        {
            if (!(j is System.Collections.Generic.IDictionary<string, object>)) return null;
            DeliveryPromise p = new DeliveryPromise();
            p.Day = JsonText.Str(j, "day").Trim();
            DateTime d;
            if (!DeliveryPromises.TryDay(p.Day, out d)) return null;
            p.Zone = OrderInfo.Cut(JsonText.Str(j, "tz"), 64);
            p.By = OrderInfo.Cut(JsonText.Str(j, "by"), 80);
            p.SetAt = OrderInfo.Cut(JsonText.Str(j, "set_at"), 40);

            // The time (start) and its instant — both or neither.
            int start, end;
            string t0 = JsonText.Str(j, "time").Trim(), u0 = JsonText.Str(j, "utc").Trim();
            DateTimeOffset u0e;
            // The start time is only kept when its UTC instant also reads back. Otherwise the
            // promise shrinks to a day only, instead of keeping a time with no instant.
            if (!DeliveryPromises.TryHm(t0, out start) || !DeliveryPromises.TryUtc(u0, out u0e))
                return p;                                                // Day still says WHEN
            p.Time = t0;
            p.Utc = u0;
            p.Off = OrderInfo.Cut(JsonText.Str(j, "off"), 8);
            // Repeated is only read once a time is present, so a day-only promise never comes back
            // as repeating.
            p.Repeated = JsonText.Bool(j, "rep");

            // The window, together or not at all: an end time and its instant, both later
            // than the start.
            string t1 = JsonText.Str(j, "until").Trim(), u1 = JsonText.Str(j, "until_utc").Trim();
            DateTimeOffset u1e;
            if (DeliveryPromises.TryHm(t1, out end) && DeliveryPromises.TryUtc(u1, out u1e))
            {
                // A window whose end is not later than its start, in both clock time and instant,
                // is dropped, and the promise keeps the single start time.
                if (end > start && u1e > u0e)                // a window must run forward
                {
                    p.Until = t1;
                    p.UntilUtc = u1;
                    p.UntilOff = OrderInfo.Cut(JsonText.Str(j, "until_off"), 8);
                }
            }
            return p;
        }
    }

    // One change of a promise: when, by whom, and the printed label before and after.
    public sealed class PromiseChange
    {
        public string At = "";
        public string By = "";
        public string From = "";       // printed label before
        public string To = "";         // printed label after

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("at", At).Set("by", By).Set("from", From).Set("to", To);
        }

        public static PromiseChange FromJson(object j)
        {
            if (!(j is System.Collections.Generic.IDictionary<string, object>)) return null;
            return new PromiseChange {
                At = OrderInfo.Cut(JsonText.Str(j, "at"), 40),
                By = OrderInfo.Cut(JsonText.Str(j, "by"), 80),
                From = OrderInfo.Cut(JsonText.Str(j, "from"), 60),
                To = OrderInfo.Cut(JsonText.Str(j, "to"), 60)
            };
        }
    }

    // The numbers for one channel, one driver or one area over a period. A reversal subtracts.
    public static class DeliveryMath
    {
        // The key a sale is settled under.
        public static string Key(Sale s)
        {
            return s != null ? s.DisplayNo : "";
        }

        // Which channel a sale belongs to; a sale without one counts as "counter".
        public static string ChannelOf(Sale s)
        {
            return (s != null && s.Order != null && s.Order.Channel.Length > 0)
                ? s.Order.Channel : "counter";
        }

        public static long CommissionMinor(Sale s)
        {
            if (s == null || s.Order == null || s.Order.Commission == 0) return 0;
            // The commission is worked out on the total in minor units and then rounded half away
            // from zero. For example, a total of 12.345 at 17.5% gives 1234 * 17.5 / 100 = 215.95,
            // which becomes 216 if ToMinor gives 1234.
            return (long)Math.Round(Money.ToMinor(s.Total) * s.Order.Commission / 100m, MidpointRounding.AwayFromZero);
        }

        public static long FeeMinor(Sale s)
        {
            if (s == null || s.Order == null || s.Order.Fee == 0) return 0;
            long m = Money.ToMinor(s.Order.Fee);
            // A VOID takes the fee back out, and a RETURN leaves the fee in place (0 change),
            // since the delivery still happened.
            return s.Kind == "VOID" ? -m : (s.Kind == "RETURN" ? 0 : m);
        }

        // What a driver must hand back: the cash part of a sale with a driver. App-collected
        // orders and returns carry none.
        public static decimal DriverCash(Sale s)
        {
            return (s != null && s.Order != null && s.Order.HasDriver && !s.Order.AppCollects
                    && s.Kind != "RETURN") ? s.CashPart : 0m;
        }

        // Every row is computed from the sales given, not from a subtotal stored at the time,
        // so a late void moves the day's line too.
        private static DeliveryRow Row(Dictionary<string, DeliveryRow> rows, List<DeliveryRow> order, string key)
        {
            DeliveryRow r;
            if (!rows.TryGetValue(key, out r)) { r = new DeliveryRow { Key = key }; rows[key] = r; order.Add(r); }
            return r;
        }

        private static void Add(DeliveryRow r, Sale s)
        {
            // Returns keep the order count unchanged but still add their Total to Sales, so money
            // and count can differ on days with returns.
            r.Orders += s.Kind == "VOID" ? -1 : (s.Kind == "RETURN" ? 0 : 1);
            r.Sales += Money.ToMinor(s.Total);
            r.Commission += CommissionMinor(s);
            r.Fees += FeeMinor(s);
            r.Cash += Money.ToMinor(DriverCash(s));
            // Collected is the part the channel took from the customer. It is kept separately so
            // it can be set against Commission when settling with the app.
            if (s.Order != null && s.Order.AppCollects) r.Collected += Money.ToMinor(s.Total);
        }

        /// <summary>One row per channel, known ones in the given order first, then anything a
        /// sale points at that the list doesn't know — their money still has to appear
        /// somewhere.</summary>
        public static List<DeliveryRow> ByChannel(IEnumerable<Sale> sales, List<OrderChannel> channels, string locale)
        {
            Dictionary<string, DeliveryRow> rows = new Dictionary<string, DeliveryRow>(StringComparer.Ordinal);
            List<DeliveryRow> order = new List<DeliveryRow>();
            foreach (Sale s in sales) if (s != null) Add(Row(rows, order, ChannelOf(s)), s);
            List<DeliveryRow> shaped = new List<DeliveryRow>();
            if (channels != null)
                foreach (OrderChannel c in channels)
                {
                    DeliveryRow r;
                    // Listed channels take their display name and their position from the channel
                    // list. Channels with no sales in the period produce no row.
                    if (rows.TryGetValue(c.Code, out r)) { r.Name = c.Shown(locale); shaped.Add(r); }
                }
            foreach (DeliveryRow r in order)
                if (!shaped.Contains(r)) { if (r.Name.Length == 0) r.Name = r.Key; shaped.Add(r); }
            return shaped;
        }

        public static List<DeliveryRow> ByType(IEnumerable<Sale> sales)
        {
            Dictionary<string, DeliveryRow> rows = new Dictionary<string, DeliveryRow>(StringComparer.Ordinal);
            List<DeliveryRow> order = new List<DeliveryRow>();
            foreach (Sale s in sales) if (s != null) Add(Row(rows, order, OrderTypes.Of(s)), s);
            List<DeliveryRow> shaped = new List<DeliveryRow>();
            foreach (string t in OrderTypes.All) { DeliveryRow r; if (rows.TryGetValue(t, out r)) shaped.Add(r); }
            DeliveryRow plain;
            // Counter sales with no order record and no table come last, under the empty key.
            if (rows.TryGetValue("", out plain)) shaped.Add(plain);
            return shaped;
        }

        public static DeliveryRow Total(List<DeliveryRow> rows)
        {
            DeliveryRow t = new DeliveryRow { Key = "*" };
            foreach (DeliveryRow r in rows) { t.Orders += r.Orders; t.Sales += r.Sales; t.Commission += r.Commission; t.Fees += r.Fees; t.Cash += r.Cash; t.Collected += r.Collected; }
            return t;
        }

        // Which delivery sales already reached a settlement anywhere in the given history.
        public static HashSet<string> SettledKeys(IEnumerable<DriverSettlement> settlements)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            if (settlements != null)
                foreach (DriverSettlement s in settlements) foreach (string k in s.Receipts) ids.Add(k);
            return ids;
        }

        // One row per driver over the whole history given: what they should be holding, what
        // they have returned, and what is still outstanding.
        public static List<DriverRow> Drivers(IEnumerable<Sale> sales, IEnumerable<DriverSettlement> settlements,
                                              List<Driver> drivers)
        {
            HashSet<string> settled = SettledKeys(settlements);
            HashSet<string> voidedKeys = new HashSet<string>(StringComparer.Ordinal);
            List<Sale> all = new List<Sale>();
            foreach (Sale s in sales) { if (s == null) continue; all.Add(s); if (s.Kind == "VOID") voidedKeys.Add(Key(s)); }

            Dictionary<string, DriverRow> rows = new Dictionary<string, DriverRow>(StringComparer.Ordinal);
            List<DriverRow> order = new List<DriverRow>();
            Func<string, string, DriverRow> row = (id, name) => {
                // Drivers without an id are grouped by name under an "n:" prefix, so a name can
                // never collide with a real id. Settlements with the same name land on the same
                // row.
                string k = id.Length > 0 ? id : "n:" + name;
                DriverRow r;
                if (!rows.TryGetValue(k, out r)) { r = new DriverRow { DriverId = id, Name = name }; Driver found = Driver.Find(drivers, id); if (found != null) r.Name = found.Name; rows[k] = r; order.Add(r); }
                return r;
            };
            foreach (Sale s in all)
            {
                if (s.Order == null || !s.Order.HasDriver || s.Kind == "RETURN") continue;
                DriverRow r = row(s.Order.DriverId, s.Order.DriverName);
                // A VOID counts -1 and its Sales/Cash are added as recorded. The void row's own
                // Total is expected to carry the sign, which cancels the original.
                r.Orders += s.Kind == "VOID" ? -1 : 1;
                r.Sales += Money.ToMinor(s.Total);
                r.Fees += FeeMinor(s);
                long cash = Money.ToMinor(DriverCash(s));
                r.Cash += cash;
                // Only original SALE rows build up an outstanding balance. A sale that is already
                // in a settlement's receipts, or has a VOID anywhere in the history, is skipped,
                // so its cash is never asked for twice or for an order that was cancelled.
                if (s.Kind == "SALE" && cash != 0 && !settled.Contains(Key(s)) && !voidedKeys.Contains(Key(s))) { r.Outstanding += cash; r.Unsettled.Add(s); }
            }
            if (settlements != null)
                foreach (DriverSettlement s in settlements)
                {
                    DriverRow r = row(s.DriverId, s.DriverName);
                    r.Settled += Money.ToMinor(s.Collected);
                    r.Variance += Money.ToMinor(s.Variance);
                }
            return order;
        }

        // The settlement itself: all unsettled cash the driver took is gathered up, together
        // with the float and the counted amount.
        public static DriverSettlement Settle(DriverRow r, decimal floatAmount, decimal counted, string cashier, string note, DateTimeOffset now)
        {
            DriverSettlement s = new DriverSettlement { Id = Ids.New(), DriverId = r.DriverId, DriverName = r.Name, Cashier = cashier ?? "", Note = OrderInfo.Cut(note, 200), Float = floatAmount, Counted = counted };
            // Collected is worked out again from each unsettled sale rather than taken from
            // r.Outstanding. Every receipt key is recorded so that SettledKeys excludes these
            // sales from later outstanding totals.
            foreach (Sale u in r.Unsettled) { s.Collected += DriverCash(u); s.Receipts.Add(Key(u)); }
            s.Orders = s.Receipts.Count;
            // Time keeps the wall-clock part of now and drops the offset. Shift compares it with
            // from/to, so those must be given in the same clock.
            s.Time = now.DateTime;
            s.At = Stamps.Iso(now);
            return s;
        }

        // Driver cash taken within a shift and what drivers handed in during it. A void of a
        // sale settled before the shift does not count.
        public static void Shift(IEnumerable<Sale> salesInWindow, IEnumerable<DriverSettlement> allSettlements,
                                 DateTime from, DateTime to, out decimal driverCash, out decimal driverIn)
        {
            driverCash = 0m;
            driverIn = 0m;
            HashSet<string> settledBefore = new HashSet<string>(StringComparer.Ordinal);
            if (allSettlements != null)
                foreach (DriverSettlement s in allSettlements)
                {
                    // Settlements timed inside [from, to] count as handed in during the shift.
                    // Those before the shift only mark their receipts as settled. Those after the
                    // shift are ignored completely.
                    if (s.Time >= from) { if (s.Time <= to) driverIn += s.Counted; }
                    else foreach (string k in s.Receipts) settledBefore.Add(k);
                }
            if (salesInWindow != null)
                foreach (Sale s in salesInWindow)
                {
                    decimal cash = DriverCash(s);
                    if (cash == 0) continue;
                    // A void of a sale settled before the shift is skipped. That cash was already
                    // balanced against a settlement, so subtracting it again would count the
                    // reversal twice.
                    if (s.Kind != "VOID" || !settledBefore.Contains(Key(s))) driverCash += cash;
                }
        }

        /// <summary>How long an order has been placed. 0 when At is not an ISO time, so the
        /// caller can say "recorded" instead of inventing an elapsed number. Never negative.</summary>
        public static int MinutesSince(OrderInfo o, DateTimeOffset now)
        {
            DateTimeOffset t;
            if (o == null || !Stamps.TryParseIso(o.At, out t)) return 0;
            double m = (now - t).TotalMinutes;
            // A future At, caused by clock skew, reads as 0 rather than a negative number. Partial
            // minutes are floored, so 4.9 minutes shows as 4.
            return m <= 0 ? 0 : (int)Math.Floor(m);
        }

        /// <summary>Type and channel as one text (e.g. "Delivery · FoodPanda #4410").</summary>
        public static string TypeAndChannel(OrderInfo o, List<OrderChannel> channels, string locale)
        {
            if (o == null) return "";
            StringBuilder b = new StringBuilder();
            if (o.Type.Length > 0) b.Append(L.GetIn("dlv_type_" + o.Type, locale) ?? o.Type);
            OrderChannel c = OrderChannels.Find(channels, o.Channel);
            // "counter" is the default channel from ChannelOf and is not shown, and the external
            // id is only printed next to a real channel.
            if (o.Channel.Length > 0 && o.Channel != "counter")
            {
                if (b.Length > 0) b.Append(" · ");
                b.Append(c != null ? c.Shown(locale) : o.Channel);
                if (o.Ext.Length > 0) b.Append(" #").Append(o.Ext);
            }
            return b.ToString();
        }

        public static bool BelowMinimum(decimal goods, DeliveryArea area, decimal shopMinimum)
        {
            // A positive area minimum replaces the shop minimum, even when it is lower. A minimum
            // of 0 or less means there is no minimum.
            decimal min = (area != null && area.Min > 0) ? area.Min : shopMinimum;
            return min > 0 && goods < min;
        }
    }
}
