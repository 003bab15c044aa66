using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio.Devices
{
    /// <summary>
    /// HTTP Digest authentication (RFC 2617, qop=auth, MD5) for the Hikvision face
    /// terminals.
    ///
    /// The challenge comes from the terminal's own WWW-Authenticate header (it names
    /// the realm and keeps the nonce rolling), so this never guesses at a realm; the
    /// nonce count restarts at 1 for every nonce.  No rand(): the cnonce is 8 bytes
    /// of crypto randomness.
    /// </summary>
    public static class HttpDigest
    {
        /// <summary>The challenge a terminal sends with its 401 answer.</summary>
        public sealed class Challenge
        {
            public string Realm = "";
            public string Nonce = "";
            public string Opaque = "";
            public string Qop = "";       // the token list the terminal offers, e.g. auth
            public string Algorithm = "MD5";
            public bool Stale;
        }

        /// <summary>The challenge in a WWW-Authenticate header; null when it is not a digest one or names no nonce.</summary>
        public static Challenge Parse(string wwwAuthenticate)
        {
            // The scheme name is compared without regard to case, but it must be followed by a
            // single space.
            string s = (wwwAuthenticate ?? "").Trim();
            const string SCHEME = "Digest ";
            if (!s.StartsWith(SCHEME, StringComparison.OrdinalIgnoreCase)) return null;

            var kv = new Challenge();
            foreach (var p in Pairs(s.Substring(SCHEME.Length)))
            {
                switch (p.Key.ToLowerInvariant())
                {
                    case "realm": kv.Realm = p.Value; break;
                    case "nonce": kv.Nonce = p.Value; break;
                    case "opaque": kv.Opaque = p.Value; break;
                    case "qop": kv.Qop = p.Value; break;
                    case "algorithm": kv.Algorithm = p.Value; break;
                    // Only a value of true, in any case, sets Stale; anything else, including a
                    // missing stale, counts as false.
                    case "stale": kv.Stale = p.Value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                }
            }
            // A challenge without a nonce cannot be answered, so it is treated the same as no
            // challenge.
            return kv.Nonce.Length > 0 ? kv : null;
        }

        /// <summary>key=value pairs, quotes optional, commas allowed inside quotes.</summary>
        public static List<KeyValuePair<string, string>> Pairs(string s)
        {
            var acc = new List<KeyValuePair<string, string>>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                while (i < n && (s[i] == ' ' || s[i] == ',')) i++;
                int eq = s.IndexOf('=', i);
                // Text with no further '=' ends parsing, and the rest of the header is ignored.
                if (eq < 0) break;
                string name = s.Substring(i, eq - i).Trim();
                i = eq + 1;
                string value;
                if (i < n && s[i] == '"')
                {
                    int close = s.IndexOf('"', i + 1);
                    // An unclosed quote runs the value to the end of the string.
                    if (close < 0) close = n;
                    value = s.Substring(i + 1, close - i - 1);
                    // Skips the closing quote; anything between it and the next comma is left to
                    // be read as part of the next name.
                    i = close + 1;
                }
                else
                {
                    int end = s.IndexOf(',', i);
                    if (end < 0) end = n;
                    value = s.Substring(i, end - i).Trim();
                    i = end;
                }
                acc.Add(new KeyValuePair<string, string>(name, value));
            }
            return acc;
        }

        public static string Md5Hex(string s)
        {
            using (var md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// RFC 2617 response figure.  With qop=auth the nonce count and cnonce join
        /// the hash; without qop the classical form is used.
        /// </summary>
        public static string Response(string user, string password, string realm, string method,
                                      string uri, string nonce, string nc, string cnonce, string qop)
        {
            string ha1 = Md5Hex(user + ":" + realm + ":" + password);
            // The method is upper-cased on both sides, so "get" and "GET" hash the same.
            string ha2 = Md5Hex(method.ToUpperInvariant() + ":" + uri);
            // An empty qop gives the classic form, where nc and cnonce play no part in the hash.
            if (qop.Length == 0) return Md5Hex(ha1 + ":" + nonce + ":" + ha2);
            return Md5Hex(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2);
        }

        /// <summary>The Authorization header for one request.</summary>
        public static string Authorization(Challenge c, string user, string password, string method,
                                           string uri, int nonceCount, string cnonce)
        {
            // qop may be a list ("auth,auth-int"); only auth is spoken here.
            string qop = c.Qop.Length == 0 ? "" : (c.Qop.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0 ? "auth" : "");
            // nc is written as 8 lower-case hex digits: a count of 10 is sent as 0000000a.
            string nc = nonceCount.ToString("x8", CultureInfo.InvariantCulture);
            string resp = Response(user, password, c.Realm, method, uri, c.Nonce, nc, cnonce, qop);

            var sb = new StringBuilder("Digest ");
            sb.Append("username=\"").Append(user).Append("\", realm=\"").Append(c.Realm)
              .Append("\", nonce=\"").Append(c.Nonce).Append("\", uri=\"").Append(uri)
              .Append("\", response=\"").Append(resp).Append('"');
            if (qop.Length > 0)
                sb.Append(", qop=").Append(qop).Append(", nc=").Append(nc).Append(", cnonce=\"").Append(cnonce).Append('"');
            if (c.Opaque.Length > 0) sb.Append(", opaque=\"").Append(c.Opaque).Append('"');
            // Algorithm is echoed as the challenge named it, but the hash is always MD5.
            if (c.Algorithm.Length > 0) sb.Append(", algorithm=").Append(c.Algorithm);
            return sb.ToString();
        }

        /// <summary>
        /// Server side (the simulators): does `authorization` answer this request for
        /// these credentials against the nonce currently handed out?
        /// </summary>
        public static bool Verify(string authorization, string user, string password,
                                  string method, string expectedNonce)
        {
            string s = (authorization ?? "").Trim();
            if (!s.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Pairs(s.Substring(7)))
                map[p.Key] = p.Value;
            string name;
            // The user name is compared exactly, including case.
            if (!map.TryGetValue("username", out name) || name != user) return false;

            string realm, nonce, uri, resp, qop, nc, cnonce;
            map.TryGetValue("realm", out realm);
            map.TryGetValue("nonce", out nonce);
            map.TryGetValue("uri", out uri);
            map.TryGetValue("response", out resp);
            map.TryGetValue("qop", out qop);
            map.TryGetValue("nc", out nc);
            map.TryGetValue("cnonce", out cnonce);

            if (nonce != expectedNonce || string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(resp))
                return false;
            // The response is compared without regard to hex case; missing qop, nc or cnonce count
            // as empty, falling back to the classic form.
            return string.Equals(Response(user, password, realm ?? "", method, uri, nonce, nc ?? "", cnonce ?? "", qop ?? ""),
                                 resp, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>16 random bytes as hex; the nonce side of HTTP Digest requires it.</summary>
        public static string NewNonce()
        {
            var b = new byte[16];
            // Hex of 16 random bytes gives 32 characters, and HikPull takes the first 16 of them
            // as its cnonce.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var sb = new StringBuilder();
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
