using System;
using System.Collections.Generic;

namespace ZalteRio
{
	// ----------------------------------------------------------------
	// Supplier ageing — what is owed to whom, grouped the way a cashier or
	// a supplier will ask: current, 0-30, 31-60, 61-90, 90+.
	//
	// Built on the open invoices, each carrying a due date of invoice date
	// plus the supplier's credit terms.
	// ----------------------------------------------------------------
	public sealed class AgeItem
	{
		public string Ref = "";
		public DateTime Due;
		public long Amount;       // minor, of the invoice
		public long Open;          // minor, still outstanding of it
		public int DaysOver;        // days past due; 0 means not due yet
	}

	public sealed class Ageing
	{
		public readonly long[] Totals = new long[5];  // current, d30, d60, d90, older
		public readonly List<AgeItem> Items = new List<AgeItem>();
		public long Unexplained;             // balance no open invoice accounts for

		public static readonly string[] Buckets = { "current", "d30", "d60", "d90", "older" };

		public long Total
		{
			get { long t = 0; foreach (long v in Totals) t += v; return t; }
		}

		public static int Bucket(int daysOver)
		{
			if (daysOver <= 0) return 0;
			if (daysOver <= 30) return 1;
			if (daysOver <= 60) return 2;
			if (daysOver <= 90) return 3;
			return 4;
		}

		// Newest invoices (by due date) fill the balance first, so a balance
		// ages by the invoices that most plausibly still make it up.
		// Any gap with no invoice to land on is held 'unexplained' and put in
		// the current bucket — it could still be an unbooked bill, and it must
		// not be reported as old when nothing is old about it.
		public static Ageing Of(IEnumerable<AgeItem> invoices, long balance, DateTime today)
		{
			Ageing r = new Ageing();
			List<AgeItem> work = new List<AgeItem>(invoices);
			// Sorted newest due date first, so the most recent invoices absorb the balance. Items
			// is sorted back to oldest first before returning.
			work.Sort((x, y) => y.Due.CompareTo(x.Due));

			// A credit balance is treated as nothing owed, so every item stays unused and the
			// totals stay zero.
			long left = Math.Max(0, balance);
			foreach (AgeItem it in work)
			{
				if (left <= 0) break;
				// AgeItem objects are changed in place. Items left over once the balance runs out
				// keep their old Open and DaysOver values and are not added to Items.
				it.Open = Math.Min(it.Amount, left);
				left -= it.Open;
				it.DaysOver = Math.Max(0, (int)(today.Date - it.Due.Date).TotalDays);
				r.Totals[Bucket(it.DaysOver)] += it.Open;
				r.Items.Add(it);
			}
			r.Unexplained = left;
			// The uncovered part goes into the current bucket, so Total always equals the
			// non-negative balance.
			r.Totals[0] += left;
			r.Items.Sort((x, y) => x.Due.CompareTo(y.Due));
			return r;
		}
	}
}
