using System;
using System.Text;
using System.Linq;

namespace ZalteRio
{
    public static class CodeMask
    {
        /// <summary>Strip every separator / space / delimiter, fold per-char digit folds → bare value chars.</summary>
        public static string Clean(string input, CodeFormat f)
        {
            if (input == null) return "";
            var sb = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                var fold = f.Fold(c);
                // A fold of '\0' marks a char to drop, so separators and unknown chars vanish
                // instead of being appended.
                if (fold != '\0') sb.Append(fold);
            }
            return sb.ToString();
        }

        /// <summary>Format bare value chars into the display string, grouped per the format's rules.
        ///  Input beyond capacity is cut off. A full group that is not the last one and has nothing
        ///  after it gets a trailing separator.</summary>
        public static string Format(string chars, CodeFormat f)
        {
            if (string.IsNullOrEmpty(chars)) return "";
            // Input past capacity is cut here, so the loop never runs out of groups while chars
            // remain.
            if (chars.Length > f.Capacity) chars = chars.Substring(0, f.Capacity);
            var sb = new StringBuilder();
            int i = 0;
            for (int g = 0; g < f.Groups.Length && i < chars.Length; g++)
            {
                if (g > 0) sb.Append(f.Separator);
                int take = Math.Min(f.Groups[g], chars.Length - i);
                sb.Append(chars, i, take);
                i += take;
                // add separator after a group only if full and nothing follows yet
                if (take == f.Groups[g] && i == chars.Length && g < f.Groups.Length - 1)
                    sb.Append(f.Separator);
            }
            return sb.ToString();
        }

        /// <summary>Normalize any input (bare or formatted) to the canonical wire string.
        ///  Takes a match anywhere in the input when there's one; falls back to stripping whatever
        ///  isn't part of the code (unicode marks like U+200E, stray prefixes, wrong delimiters).</summary>
        public static string Canonical(string input, CodeFormat f)
        {
            // Extract is tried first so a valid value buried in longer text wins over a blind cut
            // of everything cleaned.
            string ext = Extract(input, f) ?? Cut(Clean(input, f), f);
            var c = Format(ext, f);
            // a trailing group separator is a mid-typing artifact, not part of the value ("22-21-"
            // → the value is 22-21).
            return c.Length > 0 && c[c.Length - 1] == f.Separator ? c.Substring(0, c.Length - 1) : c;
        }

        // keep only the first Capacity bare chars, after dropping the format's own prefix off an
        // overlong "prefix+value" — otherwise the prefix would be kept and the value's end cut off
        static string Cut(string chars, CodeFormat f)
        {
            var px = f.OptionalPrefix;
            // Only an overlong value loses its prefix; a value at or under capacity that happens
            // to start with the prefix is kept whole.
            if (px.Length > 0 && chars.Length > f.Capacity && chars.StartsWith(px, StringComparison.Ordinal))
                chars = chars.Substring(px.Length);
            return chars.Length <= f.Capacity ? chars : chars.Substring(0, f.Capacity);
        }

