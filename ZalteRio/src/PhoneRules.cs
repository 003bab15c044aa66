using System.Text;

namespace ZalteRio
{
    // Normalises the phone numbers cashiers type, in whatever digits they type them.
    public static class PhoneRules
    {
        public static string Digits(string raw) { return Digits(raw, false); }

        // keepPlus exists only for ValidLocal(): it has to see a leading "+" to know the country
        // code is plainly there, and that question is unanswerable if Digits throws the sign away
        // before it gets asked. Every other caller leaves it false.
        public static string Digits(string raw, bool keepPlus)
        {
            StringBuilder s = new StringBuilder();
            string t = raw ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Arabic-Indic (U+0660 to U+0669) and Extended Arabic-Indic (U+06F0 to U+06F9)
                // digits map onto ASCII by their offset, so a number typed on either keyboard
                // normalises the same way.
                if (c >= '0' && c <= '9') s.Append(c);
                else if (c >= '\u0660' && c <= '\u0669') s.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') s.Append((char)('0' + (c - '\u06F0')));
                else if (keepPlus && c == '+' && s.Length == 0) s.Append('+');
            }
            return s.ToString();
        }

        public static string Local(string raw) { return Local(raw, Host.Country); }

        // Pure: the country is passed in.
        public static string Local(string raw, CountryPack c)
        {
            string d = Digits(raw);
            // "00" plus the code is always stripped. A bare code prefix is stripped only when the
            // length fits code plus a mobile number, so a local number that happens to start with
            // those digits is left alone.
            if (d.StartsWith("00" + c.PhoneCountryCode, System.StringComparison.Ordinal))
                d = "0" + d.Substring(2 + c.PhoneCountryCode.Length);
            else if (d.StartsWith(c.PhoneCountryCode, System.StringComparison.Ordinal)
                     && d.Length == c.PhoneCountryCode.Length + c.MobileNationalDigits)
                d = "0" + d.Substring(c.PhoneCountryCode.Length);
            return d;
        }

        public static string LocalOrEmpty(string raw) { return LocalOrEmpty(raw, Host.Country); }

        public static string LocalOrEmpty(string raw, CountryPack c)
        {
            string l = Local(raw, c);
            // A national number missing its trunk zero is one retype away from a message that
            // silently goes nowhere -- put it back rather than store a number that cannot call.
            if (l.Length == c.MobileNationalDigits && c.MobilePrefix.Length > 1
                && l.StartsWith(c.MobilePrefix.Substring(1), System.StringComparison.Ordinal))
                l = "0" + l;
            // Anything still shorter than a mobile number is returned as empty, so the caller
            // stores nothing rather than a fragment.
            return l.Length < c.MobileNationalDigits ? "" : l;
        }

        // The local form of a number, or null when it is neither a valid mobile nor a valid
        // landline. A leading "+" is recognised as the international signal and kept through
        // the digit scan so the country code can be stripped.
        public static string ValidLocal(string raw) { return ValidLocal(raw, Host.Country); }

        public static string ValidLocal(string raw, CountryPack c)
        {
            string d = Digits(raw, true);
            if (d.StartsWith("+" + c.PhoneCountryCode, System.StringComparison.Ordinal))
                d = "0" + d.Substring(1 + c.PhoneCountryCode.Length);
            else if (d.StartsWith("00" + c.PhoneCountryCode, System.StringComparison.Ordinal))
                d = "0" + d.Substring(2 + c.PhoneCountryCode.Length);
            else if (d.StartsWith(c.PhoneCountryCode, System.StringComparison.Ordinal)
                     && d.Length == c.PhoneCountryCode.Length + c.MobileNationalDigits)
                d = "0" + d.Substring(c.PhoneCountryCode.Length);
            // Null, not empty, marks a number that is neither a mobile nor a landline, which keeps
            // it apart from the empty string LocalOrEmpty returns.
            return c.Mobile.IsMatch(d) || c.Landline.IsMatch(d) ? d : null;
        }

        // For wa.me links: strips +, 00, spaces -- the format it expects -- and drops the trunk
        // zero after the country code, because a number with it left in does not dial.
        public static string International(string raw) { return International(raw, Host.Country); }

        public static string International(string raw, CountryPack c)
        {
            string d = Digits(raw);
            string code = c.PhoneCountryCode;
            int mobile = c.MobileNationalDigits;
            // After "00" is removed, an international number already in code form falls through
            // every rule below and is returned as it stands.
            if (d.StartsWith("00", System.StringComparison.Ordinal)) d = d.Substring(2);
            string prefix = c.MobilePrefix;
            if (d.Length == mobile + 1 && d.StartsWith(prefix, System.StringComparison.Ordinal)) return code + d.Substring(1);
            if (d.Length == mobile && prefix.Length > 1 && d.StartsWith(prefix.Substring(1), System.StringComparison.Ordinal)) return code + d;
            if (d.StartsWith(code + "0", System.StringComparison.Ordinal) && d.Length == code.Length + 1 + mobile)
                return code + d.Substring(code.Length + 1);
            // A trunk zero marks a national landline number of the country's landline length.
            if (d.Length > 0 && d[0] == '0' && d.Length >= c.LandlineMinDigits && d.Length <= c.LandlineMaxDigits)
                return code + d.Substring(1);
            return d;
        }

        // The WhatsApp gate: it refuses to hand a demo number to someone's own messenger.
        public static string WhatsAppLink(string raw, string text)
        {
            // A sample number's digits can still form a real international number, so
            // International() would otherwise hand back a working wa.me link to a stranger.
            // Refusing here covers every caller rather than trusting each one to remember.
            if (SampleContacts.IsSamplePhone(raw)) return "";
            string e = International(raw);
            // A result under 8 digits is too short to be an international number, so no link is
            // built for it.
            return e.Length < 8 ? "" : "https://wa.me/" + e + (string.IsNullOrEmpty(text) ? "" : "?text=" + System.Uri.EscapeDataString(text));
        }
    }
}
