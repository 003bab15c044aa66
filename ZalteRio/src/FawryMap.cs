/*
 * Builds and reads Fawry MWALLET charge, status and refund calls as an IQrProviderMap. Create
 * produces the signed charge request, Created turns its reply into a QrRequest whose Id is the
 * merchantRefNum from RefOf, Get polls with that same Id, and State maps the status reply onto
 * QrState. Refund and Refunded handle refunds the same way. VerifyWebhook checks a notification's
 * messageSignature and yields its merchantRefNumber, which matches the Id that Created stored. No
 * state is kept between calls, and every signature is SHA-256 over fields joined with the store's
 * secure_key, so field order and number formatting must match exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace ZalteRio
{
    // ADAPTER - Fawry e-commerce charge (MWALLET), shown as a wallet QR or sent as a
    // request-to-pay to the payer's mobile. The merchantRefNum is derived from the payment
    // key; payments/status/v2 is the poll path; paymentStatus PENDING_AUTH and unknown
    // statuses stay PENDING.
    public sealed class FawryMap : IQrProviderMap
    {
        public const string StagingHost = "https://atfawry.fawrystaging.com";
        public const string LiveHost = "https://www.atfawry.com";
        public const string Method = "MWALLET";
        // A request-to-pay charge has no wallet QR: its payload is this prefix plus the
        // set-up referenceNumber.
        public const string R2pPrefix = "fawry-r2p:";

        /// <summary>
        /// One capabilities object is shared by every instance; Cancel is false to match the Cancel
        /// method returning no request.
        /// </summary>
        private static readonly QrCaps _caps = new QrCaps { Refund = true, Cancel = false, Webhook = true, RequestToPay = true };

        public string Id { get { return "fawry"; } }
        public QrCaps Caps { get { return _caps; } }

        // The Fawry host for a store: live unless flag "staging" is set.
        public static string HostOf(PayConfig c) { return (c == null || !c.Flag("staging")) ? LiveHost : StagingHost; }

        // merchantRefNum: a 16-digit number from the first 8 bytes of
        // SHA-256("fawry|" + key), so one payment key is one Fawry reference.
        public static string RefOf(string key)
        {
            byte[] hash;
            using (SHA256 s = SHA256.Create()) { hash = s.ComputeHash(Encoding.UTF8.GetBytes("fawry|" + key)); }
            // Folds the first 8 hash bytes, big-endian, into one 64-bit value.
            ulong v = 0;
            for (int i = 0; i < 8; i++) { v = (v << 8) | hash[i]; }
            // Reducing modulo 9×10^15 and adding 10^15 keeps the result between 1000000000000000
            // and 9999999999999999, so it is always 16 digits; for example, v = 9000000000000000
            // gives 0 + 10^15 = 1000000000000000. The same key yields the same reference on every
            // call, which lets Created, Get and the webhook agree without stored state.
            return (1000000000000000UL + (v % 9000000000000000UL)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Amount as the decimal text used inside signatures, formatted by PayMoney.Decimal for the
        /// currency.
        /// </summary>
        private static string Two(long minor, string currency) { return PayMoney.Decimal(minor, currency); }

        public ProviderRequest Create(PaymentRequest r, PayConfig c)
        {
            // A missing merchant_code becomes an empty string and is still signed and sent.
            string mc = c.Get("merchant_code", "");
            string refNum = RefOf(r.Key);
            string amt = Two(r.AmountMinor, r.Currency);
            // Any digit in the payer text, ASCII or Arabic-Indic, switches the charge to
            // request-to-pay; with none, the charge is shown as a wallet QR.
            string mobile = DigitsOnly(r.Payer);
            bool r2p = mobile.Length > 0;

            // SHA-256(merchantCode + merchantRefNum + paymentMethod + amount2dp +
            //         customerMobile + securityKey), customerMobile blank in display mode.
            string sig = PaySign.Sha256Hex(mc + refNum + Method + amt + (r2p ? mobile : "") + c.Secret("secure_key"));
            // The JSON amount is the major-unit decimal, while the signature uses the text from
            // Two.
            decimal major = PayMoney.FromMinor(r.AmountMinor, r.Currency);
            string description = Fmt.IsBlank(r.Note) ? "Payment" : CardMask.Text(r.Note, 80);
            // Expiry is absolute epoch milliseconds: now plus the request's TimeoutOr(300)
            // seconds. Created derives its ExpiresAt from the same timeout.
            long expiryMs = Host.Clock.NowOffset.AddSeconds(r.TimeoutOr(300)).ToUnixTimeMilliseconds();

            // In display mode customerMobile falls back to the configured contact_mobile, but the
            // signature above still uses a blank mobile.
            JsonObj body = JsonText.Obj()
                .Set("merchantCode", mc)
                .Set("merchantRefNum", refNum)
                .Set("paymentMethod", Method)
                .Set("customerName", c.Get("shop_name", "Customer"))
                .Set("customerMobile", r2p ? mobile : c.Get("contact_mobile", ""))
                .Set("customerEmail", c.Get("contact_email", ""))
                .Set("amount", major)
                .Set("currencyCode", PayMoney.Code(r.Currency))
                .Set("language", c.Get("language", "ar-eg"))
                .Set("description", description)
                .Set("paymentExpiry", expiryMs)
                .Set("chargeItems", new List<object> { JsonText.Obj()
                    .Set("itemId", refNum).Set("description", description).Set("price", major).Set("quantity", "1") })
                .Set("signature", sig);
            // Only request-to-pay charges name the wallet to debit.
            if (r2p) { body.Set("debitMobileWalletNo", mobile); }
            // Optional status webhook (orderWebHookUrl), only from config; VerifyWebhook
            // checks its signature.
            string hookUrl = c.Get("webhook_url", "");
            if (hookUrl.Length > 0) { body.Set("orderWebHookUrl", hookUrl); }

            // TimeoutSec 25 bounds the whole exchange when the request is sent through
            // HttpTransport.
            return new ProviderRequest
                { Method = "POST", Url = HostOf(c) + "/ECommerceWeb/api/payments/charge", Body = JsonText.Write(body), TimeoutSec = 25 };
        }

        public QrRequest Created(ProviderResponse resp, PaymentRequest r)
        {
            // A missing or non-ok HTTP reply yields null, so no QR is created.
            if (resp == null || !resp.Ok) { return null; }
            object o = Parse(resp.Body);
            // statusCode 200 = success; other codes (e.g. 9912 bad signature) are non-ok.
            if (JsonText.Long(o, "statusCode") != 200) { return null; }
            var q = new QrRequest();
            // Id is the derived merchantRefNum rather than anything from the reply, so Get and the
            // webhook can find the charge again.
            q.Id = RefOf(r.Key);
            string qr = JsonText.Str(o, "walletQr"), refNum = JsonText.Str(o, "referenceNumber");
            // Payload prefers walletQr. Otherwise a request-to-pay charge that has a
            // referenceNumber gets R2pPrefix plus that number; anything else is empty and rejected
            // below.
            q.Payload = qr.Length > 0 ? qr
                : (DigitsOnly(r.Payer).Length > 0 && refNum.Length > 0) ? R2pPrefix + refNum : "";
            if (q.Payload.Length == 0) { return null; }
            q.Key = r.Key;
            q.AmountMinor = r.AmountMinor;
            q.Currency = PayMoney.Code(r.Currency);
            // ExpiresAt is recomputed from the local clock here, not read from the reply.
            q.ExpiresAt = Host.Clock.NowOffset.AddSeconds(r.TimeoutOr(300));
            return q;
        }

        public ProviderRequest Get(string id, PayConfig c)
        {
            string mc = c.Get("merchant_code", "");
            // The status signature covers only merchantCode, the merchantRefNum and secure_key; id
            // is the QrRequest.Id produced by Created.
            string sig = PaySign.Sha256Hex(mc + id + c.Secret("secure_key"));
            var q = new ProviderRequest();
            q.Method = "GET"; q.Body = "";
            // merchantCode and the reference are URL-escaped, and a null id is sent as empty.
            q.Url = HostOf(c) + "/ECommerceWeb/Fawry/payments/status/v2?merchantCode=" + Uri.EscapeDataString(mc)
                + "&merchantRefNumber=" + Uri.EscapeDataString(id ?? "") + "&signature=" + sig;
            return q;
        }

        public QrState State(ProviderResponse resp)
        {
            if (resp == null || !resp.Ok) { return null; }
            object o = Parse(resp.Body);
            if (o == null) { return null; }
            // A reply without statusCode counts as 200, so a bare paymentStatus is still read.
            long sc = JsonText.Long(o, "statusCode", 200);
            // Status replies carry statusCode too: 200 = a real paymentStatus; 9938/9954
            // without a status are still PENDING; any other code is not a usable answer.
            string rawL = JsonText.Str(o, "paymentStatus", JsonText.Str(o, "orderStatus")).ToUpperInvariant();
            // A non-200 code is only acted on when no status text came with it; when status text
            // is present, that text decides.
            if (sc != 200 && rawL.Length == 0)
            {
                if (sc == 9938 || sc == 9954) { return QrState.Of(QrStatus.Pending); }
                return null;
            }
            QrState s;
            switch (rawL)
            {
                case "PAID":
                    var res = PaymentResult.Of(PaymentOutcome.Approved, Id, "");
                    // Ref is referenceNumber, falling back to fawryRefNumber.
                    res.Ref = JsonText.Str(o, "referenceNumber", JsonText.Str(o, "fawryRefNumber"));
                    // The paid amount is orderAmount when present, else paymentAmount, parsed by
                    // Minor; a missing or unparsable value gives 0.
                    res.AmountMinor = Minor(o, JsonText.Has(o, "orderAmount") ? "orderAmount" : "paymentAmount");
                    res.Currency = JsonText.Str(o, "currencyCode");
                    res.Scheme = "WALLET";
                    res.AuthCode = JsonText.Str(o, "authNumber");
                    res.RawStatus = rawL;
                    s = QrState.Paid(res); break;
                case "EXPIRED": s = QrState.Of(QrStatus.Expired); break;
                case "CANCELED": case "CANCELLED": s = QrState.Of(QrStatus.Cancelled); break;
                // Refunded and partially refunded charges end the attempt as Failed, like FAILED,
                // never as Paid.
                case "REFUNDED": case "FAILED": case "PARTIAL_REFUNDED": s = QrState.Of(QrStatus.Failed); break;
                default: s = QrState.Of(QrStatus.Pending); break; // PENDING_AUTH + unknown: keep showing
            }
            // RawStatus keeps the upper-cased provider text on every branch, Pending included.
            s.RawStatus = rawL;
            return s;
        }

        public ProviderRequest Cancel(string id, PayConfig c) { return null; } // Caps false

        public ProviderRequest Refund(PaymentRequest r, PayConfig c)
        {
            string mc = c.Get("merchant_code", "");
            string amt = Two(r.AmountMinor, r.Currency);
            const string reason = "refund";
            // The refund signature joins merchantCode, the original Fawry reference, the
            // two-decimal amount, the fixed reason and secure_key in that order, and the body
            // carries the same reason and reference.
            string sig = PaySign.Sha256Hex(mc + r.OriginalRef + amt + reason + c.Secret("secure_key"));
            JsonObj body = JsonText.Obj()
                .Set("merchantCode", mc).Set("referenceNumber", r.OriginalRef ?? "")
                .Set("refundAmount", PayMoney.FromMinor(r.AmountMinor, r.Currency))
                .Set("reason", reason).Set("signature", sig);
            return new ProviderRequest { Method = "POST", Url = HostOf(c) + "/ECommerceWeb/Fawry/payments/refund", Body = JsonText.Write(body) };
        }

        public PaymentResult Refunded(ProviderResponse resp, PaymentRequest r)
        {
            // A missing response is UNKNOWN (null), never a decline.
            if (resp == null) { return null; }
            if (!resp.Ok)
            {
                // Rejected gateway answers (4xx) are a proven no-money-moved;
                // transport failures and 5xx remain UNKNOWN.
                if (resp.Status < 400 || resp.Status >= 500) { return null; }
                return Declined(r, "http " + resp.Status);
            }
            object o = Parse(resp.Body);
            // A missing statusCode reads as 0 and falls through to UNKNOWN.
            long sc = JsonText.Long(o, "statusCode", 0);
            if (sc == 200)
            {
                var res = PaymentResult.Of(PaymentOutcome.Approved, Id, r.Key);
                // The refund reference is built locally as "R-" plus the original reference;
                // amount and currency echo the request, not the reply.
                res.Ref = "R-" + r.OriginalRef;
                res.AmountMinor = r.AmountMinor;
                res.Currency = PayMoney.Code(r.Currency);
                res.RawStatus = "200";
                return res;
            }
            // Any other positive statusCode is a business decline; no code is UNKNOWN.
            if (sc > 0) { return Declined(r, sc.ToString(CultureInfo.InvariantCulture) + " " + JsonText.Str(o, "statusDescription")); }
            return null;
        }

        /// <summary>
        /// Builds a Declined result that carries the raw status text and the pay_msg_declined
        /// message key.
        /// </summary>
        private PaymentResult Declined(PaymentRequest r, string raw)
        {
            var res = PaymentResult.Of(PaymentOutcome.Declined, Id, r.Key);
            res.RawStatus = raw;
            res.MessageKey = "pay_msg_declined";
            return res;
        }

        public bool VerifyWebhook(IDictionary<string, string> headers, string body, PayConfig c, out string id)
        {
            id = "";
            // Without a secure_key no webhook can be verified, so it is refused.
            string secureKey = c == null ? "" : c.Secret("secure_key");
            if (secureKey.Length == 0) { return false; }
            object o = Parse(body);
            if (o == null) { return false; }
            string provided = JsonText.Str(o, "messageSignature");
            if (provided.Length == 0) { return false; }
            // SHA-256(fawryRefNumber+merchantRefNumber+paymentAmount2dp+orderAmount2dp+
            //         orderStatus+paymentMethod+paymentRefrenceNumber+secret); two-dp numbers
            // exactly as Fawry formats them (9.0 -> "9.00", 9 -> "9.00").
            string expected = PaySign.Sha256Hex(JsonText.Str(o, "fawryRefNumber") + JsonText.Str(o, "merchantRefNumber")
                + Dec2(o, "paymentAmount") + Dec2(o, "orderAmount") + JsonText.Str(o, "orderStatus")
                + JsonText.Str(o, "paymentMethod") + JsonText.Str(o, "paymentRefrenceNumber") + secureKey);
            // id is set only after the signature matches.
            if (!PaySign.SameText(provided, expected)) { return false; }
            // merchantRefNumber is the RefOf value that Created stored as QrRequest.Id; a verified
            // body without it still returns false.
            id = JsonText.Str(o, "merchantRefNumber");
            return id.Length > 0;
        }

        // The notification signature of a parsed webhook body.
        public static string NotificationSignature(object o, string secureKey)
        {
            // Same fields in the same order as VerifyWebhook, so both give the same value for any
            // body.
            return PaySign.Sha256Hex(JsonText.Str(o, "fawryRefNumber") + JsonText.Str(o, "merchantRefNumber")
                + Dec2(o, "paymentAmount") + Dec2(o, "orderAmount") + JsonText.Str(o, "orderStatus")
                + JsonText.Str(o, "paymentMethod") + JsonText.Str(o, "paymentRefrenceNumber") + secureKey);
        }

        private static string Dec2(object o, string key)
        {
            // A missing field adds an empty string, not "0.00". A present one is formatted with
            // invariant culture, so 12.5 becomes "12.50".
            return JsonText.Get(o, key) == null ? "" : JsonText.Dec(o, key).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static long Minor(object o, string key)
        {
            // Parses the string value as EGP minor units; a failed parse yields 0.
            long v; return PayMoney.TryParseDecimal(JsonText.Str(o, key), "EGP", out v) ? v : 0;
        }

        private static object Parse(string body)
        {
            // Only FormatException becomes null, and a null body is parsed as empty text.
            try { return JsonText.Parse(body ?? ""); } catch (FormatException) { return null; }
        }

        private static string DigitsOnly(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                // Keeps ASCII digits, maps Arabic-Indic digits U+0660..U+0669 to ASCII and drops
                // everything else, so "+20 ١٠٠" becomes "20100".
                if (ch >= '0' && ch <= '9') { sb.Append(ch); }
                else if (ch >= '\u0660' && ch <= '\u0669') { sb.Append((char)('0' + (ch - '\u0660'))); }
            }
            return sb.ToString();
        }
    }
}
