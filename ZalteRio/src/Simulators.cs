/*
 * Two simulated payment providers, a card terminal and a QR provider, each keeping its records in
 * a dictionary plus an insertion-order list, guarded by one lock. Each writes its whole state as
 * JSON to an ISimStore after every change and reads it back in its constructor, so records survive
 * a restart. The terminal picks each outcome from a script queue or from the amount's last two
 * digits, answers a repeated key with the outcome it stored, and checks refunds and voids against
 * the original sale. The QR provider creates one request per key, moves requests along when
 * polled, and signs and verifies notifications with HMAC-SHA256. SimWebhook carries one such
 * notification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // --- SimTerminal ---------------------------------------------------------
    //
    // A simulated card terminal. Its script can approve, decline, cancel, report
    // busy, throw after the approval, or leave the outcome unknown until a later
    // status check.
    //
    // Behaviour by amount, when no step has been scripted:
    //   ...01 cents  -> declined        ...02 cents -> cancelled
    //   ...03 cents  -> busy            ...04 cents -> unknown, learned LATER
    //   ...05 cents  -> unknown, never recorded   ...06 cents -> unknown, no status
    //   anything else-> approved
    // The same amount always behaves the same.
    public sealed class SimTerminal : ICardTerminal
    {
        public const string DriverId       = "simulator";
        public const string TerminalIdText = "SIM00001";

        private readonly ISimStore _store;
        private readonly object _lock = new object();

        /// <summary>
        /// Only recorded transactions are kept here. Busy answers and the never-recorded unknown
        /// step leave nothing, so Status later reports those keys as not found. _order lets Save
        /// write records in the order they happened.
        /// </summary>
        private readonly Dictionary<string, Txn> _byKey  = new Dictionary<string, Txn>(StringComparer.Ordinal);
        private readonly List<string>            _order  = new List<string>();
        private readonly TerminalCaps            _caps   = new TerminalCaps
        {
            Refund = true, Void = true, StatusByKey = true, Cancel = true, WorksOffline = true
        };

        /// <summary>
        /// Approve is the only place this is incremented, so declines and cancels use up no
        /// reference. It is restored by Load, so references keep counting after a restart.
        /// </summary>
        private long _n;                     // reference numbers, never reused

        /// <summary>
        /// Each new key that reaches Do takes one entry. A repeated key returns before the queue is
        /// read, so a retry does not use up a scripted step. An empty queue means Auto.
        /// </summary>
        public readonly Queue<SimScript> Script = new Queue<SimScript>();

        /// <summary>
        /// Approve increments this for sales only, and partial approvals count too. Repeated keys
        /// never add to it.
        /// </summary>
        public int  Charges;                 // approved charges, ever
        public int  Calls;                   // every sale/refund/void that reached the terminal
        /// <summary>
        /// Probe counts this down, so with BusyProbes = 2 the first two probes answer Busy and the
        /// third reports State.
        /// </summary>
        public int  BusyProbes;              // next N probes answer busy, whatever the state
        public TerminalState State;
        public int  DelayMs;                 // simulated processing time
        /// <summary>
        /// The delay is spent only when DelayMs is positive and Wait is set. It runs before the
        /// lock is taken, so other callers are not held up during the delay.
        /// </summary>
        public Action<int> Wait;             // how that delay is spent

        public SimTerminal() : this(null) { }

        /// <summary>
        /// Load runs at once. A null store falls back to an in-memory one, so the terminal starts
        /// with no history.
        /// </summary>
        public SimTerminal(ISimStore store)
        {
            _store = store ?? new MemorySimStore();
            Load();
        }

        public string      Id   { get { return DriverId; } }
        public TerminalCaps Caps { get { return _caps; } }

        public void Enqueue(SimStep step)
        {
            Script.Enqueue(SimScript.Of(step));
        }

        /// <summary>
        /// Looks up the one transaction stored for the key, so the answer is 1 only when that key's
        /// transaction is an approved sale, and 0 otherwise.
        /// </summary>
        public int ChargesOf(string key)
        {
            lock (_lock)
            {
                Txn t;
                return _byKey.TryGetValue(key, out t) && t.Kind == "sale" && t.Outcome == "approved" ? 1 : 0;
            }
        }

        public TerminalHealth Probe()
        {
            lock (_lock)
            {
                // The busy override wins over State while any busy probes are left.
                TerminalState s = BusyProbes > 0 ? TerminalState.Busy : State;
                if (BusyProbes > 0) BusyProbes--;
                TerminalHealth h = TerminalHealth.Of(s);
                h.TerminalId = TerminalIdText;
                return h;
            }
        }

        public PaymentResult Sale(PaymentRequest r)   { return Do(r, "sale"); }
        public PaymentResult Refund(PaymentRequest r) { return Do(r, "refund"); }
        public PaymentResult Void(PaymentRequest r)   { return Do(r, "void"); }

        /// <summary>
        /// Sale, refund and void all go through here. Calls counts every arrival, including repeats
        /// and busy answers.
        /// </summary>
        private PaymentResult Do(PaymentRequest r, string kind)
        {
            var w = Wait;
            if (DelayMs > 0 && w != null) w(DelayMs);

            lock (_lock)
            {
                Calls++;

                // one key, one outcome — repeating it never charges twice
                Txn past;
                // A repeated key gets the stored outcome as a fresh answer, even if its first
                // reply was Unknown or an exception.
                if (_byKey.TryGetValue(r.Key, out past)) return Answer(past, false);

                SimScript next = Script.Count > 0 ? Script.Dequeue() : SimScript.Of(SimStep.Auto);
                SimStep s = next.Step;
                // Unscripted refunds and voids always approve. Only sales are decided by amount.
                if (s == SimStep.Auto) s = kind == "sale" ? ByAmount(r.AmountMinor) : SimStep.Approve;

                // Busy records and saves nothing, so a retry under the same key is treated as new
                // and reads the next script step.
                if (s == SimStep.Busy)
                    return PaymentResult.NotSent(DriverId, r.Key, "pay_msg_busy");

                var t = new Txn
                {
                    Key = r.Key, Kind = kind, Amount = r.AmountMinor,
                    Currency = PayMoney.Code(r.Currency), At = Stamps.Iso(Host.Clock.NowOffset),
                    OriginalRef = CardMask.Text(r.OriginalRef, 80)
                };

                // Reversal checks. For a sale of 1000 already refunded by 300, left is 700, so a
                // refund of 800 fails. A void must cover the whole sale with no earlier refunds,
                // so a void of 1000 after any refund fails. A missing, unapproved or voided sale
                // also forces Fail.
                Txn orig = null;
                if (kind != "sale")
                {
                    // refund and void answer for the SALE they reverse — its reference,
                    // or its attempt key when the card returned none
                    orig = FindSale(r.OriginalRef, r.OriginalKey);
                    long left = orig == null ? 0 : orig.Amount - orig.Refunded;
                    bool voidSplit = kind == "void" && (orig == null || orig.Refunded != 0 || r.AmountMinor != orig.Amount);
                    if (orig == null || orig.Outcome != "approved" || orig.Voided || r.AmountMinor > left || voidSplit)
                        s = SimStep.Fail;
                }

                switch (s)
                {
                    case SimStep.Decline:
                    // Fail is how a refused reversal shows up. Unlike Busy, it is still recorded
                    // as a declined transaction under its key.
                    case SimStep.Fail:   t.Outcome = "declined"; break;
                    case SimStep.Cancel: t.Outcome = "cancelled"; break;

                    // Nothing is added to _byKey, so Status later answers not found, as if the
                    // request never arrived.
                    case SimStep.UnknownThenNotFound:
                    {
                        // the terminal never heard of it at all
                        Save();
                        return PaymentResult.Unknown(DriverId, r.Key, "timeout");
                    }

                    // Approve runs first so that a reference is issued and Charges is counted.
                    // Then the amount is cut: with no scripted figure, 999 becomes 499, and 1
                    // stays 1 because of the floor.
                    case SimStep.ApprovePartial:
                    {
                        Approve(t, kind);
                        t.Amount = next.PartialMinor > 0 ? next.PartialMinor : Math.Max(1, r.AmountMinor / 2);
                        break;
                    }

                    // Every other step lands here, including Timeout, Throw, UnknownThenApproved
                    // and UnknownNoStatus. These all approve and differ only in what the caller is
                    // told below.
                    default:
                        Approve(t, kind);
                        break;
                }

                // A void adds its full amount to Refunded and sets Voided, so any later refund or
                // void of that sale fails.
                if (orig != null && t.Outcome == "approved")
                {
                    orig.Refunded += t.Amount;
                    if (kind == "void") orig.Voided = true;
                }

                // Timeout makes Status answer "in progress" for StatusPolls checks before it
                // reports the outcome. UnknownThenApproved sets no polls, so the first status
                // check already shows the approval.
                if (s == SimStep.Timeout)          t.PollsLeft = Math.Max(0, next.StatusPolls);
                if (s == SimStep.UnknownNoStatus)  t.NoStatus  = true;

                // Recorded and saved before the Throw step raises its exception, so the approval
                // is already on file.
                _byKey[t.Key] = t;
                _order.Add(t.Key);
                Save();

                // the link dropped AFTER the money moved; the transaction already
                // exists, so a retry under the same key finds it
                if (s == SimStep.Throw)
                    throw new System.IO.IOException("simulator: the line dropped after the approval");

                // These steps approved, but the caller only hears Unknown. A status check or a
                // retry of the key reveals the outcome.
                if (s == SimStep.Timeout || s == SimStep.UnknownThenApproved || s == SimStep.UnknownNoStatus)
                    return PaymentResult.Unknown(DriverId, r.Key, "timeout");

                return Answer(t, false);
            }
        }

        /// <summary>
        /// Uses the absolute amount's last two digits, so 1201 gives 1 (decline) and -305 gives 5
        /// (never recorded). The remainder is under 100, so the cast to int cannot overflow.
        /// </summary>
        private static SimStep ByAmount(long minor)
        {
            switch ((int)(Math.Abs(minor) % 100))
            {
                case 1:  return SimStep.Decline;
                case 2:  return SimStep.Cancel;
                case 3:  return SimStep.Busy;
                case 4:  return SimStep.UnknownThenApproved;
                case 5:  return SimStep.UnknownThenNotFound;
                case 6:  return SimStep.UnknownNoStatus;
                default: return SimStep.Approve;
            }
        }

        /// <summary>
        /// With _n = 7 this gives reference SIM-000007 and auth code 100007. The modulo keeps auth
        /// codes within 100000–999999 however high _n grows.
        /// </summary>
        private void Approve(Txn t, string kind)
        {
            _n++;
            t.Outcome = "approved";
            t.Ref     = "SIM-" + _n.ToString("D6", CultureInfo.InvariantCulture);
            t.Auth    = (100000 + (_n % 900000)).ToString(CultureInfo.InvariantCulture);
            if (kind == "sale") Charges++;
        }

        // a sale is found by its attempt key, or by the card's own reference
        private Txn FindSale(string reference, string key)
        {
            Txn t;
            if (!Fmt.IsBlank(key) && _byKey.TryGetValue(key, out t) && t.Kind == "sale") return t;
            if (!Fmt.IsBlank(reference))
                foreach (Txn x in _byKey.Values)
                    if (x.Kind == "sale" && x.Ref == reference) return x;
            return null;
        }

        private PaymentResult Answer(Txn t, bool status)
        {
            // Any outcome other than approved or cancelled is reported as Declined.
            var o = t.Outcome == "approved" ? PaymentOutcome.Approved
                  : t.Outcome == "cancelled" ? PaymentOutcome.Cancelled
                  : PaymentOutcome.Declined;
            PaymentResult r = PaymentResult.Of(o, DriverId, t.Key);
            r.RawStatus = "SIM " + t.Outcome.ToUpperInvariant();
            r.At = t.At;
            r.TerminalId = TerminalIdText;

            if (r.Approved)
            {
                // Card details are fixed values. Rrn reuses the reference minus its "SIM-" prefix,
                // so SIM-000007 gives SIMRRN000007. The amount comes from the record, so a partial
                // approval reports the reduced figure.
                r.Ref = t.Ref; r.AuthCode = t.Auth; r.Scheme = "VISA";
                r.Last4 = "4242"; r.Rrn = "SIMRRN" + t.Ref.Substring(4);
                r.AmountMinor = t.Amount; r.Currency = t.Currency;
            }
            else
                r.MessageKey = t.Outcome == "cancelled" ? "pay_msg_cancelled" : "pay_msg_declined";
            return r;
        }

        public PaymentResult Status(string key)
        {
            lock (_lock)
            {
                Txn t;
                // Busy and never-recorded attempts end up here as not found.
                if (!_byKey.TryGetValue(key ?? "", out t))
                    return PaymentResult.NotSent(DriverId, key, "pay_msg_not_found");
                if (t.NoStatus)
                    return PaymentResult.Unknown(DriverId, key, "status unavailable");
                // The countdown is saved, so it survives a restart. With StatusPolls = 2, two
                // checks answer "in progress" and the third gives the outcome.
                if (t.PollsLeft > 0)
                { t.PollsLeft--; Save(); return PaymentResult.Unknown(DriverId, key, "in progress"); }
                return Answer(t, true);
            }
        }

        public void Cancel(string key) { /* nothing is ever in flight */ }

        // --- persistence: the approvals survive a restart

        private void Save()
        {
            // Rewrites the whole state on every change, in the order from _order.
            var txns = new List<object>();
            foreach (string k in _order)
            {
                Txn t = _byKey[k];
                txns.Add(JsonText.Obj().Set("key", t.Key).Set("kind", t.Kind).Set("outcome", t.Outcome)
                    .Set("ref", t.Ref).Set("auth", t.Auth).Set("orig", t.OriginalRef)
                    .Set("amount", t.Amount).Set("refunded", t.Refunded).Set("currency", t.Currency)
                    .Set("at", t.At).Set("polls", t.PollsLeft).Set("no_status", t.NoStatus).Set("voided", t.Voided));
            }
            _store.Save(JsonText.Write(JsonText.Obj().Set("n", _n).Set("charges", Charges).Set("txns", txns)));
        }

        private void Load()
        {
            object root;
            // A store that cannot be parsed, or parses to nothing, leaves the terminal empty.
            try { root = JsonText.Parse(_store.Load()); }
            catch (FormatException) { return; }
            if (root == null) return;

            _n = JsonText.Long(root, "n");
            Charges = JsonText.Int(root, "charges", 0);
            foreach (object o in JsonText.Arr(root, "txns"))
            {
                var t = new Txn
                {
                    Key = JsonText.Str(o, "key"), Kind = JsonText.Str(o, "kind", "sale"),
                    Outcome = JsonText.Str(o, "outcome"), Ref = JsonText.Str(o, "ref"), Auth = JsonText.Str(o, "auth"),
                    OriginalRef = JsonText.Str(o, "orig"),
                    Amount = JsonText.Long(o, "amount"), Refunded = JsonText.Long(o, "refunded"),
                    Currency = JsonText.Str(o, "currency"), At = JsonText.Str(o, "at"),
                    PollsLeft = JsonText.Int(o, "polls", 0), NoStatus = JsonText.Bool(o, "no_status"),
                    Voided = JsonText.Bool(o, "voided")
                };
                // Records with a blank key are skipped. When keys repeat, the first one read is
                // kept.
                if (t.Key.Length == 0 || _byKey.ContainsKey(t.Key)) continue;
                _byKey[t.Key] = t;
                _order.Add(t.Key);
            }
        }

        /// <summary>
        /// Refunded and Voided are used only on sales: they track the reversals made against that
        /// sale.
        /// </summary>
        private sealed class Txn
        {
            public string Key = "", Kind = "sale", Outcome = "", Ref = "", Auth = "", OriginalRef = "", Currency = "", At = "";
            public long   Amount, Refunded;
            public int    PollsLeft;
            public bool   NoStatus, Voided;
        }
    }

    // --- SimQr ---------------------------------------------------------------
    //
    // A simulated QR payment provider. The kiosk learns whether the customer paid
    // by polling it, or by a signed notification.
    //
    // Behaviour by amount, when AutoByAmount is on:
    //   ...01 cents -> the payment fails             ...02 cents -> it lapses
    //   ...07 cents -> paid after it was closed      ...08 cents -> under-paid by one
    //   anything else -> paid after AutoPayPolls polls
    public sealed class SimQr : IQrPayment
    {
        public const string DriverId = "simulator";
        public const string SignatureHeader = "X-Sim-Signature";

        private readonly ISimStore _store;
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by request id. Create finds an existing request by its payment key with a linear
        /// scan instead.
        /// </summary>
        private readonly Dictionary<string, Req> _byId = new Dictionary<string, Req>(StringComparer.Ordinal);
        private readonly List<string> _order = new List<string>();
        private readonly QrCaps _caps = new QrCaps { Refund = true, Cancel = true, Webhook = true, HostedPage = true };

        /// <summary>
        /// Incremented once per new request, so ids run SIMQR000001, SIMQR000002, and so on.
        /// </summary>
        private long _n;

        /// <summary>
        /// When off, requests change only through Cancel, expiry and the test helpers.
        /// </summary>
        public bool   AutoByAmount;
        public int    AutoPayPolls = 2;       // polls before an automatic payment lands
        /// <summary>
        /// This check comes before the lookup by key, so even a repeated Create throws while
        /// failures remain.
        /// </summary>
        public int    FailCreates;            // the next N creates throw
        public int    FailGets;               // the next N checks throw
        public int    Created;                // every new request
        public int    Payments;               // every payment taken, ever
        public string PayUrlBase = "sim://pay/";
        public string WebhookSecret = "simulator";

        public SimQr() : this(null) { }

        public SimQr(ISimStore store)
        {
            _store = store ?? new MemorySimStore();
            Load();
        }

        public string  Id   { get { return DriverId; } }
        public QrCaps  Caps { get { return _caps; } }

        /// <summary>
        /// A repeated key returns the existing request whatever its state, even if it is paid or
        /// expired. Created counts new requests only. Expiry is now plus TimeoutOr(300), so 300
        /// seconds when no timeout is set.
        /// </summary>
        public QrRequest Create(PaymentRequest r)
        {
            lock (_lock)
            {
                if (FailCreates > 0) { FailCreates--; throw new System.IO.IOException("simulator: the QR provider is unreachable"); }

                // one request per key — asking again shows the SAME code
                foreach (Req x in _byId.Values)
                    if (x.Key == r.Key) return Shape(x);

                _n++;
                Created++;
                var q = new Req
                {
                    Id = "SIMQR" + _n.ToString("D6", CultureInfo.InvariantCulture),
                    Key = r.Key, Amount = r.AmountMinor, Currency = PayMoney.Code(r.Currency),
                    Expires = Stamps.Iso(Host.Clock.NowOffset.AddSeconds(r.TimeoutOr(300)))
                };
                _byId[q.Id] = q;
                _order.Add(q.Id);
                Save();
                return Shape(q);
            }
        }

        private QrRequest Shape(Req q)
        {
            var r = new QrRequest { Id = q.Id, Payload = PayUrlBase + q.Id, Key = q.Key,
                                    AmountMinor = q.Amount, Currency = q.Currency };
            DateTimeOffset up;
            if (Stamps.TryParseIso(q.Expires, out up)) r.ExpiresAt = up;
            return r;
        }

        public QrState Get(string id)
        {
            lock (_lock)
            {
                // Throws before Looks is counted, so a failed check does not bring an automatic
                // payment closer.
                if (FailGets > 0) { FailGets--; throw new System.IO.IOException("simulator: the QR provider is unreachable"); }

                Req q;
                // An unknown id is reported as Failed with raw status not_found rather than as an
                // error.
                if (!_byId.TryGetValue(id ?? "", out q))
                {
                    QrState missing = QrState.Of(QrStatus.Failed);
                    missing.RawStatus = "not_found";
                    return missing;
                }

                q.Looks++;
                // Auto runs before the expiry check, so a request paid on this poll is not lapsed
                // by it. Expiry is applied only here, so a request stays pending until it is
                // polled.
                if (AutoByAmount) Auto(q);

                // a pending request lapses at its own expiry
                DateTimeOffset up;
                if (q.Status == "pending" && Stamps.TryParseIso(q.Expires, out up) && Host.Clock.NowOffset >= up)
                    q.Status = "expired";

                Save();
                return StateOf(q);
            }
        }

        /// <summary>
        /// Assume AutoPayPolls = 2. An amount of 1250 is pending on the first poll and paid on the
        /// second. 1208 is paid as 1207 on the second poll. 1201 fails on the first poll. 1202 and
        /// 1207 stay pending until they expire or are cancelled.
        /// </summary>
        private void Auto(Req q)
        {
            int rule = (int)(Math.Abs(q.Amount) % 100);
            if (q.Status == "pending")
            {
                if (rule == 1) { q.Status = "failed"; return; }
                if (rule == 8 && q.Looks >= AutoPayPolls) { TakeMoney(q, q.Amount - 1); return; }
                if ((rule == 2) || (rule == 7)) { /* left to lapse */ }
                else if (q.Looks >= AutoPayPolls) { TakeMoney(q, q.Amount); return; }
            }
            else if (rule == 7 && (q.Status == "cancelled" || q.Status == "expired") && !q.Late)
            {
                // paid, but AFTER the request was closed
                if (++q.ClosedLooks >= 2) { q.Late = true; TakeMoney(q, q.Amount); }
            }
        }

        /// <summary>
        /// Callers save afterwards. The reference drops the five-letter "SIMQR" prefix, so
        /// SIMQR000003 gives SIMPAY-000003.
        /// </summary>
        private void TakeMoney(Req q, long amount)
        {
            q.Status  = "paid";
            q.Paid    = amount;
            q.Ref     = "SIMPAY-" + q.Id.Substring(5);
            q.PaidAt  = Stamps.Iso(Host.Clock.NowOffset);
            Payments++;
        }

        private QrState StateOf(Req q)
        {
            var s = new QrState();
            s.RawStatus = "sim_" + q.Status;

            // Only a paid request carries a Result. A status string not listed here reads as
            // Pending.
            switch (q.Status)
            {
                case "paid":
                    s.Status = QrStatus.Paid;
                    PaymentResult r = PaymentResult.Of(PaymentOutcome.Approved, DriverId, q.Key);
                    r.Ref = q.Ref; r.Scheme = "WALLET"; r.AmountMinor = q.Paid; r.Currency = q.Currency;
                    r.At = q.PaidAt; r.RawStatus = s.RawStatus;
                    s.Result = r;
                    break;
                case "expired":   s.Status = QrStatus.Expired;   break;
                case "cancelled": s.Status = QrStatus.Cancelled; break;
                case "failed":    s.Status = QrStatus.Failed;    break;
                default:          s.Status = QrStatus.Pending;   break;
            }
            return s;
        }

        public void Cancel(string id)
        {
            lock (_lock)
            {
                Req q;
                // Only pending requests change. An unknown id or a closed request is left as it
                // is.
                if (_byId.TryGetValue(id ?? "", out q) && q.Status == "pending")
                { q.Status = "cancelled"; Save(); }
            }
        }

        public PaymentResult Refund(PaymentRequest r)
        {
            lock (_lock)
            {
                // the payment is found by its reference, or by the attempt's key
                Req q = null;
                // The first match in dictionary order wins, by reference or by attempt key.
                foreach (Req x in _byId.Values)
                    if ((!Fmt.IsBlank(r.OriginalRef) && x.Ref == r.OriginalRef)
                     || (!Fmt.IsBlank(r.OriginalKey) && x.Key == r.OriginalKey)) { q = x; break; }
                // Suppose 1000 was paid and 400 refunded. A refund of 700 is refused, while 600 is
                // approved and brings Refunded to 1000.
                if (q == null || q.Status != "paid" || r.AmountMinor > (q.Paid - q.Refunded))
                {
                    PaymentResult refused = PaymentResult.Of(PaymentOutcome.Declined, DriverId, r.Key);
                    refused.MessageKey = "pay_msg_declined";
                    refused.RawStatus = "sim_refund_refused";
                    return refused;
                }

                q.Refunded += r.AmountMinor;
                Save();

                PaymentResult out_ = PaymentResult.Of(PaymentOutcome.Approved, DriverId, r.Key);
                // The running refunded total is appended, so in that example the reference ends in
                // -1000.
                out_.Ref = "SIMREF-" + q.Id.Substring(5) + "-" + q.Refunded.ToString(CultureInfo.InvariantCulture);
                out_.AmountMinor = r.AmountMinor; out_.Currency = q.Currency;
                out_.At = Stamps.Iso(Host.Clock.NowOffset); out_.RawStatus = "sim_refunded";
                return out_;
            }
        }

        // a test's shorthand for "the customer paid, now" — only while it is pending
        public bool Pay(string id) { return PayAmount(id, -1, false); }

        // ...and one that is paid even after it was closed
        public bool PayLate(string id) { return PayAmount(id, -1, true); }

        // a test's shorthand for "the customer paid THIS much"; a negative amount
        // means the full amount
        public bool PayAmount(string id, long minor, bool evenIfClosed)
        {
            lock (_lock)
            {
                Req q;
                // A paid request is refused even when evenIfClosed is set, so a request can be
                // paid only once through this path.
                if (!_byId.TryGetValue(id ?? "", out q) || q.Status == "paid") return false;
                if (q.Status != "pending" && !evenIfClosed) return false;
                // A negative amount pays in full. Zero is taken as given and marks the request
                // paid for 0.
                TakeMoney(q, minor < 0 ? q.Amount : minor);
                Save();
                return true;
            }
        }

        public bool Decline(string id) { return Set(id, "failed"); }
        public bool Expire(string id)  { return Set(id, "expired"); }

        private bool Set(string id, string status)
        {
            lock (_lock)
            {
                Req q;
                // Only a pending request can be declined or expired. Anything else returns false
                // and stays unchanged.
                if (!_byId.TryGetValue(id ?? "", out q) || q.Status != "pending") return false;
                q.Status = status;
                Save();
                return true;
            }
        }

        public string Describe(string id)
        {
            lock (_lock)
            {
                Req q;
                // An unknown id gives an empty string.
                return _byId.TryGetValue(id ?? "", out q)
                    ? PayMoney.Decimal(q.Amount, q.Currency) + " " + q.Currency + " — " + q.Status : "";
            }
        }

        // --- the provider's notification, signed with an HMAC-SHA256 hex of the
        // body in the signature header; an invalid one is signed with a wrong secret

        public SimWebhook Notification(string id, bool validSignature)
        {
            var n = new SimWebhook();
            n.Body = JsonText.Write(JsonText.Obj().Set("event", "payment.updated").Set("id", id ?? ""));
            // The invalid variant signs with the secret plus a suffix, so VerifyWebhook rejects
            // it.
            n.Headers[SignatureHeader] = PaySign.HmacSha256Hex(validSignature ? WebhookSecret : WebhookSecret + "-forged", n.Body);
            return n;
        }

        public bool VerifyWebhook(System.Collections.Generic.IDictionary<string, string> headers, string body, out string id)
        {
            id = "";
            string sig = PaySign.Header(headers, SignatureHeader);
            // The signature is checked before the body is parsed. A missing header fails at once.
            if (sig.Length == 0 || !PaySign.SameText(sig, PaySign.HmacSha256Hex(WebhookSecret, body ?? ""))) return false;
            // A body that fails to parse, or carries no id, returns false with id left empty.
            try { id = JsonText.Str(JsonText.Parse(body), "id"); }
            catch (FormatException) { return false; }
            return id.Length > 0;
        }

        // --- persistence -----------------------------------------------------

        private void Save()
        {
            var reqs = new List<object>();
            foreach (string k in _order)
            {
                Req q = _byId[k];
                reqs.Add(JsonText.Obj().Set("id", q.Id).Set("key", q.Key).Set("status", q.Status)
                    .Set("ref", q.Ref).Set("currency", q.Currency).Set("expires", q.Expires).Set("paid_at", q.PaidAt)
                    .Set("amount", q.Amount).Set("paid", q.Paid).Set("refunded", q.Refunded)
                    .Set("looks", q.Looks).Set("closed_looks", q.ClosedLooks).Set("late", q.Late));
            }
            // Written in creation order, along with the counters, so ids and totals continue after
            // a reload.
            _store.Save(JsonText.Write(JsonText.Obj().Set("n", _n)
                .Set("created", Created).Set("payments", Payments).Set("reqs", reqs)));
        }

        private void Load()
        {
            object root;
            try { root = JsonText.Parse(_store.Load()); }
            catch (FormatException) { return; }
            if (root == null) return;

            _n = JsonText.Long(root, "n");
            Created = JsonText.Int(root, "created", 0);
            Payments = JsonText.Int(root, "payments", 0);
            foreach (object o in JsonText.Arr(root, "reqs"))
            {
                // A stored request with no status loads as pending.
                var q = new Req
                {
                    Id = JsonText.Str(o, "id"), Key = JsonText.Str(o, "key"), Status = JsonText.Str(o, "status", "pending"),
                    Ref = JsonText.Str(o, "ref"), Currency = JsonText.Str(o, "currency"),
                    Expires = JsonText.Str(o, "expires"), PaidAt = JsonText.Str(o, "paid_at"),
                    Amount = JsonText.Long(o, "amount"), Paid = JsonText.Long(o, "paid"), Refunded = JsonText.Long(o, "refunded"),
                    Looks = JsonText.Int(o, "looks", 0), ClosedLooks = JsonText.Int(o, "closed_looks", 0), Late = JsonText.Bool(o, "late")
                };
                // Requests with a blank id are skipped. When ids repeat, the first one read is
                // kept.
                if (q.Id.Length == 0 || _byId.ContainsKey(q.Id)) continue;
                _byId[q.Id] = q;
                _order.Add(q.Id);
            }
        }

        /// <summary>
        /// Looks counts every Get. ClosedLooks counts only the Gets made after the request closed.
        /// Late marks a rule-7 payment that arrived after closing.
        /// </summary>
        private sealed class Req
        {
            public string Id = "", Key = "", Status = "pending", Ref = "", Currency = "", Expires = "", PaidAt = "";
            public long   Amount, Paid, Refunded;
            public int    Looks, ClosedLooks;
            public bool   Late;
        }
    }

    public sealed class SimWebhook
    {
        /// <summary>
        /// The dictionary ignores case, so a header is found however its name is capitalised.
        /// </summary>
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";
    }
}
