namespace ZalteRio
{
    /// <summary>One shelf's stock value: products, units and what they cost.</summary>
    public sealed class WhValueRow
    {
        /// <summary>
        /// Stock key of the shelf, built from branch and location.
        /// </summary>
        public string Key = "";
        public string Branch = "";
        public string Loc = "";
        public string Name = "";
        public string Kind = "";
        public int Products;
        public long Units;

        /// <summary>What it cost, in piastres.</summary>
        public long Value;
    }
}
