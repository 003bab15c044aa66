using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One money movement against a held deposit.</summary>
    /// <remarks>
    /// Kinds, and exactly what each one does to what is owed:
    ///   take    - money in; the deposit starts holding it.
    ///   refund  - money back out, either tendered or left as store credit.
    ///   apply   - part (or all) of it set off against a purchase.
    ///   forfeit - taken and kept; nothing is owed back.
    ///   unapply - reverses an apply.
    /// Amounts are whole fils in a long, never a double.
    /// </remarks>
    public sealed class InsDeposit
    {
        public const string Take = "take", Refund = "refund", Apply = "apply", Forfeit = "forfeit",
            Unapply = "unapply";

        public string Id = "";
        public string Kind = "take";
        public string Dep = "";         // the deposit this bears on (its take id)
        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        public string Held = "";
        public long Amount;             // always positive; Kind gives the direction
        public string Tender = "";      // CASH or non-cash, for a take/refund that moved money
        public string Receipt = "";     // the sale the deposit was taken against
        public string At = "";          // ISO-8601
        public string By = "";
        public string Shift = "";
        public string Branch = "";
        public string Note = "";
        public string Dev = "";
        /// <summary>Whether this take is VAT-exclusive (<c>adv</c>) or VAT-included
        /// (<c>sec</c>). Empty otherwise.</summary>
        public string VatMode = "";
        /// <summary>The fiscal document this movement's VAT went out on.</summary>
        public string Doc = "";
        /// <summary>The VAT of this one movement, in fils. A take carries the full
        /// charge; an apply carries what that consumption cleared. Lines may omit
        /// it - nothing here ever guesses one.</summary>
        public long Vat;
        /// <summary>The rate the take was charged at, in hundredths of a percent, so
        /// a later refund or forfeit can be split back out at the same rate.</summary>
        public long VatPctH;
        /// <summary>Whether <see cref="Vat"/> was recorded at all. Without this an old
        /// take (no <c>vat</c> field) is indistinguishable from a newly taken one
        /// that owed none.</summary>
        public bool VatSet;

        /// <summary>Parsed timestamp; MinValue if the row carried none.</summary>
        public DateTimeOffset Moment
        {
            get { DateTimeOffset d; return Stamps.TryParseIso(At, out d) ? d : DateTimeOffset.MinValue; }
        }

        /// <summary>Only movements with a real tender touch the till; an application or
        /// forfeit settles a balance that is already in the drawer.</summary>
        public bool MovesCash { get { return (Kind == InsDeposit.Take || Kind == InsDeposit.Refund) && Tender == "CASH"; } }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("dep", this.Dep)
                .Set("cust", Customer).Set("name", Name).Set("amt", Amount).Set("at", At);
            if (Phone.Length > 0) o.Set("phone", Phone);
            if (Held.Length > 0) o.Set("held", Held);
            if (Tender.Length > 0) o.Set("tender", Tender);
            if (Receipt.Length > 0) o.Set("receipt", Receipt);
            if (By.Length > 0) o.Set("by", By);
            if (Shift.Length > 0) o.Set("shift", Shift);
            if (Branch.Length > 0) o.Set("branch", Branch);
            if (Note.Length > 0) o.Set("note", Note);
            if (Dev.Length > 0) o.Set("dev", Dev);
            if (VatMode.Length > 0) o.Set("vmode", VatMode);
            if (Doc.Length > 0) o.Set("doc", Doc);
            // Always set once present, so a round trip does not silently drop it.
            if (VatSet) o.Set("vat", Vat);
            // A zero rate is not written; reading a missing rate back gives zero again.
            if (VatPctH != 0) o.Set("vat_pct", VatPctH);
            return o;
        }

        /// <summary>Parse one journal object; null means "ignore this line".</summary>
        public static InsDeposit FromJson(object o)
        {
            if (o == null) return null;
            var d = new InsDeposit
            {
                Id = InsPlan.Cut(JsonText.Str(o, "id"), 60),
                Kind = JsonText.Str(o, "kind"),
                Dep = InsPlan.Cut(JsonText.Str(o, "dep"), 60),
                Customer = InsPlan.Cut(JsonText.Str(o, "cust"), 40),
                Name = InsPlan.Cut(JsonText.Str(o, "name"), 80),
                Phone = InsPlan.Cut(JsonText.Str(o, "phone"), 40),
                Held = InsPlan.Cut(JsonText.Str(o, "held"), 30),
                Amount = JsonText.Long(o, "amt"),
                Tender = JsonText.Str(o, "tender").ToUpperInvariant(),
                Receipt = InsPlan.Cut(JsonText.Str(o, "receipt"), 30),
                At = JsonText.Str(o, "at"),
                By = InsPlan.Cut(JsonText.Str(o, "by"), 80),
                Shift = JsonText.Str(o, "shift"),
                Branch = JsonText.Str(o, "branch"),
                Note = InsPlan.Cut(JsonText.Str(o, "note"), 200),
                Dev = JsonText.Str(o, "dev"),
                VatMode = JsonText.Str(o, "vmode"),
                Doc = InsPlan.Cut(JsonText.Str(o, "doc"), 30),
                // VAT is never negative and never invented: an absent field stays
                // absent, an explicit zero means "this take was charged no VAT".
                Vat = Math.Max(0, JsonText.Long(o, "vat")),
                VatPctH = Math.Max(0, JsonText.Long(o, "vat_pct")),
                VatSet = JsonText.Get(o, "vat") != null
            };
            // Any vat mode other than adv or sec is cleared to empty.
            if (d.VatMode != "adv" && d.VatMode != "sec") d.VatMode = "";
            // A line is dropped when it has no id, an unknown kind, an unparsable time, or an
            // amount of zero or less, so every kept movement has a positive amount.
            if (d.Id.Length == 0 || (d.Kind != Take && d.Kind != Refund && d.Kind != Apply
                && d.Kind != Forfeit && d.Kind != Unapply) || d.Moment == DateTimeOffset.MinValue
                || d.Amount <= 0) return null;
            // A take's Dep is always its own id, whatever the line said, so later movements find
            // it by that id.
            if (d.Kind == Take) d.Dep = d.Id;
            // Every other kind must name the take it bears on, or the line is ignored.
            if (d.Dep.Length == 0) return null;
            return d;
        }

        /// <summary>The journal form: one JSON line ending in CRLF.</summary>
        public string Line()
        {
            return JsonText.Write(ToJson()) + "\r\n";
        }

        /// <summary>
        /// Every readable movement line, in first-seen (file) order: malformed lines
        /// and repeated ids are skipped.
        /// </summary>
        public static List<InsDeposit> ParseLines(IEnumerable<string> lines)
        {
            var outp = new List<InsDeposit>();
            if (lines == null) return outp;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in lines)
            {
                string line = (raw ?? "").Trim();
                // Only lines starting with '{' are attempted; blank and other lines are skipped.
                if (line.Length == 0 || line[0] != '{') continue;
                InsDeposit d;
                // A line that fails to parse is skipped instead of stopping the whole load.
                try { d = FromJson(JsonText.Parse(line)); }
                catch (FormatException) { continue; }
                // When ids repeat, the first line in file order wins and later ones are dropped.
                if (d != null && seen.Add(d.Id)) outp.Add(d);
            }
            return outp;
        }
    }

    /// <summary>
    /// What a deposit currently amounts to, derived from its movements.
    /// </summary>
    public sealed class DepositState
    {
        public string Id = "";
        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        public string Held = "";
        public string At = "";          // when it was taken
        public string Tender = "";
        public string Note = "";
        public string By = "";
        /// <summary>Every movement, in order, so a statement can show the whole life.</summary>
        public readonly List<InsDeposit> Events = new List<InsDeposit>();
        // ---- VAT; left at the defaults for a take that carried none.
        public string VatMode = "";
        public string Doc = "";
        public string Branch = "";
        public long Taken;              // the original take
        public long Applied;
        public long Refunded;
        public long Forfeited;
        /// <summary>Charged at this, in hundredths of a percent (1500 = 15%).</summary>
        public long VatPctH;
        /// <summary>The VAT the take carried, in fils. Zero when it carried none.</summary>
        public long Vat;
        /// <summary>VAT cleared by applications so far.</summary>
        public long VatApplied;
        /// <summary>VAT backed out by a refund so far.</summary>
        public long VatRefunded;
        /// <summary>VAT kept by a forfeit so far.</summary>
        public long VatForfeited;
        /// <summary>Each VAT-bearing movement's VAT, by its own id - so an
        /// unapply (whose own Vat is empty, being a reversal) can hand back
        /// exactly what the movement it cancels put by.</summary>
        public readonly Dictionary<string, long> EventVat = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>A VAT-exclusive take that carried VAT.</summary>
        public bool Advance { get { return VatMode == "adv" && Vat > 0; } }
        /// <summary>VAT still owed over this deposit's balance.</summary>
        public long VatLeft { get { return Vat - VatApplied - VatRefunded - VatForfeited; } }

        /// <summary>Amount still held, in fils.</summary>
        public long Left { get { return Taken - Applied - Refunded - Forfeited; } }
        /// <summary>
        /// A deposit with nothing left, or one that movements have driven below zero, counts as
        /// closed.
        /// </summary>
        public bool Open { get { return Left > 0; } }

        public DateTimeOffset Moment
        {
            get { DateTimeOffset d; return Stamps.TryParseIso(At, out d) ? d : DateTimeOffset.MinValue; }
        }
    }
}
