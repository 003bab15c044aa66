/*
 * Splits a bill into two sales by line quantities, sharing line and bill discounts between them.
 * It also plans pay-by-parts amounts, works out which held-order lines are new since the last
 * kitchen send, moves a bill to another table, merges bills and builds pipe-separated audit
 * records. ByItems runs Validate first and throws its error code as the ArgumentException message.
 * Shell and Copy build both halves from the source's fields. The check methods return an error
 * code, with an empty string for success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
	/// <summary>
	/// One request to move Qty units of the bill line at index Line into the split-off part; asks
	/// for the same line add up.
	/// </summary>
	public sealed class SplitAsk
	{
		public int Line;
		public decimal Qty;
		public SplitAsk() { }
		public SplitAsk(int line, decimal qty) { Line = line; Qty = qty; }
	}

	/// <summary>
	/// Part holds the asked quantities and Rest everything left, both new sales built from the
	/// source bill.
	/// </summary>
	public sealed class SplitResult
	{
		public Sale Part;
		public Sale Rest;
	}

	public static class BillSplit
	{
		public const string ErrNoLines = "split_no_lines";
		public const string ErrBadLine = "split_bad_line";
		public const string ErrBadQty = "split_bad_qty";
		public const string ErrEverything = "split_everything";
		public const string ErrParts = "split_bad_parts";
		public const string ErrAmounts = "split_bad_amounts";
		public const string ErrSame = "split_same_bill";
		public const string ErrPaid = "split_paid";

		// One bill is never split into more than this.
		public const int MaxParts = 50;

		public const string OpSplit = "split";
		public const string OpParts = "parts";
		public const string OpMove = "move";
		public const string OpMerge = "merge";

		/// <summary>
		/// Asked quantities are summed per line and checked against the line's absolute quantity,
		/// so refund lines count too. badLine is the index into asks, not into the bill. Example: a
		/// line of qty -3 with asks (0,2) and (0,2) reaches 4 &gt; 3, so badLine is 1 and ErrBadQty
		/// is returned. A request that takes no units, or every unit of every line, is also
		/// rejected.
		/// </summary>
		public static string Validate(Sale bill, IList<SplitAsk> asks, out int badLine)
		{
			badLine = -1;
			if (bill == null || asks == null || asks.Count == 0) return ErrNoLines;
			decimal[] take = new decimal[bill.Lines.Count];
			for (int i = 0; i < asks.Count; i++)
			{
				SplitAsk a = asks[i];
				if (a == null || a.Line < 0 || a.Line >= bill.Lines.Count) { badLine = i; return ErrBadLine; }
				if (a.Qty <= 0) { badLine = i; return ErrBadQty; }
				take[a.Line] += a.Qty;
				if (take[a.Line] > Math.Abs(bill.Lines[a.Line].Qty)) { badLine = i; return ErrBadQty; }
			}
			bool whole = true;
			bool any = false;
			for (int i = 0; i < take.Length; i++)
			{
				if (take[i] > 0) any = true;
				if (take[i] != Math.Abs(bill.Lines[i].Qty)) whole = false;
			}
			if (!any) return ErrNoLines;
			if (whole) return ErrEverything;
			return "";
		}

		public static SplitResult ByItems(Sale bill, IList<SplitAsk> asks, string splitFrom)
		{
			int bad;
			string err = Validate(bill, asks, out bad);
			if (err.Length > 0) throw new ArgumentException(err);
			decimal[] take = new decimal[bill.Lines.Count];
			foreach (SplitAsk a in asks) take[a.Line] += a.Qty;
			Sale part = Shell(bill, splitFrom);
			Sale rest = Shell(bill, splitFrom);
			for (int i = 0; i < bill.Lines.Count; i++)
			{
				SaleLine l = bill.Lines[i];
				decimal t = take[i];
				decimal q = Math.Abs(l.Qty);
				if (t <= 0) { rest.Lines.Add(Copy(l, l.Qty, l.Discount)); continue; }
				// Example: a line discount of 10 on qty 4 with 3 taken gives part Round(7.5); the
				// rest gets 10 minus that, so the two discounts add back exactly. A zero-quantity
				// line gives no discount share.
				decimal pd = q == 0 ? 0 : Money.Round(l.Discount * t / q);
				// Both halves keep the source line's sign, so part and rest of a negative (refund)
				// line stay negative and add back to it.
				decimal sg = l.Qty < 0 ? -1 : 1;
				part.Lines.Add(Copy(l, sg * t, pd));
				// When the whole line is taken, the rest gets no line for it.
				if (t < q) rest.Lines.Add(Copy(l, sg * (q - t), l.Discount - pd));
			}
			decimal s0 = bill.Subtotal;
			// Example: bill discount 6, bill subtotal 30, part subtotal 10 gives part 2 and rest
			// 4. When the subtotal is not positive, the rest keeps the whole bill discount.
			if (bill.Discount != 0 && s0 > 0)
			{
				part.Discount = Money.Round(bill.Discount * part.Subtotal / s0);
				rest.Discount = bill.Discount - part.Discount;
			}
			else { part.Discount = 0; rest.Discount = bill.Discount; }
			return new SplitResult { Part = part, Rest = rest };
		}

		private static Sale Shell(Sale b, string splitFrom)
		{
			return new Sale
			{
				Kind = "SALE", Time = b.Time, Table = b.Table, Cashier = b.Cashier,
				CustomerId = b.CustomerId, CustomerName = b.CustomerName,
				VatPercent = b.VatPercent, VatAdded = b.VatAdded,
				ServicePercent = b.ServicePercent, PriceLevel = b.PriceLevel,
				Till = b.Till,
				SplitFrom = splitFrom ?? ""
			};
		}

		private static SaleLine Copy(SaleLine l, decimal qty, decimal discount)
		{
			SaleLine c = new SaleLine();
			c.ProductId = l.ProductId; c.Name = l.Name; c.Category = l.Category;
			c.Price = l.Price; c.Cost = l.Cost; c.Cook = l.Cook;
			c.Modifiers = l.Modifiers; c.Unit = l.Unit;
			c.Qty = qty; c.Discount = discount;
			// Only an unchanged quantity keeps the label, so split and kitchen-extra lines drop
			// it.
			if (qty == l.Qty) c.Label = l.Label;
			return c;
		}

		public static decimal[] EqualParts(decimal total, int n)
		{
			// Example: n of 0 becomes 1, and 80 becomes MaxParts.
			int parts = Math.Max(1, Math.Min(MaxParts, n));
			return TableBill.EvenShares(total, parts);
		}

		/// <summary>
		/// Needs 2 to MaxParts positive amounts whose rounded sum equals the rounded total, e.g.
		/// 33.33, 33.33 and 33.34 for 100.
		/// </summary>
		public static string ValidateAmounts(decimal total, IList<decimal> amounts)
		{
			if (amounts == null || amounts.Count < 2 || amounts.Count > MaxParts)
				return ErrParts;
			decimal sum = 0m;
			foreach (decimal a in amounts)
			{
				if (a <= 0) return ErrAmounts;
				sum += Money.Round(a);
			}
			if (sum != Money.Round(total)) return ErrAmounts;
			return "";
		}

		public static decimal Due(decimal total, IList<decimal> paid)
		{
			decimal sum = 0m;
			if (paid != null) foreach (decimal p in paid) sum += p;
			decimal d = Money.Round(total - sum);
			// Overpayment reports 0 due, never a negative amount.
			return d < 0 ? 0m : d;
		}

		public static bool NextPart(decimal total, IList<decimal> partAmounts,
			IList<decimal> paid, out int partNo, out decimal amount)
		{
			// Example: plan {40, 30, 30} with {40} paid gives part 2, due 60 and amount Min(60,
			// 30) = 30. With no plan, each part takes the whole due.
			partNo = (paid == null ? 0 : paid.Count) + 1;
			amount = 0;
			decimal due = Due(total, paid);
			if (due <= 0) return false;
			int n = partAmounts == null ? 0 : partAmounts.Count;
			// The last planned part, and any beyond it, takes whatever is left.
			amount = partNo >= n ? due : Math.Min(due, partAmounts[partNo - 1]);
			return true;
		}

		public static string PartLabel(int partNo, int partOf, bool arabic)
		{
			string tpl = L.Get("r_part_of", arabic);
			if (tpl == null) tpl = arabic ? "جزء {0} من {1}" : "Part {0} of {1}";
			return string.Format(CultureInfo.InvariantCulture, tpl, partNo, partOf);
		}

		/// <summary>
		/// Sent quantities are pooled per product, modifiers and unit, ignoring negative lines.
		/// Each positive current line consumes from its pool, and any excess is returned as a new
		/// line with no discount. Example: 2 sent, now lines of 1 and 3 give one extra line of 2.
		/// </summary>
		public static List<SaleLine> Added(IList<SaleLine> sent, IList<SaleLine> now)
		{
			List<SaleLine> extra = new List<SaleLine>();
			if (now == null) return extra;
			Dictionary<string, decimal> were = new Dictionary<string, decimal>(StringComparer.Ordinal);
			if (sent != null)
				foreach (SaleLine l in sent)
				{
					string k = KitchenKey(l);
					decimal q;
					were.TryGetValue(k, out q);
					were[k] = q + Math.Max(0m, l.Qty);
				}
			foreach (SaleLine l in now)
			{
				if (l.Qty <= 0) continue;
				string k = KitchenKey(l);
				decimal had;
				were.TryGetValue(k, out had);
				decimal used = Math.Min(had, l.Qty);
				were[k] = had - used;
				if (l.Qty - used > 0) extra.Add(Copy(l, l.Qty - used, 0m));
			}
			return extra;
		}

		public static List<SaleLine> Snapshot(IEnumerable<SaleLine> lines)
		{
			List<SaleLine> r = new List<SaleLine>();
			if (lines != null)
				foreach (SaleLine l in lines) r.Add(Copy(l, l.Qty, l.Discount));
			return r;
		}

		/// <summary>
		/// Returns null when nothing new was added; the sale carries only the held order's number,
		/// table, cashier, time, split origin and the new lines.
		/// </summary>
		public static Sale KitchenRound(HeldOrder h, IList<SaleLine> sent, string cashier)
		{
			if (h == null) return null;
			List<SaleLine> extra = Added(sent, h.Lines);
			if (extra.Count == 0) return null;
			Sale b = new Sale { ReceiptNo = h.No, Table = h.Table };
			b.Cashier = cashier ?? h.Cashier;
			b.Time = h.Time;
			b.SplitFrom = h.SplitFrom ?? "";
			b.Lines.AddRange(extra);
			return b;
		}

		private static string KitchenKey(SaleLine l)
		{
			return l.ProductId + "\x1" + l.Modifiers + "\x1" + l.Unit;
		}

		public static void Transfer(Sale bill, string toTable)
		{
			if (bill == null) throw new ArgumentNullException("bill");
			bill.Table = toTable ?? "";
		}

		public static Sale Merge(Sale into, Sale from)
		{
			if (into == null || from == null)
				throw new ArgumentNullException(into == null ? "into" : "from");
			if (object.ReferenceEquals(into, from)) throw new ArgumentException(ErrSame);
			// The lines are copied in. The summed discount is clamped between zero and into's
			// Subtotal as read after the lines are added. into takes from's customer only when it
			// has none.
			foreach (SaleLine l in from.Lines) into.Lines.Add(Copy(l, l.Qty, l.Discount));
			decimal d = into.Discount + from.Discount;
			into.Discount = Math.Max(0m, Math.Min(d, into.Subtotal));
			if (Fmt.IsBlank(into.CustomerId) && !Fmt.IsBlank(from.CustomerId))
			{
				into.CustomerId = from.CustomerId;
				into.CustomerName = from.CustomerName;
			}
			return into;
		}

		public static string Audit(string op, string from, string to, decimal amount,
			string by, System.DateTime when)
		{
			// Fields go through Clean so a pipe or line break in them cannot split or break a
			// record; the amount always has two decimals.
			return string.Join("|", new string[] {
				op ?? "", Clean(from), Clean(to),
				amount.ToString("0.00", CultureInfo.InvariantCulture),
				Clean(by),
				when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
			});
		}

		private static string Clean(string s)
		{
			return (s ?? "").Replace('|', '/').Replace('\t', ' ')
				.Replace('\n', ' ').Replace('\r', ' ').Trim();
		}

		public static bool PartsSumToWhole(Sale whole, IList<Sale> parts, out decimal totalDelta)
		{
			decimal sum = 0m;
			foreach (Sale p in parts) sum += p.Total;
			totalDelta = sum - whole.Total;
			// Each extra part allows one more minor unit of difference, so three parts may differ
			// from the whole by up to two in either direction.
			return Math.Abs(totalDelta) <= Money.FromMinor(Math.Max(0, parts.Count - 1));
		}
	}
}
