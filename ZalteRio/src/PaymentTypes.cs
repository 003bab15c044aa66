namespace ZalteRio
{
    /// <summary>What actually happened at the terminal, in the shop's terms.</summary>
    public sealed class PaymentResult
    {
        private string _provider = "";
        private string _ref = "";
        private string _auth = "";
        private string _scheme = "";
        private string _last4 = "";
        private string _terminal = "";
        private string _rrn = "";
        private string _message = "";
        private string _raw = "";
        private string _currency = "";

        public PaymentOutcome Outcome = PaymentOutcome.Unknown;

        /// <summary>
        /// The shop's own key, echoed back. The only way an answer can be matched to the
        /// sale it belongs to.
        /// </summary>
        public string Key = "";

        public string Provider
        {
            get { return _provider; }
            set { _provider = CardMask.Code(value, 32); }
        }

        /// <summary>Provider reference — Stripe PaymentIntent, Adyen pspReference, the terminal's own id.</summary>
        public string Ref
        {
            get { return _ref; }
            set
            {
                // Set Masked before storing, so the flag survives a value that is cut to 80
                // characters after masking.
                if (CardMask.HasPan(value)) { Masked = true; }
                _ref = CardMask.Text(value, 80);
            }
        }

        public string AuthCode
        {
            get { return _auth; }
            set { _auth = CardMask.Code(value, 12); }
        }

        public string Scheme
        {
            get { return _scheme; }
            set { _scheme = CardMask.Scheme(value); }
        }

        public string Last4
        {
            get { return _last4; }
            set { _last4 = CardMask.Last4(value); }
        }

        public string TerminalId
        {
            get { return _terminal; }
            set { _terminal = CardMask.Code(value, 24); }
        }

        public string Rrn
        {
            get { return _rrn; }
            set
            {
                if (CardMask.HasPan(value)) { Masked = true; }
                _rrn = CardMask.Text(value, 24);
            }
        }

        /// <summary>When the terminal reports it, and when it happened — "already approved at 14:32".</summary>
        public string At = "";

        public string Message
        {
            get { return _message; }
            set { _message = CardMask.Text(value, 200); }
        }

        /// <summary>For Unknown, the provider's own status text.</summary>
        public string RawStatus
        {
            get { return _raw; }
            set { _raw = CardMask.Text(value, 200); }
        }

        /// <summary>"pay_msg_declined" and the like, for the screen. The text above is the terminal's and the gateway's.</summary>
        public string MessageKey = "";

        public long AmountMinor;

        public string Currency
        {
            get { return _currency; }
            // Code keeps only letters, digits and "-_.", so " usd " becomes "USD"; longer input is
            // cut to three characters.
            set { _currency = CardMask.Code(value, 3).ToUpperInvariant(); }
        }

        /// <summary>False when the answer could not be verified.</summary>
        public bool Verified = true;

        /// <summary>
        /// True when a raw card number appeared in the reference or the RRN and has been blanked.
        /// </summary>
        public bool Masked;

        public bool Approved { get { return Outcome == PaymentOutcome.Approved; } }

        public static PaymentResult Of(PaymentOutcome outcome, string provider, string key)
        {
            // Going through the Provider setter means even the factory's provider name is filtered
            // to letters, digits and "-_." and cut to 32.
            return new PaymentResult { Outcome = outcome, Provider = provider, Key = key ?? "" };
        }

        /// <summary>The request never left. Assume nothing.</summary>
        public static PaymentResult NotSent(string provider, string key, string messageKey)
        {
            var r = Of(PaymentOutcome.NotSent, provider, key);
            r.MessageKey = messageKey ?? "";
            return r;
        }

        public static PaymentResult Unknown(string provider, string key, string raw)
        {
            var r = Of(PaymentOutcome.Unknown, provider, key);
            r.RawStatus = raw;
            r.MessageKey = "pay_msg_unknown";
            return r;
        }

        public JsonObj ToJson()
        {
            var o = JsonText.Obj()
                .Set("outcome", OutcomeName(Outcome))
                .Set("provider", Provider);
            if (Key.Length > 0) { o.Set("key", Key); }
            if (Ref.Length > 0) { o.Set("ref", Ref); }
            if (AuthCode.Length > 0) { o.Set("auth", AuthCode); }
            if (Scheme.Length > 0) { o.Set("scheme", Scheme); }
            if (Last4.Length > 0) { o.Set("last4", Last4); }
            if (TerminalId.Length > 0) { o.Set("tid", TerminalId); }
            if (Rrn.Length > 0) { o.Set("rrn", Rrn); }
            if (At.Length > 0) { o.Set("at", At); }
            if (Message.Length > 0) { o.Set("message", Message); }
            if (MessageKey.Length > 0) { o.Set("message_key", MessageKey); }
            if (RawStatus.Length > 0) { o.Set("raw", RawStatus); }
            // Zero is left out, so a missing "amount" reads back as 0 in FromJson.
            if (AmountMinor != 0) { o.Set("amount", AmountMinor); }
            if (Currency.Length > 0) { o.Set("currency", Currency); }
            // Only the non-default values of the two flags are written; FromJson reads a missing
            // "verified" as true and a missing "masked" as false.
            if (!Verified) { o.Set("verified", false); }
            if (Masked) { o.Set("masked", true); }
            return o;
        }

        public static PaymentResult FromJson(object o)
        {
            if (o == null) { return null; }
            // Every string goes back through its setter, so stored JSON is masked again on the way
            // in.
            var r = new PaymentResult
            {
                Outcome = ParseOutcome(JsonText.Str(o, "outcome")),
                Provider = JsonText.Str(o, "provider"),
                Key = JsonText.Str(o, "key"),
                Ref = JsonText.Str(o, "ref"),
                AuthCode = JsonText.Str(o, "auth"),
                Scheme = JsonText.Str(o, "scheme"),
                Last4 = JsonText.Str(o, "last4"),
                TerminalId = JsonText.Str(o, "tid"),
                Rrn = JsonText.Str(o, "rrn"),
                At = JsonText.Str(o, "at"),
                Message = JsonText.Str(o, "message"),
                MessageKey = JsonText.Str(o, "message_key"),
                RawStatus = JsonText.Str(o, "raw"),
                AmountMinor = JsonText.Long(o, "amount"),
                Currency = JsonText.Str(o, "currency"),
                Verified = JsonText.Bool(o, "verified", true),
            };
            // The setters for Ref and Rrn may already have set Masked on a card number they found;
            // the stored flag can only add to that, never clear it.
            r.Masked = r.Masked || JsonText.Bool(o, "masked");
            return r;
        }

        public static string OutcomeName(PaymentOutcome o)
        {
            switch (o)
            {
                case PaymentOutcome.Approved: return "approved";
                case PaymentOutcome.Declined: return "declined";
                case PaymentOutcome.Cancelled: return "cancelled";
                case PaymentOutcome.NotSent: return "not_sent";
                default: return "unknown";
            }
        }

        public static PaymentOutcome ParseOutcome(string s)
        {
            // Anything unrecognised, empty or null reads as Unknown, never as Approved.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "approved": return PaymentOutcome.Approved;
                case "declined": return PaymentOutcome.Declined;
                case "cancelled": return PaymentOutcome.Cancelled;
                case "not_sent": return PaymentOutcome.NotSent;
                default: return PaymentOutcome.Unknown;
            }
        }
    }

    /// <summary>
    /// Keeps the card number out of the shop.
    ///
    /// • A Luhn-valid run of 13–19 digits is starred out but for its last four.
    /// • The value after a label for a secret — CVV, PIN, expiry, track — is blanked.
    /// </summary>
    public static class CardMask
    {
        public static string Last4(string s)
        {
            if (s == null) { return ""; }
            var d = new System.Text.StringBuilder();
            foreach (var ch in s) { if (ch >= '0' && ch <= '9') { d.Append(ch); } }
            // Fewer than four digits gives an empty string rather than a short tail; "4111 1111
            // 1111 1234" gives "1234".
            return d.Length >= 4 ? d.ToString(d.Length - 4, 4) : "";
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '-', '_' and '.', then masks and cuts to max like any
        /// text.
        /// </summary>
        public static string Code(string s, int max)
        {
            if (s == null) { return ""; }
            var b = new System.Text.StringBuilder();
            foreach (var ch in s.Trim())
            {
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                    || ch == '-' || ch == '_' || ch == '.') { b.Append(ch); }
            }
            return Text(b.ToString(), max);
        }

        /// <summary>A brand - "VISA", "MASTERCARD". Letters and digits only, and a value that is itself a card number is refused outright.</summary>
        public static string Scheme(string s)
        {
            if (s == null) { return ""; }
            var b = new System.Text.StringBuilder();
            foreach (var ch in s.Trim().ToUpperInvariant())
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) { b.Append(ch); }
            }
            // The cut to 20 comes before the card number check, so a longer run is checked on its
            // first 20 characters only.
            var v = b.Length > 20 ? b.ToString(0, 20) : b.ToString();
            return HasPan(v) ? "" : v;
        }

        public static string Text(string s, int max)
        {
            if (s == null) { return ""; }
            // Line breaks and tabs become spaces first, so a stored field is always one line.
            var t = s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Secrets are blanked before card numbers, so a value after "track" is starred as a
            // whole rather than keeping its last four digits.
            t = MaskSecrets(t);
            t = MaskPans(t);
            // A max of zero or less means no limit.
            return max > 0 && t.Length > max ? t.Substring(0, max) : t;
        }

        /// <summary>
        /// A value holds a card number exactly when masking would change it.
        /// </summary>
        public static bool HasPan(string s) { return s != null && MaskPans(s) != s; }

        public static bool Luhn(string digits)
        {
            if (string.IsNullOrEmpty(digits)) { return false; }
            var sum = 0;
            var dbl = false;
            for (var i = digits.Length - 1; i >= 0; i--)
            {
                var d = digits[i] - '0';
                if (d < 0 || d > 9) { return false; }
                // Every second digit from the right is doubled and 9 is taken off when the result
                // passes 9; "79927398713" sums to 70 and passes.
                if (dbl) { d *= 2; if (d > 9) { d -= 9; } }
                sum += d;
                dbl = !dbl;
            }
            return sum % 10 == 0;
        }

        public static string MaskPans(string s)
        {
            if (string.IsNullOrEmpty(s)) { return s ?? ""; }
            var outp = new System.Text.StringBuilder(s.Length);
            var i = 0;
            while (i < s.Length)
            {
                if (!IsDigit(s[i])) { outp.Append(s[i]); i++; continue; }
                var j = i;
                var digits = new System.Text.StringBuilder();
                while (j < s.Length)
                {
                    if (IsDigit(s[j])) { digits.Append(s[j]); j++; continue; }
                    // A single space or dash joins two digit groups, so "4111 1111 1111 1111"
                    // counts as one run of 16 digits; a trailing or doubled separator ends the
                    // run.
                    if ((s[j] == ' ' || s[j] == '-') && j + 1 < s.Length && IsDigit(s[j + 1]) && j > i) { j++; continue; }
                    break;
                }
                var run = s.Substring(i, j - i);
                // When nothing in the run is masked, it is copied back exactly as written,
                // separators included.
                if (!MaskRun(outp, run, digits.ToString())) { outp.Append(run); }
                i = j;
            }
            return outp.ToString();
        }

        private static bool MaskRun(System.Text.StringBuilder outp, string run, string digits)
        {
            // Under 13 digits nothing can be a card number.
            if (digits.Length < 13) { return false; }
            // The whole run is a card number — a PAN is 13–19 digits.
            if (digits.Length <= 19 && Luhn(digits) && LikelyIin(digits)) { outp.Append(Stars(digits)); return true; }
            // An unbroken run of up to 19 digits that is not itself a card number is left alone.
            // In a separated run a card number must start and end at a group boundary.
            var separated = run.Length != digits.Length;
            // An unbroken run of up to 19 digits has already been checked as a whole above.
            if (!separated && digits.Length <= 19) { return false; }
            var marks = new System.Collections.Generic.HashSet<int>();
            if (separated)
            {
                // Marks hold the digit counts at which a group starts or ends; "4111 1111 1111
                // 1111 22" gives 0, 4, 8, 12, 16 and 18.
                var n = 0; marks.Add(0);
                foreach (var ch in run) { if (IsDigit(ch)) { n++; } else { marks.Add(n); } }
                marks.Add(n);
            }
            // The longest candidate is tried first, and only the first match is starred; the
            // digits on either side stay.
            for (var l = System.Math.Min(19, digits.Length); l >= 13; l--)
            {
                for (var start = 0; start + l <= digits.Length; start++)
                {
                    if (separated && (!marks.Contains(start) || !marks.Contains(start + l))) { continue; }
                    var cut = digits.Substring(start, l);
                    if (!Luhn(cut) || !LikelyIin(cut)) { continue; }
                    // Separators in the run are dropped from the output; only digits and stars
                    // remain.
                    outp.Append(digits.Substring(0, start)).Append(Stars(cut)).Append(digits.Substring(start + l));
                    return true;
                }
            }
            return false;
        }

        // Card numbers of the common schemes start with 2 to 6: Mastercard, Amex, Visa, Discover.
        private static bool LikelyIin(string digits) { return digits[0] >= '2' && digits[0] <= '6'; }
        private static string Stars(string digits) { return new string('*', digits.Length - 4) + digits.Substring(digits.Length - 4); }
        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        /// <summary>Labels whose value is a secret.</summary>
        private static readonly string[] SecretWords = { "cvv2", "cvc2", "cvv", "cvc", "cid", "pinblock", "pin_block", "pin", "track1", "track2", "track", "expirydate", "expiry_date", "expiry", "exp_month", "exp_year", "expdate", "exp_date", "exp" };

        /// <summary>
        /// Blanks the value after a word that means a secret — "CVV 385", "pin=4821",
        /// "EXP: 12/29", "track: %B4111…". A PIN or CVV is never ours to store.
        /// </summary>
        public static string MaskSecrets(string s)
        {
            if (string.IsNullOrEmpty(s)) { return s ?? ""; }
            var lower = s.ToLowerInvariant();
            var outp = new System.Text.StringBuilder(s.Length);
            var i = 0;
            while (i < s.Length)
            {
                string hit = null;
                // A label must begin a word, so "recvv" never matches "cvv".
                if (i == 0 || !char.IsLetterOrDigit(s[i - 1]))
                {
                    // The list order matters: longer labels such as "cvv2" and "pinblock" come
                    // before their prefixes, but the letter-or-digit check after the label also
                    // stops a prefix from matching.
                    foreach (var w in SecretWords)
                    {
                        if (string.CompareOrdinal(lower, i, w, 0, w.Length) != 0) { continue; }
                        // A label must end a word, so "pinned" does not count as "pin".
                        if (i + w.Length < s.Length && char.IsLetterOrDigit(s[i + w.Length])) { continue; }
                        hit = w; break;
                    }
                }
                if (hit == null) { outp.Append(s[i]); i++; continue; }
                var j = i + hit.Length;
                var k = j;
                var sep = false;
                // Spaces, quotes and ':' or '=' between label and value are kept; a ':' or '='
                // anywhere among them counts as a separator.
                while (k < s.Length && (s[k] == ' ' || s[k] == '"' || s[k] == '\'' || s[k] == ':' || s[k] == '=')) { if (s[k] == ':' || s[k] == '=') { sep = true; } k++; }
                var e = k;
                // The value runs over letters, digits and the track characters '/', '-', '^', '?',
                // ';', '%' and '='; "12/29" and "%B4111^..." are each blanked whole.
                while (e < s.Length && (char.IsLetterOrDigit(s[e]) || s[e] == '/' || s[e] == '-' || s[e] == '^' || s[e] == '?' || s[e] == ';' || s[e] == '%' || s[e] == '=')) { e++; }
                // The value must follow after a space or a separator; without ':' or '=' it
                // must start with a digit, so prose such as "expiry soon" stays.
                if (k == j || e == k || (!sep && !IsDigit(s[k]))) { outp.Append(s, i, hit.Length); i = j; continue; }
                // The label and what follows it are kept, and only the value becomes "***";
                // "pin=4821" becomes "pin=***".
                outp.Append(s, i, k - i).Append("***");
                i = e;
            }
            return outp.ToString();
        }
    }
}
