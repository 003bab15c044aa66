using System;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// What a customer may return or ask about, and the words for it - kept in one place so the
    /// number, the menu and the printed slip all say the same thing.
    ///
    /// A return is allowed only up to an administrator number of days after the sale.
    /// </summary>
    public static class ReceiptRequestRules
    {
        public const string KeyReturnDays = "return_days"; // days a sale may still be returned
        public const string KeyAsk  = "rreq_ask";    // 1 = questions may be asked - on by default
        public const string KeyReturns = "rreq_returns"; // 1 = a return may be proposed at all
        public const int DefaultReturnDays = 14;
        public const int MaxReturnDays     = 365;
        public const int MaxText  = 500;
        public const int MaxPhone = 30;
        public const int MaxLines = 60;
        public const int MaxReason = 200;
        public const string ErrOff = "rreq_off";
        public const string ErrWindow = "rreq_window";
        public const string ErrOpen = "rreq_open";
        public const string ErrState = "rreq_state";

        public const string KindReturn = "return";
        public const string KindQuestion = "question";

        // The states a request moves through.
        public const string Open = "open";
        public const string Accepted = "accepted";
        public const string Returned = "returned";
        public const string Declined = "declined";
        public const string Answered = "answered";

        public static readonly string[] States = new string[]
        {
            Open, Accepted, Returned, Declined, Answered
        };
        public static readonly string[] Kinds = new string[]
        {
            KindReturn, KindQuestion
        };
        public static readonly string[] Reasons = new string[]
        {
            "wrong_item", "damaged", "not_described", "changed_mind", "other"
        };

        public static bool KnownKind(string kind)
        {
            return Array.IndexOf(Kinds, kind ?? "") >= 0;
        }

        public static bool KnownState(string state)
        {
            return Array.IndexOf(States, state ?? "") >= 0;
        }

        public static bool KnownReason(string reason)
        {
            return Array.IndexOf(Reasons, reason ?? "") >= 0;
        }

        /// <summary>
        /// Accepted still counts as open. Only returned, declined and answered requests are closed.
        /// </summary>
        public static bool IsOpen(string state)
        {
            return state == Open || state == Accepted;
        }

        /// <summary>How many days may pass between the sale and the return. No valid number: 14.</summary>
        public static int ReturnDays(string setting)
        {
            int d;
            var s = (setting ?? "").Trim();
            // A value out of range or not a number falls back to 14 days, with no clamping. "400"
            // gives 14, not 365.
            return s.Length > 0 && int.TryParse(s, NumberStyles.None,
                CultureInfo.InvariantCulture, out d) && d >= 1 && d <= MaxReturnDays
                ? d : DefaultReturnDays;
        }

        /// <summary>
        /// Anything other than "0" or "false" counts as on, including empty or unset. That is why
        /// both switches default to on.
        /// </summary>
        public static bool SwitchOn(string setting)
        {
            var v = (setting ?? "").Trim();
            return v != "0" && v != "false";
        }

        /// <summary>Questions are offered unless someone switched them off.</summary>
        public static bool AskOn(string setting) { return SwitchOn(setting); }

        /// <summary>Returns on.  Questions are a different switch, so this is never read as one.</summary>
        public static bool ReturnsOn(string setting) { return SwitchOn(setting); }

        /// <summary>
        /// Checks what an administrator typed, returning a reason or null.
        /// </summary>
        public static string Invalid(string key, string value)
        {
            var v = (value ?? "").Trim();
            // An empty value is accepted, because it means the default applies.
            if (v.Length == 0) return null;
            if (key == KeyReturnDays)
            {
                int d;
                return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out d)
                    && d >= 1 && d <= MaxReturnDays ? null
                    : "a whole number from 1 to 365";
            }
            if (key == KeyAsk || key == KeyReturns)
                return v == "0" || v == "1" ? null : "0 or 1";
            return null;
        }

        public static DateTimeOffset WindowEnd(DateTimeOffset saleAt, int days)
        {
            // Days below 1 are treated as 1. A sale at noon with 14 days may be returned until
            // noon 14 days later, that instant included.
            return saleAt.AddDays(Math.Max(1, days));
        }

        public static bool InWindow(DateTimeOffset saleAt, DateTimeOffset now, int days)
        {
            return now <= WindowEnd(saleAt, days);
        }

        public static string Clean(string text, int max)
        {
            // Line endings become "\n" before control characters are stripped, so "\r" is never
            // lost as a line break.
            var s = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                if (!(char.IsControl(ch) && ch != '\n' && ch != '\t'))
                    sb.Append(ch == '\t' ? ' ' : ch);
            s = sb.ToString();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        public static string StateText(string state, string locale)
        {
            return L.For(string.IsNullOrEmpty(locale) ? L.Locale : locale)
                .T("rreq_s_" + (KnownState(state) ? state : Open));
        }

        public static string ReasonText(string reason, string locale)
        {
            // An unknown reason is shown as typed, since a free-text reason has no locale key.
            if (!KnownReason(reason))
                return reason ?? "";
            return L.For(string.IsNullOrEmpty(locale) ? L.Locale : locale).T("rreq_r_" + reason);
        }

        public static string KindText(string kind, string locale)
        {
            return L.For(string.IsNullOrEmpty(locale) ? L.Locale : locale)
                .T(kind == KindQuestion ? "rreq_k_question" : "rreq_k_return");
        }
    }
}
