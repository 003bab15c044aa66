/*
 * Describes the payment providers the till knows and turns tenant and branch settings into payment
 * choices. PaymentProviders holds a fixed catalogue and filters it per country pack. PaySetup and
 * PayConfig read settings, with a branch value overriding the tenant one, and PaySettings builds
 * the setting keys those reads use. PaymentDrivers maps provider codes to factories and builds a
 * driver only when its PayConfig reports every required value set. PaymentLines prints payment
 * evidence on receipts, and PayFeatures maps feature keys to plans and desktop license tiers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Builds the receipt rows that show how card and QR payments were settled. Each Key constant
    /// serves as a row key and as the word looked up for that row's label.
    /// </summary>
    public static class PaymentLines
    {
        public const string KeyCard = "pay_card_no";

        public const string KeyAuth = "pay_auth";

        public const string KeyTerminal = "pay_tid";

        public const string KeyRef = "pay_ref";

        public const string KeyQr = "pay_by_qr";

        /// <summary>
        /// Returns an empty list when the sale, its payments or the word source is missing. Only
        /// payments whose Part is "card" and that carry evidence produce rows. A QR payment gets a
        /// single provider row, and only once verified. A terminal payment gets card, approval code
        /// and terminal id rows for each value that is present.
        /// </summary>
        public static List<ReceiptRow> Rows(Sale sale, IReceiptWords words, bool printRef)
        {
            List<ReceiptRow> rows = new List<ReceiptRow>();
            if (sale == null || sale.Pay.Count == 0 || words == null)
            {
                return rows;
            }
            foreach (SalePayment p in sale.Pay)
            {
                if (p == null || p.Part != "card" || !p.HasEvidence)
                {
                    continue;
                }
                if (p.IsQr)
                {
                    if (p.Verified)
                    {
                        // The value shown is the provider's display name, not card details.
                        rows.Add(ReceiptRow.PairOf(KeyQr, words.Word(KeyQr), ProviderName(p.Driver, words), "small", false));
                    }
                }
                else
                {
                    string card = CardText(p);
                    if (card.Length > 0)
                    {
                        rows.Add(ReceiptRow.PairOf(KeyCard, words.Word(KeyCard), card, "small", true));
                    }
                    if (p.AuthCode.Length > 0)
                    {
                        rows.Add(ReceiptRow.PairOf(KeyAuth, words.Word(KeyAuth), p.AuthCode, "small", true));
                    }
                    if (p.TerminalId.Length > 0)
                    {
                        rows.Add(ReceiptRow.PairOf(KeyTerminal, words.Word(KeyTerminal), p.TerminalId, "small", true));
                    }
                }
                // Sits outside the QR/card branch, so either kind prints its reference when
                // printRef is set, the payment is verified and the reference is non-empty.
                if (printRef && p.Verified && p.Ref.Length > 0)
                {
                    rows.Add(ReceiptRow.PairOf(KeyRef, words.Word(KeyRef), p.Ref, "small", true));
                }
            }
            return rows;
        }

        /// <summary>
        /// Joins the scheme and a masked last four digits, dropping the digits unless exactly four
        /// are stored. Scheme "X" with Last4 "1234" gives "X **** 1234"; no scheme gives "****
        /// 1234"; Last4 "12" gives just "X"; neither gives "", which Rows treats as nothing to
        /// print.
        /// </summary>
        public static string CardText(SalePayment p)
        {
            if (p == null)
            {
                return "";
            }
            string tail = p.Last4.Length == 4 ? "**** " + p.Last4 : "";
            return p.Scheme.Length > 0 && tail.Length > 0 ? p.Scheme + " " + tail : p.Scheme + tail;
        }

        /// <summary>
        /// Falls back to the raw driver string (or "" for null) when the code is not in the
        /// catalogue. Falls back to the provider Code when the word source has no translation,
        /// which covers both a blank result and the key echoed back.
        /// </summary>
        public static string ProviderName(string driver, IReceiptWords words)
        {
            PaymentProvider p = PaymentProviders.Get(driver);
            if (p == null)
            {
                return driver ?? "";
            }
            string w = words.Word(p.NameKey);
            return Fmt.IsBlank(w) || w == p.NameKey ? p.Code : w;
        }
    }

    /// <summary>
    /// Catalogue entry for one provider. Qr and Terminal say which payment paths it can serve, and
    /// BuiltIn marks the entries every country gets. Fields, Secrets and Required list the names
    /// its PayConfig reads from settings, looks up in the secret store and must have set.
    /// </summary>
    public sealed class PaymentProvider
    {
        public string Code = "";

        public bool Qr;

        public bool Terminal;

        public bool BuiltIn;

        public bool Simulator;

        public bool NeedsInternet;

        public string[] Fields = new string[0];

        public string[] Secrets = new string[0];

        public string[] Required = new string[0];

        /// <summary>
        /// Hyphens become underscores, so "static-qr" gives "pay_prov_static_qr".
        /// </summary>
        public string NameKey { get { return "pay_prov_" + Code.Replace('-', '_'); } }

        public string Name(string locale)
        {
            return L.For(locale).T(NameKey);
        }

        /// <summary>
        /// Required names found here are checked through the secret store instead of plain fields;
        /// PayConfig.Missing uses this test.
        /// </summary>
        public bool IsSecret(string field)
        {
            return Array.IndexOf(Secrets, field) >= 0;
        }
    }

    /// <summary>
    /// Fixed provider catalogue plus the per-country lists offered for QR and terminal payment.
    /// </summary>
    public static class PaymentProviders
    {
        public const string Manual = "manual";

        public const string StaticQr = "static-qr";

        public const string Simulator = "simulator";

        public const string Ziina = "ziina";

        public const string Fawry = "fawry";

        public const string Geidea = "geidea";

        /// <summary>
        /// Codes here must be lower case and trimmed, because Get normalises its input that way
        /// before an ordinal compare. Only the simulator entry is marked Simulator, and For hides
        /// it outside demo mode.
        /// </summary>
        private static readonly PaymentProvider[] _all = new[] {
            new PaymentProvider { Code = Manual, Terminal = true, BuiltIn = true },
            new PaymentProvider { Code = StaticQr, Qr = true, BuiltIn = true },
            new PaymentProvider { Code = Simulator, Qr = true, Terminal = true, Simulator = true },
            new PaymentProvider { Code = KashierTerminal.ProviderCode, Terminal = true, NeedsInternet = true },
            new PaymentProvider { Code = Ziina, Qr = true, NeedsInternet = true,
                Fields = new[] { "test" }, Secrets = new[] { "token", "webhook_secret" },
                Required = new[] { "token" } },
            new PaymentProvider { Code = Fawry, Qr = true, NeedsInternet = true,
                Fields = new[] { "merchant_code", "staging", "shop_name", "contact_mobile", "contact_email", "language", "webhook_url" }, Secrets = new[] { "secure_key" },
                Required = new[] { "merchant_code", "secure_key" } },
            new PaymentProvider { Code = Geidea, Qr = true, NeedsInternet = true,
                Fields = new[] { "merchant_key", "staging" }, Secrets = new[] { "api_password" },
                Required = new[] { "merchant_key", "api_password" } } };

        /// <summary>
        /// Read-only wrapper, so callers cannot replace entries in the array.
        /// </summary>
        public static IList<PaymentProvider> All { get { return Array.AsReadOnly(_all); } }

        /// <summary>
        /// Trims and lower-cases the code, so " Manual " finds the manual entry; unknown or null
        /// codes give null.
        /// </summary>
        public static PaymentProvider Get(string code)
        {
            string c = (code ?? "").Trim().ToLowerInvariant();
            foreach (PaymentProvider p in _all)
            {
                if (p.Code == c)
                {
                    return p;
                }
            }
            return null;
        }

        public static List<PaymentProvider> QrFor(CountryPack country, bool demo)
        {
            return For(country, true, demo);
        }

        public static List<PaymentProvider> TerminalFor(CountryPack country, bool demo)
        {
            return For(country, false, demo);
        }

        /// <summary>
        /// Always starts with the built-in choice for the path (static QR or manual), then appends
        /// the country's codes in listed order. It skips unknown codes, built-ins, duplicates,
        /// providers that cannot serve this path, and the simulator unless demo is on. For a QR
        /// list of "simulator", "manual" and one QR-capable code with demo off, the result is
        /// static QR then that code. A null country yields just the built-in.
        /// </summary>
        private static List<PaymentProvider> For(CountryPack country, bool qr, bool demo)
        {
            List<PaymentProvider> l = new List<PaymentProvider>();
            l.Add(Get(qr ? StaticQr : Manual));
            string[] list = country == null ? new string[0] : (qr ? country.PayQr : country.PayTerminals);
            foreach (string code in list)
            {
                PaymentProvider p = Get(code);
                if (p == null || p.BuiltIn || l.Contains(p) || (qr ? !p.Qr : !p.Terminal) || (p.Simulator && !demo))
                {
                    continue;
                }
                l.Add(p);
            }
            return l;
        }

        /// <summary>
        /// Uses the same filtered list as the pickers, so a code the country no longer lists, or
        /// the simulator outside demo, counts as not offered.
        /// </summary>
        public static bool Offered(CountryPack country, string code, bool qr, bool demo)
        {
            PaymentProvider p = Get(code);
            return p != null && For(country, qr, demo).Contains(p);
        }

        /// <summary>
        /// Returns the first code in the country's QR list that names a known, non-simulator,
        /// non-built-in QR provider, or "" when none qualifies. It takes no demo flag.
        /// </summary>
        public static string DefaultQr(CountryPack country)
        {
            if (country == null)
            {
                return "";
            }
            foreach (string code in country.PayQr)
            {
                PaymentProvider p = Get(code);
                if (p != null && p.Qr && !p.Simulator && !p.BuiltIn)
                {
                    return p.Code;
                }
            }
            return "";
        }
    }

    /// <summary>
    /// Settings for one provider at one branch. Read copies plain fields in once. Secrets are
    /// fetched from the secret store on each Secret call and never enter the field map.
    /// </summary>
    public sealed class PayConfig
    {
        private readonly IPaymentSecrets _secrets;

        private readonly Dictionary<string, string> _fields = new Dictionary<string, string>(StringComparer.Ordinal);

        public readonly string Provider;

        public readonly string Branch;

        /// <summary>
        /// The provider code is normalised the way PaymentProviders.Get does it, so Missing and
        /// ToString find the catalogue entry.
        /// </summary>
        public PayConfig(string provider, string branch, IPaymentSecrets secrets)
        {
            Provider = (provider ?? "").Trim().ToLowerInvariant();
            Branch = branch ?? "";
            _secrets = secrets;
        }

        /// <summary>
        /// Reads only the field names the provider declares. For each, a non-blank branch value
        /// wins, otherwise the tenant value is used; a value still blank is not stored, so Get
        /// returns its default. An unknown provider gives an empty config, which Missing treats as
        /// complete.
        /// </summary>
        public static PayConfig Read(string provider, ISettings tenant, ISettings branch, string branchId, IPaymentSecrets secrets)
        {
            PayConfig c = new PayConfig(provider, branchId, secrets);
            PaymentProvider p = PaymentProviders.Get(c.Provider);
            if (p == null)
            {
                return c;
            }
            foreach (string field in p.Fields)
            {
                // The key is "pay_" plus provider and field in underscore form, e.g.
                // "pay_static_qr_test" for "static-qr" and "test".
                string key = PaySettings.Field(c.Provider, field);
                string v = branch == null ? "" : branch.Get(key, "");
                if (Fmt.IsBlank(v) && tenant != null)
                {
                    v = tenant.Get(key, "");
                }
                if (!Fmt.IsBlank(v))
                {
                    c._fields[field] = v.Trim();
                }
            }
            return c;
        }

        /// <summary>
        /// Overrides a field in memory only, without writing settings, and returns this so calls
        /// can be chained.
        /// </summary>
        public PayConfig Set(string field, string value)
        {
            _fields[field] = value ?? "";
            return this;
        }

        /// <summary>
        /// An empty stored value counts as unset and returns def.
        /// </summary>
        public string Get(string field, string def)
        {
            string v;
            return _fields.TryGetValue(field, out v) && v.Length > 0 ? v : def;
        }

        /// <summary>
        /// Case-insensitive: "1", "true" and "yes" are on; anything else, or a missing value, is
        /// off.
        /// </summary>
        public bool Flag(string field)
        {
            string v = Get(field, "0").ToLowerInvariant();
            return v == "1" || v == "true" || v == "yes";
        }

        /// <summary>
        /// Looks first under the branch scope, when a branch is set, then under the "" scope. A
        /// null store makes every secret read as empty, so a provider with required secrets is then
        /// never Complete.
        /// </summary>
        public string Secret(string field)
        {
            if (_secrets == null)
            {
                return "";
            }
            string name = PaySettings.SecretName(Provider, field);
            string v = Branch.Length > 0 ? _secrets.Get(name, Branch) : "";
            if (string.IsNullOrEmpty(v))
            {
                v = _secrets.Get(name, "");
            }
            return v ?? "";
        }

        /// <summary>
        /// Lists required names that are empty, using the secret store for names in Secrets and the
        /// field map for the rest. An unknown provider has no requirements and returns an empty
        /// list.
        /// </summary>
        public List<string> Missing()
        {
            List<string> l = new List<string>();
            PaymentProvider p = PaymentProviders.Get(Provider);
            if (p == null)
            {
                return l;
            }
            foreach (string field in p.Required)
            {
                bool set = p.IsSecret(field) ? Secret(field).Length > 0 : Get(field, "").Length > 0;
                if (!set)
                {
                    l.Add(field);
                }
            }
            return l;
        }

        public bool Complete { get { return Missing().Count == 0; } }

        /// <summary>
        /// Field values are printed as stored, but secrets appear only as "***" when set or "(not
        /// set)" otherwise, never with their value.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(Provider).Append('(');
            bool first = true;
            foreach (KeyValuePair<string, string> e in _fields)
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                first = false;
                sb.Append(e.Key).Append('=').Append(e.Value);
            }
            PaymentProvider p = PaymentProviders.Get(Provider);
            if (p != null)
            {
                foreach (string s in p.Secrets)
                {
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    first = false;
                    sb.Append(s).Append('=').Append(Secret(s).Length > 0 ? "***" : "(not set)");
                }
            }
            return sb.Append(')').ToString();
        }
    }

    /// <summary>
    /// Registry of driver factories keyed by normalised provider code, one map for card terminals
    /// and one for QR payment. Terminal and Qr return null both when no factory is registered and
    /// when the config still misses a required value, so callers must handle null.
    /// </summary>
    public sealed class PaymentDrivers
    {
        private readonly Dictionary<string, Func<PayConfig, ICardTerminal>> _terminals = new Dictionary<string, Func<PayConfig, ICardTerminal>>(StringComparer.Ordinal);

        private readonly Dictionary<string, Func<PayConfig, IQrPayment>> _qrs = new Dictionary<string, Func<PayConfig, IQrPayment>>(StringComparer.Ordinal);

        /// <summary>
        /// A second registration for the same code replaces the first.
        /// </summary>
        public PaymentDrivers AddTerminal(string code, Func<PayConfig, ICardTerminal> make)
        {
            _terminals[Norm(code)] = make;
            return this;
        }

        public PaymentDrivers AddQr(string code, Func<PayConfig, IQrPayment> make)
        {
            _qrs[Norm(code)] = make;
            return this;
        }

        public bool HasTerminal(string code)
        {
            return _terminals.ContainsKey(Norm(code));
        }

        public bool HasQr(string code)
        {
            return _qrs.ContainsKey(Norm(code));
        }

        public ICardTerminal Terminal(string code, PayConfig config)
        {
            Func<PayConfig, ICardTerminal> make;
            if (!_terminals.TryGetValue(Norm(code), out make))
            {
                return null;
            }
            // Without a config, a blank one is made with no secret store. That config is complete
            // only for providers with no Required entries, such as the simulator.
            PayConfig c = config ?? new PayConfig(code, "", null);
            return c.Complete ? make(c) : null;
        }

        public IQrPayment Qr(string code, PayConfig config)
        {
            Func<PayConfig, IQrPayment> make;
            if (!_qrs.TryGetValue(Norm(code), out make))
            {
                return null;
            }
            PayConfig c = config ?? new PayConfig(code, "", null);
            return c.Complete ? make(c) : null;
        }

        private static string Norm(string code)
        {
            return (code ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Registers the simulator for both paths. Each factory ignores its config and returns the
        /// same instance on every call, so all callers share one simulated terminal and one
        /// simulated QR service backed by the given stores.
        /// </summary>
        public static PaymentDrivers WithSimulator(ISimStore terminalStore, ISimStore qrStore)
        {
            SimTerminal t = new SimTerminal(terminalStore);
            SimQr q = new SimQr(qrStore);
            return new PaymentDrivers()
                .AddTerminal(PaymentProviders.Simulator, delegate { return t; })
                .AddQr(PaymentProviders.Simulator, delegate { return q; });
        }
    }

    /// <summary>
    /// Setting keys for payment, kiosk and scan-and-go options, plus the key scheme for
    /// per-provider fields. Keys repeats the constants below as one list.
    /// </summary>
    public static class PaySettings
    {
        public static readonly string[] Keys = new[] {
            "pay_card_driver",
            "pay_card_ask_last4",
            "pay_qr_mode",
            "pay_qr_provider",
            "pay_qr_expiry_min",
            "pay_qr_print_ref",
            "kiosk_remove_needs_staff",
            "kiosk_check_every",
            "kiosk_max_total",
            "kiosk_max_items",
            "kiosk_idle_sec",
            "kiosk_staff_categories",
            "kiosk_pay_methods",
            "scan_go_max_total",
            "scan_go_max_items" };

        public const string CardDriver = "pay_card_driver";

        public const string CardAskLast4 = "pay_card_ask_last4";

        public const string QrMode = "pay_qr_mode";

        public const string QrOff = "off";

        public const string QrStatic = "static";

        public const string QrLive = "live";

        public const string QrProvider = "pay_qr_provider";

        public const string QrExpiryMin = "pay_qr_expiry_min";

        public const string QrPrintRef = "pay_qr_print_ref";

        public const string KioskRemoveNeedsStaff = "kiosk_remove_needs_staff";

        public const string KioskCheckEvery = "kiosk_check_every";

        public const string KioskMaxTotal = "kiosk_max_total";

        public const string KioskMaxItems = "kiosk_max_items";

        public const string KioskIdleSec = "kiosk_idle_sec";

        public const string KioskStaffCategories = "kiosk_staff_categories";

        public const string KioskPayMethods = "kiosk_pay_methods";

        public const string ScanGoMaxTotal = "scan_go_max_total";

        public const string ScanGoMaxItems = "scan_go_max_items";

        /// <summary>
        /// Used by PaySetup.Read when the expiry setting is missing or not an integer.
        /// </summary>
        public const int QrExpiryDefaultMin = 5;

        public const int KioskCheckDefault = 10;

        public const int KioskIdleDefaultSec = 60;

        public static string Field(string provider, string field)
        {
            return "pay_" + Key(provider) + "_" + Key(field);
        }

        /// <summary>
        /// Secret names follow the same pattern as field keys, e.g. "pay_x_token".
        /// </summary>
        public static string SecretName(string provider, string field)
        {
            return Field(provider, field);
        }

        /// <summary>
        /// Trims, lower-cases and turns hyphens into underscores, so "Static-QR" and "static_qr"
        /// both give "static_qr".
        /// </summary>
        private static string Key(string s)
        {
            return (s ?? "").Trim().ToLowerInvariant().Replace('-', '_');
        }

        /// <summary>
        /// Setting keys for a provider's plain fields only; secret names are not included, and an
        /// unknown provider gives an empty list.
        /// </summary>
        public static List<string> FieldKeys(string provider)
        {
            List<string> l = new List<string>();
            PaymentProvider p = PaymentProviders.Get(provider);
            if (p != null)
            {
                foreach (string f in p.Fields)
                {
                    l.Add(Field(p.Code, f));
                }
            }
            return l;
        }
    }

    /// <summary>
    /// Effective payment choices for a till, read from tenant and branch settings. The field
    /// defaults here are manual card entry, QR off, reference printed and a five-minute expiry.
    /// </summary>
    public sealed class PaySetup
    {
        public string CardDriver = "manual";

        public bool CardAskLast4;

        public string QrMode = "off";

        public string QrProvider = "";

        public bool QrPrintRef = true;

        public int QrExpirySec = 5 * 60;

        public bool CardManual { get { return CardDriver == "manual"; } }

        /// <summary>
        /// Live QR needs a provider; Read already turns live mode off when none is valid.
        /// </summary>
        public bool QrIsLive { get { return QrMode == "live" && QrProvider.Length > 0; } }

        public bool QrIsStatic { get { return QrMode == "static"; } }

        /// <summary>
        /// Each value is checked against the catalogue. The card driver must be terminal-capable,
        /// else manual; the QR provider must be QR-capable and not built-in, else "". An empty QR
        /// mode falls back to the feat_pay_qr flag (static when on, off when not), any unknown mode
        /// becomes off, and live with no valid provider becomes off.
        /// </summary>
        public static PaySetup Read(ISettings tenant, ISettings branch)
        {
            PaySetup s = new PaySetup();
            PaymentProvider card = PaymentProviders.Get(Str(tenant, branch, PaySettings.CardDriver, PaymentProviders.Manual).ToLowerInvariant());
            s.CardDriver = card != null && card.Terminal ? card.Code : PaymentProviders.Manual;
            s.CardAskLast4 = Flag(tenant, branch, PaySettings.CardAskLast4, false);
            string mode = Str(tenant, branch, PaySettings.QrMode, "").ToLowerInvariant();
            if (mode.Length == 0)
            {
                mode = Flag(tenant, branch, "feat_pay_qr", false) ? PaySettings.QrStatic : PaySettings.QrOff;
            }
            s.QrMode = mode == PaySettings.QrLive || mode == PaySettings.QrStatic ? mode : PaySettings.QrOff;
            PaymentProvider qr = PaymentProviders.Get(Str(tenant, branch, PaySettings.QrProvider, ""));
            s.QrProvider = qr != null && qr.Qr && !qr.BuiltIn ? qr.Code : "";
            if (s.QrMode == PaySettings.QrLive && s.QrProvider.Length == 0)
            {
                s.QrMode = PaySettings.QrOff;
            }
            // The setting is in minutes and is clamped to 1..30 before conversion. "45" gives 1800
            // seconds, "0" or "-3" gives 60, and a missing or non-numeric value uses 5, giving
            // 300.
            int mins;
            if (!int.TryParse(Str(tenant, branch, PaySettings.QrExpiryMin, ""), out mins))
            {
                mins = PaySettings.QrExpiryDefaultMin;
            }
            s.QrExpirySec = Math.Max(1, Math.Min(30, mins)) * 60;
            s.QrPrintRef = Flag(tenant, branch, PaySettings.QrPrintRef, true);
            return s;
        }

        /// <summary>
        /// A blank branch value falls through to the tenant, and a blank tenant value gives def; a
        /// value that is found is trimmed.
        /// </summary>
        internal static string Str(ISettings tenant, ISettings branch, string key, string def)
        {
            string v = branch == null ? "" : branch.Get(key, "");
            if (Fmt.IsBlank(v) && tenant != null)
            {
                v = tenant.Get(key, "");
            }
            return Fmt.IsBlank(v) ? def : v.Trim();
        }

        /// <summary>
        /// The default is passed in as "1" or "0", so it goes through the same parse as a stored
        /// value.
        /// </summary>
        internal static bool Flag(ISettings tenant, ISettings branch, string key, bool def)
        {
            string v = Str(tenant, branch, key, def ? "1" : "0").ToLowerInvariant();
            return v == "1" || v == "true" || v == "yes";
        }
    }

    /// <summary>
    /// Licensing facts for payment features: the lowest plan that includes each one, the plans that
    /// may buy it as an add-on, whether it exists on desktop and at which tier, and the host's live
    /// check.
    /// </summary>
    public static class PayFeatures
    {
        public const string QrLive = "pay_qr_live";

        public const string Terminal = "pay_terminal";

        public const string Kiosk = "kiosk";

        public const string ScanGo = "scan_go";

        public const string PayOnline = "pay_online";

        public static readonly string[] All = new[] { QrLive, Terminal, Kiosk, ScanGo, PayOnline };

        public const bool KioskCountsAsTill = true;

        /// <summary>
        /// Unknown keys get "" rather than a plan name.
        /// </summary>
        public static string LowestPlan(string key)
        {
            switch (key)
            {
                case QrLive:
                case Terminal:
                    return "shop";
                case Kiosk:
                case ScanGo:
                case PayOnline:
                    return "business";
                default:
                    return "";
            }
        }

        public static string[] AddonPlans(string key)
        {
            switch (key)
            {
                case QrLive:
                    return new[] { "cashier" };
                case Kiosk:
                    return new[] { "shop" };
                case ScanGo:
                case PayOnline:
                    return new[] { "cashier", "shop" };
                default:
                    return new string[0];
            }
        }

        /// <summary>
        /// Scan-and-go and online payment are not desktop features; DesktopTier still returns Full
        /// for them and for unknown keys.
        /// </summary>
        public static bool OnDesktop(string key)
        {
            return key == QrLive || key == Terminal || key == Kiosk;
        }

        public static LicenseTier DesktopTier(string key)
        {
            switch (key)
            {
                case QrLive:
                case Terminal:
                    return LicenseTier.Base;
                case Kiosk:
                    return LicenseTier.Advanced;
                default:
                    return LicenseTier.Full;
            }
        }

        /// <summary>
        /// False when the host has no feature source set.
        /// </summary>
        public static bool Allowed(string key)
        {
            return Host.Features != null && Host.Features.Allows(key);
        }
    }
}
