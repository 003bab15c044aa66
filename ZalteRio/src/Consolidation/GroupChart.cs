using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio.Consolidation
{
    /// <summary>One account of the fixed group chart. Codes are stable forever.</summary>
    public sealed class GroupAccount
    {
        public string Code = "";
        public string Kind = "";
        public string Sub = "";
        /// <summary>
        /// A lookup key built from Sub. Renaming a Sub changes its key.
        /// </summary>
        public string NameKey => "grp_acc_" + Sub;

        public GroupAccount() { }

        public GroupAccount(string code, string kind, string sub)
        {
            Code = code;
            Kind = kind;
            Sub = sub;
        }
    }

    /// <summary>
    /// One account line from a company's statement, before mapping.
    /// </summary>
    public sealed class StatementRow
    {
        public string Account = "";
        // The company's own account code and name, kept with every line.
        public string Code = "";
        public string Name = "";
        public string Kind = "";
        public string Sub = "";
        /// <summary>
        /// In the company's own currency. Conversion happens during consolidation.
        /// </summary>
        public long Amount;
        public string System = "";
    }

    /// <summary>One company's statement with the conversion rate to the group
    /// currency and the intra-group amounts to eliminate.</summary>
    public sealed class EntityStatement
    {
        public string Tenant = "";
        public string Name = "";
        public string Currency = "";
        public bool Available;
        public string Why = "";
        /// <summary>
        /// The multiplier that takes this company's amounts into the group currency, passed to
        /// GroupMath.Convert.
        /// </summary>
        public decimal Rate = 1m;
        public long IcReceivables;
        public long IcPayables;
        public long IcSales;
        public List<StatementRow> Rows = new List<StatementRow>();
    }

    /// <summary>One group account with its per-company amounts already
    /// converted to the group currency (so the split across columns sums to
    /// the Sum), and what was eliminated from it.</summary>
    public sealed class GroupStatementRow
    {
        public GroupAccount Account;
        public long Sum;
        public long Elimination;
        public long Total;
        public readonly Dictionary<string, long> PerEntity = new Dictionary<string, long>(StringComparer.Ordinal);
    }

    /// <summary>A group statement, every figure explainable line by line back
    /// to each company.</summary>
    public sealed class GroupStatement
    {
        public bool BalanceSheet;
        public string Currency = "";
        public readonly List<EntityStatement> Entities = new List<EntityStatement>();
        public readonly List<GroupStatementRow> Rows = new List<GroupStatementRow>();
        public long Income, Expenses, Profit;
        public long Assets, Liabilities, Equity;
        public long IcDifference;

        /// <summary>
        /// The balance check. The net of out-of-balance intra-group lines sits
        /// in the labelled G390 account and is reported alongside, never hidden.
        /// </summary>
        public bool Balanced { get { return !BalanceSheet || Assets == Liabilities + Equity; } }
    }

    /// <summary>
    /// The stable group chart of accounts, and the two pure steps on top of
    /// it: mapping each company's chart onto it, and summing.
    /// Integer-only, no clock and no I/O.
    /// </summary>
    public static class GroupChart
    {
        public const string Asset = "asset";
        public const string Liability = "liability";
        public const string Equity = "equity";
        public const string Income = "income";
        public const string Expense = "expense";
        public const string IcDifferenceSub = "ic_difference";

        // Codes are a public contract (G1xx assets, G2xx liabilities, G3xx
        // equity, G4xx income, G5xx expense) and are never renumbered. Add new
        // lines inside a block's leftover space.
        public static readonly GroupAccount[] Default =
        {
            new GroupAccount("G100", Asset, "cash"),
            new GroupAccount("G110", Asset, "bank"),
            new GroupAccount("G120", Asset, "receivable"),
            new GroupAccount("G130", Asset, "inventory"),
            new GroupAccount("G140", Asset, "tax_receivable"),
            new GroupAccount("G150", Asset, "prepaid"),
            new GroupAccount("G160", Asset, "fixed_asset"),
            new GroupAccount("G170", Asset, "accum_dep"),
            new GroupAccount("G190", Asset, "other_asset"),
            new GroupAccount("G200", Liability, "payable"),
            new GroupAccount("G210", Liability, "tax_payable"),
            new GroupAccount("G220", Liability, "customer_deposits"),
            new GroupAccount("G230", Liability, "payroll_payable"),
            new GroupAccount("G240", Liability, "loan"),
            new GroupAccount("G290", Liability, "other_liability"),
            new GroupAccount("G300", Equity, "equity"),
            new GroupAccount("G310", Equity, "retained"),
            new GroupAccount("G320", Equity, "drawings"),
            new GroupAccount("G390", Equity, IcDifferenceSub),
            new GroupAccount("G400", Income, "sales"),
            new GroupAccount("G490", Income, "other_income"),
            new GroupAccount("G500", Expense, "cogs"),
            new GroupAccount("G510", Expense, "payroll"),
            new GroupAccount("G520", Expense, "rent"),
            new GroupAccount("G530", Expense, "utilities"),
            new GroupAccount("G540", Expense, "marketing"),
            new GroupAccount("G550", Expense, "bank_fees"),
            new GroupAccount("G560", Expense, "depreciation"),
            new GroupAccount("G590", Expense, "other_expense"),
        };

        public static GroupAccount ByCode(string code)
        {
            return Default.FirstOrDefault(a => a.Code == code);
        }

        public static GroupAccount BySub(string sub)
        {
            // G390 is never returned by sub, so neither mapping nor the catch-alls can land a line
            // on it.
            return Default.FirstOrDefault(a => a.Sub == sub && a.Sub != IcDifferenceSub);
        }

        public static GroupAccount Other(string kind)
        {
            switch (kind)
            {
                case Asset: return BySub("other_asset");
                case Liability: return BySub("other_liability");
                // The equity catch-all is G300, whose sub is "equity" itself.
                case Equity: return BySub(Equity);
                case Income: return BySub("other_income");
                default: return BySub("other_expense");
            }
        }

        /// <summary>
        /// A company account's group line: the owner's mapping of that code
        /// when it still points at an account of the same kind, else the
        /// chart's own lines by sub, else the section's catch-all. So a
        /// five-line chart and a fifty-line chart both consolidate.
        /// </summary>
        public static GroupAccount Map(StatementRow row, IDictionary<string, string> overrides)
        {
            string code;
            if (overrides != null && overrides.TryGetValue(row.Account ?? "", out code))
            {
                var picked = ByCode(code);
                // An override that names an account of another kind, or G390, is ignored, and
                // mapping falls through to the sub.
                if (picked != null && picked.Kind == row.Kind && picked.Sub != IcDifferenceSub) return picked;
            }
            var bySub = BySub(row.Sub ?? "");
            if (bySub != null && bySub.Kind == row.Kind) return bySub;
            return Other(row.Kind);
        }

        /// <summary>A valid override names an account of the same kind that is
        /// not the equity out-of-balance account: that one is only ever
        /// produced by elimination, never chosen.</summary>
        public static bool ValidOverride(string kind, string code)
        {
            var acc = ByCode(code);
            return acc != null && acc.Kind == kind && acc.Sub != IcDifferenceSub;
        }

        /// <summary>
        /// Consolidates company statements, converting each line to the group
        /// currency. Mapping can land several lines on one account, so rows
        /// merge per account; the intra-group amounts are then eliminated.
        /// </summary>
        public static GroupStatement Build(bool balanceSheet, string currency,
            IEnumerable<EntityStatement> entities,
            IDictionary<string, IDictionary<string, string>> maps)
        {
            var s = new GroupStatement { BalanceSheet = balanceSheet, Currency = currency ?? "" };
            var rowsByCode = new Dictionary<string, GroupStatementRow>(StringComparer.Ordinal);
            // Group rows exist for the statement's own kinds only; lines that
            // map elsewhere are left out.
            foreach (var acc in Default)
            {
                // A balance sheet keeps only asset, liability and equity rows; an income statement
                // keeps the rest.
                if ((acc.Kind == Asset || acc.Kind == Liability || acc.Kind == Equity) != balanceSheet) continue;
                rowsByCode[acc.Code] = new GroupStatementRow { Account = acc };
            }
            long icSales = 0, icReceivables = 0, icPayables = 0;
            foreach (var e in entities)
            {
                s.Entities.Add(e);
                // An unavailable company is still listed but contributes no lines and no
                // intra-group amounts.
                if (!e.Available) continue;
                IDictionary<string, string> overrides = null;
                if (maps != null) maps.TryGetValue(e.Tenant, out overrides);
                foreach (var row in e.Rows)
                {
                    var acc = Map(row, overrides);
                    GroupStatementRow gr;
                    // Lines that map to the other statement's kinds find no row here and are
                    // dropped.
                    if (!rowsByCode.TryGetValue(acc.Code, out gr)) continue;
                    var converted = GroupMath.Convert(row.Amount, e.Rate);
                    long existing;
                    gr.PerEntity.TryGetValue(e.Tenant, out existing);
                    // Every sum is checked, so overflow throws instead of wrapping.
                    gr.PerEntity[e.Tenant] = checked(existing + converted);
                    gr.Sum = checked(gr.Sum + converted);
                }
                icSales = checked(icSales + GroupMath.Convert(e.IcSales, e.Rate));
                icReceivables = checked(icReceivables + GroupMath.Convert(e.IcReceivables, e.Rate));
                icPayables = checked(icPayables + GroupMath.Convert(e.IcPayables, e.Rate));
            }
            if (!balanceSheet)
            {
                // The sales and cogs rows always exist here because the chart contains both.
                // Elimination is assigned, not added, so each account gets exactly one
                // elimination.
                rowsByCode[BySub("sales").Code].Elimination = icSales;
                // The mirror leg: the intra-group cost offsets the sale.
                rowsByCode[BySub("cogs").Code].Elimination = icSales;
            }
            else
            {
                rowsByCode[BySub("receivable").Code].Elimination = icReceivables;
                rowsByCode[BySub("payable").Code].Elimination = icPayables;
                // For example, payables 1000 and receivables 800 give a difference of 200. Assets
                // fall by 800, liabilities by 1000, and G390 gains 200, so assets still equal
                // liabilities plus equity.
                s.IcDifference = icPayables - icReceivables;
                var diff = Default.First(a => a.Sub == IcDifferenceSub);
                rowsByCode[diff.Code].Elimination = -s.IcDifference;
            }
            // Walking Default keeps the output rows in chart order, whatever order the companies
            // came in.
            foreach (var acc in Default)
            {
                GroupStatementRow gr;
                if (!rowsByCode.TryGetValue(acc.Code, out gr)) continue;
                // Total is Sum minus Elimination, so a negative elimination adds to the account.
                gr.Total = checked(gr.Sum - gr.Elimination);
                s.Rows.Add(gr);
                switch (acc.Kind)
                {
                    case Income: s.Income = checked(s.Income + gr.Total); break;
                    case Expense: s.Expenses = checked(s.Expenses + gr.Total); break;
                    case Asset: s.Assets = checked(s.Assets + gr.Total); break;
                    case Liability: s.Liabilities = checked(s.Liabilities + gr.Total); break;
                    case Equity: s.Equity = checked(s.Equity + gr.Total); break;
                }
            }
            // Profit is left at zero on a balance sheet, because no income or expense rows exist
            // there.
            s.Profit = checked(s.Income - s.Expenses);
            return s;
        }
    }
}
