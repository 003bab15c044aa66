using System;
using System.Collections.Generic;
namespace ZalteRio
{
    // Order status vocabulary and the rules built on it: status transitions, which orders a board
    // still shows, how ticket numbers and customer names are displayed, and the channel of an order.
    public static class OrderBoard
    {
        public const string Preparing = "P";
        public const string Ready = "R";
        public const string Collected = "C";
        public const string Voided = "X";

        // Channels an order can belong to.
        public const string Counter = "counter";
        public const string Kiosk = "kiosk";
        public const string Table = "table";
        public const string Delivery = "delivery";
        public const string Online = "online";

        public const int DefaultReadyMinutes = 5;
        public const int PreparingMaxMinutes = 120;
        public const int LateSyncMaxMinutes = 120;

        /// <summary>The next status from the current one. A voided order stays voided, a void event
        /// always voids, and a collected order stays collected. Events: "ready" | "collected" |
        /// "preparing" | "void"; any other event keeps the current status (Preparing when none).</summary>
        public static string Next(string current, string ev)
        {
            // Voided is checked before the event so even a "void" or "ready" on a voided order
            // changes nothing; void is checked before Collected so a collected order can still be
            // voided.
            if (current == Voided) return Voided;
            if (ev == "void") return Voided;
            if (current == Collected) return Collected;
            switch (ev)
            {
                case "ready": return Ready;
                case "collected": return Collected;
                case "preparing": return Preparing;
                default: return string.IsNullOrEmpty(current) ? Preparing : current;
            }
        }

        /// <summary>Which orders the board still shows: preparing = until 120 minutes after firing
        /// (always when no firing time is known); ready = until readyMinutes (at least 1) after it
        /// was marked ready; anything else = never.</summary>
        public static bool Visible(string status, DateTime atUtc, DateTime readyAtUtc, DateTime nowUtc, int readyMinutes)
        {
            // A preparing order with no firing time (MinValue) is kept on the board indefinitely
            // rather than dropped.
            if (status == Preparing) return atUtc == DateTime.MinValue || (nowUtc - atUtc).TotalMinutes < 120.0;
            // A ready order with no ready time is never shown; readyMinutes of zero or less is
            // raised to 1.
            if (status == Ready) return readyAtUtc != DateTime.MinValue && (nowUtc - readyAtUtc).TotalMinutes < Math.Max(1, readyMinutes);
            return false;
        }

        /// <summary>Ticket number as shown. The text after the last dash must be all digits, else the
        /// trimmed input is returned unchanged. "short" = the last 3 digits only; otherwise the prefix
        /// up to and including the last dash followed by the digits with leading zeros cut.</summary>
        public static string Shown(string printed, string mode)
        {
            string value = (printed ?? "").Trim();
            if (value.Length == 0) return "";
            int dash = value.LastIndexOf('-');
            // lead keeps the dash itself, e.g. "A-0042" gives lead "A-" and digits "0042", shown
            // as "A-42", or "042" in short mode.
            string lead = dash >= 0 ? value.Substring(0, dash + 1) : "";
            string digits = dash >= 0 ? value.Substring(dash + 1) : value;
            bool all = digits.Length > 0;
            foreach (char c in digits) if (c < '0' || c > '9') { all = false; break; }
            if (!all) return value;
            if (mode == "short") return digits.Length > 3 ? digits.Substring(digits.Length - 3) : digits;
            string core = digits.TrimStart('0');
            // An all-zero number such as "000" is shown as "0" rather than an empty string.
            return lead + (core.Length == 0 ? "0" : core);
        }

