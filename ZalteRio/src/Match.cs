using System;
using System.Collections.Generic;

namespace ZalteRio
{
	// ----------------------------------------------------------------
	// Three-way match — the procurement control.
	//
	// 1. the PO says what was agreed to be bought
	// 2. the GRN says what arrived (and what of that was accepted)
	// 3. the payable is what the invoice asks for
	//
	// Invoiced quantities are compared against (2), prices against (1): a
	// bill for fourteen when only eleven arrived, or with nothing having arrived
	// at all, is not an exact match and becomes an exception for review.
	// Tolerances take small natural differences (rounding, short weights, a price
	// inside the negotiated band) off the desk so the queue holds real
	// exceptions rather than noise.
	//
	// Pure over prices and quantities — no files, no dates.
	// ----------------------------------------------------------------
	public static class MatchKinds
	{
		public const string PriceVariance = "price_variance";
		public const string QtyVariance = "qty_variance";
		public const string MissingGrn = "missing_grn";
		public const string NotOnPo = "not_on_po";

		public static readonly string[] All = { PriceVariance, QtyVariance, MissingGrn, NotOnPo };
	}

	public static class InvStates
	{
		public const string Matched = "matched";
		public const string Exception = "exception";
		public const string Accepted = "accepted";
		public const string Disputed = "disputed";
		public const string Returned = "returned";
		public const string Posted = "posted";

		public static readonly string[] All = { Matched, Exception, Accepted, Disputed, Returned, Posted };

		// Waiting on a reviewer.
		public static bool InQueue(string s) { return s == Exception || s == Disputed; }
		// Clear to post to the ledger.
		public static bool Postable(string s) { return s == Matched || s == Accepted; }
	}

	public static class VatModes
	{
		public const string None = "none";
		public const string Exclusive = "exclusive";
		public const string Inclusive = "inclusive";

		public static bool Known(string m) { return m == None || m == Exclusive || m == Inclusive; }
	}

	public sealed class MatchLine
	{
		public string Pid = "";
		public string Name = "";
		public long Ordered;     // thousandths, from the PO
		public long PoCost;       // minor, what was agreed
		public long Received;    // thousandths, accepted goods
		public long Damaged;     // thousandths, refused on a GRN
		public long Invoiced;    // thousandths, from the purchase bill
		public long Price;        // minor per unit
		public bool OnPo = true;

		public readonly List<string> Issues = new List<string>();

		public long QtyDiff { get { return Invoiced - Received; } }
		public long PricePct
		{
			// Basis points of the agreed cost. For example, a price of 1050 against a cost of 1000
			// gives 500 (5.00%). With no agreed cost it reads 0 rather than dividing by zero.
			get { return PoCost <= 0 ? 0 : (long)Math.Round((Price - PoCost) * 10000m / PoCost, 0, MidpointRounding.AwayFromZero); }
		}

		// Extended totals in minor units: quantity in thousandths times unit
		// minor, divided back to minor, carried on to the cent.
		public long InvoiceTotal { get { return ReqLine.LineTotal(Invoiced, Price); } }
		/// <summary>
		/// Priced at the PO cost, not the invoice price, so any price difference shows up in
		/// Variance instead of being absorbed here.
		/// </summary>
		public long ReceivedTotal { get { return ReqLine.LineTotal(Received, PoCost); } }
	}

	public sealed class MatchResult
	{
		public readonly List<MatchLine> Lines = new List<MatchLine>();
		public readonly List<string> Kinds = new List<string>();   // distinct exception kinds

		public bool Matched { get { return Kinds.Count == 0; } }
		public string State { get { return Matched ? InvStates.Matched : InvStates.Exception; } }

		// Net, VAT and gross of the invoice as keyed. VAT is zero where the
		// invoice carries no tax.
		public long Net, Vat, Gross;

		// Money implied by what arrived. Net against it is the variance.
		public long ReceivedValue;
		/// <summary>
		/// Positive when the invoice net is above what arrived at the agreed cost.
		/// </summary>
		public long Variance { get { return Net - ReceivedValue; } }
	}

	public sealed class InvLine
	{
		public string Pid = "", Name = "";
		public long Qty;        // thousandths
		public long Price;       // minor
	}

	public static class ThreeWayMatch
	{
		// Unit net before tax. A VAT-inclusive printed price is unbundled at the
		// rate (basis points); in any other mode the printed price is already net.
		public static long NetPrice(long printed, string vatMode, long rate)
		{
			if (vatMode != VatModes.Inclusive || rate <= 0) return printed;
			// Example: 1200 printed at 2000 bp gives 1200*10000/12000 = 1000 net.
			return (long)Math.Round(printed * 10000m / (10000m + rate), 0, MidpointRounding.AwayFromZero);
		}

		// What an invoice is worth before and after VAT. Exclusive: VAT is added
		// on top of the line total. Inclusive: the line total is the gross and the
		// net is extracted from it. Otherwise there is no tax.
		public static void Totals(IList<InvLine> lines, string vatMode, long rate,
			out long net, out long vat, out long gross)
		{
			long pay = 0;
			// Each line is rounded to the cent before summing, so the total can differ from
			// rounding the whole sum once.
			foreach (InvLine ln in lines) pay += ReqLine.LineTotal(ln.Qty, ln.Price);
			if (vatMode == VatModes.Exclusive && rate > 0)
			{
				net = pay;
				vat = (long)Math.Round(net * (decimal)rate / 10000m, 0, MidpointRounding.AwayFromZero);
				gross = net + vat;
				return;
			}
			if (vatMode == VatModes.Inclusive && rate > 0)
			{
				gross = pay;
				// VAT is taken as gross minus net, not rounded on its own, so net + vat always
				// equals gross exactly.
				net = (long)Math.Round(gross * 10000m / (10000m + rate), 0, MidpointRounding.AwayFromZero);
				vat = gross - net;
				return;
			}
			net = pay; vat = 0; gross = pay;
		}

