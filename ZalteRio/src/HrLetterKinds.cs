using System;

namespace ZalteRio
{
    /// <summary>The eight kinds a letter can be.</summary>
    public static class HrLetterKinds
    {
        public const string Salary = "salary", Employment = "employment", Noc = "noc",
            Experience = "experience", Warning = "warning", Offer = "offer",
            Contract = "contract", Renewal = "renewal";

        /// <summary>Every kind; a letter is about one person.</summary>
        public static readonly string[] All = { Salary, Employment, Noc, Experience, Warning, Offer, Contract, Renewal };

        /// <summary>
        /// A null kind is treated as empty, so it is never known.
        /// </summary>
        public static bool Known(string k) { return Array.IndexOf(All, k ?? "") >= 0; }

        /// <summary>The kinds that may be asked for. <c>warning</c>, <c>offer</c>,
        /// <c>contract</c> and <c>renewal</c> are written by hand only.</summary>
        public static bool Askable(string k) { return k == Salary || k == Employment || k == Noc || k == Experience; }
    }
}