        /// <summary>The customer's display first name. Any digit, '@' or '+' in the entry yields "".
        /// First word (cut at space, tab, comma, dot, slash or dash), letters (Unicode letters + marks)
        /// only; fewer than 2 kept yields "", more than 12 is cut to 12.</summary>
        public static string FirstName(string name) {
            string raw = (name ?? "").Trim();
            if (raw.Length == 0) return "";
            foreach (char c in raw) if (char.IsDigit(c) || c == '@' || c == '+') return "";
            int cut = raw.IndexOfAny(new char[] { ' ', '\t', ',', '.', '/', '-' });
            // A cut at index 0 (entry starting with a separator) keeps the whole entry instead of
            // an empty first word.
            string first = cut > 0 ? raw.Substring(0, cut) : raw;
            var sb = new System.Text.StringBuilder();
            foreach (char c in first)
            {
                if (char.IsLetter(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark
                    || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpacingCombiningMark)
                    sb.Append(c);
            }
            string f = sb.ToString();
            return f.Length < 2 ? "" : (f.Length > 12 ? f.Substring(0, 12) : f);
        }

        /// <summary>Canonical channel of an order: online first, then kiosk, then the order type
        /// (delivery, dine_in = table, takeaway = counter); otherwise a set table means table and
        /// everything else is counter.</summary>
        public static string ChannelOf(bool kiosk, string orderType, string table, bool online)
        {
            if (online) return OrderBoard.Online;
            if (kiosk) return OrderBoard.Kiosk;
            if (orderType == OrderBoard.Delivery) return OrderBoard.Delivery;
            if (orderType == "dine_in") return OrderBoard.Table;
            if (orderType == "takeaway") return OrderBoard.Counter;
            if (!string.IsNullOrWhiteSpace(table)) return OrderBoard.Table;
            return OrderBoard.Counter;
        }
        public static readonly string[] Channels = { OrderBoard.Counter, OrderBoard.Kiosk, OrderBoard.Table, OrderBoard.Delivery, OrderBoard.Online };
        /// <summary>Channels enabled by default.</summary>
        public static readonly string[] DefaultChannels = { Counter, Kiosk };
    }
    public static class PairCodes
    {
        // Pair-code rules: an 8-digit code that stays valid for 15 minutes.
        public const int Length = 8;
        public const int MinutesValid = 15;

        /// <summary>Draws a fresh Length-digit code, one digit per position from the given random
        /// source.</summary>
        public static string New(Func<int, int> random)
        {
            var sb = new System.Text.StringBuilder();
            // random(10) must return 0..9; any other value would put a non-digit character in the
            // code.
            for (int i = 0; i < Length; i++) sb.Append((char)('0' + random(10)));
            return sb.ToString();
        }

        /// <summary>Normalises a scanned/typed pair code: exactly 8 decimal digits (ASCII, Arabic-Indic
        /// or Extended Arabic-Indic; spaces, dashes and no-break spaces ignored) to an ASCII string;
        /// "" if it isn't one.</summary>
        public static string Normalize(string typed)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in typed ?? "")
            {
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
                else if (c == ' ' || c == '-' || c == '\u00a0') continue;
                else return "";
            }
            // The count is taken after separators are dropped, so "1234 5678" and "1234-5678" both
            // normalise to "12345678".
            return sb.Length == Length ? sb.ToString() : "";
        }

