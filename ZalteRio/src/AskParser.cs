/*
 * Turns a shop owner's free-text question into an AskQuery. Parse normalises the text, picks the
 * language by script or by romanised word counts, sums word weights per intent to choose one,
 * takes the first known breakdown word, and reads a period from "last n days" phrases, fixed
 * period words or weekday names. Days turns that period key into an inclusive first and last day,
 * and Parse calls it only when a period was found. Matching works on the normalised text padded
 * with spaces, so words and phrases match only whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Reads an owner's question, in any of the languages of AskWords, into an AskQuery: the
    /// intent that scores highest, the breakdown, and the period with its window.
    /// </summary>
    public static class AskParser
    {
        /// <summary>Lower case, Arabic letter forms and digits folded, bidi marks and
        /// punctuation gone, one space between words.</summary>
        public static string Normalize(string text)
        {
            // Any run of characters that is not a letter, digit or combining mark becomes one
            // space, so "sales,  today!" becomes "sales today".
            var s = FinderText.Norm(AskBidi.Strip(text));
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                var cat = char.GetUnicodeCategory(c);
                // Combining marks are kept so vowel signs of Indic scripts stay part of their
                // word.
                bool keep = char.IsLetterOrDigit(c) || cat == UnicodeCategory.NonSpacingMark
                    || cat == UnicodeCategory.SpacingCombiningMark;
                if (keep) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            return sb.ToString().Trim();
        }

        public static AskQuery Parse(string text, AskContext ctx)
        {
            var q = new AskQuery();
            var today = (ctx ?? new AskContext()).Today.Date;
            var norm = Normalize(text);
            // Language is set even for empty input, which returns here with no intent, breakdown
            // or period.
            q.Lang = LangOf(norm, out q.Latin);
            q.LatinLang = q.Latin ? q.Lang : "en";
            q.Locale = q.Lang;
            if (norm.Length == 0) return q;
            // The spaces let Has match a word at the very start or end the same way as in the
            // middle.
            var padded = " " + norm + " ";

            // The intent is the one whose words weigh most; a tie goes to the more specific one.
            int best = 0;
            foreach (var intent in AskIntents.Priority)
            {
                int score = Score(padded, AskWords.Intents, intent) + Score(padded, AskWords.IntentsMlBn, intent);
                // best starts at 0, so when no word scores the intent stays unset; strict
                // greater-than keeps the earlier intent in Priority on a tie.
                if (score > best) { best = score; q.Intent = intent; }
            }
            q.Score = best;

            // The first known breakdown found, across both tables in order, wins; later matches
            // are ignored.
            foreach (var table in new[] { AskWords.Breaks, AskWords.BreaksMlBn })
                foreach (var kv in table)
                    if (q.Break.Length == 0 && AskBreaks.Known(kv.Key) && Any(padded, kv.Value)) q.Break = kv.Key;

            q.Period = PeriodOf(norm, padded, today);
            q.PeriodGiven = q.Period.Length > 0;
            // From and To are set only when a period was named.
            if (q.PeriodGiven) Days(q.Period, today, out q.From, out q.To);
            return q;
        }

        /// <summary>The window a period names, first and last day inclusive. False for a period
        /// it does not know.</summary>
        public static bool Days(string period, DateTime today, out DateTime from, out DateTime to)
        {
            var d = today.Date;
            // Unless a case moves them, both ends are today, so Today, Week and Month end today.
            from = to = d;
            int n;
            switch (period ?? "")
            {
                case AskPeriods.Today: return true;
                case AskPeriods.Yesterday: from = to = d.AddDays(-1); return true;
                case AskPeriods.DayBefore: from = to = d.AddDays(-2); return true;
                // Weeks start on Monday.
                case AskPeriods.Week: from = RosterWeek.StartOfWeek(d, 1); return true;
                case AskPeriods.LastWeek: from = RosterWeek.StartOfWeek(d, 1).AddDays(-7); to = from.AddDays(6); return true;
                case AskPeriods.Month: from = new DateTime(d.Year, d.Month, 1); return true;
                // For any day of a month, to is the day before the month's first day, that is the
                // last day of the previous month, and from is that month's first day.
                case AskPeriods.LastMonth: to = new DateTime(d.Year, d.Month, 1).AddDays(-1); from = new DateTime(to.Year, to.Month, 1); return true;
            }
            // "n7" is the last seven days with today; "d2026-12-07" is that one day.
            if (period.StartsWith(AskPeriods.LastNPrefix, StringComparison.Ordinal)
                && int.TryParse(period.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0 && n <= 366)
            {
                // n7 gives from as today minus six days, so seven days including today.
                from = d.AddDays(1 - n);
                return true;
            }
            DateTime day;
            if (period.StartsWith(AskPeriods.DayPrefix, StringComparison.Ordinal)
                && DateTime.TryParseExact(period.Substring(1), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                from = to = day;
                return true;
            }
            return false;
        }

        static string PeriodOf(string norm, string padded, DateTime today)
        {
            // Order matters: a "last n days" phrase is taken before fixed period words, and those
            // before weekday names.
            foreach (var tpl in Concat(AskWords.LastNDays, AskWords.LastNDaysMlBn))
            {
                int n = LastN(norm, tpl);
                // A number above 366 is still returned as a key here; Days then returns false for
                // it.
                if (n > 0) return AskPeriods.LastNPrefix + n.ToString(CultureInfo.InvariantCulture);
            }
            foreach (var p in Concat(AskWords.Periods, AskWords.PeriodsMlBn))
                if (Any(padded, p.w)) return p.key;
            foreach (var w in Concat(AskWords.Weekdays, AskWords.WeekdaysMlBn))
                if (Any(padded, w.w))
                {
                    // The latest such day, today included.
                    var day = today.AddDays(-(((int)today.DayOfWeek - (int)w.dow + 7) % 7));
                    return AskPeriods.DayPrefix + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            return "";
        }

        // The number in a "last {n} days" phrase, or 0 when the phrase is not there.
        static int LastN(string norm, string template)
        {
            int at = template.IndexOf("{n}", StringComparison.Ordinal);
            if (at < 0) return 0;
            var before = Normalize(template.Substring(0, at));
            var after = template.Substring(at + 3);
            bool prefix = after.EndsWith("*", StringComparison.Ordinal);
            after = Normalize(prefix ? after.Substring(0, after.Length - 1) : after);
            // For "last {n} days" this builds "(?:^| )last ?([0-9]{1,3}) ?days(?: |$)"; a trailing
            // "*" drops the end-of-word group so the last word may run on.
            var rx = "(?:^| )" + System.Text.RegularExpressions.Regex.Escape(before) + (before.Length > 0 ? " ?" : "")
                + "([0-9]{1,3})" + (after.Length > 0 ? " ?" + System.Text.RegularExpressions.Regex.Escape(after) : "")
                + (prefix ? "" : "(?: |$)");
            var m = System.Text.RegularExpressions.Regex.Match(norm, rx);
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        static int Score(string padded, Dictionary<string, (string w, int wt)[]> table, string intent)
        {
            (string w, int wt)[] words;
            if (!table.TryGetValue(intent, out words)) return 0;
            int score = 0;
            // Each matched word adds its weight once, however often it appears.
            foreach (var x in words) if (Has(padded, x.w)) score += x.wt;
            return score;
        }

        static bool Any(string padded, string[] words)
        {
            foreach (var w in words) if (Has(padded, w)) return true;
            return false;
        }

        // A whole word or phrase; a trailing "*" lets the last word run on.
        static bool Has(string padded, string word)
        {
            bool prefix = word.EndsWith("*", StringComparison.Ordinal);
            var w = Normalize(prefix ? word.Substring(0, word.Length - 1) : word);
            if (w.Length == 0) return false;
            // A prefix word needs only a leading space, so "sale*" matches "sales".
            return padded.IndexOf(" " + w + (prefix ? "" : " "), StringComparison.Ordinal) >= 0;
        }

        static IEnumerable<T> Concat<T>(T[] a, T[] b)
        {
            foreach (var x in a) yield return x;
            foreach (var x in b) yield return x;
        }

        // The language by script; Latin text is English unless it reads as romanised Hindi,
        // Arabic, Malayalam or Bengali.
        static string LangOf(string norm, out bool latin)
        {
            latin = false;
            foreach (char c in norm)
            {
                // The first character in one of these script ranges decides the language, wherever
                // it sits in the text.
                if (c >= '\u0900' && c <= '\u097F') return "hi";
                if (c >= '\u0980' && c <= '\u09FF') return "bn";
                if (c >= '\u0D00' && c <= '\u0D7F') return "ml";
                // Arabic-script text is taken as Urdu if it has any of these letters, otherwise
                // Arabic.
                if (c >= '\u0600' && c <= '\u06FF')
                    return norm.IndexOfAny(new[] { 'ے', 'ہ', 'ں', 'ٹ', 'ڈ', 'ڑ', 'ھ', 'ۓ', 'ک', 'ی', 'گ' }) >= 0 ? "ur" : "ar";
            }
            latin = true;
            var padded = " " + norm + " ";
            string lang = "en";
            int most = 0;
            foreach (var kv in new[] { ("hi", AskWords.Hinglish), ("ar", AskWords.Arabizi), ("ml", AskWords.Manglish), ("bn", AskWords.Banglish) })
            {
                int n = 0;
                foreach (var w in kv.Item2) if (Has(padded, w)) n++;
                // The list with the most matched words wins; on a tie the earlier one stays, and
                // with no match the language stays English.
                if (n > most) { most = n; lang = kv.Item1; }
            }
            return lang;
        }
    }
}
