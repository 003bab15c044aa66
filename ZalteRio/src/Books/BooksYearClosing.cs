/*
 * Closes a fiscal year. Period gives the twelve-month range, Transfers nets income and expense per
 * account and branch for it, and Lines posts each net to retained earnings. Opening checks that
 * income and expense are zero and returns the remaining balances. Sum is shared: it validates rows
 * and nets debit minus credit for each account and branch.
 */
using ZalteRio.Suite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalteRio.Books;

public sealed class BooksYearBalance
{
    public long Debit;
    public long Credit;
    public string Month = "";
    public string Account = "";
    public string Branch = "";
}

public sealed class BooksYearTransfer
{
    public long Net;
    public string Account = "";
    public string Branch = "";
}

public sealed class BooksYearOpening
{
    public long Balance;
    public string Account = "";
    public string Branch = "";
}

public static class BooksYearClosing
{
    public static (string From, string Through) Period(int year, string fiscalStart)
    {
        if (year is < 3 or > 9997)
            throw new BooksException("bks_invalid_date");
        // fiscalStart is appended as month-day and must fall on the first of a month. The range
        // runs from that month to the month eleven later.
        if (!DateTime.TryParseExact(year.ToString("D4", CultureInfo.InvariantCulture) + "-" + fiscalStart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) || from.Day != 1)
            throw new BooksException("bks_invalid_date");
        return (BooksKeys.Month(from), BooksKeys.Month(from.AddMonths(11)));
    }

    private static Dictionary<string, BooksYearTransfer> Sum(IEnumerable<BooksYearBalance> balances)
    {
        var output = new Dictionary<string, BooksYearTransfer>(StringComparer.Ordinal);
        foreach (var row in balances)
        {
            if (!BooksKeys.Identifier(row.Account) || !BooksKeys.Identifier(row.Branch) || row.Debit < 0 || row.Credit < 0)
                throw new BooksException("bks_invalid_entry");
            // Account and branch together key the totals.
            var key = row.Account + "#" + row.Branch;
            if (!output.TryGetValue(key, out var item))
                output[key] = item = new BooksYearTransfer { Account = row.Account, Branch = row.Branch };
            item.Net = checked(item.Net + (row.Debit - row.Credit));
        }
        return output;
    }

    public static List<BooksYearTransfer> Transfers(IReadOnlyDictionary<string, BooksAccount> accounts, IEnumerable<BooksYearBalance> balances, string from, string through)
    {
        var start = BooksKeys.ParseMonth(from);
        var end = BooksKeys.ParseMonth(through);
        if (start.AddMonths(11) != end)
            throw new BooksException("bks_invalid_date");
        // Balances after the range are ignored, while all earlier history stays in.
        var rows = balances.Where(b => string.CompareOrdinal(b.Month, through) <= 0).ToList();
        foreach (var row in rows)
            if (!accounts.ContainsKey(row.Account))
                throw new BooksException("bks_invalid_account");
        var opened = rows.Where(b => accounts[b.Account].Kind is "income" or "expense").ToList();
        // Income and expense before the range must already net to zero per account and branch,
        // which means the prior year was closed. Summing all history then gives only this year's
        // activity.
        if (Sum(opened.Where(b => string.CompareOrdinal(b.Month, from) < 0)).Values.Any(b => b.Net != 0))
            throw new BooksException("bks_prior_year_open");
        // Zero nets are dropped and the rest are sorted ordinally. An inactive account with a
        // nonzero net throws.
        var result = Sum(opened).Values.Where(b => b.Net != 0).OrderBy(b => b.Account, StringComparer.Ordinal).ThenBy(b => b.Branch, StringComparer.Ordinal).ToList();
        foreach (var row in result)
            if (!accounts[row.Account].Active)
                throw new BooksException("bks_invalid_account");
        return result;
    }

    public static List<PostingLine> Lines(BooksYearTransfer row, string retainedEarnings)
    {
        if (row is null || !BooksKeys.Identifier(row.Account) || !BooksKeys.Identifier(row.Branch) || !BooksKeys.Identifier(retainedEarnings) || row.Account == retainedEarnings || row.Net == 0)
            throw new BooksException("bks_invalid_entry");
        // Net 700 credits the account 700 and debits retained earnings 700. Net -300 debits the
        // account 300 and credits retained earnings 300.
        var value = row.Net > 0 ? row.Net : checked(-row.Net);
        return [
            new PostingLine { AccountKey = "id:" + row.Account, Branch = row.Branch, Debit = row.Net < 0 ? value : 0, Credit = row.Net > 0 ? value : 0 },
            new PostingLine { AccountKey = "id:" + retainedEarnings, Branch = row.Branch, Debit = row.Net > 0 ? value : 0, Credit = row.Net < 0 ? value : 0 }
        ];
    }

    public static List<BooksYearOpening> Opening(IReadOnlyDictionary<string, BooksAccount> accounts, IEnumerable<BooksYearBalance> balances, string through)
    {
        BooksKeys.ParseMonth(through);
        var totals = Sum(balances.Where(b => string.CompareOrdinal(b.Month, through) <= 0)).Values.ToList();
        foreach (var row in totals)
        {
            if (!accounts.TryGetValue(row.Account, out var account))
                throw new BooksException("bks_invalid_account");
            // Income and expense must already be closed through this month.
            if (account.Kind is "income" or "expense" && row.Net != 0)
                throw new BooksException("bks_unbalanced");
        }
        var result = totals.Where(b => b.Net != 0 && accounts[b.Account].Kind != "income" && accounts[b.Account].Kind != "expense").Select(b => new BooksYearOpening { Account = b.Account, Branch = b.Branch, Balance = b.Net }).ToList();
        // The branch-level balances must cancel out overall.
        if (result.Aggregate(0L, (n, row) => checked(n + row.Balance)) != 0)
            throw new BooksException("bks_unbalanced");
        // Adds a per-account total with an empty Branch. Because an empty string sorts first, it
        // precedes that account's branch rows.
        result.AddRange(result.GroupBy(r => r.Account, StringComparer.Ordinal).Select(g => new BooksYearOpening { Account = g.Key, Balance = g.Aggregate(0L, (n, row) => checked(n + row.Balance)) }).ToList());
        return result.OrderBy(r => r.Account, StringComparer.Ordinal).ThenBy(r => r.Branch, StringComparer.Ordinal).ToList();
    }
}
