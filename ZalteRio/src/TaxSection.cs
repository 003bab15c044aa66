using System.Collections.Generic;

namespace ZalteRio
{

    /// <summary>
    /// One section of a report: a titled table of rows with optional bold rows and a
    /// total row, or a list of label and value pairs.
    /// </summary>
    public sealed class TaxSection
    {
        public string Key = "";
        public string Title = "";
        public string[] Columns = new string[0];
        /// <summary>
        /// Each row is one object per column; indexes in BoldRows refer to positions in this list.
        /// </summary>
        public readonly List<object[]> Rows = new List<object[]>();
        public readonly HashSet<int> BoldRows = new HashSet<int>();
        /// <summary>
        /// Null when the table has no total row.
        /// </summary>
        public object[] TotalRow;       // a table's own total row
        public bool Pairs;              // two columns read as a label + value list
    }

    public sealed class TaxNote
    {
        /// <summary>
        /// These are the only Kind values Warning and Muted test; any other kind is neither.
        /// </summary>
        public const string None = "none";
        public const string Unsettled = "unsettled";
        public const string AllSettled = "all_settled";
        public const string ChangedTitle = "changed_title";
        public const string Changed = "changed";
        public const string Settled = "settled";
        public const string Gap = "gap";
        public const string Info = "info";
        /// <summary>
        /// Kind is set again by the constructor, so this default only holds until construction
        /// finishes.
        /// </summary>
        public string Kind = Info;
        public string Text = "";
        public TaxNote(string kind, string text) { Kind = kind; Text = text ?? ""; }
        /// <summary>
        /// Only the two change kinds warn; Unsettled, AllSettled and None are neither warning nor
        /// muted.
        /// </summary>
        public bool Warning { get { return Kind == ChangedTitle || Kind == Changed; } }
        public bool Muted { get { return Kind == Settled || Kind == Gap || Kind == Info; } }
    }

    /// <summary>A rendered line: two columns (right can be empty), optionally bold or a rule.</summary>
    public sealed class TaxLine
    {
        public string Left = "";
        public string Right = "";
        public bool Bold;
        public bool Rule;
        /// <summary>
        /// Null text is stored as empty so rendering never has to check for null.
        /// </summary>
        public TaxLine(string left, string right, bool bold) { Left = left ?? ""; Right = right ?? ""; Bold = bold; }
    }
}
