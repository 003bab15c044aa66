/*
 * One line of a sale. Gross uses a stored label amount when it matches quantity times price within
 * a small tolerance, and otherwise rounds quantity times price. Total and Profit take the line
 * discount off Gross. Display strings add modifiers in parentheses, with right-to-left marks
 * around them for right-to-left layouts.
 */
using System;

namespace ZalteRio
{
    public class SaleLine
    {
        public string ProductId = "";
        public string Name = "";
        public string Category = "";
        public decimal Qty;
        public decimal Price;
        public decimal Cost;
        public bool Cook = true;
        public string Modifiers = "";
        public string Unit = "";
        public decimal Discount;
        public string Restock = "";
        public string Lot = "";
        public bool ExpiredLot;
        public decimal Label;

        public decimal Gross
        {
            // A fitting label amount is used as it is, so a pre-priced item keeps its printed
            // total instead of a recomputed one.
            get { return LabelApplies ? Label : Money.Round(Qty * Price); }
        }

        public bool LabelApplies { get { return LabelFits(Label, Qty, Price); } }

        public static bool LabelFits(decimal label, decimal qty, decimal price)
        {
            // A label must share the sign of the quantity, so a return line with a negative
            // quantity needs a negative label.
            if (label == 0m || qty == 0m || price <= 0m) return false;
            if (Math.Sign(label) != Math.Sign(qty)) return false;
            decimal expect = qty * price;
            // Price 20 and quantity 1.5 expect 30 with a tolerance of about 0.01, so 30.01 fits
            // and 30.02 does not.
            return Math.Abs(label - expect) <= price * 0.0005m + 0.000001m;
        }

        public string Promo = "";
        public decimal PromoOff
        {
            get { return Fmt.IsBlank(Promo) ? 0m : Promotions.OffOf(Promo); }
        }

        public decimal ManualDiscount { get { return Discount - PromoOff; } }

        public decimal Total { get { return Gross - Discount; } }
        public decimal CostTotal { get { return Money.Round(Qty * Cost); } }
        /// <summary>
        /// Worked out from Qty × (Price − Cost) rather than from Gross, and not rounded.
        /// </summary>
        public decimal Profit { get { return Qty * (Price - Cost) - Discount; } }

        public string Display
        {
            get { return DisplayWith(Name); }
        }

        public string DisplayWith(string name)
        {
            return DisplayWith(name, false);
        }

        public string DisplayWith(string name, bool rtl)
        {
            if (Fmt.IsBlank(Modifiers)) return name;
            if (!rtl) return name + " (" + Modifiers + ")";
            // Right-to-left marks on both sides keep the parentheses and modifiers in place in
            // right-to-left text.
            return name + " " + Rlm + "(" + Modifiers + ")" + Rlm;
        }

        public string DisplayFor(bool rtl)
        {
            return DisplayWith(Name, rtl);
        }

        public const string Rlm = "\u200F";
    }
}
