using System;

namespace ZalteRio.Books
{
    /// <summary>مجاميع الأيام لحساب تحت القائمة؛ الصف الناقص يمنع الرصيد لا إختراع مجموع.</summary>
    public sealed class BooksDailyBalance
    {
        public string Month = "";
        public long Debit;
        public long Credit;
        public long[] Debits = new long[31];
        public long[] Credits = new long[31];
        public long Version;
    }

    /// <summary>يجمع كل يوم من الشهر حتى يومه؛ الواحد والثلاثون يوماً ومجموعها في العمود نفسه فقط.</summary>
    public static class BooksDailyBalances
    {
        public static bool Complete(BooksDailyBalance row)
        {
            // Both arrays must hold exactly 31 slots. Negative totals mark the row as incomplete.
            if (row == null || row.Debits == null || row.Credits == null || row.Debits.Length != 31 || row.Credits.Length != 31 || row.Debit < 0 || row.Credit < 0) return false;
            DateTime month = BooksKeys.ParseMonth(row.Month);
            int last = DateTime.DaysInMonth(month.Year, month.Month);
            long debit = 0;
            long credit = 0;
            for (int i = 0; i < 31; i++)
            {
                // Days past the month's end must stay zero. For example, in a 30-day month index
                // 30 must be empty, or the row is rejected.
                if (row.Debits[i] < 0 || row.Credits[i] < 0 || (i >= last && (row.Debits[i] != 0 || row.Credits[i] != 0))) return false;
                // The day sums must equal the stored month totals exactly before any balance can
                // be read from the row.
                debit = checked(debit + row.Debits[i]);
                credit = checked(credit + row.Credits[i]);
            }
            return debit == row.Debit && credit == row.Credit;
        }

        /// <summary>الرصيد حتى اليوم؛ الشهر الآخر أو العمود المفقود شرط لا صفر.</summary>
        public static long Through(BooksDailyBalance row, string day)
        {
            DateTime date = BooksKeys.ParseDay(day);
            // A day from another month, or an incomplete row, throws "pending" instead of
            // returning a partial or zero balance.
            if (row == null || BooksKeys.Month(date) != row.Month || !Complete(row)) throw new BooksException("bks_daily_balances_pending");
            long debit = 0;
            long credit = 0;
            // The loop covers the given day itself. For example, day 5 sums indexes 0 to 4.
            for (int i = 0; i < date.Day; i++)
            {
                debit = checked(debit + row.Debits[i]);
                credit = checked(credit + row.Credits[i]);
            }
            return checked(debit - credit);
        }
    }
}
