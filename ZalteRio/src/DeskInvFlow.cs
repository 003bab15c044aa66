/*
 * Carries one purchase invoice from recording to its end and stores each state of it as a line of
 * JSON. DeskInvFlow.Unbilled works out, from an order's receipts and its other invoices, what is
 * still left to bill for each product. Record checks the typed invoice and then runs Match, which
 * calls ThreeWayMatch and sets Billed, Booked, the totals, Due and State. Accept, AskCredit,
 * ReturnGoods and Post each move a queued or postable invoice to a new state. Record, Rematch and
 * those four steps each add a History event and bump Version. Latest rebuilds the current copy of
 * each invoice from the log lines by keeping the last line seen for each Id.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // One purchase invoice, all the way through: recorded, matched against
    // what was ordered and what came, then accepted, disputed, returned, or
    // left to post.
    public sealed class DeskInv
    {
        /// <summary>
        /// An empty Id makes FromJson return null, so an invoice must get an Id before it is
        /// written.
        /// </summary>
        public string Id = "";
        public long No;
        /// <summary>
        /// Match sets this from the matcher's result, and the flow steps set "accepted",
        /// "disputed", "returned" or "posted"; FromJson falls back to the same "matched" default.
        /// </summary>
        public string State = "matched";
        public string PoId = "";
        public string PoNumber = "";
        public string Supplier = "";
        public string SupplierName = "";
        public string Number = "";          // the supplier's own invoice number
        public string Date = "";
        public string Due = "";
        public string VatMode = "none";
        public long VatRate;
        public long TypedTotal;             // 0 when the invoice gave no gross
        public readonly List<InvLine> Lines = new List<InvLine>();

        /// <summary>
        /// Match clears and refills Match and Kinds on every run, so a rematch replaces them and
        /// does not add to them.
        /// </summary>
        public readonly List<MatchLine> Match = new List<MatchLine>();
        public readonly List<string> Kinds = new List<string>();
        /// <summary>
        /// Quantity per product that this invoice takes from the order's unbilled goods, set by
        /// Match and capped at what was left; Unbilled adds these up across the order's other
        /// invoices unless the invoice is returned.
        /// </summary>
        public readonly Dictionary<string, long> Billed = new Dictionary<string, long>(StringComparer.Ordinal);
        public long Booked;                 // what this invoice actually booked
        /// <summary>
        /// Net, Vat and Gross are copied from the matcher's result on each Match.
        /// </summary>
        public long Net;
        public long Vat;
        public long Gross;
        public long ReceivedValue;

        public string By = "";
        public string ByName = "";
        public string At = "";
        /// <summary>
        /// Per-product quantities sent back by ReturnGoods. It holds only positive entries, each no
        /// more than Billed held. Unbilled counts these even on a returned invoice, so the goods
        /// are not offered for billing again.
        /// </summary>
        public readonly Dictionary<string, long> ReturnedGoods =
            new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// Set by ReturnGoods and never negative.
        /// </summary>
        public long ReturnedValue;
        /// <summary>
        /// Set once by Post to the invoice's Difference at that moment.
        /// </summary>
        public long PostedAmount;
        public int TermsDays;
        public readonly List<ProcEvent> History = new List<ProcEvent>();
        /// <summary>
        /// Every flow step adds one, and it is written as "v".
        /// </summary>
        public int Version;

        /// <summary>
        /// AskCredit sets this and no step here clears it.
        /// </summary>
        public bool CreditAsked;

        // The reference the invoice is known by in office talk and in print.
        public string Ref { get { return ReqRules.InvoiceNumber(No); } }
        /// <summary>
        /// Positive when the invoice charges more than the received cost of the share it bills. For
        /// example, Gross 12000 and Booked 11500 give 500, which Post records. With no unbilled
        /// data Booked stays 0, so this is the whole Gross.
        /// </summary>
        public long Difference { get { return Gross - Booked; } }
        /// <summary>
        /// A TypedTotal of 0 means no gross was typed, so it never counts as a difference. With
        /// TypedTotal 5000 and Gross 4990 this is true.
        /// </summary>
        public bool TotalDiffers { get { return TypedTotal > 0 && TypedTotal != Gross; } }

        public string ToJson()
        {
            var o = JsonText.Obj();
            // The keys written here must match those FromJson reads. The int fields are written as
            // long numbers and read back through JsonText.Int.
            o.Set("id", Id).Set("no", No).Set("state", State)
             .Set("po", PoId).Set("po_number", PoNumber)
             .Set("supplier", Supplier).Set("supplier_name", SupplierName)
             .Set("number", Number).Set("date", Date).Set("due", Due)
             .Set("vat_mode", VatMode).Set("vat_rate", VatRate).Set("terms_days", (long)TermsDays)
             .Set("typed_total", TypedTotal)
             .Set("booked", Booked).Set("net", Net).Set("vat", Vat).Set("gross", Gross)
             .Set("received_value", ReceivedValue)
             .Set("posted_amount", PostedAmount).Set("returned_value", ReturnedValue)
             .Set("credit_asked", CreditAsked)
             .Set("by", By).Set("by_name", ByName).Set("at", At).Set("v", (long)Version);
            var lines = new List<object>();
            foreach (var l in Lines)
                lines.Add(JsonText.Obj().Set("pid", l.Pid).Set("name", l.Name)
                    .Set("qty", l.Qty).Set("price", l.Price));
            o.Set("lines", lines);
            var match = new List<object>();
            foreach (var m in Match)
                match.Add(JsonText.Obj().Set("pid", m.Pid).Set("name", m.Name)
                    .Set("ordered", m.Ordered).Set("po_cost", m.PoCost).Set("received", m.Received)
                    .Set("damaged", m.Damaged).Set("invoiced", m.Invoiced).Set("price", m.Price)
                    .Set("on_po", m.OnPo)
                    .Set("issues", new List<object>(m.Issues.ToArray())));
            o.Set("match", match);
            o.Set("kinds", new List<object>(Kinds.ToArray()));
            o.Set("billed", Map(Billed));
            o.Set("returned_goods", Map(ReturnedGoods));
            var h = new List<object>();
            foreach (var e in History) h.Add(e.ToJson());
            o.Set("history", h);
            return o.ToString();
        }

        /// <summary>
        /// Writes a product-keyed quantity map as a JSON object with one member per key.
        /// </summary>
        static JsonObj Map(Dictionary<string, long> d)
        {
            var o = JsonText.Obj();
            foreach (var kv in d) o.Set(kv.Key, kv.Value);
            return o;
        }

        /// <summary>
        /// A missing or non-object member leaves the dictionary as it was. Values read in go over
        /// any existing entries with the same key.
        /// </summary>
        static void ReadMap(object o, string key, Dictionary<string, long> into)
        {
            var m = JsonText.Obj(o, key);
            if (m == null) return;
            foreach (var kv in m) into[kv.Key] = JsonText.Long(m, kv.Key);
        }

        /// <summary>
        /// Returns null for blank text, text the parser rejects with a FormatException, a top level
        /// that is not an object, or an empty or missing id. Only FormatException is caught.
        /// </summary>
        public static DeskInv FromJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            object v;
            try { v = JsonText.Parse(text); }
            catch (FormatException) { return null; }
            if (!(v is Dictionary<string, object>)) return null;
            var d = new DeskInv();
            d.Id = JsonText.Str(v, "id"); d.No = JsonText.Long(v, "no");
            d.State = JsonText.Str(v, "state", "matched");
            d.PoId = JsonText.Str(v, "po"); d.PoNumber = JsonText.Str(v, "po_number");
            d.Supplier = JsonText.Str(v, "supplier"); d.SupplierName = JsonText.Str(v, "supplier_name");
            d.Number = JsonText.Str(v, "number"); d.Date = JsonText.Str(v, "date"); d.Due = JsonText.Str(v, "due");
            // These defaults are the same as the field initialisers, so an old line without these
            // keys reads back like a new invoice.
            d.VatMode = JsonText.Str(v, "vat_mode", "none"); d.VatRate = JsonText.Long(v, "vat_rate");
            d.TermsDays = JsonText.Int(v, "terms_days", 0);
            d.TypedTotal = JsonText.Long(v, "typed_total");
            d.Booked = JsonText.Long(v, "booked"); d.Net = JsonText.Long(v, "net");
            d.Vat = JsonText.Long(v, "vat"); d.Gross = JsonText.Long(v, "gross");
            d.ReceivedValue = JsonText.Long(v, "received_value");
            d.PostedAmount = JsonText.Long(v, "posted_amount");
            d.ReturnedValue = JsonText.Long(v, "returned_value");
            d.CreditAsked = JsonText.Bool(v, "credit_asked");
            d.By = JsonText.Str(v, "by"); d.ByName = JsonText.Str(v, "by_name"); d.At = JsonText.Str(v, "at");
            d.Version = JsonText.Int(v, "v", 0);
            var la = JsonText.Arr(v, "lines");
            if (la != null) foreach (var o in la)
                d.Lines.Add(new InvLine { Pid = JsonText.Str(o, "pid"), Name = JsonText.Str(o, "name"),
                    Qty = JsonText.Long(o, "qty"), Price = JsonText.Long(o, "price") });
            la = JsonText.Arr(v, "match");
            if (la != null) foreach (var o in la)
            {
                var m = new MatchLine { Pid = JsonText.Str(o, "pid"), Name = JsonText.Str(o, "name"),
                    Ordered = JsonText.Long(o, "ordered"), PoCost = JsonText.Long(o, "po_cost"),
                    Received = JsonText.Long(o, "received"), Damaged = JsonText.Long(o, "damaged"),
                    Invoiced = JsonText.Long(o, "invoiced"), Price = JsonText.Long(o, "price"),
                    OnPo = JsonText.Bool(o, "on_po", true) };
                var ia = JsonText.Arr(o, "issues");
                // Entries that are not strings are dropped rather than failing the whole line.
                if (ia != null) foreach (var s in ia) if (s is string) m.Issues.Add((string)s);
                d.Match.Add(m);
            }
            la = JsonText.Arr(v, "kinds");
            if (la != null) foreach (var s in la) if (s is string) d.Kinds.Add((string)s);
            ReadMap(v, "billed", d.Billed);
            ReadMap(v, "returned_goods", d.ReturnedGoods);
            la = JsonText.Arr(v, "history");
            if (la != null) foreach (var o in la) d.History.Add(ProcEvent.From(o));
            // The whole line is read first and only then rejected for a missing id.
            return d.Id.Length == 0 ? null : d;
        }
    }

    public static class DeskInvFlow
    {
        // What has been received on one order and not been billed yet: goods
        // received, less what other invoices have already billed or sent back.
        // Each entry holds the quantity left and its share of the received cost.
        // Null when nothing is left to bill.
        public static Dictionary<string, long[]> Unbilled(PurchaseOrder po,
                                                          IEnumerable<Receiving> receipts,
                                                          IEnumerable<DeskInv> invoices,
                                                          string exceptId)
        {
            if (po == null) return null;
            var received = new Dictionary<string, long>(StringComparer.Ordinal);
            var booked = new Dictionary<string, decimal>(StringComparer.Ordinal);
            if (receipts != null) foreach (var r in receipts)
            {
                // Skips receipts for other orders and those with a zero or negative quantity.
                if (r == null || r.PoId != po.Id || r.Qty <= 0) continue;
                long got; received.TryGetValue(r.ProductId, out got);
                // Received quantity is kept in thousandths, and its cost is summed as the decimal
                // Qty times UnitCost so the share worked out below is not rounded early.
                received[r.ProductId] = got + Money.ToThousandths(r.Qty);
                decimal gross; booked.TryGetValue(r.ProductId, out gross);
                booked[r.ProductId] = gross + r.Qty * r.UnitCost;
            }

            var billed = new Dictionary<string, long>(StringComparer.Ordinal);
            if (invoices != null) foreach (var inv in invoices)
            {
                if (inv == null || inv.PoId != po.Id) continue;
                // Leaving out the invoice being rematched stops its own earlier billing from
                // shrinking what it may bill now.
                if (inv.Id == exceptId) continue;
                // A returned invoice bills nothing.
                if (inv.State != "returned")
                    foreach (var kv in inv.Billed)
                    {
                        long had; billed.TryGetValue(kv.Key, out had);
                        billed[kv.Key] = had + kv.Value;
                    }
                // Goods sent back are not left to be billed again.
                foreach (var kv in inv.ReturnedGoods)
                {
                    long had; billed.TryGetValue(kv.Key, out had);
                    billed[kv.Key] = had + kv.Value;
                }
            }

            var unbilled = new Dictionary<string, long[]>(StringComparer.Ordinal);
            foreach (var kv in received)
            {
                long was; billed.TryGetValue(kv.Key, out was);
                // Example: 10 units received give 10000 thousandths at a cost of 500. Other
                // invoices have billed 4000, so 6000 is left, and the gross share is Money.ToMinor
                // of 500 × 6000 / 10000, that is of 300.
                long left = kv.Value - was;
                if (left <= 0) continue;
                long gross = kv.Value == 0 ? 0 : Money.ToMinor(booked[kv.Key] * left / kv.Value);
                unbilled[kv.Key] = new[] { left, gross };
            }
            // Null rather than an empty map, which Match reads as "match against the order alone".
            return unbilled.Count == 0 ? null : unbilled;
        }

        // Everything a person has to answer before an invoice is worth recording.
        public static string Check(DeskInv inv, IEnumerable<DeskInv> others)
        {
            // Returns the key of the first check that fails, in the order number, date, vat,
            // lines, duplicate, or "" when all pass.
            if (inv == null) return "lines";
            if ((inv.Number ?? "").Trim().Length == 0) return "number";
            if (Fmt.ParseDate(inv.Date) == DateTime.MinValue) return "date";
            // The rate must lie from 0 to 10000 inclusive.
            if (!VatModes.Known(inv.VatMode) || inv.VatRate < 0 || inv.VatRate > 10000) return "vat";
            if (inv.Lines.Count == 0 || inv.Lines.Count > 100) return "lines";
            // A single line with a zero quantity or a negative price rejects the whole invoice.
            foreach (var l in inv.Lines) if (l.Qty <= 0 || l.Price < 0) return "lines";
            // A duplicate is another invoice from the same supplier whose number matches once
            // trimmed and compared without case, so "inv-7 " clashes with "INV-7". A returned
            // invoice's number may be used again.
            if (others != null) foreach (var o in others)
                if (o != null && o.Id != inv.Id && o.Supplier == inv.Supplier
                    && o.State != "returned"
                    && string.Equals((o.Number ?? "").Trim(), inv.Number.Trim(), StringComparison.OrdinalIgnoreCase))
                    return "duplicate";
            return "";
        }

        // Match an invoice against its order and set down what it means. `unbilled`
        // is what the order still has on hand to be billed, or null to leave the
        // matching to the order alone.
        public static MatchResult Match(DeskInv inv, PurchaseOrder po,
                                        Dictionary<string, long[]> unbilled,
                                        ProcSettings s, bool costsWithoutVat)
        {
            // Callers must pass a non-null po; Record and Rematch check it first.
            if (s == null) s = new ProcSettings();
            // The matcher gets its own copy of the unbilled quantities, with
            // their value left at zero.
            Dictionary<string, long[]> buckets = null;
            if (unbilled != null)
            {
                buckets = new Dictionary<string, long[]>(StringComparer.Ordinal);
                // Only the quantity goes to the matcher, and the second slot starts at zero.
                foreach (var kv in unbilled) buckets[kv.Key] = new[] { kv.Value[0], 0L };
            }
            var r = ThreeWayMatch.Match(po.Lines, buckets, inv.Lines, inv.VatMode, inv.VatRate,
                                        costsWithoutVat, s.QtyTol, s.PriceTol);
            inv.Match.Clear(); inv.Match.AddRange(r.Lines);
            inv.Kinds.Clear(); inv.Kinds.AddRange(r.Kinds);
            inv.Net = r.Net; inv.Vat = r.Vat; inv.Gross = r.Gross;
            inv.ReceivedValue = r.ReceivedValue;
            // Billed and Booked are reset so that a rematch works them out afresh and does not add
            // to the last run.
            inv.Billed.Clear();
            inv.Booked = 0;
            if (unbilled != null)
                foreach (var kv in unbilled)
                {
                    // This invoice bills what it invoices of the unbilled goods, and Booked is the
                    // received cost of exactly that share, which Post compares against.
                    long used = 0;
                    // Adds up the quantities of every invoice line for this product, so a product
                    // split across two lines counts once in total.
                    foreach (var l in inv.Lines) if (l.Pid == kv.Key) used += l.Qty;
                    if (used <= 0) continue;
                    if (used > kv.Value[0]) used = kv.Value[0];
                    inv.Billed[kv.Key] = used;
                    // Taking the whole left quantity books the whole value without rounding.
                    // Otherwise the value is prorated and rounded away from zero: with 6000 left
                    // worth 300, billing 2000 adds 100.
                    inv.Booked += used == kv.Value[0] ? kv.Value[1]
                        : (long)Math.Round((decimal)kv.Value[1] * used / kv.Value[0], MidpointRounding.AwayFromZero);
                }
            inv.PoId = po.Id;
            inv.PoNumber = po.Number;
            // Due is the invoice date plus the supplier's terms in yyyy-MM-dd form, or empty when
            // the date does not parse; Rematch does not run Check again.
            inv.TermsDays = s.TermsFor(inv.Supplier);
            var d = Fmt.ParseDate(inv.Date);
            inv.Due = d == DateTime.MinValue ? "" : d.AddDays(inv.TermsDays).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            inv.State = r.State;
            return r;
        }

        // Record what a person typed and work out what it means.
        public static string Record(DeskInv inv, PurchaseOrder po, Dictionary<string, long[]> unbilled,
                                    ProcSettings s, bool costsWithoutVat, IEnumerable<DeskInv> others,
                                    string userId, string name, string at)
        {
            if (po == null) return "po";
            // The supplier is taken from the order before Check runs, because the duplicate test
            // compares the supplier.
            inv.Supplier = po.SupplierId;
            inv.SupplierName = po.SupplierName;
            // The number is cleaned to at most 60 characters before Check, so the duplicate test
            // compares the stored form.
            inv.Number = ReqRules.Clean(inv.Number, 60);
            var why = Check(inv, others);
            if (why.Length > 0) return why;
            Match(inv, po, unbilled, s, costsWithoutVat);
            // The recorder is set only here; Rematch leaves By and At alone.
            inv.By = userId ?? ""; inv.ByName = name ?? ""; inv.At = at;
            inv.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "",
                What = "recorded", Note = string.Join(",", inv.Kinds.ToArray()) });
            inv.Version++;
            return "";
        }

        // Work it out again from what the books say now.
        public static string Rematch(DeskInv inv, PurchaseOrder po, Dictionary<string, long[]> unbilled,
                                     ProcSettings s, bool costsWithoutVat, string userId, string name, string at)
        {
            // Only invoices still in the queue may be rematched; the typed fields are not checked
            // again.
            if (inv == null || po == null || !InvStates.InQueue(inv.State)) return "state";
            Match(inv, po, unbilled, s, costsWithoutVat);
            inv.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "",
                What = "rematched", Note = string.Join(",", inv.Kinds.ToArray()) });
            inv.Version++;
            return "";
        }

        public static string Accept(DeskInv inv, bool hasApprove, string userId, string name, string note, string at)
        {
            // Checks run in the order state, right, note, so a missing right is reported before a
            // missing note.
            if (inv == null || !InvStates.InQueue(inv.State)) return "state";
            if (!hasApprove) return "right";
            note = ReqRules.Clean(note, 300);
            if (note.Length == 0) return "note";
            inv.State = "accepted";
            inv.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "",
                What = "accepted", Note = note });
            inv.Version++;
            return "";
        }

        // Dispute the invoice and ask the supplier for a credit note.
        public static string AskCredit(DeskInv inv, bool hasMatch, string userId, string name, string note, string at)
        {
            // The state is checked first, then the right, then the note.
            if (inv == null || !InvStates.InQueue(inv.State)) return "state";
            if (!hasMatch) return "right";
            note = ReqRules.Clean(note, 300);
            if (note.Length == 0) return "note";
            inv.State = "disputed";
            inv.CreditAsked = true;
            inv.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "",
                What = "credit_asked", Note = note });
            inv.Version++;
            return "";
        }

        // Send goods back. Only what the invoice billed can go back, so more than
        // that is refused. `value` is what was agreed for them, never below zero.
        public static string ReturnGoods(DeskInv inv, IDictionary<string, long> goods, long value,
                                         bool hasMatch, string userId, string name, string note, string at)
        {
            if (inv == null || !InvStates.InQueue(inv.State)) return "state";
            if (!hasMatch) return "right";
            note = ReqRules.Clean(note, 300);
            if (note.Length == 0) return "note";
            // Every quantity is checked before anything changes, so a refused return leaves the
            // invoice untouched. A product this invoice never billed has a Billed of 0, so any
            // positive quantity for it is refused.
            if (goods != null) foreach (var kv in goods)
            {
                long billed; inv.Billed.TryGetValue(kv.Key, out billed);
                if (kv.Value < 0 || kv.Value > billed) return "qty";
            }
            // A new return replaces any earlier list of returned goods, and zero entries are
            // accepted but not stored.
            inv.ReturnedGoods.Clear();
            if (goods != null) foreach (var kv in goods)
                if (kv.Value > 0) inv.ReturnedGoods[kv.Key] = kv.Value;

            // A negative agreed value is stored as 0.
            inv.ReturnedValue = Math.Max(0, value);
            inv.State = "returned";
            inv.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "",
                What = "goods_returned", Note = note });
            inv.Version++;
            return "";
        }

        // Post the invoice: what is posted is the difference between what was
        // invoiced and what was booked, as set down by its match.
        public static string Post(DeskInv inv, bool hasMatch, string userId, string name, string at)
        {
            // Needs a postable state, and only then the right.
            if (inv == null || !InvStates.Postable(inv.State)) return "state";
            if (!hasMatch) return "right";
            inv.State = "posted";
            inv.PostedAmount = inv.Difference;
            inv.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "", What = "posted" });
            inv.Version++;
            return "";
        }

        // The reference a return for credit is filed under. The supplier id is
        // stripped of spaces, colons and tabs.
        public static string ReturnRef(string supplierId, string invoiceRef)
        {
            // Example: supplier "AB 12:x" becomes "AB12x". The colons left in the built string are
            // then the only separators.
            string s = (supplierId ?? "").Replace(" ", "").Replace(":", "").Replace("\t", "");
            return Waste.Reference("other", "rst-return:" + s + ":credit" +
                                   (string.IsNullOrEmpty(invoiceRef) ? "" : " " + invoiceRef));
        }

        /// <summary>
        /// A later line for the same Id replaces an earlier one, and lines FromJson rejects are
        /// skipped. The result is sorted newest number first.
        /// </summary>
        public static List<DeskInv> Latest(IEnumerable<string> lines)
        {
            var latest = new Dictionary<string, DeskInv>(StringComparer.Ordinal);
            if (lines != null) foreach (var line in lines)
            {
                var i = DeskInv.FromJson(line);
                if (i != null) latest[i.Id] = i;
            }
            var output = new List<DeskInv>(latest.Values);
            output.Sort((a, b) => b.No.CompareTo(a.No));
            return output;
        }

        /// <summary>
        /// One more than the highest number seen, or 1 when there are none.
        /// </summary>
        public static long NextNo(IEnumerable<DeskInv> all)
        {
            long n = 0;
            if (all != null) foreach (var i in all) if (i.No > n) n = i.No;
            return n + 1;
        }
    }

    // A supplier's account ageing.
    public sealed class SupplierAgeing
    {
        public string Id = "";
        public string Name = "";
        public Ageing Ageing;
    }
}
