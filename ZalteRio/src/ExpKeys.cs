/*
 * Holds the string keys, state names, line kinds, payment methods, VAT treatments, categories and
 * size limits used by expense handling, plus small helpers over them. Each value set pairs its
 * constants with an All array and a Known check that matches exactly, case-sensitive, and treats
 * null as empty. ExpKeys formats and parses expense numbers, ExpStates groups states into editable
 * and open ones, and ExpCategories maps a category to a ledger account and default VAT treatment
 * and guesses one from free text by walking ordered keyword groups. Two small classes carry
 * per-category policy and per-diem zone settings.
 */
using System;
using System.Globalization;

namespace ZalteRio
{
    // ثوابت ونواة المصروفات: الحالات والتصنيفات والضريبة والصلاحيات والحدود.
    public static class ExpKeys
    {
        // ── الوحدة والخطة والمفتاح والصلاحيات ──
        public const string Module = "expenses";
        public const string Plan = "expenses";
        public const string Switch = "exp_on";
        /// <summary>
        /// The four right names are repeated as literals equal to the Right* constants below, so a
        /// rename has to be made in both places.
        /// </summary>
        public static readonly string[] Rights = new string[]
        {
            "exp_claim", "exp_approve", "exp_pay", "exp_cash"
        };
        public const string RightClaim = "exp_claim";
        public const string RightApprove = "exp_approve";
        public const string RightPay = "exp_pay";
        public const string RightCash = "exp_cash";

        // ── مفاتيح التنبيهات ──
        public const string AlertWaiting = "exp_waiting";
        public const string AlertBoxLow = "exp_box_low";
        public const string AlertBreach = "exp_breach";

        // ── وسوم الأثر المحاسبي للمصروفات ──
        public const string SourceClaim = "exp.claim";
        public const string SourceCash = "exp.cash";

        // ── الأرقام ──
        public const string Prefix = "EXP-";

        // ── الحدود العليا ──
        public const int MaxText = 500;
        public const int MaxName = 120;
        public const int MaxLines = 50;
        public const int MaxFiles = 30;
        public const int MaxBoxes = 50;
        public const int MaxPerDiem = 12;
        public const int MaxDays = 366;

        public static string Number(long no)
        {
            // D6 pads to at least six digits and never truncates: 7 gives "EXP-000007", 1234567
            // gives "EXP-1234567".
            return Prefix + no.ToString("D6", CultureInfo.InvariantCulture);
        }

        public static long ParseNumber(string s)
        {
            string t = (s ?? "").Trim();
            // The prefix is optional and matched case-insensitively, so "exp-000042" and "42" both
            // parse to 42.
            if (t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                t = t.Substring(Prefix.Length);
            long n;
            // NumberStyles.None rejects signs, spaces and separators; text over ten characters,
            // zero, empty or unparsable input all return 0, so 0 means no valid number.
            return t.Length > 0 && t.Length <= 10 && long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0
                ? n : 0;
        }

        public static string Clean(string text, int max)
        {
            // Delegates to the receipt-request cleaner, passing max through, so expense text and
            // receipt requests share one cleaning rule.
            return ReceiptRequestRules.Clean(text, max);
        }
    }

    public static class ExpStates
    {
        public const string Draft = "draft";
        public const string Submitted = "submitted";
        public const string Approved = "approved";
        public const string Paid = "paid";
        public const string Returned = "returned";
        public const string Rejected = "rejected";
        public static readonly string[] All = new string[]
        {
            Draft, Submitted, Approved, Paid, Returned, Rejected
        };

        public static bool Known(string s)
        {
            // Null becomes empty, which is not in the list, so it is never known.
            return Array.IndexOf(All, s ?? "") >= 0;
        }

        public static bool Editable(string s)
        {
            // Only draft and returned claims can be edited; submitted, approved, paid and rejected
            // cannot.
            return s == Draft || s == Returned;
        }

