using System;

namespace ZalteRio
{
    /// <summary>"terminal:az", "qr:ipay88" and "manual" — the shape a payment method is written in.</summary>
    public static class PayVia
    {
        public const string Manual = "manual";
        public const string TerminalPrefix = "terminal:";
        /// <summary>A QR method names its driver the same way a terminal one does.</summary>
        public const string QrPrefix = "qr:";

        public static string Terminal(string driver) { return TerminalPrefix + CardMask.Code(driver, 32).ToLowerInvariant(); }
        public static string Qr(string driver) { return QrPrefix + CardMask.Code(driver, 32).ToLowerInvariant(); }

        /// <summary>
        /// A bare "terminal:" with no driver name is not a terminal method.
        /// </summary>
        public static bool IsTerminal(string via) { return via != null && via.StartsWith(TerminalPrefix, StringComparison.Ordinal) && via.Length > TerminalPrefix.Length; }
        public static bool IsQr(string via) { return via != null && via.StartsWith(QrPrefix, StringComparison.Ordinal) && via.Length > QrPrefix.Length; }
        /// <summary>
        /// Anything else counts as manual, including null and the empty string.
        /// </summary>
        public static bool IsManual(string via) { return !IsTerminal(via) && !IsQr(via); }
        public static string DriverOf(string via)
        {
            if (IsTerminal(via)) { return via.Substring(TerminalPrefix.Length); }
            if (IsQr(via)) { return via.Substring(QrPrefix.Length); }
            return "";
        }

        /// <summary>Anything that is not a terminal or a QR method is taken as manual.</summary>
        public static string Normalize(string via)
        {
            // The prefix is matched after lowercasing, so "Terminal:AZ" becomes "terminal:az".
            var v = (via ?? "").Trim().ToLowerInvariant();
            // The driver name is filtered through Code again, so any character outside letters,
            // digits and "-_." is dropped.
            if (IsTerminal(v)) { return Terminal(DriverOf(v)); }
            if (IsQr(v)) { return Qr(DriverOf(v)); }
            return Manual;
        }
    }
}
