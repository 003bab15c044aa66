using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>
    /// The messages a merchant is shown when their shop is at risk of closing.  The pack
    /// carries every language this release knows: a hello with and without a name, a
    /// subject, and one message per risk code in each language.
    /// </summary>
    public sealed class RiskMessages
    {
        /// <summary>Languages the pack ships, in the pack's own order.</summary>
        public readonly List<string> Languages = new List<string>();

        // raw[code][lang]
        readonly Dictionary<string, Dictionary<string, string>> _messages = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // subject[lang]
        readonly Dictionary<string, string> _subject = new Dictionary<string, string>(StringComparer.Ordinal);
        // hello[lang].name / hello[lang].none
        readonly Dictionary<string, string> _helloName = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A language can have a name form without a plain form; Problems reports whichever is
        /// missing.
        /// </summary>
        readonly Dictionary<string, string> _helloNone = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Placeholders this release recognises.</summary>
        public static readonly string[] Placeholders = new string[]
        {
            "hello", "name", "shop", "brand", "online", "date", "days",
            "billing", "email_link", "app"
        };

        /// <summary>
        /// Only lower-case letters and underscores form a token. "{Name}" or "{x1}" are left as
        /// literal text, and the placeholder scan does not report them.
        /// </summary>
        static readonly Regex Token = new Regex(@"\{([a-z_]+)\}", RegexOptions.CultureInvariant);

        /// <summary>Read the pack; unreadable JSON gives an empty pack.</summary>
        public static RiskMessages Parse(string json)
        {
            var m = new RiskMessages();
            Dictionary<string, object> root = null;
            // A parse failure and a non-object root both end as an empty pack, which Problems
            // reports as "no languages".
            try { root = JsonText.ParseObject(json ?? ""); }
            catch (Exception) { }
            if (root == null) return m;

            foreach (object o in JsonText.Arr(root, "languages"))
            {
                string l = Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
                // Duplicate languages are dropped and the first occurrence keeps its place,
                // because Pick falls back to Languages[0].
                if (l.Length > 0 && !m.Languages.Contains(l)) m.Languages.Add(l);
            }

            Dictionary<string, object> hello = JsonText.Obj(root, "hello");
            if (hello != null)
                foreach (KeyValuePair<string, object> kv in hello)
                {
                    var sec = kv.Value as Dictionary<string, object>;
                    if (sec == null) continue;
                    // A missing "name" or "none" is stored as whatever JsonText.Str returns, and
                    // Hello treats null or empty as absent.
                    m._helloName[kv.Key] = JsonText.Str(sec, "name");
                    m._helloNone[kv.Key] = JsonText.Str(sec, "none");
                }

            Dictionary<string, object> subject = JsonText.Obj(root, "subject");
            if (subject != null)
                foreach (KeyValuePair<string, object> kv in subject)
                    if (kv.Value is string) m._subject[kv.Key] = (string)kv.Value;

            Dictionary<string, object> messages = JsonText.Obj(root, "messages");
            if (messages != null)
                foreach (KeyValuePair<string, object> kv in messages)
                {
                    var sec = kv.Value as Dictionary<string, object>;
                    if (sec == null) continue;
                    var per = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, object> x in sec)
                        if (x.Value is string) per[x.Key] = (string)x.Value;
                    // A repeated code replaces the earlier entry whole; the two are not merged.
                    m._messages[kv.Key] = per;
                }

            return m;
        }

        // ---------------------------------------------------------------
        // Lookup.  An unknown locale falls back to the first language the
        // pack lists.
        // ---------------------------------------------------------------
        /// <summary>The pack language for a locale: exact, Arabic variant, two-letter prefix, else the first language.</summary>
        public string Pick(string locale)
        {
            if (Languages.Count == 0) return "";
            string l = locale ?? "";
            if (Languages.Contains(l)) return l;
            // The two Arabic forms stand in for each other before the prefix rule. This is needed
            // because "ar" is too short for that rule and "ar-EG" only maps to "ar" when the pack
            // lists "ar".
            if (l == "ar-EG" && Languages.Contains("ar")) return "ar";
            if (l == "ar" && Languages.Contains("ar-EG")) return "ar-EG";
            // Takes the two-letter prefix, so "fr-CA" falls back to "fr". The rule only fires for
            // locales longer than two characters.
            if (l.Length > 2 && Languages.Contains(l.Substring(0, 2))) return l.Substring(0, 2);
            return Languages[0];
        }

        /// <summary>The carried message for code and language; "" when absent.</summary>
        public string Raw(string code, string language)
        {
            Dictionary<string, string> per;
            string v;
            if (!_messages.TryGetValue(code ?? "", out per) || !per.TryGetValue(language ?? "", out v)) return "";
            return v ?? "";
        }

        /// <summary>The carried subject template for the exact pack language.</summary>
        public string RawSubject(string language)
        {
            string v;
            if (!_subject.TryGetValue(language ?? "", out v)) return "";
            return v ?? "";
        }

        /// <summary>Message body for a code in the picked language, placeholders filled.</summary>
        public string Message(string code, string locale, IDictionary<string, string> vars)
        {
            string lang = Pick(locale);
            return Fill(Raw(code, lang), lang, vars);
        }

        /// <summary>Subject in the picked language, placeholders filled.</summary>
        public string Subject(string locale, IDictionary<string, string> vars)
        {
            string lang = Pick(locale);
            return Fill(RawSubject(lang), lang, vars);
        }

        /// <summary>The greeting: the named form when a name is given, else the plain form.</summary>
        public string Hello(string language, string name)
        {
            string tmpl;
            _helloName.TryGetValue(language ?? "", out tmpl);
            string none;
            _helloNone.TryGetValue(language ?? "", out none);
            name = (name ?? "").Trim();
            // A blank or whitespace-only name uses the plain greeting, so text never reads as
            // "Hello ,".
            if (name.Length > 0 && !string.IsNullOrEmpty(tmpl))
                return tmpl.Replace("{name}", name);
            return none ?? "";
        }

        /// <summary>`{hello}` always comes from the pack's greeting, so a variable cannot supply it.</summary>
        string Fill(string text, string lang, IDictionary<string, string> vars)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string name = "";
            // A missing name leaves name null, and Hello turns that into the plain greeting.
            if (vars != null) vars.TryGetValue("name", out name);
            string hello = Hello(lang, name);

            string outText = Token.Replace(text, delegate (Match mt)
            {
                string key = mt.Groups[1].Value;
                if (key == "hello") return hello;
                string v;
                if (vars != null && vars.TryGetValue(key, out v)) return v ?? "";
                // An unknown token is kept, so a gap in the pack stays visible instead of
                // disappearing.
                return mt.Value;                                  // unknown token, shown as is
            });

            // Empty slots leave an awkward space behind.
            while (outText.Contains("  ")) outText = outText.Replace("  ", " ");
            return outText.Trim();
        }

        /// <summary>Every string the pack carries, for the placeholder scan.</summary>
        public List<KeyValuePair<string, string>> AllTexts()
        {
            var outList = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> kv in _helloName)
                outList.Add(new KeyValuePair<string, string>("hello." + kv.Key + ".name", kv.Value));
            foreach (KeyValuePair<string, string> kv in _helloNone)
                outList.Add(new KeyValuePair<string, string>("hello." + kv.Key + ".none", kv.Value));
            foreach (KeyValuePair<string, string> kv in _subject)
                outList.Add(new KeyValuePair<string, string>("subject." + kv.Key, kv.Value));
            foreach (KeyValuePair<string, Dictionary<string, string>> code in _messages)
                foreach (KeyValuePair<string, string> kv in code.Value)
                    outList.Add(new KeyValuePair<string, string>("messages." + code.Key + "." + kv.Key, kv.Value));
            return outList;
        }

        /// <summary>Every missing text per language and every unknown placeholder.</summary>
        public List<string> Problems()
        {
            var outList = new List<string>();
            if (Languages.Count == 0) outList.Add("no languages");

            foreach (string lang in Languages)
            {
                string v;
                // Whitespace-only text counts as missing, so a pack cannot pass the check with
                // blank strings.
                if (!_helloName.TryGetValue(lang, out v) || string.IsNullOrWhiteSpace(v)) outList.Add("hello." + lang + ".name missing");
                if (!_helloNone.TryGetValue(lang, out v) || string.IsNullOrWhiteSpace(v)) outList.Add("hello." + lang + ".none missing");
                if (RawSubject(lang).Trim().Length == 0) outList.Add("subject." + lang + " missing");
                foreach (string code in ShopRisk.Codes)
                    if (Raw(code, lang).Trim().Length == 0)
                        outList.Add("messages." + code + "." + lang + " missing");
            }

            // The scan covers every stored text, including languages not in Languages, so a stray
            // locale's bad token is still reported.
            foreach (KeyValuePair<string, string> kv in AllTexts())
                foreach (Match mt in Token.Matches(kv.Value ?? ""))
                    if (Array.IndexOf(Placeholders, mt.Groups[1].Value) < 0)
                        outList.Add(kv.Key + ": unknown placeholder " + mt.Value);

            return outList;
        }
    }
}
