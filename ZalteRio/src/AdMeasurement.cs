using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>
    /// Cleans client-controlled attribution data before it enters reporting state.
    /// </summary>
    public static class AdMeasurement
    {
        /// <summary>Returns an opaque reference only when it has the generated public shape.</summary>
        public static string CleanReference(string value)
        {
            if (value == null) return "";
            // \A and \z anchor the whole string, so a trailing newline fails where $ would allow
            // it. Only lower-case hex matches, and anything else becomes "".
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"\ABG-[a-f0-9]{24}\z") ? value : "";
        }

        /// <summary>
        /// Accepts attribution only after analytics permission was granted.
        /// Any other consent state drops the value.
        /// </summary>
        public static string ConsentedReference(string consent, string value)
        {
            // The match is exact: "Granted", "denied", null or empty all drop the value.
            return consent == "granted" ? CleanReference(value) : "";
        }
    }
}
