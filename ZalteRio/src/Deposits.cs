using System;
using System.Collections.Generic;

namespace ZalteRio {
    // =======================================================================
    //  deposits & customer credit
    //
    //  Two records, one meaning:
    //    CreditEntry — history only. A CHARGE/PAYMENT row on the customer book.
    //    InsDeposit  — the money. Everything that MOVES money (take, refund,
    //                  apply, unapply, forfeit) is one of these, ordered by
    //                  Moment and Id; take and refund are what a Z sums.
    //                  FromLedger projects apply / unapply events from the
    //                  customer book, UseReversal writes the counter-entry.
    //  `d=` / `s=` on the row link it to the deposit / the sale it came from.
    // =======================================================================

    public static class Deposits {
        // Balances are computed from the events alone: each state carries the
        // rate it was taken at and the VAT every event moved (EventVat), so the
        // figures do not depend on the order the events arrived in.
        public static List<DepositState> States(IEnumerable<InsDeposit> events) {
            // Balances are rebuilt from the events alone. A null input gives an empty list, and a
            // move whose deposit has no take in the set is dropped from every total.
            List<DepositState> res = new List<DepositState>();
            if (events == null) return res;
            Dictionary<string, DepositState> byId = new Dictionary<string, DepositState>(StringComparer.Ordinal);
            List<InsDeposit> chrono = new List<InsDeposit>();
            // union from MANY files can hold the same id twice: dedupe by id
            // (first seen wins)
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (InsDeposit d in events) {
                // The first event seen with a given Id wins, so a later copy with different
                // figures is ignored even when it is newer.
                if (d == null || !seen.Add(d.Id)) continue;
                chrono.Add(d);
            }

            // 1) open the takes
            foreach (InsDeposit d in chrono) {
                if (d.Kind != "take") continue;
                DepositState st = new DepositState();
                st.Id = d.Id; st.Customer = d.Customer; st.Name = d.Name; st.Phone = d.Phone;
                st.Held = d.Held; st.At = d.At; st.Tender = d.Tender; st.Note = d.Note; st.By = d.By;
                st.Taken = d.Amount; st.VatMode = d.VatMode; st.Doc = d.Doc; st.Branch = d.Branch;
                st.VatPctH = d.VatPctH;
                // VAT RULE: advance VAT is due when the money is TAKEN — the full
                // take VAT, clamped to the amount taken.
                st.Vat = d.VatMode == "adv" ? Math.Min(d.Vat, d.Amount) : 0;
                // The take itself is the first entry in Events; the moves that follow keep their
                // input order, not moment order.
                st.Events.Add(d);
                byId[d.Id] = st;
                res.Add(st);
            }

            // 2) follow every other event it owns
            foreach (InsDeposit d in chrono) {
                if (d.Kind == "take") continue;
                // A move whose Dep names no take is dropped silently; it neither fails nor opens a
                // deposit.
                if (byId.TryGetValue(d.Dep, out DepositState st)) st.Events.Add(d);
            }

            // 3) the running amounts — strictly by moment, Id tie-break
            //    (position-independent). Each move's VAT: the event's own VAT when it
            //    carries one, else proportional to what is left; an unapply reverses
            //    what was applied. Every event's VAT is recorded in EventVat.
            List<InsDeposit> ordered = new List<InsDeposit>();
            foreach (InsDeposit d in chrono) {
                if (d.Kind != "take") ordered.Add(d);
            }
            // Sorting by Moment with an ordinal Id tie-break makes the totals the same whatever
            // order the files were merged in. Takes are left out because step 1 already opened
            // them.
            ordered.Sort(delegate(InsDeposit a, InsDeposit b) {
                int c = a.Moment.CompareTo(b.Moment);
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            });
            foreach (InsDeposit d in ordered) {
                if (!byId.TryGetValue(d.Dep, out DepositState st)) continue;
                long vat = 0;
                if (d.Kind == "unapply") {
                    // A deposit that carried no VAT at take time moves none later, even when the
                    // event itself has a Vat.
                    if (st.Vat > 0) {
                        if (d.VatSet) vat = d.Vat; // the old link's exact amount
                        else {
                            // old data: reverse what was applied with this
                            // receipt (exact when the apply is visible),
                            // else the pro-rata estimate
                            foreach (InsDeposit ev in st.Events) {
                                long v;
                                if (ev.Kind == "apply" && ev.Receipt.Length > 0
                                    && ev.Receipt == d.Receipt && st.EventVat.TryGetValue(ev.Id, out v)) vat += v;
                            }
                            // With no matching apply, the pro-rata estimate is used. Example:
                            // Applied 1000 carrying VatApplied 150, unapplying 400 gives 60.
                            if (vat == 0) vat = DvtMath.Part(st.Applied, st.VatApplied, d.Amount);
                        }
                        // The clamp keeps VatApplied from going negative when several unapplies
                        // each reverse more than remains.
                        vat = Math.Max(0, Math.Min(vat, st.VatApplied));
                    }
                    // Amount is clamped the same way, so an unapply larger than Applied gives back
                    // only what was applied.
                    long reverse = Math.Min(d.Amount, st.Applied);
                    st.Applied -= reverse;
                    st.VatApplied -= vat;
                    st.EventVat[d.Id] = vat;
                } else {
                    if (st.Vat > 0) {
                        // An explicit VAT is capped at what is left. Otherwise it is pro-rata, and
                        // a move that takes the whole balance takes all the VAT left, so rounding
                        // leaves no residue.
                        vat = d.VatSet ? Math.Max(0, Math.Min(d.Vat, st.VatLeft)) : DvtMath.Part(st.Left, st.VatLeft, d.Amount);
                    }
                    if (d.Kind == "apply") { st.Applied += d.Amount; st.VatApplied += vat; }
                    else if (d.Kind == "forfeit") { st.Forfeited += d.Amount; st.VatForfeited += vat; }
                    else { st.Refunded += d.Amount; st.VatRefunded += vat; }
                    // EventVat keeps each move's VAT by event Id; FromEvents reads it back to
                    // stamp a receipt with the exact VAT of one application.
                    st.EventVat[d.Id] = vat;
                }
            }

            res.Sort(delegate(DepositState a, DepositState b) {
                int c = a.Moment.CompareTo(b.Moment);
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            });
            return res;
        }

