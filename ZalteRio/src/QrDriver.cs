using System;

namespace ZalteRio
{
    /// <summary>What a QR provider can be asked. Stated, because the customer screen and the cashier must not promise a cancel the provider cannot deliver.</summary>
    public sealed class QrCaps
    {
        public bool Refund;
        public bool Cancel;
        public bool Webhook;
        public bool RequestToPay;
        /// <summary>Offers a hosted payment page to send the customer to instead.</summary>
        public bool HostedPage;
    }

    public sealed class QrRequest
    {
        public string Id = "";
        /// <summary>The text that becomes the QR.</summary>
        public string Payload = "";
        /// <summary>Left at its default when the provider issues none.</summary>
        public DateTimeOffset ExpiresAt;
        public string Key = "";
        public long AmountMinor;
        public string Currency = "";

        /// <summary>
        /// An ExpiresAt left at its default is still written out as a stamp.
        /// </summary>
        public JsonObj ToJson() { return JsonText.Obj().Set("id", Id).Set("payload", Payload).Set("expires", Stamps.Iso(ExpiresAt)).Set("key", Key).Set("amount", AmountMinor).Set("currency", Currency); }

        public static QrRequest FromJson(object o)
        {
            if (o == null) { return null; }
            var r = new QrRequest { Id = JsonText.Str(o, "id"), Payload = JsonText.Str(o, "payload"), Key = JsonText.Str(o, "key"), AmountMinor = JsonText.Long(o, "amount"), Currency = JsonText.Str(o, "currency") };
            DateTimeOffset e;
            // An absent or unreadable "expires" leaves ExpiresAt at its default.
            if (Stamps.TryParseIso(JsonText.Str(o, "expires"), out e)) { r.ExpiresAt = e; }
            return r;
        }
    }

    public sealed class QrState
    {
        public QrStatus Status;
        /// <summary>Filled when the customer has paid — the answer the webhook or the poll carried.</summary>
        public PaymentResult Result;

        /// <summary>What the provider said verbatim, when the status listed above does not cover it.</summary>
        public string RawStatus = "";

        public static QrState Of(QrStatus s) { return new QrState { Status = s }; }
        /// <summary>
        /// A Paid state carries its result; Of leaves Result null.
        /// </summary>
        public static QrState Paid(PaymentResult r) { return new QrState { Status = QrStatus.Paid, Result = r }; }

        public static string Name(QrStatus s)
        {
            switch (s)
            {
                case QrStatus.Paid: return "paid";
                case QrStatus.Expired: return "expired";
                case QrStatus.Cancelled: return "cancelled";
                case QrStatus.Failed: return "failed";
                // Any status not listed is named "pending".
                default: return "pending";
            }
        }
    }
}
