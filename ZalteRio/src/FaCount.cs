// Reconciliation is a pure set comparison: what the register expected and was
// scanned, what it expected but was not scanned, and what was scanned but is not
// in the register at all. No storage and no money: the caller holds the register
// and decides how an asset found on the floor enters the ledger.

using System.Collections.Generic;

namespace ZalteRio
{
    public static class FaCount
    {
        /// <summary>The three findings of a count, each sorted. A code scanned twice
        /// counts once.</summary>
        public sealed class Result
        {
            public readonly List<long> Found = new List<long>();
            public readonly List<long> Missing = new List<long>();   // expected, not scanned
            public readonly List<long> Extra = new List<long>();     // scanned, not expected
        }

        public static Result Compare(IEnumerable<long> expected, IEnumerable<long> scanned)
        {
            // A null sequence counts as empty, so a null scan reports everything expected as
            // missing.
            var want = new HashSet<long>(expected ?? new long[0]);
            var seen = new HashSet<long>();
            var r = new Result();
            foreach (long id in scanned ?? new long[0])
            {
                // Non-positive ids are what ParseTag returns for unreadable input, so they are
                // dropped rather than reported as extra.
                if (id <= 0 || !seen.Add(id)) continue;     // one read per asset
                if (want.Contains(id)) r.Found.Add(id); else r.Extra.Add(id);
            }
            // Missing is taken from the expected set, so a duplicated expected id is reported
            // once.
            foreach (long id in want)
                if (!seen.Contains(id)) r.Missing.Add(id);
            r.Found.Sort(); r.Missing.Sort(); r.Extra.Sort();
            return r;
        }
    }
}
