namespace ZalteRio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    // Which shops need a call.
    //
    // Each shop gets a score built from reasons. Every reason carries its own code, points, count
    // and day, so a row on the board can be explained exactly as shown.
    public static class ShopRisk
    {
        // Reason codes. Lower-case on purpose; append a code, never rename one.
        public const string TrialEnding = "trial_ending";
        /// <summary>
        /// Reason codes are matched by value in Codes, in the tie-break of Score's sort and in
        /// English; an unknown code prints as itself.
        /// </summary>
        public const string NoSales = "no_sales";
        public const string TrialExpired = "trial_expired";
        public const string PaymentFailed = "payment_failed";
        public const string EmailBouncing = "email_bouncing";
        public const string NoTills = "no_tills";
        public const string SalesDrop = "sales_drop";
        public const string AskedSupport = "asked_support";

        // Thresholds, in days unless named otherwise.
        public const int TrialEndingDays = 3;   // within three days of trial_until
        public const int NoSaleDays = 7;        // a week with no sale at all
        public const int ExpiredDays = 14;      // trial over, nobody has bought
        public const int LapsedDays = 14;       // read-only for non-payment
        public const int NoTillDays = 3;
        public const int SupportDays = 7;
        public const int PaymentFailedDays = 30;
        public const int DropPercent = 40;      // this week under 40% of the usual week

        // Marks - a small tracker so this week's calls are not next week's too.
        public const string Called = "called";
        public const string Snoozed = "snoozed";
        public const string Converted = "converted";
        public const string Clear = "clear";
        public const int SnoozeDays = 7;

        /// <summary>
        /// Array order is the tie-break when two reasons carry equal points: earlier here sorts
        /// first.
        /// </summary>
        public static readonly string[] Codes = new string[]
        {
            PaymentFailed, TrialEnding, TrialExpired, NoSales, SalesDrop, NoTills, EmailBouncing, AskedSupport,
        };

        public static readonly string[] Marks = new string[] { Called, Snoozed, Converted, Clear };

        // A shop still trading: trial, active or grace.
        public static bool Live(string status) { return status == "trial" || status == "active" || status == "grace"; }

        /// <summary>
        /// Null, blank or mixed-case flags are normalised first, so " Demo " counts as a test shop
        /// and scores nothing.
        /// </summary>
        public static bool IsTest(string flag) { string f = (flag ?? "").Trim().ToLowerInvariant(); return f == "test" || f == "demo"; }

        public static DateTime? Day(string yyyyMmDd)
        {
            DateTime d;
            // Only an exact yyyy-MM-dd parses; anything else, including null or empty, gives null
            // and switches that reason off.
            return DateTime.TryParseExact(yyyyMmDd ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : null;
        }
        public static string DayS(DateTime? d) { return d == null ? "" : d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        // Whole days from -> to, date to date.
        static int DaysBetween(DateTime from, DateTime to) { return (int)Math.Round((to.Date - from.Date).TotalDays); }

        // Below 40% of the usual week. A new shop has no prior weeks and is not "down".
        public static bool Dropped(long week, long prior)
        {
            // A negative week or no prior sales never counts as a drop, so a new shop is not
            // flagged.
            if (week < 0 || prior <= 0) { return false; }
            // Prior is four weeks of sales, so the usual week is prior / 4; week 100, prior 1200
            // gives 40000 < 48000, a drop.
            return week * 100m * 4m < prior * (decimal)DropPercent;
        }

        // What this week is as a share of the usual week, for the reason text.
        public static long PercentOfUsual(long week, long prior)
        {
            if (prior <= 0 || week < 0) { return 0; }
            // Same four-week scaling: week 100, prior 1200 gives 33 (33.3 rounded).
            return (long)Math.Round(week * 100m * 4m / prior, MidpointRounding.AwayFromZero);
        }

        // Higher is more at risk. 0 is "nothing to say" and stays off the board.
        public static RiskResult Score(RiskFacts f, DateTime today)
        {
            RiskResult r = new RiskResult();
            // Test or demo shops, cancelled shops and a null input all get an empty result with
            // score 0.
            if (f == null || IsTest(f.Flag) || f.Status == "cancelled") { return r; }
            // Only the date part of today is used, so every day count is in whole calendar days.
            today = today.Date;
            bool live = Live(f.Status);
            DateTime? trialEnd = Day(f.TrialUntil);
            DateTime? paidUntil = Day(f.PaidUntil);
            DateTime? since = Day(f.ReadonlySince);

            // -- money ------------------------------------------------------------------------
            if (live && f.PaymentFailed)
            {
                // Age counts from the failure day, floored at 0 so a future date never gives a
                // negative count; with no date it is 0.
                r.Reasons.Add(new RiskReason { Code = PaymentFailed, Points = 50, Kind = "failed",
                    Day = DayS(f.PaymentFailedOn), N = f.PaymentFailedOn == null ? 0 : Math.Max(0, DaysBetween(f.PaymentFailedOn.Value, today)) });
            }
            else if (f.Status == "grace" || (f.Status == "active" && paidUntil != null && paidUntil.Value < today))
            {
                // The else-if chain gives at most one PaymentFailed reason per shop, with the
                // failed payment taking precedence over grace or overdue.
                r.Reasons.Add(new RiskReason { Code = PaymentFailed, Points = 50, Kind = f.Status == "grace" ? "grace" : "overdue",
                    Day = DayS(paidUntil), N = paidUntil == null ? 0 : Math.Max(0, DaysBetween(paidUntil.Value, today)) });
            }
            else if (f.Status == "readonly" && (f.ReadonlyReason == "unpaid") && since != null && since.Value <= today
                && DaysBetween(since.Value, today) <= LapsedDays)
            {
                // Lapsed only from the day read-only began until LapsedDays later; after that the
                // shop drops off for money.
                r.Reasons.Add(new RiskReason { Code = PaymentFailed, Points = 50, Kind = "lapsed",
                    Day = DayS(since), N = DaysBetween(since.Value, today) });
            }

            // -- the trial -------------------------------------------------------------------
            if (f.Status == "trial" && trialEnd != null)
            {
                int left = DaysBetween(today, trialEnd.Value);   // negative once past
                // A trial shop that has made a sale is not warned of the trial ending.
                if (left >= 0 && left <= TrialEndingDays && f.LastSale == null)
                {
                    // Points rise as the end nears: 3 days left gives 40, 0 days left gives 49.
                    r.Reasons.Add(new RiskReason { Code = TrialEnding, Points = 40 + ((TrialEndingDays - left) * 3), N = left, Day = DayS(trialEnd) });
                }
                else if (left < 0 && -left <= ExpiredDays)
                {
                    // left is negative here, so points fall with age: 1 day past gives 35, 14 days
                    // past gives 22.
                    r.Reasons.Add(new RiskReason { Code = TrialExpired, Points = 36 + left, N = -left, Day = DayS(trialEnd) });
                }
            }
            if (f.Status == "readonly" && f.ReadonlyReason == "trial_over")
            {
                // The read-only start date counts as the expiry when known, else the trial end
                // date.
                DateTime? expired = since ?? trialEnd;
                if (expired != null && expired.Value <= today && DaysBetween(expired.Value, today) <= ExpiredDays)
                {
                    int n = DaysBetween(expired.Value, today);
                    // Points fall with age as for a trial-status shop: 0 days gives 36, 14 days
                    // gives 22.
                    r.Reasons.Add(new RiskReason { Code = TrialExpired, Points = 36 - n, N = n, Day = DayS(trialEnd ?? expired) });
                }
            }

            // -- the shop is live but is not selling -------------------------------------------
            if (live)
            {
                bool noSale = false;
                if (f.LastSale != null)
                {
                    int away = DaysBetween(f.LastSale.Value, today);
                    if (away >= NoSaleDays)
                    {
                        noSale = true;
                        // Extra points are capped at 14: 7 days away gives 25, 21 or more gives
                        // 39.
                        r.Reasons.Add(new RiskReason { Code = NoSales, Points = 25 + Math.Min(14, away - NoSaleDays), N = away, Day = DayS(f.LastSale) });
                    }
                }
                // A shop already flagged for no sales is not flagged for a drop as well.
                if (!noSale && Dropped(f.WeekSales, f.PriorSales))
                {
                    r.Reasons.Add(new RiskReason { Code = SalesDrop, Points = 25, N = PercentOfUsual(f.WeekSales, f.PriorSales) });
                }

                // A shop with no till is flagged only once it is NoTillDays old, so a fresh
                // sign-up is left alone.
                if (f.Tills <= 0 && f.Created != null && DaysBetween(f.Created.Value, today) >= NoTillDays)
                {
                    r.Reasons.Add(new RiskReason { Code = NoTills, Points = 20, N = DaysBetween(f.Created.Value, today), Day = DayS(f.Created) });
                }

                if (f.SupportLast != null && f.SupportLast.Value <= today && DaysBetween(f.SupportLast.Value, today) <= SupportDays)
                {
                    // At least 1 is shown even when the count is 0, since a last-contact day
                    // proves one message.
                    r.Reasons.Add(new RiskReason { Code = AskedSupport, Points = 10, N = Math.Max(1, f.SupportCount), Day = DayS(f.SupportLast) });
                }
            }

            // -- the customer ----------------------------------------------------------------
            if (f.EmailState == "bounced" || f.EmailState == "complained")
            {
                // A bounce alone flags only a live shop; a shop that is not live needs another
                // reason first.
                if (live || r.Reasons.Count > 0) { r.Reasons.Add(new RiskReason { Code = EmailBouncing, Points = 15, Kind = f.EmailState }); }
            }

            r.Reasons.Sort(delegate(RiskReason a, RiskReason b)
            {
                // Tie on points: the code's position in Codes decides, so the order is stable and
                // Top is predictable.
                if (b.Points == a.Points) { return Array.IndexOf(Codes, a.Code).CompareTo(Array.IndexOf(Codes, b.Code)); }
                return b.Points.CompareTo(a.Points);
            });
            // Score is the sum after sorting, so Reasons[0] is the highest-point reason.
            foreach (RiskReason x in r.Reasons) { r.Score += x.Points; }
            return r;
        }

        // Order for the board: score desc, then the top reason's points, then name.
        public static int Compare(RiskResult a, string nameA, RiskResult b, string nameB)
        {
            if (a.Score != b.Score) { return b.Score.CompareTo(a.Score); }
            // A result with no reasons counts as top points 0.
            int ta = a.Top == null ? 0 : a.Top.Points, tb = b.Top == null ? 0 : b.Top.Points;
            if (ta != tb) { return tb.CompareTo(ta); }
            return string.Compare(nameA ?? "", nameB ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public static bool ValidMark(string mark) { return Array.IndexOf(Marks, mark ?? "") >= 0; }

        public static DateTime SnoozeUntil(DateTime today) { return today.Date.AddDays(SnoozeDays); }

        // A snoozed row stays hidden until the snooze passes. A converted row stays hidden while every
        // reason it shows now was already showing when the mark was made.
        // reasonsAtMark are the codes that were showing when the mark was made.
        public static bool Hidden(string mark, string snoozeUntil, ICollection<string> reasonsAtMark, RiskResult now, DateTime today)
        {
            if (mark == Snoozed)
            {
                DateTime? until = Day(snoozeUntil);
                // A missing or unreadable snooze date does not hide the row; the row shows again
                // on the until day itself.
                return until != null && today.Date < until.Value;
            }
            if (mark == Converted)
            {
                // Paid stays off the board while nothing shows that is new.
                if (now == null) { return true; }
                foreach (RiskReason r in now.Reasons)
                {
                    // Any reason missing from the codes saved at the mark, or no saved codes at
                    // all, shows the row again.
                    if (reasonsAtMark == null || !reasonsAtMark.Contains(r.Code)) { return false; }
                }
                return true;
            }
            return false;
        }

        // English for the admin console.
        public static string English(RiskReason r)
        {
            if (r == null) { return ""; }
            switch (r.Code)
            {
                case TrialEnding: return r.N == 0 ? "trial ends today, no sale yet" : "trial ends in " + r.N + (r.N == 1 ? " day" : " days") + ", no sale yet";
                case NoSales: return "no sale for " + r.N + " days";
                case TrialExpired: return "trial ended " + (r.N == 0 ? "today" : r.N + (r.N == 1 ? " day ago" : " days ago")) + ", not paid";
                case PaymentFailed:
                    switch (r.Kind)
                    {
                        case "failed": return "renewal payment failed";
                        case "grace": return "payment late (grace), " + r.N + (r.N == 1 ? " day" : " days");
                        case "overdue": return "paid period ended " + r.N + (r.N == 1 ? " day" : " days") + " ago";
                        // Any other kind, including "lapsed", reads as read-only for non-payment.
                        default: return "read-only for non-payment";
                    }
                case EmailBouncing: return r.Kind == "complained" ? "e-mail marked as spam" : "e-mail bouncing";
                case NoTills: return "no till paired after " + r.N + " days";
                case SalesDrop: return "sales this week " + r.N + "% of usual";
                case AskedSupport: return "asked support (" + r.N + (r.N == 1 ? " message" : " messages") + ")";
            }
            // A code with no text falls back to the raw code.
            return r.Code;
        }

        public static string English(RiskResult r)
        {
            List<string> parts = new List<string>();
            if (r != null) { foreach (RiskReason x in r.Reasons) { parts.Add(English(x)); } }
            // Reasons appear in score order, joined by "; "; a null result gives an empty string.
            return string.Join("; ", parts.ToArray());
        }
    }
}
