using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalteRio
{
/// The whole import pipeline: read → map → check → a plan. One pass, in memory, nothing written.
/// The names read and the branches used come in as arguments — the engine keeps no state
/// between calls.
///
/// What happens to a file, whatever is in it:
///   1. pick the sheet and work out which row is the header
///   2. name the columns nothing named — long valid digits are a barcode, a column of phones is
///      a phone, a column of numbers is a price
///   3. read every row into a neutral record
///   4. match each record against what is already here, and pick add, update or skip
public static class ImpEngine
{
    /// How many rows are read off the top of a sheet before it is decided which one holds the
    /// headings. A report puts a company name above its headings; a hand-kept list starts at once.
    public const int HeaderScan = 30;

    /// How many values of one column are read when it is being guessed at. More than enough to
    /// know what a phone column or a barcode column contains.
    public const int SampleRows = 200;

    /// Read a file, find the header, map what is mappable. Checking is Check's.
    public static ImpSession Start(ImpBook book, string kind, ImpContext ctx)
    {
        ctx = ctx ?? new ImpContext();
        ImpSession Best = null;
        int bestScore = int.MinValue;
        for (int pass = 0; pass < book.Sheets.Count; pass++)
        {
            ImpSheet Sheet = book.Sheets[pass];
            foreach (string Who in ImpKinds.All)
            {
                if (!string.IsNullOrEmpty(kind) && Who != kind) continue;
                int h, rows, score;
                FindHeader(Sheet, Who, out h, out rows, out score);
                // A hidden sheet only wins when no visible sheet scores at all, because 1000 is
                // far above any heading score.
                if (Sheet.Hidden) score -= 1000;
                if (Who == "stock" && string.IsNullOrEmpty(kind)) score -= 5; // yield to a products file that says more
                // A strict comparison means a tie keeps the first sheet and kind found. The
                // earlier sheet, in ImpKinds.All order, is preferred.
                if (score <= bestScore) continue;
                bestScore = score;
                Best = new ImpSession { Kind = Who, Sheet = pass, HeaderRow = h, HeaderRows = rows };
            }
        }
        if (Best == null)
        {
            // Nothing scored — probably a sheet of numbers with no heading at all. Say what was asked.
            Best = new ImpSession { Kind = string.IsNullOrEmpty(kind) ? "products" : kind };
        }
        AutoMap(book, Best, ctx, ctx.Branches);
        return Best;
    }

    /// Read the file again with the header pointed somewhere else — the man looked at the options
    /// and chose. The columns are mapped afresh.
    public static ImpSession Restart(ImpBook book, int sheet, int headerRow, string kind, ImpContext ctx)
    {
        // The sheet index is clamped into range, so a stale or negative index falls back to the
        // first or last sheet. An unknown kind falls back to "products".
        ImpSession S = new ImpSession { Kind = ImpKinds.Known(kind) ? kind : "products", Sheet = Math.Max(0, Math.Min(sheet, book.Sheets.Count - 1)) };
        ImpSheet Sheet = book.Sheets[S.Sheet];
        if (headerRow < 0)
        {
            int h, rows, score;
            FindHeader(Sheet, S.Kind, out h, out rows, out score);
            S.HeaderRow = h; S.HeaderRows = rows;
        }
        else { S.HeaderRow = Math.Min(headerRow, Math.Max(0, Sheet.Rows.Count - 1)); S.HeaderRows = 1; }
        AutoMap(book, S, ctx ?? new ImpContext(), ctx == null ? null : ctx.Branches);
        return S;
    }

    // ------------------------------------------------------------ the header

    /// The row to treat as column names, and whether the one above it belongs to it as well.
    public static void FindHeader(ImpSheet sheet, string kind, out int row, out int rows, out int score)
    {
        row = FirstNonBlank(sheet);
        rows = 1;
        score = -1;
        int limit = Math.Min(sheet.Rows.Count, HeaderScan);
        for (int i = 0; i < limit; i++)
        {
            string[] Cells = sheet.Rows[i];
            if (ImpReader.IsBlank(Cells)) continue;
            int s = Score(Cells, kind);
            if (s > score) { score = s; row = i; rows = 1; }
            // A heading that spans two rows — "Sale Price" over "excl. VAT" — is read as one.
            if (i > 0 && !ImpReader.IsBlank(sheet.Rows[i - 1]))
            {
                int combined = Score(Combine(sheet.Rows[i - 1], Cells), kind);
                // Two rows only replace one when together they score more than 5 above the best
                // single row. Since a recognised name is worth 10, this needs at least one more
                // field, not just more words.
                if (combined > score + 5) { score = combined; row = i; rows = 2; }
            }
        }
        // A file with no recognised heading anywhere in it is probably headless.
        if (score < 10) score = Math.Max(score, 0) - 10;
    }

    /// How many of a row's cells are one of the names this kind of file uses.
    private static int Score(string[] cells, string kind)
    {
        int hits = ImpKinds.Hits(kind, cells);
        // A stock file does not need a name column; every other kind does.
        if (kind != "stock" && hits > 0)
        {
            bool named = false;
            foreach (string Cell in cells) if (ImpKinds.FieldFor(kind, Cell) == "name") { named = true; break; }
            // Without a name column the row loses one hit. This keeps a row of data that happens
            // to contain a field word from beating the real heading.
            if (!named) hits--;
        }
        // A known export's table shape counts for more than single recognised words.
        ImpProfile P = ImpProfiles.Detect(cells, kind);
        // A recognised export shape adds two hits per signature entry.
        if (P != null) hits += P.Signature.Length * 2;
        // A heading has words in it; data has numbers. Use the difference when the names say nothing.
        int words = 0;
        foreach (string Cell in cells)
        {
            string C = (Cell ?? "").Trim();
            if (C.Length == 0) continue;
            decimal Used;
            // A cell that will not parse as a number counts as a word. Blank cells count as
            // neither.
            if (!decimal.TryParse(ImpText.AsciiDigits(C), NumberStyles.Any, CultureInfo.InvariantCulture, out Used)) words++;
        }
        // Field hits dominate and words only break ties. For example, 3 hits and 12 word cells
        // give 30 + 9 = 39.
        return hits * 10 + Math.Min(words, 9);
    }

    /// Two header rows as one: for each column keep the line that says what that column is.
    public static string[] Combine(string[] above, string[] below)
    {
        int n = Math.Max(above.Length, below.Length);
        string[] Out = new string[n];
        for (int i = 0; i < n; i++)
        {
            string a = i < above.Length ? (above[i] ?? "").Trim() : "";
            string b = i < below.Length ? (below[i] ?? "").Trim() : "";
            // A blank lower cell keeps the upper text. For example, a merged "Price" over an empty
            // cell stays "Price".
            if (b.Length == 0) Out[i] = a;
            else if (a.Length == 0 || a == b) Out[i] = b;
            else Out[i] = Specific(a, b);
        }
        return Out;
    }

    private static string Specific(string above, string below)
    {
        // Try both orders joined, then each line alone: the first one that names a field wins.
        string combined = above + " " + below;
        string reversed = below + " " + above;
        if (Named(combined)) return combined;
        if (Named(reversed)) return reversed;
        if (Named(below)) return below;
        if (Named(above)) return above;
        // When no arrangement names a field, the upper and lower text are kept together, in that
        // order.
        return combined;
    }

    private static bool Named(string h)
    {
        foreach (string Who in ImpKinds.All) if (ImpKinds.FieldFor(Who, h) != null) return true;
        return false;
    }

    // ------------------------------------------------------------ the mapping

    private static int FirstNonBlank(ImpSheet sheet)
    {
        for (int i = 0; i < sheet.Rows.Count; i++) if (!ImpReader.IsBlank(sheet.Rows[i])) return i;
        return 0;
    }

    /// The names as written above the columns, flattened to one line each (two header rows
    /// answered as one by Combine). Blank where a column has no name at all.
    public static string[] Header(ImpBook book, ImpSession s)
    {
        ImpSheet Sheet = book.Sheets[s.Sheet];
        if (Sheet.Rows.Count == 0) return new string[0];
        // HeaderRow is clamped so that a session pointing past the end of a shortened sheet still
        // returns a row.
        string[] Names = Sheet.Rows[Math.Min(s.HeaderRow, Sheet.Rows.Count - 1)];
        // With HeaderRow at 0 there is no row above it, so a two-row setting quietly reads one
        // row.
        if (s.HeaderRows == 2 && s.HeaderRow > 0) Names = Combine(Sheet.Rows[s.HeaderRow - 1], Names);
        return Names;
    }

    /// Every data row after the header, with its 1-based worksheet line number.
    public static IEnumerable<KeyValuePair<int, string[]>> DataRows(ImpBook book, ImpSession s)
    {
        ImpSheet Sheet = book.Sheets[s.Sheet];
        // The first item in each pair is i + 1 because worksheet lines count from 1. A sheet whose
        // header is row index 2 yields data from line 4.
        for (int i = s.HeaderRow + 1; i < Sheet.Rows.Count; i++) yield return new KeyValuePair<int, string[]>(i + 1, Sheet.Rows[i]);
    }

    /// Make the guesses: what each column is, and where its values go.
    /// Re-run whenever the sheet or the header changes (Restart does that).
    public static void AutoMap(ImpBook book, ImpSession s, ImpContext ctx, Dictionary<string, string> branches)
    {
        string[] Names = Header(book, s);
        int width = Names.Length;
        foreach (KeyValuePair<int, string[]> P in DataRows(book, s))
        {
            // A data row wider than the header widens the mapping, but never beyond SampleRows
            // columns. The header's own width is not capped.
            if (P.Value.Length > width) width = Math.Max(width, Math.Min(P.Value.Length, SampleRows));
        }
        s.Columns.Clear();
        ImpProfile profile = ImpProfiles.Detect(Names, s.Kind);
        s.ProfileId = profile == null ? "" : profile.Id;
        // Some exports write their dates month first.
        if (profile != null && profile.MonthFirst && !s.Options.DateOrder.HasValue)
            s.Options.DateOrder = ImpDateOrder.MonthFirst;
        List<List<string>> Values = ColumnValues(book, s, width);
        HashSet<string> Taken = new HashSet<string>(StringComparer.Ordinal);
        List<ImpColumn> Stores = new List<ImpColumn>();
        for (int i = 0; i < width; i++)
        {
            ImpColumn C = new ImpColumn { Index = i, Header = i < Names.Length ? ImpText.Tidy(Names[i]) : "" };
            for (int j = 0; j < Values[i].Count && C.Samples.Count < 3; j++)
            {
                // Up to three distinct, non-blank samples are shown, each cut to 40 characters
                // with an ellipsis.
                if (Values[i][j].Length > 0 && !C.Samples.Contains(Values[i][j])) C.Samples.Add(Values[i][j].Length > 40 ? Values[i][j].Substring(0, 40) + "…" : Values[i][j]);
            }
            s.Columns.Add(C);
            if (C.Header.Length == 0) continue;
            string Where;
            string familyField = ImpProfiles.FieldOf(profile, C.Header, out Where);
            if (familyField != null)
            {
                C.How = "profile";
                // Under a profile, a quantity column that names a store is held back for
                // PlaceStores. Any other field with a place is left unclaimed with How cleared,
                // and a plain profile field is claimed only if it is still free.
                if (familyField.Length > 0 && Where.Length > 0 && ImpKinds.BaseKey(familyField) == "stock") { C.Store = Where; Stores.Add(C); }
                else if (familyField.Length > 0 && Where.Length > 0) C.How = "";
                else if (familyField.Length > 0 && Take(s.Kind, familyField, Taken)) C.Field = familyField;
            }
            else {
                string mine = ImpKinds.FieldFor(s.Kind, C.Header);
                // A second column that also reads as "name" becomes "altname" in a products file.
                // Any further name columns stay unmapped.
                if (mine != null && Take(s.Kind, mine, Taken)) { C.Field = mine; C.How = "header"; }
                else if (mine == "name" && !Taken.Contains("altname") && s.Kind == "products") { C.Field = "altname"; C.How = "header"; Taken.Add("altname"); }
            }
        }
        // Stores are placed after every header is read, so a plain "stock" column claimed earlier
        // keeps priority.
        PlaceStores(s, Stores, Taken, branches);
        // This runs before Sniff so the name/altname pair is settled from headers alone. Sniff can
        // only fill "name" when no header claimed it.
        NameLanguages(s, ctx);
        Sniff(s, Values, ctx, Taken);
    }

    /// Claim a field for a column — unless it is one a kind can hold twice ("note"), or this
    /// file already has a column saying the same thing.
    private static bool Take(string kind, string fld, HashSet<string> taken)
    {
        ImpField F = ImpKinds.Field(kind, fld);
        if (F == null) return false;
        // Fields marked Many may be claimed by any number of columns. Other fields go to the first
        // column that asks, and later duplicates stay unmapped.
        if (!F.Many && taken.Contains(F.Key)) return false;
        taken.Add(F.Key);
        return true;
    }

    /// Decide where quantity columns go. One store column, or fewer than two branches, and the
    /// first quantity column becomes the stock column. Otherwise every column is claimed by the
    /// branch it names or is left unmatched — a sheet is no reason to invent a branch.
    private static void PlaceStores(ImpSession s, List<ImpColumn> stores, HashSet<string> taken, Dictionary<string, string> branches)
    {
        if (stores.Count == 0) return;
        // With one store column, or too few branches to choose from, the first store column feeds
        // the plain stock field. The other store columns then stay unmapped.
        if (stores.Count == 1 || branches == null || branches.Count < 2)
        {
            if (!taken.Contains("stock")) { stores[0].Field = "stock"; taken.Add("stock"); }
            return;
        }
        foreach (ImpColumn C in stores)
        {
            foreach (KeyValuePair<string, string> B in branches)
            {
                // A column matches a branch either by its normalised name or, ignoring case, by
                // its key. A column matching no branch keeps an empty Field.
                if (string.Equals(ProductIO.Norm(B.Value), ProductIO.Norm(C.Store), StringComparison.Ordinal) ||
                    string.Equals(B.Key, C.Store, StringComparison.OrdinalIgnoreCase))
                {
                    C.Field = "stock@" + B.Key;
                    break;
                }
            }
        }
    }

    /// One column saying الاسم and another saying NAME (or اسم بالعربي / name ar) is not a guess:
    /// whichever one the running locale is using keeps the main name, whatever its title was.
    private static void NameLanguages(ImpSession s, ImpContext ctx)
    {
        ImpColumn Main = null, Other = null;
        foreach (ImpColumn C in s.Columns)
        {
            if (C.Field == "name") Main = C;
            else if (C.Field == "altname") Other = C;
        }
        if (Main == null || Other == null) return;
        // The swap makes the column in the locale's language the main name. In an Arabic locale an
        // Arabic-titled column becomes "name"; otherwise an English-titled one does.
        bool Arabic = L.LanguageOf(ctx.Locale) == "ar";
        bool mainAr = ArabicHint.IsMatch(Main.Header), otherAr = ArabicHint.IsMatch(Other.Header);
        bool mainEn = EnglishHint.IsMatch(Main.Header), otherEn = EnglishHint.IsMatch(Other.Header);
        if ((Arabic && (otherAr && !mainAr)) ||
            (!Arabic && (otherEn && !mainEn)) ||
            (!Arabic && (mainAr && !otherAr)) ||
            (Arabic && (mainEn && !otherEn)))
        {
            Main.Field = "altname"; Other.Field = "name";
        }
    }

    private static readonly Regex ArabicHint = new Regex(@"(\bar\b|arabic|عربي|بالعربي|العربية)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex EnglishHint = new Regex(@"(\ben\b|english|انجليزي|إنجليزي|بالانجليزي|الإنجليزية)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex EmailRx = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

    /// Put every sample into its column, capped — enough to know what the column is, not the file.
    private static List<List<string>> ColumnValues(ImpBook book, ImpSession s, int width)
    {
        List<List<string>> Values = new List<List<string>>();
        for (int i = 0; i < width; i++) Values.Add(new List<string>());
        int taken = 0;
        foreach (KeyValuePair<int, string[]> P in DataRows(book, s))
        {
            if (ImpReader.IsBlank(P.Value)) continue;
            for (int i = 0; i < width; i++) Values[i].Add(i < P.Value.Length ? ImpText.Tidy(P.Value[i]) : "");
            if (++taken >= SampleRows) break;
        }
        return Values;
    }

    /// A column nobody could name still has to end up somewhere, and what is in it decides where:
    /// every line a barcode is `barcode`, every line a phone is `phone`, a column of numbers with
    /// a price in it is `price`. Only ever asked of a column nothing else claimed — the man's
    /// header is what is believed, ahead of the contents.
    private static void Sniff(ImpSession s, List<List<string>> values, ImpContext ctx, HashSet<string> taken)
    {
        foreach (ImpColumn C in s.Columns)
        {
            // A profile column left unmapped on purpose is never sniffed, so content cannot
            // override a known export's layout.
            if (C.Field.Length > 0 || C.How == "profile") continue;                        // claimed already
            List<string> V = values[C.Index].FindAll(x => x.Length > 0);
            // Fewer than two non-blank values is too little to judge a column by.
            if (V.Count < 2) continue;
            int digits = 0, gsOk = 0, phones = 0, mails = 0, numbers = 0, texts = 0;
            foreach (string Raw in V)
            {
                string text = ImpText.AsciiDigits(Raw);
                // Spreadsheets often return a stored whole number as text ending in ".0". Without
                // trimming it, "12345678.0" would not count as digits.
                if (text.EndsWith(".0")) text = text.Substring(0, text.Length - 2);   // a whole number read back from a spreadsheet
                bool IsDigits = false;
                if (text.Length > 0 && DigitsOnly(text)) IsDigits = true;
                // The barcode test needs at least 80% of values to be 8–14 digits and at least
                // half to pass the GS1 check. For example, 100 values with 85 digit strings of
                // which 60 are valid qualify.
                if (IsDigits && text.Length >= 8 && text.Length <= 14) { digits++; if (BarcodeCheck.IsValidGs1(text)) gsOk++; }
                if (PhoneRules.ValidLocal(Raw, ctx.Country) != null) phones++;
                if (EmailRx.IsMatch(Raw)) mails++;
                decimal D;
                if (ImpText.TryNumber(Raw, ImpDecimal.Point, out D)) numbers++; else texts++;
            }
            int total = V.Count;
            string found = null;
            // The tests run in order and the first that fits wins. Phone and email only apply to
            // people files, and price needs 90% numbers with no barcode-length digit strings.
            if (s.Kind != "customers" && s.Kind != "suppliers" && digits * 10 >= total * 8 && gsOk * 2 >= total) found = "barcode";
            else if ((s.Kind == "customers" || s.Kind == "suppliers") && phones * 10 >= total * 7) found = "phone";
            else if ((s.Kind == "customers" || s.Kind == "suppliers") && mails * 10 >= total * 7) found = "email";
            else if (s.Kind == "products" && !taken.Contains("price") && numbers * 10 >= total * 9 && digits == 0) found = "price";
            else if (s.Kind != "stock" && !taken.Contains("name") && texts * 10 >= total * 9 && C.Header.Length == 0) found = "name";
            if (found != null && Take(s.Kind, found, taken)) { C.Field = found; C.How = "content"; }
        }
    }


    private static bool DigitsOnly(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s) if (c < '0' || c > '9') return false;
        return true;
    }

    // ------------------------------------------------------------ the read-through

    private sealed class Cols
    {
        /// field → the worksheet columns carrying it (a field can come from more than one column).
        public readonly Dictionary<string, List<int>> ByField = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        /// worksheet column → the branch it names, or "" for the default branch.
        public readonly Dictionary<int, string> Branch = new Dictionary<int, string>();
        public bool Has(string f) { return ByField.ContainsKey(f); }
        public List<int> Of(string f) { List<int> L; return ByField.TryGetValue(f, out L) ? L : new List<int>(); }
    }

    /// Check the whole file and say what an import of it would do. Nothing is written.
    public static ImpResult Check(ImpBook book, ImpSession s, ImpExisting ex, ImpContext ctx)
    {
        ctx = ctx ?? new ImpContext();
        ex = ex ?? new ImpExisting();
        ImpResult R = new ImpResult();
        ImpSheet Sheet = book.Sheets[Math.Min(s.Sheet, book.Sheets.Count - 1)];

        // Which worksheet column carries each field, where stock goes and how dates and numbers
        // are written in it — gathered before the first row so every row reads the same way.
        Cols C = new Cols();
        foreach (ImpColumn Col in s.Columns)
        {
            if (string.IsNullOrEmpty(Col.Field)) continue;
            string key = ImpKinds.BaseKey(Col.Field);
            List<int> At;
            if (!C.ByField.TryGetValue(key, out At)) { At = new List<int>(); C.ByField[key] = At; }
            At.Add(Col.Index);
            C.Branch[Col.Index] = ImpKinds.BranchOf(Col.Field);
        }
        // The sheet was cut short when it was read. This note repeats the row limit so the user
        // can see it.
        if (Sheet.Truncated) R.Note(0, "", "truncated", "warn", "", ctx.MaxRows);
        if (!string.IsNullOrEmpty(ctx.DuplicateOf)) R.Note(0, "", "same_file", "warn", ctx.DuplicateOf);
        bool people = s.Kind == "customers" || s.Kind == "suppliers";

        // Nothing to match on and nothing to write → there is no plan, whatever else is true.
        if (s.Kind == "stock")
        {
            // A stock file needs some column to find the product by and a quantity column. Without
            // either there is nothing to plan.
            if (!C.Has("barcode") && !C.Has("code") && !C.Has("name")) { R.Blocker = "no_key_column"; return R; }
            if (!C.Has("stock")) { R.Blocker = "no_stock_column"; return R; }
        }
        // Import-from-catalog: a products file with nothing but barcodes names them all.
        else if (!C.Has("name") && !(s.Kind == "products" && C.Has("barcode") && ctx.Catalog != null))
        { R.Blocker = "no_name_column"; return R; }

        Dictionary<int, ImpDecimal> Sep = new Dictionary<int, ImpDecimal>();
        Dictionary<int, ImpDateOrder> Order = new Dictionary<int, ImpDateOrder>();
        foreach (ImpColumn Col in s.Columns)
        {
            if (string.IsNullOrEmpty(Col.Field)) continue;
            ImpField Def = ImpKinds.Field(s.Kind, Col.Field);
            if (Def == null) continue;
            List<string> Raw = new List<string>();
            int tried = 0;
            // Up to about 2000 values per column are read to detect the decimal mark and date
            // order. Rows shorter than the column are skipped rather than counted as blank.
            foreach (KeyValuePair<int, string[]> P in DataRows(book, s)) { if (Col.Index < P.Value.Length) Raw.Add(P.Value[Col.Index]); if (++tried > 2000) break; }
            // A decimal mark the user chose wins over the one detected.
            if (Def.Type == ImpType.Money || Def.Type == ImpType.Qty || Def.Type == ImpType.Percent)
                Sep[Col.Index] = s.Options.Decimal ?? ImpText.DetectDecimal(Raw);
            if (Def.Type == ImpType.Date) Order[Col.Index] = ImpText.DetectDateOrder(Raw, s.Options.DateOrder.GetValueOrDefault());
        }

        // Read every row, then decide what each one is.
        List<ImpRec> Recs = new List<ImpRec>();
        foreach (KeyValuePair<int, string[]> P in DataRows(book, s))
        {
            if (ImpReader.IsBlank(P.Value)) continue;
            // The truncated note is added once here, unless the sheet was already marked truncated
            // above. Counted rows never exceed MaxRows.
            if (R.Rows >= ctx.MaxRows) { if (!R.IssueCounts.ContainsKey("truncated")) R.Note(0, "", "truncated", "warn", "", ctx.MaxRows); break; }
            R.Rows++;
            ImpRec Rec = Read(P.Key, P.Value, s, C, Sep, Order, ctx, R);
            if (Rec != null) Recs.Add(Rec);
        }
        // Blank rows are not counted, so a sheet holding only a header and empty lines is blocked.
        if (R.Rows == 0) { R.Blocker = "no_rows"; return R; }

        if (s.Kind == "products") Products(Recs, s, ex, ctx, R);
        else if (people) Parties(Recs, s, s.Kind == "customers" ? ex.Customers : ex.Suppliers, ctx, R);
        else StockRows(Recs, s, ex, R);

        // Never more products than the plan has room for — refuse before the first write.
        if (ctx.MaxProducts >= 0 && s.Kind == "products")
        {
            int Count = 0;
            foreach (ImpProductRef Ign in ex.Products) Count++;
            int willBe = R.Add + R.Masters;
            if (Count + willBe > ctx.MaxProducts) { R.Blocker = "plan_products"; R.BlockerArgs = new object[] { ctx.MaxProducts, Count, willBe }; }
        }
        return R;
    }

    // ------------------------------------------------------------ reading one row

    /// One worksheet row, read. Every bad cell becomes an issue on a record that goes ahead.
    private static ImpRec Read(int line, string[] row, ImpSession s, Cols C, Dictionary<int, ImpDecimal> Sep, Dictionary<int, ImpDateOrder> Order, ImpContext ctx, ImpResult R)
    {
        ImpRec Rec = new ImpRec { Row = line };
        Rec.Name = Text(row, C, "name", s, R, line);
        Rec.AltName = Text(row, C, "altname", s, R, line);
        Rec.Code = Text(row, C, "code", s, R, line);
        Rec.Category = Text(row, C, "category", s, R, line);
        Rec.Unit = Text(row, C, "unit", s, R, line);
        Rec.Description = Text(row, C, "description", s, R, line);
        Rec.Group = Text(row, C, "group", s, R, line);
        Rec.Lot = Text(row, C, "lot", s, R, line);
        Rec.TaxNo = Text(row, C, "taxno", s, R, line);
        // Every address and note column says something — the city is no less true for being in
        // its own column.
        Rec.Address = Joined(row, C, "address", s, R, line, ", ");
        Rec.Note = Joined(row, C, "note", s, R, line, " · ");

        // Variants: every variant column joined into one label, default titles left out.
        List<string> ParentParts = new List<string>();
        foreach (int col in C.Of("variant")) { string v = Cell(row, col); if (v.Length>0&&!IsDefaultVariant(v)) ParentParts.Add(v); }
        Rec.Variant = ParentParts.Count == 0 ? null : string.Join(" / ", ParentParts.ToArray());

        foreach (int col in C.Of("barcode"))
        {
            string V = Cell(row, col);
            if (V.Length == 0) continue;
            // Several codes in one cell: the first is taken, the rest are mentioned.
            string[] Parts = V.Split(new[] { ',', ';', '|', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (Parts.Length == 0) continue;
            // Only the first of several codes is kept. Digits from other scripts are turned into
            // ASCII and spaces are removed.
            string Code = ImpText.AsciiDigits(Parts[0].Trim()).Replace(" ", "");
            // A trailing ".0" is dropped only when the rest is all digits, so a real code
            // containing ".0" is left as it is.
            if (Code.EndsWith(".0") && DigitsOnly(Code.Substring(0, Code.Length - 2))) Code = Code.Substring(0, Code.Length - 2);
            // A barcode that was shown in scientific notation has already lost digits. The cell is
            // reported and not used.
            if (ProductIO.ExcelMangledNumber(Code)) { R.Note(line, Head(s, col), "barcode_excel", "warn", V); continue; }
            if (Code.Length > 32) { R.Note(line, Head(s, col), "barcode_long", "warn", V); continue; }
            if (Parts.Length > 1) R.Note(line, Head(s, col), "barcode_extra", "info", V, Parts.Length - 1);
            // Only GS1 lengths are checked. The note includes the check digit the leading digits
            // call for, so the user can compare it with the one in the cell.
            if (DigitsOnly(Code) && (Code.Length == 8 || Code.Length == 12 || Code.Length == 13 || Code.Length == 14) && !BarcodeCheck.IsValidGs1(Code))
                R.Note(line, Head(s, col), "barcode_check", "warn", Code, BarcodeCheck.CheckDigit(Code.Substring(0, Code.Length - 1)).ToString());
            // When several barcode columns are present, the first usable one wins. Later columns
            // are still checked for problems.
            if (Rec.Barcode == null) Rec.Barcode = Code;
        }

        Rec.Price = Num(row, C, "price", Sep, s, R, line, positive: true);
        Rec.Cost = Num(row, C, "cost", Sep, s, R, line, positive: true);
        Rec.Price2 = Num(row, C, "price2", Sep, s, R, line, positive: true);
        Rec.Tax = Num(row, C, "tax", Sep, s, R, line, positive: true);
        Rec.Par = Num(row, C, "par", Sep, s, R, line, positive: true);
        // Balance alone accepts negatives here. Parties reports a negative balance and drops it.
        Rec.Balance = Num(row, C, "balance", Sep, s, R, line, positive: false);    // a negative balance is judged later
        Rec.ByWeight = Flag(row, C, "byweight");
        Rec.Active = Flag(row, C, "active");

        foreach (int col in C.Of("stock"))
        {
            string V = Cell(row, col);
            if (V.Length == 0) continue;
            decimal D;
            if (!ImpText.TryNumber(V, Sep.ContainsKey(col) ? Sep[col] : ImpDecimal.Auto, out D))
            { R.Note(line, Head(s, col), "not_number", "warn", V); continue; }
            // A negative count is reported and stored as zero. The row still carries a quantity
            // for that store.
            if (D < 0) { R.Note(line, Head(s, col), "negative_stock", "warn", V); D = 0; }
            string Where = C.Branch.ContainsKey(col) ? C.Branch[col] : "";
            // A column with no branch goes to the branch chosen in the options, or to "" when none
            // was chosen.
            if (Where.Length == 0) Where = s.Options.Branch ?? "";   // the branch picked for a plain "stock" column
            decimal Before; Rec.Stocks.TryGetValue(Where, out Before); Rec.Stocks[Where] = Before + D;    // two columns on one store add up
        }
        foreach (int col in C.Of("expiry"))
        {
            string V = Cell(row, col);
            if (V.Length == 0) continue;
            // ParseDate signals failure with DateTime.MinValue, so that value can never be stored
            // as a real expiry.
            DateTime D = ImpText.ParseDate(V, Order.ContainsKey(col) ? Order[col] : ImpDateOrder.Auto);
            if (D == DateTime.MinValue) { R.Note(line, Head(s, col), "bad_date", "warn", V); continue; }
            // With several expiry columns, the last readable one wins.
            Rec.Expiry = D;
            if (D < ctx.Today) R.Note(line, Head(s, col), "expired", "info", Fmt.Date(D));
        }
        foreach (int col in C.Of("phone"))
        {
            string V = Cell(row, col);
            if (V.Length == 0 || Rec.Phone != null) continue;
            string First = (V.Split(new[] { '/', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? V).Trim();
            string Dialable = PhoneRules.ValidLocal(First, ctx.Country);
            if (Dialable == null)
            {
                // Fewer than six digits is not a number at all. A longer number that is not valid
                // for the country is kept as written, with a warning.
                if (PhoneRules.Digits(First, true).Replace("+", "").Length < 6) R.Note(line, Head(s, col), "bad_phone", "warn", V);
                else { R.Note(line, Head(s, col), "phone_country", "warn", V, ctx.Country.Name(L.LanguageOf(ctx.Locale) == "ar")); Rec.Phone = First; }
            }
            else Rec.Phone = Dialable;
        }
        foreach (int col in C.Of("email"))
        {
            string V = Cell(row, col);
            if (V.Length == 0 || Rec.Email != null) continue;
            if (EmailRx.IsMatch(V)) Rec.Email = V.ToLowerInvariant();
            else R.Note(line, Head(s, col), "bad_email", "warn", V);
        }
        return Rec;
    }

    private static bool IsDefaultVariant(string v)
    {
        string t = ProductIO.Norm(v);
        return t == "regular" || t == "defaulttitle" || t == "default";
    }

    private static string Head(ImpSession s, int index)
    {
        foreach (ImpColumn Col in s.Columns) if (Col.Index == index) return Col.Header.Length > 0 ? Col.Header : "#" + (index + 1).ToString(CultureInfo.InvariantCulture);
        return "#" + (index + 1).ToString(CultureInfo.InvariantCulture);
    }

    private static string Cell(string[] row, int i) { return i < row.Length ? ImpText.Tidy(row[i]) : ""; }

    /// The text a column carries — defused and clipped. null when blank.
    private static string Text(string[] row, Cols C, string fld, ImpSession s, ImpResult R, int line)
    {
        foreach (int col in C.Of(fld))
        {
            string V = Cell(row, col);
            if (V.Length == 0) continue;
            // Defuse changes a value that would run as a formula when the sheet is written out
            // again. The note quotes the cell as it was read.
            if (ImpText.Defuse(ref V)) R.Note(line, Head(s, col), "formula", "info", Cell(row, col));
            // Text is cut to 200 characters. Joined text is cut to 300 characters after joining.
            if (V.Length > 200) V = V.Substring(0, 200);
            if (V.Length > 0) return V;
        }
        return null;
    }

    /// Every column carrying this text joined with a mark, in column order, duplicates dropped.
    private static string Joined(string[] row, Cols C, string fld, ImpSession s, ImpResult R, int line, string sep)
    {
        List<string> Parts = new List<string>();
        foreach (int col in C.Of(fld))
        {
            string V = Cell(row, col);
            if (V.Length == 0) continue;
            if (ImpText.Defuse(ref V)) R.Note(line, Head(s, col), "formula", "info", Cell(row, col));
            if (V.Length > 0 && !Parts.Contains(V)) Parts.Add(V);
        }
        if (Parts.Count == 0) return null;
        string All = string.Join(sep, Parts.ToArray());
        return All.Length <= 300 ? All : All.Substring(0, 300);
    }

    /// The value of a numeric column — sanity-checked and rounded. null when blank or unreadable.
    /// With "positive" set a negative value is refused.
    private static decimal? Num(string[] row, Cols C, string fld, Dictionary<int, ImpDecimal> Sep, ImpSession s, ImpResult R, int line, bool positive)
    {
        foreach (int col in C.Of(fld))
        {
            string V = Cell(row, col);
            if (V.Length == 0) continue;
            decimal D;
            if (!ImpText.TryNumber(V, Sep.ContainsKey(col) ? Sep[col] : ImpDecimal.Auto, out D))
            { R.Note(line, Head(s, col), "not_number", "warn", V); continue; }
            // A negative or oversized value is skipped, and the next column carrying the same
            // field is tried.
            if (D < 0 && positive) { R.Note(line, Head(s, col), "negative", "warn", V); continue; }
            if (Math.Abs(D) > 1000000000) { R.Note(line, Head(s, col), "too_large", "warn", V); continue; }
            // Only the first readable column counts, and its value is rounded like money.
            return Money.Round(D);
        }
        return null;
    }

    /// Yes/no from a cell: 1/0, y/n, yes/no, true/false, x, ✓, نعم, لا and the like. null when blank.
    private static bool? Flag(string[] row, Cols C, string fld)
    {
        foreach (int col in C.Of(fld))
        {
            string V = ProductIO.Norm(Cell(row, col));
            if (V.Length == 0) continue;
            if (V == "1" || V == "y" || V == "yes" || V == "true" || V == "نعم" || V == "ايوه" || V == "أيوه" || V == "x" || V == "✓" || V == "on" || V == "active" || V == "हाँ" || V == "हां" || V == "ہاں" || V == "ظاهر") return true;
            if (V == "0" || V == "n" || V == "no" || V == "false" || V == "لا" || V == "off" || V == "inactive" || V == "archived" || V == "draft" || V == "नहीं" || V == "نہیں") return false;
        }
        return null;
    }

    // ------------------------------------------------------------ products

    private static void Products(List<ImpRec> recs, ImpSession s, ImpExisting ex, ImpContext ctx, ImpResult R)
    {
        string mode = ImpModes.Normalize(s.Options.Mode);
        Dictionary<string, ImpProductRef> ByBarcode = new Dictionary<string, ImpProductRef>(StringComparer.Ordinal);
        Dictionary<string, ImpProductRef> ByName = new Dictionary<string, ImpProductRef>(StringComparer.Ordinal);
        foreach (ImpProductRef Have in ex.Products)
        {
            // When two products share a barcode, the first one listed keeps it. A pack barcode
            // never displaces a unit barcode that was listed earlier.
            if (Have.Barcode.Length > 0 && !ByBarcode.ContainsKey(Have.Barcode.Trim())) ByBarcode[Have.Barcode.Trim()] = Have;
            if (Have.PackBarcode.Length > 0 && !ByBarcode.ContainsKey(Have.PackBarcode.Trim())) ByBarcode[Have.PackBarcode.Trim()] = Have;   // the box scans too
            // A variant is keyed by its parent plus its variant name. Line 692 looks variants up
            // by the parent's id, so this key works only if Parent holds that id.
            string nm = Have.IsVariant ? Have.Parent + "|" + ProductIO.Norm(Have.Variant) : ProductIO.Norm(Have.Name);
            if (nm.Length > 0 && !ByName.ContainsKey(nm)) ByName[nm] = Have;
        }
        HashSet<string> Categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string Have in ex.Categories) Categories.Add(ProductCommandsCategory(Have));
        foreach (ImpProductRef Have in ex.Products) if (Have.Category.Length > 0) Categories.Add(ProductCommandsCategory(Have.Category));

        Dictionary<string, List<ImpRec>> ByParent = new Dictionary<string, List<ImpRec>>(StringComparer.Ordinal);
        Dictionary<string, string> ParentName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (ImpRec Rec in recs)
        {
            string grp = ProductIO.Norm(Rec.Group ?? "");
            // The first named row in a group names the whole group. Later unnamed rows in that
            // group borrow the name.
            if (grp.Length > 0 && Rec.Name != null && !ParentName.ContainsKey(grp)) ParentName[grp] = Rec.Name;
            if (grp.Length > 0 && Rec.Name == null && ParentName.ContainsKey(grp)) Rec.Name = ParentName[grp];
            if (Rec.Variant == null) continue;
            // Without a group, variants sharing a product name form one family.
            string key = grp.Length > 0 ? grp : ProductIO.Norm(Rec.Name ?? "");
            if (key.Length == 0) continue;
            List<ImpRec> Doors;
            if (!ByParent.TryGetValue(key, out Doors)) { Doors = new List<ImpRec>(); ByParent[key] = Doors; }
            Doors.Add(Rec);
        }

        HashSet<string> SeenBarcode = new HashSet<string>(StringComparer.Ordinal);
        HashSet<string> SeenName = new HashSet<string>(StringComparer.Ordinal);
        Dictionary<string, ImpRec> Parents = new Dictionary<string, ImpRec>(StringComparer.Ordinal);
        foreach (ImpRec Rec in recs)
        {
            // A barcode goes to the catalog for whatever the row leaves out.
            if (Rec.Barcode != null && ctx.Catalog != null)
            {
                // A failing catalog lookup is treated as no match, so one bad lookup never stops
                // the plan.
                CatalogItem Found = null; try { Found = ctx.Catalog(Rec.Barcode); } catch (Exception) { Found = null; }
                if (Found != null)
                {
                    bool Enriched = false;
                    if (Rec.Name == null && Found.NameIn(ctx.Locale).Trim().Length > 0) { Rec.Name = Found.NameIn(ctx.Locale).Trim(); Enriched = true; }
                    if (Rec.AltName == null && Found.OtherName(ctx.Locale).Trim().Length > 0) { Rec.AltName = Found.OtherName(ctx.Locale).Trim(); Enriched = true; }
                    if (Rec.Category == null && Found.Category.Trim().Length > 0) { Rec.Category = Found.Category.Trim(); Enriched = true; }
                    if (Enriched) { Rec.Enriched = true; R.Enriched++; }
                }
            }
            // A row whose name is not set, and that is not a variant, is skipped. This check comes
            // after the catalog has had its chance to fill the name.
            if (Rec.Name == null && Rec.Variant == null) { Skip(R, Rec, "no_name", ""); continue; }
            string pkey = Rec.Variant == null ? "" : ProductIO.Norm(Rec.Group ?? "").Length > 0 ? ProductIO.Norm(Rec.Group) : ProductIO.Norm(Rec.Name ?? "");
            bool hasChildren = pkey.Length > 0 && ByParent.ContainsKey(pkey);
            // A duplicate barcode within the file is caught before name matching, so the first row
            // wins and the later row is skipped.
            if (Rec.Barcode != null && !SeenBarcode.Add(Rec.Barcode)) { Skip(R, Rec, "dup_barcode_file", Rec.Barcode); continue; }
            string key = hasChildren ? pkey + "|" + ProductIO.Norm(Rec.Variant) : ProductIO.Norm(Rec.Name);
            if (!SeenName.Add(key)) { Skip(R, Rec, "dup_name_file", hasChildren ? Rec.Name + " / " + Rec.Variant : Rec.Name); continue; }
            ImpProductRef Have2 = null; string How = "";
            if (Rec.Barcode != null && ByBarcode.TryGetValue(Rec.Barcode, out Have2)) How = "barcode";
            if (Have2 == null && !hasChildren && ByName.TryGetValue(key, out Have2)) How = "name";
            if (hasChildren)
            {
                ImpRec P;
                if (!Parents.TryGetValue(pkey, out P))
                {
                    P = new ImpRec { Row = Rec.Row, Action = "master", Name = ParentName.ContainsKey(pkey) ? ParentName[pkey] : Rec.Name, Category = Rec.Category, GroupKey = pkey, Price=Rec.Price,Cost=Rec.Cost,Unit=Rec.Unit,Description=Rec.Description };
                    // A parent is attached to an existing product of the same name unless that
                    // product is itself a variant. Only new parents count towards Masters.
                    ImpProductRef Existing; if (ByName.TryGetValue(ProductIO.Norm(P.Name ?? ""), out Existing) && !Existing.IsVariant) { P.Target = Existing.Id; P.Action = "master"; P.MatchedBy = "name"; }
                    else { if (SeenName.Contains(ProductIO.Norm(P.Name ?? ""))) { Skip(R, Rec, "dup_name_file", P.Name); continue; } R.Masters++; }
                    Parents[pkey] = P; R.Records.Add(P);
                    if (P.Category != null && P.Target.Length == 0 && Categories.Add(ProductCommandsCategory(P.Category))) R.NewCategories.Add(P.Category);
                }
                Rec.GroupKey = pkey;
                // Match within the existing parent's variants.
                if (Have2 == null && P.Target.Length > 0 && ByName.TryGetValue(P.Target + "|" + ProductIO.Norm(Rec.Variant), out Have2)) How = "variant";
            }
            else if (Rec.Variant != null && Rec.Name != null && Rec.Group == null) { Rec.Name = Rec.Name + " - " + Rec.Variant; Rec.Variant = null; }
            // Matched by name to a product that carries a different barcode: that name is taken.
            if (Have2 != null && Rec.Barcode != null && How == "name" && Have2.Barcode.Length > 0 && Have2.Barcode != Rec.Barcode) { Skip(R, Rec, "name_taken", Rec.Name, Have2.Barcode); continue; }
            if (Have2 == null)
            {
                Rec.Action = "add"; R.Add++;
                if (!(Rec.Price.HasValue)) R.Note(Rec.Row, "", "no_price", "warn", Rec.Name ?? "");
            }
            else
            {
                if (mode == "skip") { Rec.Action = "skip"; Rec.Target = Have2.Id; Rec.MatchedBy = How; R.Skip++; R.Note(Rec.Row, "", "exists_skipped", "info", Rec.Name ?? Have2.Name, Have2.Name); continue; }
                Rec.Action = "update"; Rec.Target = Have2.Id; Rec.MatchedBy = How; Changes(Rec, Have2, mode);
                // An update that changes nothing is counted as a skip, not an update.
                if (Rec.Changes.Count == 0) { Rec.Action = "skip"; R.Skip++; R.Note(Rec.Row, "", "exists_same", "info", Have2.Name); continue; }
                R.Update++;
            }
            // A tax of 0 is never reported as differing. Tax is never written, as Changes shows.
            if (Rec.Tax.HasValue && Rec.Tax.Value != ctx.Country.VatPercent && Rec.Tax.Value != 0) R.Note(Rec.Row, "", "tax_differs", "info", Rec.Tax.Value.ToString("0.##", CultureInfo.InvariantCulture), ctx.Country.VatPercentText);
            if (Rec.Category != null && Rec.Action == "add" && Categories.Add(ProductCommandsCategory(Rec.Category))) R.NewCategories.Add(Rec.Category);
            foreach (decimal Qty in Rec.Stocks.Values) if (Qty != 0) R.StockUnits += Qty;
            if (Rec.Stocks.Count > 0 && (Rec.Action == "add" || Rec.Changes.Contains("stock"))) R.StockRows++;
            if (Rec.Lot != null) R.Note(Rec.Row, "", "lot_kept", "info", Rec.Lot);
            R.Records.Add(Rec);
        }
    }

    private static string ProductCommandsCategory(string s) {
        string Path=(s??"").Trim();
        // The built-in categories are one category however a sheet capitalises them.
        foreach (string Known in new[]{"Food","Beverages","Snacks","Sweets","Essentials","General"})
            if (string.Equals(Known, Path, StringComparison.OrdinalIgnoreCase)) return Known;
        return Path;
    }

    private static void Changes(ImpRec r, ImpProductRef p, string mode)
    {
        // What the import would OVERWRITE — a difference, never "a field in the file". A sheet's
        // tax column is allowed to be wrong; the cashier's tax is not a thing to replace.
        if (r.Price.HasValue && r.Price.Value != p.Price) r.Changes.Add("price");
        if (r.Cost.HasValue && r.Cost.Value != p.Cost) r.Changes.Add("cost");
        if (r.Price2.HasValue && r.Price2.Value != p.Price2) r.Changes.Add("price2");
        foreach (KeyValuePair<string, decimal> Store in r.Stocks)
        {
            decimal Before; p.Stock.TryGetValue(Store.Key, out Before);
            if (Store.Value != Before) { r.Changes.Add("stock"); break; }
        }
        if (mode != "all") return;
        // "all" puts the rest of the row back the way the sheet says as well.
        if (r.Name != null && r.MatchedBy == "barcode" && !ProductIO.Same(r.Name, p.Name) && !p.IsVariant) r.Changes.Add("name");
        if (r.AltName != null && r.AltName != p.AltName) r.Changes.Add("altname");
        if (r.Barcode != null && p.Barcode.Length == 0) r.Changes.Add("barcode");
        if (r.Category != null &&
            !string.Equals(ProductCommandsCategory(r.Category), ProductCommandsCategory(p.Category), StringComparison.OrdinalIgnoreCase) && !p.IsVariant)
            r.Changes.Add("category");
        if (r.Unit != null && r.Unit != p.Unit) r.Changes.Add("unit");
        if (r.Description != null && r.Description != p.Description) r.Changes.Add("description");
        if (r.ByWeight.HasValue && r.ByWeight.Value != p.ByWeight) r.Changes.Add("byweight");
        if (r.Active.HasValue && r.Active.Value != p.Active) r.Changes.Add("active");
        if (r.Par.HasValue && r.Par.Value != p.Par) r.Changes.Add("par");
        // Any readable expiry counts as a change. It is not compared with what is stored.
        if (r.Expiry > DateTime.MinValue) r.Changes.Add("expiry");
    }


    private static void Skip(ImpResult R, ImpRec r, string code, string value, params object[] args)
    { r.Action = "skip"; R.Skip++; R.Note(r.Row, "", code, "error", value ?? "", args); }

    // ------------------------------------------------------------ parties

    private static void Parties(List<ImpRec> recs, ImpSession s, List<ImpPartyRef> have, ImpContext ctx, ImpResult R)
    {
        string mode = ImpModes.Normalize(s.Options.Mode);
        Dictionary<string, ImpPartyRef> ByPhone = new Dictionary<string, ImpPartyRef>(StringComparer.Ordinal);
        Dictionary<string, ImpPartyRef> ByName = new Dictionary<string, ImpPartyRef>(StringComparer.Ordinal);
        foreach (ImpPartyRef Have in have)
        {
            string Key = PhoneKey(Have.Phone, ctx);
            if (Key.Length > 0 && !ByPhone.ContainsKey(Key)) ByPhone[Key] = Have;
            string Math = ProductRules.NormName(Have.Name);
            if (Math.Length > 0 && !ByName.ContainsKey(Math)) ByName[Math] = Have;
        }
        HashSet<string> SeenPhone = new HashSet<string>(StringComparer.Ordinal), SeenName = new HashSet<string>(StringComparer.Ordinal);
        foreach (ImpRec Rec in recs)
        {
            if (Rec.Name == null)
            {
                Skip(R, Rec, "no_name", Rec.Phone ?? "");
                continue;
            }
            string Key = PhoneKey(Rec.Phone, ctx), Math = ProductRules.NormName(Rec.Name);
            if (Key.Length > 0 && !SeenPhone.Add(Key)) { Skip(R, Rec, "dup_phone_file", Rec.Phone); continue; }
            // The name check runs after the phone check, so a row repeating both an earlier phone
            // and an earlier name is reported as a duplicate phone.
            if (!SeenName.Add(Math)) { Skip(R, Rec, "dup_name_file", Rec.Name); continue; }
            ImpPartyRef Have2 = null; string How = "";
            if (Key.Length > 0 && ByPhone.TryGetValue(Key, out Have2)) How = "phone";
            ImpPartyRef ByWhom;
            // A phone match and a name match that point at different parties mean the name belongs
            // to someone else, so the row is skipped.
            if (ByName.TryGetValue(Math, out ByWhom)) { if (Have2 == null) { Have2 = ByWhom; How = "name"; } else if (Have2 != ByWhom) { Skip(R, Rec, "name_taken", Rec.Name, ByWhom.Phone); continue; } }
            // A name match is also refused when both sides have phones and the phones differ.
            if (Have2 != null && How == "name" && Key.Length > 0 && PhoneKey(Have2.Phone, ctx).Length > 0 && PhoneKey(Have2.Phone, ctx) != Key) { Skip(R, Rec, "name_taken", Rec.Name, Have2.Phone); continue; }
            // A negative opening balance is not taken — it is said and dropped.
            if (Rec.Balance.HasValue && Rec.Balance.Value < 0) { R.Note(Rec.Row, "", "negative_balance", "warn", Rec.Balance.Value.ToString("0.00", CultureInfo.InvariantCulture)); Rec.Balance = null; }
            // What has no field of its own goes into the note.
            if (Rec.Email != null) Rec.Note = Rec.Note == null ? "e-mail: " + Rec.Email : Rec.Note + " · e-mail: " + Rec.Email;
            if (Rec.Address != null) Rec.Note = Rec.Note == null ? Rec.Address : Rec.Note + " · " + Rec.Address;
            if (Rec.Code != null) Rec.Note = Rec.Note == null ? "#" + Rec.Code : Rec.Note + " · #" + Rec.Code;
            // Only a positive balance is posted for a new party.
            if (Have2 == null) { Rec.Action = "add"; R.Add++; Rec.PostBalance = Rec.Balance.HasValue && Rec.Balance > 0; }
            else
            {
                Rec.Target = Have2.Id; Rec.MatchedBy = How;
                if (mode == "skip") { Rec.Action = "skip"; R.Skip++; R.Note(Rec.Row, "", "exists_skipped", "info", Rec.Name, Have2.Name); continue; }
                Rec.Action = "update";
                if (Rec.Phone != null && Have2.Phone.Length == 0) Rec.Changes.Add("phone");
                if (Rec.Note != null && (Have2.Note ?? "").Length == 0) Rec.Changes.Add("note");
                if (Rec.TaxNo != null && (Have2.TaxNo ?? "").Length == 0) Rec.Changes.Add("taxno");
                // Outside "all", an existing note is never overwritten. It is only filled in when
                // empty.
                if (mode == "all" && Rec.Note != null && (Have2.Note ?? "").Length > 0 && Have2.Note != Rec.Note) Rec.Changes.Add("note");
                // A balance is set only in "all" mode and only when the party's balance is still
                // zero. Otherwise the existing balance is kept and this is reported.
                if (Rec.Balance.HasValue && Rec.Balance > 0) { if (mode == "all" && Have2.Balance == 0) { Rec.PostBalance = true; Rec.Changes.Add("balance"); } else R.Note(Rec.Row, "", "balance_kept", "info", Rec.Name, Have2.Balance.ToString("0.00", CultureInfo.InvariantCulture)); }
                if (Rec.Changes.Count == 0) { Rec.Action = "skip"; R.Skip++; R.Note(Rec.Row, "", "exists_same", "info", Have2.Name); continue; }
                R.Update++;
            }
            if (Rec.PostBalance) { R.Balances++; R.Owed += Rec.Balance.Value; }
            R.Records.Add(Rec);
        }
    }

    /// The phone book's key for a number — its dialable form, or the digits it is.
    public static string PhoneKey(string phone, ImpContext ctx)
    {
        if (Fmt.IsBlank(phone)) return "";
        // When the number is not valid for the country, its local digits are used as the key.
        // Numbers still match across rows and stored records whatever their format.
        return PhoneRules.ValidLocal(phone, ctx.Country) ?? PhoneRules.Local(phone, ctx.Country);
    }

    // ------------------------------------------------------------ stock rows

    private static void StockRows(List<ImpRec> recs, ImpSession s, ImpExisting ex, ImpResult R)
    {
        Dictionary<string, ImpProductRef> ByBarcode = new Dictionary<string, ImpProductRef>(StringComparer.Ordinal);
        Dictionary<string, ImpProductRef> ByName = new Dictionary<string, ImpProductRef>(StringComparer.Ordinal);
        foreach (ImpProductRef Have in ex.Products)
        {
            // Unlike in Products, barcodes here are not trimmed and pack barcodes are not keyed.
            if (Have.Barcode.Length > 0 && !ByBarcode.ContainsKey(Have.Barcode)) ByBarcode[Have.Barcode] = Have;
            string Key = ProductIO.Norm(Have.Name);
            if (Key.Length > 0 && !ByName.ContainsKey(Key)) ByName[Key] = Have;
        }
        HashSet<string> Done = new HashSet<string>(StringComparer.Ordinal);
        foreach (ImpRec Rec in recs)
        {
            ImpProductRef Found = null;
            if (Rec.Barcode != null) ByBarcode.TryGetValue(Rec.Barcode, out Found);
            // An item code is also tried as a barcode after its digits are made ASCII.
            if (Found == null && Rec.Code != null) ByBarcode.TryGetValue(ImpText.AsciiDigits(Rec.Code), out Found);
            if (Found == null && Rec.Name != null) ByName.TryGetValue(ProductIO.Norm(Rec.Name), out Found);
            if (Found == null) { Skip(R, Rec, "no_product", Rec.Barcode ?? Rec.Code ?? Rec.Name ?? ""); continue; }
            // One row per product — a product named on two rows is rejected, because its stock
            // would otherwise be written twice over.
            if (Rec.Stocks.Count == 0) { Skip(R, Rec, "no_quantity", Found.Name); continue; }
            // The duplicate check runs after the quantity check, so a row without a quantity does
            // not use up its product's one row.
            if (!Done.Add(Found.Id)) { Skip(R, Rec, "dup_product_file", Found.Name); continue; }
            Rec.Action = "update"; Rec.Target = Found.Id; Rec.Name = Found.Name;
            Rec.Changes.Add("stock");
            // Every store's quantity counts toward the total.
            foreach (decimal Add in Rec.Stocks.Values) R.StockUnits += Add;
            R.StockRows++; R.Update++;
            R.Records.Add(Rec);
        }
    }
}
}
