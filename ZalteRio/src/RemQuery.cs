using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One unpaid (or part-paid) receipt debt as the ledger sees it.</summary>
    public sealed class RemOpenItem
    {
        public DateTime Dated, Due;
        public long Amount, Left;
        public long Receipt;
        public int Instalment;
        public string Plan = "";
        /// <summary>Something is still left and the due date is before the given day.</summary>
        public bool Overdue(DateTime today) { return Left > 0 && Due < today.Date; }
        /// <summary>Whole days from the charge to the given day, never negative.</summary>
        public int Age(DateTime today) { return Math.Max(0, (int)(today.Date - Dated.Date).TotalDays); }
    }

    /// <summary>One customer account's standing: the open instalments, credit, ageing buckets and
    /// payment totals. Every number is integer minor units.</summary>
    public sealed class RemAccount
    {
        public string Customer = "", Name = "", Phone = "";
        public readonly List<RemOpenItem> Open = new List<RemOpenItem>();
        public long Balance;            // owed now
        public long Credit;             // paid ahead
        /// <summary>
        /// Index 0 is up to thirty days, 1 up to sixty, 2 up to ninety, 3 beyond.
        /// </summary>
        public readonly long[] Ageing = new long[4];   // thirty / sixty / ninety / more
        public long Owed;
        public long Overdue;            // the part already past its date
        public DateTime OldestUnpaid, OldestDue, NextDue;
        public int DaysOverdue;
        public long LastPaymentAmount;
        public DateTime LastPayment;
        public long PaidTotal;
        /// <summary>What is left on the open items due on the given date.</summary>
        public long DueAmountAt(DateTime due)
        {
            long sum = 0;
            // Matches by calendar day only, and fully paid items add nothing.
            foreach (RemOpenItem o in Open) if (o.Left > 0 && o.Due.Date == due.Date) sum += o.Left;
            return sum;
        }
    }
}