		// Whether a differs from b by more than tol basis points of b. Any
		// difference against a zero b is outside.
		public static bool Outside(long a, long b, long tol)
		{
			long d = Math.Abs(a - b);
			if (d == 0) return false;
			if (b == 0) return true;
			// Kept in decimal so the product cannot overflow a long. Example: a=1030, b=1000,
			// tol=300 gives 300000 > 300000, which is false, so a difference exactly on the band
			// counts as inside.
			return d * 10000m > Math.Abs(b) * (decimal)tol;
		}

		// qtyTol / priceTol are basis points (0 = exact match required).
		public static MatchResult Match(IList<PoLine> order, IDictionary<string, long[]> grn,
			IList<InvLine> invoice, string vatMode, long rate, bool costsWithoutVat,
			long qtyTol, long priceTol)
		{
			MatchResult r = new MatchResult();

			// The invoice's own totals, net of VAT where it carries any.
			long pay, vat, due;
			Totals(invoice, vatMode, rate, out pay, out vat, out due);
			r.Net = pay; r.Vat = vat; r.Gross = due;

			Dictionary<string, PoLine> ordered = new Dictionary<string, PoLine>(StringComparer.Ordinal);
			// Where the PO repeats a product, only its first line counts, both here and below.
			foreach (PoLine p in order) if (!ordered.ContainsKey(p.ProductId)) ordered[p.ProductId] = p;

			// Ordered lines first, in PO order.
			Dictionary<string, MatchLine> by = new Dictionary<string, MatchLine>(StringComparer.Ordinal);
			List<string> keys = new List<string>();
			foreach (PoLine p in order)
			{
				if (by.ContainsKey(p.ProductId)) continue;
				long[] g = null;
				if (grn != null) grn.TryGetValue(p.ProductId, out g);
				by[p.ProductId] = new MatchLine
				{
					Pid = p.ProductId, Name = p.ProductName ?? "",
					Ordered = Money.ToThousandths(p.Qty),
					PoCost = Money.ToMinor(p.UnitCost),
					Received = g == null ? 0 : g[0],
					Damaged = g == null || g.Length < 2 ? 0 : g[1]
				};
				keys.Add(p.ProductId);
			}

			// Invoice lines, and anything not on the PO at all.
			foreach (InvLine l in invoice)
			{
				MatchLine m;
				// Invoice lines missing from the PO are added after the PO lines, in invoice
				// order. Repeated invoice lines for one product share a single entry.
				if (!by.TryGetValue(l.Pid ?? "", out m))
				{
					m = new MatchLine { Pid = l.Pid ?? "", Name = l.Name ?? "", OnPo = false };
					by[m.Pid] = m; keys.Add(m.Pid);
				}
				// Invoiced quantities accumulate, but the price is set once from the first line
				// that has a non-zero price, and later prices are ignored.
				m.Invoiced += l.Qty;
				// When costs are kept without VAT, an inclusive printed price is unbundled first,
				// so it is compared with the PO cost on the same basis.
				long cost = costsWithoutVat
					? NetPrice(l.Price, vatMode, rate)
					: l.Price;
				m.Price = m.Price == 0 ? cost : m.Price;   // what was paid
				if (m.Name.Length == 0) m.Name = l.Name ?? "";
			}

			// A null grn means no receipt at all, not an empty one. An empty dictionary still runs
			// the quantity checks, and every invoiced line then fails against zero received.
			bool anyGrn = grn != null;
			foreach (string key in keys)
			{
				MatchLine m = by[key];
				// A line not on the PO gets no price or quantity check, because there is nothing
				// agreed to compare it with.
				if (!m.OnPo)
				{
					m.Issues.Add(MatchKinds.NotOnPo);
					Add(r, MatchKinds.NotOnPo);
				}
				else if (m.Invoiced > 0 && m.Price > 0 && Outside(m.Price, m.PoCost, priceTol))
				{
					// a line with no price keyed is not compared
					m.Issues.Add(MatchKinds.PriceVariance);
					Add(r, MatchKinds.PriceVariance);
				}

				if (m.OnPo && anyGrn)
				{
					// A line neither invoiced nor received is not a variance;
					// either side having moved is compared.
					if (m.Invoiced > 0 || m.Received > 0)
					{
						if (Outside(m.Invoiced, m.Received, qtyTol))
						{
							m.Issues.Add(MatchKinds.QtyVariance);
							Add(r, MatchKinds.QtyVariance);
						}
					}
				}

				// What arrived, at the cost agreed on the order.
				r.ReceivedValue += m.ReceivedTotal;

				// Reported only where something was invoiced, received or refused.
				if (m.Invoiced > 0 || m.Received > 0 || m.Damaged > 0)
					r.Lines.Add(m);
			}

			// Added once, after the per-line checks, so a missing GRN shows as a single exception
			// kind however many lines there are.
			if (!anyGrn) Add(r, MatchKinds.MissingGrn);

			return r;
		}

		static void Add(MatchResult r, string kind)
		{
			// Kinds stay distinct and keep the order in which they were first found.
			if (!r.Kinds.Contains(kind)) r.Kinds.Add(kind);
		}
	}
}
