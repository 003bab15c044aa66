/*
 * Loyalty settings are read into a LoyaltyRules object from any key-value source, kept within
 * fixed ranges, and written back as strings by ToSettings. The two From overloads wrap a settings
 * store or a dictionary as a lookup function and pass it to Read, and any key that is missing or
 * unusable falls back to its Def value. Excluded categories are stored as one pipe-separated
 * string that SplitList and JoinList convert to and from a list. PointsCheck carries the outcome
 * of a redemption check, and PointsEntry is one row of the points file with its seven known kinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public sealed class LoyaltyRules
    {
        /// <summary>
        /// Read treats "1", "true", "yes" and "on" in any letter case as enabled and anything else
        /// as off, while ToSettings only ever writes "1" or "0".
        /// </summary>
        public const string KeyOn = "loyalty_enabled";                  // {'0'/'1' — تشغيل البرنامج، مقفول افتراضياً}
        public const string KeyEarnPoints = "loyalty_earn_points";      // {'1'..1000} نقاط عن كل فِئة صرف
        public const string KeyEarnPer = "loyalty_earn_per";            // {'0.01'..100000} التاء (الفِئة) للتقريبة لتحت
        public const string KeyPointValue = "loyalty_point_value";      // {'0.01'..1000} قيمة النقطة الوحدة
        public const string KeyMinRedeem = "loyalty_min_redeem";        // {'0'..1000000} أدنى رصيد يصير يصرف
        public const string KeyMaxPct = "loyalty_max_pct";              // {'1'..'100'} أعلى نسبة من رصيد الفاتورة
        public const string KeyExpiry = "loyalty_expiry_months";        // {'0'..'120'} فترة صلاحيّة النقاط الربحت
        public const string KeyWelcome = "loyalty_welcome";             // {'0'..1000000} نقاط الترحيب لعميل ما ربح
        public const string KeyExclude = "loyalty_exclude_cats";        // {'a|b|c'} فئات ما تربح نقاط

        public const int DefEarnPoints = 1;
        public const int DefMinRedeem = 50;
        public const int DefMaxPct = 50;
        public const int DefExpiryMonths = 0;                 // 0 = ما في صلاحيّة
        public const int DefWelcome = 0;
        public static readonly decimal DefEarnPer = 10m;
        public static readonly decimal DefPointValue = 0.10m;

        /// <summary>
        /// Keys names the same nine keys that ToSettings writes.
        /// </summary>
        public static readonly string[] Keys = new string[] {
            KeyOn, KeyEarnPoints, KeyEarnPer, KeyPointValue, KeyMinRedeem, KeyMaxPct, KeyExpiry, KeyWelcome, KeyExclude };

        public bool On;
        public int EarnPoints = DefEarnPoints;
        public decimal EarnPer = DefEarnPer;
        public decimal PointValue = DefPointValue;
        public int MinRedeem = DefMinRedeem;
        public int MaxPercent = DefMaxPct;
        public int ExpiryMonths;        // 0 = ما في انتهاء
        public int WelcomePoints;
        public readonly List<string> Excluded = new List<string>();

        /// <summary>
        /// The category is trimmed, with null read as empty, and compared without regard to case,
        /// so " food" matches an excluded "Food".
        /// </summary>
        public bool Excludes(string category)
        {
            string c = (category ?? "").Trim();
            foreach (var ex in Excluded)
                if (string.Equals(ex, c, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static LoyaltyRules Read(System.Func<string, string> get)
        {
            var r = new LoyaltyRules();
            // With no lookup function the result is all defaults with the programme off.
            if (get == null) return r;
            string on = (get(KeyOn) ?? "").Trim().ToLowerInvariant();
            r.On = on == "1" || on == "true" || on == "yes" || on == "on";
            // Int floors fractional input before clamping, so "2.7" gives 2 and "0" is raised to
            // 1.
            r.EarnPoints = Clamp(Int(get(KeyEarnPoints), DefEarnPoints), 1, 1000);
            r.EarnPer = Dec(get(KeyEarnPer), DefEarnPer);
            // EarnPer is the divisor of the earn rule, so a zero or negative value reverts to the
            // default instead of being clamped to a small positive number.
            if (r.EarnPer <= 0m) r.EarnPer = DefEarnPer;
            if (r.EarnPer > 100000m) r.EarnPer = 100000m;
            r.PointValue = Dec(get(KeyPointValue), DefPointValue);
            if (r.PointValue <= 0m) r.PointValue = DefPointValue;
            if (r.PointValue > 1000m) r.PointValue = 1000m;
            r.MinRedeem = Clamp(Int(get(KeyMinRedeem), DefMinRedeem), 0, 1000000);
            r.MaxPercent = Clamp(Int(get(KeyMaxPct), DefMaxPct), 1, 100);
            r.ExpiryMonths = Clamp(Int(get(KeyExpiry), DefExpiryMonths), 0, 120);
            r.WelcomePoints = Clamp(Int(get(KeyWelcome), DefWelcome), 0, 1000000);
            // SplitList removes only exact duplicates, and this check also drops duplicates that
            // differ only in case while keeping the first spelling, so "Food|food" stores only
            // "Food".
            foreach (var c in SplitList(get(KeyExclude)))
                if (!r.Excludes(c)) r.Excluded.Add(c);
            return r;
        }
        public static LoyaltyRules From(ISettings s) { return s == null ? new LoyaltyRules() : Read(k => s.Get(k, "")); }
        /// <summary>
        /// A null dictionary or a missing key gives "", which the parsers turn into the default.
        /// </summary>
        public static LoyaltyRules From(IDictionary<string, string> kv) { return Read(k => kv != null && kv.TryGetValue(k, out var v) ? v : ""); }

        public Dictionary<string, string> ToSettings()
        {
            var inv = CultureInfo.InvariantCulture;
            return new Dictionary<string, string> {
                { KeyOn, On ? "1" : "0" },
                { KeyEarnPoints, EarnPoints.ToString(inv) },
                { KeyEarnPer, EarnPer.ToString("0.##", inv) },
                { KeyPointValue, PointValue.ToString("0.00##", inv) },
                { KeyMinRedeem, MinRedeem.ToString(inv) },
                { KeyMaxPct, MaxPercent.ToString(inv) },
                { KeyExpiry, ExpiryMonths.ToString(inv) },
                { KeyWelcome, WelcomePoints.ToString(inv) },
                { KeyExclude, JoinList(Excluded) }
            };
        }

        /// <summary>
        /// A "|" inside a category name becomes a space so the stored string splits back into the
        /// same entries, and exact duplicates and blank names are dropped.
        /// </summary>
        public static string JoinList(IEnumerable<string> cats)
        {
            var clean = new List<string>();
            foreach (var c in cats)
            {
                string s = (c ?? "").Replace("|", " ").Trim();
                if (s.Length == 0 || clean.Contains(s)) continue;
                clean.Add(s);
            }
            return string.Join("|", clean.ToArray());
        }
        public static List<string> SplitList(string s)
        {
            var outp = new List<string>();
            // Newlines also separate entries, so a list typed one category per line splits the
            // same way as a pipe-separated one.
            foreach (var part in (s ?? "").Split(new[] { '|', '\n', '\r' }))
            {
                string t = part.Trim();
                if (t.Length == 0 || outp.Contains(t)) continue;
                outp.Add(t);
            }
            return outp;
        }

        public string EarnText(bool arabic)
        {
            string per = EarnPer.ToString("0.##", CultureInfo.InvariantCulture);
            var c = Host.Country;
            if (!arabic) return EarnPoints + (EarnPoints == 1 ? " point" : " points") + " per " + per + " " + c.CurrencySymbolEn;
            return EarnPoints + " نقطة لكل " + per + " " + c.CurrencyShortAr;
        }
        public string EarnText()
        {
            string lang = L.LanguageOf(L.Locale);
            // Arabic, English or an unknown language use the built-in wording, and any other
            // language uses the translated one- or many-point pattern.
            if (lang == "ar" || lang == "en" || lang.Length == 0) return EarnText(L.IsArabic);
            string per = EarnPer.ToString("0.##", CultureInfo.InvariantCulture);
            return L.T(EarnPoints == 1 ? "pts_earn_rule_one" : "pts_earn_rule_many", EarnPoints, per, Host.Country.CurrencySymbolIn(L.Locale));
        }

        private static int Int(string s, int def)
        {
            decimal v = Fmt.ParseMoney(s, decimal.MinValue);
            // Values beyond the int range are pinned to int.MinValue or int.MaxValue before
            // flooring, so the cast never overflows, and the caller's Clamp then narrows the
            // result further.
            return v == decimal.MinValue ? def : (v > int.MaxValue ? int.MaxValue : (v < int.MinValue ? int.MinValue : (int)Math.Floor(v)));
        }
        private static decimal Dec(string s, decimal def) { return Fmt.IsBlank(s) ? def : Fmt.ParseMoney(s, def); }
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        public LoyaltyRules() { }
    }

    public sealed class PointsCheck
    {
        public long Max;
        public long Balance;
        public string Error = "";
        /// <summary>
        /// Error starts as "", so a new check reads as Ok until a rule assigns an error token.
        /// </summary>
        public bool Ok { get { return Error.Length == 0; } }
    }

    public sealed class PointsEntry
    {
        public DateTime Time;
        /// <summary>
        /// A new entry counts as EARN unless its type is set.
        /// </summary>
        public string Type = Earn;
        public string CustomerId = "";
        public string CustomerName = "";
        public long Points;
        public int ReceiptNo;
        public string Note = "";
        public string By = "";
        public Stamp Stamp = new Stamp();

        public const string Earn = "EARN";
        public const string Redeem = "REDEEM";
        public const string Welcome = "WELCOME";
        public const string Adjust = "ADJUST";
        public const string Expire = "EXPIRE";
        public const string Return = "RETURN";
        public const string Void = "VOID";

        /// <summary>
        /// The match is exact and case-sensitive, and Parse drops any row whose type is not one of
        /// these seven.
        /// </summary>
        public static bool KnownType(string t) { return t == Earn || t == Redeem || t == Welcome || t == Adjust || t == Expire || t == Return || t == Void; }
        /// <summary>
        /// MemberwiseClone copies the fields one by one, so the copy refers to the same Stamp
        /// object as the original.
        /// </summary>
        public PointsEntry Copy() { var e = (PointsEntry)this.MemberwiseClone(); e.Stamp = this.Stamp; return e; }
    }
}
