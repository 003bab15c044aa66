/*
 * Validates and normalises how a document looks: a template from "1" to "3", a "#RRGGBB" colour,
 * and a small PNG, JPEG or WebP logo that is turned into a data URL. The normalisers fall back to
 * template "1", DefaultColor or an empty URL instead of throwing.
 */
using System;
using System.Linq;

namespace ZalteRio.Books
{
    /// <summary>المظهر الفارغ = التخطيط الأول واللون الافتراضي الثابت.</summary>
    public static class BooksDocumentAppearance
    {
        public static bool TemplateValid(string value)
        {
            return value == "" || value == "1" || value == "2" || value == "3";
        }

        public static string Template(string value)
        {
            // Anything other than "2" or "3", including null and "", renders as template "1".
            return value == "2" || value == "3" ? value : "1";
        }

        public static bool ColorValid(string value)
        {
            // The empty string is valid and means the default colour. Otherwise the value needs
            // '#' plus six hex digits in either case, e.g. "#a1b2c3", which Color stores
            // upper-cased.
            return value != null && (value.Length == 0 || value.Length == 7 && value[0] == '#' && value.Skip(1).All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F'));
        }

        public static string Color(string value)
        {
            return ColorValid(value) && value.Length > 0 ? value.ToUpperInvariant() : DefaultColor;
        }

        public static bool LogoValid(string mime, byte[] data)
        {
            // At least 12 bytes are required so the WebP check can read indexes 8 to 11. Only
            // leading signature bytes are checked, not the whole image.
            if (data == null || data.Length < 12 || data.Length > 65536) return false;
            if (mime == "image/png") return data.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            if (mime == "image/jpeg") return data[0] == 255 && data[1] == 216 && data[2] == 255;
            return mime == "image/webp" && data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F' && data[8] == 'W' && data[9] == 'E' && data[10] == 'B' && data[11] == 'P';
        }

        public static string LogoUrl(string mime, string data)
        {
            // 87384 is the padded base64 length of 65536 bytes, so oversized input is refused
            // before it is decoded.
            if (string.IsNullOrEmpty(data) || data.Length > 87384) return "";
            // Malformed base64 yields an empty URL rather than an exception.
            try { return LogoValid(mime, Convert.FromBase64String(data)) ? "data:" + mime + ";base64," + data : ""; }
            catch (FormatException) { return ""; }
        }

        public const string DefaultColor = "#237464";
    }
}
