using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    // ------------------------------------------------------------------
    // Offline trial extensions
    // ------------------------------------------------------------------
    // An install may add trial days from a signed token read off the phone,
    // with no connection needed. Tokens are ES256 (P-256) signatures over a
    // small JSON payload bound to the device's request code.
    // ------------------------------------------------------------------
    public static class TrialExtension
    {
        // Server path used to activate an extension.
        public const string Endpoint = "/v1/desktop/trial-extension/activate";

        // Largest extension offered, in days.
        public const int MaxDays = 30;

        // Days a code stays valid for activation.
        public const int ActivateWithinDays = 7;

        // Largest number of days a single token may carry.
        public const int TokenMaxDays = 366;

        // Crockford base32: A-Z minus I, L, O, U, plus 0-9.
        private const string Base32 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// True when the public key to verify with is a well-formed P-256 key.
        /// </summary>
        public static bool Configured { get { return SpkiFromPem(PublicKeyPem) != null; } }

        /// <summary>Base address of the server API.</summary>
        public static string ApiBase { get { return BrandPack.ApiUrl; } }

        // When set, used instead of the brand pack's key. Null in shipped builds.
        internal static string PublicKeyOverride = null;

        /// <summary>The public key to verify with: the override if set, else
        /// the brand pack's extension key.</summary>
        public static string PublicKeyPem
        {
            // The override takes precedence whenever it is non-null, even if the PEM it holds is
            // malformed. Configured then reports false.
            get { return PublicKeyOverride ?? BrandPack.ExtensionPublicKeyPem; }
        }

        public static readonly int[] PresetDays = { 3, 7, 14 };

        // Production extension public key (P-256).
        public const string ProductionPublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwUPy1jG/ROas6SkxK+Nmd2PJCYu8\n" +
            "H8XMnpO/wA5R7k5Bn6LfU/vSwzg8rz/gj3H0IcBngqyw5PymRa1Uu30sWA==\n" +
            "-----END PUBLIC KEY-----\n";

        // ------------------------------------------------------------------
        // NORMALISATION
        //   Uppercase ASCII; fold I and L into 1, O into 0 (the characters
        //   people misread aloud); keep base32 characters only.
        // ------------------------------------------------------------------
        public static string Normalize(string s)
        {
            if (s == null) return "";
            var b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Non-ASCII is dropped before ToUpperInvariant so that no Unicode letter can fold
                // into an ASCII one.
                if (ch >= 128) continue;
                char u = char.ToUpperInvariant(ch);
                // The fold happens after uppercasing, so 'i', 'l' and 'o' are caught as well. None
                // of I, L or O is in Base32, so without this they would be dropped.
                if (u == 'I' || u == 'L') u = '1';
                else if (u == 'O') u = '0';
                if (Base32.IndexOf(u) >= 0) b.Append(u);
            }
            return b.ToString();
        }

        public static string ParseRequestCode(string input)
        {
            string n = Normalize(input);
            string prefix = LicenseKeys.PrefixOf(n);
            // A request code is a known prefix followed by exactly 12 body characters. Anything
            // else gives null.
            if (prefix.Length == 0 || n.Length != prefix.Length + 12) return null;
            return n;
        }

        public static string FormatRequestCode(string normalized)
        {
            string n = ParseRequestCode(normalized);
            // Input that cannot be parsed is returned as given, or as "" when null, so display
            // never throws.
            if (n == null) return normalized ?? "";
            string prefix = LicenseKeys.PrefixOf(n);
            string body = n.Substring(prefix.Length);
            return prefix + "-" + body.Substring(0, 4) + "-" + body.Substring(4, 4) + "-" + body.Substring(8, 4);
        }

        public static string ParseCode(string input)
        {
            string n = Normalize(input);
            // Tolerate the "EXT" prefix being typed along with the body.
            if (n.Length == 11 && n.StartsWith("EXT", StringComparison.Ordinal)) n = n.Substring(3);
            return n.Length == 8 ? n : null;
        }

        public static string FormatCode(string body)
        {
            // The body must hold at least 8 characters, or Substring throws.
            return "EXT-" + body.Substring(0, 4) + "-" + body.Substring(4, 4);
        }

        public static string NewCodeBody(byte[] fiveRandomBytes)
        {
            // 5 bytes are 40 bits, which is exactly 8 base32 characters of 5 bits each.
            return LicenseKeys.Encode(fiveRandomBytes, 8);
        }

        // ------------------------------------------------------------------
        // Token shape: header.payload.signature. A P-256 signature is
        // 64 bytes = 86 base64url characters.
        // ------------------------------------------------------------------
        private static readonly string HeaderB64 =
            B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\",\"typ\":\"PMX\"}"));
        private const int SignatureChars = 86; // 64 bytes, base64url, unpadded

        public static bool LooksLikeToken(string input)
        {
            string t = TokenChars(input);
            if (t.Length == 0) return false;
            // A token whose header appears anywhere in the pasted text counts, even with
            // surrounding noise.
            if (t.IndexOf(HeaderB64, StringComparison.Ordinal) >= 0) return true;
            // No header: accept anything long enough that holds two dots.
            int dot = t.IndexOf('.');
            return t.Length >= RequestCodeLengthMinimum
                && dot >= 0
                && t.IndexOf('.', dot + 1) > dot;
        }

        /// <summary>
        /// Shortest headerless input that is taken for a token.
        /// </summary>
        const int RequestCodeLengthMinimum = 40;

        /// <summary>
        /// Pull a token out of messy paste: from the header through the
        /// payload's dot and at most 86 signature characters, or null if no
        /// header is there. No look-alike folding is done, since it would
        /// change the signature.
        /// </summary>
        public static string CleanToken(string input)
        {
            string t = TokenChars(input);
            int start = t.IndexOf(HeaderB64, StringComparison.Ordinal);
            if (start < 0) return null;
            // The header must be followed by the payload's dot.
            int p = start + HeaderB64.Length;
            // The header must be followed at once by the dot that starts the payload.
            if (p >= t.Length || t[p] != '.') return null;
            int dot = t.IndexOf('.', p + 1);
            if (dot < 0) return null;
            // End where the signature ends.
            int end = Math.Min(t.Length, dot + 1 + SignatureChars);
            return t.Substring(start, end - start);
        }

        /// <summary>
        /// Keeps base64url characters and dots, in order; dash look-alikes
        /// become '-'.
        /// </summary>
        static string TokenChars(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            var b = new StringBuilder(input.Length);
            foreach (char ch in input)
            {
                // U+2010 to U+2015 are hyphen and dash forms that word processors substitute. '-'
                // is a base64url character, so these are mapped back.
                if (ch >= '\u2010' && ch <= '\u2015') { b.Append('-'); continue; } // dash forms
                if ('0' <= ch && ch <= '9' ||
                    'A' <= ch && ch <= 'Z' ||
                    'a' <= ch && ch <= 'z' ||
                    ch == '.' || ch == '-' ||
                    ch == '_')
                    b.Append(ch);
            }
            return b.ToString();
        }

        /// <summary>
        /// The signing input: base64url of the header, a dot, base64url of
        /// the payload's JSON.
        /// </summary>
        public static string SigningInput(Payload p)
        {
            var j = new StringBuilder("{");
            j.Append("\"request_code\":"); JsonText.WriteString(j, p.RequestCode);
            j.Append(",\"extension_id\":"); JsonText.WriteString(j, p.ExtensionId);
            j.Append(",\"days\":").Append(p.Days.ToString(CultureInfo.InvariantCulture));
            j.Append(",\"issued_at\":"); JsonText.WriteString(j, p.IssuedAt);
            j.Append(",\"activate_by\":"); JsonText.WriteString(j, p.ActivateBy);
            j.Append('}');
            // HeaderJson must stay byte-identical to the text HeaderB64 was built from.
            // LooksLikeToken and CleanToken search for that encoded form.
            return B64Url(Encoding.UTF8.GetBytes(HeaderJson))
                 + "." + B64Url(Encoding.UTF8.GetBytes(j.ToString()));
        }

        const string HeaderJson = "{\"alg\":\"ES256\",\"typ\":\"PMX\"}";

        /// <summary>
        /// Join the signing input and the signature into a token.
        /// </summary>
        public static string Assemble(string signingInput, byte[] signature)
        {
            return signingInput + "." + B64Url(signature);
        }

        public sealed class Payload
        {
            public string RequestCode = "";   // normalised
            public string ExtensionId = "";
            public int Days;
            public string IssuedAt = "";      // UTC
            public string ActivateBy = "";    // yyyy-MM-dd

            // DateTime.MinValue when the text is not a date.
            public DateTime IssuedUtc
            {
                get
                {
                    DateTime d;
                    return DateTime.TryParse(IssuedAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)
                        ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : DateTime.MinValue;
                }
            }

            // End of the activation day (midnight after it), or DateTime.MinValue.
            public DateTime ActivateByEndUtc
            {
                get
                {
                    DateTime d;
                    return DateTime.TryParseExact(ActivateBy, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)
                        ? DateTime.SpecifyKind(d.Date.AddDays(1), DateTimeKind.Utc) : DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Check a token's header and ES256 signature against the given key
        /// and read its payload. Null if anything is wrong.
        /// </summary>
        public static Payload Verify(string token, string publicKeyPem)
        {
            try
            {
                // The length cap bounds the work done on pasted input before any decoding.
                if (string.IsNullOrEmpty(token) || token.Length > 4096) return null;
                string[] seg = token.Trim().Split(new[] { '.' });
                if (seg.Length != 3) return null;
                // The header must decode to exactly HeaderJson. This pins alg to ES256 whatever
                // the token claims.
                if (Encoding.UTF8.GetString(FromB64Url(seg[0])) != HeaderJson) return null;
                byte[] spki = SpkiFromPem(publicKeyPem);
                if (spki == null) return null;
                byte[] signature = FromB64Url(seg[2]);
                // ES256 signatures are raw r||s, 32 bytes each, not DER. VerifyData on ECDsa
                // expects this IEEE P1363 form.
                if (signature.Length != 64) return null;
                var x = new byte[32];
                var y = new byte[32];
                // After the SPKI prefix comes the 0x04 uncompressed-point marker, then X (32
                // bytes) and Y (32 bytes). SpkiFromPem has already checked this layout.
                Array.Copy(spki, SpkiPrefix.Length + 1, x, 0, 32);
                Array.Copy(spki, SpkiPrefix.Length + 33, y, 0, 32);
                var key = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = x, Y = y }
                };
                bool valid;
                using (ECDsa ecdsa = ECDsa.Create(key))
                {
                    // The signed bytes are the header and payload segments exactly as received,
                    // not a re-encoding. SigningInput must produce the same text on the signing
                    // side.
                    valid = ecdsa.VerifyData(Encoding.ASCII.GetBytes(seg[0] + "." + seg[1]), signature, HashAlgorithmName.SHA256);
                }
                if (!valid) return null;
                var j = JsonText.ParseObject(Encoding.UTF8.GetString(FromB64Url(seg[1])));
                var p = new Payload
                {
                    RequestCode = JsonText.Str(j, "request_code"),
                    ExtensionId = JsonText.Str(j, "extension_id"),
                    Days = JsonText.Int(j, "days", 0),
                    IssuedAt = JsonText.Str(j, "issued_at"),
                    ActivateBy = JsonText.Str(j, "activate_by")
                };
                // The payload is read only after the signature checks out. Even so, every field is
                // range-checked, and any failure rejects the whole token.
                if (ParseRequestCode(p.RequestCode) == null
                    || p.ExtensionId.Length == 0
                    || p.ExtensionId.IndexOf('~') >= 0
                    || p.Days < 1 || p.Days > TokenMaxDays
                    || p.IssuedUtc == DateTime.MinValue
                    || p.ActivateByEndUtc == DateTime.MinValue)
                    return null;
                return p;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Verify and require the token to be issued for this request code.
        /// </summary>
        public static Payload VerifyFor(string token, string requestCode)
        {
            Payload p = Verify(token, PublicKeyPem);
            if (p == null) return null;
            // Both sides pass through ParseRequestCode so that formatting and look-alike
            // characters compare equal.
            string want = ParseRequestCode(requestCode);
            if (want == null) return null;
            return ParseRequestCode(p.RequestCode) == want ? p : null;
        }

        /// <summary>
        /// One applied extension as it is stored: the token, a tilde, and the
        /// ticks of the local time it was applied.
        /// </summary>
        public static string Record(string token, DateTime appliedLocal)
        {
            // The stored applied time is local and carries no zone. ExtendedEnd compares it with
            // values passed through toLocal.
            return (token ?? "").Trim() + "~" + appliedLocal.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Split a stored record. Returns false if there is no tilde
        /// or the clock is not a valid tick count.</summary>
        public static bool ParseRecord(string record, out string token, out DateTime applied)
        {
            token = ""; applied = DateTime.MinValue;
            string r = (record ?? "").Trim();
            // LastIndexOf: a token holds no tilde, so the last one is the separator.
            int sep = r.LastIndexOf('~');
            // A sep of zero means the token before the tilde is empty, which is also rejected.
            if (sep <= 0) return false;
            long ticks;
            if (!long.TryParse(r.Substring(sep + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                || ticks <= 0 || ticks >= DateTime.MaxValue.Ticks)
                return false;
            token = r.Substring(0, sep);
            applied = new DateTime(ticks);
            return token.Length > 0;
        }

        /// <summary>The extension id a stored record or a bare token carries,
        /// WITHOUT verifying the signature.</summary>
        public static string IdOf(string recordOrToken)
        {
            try
            {
                string token = recordOrToken ?? "";
                string bare; DateTime at;
                if (ParseRecord(token, out bare, out at)) token = bare;
                string[] seg = token.Trim().Split(new[] { '.' });
                if (seg.Length != 3) return "";
                var j = JsonText.ParseObject(Encoding.UTF8.GetString(FromB64Url(seg[1])));
                return JsonText.Str(j, "extension_id");
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Union of two ledgers: one record per extension id, keeping the
        /// EARLIER applied time when both carry the same one. Sorted by
        /// applied time, then id, and capped at 20 records.
        /// </summary>
        public static List<string> Union(IEnumerable<string> a, IEnumerable<string> b)
        {
            var bare = new Dictionary<string, string>(StringComparer.Ordinal); // id -> token
            var when = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (IEnumerable<string> list in new[] { a, b })
            {
                if (list == null) continue;
                foreach (string r in list)
                {
                    string token; DateTime at;
                    if (!ParseRecord(r, out token, out at)) continue;
                    // Records with a space or over 4096 characters are skipped. Verify would
                    // reject anything over 4096 characters anyway.
                    if (token.IndexOf(' ') >= 0 || token.Length > 4096) continue;
                    string id = IdOf(token);
                    if (id.Length == 0) continue;
                    DateTime seen;
                    // When an id appears more than once, the earlier applied time wins. An equal
                    // time keeps the first record seen, with list a read before list b.
                    if (when.TryGetValue(id, out seen) && seen <= at) continue; // keep the earlier time
                    when[id] = at;
                    bare[id] = token;
                }
            }
            var ids = new List<string>(when.Keys);
            // Ties in applied time are broken by ordinal id order, so the result does not depend
            // on dictionary order.
            ids.Sort((x, y) => when[x] != when[y] ? when[x].CompareTo(when[y]) : string.CompareOrdinal(x, y));
            var out_ = new List<string>();
            foreach (string id in ids)
            {
                // Only the first 20 in applied-time order are kept, so the newest extensions are
                // the ones dropped.
                if (out_.Count >= 20) break;
                out_.Add(Record(bare[id], when[id]));
            }
            return out_;
        }

        /// <summary>
        /// How far the trial reaches once every stored extension valid for
        /// this request code is added to the install's own end.
        /// </summary>
        public static DateTime ExtendedEnd(IEnumerable<string> records, string requestCode, DateTime ownEnd,
            Func<DateTime, DateTime> toLocal)
        {
            DateTime end = ownEnd;
            if (records == null) return end;
            // Going through Union drops duplicate extension ids and orders the records by applied
            // time, which the stacking below relies on. It also caps them at 20, so records past
            // that limit never extend the trial.
            foreach (string r in Union(records, null))
            {
                string token; DateTime appliedAt;
                if (!ParseRecord(r, out token, out appliedAt)) continue;
                Payload p = VerifyFor(token, requestCode);
                if (p == null) continue;
                // The issue time and window end are converted to local time so they compare with
                // the local applied time stored in the record.
                DateTime issued = toLocal(p.IssuedUtc);
                DateTime activateBy = toLocal(p.ActivateByEndUtc);

                // Count from no earlier than the issue time and no later
                // than the end of the activation window.
                if (appliedAt < issued) appliedAt = issued;
                // The clamp applies only when the window ends at or after the issue time; a window
                // that ends before issue would otherwise drag the start below the issue floor set
                // just above.
                if (appliedAt > activateBy && activateBy >= issued) appliedAt = activateBy;
                // Extensions stack. Each one runs from the later of the current end and its own
                // applied time, so days are never counted twice. With an end of 10 March and a
                // 7-day record applied on 12 March, the end becomes 19 March.
                end = (appliedAt > end ? appliedAt : end).AddDays(p.Days);
            }
            return end;
        }

        /// <summary>
        /// The SPKI DER of a PEM public key if it is an uncompressed P-256
        /// key, else null.
        /// </summary>
        public static byte[] SpkiFromPem(string pem)
        {
            try
            {
                if (string.IsNullOrEmpty(pem) || pem.IndexOf("BEGIN PUBLIC KEY", StringComparison.Ordinal) < 0) return null;
                var body = new StringBuilder();
                // Escaped "\n" sequences are accepted, as found in keys pasted from JSON or config
                // text.
                foreach (string line in pem.Replace("\\n", "\n").Replace("\r", "").Split('\n'))
                {
                    string l = line.Trim();
                    if (l.Length == 0 || l.StartsWith("-----", StringComparison.Ordinal)) continue;
                    body.Append(l);
                }
                byte[] der = Convert.FromBase64String(body.ToString());
                // The DER must be exactly the 26-byte prefix plus a 65-byte point (0x04, X, Y), 91
                // bytes in all.
                if (der.Length != SpkiPrefix.Length + 65) return null;
                for (int i = 0; i < SpkiPrefix.Length; i++) if (der[i] != SpkiPrefix[i]) return null;
                if (der[SpkiPrefix.Length] != 0x04) return null;
                return der;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Abbreviated hex SHA-256 of the SPKI: the first 8 bytes.</summary>
        public static string KeyFingerprint(byte[] spki)
        {
            if (spki == null) return "";
            using (SHA256 h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(spki);
                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(d[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString(); // 16 hex chars
            }
        }

        public static string B64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Decode unpadded base64url.</summary>
        public static byte[] FromB64Url(string s)
        {
            string t = (s ?? "").Replace('-', '+').Replace('_', '/');
            // Unpadded base64url drops the '=' padding. A length of 2 mod 4 needs "==" and a
            // length of 3 mod 4 needs "=".
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
                case 0: break;
                default: throw new FormatException("base64url");  // length 1 mod 4: never a byte count
            }
            return Convert.FromBase64String(t);
        }

        static byte[] FromHex(string h)
        {
            var b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }
        // ASN.1 SubjectPublicKeyInfo header for an uncompressed P-256 point.
        static readonly byte[] SpkiPrefix = FromHex("3059301306072a8648ce3d020106082a8648ce3d030107034200");
    }
}
