/*
 * Hashes and checks passwords with two schemes: PBKDF2-HMAC-SHA256 with a random hex salt for new
 * hashes, and salted SHA-256 for legacy accounts. Make and Set produce only PBKDF2, while each
 * Verify picks the scheme from the stored algorithm. An empty stored hash means the account
 * accepts only a blank password.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    public static class PasswordHash
    {
        public const string Legacy = "legacy"; // SHA-256 of salt|password, hex
        public const string Pbkdf2 = "pbkdf2"; // PBKDF2-HMAC-SHA256, 100000 rounds

        // Changing this invalidates every stored PBKDF2 hash.
        public const int Rounds = 100000;

        public static string Pbkdf2Hex(string salt, string password)
        {
            // A 32-byte key as hex gives a 64-character hash; a null salt or password is hashed as
            // empty.
            return TillSigning.Hex(MasterKey.Pbkdf2Sha256(
                Encoding.UTF8.GetBytes(password ?? ""),
                Encoding.UTF8.GetBytes(salt ?? ""),
                Rounds, 32));
        }

        // Hashes a password. Blank stays blank: no login.
        public static void Make(string password, out string salt, out string hash)
        {
            // A blank password still gets a salt, but its hash stays "".
            salt = Passwords.RandomSalt();
            hash = Fmt.IsBlank(password) ? "" : Pbkdf2Hex(salt, password);
        }

        // Verifies by the account's own scheme; hash "" means "no login".
        public static bool Verify(string algo, string salt, string hash, string password)
        {
            if (hash == null || hash.Length == 0) return Fmt.IsBlank(password);
            // Any algo other than Legacy, including an empty one, is checked as PBKDF2.
            return TillSigning.SameHex(
                algo == Legacy ? Passwords.Hash(salt ?? "", password) : Pbkdf2Hex(salt ?? "", password),
                hash);
        }
    }

    public static class Passwords
    {
        public static string RandomSalt()
        {
            // 8 random bytes give a 16-character hex salt.
            byte[] b = new byte[8];
            Host.Random.GetBytes(b);
            return ToHex(b);
        }

        public static string Hash(string salt, string password)
        {
            SHA256Managed sha = new SHA256Managed();
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "|" + password));
            sha.Clear();
            return ToHex(h);
        }

        static string ToHex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", Fmt.Inv));
            return sb.ToString();
        }

        public static void Set(User u, string password)
        {
            // Unlike Make, this always stores a non-empty PBKDF2 hash, even for a blank password.
            u.Salt = RandomSalt();
            u.Hash = PasswordHash.Pbkdf2Hex(u.Salt, password);
            u.PwAlgo = PasswordHash.Pbkdf2;
        }

        public static bool Verify(User u, string password)
        {
            if (u == null) return false;
            if (u.Hash.Length == 0) return Fmt.IsBlank(password);
            // Any PwAlgo other than pbkdf2 falls through to the legacy hash.
            if (u.PwAlgo == PasswordHash.Pbkdf2) return PasswordHash.Verify(PasswordHash.Pbkdf2, u.Salt, u.Hash, password ?? "");
            return Hash(u.Salt, password) == u.Hash; // legacy: exact-case
        }
    }
}
