using System;
using System.Collections.Generic;

namespace ZalteRio
{
	// Everything Sales.Totals() hangs on that lives in settings rather than on
	// the Product being priced.
	//
	// VAT and the service charge are part of this package: Totals() takes them
	// from the Sale, so a quote at the shelf matches what the till rings up.
	public sealed class PriceCheckRules
	{
		/// <summary>
		/// Defaults match the fallbacks used when the host has no settings, so a bare
		/// PriceCheckRules still reads scale barcodes the same way.
		/// </summary>
		public string ScalePrefix = "2";
		public string ScaleFormat = "price";
		public bool Variants;
		public bool Modifiers;
		public bool DecimalQty;
		public bool ScaleBarcodes;
		public bool WeighOn;
		public bool Packs;
		public IList<ScaleLayout> Layouts;
		public IList<WeighUnit> Units;
		public IList<Promotion> Promotions;
		public IList<Lot> Lots;
		/// <summary>
		/// MinValue means no date was supplied; the hint lookup in PriceCheck then falls back to
		/// the host clock.
		/// </summary>
		public DateTime LotsToday = DateTime.MinValue;
		public DateTime Now = DateTime.MinValue;
		public string Locale = "";

		// Each is the rate Totals() itself uses.
		public decimal VatPercent;
		/// <summary>
		/// Stays zero when the host has no settings, so a quote then carries neither VAT nor
		/// service.
		/// </summary>
		public decimal ServicePercent;
		public bool VatAdded;

		/// <summary>
		/// Weighing needs both the feature flag and the weigh config switched on; either alone
		/// leaves WeighOn false.
		/// </summary>
		public static PriceCheckRules FromHost(IList<Promotion> promotions, IList<Lot> lots, DateTime lotsToday)
		{
			var st = Host.Settings; var f = Host.Features;
			var r = new PriceCheckRules();
			r.Variants = f.Feature("feat_variants");
			r.Modifiers = f.Feature("feat_modifiers");
			r.DecimalQty = f.Feature("feat_decimal_qty");
			r.ScaleBarcodes = f.Feature("feat_scale_barcodes");
			r.Packs = f.Feature("feat_purchasing");
			r.ScalePrefix = st != null ? st.Get("scale_prefix", "2") : "2";
			r.ScaleFormat = st != null ? st.Get("scale_format", "price") : "price";
			var wg = WeighConfig.FromHost();
			r.WeighOn = f.Feature("feat_weight") && wg.On;
			r.Layouts = wg.Layouts;
			r.Units = wg.Units;
			r.Promotions = promotions;
			r.Lots = lots;
			r.LotsToday = lotsToday;
			r.Now = Host.Clock.Now;
			if (st != null)
			{
				r.VatPercent = Rates.VatPercent(st);
				// VAT is only marked as added on top when a positive rate exists, so a zero rate
				// never reads as added.
				r.VatAdded = r.VatPercent > 0 && Rates.VatAdded(st);
				r.ServicePercent = Rates.ServicePercent(st, f.Feature("feat_service"));
			}
			r.Locale = L.Locale;
			return r;
		}
	}
}
