/*
 * Checks and normalises a shop's review web address and wraps it for printing on a receipt.
 * Normalize is the single check behind both Invalid and ForReceipt.
 */
using System;

namespace ZalteRio
{
    public static class ReviewLink
    {
        public const string Setting = "review_link";
        public const int MaxLength = 400;

        // null means invalid; "" means deliberately unset.
        public static string Normalize(string raw)
        {
            // Empty after trimming is a valid unset value; only non-empty input can fail.
            string v = (raw ?? "").Trim();
            if (v.Length == 0) return "";
            if (v.Length > MaxLength) return null;
            foreach (char c in v) if (char.IsWhiteSpace(c) || char.IsControl(c)) return null;
            if (v.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                int c = v.IndexOf(':'), slash = v.IndexOf('/');
                if (c >= 0 && (slash < 0 || c < slash)) return null;
                v = "https://" + v;
            }
            else if (!v.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;
            Uri u;
            if (!Uri.TryCreate(v, UriKind.Absolute, out u)) return null;
            if (u.Host.Length == 0 || u.Host.IndexOf('.') < 0) return null;
            return v;
        }

        public static string Invalid(string raw)
        {
            return Normalize(raw) == null ? "a web address (https://…)" : null;
        }

        public static ReceiptReview ForReceipt(string link, string locale)
        {
            string normalized = Normalize(link);
            // Nothing is printed for an unset or invalid link.
            if (string.IsNullOrEmpty(normalized)) return null;
            LocaleStrings T2 = L.For(string.IsNullOrEmpty(locale) ? L.Locale : locale);
            return new ReceiptReview { Link = normalized, Label = T2.T("rvw_r_label") };
        }

        public static ReceiptReview ForReceipt(string link, bool arabic)
        { return ForReceipt(link, arabic ? L.ArabicLocale : "en"); }
    }

    public sealed class ReceiptReview
    {
        public string Link = "";
        public string Label = "";
    }
}
