using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>
    /// Everything the till needs to know about one country: currency, tax, markup
    /// taxation, phone formats, clock and the wording that differs between countries.
    /// One data file per country, embedded in the build (<c>countries/XX.json</c>), so
    /// the till works with no Internet and you can add a country by adding one file.
    /// Packs are resolved through <see cref="CountryPacks.Of"/>.
    /// </summary>
    public sealed class CountryPack
    {
        /// <summary>ISO code of the country.</summary>
        public string Code = "EG";

        /// <summary>Display names in each language.</summary>
        public string NameAr = "";

        /// <summary>Display names in each language.</summary>
        public string NameEn = "";

        /// <summary>ISO code of the country's currency.</summary>
        public string CurrencyCode = "EGP";

        /// <summary>How the currency is written in Arabic.</summary>
        public string CurrencySymbolAr = "ج.م";

        /// <summary>How the currency is written in Latin script.</summary>
        public string CurrencySymbolEn = "EGP";

        /// <summary>Digits after the point of the money's smallest unit (Egypt 2: piastre).</summary>
        public int MinorDigits = 2;

        /// <summary>The step cash totals are rounded to; zero means no cash rounding.</summary>
        public decimal CashRounding;

        /// <summary>The smallest grain a price is entered, shown and rounded in: 0.25 for a
        /// currency that quotes a quarter of its unit (Egypt), 1 for the unit itself,
        /// 0.01 for a tiny currency that quotes a hundredth. The country's call, not
        /// the shopkeeper's setting, because it is how the country's customers read a
        /// price.</summary>
        public decimal PriceStep = 0.25M;

        /// <summary>Other spellings this country's symbol arrives in (currency exchange, files brought in from elsewhere).</summary>
        public string[] CurrencyAliases = new string[0];
        /// <summary>
        /// Short Arabic currency mark, kept apart from the full symbol; the country file's currency
        /// "short_ar" replaces it.
        /// </summary>
        public string CurrencyShortAr = "ج";
        /// <summary>
        /// Words keyed by locale; Word falls back from the full locale to its language, then to
        /// "en", then to empty.
        /// </summary>
        public Dictionary<string, string> CurrencyNames = Words("pounds", "جنيه", "पाउंड", "پاؤنڈ");
        public Dictionary<string, string> MinorNames = Words("piastre", "القرش", "पियास्टर", "پیاسٹر");
        public Dictionary<string, string> MinorPlurals = Words("piasters", "القروش", "पियास्टर", "پیاسٹر");

        /// <summary>VAT percent this country's law puts on most goods (Egypt 14); 0 means not VAT-registered.</summary>
        public decimal VatPercent = 14M;
        /// <summary>
        /// Read from the tax section's "vat_on_by_default"; false unless the country file sets it.
        /// </summary>
        public bool VatOnByDefault;
        /// <summary>
        /// Feeds DefaultVatMode: true gives "included", false gives "added".
        /// </summary>
        public bool VatInclusiveByDefault = true;

        /// <summary>Some restaurants add a service charge on top of VAT (Egypt ~12).</summary>
        public decimal ServicePercent = 12M;

        /// <summary>The invoice field for the tax number (Egypt: رقم التسجيل الضريبي).</summary>
        public string TaxIdLabelAr = "";
        public string TaxIdLabelEn = "";
        public int TaxIdDigits;

        /// <summary>Where the signed invoice goes: "" sends nothing, "eta" is Egypt's scheme.</summary>
        public string EInvoiceScheme = "";

        /// <summary>Whether a deposit is taxed by default.</summary>
        public bool DepositVatByDefault = true;

        /// <summary>Default markup taxation for items that have none of their own.</summary>
        public string MarkupTaxDefault = "cbe";

        /// <summary>This country's dial code ("20" egypt).</summary>
        public string PhoneCountryCode = "20";

        /// <summary>Mobile numbers: the prefix, the pattern a national number matches and
        /// its digit count. Egypt's pattern is the mobile operators' ranges.</summary>
        public string MobilePrefix = "01";
        /// <summary>
        /// Replaced whole, not merged, when the country file gives a "mobile_pattern"; an empty
        /// pattern keeps this one.
        /// </summary>
        public Regex Mobile = new Regex(@"^01[0125]\d{8}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A digit count, kept alongside the pattern and set separately by the file; the pattern is
        /// not checked against it.
        /// </summary>
        public int MobileNationalDigits = 10;

        /// <summary>Egypt's landline zones plus house numbers.</summary>
        public Regex Landline = new Regex(@"^0[2-9]\d{7,8}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Min and max bound a landline's digit count; Egypt's pattern allows 9 or 10 digits,
        /// matching these.
        /// </summary>
        public int LandlineMinDigits = 9;
        public int LandlineMaxDigits = 10;

        /// <summary>Windows time zone the printed clock follows.</summary>
        public string TimeZoneWindows = "Egypt Standard Time";
        /// <summary>
        /// IANA name of the same zone, for platforms that use IANA ids instead of Windows ones.
        /// </summary>
        public string TimeZoneIana = "Africa/Cairo";
        /// <summary>
        /// Whole hours only; FallbackOffset turns this into a TimeSpan used when neither zone name
        /// can be found.
        /// </summary>
        public int UtcOffsetFallbackHours = 3;

        /// <summary>First day of the shop's week (Egypt: Saturday).</summary>
        public DayOfWeek WeekStart = DayOfWeek.Saturday;

        /// <summary>Shop-local date format.</summary>
        public string DateFormat = "yyyy-MM-dd";

        /// <summary>Languages this country's forms offer.</summary>
        public string[] Languages = new[] { "ar", "en" };

        /// <summary>Words this country's forms print differently: an Arabic and an English phrase per key,
        /// read from the country file's <c>texts</c> map; see <see cref="Text(string,bool)"/>.</summary>
        public readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>The same kind of words given per locale: for keys the country file
        /// writes as a map of locale to text.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> TextsByLocale = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>Category names per locale: the stored category word mapped to the name shown.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> CategoryNames = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>QR wallets/apps this country offers (tags: fawry, geidea, paymob, simulator…); empty offers none.</summary>
        public string[] PayQr = new string[0];

        /// <summary>Card-terminal integrations offered; empty offers none.</summary>
        public string[] PayTerminals = new string[0];

        /// <summary>Where orders come from in this country (delivery apps and the like), from the country file.</summary>
        public List<OrderChannel> OrderChannels = new List<OrderChannel>();

        /// <summary>The name a stored category word is shown under in the locale, or null
        /// when it shows as stored (Arabic, or no name given).</summary>
        public string CategoryName(string word, string locale)
        {
            // No translations means every word shows as stored, so skip the locale chain.
            if (string.IsNullOrEmpty(word) || CategoryNames.Count == 0) return null;
            string key = word.Trim();
            // Walks the locale's fallback chain in order; the first match wins.
            foreach (string loc in L.Chain(locale))
            {
                // Reaching an Arabic locale in the chain stops the search: category words are
                // stored in Arabic and shown unchanged.
                if (L.LanguageOf(loc) == "ar") return null;
                Dictionary<string, string> names;
                string name;
                if (CategoryNames.TryGetValue(loc, out names) && names.TryGetValue(key, out name) && !string.IsNullOrEmpty(name))
                    return name;
            }
            return null;
        }

        /// <summary>The stored category word behind a name shown in the locale, or null
        /// when the shown name is not a translation.</summary>
        public string CategoryWord(string shown, string locale)
        {
            // Reverse of CategoryName; the same early exits apply.
            if (string.IsNullOrEmpty(shown) || CategoryNames.Count == 0) return null;
            string name = shown.Trim();
            foreach (string loc in L.Chain(locale))
            {
                // An Arabic name is the stored word itself, so there is nothing to map back.
                if (L.LanguageOf(loc) == "ar") return null;
                Dictionary<string, string> names;
                if (CategoryNames.TryGetValue(loc, out names))
                    foreach (var kv in names)
                        if (string.Equals(kv.Value, name, StringComparison.OrdinalIgnoreCase)) return kv.Key;
            }
            return null;
        }

        /// <summary>Display name for arabic or english.</summary>
        public string Name(bool ar)
        {
            return ar ? NameAr : NameEn;
        }

        /// <summary>Currency symbol for arabic or english.</summary>
        public string CurrencySymbol(bool ar)
        {
            return ar ? CurrencySymbolAr : CurrencySymbolEn;
        }

        /// <summary>The currency notation the user's locale writes.</summary>
        public string CurrencySymbolIn(string locale)
        {
            return CurrencySymbol(L.LanguageOf(locale) == "ar");
        }

        /// <summary>This country's currency word in the locale's own language.</summary>
        public string CurrencyName(string locale) { return Word(CurrencyNames, locale); }

        /// <summary>This country's smallest currency word in the locale's own language.</summary>
        public string MinorName(string locale) { return Word(MinorNames, locale); }

        /// <summary>This country's smallest currency words in their plural in the locale's own language.</summary>
        public string MinorPlural(string locale) { return Word(MinorPlurals, locale); }

        /// <summary>
        /// Keys are exactly "en", "ar", "hi" and "ur", the forms Word looks up.
        /// </summary>
        static Dictionary<string, string> Words(string en, string ar, string hi, string ur)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal) { { "en", en }, { "ar", ar }, { "hi", hi }, { "ur", ur } };
        }

        static string Word(Dictionary<string, string> d, string locale)
        {
            string v;
            string loc = L.Canonical(locale);
            // An exact locale such as "ar-EG" is tried first, and only when the canonical form is
            // not empty.
            if (loc.Length > 0 && d.TryGetValue(loc, out v)) return v;
            // Then its bare language, e.g. "ar" for "ar-EG".
            if (d.TryGetValue(L.LanguageOf(loc), out v)) return v;
            // English is the last resort; a map without "en" gives an empty string, never null.
            return d.TryGetValue("en", out v) ? v : "";
        }

        /// <summary>The VAT rate, invariant-formatted for writing.</summary>
        public string VatPercentText
        {
            // Invariant "0.##" writes 14 as "14" and 12.5 as "12.5", the form Parse reads back as
            // a default.
            get { return VatPercent.ToString("0.##", CultureInfo.InvariantCulture); }
        }

        /// <summary>The service rate, invariant-formatted for writing.</summary>
        public string ServicePercentText
        {
            get { return ServicePercent.ToString("0.##", CultureInfo.InvariantCulture); }
        }

        /// <summary>The library value behind "VAT included" for a fresh shop.</summary>
        public string DefaultVatMode
        {
            get { return VatInclusiveByDefault ? "included" : "added"; }
        }

        /// <summary>The tax number's label in the user's language.</summary>
        public string TaxIdLabel(bool ar)
        {
            return ar ? TaxIdLabelAr : TaxIdLabelEn;
        }

        /// <summary>Whether this country's invoices go to an e-invoicing scheme.</summary>
        public bool HasEInvoice
        {
            // Parse trims and lower-cases the scheme, so any non-empty value counts as a scheme.
            get { return EInvoiceScheme.Length > 0; }
        }

        /// <summary>Whole minor units in one whole unit: 100 in Egypt (digits 2).</summary>
        public decimal MinorScale
        {
            get
            {
                decimal s = 1;
                // 10 raised to MinorDigits: 2 gives 100, 3 gives 1000, 0 gives 1.
                for (int i = 0; i < MinorDigits; i++) s *= 10;
                return s;
            }
        }

        /// <summary>Whether a stored currency value is this country's own money, in any
        /// spelling: its code, its symbol in any script, or a country alias (EGP, ج.م, L.E.).
        /// An empty value counts as the home money.</summary>
        public bool IsHomeCurrency(string currency)
        {
            string c = (currency ?? "").Trim();
            // A blank currency is taken as home money, so older rows with no currency stay local.
            if (c.Length == 0) return true;
            // The code and aliases ignore case; the Arabic and Latin symbols must match exactly.
            if (c.Equals(CurrencyCode, StringComparison.OrdinalIgnoreCase) ||
                c == CurrencySymbolAr || c == CurrencySymbolEn) return true;
            foreach (string a in CurrencyAliases)
                if (c.Equals(a, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>This country's fixed form text in the requested language (null if undefined).</summary>
        public string Text(string key, bool ar)
        {
            if (key == null) return null;
            string[] t;
            // A pair needs both cells; a missing or short pair falls to the per-locale map when
            // the key has one there.
            if (!Texts.TryGetValue(key, out t) || t == null || t.Length < 2)
                return TextsByLocale.ContainsKey(key)
                    ? Text(key, ar ? "ar" : "en") : null;
            // Pair order is fixed: Arabic first, English second.
            return ar ? t[0] : t[1];
        }

        /// <summary>
        /// The same words in one locale: the per-locale cell for it, or for its language;
        /// for keys with only an Arabic/English pair, Arabic and English locales read
        /// <see cref="Text(string,bool)"/>. Null when nothing is defined.
        /// </summary>
        public string Text(string key, string locale)
        {
            if (key == null) return null;
            Dictionary<string, string> cells;
            if (TextsByLocale.TryGetValue(key, out cells))
            {
                string v;
                // Cell keys were stored canonical by Parse, so the lookup locale is made canonical
                // too.
                string loc = L.Canonical(locale);
                if (cells.TryGetValue(loc, out v)) return v;
                string lang = L.LanguageOf(loc);
                // The language is tried only when it differs from the full locale, which saves a
                // second identical lookup.
                if (lang != loc && cells.TryGetValue(lang, out v)) return v;
                // A per-locale key never falls back to the Arabic/English pair; a missing locale
                // gives null.
                return null;
            }
            switch (L.LanguageOf(locale))
            {
                case "ar": return Text(key, true);
                case "en": return Text(key, false);
                // Pair-only keys have no text for other languages.
                default: return null;
            }
        }

        /// <summary>The home time zone's fixed difference from UTC, for when the named zone cannot be found.</summary>
        public TimeSpan FallbackOffset
        {
            get { return TimeSpan.FromHours(UtcOffsetFallbackHours); }
        }

        /// <summary>Read one country file.</summary>
        public static CountryPack Parse(string json)
        {
            var o = JsonText.ParseObject(json);
            var pack = new CountryPack();
            // Code is trimmed and upper-cased to match the cache keys CountryPacks.Get uses.
            pack.Code = JsonText.Str(o, "code", pack.Code).Trim().ToUpperInvariant();
            pack.NameAr = JsonText.Str(o, "name_ar", pack.NameAr);
            pack.NameEn = JsonText.Str(o, "name_en", pack.NameEn);

            var cur = JsonText.Obj(o, "currency");
            // Each section is optional; a missing one keeps the Egypt defaults for every field in
            // it.
            if (cur != null)
            {
                pack.CurrencyCode = JsonText.Str(cur, "code", pack.CurrencyCode);
                pack.CurrencySymbolAr = JsonText.Str(cur, "symbol_ar", pack.CurrencySymbolAr);
                pack.CurrencySymbolEn = JsonText.Str(cur, "symbol_en", pack.CurrencySymbolEn);
                pack.MinorDigits = JsonText.Int(cur, "minor_digits", pack.MinorDigits);
                // Cash rounding defaults to 0 (none), not to the current value, whenever the
                // currency section is present.
                pack.CashRounding = Fmt.ParseMoney(JsonText.Str(cur, "cash_rounding", "0"), 0);
                // The current step goes in as text in the same invariant form, so a missing key
                // parses back to itself.
                pack.PriceStep = Fmt.ParseMoney(JsonText.Str(cur, "price_step", pack.PriceStep.ToString("0.##", CultureInfo.InvariantCulture)), pack.PriceStep);
                // Aliases are replaced, never merged; with no "aliases" array the list becomes
                // empty.
                pack.CurrencyAliases = Strings(JsonText.Arr(cur, "aliases"));
                pack.CurrencyShortAr = JsonText.Str(cur, "short_ar", pack.CurrencyShortAr);
                // An empty or missing name map keeps the built-in words; a given map replaces them
                // whole.
                pack.CurrencyNames = Words(JsonText.Obj(cur, "name"), pack.CurrencyNames);
                pack.MinorNames = Words(JsonText.Obj(cur, "minor_name"), pack.MinorNames);
                pack.MinorPlurals = Words(JsonText.Obj(cur, "minor_plural"), pack.MinorPlurals);
            }
            var tax = JsonText.Obj(o, "tax");
            if (tax != null)
            {
                // A missing rate writes the current one as text so one parse path covers both
                // cases.
                pack.VatPercent = Fmt.ParseMoney(JsonText.Str(tax, "vat_percent", pack.VatPercentText), pack.VatPercent);
                pack.VatOnByDefault = JsonText.Bool(tax, "vat_on_by_default", pack.VatOnByDefault);
                pack.VatInclusiveByDefault = JsonText.Bool(tax, "vat_inclusive_by_default", pack.VatInclusiveByDefault);
                pack.ServicePercent = Fmt.ParseMoney(JsonText.Str(tax, "service_percent", pack.ServicePercentText), pack.ServicePercent);
                pack.TaxIdLabelAr = JsonText.Str(tax, "tax_id_label_ar", pack.TaxIdLabelAr);
                pack.TaxIdLabelEn = JsonText.Str(tax, "tax_id_label_en", pack.TaxIdLabelEn);
                pack.TaxIdDigits = JsonText.Int(tax, "tax_id_digits", pack.TaxIdDigits);
                // Scheme and markup tax are trimmed and lower-cased, so comparisons against them
                // can be exact.
                pack.EInvoiceScheme = JsonText.Str(tax, "einvoice_scheme", pack.EInvoiceScheme).Trim().ToLowerInvariant();
                pack.DepositVatByDefault = JsonText.Bool(tax, "deposit_vat", pack.DepositVatByDefault);
                pack.MarkupTaxDefault = JsonText.Str(tax, "markup_tax", pack.MarkupTaxDefault).Trim().ToLowerInvariant();
            }
            var phone = JsonText.Obj(o, "phone");
            if (phone != null)
            {
                // Only ASCII digits are kept, so "+20" or "0 1" read as "20" and "01".
                pack.PhoneCountryCode = Digits(JsonText.Str(phone, "country_code", pack.PhoneCountryCode));
                pack.MobilePrefix = Digits(JsonText.Str(phone, "mobile_prefix", pack.MobilePrefix));
                string family = JsonText.Str(phone, "mobile_pattern", "");
                // A bad pattern throws here; Load catches it and the whole pack reads as missing.
                if (family.Length > 0) pack.Mobile = new Regex(family, RegexOptions.CultureInvariant);
                pack.MobileNationalDigits = JsonText.Int(phone, "mobile_national_digits", pack.MobileNationalDigits);
                family = JsonText.Str(phone, "landline_pattern", "");
                if (family.Length > 0) pack.Landline = new Regex(family, RegexOptions.CultureInvariant);
                pack.LandlineMinDigits = JsonText.Int(phone, "landline_min_digits", pack.LandlineMinDigits);
                pack.LandlineMaxDigits = JsonText.Int(phone, "landline_max_digits", pack.LandlineMaxDigits);
            }
            var time = JsonText.Obj(o, "time");
            if (time != null)
            {
                pack.TimeZoneWindows = JsonText.Str(time, "tz_windows", pack.TimeZoneWindows);
                pack.TimeZoneIana = JsonText.Str(time, "tz_iana", pack.TimeZoneIana);
                pack.UtcOffsetFallbackHours = JsonText.Int(time, "utc_offset_fallback_hours", pack.UtcOffsetFallbackHours);
                DayOfWeek dow;
                // The week start is parsed case-insensitively by enum name, e.g. "saturday";
                // anything unreadable keeps the default.
                if (Enum.TryParse(JsonText.Str(time, "week_start", ""), true, out dow)) pack.WeekStart = dow;
                pack.DateFormat = JsonText.Str(time, "date_format", pack.DateFormat);
            }
            var langs = Strings(JsonText.Arr(o, "languages"));
            // An empty list keeps the default languages, so a pack is never left with none.
            if (langs.Length != 0) pack.Languages = langs;

            var pay = JsonText.Obj(o, "payments");
            if (pay != null)
            {
                // Payment tags are trimmed and lower-cased for exact matching; a missing array
                // empties the list.
                pack.PayQr = Lower(Strings(JsonText.Arr(pay, "qr")));
                pack.PayTerminals = Lower(Strings(JsonText.Arr(pay, "terminal")));
            }
            // Order channels are rebuilt from the root even when the array is absent.
            pack.OrderChannels = ZalteRio.OrderChannels.FromPack(JsonText.Arr(o, "order_channels"));

            var texts = JsonText.Obj(o, "texts");
            if (texts != null)
                foreach (var kv in texts)
                {
                    var arr = kv.Value as List<object>;
                    // A list of two or more becomes an Arabic/English pair; extra items are
                    // ignored.
                    if (arr != null && arr.Count >= 2)
                        pack.Texts[kv.Key] = new[]
                        {
                            Convert.ToString(arr[0], CultureInfo.InvariantCulture) ?? "",
                            Convert.ToString(arr[1], CultureInfo.InvariantCulture) ?? ""
                        };
                    else
                    {
                        // Otherwise only an object of locale to text is kept; any other value is
                        // skipped.
                        var cell = kv.Value as Dictionary<string, object>;
                        if (cell == null) continue;
                        var d = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var t in cell)
                            d[L.Canonical(t.Key)] = Convert.ToString(t.Value, CultureInfo.InvariantCulture) ?? "";
                        pack.TextsByLocale[kv.Key] = d;
                    }
                }
            var cats = JsonText.Obj(o, "category_names");
            if (cats != null)
                foreach (var kv in cats)
                {
                    var word = kv.Value as Dictionary<string, object>;
                    if (word == null) continue;
                    var d = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var t in word)
                    {
                        string cat = (Convert.ToString(t.Value, CultureInfo.InvariantCulture) ?? "").Trim();
                        // Blank stored words or blank shown names are dropped, so a lookup never
                        // returns an empty name.
                        if (t.Key.Trim().Length > 0 && cat.Length > 0) d[t.Key.Trim()] = cat;
                    }
                    // A locale with no usable names is left out, so CategoryNames.Count stays zero
                    // when nothing was given.
                    if (d.Count > 0) pack.CategoryNames[L.Canonical(kv.Key)] = d;
                }
            return pack;
        }

        /// <summary>
        /// Nulls and empty strings are dropped; other values become invariant text.
        /// </summary>
        static string[] Strings(List<object> l)
        {
            var r = new List<string>();
            foreach (object o in l)
            {
                string s = Convert.ToString(o, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(s)) r.Add(s);
            }
            return r.ToArray();
        }

        static string[] Lower(string[] l)
        {
            // Changes the array in place and returns that same array.
            for (int i = 0; i < l.Length; i++) l[i] = l[i].Trim().ToLowerInvariant();
            return l;
        }

        /// <summary>
        /// Keys are made canonical so Word's lookups match.
        /// </summary>
        static Dictionary<string, string> Words(Dictionary<string, object> o, Dictionary<string, string> def)
        {
            if (o == null || o.Count == 0) return def;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in o) d[L.Canonical(p.Key)] = Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? "";
            return d;
        }

        static string Digits(string s)
        {
            var sb = new StringBuilder();
            // Keeps '0' to '9' only, dropping other Unicode digits too.
            foreach (char c in s ?? "") if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>The built-in Egypt pack used when its file cannot be read.</summary>
        public static CountryPack BuiltInEgypt()
        {
            // Starts from the field defaults, which already hold Egypt's currency, VAT, phone and
            // clock.
            var e = new CountryPack();
            e.NameAr = "مصر"; e.NameEn = "Egypt";
            e.CurrencyAliases = new[] { "ج.م", "ج م", "جنيه", "جنية", "EGP", "LE", "L.E." };
            e.TaxIdLabelAr = "رقم التسجيل الضريبي"; e.TaxIdLabelEn = "Tax registration number";
            e.TaxIdDigits = 9;
            e.EInvoiceScheme = "eta";
            e.PayQr = new[] { "fawry", "geidea", "simulator" };
            e.PayTerminals = new[] { "simulator" };
            // Each pair is Arabic first, English second, the order Text reads.
            e.Texts["vat_intro"] = new[] { "ضريبة القيمة المضافة في مصر 14٪ على أغلب السلع (زر «مصر» يكتبها)؛ سيبها 0 لو المحل غير مسجّل ضريبياً.", "Egypt's general VAT rate is 14% (the \"Egypt\" button fills it in); leave 0 if the shop is not VAT-registered." };
            e.Texts["vat_egypt_btn"] = new[] { "مصر 14٪", "Egypt 14%" };
            e.Texts["service_egypt_btn"] = new[] { "المعتاد 12٪", "Usual 12%" };
            e.Texts["service_note"] = new[] { "الضريبة بتتحسب على الأصناف + الخدمة (زي ما بتعمل مصلحة الضرائب)", "VAT is computed on goods + service (as the Egyptian Tax Authority does)" };
            e.Texts["r_eta"] = new[] { "إيصال إلكتروني — مصلحة الضرائب المصرية", "E-receipt — Egyptian Tax Authority" };
            e.Texts["invoice_thermal"] = new[] { "فاتورة ضريبية", "Tax invoice" };
            e.Texts["inv_thermal_title"] = new[] { "فاتورة ضريبية", "TAX INVOICE" };
            e.Texts["inv_title"] = new[] { "فاتورة", "Invoice" };
            e.Texts["inv_title_return"] = new[] { "إشعار مرتجع", "Credit note" };
            e.Texts["dvt_help_law"] = new[] { "قانون الضريبة على القيمة المضافة رقم 67 لسنة 2016: المادة 1 (البيع يشمل أي دفعة أو عربون، أيهما أسبق: الفاتورة أو التسليم أو الدفع)، والمادة 10 فقرة 6 والمادة 11 فقرة 3 من اللائحة التنفيذية (فوائد البيع بالتقسيط الزائدة عن سعر الائتمان والخصم في البنك المركزي تدخل في قيمة البيع وتُكتب منفصلة على الفاتورة)، والمادة 22 والمادة 26 من اللائحة (المرتجعات والإشعار الدائن). اتأكد من الاختيارات دي مع مستشارك الضريبي.",
                "VAT Law No. 67 of 2016: Art. 1 (a sale includes any payment or down payment, whichever comes first of the invoice, the delivery or the payment); Art. 10(6) and Executive Regulations Art. 11(3) (instalment interest above the central bank's credit-and-discount rate is part of the taxable value and is shown separately on the invoice); Art. 22 and Regulations Art. 26 (returns and credit notes). Confirm these choices with your tax adviser." };
            // Per-locale text, which the bool form of Text reaches through the locale lookup.
            e.TextsByLocale["admin_zone"] = new Dictionary<string, string>(StringComparer.Ordinal) { { "ar", "بتوقيت مصر" }, { "en", "Cairo" } };
            return e;
        }
    }

    /// <summary>
    /// The country packs: read from files embedded in the executable at build time
    /// (<c>countries/XX.json</c>), so no code edit is needed to add a country.
    /// Each read is cached, a missing file too. <see cref="Default"/> is read from
    /// <see cref="DefaultCode"/>, falling back to the built-in Egypt pack.
    /// </summary>
    public static class CountryPacks
    {
        /// <summary>The country the default pack is read from.</summary>
        public const string DefaultCode = "EG";

        /// <summary>
        /// One lock guards both the cache and the default.
        /// </summary>
        static readonly object Gate = new object();
        static readonly Dictionary<string, CountryPack> _cache = new Dictionary<string, CountryPack>(StringComparer.Ordinal);
        static CountryPack _default;

        /// <summary>
        /// The default country pack — currency, VAT, markup taxation, clock, phone. Read from
        /// <see cref="DefaultCode"/>'s embedded file, falling to a built-in Egypt pack when unreadable;
        /// lookups for unknown codes fall back to it.
        /// </summary>
        public static CountryPack Default
        {
            get
            {
                // A fast path without the lock once the default has been set.
                if (_default != null) return _default;
                // Checked again inside the lock so two first callers build only one pack.
                lock (Gate) { if (_default == null) _default = Get(DefaultCode) ?? CountryPack.BuiltInEgypt(); return _default; }
            }
        }

        /// <summary>The build's own country's pack, located by <see cref="BrandPack.HomeCountry"/>.</summary>
        public static CountryPack Home { get { return Of(BrandPack.HomeCountry); } }

        /// <summary>A country's pack by ISO 3166-1 alpha-2 code, or null when no
        /// such file is embedded in this build.</summary>
        public static CountryPack Get(string code)
        {
            code = (code ?? "").Trim().ToUpperInvariant();
            // Anything but two letters after trimming is refused without touching the cache.
            if (code.Length != 2) return null;
            lock (Gate)
            {
                CountryPack c;
                if (_cache.TryGetValue(code, out c)) return c;
                c = Load(code);
                _cache[code] = c;          // null ("missing") is cached too: one read serves every later ask
                return c;
            }
        }

        /// <summary>The pack for a country code, absent-safe: a code this build
        /// does not know reads the default pack, so callers never branch on
        /// a file's absence.</summary>
        public static CountryPack Of(string code) { return Get(code) ?? Default; }

        /// <summary>Country codes this build embeds, sorted.</summary>
        public static List<string> Codes()
        {
            var r = new List<string>();
            foreach (string res in typeof(CountryPacks).Assembly.GetManifestResourceNames())
                if (res.StartsWith("countries/", StringComparison.Ordinal) && res.EndsWith(".json", StringComparison.Ordinal))
                    r.Add(res.Substring(10, res.Length - 10 - 5));
            r.Sort(StringComparer.Ordinal);
            return r;
        }

        static CountryPack Load(string code)
        {
            try
            {
                using (System.IO.Stream s = typeof(CountryPacks).Assembly.GetManifestResourceStream("countries/" + code + ".json"))
                {
                    // A missing resource gives null.
                    if (s == null) return null;
                    using (var sr = new System.IO.StreamReader(s, Encoding.UTF8))
                        return CountryPack.Parse(sr.ReadToEnd());
                }
            }
            catch { return null; }
        }

        /// <summary>Test hook: forget every cached read.</summary>
        internal static void ResetForTests()
        {
            // Clears the default too, so the next read rebuilds it from the file.
            lock (Gate) { _cache.Clear(); _default = null; }
        }
    }
}