        public static DepositState Find(IEnumerable<DepositState> states, string id) {
            if (states != null) {
                foreach (DepositState s in states) {
                    if (s.Id == id) return s;
                }
            }
            return null;
        }

        public static List<DepositState> OpenOf(IEnumerable<DepositState> states, string customerId) {
            List<DepositState> res = new List<DepositState>();
            if (states != null) {
                foreach (DepositState s in states) {
                    if (s.Open && s.Customer == customerId) res.Add(s);
                }
            }
            return res;
        }

        public static long Liability(IEnumerable<DepositState> states) {
            long total = 0;
            if (states != null) {
                foreach (DepositState s in states) {
                    // Only positive balances are summed, so one deposit's over-draw never offsets
                    // another's liability.
                    if (s.Left > 0) total += s.Left; // an over-drawn deposit is nothing owed
                }
            }
            return total;
        }

        public static List<InsDeposit> FromLedger(IEnumerable<CreditEntry> ledger) {
            // a HISTORY view of apply / unapply (one home for the meaning).
            List<InsDeposit> res = new List<InsDeposit>();
            if (ledger == null) return res;
            // The counter n numbers only the entries that become events. Because of that, the
            // generated Ids depend on the ledger's order and stay stable only while that order
            // does.
            int n = 0;
            foreach (CreditEntry e in ledger) {
                if (e == null || e.Tender != "DEP") continue;
                if (e.Type != "PAYMENT" && e.Type != "CHARGE") continue;
                string dep = InsLink.Get(e.Link, "d");
                if (dep.Length == 0) continue; // not a deposit application
                bool reverse = e.Type == "CHARGE";
                n++;
                // event moment: the stamp when the entry has one, else its disk time stamped
                // zero-offset (CreditEntry.Time is UTC).
                DateTimeOffset moment;
                // Entries without a usable stamp are placed at their UTC disk time, so they sort
                // against stamped events on the same clock.
                string at = e.Stamp != null && e.Stamp.TryAt(out moment) ? e.Stamp.At : Stamps.Iso(new DateTimeOffset(e.Time, TimeSpan.Zero));
                // without a receipt number, an unsaved sale's entry carries
                // its number in the sale link as "#n".
                string receipt = e.ReceiptNo > 0 ? e.ReceiptNo.ToString(Fmt.Inv) : "";
                if (receipt.Length == 0) {
                    string rf = InsLink.Get(e.Link, "s");
                    // Only a sale link starting with '#' is read as a receipt number; any other s=
                    // value leaves Receipt blank.
                    if (rf.StartsWith("#", StringComparison.Ordinal)) receipt = rf.Substring(1);
                }
                res.Add(new InsDeposit {
                    Id = (reverse ? "LB" : "L") + n.ToString(Fmt.Inv) + "-" + dep + "-" + (e.Stamp != null ? e.Stamp.Till + e.Stamp.Seq.ToString(Fmt.Inv) : ""),
                    Kind = reverse ? "unapply" : "apply",
                    Dep = dep,
                    Customer = e.CustomerId, Name = e.CustomerName,
                    Amount = Money.ToMinor(e.Amount),
                    Receipt = receipt, At = at
                });
            }
            return res;
        }

