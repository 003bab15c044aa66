/*
 * Holds one worksheet's contents: its name, optional column widths, rows of cell values, and the
 * indexes of bold rows.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    public sealed class XlsxSheet
    {
        public int[] Widths;
        public string Name = "Sheet";
        public readonly List<object[]> Rows = new List<object[]>();
        public readonly HashSet<int> Bold = new HashSet<int>();

        public XlsxSheet(string name)
        {
            Name = name;
        }

        public void Add(bool bold, params object[] cells)
        {
            // The index is taken before the row is added, so it equals the new row's position.
            if (bold) Bold.Add(Rows.Count);
            Rows.Add(cells);
        }
    }
}
