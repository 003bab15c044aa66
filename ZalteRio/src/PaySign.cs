/*
 * Hashes UTF-8 text into lowercase hex with SHA-256 or keyed HMAC-SHA256, compares two such
 * strings, and looks up a header by name ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>For the gateways that sign: hex HMAC-SHA256, SHA-256, and a comparison that does not stop at the first difference.</summary>
    public static class PaySign
    {
        public static string HmacSha256Hex(string secret, string text)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? ""))) { return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))); }
        }

        public static string Sha256Hex(string text)
        {
            using (var h = SHA256.Create()) { return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))); }
        }

        /// <summary>
        /// "x2" gives two lowercase hex digits per byte, so a 32-byte hash becomes 64 characters.
        /// </summary>
        private static string Hex(byte[] b) { var s = new StringBuilder(b.Length * 2); foreach (var x in b) { s.Append(x.ToString("x2")); } return s.ToString(); }

        public static bool SameText(string a, string b)
        {
            var x = (a ?? "").Trim().ToLowerInvariant(); var y = (b ?? "").Trim().ToLowerInvariant();
            // d starts as the length difference and each XOR is ORed in, so any mismatch leaves it
            // nonzero; the loop still walks the whole shorter string, and two blank values never
            // match.
            var d = x.Length ^ y.Length;
            for (var i = 0; i < x.Length && i < y.Length; i++) { d |= x[i] ^ y[i]; }
            return d == 0 && x.Length > 0;
        }

        public static string Header(IDictionary<string, string> headers, string name)
        {
            if (headers == null) { return ""; }
            // A linear scan ignores the dictionary's own comparer, so the lookup ignores case for
            // any dictionary; the first match wins.
            foreach (var kv in headers) { if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { return kv.Value ?? ""; } }
            return "";
        }
    }
}
