/*
 * Signs and checks backoffice calls to a till with HMAC-SHA256 over a newline-joined message.
 * SigningKey hashes the shared secret into the HMAC key. Sign and SignHeaders produce the hex
 * signature and the four headers on the sending side. Check rebuilds the signature on the
 * receiving side after field, clock and length tests. Both sides must use the same method, target
 * text, timestamp, nonce and exact body bytes, or the signatures differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Backoffice → till call signing.
    /// The signing key is derived from the shared secret (SHA-256).
    ///
    /// Signed string (one LF between fields, no trailing newline):
    ///   METHOD \n TARGET \n TS \n NONCE \n SHA256HEX(BODY)
    /// TARGET is path plus sorted query.
    /// </summary>
    public static class TillSigning
    {
        public const int SkewSeconds = 120;
        public const int NonceWindowSeconds = 300;

        public const string HeaderId = "X-Till-Id";
        public const string HeaderTs = "X-Till-Ts";
        public const string HeaderNonce = "X-Till-Nonce";
        public const string HeaderSig = "X-Till-Sig";

        public static byte[] SigningKey(byte[] secret)
        {
            using (SHA256 h = SHA256.Create())
            {
                // A null secret is hashed as empty, so the key is always 32 bytes.
                return h.ComputeHash(secret ?? new byte[0]);
            }
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 h = SHA256.Create())
            {
                return Hex(h.ComputeHash(data ?? new byte[0]));
            }
        }

        public static string HmacHex(byte[] key, string message)
        {
            using (HMACSHA256 m = new HMACSHA256(key))
            {
                return Hex(m.ComputeHash(Encoding.UTF8.GetBytes(message)));
            }
        }

        public static string Message(string method, string target, long ts, string nonce, byte[] body)
        {
            // The method is uppercased, so "get" and "GET" sign alike. The target is used as
            // given, so both sides must pass identical path and query text. A null body hashes as
            // empty.
            return (method ?? "").ToUpperInvariant() + "\n" + target + "\n" +
                ts.ToString(CultureInfo.InvariantCulture) + "\n" + nonce + "\n" + Sha256Hex(body);
        }

        public static string Sign(byte[] key, string method, string target, long ts, string nonce, byte[] body)
        {
            return HmacHex(key, Message(method, target, ts, nonce, body));
        }

        public static Dictionary<string, string> SignHeaders(byte[] key, string tillId,
            string method, string target, byte[] body, long ts, string nonce)
        {
            Dictionary<string, string> h = new Dictionary<string, string>();
            h[HeaderId] = tillId;
            h[HeaderTs] = ts.ToString(CultureInfo.InvariantCulture);
            h[HeaderNonce] = nonce;
            h[HeaderSig] = Sign(key, method, target, ts, nonce, body);
            return h;
        }

        /// <summary>
        /// Verifier: "" when valid, otherwise the reason
        /// ("unsigned", "clock skew", "bad signature", ...).
        /// </summary>
        public static string Check(byte[] key, string method, string target, byte[] body,
            string id, string ts, string nonce, string sig, long nowUnix)
        {
            if (Fmt.IsBlank(id) || Fmt.IsBlank(ts) || Fmt.IsBlank(nonce) || Fmt.IsBlank(sig))
            {
                return "unsigned";
            }
            long t;
            // NumberStyles.Integer also allows a sign and surrounding whitespace.
            if (!long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out t))
            {
                return "bad ts";
            }
            // The window is ±120 seconds: with now at 1120, ts 1000 passes but ts 999 fails.
            if (Math.Abs(nowUnix - t) > SkewSeconds)
            {
                return "clock skew";
            }
            // Only lengths are checked; the nonce characters are not.
            if (nonce.Length < 16 || nonce.Length > 64 || id.Length > 32)
            {
                return "bad nonce";
            }
            // SigningKey output is 32 bytes, so it clears this 16-byte minimum.
            if (key == null || key.Length < 16)
            {
                return "no key";
            }
            string expected = Sign(key, method, target, t, nonce, body);
            return SameHex(expected, sig) ? "" : "bad signature";
        }

        /// <summary>
        /// Case-insensitive compare that ORs every character difference instead of stopping at the
        /// first mismatch. Only a length mismatch returns early.
        /// </summary>
        public static bool SameHex(string a, string b)
        {
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            int d = 0;
            for (int i = 0; i < a.Length; i++)
            {
                d |= Char.ToLowerInvariant(a[i]) ^ Char.ToLowerInvariant(b[i]);
            }
            return d == 0;
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
            {
                sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static byte[] FromHex(string hex)
        {
            if (hex == null)
            {
                return new byte[0];
            }
            hex = hex.Trim();
            // Integer halving drops an odd trailing character, and a non-hex pair makes Byte.Parse
            // throw.
            byte[] r = new byte[hex.Length / 2];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = Byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture);
            }
            return r;
        }

        public static long UnixNow(DateTime utcNow)
        {
            // The cast truncates fractional seconds toward zero. The subtraction ignores Kind, so
            // the caller must pass a UTC value.
            return (long)(utcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
