using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// What one receipt amounted to, in minor units. Revenue is kept by what was
    /// sold and the takings by how they came in.
    public sealed class AccReceipt
    {
        /// Why the document exists: a sale, a return or a void.
        public string Kind = "SALE";
        /// The receipt number.
        public string Number = "";
        /// <summary>
        /// Printed as the document's reference number, alongside Number.
        /// </summary>
        public string RefNumber = "";
        /// The day the sale belongs to.
        public DateTime Day;
        /// When the sale rang, so the day's entries can be ordered.
        public DateTime Time;
        /// The outlet the sale rang at, so one ledger download can carry several
        /// tills and the owner can tell which one made each entry.
        public string Branch = "";
        /// The rate at the time, in hundredths of a percent.
        public long VatPctH;
        /// <summary>
        /// Total includes tax and service. For example, 11400 with Vat 1400 and ServiceExVat 0
        /// leaves GoodsExVat of 10000.
        /// </summary>
        public long Total;
        public long Vat;
        public long Service;
        /// The service charge net of its own tax.
        public long ServiceExVat;
        /// The whole of the bill's discount, recorded once for the bill.
        public long Discount;
        /// The bill's discount net of the tax it takes back out.
        public long DiscountExVat;
        /// Physical cash taken.
        public long Cash;
        /// Paid by card, less any part booked to the terminal or the QR clearing.
        public long Card;
        /// The card part paid through the terminal and through the QR stand;
        /// zero when not split.
        public long CardTerminal;
        public long CardQr;
        /// Left on the customer's credit.
        public long Credit;
        /// Loyalty points the customer spent.
        public long Points;
        /// The cost of what sold.
        public long Cost;
        /// <summary>
        /// Printed party details. Each defaults to empty rather than null.
        /// </summary>
        public string CustomerId = "";
        public string CustomerName = "";
        public string Cashier = "";
        /// The categories and what each line was worth, because every category can
        /// be its own revenue account.
        public readonly List<AccReceiptLine> Lines = new List<AccReceiptLine>();

        /// Whether this counts as a sale rather than a void or a return.
        public bool IsSale => Kind != "VOID" && Kind != "RETURN";

        /// What the goods were worth on their own, without the tax and without the
        /// service.
        public long GoodsExVat => Total - Vat - ServiceExVat;

        /// The collection key, once per receipt.
        public string Key => Branch + "#" + Number;

        /// Reads one saved sale.
        public static AccReceipt Of(Sale s)
        {
            return Of(s, Money.ToMinor(s.Total), Money.ToMinor(s.Vat), Money.ToMinor(s.Service));
        }

        /// The same, with amounts the caller has already netted of refunds.
        public static AccReceipt Of(Sale s, long total, long vat, long service)
        {
            var r = new AccReceipt
            {
                Kind = s.Kind == "VOID" || s.Kind == "RETURN" ? s.Kind : "SALE",
                Day = s.Time.Date,
                Time = s.Time,
                Number = s.DisplayNo,
                RefNumber = s.RefDisplay,
                VatPctH = s.VatPercent > 0M ? Money.ToPctHundredths(s.VatPercent) : 0L,
                Total = total,
                Vat = vat,
                Service = service
            };
            // When the service was netted of refunds, what is left keeps the full
            // charge's share of tax.
            var svcExPt = s.ServiceExVat;
            var svcFullPt = s.Service;
            long serviceExVatFull = Money.ToMinor(svcExPt);
            long serviceFull = Money.ToMinor(svcFullPt);
            // For example, a full charge of 1000 with 877 ex-tax, refunded down to 500, gives
            // 500 × 877 / 1000, rounded to 439. The remainder carries tax in the same proportion.
            r.ServiceExVat = service == serviceFull
                ? serviceExVatFull
                : serviceFull == 0 ? service
                : (long)Math.Round((decimal)service * serviceExVatFull / serviceFull, MidpointRounding.AwayFromZero);
            decimal discount = s.TotalDiscount;
            r.Discount = Money.ToMinor(discount);
            // With tax added on top, or no tax, the discount has no tax inside it. Otherwise the
            // included tax is backed out: a 114 discount at 14% takes out 114 × 14 / 114 = 14,
            // leaving 100.
            r.DiscountExVat = s.VatAdded || s.VatPercent <= 0
                ? r.Discount
                : r.Discount - Money.ToMinor(Money.Round(discount * s.VatPercent / (100 + s.VatPercent)));
            r.Points = Money.ToMinor(s.PointsPaid);
            // A credit bill put no money in the till; a split bill says how much
            // was cash and how much card; otherwise the whole less points went in
            // by the one tender.
            if (s.Tender == "CREDIT")
            {
                // A credit bill books the whole total to the customer, so any recorded points are
                // cleared and not counted twice.
                r.Credit = r.Total;
                r.Points = 0;
            }
            else if (s.Tender == "SPLIT")
            {
                // Split bills take the recorded cash and card parts as they are, rather than
                // deriving them from the total.
                r.Cash = Money.ToMinor(s.PaidCash);
                r.Card = Money.ToMinor(s.PaidCard);
            }
            else if (s.Tender == "CARD")
            {
                r.Card = r.Total - r.Points;
            }
            else
            {
                r.Cash = r.Total - r.Points;
            }
            // Only a card part can be divided between the terminal and QR clearing accounts.
            if (r.Card != 0) r.SplitCard(SalePayments.Split(s));
            r.Cost = Money.ToMinor(s.CostOfGoods);
            r.CustomerId = s.CustomerId ?? "";
            r.CustomerName = s.CustomerName ?? "";
            r.Cashier = s.Cashier ?? "";
            var net = s.LineNetsExVat();
            // The nets are read by the same index as Lines, so they must come in line order with
            // one per line.
            for (int i = 0; i < s.Lines.Count; i++)
            {
                r.Lines.Add(new AccReceiptLine
                {
                    Category = s.Lines[i].Category ?? "",
                    Gross = Money.ToMinor(s.Lines[i].Gross),
                    NetExVat = Money.ToMinor(net[i])
                });
            }
            return r;
        }

        /// Divides the card part between the two clearing accounts. A split larger
        /// than the card part, or of the other sign, leaves the card part as it is.
        public void SplitCard(CardSplit c)
        {
            long term = Money.ToMinor(c.Terminal), qr = Money.ToMinor(c.Qr);
            // The whole includes any earlier terminal and QR parts, so calling this again divides
            // the full card amount afresh.
            long whole = Card + CardTerminal + CardQr;
            if (term == 0 && qr == 0) return;
            // For example, card 1000 with terminal 600 and QR 300 leaves Card at 100. A split of
            // 1100 is refused and the card part stays at 1000.
            if (whole == 0 || Math.Abs(term + qr) > Math.Abs(whole))
                return;
            // A negative card part, as on a return, can be divided only by parts that are negative
            // too.
            if ((term != 0 && Math.Sign(term) != Math.Sign(whole))
                || (qr != 0 && Math.Sign(qr) != Math.Sign(whole)))
                return;
            CardTerminal = term;
            CardQr = qr;
            Card = whole - term - qr;
        }
    }

    /// What one line was worth, for the revenue account it is credited to.
    public sealed class AccReceiptLine
    {
        public string Category = "";
        /// What the line cost the guest, including its tax.
        public long Gross;
        /// What the line was worth net of the tax.
        public long NetExVat;
    }

    /// One till action the ledger carries.
    public sealed class AccEvent
    {
        public const string CreditPayment = "credit_payment";
        public const string CashIn = "cash_in";
        public const string CashOut = "cash_out";
        public const string Expense = "expense";
        public const string SupplierInvoice = "supplier_invoice";
        public const string SupplierPayment = "supplier_payment";
        public const string OverShort = "over_short";
        public const string SupplierCredit = "supplier_credit";
        public const string StaffAdvance = "staff_advance";
        public const string StaffAdvanceOut = "staff_advance_out";
        public const string StaffSettle = "staff_settle";
        public const string StaffSettleOut = "staff_settle_out";
        public const string StaffCommission = "staff_commission";
        public const string AdvanceVat = "advance_vat";
        public const string AdvanceVatBack = "advance_vat_back";
        public const string PayrollGross = "payroll_gross";
        public const string PayrollEmployer = "payroll_employer";
        public const string PayrollSi = "payroll_si";
        public const string PayrollTax = "payroll_tax";
        public const string PayrollAdvance = "payroll_advance";
        public const string PayrollOther = "payroll_other";
        public const string PayrollNet = "payroll_net";

        /// What it was, one of the kinds above.
        public string Kind = "";
        /// The day it happened.
        public DateTime Day;
        /// When it happened, so the entry can be ordered against the day's others.
        public DateTime Time;
        /// The amount.
        public long Amount;
        /// The tax rate involved, in hundredths of a percent.
        public long VatPctH;
        /// What the action concerned.
        public string Name = "";
        /// A note printed beside the entry.
        public string Note = "";
        /// The outlet the action was taken at, so one ledger download can carry
        /// several tills.
        public string Branch = "";
    }

    /// How a download is laid out.
    public sealed class AccOptions
    {
        /// One entry per receipt rather than per day.
        public bool PerReceipt;
        /// Whether credits carry the customer, and purchases the supplier.
        public bool Parties;
        /// How sales are split: `category` gives one account per category,
        /// `rate` one per tax rate, and `single` one sales account.
        public string SalesBy = ByCategory;
        /// Whether a bill-level discount is its own line.
        public bool Discounts = true;
        /// Whether the cost of goods and its stock accounts are part of the file.
        public bool Cost = true;

        public const string ByCategory = "category";
        public const string ByRate = "rate";
        public const string BySingle = "single";
    }

    /// One line of a voucher, in minor units.
    public sealed class AccLine
    {
        /// <summary>
        /// Minor units. A line normally fills only one of the two columns.
        /// </summary>
        public long Debit;
        public long Credit;
        /// The account row the line posts to, one of the `AccBucket` names.
        public string Bucket = "";
        public string Party = "";
        public string Memo = "";
    }

    /// One journal entry, the common shape the export is built on.
    public sealed class AccVoucher
    {
        public const string Sales = "sales";
        public const string Return = "return";
        public const string Void = "void";
        public const string Cogs = "cogs";
        public const string CreditPayment = "credit_payment";
        public const string CashIn = "cash_in";
        public const string CashOut = "cash_out";
        public const string Expense = "expense";
        public const string SupplierInvoice = "supplier_invoice";
        public const string SupplierPayment = "supplier_payment";
        public const string OverShort = "over_short";
        public const string SupplierCredit = "supplier_credit";

        /// The day the journal is dated.
        public DateTime Day;
        /// What kind of journal it is, one of the kinds above.
        public string Kind = Sales;
        /// A reference the books keep the entry under.
        public string Number = "";
        public string Reference = "";
        public string Narration = "";
        /// The outlet the entry belongs to; empty when none is named.
        public string Branch = "";
        /// <summary>
        /// Set by the builder of the voucher; not used by the balance check.
        /// </summary>
        public int Count;
        public readonly List<AccLine> Lines = new List<AccLine>();

        /// Both columns, for checking the journal really does balance.
        public long Debits { get { long s = 0; foreach (var l in Lines) s += l.Debit; return s; } }
        public long Credits { get { long s = 0; foreach (var l in Lines) s += l.Credit; return s; } }
        /// <summary>
        /// A voucher with no lines counts as balanced, since both sums are 0.
        /// </summary>
        public bool Balanced => Debits == Credits;
    }
}
