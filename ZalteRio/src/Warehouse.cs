using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /* Pure warehouse arithmetic: these functions turn rows into decisions -
     * what is missing where, what to send, what a count changes. Keys are
     * read through WhKeys into branch and location. House rule: numbers in,
     * numbers out - no UI and no database leak in. */
    public static class WhMath
    {
        /* What a count may recount: everything, one category, or one bin. */
        public const string ScopeAll = "all";
        public const string ScopeCategory = "category";
        public const string ScopeBin = "bin";

        /* What stock is worth at the cost the products carry. Units are the
         * milli amounts stock and counting already use. Zero quantities carry
         * no rows, and a product without a cost is counted in the units but
         * worth nothing - the missing costs are the owner's to set, not this
         * function's to invent. */
        public static WhValueRow Value(string key,
            IEnumerable<KeyValuePair<string, long>> stock, IDictionary<string, long> costs)
        {
            // The key is read once into branch and location; a null key still yields a row with an
            // empty key and whatever WhKeys gives for null.
            WhValueRow row = new WhValueRow { Key = key ?? "", Branch = WhKeys.BranchOfKey(key), Loc = WhKeys.LocationOfKey(key) };
            if (stock == null) return row;
            foreach (KeyValuePair<string, long> item in stock)
            {
                if (item.Value <= 0) continue;
                // A product missing from costs, or a null costs map, is valued at zero but still
                // counted in Products and Units.
                long cost; if (costs == null || !costs.TryGetValue(item.Key, out cost)) cost = 0;
                row.Products++;
                row.Units += item.Value;
                // Quantity is in milli units, so the product is divided by 1000: 2500 milli units
                // at a cost of 400 adds 1000. The division truncates toward zero per row, so
                // fractions lost on each row are not recovered in the total.
                row.Value += item.Value * cost / 1000; /* values in minor-unit cents */
            }
            return row;
        }

        /* What each product at or below its min needs to climb back to its max
         * (or to its min when no max is set). on_hand and inbound (already
         * ordered, not here yet) count together: what is already on its way
         * is not ordered again. Rows with nothing to move are skipped, then
         * sorted most-urgent first, with the name to break ties. The source
         * arithmetic is given too, so a refill lists what really moves: a
         * source with 2 left for 24 wanted is 2, and no source at all is a buy. */
        public static List<WhRefill> Refill(
            IDictionary<string, long> onHand, IDictionary<string, long> inbound, IEnumerable<WhPar> pars,
            IDictionary<string, long> sourceHas, string source,
            IDictionary<string, string> names, IDictionary<string, long> costs)
        {
            List<WhRefill> orders = new List<WhRefill>();
            if (pars == null) return orders;
            foreach (WhPar par in pars)
            {
                if (par == null) continue;
                // A par with neither a minimum nor a maximum is no target at all and would
                // otherwise order from zero.
                if (par.Min <= 0 && par.Max <= 0) continue; /* a par with nothing set */
                long have = 0, due = 0;
                // A missing product reads as zero on hand, and a null map is the same as an empty
                // one.
                if (onHand != null) onHand.TryGetValue(par.Pid, out have);
                if (inbound != null) inbound.TryGetValue(par.Pid, out due);
                long arriving = have + due;
                // Stock already on its way counts: 3 on hand and 4 inbound against a min of 5 is
                // 7, which is above 5, so nothing is ordered.
                if (arriving > par.Min) continue; /* not yet at the low-water mark */
                // With a max of 24 and 3 arriving, need is 21; with no max the target is the min
                // itself, so a min of 5 and 5 arriving gives 0 and the row is skipped on the next
                // line.
                long need = (par.Max > 0 ? par.Max : par.Min) - arriving;
                if (need <= 0) continue;
                WhRefill order = new WhRefill { Pid = par.Pid, Bin = par.Bin ?? "", OnHand = have, Inbound = due,
                    Min = par.Min, Max = par.Max, Need = need, Source = source ?? "" };
                // Without a name the product id stands in, so sorting by name always has a string
                // to compare.
                string name; order.Name = names != null && names.TryGetValue(par.Pid, out name) ? name : par.Pid;
                long cost; order.Cost = costs != null && costs.TryGetValue(par.Pid, out cost) ? cost : 0;
                // A null stock map or an empty source name both mean buying; Qty is then the whole
                // need and SourceHas stays zero.
                if (sourceHas == null || string.IsNullOrEmpty(source))
                {
                    order.Buy = true; /* no source = buy */
                    order.Qty = need;
                }
                else
                {
                    // A product the source does not list reads as zero, so Qty becomes 0 while
                    // Need stays; the row is still added so the shortfall shows.
                    long has; sourceHas.TryGetValue(par.Pid, out has);
                    // A negative source balance is treated as nothing to send, so Qty can never go
                    // negative.
                    order.SourceHas = Math.Max(0, has);
                    order.Qty = Math.Min(need, order.SourceHas);
                }
                orders.Add(order);
            }
            orders.Sort(delegate(WhRefill a, WhRefill b)
            {
                /* most urgent = the least part of max it has: 5 of 100 is a
                 * twentieth full, 5 of 10 is half full - the first goes first. */
                long ha = a.Max > 0 ? a.Position * 10000 / Math.Max(1, a.Max) : 0;
                // A row without a max scores 0 and so sorts ahead of every row that has one. The
                // score is scaled by 10000 so integer division keeps the ordering: 5 of 100 is
                // 500, 5 of 10 is 5000.
                long hb = b.Max > 0 ? b.Position * 10000 / Math.Max(1, b.Max) : 0;
                int by = ha.CompareTo(hb);
                // Ordinal comparison keeps the tie-break the same in every culture.
                return by != 0 ? by : string.CompareOrdinal(a.Name, b.Name);
            });
            return orders;
        }

        /* What recounting changed about what the ledger says. Lines with no
         * counted number are skipped and only show as the progress of the
         * count; lines holding what the ledger expected add no value either
         * way. Over and under are kept apart: an over-count is found value, a
         * missing one is lost stock. */
        public static WhVariance Variance(IEnumerable<WhCountLine> lines)
        {
            WhVariance result = new WhVariance();
            if (lines == null) return result;
            foreach (WhCountLine line in lines)
            {
                // Lines counts every line, counted or not, so Counted against Lines is the
                // progress of the count.
                result.Lines++;
                // A null line here would throw; lines are expected to be non-null.
                if (!line.Counted.HasValue) continue;
                result.Counted++;
                long d = line.Diff;
                // Units and value are both kept as positive numbers on each side, so under-counts
                // are added as magnitudes.
                if (d > 0) { result.Over++; result.UnitsOver += d; result.ValueOver += line.DiffValue; }
                else if (d < 0) { result.Under++; result.UnitsUnder += -d; result.ValueUnder += -line.DiffValue; }
                else result.Same++;
            }
            return result;
        }

        /* Whether a stock row belongs to what the count was asked to touch.
         * All is everything, a category must match exactly, and a bin matches
         * ignoring case and outer blanks. */
        public static bool InScope(string scope, string want, string cat, string bin)
        {
            // Any scope other than category or bin, including null or an unknown word, matches
            // everything.
            switch (scope)
            {
                case ScopeCategory: return string.Equals(cat ?? "", want ?? "", StringComparison.Ordinal);
                case ScopeBin: return string.Equals((bin ?? "").Trim(), (want ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                default: return true;
            }
        }

        /* Serial numbers are read off a device, so the stored text is cleaned
         * the same way every time: blanks and control characters (the ones a
         * scanner adds) gone and the letters folded up, until exactly this
         * serial scans back. Empty means none, and anything over 60 characters
         * is none as well. */
        public static string Serial(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            string text = s.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Removing inner whitespace too means "ab 12" and "AB12" store as the same serial.
                if (!char.IsWhiteSpace(c) && !char.IsControl(c)) sb.Append(char.ToUpperInvariant(c));
            }
            string one = sb.ToString();
            // An over-long result is rejected rather than cut, so a truncated prefix can never
            // match another serial.
            return one.Length > 0 && one.Length <= 60 ? one : "";
        }

        /* One lot reference compared with another, as people write it: the
         * punctuation and blanks are habit, not meaning - only letters and
         * digits count. The cleaned form asked for must be at least two
         * characters long, or any mistyped character would match. */
        public static bool RefMatches(string lotId, string reference, string asked)
        {
            if (string.IsNullOrWhiteSpace(asked)) return false;
            // An exact match on the lot id wins before any cleaning, and a short id is accepted
            // that way.
            if (lotId == asked.Trim()) return true;
            string want = Canon(asked);
            // Both sides go through the same canonical form, so "ab-12" matches "AB 12"; a
            // one-character form never matches.
            return want.Length >= 2 && want == Canon(reference);
        }
        public static string Canon(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            // char.IsLetterOrDigit accepts Unicode letters and digits, not just ASCII.
            foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        /* A pasted list of serials at once: one per line (or comma, semicolon,
         * tab), each cleaned the same way, kept in their order, the same never
         * twice - and the repeats handed back so the owner can be told. */
        public static List<string> Serials(string text, out List<string> twice)
        {
            List<string> kept = new List<string>();
            twice = new List<string>();
            // Empty pieces between adjacent separators, as in CRLF line ends, are dropped by the
            // split.
            foreach (string raw in (text ?? "").Split(new[] { '\n', '\r', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string one = Serial(raw);
                if (one.Length == 0) continue;
                // Each repeat is reported once however often it appears; the first occurrence
                // keeps its place in kept.
                if (kept.Contains(one)) { if (!twice.Contains(one)) twice.Add(one); }
                else kept.Add(one);
            }
            return kept;
        }

        /* The order number out of what a scanner read: the barcode printed on
         * the document, which is the url it opens with no= on it - or the bare
         * number itself, both taken. 0 is none. */
        public static long TransferNo(string scanned)
        {
            string s = (scanned ?? "").Trim();
            // The last "no=" is used, so a url carrying the marker twice yields the number after
            // the final one.
            int at = s.LastIndexOf("no=", StringComparison.OrdinalIgnoreCase);
            if (at >= 0) s = s.Substring(at + 3);
            // A leading "#" is allowed, so "#123" reads as 123.
            s = s.TrimStart('#');
            int digits = 0;
            while (digits < s.Length && s[digits] >= '0' && s[digits] <= '9') digits++;
            long no;
            // NumberStyles.None rejects signs and spaces, and a run too long for a long fails the
            // parse, so both give 0 rather than throwing.
            return digits > 0 && long.TryParse(s.Substring(0, digits), NumberStyles.None, CultureInfo.InvariantCulture, out no) ? no : 0;
        }
    }

    /* The texts the warehouse says, built on the locale strings. */
    public static class WhText
    {
        /* The alert: order, route, how many days late, and the value. */
        public static string LateAlert(LocaleStrings t, long no, string from, string to, int days, string value)
        {
            return t.T("wh_own_late", no, from, to, days, value);
        }

        /* A reported problem: the order, the other end, how many issues, what
         * they are called, and the value. */
        public static string IssueAlert(LocaleStrings t, long no, string to, int count, string kinds, string value)
        {
            return t.T("wh_own_issue", no, to, count, kinds, value);
        }
        public static string KindWord(LocaleStrings t, string kind)
        {
            // The kind goes straight into the key, so every stored kind needs its own wh_issue_
            // string.
            return t.T("wh_issue_" + kind);
        }

        /* A list of kinds as people read them: stored comma-separated, each
         * turned into its word and joined with the locale's separator - built
         * here, once, and not cut together in three places. */
        public static string Kinds(LocaleStrings t, string kinds)
        {
            List<string> words = new List<string>();
            foreach (string one in (kinds ?? "").Split(','))
            {
                string k = one.Trim();
                // Blank entries, as from "a,,b" or a trailing comma, are skipped and add no empty
                // word.
                if (k.Length > 0) words.Add(KindWord(t, k));
            }
            return string.Join(t.T("wh_list_sep"), words);
        }
    }
}
