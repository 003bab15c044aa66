/*
 * Prepares answer text for right-to-left locales and carries the settings of a parsed question.
 * AskBidi.Apply puts a right-to-left mark at the start of each non-blank line. It wraps runs of
 * Latin text in first-strong isolate and pop-directional-isolate marks, and copies tokens
 * containing "://", "/" or "@" unchanged. Strip removes all three marks again. AskQuery.Code
 * builds a compact key from the question fields, prefixed by a one-letter locale tag from
 * AskLocaleTag, and AskLocaleTag.Split takes that prefix back off.
 */
using System;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    public static class AskBidi
    {
        public const char Rlm = '\u200F';
        public const char Fsi = '\u2068';
        public const char Pdi = '\u2069';

        /// <summary>
        /// The locale is trimmed and lowercased first, so " AR-EG" counts; any "ar-" prefix
        /// qualifies, "ur" only exactly, and null is read as empty and gives false.
        /// </summary>
        public static bool IsRtl(string locale)
        {
            string l = (locale ?? "").Trim().ToLowerInvariant();
            return l == "ar" || l == "ar-eg" || l.StartsWith("ar-") || l == "ur";
        }

        public static string Apply(string text, string locale)
        {
            // Non-right-to-left locales get the text back untouched; null becomes "".
            if (string.IsNullOrEmpty(text) || !IsRtl(locale)) return text ?? "";
            // CRLF is turned into LF, so the result always joins lines with "\n".
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            var sb = new System.Text.StringBuilder(text.Length + 16);
            for (int n = 0; n < lines.Length; n++)
            {
                if (n > 0) sb.Append('\n');
                string body = lines[n];
                // Blank or whitespace-only lines are copied without a mark.
                if (body.Trim().Length == 0) { sb.Append(body); continue; }
                // A line that already starts with the mark does not get a second one.
                if (body[0] != Rlm) sb.Append(Rlm);
                sb.Append(IsolateLatin(body));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A run starts with a Latin letter, then letters or digits, and may cross single space,
        /// hyphen, apostrophe, dot, ampersand or underscore separators. "Coca-Cola 500ml" is one
        /// run, and a run never starts with a digit.
        /// </summary>
        static readonly Regex LatinRun = new Regex(
            @"[A-Za-zÀ-ɏ][A-Za-z0-9À-ɏ]*(?:[ \-'.&_][A-Za-z0-9À-ɏ]+)*",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Any whitespace-free token containing "://", "/" or "@" is kept whole and never wrapped.
        /// </summary>
        static readonly Regex Linkish = new Regex(@"\S*(?:://|/|@)\S*",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Splits the line at link-like tokens: the text between them goes through Wrap, and each
        /// token is appended as is; at marks the end of the last token.
        /// </summary>
        static string IsolateLatin(string line)
        {
            var sb = new System.Text.StringBuilder(line.Length + 8);
            int at = 0;
            foreach (Match m in Linkish.Matches(line))
            {
                sb.Append(Wrap(line.Substring(at, m.Index - at)));
                sb.Append(m.Value);
                at = m.Index + m.Length;
            }
            sb.Append(Wrap(line.Substring(at)));
            return sb.ToString();
        }

        static string Wrap(string part)
        {
            if (part.Length == 0) return part;
            // A run that directly follows an existing isolate mark is left alone, so wrapping text
            // a second time does not nest marks.
            return LatinRun.Replace(part, m => m.Index > 0 && part[m.Index - 1] == Fsi
                ? m.Value : Fsi + m.Value + Pdi);
        }

        /// <summary>
        /// Every mark is removed wherever it appears, including any already in the input; null
        /// gives "".
        /// </summary>
        public static string Strip(string text)
        {
            return (text ?? "").Replace(Rlm.ToString(), "").Replace(Fsi.ToString(), "")
                .Replace(Pdi.ToString(), "");
        }
    }

    public sealed class AskQuery
    {
        public string Intent = "help";
        public string Alt = "";
        public string Break = "";
        public string Period = "";
        public bool Latin;
        public string Lang = "en";
        public string LatinLang = "en";
        public DateTime From;
        public DateTime To;
        public bool PeriodGiven;
        public string ComparePeriod = "";
        public DateTime CompareFrom;
        public DateTime CompareTo;
        public bool OutOnly;
        public bool Ins;
        public string Branch = "";
        public string CashierId = "";
        public string CashierName = "";
        public string Number = "";
        public string ProductText = "";
        public int Score;
        public string Locale = "";

        /// <summary>
        /// Example: Intent "low", Period "week", Branch "B1", OutOnly true, Locale "ar" gives
        /// "a~low||week|B1||out". Fields such as Alt, Lang, dates and ProductText are not part of
        /// the key.
        /// </summary>
        public string Code()
        {
            string c = Intent + "|" + Break + "|" + Period + "|" + Branch + "|" + CashierId;
            // The out and ins flags count only for the intent they belong to.
            if (Intent == "low" && OutOnly) c += "|out";
            if (Intent == "owed" && Ins) c += "|ins";
            string tag = AskLocaleTag.Of(Locale);
            if (tag.Length > 0) c = tag + "~" + c;
            // Keys longer than 64 characters are cut, so long branch or cashier ids can be
            // truncated.
            return c.Length <= 64 ? c : c.Substring(0, 64);
        }
    }

    public static class AskLocaleTag
    {
        /// <summary>
        /// Locales and Tags are parallel: Locales[i] maps to Tags[i], so both must keep the same
        /// length and order.
        /// </summary>
        static readonly string[] Locales =
            { "en", "ar", "ar-EG", "hi", "ur", "ml", "bn" };
        static readonly string[] Tags =
            { "e", "a", "g", "h", "u", "m", "b" };

        /// <summary>
        /// A case-insensitive exact match; unknown or null locales give "", and Code then adds no
        /// prefix.
        /// </summary>
        public static string Of(string locale)
        {
            for (int i = 0; i < Locales.Length; i++)
                if (string.Equals(Locales[i], locale ?? "", StringComparison.OrdinalIgnoreCase))
                    return Tags[i];
            return "";
        }

        /// <summary>
        /// If the second character is '~' and the first matches a tag, two characters are dropped
        /// and the locale is returned in its listed casing, such as "ar-EG" for 'g'. Otherwise rest
        /// is the whole code and "" is returned.
        /// </summary>
        public static string Split(string code, out string rest)
        {
            rest = code ?? "";
            if (rest.Length >= 2 && rest[1] == '~')
                for (int i = 0; i < Tags.Length; i++)
                    if (rest[0] == Tags[i][0])
                    {
                        rest = rest.Substring(2);
                        return Locales[i];
                    }
            return "";
        }
    }

    public sealed class AskContext
    {
        /// <summary>
        /// Set to the local date when the context is built.
        /// </summary>
        public DateTime Today = DateTime.Today;
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> Branches =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> Cashiers =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
    }
}
