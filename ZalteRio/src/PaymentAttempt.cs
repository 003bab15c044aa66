/*
 * Holds one payment attempt's state, journal entry and provider result. It answers whether the
 * cart is free, whether the attempt must be resolved, and what approved payment to record.
 */
namespace ZalteRio
{
    // The cart-facing view of one payment attempt and its journal entry.
    public sealed class PaymentAttempt
    {
        public AttemptState State;
        public PaymentJournalEntry Entry;
        public PaymentResult Result;
        public string MessageKey = "";
        public bool Approved { get { return State == AttemptState.Approved; } }
        /// <summary>
        /// Approved, Unknown and AskCashier are the states outside CartFree.
        /// </summary>
        public bool CartFree { get { return State == AttemptState.Declined || State == AttemptState.Cancelled || State == AttemptState.Expired || State == AttemptState.NotSent || State == AttemptState.Refused; } }
        public bool MustResolve { get { return State == AttemptState.Unknown || State == AttemptState.AskCashier; } }
        public bool IsQr { get { return Entry != null && Entry.IsQr; } }
        public SalePayment Record()
        {
            if (State != AttemptState.Approved || Result == null || Entry == null) { return null; }
            decimal a = PayMoney.FromMinor(Entry.AmountMinor, Entry.Currency);
            // The amount comes from the journal entry and is negated for any kind but Sale, so if
            // FromMinor gives 12.50, a refund records -12.50.
            SalePayment p = SalePayment.From(Result, Entry.IsQr, Entry.Kind == PaymentKind.Sale ? a : -a);
            p.Key = Entry.Key;
            // The entry's remark is attached only to unverified results.
            if (!Result.Verified) { p.Note = Entry.Remark; }
            return p;
        }
    }
}
