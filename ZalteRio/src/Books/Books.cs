/*
 * Handles purchase bill totals and their ledger postings, quote outcome snapshots, recurring
 * schedules and expense forecasts, setup value checks, OFX and MT940 bank statement parsing, and
 * tax return data shapes. A bill is totalled by copying it into a BooksDocument, running
 * BooksDocumentRules.Calculate, and copying the totals back. Posting then builds a balanced
 * request whose lines Add merges. BooksRecurring.Following steps every schedule, and
 * BooksRecurringExpense calls it both to validate and to forecast. Each statement parser fills a
 * BooksBankStatement and passes it to BooksBanking.Validate before returning it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
namespace ZalteRio.Books
{
public static class BooksPurchaseRules
{
    /// <summary>
    /// Only bills and supplier credits are accepted, and a null supplier number counts as empty.
    /// The bill's supplier goes into the document's Customer slot so the shared document rules can
    /// total it. Recalculating resets Paid to 0 and Balance to the full Total.
    /// </summary>
    public static void Calculate(BooksBill b, IDictionary<string, BooksTaxCode> taxes)
    {
        if (b == null || (b.Kind != "bill" && b.Kind != "supplier_credit") || (b.SupplierNumber ?? "").Length > 120) throw new BooksException("bks_invalid_entry");
        var d = new BooksDocument { Customer = b.Supplier, Branch = b.Branch, Day = b.Day, Due = b.Due, Fx = b.Fx, Notes = b.Notes, Inclusive = b.Inclusive, Lines = b.Lines, DocumentDiscount = b.DocumentDiscount };
        BooksDocumentRules.Calculate(d, taxes);
        b.Subtotal = d.Subtotal; b.Discount = d.Discount; b.Net = d.Net; b.Tax = d.Tax; b.Total = d.Total; b.Paid = 0; b.Balance = d.Total;
    }
    public static ZalteRio.Suite.PostingRequest Posting(BooksBill b, string tenant, DateTimeOffset at)
    { List<string> none; return Posting(b, tenant, at, out none); }
    /// <summary>
    /// Amounts come from BooksFx.Amounts. When SourceKind is set, Fx must equal 1000000, and if
    /// BaseCurrency is set it must match Currency. Example: total 1050, ExistingAmount 200, one
    /// line with net 1000 and tax 50 gives AP credit 850, inventory credit 200, expense debit 1000
    /// and input tax debit 50, so debits equal credits. For a supplier credit every sign flips.
    /// </summary>
    public static ZalteRio.Suite.PostingRequest Posting(BooksBill b, string tenant, DateTimeOffset at, out List<string> centres)
    {
        centres = new List<string>();
        var f = BooksFx.Amounts(b);
        if (b.Total <= 0 || f.Total <= 0 || b.ExistingAmount < 0 || b.ExistingPaid < 0 || b.ExistingPaid > f.Total || (b.SourceKind.Length > 0 && (b.Fx != 1000000L || (b.BaseCurrency.Length > 0 && b.Currency != b.BaseCurrency)))) throw new BooksException("bks_invalid_entry");
        var cr = b.Kind == "supplier_credit";
        var p = new ZalteRio.Suite.PostingRequest { Tenant = tenant, Source = "books.bill", SourceRef = b.Id, At = at, Branch = b.Branch, Memo = b.Number };
        var payable = checked(f.Total - b.ExistingAmount);
        // Negative amounts become credits in Add, so the payable side is credited net of any
        // amount already carried in inventory.
        Add(p, centres, "ap", -payable, "", b.Supplier, cr);
        if (b.ExistingAmount > 0) Add(p, centres, "inventory", -b.ExistingAmount, "", "", cr);
        for (var i = 0; i < b.Lines.Count; i++)
        {
            var l = b.Lines[i];
            // Only Account is checked here; a zero amount on any account adds no line.
            if (string.IsNullOrEmpty(l.Account)) throw new BooksException("bks_invalid_account");
            Add(p, centres, "id:" + l.Account, f.Nets[i], l.TaxCode, "", cr, l.CostCentre ?? "");
            Add(p, centres, "id:" + l.InputAccount, f.Taxes[i], l.TaxCode, "", cr);
        }
        // Each reverse-charge tax is posted as an equal debit to the input account and credit to
        // the output account, so it nets to zero within the entry.
        var rt = BooksFx.ReverseTaxes(b, f);
        for (var i = 0; i < b.Lines.Count; i++)
        {
            Add(p, centres, "id:" + b.Lines[i].InputAccount, rt[i], b.Lines[i].TaxCode, "", cr);
            Add(p, centres, "id:" + b.Lines[i].OutputAccount, -rt[i], b.Lines[i].TaxCode, "", cr);
        }
        return p;
    }
    /// <summary>
    /// Posts a signed amount: positive is a debit and negative a credit, after negation when
    /// reverse is set. A zero amount is dropped. centres runs parallel to p.Lines by index, and
    /// every new line appends to both so they stay aligned.
    /// </summary>
    private static void Add(ZalteRio.Suite.PostingRequest p, List<string> centres, string account, long amount, string tax, string supplier, bool reverse, string centre = "")
    {
        if (amount == 0) return;
        if (reverse) amount = checked(0 - amount);
        var idx = -1;
        for (var i = 0; i < p.Lines.Count; i++)
        {
            var l = p.Lines[i];
            // Lines merge only when account, tax code, party, cost centre and side all match. +100
            // and -30 on one account therefore stay as a debit of 100 and a credit of 30 rather
            // than netting to 70. A line with Debit 0 counts as the credit side.
            if (l.AccountKey == account && l.TaxCode == tax && l.PartyId == supplier && (l.Debit > 0) == (amount > 0) && centres[i] == centre) { idx = i; break; }
        }
        var q = idx < 0 ? null : p.Lines[idx];
        if (q == null)
        {
            q = new ZalteRio.Suite.PostingLine { AccountKey = account, TaxCode = tax, PartyKind = supplier.Length > 0 ? "supplier" : "", PartyId = supplier, Branch = p.Branch };
            p.Lines.Add(q); centres.Add(centre);
        }
        if (amount > 0) q.Debit = checked(q.Debit + amount);
        else q.Credit = checked(q.Credit - amount);
    }
}

public sealed class BooksQuoteOutcome
{
    public long Version, Net, Tax, Total;
    public string Document = "", Day = "", Month = "", Branch = "", Number = "", Customer = "", CustomerName = "", Outcome = "", Due = "";
}
public sealed class BooksQuoteTotal
{
    public long Count, Net, Tax, Total;
    /// <summary>
    /// Checked sums throw OverflowException rather than wrapping.
    /// </summary>
    public void Add(BooksQuoteTotal other)
    {
        Count = checked(Count + other.Count); Net = checked(Net + other.Net); Tax = checked(Tax + other.Tax); Total = checked(Total + other.Total);
    }
}
public static class BooksQuoteOutcomes
{
    public static readonly string[] Outcomes = { "pending", "accepted", "converted", "declined", "expired" };
    public static bool CanExpire(BooksDocument d)
    { return d != null && d.Kind == "quote" && !string.IsNullOrEmpty(d.Number) && (d.Status == "sent" || d.Status == "viewed"); }
    public static bool IsExpired(BooksDocument d, DateTime today)
    { return CanExpire(d) && BooksKeys.ParseDay(d.Due) < today.Date; }
    public static BooksQuoteOutcome Snapshot(BooksDocument d)
    {
        // Drafts, cancelled and unnumbered quotes return null instead of throwing.
        if (d == null || d.Kind != "quote" || string.IsNullOrEmpty(d.Number) || d.Status == "draft" || d.Status == "cancelled") return null;
        // Open quotes are reported as "pending"; other statuses pass through and must appear in
        // Outcomes. For example, "sent" becomes pending, while an unknown status throws.
        var outcome = CanExpire(d) ? "pending" : d.Status;
        if (!Outcomes.Contains(outcome) || !BooksKeys.Identifier(d.Id) || !BooksKeys.Identifier(d.Branch)) throw new BooksException("bks_invalid_entry");
        var f = BooksFx.Amounts(d);
        return new BooksQuoteOutcome { Document = d.Id, Day = d.Day, Month = BooksKeys.Month(BooksKeys.ParseDay(d.Day)), Branch = d.Branch, Number = d.Number, Customer = d.Customer, CustomerName = d.Contact.Name, Outcome = outcome, Due = d.Due, Version = d.Version, Net = f.Net, Tax = f.Tax, Total = f.Total };
    }
}

public sealed class BooksRecurring
{
    public long Version;
    public int Anchor;
    /// <summary>
    /// Day and week steps add to Next directly. Month and year steps keep only Next's year and
    /// month, move from the first of that month, then clamp Anchor to the month's length. Example:
    /// anchor 31 monthly from 2024-01-31 gives 2024-02-29, then 2024-03-31, so the short month does
    /// not drag later dates back.
    /// </summary>
    public static string Following(BooksRecurring r)
    {
        var next = BooksKeys.ParseDay(r.Next);
        // Every must be 1 to 120 and Anchor 1 to 31. The day is parsed before the try, so its own
        // errors are not turned into bks_invalid_date.
        if (r.Every < 1 || r.Every > 120 || r.Anchor < 1 || r.Anchor > 31) throw new BooksException("bks_invalid_entry");
        try
        {
            if (r.Unit == "day") return BooksKeys.Day(next.AddDays(r.Every));
            if (r.Unit == "week") return BooksKeys.Day(next.AddDays(checked(r.Every * 7)));
            if (r.Unit != "month" && r.Unit != "year") throw new BooksException("bks_invalid_entry");
            var month = new DateTime(next.Year, next.Month, 1).AddMonths(r.Unit == "year" ? checked(r.Every * 12) : r.Every);
            return BooksKeys.Day(new DateTime(month.Year, month.Month, Math.Min(r.Anchor, DateTime.DaysInMonth(month.Year, month.Month))));
        }
        catch (ArgumentOutOfRangeException) { throw new BooksException("bks_invalid_date"); }
    }
    public string Id = "", Name = "", Next = "", End = "", Unit = "month", Pending = "", By = "", Source = "";
    public int Every = 1;
    public bool Active = true;
    public BooksDocument Document = new BooksDocument();
}

public sealed class BooksRecurringExpense
{
    public long Version;
    public int Anchor;
    /// <summary>
    /// A fresh schedule lets Following be stepped repeatedly without moving this expense's own
    /// Next.
    /// </summary>
    public BooksRecurring Schedule() { return new BooksRecurring { Next = Next, Unit = Unit, Every = Every, Anchor = Anchor }; }
    public static void Validate(BooksRecurringExpense r)
    {
        // Name is trimmed in place, so validation also normalises the stored value.
        r.Name = (r.Name ?? "").Trim();
        var next = BooksKeys.ParseDay(r.Next);
        if (r.Name.Length == 0 || r.Name.Length > 120 || r.Expense == null || r.Expense.Total <= 0 || (!string.IsNullOrEmpty(r.End) && BooksKeys.ParseDay(r.End) < next)) throw new BooksException("bks_invalid_entry");
        // Running one step rejects a bad unit, interval or anchor with the same errors forecasting
        // would raise.
        BooksRecurring.Following(r.Schedule());
    }
    /// <summary>
    /// This is a lazy iterator, so its checks and exceptions happen during enumeration, not at the
    /// call. It yields one outflow of the expense total per occurrence from Next through today plus
    /// 90 days. End is inclusive and compared as an ordinal string.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<BooksCashMovement> Forecast(BooksRecurringExpense source, DateTime today)
    {
        if (!source.Active) yield break;
        var r = source.Schedule();
        var through = today.AddDays(90); var count = 0;
        while (BooksKeys.ParseDay(r.Next) <= through && (string.IsNullOrEmpty(source.End) || string.CompareOrdinal(r.Next, source.End) <= 0))
        {
            // More than 5000 occurrences in the window throws instead of producing an unbounded
            // forecast.
            if (count >= 5000) throw new BooksException("bks_entry_too_large");
            yield return new BooksCashMovement { Day = r.Next, Kind = "out", Amount = source.Expense.Total };
            r.Next = BooksRecurring.Following(r); count++;
        }
    }
    public string Id = "", Name = "", Next = "", End = "", Unit = "month", By = "", SourceId = "", SourceDay = "", LastId = "", LastDay = "";
    public int Every = 1;
    public bool Active = true;
    public BooksExpense Expense = new BooksExpense();
}

public static class BooksSetup
{
    public static readonly string[] BusinessTypes = { "retail", "hospitality", "services", "trading", "other" };
    public static readonly string[] Settings = { "bks_business_type", "bks_fy_start", "bks_opening_date", "bks_prices_include_tax", "bks_terms_days", "bks_doc_footer", "bks_bank_details", "bks_doc_header", "bks_doc_template", "bks_doc_color", "bks_doc_logo" };
    /// <summary>
    /// The value is month and day, e.g. "04-01", checked against year 2000. That year is a leap
    /// year, so "02-29" parses but is still refused because only the first day of a month passes.
    /// </summary>
    public static bool FiscalStart(string value)
    { DateTime d; return DateTime.TryParseExact("2000-" + value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && d.Day == 1; }
    public static bool PricesIncludeTax(string value)
    { return value == "1"; }
    /// <summary>
    /// Keeps tokens from the existing preset whose name after the first character is not one of the
    /// rights, then appends "+" for every right. Given a right named sales, "-sales,+x" becomes
    /// "+x,+sales,…". Tokens of one character or less are dropped.
    /// </summary>
    public static string AccountantPermissions(string existingPreset)
    {
        var own = (existingPreset ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 1 && !BooksKeys.Rights.Contains(t.Substring(1)));
        return string.Join(",", own.Concat(BooksKeys.Rights.Select(r => "+" + r)));
    }
}
public static class BooksStatementText
{
    private static MatchCollection Matches(string value, string pattern)
    { return Regex.Matches(value, pattern, RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromSeconds(2)); }
    /// <summary>
    /// Reads the text after &lt;tag&gt; up to the next "&lt;", so both closed XML tags and unclosed
    /// SGML-style tags work. A tag appearing twice throws. A required tag must appear once and be
    /// non-empty after HTML decoding and trimming.
    /// </summary>
    private static string Value(string text, string tag, bool required = false)
    {
        var m = Matches(text, "<" + tag + ">([^<]*)");
        if (m.Count > 1 || (required && m.Count != 1)) throw new BooksException("bks_bank_file_invalid");
        var value = m.Count == 0 ? "" : WebUtility.HtmlDecode(m[0].Groups[1].Value).Trim();
        if (required && value.Length == 0) throw new BooksException("bks_bank_file_invalid");
        return value;
    }
    private static string Date(string raw, bool shortYear = false)
    {
        // Two-digit years of 70 and above become 19xx and the rest 20xx, e.g. "240315" becomes
        // 20240315 and "991231" becomes 19991231. Only the first eight characters are parsed, so
        // an OFX time part is ignored.
        if (shortYear) raw = (int.Parse(raw.Substring(0, 2), CultureInfo.InvariantCulture) >= 70 ? "19" : "20") + raw;
        DateTime d;
        if (raw.Length < 8 || !DateTime.TryParseExact(raw.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) throw new BooksException("bks_bank_file_invalid");
        return BooksKeys.Day(d);
    }
    private static long Amount(string raw, string currency, bool comma = false)
    {
        // The comma form matches MT940 and allows an empty fraction, as in "12,". The dot form
        // needs one to three decimals when a dot is present; more than the currency has is refused.
        if (!Regex.IsMatch(raw, comma ? @"^[+-]?[0-9]+,[0-9]{0,3}$" : @"^[+-]?[0-9]+(?:\.[0-9]{1,3})?$")) throw new BooksException("bks_bank_file_invalid");
        decimal d;
        // The regex has already checked the shape, so a failed parse here can only mean a value
        // out of decimal range.
        if (!decimal.TryParse(comma ? raw.Replace(',', '.') : raw, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out d)) throw new BooksException("bks_amount_too_large");
        return BooksBanking.Minor(d, currency);
    }
    public static BooksBankStatement Ofx(string text)
    {
        // The size limit and the DOCTYPE refusal apply to both the XML and SGML forms.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 20971520 || text.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0 || !text.Contains("</OFX>")) throw new BooksException("bks_bank_file_invalid");
        if (text.TrimStart().StartsWith("<?xml", StringComparison.Ordinal))
        {
            // The XML form is read to the end with DTDs prohibited only to prove it is well
            // formed. Fields are then taken by regex, as in the SGML form.
            try { using (var xml = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20971520L })) while (xml.Read()) { } }
            catch (XmlException) { throw new BooksException("bks_bank_file_invalid"); }
        }
        var blocks = Matches(text, @"<(STMTRS|CCSTMTRS)>(.*?)</\1>");
        // Exactly one bank or card statement block is accepted, and files with correction records
        // are refused.
        if (blocks.Count != 1 || text.Contains("<CORRECTFITID>") || text.Contains("<CORRECTACTION>")) throw new BooksException("bks_bank_file_invalid");
        var block = blocks[0].Groups[2].Value;
        var stmt = new BooksBankStatement { Format = "ofx", Account = Value(block, "ACCTID", true), Currency = Value(block, "CURDEF", true) };
        if (!Regex.IsMatch(stmt.Currency, "^[A-Z]{3}$")) throw new BooksException("bks_bank_file_invalid");
        var transactions = Matches(block, "<STMTTRN>(.*?)</STMTTRN>");
        // Comparing complete pairs with opening tags rejects a transaction whose closing tag is
        // missing.
        if (transactions.Count != Matches(block, "<STMTTRN>").Count) throw new BooksException("bks_bank_file_invalid");
        foreach (Match t in transactions)
        {
            var posted = Value(t.Groups[1].Value, "DTPOSTED", true);
            // Allows an 8-digit date, optional time with fractional seconds, and an optional
            // bracketed zone; only the date is used.
            if (!Regex.IsMatch(posted, @"^[0-9]{8}(?:[0-9]{6}(?:\.[0-9]+)?(?:\[[^\]\r\n]{1,30}\])?)?$")) throw new BooksException("bks_bank_file_invalid");
            // Rows are numbered from 1. REFNUM is preferred over CHECKNUM, and the description
            // joins NAME and MEMO.
            stmt.Lines.Add(new BooksBankLine
            {
                Row = stmt.Lines.Count + 1, Day = Date(posted), Amount = Amount(Value(t.Groups[1].Value, "TRNAMT", true), stmt.Currency),
                ExternalId = Value(t.Groups[1].Value, "FITID", true),
                Reference = Value(t.Groups[1].Value, "REFNUM").Length > 0 ? Value(t.Groups[1].Value, "REFNUM") : Value(t.Groups[1].Value, "CHECKNUM"),
                Description = (Value(t.Groups[1].Value, "NAME") + " " + Value(t.Groups[1].Value, "MEMO")).Trim()
            });
        }
        // The ledger balance is optional. When present it supplies Closing and End; OFX sets no
        // opening balance here.
        var balanceBlocks = Matches(block, @"<LEDGERBAL>(.*?)</LEDGERBAL>");
        if (balanceBlocks.Count > 1) throw new BooksException("bks_bank_file_invalid");
        if (balanceBlocks.Count == 1)
        {
            stmt.Closing = Amount(Value(balanceBlocks[0].Groups[1].Value, "BALAMT", true), stmt.Currency);
            stmt.End = Date(Value(balanceBlocks[0].Groups[1].Value, "DTASOF", true));
        }
        BooksBanking.Validate(stmt);
        return stmt;
    }
    public static BooksBankStatement Mt940(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 20971520) throw new BooksException("bks_bank_file_invalid");
        text = text.Replace("\r", "");
        // Carriage returns are removed first. A tag's value runs on across following lines until a
        // line starting with another :NN: or :NNX: tag.
        var tags = Regex.Matches(text, @"(?:^|\n):([0-9]{2}[A-Z]?):([^\n]*(?:\n(?!:[0-9]{2}[A-Z]?:)[^\n]*)*)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        var stmt = new BooksBankStatement { Format = "mt940" };
        BooksBankLine current = null;
        var opened = false; var closed = false;
        foreach (Match tag in tags)
        {
            var name = tag.Groups[1].Value;
            var value = tag.Groups[2].Value.Trim();
            // A second account tag is refused.
            if (name == "25") { if (stmt.Account.Length > 0) throw new BooksException("bks_bank_file_invalid"); stmt.Account = value; continue; }
            if (name == "60F" || name == "62F")
            {
                var balance = Regex.Match(value.Split('\n')[0].Trim(), @"^([CD])([0-9]{6})([A-Z]{3})([0-9]+,[0-9]{0,3})$");
                // One 60F must come before one 62F, and every balance must use the same currency.
                // A "D" mark makes the balance negative.
                if (!balance.Success || (name == "60F" && (opened || closed)) || (name == "62F" && (!opened || closed))) throw new BooksException("bks_bank_file_invalid");
                if (stmt.Currency.Length > 0 && stmt.Currency != balance.Groups[3].Value) throw new BooksException("bks_bank_file_invalid");
                stmt.Currency = balance.Groups[3].Value;
                var amount = Amount(balance.Groups[4].Value, stmt.Currency, true) * (balance.Groups[1].Value == "D" ? -1 : 1);
                if (name == "60F") { stmt.Opening = amount; opened = true; }
                else { stmt.Closing = amount; stmt.End = Date(balance.Groups[2].Value, true); closed = true; current = null; }
                continue;
            }
            if (name == "61")
            {
                if (!opened || closed) throw new BooksException("bks_bank_file_invalid");
                // Captures the value date, an optional 4-digit entry date, the debit/credit mark,
                // an optional letter, the comma amount, a 4-character type code, the rest of the
                // line as reference, and any following line as description.
                var m = Regex.Match(value, @"^([0-9]{6})(?:[0-9]{4})?(RC|RD|C|D)(?:[A-Z])?([0-9]+,[0-9]{0,3})([A-Z][A-Z0-9]{3})([^\n]*)(?:\n(.*))?$", RegexOptions.Singleline);
                if (!m.Success) throw new BooksException("bks_bank_file_invalid");
                // D and RC are negative, C and RD positive. "240315D12,50NTRFabc" gives -12.50 on
                // 2024-03-15 with reference "abc".
                var sign = m.Groups[2].Value == "D" || m.Groups[2].Value == "RC" ? -1 : 1;
                current = new BooksBankLine { Row = stmt.Lines.Count + 1, Day = Date(m.Groups[1].Value, true), Amount = Amount(m.Groups[3].Value, stmt.Currency, true) * sign, Reference = m.Groups[5].Value.Trim(), Description = m.Groups[6].Value.Trim() };
                stmt.Lines.Add(current); continue;
            }
            // :86: text is appended to the latest transaction and ignored before the first one.
            // Intermediate balances are refused, and other tags are skipped.
            if (name == "86" && current != null) current.Description = (current.Description + " " + value).Trim();
            else if (name == "60M" || name == "62M") throw new BooksException("bks_bank_file_invalid");
        }
        // A statement needs an account and both an opening and a closing balance.
        if (!opened || !closed || stmt.Account.Length == 0) throw new BooksException("bks_bank_file_invalid");
        BooksBanking.Validate(stmt);
        return stmt;
    }
}
public sealed class BooksTaxAmount { public long Rate, Base, Tax, Adjustment, Review; public string Box = "", Emirate = "", Branch = "", Code = "", Account = "", Side = "", Reason = ""; }
public sealed class BooksTaxFact
{
    public string Id = "", Day = "", Source = "", SourceRef = "", Journal = "", Number = "", Party = "", By = "", Reason = "";
    public BooksTaxAmount Amount = new BooksTaxAmount();
}
/// <summary>
/// Total is tax plus adjustment, checked so overflow throws.
/// </summary>
public sealed class BooksTaxBox { public long Base, Tax, Adjustment, Review; public long Total { get { return checked(Tax + Adjustment); } } public string Box = "", Emirate = ""; }
public sealed class BooksTaxReturn
{
    public long Output, Input, Net, Review;
    public string From = "", Through = "", Country = "";
    public List<BooksTaxBox> Boxes = new List<BooksTaxBox>();
}
}
