/*
 * Holds the plan tables for both brands, chooses one through the current brand flag, and turns
 * plan data into display text. Lookups, the branch price, the plan list and price formatting all
 * read from Current, so every value follows the active brand. Fill is the entry point for text:
 * Has screens for plan tokens first, then each token is replaced with a list, a count word or a
 * formatted price.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // ==================================================================== //
    //  باقات المنتج                                                          //
    // ==================================================================== //
    //
    //  ما تبيعه البراندة الحالية من باقات، بأسمائها وأسعارها، وما يملأ توكنات
    //  الباقات في النصوص.

    public sealed class BrandPlan
    {
        /// <summary>
        /// A fixed English key, matched by Of and by the {price_&lt;code&gt;} tokens in Fill. The
        /// same code can carry different display names and prices in each table, as shop does.
        /// </summary>
        public string Code = "";

        public string NameAr = "";
        public string NameEn = "";

        /// <summary>
        /// The Arabic name is used only when the locale's language is exactly ar. Every other
        /// locale, including an unrecognised one, gets the English name.
        /// </summary>
        public string Name(string locale)
        {
            return L.LanguageOf(locale) == "ar" ? NameAr : NameEn;
        }

        public long Price;
        /// <summary>
        /// Stays zero for plans that sell no extra branches. In the shown tables only the chain
        /// entries set it.
        /// </summary>
        public long ExtraBranchPrice;
        public int IncludedBranches = 1;
    }

    public static class BrandPlans
    {
        // باقات SolsaTec، والأسعار بالوحدة الصغرى للعملة.
        public static readonly BrandPlan[] SolsaTec = new BrandPlan[]
        {
            new BrandPlan { Code = "basic",   NameAr = "أساسي", NameEn = "Basic",
                            Price = 49900 },
            new BrandPlan { Code = "cashier", NameAr = "كاشير", NameEn = "Cashier",
                            Price = 99900 },
            new BrandPlan { Code = "shop",    NameAr = "محل",   NameEn = "Shop",
                            Price = 199900 },
            new BrandPlan { Code = "business",NameAr = "بيزنس", NameEn = "Business",
                            Price = 250000 },
            new BrandPlan { Code = "chain",   NameAr = "سلسلة", NameEn = "Chain",
                            Price = 500000, ExtraBranchPrice = 75000 },
        };

        // باقات CreekPos — لا basic ولا cashier فيها.
        public static readonly BrandPlan[] CreekPos = new BrandPlan[]
        {
            new BrandPlan { Code = "shop",    NameAr = "ريتيل",  NameEn = "Retail",
                            Price = 13200 },
            new BrandPlan { Code = "business",NameAr = "مطاعم", NameEn = "Restaurant",
                            Price = 20000 },
            new BrandPlan { Code = "chain",   NameAr = "سلسلة", NameEn = "Chain",
                            Price = 40000, ExtraBranchPrice = 13200,
                            IncludedBranches = 2 },
        };

        /// <summary>
        /// Chosen again on every read with no caching, so a brand change at run time takes effect
        /// on the next lookup.
        /// </summary>
        public static BrandPlan[] Current
        {
            get { return BrandPack.IsSolsaTec ? SolsaTec : CreekPos; }
        }

        /// <summary>
        /// Linear, case-sensitive search of the current table. It returns null when this brand does
        /// not sell the code, for example basic under the second table.
        /// </summary>
        public static BrandPlan Of(string code)
        {
            foreach (BrandPlan p in Current)
                if (p.Code == code) return p;
            return null;
        }

        // أغلى فرع إضافي بين الباقات. باقة بلا قيمة إضافية لا ترفعه عن الصفر.
        public static long BranchPrice
        {
            get
            {
                // With the shown tables the result is 75000 for the first brand and 13200 for the
                // second, both taken from the chain entry.
                long m = 0;
                foreach (BrandPlan p in Current)
                    if (p.ExtraBranchPrice > m) m = p.ExtraBranchPrice;
                return m;
            }
        }

        // "9,999" لا "9999"، والكسور تظهر فقط حين توجد.
        public static string Amount(long minor)
        {
            // Divides by the home country's minor scale. With a scale of 100, 49900 prints as 499
            // and 123456700 prints as 1,234,567. The invariant culture keeps the comma grouping
            // the same on every machine.
            decimal v = minor / CountryPacks.Home.MinorScale;
            return v == decimal.Truncate(v)
                ? v.ToString("#,0", CultureInfo.InvariantCulture)
                : v.ToString("#,0.00", CultureInfo.InvariantCulture);
        }

        private static readonly string[] Numbers =
            { "no", "one", "two", "three", "four", "five", "six", "seven",
              "eight", "nine", "ten" };

        public static string CountWord(int n)
        {
            // Values 0 through 10 map to words, so three plans give three and zero gives no.
            // Negative values and values of 11 or more fall back to invariant digits.
            return n >= 0 && n < Numbers.Length
                ? Numbers[n]
                : n.ToString(CultureInfo.InvariantCulture);
        }

        // "أساسي 499، كاشير 999، …" بلغة المستعلم. القائمة بالأسماء لا بالأكواد:
        // الكود إنجليزي ثابت فلا يُترجَم ولا يُعرَض.
        public static string List(string locale)
        {
            // Uses the Arabic comma for right-to-left locales. The separator goes only between
            // entries, so an empty table yields an empty string.
            string sep = L.IsRtlLocale(locale) ? "، " : ", ";
            StringBuilder sb = new StringBuilder();
            foreach (BrandPlan p in Current)
            {
                if (sb.Length > 0) sb.Append(sep);
                sb.Append(p.Name(locale)).Append(' ').Append(Amount(p.Price));
            }
            return sb.ToString();
        }

        // توكنات الباقات في النصوص:
        //   {plans}        — قائمة الباقات بأسمائها وأسعارها
        //   {plan_count}   — عدد الباقات بالكلمة
        //   {price_<كود>}  — سعر الباقة المذكورة
        //   {price_branch} — سعر الفرع الإضافي (الأغلى بين الباقات)
        public static bool Has(string s)
        {
            // A quick screen before any replacing. {plan matches both {plans} and {plan_count}. A
            // text can pass this check and still hold no complete token, and Fill then returns it
            // with nothing changed.
            return s != null &&
                   (s.IndexOf("{plan", StringComparison.Ordinal) >= 0 ||
                    s.IndexOf("{price_", StringComparison.Ordinal) >= 0);
        }

        public static string Fill(string s, string locale)
        {
            if (!Has(s)) return s;
            // Each Replace covers every occurrence. List and the other arguments are built even
            // when their token is absent from the text.
            s = s.Replace("{plans}", List(locale))
                 .Replace("{plan_count}", CountWord(Current.Length))
                 .Replace("{price_branch}", Amount(BranchPrice));
            // Only these five codes are looked for. A {price_ token with any other code stays in
            // the text.
            foreach (string code in
                     new string[] { "basic", "cashier", "shop", "business", "chain" })
            {
                string tok = "{price_" + code + "}";
                // Skips the lookup for codes the text does not mention.
                if (s.IndexOf(tok, StringComparison.Ordinal) < 0) continue;
                // الباقة غير موجودة في هذا البراند → نص فارغ.
                BrandPlan p = Of(code);
                s = s.Replace(tok, p == null ? "" : Amount(p.Price));
            }
            return s;
        }
    }
}
