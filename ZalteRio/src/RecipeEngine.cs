namespace ZalteRio
{
    /// <summary>
    /// One ingredient of a recipe, in a quantity of the ingredient's own product.
    /// </summary>
    public sealed class RecipeLine
    {
        public string ProductId = "";   // the ingredient's own product id
        /// <summary>
        /// Unit is never used for conversion here. Qty is already in the ingredient's own unit.
        /// </summary>
        public string Unit = "";        // as set up - informational
        public decimal Qty;
    }

    /// <summary>
    /// The part of the composition a modifier changes.
    /// </summary>
    public sealed class RecipeDelta
    {
        public bool Multiply;          // a multiplier instead of an addition
        /// <summary>
        /// For a multiplier, 1 leaves the quantity as it is. For an addition, 0 does.
        /// </summary>
        public decimal Value;          // what is added, or what is multiplied by
        public string Option = "";
        public string ProductId = "";
        public string Unit = "";
    }

    /// <summary>One component of whatever is being sold.</summary>
    public sealed class RecipeNeed
    {
        public Product Product;
        public decimal Qty;
    }
}
