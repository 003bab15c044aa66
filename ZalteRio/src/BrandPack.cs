using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace ZalteRio
{
	/// <summary>
	/// The build's identity, read from the embedded brand.json pack: its
	/// name, languages, addresses, support contacts and legal details.
	/// Every value falls back to a built-in default when the pack is
	/// missing it.
	/// </summary>
	public static class BrandPack
	{
		private static Dictionary<string, object> _json;

		/// <summary>
		/// Loaded once under Gate (double-checked). If the pack is missing or unreadable, an empty
		/// dictionary is used, so every getter returns its default.
		/// </summary>
		private static Dictionary<string, object> Json
		{
			get
			{
				if (_json != null) return _json;
				lock (Gate)
				{
					if (_json == null) _json = Load(typeof(BrandPack).Assembly) ?? new Dictionary<string, object>();
					return _json;
				}
			}
		}

		private static Dictionary<string, object> Load(Assembly asm)
		{
			try
			{
				using (Stream s = asm.GetManifestResourceStream("brand.json"))
				{
					if (s == null) return null;
					using (StreamReader r = new StreamReader(s, Encoding.UTF8))
						return JsonText.ParseObject(r.ReadToEnd());
				}
			}
			catch { return null; }
		}

		/// <summary>
		/// Replaces the loaded pack; null makes the next read reload from the assembly.
		/// </summary>
		internal static void Override(string json)
		{
			lock (Gate) _json = (json == null) ? null : JsonText.ParseObject(json);
		}

		private static string S(string key, string def)
		{
			string v = JsonText.Str(Json, key, def);
			// An empty string in the pack counts as missing and gives the default.
			return (string.IsNullOrEmpty(v)) ? def : v;
		}

		private static string S(string group, string key, string def)
		{
			Dictionary<string, object> g = JsonText.Obj(Json, group);
			if (g == null) return def;
			string v = JsonText.Str(g, key, def);
			return (string.IsNullOrEmpty(v)) ? def : v;
		}

		// Whose product this build is; "solsatec" is the reference build.
		public static string Code { get { return S("code", "solsatec"); } }
		public static string Name { get { return S("name", "SolsaTec"); } }
		public static bool IsSolsaTec { get { return Code == "solsatec"; } }

		public const int DefaultLinkPort = 8091;

		/// <summary>
		/// The station's link port from the pack's [urls] link_port. A
		/// missing or out-of-range value means the default.
		/// </summary>
		public static int LinkPort
		{
			get
			{
				Dictionary<string, object> u = JsonText.Obj(Json, "urls");
				int p = (u == null) ? 0 : JsonText.Int(u, "link_port", 0);
				// Anything outside 1..65535 is not a usable TCP port and gives DefaultLinkPort.
				return (p <= 0 || p >= 65536) ? DefaultLinkPort : p;
			}
		}

		// The country this build sells into, ISO 3166-1 alpha-2, upper case.
		public static string HomeCountry { get { return S("home_country", "EG").Trim().ToUpperInvariant(); } }

		// The countries whose catalogue this build carries; the home
		// country alone when the pack names none.
		public static string[] CatalogCountries
		{
			get
			{
				List<string> r = new List<string>();
				foreach (object o in JsonText.Arr(Json, "catalog_countries"))
				{
					string c = Convert.ToString(o, CultureInfo.InvariantCulture).Trim().ToUpperInvariant();
					// Only two-letter codes are kept, once each, in the pack's order.
					if (c.Length == 2 && !r.Contains(c)) r.Add(c);
				}
				if (r.Count <= 0) return new string[] { HomeCountry };
				return r.ToArray();
			}
		}

		/// <summary>
		/// The languages this build ships, most preferred first.
		/// </summary>
		public static string[] Languages
		{
			get
			{
				List<string> r = new List<string>();
				foreach (object o in JsonText.Arr(Json, "languages"))
				{
					string c = L.Canonical(Convert.ToString(o, CultureInfo.InvariantCulture));
					if (c.Length > 0 && !r.Contains(c)) r.Add(c);
				}
				if (r.Count <= 0) return new string[] { "ar-EG", "en" };
				return r.ToArray();
			}
		}

		/// <summary>
		/// The language the product opens in, always one of Languages.
		/// </summary>
		public static string DefaultLanguage
		{
			get
			{
				string d = L.Canonical(S("default_language", "ar-EG"));
				string[] l = Languages;
				foreach (string c in l) if (c == d) return d;
				// When the pack's default is not shipped, the first shipped language is used.
				return l[0];
			}
		}

		/// <summary>
		/// Whether a locale names one of the languages this build ships.
		/// </summary>
		public static bool ShipsLanguage(string locale)
		{
			return !string.IsNullOrEmpty(locale) && Array.IndexOf(Languages, locale) >= 0;
		}

		/// <summary>The build's own folder in Windows' data and registry.</summary>
		public static string DataFolder { get { return S("data_folder", "SolsaTec"); } }
		public static string RegistryPath { get { return S("registry_path", "Software\\CSG POS"); } }
		public static string MutexPrefix { get { return S("mutex_prefix", "SolsaTec"); } }
		public static string PrinterPrefix { get { return S("printer_prefix", "SolsaTec"); } }
		public static string FirewallRule { get { return S("firewall_rule", "SolsaTec Web"); } }
		public static string UserAgentProduct { get { return S("user_agent", "SolsaTec"); } }

		public static string UserAgent(string version)
		{
			return UserAgentProduct + "/" + version;
		}
		public static string SetupPrefix { get { return S("setup_prefix", "SolsaTec-Setup-"); } }
		public static string DevicesExe { get { return Name + "-Devices.exe"; } }
		public static string MoveFilePrefix
		{
			// The reference build calls the online edition Cloud.
			get { return IsSolsaTec ? "SolsaTec-to-Cloud-" : Name + "-to-Online-"; }
		}

		/// <summary>
		/// The desktop product's name, from the pack's [desktop] name.
		/// </summary>
		public static string DesktopName { get { return S("desktop", "name", Name + " Desktop"); } }

		/// <summary>
		/// The desktop product's name in the given locale, from [desktop]
		/// label: the locale, then its language, then English, else DesktopName.
		/// </summary>
		public static string DesktopLabel(string locale)
		{
			Dictionary<string, object> d = JsonText.Obj(Json, "desktop");
			Dictionary<string, object> l = (d == null) ? null : JsonText.Get(d, "label") as Dictionary<string, object>;
			if (l == null) return DesktopName;
			string lc = L.Canonical(locale ?? "");
			string lang = L.LanguageOf(lc);
			foreach (string key in new string[] { lc, lang, "en" })
			{
				// Lookup order is full locale, then bare language, then "en". An empty key is
				// skipped, so a blank locale goes straight to the fallbacks.
				string v = key.Length == 0 ? "" : (JsonText.Str(l, key, "") ?? "").Trim();
				if (v.Length > 0) return v;
			}
			return DesktopName;
		}

		/// <summary>
		/// The online product's name, from the pack's [online] name.
		/// </summary>
		public static string OnlineName
		{
			get { return S("online", "name", "SolsaTec Cloud"); }
		}

		/// <summary>
		/// The online product's label in the given locale.
		/// </summary>
		public static string OnlineLabel(string locale) { return OnlineText("label", locale); }

		/// <summary>
		/// The online product's label for a program version: the [online]
		/// label_was names apply up to and including its "until" version,
		/// OnlineLabel after it or when either version cannot be read.
		/// </summary>
		public static string OnlineLabelOf(string programVersion, string locale)
		{
			Dictionary<string, object> g = JsonText.Obj(Json, "online");
			Dictionary<string, object> lw = (g == null) ? null : JsonText.Get(g, "label_was") as Dictionary<string, object>;
			if (lw == null) return OnlineLabel(locale);

			Version pv, until;
			if (!Version.TryParse((programVersion ?? "").Trim(), out pv)) return OnlineLabel(locale);
			if (!Version.TryParse((JsonText.Str(lw, "until", "") ?? "").Trim(), out until)) return OnlineLabel(locale);
			// The old names apply up to and including the "until" version; only a later version
			// gets the current label.
			if (pv > until) return OnlineLabel(locale);

			string lc = L.Canonical(locale ?? "");
			string lang = L.LanguageOf(lc);
			foreach (string key in new string[] { lc, lang, "en" })
			{
				string v = key.Length == 0 ? "" : (JsonText.Str(lw, key, "") ?? "").Trim();
				if (v.Length > 0) return v;
			}
			return OnlineLabel(locale);
		}

		/// <summary>
		/// The pack's [online] shown text in the given locale.
		/// </summary>
		public static string OnlineShown(string locale) { return OnlineText("shown", locale); }

		public static string OnlineShownEn { get { return OnlineShown("en"); } }

		private static string OnlineText(string key, string locale)
		{
			Dictionary<string, object> g = JsonText.Obj(Json, "online");
			if (g == null) return OnlineName;

			// A plain string is used as is; a blank or missing value falls
			// back to OnlineName.
			object raw = JsonText.Get(g, key);
			string plain = raw as string;
			// The label may be a plain string used for every locale or an object keyed by locale.
			if (plain != null) return (plain.Trim().Length > 0) ? plain.Trim() : OnlineName;

			Dictionary<string, object> d = raw as Dictionary<string, object>;
			if (d == null) return OnlineName;

			string lc = L.Canonical(locale ?? "");
			string lang = L.LanguageOf(lc);
			foreach (string key2 in new string[] { lc, lang, "en" })
			{
				string v = key2.Length == 0 ? "" : (JsonText.Str(d, key2, "") ?? "").Trim();
				if (v.Length > 0) return v;
			}
			return OnlineName;
		}

		public static string OnlineSlug { get { return S("online", "slug", "solsatec-cloud"); } }

		public static string OnlineBundleId { get { return S("online", "bundle_id", "com.valnolix.solsatec.cloud"); } }

		/// <summary>
		/// The online name with its spaces removed.
		/// </summary>
		public static string OnlineKeychainService { get { return OnlineName.Replace(" ", ""); } }

		public static string ShellUserAgentProduct { get { return UserAgentProduct + "Shell"; } }

		public static string LicensePrefix { get { return S("license_prefix", "PM"); } }

		public static string ExtensionPublicKeyPem
		{
			get
			{
				return S("extension_public_key",
					"-----BEGIN PUBLIC KEY-----\n" +
					"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwUPy1jG/ROas6SkxK+Nmd2PJCYu8\n" +
					"H8XMnpO/wA5R7k5Bn6LfU/vSwzg8rz/gj3H0IcBngqyw5PymRa1Uu30sWA==\n" +
					"-----END PUBLIC KEY-----\n");
			}
		}

		public static string SiteUrl { get { return S("urls", "site", "https://vendor.example/"); } }
		public static string ApiUrl { get { return S("urls", "api", "https://api.vendor.example"); } }
		public static string AppUrl { get { return S("urls", "app", "https://app.vendor.example"); } }
		public static string OfflinePurchaseUrl { get { return AppUrl.TrimEnd('/') + "/buy"; } }
		public static string OnlineRegisterUrl { get { return AppUrl.TrimEnd('/') + "/register"; } }
		public static string OnlineBillingUrl { get { return AppUrl.TrimEnd('/') + "/billing"; } }
		public static string LinkHost { get { return S("urls", "link_host", "link.vendor.example"); } }
		public static string LinkBaseUrl { get { return "https://" + LinkHost; } }

		public static string PortalApiUrl { get { return S("urls", "portal_api", "https://admin.vendor.example/index.php?r=api"); } }

		public static bool HasPortal { get { return JsonText.Bool(Json, "has_portal", true); } }
		public static string UpdateFeedUrl { get { return S("urls", "update_feed", "https://vendor.example/dl/version.json"); } }
		public static string PortCheckPage { get { return S("urls", "portcheck_page", "https://vendor.example/portcheck/"); } }
		public static string PortCheckApi { get { return S("urls", "portcheck_api", "https://vendor.example/wp-json/vendor/v1/portcheck"); } }
		public static string MakerUrl { get { return S("urls", "maker", "https://www.maker.example/"); } }

		// The site's host with any leading "www." stripped.
		public static string SiteHost
		{
			get
			{
				Uri u; string h = Uri.TryCreate(SiteUrl, UriKind.Absolute, out u) ? u.Host : "vendor.example";
				return h.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? h.Substring(4) : h;
			}
		}

		public static string NoReplyEmail { get { return "noreply@" + SiteHost; } }

		// The help page for a coded error; a code that is empty, too long
		// or holds other characters than letters, digits, '_', '-' and '.'
		// falls back to the page's top.
		public static string HelpErrorUrl(string code)
		{
			string pageUrl = SiteUrl.TrimEnd('/') + "/help/errors/";
			string c = (code ?? "").Trim();
			if (c.Length == 0 || c.Length > 80) return pageUrl;
			foreach (char ch in c)
				if (!((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
					|| ch == '_' || ch == '-' || ch == '.')) return pageUrl;
			return pageUrl + "#" + c;
		}

		// Whether a URL is exactly one HelpErrorUrl would build.
		public static bool IsHelpErrorUrl(string url)
		{
			string u = (url ?? "").Trim();
			if (u.Length == 0 || u.Length > 300) return false;
			int hash = u.IndexOf('#');
			string frag = (hash < 0) ? "" : u.Substring(hash + 1);
			if (hash >= 0 && frag.Length == 0) return false;
			// The fragment is rebuilt through HelpErrorUrl and compared exactly. A fragment with
			// disallowed characters builds a URL without it, so it fails.
			string built = HelpErrorUrl(frag);
			if (frag.Length > 0 && !built.EndsWith("#" + frag, StringComparison.Ordinal)) return false;
			return string.Equals(u, built, StringComparison.Ordinal);
		}

		/// <summary>The build's support phone number. Only the reference
		/// build has a built-in one; other builds use the pack's or none.</summary>
		public static string SupportPhone { get { return IsSolsaTec ? S("support", "phone", "+1 (555) 010-0199") : Raw("support", "phone"); } }

		/// <summary>
		/// The country code and number a WhatsApp link is made from. ""
		/// leaves the button out.
		/// </summary>
		public static string SupportWhatsApp { get { return IsSolsaTec ? S("support", "whatsapp", "15550100199") : Raw("support", "whatsapp"); } }

		/// <summary>
		/// The WhatsApp number as shown: the support phone when its digits
		/// are the same, otherwise "+" and the digits. "" when there is none.
		/// </summary>
		public static string SupportWhatsAppShown
		{
			get
			{
				// Only the phone's digits are compared. For example, "+1 (555) 010-0199" matches
				// "15550100199" and is shown as written.
				string digits = SupportWhatsApp, phone = SupportPhone;
				if (digits.Length == 0) return "";
				StringBuilder d = new StringBuilder();
				foreach (char c in phone) if (c >= '0' && c <= '9') d.Append(c);
				return (d.ToString() == digits) ? phone : "+" + digits;
			}
		}

		public static bool HasSupportPhone { get { return SupportPhone.Length > 0; } }
		public static bool HasSupportWhatsApp { get { return SupportWhatsApp.Length > 0; } }

		public static bool Splash { get { return JsonText.Bool(Json, "splash", false); } }

		// The pack's [tagline] in the given locale, falling back to its
		// language and then English; "" when the pack says nothing.
		public static string Tagline(string locale)
		{
			Dictionary<string, object> t = JsonText.Obj(Json, "tagline");
			if (t == null) return "";

			string lc = L.Canonical(locale);
			string lang = L.LanguageOf(lc);
			foreach (string key in new string[] { lc, lang, "en" })
			{
				string v = key.Length == 0 ? "" : (JsonText.Str(t, key, "") ?? "").Trim();
				if (v.Length > 0) return v;
			}
			return "";
		}

		/// <summary>
		/// One of the pack's groups; null when the pack says nothing there.
		/// </summary>
		internal static Dictionary<string, object> Group(string name) { return JsonText.Obj(Json, name); }

		/// <summary>
		/// A top-level value from the pack, "" when it says nothing.
		/// </summary>
		internal static string Value(string key) { return JsonText.Str(Json, key, "") ?? ""; }

		/// <summary>
		/// A trimmed value from a named group, "" when the pack says nothing there.
		/// </summary>
		private static string Raw(string group, string key)
		{
			Dictionary<string, object> g = JsonText.Obj(Json, group);
			return (g == null) ? "" : (JsonText.Str(g, key, "") ?? "").Trim();
		}
		public static string SupportEmail { get { return S("support", "email", "support@vendor.example"); } }

		// The support hours in the given locale, from the pack's [support]
		// hours. Only the reference build has built-in hours.
		public static string SupportHours(string locale)
		{
			Dictionary<string, object> sup = JsonText.Obj(Json, "support");
			Dictionary<string, object> h = (sup == null) ? null : JsonText.Obj(sup, "hours");
			if (h == null)
			{
				// Only the reference build has built-in hours; other builds with no hours in the
				// pack get "".
				if (!IsSolsaTec) return "";
				h = new Dictionary<string, object> {
					{ "ar-EG", "يومياً من 9 الصبح لـ 5 بعد الضهر" },
					{ "ar", "يومياً من 9 صباحاً إلى 5 مساءً" },
					{ "en", "Daily 9am–5pm" }
				};
			}
			string lc = L.Canonical(locale);
			string lang = L.LanguageOf(lc);
			foreach (string key in new string[] { lc, lang, "en" })
			{
				string v = key.Length == 0 ? "" : (JsonText.Str(h, key, "") ?? "").Trim();
				if (v.Length > 0) return v;
			}
			return "";
		}

		// The registered legal name; blank when the pack has none.
		public static string LegalName { get { return Raw("legal", "name"); } }

		// The pack's company name, or the legal name when it has none.
		public static string CompanyName
		{
			get
			{
				string co = S("company", "");
				return (co.Length > 0) ? co : LegalName;
			}
		}

		internal static bool? CodeUxForTests = null;
		public static bool CodeUx
		{
			get { return CodeUxForTests ?? JsonText.Bool(Json, "code_ux", false); }
		}

		// The Arabic field when asked for and present, else the plain one.
		public static string LegalAddress(bool ar)
		{
			string a = ar ? Raw("legal", "address_ar") : "";
			return (a.Length > 0) ? a : Raw("legal", "address");
		}

		public static string LegalLicence(bool ar)
		{
			string a = ar ? Raw("legal", "licence_ar") : "";
			return (a.Length > 0) ? a : Raw("legal", "licence");
		}

		public static string LegalTrn { get { return Raw("legal", "trn"); } }
		public static string LegalCountry { get { return Raw("legal", "country"); } }
		public static string LegalEmail { get { return Raw("legal", "email"); } }

		public static string LegalUpdated { get { return Raw("legal", "updated"); } }

		// mailto with CRLF line breaks encoded.
		public static string SupportMailLink(string subject, string body)
		{
			// Line breaks are normalised to CRLF, the form mailto bodies use, before encoding.
			string b = (body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
			return "mailto:" + SupportEmail + "?subject=" + Uri.EscapeDataString(subject ?? "") + "&body=" + Uri.EscapeDataString(b);
		}

		public static string WhatsAppLink(string text)
		{
			string url = "https://wa.me/" + SupportWhatsApp;
			// An empty text gives a bare chat link with no query.
			return string.IsNullOrEmpty(text) ? url : url + "?text=" + Uri.EscapeDataString(text);
		}

		/// <summary>
		/// Guards loading and Override of the pack.
		/// </summary>
		private static readonly object Gate = new object();
	}
}
