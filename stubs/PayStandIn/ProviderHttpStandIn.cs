// Stand-in: NOT Ziina or Fawry. An in-process IProviderHttp that keeps payment intents in memory and
// answers the create, status and refund calls ZiinaMap and FawryMap build, in the shapes they read.
// Nothing leaves the process; the real IProviderHttp is ZalteRio.HttpTransport.
//   Ziina:  POST .../payment_intent, GET .../payment_intent/{id}, POST .../refund (Bearer Token checked).
//   Fawry:  POST .../payments/charge, GET .../payments/status/v2, POST .../payments/refund
//           (signatures checked when SecureKey is set; an expired charge answers EXPIRED).
// A test moves an intent with Pay(id) / Fail(id); id is Ziina's intent id or Fawry's merchantRefNum.
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalteRio;

namespace SolsaTec.Stubs.Pay
{
    public sealed class ProviderHttpStandIn : IProviderHttp
    {
        public sealed class Intent
        {
            public string Id = "", Provider = "", Currency = "", Status = "pending", Ref = "", Mobile = "";
            public long Amount, Paid, Refunded, ExpiresMs;
        }

        public string Token = "";          // Ziina bearer token expected, "" = any
        public string SecureKey = "";      // Fawry secure key, "" = signatures not checked
        public readonly Dictionary<string, Intent> Intents = new Dictionary<string, Intent>(StringComparer.Ordinal);
        public readonly List<ProviderRequest> Seen = new List<ProviderRequest>();
        long _n;

        public bool Pay(string id, long minor = -1)
        {
            Intent i;
            if (!Intents.TryGetValue(id, out i) || i.Status != "pending") return false;
            i.Status = "paid"; i.Paid = minor < 0 ? i.Amount : minor;
            return true;
        }

        public bool Fail(string id)
        {
            Intent i;
            if (!Intents.TryGetValue(id, out i) || i.Status != "pending") return false;
            i.Status = "failed";
            return true;
        }

