/*
 * Describes one promotion and converts it to and from a JSON object through JsonText, using the
 * same keys both ways, so a promotion written by ToJson reads back with its values. PromoHit
 * records the saving that one applied promotion produced. It can store that saving either as a
 * decimal or as an integer in minor money units, so the flag given to FromJson must match the one
 * given to ToJson. PromoContext carries the customer, products, lots, level and clock used when
 * promotions are checked. PromoUsage totals how often a promotion was used, how much it saved and
 * how much revenue came in under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace ZalteRio
{
	/// <summary>
	/// Προώθηση (εκστρατεία): ποσοστιαία ή σταθερή έκπτωση, αγορά n πάρε m,
	/// ή πακέτο σε σταθερή τιμή· ισχύει ανά προϊόν, κατηγορία ή καλάθι.
	/// </summary>
	public sealed class Promotion
	{
		/// <summary>
		/// Kind, scope and audience values are plain strings, and the arrays after each group list
		/// every allowed value in a fixed order.
		/// </summary>
		public const string KindPercent = "percent";
		public const string KindAmount = "amount";
		public const string KindBuyGet = "buy_get";
		/// <summary>Πακέτο: τεμάχια του προϊόντος στη σταθερή τιμή bundle_price.</summary>
		public const string KindBundle = "bundle";

		public static readonly string[] Kinds = { KindPercent, KindAmount, KindBuyGet, KindBundle };
		public const string ScopeProduct = "product";
		public const string ScopeCategory = "category";
		public const string ScopeBasket = "basket";

		public static readonly string[] Scopes = { ScopeProduct, ScopeCategory, ScopeBasket };
		public const string WhoAll = "all";
		public const string WhoMembers = "members";
		public const string WhoTag = "tag";

		public static readonly string[] Whos = { WhoAll, WhoMembers, WhoTag };

		public string Id = "";
		public string Name = "";
		public bool Enabled = true;
		public string Kind = KindPercent;
		public string Scope = ScopeProduct;
		public List<string> Products = new List<string>();
		public List<string> Categories = new List<string>();
		public decimal Value;
		public int BuyQty;
		public int GetQty;
		public string GetProduct = "";
		/// <summary>
		/// A get-discount of 100 percent makes the extra items free; FromJson keeps this default
		/// only when the key is absent.
		/// </summary>
		public decimal GetPercent = 100;
		public decimal BundlePrice;
		public DateTime Start = DateTime.MinValue;
		public DateTime End = DateTime.MinValue;
		public string Days = "";
		public string HourFrom = "";
		public string HourTo = "";
		public decimal MinBasket;
		public string Level = "";
		public string Who = WhoAll;
		public string Tag = "";
		public decimal Cap;
		/// <summary>
		/// Exclusive is simply the negation of this flag, and FromJson also falls back to true when
		/// the key is missing.
		/// </summary>
		public bool Stackable = true;
		public List<string> Lots = new List<string>();
		public string Mark = "";
		public int Priority;

		public bool IsPercent
		{
			get { return Kind == KindPercent; }
		}

		public bool Exclusive
		{
			get { return !Stackable; }
		}

		/// <summary>
		/// MemberwiseClone shares the list references, so each of the three lists is rebuilt here;
		/// without that, editing the copy's Products, Categories or Lots would also change the
		/// original.
		/// </summary>
		public Promotion Copy()
		{
			Promotion copy = (Promotion)MemberwiseClone();
			copy.Products = new List<string>(Products);
			copy.Categories = new List<string>(Categories);
			copy.Lots = new List<string>(Lots);
			return copy;
		}

		public JsonObj ToJson()
		{
			// Null strings are written as empty text or as the kind, scope and audience defaults.
			// The int fields are widened to long, and the lists are copied into object lists for
			// the writer.
			var json = JsonText.Obj()
				.Set("id", Id ?? "")
				.Set("name", Name ?? "")
				.Set("enabled", Enabled)
				.Set("kind", Kind ?? KindPercent)
				.Set("scope", Scope ?? ScopeProduct)
				.Set("products", new List<object>(Products.ToArray()))
				.Set("categories", new List<object>(Categories.ToArray()))
				.Set("value", Value)
				.Set("buy", (long)BuyQty)
				.Set("get", (long)GetQty)
				.Set("get_product", GetProduct ?? "")
				.Set("get_pct", GetPercent)
				.Set("bundle_price", BundlePrice)
				.Set("start", Fmt.DateOrEmpty(Start))
				.Set("end", Fmt.DateOrEmpty(End))
				.Set("days", Days ?? "")
				.Set("hour_from", HourFrom ?? "")
				.Set("hour_to", HourTo ?? "")
				.Set("min_basket", MinBasket)
				.Set("level", Level ?? "")
				.Set("who", Who ?? WhoAll)
				.Set("tag", Tag ?? "")
				.Set("cap", Cap)
				.Set("stackable", Stackable)
				.Set("priority", (long)Priority);
			// Both keys are optional and are written only when they carry data, which keeps the
			// JSON of ordinary promotions shorter.
			if (Lots.Count > 0)
			{
				json.Set("lots", new List<object>(Lots.ToArray()));
			}
			if (!Fmt.IsBlank(Mark))
			{
				json.Set("mark", Mark);
			}
			return json;
		}

		public static Promotion FromJson(object o)
		{
			if (o == null)
			{
				return null;
			}
			Promotion p = new Promotion();
			p.Id = JsonText.Str(o, "id");
			p.Name = JsonText.Str(o, "name");
			p.Enabled = JsonText.Bool(o, "enabled", true);
			p.Kind = JsonText.Str(o, "kind", KindPercent);
			p.Scope = JsonText.Str(o, "scope", ScopeProduct);
			// Entries are turned into text with the invariant culture, and blank or repeated ids
			// are skipped in first-seen order. For example, the array ["a", "", "a", "b"] becomes
			// [a, b]. The same filtering applies to categories and lots.
			foreach (object v in JsonText.Arr(o, "products"))
			{
				string a = Convert.ToString(v, CultureInfo.InvariantCulture);
				if (!Fmt.IsBlank(a) && !p.Products.Contains(a))
				{
					p.Products.Add(a);
				}
			}
			foreach (object v in JsonText.Arr(o, "categories"))
			{
				string b = Convert.ToString(v, CultureInfo.InvariantCulture);
				if (!Fmt.IsBlank(b) && !p.Categories.Contains(b))
				{
					p.Categories.Add(b);
				}
			}
			p.Value = JsonText.Dec(o, "value");
			p.BuyQty = JsonText.Int(o, "buy", 0);
			p.GetQty = JsonText.Int(o, "get", 0);
			p.GetProduct = JsonText.Str(o, "get_product");
			// The Has check lets an explicit 0 survive instead of being replaced by 100.
			p.GetPercent = JsonText.Has(o, "get_pct") ? JsonText.Dec(o, "get_pct") : 100;
			p.BundlePrice = JsonText.Dec(o, "bundle_price");
			p.Start = Fmt.ParseDate(JsonText.Str(o, "start"));
			p.End = Fmt.ParseDate(JsonText.Str(o, "end"));
			p.Days = JsonText.Str(o, "days");
			p.HourFrom = JsonText.Str(o, "hour_from");
			p.HourTo = JsonText.Str(o, "hour_to");
			p.MinBasket = JsonText.Dec(o, "min_basket");
			p.Level = JsonText.Str(o, "level");
			p.Who = JsonText.Str(o, "who", WhoAll);
			p.Tag = JsonText.Str(o, "tag");
			p.Cap = JsonText.Dec(o, "cap");
			p.Stackable = JsonText.Bool(o, "stackable", true);
			p.Priority = JsonText.Int(o, "priority", 0);
			foreach (object v in JsonText.Arr(o, "lots"))
			{
				string a = Convert.ToString(v, CultureInfo.InvariantCulture);
				if (!Fmt.IsBlank(a) && !p.Lots.Contains(a))
				{
					p.Lots.Add(a);
				}
			}
			p.Mark = JsonText.Str(o, "mark");
			return p;
		}
	}

	/// <summary>Μία εφαρμοσμένη προώθηση και η έκπτωση που έδωσε.</summary>
	public sealed class PromoHit
	{
		public string Id = "";
		public string Name = "";
		public decimal Saving;

		/// <summary>
		/// When minor is true the saving is written as the integer from Money.ToMinor; otherwise
		/// the decimal is written unchanged.
		/// </summary>
		public JsonObj ToJson(bool minor)
		{
			return JsonText.Obj()
				.Set("id", Id ?? "")
				.Set("name", Name ?? "")
				.Set("saving", minor ? (object)Money.ToMinor(Saving) : (object)Saving);
		}

		/// <summary>
		/// Use the same minor flag that ToJson used; reading with the other flag would interpret
		/// the stored number in the wrong unit.
		/// </summary>
		public static PromoHit FromJson(object o, bool minor)
		{
			return new PromoHit
			{
				Id = JsonText.Str(o, "id"),
				Name = JsonText.Str(o, "name"),
				Saving = minor ? Money.FromMinor(JsonText.Long(o, "saving")) : JsonText.Dec(o, "saving")
			};
		}
	}

	/// <summary>Πλαίσιο αξιολόγησης των προωθήσεων.</summary>
	public sealed class PromoContext
	{
		public Customer Customer;
		public IList<Product> Products;
		public IList<Lot> Lots;
		public DateTime Now = DateTime.MinValue;
		public string Level = "";
		public DateTime Today = DateTime.MinValue;
	}

	/// <summary>Σύνοψη χρήσης μίας προώθησης: αποδείξεις, έκπτωση και έσοδα.</summary>
	public sealed class PromoUsage
	{
		public string Id = "";
		public string Name = "";
		public int Receipts;
		public decimal Saving;
		public decimal Revenue;
	}

}
