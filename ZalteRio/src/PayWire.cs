/*
 * Holds the route templates and operation names for the payment and kiosk screens. It also turns a
 * payment attempt into JSON: Attempt builds the full view and SocketMessage the short push
 * message. Both name the state through StateName, so the two always spell a state the same way.
 */
namespace ZalteRio
{
    /// <summary>
    /// The routes, operations and message names the payment screens use.
    /// </summary>
    public static class PayWire
    {
        public const string RouteQr = "/pay/qr";
        public const string RouteQrOne = "/pay/qr/{key}";
        public const string RouteQrCancel = "/pay/qr/{key}/cancel";
        /// <summary>
        /// The webhook path carries both the provider and the tenant, so a callback arrives already
        /// addressed to one provider of one shop.
        /// </summary>
        public const string RouteWebhook = "/pay/webhooks/{provider}/{tenant}";
        public const string RouteSettings = "/settings/payments";
        public const string RouteSettingsTest = "/settings/payments/test";
        public const string RouteUnmatched = "/pay/unmatched";
        public const string RouteUnmatchedRefund = "/pay/unmatched/{key}/refund";

        public const string OpCard = "pay.card";
        public const string OpQr = "pay.qr";
        public const string OpQrState = "pay.qrState";
        public const string OpCancel = "pay.cancel";
        public const string OpResolve = "pay.resolve";
        public const string OpConfirm = "pay.confirm";
        public const string OpPending = "pay.pending";

        public const string OpKioskStart = "kiosk.start";
        public const string OpKioskState = "kiosk.state";
        public const string OpKioskScan = "kiosk.scan";
        public const string OpKioskAdd = "kiosk.add";
        public const string OpKioskRemove = "kiosk.remove";
        public const string OpKioskApprove = "kiosk.approve";
        public const string OpKioskCheck = "kiosk.check";
        public const string OpKioskPay = "kiosk.pay";
        public const string OpKioskHold = "kiosk.hold";
        public const string OpKioskCancel = "kiosk.cancel";
        public const string OpKioskStaff = "kiosk.callStaff";
        public const string OpKioskReset = "kiosk.reset";

        /// <summary>The type of the message pushed to the screens when an attempt changes.</summary>
        public const string SocketType = "pay";

        /// <summary>"pay", on a sale that was taken.</summary>
        public const string SalePayField = "pay";

        /// <summary>
        /// Each listed AttemptState gets a fixed snake_case name, and any value not listed falls
        /// through to "refused".
        /// </summary>
        public static string StateName(AttemptState s)
        {
            switch (s)
            {
                case AttemptState.Approved: return "approved";
                case AttemptState.Declined: return "declined";
                case AttemptState.Cancelled: return "cancelled";
                case AttemptState.Expired: return "expired";
                case AttemptState.NotSent: return "not_sent";
                case AttemptState.Unknown: return "unknown";
                case AttemptState.AskCashier: return "ask_cashier";
                case AttemptState.Pending: return "pending";
                case AttemptState.InFlight: return "in_flight";
                case AttemptState.Blocked: return "blocked";
                case AttemptState.Unmatched: return "unmatched";
                default: return "refused";
            }
        }

        /// <summary>
        /// Entry fields are written only when the attempt has an entry. Without one, the object
        /// still carries the state, cart_free and must_resolve.
        /// </summary>
        public static JsonObj Attempt(PaymentAttempt a)
        {
            var o = JsonText.Obj().Set("state", StateName(a.State));
            var e = a.Entry;
            if (e != null)
            {
                o.Set("key", e.Key).Set("sale", e.SaleKey).Set("amount", e.AmountMinor).Set("currency", e.Currency)
                    .Set("method", e.Method).Set("provider", e.Provider);
                // The QR id, payload and expiry are sent only while a QR attempt is pending, so a
                // paid, expired or cancelled attempt no longer hands the screen a scannable code.
                if (a.State == AttemptState.Pending && e.IsQr)
                {
                    o.Set("qr", JsonText.Obj().Set("id", e.QrId).Set("payload", e.QrPayload).Set("expires", e.ExpiresAt));
                }
                if (e.Remark.Length > 0) { o.Set("remark", e.Remark); }
            }
            if (a.MessageKey.Length > 0) { o.Set("message_key", a.MessageKey); }
            // The payment record is nested under "pay" only when Record returns one, and it is
            // serialised through PaymentResult.ToJson.
            var r = a.Record();
            if (r != null) { o.Set("pay", r.ToJson()); }
            o.Set("cart_free", a.CartFree).Set("must_resolve", a.MustResolve);
            return o;
        }

        /// <summary>
        /// The pushed message carries just the type, the state, and the attempt and sale keys, with
        /// no amount, QR payload or payment record.
        /// </summary>
        public static JsonObj SocketMessage(PaymentAttempt a)
        {
            var o = JsonText.Obj().Set("type", SocketType).Set("state", StateName(a.State));
            if (a.Entry != null) { o.Set("key", a.Entry.Key).Set("sale", a.Entry.SaleKey); }
            return o;
        }
    }
}