        public static CreditEntry UseReversal(IEnumerable<CreditEntry> ledger, CreditEntry use, DateTime time) {
            // the CHARGE that gives a deposit application back — and nothing else:
            // only for a PAYMENT that is one (d= present), and only once.
            if (use == null || use.Type != "PAYMENT" || use.Tender != "DEP"
                || InsLink.Get(use.Link, "d").Length == 0) return null;
            // The duplicate test compares the whole link string and the customer. A reversal whose
            // link differs in any way, even in spelling, is not treated as the same.
            if (ledger != null) {
                foreach (CreditEntry e in ledger) {
                    // the same move already given back.
                    if (e != null && e.Type == "CHARGE" && e.Tender == "DEP"
                        && e.Link == use.Link && e.CustomerId == use.CustomerId) return null;
                }
            }
            // ReceiptNo is 0, so FromLedger takes the receipt of the resulting unapply from the s=
            // link when that link is "#n".
            return new CreditEntry { Time = time, Type = "CHARGE", CustomerId = use.CustomerId, CustomerName = use.CustomerName,
                Amount = use.Amount, ReceiptNo = 0, Tender = "DEP", Link = use.Link };
        }

        public static List<CreditEntry> UsesOf(IEnumerable<CreditEntry> ledger, string saleToken) {
            List<CreditEntry> res = new List<CreditEntry>();
            if (ledger == null || string.IsNullOrEmpty(saleToken)) return res;
            foreach (CreditEntry e in ledger) {
                // Only PAYMENTs that carry both an s= link matching the sale and a d= link count
                // as uses of a deposit.
                if (e != null && e.Type == "PAYMENT" && e.Tender == "DEP"
                    && InsLink.Get(e.Link, "s") == saleToken && InsLink.Get(e.Link, "d").Length > 0) res.Add(e);
            }
            return res;
        }

        // the validation a journal event runs.
        public static string Check(InsDeposit d, IEnumerable<DepositState> states) {
            // The return value is a message key; an empty string means the event passes.
            if (d == null) return "ins_err_dep";
            if (d.Amount <= 0) return "ins_err_amount";
            if (d.Kind == "take") {
                // a deposit for a customer who is not here is money with no owner.
                if (Fmt.IsBlank(d.Customer)) return "ins_err_customer";
                if (!InsKeys.KnownTender(d.Tender)) return "ins_err_tender";
                return "";
            }
            if (d.Kind != "refund" && d.Kind != "apply" && d.Kind != "forfeit"
                && d.Kind != "unapply") return "ins_err_dep";
            // Only a refund pays money out, so it needs a known tender. Apply, forfeit and unapply
            // move value without touching the drawer.
            if (d.Kind == "refund" && !InsKeys.KnownTender(d.Tender)) return "ins_err_tender";
            DepositState st = Find(states, d.Dep);
            if (st == null) return "ins_err_dep"; // a move of a deposit that does not exist
            // an apply / unapply that names a DIFFERENT customer than the deposit's owner
            // is rejected; a blank customer inherits the deposit's.
            if ((d.Kind == "apply" || d.Kind == "unapply") && !Fmt.IsBlank(d.Customer)
                && d.Customer != st.Customer) return "ins_err_dep";
            if (d.Kind == "unapply") {
                // a reversal can give back no more than was applied.
                if (d.Amount <= st.Applied) return "";
                return "ins_err_dep_left";
            }
            // what is left of a deposit can never go negative.
            if (d.Amount > st.Left) return "ins_err_dep_left";
            return "";
        }
    }

