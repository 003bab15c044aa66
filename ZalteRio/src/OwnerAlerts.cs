/*
 * Turns sales, shift closes, stock cuts, held-order deletions, till events, login failures, new
 * devices and offline tills into owner alert records, each gated by OwnSettings through Wants for
 * its kind plus a per-kind threshold. OwnEvent is the flat record for every kind; it writes itself
 * to JSON without empty or zero fields and reads itself back. OfSale may return several events for
 * one sale, while the other builders return one event or null. RemovalCounts computes the running
 * counts that callers pass to OfRemoval as countInShift. Route then decides whether each event
 * goes out at once or waits, and DigestDue decides when the waiting ones are gathered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// One alert of any kind; each builder fills only the fields its kind uses and leaves the rest
    /// empty or zero.
    /// </summary>
    public sealed class OwnEvent
    {
        /// <summary>
        /// An event counts as Late when Detected minus At is strictly greater than ten minutes.
        /// </summary>
        public static readonly TimeSpan LateAfter = TimeSpan.FromMinutes(10);
        public string Id = "";
        public string Kind = "";
        public string Ref = "";
        public string Branch = "";
        public string BranchName = "";
        public string Till = "";
        public string Cashier = "";
        public string CashierId = "";
        public string Number = "";
        public string Approver = "";
        public string Product = "";
        public string Customer = "";
        public string Note = "";
        public string Link = "";
        public DateTimeOffset At;
        public DateTimeOffset Detected;
        public bool Late, Severe;
        public bool Unapproved;
        public bool OwnRight;
        public bool ApprovalUnknown;
        /// <summary>
        /// Amount comes from Money.ToPiastres in the sale and stock builders, but in OfShift it is
        /// the signed counted-minus-expected difference. Qty is stored in thousandths via
        /// Money.ToThousandths in OfSale.
        /// </summary>
        public long No, Amount, Listed, Sold, Expected, Counted, Qty;
        public int Pct, CapPct, Count, Minutes, Lines;

        public JsonObj ToJson()
        {
            // id, kind, ref, late and severe are written even when empty or false. The two
            // timestamps use a fixed invariant pattern with offset, which FromJson parses back.
            var o = JsonText.Obj()
                .Set("id", Id).Set("kind", Kind).Set("ref", Ref)
                .Set("at", At.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture))
                .Set("detected", Detected.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture))
                .Set("late", Late).Set("severe", Severe);
            // These helpers skip empty strings and zero numbers. Negative numbers, such as a short
            // shift difference, are still written.
            Action<string, string> s = (k, v) => { if (!string.IsNullOrEmpty(v)) o.Set(k, v); };
            Action<string, long> n = (k, v) => { if (v != 0) o.Set(k, v); };
            s("branch", Branch); s("branch_name", BranchName); s("till", Till);
            s("cashier", Cashier); s("cashier_id", CashierId);
            s("number", Number); s("approver", Approver);
            s("product", Product); s("customer", Customer); s("note", Note); s("link", Link);
            if (Unapproved) o.Set("unapproved", true);
            if (OwnRight) o.Set("own_right", true);
            if (ApprovalUnknown) o.Set("approval_unknown", true);
            n("no", No); n("amount", Amount); n("listed", Listed); n("sold", Sold);
            n("expected", Expected); n("counted", Counted); n("qty", Qty);
            // The int fields widen to long when passed to the n helper.
            n("pct", Pct); n("cap_pct", CapPct); n("count", Count);
            n("minutes", Minutes); n("lines", Lines);
            return o;
        }

        /// <summary>
        /// A null input yields a blank event with default timestamps, and a timestamp that fails to
        /// parse also stays at its default.
        /// </summary>
        public static OwnEvent FromJson(object o)
        {
            var e = new OwnEvent();
            if (o == null) return e;
            Func<string, string> s = k => JsonText.Str(o, k);
            Func<string, long> n = k => JsonText.Long(o, k);
            e.Id = s("id"); e.Kind = s("kind"); e.Ref = s("ref");
            e.Branch = s("branch"); e.BranchName = s("branch_name");
            e.Till = s("till"); e.Cashier = s("cashier"); e.CashierId = s("cashier_id");
            e.Number = s("number"); e.Approver = s("approver");
            e.Product = s("product"); e.Customer = s("customer");
            e.Note = s("note"); e.Link = s("link");
            DateTimeOffset t;
            if (DateTimeOffset.TryParse(s("at"), CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) e.At = t;
            if (DateTimeOffset.TryParse(s("detected"), CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) e.Detected = t;
            e.Late = JsonText.Bool(o, "late"); e.Severe = JsonText.Bool(o, "severe");
            e.Unapproved = JsonText.Bool(o, "unapproved");
            e.OwnRight = JsonText.Bool(o, "own_right");
            e.ApprovalUnknown = JsonText.Bool(o, "approval_unknown");
            e.No = n("no"); e.Amount = n("amount"); e.Listed = n("listed"); e.Sold = n("sold");
            e.Expected = n("expected"); e.Counted = n("counted"); e.Qty = n("qty");
            // These fields were written as longs by ToJson, so they are narrowed back to int.
            e.Pct = (int)n("pct"); e.CapPct = (int)n("cap_pct");
            e.Count = (int)n("count"); e.Minutes = (int)n("minutes"); e.Lines = (int)n("lines");
            return e;
        }
    }

    /// <summary>
    /// Holds what OfSale needs beyond the Sale itself: where and when it was rung, the discount
    /// cap, whether the cashier may exceed the cap or change prices, any named approvers, and a
    /// lookup for listed prices.
    /// </summary>
    public sealed class OwnSaleFacts
    {
        public string Branch = "", BranchName = "";
        public string Till = "", CashierId = "";
        public DateTimeOffset At;
        public DateTimeOffset Detected;
        public string Ref = "";
        /// <summary>
        /// A cap of zero or less turns off the discount_cap check in OfSale.
        /// </summary>
        public decimal CapPct;
        public bool CanDiscountOver;
        public string DiscountApprover = "";
        public bool CanPriceChange;
        public string PriceApprover = "";
        /// <summary>
        /// When no one has the right and no approver is named, this flag decides whether the event
        /// is marked ApprovalUnknown or Unapproved.
        /// </summary>
        public bool ApprovalUnknown;
        /// <summary>
        /// OfSale calls this once per line. A line counts only when it returns a positive listed
        /// price in piastres that is above the line's sold price.
        /// </summary>
        public Func<SaleLine, long?> ListedIfOff;
    }

    /// <summary>
    /// Stateless builders: each result depends only on the arguments and the settings passed in.
    /// </summary>
    public static class OwnRules
    {
        /// <summary>
        /// The two values Route returns.
        /// </summary>
        public const string Now = "now";
        public const string Digest = "digest";

        /// <summary>
        /// Returns an empty list when the sale or settings are null or alerts are off. VOID and
        /// RETURN give at most one event and return early. A SALE can yield discount_cap or
        /// discount (never both), plus price_below, credit_sale and outside_hours. With f null,
        /// only discount and credit_sale can fire.
        /// </summary>
        public static List<OwnEvent> OfSale(Sale s, OwnSaleFacts f, OwnSettings set)
        {
            var outEvents = new List<OwnEvent>();
            if (s == null || set == null || !set.On) return outEvents;
            Func<string, OwnEvent> baseEv = (k) => Base(k, f, s);
            // The absolute value lets negative void and return totals be compared with the
            // minimums as positive amounts.
            var total = Math.Abs(Money.ToPiastres(s.Total));
            if (s.Kind == "VOID")
            {
                // A VoidMin of zero means every void qualifies; RefundMin below works the same
                // way.
                if (set.Wants("void") && (set.VoidMin == 0 || total >= set.VoidMin))
                { var e = baseEv("void"); e.Amount = total; outEvents.Add(e); }
                return outEvents;
            }
            if (s.Kind == "RETURN")
            {
                if (set.Wants("refund") && (set.RefundMin == 0 || total >= set.RefundMin))
                { var e = baseEv("refund"); e.Amount = total; e.Number = s.DisplayNo; e.Note = s.RefDisplay; outEvents.Add(e); }
                return outEvents;
            }
            // SALE
            decimal gross = 0m;
            // pct is the manual discount as a floored whole percent of gross. For example, a 15
            // discount on a 200 gross gives 7.5, which floors to 7.
            foreach (var l in s.Lines) gross += l.Gross;
            var disc = s.ManualDiscount;
            var pct = gross > 0 && disc > 0 ? (int)Math.Floor(disc * 100m / gross) : 0;
            // The cap check comes first; if it fires, the plain discount event is skipped. If the
            // cap is exceeded but discount_cap is not wanted, the plain discount check still runs.
            if (f != null && f.CapPct > 0 && CartPricing.OverCap(s, f.CapPct, false) && set.Wants("discount_cap"))
            {
                var e = baseEv("discount_cap");
                e.Amount = Money.ToPiastres(disc); e.Pct = pct; e.CapPct = (int)Math.Round(f.CapPct);
                e.Approver = f.DiscountApprover ?? "";
                e.OwnRight = f.CanDiscountOver;
                // The outcome has three branches. OwnRight is set when the cashier may exceed the
                // cap. A named approver leaves both flags false. With no approver,
                // f.ApprovalUnknown picks Unapproved or ApprovalUnknown. Only Unapproved makes the
                // event severe, which replaces the kind's default.
                e.Unapproved = !f.CanDiscountOver && e.Approver.Length == 0 && !f.ApprovalUnknown;
                e.ApprovalUnknown = !f.CanDiscountOver && e.Approver.Length == 0 && f.ApprovalUnknown;
                e.Severe = e.Unapproved;
                outEvents.Add(e);
            }
            else if (set.Wants("discount") && set.DiscPct > 0 && pct >= set.DiscPct)
            {
                var e = baseEv("discount");
                e.Amount = Money.ToPiastres(disc); e.Pct = pct;
                outEvents.Add(e);
            }
            // Reports one event per sale, for the line with the largest total shortfall. Lines
            // holds how many lines reached PricePct.
            if (set.Wants("price_below") && f != null && f.ListedIfOff != null)
            {
                OwnEvent worst = null; var n = 0;
                foreach (var l in s.Lines)
                {
                    var listed = f.ListedIfOff(l);
                    var sold = Money.ToPiastres(l.Price);
                    if (listed.HasValue && listed.Value > 0 && sold < listed.Value)
                    {
                        // A floored percent below the listed price. For example, listed 1000 and
                        // sold 850 gives 15.
                        var p = (int)Math.Floor((listed.Value - sold) * 100m / listed.Value);
                        if (p >= set.PricePct)
                        {
                            n++;
                            // Shortfall is weighed by absolute quantity. worst.Qty is stored in
                            // thousandths, so it is converted back before comparing. On a tie the
                            // earlier line is kept.
                            if (worst == null || (listed.Value - sold) * Math.Abs(l.Qty) >
                                (worst.Listed - worst.Sold) * Math.Abs(Money.FromThousandths(worst.Qty)))
                            {
                                worst = baseEv("price_below");
                                worst.Product = l.Name; worst.Listed = listed.Value; worst.Sold = sold;
                                worst.Pct = p; worst.Qty = Money.ToThousandths(l.Qty);
                            }
                        }
                    }
                }
                // The approval flags follow the same three-way rule as discount_cap, but Severe
                // keeps the value SevereKind gave it.
                if (worst != null) { worst.Lines = n; worst.Approver = f.PriceApprover ?? ""; worst.OwnRight = f.CanPriceChange; worst.Unapproved = !f.CanPriceChange && worst.Approver.Length == 0 && !f.ApprovalUnknown; worst.ApprovalUnknown = !f.CanPriceChange && worst.Approver.Length == 0 && f.ApprovalUnknown; outEvents.Add(worst); }
            }
            // A CreditMax of zero reports every credit sale; otherwise the total must be at or
            // above it.
            if (s.Tender == "CREDIT" && set.Wants("credit_sale") && (set.CreditMax == 0 || total >= set.CreditMax))
            {
                var e = baseEv("credit_sale");
                e.Amount = total; e.Customer = s.CustomerName ?? "";
                outEvents.Add(e);
            }
            // Uses the minute of the day from f.At; for example, 21:35 gives 1295. The note shows
            // the configured opening span.
            if (set.Wants("outside_hours") && set.HasHours && f != null && !set.OpenAt(f.At.Hour * 60 + f.At.Minute))
            {
                var e = baseEv("outside_hours");
                e.Amount = total; e.Note = OwnKeys.Hhmm(set.Open) + "–" + OwnKeys.Hhmm(set.Close);
                outEvents.Add(e);
            }
            return outEvents;
        }

        /// <summary>
        /// Shared fields for sale events. Ref is the sale's ref plus "#" and the kind, so different
        /// kinds from one sale get distinct Refs. Without f, the location, times and Ref stay at
        /// their defaults.
        /// </summary>
        private static OwnEvent Base(string kind, OwnSaleFacts f, Sale s)
        {
            var e = new OwnEvent { Kind = kind, Severe = OwnKeys.SevereKind(kind) };
            e.Number = s.DisplayNo; e.No = s.ReceiptNo; e.Cashier = s.Cashier ?? "";
            if (f != null) { e.At = f.At; e.Detected = f.Detected; e.Late = f.Detected - f.At > OwnEvent.LateAfter; e.Branch = f.Branch; e.BranchName = f.BranchName; e.Till = f.Till; e.CashierId = f.CashierId; e.Ref = f.Ref + "#" + kind; }
            e.Link = "/receipts/" + Uri.EscapeDataString(e.Number);
            return e;
        }

        public static OwnEvent OfShift(OwnSettings set, string shiftId, string cashier, string cashierId,
            long expected, long counted, DateTimeOffset at, DateTimeOffset detected,
            string branch, string branchName, string till)
        {
            if (set == null || !set.Wants("shift_diff")) return null;
            // A positive d means the drawer was over and a negative d means it was short; Amount
            // keeps the sign. Even with a ShiftDiff of zero, an exact match gives no event.
            var d = counted - expected;
            if (d == 0 || Math.Abs(d) < set.ShiftDiff) return null;
            return new OwnEvent
            {
                Kind = "shift_diff", Severe = true, Ref = "shift#" + shiftId,
                Cashier = cashier ?? "", CashierId = cashierId ?? "",
                Expected = expected, Counted = counted, Amount = d, At = at, Detected = detected,
                Late = detected - at > OwnEvent.LateAfter, Branch = branch, BranchName = branchName, Till = till,
                Link = "/shifts/" + Uri.EscapeDataString(shiftId ?? "")
            };
        }

        public static OwnEvent OfStockCut(OwnSettings set, string reference, string product, string pid,
            long delta, long unitCost, string reason, string by, string byId, DateTimeOffset at, DateTimeOffset detected,
            string branch, string branchName)
        {
            // Only negative deltas count. The minimum is at least 1 even when StockMin is zero or
            // negative. Qty is stored positive, and Amount is that quantity times the unit cost,
            // converted to piastres.
            if (set == null || !set.Wants("stock_down") || delta >= 0 || -delta < Math.Max(1, set.StockMin)) return null;
            return new OwnEvent
            {
                Kind = "stock_down", Ref = reference, Product = product ?? "", Qty = -delta,
                Amount = Money.ToPiastres(Money.FromThousandths(-delta) * Money.FromPiastres(unitCost)),
                Note = reason ?? "", Cashier = by ?? "", CashierId = byId ?? "",
                At = at, Detected = detected, Late = detected - at > OwnEvent.LateAfter,
                Branch = branch, BranchName = branchName, Link = "/stock/movements?pid=" + Uri.EscapeDataString(pid ?? ""), Severe = OwnKeys.SevereKind("stock_down")
            };
        }

        public static OwnEvent OfHeldDelete(OwnSettings set, string reference, long no, string table,
            string by, string byId, DateTimeOffset at, DateTimeOffset detected,
            string branch, string branchName, string till)
        {
            // Every held-order deletion is reported when the kind is wanted; there is no
            // threshold.
            if (set == null || !set.Wants("held_delete")) return null;
            return new OwnEvent
            {
                Kind = "held_delete", Ref = reference, No = no, Number = no.ToString(CultureInfo.InvariantCulture),
                Note = table ?? "", Cashier = by ?? "", CashierId = byId ?? "",
                At = at, Detected = detected, Late = detected - at > OwnEvent.LateAfter,
                Branch = branch, BranchName = branchName, Till = till, Link = "/team/activity"
            };
        }

        public static OwnEvent OfRemoval(OwnSettings set, TillEvent t, int countInShift,
            DateTimeOffset at, DateTimeOffset detected, string branch, string branchName, string till)
        {
            if (set == null || t == null || !t.IsRemoval || !set.Wants("line_deleted")) return null;
            // Two triggers: one large removal, or the shift's running count reaching RemoveN. A
            // threshold of zero disables its trigger. A single removal gets a Ref from its own id.
            // A burst gets a Ref from till, shift (or the date of at) and person, so burst events
            // in one shift share it. Count is set only for bursts, and cart_cleared events carry
            // Lines of at least 1 instead of a product and qty.
            var single = set.RemoveMin > 0 && t.Amount >= set.RemoveMin;
            var burst = set.RemoveN > 0 && countInShift >= set.RemoveN;
            if (!single && !burst) return null;
            return new OwnEvent
            {
                Kind = "line_deleted",
                Severe = OwnKeys.SevereKind("line_deleted"),
                Cashier = t.Cashier ?? "", CashierId = t.CashierId ?? "",
                Product = t.Kind == "cart_cleared" ? "" : (t.Name ?? ""),
                Qty = t.Kind == "cart_cleared" ? 0 : t.Qty,
                Amount = t.Amount,
                Lines = t.Kind == "cart_cleared" ? Math.Max(1, t.Lines) : 0,
                No = t.HeldNo, Note = t.Kind,
                At = at, Detected = detected, Late = detected - at > OwnEvent.LateAfter,
                Branch = branch ?? "", BranchName = branchName ?? "", Till = till ?? "",
                Ref = single ? ("tev#" + t.Till + "#" + t.Id)
                     : "tevn#" + t.Till + "#" + (t.Shift.Length > 0 ? t.Shift : at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + "#" + (t.CashierId.Length > 0 ? t.CashierId : t.Cashier), Count = single ? 0 : countInShift,
                Link = "/team/activity"
            };
        }

        public static OwnEvent OfNoSale(OwnSettings set, TillEvent t,
            DateTimeOffset at, DateTimeOffset detected, string branch, string branchName, string till)
        {
            if (set == null || t == null || t.Kind != "no_sale" || !set.Wants("drawer_open")) return null;
            return new OwnEvent
            {
                Kind = "drawer_open", Severe = OwnKeys.SevereKind("drawer_open"),
                Ref = "tev#" + t.Till + "#" + t.Id,
                Cashier = t.Cashier ?? "", CashierId = t.CashierId ?? "",
                At = at, Detected = detected, Late = detected - at > OwnEvent.LateAfter,
                Branch = branch ?? "", BranchName = branchName ?? "", Till = till ?? "", Link = "/team/activity"
            };
        }

        /// <summary>Running removal count per till, shift and person, in time order.</summary>
        public static Dictionary<string, int> RemovalCounts(IEnumerable<TillEvent> events)
        {
            // Sorting by Moment makes each count a running total in time order. Results are keyed
            // by event id, so a repeated id keeps its later count.
            var list = new List<TillEvent>();
            foreach (var t in events) if (t != null && t.IsRemoval) list.Add(t);
            list.Sort((a, b) => a.Moment.CompareTo(b.Moment));
            var run = new Dictionary<string, int>(StringComparer.Ordinal);
            var out_ = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var t in list)
            {
                // The key is till, then shift (or the date of Moment when there is none), then
                // CashierId (or Cashier when that is empty).
                var k = t.Till + "|" + (t.Shift.Length > 0 ? t.Shift : t.Moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                    + "|" + (t.CashierId.Length > 0 ? t.CashierId : t.Cashier);
                // TryGetValue leaves c at zero for a key not seen yet.
                int c; run.TryGetValue(k, out c); run[k] = c + 1;
                out_[t.Id] = c + 1;
            }
            return out_;
        }

        public static OwnEvent OfBurst(OwnSettings set, string cashier, string cashierId, int count,
            DateTimeOffset at, DateTimeOffset detected, string branch, string branchName)
        {
            if (set == null || !set.Wants("void_burst")) return null;
            if (count < set.BurstN) return null;
            // Splits time into fixed buckets of BurstMinutes, never shorter than 60 seconds. For
            // example, 15 minutes gives 900-second buckets, and bursts in one bucket share a Ref.
            // A null cashierId falls back to cashier, but an empty one does not.
            var window = at.ToUnixTimeSeconds() / Math.Max(60, set.BurstMinutes * 60);
            return new OwnEvent
            {
                Kind = "void_burst", Severe = true,
                Ref = "burst#" + (cashierId ?? cashier) + "#" + window.ToString(CultureInfo.InvariantCulture),
                Cashier = cashier ?? "", CashierId = cashierId ?? "", Count = count, Minutes = set.BurstMinutes,
                At = at, Detected = detected, Late = detected - at > OwnEvent.LateAfter,
                Branch = branch, BranchName = branchName, Link = "/reports/receipts"
            };
        }

        public static OwnEvent OfLoginFailures(OwnSettings set, string who, string whoId, string till,
            int count, DateTimeOffset at)
        {
            if (set == null || !set.Wants("login_failed")) return null;
            if (count < set.LoginN) return null;
            // Fixed 900-second buckets, so repeats within one bucket share a Ref. Detected equals
            // at, so these events are never Late.
            var window = at.ToUnixTimeSeconds() / 900L;
            return new OwnEvent
            {
                Kind = "login_failed", Severe = true,
                Ref = "login#" + (whoId ?? who) + "#" + till + "#" + window.ToString(CultureInfo.InvariantCulture),
                Cashier = who ?? "", CashierId = whoId ?? "", Till = till ?? "", Count = count,
                At = at, Detected = at, Link = "/team/activity",
            };
        }

        public static OwnEvent OfNewDevice(OwnSettings set, string device, string name, string role,
            string by, DateTimeOffset at, string branch, string branchName)
        {
            // Till shows the device name, or the device id when the name is null.
            if (set == null || !set.Wants("new_device")) return null;
            return new OwnEvent
            {
                Kind = "new_device", Severe = true, Ref = "device#" + device,
                Till = name ?? device, Note = role ?? "", Cashier = by ?? "",
                At = at, Detected = at, Branch = branch, BranchName = branchName, Link = "/settings/devices"
            };
        }

        public static OwnEvent OfTillOffline(OwnSettings set, string device, string name, int minutes,
            long sinceMs, DateTimeOffset at, string branch, string branchName)
        {
            // Reported only when opening hours are set. The Ref includes sinceMs, so every report
            // for one offline spell shares a Ref.
            if (set == null || !set.Wants("till_offline") || !set.HasHours) return null;
            if (minutes < set.OfflineMinutes) return null;
            return new OwnEvent
            {
                Kind = "till_offline", Severe = true,
                Ref = "offline#" + device + "#" + sinceMs.ToString(CultureInfo.InvariantCulture),
                Till = name ?? device, Minutes = minutes, At = at, Detected = at,
                Branch = branch, BranchName = branchName, Link = "/settings/devices"
            };
        }

        /// <summary>Whether a new event is sent now or kept for the digest.</summary>
        public static string Route(OwnSettings s, bool severe, int localMinute, int sentThisHour)
        {
            // Checks run in this order: quiet time, then mode, then the hourly cap. For example,
            // in smart mode a severe event with sentThisHour 3 and CapHour 3 goes to the digest. A
            // CapHour of zero sends everything to the digest.
            if (s.QuietAt(localMinute)) return Digest;
            if (s.Mode == "hourly") return Digest;
            if (s.Mode == "smart" && !severe) return Digest;
            if (sentThisHour >= s.CapHour) return Digest;
            return Now;
        }

        /// <summary>Whether a digest should be built for the local hour we are in.</summary>
        public static bool DigestDue(OwnSettings s, long lastDigestMs, long nowMs, int localMinute)
        {
            if (s.QuietAt(localMinute)) return false;
            // Integer division by 3,600,000 compares hour numbers since the Unix epoch. A digest
            // is therefore due at most once per epoch hour, and with lastDigestMs at zero it is
            // due on the first call outside quiet time.
            return nowMs / 3600000 > lastDigestMs / 3600000;
        }
    }
}
