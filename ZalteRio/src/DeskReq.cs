/*
 * Holds a purchase request with its lines, decisions, audit history, raised orders and budget
 * checks, and turns it to and from JSON text through JsonText. ToJson writes each field under a
 * short key and FromJson reads the same keys back, so renaming a key in one means renaming it in
 * the other. Number, Total, Approvals and NextStep are worked out again on every read from No,
 * Lines and Decisions, and none of them is written out. Cats groups the line totals by category.
 */
using System.Collections.Generic;

namespace ZalteRio
{
	// An order raised from a request: its id and number.
	public sealed class DeskReqOrder
	{
		public string Id = "";
		public string Number = "";
	}

	// A purchase request as it moves over the desk wire.
	public sealed class DeskReq
	{
		public string Id = "";
		public long No;
		/// <summary>
		/// FromJson falls back to the same "pending" when the state key is absent.
		/// </summary>
		public string State = "pending";
		public string By = "";
		public string ByName = "";
		public string At = "";
		public string Month = "";
		public string NeededBy = "";
		public string Note = "";
		public string Supplier = "";
		public string SupplierName = "";
		/// <summary>
		/// The list references are readonly, so FromJson and callers fill these lists and never
		/// replace them.
		/// </summary>
		public readonly List<ReqLine> Lines = new List<ReqLine>();
		public readonly List<ReqDecision> Decisions = new List<ReqDecision>();
		public readonly List<ProcEvent> History = new List<ProcEvent>();
		public readonly List<DeskReqOrder> Orders = new List<DeskReqOrder>();
		public readonly List<BudgetCheck> Budgets = new List<BudgetCheck>();
		public int Steps;
		/// <summary>
		/// Travels under the key "v" and reads back as 0 when absent.
		/// </summary>
		public int Version;
		public bool BudgetWarn;
		public bool BudgetHard;

		/// <summary>
		/// Derived from No on each read and never serialised.
		/// </summary>
		public string Number { get { return ReqRules.Number(No); } }

		// Sum of the line totals
		public long Total
		{
			get { long t = 0; foreach (var l in Lines) t += l.Total; return t; }
		}

		// Approvals granted against this request, counted from the decisions.
		public int Approvals { get { return ReqRules.CountApprovals(Decisions); } }

		// The step after the approvals granted so far.
		public int NextStep { get { return Approvals + 1; } }

		public string ToJson()
		{
			var o = JsonText.Obj();
			o.Set("id", Id).Set("no", No).Set("state", State).Set("by", By).Set("by_name", ByName)
				.Set("at", At).Set("month", Month).Set("needed_by", NeededBy).Set("note", Note)
				.Set("supplier", Supplier).Set("supplier_name", SupplierName).Set("steps", (long)Steps)
				.Set("v", (long)Version).Set("budget_warn", BudgetWarn).Set("budget_hard", BudgetHard);
			// Line totals are not written; the request's Total is summed again from the lines
			// after reading.
			var lines = new List<object>();
			foreach (var l in Lines)
			{
				lines.Add(JsonText.Obj().Set("pid", l.Pid).Set("name", l.Name).Set("cat", l.Cat)
					.Set("supplier", l.Supplier).Set("note", l.Note).Set("qty", l.Qty).Set("cost", l.Cost));
			}
			o.Set("lines", lines);
			var decisions = new List<object>();
			foreach (var d in Decisions)
			{
				decisions.Add(JsonText.Obj().Set("step", (long)d.Step).Set("approve", d.Approve).Set("by", d.By)
					.Set("name", d.Name).Set("at", d.At).Set("note", d.Note));
			}
			o.Set("decisions", decisions);
			var hist = new List<object>();
			// Each history entry writes itself, so its keys are kept in one place with
			// ProcEvent.From.
			foreach (var e in History) hist.Add(e.ToJson());
			o.Set("history", hist);
			var orders = new List<object>();
			foreach (var or in Orders) orders.Add(JsonText.Obj().Set("id", or.Id).Set("number", or.Number));
			o.Set("orders", orders);
			var budgets = new List<object>();
			foreach (var b in Budgets)
				budgets.Add(JsonText.Obj().Set("cat", b.Cat).Set("budget", b.Budget)
					.Set("committed", b.Committed).Set("adding", b.Adding).Set("hard", b.Hard));
			o.Set("budgets", budgets);
			return o.ToString();
		}

