/*
 * Checks a queued e-invoice JSON string and returns a short problem text, or null when the text
 * parses as a JSON object that holds a uuid field.
 */
using System;
using System.Text.RegularExpressions;
namespace ZalteRio
{
    public static class EtaQueueCheck
    {
        /// <summary>
        /// The uuid value must be exactly 64 lowercase hex digits; uppercase letters or any other
        /// length do not match.
        /// </summary>
        private static readonly Regex Uuid = new Regex(@"""uuid""\s*:\s*""([0-9a-f]{64})""",
            RegexOptions.CultureInvariant);

        public static string Problem(string json)
        {
            if (json == null) return "unreadable";
            if (json.Trim().Length == 0) return "empty";
            try
            {
                // Parse failures come back as text instead of an exception, and arrays or scalar
                // values are rejected.
                if (!(JsonText.Parse(json) is System.Collections.Generic.Dictionary<string, object>))
                    return "not a JSON object";
            }
            catch (FormatException fx) { return "not JSON: " + fx.Message; }
            catch (Exception e) { return "not JSON: " + e.GetType().Name; }
            return Uuid.IsMatch(json) ? null : "no uuid";
        }
    }
}
