/*
 * Drives a Kashier card terminal through IKashierTerminalGateway, with the payment journal as the
 * gate. A sale, refund or void is sent only when the terminal is configured, the request validates
 * and the journal already holds an open entry matching it. Every gateway reply passes through
 * Normalize, which downgrades any mismatch or unproven approval to Unknown. Gateway exceptions
 * also become Unknown, never Declined.
 */
using System;
namespace ZalteRio
{
    public sealed class KashierTerminal : ICardTerminal
    {
        public const string ProviderCode = "kashier-pos";
        private readonly IPaymentJournal _journal;
        private readonly IKashierTerminalGateway _gateway;
        private readonly string _terminal;
        private readonly bool _refund;
        private readonly bool _void;
        private readonly bool _status;
        private readonly bool _cancel;
        public KashierTerminal(IPaymentJournal journal, string terminalId, IKashierTerminalGateway gateway = null, TerminalCaps verifiedCapabilities = null)
        {
            if (journal == null) { throw new ArgumentNullException("journal"); }
            _journal = journal; _terminal = terminalId ?? ""; _gateway = gateway;
            if (verifiedCapabilities != null)
            {
                _refund = verifiedCapabilities.Refund; _void = verifiedCapabilities.Void;
                _status = verifiedCapabilities.StatusByKey; _cancel = verifiedCapabilities.Cancel;
            }
            // Refund/Void/StatusByKey/Cancel stay off unless the caller passes verified
            // capabilities.
        }
        public string Id { get { return ProviderCode; } }
        /// <summary>
        /// Caps is rebuilt on each read, and WorksOffline is always false.
        /// </summary>
        public TerminalCaps Caps { get { return new TerminalCaps { Refund = _refund, Void = _void, StatusByKey = _status, Cancel = _cancel, WorksOffline = false }; } }
        /// <summary>
        /// Configured needs a gateway and a terminal id of 1 to 24 characters that CardMask.Code(…,
        /// 24) returns unchanged.
        /// </summary>
        private bool Configured { get { return _gateway != null && _terminal.Length > 0 && _terminal.Length <= 24 && CardMask.Code(_terminal, 24) == _terminal; } }
        public TerminalHealth Probe()
        {
            if (!Configured) { return TerminalHealth.Of(TerminalState.NotConfigured); }
            try
            {
                TerminalHealth h = _gateway.Probe(_terminal);
                // A health reply for another terminal id counts as Unreachable, like a null reply
                // or an exception.
                if (h == null || h.TerminalId != _terminal) { return TerminalHealth.Of(TerminalState.Unreachable); }
                // Only the state is taken from the gateway; the id is the configured one.
                return new TerminalHealth { State = h.State, TerminalId = _terminal };
            }
            catch (Exception) { return TerminalHealth.Of(TerminalState.Unreachable); }
        }
        public PaymentResult Sale(PaymentRequest request) { return Send(request, PaymentKind.Sale); }
        public PaymentResult Refund(PaymentRequest request) { return Send(request, PaymentKind.Refund); }
        public PaymentResult Void(PaymentRequest request) { return Send(request, PaymentKind.Void); }
        private PaymentResult Send(PaymentRequest request, PaymentKind kind)
        {
            string key = request == null ? "" : request.Key;
            // The configuration check comes first, so an unconfigured terminal reports
            // pay_msg_not_configured even for a null request.
            if (!Configured) { return PaymentResult.NotSent(Id, key, "pay_msg_not_configured"); }
            // Sale needs no capability. Refund and Void need theirs, and both also need
            // OriginalRef and OriginalKey. Any failure here is NotSent with pay_err_key, since
            // nothing reached the terminal.
            if (request == null || PayMoney.Check(request).Length > 0 || request.Kind != kind
                || (kind == PaymentKind.Refund && !_refund) || (kind == PaymentKind.Void && !_void)
                || (kind != PaymentKind.Sale && (string.IsNullOrWhiteSpace(request.OriginalRef) || string.IsNullOrWhiteSpace(request.OriginalKey))))
            { return PaymentResult.NotSent(Id, key, "pay_err_key"); }
            PaymentJournalEntry e = _journal.Find(key);
            // A missing, mismatched or closed journal entry returns Unknown with journal_required
            // instead of sending.
            if (!Matches(e, request) || !e.Open) { return PaymentResult.Unknown(Id, key, "journal_required"); }
            // The gateway gets a copy of the request, and Normalize checks the reply against the
            // journal entry rather than the request.
            try { return Normalize(_gateway.SendOnce(_terminal, request.Copy()), e); }
            catch (Exception) { return PaymentResult.Unknown(Id, key, "terminal_response_unavailable"); }
        }
        public PaymentResult Status(string key)
        {
            PaymentJournalEntry entry = _journal.Find(key ?? "");
            // Status only answers with the StatusByKey capability, and only for keys whose journal
            // entry belongs to this provider.
            if (!Configured || !_status || entry == null || entry.Provider != Id) { return PaymentResult.Unknown(Id, key, "status_unavailable"); }
            try { return Normalize(_gateway.Lookup(_terminal, key), entry); }
            catch (Exception) { return PaymentResult.Unknown(Id, key, "terminal_response_unavailable"); }
        }
        public void Cancel(string key)
        {
            PaymentJournalEntry entry = _journal.Find(key ?? "");
            // Cancel is a silent no-op unless enabled, and it acts only on an open entry of this
            // provider that is not awaiting commit.
            if (!Configured || !_cancel || entry == null || entry.Provider != Id || !entry.Open || entry.AwaitsCommit) { return; }
            try { _gateway.Cancel(_terminal, key); } catch (Exception) { /* cancellation is only a request; complete-session observations decide money */ }
        }
        private static bool Matches(PaymentJournalEntry entry, PaymentRequest request)
        {
            // Every money-relevant field must match exactly, including null OriginalRef and
            // OriginalKey on sales.
            return entry != null && entry.Provider == ProviderCode && entry.Kind == request.Kind
                && entry.AmountMinor == request.AmountMinor && entry.Currency == request.Currency
                && entry.OriginalRef == request.OriginalRef && entry.OriginalKey == request.OriginalKey;
        }
        private PaymentResult Normalize(PaymentResult result, PaymentJournalEntry entry)
        {
            // Provider, key and terminal id must echo this terminal's values, and the outcome must
            // be a defined enum value.
            if (result == null || result.Provider != Id || result.Key != entry.Key || result.TerminalId != _terminal
                || !Enum.IsDefined(typeof(PaymentOutcome), result.Outcome))
            { return PaymentResult.Unknown(Id, entry.Key, "terminal_response_mismatch"); }
            // An approval also needs Verified, an unmasked result, a non-blank Ref and the
            // journal's amount and currency; an approval for 1000 minor units against a 1500 entry
            // becomes Unknown.
            if (result.Approved && (!result.Verified || result.Masked || string.IsNullOrWhiteSpace(result.Ref)
                || result.AmountMinor != entry.AmountMinor || result.Currency != entry.Currency))
            { return PaymentResult.Unknown(Id, entry.Key, "terminal_approval_unverified"); }
            // Only the listed fields are copied into a fresh result, and RawStatus becomes the
            // outcome name rather than the terminal's text.
            return new PaymentResult
            {
                Provider = Id, Key = entry.Key, Outcome = result.Outcome, Ref = result.Ref, AuthCode = result.AuthCode,
                Scheme = result.Scheme, Last4 = result.Last4, TerminalId = result.TerminalId, Rrn = result.Rrn,
                AmountMinor = result.AmountMinor, Currency = result.Currency, Verified = result.Verified,
                RawStatus = PaymentResult.OutcomeName(result.Outcome)
            };
        }
    }
}
