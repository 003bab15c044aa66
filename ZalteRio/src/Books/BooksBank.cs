/*
 * Holds the models for bank statements, transfers, cheques, matching rules, reconciliations,
 * budgets and cash-flow results, and turns bank activity into balanced posting requests. Statement
 * lines are checked by BooksBanking.Validate and can be scored against ledger candidates by Score,
 * or classified by a rule: Applies selects the rule, Entry builds a two-line bank/contra posting,
 * and BooksBankRulePosting.Build may swap that for a tax-inclusive sale or purchase posting that
 * keeps Entry's bank line. Amounts are long minor units from Minor. Most sums use checked
 * arithmetic, so overflow throws OverflowException, while validation failures throw BooksException
 * codes. Budgets are summed per account over a month range and compared with net ledger movement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalteRio.Suite;

namespace ZalteRio.Books {
    /// <summary>
    /// Input to BooksBanking.Posting. Kind must be "transfer" or "settlement", and From and To are
    /// chart account ids.
    /// </summary>
    public sealed class BooksBankTransaction {
        public string Id="";
        public string Kind="transfer";
        public string Day="";
        public string From="";
        public string To="";
        public long Amount;
        public long Fee;
        public string Memo="";
        public string Reference="";
        public string Journal="";
        public string By="";
    }
    /// <summary>
    /// Amount is signed: Entry debits the bank account when it is positive and credits it when it
    /// is negative, and Applies treats positive as "in".
    /// </summary>
    public sealed class BooksBankLine {
        public int Row;
        public string Day="";
        public string Description="";
        public string Reference="";
        public long Amount;
        public long Version;
        public string ExternalId="";
        public string Hash="";
        public string Key="";
        public string Batch="";
        public string Status="new";
        public string Match="";
        public string Reason="";
        public long? Balance;
    }
    public sealed class BooksBankStatement {
        public long? Opening,Closing;
        public string Format="",Account="",Currency="";
        public string Start="",End="";
        public List<BooksBankLine> Lines=new List<BooksBankLine>();
    }
    public sealed class BooksBankMapping {
        public int Sheet;
        public int Header;
        public string Decimal="point";
        public string DateOrder="dmy";
        public List<string> Columns=new List<string>();
    }
    public sealed class BooksBankSheet {
        public string Name="";
        public int Rows;
        public List<string[]> Preview=new List<string[]>();
    }
    public sealed class BooksBankPreview {
        public BooksBankStatement Statement=new BooksBankStatement();
        public List<BooksBankSheet> Sheets=new List<BooksBankSheet>();
        public BooksBankMapping Mapping=new BooksBankMapping();
        public List<BooksBankIssue> Issues=new List<BooksBankIssue>();
    }
    public sealed class BooksBankIssue {
        public int Row;
        public string Code="";
    }
    public sealed class BooksCheque {
        public string Id="";
        public string Account="";
        public string LedgerKey="";
        public string Reference="";
        public long Amount;
        public string Payee="";
        public string Due="";
        public string Status="pending";
        public string Cleared="";
        public long Version;
        public string By="";
    }
    public static class BooksBanking {
        /// <summary>
        /// A money account is an active asset whose Sub is "cash" or "bank". Transfers need one on
        /// both sides, and rule contras may be one.
        /// </summary>
        public static bool MoneyAccount(BooksAccount a)=>a!=null&&a.Active&&a.Kind=="asset"&&(a.Sub=="cash"||a.Sub=="bank");
        public static PostingRequest Posting(BooksBankTransaction t,string tenant,string branch,DateTimeOffset at,IDictionary<string,BooksAccount> chart,string currency){
            // The fee must satisfy 0 <= Fee < Amount so the net amount is positive. An account
            // with an empty currency is accepted for any currency. The From side only has to be
            // active here, because the kind checks below decide what else it must be.
            if(t==null||t.Amount<=0||t.Fee<0||t.Fee>=t.Amount||t.From==t.To||!chart.TryGetValue(t.From??"",out var from)||!chart.TryGetValue(t.To??"",out var to)||!MoneyAccount(to)||!from.Active||from.Currency.Length>0&&from.Currency!=currency||to.Currency.Length>0&&to.Currency!=currency||(t.Memo??"").Length>800||(t.Reference??"").Length>120)throw new BooksException("bks_invalid_entry");
            // A plain transfer moves money between two money accounts and carries no fee. A
            // settlement must come from the card_clearing system account into a bank sub-account.
            // Any other Kind is rejected.
            if(t.Kind=="transfer"){ if(!MoneyAccount(from)||t.Fee!=0)throw new BooksException("bks_invalid_account"); }
            else if(t.Kind=="settlement"){ if(from.System!="card_clearing"||to.Sub!="bank")throw new BooksException("bks_invalid_account"); }
            else throw new BooksException("bks_invalid_entry");
            // With an empty Reference the memo is just the Memo, because Trim removes the joining
            // space.
            var p=new PostingRequest{Tenant=tenant,Branch=branch,At=at,Source=t.Kind=="transfer"?"books.transfer":"books.bank",SourceRef=t.Id,Memo=(t.Reference+" "+t.Memo).Trim()};
            // The receiving account is debited net of the fee. For example, Amount 10000 and Fee
            // 250 give a 9750 debit to To, a 250 debit to bank_fees and a 10000 credit to From, so
            // debits equal credits.
            p.Lines.Add(new PostingLine{AccountKey="id:"+t.To,Debit=checked(t.Amount-t.Fee)});
            // The fee line names "bank_fees" directly rather than an "id:" account key. It is only
            // added when there is a fee.
            if(t.Fee>0)p.Lines.Add(new PostingLine{AccountKey="bank_fees",Debit=t.Fee});
            p.Lines.Add(new PostingLine{AccountKey="id:"+t.From,Credit=t.Amount});
            return p;
        }
        public static long Minor(decimal value,string currency=""){
            decimal m;
            // Amounts are held in the currency's minor units: 12.34 USD becomes 1234, 12.345 KWD
            // 12345 and 1234 JPY 1234. A multiply that overflows decimal becomes a domain error
            // instead of an OverflowException.
            try{m=checked(value*(decimal)Math.Pow(10,PayMoney.MinorDigits(currency)));}catch(OverflowException){throw new BooksException("bks_amount_too_large");}
            // A value with more decimal places than the currency has, such as 1.005 USD, leaves a fraction after
            // scaling. It is rejected rather than rounded.
            if(m!=decimal.Truncate(m))throw new BooksException("bks_bank_file_invalid");
            // The lower bound is -long.MaxValue, so long.MinValue is never returned. Validate and
            // Entry both reject that value.
            if(m>long.MaxValue||m<-long.MaxValue)throw new BooksException("bks_amount_too_large");
            return (long)m;
        }
        /// <summary>
        /// Checks a parsed statement before import and fills in its Start and End days. A statement
        /// must have 1 to 50000 lines.
        /// </summary>
        public static void Validate(BooksBankStatement statement){
            if(statement.Lines.Count==0||statement.Lines.Count>50000)throw new BooksException("bks_bank_file_invalid");
            var ids=new HashSet<string>(StringComparer.Ordinal);
            // ParseDay is called only for its check. Zero and long.MinValue amounts are refused,
            // the latter because later code takes Math.Abs of amounts. Non-empty ExternalIds must
            // be unique by ordinal comparison, while empty ones may repeat.
            foreach(var l in statement.Lines){BooksKeys.ParseDay(l.Day);if(l.Amount==0||l.Amount==long.MinValue||l.Description.Length>2000||l.Reference.Length>255||l.ExternalId.Length>255||(l.ExternalId.Length>0&&!ids.Add(l.ExternalId)))throw new BooksException("bks_bank_file_invalid");}
            // Start is always overwritten with the earliest line day, and End is kept when
            // supplied. Min and Max compare day strings, so this depends on the day format sorting
            // as text.
            statement.Start=statement.Lines.Min(l=>l.Day); if(statement.End.Length==0)statement.End=statement.Lines.Max(l=>l.Day);BooksKeys.ParseDay(statement.End);
            // An explicit End earlier than some line day is rejected. Start needs no such check
            // because it is the minimum.
            if(statement.Lines.Any(l=>string.CompareOrdinal(l.Day,statement.End)>0))throw new BooksException("bks_bank_file_invalid");
            // When both balances are present the lines must roll Opening into Closing. For
            // example, Opening 10000 with lines +2500 and -1000 requires Closing 11500. An
            // overflowing sum throws OverflowException.
            if(statement.Opening.HasValue&&statement.Closing.HasValue){long r=statement.Opening.Value;foreach(var l in statement.Lines)r=checked(r+l.Amount);if(r!=statement.Closing.Value)throw new BooksException("bks_bank_file_invalid");}
        }
    }
    public sealed class BooksBankRule {
        public string Id="";
        public string Name="";
        public string Account="";
        public string Contains="";
        public string Direction="any";
        public long Minimum;
        public long Maximum;
        public string Contra="";
        public string TaxCode="";
        public string PartyKind="";
        public string PartyId="";
        public bool Active=true;
        public int Order;
        public long Version;
    }
    public sealed class BooksBankCandidate {
        public string Key="";
        public string Day="";
        public string Memo="";
        public string Reference="";
        public string Party="";
        public long Amount;
        public int Score;
        public bool ReferenceMatch;
        public bool PartyMatch;
    }
    public sealed class BooksBankReconciliation {
        public long StatementBalance;
        public long BookBalance;
        public long ClearedBalance;
        public long Difference;
        public long Uncleared;
        public long Cleared;
        public long Unmatched;
        public long Version;
        public long BookActivity;
        public string Account="";
        public string Day="";
        public string Status="open";
        public string By="";
        public string At="";
        public string Note="";
        public string PeriodStamp="";
    }
    public static class BooksBankMatching {
        /// <summary>
        /// Normalizes text for word matching: NFKC form, letters and digits upper-cased, and each
        /// run of other characters collapsed to one space. For example, "inv-00/12a" becomes "INV
        /// 00 12A".
        /// </summary>
        static string Words(string text){var b=new System.Text.StringBuilder();var space=true;var source=(text??"").Normalize(System.Text.NormalizationForm.FormKC);for(int i=0;i<source.Length;i++){char c=source[i];if(char.IsLetterOrDigit(c)){b.Append(char.ToUpperInvariant(c));space=false;}else if(!space){b.Append(' ');space=true;}}return b.ToString().Trim();}
        /// <summary>
        /// Matches whole words only, because both sides are padded with spaces. "INV 12" is found
        /// in "Paid inv-12" but not in "INV-123". An empty phrase never matches.
        /// </summary>
        public static bool Contains(string text,string phrase){var p=Words(phrase);return p.Length>0&&(" "+Words(text)+" ").IndexOf(" "+p+" ",StringComparison.Ordinal)>=0;}
        /// <summary>
        /// Returns 0 for no match. Otherwise the score is 100, plus closeness in days, plus 40 for
        /// a reference match and 20 for a party match. Amounts must be equal including sign, and
        /// window must be 0 to 31. For example, window 7, lines two days apart and a reference
        /// match score 100+5+40=145.
        /// </summary>
        public static int Score(BooksBankLine bank,BooksBankCandidate ledger,int window=7){
            if(bank==null||ledger==null||bank.Amount==0||bank.Amount!=ledger.Amount||window<0||window>31)return 0;
            int days=Math.Abs((BooksKeys.ParseDay(bank.Day)-BooksKeys.ParseDay(ledger.Day)).Days);
            if(days>window)return 0;
            // The flags are written onto the candidate as a side effect, but only when the amount
            // and date checks pass. The reference may match in either direction, and because
            // Contains refuses empty phrases, empty references never count.
            ledger.ReferenceMatch=Contains(ledger.Reference+" "+ledger.Memo,bank.Reference)||Contains(bank.Reference+" "+bank.Description,ledger.Reference);
            ledger.PartyMatch=Contains(bank.Description+" "+bank.Reference,ledger.Party);
            return 100+(window-days)+(ledger.ReferenceMatch?40:0)+(ledger.PartyMatch?20:0);
        }
        /// <summary>
        /// An empty rule Account applies to every bank account. Direction "in" needs a positive
        /// amount and "out" a negative one.
        /// </summary>
        public static bool Applies(BooksBankRule rule,string account,BooksBankLine line){
            if(rule==null||line==null||!rule.Active||rule.Account.Length>0&&rule.Account!=account)return false;
            if(rule.Direction=="in"&&line.Amount<=0||rule.Direction=="out"&&line.Amount>=0)return false;
            // Any other Direction value makes the rule inapplicable. long.MinValue is excluded
            // before Math.Abs, which would overflow on it.
            if(new[]{"any","in","out"}.Contains(rule.Direction)==false||line.Amount==long.MinValue)return false;
            // Minimum 0 sets no lower bound, and zero-amount lines never match.
            var value=Math.Abs(line.Amount);if(value<=0||value<rule.Minimum)return false;
            // Maximum 0 means no upper limit.
            if(rule.Maximum!=0&&value>rule.Maximum)return false;
            // A rule with no Contains text matches every line that passes the checks above.
            return rule.Contains.Length==0||Contains(line.Description+" "+line.Reference,rule.Contains);
        }
        public static void Validate(BooksBankRule rule){
            // Contra is required, while Account may be empty. Maximum must be 0 or at least
            // Minimum. Tax and party fields are checked next by Classification.
            if(rule==null||string.IsNullOrWhiteSpace(rule.Name)||rule.Name.Length>120||rule.Contains==null||rule.Contains.Length>200||rule.Minimum<0||rule.Maximum<0||(rule.Maximum>0&&rule.Maximum<rule.Minimum)||new[]{"any","in","out"}.Contains(rule.Direction)==false||!BooksKeys.Identifier(rule.Contra)||rule.Order<0||rule.Order>9999||rule.Account==null||(rule.Account.Length>0&&!BooksKeys.Identifier(rule.Account)))throw new BooksException("bks_invalid_entry");
            BooksBankRulePosting.Classification(rule.TaxCode,rule.PartyKind,rule.PartyId);
        }
        /// <summary>
        /// Posts a statement line between the bank money account and a contra that is an expense,
        /// an income or another money account. The bank line is always first in Lines, which Build
        /// relies on.
        /// </summary>
        public static PostingRequest Entry(BooksBankLine line,string bank,string contra,string tenant,string branch,DateTimeOffset at,IDictionary<string,BooksAccount> chart,string currency){
            if(line==null||line.Amount==0||line.Amount==long.MinValue||bank==contra||!chart.TryGetValue(bank,out var b)||!BooksBanking.MoneyAccount(b)||!chart.TryGetValue(contra,out var c)||!c.Active||b.Currency.Length>0&&b.Currency!=currency||c.Currency.Length>0&&c.Currency!=currency||(c.Kind!="expense"&&c.Kind!="income"&&!BooksBanking.MoneyAccount(c)))throw new BooksException("bks_invalid_account");
            // Long memos are cut to 800 characters here, whereas Posting rejects them.
            long amount=Math.Abs(line.Amount);string memo=(line.Reference+" "+line.Description).Trim();if(memo.Length>800)memo=memo.Substring(0,800);
            // A positive amount debits the bank and credits the contra. A negative one reverses
            // this, so -4500 credits the bank 4500 and debits the contra 4500.
            return new PostingRequest{Tenant=tenant,Branch=branch,At=at,Source="books.bank",SourceRef=line.Key,Memo=memo,Lines=new List<PostingLine>{new PostingLine{AccountKey="id:"+bank,Debit=line.Amount>0?amount:0,Credit=line.Amount<0?amount:0},new PostingLine{AccountKey="id:"+contra,Debit=line.Amount<0?amount:0,Credit=line.Amount>0?amount:0}}};
        }
        /// <summary>
        /// Difference is the statement balance minus the cleared balance, and Uncleared is the book
        /// balance minus the cleared balance. For example, statement 50000 and cleared 48000 leave
        /// a Difference of 2000. Status stays at its default "open".
        /// </summary>
        public static BooksBankReconciliation Reconcile(string account,string day,long statement,long book,long cleared,long count,long unmatched){BooksKeys.ParseDay(day);if(count<0||unmatched<0)throw new BooksException("bks_invalid_entry");return new BooksBankReconciliation{Account=account,Day=day,StatementBalance=statement,BookBalance=book,ClearedBalance=cleared,Cleared=count,Unmatched=unmatched,Difference=checked(statement-cleared),Uncleared=checked(book-cleared)};}
        /// <summary>
        /// A reconciliation can only be finished when the cleared balance matches the statement and
        /// no lines remain unmatched.
        /// </summary>
        public static bool CanFinish(BooksBankReconciliation r)=>r!=null&&r.Difference==0&&r.Unmatched==0;
    }
    public sealed class BooksBankPosting {
        public PostingRequest Request;
        public BooksDocument Sale;
        public BooksBill Purchase;
        /// <summary>
        /// A sale takes precedence over a purchase, and with neither there are no tax amounts.
        /// </summary>
        public List<BooksTaxAmount> Taxes(string country,string emirate)=>Sale!=null?BooksTaxReturns.Sales(country,Sale,emirate):Purchase==null?new List<BooksTaxAmount>():BooksTaxReturns.Purchases(country,Purchase);
    }
    public static class BooksBankRulePosting {
        /// <summary>
        /// The tax code is empty or an identifier of up to 40 characters. Party kind and id must be
        /// both empty or both set, and the kind must be "customer" or "supplier".
        /// </summary>
        public static void Classification(string tax,string partyKind,string partyId){
            if(tax==null||tax.Length>40||tax.Length>0&&!BooksKeys.Identifier(tax)||partyKind==null||partyId==null||partyKind.Length==0!=(partyId.Length==0)||partyKind.Length>0&&partyKind!="customer"&&partyKind!="supplier"||partyKind.Length>0&&!BooksKeys.Identifier(partyId))throw new BooksException("bks_invalid_entry");
        }
        public static BooksBankPosting Build(BooksBankLine line,string bank,BooksBankRule rule,string tenant,string branch,DateTimeOffset at,IDictionary<string,BooksAccount> chart,string currency,IDictionary<string,BooksTaxCode> taxes){
            Classification(rule.TaxCode,rule.PartyKind,rule.PartyId);
            // Entry runs before the chart indexer below and has already confirmed that Contra is
            // in the chart, so the lookup cannot miss.
            var request=BooksBankMatching.Entry(line,bank,rule.Contra,tenant,branch,at,chart,currency);
            var contra=chart[rule.Contra];var result=new BooksBankPosting{Request=request};
            // A transfer between money accounts cannot carry a tax code or a party.
            if(BooksBanking.MoneyAccount(contra)){if(rule.TaxCode.Length>0||rule.PartyId.Length>0)throw new BooksException("bks_invalid_entry");}
            // With a tax code, the absolute line amount becomes a one-line tax-inclusive document
            // so that its tax is split out. An expense contra gives a bill for outflows or a
            // supplier credit for inflows. Any other contra gives an invoice for inflows or a
            // credit for outflows.
            if(rule.TaxCode.Length>0){
                string memo=request.Memo.Length==0?rule.TaxCode:request.Memo;if(memo.Length>500)memo=memo.Substring(0,500);
                var lines=new List<BooksDocumentLine>{new BooksDocumentLine{Description=memo,Price=Math.Abs(line.Amount),TaxCode=rule.TaxCode,Account=rule.Contra}};
                if(contra.Kind=="expense"){result.Purchase=new BooksBill{Supplier="bank",Branch=branch,Day=line.Day,Due=line.Day,Kind=line.Amount<0?"bill":"supplier_credit",Inclusive=true,Lines=lines};BooksPurchaseRules.Calculate(result.Purchase,taxes);result.Request=BooksPurchaseRules.Posting(result.Purchase,tenant,at);}
                else {result.Sale=new BooksDocument{Customer="bank",Branch=branch,Day=line.Day,Due=line.Day,Kind=line.Amount>0?"invoice":"credit",Inclusive=true,Lines=lines};BooksDocumentRules.Calculate(result.Sale,taxes);if(lines[0].TaxKind=="reverse_charge")throw new BooksException("bks_invalid_entry");result.Request=BooksDocumentRules.Posting(result.Sale,tenant,at);}
                // Overwrites the first line of the document posting with Entry's bank-account
                // line, and copies the source, reference and memo so the posting traces back to
                // the statement line.
                result.Request.Lines[0]=request.Lines[0];result.Request.Source=request.Source;result.Request.SourceRef=request.SourceRef;result.Request.Memo=request.Memo;
            }
            // Every line on the contra account gets the rule's party, and empty party fields are
            // copied as empty strings.
            foreach(var l in result.Request.Lines.Where(l=>l.AccountKey=="id:"+rule.Contra)){l.PartyKind=rule.PartyKind;l.PartyId=rule.PartyId;}
            return result;
        }
    }
    public sealed class BooksBudget {
        public string Account="";
        public int Year;
        public string Branch="";
        /// <summary>
        /// Holds one amount per month of Year; Validate requires exactly 12 non-negative values.
        /// </summary>
        public List<long> Months=new List<long>();
        public long Version;
    }
    public sealed class BooksBudgetRow {
        public string Account="",Code="",Name="",Name2="",Kind="";
        public long Budget,Actual,Variance;
    }
    public sealed class BooksBudgetReport {
        public string From="",Through="",Branch="";
        public long BudgetIncome,BudgetExpenses,ActualIncome,ActualExpenses;
        public List<BooksBudgetRow> Rows=new List<BooksBudgetRow>();
        public long BudgetProfit=>checked(BudgetIncome-BudgetExpenses);
        public long ActualProfit=>checked(ActualIncome-ActualExpenses);
        /// <summary>
        /// A positive Variance means actual profit beat the budgeted profit.
        /// </summary>
        public long Variance=>checked(ActualProfit-BudgetProfit);
    }
    public static class BooksBudgets {
        /// <summary>
        /// The final loop only checks that the 12 months sum within long range, throwing
        /// OverflowException otherwise. The total is not kept.
        /// </summary>
        public static void Validate(BooksBudget b,BooksAccount account){if(b==null||!BooksKeys.Identifier(b.Account)||b.Year<2||b.Year>9998||b.Months==null||b.Months.Count!=12||b.Months.Any(m=>m<0)||account==null||account.Id!=b.Account||!account.Active||(account.Kind!="income"&&account.Kind!="expense")||(!string.IsNullOrEmpty(b.Branch)&&!BooksKeys.Identifier(b.Branch)))throw new BooksException("bks_invalid_entry");unchecked{long sum=0;foreach(var m in b.Months)checked{sum+=m;}}}
        public static BooksBudgetReport Build(IEnumerable<BooksAccount> accounts,IEnumerable<BooksBudget> budgets,IEnumerable<BooksMonthBalance> actuals,string from,string through,string branch){
            // n counts months inclusively and must be 1 to 36. For example, month 11 of one year
            // through month 2 of the next gives 12+2-11+1=4.
            var start=BooksKeys.ParseMonth(from);var end=BooksKeys.ParseMonth(through);int n=(end.Year-start.Year)*12+end.Month-start.Month+1;if(n<1||n>36)throw new BooksException("bks_invalid_date");
            var r=new BooksBudgetReport{From=from,Through=through,Branch=branch??""};
            // Only budgets whose branch equals the report branch are used, with null treated as
            // empty. Actuals are filtered by comparing Month strings, not by branch.
            var bs=budgets.Where(b=>(b.Branch??"")==r.Branch).ToList();var ac=actuals.Where(a=>string.CompareOrdinal(a.Month,from)>=0&&string.CompareOrdinal(a.Month,through)<=0).ToList();
            foreach(var a in accounts.Where(a=>a.Kind=="income"||a.Kind=="expense").OrderBy(a=>a.Code,StringComparer.Ordinal)){
                // Each budget month is keyed as "YYYY-MM" and included when inside the range.
                // Budgets for the same account in different years add up.
                long budget=0;foreach(var b in bs.Where(b=>b.Account==a.Id))for(int i=0;i<12;i++){var m=b.Year.ToString("D4",CultureInfo.InvariantCulture)+"-"+(i+1).ToString("D2",CultureInfo.InvariantCulture);if(string.CompareOrdinal(m,from)>=0&&string.CompareOrdinal(m,through)<=0)budget=checked(budget+b.Months[i]);}
                // Actuals are net movement excluding the closing-entry amounts: credit minus debit
                // for income and debit minus credit for expense. An income month with Credit 900
                // and Debit 100 gives 800.
                long actual=ac.Where(m=>m.Account==a.Id).Aggregate(0L,(sum,m)=>checked(sum+(a.Kind=="income"?checked((m.Credit-m.ClosingCredit)-(m.Debit-m.ClosingDebit)):checked((m.Debit-m.ClosingDebit)-(m.Credit-m.ClosingCredit)))));
                // Variance is signed so that a positive value is favourable, meaning income above
                // budget or expenses below it.
                r.Rows.Add(new BooksBudgetRow{Account=a.Id,Code=a.Code,Name=a.Name,Name2=a.Name2,Kind=a.Kind,Budget=budget,Actual=actual,Variance=a.Kind=="income"?checked(actual-budget):checked(budget-actual)});
                if(a.Kind=="income"){r.BudgetIncome=checked(r.BudgetIncome+budget);r.ActualIncome=checked(r.ActualIncome+actual);}else{r.BudgetExpenses=checked(r.BudgetExpenses+budget);r.ActualExpenses=checked(r.ActualExpenses+actual);}
            }
            return r;
        }
    }
    public sealed class BooksCashFlowChange {
        public string Account="",Code="",Name="",Name2="",Kind="",Sub="";
        public long Amount;
        public bool WorkingCapital;
    }
    public sealed class BooksCashFlowAllocation {
        /// <summary>
        /// Each activity keeps money in and money out as separate figures rather than one net
        /// amount.
        /// </summary>
        public long OperatingIn,OperatingOut,InvestingIn,InvestingOut,FinancingIn,FinancingOut,ExchangeIn,ExchangeOut,TransferIn,TransferOut;
        public string Branch="";
    }
    public sealed class BooksCashFlowFact {
        public string Branch="",Mode="activity";
        public long CashIn,CashOut,Profit,WorkingCapital,OtherBalances,BranchBalance,Opening,Transfer;
        public bool NeedsReview,Historical;
        public List<BooksCashFlowChange> Changes=new List<BooksCashFlowChange>();
        public BooksCashFlowAllocation Allocation=new BooksCashFlowAllocation();
    }
}
