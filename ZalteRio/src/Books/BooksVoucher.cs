/*
 * Plain data classes for supplier bills, supplier payments and expense vouchers, holding amounts
 * as whole numbers. They carry no logic. BooksPaymentControls reads a bill payment's supplier,
 * branch, unapplied amount and advance-asset flag to build control-account lines.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio.Books
{
    /// Persisted supplier invoice (bill) snapshot.
    public sealed class BooksBill
    {
        public string Id = "";
        public string Kind = "bill";
        public string Number = "";
        public string SupplierNumber = "";
        public string Supplier = "";
        /// <summary>
        /// A new bill is assigned to the "main" branch until one is set.
        /// </summary>
        public string Branch = "main";
        public string Day = "";
        public string Due = "";
        public string Currency = "";
        public string Status = "draft";
        // Base currency and its rate in millionths.
        public string BaseCurrency = "";
        /// <summary>
        /// The default of 1000000 stands for a rate of exactly 1. Example: 1250000 means a rate of
        /// 1.25.
        /// </summary>
        public long Fx = 1000000L;
        public string AllocationJournal = "";
        public string AllocationDay = "";
        public bool SourceReady;
        /// <summary>
        /// The Base-prefixed amounts hold the bill's figures in BaseCurrency, next to the
        /// document-currency Total, Tax, Net and Balance.
        /// </summary>
        public long BaseTotal, BaseTax, BaseNet, BaseBalance;
        public long Version;
        public long DocumentDiscount;
        public long Subtotal, Discount, Net, Tax, Total, Paid, Balance;
        public long ExistingAmount, ExistingPaid;
        public bool Inclusive;
        public string Notes = "";
        public string Journal = "";
        public string By = "";
        public string SourceKind = "";
        public string SourceId = "";
        public string SourceMonth = "";
        public string SourceFingerprint = "";
        public string PayFrom = "";
        public BooksContact Contact = new BooksContact();
        public List<BooksDocumentLine> Lines = new List<BooksDocumentLine>();
        public List<BooksAllocation> Allocations = new List<BooksAllocation>();
    }

    /// Persisted payment-made transaction.
    public sealed class BooksBillPayment
    {
        public string Id = "";
        public string Number = "";
        public string Supplier = "";
        public string Day = "";
        public string Branch = "main";
        public string Method = "bank";
        public string Account = "";
        public string Reference = "";
        /// <summary>
        /// Unallocated is what BooksPaymentControls posts for the supplier. Build adds its change
        /// to the branch control line, and Reclassify requires it to be zero or more.
        /// </summary>
        public long Amount, Unallocated, Settled;
        public string Journal = "";
        public string By = "";
        public string AllocationJournal = "";
        public string AllocationDay = "";
        public long Version;
        public string AdvanceJournal = "";
        public string AdvanceDay = "";
        public string AdvanceReason = "";
        /// <summary>
        /// When set, Build posts the unapplied part to supplier advances rather than payables, and
        /// Reclassify refuses the payment.
        /// </summary>
        public bool AdvanceAsset;
        public List<BooksAllocation> Allocations = new List<BooksAllocation>();
        public string WithholdingCode = "";
        public string WithholdingAccount = "";
        public long WithholdingBase, Withheld, WithholdingRate;
    }

    /// Persisted shared expense voucher.
    public sealed class BooksExpense
    {
        public string Id = "";
        public string Number = "";
        public string Day = "";
        /// <summary>
        /// Like bills and payments, an expense defaults to the "main" branch.
        /// </summary>
        public string Branch = "main";
        public string Payee = "";
        public string Memo = "";
        public string Kind = "expense";
        public bool Inclusive;
        public string Method = "cash";
        public string Account = "";
        public long Version;
        public long Total, Net, Tax, Distance, Rate, Days;
        public string Journal = "";
        public string By = "";
        public List<BooksDocumentLine> Lines = new List<BooksDocumentLine>();
    }
}
