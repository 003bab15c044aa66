using System;
using System.Collections.Generic;

namespace ZalteRio
{
	// Looks up the price of a scanned or typed code without taking any money.
	//
	// The products come in as a parameter and the settings as a
	// PriceCheckRules.
	public static class PriceCheck
	{
		// Arabic-Indic and Persian digits are folded to ASCII here, so no
		// caller has to care which keypad the code came off.
		public static string Clean(string raw, out string code)
		{
			// Cleared first so any early return leaves an empty code, never a half-cleaned one.
			code = "";
			if (raw == null) return "empty";
			// Checked before folding so an oversized input is refused without building a copy; the
			// 64 limit below applies after trimming.
			if (raw.Length > 256) return "too_long";
			var sb = new System.Text.StringBuilder(raw.Length);
			foreach (char ch in raw)
			{
				char d = ch;
				// Example: U+0663 becomes '3' and U+06F5 becomes '5'; every other character passes
				// through unchanged.
				if (d >= '\u0660' && d <= '\u0669') d = (char)('0' + (d - '\u0660'));
				else if (d >= '\u06F0' && d <= '\u06F9') d = (char)('0' + (d - '\u06F0'));
				sb.Append(d);
			}
			var s = sb.ToString().Trim(' ', '\t', '\r', '\n');
			if (s.Length == 0) return "empty";
			if (s.Length > 64) return "too_long";
			foreach (char ch in s)
			{
				// Only printable ASCII survives, so any character still outside 32..126 after
				// folding rejects the whole code.
				if (ch < 32 || ch > 126) return "bad_char";
			}
			code = s;
			return "";
		}

		public static PriceCheckAnswer Lookup(List<Product> products, PriceCheckRules rules, string raw)
		{
			var a = new PriceCheckAnswer();
			string code;
			var bad = Clean(raw, out code);
			// A malformed code returns before the VAT and service rates are copied, so those stay
			// zero on that answer.
			if (bad.Length > 0) { a.Status = PriceCheckAnswer.Malformed; a.Reason = bad; return a; }
			if (products == null) products = new List<Product>();
			if (rules == null) rules = new PriceCheckRules();
			a.VatPercent = rules.VatPercent;
			a.VatAdded = rules.VatAdded;
			a.ServicePercent = rules.ServicePercent;

			ScaleLabel lab;
			// Configured weigh-label layouts first.
			if (rules.WeighOn && rules.Layouts != null &&
				(lab = ScaleLayouts.Read(products, code, rules.Layouts,
					p => p.SellPrice, rules.Units)) != null) return Label(a, lab, products, rules);
			// Scale barcodes next, but only for a code that is not a known item
			// barcode, so an item barcode that merely starts with the prefix
			// falls through to the lookup below.
			if (rules.ScaleBarcodes && ProductRules.FindByBarcode(products, code) == null &&
				(lab = ProductRules.ReadScaleLabel(products, code, rules.ScalePrefix, rules.ScaleFormat, -1)) != null)
				return Label(a, lab, products, rules);

			// Pack barcodes are tried only when no item barcode matches, so an item barcode always
			// wins over a pack.
			Product p = ProductRules.FindByBarcode(products, code);
			if (p == null)
			{
				Product pack = Packs.FindByPackBarcode(products, code, rules.Packs);
				if (pack == null) { a.Status = PriceCheckAnswer.NotFound; return a; }
				a.Kind = PriceCheckAnswer.KindPack;
				// A pack is priced as UnitsPerPack units of the pack product in one line.
				Price(a, pack, pack.UnitsPerPack, 0, products, rules);
				return a;
			}
			if (rules.Variants && !p.IsVariant && ProductRules.HasVariants(products, p))
			{
				// A family with sizes quotes the range, never the parent's
				// price - the till rings the size.
				a.Status = PriceCheckAnswer.Ok;
				a.Kind = PriceCheckAnswer.KindVariants;
				a.Product = p;
				var seen = false;
				foreach (var v in ProductRules.Variants(products, p.Id))
				{
					if (!v.Active) continue;
					var one = new PriceCheckAnswer();
					Price(one, v, 1, 0, products, rules);
					// The first active size seeds both ends of the range; later sizes only widen
					// it.
					// The cheapest size also gives the quote's unit price.
					if (!seen || one.Total < a.From) { a.From = one.Total; a.UnitPrice = one.UnitPrice; }
					if (!seen || one.Total > a.To) a.To = one.Total;
					seen = true;
					a.Variants++;
				}
				// A family whose sizes are all inactive falls back to quoting the parent like a
				// plain item.
				if (!seen) { a.Kind = PriceCheckAnswer.KindItem; a.Variants = 0; Price(a, p, 1, 0, products, rules); }
				else { a.Total = a.From; a.Unit = rules.DecimalQty ? (p.Unit ?? "") : ""; }
				return a;
			}
			Price(a, p, 1, 0, products, rules);
			return a;
		}

