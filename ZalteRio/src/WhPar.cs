namespace ZalteRio
{
    /// <summary>
    /// Per-product min/max ON ONE LOCATION and a bin codeword.
    /// </summary>
    public sealed class WhPar
    {
        public string Pid = "";

        /// <summary>Re-fill to this.</summary>
        public long Min;

        /// <summary>The most a suggestion will bring the shelf up to. 0 = no ceiling.</summary>
        public long Max;

        /// <summary>"Aisle 3 · bay 4". Free text — warehouses do not share a vocabulary.</summary>
        public string Bin = "";

        /// <summary>
        /// "" when the row is writable, else the field that decided it.
        /// </summary>
        public string Check()
        {
            if (Min < 0) { return "min"; }
            if (Max < 0) { return "max"; }
            // A Max of 0 means no ceiling, so only a positive Max must be at least Min.
            if (Max > 0 && Max < Min) { return "max"; }
            if ((Bin ?? "").Length > 20) { return "bin"; }
            return "";
        }
    }
}