		public static DeskReq FromJson(string text)
		{
			// Blank or whitespace text gives null rather than an empty request.
			if (string.IsNullOrWhiteSpace(text)) return null;
			// Only a FormatException from the parser is turned into null; any other exception
			// reaches the caller.
			object root; try { root = JsonText.Parse(text); } catch (System.FormatException) { return null; }
			// A root that is an array or a scalar is rejected.
			if (!(root is Dictionary<string, object>)) return null;
			var r = new DeskReq();
			r.Id = JsonText.Str(root, "id");
			r.No = JsonText.Long(root, "no");
			r.State = JsonText.Str(root, "state", "pending");
			r.By = JsonText.Str(root, "by");
			r.ByName = JsonText.Str(root, "by_name");
			r.At = JsonText.Str(root, "at");
			r.Month = JsonText.Str(root, "month");
			r.NeededBy = JsonText.Str(root, "needed_by");
			r.Note = JsonText.Str(root, "note");
			r.Supplier = JsonText.Str(root, "supplier");
			r.SupplierName = JsonText.Str(root, "supplier_name");
			// A missing steps key reads as 1 and a missing v key as 0.
			r.Steps = JsonText.Int(root, "steps", 1);
			r.Version = JsonText.Int(root, "v", 0);
			r.BudgetWarn = JsonText.Bool(root, "budget_warn");
			r.BudgetHard = JsonText.Bool(root, "budget_hard");
			var lines = JsonText.Arr(root, "lines");
			// A missing array leaves its list empty instead of failing the whole read.
			if (lines != null)
				foreach (var o in lines)
					r.Lines.Add(new ReqLine { Pid = JsonText.Str(o, "pid"), Name = JsonText.Str(o, "name"),
						Cat = JsonText.Str(o, "cat"), Supplier = JsonText.Str(o, "supplier"),
						Note = JsonText.Str(o, "note"), Qty = JsonText.Long(o, "qty"),
						Cost = JsonText.Long(o, "cost") });
			var ds = JsonText.Arr(root, "decisions");
			if (ds != null)
				foreach (var o in ds)
					r.Decisions.Add(new ReqDecision { Step = JsonText.Int(o, "step", 0), Approve = JsonText.Bool(o, "approve"),
						By = JsonText.Str(o, "by"), Name = JsonText.Str(o, "name"), At = JsonText.Str(o, "at"),
						Note = JsonText.Str(o, "note") });
			var hs = JsonText.Arr(root, "history");
			if (hs != null) foreach (var o in hs) r.History.Add(ProcEvent.From(o));
			var os = JsonText.Arr(root, "orders");
			if (os != null)
				foreach (var o in os) r.Orders.Add(new DeskReqOrder { Id = JsonText.Str(o, "id"), Number = JsonText.Str(o, "number") });
			var bs = JsonText.Arr(root, "budgets");
			if (bs != null)
				foreach (var o in bs)
					r.Budgets.Add(new BudgetCheck { Cat = JsonText.Str(o, "cat"), Budget = JsonText.Long(o, "budget"),
						Committed = JsonText.Long(o, "committed"), Adding = JsonText.Long(o, "adding"), Hard = JsonText.Bool(o, "hard") });
			// A request with an empty id is dropped as null, even when every other field parsed.
			return r.Id.Length == 0 ? null : r;
		}

		// How much of this request goes to each category, with ordinal keys.
		public Dictionary<string, long> Cats()
		{
			// Ordinal keys keep "Food" and "food" as two separate categories.
			var m = new Dictionary<string, long>(System.StringComparer.Ordinal);
			foreach (var l in Lines)
			{
				// For a new category TryGetValue leaves cur at 0; a null category is grouped under
				// "". For example, lines of category A totalling 5 and 7 plus a null-category line
				// of 3 give A = 12 and "" = 3.
				long cur; m.TryGetValue(l.Cat ?? "", out cur);
				m[l.Cat ?? ""] = cur + l.Total;
			}
			return m;
		}
	}
}
