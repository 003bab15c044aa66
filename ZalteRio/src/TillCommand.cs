/*
 * Builds, reads and judges signed till block and unblock commands, each a token of three
 * dot-joined parts: a fixed header, four claims and a 64-byte signature. SigningInput and Assemble
 * produce a token. Peek checks its shape without the signature, Verify adds a P-256 ECDSA check
 * against a PEM key, and VerifyFor also ties the token to the device parsed from a request code.
 * IsNewer orders payloads, and Newest, Union and Decide rely on it to pick the latest command,
 * keep a bounded stored set and classify an arriving token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Operator control from the backoffice to the till: block and unblock commands.
    /// Pure layer: signing input, assembly, four-field peek, signature verify,
    /// newest-wins resolution and the bounded union of stored tokens.
    /// The host supplies the bytes (UTF-8) and stores tokens as delivered;
    /// they are verified at apply time against the enforced key.
    /// </summary>
    public static class TillCommand
    {
        public const string Block = "block";
        public const string Unblock = "unblock";
        /// <summary>
        /// Peek compares the decoded first segment to this exact text, so a header with other key
        /// order, spacing or algorithm is refused.
        /// </summary>
        private const string HeaderJson = "{\"alg\":\"ES256\",\"typ\":\"PMC\"}";
        // Bounded memory.
        public const int Keep = 10;

        /// <summary>32 lowercase hex chars from 16 random bytes.</summary>
        public static string NewNonce(byte[] sixteenRandomBytes)
        {
            // Each byte becomes two lowercase hex digits, so 16 bytes give 32 characters. NonceOk
            // accepts 16 to 64 such characters, which is 8 to 32 input bytes.
            StringBuilder sb = new StringBuilder();
            foreach (var b in sixteenRandomBytes)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Header and claims, each base64url, joined by a dot: the text that gets signed.
        /// </summary>
        public static string SigningInput(Payload p)
        {
            // The claims are written in this fixed key order. Verify checks the signature over the
            // encoded segments exactly as they stand in the token and never rebuilds this JSON.
            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"request_code\":");
            JsonText.WriteString(sb, p.RequestCode);
            sb.Append(",\"command\":");
            JsonText.WriteString(sb, p.Command);
            sb.Append(",\"issued_at\":");
            JsonText.WriteString(sb, p.IssuedAt);
            sb.Append(",\"nonce\":");
            JsonText.WriteString(sb, p.Nonce);
            sb.Append('}');
            // The header segment comes first and the claims second, matching seg[0] and seg[1] in
            // Peek and Verify.
            return TrialExtension.B64Url(Encoding.UTF8.GetBytes(HeaderJson)) + "." +
                TrialExtension.B64Url(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        public static string Assemble(string signingInput, byte[] signature)
        {
            // Verify needs this third segment to decode to exactly 64 bytes.
            return signingInput + "." + TrialExtension.B64Url(signature);
        }

        public sealed class Payload
        {
            public string RequestCode = "";
            public string Command = "";
            public string IssuedAt = "";
            public string Nonce = "";

            /// <summary>
            /// This is an exact ordinal compare, so "Block" counts as neither command and Peek
            /// refuses it.
            /// </summary>
            public bool IsBlock { get { return Command == TillCommand.Block; } }

            public DateTime IssuedUtc
            {
                get
                {
                    DateTime d;
                    // AssumeUniversal reads a stamp without an offset as UTC, and
                    // AdjustToUniversal converts one with an offset, so a +02:00 stamp is moved
                    // back two hours.
                    if (!DateTime.TryParse(IssuedAt, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d))
                    {
                        // MinValue marks an unparseable stamp. Peek refuses such payloads, so
                        // every payload it returns has a real issued time.
                        return DateTime.MinValue;
                    }
                    return DateTime.SpecifyKind(d, DateTimeKind.Utc);
                }
            }
        }

        private static bool NonceOk(string n)
        {
            // Only lowercase hex of length 16 to 64 passes. Uppercase hex is refused.
            if (n == null || n.Length < 16 || n.Length > 64)
            {
                return false;
            }
            foreach (var c in n)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Four fields out of the claims, without verifying the signature.
        /// Null when the token is malformed.
        /// </summary>
        public static Payload Peek(string token)
        {
            try
            {
                // The 4096 limit bounds the work on large input. A space anywhere is refused,
                // while the Trim below still strips other surrounding whitespace such as a
                // trailing newline.
                if (String.IsNullOrEmpty(token) || token.Length > 4096 || token.IndexOf(' ') >= 0)
                {
                    return null;
                }
                // Exactly three segments are required, even though only the first two are read
                // here.
                string[] seg = token.Trim().Split('.');
                if (seg.Length != 3 ||
                    Encoding.UTF8.GetString(TrialExtension.FromB64Url(seg[0])) != HeaderJson)
                {
                    return null;
                }
                // Any exception thrown while decoding or parsing lands in the catch below and
                // yields null.
                Dictionary<string, object> c = JsonText.ParseObject(
                    Encoding.UTF8.GetString(TrialExtension.FromB64Url(seg[1])));
                Payload p = new Payload
                {
                    RequestCode = JsonText.Str(c, "request_code"),
                    Command = JsonText.Str(c, "command"),
                    IssuedAt = JsonText.Str(c, "issued_at"),
                    Nonce = JsonText.Str(c, "nonce"),
                };
                // All four claims must pass: a request code ParseRequestCode accepts, one of the
                // two command names, a well-formed nonce and a parseable issued_at.
                return (TrialExtension.ParseRequestCode(p.RequestCode) != null &&
                        (p.Command == Block || p.Command == Unblock) &&
                        NonceOk(p.Nonce) && p.IssuedUtc != DateTime.MinValue)
                    ? p
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Signature plus shape against the given key PEM. Null on anything
        /// wrong. No device check here.
        /// </summary>
        public static Payload Verify(string token, string publicKeyPem)
        {
            try
            {
                // Peek runs first, so a malformed token is refused before any key work.
                Payload c = Peek(token);
                if (c == null)
                {
                    return null;
                }
                // Splitting the trimmed token again gives the same segments Peek saw.
                string[] seg = token.Trim().Split('.');
                byte[] spki = TrialExtension.SpkiFromPem(publicKeyPem);
                if (spki == null)
                {
                    return null;
                }
                byte[] sig = TrialExtension.FromB64Url(seg[2]);
                // ECDsa.VerifyData expects by default the raw r and s of P-256, 32 bytes each,
                // concatenated.
                if (sig.Length != 64)
                {
                    return null;
                }
                // The uncompressed P-256 point is the last 65 bytes of the SPKI.
                int off = spki.Length - 65;
                // off + 1 skips the point-format byte, and X and Y follow at 32 bytes each. An
                // SPKI shorter than 65 bytes makes Array.Copy throw, which returns null.
                byte[] x = new byte[32], y = new byte[32];
                Array.Copy(spki, off + 1, x, 0, 32);
                Array.Copy(spki, off + 33, y, 0, 32);
                ECParameters ep = default(ECParameters);
                ep.Curve = ECCurve.NamedCurves.nistP256;
                ep.Q = new ECPoint { X = x, Y = y };
                using (ECDsa e = ECDsa.Create(ep))
                {
                    // The signed text is the first two segments as they appear in the token.
                    // Base64url text is ASCII, so ASCII encoding is exact.
                    if (!e.VerifyData(
                            Encoding.ASCII.GetBytes(seg[0] + "." + seg[1]),
                            sig, HashAlgorithmName.SHA256))
                    {
                        return null;
                    }
                }
                return c;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Verify against the enforced key and this device. Null on no match.</summary>
        public static Payload VerifyFor(string token, string requestCode)
        {
            Payload p = Verify(token, TrialExtension.PublicKeyPem);
            if (p == null)
            {
                return null;
            }
            // Both request codes must parse to the same device. A failed parse on either side
            // refuses the token.
            string device = TrialExtension.ParseRequestCode(requestCode);
            return (device != null && TrialExtension.ParseRequestCode(p.RequestCode) == device) ? p : null;
        }

        /// <summary>
        /// Newest wins by issued_at; ties prefer block; then nonce order.
        /// </summary>
        public static bool IsNewer(Payload a, Payload b)
        {
            // Any payload is newer than null, and null is never newer. Equal times prefer block,
            // so a block and an unblock issued together resolve to blocked. Ordinal nonce order
            // breaks the remaining ties.
            if (b == null)
            {
                return a != null;
            }
            if (a == null)
            {
                return false;
            }
            if (a.IssuedUtc != b.IssuedUtc)
            {
                return a.IssuedUtc > b.IssuedUtc;
            }
            if (a.IsBlock != b.IsBlock)
            {
                return a.IsBlock;
            }
            return String.CompareOrdinal(a.Nonce, b.Nonce) > 0;
        }

        /// <summary>Newest payload among the stored tokens for this device (null if none verify).</summary>
        public static Payload Newest(IEnumerable<string> tokens, string requestCode)
        {
            Payload best = null;
            if (tokens == null)
            {
                return null;
            }
            // Tokens that fail verification or belong to another device are skipped without
            // stopping the loop.
            foreach (string t in tokens)
            {
                Payload p = VerifyFor(t, requestCode);
                if (p != null && IsNewer(p, best))
                {
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Merge two token lists: keep the ten newest distinct, in order.
        /// </summary>
        public static List<string> Union(IEnumerable<string> a, IEnumerable<string> b)
        {
            // nonce -> token, first wins
            Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.Ordinal);
            // Tokens are checked for shape only here. List a is read before b, so on a shared
            // nonce a's token is kept.
            Dictionary<string, Payload> pay = new Dictionary<string, Payload>(StringComparer.Ordinal);
            foreach (IEnumerable<string> list in new[] { a, b })
            {
                if (list == null)
                {
                    continue;
                }
                foreach (string t in list)
                {
                    // The trimmed text is what gets stored and returned, not the raw input.
                    string tok = (t ?? "").Trim();
                    Payload p = Peek(tok);
                    if (p == null || seen.ContainsKey(p.Nonce))
                    {
                        continue;
                    }
                    seen[p.Nonce] = tok;
                    pay[p.Nonce] = p;
                }
            }
            // The comparer sorts ascending by IsNewer, putting the newest at the end.
            List<string> ordered = new List<string>(seen.Keys);
            // oldest → newest, so new commands are always kept.
            ordered.Sort((x, y) => IsNewer(pay[x], pay[y]) ? 1 : (IsNewer(pay[y], pay[x]) ? -1 : 0));
            // With Keep 10 and 13 distinct nonces, the three oldest at the front are dropped.
            if (ordered.Count > Keep)
            {
                ordered.RemoveRange(0, ordered.Count - Keep);
            }
            List<string> result = new List<string>();
            foreach (string n in ordered)
            {
                result.Add(seen[n]);
            }
            return result;
        }

        /// <summary>
        /// Applied: the arriving token wins. Already: its nonce is stored. Stale: a stored command
        /// is newer. Refused: verification or device check failed.
        /// </summary>
        public enum Outcome { Applied, Already, Stale, Refused }

        /// <summary>
        /// What the till should do with an arriving token, given what it has.
        /// </summary>
        public static Outcome Decide(IEnumerable<string> stored, string token, string requestCode, out Payload p)
        {
            // Every stored token is verified again for this device, so tokens stored as delivered
            // count only once they verify.
            p = VerifyFor(token, requestCode);
            if (p == null)
            {
                return Outcome.Refused;
            }
            Payload newestStored = null;
            if (stored != null)
            {
                foreach (string t in stored)
                {
                    Payload s = VerifyFor(t, requestCode);
                    if (s == null)
                    {
                        continue;
                    }
                    // A matching nonce returns Already at once, before any newer comparison.
                    if (s.Nonce == p.Nonce)
                    {
                        return Outcome.Already;
                    }
                    if (IsNewer(s, newestStored))
                    {
                        newestStored = s;
                    }
                }
            }
            // If a stored block and an arriving unblock share the same issued time, the result is
            // Stale, because the tie prefers block.
            return (newestStored == null || IsNewer(p, newestStored)) ? Outcome.Applied : Outcome.Stale;
        }
    }
}
