using System;

namespace ZalteRio
{
	// ----------------------------------------------------------------
	// Requisitions — a request to buy before it is a purchase order.
	//
	// A requisition carries no agreed money. It says what is wanted and why;
	// the price arrives with the purchase order it becomes. Nothing here moves
	// stock and nothing here moves cash.
	// ----------------------------------------------------------------
	public static class ReqStates
	{
		public const string Pending = "pending";
		public const string Approved = "approved";
		public const string Rejected = "rejected";
		public const string Cancelled = "cancelled";
		// Approved and sent to the market as a quote request to suppliers.
		public const string Rfq = "rfq";
		public const string Ordered = "ordered";
		public const string Returned = "returned";

		public static readonly string[] All = { Pending, Approved, Rejected, Cancelled, Rfq, Ordered, Returned };

		/// <summary>
		/// A null state is looked up as "", which is not in All, so null is never Known.
		/// </summary>
		public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
		/// <summary>
		/// Only a pending requisition counts as open. Approved or rfq ones do not.
		/// </summary>
		public static bool Open(string s) { return s == Pending; }
	}

	// One line wanted. Quantity in thousandths, cost in minor units — an
	// estimate of what the line will cost.
	public sealed class ReqLine
	{
		public string Pid = "", Name = "", Cat = "";
		public string Supplier = "", Note = "";

		public long Qty;            // thousandths
		public long Cost;            // minor; what this line is estimated at

		// Extended total, carried on minor-unit arithmetic: quantity in
		// thousandths times unit minor makes thousandths of a minor, which
		// divided by a thousand is minor, rounded to the cent.
		public long Total { get { return LineTotal(Qty, Cost); } }

		public static long LineTotal(long qtyThousandths, long cost)
		{
			// Example: 2500 thousandths (2.5 units) at 199 minor gives 497500 / 1000 = 497.5,
			// which rounds away from zero to 498. Done in decimal so large products do not
			// overflow before the division.
			return (long)Math.Round(qtyThousandths * (decimal)cost / 1000m,
				0, MidpointRounding.AwayFromZero);
		}
	}

	// The approvers' decisions on a requisition, in the order they were
	// given — the trail a controller reads.
	public sealed class ReqDecision
	{
		public int Step;          // which signature the approver held
		public bool Approve;        // false = rejected or returned
		public string By = "";    // approver id
		public string Name = "", At = "", Note = "";
	}

	// The rule that decides how many signatures a requisition needs.
	// Thresholds in minor currency units.
	public sealed class ProcBranchRule
	{
		public long AutoBelow;   // 0 = every requisition takes one approver
		public long TwoStepAbove; // 0 = every one that needs approving takes two
	}

	// A monthly budget for a category of purchases. A hard budget blocks;
	// a soft one only warns.
	// Cat "*" bounds the whole site.
	public sealed class ProcBudget
	{
		public const string AllCats = "*";

		public string Cat = "";
		public long Amount;   // minor; the ceiling this basket holds for the month
		public bool Hard;     // true = a requisition may not rise past it
	}
}
