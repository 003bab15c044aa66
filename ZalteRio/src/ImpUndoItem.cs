using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
	/// <summary>
	/// Undo record for one row of an import.
	/// </summary>
	public sealed class ImpUndoItem
	{
		/// <summary>
		/// These short codes are written to JSON as the op value, so changing one would stop older
		/// stored items from matching.
		/// </summary>
		public const string ProductAdded = "p+";
		public const string ProductChanged = "p~";
		public const string CustomerAdded = "c+";
		public const string CustomerChanged = "c~";
		public const string CustomerBalance = "cb";
		public const string SupplierAdded = "s+";
		public const string SupplierChanged = "s~";
		public const string SupplierBalance = "sb";
		public const string StockSet = "st";

		/// <summary>Op code, one of the constants above.</summary>
		public string Op = "";
		/// <summary>Subject id this item undoes the op on.</summary>
		public string Id = "";
		/// <summary>Name recorded for the entity this item undoes.</summary>
		public string Name = "";
		/// <summary>Optional branch of the affected entity.</summary>
		public string Branch = "";
		/// <summary>Optional reference string for this item.</summary>
		public string Ref = "";

		/// <summary>Balance amount (customer/supplier balance ops).</summary>
		public decimal Amount;
		/// <summary>Stock delta.</summary>
		public decimal Delta;
		/// <summary>Stock amount after the change.</summary>
		public decimal After;

		/// <summary>Field name → value as it was before the change.</summary>
		public readonly Dictionary<string, string> Before = new Dictionary<string, string>(StringComparer.Ordinal);
		/// <summary>Field name → value after the change.</summary>
		public readonly Dictionary<string, string> Set = new Dictionary<string, string>(StringComparer.Ordinal);

		/// <summary>
		/// Builds the stored form of this item; empty strings, zero amounts and empty maps are left
		/// out to keep each row small.
		/// </summary>
		public object ToJson()
		{
			JsonObj o = JsonText.Obj().Set("op", this.Op).Set("id", this.Id).Set("name", this.Name);
			if (this.Branch.Length > 0) o.Set("branch", this.Branch);
			if (this.Ref.Length > 0) o.Set("ref", this.Ref);
			// Because a zero is not written, it cannot be told apart from a missing value; reading
			// either back gives zero.
			if (this.Amount != 0m) o.Set("amount", this.Amount);
			if (this.Delta != 0m) o.Set("delta", this.Delta);
			if (this.After != 0m) o.Set("after", this.After);
			if (this.Before.Count > 0)
			{
				JsonObj b = JsonText.Obj();
				foreach (KeyValuePair<string, string> kv in this.Before) b.Set(kv.Key, kv.Value);
				o.Set("before", b);
			}
			if (this.Set.Count > 0)
			{
				JsonObj s = JsonText.Obj();
				foreach (KeyValuePair<string, string> kv in this.Set) s.Set(kv.Key, kv.Value);
				o.Set("set", s);
			}
			return o;
		}

		/// <summary>Rebuilds one undo record from its stored JSON form.</summary>
		public static ImpUndoItem FromJson(object x)
		{
			ImpUndoItem it = new ImpUndoItem
			{
				Op = JsonText.Str(x, "op"),
				Id = JsonText.Str(x, "id"),
				Name = JsonText.Str(x, "name"),
				Branch = JsonText.Str(x, "branch"),
				Ref = JsonText.Str(x, "ref"),
				Amount = JsonText.Dec(x, "amount"),
				Delta = JsonText.Dec(x, "delta"),
				After = JsonText.Dec(x, "after")
			};
			Dictionary<string, object> b = JsonText.Obj(x, "before");
			// Non-string values are turned into invariant-culture text, so a number such as 1.5
			// comes back as "1.5" whatever the machine culture.
			if (b != null) foreach (KeyValuePair<string, object> kv in b) it.Before[kv.Key] = kv.Value as string ?? Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
			Dictionary<string, object> s = JsonText.Obj(x, "set");
			if (s != null) foreach (KeyValuePair<string, object> kv in s) it.Set[kv.Key] = kv.Value as string ?? Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
			return it;
		}
	}
}
