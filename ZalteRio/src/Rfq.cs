using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
	// ----------------------------------------------------------------
	// Request-for-quote compare — which supplier wins.
	//
	// An RFQ fans a list of lines out to several suppliers in one sweep; each
	// comes back with its own prices and, where it applies, a quantity limit.
	// This compares them:
	//
	//  • a supplier either carries the full list at real prices, or it does not
	//  • among suppliers of equal standing, more lines priced wins, then the
	//    lower total
	//
	// Pure over (requisition lines, supplier quotes) — no files, no dates.
	// ----------------------------------------------------------------
	public sealed class Quote
	{
		public string Supplier = "", Name = "";
		// pid -> unit cost in minor
		public readonly Dictionary<string, long> Prices = new Dictionary<string, long>(StringComparer.Ordinal);
		// pid -> thousandths the supplier will supply, where a limit applies.
		public readonly Dictionary<string, long> Qty = new Dictionary<string, long>(StringComparer.Ordinal);
	}

	public sealed class QuoteCompare
	{
		public sealed class Row
		{
			public string Supplier = "";
			// minor, the lines it priced, at the quantity it can supply
			public long Total;
			public int Lines;                // lines the supplier can take and price,
			                                  // in any quantity up to what was asked for
			public bool Full;                 // every line taken in FULL
		}

		public readonly List<Row> Rows = new List<Row>();
		// Where the reader wants to buy code by code rather than order the lot,
		// the cheapest supplier per line is worth more than the cheapest supplier
		// overall. It is taken over the quoted prices alone.
		public readonly Dictionary<string, string> CheapestPerLine = new Dictionary<string, string>(StringComparer.Ordinal);
		public string Best = "";               // supplier id, "" when none carries any

		public static QuoteCompare Of(IList<ReqLine> lines, IList<Quote> quotes)
		{
			QuoteCompare r = new QuoteCompare();

			foreach (Quote q in quotes)
			{
				Row row = new Row { Supplier = q.Supplier, Full = true };
				foreach (ReqLine l in lines)
				{
					long c;
					// A missing, zero or negative price means the line is not quoted. The row
					// cannot be Full, and the line adds nothing.
					if (!q.Prices.TryGetValue(l.Pid, out c) || c <= 0) { row.Full = false; continue; }
					// A limit below what was asked makes the row short; what the
					// supplier can supply is still priced.
					long avail;
					// With no limit given, the whole requested quantity is taken.
					long take = q.Qty.TryGetValue(l.Pid, out avail) ? Math.Min(avail, l.Qty) : l.Qty;
					if (take < l.Qty) { row.Full = false; if (take <= 0) continue; }
					row.Total += ReqLine.LineTotal(take, c);
					row.Lines++;
				}
				r.Rows.Add(row);
			}

			foreach (ReqLine l in lines)
			{
				string who = "";
				long cheap = long.MaxValue;
				foreach (Quote q in quotes)
				{
					long honest;
					if (!q.Prices.TryGetValue(l.Pid, out honest) || honest <= 0) continue;
					// The comparison is strict, so on equal prices the earlier quote in the list
					// keeps the line.
					if (honest < cheap) { cheap = honest; who = q.Supplier; }
				}
				if (who.Length > 0) r.CheapestPerLine[l.Pid] = who;
			}

			// A supplier who can take the whole list in full beats one who cannot.
			// Of equal standing, more lines priced wins, then the lower total; of
			// those who take nothing, nobody "wins".
			Row best = null;
			foreach (Row row in r.Rows)
			{
				// Suppliers that priced nothing are never chosen, so Best stays "" when nobody
				// quoted.
				if (row.Lines == 0) continue;
				if (best == null
					|| (row.Full && !best.Full)
					|| (row.Full == best.Full && (row.Lines > best.Lines || (row.Lines == best.Lines && row.Total < best.Total))))
					best = row;
			}
			r.Best = best == null ? "" : best.Supplier;
			return r;
		}
	}

	// ----------------------------------------------------------------
	// The link that carries an RFQ to a supplier.
	//
	// A supplier does not have a login here, so the link is the whole of
	// their interface: it must be good for exactly one question and it must
	// not be guessable.
	//
	//   {tenant}.{rfq}.{place}.{nonce}.{sig}
	//
	// `sig` is a signature over the Payload of the same fields.
	// ----------------------------------------------------------------
	public static class RfqToken
	{
		public const int MaxSuppliers = 8;

		public static string Token(string tenant, long no, int place, string nonce, string sig)
		{
			return tenant + "." + no.ToString(CultureInfo.InvariantCulture) +
				"." + place.ToString(CultureInfo.InvariantCulture) + "." + nonce + "." + sig;
		}

		public static string Payload(string tenant, long no, int place, string nonce)
		{
			return "rfq|" + tenant + "|" + no.ToString(CultureInfo.InvariantCulture) +
				"|" + place.ToString(CultureInfo.InvariantCulture) + "|" + nonce;
		}

		public static bool TryParse(string token, out string tenant, out long no, out int place, out string nonce, out string sig)
		{
			tenant = ""; no = 0; place = 0; nonce = ""; sig = "";
			string t = (token ?? "").Trim();
			// A length check runs before splitting, so oversized input is dropped cheaply. The
			// bounds match the smallest and largest sums of the part limits plus four dots.
			if (t.Length < 14 || t.Length > 170) return false;

			string[] p = t.Split('.');
			if (p.Length != 5) return false;
			if (!Plain(p[0], 4, 32, false)) return false;
			if (!Plain(p[3], 8, 64, false)) return false;
			if (!Plain(p[4], 16, 64, true)) return false;

			long n;
			// NumberStyles.None rejects signs, spaces and separators, so only plain digits parse.
			if (p[1].Length == 0 || p[1].Length > 10 || !long.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out n) || n <= 0) return false;
			int pl;
			// At most two digits. Zero is a valid place.
			if (p[2].Length == 0 || p[2].Length > 2 || !int.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out pl) || pl < 0) return false;

			tenant = p[0]; no = n; place = pl; nonce = p[3]; sig = p[4];
			return true;
		}

		// Letters and digits only; the URL-safe base64 signature may also carry
		// '-' and '_'. Nothing a route splits on gets through.
		static bool Plain(string s, int min, int max, bool b64)
		{
			if (string.IsNullOrEmpty(s) || s.Length < min || s.Length > max) return false;
			foreach (char c in s)
			{
				bool plain = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
				// Dots are refused inside every part, so splitting on '.' always gives back the
				// same five fields.
				if (!plain && !(b64 && (c == '-' || c == '_'))) return false;
			}
			return true;
		}

		// The link a supplier opens; the locale, where given, is escaped into the query.
		public static string Url(string appOrigin, string token, string locale)
		{
			string u = (appOrigin ?? "").TrimEnd('/') + "/po/q/" + token;
			// The token goes in without escaping. It can only hold characters that Plain allowed.
			return string.IsNullOrEmpty(locale) ? u : u + "?hl=" + Uri.EscapeDataString(locale);
		}
	}
}
