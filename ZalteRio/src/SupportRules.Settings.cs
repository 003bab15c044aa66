/*
 * Holds the inventory of settings a remote-support session may change, and the rules for accepting
 * a new value. Each entry is built through S with its group, key, kind, labels and limits, and
 * Find and Group look entries up in inventory order. A caller checks Editable, then Validate turns
 * raw input into a normalized string or an Arabic reason, then SideEffects lists the settings that
 * get switched on along with it. Nothing here stores a value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public static partial class SupportRules
    {
        // مجموعات الإعدادات
        public const string GroupShop = "shop", GroupReceipt = "receipt", GroupTax = "tax", GroupFeatures = "features";
        /// <summary>
        /// Later parameters default, so an entry that stops after its labels gets no gate, a Min
        /// and Max of 0 and no length cap. Choices is a params tail, so choice entries must spell
        /// out gate, min, max and maxLen before their options. A null gate or choices array is
        /// stored as empty, not null.
        /// </summary>
        private static SupportSetting S(string group, string key, string kind,
            string ar, string en, string gate = "", decimal min = 0, decimal max = 0, int maxLen = 0,
            params string[] choices)
        {
            return new SupportSetting
            {
                Group = group, Key = key, Kind = kind, Ar = ar, En = en,
                Gate = gate ?? "", Min = min, Max = max, MaxLen = maxLen, Choices = choices ?? new string[0]
            };
        }
        // الجرد. التحقق بالمدى (Min/Max) بس — مش السياسات.
        public static readonly List<SupportSetting> All = new List<SupportSetting>
        {
            // ── المحل
            S(GroupShop, "shop_name",          "text",  "اسم المحل", "Shop name", "", 0, 0, 60),
            S(GroupShop, "receipt_header",     "text",  "رأس الإيصال (العنوان، التليفون…)", "Receipt header (address, phone…)", "", 0, 0, 200),
            S(GroupShop, "receipt_footer",     "text",  "ذيل الإيصال", "Receipt footer", "", 0, 0, 200),
            S(GroupShop, "currency",           "text",  "العملة", "Currency", "", 0, 0, 12),
            S(GroupShop, "ask_amount",         "bool",  "اسأل عن المبلغ المدفوع (الباقي)", "Ask for the amount paid (change)", "", 0, 0, 0),
            S(GroupShop, "hide_out_of_stock",  "bool",  "إخفاء الأصناف اللي خلصت من شاشة البيع", "Hide sold-out products on the sales screen", "", 0, 0, 0),
            S(GroupShop, "alt_name_show",      "choice","الكاشير يشوف أنهي اسم الأول", "Which name the cashier sees first", "", 0,0,0,"both","main","alt"),
            S(GroupShop, "expiry_warn_days",   "int",   "التنبيه قبل انتهاء الصلاحية (أيام)", "Warn before expiry (days)", "", 0, 365),

            // ── الطابعات والإيصال
            S(GroupReceipt, "printer",            "printer","طابعة الإيصالات","Receipt printer"),
            S(GroupReceipt, "label_printer",      "printer","طابعة الملصقات","Label printer"),
            S(GroupReceipt, "a4_printer",         "printer","طابعة A4","A4 printer"),
            S(GroupReceipt, "paper_mm",           "choice", "عرض ورق الإيصال (مم)", "Receipt paper width (mm)", "", 0,0,0, "80","58","57","76","110"),
            S(GroupReceipt, "printable_mm",       "int",    "عرض الطباعة الفعلي (مم، 0 = تلقائي)", "Printable width (mm, 0 = auto)", "", 0, 120),
            S(GroupReceipt, "font_scale",         "choice", "حجم خط الإيصال (%)", "Receipt font size (%)", "", 0,0,0, "100","80","90","110","125","150"),
            S(GroupReceipt, "copies",             "int",    "عدد النسخ", "Copies", "", 1, 3),
            S(GroupReceipt, "logo_mm",            "int",    "عرض اللوجو على الإيصال (مم)", "Logo width on the receipt (mm)", "", 0, 80),
            S(GroupReceipt, "feed_mm",            "int",    "مسافة قبل القص (مم)", "Feed before the cut (mm)", "", 0, 40),
            S(GroupReceipt, "print_on_sale",      "bool",   "اطبع الإيصال مع كل بيعة", "Print the receipt with every sale"),
            S(GroupReceipt, "print_desc",         "bool",   "اطبع وصف الصنف تحت اسمه", "Print the product description under its name"),
            S(GroupReceipt, "receipt_alt_name",   "bool",   "اطبع الاسم البديل تحت الاسم الأساسي", "Print the alternative name under the main one"),
            S(GroupReceipt, "invoice_format",     "choice", "شكل الفاتورة", "Invoice format", "feat_invoice", 0,0,0, "a4","thermal"),
            S(GroupReceipt, "invoice_auto_client","bool",   "فاتورة تلقائية لما يكون في عميل", "An invoice automatically when there is a client", "feat_invoice"),
            S(GroupReceipt, "drawer_on_sale",     "bool",   "افتح الدرج مع البيع النقدي", "Open the drawer on cash sales"),

            // ── الضرائب
            S(GroupTax, "vat_percent",        "decimal","نسبة الضريبة (%)", "VAT (%)", "", 0, 100),
            S(GroupTax, "vat_mode",           "choice", "الضريبة", "VAT is", "", 0,0,0, "included","added"),
            S(GroupTax, "vat_number",         "text",   "رقم التسجيل الضريبي", "VAT registration number", "", 0, 0, 40),
            S(GroupTax, "feat_service",       "bool",   "خدمة (Service charge)", "Service charge", "feat_service"),
            S(GroupTax, "service_percent",    "decimal","نسبة الخدمة (%)", "Service (%)", "", 0, 100),
            S(GroupTax, "discount_max_percent","int",   "أقصى خصم للكاشير (%)", "Largest cashier discount (%)", "", 0, 100),

            // ── الميزات
            S(GroupFeatures, "feat_discounts", "bool","الخصومات","Discounts", "feat_discounts"),
            S(GroupFeatures, "feat_returns",   "bool","المرتجعات","Returns", "feat_returns"),
            S(GroupFeatures, "feat_split",     "bool","الدفع نقدي + بطاقة","Split cash + card", "feat_split"),
            S(GroupFeatures, "feat_invoice",   "bool","الفاتورة","Invoices", "feat_invoice"),
            S(GroupFeatures, "feat_images",    "bool","صور الأصناف","Product pictures", "feat_images"),
            S(GroupFeatures, "auto_backup",    "bool","نسخة احتياطية تلقائية","Automatic backup", "auto_backup"),
            S(GroupFeatures, "feat_shifts",    "bool","الورديات","Shifts", "feat_shifts"),
            S(GroupFeatures, "feat_payables",  "bool","المصروفات والموردين","Expenses and suppliers", "feat_payables"),
            S(GroupFeatures, "feat_scale_barcodes","bool","باركود الميزان","Scale barcodes", "feat_scale_barcodes"),
            S(GroupFeatures, "feat_decimal_qty","bool","كميات بالكسور (وزن)","Fractional quantities (weight)", "feat_decimal_qty"),
            S(GroupFeatures, "feat_variants",  "bool","المقاسات والألوان","Sizes and colours", "feat_variants"),
            S(GroupFeatures, "feat_cust_display","bool","شاشة العميل","Customer display", "feat_cust_display"),
            S(GroupFeatures, "feat_pay_qr",    "bool","كود الدفع على الإيصال","Payment QR on the receipt", "feat_pay_qr"),
            S(GroupFeatures, "feat_modifiers", "bool","الإضافات","Add-ons", "feat_modifiers"),
            S(GroupFeatures, "feat_tables",    "bool","الترابيزات","Tables", "feat_tables"),
            S(GroupFeatures, "feat_price_tiers","bool","سعر الجملة","Wholesale price", "feat_price_tiers"),
            S(GroupFeatures, "parties_enabled","bool","الموردين والعملاء","Suppliers and clients", "parties"),
            S(GroupFeatures, "kitchen_enabled","bool","شاشة المطبخ","Kitchen screen", "kitchen"),
            S(GroupFeatures, "feat_cost",      "bool","خانة سعر الشراء","The cost field"),
            S(GroupFeatures, "feat_expiry",    "bool","خانة الصلاحية","The expiry field"),
            S(GroupFeatures, "feat_stock_fields","bool","خانات المخزون","The stock fields"),
        };

        public static SupportSetting Find(string key)
        {
            // A linear scan with case-sensitive ordinal equality, where the first match wins; an
            // unknown key returns null, which Editable relies on.
            foreach (var s in All) if (s.Key == key) return s;
            return null;
        }
        public static List<SupportSetting> Group(string group)
        {
            // Returns a new list in inventory order, empty for an unknown group, so callers can
            // change it without touching All.
            var r = new List<SupportSetting>();
            foreach (var s in All) if (s.Group == group) r.Add(s);
            return r;
        }

        // سرّية: المفتاح اللي فيه واحدة من الكلمات دي مايتعدلش، حتى لو موجود في الجرد.
        private static readonly string[] SecretWords =
        {
            "pass", "secret", "token", "pin", "license", "licence", "key", "cert", "thumb",
            "link_", "till_", "cloud", "smtp", "master", "feed_token", "web_", "eta_client", "telegram",
        };
        public static bool IsSecret(string key)
        {
            // Null becomes an empty key, which matches no word and so is not secret; lowercasing
            // makes the test case-insensitive.
            var k = (key ?? "").ToLowerInvariant();
            // A plain substring test, not a whole-word one: "Shop_Token" lowercases to
            // "shop_token" and matches "token", and a key with "pin" or "key" inside a longer word
            // is blocked as well.
            foreach (var w in SecretWords) if (k.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
            return false;
        }
        /// <summary>
        /// A key must be in the inventory, and even a listed key is refused when it holds a secret
        /// word.
        /// </summary>
        public static bool Editable(string key) { return Find(key) != null && !IsSecret(key); }

        // تحقق + تطبيع: يرجع السبب العربي بالظبط، أو فاضي لو تمام. مابيكتبش حاجة.
        public static string Validate(SupportSetting s, string raw, out string value)
        {
            // value is reset first so every error path leaves it empty; use it only when the
            // returned reason is empty.
            value = "";
            var t = (raw ?? "").Trim();
            switch (s.Kind)
            {
                case "bool":
                    // Only the exact lowercase forms "1", "on" and "true" mean on; anything else,
                    // such as "True", "yes" or empty, stores "0", so a bool never fails.
                    value = (t == "1" || t == "on" || t == "true") ? "1" : "0";
                    return "";
                case "int":
                {
                    int n;
                    // Invariant parsing takes a sign but no decimal point or group separator; a
                    // number too large for int fails here with the same whole-number reason.
                    if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                        return "«" + s.Ar + "» لازم رقم صحيح";
                    // Min and Max are decimals, so the int is widened to compare. For copies, "5"
                    // gives n = 5, above Max 3, and the reason quotes the range 1 to 3.
                    if (n < s.Min || n > s.Max)
                        return "«" + s.Ar + "» من " + s.Min.ToString("0", CultureInfo.InvariantCulture)
                             + " لـ " + s.Max.ToString("0", CultureInfo.InvariantCulture);
                    value = n.ToString(CultureInfo.InvariantCulture);
                    return "";
                }
                case "decimal":
                {
                    decimal d;
                    // The Arabic decimal separator and the comma are both read as a decimal point,
                    // so "12,5" parses as 12.5, while "1,000" becomes 1.000, which is 1.
                    var norm = t.Replace('٫', '.').Replace(',', '.');
                    if (!decimal.TryParse(norm, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                        return "«" + s.Ar + "» لازم رقم";
                    // The range test uses the unrounded number, so 100.004 for vat_percent fails
                    // even though it would be stored as 100.
                    if (d < s.Min || d > s.Max)
                        return "«" + s.Ar + "» من " + s.Min.ToString("0.##", CultureInfo.InvariantCulture)
                             + " لـ " + s.Max.ToString("0.##", CultureInfo.InvariantCulture);
                    // Stored with at most two decimals and no trailing zeros: 5.00 becomes "5" and
                    // 7.126 becomes "7.13".
                    value = d.ToString("0.##", CultureInfo.InvariantCulture);
                    return "";
                }
                case "choice":
                    // An exact, case-sensitive match against the listed options: for paper_mm,
                    // "80" passes but "80mm" does not.
                    if (Array.IndexOf(s.Choices, t) < 0) return "«" + s.Ar + "» اختيار مش موجود";
                    value = t;
                    return "";
                case "printer":
                case "text":
                {
                    // MaxLen 0 means a 120-character cap, which is what the printer entries get
                    // because they set no length.
                    var max = s.MaxLen > 0 ? s.MaxLen : 120;
                    // The length is checked before the swap below; each tab or line-break
                    // character becomes one space, so the count is unchanged.
                    if (t.Length > max) return "«" + s.Ar + "» أطول من " + max.ToString(CultureInfo.InvariantCulture) + " حرف";
                    // shop_name is the only text setting that may not be empty, while other text
                    // and printer values may be cleared.
                    if (s.Key == "shop_name" && t.Length == 0) return "اسم المحل مينفعش يبقى فاضي";
                    // Tabs and line breaks become spaces so the stored value stays on one line.
                    t = t.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
                    value = t;
                    return "";
                }
                // An unknown kind returns a non-empty reason with value left empty, so it counts
                // as a failure.
                default: return "?";
            }
        }

        // الآثار الجانبية: بعض الإعدادات لما تشتغل بتشغّل اللي وراها.
        // شغّال وبس — عمره ما بيقفل اللي اشتغل.
        public static List<KeyValuePair<string, string>> SideEffects(string key, string value)
        {
            var r = new List<KeyValuePair<string, string>>();
            // Only a switch to "1", the form Validate gives an enabled bool, adds a follow-up, so
            // enabling feat_scale_barcodes adds feat_decimal_qty = 1. Turning a feature off
            // returns an empty list and leaves its dependants as they are.
            if (key == "feat_scale_barcodes" && value == "1") r.Add(new KeyValuePair<string, string>("feat_decimal_qty", "1"));
            // Likewise, feat_payables = 1 adds parties_enabled = 1; a key matches at most one
            // check, so the list holds zero or one pair.
            if (key == "feat_payables" && value == "1") r.Add(new KeyValuePair<string, string>("parties_enabled", "1"));
            return r;
        }
    }
}
