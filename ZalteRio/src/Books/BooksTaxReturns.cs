/*
 * Turns sales documents, supplier bills and POS day feeds into per-box tax amounts for AE or EG
 * returns, then totals them. Sales, Purchases and Pos classify each line through Box and negate
 * credits. They pass the rows to Group, which merges rows sharing Key and drops rows that are all
 * zero. Build lays out the fixed box rows for the country and adds each amount into its matching
 * row, tracking output and input tax for the net. Settlement turns the in and out amounts into
 * posting lines per account, balanced by one settlement line.
 */
using ZalteRio.Books.Ports;
using ZalteRio.Suite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalteRio.Books;

public static class BooksTaxReturns
{
    public static readonly string[] Emirates = ["AUH", "DXB", "SHJ", "AJM", "UAQ", "RAK", "FUJ"];
    /// <summary>
    /// These lists fix which rows Build creates, and in what order. An amount whose box is missing
    /// from the country's list makes Build throw.
    /// </summary>
    public static readonly string[] AeBoxes = ["1", "2", "3", "4", "5", "6", "7", "9", "10", "scope", "excluded", "review"];
    public static readonly string[] EgBoxes = ["output", "input", "reverse_output", "reverse_input", "zero", "exempt", "scope", "excluded", "review"];

    /// <summary>
    /// AE maps to numbered boxes and any other country to named ones. For example,
    /// Box("AE","sale_zero") is "4" and Box("EG","sale_zero") is "zero". An unmatched purchase kind
    /// becomes "excluded" and anything else becomes "review".
    /// </summary>
    public static string Box(string country, string kind) => kind switch
    {
        "sale_standard" when country == "AE" => "1",
        "sale_standard" => "output",
        "sale_zero" when country == "AE" => "4",
        "sale_zero" => "zero",
        "sale_exempt" when country == "AE" => "5",
        "sale_exempt" => "exempt",
        "sale_out_of_scope" => "scope",
        "purchase_standard" when country == "AE" => "9",
        "purchase_standard" => "input",
        "reverse_output" when country == "AE" => "3",
        "reverse_output" => "reverse_output",
        "reverse_input" when country == "AE" => "10",
        "reverse_input" => "reverse_input",
        _ when kind.StartsWith("purchase_", StringComparison.Ordinal) => "excluded",
        _ => "review"
    };

    public static List<BooksTaxAmount> Sales(string country, BooksDocument d, string? emirate)
    {
        // Credit notes flip the sign of every base and tax. Nets and Taxes are read by line index,
        // so they must align with d.Lines.
        int sign = d.Kind == "credit" ? -1 : 1;
        var money = BooksFx.Amounts(d);
        List<long> net = money.Nets;
        List<long> tax = money.Taxes;
        var facts = new List<BooksTaxAmount>();
        for (var i = 0; i < d.Lines.Count; i++)
        {
            var line = d.Lines[i];
            var box = Box(country, "sale_" + line.TaxKind);
            // Only standard sales get Side "out", so only they count toward output tax in Build
            // and Settlement. Emirate is kept only for AE box 1.
            var fact = new BooksTaxAmount { Box = box, Side = box is "1" or "output" ? "out" : "", Branch = d.Branch, Code = line.TaxCode, Rate = line.Rate, Base = checked(sign * net[i]), Tax = checked(sign * tax[i]), Account = line.OutputAccount, Emirate = box == "1" ? emirate ?? "" : "" };
            if (box == "review")
            {
                fact.Review = 1;
                fact.Reason = "sales_classification";
            }
            // An AE standard sale with a null or unknown emirate is flagged for review with a
            // blank emirate. It lands in the empty-emirate box 1 row that Build creates.
            if (box == "1" && !Emirates.Contains(fact.Emirate))
            {
                fact.Emirate = "";
                fact.Review = 1;
                fact.Reason = "emirate";
            }
            facts.Add(fact);
        }
        return Group(facts);
    }

