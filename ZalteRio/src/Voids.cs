/*
 * Builds a VOID record that mirrors a sale, with every amount negated.
 */
using System;

namespace ZalteRio
{
    public static class Voids
    {
        public static Sale NegativeCopy(Sale sale, string cashier, DateTime now)
        {
            Sale v = new Sale();
            v.Kind = "VOID";
            // Keeps the sale's own receipt number and Number, whereas Returns.Build stores them in
            // RefNo and RefNumber.
            v.ReceiptNo = sale.ReceiptNo;
            v.Number = sale.Number ?? "";
            // The void is stamped with the supplied time, not the sale's time.
            v.Time = now;
            v.Tender = sale.Tender;
            v.VatPercent = sale.VatPercent;
            v.VatAdded = sale.VatAdded;
            v.ServicePercent = sale.ServicePercent;
            v.CustomerId = sale.CustomerId;
            v.CustomerName = sale.CustomerName;
            v.Table = sale.Table;
            v.PriceLevel = sale.PriceLevel;
            v.RefNo = sale.RefNo;
            v.Discount = -sale.Discount;
            v.Paid = -sale.Paid;
            v.PaidCash = -sale.PaidCash;
            v.PaidCard = -sale.PaidCard;
            v.Cashier = cashier ?? "";
            // Every line is copied with its quantity, discount and label negated, and the lines
            // are in place before Promotions.Negate runs.
            foreach (SaleLine l in sale.Lines)
            {
                SaleLine n = new SaleLine();
                n.ProductId = l.ProductId; n.Name = l.Name; n.Category = l.Category;
                n.Price = l.Price; n.Cost = l.Cost; n.Cook = l.Cook;
                n.Modifiers = l.Modifiers; n.Unit = l.Unit; n.Lot = l.Lot ?? "";
                n.Qty = -l.Qty; n.Discount = -l.Discount; n.Label = -l.Label;
                v.Lines.Add(n);
            }
            // Promotions are reversed with the sale.
            Promotions.Negate(sale, v);
            v.PromoUnverified = -sale.PromoUnverified;
            // A dine-in ticket is carried as its reversal.
            if (sale.Order != null) v.Order = sale.Order.ForReversal();

            v.Seller = sale.Seller ?? "";
            v.SellerName = sale.SellerName ?? "";
            return v;
        }
    }
}
