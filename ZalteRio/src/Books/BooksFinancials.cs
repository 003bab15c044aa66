/*
 * Builds financial statements from per-month account balances. Centre narrows or nets balances by
 * cost centre. Build walks the accounts in code order and sums each one's rows through Sum for the
 * current, preceding and prior-year ranges. BranchProfit reruns Build once per branch. Checked
 * arithmetic makes any overflow throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZalteRio.Books{
public static class BooksFinancials{
public static IEnumerable<BooksMonthBalance> Centre(IEnumerable<BooksMonthBalance> balances,string centre){
var list=balances.ToList();
if(centre!="*")return list.Where(b=>b.CostCentre==centre);
// Empty-centre rows add and rows with any centre subtract, so an empty-centre debit of 500 and a
// centre debit of 200 give a "*" debit of 300.
return list.GroupBy(b=>b.Month+"\n"+b.Account+"\n"+b.Branch).Select(g=>{var first=g.First();long debit=0,credit=0,closing_debit=0,closing_credit=0;foreach(var item in g){int sign=item.CostCentre.Length==0?1:-1;debit=checked(debit+sign*item.Debit);credit=checked(credit+sign*item.Credit);closing_debit=checked(closing_debit+sign*item.ClosingDebit);closing_credit=checked(closing_credit+sign*item.ClosingCredit);}return new BooksMonthBalance{Month=first.Month,Account=first.Account,Branch=first.Branch,CostCentre="*",Debit=debit,Credit=credit,ClosingDebit=closing_debit,ClosingCredit=closing_credit};});
}
public static BooksFinancialReport Build(IEnumerable<BooksAccount> accounts,IEnumerable<BooksMonthBalance> balances,string from,string to,bool balanceSheet){
// Both end months count, so equal from and to give 1, and spans over 36 months are rejected.
DateTime start=BooksKeys.ParseMonth(from),end=BooksKeys.ParseMonth(to);int months=(end.Year-start.Year)*12+end.Month-start.Month+1;if(months<1||months>36||start.Year<5)throw new BooksException("bks_invalid_date");
// Comparison ranges match the span, so twelve months from January compare with the prior January
// to December and with the same months a year back.
var report=new BooksFinancialReport{From=from,To=to,PreviousFrom=BooksKeys.Month(start.AddMonths(-months)),PreviousTo=BooksKeys.Month(start.AddMonths(-1)),LastYearFrom=BooksKeys.Month(start.AddYears(-1)),LastYearTo=BooksKeys.Month(end.AddYears(-1))};
var by=balances.GroupBy(b=>b.Account).ToDictionary(g=>g.Key,g=>g.ToList(),StringComparer.Ordinal);
long previous_result=0,last_result=0;
foreach(var account in accounts.OrderBy(a=>a.Code,StringComparer.Ordinal)){
if(!by.TryGetValue(account.Id,out var rows))rows=new List<BooksMonthBalance>();bool pl=account.Kind=="income"||account.Kind=="expense";
// Balance sheets sum from the first month to each range end, while income statements drop closing
// amounts from income and expense accounts.
long current=Sum(rows,balanceSheet?"":from,to,!balanceSheet&&pl),previous=Sum(rows,balanceSheet?"":report.PreviousFrom,report.PreviousTo,!balanceSheet&&pl),last=Sum(rows,balanceSheet?"":report.LastYearFrom,report.LastYearTo,!balanceSheet&&pl);
// Credit-normal kinds are flipped so their balances show as positive.
int sign=account.Kind=="income"||account.Kind=="liability"||account.Kind=="equity"?-1:1;var row=new BooksFinancialRow{Account=account.Id,Code=account.Code,Name=account.Name,Name2=account.Name2,Kind=account.Kind,System=account.System,Amount=checked(current*sign),Previous=checked(previous*sign),LastYear=checked(last*sign)};
// UnclosedProfit negates each P&L account's whole history up to to, closing entries included, and
// the comparison results negate the unflipped sums.
if(pl){if(account.Kind=="income")report.Income=checked(report.Income+row.Amount);else report.Expenses=checked(report.Expenses+row.Amount);report.UnclosedProfit=checked(report.UnclosedProfit-Sum(rows,"",to,false));previous_result=checked(previous_result-previous);last_result=checked(last_result-last);}
else if(account.Kind=="asset")report.Assets=checked(report.Assets+row.Amount);else if(account.Kind=="liability")report.Liabilities=checked(report.Liabilities+row.Amount);else if(account.Kind=="equity")report.Equity=checked(report.Equity+row.Amount);
// Control figures use the raw cumulative balance in both modes. A row is listed only when its kind
// fits the mode and some column is non-zero.
long raw=Sum(rows,"",to,false);if(account.System=="cash"||account.System=="bank"||(account.Kind=="asset"&&(account.Sub=="cash"||account.Sub=="bank")))report.Cash=checked(report.Cash+raw);if(account.System=="ar")report.Receivables=checked(report.Receivables+raw);if(account.System=="ap")report.Payables=checked(report.Payables-raw);if(account.System=="vat_out"||account.System=="vat_in"||account.System=="vat_settlement")report.VatDue=checked(report.VatDue-raw);if(balanceSheet!=pl&&(row.Amount!=0||row.Previous!=0||row.LastYear!=0))report.Rows.Add(row);
}
report.Profit=checked(report.Income-report.Expenses);report.PreviousProfit=previous_result;report.LastYearProfit=last_result;
// A synthetic equity row carries the unclosed profit, so P&L balances not yet closed show in
// equity.
if(balanceSheet){report.Rows.Add(new BooksFinancialRow{Kind="equity",System="unclosed_profit",Amount=report.UnclosedProfit,Previous=previous_result,LastYear=last_result});report.Equity=checked(report.Equity+report.UnclosedProfit);}
report.Balanced=report.Assets==checked(report.Liabilities+report.Equity);return report;
}
public static List<BooksBranchProfit> BranchProfit(IEnumerable<BooksAccount> accounts,IEnumerable<BooksMonthBalance> balances,string from,string to){
var allAccounts=accounts.ToList();var allBalances=balances.ToList();var result=new List<BooksBranchProfit>();
// The result is discarded; this call makes an invalid date range throw even when no branch rows
// exist.
Build(allAccounts,new List<BooksMonthBalance>(),from,to,false);
// Balances with an empty Branch are skipped.
foreach(var grouped in allBalances.Where(b=>b.Branch.Length>0).GroupBy(b=>b.Branch).OrderBy(g=>g.Key,StringComparer.Ordinal)){
var report=Build(allAccounts,grouped,from,to,false);var expenses=report.Rows.Where(r=>r.Kind=="expense").ToList();var incomes=report.Rows.Where(r=>r.Kind=="income").ToList();
result.Add(new BooksBranchProfit{Branch=grouped.Key,Income=report.Income,Expenses=report.Expenses,Profit=report.Profit,PreviousIncome=incomes.Aggregate(0L,(n,r)=>checked(n+r.Previous)),PreviousExpenses=expenses.Aggregate(0L,(n,r)=>checked(n+r.Previous)),PreviousProfit=report.PreviousProfit,LastYearIncome=incomes.Aggregate(0L,(n,r)=>checked(n+r.LastYear)),LastYearExpenses=expenses.Aggregate(0L,(n,r)=>checked(n+r.LastYear)),LastYearProfit=report.LastYearProfit});
}
return result;
}
/// <summary>
/// A row counts when its month lies ordinally between from and to inclusive, so an empty from takes
/// all history; excludeClosing removes the closing parts from debit and credit first.
/// </summary>
static long Sum(IEnumerable<BooksMonthBalance> rows,string from,string to,bool excludeClosing=false){long sum=0;foreach(var row in rows)if(string.CompareOrdinal(row.Month,from)>=0&&string.CompareOrdinal(row.Month,to)<=0)sum=checked(sum+(row.Debit-(excludeClosing?row.ClosingDebit:0)-(row.Credit-(excludeClosing?row.ClosingCredit:0))));return sum;}}}
