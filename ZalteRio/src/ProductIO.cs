/*
 * Moves the item list to and from a delimited text table so it can be edited in a spreadsheet.
 * Export orders items with each parent followed by its variants, trims the columns to those in
 * use, and quotes cells for the user's list separator. Import goes through ParseCsv, then Build,
 * then Apply. Build maps headers to keys through the alias table and previews adds, updates and
 * skips against a working copy of the list; Apply writes parents, then variants, then recipes into
 * Host.Data and saves. Matching is by id, then barcode, then parent plus variant, then name, all
 * compared after Norm.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The item list as a flat table: export it, fix it in a spreadsheet, bring it
    /// back. Rows are matched to existing items by id, barcode, variant or name.
    /// </summary>
    public static class ProductIO
    {
        /// <summary>
        /// Canonical attribute keys. Position matters: index i names the i-th exported cell, the
        /// i-th Arabic header and the i-th alias row in BuildAliases, so all four must keep the
        /// same order. There are 27 keys.
        /// </summary>
        public static readonly string[] Keys = new string[]
        {
            "id", "category", "name", "price", "cost", "barcode", "stock", "par",
            "unit", "byweight", "expiry", "saleprice", "description", "active", "cook",
            "modifiers", "image", "parent", "variant", "etacode", "price2", "altname",
            "recipe", "recipemods", "ingredient", "unitsperpack", "packbarcode"
        };

        /// <summary>
        /// 22 is the count of keys from id through altname, which is the shortest export.
        /// </summary>
        public const int BaseColumns = 22;      // the pre-alias layout

        /// <summary>
        /// Header text used instead of Keys when exporting in Arabic. It must stay aligned
        /// one-to-one with Keys, because Take cuts both lists to the same column count.
        /// </summary>
        static readonly string[] ArabicHeaders = new string[]
        {
            "الكود", "القسم", "الاسم", "السعر", "التكلفة", "الباركود", "المخزون", "الحد الكامل",
            "الوحدة", "بالوزن", "انتهاء الصلاحية", "سعر العرض", "الوصف", "ظاهر", "يُطبخ",
            "الإضافات", "الصورة", "الصنف الأصلي", "المتغير", "كود الضرائب", "سعر الجملة",
            "الاسم البديل", "الوصفة", "تغييرات الإضافات", "مكوّن", "القطع في العبوة", "باركود الكرتونة"
        };

        // Every spelling a product attribute is plausibly written under, compared
        // after HeaderNorm. A header not found here is listed as unknown and its
        // column is not read.
        static readonly Dictionary<string, string> Aliases = BuildAliases();

        /// <summary>
        /// Row i of the table lists spellings for Keys[i]. Each spelling is passed through
        /// HeaderNorm before it is stored, so table entries and file headers are folded the same
        /// way. Assignment is used, so a spelling that appears in two rows maps to the later row's
        /// key. This runs from a static initializer; it can read Keys because Keys is declared
        /// earlier in the class.
        /// </summary>
        static Dictionary<string, string> BuildAliases()
        {
            var m = new Dictionary<string, string>();
            string[][] rows = new string[][] {
                new string[] { "id", "code", "sku", "الكود", "كود", "رقم", "رقمالصنف", "كودالصنف" },
                new string[] { "category", "cat", "group", "القسم", "الفئة", "التصنيف", "المجموعة", "categoryname", "اسمالقسم" },
                new string[] { "name", "product", "item", "الاسم", "الصنف", "اسمالصنف", "المنتج", "اسم", "اسمالمنتج", "productname", "itemname" },
                new string[] { "price", "sellprice", "السعر", "سعرالبيع", "البيع", "سعر", "sellingprice", "retailprice", "unitprice", "سعرالمستهلك", "سعرالقطاعي" },
                new string[] { "cost", "buyprice", "purchase", "التكلفة", "سعرالشراء", "الشراء", "costprice", "purchaseprice", "سعرالتكلفة" },
                new string[] { "barcode", "ean", "upc", "الباركود", "باركود", "barcodeno", "barcodenumber", "رقمالباركود" },
                new string[] { "stock", "qty", "quantity", "onhand", "المخزون", "الكمية", "الرصيد", "كمية", "qtyonhand", "stockqty", "الكميةالمتاحة" },
                new string[] { "par", "full", "fullstock", "max", "الحدالكامل", "الحدالأقصى", "المخزونالكامل", "الحد" },
                new string[] { "unit", "الوحدة", "وحدة" },
                new string[] { "byweight", "weight", "weighed", "بالوزن", "وزن" },
                new string[] { "expiry", "expires", "expirydate", "bestbefore", "الصلاحية", "انتهاءالصلاحية", "تاريخالصلاحية" },
                new string[] { "saleprice", "sale", "promo", "offer", "سعرالعرض", "سعرالتخفيض", "العرض", "التخفيض" },
                new string[] { "description", "desc", "note", "notes", "الوصف", "ملاحظات", "ملاحظة" },
                new string[] { "active", "visible", "shown", "enabled", "ظاهر", "نشط", "مفعل", "فعال" },
                new string[] { "cook", "kitchen", "prepared", "يطبخ", "يُطبخ", "مطبخ", "تحضير" },
                new string[] { "modifiers", "options", "الإضافات", "الاضافات", "الأحجاموالإضافات" },
                new string[] { "image", "picture", "photo", "الصورة", "صورة" },
                new string[] { "parent", "master", "parentid", "الصنفالأصلي", "الأصل", "المنتجالأصلي", "الاصل" },
                new string[] { "variant", "option", "المتغير", "الصنفالفرعي", "الفرعي", "متغير" },
                new string[] { "etacode", "eta", "gs1", "egs", "taxcode", "كودالضرائب", "كودeta", "كودالمصلحة" },
                new string[] { "price2", "wholesale", "wholesaleprice", "سعرالجملة", "الجملة", "جملة" },
                new string[] { "altname", "alternativename", "alternative", "othername", "secondname", "name2", "alt", "nameen",
                                "englishname", "namear", "arabicname", "الاسمالبديل", "اسمبديل", "الاسمالثاني", "الاسمالاخر",
                                "الاسمبلغهاخري", "الاسمالانجليزي", "الاسمبالانجليزي", "الاسمالعربي", "الاسمبالعربي",
                                "दूसरानाम", "वैकल्पिकनाम", "अन्यनाम", "दूसरीभाषामेंनाम",
                                "دوسرانام", "متبادلنام", "دوسریزبانمیںنام" },
                new string[] { "recipe", "ingredients", "recipeingredients", "الوصفة", "وصفة", "المكونات", "مكونات", "रेसिपी", "सामग्री", "ترکیب", "اجزا" },
                new string[] { "recipemods", "recipemodifiers", "recipedeltas", "optiondeltas", "تغييراتالاضافات", "تغييراتالوصفة", "الوصفةبالاضافات" },
                new string[] { "ingredient", "isingredient", "rawmaterial", "مكون", "مكوّن", "مادةخام", "خامة", "सामग्रीहै", "جز" },
                new string[] { "unitsperpack", "piecesperpack", "packsize", "perpack", "unitspercarton", "cartonsize",
                                "القطعفيالعبوة", "عددالقطعفيالعبوة", "حجمالعبوة", "القطعفيالكرتونة", "عددالقطعفيالكرتونة", "حجمالكرتونة", "عددالعبوة" },
                new string[] { "packbarcode", "cartonbarcode", "casebarcode", "outerbarcode", "باركودالكرتونة", "باركودالعبوة" }
            };
            // Indexing Keys by row number is why the rows must follow the Keys order exactly.
            for (int i = 0; i < rows.Length; i++)
                foreach (string h in rows[i]) m[HeaderNorm(h)] = Keys[i];
            return m;
        }

        /// <summary>
        /// One data line of an imported file, holding its cells under canonical keys. Line is the
        /// 1-based line in the file and is used in error messages.
        /// </summary>
        public class Row
        {
            public int Line;
            public Dictionary<string, string> Cells = new Dictionary<string, string>();
            /// <summary>
            /// Returns null when the file had no column for the key.
            /// </summary>
            public string Get(string key) { string v; return Cells.TryGetValue(key, out v) ? v : null; }
            /// <summary>
            /// A present but blank cell counts as absent. This is what makes an empty cell leave
            /// the existing value unchanged during Apply.
            /// </summary>
            public bool Has(string key) { string v = Get(key); return v != null && v.Trim().Length > 0; }
        }

        public class Plan
        {
            /// <summary>
            /// ToAdd and ToUpdate are preview counts set by Build. Added and Updated are set by
            /// Apply. Skipped is raised by both, for rejected barcodes and missing parents.
            /// </summary>
            public int ToAdd, ToUpdate, Added, Updated, Skipped;
            // The inspected file this plan was built from.
            public ImportFile File;
            public List<Row> Rows = new List<Row>();
            public List<string> Columns = new List<string>();    // header keys that will be read
            public List<string> Unknown = new List<string>();    // headers that map to no key
            public List<string> Errors = new List<string>();     // problems found
            public string Source = "";                           // where the file came from
        }

        // ── exporting ─────────────────────────────────────────────────────────

        // Export writes the 22 base columns, adds the later ones up to unitsperpack
        // when any item uses the recipe columns, and packbarcode only when an item
        // uses it. Cell order lives in ExportRow.
        public static int ExportColumns(List<Product> products)
        {
            // The pack-barcode check comes first because it needs all 27 columns. The recipe check
            // then stops at 26, which ends with unitsperpack.
            bool bogo = Tsv.UsesPackBarcodeColumn(products);
            if (bogo) return Keys.Length;
            return Tsv.UsesRecipeColumns(products) ? Keys.Length - 1 : BaseColumns;
        }

        /// <summary>
        /// Returns the same array when it already has n cells or fewer, so a short array is never
        /// padded.
        /// </summary>
        static string[] Take(string[] cells, int n)
        {
            if (cells.Length <= n) return cells;
            var o = new string[n]; Array.Copy(cells, o, n); return o;
        }

        public static string[] ExportRow(Product p)
        {
            // The cell order here must match Keys. Booleans are written as 1 and 0, and a zero
            // sale price, wholesale price or units-per-pack is written as an empty cell so it is
            // not read back as a value.
            return new string[] {
                p.Id, p.Category, p.Name, Fmt.Money(p.Price), Fmt.Money(p.Cost), p.Barcode,
                Fmt.Qty(p.Stock), Fmt.Qty(p.Par), p.Unit, p.ByWeight ? "1" : "0",
                Fmt.DateOrEmpty(p.Expiry), p.SalePrice > 0 ? Fmt.Money(p.SalePrice) : "",
                p.Description, p.Active ? "1" : "0", p.Cook ? "1" : "0",
                p.Modifiers, p.Image, p.Parent, p.Variant,
                p.EtaCode, p.Price2 > 0 ? Fmt.Money(p.Price2) : "", p.AltName ?? "",
                p.Recipe ?? "", p.RecipeMods ?? "", p.Ingredient ? "1" : "0", p.UnitsPerPack > 0 ? Fmt.Qty(p.UnitsPerPack) : "",
                p.PackBarcode ?? ""
            };
        }

        /// <summary>
        /// Each top-level item is followed by its variants. The second loop appends any item that
        /// is still missing, such as a variant whose parent is not a top-level item, so every
        /// product is exported exactly once.
        /// </summary>
        static List<Product> Ordered()
        {
            var list = new List<Product>();
            foreach (Product p in Host.Data.Products)
                if (!p.IsVariant)
                {
                    list.Add(p);
                    foreach (Product v in ProductRules.Variants(Host.Data.Products, p.Id)) list.Add(v);
                }
            foreach (Product p in Host.Data.Products) if (!list.Contains(p)) list.Add(p);
            return list;
        }

        // The separator the clerk's Excel will actually open the file with. Export is
        // delimited by the USER's own list separator (; where comma is the decimal
        // mark), taken from TextInfo.ListSeparator.
        public static string ListSeparator()
        {
            // Only ";" is ever honoured; any other list separator, or a failure reading the
            // culture, falls back to a comma.
            try { return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator == ";" ? ";" : ","; }
            catch { return ","; }
        }

        // The user's own separator, which is what they'll open this in afterwards.
        public static string ExportText()
        {
            string sep = ListSeparator();
            var sb = new StringBuilder();
            // Header and rows are both cut to the same n columns, so the header count always
            // matches the row width.
            string[] head = L.IsArabic ? ArabicHeaders : Keys;
            int n = ExportColumns(Host.Data.Products);
            sb.AppendLine(Join(Take(head, n), sep));
            foreach (Product p in Ordered()) sb.AppendLine(Join(Take(ExportRow(p), n), sep));
            return sb.ToString();
        }

        // A cell holding a quote, the separator, a line break or a tab is quoted.
        static string Join(string[] cells, string sep)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) sb.Append(sep);
                // CsvSafe.Cell runs before the quoting test, so the test sees the text that will
                // actually be written. Embedded quotes are doubled inside the wrapping quotes. For
                // example, a cell a"b becomes "a""b".
                string v = CsvSafe.Cell(cells[i]);
                bool quote = v.IndexOf('"') >= 0 || v.IndexOf(sep) >= 0 || v.IndexOf('\n') >= 0 || v.IndexOf('\r') >= 0 || v.IndexOf('\t') >= 0;
                sb.Append(quote ? "\"" + v.Replace("\"", "\"\"") + "\"" : v);
            }
            return sb.ToString();
        }

        // ── reading ───────────────────────────────────────────────────────────

        // A file that cannot be imported gives a plan holding only the reason.
        public static Plan Read(byte[] bytes, string fileName)
        {
            // Decoding, table parsing and the Build step all happen inside ImportFile, which is
            // not shown here.
            ImportFile file = ImportFiles.Inspect(bytes, fileName);
            if (file.CanImport) return file.Plan();
            return new Plan { Errors = { file.Message(L.IsArabic) }, Source = "csv:" + fileName, File = file };
        }

        // The first column under each key wins; a repeated key is left unread.
        public static string[] GuessMap(string[] header)
        {
            // A null header gives an empty map, which Build then reports as having no name column.
            // For example, headers Name, name, Price map to name, null, price: the second Name
            // column is dropped rather than overwriting the first.
            var map = new string[header == null ? 0 : header.Length];
            var taken = new Dictionary<string, bool>();
            for (int c = 0; c < map.Length; c++)
            {
                string k = KeyForHeader(header[c]);
                if (k != null && taken.ContainsKey(k)) k = null;
                if (k != null) taken[k] = true;
                map[c] = k;
            }
            return map;
        }

        /// <summary>
        /// Validates and previews the import without touching Host.Data. A null map means the
        /// headers are guessed. Table row 0 is always treated as the header.
        /// </summary>
        public static Plan Build(List<string[]> table, string[] map)
        {
            var p = new Plan();
            if (table == null || table.Count == 0) { p.Errors.Add(L.T("import_empty")); return p; }
            string[] header = table[0];
            if (map == null) map = GuessMap(header);

            for (int c = 0; c < header.Length; c++)
            {
                // The map may be shorter than the header; columns beyond its end count as
                // unmapped.
                string k = c < map.Length ? map[c] : null;
                if (k != null) { if (!p.Columns.Contains(k)) p.Columns.Add(k); }
                else if (header[c].Trim().Length > 0) p.Unknown.Add(header[c].Trim());
            }
            // Without a name column no row could be matched or created, so the whole file is
            // rejected with this single error.
            if (!p.Columns.Contains("name"))
            {
                p.Errors.Add(L.T("import_no_name_col"));
                return p;
            }

            for (int r = 1; r < table.Count; r++)
            {
                string[] cells = table[r];
                bool empty = true;
                // Blank lines, including the single empty cell ParseCsv produces for an empty
                // line, are skipped silently instead of being reported.
                foreach (string v in cells) if (v.Trim().Length > 0) { empty = false; break; }
                if (empty) continue;
                // r is 0-based with the header at r = 0, so r + 1 is the line number as a
                // spreadsheet shows it.
                var row = new Row { Line = r + 1 };
                for (int c = 0; c < cells.Length && c < map.Length; c++)
                    if (map[c] != null) row.Cells[map[c]] = cells[c].Trim();
                // A row must have a name or a variant label. A variant row can be identified by
                // its parent and variant alone.
                if (!row.Has("name") && !row.Has("variant")) { p.Errors.Add(L.T("import_row_no_name", row.Line)); continue; }
                p.Rows.Add(row);
            }

            // Rows are matched against this copy, which grows with a placeholder for each new
            // item. A later row with the same id or name as an earlier new row therefore counts as
            // an update, not a second add.
            var working = new List<Product>(Host.Data.Products);
            var keep = new List<Row>();
            // Maps each barcode claimed by an earlier row in this file to the product that row
            // matched or created.
            var claimed = new Dictionary<string, Product>();
            foreach (Row row in p.Rows)
            {
                Product existing = Match(row, working);
                string code = row.Has("barcode") ? row.Get("barcode").Trim() : "";
                // A barcode in scientific notation cannot be restored to its digits, so the row is
                // skipped rather than overwriting a good barcode.
                if (code.Length > 0 && ExcelMangledNumber(code))
                {
                    p.Errors.Add(L.T("import_bad_barcode", row.Line, code));
                    p.Skipped++;
                    continue;
                }
                if (code.Length > 0)
                {
                    Product owner = BarcodeOwner(code, working, existing);
                    Product dup;
                    // If the item list holds no other owner, an earlier row in the file may still
                    // hold the code. For example, two new rows with different names and barcode
                    // 123: the first claims it, and the second finds the first's placeholder here
                    // and is skipped.
                    if (owner == null && claimed.TryGetValue(code, out dup) && dup != existing)
                        owner = dup;
                    if (owner != null)
                    {
                        p.Errors.Add(L.T("import_dup_barcode", row.Line, code, owner.Name));
                        p.Skipped++;
                        continue;
                    }
                }
                keep.Add(row);
                if (existing != null) p.ToUpdate++;
                else
                {
                    p.ToAdd++;
                    existing = new Product();
                    // The "?" + line id exists only in the working copy, so later rows can match
                    // this row. ApplyRow assigns the real id.
                    existing.Id = row.Has("id") ? row.Get("id") : "?" + row.Line;
                    existing.Name = row.Get("name") ?? "";
                    working.Add(existing);
                }
                if (code.Length > 0) claimed[code] = existing;
            }
            // Only accepted rows reach Apply. Rows skipped for their barcode stay behind in
            // Errors.
            p.Rows = keep;
            return p;
        }

        // Excel rewrites long digit runs as 1.233E+14: a 13-digit barcode saved
        // through a spreadsheet comes back in this form and no longer scans.
        public static bool ExcelMangledNumber(string s)
        {
            // Recognises a mantissa of digits, dots or commas, then E or e, then an optional sign
            // and at least one digit. For example, 1.233E+14 gives true, while E5, 12E and 12E+
            // give false.
            if (s == null) return false;
            s = s.Trim();
            int e = s.IndexOfAny(new char[] { 'E', 'e' });
            if (e <= 0 || e == s.Length - 1) return false;
            for (int i = 0; i < e; i++) if (!char.IsDigit(s[i]) && s[i] != '.' && s[i] != ',') return false;
            int j = e + 1;
            if (s[j] == '+' || s[j] == '-') j++;
            if (j >= s.Length) return false;
            for (; j < s.Length; j++) if (!char.IsDigit(s[j])) return false;
            return true;
        }

        public static Product BarcodeOwner(string code, List<Product> among, Product except)
        {
            if (Fmt.IsBlank(code)) return null;
            code = code.Trim();
            foreach (Product p in among)
                if (!ReferenceEquals(p, except) && !Fmt.IsBlank(p.Barcode) && p.Barcode.Trim() == code) return p;
            return null;
        }

        // The item other than `except` that already holds this name: a variant name
        // under the same parent, otherwise a top-level item's name.
        public static Product NameOwner(string name, string parentId, Product except)
        {
            // A blank name has no owner. A non-blank parentId switches to comparing variant labels
            // among that parent's variants; otherwise only top-level names are compared, so a
            // variant never blocks a top-level name.
            if (Fmt.IsBlank(name)) return null;
            bool variant = !Fmt.IsBlank(parentId);
            foreach (Product p in Host.Data.Products)
            {
                if (ReferenceEquals(p, except)) continue;
                if (variant ? (p.Parent == parentId && Same(p.Variant, name)) : (!p.IsVariant && Same(p.Name, name))) return p;
            }
            return null;
        }

        // Every item that shares its key with another: the trimmed barcode, or the
        // normalised name (variants by parent and variant name). Blank keys are
        // not counted.
        public static List<Product> Duplicates(bool byBarcode)
        {
            // Works in two passes: the first counts each key and the second collects every product
            // whose key occurs more than once. Every member of each group is returned, in list
            // order.
            var count = new Dictionary<string, int>();
            var dup = new List<Product>();
            foreach (Product p in Host.Data.Products)
            {
                string k = DupKey(p, byBarcode);
                if (k != null) { int c; count.TryGetValue(k, out c); count[k] = c + 1; }
            }
            foreach (Product p in Host.Data.Products)
            {
                string k = DupKey(p, byBarcode);
                if (k != null && count[k] > 1) dup.Add(p);
            }
            return dup;
        }

        static string DupKey(Product p, bool byBarcode)
        {
            // The b:, v: and n: prefixes keep the three key kinds apart. A variant key uses the
            // parent id as stored plus the normalised label, so the same label under two parents
            // is not a duplicate.
            if (byBarcode) return Fmt.IsBlank(p.Barcode) ? null : "b:" + p.Barcode.Trim();
            if (p.IsVariant) return Fmt.IsBlank(p.Variant) ? null : "v:" + p.Parent + ":" + Norm(p.Variant);
            return Fmt.IsBlank(p.Name) ? null : "n:" + Norm(p.Name);
        }

        public static void Apply(Plan plan)
        {
            // A row with a parent cell is applied after every row without one, so a variant can
            // name a parent created by the same file. Within each group, file order is kept.
            var parents = new List<Row>();
            var variants = new List<Row>();
            foreach (Row row in plan.Rows) (row.Has("parent") ? variants : parents).Add(row);
            foreach (Row row in parents) ApplyRow(plan, row);
            foreach (Row row in variants) ApplyRow(plan, row);
            ApplyRecipes(plan);
            // Saving is done once, after all rows and recipes are applied.
            Host.Data.SaveProducts();
        }

        // Recipes are applied after every row, so they can name items added by the
        // same file; barcodes in them are turned into ids before validation.
        static void ApplyRecipes(Plan plan)
        {
            bool touched = false;
            foreach (Row row in plan.Rows)
            {
                if (!row.Has("recipe") && !row.Has("recipemods")) continue;
                // This matches against the live list, which by now includes items added by this
                // import.
                Product p = Match(row, Host.Data.Products);
                if (p == null) continue;
                if (row.Has("recipe"))
                {
                    string base_ = ResolveRecipeIds(row.Get("recipe"));
                    string err = Recipes.Validate(base_, Host.Data.Products, p.Id);
                    // A bad base recipe skips the row's recipemods as well, because the continue
                    // leaves the row.
                    if (err != null) { plan.Errors.Add(L.T("import_bad_recipe", row.Line, err)); continue; }
                    p.Recipe = base_;
                    touched = true;
                }
                if (row.Has("recipemods"))
                {
                    string deltas = ResolveRecipeIds(row.Get("recipemods"));
                    // The modifier deltas are checked against p.Recipe as it now stands, which may
                    // be the recipe set just above.
                    string err = Recipes.ValidateMods(deltas, p.Recipe, p.Modifiers, Host.Data.Products);
                    if (err != null) { plan.Errors.Add(L.T("import_bad_recipe", row.Line, err)); continue; }
                    p.RecipeMods = deltas;
                    touched = true;
                }
            }
            // Costs are recomputed only when at least one recipe or delta list changed.
            if (touched) Recipes.RefreshCosts(Host.Data.Products);
        }

        // A recipe term may name its ingredient by barcode ("barcode=4") instead of
        // by id. Unknown barcodes pass through to the validators, which name the problem.
        public static string ResolveRecipeIds(string text)
        {
            // Terms are split on ';', trimmed, and empty ones dropped. A term shaped name:a=1|b=2,
            // with a colon before an '=', keeps its name: prefix and resolves each '|' option
            // separately. Any other term is resolved whole.
            if (Fmt.IsBlank(text)) return "";
            var sb = new StringBuilder();
            foreach (string raw in text.Split(';'))
            {
                string term = raw.Trim();
                if (term.Length == 0) continue;
                if (sb.Length > 0) sb.Append(';');
                int colon = term.IndexOf(':');
                if (colon > 0 && term.IndexOf('=') > colon)
                {
                    sb.Append(term.Substring(0, colon + 1));
                    string[] opts = term.Substring(colon + 1).Split('|');
                    for (int i = 0; i < opts.Length; i++) { if (i > 0) sb.Append('|'); sb.Append(ResolveTerm(opts[i].Trim())); }
                }
                else sb.Append(ResolveTerm(term));
            }
            return sb.ToString();
        }

        static string ResolveTerm(string t)
        {
            // A term with no '=', or starting with '=', is returned as is.
            int eq = t.IndexOf('=');
            if (eq <= 0) return t;
            string id = t.Substring(0, eq).Trim();
            // "*" and existing ids are kept, so a string that is both an id and another item's
            // barcode resolves to the id. For example, if p7 holds barcode 622 and no item has id
            // 622, then 622=0.2 becomes p7=0.2.
            if (id == "*" || ProductRules.FindById(Host.Data.Products, id) != null) return t;
            Product p = ProductRules.FindByBarcode(Host.Data.Products, id);
            return p == null ? t : p.Id + t.Substring(eq);
        }

        static void ApplyRow(Plan plan, Row row)
        {
            // A parent must exist by id or name and must itself be top-level; otherwise the row is
            // skipped.
            Product parent = null;
            if (row.Has("parent"))
            {
                parent = FindByIdOrName(row.Get("parent"));
                if (parent == null || parent.IsVariant)
                {
                    plan.Errors.Add(L.T("import_parent_missing", row.Line, row.Get("parent")));
                    plan.Skipped++;
                    return;
                }
            }

            Product p = Match(row, Host.Data.Products);
            bool isNew = p == null;
            if (isNew)
            {
                p = new Product();
                string id = row.Has("id") ? row.Get("id") : "";
                // The file's id is reused only if no item has it yet; otherwise a fresh id is
                // issued. The "?line" placeholder from Build is never used here.
                p.Id = id.Length > 0 && ProductRules.FindById(Host.Data.Products, id) == null ? id : Ids.New();
                List<string> cats = ProductRules.Categories(Host.Data.Products);
                // A new item defaults to the first category in use, or to General when the list is
                // empty. The file's category cell can override this below.
                p.Category = cats.Count > 0 ? cats[0] : "General";
            }

            if (row.Has("category")) p.Category = CategoryKey(row.Get("category"));
            if (row.Has("name")) p.Name = row.Get("name");
            // Each field is written only when its cell is non-blank. Parse failures fall back to
            // the current value, so a blank or unreadable cell leaves the field unchanged.
            if (row.Has("price")) p.Price = Fmt.ParseMoney(row.Get("price"), p.Price);
            if (row.Has("cost")) p.Cost = Fmt.ParseMoney(row.Get("cost"), p.Cost);
            if (row.Has("barcode")) p.Barcode = row.Get("barcode");
            // Stock is held in a local rather than assigned, so it can be truncated below and
            // written through Host.Stock, which records the change with an import reason.
            decimal stock = row.Has("stock") ? Fmt.ParseQty(row.Get("stock"), p.Stock) : p.Stock;
            if (row.Has("par")) p.Par = Fmt.ParseQty(row.Get("par"), p.Par);
            if (row.Has("unit")) p.Unit = row.Get("unit");
            if (row.Has("byweight")) p.ByWeight = Bool(row.Get("byweight"), p.ByWeight);
            if (row.Has("expiry"))
            {
                DateTime dt = Fmt.ParseDate(row.Get("expiry"));
                // DateTime.MinValue stands for a failed parse. The error is recorded, but the rest
                // of the row is still applied.
                if (dt > DateTime.MinValue) p.Expiry = dt;
                else plan.Errors.Add(L.T("import_bad_date", row.Line, row.Get("expiry")));
            }
            if (row.Has("saleprice")) p.SalePrice = Fmt.ParseMoney(row.Get("saleprice"), p.SalePrice);
            if (row.Has("description")) p.Description = row.Get("description");
            if (row.Has("active")) p.Active = Bool(row.Get("active"), p.Active);
            if (row.Has("cook")) p.Cook = Bool(row.Get("cook"), p.Cook);
            else if (isNew) p.Cook = ProductRules.InferCook(p.Category);
            if (row.Has("modifiers"))
            {
                // Modifier text is written only if ModifierRules.Validate returns null. Otherwise
                // the old text is kept and the row is noted.
                if (ModifierRules.Validate(row.Get("modifiers")) == null) p.Modifiers = row.Get("modifiers");
                else plan.Errors.Add(L.T("import_bad_modifiers", row.Line));
            }
            if (row.Has("image")) p.Image = row.Get("image");
            if (row.Has("etacode")) p.EtaCode = row.Get("etacode");
            if (row.Has("price2")) p.Price2 = Fmt.ParseMoney(row.Get("price2"), p.Price2);
            if (row.Has("altname")) p.AltName = row.Get("altname");
            if (row.Has("ingredient")) p.Ingredient = Bool(row.Get("ingredient"), p.Ingredient);
            // A negative pack size is clamped to 0, the value export writes as empty.
            if (row.Has("unitsperpack")) p.UnitsPerPack = Math.Max(0, Fmt.ParseQty(row.Get("unitsperpack"), p.UnitsPerPack));
            if (row.Has("packbarcode")) p.PackBarcode = row.Get("packbarcode");

            if (parent != null)
            {
                p.Parent = parent.Id;
                if (row.Has("variant")) p.Variant = row.Get("variant");
                // For a variant, the name is rebuilt from the parent and the variant label, and
                // the category and cook flag are copied from the parent. This overrides any name,
                // category or cook cells in the row.
                p.Name = ProductRules.VariantName(parent, p.Variant);
                p.Category = parent.Category;
                p.Cook = parent.Cook;
            }
            else if (row.Has("variant") && !p.IsVariant)
                p.Variant = row.Get("variant");

            if (!p.ByWeight)
            {
                // Items not sold by weight keep whole quantities, so 2.7 in the file becomes 2.
                // Par is truncated too, even when it was not in the file.
                stock = Math.Truncate(stock);
                p.Par = Math.Truncate(p.Par);
            }
            // A dish's stock follows from its recipe, so the file's number is not written for it.
            if (!DishStock.IsDish(p, Recipes.On))
                Host.Stock.SetStock(p, stock, "import", Fmt.IsBlank(plan.Source) ? "import" : plan.Source, Session.Name);
            if (isNew)
            {
                // New variants go into their parent's block, while new top-level items go at the
                // end of the list.
                if (parent != null) InsertAfterGroup(parent, p);
                else Host.Data.Products.Add(p);
                plan.Added++;
            }
            else plan.Updated++;
        }

        // Variants are kept right after their parent and its other variants.
        public static void InsertAfterGroup(Product parent, Product v)
        {
            // If the parent is not in the list, the variant is appended instead.
            int pi = Host.Data.Products.IndexOf(parent);
            if (pi < 0) { Host.Data.Products.Add(v); return; }
            int at = pi + 1;
            while (at < Host.Data.Products.Count && Host.Data.Products[at].Parent == parent.Id) at++;
            Host.Data.Products.Insert(at, v);
        }

        static Product Match(Row row, List<Product> among)
        {
            // Precedence is id, then barcode, then parent plus variant, then name. An id that is
            // not found falls through to the later checks.
            if (row.Has("id"))
            {
                string id = row.Get("id");
                foreach (Product p in among) if (p.Id == id) return p;
            }
            if (row.Has("barcode"))
            {
                string b = row.Get("barcode");
                // Compared without trimming the stored barcode; the row side was already trimmed
                // in Build.
                foreach (Product p in among) if (!Fmt.IsBlank(p.Barcode) && p.Barcode == b) return p;
            }
            string under = row.Has("parent") ? row.Get("parent") : null;
            // With both parent and variant present, the search ends here: no match under the
            // parent gives null and never falls back to name matching.
            if (under != null && row.Has("variant"))
            {
                Product par = FindByIdOrName(under);
                if (par != null)
                    foreach (Product p in among)
                        if (p.Parent == par.Id && Same(p.Variant, row.Get("variant"))) return p;
                return null;
            }
            if (row.Has("name"))
            {
                string name = row.Get("name");
                // Names are matched only among top-level items, using Norm, so a variant's
                // generated name never matches a plain name cell.
                foreach (Product p in among) if (!p.IsVariant && Same(p.Name, name)) return p;
            }
            return null;
        }

        static Product FindByIdOrName(string s)
        {
            if (Fmt.IsBlank(s)) return null;
            // An id match wins over a name. The name fallback only considers top-level items.
            Product byId = ProductRules.FindById(Host.Data.Products, s.Trim());
            if (byId != null) return byId;
            foreach (Product p in Host.Data.Products)
                if (!p.IsVariant && Same(p.Name, s)) return p;
            return null;
        }

        // ── helpers ───────────────────────────────────────────────────────────

        public static string KeyForHeader(string header)
        {
            string k;
            // Returns null for a header with no known spelling; Build lists such headers as
            // unknown.
            return Aliases.TryGetValue(HeaderNorm(header), out k) ? k : null;
        }

        // Bracketed text is dropped first: a header "col(بالعربي)" reads as "col".
        public static string HeaderNorm(string s)
        {
            if (s == null) return "";
            var deg = new StringBuilder();
            int depth = 0;
            foreach (char c in s)
            {
                // Depth is counted so nested brackets are dropped whole. An unmatched closing
                // bracket is ignored rather than making depth negative. For example, Price (EGP)
                // becomes Price before Norm.
                if (c == '(' || c == '[') depth++;
                else if (c == ')' || c == ']') { if (depth > 0) depth--; }
                else if (depth == 0) deg.Append(c);
            }
            string n = Norm(deg.ToString());
            var sb = new StringBuilder(n.Length);
            foreach (char c in n)
            {
                // Removes characters that do not change the visible word: no-break space,
                // zero-width and direction marks, Arabic tatweel, and the colon and asterisk often
                // added to required headers. For example, Name*: folds to name.
                if (c == 0xA0 || (c >= 0x200B && c <= 0x200F) || (c >= 0x202A && c <= 0x202E)
                    || (c >= 0x2066 && c <= 0x2069) || c == 0x0640 || c == ':' || c == '*') continue;
                // Crossing language flips the alef's hamza: أ/إ/آ are one word in Arabic.
                switch (c) { case 'أ': case 'إ': case 'آ': case 'ٱ': sb.Append('ا'); break; case 'ة': sb.Append('ه'); break; case 'ى': sb.Append('ي'); break; default: sb.Append(c); break; }
            }
            return sb.ToString();
        }

        // One spelling per thing compared: case, spaces, underscores, dashes, quotes
        // and Arabic vowel marks do not count.
        public static string Norm(string s)
        {
            // Null gives "", so Same treats null and empty as equal.
            if (s == null) return "";
            var sb = new StringBuilder();
            // Trims first, then lowercases with the invariant culture, so the result does not
            // depend on the user's locale. For example, Sale_Price folds to saleprice.
            string lower = s.Trim().ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (c == ' ' || c == '_' || c == '-' || c == '\t' || c == '\uFEFF' || c == '"') continue;
                // ALL of U+064B-U+0652: harakat are how Arabic is VOWELLED and never
                // part of the word.
                if (c >= 0x064B && c <= 0x0652) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static bool Same(string a, string b)
        {
            return Norm(a) == Norm(b);
        }

        static bool Bool(string s, bool fallback)
        {
            // The text is normalised first, so " YES " and "Yes" both read as true. Any value that
            // is not recognised keeps the fallback, which is the field's current value.
            string n = Norm(s);
            if (n == "1" || n == "yes" || n == "true" || n == "y" || n == "نعم" || n == "ايوه" || n == "أيوه" || n == "x" || n == "✓") return true;
            if (n == "0" || n == "no" || n == "false" || n == "n" || n == "لا") return false;
            return fallback;
        }

        // The value comes back out of the user's own exports, which hold the Arabic
        // name when Arabic is active. A built-in category is matched in either
        // spelling, then a category already in use; anything else is kept as written.
        public static string CategoryKey(string s)
        {
            string raw = s.Trim();
            // A built-in category is returned as its English key, whether the cell holds that key
            // or its L.Cat translation.
            foreach (string k in new string[] { "Food", "Beverages", "Snacks", "Sweets", "Essentials", "General" })
                if (Same(L.Cat(k), raw) || Same(k, raw)) return k;
            // A category already in use is returned in its stored spelling, so "snack bar" and
            // "SnackBar" land in the same category.
            foreach (string known in ProductRules.Categories(Host.Data.Products))
                if (Same(known, raw)) return known;
            return raw;
        }

        // A BOM decides the encoding; without one, valid UTF-8 is read as such and
        // anything else as Windows-1256 (Arabic).
        public static string ReadText(byte[] b)
        {
            // Each BOM is removed before decoding: UTF-8 (3 bytes), then UTF-16 little-endian and
            // big-endian (2 bytes each).
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            // The strict decoder throws on any invalid byte sequence. That exception is what sends
            // the bytes to code page 1256, whose provider is registered just before it is needed.
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1256).GetString(b); }
        }

        public static List<string[]> ParseCsv(string text)
        {
            if (text == null) return new List<string[]>();
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            int firstEnd = text.IndexOf('\n');
            string first = firstEnd < 0 ? text : text.Substring(0, firstEnd);
            char sep = ',';
            // The separator is sniffed from the first line only, without regard to quotes. A tab
            // wins if it is the most frequent (ties included) and present; otherwise ';' beats ','
            // only by being more frequent. For example, id;name;price,1 gives ';'.
            int tabs = Count(first, '\t'), semis = Count(first, ';'), commas = Count(first, ',');
            if (tabs >= semis && tabs >= commas && tabs > 0) sep = '\t';
            else if (semis > commas) sep = ';';
            return ParseCsv(text, sep);
        }

        public static List<string[]> ParseCsv(string text, char sep)
        {
            var rows = new List<string[]>();
            if (text == null) return rows;
            // Line endings are normalised so that only \n ends a row.
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var cells = new List<string>();
            var cur = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote is one literal quote, a lone quote ends
                        // the quoted part, and separators and newlines are kept as cell text.
                        if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else cur.Append(c);
                    continue;
                }
                // A quote opens quoting only at the start of a cell; a quote in mid-cell is kept
                // as a literal character.
                if (c == '"' && cur.Length == 0) { inQuotes = true; continue; }
                // Every finished cell passes through CsvSafe.Restore, the counterpart to the
                // CsvSafe.Cell step used on export.
                if (c == sep) { cells.Add(CsvSafe.Restore(cur.ToString())); cur.Length = 0; continue; }
                if (c == '\n') { cells.Add(CsvSafe.Restore(cur.ToString())); cur.Length = 0; rows.Add(cells.ToArray()); cells.Clear(); continue; }
                cur.Append(c);
            }
            // Flushes a last row that has no trailing newline. A final newline therefore adds no
            // empty row, while a blank line in the middle gives a row with one empty cell.
            if (cur.Length > 0 || cells.Count > 0) { cells.Add(CsvSafe.Restore(cur.ToString())); rows.Add(cells.ToArray()); }
            return rows;
        }

        static int Count(string s, char c) { int n = 0; foreach (char x in s) if (x == c) n++; return n; }
    }
}
