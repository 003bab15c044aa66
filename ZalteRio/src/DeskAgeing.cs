using System;
using System.Collections.Generic;

namespace ZalteRio
{
	// ----------------------------------------------------------------
	// Live supplier ageing — the money that is owed right now.
	//
	// The live position is the ledger balance per supplier, spread across that
	// supplier's booked invoices newest-first, each carrying a due date from the
	// terms. What the ledger total is not covered by a booked invoice is shown as
	// "unexplained" rather than forced into a bucket it did not earn.
	//
	// Pure over (payables, settings, today) so it is testable without tenants.
	// ----------------------------------------------------------------
	public static class DeskAgeing
	{
		public static List<SupplierAgeing> Of(IEnumerable<PayableEntry> payables,
			ProcSettings s, DateTime today)
		{
			// A null settings object falls back to a default one, so the terms lookup below always
			// has something to ask.
			if (s == null) s = new ProcSettings();
			Dictionary<string, decimal> bal = new Dictionary<string, decimal>(StringComparer.Ordinal);
			Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
			Dictionary<string, List<AgeItem>> inv = new Dictionary<string, List<AgeItem>>(StringComparer.Ordinal);
			List<string> order = new List<string>();
			// Suppliers are kept in first-seen order; the sort at the end is by total, and this
			// order only matters for ties.
			if (payables != null) foreach (PayableEntry e in payables)
			{
				string pid = e.SupplierId ?? "";
				// All three maps are seeded together, so inv[pid] and bal[pid] exist for every id
				// listed in order.
				if (!bal.ContainsKey(pid)) { bal[pid] = 0; inv[pid] = new List<AgeItem>(); order.Add(pid); }
				bal[pid] += e.Signed;
				if (!string.IsNullOrEmpty(e.SupplierName)) names[pid] = e.SupplierName;
				// Only positive invoices become age items. Payments and credits reach the balance
				// through Signed, but never become items.
				if (e.Type == "INVOICE" && e.Amount > 0)
					inv[pid].Add(new AgeItem
					{
						Ref = e.Note ?? "", Due = e.Time.Date.AddDays(s.TermsFor(pid)),
						Amount = Money.ToMinor(e.Amount)
					});
			}
			List<SupplierAgeing> outg = new List<SupplierAgeing>();
			foreach (string pid in order)
			{
				long total = Money.ToMinor(bal[pid]);
				// A zero or negative balance gives no row at all, even where invoices exist for
				// that supplier.
				if (total <= 0) continue;                // credit, or settled
				string name; names.TryGetValue(pid, out name);
				outg.Add(new SupplierAgeing
				{
					Id = pid, Name = name ?? pid,
					Ageing = Ageing.Of(inv[pid], total, today)
				});
			}
			// Largest amount owed comes first. List.Sort is not stable, so suppliers with equal
			// totals may come back in any order.
			outg.Sort((a, b) => b.Ageing.Total.CompareTo(a.Ageing.Total));
			return outg;
		}
	}
}
