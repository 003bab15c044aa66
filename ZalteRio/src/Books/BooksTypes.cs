/*
 * Holds a withholding-tax record and the rule that builds one from an EG withholding tax code, a
 * party, a basis and the document gross.
 */
using ZalteRio.Books.Ports;

namespace ZalteRio.Books;

public sealed class BooksWithholding
{
    public long Base;
    public long Rate;
    public long Amount;
    public string Direction = "";
    public string Code = "";
    public string Account = "";
    public string Party = "";
    public string Day = "";
    public string Journal = "";
    public string Number = "";
}

public static class BooksWithholdingRules
{
    public static BooksWithholding Prepare(string country, BooksTaxCode? code, string direction, string party, long basis, long gross)
    {
        if (country != "EG" || code is null || code.Kind != "withholding" || !code.Active || basis <= 0 || basis > gross || code.Rate < 0 || code.Rate > 10000 || direction is not ("in" or "out"))
            throw new BooksException("bks_invalid_entry");
        // Rate is per 10000. For example, basis 50000 at rate 100 gives 500 before rounding.
        var tax = BooksDocumentRules.Round(basis * (decimal)code.Rate / 10000);
        // Withholding must stay strictly below gross.
        if (tax >= gross)
            throw new BooksException("bks_invalid_entry");
        return new BooksWithholding { Code = code.Code, Direction = direction, Party = party, Base = basis, Rate = code.Rate, Amount = tax, Account = direction == "in" ? code.InputAccount : code.OutputAccount };
    }
}
