using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    /// <summary>One channel's consent row as the module stores it inside a customer's blob.</summary>
    public sealed class CrmConsentEntry
    {
        /// <summary>Whether marketing may be sent on this channel: <c>yes</c> or <c>no</c>.</summary>
        public string State = "";

        /// <summary>When consent was recorded or withdrawn.</summary>
        public string At = "";

        /// <summary>Where it came from: <see cref="CrmConsent.SrcCounter"/>, <c>online_shop</c>, <c>whatsapp</c>, <c>reply_stop</c>, <c>unsubscribe</c> or <c>import</c>.</summary>
        public string Source = "";

        /// <summary>Which login recorded it.</summary>
        public string By = "";

        /// <summary>Convenience for the common test — whether <see cref="State"/> is the affirmative one.</summary>
        public bool Yes { get { return State == CrmConsent.Yes; } }
    }

    /// <summary>
    /// The consent model, and the reply-STOP word list, expressed once so the module's data write, its reply-STOP rule and its outbound gate do not each
    /// carry their own copy of what counts as consent.
    /// <para>Consent is stored per channel, and only an explicit <c>yes</c> opens a channel: no row, or a <c>no</c>, reads as
    /// "do not send" — which is why the outbound gate is a yes-test, not a no-test. Refusal is
    /// recorded rather than left as an absence because "asked and refused" and "never asked" are different truths.</para>
    /// </summary>
    public static class CrmConsent
    {
        /// <summary>The only two states a channel's consent row can hold.</summary>
        public const string Yes = "yes";
        /// <summary>
        /// Only "yes" opens a channel; "no" and any other text both block it.
        /// </summary>
        public const string No = "no";

        /// <summary>A consent was recorded at the counter, on paper or in conversation.</summary>
        public const string SrcCounter = "counter";

        /// <summary>A consent was recorded by the online shop's own sign-up, not by a member at a till.</summary>
        public const string SrcOnline = "online_shop";

        /// <summary>A consent was recorded from an incoming WhatsApp message.</summary>
        public const string SrcWhatsApp = "whatsapp";

        /// <summary>The customer replied STOP to an outbound broadcast — recorded as a refusal, never as an absence.</summary>
        public const string SrcStop = "reply_stop";

        /// <summary>The customer clicked the unsubscribe link on a broadcast message.</summary>
        public const string SrcUnsubscribe = "unsubscribe";

        /// <summary>Brought in from another system, not asserted at any till.</summary>
        public const string SrcImport = "import";

        /// <summary>Every source this till's writers use, for a dropdown or a report's filter.</summary>
        public static readonly string[] Sources = { SrcCounter, SrcOnline, SrcWhatsApp, SrcStop, SrcUnsubscribe, SrcImport };

        /// <summary>True for a source listed in <see cref="Sources"/>.</summary>
        public static bool KnownSource(string s) { return Array.IndexOf(Sources, s ?? "") >= 0; }

        /// <summary>
        /// Does this customer's consent row allow an outbound send on this channel — note, not a channel-wide switch: every customer is asked, and
        /// recorded, separately.
        /// </summary>
        public static bool MaySend(IDictionary<string, CrmConsentEntry> consent, string channel)
        {
            // No consent map at all blocks sending.
            if (consent != null)
            {
                CrmConsentEntry row;
                // A missing row, a null row or any state but "yes" reads as no send.
                if (consent.TryGetValue(channel ?? "", out row) && row != null) return row.Yes;
            }
            return false;
        }

        /// <summary>
        /// Is inbound text an opt-out: "stop", "unsubscribe", or an equivalent in the till's other languages, so a customer on a non-English
        /// sign-up is not waved through. Matching is exact on the normalised whole message (not a substring search),
        /// because finding "stop" inside an ordinary order-related sentence would silently unsubscribe the wrong customer.
        /// </summary>
        public static bool IsStop(string text)
        {
            string t = Norm(text);
            // The whole message must equal a stop phrase after normalising; more than 30
            // characters is never a stop.
            return t.Length > 0 && t.Length <= 30 && StopWords.Contains(t);
        }

        /// <summary>
        /// Folds a word down for matching: lower case, the Arabic alef forms "أ" and "آ" folded onto "ا", "ى" onto "ي", the tatweel and
        /// the Arabic diacritics removed, punctuation and symbols dropped, and every run of whitespace reduced to a single space.
        /// </summary>
        public static string Norm(string text)
        {
            var sb = new System.Text.StringBuilder();
            // Lower-casing comes before folding, so "STOP!" normalises to "stop".
            foreach (char ch in (text ?? "").Trim().ToLowerInvariant())
            {
                char c = ch;
                if (c == 'أ' || c == 'آ') c = 'ا';
                if (c == 'ى') c = 'ي';
                if (c == 'ـ') continue;                      // tatweel
                // Arabic diacritics from fathatan to sukun are dropped, so vowelled and bare
                // spellings match.
                if (c >= '\u064B' && c <= '\u0652') continue; // fathatan..sukun
                // Dropping punctuation makes "opt-out" read as "optout" and "stop." as "stop".
                if (char.IsPunctuation(c) || char.IsSymbol(c)) continue;
                // Only one space is added per run and none at the start, so spacing cannot defeat
                // a match.
                if (char.IsWhiteSpace(c)) { if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' '); continue; }
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>The phrases a customer types to withdraw consent, matched whole; each is also held in its <see cref="Norm"/>ed form.</summary>
        static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.Ordinal)
        {
            // English
            "stop", "stopall", "unsubscribe", "unsub", "cancel", "optout", "opt out", "remove", "stop messages",
            // Arabic
            "الغاء", "إلغاء", "الغى", "الغي", "إلغي", "وقف", "ايقاف", "إيقاف", "توقف", "بطل", "كفاية", "الغاء الاشتراك", "إلغاء الاشتراك", "stop ya", "ستوب",
            // Hindi
            "बंद", "बंद करो", "बंद करें", "रोकें", "रोको", "अनसब्सक्राइब",
            // Urdu
            "بند", "بند کریں", "بند کرو", "روکیں",
            // Malayalam
            "നിർത്തുക", "നിർത്ത്", "നിർത്തൂ",
            // Bengali
            "বন্ধ", "বন্ধ করুন", "থামুন",
        };

        static CrmConsent()
        {
            // A copy is iterated while adding, so "إلغاء" also matches its folded form "الغاء".
            foreach (string w in StopWords.ToList()) StopWords.Add(Norm(w));
        }
    }
}
