/*
 * Loads a country's chart of accounts and tax codes from a JSON resource embedded in the assembly.
 * The country is first resolved to a profile, whose code names the resource and whose currency
 * code becomes the pack currency. Everything else comes from the resource's "books" object: the
 * fiscal start, one account per "accounts" item and one tax code per "taxes" item, in file order.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio.Books
{
    /// Country chart of accounts and tax codes.
    public sealed class BooksPack
    {
        public string Currency = "";
        public string FiscalStart = "01-01";
        public readonly List<BooksAccount> Accounts = new List<BooksAccount>();
        public readonly List<BooksTaxCode> Taxes = new List<BooksTaxCode>();

        /// Loads the bilingual, effective-dated pack for one country profile.
        public static BooksPack Of(string country)
        {
            // The embedded resource path is built from the profile's code, so the country string
            // is resolved through CountryPacks first.
            CountryPack profile = CountryPacks.Of(country);
            object node;
            using (Stream stream = typeof(BooksPack).Assembly.GetManifestResourceStream(
                       "countries/" + profile.Code + ".json"))
            {
                // A missing resource and a resource without a "books" object both fail with the
                // same setup-required error.
                if (stream == null)
                    throw new BooksException("bks_setup_required");
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    node = JsonText.Get(JsonText.Parse(reader.ReadToEnd()), "books");
            }
            if (node == null)
                throw new BooksException("bks_setup_required");
            // Currency comes from the country profile rather than the JSON, and fiscal start falls
            // back to "01-01" when the node lacks it.
            var pack = new BooksPack
            {
                Currency = profile.CurrencyCode,
                FiscalStart = JsonText.Str(node, "fiscal_start", "01-01")
            };
            // Locked is derived from "sys": any account that carries a system role is loaded
            // locked.
            foreach (object item in JsonText.Arr(node, "accounts"))
                pack.Accounts.Add(new BooksAccount
                {
                    Code = JsonText.Str(item, "code"), Name = JsonText.Str(item, "name"),
                    Name2 = JsonText.Str(item, "name2"), Kind = JsonText.Str(item, "kind"),
                    Sub = JsonText.Str(item, "sub"), System = JsonText.Str(item, "sys"),
                    Locked = JsonText.Str(item, "sys").Length > 0
                });
            // Rate is read as a whole number, and a tax code without "effective" counts as
            // effective from "2000-01-01".
            foreach (object item in JsonText.Arr(node, "taxes"))
                pack.Taxes.Add(new BooksTaxCode
                {
                    Code = JsonText.Str(item, "code"), Name = JsonText.Str(item, "name"),
                    Name2 = JsonText.Str(item, "name2"), Kind = JsonText.Str(item, "kind"),
                    Rate = JsonText.Long(item, "rate"),
                    Effective = JsonText.Str(item, "effective", "2000-01-01")
                });
            return pack;
        }
    }
}
