/*
 * Converts the point-of-sale records to and from tab-separated text. Products, users, customers,
 * suppliers, receiving, credit, payable, expense and shift rows and sales use one record per line,
 * while held and kitchen orders use one keyword-led line per field. Writers run most free-text
 * fields through Clean so a value cannot split a column or a row, and they append optional
 * trailing columns only when some record needs them, so shorter rows stay readable. Readers index
 * fields by position and treat a missing trailing column as its default. Each writer is paired
 * with a Parse reader at the same column indexes, so a column added on one side must be added at
 * the same index on the other.
 */
namespace ZalteRio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Stateless: every member is static, and the only shared data are the header and marker
    /// constants.
    /// </summary>
    public static class Tsv
    {
        /// <summary>
        /// The five product headers form a chain: each repeats the previous one's columns and adds
        /// more at the end. The plain header has 22 columns, indexes 0 to 21, ending at wholesale
        /// price. ProductsText writes the shortest header that covers what its rows contain.
        /// </summary>
        public const string ProductsHeaderPlain = "# id\tcategory\tname\tprice\torder\tactive(1/0)\tdescription\tbarcode\tcost\tstock\tpar(full stock)\tcook(1/0)\texpiry(yyyy-mm-dd)\tsale price\tunit\tby weight(1/0)\tmodifiers\timage\tparent(variants)\tvariant/axes\teta code\twholesale price   - tab separated, UTF-8";

        /// <summary>
        /// Plain layout plus alt name at index 22.
        /// </summary>
        public const string ProductsHeader = "# id\tcategory\tname\tprice\torder\tactive(1/0)\tdescription\tbarcode\tcost\tstock\tpar(full stock)\tcook(1/0)\texpiry(yyyy-mm-dd)\tsale price\tunit\tby weight(1/0)\tmodifiers\timage\tparent(variants)\tvariant/axes\teta code\twholesale price\talt name   - tab separated, UTF-8";

        /// <summary>
        /// Adds recipe, recipe mods, ingredient and units per pack at indexes 23 to 26.
        /// </summary>
        public const string ProductsHeaderRecipes = "# id\tcategory\tname\tprice\torder\tactive(1/0)\tdescription\tbarcode\tcost\tstock\tpar(full stock)\tcook(1/0)\texpiry(yyyy-mm-dd)\tsale price\tunit\tby weight(1/0)\tmodifiers\timage\tparent(variants)\tvariant/axes\teta code\twholesale price\talt name\trecipe\trecipe mods\tingredient(1/0)\tunits per pack   - tab separated, UTF-8";

        /// <summary>
        /// Adds pack barcode at index 27.
        /// </summary>
        public const string ProductsHeaderPacks = "# id\tcategory\tname\tprice\torder\tactive(1/0)\tdescription\tbarcode\tcost\tstock\tpar(full stock)\tcook(1/0)\texpiry(yyyy-mm-dd)\tsale price\tunit\tby weight(1/0)\tmodifiers\timage\tparent(variants)\tvariant/axes\teta code\twholesale price\talt name\trecipe\trecipe mods\tingredient(1/0)\tunits per pack\tpack barcode   - tab separated, UTF-8";

        /// <summary>
        /// Adds prepared ahead at index 28, the last column ParseProductLine reads.
        /// </summary>
        public const string ProductsHeaderPrepared = "# id\tcategory\tname\tprice\torder\tactive(1/0)\tdescription\tbarcode\tcost\tstock\tpar(full stock)\tcook(1/0)\texpiry(yyyy-mm-dd)\tsale price\tunit\tby weight(1/0)\tmodifiers\timage\tparent(variants)\tvariant/axes\teta code\twholesale price\talt name\trecipe\trecipe mods\tingredient(1/0)\tunits per pack\tpack barcode\tprepared ahead(1/0)   - tab separated, UTF-8";

        /// <summary>
        /// Header for UsersText and ParseUserLine. The salt and hash columns are copied as stored;
        /// nothing in this class computes them.
        /// </summary>
        public const string UsersHeader = "# id\tname\trole(admin/cashier)\tsalt\thash\tactive\tpermissions(+key,-key)\tcard   - login accounts. Passwords are salted SHA-256, never plain text; card = the login card's code (v3.1).";
        /// <summary>
        /// Prefixed to the hash column when a user's PwAlgo is "pbkdf2", so one column carries both
        /// the algorithm and the hash. ParseUserLine strips it off again.
        /// </summary>
        public const string Pbkdf2Mark = "pbkdf2:";

        /// <summary>
        /// Header for CustomersText. The writer also adds an unlisted seventh column of address
        /// JSON when a customer has addresses.
        /// </summary>
        public const string CustomersHeader = "# id\tname\tphone\tnote\ttax number\twholesale(1/0)   - clients / credit customers (أجل), tab separated, UTF-8";

        public const string SuppliersHeader = "# id\tname\tphone\tnote   - suppliers, tab separated, UTF-8";

        /// <summary>
        /// Marks the optional staff column that the eight-argument ShiftLine appends, so
        /// StaffEntryOf can tell it apart from an absent or unrelated column.
        /// </summary>
        public const string StaffTag = "stf:";

        /// <summary>
        /// Makes a value fit in one field. Each tab, CR and LF becomes a space, so "a\tb\nc" turns
        /// into "a b c", and the result is trimmed. Null gives an empty string.
        /// </summary>
        public static string Clean(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// True when any product uses a recipe, recipe mods, the ingredient flag, a positive
        /// units-per-pack or a pack barcode. The pack barcode counts because the pack header also
        /// carries the recipe columns. A null list counts as no products.
        /// </summary>
        public static bool UsesRecipeColumns(List<Product> products)
        {
            if (products == null)
            {
                return false;
            }

            foreach (Product p in products)
            {
                if (p.HasRecipe || !Fmt.IsBlank(p.RecipeMods) || p.Ingredient || p.UnitsPerPack > 0m || !Fmt.IsBlank(p.PackBarcode))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when at least one product is prepared ahead. A null list gives false.
        /// </summary>
        public static bool UsesPreparedColumn(List<Product> products)
        {
            if (products == null)
            {
                return false;
            }

            foreach (Product p in products)
            {
                if (p.PreparedAhead)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when at least one product has a non-blank pack barcode. A null list gives false.
        /// </summary>
        public static bool UsesPackBarcodeColumn(List<Product> products)
        {
            if (products == null)
            {
                return false;
            }

            foreach (Product p in products)
            {
                if (!Fmt.IsBlank(p.PackBarcode))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when at least one product reports HasAltName. A null list gives false.
        /// </summary>
        public static bool UsesAltNameColumn(List<Product> products)
        {
            if (products == null)
            {
                return false;
            }

            foreach (Product p in products)
            {
                if (p.HasAltName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the whole product file: one header line, then one row per product in list order.
        /// </summary>
        public static string ProductsText(List<Product> products)
        {
            StringBuilder sb = new StringBuilder();
            bool usesPrepared = UsesPreparedColumn(products);
            // The flags cascade so that no column in the middle is ever skipped. Prepared ahead
            // forces the recipe and pack columns, and any of those forces alt name. For example, a
            // list whose only extra is a pack barcode still writes alt name and the four recipe
            // columns, blank or "0", before index 27.
            bool usesRecipes = usesPrepared || UsesRecipeColumns(products);
            bool usesPack = usesPrepared || UsesPackBarcodeColumn(products);
            bool usesAltName = usesRecipes || usesPack || UsesAltNameColumn(products);
            sb.AppendLine(usesPrepared ? ProductsHeaderPrepared : (usesPack ? ProductsHeaderPacks : (usesRecipes ? ProductsHeaderRecipes : (usesAltName ? ProductsHeader : ProductsHeaderPlain))));
            int order = 0;
            foreach (Product p in products)
            {
                // Side effect: each product's Order is overwritten with its list position, so the
                // saved order is 0, 1, 2… whatever the values were before.
                p.Order = order++;
                // The fixed 22 columns, in header order. Sale price and wholesale price are
                // written blank unless positive. Id is appended without Clean.
                sb.Append(p.Id).Append('\t').Append(Clean(p.Category)).Append('\t').Append(Clean(p.Name)).Append('\t')
                  .Append(Fmt.Money(p.Price)).Append('\t').Append(p.Order.ToString(Fmt.Inv)).Append('\t')
                  .Append(p.Active ? "1" : "0").Append('\t').Append(Clean(p.Description)).Append('\t').Append(Clean(p.Barcode)).Append('\t')
                  .Append(Fmt.Money(p.Cost)).Append('\t').Append(Fmt.Qty(p.Stock)).Append('\t').Append(Fmt.Qty(p.Par)).Append('\t')
                  .Append(p.Cook ? "1" : "0").Append('\t').Append(Fmt.DateOrEmpty(p.Expiry)).Append('\t')
                  .Append(p.SalePrice > 0m ? Fmt.Money(p.SalePrice) : "").Append('\t').Append(Clean(p.Unit)).Append('\t')
                  .Append(p.ByWeight ? "1" : "0").Append('\t').Append(Clean(p.Modifiers)).Append('\t').Append(Clean(p.Image)).Append('\t')
                  .Append(Clean(p.Parent)).Append('\t')
                  .Append(Clean(p.Variant)).Append('\t').Append(Clean(p.EtaCode)).Append('\t')
                  .Append(p.Price2 > 0m ? Fmt.Money(p.Price2) : "");
                // Optional groups follow in header order, and each is written only when its header
                // includes it.
                if (usesAltName)
                {
                    sb.Append('\t').Append(Clean(p.AltName));
                }

                if (usesRecipes)
                {
                    sb.Append('\t').Append(Clean(p.Recipe)).Append('\t').Append(Clean(p.RecipeMods)).Append('\t')
                      .Append(p.Ingredient ? "1" : "0").Append('\t').Append(p.UnitsPerPack > 0m ? Fmt.Qty(p.UnitsPerPack) : "");
                }

                if (usesPack)
                {
                    sb.Append('\t').Append(Clean(p.PackBarcode));
                }

                if (usesPrepared)
                {
                    sb.Append('\t').Append(p.PreparedAhead ? "1" : "0");
                }

                sb.AppendLine();
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Reads product rows and skips comments, blanks and short rows. The fallback order is the
        /// count of products accepted so far, so a row without a usable order column gets its
        /// position among real products; skipped lines do not advance it.
        /// </summary>
        public static List<Product> ParseProducts(IEnumerable<string> lines)
        {
            List<Product> list = new List<Product>();
            foreach (string raw in lines)
            {
                Product p = ParseProductLine(raw, list.Count);
                if (p != null)
                {
                    list.Add(p);
                }
            }
            
            // The result is sorted by Order. List.Sort is not stable, so products that share an
            // Order value can come back in any relative order.
            list.Sort((a, b) => a.Order.CompareTo(b.Order));
            return list;
        }

        /// <summary>
        /// A comment line is "#" alone or "#" followed by whitespace. "# id\t…" qualifies, while
        /// "#12\t…" does not.
        /// </summary>
        public static bool IsCommentLine(string raw)
        {
            if (raw == null || raw.Length == 0 || raw[0] != '#')
            {
                return false;
            }

            return raw.Length == 1 || char.IsWhiteSpace(raw[1]);
        }

        /// <summary>
        /// Decides whether a line must be skipped when reading products. Blank or null lines are
        /// skipped, and lines not starting with '#' are data.
        /// </summary>
        public static bool IsProductComment(string raw)
        {
            if (raw == null || raw.Trim().Length == 0)
            {
                return true;
            }

            if (raw[0] != '#')
            {
                return false;
            }

            // A '#' followed by something other than whitespace is still data when the line has at
            // least four tab fields and field 3 parses as an invariant decimal. So
            // "#A1\tDrinks\tTea\t2.50" is a product whose id starts with '#', while "#x\tnote" is
            // skipped.
            if (IsCommentLine(raw))
            {
                return true;
            }

            string[] parts = raw.Split('\t');
            decimal ignored;
            return parts.Length < 4 || !decimal.TryParse(parts[3].Trim(), NumberStyles.Number, Fmt.Inv, out ignored);
        }

        /// <summary>
        /// Builds one product from a row, or returns null for comments and rows with fewer than
        /// four fields. Every column after price is optional; a missing column gives the default
        /// chosen below.
        /// </summary>
        public static Product ParseProductLine(string raw, int fallbackOrder)
        {
            if (IsProductComment(raw))
            {
                return null;
            }

            string[] f = raw.Split('\t');
            // Lines that do not start with '#' pass IsProductComment without a field count, so the
            // count is checked here.
            if (f.Length < 4)
            {
                return null;
            }

            Product p = new Product();
            p.Id = f[0].Trim();
            p.Category = f[1].Trim();
            p.Name = f[2].Trim();
            p.Price = Fmt.ParseMoney(f[3], 0m);
            int order;
            // A missing or non-integer order column falls back to the caller's position count.
            p.Order = f.Length > 4 && int.TryParse(f[4], out order) ? order : fallbackOrder;
            // A product is active when the column is missing or holds anything but "0", so files
            // written before this column existed load every product as active.
            p.Active = f.Length <= 5 || f[5].Trim() != "0";
            p.Description = f.Length > 6 ? f[6].Trim() : "";
            p.Barcode = f.Length > 7 ? f[7].Trim() : "";
            p.Cost = f.Length > 8 ? Fmt.ParseMoney(f[8], 0m) : 0m;
            p.Stock = f.Length > 9 ? Fmt.ParseQty(f[9], 0m) : 0m;
            p.Par = f.Length > 10 ? Fmt.ParseQty(f[10], 0m) : 0m;
            // An explicit cook column wins: "0" is off and any other value is on. Without the
            // column, the flag is inferred from the category.
            p.Cook = f.Length > 11 ? f[11].Trim() != "0" : ProductRules.InferCook(p.Category);
            p.Expiry = f.Length > 12 ? Fmt.ParseDate(f[12]) : DateTime.MinValue;
            p.SalePrice = f.Length > 13 ? Fmt.ParseMoney(f[13], 0m) : 0m;
            p.Unit = f.Length > 14 ? f[14].Trim() : "";
            // By weight, ingredient and prepared ahead are set only by an exact "1".
            p.ByWeight = f.Length > 15 && f[15].Trim() == "1";
            p.Modifiers = f.Length > 16 ? f[16].Trim() : "";
            p.Image = f.Length > 17 ? f[17].Trim() : "";
            p.Parent = f.Length > 18 ? f[18].Trim() : "";
            p.Variant = f.Length > 19 ? f[19].Trim() : "";
            p.EtaCode = f.Length > 20 ? f[20].Trim() : "";
            p.Price2 = f.Length > 21 ? Fmt.ParseMoney(f[21], 0m) : 0m;
            p.AltName = f.Length > 22 ? f[22].Trim() : "";
            p.Recipe = f.Length > 23 ? f[23].Trim() : "";
            p.RecipeMods = f.Length > 24 ? f[24].Trim() : "";
            p.Ingredient = f.Length > 25 && f[25].Trim() == "1";
            // Negative units per pack are clamped, so "-3" loads as 0, which the writer then
            // leaves blank.
            p.UnitsPerPack = f.Length > 26 ? Math.Max(0m, Fmt.ParseQty(f[26], 0m)) : 0m;
            p.PackBarcode = f.Length > 27 ? f[27].Trim() : "";
            p.PreparedAhead = f.Length > 28 && f[28].Trim() == "1";
            return p;
        }

        /// <summary>
        /// Writes the header and one eight-column row per user. Name and perms are cleaned; id,
        /// role and salt are written as held.
        /// </summary>
        public static string UsersText(List<User> users)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(UsersHeader);
            foreach (User u in users)
            {
                // The card is passed through Cards.Normalize here and again on read, so the stored
                // form and the loaded form go through the same normalisation.
                sb.Append(u.Id).Append('\t').Append(Clean(u.Name)).Append('\t').Append(u.Role).Append('\t')
                  .Append(u.Salt).Append('\t').Append(HashColumn(u)).Append('\t')
                  .Append(u.Active ? "1" : "0").Append('\t').Append(Clean(u.Perms)).Append('\t').AppendLine(Cards.Normalize(u.Card));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds the pbkdf2 mark only when the hash is non-empty and PwAlgo is "pbkdf2". Other
        /// hashes are written unmarked, and ParseUserLine leaves PwAlgo unset for them.
        /// </summary>
        private static string HashColumn(User u)
        {
            string h = u.Hash ?? "";
            return h.Length > 0 && u.PwAlgo == "pbkdf2" ? Pbkdf2Mark + h : h;
        }

        /// <summary>
        /// Any line beginning with '#' is skipped, including the header. At least five fields,
        /// through the hash, are required.
        /// </summary>
        public static User ParseUserLine(string raw)
        {
            if (raw.Trim().Length == 0 || raw.StartsWith("#"))
            {
                return null;
            }

            string[] f = raw.Split('\t');
            if (f.Length < 5)
            {
                return null;
            }

            User u = new User();
            u.Id = f[0].Trim();
            u.Name = f[1].Trim();
            // Any role other than exactly "admin" loads as cashier, so "Admin" becomes "cashier".
            u.Role = f[2].Trim() == "admin" ? "admin" : "cashier";
            u.Salt = f[3].Trim();
            u.Hash = f[4].Trim();
            // For example, "pbkdf2:abc" loads as hash "abc" with PwAlgo "pbkdf2". The comparison
            // is ordinal, so case matters.
            if (u.Hash.StartsWith(Pbkdf2Mark, StringComparison.Ordinal))
            {
                u.Hash = u.Hash.Substring(Pbkdf2Mark.Length);
                u.PwAlgo = "pbkdf2";
            }

            // A user is active when the column is missing or holds anything but "0".
            u.Active = f.Length <= 5 || f[5].Trim() != "0";
            u.Perms = f.Length > 6 ? f[6].Trim() : "";
            u.Card = f.Length > 7 ? Cards.Normalize(f[7]) : "";
            return u;
        }

        /// <summary>
        /// Writes the header and one row per customer, six columns long, or seven when the customer
        /// has addresses.
        /// </summary>
        public static string CustomersText(List<Customer> customers)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(CustomersHeader);
            foreach (Customer c in customers)
            {
                sb.Append(c.Id).Append('\t').Append(Clean(c.Name)).Append('\t').Append(Clean(c.Phone)).Append('\t')
                  .Append(Clean(c.Note)).Append('\t').Append(Clean(c.TaxNo)).Append('\t')
                  .Append(c.Wholesale ? "1" : "0");
                if (c.Addresses != null && c.Addresses.Count > 0)
                {
                    // The address list becomes JSON and is then cleaned, so any tab or newline
                    // inside it turns into a space and the row stays one line.
                    sb.Append('\t').Append(Clean(CustomerAddress.ListJson(c.Addresses)));
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Needs at least an id and a name, and skips '#' and blank lines. Wholesale is set only by
        /// an exact "1".
        /// </summary>
        public static Customer ParseCustomerLine(string raw)
        {
            if (raw.Trim().Length == 0 || raw.StartsWith("#"))
            {
                return null;
            }

            string[] f = raw.Split('\t');
            if (f.Length < 2)
            {
                return null;
            }

            Customer c = new Customer();
            c.Id = f[0].Trim();
            c.Name = f[1].Trim();
            c.Phone = f.Length > 2 ? f[2].Trim() : "";
            c.Note = f.Length > 3 ? f[3].Trim() : "";
            c.TaxNo = f.Length > 4 ? f[4].Trim() : "";
            c.Wholesale = f.Length > 5 && f[5].Trim() == "1";
            // Addresses are assigned only when column 6 exists; otherwise the Customer keeps
            // whatever list it was constructed with.
            if (f.Length > 6)
            {
                c.Addresses = CustomerAddress.ParseList(f[6]);
            }

            return c;
        }

        /// <summary>
        /// Writes the header and four columns per supplier. AppendLine ends rows with
        /// Environment.NewLine, while the journal line builders below end with "\r\n".
        /// </summary>
        public static string SuppliersText(List<Supplier> suppliers)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(SuppliersHeader);
            foreach (Supplier s in suppliers)
            {
                sb.Append(s.Id).Append('\t').Append(Clean(s.Name)).Append('\t')
                  .Append(Clean(s.Phone)).Append('\t').AppendLine(Clean(s.Note));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Needs an id and a name, and skips '#' and blank lines.
        /// </summary>
        public static Supplier ParseSupplierLine(string raw)
        {
            if (raw.Trim().Length == 0 || raw.StartsWith("#"))
            {
                return null;
            }

            string[] f = raw.Split('\t');
            if (f.Length < 2)
            {
                return null;
            }

            return new Supplier
            {
                Id = f[0].Trim(),
                Name = f[1].Trim(),
                Phone = f.Length > 2 ? f[2].Trim() : "",
                Note = f.Length > 3 ? f[3].Trim() : ""
            };
        }

        /// <summary>
        /// A receiving journal row: time, product id, product name, quantity, the product's current
        /// cost, supplier id and name (blank when sup is null), expiry, who, then the stamp columns
        /// from index 9. No lot columns are written.
        /// </summary>
        public static string ReceivingLine(DateTime time, Product p, decimal qty, Supplier sup, DateTime expiry, string who, Stamp st)
        {
            return Fmt.DateTime(time) + "\t" + p.Id + "\t" + Clean(p.Name) + "\t" + Fmt.Qty(qty) + "\t" +
                   Fmt.Money(p.Cost) + "\t" + (sup != null ? sup.Id : "") + "\t" + (sup != null ? Clean(sup.Name) : "") + "\t" +
                   Fmt.DateOrEmpty(expiry) + "\t" + Clean(who) + "\t" + st.Cols() + "\r\n";
        }

        /// <summary>
        /// Like the shorter overload, but the unit cost is passed in rather than read from the
        /// product.
        /// </summary>
        public static string ReceivingLine(DateTime time, Product p, decimal qty, decimal unitCost, Supplier sup, DateTime expiry, string who, Stamp st, string lotId, string lotRef, string poId)
        {
            string body = Fmt.DateTime(time) + "\t" + p.Id + "\t" + Clean(p.Name) + "\t" + Fmt.Qty(qty) + "\t" +
                          Fmt.Money(unitCost) + "\t" + (sup != null ? sup.Id : "") + "\t" + (sup != null ? Clean(sup.Name) : "") + "\t" +
                          Fmt.DateOrEmpty(expiry) + "\t" + Clean(who) + "\t" + st.Cols();
            // Lot id, lot ref and PO id go in as a trio whenever any one of them is non-blank, so
            // they always land at indexes 12, 13 and 14, where ParseReceivingLine reads them.
            if (!Fmt.IsBlank(lotId) || !Fmt.IsBlank(lotRef) || !Fmt.IsBlank(poId))
            {
                body = body + "\t" + Clean(lotId) + "\t" + Clean(lotRef) + "\t" + Clean(poId);
            }

            return body + "\r\n";
        }

        /// <summary>
        /// Needs at least five fields, through unit cost. Fields 1 to 8 are kept untrimmed, and
        /// only the lot columns are trimmed.
        /// </summary>
        public static Receiving ParseReceivingLine(string raw)
        {
            string[] f = raw.Split('\t');
            if (f.Length < 5)
            {
                return null;
            }

            Receiving r = new Receiving();
            // A time that does not match the exact pattern leaves r.Time as DateTime.MinValue,
            // because TryParseExact sets it on failure.
            DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out r.Time);
            r.ProductId = f[1];
            r.ProductName = f[2];
            r.Qty = Fmt.ParseQty(f[3], 0m);
            r.UnitCost = Fmt.ParseMoney(f[4], 0m);
            r.SupplierId = f.Length > 5 ? f[5] : "";
            r.SupplierName = f.Length > 6 ? f[6] : "";
            r.Expiry = f.Length > 7 ? Fmt.ParseDate(f[7]) : DateTime.MinValue;
            r.Cashier = f.Length > 8 ? f[8] : "";
            // The stamp starts at index 9 and the lot id is read at 12, so the reader expects the
            // stamp to occupy indexes 9 to 11.
            r.Stamp = Stamp.Read(f, 9);
            r.LotId = f.Length > 12 ? f[12].Trim() : "";
            r.LotRef = f.Length > 13 ? f[13].Trim() : "";
            r.PoId = f.Length > 14 ? f[14].Trim() : "";
            return r;
        }

        /// <summary>
        /// Shorthand with empty tender and link, which produces no trailing pair.
        /// </summary>
        public static string CreditLine(DateTime time, string type, Customer c, decimal amount, int receiptNo, string note, Stamp st)
        {
            return CreditLine(time, type, c, amount, receiptNo, note, st, "", "");
        }

        /// <summary>
        /// Credit row: time, type, customer id, name, amount, receipt number, note, then the stamp
        /// from index 7.
        /// </summary>
        public static string CreditLine(DateTime time, string type, Customer c, decimal amount, int receiptNo, string note, Stamp st, string tender, string link)
        {
            string body = Fmt.DateTime(time) + "\t" + type + "\t" + c.Id + "\t" + Clean(c.Name) + "\t" +
                   Fmt.Money(amount) + "\t" + receiptNo.ToString(Fmt.Inv) + "\t" + Clean(note) + "\t" + st.Cols();
            // Tender and link are appended as a pair when either is non-empty, placing them at
            // indexes 10 and 11 after the three stamp columns.
            if (!string.IsNullOrEmpty(tender) || !string.IsNullOrEmpty(link))
            {
                body = body + "\t" + Clean(tender) + "\t" + Clean(link);
            }

            return body + "\r\n";
        }

        /// <summary>
        /// Needs at least five fields, through amount. A missing or non-integer receipt column
        /// leaves ReceiptNo at its default.
        /// </summary>
        public static CreditEntry ParseCreditLine(string raw)
        {
            string[] f = raw.Split('\t');
            if (f.Length < 5)
            {
                return null;
            }

            CreditEntry e = new CreditEntry();
            DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out e.Time);
            e.Type = f[1];
            e.CustomerId = f[2];
            e.CustomerName = f[3];
            e.Amount = Fmt.ParseMoney(f[4], 0m);
            if (f.Length > 5)
            {
                int r;
                if (int.TryParse(f[5], out r))
                {
                    e.ReceiptNo = r;
                }
            }

            e.Note = f.Length > 6 ? f[6] : "";
            e.Stamp = Stamp.Read(f, 7);
            e.Tender = f.Length > 10 ? f[10].Trim() : "";
            e.Link = f.Length > 11 ? f[11].Trim() : "";
            return e;
        }

        /// <summary>
        /// A "CREDIT" entry is stored as type "PAYMENT" with an extra "credit" column after the
        /// stamp. For example, CREDIT for 50 ends "…\tPAYMENT\t…50…\t&lt;stamp&gt;\tcredit\r\n".
        /// Other types are written unchanged with no extra column.
        /// </summary>
        public static string PayableLine(DateTime time, string type, Supplier s, decimal amount, string note, string who, Stamp st)
        {
            bool credit = type == "CREDIT";
            return Fmt.DateTime(time) + "\t" + (credit ? "PAYMENT" : type) + "\t" + s.Id + "\t" + Clean(s.Name) + "\t" +
                   Fmt.Money(amount) + "\t" + Clean(note) + "\t" + Clean(who) + "\t" + st.Cols() + (credit ? "\tcredit" : "") + "\r\n";
        }

        /// <summary>
        /// Needs at least five fields, through amount. Note and cashier follow, and the stamp
        /// starts at index 7.
        /// </summary>
        public static PayableEntry ParsePayableLine(string raw)
        {
            string[] f = raw.Split('\t');
            if (f.Length < 5)
            {
                return null;
            }

            PayableEntry e = new PayableEntry();
            DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out e.Time);
            e.Type = f[1];
            e.SupplierId = f[2];
            e.SupplierName = f[3];
            e.Amount = Fmt.ParseMoney(f[4], 0m);
            e.Note = f.Length > 5 ? f[5] : "";
            e.Cashier = f.Length > 6 ? f[6] : "";
            e.Stamp = Stamp.Read(f, 7);
            // Reverses PayableLine's encoding: a PAYMENT whose index 10 holds "credit" becomes
            // CREDIT again.
            if (e.Type == "PAYMENT" && f.Length > 10 && f[10].Trim() == "credit")
            {
                e.Type = "CREDIT";
            }

            return e;
        }

        /// <summary>
        /// Expense row: time, category, amount, note, who, then the stamp from index 5.
        /// </summary>
        public static string ExpenseLine(DateTime time, string category, decimal amount, string note, string who, Stamp st)
        {
            return Fmt.DateTime(time) + "\t" + Clean(category) + "\t" + Fmt.Money(amount) + "\t" +
                   Clean(note) + "\t" + Clean(who) + "\t" + st.Cols() + "\r\n";
        }

        /// <summary>
        /// Needs time, category and amount. The stamp is read from index 5.
        /// </summary>
        public static Expense ParseExpenseLine(string raw)
        {
            string[] f = raw.Split('\t');
            if (f.Length < 3)
            {
                return null;
            }

            Expense e = new Expense();
            DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out e.Time);
            e.Category = f[1];
            e.Amount = Fmt.ParseMoney(f[2], 0m);
            e.Note = f.Length > 3 ? f[3] : "";
            e.Cashier = f.Length > 4 ? f[4] : "";
            e.Stamp = Stamp.Read(f, 5);
            return e;
        }

        /// <summary>
        /// Shift row: time, type, cashier, amount, note, expected amount, then the stamp from index
        /// 6.
        /// </summary>
        public static string ShiftLine(DateTime time, string type, string cashier, decimal amount, string note, decimal expected, Stamp st)
        {
            return Fmt.DateTime(time) + "\t" + type + "\t" + Clean(cashier) + "\t" + Fmt.Money(amount) +
                   "\t" + Clean(note) + "\t" + Fmt.Money(expected) + "\t" + st.Cols() + "\r\n";
        }

        /// <summary>
        /// Adds a staff entry to a shift row. A blank entry returns the plain row unchanged.
        /// </summary>
        public static string ShiftLine(DateTime time, string type, string cashier, decimal amount, string note, decimal expected, Stamp st, string staffEntry)
        {
            string base_ = ShiftLine(time, type, cashier, amount, note, expected, st);
            if (Fmt.IsBlank(staffEntry))
            {
                return base_;
            }

            // The plain row's last two characters are its "\r\n", so cutting them lets the marked
            // staff entry become one more column. With the stamp at indexes 6 to 8, it lands at
            // index 9, where StaffEntryOf looks.
            return base_.Substring(0, base_.Length - 2) + "\t" + StaffTag + Clean(staffEntry) + "\r\n";
        }

        /// <summary>
        /// Takes a row that is already split. It returns the text after "stf:" in column 9, so
        /// "stf:x" gives "x". It returns "" when the row has fewer than ten fields or the column
        /// lacks the mark.
        /// </summary>
        public static string StaffEntryOf(string[] row)
        {
            if (row == null || row.Length < 10)
            {
                return "";
            }

            string c = row[9].Trim();
            return c.StartsWith(StaffTag, StringComparison.Ordinal) ? c.Substring(StaffTag.Length) : "";
        }

        /// <summary>
        /// Writes one row per sale line. Each row repeats the sale-level fields, so ParseSaleRow
        /// can rebuild the sale from whichever row comes first. Indexes 0 to 28 are fixed, the
        /// stamp starts at 29, and optional groups follow up to index 49.
        /// </summary>
        public static string SaleTsv(Sale s)
        {
            StringBuilder sb = new StringBuilder();
            decimal total = s.Total;
            bool lotsUsed = false;
            bool expiredLotUsed = false;
            // Line flags are gathered over all lines first, so every row of the sale gets the same
            // lot and label groups. An expired lot also counts as a lot in use.
            foreach (SaleLine flagged in s.Lines)
            {
                if (flagged.ExpiredLot)
                {
                    lotsUsed = expiredLotUsed = true;
                }
            }

            foreach (SaleLine flagged in s.Lines)
            {
                if (!Fmt.IsBlank(flagged.Lot))
                {
                    lotsUsed = true;
                }
            }

            bool usesLabels = false;
            foreach (SaleLine flagged in s.Lines)
            {
                if (flagged.Label != 0m)
                {
                    usesLabels = true;
                }
            }

            bool hasPartAdjust = s.PartAdjust != 0m;
            string payCol = SalePayments.ToColumn(s);
            string orderCol = DeliveryWire.ToColumn(s);
            string sellerCol = SellerWire.ToColumn(s);
            bool hasSeller = sellerCol.Length > 0;
            // The flags cascade so that a later group always forces every earlier group to be
            // written, blank where unused, keeping each column at its index. Seller forces order,
            // order forces pay, and pay forces the fixed block. For example, a sale with only a
            // seller still writes indexes 32 to 48, mostly empty, before the seller at 49.
            bool hasOrder = orderCol.Length > 0 || hasSeller;
            bool hasPay = payCol.Length > 0 || hasOrder;
            bool hasFixed = s.HasFixedCharges || usesLabels || hasPartAdjust || hasPay;
            foreach (SaleLine l in s.Lines)
            {
                sb.Append(s.ReceiptNo.ToString(Fmt.Inv)).Append('\t').Append(Fmt.DateTime(s.Time)).Append('\t').Append(s.Kind).Append('\t')
                  .Append(l.ProductId).Append('\t').Append(Clean(l.Name)).Append('\t').Append(Clean(l.Category)).Append('\t')
                  .Append(Fmt.Qty(l.Qty)).Append('\t').Append(Fmt.Money(l.Price)).Append('\t').Append(Fmt.Money(l.Total)).Append('\t')
                  .Append(Fmt.Money(total)).Append('\t').Append(Fmt.Money(s.Paid)).Append('\t').Append(Fmt.Money(l.Cost)).Append('\t')
                  .Append(s.Tender).Append('\t').Append(Clean(s.CustomerName)).Append('\t').Append(Clean(s.Cashier)).Append('\t')
                  .Append(s.CustomerId).Append('\t').Append(Fmt.Money(l.Discount)).Append('\t').Append(Fmt.Money(s.Discount)).Append('\t')
                  .Append(s.RefNo.ToString(Fmt.Inv)).Append('\t')
                  .Append(Fmt.Money(s.PaidCash)).Append('\t').Append(Fmt.Money(s.PaidCard)).Append('\t')
                  .Append(Fmt.Money(s.VatPercent)).Append('\t')
                  .Append(Clean(l.Modifiers)).Append('\t')
                  .Append(Clean(s.Table)).Append('\t')
                  .Append(Clean(l.Unit)).Append('\t')
                  .Append(Fmt.Money(s.ServicePercent)).Append('\t')
                  .Append(s.VatAdded ? "1" : "0").Append('\t')
                  .Append(Clean(s.Till)).Append('\t')
                  .Append(s.PriceLevel).Append('\t')
                  .Append(s.Stamp.Cols());
                // hasPromo also looks at the current line's promo. When the sale has no promotion
                // hits and nothing else forces the groups, only rows whose own line has a promo
                // carry the points and promo groups. ParseSaleRow copes because it reads each row
                // by its own length.
                bool hasPromo = s.Promos.Count > 0 || !Fmt.IsBlank(l.Promo);
                bool isSplit = s.PartOf > 0 || !Fmt.IsBlank(s.SplitFrom);
                // Points group at indexes 32 to 35: points paid, redeemed, earned, balance.
                if (s.HasPoints || s.PointsBalance != 0L || hasPromo || isSplit || lotsUsed || hasFixed)
                {
                    sb.Append('\t')
                      .Append(Fmt.Money(s.PointsPaid)).Append('\t')
                      .Append(s.PointsRedeemed.ToString(Fmt.Inv)).Append('\t')
                      .Append(s.PointsEarned.ToString(Fmt.Inv)).Append('\t')
                      .Append(s.PointsBalance.ToString(Fmt.Inv));
                }

                if (hasPromo || isSplit || lotsUsed || hasFixed)
                {
                    // Index 36 holds the line's promo. Index 37 holds the sale's promotion hits,
                    // and only when a promotion applies.
                    sb.Append('\t').Append(Clean(l.Promo)).Append('\t').Append(hasPromo ? Clean(Promotions.HitsColumn(s)) : "");
                }

                // Split fields go at indexes 38 to 40. When later groups need writing but the sale
                // is not split, three empty columns keep the lot column at 41.
                if (isSplit)
                {
                    sb.Append('\t').Append(s.PartNo.ToString(Fmt.Inv)).Append('\t').Append(s.PartOf.ToString(Fmt.Inv)).Append('\t').Append(Clean(s.SplitFrom));
                }
                else if (lotsUsed || hasFixed)
                {
                    sb.Append("\t\t\t");
                }

                if (lotsUsed || hasFixed)
                {
                    // Index 41: this line's lot.
                    sb.Append('\t').Append(Clean(l.Lot));
                }

                if (expiredLotUsed || hasFixed)
                {
                    // Index 42: "1" for a line taken from an expired lot, otherwise blank.
                    sb.Append('\t').Append(l.ExpiredLot ? "1" : "");
                }

                if (hasFixed)
                {
                    // Indexes 43 and 44: fixed service and VAT charges, left blank when unset, so
                    // an unset charge reads back as unset rather than zero.
                    sb.Append('\t').Append(s.ServiceFixed.HasValue ? Fmt.Money(s.ServiceFixed.Value) : "")
                      .Append('\t').Append(s.VatFixed.HasValue ? Fmt.Money(s.VatFixed.Value) : "");
                }

                if (usesLabels || hasPartAdjust || hasPay)
                {
                    // Index 45: the line's label amount, blank when zero.
                    sb.Append('\t').Append(l.Label != 0m ? Fmt.Money(l.Label) : "");
                }

                if (hasPartAdjust || hasPay)
                {
                    // Index 46: the sale's part adjustment, blank when zero.
                    sb.Append('\t').Append(hasPartAdjust ? Fmt.Money(s.PartAdjust) : "");
                }

                if (hasPay)
                {
                    // Indexes 47, 48 and 49 hold the payment, delivery order and seller columns,
                    // each produced by its own wire helper.
                    sb.Append('\t').Append(payCol);
                }

                if (hasOrder)
                {
                    sb.Append('\t').Append(orderCol);
                }

                if (hasSeller)
                {
                    sb.Append('\t').Append(sellerCol);
                }

                sb.Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits text into rows after dropping CR, skips blank rows, and merges rows into sales
        /// through one shared key map. Sales are returned in the order each one first appears.
        /// </summary>
        public static List<Sale> ParseSaleTsv(string text)
        {
            List<Sale> result = new List<Sale>();
            Dictionary<string, Sale> byKey = new Dictionary<string, Sale>();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                if (raw.Trim().Length == 0)
                {
                    continue;
                }

                ParseSaleRow(raw, byKey, result);
            }

            return result;
        }

        /// <summary>
        /// Adds one row to a sale, creating the sale on its first row. Because byKey and result
        /// come from the caller, rows passed in separate calls still merge into the same sale. Rows
        /// with fewer than 11 fields, through paid, are ignored.
        /// </summary>
        public static void ParseSaleRow(string raw, Dictionary<string, Sale> byKey, List<Sale> result)
        {
            string[] f = raw.Split('\t');
            if (f.Length < 11)
            {
                return;
            }

            // Rows are grouped by receipt number and kind; receipt 17 of kind K gives "17|K". When
            // stamp indexes 29 and 30 are both non-blank they join the key, so rows sharing a
            // receipt and kind but with different stamps become separate sales.
            string key = f[0] + "|" + f[2];
            if (f.Length > 30 && f[29].Trim().Length > 0 && f[30].Trim().Length > 0)
            {
                key = key + "|" + f[29].Trim() + "|" + f[30].Trim();
            }

            Sale sale;
            // Sale-level fields are taken only from the first row of a key; later rows only add
            // lines.
            if (!byKey.TryGetValue(key, out sale))
            {
                sale = new Sale();
                int receiptNo;
                int.TryParse(f[0], out receiptNo);
                sale.ReceiptNo = receiptNo;
                DateTime.TryParseExact(f[1], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out sale.Time);
                sale.Kind = f[2];
                sale.Paid = Fmt.ParseMoney(f[10], 0m);
                // A missing tender column means "CASH".
                sale.Tender = f.Length > 12 ? f[12] : "CASH";
                sale.CustomerName = f.Length > 13 ? f[13] : "";
                sale.Cashier = f.Length > 14 ? f[14] : "";
                sale.CustomerId = f.Length > 15 ? f[15] : "";
                sale.Discount = f.Length > 17 ? Fmt.ParseMoney(f[17], 0m) : 0m;
                int refNo;
                if (f.Length > 18 && int.TryParse(f[18], out refNo))
                {
                    sale.RefNo = refNo;
                }

                sale.PaidCash = f.Length > 19 ? Fmt.ParseMoney(f[19], 0m) : 0m;
                sale.PaidCard = f.Length > 20 ? Fmt.ParseMoney(f[20], 0m) : 0m;
                sale.VatPercent = f.Length > 21 ? Fmt.ParseMoney(f[21], 0m) : 0m;
                sale.Table = f.Length > 23 ? f[23] : "";
                sale.ServicePercent = f.Length > 25 ? Fmt.ParseMoney(f[25], 0m) : 0m;
                sale.VatAdded = f.Length > 26 && f[26].Trim() == "1";
                sale.Till = f.Length > 27 ? f[27].Trim() : "";
                sale.PriceLevel = f.Length > 28 ? f[28].Trim() : "";
                sale.Stamp = Stamp.Read(f, 29);
                // Points are read only when all four columns, through index 35, are present.
                if (f.Length > 35)
                {
                    sale.PointsPaid = Fmt.ParseMoney(f[32], 0m);
                    long ps;
                    // AllowLeadingSign lets negative point values parse. A value that does not
                    // parse leaves the field at its default.
                    if (long.TryParse(f[33].Trim(), NumberStyles.AllowLeadingSign, Fmt.Inv, out ps))
                    {
                        sale.PointsRedeemed = ps;
                    }

                    if (long.TryParse(f[34].Trim(), NumberStyles.AllowLeadingSign, Fmt.Inv, out ps))
                    {
                        sale.PointsEarned = ps;
                    }

                    if (long.TryParse(f[35].Trim(), NumberStyles.AllowLeadingSign, Fmt.Inv, out ps))
                    {
                        sale.PointsBalance = ps;
                    }
                }

                if (f.Length > 37 && !Fmt.IsBlank(f[37]))
                {
                    sale.Promos = Promotions.HitsFromColumn(f[37]);
                }

                // Split fields are read only when index 40 exists. A part number or count that
                // does not parse is left at its default.
                if (f.Length > 40)
                {
                    int part;
                    if (int.TryParse(f[38].Trim(), out part))
                    {
                        sale.PartNo = part;
                    }

                    if (int.TryParse(f[39].Trim(), out part))
                    {
                        sale.PartOf = part;
                    }

                    sale.SplitFrom = f[40];
                }

                // Fixed charges need index 44 to exist. A blank column leaves its charge unset,
                // matching how SaleTsv writes an unset value.
                if (f.Length > 44)
                {
                    if (!Fmt.IsBlank(f[43]))
                    {
                        sale.ServiceFixed = Fmt.ParseMoney(f[43], 0m);
                    }

                    if (!Fmt.IsBlank(f[44]))
                    {
                        sale.VatFixed = Fmt.ParseMoney(f[44], 0m);
                    }
                }

                if (f.Length > 46 && !Fmt.IsBlank(f[46]))
                {
                    sale.PartAdjust = Fmt.ParseMoney(f[46], 0m);
                }

                if (f.Length > 47 && !Fmt.IsBlank(f[47]))
                {
                    sale.Pay = SalePayments.FromColumn(f[47]);
                }

                if (f.Length > 48 && !Fmt.IsBlank(f[48]))
                {
                    sale.Order = DeliveryWire.FromColumn(f[48]);
                }

                if (f.Length > 49 && !Fmt.IsBlank(f[49]))
                {
                    SellerWire.Apply(sale, f[49]);
                }

                byKey[key] = sale;
                result.Add(sale);
            }

            // Every row, including the first, adds one line built from the line-level columns.
            SaleLine line = new SaleLine();
            line.ProductId = f[3];
            line.Name = f[4];
            line.Category = f[5];
            line.Qty = Fmt.ParseQty(f[6], 0m);
            line.Price = Fmt.ParseMoney(f[7], 0m);
            line.Cost = f.Length > 11 ? Fmt.ParseMoney(f[11], 0m) : 0m;
            line.Discount = f.Length > 16 ? Fmt.ParseMoney(f[16], 0m) : 0m;
            line.Modifiers = f.Length > 22 ? f[22] : "";
            line.Unit = f.Length > 24 ? f[24] : "";
            line.Promo = f.Length > 36 ? f[36].Trim() : "";
            line.Lot = f.Length > 41 ? f[41].Trim() : "";
            // A line is marked as from an expired lot only by an exact "1".
            line.ExpiredLot = f.Length > 42 && f[42].Trim() == "1";
            if (f.Length > 45 && !Fmt.IsBlank(f[45]))
            {
                line.Label = Fmt.ParseMoney(f[45], 0m);
            }

            sale.Lines.Add(line);
        }

        /// <summary>
        /// Writes a held order as keyword-led lines. NO, TIME, TABLE, CASHIER, CLIENT and DISCOUNT
        /// are always written; the other headers appear only when set. PLAN puts all part amounts
        /// on one line, and PART and LINE repeat once per payment and per item.
        /// </summary>
        public static string HeldText(HeldOrder h)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("NO\t").Append(h.No.ToString(Fmt.Inv)).Append("\r\n");
            sb.Append("TIME\t").Append(Fmt.DateTime(h.Time)).Append("\r\n");
            sb.Append("TABLE\t").Append(Clean(h.Table)).Append("\r\n");
            sb.Append("CASHIER\t").Append(Clean(h.Cashier)).Append("\r\n");
            sb.Append("CLIENT\t").Append(h.CustomerId).Append('\t').Append(Clean(h.CustomerName)).Append("\r\n");
            sb.Append("DISCOUNT\t").Append(Fmt.Money(h.Discount)).Append("\r\n");
            if (h.TicketNo > 0)
            {
                sb.Append("TICKET\t").Append(h.TicketNo.ToString(Fmt.Inv)).Append("\r\n");
            }

            if (!Fmt.IsBlank(h.SplitFrom))
            {
                sb.Append("FROM\t").Append(Clean(h.SplitFrom)).Append("\r\n");
            }

            if (h.PartOf > 0)
            {
                sb.Append("PARTS\t").Append(h.PartOf.ToString(Fmt.Inv)).Append("\r\n");
            }

            if (h.PartPlan.Count > 0)
            {
                sb.Append("PLAN");
                foreach (decimal p in h.PartPlan)
                {
                    sb.Append('\t').Append(Fmt.Money(p));
                }

                sb.Append("\r\n");
            }

            if (!Fmt.IsBlank(h.Seller))
            {
                sb.Append("SELLER\t").Append(Clean(h.Seller)).Append('\t').Append(Clean(h.SellerName)).Append("\r\n");
            }

            if (h.Order != null)
            {
                // The order's JSON is cleaned onto one line. ParseHeld hands it to
                // DeliveryWire.FromColumn, the same reader used for sale column 48.
                sb.Append("ORDER\t").Append(Clean(JsonText.Write(h.Order.ToJson()))).Append("\r\n");
            }

            if (h.PartsTotal != 0m)
            {
                sb.Append("PTOTAL\t").Append(Fmt.Money(h.PartsTotal)).Append("\r\n");
            }

            if (h.Guests > 0)
            {
                sb.Append("GUESTS\t").Append(h.Guests.ToString(Fmt.Inv)).Append("\r\n");
            }

            if (!Fmt.IsBlank(h.KitchenNote))
            {
                sb.Append("NOTE\t").Append(Clean(h.KitchenNote)).Append("\r\n");
            }

            foreach (HeldPart hp in h.Parts)
            {
                sb.Append("PART\t").Append(Fmt.Money(hp.Amount)).Append('\t').Append(hp.Tender).Append('\t')
                  .Append(Fmt.DateTime(hp.Time)).Append('\t').Append(Clean(hp.Cashier)).Append("\r\n");
            }

            foreach (SaleLine l in h.Lines)
            {
                // A LINE row has eleven fields after the keyword, plus the label when it is
                // non-zero.
                sb.Append("LINE\t").Append(l.ProductId).Append('\t').Append(Clean(l.Name)).Append('\t')
                  .Append(Clean(l.Category)).Append('\t').Append(Fmt.Qty(l.Qty)).Append('\t')
                  .Append(Fmt.Money(l.Price)).Append('\t').Append(Fmt.Money(l.Cost)).Append('\t').Append(l.Cook ? "1" : "0").Append('\t')
                  .Append(Fmt.Money(l.Discount)).Append('\t').Append(Clean(l.Modifiers)).Append('\t')
                  .Append(Clean(l.Unit)).Append(l.Label != 0m ? "\t" + Fmt.Money(l.Label) : "").Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads keyword-led lines in any order and ignores unknown keywords and lines with fewer
        /// than two fields. A repeated scalar keyword keeps its last value, while PLAN, PART and
        /// LINE add to their lists.
        /// </summary>
        public static HeldOrder ParseHeld(IEnumerable<string> lines)
        {
            HeldOrder h = new HeldOrder();
            foreach (string raw in lines)
            {
                string[] f = raw.Split('\t');
                if (f.Length < 2)
                {
                    continue;
                }

                switch (f[0])
                {
                    case "NO":
                        int no;
                        if (int.TryParse(f[1], out no))
                        {
                            h.No = no;
                        }
                        break;
                    case "TIME":
                        DateTime.TryParseExact(f[1], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out h.Time);
                        break;
                    case "TABLE":
                        h.Table = f[1];
                        break;
                    case "CASHIER":
                        h.Cashier = f[1];
                        break;
                    case "CLIENT":
                        h.CustomerId = f[1];
                        h.CustomerName = f.Length > 2 ? f[2] : "";
                        break;
                    case "TICKET":
                        int ticketNo;
                        if (int.TryParse(f[1], out ticketNo))
                        {
                            h.TicketNo = ticketNo;
                        }
                        break;
                    case "FROM":
                        h.SplitFrom = f[1];
                        break;
                    case "PARTS":
                        int parts;
                        if (int.TryParse(f[1], out parts))
                        {
                            h.PartOf = parts;
                        }
                        break;
                    case "PLAN":
                        for (int pi = 1; pi < f.Length; pi++)
                        {
                            h.PartPlan.Add(Fmt.ParseMoney(f[pi], 0m));
                        }
                        break;
                    case "PTOTAL":
                        h.PartsTotal = Fmt.ParseMoney(f[1], 0m);
                        break;
                    case "ORDER":
                        h.Order = DeliveryWire.FromColumn(f[1]);
                        break;
                    case "SELLER":
                        h.Seller = f[1].Trim();
                        h.SellerName = f.Length > 2 ? f[2].Trim() : "";
                        break;
                    case "GUESTS":
                        int guests;
                        if (int.TryParse(f[1], out guests))
                        {
                            // Negative guest counts are clamped to zero.
                            h.Guests = guests < 0 ? 0 : guests;
                        }
                        break;
                    case "NOTE":
                        h.KitchenNote = f[1];
                        break;
                    case "PART":
                        HeldPart hp = new HeldPart();
                        hp.Amount = Fmt.ParseMoney(f[1], 0m);
                        // A PART with no tender column means "CASH". A missing or unparsable time
                        // leaves the part's time at its default.
                        hp.Tender = f.Length > 2 ? f[2] : "CASH";
                        if (f.Length > 3)
                        {
                            DateTime.TryParseExact(f[3], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out hp.Time);
                        }

                        hp.Cashier = f.Length > 4 ? f[4] : "";
                        h.Parts.Add(hp);
                        break;
                    case "DISCOUNT":
                        h.Discount = Fmt.ParseMoney(f[1], 0m);
                        break;
                    case "LINE":
                        // A LINE needs at least id, name, category, quantity, price and cost,
                        // seven fields with the keyword. Shorter ones are dropped.
                        if (f.Length >= 7)
                        {
                            SaleLine l = new SaleLine();
                            l.ProductId = f[1];
                            l.Name = f[2];
                            l.Category = f[3];
                            l.Qty = Fmt.ParseQty(f[4], 0m);
                            l.Price = Fmt.ParseMoney(f[5], 0m);
                            l.Cost = Fmt.ParseMoney(f[6], 0m);
                            // Cook is on only when the column exists and is not "0", so a line
                            // from an older, shorter row loads as not for cooking.
                            l.Cook = f.Length > 7 && f[7] != "0";
                            l.Discount = f.Length > 8 ? Fmt.ParseMoney(f[8], 0m) : 0m;
                            l.Modifiers = f.Length > 9 ? f[9] : "";
                            l.Unit = f.Length > 10 ? f[10] : "";
                            if (f.Length > 11 && !Fmt.IsBlank(f[11]))
                            {
                                l.Label = Fmt.ParseMoney(f[11], 0m);
                            }

                            h.Lines.Add(l);
                        }
                        break;
                }
            }

            return h;
        }

        /// <summary>
        /// Writes a kitchen order as keyword-led lines. ORDER, TIME, CASHIER, STATUS and STIME are
        /// always written. The other headers appear only when set, then one ITEM line per entry of
        /// quantity, text and cook flag.
        /// </summary>
        public static string SerializeOrder(KitchenOrder o)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ORDER\t").Append(o.OrderNo.ToString(Fmt.Inv)).Append("\r\n");
            sb.Append("TIME\t").Append(Fmt.DateTime(o.Time)).Append("\r\n");
            sb.Append("CASHIER\t").Append(Clean(o.Cashier)).Append("\r\n");
            sb.Append("STATUS\t").Append(o.Status).Append("\r\n");
            sb.Append("STIME\t").Append(Fmt.DateTime(o.StatusTime)).Append("\r\n");
            if (!Fmt.IsBlank(o.Table))
            {
                sb.Append("TABLE\t").Append(Clean(o.Table)).Append("\r\n");
            }

            if (o.Paused)
            {
                sb.Append("PAUSED\t1\r\n");
            }

            if (o.Guests > 0)
            {
                sb.Append("GUESTS\t").Append(o.Guests.ToString(Fmt.Inv)).Append("\r\n");
            }

            if (!Fmt.IsBlank(o.Note))
            {
                sb.Append("NOTE\t").Append(Clean(o.Note)).Append("\r\n");
            }

            if (!Fmt.IsBlank(o.Key))
            {
                sb.Append("KEY\t").Append(Clean(o.Key)).Append("\r\n");
            }

            foreach (string[] item in o.Lines)
            {
                // Only the text entry is cleaned. An item with two entries gets the cook flag "1".
                sb.Append("ITEM\t").Append(item[0]).Append('\t').Append(Clean(item[1])).Append('\t')
                  .Append(item.Length > 2 ? item[2] : "1").Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Status starts as "NEW" and stays so unless a STATUS line appears. Lines with fewer than
        /// two fields and unknown keywords are ignored, and guests are not clamped here.
        /// </summary>
        public static KitchenOrder ParseOrder(IEnumerable<string> lines)
        {
            KitchenOrder o = new KitchenOrder();
            o.Status = "NEW";
            foreach (string raw in lines)
            {
                string[] f = raw.Split('\t');
                if (f.Length < 2)
                {
                    continue;
                }

                switch (f[0])
                {
                    case "ORDER":
                        int no;
                        if (int.TryParse(f[1], out no))
                        {
                            o.OrderNo = no;
                        }
                        break;
                    case "TIME":
                        DateTime.TryParseExact(f[1], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out o.Time);
                        break;
                    case "CASHIER":
                        o.Cashier = f[1];
                        break;
                    case "STATUS":
                        o.Status = f[1];
                        break;
                    case "TABLE":
                        o.Table = f[1];
                        break;
                    case "GUESTS":
                        int guests;
                        if (int.TryParse(f[1], out guests))
                        {
                            o.Guests = guests;
                        }
                        break;
                    case "NOTE":
                        o.Note = f[1];
                        break;
                    case "PAUSED":
                        o.Paused = f[1] == "1";
                        break;
                    case "KEY":
                        o.Key = f[1];
                        break;
                    case "STIME":
                        DateTime.TryParseExact(f[1], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out o.StatusTime);
                        break;
                    case "ITEM":
                        if (f.Length >= 3)
                        {
                            // An ITEM needs quantity and text. A missing cook flag defaults to
                            // "1".
                            o.Lines.Add(new string[] { f[1], f[2], f.Length > 3 ? f[3] : "1" });
                        }
                        break;
                }
            }

            return o;
        }

        /// <summary>
        /// Builds a kitchen ticket from a sale, using the sale's receipt number as the order
        /// number. Lines with zero or negative quantity are left out. The result is null unless at
        /// least one remaining line is for cooking, and once a ticket exists its non-cooking lines
        /// are still listed. For example, one cooked line plus one drink gives two items, while the
        /// drink alone gives null.
        /// </summary>
        public static KitchenOrder OrderOf(Sale s, DateTime statusTime)
        {
            KitchenOrder order = new KitchenOrder();
            order.OrderNo = s.ReceiptNo;
            order.Time = s.Time;
            order.Cashier = s.Cashier;
            order.Status = "NEW";
            order.StatusTime = statusTime;
            bool any = false;
            order.Table = s.Table;
            order.Guests = s.Guests;
            // A null kitchen note becomes "".
            order.Note = s.KitchenNote ?? "";
            foreach (SaleLine l in s.Lines)
            {
                if (l.Qty > 0m)
                {
                    order.Lines.Add(new string[] { Fmt.Qty(l.Qty), l.DisplayFor(L.IsRtl), l.Cook ? "1" : "0" });
                    if (l.Cook)
                    {
                        any = true;
                    }
                }
            }

            return any ? order : null;
        }
    }
}
