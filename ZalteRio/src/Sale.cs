/*
 * A sale, void or return and its money. Subtotal sums the line totals, the bill Discount gives
 * Net, and the service charge is worked out from Net. VAT is worked out from Net plus service,
 * either included in prices or added on top. Fixed service or VAT amounts, when set, replace the
 * percentages. The split methods spread the bill discount and the goods VAT over lines so the
 * rounded parts add up exactly to the bill amounts.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public class Sale
    {
        public const string KindSale = "SALE";
        public const string KindVoid = "VOID";
        public const string KindReturn = "RETURN";

        public string Kind = KindSale;
        public int ReceiptNo;
        public DateTime Time;
        public List<SaleLine> Lines = new List<SaleLine>();
        public string Tender = "CASH";
        public decimal Paid;
        public string CustomerId = "";
        public string CustomerName = "";
        public decimal CreditBalance;
        public string Cashier = "";
        public string Table = "";

        public string Till = "";
        public string PriceLevel = "";
        public Stamp Stamp = new Stamp();
        public string Provisional = "";
        public string Number = "";
        public string RefNumber = "";
        public decimal Discount;
        public List<PromoHit> Promos = new List<PromoHit>();
        public string PromoVersion = "";
        public decimal PaidCash;
        public decimal PaidCard;
        public int RefNo;
        public string SplitFrom = "";
        public decimal VatPercent;
        public decimal ServicePercent;
        public bool VatAdded;
        public string KitchenNote = "";
        public string GuestName = "";
        public bool Offline;

        public List<SalePayment> Pay = new List<SalePayment>();

        public decimal PromoSaving
        {
            get
            {
                decimal s = 0m;
                foreach (PromoHit h in Promos) s += h.Saving;
                return s;
            }
        }

        /// <summary>
        /// Line discounts plus the bill discount, less the savings recorded by promotions.
        /// </summary>
        public decimal ManualDiscount { get { return TotalDiscount - PromoSaving; } }
        public long PointsEarned;
        public long PointsRedeemed;
        public long PointsBalance;
        public decimal PointsPaid;
        /// <summary>
        /// What is left to pay after points; CashPart and CardPart apply the same deduction.
        /// </summary>
        public decimal Due { get { return Total - PointsPaid; } }
        public bool HasPoints { get { return PointsEarned != 0 || PointsRedeemed != 0 || PointsPaid != 0m; } }
        public decimal PromoUnverified;
        public int PartNo;
        public int PartOf;
        public int Guests;
        public decimal PartAdjust;

        /// <summary>
        /// The assigned Number wins; before a receipt number exists the provisional label is shown,
        /// and null becomes empty.
        /// </summary>
        public string DisplayNo
        {
            get
            {
                if (!string.IsNullOrEmpty(Number)) return Number;
                if (ReceiptNo <= 0) return Provisional ?? "";
                return ReceiptNo.ToString(Fmt.Inv);
            }
        }

        public OrderInfo Order;

        public decimal? ServiceFixed;
        public decimal? VatFixed;
        public string Seller = "";
        public string SellerName = "";

        public string RefDisplay
        {
            get
            {
                if (!string.IsNullOrEmpty(RefNumber)) return RefNumber;
                return RefNo > 0 ? RefNo.ToString(Fmt.Inv) : "";
            }
        }

        public decimal Subtotal
        {
            get
            {
                decimal t = 0m;
                foreach (SaleLine l in Lines) t += l.Total;
                return t;
            }
        }

        /// <summary>
        /// Line totals already include line discounts, so only the bill-level Discount is taken off
        /// here.
        /// </summary>
        public decimal Net { get { return Subtotal - Discount; } }

        /// <summary>
        /// Splits the bill discount over the lines in proportion to their totals.
        /// The largest line takes the rounding remainder.
        /// </summary>
        public decimal[] DiscountShares()
        {
            int n = Lines.Count;
            decimal[] shares = new decimal[n];
            if (n == 0 || Discount == 0m) return shares;

            decimal basis = Subtotal;
            decimal given = 0m;
            int biggest = 0;
            for (int i = 0; i < n; i++)
            {
                // Compares absolute values, so returns with negative totals still pick the largest
                // line; on ties the earlier line is kept.
                if (Math.Abs(Lines[i].Total) > Math.Abs(Lines[biggest].Total)) biggest = i;
                // With a zero subtotal no line gets a proportional share, and the whole discount
                // falls to the biggest line below.
                if (basis == 0m) continue;
                shares[i] = Money.Round(Discount * Lines[i].Total / basis);
                given += shares[i];
            }
            // Lines of 10, 10 and 10 with Discount 10 each get 3.33 if Money.Round keeps two
            // decimals, and the first line takes the extra 0.01 so the shares add up to exactly
            // 10.
            shares[biggest] += Discount - given;
            return shares;
        }

        /// <summary>
        /// What each line is worth with its share of the bill discount applied.
        /// </summary>
        public decimal[] LineNets()
        {
            decimal[] shares = DiscountShares();
            for (int i = 0; i < shares.Length; i++) shares[i] = Lines[i].Total - shares[i];
            return shares;
        }

        public decimal Service
        {
            get
            {
                if (ServiceFixed.HasValue) return ServiceFixed.Value;
                // Net 100 at 12 percent gives 12; a zero or negative percentage gives no charge.
                return ServicePercent <= 0m ? 0m : Money.Round(Net * ServicePercent / 100m);
            }
        }

        public decimal Total { get { return Net + Service + (VatAdded ? Vat : 0m); } }

        public decimal TotalDiscount
        {
            get
            {
                // Adds the bill discount to every line's discount, so it reports all discounting
                // on the sale.
                decimal d = Discount;
                foreach (SaleLine l in Lines) d += l.Discount;
                return d;
            }
        }

        public decimal Vat
        {
            get
            {
                if (VatFixed.HasValue) return VatFixed.Value;
                if (VatPercent <= 0m) return 0m;
                // VAT applies to goods and service together.
                decimal basis = Net + Service;
                if (!VatAdded)
                    return Money.Round(basis * VatPercent / (100m + VatPercent));
                // VAT is added on top: 100 at 14 percent gives 14.
                return Money.Round(basis * VatPercent / 100m);
            }
        }

        /// <summary>
        /// True when the service charge or the VAT is stored as a fixed amount
        /// instead of being derived from its percentage.
        /// </summary>
        public bool HasFixedCharges { get { return ServiceFixed.HasValue || VatFixed.HasValue; } }

        public decimal ItemCount
        {
            get { decimal q = 0m; foreach (SaleLine l in Lines) q += l.Qty; return q; }
        }

        public decimal CashPart
        {
            get
            {
                // A split sale reports the stored cash amount; a cash or card sale reports the
                // whole amount due, and any other tender gives 0 for both parts.
                if (Tender == "SPLIT") return PaidCash;
                return Tender == "CASH" ? Total - PointsPaid : 0m;
            }
        }

        public decimal CardPart
        {
            get
            {
                if (Tender == "SPLIT") return PaidCard;
                return Tender == "CARD" ? Total - PointsPaid : 0m;
            }
        }

        public decimal CostOfGoods
        {
            get { decimal c = 0m; foreach (SaleLine l in Lines) c += l.CostTotal; return c; }
        }
        public decimal GoodsVat
        {
            get
            {
                decimal v = Vat;
                if (v == 0m) return 0m;
                decimal basis = Net + Service;
                // Splits the VAT between goods and service in proportion to Net. With VAT 14, Net
                // 100 and Service 10, goods get 14 × 100 / 110 rounded, and ServiceVat takes the
                // rest, so the two always add up to Vat.
                if (basis == 0m || Service == 0m) return v;
                return Money.Round(v * Net / basis);
            }
        }
        public decimal ServiceVat { get { return Vat - GoodsVat; } }
        public decimal GoodsExVat { get { return VatAdded ? Net : Net - GoodsVat; } }
        public decimal ServiceExVat { get { return VatAdded ? Service : Service - ServiceVat; } }
        /// <summary>
        /// Total includes VAT whether it was added on top or included in prices, so subtracting Vat
        /// works in both cases.
        /// </summary>
        public decimal RevenueExVat { get { return Total - Vat; } }
        public decimal Profit { get { return RevenueExVat - CostOfGoods; } }
        public decimal GoodsProfit { get { return GoodsExVat - CostOfGoods; } }

        /// <summary>
        /// Each line's net value with its share of the goods VAT taken out.
        /// The amounts stay unchanged when VAT is added on top.
        /// </summary>
        public decimal[] LineNetsExVat() { return LinesExVat(LineNets()); }

        /// <summary>
        /// Works on a copy, so the caller's array is left unchanged. When VAT was added on top, the
        /// amounts already exclude it and come back as they are.
        /// </summary>
        public decimal[] LinesExVat(decimal[] amounts)
        {
            int n = amounts.Length;
            decimal[] exVat = new decimal[n];
            for (int i = 0; i < n; i++) exVat[i] = amounts[i];

            if (VatAdded || n == 0) return exVat;

            decimal tax = GoodsVat;
            if (tax == 0m) return exVat;
            decimal goods = 0m;
            decimal given = 0m;
            int biggest = 0;
            for (int i = 0; i < n; i++)
            {
                goods += amounts[i];
                if (Math.Abs(amounts[i]) > Math.Abs(amounts[biggest])) biggest = i;
            }
            // If the amounts sum to zero there is nothing to divide by, so no VAT is taken out.
            if (goods == 0m) return exVat;

            for (int i = 0; i < n; i++)
            {
                decimal share = Money.Round(tax * amounts[i] / goods);
                exVat[i] -= share;
                given += share;
            }
            // Rounding leftovers go to the largest amount, so the VAT taken out adds up to exactly
            // GoodsVat.
            exVat[biggest] -= tax - given;
            return exVat;
        }
    }
}