        /// <summary>Find a format's value anywhere in a larger text (a raw scanner reading, a pasted
        ///  text…): optional own prefix, then the groups' digits/letters, neither preceded nor
        ///  followed by another digit or letter, allowing separators between groups (so the
        ///  separated display form matches too). Returns the bare value or null.</summary>
        public static string Extract(string text, CodeFormat f)
        {
            if (string.IsNullOrEmpty(text)) return null;
            const string seps = "[\\s\\-‐-―_.\u200E\u200F]*"; // whitespace, dashes, underscore, dot, direction marks
            // the value's own prefix is optional in a larger text
            var sb = new System.Text.StringBuilder();
            // The prefix group is optional and outside body, so a match with or without the prefix
            // yields the same bare value.
            if (f.OptionalPrefix.Length > 0) sb.Append("(?:").Append(System.Text.RegularExpressions.Regex.Escape(f.OptionalPrefix)).Append(seps).Append(")?");
            sb.Append("(?<body>");
            for (int g = 0; g < f.Groups.Length; g++)
            {
                if (g > 0) sb.Append(seps);
                sb.Append(@"[0-9A-Za-z٠-٩۰-۹]{").Append(f.Groups[g]).Append("}");
            }
            sb.Append(")");
            // anchor like a word boundary, but only against ASCII digits and letters
            var re = new System.Text.RegularExpressions.Regex(
                @"(?<![0-9A-Za-z])" + sb + @"(?![0-9A-Za-z])",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // try each match position in turn
            int from = 0;
            while (from <= text.Length)
            {
                var m = re.Match(text, from);
                if (!m.Success) break;
                var body = m.Groups["body"].Value;
                var bare = Clean(body, f);
                int alnum = 0;
                foreach (char c in body) if (char.IsLetterOrDigit(c)) alnum++;
                // accept only when both the folded value and the matched body hold exactly
                // `capacity` characters
                if (bare.Length == f.Capacity && alnum == f.Capacity) return bare;
                // Restart one char past the last match start, not past its end, so a match that
                // fails the length check cannot hide a valid one overlapping it.
                from = m.Index + 1;
            }
            return null;
        }

        /// <summary>Apply one edit event to the display string.
        ///  <param name="oldShown">value currently shown</param>
        ///  <param name="newText">field text after the edit</param>
        ///  <param name="caret">caret index in newText</param>
        ///  <param name="key">the key behind the edit; decides which digit goes when only a
        ///  separator was removed</param>
        ///  An edit that adds more than one char and contains a whole value takes that value;
        ///  otherwise the field is reduced to bare chars, cut to capacity and re-formatted.
        ///  Removing just a separator removes the digit before the caret (Backspace) or at the
        ///  caret (Delete).</summary>
        public static MaskResult Apply(string oldShown, string newText, int caret, EditKey key, CodeFormat f)
        {
            oldShown = oldShown ?? "";
            newText = newText ?? "";
            // The caret is clamped into the new text so Substring below can't throw.
            caret = Math.Max(0, Math.Min(newText.Length, caret));

            var oldBare = Clean(oldShown, f);
            string bare;          // bare value chars after this edit
            int caretBare;        // caret within the bare value

            // An edit that added MORE than one char is a paste or a scan from a device that
            // types a whole reading in one change - look for a whole value in it
            string extracted = (newText.Length - oldShown.Length) > 1 ? Extract(newText, f) : null;
            if (extracted != null)
            {
                bare = extracted;
                // A pasted or scanned value puts the caret at its end.
                caretBare = bare.Length;
            }
            else
            {
                // normalize the whole field content to bare chars so paste/type/copy-paste coincide
                bare = Clean(newText, f);
                // Caret counted in bare chars, so separators before it do not shift it when the
                // text is regrouped.
                caretBare = Clean(newText.Substring(0, caret), f).Length;

                var px = f.OptionalPrefix;
                // Same prefix drop as Cut: only when the value overflows capacity, so a prefix
                // that is really the start of the value is kept.
                if (px.Length > 0 && bare.Length > f.Capacity && bare.StartsWith(px, StringComparison.Ordinal))
                {
                    bare = bare.Substring(px.Length);
                    // The caret moves left with the dropped prefix but never below zero, e.g.
                    // caret 2 with a 3-char prefix lands at 0.
                    caretBare = Math.Max(0, caretBare - px.Length);
                }

                // the text got shorter but no bare char went: only a separator was deleted.
                // Remove the digit next to it instead, as the key says.
                if (bare == oldBare && newText.Length < oldShown.Length)
                {
                    if (key == EditKey.Backspace && caretBare > 0)
                    {
                        // Backspace removes the digit before the caret; the following digits
                        // shift left
                        bare = bare.Remove(caretBare - 1, 1);
                        caretBare--;
                    }
                    else if (key == EditKey.Delete && caretBare < bare.Length)
                    {
                        // Delete removes the digit AT the caret
                        bare = bare.Remove(caretBare, 1);
                    }
                }
            }

            // Cut happens after the separator-delete step so that step sees the full value; the
            // caret is then clamped to stay inside the shortened value.
            if (bare.Length > f.Capacity) bare = bare.Substring(0, f.Capacity);
            caretBare = Math.Min(caretBare, bare.Length);
            var shown = Format(bare, f);
            int newCaret = CaretFor(shown, caretBare, bare.Length, f);
            return new MaskResult { Text = shown, Caret = newCaret };
        }

        /// <summary>Caret position in the formatted string right after the given number of bare
        ///  chars; at the very end of the value it also skips a trailing separator, so the next
        ///  char lands right.</summary>
        static int CaretFor(string shown, int before, int total, CodeFormat f)
        {
            if (before <= 0) return 0;
            int seen = 0;
            for (int i = 0; i < shown.Length; i++)
            {
                if (shown[i] == f.Separator) continue;
                seen++;
                if (seen == before)
                {
                    int c = i + 1;
                    // Only at the very end of the value does the caret jump over the trailing
                    // separator; a caret mid-value stays right after its char so typing inserts
                    // there.
                    if (before == total && c < shown.Length && shown[c] == f.Separator) c++; // end → trailing
                    return c;
                }
            }
            // Reached only when shown holds fewer bare chars than before, which callers avoid by
            // clamping caretBare to the bare length.
            return shown.Length;
        }

        /// <summary>The editing state: the text SHOWN, the RAW value entered and the caret.</summary>
        public sealed class State { public string Shown = ""; public string Raw = ""; public int Caret; }

        /// <summary>Step a whole edit event through the mask, keeping the raw value:
        ///    - if the new text (or, when it only appends to oldShown, oldRaw plus the appended
        ///      chars) is a free value per <paramref name="isFree"/>, it is taken whole, unmasked;
        ///    - otherwise the text is masked by <see cref="Apply"/>, and the raw becomes: the new
        ///      text when it added more than one char and holds a whole value; oldRaw plus the
        ///      appended chars when it only appends; "" when the field or the masked text is empty;
        ///      oldRaw minus as many chars as letters/digits were cut off the end of oldShown when
        ///      the masked text is a start of oldShown; else the masked text.</summary>
        public static State Step(string oldShown, string oldRaw, string newText, int caret,
                                 EditKey key, CodeFormat f, Func<string, bool> isFree)
        {
            oldShown = oldShown ?? ""; oldRaw = oldRaw ?? ""; newText = newText ?? "";
            caret = Math.Max(0, Math.Min(newText.Length, caret));
            var r = new State();

            bool prefix = newText.Length > oldShown.Length && newText.StartsWith(oldShown, StringComparison.Ordinal);
            // Appending onto oldRaw rather than the shown text keeps chars the mask had stripped
            // before.
            var spliced = prefix ? oldRaw + newText.Substring(oldShown.Length) : newText;
            // Decided before masking and from newText itself, so the raw keeps the operator's full
            // reading (prefix, separators) and not just the bare value Apply keeps.
            bool extracted = (newText.Length - oldShown.Length) > 1 && Extract(newText, f) != null;

            if (isFree != null && isFree(spliced))
            {
                // A free value bypasses the mask; after an append the caret goes to its end,
                // otherwise it stays where the field reported it.
                r.Shown = spliced; r.Raw = spliced; r.Caret = prefix ? spliced.Length : caret;
                return r;
            }

            var res = Apply(oldShown, newText, caret, key, f);
            r.Shown = res.Text; r.Caret = res.Caret;

            if (extracted)
            {
                // a whole value pasted or scanned: the new text is the new raw
                r.Raw = newText;
            }
            else if (prefix)
            {
                // appended to the old raw, not to the masked bare chars
                r.Raw = spliced;
            }
            else if (newText.Length == 0 || res.Text.Length == 0)
            {
                // the field was erased (or the mask emptied it): the operator's erase holds
                r.Raw = "";
            }
            else if (!oldShown.StartsWith(res.Text, StringComparison.Ordinal))
            {
                r.Raw = res.Text; // any other change: the masked text is the fallback
            }
            else
            {
                int nb = 0;
                for (int i = res.Text.Length; i < oldShown.Length; i++)
                    if (char.IsLetterOrDigit(oldShown[i])) nb++;
                // Walks the tail of oldShown that the mask dropped and counts its letters/digits,
                // then drops that many chars off the end of oldRaw; when the cut covers all of
                // oldRaw the raw empties instead of going negative.
                r.Raw = nb >= oldRaw.Length ? ""
                      : oldRaw.Substring(0, oldRaw.Length - nb);
            }
            return r;
        }
    }
}