		static PriceCheckAnswer Label(PriceCheckAnswer a, ScaleLabel r, List<Product> products, PriceCheckRules rules)
		{
			a.Product = r.Product;
			// Product is set before the error checks so a not-weighed answer can still show the
			// item name.
			if (r.Error == "scale_not_weighed") { a.Status = PriceCheckAnswer.NotWeighed; return a; }
			if (r.Error.Length > 0) { a.Status = PriceCheckAnswer.BadLabel; a.Reason = r.Error; return a; }
			a.Kind = PriceCheckAnswer.KindWeighed;
			Price(a, r.Product, r.Qty, r.Amount, products, rules);
			return a;
		}

		// Priced the way the till prices a sale, so an answer at the shelf and
		// a charge at the register can never disagree.
		static void Price(PriceCheckAnswer a, Product p, decimal qty, decimal label, List<Product> products, PriceCheckRules rules)
		{
			a.Status = PriceCheckAnswer.Ok;
			a.Product = p;
			string mods = "";
			decimal mader = 0;
			string deg;
			if (rules.Modifiers && !Fmt.IsBlank(p.Modifiers))
			{
				var body = ModifierChoice.Resolve(p.Modifiers, null, rules.Locale, out mods, out mader, out deg);
				// When Resolve returns a non-empty body the options are dropped and the item is
				// quoted at its base price.
				if (body.Length > 0) { mods = ""; mader = 0; }
			}
			decimal unit = p.SellPrice + mader;

			if (label > 0 && unit > 0)
			{
				// The weight is worked back from the label amount. Example: 12.50 at 5.00 per unit
				// gives qty 2.500.
				qty = Math.Round(label / unit, 3, MidpointRounding.AwayFromZero);
			}

			// A label amount that does not fit the quantity at this price is
			// dropped.
			if (label > 0 && !SaleLine.LabelFits(label, qty, unit)) label = 0;

			// Priced by running the goods through Promotions.Apply on a
			// receipt-shaped sale that carries VAT and service, so a quote
			// matches Totals().
			var sale = Receipt(rules);
			sale.Lines.Add(Line(p, qty, unit, label, mods, rules));

			if (rules.Promotions != null && rules.Promotions.Count > 0)
			{
				var ctx = new PromoContext();
				ctx.Now = rules.Now;
				ctx.Level = "";   // the shelf quotes the one sticker every customer reads
				ctx.Customer = null;
				ctx.Products = products;
				ctx.Lots = rules.Lots;
				ctx.Today = rules.LotsToday;
				Promotions.Apply(rules.Promotions, sale, ctx);
			}
			a.Total = sale.Total;
			// Offers can push the total below zero; the quote is floored at zero.
			if (a.Total < 0) a.Total = 0;
			a.Qty = qty;
			a.UnitPrice = unit;
			a.Options = mods;
			a.Unit = (rules.DecimalQty || p.ByWeight) ? (p.Unit ?? "") : "";

			var notes = new List<string>();
			foreach (var hit in sale.Promos)
				if (hit.Saving > 0 && !Fmt.IsBlank(hit.Name)) notes.Add(hit.Name);
			a.OfferApplied = string.Join(", ", notes.ToArray());

			// What it would cost at the regular price, kept only when that is
			// more than the quote; never for a weighed label.
			if (label <= 0)
			{
				var full = Receipt(rules);
				full.Lines.Add(Line(p, qty, p.Price + mader, 0, mods, rules));
				// Uses p.Price rather than SellPrice, so "was" shows only when the regular price
				// rings up higher than the quote.
				a.Regular = full.Total > a.Total ? full.Total : 0;
			}

			// The shelf does not know the customer, so it hints only at the
			// offers everyone gets.
			if (a.OfferApplied.Length == 0 && rules.Promotions != null)
			{
				var hint = Promotions.BadgeFor(rules.Promotions, p,
					rules.Now > DateTime.MinValue ? rules.Now : Host.Clock.Now, "", products);
				if (hint != null && hint.Who == "all")
					a.OfferHint = Fmt.IsBlank(hint.Name) ? Promotions.Badge(hint) : hint.Name;
			}
		}

