using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // Moves the payment requests of one till through the journal. The intent
    // is recorded before anything is sent, and every answer is recorded as it
    // comes back.
    public sealed class PaymentEngine
    {
        public const string StageSent = "sent";
        public const string StageAnswered = "answered";
        public const string StageRecorded = "recorded";

        readonly IPaymentJournal journal;
        readonly object sync = new object();
        readonly HashSet<string> inFlight = new HashSet<string>(StringComparer.Ordinal);

        // Called at each named stage of a request, with its journal record.
        public Action<string, PaymentJournalEntry> Probe;

        public PaymentEngine(IPaymentJournal journal)
        {
            if (journal == null) throw new ArgumentNullException("journal");
            this.journal = journal;
        }

        public IPaymentJournal Journal { get { return journal; } }

        static string Now() { return Stamps.Iso(Host.Clock.NowOffset); }
        void Tell(string stage, PaymentJournalEntry e) { if (Probe != null) Probe(stage, e); }

        // The key a fresh attempt will use: the next number that is not taken.
        public string NextKey(string saleKey, PaymentKind kind)
        {
            var n = 1;
            while (journal.Find(PaymentKeys.Attempt(saleKey, kind, n)) != null) n++;
            return PaymentKeys.Attempt(saleKey, kind, n);
        }

        // The whole round of a card payment: check the request, look up whether
        // this attempt already exists, check the terminal, record the intent,
        // say it, record what came back.
        public PaymentAttempt Card(ICardTerminal t, PaymentRequest r, string saleKey, string cart)
        {
            if (t == null) throw new ArgumentNullException("t");
            var bad = PayMoney.Check(r);
            if (bad.Length > 0) return Refused(bad);
            if (r.Kind == PaymentKind.Refund && !t.Caps.Refund) return Refused("pay_err_no_refund");
            if (r.Kind == PaymentKind.Void && !t.Caps.Void) return Refused("pay_err_no_void");

            PaymentJournalEntry e;
            lock (sync)
            {
                // Before and Begin run under one lock, so two calls for the same sale cannot both
                // pass the duplicate check and both send money.
                var settled = Before(r, saleKey, false);
                if (settled != null) return settled;

                // The terminal is only asked when it exists and is not doing
                // something else.
                var health = SafeProbe(t);
                // A terminal that is busy, not configured or cannot be reached is never sent the
                // request, and nothing is written to the journal.
                if (!health.Ready)
                    return new PaymentAttempt
                    {
                        State = AttemptState.NotSent,
                        MessageKey = health.State == TerminalState.Busy ? "pay_msg_busy"
                            : health.State == TerminalState.NotConfigured ? "pay_msg_not_configured"
                            : "pay_msg_unreachable",
                        Result = PaymentResult.NotSent(t.Id, r.Key,
                            health.State == TerminalState.Busy ? "pay_msg_busy"
                            : health.State == TerminalState.NotConfigured ? "pay_msg_not_configured"
                            : "pay_msg_unreachable"),
                    };

                // The money request goes out after its intent is on disk.
                e = NewEntry(r, saleKey, cart, "terminal", t.Id);
                // Begin refuses a key that is already on record, so the stored record answers
                // instead and the request is never sent twice.
                if (!journal.Begin(e)) return FromJournal(journal.Find(r.Key));
                // This is added under the same lock as Begin, so a second call for this key
                // reaches Before while the request is out and gets InFlight rather than the stored
                // record's Unknown.
                inFlight.Add(r.Key);
            }

            try
            {
                Tell(StageSent, e);
                PaymentResult res;
                try
                {
                    // The caller's timeout, or two minutes.
                    var withTimeout = r.Copy();
                    // The timeout is set on a copy, so the caller's request keeps its own value.
                    // With no timeout given, the terminal gets 120 seconds.
                    withTimeout.TimeoutSec = r.TimeoutOr(120);
                    res = r.Kind == PaymentKind.Refund ? t.Refund(withTimeout)
                        : r.Kind == PaymentKind.Void ? t.Void(withTimeout)
                        : t.Sale(withTimeout);
                }
                catch (Exception x)
                {
                    // The call went out; the answer never came back. The
                    // journal is the only place that remembers this happened.
                    res = PaymentResult.Unknown(t.Id, r.Key, x.GetType().Name);
                }
                Tell(StageAnswered, e);
                return Record(e, res, t.Id);
            }
            finally
            {
                // The key leaves inFlight even when the terminal call or Record throws; otherwise
                // the key would stay marked as in flight for the life of the engine.
                lock (sync) inFlight.Remove(r.Key);
            }
        }

        static TerminalHealth SafeProbe(ICardTerminal t)
        {
            // A probe that throws or returns null counts as unreachable, so a faulty terminal
            // cannot stop the check.
            try { return t.Probe() ?? TerminalHealth.Of(TerminalState.Unreachable); }
            catch (Exception) { return TerminalHealth.Of(TerminalState.Unreachable); }
        }

        // Asks about an earlier attempt by its own key, so a payment that took
        // its money and lost the answer is never started twice.
        public PaymentAttempt Resolve(ICardTerminal t, string key)
        {
            var e = journal.Find(key);
            if (e == null) return Refused("pay_err_key");
            if (!e.Open) return FromJournal(e);
            // A QR sale is closed only by the provider's own status, through QrPoll, and never by
            // a terminal status or by the cashier.
            if (e.IsQr && e.Kind == PaymentKind.Sale) throw new InvalidOperationException("payments: a QR request is resolved with QrPoll");
            // QR refunds and terminals that cannot be asked by key go straight to the cashier.
            if (e.IsQr || t == null || !t.Caps.StatusByKey) return Ask(e);

            PaymentResult res;
            try { res = t.Status(key); }
            catch (Exception x) { res = PaymentResult.Unknown(t.Id, key, x.GetType().Name); }
            // With no answer, or a null one, the record stays open. It is saved only when its
            // state actually changes, which avoids rewriting the same state on every retry.
            if (res == null || res.Outcome == PaymentOutcome.Unknown)
            {
                // Still no answer.
                if (e.State != JournalState.Unknown)
                {
                    e.State = JournalState.Unknown;
                    e.Updated = Now();
                    journal.Save(e);
                }
                return new PaymentAttempt { State = AttemptState.Unknown, Entry = e, Result = res, MessageKey = "pay_msg_unknown" };
            }
            return Record(e, res, t.Id);
        }

        public PaymentAttempt ResolveWait(ICardTerminal t, string key, int seconds, Action<int> wait)
        {
            // A wait of zero or less means 60 seconds. Between asks the caller's wait gets 2000
            // milliseconds. With no wait given, the terminal is asked only once.
            var until = Host.Clock.NowOffset.AddSeconds(seconds > 0 ? seconds : 60);
            while (true)
            {
                var a = Resolve(t, key);
                if (a.State != AttemptState.Unknown) return a;
                // When the time runs out, the cashier is asked to read the last slip.
                if (Host.Clock.NowOffset >= until || wait == null) return Ask(a.Entry);
                wait(2000);
            }
        }

        static PaymentAttempt Ask(PaymentJournalEntry e)
        {
            return new PaymentAttempt { State = AttemptState.AskCashier, Entry = e, MessageKey = "pay_ask_last_slip" };
        }

        // The cashier saw the last slip, or saw that the customer did not pay.
        public PaymentAttempt Confirm(string key, bool approved, string who)
        {
            var e = journal.Find(key);
            if (e == null) return Refused("pay_err_key");
            // Closed records and QR sales are never settled by hand; the stored record is returned
            // unchanged.
            if (!e.Open || (e.IsQr && e.Kind == PaymentKind.Sale)) return FromJournal(e);
            var res = PaymentResult.Of(approved ? PaymentOutcome.Approved : PaymentOutcome.Declined, e.Provider, key);
            // Verified is false so a hand confirmation stays distinguishable from a terminal's
            // answer.
            res.Verified = false;
            res.RawStatus = "confirmed by hand";
            res.At = Now();
            // The amount is copied from the request, so Record sees the same money and marks the
            // attempt approved rather than unmatched.
            res.AmountMinor = e.AmountMinor; res.Currency = e.Currency;
            e.Remark = (approved ? "answer lost: approved by " : "answer lost: not approved by ") + Tsv.Clean(who);
            return Record(e, res, e.Provider);
        }

        // --- QR: the same journal, a different path underneath ----------------

        public PaymentAttempt QrStart(IQrPayment q, PaymentRequest r, string saleKey, string cart)
        {
            if (q == null) throw new ArgumentNullException("q");
            var bad = PayMoney.Check(r);
            if (bad.Length > 0) return Refused(bad);
            if (r.Kind != PaymentKind.Sale) return Refused("pay_err_kind"); // a QR is paid, never given

            PaymentJournalEntry e;
            lock (sync)
            {
                var settled = Before(r, saleKey, true);
                if (settled != null) return settled;
                e = NewEntry(r, saleKey, cart, "qr", q.Id);
                // The local expiry starts at the caller's timeout, or 300 seconds. It is written
                // before Begin, so a restart still knows when the code lapses.
                e.ExpiresAt = Stamps.Iso(Host.Clock.NowOffset.AddSeconds(r.TimeoutOr(300)));
                if (!journal.Begin(e)) return FromJournal(journal.Find(r.Key));
                inFlight.Add(r.Key);
            }

            try
            {
                Tell(StageSent, e);
                QrRequest req;
                try
                {
                    var withTimeout = r.Copy();
                    withTimeout.TimeoutSec = r.TimeoutOr(300);
                    req = q.Create(withTimeout);
                }
                catch (Exception x)
                {
                    // The request may have reached the provider and the answer
                    // been lost. Asking again by the same key is the next step.
                    var res = PaymentResult.NotSent(q.Id, r.Key, "pay_msg_qr_unreachable");
                    res.RawStatus = x.GetType().Name;
                    return Record(e, res, q.Id);
                }
                Tell(StageAnswered, e);
                // Without a provider id and a payload there is nothing to show or to ask about, so
                // the request is recorded as not sent.
                if (req == null || Fmt.IsBlank(req.Id) || Fmt.IsBlank(req.Payload))
                    return Record(e, PaymentResult.NotSent(q.Id, r.Key, "pay_msg_qr_unreachable"), q.Id);

                e.QrId = req.Id;
                e.QrPayload = req.Payload;
                var localExpiry = e.ExpiresAtOr(Host.Clock.NowOffset);
                // The provider's expiry is taken only when it is earlier than the local one. For
                // example, with a local expiry 300 s ahead and a provider expiry 240 s ahead, the
                // code lapses at 240 s.
                if (req.ExpiresAt > DateTimeOffset.MinValue && req.ExpiresAt < localExpiry)
                    e.ExpiresAt = Stamps.Iso(req.ExpiresAt);
                e.Updated = Now();
                journal.Save(e);
                Tell(StageRecorded, e);
                return new PaymentAttempt { State = AttemptState.Pending, Entry = e };
            }
            finally
            {
                lock (sync) inFlight.Remove(r.Key);
            }
        }

        // Asks the provider where a QR request stands. A paid code closes only
        // after the provider reports the same money and currency.
        public PaymentAttempt QrPoll(IQrPayment q, string key)
        {
            var e = journal.Find(key);
            if (e == null) return Refused("pay_err_key");
            if (!e.IsQr) throw new InvalidOperationException("payments: a terminal request is resolved with Resolve");
            if (e.Kind != PaymentKind.Sale) return FromJournal(e); // a QR is never refunded
            // A closed QR sale may still have been paid after the till gave up, so the provider is
            // asked once more through QrLate.
            if (e.State == JournalState.Closed) return QrLate(q, key); // may have been paid after a disconnect
            if (!e.Open) return FromJournal(e);
            // While QrStart is still waiting for the provider, the record has no QrId yet, so the
            // poll reports InFlight instead of closing the request.
            lock (sync) if (inFlight.Contains(key)) return new PaymentAttempt { State = AttemptState.InFlight, Entry = e };
            if (Fmt.IsBlank(e.QrId)) return Record(e, PaymentResult.NotSent(e.Provider, key, "pay_msg_qr_unreachable"), e.Provider);

            var st = SafeGet(q, e.QrId);
            // A null status means the provider could not be asked, which is different from an
            // unpaid code, so the record stays open.
            if (st == null) return PendingOf(e); // could not be asked now: still waiting

            // A request past its expiry is taken back, then asked once more:
            // paid is the final word, whatever the clock says.
            if (st.Status == QrStatus.Pending && Host.Clock.NowOffset >= e.ExpiresAtOr(DateTimeOffset.MaxValue))
            {
                // A failed cancel is not final; the second Get decides whether the code was paid.
                if (q.Caps.Cancel) { try { q.Cancel(e.QrId); } catch (Exception) { /* reported by the next check */ } }
                var second = SafeGet(q, e.QrId);
                if (second != null && second.Status == QrStatus.Paid) st = second;
                else return Close(e, PaymentOutcome.Cancelled, AttemptState.Expired, "pay_msg_qr_expired", "expired");
            }

            switch (st.Status)
            {
                case QrStatus.Paid: return Paid(e, st, q.Id, false);
                case QrStatus.Expired: return Close(e, PaymentOutcome.Cancelled, AttemptState.Expired, "pay_msg_qr_expired", Raw(st, "expired"));
                case QrStatus.Cancelled: return Close(e, PaymentOutcome.Cancelled, AttemptState.Cancelled, "pay_msg_cancelled", Raw(st, "cancelled"));
                case QrStatus.Failed: return Close(e, PaymentOutcome.Declined, AttemptState.Declined, "pay_msg_declined", Raw(st, "failed"));
                default: return PendingOf(e); // no answer or still pending: keep waiting
            }
        }

        // The cashier walks away: the request is taken back where the provider
        // allows it, and the record says who did it.
        public PaymentAttempt QrCancel(IQrPayment q, string key)
        {
            var e = journal.Find(key);
            if (e == null) return Refused("pay_err_key");
            if (!e.IsQr || !e.Open || e.Kind != PaymentKind.Sale) return FromJournal(e);
            if (!Fmt.IsBlank(e.QrId))
            {
                if (q.Caps.Cancel) { try { q.Cancel(e.QrId); } catch (Exception) { /* may have been paid this second */ } }
                var st = SafeGet(q, e.QrId);
                if (st != null && st.Status == QrStatus.Paid) return Paid(e, st, q.Id, false);
            }
            return Close(e, PaymentOutcome.Cancelled, AttemptState.Cancelled, "pay_msg_cancelled", "cancelled by the till");
        }

        // A new QR for the same sale: the old one is taken back first, a new
        // key is made, and the old request is never changed.
        public PaymentAttempt QrReplace(IQrPayment q, string oldKey, PaymentRequest r, string saleKey, string cart)
        {
            var cancelled = QrCancel(q, oldKey);
            // Approved or Unmatched means the old code was paid, so a new code would charge the
            // customer twice.
            if (cancelled.State == AttemptState.Approved || cancelled.State == AttemptState.Unmatched) return cancelled; // it was paid; no new request
            return QrStart(q, r, saleKey, cart);
        }

        // A webhook names a request by the provider's id. Abuse of the
        // endpoint costs nothing: the answer is asked again before anything
        // is believed.
        public PaymentAttempt QrNotify(IQrPayment q, string qrId)
        {
            foreach (var e in journal.All())
                if (e.IsQr && e.QrId == qrId && e.Provider == q.Id) return QrPoll(q, e.Key);
            return Refused("pay_err_key");
        }

        // A request that reports paid after the till gave up on it: the money
        // is in the account, and recording it changes the till's totals only.
        public PaymentAttempt QrLate(IQrPayment q, string key)
        {
            var e = journal.Find(key);
            if (e == null) return Refused("pay_err_key");
            if (!e.IsQr || e.State != JournalState.Closed || Fmt.IsBlank(e.QrId)) return FromJournal(e);
            var st = SafeGet(q, e.QrId);
            if (st == null || st.Status != QrStatus.Paid) return FromJournal(e);
            return Paid(e, st, q.Id, true);
        }

        // QR requests that were closed within the last minutes.
        public List<PaymentJournalEntry> QrRecentlyClosed(int minutes)
        {
            var list = new List<PaymentJournalEntry>();
            // The window is at least one minute, whatever value is passed.
            var since = Host.Clock.NowOffset.AddMinutes(-Math.Max(1, minutes));
            foreach (var e in journal.All())
            {
                DateTimeOffset at;
                if (e.IsQr && e.State == JournalState.Closed && !Fmt.IsBlank(e.QrId)
                    && Stamps.TryParseIso(e.Updated, out at) && at >= since) list.Add(e);
            }
            return list;
        }

        static QrState SafeGet(IQrPayment q, string id)
        {
            try { return q.Get(id); } catch (Exception) { return null; } // network or provider: the next check asks again
        }
        static string Raw(QrState st, string def) { return st != null && !Fmt.IsBlank(st.RawStatus) ? st.RawStatus : def; }
        static PaymentAttempt PendingOf(PaymentJournalEntry e) { return new PaymentAttempt { State = AttemptState.Pending, Entry = e }; }

        // The provider's own money figure must be this attempt's money.
        PaymentAttempt Paid(PaymentJournalEntry e, QrState st, string provider, bool late)
        {
            var res = st.Result ?? PaymentResult.Of(PaymentOutcome.Approved, provider, e.Key);
            res.Outcome = PaymentOutcome.Approved; res.Key = e.Key;
            if (Fmt.IsBlank(res.Provider)) res.Provider = provider;
            if (Fmt.IsBlank(res.RawStatus)) res.RawStatus = Raw(st, "paid");
            if (Fmt.IsBlank(res.At)) res.At = Now();
            // Exact money closes the attempt normally only when the payment was not late. A late
            // payment or a different amount goes to Unmatched instead.
            var exact = PayMoney.SameMoney(e.AmountMinor, e.Currency, res.AmountMinor, res.Currency);
            if (exact && !late) return Record(e, res, provider);
            // Money arrived that was not asked for; refusing to believe it
            // would not give it back.
            e.Result = res;
            e.State = JournalState.Unmatched;
            e.Updated = Now();
            // For example, asked 10.00 EUR and paid 12.00 EUR gives "paid 12.00 EUR, asked 10.00
            // EUR".
            e.Remark = !exact ? "paid " + PayMoney.Decimal(res.AmountMinor, e.Currency) + " " + res.Currency
                + ", asked " + PayMoney.Decimal(e.AmountMinor, e.Currency) + " " + e.Currency
                : "paid after the request was closed";
            journal.Save(e);
            return new PaymentAttempt { State = AttemptState.Unmatched, Entry = e, Result = res,
                MessageKey = exact ? "pay_msg_paid_late" : "pay_msg_amount_mismatch" };
        }

        PaymentAttempt Close(PaymentJournalEntry e, PaymentOutcome outcome, AttemptState state, string messageKey, string raw)
        {
            var res = PaymentResult.Of(outcome, e.Provider, e.Key);
            res.MessageKey = messageKey; res.RawStatus = raw; res.At = Now();
            e.Result = res;
            e.State = JournalState.Closed;
            e.Updated = res.At;
            journal.Save(e);
            return new PaymentAttempt { State = state, Entry = e, Result = res, MessageKey = messageKey };
        }

        // The sale record holds this request's money line.
        public void Commit(string key, string saleRef)
        {
            var e = journal.Find(key);
            if (e == null) throw new InvalidOperationException("payments: " + key + " is not in the journal");
            // Calling this again for a stored payment does nothing, so the sale keeps exactly one
            // money line.
            if (e.State == JournalState.Committed) return; // stored before: stored exactly once
            if (e.State != JournalState.Approved)
                throw new InvalidOperationException("payments: " + key + " is " + PaymentJournalEntry.StateName(e.State) + ", not approved");
            e.State = JournalState.Committed;
            e.SaleRef = saleRef ?? "";
            // The cart is cleared only once the payment is committed.
            e.Cart = ""; // approved and stored: there is no longer a cart to draw it from
            e.Updated = Now();
            journal.Save(e);
        }

        // An approved request whose sale was never stored.
        public PaymentAttempt Abandon(string key, string why)
        {
            var e = journal.Find(key);
            if (e == null) return Refused("pay_err_key");
            if (e.State != JournalState.Approved) return FromJournal(e);
            e.State = JournalState.Unmatched;
            e.Remark = Fmt.IsBlank(why) ? "approved, the sale was not stored" : Tsv.Clean(why);
            e.Updated = Now();
            journal.Save(e);
            return FromJournal(e);
        }

        public List<PaymentJournalEntry> Pending()
        {
            var list = new List<PaymentJournalEntry>();
            foreach (var e in journal.All()) if (e.Open || e.AwaitsCommit) list.Add(e);
            return list;
        }

        public List<PaymentJournalEntry> Unmatched()
        {
            var list = new List<PaymentJournalEntry>();
            foreach (var e in journal.All()) if (e.State == JournalState.Unmatched) list.Add(e);
            return list;
        }

        // Asks the provider about every request that was still going when the
        // till last closed. A request whose provider cannot be asked is left
        // to the cashier or stays pending.
        public List<PaymentAttempt> Recover(Func<string, ICardTerminal> terminalOf, Func<string, IQrPayment> qrOf)
        {
            var res = new List<PaymentAttempt>();
            foreach (var e in Pending())
            {
                // These records need the sale stored or abandoned, not a provider, so the record
                // is returned as it is.
                if (e.AwaitsCommit) { res.Add(FromJournal(e)); continue; } // approved, the sale was not stored
                if (e.IsQr && e.Kind == PaymentKind.Sale)
                {
                    var q = qrOf == null ? null : qrOf(e.Provider);
                    res.Add(q == null ? FromJournal(e) : QrPoll(q, e.Key)); // no adapter: stay pending
                    continue;
                }
                // A QR refund, or a request with no terminal for its provider, goes through
                // Resolve with a null terminal, which ends with the cashier.
                var t = e.IsQr || terminalOf == null ? null : terminalOf(e.Provider);
                res.Add(Resolve(t, e.Key));
            }
            return res;
        }

        public PaymentAttempt RefundUnmatched(ICardTerminal t, IQrPayment q, string key, string refundKey, string who)
        {
            var e = journal.Find(key);
            if (e == null || e.State != JournalState.Unmatched || e.Result == null) return Refused("pay_err_key");
            // The refund follows the money that actually arrived. For example, asked 1000 and paid
            // 1200 refunds 1200. It falls back to the asked amount when the provider gave no
            // figure.
            var amount = e.Result.AmountMinor > 0 ? e.Result.AmountMinor : e.AmountMinor;
            var ret = new PaymentRequest
            {
                Key = refundKey, Kind = PaymentKind.Refund, AmountMinor = amount, Currency = e.Currency,
                OriginalRef = e.Result.Ref, OriginalKey = e.Key, Note = e.Note,
            };
            PaymentAttempt done;
            if (e.IsQr)
            {
                // The provider must admit a refund of a QR charge; "the money
                // arrived" is not a reason to send it back by another route.
                if (q == null || !q.Caps.Refund) return Refused("pay_err_no_refund");
                // The "unmatched:" sale key keeps this refund out of the duplicate checks of the
                // original sale.
                done = QrRefund(q, ret, "unmatched:" + e.Key);
            }
            else if (t != null)
                done = Card(t, ret, "unmatched:" + e.Key, "");
            else return Refused("pay_err_no_refund");
            // Anything other than approved leaves the unmatched record as it is, so the refund can
            // be tried again.
            if (done.State != AttemptState.Approved) return done;
            // The refund is committed at once, so it cannot later be taken into a sale or refunded
            // twice.
            Commit(done.Entry.Key, "refund of " + e.Key); // the refund is money sent back: part of no sale
            // The record is read again, because the refund path saved records in between.
            e = journal.Find(key);
            e.State = JournalState.Refunded;
            e.RefundKey = done.Entry.Key;
            e.Remark = (e.Remark.Length > 0 ? e.Remark + "; " : "") + "refunded by " + Tsv.Clean(who);
            e.Updated = Now();
            journal.Save(e);
            done.Entry = journal.Find(done.Entry.Key);
            return done;
        }

        // A refund by QR: the provider decides, and the refund goes to the
        // sale's record only after its own answer says it happened.
        public PaymentAttempt QrRefund(IQrPayment q, PaymentRequest r, string saleKey)
        {
            if (q == null) throw new ArgumentNullException("q");
            var bad = PayMoney.Check(r);
            if (bad.Length > 0) return Refused(bad);
            if (r.Kind != PaymentKind.Refund || !q.Caps.Refund) return Refused("pay_err_no_refund");

            PaymentJournalEntry e;
            lock (sync)
            {
                var settled = Before(r, saleKey, false);
                if (settled != null) return settled;
                e = NewEntry(r, saleKey, "", "qr", q.Id);
                if (!journal.Begin(e)) return FromJournal(journal.Find(r.Key));
                inFlight.Add(r.Key);
            }

            try
            {
                Tell(StageSent, e);
                PaymentResult res;
                try { res = q.Refund(r.Copy()); }
                catch (Exception x) { res = PaymentResult.Unknown(q.Id, r.Key, x.GetType().Name); }
                Tell(StageAnswered, e);
                return Record(e, res, q.Id);
            }
            finally
            {
                lock (sync) inFlight.Remove(r.Key);
            }
        }

        static PaymentAttempt Refused(string messageKey) { return new PaymentAttempt { State = AttemptState.Refused, MessageKey = messageKey }; }

        // A new journal record for a request, before it is sent.
        static PaymentJournalEntry NewEntry(PaymentRequest r, string saleKey, string cart, string method, string provider)
        {
            var e = new PaymentJournalEntry { Key = r.Key };
            // With no sale key given, the sale key is derived from the request key.
            e.SaleKey = Fmt.IsBlank(saleKey) ? PaymentKeys.SaleOf(r.Key) : saleKey;
            e.Method = method;
            e.Provider = provider ?? "";
            e.Kind = r.Kind;
            e.AmountMinor = r.AmountMinor;
            e.Currency = PayMoney.Code(r.Currency);
            // The reference and note are masked and cut to 80 characters before they reach the
            // journal.
            e.OriginalRef = CardMask.Text(r.OriginalRef, 80);
            e.OriginalKey = r.OriginalKey ?? "";
            e.Note = CardMask.Text(r.Note, 80);
            e.Cart = cart ?? "";
            // Sent with no result marks an intent whose outcome is not known yet.
            e.State = JournalState.Sent; // the intent is recorded; whether the request goes out is the path's business
            e.Created = e.Updated = Now();
            return e;
        }

        // Looked up before anything else, under the lock: a repeated call,
        // whether retried or after a crash, never asks the money provider a
        // second time. Returns null when this request is new.
        PaymentAttempt Before(PaymentRequest r, string saleKey, bool qrStart)
        {
            var have = journal.Find(r.Key);
            if (have != null)
            {
                // The money request may still be reaching the provider. Until
                // its answer is on disk, no second call is let in.
                if (have.Open && inFlight.Contains(r.Key)) return new PaymentAttempt { State = AttemptState.InFlight, Entry = have };
                return FromJournal(have);
            }
            var sale = Fmt.IsBlank(saleKey) ? PaymentKeys.SaleOf(r.Key) : saleKey;
            foreach (var e in journal.All())
            {
                if (e.SaleKey != sale) continue;
                // A refund and a sale for the same sale key do not block each other.
                if (e.Kind != r.Kind) continue;
                if (e.Open)
                {
                    // A live QR code for the same money is shown again rather
                    // than made twice; any other open request for this sale
                    // blocks a second money request.
                    if (qrStart && e.IsQr && e.State == JournalState.Sent && !Fmt.IsBlank(e.QrId)
                        && e.AmountMinor == r.AmountMinor && e.Currency == PayMoney.Code(r.Currency))
                        return PendingOf(e);
                    return Blocked(e, "pay_msg_blocked_open");
                }
                if (e.State == JournalState.Approved)
                    // The customer already paid this much for this sale. Another
                    // key for a different amount is not this payment arriving
                    // twice; it is a different charge, and these never mix.
                    return e.AmountMinor == r.AmountMinor && e.Currency == PayMoney.Code(r.Currency)
                        ? FromJournal(e)
                        : Blocked(e, "pay_msg_blocked_paid");
                if (e.State == JournalState.Committed)
                    // Stored with its sale: never applied a second time, under
                    // any key, by any route.
                    return Blocked(e, "pay_msg_blocked_paid");
            }
            return null;
        }

        static PaymentAttempt Blocked(PaymentJournalEntry e, string messageKey)
        {
            return new PaymentAttempt { State = AttemptState.Blocked, Entry = e, Result = e.Result, MessageKey = messageKey };
        }

        // Recording an answer and deciding how it moved the money.
        PaymentAttempt Record(PaymentJournalEntry e, PaymentResult res, string provider)
        {
            if (res == null) res = PaymentResult.Unknown(provider, e.Key, "no answer");
            // The answer is filed under this request's key.
            res.Key = e.Key;
            if (Fmt.IsBlank(res.Provider)) res.Provider = provider;
            e.Result = res;
            e.Updated = Now();

            switch (res.Outcome)
            {
                case PaymentOutcome.Approved:
                {
                    if (Fmt.IsBlank(res.At)) res.At = e.Updated;
                    // An answer reporting different money is money in the
                    // wrong place: it is kept for reconciliation and nothing
                    // is counted.
                    if (res.AmountMinor == 0 || PayMoney.SameMoney(e.AmountMinor, e.Currency, res.AmountMinor, res.Currency)) e.State = JournalState.Approved;
                    else
                    {
                        e.State = JournalState.Unmatched;
                        e.Remark = "approved " + PayMoney.Decimal(res.AmountMinor, e.Currency) + ", asked " + PayMoney.Decimal(e.AmountMinor, e.Currency);
                    }
                    break;
                }
                case PaymentOutcome.Unknown:
                    e.State = JournalState.Unknown;
                    break;
                default:
                    e.State = JournalState.Closed;
                    break;
            }
            journal.Save(e);
            Tell(StageRecorded, e);
            return FromJournal(e);
        }

        // What this request still says, read back from the record alone.
        public static PaymentAttempt FromJournal(PaymentJournalEntry e)
        {
            var a = new PaymentAttempt { Entry = e, Result = e == null ? null : e.Result };
            if (e == null) { a.State = AttemptState.Refused; a.MessageKey = "pay_err_key"; return a; }
            switch (e.State)
            {
                case JournalState.Sent:
                    // A QR request that reached the provider still has a live
                    // code to show; a terminal request that did not is unknown.
                    if (e.IsQr && !Fmt.IsBlank(e.QrId)) a.State = AttemptState.Pending;
                    else { a.State = AttemptState.Unknown; a.MessageKey = "pay_msg_unknown"; }
                    break;
                case JournalState.Unknown:
                    a.State = AttemptState.Unknown;
                    a.MessageKey = "pay_msg_unknown";
                    break;
                case JournalState.Approved:
                    a.State = AttemptState.Approved;
                    break;
                case JournalState.Committed:
                    // Already stored with its sale: seen again, it is blocked.
                    a.State = AttemptState.Blocked;
                    a.MessageKey = "pay_msg_blocked_paid";
                    break;
                case JournalState.Unmatched:
                case JournalState.Refunded:
                    a.State = AttemptState.Unmatched;
                    // The message depends on the money. When the provider's amount differs from
                    // the asked amount, it is a mismatch; otherwise the payment was late.
                    a.MessageKey = (e.Result != null && e.Result.AmountMinor != 0 && e.Result.AmountMinor != e.AmountMinor)
                        ? "pay_msg_amount_mismatch" : "pay_msg_paid_late";
                    break;
                default:
                {
                    var outcome = e.Result == null ? PaymentOutcome.NotSent : e.Result.Outcome;
                    // A closed QR request may still have been paid after the
                    // expiry the till gave up at; asking again costs nothing.
                    bool late = e.IsQr && e.Result != null && e.Result.MessageKey == "pay_msg_qr_expired";
                    a.State = outcome == PaymentOutcome.Declined ? AttemptState.Declined
                        : outcome == PaymentOutcome.Cancelled ? (late ? AttemptState.Pending : AttemptState.Cancelled)
                        : AttemptState.NotSent;
                    a.MessageKey = e.Result != null && e.Result.MessageKey.Length > 0 ? e.Result.MessageKey
                        : outcome == PaymentOutcome.Cancelled ? "pay_msg_cancelled"
                        : outcome == PaymentOutcome.Declined ? "pay_msg_declined"
                        : "pay_msg_unreachable";
                    break;
                }
            }
            return a;
        }
    }
}
