using System;

namespace ZalteRio
{
    // ==================================================================== //
    //  توكنات العملة                                                         //
    // ==================================================================== //
    //
    //  قيمة واحدة للعملة في البلد تُعبَّر بصيغتها لكل لغة: "{cur}" رمز العملة،
    //  "{cur_short}" العملة المختصرة، "{cur_name}" اسمها، "{cur_minor}" الوحدة
    //  الصغرى، "{cur_minors}" جمعها.
    public static class CountryTokens
    {
        public const string Cur = "{cur}";
        public const string CurShort = "{cur_short}";
        public const string CurName = "{cur_name}";
        public const string Minor = "{cur_minor}";
        public const string Minors = "{cur_minors}";

        // هل النص يحوي توكن عملة؟
        public static bool Has(string s)
        {
            // This checks only the shared "{cur" prefix, so it can be true when no complete token
            // is present. Fill is harmless in that case.
            return s != null && s.IndexOf("{cur", StringComparison.Ordinal) >= 0;
        }

        // c=null: يُستعمل البلد الافتراضي.
        public static string Fill(string s, string locale, CountryPack c)
        {
            if (!Has(s)) return s;
            c = c ?? CountryPacks.Default;
            // Only Arabic gets the Arabic short name. Every other language gets the English
            // symbol.
            bool ar = L.LanguageOf(locale) == "ar";
            // {cur_short} and the other longer tokens are replaced before {cur}. Replacing {cur}
            // first would break "{cur_short}" into the symbol followed by "_short}".
            return s.Replace(CurShort, ar ? c.CurrencyShortAr : c.CurrencySymbolEn)
                    .Replace(CurName, c.CurrencyName(locale))
                    .Replace(Minors, c.MinorPlural(locale))
                    .Replace(Minor, c.MinorName(locale))
                    .Replace(Cur, c.CurrencySymbolIn(locale));
        }
    }
}
