using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Licence keys - format XXXX-XXXX-XXXX-XXXX.
    ///
    /// Flow: the owner asks for a key for THIS machine's fingerprint.
    /// The app turns only its fingerprint into a request code, so no
    /// counter is needed. The owner's tools issue a key for that
    /// request code with the secret. The app activates once; the same
    /// key stays valid on this machine.
    /// </summary>
    public static class LicenseKeys
    {
        /// <summary>The trial length in days.</summary>
        public const int TrialDays = 14;

        /// <summary>Embedded-secret override for runner tests only; null in production.</summary>
        static byte[] _keySecretOverride;

        /// <summary>Embedded-pepper override for runner tests only; null in production.</summary>
        static byte[] _fileSecretOverride;

        /// <summary>The licence secret: the test override, else the embedded one.</summary>
        static byte[] KeySecret
        {
            get { return _keySecretOverride ?? Embedded(BrandSecrets.LicenseSecret); }
        }

        /// <summary>The secret that pepper-locks the licence file: the test override,
        /// else the embedded one (BrandSecrets).</summary>
        static byte[] FileSecret
        {
            get { return _fileSecretOverride ?? Embedded(BrandSecrets.StatePepper); }
        }

        /// <summary>Refuses clearly when the secret is absent (zeroed in the source tree), instead
        /// of failing later with an opaque crypto/index error half-way through activation.</summary>
        static byte[] Embedded(byte[] secret)
        {
            // An empty secret would make every HMAC key empty. This fails early with a clear
            // message instead.
            if (secret == null || secret.Length == 0)
                throw new InvalidOperationException("this " + BrandPack.Name
                    + " build carries no licence secret (brands\\README.md, Licence secrets)");
            return secret;
        }

        /// <summary>True while a licence secret is given (a secret-less tree
        /// only compiles - it cannot activate anything).</summary>
        public static bool HasBrandSecret
        {
            // Only the key secret is checked. An override alone counts, even if the embedded
            // secret is empty.
            get { return _keySecretOverride != null
                    || (BrandSecrets.LicenseSecret != null && BrandSecrets.LicenseSecret.Length != 0); }
        }

        /// <summary>The brand whose secrets this build carries.</summary>
        public static string SecretsBrand { get { return "creekpos"; } }

        /// <summary>Runner tests only: swap the embedded secrets for ones the test holds;
        /// the runner restores the embedded secrets afterwards.</summary>
        internal static void OverrideSecrets(byte[] keySecret, byte[] statePepper)
        {
            // Both overrides are set together. Passing null restores the embedded secrets.
            _keySecretOverride = keySecret;
            _fileSecretOverride = statePepper;
        }

        /// <summary>Base32 Crockford - no I, L, O, U.</summary>
        const string Base32 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>Every licence prefix a request code may carry.</summary>
        public static readonly string[] AllPrefixes = { "CSG", "PM", "CP" };

        /// <summary>The brand prefix of a normalized code: the build's own prefix,
        /// else the matching CSG-/PM-/CP- one, else "".</summary>
        public static string PrefixOf(string normalizedCode)
        {
            string raw = normalizedCode ?? "";
            string own = BrandPack.LicensePrefix;
            // The build's own prefix wins only when it is at least 3 chars. A shorter own prefix
            // is tried after the shared list, so a code such as "CSG..." is not claimed by a
            // shorter prefix it happens to start with.
            if (own.Length >= 3 && raw.StartsWith(own, StringComparison.Ordinal))
                return own;
            foreach (string p in AllPrefixes)
                if (raw.StartsWith(p, StringComparison.Ordinal)) return p;
            // If nothing in the list matches, the own prefix still applies, and "" means no known
            // prefix.
            return raw.StartsWith(own, StringComparison.Ordinal) ? own : "";
        }

        public static string RequestCodeFor(string fingerprint)
        {
            // 12 Base32 chars = 60 bits, grouped 4-4-4 after the prefix
            string raw = Encode(Sha256(Encoding.UTF8.GetBytes("REQ|" + fingerprint)), 12);
            return BrandPack.LicensePrefix + "-" + raw.Substring(0, 4) + "-"
                + raw.Substring(4, 4) + "-" + raw.Substring(8, 4);
        }

        /// <summary>The owner's side: key for a request code.
        /// Full = no tier in the key input, so keys already issued
        /// keep working.</summary>
        public static string KeyFor(string requestCode)
        {
            return KeyFor(requestCode, "");
        }

        public static string KeyFor(string requestCode, string tier)
        {
            return KeyFor(KeySecret, requestCode, tier);
        }

        public static string KeyFor(byte[] secret, string requestCode, string tier)
        {
            // The request code is normalized before the MAC, so case and grouping of the code
            // never change the key. An empty tier leaves the input bare, which is why plain Full
            // keys and tiered keys differ.
            string input = Normalize(requestCode) + (string.IsNullOrEmpty(tier) ? "" : "|" + tier);
            // An HMAC-SHA256 gives 32 bytes. 16 chars take 80 bits, so only the first 10 bytes
            // matter.
            string raw = Encode(Hmac(secret, Encoding.UTF8.GetBytes(input)), 16);
            return raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-"
                + raw.Substring(8, 4) + "-" + raw.Substring(12, 4);
        }

        /// <summary>The tier's short code in a key's input.</summary>
        public static string TierCode(LicenseTier tier)
        {
            switch (tier)
            {
                case LicenseTier.Bronze: return "BRONZE";
                case LicenseTier.Base: return "BASE";
                case LicenseTier.Advanced: return "ADV";
                default: return "FULL";
            }
        }

        public static bool TryParseTierCode(string code, out LicenseTier tier)
        {
            string u = (code ?? "").Trim().ToUpperInvariant();
            // Empty input counts as Full, matching KeyFor with no tier. An unknown code returns
            // false and leaves the tier at Full.
            if (u == "" || u == "FULL") { tier = LicenseTier.Full; return true; }
            if (u == "ADV") { tier = LicenseTier.Advanced; return true; }
            if (u == "BASE") { tier = LicenseTier.Base; return true; }
            if (u == "BRONZE") { tier = LicenseTier.Bronze; return true; }
            tier = LicenseTier.Full;
            return false;
        }

        public static bool ValidateKey(string key, string requestCode, out LicenseTier tier)
        {
            return ValidateKey(KeySecret, key, requestCode, out tier);
        }

        /// <summary>Accepts a key issued for the request code at any tier
        /// and reports that tier.</summary>
        public static bool ValidateKey(byte[] secret, string key, string requestCode, out LicenseTier tier)
        {
            // The out value is Full on every false return. Callers must check the result, not the
            // tier.
            tier = LicenseTier.Full;
            if (key == null) return false;
            string norm = Normalize(key);
            if (norm.Length == 0) return false;
            string code = requestCode;
            // Full is accepted both with no tier and with "FULL", so keys issued either way
            // validate. Each tier is a separate MAC, so the tier cannot be changed without the
            // secret.
            if (norm == Normalize(KeyFor(secret, code, ""))
                || norm == Normalize(KeyFor(secret, code, "FULL")))
            { tier = LicenseTier.Full; return true; }
            if (norm == Normalize(KeyFor(secret, code, "ADV")))
            { tier = LicenseTier.Advanced; return true; }
            if (norm == Normalize(KeyFor(secret, code, "BASE")))
            { tier = LicenseTier.Base; return true; }
            if (norm == Normalize(KeyFor(secret, code, "BRONZE")))
            { tier = LicenseTier.Bronze; return true; }
            return false;
        }

        /// <summary>A day-bound release code, derived per UTC day from the request code.</summary>
        public static string ReleaseCode(string requestCode, DateTime day)
        {
            return ReleaseCode(KeySecret, requestCode, day);
        }

        public static string ReleaseCode(byte[] secret, string requestCode, DateTime day)
        {
            string raw = Encode(Hmac(secret, Encoding.UTF8.GetBytes(
                "RELEASE|" + Normalize(requestCode) + "|" + day.ToString("yyyyMMdd"))), 12);
            return "RL-" + raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8, 4);
        }

        // ---- Update feed access mask ------------------------------------------

        /// <summary>The 32-byte mask for a machine code and version, derivable
        /// only from the licence secret.</summary>
        internal static byte[] CatalogMask(string machineCode, string version)
        {
            // Only A-Z and 0-9 are kept after upper-casing, so grouped and ungrouped machine codes
            // give the same mask. The version string goes in as-is.
            var code = new System.Text.StringBuilder();
            string up = (machineCode ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) code.Append(c);
            }
            return Hmac(KeySecret, Encoding.UTF8.GetBytes(
                "solsatec-catalog-key|" + code.ToString() + "|" + version));
        }

        // ---- Wrapped-key licence commands ---------------------------------------

        /// <summary>The wrapped command key: the 16-char licence key XORed with the shop's
        /// per-request mask, as 32 hex chars, so the key never travels in clear.
        /// Null when the key is not 16 Base32 chars.</summary>
        public static string WrapCommandKey(byte[] secret, string requestCode,
            string commandId, string key)
        {
            string norm = Normalize(key);
            // Only a 16-char normalized key can be wrapped, one mask byte per char.
            if (norm.Length != 16) return null;
            byte[] mask = CommandKeyMask(secret, requestCode, commandId);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < 16; i++)
                sb.Append(((byte)(norm[i] ^ mask[i])).ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Grouped licence key back from a wrapped command key; "" when it is not
        /// 32 hex chars or unwraps to anything outside the Base32 alphabet (wrong mask).</summary>
        public static string UnwrapCommandKey(string requestCode, string commandId, string hex)
        {
            return UnwrapCommandKey(KeySecret, requestCode, commandId, hex);
        }

        /// <summary>Same as the wrapping above, under the embedded secret.</summary>
        internal static string WrapCommandKey(string requestCode, string commandId, string key)
        {
            return WrapCommandKey(KeySecret, requestCode, commandId, key);
        }

        public static string UnwrapCommandKey(byte[] secret, string requestCode,
            string commandId, string hex)
        {
            // The hex length must match what WrapCommandKey produces, 32 chars for 16 key chars.
            if (hex == null || hex.Length != 32) return "";
            byte[] mask = CommandKeyMask(secret, requestCode, commandId);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                int b;
                if (!int.TryParse(hex.Substring(i * 2, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out b))
                    return "";
                char c = (char)(b ^ mask[i]);
                // A wrong secret, request code or command id gives a different mask, which almost
                // always lands outside the alphabet. "" is then returned rather than a wrong key.
                if (Base32.IndexOf(c) < 0) return "";
                sb.Append(c);
            }
            return Grouped(sb.ToString());
        }

        static byte[] CommandKeyMask(byte[] secret, string requestCode, string commandId)
        {
            // The request code is filtered the same way as CatalogMask, so both hyphenated and
            // bare forms unwrap.
            var code = new System.Text.StringBuilder();
            string up = (requestCode ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) code.Append(c);
            }
            return Hmac(secret, Encoding.UTF8.GetBytes(
                "solsatec-key-cmd|" + code.ToString() + "|" + commandId));
        }

        /// <summary>The command MAC for a purpose, request code and command id:
        /// 64 lowercase hex chars.</summary>
        public static string PortalProof(string purpose, string requestCode, string commandId)
        {
            return PortalProof(KeySecret, purpose, requestCode, commandId);
        }

        /// <summary>Same, under an explicit secret.</summary>
        public static string PortalProof(byte[] secret, string purpose,
            string requestCode, string commandId)
        {
            var code = new System.Text.StringBuilder();
            string up = (requestCode ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) code.Append(c);
            }
            // The purpose is part of the MAC input, so a proof for one purpose never matches
            // another with the same code and id.
            byte[] mac = Hmac(secret, Encoding.UTF8.GetBytes(
                "solsatec-" + purpose + "|" + code.ToString() + "|" + commandId));
            var h = new System.Text.StringBuilder();
            foreach (byte b in mac) h.Append(b.ToString("x2",
                System.Globalization.CultureInfo.InvariantCulture));
            return h.ToString();
        }

        /// <summary>4-4-4-4 grouping (the form the shop reads back).</summary>
        public static string Grouped(string key)
        {
            string norm = Normalize(key);
            // Any other length is returned normalized but ungrouped.
            return norm.Length == 16
                ? norm.Substring(0, 4) + "-" + norm.Substring(4, 4) + "-"
                    + norm.Substring(8, 4) + "-" + norm.Substring(12, 4)
                : norm;
        }

        /// <summary>
        /// Trial days remaining. Floor, not Round, and always against
        /// the high-water clock.
        /// </summary>
        public static int TrialDaysLeft(DateTime firstRun, DateTime highWater)
        {
            // Floor counts only whole days used. For example, 1.9 days after the first run leaves
            // 13 days, not 12. The result goes negative once the trial has passed. The high-water
            // clock keeps setting the system clock back from undoing days.
            int used = (int)Math.Floor((highWater - firstRun).TotalDays);
            return TrialDays - used;
        }

        /// <summary>An extension pushes the end past the 14-day window: the trial
        /// then ends on the later of the two dates; once that end has passed the
        /// result is never above zero.</summary>
        public static int TrialDaysLeft(DateTime firstRun, DateTime highWater, DateTime extendedEnd)
        {
            double left = (TrialEnd(firstRun, extendedEnd) - highWater).TotalDays;
            // Once the end has passed, the plain count is used but capped at 0. An extended end
            // earlier than the 14-day window therefore never gives days back.
            if (left <= 0) return Math.Min(0, TrialDaysLeft(firstRun, highWater));
            // Ceiling here, so half a day left still shows 1.
            return (int)Math.Ceiling(left);
        }

        /// <summary>When the trial that <see cref="TrialDaysLeft(DateTime,DateTime,DateTime)"/>
        /// measures ends.</summary>
        public static DateTime TrialEnd(DateTime firstRun, DateTime extendedEnd)
        {
            DateTime ownEnd = firstRun.AddDays(TrialDays);
            // An extension only ever lengthens the trial. An earlier extendedEnd is ignored.
            return extendedEnd > ownEnd ? extendedEnd : ownEnd;
        }

        /// <summary>The lowest tier that unlocks a capability; unknown ones need Advanced.</summary>
        public static LicenseTier MinTier(string cap)
        {
            switch (cap ?? "")
            {
                case "base":
                case "features":
                case "feat_discounts":
                case "feat_returns":
                case "feat_invoice":
                case "feat_images":
                case "auto_backup":
                case "feat_split":
                    return LicenseTier.Bronze;
                case "feat_own":
                case "pay_terminal":
                case "owner_alerts":
                case "stock_alerts":
                case "feat_shifts":
                case "instalments":
                case "feat_weight":
                case "feat_pay_qr":
                case "pay_qr_live":
                case "feat_instal":
                case "feat_remind":
                case "feat_staff":
                case "tax_report":
                case "acc_export":
                case "users":
                case "parties":
                case "loyalty":
                case "feat_hr":
                case "credit":
                case "labels":
                case "inventory":
                case "feat_jobs":
                case "feat_payables":
                case "feat_variants":
                case "feat_delivery":
                case "feat_scale_barcodes":
                case "feat_decimal_qty":
                case "feat_cust_display":
                    return LicenseTier.Base;
                case "feed":
                case "summary":
                case "web":
                case "eta":
                    return LicenseTier.Full;
                case "feat_purchasing":
                // Anything not listed, including null and typos, needs Advanced rather than being
                // opened up at Bronze.
                default:
                    return LicenseTier.Advanced;
            }
        }

        public static bool Allows(LicenseTier t, string cap)
        {
            // This depends on the enum order of LicenseTier: a higher tier must compare greater,
            // so that it includes every lower tier's capabilities.
            return t >= MinTier(cap);
        }

        static byte[] AesEncrypt(byte[] key, byte[] data, byte[] iv)
        {
            var a = new RijndaelManaged { KeySize = 256, BlockSize = 128,
                Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = key, IV = iv };
            using (var t = a.CreateEncryptor())
            { byte[] o = t.TransformFinalBlock(data, 0, data.Length); a.Clear(); return o; }
        }

        static byte[] AesDecrypt(byte[] key, byte[] data, byte[] iv)
        {
            var a = new RijndaelManaged { KeySize = 256, BlockSize = 128,
                Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = key, IV = iv };
            using (var t = a.CreateDecryptor())
            { byte[] o = t.TransformFinalBlock(data, 0, data.Length); a.Clear(); return o; }
        }

        static byte[] Sha256(byte[] data)
        {
            using (var s = new SHA256Managed())
            { byte[] h = s.ComputeHash(data); s.Clear(); return h; }
        }

        static byte[] Hmac(byte[] secret, byte[] data)
        {
            using (var h = new HMACSHA256(secret))
            { byte[] o = h.ComputeHash(data); h.Clear(); return o; }
        }

        /// <summary>
        /// This packs bytes into 5-bit Base32 digits, most significant bit first. Once the data
        /// runs out, zero bytes are fed in, so a short input still yields the requested length. For
        /// example, 12 chars use 60 bits, taken from the first 8 bytes, with 4 bits left unused.
        /// </summary>
        internal static string Encode(byte[] data, int chars)
        {
            var sb = new StringBuilder();
            int bits = 0, buffer = 0, i = 0;
            while (sb.Length < chars)
            {
                // The buffer only needs refilling when fewer than 5 bits remain. Stale high bits
                // are masked off by & 31, so the int never needs clearing.
                if (bits < 5)
                {
                    buffer = (buffer << 8) | (i < data.Length ? data[i++] : 0);
                    bits += 8;
                }
                bits -= 5;
                sb.Append(Base32[(buffer >> bits) & 31]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Make keys forgiving: case, the visually similar I/L → 1 and
        /// O → 0, and hyphens or spaces anywhere are never mistakes.
        /// </summary>
        public static string Normalize(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            // The key is upper-cased first, so i, l and o fold the same way as I, L and O.
            string up = s.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if (c == 'I' || c == 'L') c = '1';
                else if (c == 'O') c = '0';
                if (Base32.IndexOf(c) >= 0) sb.Append(c);
                else if (c == 'C' || c == 'S' || c == 'G') sb.Append(c);
            }
            return sb.ToString();
        }

        static string ToHex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The licence state file, pepper-locked and AES-encrypted:
        /// version magic, first run, high-water, activated flag, key,
        /// then optional extension and command blocks. The integrity
        /// hash is inside (a tampered file reads as no state) and the
        /// whole thing is encrypted with a key derived from the
        /// fingerprint plus the pepper.
        /// </summary>
        public const string Magic = "CSGL1";

        public class State
        {
            public DateTime FirstRun;
            public DateTime HighWater;
            public bool Activated;
            public string Key = "";
            /// <summary>Trial extensions, MAC-covered with the file.
            /// Empty when the file carries no extension block.</summary>
            public List<string> Extensions = new List<string>();
            /// <summary>Staff command codes; a block whose MAC fails is dropped.</summary>
            public List<string> Commands = new List<string>();
        }

        const long RegMask = 6502210611893687494L;

        public static string StateText(State st)
        {
            // The body lines must stay in this exact order and shape, because the parser rebuilds
            // the same five lines from the file and checks the MAC against them. Ticks are written
            // as plain integers, so the Kind of each DateTime is not kept.
            string body = Magic + "\n" + st.FirstRun.Ticks + "\n" + st.HighWater.Ticks
                + "\n" + (st.Activated ? "1" : "0") + "\n" + (st.Key ?? "") + "\n";
            string hmac = ToHex(Hmac(FileSecret, Encoding.UTF8.GetBytes(body)));
            bool ext = st.Extensions != null && st.Extensions.Count > 0;
            bool cmds = st.Commands != null && st.Commands.Count > 0;
            // With no extensions and no commands the file is the body plus its MAC, with no
            // trailing newline. That gives six lines, the minimum the parser accepts.
            if (!ext && !cmds) return body + hmac;
            // The X block is written whenever commands exist, even with an empty extension line,
            // because the parser looks for the C block only at fixed positions after a valid X
            // block.
            string older = body + hmac + "\nX\n"
                + (ext ? string.Join(" ", st.Extensions.ToArray()) : "") + "\n";
            // Each block's MAC covers everything before it, including earlier MACs. Editing any
            // earlier line therefore breaks every later block.
            string olderMac = older + ToHex(Hmac(FileSecret, Encoding.UTF8.GetBytes(older)));
            if (!cmds) return olderMac;
            // Commands are joined with spaces, so a command code must never contain a space or
            // newline, or it would split on reading.
            string cshap = olderMac + "\nC\n" + string.Join(" ", st.Commands.ToArray()) + "\n";
            return cshap + ToHex(Hmac(FileSecret, Encoding.UTF8.GetBytes(cshap)));
        }

        public static State ParseState(string text)
        {
            // The line positions below match the layout StateText writes: 0 to 4 are the body, 5
            // is its MAC, 6 to 8 are the X block and 9 to 11 are the C block.
            string[] l = text.Split('\n');
            if (l.Length < 6 || l[0] != Magic) return null;
            string body = l[0] + "\n" + l[1] + "\n" + l[2] + "\n" + l[3] + "\n" + l[4] + "\n";
            // A body MAC mismatch rejects the whole state, while a bad X or C block only drops
            // that block.
            if (ToHex(Hmac(FileSecret, Encoding.UTF8.GetBytes(body))) != l[5]) return null;
            var st = new State();
            // long.Parse throws on a bad number. DecryptState catches that and returns null.
            st.FirstRun = new DateTime(long.Parse(l[1]));
            st.HighWater = new DateTime(long.Parse(l[2]));
            st.Activated = l[3] == "1";
            st.Key = l[4];
            // "X\n<ext>\n<hmac>" where the block's own Hmac covers
            // the file body through its <ext> line, so an edited line
            // fails the check and the block is ignored
            if (l.Length >= 9 && l[6] == "X")
            {
                // This rebuilds the exact text StateText fed to the MAC, including the newline
                // before X.
                string oldBody = body + l[5] + "\nX\n" + l[7] + "\n";
                if (ToHex(Hmac(FileSecret, Encoding.UTF8.GetBytes(oldBody))) == l[8])
                {
                    // Empty items are skipped, so an empty extension line gives an empty list.
                    foreach (string item in l[7].Split(' '))
                        if (item.Length > 0) st.Extensions.Add(item);
                    // "C\n<commands>\n<hmac>" after the X block, covered the same way
                    if (l.Length >= 12 && l[9] == "C")
                    {
                        // The C block is trusted only inside a valid X block, because its MAC
                        // chains from the X block's MAC.
                        string cmdBody = oldBody + l[8] + "\nC\n" + l[10] + "\n";
                        if (ToHex(Hmac(FileSecret, Encoding.UTF8.GetBytes(cmdBody))) == l[11])
                            foreach (string item in l[10].Split(' '))
                                if (item.Length > 0) st.Commands.Add(item);
                    }
                }
            }
            return st;
        }

        public static byte[] StateKey(string fingerprint)
        {
            // The fingerprint bytes are followed by the pepper and hashed with SHA-256. That
            // yields exactly the 32 bytes AES-256 needs, and ties the file to this machine.
            byte[] fp = Encoding.UTF8.GetBytes(fingerprint);
            byte[] all = new byte[fp.Length + FileSecret.Length];
            Array.Copy(fp, 0, all, 0, fp.Length);
            Array.Copy(FileSecret, 0, all, fp.Length, FileSecret.Length);
            return Sha256(all);
        }

        public static byte[] EncryptState(string fingerprint, State st, byte[] iv)
        {
            byte[] data = Encoding.UTF8.GetBytes(StateText(st));
            byte[] enc = AesEncrypt(StateKey(fingerprint), data, iv);
            // The blob is the 16-byte IV in clear, then the ciphertext. DecryptState splits it at
            // the same offset.
            byte[] blob = new byte[16 + enc.Length];
            Array.Copy(iv, 0, blob, 0, 16);
            Array.Copy(enc, 0, blob, 16, enc.Length);
            return blob;
        }

        public static State DecryptState(string fingerprint, byte[] blob)
        {
            try
            {
                // 17 is the 16-byte IV plus at least one cipher byte. Shorter input cannot be a
                // state.
                if (blob == null || blob.Length < 17) return null;
                byte[] iv = new byte[16];
                Array.Copy(blob, 0, iv, 0, 16);
                byte[] enc = new byte[blob.Length - 16];
                Array.Copy(blob, 16, enc, 0, enc.Length);
                // A wrong fingerprint or pepper gives a different key. That usually fails on PKCS7
                // padding and is caught below, so a moved or damaged file reads as no state.
                byte[] data = AesDecrypt(StateKey(fingerprint), enc, iv);
                return ParseState(Encoding.UTF8.GetString(data));
            }
            catch { return null; }
        }

        public static string Obfuscate(long ticks)
        {
            return (ticks ^ RegMask).ToString("X");
        }

        public static long Deobfuscate(string s)
        {
            // Unparseable text reads as 0 ticks.
            try { return long.Parse(s,
                    System.Globalization.NumberStyles.HexNumber) ^ RegMask; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// The shop's outstanding request-code queue: a code is
    /// Asked when shown, Done once its key exists, Dropped when parked,
    /// and Acked when the portal confirms a dropped one.
    /// Append-only file, one tab-separated line per transition; folded
    /// in memory at startup and compacted past a size threshold.
    /// </summary>
    public sealed class LinkAskedBook
    {
        public const string FileName = "link-asked.tsv";

        public const string Asked = "ask";
        public const string DoneState = "done";
        public const string Dropped = "drop";
        public const string AckedState = "acked";

        public sealed class Item
        {
            public string Id = "";
            public string Kind = "";
            public long Amount;
            public DateTime AskedUtc;
            public string State = Asked;

            public Item Copy() { return (Item)MemberwiseClone(); }
        }

        readonly string _path;
        readonly object _gate = new object();
        readonly Dictionary<string, Item> _byId =
            new Dictionary<string, Item>(StringComparer.Ordinal);

        public LinkAskedBook(string path)
        {
            _path = path;
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) Load();
        }

        /// <summary>Record a show. Idempotent for an id that is still Asked with the same kind.</summary>
        public void Ask(string id, string kind, long amount, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_gate)
            {
                Item existing;
                // Re-asking with a different kind, or after Done, Dropped or Acked, replaces the
                // item with a fresh Asked one and a new time.
                if (_byId.TryGetValue(id, out existing)
                    && existing.State == Asked && existing.Kind == kind) return;
                // A null kind is stored as "" so the idempotence check compares like with like on
                // the next call.
                var it = new Item {
                    Id = id, Kind = kind ?? "", Amount = amount,
                    AskedUtc = nowUtc, State = Asked };
                _byId[id] = it;
                Append("ASK\t" + id + "\t" + it.Kind + "\t"
                    + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t"
                    + nowUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Asked or Dropped -> Done (the key was produced).</summary>
        public bool Done(string id) { return Move(id, DoneState, "DONE", Asked, Dropped); }
        /// <summary>Asked -> Dropped (parked).</summary>
        public bool Drop(string id) { return Move(id, Dropped, "DROP", Asked, null); }
        /// <summary>Dropped -> Acked (portal confirmed; key no longer needed).</summary>
        public bool Ack(string id) { return Move(id, AckedState, "ACK", Dropped, null); }

        bool Move(string id, string to, string tag, string from1, string from2)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_gate)
            {
                Item it;
                if (!_byId.TryGetValue(id, out it)) return false;
                // A null from2 never equals a state, since states are never null, so single-source
                // moves only accept from1.
                if (it.State != from1 && it.State != from2) return false;
                it.State = to;
                // The memory state changes before the append. If the write throws, memory and file
                // differ until restart.
                Append(tag + "\t" + id);
                return true;
            }
        }

        public string StateOf(string id)
        {
            lock (_gate)
            {
                Item it;
                return id != null && _byId.TryGetValue(id, out it) ? it.State : "";
            }
        }

        /// <summary>Items in a state, oldest ask first.</summary>
        public List<Item> InState(string state)
        {
            var list = new List<Item>();
            lock (_gate)
                foreach (Item it in _byId.Values)
                    if (it.State == state) list.Add(it.Copy());
            list.Sort((a, b) => a.AskedUtc.CompareTo(b.AskedUtc));
            return list;
        }

        /// <summary>Tests / tools: how many distinct codes are on file.</summary>
        public int Count { get { lock (_gate) return _byId.Count; } }

        void Append(string line)
        {
            if (string.IsNullOrEmpty(_path)) return;
            DurableFiles.Append(_path, line + "\r\n");
        }

        /// <summary>Past this many lines the file rewrites from memory,
        /// so it stays bounded.</summary>
        public const int CompactLines = 5000;

        void Load()
        {
            string[] lines = DurableFiles.ReadAllLinesShared(_path);
            foreach (string raw in lines)
            {
                string[] parts = raw.Split('\t');
                // Short or unknown lines are skipped, so a torn last line does not stop the load.
                if (parts.Length < 2) continue;
                Item it;
                switch (parts[0])
                {
                    case "ASK":
                        // An ASK line with missing fields is ignored. A bad amount or tick field
                        // parses as 0.
                        if (parts.Length < 5) break;
                        var fresh = new Item { Id = parts[1], Kind = parts[2],
                            State = Asked };
                        long.TryParse(parts[3], System.Globalization.NumberStyles.AllowLeadingSign,
                            System.Globalization.CultureInfo.InvariantCulture, out fresh.Amount);
                        long ticks;
                        long.TryParse(parts[4], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out ticks);
                        fresh.AskedUtc = new DateTime(ticks, DateTimeKind.Utc);
                        _byId[fresh.Id] = fresh;
                        break;
                    case "DONE":
                        // A transition for an id with no earlier ASK is ignored. The fold sets the
                        // state directly, without the Move source checks.
                        if (_byId.TryGetValue(parts[1], out it)) it.State = DoneState;
                        break;
                    case "DROP":
                        if (_byId.TryGetValue(parts[1], out it)) it.State = Dropped;
                        break;
                    case "ACK":
                        if (_byId.TryGetValue(parts[1], out it)) it.State = AckedState;
                        break;
                }
            }
            // Compaction runs only at load, so the file can grow past the limit during a long run.
            if (lines.Length > CompactLines) Compact();
        }

        /// <summary>Rewrite the file from the in-memory map; an acked code is
        /// written as a drop followed by its ack so the fold restores it.</summary>
        void Compact()
        {
            var sb = new System.Text.StringBuilder();
            // done/acked codes older than 2 days are dropped from the file and the map
            var cut = DateTime.UtcNow.AddDays(-2);
            var stale = new List<string>();
            foreach (Item it in _byId.Values)
                if (it.State != Asked && it.State != Dropped && it.AskedUtc < cut)
                { stale.Add(it.Id); continue; }
                else
                {
                    sb.Append("ASK\t").Append(it.Id).Append('\t').Append(it.Kind).Append('\t')
                        .Append(it.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        .Append('\t').Append(it.AskedUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        .Append("\r\n");
                    if (it.State == DoneState) sb.Append("DONE\t").Append(it.Id).Append("\r\n");
                    else if (it.State == Dropped) sb.Append("DROP\t").Append(it.Id).Append("\r\n");
                    else if (it.State == AckedState)
                        sb.Append("DROP\t").Append(it.Id).Append("\r\nACK\t").Append(it.Id).Append("\r\n");
                }
            // Removal happens after the loop, because a dictionary cannot be changed while it is
            // being enumerated.
            foreach (string id in stale) _byId.Remove(id);
            // The rewrite has no BOM and uses the same line format Load reads back.
            DurableFiles.Write(_path, new System.Text.UTF8Encoding(false).GetBytes(sb.ToString()));
        }
    }
}
