using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZalteRio;

namespace SolsaTec.Shell;

/// <summary>The shell's bilingual text layer.  Each language's strings are an
/// embedded resource strings/{locale}.json; a lookup walks the locale's
/// fallback chain:
///   ar-EG: falls back to ar, then en
///   ar, hi, ur, ml, bn: fall back to en
/// A key that nothing ships resolves to the key itself.</summary>
public static class ShellText
{
    /// <summary>
    /// These strings are both the resource file names and the values Normalize returns, so their
    /// casing must match the shipped files.
    /// </summary>
    public const string En = "en";
    public const string ArEg = "ar-EG";
    public const string Ar = "ar";
    public const string Hi = "hi";
    public const string Ur = "ur";
    public const string Ml = "ml";
    public const string Bn = "bn";

    /// <summary>Every locale the layer knows.</summary>
    public static readonly string[] All = new string[] { En, ArEg, Ar, Hi, Ur, Ml, Bn };

    /// <summary>The Arabic locale the brand pack ships: ar-EG when it does,
    /// otherwise ar.</summary>
    public static string Arabic { get { return ZalteRio.BrandPack.ShipsLanguage(ArEg) ? ArEg : Ar; } }

    /// <summary>Whether a locale is one of the two Arabic ones.</summary>
    public static bool IsArabic(string locale) { return locale == Ar || locale == ArEg; }

    /// <summary>The locale to use for a language setting: the setting itself when
    /// the pack ships it, the shipped Arabic for Arabic (or for no setting when the
    /// pack defaults to a language other than English), else the pack default or English.</summary>
    public static string FromSetting(string language)
    {
        string l = Normalize(language);
        if (l.Length > 0 && ZalteRio.BrandPack.ShipsLanguage(l)) return l;
        // Only an Arabic setting, or no setting with a non-English default, reaches here; if the
        // pack ships no Arabic, its default language is used instead.
        if (IsArabic(l) || (l.Length == 0 && ZalteRio.BrandPack.DefaultLanguage != En))
            return ZalteRio.BrandPack.ShipsLanguage(Arabic) ? Arabic : ZalteRio.BrandPack.DefaultLanguage;
        // A known locale the pack does not ship falls to English, but an empty or unknown setting
        // takes the pack default.
        return l.Length == 0 ? ZalteRio.BrandPack.DefaultLanguage : En;
    }

    /// <summary>The known locale a setting names (case and '_' or '-' aside), or
    /// empty.</summary>
    public static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // For example " AR_eg " becomes "ar-EG"; anything outside All gives empty.
        s = s.Trim().Replace('_', '-');
        foreach (string c in All)
            if (string.Equals(c, s, StringComparison.OrdinalIgnoreCase))
                return c;
        return "";
    }

    /// <summary>The tables a lookup in this locale walks, in order.</summary>
    public static string[] Chain(string locale)
    {
        // Unknown and empty locales walk English only.
        switch (locale)
        {
            case ArEg: return new string[] { ArEg, Ar, En };
            case Ar: return new string[] { Ar, En };
            case Hi: return new string[] { Hi, En };
            case Ur: return new string[] { Ur, En };
            case Ml: return new string[] { Ml, En };
            case Bn: return new string[] { Bn, En };
            default: return new string[] { En };
        }
    }

    private static readonly object g_gateT = new object();
    private static Dictionary<string, Dictionary<string, string>> _t;
    private static Dictionary<string, Dictionary<string, string>> Tables
    {
        get
        {
            // Double-checked: every table is loaded once, and _t is published only once it is
            // complete, so a reader without the lock never sees a partial set.
            if (_t != null) return _t;
            lock (g_gateT)
            {
                if (_t == null)
                {
                    var d = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                    foreach (string locale in All) d[locale] = Load(locale);
                    _t = d;
                }
                return _t;
            }
        }
    }

    // Each language table is one json object; keys are compared ordinally,
    // since ids are case-significant.
    private static Dictionary<string, string> Load(string locale)
    {
        var t = new Dictionary<string, string>(StringComparer.Ordinal);
        var name = "strings/" + locale + ".json";
        try
        {
            using (Stream s = typeof(ShellText).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return t; // packageless shape (tests): everything resolves by its English key
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    string text = r.ReadToEnd().Trim();
                    if (text.Length == 0) return t;
                    // Values that are not strings are dropped, so such keys fall down the chain
                    // like missing ones.
                    foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)JsonText.ParseObject(text))
                        if (kv.Value is string)
                            t[kv.Key] = (string)kv.Value;
                }
            }
        }
        catch (Exception)
        {
            // A corrupt file counts as a missing one: its keys fall back down
            // the chain.
        }
        return t;
    }

    /// <summary>The localised wording for a key, or the key itself when nothing
    /// ships it.  Placeholders are {0}..{n} (string.Format).</summary>
    public static string Get(string key, string locale)
    {
        string v;
        foreach (var t in Chain(locale))
        {
            Dictionary<string, string> d;
            if (Tables.TryGetValue(t, out d) && d.TryGetValue(key, out v)) return v;
        }
        // Returning the key makes a missing string visible on screen instead of blank.
        return key;
    }

    /// <summary>Lookup + fill: Get(key, locale) then string.Format with the
    /// invariant culture.</summary>
    public static string Get(string key, string locale, params object[] args)
    {
        // With a key that nothing ships, the key itself is the format string, so any braces in it
        // will be read as placeholders.
        return string.Format(CultureInfo.InvariantCulture, Get(key, locale), args);
    }

    /// <summary>The locale <see cref="T(string)"/> uses.</summary>
    public static string Locale = ZalteRio.BrandPack.DefaultLanguage;

    /// <summary>A key in <see cref="Locale"/>.</summary>
    public static string T(string key) { return Get(key, Locale); }
    public static string T(string key, params object[] args) { return Get(key, Locale, args); }

    // The Arabic side, and the other side: English when Locale is Arabic,
    // otherwise Locale itself.
    public static string ArText(string key) { return Get(key, Arabic); }
    public static string ArText(string key, params object[] args) { return Get(key, Arabic, args); }
    /// <summary>
    /// This is the other language to Arabic in two-language text: English when Locale is Arabic,
    /// otherwise Locale itself, which may also be Arabic-free non-English.
    /// </summary>
    public static string EnText(string key) { return Get(key, IsArabic(Locale) ? En : Locale); }
    public static string EnText(string key, params object[] args) { return Get(key, IsArabic(Locale) ? En : Locale, args); }

    /// <summary>The number of strings loaded for a locale.</summary>
    public static int Count(string locale)
    {
        Dictionary<string, string> d;
        return Tables.TryGetValue(locale, out d) ? d.Count : 0;
    }

}
