using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // One product line of an order - what was ORDERED, and what has arrived of
    // it so far. Received only ever grows, through receiving; an order is done
    // when every line's Received has caught up with its Qty.
    public class PoLine
    {
        public string ProductId = "";
        public string ProductName = "";
        public string Barcode = "";
        public decimal Qty;        // units on order
        public decimal Received;   // units received so far
        public decimal UnitCost;   // what it is to cost - the receipt's own figure
        // The pack hangs off the LINE, not just the product: a later edit can
        // change the product's pack, and an order must still say what was
        // ordered then - same doctrine as UnitCost. Packs is the orderer's
        // input only (0 = entered loose); Qty is the truth.
        public int Packs;
        public decimal UnitsPerPack;

        /// <summary>
        /// Over-receipt never makes Outstanding negative, so order totals never subtract for it.
        /// </summary>
        public decimal Outstanding { get { return Math.Max(0m, Qty - Received); } }
        /// <summary>
        /// Over-received lines count as done too.
        /// </summary>
        public bool Done { get { return Received >= Qty; } }
        public decimal Total { get { return Qty * UnitCost; } }
        public decimal ReceivedTotal { get { return Received * UnitCost; } }
    }

    public class PurchaseOrder
    {
        public const string Open = "OPEN";
        public const string Partial = "PARTIAL";
        public const string Closed = "CLOSED";
        public const string Cancelled = "CANCELLED";

        public string Id = "";
        public int No;                       // printed as PO-<No>
        public DateTime Time;                // when it was written, in the till's clock
        public string SupplierId = "";       // "" when no contact applies - the common case
        public string SupplierName = "";     // what is OWED and what is PRINTED - survives a deleted contact
        public string Status = "OPEN";
        /// <summary>
        /// Expected and ClosedAt use MinValue as "none", and Text writes them blank.
        /// </summary>
        public DateTime Expected;            // MinValue = none - never 0 (the n/a doctrine)
        public string Note = "";
        public string Cashier = "";
        public DateTime ClosedAt;            // MinValue = still open
        public string ClosedBy = "";
        public Stamp Stamp = new Stamp();
        public List<PoLine> Lines = new List<PoLine>();

        /// <summary>
        /// Only OPEN and PARTIAL orders take deliveries, closing or cancelling.
        /// </summary>
        public bool IsOpen { get { return Status == Open || Status == Partial; } }

        public string Number { get { return "PO-" + System.Convert.ToString(No, Fmt.Inv); } }

        public decimal Total
        {
            get { decimal t = 0m; foreach (PoLine l in Lines) t += l.Total; return t; }
        }

        public decimal ReceivedTotal
        {
            get { decimal t = 0m; foreach (PoLine l in Lines) t += l.ReceivedTotal; return t; }
        }

        public decimal OutstandingTotal
        {
            // Outstanding is clamped per line, so a line received over its Qty does not offset
            // another line's shortfall.
            get { decimal t = 0m; foreach (PoLine l in Lines) t += l.Outstanding * l.UnitCost; return t; }
        }

        public decimal OutstandingQty
        {
            get { decimal t = 0m; foreach (PoLine l in Lines) t += l.Outstanding; return t; }
        }

        /// <summary>
        /// Returns the first line with this product. FromCsv merges repeated codes so that one line
        /// per product holds.
        /// </summary>
        public PoLine Line(string productId)
        {
            foreach (PoLine l in Lines) if (l.ProductId == productId) return l;
            return null;
        }
    }
}