    // =======================================================================
    //  Z totals (the extra sums for deposits and back-office charges).
    // =======================================================================

    public sealed class InsShiftTotals {
        public long PayCard;     // card payment in
        public long DepInCash;   // deposit taken, cash
        public long DepInCard;
        public long DepOutCash;  // deposit refunded, cash
        public long DepOutCard;
        public long DepUsed;     // deposit applied as payment
        public long BackCash;    // back-office charge, cash
        public long BackCard;

        public bool Any {
            get {
                return PayCard != 0 || DepInCash != 0 || DepInCard != 0 || DepOutCash != 0
                    || DepOutCard != 0 || DepUsed != 0 || BackCash != 0 || BackCard != 0;
            }
        }

        /// <summary>
        /// The rows come out in a fixed order, and zero totals are left out.
        /// </summary>
        public List<KeyValuePair<string, long>> Rows() {
            List<KeyValuePair<string, long>> r = new List<KeyValuePair<string, long>>();
            Add(r, "ins_z_pay_card", PayCard);
            Add(r, "ins_z_dep_in_cash", DepInCash);
            Add(r, "ins_z_dep_in_card", DepInCard);
            Add(r, "ins_z_dep_out_cash", DepOutCash);
            Add(r, "ins_z_dep_out_card", DepOutCard);
            Add(r, "ins_z_dep_used", DepUsed);
            Add(r, "ins_z_back_cash", BackCash);
            Add(r, "ins_z_back_card", BackCard);
            return r;
        }

        private static void Add(List<KeyValuePair<string, long>> r, string key, long v) {
            if (v != 0) r.Add(new KeyValuePair<string, long>(key, v));
        }

        // @from..@to: the period the Z covers. @thisTillId: entries stamped by ANOTHER
        // device are that device's business, not this drawer's; an entry with no
        // stamp or a blank till counts as ours, and a null @thisTillId counts all.
        // Back-office charges (CHARGE with an r= link) are summed apart by tender.
        public static InsShiftTotals Of(IEnumerable<CreditEntry> ledger, IEnumerable<InsDeposit> deposits, DateTime from, DateTime to, string thisTillId) {
            InsShiftTotals t = new InsShiftTotals();
            if (ledger != null) {
                foreach (CreditEntry e in ledger) {
                    if (e == null) continue;
                    // Ledger entries are filtered on their raw Time; deposit events below are
                    // filtered on local time. The two sets are only comparable when from and to
                    // are given in the same clock as both.
                    if (e.Time < from || e.Time > to) continue;
                    if (thisTillId != null && e.Stamp != null && !Fmt.IsBlank(e.Stamp.Till) && e.Stamp.Till != thisTillId) continue;
                    long minor = Money.ToMinor(e.Amount);
                    if (e.Type == "PAYMENT") {
                        // Cash payments are not summed here, and neither are CARD CHARGEs without
                        // an r= link.
                        if (e.Tender == "CARD") t.PayCard += minor; // cash follows the ring
                        else if (e.Tender == "DEP") t.DepUsed += minor; // value moved, no drawer moved
                    } else if (e.Type == "CHARGE" && e.Tender == "DEP"
                        && InsLink.Get(e.Link, "d").Length > 0) {
                        // A DEP CHARGE with d= reverses an application, so DepUsed can go negative
                        // within a shift.
                        t.DepUsed -= minor; // the application given back
                    } else if (e.Type == "CHARGE" && InsLink.Has(e.Link, "r")) {
                        if (e.Tender == "CARD") t.BackCard += minor; else t.BackCash += minor;
                    }
                }
            }
            if (deposits != null) {
                foreach (InsDeposit d in deposits) {
                    if (d == null) continue;
                    // Only takes and refunds move the drawer. The till filter above applies only
                    // to ledger entries, not to these events.
                    if (d.Kind == "apply" || d.Kind == "forfeit" || d.Kind == "unapply") continue;
                    // minute of the shift — the stored clock, shown local.
                    DateTime m = Stamps.Local(d.Moment);
                    if (m < from || m > to) continue;
                    bool card = d.Tender == "CARD";
                    // Any tender other than CARD is counted as cash.
                    if (d.Kind == "take") { if (card) t.DepInCard += d.Amount; else t.DepInCash += d.Amount; }
                    else { if (card) t.DepOutCard += d.Amount; else t.DepOutCash += d.Amount; }
                }
            }
            return t;
        }
    }
}
