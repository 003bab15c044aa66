namespace ZalteRio
{
    // A scale barcode read into its product, weight or amount; Error names what went wrong.
    public sealed class ScaleLabel
    {
        /// <summary>
        /// Also used by Scan as the CloudException code.
        /// </summary>
        public const string ErrNotWeighed = "scale_not_weighed";

        public Product Product;
        public decimal Qty;
        public decimal Amount;
        public long Value;            // minor units
        /// <summary>
        /// "" when the label was read without a problem.
        /// </summary>
        public string Error = "";
    }
}
