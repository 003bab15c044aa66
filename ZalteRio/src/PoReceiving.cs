using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    // One line as the RECEIVER saw it - what landed, the expiry on the box, and
    // the cost when THIS delivery carries a revised one. UnitCost < 0 (the -1
    // sentinel) means "the ordered cost stands" - never blank/0 (the n/a
    // doctrine).
    public class PoDelivery
    {
        public string ProductId = "";
        public decimal Qty;
        public DateTime Expiry;              // MinValue = none
        public decimal UnitCost = -1m;
        public string LotRef = "";
    }

    // The receiving rules. Decisions live here so the tests and the order
    // window cannot drift apart.
    public static class PurchaseOrders
    {
        public const string Feature = "feat_purchasing";

        public static bool Enabled { get { return Host.Features.Feature(Feature); } }

        // A new order line for a product: by the carton when packs are given and
        // the product has a pack, else loose. A negative cost takes the
        // product's own.
        public static PoLine LineFor(Product p, decimal qty, int packs, decimal unitCost)
        {
            PoLine l = new PoLine();
            l.ProductId = p.Id;
            l.ProductName = p.Name;
            l.Barcode = p.Barcode ?? "";
            l.UnitsPerPack = p.UnitsPerPack;
            // Packs is kept only when the product has a pack; otherwise the line is loose and qty
            // is used.
            l.Packs = packs > 0 && p.HasPack ? packs : 0;
            l.Qty = l.Packs > 0 ? Packs.Pieces(p, l.Packs) : qty;
            l.UnitCost = unitCost >= 0m ? unitCost : p.Cost;
            return l;
        }

        // ---- validation ------------------------------------------------------

        public const string ErrClosed = "po_closed";
        public const string ErrNoLines = "no_lines";
        public const string ErrBadQty = "bad_qty";
        public const string ErrNotOnOrder = "not_on_po";
        public const string ErrNoSupplier = "no_supplier";

        // The receiver takes what actually arrived, per line. A receipt for
        // stock the order never had is refused: it is either a typo or stock
        // arriving by a path that did not record an order.
        public static string Validate(PurchaseOrder po, List<PoDelivery> lines, out string badPid)
        {
            badPid = "";
            if (po == null || !po.IsOpen) return ErrClosed;
            if (lines == null || lines.Count == 0) return ErrNoLines;
            bool any = false;
            foreach (PoDelivery d in lines)
            {
                // A negative quantity rejects the whole delivery, while zero lines are simply
                // skipped.
                if (d.Qty < 0m) { badPid = d.ProductId; return ErrBadQty; }
                if (d.Qty == 0m) continue;   // "nothing this tick" - just left out really
                if (po.Line(d.ProductId) == null) { badPid = d.ProductId; return ErrNotOnOrder; }
                any = true;
            }
            // A delivery made only of zero quantities counts as empty.
            if (!any) return ErrNoLines;
            return "";
        }

        // Books what actually arrived and returns what it cost. The order closes
        // itself once every line has caught up.
        public static decimal Receive(PurchaseOrder po, List<PoDelivery> lines, DateTime now, string who)
        {
            decimal received = 0m;
            foreach (PoDelivery d in lines)
            {
                // Receive repeats Validate's skips, so unvalidated input books nothing for unknown
                // or non-positive lines.
                if (d.Qty <= 0m) continue;
                PoLine l = po.Line(d.ProductId);
                if (l == null) continue;
                // No clamp to Outstanding is done here, so Received can pass Qty.
                l.Received += d.Qty;   // the caller clamps; this records the truth
                received += d.Qty * CostOf(l, d);
            }
            // Receiving always moves the order off OPEN, to PARTIAL or CLOSED.
            po.Status = AllDone(po) ? PurchaseOrder.Closed : PurchaseOrder.Partial;
            if (po.Status == PurchaseOrder.Closed) { po.ClosedAt = now; po.ClosedBy = (who ?? ""); }
            return received;
        }

        // What a received line is costed at THIS time: the delivery's own cost
        // when it carries one - a revised invoice - else what the order said.
        // -1 means "the ordered cost stands", never 0.
        public static decimal CostOf(PoLine l, PoDelivery d)
        {
            return d.UnitCost >= 0m ? d.UnitCost : l.UnitCost;
        }

        public static bool AllDone(PurchaseOrder po)
        {
            foreach (PoLine l in po.Lines) if (!l.Done) return false;
            return true;
        }

        // Short lines are often not coming. Closing is deliberate - nothing is
        // cancelled, Received stays truthful - and says who ended it.
        public static bool Close(PurchaseOrder po, DateTime now, string who)
        {
            if (po == null || !po.IsOpen) return false;
            po.Status = PurchaseOrder.Closed;
            po.ClosedAt = now;
            po.ClosedBy = (who ?? "");
            return true;
        }

        // Nothing was received, so nothing is owed and nothing to revert.
        public static bool Cancel(PurchaseOrder po, DateTime now, string who)
        {
            if (po == null || !po.IsOpen) return false;
            // An order with anything received cannot be cancelled; it must be closed instead.
            foreach (PoLine l in po.Lines) if (l.Received > 0m) return false;
            po.Status = PurchaseOrder.Cancelled;
            po.ClosedAt = now;
            po.ClosedBy = (who ?? "");
            return true;
        }

        // ---- reading ---------------------------------------------------------

        // Every line still owed, across open orders - what a receiver sees when
        // scanning. One product can appear on several orders; each shows.
        public static List<KeyValuePair<PurchaseOrder, PoLine>> Outstanding(IEnumerable<PurchaseOrder> orders)
        {
            List<KeyValuePair<PurchaseOrder, PoLine>> r = new List<KeyValuePair<PurchaseOrder, PoLine>>();
            if (orders == null) return r;
            foreach (PurchaseOrder po in orders)
            {
                if (!po.IsOpen) continue;
                foreach (PoLine l in po.Lines)
                    if (l.Outstanding > 0m) r.Add(new KeyValuePair<PurchaseOrder, PoLine>(po, l));
            }
            return r;
        }

        public static void SortNewestFirst(List<PurchaseOrder> orders)
        {
            orders.Sort(delegate(PurchaseOrder a, PurchaseOrder b)
            {
                int c = b.Time.CompareTo(a.Time);
                // Orders written at the same time fall back to the higher number first.
                return c != 0 ? c : b.No.CompareTo(a.No);
            });
        }

        // ---- filling from a supplier's own list --------------------------------

        // An order is usually filled FROM a supplier's own list - often a
        // spreadsheet table. Paste a code and a quantity per row, out they
        // come as lines. Tab / ; / , - a pasted table splits one way or another.
        // The first unknown row, before anything else, is skipped as the
        // supplier's own header line when its quantity field is not a number.
        // Unknown codes come back in `unknown`, so the caller can say which rows
        // were skipped - a supplier's list will always carry a few.
        // Same codes as everywhere else: barcode, pack barcode, id, or name.
        public static List<PoLine> FromCsv(string text, List<Product> products, out List<string> unknown)
        {
            unknown = new List<string>();
            List<PoLine> r = new List<PoLine>();
            if (text == null) return r;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.IndexOf('\t') >= 0 ? line.Split('\t')
                           : (line.IndexOf(';') >= 0 ? line.Split(';') : line.Split(','));
                if (f.Length < 2) { unknown.Add(line); continue; }
                Product p = FindProduct(products, f[0].Trim().Trim('"'));
                if (p == null)
                {
                    // a header row is the only row allowed to be unknown, and only once
                    if (Fmt.ParseQty(f[1], -1m) < 0m && r.Count == 0 && unknown.Count == 0) continue;
                    unknown.Add(line);
                    continue;
                }
                // ordered as cartons? only when the sheet says "12p" (or 12pack,
                // or the Arabic كرتونة) - never guess: a plain "12" is 12 units.
                string qtyS = f[1].Trim().Trim('"').ToLowerInvariant();
                int packs = 0;
                if (p.HasPack && (qtyS.EndsWith("p") || qtyS.EndsWith("pack") || qtyS.EndsWith("packs")
                    || qtyS.EndsWith("كرتونة") || qtyS.EndsWith("كرتون")))
                {
                    string digits = "";
                    foreach (char ch in qtyS)
                        if (char.IsDigit(ch) || (ch >= '\u0660' && ch <= '\u0669')) digits += ch;
                    packs = (int)Fmt.ParseQty(digits, 0m);
                }
                // When packs are parsed, qty is ignored. A pack suffix with no digits falls
                // through to parsing the whole text as units.
                decimal qty = packs > 0 ? 0m : Fmt.ParseQty(qtyS, 0m);
                if (packs <= 0 && qty <= 0m) { unknown.Add(line); continue; }
                decimal cost = f.Length > 2 ? Fmt.ParseMoney(f[2].Trim().Trim('"'), -1m) : -1m;
                // A code repeated down the sheet is ONE line, never two rows next
                // to each other - the quantities ADD. Two lines for the same
                // product would make the receiver's sum (outstanding summed over
                // the matching lines) count the owing TWICE.
                PoLine dup = null;
                foreach (PoLine have in r) if (have.ProductId == p.Id) dup = have;
                // A merged line keeps the cost of its first row; later rows add only quantity.
                if (dup != null) { dup.Qty += packs > 0 ? Packs.Pieces(p, packs) : qty; dup.Packs += packs; }
                else r.Add(LineFor(p, qty, packs, cost));
            }
            return r;
        }

        static Product FindProduct(List<Product> products, string key)
        {
            // Lookup order is barcode, id, pack barcode, then name among active products. The
            // first match wins.
            if (Fmt.IsBlank(key)) return null;
            Product byBarcode = ProductRules.FindByBarcode(products, key);
            if (byBarcode != null) return byBarcode;
            foreach (Product p in products) if (p.Id == key) return p;
            // a carton barcode fills the order too
            foreach (Product p in products)
                if (!Fmt.IsBlank(p.PackBarcode) && p.PackBarcode.Trim() == key) return p;
            string want = ProductRules.NormName(key);
            foreach (Product p in products)
                if (p.Active && ProductRules.NormName(p.Name) == want) return p;
            return null;
        }

        // ---- the file format ----------------------------------------------------

        public static string Text(PurchaseOrder po)
        {
            StringBuilder b = new StringBuilder();
            b.Append("#PO\t").Append(Tsv.Clean(po.Id)).Append('\t').Append(po.No.ToString(Fmt.Inv)).Append('\t')
             .Append(Fmt.DateTime(po.Time)).Append('\t').Append(Tsv.Clean(po.SupplierId)).Append('\t')
             .Append(Tsv.Clean(po.SupplierName)).Append('\t').Append(po.Status).Append('\t')
             .Append(Tsv.Clean(po.Note)).Append('\t').Append(Tsv.Clean(po.Cashier)).Append('\t')
             .Append(Fmt.DateOrEmpty(po.Expected)).Append('\t')
             .Append(po.ClosedAt > DateTime.MinValue ? Fmt.DateTime(po.ClosedAt) : "")
             .Append('\t').Append(Tsv.Clean(po.ClosedBy))
             .Append('\t').Append(po.Stamp.Cols()).Append("\r\n");
            foreach (PoLine l in po.Lines)
                b.Append("L\t").Append(Tsv.Clean(l.ProductId)).Append('\t').Append(Tsv.Clean(l.ProductName)).Append('\t')
                 .Append(Tsv.Clean(l.Barcode)).Append('\t').Append(Fmt.Qty(l.Qty)).Append('\t')
                 .Append(Fmt.Qty(l.Received)).Append('\t').Append(Fmt.Money(l.UnitCost)).Append('\t')
                 .Append(l.Packs.ToString(Fmt.Inv)).Append('\t').Append(Fmt.Qty(l.UnitsPerPack)).Append("\r\n");
            return b.ToString();
        }

        // Reads the stored lines back into an order. Each #PO header starts a new
        // order, and lines before any header are ignored.
        public static PurchaseOrder Parse(IEnumerable<string> lines)
        {
            PurchaseOrder cur = null;
            foreach (string raw in lines)
            {
                // Blank lines are skipped; other line kinds and short lines are ignored.
                if (raw == null || raw.Trim().Length == 0) continue;
                string[] f = raw.Split('\t');
                // At least seven fields are required; fields after them are optional, so shorter
                // rows still load with defaults.
                if (f[0] == "#PO" && f.Length >= 7)
                {
                    cur = new PurchaseOrder();
                    cur.Id = f[1].Trim();
                    int.TryParse(f[2].Trim(), out cur.No);
                    DateTime.TryParseExact(f[3], "yyyy-MM-dd HH:mm:ss", Fmt.Inv,
                        System.Globalization.DateTimeStyles.None, out cur.Time);
                    cur.SupplierId = f[4].Trim();
                    cur.SupplierName = f[5].Trim();
                    cur.Status = f[6].Trim();
                    cur.Note = f.Length > 7 ? f[7] : "";
                    cur.Cashier = f.Length > 8 ? f[8] : "";
                    cur.Expected = f.Length > 9 ? Fmt.ParseDate(f[9]) : DateTime.MinValue;
                    if (f.Length > 10 && f[10].Trim().Length > 0)
                        DateTime.TryParseExact(f[10], "yyyy-MM-dd HH:mm:ss", Fmt.Inv,
                            System.Globalization.DateTimeStyles.None, out cur.ClosedAt);
                    cur.ClosedBy = f.Length > 11 ? f[11] : "";
                    cur.Stamp = Stamp.Read(f, 12);
                }
                else if (f[0] == "L" && cur != null && f.Length >= 7)
                {
                    PoLine l = new PoLine();
                    l.ProductId = f[1].Trim();
                    l.ProductName = f[2];
                    l.Barcode = f[3].Trim();
                    l.Qty = Fmt.ParseQty(f[4], 0m);
                    l.Received = Fmt.ParseQty(f[5], 0m);
                    // A missing cost reads as 0, not the -1 "ordered cost stands" value.
                    l.UnitCost = Fmt.ParseMoney(f[6], 0m);
                    if (f.Length > 7) int.TryParse(f[7].Trim(), out l.Packs);
                    if (f.Length > 8) l.UnitsPerPack = Fmt.ParseQty(f[8], 0m);
                    cur.Lines.Add(l);
                }
            }
            return cur;
        }
    }
}
