namespace ZalteRio
{
	// What a price checker says about one code.
	public sealed class PriceCheckAnswer
	{
		public const string Ok = "ok";
		public const string NotFound = "not_found";
		public const string Malformed = "malformed";
		// A weighed-goods label printed without a weight.
		public const string NotWeighed = "not_weighed";
		// A label recognised as one whose contents do not add up.
		public const string BadLabel = "bad_label";

		public const string KindItem = "item";
		public const string KindWeighed = "weighed";
		public const string KindPack = "pack";
		public const string KindVariants = "variants";

		/// <summary>
		/// Starts as NotFound so an answer returned before any match already says so.
		/// </summary>
		public string Status = NotFound;
		public string Reason = "";
		public Product Product;
		public string Kind = KindItem;

		/// <summary>
		/// One unit unless a pack or weighed label sets another quantity.
		/// </summary>
		public decimal Qty = 1;
		public decimal Total;
		public decimal Regular;
		public decimal UnitPrice;
		public string Unit = "";

		public string Options = "";
		public string OfferApplied = "";
		public string OfferHint = "";

		public int Variants;
		/// <summary>
		/// From and To are only filled for KindVariants; Total then equals From.
		/// </summary>
		public decimal From;
		public decimal To;

		public decimal VatPercent;
		public decimal ServicePercent;
		public bool VatAdded;
	}
}
