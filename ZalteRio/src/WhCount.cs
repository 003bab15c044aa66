namespace ZalteRio
{
    /// <summary>
    /// One line of a count: what the system said the shelf should hold against what the
    /// hand says it holds. <see cref="Counted"/> is null until somebody says something —
    /// a blank box and a zero are not the same statement.
    /// </summary>
    public sealed class WhCountLine
    {
        public string Pid = "";
        public string Name = "";
        public string Cat = "";
        public string Bin = "";
        public long Expected;

        /// <summary>Unit cost in piastre-thousandths.</summary>
        public long Cost;

        public long? Counted;
        /// <summary>
        /// An uncounted line has no difference, so it adds nothing to the totals.
        /// </summary>
        public long Diff { get { return Counted == null ? 0 : Counted.Value - Expected; } }
        /// <summary>
        /// Cost is in thousandths: a Diff of -3 at Cost 2500 is -7 piastres, because division
        /// truncates toward zero.
        /// </summary>
        public long DiffValue { get { return Diff * Cost / 1000; } }
    }

    /// <summary>The totals of a count.</summary>
    public sealed class WhVariance
    {
        public int Lines;
        /// <summary>
        /// Only lines with Counted set; the rest are in Lines but not here.
        /// </summary>
        public int Counted;
        public int Over;
        public int Under;
        public int Same;
        public long UnitsOver;
        public long UnitsUnder;
        public long ValueOver;
        public long ValueUnder;

        /// <summary>Value over minus value under.</summary>
        public long Net { get { return ValueOver - ValueUnder; } }
    }
}
