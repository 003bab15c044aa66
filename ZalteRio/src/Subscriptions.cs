using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /* Standing service - subscriptions. A plan keeps how often it is billed,
     * what one period costs, what is included - on demand or delivered on
     * schedule - and what a trial, a setup fee and a change of plan do to the
     * price. Members are billed period by period; an unpaid period steps
     * through the dunning actions. Money is integers in minor units the way
     * the rest of the POS counts it; dates only, no clocks. */
    public static class SubKeys
    {
        public const string Module = "subscriptions";
        public const string Plan = "subscriptions";
        public const string Switch = "sub_on";
        public const string RightView = "sub_view";
        public const string RightManage = "sub_manage";
        public const string RightBill = "sub_bill";
        public const string AlertPastDue = "sub_past_due"; /* a period unpaid past its late days */
        public const string AlertChurn = "sub_churn";      /* cancellations against members held */
        public const string AlertUnscheduled = "sub_unscheduled";
        public const string SourceInvoice = "subscriptions.invoice";
        public const string SourcePayment = "subscriptions.payment";
        public const string TillRedeem = "sub_redeem";
        /// <summary>
        /// Plan shares its value with Module.
        /// </summary>
        public const string PublicWord = "subscribe"; /* the page, when the link names no other */
        public const string Prefix = "SUB-";
        public const int MaxText = 500;
        public const int MaxName = 120;
        public const int MaxPlans = 200;
        public const int MaxIncludes = 20;
        public const int MaxMembers = 20;
        public const int MaxFiles = 30;
        public const int MaxEveryDays = 366;
        public const int MaxTrialDays = 365;
        public const int MaxPauseDays = 365;

        public static string Number(long no)
        {
            // D6 pads to at least six digits: 42 is SUB-000042, while larger numbers keep all
            // their digits.
            return Prefix + no.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        }

        /* a period's own invoice number: the member's number and the count of
         * periods. */
        public static string InvoiceNumber(long no, int n)
        {
            return Number(no) + "-" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static long ParseNumber(string s)
        {
            string x = (s ?? "").Trim();
            if (x.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) x = x.Substring(Prefix.Length);
            long r;
            // At most ten digits and greater than zero; a sign, space or overflow fails the parse,
            // and any failure reads as 0, meaning none.
            return x.Length > 0 && x.Length <= 10 && long.TryParse(x, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out r) && r > 0 ? r : 0;
        }

        public static string Clean(string text, int max)
        {
            return ReceiptRequestRules.Clean(text, max);
        }
    }

    public static class SubCycles
    {
        public const string Weekly = "weekly";
        public const string Monthly = "monthly";
        public const string Quarterly = "quarterly";
        public const string Yearly = "yearly";
        public const string Days = "days";
        public static readonly string[] All = { Weekly, Monthly, Quarterly, Yearly, Days };
        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
    }

    /* A member's own state: trial, active and past-due are live and billing,
     * a paused one waits, a cancelled one is over for good. */
    public static class SubStates
    {
        public const string Trial = "trial";
        public const string Active = "active";
        public const string PastDue = "past_due";
        public const string Paused = "paused";
        public const string Cancelled = "cancelled";
        public static readonly string[] All = { Trial, Active, PastDue, Paused, Cancelled };
        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
        /// <summary>
        /// Live and Bills name the same three states today; they are kept apart so either can
        /// change on its own.
        /// </summary>
        public static bool Live(string s) { return s == Trial || s == Active || s == PastDue; }
        public static bool Bills(string s) { return s == Active || s == PastDue || s == Trial; }
        public static bool CanPause(string s) { return s == Active || s == Trial || s == PastDue; }
    }

    /* How a period's sale is paid: automatically, by a link that waits for
     * the customer, on delivery, or on the customer's account. */
    public static class SubPayModes
    {
        public const string Auto = "auto";
        public const string Link = "link";
        public const string Delivery = "delivery";
        public const string Account = "account";
        public static readonly string[] All = { Auto, Link, Delivery, Account };
        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
    }

    /* What a change of plan does to the days already had: nothing, the part not
     * yet had, or a whole fresh period at the new price. */
    public static class SubProrations
    {
        public const string None = "none";
        public const string Prorate = "prorate";
        public const string Full = "full";
        public static readonly string[] All = { None, Prorate, Full };
        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
    }

    /* What a missed period does: link and the reminders are messages only;
     * suspend and cancel are decisions. */
    public static class SubDunningActions
    {
        public const string Link = "link";
        public const string Remind = "remind";
        public const string Remind2 = "remind2";
        public const string Suspend = "suspend";
        public const string Cancel = "cancel";
        public static readonly string[] All = { Link, Remind, Remind2, Suspend, Cancel };
        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
        public static bool Message(string s) { return s == Link || s == Remind || s == Remind2; }
    }

    /* One line of what a period brings: a quantity taken as asked for, or
     * delivered - a fixed amount on each delivery day. */
    public sealed class SubInclude
    {
        public string Pid = "";
        public string Name = "";
        public int Qty;
        public bool Deliver;
        public int PerDelivery;
    }

    /* A plan and its terms, written to and read back from json. A period
     * brings what the plan's includes name and nothing more. Prices in
     * minor units. */
    public sealed class SubPlanDef
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public string Cycle = SubCycles.Monthly;
        public int Every = 1;
        public long Price;
        public long SetupFee;
        public int TrialDays;
        public bool Vat = true;
        public string Proration = SubProrations.Prorate;
        public bool AutoRenew = true;
        public int MaxMembers = 1;
        public bool Active = true;
        public bool Public = true;
        public bool CustomerPause = true;
        public bool CustomerCancel = true;
        public readonly List<SubInclude> Includes = new List<SubInclude>();

        public bool Delivers
        {
            get { foreach (SubInclude x in Includes) if (x.Deliver) return true; return false; }
        }

        public static SubPlanDef FromJson(string json)
        {
            SubPlanDef d = new SubPlanDef();
            if (string.IsNullOrWhiteSpace(json)) return d;
            // Text that will not parse gives back a default plan rather than an error; Check is
            // what rejects it.
            object o; try { o = JsonText.Parse(json); } catch (Exception) { return d; }
            d.Id = JsonText.Str(o, "id"); d.Name = JsonText.Str(o, "name"); d.Description = JsonText.Str(o, "description");
            d.Cycle = JsonText.Str(o, "cycle", SubCycles.Monthly);
            d.Every = JsonText.Int(o, "every", 1);
            d.Price = JsonText.Long(o, "price"); d.SetupFee = JsonText.Long(o, "setup_fee");
            d.TrialDays = JsonText.Int(o, "trial_days", 0);
            d.Vat = JsonText.Bool(o, "vat", true);
            d.Proration = JsonText.Str(o, "proration", SubProrations.Prorate);
            d.AutoRenew = JsonText.Bool(o, "auto_renew", true);
            d.MaxMembers = JsonText.Int(o, "max_members", 1);
            d.Active = JsonText.Bool(o, "active", true);
            d.Public = JsonText.Bool(o, "public", true);
            d.CustomerPause = JsonText.Bool(o, "customer_pause", true);
            d.CustomerCancel = JsonText.Bool(o, "customer_cancel", true);
            List<object> inc = JsonText.Arr(o, "includes");
            if (inc != null)
                foreach (object it in inc)
                    d.Includes.Add(new SubInclude { Pid = JsonText.Str(it, "pid"), Name = JsonText.Str(it, "name"), Qty = JsonText.Int(it, "qty", 0), Deliver = JsonText.Bool(it, "deliver"), PerDelivery = JsonText.Int(it, "per_delivery", 0) });
            return d;
        }

        public JsonObj ToJson()
        {
            List<object> inc = new List<object>();
            foreach (SubInclude x in Includes)
                inc.Add(JsonText.Obj().Set("pid", x.Pid).Set("name", x.Name).Set("qty", x.Qty).Set("deliver", x.Deliver).Set("per_delivery", x.PerDelivery));
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("description", Description).Set("cycle", Cycle).Set("every", Every).Set("price", Price).Set("setup_fee", SetupFee).Set("trial_days", TrialDays).Set("vat", Vat).Set("proration", Proration).Set("auto_renew", AutoRenew).Set("max_members", MaxMembers).Set("active", Active).Set("public", Public).Set("customer_pause", CustomerPause).Set("customer_cancel", CustomerCancel).Set("includes", inc);
        }

        /* the same terms, checked the way a write checks them; the failing
         * field by its key, "" on a clean set. */
        public string Check()
        {
            if ((Name ?? "").Trim().Length == 0 || Name.Length > SubKeys.MaxName) return "name";
            if ((Description ?? "").Length > SubKeys.MaxText) return "description";
            if (!SubCycles.Known(Cycle)) return "cycle";
            // Every only means something for the days cycle; every other cycle must keep it at
            // exactly 1.
            if (Cycle == SubCycles.Days ? Every < 1 || Every > SubKeys.MaxEveryDays : Every != 1) return "every";
            // Both money caps are in minor units.
            if (Price < 0 || Price > 10000000000L) return "price";
            if (SetupFee < 0 || SetupFee > 10000000000L) return "setup_fee";
            if (TrialDays < 0 || TrialDays > SubKeys.MaxTrialDays) return "trial_days";
            if (!SubProrations.Known(Proration)) return "proration";
            if (MaxMembers < 1 || MaxMembers > SubKeys.MaxMembers) return "max_members";
            if (Includes.Count > SubKeys.MaxIncludes) return "includes";
            foreach (SubInclude x in Includes)
            {
                // An include needs a product id or a visible name; a blank-padded name alone does
                // not count.
                if ((x.Pid ?? "").Length == 0 && (x.Name ?? "").Trim().Length == 0) return "includes";
                if (x.Qty < 0 || x.Qty > 100000 || x.PerDelivery < 0 || x.PerDelivery > 100000) return "includes";
            }
            return "";
        }
    }

    /* Which days deliver. weekly: the chosen weekdays; every N days: each Nth
     * day from the start; slot: free text. Nothing chosen delivers no day. */
    public sealed class SubSchedule
    {
        public readonly List<int> Weekdays = new List<int>();
        public int EveryDays;
        public string Slot = "";

        public bool Any { get { return Weekdays.Count > 0 || EveryDays > 0; } }

        public static SubSchedule FromJson(object o)
        {
            SubSchedule s = new SubSchedule();
            if (o == null) return s;
            List<object> days = JsonText.Arr(o, "weekdays");
            if (days != null)
                foreach (object d in days)
                {
                    int v;
                    // Weekdays come in as any JSON value, are parsed as integers 0 to 6 as in
                    // DayOfWeek with Sunday as 0, and duplicates are dropped.
                    if (int.TryParse(Convert.ToString(d, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 0 && v <= 6 && !s.Weekdays.Contains(v)) s.Weekdays.Add(v);
                }
            s.Weekdays.Sort();
            s.EveryDays = JsonText.Int(o, "every_days", 0);
            s.Slot = JsonText.Str(o, "slot");
            return s;
        }

        public JsonObj ToJson()
        {
            List<object> days = new List<object>();
            foreach (int d in Weekdays) days.Add(d);
            return JsonText.Obj().Set("weekdays", days).Set("every_days", EveryDays).Set("slot", Slot);
        }

        public string Check()
        {
            if (EveryDays < 0 || EveryDays > SubKeys.MaxEveryDays) return "every_days";
            // Weekdays and a day interval exclude each other; On would follow EveryDays and ignore
            // the weekdays.
            if (EveryDays > 0 && Weekdays.Count > 0) return "schedule";
            if ((Slot ?? "").Length > 40) return "slot";
            return "";
        }

        public bool On(DateTime day, DateTime start)
        {
            if (day.Date < start.Date) return false;
            // The count is from the schedule start, not from the window: with EveryDays 3 and a
            // start on the 1st, the 4th and 7th deliver.
            if (EveryDays > 0) return (int)(day.Date - start.Date).TotalDays % EveryDays == 0;
            return Weekdays.Contains((int)day.DayOfWeek);
        }

        /* every delivery day in [from, to), at most 400 of them. */
        public List<DateTime> Between(DateTime from, DateTime to, DateTime start)
        {
            List<DateTime> days = new List<DateTime>();
            // The cap stops a very wide window from building an unbounded list; days past the
            // 400th are not returned.
            for (DateTime d = from.Date; d < to.Date && days.Count < 400; d = d.AddDays(1))
                if (On(d, start)) days.Add(d);
            return days;
        }
    }

    /* Period arithmetic by adding the cycle's own unit, never a fixed count of
     * days: today + 30 days is only by chance today + 1 month. */
    public static class SubDates
    {
        /* k units past the anchor */
        public static DateTime Add(DateTime anchor, string cycle, int every, int k)
        {
            DateTime d = anchor.Date;
            switch (cycle)
            {
                case SubCycles.Weekly: return d.AddDays(7L * k);
                // Every below 1 is read as 1, so a days cycle always moves forward.
                case SubCycles.Days: return d.AddDays((long)Math.Max(1, every) * k);
                case SubCycles.Quarterly: return Months(d, 3 * k);
                case SubCycles.Yearly: return Months(d, 12 * k);
                default: return Months(d, k);
            }
        }

        /* calendar months on, the day clamped to the month's end where the
         * month is shorter; years out of range clamp to the calendar's ends. */
        public static DateTime Months(DateTime anchor, int months)
        {
            int total = anchor.Year * 12 + (anchor.Month - 1) + months;
            // Months are counted from year 0, so adding 1 month to January 2024 gives a total of
            // 24289, which is year 2024 and month 2. Negative totals clamp on the next line.
            int y = total / 12, m = total % 12 + 1, d;
            if (y < 1) return DateTime.MinValue.Date;
            // Year 9998 is the ceiling so that one more period can still be added without leaving
            // DateTime's range.
            if (y > 9998) return new DateTime(9998, 12, 31);
            // Jan 31 plus one month is Feb 29 in 2024 and Feb 28 in 2025. The day is clamped from
            // the anchor each time, never chained, so the next month is back on the 31st.
            d = Math.Min(anchor.Day, DateTime.DaysInMonth(y, m));
            return new DateTime(y, m, d);
        }

        /* the period a day falls into, as an index from the anchor: the
         * highest index whose start is not after the day. -1 before the
         * anchor. */
        public static int IndexOf(DateTime anchor, string cycle, int every, DateTime day)
        {
            DateTime a = anchor.Date, d = day.Date;
            if (d < a) return -1;
            int i;
            switch (cycle)
            {
                case SubCycles.Weekly: return (int)((d - a).TotalDays / 7);
                case SubCycles.Days: return (int)((d - a).TotalDays / Math.Max(1, every));
                // The month difference is only an estimate; the +1 and the step back below correct
                // it against the real period starts.
                case SubCycles.Quarterly: i = (d.Year - a.Year) * 12 + d.Month - a.Month; i = i / 3; break;
                case SubCycles.Yearly: i = d.Year - a.Year; break;
                default: i = (d.Year - a.Year) * 12 + d.Month - a.Month; break;
            }
            // The estimate is raised by one and then walked down, so a period that started earlier
            // in the month, such as an anchor on the 31st with the next start on the 28th, is
            // still found.
            i = Math.Max(0, i + 1);
            while (i > 0 && Add(a, cycle, every, i) > d) i--; /* clamps at month end may push one index out */
            return i;
        }

        /* the start of the period after the one `day` falls into */
        public static DateTime Next(DateTime anchor, string cycle, int every, DateTime day)
        {
            int now = IndexOf(anchor, cycle, every, day);
            return Add(anchor, cycle, every, now < 0 ? 0 : now + 1);
        }

        /* the period a day falls into, half-open [start, end) */
        public static void Period(DateTime anchor, string cycle, int every, DateTime day, out DateTime start, out DateTime end)
        {
            int i = Math.Max(0, IndexOf(anchor, cycle, every, day));
            start = Add(anchor, cycle, every, i);
            end = Add(anchor, cycle, every, i + 1);
        }

        /* days a period runs - the proration base */
        public static int Days(DateTime start, DateTime end) { return Math.Max(1, (int)(end.Date - start.Date).TotalDays); }
    }

    /* What a switch of plans owes between two prices. rule none: nothing.
     * prorate: the part not yet had at the new price, less the same part at
     * the old one. full: the whole new price, less that credit. A net below
     * zero is a credit. */
    public sealed class SubProrationCalc
    {
        public int DaysLeft;
        public int Days;
        public long Credit;
        public long Charge;
        public long Net;
    }

    /* The money arithmetic of subscriptions, in whole minor units the rest of
     * the POS keeps. Percentages are basis points; rounding is away from
     * zero. */
    public static class SubMath
    {
        public static long Round(decimal v) { return (long)Math.Round(v, 0, MidpointRounding.AwayFromZero); }

        public static long Pct(long amount, long bp)
        {
            return Round((decimal)amount * bp / 10000m);
        }

        /* what part of a whole got, in basis points. */
        public static long Share(long part, long whole)
        {
            return whole > 0 ? Round(part * 10000m / whole) : 0;
        }

        /* the days between a day and a period's end, the day clamped into the
         * period - a day before the start reads the whole period. */
        public static SubProrationCalc Prorate(string rule, long oldPrice, long newPrice, DateTime start, DateTime end, DateTime day)
        {
            SubProrationCalc r = new SubProrationCalc { Days = SubDates.Days(start, end) };
            // The day is clamped into the period: before the start gives every day left, after the
            // end gives none.
            DateTime now = day.Date < start.Date ? start.Date : day.Date > end.Date ? end.Date : day.Date;
            r.DaysLeft = Math.Max(0, (int)(end.Date - now).TotalDays);
            if (rule == SubProrations.None) return r;
            // Credit is the unused share of the old price: 100 at 10 of 30 days left is 33.
            r.Credit = r.Days <= 0 ? 0 : Round((decimal)oldPrice * r.DaysLeft / r.Days);
            // Under the full rule the whole new price is charged, and the old credit still comes
            // off it.
            r.Charge = rule == SubProrations.Full ? newPrice : r.Days <= 0 ? 0 : Round((decimal)newPrice * r.DaysLeft / r.Days);
            r.Net = r.Charge - r.Credit;
            return r;
        }

        /* the price turned into a month, so plans billed weekly, quarterly,
         * yearly or every N days read against each other. */
        public static long Monthly(long price, string cycle, int every)
        {
            switch (cycle)
            {
                // Weekly price is multiplied by 52 and divided by 12, so 100 a week reads as 433 a
                // month.
                case SubCycles.Weekly: return Round((decimal)price * 52 / 12);
                case SubCycles.Quarterly: return Round(price / 3m);
                case SubCycles.Yearly: return Round(price / 12m);
                // Every N days is multiplied by 365 and divided by 12N: 100 every 10 days reads as
                // 304.
                case SubCycles.Days: return Round((decimal)price * 365 / ((decimal)12 * Math.Max(1, every)));
                default: return price;
            }
        }

        /* a period's invoice: price plus setup fee, less the credit carried
         * (never more than that gross), then VAT on the net when taxable. */
        public static void Invoice(long price, long setupFee, long creditCarried, long vatBp, bool taxable, out long net, out long vat, out long total, out long creditUsed)
        {
            long gross = Math.Max(0, price) + Math.Max(0, setupFee);
            // Credit is capped at the gross, and a negative carried credit counts as none, so net
            // never goes below zero.
            creditUsed = Math.Max(0, Math.Min(creditCarried, gross));
            net = gross - creditUsed;
            // VAT is worked on the net after credit, rounded half away from zero: 999 at 2000 bp
            // is 199.8, which becomes 200.
            vat = taxable && vatBp > 0 ? Pct(net, vatBp) : 0;
            total = net + vat;
        }

        /* churn, in basis points of the members held at a period's start. A
         * start with none held reads none, never into a division. */
        public static long Churn(int liveAtStart, int cancelled)
        {
            return liveAtStart > 0 ? Share(cancelled, liveAtStart) : 0;
        }

        /* whole days from the invoice's day to today, never below zero. */
        public static int DaysPast(DateTime invoiceDay, DateTime today)
        {
            return Math.Max(0, (int)(today.Date - invoiceDay.Date).TotalDays);
        }
    }

    /* One step of what an unpaid period does: the day late it fires and the
     * action taken. */
    public sealed class SubDunningStep
    {
        public int Day;
        public string Action = SubDunningActions.Remind;

        /// <summary>
        /// The key holds both day and action, so two steps on the same day differ by their action.
        /// </summary>
        public string Key { get { return "d" + Day.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + Action; } }
    }
}
