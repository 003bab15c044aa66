using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    /// <summary>Tiers: exact beats prefix beats all words beats substring beats meaning beats typo beats description.</summary>
    public static class FinderRank
    {
        /// <summary>
        /// Lower is better: Compare sorts tiers in ascending order, and a score that is still unset
        /// keeps a negative Tier (every check below is written as Tier &gt;= 0).
        /// </summary>
        public const int Ref = 0, Exact = 1, Prefix = 2, Words = 3, Inside = 4,
            Meaning = 5, Typo = 6, Context = 7;

        /// <summary>
        /// Slow path for a single document: it normalises and tokenises every title here, then
        /// defers to the fast overload so both ways rank identically.
        /// </summary>
        public static FinderScore Score(FinderQuery q, FinderDoc d)
        {
            if (q == null || q.Empty || d == null) return new FinderScore();
            var titles = new string[d.Titles.Length];
            var words = new List<string>[d.Titles.Length];
            for (int i = 0; i < titles.Length; i++)
            {
                titles[i] = FinderText.Norm(d.Titles[i]);
                words[i] = FinderText.Tokens(titles[i]);
            }
            return Score(q, d, titles, words);
        }

        /// <summary>Fast path for the catalogue: titles arrive already normalised and
        /// tokenised, so they are not worked out again per product.</summary>
        public static FinderScore Score(FinderQuery q, FinderDoc d, string[] normTitles,
            List<string>[] titleWords)
        {
            var best = new FinderScore();
            if (q == null || q.Empty || d == null) return best;
            for (int i = 0; i < normTitles.Length; i++)
            {
                var title = normTitles[i];
                if (string.IsNullOrEmpty(title)) continue;
                // Weight is the percent of the title the query covers, capped at 100; a 4-letter
                // query against a 10-letter title gives 40. The long product keeps the multiply
                // from overflowing.
                int w = (int)(100L * Math.Min(q.Norm.Length, title.Length) / title.Length);
                if (title == q.Norm) Take(best, Exact, 100, "title", q.Tokens);
                else if (title.StartsWith(q.Norm, StringComparison.Ordinal))
                    Take(best, Prefix, w, "title", q.Tokens);
                var tw = titleWords[i];
                // A title that matches every word but needed a spelling correction is dropped to
                // the Typo tier, so it can never outrank a clean match of any lower tier.
                if (AllWords(q.Sig, tw, out var typo, out var shown))
                {
                    if (!typo) Take(best, Words, w, "title", shown);
                    else Better(best, new FinderScore { Tier = Typo, Weight = w, Why = "typo",
                        TypoOf = tw, TitleWords = shown });
                }
                // Position greater than zero only; a match at position 0 is already a prefix.
                // Queries under three letters are skipped because they would hit inside almost
                // every title. The weight is halved.
                if (q.Norm.Length >= 3 && title.IndexOf(q.Norm, StringComparison.Ordinal) > 0)
                    Take(best, Inside, w / 2, "title", q.Tokens);
            }
            // An exact, prefix or contained match in a title ends the search. Meanings, synonyms
            // and the description are only tried when nothing better than a whole-words match was
            // found.
            if (best.Tier >= 0 && best.Tier < Words) return best;
            // Meanings are a tier of their own, below an exact name, a prefix and the
            // whole question. So these are consulted right here, not as a rescue when
            // nothing else matched — a dictionary must never shadow a real name.
            foreach (var key in q.Intents)
                if (Array.IndexOf(d.Intents, key.Id) >= 0)
                    Better(best, new FinderScore { Tier = key.Full ? Words : key.Typo ? Typo : Meaning,
                        Weight = key.Full ? 99 : 90, Why = "intent", WhyTerm = key.Term,
                        WhyMeaning = key.Id });
            if (q.Concepts.Count > 0 && d.Concepts.Length > 0)
            {
                var allTitleWords = new List<string>();
                foreach (var tw in titleWords) allTitleWords.AddRange(tw);
                var covered = new HashSet<string>(StringComparer.Ordinal);
                FinderMeaning strongest = null;
                bool typo = false;
                foreach (var m in q.Concepts)
                {
                    if (Array.IndexOf(d.Concepts, m.Id) < 0) continue;
                    foreach (var w in m.Words) covered.Add(w);
                    // Of the matched concepts, the one covering the most query words names the
                    // reason and sets the weight; two words give 70.
                    if (strongest == null || m.Words.Count > strongest.Words.Count) strongest = m;
                    if (m.Typo) typo = true;
                }
                if (strongest != null)
                {
                    bool all = true;
                    // A synonym counts only when every significant query word is either covered by
                    // a matched concept or exact or prefix in some title word. Typos in title
                    // words do not count here.
                    foreach (var s in q.Sig)
                    {
                        if (covered.Contains(s)) continue;
                        bool has = false;
                        foreach (var tw in allTitleWords)
                        {
                            int e = FinderText.Word(s, tw);
                            if (e == FinderText.WordExact || e == FinderText.WordPrefix)
                            { has = true; break; }
                        }
                        if (!has) { all = false; break; }
                    }
                    if (all)
                        Better(best, new FinderScore { Tier = typo ? Typo : Meaning,
                            Weight = 50 + 10 * strongest.Words.Count, Why = "synonym",
                            WhyTerm = strongest.Term, WhyMeaning = strongest.Id });
                }
            }
            // The description is a last resort, tried only when no title, meaning or synonym
            // scored.
            if (best.Tier >= 0) return best;
            if (d.Description.Length > 0)
            {
                var desc = new List<string>();
                foreach (var l in d.Description) desc.AddRange(FinderText.Tokens(FinderText.Norm(l)));
                if (AllWords(q.Sig, desc, out var t, out _))
                    Better(best, new FinderScore { Tier = Context, Weight = t ? 0 : 10, Why = "desc" });
            }
            return best;
        }

        private static void Take(FinderScore best, int tier, int weight, string why, List<string> words)
        {
            // Keeps the current best when its tier is lower, or when the tier is equal and its
            // weight is at least as high, so the first of two equal hits wins.
            if (best.Tier >= 0 && (best.Tier < tier || (best.Tier == tier && best.Weight >= weight))) return;
            best.Tier = tier; best.Weight = weight; best.Why = why; best.WhyTerm = "";
            best.WhyMeaning = ""; best.TitleWords = words; best.TypoOf = null;
        }

        private static void Better(FinderScore best, FinderScore s)
        {
            if (best.Tier >= 0 && (best.Tier < s.Tier || (best.Tier == s.Tier && best.Weight >= s.Weight))) return;
            best.Tier = s.Tier; best.Weight = s.Weight; best.Why = s.Why; best.WhyTerm = s.WhyTerm;
            best.WhyMeaning = s.WhyMeaning; best.TitleWords = s.TitleWords; best.TypoOf = s.TypoOf;
        }

        /// <summary>Does EVERY query word match a distinct word of the text — exact first,
        /// then prefix, then a typo as the last resort? Picking the best match for each
        /// word independently is wrong: "milkx" would settle for a poorer match and never
        /// get to correct itself to "milk". Returns what each query word matched: the
        /// title's word for an exact match or a typo, the typed word for a prefix.</summary>
        public static bool AllWords(List<string> query, List<string> text, out bool typo, out List<string> shown)
        {
            typo = false;
            shown = new List<string>();
            if (query.Count == 0 || text.Count == 0) return false;
            var used = new bool[text.Count];
            foreach (var q in query)
            {
                // Lower rank values are better matches; at stays -1 until some unused text word
                // matches.
                int rank = FinderText.WordNone, at = -1;
                for (int i = 0; i < text.Count; i++)
                {
                    // Each text word can satisfy only one query word, so "milk milk" needs two
                    // milks in the title.
                    if (used[i]) continue;
                    int e = FinderText.Word(q, text[i]);
                    if (e == FinderText.WordNone) continue;
                    if (rank < 0 || e < rank) { rank = e; at = i; }
                    if (e == FinderText.WordExact) break;
                }
                if (at < 0) return false;
                used[at] = true;
                if (rank == FinderText.WordTypo) { typo = true; shown.Add(text[at]); }
                else shown.Add(rank == FinderText.WordExact ? text[at] : q);
            }
            return true;
        }

        /// <summary>The words that were corrected, as "you typed → the name". A rebuilt
        /// row carries it in <c>WhyTerm</c>; a row built by the catalogue works it out from
        /// <c>TypoOf</c> instead, which is cheaper than writing strings nobody reads.</summary>
        public static string TypoText(FinderQuery q, FinderScore s)
        {
            // Only rows scored as typos get pairs built; for other rows this returns WhyTerm as it
            // stands, or "" for a null score.
            if (s == null || s.Why != "typo") return s == null ? "" : s.WhyTerm;
            // The pairs are computed lazily and cached in WhyTerm, so later calls do no work.
            if (s.WhyTerm.Length == 0 && s.TypoOf != null && q != null)
                s.WhyTerm = TypoPairs(q.Sig, s.TypoOf);
            return s.WhyTerm;
        }

        private static string TypoPairs(List<string> query, List<string> text)
        {
            var pairs = new List<string>();
            foreach (var q in query)
            {
                bool exact = false;
                string near = null;
                foreach (var t in text)
                {
                    int e = FinderText.Word(q, t);
                    if (e == FinderText.WordExact || e == FinderText.WordPrefix) { exact = true; break; }
                    if (e == FinderText.WordTypo && near == null) near = t;
                }
                if (!exact && near != null) pairs.Add(q + " → " + near);
            }
            return string.Join(", ", pairs.ToArray());
        }

        /// <summary>
        /// Orders first by tier ascending, then by weight descending, then by the original order
        /// ascending, which keeps the ordering stable.
        /// </summary>
        public static int Compare(int tierA, int weightA, int orderA, int tierB, int weightB, int orderB)
        {
            if (tierA != tierB) return tierA.CompareTo(tierB);
            if (weightA != weightB) return weightB.CompareTo(weightA);
            return orderA.CompareTo(orderB);
        }
    }
}
