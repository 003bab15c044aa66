using System.Collections.Generic;

namespace ZalteRio {
    // ============================================================
    // FinderDoc - the shared description of ONE searchable column:
    // its titles, lexicon concepts, intents and other words.
    // ============================================================
    public sealed class FinderDoc {
        public string[] Titles = new string[0];    // name of what the tap opens
        public string[] Concepts = new string[0];  // lexicon concepts (ids)
        public string[] Intents = new string[0];   // report/open phrases (ids)
        public string[] Description = new string[0]; // other words on the item
    }

    // The outcome of one column against one query: which tier matched
    // (-1 none), why, the matched words and the weight.
    public sealed class FinderScore {
        public int Tier = -1;
        public string Why = "";
        public string WhyTerm = "";
        public string WhyMeaning = "";
        public int Weight;
        /// <summary>
        /// TypoOf starts null, unlike TitleWords, so readers must check it for null before use.
        /// </summary>
        public List<string> TypoOf ;
        public List<string> TitleWords = new List<string>();

        public bool Matched { get { return Tier >= 0; } }
    }
}
