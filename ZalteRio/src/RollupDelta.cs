namespace ZalteRio
{
    using System;
    using System.Collections.Generic;

    // The value a sale adds to, or takes from, one day's totals, in whole minor units.
    //
    // Pure - no persistence - so every path that applies or undoes a sale computes the same answer.
    // A void counts minus one receipt; a return counts no receipt and books its value as a refund.
    public sealed class RollupDelta
    {
        /// <summary>
        /// Keyed by product id and category; the Order lists keep first-seen order, since a
        /// dictionary keeps none.
        /// </summary>
        public readonly Dictionary<string, LineDelta> Products = new Dictionary<string, LineDelta>();
        public readonly Dictionary<string, LineDelta> Categories = new Dictionary<string, LineDelta>();
        public readonly List<string> ProductOrder = new List<string>();
        public readonly List<string> CategoryOrder = new List<string>();

        public sealed class LineDelta
        {
            public long Qty;
            public long Sales;
            public long Cost;
            public long SalesX;      // sales ex-VAT
            public string Name = "";
            public string Category = "";
        }

        public long Sales, Net, Receipts, Voids, Returns, Refunds, Items, Cost, Discounts, Service, Vat, ProfitGross, ProfitGoods;
        public long Cash, Card, Credit, SplitCash, SplitCard, Points, PointsEarned, PointsRedeemed, PromoSaving, PromoUnverified;

        // The card part broken down by payment channel, with a receipt count per channel.
        public long CardTerminal, CardQr, CardManual, CardTerminalCount, CardQrCount, CardManualCount;

        // Gross profit, straight off the sale.
        public static decimal ProfitGrossOf(Sale s) { return s.Profit; }

        // Profit on goods only, straight off the sale.
        public static decimal ProfitGoodsOf(Sale s) { return s.GoodsProfit; }

        // The cost of goods, from the same number the sale itself carries.
        public static decimal CostOf(Sale s) { return s.CostOfGoods; }

        // The whole rollup for one sale, from the sale alone.
        public static RollupDelta Of(Sale s)
        {
            return Of(s, true);
        }

        // shareReceiptDiscount = share a receipt-level discount across the lines, for both the
        // product and the category cut. Without it each line keeps its own total.
        public static RollupDelta Of(Sale s, bool shareReceiptDiscount)
        {
            RollupDelta d = new RollupDelta();
            bool isVoid = s.Kind == "VOID";
            bool isReturn = s.Kind == "RETURN";
            d.Sales = Money.ToMinor(s.Total);
            d.Net = Money.ToMinor(s.Net);
            // Receipts is -1 for a void, 0 for a return and 1 otherwise, so applying a void
            // cancels its sale's receipt.
            d.Receipts = isVoid ? -1 : (isReturn ? 0 : 1);
            d.Voids = isVoid ? 1 : 0;
            d.Returns = isReturn ? 1 : 0;
            // A return is booked whole under Refunds.
            d.Refunds = isReturn ? Money.ToMinor(-s.Total) : 0;
            // Item counts are kept in thousandths so weighed quantities stay whole numbers.
            d.Items = Money.ToThousandths(s.ItemCount);
            d.Cost = Money.ToMinor(CostOf(s));
            d.Discounts = Money.ToMinor(s.TotalDiscount);
            d.Service = Money.ToMinor(s.Service);
            d.Vat = Money.ToMinor(s.Vat);
            d.ProfitGross = Money.ToMinor(ProfitGrossOf(s));
            d.ProfitGoods = Money.ToMinor(ProfitGoodsOf(s));
            // A credit sale books the whole total as credit; no cash, card or channel figures.
            if (s.Tender == "CREDIT") { d.Credit = d.Sales; }
            else { d.Cash = Money.ToMinor(s.CashPart); d.Card = Money.ToMinor(s.CardPart); }
            // A split sale also keeps what was paid in cash and by card.
            if (s.Tender == "SPLIT")
            {
                d.SplitCash = Money.ToMinor(s.PaidCash);
                d.SplitCard = Money.ToMinor(s.PaidCard);
            }
            if (s.Tender != "CREDIT")
            {
                // The card part breaks down by channel; manual is what the terminal and QR do not cover.
                CardSplit cs = SalePayments.Split(s);
                d.CardTerminal = Money.ToMinor(cs.Terminal);
                d.CardQr = Money.ToMinor(cs.Qr);
                // Manual is the remainder, so the three channels always add up to Card exactly.
                d.CardManual = d.Card - d.CardTerminal - d.CardQr;
                // The card count goes on every channel with a value behind it.
                int cards = ShiftMath.CardCount(s);
                if (d.CardTerminal != 0) { d.CardTerminalCount = cards; }
                if (d.CardQr != 0) { d.CardQrCount = cards; }
                // One card count goes on each channel with a value, so channel counts may add up
                // to more than the receipt's card payments.
                if (d.CardManual != 0) { d.CardManualCount = cards; }
            }
            d.Points = Money.ToMinor(s.PointsPaid);
            d.PointsEarned = s.PointsEarned;
            d.PointsRedeemed = s.PointsRedeemed;
            d.PromoSaving = Money.ToMinor(s.PromoSaving);
            d.PromoUnverified = Money.ToMinor(s.PromoUnverified);

            // Per-line nets, falling back to each line's own total.
            decimal[] nets = shareReceiptDiscount ? s.LineNets() : null;
            if (nets == null)
            {
                nets = new decimal[s.Lines.Count];
                for (int nIdx = 0; nIdx < nets.Length; nIdx++) { nets[nIdx] = s.Lines[nIdx].Total; }
            }
            decimal[] exes = s.LinesExVat(nets);
            for (int i = 0; i < s.Lines.Count; i++)
            {
                SaleLine ln = s.Lines[i];
                // Each line is rounded to minor units on its own, so line sums may differ from
                // Sales by rounding.
                long l = Money.ToMinor(nets[i]);
                long lx = Money.ToMinor(exes[i]);
                LineDelta ld;
                // Repeated lines of one product merge; name and category come from the first line
                // seen.
                if (!d.Products.TryGetValue(ln.ProductId, out ld))
                {
                    ld = new LineDelta();
                    ld.Name = ln.Name;
                    ld.Category = ln.Category ?? "";
                    d.Products[ln.ProductId] = ld;
                    d.ProductOrder.Add(ln.ProductId);
                }
                ld.Qty += Money.ToThousandths(ln.Qty);
                ld.Sales += l;
                ld.SalesX += lx;
                ld.Cost += Money.ToMinor(ln.CostTotal);
                // A null category is grouped as empty.
                string cat = ln.Category ?? "";
                LineDelta cd;
                if (!d.Categories.TryGetValue(cat, out cd))
                {
                    cd = new LineDelta();
                    cd.Category = cat;
                    d.Categories[cat] = cd;
                    d.CategoryOrder.Add(cat);
                }
                cd.Qty += Money.ToThousandths(ln.Qty);
                cd.Sales += l;
                cd.SalesX += lx;
                cd.Cost += Money.ToMinor(ln.CostTotal);
            }
            return d;
        }
    }

    // Profit figures in integer minor units. Pure: no driver, no settings.
    public static class ProfitMath
    {
        // Sales less VAT.
        public static long RevenueExVat(long sales, long vat) { return sales - vat; }

        // Sales less VAT and cost.
        public static long Profit(long sales, long vat, long cost) { return sales - vat - cost; }

        // The goods-only share of the sale ex-VAT. Any VAT not covered by sales - net - service is
        // taken off net, in proportion to net's share of net + service when there is a service part.
        public static long GoodsExVat(long sales, long net, long service, long vat)
        {
            long salesexvat = sales - net - service;
            // under is the VAT that sales - net - service does not already account for; zero
            // leaves net untouched.
            long under = vat - salesexvat;
            if (under == 0) { return net; }
            long pre = net + service;
            // With no service part, or net + service zero, all of under comes off net; else net's
            // share: under 10, net 300, service 100 takes 8.
            long share = pre == 0 || service == 0
                ? under
                : (long)Math.Round((decimal)under * net / pre,
                    MidpointRounding.AwayFromZero);
            return net - share;
        }

        // Goods-only profit, unclamped.
        public static long GoodsProfit(long sales, long net, long service, long vat, long cost)
        { return GoodsExVat(sales, net, service, vat) - cost; }

        // Sales ex-VAT plus the uncovered remainder scaled by ratio, rounded once.
        public static long ExVat(long sales, long salesX, long covered, decimal ratio)
        {
            long remainder = sales - covered;
            // remainder * ratio is rounded once, away from zero: remainder 5, ratio 0.5 adds 3.
            return salesX + (remainder == 0 ? 0 : (long)Math.Round(remainder * ratio, MidpointRounding.AwayFromZero));
        }

        // The goods-only share of net; 1 when there is no net.
        public static decimal GoodsRatio(long sales, long net, long service, long vat)
        {
            // net 0 gives ratio 1 to avoid dividing by zero.
            return net == 0 ? 1m : (decimal)GoodsExVat(sales, net, service, vat) / net;
        }
    }
}
