using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // == RECEIPT DOCUMENT ==
    // A document is a HEADER (logo, shop, lines, title), a column heading, the ITEMS, ROWS
    // (labelled pairs, wrapped text, rules) and a FOOTER (tax links, pay and review links,
    // signature, lines, thanks).

    /// <summary>
    /// Which receipt copy a sale produces (digital, print or none), read from the shop settings.
    /// A paper requirement always wins; the older on/off print setting is the fallback.
    /// </summary>
    public static class ReceiptCopy
    {
        public const string Digital = "digital";
        public const string Print = "print";
        public const string None = "none";

        public const string DefaultSetting = "receipt_default";
        public const string ChoiceSetting = "receipt_choice";
        public const string PaperSetting = "receipt_paper_required";
        public const string LegacySetting = "print_on_sale";

        public static readonly string[] All = { Digital, Print, None };
        public static readonly string[] Keys = { DefaultSetting, ChoiceSetting, PaperSetting, LegacySetting };

        /// <summary>A known copy value in lower case, or "" for anything else.</summary>
        public static string Normalize(string value)
        {
            // Case and surrounding spaces are ignored, so " Print " gives "print".
            string v = (value ?? "").Trim().ToLowerInvariant();
            return v == Digital || v == Print || v == None ? v : "";
        }

        private static bool On(string v, bool def)
        {
            v = (v ?? "").Trim().ToLowerInvariant();
            if (v.Length == 0) return def;
            // Any non-empty value other than these four reads as off, so "maybe" is off rather
            // than the default.
            return v == "1" || v == "true" || v == "yes" || v == "on";
        }

        public static bool PaperRequired(Func<string, string> get)
        {
            return get != null && On(get(PaperSetting), false);
        }

        public static string Default(Func<string, string> get)
        {
            // With no settings at all the copy is print. A paper requirement overrides every other
            // setting.
            if (get == null || PaperRequired(get)) return Print;
            string chosen = Normalize(get(DefaultSetting));
            if (chosen.Length > 0) return chosen;
            // An empty legacy setting reads as on, so print is the default. Any text other than
            // the four "on" words means none.
            return On(get(LegacySetting), true) ? Print : None;
        }

        public static bool CashierMayChoose(Func<string, string> get)
        {
            // Choosing is allowed when unset or when there are no settings, and never while paper
            // is required.
            return !PaperRequired(get) && (get == null || On(get(ChoiceSetting), true));
        }

        /// <summary>The copy actually produced: the cashier's ask when allowed, else the default;
        /// a digital copy that can't be delivered falls back to print (or the non-digital default).</summary>
        public static string Effective(Func<string, string> get, string asked, bool digitalOk)
        {
            string wanted = Normalize(asked);
            string fallback = Default(get);
            // The cashier's ask counts only when it is a known value and choosing is allowed. An
            // unknown or empty ask uses the default.
            string copy = wanted.Length > 0 && CashierMayChoose(get) ? wanted : fallback;
            // A digital copy that cannot be delivered never stays digital. When the default is
            // also digital it becomes print, otherwise it becomes the default. For example, with
            // default "none" and the cashier asking "digital", the result is "none".
            if (copy == Digital && !digitalOk) copy = fallback == Digital ? Print : fallback;
            return copy;
        }

        /// <summary>The older print-on-sale value ("1"/"0") matching the new settings.</summary>
        public static string LegacyValue(string defaultCopy, bool paperRequired)
        {
            // Paper required or a print default gives "1". Digital, none or unknown gives "0".
            return paperRequired || Normalize(defaultCopy) == Print ? "1" : "0";
        }

        public static string Default(ISettings s)
        {
            // A missing setting is read as "", which each rule treats as unset.
            return Default(s == null ? null : new Func<string, string>(k => s.Get(k, "")));
        }

        public static bool PaperRequired(ISettings s)
        {
            return s != null && PaperRequired(new Func<string, string>(k => s.Get(k, "")));
        }

        /// <summary>The setting key holding an unknown copy value, or null when all are valid.</summary>
        public static string Invalid(IDictionary<string, string> kv)
        {
            if (kv == null) return null;
            string v;
            // Only the default copy setting is checked. An empty value is not reported, because
            // Default then falls back to the legacy setting.
            if (kv.TryGetValue(DefaultSetting, out v) && !string.IsNullOrEmpty(v) && Normalize(v).Length == 0)
                return DefaultSetting;
            return null;
        }
    }

    /// <summary>The receipt number counter. Numbers from OfflineRangeStart up belong to the
    /// offline range and never move the normal counter.</summary>
    public static class ReceiptCounter
    {
        public const int OfflineRangeStart = 1000000;

        /// <summary>The stored counter, or -1 when missing or unreadable.</summary>
        public static int Parse(string counterText)
        {
            if (counterText == null) return -1;
            int n;
            // A byte-order mark or NUL padding around the digits is tolerated. NumberStyles.None
            // rejects signs, separators and inner spaces, so "-5", "1,000" and overflowing text
            // all give -1.
            string t = counterText.Trim().Trim('\uFEFF', '\0');
            return int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : -1;
        }

        public static int HighestNormal(IEnumerable<int> receiptNumbers)
        {
            int highest = 0;
            if (receiptNumbers == null) return highest;
            foreach (int n in receiptNumbers)
                if (n > highest && n < OfflineRangeStart) highest = n;
            return highest;
        }

        /// <summary>The last number taken: the stored counter, raised to the highest normal
        /// receipt on file when the counter fell behind (repaired = true).</summary>
        public static int LastTaken(string counterText, int highestOnFile, out bool repaired)
        {
            int last = Parse(counterText);
            repaired = false;
            // A missing or unreadable counter counts as 0, so any normal receipt on file repairs
            // it.
            if (last < 0) last = 0;
            // A highest number from the offline range never raises the counter. For example,
            // counter "40" with 57 on file gives 57 and repaired; with 1000003 on file it gives 40
            // and not repaired.
            int onFile = highestOnFile < OfflineRangeStart ? highestOnFile : 0;
            if (onFile > last)
            {
                last = onFile;
                repaired = true;
            }
            return last;
        }
    }

    // Bilingual text pair: Get(false) = the English half.
    public sealed class ReceiptText
    {
        public string Ar = "";
        public string En = "";

        /// <summary>
        /// Null halves become "", so Get never returns null.
        /// </summary>
        public ReceiptText(string ar, string en) { Ar = ar ?? ""; En = en ?? ""; }

        public string Get(bool arabic) { return arabic ? Ar : En; }
    }

    /// <summary>
    /// The sale receipt's jurisdiction rules, as DATA: Egypt's built-in words and figures, or
    /// those of a country pack.
    /// </summary>
    public sealed class ReceiptCountryRules
    {
        public string Code = "EG";
        /// <summary>
        /// For example, 2 means 100 smallest units per currency unit.
        /// </summary>
        public int MinorDigits = 2; // 10^n smallest unit
        public ReceiptText Currency = new ReceiptText("ج.م", "EGP");
        public ReceiptText TaxName = new ReceiptText("ضريبة القيمة المضافة", "VAT");
        public ReceiptText TaxShort = new ReceiptText("الضريبة", "VAT");
        public ReceiptText TaxId = new ReceiptText("رقم التسجيل الضريبي", "Tax reg. no.");
        public ReceiptText InvoiceTitle = new ReceiptText("فاتورة ضريبية", "TAX INVOICE");
        public ReceiptText EReceipt = new ReceiptText("إيصال إلكتروني — مصلحة الضرائب المصرية", "E-receipt — Egyptian Tax Authority");
        public ReceiptText PricesIncludeTax = new ReceiptText("الأسعار شاملة ضريبة القيمة المضافة", "Prices include VAT");

        public static readonly ReceiptCountryRules Egypt = new ReceiptCountryRules();

        /// <summary>The country's rules: Egypt's built-in for no pack or an Egyptian pack; any
        /// other pack sets code, minor digits and currency, and overrides the tax id words when it
        /// declares them. Bilingual overrides need BOTH halves — one half declared is ignored.</summary>
        public static ReceiptCountryRules For(CountryPack p)
        {
            // No pack, or an Egyptian pack, gives the same shared Egypt object rather than a new
            // one.
            if (p == null || p.Code == "EG") return Egypt;
            var r = new ReceiptCountryRules();
            r.Code = p.Code;
            r.MinorDigits = p.MinorDigits;
            r.Currency = new ReceiptText(p.CurrencySymbolAr, p.CurrencySymbolEn);
            // Egypt's tax id words stay unless the pack declares both halves.
            if (Pair(p, "receipt_tax_id") != null) r.TaxId = Pair(p, "receipt_tax_id");
            // Null when the pack lacks either half. Egypt's built-in rules also leave it null.
            r.VatReceiptTitle = Pair(p, "receipt_title_vat");
            return r;
        }

        public ReceiptText VatReceiptTitle;

        private static ReceiptText Pair(CountryPack p, string key)
        {
            string a = p.Text(key, true), e = p.Text(key, false);
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(e) ? new ReceiptText(a, e) : null;
        }

        internal string Word(ReceiptText t, string key, bool arabic, IReceiptWords w)
        {
            // A null text falls back to the word list by key, so w must be non-null whenever t can
            // be null.
            return t != null ? t.Get(arabic) : w.Word(key);
        }
    }

    /// <summary>The shop's receipt settings.</summary>
    public sealed class ReceiptShop
    {
        public bool Logo;
        public Dictionary<string, string> Descriptions;
        public Dictionary<string, string> AltNames;
        public string PayQrLabel;
        public WeighConfig Weigh;
        public string Name = "";
        public string Header = "";
        public string Footer = "";
        public string TaxNumber = "";
        public string Currency = "";
        public bool PayRef = true;
    }

    /// <summary>One copy's slice of a partial payment.</summary>
    public sealed class ReceiptPart
    {
        public int No;
        public int Of;
        public decimal Amount;
        public decimal PaidBefore;
        public decimal Paid;
        public string Tender = "CASH";
        public string GuestName = "";
    }

    /// <summary>Renderer options: compose-side policy and data passed with the document.</summary>
    public sealed class ReceiptOptions
    {
        public ReceiptProfile Profile = ReceiptProfile.Cloud;
        public bool Arabic = true;
        public bool Invoice;
        public IReceiptWords Words;
        public ReceiptCountryRules Country;
        public string CustomerPhone = ""; public string CustomerTaxNo = "";
        public string EtaLink; public string EtaId;
        public ReceiptPart Part; // this copy's slice of a partial payment
        public string DateFormat;
        public string ChannelName;
        public bool Slip;
        public string DueText;
        public List<string[]> TaxNotes; // {ar, en} pairs
        public ReceiptStamps Stamps;
        public ReceiptReview Review;
    }

    /// <summary>One printed row of the document: a labelled value pair, a free text, or a
    /// rule.</summary>
    public sealed class ReceiptRow
    {
        public const string Pair = "pair";    // label :  value
        public const string Text = "text";    // label = the text
        public const string Rule = "rule";    // a rule line
        public const string Small = "small";
        public const string Body = "body";    // default
        public const string Big = "big";

        public string Type = Pair;
        public string Key = "";
        public string Label = "";
        public string Value = "";
        public string Style = Body;
        public bool Strong;
        public bool Ltr;
        public bool NoGap;

        public static ReceiptRow PairOf(string key, string label, string value, string style, bool ltr)
        {
            return new ReceiptRow { Key = key, Label = label ?? "", Value = value ?? "", Style = style, Ltr = ltr };
        }
        public static ReceiptRow TextOf(string key, string text, string style)
        {
            return new ReceiptRow { Type = Text, Key = key, Label = text ?? "", Style = style };
        }
        public static ReceiptRow RuleOf(string key)
        {
            return new ReceiptRow { Type = Rule, Key = key };
        }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("type", Type).Set("key", Key);
            // Rule rows carry only type and key. Value is written for pairs only.
            if (Type != ReceiptRow.Rule) o.Set("label", Label).Set("style", Style);
            if (Type == ReceiptRow.Pair) o.Set("value", Value);
            // Flags are written only when true, so a reader treats an absent flag as false.
            if (Strong) o.Set("strong", true);
            if (Ltr) o.Set("ltr", true);
            if (NoGap) o.Set("no_gap", true);
            return o;
        }
    }

    /// <summary>One sale line's already-formatted cells.</summary>
    public sealed class ReceiptItem
    {
        public string Name = "";
        public string Modifiers = "";
        public string Description = "";
        public string Qty = "";
        public string Unit = "";
        public string Price = "";
        public string Total = "";
        public string Discount = "";
        public string DiscountLabel = "";
        public string Alt = "";
        public string Promo = "";
        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("name", Name).Set("qty", Qty).Set("price", Price).Set("total", Total);
            // Empty optional cells are left out. The discount label is written only together with
            // a discount.
            if (Alt.Length > 0) o.Set("alt", Alt);
            if (Promo.Length > 0) o.Set("promo", Promo);
            if (Modifiers.Length > 0) o.Set("mods", Modifiers);
            if (Description.Length > 0) o.Set("desc", Description);
            if (Unit.Length > 0) o.Set("unit", Unit);
            if (Discount.Length > 0) o.Set("discount", Discount).Set("discount_label", DiscountLabel);
            return o;
        }
    }

    public sealed class ReceiptHeader
    {
        public bool Logo;
        public string Shop = "";
        public List<string> Lines = new List<string>();
        public string Title = "";
        public string Heading = "";
    }

    public sealed class ReceiptColumns
    {
        public string Item = "";
        public string Qty = "";
        public string Price = "";
        public string Total = "";
    }

    public sealed class ReceiptFooter
    {
        public string EtaLink;
        public string EtaId;
        public string EtaLabel;
        public string PayQrLabel;
        public string StampLink;
        public string StampLabel;
        public string ReviewLink;
        public string ReviewLabel;
        public string Signature;
        public List<string> Lines = new List<string>();
        public string Thanks;
    }
}
