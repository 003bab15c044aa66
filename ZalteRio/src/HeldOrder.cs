using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    /// <summary>One payment towards an open order. An order can be paid in several
    /// parts — some now, the rest at pickup — and a part belongs to the sale that is
    /// printed when the order is finally closed, so every cash drawer still adds up.</summary>
    public class HeldPart
    {
        public decimal Amount;
        public DateTime Time;
        /// <summary>
        /// Defaults to cash when a part is recorded without a tender.
        /// </summary>
        public string Tender = "CASH";
        public string Cashier = "";
    }

    /// <summary>A sale that is parked rather than paid — "put on hold". It keeps the
    /// lines and the discount so the cashier can start another sale, whose own lines
    /// overwrite the live list, and pick this one up again later without retyping it.</summary>
    public class HeldOrder
    {
        public int No;
        public DateTime Time;
        public string Table = "";
        public string Cashier = "";
        public decimal Discount;
        public string CustomerId = "";
        public string CustomerName = "";
        public List<SaleLine> Lines = new List<SaleLine>();

        // The number of a bill printed for this order. Remembering it answers which
        // kitchen ticket belongs to THIS order instead of guessing by floor and table.
        public int TicketNo;
        /// <summary>
        /// Total subtracts the discount from the sum of the lines; it can go negative if the
        /// discount exceeds the lines.
        /// </summary>
        public int PartOf;

        public decimal Total
        {
            get { decimal t = 0; foreach (var l in Lines) t += l.Total; return t - Discount; }
        }

        public string SplitFrom = "";

        /// <summary>The bill number the kitchen knows this order by: the printed ticket's
        /// when there is one, its own number (<see cref="No"/>) otherwise.</summary>
        public int KitchenNo { get { return TicketNo > 0 ? TicketNo : No; } }
        /// <summary>Payments taken so far against this order, in the sequence they were
        /// taken. The running total of an order is NOT stored, and deliberately: it is
        /// the sum of the lines, so nothing has to be kept in step after a discount is
        /// typed or a part is paid.</summary>
        public List<HeldPart> Parts = new List<HeldPart>();
        /// <summary>
        /// PartsTotal is stored separately from PartsPaid, which is always summed from Parts.
        /// </summary>
        public decimal PartsTotal;
        public decimal PartsPaid
        {
            get { decimal t = 0; foreach (var p in Parts) t += p.Amount; return t; }
        }

        /// <summary>The planned amounts of the parts.</summary>
        public List<decimal> PartPlan = new List<decimal>();

        /// <summary>The order this began from, if any.</summary>
        public OrderInfo Order;

        public string Seller = "";
        public string SellerName = "";
        public int Guests;
        public string KitchenNote = "";

        public Sale ToSale()
        {
            var s = new Sale {
                ReceiptNo = No, Time = Time, Table = Table, Cashier = Cashier,
                Discount = Discount, CustomerId = CustomerId, CustomerName = CustomerName,
                // The seller of an order is an attribution of the BILL, not of the table.
                SplitFrom = SplitFrom ?? "", Order = Order == null ? null : Order.Clone(),
                Seller = Seller ?? "", SellerName = SellerName ?? "", Guests = Guests,
                KitchenNote = KitchenNote ?? ""
            };
            // The lines are shared, not copied: changing a SaleLine through the sale also changes
            // it on the held order.
            foreach (var l in Lines) s.Lines.Add(l);
            return s;
        }
    }
}
