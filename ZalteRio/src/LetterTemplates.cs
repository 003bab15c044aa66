using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>The shipped body of each letter, one per language, merged field by field.</summary>
    public static class LetterTemplates
    {
        /// <summary>The shipped body for a kind, in the device's language.</summary>
        public static string Default(string kind, string locale)
        {
            return HrText.T(locale, "hr_lt_" + kind);
        }

        /// <summary>The body to use for a kind: the edit if there is one, the shipped text if
        /// not. An empty or unreadable edit falls back to the shipped text.</summary>
        public static string Of(string json, string kind, string locale)
        {
            if (!string.IsNullOrWhiteSpace(json)) {
                try {
                    var doc = JsonText.Parse(json) as Dictionary<string, object>;
                    // A missing kind, missing locale or whitespace-only text all fall through to
                    // the shipped body.
                    var per = doc == null ? null : JsonText.Get(doc, kind) as Dictionary<string, object>;
                    var text = per == null ? "" : JsonText.Str(per, locale);
                    if (text.Trim().Length > 0) return text;   // not HrKeys.Cut: a body carries its own line breaks
                } catch (FormatException) { }
            }
            return Default(kind, locale);
        }

        /// <summary>What is wrong with an edited template document: not JSON, not an object,
        /// an unknown kind, a kind that is not an object, or a text over 4000 characters.
        /// Null when the document is clean.</summary>
        public static string Invalid(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            Dictionary<string, object> doc;
            try { doc = JsonText.Parse(json) as Dictionary<string, object>; }
            catch (FormatException) { return "JSON"; }
            if (doc == null) return "an object";
            // Stops at the first problem and returns a short noun phrase describing it; null means
            // no problem was found.
            foreach (var kind in doc) {
                if (!HrLetterKinds.Known(kind.Key)) return "unknown kind " + kind.Key;
                var per = kind.Value as Dictionary<string, object>;
                if (per == null) return "an object per kind";
                foreach (var f in per)
                    if (Convert.ToString(f.Value, CultureInfo.InvariantCulture).Length > 4000)
                        return "a text up to 4000 characters";
            }
            return null;
        }

        public static readonly string[] Fields = {
            "name", "title", "joined", "salary", "company", "date", "number",
            "to", "purpose", "end", "position", "start", "reason", "level", "nationality",
            "department"
        };

        /// <summary>Fills the <c>[field]</c> gaps. A name still unknown stays a gap: a letter
        /// with a blank where the name should be is less wrong than one that names someone else.</summary>
        public static string Merge(string template, IDictionary<string, string> fields)
        {
            if (string.IsNullOrEmpty(template)) return "";
            var sb = new StringBuilder(template);
            // Only keys that are present are replaced; a key with a null value blanks its gap, and
            // an unknown field name stays bracketed.
            foreach (var f in fields) sb.Replace("[" + f.Key + "]", f.Value ?? "");
            return sb.ToString();
        }

        /// <summary>
        /// The counter is padded to four digits: year 2024 with n 7 gives "L-2024-0007"; from 10000
        /// up it simply grows longer.
        /// </summary>
        public static string Number(int year, long n) { return "L-" + year.ToString(CultureInfo.InvariantCulture) + "-" + n.ToString("0000", CultureInfo.InvariantCulture); }
    }
}
