using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // A tap-card sign-in: card codes normalized, masked and matched to accounts.
    public static class Cards
    {
        // The minimum shape of a card identity: a generic tap badge ("0090478602"), a Visa/MC token
        // ("4242424242424242"), or a Mifare UID. Under these few characters a tap is a fragment of
        // a real card, never an identity, and never enough entropy to trust as a login credential.
        public const int MinLength = 6;

        /// <summary>
        /// The most characters Normalize keeps, counted after filtering.
        /// </summary>
        static readonly int MaxLength = 64;

        // Minimum gap between two accepted reads, ms, from the card_gap_ms setting: 60 when
        // there are no settings, never under 20.
        public static int GapMs
        {
            get
            {
                ISettings s = Host.Settings;
                // For example, a setting of 5 gives 20.
                return s == null ? 60 : Math.Max(20, s.GetInt("card_gap_ms", 60));
            }
        }

        // What readers really send: ';' is a card's start sentinel, ending at '=' or '?';
        // '%' a magstripe's, plus its letter, ending at '^', '?' or ';'. '?' ends every other
        // read. Only letters and digits are kept, in capitals, at most MaxLength of them.
        public static string Normalize(string raw)
        {
            if (raw == null) return "";
            string s = raw.Trim();
            if (s.Length == 0) return "";
            if (s[0] == '%')
            {
                s = s.Substring(1);
                // Drops the format letter after '%': "%B1234^NAME?" gives "1234".
                if (s.Length > 0 && Char.IsLetter(s[0])) s = s.Substring(1);
                s = CutAt(s, "^?;");
            }
            else if (s[0] == ';')
            {
                // ";1234=5678?" gives "1234".
                s = CutAt(s.Substring(1), "=?");
            }
            else
            {
                s = CutAt(s, "?");
            }
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= 'A' && c <= 'Z') sb.Append(c);
                else if (c >= 'a' && c <= 'z') sb.Append(Char.ToUpperInvariant(c));
            }
            
            // Truncation happens after filtering, so only kept characters count toward the limit.
            if (sb.Length > MaxLength) sb.Length = MaxLength;
            return sb.ToString();
        }

        // The first value column's end: the earlier of any stop char.
        static string CutAt(string s, string stops)
        {
            int end = s.Length;
            foreach (char stop in stops)
            {
                int i = s.IndexOf(stop);
                if (i >= 0 && i < end) end = i;
            }
            return s.Substring(0, end);
        }

        // What any screen may show of an identity code out loud or on paper: never readable
        // whole (a voice channel or a shared screen carries no PIN, and no code either), the
        // last four characters for telling two cards apart out of a few dozen registered. A
        // blank code masks as nothing.
        public static string Mask(string code)
        {
            if (Fmt.IsBlank(code)) return "";
            string s = code.Trim();
            // "ABCD1234" gives "****1234". A code of four or fewer characters appears whole after
            // the stars.
            return "****" + (s.Length > 4 ? s.Substring(s.Length - 4) : s);
        }

        // True when at least ONE active account carries a tap identity (adminOnly: only among the
        // admins). A till with nothing registered yet keeps the old PIN-only sign-in: locking a
        // shop out the moment it opens is worse than the sign-in the card exists to avoid.
        public static bool AnyRegistered(bool adminOnly)
        {
            foreach (User u in Host.Data.Users)
                if (u.Active && !Fmt.IsBlank(u.Card) && (!adminOnly || u.IsAdmin)) return true;
            return false;
        }

        // An active account registered under this code, or null: the tapped code is normalized
        // first and compared with the registered value as it is stored.
        public static User FindUser(List<User> users, string code)
        {
            string want = Normalize(code);
            // An input that normalizes to nothing never matches, not even an account with a blank
            // card.
            if (want.Length == 0) return null;
            foreach (User u in users)
                if (u.Active && u.Card == want) return u;
            return null;
        }
    }
}
