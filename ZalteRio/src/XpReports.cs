using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // One markdown on a lot: the percentage and the price it lands on.
    public sealed class XpMarkdown
    {
        public string LotId = "";
        public string Pid = "";
        public string Name = "";
        public string Ref = "";
        public string Category = "";
        public DateTime Expiry;
        public int DaysLeft;
        public decimal Pct;
        /// <summary>
        /// Derived from the lot id each time, so a lot's rule id follows any change to LotId.
        /// </summary>
        public string RuleId { get { return ExpiryMath.RuleId(LotId); } }
        public decimal Qty;
        public decimal Price;
        /// <summary>
        /// Computed on read, so changing Price or Pct changes NewPrice too.
        /// </summary>
        public decimal NewPrice { get { return ExpiryMath.Marked(Price, Pct); } }
        public decimal LeftOver;
        public bool InForce;
    }

    // One waste entry in the waste report.
    public sealed class XpWasteLine
    {
        public DateTime Day;
        public decimal Qty;
        public decimal Value;
        public bool Returned;
        public string Pid = "";
        public string Name = "";
        public string Category = "";
        public string SupplierId = "";
        public string SupplierName = "";
        public string Reason = "";
        public string Mode = "";
    }

    // One group's totals in the waste report: a category, a supplier or a month.
    public sealed class XpWasteSum
    {
        public decimal Qty;
        public decimal WrittenOff;
        public decimal Returned;
        public int Lines;
        public string Key = "";
        public string Label = "";
    }

    // The waste report: its lines and its totals by category, supplier and month.
    public sealed class XpWaste
    {
        public decimal WrittenOff;
        public decimal Returned;
        /// <summary>
        /// The lists are readonly references but their contents can be added to and cleared.
        /// </summary>
        public readonly List<XpWasteLine> Lines = new List<XpWasteLine>();
        public readonly List<XpWasteSum> ByCategory = new List<XpWasteSum>();
        public readonly List<XpWasteSum> BySupplier = new List<XpWasteSum>();
        public readonly List<XpWasteSum> ByMonth = new List<XpWasteSum>();
    }
}
