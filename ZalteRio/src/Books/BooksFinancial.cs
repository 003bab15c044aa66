using System.Collections.Generic;
using ZalteRio.Books.Ports;

namespace ZalteRio.Books
{
    /// <summary>رصيد حساب في شهر؛ الختامي هو الرصيد التراكمي حتى آخر الشهر.</summary>
    public sealed class BooksMonthBalance
    {
        /// <summary>
        /// Debit and Credit are the month's movement. The Closing fields are the running totals
        /// through the end of the month.
        /// </summary>
        public string Month = "";
        public string Account = "";
        public string Branch = "";
        public string CostCentre = "";
        public long Debit;
        public long Credit;
        public long ClosingDebit;
        public long ClosingCredit;
    }

    /// <summary>سطر في التقرير المالي.</summary>
    public sealed class BooksFinancialRow
    {
        public string Account = "";
        public string Code = "";
        public string Name = "";
        /// <summary>الاسم باللغة الأخرى.</summary>
        public string Name2 = "";
        public string Kind = "";
        public string System = "";
        /// <summary>
        /// Amount covers the main period. Previous and LastYear hold the same account for the two
        /// comparison periods, when they are set.
        /// </summary>
        public long Amount;
        public long Previous;
        public long LastYear;
    }

    /// <summary>قوائم مستخرجة من القيود المرحلة.</summary>
    public sealed class BooksFinancialReport
    {
        public string From = "";
        public string To = "";
        /// <summary>فترة المقارنة السابقة، فارغة إن لا مقارنة.</summary>
        public string PreviousFrom = "";
        /// <summary>
        /// This pairs with PreviousFrom, and like it stays empty when there is no previous
        /// comparison.
        /// </summary>
        public string PreviousTo = "";
        /// <summary>
        /// These give the range of the comparison period one year back, and stay empty when there
        /// is none.
        /// </summary>
        public string LastYearFrom = "";
        public string LastYearTo = "";
        /// <summary>صافي الربح لكل من فترتي المقارنة.</summary>
        public long PreviousProfit;
        public long LastYearProfit;
        /// <summary>
        /// These are per-account rows. The totals below come from the same posted journals.
        /// </summary>
        public List<BooksFinancialRow> Rows = new List<BooksFinancialRow>();
        public long Income;
        public long Expenses;
        public long Profit;
        public long Assets;
        public long Liabilities;
        public long Equity;
        /// <summary>ربح لم يُرحل إلى عام جديد.</summary>
        public long UnclosedProfit;
        public long Cash;
        public long Receivables;
        public long Payables;
        public long VatDue;
        /// <summary>
        /// This flag carries whether the report's balance check passed.
        /// </summary>
        public bool Balanced;
    }

    /// <summary>ربح فرع للفترة وفترتي المقارنة.</summary>
    public sealed class BooksBranchProfit
    {
        public string Branch = "";
        public string Name = "";
        /// <summary>
        /// These are this period's figures. The Previous and LastYear groups repeat them for the
        /// comparison periods.
        /// </summary>
        public long Income;
        public long Expenses;
        public long Profit;
        public long PreviousIncome;
        public long PreviousExpenses;
        public long PreviousProfit;
        public long LastYearIncome;
        public long LastYearExpenses;
        public long LastYearProfit;
    }
}
