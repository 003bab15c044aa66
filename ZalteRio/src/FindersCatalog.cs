using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Feature Finder: a concept staff can search for, with its terms and routes.
    /// </summary>
    public sealed class FinderConcept
    {
        public string Id = "";
        /// <summary>
        /// The display name is the localisation key "fnd_c_" followed by the Id.
        /// </summary>
        public string NameKey => "fnd_c_" + Id;
        public string[] Terms = new string[0];   // short labels, the first shown to staff
        public string[] Routes = new string[0];
        /// <summary>
        /// An empty Feature is meant to mean the concept is available without any feature enabled.
        /// </summary>
        public string Feature = ""; // "" always works
    }

    public sealed class FinderIntent
    {
        public string Id = "";
        /// <summary>
        /// The display name is the localisation key "fnd_i_" followed by the Id.
        /// </summary>
        public string NameKey => "fnd_i_" + Id;
        public string[] Phrases = new string[0]; // how staff actually ask — matched against these
        public string[] Targets = new string[0];
    }

    public sealed class FinderMeaning
    {
        public string Id = "";
        public bool Typo;        // earned through a typo: the result says "did you mean"
        public bool Full;        // the whole query is one phrase of this meaning
        public HashSet<string> Words = new HashSet<string>(StringComparer.Ordinal);
        public string Term = ""; // the concept or intent this boosts
    }
}
