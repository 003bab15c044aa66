using System;
using System.Collections.Generic;

namespace ZalteRio
{
	// ----------------------------------------------------------------
	// Supplier scorecards — a record, not an opinion.
	//
	// Four ratios, computed from documents already on the books — POs, goods
	// received, purchase bills:
	//
	//   1. on-time rate            (first delivery on or before the promise)
	//   2. fill rate               (ordered qty accepted, capped at the order)
	//   3. price variance          (billed vs the price agreed on the order)
	//   4. damaged rate            (qty refused / qty delivered)
	//
	// Pure over the rows the caller supplies: no files, no clock. The caller
	// fixes `today`, so a replay lands on the same answer.
	// ----------------------------------------------------------------
	public sealed class Scorecard
	{
		public int Orders;              // purchase orders in the window
		public int Delivered;            // orders with at least one goods receipt
		public int OnTime;                // first delivery on or before the promise
		public int Late;                   // first delivery after the promise
		public int OpenLate;                // promise passed, still owed

		public long Ordered;           // thousandths, total ordered
		public long Accepted;            // thousandths, taken off them
		public long Damaged;              // thousandths, refused on a GRN

		public long InvoicedNet;      // minor, what they billed
		public long ExpectedNet;       // minor, what the agreed orders said
		public int Invoices;
		public int Exceptions;        // invoices that did not match cleanly

		// -1 marks "no basis" so a supplier with nothing to demonstrate reads
		// as untested, not as a failure.
		public long OnTimePct { get { int d = OnTime + Late; return d == 0 ? -1 : (long)Math.Round(OnTime * 10000m / d, 0, MidpointRounding.AwayFromZero); } }

		// Capped where an order over-delivered: filling 120% of an order is
		// one hundred percent fill, not 120.
		public long FillPct { get { return Ordered == 0 ? -1 : (long)Math.Round(Math.Min(Accepted, Ordered) * 10000m / Ordered, 0, MidpointRounding.AwayFromZero); } }
		// Positive = billed above what was agreed. 0 when nothing agreed yet.
		public long PricePct { get { return ExpectedNet == 0 ? 0 : (long)Math.Round((InvoicedNet - ExpectedNet) * 10000m / ExpectedNet, 0, MidpointRounding.AwayFromZero); }
		}

		/// <summary>
		/// Measured over what arrived, accepted plus damaged. With nothing received it reads 0, not
		/// -1, unlike the other ratios.
		/// </summary>
		public long DamagedPct { get { long rec = Accepted + Damaged; return rec == 0 ? 0 : (long)Math.Round(Damaged * 10000m / rec, 0, MidpointRounding.AwayFromZero); }
		}
	}

	public sealed class ScoreOrder
	{
		public DateTime Expected = DateTime.MinValue;   // the promise; min = none
		public DateTime FirstDelivery = DateTime.MinValue; // first goods receipt; min = none
		public bool Open;                               // not cancelled
		public long Ordered;                            // thousandths
		public long Accepted;                  // thousandths
		public long Damaged;                    // thousandths
		public long Outstanding;                 // thousandths, still owed
	}

	public static class Scorecards
	{
		public static Scorecard Of(IEnumerable<ScoreOrder> orders, IEnumerable<long[]> invoiceLines,
			DateTime today, int lateDays)
		{
			Scorecard r = new Scorecard();
			foreach (ScoreOrder o in orders)
			{
				r.Orders++;
				r.Ordered += o.Ordered;
				// Capped per order, so an over-delivery on one order cannot make up for a short
				// one on another.
				r.Accepted += Math.Min(o.Accepted, o.Ordered);
				r.Damaged += o.Damaged;

				if (o.FirstDelivery > DateTime.MinValue) r.Delivered++;

				// The promise carries a date and no time, so "on time" is taken to
				// the end of that day — a delivery later in the afternoon of the
				// promised date is on time, not late.
				if (o.Expected > DateTime.MinValue && o.FirstDelivery > DateTime.MinValue)
				{
					// Only the date parts are compared, so the time of day on either side never
					// makes a delivery late.
					if (o.FirstDelivery.Date <= o.Expected.Date) r.OnTime++;
					else r.Late++;
				}

				if (IsLate(o, today, lateDays)) r.OpenLate++;
			}
			if (invoiceLines != null)
				foreach (long[] pair in invoiceLines) { r.InvoicedNet += pair[0]; r.ExpectedNet += pair[1]; }
			return r;
		}

		// 'Late outstanding' — the promised date has passed by at least
		// lateDays (minimum one) and goods are still owed on an open order.
		public static bool IsLate(ScoreOrder o, DateTime today, int lateDays)
		{
			if (o.Open && o.Outstanding > 0 && o.Expected > DateTime.MinValue)
				return (today.Date - o.Expected.Date).TotalDays >= Math.Max(1, lateDays);
			return false;
		}

		public static int DaysLate(DateTime expected, DateTime today)
		{
			if (expected <= DateTime.MinValue) return 0;
			// An early or same-day date gives 0, never a negative count.
			return Math.Max(0, (int)(today.Date - expected.Date).TotalDays);
		}
	}
}
