using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>Normalising and word-matching for the search box. Pure: no window, no
    /// file.</summary>
    public static class FinderText
    {
        // Longer prefixes first.
        private static readonly string[] ArabicPrefixes = {
            "وال", "بال", "فال", "كال", "لل", "ال"
        };

        // Question words and fillers.
        public static readonly HashSet<string> Stop = new HashSet<string>(StringComparer.Ordinal) {
            "a", "an", "the", "of", "to", "in", "on", "for", "my", "me", "i",
            "is", "was", "are", "were", "do", "does", "did", "how", "what", "where",
            "who", "which", "show", "open", "go", "find", "and", "or", "with", "by",
            "per", "at", "much", "many", "one", "please",
            // Arabic
            "في", "من", "علي", "عن", "الي", "اللي", "ايه", "فين", "مين", "كام", "ازاي",
            "هو", "هي", "انا", "عايز", "عاوز", "و", "او", "يا", "اين", "كيف", "ما", "هل", "كم"
        };

        /// <summary>
        /// Per-thread scratch rows for Distance, so concurrent searches don't share the buffers and
        /// don't allocate on every call.
        /// </summary>
        [ThreadStatic]
        private static int[][] _rows;

        // Where a query word matched a title word. Ordered: an exact match outranks a
        // prefix, which outranks a corrected spelling — so the search box can settle
        // for "milkx" being read as "milk" rather than saying nothing, without letting
        // a typo outrank a real prefix.
        public const int WordExact = 0, WordPrefix = 1, WordTypo = 2;
        public const int WordNone = -1;

        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Decomposing first splits accented letters into a base letter and a mark, so the mark
            // filters below can drop the marks.
            var d = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(d.Length);
            bool pendingSpace = false;
            foreach (char c in d)
            {
                if (c >= '\u0300' && c <= '\u036F') continue;     // mark nonspacing
                if (c >= '\u0610' && c <= '\u061A') continue;     // dagger, kasra forms
                if (c >= '\u064B' && c <= '\u065F') continue;     // fathatan..wavy hamza
                if (c == '\u0670') continue;                      // superscript alef
                if (c >= '\u06D6' && c <= '\u06ED') continue;     // quranic marks
                if (c == '\u0640') continue;                      // tatweel
                char ch = c;
                if (ch == 'ى') ch = 'ي';                          // alef maqsura
                if (ch == 'ة') ch = 'ه';                          // ta marbuta
                if (char.IsDigit(ch))                             // arabic-indic digits
                {
                    // GetNumericValue returns -1 for some digit characters; only 0–9 are folded to
                    // ASCII.
                    var num = (int)char.GetNumericValue(ch);
                    if (num >= 0 && num <= 9) ch = (char)('0' + num);
                }
                // Zero-width and bidi controls are invisible and do nothing for a
                // match except make two identical words compare unequal.
                if (ch == '\u200C' || ch == '\u200D' || ch == '\u200E' || ch == '\u200F') continue;
                // Runs of whitespace collapse to a single space. Leading whitespace is dropped
                // because sb is still empty, and trailing whitespace is never appended.
                if (char.IsWhiteSpace(ch)) { pendingSpace = sb.Length > 0; continue; }
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static List<string> Tokens(string norm)
        {
            var words = new List<string>();
            if (string.IsNullOrEmpty(norm)) return words;
            var cur = new StringBuilder();
            for (int i = 0; i < norm.Length; i++)
            {
                char c = norm[i];
                bool unit = (c == '/' || c == '-' || c == '.');
                // A dot, dash or slash is only part of a word inside a number.
                bool numeric = unit && cur.Length > 0 && i + 1 < norm.Length
                                && char.IsLetterOrDigit(norm[i + 1]) && HasDigit(cur.ToString() + norm[i + 1]);
                if (char.IsLetterOrDigit(c) || numeric || IsMark(c)) cur.Append(c);
                else if (cur.Length > 0) { words.Add(cur.ToString()); cur.Length = 0; }
            }
            if (cur.Length > 0) words.Add(cur.ToString());
            return words;
        }

        private static bool IsMark(char c)
        {
            var k = CharUnicodeInfo.GetUnicodeCategory(c);
            return k == UnicodeCategory.NonSpacingMark || k == UnicodeCategory.SpacingCombiningMark;
        }

        public static bool HasDigit(string s)
        {
            if (s == null) return false;
            foreach (var c in s) if (c >= '0' && c <= '9') return true;
            return false;
        }

        /// <summary>The word without its determiner, which is how Arabic is actually
        /// typed.</summary>
        public static string Bare(string tok)
        {
            if (string.IsNullOrEmpty(tok)) return "";
            foreach (var p in ArabicPrefixes)
                if (tok.Length - p.Length >= 3 && tok.StartsWith(p, StringComparison.Ordinal))
                    return tok.Substring(p.Length);
            return tok;
        }

        /// <summary>How many letters may differ before two words stop being considered at
        /// all: none below four letters, one up to seven, two from eight.</summary>
        public static int MaxEdits(int length)
        {
            if (length < 4) return 0;
            if (length >= 8) return 2;
            return 1;
        }

        /// <summary>Damerau–Levenshtein distance (the optimal-string-alignment form), with
        /// an upper bound: once no alignment can get under <paramref name="max"/> it stops
        /// and returns <c>max + 1</c>. An adjacent swap counts as one edit.</summary>
        public static int Distance(string a, string b, int max)
        {
            a = a ?? ""; b = b ?? "";
            return Distance(a, a.Length, b, b.Length, max);
        }

        /// <summary>The same, between the first <paramref name="n"/> letters of
        /// <paramref name="a"/> and the first <paramref name="m"/> of <paramref name="b"/>,
        /// without cutting either string.</summary>
        public static int Distance(string a, int n, string b, int m, int max)
        {
            // A length difference alone beyond max needs more than max edits, so the table is
            // never built.
            if (Math.Abs(n - m) > max) return max + 1;
            if (n == m && string.CompareOrdinal(a, 0, b, 0, n) == 0) return 0;     // nothing differs
            if (n == 0) return m <= max ? m : max + 1;
            if (m == 0) return n <= max ? n : max + 1;
            // The rows only ever grow, to at least 64 entries, so they are reused across calls.
            if (_rows == null || _rows[0].Length < m + 1)
                _rows = new[] { new int[Math.Max(m + 1, 64)], new int[Math.Max(m + 1, 64)], new int[Math.Max(m + 1, 64)] };
            var pp = _rows[0]; var prev = _rows[1]; var cur = _rows[2];
            for (int j = 0; j <= m; j++) prev[j] = j;
            for (int i = 1; i <= n; i++)
            {
                cur[0] = i;
                int rowMin = cur[0];
                for (int j = 1; j <= m; j++)
                {
                    int sub = a[i - 1] == b[j - 1] ? 0 : 1;
                    int d = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + sub);
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d = Math.Min(d, pp[j - 2] + 1);                    // transposition, one edit
                    cur[j] = d;
                    if (d < rowMin) rowMin = d;
                }
                // Row minima never decrease from one row to the next, so once every cell exceeds
                // max the final answer must too.
                if (rowMin > max) return max + 1;          // no alignment gets under the limit now
                int[] tmp = pp; pp = prev; prev = cur; cur = tmp;
            }
            return prev[m] <= max ? prev[m] : max + 1;
        }

        /// <summary>How one query word matches one title word: exactly (also without the
        /// Arabic determiner), as a prefix, or as a typo within <see cref="MaxEdits"/> —
        /// of the whole title word, or of as many of its first letters as the query has.
        /// <paramref name="q"/> and <paramref name="t"/> are already folded.</summary>
        public static int Word(string q, string t)
        {
            if (string.IsNullOrEmpty(q) || string.IsNullOrEmpty(t)) return WordNone;
            if (q == t) return WordExact;
            var qb = Bare(q);
            var tb = Bare(t);
            if (qb == tb) return WordExact;
            if (t.StartsWith(q, StringComparison.Ordinal) || tb.StartsWith(qb, StringComparison.Ordinal))
                return WordPrefix;
            // The edit budget depends on the query's length without its determiner, not on the
            // title word's.
            int max = MaxEdits(qb.Length);
            if (max == 0) return WordNone;
            // Queries of five letters or more may also be compared against the same-length start
            // of a longer title word, as with a typo in a partly typed word.
            bool dropped = tb.Length > qb.Length && !(qb.Length < 5);
            bool added = Math.Abs(qb.Length - tb.Length) <= max;
            // A model number or a year is not a misspelling of the other one.
            if (!added && !dropped || HasDigit(q) || HasDigit(t)) return WordNone;
            // "added" (the lengths are close) compares the whole words; "dropped" compares only
            // the first letters of the title word, as many as the query has.
            if (added && Distance(qb, qb.Length, tb, tb.Length, max) <= max) return WordTypo;
            if (dropped && Distance(qb, qb.Length, tb, qb.Length, max) <= max) return WordTypo;
            return WordNone;
        }
        public static List<string> Significant(List<string> tokens)
        {
            var kept = new List<string>();
            foreach (var t in tokens) if (!Stop.Contains(t)) kept.Add(t);
            // An all-filler query such as "how much" keeps its words rather than matching nothing.
            return kept.Count > 0 ? kept : new List<string>(tokens);   // never empty the query
        }
    }
}
