using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalteRio
{
    /// <summary>
    /// Wire-level constants and small pure helpers for CRM: the marketing module's own key, its plan entry and its rights, the alert keys,
    /// the caps its data clamps to, and the value hygiene every writer shares (tags, birthdays, e-mail addresses).
    /// </summary>
    public static class CrmKeys
    {
        /// <summary>The module's key.</summary>
        public const string Module = "crm";

        /// <summary>Its plan entry and its Shops switch.</summary>
        public const string Plan = "crm";
        /// <summary>
        /// Key of the Shops switch that turns the module on.
        /// </summary>
        public const string Switch = "crm_on";

        /// <summary>The module's three user-rights keys: reading customer data, changing it, and sending an actual message.</summary>
        public const string RightView = "crm_view";
        public const string RightManage = "crm_manage";
        public const string RightSend = "crm_send";

        /// <summary>Alert keys, defined once rather than as strings spread through their callers.</summary>
        public const string AlertDone = "crm_done";
        /// <summary>
        /// Key of the alert for the module's quiet state.
        /// </summary>
        public const string AlertQuiet = "crm_quiet";
        /// <summary>An open deal nobody has touched for a while.</summary>
        public const string AlertStuck = "crm_stuck";

        /// <summary>Length and count caps.</summary>
        public const int MaxTags = 20;
        public const int MaxTag = 30;
        public const int MaxNote = 1000;
        public const int MaxNotes = 100;
        public const int MaxName = 80;
        public const int MaxRules = 12;
        public const int MaxSegments = 100;
        public const int MaxText = 1000;
        public const int MaxSubject = 150;
        public const int MaxFiles = 20;

        /// <summary>Deal caps.</summary>
        public const int MaxDealTitle = 120;
        public const int MaxActivity = 300;

        /// <summary>How long an open deal keeps getting credit for what the customer buys — a week.</summary>
        public const int AttributionDays = 7;

        /// <summary>Trims and collapses a line to one clean row, the same rule every other writer's label-input uses.</summary>
        public static string Clean(string text, int max)
        {
            // Kept as one call so CRM labels clean the same way as receipt labels.
            return ReceiptRequestRules.Clean(text, max);
        }

        /// <summary>One tag, cleaned: collapsed whitespace, stray commas and semicolons trimmed off its ends, capped — so the same cap holds wherever a tag is typed.</summary>
        public static string Tag(string s)
        {
            // Whitespace runs become one space, so "vip\n  gold" turns into "vip gold".
            string t = string.Join(" ", (s ?? "").Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
            // Commas and semicolons are trimmed only at the ends; inner ones stay.
            t = t.Trim(new[] { ',', ';' });
            // Cut to MaxTag (30) characters after cleaning, so the cap counts the cleaned text.
            return t.Length > MaxTag ? t.Substring(0, MaxTag) : t;
        }

        /// <summary>A comma- or newline-separated typed list, cleaned, de-duplicated on meaning and capped.</summary>
        public static List<string> Tags(string typed)
        {
            var r = new List<string>();
            // The Arabic comma '،' separates tags too, as do ';' and newline.
            foreach (string piece in (typed ?? "").Split(new[] { ',', ';', '\n', '،' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = Tag(piece);
                // Duplicates compare ignoring case under the current culture; once MaxTags (20)
                // are kept, the rest are dropped silently.
                if (t.Length > 0 && !r.Any(x => string.Equals(x, t, StringComparison.CurrentCultureIgnoreCase)) && r.Count < MaxTags)
                    r.Add(t);
            }
            return r;
        }

        /// <summary>Turns what a shop owner would actually type into the stored month-day, or null for something unreadable: <c>yyyy-MM-dd</c>,
        /// <c>MM-dd</c>, or a day-first slash date — <c>8/5</c> is read as 8 May. Only the month and day survive: a birthday is a
        /// yearly event, and storing a year nobody asked for is how a date of birth gets smuggled in as a "birthday".</summary>
        public static string Birthday(string typed)
        {
            string t = (typed ?? "").Trim();
            // Empty input gives "" (no birthday), while unreadable input gives null; callers tell
            // the two apart.
            if (t.Length == 0) return "";
            DateTime d;
            if (DateTime.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.ToString("MM-dd", CultureInfo.InvariantCulture);
            // Prefixing the leap year 2000 lets "02-29" parse as a month-day.
            if (DateTime.TryParseExact("2000-" + t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.ToString("MM-dd", CultureInfo.InvariantCulture);
            // Day first: "8/5" reads as 8 May; 2000 again allows 29 February.
            if (DateTime.TryParseExact(t + "/2000", "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.ToString("MM-dd", CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>A deliberately plain address check — roughly RFC-shaped, not the full grammar, which no till should be rejecting over. Empty is a valid
        /// answer (no address); anything else must look like X@Y.Z with no spaces. Returns the cleaned text, or null when it will not do.</summary>
        public static string Email(string typed)
        {
            string t = (typed ?? "").Trim().ToLowerInvariant();
            // Empty is accepted as "no address" and gives "", not null.
            if (t.Length == 0) return "";
            int at = t.IndexOf('@');
            if (t.Length > MaxDealTitle || at < 1 || at != t.LastIndexOf('@') || t.IndexOf('.', at) < at + 2 ||
                t.EndsWith(".", StringComparison.Ordinal) || t.Any(char.IsWhiteSpace)) return null;
            return t;
        }
    }

    /// <summary>
    /// The module's broadcast channel keys: the closed set a channel key must come from, and which of those can be sent through.
    /// </summary>
    public static class CrmChannels
    {
        public const string WhatsApp = "whatsapp";
        public const string Email = "email";
        public const string Sms = "sms";

        /// <summary>
        /// Every known channel, including SMS, which Known accepts but IsLive does not.
        /// </summary>
        public static readonly string[] All = new[] { WhatsApp, Email, Sms };

        /// <summary>The channels this build can actually send through: WhatsApp and e-mail.</summary>
        public static readonly string[] Live = new[] { WhatsApp, Email };

        /// <summary>
        /// The match is exact and case-sensitive; null is tested as "" and so is unknown.
        /// </summary>
        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }

        public static bool IsLive(string s) { return Array.IndexOf(Live, s ?? "") >= 0; }
    }
}
