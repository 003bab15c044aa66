/*
 * Data types for bill splitting: SharePlan with its guests and items is the input to BillShares,
 * and ShareResult with its guest shares and lines is the output.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // حصة ضيف من سطر: كسر Num/Den.
    public sealed class ShareItem
    {
        /// <summary>
        /// Line indexes the bill's Lines, and Validate accepts Num/Den only in (0, 1] with Den up
        /// to BillShares.MaxDen.
        /// </summary>
        public int Line;
        public long Num;
        public long Den = 1;

        public ShareItem()
        {
        }

        public ShareItem(int line, long num, long den)
        {
            Line = line;
            Num = num;
            Den = den;
        }
    }

    public sealed class ShareGuest
    {
        public string Id = "";
        public string Name = "";
        public long Amount; // بالقروش في التقسيم بالمبالغ
        /// <summary>
        /// Items is read only in the items mode; Amount is read only in the amounts mode.
        /// </summary>
        public List<ShareItem> Items = new List<ShareItem>();
    }

    public sealed class SharePlan
    {
        public const string ByItems = "items";
        public const string Equally = "equal";
        public const string Amounts = "amounts";

        /// <summary>
        /// Must hold one of the three constants; BillShares reads null as ByItems and rejects any
        /// other text.
        /// </summary>
        public string Mode = "items";
        public List<ShareGuest> Guests = new List<ShareGuest>();
    }

    public sealed class ShareLine
    {
        public int Line;
        public long Num;
        public long Den = 1;
        public decimal Qty;
        public decimal Gross;
        public decimal Discount;
        public string Name = "";
        public string Modifiers = "";
        public string Unit = "";

        public decimal Total
        {
            // Gross less this piece's line discount, before bill-level discount, service and VAT.
            get { return Gross - Discount; }
        }

        public string Fraction
        {
            get
            {
                // Num and Den come from a reduced Fraction, so a whole line arrives as 1/1 and
                // shows as 1.
                if (Num != Den)
                {
                    return Num.ToString(CultureInfo.InvariantCulture) + "/"
                        + Den.ToString(CultureInfo.InvariantCulture);
                }
                return "1";
            }
        }
    }

    public sealed class GuestShare
    {
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// Goods is the guest's lines after line discounts, Net is Goods less bill discount, and
        /// Total adds service plus VAT when VAT is added. In the fixed modes, Total is the set
        /// amount and the rest are worked back from it.
        /// </summary>
        public decimal Goods;
        public decimal Discount;
        public decimal Net;
        public decimal Service;
        public decimal Vat;
        public decimal Total;
        public decimal Rounding;
        public List<ShareLine> Lines = new List<ShareLine>();
    }

    public sealed class ShareResult
    {
        public string Mode = "items";
        public decimal BillTotal;
        public List<GuestShare> Guests = new List<GuestShare>();
        public List<ShareLine> Unallocated = new List<ShareLine>();
        public decimal UnallocatedGoods;
        public decimal UnallocatedDiscount;
        public decimal UnallocatedService;
        public decimal UnallocatedVat;
        public decimal UnallocatedTotal;

        public bool Complete
        {
            // Results from the equal and amounts modes always have both cleared, so only item
            // splits can be incomplete.
            get { return UnallocatedTotal == 0m && Unallocated.Count == 0; }
        }
    }
}
