using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Localisation. Locale tables are JSON objects embedded in the assembly as
    /// <c>strings/&lt;locale&gt;.json</c>.
    ///
    /// Order of precedence, per key: along the locale's chain (the locale, its
    /// language, English), the country pack's text first, then the embedded table.
    /// </summary>
    public static class L
    {
        static readonly object Gate = new object();
        static readonly Dictionary<string, Dictionary<string, string>> _tables
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        static readonly Dictionary<string, LocaleStrings> _for
            = new Dictionary<string, LocaleStrings>(StringComparer.Ordinal);

        static string _locale;
        static string[] _shipped;

        /// <summary>Active locale. The type named L for the sake of <c>L.T(...)</c>.</summary>
        public static string Locale
        {
            // Until a locale is set, the brand's default is taken and kept.
            get { return _locale ?? (_locale = BrandPack.DefaultLanguage); }
            // Stored canonical, so "EN_us" and "en-US" name the same table.
            set { _locale = Canonical(value); }
        }

        /// <summary>True when the active locale's language is Arabic (any region).</summary>
        public static bool IsArabic
        {
            get { return LanguageOf(Locale) == "ar"; }
            // Setting false goes to English, not back to whatever non-Arabic locale was active.
            set { Locale = value ? ArabicLocale : English; }
        }
        public static bool IsRtl { get { return IsRtlLocale(Locale); } }
        public static string UiFont { get { return UiFonts[0]; } }
        public static string[] UiFonts { get { return UiFontsFor(Locale); } }

        public const string English = "en";
        const string Prefix = "strings/";

        /// <summary>The first Arabic locale among the brand's languages, else the
        /// bare language.</summary>
        public static string ArabicLocale
        {
            get
            {
                foreach (string l in BrandPack.Languages)
                    if (LanguageOf(l) == "ar") return l;
                return "ar";
            }
        }

        /// <summary>Loads the active locale's table.</summary>
        public static void Load()
        {
            Table(Locale);
        }

        /// <summary>Resolve the saved setting against what is shipped, then load.</summary>
        public static void Init()
        {
            Locale = Resolve(Host.Settings.Get("language", ""));
        }

        /// <summary>
        /// Matches a saved language setting against the brand's languages: an exact
        /// locale first, then the first locale of the same language, else the default.
        /// </summary>
        public static string Resolve(string setting)
        {
            string want = Canonical(setting);
            string[] shipped = BrandPack.Languages;
            // An empty or blank setting falls straight to the default without trying to match.
            if (want.Length == 0) return BrandPack.DefaultLanguage;
            foreach (string l in shipped)
                if (string.Equals(l, want, StringComparison.OrdinalIgnoreCase)) return l;
            string lang = LanguageOf(want);
            foreach (string l in shipped)
                if (LanguageOf(l) == lang) return l;
            return BrandPack.DefaultLanguage;
        }

        /// <summary>How a language is written to the settings file. A language that
        /// currently has one variant is written bare — <c>en</c> rather than
        /// <c>en-US</c>. Resolve accepts both.</summary>
        public static string SettingValue(string locale)
        {
            string loc = Canonical(locale);
            string lang = LanguageOf(loc);
            int variants = 0;
            foreach (string l in BrandPack.Languages)
                if (LanguageOf(l) == lang) variants++;
            // With two variants of a language both are written in full, so the saved value still
            // picks one of them.
            return variants == 1 ? lang : loc;
        }

        /// <summary>A language's own name — what someone stranded in the other language
        /// can actually read, so the switch never asks them for English first.</summary>
        public static string NativeName(string locale)
        {
            switch (LanguageOf(locale))
            {
                case "ar": return "\u0627\u0644\u0639\u0631\u0628\u064a\u0629";
                case "en": return "English";
                case "hi": return "\u0939\u093f\u0928\u094d\u0926\u0940";
                case "ur": return "\u0627\u0631\u062f\u0648";
                case "ml": return "\u0d2e\u0d32\u0d2f\u0d3e\u0d33\u0d02";
                case "bn": return "\u09ac\u09be\u0982\u09b2\u09be";
            }
            // Languages without a listed name fall back to the locale text itself.
            return locale;
        }

        /// <summary>Every locale shipped embedded in this build, sorted.</summary>
        public static string[] Locales
        {
            get
            {
                // Computed once; the embedded resources cannot change while the assembly is
                // loaded.
                if (_shipped != null) return _shipped;
                var names = new List<string>();
                foreach (string r in typeof(L).Assembly.GetManifestResourceNames())
                {
                    if (!r.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                    if (!r.EndsWith(".json", StringComparison.Ordinal)) continue;
                    // The length arithmetic strips the prefix and the five characters of ".json".
                    names.Add(r.Substring(Prefix.Length, r.Length - Prefix.Length - 5));
                }
                names.Sort(StringComparer.Ordinal);
                return _shipped = names.ToArray();
            }
        }

        /// <summary>The string for the active locale; the key itself if it exists nowhere.</summary>
        public static string T(string key)
        {
            return Find(key, Locale, true) ?? key;
        }

        public static string T(string key, params object[] args)
        {
            string template = T(key);
            try
            {
                return string.Format(Fmt.Inv, template, args);
            }
            catch (FormatException)
            {
                // A template may name more placeholders than were given; the missing
                // ones print empty.
                var pad = new object[10];
                for (int i = 0; i < pad.Length; i++)
                    pad[i] = args != null && i < args.Length ? args[i] : "";
                try { return string.Format(Fmt.Inv, template, pad); }
                catch (FormatException) { return template; }
            }
        }

        public static bool Has(string key)
        {
            return Find(key, Locale, true) != null;
        }

        public static string Get(string key, bool arabic)
        {
            return Find(key, arabic ? ArabicLocale : English, true);
        }

        public static string GetIn(string key, string locale)
        {
            return Find(key, locale, true);
        }

        public static string TableOnly(string key, bool arabic)
        {
            return Find(key, arabic ? ArabicLocale : English, false);
        }

        /// <summary>
        /// The translated word for a department name: the table's <c>cat_</c> key,
        /// else the country's name for it, else the category exactly as stored.
        /// </summary>
        public static string Cat(string category)
        {
            // The country is not consulted for the cat_ key itself, only for its own category
            // naming afterwards.
            return Find("cat_" + category, Locale, false) ?? Host.Country.CategoryName(category, Locale) ?? category;
        }

        /// <summary>
        /// The department name a row is filed under, for a word as shown; answered by
        /// the country.
        /// </summary>
        public static string CatWord(string shown)
        {
            return Host.Country.CategoryWord(shown, Locale);
        }

        /// <summary>One cached strings object per locale, readable without changing
        /// the active locale.</summary>
        public static LocaleStrings For(string locale)
        {
            string canon = Canonical(locale);
            // An empty locale caches under English rather than an empty key.
            if (canon.Length == 0) canon = English;
            lock (Gate)
            {
                LocaleStrings ls;
                if (!_for.TryGetValue(canon, out ls)) _for[canon] = ls = new LocaleStrings(canon);
                return ls;
            }
        }

        internal static string Find(string key, string locale, bool country)
        {
            if (key == null) return null;

            // Table-only lookups pass false, which skips country text but still fills country
            // tokens in table strings.
            CountryPack def = country ? Host.Country : null;
            // Along the chain, the country's own text beats the embedded table.
            foreach (string l in Chain(locale))
            {
                string v;
                if (def != null && (v = def.Text(key, l)) != null)
                    return v.IndexOf('{') < 0 ? v : CountryTokens.Fill(BrandTokens(v, l), l, def);
                if (Table(l).TryGetValue(key, out v))
                    return CountryTokens.Has(v) ? CountryTokens.Fill(v, l, def ?? Host.Country) : v;
            }
            return null;
        }

        /// <summary>
        /// The locales a key is looked up in, most specific first — the locale, then
        /// its language, then English.
        /// </summary>
        public static string[] Chain(string locale)
        {
            string loc = Canonical(locale);
            string lang = LanguageOf(loc);

            var chain = new List<string>();
            // For "ar-SA" the chain is ar-SA, ar, en; for "en-GB" it is en-GB, en; an empty locale
            // yields just en.
            if (loc.Length > 0) chain.Add(loc);
            if (lang.Length > 0 && lang != loc) chain.Add(lang);
            if (!chain.Contains(English)) chain.Add(English);
            return chain.ToArray();
        }

        public static string LanguageOf(string locale)
        {
            string loc = (locale ?? "").Trim();
            // Both '-' and '_' separate language from region, so "pt_BR" and "pt-BR" give the same
            // language.
            int dash = loc.IndexOfAny(new char[] { '-', '_' });
            string lang = dash < 0 ? loc : loc.Substring(0, dash);
            return lang.ToLowerInvariant();
        }

        public static string Canonical(string locale)
        {
            string loc = (locale ?? "").Trim();
            if (loc.Length == 0) return "";
            int dash = loc.IndexOfAny(new char[] { '-', '_' });
            if (dash < 0) return loc.ToLowerInvariant();
            // Everything after the first separator is upper-cased as one piece, so "zh-hant-tw"
            // becomes "zh-HANT-TW".
            return loc.Substring(0, dash).ToLowerInvariant() + "-" + loc.Substring(dash + 1).ToUpperInvariant();
        }

        /// <summary>Whether a locale reads from right to left — Arabic, Urdu, Farsi
        /// and Hebrew.</summary>
        public static bool IsRtlLocale(string locale)
        {
            string l = LanguageOf(locale);
            return l == "ar" || l == "ur" || l == "fa" || l == "he";
        }

        /// <summary>The faces every string is drawn with for a locale, in order of
        /// preference.</summary>
        public static string[] UiFontsFor(string locale)
        {
            switch (LanguageOf(locale))
            {
                case "ar": case "ur":
                    // Urdu shares the Arabic face here.
                    return new string[] { "Tahoma" };
                case "hi":
                    return new string[] { "Nirmala UI", "Mangal" };
                case "ml":
                    return new string[] { "Nirmala UI", "Kartika" };
                case "bn":
                    return new string[] { "Nirmala UI", "Vrinda" };
                default:
                    return new string[] { "Segoe UI" };
            }
        }

        static Dictionary<string, string> Table(string locale)
        {
            // Loading happens inside the lock, so two threads asking for the same locale never
            // load it twice.
            lock (Gate)
            {
                Dictionary<string, string> t;
                if (_tables.TryGetValue(locale, out t)) return t;
                t = Load(locale);
                _tables[locale] = t;
                return t;
            }
        }

        static Dictionary<string, string> Load(string locale)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using (Stream s = typeof(L).Assembly.GetManifestResourceStream(Prefix + locale + ".json"))
                {
                    // A locale with no embedded table caches as empty, and lookups fall through to
                    // the next locale in the chain.
                    if (s == null) return d;
                    string text;
                    using (var sr = new StreamReader(s, Encoding.UTF8)) text = sr.ReadToEnd();
                    foreach (KeyValuePair<string, object> kv in JsonText.ParseObject(text))
                    {
                        // Non-string JSON values are dropped, so a nested object or number under a
                        // key never becomes text.
                        string v = kv.Value as string;
                        // Brand tokens are filled once at load; changing the brand afterwards
                        // needs ResetForTests to take effect.
                        if (v != null) d[kv.Key] = v.IndexOf('{') < 0 ? v : BrandTokens(v, locale);
                    }
                }
            }
            catch { /* a broken table must not break printing */ }
            return d;
        }

        /// <summary>
        /// Fills the brand tokens a string may carry — the online and desktop labels
        /// in the locale's own words, the brand name and its link and site hosts.
        /// </summary>
        static string BrandTokens(string v, string locale)
        {
            return v.Replace("{online}", BrandPack.OnlineLabel(locale))
                    .Replace("{desktop}", BrandPack.DesktopLabel(locale))
                    .Replace("{brand}", BrandPack.Name)
                    .Replace("{link_host}", BrandPack.LinkHost)
                    .Replace("{site_host}", BrandPack.SiteHost);
        }

        /// <summary>For the build's own tests: set or clear one key.</summary>
        internal static void SetForTests(string locale, string key, string value)
        {
            Dictionary<string, string> t = Table(Canonical(locale));
            // The table is shared with every cached lookup, so the change is seen at once by all
            // callers.
            lock (Gate) { if (value == null) t.Remove(key); else t[key] = value; }
        }

        /// <summary>Forget the cached tables.</summary>
        internal static void ResetForTests()
        {
            lock (Gate) { _tables.Clear(); _for.Clear(); }
        }
    }

    /// <summary>
    /// One locale's strings, readable without making it current. The lookup itself
    /// lives on L.
    /// </summary>
    public sealed class LocaleStrings
    {
        public readonly string Locale;

        internal LocaleStrings(string locale) { Locale = locale; }

        public bool IsRtl { get { return L.IsRtlLocale(Locale); } }
        public bool IsArabic { get { return L.LanguageOf(Locale) == "ar"; } }
        public string UiFont { get { return L.UiFontsFor(Locale)[0]; } }
        public string[] Chain { get { return L.Chain(Locale); } }

        public string T(string key)
        {
            return L.Find(key, Locale, true) ?? key;
        }

        public string T(string key, params object[] args)
        {
            // Unlike L.T, a template with more placeholders than arguments throws here.
            return string.Format(Fmt.Inv, T(key), args);
        }

        /// <summary>The word for a key without formatting; null where it exists nowhere.</summary>
        public string Get(string key)
        {
            return L.Find(key, Locale, true);
        }

        /// <summary>Whether the key is found anywhere along this locale's chain.</summary>
        public bool Has(string key)
        {
            return L.Find(key, Locale, true) != null;
        }

        public string Cat(string category)
        {
            // Unlike L.Cat, the country's category name is not consulted.
            return L.Find("cat_" + category, Locale, false) ?? category;
        }
    }

    /// <summary>
    /// Performs the arithmetic that turns raw business records into the figures the
    /// customer, supplier and expenses screens display. Deliberately free of any
    /// screen, database or printer reference, so every figure is provable from a
    /// handful of rows without opening the application: a balance is the signed sum
    /// of the customer's entries, a supplier's list figure is the signed sum of that
    /// supplier's entries, and a period expense total is the sum of the entries
    /// whose recorded time falls inside the inclusive window.
    /// </summary>
    public static class Ledgers
    {
        /// <summary>
        /// Returns this customer's own entries, in the order they were recorded:
        /// each customer sees only the rows carrying their identifier, so one
        /// customer's statement never shows another's activity.
        /// </summary>
        public static List<CreditEntry> CreditFor(List<CreditEntry> all, string customerId)
        {
            var r = new List<CreditEntry>();
            foreach (CreditEntry c in all) if (c.CustomerId == customerId) r.Add(c);
            return r;
        }

        /// <summary>
        /// Brings every customer's balance and last activity up to date from the
        /// ledger and returns the same list: a positive balance still owing, last
        /// activity the most recent entry time for that customer.
        /// </summary>
        public static List<Customer> CustomersWithBalances(List<Customer> customers, List<CreditEntry> ledger)
        {
            // one pass over the ledger, not one per customer against the whole ledger
            var balances = new Dictionary<string, decimal>();
            var activity = new Dictionary<string, DateTime>();
            foreach (CreditEntry e in ledger)
            {
                // A missing key leaves b at zero, so a customer's first entry starts from nothing.
                decimal b; balances.TryGetValue(e.CustomerId, out b);
                balances[e.CustomerId] = b + e.Signed;
                DateTime d; activity.TryGetValue(e.CustomerId, out d);
                // The default DateTime is earlier than any real time, so the first entry always
                // sets activity.
                if (e.Time > d) activity[e.CustomerId] = e.Time;
            }
            foreach (Customer c in customers)
            {
                decimal b; balances.TryGetValue(c.Id, out b); c.Balance = b;
                // A customer with no entries gets balance zero and DateTime.MinValue as last
                // activity.
                DateTime d; activity.TryGetValue(c.Id, out d); c.LastActivity = d;
            }
            return customers;
        }

        /// <summary>
        /// The real balance for one customer: the signed sum of every ledger entry
        /// naming that customer (charges add, payments and returns reduce).
        /// </summary>
        public static decimal CustomerBalance(List<CreditEntry> ledger, string customerId)
        {
            decimal total = 0m;
            foreach (CreditEntry e in ledger) if (e.CustomerId == customerId) total += e.Signed;
            return total;
        }

        /// <summary>
        /// Charges owed for this till's completed credit sales that have no charge on
        /// the ledger and were not voided. The returned entries are not yet recorded.
        /// </summary>
        public static List<CreditEntry> MissingCharges(IEnumerable<Sale> records, List<CreditEntry> ledger, string tillId, DateTime time)
        {
            var r = new List<CreditEntry>();
            if (records == null || string.IsNullOrEmpty(tillId)) return r;
            var charged = new HashSet<int>();
            if (ledger != null) foreach (CreditEntry e in ledger)
                if (e.Type == "CHARGE" && e.ReceiptNo > 0) charged.Add(e.ReceiptNo);
            var voided = new HashSet<int>();
            var all = new List<Sale>(records);
            // Voids are collected from the whole batch first, so a void listed after its sale
            // still suppresses the charge.
            foreach (Sale s in all) if (s.Kind == "VOID") voided.Add(s.ReceiptNo);
            foreach (Sale s in all)
            {
                if (s.Kind != "SALE" || s.Tender != "CREDIT" || Fmt.IsBlank(s.CustomerId) || s.ReceiptNo <= 0) continue;
                if (s.Stamp == null || s.Stamp.Till != tillId) continue;
                if (charged.Contains(s.ReceiptNo) || voided.Contains(s.ReceiptNo)) continue;
                // A zero or negative total needs no charge.
                if (s.Total <= 0) continue;
                r.Add(new CreditEntry { Time = time, Type = "CHARGE", CustomerId = s.CustomerId,
                    CustomerName = s.CustomerName, Amount = s.Total, ReceiptNo = s.ReceiptNo, Note = "" });
                // Marking the receipt stops a duplicate sale row in the same batch from producing
                // a second charge.
                charged.Add(s.ReceiptNo);
            }
            return r;
        }

        /// <summary>
        /// Reversals owed for this till's credit-sale void records that have no
        /// matching reversal on the ledger, so a completed void never leaves the
        /// customer's balance short by the original charge. The sale is named by its
        /// receipt number.
        /// </summary>
        public static List<CreditEntry> MissingVoidReversals(IEnumerable<Sale> records, List<CreditEntry> ledger, string tillId, DateTime time)
        {
            var r = new List<CreditEntry>();
            if (records == null || string.IsNullOrEmpty(tillId)) return r;
            // Every reversal already decided in this batch counts as recorded.
            var consulted = ledger != null ? new List<CreditEntry>(ledger) : new List<CreditEntry>();
            foreach (Sale s in records)
            {
                if (s.Kind != "VOID" || s.Tender != "CREDIT" || s.ReceiptNo <= 0) continue;
                if (s.Stamp == null || s.Stamp.Till != tillId) continue;
                CreditEntry e = VoidReversal(consulted, s.ReceiptNo, s.CustomerId, time);
                if (e == null) continue;
                r.Add(e);
                // Adding the new reversal means a second void row for the same receipt finds it
                // and yields nothing.
                consulted.Add(e);
            }
            return r;
        }

        /// <summary>
        /// Returns the VOID entry reversing a credit sale, or null when none is owed:
        /// either no charge on the ledger names that receipt in the first place, or
        /// a void entry for it is already recorded. The reversal names the customer
        /// of the first matching charge; when a customer is given, only that
        /// customer's entries count.
        /// </summary>
        public static CreditEntry VoidReversal(List<CreditEntry> ledger, int receiptNo, string customerId, DateTime time)
        {
            if (receiptNo <= 0) return null;
            decimal charged = 0m;
            CreditEntry first = null;
            foreach (CreditEntry e in ledger)
            {
                if (e.ReceiptNo != receiptNo) continue;
                if (!Fmt.IsBlank(customerId) && e.CustomerId != customerId) continue;
                // Any existing VOID for the receipt ends the search at once, even if more charges
                // follow it.
                if (e.Type == "VOID") return null;
                // Several charges on one receipt add up; two charges of 10 and 5 give a reversal
                // of 15.
                if (e.Type == "CHARGE") { charged += e.Amount; if (first == null) first = e; }
            }
            if (first == null || charged <= 0) return null;
            return new CreditEntry { Time = time, Type = "VOID", CustomerId = first.CustomerId,
                CustomerName = first.CustomerName, Amount = charged, ReceiptNo = receiptNo,
                Note = L.T("st_void", receiptNo) };
        }

        /// <summary>
        /// The ledger credit for a refund, or null when none is owed: nothing to
        /// refund, or the ledger already holds a reducing entry for
        /// <paramref name="returnReceiptNo"/>, so a second save of the same return
        /// does not double-credit the account.
        /// </summary>
        public static CreditEntry ReturnCredit(List<CreditEntry> ledger, int returnReceiptNo, int saleReceiptNo, string customerId, string customerName, decimal refund, DateTime time)
        {
            if (returnReceiptNo <= 0 || refund <= 0) return null;
            foreach (CreditEntry e in ledger)
                if (e.ReceiptNo == returnReceiptNo && e.Reduces
                    && (Fmt.IsBlank(customerId) || e.CustomerId == customerId)) return null;
            return new CreditEntry { Time = time, Type = "RETURN", CustomerId = customerId ?? "",
                CustomerName = customerName ?? "", Amount = refund, ReceiptNo = returnReceiptNo,
                Note = L.T("return_note", saleReceiptNo) };
        }

        /// <summary>
        /// A ledger entry's own words, as the screens show them.
        /// </summary>
        public static string Describe(CreditEntry e)
        {
            string ins = InsText.Describe(e, L.T);
            // Text from InsText takes precedence over every type below.
            if (ins.Length > 0) return ins;
            if (e.Type == "PAYMENT") return L.T("payment");
            if (e.Type == "VOID") return L.T("st_void", e.ReceiptNo);
            if (e.Type == "RETURN")
                return Fmt.IsBlank(e.Note) ? L.T("st_return", e.ReceiptNo) : e.Note;
            // Any other type shows as a receipt when it has a number, else as a plain charge.
            return e.ReceiptNo > 0 ? L.T("st_receipt", e.ReceiptNo) : L.T("charge");
        }

        /// <summary>
        /// Performs the same signed sum as <see cref="CustomerBalance"/>, but per
        /// supplier identifier, so a supplier may be shown what it is currently
        /// owed without recomputing every balance from its entries one at a time.
        /// </summary>
        public static Dictionary<string, decimal> SupplierBalances(List<PayableEntry> payables)
        {
            var r = new Dictionary<string, decimal>();
            foreach (PayableEntry p in payables)
            {
                decimal b; r.TryGetValue(p.SupplierId, out b);
                r[p.SupplierId] = b + p.Signed;
            }
            return r;
        }

        /// <summary>
        /// Gives the total amount currently owed across all suppliers — the sum of
        /// each supplier's positive balance, so a supplier already paid off contributes
        /// nothing rather than reducing the figure shown to the operator.
        /// </summary>
        public static decimal TotalOwedToSuppliers(List<PayableEntry> payables)
        {
            decimal t = 0m;
            // Balances of -20 and 50 give 50, not 30.
            foreach (decimal b in SupplierBalances(payables).Values) if (b > 0) t += b;
            return t;
        }

        /// <summary>
        /// Sums the amounts of the expenses whose recorded time falls within the
        /// inclusive window from..to, compared by the calendar date alone so that an
        /// expense at any time during either boundary date is still counted.
        /// </summary>
        public static decimal ExpensesBetween(List<Expense> expenses, DateTime from, DateTime to)
        {
            decimal t = 0m;
            // Only the dates are compared, so a to of midnight still counts that whole day.
            foreach (Expense e in expenses) if (e.Time.Date >= from.Date && e.Time.Date <= to.Date) t += e.Amount;
            return t;
        }
    }
}
