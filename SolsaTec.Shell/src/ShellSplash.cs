using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using ZalteRio;

namespace SolsaTec.Shell;

/// <summary>The branded splash page the embedded browser shows while the till
/// boots, before it navigates on to the till itself.  The brand's vector lockup
/// is read from the assembly's resources; without one the brand name is shown
/// as text.</summary>
public static class ShellSplash
{
    /// <summary>Whether the splash is shown.</summary>
    public static bool Enabled { get { return SplashLook.Enabled; } }

    /// <summary>Build the splash page for a theme and locale, using the brand
    /// pack's name, tagline and lockup.</summary>
    public static string Page (string url, string theme, string locale, string version)
    {
        // The theme decides the lockup variant and also the bar track's alpha suffix below.
        bool onDark = SplashLook.OnDark(theme);
        string svg = "";
        // The first candidate with readable SVG wins; when none has any, svg stays empty and the
        // page falls back to the brand name as text.
        foreach (string cand in SplashLook.LockupNames(locale, onDark))
        {
            // Candidates are looked up as manifest resource names with the extension forced to
            // .svg, whatever extension they came with.
            svg = Embedded(Path.ChangeExtension(cand, ".svg"));
            if (svg.Length > 0) break;
        }
        return Page(url, svg, BrandPack.Name, BrandPack.Tagline(locale), version, locale,
            SplashLook.Background(theme), SplashLook.Text(theme), SplashLook.Muted(theme), SplashLook.Accent(theme), onDark);
    }

