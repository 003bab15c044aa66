using System;

namespace ZalteRio
{
    // The accounting software a branch's books are kept in.
    public static class AccSoftware
    {
        public const string Generic = "generic", Tally = "tally", Zoho = "zoho",
            QuickBooks = "qbo", Xero = "xero";

        public static readonly string[] All = { Generic, Tally, Zoho, QuickBooks, Xero };

        // Trimmed and lower-cased; anything not known is the generic software.
        public static string Normalize(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            // An empty, null or unrecognised value becomes generic, so the result is always one of
            // All.
            return Array.IndexOf(All, s) < 0 ? Generic : s;
        }
    }
}
