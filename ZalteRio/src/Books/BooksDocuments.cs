/*
 * Holds invoice and credit documents, their lines, contacts, receipts and allocations, plus the
 * arithmetic over them. Calculate validates a document against a tax-code map and copies each
 * line's tax fields. It spreads the document discount over lines pro rata and backs tax out of
 * inclusive prices. It rounds each document total once, then splits those totals back to lines
 * with Allocate so that line sums match exactly. Posting reads the Total set by Calculate and the
 * per-line amounts from BooksFx.Amounts. It emits one receivable line plus one line per account,
 * tax code and cost-centre group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalteRio.Books.Ports;

namespace ZalteRio.Books
{
    public sealed class BooksContact
    {
        public string Id = "";
        public string Name = "";
        public string TaxNumber = "";
        public string Address = "";
        public string Phone = "";
        public string Email = "";
        public long Balance;
        public long CreditLimit;
        public bool Wholesale;
    }

    /// <summary>
    /// Quantity is in thousandths of a unit, so the default 1000 means one. DiscountPercent and
    /// Rate are in hundredths of a percent, so 10000 is 100%.
    /// </summary>
    public sealed class BooksDocumentLine
    {
        public string Product = "";
        public string Description = "";
        public long Quantity = 1000;
        public long Price;
        public long Discount;
        public long DiscountPercent;
        public string Unit = "";
        /// <summary>
        /// Rate, TaxKind, OutputAccount and InputAccount are overwritten from the tax code on every
        /// Calculate call. Net, Tax and Total are also written by Calculate.
        /// </summary>
        public long Rate;
        public string TaxKind = "";
        public string TaxCode = "";
        public string OutputAccount = "";
        public string InputAccount = "";
        public string Account = "";
        public string CostCentre = "";
        public long Net;
        public long Tax;
        public long Total;
        public long BaseNet;
        public long BaseTax;
        public long Converted;
        public long Completed;
        /// <summary>سطر الأصل لفاتورة تحويل وإلا -1.</summary>
        public int SourceLine = -1;
    }

    public sealed class BooksDocument
    {
        public string Id = "";
        public string Kind = "invoice";
        public string Number = "";
        public string Status = "draft";
        public string Customer = "";
        public string Branch = "main";
        public string Day = "";
        public string Due = "";
        public string Currency = "";
        public string From = "";
        public string Terms = "";
        /// <summary>ملاحظة التاجر للعميل، منفصلة عن الشروط Terms.</summary>
        public string Notes = "";
        public List<BooksDocumentLine> Lines = new List<BooksDocumentLine>();
        public long Version;
        public string Journal = "";
        public string PostedBy = "";
        public string Token = "";
        /// <summary>
        /// An absolute amount in minor units, shared across lines in proportion to each line's net.
        /// </summary>
        public long DocumentDiscount;
        /// <summary>
        /// When true, line prices already include tax, and Calculate extracts the tax from them.
        /// </summary>
        public bool Inclusive;
        public string Country = "";
        public string Footer = "";
        public string BankDetails = "";
        public string SentAt = "";
        public string Header = "";
        public string Template = "";
        public string Color = "";
        public string LogoMime = "";
        public string LogoData = "";
        /// <summary>
        /// Subtotal through Balance are outputs of Calculate and are replaced on each run.
        /// </summary>
        public long Subtotal;
        public long Discount;
        public long Net;
        public long Tax;
        public long Total;
        public long Paid;
        public long Balance;
        public long Refunded;
        public List<BooksAllocation> Allocations = new List<BooksAllocation>();
        public string PoReference = "";
        public string Salesperson = "";
        public string SalespersonName = "";
        public string OriginalInvoice = "";
        public string OriginalNumber = "";
        public string OriginalDay = "";
        public string CreditReason = "";
        public string ConversionKind = "";
        public long Fx = 1000000L;
        public string BaseCurrency = "";
        public string FxRateDay = "";
        public long BaseTotal;
        public long BaseTax;
        public long BaseNet;
        public long BaseBalance;
        public string AllocationJournal = "";
        public string AllocationDay = "";
        public string ViewedAt = "";
        public string DecisionAt = "";
        public string DecisionName = "";
        public string DecisionIpHash = "";
        public BooksContact Contact = new BooksContact();
        public BooksContact Seller = new BooksContact();
    }

    public sealed class BooksAllocation
    {
        public string Document = "";
        public long Amount;
        public string Currency = "";
        public long Fx;
        public long BaseAmount;
        public long CarryingAmount;
    }

    public sealed class BooksReceipt
    {
        public string Id = "";
        public string Number = "";
        public string Customer = "";
        public string Day = "";
        public string Branch = "main";
        public string Method = "cash";
        public string Account = "";
        public string Reference = "";
        public long Amount;
        public long Unallocated;
        /// <summary>السداد الفعلي أو الحجب داخل المبلغ، والمدفوع تحت الحساب لا يعادل المجموعين.</summary>
        public long Settled;
        public long WithholdingBase;
        public long Withheld;
        public long WithholdingRate;
        public string WithholdingCode = "";
        public string WithholdingAccount = "";
        public string Journal = "";
        public string By = "";
        public string AllocationJournal = "";
        public string AllocationDay = "";
        public long Version;
        public List<BooksAllocation> Allocations = new List<BooksAllocation>();
    }

    /// <summary>حسابية المستند؛ تقريب واحد لكل مجموع مشتق، بلا دمج تقريب البنود بإجمالي ثان.</summary>
    public static class BooksDocumentRules
    {
        public static long Round(decimal minor)
        {
            // Passes the decimal count of minor units through Money's minor-unit conversion, so
            // rounding follows Money's rule.
            return Money.ToMinor(Money.FromMinor(1) * minor);
        }

        /// <summary>قسمة كسرية بمجموع لا يتغير: نصيب كل بند هو الأرضية زائداً الباقي الأكبر حداً ولا يُوزَّع السنت الواحد مرتين.</summary>
        public static List<long> Allocate(IList<decimal> values, long target)
        {
            // Example: values 1.4, 2.6 and 3.0 with target 7 give floors 1, 2 and 3, which sum to
            // 6. The remainder of 1 goes to index 1, which has the largest fraction, giving 1, 3,
            // 3. Ties go to the lower index.
            List<long> result = values.Select(v => (long)decimal.Floor(v)).ToList();
            long remainder = checked(target - result.Aggregate(0L, (n, v) => checked(n + v)));
            // The target must lie between the floor sum and the floor sum plus the item count;
            // anything else cannot be reached by adding at most one to each item.
            if (remainder < 0 || remainder > values.Count) throw new BooksException("bks_invalid_entry");
            List<int> indexes = Enumerable.Range(0, values.Count).OrderByDescending(i => values[i] - decimal.Floor(values[i])).ThenBy(i => i).ToList();
            for (int i = 0; i < remainder; i++) result[indexes[i]] = checked(result[indexes[i]] + 1);
            return result;
        }

        public static void Calculate(BooksDocument d, IDictionary<string, BooksTaxCode> taxes)
        {
            // Header limits: 1 to 100 lines, Fx above 0 and at most 1000000000000, and a valid
            // customer and branch. Text fields must be non-null and within their caps. Salesperson
            // must be empty or a valid identifier.
            if (d == null || !BooksFlow.Kinds.Contains(d.Kind) || !BooksKeys.Identifier(d.Customer) || !BooksKeys.Identifier(d.Branch) || d.Lines == null || d.Lines.Count < 1 || d.Lines.Count > 100 || d.DocumentDiscount < 0 || d.Fx <= 0 || d.Fx > 1000000000000L || d.Salesperson == null || d.Salesperson.Length > 0 && !BooksKeys.Identifier(d.Salesperson) || d.SalespersonName == null || d.SalespersonName.Length > 200 || d.Notes == null || d.Notes.Length > 2000 || d.Terms == null || d.Terms.Length > 2000 || d.PoReference == null || d.PoReference.Length > 120) throw new BooksException("bks_invalid_entry");
            DateTime day = BooksKeys.ParseDay(d.Day);
            // Due may equal Day but may not fall before it.
            if (BooksKeys.ParseDay(d.Due) < day) throw new BooksException("bks_invalid_date");
            List<decimal> grosses = new List<decimal>();
            List<decimal> nets = new List<decimal>();
            foreach (BooksDocumentLine line in d.Lines)
            {
                // Each line needs a description, a positive quantity and non-negative amounts. At
                // most one of Discount and DiscountPercent may be non-zero, and the percent is
                // capped at 10000. The tax code must exist and be active, with a rate from 0 to
                // 10000 and a known kind.
                if (line == null || string.IsNullOrWhiteSpace(line.Description) || line.Description.Length > 500 || line.Quantity <= 0 || line.Price < 0 || line.Discount < 0 || line.DiscountPercent < 0 || line.DiscountPercent > 10000 || line.Discount > 0 && line.DiscountPercent > 0 || line.Unit == null || line.Unit.Length > 40 || !taxes.TryGetValue(line.TaxCode ?? "", out BooksTaxCode tax) || !tax.Active || tax.Rate < 0 || tax.Rate > 10000 || !new[] { "standard", "zero", "exempt", "out_of_scope", "reverse_charge" }.Contains(tax.Kind)) throw new BooksException("bks_invalid_entry");
                line.Rate = tax.Rate;
                line.TaxKind = tax.Kind;
                line.OutputAccount = tax.OutputAccount;
                line.InputAccount = tax.InputAccount;
                // Example: Quantity 2500 at Price 400 gives a gross of 1000. A DiscountPercent of
                // 1000 then takes 100, leaving a net of 900.
                decimal gross = (decimal)line.Quantity * line.Price / 1000m;
                decimal lineDiscount = line.Discount > 0 ? line.Discount : gross * line.DiscountPercent / 10000m;
                if (lineDiscount > gross) throw new BooksException("bks_invalid_entry");
                grosses.Add(gross);
                nets.Add(gross - lineDiscount);
            }
            decimal subNet = nets.Sum();
            // The document discount may not exceed the sum of the line nets.
            if (d.DocumentDiscount > subNet) throw new BooksException("bks_invalid_entry");
            List<decimal> baseNets = new List<decimal>();
            List<decimal> taxValues = new List<decimal>();
            for (int i = 0; i < d.Lines.Count; i++)
            {
                BooksDocumentLine l = d.Lines[i];
                // Example: nets of 900 and 100 with a DocumentDiscount of 50 become 855 and 95.
                // When all nets are zero, no share is taken, which avoids dividing by zero.
                decimal gross = nets[i] - (subNet == decimal.Zero ? decimal.Zero : d.DocumentDiscount * nets[i] / subNet);
                // Only "standard" carries tax; zero, exempt, out_of_scope and reverse_charge lines
                // use a rate of zero.
                decimal rate = l.TaxKind == "standard" ? l.Rate / 10000m : decimal.Zero;
                // Inclusive example: 1150 at Rate 1500 (15%) gives a base of 1000 and tax of 150.
                decimal baseValue = d.Inclusive ? gross / (1 + rate) : gross;
                baseNets.Add(baseValue);
                taxValues.Add(baseValue * rate);
            }
            // Each total is rounded once from unrounded sums. Net is then derived as Total minus
            // Tax, so Net plus Tax always equals Total without a second rounding.
            d.Subtotal = Round(grosses.Sum());
            d.Discount = Round(grosses.Sum() - subNet + d.DocumentDiscount);
            d.Total = Round(baseNets.Sum() + taxValues.Sum());
            d.Tax = Round(taxValues.Sum());
            d.Net = checked(d.Total - d.Tax);
            // Line amounts are split from the rounded totals, so line nets sum to d.Net and line
            // taxes sum to d.Tax.
            List<long> netParts = Allocate(baseNets, d.Net);
            List<long> taxParts = Allocate(taxValues, d.Tax);
            for (int i = 0; i < d.Lines.Count; i++)
            {
                d.Lines[i].Net = netParts[i];
                d.Lines[i].Tax = taxParts[i];
                d.Lines[i].Total = checked(netParts[i] + taxParts[i]);
            }
            // Every recalculation resets Paid to zero and sets Balance to Total.
            d.Paid = 0L;
            d.Balance = d.Total;
        }

        public static ZalteRio.Suite.PostingRequest Posting(BooksDocument d, string tenant, DateTimeOffset at)
        {
            List<string> centres;
            return Posting(d, tenant, at, out centres);
        }

        /// <summary>إسقاط ترحيل موحد للفاتورة أو الإشعار الدائن.</summary>
        public static ZalteRio.Suite.PostingRequest Posting(BooksDocument d, string tenant, DateTimeOffset at, out List<string> centres)
        {
            // Starts with "" for the receivable line, so centres[i] stays paired with
            // request.Lines[i].
            centres = new List<string> { "" };
            if (d.Total <= 0 || d.Kind != "invoice" && d.Kind != "credit") throw new BooksException("bks_invalid_entry");
            ZalteRio.Suite.PostingRequest request = new ZalteRio.Suite.PostingRequest { Tenant = tenant, Source = "books." + d.Kind, SourceRef = d.Id, At = at, Branch = d.Branch, Memo = d.Number };
            // A credit note swaps sides: the customer is credited, and sales and tax are debited.
            bool credit = d.Kind == "credit";
            BooksFxAmounts fx = BooksFx.Amounts(d);
            long total = fx.Total; if (total <= 0) throw new BooksException("bks_invalid_entry");
            List<long> nets = fx.Nets; List<long> taxes = fx.Taxes;
            request.Lines.Add(new ZalteRio.Suite.PostingLine { AccountKey = "ar", PartyKind = "customer", PartyId = d.Customer, Branch = d.Branch, Debit = credit ? 0 : total, Credit = credit ? total : 0 });
            // بنود الفاتورة ليست تركيبة ثابتة، ومجموع سطر لكل (حساب، رمز ضريبة، مركز) يحفظ تقريب المستند نفسه.
            Dictionary<string, long> totals = new Dictionary<string, long>(StringComparer.Ordinal);
            for (int i = 0; i < d.Lines.Count; i++)
            {
                BooksDocumentLine line = d.Lines[i];
                // A line's own Account replaces the default "sales" key and is prefixed "id:" to
                // mark it as an account id.
                string sales = string.IsNullOrEmpty(line.Account) ? "sales" : "id:" + line.Account;
                Add(totals, sales + "\n" + line.TaxCode + "\n" + line.CostCentre, nets[i]);
                // Tax keys end with an empty centre, so tax lines carry no cost centre. Lines with
                // zero tax add nothing.
                if (taxes[i] > 0) Add(totals, "id:" + line.OutputAccount + "\n" + line.TaxCode + "\n", taxes[i]);
            }
            // ترتيب ترحيلي ثابت بالمفتاح الترتيبي، فالمستند نفسه يعطي القيد نفسه.
            // المركز أثر تحليلي يعود في centres بجانب كل سطر، لا في سطر الحساب نفسه.
            foreach (KeyValuePair<string, long> row in totals.OrderBy(x => x.Key, StringComparer.Ordinal)) if (row.Value > 0) { string[] k = row.Key.Split('\n'); request.Lines.Add(new ZalteRio.Suite.PostingLine { AccountKey = k[0], TaxCode = k[1], Branch = d.Branch, Debit = credit ? row.Value : 0, Credit = credit ? 0 : row.Value }); centres.Add(k[2]); }
            return request;
        }

        private static void Add(Dictionary<string, long> values, string key, long amount)
        {
            // A missing key starts from zero; checked addition throws on overflow instead of
            // wrapping.
            values.TryGetValue(key, out long current);
            values[key] = checked(current + amount);
        }
    }
}
