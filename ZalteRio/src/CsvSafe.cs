/*
 * Guards text bound for a spreadsheet: Cell puts a single quote before any value whose first
 * character could start a formula, Restore removes that quote again, and Tsv applies Cell to every
 * tab-separated cell of every line. Signed values that parse as invariant decimals pass through
 * unchanged.
 */
using System;
using System.Globalization;

namespace ZalteRio
{
    // Cells that a spreadsheet would read as a formula get a leading quote;
    // plain signed numbers stay as they are.
    public static class CsvSafe
    {
        private static bool Risky(char c)
        {
            return c == '=' || c == '+' || c == '-' || c == '@' || c == '\t' || c == '\r';
        }

        public static string Cell(string c)
        {
            if (string.IsNullOrEmpty(c)) return c ?? "";
            if (!Risky(c[0])) return c;
            // A leading sign is kept only when the whole text is a number, so "-12.5" and "+1,000"
            // stay as they are while "-A1+B1" becomes "'-A1+B1".
            if (c[0] == '-' || c[0] == '+')
            {
                decimal n;
                if (decimal.TryParse(c, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return c;
            }
            return "'" + c;
        }

        public static string Restore(string c)
        {
            if (c != null && c.Length > 1 && c[0] == '\'' && Risky(c[1])) return c.Substring(1);
            return c;
        }

        public static string Tsv(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split('\t');
                for (int j = 0; j < cells.Length; j++) cells[j] = Cell(cells[j]);
                lines[i] = string.Join("\t", cells);
            }
            return string.Join("\n", lines);
        }
    }
}
