using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    // Where a new customer came from: the five tags a campaign's links carry
    // plus the ad network's click id. One definition of which tags are read
    // and what a value may be.
    public static class SignupCampaign
    {
        public const int MaxUtm = 100;
        public const int MaxGclid = 200;

        /// <summary>Every tag that may travel, in the order a record reads.</summary>
        public static readonly string[] Keys =
        {
            "utm_source", "utm_medium", "utm_campaign", "utm_term", "utm_content",
            "gclid"
        };

        public static bool IsKey(string key)
        {
            return Array.IndexOf(Keys, key) >= 0;
        }

        /// <summary>One tag's value, safe to keep: unknown tags give "",
        /// whitespace runs fold to one space and are trimmed at the start,
        /// control characters are dropped, and the result is cut at the tag's
        /// limit. Never null.</summary>
        public static string Clean(string key, string raw)
        {
            if (!IsKey(key) || string.IsNullOrEmpty(raw)) return "";
            // The capacity is only a starting size, capped at 256; the cut to the tag limit
            // happens after the loop.
            var sb = new StringBuilder(Math.Min(raw.Length, 256));
            var gap = false;
            foreach (var ch in raw)
            {
                // Whitespace before any kept character is dropped, and a run between kept
                // characters becomes one space; trailing whitespace is never appended.
                if (char.IsWhiteSpace(ch)) { gap = sb.Length > 0; continue; }
                // Control characters that are not whitespace, such as NUL or ESC, are dropped
                // outright.
                if (char.IsControl(ch)) continue;
                // Direction marks and bidi embedding/override controls are
                // dropped too.
                if (ch == '\u200E' || ch == '\u200F'
                    || (ch >= '\u202A' && ch <= '\u202E')) continue;
                if (gap) { sb.Append(' '); gap = false; }
                sb.Append(ch);
            }
            var limit = key == "gclid" ? MaxGclid : MaxUtm;
            var folded = sb.ToString();
            // Cutting can end on a space, so the result is trimmed again; e.g. a 150-character utm
            // value becomes at most 100.
            if (folded.Length > limit) return folded.Substring(0, limit).TrimEnd();
            return folded;
        }

        // Whatever a record holds -> pairs in the order of Keys: every known
        // tag once, if anything survives cleaning.
        public static List<KeyValuePair<string, string>> Read(Func<string, string> get)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            if (get == null) return pairs;
            foreach (var key in Keys)
            {
                // The getter is called once per key, in Keys order, and may return null, which
                // cleans to "".
                var value = Clean(key, get(key));
                if (value.Length > 0) pairs.Add(new KeyValuePair<string, string>(key, value));
            }
            return pairs;
        }
    }
}
