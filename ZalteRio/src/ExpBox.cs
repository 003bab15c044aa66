/*
 * Holds the wire constants for expense box movements, the cash box arithmetic, the choice of alert
 * text and a CSV reader. Low compares a balance with a basis-point share of the float, rounded
 * half away from zero by ExpMath.Round. Parse reads the text in one pass, tracking a quoted flag
 * and the field being built.
 */
using System.Linq;
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Wire values for an expense box movement.</summary>
    public static class ExpBoxKinds
    {
        public const string TopUp = "topup";
        public const string Spend = "spend";
        public const string Claim = "claim";
        public const string Count = "count";
        public readonly static string[] All = { TopUp, Spend, Claim, Count };

        /// <summary>Where the money came from.</summary>
        public const string FromBank = "bank";
        public const string FromTill = "till";
    }

    public static class ExpBoxMath
    {
        /// <summary>Positive = the box holds more than the ledger says.</summary>
        public static long Variance(long expected, long counted)
        {
            // Example: expected 10000, counted 9500 gives -500, so the box is short by 500.
            return counted - expected;
        }

        public static bool Low(long balance, long floatAmount, long lowBp)
        {
            // Example: float 50000 at 2000 bp gives a threshold of 10000, so a balance of 9999 is
            // low and 10000 is not. A float of 0 or less is never low.
            return floatAmount > 0 && balance < ExpMath.Round((decimal)floatAmount * lowBp / 10000m);
        }

        /// <summary>How much is needed to put the float back; 0 when the box is at or over float.</summary>
        public static long ToFloat(long balance, long floatAmount)
        {
            // Example: balance 30000 with float 50000 gives 20000. A balance of 60000 gives 0, not
            // -10000.
            return Math.Max(0, floatAmount - balance);
        }
    }

    /// <summary>The text shown for an expense alert, per locale.</summary>
    public static class ExpText
    {
        public static string Alert(LocaleStrings t, string kind, string number, string name, int days, string amount)
        {
            switch (kind)
            {
                case "exp_waiting":
                    return t.T("exp_own_waiting", new object[] { number, name, days, amount });
                case "exp_box_low":
                    return t.T("exp_own_box_low", new object[] { name, amount });
                case "exp_breach":
                    return t.T("exp_own_breach", new object[] { number, name, amount });
                default:
                    // An unrecognised kind comes back as the text itself rather than a translated
                    // string.
                    return kind;
            }
        }
    }

    public static class ExportCsvRows
    {
        /// <summary>Parse CSV text (BOM/CRLF-safe, RFC quotes: ""→", commas and newlines inside quotes)
        /// into rows of fields.</summary>
        public static List<string[]> Parse(string text)
        {
            text = (text ?? "");
            int i = 0, n = text.Length;
            // Skips a leading byte order mark so it does not end up inside the first field.
            if (i < n && text[i] == '\uFEFF') i++;
            var rows = new List<string[]>();
            var row = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            for (; i < n; i++)
            {
                char ch = text[i];
                any = true;
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote becomes one literal quote. A quote opens a
                    // field only at the field's start, and a stray quote in the middle of a field
                    // is kept as text.
                    if (quoted && i + 1 < n && text[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (!quoted && cur.Length == 0) quoted = true;
                    else if (quoted) quoted = false;
                    else cur.Append(ch);
                }
                else if (!quoted && ch == ',')
                {
                    row.Add(cur.ToString());
                    cur.Clear();
                }
                else if (!quoted && (ch == '\r' || ch == '\n'))
                {
                    row.Add(cur.ToString());
                    cur.Clear();
                    rows.Add(row.ToArray());
                    row.Clear();
                    // Clearing this flag means a trailing line break adds no empty final row.
                    any = false;
                    // Treats a CRLF pair as a single row break.
                    if (ch == '\r' && i + 1 < n && text[i + 1] == '\n') i++;
                }
                else cur.Append(ch);
            }
            // A quote still open at the end of the input means the text was truncated or
            // malformed.
            if (quoted) throw new FormatException("malformed_csv");
            // Text with no characters after the last line break yields no extra row. Empty text
            // yields no rows at all.
            if (row.Count > 0 || cur.Length > 0 || any) { row.Add(cur.ToString()); rows.Add(row.ToArray()); }
            return rows;
        }
    }
}