        /// <summary>How the code is shown: "12345678" → "1234 5678"; null → ""; anything else
        /// unchanged.</summary>
        public static string Shown(string code) => code == null ? "" : code.Length == Length ? code.Substring(0, 4) + " " + code.Substring(4) : code;
    }
    // The seller ranking slip: periods, ranking metric, ordering and display names.
    public static class TeamBoard
    {
        public const string Today = "today";
        public const string Week = "week";     // the default period
        public const string Month = "month";
        public const string ByCount = "count"; // receipts; the default metric
        public const string ByAmount = "amount";
        public const int Top = 3;      // sellers on the slip
        public const int MinSellers = 2; // fewer qualifying sellers and the slip is empty
        // Display-name length cap for an owner-typed board name.
        public const int MaxName = 20;

        public static readonly string[] Periods = { Today, Week, Month };
        public static readonly string[] Bys = { ByCount, ByAmount };

        /// <summary>Unknown text falls back to the defaults.</summary>
        public static string ResolvePeriod(string p) => Array.IndexOf(Periods, p) < 0 ? Week : p;
        public static string ResolveBy(string b) => Array.IndexOf(Bys, b) < 0 ? ByCount : b;

        /// <summary>The period's [Start,End] date range as plain dates: today alone | the week start
        /// up to today | the 1st of the month up to today.</summary>
        public static (DateTime, DateTime) Range(string period, DateTime localToday, DayOfWeek weekStart)
        {
            DateTime today = localToday.Date;
            switch (ResolvePeriod(period))
            {
                case Today:
                    return (today, today);
                case Month:
                    // The month range always starts on the 1st of today's month, e.g. today
                    // 2024-05-17 gives the 1st to the 17th.
                    return (new DateTime(today.Year, today.Month, 1), today);
                default: // Week
                    return (LocalDay.WeekStart(today, weekStart), today);
            }
        }

        /// <summary>The value a metric ranks by — Sales on the amount board, Receipts otherwise.</summary>
        public static long ValueOf(Seller s, string by)
        {
            // An unknown metric is treated as count, matching ResolveBy.
            return ResolveBy(by) == ByAmount ? s.Sales : s.Receipts;
        }

        public sealed class Seller
        {
            public string UserId = ""; public string Name = ""; public long Receipts; public long Sales;
            // Hidden sellers are never ranked.
            public bool Hidden;
        }

        /// <summary>The slip: visible sellers with receipts and sales above zero, ranked best-first by
        /// the chosen metric, then by the other metric, then by name; fewer than MinSellers returns
        /// an empty list; at most Top are kept.</summary>
        public static List<Seller> Rank(IEnumerable<Seller> all, string by)
        {
            by = ResolveBy(by);
            var qualified = new List<Seller>();
            foreach (var s in all ?? new Seller[0])
                if (s != null && !s.Hidden && s.Receipts > 0 && s.Sales > 0 && ValueOf(s, by) > 0) qualified.Add(s);
            // The minimum is applied before cutting to Top, so two qualifying sellers still give a
            // two-line slip.
            if (qualified.Count < MinSellers) return new List<Seller>();
            string other = by == ByAmount ? ByCount : ByAmount;
            qualified.Sort((a, b) =>
            {
                // b is compared to a so larger values sort first.
                int r = ValueOf(b, by).CompareTo(ValueOf(a, by));
                if (r == 0) r = ValueOf(b, other).CompareTo(ValueOf(a, other));
                // Equal values on both metrics fall back to a case-insensitive name order in the
                // current culture.
                return r != 0 ? r : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            // Sorting happens before trimming, so the kept three are the best three.
            if (qualified.Count > Top) qualified.RemoveRange(Top, qualified.Count - Top);
            return qualified;
        }

        // The cleaned board name if any; otherwise, from the staff name and then the roll-up name,
        // the first name or else up to 12 letters/spaces (at least 2).
        public static string ShownName(string boardName, string staffName, string rollupName)
        {
            string b = CleanName(boardName);
            if (b.Length > 0) return b;
            foreach (string raw in new[] { staffName, rollupName })
            {
                string first = OrderBoard.FirstName(raw);
                if (first.Length > 0) return first;
                var letters = new System.Text.StringBuilder();
                foreach (char c in (raw ?? "").Trim())
                {
                    if (char.IsLetter(c) || c == ' ') letters.Append(c);
                    // The cap counts spaces too, so a name is at most 12 characters before the
                    // final trim.
                    if (letters.Length >= 12) break;
                }
                string s = letters.ToString().Trim();
                if (s.Length >= 2) return s;
            }
            return "";
        }

        // Strips markup and keeps letters, spaces, apostrophes, dashes and combining marks, up to
        // MaxName characters.
        public static string CleanName(string s)
        {
            var sb = new System.Text.StringBuilder();
            bool inTag = false;
            foreach (char c in (s ?? "").Trim())
            {
                if (c == '<') { inTag = true; continue; }
                // Everything between '<' and the next '>' is dropped; an unclosed '<' drops the
                // rest of the input.
                if (inTag) { if (c == '>') inTag = false; continue; }
                if (char.IsLetter(c) || c == ' ' || c == '\'' || c == '-'
                    || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark
                    || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpacingCombiningMark)
                    sb.Append(c);
                // The cap is checked after each append, so the result never exceeds MaxName before
                // trimming.
                if (sb.Length >= MaxName) break;
            }
            return sb.ToString().Trim();
        }
    }
    // Settings session paths of the form /s/<key>/rest, with a url-safe key of bounded length.
    public static class SessionPath
    {
        public const int MinKey = 16;
        public const int MaxKey = 64;

        /// <summary>Splits a session path into the session key and the remaining path. False = not a
        /// session path.</summary>
        public static bool Split(string path, out string key, out string rest)
        {
            // On failure, rest is the original path (or "/" for null) so callers can route it as a
            // normal path.
            key = ""; rest = path ?? "/";
            if (path == null || !path.StartsWith("/s/", StringComparison.Ordinal)) return false;
            // Searching from index 3 skips the "/s/" prefix, so a path like "/s/<key>" with no
            // trailing slash is not a session path.
            int slash = path.IndexOf('/', 3);
            if (slash < 0) return false;
            string candidate = path.Substring(3, slash - 3);
            if (!IsKey(candidate)) return false;
            key = candidate;
            // rest keeps its leading slash, e.g. "/s/<key>/menu" gives "/menu".
            rest = path.Substring(slash);
            return true;
        }

        /// <summary>URL-safe key charset: A-Z a-z 0-9 _ - only, length 16..64.</summary>
        public static bool IsKey(string k)
        {
            if (k == null || k.Length < MinKey || k.Length > MaxKey) return false;
            foreach (char c in k)
                if (c < 'a' || c > 'z') { if (c < 'A' || c > 'Z') { if (c < '0' || c > '9') { if (c != '-' && c != '_') return false; } } }
            return true;
        }
    }
    // Signed settings command verification.
    // Token: header.payload.signature (base64url), ECDSA P-256 / SHA-256 over the ASCII signing input,
    // payload (request_code, sha256, issued_at, nonce).
    public static class SettingsCommand
    {
        public const string Type = "settings";
        private const string HeaderJson = "{\"alg\":\"ES256\",\"typ\":\"PMS\"}";

        public sealed class Payload
        {
            public string RequestCode = "";
            public string Sha256 = ""; // 64 lowercase hex: SHA-256 of the package bytes
            public string IssuedAt = "";
            public string Nonce = ""; // 16-64 lowercase hex
            public DateTime IssuedUtc
            {
                get
                {
                    DateTime d;
                    // A time without an offset is read as UTC, and one with an offset is converted
                    // to UTC; the result is always marked Utc so later comparisons with UTC clocks
                    // line up.
                    return DateTime.TryParse(IssuedAt, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out d)
                        ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : DateTime.MinValue;
                }
            }
        }

        /// <summary>The canonical signing input: header.payload with the fixed (alg,typ) header and the
        /// (request_code,sha256,issued_at,nonce) key order, both parts base64url.</summary>
        public static string SigningInput(Payload p)
        {
            // The key order and spacing are fixed here; changing either changes the signed bytes
            // and every token signed elsewhere would stop matching.
            var sb = new System.Text.StringBuilder("{");
            sb.Append("\"request_code\":"); JsonText.WriteString(sb, p.RequestCode);
            sb.Append(",\"sha256\":"); JsonText.WriteString(sb, p.Sha256);
            sb.Append(",\"issued_at\":"); JsonText.WriteString(sb, p.IssuedAt);
            sb.Append(",\"nonce\":"); JsonText.WriteString(sb, p.Nonce);
            sb.Append('}');
            return TrialExtension.B64Url(System.Text.Encoding.UTF8.GetBytes(HeaderJson)) + "." +
                   TrialExtension.B64Url(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>Assembles the token: signing input plus the base64url signature.</summary>
        public static string Assemble(string signingInput, byte[] signature)
        {
            return signingInput + "." + TrialExtension.B64Url(signature);
        }

        /// <summary>Lowercase hex check with a length range.</summary>
        public static bool IsHex(string s, int min, int max)
        {
            if (s == null || s.Length < min || s.Length > max) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        /// <summary>Lowercase SHA-256 hex of the given bytes.</summary>
        public static string Sha256Hex(byte[] data)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
            {
                byte[] d = h.ComputeHash(data ?? new byte[0]);
                var sb = new System.Text.StringBuilder(64);
                foreach (byte b in d) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Parses (does NOT verify) a token: the payload or null.</summary>
        public static Payload Peek(string token)
        {
            try
            {
                // Spaces are rejected before trimming, so only surrounding tabs or newlines are
                // tolerated by the Trim below; the 4096 cap bounds the decode and parse work.
                if (string.IsNullOrEmpty(token) || token.Length > 4096 || token.IndexOf(' ') >= 0) return null;
                string[] h = token.Trim().Split('.');
                if (h.Length != 3) return null;
                // Only the fixed header is accepted.
                if (System.Text.Encoding.UTF8.GetString(TrialExtension.FromB64Url(h[0])) != HeaderJson) return null;
                Dictionary<string, object> m = JsonText.ParseObject(System.Text.Encoding.UTF8.GetString(TrialExtension.FromB64Url(h[1])));
                var p = new Payload
                {
                    RequestCode = JsonText.Str(m, "request_code"),
                    Sha256 = JsonText.Str(m, "sha256"),
                    IssuedAt = JsonText.Str(m, "issued_at"),
                    Nonce = JsonText.Str(m, "nonce"),
                };
                // Each field is validated here so that Verify and VerifyFor can rely on a non-null
                // payload having a parseable request code, a 64-char hash, a 16-64 char nonce and
                // a readable time.
                if (TrialExtension.ParseRequestCode(p.RequestCode) == null) return null;
                if (!IsHex(p.Sha256, 64, 64)) return null;
                if (!IsHex(p.Nonce, 16, 64)) return null;
                // MinValue is the sentinel IssuedUtc returns when IssuedAt does not parse.
                if (p.IssuedUtc == DateTime.MinValue) return null;
                return p;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Verifies header.payload.signature against the public key: ECDSA P-256, SHA-256.
        /// Null = invalid or forged.</summary>
        public static Payload Verify(string token, string publicKeyPem)
        {
            try
            {
                Payload p = Peek(token);
                if (p == null) return null;
                // Peek has already accepted this token, so splitting it again gives exactly three
                // parts and h[2] exists.
                string[] h = token.Trim().Split('.');
                byte[] pub = TrialExtension.SpkiFromPem(publicKeyPem);
                if (pub == null) return null;
                byte[] sig = TrialExtension.FromB64Url(h[2]);
                // An ES256 signature here is the raw 64-byte form, 32 bytes of r then 32 of s,
                // which is what VerifyData expects by default; any other length is rejected before
                // a key is built.
                if (sig.Length != 64) return null;
                // The uncompressed P-256 point is the last 65 bytes of the key: a one-byte prefix,
                // then 32 bytes of X and 32 bytes of Y, so X starts at off + 1 and Y at off + 33.
                int off = pub.Length - 65;
                var q = new byte[32]; var r = new byte[32];
                Array.Copy(pub, off + 1, q, 0, 32);
                Array.Copy(pub, off + 33, r, 0, 32);
                var ecp = new System.Security.Cryptography.ECParameters
                {
                    Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                    Q = new System.Security.Cryptography.ECPoint { X = q, Y = r },
                };
                using (var ec = System.Security.Cryptography.ECDsa.Create(ecp))
                    if (!ec.VerifyData(System.Text.Encoding.ASCII.GetBytes(h[0] + "." + h[1]), sig,
                            System.Security.Cryptography.HashAlgorithmName.SHA256)) return null;
                return p;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Verifies the token with the embedded public key and requires its signed
        /// request_code to match the given request code.</summary>
        public static Payload VerifyFor(string token, string requestCode)
        {
            Payload p = Verify(token, TrialExtension.PublicKeyPem);
            if (p == null) return null;
            string submitted = TrialExtension.ParseRequestCode(requestCode);
            // Both sides go through ParseRequestCode, so the comparison is between normalised
            // forms; an unparseable submitted code fails even when the signature is good.
            if (submitted == null || TrialExtension.ParseRequestCode(p.RequestCode) != submitted) return null;
            return p;
        }

        /// <summary>The signed sha256 must match the SHA-256 of the package bytes. Constant-time
        /// compare.</summary>
        public static bool Matches(Payload p, byte[] package)
        {
            if (p == null || package == null) return false;
            string calc = Sha256Hex(package);
            // Both strings are lowercase hex of the same hash, so unequal lengths can only mean a
            // mismatch, and returning early there reveals nothing about the content.
            if (calc.Length != p.Sha256.Length) return false;
            int diff = 0;
            // Every character is XORed and OR-ed into diff without an early exit, so the time
            // taken does not depend on where the first difference is.
            for (int i = 0; i < calc.Length; i++) diff |= calc[i] ^ p.Sha256[i];
            return diff == 0;
        }
    }
}
