using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // What shelf life needs, as numbers that can be tested.
    //
    // The store already counts days; it knows how many remain and what it spent on
    // the stock. This says what that date is worth right now: how much is about to
    // be gone for nothing, and how much has to come off the price before it goes.
    //
    // The clock is the date passed in, the rates are passed in, the costs are
    // passed in, and the settings that decide where one window ends and the next
    // starts are passed in as well.

    public static class ExpiryMath
    {
        // Markdown is held in the store's real rule set. A rule under the reserved
        // prefix is one this module planned, which is what lets the re-apply retire
        // the stale ones without touching a promotion the manager wrote by hand.
        public const string Prefix = "rstmd-";

        // ---- One number from the last few -------------------------------------

        // What is left of a marked price at `pct` off, to the cent.
        public static decimal Marked(decimal price, decimal pct)
        {
            // The cut is rounded, not the result, so price minus cut stays exact to the cent: 2.49
            // at 30% takes 0.75 off and leaves 1.74.
            return price - Money.Round(price * pct / 100m);
        }

        public static string RuleId(string lotId)
        {
            // Equals signs and bars are stripped from the lot id before it becomes part of a rule
            // id; a null lot id gives the bare prefix.
            return Prefix + (lotId ?? "").Replace("=", "").Replace("|", "").Trim();
        }

        public static bool IsMarkdown(Promotion p)
        {
            // A rule counts as a markdown by either its mark or its id prefix, so one that lost
            // its mark is still recognised and retired.
            return p != null && (p.Mark == "expiry" || (p.Id ?? "").StartsWith(Prefix, StringComparison.Ordinal));
        }

        // ---- Which window a date falls in --------------------------------------

        // The window a lot is in: the first configured limit that still covers
        // it, one more than the last when it is further out still, and zero once
        // it has gone.
        public static int WindowOf(int daysLeft, IList<int> windows)
        {
            // Anything past its date is window zero, whatever the configured limits are.
            if (daysLeft < 0) return 0;
            int widest = 0;
            foreach (int w in windows)
            {
                // The limits are taken in the order given, so they must be listed tightest first;
                // with 3, 7 and 14, five days left falls in window 7.
                if (daysLeft <= w) return w;
                widest = w;
            }
            // Beyond every limit the result is one past the last limit seen, 15 for the list
            // above; an empty list gives 1 even for zero days left.
            return widest + 1;
        }

        // The cut that applies when what is left is at most `daysLeft`: the
        // tightest step that still covers it, or none.
        public static decimal StepFor(int daysLeft, IList<RstStep> steps)
        {
            if (daysLeft < 0 || steps == null) return 0m;
            // The steps are copied before sorting so the caller's list keeps its own order.
            var ord = new List<RstStep>(steps);
            ord.Sort((a, b) => a.Days.CompareTo(b.Days));
            // With steps at 1 day for 50% and 3 days for 30%, two days left gives 30% and zero
            // days left gives 50%.
            foreach (RstStep s in ord) if (daysLeft <= s.Days) return s.Pct;
            return 0m;
        }

        // ---- The board --------------------------------------------------------

        // One line for every dated lot still open. Without `all` only what has
        // expired or falls inside its category's watch period is shown.
        public static List<XpRow> Board(IEnumerable<Lot> lots, IList<Product> products,
            IDictionary<string, decimal> rates, IList<Promotion> markdowns,
            RstSettings s, DateTime today, bool all)
        {
            today = today.Date;
            var rows = new List<XpRow>();

            // Open lots are grouped by product so the projected sales can be shared out across a
            // product's lots in expiry order.
            var byProduct = new Dictionary<string, List<Lot>>(StringComparer.Ordinal);
            if (lots != null)
                foreach (Lot l in lots)
                {
                    if (l == null || !l.Open) continue;
                    List<Lot> got;
                    if (!byProduct.TryGetValue(l.ProductId, out got)) { got = new List<Lot>(); byProduct[l.ProductId] = got; }
                    got.Add(l);
                }

            // The markdowns already in force, by lot.
            var hereLots = new Dictionary<string, decimal>(StringComparer.Ordinal);
            if (markdowns != null)
                foreach (Promotion m in markdowns)
                {
                    if (m == null || !m.Enabled || !IsMarkdown(m)) continue;
                    // A markdown with no end date never lapses; one that ended before today no
                    // longer counts as in force.
                    if (m.End != DateTime.MinValue && m.End.Date < today) continue;
                    // When two markdowns name the same lot, the one met later in the list sets its
                    // percentage.
                    foreach (string id in m.Lots) hereLots[id] = m.Value;
                }

            foreach (KeyValuePair<string, List<Lot>> kv in byProduct)
            {
                Product p = CartPricing.Find(products, kv.Key);
                // Lots are ordered first-expiry-first, because the running total below depends on
                // sooner lots being counted first.
                kv.Value.Sort(Lots.Fefo);

                // The same daily rate for every lot of the product.
                decimal rate;
                if (rates == null || !rates.TryGetValue(kv.Key, out rate)) rate = 0m;

                decimal ahead = 0m;
                foreach (Lot l in kv.Value)
                {
                    if (!l.HasExpiry) continue;
                    var r = new XpRow();
                    r.LotId = l.Id;
                    r.Pid = l.ProductId;
                    r.Ref = l.Ref ?? "";
                    r.SupplierId = l.SupplierId ?? "";
                    r.SupplierName = l.SupplierName ?? "";
                    r.Expiry = l.Expiry.Date;
                    r.Received = l.Time;
                    // Both dates are taken at midnight, so this is a whole count of days: a lot
                    // expiring today has zero left and one from yesterday has minus one.
                    r.DaysLeft = (int)(l.Expiry.Date - today).TotalDays;
                    r.Qty = l.Qty;
                    // A lot with no cost of its own falls back to the product's cost, and to zero
                    // when the product is unknown.
                    r.UnitCost = l.UnitCost > 0m ? l.UnitCost : (p != null ? p.Cost : 0m);
                    if (p != null)
                    {
                        r.Name = p.Name ?? "";
                        r.Category = p.Category ?? "";
                        r.Barcode = p.Barcode ?? "";
                        r.Unit = p.Unit ?? "";
                        r.Price = CartPricing.PriceOf(p, "", false, true);
                    }
                    else r.Name = l.ProductId;

                    r.Rate = rate;

                    // How much of this lot the rate sells before it goes off: it is
                    // held back by every lot that goes off sooner. What is left of
                    // it is left over.
                    if (r.Expired)
                    {
                        r.WillSell = 0m;
                        r.LeftOver = r.Qty;
                    }
                    else
                    {
                        r.Ahead = ahead;
                        // Days left plus one, because the expiry day itself is still a selling
                        // day. At 4 a day with 2 days left the rate sells 12, and if 5 units of
                        // sooner lots stand ahead, this lot can expect 7.
                        decimal owed = Math.Max(0m, rate * (r.DaysLeft + 1) - ahead);
                        r.WillSell = Math.Min(r.Qty, owed);
                        r.LeftOver = r.Qty - r.WillSell;
                        // Only the part of this lot expected to sell is added to what stands
                        // ahead of later lots.
                        ahead += r.WillSell;
                    }

                    r.Window = WindowOf(r.DaysLeft, s.Windows);

                    decimal here;
                    if (hereLots.TryGetValue(l.Id, out here)) r.OnPct = here;

                    // A product that opted out of markdown gets no cut; with
                    // LeftOnly, neither does a lot the rate will sell in time.
                    if (!s.Product(r.Pid).NoMd && (!s.LeftOnly || r.LeftOver > 0m))
                        r.DuePct = StepFor(r.DaysLeft, s.StepsFor(r.Category));

                    // Rows are fully built before the filter so the running total ahead stays
                    // right even for lots left off the board.
                    if (all || r.Expired || r.DaysLeft <= s.WatchFor(r.Category))
                        rows.Add(r);
                }
            }

            // Soonest to expire first, then by name in the current culture, then by lot id so
            // equal rows keep a fixed order.
            rows.Sort((a, b) =>
            {
                int c = a.DaysLeft.CompareTo(b.DaysLeft);
                if (c != 0) return c;
                c = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
                return c != 0 ? c : string.CompareOrdinal(a.LotId, b.LotId);
            });
            return rows;
        }

        // ---- Markdown to apply ------------------------------------------------

        // What the store should be marked down to right now. The rule is one lot for
        // one product, ending on the day it goes off, at a cut off the current
        // price; an expired lot is never put on sale.
        public static List<XpMarkdown> Wanted(IEnumerable<XpRow> board)
        {
            var wanted = new List<XpMarkdown>();
            foreach (XpRow r in board)
            {
                if (r.Expired) continue;
                // Only lots with a cut due are listed; one whose cut has lapsed is left for the
                // sync to retire.
                if (r.DuePct <= 0m) continue;
                if (r.Qty <= 0m || r.Price <= 0m) continue;
                var m = new XpMarkdown();
                m.LotId = r.LotId;
                m.Pid = r.Pid;
                m.Name = r.Name;
                m.Ref = r.Ref;
                m.Category = r.Category;
                m.Expiry = r.Expiry;
                m.DaysLeft = r.DaysLeft;
                m.Pct = r.DuePct;
                m.Qty = r.Qty;
                m.Price = r.Price;
                m.LeftOver = r.LeftOver;
                // InForce is true only when the percentage in force exactly equals the one due;
                // any other value means the rule has to be written again.
                m.InForce = r.OnPct == r.DuePct;
                wanted.Add(m);
            }
            return wanted;
        }

        public static Promotion RuleFor(XpMarkdown m, string name)
        {
            var p = new Promotion();
            // The id comes from the lot, so planning the same lot again replaces its rule rather
            // than adding a second one.
            p.Id = m.RuleId;
            p.Name = name ?? "";
            p.Enabled = true;
            p.Kind = "percent";
            p.Scope = "product";
            p.Products.Add(m.Pid);
            p.Lots.Add(m.LotId);
            p.Value = m.Pct;
            // The rule runs up to the expiry day, so it lapses on its own without waiting for a
            // later sync.
            p.End = m.Expiry.Date;
            p.Stackable = true;
            // Stackable with a low priority, so the cut is applied alongside whatever other
            // promotions the product carries.
            p.Priority = -100;
            p.Mark = "expiry";
            return p;
        }

        // From what the store already holds and what is wanted, what has to be
        // written and what retired. Rules this module did not write are left alone;
        // one of its own is retired once it has ended, names no lot, names a lot
        // that is no longer open, or is no longer wanted.
        public static XpSync Sync(IList<Promotion> existing, IEnumerable<XpMarkdown> apply,
            ICollection<string> openLots, DateTime today, Func<decimal, string> nameOf)
        {
            var x = new XpSync();
            var mine = new Dictionary<string, Promotion>(StringComparer.Ordinal);
            if (existing != null)
                foreach (Promotion p in existing)
                    if (IsMarkdown(p)) mine[p.Id] = p;

            var keep = new HashSet<string>(StringComparer.Ordinal);
            if (apply != null)
                foreach (XpMarkdown m in apply)
                {
                    // The display name comes from the percentage and is part of the comparison
                    // below, so changing the name format rewrites every rule.
                    Promotion want = RuleFor(m, nameOf != null ? nameOf(m.Pct) ?? "" : "");
                    keep.Add(want.Id);
                    Promotion have;
                    // A rule is written again if it is missing, disabled, at another cut, with
                    // another end date or under another name; otherwise it is left untouched.
                    if (!mine.TryGetValue(want.Id, out have)
                        || !have.Enabled
                        || have.Value != want.Value
                        || have.End.Date != want.End.Date
                        || have.Name != want.Name)
                        x.Put.Add(want);
                }

            foreach (Promotion p in mine.Values)
            {
                bool gone = p.Lots.Count == 0
                    || (p.End > DateTime.MinValue && p.End.Date < today.Date)
                    || (apply != null && !keep.Contains(p.Id));
                // One lot that is no longer open is enough to retire the whole rule; with no set
                // of open lots given, every rule that names a lot is retired.
                foreach (string id in p.Lots)
                    if (openLots == null || !openLots.Contains(id)) gone = true;
                if (gone && !x.Delete.Contains(p.Id)) x.Delete.Add(p.Id);
            }
            return x;
        }

        // ---- Sold when it should not have been --------------------------------

        // Whether a sale carried a line flagged as coming from an expired lot.
        public static bool SellsExpired(Sale s)
        {
            if (s == null || s.Kind != "SALE") return false;
            foreach (SaleLine l in s.Lines)
                if (l.ExpiredLot && l.Qty > 0m) return true;
            return false;
        }

        // What the policy decides about a sale that carried expired stock. Off unless
        // expiry tracking is on; "warn" lets it through, "approve" asks for
        // approval, anything else blocks.
        public static string ExpiredVerdict(bool expiryOn, string policy, Sale s)
        {
            if (!expiryOn || !SellsExpired(s)) return "";
            // An unknown or missing policy blocks, so a mistyped setting fails strict.
            switch (policy)
            {
                case "warn":    return "";
                case "approve": return "approve";
                default:        return "block";
            }
        }

        // Distinct product names on the sale that are expired, in the order rung.
        public static List<string> ExpiredNames(Sale s)
        {
            var outs = new List<string>();
            if (s == null) return outs;
            foreach (SaleLine l in s.Lines)
                if (l.ExpiredLot && l.Qty > 0m)
                {
                    string n = l.Name ?? "";
                    // Names are compared exactly, and a line without a name takes part as an empty
                    // string.
                    if (!outs.Contains(n)) outs.Add(n);
                }
            return outs;
        }

        // ---- Supplier return ---------------------------------------------------

        // The lots of one supplier that can go back: still in stock and inside the
        // supplier's returns window, if the supplier takes returns at all. A lot
        // per row, because two deliveries of the same product end on two
        // different days and send back as two lines on the paperwork.
        public static List<XpRow> Returnable(IEnumerable<XpRow> all, RstSettings s, string supplierId)
        {
            var outs = new List<XpRow>();
            RstSupplier sup = s.Supplier(supplierId);
            // A supplier that takes no returns gets an empty list even when expired stock of
            // theirs is on hand.
            if (!sup.TakesReturns) return outs;
            foreach (XpRow r in all)
            {
                if (r.SupplierId != supplierId) continue;
                // Expired lots have negative days left and always fall inside the window; the
                // window only limits how early a lot still in date can go back.
                if (r.Qty <= 0m || r.DaysLeft > sup.Ret) continue;
                outs.Add(r);
            }
            return outs;
        }

        // One returns sheet per supplier that has any.
        public static Dictionary<string, List<XpRow>> ReturnSheets(IEnumerable<XpRow> all, RstSettings s)
        {
            var outs = new Dictionary<string, List<XpRow>>(StringComparer.Ordinal);
            foreach (string id in s.Suppliers.Keys)
            {
                var rows = Returnable(all, s, id);
                if (rows.Count > 0) outs[id] = rows;
            }
            return outs;
        }

        // The lines on the board that have expired and still count as stock.
        public static List<XpRow> ExpiredRows(IEnumerable<XpRow> all)
        {
            var outs = new List<XpRow>();
            foreach (XpRow r in all) if (r.Expired && r.Qty > 0m) outs.Add(r);
            return outs;
        }

        // The reference for an expiry write-off, with the note if there is one.
        public static string WriteOffRef(string note)
        {
            // The waste reason and the tag go through Waste.Reference so the ledger's usual reason
            // reader still reads this write-off.
            return Waste.Reference("expired", "rst-writeoff" + (Fmt.IsBlank(note) ? "" : " " + note.Trim()));
        }

        // The supplier and the mode ride the reference, like the waste reason, so
        // the event stands on its own in any later report.
        public static string ReturnRef(string supplierId, string mode, string note)
        {
            // Any mode other than "replace" is stored as "credit".
            string m = mode == "replace" ? "replace" : "credit";
            return Waste.Reference("expired", "rst-return:" + Clean(supplierId) + ":" + m
                + (Fmt.IsBlank(note) ? "" : " " + note.Trim()));
        }

        private static string Clean(string s)
        {
            // Spaces, colons and tabs are stripped from the supplier id because ReadRef splits the
            // reference on colons and ends it at the first space.
            return (s ?? "").Replace(" ", "").Replace(":", "").Replace("\t", "");
        }

        // Reads the reason and, when it is a supplier return, the supplier and the
        // mode.
        public static void ReadRef(string reference, out string reason, out bool returned,
            out string supplierId, out string mode)
        {
            reason = Waste.ReasonOfRef(reference);
            returned = false; supplierId = ""; mode = "";
            string r = reference ?? "";
            int i = r.IndexOf("rst-return:", StringComparison.Ordinal);
            if (i < 0) return;
            // The tag is found anywhere in the reference, so the reason wrapped around it by
            // Waste.Reference does not get in the way.
            string tail = r.Substring(i + "rst-return:".Length);
            int sp = tail.IndexOf(' ');
            if (sp >= 0) tail = tail.Substring(0, sp);
            string[] p = tail.Split(new[] { ':' });
            returned = true;
            supplierId = p.Length > 0 ? p[0] : "";
            // Without a mode part, the return is read as a credit, the same default ReturnRef
            // uses.
            mode = p.Length > 1 ? p[1] : "credit";
        }

        // ---- The write-off itself ---------------------------------------------

        // Post the units as waste out of the lot and report what they cost, at the
        // lot's own cost or else the product's. Never more than the lot holds.
        public static decimal Post(Product p, Lot lot, decimal qty, string reference, string user)
        {
            if (p == null || lot == null || qty <= 0m) return 0m;
            // The quantity is capped at what the lot holds; an empty lot posts nothing and reports
            // zero.
            qty = Math.Min(qty, lot.Qty);
            if (qty <= 0m) return 0m;
            decimal cost = lot.UnitCost > 0m ? lot.UnitCost : p.Cost;
            // The stock lock is held across begin and commit so no other movement can land between
            // them.
            lock (Host.Stock.Lock)
            {
                IStockBatch b = Host.Stock.Begin();
                b.Move(p, -qty, "waste", reference, user, lot.Id);
                b.Commit();
            }
            return Money.Round(qty * cost);
        }

        // ---- The waste report, read straight off the ledger --------------------

        // One waste movement as a report line; null for anything that is not a
        // waste outflow. A return names its supplier in the reference; otherwise
        // `supplierOf` takes a product id and returns the supplier, and
        // `supplierName` turns that into something to print.
        public static XpWasteLine WasteLine(string pid, DateTime day, decimal delta, string kind, string reference,
            IList<Product> products, Func<string, string> supplierOf, Func<string, string> supplierName)
        {
            if (kind != "waste" || delta >= 0m) return null;
            Product p = CartPricing.Find(products, pid);
            var w = new XpWasteLine();
            w.Day = day.Date;
            w.Pid = pid ?? "";
            w.Qty = -delta;
            w.Name = p != null ? (p.Name ?? "") : (pid ?? "");
            w.Category = p != null ? (p.Category ?? "") : "";
            // The report values waste at the product's cost, not the lot's, so it can differ from
            // what Post reported at write-off.
            w.Value = Money.Round(w.Qty * (p != null ? p.Cost : 0m));

            string reason, returnedTo, mode;
            bool isReturn;
            ReadRef(reference, out reason, out isReturn, out returnedTo, out mode);
            // A reference with no readable reason is filed under "other".
            w.Reason = reason.Length > 0 ? reason : "other";
            w.Returned = isReturn;
            w.Mode = mode;
            // A return is charged to the supplier named in its reference; any other waste goes to
            // the product's supplier as looked up now.
            w.SupplierId = isReturn ? returnedTo : (supplierOf != null ? (supplierOf(w.Pid) ?? "") : "");
            w.SupplierName = w.SupplierId.Length > 0 && supplierName != null ? (supplierName(w.SupplierId) ?? "") : "";
            return w;
        }

        // The report itself: the lines, the total, and the same total broken three
        // ways down, for the charts and the PDF alike.
        public static XpWaste Report(IEnumerable<XpWasteLine> lines)
        {
            var r = new XpWaste();
            var cat = new Dictionary<string, XpWasteSum>(StringComparer.Ordinal);
            var sup = new Dictionary<string, XpWasteSum>(StringComparer.Ordinal);
            var mon = new Dictionary<string, XpWasteSum>(StringComparer.Ordinal);

            if (lines != null)
                foreach (XpWasteLine w in lines)
                {
                    if (w == null) continue;
                    r.Lines.Add(w);
                    if (w.Returned) r.Returned += w.Value; else r.WrittenOff += w.Value;
                    Add(cat, w.Category, w.Category, w);
                    Add(sup, w.SupplierId, w.SupplierName, w);
                    // Invariant-culture year and month keys sort in date order as plain strings.
                    string month = w.Day.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                    Add(mon, month, month, w);
                }

            r.Lines.Sort((a, b) =>
            {
                int c = a.Day.CompareTo(b.Day);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });

            Comparison<XpWasteSum> order = (a, b) =>
            {
                // Groups with the most written off come first, then the most returned, then by key
                // so the order is fixed.
                int c = b.WrittenOff.CompareTo(a.WrittenOff);
                if (c != 0) return c;
                c = b.Returned.CompareTo(a.Returned);
                return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
            };
            r.ByCategory.AddRange(cat.Values);
            r.ByCategory.Sort(order);
            r.BySupplier.AddRange(sup.Values);
            r.BySupplier.Sort(order);
            r.ByMonth.AddRange(mon.Values);
            r.ByMonth.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return r;
        }

        private static void Add(Dictionary<string, XpWasteSum> d, string key, string label, XpWasteLine w)
        {
            key = key ?? "";
            XpWasteSum s;
            if (!d.TryGetValue(key, out s)) { s = new XpWasteSum(); s.Key = key; s.Label = label ?? ""; d[key] = s; }
            // The first non-blank label seen for a key is kept, so a group can still get a name
            // after an unnamed line opened it.
            if (s.Label.Length == 0 && !Fmt.IsBlank(label)) s.Label = label;
            s.Lines++;
            s.Qty += w.Qty;
            if (w.Returned) s.Returned += w.Value; else s.WrittenOff += w.Value;
        }

        // ---- Shelf-edge labels ------------------------------------------------

        // One label line per lot on the board that is cut, at the cut in force or
        // else the one due; one copy per unit up to 200, or one per lot.
        public static List<XpLabel> Labels(IEnumerable<XpRow> rows, bool onePerLot)
        {
            var outs = new List<XpLabel>();
            foreach (XpRow r in rows)
            {
                // A cut already in force wins over one only due, so the label matches what the
                // till charges.
                decimal pct = r.OnPct > 0m ? r.OnPct : r.DuePct;
                if (pct <= 0m || r.Expired || r.Qty <= 0m) continue;
                var lb = new XpLabel();
                lb.Name = r.Name;
                lb.Barcode = r.Barcode;
                lb.Ref = r.Ref;
                lb.Unit = r.Unit;
                lb.Old = r.Price;
                lb.Pct = pct;
                lb.New = Marked(r.Price, pct);
                lb.Expiry = r.Expiry;
                // Part units round up, so 2.3 kg prints three labels; the count is held between 1
                // and 200.
                lb.Count = onePerLot ? 1 : Math.Max(1, Math.Min(200, (int)Math.Ceiling(r.Qty)));
                outs.Add(lb);
            }
            return outs;
        }

        // Stock not yet expired that goes off within `days`, so the last good
        // units go out at a price rather than off the shelf.
        public static List<XpRow> ExpiresSoon(IEnumerable<XpRow> board, int days)
        {
            var outs = new List<XpRow>();
            // A zero or negative day count gives an empty list rather than every lot expiring
            // today.
            if (days <= 0) return outs;
            foreach (XpRow r in board)
                if (!r.Expired && r.DaysLeft <= days && r.Qty > 0m) outs.Add(r);
            return outs;
        }
    }
}
