/*
 * Builds and reads Ziina payment-intent, status and refund calls as an IQrProviderMap. Create
 * posts an intent, Created keeps its id plus its redirect_url as the QR payload, and Get and State
 * poll that intent by id. Refund and Refunded handle refunds keyed by a UUID from KeyUuid.
 * VerifyWebhook checks an HMAC-SHA256 of the raw body and extracts the intent id for callers to
 * poll. Every request carries the store's bearer token, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace ZalteRio
{
    // ADAPTER - Ziina payment intents: a hosted payment page whose redirect_url is the
    // QR payload. Amounts travel in minor units; cancel is not supported (Caps.Cancel
    // false); status is polled, and the signed webhook only names the intent.
    public sealed class ZiinaMap : IQrProviderMap
    {
        public const string Base = "https://api-v2.ziina.com/api";
        public const string SignatureHeader = "X-Hmac-Signature";

        /// <summary>
        /// Shared by every instance; Cancel is false to match Cancel returning no request.
        /// </summary>
        private static readonly QrCaps _caps = new QrCaps { Refund = true, Cancel = false, Webhook = true, HostedPage = true };

        public string Id { get { return "ziina"; } }
        public QrCaps Caps { get { return _caps; } }

        private static ProviderRequest Req(string method, string path, PayConfig c)
        {
            // Every call authenticates with the token secret as a Bearer header and asks for JSON.
            return new ProviderRequest
            {
                Method = method, Url = Base + path,
                Headers = { { "Authorization", "Bearer " + c.Secret("token") }, { "Accept", "application/json" } },
            };
        }

        public ProviderRequest Create(PaymentRequest r, PayConfig c)
        {
            ProviderRequest req = Req("POST", "/payment_intent", c);
            // expiry: epoch millis carried as a JSON string.
            long expMs = Host.Clock.NowOffset.AddSeconds(r.TimeoutOr(300)).ToUnixTimeMilliseconds();
            JsonObj body = JsonText.Obj()
                .Set("amount", r.AmountMinor)
                .Set("currency_code", PayMoney.Code(r.Currency))
                .Set("message", Fmt.IsBlank(r.Note) ? "Payment" : CardMask.Text(r.Note, 80))
                .Set("test", c.Flag("test"))
                .Set("expiry", expMs.ToString(CultureInfo.InvariantCulture))
                .Set("allow_tips", false);
            // Without a ReturnUrl no redirect URLs are sent; with one, success, cancel and failure
            // all return there.
            if (!Fmt.IsBlank(r.ReturnUrl))
            {
                body.Set("success_url", r.ReturnUrl).Set("cancel_url", r.ReturnUrl).Set("failure_url", r.ReturnUrl);
            }
            req.Body = JsonText.Write(body);
            // 20 seconds bounds the whole create exchange when sent through HttpTransport.
            req.TimeoutSec = 20;
            return req;
        }

        public QrRequest Created(ProviderResponse resp, PaymentRequest r)
        {
            if (resp == null || !resp.Ok) { return null; }
            object o = Parse(resp.Body);
            string id = JsonText.Str(o, "id");
            string redirect = JsonText.Str(o, "redirect_url");
            // Both id and redirect_url are required; if either is blank, no QR request is made.
            if (Fmt.IsBlank(id) || Fmt.IsBlank(redirect)) { return null; }
            var q = new QrRequest();
            // Id is Ziina's intent id, the one Get polls by.
            q.Id = id; q.Payload = redirect; q.Key = r.Key;
            // Amount and currency prefer the provider's echo and fall back to the request's
            // values.
            q.AmountMinor = JsonText.Long(o, "amount", r.AmountMinor);
            q.Currency = PayMoney.Code(JsonText.Str(o, "currency_code", r.Currency));
            q.ExpiresAt = Host.Clock.NowOffset.AddSeconds(r.TimeoutOr(300));
            return q;
        }

        public ProviderRequest Get(string id, PayConfig c)
        {
            // The id is path-escaped, and null becomes an empty segment.
            return Req("GET", "/payment_intent/" + Uri.EscapeDataString(id ?? ""), c);
        }

        public QrState State(ProviderResponse resp)
        {
            if (resp == null) { return null; }
            // 404 is checked before the ok test, so an unknown intent ends as Failed with
            // RawStatus not_found, while other failures return null.
            if (resp.Status == 404)
            {
                // An intent the provider does not know is treated as failed.
                var n = QrState.Of(QrStatus.Failed); n.RawStatus = "not_found"; return n;
            }
            if (!resp.Ok) { return null; }
            object o = Parse(resp.Body);
            // Status is lower-cased before matching; a missing status falls through to Pending.
            string raw = JsonText.Str(o, "status").ToLowerInvariant();
            QrState s;
            switch (raw)
            {
                case "completed":
                    var res = PaymentResult.Of(PaymentOutcome.Approved, Id, "");
                    // Ref is the intent id itself.
                    res.Ref = JsonText.Str(o, "id");
                    res.AmountMinor = JsonText.Long(o, "amount");
                    res.Currency = JsonText.Str(o, "currency_code");
                    var card = JsonText.Obj(o, "card_details");
                    // With card_details present, Scheme and Last4 take the first non-empty alias
                    // and may stay empty; without it, Scheme is CARD.
                    if (card != null)
                    {
                        // The card fields may come under any of these names.
                        res.Scheme = First(card, "brand", "card_brand", "scheme");
                        res.Last4 = First(card, "last_four", "last4", "last_4", "last_four_digits");
                    }
                    else { res.Scheme = "CARD"; }
                    long createdMs = JsonText.Long(o, "created_at");
                    // created_at is read as epoch milliseconds; zero or missing leaves At unset.
                    if (createdMs > 0) { res.At = Stamps.Iso(DateTimeOffset.FromUnixTimeMilliseconds(createdMs)); }
                    res.RawStatus = raw;
                    s = QrState.Paid(res); break;
                case "failed": s = QrState.Of(QrStatus.Failed); break;
                case "canceled": case "cancelled": s = QrState.Of(QrStatus.Cancelled); break;
                default: s = QrState.Of(QrStatus.Pending); break; // requires_user_action
            }
            s.RawStatus = raw;
            return s;
        }

        public ProviderRequest Cancel(string id, PayConfig c) { return null; } // Caps false

        public ProviderRequest Refund(PaymentRequest r, PayConfig c)
        {
            ProviderRequest req = Req("POST", "/refund", c);
            // The refund id comes from KeyUuid of the refund's own key, so resending the same
            // refund sends the same id; the intent to refund comes from OriginalRef.
            req.Body = JsonText.Write(JsonText.Obj()
                // id is REQUIRED (uuid): the journal key, so a retry replays it.
                .Set("id", KeyUuid(r.Key))
                .Set("payment_intent_id", r.OriginalRef ?? "")
                .Set("amount", r.AmountMinor)
                .Set("currency_code", PayMoney.Code(r.Currency))
                .Set("test", c.Flag("test")));
            return req;
        }

        public PaymentResult Refunded(ProviderResponse resp, PaymentRequest r)
        {
            if (resp == null) { return null; }
            // The body is parsed before the status check, but only ok replies use it.
            object o = Parse(resp.Body);
            string raw = JsonText.Str(o, "status").ToLowerInvariant();
            // Only 4xx becomes Declined, so 422 gives RawStatus "http 422"; 3xx and 5xx return
            // null as unknown.
            if (!resp.Ok)
            {
                // Malformed / rejected gateway answers are a proven no-money-moved.
                if (resp.Status >= 400 && resp.Status < 500)
                {
                    var declined = PaymentResult.Of(PaymentOutcome.Declined, Id, r.Key);
                    declined.RawStatus = "http " + resp.Status;
                    declined.MessageKey = "pay_msg_declined";
                    return declined;
                }
                return null;
            }
            // completed/pending count as approved, failed as declined; anything else
            // stays unknown.
            PaymentOutcome outcome = (raw == "completed" || raw == "pending") ? PaymentOutcome.Approved
                : raw == "failed" ? PaymentOutcome.Declined : PaymentOutcome.Unknown;
            // An unrecognised status still yields a result object with outcome Unknown, not null.
            var res = PaymentResult.Of(outcome, Id, r.Key);
            // Ref comes from the reply, and amount and currency fall back to the request's values.
            res.Ref = JsonText.Str(o, "id");
            res.AmountMinor = JsonText.Long(o, "amount", r.AmountMinor);
            res.Currency = JsonText.Str(o, "currency_code", r.Currency);
            res.RawStatus = raw;
            return res;
        }

        public bool VerifyWebhook(IDictionary<string, string> headers, string body, PayConfig c, out string id)
        {
            id = "";
            // webhook_secret is separate from the API token, and without it nothing verifies.
            string secret = c == null ? "" : c.Secret("webhook_secret");
            if (secret.Length == 0) { return false; }
            string provided = PaySign.Header(headers, SignatureHeader);
            if (provided.Length == 0) { return false; }
            // The HMAC covers the body text exactly as received.
            string expected = PaySign.HmacSha256Hex(secret, body ?? "");
            if (!PaySign.SameText(provided, expected)) { return false; }
            // Verified: the intent is identified by the id the envelope carries under data.
            object o = Parse(body);
            if (o == null) { return false; }
            // A verified event of any other type still returns true but leaves id empty, so
            // callers must check id before polling.
            if (JsonText.Str(o, "event") == "payment_intent.status.updated")
            {
                // data.id is the intent id that Get polls.
                id = JsonText.Str(JsonText.Obj(o, "data"), "id");
            }
            return true;
        }

        private static object Parse(string body)
        {
            try { return JsonText.Parse(body ?? ""); } catch (FormatException) { return null; }
        }

        /// <summary>
        /// Returns the first non-empty value among the aliases, else an empty string.
        /// </summary>
        private static string First(Dictionary<string, object> o, params string[] keys)
        {
            foreach (string k in keys)
            {
                string v = JsonText.Str(o, k);
                if (v.Length > 0) { return v; }
            }
            return "";
        }

        // Ziina's refund id is a UUID: a deterministic v5-shaped UUID from
        // SHA-256("ziina|" + key) so one refund key is one Ziina refund id.
        public static string KeyUuid(string key)
        {
            byte[] hash;
            using (SHA256 s = SHA256.Create()) { hash = s.ComputeHash(Encoding.UTF8.GetBytes("ziina|" + key)); }
            // Byte 6 keeps its low nibble and gets 5 in the high nibble, so 0xA3 becomes 0x53.
            hash[6] = (byte)((hash[6] & 0x0F) | 0x50); // version 5 shape
            // Byte 8 gets its top two bits set to 10, so 0xFF becomes 0xBF.
            hash[8] = (byte)((hash[8] & 0x3F) | 0x80); // variant
            var sb = new StringBuilder(36);
            // Only the first 16 of the 32 hash bytes are used, and dashes before bytes 4, 6, 8 and
            // 10 give the 8-4-4-4-12 layout.
            for (int i = 0; i < 16; i++)
            {
                if (i == 4 || i == 6 || i == 8 || i == 10) { sb.Append('-'); }
                sb.Append(hash[i].ToString("x2")); // lowercase hex contract
            }
            return sb.ToString();
        }
    }
}
