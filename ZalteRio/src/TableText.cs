using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public static class TableText
    {
        private static readonly string[] LegacyTableWords = new string[] {
            "table", "tbl", "طاولة", "الطاولة", "طرابيزة", "الطرابيزة", "ترابيزة", "الترابيزة",
            "टेबल", "ٹیبل", "টেবিল", "ടേബിൾ", "ടേബിള്\u200D"
        };

        private static readonly string[] LegacyTakeawayWords = new string[] {
            "takeaway", "take away", "take-away", "تيك أواي", "تيك اواي", "تيك أوي", "تيك اوي", "طلب خارجي", "طلب خارجى", "سفري",
            "पार्सल", "পার্সেল", "പാഴ്സൽ", "ٹیک اوے"
        };

        private static HashSet<string> _tableWords;
        private static HashSet<string> _takeawayWords;

        private static readonly object Gate = new object();

        private static HashSet<string> TableWords()
        {
            // The set is read once into a local and checked again under the lock, so two first
            // callers build it only once and a reset during a read cannot hand back null.
            var set = _tableWords;
            if (set != null) return set;
            lock (Gate)
            {
                if (_tableWords != null) return _tableWords;
                set = new HashSet<string>(StringComparer.Ordinal);
                // Words are stored already folded, so lookups compare folded text with folded text
                // under ordinal equality.
                foreach (var w in LegacyTableWords) set.Add(Fold(w));
                foreach (var code in L.Locales)
                {
                    var dict = L.GetIn("table_n", code);
                    if (dict == null) continue;
                    // The table_n format has its placeholder blanked, so "Table {0}" becomes the
                    // word "table" and can match the text left beside a number.
                    var w = Fold(dict.Replace("{0}", " "));
                    if (w.Length > 0) set.Add(w);
                }
                // The field is assigned only after the set is complete, so a reader outside the
                // lock never sees a half-filled set.
                return _tableWords = set;
            }
        }

        private static HashSet<string> TakeawayWords()
        {
            var set = _takeawayWords;
            if (set != null) return set;
            lock (Gate)
            {
                if (_takeawayWords != null) return _takeawayWords;
                set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var w in LegacyTakeawayWords) set.Add(Squash(w));
                foreach (var code in L.Locales)
                {
                    var word = L.GetIn("takeaway", code);
                    // Blank translations are skipped, since an empty word would make every label
                    // that squashes to nothing look like a takeaway, were it not for the length
                    // check in IsTakeaway.
                    if (word != null && word.Trim().Length > 0) set.Add(Squash(word));
                }
                return _takeawayWords = set;
            }
        }

        // The two sets are built once and cached; a test that has just pointed
        // the language directory somewhere else has to be able to say so.
        public static void ResetForTests()
        {
            lock (Gate)
            {
                _tableWords = null;
                _takeawayWords = null;
            }
        }

        /// <summary>The label the operator reads.  A label the cashier typed out in full - a room
        /// number, someone's initials - is shown as typed, because that text IS the instruction;
        /// only a bare number, which means nothing on its own, gains the word.</summary>
        public static string Show(string tbl, bool arabic)
        {
            var t = (tbl ?? "").Trim();
            if (t.Length == 0) return "";
            if (!IsBareNumber(t)) return t;  // "Table" would sit in front of another word otherwise
            var fmt = L.Get("table_n", arabic) ?? (arabic ? "طاولة {0}" : "Table {0}");
            return string.Format(CultureInfo.InvariantCulture, fmt, t);
        }

        public static bool IsBareNumber(string tbl)
        {
            var t = (tbl ?? "").Trim();
            // More than six characters is never treated as a bare number, so a long digit string
            // is shown as typed.
            if (t.Length == 0 || t.Length > 6) return false;
            foreach (char c in t) { if (!char.IsDigit(c)) return false; }
            return true;
        }

        internal static string Fold(string s)
        {
            if (s == null) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            bool space = false;
            foreach (char raw in s)
            {
                char c = raw;
                if (c == 'ـ') continue;                              // Arabic tatweel, shaped text only
                if (c >= '\u064B' && c <= '\u065F') continue;        // Arabic harakat
                if (c == 'ٰ') continue;                              // superscript alef
                if (c == '\u200E') continue;                         // left-to-right mark
                if (c == 0x200F || c == 0x200C || c == 0x200D || c == 0x061C) continue; // other bidi marks + ZWNJ/ZWJ
                // Any run of whitespace becomes one space, and leading whitespace none, because
                // space is only set once something has been appended.
                if (char.IsWhiteSpace(c) || c == '\u00A0') { space = sb.Length > 0; continue; }
                if (space) { sb.Append(' '); space = false; }
                if (char.IsDigit(c))
                {
                    double v = char.GetNumericValue(c);
                    // GetNumericValue maps digits from other scripts to 0-9, so "٢٢" folds to
                    // "22"; anything outside that range is kept as it was.
                    if (v >= 0 && v <= 9) c = (char)('0' + (int)v);  // Arabic-Indic and Devanagari digits
                }
                else if (c == 'أ' || c == 'إ' || c == 'آ' || c == 'ٱ') c = 'ا';  // alef spelling variants
                else if (c == '\u0629') c = '\u0647';                // teh marbuta
                else if (c == '\u0649' || c == '\u06CC') c = '\u064A';  // alef maksura and Farsi yeh
                else if (c == 'ک') c = 'ك';
                else if (c == '\u06C1' || c == '\u06BE') c = '\u0647';  // Urdu heh forms
                else c = char.ToLowerInvariant(c);                    // Latin letters
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        private static string Squash(string s)
        {
            // Spaces and hyphens are removed as well, so "take away", "take-away" and "takeaway"
            // all give "takeaway".
            return Fold(s).Replace(" ", "").Replace("-", "");
        }

        /// <summary>The table number a label carries: a bare number of up to three digits, or
        /// such a number before or after a known table word - "22", "Table 22" and "طاولة ٢٢"
        /// are all 22.  A number next to any other text is not a table.  0 = no number.</summary>
        public static int Number(string label)
        {
            var f = Fold(label);
            if (f.Length == 0) return 0;
            // Fold leaves only ASCII digits, so the number is read from the end first: "Table 22"
            // splits into "table " and "22". Only when no digits end the label are leading digits
            // tried, as in "22 طاولة".
            int p = f.Length;
            while (p > 0 && IsAsciiDigit(f[p - 1])) p--;
            string digits, rest;
            if (p < f.Length) { digits = f.Substring(p); rest = f.Substring(0, p); }
            else
            {
                int q = 0;
                while (q < f.Length && IsAsciiDigit(f[q])) q++;
                if (q == 0) return 0;
                digits = f.Substring(0, q);
                rest = f.Substring(q);
            }
            rest = rest.Trim(' ', ':', '-', '.', '#', '–', '—');
            // More than three digits is not a table number here, so "1234" gives 0 even though
            // IsBareNumber accepts it for display.
            if (digits.Length == 0 || digits.Length > 3) return 0;
            // Any leftover text must equal a whole table word, so "Room 12" or "12B" give 0 rather
            // than table 12.
            if (rest.Length > 0 && !TableWords().Contains(rest)) return 0;
            // NumberStyles.None and the n <= 0 test make "0" and "000" give 0, the value that
            // means no number.
            if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n <= 0) return 0;
            return n;
        }

        /// <summary>Is this label a takeaway?  The whole label must be a takeaway word in one of
        /// the installed languages, ignoring spaces and hyphens.</summary>
        public static bool IsTakeaway(string label)
        {
            var w = Squash(label);
            return w.Length > 0 && TakeawayWords().Contains(w);
        }

        /// <summary>One key per place to eat, whatever language anyone wrote it in: "22" and "Table 22"
        /// and "طاولة ٢٢" and "طاولة 22" all give "T22".  A takeaway gives "TAKEAWAY"; any other
        /// label is its own key, trimmed.</summary>
        public static string Key(string label)
        {
            // The number is tried before takeaway, so a label that reads as a table always keys as
            // a table.
            int n = Number(label);
            if (n > 0) return "T" + n.ToString(CultureInfo.InvariantCulture);
            if (IsTakeaway(label)) return "TAKEAWAY";
            // An unrecognised label keeps its own case and script, so two such labels match only
            // if they are identical after trimming.
            return (label ?? "").Trim();
        }

        /// <summary>Are two labels the same place?  Compares their keys.</summary>
        public static bool Same(string a, string b)
        {
            return string.Equals(Key(a), Key(b), StringComparison.Ordinal);
        }

        /// <summary>What the cashier reads: a numbered table in the current language's wording.
        /// A takeaway is a takeaway; a table with no number is just the label it was given; an
        /// empty one says nothing at all.</summary>
        public static string Display(string label)
        {
            int n = Number(label);
            // The wording comes from the current language, unlike Show, which takes an explicit
            // arabic flag.
            if (n > 0) return L.T("table_n", n);
            if (IsTakeaway(label)) return L.T("takeaway");
            return (label ?? "").Trim();
        }

        /// <summary>Only '0' to '9'; Fold has already turned other digits into these.</summary>
        private static bool IsAsciiDigit(char c) { return c >= '0' && c <= '9'; }
    }
}
