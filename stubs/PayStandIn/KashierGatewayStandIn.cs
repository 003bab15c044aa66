// Stand-in: NOT the Kashier terminal service. An in-process IKashierTerminalGateway for one terminal
// id that answers a probe, a sale, a refund, a void and a status lookup, in memory.
//   A sale whose amount ends in ...01 minor units is declined; any other sale is approved.
//   A refund above what is left of its sale, or a void of a touched or different amount, is declined.
//   DropNextAnswer: the next request is carried out, then the line drops (an exception).
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalteRio;

namespace SolsaTec.Stubs.Pay
{
    public sealed class KashierGatewayStandIn : IKashierTerminalGateway
    {
        public readonly string TerminalId;
        public TerminalState State = TerminalState.Ready;
        public bool DropNextAnswer;
        public readonly List<string> Cancelled = new List<string>();
        readonly Dictionary<string, PaymentResult> _byKey = new Dictionary<string, PaymentResult>(StringComparer.Ordinal);
        readonly Dictionary<string, long> _left = new Dictionary<string, long>(StringComparer.Ordinal);   // sale ref -> not yet reversed
        readonly HashSet<string> _touched = new HashSet<string>(StringComparer.Ordinal);
        int _n;

        public KashierGatewayStandIn(string terminalId) { TerminalId = terminalId; }

        public TerminalHealth Probe(string terminalId)
        {
            return new TerminalHealth { State = terminalId == TerminalId ? State : TerminalState.Unreachable, TerminalId = terminalId };
        }

        public PaymentResult SendOnce(string terminalId, PaymentRequest r)
        {
            lock (_byKey)
            {
                PaymentResult done;
                if (_byKey.TryGetValue(r.Key, out done)) return done;
                long left;
                bool ok = r.Kind == PaymentKind.Sale ? r.AmountMinor % 100 != 1
                    : _left.TryGetValue(r.OriginalRef, out left)
                      && (r.Kind == PaymentKind.Refund ? r.AmountMinor <= left : !_touched.Contains(r.OriginalRef) && r.AmountMinor == left);
                var res = PaymentResult.Of(ok ? PaymentOutcome.Approved : PaymentOutcome.Declined, KashierTerminal.ProviderCode, r.Key);
                res.TerminalId = terminalId;
                res.AmountMinor = r.AmountMinor;
                res.Currency = r.Currency;
                if (ok)
                {
                    _n++;
                    res.Ref = "KSH-" + _n.ToString("D6", CultureInfo.InvariantCulture);
                    res.AuthCode = (300000 + _n).ToString(CultureInfo.InvariantCulture);
                    res.Scheme = "MEEZA"; res.Last4 = "0017"; res.Rrn = "RRN" + _n.ToString("D9", CultureInfo.InvariantCulture);
                    res.At = Stamps.Iso(Host.Clock.NowOffset);
                    if (r.Kind == PaymentKind.Sale) _left[res.Ref] = r.AmountMinor;
                    else { _left[r.OriginalRef] -= r.AmountMinor; _touched.Add(r.OriginalRef); }
                }
                else res.MessageKey = "pay_msg_declined";
                _byKey[r.Key] = res;
                if (DropNextAnswer) { DropNextAnswer = false; throw new System.IO.IOException("stand-in: the line dropped after the terminal answered"); }
                return res;
            }
        }

        public PaymentResult Lookup(string terminalId, string key)
        {
            lock (_byKey)
            {
                PaymentResult done;
                if (_byKey.TryGetValue(key ?? "", out done)) return done;
                var none = PaymentResult.NotSent(KashierTerminal.ProviderCode, key, "pay_msg_not_found");
                none.TerminalId = terminalId;
                return none;
            }
        }

        public void Cancel(string terminalId, string key) { lock (_byKey) Cancelled.Add(key); }
    }
}
