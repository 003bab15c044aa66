using System;

namespace ZalteRio
{
    /// <summary>
    /// One batch of one line: the part of a line that belongs to one lot.
    /// </summary>
    public sealed class WhLotPart
    {
        public string Lot = "";
        public string Ref = "";
        public string Expiry = "";
        public string Supplier = "";
        public string SupplierName = "";

        /// <summary>What it cost, in piastres.</summary>
        public long UnitCost;

        public string Po = "";
        public long Qty;

        /// <summary>Units already received against this lot.</summary>
        public long Received;

        public bool Serial;
        /// <summary>
        /// Clamped at zero, so receiving more than the lot held never reports negative space left.
        /// </summary>
        public long Left { get { return Math.Max(0, Qty - Received); } }
    }
}
