/*
 * Plain data records for customers, suppliers, supplier payables, expenses, stock receipts and
 * customer credit ledger entries. The two ledger entry types store their kind as a Type string.
 * Reduces and Signed turn that into a signed amount, so a list of entries can be summed into a
 * balance. Receiving works out its value from quantity and unit cost.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public class Customer
    {
        public string Id = "";
        public string Name = "";
        public string Phone = "";
        public string Note = "";
        public bool Wholesale;
        public decimal Balance;
        public string TaxNo = "";
        public long CreditLimit = -1;
        public long Points;
        public DateTime LastActivity;
        /// <summary>
        /// Starts as an empty list, so addresses can be added without a null check.
        /// </summary>
        public List<CustomerAddress> Addresses = new List<CustomerAddress>();
    }

    public class Supplier
    {
        public string Id = "";
        public string Name = "";
        public string Phone = "";
        public string Note = "";
    }

    public class PayableEntry
    {
        public const string Invoice = "INVOICE";
        public const string Payment = "PAYMENT";
        public const string Credit = "CREDIT";
        /// <summary>
        /// CreditMark is lower case and differs from Credit, so Reduces, which compares exactly,
        /// does not treat it as a credit type.
        /// </summary>
        public const string CreditMark = "credit";

        public DateTime Time;
        public string Type = Invoice;
        public string SupplierId = "";
        public string SupplierName = "";
        public decimal Amount;
        public string Note = "";
        public string Cashier = "";
        public Stamp Stamp = new Stamp();

        /// <summary>
        /// Only the exact strings PAYMENT and CREDIT reduce the amount owed; INVOICE and any other
        /// text, including different casing, add to it.
        /// </summary>
        public bool Reduces { get { return Type == Payment || Type == Credit; } }
        /// <summary>
        /// An invoice of 50 gives +50 and a payment of 50 gives -50, so summing Signed over a
        /// supplier's entries gives the net amount still owed.
        /// </summary>
        public decimal Signed { get { return Reduces ? -Amount : Amount; } }
    }

    public class Expense
    {
        public DateTime Time;
        public decimal Amount;
        public string Category = "";
        public string Note = "";
        public string Cashier = "";
        public Stamp Stamp = new Stamp();
    }

    public class Receiving
    {
        public DateTime Time;
        public string ProductId = "";
        public string ProductName = "";
        public decimal Qty;
        public string SupplierId = "";
        public string SupplierName = "";
        public decimal UnitCost;
        public DateTime Expiry;
        public string Cashier = "";
        public Stamp Stamp = new Stamp();

        public string LotId = "";
        public string LotRef = "";
        public string PoId = "";

        /// <summary>
        /// Not rounded: Qty 2.5 at UnitCost 1.333 gives 3.3325.
        /// </summary>
        public decimal Total { get { return Qty * UnitCost; } }
    }

    public class CreditEntry
    {
        public const string Charge = "CHARGE";
        public const string Payment = "PAYMENT";
        public const string Void = "VOID";
        public const string Return = "RETURN";

        public DateTime Time;
        public string Type = Charge;
        public string CustomerId = "";
        public string CustomerName = "";
        public decimal Amount;
        public string Note = "";
        public Stamp Stamp = new Stamp();

        public string Tender = "";
        public string Link = "";
        /// <summary>
        /// An empty tender counts as cash, and the comparison is case-sensitive, so "cash" does
        /// not.
        /// </summary>
        public bool IsCash { get { return Tender == "" || Tender == "CASH"; } }

        public int ReceiptNo;

        /// <summary>
        /// PAYMENT, VOID and RETURN lower the customer's balance, CHARGE raises it, and any
        /// unrecognised type also counts as raising it.
        /// </summary>
        public bool Reduces { get { return Type == Payment || Type == Void || Type == Return; } }
        public decimal Signed { get { return Reduces ? -Amount : Amount; } }
        /// <summary>
        /// Accepts only the four type constants, compared case-sensitively; null or any other text
        /// gives false.
        /// </summary>
        public static bool KnownType(string t)
        { return t == Charge || t == Payment || t == Void || t == Return; }
    }
}