        public ProviderResponse Send(ProviderRequest q)
        {
            lock (Intents)
            {
                Seen.Add(q);
                var uri = new Uri(q.Url);
                var path = uri.AbsolutePath;
                object body = q.Method == "GET" || string.IsNullOrEmpty(q.Body) ? null : JsonText.Parse(q.Body);
                if (path.Contains("/payment_intent") || path.EndsWith("/api/refund", StringComparison.Ordinal))
                {
                    string auth;
                    if (!q.Headers.TryGetValue("Authorization", out auth) || auth == "Bearer " || (Token.Length > 0 && auth != "Bearer " + Token))
                        return Answer(401, JsonText.Obj().Set("message", "unauthorized"));
                    if (q.Method == "POST" && path.EndsWith("/payment_intent", StringComparison.Ordinal)) return ZiinaCreate(body);
                    if (q.Method == "GET") return ZiinaGet(Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1)));
                    return ZiinaRefund(body);
                }
                if (path.EndsWith("/payments/charge", StringComparison.Ordinal)) return FawryCharge(body);
                if (path.EndsWith("/payments/status/v2", StringComparison.Ordinal)) return FawryStatus(Query(uri.Query));
                if (path.EndsWith("/payments/refund", StringComparison.Ordinal)) return FawryRefund(body);
                return Answer(404, JsonText.Obj().Set("message", "no such path"));
            }
        }

        // --- Ziina ---------------------------------------------------------------------------

        ProviderResponse ZiinaCreate(object b)
        {
            var i = New("ziina", Guid.NewGuid().ToString(), JsonText.Long(b, "amount"), JsonText.Str(b, "currency_code"));
            long.TryParse(JsonText.Str(b, "expiry"), NumberStyles.Integer, CultureInfo.InvariantCulture, out i.ExpiresMs);
            return Answer(201, ZiinaIntent(i).Set("redirect_url", "standin://ziina/intent/" + i.Id));
        }

        ProviderResponse ZiinaGet(string id)
        {
            Intent i;
            if (!Intents.TryGetValue(id, out i) || i.Provider != "ziina") return Answer(404, JsonText.Obj().Set("message", "not found"));
            return Answer(200, ZiinaIntent(i));
        }

        JsonObj ZiinaIntent(Intent i)
        {
            var status = i.Status == "paid" ? "completed" : i.Status == "failed" ? "failed" : "requires_payment_instrument";
            var o = JsonText.Obj().Set("id", i.Id).Set("amount", i.Status == "paid" ? i.Paid : i.Amount)
                .Set("currency_code", i.Currency).Set("status", status).Set("created_at", Host.Clock.NowOffset.ToUnixTimeMilliseconds());
            if (i.Status == "paid") o.Set("card_details", JsonText.Obj().Set("brand", "VISA").Set("last_four", "4242"));
            return o;
        }

        ProviderResponse ZiinaRefund(object b)
        {
            Intent i;
            long amount = JsonText.Long(b, "amount");
            if (!Intents.TryGetValue(JsonText.Str(b, "payment_intent_id"), out i) || i.Status != "paid" || amount <= 0 || amount > i.Paid - i.Refunded)
                return Answer(422, JsonText.Obj().Set("message", "refund refused"));
            i.Refunded += amount;
            return Answer(200, JsonText.Obj().Set("id", JsonText.Str(b, "id")).Set("status", "completed")
                .Set("amount", amount).Set("currency_code", i.Currency));
        }

        // --- Fawry ---------------------------------------------------------------------------

        ProviderResponse FawryCharge(object b)
        {
            string mobile = JsonText.Str(b, "debitMobileWalletNo");
            string amt = JsonText.Dec(b, "amount").ToString("0.00", CultureInfo.InvariantCulture);
            string refNum = JsonText.Str(b, "merchantRefNum");
            if (SecureKey.Length > 0 && JsonText.Str(b, "signature") != PaySign.Sha256Hex(JsonText.Str(b, "merchantCode") + refNum
                + JsonText.Str(b, "paymentMethod") + amt + mobile + SecureKey))
                return Answer(200, JsonText.Obj().Set("statusCode", 9912).Set("statusDescription", "Invalid signature"));
            Intent i;
            if (!Intents.TryGetValue(refNum, out i))
            {
                long minor;
                PayMoney.TryParseDecimal(amt, "EGP", out minor);
                i = New("fawry", refNum, minor, JsonText.Str(b, "currencyCode"));
                i.Mobile = mobile; i.ExpiresMs = JsonText.Long(b, "paymentExpiry");
                i.Ref = (900000000 + _n).ToString(CultureInfo.InvariantCulture);
            }
            var o = JsonText.Obj().Set("statusCode", 200).Set("statusDescription", "Operation done successfully")
                .Set("type", "ChargeResponse").Set("referenceNumber", i.Ref).Set("merchantRefNumber", refNum)
                .Set("orderAmount", amt).Set("paymentMethod", "MWALLET");
            if (mobile.Length == 0) o.Set("walletQr", "standin-fawry-qr:" + i.Ref);
            return Answer(200, o);
        }

        ProviderResponse FawryStatus(Dictionary<string, string> q)
        {
            string mc, refNum, sig;
            q.TryGetValue("merchantCode", out mc); q.TryGetValue("merchantRefNumber", out refNum); q.TryGetValue("signature", out sig);
            if (SecureKey.Length > 0 && sig != PaySign.Sha256Hex(mc + refNum + SecureKey))
                return Answer(200, JsonText.Obj().Set("statusCode", 9912).Set("statusDescription", "Invalid signature"));
            Intent i;
            if (refNum == null || !Intents.TryGetValue(refNum, out i))
                return Answer(200, JsonText.Obj().Set("statusCode", 9938).Set("statusDescription", "no such order"));
            if (i.Status == "pending" && i.ExpiresMs > 0 && Host.Clock.NowOffset.ToUnixTimeMilliseconds() >= i.ExpiresMs) i.Status = "expired";
            string st = i.Status == "paid" ? (i.Refunded == 0 ? "PAID" : i.Refunded < i.Paid ? "PARTIAL_REFUNDED" : "REFUNDED")
                : i.Status == "pending" ? "UNPAID" : i.Status.ToUpperInvariant();
            return Answer(200, JsonText.Obj().Set("statusCode", 200).Set("type", "PaymentStatusResponse")
                .Set("referenceNumber", i.Ref).Set("merchantRefNumber", i.Id).Set("paymentStatus", st)
                .Set("orderAmount", PayMoney.Decimal(i.Amount, "EGP")).Set("paymentAmount", PayMoney.Decimal(i.Status == "paid" ? i.Paid : 0, "EGP"))
                .Set("currencyCode", i.Currency).Set("authNumber", i.Status == "paid" ? "A" + i.Ref.Substring(3) : ""));
        }

        ProviderResponse FawryRefund(object b)
        {
            string refNum = JsonText.Str(b, "referenceNumber");
            string amt = JsonText.Dec(b, "refundAmount").ToString("0.00", CultureInfo.InvariantCulture);
            if (SecureKey.Length > 0 && JsonText.Str(b, "signature") != PaySign.Sha256Hex(JsonText.Str(b, "merchantCode") + refNum
                + amt + JsonText.Str(b, "reason") + SecureKey))
                return Answer(200, JsonText.Obj().Set("statusCode", 9912).Set("statusDescription", "Invalid signature"));
            Intent i = null;
            foreach (var x in Intents.Values) if (x.Provider == "fawry" && x.Ref == refNum) i = x;
            long minor;
            PayMoney.TryParseDecimal(amt, "EGP", out minor);
            if (i == null || i.Status != "paid" || minor <= 0 || minor > i.Paid - i.Refunded)
                return Answer(200, JsonText.Obj().Set("statusCode", 9954).Set("statusDescription", "Refund is not allowed"));
            i.Refunded += minor;
            return Answer(200, JsonText.Obj().Set("statusCode", 200).Set("statusDescription", "Operation done successfully"));
        }

        // --- plumbing ------------------------------------------------------------------------

        Intent New(string provider, string id, long amount, string currency)
        {
            _n++;
            var i = new Intent { Id = id, Provider = provider, Amount = amount, Currency = PayMoney.Code(currency) };
            Intents[id] = i;
            return i;
        }

        static Dictionary<string, string> Query(string query)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in query.TrimStart('?').Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) d[part.Substring(0, eq)] = Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            return d;
        }

        static ProviderResponse Answer(int status, JsonObj body)
        {
            return new ProviderResponse { Status = status, Body = JsonText.Write(body) };
        }
    }
}
