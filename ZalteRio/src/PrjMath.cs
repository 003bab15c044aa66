using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
	/// <summary>
	/// Καθαρά μαθηματικά του έργου — χωρίς config, πάγκο, IO·
	/// δοκιμάσιμα μόνα τους. Κάθε αποτέλεσμα στρογγυλεύεται σε ακέραιο
	/// (μακριά από το μηδέν).
	/// </summary>
	public static class PrjMath
	{
		public static long Round(decimal v)
		{
			return (long)Math.Round(v, 0, MidpointRounding.AwayFromZero);
		}

		/// <summary>Ποσοστό (βαθμοί βάσης) επί ποσού.</summary>
		public static long Pct(long amount, long bp)
		{
			// Basis points: 10000 bp is 100%. Example: amount 12345 at 250 bp gives 308.625,
			// rounded to 309.
			return Round((decimal)amount * bp / 10000m);
		}

		/// <summary>Μερίδιο του part στο whole σε βαθμούς βάσης· 0 όταν whole ≤ 0.</summary>
		public static long Share(long part, long whole)
		{
			// Returns basis points. Example: part 1 of whole 3 gives 3333.33, rounded to 3333. A
			// part larger than the whole gives more than 10000.
			return whole > 0 ? Round(part * 10000m / whole) : 0;
		}

		/// <summary>
		/// Αξία εργασίας λεπτών με τιμή ανά ώρα (÷ 60)· 0 αν κάποιο από τα
		/// δύο δεν είναι θετικό.
		/// </summary>
		public static long Labour(long minutes, long ratePerHour)
		{
			// Example: 90 minutes at 25 per hour gives 37.5, which rounds away from zero to 38.
			return minutes > 0 && ratePerHour > 0 ? Round((decimal)minutes * ratePerHour / 60m) : 0;
		}

		/// <summary>Ποσό συν περιθώριο σε βαθμούς βάσης.</summary>
		public static long WithMarkup(long amount, long markupBp)
		{
			return amount + Pct(amount, markupBp);
		}

		/// <summary>
		/// Το μικτό πιστοποιητικό τώρα: ποσοστό % του συμβολαίου
		/// μείον όσα έχουν ήδη τιμολογηθεί.
		/// </summary>
		public static long ProgressGross(long contract, long pctBp, long billedBefore)
		{
			if (contract <= 0 || pctBp <= 0)
			{
				return 0;
			}
			// The percentage is capped at 100%, so the target never exceeds the contract. A billed
			// amount above the target yields 0, never a negative certificate.
			long target = Pct(contract, Math.Min(pctBp, 10000));
			return Math.Max(0, target - billedBefore);
		}

		/// <summary>
		/// Ανάλυση τιμολογίου από το μικτό: κράτηση, χρηματοδότηση (δεν
		/// ξεπερνά το ποσό μετά την κράτηση και το υπόλοιπο), ΦΠΑ και σύνολο.
		/// </summary>
		public static PrjInvoiceCalc Invoice(long gross, long retentionBp, long advanceAsked, long advanceLeft, long vatBp)
		{
			PrjInvoiceCalc calc = new PrjInvoiceCalc { Gross = Math.Max(0, gross) };
			// Retention is taken from the gross before the advance is offset.
			calc.Retention = retentionBp > 0 ? Pct(calc.Gross, retentionBp) : 0;
			long afterRetention = calc.Gross - calc.Retention;
			// The advance offset is the smallest of what was asked, what is left and what remains
			// after retention, floored at 0. Net therefore never goes negative. Example: gross
			// 1000, 500 bp retention 50, asked 2000 and left 300 gives an advance of 300 and a net
			// of 650.
			calc.Advance = Math.Max(0, Math.Min(Math.Min(advanceAsked, advanceLeft), afterRetention));
			calc.Net = calc.Gross - calc.Retention - calc.Advance;
			// VAT is charged on the net after retention and the advance, not on the gross.
			calc.Vat = vatBp > 0 ? Pct(calc.Net, vatBp) : 0;
			calc.Total = calc.Net + calc.Vat;
			return calc;
		}

		/// <summary>
		/// Αχρέωτα Υλικά & Εργασίες: εγκεκριμένος χρεώσιμος χρόνος και
		/// χρεώσιμα κόστη που δεν έχουν τιμολογηθεί ακόμα.
		/// </summary>
		public static PrjTmCalc Tm(
			IEnumerable<PrjTimeLine> time,
			IEnumerable<PrjCostLine> costs,
			long defaultBillRate)
		{
			PrjTmCalc calc = new PrjTmCalc();
			if (time != null)
			{
				foreach (PrjTimeLine line in time)
				{
					// Only approved, billable time that is not yet on an invoice counts. Any
					// positive Invoice value marks the line as already billed.
					if (line == null || !line.Billable || line.State != "approved" || line.Invoice > 0)
					{
						continue;
					}
					calc.Minutes += line.Minutes;
					calc.Entries++;
					// A line with no positive rate of its own falls back to the default rate. If
					// both are non-positive, it adds no labour but still counts its minutes and
					// entry.
					calc.Labour += Labour(line.Minutes, line.BillRate > 0 ? line.BillRate : defaultBillRate);
				}
			}
			if (costs != null)
			{
				foreach (PrjCostLine line in costs)
				{
					if (line == null || !line.Billable || line.Invoice > 0)
					{
						continue;
					}
					calc.CostLines++;
					calc.Costs += line.Amount;
					calc.CostsCharged += line.Charged;
				}
			}
			return calc;
		}

		/// <summary>
		/// Προτείνεται % ολοκλήρωσης από το πρόγραμμα εργασιών: ζύγισμα με
		/// τη διάρκεια κάθε εργασίας (60 όταν λείπει). Κενό → 0.
		/// </summary>
		public static long SuggestedPct(IEnumerable<KeyValuePair<int, bool>> tasks)
		{
			long weightAll = 0;
			long weightDone = 0;
			if (tasks != null)
			{
				foreach (KeyValuePair<int, bool> task in tasks)
				{
					// A task with no positive duration weighs 60. Example: tasks of 120 done and 0
					// open weigh 120 and 60, giving 6667 bp.
					long weight = task.Key > 0 ? task.Key : 60;
					weightAll += weight;
					if (task.Value)
					{
						weightDone += weight;
					}
				}
			}
			// Share returns 0 when there are no tasks, so an empty schedule suggests 0%.
			return Share(weightDone, weightAll);
		}

		/// <summary>
		/// Ημερομηνία έναρξης της εβδομάδας της ημέρας (0 = Κυριακή…).
		/// </summary>
		public static DateTime WeekOf(DateTime day, int weekStart)
		{
			// Adding 7 keeps the operand non-negative before the modulo. Example: Wednesday (3)
			// with weekStart 1 goes back 2 days to Monday.
			int back = ((int)day.DayOfWeek - weekStart + 7) % 7;
			return day.Date.AddDays(-back);
		}

		/// <summary>
		/// Λεπτά ανάμεσα σε δύο χρονοσφραγίδες, στρογγυλεμένα στο πλησιέστερο
		/// λεπτό, από 0 έως 24 ώρες.
		/// </summary>
		public static int Between(DateTimeOffset clockIn, DateTimeOffset clockOut)
		{
			double span = (clockOut - clockIn).TotalMinutes;
			// Reversed or equal timestamps give 0, and spans longer than a day are clipped to 1440
			// minutes.
			return span <= 0 ? 0 : (int)Math.Min(24 * 60, Math.Round(span, 0, MidpointRounding.AwayFromZero));
		}

		/// <summary>
		/// Κερδοφορία: χρόνος (εκτός απορριφθέντων), κόστη ανά είδος και
		/// έσοδα από τα τιμολόγια, προαιρετικά για μία φάση.
		/// </summary>
		public static PrjProfit Profit(
			long budget,
			IEnumerable<PrjTimeLine> time,
			IEnumerable<PrjCostLine> costs,
			IEnumerable<PrjInvoiceLine> invoices,
			string phase = "")
		{
			PrjProfit value = new PrjProfit { Budget = budget };
			// Every known kind is preset to 0 so that callers see all kinds, even those without
			// costs.
			foreach (string kind in PrjCostKinds.All)
			{
				value.Costs[kind] = 0;
			}
			if (time != null)
			{
				foreach (PrjTimeLine line in time)
				{
					if (line == null || line.State == "rejected")
					{
						continue;
					}
					// An empty phase means the whole project. With a phase, only lines tagged with
					// that phase count.
					if (phase.Length > 0 && line.Phase != phase)
					{
						continue;
					}
					value.Minutes += line.Minutes;
					value.Labour += line.Cost;
				}
			}
			if (costs != null)
			{
				foreach (PrjCostLine line in costs)
				{
					if (line == null || phase.Length > 0 && line.Phase != phase)
					{
						continue;
					}
					// Unknown kinds are pooled under "other" so that the += finds a seeded key.
					string kind = PrjCostKinds.Known(line.Kind) ? line.Kind : "other";
					value.Costs[kind] += line.Amount;
				}
			}
			if (invoices != null)
			{
				foreach (PrjInvoiceLine invoice in invoices)
				{
					if (invoice == null || invoice.Void || phase.Length > 0 && invoice.Phase != phase)
					{
						continue;
					}
					if (PrjInvoiceKinds.Work(invoice.Kind))
					{
						value.Revenue += invoice.Gross;
					}
					// Invoiced and paid totals are only kept for the whole project, because those
					// figures are not split by phase.
					if (phase.Length == 0)
					{
						value.Invoiced += invoice.Net;
						value.Paid += invoice.Paid;
					}
				}
			}
			return value;
		}

		/// <summary>
		/// Υπόλοιπα από τα τιμολόγια: κράτηση που εκκρεμεί, χρηματοδότηση
		/// που δεν έχει συμψηφιστεί και ό,τι έχει τιμολογηθεί ως πρόοδος.
		/// </summary>
		public static void Balances(
			IEnumerable<PrjInvoiceLine> invoices,
			out long retentionLeft,
			out long advanceLeft,
			out long progressBilled)
		{
			retentionLeft = 0;
			advanceLeft = 0;
			progressBilled = 0;
			if (invoices == null)
			{
				return;
			}
			foreach (PrjInvoiceLine invoice in invoices)
			{
				if (invoice == null || invoice.Void)
				{
					continue;
				}
				if (PrjInvoiceKinds.Work(invoice.Kind))
				{
					retentionLeft += invoice.Retention;
					// Work invoices add their retention to the retention owed and subtract the
					// advance they offset.
					advanceLeft -= invoice.Advance;
				}
				if (invoice.Kind == "retention")
				{
					// A retention invoice releases retention that was held earlier.
					retentionLeft -= invoice.Gross;
				}
				if (invoice.Kind == "advance")
				{
					advanceLeft += invoice.Gross;
				}
				if (invoice.Kind == "progress")
				{
					progressBilled += invoice.Gross;
				}
			}
			// Overpayment or over-offsetting is floored to 0, never reported as negative.
			retentionLeft = Math.Max(0, retentionLeft);
			advanceLeft = Math.Max(0, advanceLeft);
		}
	}

	/// <summary>
	/// Γραμμή τιμολογίου έργου: μικτό, κράτηση, χρηματοδότηση, καθαρό,
	/// πληρωμένο, ακύρωση, είδος και φάση.
	/// </summary>
	public sealed class PrjInvoiceLine
	{
		public long Gross;
		public long Retention;
		public long Advance;
		public long Net;
		public long Paid;
		public bool Void;
		public string Kind = "";
		public string Phase = "";
	}

	/// <summary>
	/// Κείμενα ειδοποιήσεων έργων· το ποσοστό δίνεται σε βαθμούς βάσης.
	/// </summary>
	public static class PrjText
	{
		public static string Alert(LocaleStrings t, string kind, string number, string name, int days, long pctBp, string amount)
		{
			switch (kind)
			{
				// Unknown kinds return the kind string itself rather than throwing.
				case "prj_late": return t.T("prj_own_late", number, name, days);
				case "prj_over": return t.T("prj_own_over", number, name, Pct(pctBp), amount);
				case "prj_unbilled": return t.T("prj_own_unbilled", number, name, amount, days);
				case "prj_retention": return t.T("prj_own_retention", number, name, amount);
				default: return kind;
			}
		}

		public static string Pct(long bp)
		{
			// Example: 1250 bp gives "12.5" and 1000 bp gives "10". The invariant culture always
			// uses a dot as the decimal separator.
			return (bp / 100m).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
