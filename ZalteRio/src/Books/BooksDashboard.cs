using System;
using System.Collections.Generic;

namespace ZalteRio.Books
{
    /// An aged ledger amount ready for owner dashboard aggregation.
    public sealed class BooksDueAmount
    {
        public long Balance;
        public string Day = "";
    }

    /// Current obligations shown on the owner financial position.
    public sealed class BooksOwnerObligations
    {
        public long Receivables, OverdueReceivables;
        public long Payables, PayablesDueWeek;
    }

    /// Business figures shown by the owner financial dashboard.
    public static class BooksOwnerDashboard
    {
        /// Sums current open receivable/payable balances and their due windows.
        public static BooksOwnerObligations Obligations(DateTime today,
            IEnumerable<BooksDueAmount> invoices, IEnumerable<BooksDueAmount> bills)
        {
            var result = new BooksOwnerObligations();
            // Only the date part is compared, so time of day never changes overdue status.
            today = today.Date;
            foreach (BooksDueAmount invoice in invoices)
            {
                DateTime due = BooksKeys.ParseDay(invoice.Day);
                if (invoice.Balance < 0L)
                    throw new BooksException("bks_invalid_entry");
                result.Receivables = checked(result.Receivables + invoice.Balance);
                // An invoice is overdue from the day after its due day.
                if (due < today)
                    result.OverdueReceivables = checked(result.OverdueReceivables + invoice.Balance);
            }
            foreach (BooksDueAmount bill in bills)
            {
                DateTime due = BooksKeys.ParseDay(bill.Day);
                if (bill.Balance < 0L)
                    throw new BooksException("bks_invalid_entry");
                result.Payables = checked(result.Payables + bill.Balance);
                // Bills due within the next seven days, and any already past due, count as due
                // this week.
                if (due <= today.AddDays(7))
                    result.PayablesDueWeek = checked(result.PayablesDueWeek + bill.Balance);
            }
            return result;
        }

        /// Returns the start month of the current tax period for the filing cadence.
        public static string TaxPeriod(DateTime today, int months, string firstMonth)
        {
            // Only monthly or quarterly filing is supported.
            if (months != 1 && months != 3)
                throw new BooksException("bks_invalid_entry");
            var current = new DateTime(today.Year, today.Month, 1);
            DateTime first = String.IsNullOrEmpty(firstMonth)
                ? new DateTime(today.Year, 1, 1) : BooksKeys.ParseMonth(firstMonth);
            // Before the first filing month there is no current period, and an empty string is
            // returned.
            if (first > current)
                return "";
            int distance = checked((current.Year - first.Year) * 12 + current.Month - first.Month);
            // With a first month of February and a current month of July on a quarterly cadence,
            // the distance is 5 and 5 % 3 = 2, so the period starts in May.
            return BooksKeys.Month(current.AddMonths(-(distance % months)));
        }

        /// True while an invoice still needs to be sent.
        public static bool NeedsSending(BooksDocument document)
        {
            return document.Kind == "invoice" && String.IsNullOrEmpty(document.SentAt) &&
                   document.Status != "cancelled" && document.Status != "void";
        }
    }
}
