using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Warehouse settings — on/off, whether stock travels between branches, and how long
    /// before a missing hand-off is chased. These are plain settings rows, read and written
    /// through the existing settings map. Everything under here is pure.
    /// </summary>
    public sealed class WhSettings
    {
        /// <summary>
        /// Off by default; only "1" or "true" under wh_on switches it on when read.
        /// </summary>
        public bool On;

        /// <summary>
        /// "instant" (the default) or "transit" — a transfer STARTS at send and stock does
        /// not arrive until it is received.
        /// </summary>
        public string Transit = "instant";

        /// <summary>Days on the way before a hand-off is chased. 1–60.</summary>
        public int LateDays = 3;

        /// <summary>
        /// Category names whose lines need SERIALS at receiving. Stored trimmed so the
        /// comparison against a product's category is a plain list lookup.
        /// </summary>
        public readonly List<string> SerialCats = new List<string>();

        /// <summary>Hide cost. On by default.</summary>
        public bool Blind = true;

        public bool InTransit
        {
            // Ordinal and exact, so "Transit" or " transit" counts as instant.
            get { return string.Equals(Transit, "transit", StringComparison.Ordinal); }
        }

        /// <summary>
        /// Reads the whole block from the settings map. Anything missing — or anything that
        /// does not parse — keeps a DEFAULT.
        /// </summary>
        public static WhSettings From(IDictionary<string, string> kv)
        {
            WhSettings w = new WhSettings();
            if (kv == null) { return w; }
            string v;
            // Any value other than "1" or "true" turns the feature off, including "0", "yes" and
            // "".
            if (kv.TryGetValue("wh_on", out v)) { w.On = v == "1" || v == "true"; }
            // Only the exact word "transit" changes the mode; every other value leaves the instant
            // default.
            if (kv.TryGetValue("wh_transit", out v) && v == "transit")
            {
                w.Transit = "transit";
            }
            int n;
            // NumberStyles.None refuses signs, spaces and separators, so "-3", " 3" and "1,0" all
            // keep the default of 3.
            if (kv.TryGetValue("wh_late_days", out v) &&
                int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) &&
                n >= 1 && n <= 60)
            {
                w.LateDays = n;
            }
            if (kv.TryGetValue("wh_serial_cats", out v))
            {
                // Entries are trimmed, and blanks and duplicates are dropped, so "a, a,,b" reads
                // as [a, b].
                foreach (string c in (v ?? "").Split(new[] { ',' }))
                {
                    string s = c.Trim();
                    if (s.Length > 0 && !w.SerialCats.Contains(s)) { w.SerialCats.Add(s); }
                }
            }
            // Blind stays on unless the value is exactly "0", so a typo hides cost rather than
            // showing it.
            if (kv.TryGetValue("wh_blind", out v)) { w.Blind = v != "0"; }
            return w;
        }

        /// <summary>
        /// What gets written. Booleans are "1"/"0" and never absent.
        /// </summary>
        public Dictionary<string, string> ToMap()
        {
            // Every key is always written, so reading this map back with From gives the same
            // settings.
            return new Dictionary<string, string>
            {
                { "wh_on", On ? "1" : "0" },
                { "wh_transit", Transit },
                { "wh_late_days", LateDays.ToString(CultureInfo.InvariantCulture) },
                { "wh_serial_cats", string.Join(",", SerialCats) },
                { "wh_blind", Blind ? "1" : "0" }
            };
        }

        /// <summary>
        /// The first key in the request that is not a warehouse one, or the first warehouse
        /// key whose value is refused; "" when everything is acceptable.
        /// </summary>
        public static string Check(IDictionary<string, string> kv)
        {
            // A null request has nothing to refuse.
            if (kv == null) { return ""; }
            foreach (KeyValuePair<string, string> kvp in kv)
            {
                // Unknown keys are checked before any value, so a stray key is reported even when
                // a known value is also bad.
                if (Array.IndexOf(WhKeys.AllKeys, kvp.Key) < 0) { return kvp.Key; }
            }
            string v;
            // Stricter than From: only "0" or "1" passes here, although From also reads "true".
            if (kv.TryGetValue("wh_on", out v) && v != "0" && v != "1") { return "wh_on"; }
            if (kv.TryGetValue("wh_transit", out v) &&
                v != "instant" && v != "transit")
            {
                return "wh_transit";
            }
            if (kv.TryGetValue("wh_late_days", out v))
            {
                int n;
                if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) ||
                    n < 1 || n > 60)
                {
                    return "wh_late_days";
                }
            }
            if (kv.TryGetValue("wh_blind", out v) && v != "0" && v != "1") { return "wh_blind"; }
            if (kv.TryGetValue("wh_serial_cats", out v))
            {
                // A list of category NAMES — say too many and the answer is no, not a silent truncation.
                if ((v ?? "").Length > 1000) { return "wh_serial_cats"; }
            }
            return "";
        }

        /// <summary>
        /// Is a line OF THIS CATEGORY serial-tracked?
        /// </summary>
        public bool SerialTracked(string category)
        {
            // Case-sensitive and exact, matched against the trimmed names.
            return !string.IsNullOrEmpty(category) && SerialCats.Contains(category);
        }
    }
}
