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
    static readonly DateTimeOffset T0 = new DateTimeOffset(2026, 10, 5, 12, 0, 0, TimeSpan.FromHours(2));
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pay-" + Guid.NewGuid().ToString("N"));

    public PaymentTests() { Host.Reset(); Directory.CreateDirectory(_dir); }
    public void Dispose() { Host.Reset(); try { Directory.Delete(_dir, true); } catch (IOException) { } }

    // ---- PAY-01 --------------------------------------------------------------------------
    [Fact]
    public void Card_payment_is_approved_declined_or_unknown_and_recovered_after_a_restart()
    {
        var engine = new PaymentEngine(PaymentJournal.InFolder(_dir, null, null));
        var sim = new SimTerminal(new FileSimStore(Path.Combine(_dir, "terminal.json")));

        var ok = engine.Card(sim, PayMoney.Request("till#1:p1", 12.50m, "coffee"), "till#1", "{\"lines\":1}");
        Assert.Equal((AttemptState.Approved, 1250L, "EGP"), (ok.State, ok.Result.AmountMinor, ok.Result.Currency));
        engine.Commit("till#1:p1", "S-1");
        var again = engine.Card(sim, PayMoney.Request("till#1:p2", 12.50m, ""), "till#1", "");
        Assert.Equal((AttemptState.Blocked, "pay_msg_blocked_paid"), (again.State, again.MessageKey));

        var declined = engine.Card(sim, PayMoney.Request("till#2:p1", 12.01m, ""), "till#2", "");
        Assert.Equal((AttemptState.Declined, "pay_msg_declined", true), (declined.State, declined.MessageKey, declined.CartFree));
        var zero = engine.Card(sim, PayMoney.Request("till#3:p1", 0m, ""), "till#3", "");
        Assert.Equal((AttemptState.Refused, "pay_err_amount"), (zero.State, zero.MessageKey));

        // The line drops after the terminal took the money; the till is restarted from its files.
        sim.Enqueue(SimStep.Throw);
        var lost = engine.Card(sim, PayMoney.Request("till#4:p1", 30m, ""), "till#4", "");
        Assert.Equal(AttemptState.Unknown, lost.State);
        Assert.True(lost.MustResolve);
        var noStatus = engine.Card(sim, PayMoney.Request("till#5:p1", 20.06m, ""), "till#5", "");
        Assert.Equal(AttemptState.Unknown, noStatus.State);

        var engine2 = new PaymentEngine(PaymentJournal.InFolder(_dir, null, null));
        var sim2 = new SimTerminal(new FileSimStore(Path.Combine(_dir, "terminal.json")));
        var back = engine2.Recover(code => code == SimTerminal.DriverId ? sim2 : null, null);
        Assert.Equal(new[] { AttemptState.Approved, AttemptState.Unknown }, back.Select(a => a.State));
        Assert.Equal(3000, back[0].Result.AmountMinor);
        Assert.Equal(3, sim2.Charges);                                // 12.50, 30 and 20.06: recovered, not charged again
        Assert.Equal(AttemptState.AskCashier, engine2.ResolveWait(sim2, "till#5:p1", 1, null).State);
        var hand = engine2.Confirm("till#5:p1", true, "Mona");
        Assert.Equal((AttemptState.Approved, false), (hand.State, hand.Result.Verified));
        var gone = engine2.Abandon("till#4:p1", "sale not stored");
        Assert.Equal((AttemptState.Unmatched, JournalState.Unmatched), (gone.State, gone.Entry.State));

        // A currency of three decimals: 1.255 KWD is 1255 fils all the way through.
        Host.CountryProvider = () => new CountryPack { CurrencyCode = "KWD", MinorDigits = 3 };
        var kwd = engine2.Card(sim2, PayMoney.Request("till#6:p1", 1.255m, ""), "till#6", "");
        Assert.Equal((AttemptState.Approved, 1255L, "KWD"), (kwd.State, kwd.Result.AmountMinor, kwd.Result.Currency));
        Assert.Equal(1.255m, kwd.Record().Amount);
    }
}
