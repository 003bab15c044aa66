using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Loyalty points - v6.2.
    /// ONE source of truth for the earn rule (how many points a sale is worth), the point value in
    /// money and the redemption rules, plus a small helper for customer phone numbers.
    /// This file is the pure data layer: no UI, no Windows services - so the rule can be unit
    /// tested and the app and the cashier terminal can never drift apart.</summary>
    public static class Loyalty
    {
        // Error tokens returned by Check()/ApplyRedeem(); the dialog turns each into a clear,
        // specific message so the cashier always knows why a redemption could not be used.
        public const string ErrOff = "loyalty_off";
        public const string ErrCredit = "points_credit";
        public const string ErrMin = "points_min";
        public const string ErrBalance = "points_balance";
        public const string ErrCap = "points_cap";
        public const string ErrNoCustomer = "points_no_customer";

        // The points table is an append-only TSV file, one entry per line:
        //   time <TAB> type <TAB> customer id <TAB> customer name <TAB> points <TAB> receipt no
        //   <TAB> note <TAB> by <TAB> stamp
        // A customer's balance is the sum of their lines, so there is never an "attempt" state:
        // an entry is either in the file or it is not.
        // Kinds: EARN, REDEEM, WELCOME, EXPIRE (c6.3), RETURN, VOID, ADJUST.
        public const string FileHeader =
            "# time\ttype\tcustomerId\tcustomerName\tpoints\treceiptNo\tnote\tby\ttill\tseq\tat"
            + "   - loyalty points, append only, UTF-8";

        // Notes the system writes for itself, instead of free text. Showing a cashier
        // "return of 1001041" / "expired 2026-06-03" / "floor 300:600" does nothing - so
        // the note is machine text and the screens render it in the reader's language
        // (NoteText). Free-text notes that merely start with a colon are left alone.
        public const string NoteRef = "ref:";
        public const string NoteEarned = "earned:";
        public const string NoteFloor = "floor:";
        public const string NoteOffline = "offline";

        /// <summary>The part of a sale's value a customer earns points on - what excluded
        /// products and services cost, as the same share of the money paid (taxes, the
        /// delivery fee and a tip are not the seller's product, so they do not count).</summary>
        public static decimal EarnBase(LoyaltyRules r, Sale s)
        {
            if (r == null || s == null || s.Kind != Sale.KindSale) return 0;
            decimal subtotal = s.Subtotal;
            if (subtotal <= 0) return 0;
            decimal eligible = 0m;
            foreach (SaleLine ln in s.Lines)
                if (!r.Excludes(ln.Category)) eligible += ln.Total;
            if (eligible <= 0) return 0;
            // Excluded lines lower the share, and the share is capped at 1 so eligible lines worth
            // more than the subtotal cannot earn more than was paid. With eligible 60 of subtotal
            // 80, the share is 0.75; if 100 was paid with no points, the base is 75.00.
            decimal share = eligible >= subtotal ? 1m : eligible / subtotal;
            // The money paid in points is taken off before the share is applied, so a redemption
            // never earns points itself.
            decimal paid = s.Total - s.PointsPaid;   // points themselves never earn points
            if (paid <= 0) return 0;
            return Math.Round(paid * share, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Points for an amount outside a sale: refund logic (c5) applies the same
        /// rule to a return using this function.</summary>
        public static long EarnOn(LoyaltyRules r, decimal amount)
        {
            if (r == null || amount <= 0 || r.EarnPer <= 0 || r.EarnPoints <= 0) return 0;
            // The result is floored, so only whole earn steps count. With EarnPer 10 and
            // EarnPoints 1, an amount of 75.00 earns 7 points.
            return (long)Math.Floor(amount * r.EarnPoints / r.EarnPer);
        }

        /// <summary>Points this sale earns for its customer: only on a proper sale, only when a
        /// customer is attached, only while the program is on, and only on the eligible part
        /// of the sale when some departments are excluded from earning.</summary>
        public static long Earned(LoyaltyRules r, Sale s)
        {
            if (r == null || !r.On || s == null || Fmt.IsBlank(s.CustomerId)) return 0;
            return EarnOn(r, EarnBase(r, s));
        }

        /// <summary>Cash value of a points amount - the reporting layer's liability metric and
        /// the cash-up breakdown use the same formula, so the app and the terminal never
        /// disagree.</summary>
        public static decimal ValueOf(LoyaltyRules r, long points)
        {
            if (r == null || points == 0) return 0;
            return Math.Round(points * r.PointValue, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Largest number of points the policy allows on this bill: the
        /// minimum-redemption floor first, then the bill's share-of-total cap in whole points.</summary>
        public static long MaxRedeem(LoyaltyRules r, long balance, decimal total)
        {
            if (r == null || !r.On || balance <= 0 || total <= 0 || r.PointValue <= 0) return 0;
            // The cap truncates the bill's percentage share to whole money before dividing by the
            // point value, so it never rounds up. With total 87.50, MaxPercent 50 and PointValue
            // 0.05: floor(4375) / 100 = 43.75, and 43.75 / 0.05 = 875 points.
            long cap = (long)Math.Floor(Math.Floor(total * r.MaxPercent) / 100m / r.PointValue);
            long fit = Math.Min(balance, cap);
            // When the balance or the cap cannot reach the minimum redemption, nothing is offered
            // at all; no partial amount below the floor is returned.
            if (fit < r.MinRedeem || fit <= 0) return 0;
            return fit;
        }

        /// <summary>Pure redemption rules, in release order - one token each (c6.2).
        /// A credit sale is a credit sale: points are never its down payment.</summary>
        public static PointsCheck Check(LoyaltyRules r, string tender, bool hasCustomer, long balance, long points, decimal total)
        {
            // Balance and Max are filled even when the request is refused, so the refusal message
            // can quote them.
            PointsCheck res = new PointsCheck(); res.Balance = balance; res.Max = MaxRedeem(r, balance, total);
            // Zero or negative points mean no redemption was asked for, so the check passes with
            // no error.
            if (points <= 0) return res;
            if (r == null || !r.On) { res.Error = ErrOff; return res; }
            if (!hasCustomer) { res.Error = ErrNoCustomer; return res; }
            if (String.Equals(tender, "CREDIT", StringComparison.OrdinalIgnoreCase)) { res.Error = ErrCredit; return res; }
            if (points < r.MinRedeem) { res.Error = ErrMin; return res; }
            if (points > balance) { res.Error = ErrBalance; return res; }
            decimal cap = Math.Floor(total * r.MaxPercent) / 100m;
            // This compares the rounded money value of the points with the money cap, which
            // catches a request that Max would have cut down.
            if (ValueOf(r, points) > cap) { res.Error = ErrCap; return res; }
            return res;
        }

        /// <summary>Validates a redemption against the bill and records it on the sale.
        /// One place so the till and the terminal can never disagree (c6.1).</summary>
        public static PointsCheck ApplyRedeem(LoyaltyRules r, Sale s, long balance, long points)
        {
            PointsCheck res = Check(r, s.Tender, !Fmt.IsBlank(s.CustomerId), balance, points, s.Total);
            if (!res.Ok) return res;
            // On success, a non-positive request clears the redemption fields on the sale.
            s.PointsRedeemed = points > 0 ? points : 0; s.PointsPaid = ValueOf(r, s.PointsRedeemed);
            return res;
        }

        /// <summary>Human message for a refusal, in the reader's language.</summary>
        public static string Explain(PointsCheck c, LoyaltyRules r) { return Explain(c, r, L.IsArabic); }

        public static string Explain(PointsCheck c, LoyaltyRules r, bool ar)
        {
            if (c == null || c.Ok) return "";
            switch (c.Error)
            {
                case ErrOff: return S(ar, "pts_err_off");
                case ErrCredit: return S(ar, "pts_err_credit");
                case ErrMin: return S(ar, "pts_err_min", r == null ? 0 : r.MinRedeem);
                case ErrBalance: return S(ar, "pts_err_balance", c.Balance);
                case ErrCap: return S(ar, "pts_err_cap", r == null ? 0 : r.MaxPercent, c.Max);
                case ErrNoCustomer: return S(ar, "pts_err_customer");
                // An unknown token passes through unchanged.
                default: return c.Error;   // legacy: a real message already
            }
        }

        private static string S(bool ar, string key, params object[] args)
        {
            string pat = L.Get(key, ar) ?? key;
            // Arguments are formatted with the invariant culture, so numbers in the messages
            // always use Latin digits.
            return (args != null && args.Length > 0) ? string.Format(CultureInfo.InvariantCulture, pat, args) : pat;
        }

        /// <summary>Share of a sale's points attached to money [part] of its [whole] amount,
        /// rounded to whole points. Proportional on purpose: partial returns and voids
        /// reverse a fair share of what the sale moved, and a full reversal is exact.</summary>
        public static long Share(long points, decimal whole, decimal part)
        {
            if (points == 0 || whole <= 0 || part <= 0) return 0;
            // A part that covers the whole returns the exact points, so a full reversal never
            // drifts through rounding.
            if (part >= whole) return points;
            return (long)Math.Round(points * part / whole, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>Effect of a return or void on its sale's points: the amounts it reverses out
        /// of its own fields, never added twice when that sale is returned again later.</summary>
        public static long ReturnShare(long points, decimal saleTotal, decimal returnedBefore, decimal returnedNow)
        {
            if (points <= 0 || saleTotal <= 0 || returnedNow <= 0) return 0;
            decimal before = returnedBefore < 0 ? 0 : returnedBefore;
            // This is the difference of two cumulative shares, so successive partial returns add
            // up exactly to the full share. With 10 points on a 30.00 sale and three returns of
            // 10.00, the cumulative shares are 3, 7 and 10, giving 3, 4 and 3.
            return Share(points, saleTotal, before + returnedNow) - Share(points, saleTotal, before);
        }

        /// <summary>Applies a return to its sale's points and records the reversal on the return
        /// receipt (signed negative fields, like the receipt's own money fields). The money held
        /// back is what the sale paid out for its points, at the moment of the return, rounded
        /// to the halala and split fairly over successive partial returns - so which part of a
        /// partial return is "the points" is always the same, and a full return reverses exactly.</summary>
        public static void ApplyReturn(Sale sale, Sale ret, decimal returnedBefore)
        {
            if (sale == null || ret == null) return;
            decimal now = Math.Abs(ret.Total);
            long earned = ReturnShare(sale.PointsEarned, sale.Total, returnedBefore, now);
            long redeemed = ReturnShare(sale.PointsRedeemed, sale.Total, returnedBefore, now);
            ret.PointsEarned = -earned;
            ret.PointsRedeemed = -redeemed;
            // The money held back is taken cumulatively in the same way, as the share after this
            // return minus the share before it.
            decimal before = sale.PointsRedeemed > 0 ? ShareMoney(sale.PointsPaid, sale.Total, returnedBefore) : 0;
            decimal after = sale.PointsRedeemed > 0 ? ShareMoney(sale.PointsPaid, sale.Total, (returnedBefore < 0 ? 0 : returnedBefore) + now) : 0;
            decimal heldBack = after - before;
            // Never hold back more than this return's own amount.
            if (heldBack > now) heldBack = now;    // a points-paid SALE returned as a mixed amount
            ret.PointsPaid = -heldBack;
            // The refund is the due (what was taken), so it settles this return.
            ret.Paid = ret.Due;
            if (ret.Tender == "CASH") ret.PaidCash = ret.Due;
        }

        /// <summary>What a partial return holds back of a sale's points money: share of the
        /// whole, rounded to the halala, full amount once the whole sale is covered.</summary>
        static decimal ShareMoney(decimal money, decimal whole, decimal part)
        {
            if (money == 0 || whole <= 0 || part <= 0) return 0;
            if (part >= whole) return money;
            return Math.Round(money * part / whole, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Voids reuse the same fields with the full sale reversed, less what earlier
        /// returns already reversed (a void after a return reverses what the return left,
        /// never twice).</summary>
        public static void ApplyVoid(Sale sale, Sale v, decimal returnedBefore)
        {
            if (sale == null || v == null) return;
            // Only what earlier returns have not already reversed is taken back, computed with the
            // same cumulative Share, so a return followed by a void sums to the sale's full
            // points.
            v.PointsEarned = -(sale.PointsEarned - Share(sale.PointsEarned, sale.Total, returnedBefore));
            v.PointsRedeemed = -(sale.PointsRedeemed - Share(sale.PointsRedeemed, sale.Total, returnedBefore));
            v.PointsPaid = -(sale.PointsPaid - (sale.PointsRedeemed > 0
                ? ShareMoney(sale.PointsPaid, sale.Total, returnedBefore) : 0));
        }

        /// <summary>Entries a sale produces for its customer, in ledger order (c6.6):
        /// a refund's REDEEM (points back), then its EARN clawback; a sale's REDEEM then
        /// EARN - the order the till reports, and the order that keeps the running
        /// balance above zero whenever the file itself had no hole. A hole (a customer's
        /// file being damaged) is healed as an ADJUST written on the SAME sale (c6.3).</summary>
        public static List<PointsEntry> EntriesOf(Sale s, long balanceBefore, DateTime time, string by)
        {
            List<PointsEntry> list = new List<PointsEntry>();
            if (s == null || Fmt.IsBlank(s.CustomerId)) return list;
            long bal = balanceBefore;
            if (s.Kind == Sale.KindSale)
            {
                // The redemption comes before the earn, so the running balance passed to Guard
                // matches ledger order.
                if (s.PointsRedeemed > 0) Add(list, ref bal, Make(PointsEntry.Redeem, s, -s.PointsRedeemed, time, by, ""));
                if (s.PointsEarned > 0) Add(list, ref bal, Make(PointsEntry.Earn, s, s.PointsEarned, time, by, ""));
            }
            else
            {
                string type = s.Kind == Sale.KindVoid ? PointsEntry.Void : PointsEntry.Return;
                string note = s.Kind == Sale.KindReturn && s.RefNo > 0 ? NoteRef + s.RefNo.ToString(CultureInfo.InvariantCulture) : "";
                // Reversal fields are signed negative on the receipt. Abs sets the direction of
                // the book entry: the clawed-back earn is a debit and the returned redemption is a
                // credit.
                if (s.PointsRedeemed != 0) Add(list, ref bal, Make(type, s, Math.Abs(s.PointsRedeemed), time, by, note));
                if (s.PointsEarned != 0) Add(list, ref bal, Make(type, s, -Math.Abs(s.PointsEarned), time, by, note));
            }
            return list;
        }

        static PointsEntry Make(string type, Sale s, long pts, DateTime time, string by, string note)
        {
            return new PointsEntry { Type = type, Time = time, CustomerId = s.CustomerId ?? "",
                CustomerName = s.CustomerName ?? "", Points = pts, ReceiptNo = s.ReceiptNo,
                Note = note ?? "", By = by ?? "" };
        }

        static void Add(List<PointsEntry> list, ref long bal, PointsEntry e)
        {
            // The running balance includes any ADJUST that Guard adds, so later entries of the
            // same sale see the healed balance.
            foreach (PointsEntry x in Guard(bal, e)) { list.Add(x); bal += x.Points; }
        }

        /// <summary>Never writes a customer's balance below zero (c6.6): if the file had a
        /// hole (a customer's file being damaged on another device), one extra ADJUST entry
        /// the size of the hole, on the SAME sale time, brings the balance back to zero.</summary>
        public static List<PointsEntry> Guard(long balance, PointsEntry e)
        {
            List<PointsEntry> list = new List<PointsEntry>(); list.Add(e);
            long after = balance + e.Points;
            // Only a debit that takes the balance below zero is topped up. With balance 300 and a
            // debit of 600, this adds an ADJUST of +300 with the note floor:300:600.
            if (e.Points < 0 && after < 0)
            {
                PointsEntry a = new PointsEntry { Type = PointsEntry.Adjust, Time = e.Time,
                    CustomerId = e.CustomerId, CustomerName = e.CustomerName, Points = -after,
                    ReceiptNo = e.ReceiptNo, By = e.By,
                    Note = NoteFloor + (balance < 0 ? 0 : balance).ToString(CultureInfo.InvariantCulture) + ":" + (-e.Points).ToString(CultureInfo.InvariantCulture) };
                list.Add(a);
            }
            return list;
        }

        /// <summary>Manual ADJUST entry (c6.2): positive grants, negative takes back.
        /// Validated by CheckAdjust: balance must cover a debit, zero is invalid.</summary>
        public static PointsEntry AdjustEntry(string cid, string name, long points, string reason, string by, DateTime time)
        {
            return new PointsEntry { Type = PointsEntry.Adjust, Time = time, CustomerId = cid ?? "",
                CustomerName = name ?? "", Points = points, Note = (reason ?? "").Trim(), By = by ?? "" };
        }

        /// <summary>Empty when an adjustment is allowed against [balance].</summary>
        public static string CheckAdjust(long balance, long points, string reason)
        {
            if (points == 0) return "points_zero";
            if (Fmt.IsBlank(reason)) return "reason";
            // A debit that would leave the balance negative is refused.
            if (balance + points < 0) return ErrBalance;
            return "";
        }

        /// <summary>Welcome-points entry for a freshly saved customer, or null when the
        /// program is off or the points amount is zero (c6.7): the grant is a journal
        /// entry like any other, so the customer's statement shows it.</summary>
        public static PointsEntry WelcomeEntry(LoyaltyRules r, string cid, string name, string by, DateTime time)
        {
            if (r == null || !r.On || r.WelcomePoints <= 0) return null;
            return new PointsEntry { Type = PointsEntry.Welcome, Time = time,
                CustomerId = cid ?? "", CustomerName = name ?? "", Points = r.WelcomePoints, By = by ?? "" };
        }

        /// <summary>Sum of the points of a list of entries.</summary>
        public static long Balance(IEnumerable<PointsEntry> entries)
        {
            long total = 0;
            if (entries != null) foreach (PointsEntry e in entries) total += e.Points;
            return total;
        }

        /// <summary>The entries of one customer, in file order.</summary>
        public static List<PointsEntry> For(IEnumerable<PointsEntry> all, string cid)
        {
            List<PointsEntry> list = new List<PointsEntry>();
            if (all != null) foreach (PointsEntry e in all) if (e.CustomerId == cid) list.Add(e);
            return list;
        }

        /// <summary>Balance per customer id over the whole file.</summary>
        public static Dictionary<string, long> Balances(IEnumerable<PointsEntry> all)
        {
            Dictionary<string, long> map = new Dictionary<string, long>();
            if (all == null) return map;
            foreach (PointsEntry e in all)
            {
                long b;
                // A missing id leaves b at 0, so the first entry for a customer starts that
                // customer's sum.
                map.TryGetValue(e.CustomerId, out b);
                map[e.CustomerId] = b + e.Points;
            }
            return map;
        }

        // ---- Expiry (c6.3): earns expire N months after they were earned; a
        // redemption always spends the oldest points first, so what is about to expire is
        // exactly the part of the earns the balance can no longer cover.

        /// <summary>EXPIRE entries due at [now]: every earn entry walked against the
        /// redemptions that spent it (oldest first); whatever an earn still has left once
        /// [months] have passed since it was earned expires.</summary>
        private sealed class Lot { public DateTime At; public long Left; }

        public static List<PointsEntry> DueExpiries(IEnumerable<PointsEntry> history, DateTime now, int months)
        {
            List<PointsEntry> due = new List<PointsEntry>();
            // The walk assumes the history belongs to one customer and is in time order. The last
            // entry's id and the last non-blank name are used on every EXPIRE entry.
            if (history == null || months <= 0) return due;
            List<Lot> lots = new List<Lot>();
            string cid = "", name = ""; long owed = 0;
            foreach (PointsEntry e in history)
            {
                cid = e.CustomerId;
                if (!Fmt.IsBlank(e.CustomerName)) name = e.CustomerName;
                if (e.Points > 0)
                {
                    // A credit first pays back what earlier debits took beyond the lots.
                    long pay = Math.Min(owed, e.Points); owed -= pay;
                    lots.Add(new Lot { At = e.Time, Left = e.Points - pay });
                    continue;
                }
                // Every non-positive entry, including earlier EXPIRE, ADJUST and reversal entries,
                // spends the oldest lots first.
                long spend = -e.Points;
                foreach (Lot l in lots)
                {
                    if (spend <= 0) break;
                    long take = Math.Min(spend, l.Left);
                    l.Left -= take; spend -= take;
                }
                owed += spend;
            }
            foreach (Lot l in lots)
            {
                if (l.Left <= 0) continue;
                // Stopping at the first lot that is not yet due relies on lots being in time
                // order.
                if (l.At.AddMonths(months) > now) break;   // oldest-first: the rest have not expired
                due.Add(new PointsEntry { Type = PointsEntry.Expire, Time = now, CustomerId = cid,
                    CustomerName = name, Points = -l.Left, Note = NoteEarned + Fmt.Date(l.At) });
            }
            return due;
        }

        /// <summary>What the customer's balance will really be once the due expiries move:
        /// the wallet page shows this, never the raw file sum, so it never moves between
        /// sessions.</summary>
        public static long BalanceAt(List<PointsEntry> history, DateTime now, int months)
        {
            return Balance(history) + Balance(DueExpiries(history, now, months));
        }

        /// <summary>Points that will have expired within [days] - the wallet page and the
        /// card statement show this number, identical to what the reminder will write.</summary>
        public static long ExpiringWithin(List<PointsEntry> history, DateTime now, int months, int days)
        {
            if (months <= 0) return 0;
            // The expiries due by now+days minus those already due by now: with 120 due at the
            // later date and 20 due now, the result is 100.
            return -Balance(DueExpiries(history, now.AddDays(days), months))
                + Balance(DueExpiries(history, now, months));
        }

        /// <summary>Offline account rule (c6.6): the amount a redemption cannot cover at
        /// the time of the terminal's view - points it redeemed from its offline answer
        /// (zero), points taken back since, or interleaved earns the view has not seen.
        /// Zero means the redemption is covered and enters the books whole; a shortfall
        /// enters whole too and the book balance shows it negative until the next earn
        /// clears it - the operation is never split and never refused after the fact.</summary>
        public static long OfflineShortfall(long serverBalance, long redeemed)
        {
            if (redeemed <= 0) return 0;
            long after = serverBalance - redeemed;
            // The shortfall is the part not covered. With a server balance of 50 and 80 redeemed,
            // it is 30.
            return after >= 0 ? 0 : -after;
        }

        /// <summary>Best-effort estimate against an in-memory customer shape (a till showing a
        /// receipt after Save persisted it, or an offline retry that has no fresh view of the
        /// customer's file yet). The numbers on the receipt and the counter match what the
        /// terminal reported; the book file stays the only source of truth.</summary>
        public static void Estimate(LoyaltyRules r, Sale s, Customer c)
        {
            if (s == null || c == null) return;
            // A redemption that has no server view yet enters whole (c6.6 offline rule):
            // never zero, never refused - the book shows the balance going negative.
            if (s.Kind == Sale.KindSale) s.PointsEarned = r != null && r.On ? Earned(r, s) : 0;
            List<PointsEntry> draft = EntriesOf(s, c.Points, s.Time, "");
            c.Points += Balance(draft);
            s.PointsBalance = c.Points;
        }

        /// <summary>Estimate for a reversal (return or void) off-line (c6.6): the very
        /// same Share()/ReturnShare() the terminal applies, so the receipt and the till
        /// match the book. The sale's own clawback field is filled too - the point it
        /// was earned with loses its value now, exactly once.</summary>
        public static void EstimateReversal(Sale original, Sale rev, Customer c)
        {
            if (original == null || rev == null || !original.HasPoints) return;
            // Both reversals are passed 0 as the amount returned before, so earlier partial
            // returns are not taken into account here.
            if (rev.Kind == Sale.KindVoid) ApplyVoid(original, rev, 0);
            else ApplyReturn(original, rev, 0);
            if (c == null) return;
            List<PointsEntry> draft = EntriesOf(rev, c.Points, rev.Time, "");
            c.Points += Balance(draft);
            rev.PointsBalance = c.Points;
        }

        /// <summary>Estimate for a deleted unpaid credit sale (c6.6): the held points go
        /// back to the customer exactly as if never redeemed - the entries are deleted by
        /// the same Save, the balance and the kept sale change here.</summary>
        public static void EstimateCancel(Sale kept, Customer c)
        {
            if (kept == null || c == null || !kept.HasPoints) return;
            // This undoes the sale's effect on the balance: the redeemed points are credited back
            // and the earned points are taken away.
            c.Points += kept.PointsRedeemed - kept.PointsEarned;
            if (c.Points < 0) c.Points = 0;    // the clawback already spoke - the rest enters as written
        }

        /// <summary>One terminal entry back into the record. The customer is identified by
        /// the sale when [cid] is given, otherwise by the entry's own id.</summary>
        public static PointsEntry FromJson(object o, string cid)
        {
            PointsEntry e = new PointsEntry();
            e.Type = JsonText.Str(o, "kind", PointsEntry.Earn);
            e.Points = JsonText.Long(o, "points"); e.ReceiptNo = JsonText.Int(o, "receipt_no", 0);
            e.Note = JsonText.Str(o, "note"); e.By = JsonText.Str(o, "by");
            // A non-null cid overrides the id in the entry, even when the cid is empty.
            e.CustomerId = cid ?? JsonText.Str(o, "cid"); e.CustomerName = JsonText.Str(o, "customer_name");
            DateTimeOffset off;
            // Time and Stamp are filled only when "at" parses; otherwise Time stays at its
            // default.
            if (Stamps.TryParseIso(JsonText.Str(o, "at"), out off))
            {
                e.Time = Stamps.Local(off); e.Stamp = Stamps.Make(JsonText.Str(o, "dev"), JsonText.Long(o, "seq"), off);
            }
            return e;
        }

        /// <summary>Liability for the points a list of customer balances represents: only
        /// positive balances are a real liability; a balance below zero cannot appear in
        /// a correct record but the guard keeps a damaged file from lowering the total.</summary>
        public static decimal Liability(LoyaltyRules r, IEnumerable<long> balances)
        {
            long total = 0;
            if (balances != null) foreach (long b in balances) if (b > 0) total += b;
            return ValueOf(r, total);
        }

        /// <summary>The loyalty programme's membership list: one row per customer that has
        /// ever touched the programme, with every number the screen needs - balance, what
        /// they have earned, redeemed and let expire, the money they have spent, and their
        /// last visit. Customers who never joined and never received a point are simply not
        /// in the list.</summary>
        public sealed class Member
        {
            public string Id = "";
            public string Name = "";
            public string Phone = "";
            public long Balance;
            public long Earned;
            public long Redeemed;
            public long Expired;
            public decimal Spent;
            public int Receipts;
            public DateTime LastVisit;
        }

        /// <summary>Membership snapshot of the loyalty programme, built from the whole
        /// TSV file (every customer that has ever earned or redeemed) and, when known,
        /// the current customer list so a member with no entries yet still appears.
        /// Purely derived: nothing here writes or changes a file.</summary>
        public static List<Member> Members(IEnumerable<PointsEntry> all, IEnumerable<Customer> customers)
        {
            Dictionary<string, Member> map = new Dictionary<string, Member>();
            // Customers are entered first, so the customer list's name and phone win over the
            // names written in the file.
            if (customers != null) foreach (Customer c in customers) map[c.Id] = new Member { Id = c.Id, Name = c.Name ?? "", Phone = c.Phone ?? "" };
            if (all != null) foreach (PointsEntry e in all)
            {
                Member m; if (!map.TryGetValue(e.CustomerId, out m)) { m = new Member { Id = e.CustomerId, Name = e.CustomerName ?? "" }; map[e.CustomerId] = m; }
                m.Balance += e.Points;
                if (e.Type == PointsEntry.Earn || e.Type == PointsEntry.Welcome) m.Earned += e.Points;
                else if (e.Type == PointsEntry.Redeem) m.Redeemed += -e.Points;
                else if (e.Type == PointsEntry.Expire) m.Expired += -e.Points;
                if (e.Time > m.LastVisit) m.LastVisit = e.Time;
            }
            List<Member> list = new List<Member>();
            // Members with a zero balance and no earn or redeem activity are dropped, and so are
            // customers who never had an entry.
            foreach (Member m in map.Values) if (m.Balance != 0 || m.Earned != 0 || m.Redeemed != 0) list.Add(m);
            list.Sort(delegate(Member a, Member b)
            {
                int c = b.Balance.CompareTo(a.Balance);
                return c != 0 ? c : String.Compare(a.Name, b.Name, StringComparison.Ordinal);
            });
            return list;
        }

        /// <summary>Customer ranking for the account screen's Finance/Top-customers card:
        /// spend over every SALE/RETURN/VOID on the given customer lines, the count of
        /// real purchases, and the LIVE points balance from the loyalty table file
        /// (earned minus spent, per customer) - never one outlet's soft in-memory tally,
        /// so the number is the same on the till and in the app. Limited to the top
        /// [limit] by spend; ties broken by receipts.</summary>
        public static List<Member> TopCustomers(IEnumerable<Sale> sales, IDictionary<string, long> balances, int limit)
        {
            Dictionary<string, Member> map = new Dictionary<string, Member>();
            if (sales != null) foreach (Sale s in sales)
            {
                if (Fmt.IsBlank(s.CustomerId)) continue;
                Member m; if (!map.TryGetValue(s.CustomerId, out m)) { m = new Member { Id = s.CustomerId, Name = s.CustomerName ?? "" }; map[s.CustomerId] = m; }
                m.Spent += s.Total;
                // Each SALE adds a receipt and each VOID takes one away; a RETURN leaves the count
                // unchanged. Spent adds the signed totals.
                if (s.Kind == Sale.KindSale) m.Receipts++; else if (s.Kind == Sale.KindVoid) m.Receipts--;
                m.Earned += s.PointsEarned;
                m.Redeemed += s.PointsRedeemed;
                if (s.Time > m.LastVisit) m.LastVisit = s.Time;
                if (!Fmt.IsBlank(s.CustomerName)) m.Name = s.CustomerName;
            }
            List<Member> list = new List<Member>();
            foreach (Member m in map.Values)
            {
                long bal;
                // A customer missing from balances keeps Balance 0.
                if (balances != null && balances.TryGetValue(m.Id, out bal)) m.Balance = bal;
                if (m.Spent > 0 || m.Receipts > 0) list.Add(m);
            }
            list.Sort(delegate(Member a, Member b)
            {
                int c = b.Spent.CompareTo(a.Spent);
                return c != 0 ? c : b.Receipts.CompareTo(a.Receipts);
            });
            if (limit > 0 && list.Count > limit) list.RemoveRange(limit, list.Count - limit);
            return list;
        }

        /// <summary>Normalises a phone number to its local part with the shared phone rule,
        /// so every computer agrees on whether two numbers are the same customer.</summary>
        public static string NormPhone(string phone)
        {
            return PhoneRules.Local(phone);
        }

        /// <summary>Finds a customer by phone among any list (same normalisation rule as
        /// NormPhone) - the app's own recognition helper. Returns null when nothing matches.</summary>
        public static Customer FindByPhone(IEnumerable<Customer> customers, string phone)
        {
            string want = NormPhone(phone);
            // A normalised number under 5 characters never matches, so a short or empty input
            // cannot pick an arbitrary customer.
            if (want.Length < 5 || customers == null) return null;
            foreach (Customer c in customers) if (NormPhone(c.Phone) == want) return c;
            return null;
        }

        // ---- file format ----
        public static string Line(PointsEntry e)
        {
            return Fmt.DateTime(e.Time) + "\t" + e.Type + "\t" + Tsv.Clean(e.CustomerId) + "\t"
                + Tsv.Clean(e.CustomerName) + "\t" + e.Points.ToString(CultureInfo.InvariantCulture) + "\t"
                + e.ReceiptNo.ToString(CultureInfo.InvariantCulture) + "\t" + Tsv.Clean(e.Note) + "\t"
                + Tsv.Clean(e.By) + "\t" + (e.Stamp ?? new Stamp()).Cols() + "\r\n";
        }

        /// <summary>Returns null for a header, a blank line or a row too broken to use; a damaged
        /// row is skipped by the caller, never fatal - the report still opens (same rule as the
        /// audit file).</summary>
        public static PointsEntry Parse(string raw)
        {
            if (raw == null) return null;
            string t = raw.Trim();
            // The # test is made on the raw line, so a header indented with spaces is not skipped
            // by it.
            if (t.Length == 0 || raw.StartsWith("#")) return null;
            string[] p = raw.Split('\t');
            // The first five columns are required; the later columns are optional and default when
            // they are missing.
            if (p.Length < 5) return null;
            PointsEntry e = new PointsEntry();
            if (!DateTime.TryParseExact(p[0], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out e.Time)) return null;
            e.Type = p[1].Trim();
            if (!PointsEntry.KnownType(e.Type)) return null;
            e.CustomerId = p[2].Trim(); e.CustomerName = p[3];
            if (!long.TryParse(p[4].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out e.Points)) return null;
            // A bad receipt number leaves the default of 0 and does not reject the row.
            if (p.Length > 5) int.TryParse(p[5].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out e.ReceiptNo);
            e.Note = p.Length > 6 ? p[6] : ""; e.By = p.Length > 7 ? p[7] : "";
            e.Stamp = Stamp.Read(p, 8);
            return e;
        }

        // ---- human labels for the customer history screen (every kind the file can
        // hold has an explicit entry, an unknown kind prints as-is so a new one is
        // still visible - the cashier's menu rule: a readable word, never the raw
        // code; the customer's printed statement can name an entry, so the wording is
        // not this computer's visual choice) ----

        public static string Describe(PointsEntry e) { return Describe(e, L.IsArabic); }

        public static string Describe(PointsEntry e, bool ar)
        {
            string note = NoteText(e.Note, ar);
            switch (e.Type)
            {
                case PointsEntry.Earn: return S(ar, "pts_h_earn", e.ReceiptNo);
                case PointsEntry.Redeem: return S(ar, "pts_h_redeem", e.ReceiptNo);
                case PointsEntry.Welcome: return S(ar, "pts_h_welcome");
                case PointsEntry.Expire: return S(ar, "pts_h_expire") + (note.Length == 0 ? "" : " — " + note);
                case PointsEntry.Return: return S(ar, "pts_h_return", e.ReceiptNo) + (note.Length == 0 ? "" : " — " + note);
                case PointsEntry.Void: return S(ar, "pts_h_void", e.ReceiptNo);
                case PointsEntry.Adjust: return S(ar, "pts_h_adjust") + (note.Length == 0 ? "" : ": " + note);
                default: return e.Type;
            }
        }

        /// <summary>A machine note, as the reader's language writes it (the note is
        /// stored as machine text, so an English-only till would otherwise print
        /// English to an Arabic cashier). Notes the operator wrote are left alone.</summary>
        public static string NoteText(string note) { return NoteText(note, L.IsArabic); }

        public static string NoteText(string note, bool ar)
        {
            string n = note ?? "";
            if (n.StartsWith(NoteRef)) return S(ar, "pts_note_return_of", n.Substring(NoteRef.Length));
            if (n.StartsWith(NoteEarned)) return S(ar, "pts_note_expired", n.Substring(NoteEarned.Length));
            if (n.StartsWith(NoteFloor))
            {
                // The floor note has the form floor:balance:debit, and its two parts are passed as
                // the message arguments.
                string[] parts = n.Substring(NoteFloor.Length).Split(':');
                return S(ar, "pts_note_floor", parts.Length > 0 ? parts[0] : "", parts.Length > 1 ? parts[1] : "");
            }
            if (n == NoteOffline) return S(ar, "pts_note_offline");
            return n;
        }

        public static string KindName(string type) { return KindName(type, L.IsArabic); }

        public static string KindName(string type, bool ar)
        {
            switch (type)
            {
                case PointsEntry.Earn: return S(ar, "pts_k_earn");
                case PointsEntry.Redeem: return S(ar, "pts_k_redeem");
                case PointsEntry.Welcome: return S(ar, "pts_k_welcome");
                case PointsEntry.Expire: return S(ar, "pts_k_expire");
                case PointsEntry.Return: return S(ar, "pts_k_return");
                case PointsEntry.Void: return S(ar, "pts_k_void");
                case PointsEntry.Adjust: return S(ar, "pts_k_adjust");
                default: return type ?? "";
            }
        }

        /// <summary>Thousands separators so a 6-digit balance reads at a glance, with
        /// invariant digits in either language.</summary>
        public static string Pts(long p)
        {
            return p.ToString("#,0", CultureInfo.InvariantCulture);
        }

        // ---- numerals in a language they do not belong to ----
        // Text is wrapped in the reader's own directional mark so it reads correctly in
        // both languages and cannot reorder when it is moved: RLM when the reader is
        // Arabic, LRM otherwise. One rule, one place.

        /// <summary>Wraps text in the reader's own directional mark so it keeps
        /// reading correctly in either language and is never reordered when the
        /// line is moved.</summary>
        public static string Iso(string text, bool arabic) { return (arabic ? "\u200F" : "\u200E") + text + (arabic ? "\u200F" : "\u200E"); }

        /// <summary>Iso with the app's own language.</summary>
        public static string Iso(string text) { return Iso(text, L.IsArabic); }
    }
}
