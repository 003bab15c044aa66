/*
 * Plain mutable data holders passed across the books ports. Strings default to empty, lists to new
 * empty lists, and a POS day's Mode to "day".
 */
using ZalteRio.Books;
using System;
using System.Collections.Generic;

namespace ZalteRio.Books.Ports;

public sealed class BooksBusinessIdentity
{
    public long Version;
    public string Branch = "";
    public string Name = "";
    public string Address = "";
    public string Phone = "";
    public string TaxNumber = "";
}

public sealed class BooksDocumentBrand
{
    public long Version;
    public string Mime = "";
    public string Data = "";
    public string Hash = "";
}

public sealed class BooksOpeningHints
{
    public long Receivables;
    public long Payables;
    public long Inventory;
    public int Customers;
    public int Suppliers;
    public int NegativeStock;
}

public sealed class BooksPosDay
{
    public long Vat;
    /// <summary>
    /// TaxVat and TaxBase are the feed's own totals. When TaxVersion is above zero,
    /// BooksTaxReturns.Pos requires the Taxes rows to sum exactly to them.
    /// </summary>
    public long TaxVat;
    public long SalesBase;
    public long TaxBase;
    public long Receipts;
    /// <summary>
    /// Zero or below turns off that total check.
    /// </summary>
    public int TaxVersion;
    public string Tenant = "";
    public string Branch = "";
    public string Day = "";
    public string Mode = "day";
    public List<BooksFeedBalance> Balances = [];
    /// <summary>
    /// Pos turns each entry into one tax amount before grouping.
    /// </summary>
    public List<BooksPosTax> Taxes = [];
}

public sealed class BooksPosTax
{
    /// <summary>
    /// Pos treats a positive rate as a standard sale. It also builds the tax code as "pos_"
    /// followed by the rate.
    /// </summary>
    public long Rate;
    public long Base;
    public long Tax;
    /// <summary>
    /// When empty, Pos uses the account passed by its caller.
    /// </summary>
    public string Account = "";
}

public sealed class BooksFeedBalance
{
    public long Debit;
    public long Credit;
    public string Bucket = "";
    public string AccountKey = "";
    public string Group = "";
}

public sealed class BooksPurchaseSource
{
    public bool Ready;
    public bool InclusiveHint;
    public bool TaxKnown;
    public long TaxRateHint;
    public long ExistingAmount;
    public long ExistingPaid;
    public string Kind = "";
    public string Id = "";
    public string Month = "";
    public string Branch = "";
    public string Supplier = "";
    public string SupplierNumber = "";
    public string Day = "";
    public string Identity = "";
    public string Fingerprint = "";
    public List<BooksDocumentLine> Lines = [];
}

public sealed class BooksProduct
{
    public long Price;
    public long WholesalePrice;
    public long SalePrice;
    public long Cost;
    public long Quantity;
    public long Version;
    public bool Active;
    public bool Supported;
    public string Id = "";
    public string Name = "";
    public string Unit = "";
}

public sealed class BooksProductPage
{
    public List<BooksProduct> Rows = [];
    public string Next = "";
}

public sealed class BooksUser
{
    public long Version;
    public bool Selectable;
    public string Id = "";
    public string Name = "";
}

public sealed class BooksUserPage
{
    public List<BooksUser> Rows = [];
    public string Next = "";
}
