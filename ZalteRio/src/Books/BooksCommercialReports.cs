/*
 * Turns one posted sales document, purchase bill or expense into report rows, one per report name,
 * grouping value and unit. Net, tax and quantity are summed on each row and negated for credits.
 * Unknown kinds and documents without a journal give an empty list. Each call works on a single
 * document, so every row has Documents or Credits set to 1, and summing rows across documents
 * counts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio.Books
{
    public sealed class BooksCommercialAmount
    {
        public string Report = "", Value = "", Name = "", Branch = "", Unit = "";
        public long Net, Tax, Quantity, Documents, Credits;
        public bool IsTotal;
    }
    public static class BooksCommercialReports
    {
        public static readonly string[] Reports = new string[] { "sales-customer", "sales-item", "sales-user", "sales-salesperson", "sales-tax",
            "purchases-supplier", "purchases-item", "purchases-account", "purchases-tax", "expenses-account" };
        /// <summary>
        /// Accumulates one document's rows keyed by report, value and unit, with a null value or
        /// unit treated as empty.
        /// </summary>
        private sealed class Builder
        {
            private readonly string branch; private readonly bool credit;
            private readonly Dictionary<Tuple<string, string, string>, BooksCommercialAmount> rows = new Dictionary<Tuple<string, string, string>, BooksCommercialAmount>();
            public Builder(string branch, bool credit) { this.branch = branch; this.credit = credit; }
            public void Add(string report, string value, string name, string unit, long net, long tax, long quantity)
            {
                var key = Tuple.Create(report, value ?? "", unit ?? ""); BooksCommercialAmount row;
                // A new row takes its name from the line that creates it and counts the document
                // once. Two lines of the same product therefore share one row with Documents 1.
                if (!rows.TryGetValue(key, out row)) rows[key] = row = new BooksCommercialAmount { Report = report, Value = key.Item2, Unit = key.Item3, Name = name ?? "", Branch = branch, Documents = credit ? 0 : 1, Credits = credit ? 1 : 0 };
                // Credits add with a negative sign, so a credit with net 100 leaves Net at -100.
                int sign = credit ? -1 : 1; row.Net = checked(row.Net + net * sign); row.Tax = checked(row.Tax + tax * sign); row.Quantity = checked(row.Quantity + quantity * sign);
            }
            /// <summary>
            /// Ordinal ordering by report, value and unit makes row order independent of insertion
            /// order.
            /// </summary>
            public List<BooksCommercialAmount> Rows() { return rows.Values.OrderBy(r => r.Report, StringComparer.Ordinal).ThenBy(r => r.Value, StringComparer.Ordinal).ThenBy(r => r.Unit, StringComparer.Ordinal).ToList(); }
        }
        public static List<BooksCommercialAmount> Sales(BooksDocument d)
        {
            if (d == null || (d.Kind != "invoice" && d.Kind != "credit") || string.IsNullOrEmpty(d.Journal)) return new List<BooksCommercialAmount>();
            var a = BooksFx.Amounts(d); bool credit = d.Kind == "credit"; var b = new Builder(d.Branch, credit);
            // Customer, user and salesperson rows use document totals with no quantity. Item and
            // tax rows use each line's amounts, indexed in step with Lines.
            b.Add("sales-customer", d.Customer, d.Contact.Name, "", a.Net, a.Tax, 0);
            b.Add("sales-user", d.PostedBy, "", "", a.Net, a.Tax, 0);
            b.Add("sales-salesperson", d.Salesperson, d.SalespersonName, "", a.Net, a.Tax, 0);
            // Lines without a product group under an empty value with no name.
            for (int n = 0; n < d.Lines.Count; n++) { var line = d.Lines[n]; b.Add("sales-item", line.Product, string.IsNullOrEmpty(line.Product) ? "" : line.Description, line.Unit, a.Nets[n], a.Taxes[n], line.Quantity); b.Add("sales-tax", line.TaxCode, "", "", a.Nets[n], a.Taxes[n], 0); }
            return b.Rows();
        }
        public static List<BooksCommercialAmount> Purchases(BooksBill b)
        {
            if (b == null || (b.Kind != "bill" && b.Kind != "supplier_credit") || string.IsNullOrEmpty(b.Journal)) return new List<BooksCommercialAmount>();
            var a = BooksFx.Amounts(b); var x = new Builder(b.Branch, b.Kind == "supplier_credit");
            x.Add("purchases-supplier", b.Supplier, b.Contact.Name, "", a.Net, a.Tax, 0);
            for (int n = 0; n < b.Lines.Count; n++) { var line = b.Lines[n]; x.Add("purchases-item", line.Product, string.IsNullOrEmpty(line.Product) ? "" : line.Description, line.Unit, a.Nets[n], a.Taxes[n], line.Quantity); x.Add("purchases-account", line.Account, "", "", a.Nets[n], a.Taxes[n], 0); x.Add("purchases-tax", line.TaxCode, "", "", a.Nets[n], a.Taxes[n], 0); }
            return x.Rows();
        }
        public static List<BooksCommercialAmount> Expenses(BooksExpense e)
        {
            if (e == null || string.IsNullOrEmpty(e.Journal)) return new List<BooksCommercialAmount>();
            var b = new Builder(e.Branch, false);
            // Expense lines supply their own net and tax and are never treated as credits.
            foreach (var line in e.Lines) b.Add("expenses-account", line.Account, "", "", line.Net, line.Tax, 0);
            return b.Rows();
        }
    }
}