    /// <summary>
    /// Colours are written into the style block as they are, without encoding, so callers must pass
    /// plain CSS colour values.
    /// </summary>
    public static string Page (string url, string svg, string name, string tagline, string version,
        string locale, string background, string text, string muted, string accent, bool onDark)
    {
        bool rtl = ZalteRio.L.IsRtlLocale(locale);
        string lang = ZalteRio.L.LanguageOf(locale);
        // Font family per script, with the generic fallbacks last.
        string font = lang == "ar" || lang == "ur" ? "Tahoma,\"Segoe UI\",system-ui,sans-serif"
            : lang == "hi" ? "\"Nirmala UI\",Mangal,system-ui,sans-serif"
            : lang == "ml" ? "\"Nirmala UI\",Kartika,\"Noto Sans Malayalam\",system-ui,sans-serif"
            : lang == "bn" ? "\"Nirmala UI\",Vrinda,\"Noto Sans Bengali\",system-ui,sans-serif"
            : "\"Segoe UI\",system-ui,-apple-system,sans-serif";
        StringBuilder b = new StringBuilder();
        // An empty language still yields a valid lang attribute of "en"; dir follows the locale so
        // the version label and bar flip for right-to-left scripts.
        b.Append("<!DOCTYPE html><html lang=\"").Append(Enc(lang.Length == 0 ? "en" : lang)).Append("\" dir=\"").Append(rtl ? "rtl" : "ltr").Append("\"><head><meta charset=\"utf-8\">");
        b.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        // With a target url the page redirects at once; the splash only shows for as long as the
        // browser takes to load that url.
        if (!string.IsNullOrEmpty(url))
            b.Append("<meta http-equiv=\"refresh\" content=\"0; url=").Append(Enc(url)).Append("\">");
        b.Append("<title>").Append(Enc(name)).Append("</title><style>");
        b.Append("html,body{margin:0;height:100%;overflow:hidden;background:").Append(background).Append(";color:").Append(text).Append(";font-family:").Append(font).Append("}");
        b.Append(".s{position:fixed;inset:0 0 30px 0;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:20px}");
        // The logo's fade-in and the tagline's delayed one share the "in" keyframes below; the
        // tagline starts 120ms later.
        b.Append(".logo{width:min(400px,72vw);animation:in ").Append(400).Append("ms cubic-bezier(.33,1,.68,1) both}.logo svg{display:block;width:100%;height:auto}");
        b.Append(".name{font-size:40px;font-weight:800;letter-spacing:-.01em}");
        b.Append(".tag{font-size:15px;opacity:.8;text-align:center;padding:0 24px;animation:in ").Append(400).Append("ms 120ms cubic-bezier(.33,1,.68,1) both}");
        b.Append(".ver{position:fixed;bottom:16px;left:20px;font-size:12px;color:").Append(muted).Append(";opacity:.8}[dir=rtl] .ver{left:auto;right:20px}");
        // The two hex digits are appended to the muted colour as an alpha channel, so muted must
        // be a six-digit #RRGGBB for the track to parse; the track is a little fainter on light
        // themes.
        b.Append(".bar{position:fixed;left:0;right:0;bottom:0;height:3px;overflow:hidden;background:").Append(muted).Append(onDark ? "2e" : "24").Append("}");
        b.Append(".bar i{position:absolute;top:0;bottom:0;width:28%;background:").Append(accent).Append(";animation:run 1.3s ease-in-out infinite}");
        b.Append("[dir=rtl] .bar i{animation-name:runr}");
        // The invariant culture keeps the decimal point a dot, which CSS requires, on tills whose
        // culture writes a comma.
        b.Append("@keyframes in{from{opacity:0;transform:scale(").Append(0.92.ToString("0.00", CultureInfo.InvariantCulture)).Append(")}to{opacity:1;transform:none}}");
        // The bar runs from fully off the left edge (-28%, its own width) to fully off the right;
        // runr runs the same path backwards for right-to-left pages.
        b.Append("@keyframes run{from{left:-28%}to{left:100%}}@keyframes runr{from{left:100%}to{left:-28%}}");
        // `prefers-reduced-motion`: the logo and the tagline appear without
        // animating, and the progress bar holds still at full width.
        b.Append("@media (prefers-reduced-motion:reduce){.logo,.tag{animation:none}.bar i{animation:none;left:0;width:100%;opacity:.45}}");
        b.Append("</style></head><body><div class=\"s\" role=\"status\" aria-label=\"").Append(Enc(name)).Append("\">");
        // The lockup is inserted as raw markup, not encoded; only the text fallback is encoded.
        b.Append("<div class=\"logo\" aria-hidden=\"true\">").Append(svg.Length > 0 ? svg : "<div class=\"name\">" + Enc(name) + "</div>").Append("</div>");
        if (!string.IsNullOrEmpty(tagline))
            b.Append("<div class=\"tag\">").Append(Enc(tagline)).Append("</div>");
        b.Append("</div>");
        if (!string.IsNullOrEmpty(version))
            b.Append("<div class=\"ver\" dir=\"ltr\">v").Append(Enc(version)).Append("</div>");
        b.Append("<div class=\"bar\"><i></i></div></body></html>");
        return b.ToString();
    }

    /// <summary>The browser control's own background as ARGB hex, from a
    /// colour value; empty when the value does not parse.</summary>
    public static string WebView2Background (string hex)
    {
        string h = ZalteRio.BrandTheme.Norm(hex);
        // For example "#1A2B3C" becomes "FF1A2B3C", fully opaque, with the leading '#' dropped.
        return h == null ? "" : "FF" + h.Substring(1);
    }

    static string Enc (string s)
    {
        return WebUtility.HtmlEncode(s ?? "");
    }

    /// <summary>The SVG markup of an embedded resource, from its &lt;svg tag on;
    /// empty when the resource is missing, holds no SVG or cannot be read.</summary>
    private static string Embedded (string name)
    {
        // A broken package must fall back to the page's own fallbacks, not
        // strand the boot on an unreadable file.
        try
        {
            using (Stream s = typeof(ShellSplash).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return "";
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    string x = r.ReadToEnd();
                    // Anything before the svg tag, such as an XML declaration or a BOM, is cut off
                    // so the markup can sit inline in the HTML body.
                    int i = x.IndexOf("<svg", StringComparison.Ordinal);
                    return i < 0 ? "" : x.Substring(i);
                }
            }
        }
        catch (Exception)
        {
            return "";
        }
    }
}
