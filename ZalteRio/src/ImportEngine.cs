using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // One finding about a file or one of its rows.
    public sealed class ImpIssue
    {
        /// <summary>
        /// Row number as reported in findings; whole-file findings are not tied to any particular
        /// row.
        /// </summary>
        public int Row;
        public string Column = "";
        public string Code = "";
        /// <summary>
        /// Severity is compared against these constants by exact string match, so any other
        /// spelling counts as neither an error nor a warning.
        /// </summary>
        public const string Error = "error", Warn = "warn", Info = "info";
        public string Severity = "warn";
        public string Value = "";
        public object[] Args = new object[0];

        // Rendered in the given language, with the value as the first argument.
        public string Text(string locale) { var a = new object[Args.Length + 1]; a[0] = Value; Array.Copy(Args, 0, a, 1, Args.Length); return ImpText.T(locale, "imp_i_" + Code, a); }
    }

    // One row as the importer understood it.
    public sealed class ImpRec
    {
        public int Row;
        public string Name, AltName, Barcode, Code, Category, Unit, Description, Group, Variant, Lot;
        /// <summary>
        /// Action is the only input: a row counts as a master only when Action is exactly "master".
        /// </summary>
        public bool IsMaster { get { return Action == "master"; } }
        public string Phone, Email, TaxNo, Address, Note;                       // parties only
        /// <summary>
        /// Blank and zero are different here: null leaves the existing value alone, while 0 sets it
        /// to zero.
        /// </summary>
        public decimal? Price, Cost, Price2, Tax, Par, Balance;                 // null when left blank
        public bool? ByWeight, Active;
        public bool Enriched;
        public bool PostBalance;
        public string Action = "add";
        public string Target = "";
        public string MatchedBy = "";       // what the match used, for the preview
        /// <summary>
        /// DateTime.MinValue means no expiry date was read.
        /// </summary>
        public DateTime Expiry = DateTime.MinValue;

        // Optional. One entry per branch.
        public readonly Dictionary<string, decimal> Stocks = new Dictionary<string, decimal>(StringComparer.Ordinal);

        // Hierarchical files only: the key the file grouped these rows under.
        public string GroupKey = "";

        public readonly List<string> Changes = new List<string>();  // fields an update will change or adds
    }

    // One product already in the store.
    public sealed class ImpProductRef
    {
        public string Id = "";
        public string Name = "", Barcode = "", PackBarcode = "", Category = "", Unit = "", AltName = "", Description = "", Parent = "", Variant = "";
        /// <summary>
        /// A product counts as a variant whenever Parent is non-blank, even if Variant is empty.
        /// </summary>
        public bool IsVariant { get { return !Fmt.IsBlank(Parent); } }
        public decimal Price, Cost, Price2, Par;
        public bool ByWeight, Active = true;

        // Per branch. The empty key is the single-stock quantity.
        public readonly Dictionary<string, decimal> Stock = new Dictionary<string, decimal>(StringComparer.Ordinal);
    }

    // Customer or supplier: the same shape.
    public sealed class ImpPartyRef
    {
        public string Id = "";
        public string Name = "", Phone = "", Note = "", TaxNo = "";
        public decimal Balance;
    }

    // Everything the importer is allowed to match against, for every mode.
    public sealed class ImpExisting
    {
        public readonly List<ImpProductRef> Products = new List<ImpProductRef>();
        public readonly List<ImpPartyRef> Customers = new List<ImpPartyRef>();
        public readonly List<ImpPartyRef> Suppliers = new List<ImpPartyRef>();

        // Existing categories in the store, so a row whose category is already known reuses it.
        public readonly List<string> Categories = new List<string>();

        // Branches by key.
        public readonly Dictionary<string, string> Branches = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Null lists are treated as empty and null strings become "", so matching code never sees
        /// null fields.
        /// </summary>
        public static ImpExisting FromLists(List<Product> products, List<Customer> customers, List<Supplier> suppliers,
            Dictionary<string, decimal> customerBalances, Dictionary<string, decimal> supplierBalances)
        {
            var e = new ImpExisting();
            foreach (var p in products ?? new List<Product>())
            {
                var r = new ImpProductRef { Id = p.Id, Name = p.Name ?? "", Barcode = p.Barcode ?? "", PackBarcode = p.PackBarcode ?? "", Category = p.Category ?? "",
                    Unit = p.Unit ?? "", AltName = p.AltName ?? "", Description = p.Description ?? "", Parent = p.Parent ?? "", Variant = p.Variant ?? "",
                    Price = p.Price, Cost = p.Cost, Price2 = p.Price2, Par = p.Par, ByWeight = p.ByWeight, Active = p.Active };
                // Only the single-stock quantity is filled, under the main branch's key, where a
                // plain stock column lands (ImpOptions.Branch); no per-branch entries are created here.
                r.Stock["main"] = p.Stock;
                e.Products.Add(r);
                // Categories are kept in first-seen order. Contains is case-sensitive, so "Drinks"
                // and "drinks" are both added.
                if (!Fmt.IsBlank(p.Category) && !e.Categories.Contains(p.Category)) e.Categories.Add(p.Category);
            }
            foreach (var c in customers ?? new List<Customer>())
            {
                // A party with no entry in the balance map, or no map at all, gets a balance of 0.
                decimal bal = default(decimal);
                if (customerBalances != null) customerBalances.TryGetValue(c.Id, out bal);
                e.Customers.Add(new ImpPartyRef { Id = c.Id, Name = c.Name ?? "", Phone = c.Phone ?? "", Note = c.Note ?? "", TaxNo = c.TaxNo ?? "", Balance = bal });
            }
            foreach (var s in suppliers ?? new List<Supplier>())
            {
                decimal bal = default(decimal);
                if (supplierBalances != null) supplierBalances.TryGetValue(s.Id, out bal);
                e.Suppliers.Add(new ImpPartyRef { Id = s.Id, Name = s.Name ?? "", Phone = s.Phone ?? "", Note = s.Note ?? "", Balance = bal });
            }
            return e;
        }
    }

    public sealed class ImpContext
    {
        public int MaxRows = ImpLimits.Default.MaxRows;
        public DateTime Today = DateTime.Today;
        public CountryPack Country = CountryPacks.Default;
        /// <summary>
        /// Null means no catalog lookup is available.
        /// </summary>
        public Func<string, CatalogItem> Catalog = null;
        public int MaxProducts = -1;                        // -1: not checked
        public string Locale = "en";
        public string DuplicateOf = "";
        public Dictionary<string, string> Branches = null;  // branch key → name, for per-branch stock columns; null: one store
    }

    public sealed class ImpResult
    {
        public readonly List<ImpRec> Records = new List<ImpRec>();              // the rows that can be applied, in order
        public readonly List<ImpIssue> Issues = new List<ImpIssue>();
        public readonly List<string> NewCategories = new List<string>();
        public readonly SortedDictionary<string, int> IssueCounts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public string Blocker = "";                                             // set when the file as a whole cannot be accepted
        public object[] BlockerArgs = new object[0];
        public int Rows, Add, Update, Skip, Masters, Enriched, Errors, Warnings;
        public decimal Owed;
        public decimal StockUnits;
        public int Balances;                        // how many rows carry an opening balance
        public int StockRows;                       // how many rows carry on-hand quantity

        /// <summary>
        /// A file with no blocker still cannot run unless it has at least one add, update, balance
        /// or stock row. A file of only skips or masters is refused.
        /// </summary>
        public bool CanRun { get { return Blocker.Length == 0 && Add + Update + Balances + StockRows > 0; } }

        /// <summary>
        /// Null column, value or args are stored as empty. IssueCounts is keyed by code, and only
        /// error and warn severities raise the totals; info raises neither.
        /// </summary>
        internal void Note(int row, string column, string code, string severity, string value, params object[] args)
        {
            Issues.Add(new ImpIssue { Row = row, Column = column ?? "", Code = code, Severity = severity, Value = value ?? "", Args = args ?? new object[0] });
            int n; IssueCounts.TryGetValue(code, out n); IssueCounts[code] = n + 1;
            if (severity == ImpIssue.Error) Errors++; else if (severity == ImpIssue.Warn) Warnings++;
        }

        public string Summary(string kind, string locale)
        {
            // Numbers are formatted here, independent of the active culture.
            var o = Owed.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture);
            switch (kind)
            {
                case "customers": return ImpText.T(locale, "imp_sum_customers", N(Add), N(Update), N(Skip), N(Balances), o);
                case "suppliers": return ImpText.T(locale, "imp_sum_suppliers", N(Add), N(Update), N(Skip), N(Balances), o);
                // Up to three decimals with no padding: for example, 1234.5 renders as "1,234.5".
                case "stock": return ImpText.T(locale, "imp_sum_stock", N(StockRows), StockUnits.ToString("#,0.###", System.Globalization.CultureInfo.InvariantCulture), N(Skip));
                default:
                    // Products and any unrecognised kind share this summary; each extra part is
                    // appended only when its count is non-zero.
                    string s = ImpText.T(locale, "imp_sum_products", N(Add), N(Update), N(Skip));
                    if (StockRows > 0) s += " " + ImpText.T(locale, "imp_sum_stock_part", N(StockRows), StockUnits.ToString("#,0.###", System.Globalization.CultureInfo.InvariantCulture));
                    if (NewCategories.Count > 0) s += " " + ImpText.T(locale, "imp_sum_categories", N(NewCategories.Count));
                    if (Enriched > 0) s += " " + ImpText.T(locale, "imp_sum_enriched", N(Enriched));
                    return s;
            }
        }
        /// <summary>
        /// Invariant grouping with no decimals: for example, 12345 renders as "12,345".
        /// </summary>
        public static string N(int n) { return n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
