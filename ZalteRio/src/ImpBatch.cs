/*
 * Records one import's metadata, counters and per-row undo records, and round-trips them through
 * JSON text for storage. ToJson writes flat fields, then an items array built from each
 * ImpUndoItem's own ToJson and a kept array of strings; FromJson reads the same keys back and
 * falls back to defaults when a key is absent. Timestamps use one second-precision invariant
 * pattern, with DateTime.MinValue meaning unset on both sides. CanUndo allows undo only for a Done
 * batch with a set start time that is still inside the window UndoUntil reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
	/// <summary>
	/// One migration import, kept so it can be undone within <see cref="UndoDays"/>.
	/// </summary>
	public sealed class ImpBatch
	{
		public const int UndoDays = 30;

		public const string Running = "running";
		public const string Done = "done";
		public const string Failed = "failed";
		public const string Undone = "undone";

		public string Id = "";
		public string Kind = "";
		public string FileName = "";
		public string FileHash = "";
		public string Status = Running;
		public string By = "";
		public string Mode = "";
		public string Error = "";
		public DateTime At = DateTime.MinValue;
		public DateTime OpeningDate = DateTime.MinValue;
		public DateTime UndoneAt = DateTime.MinValue;

		public int Added, Updated, Skipped, Balances, StockRows, Rows;
		public decimal Owed;
		public int UndoneCount;

		/// <summary>Last five characters of the id (the whole id when shorter).</summary>
		public string Tag
		{
			// For example, "I12345678" gives "45678", and a three-character id is returned whole.
			get { return this.Id.Length > 5 ? this.Id.Substring(this.Id.Length - 5) : this.Id; }
		}

		/// <summary>Only a fully imported batch within the undo window is undoable.</summary>
		public bool CanUndo(DateTime now)
		{
			// The At check rejects batches whose start time was never set. The window is
			// inclusive: with At at 00:00 on day 1, now at 00:00 on day 31 gives exactly 30.0 days
			// and passes, but one second later fails.
			return this.Status == Done && this.At > DateTime.MinValue && (now - this.At).TotalDays <= UndoDays;
		}

		/// <summary>End of the undo window (start time plus <see cref="UndoDays"/> days).</summary>
		public DateTime UndoUntil
		{
			get { return this.At.AddDays(UndoDays); }
		}

		public readonly List<ImpUndoItem> Items = new List<ImpUndoItem>();

		/// <summary>Keys kept by the import.</summary>
		public readonly List<string> Kept = new List<string>();

		/// <summary>Serializes the batch metadata and undo rows for storage.</summary>
		public string ToJson()
		{
			JsonObj o = JsonText.Obj()
				.Set("id", this.Id).Set("kind", this.Kind).Set("file", this.FileName).Set("hash", this.FileHash)
				.Set("status", this.Status).Set("by", this.By).Set("mode", this.Mode).Set("error", this.Error)
				.Set("at", Iso(this.At)).Set("opening_date", Fmt.DateOrEmpty(this.OpeningDate)).Set("undone_at", Iso(this.UndoneAt))
				.Set("added", (long)this.Added).Set("updated", (long)this.Updated).Set("skipped", (long)this.Skipped)
				.Set("balances", (long)this.Balances).Set("stock_rows", (long)this.StockRows).Set("rows", (long)this.Rows)
				.Set("owed", this.Owed).Set("undone_count", (long)this.UndoneCount);
			List<object> items = new List<object>();
			foreach (ImpUndoItem it in this.Items) items.Add(it.ToJson());
			List<object> kept = new List<object>();
			foreach (string k in this.Kept) kept.Add(k);
			// Items and kept are set only after the scalar fields, so they come last in the
			// object.
			o.Set("items", items).Set("kept", kept);
			return o.ToString();
		}

		/// <summary>Rebuilds a batch from the JSON text written by <see cref="ToJson"/>.</summary>
		public static ImpBatch FromJson(string json)
		{
			Dictionary<string, object> x = JsonText.ParseObject(json ?? "{}");
			ImpBatch b = new ImpBatch();
			// A null parse result gives a fresh batch, whose Status keeps the field default
			// Running rather than Done.
			if (x == null) return b;
			b.Id = JsonText.Str(x, "id");
			b.Kind = JsonText.Str(x, "kind");
			b.FileName = JsonText.Str(x, "file");
			b.FileHash = JsonText.Str(x, "hash");
			// A stored batch with no status reads back as Done, so CanUndo can accept it.
			b.Status = JsonText.Str(x, "status", Done);
			b.By = JsonText.Str(x, "by");
			b.Mode = JsonText.Str(x, "mode");
			b.Error = JsonText.Str(x, "error");
			b.At = ParseIso(JsonText.Str(x, "at"));
			b.OpeningDate = Fmt.ParseDate(JsonText.Str(x, "opening_date"));
			b.UndoneAt = ParseIso(JsonText.Str(x, "undone_at"));
			b.Added = JsonText.Int(x, "added", 0);
			b.Updated = JsonText.Int(x, "updated", 0);
			b.Skipped = JsonText.Int(x, "skipped", 0);
			b.Balances = JsonText.Int(x, "balances", 0);
			b.StockRows = JsonText.Int(x, "stock_rows", 0);
			b.Rows = JsonText.Int(x, "rows", 0);
			b.Owed = JsonText.Dec(x, "owed");
			b.UndoneCount = JsonText.Int(x, "undone_count", 0);
			List<object> items = JsonText.Arr(x, "items");
			if (items != null) foreach (object it in items) b.Items.Add(ImpUndoItem.FromJson(it));
			List<object> kept = JsonText.Arr(x, "kept");
			// Entries that are not strings are kept as empty strings, so the count of kept keys is
			// preserved.
			if (kept != null) foreach (object k in kept) b.Kept.Add(k as string ?? "");
			return b;
		}

		private static string Iso(DateTime d)
		{
			// Only whole seconds are written, so sub-second parts are lost on a round trip through
			// ParseIso.
			return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
		}

		private static DateTime ParseIso(string s)
		{
			// Empty or malformed text becomes MinValue, matching how Iso writes an unset date.
			return DateTime.TryParseExact(s ?? "", "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : DateTime.MinValue;
		}

		public static string NewId()
		{
			return "I" + Ids.New();
		}
	}
}
