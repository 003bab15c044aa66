using System;

namespace ZalteRio.Consolidation
{
    /// <summary>A group-level question: the intent, the window it asked about,
    /// and whether the window was given or defaulted to today.</summary>
    public sealed class GroupQuestion
    {
        public string Intent = GroupAsk.Help;
        /// <summary>today | month | year, or empty for a custom range.</summary>
        public string Period = "";
        public DateTime From;
        public DateTime To;
        public bool PeriodGiven;
    }

    /// <summary>
    /// Group-question recognition. It layers on top of the Ask parser rather
    /// than duplicating it: a money question reuses that parser's period
    /// handling and only the group wording on top is new, which keeps the two
    /// in step. Questions with no period ask about today, because no money
    /// question is sensibly answerable without one.
    /// </summary>
    public static class GroupAsk
    {
        public const string Sales = "group_sales";
        public const string Profit = "group_profit";
        public const string Owed = "group_owed";
        public const string Budget = "group_budget";
        public const string Help = "group_help";

        public static readonly string[] Intents = { Sales, Profit, Owed, Budget, Help };

        public static GroupQuestion Parse(string text, DateTime today)
        {
            var q = new GroupQuestion();
            // Null or blank text gives the help intent with a default window, and PeriodGiven
            // stays false.
            var norm = AskParser.Normalize(text ?? "");
            if (norm.Length == 0) return q;

            // The parser gets the raw text and does its own normalising.
            var parsed = AskParser.Parse(text, new AskContext { Today = today });
            q.PeriodGiven = parsed.PeriodGiven;

            // Budget wording is checked before the parser's intent and always
            // asks about the current month.
            if (HasAny(norm, BudgetWords))
            {
                q.Intent = Budget;
                q.Period = "month";
                // Budget questions always cover the current month, whatever period the question
                // named.
                AskParser.Days("month", today, out q.From, out q.To);
                return q;
            }

            switch (parsed.Intent)
            {
                case "profit": q.Intent = Profit; break;
                case "owed":
                case "suppliers": q.Intent = Owed; break;
                case "sales":
                case "compare":
                case "top": q.Intent = Sales; break;
                default:
                    // "how are we doing" or any question with no intent the
                    // group shares: the help text, not a silent wrong answer.
                    q.Intent = Help;
                    return q;
            }

            // With no period given, Days is never called, thanks to the short-circuit below, and
            // today's window applies.
            q.Period = q.PeriodGiven ? parsed.Period : "today";
            if (!q.PeriodGiven || !AskParser.Days(q.Period, today, out q.From, out q.To))
            {
                // The parser reported no period, or a period this range query
                // does not expand. An explicit range is still used as-is;
                // otherwise the question is about today.
                if (q.PeriodGiven && parsed.From != DateTime.MinValue)
                {
                    q.From = parsed.From.Date;
                    q.To = parsed.To.Date;
                }
                else
                {
                    q.Period = "today";
                    q.From = q.To = today.Date;
                }
            }
            return q;
        }

        static bool HasAny(string norm, string[] words)
        {
            // Padding with spaces lets a whole word match at the start or end of the text without
            // matching inside another word.
            var padded = " " + norm + " ";
            var tokens = norm.Split(' ');
            foreach (var raw in words)
            {
                var prefix = raw.EndsWith("*", StringComparison.Ordinal);
                var w = AskParser.Normalize(prefix ? raw.Substring(0, raw.Length - 1) : raw);
                // Entries that normalise to nothing are skipped, so they can never match
                // everything.
                if (w.Length == 0) continue;
                if (!prefix && padded.IndexOf(" " + w + " ", StringComparison.Ordinal) >= 0) return true;
                if (prefix)
                {
                    foreach (var t in tokens)
                        if (t.StartsWith(w, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        // Normalised on both sides, so accented and stripped variants match as
        // typed. Word-boundary matching (see HasAny) stops these firing inside
        // other words. A "*" suffix means prefix match, for inflected forms.
        static readonly string[] BudgetWords =
        {
            "budget", "budgets", "target", "targets", "behind",
            "ميزانيه", "الميزانيه", "تارجت", "التارجت", "المستهدف", "مستهدف", "الهدف", "هدف", "تحت الميزانيه", "اقل من الميزانيه",
            "mizanya", "mizaniya", "target", "taraget",
            "बजट", "टारगेट", "लक्ष्य", "budget", "lakshya",
            "بجٹ", "ٹارگٹ", "ہدف", "ھدف",
            "ബജറ്റ*", "ടാർഗറ്റ*", "ലക്ഷ്യ*",
            "বাজেট*", "টার্গেট*", "লক্ষ্য*",
            "बजट*", "بجٹ*",
        };
    }
}