        public static bool Open(string s)
        {
            // Open covers only submitted and approved; draft, returned, paid and rejected are not
            // open.
            return s == Submitted || s == Approved;
        }
    }

    public static class ExpLineKinds
    {
        public const string Receipt = "receipt";
        public const string Mileage = "mileage";
        public const string PerDiem = "per_diem";
        public static readonly string[] All = new string[] { Receipt, Mileage, PerDiem };

        public static bool Known(string s)
        {
            return Array.IndexOf(All, s ?? "") >= 0;
        }
    }

    public static class ExpPayMethods
    {
        public const string PettyCash = "petty_cash";
        public const string Bank = "bank";
        public const string Payroll = "payroll";
        public const string Card = "card";
        public static readonly string[] All = new string[] { PettyCash, Bank, Payroll, Card };

        public static bool Known(string s)
        {
            return Array.IndexOf(All, s ?? "") >= 0;
        }
    }

    // معاملة ضريبة البند (للسطور):
    //   standard → الضريبة ضريبة مدخلات قابلة للخصم (تُرحَّل على حساب الضريبة).
    //   blocked  → ضريبة مدخلات محجوبة: لا تُخصم — تُضاف قيمة الضريبة إلى المصروف (مبلغ البند شامل الضريبة).
    //   none     → البند بلا ضريبة.
    public static class ExpVatKinds
    {
        public const string Standard = "standard";
        public const string Blocked = "blocked";
        public const string None = "none";
        public static readonly string[] All = new string[] { Standard, Blocked, None };

        public static bool Known(string s)
        {
            return Array.IndexOf(All, s ?? "") >= 0;
        }
    }

    public static class ExpCategories
    {
        public const string Travel = "travel";
        public const string Fuel = "fuel";
        public const string Mileage = "mileage";
        public const string PerDiem = "per_diem";
        public const string Meals = "meals";
        public const string Lodging = "lodging";
        public const string Supplies = "supplies";
        public const string Transport = "transport";
        public const string Phone = "phone";
        public const string Repairs = "repairs";
        public const string Marketing = "marketing";
        public const string Other = "other";
        /// <summary>
        /// All repeats the twelve constants as literals; ForReceipts is the ten without mileage and
        /// per_diem, which have their own line kinds.
        /// </summary>
        public static readonly string[] All = new string[]
        {
            "travel", "fuel", "mileage", "per_diem", "meals", "lodging", "supplies",
            "transport", "phone", "repairs", "marketing", "other"
        };
        public static readonly string[] ForReceipts = new string[]
        {
            "travel", "fuel", "meals", "lodging", "supplies", "transport", "phone", "repairs", "marketing", "other"
        };

        public static bool Known(string s)
        {
            return Array.IndexOf(All, s ?? "") >= 0;
        }

        // حساب دليل المصروفات المقابل للتصنيف.
        public static string Ledger(string cat)
        {
            // Several categories share an account: travel, fuel, mileage and transport post to
            // transport, supplies to packaging, phone to internet; per_diem, meals, lodging, other
            // and any unknown or null value fall to other.
            switch (cat)
            {
                case Travel:
                case Fuel:
                case Mileage:
                case Transport:
                    return "transport";
                case Phone:
                    return "internet";
                case Repairs:
                    return "maintenance";
                case Marketing:
                    return Marketing;
                case Supplies:
                    return "packaging";
                default:
                    return "other";
            }
        }

        // معاملة الضريبة الافتراضية للتصنيف: الأميال والبدل لا ضريبة عليهما.
        public static string DefaultVat(string cat)
        {
            // Every other value, known or not, gets standard.
            if (cat == Mileage || cat == PerDiem)
                return ExpVatKinds.None;
            return ExpVatKinds.Standard;
        }

