/*
 * Renders asset-register figures as localized text: a status label, or a summary whose lines are
 * locale keys filled with the given counts and amounts.
 */
using System.Text;

namespace ZalteRio
{
    /// <summary>The asset register's wording.</summary>
    public static class FaText
    {
        public static string Status(string status, string locale)
        {
            var s = L.For(locale);
            // An unknown or null status falls back to the in-use label.
            return s.T("fa_st_" + (FaKeys.KnownStatus(status) ? status : FaKeys.InUse));
        }
        public static string Answer(string locale, int inUse, int inStore, int repair, int disposed,
                                    string cost, string accum, string nbv, string next, bool due, int warranties, int days)
        {
            var s = L.For(locale);
            var sb = new StringBuilder();
            // The headline counts live assets only; disposed ones appear just on the states line.
            sb.Append(s.T("fa_a_head", inUse + inStore + repair)).Append('\n');
            sb.Append(s.T("fa_a_states", inUse, inStore, repair, disposed)).Append('\n');
            sb.Append(s.T("fa_a_money", cost, accum, nbv)).Append('\n');
            // Skipped when next is empty; due picks the due wording over the next-run one.
            if (next.Length > 0) sb.Append(due ? s.T("fa_a_run_due", next) : s.T("fa_a_run_next", next)).Append('\n');
            if (warranties > 0) sb.Append(s.T("fa_a_warranty", warranties, days)).Append('\n');
            return sb.ToString();
        }
    }
}