		// A receipt-shaped frame to run the goods through.
		static Sale Receipt(PriceCheckRules rules)
		{
			// VatAdded is forced false at a zero rate, matching FromHost, in case the rules were
			// set by hand.
			return new Sale { VatPercent = rules.VatPercent, VatAdded = rules.VatPercent > 0 && rules.VatAdded,
				ServicePercent = rules.ServicePercent, PriceLevel = "" };
		}

		static SaleLine Line(Product p, decimal qty, decimal price, decimal label, string mods, PriceCheckRules rules)
		{
			return new SaleLine
			{
				ProductId = p.Id, Name = p.Name, Category = p.Category ?? "",
				Price = price, Cook = p.Cook,
				Qty = qty, Modifiers = mods,
				Unit = rules.DecimalQty ? (p.Unit ?? "") : "",
				Label = label,
			};
		}

		public static string Json(PriceCheckAnswer a, string currency)
		{
			var o = JsonText.Obj();
			o.Set("ok", a.Status == PriceCheckAnswer.Ok);
			o.Set("status", a.Status);
			if (a.Reason.Length > 0) o.Set("reason", a.Reason);
			// A not-weighed answer still names the product so the shelf can say which item to
			// weigh.
			if (a.Status == PriceCheckAnswer.NotWeighed && a.Product != null)
				o.Set("name", a.Product.Name ?? "");
			// Past this point every field assumes a successful, priced answer.
			if (a.Status != PriceCheckAnswer.Ok || a.Product == null) return o.ToString();

			var p = a.Product;
			o.Set("kind", a.Kind);
			o.Set("name", p.Name ?? "");
			o.Set("alt", p.AltName ?? "");
			o.Set("price", Fmt.Money(a.Total));
			o.Set("currency", currency ?? "");
			o.Set("unit", a.Unit ?? "");
			o.Set("qty", Fmt.Qty(a.Qty));
			o.Set("unit_price", Fmt.Money(a.UnitPrice));
			if (a.Regular > 0) o.Set("was", Fmt.Money(a.Regular));
			if (a.Options.Length > 0) o.Set("options", a.Options);
			if (a.OfferApplied.Length > 0) o.Set("offer", a.OfferApplied);
			else if (a.OfferHint.Length > 0) o.Set("offer_hint", a.OfferHint);
			if (a.Kind == PriceCheckAnswer.KindVariants)
			{
				o.Set("from", Fmt.Money(a.From)); o.Set("to", Fmt.Money(a.To)); o.Set("variants", a.Variants);
			}
			// The rates behind the sale's total, sent only when they apply.
			if (a.VatPercent > 0) o.Set("vat", Fmt.Qty(a.VatPercent));
			if (a.ServicePercent > 0) o.Set("service", Fmt.Qty(a.ServicePercent));
			return o.ToString();
		}
	}
}
