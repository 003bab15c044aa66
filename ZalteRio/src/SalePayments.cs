using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // One tender line of a sale.
    public sealed class SalePayment
    {
        // What the payment is FOR. Cards are the only tender a terminal or a QR belongs to, but the
        // part is kept so that a hand-entered amount that isn't plastic -- a Talabat coupon, say --
        // can ride on the same line shape later without changing the record's on-disk contract.
        public const string PartCard = "card";

        /// <summary>
        /// The backing fields are written only through their setters, so every stored value has
        /// already passed PayVia or CardMask; Copy() and FromJson rely on that.
        /// </summary>
        string _via = "manual";                // normalised by the Via setter
        public string Part = PartCard;
        public decimal Amount;
        string _ref = "";                      // a terminal's reference
        string _auth = "";
        string _scheme = "";
        string _last4 = "";
        string _terminal = "";
        string _rrn = "";
        public bool Verified;                  // the driver's authenticated answer
        /// <summary>
        /// The same key is kept on the reversal plan as OriginalKey, so a line with a key but no
        /// Ref can still be reversed through a driver.
        /// </summary>
        public string Key = "";                // idempotency key -- retrying can't re-charge
        public string At = "";
        string _note = "";

        public string Via { get { return _via; } set { _via = PayVia.Normalize(value); } }
        public string Ref { get { return _ref; } set { _ref = CardMask.Text(value, 80); } }
        public string AuthCode { get { return _auth; } set { _auth = CardMask.Code(value, 12); } }
        public string Scheme { get { return _scheme; } set { _scheme = CardMask.Scheme(value); } }
        public string Last4 { get { return _last4; } set { _last4 = CardMask.Last4(value); } }
        public string TerminalId { get { return _terminal; } set { _terminal = CardMask.Code(value, 24); } }
        public string Rrn { get { return _rrn; } set { _rrn = CardMask.Text(value, 24); } }
        public string Note { get { return _note; } set { _note = CardMask.Text(value, 120); } }

        public bool IsTerminal { get { return PayVia.IsTerminal(_via); } }
        public bool IsQr { get { return PayVia.IsQr(_via); } }
        public bool IsManual { get { return PayVia.IsManual(_via); } }
        public string Driver { get { return PayVia.DriverOf(_via); } }

        // Does this line carry proof? A hand-entered line deliberately carries none.
        public bool HasEvidence { get { return _last4.Length > 0 || _auth.Length > 0 || _terminal.Length > 0 || _ref.Length > 0; } }

        // A settled driver answer, as a payment line. It only counts as verified when the driver
        // both authenticated and approved it.
        public static SalePayment From(PaymentResult r, bool qr, decimal amount)
        {
            // A missing driver answer is a caller error, not an unverified line, so it throws
            // rather than recording a card line with no evidence.
            if (r == null) throw new ArgumentNullException("r");
            return new SalePayment
            {
                Via = qr ? PayVia.Qr(r.Provider) : PayVia.Terminal(r.Provider),
                Amount = amount,
                Ref = r.Ref,
                AuthCode = r.AuthCode,
                Scheme = r.Scheme,
                Last4 = r.Last4,
                TerminalId = r.TerminalId,
                Rrn = r.Rrn,
                Verified = r.Verified && r.Approved,
                Key = r.Key ?? "",
                At = r.At ?? "",
            };
        }

        // A cashier leaves the terminal aside and types the card details in by hand. That is
        // recorded as exactly what it is: hand-entered, unverified.
        public static SalePayment ByHand(decimal amount, string last4, string authCode)
        {
            // Verified is forced false here and again on load, so a hand-typed line never counts
            // towards the terminal or QR buckets of Split().
            return new SalePayment { Via = "manual", Amount = amount, Last4 = last4, AuthCode = authCode, Verified = false };
        }

        public SalePayment Copy()
        {
            // Fields are copied directly rather than through the setters, so a copy keeps the
            // stored text exactly and is not masked or trimmed a second time.
            return new SalePayment
            {
                Part = Part, _via = _via, Amount = Amount, _ref = _ref, _auth = _auth,
                _scheme = _scheme, _last4 = _last4, _terminal = _terminal, _rrn = _rrn,
                Verified = Verified, Key = Key, At = At, _note = _note,
            };
        }

        public JsonObj ToJson()
        {
            // Amount is written in minor units, so the file holds an integer and reading it back
            // with FromMinor gives the same decimal.
            JsonObj o = JsonText.Obj().Set("part", Part ?? PartCard).Set("via", Via).Set("amount", Money.ToMinor(Amount));
            if (Ref.Length > 0) o.Set("ref", Ref);
            if (AuthCode.Length > 0) o.Set("auth", AuthCode);
            if (Scheme.Length > 0) o.Set("scheme", Scheme);
            if (Last4.Length > 0) o.Set("last4", Last4);
            if (TerminalId.Length > 0) o.Set("tid", TerminalId);
            if (Rrn.Length > 0) o.Set("rrn", Rrn);
            // verified is always written, even when false, while empty evidence fields are left
            // out to keep the column short.
            o.Set("verified", Verified);
            if (!string.IsNullOrEmpty(Key)) o.Set("key", Key);
            if (!string.IsNullOrEmpty(At)) o.Set("at", At);
            if (Note.Length > 0) o.Set("note", Note);
            return o;
        }

        // Tolerant of a missing member -- an older line or hand-edited data must not break the
        // line it can't fully read.
        public static SalePayment FromJson(object o)
        {
            // Anything that is not a JSON object yields null, and the list reader drops it instead
            // of failing the whole array.
            if (!(o is IDictionary<string, object>)) return null;
            SalePayment p = new SalePayment();
            p.Part = JsonText.Str(o, "part", PartCard);
            p.Via = JsonText.Str(o, "via", "manual");
            p.Amount = Money.FromMinor(JsonText.Long(o, "amount"));
            p.Ref = JsonText.Str(o, "ref");
            p.AuthCode = JsonText.Str(o, "auth");
            p.Scheme = JsonText.Str(o, "scheme");
            p.Last4 = JsonText.Str(o, "last4");
            p.TerminalId = JsonText.Str(o, "tid");
            p.Rrn = JsonText.Str(o, "rrn");
            // A manual line is never verified -- whatever a file claims. The flag says what the
            // till believed, and for a hand-typed amount the honest belief is "nobody checked".
            p.Verified = JsonText.Bool(o, "verified") && !p.IsManual;
            p.Key = JsonText.Str(o, "key");
            p.At = JsonText.Str(o, "at");
            p.Note = JsonText.Str(o, "note");
            return p;
        }
    }

    // What a sale's card part is, broken down by how it was settled.
    public struct CardSplit
    {
        public decimal Terminal;
        public decimal Qr;
        /// <summary>
        /// Manual can come out negative when verified lines add up to more than the card part,
        /// because it is a plain subtraction.
        /// </summary>
        public decimal Manual;            // the remainder -- hand-entered, unverified, or an old row

        public decimal Total { get { return Terminal + Qr + Manual; } }
    }

    // Reading and writing a sale's payment lines. Every rule is here as a pure function over a record.
    public static class SalePayments
    {
        public const string ErrTooMuch = "pay_err_record_amount";
        public const string ErrNoCard = "pay_err_record_tender";

        // --- the JSON array round-trip -------------------------------------------------------

        public static List<object> ToJson(IList<SalePayment> pay)
        {
            List<object> arr = new List<object>();
            if (pay == null) return arr;
            foreach (SalePayment p in pay) if (p != null) arr.Add(p.ToJson());
            return arr;
        }

        public static List<SalePayment> FromJson(List<object> arr)
        {
            List<SalePayment> pay = new List<SalePayment>();
            if (arr == null) return pay;
            foreach (object o in arr)
            {
                SalePayment p = SalePayment.FromJson(o);
                if (p != null) pay.Add(p);
            }
            return pay;
        }

        // The TSV column, cleaned so that nothing inside it can break the row.
        public static string ToColumn(Sale s)
        {
            if (s == null || s.Pay.Count == 0) return "";
            return Tsv.Clean(JsonText.Write(ToJson(s.Pay)));
        }

        // Never throws on bad JSON -- a damaged column must not take the ticket's other columns down with it.
        public static List<SalePayment> FromColumn(string col)
        {
            if (Fmt.IsBlank(col)) return new List<SalePayment>();
            try { return FromJson(JsonText.Parse(col.Trim()) as List<object>); }
            catch (FormatException) { return new List<SalePayment>(); }
        }

        // --- how the card part breaks down ----------------------------------------------------

        // Only a *verified* card line counts as settled through a terminal or a QR; everything
        // else in the card part is the manual remainder.
        public static CardSplit Split(Sale s)
        {
            CardSplit x = new CardSplit();
            if (s == null) return x;
            // The record's CardPart is the whole; the lines only decide how it is split, so lines
            // whose amounts disagree with it cannot change the total.
            decimal card = s.CardPart;
            foreach (SalePayment p in s.Pay)
            {
                // Lines for another part, and unverified lines, are skipped here, so they end up
                // in the manual remainder.
                if (p == null || p.Part != SalePayment.PartCard || !p.Verified) continue;
                if (p.IsTerminal) x.Terminal += p.Amount;
                else if (p.IsQr) x.Qr += p.Amount;
            }
            // The remainder, not a third bucket of its own: the parts always reconcile to the whole.
            x.Manual = card - x.Terminal - x.Qr;
            return x;
        }

        // The record's first verified, non-manual card line, or null.
        public static SalePayment Verified(Sale s)
        {
            if (s == null) return null;
            foreach (SalePayment p in s.Pay)
                if (p != null && p.Verified && !p.IsManual && p.Part == SalePayment.PartCard) return p;
            return null;
        }

        // Plain ASCII codes, never display strings: a validator must not take the locale's word
        // for anything it gates a save on.
        public static string Check(Sale s)
        {
            if (s == null || s.Pay.Count == 0) return "";
            decimal card = s.CardPart;
            decimal paid = 0;
            foreach (SalePayment p in s.Pay) if (p != null && p.Part == SalePayment.PartCard) paid += p.Amount;
            // A card amount on the lines with no card part on the sale has no tender to belong to.
            if (card == 0 && paid != 0) return ErrNoCard;
            // Not signum-blind: a refund line whose sign runs the wrong way would otherwise quietly
            // shrink what the next refund is allowed to reverse down to nothing.
            if (paid != 0 && Math.Sign(paid) != Math.Sign(card)) return ErrTooMuch;
            // Example: card part 50 with lines 30 and 25 gives 55, which is over, so ErrTooMuch; a
            // refund card part of -20 with a line of -20 passes.
            return Math.Abs(paid) <= Math.Abs(card) ? "" : ErrTooMuch;
        }

        // The refund line recorded after a reversal. Negative by construction, so the record's
        // parts still sum to its total.
        public static SalePayment Reversal(PaymentResult r, bool qr, decimal refunded)
        {
            return SalePayment.From(r, qr, -Math.Abs(refunded));
        }
    }

    // How a reversal is allowed to run, and through which driver action -- decided once, over the
    // record, before any terminal is asked.
    public sealed class ReversalPlan
    {
        public string Driver = "";           // "" when nothing can be reversed through a driver
        public string OriginalRef = "";
        public string OriginalKey = "";
        public bool Qr;
        public PaymentKind Kind = PaymentKind.Refund;
        public bool ThroughDriver;           // false = the cashier cashes it back out of the till
        public decimal Max;                  // the most the verified part supports

        // `isVoid`/`canVoid` say whether the caller is voiding, and whether the terminal model
        // supports voiding at all. A void runs through the driver only for the whole amount the
        // verified line carries; otherwise a refund up to that amount does, if refunds are supported.
        public static ReversalPlan For(Sale sale, decimal amount, bool isVoid, bool canRefund, bool canVoid)
        {
            ReversalPlan w = new ReversalPlan();
            SalePayment v = SalePayments.Verified(sale);
            // With no verified line, nothing to identify the original charge by, or a zero or
            // negative amount, the empty plan is returned: no driver and ThroughDriver false.
            if (v == null || (Fmt.IsBlank(v.Ref) && Fmt.IsBlank(v.Key)) || amount <= 0) return w;
            w.Qr = v.IsQr;
            w.Driver = v.Driver;
            w.OriginalRef = v.Ref;
            w.OriginalKey = v.Key ?? "";
            // Abs is taken so that Max is compared as a size whatever the line's sign.
            w.Max = Math.Abs(v.Amount);
            // A void must match the verified amount exactly; a partial void falls through to a
            // refund when refunds are supported.
            if (isVoid && amount == w.Max && canVoid) { w.Kind = PaymentKind.Void; w.ThroughDriver = true; }
            else if (canRefund && amount <= w.Max) { w.Kind = PaymentKind.Refund; w.ThroughDriver = true; }
            return w;
        }
    }
}
