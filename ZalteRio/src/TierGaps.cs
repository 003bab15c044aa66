using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // ==================================================================== //
    //  فجوات الباقة                                                          //
    // ==================================================================== //
    //
    //  إعدادات مفعّلة لا تسمح بها الباقة الحالية، وما يُبنى عليها من قفل
    //  وتوقيع.
    public static class TierGaps
    {
        // حفظ الطابور يعمل فقط حين لا تكون ميزة الطاولات سارية.
        public static bool ParkOn(bool tablesFeatureInForce)
        {
            return !tablesFeatureInForce;
        }

        // kitchen_enabled وparties_enabled تُقابَلان بقدرتيهما؛ غيرهما يُستعمل
        // كما هو.
        public static string CapabilityOf(string settingKey)
        {
            // These two settings are checked against capability names that differ from the setting
            // keys. Every other key serves as its own capability name.
            if (settingKey == "kitchen_enabled") return "kitchen";
            if (settingKey == "parties_enabled") return "parties";
            return settingKey ?? "";
        }

        public static LicenseTier NeededFor(string settingKey)
        {
            return LicenseKeys.MinTier(CapabilityOf(settingKey));
        }

        // المفاتيح التي لا تسمح بها هذه الباقة — مرة واحدة لكل مفتاح.
        public static List<string> Locked(IEnumerable<string> keys, LicenseTier tier)
        {
            List<string> outList = new List<string>();
            if (keys == null) return outList;
            foreach (string k in keys)
            {
                if (string.IsNullOrEmpty(k)) continue;
                if (LicenseKeys.Allows(tier, CapabilityOf(k))) continue;
                // Keys are kept in first-seen order with duplicates removed. Contains is a linear
                // scan, which is fine for the short Switches list.
                if (!outList.Contains(k)) outList.Add(k);
            }
            return outList;
        }

        // مفاتيح Switches المفعّلة ("1") في ملف التعريف.
        public static List<string> TurnedOn(IDictionary<string, string> profile)
        {
            List<string> outList = new List<string>();
            if (profile == null) return outList;
            foreach (string key in Switches)
            {
                string raw;
                // A switch counts as on only when its value is exactly "1". A missing key or any
                // other value counts as off.
                if (profile.TryGetValue(key, out raw) && raw == "1") outList.Add(key);
            }
            return outList;
        }

        // مفاتيح Switches المفعّلة في الإعدادات الحالية.
        public static List<string> InUse(ISettings s)
        {
            List<string> outList = new List<string>();
            if (s == null) return outList;
            foreach (string key in Switches)
                if (s.GetBool(key, false)) outList.Add(key);
            return outList;
        }

        public static List<string> LockedInUse(ISettings s, LicenseTier tier)
        {
            return Locked(InUse(s), tier);
        }

        // رسوم الخدمة مفعّلة بنسبة فوق الصفر والباقة لا تسمح بها.
        public static bool ServiceChargeLocked(ISettings s, LicenseTier tier)
        {
            if (s == null || !s.GetBool("feat_service", false)) return false;
            if (LicenseKeys.Allows(tier, "feat_service")) return false;
            // Even when the feature is enabled but not permitted by the tier, a percent of 0 does
            // not count as locked.
            return ServicePercentSet(s) > 0;
        }

        // نسبة الخدمة المضبوطة، محصورة بين 0 و100.
        public static decimal ServicePercentSet(ISettings s)
        {
            // If parsing fails, the value falls back to 0. With no saved setting, the country's
            // default text is used.
            decimal v = Fmt.ParseMoney(s.Get("service_percent", Host.Country.ServicePercentText), 0);
            if (v < 0) return 0;
            return v > 100 ? 100 : v;
        }

        // توقيع الباقة والمفاتيح المقفولة، مرتّبة ترتيباً Ordinal لا بثقافة
        // الجهاز فيبقى ثابتاً على كل الأجهزة.
        public static string Fingerprint(LicenseTier tier, IList<string> lockedInUse)
        {
            // An empty fingerprint means nothing is locked. A non-empty one is never equal to "".
            if (lockedInUse == null || lockedInUse.Count == 0) return "";
            List<string> lk = new List<string>(lockedInUse);
            // Ordinal sorting makes the fingerprint independent of input order. For example,
            // {"feat_tables","feat_hr"} gives "<tier>:feat_hr,feat_tables".
            lk.Sort(StringComparer.Ordinal);
            return LicenseKeys.TierCode(tier) + ":" + string.Join(",", lk.ToArray());
        }
        
        // مفاتيح التشغيل التي تخضع للباقة.
        public static readonly string[] Switches = new string[] {
            "kitchen_enabled", "parties_enabled",
            "feat_discounts", "feat_returns", "feat_shifts",
            "feat_split", "feat_service", "feat_variants",
            "feat_invoice", "feat_cust_display", "feat_pay_qr",
            "feat_price_tiers", "feat_decimal_qty", "feat_scale_barcodes",
            "feat_modifiers", "feat_recipes", "feat_tables",
            "feat_images", "feat_payables", "feat_lots",
            "feat_purchasing", "feat_proc", "feat_delivery", "feat_staff", "feat_instal", "feat_weight", "feat_hr", "feat_jobs", "feat_remind", "auto_backup",
        };
    }
}
