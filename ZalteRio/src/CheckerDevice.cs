using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    // ============================================================
    //  CheckerDevice — a price-checker phone bound to the till.
    //  ------------------------------------------------------------
    //  The till mints an 8-digit pairing code, Pair trades it for an
    //  unguessable token, and from then on that token names the device.
    //
    //  Tokens are stored ONLY as the hex SHA-256 of the raw token; the waiting
    //  codes are stored the same way, peppered with a fixed domain string so a
    //  dump of the file can't be grepped for which digits paired. The raw token
    //  is never stored.
    // ============================================================
    public sealed class CheckerDevice
    {
        public string Id = "";          // 6 lowercase hex; the name shown to staff
        public string Name = "";        // operator's label, capped when set
        public string TokenHash = "";   // hex sha256 of the raw token; "" while awaiting pairing
        public string PairHash = "";    // hex sha256 (pepper|code) while waiting; "" once paired
        public DateTime Created;
        public DateTime LastSeen;
        public string LastIp = "";
        public DateTime PairUntil;      // waiting code death; MinValue when paired
        public int PairFails;

        /// <summary>
        /// A device counts as paired exactly when a token hash is stored; Renew clears it, which
        /// unpairs the device.
        /// </summary>
        public bool Paired { get { return TokenHash.Length > 0; } }
        /// <summary>
        /// The expiry check is strict, so at now == PairUntil the code has already stopped working.
        /// </summary>
        public bool Waiting(DateTime now) { return !Paired && PairHash.Length > 0 && now < PairUntil; }
        public string Label { get { return Name + " (" + Id + ")"; } }
    }

    // The persisted set. A save failure is the CALLER's business: the book only
    // mutates in memory and hands back the text.
    public sealed class CheckerBook
    {
        public List<CheckerDevice> Devices = new List<CheckerDevice>();

        public const int MaxPairFails = 10;

        public static CheckerBook Parse(string json)
        {
            var b = new CheckerBook();
            if (Fmt.IsBlank(json)) return b;
            object root;
            try { root = JsonText.Parse(json); }
            catch (FormatException) { return b; }          // caller reports; we keep an empty set
            // A root with no "devices" array gives an empty book; the cap of 50 matches the limit
            // in Add.
            foreach (object d in (JsonText.Arr(root, "devices") ?? new List<object>()))
            {
                var x = new CheckerDevice();
                x.Id = JsonText.Str(d, "id");
                x.Name = JsonText.Str(d, "name");
                x.TokenHash = JsonText.Str(d, "token_sha256");
                x.PairHash = JsonText.Str(d, "pair_sha256");
                x.LastIp = JsonText.Str(d, "last_ip");
                x.PairFails = JsonText.Int(d, "pair_fails", 0);
                x.Created = When(JsonText.Str(d, "created"));
                x.LastSeen = When(JsonText.Str(d, "last_seen"));
                x.PairUntil = When(JsonText.Str(d, "pair_until"));
                // Entries with an empty id are dropped, as Find and Remove match by id.
                if (x.Id.Length > 0 && b.Devices.Count < 50) b.Devices.Add(x);
            }
            return b;
        }

        public string Write()
        {
            var arr = new List<object>();
            foreach (var d in Devices)
                arr.Add(JsonText.Obj().Set("id", d.Id).Set("name", d.Name)
                    .Set("created", Stamp(d.Created)).Set("last_seen", Stamp(d.LastSeen))
                    .Set("last_ip", d.LastIp).Set("token_sha256", d.TokenHash)
                    .Set("pair_sha256", d.PairHash).Set("pair_until", Stamp(d.PairUntil))
                    .Set("pair_fails", d.PairFails));
            return JsonText.Write(JsonText.Obj().Set("v", 1).Set("devices", arr));
        }

        // Floating wall-clock, not UTC: a device's "last seen" has to read the same
        // way as the log lines printed next to it.
        static string Stamp(DateTime d)
        {
            // MinValue is written as "", and When reads "" or any unparsable text back as
            // MinValue, so unset times survive a round trip.
            return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd'T'HH:mm:ss", Fmt.Inv);
        }
        static DateTime When(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-dd'T'HH:mm:ss", Fmt.Inv,
                System.Globalization.DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        // A new device: unique id, and a fresh 8-digit code that does NOT pair — the
        // caller prints it next to the device id, and Pair() flips waiting to paired.
        public CheckerDevice Add(string name, DateTime now, out string code)
        {
            code = "";
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            if (name.Length > 40) name = name.Substring(0, 40);
            // At 50 devices a null return tells the caller the device wasn't added.
            if (Devices.Count >= 50) return null;          // refused, not silently forgotten
            var d = new CheckerDevice();
            // Three random bytes give 6 hex chars, 16,777,216 ids; the loop draws again while an
            // id is already taken.
            do { d.Id = Hex(Bytes(3)); } while (Find(d.Id) != null);
            d.Name = name;
            d.Created = now;
            code = NewCode();
            d.PairHash = Sha(Pepper(code));
            d.PairUntil = now.AddMinutes(10);
            d.PairFails = 0;
            Devices.Add(d);
            return d;
        }

        // Lost the code: zero the token (so the phone's next request fails back to the
        // pairing screen) and start a fresh waiting window. Local-only, no network.
        public string Renew(CheckerDevice d, DateTime now)
        {
            if (d == null) return "";
            string code = NewCode();
            d.TokenHash = "";
            d.PairHash = Sha(Pepper(code));
            d.PairUntil = now.AddMinutes(10);
            d.PairFails = 0;
            return code;
        }

        public CheckerDevice Find(string id)
        {
            foreach (var d in Devices) if (d.Id == id) return d;
            return null;
        }
        public bool Remove(string id)
        {
            var d = Find(id);
            return d != null && Devices.Remove(d);
        }

        // The code is spoken aloud, not a secret carried in a header — an 8-digit
        // space needs the window, the bounded fail count AND the rate limiter together.
        // error: "" ok | "bad_code" any miss or dead window.
        public CheckerDevice Pair(string code, DateTime now, out string token, out string error)
        {
            token = "";
            error = "";
            string digits = Digits(code);
            // A malformed code counts as a miss against every waiting device, just like a wrong
            // one.
            if (digits.Length != 8) { error = "bad_code"; Fail(now); return null; }
            string want = Sha(Pepper(digits));
            // The first waiting device whose hash matches wins; its waiting state is cleared here,
            // so the code works only once.
            foreach (var d in Devices)
                if (d.Waiting(now) && SameHex(d.PairHash, want))
                {
                    // 32 random bytes make a 43-char base64url token, which falls inside the
                    // 20–100 length range Authenticate accepts.
                    token = B64(Bytes(32));
                    d.TokenHash = Sha(token);
                    d.PairHash = "";
                    d.PairUntil = DateTime.MinValue;
                    d.PairFails = 0;
                    d.LastSeen = now;
                    return d;
                }
            error = "bad_code";
            Fail(now);
            return null;
        }

        // A miss is counted against EVERY waiting device: a code doesn't say which
        // device it was meant for, so one shared miss budget is the honest price, and
        // the lockout it buys is the safest direction to have that cost sit in.
        void Fail(DateTime now)
        {
            foreach (var d in Devices)
                if (d.Waiting(now)) { d.PairFails++; if (d.PairFails >= MaxPairFails) { d.PairHash = ""; d.PairUntil = DateTime.MinValue; } }
        }

        // The per-request gate's whole job: raw token in, device out (or null). The candidate
        // scan visits EVERY paired device and only the ordinal match counts — never `break` on
        // the first hit, so timing doesn't say how far down the list it was found.
        public CheckerDevice Authenticate(string token)
        {
            // The length bounds are checked before hashing, so oversized input is never hashed.
            if (token == null || token.Length < 20 || token.Length > 100) return null;
            string h = Sha(token);
            CheckerDevice found = null;
            foreach (var d in Devices) if (d.Paired && SameHex(d.TokenHash, h)) found = d;
            return found;
        }

        // The fixed domain keyword keeps a stolen JSON off a rainbow table for the 8-digit
        // space; it is not a password.
        static string Pepper(string code) { return "pricecheck-pair|" + code; }

        // Accept ASCII digits, Arabic-Indic and Extended Arabic-Indic digits, and spaces or
        // hyphens as separators — anything else makes the whole string refused, not half-read.
        static string Digits(string s)
        {
            var sb = new StringBuilder();
            foreach (char c0 in s ?? "")
            {
                char c = c0;
                // Arabic-Indic U+0660–0669 and Extended Arabic-Indic U+06F0–06F9 map onto '0'–'9'
                // by their offset; U+0663 becomes '3'.
                if (0x0660 <= c && c <= 0x0669) c = (char)('0' + (c - 0x0660));
                else if (0x06F0 <= c && c <= 0x06F9) c = (char)('0' + (c - 0x06F0));
                if ('0' <= c && c <= '9') { sb.Append(c); continue; }
                if (c == ' ' || c == '-') continue;
                return "";
            }
            return sb.ToString();
        }

        // 4 random bytes → 8 digits, unbiased: values below 4200000000 span a whole
        // multiple of 100000000, so rejecting the rest costs a retry only rarely.
        static string NewCode()
        {
            byte[] b;
            uint v;
            // The bytes are read little-endian. 4,200,000,000 is 42 × 100,000,000, so each 8-digit
            // value is equally likely and only values in the top ~2.2% are drawn again.
            do { b = Bytes(4); v = (uint)(b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24); } while (v >= 4200000000u);
            return (v % 100000000u).ToString("00000000", Fmt.Inv);
        }

        static byte[] Bytes(int n)
        {
            var b = new byte[n];
            Host.Random.GetBytes(b);
            return b;
        }
        // Hex SHA-256 of the UTF-8 text.
        public static string Sha(string s)
        {
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? "")));
        }
        static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", Fmt.Inv));
            return sb.ToString();
        }
        static string B64(byte[] b)
        {
            // URL-safe alphabet without padding, so the token can be sent in headers and URLs
            // without escaping.
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
        // Hex digest compare without an early exit: the length difference is folded in
        // and every shared position is XOR-accumulated before the answer is given.
        static bool SameHex(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int x = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) x |= a[i] ^ b[i];
            // Two empty strings never match, so an unpaired device's "" hash can't be matched by
            // anything.
            return x == 0 && a.Length > 0;
        }
    }

    // Per-key token bucket. Lives in memory and dies with the process.
    public sealed class CheckerLimiter
    {
        readonly object _gate = new object();
        readonly Dictionary<string, double[]> _buckets = new Dictionary<string, double[]>(System.StringComparer.Ordinal);
        public readonly int Burst;        // tokens a bucket starts (and caps) with
        public readonly int PerMinute;

        public CheckerLimiter(int burst, int perMinute) { Burst = burst; PerMinute = perMinute; }

        public bool Take(string key, DateTime now)
        {
            lock (_gate)
            {
                // When more than 2000 buckets exist, all of them are cleared, which also refills
                // every key's burst.
                if (_buckets.Count > 2000) _buckets.Clear();           // a probing loop can't grow this without bound
                double[] b;
                // A null key shares one bucket with "", and a new bucket starts full at Burst.
                if (!_buckets.TryGetValue(key ?? "", out b)) _buckets[key ?? ""] = b = new[] { (double)Burst, (double)now.Ticks };
                double secs = (now.Ticks - b[1]) / TimeSpan.TicksPerSecond;
                // Refill is PerMinute/60 tokens per second, capped at Burst; with 30 per minute, 4
                // seconds adds 2 tokens. A clock that goes backwards adds nothing and leaves the
                // stamp as it was.
                if (secs > 0) { b[0] = Math.Min(Burst, b[0] + secs * PerMinute / 60.0); b[1] = now.Ticks; }
                if (b[0] < 1) return false;
                b[0] -= 1;
                return true;
            }
        }
        public void Forget(string key) { lock (_gate) _buckets.Remove(key ?? ""); }
    }
}
