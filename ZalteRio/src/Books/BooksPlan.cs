/*
 * Holds shared keys, rights checks, date and identifier parsing, the books error type, and plain
 * records for accounts, tax codes, entries, snapshots and balances. Parsing failures throw
 * BooksException, whose Code carries a short error key.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ZalteRio.Suite;
using System;

namespace ZalteRio.Books
{
    public static class BooksKeys
    {
        public const string Plan = "books";
        public const string Switch = "feat_books";
        public const string View = "books_view";
        public const string Sales = "books_sales";
        public const string Purchases = "books_purchases";
        public const string Bank = "books_bank";
        public const string Post = "books_post";
        public const string Close = "books_close";
        /// <summary>
        /// Can grants only rights listed here, even to owners.
        /// </summary>
        public static readonly string[] Rights = { View, Sales, Purchases, Bank, Post, Close };
        public static readonly string[] Sources = { "pos.day", "books.transfer", "books.manual", "books.invoice", "books.credit", "books.receipt", "books.bill",
            "books.billpay", "books.bank", "books.asset", "books.close", "hr.payroll", "hr.advance", "hr.settlement", "bookings.deposit", "bookings.package",
            "bookings.refund", "books.delivery", "projects.invoice", "projects.payment", "fa.asset", "exp.claim", "exp.cash", "subscriptions.invoice",
            "subscriptions.payment", "module.field_service", "module.rentals", "module.trade" };
        /// <summary>
        /// permissions is a comma list of a one-character prefix plus a right name. The first entry
        /// naming the right decides, and only a "+" prefix grants it. Example:
        /// "+books_view,-books_post" grants books_view and denies books_post.
        /// </summary>
        public static bool Can(bool owner, string permissions, string right)
        {
            if (Array.IndexOf(Rights, right) < 0) return false;
            if (owner) return true;
            foreach (var part in (permissions ?? "").Split(','))
            {
                var p = part.Trim();
                if (p.Length > 1 && p.Substring(1) == right) return p[0] == '+';
            }
            return false;
        }
        public static string Day(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        public static string Month(DateTime d) { return d.ToString("yyyy-MM", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Accepts exactly yyyy-MM-dd in the invariant culture; null or any other layout throws
        /// bks_invalid_date.
        /// </summary>
        public static DateTime ParseDay(string value)
        {
            DateTime day;
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) throw new BooksException("bks_invalid_date");
            return day;
        }
        /// <summary>
        /// Appending "-01" lets the day parser validate a yyyy-MM month and return its first day.
        /// </summary>
        public static DateTime ParseMonth(string value) { return ParseDay(value + "-01"); }
        /// <summary>
        /// Accepts 1 to 64 characters, each an ASCII letter, digit, underscore or hyphen.
        /// </summary>
        public static bool Identifier(string value) { return !string.IsNullOrEmpty(value) && value.Length <= 64 && Regex.IsMatch(value, "^[A-Za-z0-9_-]+$"); }
    }

    public sealed class BooksException : Exception
    {
        public readonly string Code;
        /// <summary>
        /// Code and the exception message hold the same key.
        /// </summary>
        public BooksException(string code) : base(code) { Code = code; }
    }

    public sealed class BooksAccount
    {
        public string Id = "", Code = "", Name = "", Name2 = "", Kind = "asset", Sub = "", Parent = "", System = "", Currency = "", Note = "", MergedTo = "", MergedDay = "";
        public bool Active = true, Locked; public long Version;
    }

    public sealed class BooksTaxCode
    {
        public string Code = "", Name = "", Name2 = "", Kind = "standard", Effective = "", OutputAccount = "", InputAccount = "";
        public long Rate, Version; public bool Active = true;
    }

    public sealed class BooksLine
    {
        public string Account = "", PartyKind = "", PartyId = "", Branch = "", CostCentre = "", TaxCode = "", Memo = "";
        public long Debit, Credit, TaxAmount;
    }

    public sealed class BooksEntry
    {
        public string Id = "", Number = "", Tenant = "", Source = "", SourceRef = "", Memo = "", Branch = "", By = "", Day = "", Period = "", Reverses = "", Currency = "";
        public string RequestHash = "", Approval = "", ApprovedBy = "", ApprovalRequestedBy = "", DocumentCurrency = "";
        public DateTimeOffset At; public long DocumentAmount, Total, Fx = 1000000;
        public List<BooksLine> Lines = new List<BooksLine>();
        public List<BooksTaxAmount> Taxes = new List<BooksTaxAmount>();
        public bool ClosePeriod, YearClosing, Historical;
    }

    public sealed class BooksSnapshot
    {
        public bool Enabled, Closed; public DateTime Day; public long Counter, PeriodVersion, SettingsVersion, MetaVersion, SystemVersion, FinancialVersion, ApprovalThreshold; public string Tenant = "", LockDate = "", Period = "", Currency = "", PlanCode = "", Status = "", TimeZone = ""; public bool ApprovalUsed;
        /// <summary>
        /// All lookup dictionaries compare keys ordinally, so keys are case-sensitive.
        /// </summary>
        public readonly Dictionary<string, BooksAccount> Accounts = new Dictionary<string, BooksAccount>(StringComparer.Ordinal);
        public readonly Dictionary<string, BooksCostCentre> CostCentres = new Dictionary<string, BooksCostCentre>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> System = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class BooksBalance
    {
        public string Account = "", Branch = "", CostCentre = "";
        public long Debit, Credit;
        /// <summary>
        /// Debit minus credit, checked so an overflow throws instead of wrapping.
        /// </summary>
        public long Net { get { return checked(Debit - Credit); } }
    }
}
