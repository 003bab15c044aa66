using System.Text;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Duplicate receipt matching: the same amount on the same day at the same merchant,
    /// with the merchant name normalized so different spellings still match.
    /// </summary>
    public static class ExpDup
    {
        public static string Norm(string merchant)
        {
            var b = new StringBuilder();
            // Lower-casing comes first, so Latin names match whatever their case.
            foreach (var ch0 in (merchant ?? "").ToLowerInvariant())
            {
                var ch = ch0;
                // Arabic-Indic and Eastern Arabic-Indic digits to ASCII
                if (ch >= '\u0660' && ch <= '\u0669') ch = (char)('0' + (ch - '\u0660'));
                else if (ch >= '\u06F0' && ch <= '\u06F9') ch = (char)('0' + (ch - '\u06F0'));
                // ة→ه,ى→ي, أإآ→ا: one letter, many spellings
                switch (ch)
                {
                    case 'آ': case 'أ': case 'إ': ch = 'ا'; break;
                    case 'ة': ch = 'ه'; break;
                    case 'ى': ch = 'ي'; break;
                    // This leaves ؤ unchanged.
                    case 'ؤ': break;
                }
                // Spaces and punctuation are dropped, so "Al-Noor Café" and "al noor cafe" both
                // normalise to the same letters, apart from the é.
                if (char.IsLetterOrDigit(ch)) b.Append(ch);
            }
            var s = b.ToString();
            // The key uses only the first 60 normalised characters, so two names that differ only
            // after that match each other.
            return s.Length <= 60 ? s : s.Substring(0, 60);
        }

        /// <summary>Merchant + day + amount. "" = this receipt has nothing to match on.</summary>
        public static string Key(string merchant, string day, long gross)
        {
            var m = Norm(merchant);
            // An empty key means the line has nothing to match on, so the caller must not count
            // two empty keys as a duplicate.
            if (m.Length == 0 || gross <= 0 || string.IsNullOrEmpty(day)) return "";
            // The day string goes into the key as given, so "2024-1-5" and "2024-01-05" don't
            // match.
            return m + "|" + day + "|" + gross.ToString(CultureInfo.InvariantCulture);
        }
    }
}
