using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Money arithmetic for payments, in minor units.</summary>
    public static class PayMoney
    {
        /// <summary>Minor-unit digits for an ISO 4217 code. The country pack's answer when it is the country's currency.</summary>
        public static int MinorDigits(string currency)
        {
            var c = Code(currency);
            var pack = Host.Country;
            // The country pack's digits override the list below, but only for the country's own
            // currency.
            if (pack != null && c == Code(pack.CurrencyCode)) { return pack.MinorDigits; }
            switch (c)
            {
                case "BHD": case "IQD": case "JOD": case "KWD": case "LYD":
                case "OMR": case "TND": return 3;
                case "XOF": case "RWF": case "PYG": case "KMF": case "GNF":
                case "VND": case "BIF": case "CLP": case "DJF": case "ISK":
                // An unlisted code, or an empty one, is taken as two digits.
                case "JPY": case "XPF": case "KRW": case "UGX": case "VUV": case "XAF": return 0;
                default: return 2;
            }
        }

        public static string Code(string currency) { return (currency ?? "").Trim().ToUpperInvariant(); }

        private static decimal Scale(string currency)
        {
            var s = 1m;
            for (var d = MinorDigits(currency); d > 0; d--) { s *= 10m; }
            return s;
        }

        /// <summary>Rounds half away from zero.</summary>
        public static long ToMinor(decimal amount, string currency) { return (long)Math.Round(amount * Scale(currency), MidpointRounding.AwayFromZero); }
        public static decimal FromMinor(long minor, string currency) { return minor / Scale(currency); }

        public static string Decimal(long minor, string currency)
        {
            var d = MinorDigits(currency);
            // The format always shows the full minor digits: 150 in a two-digit currency gives
            // "1.50", and 5 in a zero-digit one gives "5".
            return FromMinor(minor, currency).ToString(d > 0 ? "0." + new string('0', d) : "0", CultureInfo.InvariantCulture);
        }

        public static bool TryParseDecimal(string text, string currency, out long minor)
        {
            minor = 0;
            decimal v;
            // Invariant culture only: "1,234.5" parses, and so does a negative sign, which Check
            // then refuses.
            if (!decimal.TryParse((text ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out v)) { return false; }
            minor = ToMinor(v, currency);
            return true;
        }

        /// <summary>The working code, from the country pack.</summary>
        public static string ShopCurrency { get { return Code(Host.Country.CurrencyCode); } }
        public static long ShopMinor(decimal amount) { return ToMinor(amount, ShopCurrency); }

        /// <summary>True when the paid figure is the asked figure. A provider without currency in its status leaves it empty and the figure stands on its own.</summary>
        public static bool SameMoney(long askedMinor, string askedCurrency, long paidMinor, string paidCurrency)
        {
            // Amounts are compared in minor units before currency; an empty paid currency is taken
            // to match.
            if (paidMinor != askedMinor) { return false; }
            var p = Code(paidCurrency);
            return p.Length == 0 || p == Code(askedCurrency);
        }

        public const string ErrAmount = "pay_err_amount";
        public const string ErrCurrency = "pay_err_currency";
        public const string ErrOriginal = "pay_err_original";
        public const string ErrKey = "pay_err_key";

        /// <summary>Before the key is spent — a request with a wrong amount or currency stops here, not after the gateway has refused it.</summary>
        public static string Check(PaymentRequest r)
        {
            if (r == null || Fmt.IsBlank(r.Key)) { return ErrKey; }
            // Zero and negative amounts are refused; the cap is 9,999,999,999 minor units.
            if (r.AmountMinor <= 0L || r.AmountMinor > 9999999999L) { return ErrAmount; }
            var c = Code(r.Currency);
            // Only the shop's own currency can be charged.
            if (c.Length != 3 || c != ShopCurrency) { return ErrCurrency; }
            // A refund or void must name its original by reference or by key.
            if (r.Kind != PaymentKind.Sale && Fmt.IsBlank(r.OriginalRef) && Fmt.IsBlank(r.OriginalKey)) { return ErrOriginal; }
            return "";
        }

        public static PaymentRequest Request(string key, decimal amount, string note)
        {
            return new PaymentRequest { Key = key ?? "", Kind = PaymentKind.Sale, Currency = ShopCurrency, AmountMinor = ShopMinor(amount), Note = note ?? "" };
        }

        /// <summary>A refund, or a void of an unsettled charge. The original is named by its reference, its key, or both.</summary>
        public static PaymentRequest Reversal(string key, PaymentKind kind, decimal amount, string originalRef, string originalKey, string note)
        {
            // Any kind other than Void becomes Refund, and a negative amount is made positive.
            return new PaymentRequest { Key = key ?? "", Kind = kind == PaymentKind.Void ? PaymentKind.Void : PaymentKind.Refund, Currency = ShopCurrency, AmountMinor = ShopMinor(System.Math.Abs(amount)), OriginalRef = originalRef ?? "", OriginalKey = originalKey ?? "", Note = note ?? "" };
        }
    }

    /// <summary>What the provider must see.</summary>
    public sealed class ProviderRequest
    {
        public string Method = "POST";
        public string Url = "";
        public string Body = "";
        public string ContentType = "application/json";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public int TimeoutSec = 20;

        /// <summary>Method and host and path — for a confirmation and for errors. The query may carry the shop's merchant code or a signature, so everything from '?' is left out.</summary>
        public string Describe()
        {
            var u = Url ?? "";
            var q = u.IndexOf('?');
            return Method + " " + (q >= 0 ? u.Substring(0, q) : u);
        }
    }

    public sealed class ProviderResponse
    {
        public int Status;
        public string Body = "";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool Ok { get { return Status >= 200 && Status < 300; } }
    }

    /// <summary>A QR provider reached over HTTP, through its provider map.</summary>
    public sealed class HttpQrDriver : IQrPayment
    {
        private readonly IQrProviderMap _map;
        private readonly IProviderHttp _http;
        private readonly PayConfig _config;

        public HttpQrDriver(IQrProviderMap map, IProviderHttp http, PayConfig config)
        {
            if (map == null) { throw new ArgumentNullException("map"); }
            if (http == null) { throw new ArgumentNullException("http"); }
            // Without a config, one is built from the map's id with an empty second argument.
            _map = map; _http = http; _config = config ?? new PayConfig(map.Id, "", null);
        }

        public string Id { get { return _map.Id; } }
        public QrCaps Caps { get { return _map.Caps; } }

        public QrRequest Create(PaymentRequest r)
        {
            var resp = _http.Send(_map.Create(r, _config));
            var q = _map.Created(resp, r);
            // A null from Created means refused; the HTTP status goes into the error text.
            if (q == null) { throw new InvalidOperationException("payments: " + _map.Id + " refused the request (" + resp.Status + ")"); }
            // The shop's key always overwrites whatever the provider returned, so later answers
            // can be matched to the sale.
            q.Key = r.Key;
            if (q.AmountMinor == 0) { q.AmountMinor = r.AmountMinor; }
            if (Fmt.IsBlank(q.Currency)) { q.Currency = PayMoney.Code(r.Currency); }
            return q;
        }

        /// <summary>
        /// An answer the map cannot read counts as still pending, not as failed.
        /// </summary>
        public QrState Get(string id) { return _map.State(_http.Send(_map.Get(id, _config))) ?? QrState.Of(QrStatus.Pending); }

        public void Cancel(string id)
        {
            var req = _map.Cancel(id, _config);
            // A null cancel request means the provider has nothing to send, and the call does
            // nothing.
            if (req != null) { _http.Send(req); }
        }

        public PaymentResult Refund(PaymentRequest r)
        {
            var resp = _http.Send(_map.Refund(r, _config));
            // An unreadable refund answer becomes Unknown, with the HTTP status as its raw text.
            return _map.Refunded(resp, r) ?? PaymentResult.Unknown(_map.Id, r.Key, "refund answer " + resp.Status);
        }

        public bool VerifyWebhook(IDictionary<string, string> headers, string body, out string id) { return _map.VerifyWebhook(headers, body, _config, out id); }
    }
}
