/*
 * Reads the brand pack's colour themes and turns the selected one into colours, tile lists, a
 * corner radius, flags and CSS custom properties. A theme id is checked by Has and Resolve against
 * Ids, which come from the pack's "themes" group. Of then returns that theme's group, or the
 * pack's single "theme" group, or an empty one. The only shared state is _selected, set by Select;
 * every property reads Current afresh, so a new selection shows on the next read. Colours pass
 * through Norm, and a missing or malformed one falls back to a default, sometimes another
 * property's value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // The brand pack's colour themes: the chosen theme's colours, tiles and web tokens, each
    // falling back to a built-in default when the pack leaves it out or writes it badly.
    public static class BrandTheme
    {
        public const string ClassicId = "classic";

        /// <summary>
        /// The id exactly as passed to Select, or null; it is not checked here, and Current
        /// resolves it on every read, so an id the pack no longer lists falls back to DefaultId.
        /// </summary>
        static string _selected;

        public const string DefaultPrimary = "#1976D2";
        public const string DefaultAccent = "#388E3C";
        public const string DefaultWarn = "#F57C00";
        public const string DefaultAmber = "#FFA000";
        public const string DefaultDanger = "#D32F2F";
        public const string DefaultSurface = "#ECEFF1";
        public const string DefaultSurfaceDark = "#263238";
        public const string DefaultText = "#212121";
        public const string DefaultMuted = "#78909C";
        public const string DefaultBorder = "#CFD8DC";
        public const string DefaultWebNavy = "#12325B";
        public const string DefaultWebBg = "#F3F5F8";

        /// <summary>
        /// Returned by Of when the pack has no usable group, so every lookup finds nothing and each
        /// property gives its default.
        /// </summary>
        static readonly Dictionary<string, object> Empty = new Dictionary<string, object>();

        public static readonly string[] DefaultTiles =
            { "#FFE0B2", "#BBDEFB", "#C8E6C9", "#F8BBD0", "#E1BEE7", "#FFF59D", "#B2EBF2" };

        /// <summary>
        /// Runs Of(Current) on each access, so each colour read looks the pack up again rather than
        /// keeping a copy.
        /// </summary>
        static Dictionary<string, object> Theme { get { return Of(Current); } }

        // Every theme the pack names under "themes" with a safe key; the classic one when it
        // names none.
        public static string[] Ids
        {
            get
            {
                Dictionary<string, object> themes = BrandPack.Group("themes");
                var ids = new List<string>();
                if (themes != null)
                    foreach (KeyValuePair<string, object> kv in themes)
                        if (kv.Value is Dictionary<string, object> && SafeToken(kv.Key)) ids.Add(kv.Key);
                // Keeps the list non-empty, so DefaultId can always read ids[0].
                if (ids.Count == 0) ids.Add(ClassicId);
                return ids.ToArray();
            }
        }

        // The pack's default_theme when it is one of the Ids, else the first of them.
        public static string DefaultId
        {
            get
            {
                string[] ids = Ids;
                string want = BrandPack.Value("default_theme").Trim();
                // The comparison is case-sensitive and Ids holds only lowercase keys, so a
                // default_theme of "Dark" falls back to the first id.
                return Array.IndexOf(ids, want) < 0 ? ids[0] : want;
            }
        }

        public static bool Has(string id)
        {
            // Input is trimmed and lowercased first, so " Dark " matches the id "dark".
            return !string.IsNullOrEmpty(id) && Array.IndexOf(Ids, id.Trim().ToLowerInvariant()) >= 0;
        }

        public static string Resolve(string id)
        {
            return Has(id) ? id.Trim().ToLowerInvariant() : DefaultId;
        }

        public static bool HasChoice { get { return Ids.Length > 1; } }

        public static string DesktopDefaultId
        {
            get
            {
                string want = BrandPack.Value("desktop_default_theme").Trim();
                // A blank or unknown desktop_default_theme fails Has and falls back to DefaultId.
                return Has(want) ? want.ToLowerInvariant() : DefaultId;
            }
        }

        // A saved theme stays, unless it is the legacy default and was never chosen by hand:
        // then the desktop's own default takes over.
        public static string DesktopResolve(string saved, bool chosen)
        {
            if (!Has(saved)) return DesktopDefaultId;
            string id = saved.Trim().ToLowerInvariant();
            // Example: with legacy_default_theme "classic", a saved "Classic" with chosen false
            // gives DesktopDefaultId, while chosen true keeps "classic".
            if (chosen || id != BrandPack.Value("legacy_default_theme").Trim().ToLowerInvariant()) return id;
            return DesktopDefaultId;
        }

        public static string Current { get { return Resolve(_selected); } }

        public static string Select(string id)
        {
            // An empty string is stored as null, so Current then resolves to DefaultId.
            _selected = string.IsNullOrEmpty(id) ? null : id;
            return Current;
        }

        // A theme's own group, else the pack's single "theme" group, else nothing.
        static Dictionary<string, object> Of(string id)
        {
            Dictionary<string, object> themes = BrandPack.Group("themes");
            // Resolve maps an unknown id to DefaultId, so an id the pack does not list reads the
            // default theme's group.
            Dictionary<string, object> theme = themes == null ? null : JsonText.Obj(themes, Resolve(id));
            // Reached when there is no "themes" group, or when the resolved id, such as ClassicId,
            // has no object under it.
            if (theme == null) theme = BrandPack.Group("theme") ?? Empty;
            return theme;
        }

        public static string Primary { get { return Hex("primary", DefaultPrimary); } }
        public static string Accent { get { return Hex("accent", DefaultAccent); } }
        public static string Warn { get { return Hex("warn", DefaultWarn); } }
        public static string Amber { get { return Hex("amber", DefaultAmber); } }
        public static string Danger { get { return Hex("danger", DefaultDanger); } }
        public static string Surface { get { return Hex("surface", DefaultSurface); } }
        public static string SurfaceDark { get { return Hex("surface_dark", DefaultSurfaceDark); } }
        public static string Text { get { return Hex("text", DefaultText); } }
        public static string Muted { get { return Hex("muted", DefaultMuted); } }
        public static string Border { get { return Hex("border", DefaultBorder); } }
        /// <summary>
        /// These fall back to another property, so PrimaryText with no "primary_text" becomes
        /// Primary, which itself may be DefaultPrimary.
        /// </summary>
        public static string PrimaryText { get { return Hex("primary_text", Primary); } }
        public static string AccentText { get { return Hex("accent_text", Accent); } }
        public static string WarnText { get { return Hex("warn_text", Warn); } }
        public static string AmberText { get { return Hex("amber_text", Amber); } }
        public static string Ink { get { return Hex("ink", Text); } }
        public static string Panel { get { return Hex("panel", "#FFFFFF"); } }
        public static string ButtonFace { get { return Hex("button", Panel); } }
        public static string Field { get { return Hex("field", Panel); } }
        public static string Selection { get { return Hex("selection", Primary); } }

        public static bool Quiet { get { return JsonText.Bool(Theme, "quiet", false); } }
        public static bool Dark { get { return JsonText.Bool(Theme, "dark", false); } }

        // "tiles": "cards" draws every tile on the panel colour.
        public static bool CardTiles
        {
            get
            {
                // The string type is checked first because the same "tiles" key holds the colour
                // array read by Tiles.
                return JsonText.Get(Theme, "tiles") is string
                    && string.Equals(JsonText.Str(Theme, "tiles", ""), "cards", StringComparison.OrdinalIgnoreCase);
            }
        }

        // The tile colours the theme lists, skipping any that are not a colour; the defaults
        // when none is left.
        public static string[] Tiles
        {
            get
            {
                // In card mode, the list is a single entry, the panel colour.
                if (CardTiles) return new string[] { Panel };
                var tiles = new List<string>();
                foreach (object o in JsonText.Arr(Theme, "tiles"))
                {
                    // Each entry becomes text and goes through Norm, so numbers and malformed
                    // strings are dropped.
                    string hex = Norm(Convert.ToString(o, CultureInfo.InvariantCulture));
                    if (hex != null) tiles.Add(hex);
                }
                // A clone is returned, so a caller changing the array cannot alter DefaultTiles.
                return tiles.Count > 0 ? tiles.ToArray() : (string[])DefaultTiles.Clone();
            }
        }

        // Corner radius, kept between 0 and 24.
        public static int Radius
        {
            get
            {
                // Example: 30 gives 24, -5 gives 0, and a missing value gives 0.
                int radius = JsonText.Int(Theme, "radius", 0);
                if (radius < 0) return 0;
                return radius > 24 ? 24 : radius;
            }
        }

        public static string Font { get { return (JsonText.Str(Theme, "font", "") ?? "").Trim(); } }

        public static bool Fresh { get { return JsonText.Bool(Theme, "fresh", false); } }

        public static string Web(string token) { return WebOf(Current, token); }

        public static string Web(string token, string def)
        {
            string v = Web(token);
            // An empty result means the token was missing or not a colour, so def replaces it.
            return v.Length > 0 ? v : def;
        }

        // A colour from a theme's "web" group, or "" when it has none.
        public static string WebOf(string id, string token)
        {
            Dictionary<string, object> web = JsonText.Obj(Of(id), "web");
            if (web == null) return "";
            // Norm returns null for a malformed value, which is turned into "".
            return Norm(JsonText.Str(web, token, "")) ?? "";
        }

        public static string WebOf(string id, string token, string def)
        {
            string v = WebOf(id, token);
            return v.Length > 0 ? v : def;
        }

        public static string WebThemeColor { get { return Web("navy", DefaultWebNavy); } }
        public static string WebBackground { get { return Web("bg", DefaultWebBg); } }

        public static string WebThemeColorOf(string id)
        {
            // It tries "top-bg" first, then "navy", then DefaultWebNavy; the inner lookup runs
            // even when "top-bg" is present.
            return WebOf(id, "top-bg", WebOf(id, "navy", DefaultWebNavy));
        }

        public static bool QuietOf(string id) { return JsonText.Bool(Of(id), "quiet", false); }
        public static bool DarkOf(string id) { return JsonText.Bool(Of(id), "dark", false); }

        public static string WebCss() { return WebCss(Current); }

        // The theme's web colours as CSS custom properties; only safe keys and real colours are
        // written, and the online name only when it is plain text.
        public static string WebCss(string id)
        {
            Dictionary<string, object> web = JsonText.Obj(Of(id), "web");
            var sb = new StringBuilder();
            sb.Append("/* ").Append(BrandPack.Name).Append(" brand tokens (brand.json theme.web) */\n");
            // The header comment is always written, so the result is never empty, but there is no
            // :root block when the theme has no web colours.
            if (web == null || web.Count == 0) return sb.ToString();
            sb.Append(":root{");
            foreach (KeyValuePair<string, object> kv in web)
            {
                string hex = Norm(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                // Only keys made of lowercase letters, digits and dashes become property names,
                // and only values that Norm accepts are written, so no other text enters the CSS.
                if (hex != null && SafeToken(kv.Key))
                    sb.Append("--").Append(kv.Key).Append(':').Append(hex).Append(';');
            }
            // PlainName rules out quotes and backslashes, so the name cannot close the quoted
            // string early.
            if (!BrandPack.IsSolsaTec && PlainName(BrandPack.OnlineName))
                sb.Append("--online-name:\"").Append(BrandPack.OnlineName).Append("\";");
            sb.Append("}\n");
            return sb.ToString();
        }

        // Letters, digits, spaces, dots and dashes only.
        static bool PlainName(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (!char.IsLetterOrDigit(c) && c != ' ' && c != '.' && c != '-') return false;
            return true;
        }

        // Lowercase letters, digits and dashes only.
        static bool SafeToken(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            foreach (char c in key)
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-') return false;
            return true;
        }

        static string Hex(string key, string def)
        {
            // Always reads the current theme; HexOf does the same for an explicit id.
            return Norm(JsonText.Str(Theme, key, "")) ?? def;
        }

        public static string HexOf(string id, string key, string def)
        {
            return Norm(JsonText.Str(Of(id), key, "")) ?? def;
        }

        // "#RRGGBB" in capitals from "#rrggbb" or "#rgb"; null for anything else.
        public static string Norm(string hex)
        {
            if (hex == null) return null;
            string s = hex.Trim();
            // Example: " #1a2b3c " becomes "#1A2B3C"; a string without the '#', or "#12345g",
            // gives null.
            if (s.Length == 7 && s[0] == '#')
            {
                for (int i = 1; i < 7; ++i)
                    if (!Uri.IsHexDigit(s[i])) return null;
                return s.ToUpperInvariant();
            }
            if (s.Length == 4 && s[0] == '#')
            {
                for (int i = 1; i < 4; ++i)
                    if (!Uri.IsHexDigit(s[i])) return null;
                // Each short digit is doubled, so "#abc" becomes "#AABBCC".
                return string.Concat("#", s[1].ToString(), s[1].ToString(), s[2].ToString(), s[2].ToString(),
                                     s[3].ToString(), s[3].ToString()).ToUpperInvariant();
            }
            return null;
        }

        public static void Rgb(string hex, out int r, out int g, out int b)
        {
            string s = Norm(hex);
            if (s == null)
            {
                // An unreadable colour is read as black.
                r = g = b = 0;
                return;
            }
            // Parsing cannot fail here, since Norm guarantees '#' followed by six hex digits.
            r = int.Parse(s.Substring(1, 2), NumberStyles.HexNumber);
            g = int.Parse(s.Substring(3, 2), NumberStyles.HexNumber);
            b = int.Parse(s.Substring(5, 2), NumberStyles.HexNumber);
        }

        // Relative luminance of an sRGB colour.
        public static double Luminance(int r, int g, int b)
        {
            // Weights the linearised channels by their sRGB coefficients; white gives 1.0 and
            // black gives 0.
            return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
        }

        static double Lin(int c)
        {
            double v = c / 255d;
            // Undoes the sRGB gamma curve: small values are scaled linearly, and larger ones go
            // through the 2.4 power.
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        // The contrast ratio of two colours, lighter over darker.
        public static double Contrast(string a, string b)
        {
            int r1, g1, b1;
            Rgb(a, out r1, out g1, out b1);
            int r2, g2, b2;
            Rgb(b, out r2, out g2, out b2);
            double l1 = Luminance(r1, g1, b1);
            double l2 = Luminance(r2, g2, b2);
            // The result ranges from 1 to 21; black against white gives (1 + 0.05) / (0 + 0.05) =
            // 21, and a malformed colour counts as black.
            return l1 > l2 ? (l1 + 0.05) / (l2 + 0.05) : (l2 + 0.05) / (l1 + 0.05);
        }
    }
}
