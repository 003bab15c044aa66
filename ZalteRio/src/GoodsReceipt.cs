using System;
using System.Collections.Generic;

namespace ZalteRio
{
	// ----------------------------------------------------------------
	// Goods received against a purchase order — the third point of the
	// three-way match, and the thing that makes it real.
	//
	// A receipt says what ARRIVED, and what of that STAYS. Those differ: a
	// delivery that leaves damaged goods credits the supplier rather than
	// being paid for, and shows up here as a line that arrived in full but
	// cannot be paid as though it had.
	// ----------------------------------------------------------------
	public sealed class GrnLine
	{
		public string Pid = "", Name = "", Expiry = "", LotRef = "", Note = "";
		public long Delivered;       // thousandths, what the van brought
		public long Damaged;          // thousandths, refused on the spot
		public long Outstanding;       // thousandths, still owed before this receipt
		public long Cost;               // minor, what it is actually in at

		// Goods taken off the supplier's hands — the only part they get paid for.
		public long Accepted { get { return Math.Max(0, Delivered - Damaged); } }

		// Accepting more than is still owed is how double-receive happens.
		public long Over { get { return Math.Max(0, Accepted - Outstanding); } }

		// And the other way: ordered, but not brought.
		public long Short { get { return Math.Max(0, Outstanding - Accepted); } }
	}

	public static class GrnRules
	{
		// Pure checks, so they are testable without the storage that surrounds them.
		// Returns the rule that failed, or "" when the goods may be taken.
		//
		// `bad` is the product id the failure is about, "" where it is the whole
		// delivery — so a caller can put it on the line rather than at the top of
		// the list, where it is easy to miss which row needs changing.
		public static string Check(PurchaseOrder po, IList<GrnLine> lines, out string bad)
		{
			bad = "";
			// A missing order is refused the same way as a closed one.
			if (po == null || !po.IsOpen) return "closed";
			// An empty list, or one over 100 rows, is rejected before any row is looked at.
			if (lines == null || lines.Count == 0 || lines.Count > 100) return "lines";
			HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
			bool any = false;
			foreach (GrnLine l in lines)
			{
				// bad is set before each test, so any early return names this row. It is cleared
				// before the final result.
				bad = l.Pid ?? "";
				if (po.Line(l.Pid) == null) return "not_on_po";
				// One row a line is decided in; two would be weighed against
				// the same outstanding figure and could together exceed it.
				if (!seen.Add(l.Pid)) return "twice";
				// Zero is allowed. A row that delivers nothing passes, as long as some other row
				// delivers something.
				if (l.Delivered < 0 || l.Damaged < 0 || l.Cost < 0) return "number";
				if (l.Damaged > l.Delivered) return "damaged";
				if (l.Delivered > 0) any = true;
			}
			bad = "";
			// A receipt in which every row delivered zero is refused as "lines", with no row
			// blamed.
			return any ? "" : "lines";
		}
	}
}