        // اقتراح التصنيف من نص الممون؛ أول تصنيف تطابق إحدى كلماته يُعاد، وإلا «أخرى».
        public static string Guess(string text)
        {
            // Text is lower-cased, ta marbuta folded to ha and hamza-carrying alifs to plain alif,
            // and a space added at both ends, so a hint in folded spelling matches either written
            // form.
            string s = " " + (text ?? "").ToLowerInvariant()
                .Replace('ة', 'ه').Replace('أ', 'ا').Replace('إ', 'ا') + " ";
            // Order matters: the first matching group wins, so "printing house" resolves to
            // supplies through "printing" before marketing is reached. A Latin hint matches whole
            // words (a plural "s" allowed), so "dinner" is not an "inn" nor "business" a "bus".
            foreach (var h in Hints)
            {
                // Each hint is trimmed first, so "du " matches the whole word du; the lookarounds
                // reject only Latin neighbours, so an Arabic hint also matches inside a longer
                // Arabic word. Example: "Cafe Nile" matches no fuel or lodging hint and returns
                // meals on "cafe".
                foreach (string w in h.Item2)
                    if (System.Text.RegularExpressions.Regex.IsMatch(s, "(?<![a-z])" + System.Text.RegularExpressions.Regex.Escape(w.Trim()) + "s?(?![a-z])"))
                        return h.Item1;
            }
            return Other;
        }

        /// <summary>
        /// Keywords are stored lower-case and in folded Arabic spelling, since Guess folds only the
        /// input text.
        /// </summary>
        static readonly Tuple<string, string[]>[] Hints = new Tuple<string, string[]>[]
        {
            new Tuple<string, string[]>("fuel", new string[] { "fuel", "petrol", "diesel", "gasoline", "adnoc",
                "enoc", "eppco", "emarat", "wataniya", "misr petroleum", "total energies", "بنزين", "وقود",
                "سولار", "محطه", "بترول" }),
            new Tuple<string, string[]>("lodging", new string[] { "hotel", "inn", "resort", "suites", "apartments",
                "فندق", "فنادق", "شقق فندقيه" }),
            new Tuple<string, string[]>("meals", new string[] { "restaurant", "cafe", "coffee", "bakery", "kitchen",
                "grill", "pizza", "burger", "shawarma", "مطعم", "كافيه", "قهوه", "مخبز", "مشويات", "شاورما",
                "كشري", "فول" }),
            new Tuple<string, string[]>("transport", new string[] { "taxi", "uber", "careem", "metro", "rta", "salik",
                "parking", "bus", "train", "airline", "airways", "flight", "تاكسي", "مترو", "مواصلات", "باركنج",
                "موقف", "قطار", "طيران" }),
            new Tuple<string, string[]>("phone", new string[] { "etisalat", "e&", "du ", "vodafone", "orange",
                "telecom", "mobile", "internet", "اتصالات", "فودافون", "اورانج", "انترنت", "شحن رصيد" }),
            new Tuple<string, string[]>("supplies", new string[] { "stationery", "office", "printing", "paper",
                "toner", "مكتبه", "ادوات مكتبيه", "طباعه", "ورق" }),
            new Tuple<string, string[]>("repairs", new string[] { "repair", "maintenance", "hardware", "plumbing",
                "electric", "صيانه", "تصليح", "سباكه", "كهرباء", "عدد وادوات" }),
            new Tuple<string, string[]>("marketing", new string[] { "advert", "printing house", "banner", "flyer",
                "facebook", "google ads", "اعلان", "دعايه", "بانر", "مطبوعات" })
        };
    }

    /// <summary>
    /// Per-category settings: Limit is a whole-number amount, Account starts empty rather than
    /// null, and Vat starts as standard; the class itself checks none of them.
    /// </summary>
    public sealed class ExpCategoryPolicy
    {
        public long Limit;
        public string Account = "";
        public string Vat = ExpVatKinds.Standard;
    }

    /// <summary>
    /// A per-diem zone with an id, a display name and a whole-number Rate; both strings start empty
    /// rather than null.
    /// </summary>
    public sealed class ExpPerDiemZone
    {
        public string Id = "";
        public string Name = "";
        public long Rate;
    }
}
