namespace ZalteRio
{
    /// <summary>
    /// One row of a product-recall trace: a lot on a shelf or on the way.
    /// </summary>
    public sealed class WhRecallRow
    {
        public string Pid = "";
        public string Name = "";
        public string Key = "";
        public string Where = "";
        public string Lot = "";
        public string Ref = "";
        public string Expiry = "";
        public long Qty;
        /// <summary>
        /// Transfer number of the document when the lot is on the way.
        /// </summary>
        public long Transfer;
        /// <summary>
        /// The lot is on a transfer still on the way, not on the shelf named by Key.
        /// </summary>
        public bool OnTheWay;
        public bool Serial;
    }
}
