/*
 * Checks a cashier's modifier picks against a product's rule from ModifierRules.Parse and produces
 * three things: the display text, the summed price delta, and an error code with the name that
 * caused it. Resolve walks the groups in rule order and takes every matched option. When nothing
 * in an exactly-one group was picked, it fills that group with its first option. It then rejects
 * any pick that no group contains. Join and Split turn the taken names into one line and back,
 * with the separator chosen by locale. Describe flattens the rule for the till screen.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Resolves what a cashier picked against a product's modifier rule.</summary>
    public static class ModifierChoice
    {
        /// <summary>A left-to-right locale joins with a Latin comma; a right-to-left
        /// or unspecified locale keeps <see cref="Separator"/>.</summary>
        public static string SeparatorFor(string locale)
        {
            // A null or empty locale falls to the Arabic separator before L.IsRtlLocale is
            // consulted, so that call only ever sees a non-empty locale.
            return !string.IsNullOrEmpty(locale) && !L.IsRtlLocale(locale) ? ", " : Separator;
        }

        /// <summary>The joined names PLUS the money the picks add.</summary>
        public static string Resolve(string modifiersText, IList<string> picks,
            out string text, out decimal delta, out string bad)
        {
            // The null locale means the joined text uses the Arabic comma separator.
            return Resolve(modifiersText, picks, null, out text, out delta, out bad);
        }

        /// <summary>
        /// Returns "" on success, "one_choice" with bad set to the group name, or "bad_modifier"
        /// with bad set to the unknown pick; the outs are set first so every return leaves them
        /// defined.
        /// </summary>
        public static string Resolve(string modifiersText, IList<string> picks,
            string locale, out string text, out decimal delta, out string bad)
        {
            text = "";
            delta = decimal.Zero;
            bad = "";
            List<ModGroup> groups = ModifierRules.Parse(modifiersText);
            if (groups.Count == 0)
            {
                // With no usable rule, the picks are joined as given, unchecked, with delta left
                // at zero and success returned.
                text = picks != null && picks.Count > 0 ? Join(picks, locale) : "";
                return "";
            }
            List<string> wanted = new List<string>();
            if (picks != null)
            {
                foreach (string raw in picks)
                {
                    // Picks are trimmed, blanks dropped and duplicates collapsed, so "Large" and "
                    // Large" count as one pick.
                    string p = (raw ?? "").Trim();
                    if (p.Length > 0 && !wanted.Contains(p))
                    {
                        wanted.Add(p);
                    }
                }
            }
            List<string> taken = new List<string>();
            List<string> matched = new List<string>(); // every pick found
            foreach (ModGroup g in groups)
            {
                int picked = 0;
                foreach (ModOption o in g.Options)
                {
                    // Matching is an exact, case-sensitive comparison of the trimmed pick against
                    // the option name.
                    if (!wanted.Contains(o.Name))
                    {
                        continue;
                    }
                    if (!g.Multi && picked > 0)
                    {
                        bad = g.Name; // two from an exactly-one group
                        return "one_choice";
                    }
                    taken.Add(o.Name);
                    delta += o.Delta;
                    picked++;
                    // The same option name may sit in several groups; each group adds it to taken
                    // and delta, but matched records it once.
                    if (!matched.Contains(o.Name))
                    {
                        matched.Add(o.Name);
                    }
                }
                // Example: with "Size:Small|Large" and no size pick, Small and its delta are added
                // as the default.
                if (!g.Multi && picked == 0 && g.Options.Count > 0)
                {
                    taken.Add(g.Options[0].Name); // the first is the default
                    delta += g.Options[0].Delta;
                }
            }
            // Unmatched picks are reported only after every group has been walked, and the first
            // one in pick order is named.
            foreach (string w in wanted)
            {
                if (!matched.Contains(w))
                {
                    bad = w;
                    return "bad_modifier";
                }
            }
            // The text follows rule order rather than pick order: picks Bacon, Cheese against
            // "Size:Small|Large;Extras*:Cheese|Bacon" give Small، Cheese، Bacon.
            text = Join(taken, locale);
            return "";
        }

        public static string Join(IList<string> parts)
        {
            return Join(parts, null);
        }

        public static string Join(IList<string> parts, string locale)
        {
            List<string> kept = new List<string>();
            if (parts != null)
            {
                foreach (string raw in parts)
                {
                    string p = (raw ?? "").Trim();
                    if (p.Length > 0)
                    {
                        kept.Add(p);
                    }
                }
            }
            // Blank or null parts are dropped, so no doubled separators appear.
            return string.Join(SeparatorFor(locale), kept.ToArray());
        }

        /// <summary>The choice text back into its words — split on both the
        /// Latin and the Arabic comma, so either one yields separate choices
        /// and not one made-up choice.</summary>
        public static List<string> Split(string text)
        {
            List<string> parts = new List<string>();
            if (Fmt.IsBlank(text))
            {
                return parts;
            }
            // Splitting on both commas means text joined for either kind of locale reads back into
            // the same names.
            foreach (string raw in text.Split(new char[] { ',', '،' }))
            {
                string p = raw.Trim();
                if (p.Length > 0)
                {
                    parts.Add(p);
                }
            }
            return parts;
        }

        /// <summary>The rule as plain data for the till screen — money in
        /// piastres.</summary>
        public static List<Dictionary<string, object>> Describe(string modifiersText)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (ModGroup g in ModifierRules.Parse(modifiersText))
            {
                List<object> options = new List<object>();
                foreach (ModOption o in g.Options)
                {
                    // The delta goes out in the host country's minor units through
                    // Money.ToPiastres.
                    options.Add(new Dictionary<string, object>
                    {
                        { "name", o.Name }, { "delta", Money.ToPiastres(o.Delta) }
                    });
                }
                rows.Add(new Dictionary<string, object>
                {
                    { "name", g.Name }, { "multi", g.Multi }, { "options", options }
                });
            }
            return rows;
        }

        /// <summary>The Arabic comma that joins chosen options for a
        /// right-to-left or unspecified locale.</summary>
        public const string Separator = "، ";
    }
}
