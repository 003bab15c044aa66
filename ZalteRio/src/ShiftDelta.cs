namespace ZalteRio
{
    using System;

    // The delta one sale (or void or return) adds to a shift's register, in whole minor
    // units. Pure: no driver, no settings, and no floats.
    //
    // The tender-to-column mapping is credit => CreditSales, everything else => CashSales + CardSales.
    public sealed class ShiftDelta
    {
        /// <summary>
        /// Unlike RollupDelta, a void books Receipts 0 and Voids 1 here, not a receipt of minus
        /// one.
        /// </summary>
        public long Receipts, Returns, Voids, Sales, CashSales, CardSales, CreditSales, Discounts, Refunds, Vat, Service, Items, PointsSales;
        public long CardTerminal, CardQr, CardManual, CardTerminalCount, CardQrCount, CardManualCount;
        public long DriverCash;

        public static ShiftDelta Of(Sale s)
        {
            ShiftDelta d = new ShiftDelta();
            d.Sales = Money.ToMinor(s.Total);
            d.Discounts = Money.ToMinor(s.TotalDiscount);
            d.Vat = Money.ToMinor(s.Vat);
            d.Service = Money.ToMinor(s.Service);
            d.Items = Money.ToThousandths(s.ItemCount);
            if (s.Tender == "CREDIT")
            {
                d.CreditSales = d.Sales;
            }
            else
            {
                // The cash and the card the sale actually left through the till.
                d.CashSales = Money.ToMinor(s.CashPart);
                d.CardSales = Money.ToMinor(s.CardPart);
            }

            // The card part broken down by channel; the cash figure is left untouched.
            if (s.Tender != "CREDIT")
            {
                CardSplit cs = SalePayments.Split(s);
                d.CardTerminal = Money.ToMinor(cs.Terminal);
                d.CardQr = Money.ToMinor(cs.Qr);
                // Manual is the remainder, not a share of its own.
                d.CardManual = d.CardSales - d.CardTerminal - d.CardQr;
                // The card count goes on every channel with a value behind it.
                int cards = ShiftMath.CardCount(s);
                // The card count goes on every channel with a value, so the sum across channels
                // may exceed the receipts.
                if (d.CardTerminal != 0) { d.CardTerminalCount = cards; }
                if (d.CardQr != 0) { d.CardQrCount = cards; }
                if (d.CardManual != 0) { d.CardManualCount = cards; }
            }
            d.PointsSales = Money.ToMinor(s.PointsPaid);
            d.DriverCash = Money.ToMinor(DeliveryMath.DriverCash(s));
            if (s.Kind == "VOID")
            {
                d.Voids = 1;
            }
            else if (s.Kind == "RETURN")
            {
                d.Returns = 1;
                // Total is negated, so a negative return total books a positive refund.
                d.Refunds = Money.ToMinor(-s.Total);
            }
            else
            {
                d.Receipts = 1;
            }
            return d;
        }

        // The cash the drawer should hold.
        public static long Expected(long floatAmount, long cashSales, long creditPayments, long cashIn, long cashOut)
        {
            return floatAmount + cashSales + creditPayments + cashIn - cashOut;
        }

        // The same, less the cash delivery drivers still hold, plus what they handed in.
        public static long Expected(long floatAmount, long cashSales, long creditPayments, long cashIn, long cashOut, long driverCash, long driverIn)
        {
            // Driver cash is still out, so it is taken off; what drivers handed in comes back.
            return Expected(floatAmount, cashSales, creditPayments, cashIn, cashOut) - driverCash + driverIn;
        }
    }
}
