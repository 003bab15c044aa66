namespace ZalteRio
{
    /// <summary>
    /// The reorder suggestion's settings model.
    /// </summary>
    public struct RstStep
    {
        /// <summary>Days.</summary>
        public int Days;
        /// <summary>Discount percentage.</summary>
        public decimal Pct;
        public RstStep(int days, decimal pct) { Days = days; Pct = pct; }
    }
    /// <summary>
    /// One supplier's own terms; -1 means not set.
    /// </summary>
    public sealed class RstSupplier
    {
        /// <summary>
        /// This is in minor money units. Values of zero or below impose no minimum order.
        /// </summary>
        public long MinOrder;
        /// <summary>True when a return period is set and the return mode is
        /// "credit" or "replace".</summary>
        public bool TakesReturns { get { return Ret >= 0 && (RMode == "credit" || RMode == "replace"); } }
        /// <summary>Days; -1 not set.</summary>
        public int Lead = -1, Cycle = -1, Cover = -1, Ret = -1;
        public string Lang = "", Email = "", Wa = "", RMode = "";
    }
    /// <summary>A category's own settings.</summary>
    public sealed class RstCategory
    {
        /// <summary>Days; -1 not set.</summary>
        public int Cover = -1, Watch = -1;
        public string Md = "";
    }
    /// <summary>One product's own settings; -1 means not set.</summary>
    public sealed class RstProduct
    {
        public decimal Moq, Pack, Max;
        public bool NoMd;
        /// <summary>Days; -1 not set.</summary>
        public int Cover = -1, Life = -1;
        public string Sup = "";
    }
    /// <summary>The controls a product's suggestion is worked out with.</summary>
    public sealed class RstParams
    {
        /// <summary>
        /// These defaults apply where no setting overrides them. A Life of zero means no shelf-life
        /// cap.
        /// </summary>
        public int Lead = 2, Cycle = 1, Cover = 7, Life;
        /// <summary>
        /// A Moq, Pack or Max of zero imposes no constraint. Safety is counted in days of the rate.
        /// </summary>
        public decimal Moq, Pack, Max, Safety = 1m;
    }
}
