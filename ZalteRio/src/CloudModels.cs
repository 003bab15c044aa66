/*
 * Turns the server's startup payload into client models for the licence, the plan's feature map,
 * the cloud shift, receipt numbering and the bundle that carries them all. CloudBundle.Parse takes
 * one JSON-like object and hands each part to CloudNumbering.Parse, CloudSubscription.Parse,
 * CloudShift.Parse and the CloudMap helpers. CloudPlans ranks plan codes into tiers that grant
 * cumulative feature lists. It also translates local setting and capability names into the feature
 * keys that CloudSubscription.Has checks. CloudShift holds money as decimal but reads and writes
 * it as whole piastres, with items in thousandths. Its local add and remove methods recompute
 * Expected after every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// ترخيص السحاب — الخطة والميزات الإضافية والحالة + الدولة للضريبة/الفاتورة.
    /// ما هو مقفول تظهر معاينته ويفتح زر البولينج (نداء/منتج…) — الهوك ما يسقطش.
    /// </summary>
    public sealed class CloudSubscription
    {
        /// <summary>
        /// When a message has no explicit "readonly" key, ReadOnly is derived from this value, and
        /// both "readonly" and "cancelled" make it true.
        /// </summary>
        public string Status = "trial";    // trial | active | readonly | cancelled
        public string Plan = "business";
        public string Reason = "";
        public string TrialUntil = "";     // iso|"" — التريال بيفضل ساري طول الفترة بصرف النظر عن أي ميزة شغالة
        public string PaidUntil = "";      // iso|"" — نهاية الفترة المدفوعة (تجديد تلقائي/تجديد ما بيغيّرش ده)
        public string ShopName = "";
        public string Currency = "";
        public string Tz = "";
        /// <summary>
        /// Parse trims and upper-cases this, so " eg " is stored as "EG". Apply never changes it.
        /// </summary>
        public string Country = "";        // قناة الفاتورة/الضريبة (EG)
        public bool ReadOnly;
        /// <summary>
        /// These are the keys Has looks up. If the server sends no list, they are filled from
        /// CloudPlans.FeaturesOf(Plan).
        /// </summary>
        public List<string> Features = new List<string>();

        /// <summary>
        /// Builds a licence from a server object. Keys missing from the object fall back to the
        /// field defaults, or to the plan's implied features.
        /// </summary>
        public static CloudSubscription Parse(object o)
        {
            var s = new CloudSubscription();
            // A null payload gives a trial on the "business" plan with that tier's full feature
            // list, so Has does not deny everything when the subscription block is absent.
            if (o == null) { s.Features = CloudPlans.FeaturesOf(s.Plan); return s; }
            s.Status = JsonText.Str(o, "status", "trial");
            s.Plan = JsonText.Str(o, "plan", "business");
            s.Reason = JsonText.Str(o, "reason");
            s.TrialUntil = JsonText.Str(o, "trial_until");
            s.PaidUntil = JsonText.Str(o, "paid_until");
            s.ShopName = JsonText.Str(o, "name");
            s.Currency = JsonText.Str(o, "currency");
            s.Tz = JsonText.Str(o, "tz");
            // The value is normalised here so that comparisons against upper-case codes do not
            // depend on how the server cased or padded it.
            s.Country = JsonText.Str(o, "country").Trim().ToUpperInvariant();
            // An explicit flag wins over the status. For example, status "cancelled" with no
            // "readonly" key gives true, and status "active" with "readonly": true also gives
            // true.
            s.ReadOnly = JsonText.Has(o, "readonly") ? JsonText.Bool(o, "readonly") : (s.Status == "readonly" || s.Status == "cancelled");
            // A non-empty server list is appended to the fresh empty list. An empty array is
            // treated like a missing one and falls back to the plan's features.
            var arr = JsonText.Arr(o, "features");
            if (arr.Count > 0)
                foreach (var a in arr) s.Features.Add(Convert.ToString(a, CultureInfo.InvariantCulture));
            else
                s.Features = CloudPlans.FeaturesOf(s.Plan);
            return s;
        }

        /// <summary>تحديث جزئي من خطوة اشتراك (وبدء وانتهاء مع التجربة المجانية — كل خطوة بتعيد القائمة الكاملة).</summary>
        public void Apply(object msg)
        {
            // Only keys present in the message overwrite fields, so a step that carries just
            // "paid_until" leaves the status and plan alone.
            if (JsonText.Has(msg, "status")) Status = JsonText.Str(msg, "status");
            // A plan change resets Features to the plan's defaults. This must run before the
            // "features" check below, so that an explicit list in the same message wins over the
            // plan's defaults.
            if (JsonText.Has(msg, "plan"))
            {
                Plan = JsonText.Str(msg, "plan");
                Features = CloudPlans.FeaturesOf(Plan);
            }
            if (JsonText.Has(msg, "paid_until")) PaidUntil = JsonText.Str(msg, "paid_until");
            if (JsonText.Has(msg, "reason")) Reason = JsonText.Str(msg, "reason");
            // Features is replaced with a new list rather than cleared, so any earlier reference
            // to the old list keeps its old contents.
            var arr = JsonText.Arr(msg, "features");
            if (arr.Count > 0)
            {
                Features = new List<string>();
                foreach (var a in arr) Features.Add(Convert.ToString(a, CultureInfo.InvariantCulture));
            }
            // This is re-evaluated on every Apply. Without a "readonly" key in the message, an
            // earlier explicit flag is replaced by the value derived from the current Status.
            ReadOnly = JsonText.Has(msg, "readonly") ? JsonText.Bool(msg, "readonly") : (Status == "readonly" || Status == "cancelled");
        }

        /// <summary>
        /// A null or empty feature name counts as allowed. This is why the key mappers below return
        /// "" for anything that must never be gated. The match is exact and case-sensitive.
        /// </summary>
        public bool Has(string feature)
        {
            return string.IsNullOrEmpty(feature) || Features.Contains(feature);
        }
    }

    /// <summary>الخطط وخريطة الميزات التسويقية ⇄ الميزة التقنية. السيرفر هو مصدر الحقيقة.</summary>
    public static class CloudPlans
    {
        /// <summary>
        /// Granted to every tier, including unknown plan codes. None of these keys appears in a
        /// tier array, so LowestPlan returns "" for them.
        /// </summary>
        public static readonly string[] Every = { "auth", "billing", "support", "export_bundle" };
        /// <summary>
        /// The tier arrays are cumulative and do not share keys, which lets LowestPlan stop at the
        /// first array that holds a key.
        /// </summary>
        public static readonly string[] BasicKeys =
        {
            "sell", "returns", "discounts", "products", "pictures", "dashboard", "reports", "team", "settings"
        };
        public static readonly string[] CashierKeys =
        {
            "customers", "credit", "shifts", "report_history", "tax_report", "acc_export", "instalments", "jobs"
        };
        public static readonly string[] ShopKeys =
        {
            "stock", "expiry", "parties", "payables", "labels", "scale", "invoice", "loyalty", "promotions",
            "recipes", "lots", "purchasing", "acc_formats", "pay_qr_live", "pay_terminal", "order_channels", "staff_attendance",
            "owner_alerts", "stock_alerts"
        };
        public static readonly string[] BusinessKeys =
        {
            "kitchen", "tables", "modifiers", "eta", "cust_display", "email_report", "telegram", "exports",
            "price_levels", "prep_waste", "kiosk", "scan_go", "pay_online", "delivery_desk", "staff_pay", // كاش ديسك + موظفين
            "warehouses", "projects", "expenses", "crm", "subscriptions", "procurement"
        };
        public static readonly string[] ChainKeys = { "chain" };

        /// <summary>ترتيب الخطط (للترقية/التنزيل داخل الخطة).</summary>
        public static int TierOfPlan(string code)
        {
            // The match is null-safe and case-insensitive. Unknown or empty codes rank as 4, the
            // same as "business", which matches the default Plan field. For example, "CHAIN" gives
            // 5 and "gold" gives 4.
            switch ((code ?? "").ToLowerInvariant())
            {
                case "basic": return 1;
                case "cashier": return 2;
                case "shop": return 3;
                case "business": return 4;
                case "chain": return 5;
                default: return 4;
            }
        }

        /// <summary>
        /// Every call returns a fresh list, so callers may change it. For example, "shop" gives
        /// tier 3, which is Every (4) + Basic (9) + Cashier (8) + Shop (19) = 40 keys. "business"
        /// gives 61 keys and "chain" gives 62.
        /// </summary>
        public static List<string> FeaturesOf(string plan)
        {
            int t = TierOfPlan(plan);
            var list = new List<string>(Every);
            // TierOfPlan only returns 1 to 5, so this branch is taken for every plan.
            if (t >= 1) list.AddRange(BasicKeys);
            if (t >= 2) list.AddRange(CashierKeys);
            if (t >= 3) list.AddRange(ShopKeys);
            if (t >= 4) list.AddRange(BusinessKeys);
            if (t >= 5) list.AddRange(ChainKeys);
            return list;
        }

        /// <summary>أقل خطة بتعطي المفتاح (لرسالة الترقية في بطاقة الميزة المقفولة). "" = كله مقفول.</summary>
        public static string LowestPlan(string key)
        {
            // Tiers are searched from lowest to highest, and the first hit names the cheapest plan
            // that unlocks the key. Keys in Every, unknown keys and null all return "".
            if (Array.IndexOf(BasicKeys, key) >= 0) return "basic";
            if (Array.IndexOf(CashierKeys, key) >= 0) return "cashier";
            if (Array.IndexOf(ShopKeys, key) >= 0) return "shop";
            if (Array.IndexOf(BusinessKeys, key) >= 0) return "business";
            if (Array.IndexOf(ChainKeys, key) >= 0) return "chain";
            return "";
        }

        /// <summary>
        /// Maps a local settings key to the feature key that gates it. Several settings share one
        /// key: decimal quantity, scale barcodes and weight all map to "scale". Unlisted or null
        /// names return "", which Has treats as allowed.
        /// </summary>
        public static string KeyOfSwitch(string setting)
        {
            switch (setting)
            {
                case "feat_discounts": return "discounts";
                case "feat_returns": return "returns";
                case "feat_shifts": return "shifts";
                case "feat_variants": return "products"; // أصناف ومتغيرات
                case "feat_images": return "pictures";
                case "feat_invoice": return "invoice";
                case "feat_cust_display": return "cust_display";
                case "feat_price_tiers": return "price_levels";
                case "feat_decimal_qty":
                case "feat_scale_barcodes":
                case "feat_weight": return "scale";
                case "feat_modifiers": return "modifiers";
                case "feat_tables": return "tables";
                case "feat_recipes":
                case "recipes": return "recipes";
                case "prep_waste": return "prep_waste";
                case "feat_payables": return "payables";
                case "feat_lots": return "lots";
                case "feat_purchasing": return "purchasing";
                case "feat_proc": return "procurement";
                case "kitchen_enabled": return "kitchen";
                case "loyalty_enabled": return "loyalty";
                // This maps to the cashier-tier "customers" key, not to the shop-tier "parties"
                // key of the same root.
                case "parties_enabled": return "customers";
                case "eta_enabled": return "eta";
                case "feat_delivery": return "order_channels"; // تملك الميزة ⇒ قناوات الطلب
                case "feat_staff": return "staff_attendance";
                default: return "";
            }
        }

        /// <summary>قدرات بلا Setting محلي كافٍ (hooks كاملة عند التنفيذ).</summary>
        public static string KeyOfCapability(string cap)
        {
            // Maps a capability name to its gating key. Unlisted names and "features" return "",
            // so Has lets them through, and plan gating for the "features" page happens elsewhere.
            switch (cap)
            {
                case "parties": return "customers";
                case "credit": return "credit";
                case "loyalty": return "loyalty";
                case "promotions": return "promotions";
                case "kitchen": return "kitchen";
                case "labels": return "labels";
                case "inventory": return "stock";
                case "eta": return "eta";
                case "summary": return "email_report";
                case "tax_report": return "tax_report";
                case "acc_export":
                case "acc_formats":
                case "scan_go":
                case "pay_online":
                case "pay_qr_live":
                case "pay_terminal":
                // These capability names are already feature keys and are returned unchanged.
                case "kiosk": return cap; // hooks
                case "feat_delivery": return "order_channels"; // واجهة + hooks كاملة (بدل الشريط المؤقت)
                case "dlv_drivers": return "delivery_desk"; // سائقو الديليفري
                case "feat_staff": return "staff_attendance"; // تباع الحضور والانصراف
                case "staff_pay": return "staff_pay"; // كاش ديسك: الرواتب والمستحقات والسلف
                case "features": return ""; // ميزات إداري = صفحة واجهة والخطة هي اللي تتحكم في البوابات
                default: return ""; // web/link/price_checker: مش لسحاب POS — عمرها مفعّلة
            }
        }

        public static bool NeverInCloud(string cap)
        {
            // The match is exact and case-sensitive. KeyOfCapability returns "" for these names,
            // for "features" and for unknown names alike, so this check is what tells these three
            // apart.
            return cap == "web" || cap == "link" || cap == "price_checker";
        }

        /// <summary>اسم الخطة للشاشات (خدمة السحاب — كل عميل بيشوف اسم خطته هو).</summary>
        public static string PlanName(string code, bool arabic)
        {
            // The match is case-insensitive. Unknown codes are returned in their original casing,
            // and null gives "".
            switch ((code ?? "").ToLowerInvariant())
            {
                case "basic": return arabic ? "أساسي" : "Basic";
                case "cashier": return arabic ? "كاشير" : "Cashier";
                case "shop": return arabic ? "محل" : "Shop";
                case "business": return arabic ? "بيزنس" : "Business";
                case "chain": return arabic ? "سلسلة" : "Chain";
                default: return code ?? "";
            }
        }
    }

    /// <summary>وردية السحاب: نفس البيانات اللي في SQLite (نسبة أثناء الشغل، قيم نهائية عند الإقفال).</summary>
    public sealed class CloudShift
    {
        public string Id = "";           // = shift.sk (المفتاح العام)
        public string Device = "";
        public string CashierId = "";
        public string CashierName = "";
        public string Opened = "";
        public string Closed = "";       // فاضي = مفتوحة
        /// <summary>
        /// Money is held as decimal and converted from whole piastres by P when parsed. ToJson
        /// writes it back with Money.ToPiastres.
        /// </summary>
        public decimal Float, Sales, CashSales, CardSales, CreditSales, Discounts, Refunds, Vat, Service;
        public decimal CashIn, CashOut, CreditPayments, Items;
        public decimal CardTerminal, CardQr;            // أرقام الدرج الآمنة
        /// <summary>
        /// This is derived and never stored: card sales not attributed to the terminal or QR. For
        /// example, 500 card sales with 300 terminal and 120 QR leaves 80. ToJson writes only its
        /// count.
        /// </summary>
        public decimal CardManual { get { return CardSales - CardTerminal - CardQr; } } // باقي بطاقات الوردية (checked)
        public long CardTerminalCount, CardQrCount, CardManualCount;
        /// <summary>
        /// Unlike the decimal fields, these totals stay as the raw long values read from the server
        /// and are written back unchanged.
        /// </summary>
        public InsShiftTotals Ins = new InsShiftTotals(); // PayCard/DepIn*/DepOut*/DepUsed/BackCash/BackCard
        public decimal Counted, Expected, Difference;    // الفرق: فقط عند الإقفال
        public long Receipts, Returns, Voids;
        /// <summary>
        /// Parse and AddLocalMove append to Movements and MovementsJson together, so the display
        /// rows and the server records stay index-aligned.
        /// </summary>
        public List<string[]> Movements = new List<string[]>(); // [وقت محلي, نوع, مبلغ, ملاحظة] للعرض
        public List<object> MovementsJson = new List<object>();  // نفس السجلات بصيغة السيرفر (عند الإقفال)
        // فلوس الديليفري اللي في عهدة السواق (الأئتمان) — ٠ في غير الديليفري
        public decimal DriverCash, DriverIn;

        /// <summary>
        /// An empty Closed string marks the shift as still open.
        /// </summary>
        public bool IsClosed { get { return Closed.Length > 0; } }
        public DateTime OpenedLocal
        {
            // An empty or unparseable timestamp yields DateTime.MinValue instead of throwing.
            get { DateTimeOffset d; return Stamps.TryParseIso(Opened, out d) ? Stamps.Local(d) : DateTime.MinValue; }
        }
        public DateTime ClosedLocal
        {
            get { DateTimeOffset d; return Stamps.TryParseIso(Closed, out d) ? Stamps.Local(d) : DateTime.MinValue; }
        }

        /// <summary>
        /// Unlike CloudSubscription.Parse, a null payload returns null here, so CloudBundle.Shift
        /// stays null when the server reports no open shift.
        /// </summary>
        public static CloudShift Parse(object o)
        {
            if (o == null) return null;
            var s = new CloudShift();
            // "sk" is read only as the fallback when "id" is missing. ToJson writes both keys with
            // the same value.
            s.Id = JsonText.Str(o, "id", JsonText.Str(o, "sk")); // إصدارات السيرفر الأولى كانت بترجع sk بس
            s.Device = JsonText.Str(o, "dev");
            s.CashierId = JsonText.Str(o, "cashier");
            s.CashierName = JsonText.Str(o, "cashier_name");
            s.Opened = JsonText.Str(o, "opened");
            s.Closed = JsonText.Str(o, "closed");
            s.Float = P(o, "float");
            s.Sales = P(o, "sales");
            s.CashSales = P(o, "cash_sales");
            s.CardSales = P(o, "card_sales");
            s.CreditSales = P(o, "credit_sales");
            s.Discounts = P(o, "discounts");
            s.Refunds = P(o, "refunds");
            s.Vat = P(o, "vat");
            s.Service = P(o, "service");
            s.CashIn = P(o, "cash_in");
            s.CashOut = P(o, "cash_out");
            s.CreditPayments = P(o, "credit_payments");
            // Items use the thousandths converter, not piastres, and ToJson writes them back with
            // ToThousandths.
            s.Items = Money.FromThousandths(JsonText.Long(o, "items"));
            s.Counted = P(o, "counted");
            s.Receipts = JsonText.Long(o, "receipts");
            s.Returns = JsonText.Long(o, "returns");
            s.Voids = JsonText.Long(o, "voids");
            s.CardTerminal = P(o, "card_terminal");
            s.CardQr = P(o, "card_qr");
            s.CardTerminalCount = JsonText.Long(o, "card_terminal_n");
            s.CardQrCount = JsonText.Long(o, "card_qr_n");
            s.CardManualCount = JsonText.Long(o, "card_manual_n");
            s.DriverCash = P(o, "drv_cash");
            s.DriverIn = P(o, "drv_in");
            s.Ins = new InsShiftTotals();
            s.Ins.PayCard = JsonText.Long(o, "credit_payments_card");
            s.Ins.DepInCash = JsonText.Long(o, "dep_in_cash");
            s.Ins.DepInCard = JsonText.Long(o, "dep_in_card");
            s.Ins.DepOutCash = JsonText.Long(o, "dep_out_cash");
            s.Ins.DepOutCard = JsonText.Long(o, "dep_out_card");
            s.Ins.DepUsed = JsonText.Long(o, "dep_used");
            s.Ins.BackCash = JsonText.Long(o, "ins_back_cash");
            s.Ins.BackCard = JsonText.Long(o, "ins_back_card");
            // The server's "expected" is used when present. Otherwise it is rebuilt by
            // ShiftDelta.Expected from the raw piastre values, then converted to decimal once.
            s.Expected = JsonText.Has(o, "expected") ? P(o, "expected")
                : Money.FromPiastres(ShiftDelta.Expected(JsonText.Long(o, "float"), JsonText.Long(o, "cash_sales"),
                    JsonText.Long(o, "credit_payments"), JsonText.Long(o, "cash_in"), JsonText.Long(o, "cash_out"),
                    JsonText.Long(o, "drv_cash"), JsonText.Long(o, "drv_in")));
            // Without a server value, the difference is Counted minus Expected. For example,
            // counted 1000 against expected 1050 gives -50.
            s.Difference = JsonText.Has(o, "difference") ? P(o, "difference") : s.Counted - s.Expected;
            // Each movement becomes a display row and keeps its original object. The time shows as
            // local "HH:mm", or "" if unparseable, and any kind other than "OUT" is shown as "IN".
            foreach (var mObj in JsonText.Arr(o, "movements"))
            {
                DateTimeOffset at;
                string t = Stamps.TryParseIso(JsonText.Str(mObj, "at"), out at)
                    ? Stamps.Local(at).ToString("HH:mm", CultureInfo.InvariantCulture) : "";
                s.Movements.Add(new string[] { t, JsonText.Str(mObj, "kind", "IN") == "OUT" ? "OUT" : "IN",
                    Fmt.Money(P(mObj, "amount")), JsonText.Str(mObj, "note") });
                s.MovementsJson.Add(mObj);
            }
            return s;
        }

        /// <summary>
        /// Reads a piastre amount stored as a long and returns it as decimal.
        /// </summary>
        private static decimal P(object o, string key) { return Money.FromPiastres(JsonText.Long(o, key)); }

        /// <summary>
        /// Serialises the shift in the same key layout Parse reads. Expected and Difference are not
        /// written, so parsing this output recomputes them. Optional card, driver and deposit keys
        /// are omitted when zero.
        /// </summary>
        public JsonObj ToJson()
        {
            var o = JsonText.Obj();
            o.Set("id", Id).Set("sk", Id).Set("dev", Device).Set("cashier", CashierId).Set("cashier_name", CashierName).Set("opened", Opened);
            if (Closed.Length > 0) o.Set("closed", Closed);
            o.Set("float", Money.ToPiastres(Float)).Set("sales", Money.ToPiastres(Sales))
             .Set("cash_sales", Money.ToPiastres(CashSales)).Set("card_sales", Money.ToPiastres(CardSales))
             .Set("credit_sales", Money.ToPiastres(CreditSales)).Set("discounts", Money.ToPiastres(Discounts))
             .Set("refunds", Money.ToPiastres(Refunds)).Set("vat", Money.ToPiastres(Vat))
             .Set("service", Money.ToPiastres(Service)).Set("cash_in", Money.ToPiastres(CashIn))
             .Set("cash_out", Money.ToPiastres(CashOut)).Set("credit_payments", Money.ToPiastres(CreditPayments))
             .Set("items", Money.ToThousandths(Items)).Set("counted", Money.ToPiastres(Counted))
             .Set("receipts", Receipts).Set("returns", Returns).Set("voids", Voids)
             .Set("movements", new List<object>(MovementsJson));
            if (CardTerminal != 0 || CardTerminalCount != 0) o.Set("card_terminal", Money.ToPiastres(CardTerminal)).Set("card_terminal_n", CardTerminalCount);
            if (CardQr != 0 || CardQrCount != 0) o.Set("card_qr", Money.ToPiastres(CardQr)).Set("card_qr_n", CardQrCount);
            // The manual card amount itself is never written, because Parse and CardManual derive
            // it from CardSales minus terminal and QR.
            if (CardManualCount != 0) o.Set("card_manual_n", CardManualCount);
            if (DriverCash != 0) o.Set("drv_cash", Money.ToPiastres(DriverCash));
            if (DriverIn != 0) o.Set("drv_in", Money.ToPiastres(DriverIn));
            if (Ins.PayCard != 0) o.Set("credit_payments_card", Ins.PayCard);
            if (Ins.DepInCash != 0) o.Set("dep_in_cash", Ins.DepInCash);
            if (Ins.DepInCard != 0) o.Set("dep_in_card", Ins.DepInCard);
            if (Ins.DepOutCash != 0) o.Set("dep_out_cash", Ins.DepOutCash);
            if (Ins.DepOutCard != 0) o.Set("dep_out_card", Ins.DepOutCard);
            if (Ins.DepUsed != 0) o.Set("dep_used", Ins.DepUsed);
            if (Ins.BackCash != 0) o.Set("ins_back_cash", Ins.BackCash);
            if (Ins.BackCard != 0) o.Set("ins_back_card", Ins.BackCard);
            return o;
        }

        /// <summary>إضافة فاتورة محلية مرحلة على النسبة (نسخة ShiftDelta لنفس الوردية).</summary>
        public void AddLocal(Sale s)
        {
            var d = ShiftDelta.Of(s);
            Receipts += d.Receipts; Returns += d.Returns; Voids += d.Voids;
            Sales += Money.FromPiastres(d.Sales); CashSales += Money.FromPiastres(d.CashSales);
            CardSales += Money.FromPiastres(d.CardSales); CreditSales += Money.FromPiastres(d.CreditSales);
            Discounts += Money.FromPiastres(d.Discounts); Refunds += Money.FromPiastres(d.Refunds);
            Vat += Money.FromPiastres(d.Vat); Service += Money.FromPiastres(d.Service);
            Items += Money.FromThousandths(d.Items);
            CardTerminal += Money.FromPiastres(d.CardTerminal); CardQr += Money.FromPiastres(d.CardQr);
            CardTerminalCount += d.CardTerminalCount; CardQrCount += d.CardQrCount; CardManualCount += d.CardManualCount;
            DriverCash += Money.FromPiastres(d.DriverCash);
            // Drawer cash is recomputed from the running totals after each change. For example,
            // Float 500 + CashSales 1200 + CreditPayments 0 + CashIn 100 - CashOut 50 - DriverCash
            // 200 + DriverIn 0 = 1550.
            Expected = Float + CashSales + CreditPayments + CashIn - CashOut - DriverCash + DriverIn;
        }

        /// <summary>إزالة فاتورة محلية من النسبة (رفضها السيرفر).</summary>
        public void RemoveLocal(Sale s)
        {
            var d = ShiftDelta.Of(s);
            Receipts -= d.Receipts; Returns -= d.Returns; Voids -= d.Voids;
            Sales -= Money.FromPiastres(d.Sales); CashSales -= Money.FromPiastres(d.CashSales);
            CardSales -= Money.FromPiastres(d.CardSales); CreditSales -= Money.FromPiastres(d.CreditSales);
            Discounts -= Money.FromPiastres(d.Discounts); Refunds -= Money.FromPiastres(d.Refunds);
            Vat -= Money.FromPiastres(d.Vat); Service -= Money.FromPiastres(d.Service);
            Items -= Money.FromThousandths(d.Items);
            CardTerminal -= Money.FromPiastres(d.CardTerminal); CardQr -= Money.FromPiastres(d.CardQr);
            CardTerminalCount -= d.CardTerminalCount; CardQrCount -= d.CardQrCount; CardManualCount -= d.CardManualCount;
            DriverCash -= Money.FromPiastres(d.DriverCash);
            Expected = Float + CashSales + CreditPayments + CashIn - CashOut - DriverCash + DriverIn;
        }

        /// <summary>حركة درج محلية على النسبة (رفضها السيرفر — نفس نمط الفواتير).</summary>
        public void AddLocalMove(bool cashIn, decimal amount, string note, DateTimeOffset at)
        {
            // The amount goes to CashIn or CashOut according to the flag. Both totals feed the
            // Expected formula below.
            if (cashIn) CashIn += amount; else CashOut += amount;
            // The display row uses the local clock time, matching the format Parse produces for
            // server movements.
            Movements.Add(new string[] { Stamps.Local(at).ToString("HH:mm", CultureInfo.InvariantCulture), cashIn ? "IN" : "OUT", Fmt.Money(amount), note ?? "" });
            // The server-format record stores the amount in piastres and the time as ISO text,
            // which is the shape Parse reads back from "movements".
            MovementsJson.Add(JsonText.Obj().Set("at", Stamps.Iso(at)).Set("kind", cashIn ? "IN" : "OUT").Set("amount", Money.ToPiastres(amount)).Set("note", note ?? ""));
            Expected = Float + CashSales + CreditPayments + CashIn - CashOut - DriverCash + DriverIn;
        }

        /// <summary>
        /// Start comes from OpenedLocal, so an unparseable open time shows as DateTime.MinValue.
        /// </summary>
        public ShiftInfo Info()
        {
            return new ShiftInfo { Start = OpenedLocal, Cashier = CashierName, Float = Float };
        }

        /// <summary>
        /// An open shift's summary ends at the supplied now, while a closed one ends at its close
        /// time. The long counts are narrowed to int.
        /// </summary>
        public ShiftSummary Summary(DateTime now)
        {
            return new ShiftSummary
            {
                Shift = Info(),
                End = IsClosed ? ClosedLocal : now,
                Receipts = (int)Receipts, Returns = (int)Returns, Voids = (int)Voids,
                Sales = Sales, CashSales = CashSales, CardSales = CardSales, CreditSales = CreditSales,
                Discounts = Discounts, Refunds = Refunds, Vat = Vat, Service = Service,
                CashIn = CashIn, CashOut = CashOut, CreditPayments = CreditPayments, Items = Items,
                CardTerminal = CardTerminal, CardQr = CardQr, CardManual = CardManual,
                CardTerminalCount = (int)CardTerminalCount, CardQrCount = (int)CardQrCount, CardManualCount = (int)CardManualCount,
                DriverCash = DriverCash, DriverIn = DriverIn,
                Movements = Movements
            };
        }
    }

    /// <summary>إعداد الترقيم اللي قرر السيرفر: ختم (تسلسل واحد) أو راية بفرع لكل جهاز.</summary>
    public sealed class CloudNumbering
    {
        /// <summary>
        /// Parse falls back to "server" when the key is missing.
        /// </summary>
        public string Mode = "server";   // server | till
        public string Series = "";
        public int Digits = 6;
        // الختم ظاهر للجميع: TillNo/Last (الراية إعداد العميل المحلي — متخزنش)
        public int TillNo;
        public long Last;

        /// <summary>
        /// Till numbering needs both till mode and a series. Parse blanks invalid series, so a bad
        /// series falls back to the non-till path.
        /// </summary>
        public bool TillSeries { get { return Mode == "till" && Series.Length > 0; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("mode", Mode).Set("series", Series).Set("digits", Digits).Set("till_no", TillNo).Set("last", Last);
        }

        /// <summary>
        /// A null payload gives the defaults: "server" mode, no series and 6 digits.
        /// </summary>
        public static CloudNumbering Parse(object o)
        {
            var n = new CloudNumbering();
            if (o == null) return n;
            n.Mode = JsonText.Str(o, "mode", "server");
            n.Series = JsonText.Str(o, "series");
            long dg = JsonText.Long(o, "digits");
            // A positive digit count is normalised through ReceiptNumbers.Digits, which takes it
            // as text. Zero, negative or missing values give 6.
            n.Digits = dg > 0 ? ReceiptNumbers.Digits(dg.ToString(CultureInfo.InvariantCulture)) : 6;
            n.TillNo = JsonText.Int(o, "till_no", 0);
            n.Last = JsonText.Long(o, "last");
            // Clearing an invalid series makes TillSeries false, so the mode alone cannot turn on
            // till numbering.
            if (!ReceiptNumbers.IsSeries(n.Series)) n.Series = "";
            return n;
        }
    }

    /// <summary>حمولة السحاب عند البدء: عرض + ورديات + ترخيص + إعداد الترقيم.</summary>
    public sealed class CloudBundle
    {
        public List<Product> Products = new List<Product>();
        /// <summary>
        /// Holds product versions keyed by product id, recorded only for products kept in Products.
        /// </summary>
        public Dictionary<string, long> Versions = new Dictionary<string, long>();
        public List<Customer> Customers = new List<Customer>();
        public List<User> Users = new List<User>();
        public List<string> Categories = new List<string>();
        public List<string> NoPrintCategories = new List<string>();
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
        public Dictionary<string, string> Hw = new Dictionary<string, string>();
        public CloudSubscription Subscription = new CloudSubscription();
        public string DeviceId = "";
        public string Branch = "";
        public string Role = "";
        public string DeviceName = "";   // undefined حتى يوسم من الأدمن (مؤقت الاسم هو الموديل)
        public CloudNumbering Numbering = new CloudNumbering(); // server | till
        /// <summary>
        /// This is taken from the payload's "change_id".
        /// </summary>
        public long ChangeId;            // أحدث change_id في السيرفر وقت التنفيذ
        public CloudShift Shift;         // ورديتك المفتوحة لو موجودة / null
        public List<Lot> Lots = new List<Lot>();                 // دفعات الصلاحية
        public List<Promotion> Promotions = new List<Promotion>();

        /// <summary>
        /// Assembles the bundle part by part. Subscription and numbering fall back to defaults when
        /// their blocks are missing, while Shift stays null.
        /// </summary>
        public static CloudBundle Parse(object o)
        {
            var b = new CloudBundle();
            b.Numbering = CloudNumbering.Parse(JsonText.Get(o, "numbering"));
            b.Promotions = ZalteRio.Promotions.FromJsonArray(JsonText.Arr(o, "promotions"));
            b.ChangeId = JsonText.Long(o, "change_id");
            foreach (object p in JsonText.Arr(o, "products"))
            {
                // Deleted products are skipped entirely, so they get no Versions entry either.
                if (JsonText.Bool(p, "deleted")) continue;
                Product x = CloudMap.ProductFromJson(p);
                // Entries that fail to map or have an empty id are dropped. A repeated id adds a
                // second product, and its version overwrites the first in Versions.
                if (x != null && x.Id.Length > 0) { b.Products.Add(x); b.Versions[x.Id] = CloudMap.ProductVersion(p); }
            }
            // List.Sort is not stable, so products with equal Order may not keep the server's
            // order.
            b.Products.Sort(delegate(Product x, Product y) { return x.Order.CompareTo(y.Order); });
            foreach (object l in JsonText.Arr(o, "lots"))
            {
                Lot x = CloudMap.LotFromJson(l);
                if (x != null && x.Id.Length > 0) b.Lots.Add(x);
            }
            foreach (object c in JsonText.Arr(o, "customers"))
            {
                Customer x = CloudMap.CustomerFromJson(c);
                if (x != null && x.Id.Length > 0) b.Customers.Add(x);
            }
            foreach (object u in JsonText.Arr(o, "users"))
            {
                User x = CloudMap.UserFromJson(u);
                if (x != null && x.Id.Length > 0) b.Users.Add(x);
            }
            var cats = JsonText.Arr(o, "categories");
            // The category rows are ordered by their "ord" value before their keys are collected,
            // so Categories follows that order.
            cats.Sort(delegate(object x, object y) { return JsonText.Long(x, "ord").CompareTo(JsonText.Long(y, "ord")); });
            foreach (object row in cats)
            {
                string key = JsonText.Str(row, "key");
                // Rows without a key are skipped. NoPrintCategories is always a subset of
                // Categories.
                if (key.Length == 0) continue;
                b.Categories.Add(key);
                if (JsonText.Bool(row, "noprint")) b.NoPrintCategories.Add(key);
            }
            var st = JsonText.Obj(o, "settings");
            // Each value is re-read by key through JsonText.Str and stored as a string, whatever
            // its JSON type.
            if (st != null) foreach (var kv in st) b.Settings[kv.Key] = JsonText.Str(st, kv.Key);
            var hw = JsonText.Obj(o, "hw");
            if (hw != null) foreach (var kv in hw) b.Hw[kv.Key] = JsonText.Str(hw, kv.Key);
            b.Subscription = CloudSubscription.Parse(JsonText.Get(o, "subscription"));
            // This stays null when no shift object is present.
            b.Shift = CloudShift.Parse(JsonText.Get(o, "shift"));
            // The id, branch, role and name are all read from this one "device" object.
            object dev = JsonText.Get(o, "device");
            b.DeviceId = JsonText.Str(dev, "id");
            b.Branch = JsonText.Str(dev, "branch");
            b.Role = JsonText.Str(dev, "role");
            b.DeviceName = JsonText.Str(dev, "name");

            return b;
        }
    }

    /// <summary>إعداد الانتقال — نفس بضائع التركيبة: الهوية + الإعدادات + الأصناف (+صورها).</summary>
    public sealed class MoveHeader
    {
        /// <summary>
        /// The remaining fields of the header are strings that start empty.
        /// </summary>
        public DateTime Time;            // وقت التصدير (قصة الترحيل من الدرج التاني)
        public string Code = "";
        public string Shop = "";
        public string Version = "";
    }

    public sealed class MoveResult
    {
        /// <summary>
        /// Counts reported by a move: products, pictures split by outcome, and sales left out, plus
        /// a byte total in Bytes.
        /// </summary>
        public int Products, Pictures, PicturesMissing, PicturesUnreadable, PicturesLeftOut, SalesLeftOut;
        public long Bytes;
    }
}
