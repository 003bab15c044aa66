using System.Collections.Generic;

namespace ZalteRio
{
    // One imported workbook.
    public sealed class ImpBook
    {
        public readonly List<ImpSheet> Sheets = new List<ImpSheet>();
        /// <summary>
        /// Stays '\0' when no separator was set.
        /// </summary>
        public char Separator;                        // the separator read, for text files
        public string Format = "";
        public string Encoding = "";
        public string FileName = "";
        public long Size;
        public string Hash = "";
    }
}
