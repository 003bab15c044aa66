/*
 * Turns a sale into negative return records and checks return requests against what is still
 * returnable. Validate caps the requested quantities by Remaining. Build copies the sale's header,
 * picks a refund tender and spreads the requested quantities across matching sale lines after what
 * earlier returns used. It then calls ShareDiscounts, Promotions.ShareOnReturn and ShareCharges,
 * in that order, to give the return its slice of line, sale-level, promotion, service and VAT
 * amounts. Match and LinesFor supply the shared line allocation, and each share is a difference of
 * rounded cumulative amounts, so successive partial returns add up to the whole.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One requested return entry; several entries for the same ProductId are summed per product by
    /// Validate and Build.
    /// </summary>
    public sealed class ReturnLine
    {
        public string ProductId = "";
        public decimal Qty;
        public string Restock = "";
    }

    public static class Returns
    {
        public const string ErrExceeds = "return_exceeds";
        public const string ErrNoLines = "no_lines";
        public const string ErrNotSale = "not_sale";
        public const string ErrVoided = "already_void";
        public const string ErrBadQty = "bad_qty";

        /// <summary>
        /// Sums the absolute quantity of every sale line per product, so a product split over
        /// several lines gets one total, then subtracts earlier returns. Returned entries for
        /// products not on the sale are ignored, and a result can go below zero.
        /// </summary>
        public static Dictionary<string, decimal> Remaining(
            Sale sale, Dictionary<string, decimal> returned)
        {
            Dictionary<string, decimal> rem = new Dictionary<string, decimal>();
            foreach (SaleLine l in sale.Lines)
            {
                decimal have; rem.TryGetValue(l.ProductId, out have);
                rem[l.ProductId] = have + Math.Abs(l.Qty);
            }
            if (returned != null)
                foreach (KeyValuePair<string, decimal> kv in returned)
                    if (rem.ContainsKey(kv.Key)) rem[kv.Key] = rem[kv.Key] - kv.Value;
            return rem;
        }

        // Returns the failing code, or "" when constructable. `remaining` is set
        // when the cap is the reason for failure.
        public static string Validate(Sale sale, Dictionary<string, decimal> returned,
            List<ReturnLine> lines, out string badPid, out decimal remaining)
        {
            // The outs are cleared first, so any result other than ErrBadQty or ErrExceeds leaves
            // them empty.
            badPid = ""; remaining = 0;
            if (sale == null || sale.Kind != "SALE") return ErrNotSale;
            if (lines == null || lines.Count == 0) return ErrNoLines;
            Dictionary<string, decimal> rem = Remaining(sale, returned);
            Dictionary<string, decimal> asked = new Dictionary<string, decimal>();
            foreach (ReturnLine l in lines)
            {
                // A zero or negative quantity is rejected before any total is checked, naming the
                // first offending product.
                if (l.Qty <= 0) { badPid = l.ProductId; return ErrBadQty; }
                decimal have; asked.TryGetValue(l.ProductId, out have);
                asked[l.ProductId] = have + l.Qty;
            }
            // Totals are checked per product, so two lines of 2 against 3 remaining fail even
            // though each fits alone. A product absent from the sale also fails, with remaining
            // left at 0.
            foreach (KeyValuePair<string, decimal> kv in asked)
            {
                decimal left;
                if (!rem.TryGetValue(kv.Key, out left) || kv.Value > left)
                {
                    badPid = kv.Key; remaining = left; return ErrExceeds;
                }
            }
            return "";
        }

        // Negative copy of the original. The cashier-chosen tender where it is
        // allowed, else the original one.
        public static Sale Build(Sale sale, List<ReturnLine> lines,
            string tender, string cashier)
        {
            return Build(sale, lines, tender, cashier, null);
        }

        // returnedBefore = quantities already returned against this sale, so a
        // later partial keeps each line's effective discount stable.
        public static Sale Build(Sale sale, List<ReturnLine> lines,
            string tender, string cashier, Dictionary<string, decimal> returnedBefore)
        { return Build(sale, lines, tender, cashier, returnedBefore, null); }

        // refundedBefore = already handed back, so the last return takes what is
        // still refundable.
        public static Sale Build(Sale sale, List<ReturnLine> lines,
            string tender, string cashier, Dictionary<string, decimal> returnedBefore,
            decimal? refundedBefore)
        {
            // The requests are summed per product, and ask is then drawn down as sale lines supply
            // quantity.
            Dictionary<string, decimal> ask = new Dictionary<string, decimal>();
            foreach (ReturnLine l in lines)
            {
                decimal have; ask.TryGetValue(l.ProductId, out have);
                ask[l.ProductId] = have + l.Qty;
            }

            Sale r = new Sale();
            r.Kind = "RETURN";
            r.RefNo = sale.ReceiptNo;
            r.RefNumber = sale.Number ?? "";
            r.VatPercent = sale.VatPercent;
            r.VatAdded = sale.VatAdded;
            r.ServicePercent = sale.ServicePercent;
            r.CustomerId = sale.CustomerId;
            r.CustomerName = sale.CustomerName;
            r.PriceLevel = sale.PriceLevel;
            r.Table = sale.Table;
            // The ticket comes along, but not its driver.
            if (sale.Order != null)
            {
                r.Order = sale.Order.ForReversal();
                r.Order.DriverId = "";
                r.Order.DriverName = "";
            }
            r.Seller = sale.Seller ?? "";
            r.SellerName = sale.SellerName ?? "";
            r.Cashier = cashier ?? "";

            // The tender is normalised in steps. An unknown value falls back to the sale's tender
            // and then to CASH, and credit or split is downgraded unless the sale used it. For
            // example, a SPLIT request on a CARD sale becomes CARD and on a CASH sale becomes
            // CASH, while an empty request on a SPLIT sale stays SPLIT.
            string t = (tender ?? "").ToUpperInvariant();
            if (t != "CASH" && t != "CARD" && t != "CREDIT" && t != "SPLIT") t = sale.Tender;
            if (t != "CASH" && t != "CARD" && t != "CREDIT" && t != "SPLIT") t = "CASH";
            // A credit or split refund only where the original was paid that way.
            if (t == "CREDIT" && sale.Tender != "CREDIT") t = "CASH";
            if (t == "SPLIT" && sale.Tender != "SPLIT")
                t = sale.Tender == "CARD" ? "CARD" : "CASH";
            r.Tender = t;

            // gave holds earlier-returned quantity not yet charged to a line, and it is consumed
            // in sale-line order. Example: with lines A×3 and A×2, 3 returned before and 2 asked,
            // the first line is used up and yields nothing, while the second gives −2.
            Dictionary<string, decimal> gave = returnedBefore != null
                ? new Dictionary<string, decimal>(returnedBefore)
                : new Dictionary<string, decimal>();
            foreach (SaleLine l in sale.Lines)
            {
                decimal left;
                if (!ask.TryGetValue(l.ProductId, out left) || left <= 0) continue;
                decimal origQty = Math.Abs(l.Qty);
                decimal have;
                gave.TryGetValue(l.ProductId, out have);
                decimal used = Math.Min(origQty, Math.Max(0, have));
                gave[l.ProductId] = have - used;
                decimal take = Math.Min(origQty - used, left);
                if (take <= 0) continue;
                ask[l.ProductId] = left - take;

                // ShareDiscounts reassigns each return line's Discount afterwards, so the
                // proportional value set here is replaced.
                SaleLine neg = new SaleLine();
                neg.ProductId = l.ProductId;
                neg.Name = l.Name;
                neg.Category = l.Category;
                neg.Price = l.Price;
                neg.Cost = l.Cost;
                neg.Cook = l.Cook;
                neg.Modifiers = l.Modifiers;
                neg.Unit = l.Unit;
                neg.Lot = l.Lot ?? "";
                neg.Qty = -take;
                // The returned slice's own discount, negated.
                neg.Discount = origQty > 0
                    ? -Money.Round(l.Discount * take / origQty)
                    : 0;
                r.Lines.Add(neg);
            }

            // ShareDiscounts assigns ret.Discount outright, while ShareCharges reads ret.Total and
            // may add a remainder to ret.Discount. ShareCharges therefore has to run after the
            // discount shares, or its adjustment would be overwritten.
            ShareDiscounts(sale, r, returnedBefore);
            Promotions.ShareOnReturn(sale, r, returnedBefore);
            ShareCharges(sale, r, returnedBefore, refundedBefore);
            // Paid mirrors the total, and with CASH all of it is cash; with CARD or CREDIT the
            // cash and card fields are not set here.
            r.Paid = r.Total;
            if (r.Tender == "CASH") r.PaidCash = r.Total;
            if (r.Tender == "SPLIT")
            {
                // Reverse the original card share's proportion of the tender.
                decimal origAll = sale.PaidCash + sale.PaidCard;
                // Example: the sale paid 60 cash and 40 card and the return totals −50, so card is
                // Round(−50×40/100) = −20 and cash is −30. If nothing was paid originally, the
                // whole amount goes to cash.
                decimal rcard = origAll == 0 ? 0 : Money.Round(r.Total * sale.PaidCard / origAll);
                r.PaidCard = rcard;
                r.PaidCash = r.Total - rcard;
            }
            return r;
        }

        // A return takes each line's discount, and its slice of the sale's
        // discount, for exactly the quantity it brings back on top of what
        // earlier returns already took.
        public static void ShareDiscounts(Sale sale, Sale ret, Dictionary<string, decimal> returnedBefore)
        {
            // Returns quietly when either sale is missing. CarryLabels runs first and changes only
            // Label.
            if (sale == null || ret == null) return;
            CarryLabels(sale, ret, returnedBefore);
            int n = sale.Lines.Count;
            // before[i] is what earlier returns took from sale line i, filled in sale order as in
            // Build. now[i] is what this return takes, so two return lines of one product never
            // claim the same units.
            decimal[] before = new decimal[n];
            decimal[] now = new decimal[n];
            Dictionary<string, decimal> gave = returnedBefore != null
                ? new Dictionary<string, decimal>(returnedBefore)
                : new Dictionary<string, decimal>();
            for (int i = 0; i < n; i++)
            {
                SaleLine l = sale.Lines[i]; decimal have;
                if (!gave.TryGetValue(l.ProductId, out have) || have <= 0) continue;
                decimal used = Math.Min(Math.Abs(l.Qty), have);
                before[i] = used; gave[l.ProductId] = have - used;
            }
            decimal returnedGoods = 0;
            foreach (SaleLine rl in ret.Lines)
            {
                decimal left = Math.Abs(rl.Qty);
                decimal lineDiscount = 0;
                foreach (int i in LinesFor(sale, rl))
                {
                    if (left <= 0) break;
                    SaleLine pl = sale.Lines[i];
                    decimal q = Math.Abs(pl.Qty);
                    decimal free = q - before[i] - now[i];
                    if (free <= 0) continue;
                    decimal take = Math.Min(free, left);
                    // Each share is the rounded discount for the cumulative returned quantity
                    // minus the rounded amount for what came back before. Returning a line's units
                    // over any number of steps therefore sums to Money.Round of its whole
                    // Discount, with no rounding drift.
                    if (q > 0)
                        lineDiscount += Money.Round(pl.Discount * (before[i] + now[i] + take) / q)
                            - Money.Round(pl.Discount * (before[i] + now[i]) / q);
                    now[i] += take; left -= take;
                }
                rl.Discount = -lineDiscount;
                // returnedGoods collects the net value of the goods coming back, and is used below
                // to apportion the sale-level discount.
                returnedGoods += Math.Abs(rl.Gross) - lineDiscount;
            }
            decimal sub = sale.Subtotal;
            // Without a sale discount or a positive subtotal nothing is apportioned, and
            // ret.Discount is zeroed.
            if (sale.Discount == 0 || sub <= 0) { ret.Discount = 0; return; }
            decimal goodsBefore = 0;
            // goodsBefore prices what earlier returns took: whole lines at Gross, and partial ones
            // at quantity times Price less their line-discount share.
            for (int i = 0; i < n; i++)
            {
                SaleLine l = sale.Lines[i]; decimal q = Math.Abs(l.Qty);
                if (before[i] > 0 && q > 0)
                    goodsBefore += (before[i] >= q ? l.Gross : Money.Round(before[i] * l.Price))
                        - Money.Round(l.Discount * before[i] / q);
            }
            // The same telescoping difference is applied to sale.Discount, in proportion to goods
            // out of Subtotal. Example: a discount of 10 on a subtotal of 100, with 40 of goods
            // returned before and 30 now, gives 10×70/100 − 10×40/100 = 3, stored as −3.
            ret.Discount = -(Money.Round(sale.Discount * (goodsBefore + returnedGoods) / sub)
                - Money.Round(sale.Discount * goodsBefore / sub));
        }

        // Which sale lines each return line draws from, after what earlier
        // returns already used.
        internal static void Match(Sale sale, Sale ret,
            Dictionary<string, decimal> returnedBefore,
            out decimal[] before, out decimal[] now,
            out List<KeyValuePair<int, decimal>>[] spans)
        {
            // Uses the same allocation as ShareDiscounts but records it: spans[r] lists (sale line
            // index, quantity) pairs for return line r in LinesFor order. Any return quantity
            // beyond the free units stays unallocated.
            int n = sale.Lines.Count;
            before = new decimal[n];
            now = new decimal[n];
            spans = new List<KeyValuePair<int, decimal>>[ret.Lines.Count];
            Dictionary<string, decimal> gave = returnedBefore != null
                ? new Dictionary<string, decimal>(returnedBefore)
                : new Dictionary<string, decimal>();
            for (int i = 0; i < n; i++)
            {
                SaleLine l = sale.Lines[i]; decimal have;
                if (!gave.TryGetValue(l.ProductId, out have) || have <= 0) continue;
                decimal used = Math.Min(Math.Abs(l.Qty), have);
                before[i] = used; gave[l.ProductId] = have - used;
            }
            for (int r = 0; r < ret.Lines.Count; r++)
            {
                spans[r] = new List<KeyValuePair<int, decimal>>();
                decimal left = Math.Abs(ret.Lines[r].Qty);
                foreach (int i in LinesFor(sale, ret.Lines[r]))
                {
                    if (left <= 0) break;
                    decimal take = Math.Abs(sale.Lines[i].Qty) - before[i] - now[i];
                    if (take <= 0) continue;
                    decimal give = Math.Min(take, left);
                    spans[r].Add(new KeyValuePair<int, decimal>(i, give));
                    now[i] += give; left -= give;
                }
            }
        }

        // Lines of equal price, name and modifiers come back first.
        internal static List<int> LinesFor(Sale sale, SaleLine r)
        {
            // Only lines of the same product are listed, and null names and modifiers compare as
            // empty. Exact matches keep sale order and come before the others, so a return at a
            // changed price still falls back to any line of the product.
            List<int> same = new List<int>(), rest = new List<int>();
            for (int i = 0; i < sale.Lines.Count; i++)
            {
                SaleLine l = sale.Lines[i];
                if (l.ProductId != r.ProductId) continue;
                bool exact = l.Price == r.Price && (l.Name ?? "") == (r.Name ?? "")
                    && (l.Modifiers ?? "") == (r.Modifiers ?? "");
                (exact ? same : rest).Add(i);
            }
            same.AddRange(rest);
            return same;
        }

        // A label reduction comes back only with a whole, untouched line.
        static void CarryLabels(Sale sale, Sale ret, Dictionary<string, decimal> returnedBefore)
        {
            // When no sale line has a label, the matching pass is skipped.
            bool any = false;
            foreach (SaleLine l in sale.Lines)
                if (l.LabelApplies) { any = true; break; }
            if (!any) return;
            decimal[] before, now; List<KeyValuePair<int, decimal>>[] spans;
            Match(sale, ret, returnedBefore, out before, out now, out spans);
            for (int ri = 0; ri < ret.Lines.Count; ri++)
            {
                SaleLine rl = ret.Lines[ri];
                // A label is copied only when the return line draws from exactly one sale line.
                // That line must have nothing returned before, its whole quantity must come back
                // and the price must be unchanged; otherwise the return line's Label is left as it
                // is.
                if (spans[ri].Count != 1) continue;
                SaleLine pl = sale.Lines[spans[ri][0].Key];
                if (before[spans[ri][0].Key] != 0 || spans[ri][0].Value < Math.Abs(pl.Qty)
                    || Math.Abs(rl.Qty) != Math.Abs(pl.Qty) || rl.Price != pl.Price)
                    continue;
                if (!pl.LabelApplies) continue;
                // The absolute value is negated, so the return's label is negative whatever sign
                // the sale stored.
                rl.Label = -Math.Abs(pl.Label);
            }
        }

        /// <summary>
        /// Gives the net value of the quantities in qty: whole lines at Total, partial ones at
        /// quantity times Price less their line-discount share. It then takes off the same
        /// proportion of the sale discount when there is one and Subtotal is positive. qty needs
        /// one entry per sale line.
        /// </summary>
        static decimal GoodsOf(Sale sale, decimal[] qty)
        {
            decimal goods = 0;
            for (int i = 0; i < sale.Lines.Count; i++)
            {
                SaleLine l = sale.Lines[i]; decimal q = Math.Abs(l.Qty);
                if (qty[i] <= 0 || q <= 0) continue;
                goods += qty[i] >= q ? l.Total : Money.Round(qty[i] * l.Price)
                    - Money.Round(l.Discount * qty[i] / q);
            }
            decimal sub = sale.Subtotal;
            if (sale.Discount == 0 || sub <= 0) return goods;
            return goods - Money.Round(sale.Discount * goods / sub);
        }

        // Service and VAT come back as fixed amounts, in proportion to the goods
        // this return moves on top of earlier returns.
        public static void ShareCharges(Sale sale, Sale ret,
            Dictionary<string, decimal> returnedBefore, decimal? refundedBefore)
        {
            if (sale == null || ret == null) return;
            // These are cleared first, so a return on a sale without service or VAT carries
            // neither.
            ret.ServiceFixed = null;
            ret.VatFixed = null;
            decimal[] before, now; List<KeyValuePair<int, decimal>>[] spans;
            Match(sale, ret, returnedBefore, out before, out now, out spans);
            int n = sale.Lines.Count;
            decimal[] afterQty = new decimal[n];
            // every is true only when each sale line is fully returned after this return; an empty
            // sale never counts as complete.
            bool every = n > 0;
            for (int i = 0; i < n; i++)
            {
                afterQty[i] = before[i] + now[i];
                if (afterQty[i] < Math.Abs(sale.Lines[i].Qty)) every = false;
            }
            decimal saleNet = sale.Net;
            decimal goodsBefore = GoodsOf(sale, before);
            decimal goodsAfter = GoodsOf(sale, afterQty);
            // Each charge share is a difference of rounded cumulative shares of the goods over
            // sale.Net, so successive returns add up. Example: VAT of 15 on a net of 100, with
            // goods of 0 before and 40 after, gives 6, stored as −6.
            Func<decimal, decimal> reduce = (whole) =>
                (whole == 0 || saleNet <= 0) ? 0
                    : Money.Round(whole * goodsAfter / saleNet)
                      - Money.Round(whole * goodsBefore / saleNet);
            if (sale.ServicePercent > 0) ret.ServiceFixed = -reduce(sale.Service);
            if (sale.VatPercent > 0) ret.VatFixed = -reduce(sale.Vat);

            // A small rest against what is still refundable is folded into the
            // discount; a return that completes the sale takes all of it.
            if (!refundedBefore.HasValue) return;
            decimal original = sale.Total;
            // priorGiven is what can still be refunded: the sale total less what was refunded
            // before, never below zero. full is this return's refund.
            decimal priorGiven = Math.Max(0, original - refundedBefore.Value);
            decimal full = -ret.Total;
            // Example: a total of 10.00 with 6.67 refunded before and a completing return worth
            // 3.34 gives rest = 3.33 − 3.34 = −0.01, within tolerance, so −0.01 is added to
            // ret.Discount. A partial return is adjusted only when it would exceed what is
            // refundable, and a rest above the tolerance is left alone.
            decimal rest = (every ? priorGiven : Math.Min(full, priorGiven)) - full;
            if (rest != 0 && Math.Abs(rest) <= RemainderTolerance) ret.Discount += rest;
        }

        // The largest remainder folded into a return's discount.
        public static readonly decimal RemainderTolerance = 0.05m;

        // What the customer is handed back.
        public static decimal Refund(Sale ret) { return -ret.Total; }
    }
}
