using System;

namespace ZalteRio
{
    // One lot's row in the expiry lists.
    public sealed class XpRow
    {
        public string LotId = "";
        public string Pid = "";
        public string Name = "";
        public string Category = "";
        public string Barcode = "";
        public string Unit = "";
        public DateTime Expiry = DateTime.MinValue;
        public int DaysLeft;
        public DateTime Received = DateTime.MinValue;
        public decimal Qty;
        public decimal UnitCost;
        public decimal Price;
        public decimal Rate;
        public decimal Ahead;
        public decimal WillSell;
        public decimal LeftOver;
        public int Window;
        public decimal DuePct;
        public decimal OnPct;
        public string SupplierId = "";
        public string SupplierName = "";
        public string Ref = "";

        public bool Expired { get { return DaysLeft < 0; } }
        /// <summary>
        /// Rounded per lot, so a total of lot values can differ from rounding the summed quantity
        /// times cost.
        /// </summary>
        public decimal Value { get { return Money.Round(Qty * UnitCost); } }
        public decimal LeftValue { get { return Money.Round(LeftOver * UnitCost); } }
        // The price after the markdown in force. Failing that, the price after the one
        // that is due. Otherwise the price as it stands.
        public decimal NewPrice
        {
            // A markdown in force takes precedence over one merely due; with neither, the price is
            // unchanged.
            get { return OnPct > 0 ? ExpiryMath.Marked(Price, OnPct)
                                   : DuePct > 0 ? ExpiryMath.Marked(Price, DuePct) : Price; }
        }
    }

    // One markdown shelf label: both prices, the percentage and the expiry date.
    public sealed class XpLabel
    {
        public decimal Old;
        public decimal New;
        public decimal Pct;
        public DateTime Expiry;
        public string Name = "";
        public string Barcode = "";
        public string Ref = "";
        public string Unit = "";
        public int Count = 1;
    }
}
