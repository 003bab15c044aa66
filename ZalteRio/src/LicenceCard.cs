using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// A 20-character licence card that can be redeemed without a store code.
    ///
    ///   - 19 crypto-random draws, encoded in the 31-character alphabet below so
    ///     nothing scans ambiguously (no 0/O, no 1/I/L);
    ///   - the 20th character is a weighted checksum over the other 19, so a
    ///     wrong or mistyped card fails LOCALLY and never spends a redemption
    ///     attempt;
    ///   - the store keeps HMACSHA256(pepper, body) only.
    ///
    /// Input is accepted with or without dashes.
    /// </summary>
    public static class LicenceCard
    {
        /// <summary>
        /// Digits 2-9 and every letter except I, L and O.
        /// </summary>
        public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        public const string Endpoint = "/v1/desktop/licence-card/redeem";
        public const string HelpPath = "/card";
        public const string SupportLine = "+1 555 010 0000";

        /// <summary>
        /// Nineteen random characters plus one check character make 20; the display puts a dash
        /// after every 4.
        /// </summary>
        public const int Length = 20, RandomChars = 19, Group = 4;
        /// <summary>log2(31^19).</summary>
        public const double EntropyBits = 94.1;

        public static int ValueOf(char c) { return Alphabet.IndexOf(c); }

        /// <summary>
        /// Each character's value weighted by its position, summed modulo 31.
        /// </summary>
        public static char CheckChar(string first19)
        {
            int s = 0;
            for (int i = 0; i < first19.Length; i++)
            {
                int v = ValueOf(first19[i]);
                // Any character outside the alphabet is rejected, so a caller must clean the input
                // first.
                if (v < 0) throw new ArgumentException("not a card character", "first19");
                // Position weights run from 1 to 19. For example, "22" gives 1*0 + 2*0 = 0, so the
                // check character is '2'.
                s = (s + (i + 1) * v) % Alphabet.Length;
            }
            return Alphabet[s];
        }

        /// <summary>
        /// Draws are taken from single random bytes and anything at or above 248
        /// is DISCARDED rather than reduced - 248 is 31 x 8, so a byte the
        /// alphabet would otherwise skew is never used. randomBytes is injected
        /// so tests can replay a fixed sequence of draws.
        /// </summary>
        public static string NewBody(Func<int, byte[]> randomBytes)
        {
            var sb = new StringBuilder(Length);
            while (sb.Length < RandomChars)
            {
                // Up to 32 bytes are drawn per round; rejected bytes can mean another round is
                // needed.
                foreach (var b in randomBytes(32))
                {
                    if (sb.Length >= RandomChars) break;
                    if (b >= 248) continue;   // deliberate rejection, see the note above
                    // Only bytes 0 to 247 reach this line, so each of the 31 characters is hit
                    // exactly 8 times.
                    sb.Append(Alphabet[b % 31]);
                }
            }
            string body = sb.ToString();
            return body + CheckChar(body);
        }

        public static string NewBody()
        {
            return NewBody(n => {
                var b = new byte[n];
                // A new generator is made and disposed on every call.
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                return b;
            });
        }

        /// <summary>
        /// Cleans and folds: Arabic-Indic and Extended Arabic-Indic decimal
        /// digits into ASCII, ASCII letters upper-cased, and every separator
        /// and every other character dropped.
        /// </summary>
        public static string Clean(string input)
        {
            if (input == null) return "";
            var sb = new StringBuilder(input.Length);
            foreach (var ch0 in input)
            {
                char ch = ch0;
                // Both Arabic digit ranges map onto ASCII '0' to '9' by their offset.
                if (ch >= 0x0660 && ch <= 0x0669) ch = (char)('0' + (ch - 0x0660));
                else if (ch >= 0x06F0 && ch <= 0x06F9) ch = (char)('0' + (ch - 0x06F0));
                if (ch >= 128) continue;             // the alphabet is plain ASCII
                if (ch >= 'a' && ch <= 'z') ch = (char)(ch - 32);
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z')) sb.Append(ch);
            }
            return sb.ToString();
        }

        public enum Problem { None, Empty, TooShort, TooLong, BadCharacter, CheckFailed }

        /// <summary>The card body with its check character, or null with why.</summary>
        public static string Parse(string input, out Problem why)
        {
            string s = Clean(input);
            why = Problem.None;
            if (s.Length == 0) { why = Problem.Empty; return null; }
            // Characters are checked before length, so a cleaned string containing 0, 1, I, L or O
            // reports BadCharacter even when it is also short.
            foreach (var c in s)
                if (ValueOf(c) < 0) { why = Problem.BadCharacter; return null; }
            if (s.Length < Length) { why = Problem.TooShort; return null; }
            if (s.Length > Length) { why = Problem.TooLong; return null; }
            // The character at index 19 must equal the checksum of the first 19.
            if (CheckChar(s.Substring(0, RandomChars)) != s[RandomChars])
                { why = Problem.CheckFailed; return null; }
            return s;
        }

        public static string Parse(string input)
        {
            Problem p;
            return Parse(input, out p);
        }

        /// <summary>True once the cleaned input is at least 18 characters long.</summary>
        public static bool LooksLikeCard(string input) { return Clean(input).Length >= 18; }

        /// <summary>
        /// Display form: 4-4-4-4-4 with dashes. Display only - parsing accepts
        /// dashes or their absence interchangeably.
        /// </summary>
        public static string Format(string body)
        {
            // A body of the wrong length, or null, is returned as given, with null becoming empty,
            // and no dashes are added.
            if (body == null || body.Length != Length) return body ?? "";
            var sb = new StringBuilder(Length + 4);
            for (int i = 0; i < Length; i++)
            {
                if (i > 0 && i % Group == 0) sb.Append('-');
                sb.Append(body[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// HMAC, not a bare hash: a copied database must not be enough to
        /// redeem.
        /// </summary>
        public static string LookupHash(byte[] pepper, string body)
        {
            using (var mac = new HMACSHA256(pepper))
            {
                // The "licence-card|v1|" prefix is part of the stored value, so changing it makes
                // every stored hash stop matching.
                byte[] h = mac.ComputeHash(Encoding.ASCII.GetBytes("licence-card|v1|" + body));
                var sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ------------------------------------------------------------------
        // Readable serials
        // ------------------------------------------------------------------

        /// <summary>
        /// A brand letter (C or P), an edition letter, then a four-digit batch
        /// number and a five-digit sequence within that batch, dash-separated.
        /// Eleven characters without the dashes.
        /// </summary>
        public static string Serial(string brand, string edition, int batchNo, int seq)
        {
            // Any brand other than "creekpos", including null, gets 'P'.
            char mark = string.Equals(brand, "creekpos", StringComparison.OrdinalIgnoreCase) ? 'C' : 'P';
            char letter = EditionLetter(edition);
            return string.Concat(mark.ToString(), letter.ToString(), "-",
                batchNo.ToString("D4", CultureInfo.InvariantCulture), "-",
                seq.ToString("D5", CultureInfo.InvariantCulture));
        }

        /// <summary>The edition's own letter in a readable serial.</summary>
        public static char EditionLetter(string edition)
        {
            switch ((edition == null ? "" : edition).ToLowerInvariant())
            {
                case "silver": return 'S';
                case "gold": return 'G';
                case "platinum": return 'P';
                // An unknown edition gives 'X', which ParseSerial does not accept.
                default: return 'X';
            }
        }

        public static readonly string[] Editions = { "silver", "gold", "platinum" };
        public static bool ValidEdition(string e) { return Array.IndexOf(Editions, (e == null ? "" : e).ToLowerInvariant()) >= 0; }

        /// <summary>
        /// Parses a readable serial, cleaned of dashes and spaces. Returns the
        /// canonical form: brand and edition letters, then four and five digits,
        /// with dashes; or null when it is not a serial.
        /// </summary>
        public static string ParseSerial(string input)
        {
            string s = Clean(input);   // strips dashes, spaces and every non-ASCII character
            if (s.Length != 11) return null;   // 2 letters + 9 digits, or nothing
            if (s[0] != 'P' && s[0] != 'C') return null;
            // Only S, G or P are accepted in the edition position, the letters EditionLetter
            // produces for known editions.
            if ("SGP".IndexOf(s[1]) < 0) return null;
            for (int i = 2; i < 11; i++) if (s[i] < '0' || s[i] > '9') return null;
            return s.Substring(0, 2) + "-" + s.Substring(2, 4) + "-" + s.Substring(6, 5);
        }
    }
}
