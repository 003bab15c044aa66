/*
 * Holds one company's totals for a window as long fields, next to its tenant, name, currency and
 * country, and makes currency-converted copies. Scaled runs each money total through
 * GroupMath.Convert at a single rate and returns a new object, leaving this one as it was.
 */
using System;

namespace ZalteRio.Consolidation
{
    /// <summary>One company's figures over a window, in its own currency
    /// (basic units). <see cref="Missing"/> entities carry no numbers.</summary>
    public sealed class EntityFigures
    {
        public string Tenant = "";
        public string Name = "";
        public string Currency = "";
        public string Country = "";
        public bool Missing;

        public long Sales;
        public long Revenue;
        public long Cost;
        public long Profit;
        public long Vat;
        /// <summary>
        /// Scaled copies this value and IcReceipts unchanged while it converts every other amount.
        /// </summary>
        public long Receipts;
        public long CashSales;
        public long StockValue;
        public long Drawers;
        public long Receivables;
        public long Payables;
        public long IcSales;
        public long IcSalesGross;
        public long IcCost;
        public long IcReceipts;
        public long IcPurchases;
        public long IcReceivables;
        public long IcPayables;
        public long IcUnrealised;
        public long Budget;

        /// <summary>The same figures in another currency, converted whole
        /// (one conversion per total). Counts are carried over as they are.</summary>
        public EntityFigures Scaled(decimal rate)
        {
            // Each total is converted on its own, so the copy's Profit comes from converting
            // Profit, not from the converted Revenue and Cost.
            Func<long, long> c = v => GroupMath.Convert(v, rate);
            // Tenant, Name, Currency, Country and Missing are copied as they are, so a missing
            // company stays missing after scaling and keeps its original Currency text.
            return new EntityFigures
            {
                Tenant = Tenant,
                Name = Name,
                Currency = Currency,
                Country = Country,
                Missing = Missing,
                Sales = c(Sales),
                Revenue = c(Revenue),
                Cost = c(Cost),
                Profit = c(Profit),
                Vat = c(Vat),
                Receipts = Receipts,
                CashSales = c(CashSales),
                StockValue = c(StockValue),
                Drawers = c(Drawers),
                Receivables = c(Receivables),
                Payables = c(Payables),
                IcSales = c(IcSales),
                IcSalesGross = c(IcSalesGross),
                IcCost = c(IcCost),
                IcReceipts = IcReceipts,
                IcPurchases = c(IcPurchases),
                IcReceivables = c(IcReceivables),
                IcPayables = c(IcPayables),
                IcUnrealised = c(IcUnrealised),
                Budget = c(Budget),
            };
        }
    }
}
