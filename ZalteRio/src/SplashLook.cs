using System;

namespace ZalteRio
{
    // One owner for what the splash looks like: its colours, logo files,
    // animation and version caption.
    public static class SplashLook
    {
        /// <summary>Logo fade + zoom-in.</summary>
        public const int AnimationMs = 400;

        /// <summary>The least time the splash stays up.</summary>
        public const int MinimumMs = 800;

        /// <summary>
        /// Languages that have their own lockup file; any other language uses the English one.
        /// </summary>
        public static readonly string[] ScriptLockups = { "ar", "hi", "ur" };

        /// <summary>The logo grows from this scale to 1.0.</summary>
        public const double StartScale = 0.92;

        /// <summary>Off when the brand pack turns the splash off.</summary>
        public static bool Enabled { get { return BrandPack.Splash; } }

        /// <summary>Dark themes use their surface, quiet themes their panel,
        /// everyone else the dark surface.</summary>
        public static string Background(string themeId)
        {
            var theme = BrandTheme.Resolve(themeId);
            // Each colour falls back to its literal when the theme has no value for that name.
            if (BrandTheme.DarkOf(theme)) return BrandTheme.HexOf(theme, "surface", "#0C1A20");
            if (BrandTheme.QuietOf(theme)) return BrandTheme.HexOf(theme, "panel", "#FFFFFF");
            return BrandTheme.HexOf(theme, "surface_dark", "#263238");
        }

        // The background's luminance is what says dark, one rule for both
        // colours so they cannot disagree.
        public static bool OnDark(string themeId)
        {
            int r, g, b;
            BrandTheme.Rgb(Background(themeId), out r, out g, out b);
            // Text and muted colours both take their dark-or-light choice from this one test, so
            // they stay consistent with the background.
            return BrandTheme.Luminance(r, g, b) <= 0.45;
        }

        public static string Text(string themeId) { return OnDark(themeId) ? "#FFFFFF" : BrandTheme.HexOf(BrandTheme.Resolve(themeId), "text", "#212121"); }

        /// <summary>The muted colour, with its own fallback on a dark and on a
        /// light background.</summary>
        public static string Muted(string themeId)
        {
            var theme = BrandTheme.Resolve(themeId);
            // A light theme can still land on a dark background through the dark-surface fallback;
            // that case uses a fixed muted colour.
            if (OnDark(themeId)) return BrandTheme.DarkOf(theme) ? BrandTheme.HexOf(theme, "muted", "#9FB3BC") : "#B5C7CF";
            return BrandTheme.HexOf(theme, "muted", "#78909C");
        }

        public static string Accent(string themeId) { return BrandTheme.HexOf(BrandTheme.Resolve(themeId), "accent", "#388E3C"); }

        /// <summary>The logo files to try, first one first: the language's own
        /// lockup where there is one, then the English one.</summary>
        public static string[] LockupNames(string locale, bool onDark)
        {
            var lang = L.LanguageOf(locale);
            var style = onDark ? "reverse" : "colour";
            var fallback = "lockup-en-" + style + ".png";
            // English, an empty language and any language outside ScriptLockups get only the
            // English file.
            if (lang.Length == 0 || lang == "en" || Array.IndexOf(ScriptLockups, lang) < 0) return new[] { fallback };
            return new[] { "lockup-" + lang + "-" + style + ".png", fallback };
        }

        // ease-out cubic over the fixed window.
        /// <summary>What the panel paints at an elapsed time: alpha and scale
        /// from one computation, so the two cannot drift apart.</summary>
        public static void Frame(double elapsedMs, out double alpha, out double scale)
        {
            // t is clamped to 0..1, so times before the start or past AnimationMs give the first
            // or final frame.
            var t = Math.Max(0, Math.Min(1, elapsedMs / AnimationMs));
            var eased = 1 - Math.Pow(1 - t, 3);
            alpha = eased;
            // At t=0.5, eased = 0.875, giving alpha 0.875 and scale 0.92 + 0.08*0.875 = 0.99.
            scale = StartScale + (1 - StartScale) * eased;
        }

        /// <summary>How much of MinimumMs the panel still owes.</summary>
        public static int RemainingMs(double shownMs)
        {
            // Rounded up and never negative; 250.4 ms shown leaves 550 ms.
            return (int)Math.Max(0, Math.Ceiling(MinimumMs - shownMs));
        }

        /// <summary>"v" and the version; a build of 0 is left off.</summary>
        public static string VersionText(Version v)
        {
            if (v == null) return "";
            // 2.3.0 reads "v2.3"; a build of -1 (not set) is also left off.
            return "v" + v.Major + "." + v.Minor + (v.Build > 0 ? "." + v.Build : "");
        }
    }
}
