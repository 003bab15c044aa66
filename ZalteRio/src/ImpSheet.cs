using System.Collections.Generic;

namespace ZalteRio
{
    // One worksheet of an imported workbook.
    public sealed class ImpSheet
    {
        public string Name = "";
        public bool Hidden;
        /// <summary>
        /// Each row is its own array, so rows need not share a length.
        /// </summary>
        public List<string[]> Rows = new List<string[]>();   // cells, row by row
        public bool Truncated;
    }
}
