using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// What one row of the receive call says about one line: how much was said GOOD and how
    /// much BROKEN.
    ///
    /// <see cref="Refs"/> are the lot references scanned for the line; they decide which
    /// lots the received units arrive as.
    /// </summary>
    public sealed class WhReceiveLine
    {
        public string Pid = "";
        public long Good;
        public long Damaged;
        public readonly List<string> Refs = new List<string>();
    }

    /// <summary>
    /// One stock movement a transfer posts: a key, a product, a kind and a signed quantity.
    /// </summary>
    public sealed class WhEffect
    {
        public string Key = "";
        public string Pid = "";
        public string Kind = "";
        public long Delta;
        public string Reason = "";

        /// <summary>
        /// The lots the movement touches; empty where none are known.
        /// </summary>
        public readonly List<WhLotPart> Lots = new List<WhLotPart>();
    }

    /// <summary>
    /// The pure rules a transfer runs on: what picking and counting may say, what a receive
    /// writes, how a document closes, and how an issue is settled.
    /// </summary>
    public static class WhFlow
    {
        // ---- document states ----------------------------------------------------------
        public const string Requested = "requested";
        public const string Picking = "picking";
        public const string InTransit = "in_transit";
        public const string Partial = "partial";
        public const string Received = "received";
        public const string Done = "done";
        public const string Cancelled = "cancelled";
        public const string Dispatching = "dispatching";
        public const string Moving = "moving";

        // ---- issue values -------------------------------------------------------------
        public const string Short = "short";
        public const string DamagedKind = "damaged";
        public const string OverKind = "over";
        public const string IssueOpen = "open";
        public const string IssueSettled = "settled";

        // ---- settle actions -------------------------------------------------------------
        public const string WriteOff = "write_off";
        public const string BackToSource = "back_to_source";
        public const string Keep = "keep";
        public const string KeepAndDeduct = "keep_deduct";

        // ---- movement kinds -------------------------------------------------------------
        public const string KindOut = "transfer_out";
        public const string KindIn = "transfer_in";

        // ---- waste reasons ---------------------------------------------------------------
        public const string ReasonLost = "transit_lost";
        public const string ReasonDamaged = "damaged";

        /// <summary>Every status a caller may filter by.</summary>
        public static readonly string[] Statuses = new[]
        {
            Requested, Picking, InTransit, Partial, Received,
            Done, Cancelled
        };

        public static bool CanPick(string s) { return s == Requested || s == Picking; }
        public static bool CanDispatch(string s)
        {
            return s == Requested || s == Picking;
        }

        /// <summary>
        /// Goods on the way may be received.
        /// </summary>
        public static bool CanReceive(string s)
        {
            return s == InTransit || s == Partial;
        }
        public static bool CanCancel(string s) { return s == Requested || s == Picking; }
        public static bool IsOpen(string s)
        {
            // Dispatching and Moving count as open even though no Can* test accepts them.
            return s == Requested || s == Picking || s == InTransit || s == Partial
                || s == Received || s == Dispatching || s == Moving;
        }

        /// <summary>
        /// What may be done about one kind of issue — so the buttons can never offer an
        /// action <see cref="Settle"/> refuses.
        /// </summary>
        public static string[] ActionsFor(string kind)
        {
            switch (kind)
            {
                case Short:
                    // Must match the cases in Settle: an action listed here but not handled there
                    // posts nothing yet still settles the issue.
                    return new[] { WriteOff, BackToSource };
                case DamagedKind:
                    return new[] { WriteOff, Keep };
                case OverKind:
                    return new[] { Keep, KeepAndDeduct };
                default:
                    return new string[0];
            }
        }

        /// <summary>
        /// Which mode a NEW transfer runs in: a move inside one branch is always instant,
        /// and two different branches travel only where the business opted into transit.
        /// </summary>
        public static string ModeFor(string fromBranch, string toBranch, WhSettings s)
        {
            // A move inside one branch is instant even when the business uses transit.
            if (fromBranch == toBranch) { return "instant"; }
            return s != null && s.InTransit ? "transit" : "instant";
        }

        // ---- picking ------------------------------------------------------------------

        /// <summary>
        /// Sets (or adds to) what the pickers say they packed for one line.
        /// </summary>
        public static string Pick(WhDoc d, string pid, long qty, bool add, string reference)
        {
            WhLine l = d.Line(pid);
            if (l == null) { return "no_line"; }
            // The billion cap only applies to set; an add can push Picked beyond it.
            if (qty < 0 || (!add && qty > 1000000000L)) { return "qty"; }
            if (!string.IsNullOrEmpty(reference))
            {
                // The duplicate check happens before any change, so a rejected scan leaves the
                // line untouched.
                if (Seen(l.PickRefs, reference)) { return "serial_twice"; }
                l.PickRefs.Add(reference);
            }
            long after = add ? l.Picked + qty : qty;
            l.Picked = Math.Max(0, after);
            l.PickTouched = true;
            // The first pick moves a requested document into picking; later states are left alone.
            if (d.Status == Requested) { d.Status = Picking; }
            return "";
        }

        /// <summary>
        /// What the receiving staff count as they open the boxes. Only allowed while the
        /// document can be received. A serial already on the line is not counted again
        /// (serial_twice), same as picking.
        /// </summary>
        public static string Count(
            WhDoc d, string pid, long qty, bool add, bool damaged, string reference)
        {
            if (!CanReceive(d.Status)) { return "state"; }
            WhLine l = d.Line(pid);
            if (l == null) { return "no_line"; }
            // Unlike Pick, the cap applies to adds as well as sets.
            if (qty < 0 || qty > 1000000000L) { return "qty"; }
            if (!string.IsNullOrEmpty(reference))
            {
                if (Seen(l.CountRefs, reference)) { return "serial_twice"; }
                l.CountRefs.Add(reference);
            }
            if (damaged)
            {
                // A set replaces the count; Math.Max keeps the running count from going below
                // zero.
                l.CountDamaged = Math.Max(0, add ? l.CountDamaged + qty : qty);
            }
            else
            {
                l.CountGood = Math.Max(0, add ? l.CountGood + qty : qty);
            }
            return "";
        }

        /// <summary>
        /// Collects only the lines that actually have something counted, and clears their
        /// counts. A line with nothing counted stays out.
        /// </summary>
        public static List<WhReceiveLine> TakeCount(WhDoc d)
        {
            List<WhReceiveLine> lines = new List<WhReceiveLine>();
            foreach (WhLine l in d.Lines)
            {
                // Lines with nothing counted keep their scanned refs.
                if (l.CountGood <= 0 && l.CountDamaged <= 0) { continue; }
                WhReceiveLine rl = new WhReceiveLine
                {
                    Pid = l.Pid,
                    Good = l.CountGood,
                    Damaged = l.CountDamaged
                };
                // Refs for good and damaged units are pooled, because Count keeps them on one
                // list.
                rl.Refs.AddRange(l.CountRefs);
                lines.Add(rl);
                l.CountGood = 0;
                l.CountDamaged = 0;
                l.CountRefs.Clear();
            }
            return lines;
        }

        private static bool Seen(List<string> refs, string reference)
        {
            // Both sides are put through Canon, so two spellings of one serial count as a
            // duplicate.
            string want = WhMath.Canon(reference);
            foreach (string r in refs)
            {
                if (WhMath.Canon(r) == want) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Someone picked a DIFFERENT number of a line than was asked for. A line nobody has
        /// picked is not a difference.
        /// </summary>
        public static bool PickDiffers(WhLine l)
        {
            return l.PickTouched && l.Picked != l.Qty;
        }

        // ---- receiving ----------------------------------------------------------------

        /// <summary>
        /// Which lots a quantity leaves as. Lots named by the scanned references are taken
        /// first; whatever is left is planned FIFO over the open lots. The source lots are
        /// copied, never changed.
        /// </summary>
        public static List<WhLotPart> TakeLots(
            List<Lot> lots, long qty, IList<string> refs, DateTime today, long stockBefore)
        {
            List<WhLotPart> slots = new List<WhLotPart>();
            // Zero, negative or missing input plans no lots.
            if (qty <= 0 || lots == null) { return slots; }

            List<Lot> open = new List<Lot>();
            foreach (Lot l in lots)
            {
                if (!l.Open) { continue; }
                // A COPY, so taking from it does not change the caller's lots.
                open.Add(new Lot
                {
                    Id = l.Id,
                    ProductId = l.ProductId,
                    Qty = l.Qty,
                    Received = l.Received,
                    Expiry = l.Expiry,
                    SupplierId = l.SupplierId,
                    SupplierName = l.SupplierName,
                    Ref = l.Ref,
                    UnitCost = l.UnitCost,
                    Time = l.Time,
                    PoId = l.PoId
                });
            }

            // Quantities here are units in thousandths, turned into decimal for the Lots planner.
            decimal left = Money.FromThousandths(qty);
            if (refs != null)
            {
                foreach (string r in refs)
                {
                    if (left <= 0) { break; }
                    Lot hit = null;
                    foreach (Lot l in open)
                    {
                        if (l.Qty <= 0) { continue; }
                        // Each ref claims at most one lot, the first open one that matches with
                        // some quantity left.
                        if (WhMath.RefMatches(l.Id, l.Ref, r)) { hit = l; break; }
                    }
                    if (hit == null) { continue; }
                    decimal take = Math.Min(hit.Qty, left);
                    slots.Add(Part(hit, take));
                    hit.Qty -= take;
                    left -= take;
                }
            }

            // The rest, FIFO on what the sender actually had.
            if (left > 0)
            {
                // The free stock is worked out against the caller's original lots, not the copies
                // already drawn down by refs.
                decimal unlot = Lots.Free(Money.FromThousandths(stockBefore), lots);
                foreach (LotTake t in Lots.Plan(open, left, "", today, unlot))
                {
                    if (t.Lot == null || t.Qty <= 0) { continue; }
                    WhLotPart existing = null;
                    foreach (WhLotPart p in slots)
                    {
                        // Merges into an entry a ref already claimed, so each lot appears once in
                        // the result.
                        if (p.Lot == t.Lot.Id) { existing = p; }
                    }
                    if (existing != null) { existing.Qty += Money.ToThousandths(t.Qty); }
                    else { slots.Add(Part(t.Lot, t.Qty)); }
                }
            }
            return slots;
        }

        private static WhLotPart Part(Lot l, decimal qty)
        {
            return new WhLotPart
            {
                Lot = l.Id,
                Ref = l.Ref ?? "",
                Expiry = l.HasExpiry ? Fmt.Date(l.Expiry) : "",
                Supplier = l.SupplierId ?? "",
                SupplierName = l.SupplierName ?? "",
                Po = l.PoId ?? "",
                Qty = Money.ToThousandths(qty),
                UnitCost = Money.ToPiastres(l.UnitCost)
            };
        }

        /// <summary>
        /// Books a receive. Good units up to what is still on the way post as
        /// <see cref="KindIn"/> on the destination; broken units become a damaged issue;
        /// anything beyond what was on the way becomes an over issue. With
        /// <paramref name="close"/>, whatever is still on the way becomes a short issue.
        /// Nothing is written when any line is unknown or negative.
        /// </summary>
        public static List<WhEffect> Receive(
            WhDoc d, IList<WhReceiveLine> lines, bool close, string at, out string error)
        {
            error = "";
            List<WhEffect> fx = new List<WhEffect>();
            if (!CanReceive(d.Status)) { error = "state"; return fx; }
            if (lines != null)
            {
                foreach (WhReceiveLine rl in lines)
                {
                    // Every row is checked before any change, so a bad row leaves the document
                    // untouched.
                    if (d.Line(rl.Pid) == null) { error = "no_line"; return new List<WhEffect>(); }
                    if (rl.Good < 0 || rl.Damaged < 0) { error = "qty"; return new List<WhEffect>(); }
                }
            }

            if (lines != null)
            {
                foreach (WhReceiveLine rl in lines)
                {
                    WhLine l = d.Line(rl.Pid);
                    long arrive = l.InTransit;
                    // Damaged units are counted against what is on the way first, then good units
                    // take the rest.
                    long broken = Math.Min(rl.Damaged, arrive);
                    long good = Math.Min(rl.Good, arrive - broken);
                    // Anything over the rest is MORE than was sent.
                    long over = rl.Good - good + (rl.Damaged - broken);

                    if (good > 0)
                    {
                        WhEffect rx = new WhEffect
                        {
                            Key = d.ToKey, Pid = l.Pid, Kind = KindIn, Delta = good
                        };
                        // Arrive advances the lots' Received; effects must be posted for that to
                        // stay true.
                        rx.Lots.AddRange(Arrive(l, good, rl.Refs));
                        fx.Add(rx);
                        l.Received += good;
                    }
                    if (broken > 0)
                    {
                        l.Damaged += broken;
                        AddIssue(d, l, DamagedKind, broken, at);
                    }
                    // Over units add to the issue but post no stock; that waits until the issue is
                    // settled.
                    if (over > 0) { l.Over += over; AddIssue(d, l, OverKind, over, at); }
                }
            }

            if (close)
            {
                foreach (WhLine l in d.Lines)
                {
                    long left = l.InTransit;
                    // Short has just been raised, so InTransit on these lines drops to 0 and
                    // StatusAfter cannot return a transit state through them.
                    if (left > 0) { l.Short += left; AddIssue(d, l, Short, left, at); }
                }
            }

            // Stamped even when no rows were given, so a close-only call still records the time.
            d.ReceivedAt = at;
            d.Status = StatusAfter(d);
            return fx;
        }

        private static void AddIssue(WhDoc d, WhLine l, string kind, long qty, string at)
        {
            d.Issues.Add(new WhIssue
            {
                Pid = l.Pid, Name = l.Name, Kind = kind, Qty = qty, Value = qty * l.Cost / 1000,
                At = at ?? ""
            });
        }

        /// <summary>
        /// Takes a line's lots by the scanned refs where those match, then in the line's
        /// order, and marks them received.
        /// </summary>
        private static List<WhLotPart> Arrive(WhLine l, long qty, IList<string> refs)
        {
            List<WhLotPart> slots = new List<WhLotPart>();
            long left = qty;
            if (refs != null)
            {
                foreach (string r in refs)
                {
                    if (left <= 0) { break; }
                    foreach (WhLotPart p in l.Lots)
                    {
                        // Each ref takes from one lot part only, then moves to the next ref.
                        if (p.Left <= 0 || !WhMath.RefMatches(p.Lot, p.Ref, r)) { continue; }
                        long take = Math.Min(p.Left, left);
                        slots.Add(Copy(p, take));
                        p.Received += take;
                        left -= take;
                        break;
                    }
                }
            }
            // Whatever the refs did not cover is taken from the line's lots in order; if the lots
            // run out, fewer parts than qty come back.
            foreach (WhLotPart p in l.Lots)
            {
                if (left <= 0) { break; }
                if (p.Left <= 0) { continue; }
                long take = Math.Min(p.Left, left);
                slots.Add(Copy(p, take));
                p.Received += take;
                left -= take;
            }
            return slots;
        }

        /// <summary>
        /// The line's unclaimed lot parts for a quantity, in the line's order, marked as
        /// received.
        /// </summary>
        public static List<WhLotPart> Remaining(WhLine l, long qty)
        {
            return Arrive(l, qty, null);
        }

        private static WhLotPart Copy(WhLotPart p, long qty)
        {
            return new WhLotPart
            {
                Lot = p.Lot,
                Ref = p.Ref,
                Expiry = p.Expiry,
                Supplier = p.Supplier,
                SupplierName = p.SupplierName,
                Po = p.Po,
                UnitCost = p.UnitCost,
                Serial = p.Serial,
                Qty = qty
            };
        }

        public static string StatusAfter(WhDoc d)
        {
            if (d.InTransit > 0)
            {
                // A receive that accounted for NOTHING is not progress.
                bool any = false;
                foreach (WhLine l in d.Lines)
                {
                    // Short alone does not count as progress, but a closed document has nothing in
                    // transit and never reaches this test.
                    if (l.Received > 0 || l.Damaged > 0 || l.Over > 0)
                    {
                        any = true;
                    }
                }
                return any ? Partial : InTransit;
            }
            // Nothing in transit: Received while an issue is still open, else Done.
            return d.OpenIssues > 0 ? Received : Done;
        }

        // ---- settling issues ----------------------------------------------------------

        /// <summary>
        /// Settles one open issue and returns the movements it posts.
        ///
        /// <list type="bullet">
        /// <item><c>short + write_off</c> — in on the destination, then written off there as <c>transit_lost</c>.</item>
        /// <item><c>short + back_to_source</c> — the units go back in on the source.</item>
        /// <item><c>damaged + keep</c> — in on the destination; <c>write_off</c> also writes them off as <c>damaged</c>.</item>
        /// <item><c>over + keep</c> — in on the destination; <c>keep_deduct</c> also takes them off the source.</item>
        /// </list>
        /// </summary>
        public static List<WhEffect> Settle(
            WhDoc d, int index, string action, string by, string at, out string error)
        {
            error = "";
            List<WhEffect> fx = new List<WhEffect>();
            if (index < 0 || index >= d.Issues.Count) { error = "issue"; return fx; }
            WhIssue issue = d.Issues[index];
            // A settled issue reports "settled" as the error.
            if (issue.State != IssueOpen) { error = IssueSettled; return fx; }
            // Only the actions ActionsFor lists for this kind get this far, so the switch below
            // needs no default.
            if (Array.IndexOf(ActionsFor(issue.Kind), action ?? "") < 0) { error = "action"; return fx; }
            WhLine l = d.Line(issue.Pid);
            if (l == null) { error = "issue"; return fx; }

            switch (issue.Kind)
            {
                case Short:
                    if (action == WriteOff)
                    {
                        WhEffect x = new WhEffect
                        {
                            Key = d.ToKey, Pid = l.Pid, Kind = KindIn,
                            Delta = issue.Qty
                        };
                        // Short units were never received, so they take the line's remaining lot
                        // parts; this advances those lots' Received counts.
                        x.Lots.AddRange(Remaining(l, issue.Qty));
                        fx.Add(x);
                        WhEffect w = new WhEffect
                        {
                            Key = d.ToKey, Pid = l.Pid,
                            Kind = "waste", Reason = ReasonLost,
                            Delta = -issue.Qty
                        };
                        // The waste names the same lots and quantities as the in, so the lot
                        // totals cancel.
                        foreach (WhLotPart p in x.Lots) { w.Lots.Add(Copy(p, p.Qty)); }
                        fx.Add(w);
                    }
                    else // back_to_source — sender restock (+), no waste.
                    {
                        WhEffect x = new WhEffect
                        {
                            Key = d.FromKey, Pid = l.Pid, Kind = KindIn,
                            Delta = issue.Qty
                        };
                        x.Lots.AddRange(Remaining(l, issue.Qty));
                        fx.Add(x);
                    }
                    break;

                case DamagedKind:
                    WhEffect r = new WhEffect
                    {
                        Key = d.ToKey, Pid = l.Pid, Kind = KindIn,
                        Delta = issue.Qty
                    };
                    r.Lots.AddRange(Remaining(l, issue.Qty));
                    fx.Add(r);
                    if (action == WriteOff)
                    {
                        WhEffect w = new WhEffect
                        {
                            Key = d.ToKey, Pid = l.Pid, Kind = "waste",
                            Reason = ReasonDamaged, Delta = -issue.Qty
                        };
                        foreach (WhLotPart p in r.Lots) { w.Lots.Add(Copy(p, p.Qty)); }
                        fx.Add(w);
                    }
                    break;

                case OverKind:
                    fx.Add(new WhEffect
                    {
                        Key = d.ToKey, Pid = l.Pid, Kind = KindIn, Delta = issue.Qty
                    });
                    if (action == KeepAndDeduct)
                    {
                        // The deduction is a transfer out on the source with a negative delta.
                        fx.Add(new WhEffect
                        {
                            Key = d.FromKey, Pid = l.Pid, Kind = KindOut,
                            Delta = -issue.Qty
                        });
                    }
                    break;
            }

            issue.State = IssueSettled;
            issue.Action = action;
            issue.By = by ?? "";
            // When no time is given, the time the issue was raised is kept.
            issue.At = at ?? issue.At;
            d.Status = StatusAfter(d);
            // DoneAt is only set when this settlement finishes the document.
            if (d.Status == Done) { d.DoneAt = at ?? ""; }
            return fx;
        }

        // ---- dates on the way ---------------------------------------------------------

        /// <summary>
        /// Calendar days since <see cref="WhDoc.DispatchedAt"/> in the shop's zone, counted
        /// against <paramref name="today"/>. -1 when the document is not on the way or the
        /// dispatch stamp does not parse.
        /// </summary>
        public static int DaysOnTheWay(WhDoc d, DateTime today, TimeZoneInfo tz)
        {
            if (d.Status != InTransit && d.Status != Partial)
            {
                return -1;
            }
            DateTimeOffset sent;
            if (!Stamps.TryParseIso(d.DispatchedAt, out sent)) { return -1; }
            // Dispatch calendar day in the shop's zone — not 24-hour elapsed.
            DateTime dispatched = TimeZoneInfo.ConvertTime(sent, tz ?? TimeZoneInfo.Utc).Date;
            // Counted in calendar days: a dispatch late yesterday counts as 1 day today.
            return (int)(today.Date - dispatched).TotalDays;
        }

        /// <summary>
        /// THE overdue test: on the way for more than <paramref name="days"/> (at least 1)
        /// calendar days.
        /// </summary>
        public static bool Late(WhDoc d, DateTime today, TimeZoneInfo tz, int days)
        {
            int n = DaysOnTheWay(d, today, tz);
            // Strictly more than the limit, and at least 1: with days 3, day 4 is late but day 3
            // is not.
            return n >= 0 && n > Math.Max(1, days);
        }
    }
}
