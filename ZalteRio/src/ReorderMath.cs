using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The reorder suggestion, without the page.
    ///
    /// The history is aggregated here into per-day use, the per-day use is
    /// turned into a weekly shape, and the order is a pure function of those
    /// and the stock on hand.
    ///
    /// Only moves whose kind is a use count towards the rate: a sale, a void,
    /// a return, and a prepare that took stock out. Everything else moves the
    /// count but is not a use.
    ///
    /// OUT-OF-STOCK DAYS ARE NOT ZERO USE. They are excluded from both the
    /// used total and the counted days.
    /// </summary>
    public static class ReorderMath
    {
        /// <summary>Fewest counted days the rate is divided by.</summary>
        public const int MinDays = 3;
        /// <summary>Counted days a pattern needs before it replaces the rate.</summary>
        public const int PatternDays = 14;

        /// <summary>
        /// Does this movement kind count as a use? A sale, a void, a return,
        /// and a prepare that took stock out.
        /// </summary>
        public static bool Consumes(string kind, decimal delta)
        {
            // Sale, void and return count whatever the sign of the delta; a prepare counts only
            // when it took stock out.
            if (kind == "sale" || kind == "void" || kind == "return") return true;
            if (kind == "prepare" && delta < 0m) return true;
            return false;
        }

        /// <summary>
        /// Rebuild the per-day story from the movements: the use on each day,
        /// the last day with a sale, and - for tracked products with a current
        /// count - the closed days the count was at or below zero with no use,
        /// walking back from today's count.
        /// </summary>
        public static Dictionary<string, RstHistory> History(
            IEnumerable<RstMove> moves, IDictionary<string, decimal> stockNow,
            ICollection<string> tracked, DateTime from, DateTime today)
        {
            var h = new Dictionary<string, RstHistory>(StringComparer.Ordinal);
            // The net each day moved the count, per product.
            var net = new Dictionary<string, Dictionary<DateTime, decimal>>(StringComparer.Ordinal);
            // Days are compared by date alone, so times of day are dropped from both bounds before
            // any move is placed.
            from = from.Date;
            today = today.Date;

            if (moves != null)
                foreach (RstMove m in moves)
                {
                    // A move with no product, or dated before the window, is dropped from both the
                    // use and the daily net.
                    if (string.IsNullOrEmpty(m.Pid) || m.Day < from) continue;
                    RstHistory r = Of(h, m.Pid);
                    Dictionary<DateTime, decimal> daily;
                    if (!net.TryGetValue(m.Pid, out daily))
                        net[m.Pid] = daily = new Dictionary<DateTime, decimal>();
                    decimal sum; daily.TryGetValue(m.Day, out sum);
                    // The net keeps every move, use or not, because the walk back must undo the
                    // whole change of each day.
                    daily[m.Day] = sum + m.Delta;
                    if (Consumes(m.Kind, m.Delta))
                    {
                        decimal used; r.Used.TryGetValue(m.Day, out used);
                        // Use is the negated delta: a sale of -3 adds 3, while a positive delta on
                        // a return or void takes use away.
                        r.Used[m.Day] = used - m.Delta;
                    }
                    if (m.Kind == "sale" && m.Delta < 0m && m.Day > r.LastSale) r.LastSale = m.Day;
                }
            // A day whose returns outweighed its sales ends with negative use, which is clamped to
            // zero here, after every move of the day has been summed.
            foreach (KeyValuePair<string, RstHistory> e in h)
                foreach (DateTime d in new List<DateTime>(e.Value.Used.Keys))
                    if (e.Value.Used[d] < 0m) e.Value.Used[d] = 0m;

            // WALK THE DAYS BACK from today's count: each day's net is undone
            // to find the level the day started at.
            if (stockNow != null && tracked != null)
                foreach (string pid in tracked)
                {
                    decimal now;
                    if (!stockNow.TryGetValue(pid, out now)) continue;
                    RstHistory r = Of(h, pid);
                    Dictionary<DateTime, decimal> daily;
                    net.TryGetValue(pid, out daily);
                    decimal level = now;
                    DateTime inPeriod = DateTime.MinValue;
                    // Walking back, the level after undoing a day's net is where that day began.
                    // For example, with 5 now and a net of +5 today, the day began at 0.
                    for (DateTime d = today; d >= from; d = d.AddDays(-1))
                    {
                        decimal net0 = 0m;
                        if (daily != null) daily.TryGetValue(d, out net0);
                        decimal start = level;
                        level -= net0;
                        // Only a closed day can count as out of stock.
                        bool closed = d < today;
                        // Today is still open and can never be marked out, even with no stock.
                        if (closed && level <= 0m && r.UsedOn(d) <= 0m) r.OutDays.Add(d);
                        // The latest day that began at or below zero after ending above it is
                        // taken as the arrival. A later day that begins above zero clears it
                        // again.
                        if (level <= 0m && start > 0m)
                            inPeriod = d;
                        else if (level > 0m)
                            inPeriod = DateTime.MinValue;
                    }
                    // An arrival is kept only when the walk ends at or below zero, so stock
                    // already held at the start of the window has no arrival in it.
                    r.Arrived = level <= 0m ? inPeriod : DateTime.MinValue;
                }

            return h;
        }

        private static RstHistory Of(Dictionary<string, RstHistory> h, string pid)
        {
            RstHistory r;
            if (!h.TryGetValue(pid, out r)) h[pid] = r = new RstHistory();
            return r;
        }

        /// <summary>
        /// Per-day use from a product's history, and the weekly shape: what
        /// each weekday takes relative to the rate.
        /// </summary>
        public static RstRate Rate(RstHistory h, DateTime today, int window)
        {
            var r = new RstRate();
            r.Window = window;
            if (h == null) return r;
            today = today.Date;
            decimal[] sum = new decimal[7];
            int[] n = new int[7];
            // Today is never counted, so the window covers the `window` whole days before it.
            for (int i = 1; i <= window; i++)
            {
                DateTime d = today.AddDays(-i);
                // Out-of-stock days count towards Out only, and add to neither Days nor Used.
                if (h.OutDays.Contains(d)) { r.Out++; continue; }
                decimal u = h.UsedOn(d);
                r.Days++; r.Used += u;
                sum[(int)d.DayOfWeek] += u; n[(int)d.DayOfWeek]++;
            }
            if (r.Days == 0) return r;

            // The average is taken over the counted days, but never fewer
            // than three, so one busy day is not the whole rate.
            r.PerDay = r.Used / Math.Max(r.Days, MinDays);
            r.Short = r.Days < PatternDays;
            if (!r.Short && r.PerDay > 0m)
            {
                // Each weekday's index is pulled towards 1.0 by two virtual
                // days and clamped between 0.25 and 3.
                decimal mean = 0m;
                for (int w = 0; w < 7; w++)
                {
                    // A weekday with no counted days starts at the neutral index 1.
                    decimal raw = n[w] > 0 ? (sum[w] / n[w]) / r.PerDay : 1m;
                    // This is shrinkage towards 1: a weekday seen twice at a raw index of 2.0
                    // gives (2*2 + 2) / 4 = 1.5.
                    decimal k = (n[w] * raw + 2m) / (n[w] + 2m);
                    r.Week[w] = Math.Max(0.25m, Math.Min(3m, k));
                    mean += r.Week[w];
                }
                // NORMALISED, so the rate stays the per-day mean the rest of
                // the order is built on.
                mean /= 7;
                decimal top = 0m;
                for (int w = 0; w < 7; w++)
                {
                    // After this step the seven indexes average exactly 1, so a week of forecast
                    // equals seven days at the rate.
                    r.Week[w] /= mean;
                    // The earlier weekday is the first when days tie.
                    if (r.Week[w] > top) { top = r.Week[w]; r.Busiest = w; }
                }
                r.HasPattern = true;
                // No weekday stands out enough to call it the busiest.
                if (top < 1.30m) r.Busiest = -1;
            }
            return r;
        }

        /// <summary>
        /// Units a product takes over `days` starting at a day: each day at
        /// the rate times that weekday's index, a part day pro rata.
        /// </summary>
        public static decimal Forecast(RstRate r, DateTime start, decimal days)
        {
            if (r == null || r.PerDay <= 0m || days <= 0m) return 0m;
            decimal s = 0m;
            int whole = (int)Math.Floor(days);
            for (int i = 0; i < whole; i++)
                s += r.PerDay * r.Week[(int)start.AddDays(i).DayOfWeek];
            decimal rest = days - whole;
            if (rest > 0m)
                s += rest * r.PerDay * r.Week[(int)start.AddDays(whole).DayOfWeek];
            return s;
        }

        /// <summary>
        /// One product's suggested order, or nothing. `onOrder` is added to
        /// the stock to give the position, so what is already ordered is not
        /// ordered again.
        /// </summary>
        public static RstLine Suggest(Product p, RstRate r, RstParams prm, decimal onOrder, DateTime today)
        {
            var l = new RstLine();
            l.Pid = p.Id;
            l.Name = p.Name ?? "";
            l.Category = p.Category ?? "";
            l.Unit = p.Unit ?? "";
            l.Barcode = p.Barcode ?? "";
            l.Cost = p.Cost;
            l.Weighed = p.ByWeight;

            l.Stock = p.Stock;
            l.OnOrder = Math.Max(0m, onOrder);
            l.Position = l.Stock + l.OnOrder;
            l.Rate = r.PerDay;
            l.CountedDays = r.Days;
            l.OutDays = r.Out;
            l.Short = r.Short;
            l.Busiest = r.Busiest;

            l.Lead = prm.Lead;
            // A cycle of zero or less is treated as one day.
            l.Cycle = Math.Max(1, prm.Cycle);
            // The cover is never shorter than the cycle.
            l.Cover = Math.Max(prm.Cover, l.Cycle);
            l.Life = prm.Life;
            l.Moq = prm.Moq;
            l.Pack = prm.Pack;

            // The value -1 marks no rate, so no days-left figure can be given.
            l.DaysLeft = r.PerDay > 0m ? Math.Max(0m, l.Stock) / r.PerDay : -1m;

            today = today.Date;

            // The safety stock is the rate times the safety days.
            decimal buffer = r.PerDay * prm.Safety;

            // No use: only a product never counted, with a par level above
            // its position, is ordered - up to the par.
            if (r.PerDay <= 0m)
            {
                if (r.Days == 0 && p.Par > 0m && l.Position < p.Par)
                {
                    l.NewItem = true;
                    l.Need = true;
                    Fill(l, p.Par - l.Position, prm, -1m);
                }
                return l;
            }

            // The trigger looks only to the next chance to order, lead plus cycle. The quantity
            // below looks to lead plus cover, which is at least as long.
            decimal calls = Forecast(r, today, l.Lead + l.Cycle) + buffer;
            l.Need = l.Position < calls;
            if (!l.Need) return l;

            // Subtracting the position, which includes the stock on order, means what is already
            // ordered is not ordered again.
            decimal qty = Forecast(r, today, l.Lead + l.Cover) + buffer - l.Position;

            // The caps replace the quantity with what will fit, and stand
            // still when they do nothing.
            decimal cap = -1m;
            if (prm.Max > 0m)
            {
                decimal room = Math.Max(0m, prm.Max - l.Position);
                if (room < qty) { cap = room; l.CapShelf = true; }
            }
            if (prm.Life > 0)
            {
                // A negative position is no extra life.
                decimal held = Math.Max(l.Lead, Math.Max(0m, l.Position) / r.PerDay);
                // For example, with a rate of 2, lead 2, life 10 and a position of 8 (held = 4),
                // the cap is 2 * (2 + 10 - 4) = 16 units.
                decimal ok = Math.Max(0m, r.PerDay * (l.Lead + prm.Life - held));
                if (ok < Math.Min(qty, cap < 0m ? decimal.MaxValue : cap))
                {
                    cap = ok;
                    l.CapLife = true;
                    // The life cap only replaces the shelf cap when it is tighter, so one flag at
                    // most is set.
                    l.CapShelf = false;
                }
            }

            Fill(l, qty, prm, cap);
            return l;
        }

        /// <summary>
        /// The quantity in units, rounded up to whole packs (or to the gram
        /// when weighed, or to whole units) and rounded down to the cap when
        /// one is set, then grown to the minimum order quantity where the cap
        /// allows.
        /// </summary>
        private static void Fill(RstLine l, decimal want, RstParams prm, decimal cap)
        {
            if (want <= 0m) { l.Qty = 0m; return; }
            bool capped = cap >= 0m;
            // A cap of -1 means uncapped. A cap of 0 is a real cap and allows nothing.
            if (capped) l.CapQty = cap;
            decimal pack = prm.Pack > 0 ? prm.Pack : 0m;
            // The limit the rounding may not pass, when capped.
            decimal ceiling = capped ? cap : -1m;

            decimal q;
            if (pack > 0)
            {
                int packs = (int)Math.Ceiling(want / pack);
                // Never round up past the ceiling.
                if (capped && packs * pack > ceiling)
                    packs = (int)Math.Floor(ceiling / pack);
                l.Packs = Math.Max(0, packs);
                q = l.Packs * pack;
            }
            else
            {
                // A weighed product steps by the thousandth, not by one.
                q = l.Weighed ? Math.Ceiling(want * 1000) / 1000 : Math.Ceiling(want);
                if (capped && q > ceiling)
                    q = l.Weighed ? Math.Floor(ceiling * 1000) / 1000 : Math.Floor(ceiling);
            }

            // A line below the minimum quantity is grown to it, in whole
            // packs; where the cap will not take that, the line keeps its
            // quantity and is flagged short of the minimum.
            if (q > 0m && prm.Moq > 0m && q < prm.Moq)
            {
                decimal grow = pack > 0 ? Math.Ceiling(prm.Moq / pack) * pack : prm.Moq;
                // For example, with a minimum of 10 and packs of 4, the line grows to 3 packs, or
                // 12 units.
                if (!capped || grow <= ceiling) { q = grow; if (pack > 0) l.Packs = (int)(grow / pack); }
                else l.MoqShort = true;
            }
            l.Qty = Math.Max(0m, q);
        }

        /// <summary>
        /// Set a line's quantity from the operator's edit; the packs follow
        /// as the quantity rounded up to whole packs, or 0 without a pack.
        /// </summary>
        public static void SetQty(RstLine l, decimal qty)
        {
            l.Qty = Math.Max(0m, qty);
            // The pack count rounds up, so an edited 5 with packs of 4 shows as 2 packs.
            l.Packs = l.Pack > 0 && l.Qty > 0m ? (int)Math.Ceiling(l.Qty / l.Pack) : 0;
        }

        /// <summary>
        /// A-B-C by each product's share of the revenue, accumulated from the
        /// biggest seller: A is the first 80% of it, B to 95%, the rest C.
        /// Products with no revenue are C. Ties are resolved by id so the same
        /// input always gets the same letter.
        /// </summary>
        public static Dictionary<string, char> Abc(IDictionary<string, decimal> revenue)
        {
            var c = new Dictionary<string, char>(StringComparer.Ordinal);
            if (revenue == null) return c;
            var rank = new List<KeyValuePair<string, decimal>>();
            decimal total = 0m;
            foreach (KeyValuePair<string, decimal> kv in revenue)
                if (kv.Value > 0m) { rank.Add(kv); total += kv.Value; }
                else c[kv.Key] = 'C';
            rank.Sort(delegate(KeyValuePair<string, decimal> a, KeyValuePair<string, decimal> b)
            {
                // Sorted by value descending. The id comparison makes the order total, so the sort
                // is stable across runs.
                int d = b.Value.CompareTo(a.Value);
                return d != 0 ? d : string.CompareOrdinal(a.Key, b.Key);
            });
            decimal run = 0m;
            bool first = true;
            foreach (KeyValuePair<string, decimal> kv in rank)
            {
                run += kv.Value;
                decimal share = total > 0m ? run / total : 1m;
                // The first product is always A.
                c[kv.Key] = first || share <= 0.80m ? 'A' : share <= 0.95m ? 'B' : 'C';
                first = false;
            }
            return c;
        }

        /// <summary>
        /// The order lines are listed in: an empty position first, then
        /// fewest days of cover (no figure last), then the A-B-C class, then
        /// the larger value, then the id, so the same input always draws the
        /// same list.
        /// </summary>
        public static int Urgency(RstLine a, RstLine b)
        {
            bool ae = a.Position <= 0m, be = b.Position <= 0m;
            if (ae != be) return ae ? -1 : 1;
            // A negative cover means no figure, and is sorted after every real one.
            decimal da = a.DaysCovered < 0m ? decimal.MaxValue : a.DaysCovered;
            decimal db = b.DaysCovered < 0m ? decimal.MaxValue : b.DaysCovered;
            int c = da.CompareTo(db);
            if (c != 0) return c;
            // Abc is a char, so 'A' sorts before 'B' and 'B' before 'C', with the most important
            // class first.
            c = a.Abc.CompareTo(b.Abc);
            if (c != 0) return c;
            // The larger value is more urgent, so b is compared to a.
            c = b.Value.CompareTo(a.Value);
            if (c != 0) return c;
            return string.CompareOrdinal(a.Pid, b.Pid);
        }

        /// <summary>
        /// Shrink lines until their cost fits the budget, starting from the
        /// bottom of the urgency order; a line cut below its minimum quantity
        /// is cut to nothing. True when anything was cut.
        /// </summary>
        public static bool Trim(List<RstLine> lines, decimal budget)
        {
            if (lines == null || budget <= 0m) return false;
            decimal total = 0m;
            foreach (RstLine l in lines) total += l.Value;
            if (total <= budget) return false;

            var keep = new List<RstLine>(lines);
            keep.Sort(Urgency);
            bool any = false;
            // The least urgent lines are cut first, and cutting stops as soon as the total fits.
            for (int i = keep.Count - 1; i >= 0 && total > budget; i--)
            {
                RstLine l = keep[i];
                if (l.Qty <= 0m || l.Cost <= 0m) continue;
                decimal step = l.Pack > 0 ? l.Pack : (l.Weighed ? 0.001m : 1m);
                // This is the number of steps needed to cover the overshoot, rounded up. For
                // example, an overshoot of 25 at a cost of 10 per step needs 3 steps.
                decimal units = Math.Ceiling((total - budget) / (l.Cost * step));
                decimal q = Math.Max(0m, l.Qty - units * step);
                // A line cut below its minimum quantity could not be ordered, so it is dropped to
                // zero.
                if (q > 0m && l.Moq > 0m && q < l.Moq) q = 0m;
                // The total is corrected by the line's value before and after the cut, rather than
                // recomputed.
                total -= l.Value;
                SetQty(l, q);
                total += l.Value;
                l.Trimmed = true;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Dead stock: active, tracked, on the shelf now, not arrived in the
        /// window, and nothing used on any day of it. Largest value first.
        /// </summary>
        public static List<RstDead> Dead(IEnumerable<Product> products,
            IDictionary<string, RstHistory> history, DateTime today, int days)
        {
            var r = new List<RstDead>();
            DateTime since = today.Date.AddDays(-days);
            if (products != null)
                foreach (Product p in products)
                {
                    if (p == null || !p.Active || !p.Tracked || p.Stock <= 0m) continue;
                    RstHistory h; history.TryGetValue(p.Id, out h);
                    // Stock that arrived within the window is too new to call dead.
                    if (h != null && h.Arrived >= since) continue;
                    bool used = false;
                    if (h != null)
                        foreach (KeyValuePair<DateTime, decimal> u in h.Used)
                            if (u.Key >= since && u.Value > 0m) { used = true; break; }
                    if (used) continue;
                    var d = new RstDead();
                    d.Pid = p.Id; d.Name = p.Name ?? ""; d.Category = p.Category ?? "";
                    d.Stock = p.Stock; d.Cost = p.Cost; d.LastSale = h != null ? h.LastSale : DateTime.MinValue;
                    r.Add(d);
                }
            r.Sort(delegate(RstDead a, RstDead b)
            {
                int c = b.Value.CompareTo(a.Value);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });
            return r;
        }

        /// <summary>
        /// The A lines with a use and cover at or under the lead time plus
        /// one day, in urgency order, at most `max` of them.
        /// </summary>
        public static List<RstLine> AtRisk(IEnumerable<RstLine> lines, int max)
        {
            var r = new List<RstLine>();
            foreach (RstLine l in lines)
                if (l.Abc == 'A' && l.Rate > 0m && l.DaysCovered <= l.Lead + 1) r.Add(l);
            r.Sort(Urgency);
            if (r.Count > max) r.RemoveRange(max, r.Count - max);
            return r;
        }

        /// <summary>
        /// The supplier each product was delivered by most often in the window,
        /// most recent delivery breaking ties, then the supplier id - the
        /// fallback for a product with no supplier of its own.
        /// </summary>
        public static Dictionary<string, string> UsualSuppliers(IEnumerable<RstDelivery> deliveries,
            DateTime today, int days)
        {
            var count = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            var last = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            DateTime since = today.Date.AddDays(-days);
            if (deliveries != null)
                foreach (RstDelivery d in deliveries)
                {
                    if (string.IsNullOrEmpty(d.Pid) || string.IsNullOrEmpty(d.SupplierId) || d.Time < since) continue;
                    Dictionary<string, int> c;
                    if (!count.TryGetValue(d.Pid, out c)) count[d.Pid] = c = new Dictionary<string, int>(StringComparer.Ordinal);
                    int n; c.TryGetValue(d.SupplierId, out n);
                    c[d.SupplierId] = n + 1;
                    string pair = d.Pid + "\u001F" + d.SupplierId;
                    DateTime t;
                    if (!last.TryGetValue(pair, out t) || d.Time > t) last[pair] = d.Time;
                }
            var r = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Dictionary<string, int>> product in count)
            {
                string best = ""; int bn = 0; DateTime bt = DateTime.MinValue;
                foreach (KeyValuePair<string, int> c in product.Value)
                {
                    DateTime t = last[product.Key + "\u001F" + c.Key];
                    // Most deliveries win first, then the latest delivery, then the smaller
                    // supplier id.
                    if (c.Value > bn || (c.Value == bn && (t > bt || (t == bt && string.CompareOrdinal(c.Key, best) < 0))))
                    { best = c.Key; bn = c.Value; bt = t; }
                }
                r[product.Key] = best;
            }
            return r;
        }

        /// <summary>
        /// Shelf life, as the typical distance in days between receipt and
        /// expiry in the product's lots. Zero without a usable expiry date.
        /// </summary>
        public static int ShelfLife(IEnumerable<Lot> lotsOfProduct)
        {
            // The MEDIAN, not the mean, so one odd lot does not move it.
            var days = new List<int>();
            if (lotsOfProduct != null)
                foreach (Lot l in lotsOfProduct)
                    if (l.HasExpiry && l.Time > DateTime.MinValue)
                    {
                        // Lots with no receipt time are skipped. So are lots that expire on or
                        // before the receipt date.
                        int d = (int)(l.Expiry.Date - l.Time.Date).TotalDays;
                        if (d > 0) days.Add(d);
                    }
            if (days.Count == 0) return 0;
            days.Sort();
            // With an even count this takes the upper of the two middle values.
            return days[days.Count / 2];
        }

        /// <summary>
        /// Stock already ordered and not yet received, per product: the
        /// outstanding quantity of every open purchase order line.
        /// </summary>
        public static Dictionary<string, decimal> OnOrder(IEnumerable<PurchaseOrder> orders)
        {
            var r = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (KeyValuePair<PurchaseOrder, PoLine> lo in PurchaseOrders.Outstanding(orders))
            {
                decimal q; r.TryGetValue(lo.Value.ProductId, out q);
                r[lo.Value.ProductId] = q + lo.Value.Outstanding;
            }
            return r;
        }

        /// <summary>
        /// The rule deciding which products a round is worked out over:
        /// active, tracked, and not the parent of another product.
        /// </summary>
        public static bool Considered(Product p, System.Collections.Generic.ICollection<string> masters)
        {
            return p != null && p.Active && p.Tracked && (masters == null || !masters.Contains(p.Id));
        }

        /// <summary>
        /// The whole supplier round: every product's suggestion grouped by
        /// who it is ordered from, with the report's own lists.
        ///
        /// A product's supplier is its own one when that supplier is known;
        /// otherwise the one it was usually delivered by; otherwise none.
        /// </summary>
        public static RstPlan Plan(RstInput x)
        {
            var plan = new RstPlan();
            DateTime today = x.Today.Date;
            plan.Today = today;
            RstSettings set = x.Settings ?? new RstSettings();

            // Products that are the parent of another product are not ordered.
            var masters = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // A product named as another's parent is excluded everywhere below, from ranking,
            // ordering and the dead stock list.
            foreach (Product p in x.Products) if (p != null && !Fmt.IsBlank(p.Parent)) masters.Add(p.Parent);

            // The A-B-C ranking is drawn from the considered products only.
            var revenue = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (Product p in x.Products)
                if (Considered(p, masters))
                {
                    // A considered product with no revenue entry gets zero, and so ranks C.
                    decimal r; x.Revenue.TryGetValue(p.Id, out r);
                    revenue[p.Id] = r;
                }
            foreach (KeyValuePair<string, char> kv in Abc(revenue)) plan.Abc[kv.Key] = kv.Value;
            var usual = UsualSuppliers(x.Deliveries, today, 180);
            var supped = new Dictionary<string, Supplier>(StringComparer.Ordinal);
            foreach (Supplier s in x.Suppliers) if (s != null && !Fmt.IsBlank(s.Id)) supped[s.Id] = s;
            var byLot = new Dictionary<string, List<Lot>>(StringComparer.Ordinal);
            foreach (Lot l in x.Lots)
            {
                List<Lot> list;
                if (!byLot.TryGetValue(l.ProductId, out list)) byLot[l.ProductId] = list = new List<Lot>();
                list.Add(l);
            }

            var lines = new List<RstLine>();
            foreach (Product p in x.Products)
            {
                if (!Considered(p, masters)) continue;
                RstHistory h; x.History.TryGetValue(p.Id, out h);
                RstRate rate = Rate(h ?? new RstHistory(), today, set.Window);
                // The product's own supplier stands only while it is a known
                // supplier; otherwise the usual one, when that is known.
                string sup = set.Product(p.Id).Sup; bool inferred = false;
                // A product's own supplier that is not in the supplier list is ignored, just as if
                // none were set.
                if (sup.Length == 0 || !supped.ContainsKey(sup))
                {
                    string u; sup = usual.TryGetValue(p.Id, out u) && supped.ContainsKey(u) ? u : "";
                    inferred = sup.Length > 0;
                }
                RstParams prm = set.ParamsFor(p, sup);
                // A life derived from lots is used only when the settings give none. Shelf life
                // then comes from the product's lots, and stays unset without lots.
                if (prm.Life <= 0 && (p.Expiry > DateTime.MinValue || byLot.ContainsKey(p.Id)))
                {
                    List<Lot> ls; if (byLot.TryGetValue(p.Id, out ls)) prm.Life = ShelfLife(ls);
                }
                decimal onOrder;
                x.OnOrder.TryGetValue(p.Id, out onOrder);
                RstLine l = Suggest(p, rate, prm, onOrder, today);
                char abc; l.Abc = plan.Abc.TryGetValue(p.Id, out abc) ? abc : 'C';
                l.SupplierId = sup; l.Inferred = inferred;
                Supplier s; l.SupplierName = sup.Length > 0 && supped.TryGetValue(sup, out s) ? (s.Name ?? "") : "";
                lines.Add(l);
                // Every line goes into the at-risk candidates, but only needed lines are grouped
                // to be ordered.
                if (!l.Need) continue;
                // Lines with no supplier share the group whose supplier id is empty.
                RstGroup g = plan.Group(sup);
                if (g == null)
                {
                    g = new RstGroup();
                    g.SupplierId = sup; g.SupplierName = l.SupplierName;
                    g.Terms = set.Supplier(sup);
                    plan.Groups.Add(g);
                }
                g.Lines.Add(l);
            }
            foreach (RstGroup g in plan.Groups)
            {
                // Sorting first makes Lines[0] the most urgent line, which the group sort below
                // relies on.
                g.Lines.Sort(Urgency);
                // The budget applies to each group's own lines.
                if (set.Budget > 0L) g.Trimmed = Trim(g.Lines, Money.FromMinor(set.Budget));
                g.BelowMinimum = g.Terms.MinOrder > 0L && g.Total < Money.FromMinor(g.Terms.MinOrder);
            }

            // Groups with a supplier come first, the one without last, then
            // by the most urgent line they hold.
            plan.Groups.Sort(delegate(RstGroup a, RstGroup b)
            {
                if ((a.SupplierId.Length == 0) != (b.SupplierId.Length == 0))
                    return a.SupplierId.Length == 0 ? 1 : -1;
                if (a.Lines.Count == 0 || b.Lines.Count == 0) return b.Lines.Count.CompareTo(a.Lines.Count);
                int c = Urgency(a.Lines[0], b.Lines[0]);
                return c != 0 ? c : string.CompareOrdinal(a.SupplierName, b.SupplierName);
            });

            // At-risk and dead stock are drawn over all considered products.
            plan.AtRisk.AddRange(AtRisk(lines, 10));
            plan.Dead.AddRange(Dead(FilterProducts(x.Products, masters), x.History, today, set.Dead));
            return plan;
        }

        /// <summary>
        /// The considered products, in their order.
        /// </summary>
        private static List<Product> FilterProducts(IEnumerable<Product> products, HashSet<string> masters)
        {
            var r = new List<Product>();
            foreach (Product p in products)
                if (Considered(p, masters)) r.Add(p);
            return r;
        }

        /// <summary>
        /// The purchase order lines of a supplier's group: one per line with a
        /// quantity whose product is still in the catalogue.
        /// </summary>
        public static List<PoLine> PoLines(RstGroup g, IList<Product> products)
        {
            var r = new List<PoLine>();
            foreach (RstLine l in g.Lines)
            {
                if (l.Qty <= 0m) continue;
                Product p = CartPricing.Find(products, l.Pid);
                if (p == null) continue;
                // In packs only when the line's packs still give exactly its
                // quantity in the product's own pack size; otherwise in units.
                bool pack = p.HasPack && l.Pack == p.UnitsPerPack && l.Packs > 0 && l.Packs * p.UnitsPerPack == l.Qty;
                r.Add(PurchaseOrders.LineFor(p, pack ? 0m : l.Qty, pack ? l.Packs : 0, -1m));
            }
            return r;
        }
    }
}