    public static List<BooksTaxAmount> Purchases(string country, BooksBill b)
    {
        int sign = b.Kind == "supplier_credit" ? -1 : 1;
        var facts = new List<BooksTaxAmount>();
        var money = BooksFx.Amounts(b);
        var reverse = BooksFx.ReverseTaxes(b, money);
        for (var i = 0; i < b.Lines.Count; i++)
        {
            var line = b.Lines[i];
            // Reverse charge yields two facts with the same tax, one output and one input, so they
            // cancel in Build's Net. Other lines get Side "in" only when the tax kind is standard.
            if (line.TaxKind == "reverse_charge")
            {
                var tax = checked(sign * reverse[i]);
                facts.Add(new BooksTaxAmount { Box = Box(country, "reverse_output"), Side = "out", Branch = b.Branch, Code = line.TaxCode, Rate = line.Rate, Base = checked(sign * money.Nets[i]), Tax = tax, Account = line.OutputAccount });
                facts.Add(new BooksTaxAmount { Box = Box(country, "reverse_input"), Side = "in", Branch = b.Branch, Code = line.TaxCode, Rate = line.Rate, Base = checked(sign * money.Nets[i]), Tax = tax, Account = line.InputAccount });
            }
            else facts.Add(new BooksTaxAmount { Box = Box(country, "purchase_" + line.TaxKind), Side = line.TaxKind == "standard" ? "in" : "", Branch = b.Branch, Code = line.TaxCode, Rate = line.Rate, Base = checked(sign * money.Nets[i]), Tax = checked(sign * money.Taxes[i]), Account = line.InputAccount });
        }
        return Group(facts);
    }

    public static List<BooksTaxAmount> Pos(string country, BooksPosDay? day, string account, string? emirate)
    {
        // A missing day contributes no rows.
        if (day is null)
            return [];
        List<BooksTaxAmount> rows = [];
        foreach (var raw in day.Taxes)
        {
            var standard = raw.Rate > 0;
            // Only a positive rate counts as a standard sale; any other rate goes to review.
            var box = standard ? Box(country, "sale_standard") : "review";
            // For AE, a null or unlisted emirate flags the row instead of filling box 1's emirate.
            // For other countries, box is never "1", so this stays false.
            var out_of_emirate = box == "1" && !Emirates.Contains(emirate!);
            // An empty feed account falls back to the account argument.
            rows.Add(new BooksTaxAmount
            {
                Box = box,
                Side = "out",
                Branch = day.Branch,
                Code = "pos_" + raw.Rate.ToString(CultureInfo.InvariantCulture),
                Rate = raw.Rate,
                Base = raw.Base,
                Tax = raw.Tax,
                Account = raw.Account.Length > 0 ? raw.Account : account,
                Emirate = box == "1" && !out_of_emirate ? emirate! : "",
                Review = !standard || out_of_emirate ? 1 : 0,
                Reason = !standard ? "pos_zero_classification" : out_of_emirate ? "emirate" : ""
            });
        }
        // When the feed carries a tax version, the ungrouped rows must sum exactly to its own VAT
        // and base totals.
        if (day.TaxVersion > 0 && (rows.Sum(a => a.Tax) != day.TaxVat || rows.Sum(a => a.Base) != day.TaxBase))
            throw new BooksException("bks_feed_mismatch");
        return Group(rows);
    }

    /// <summary>
    /// Rows that differ in any of these fields, Reason included, stay separate. Review is summed,
    /// not keyed.
    /// </summary>
    public static string Key(BooksTaxAmount a) => string.Join("#", a.Box, a.Emirate, a.Branch, a.Code, a.Rate.ToString(CultureInfo.InvariantCulture), a.Account, a.Side, a.Reason);

    /// <summary>
    /// With sign -1, all four amounts are negated, including the Review count.
    /// </summary>
    public static BooksTaxAmount Copy(BooksTaxAmount a, int sign = 1) => new()
    {
        Box = a.Box,
        Emirate = a.Emirate,
        Branch = a.Branch,
        Code = a.Code,
        Rate = a.Rate,
        Account = a.Account,
        Side = a.Side,
        Reason = a.Reason,
        Base = checked(sign * a.Base),
        Tax = checked(sign * a.Tax),
        Adjustment = checked(sign * a.Adjustment),
        Review = checked(sign * a.Review)
    };

