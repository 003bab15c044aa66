using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Modifier rules stored as one short text on the product: groups
    /// separated by ';', each written <code>Group:name=delta|name=delta</code>
    /// A group whose name ends in '*' is pick-any-many; without it the group is
    /// pick-exactly-one.</summary>
    public static class ModifierRules
    {
        /// <summary>
        /// Malformed pieces are skipped silently; Validate is the place that reports them.
        /// </summary>
        public static List<ModGroup> Parse(string text)
        {
            List<ModGroup> groups = new List<ModGroup>();
            if (Fmt.IsBlank(text))
            {
                return groups;
            }
            foreach (string raw in text.Split(';'))
            {
                string g = raw.Trim();
                if (g.Length == 0)
                {
                    continue;
                }
                int colon = g.IndexOf(':');
                // A colon at index 0 means an empty group name, and that is skipped like no colon
                // at all.
                if (colon <= 0)
                {
                    continue; // no name → not a group, not a half-read rule
                }
                ModGroup mg = new ModGroup();
                string head = g.Substring(0, colon).Trim();
                // Only trailing stars mark a group as pick-any-many; "Extras**" also becomes
                // "Extras".
                if (head.EndsWith("*")) // the explicit marker
                {
                    mg.Multi = true;
                    head = head.TrimEnd('*').Trim();
                }
                mg.Name = head;
                foreach (string o in g.Substring(colon + 1).Split('|'))
                {
                    string opt = o.Trim();
                    if (opt.Length == 0)
                    {
                        continue;
                    }
                    ModOption option = new ModOption();
                    // LastIndexOf lets a name contain '=': "a=b=1.5" gives name "a=b" and delta
                    // 1.5.
                    int eq = opt.LastIndexOf('=');
                    if (eq > 0)
                    {
                        option.Name = opt.Substring(0, eq).Trim();
                        // An amount that cannot be read becomes zero instead of dropping the
                        // option.
                        option.Delta = Fmt.ParseMoney(opt.Substring(eq + 1),
                            decimal.Zero);
                    }
                    else
                    {
                        // An option with no '=', or one starting with '=', keeps the whole text as
                        // its name with a zero delta.
                        option.Name = opt;
                    }
                    if (option.Name.Length > 0)
                    {
                        mg.Options.Add(option);
                    }
                }
                // Groups left with no options are dropped, so every parsed group has at least one
                // option for the default to use.
                if (mg.Options.Count > 0)
                {
                    groups.Add(mg);
                }
            }
            return groups;
        }

        /// <summary>The inverse — the rule back into the shelf's one line, with
        /// the characters the parser treats as structure clean from the names
        /// (the blast door, the same as packed lines) .</summary>
        public static string Format(IEnumerable<ModGroup> groups)
        {
            List<string> gs = new List<string>();
            if (groups == null)
            {
                return "";
            }
            foreach (ModGroup g in groups)
            {
                List<string> opts = new List<string>();
                foreach (ModOption o in g.Options)
                {
                    string name = Clean(o.Name);
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    // Invariant "0.##" keeps '.' as the decimal point whatever the thread culture,
                    // so Parse can read it back; it also rounds to two places, so a delta of 0.125
                    // is written as 0.13.
                    opts.Add(name + "=" + o.Delta.ToString(
                        "0.##", Fmt.Inv));
                }
                string gname = Clean(g.Name);
                // A group whose name or options all clean to nothing is left out instead of
                // producing a line Parse would skip.
                if (gname.Length == 0 || opts.Count == 0)
                {
                    continue;
                }
                gs.Add(gname + (g.Multi ? "*" : "") + ":" + string.Join("|", opts.ToArray()));
            }
            return string.Join(";", gs.ToArray());
        }

        /// <summary>
        /// Each structural character becomes a space, so "Size:L" turns into "Size L" instead of
        /// splitting the rule on reading.
        /// </summary>
        static string Clean(string s)
        {
            if (s == null)
            {
                return "";
            }
            return s.Replace(';', ' ').Replace(':', ' ').Replace('|', ' ')
                    .Replace('=', ' ').Replace('*', ' ').Trim();
        }

        /// <summary>A Problem on text that tries to be a rule — used by the admin
        /// form so a half-typed rule is refused instead of being stored and
        /// then half-read at every counter . Null = fine or empty .</summary>
        public static string Validate(string text)
        {
            if (Fmt.IsBlank(text))
            {
                return null;
            }
            foreach (string raw in text.Split(';'))
            {
                string g = raw.Trim();
                if (g.Length == 0)
                {
                    continue;
                }
                // Any non-empty piece without a named group is rejected, even when Parse would
                // simply skip it.
                if (g.IndexOf(':') <= 0)
                {
                    return L.T("modifiers_bad", g);
                }
            }
            // This also catches text whose groups all parse with no options.
            return Parse(text).Count > 0 ? null : L.T("modifiers_bad", text);
        }
    }

    public class ModGroup
    {
        public string Name = "";
        public bool Multi;
        public List<ModOption> Options = new List<ModOption>();
    }

    public class ModOption
    {
        public string Name = "";
        public decimal Delta;
    }
}
