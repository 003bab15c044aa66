using System.Collections.Generic;

namespace ZalteRio {
    // ============================================================
    // FinderQuery - one user query parsed ONCE, so every column the
    // Finder tries reads the same norm/tokens/meanings instead of
    // re-tokenising and re-matching the lexicon per column.
    //
    // Concepts and Intents are the (query x lexicon) meaning matches;
    // they are computed only when the query has tokens and at least
    // two normalised characters.
    // ============================================================
    public sealed class FinderQuery {
        public const int MaxLength = 80;

        public string Raw = "";                 // trimmed, capped
        public string Norm = "";
        public List<string> Tokens = new List<string>();
        public List<string> Sig = new List<string>();
        public List<FinderMeaning> Concepts = new List<FinderMeaning>();
        public List<FinderMeaning> Intents = new List<FinderMeaning>();

        /// <summary>
        /// Parses once so every column reads the same tokens and meanings. Null input is treated as
        /// empty.
        /// </summary>
        public static FinderQuery Parse(string raw) {
            FinderQuery q = new FinderQuery();
            q.Raw = (raw ?? "").Trim();
            // The cap is applied after trimming, so the 80 characters are all content. This bounds
            // the matching work, which grows with query tokens times lexicon words.
            if (q.Raw.Length > MaxLength) q.Raw = q.Raw.Substring(0, MaxLength);
            q.Norm = FinderText.Norm(q.Raw);
            q.Tokens = FinderText.Tokens(q.Norm);
            q.Sig = FinderText.Significant(q.Tokens);
            // A one-character query still gets Tokens and Sig, but no Concepts or Intents, since
            // single letters would match too much by prefix or typo.
            if (q.Tokens.Count > 0 && q.Norm.Length >= 2) {
                q.Concepts = FinderLexicon.MatchConcepts(q.Tokens);
                q.Intents = FinderLexicon.MatchIntents(q.Tokens);
            }
            return q;
        }

        public bool Empty { get { return Norm.Length == 0; } }

        // A reference: only digits (plus + or - signs), or a single
        // token that is at least half digits. Leading '#' and spaces
        // are ignored.
        public bool IsReference {
            get {
                // Only spaces are removed, so "# 12 34" reads as "1234".
                string d = Norm.TrimStart('#').Replace(" ", "");
                if (d.Length == 0) return false;
                int digits = 0;
                foreach (char ch in d) { if (ch >= '0' && ch <= '9') digits++; }
                // All digits apart from + and - signs: "+20-100" is a reference, and so is
                // "12-34". A lone "-" or "+" is not, because it has no digits.
                if (digits > 0 && digits == d.Replace("+", "").Replace("-", "").Length) return true;
                // Mixed codes need a single token and at least half digits. "a12" is a reference
                // (2*2 >= 3); "ab1" is not; "a1 b2" is not, because it has two tokens.
                return Tokens.Count == 1 && digits >= 1 && digits * 2 >= d.Length;
            }
        }

        public FinderMeaning Concept(string id) {
            foreach (FinderMeaning m in Concepts) if (m.Id == id) return m;
            return null;
        }

        public FinderMeaning Intent(string id) {
            foreach (FinderMeaning m in Intents) if (m.Id == id) return m;
            return null;
        }
    }
}
