/*
 * Holds project cost-control figures: time and cost lines whose cost and charged amounts are
 * derived through PrjMath on each read, plain total holders for invoices and PrjTmCalc, and a
 * per-contract PrjProfit summary. Nothing derived is cached, so changing a field changes every
 * dependent property at once.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // ---- cost controls ---------------------------------------------------

    public sealed class PrjTimeLine
    {
        public int Minutes;
        public long CostRate, BillRate, Invoice;
        public bool Billable;
        public string State = PrjTimeStates.Open;
        public string Day = "";
        public string Phase = "";

        public long Cost { get { return PrjMath.Labour(Minutes, CostRate); } }
        public long Billed { get { return PrjMath.Labour(Minutes, BillRate); } }
    }

    public sealed class PrjCostLine
    {
        public long Amount, MarkupBp, Invoice;
        public bool Billable;
        public string Kind = PrjCostKinds.Other;
        public string Phase = "";
        public string Day = "";

        public long Charged { get { return PrjMath.WithMarkup(Amount, MarkupBp); } }
    }

    public sealed class PrjInvoiceCalc
    {
        public long Gross, Retention, Advance, Net, Vat, Total;
    }

    public sealed class PrjTmCalc
    {
        public int Minutes, Entries, CostLines;
        public long Labour, Costs, CostsCharged;

        /// <summary>
        /// Adds the charged costs, not the raw Costs, to labour.
        /// </summary>
        public long Total { get { return Labour + CostsCharged; } }
    }

    // Budget, revenue, labour and per-bucket costs of one contract.
	public sealed class PrjProfit
    {
        public long Budget, Revenue, Labour, Paid, Invoiced;
        public int Minutes;
		public readonly Dictionary<string, long> Costs = new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// Labour plus every bucket. For example, Labour 500 with material 300 and sub 200 gives
        /// 1000; with Budget 900, OverBudget is then true, and Revenue 1200 leaves a Margin of 200.
        /// </summary>
        public long CostTotal { get { long t = Labour; foreach (long c in Costs.Values) t += c; return t; } }
        public long Margin { get { return Revenue - CostTotal; } }
        public long MarginBp { get { return PrjMath.Share(Margin, Revenue); } }
        public long BudgetUsedBp { get { return PrjMath.Share(CostTotal, Budget); } }
        /// <summary>
        /// A zero or negative budget never counts as over.
        /// </summary>
        public bool OverBudget { get { return Budget > 0 && CostTotal > Budget; } }
    }
}