    /// <summary>
    /// The first row for a key is copied, so the source rows are never mutated. Ordinal sorting
    /// makes the output order deterministic. For example, rows with base 100 and -100 and tax 5 and
    /// -5 merge to zero and are dropped.
    /// </summary>
    public static List<BooksTaxAmount> Group(IEnumerable<BooksTaxAmount> source)
    {
        var output = new SortedDictionary<string, BooksTaxAmount>(StringComparer.Ordinal);
        foreach (var raw in source)
        {
            var key = Key(raw);
            if (!output.TryGetValue(key, out var row))
            {
                output[key] = Copy(raw);
                continue;
            }
            row.Base = checked(row.Base + raw.Base);
            row.Tax = checked(row.Tax + raw.Tax);
            row.Adjustment = checked(row.Adjustment + raw.Adjustment);
            row.Review = checked(row.Review + raw.Review);
        }
        return output.Values.Where(a => a.Base != 0 || a.Tax != 0 || a.Adjustment != 0 || a.Review != 0).ToList();
    }

    public static BooksTaxReturn Build(string country, string from, int months, IEnumerable<BooksTaxAmount> amounts)
    {
        var start = BooksKeys.ParseMonth(from);
        // Only monthly or quarterly periods are accepted.
        switch (months)
        {
            case not (1 or 3):
                throw new BooksException("bks_invalid_entry");
        }
        var result = new BooksTaxReturn
        {
            Country = country,
            From = BooksKeys.Day(start),
            Through = BooksKeys.Day(start.AddMonths(months).AddDays(-1))
        };
        if (country != "AE" && country != "EG")
            throw new BooksException("bks_invalid_entry");
        var codes = country == "AE" ? AeBoxes : EgBoxes;
        foreach (var box in codes)
        {
            // Box 1 gets one row per emirate plus an empty-emirate row for unassigned amounts.
            if (box == "1")
                foreach (var emirate in Emirates.Concat([""]))
                    result.Boxes.Add(new BooksTaxBox { Box = box, Emirate = emirate });
            else result.Boxes.Add(new BooksTaxBox { Box = box });
        }
        foreach (var amount in amounts)
        {
            // An unknown box, or an emirate on a box that has no such row, throws.
            var row = result.Boxes.SingleOrDefault(b => b.Box == amount.Box && b.Emirate == amount.Emirate);
            if (row is null)
                throw new BooksException("bks_invalid_entry");
            row.Base = checked(row.Base + amount.Base);
            row.Tax = checked(row.Tax + amount.Tax);
            row.Adjustment = checked(row.Adjustment + amount.Adjustment);
            row.Review = checked(row.Review + amount.Review);
            result.Review = checked(result.Review + amount.Review);
            // Only "in" and "out" amounts reach Output and Input. Other rows add to box totals
            // only.
            if (amount.Side == "out")
                result.Output = checked(result.Output + (amount.Tax + amount.Adjustment));
            if (amount.Side == "in")
                result.Input = checked(result.Input + (amount.Tax + amount.Adjustment));
        }
        result.Net = checked(result.Output - result.Input);
        return result;
    }

    public static List<PostingLine> Settlement(IEnumerable<BooksTaxAmount> facts, string settlement)
    {
        List<PostingLine> rows = [];
        long total = 0;
        // Rows with another Side are ignored.
        var buckets = facts.Where(a => a.Side is "in" or "out").GroupBy(a => a.Account);
        foreach (var group in buckets)
        {
            if (!BooksKeys.Identifier(group.Key))
                throw new BooksException("bks_invalid_account");
            // Output is positive and input negative. With output 500 on A and input 200 on B, A is
            // debited 500, B is credited 200, and the settlement account is credited 300.
            var amount = group.Aggregate(0L, (sum, a) => checked(sum + (a.Side == "out" ? 1 : -1) * (a.Tax + a.Adjustment)));
            Add(rows, "id:" + group.Key, amount);
            total = checked(total + amount);
        }
        Add(rows, settlement, checked(-total));
        return rows;
    }

    private static void Add(List<PostingLine> lines, string account, long debit)
    {
        // Zero amounts post nothing, so a zero total adds no settlement line.
        if (debit != 0)
            lines.Add(new PostingLine { AccountKey = account, Debit = debit > 0 ? debit : 0, Credit = debit < 0 ? checked(-debit) : 0 });
    }
}
