using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    public sealed class EmailCheckResult
    {
        public EmailVerdict Verdict;        // Ok / Suggest / Error
        public string Address = "";         // normalised: trimmed, domain lower-cased
        public string Domain = "";          // ASCII (punycode) domain, when the syntax passed
        public string Suggestion = "";      // when Verdict == Suggest
        public string Code = "";            // email_invalid / email_disposable / email_no_mail / email_suggest
        public string Reason = "";          // a language-free token, for logs and tests

        public bool Ok { get { return Verdict == EmailVerdict.Ok; } }

        /// <summary>What the operator sees.</summary>
        public string Message(bool arabic)
        {
            return EmailCheck.Message(Code, arabic, Suggestion);
        }

        internal static EmailCheckResult Fail(string address, string code, string reason)
        {
            return new EmailCheckResult { Verdict = EmailVerdict.Error, Address = address ?? "",
                                          Code = code, Reason = reason };
        }
    }

    /// <summary>Typo suggestion, syntax check, and the disposable-address check.</summary>
    public static class EmailCheck
    {
        /// <summary>The e-mail is not well formed.</summary>
        public const string Invalid = "email_invalid";
        /// <summary>A throw-away inbox service.</summary>
        public const string Disposable = "email_disposable";
        /// <summary>The domain cannot receive mail.</summary>
        public const string NoMail = "email_no_mail";
        /// <summary>"Did you mean x@gmail.com" — a suggestion, never a rejection.</summary>
        public const string SuggestCode = "email_suggest";

        // ---- normalisation ------------------------------------------------

        /// <summary>Clean up what arrived before anything is judged on it.
        /// Invisible marks go first, anywhere in the value; then a leading
        /// "mailto:" scheme. The domain is lower-cased and loses trailing dots;
        /// the local part keeps its case.</summary>
        public static string Normalize(string raw)
        {
            if (raw == null) return "";
            var s = new StringBuilder(raw.Length);
            foreach (char ch in raw) if (!Invisible(ch)) s.Append(ch);
            string v = s.ToString().Trim();
            // "mailto:" is stripped after the invisible marks, so a mark hidden inside the prefix
            // cannot stop the match.
            if (v.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                v = v.Substring(7).Trim();
            // The last "@" splits the value here, so only the part after it is lower-cased. Syntax
            // then refuses any value with more than one "@".
            int at = v.LastIndexOf('@');
            if (at < 0) return v;
            return v.Substring(0, at + 1)
                + v.Substring(at + 1).TrimEnd('.').ToLowerInvariant();
        }

        /// <summary>Zero-width characters, the byte-order mark and the
        /// bidirectional marks, embeddings and isolates.</summary>
        private static bool Invisible(char ch)
        {
            if (ch == '\u200B' || ch == '\u200C' || ch == '\u200D' || ch == '\u200E'
                || ch == '\u200F' || ch == '\uFEFF' || ch == '\u061C')
                return true;
            if (ch >= '\u202A' && ch <= '\u202E') return true;
            return ch >= '\u2066' && ch <= '\u2069';
        }

        // ---- the whole check ------------------------------------------------

        /// <summary>Syntax, then a typo suggestion (unless the operator chose to
        /// keep what was typed), then the disposable-domain check.</summary>
        public static EmailCheckResult Check(string raw, bool keepTyped = false)
        {
            EmailCheckResult r = Syntax(raw);
            if (!r.Ok)
            {
                // A single-label domain such as "gmailcom" fails syntax but may still be a typo
                // worth suggesting. Every other syntax failure is returned as it is.
                if (r.Reason == "no_dot" && !keepTyped)
                {
                    string fix = SuggestDomain(r.Domain);
                    if (fix != null) return Suggested(r, fix);
                }
                return r;
            }
            if (!keepTyped)
            {
                // The suggestion comes before the disposable check. A suggested address comes back
                // with verdict Suggest and is not checked against the lists.
                string fix = SuggestDomain(r.Domain);
                if (fix != null) return Suggested(r, fix);
            }
            if (IsDisposable(r.Domain))
            {
                r.Verdict = EmailVerdict.Error;
                r.Code = Disposable;
                r.Reason = "disposable";
            }
            return r;
        }

        private static EmailCheckResult Suggested(EmailCheckResult r, string domain)
        {
            int at = r.Address.LastIndexOf('@');
            r.Verdict = EmailVerdict.Suggest;
            r.Code = SuggestCode;
            r.Reason = "typo";
            // Relies on the address holding an "@", which any result that carries a suggestion
            // does.
            r.Suggestion = r.Address.Substring(0, at + 1) + domain;
            return r;
        }

        // ---- the provider list ---------------------------------------------

        private sealed class Provider
        {
            public string Name;     // the second-level label, e.g. "gmail"
            public string Domain;   // the only domain we ever suggest
            public bool Fuzzy;      // may also correct the label itself ("hotmai1" → "hotmail")
            public Provider(string name, string domain, bool fuzzy)
            { Name = name; Domain = domain; Fuzzy = fuzzy; }
        }

        // Labels of six or more letters may be corrected up to two edits away,
        // shorter ones only one.
        private static readonly Provider[] Providers = new Provider[]
        {
            new Provider("gmail",      "gmail.com",      true),
            new Provider("googlemail", "googlemail.com", true),
            new Provider("hotmail",    "hotmail.com",    true),
            new Provider("outlook",    "outlook.com",    true),
            new Provider("live",       "live.com",       false),
            new Provider("yahoo",      "yahoo.com",      true),
            new Provider("icloud",     "icloud.com",     true),
            new Provider("msn",        "msn.com",        false),
            new Provider("aol",        "aol.com",        false),
            new Provider("protonmail", "protonmail.com", true),
            new Provider("proton",     "proton.me",      true),
            new Provider("yandex",     "yandex.com",     true),
        };

        // Every real consumer domain, so it is never corrected onto anything else.
        private static readonly HashSet<string> RealDomains = new HashSet<string>(StringComparer.Ordinal)
        {
            "gmail.com", "googlemail.com",
            "hotmail.com", "hotmail.co.uk", "hotmail.fr", "hotmail.de", "hotmail.it",
            "hotmail.es", "hotmail.ca",
            "outlook.com", "outlook.sa", "outlook.fr", "outlook.de", "outlook.it",
            "outlook.es", "outlook.com.eg",
            "live.com", "live.co.uk", "live.fr", "live.de", "live.it", "live.ca",
            "yahoo.com", "yahoo.co.uk", "yahoo.fr", "yahoo.de", "yahoo.es",
            "yahoo.it", "yahoo.ca", "yahoo.co.jp",
            "ymail.com", "rocketmail.com",
            "icloud.com", "me.com", "mac.com",
            "msn.com", "aol.com",
            "proton.me", "protonmail.com", "protonmail.ch", "pm.me",
            "yandex.com", "yandex.ru", "ya.ru",
        };

        // Second-level labels the fuzzy check must never turn into a provider:
        // they are real names a few edits from one.
        private static readonly HashSet<string> NeverCorrect = new HashSet<string>(StringComparer.Ordinal)
        {
            "email", "ymail", "mail", "gmx", "zoho", "inbox", "fastmail",
            "hushmail", "rocketmail", "cloud", "aim", "me", "mac", "pm", "ya",
        };

        // Mistypings of ".com".
        private static readonly HashSet<string> ComTypos = new HashSet<string>(StringComparer.Ordinal)
        {
            "con", "cmo", "comm", "coom", "co", "cm", "om",
            "ocm", "vom", "xom", "cpm", "c0m", "comn", "cim", "cok",
            "com.com", "con.eg", "coml", "come", "colm", "cpom",
        };

        // ---- syntax --------------------------------------------

        /// <summary>Is this a well-formed address? Nothing is guessed and nothing
        /// is reworded. A non-ASCII domain is converted with
        /// <see cref="IdnMapping"/>; the local part is ASCII only.</summary>
        public static EmailCheckResult Syntax(string raw)
        {
            string addr = Normalize(raw);
            if (addr.Length == 0)
                return EmailCheckResult.Fail(addr, Invalid, "empty");

            // No whitespace or control characters anywhere.
            foreach (char ch in addr)
                if (char.IsWhiteSpace(ch) || char.IsControl(ch))
                    return EmailCheckResult.Fail(addr, Invalid, "space");

            int at = addr.IndexOf('@');
            // Only a single "@" is accepted; quoted local parts that could carry a second one are
            // not supported.
            if (at < 0 || at != addr.LastIndexOf('@'))
                return EmailCheckResult.Fail(addr, Invalid, "at");

            string local = addr.Substring(0, at);
            string domain = addr.Substring(at + 1);
            if (local.Length == 0 || local.Length > 64)       // RFC 5321 §4.5.3.1.1
                return EmailCheckResult.Fail(addr, Invalid, "local");

            // Ordinary atext; brackets and quotes are refused.
            foreach (char lc in local)
                if (!LocalChar(lc))
                    return EmailCheckResult.Fail(addr, Invalid, "local");

            if (local[0] == '.' || local[local.Length - 1] == '.' ||
                local.Contains(".."))
                return EmailCheckResult.Fail(addr, Invalid, "dots");

            if (domain.Length == 0)
                return EmailCheckResult.Fail(addr, Invalid, "domain");
            // A bracketed domain is the literal-IP form, refused.
            if (domain[0] == '[')
                return EmailCheckResult.Fail(addr, Invalid, "ip_literal");

            // Only a non-ASCII domain goes through IdnMapping. An ASCII one must already be
            // lower-case, which Normalize ensures.
            bool ascii = true;
            foreach (char dc in domain)
                if (dc > 127) { ascii = false; break; }
            if (!ascii)
            {
                try
                {
                    domain = new IdnMapping().GetAscii(domain).ToLowerInvariant();
                }
                catch (ArgumentException)
                {
                    return EmailCheckResult.Fail(addr, Invalid, "domain");
                }
                // The address is rebuilt with the punycode domain, so the length limits below
                // measure what would be sent.
                addr = local + "@" + domain;
            }

            // 253 is the longest DNS name and 254 the longest forward path.
            if (domain.Length > 253 || addr.Length > 254)
                return EmailCheckResult.Fail(addr, Invalid, "length");

            string[] labels = domain.Split('.');
            foreach (string label in labels)
            {
                if (label.Length == 0)
                    return EmailCheckResult.Fail(addr, Invalid, "dots");
                if (label.Length > 63)
                    return EmailCheckResult.Fail(addr, Invalid, "domain");
                foreach (char ch in label)
                    if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '-')
                        return EmailCheckResult.Fail(addr, Invalid, "domain");
                if (label[0] == '-' || label[label.Length - 1] == '-')
                    return EmailCheckResult.Fail(addr, Invalid, "domain");
            }

            bool numeric = true;
            foreach (string label in labels)
                foreach (char ch in label)
                    if (ch < '0' || ch > '9') { numeric = false; break; }
            if (numeric)
                return EmailCheckResult.Fail(addr, Invalid, "ip_literal");
            if (labels.Length < 2)
            {
                var no = EmailCheckResult.Fail(addr, Invalid, "no_dot");
                // Only this failure carries its domain, which Check uses for the typo suggestion.
                no.Domain = domain;
                return no;
            }

            /* The TLD is letters only, at least two of them, or a punycode
             * label with at least one character after "xn--". */
            string tld = labels[labels.Length - 1];
            // "xn--" needs more than four characters, so the bare prefix is refused.
            bool tldOk = tld.StartsWith("xn--", StringComparison.Ordinal)
                ? tld.Length > 4 : tld.Length >= 2;
            if (tldOk && !tld.StartsWith("xn--", StringComparison.Ordinal))
                foreach (char ch in tld)
                    if (ch < 'a' || ch > 'z') { tldOk = false; break; }
            if (!tldOk)
                return EmailCheckResult.Fail(addr, Invalid, "tld");

            var ok = new EmailCheckResult();
            ok.Verdict = EmailVerdict.Ok;
            ok.Address = addr;
            ok.Domain = domain;
            return ok;
        }

        private static bool LocalChar(char ch)
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') ||
                (ch >= '0' && ch <= '9'))
                return true;
            // The dot is allowed here; its placement is checked separately above.
            return "!#$%&'*+-/=?^_`{|}~.".IndexOf(ch) >= 0;
        }

        // ---- typo suggestion ------------------------------------------------

        /// <summary>The suggested domain for this one, or null. A domain already
        /// on the list of real ones is left alone.</summary>
        public static string SuggestDomain(string domain)
        {
            string d = (domain ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            if (d.Length == 0 || RealDomains.Contains(d))
                return null;                                  // already a real provider
            int dotAt = d.IndexOf('.');
            string first = dotAt < 0 ? d : d.Substring(0, dotAt);
            string rest = dotAt < 0 ? "" : d.Substring(dotAt + 1);
            // Domains with more than three labels are never corrected.
            if (rest.Split('.').Length > 2)
                return null;

            // A missing dot before "com" (gmailcom).
            if (dotAt < 0 && first.Length > 3 && first.EndsWith("com", StringComparison.Ordinal))
            {
                Provider a = Match(first.Substring(0, first.Length - 3));
                if (a != null && a.Domain.EndsWith(".com", StringComparison.Ordinal))
                    return a.Domain;
            }

            Provider p = Match(first);
            if (p == null)
                return null;                                  // not a consumer provider

            string tail = p.Domain.Substring(p.Domain.IndexOf('.') + 1);
            // An exact label with a different real ending, such as "gmail.org", is left alone.
            // Only the provider's own ending or a ".com" typo is corrected.
            if (rest.Length != 0 && rest != tail &&
                !(tail == "com" && ComTypos.Contains(rest)))
                return null;                                  // a different real domain — leave it alone
            return p.Domain == d ? null : p.Domain;           // already right (`gmail.com`) — say nothing
        }

        /// <summary>The one provider the operator's label is a typo of, or null.
        /// Exact name first; then the nearest fuzzy provider within its limit.
        /// A tie between two different providers means no suggestion.</summary>
        private static Provider Match(string sld)
        {
            if (sld.Length == 0)
                return null;
            foreach (Provider p in Providers)
                if (p.Name == sld)
                    return p;
            // An exact provider name wins first. Only the fuzzy path is barred for these labels.
            if (NeverCorrect.Contains(sld))
                return null;
            Provider best = null;
            int bd = int.MaxValue;
            bool tie = false;
            foreach (Provider p in Providers)
            {
                if (!p.Fuzzy) continue;
                int limit = p.Name.Length >= 6 ? 2 : 1;
                // The length gap alone can rule a provider out before the distance is computed.
                if (Math.Abs(p.Name.Length - sld.Length) > limit) continue;
                int d = Distance(sld, p.Name);
                if (d > limit)
                    continue;
                // Two edits away only when the first letter matches.
                if (d == 2 && sld[0] != p.Name[0]) continue;

                if (d < bd)
                {
                    best = p;
                    bd = d;
                    tie = false;
                }
                else if (d == bd && best != null && best.Domain != p.Domain)
                    tie = true;
            }
            return tie ? null : best;
        }

        /// <summary>Restricted Damerau-Levenshtein distance: substitution,
        /// insertion, deletion and adjacent transposition each cost one.</summary>
        public static int Distance(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            var m = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) m[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) m[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int same = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    int d = Math.Min(Math.Min(
                        m[i - 1, j] + 1, m[i, j - 1] + 1), m[i - 1, j - 1] + same);
                    // An adjacent swap such as "gmial" to "gmail" costs one edit rather than two.
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d = Math.Min(d, m[i - 2, j - 2] + 1);
                    m[i, j] = d;
                }
            }
            return m[a.Length, b.Length];
        }

        // ---- disposable domains ---------------------------------------------

        private static readonly object _lock = new object();
        private static HashSet<string> _block;
        private static HashSet<string> _allow;

        /// <summary>How many throwaway domains the local list carries.</summary>
        public static int DisposableCount { get { Load(); return _block.Count; } }

        /// <summary>Is this the domain of a throwaway inbox service? Checked
        /// against the lists shipped as resources only.</summary>
        public static bool IsDisposable(string domain)
        {
            Load();
            return Listed(domain, _block, _allow);
        }

        /// <summary>One list, every subdomain of a listed host listed too. The
        /// allowlist wins over the blocklist at every step.</summary>
        internal static bool Listed(string domain, HashSet<string> block,
            HashSet<string> allow)
        {
            string d = (domain ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            if (d.Length == 0) return false;
            while (true)
            {
                // At each level the allowlist is checked before the blocklist. Example: with
                // "x.com" allowed and "com" blocked, nothing under "x.com" is flagged.
                if (allow.Contains(d)) return false;
                if (block.Contains(d)) return true;
                int dot = d.IndexOf('.');
                // Walk up only while at least two labels remain, so a listed
                // TLD never lists every domain under it.
                if (dot < 0 || d.IndexOf('.', dot + 1) < 0) return false;
                d = d.Substring(dot + 1);
            }
        }

        private static void Load()
        {
            // This is double-checked locking. _allow is assigned before _block, so a reader that
            // sees _block set also sees _allow.
            if (_block != null) return;
            lock (_lock)
            {
                if (_block != null) return;               // another thread won it
                var allow = Read("ZalteRio.EmailLists.allowlist.conf");
                foreach (string real in RealDomains)
                    allow.Add(real);                      // a provider is never blocked
                _allow = allow;
                _block = Read("ZalteRio.EmailLists.disposable_email_blocklist.conf");
            }
        }

        private static HashSet<string> Read(string resource)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            var stream = typeof(EmailCheck).Assembly.GetManifestResourceStream(resource);
            if (stream == null) return set;               // no list shipped: nothing flagged
            using (var r = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    // The entries are lower-cased to match the lower-cased lookup in Listed.
                    set.Add(line.ToLowerInvariant());
                }
            }
            return set;
        }

        // ---- the operator's words ---------------------------------------------

        /// <summary>The sentence for a code.</summary>
        public static string Message(string code, bool arabic, string suggestion = "")
        {
            return MessageIn(code, arabic ? L.ArabicLocale : "en", suggestion);
        }

        /// <summary>The same sentence in one resolved language: "ar" gets the
        /// standard Arabic wording, any other Arabic locale the colloquial one,
        /// everything else English.</summary>
        public static string MessageIn(string code, string locale, string suggestion = "")
        {
            // The exact locale "ar" gets the standard wording. Other "ar…" locales fall through to
            // the colloquial branch below.
            if (locale == "ar")
                switch (code ?? "")
                {
                    case Invalid:    return "عنوان البريد الإلكتروني غير صحيح — راجعه (مثل name@gmail.com)";
                    case Disposable: return "هذا بريد مؤقت يُحذف بعد قليل — اكتب بريدك الحقيقي الذي تستخدمه";
                    case NoMail:     return "هذا النطاق لا يستقبل رسائل البريد — راجع الجزء الذي بعد @";
                    case SuggestCode:
                        return string.IsNullOrEmpty(suggestion)
                            ? "يبدو أن في عنوان البريد خطأً إملائياً — راجعه"
                            : "هل تقصد " + suggestion + "؟";
                    default: return "";
                }
            bool ar = locale != null && locale.StartsWith("ar", StringComparison.Ordinal);
            switch (code ?? "")
            {
                case Invalid:
                    return ar ? "الإيميل ده مكتوب غلط — راجعه كده (زي name@gmail.com)"
                              : "This e-mail address isn't valid — please check it (like name@gmail.com)";
                case Disposable:
                    return ar ? "ده إيميل مؤقت بيتمسح بعد شوية — اكتب إيميلك الحقيقي اللي بتفتحه"
                              : "That's a temporary (throwaway) e-mail address — please use your real one";
                case NoMail:
                    return ar ? "الدومين ده مش بيستقبل إيميلات — راجع الجزء اللي بعد @"
                              : "This domain can't receive e-mail — check the part after the @";
                case SuggestCode:
                    if (string.IsNullOrEmpty(suggestion))
                        return ar ? "شكل الإيميل فيه غلطة في الكتابة — راجعه كده"
                                  : "The e-mail address looks mistyped — please check it";
                    return ar ? "قصدك " + suggestion + "؟"
                              : "Did you mean " + suggestion + "?";
                default: return "";
            }
        }
    }
}
