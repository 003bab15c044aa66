/*
 * Turns owner alerts into readable text, flags cashiers whose day stands out against their own
 * past, and keeps an append-only log of till events. OwnText builds a headline (Kind), a one-line
 * body (Body) and a where/when line (Context), then combines them into a preview Message or into
 * digest Lines under Digest's per-kind counts; every amount goes through the caller's money
 * formatter. OwnNorms.Compare averages each cashier's past worked days and flags today's voids,
 * returns or discount share, and Block and Describe turn the flagged lines into text. TillEvent
 * stores one till action as a JSON line, and TillEventLog appends those lines and hands out the
 * ones after a sent count kept in a side file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // The text the shop owner reads about an alert, in three shapes:
    //   * the one-line body of a single alert;
    //   * a full preview message: headline, body, where and when, app link;
    //   * digest lines, one per alert, under a count of each kind.
    //
    // Money arrives as raw minor units together with a formatter, so no
    // sentence ever shows an unformatted amount.
    public static class OwnText
    {
        // Fixed Kind → locale key. The map is the only place a headline
        // template is chosen, so adding a kind means adding a line here.
        public static string Kind(string kind, string locale)
        {
            // The hr_reminder headline comes from HrText rather than the L table, and expires_soon
            // uses an rst_ key; every other kind becomes "own_k_" + kind, so "void" looks up
            // "own_k_void".
            if (kind == "hr_reminder")
                return HrText.T(locale, "hr_k_reminder");
            var l = L.For(locale);
            return l.T(
                kind == "expires_soon" ? "rst_k_expires_soon"
                : "own_k_" + kind);
        }

        // The one-line body of an alert: what happened, in the owner's
        // language. An unknown kind falls back to the kind itself.
        public static string Body(OwnEvent e, string locale, Func<long, string> money)
        {
            // Each case reads OwnEvent fields by what they mean for that kind, and the same field
            // carries different things across kinds: Count is a tally for void_burst but a number
            // of minutes for hr_ot_limit, and Customer names whichever party the kind involves.
            var t = L.For(locale);
            switch (e.Kind)
            {
                case "void":
                    return t.T("own_t_void", e.Number, money(e.Amount));
                case "refund":
                    return t.T("own_t_refund", e.Number, money(e.Amount));
                case "discount":
                    return t.T("own_t_discount", e.Number, e.Pct, money(e.Amount));
                case "discount_cap":
                    // discount_cap and price_below both end with the approval clause from
                    // Approval, after an em dash.
                    return t.T("own_t_discount_cap", e.Number, e.Pct, e.CapPct)
                        + " — " + Approval(e, t);
                case "price_below":
                    // Only the first product is named; when Lines > 1 the rest are counted, so an
                    // alert covering 3 lines adds a "more lines" phrase with 2.
                    return t.T("own_t_price_below",
                            e.Number, e.Product, money(e.Sold), money(e.Listed))
                        + (e.Lines > 1
                            ? " " + t.T("own_t_more_lines", e.Lines - 1) : "")
                        + " — " + Approval(e, t);
                case "held_delete":
                    // Note is read without a null check, so it is expected to be at least "", and
                    // it is shown in parentheses only when non-empty.
                    return t.T("own_t_held_delete", e.Number)
                        + (e.Note.Length > 0 ? " (" + e.Note + ")" : "");
                case "line_deleted":
                    // Note carries the TillEvent kind: cart_cleared reports the number of lines
                    // and the amount, line_reduced picks the reduced wording, and any other value
                    // uses the removed wording. Qty is in thousandths and is converted before
                    // Fmt.Qty.
                    string line = e.Note == TillEvent.CartCleared
                        ? t.T("fxl_own_t_cart_cleared", e.Lines, money(e.Amount))
                        : t.T(e.Note == TillEvent.LineReduced
                                ? "fxl_own_t_line_reduced" : "fxl_own_t_line_removed",
                              e.Product, Fmt.Qty(Money.FromThousandths(e.Qty)), money(e.Amount));
                    // A positive Count adds how many removals were made, after an em dash.
                    return line + (e.Count > 0
                        ? " — " + t.T("fxl_own_t_removals", e.Count) : "");
                case "drawer_open":
                    return t.T("fxl_own_t_drawer_open");
                case "shift_diff":
                    // A non-negative Amount reads as an overage, zero included; a shortage is
                    // negated so the sentence shows a positive sum, e.g. Amount −500 prints
                    // money(500) as short.
                    return e.Amount >= 0
                        ? t.T("own_t_shift_over", money(e.Amount), money(e.Counted), money(e.Expected))
                        : t.T("own_t_shift_short", money(-e.Amount), money(e.Counted), money(e.Expected));
                case "credit_sale":
                    return t.T("own_t_credit_sale", e.Number, money(e.Amount), e.Customer);
                case "stock_down":
                    return t.T("own_t_stock_down", e.Product,
                               Fmt.Qty(Money.FromThousandths(e.Qty)), money(e.Amount))
                        + (e.Note.Length > 0 ? " — " + e.Note : "");
                case "outside_hours":
                    return t.T("own_t_outside_hours", e.Number, Time(e.At), e.Note);
                case "void_burst":
                    return t.T("own_t_void_burst", e.Count, e.Minutes);
                case "login_failed":
                    return t.T("own_t_login_failed", e.Count);
                case "new_device":
                    return t.T("own_t_new_device", e.Till);
                case "till_offline":
                    return t.T("own_t_till_offline", e.Till, e.Minutes);
                case "att_offline":
                    return t.T("own_t_att_offline", e.Till, e.Minutes);
                case "att_nobody_in":
                    return t.T("own_t_att_nobody_in", e.BranchName.Length > 0 ? e.BranchName : e.Branch, e.Minutes);
                case "att_selling_unclocked":
                    return t.T("own_t_att_selling_unclocked", e.Cashier);
                case "hr_ot_limit":
                    // Minutes and Count both hold minutes here, turned into hours through
                    // thousandths: 90 minutes gives 90*1000/60 = 1500, shown as 1.5. The integer
                    // division truncates, so 100 minutes gives 1666, not 1667.
                    return t.T("own_t_hr_ot_limit", e.Cashier,
                        Fmt.Qty(Money.FromThousandths((long)e.Minutes * 1000 / 60)),
                        Fmt.Qty(Money.FromThousandths((long)e.Count * 1000 / 60)));
                case "hr_labour_cost":
                    return t.T("own_t_hr_labour_cost", e.Pct, e.CapPct,
                        money(e.Amount), money(e.Expected));
                case "hr_request_waiting":
                    return t.T("own_t_hr_request_waiting", e.Count, e.Minutes);
                case "hr_reminder":
                    return HrText.Reminder(e, locale);
                case "ai_paused":
                    return t.T("ai_own_t_paused", e.Till, e.Count);
                case "po_reply":
                    // Pct is in tenths of a percent, so 125 becomes 12.5m; a positive Count is
                    // passed on only as a yes/no flag.
                    return t.T("pol_own_t", e.Customer, e.Number,
                        PoLinkRules.Summary(e.Product, e.Lines, e.Pct / 10m,
                            e.Count > 0, e.Note, locale));
                case "proc_approval":
                    // Minutes is shown in whole hours by integer division, so 150 becomes 2.
                    return t.T("proc_own_t_approval", e.Count, e.Number, e.Minutes / 60);
                case "proc_exception":
                    return t.T("proc_own_t_exception", e.Number, e.Customer,
                        ProcText.Kinds(e.Note, locale), money(e.Amount));
                case "proc_late":
                    return t.T("proc_own_t_late", e.Count, e.Note);
                case "mkt_feed":
                    return t.T("mkt_own_t_feed", e.Customer, e.Count) + (e.Note.Length > 0 ? " — " + e.Note : "");
                case "mkt_waiting":
                    return t.T("mkt_own_t_waiting", e.Customer, e.Number, e.Minutes);
                case "mkt_stock":
                    return t.T("mkt_own_t_stock", e.Customer, e.Product, e.Expected, e.Counted);
                case "fd_handoff":
                    return t.T("fd_own_t_handoff", e.Customer, e.Minutes)
                        + (e.Note.Length > 0 ? " — " + e.Note : "");
                case "expires_soon":
                    return RstText.ExpiresSoon(e.Product,
                        Fmt.Qty(Money.FromThousandths(e.Qty)), e.Count, e.Note,
                        money(e.Amount), locale);
                case "margin_squeezed":
                    // Pct is again in tenths; Expected is formatted only when positive, otherwise
                    // an empty string is passed.
                    return StockAlertText.Squeezed(e.Product,
                        money(e.Listed), money(e.Sold),
                        StockAlertText.Pct(e.Pct / 10m), money(e.Amount),
                        e.CapPct, e.Expected > 0 ? money(e.Expected) : "",
                        locale);
                case "wh_late":
                    return WhText.LateAlert(t, e.No, e.Product, e.Customer, e.Minutes, money(e.Amount));
                case "wh_issue":
                    return WhText.IssueAlert(t, e.No, e.Customer, e.Count,
                        WhText.Kinds(t, e.Note), money(e.Amount));
                case "sub_past_due":
                case "sub_churn":
                case "sub_unscheduled":
                    return SubText.Alert(t, e.Kind, e.Customer, e.Count, e.Pct, money(e.Amount));
                case "prj_late":
                case "prj_over":
                case "prj_unbilled":
                case "prj_retention":
                    return PrjText.Alert(t, e.Kind, e.Number, e.Customer, e.Minutes, e.Pct, money(e.Amount));
                case "exp_waiting":
                case "exp_box_low":
                case "exp_breach":
                    return ExpText.Alert(t, e.Kind, e.Number, e.Customer, e.Minutes, money(e.Amount));
                case "crm_done":
                case "crm_quiet":
                case "crm_stuck":
                    return CrmText.Alert(t, e.Kind, e.Customer, e.Number, e.Minutes, e.Count, money(e.Amount));
                case "fa_warranty":
                    return t.T("fa_own_t_warranty", e.Number, e.Product, e.Note, e.Minutes);
                case "fa_run":
                    return t.T("fa_own_t_run", e.Note, e.Count);
                case "fa_count":
                    return t.T("fa_own_t_count", e.Number, e.Customer, e.Minutes, e.Count);
                case "slow_stock":
                    // The could-move clause is added only when there are both Lines to move and a
                    // Note naming where.
                    var s = StockAlertText.Slow(e.Count, e.Minutes, money(e.Amount), e.Product, locale);
                    if (e.Lines > 0 && e.Note.Length > 0)
                        s += " — " + StockMoveText.CouldMove(e.Lines, e.Note, locale);
                    return s;
                default:
                    // An unknown kind gets its own name as the body, so a new kind still produces
                    // some text.
                    return e.Kind;
            }
        }

        /// <summary>
        /// The first match wins: the owner's own right, then a named approver, then unknown
        /// approval, and otherwise no approval.
        /// </summary>
        static string Approval(OwnEvent e, LocaleStrings t)
        {
            if (e.OwnRight) return t.T("own_own_right");
            if (e.Approver.Length > 0) return t.T("own_approved_by", e.Approver);
            if (e.ApprovalUnknown) return t.T("own_approval_unknown");
            return t.T("own_no_approval");
        }

        public static string Time(DateTimeOffset at)
        {
            // Gives a 24-hour clock time only, with no date, read in the offset the value already
            // carries.
            return at.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        // Where / when for a one-liner or a notification:
        // cashier · branch · till · time.
        public static string Context(OwnEvent e, string locale, Func<DateTimeOffset, string> day)
        {
            var t = L.For(locale);
            var w = new List<string>();
            // Empty cashier or branch parts are skipped, but the time part is always present.
            if (e.Cashier.Length > 0) w.Add(t.T("own_who", e.Cashier));
            if (e.BranchName.Length > 0) w.Add(e.BranchName);
            // Device alerts already name the till in their body.
            if (e.Till.Length > 0 && e.Kind != "new_device"
                    && e.Kind != "till_offline" && e.Kind != "ai_paused")
                w.Add(e.Till);
            // With day null only the time is shown; Late wraps the whole date-and-time text in the
            // late wording.
            var when = (day != null ? day(e.At) + " " : "") + Time(e.At);
            w.Add(e.Late ? t.T("own_late", when) : when);
            return string.Join(" · ", w.ToArray());
        }

        // Full preview message: headline + body + context + app link.
        public static string Message(OwnEvent e, string locale, Func<long, string> money,
                                     Func<DateTimeOffset, string> day, string appUrl)
        {
            var sb = new StringBuilder();
            // Severe picks the siren mark over the warning sign; the headline, body and context
            // each take one line.
            sb.Append(e.Severe ? "🚨 " : "⚠ ")
              .Append(Kind(e.Kind, locale)).Append('\n');
            sb.Append(Body(e, locale, money)).Append('\n');
            sb.Append(Context(e, locale, day));
            // The link is added only when both appUrl and e.Link are non-empty; trailing slashes
            // are trimmed from appUrl before Link is appended as it is.
            if (!string.IsNullOrEmpty(appUrl) && e.Link.Length > 0)
                sb.Append('\n').Append(appUrl.TrimEnd('/')).Append(e.Link);
            return sb.ToString();
        }

        // One digest line: "• time Kind: body (cashier · branch)".
        public static string Line(OwnEvent e, string locale, Func<long, string> money)
        {
            var t = L.For(locale);
            // Cashier and branch go in parentheses, the branch alone when there is no cashier, and
            // nothing when there is neither. Unlike Context, there is no till and no date.
            var where = e.Cashier.Length > 0
                ? " (" + t.T("own_who", e.Cashier) + (e.BranchName.Length > 0 ? " · " + e.BranchName : "") + ")"
                : e.BranchName.Length > 0 ? " (" + e.BranchName + ")" : "";
            return "• " + (e.Late ? t.T("own_late", Time(e.At)) : Time(e.At))
                 + " " + Kind(e.Kind, locale) + ": " + Body(e, locale, money) + where;
        }

        /// <summary>
        /// Layout: a title with the total count and the shop, one summary line of counts, up to max
        /// event lines in input order, a "more" line for the rest, then the alerts page link. With
        /// 15 events and the default 12, twelve lines are listed and the more line carries 3.
        /// </summary>
        public static string Digest(IList<OwnEvent> events, string locale,
                                    Func<long, string> money, string shop, string appUrl, int max = 12)
        {
            var t = L.For(locale);
            var sb = new StringBuilder();
            sb.Append("🔔 ").Append(t.T("own_digest_title", events.Count))
              .Append(string.IsNullOrEmpty(shop) ? "" : " — " + shop).Append('\n');
            // The heads-up, before the detail: how many of each kind, in
            // OwnKeys.Kinds' own order.
            var counts = new Dictionary<string, int>();
            // Counts every kind present, including kinds the summary below will not show.
            foreach (var e in events)
            { int c; counts.TryGetValue(e.Kind, out c); counts[e.Kind] = c + 1; }
            var parts = new List<string>();
            // Only kinds listed in OwnKeys.Kinds appear in the summary; an event whose kind is not
            // listed there is still counted in the title and still gets its own line.
            foreach (var k in OwnKeys.Kinds)
            {
                int c;
                if (counts.TryGetValue(k, out c))
                    parts.Add(Kind(k, locale) + " ×" + c.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(string.Join(" · ", parts.ToArray())).Append('\n');
            for (int i = 0; i < events.Count && i < max; i++)
                sb.Append(Line(events[i], locale, money)).Append('\n');
            if (events.Count > max)
                sb.Append(t.T("own_digest_more", events.Count - max)).Append('\n');
            if (!string.IsNullOrEmpty(appUrl))
                sb.Append(appUrl.TrimEnd('/')).Append("/owner/alerts");
            // TrimEnd drops the trailing newline when no app link is written.
            return sb.ToString().TrimEnd();
        }
    }

    // The prudence norms, pure so the arithmetic can be pinned by tests.
    //
    // A norm compares one cashier's day with that cashier's own earlier days:
    // voids, returns and the share of sales given away as discount.
    public sealed class OwnDayStats
    {
        public string Cashier = "";
        public string Name = "";
        public long Receipts, Voids, Returns, Refunds, Discounts, Sales;
        public int Alerts;
        /// <summary>
        /// Discount share of the gross amount (sales plus discounts), in permille: Sales 9000 and
        /// Discounts 1000 give 1000*1000/10000 = 100, i.e. 10%. A gross of zero or less gives 0,
        /// and integer division truncates.
        /// </summary>
        public long DiscPermille
        {
            get { long g = Sales + Discounts; return g <= 0 ? 0 : Discounts * 1000 / g; }
        }
        /// <summary>
        /// Sums every counter and the alert count; Cashier and Name are left untouched.
        /// </summary>
        public void Add(OwnDayStats o)
        {
            Receipts += o.Receipts; Voids += o.Voids; Returns += o.Returns;
            Refunds += o.Refunds; Discounts += o.Discounts; Sales += o.Sales;
            Alerts += o.Alerts;
        }
    }

    /// <summary>
    /// One cashier's result from Compare: today's stats, the averages over known past days, and
    /// which norms were exceeded.
    /// </summary>
    public sealed class OwnNeedsLine
    {
        public string Cashier = "";
        public string Name = "";
        public OwnDayStats Today = new OwnDayStats();
        public double UsualVoids, UsualReturns, UsualDiscPermille;
        public int DaysKnown;
        public bool Voids, Returns, Discounts;
        /// <summary>
        /// True as well when no norm is exceeded but alerts were raised today, so such a cashier
        /// still gets a line.
        /// </summary>
        public bool Any { get { return Voids || Returns || Discounts || Today.Alerts > 0; } }
    }

    public static class OwnNorms
    {
        // More than twice the usual, and enough of a number to be worth a
        // sentence: a single void is not news.
        static bool Stands(long today, double usual, int days)
        {
            if (days == 0) return today >= 3;   // new hand: three is news on its own
            // Needs at least 2 and strictly more than double the average: with an average of 1.5,
            // 4 is the first count that stands; with 0.4, 2 is enough.
            return today >= 2 && today > 2 * usual;
        }

        static string Usual(double v)
        {
            // A whole number prints without decimals and anything else with at most one, so 2.0
            // prints "2", 1.5 prints "1.5" and 1.04 prints "1".
            return v.ToString(v == Math.Floor(v) ? "0" : "0.#",
                              CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only cashiers in today are checked; history may be null or lack a cashier, in which case
        /// the fixed new-hand thresholds apply. The name falls back to the cashier id when empty.
        /// </summary>
        public static List<OwnNeedsLine> Compare(IList<OwnDayStats> today,
                                                 IDictionary<string, List<OwnDayStats>> history)
        {
            var lines = new List<OwnNeedsLine>();
            foreach (var o in today)
            {
                var l = new OwnNeedsLine { Cashier = o.Cashier, Name = o.Name.Length > 0 ? o.Name : o.Cashier, Today = o };
                List<OwnDayStats> past;
                if (history != null && history.TryGetValue(o.Cashier, out past) && past != null)
                {
                    // Voids, returns and discount permille are averaged over past days that count
                    // as worked.
                    int days = 0; double v = 0, r = 0, d = 0;
                    foreach (var p in past)
                    {
                        // A day with no receipts, voids or returns is not a
                        // day the person worked, and must not dilute the
                        // average.
                        if (p.Receipts <= 0 && p.Voids <= 0 && p.Returns <= 0) continue;
                        days++;
                        v += p.Voids; r += p.Returns; d += p.DiscPermille;
                    }
                    // With no worked days the averages stay 0 and DaysKnown stays 0, which Stands
                    // and the discount rule below treat as a new hand.
                    if (days > 0)
                    {
                        l.DaysKnown = days;
                        l.UsualVoids = v / days;
                        l.UsualReturns = r / days;
                        l.UsualDiscPermille = d / days;
                    }
                }
                l.Voids = Stands(o.Voids, l.UsualVoids, l.DaysKnown);
                l.Returns = Stands(o.Returns, l.UsualReturns, l.DaysKnown);
                // Needs some discount today. A new hand is flagged at 150 permille (15%) or more.
                // Otherwise the share must exceed double the average and be at least 50 permille
                // above it: an average of 30 needs more than 60 and at least 80, so 80 is the
                // first that stands.
                l.Discounts = o.Discounts > 0 && (l.DaysKnown == 0
                    ? o.DiscPermille >= 150
                    : o.DiscPermille > 2 * l.UsualDiscPermille
                      && o.DiscPermille >= l.UsualDiscPermille + 50);
                // Only cashiers with something to report are kept, sorted by display name in
                // ordinal order.
                if (l.Any) lines.Add(l);
            }
            lines.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return lines;
        }

        public static string Block(IList<OwnNeedsLine> lines, string locale, Func<long, string> money)
        {
            // Returns an empty string, header included, when nothing stands out.
            if (lines == null || lines.Count == 0) return "";
            var t = L.For(locale);
            var sb = new StringBuilder();
            sb.Append("🔎 ").Append(t.T("own_needs_title")).Append('\n');
            foreach (var l in lines)
                sb.Append("• ").Append(l.Name).Append(": ").Append(Describe(l, locale, money)).Append('\n');
            return sb.ToString().TrimEnd();
        }

        public static string Describe(OwnNeedsLine l, string locale, Func<long, string> money)
        {
            var t = L.For(locale);
            var parts = new List<string>();
            // The grounds the owner can check, named: today's count against
            // the usual average, then alerts raised today.
            if (l.Voids)
                parts.Add(t.T("own_needs_voids", l.Today.Voids, Usual(l.UsualVoids)));
            if (l.Returns)
                parts.Add(t.T("own_needs_returns", l.Today.Returns,
                              Usual(l.UsualReturns), money(l.Today.Refunds)));
            if (l.Discounts)
                parts.Add(t.T("own_needs_discounts",
                              Usual(l.Today.DiscPermille / 10.0),
                              Usual(Math.Round(l.UsualDiscPermille / 10.0, 1)),
                              money(l.Today.Discounts)));
            if (l.Today.Alerts > 0)
                parts.Add(t.T("own_needs_alerts", l.Today.Alerts));
            // No earlier days: the comparison rests on fixed thresholds.
            if (l.DaysKnown == 0 && (l.Voids || l.Returns || l.Discounts))
                parts.Add(t.T("own_needs_new"));
            return string.Join(" · ", parts.ToArray());
        }
    }

    // ---------------------------------------------------------------------
    // What happened at the till, not only what was paid for.
    // ---------------------------------------------------------------------
    // A line was removed after it was scanned, a line was reduced, the whole
    // cart was cleared, or a sale ended with nothing paid. None of these
    // survive as a receipt, so the till keeps its own log of them.
    public sealed class TillEvent
    {
        public string Id = "";
        public string Kind = "";
        /// <summary>
        /// Kept as text; Moment parses it on demand.
        /// </summary>
        public string At = "";
        public string Cashier = "";      // who was standing at the till
        public string CashierId = "";
        public string Shift = "";
        public string Till = "";
        public string Pid = "";          // product id
        public string Name = "";         // name printed on the line
        public long Qty;                 // thousandths
        public long Amount;              // money at stake
        public int Lines;                // lines dropped, for a clear of the whole cart
        public long HeldNo;              // which held sale, if any

        public const string LineRemoved = "line_removed";
        public const string LineReduced = "line_reduced";
        public const string CartCleared = "cart_cleared";
        // A sale that ended without anything being paid. Not a removal:
        // nothing came off the sale.
        public const string NoSale = "no_sale";

        /// <summary>
        /// The four kinds Known accepts; Parse drops any line whose kind is not listed here.
        /// </summary>
        public static readonly string[] AllKinds =
            { LineRemoved, LineReduced, CartCleared, NoSale };

        public static bool Known(string kind)
        {
            return Array.IndexOf(AllKinds, kind) >= 0;
        }

        // Something was taken out of the sale: one line, part of one, or
        // the whole cart.
        public bool IsRemoval { get { return Kind == LineRemoved || Kind == LineReduced || Kind == CartCleared; } }

        /// <summary>
        /// Empty or unparseable At gives default(DateTimeOffset), which Parse treats as an
        /// unreadable time.
        /// </summary>
        public DateTimeOffset Moment
        {
            get
            {
                DateTimeOffset at;
                return DateTimeOffset.TryParse(At ?? "", CultureInfo.InvariantCulture,
                                               DateTimeStyles.None, out at)
                    ? at : default(DateTimeOffset);
            }
        }

        /// <summary>
        /// Builds "&lt;till letters and digits, at most 12&gt;-&lt;unix milliseconds&gt;-&lt;8 hex
        /// characters from 4 random bytes&gt;". For a till "Till #1" the prefix is "Till1", and a
        /// typical id is about 35 characters, well within ValidId's 64.
        /// </summary>
        public static string NewId(string till, DateTimeOffset at)
        {
            byte[] rnd = new byte[4];
            using (var g = System.Security.Cryptography.RandomNumberGenerator.Create())
                g.GetBytes(rnd);
            // The till's id is free text; only letters and digits go into the id.
            var sb = new StringBuilder();
            foreach (char c in till ?? "")
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                    sb.Append(c);
            string t = sb.Length > 12 ? sb.ToString(0, 12) : sb.ToString();
            // A till with no letters or digits drops the prefix and its dash.
            return (t.Length > 0 ? t + "-" : "") + at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
                 + "-" + BitConverter.ToString(rnd).Replace("-", "").ToLowerInvariant();
        }

        // Letters, digits, '-' and '_', at most 64 characters.
        public static bool ValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char c in id)
            {
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                       || c == '-' || c == '_';
                if (!ok) return false;
            }
            return true;
        }

        public JsonObj ToJson()
        {
            // id, kind and at are always written; other strings only when non-empty and numbers
            // only when non-zero, which keeps each log line short.
            JsonObj o = JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("at", At);
            Action<string, string> put = (k, v) => { if (!string.IsNullOrEmpty(v)) o.Set(k, v); };
            put("cashier", Cashier); put("cashier_id", CashierId); put("shift", Shift);
            put("till", Till); put("pid", Pid); put("name", Name);
            if (Qty != 0) o.Set("qty", Qty);
            if (Amount != 0) o.Set("amount", Amount);
            if (Lines != 0) o.Set("lines", Lines);
            if (HeldNo != 0) o.Set("held_no", HeldNo);
            return o;
        }

        static string Clip(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n); }

        /// <summary>
        /// Strings are cut to fixed lengths and numbers below zero are raised to 0. Kind is not
        /// cut, but Parse rejects any kind outside AllKinds.
        /// </summary>
        public static TillEvent FromJson(object o)
        {
            if (o == null) return null;
            return new TillEvent
            {
                Id = Clip(JsonText.Str(o, "id"), 64),
                Kind = JsonText.Str(o, "kind"),
                At = Clip(JsonText.Str(o, "at"), 40),
                Cashier = Clip(JsonText.Str(o, "cashier"), 80),
                CashierId = Clip(JsonText.Str(o, "cashier_id"), 64),
                Shift = Clip(JsonText.Str(o, "shift"), 80),
                Till = Clip(JsonText.Str(o, "till"), 80),
                Pid = Clip(JsonText.Str(o, "pid"), 64),
                Name = Clip(JsonText.Str(o, "name"), 120),
                Qty = Math.Max(0, JsonText.Long(o, "qty")),
                Amount = Math.Max(0, JsonText.Long(o, "amount")),
                Lines = Math.Max(0, JsonText.Int(o, "lines", 0)),
                HeldNo = Math.Max(0, JsonText.Long(o, "held_no")),
            };
        }

        // One line of the till's own log.
        public string Line() { return JsonText.Write(ToJson()) + "\n"; }

        /// <summary>
        /// Only a trimmed line that starts with '{' is parsed; a blank line, a partial line or any
        /// parse exception gives null.
        /// </summary>
        public static TillEvent Parse(string raw)
        {
            string s = (raw ?? "").Trim();
            if (s.Length == 0 || s[0] != '{') return null;
            try
            {
                var e = FromJson(JsonText.Parse(s));
                // Unknown kinds and unreadable times are dropped, so a line
                // written by a newer version cannot break reading the log.
                return e != null && Known(e.Kind) && e.Moment != default(DateTimeOffset) ? e : null;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Events live one per line in Path, and the number of lines already delivered is kept in
    /// Path.sent. The lock covers only calls made through this instance.
    /// </summary>
    public sealed class TillEventLog
    {
        public readonly string Path;
        public string SentPath { get { return Path + ".sent"; } }
        readonly object _lock = new object();

        public TillEventLog(string path) { Path = path; }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark, one JSON line per call.
        /// </summary>
        public void Append(TillEvent e)
        {
            if (e == null) return;
            lock (_lock)
                System.IO.File.AppendAllText(Path, e.Line(), new UTF8Encoding(false));
        }

        public List<TillEvent> All()
        {
            var list = new List<TillEvent>();
            lock (_lock)
            {
                if (!System.IO.File.Exists(Path)) return list;
                foreach (var raw in ReadLines())
                {
                    var e = TillEvent.Parse(raw);
                    if (e != null) list.Add(e);
                }
            }
            return list;
        }

        // Lines are only ever appended; the file is read while others may
        // still write to it.
        string[] ReadLines()
        {
            // The share flags let other writers keep appending while this reads. Splitting on '\n'
            // leaves a last piece after the final newline, which is "" when the file ends with
            // one.
            using (var f = new System.IO.FileStream(Path, System.IO.FileMode.Open,
                       System.IO.FileAccess.Read,
                       System.IO.FileShare.Delete | System.IO.FileShare.Read | System.IO.FileShare.Write))
            using (var r = new System.IO.StreamReader(f, Encoding.UTF8))
                return r.ReadToEnd().Split('\n');
        }

        // Every complete line after those already marked sent, in file
        // order. The piece after the last newline is left alone: it may be
        // a line still being written.
        public List<TillEvent> Unsent(int max, out int upTo)
        {
            var list = new List<TillEvent>();
            lock (_lock)
            {
                // The sent count counts raw lines, unparseable ones included, so upTo moves past
                // dropped lines too and they are not offered again.
                int done = SentCount();
                upTo = done;
                if (!System.IO.File.Exists(Path)) return list;
                var lines = ReadLines();
                // With "a\nb\nc" still being written, the split gives 3 pieces and only the first
                // 2 are complete.
                int complete = lines.Length - 1;
                // Stops at max events; upTo then ends just after the last line taken and is the
                // value to pass to MarkSent once these are delivered.
                for (int i = done; i < complete && list.Count < max; i++)
                {
                    var e = TillEvent.Parse(lines[i]);
                    if (e != null) list.Add(e);
                    upTo = i + 1;
                }
            }
            return list;
        }

        /// <summary>
        /// A missing, unreadable or non-numeric file gives 0, meaning every line is unsent;
        /// NumberStyles.None accepts digits only, with no sign.
        /// </summary>
        public int SentCount()
        {
            try
            {
                if (!System.IO.File.Exists(SentPath)) return 0;
                int n;
                return int.TryParse(System.IO.File.ReadAllText(SentPath).Trim(),
                                    NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0;
            }
            catch (Exception) { return 0; }
        }

        // Never moves backwards.
        public void MarkSent(int lines)
        {
            lock (_lock)
            {
                // A count at or below the stored one is ignored; the new value is written to a
                // temporary file first and then copied over the sent file.
                if (lines <= SentCount()) return;
                string tmp = SentPath + ".tmp";
                System.IO.File.WriteAllText(tmp, lines.ToString(CultureInfo.InvariantCulture));
                System.IO.File.Copy(tmp, SentPath, true);
            }
        }

        /// <summary>
        /// Counts parsed events in the unsent range, not raw lines, so unreadable lines are not
        /// included.
        /// </summary>
        public int Waiting { get { int upTo; return Unsent(int.MaxValue, out upTo).Count; } }
    }
}
