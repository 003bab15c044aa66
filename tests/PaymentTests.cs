/*
 * Exercises the payment layer against in-process simulators and provider objects. PaymentEngine
 * drives card terminals and QR wallets while a PaymentJournal records each attempt, so a test can
 * build a second engine over the same files and check what it recovers. Other tests call the wire
 * mappers FawryMap and ZiinaMap directly, sending their requests through HttpTransport or straight
 * to the provider object and mapping the answers back. The rest check money conversion, keys,
 * masking, signatures, settings, tender lines and screen messages. Host is reset around every
 * test, and tests that need a country or clock set it after that reset.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using SolsaTec.Stubs.Pay;
using ZalteRio;
using Xunit;

namespace SolsaTec.Tests;

// PAY: card and QR payments. Every test here reads Host (clock, country), so the class runs alone.
[Collection("Host")]
public class PaymentTests : IDisposable
{
    /// <summary>
    /// Fixed instant with a two-hour offset, so the clock and journal stamps start from a known
    /// point when expiry and compaction are checked.
    /// </summary>
    static readonly DateTimeOffset T0 = new DateTimeOffset(2026, 10, 5, 12, 0, 0, TimeSpan.FromHours(2));
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder and its
    /// file-backed journal or simulator store never sees another test's data.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pay-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Host.Reset runs first, so settings, clock and country start from their defaults in every
    /// test.
    /// </summary>
    public PaymentTests() { Host.Reset(); Directory.CreateDirectory(_dir); }
    /// <summary>
    /// Resetting again keeps a changed clock or country from reaching later tests. A folder that
    /// cannot be deleted is left behind instead of failing the test.
    /// </summary>
    public void Dispose() { Host.Reset(); try { Directory.Delete(_dir, true); } catch (IOException) { } }

    [Fact]
    public void Card_payment_is_approved_declined_or_unknown_and_recovered_after_a_restart()
    {
        // InFolder backs the journal with a file in the test folder, which is what lets the
        // restart below read the same attempts back.
        var engine = new PaymentEngine(PaymentJournal.InFolder(_dir, null, null));
        // The terminal keeps its own state in terminal.json, so a second SimTerminal over that
        // file carries on with the same charge count.
        var sim = new SimTerminal(new FileSimStore(Path.Combine(_dir, "terminal.json")));

        // Key "till#1:p1" belongs to sale "till#1". PayMoney.Request takes no currency, and 12.50
        // under the default country is expected as 1250 minor units in EGP.
        var ok = engine.Card(sim, PayMoney.Request("till#1:p1", 12.50m, "coffee"), "till#1", "{\"lines\":1}");
        Assert.Equal((AttemptState.Approved, 1250L, "EGP"), (ok.State, ok.Result.AmountMinor, ok.Result.Currency));
        // Commit ties the approved attempt to stored sale S-1. After that, a new attempt on the
        // same sale key is expected to be blocked as already paid rather than charged again.
        engine.Commit("till#1:p1", "S-1");
        var again = engine.Card(sim, PayMoney.Request("till#1:p2", 12.50m, ""), "till#1", "");
        Assert.Equal((AttemptState.Blocked, "pay_msg_blocked_paid"), (again.State, again.MessageKey));

        // The test expects 12.01 to decline and leave the cart free to change.
        var declined = engine.Card(sim, PayMoney.Request("till#2:p1", 12.01m, ""), "till#2", "");
        Assert.Equal((AttemptState.Declined, "pay_msg_declined", true), (declined.State, declined.MessageKey, declined.CartFree));
        // A zero amount is refused with the amount error key, before anything is counted as a
        // terminal charge.
        var zero = engine.Card(sim, PayMoney.Request("till#3:p1", 0m, ""), "till#3", "");
        Assert.Equal((AttemptState.Refused, "pay_err_amount"), (zero.State, zero.MessageKey));

        // The line drops after the terminal took the money; the till is restarted from its files.
        sim.Enqueue(SimStep.Throw);
        // With Throw queued, the engine cannot tell whether the 30.00 was taken, so the attempt
        // stays Unknown and MustResolve is set.
        var lost = engine.Card(sim, PayMoney.Request("till#4:p1", 30m, ""), "till#4", "");
        Assert.Equal(AttemptState.Unknown, lost.State);
        Assert.True(lost.MustResolve);
        // 20.06 also leaves an Unknown attempt. Later it is the one the terminal has no status
        // for.
        var noStatus = engine.Card(sim, PayMoney.Request("till#5:p1", 20.06m, ""), "till#5", "");
        Assert.Equal(AttemptState.Unknown, noStatus.State);
        var wallet = new SimQr(new FileSimStore(Path.Combine(_dir, "wallet.json")));
        // The QR shown for till#7 stays pending in the journal and in wallet.json when this engine
        // is dropped.
        var shown = engine.QrStart(wallet, PayMoney.Request("till#7:p1", 8m, ""), "till#7", "");

        // New engine, terminal and wallet objects over the same three files act as the restarted
        // till.
        var engine2 = new PaymentEngine(PaymentJournal.InFolder(_dir, null, null));
        var sim2 = new SimTerminal(new FileSimStore(Path.Combine(_dir, "terminal.json")));
        var wallet2 = new SimQr(new FileSimStore(Path.Combine(_dir, "wallet.json")));
        Assert.True(wallet2.Pay(shown.Entry.QrId));                   // the customer paid while the till was down
        // Recover gets two lookups by driver code: only the simulator's code maps to sim2, and
        // every QR code maps to wallet2. The expected results are till#4 approved at 3000 minor
        // units (30.00), till#5 still unknown, and till#7 approved because its wallet was paid.
        var back = engine2.Recover(code => code == SimTerminal.DriverId ? sim2 : null, code => wallet2);
        Assert.Equal(new[] { AttemptState.Approved, AttemptState.Unknown, AttemptState.Approved }, back.Select(a => a.State));
        Assert.Equal(3000, back[0].Result.AmountMinor);
        Assert.Equal(3, sim2.Charges);                                // 12.50, 30 and 20.06: recovered, not charged again
        // With no status to read, the wait is expected to end by asking the cashier instead of
        // approving or declining.
        Assert.Equal(AttemptState.AskCashier, engine2.ResolveWait(sim2, "till#5:p1", 1, null).State);
        // The cashier's yes approves the attempt, but Verified stays false because no terminal
        // answer confirmed it.
        var hand = engine2.Confirm("till#5:p1", true, "Mona");
        Assert.Equal((AttemptState.Approved, false), (hand.State, hand.Result.Verified));
        // Abandon moves the recovered till#4 charge to Unmatched in both the attempt and its
        // journal entry: money taken with no stored sale behind it.
        var gone = engine2.Abandon("till#4:p1", "sale not stored");
        Assert.Equal((AttemptState.Unmatched, JournalState.Unmatched), (gone.State, gone.Entry.State));

        // A currency of three decimals: 1.255 KWD is 1255 fils all the way through.
        Host.CountryProvider = () => new CountryPack { CurrencyCode = "KWD", MinorDigits = 3 };
        // The request still names no currency, yet the result comes out in KWD, so currency and
        // minor digits follow Host.CountryProvider as changed just above.
        var kwd = engine2.Card(sim2, PayMoney.Request("till#6:p1", 1.255m, ""), "till#6", "");
        Assert.Equal((AttemptState.Approved, 1255L, "KWD"), (kwd.State, kwd.Result.AmountMinor, kwd.Result.Currency));
        Assert.Equal(1.255m, kwd.Record().Amount);
    }

    [Fact]
    public void Qr_payment_through_HttpQrDriver_is_paid_expires_and_is_refunded()
    {
        // Set writes into the reset MemorySettings. Country AE is expected to make amounts come
        // out in AED.
        Set("country", "AE");
        // FakeClock moves only when Now0 is assigned, so the expiry check below depends on the
        // test moving it.
        var clock = new FakeClock(T0);
        Host.Clock = clock;
        var http = new ProviderHttpStandIn { Token = "tok" };
        // QrDrivers.Add registers the HTTP-backed QR drivers over http, the in-process provider
        // object that keeps intents and their refunds.
        var drivers = QrDrivers.Add(new PaymentDrivers(), http);
        Assert.Null(drivers.Qr("ziina", new PayConfig("ziina", "b1", new Secrets())));   // no token: no driver
        var q = drivers.Qr("ziina", new PayConfig("ziina", "b1", new Secrets { ["pay_ziina_token"] = "tok" }));
        // An in-memory journal is enough here because nothing is restarted.
        var engine = new PaymentEngine(new PaymentJournal(new MemoryJournalStore()));

        var a = engine.QrStart(q, PayMoney.Request("till#7:p1", 45.50m, "lunch"), "till#7", "");
        Assert.Equal(AttemptState.Pending, a.State);
        Assert.StartsWith("standin://ziina/intent/", a.Entry.QrPayload);
        Assert.Equal(AttemptState.Pending, engine.QrPoll(q, "till#7:p1").State);
        // Pay marks the intent paid on the provider side, so the next poll reads it as approved:
        // 45.50 AED becomes 4550 minor units.
        http.Pay(a.Entry.QrId);
        var paid = engine.QrPoll(q, "till#7:p1");
        Assert.Equal((AttemptState.Approved, 4550L, "AED", "4242"), (paid.State, paid.Result.AmountMinor, paid.Result.Currency, paid.Result.Last4));

        // Refunds go against the paid result's Ref and the original key. 60.00 is more than the
        // 45.50 paid, so a decline is expected.
        var tooMuch = engine.QrRefund(q, PayMoney.Reversal("till#7:r1", PaymentKind.Refund, 60m, paid.Result.Ref, "till#7:p1", ""), "till#7");
        Assert.Equal(AttemptState.Declined, tooMuch.State);
        // 20.00 fits within 45.50 and is approved as 2000 minor units, which the provider's intent
        // record also shows as refunded.
        var back = engine.QrRefund(q, PayMoney.Reversal("till#7:r2", PaymentKind.Refund, 20m, paid.Result.Ref, "till#7:p1", ""), "till#7");
        Assert.Equal((AttemptState.Approved, 2000L), (back.State, back.Result.AmountMinor));
        Assert.Equal(2000, http.Intents[a.Entry.QrId].Refunded);

        // This request is built by hand with AmountMinor and TimeoutSec set directly, so the QR
        // lapses 60 seconds after T0.
        var lapse = engine.QrStart(q, new PaymentRequest { Key = "till#8:p1", AmountMinor = 1000, Currency = "AED", TimeoutSec = 60 }, "till#8", "");
        // The clock now stands one second past the timeout. The next poll reports Expired and
        // frees the cart.
        clock.Now0 = T0.AddSeconds(61);
        var expired = engine.QrPoll(q, "till#8:p1");
        Assert.Equal((AttemptState.Expired, "pay_msg_qr_expired", true), (expired.State, expired.MessageKey, expired.CartFree));
        Assert.True(http.Pay(lapse.Entry.QrId));                      // the customer pays after the till gave up
        // A payment that arrives after expiry is not approved. It becomes Unmatched with the
        // paid-late message, leaving money recorded with no sale.
        var late = engine.QrPoll(q, "till#8:p1");
        Assert.Equal((AttemptState.Unmatched, "pay_msg_paid_late"), (late.State, late.MessageKey));

        engine.QrStart(q, PayMoney.Request("till#9:p1", 5m, ""), "till#9", "");
        // Cancelling a pending QR is expected to end in Cancelled.
        Assert.Equal(AttemptState.Cancelled, engine.QrCancel(q, "till#9:p1").State);
    }

    [Fact]
    public void Fawry_wire_over_HttpTransport_charges_polls_refunds_and_checks_webhooks()
    {
        // The config below carries the same secure key as SecureKey. A config with a different key
        // gets no QR further down.
        var standIn = new ProviderHttpStandIn { SecureKey = "sk" };
        // HttpTransport is given StandInHandler as its message handler, so every request it sends
        // is answered in process.
        var http = new HttpTransport(new StandInHandler(standIn));
        // Set returns the config, which lets merchant_code chain onto construction.
        var c = new PayConfig("fawry", "", new Secrets { ["pay_fawry_secure_key"] = "sk" }).Set("merchant_code", "MC1");
        var map = new FawryMap();

        var r = PayMoney.Request("till#9:p1", 12.50m, "Koshary");
        // The create request targets the live host and carries the amount as a decimal, 12.50, not
        // as minor units.
        var create = map.Create(r, c);
        Assert.StartsWith(FawryMap.LiveHost, create.Url);
        Assert.Equal(12.50m, JsonText.Dec(JsonText.Parse(create.Body), "amount"));
        // Created maps the answer to a QR whose id is RefOf of the attempt key, 16 characters
        // long.
        var qr = map.Created(http.Send(create), r);
        Assert.Equal(FawryMap.RefOf("till#9:p1"), qr.Id);
        Assert.Equal(16, qr.Id.Length);
        Assert.StartsWith("standin-fawry-qr:", qr.Payload);

        // Each Poll builds a fresh Get and sends it, so two calls on one line are two round trips
        // against the same order.
        QrState Poll() => map.State(http.Send(map.Get(qr.Id, c)));
        Assert.Equal((QrStatus.Pending, "UNPAID"), (Poll().Status, Poll().RawStatus));
        // Pay settles the order on the provider side, and the next Poll maps it to Paid with 1250
        // minor units.
        standIn.Pay(qr.Id);
        var paid = Poll();
        Assert.Equal((QrStatus.Paid, 1250L), (paid.Status, paid.Result.AmountMinor));

        // Refund reverses the paid Ref for the given amount and maps the answer. 15.00 exceeds the
        // 12.50 paid and is declined; 5.00 comes back as 500 minor units with ref "R-" plus the
        // original.
        PaymentResult Refund(string key, decimal amount)
        {
            var rr = PayMoney.Reversal(key, PaymentKind.Refund, amount, paid.Result.Ref, "till#9:p1", "");
            return map.Refunded(http.Send(map.Refund(rr, c)), rr);
        }
        Assert.Equal(PaymentOutcome.Declined, Refund("till#9:r1", 15m).Outcome);
        var refunded = Refund("till#9:r2", 5m);
        Assert.Equal((PaymentOutcome.Approved, "R-" + paid.Result.Ref, 500L), (refunded.Outcome, refunded.Ref, refunded.AmountMinor));
        // After a partial refund the raw status reads PARTIAL_REFUNDED, and the mapper reports it
        // as Failed rather than Paid.
        Assert.Equal((QrStatus.Failed, "PARTIAL_REFUNDED"), (Poll().Status, Poll().RawStatus));

        // Request-to-pay to a mobile written in Arabic-Indic digits.
        var r2p = PayMoney.Request("till#10:p1", 30m, "");
        // The Arabic-Indic digits are expected to go out as ASCII digits in debitMobileWalletNo. A
        // request with a payer comes back with the R2p payload prefix instead of a QR.
        r2p.Payer = "٠١٠١٢٣٤٥٦٧٨";
        var sent = map.Create(r2p, c);
        Assert.Equal("01012345678", JsonText.Str(JsonText.Parse(sent.Body), "debitMobileWalletNo"));
        Assert.StartsWith(FawryMap.R2pPrefix, map.Created(http.Send(sent), r2p).Payload);

        var wrongKey = new PayConfig("fawry", "", new Secrets { ["pay_fawry_secure_key"] = "other" }).Set("merchant_code", "MC1");
        // With a secure key that does not match the provider's, Created is expected to give no QR
        // at all.
        Assert.Null(map.Created(http.Send(map.Create(PayMoney.Request("till#11:p1", 3m, ""), wrongKey)), PayMoney.Request("till#11:p1", 3m, "")));

        var hook = JsonText.Obj().Set("fawryRefNumber", paid.Result.Ref).Set("merchantRefNumber", qr.Id).Set("paymentAmount", 12.5m)
            .Set("orderAmount", 12.5m).Set("orderStatus", "PAID").Set("paymentMethod", "MWALLET").Set("paymentRefrenceNumber", "");
        // The signature is computed over the hook's fields with "sk" and stored in
        // messageSignature. VerifyWebhook hands back the merchant reference as id.
        hook.Set("messageSignature", FawryMap.NotificationSignature(hook, "sk"));
        Assert.True(map.VerifyWebhook(null, hook.ToString(), c, out var id));
        Assert.Equal(qr.Id, id);
        // Set changes hook in place, so an orderAmount of 1 written after signing no longer
        // matches and verification fails.
        Assert.False(map.VerifyWebhook(null, hook.Set("orderAmount", 1m).ToString(), c, out _));
    }

    [Fact]
    public void Ziina_wire_creates_an_intent_reads_its_status_refunds_and_checks_webhooks()
    {
        // Country AE gives AED, the currency this request uses.
        Set("country", "AE");
        var standIn = new ProviderHttpStandIn { Token = "tok" };
        // The "test" setting of "1" is expected to appear as test=true in the create body.
        var c = new PayConfig("ziina", "", new Secrets { ["pay_ziina_token"] = "tok", ["pay_ziina_webhook_secret"] = "whs" }).Set("test", "1");
        var map = new ZiinaMap();

        // The amount is given directly in minor units: 1999 is 19.99 AED. The note holds a card
        // number, and the message field must not carry it in clear.
        var r = new PaymentRequest { Key = "till#12:p1", AmountMinor = 1999, Currency = "AED", Note = "card 4111 1111 1111 1111", ReturnUrl = "https://shop.example/back" };
        var create = map.Create(r, c);
        var body = JsonText.Parse(create.Body);
        Assert.Equal((1999L, true, "https://shop.example/back"), (JsonText.Long(body, "amount"), JsonText.Bool(body, "test"), JsonText.Str(body, "cancel_url")));
        Assert.DoesNotContain("4111 1111 1111 1111", JsonText.Str(body, "message"));
        Assert.Equal("Bearer tok", create.Headers["Authorization"]);
        // Here the provider object's Send is called directly, without HttpTransport.
        var qr = map.Created(standIn.Send(create), r);
        Assert.Equal(QrStatus.Pending, map.State(standIn.Send(map.Get(qr.Id, c))).Status);
        standIn.Pay(qr.Id);
        var paid = map.State(standIn.Send(map.Get(qr.Id, c)));
        // A paid intent is expected to map its scheme to VISA and to use the intent id as Ref.
        Assert.Equal((QrStatus.Paid, 1999L, "VISA", qr.Id), (paid.Status, paid.Result.AmountMinor, paid.Result.Scheme, paid.Result.Ref));
        // An unknown id maps to Failed with raw status not_found.
        Assert.Equal((QrStatus.Failed, "not_found"), (map.State(standIn.Send(map.Get("nope", c))).Status, map.State(standIn.Send(map.Get("nope", c))).RawStatus));

        // The refund body's id must equal KeyUuid of the refund key, so the same key always yields
        // the same id.
        PaymentResult Refund(string key, long minor)
        {
            var rr = new PaymentRequest { Key = key, Kind = PaymentKind.Refund, AmountMinor = minor, Currency = "AED", OriginalRef = qr.Id };
            var req = map.Refund(rr, c);
            Assert.Equal(ZiinaMap.KeyUuid(key), JsonText.Str(JsonText.Parse(req.Body), "id"));
            return map.Refunded(standIn.Send(req), rr);
        }
        // 2500 is more than the 1999 paid, so the provider answers HTTP 422 and the refund is
        // declined. The tuple calls Refund twice with the same key.
        Assert.Equal((PaymentOutcome.Declined, "http 422"), (Refund("till#12:r1", 2500).Outcome, Refund("till#12:r1", 2500).RawStatus));
        // r2 and r3 take 999 each, 1998 in total, which still fits within 1999, so both are
        // approved.
        Assert.Equal((PaymentOutcome.Approved, 999L), (Refund("till#12:r2", 999).Outcome, Refund("till#12:r3", 999).AmountMinor));
        // KeyUuid is expected to have version digit 5 and a variant digit from 8 to b in the
        // standard positions.
        Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-5[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", ZiinaMap.KeyUuid("till#12:r2"));

        var noToken = new PayConfig("ziina", "", new Secrets());
        Assert.Null(map.Created(standIn.Send(map.Create(r, noToken)), r));   // 401 from the provider

        // The webhook is signed as the exact body text: HmacSha256Hex with the webhook secret goes
        // in x-hmac-signature.
        var hook = "{\"event\":\"payment_intent.status.updated\",\"data\":{\"id\":\"" + qr.Id + "\"}}";
        var headers = new Dictionary<string, string> { ["x-hmac-signature"] = PaySign.HmacSha256Hex("whs", hook) };
        Assert.True(map.VerifyWebhook(headers, hook, c, out var id));
        Assert.Equal(qr.Id, id);
        // Changing any text after signing, here "status" to "state", breaks the match.
        Assert.False(map.VerifyWebhook(headers, hook.Replace("status", "state"), c, out _));
    }

    [Fact]
    public void Kashier_terminal_sells_refunds_voids_and_answers_status_through_the_journal()
    {
        // The engine and the terminal share one journal. KashierTerminal is given it so its sales
        // run as journaled attempts.
        var journal = new PaymentJournal(new MemoryJournalStore());
        var engine = new PaymentEngine(journal);
        var gw = new KashierGatewayStandIn("T-1");
        // TerminalCaps enables refund, void, status lookup by key and cancel for this terminal.
        var t = new KashierTerminal(journal, "T-1", gw, new TerminalCaps { Refund = true, Void = true, StatusByKey = true, Cancel = true });

        // 150.00 is approved with the gateway's first ref, terminal id T-1 and Verified set.
        var sale = engine.Card(t, PayMoney.Request("till#20:p1", 150m, ""), "till#20", "");
        Assert.Equal((AttemptState.Approved, "KSH-000001", "T-1", true), (sale.State, sale.Result.Ref, sale.Result.TerminalId, sale.Result.Verified));
        Assert.Equal(AttemptState.Declined, engine.Card(t, PayMoney.Request("till#21:p1", 20.01m, ""), "till#21", "").State);

        // Back reverses the 150.00 sale through its gateway ref and original key under sale
        // till#20.
        PaymentAttempt Back(string key, PaymentKind kind, decimal amount) =>
            engine.Card(t, PayMoney.Reversal(key, kind, amount, sale.Result.Ref, "till#20:p1", ""), "till#20", "");
        Assert.Equal(AttemptState.Declined, Back("till#20:r1", PaymentKind.Refund, 200m).State);   // more than was paid
        var refund = Back("till#20:r2", PaymentKind.Refund, 50m);
        // An approved refund records as a negative amount, -50.
        Assert.Equal((AttemptState.Approved, -50m), (refund.State, refund.Record().Amount));
        Assert.Equal(AttemptState.Declined, Back("till#20:v1", PaymentKind.Void, 100m).State);      // a refunded sale is not voided

        // DropNextAnswer loses the gateway's reply to the next sale, so the engine sees Unknown.
        // Resolve then asks by key and finds it approved at 7000 minor units.
        gw.DropNextAnswer = true;
        Assert.Equal(AttemptState.Unknown, engine.Card(t, PayMoney.Request("till#22:p1", 70m, ""), "till#22", "").State);
        var found = engine.Resolve(t, "till#22:p1");
        Assert.Equal((AttemptState.Approved, 7000L), (found.State, found.Result.AmountMinor));

        Assert.Equal("journal_required", t.Sale(PayMoney.Request("till#23:p1", 5m, "")).RawStatus);   // never sent outside the journal
        // Built with only a journal and an id, this terminal is expected to report not configured
        // for a sale and to have no refund for a reversal.
        var bare = new KashierTerminal(journal, "T-1");
        var none = engine.Card(bare, PayMoney.Request("till#24:p1", 5m, ""), "till#24", "");
        Assert.Equal((AttemptState.NotSent, "pay_msg_not_configured"), (none.State, none.MessageKey));
        Assert.Equal("pay_err_no_refund", engine.Card(bare, PayMoney.Reversal("till#20:r9", PaymentKind.Refund, 1m, "x", "y", ""), "till#20", "").MessageKey);
    }

    [Fact]
    public void Simulators_follow_their_script_keep_state_on_file_and_serve_through_WithSimulator()
    {
        string tFile = Path.Combine(_dir, "t.json"), qFile = Path.Combine(_dir, "q.json");
        // WithSimulator serves one SimTerminal and one SimQr, each kept in its own file.
        var drivers = PaymentDrivers.WithSimulator(new FileSimStore(tFile), new FileSimStore(qFile));
        var t = (SimTerminal)drivers.Terminal("Simulator", null);
        // Lookup ignores case and returns the same instance, so the scripts and counters set on t
        // are the ones the simulator keeps.
        Assert.Same(t, drivers.Terminal("simulator", null));

        // Script steps are used in order. A Timeout with StatusPolls 1 answers the sale Unknown;
        // the first status read then says in progress and the second approves.
        t.Script.Enqueue(new SimScript { Step = SimStep.Timeout, StatusPolls = 1 });
        Assert.Equal(PaymentOutcome.Unknown, t.Sale(PayMoney.Request("k1", 10m, "")).Outcome);
        Assert.Equal("in progress", t.Status("k1").RawStatus);
        Assert.Equal(PaymentOutcome.Approved, t.Status("k1").Outcome);
        // ApprovePartial approves less than was asked: 9.99 is expected back as 499 minor units.
        t.Enqueue(SimStep.ApprovePartial);
        Assert.Equal(499, t.Sale(PayMoney.Request("k2", 9.99m, "")).AmountMinor);
        // With no step queued, 12.03 is expected to be answered busy.
        Assert.Equal("pay_msg_busy", t.Sale(PayMoney.Request("k3", 12.03m, "")).MessageKey);
        // BusyProbes = 1 makes one Probe report Busy before the next returns Ready.
        t.BusyProbes = 1;
        Assert.Equal((TerminalState.Busy, TerminalState.Ready), (t.Probe().State, t.Probe().State));
        // Against k1's 10.00: 11.00 exceeds it and is declined, 4.00 is approved, and a void of
        // the full 10.00 is declined once part has been refunded.
        Assert.Equal(PaymentOutcome.Declined, t.Refund(PayMoney.Reversal("k1r", PaymentKind.Refund, 11m, "", "k1", "")).Outcome);
        Assert.Equal(PaymentOutcome.Approved, t.Refund(PayMoney.Reversal("k1r2", PaymentKind.Refund, 4m, "", "k1", "")).Outcome);
        Assert.Equal(PaymentOutcome.Declined, t.Void(PayMoney.Reversal("k1v", PaymentKind.Void, 10m, "", "k1", "")).Outcome);
        t.Enqueue(SimStep.Timeout);                                   // the last 6.00 goes back, the answer comes late
        // 4.00 plus 6.00 has used the whole 10.00 even though the last answer was Unknown, so
        // another 1.00 is declined.
        Assert.Equal(PaymentOutcome.Unknown, t.Refund(PayMoney.Reversal("k1r3", PaymentKind.Refund, 6m, "", "k1", "")).Outcome);
        Assert.Equal(PaymentOutcome.Declined, t.Refund(PayMoney.Reversal("k1r4", PaymentKind.Refund, 1m, "", "k1", "")).Outcome);
        // Reloaded from t.json, the simulator still counts two charges (k1 and k2; k3 was busy)
        // and answers k2's status with the partial 499.
        var reloaded = new SimTerminal(new FileSimStore(tFile));
        Assert.Equal((2, PaymentOutcome.Approved, 499L), (reloaded.Charges, reloaded.Status("k2").Outcome, reloaded.Status("k2").AmountMinor));

        // The QR wallet by amount: ...08 pays one piaster short, which the engine keeps apart.
        var q = (SimQr)drivers.Qr("simulator", null);
        // With AutoByAmount the amount decides the wallet's behavior. The first poll stays pending
        // and the second reports 1007 minor units against the 1008 asked.
        q.AutoByAmount = true;
        var engine = new PaymentEngine(new PaymentJournal(new MemoryJournalStore()));
        engine.QrStart(q, PayMoney.Request("till#30:p1", 10.08m, ""), "till#30", "");
        Assert.Equal(AttemptState.Pending, engine.QrPoll(q, "till#30:p1").State);
        var shortPaid = engine.QrPoll(q, "till#30:p1");
        Assert.Equal((AttemptState.Unmatched, "pay_msg_amount_mismatch", 1007L), (shortPaid.State, shortPaid.MessageKey, shortPaid.Result.AmountMinor));
        // RefundUnmatched sends back the 1007 that arrived, not the 1008 asked, and moves the
        // original journal entry to Refunded.
        var giveBack = engine.RefundUnmatched(null, q, "till#30:p1", "till#30:r1", "Mona");   // what arrived goes back
        Assert.Equal((AttemptState.Approved, 1007L, JournalState.Refunded), (giveBack.State, giveBack.Entry.AmountMinor, engine.Journal.Find("till#30:p1").State));
        var a = engine.QrStart(q, PayMoney.Request("till#31:p1", 10m, ""), "till#31", "");
        // Notification(id, true) builds a signed hook. Headers from Notification(id, false) do not
        // verify the same body.
        var hook = q.Notification(a.Entry.QrId, true);
        Assert.True(q.VerifyWebhook(hook.Headers, hook.Body, out var id));
        Assert.False(q.VerifyWebhook(q.Notification(id, false).Headers, hook.Body, out _));
        Assert.True(q.Pay(id));
        // QrNotify looks the payment up by QR id once the customer has paid and is expected to
        // approve it.
        Assert.Equal(AttemptState.Approved, engine.QrNotify(q, id).State);
        // A fresh SimQr over q.json sees both payments, the short one and this one.
        Assert.Equal(2, new SimQr(new FileSimStore(qFile)).Payments);
    }

    [Fact]
    public void Journal_file_keeps_the_last_line_per_key_skips_a_torn_line_and_compacts()
    {
        var j = PaymentJournal.InFolder(_dir, null, null);
        var e = new PaymentJournalEntry { Key = "till#40:p1", SaleKey = "till#40", AmountMinor = 1000, Currency = "EGP", Updated = Stamps.Iso(T0) };
        // Begin adds a new key and returns true. A second Begin with the same key returns false.
        Assert.True(j.Begin(e));
        Assert.False(j.Begin(e));
        e.State = JournalState.Closed;
        // Save adds the closed state for the key. On reload only the last line for each key
        // counts.
        j.Save(e);
        j.Begin(new PaymentJournalEntry { Key = "till#41:p1", State = JournalState.Approved, Updated = Stamps.Iso(T0) });
        // Save of a key that was never begun throws instead of adding an entry.
        Assert.Throws<InvalidOperationException>(() => j.Save(new PaymentJournalEntry { Key = "never" }));
        var file = Path.Combine(_dir, FileJournalStore.FileName);
        // A line cut off partway through is added to the file. The reload skips it and counts it
        // in Skipped.
        File.AppendAllText(file, "{\"key\":\"till#4");

        var j2 = PaymentJournal.InFolder(_dir, null, null);
        Assert.Equal(JournalState.Closed, j2.Find("till#40:p1").State);
        // All gives each key once, in the order asserted, even though till#40:p1 has two lines.
        Assert.Equal(new[] { "till#40:p1", "till#41:p1" }, j2.All().Select(x => x.Key));
        Assert.Equal(1, j2.Skipped);
        // Compact takes a cutoff later than every Updated stamp here, returns how many entries it
        // removed and rewrites the file. One line remains, and a fresh journal no longer finds
        // till#40:p1.
        Assert.Equal(1, j2.Compact(T0.AddDays(1)));                      // the closed one goes, the approved one stays
        Assert.Single(File.ReadAllLines(file));
        Assert.Null(PaymentJournal.InFolder(_dir, null, null).Find("till#40:p1"));
    }

    [Fact]
    public void Amounts_keys_masks_and_signatures()
    {
        // KWD has three minor digits, so 12.345 becomes 12345. EGP has two, so 1234.5 rounds to
        // 1235. JPY has none, so 500 stays 500.
        Assert.Equal((12345L, 1235L, 500L), (PayMoney.ToMinor(12.345m, "KWD"), PayMoney.ToMinor(12.345m, "EGP"), PayMoney.ToMinor(500m, "JPY")));
        Assert.Equal(("12.50", "12.345", "500"), (PayMoney.Decimal(1250, "EGP"), PayMoney.Decimal(12345, "KWD"), PayMoney.Decimal(500, "JPY")));
        // Check returns empty text for a valid request and one of the error keys otherwise.
        Assert.Equal("", PayMoney.Check(PayMoney.Request("a:p1", 1m, "")));
        Assert.Equal(PayMoney.ErrAmount, PayMoney.Check(PayMoney.Request("a:p1", 0m, "")));
        // USD is not accepted under the default country.
        Assert.Equal(PayMoney.ErrCurrency, PayMoney.Check(new PaymentRequest { Key = "a:p1", AmountMinor = 100, Currency = "USD" }));
        // A refund with neither original ref nor original key fails with ErrOriginal.
        Assert.Equal(PayMoney.ErrOriginal, PayMoney.Check(PayMoney.Reversal("a:r1", PaymentKind.Refund, 1m, "", "", "")));
        Assert.Equal(PayMoney.ErrKey, PayMoney.Check(PayMoney.Request(" ", 1m, "")));
        // Reversal is expected to force kind Refund and a positive minor amount: -5 given with
        // kind Sale becomes 500 with kind Refund.
        var rev = PayMoney.Reversal("a:v1", PaymentKind.Sale, -5m, "R1", "", "");
        Assert.Equal((PaymentKind.Refund, 500L), (rev.Kind, rev.AmountMinor));

        // Attempt keys join the sale key, a kind letter and a counter: till#42 with Refund and 3
        // gives till#42:r3.
        Assert.Equal("till#42:r3", PaymentKeys.Attempt(PaymentKeys.Sale("till", 42), PaymentKind.Refund, 3));
        // An unrecognised suffix such as :x1 is not removed, so SaleOf returns the whole key.
        Assert.Equal(("till#42", "till#42:x1"), (PaymentKeys.SaleOf("till#42:r3"), PaymentKeys.SaleOf("till#42:x1")));
        // "a#b#7" gives device "a#b" and sequence 7, so the split is at the last '#'. A sequence
        // of 0 is rejected.
        Assert.True(Idempotency.TryParse("a#b#7", out var dev, out var seq));
        Assert.Equal(("a#b", 7L), (dev, seq));
        Assert.False(Idempotency.TryParse("a#0", out _, out _));

        // Masking is expected to hide the card number except its last four digits and to replace
        // the CVV digits with stars.
        var masked = CardMask.Text("paid 4111 1111 1111 1111 cvv 123", 80);
        Assert.DoesNotContain("4111 1111 1111 1111", masked);
        Assert.EndsWith("1111 cvv ***", masked);
        var res = PaymentResult.Of(PaymentOutcome.Approved, "sim", "k");
        res.Ref = "ref 4111111111111111";
        // A Ref holding a card number comes back through ToJson and FromJson with Masked set.
        Assert.True(PaymentResult.FromJson(JsonText.Parse(res.ToJson().ToString())).Masked);

        // Fixed digests that the helpers must reproduce exactly, as lowercase hex.
        Assert.Equal("f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8", PaySign.HmacSha256Hex("key", "The quick brown fox jumps over the lazy dog"));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", PaySign.Sha256Hex("abc"));
        // SameText trims and ignores case, but two empty texts do not match.
        Assert.True(PaySign.SameText(" ABC ", "abc"));
        Assert.False(PaySign.SameText("", ""));
    }

    [Fact]
    public void Provider_setup_reads_pay_settings_and_names_what_is_missing()
    {
        // Tenant and branch settings. Where both hold a key, the branch value is expected to win.
        var tenant = new MemorySettings();
        var branch = new MemorySettings();
        tenant.Set("pay_card_driver", "Simulator"); tenant.Set("pay_qr_mode", "live"); tenant.Set("pay_qr_provider", "fawry");
        tenant.Set("pay_qr_expiry_min", "45"); branch.Set("pay_qr_print_ref", "no");
        var s = PaySetup.Read(tenant, branch);
        // The driver name is lowercased, "live" with fawry turns live QR on, and a print-ref of
        // "no" reads as false.
        Assert.Equal(("simulator", true, 1800, false), (s.CardDriver, s.QrIsLive, s.QrExpirySec, s.QrPrintRef));
        // An unrecognised driver name set on the branch is expected to fall back to manual.
        branch.Set("pay_qr_provider", "static-qr"); branch.Set("pay_card_driver", "nobody");
        s = PaySetup.Read(tenant, branch);
        Assert.Equal(("manual", "off"), (s.CardDriver, s.QrMode));        // live needs a real provider

        // The branch merchant code, trimmed of its spaces, wins over the tenant's.
        tenant.Set("pay_fawry_merchant_code", "MC1"); branch.Set("pay_fawry_merchant_code", " MC2 ");
        var c = PayConfig.Read("fawry", tenant, branch, "b2", new Secrets());
        Assert.Equal("MC2", c.Get("merchant_code", ""));
        // Missing lists the secret names that could not be found for branch b2.
        Assert.Equal(new[] { "secure_key" }, c.Missing());
        // For a non-empty branch, Secrets.Get looks only at "b2/…", so the branch value "mine" is
        // taken over the global one.
        c = PayConfig.Read("fawry", tenant, branch, "b2", new Secrets { ["pay_fawry_secure_key"] = "all", ["b2/pay_fawry_secure_key"] = "mine" });
        Assert.Equal(("mine", true), (c.Secret("secure_key"), c.Complete));
        // ToString lists the settings and stars out the secret.
        Assert.Equal("fawry(merchant_code=MC2, secure_key=***)", c.ToString());

        // After Reset, Host.Country is the default country, whose default QR provider is fawry.
        var eg = Host.Country;
        Assert.Equal(new[] { "static-qr", "fawry", "geidea" }, PaymentProviders.QrFor(eg, false).Select(p => p.Code));
        Assert.Equal(new[] { "manual", "simulator" }, PaymentProviders.TerminalFor(eg, true).Select(p => p.Code));
        Assert.Equal("fawry", PaymentProviders.DefaultQr(eg));
        Assert.Equal(("shop", "business", LicenseTier.Advanced), (PayFeatures.LowestPlan(PayFeatures.Terminal), PayFeatures.LowestPlan(PayFeatures.Kiosk), PayFeatures.DesktopTier(PayFeatures.Kiosk)));
    }

    // Fault: the Kashier terminal had no provider entry, so choosing it gave a manual card driver.
    [Fact]
    public void Kashier_pos_is_kept_as_the_card_driver()
    {
        var tenant = new MemorySettings();
        // Choosing KashierTerminal.ProviderCode as the card driver is expected to survive
        // PaySetup.Read as kashier-pos instead of falling back.
        tenant.Set("pay_card_driver", KashierTerminal.ProviderCode);
        Assert.Equal("kashier-pos", PaySetup.Read(tenant, null).CardDriver);
    }

    // Fault: PayConfig.Read loaded only merchant_code and staging, so FawryMap never saw the shop's
    // name, contact or webhook settings.
    [Fact]
    public void Fawry_charge_carries_the_shop_name_contact_and_webhook_from_settings()
    {
        var tenant = new MemorySettings();
        // Shop name, contact and webhook URL set only on the tenant are expected to reach the
        // create body as customerName, customerEmail and orderWebHookUrl, with no branch and null
        // secrets.
        tenant.Set("pay_fawry_merchant_code", "MC1"); tenant.Set("pay_fawry_shop_name", "Koshary Eltahrir");
        tenant.Set("pay_fawry_contact_email", "shop@example.com"); tenant.Set("pay_fawry_webhook_url", "https://shop.example/hook");
        var body = JsonText.Parse(new FawryMap().Create(PayMoney.Request("till#50:p1", 10m, ""), PayConfig.Read("fawry", tenant, null, "", null)).Body);
        Assert.Equal(("Koshary Eltahrir", "shop@example.com", "https://shop.example/hook"),
            (JsonText.Str(body, "customerName"), JsonText.Str(body, "customerEmail"), JsonText.Str(body, "orderWebHookUrl")));
    }

    [Fact]
    public void Tender_lines_round_trip_split_check_plan_a_reversal_and_print()
    {
        var card = PaymentResult.Of(PaymentOutcome.Approved, "simulator", "till#60:p1");
        card.Ref = "SIM-000009"; card.AuthCode = "100009"; card.Scheme = "visa"; card.Last4 = "4242"; card.TerminalId = "SIM00001";
        var wallet = PaymentResult.Of(PaymentOutcome.Approved, "fawry", "till#60:p2");
        wallet.Ref = "900000001";
        // A split sale of 20 cash and 80 card, where the 80 is made up of the three lines below:
        // 50, 20 and 10.
        var sale = new Sale { Tender = "SPLIT", PaidCash = 20m, PaidCard = 80m };
        sale.Pay.Add(SalePayment.From(card, false, 50m));
        sale.Pay.Add(SalePayment.From(wallet, true, 20m));
        // ByHand records a manual card with its last four digits and auth code. It reads back as
        // not verified.
        sale.Pay.Add(SalePayment.ByHand(10m, "1234", "A1"));

        // The lines are packed into one column without tabs. Reading them back restores each
        // line's Via, uppercases the scheme and keeps Verified.
        var col = SalePayments.ToColumn(sale);
        Assert.DoesNotContain("\t", col);
        var back = SalePayments.FromColumn(col);
        Assert.Equal(new[] { "terminal:simulator", "qr:fawry", "manual" }, back.Select(p => p.Via));
        Assert.Equal((50m, "VISA", true, false), (back[0].Amount, back[0].Scheme, back[0].Verified, back[2].Verified));
        // A broken column gives an empty list rather than an exception.
        Assert.Empty(SalePayments.FromColumn("[{broken"));
        var split = SalePayments.Split(sale);
        Assert.Equal((50m, 20m, 10m), (split.Terminal, split.Qr, split.Manual));
        // 50 + 20 + 10 = 80 equals PaidCard, so Check passes. A further 5 makes 85 and fails with
        // ErrTooMuch.
        Assert.Equal("", SalePayments.Check(sale));
        sale.Pay.Add(SalePayment.ByHand(5m, "", ""));
        Assert.Equal(SalePayments.ErrTooMuch, SalePayments.Check(sale));

        // Reversing 50, the whole verified card line, plans a Void through the simulator with the
        // original ref and key. A partial 30 plans a Refund instead.
        var v = ReversalPlan.For(sale, 50m, true, true, true);
        Assert.Equal((PaymentKind.Void, true, "simulator", "SIM-000009", "till#60:p1"), (v.Kind, v.ThroughDriver, v.Driver, v.OriginalRef, v.OriginalKey));
        Assert.Equal((PaymentKind.Refund, true), (ReversalPlan.For(sale, 30m, true, true, true).Kind, ReversalPlan.For(sale, 30m, true, true, true).ThroughDriver));
        Assert.False(ReversalPlan.For(sale, 60m, false, true, true).ThroughDriver);   // more than the verified line: cash back
        // A reversal line carries a negative amount, -30.
        Assert.Equal(-30m, SalePayments.Reversal(card, false, 30m).Amount);

        // KeyWords returns each key unchanged, so rows show raw keys. The card line gives number,
        // auth, terminal id and ref; the QR line gives provider and ref; the manual line gives
        // masked last four and auth.
        var rows = PaymentLines.Rows(sale, new KeyWords(), true);
        Assert.Equal(new[] { "pay_card_no=VISA **** 4242", "pay_auth=100009", "pay_tid=SIM00001", "pay_ref=SIM-000009", "pay_by_qr=fawry", "pay_ref=900000001", "pay_card_no=**** 1234", "pay_auth=A1" },
            rows.Select(r => r.Key + "=" + r.Value));
        // Normalize trims and lowercases, and an unrecognised tender such as cash becomes manual.
        Assert.Equal(("terminal:az", "manual"), (PayVia.Normalize(" Terminal:AZ "), PayVia.Normalize("cash")));
    }

    [Fact]
    public void Payment_screen_messages_follow_the_attempt()
    {
        var engine = new PaymentEngine(new PaymentJournal(new MemoryJournalStore()));
        var q = new SimQr();
        var pending = engine.QrStart(q, PayMoney.Request("till#70:p1", 25m, ""), "till#70", "");
        // Attempt gives the full screen state: state name, QR payload, cart_free and must_resolve.
        var o = JsonText.Parse(PayWire.Attempt(pending).ToString());
        Assert.Equal(("pending", "sim://pay/SIMQR000001", false, false), (JsonText.Str(o, "state"), JsonText.Str(JsonText.Obj(o, "qr"), "payload"), JsonText.Bool(o, "cart_free"), JsonText.Bool(o, "must_resolve")));
        // SocketMessage carries only type, state, key and sale, in that exact text order.
        Assert.Equal("{\"type\":\"pay\",\"state\":\"pending\",\"key\":\"till#70:p1\",\"sale\":\"till#70\"}", PayWire.SocketMessage(pending).ToString());

        var t = new SimTerminal();
        // UnknownNoStatus leaves the sale Unknown with no status on the terminal, so Resolve still
        // reports unknown with must_resolve true.
        t.Enqueue(SimStep.UnknownNoStatus);
        engine.Card(t, PayMoney.Request("till#71:p1", 12.50m, ""), "till#71", "");
        var asked = PayWire.Attempt(engine.Resolve(t, "till#71:p1"));
        Assert.Equal(("unknown", true), (JsonText.Str(asked, "state"), JsonText.Bool(asked, "must_resolve")));
        // A cashier's confirmation records 12.50, not verified, with a note naming who approved
        // it.
        var hand = engine.Confirm("till#71:p1", true, "Mona").Record();
        Assert.Equal((1250m / 100, false, "answer lost: approved by Mona"), (hand.Amount, hand.Verified, hand.Note));
        // Refunding 5.00 of the confirmed sale goes through the terminal and comes back verified
        // at -500 minor units.
        var refund = engine.Card(t, PayMoney.Reversal("till#71:r1", PaymentKind.Refund, 5m, "", "till#71:p1", ""), "till#71", "");
        var pay = JsonText.Obj(JsonText.Parse(PayWire.Attempt(refund).ToString()), "pay");
        Assert.Equal(("approved", -500L, true), (JsonText.Str(PayWire.Attempt(refund), "state"), JsonText.Long(pay, "amount"), JsonText.Bool(pay, "verified")));
        // An empty key is refused, and StateName turns that state into "refused".
        Assert.Equal("refused", PayWire.StateName(engine.Card(t, PayMoney.Request("", 1m, ""), "", "").State));
    }

    // ---- helpers -------------------------------------------------------------------------
    sealed class KeyWords : IReceiptWords { public string Word(string key) => key; }

    /// <summary>
    /// Casts Host.Settings to MemorySettings, which is what the tests get after Host.Reset. Any
    /// other settings type would throw here.
    /// </summary>
    static void Set(string key, string value) { ((MemorySettings)Host.Settings).Set(key, value); }

    /// <summary>
    /// Clock frozen at Now0. Now converts to the machine's local time, UtcNow to UTC, and Today
    /// takes the date in Now0's own offset.
    /// </summary>
    sealed class FakeClock : IClock
    {
        public DateTimeOffset Now0;
        public FakeClock(DateTimeOffset t) { Now0 = t; }
        public DateTime Now => Now0.LocalDateTime;
        public DateTime UtcNow => Now0.UtcDateTime;
        public DateTime Today => Now0.Date;
        public DateTimeOffset NowOffset => Now0;
    }

    sealed class Secrets : Dictionary<string, string>, IPaymentSecrets
    {
        /// <summary>
        /// With an empty branch the plain name is tried first. Otherwise only "branch/name" is
        /// looked up, and a miss gives "". With an empty branch and no plain entry, it also tries
        /// "/name".
        /// </summary>
        public new string Get(string name, string branch) => branch.Length == 0 && TryGetValue(name, out var v) ? v
            : TryGetValue(branch + "/" + name, out var b) ? b : "";
    }

    // Lets HttpTransport run its real exchange while the answer comes from the stand-in, in process.
    sealed class StandInHandler : HttpMessageHandler
    {
        readonly IProviderHttp _to;
        public StandInHandler(IProviderHttp to) { _to = to; }
        /// <summary>
        /// Copies method, URL, body and the request headers, joining repeated values with commas.
        /// Content headers are not copied. The answer's status is cast straight to HttpStatusCode,
        /// and its body is always labelled UTF-8 application/json.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage m, CancellationToken ct)
        {
            var q = new ProviderRequest { Method = m.Method.Method, Url = m.RequestUri.ToString(), Body = m.Content == null ? "" : await m.Content.ReadAsStringAsync(ct) };
            foreach (var h in m.Headers) q.Headers[h.Key] = string.Join(",", h.Value);
            var a = _to.Send(q);
            return new HttpResponseMessage((HttpStatusCode)a.Status) { Content = new StringContent(a.Body, Encoding.UTF8, "application/json") };
        }
    }
}
