/*
 * Two small rule records, a lateness band and an inclusive day range, each written to JSON and
 * read back by FromJson, which returns null for a null node or for values that fail its checks.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZalteRio;

namespace ZalteRio
{
	// One band of lateness: [from, to) minutes late and what happens. to = 0
	// leaves the band open-ended.
	public sealed class LateBand
	{
		public const string Warn = "warn";
		public const string Deduct = "deduct";
		public int From, To;
		public string Action = Warn;
		public int DeductMin; // 0 = the actual lateness

		public JsonObj ToJson()
		{
			var o = JsonText.Obj().Set("from", From).Set("to", To).Set("action", Action);
			// Written only when positive; a missing key reads back as 0, meaning the actual
			// lateness.
			if (DeductMin > 0) o.Set(Deduct, DeductMin);
				return o;
		}

		public static LateBand FromJson(object o) {
			if (o == null) return null;
			var b = new LateBand
			{
				From = JsonText.Int(o, "from", 0),
				To = JsonText.Int(o, "to", 0),
				DeductMin = JsonText.Int(o, Deduct, 0),
				Action = JsonText.Str(o, "action") == Deduct ? Deduct : Warn
			};
			// Rejects a negative start, or a bounded band whose To is not past From; To 0 stays
			// open-ended.
			return b.From < 0 || (b.To > 0 && b.To <= b.From) ? null : b;
		}
	}

	public sealed class DateRange
	{
		public DateTime From, To;
		public bool Approx;
		/// <summary>
		/// Inclusive at both ends, on the date part of d.
		/// </summary>
		public bool Has(DateTime d) { return d.Date >= From && d.Date <= To; }

		public JsonObj ToJson() {
			var o = JsonText.Obj().Set("from", HrKeys.Day(From)).Set("to", HrKeys.Day(To));
			if (Approx) o.Set("approx", true);
			return o;
		}

		public static DateRange FromJson(object o) {
			if (o == null) return null;
			var r = new DateRange
			{
				From = HrKeys.ParseDay(JsonText.Str(o, "from")),
				To = HrKeys.ParseDay(JsonText.Str(o, "to")),
				Approx = JsonText.Bool(o, "approx")
			};
			// An unparsed from, or a to before from, rejects the range; equal ends make a one-day
			// range.
			return r.From == DateTime.MinValue || r.To < r.From ? null : r;
		}
	}
}
