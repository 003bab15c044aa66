using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalteRio
{
    /// <summary>RFM in the conventional three-digit, 1-5 form - Recency, Frequency, Monetary.
    /// Scored across the whole base rather than per customer: a customer's monetary score is
    /// meaningful only relative to the others.</summary>
    public static class CrmRfm
    {
        public const string Champions = "champions";
        public const string Loyal = "loyal";
        public const string New = "new";
        public const string Promising = "promising";
        public const string AtRisk = "at_risk";
        public const string Lost = "lost";
        public const string Regular = "regular";

        public static readonly string[] Groups =
            { Champions, Loyal, New, Promising, Regular, AtRisk, Lost };

        public static bool KnownGroup(string s) => Array.IndexOf(Groups, s ?? "") >= 0;

        /// <summary>Days since the last purchase -> score.</summary>
        public static int Recency(int days)
        {
            if (days <= 7) { return 5; }
            if (days <= 30) { return 4; }
            if (days <= 90) { return 3; }
            if (days <= 180) { return 2; }
            return 1;
        }

        /// <summary>Visits in the window -> score. A visit is a sale; buying twice in a day
        /// is two.</summary>
        public static int Frequency(int visits)
        {
            if (visits >= 12) { return 5; }
            if (visits >= 6) { return 4; }
            if (visits >= 3) { return 3; }
            if (visits >= 2) { return 2; }
            return 1;
        }

        public static void Score(IList<CrmFacts> all, DateTime today)
        {
            var from = today.AddDays(-365);
            // Window first. Customers who have bought nothing inside it score 0 and are kept
            // out of the rank entirely; those who ever bought are grouped as lost.
            var active = new List<CrmFacts>();
            foreach (var f in all)
            {
                f.R = 0; f.F = 0; f.M = 0;
                // Scores are reset for everyone first, so a customer who falls out of the window
                // does not keep last run's R, F and M.
                if (f.Purchases.Any(p => p.Day >= from && !p.Return)) { active.Add(f); }
                else { f.Rfm = f.Count > 0 ? CrmRfm.Lost : ""; }
            }
            if (active.Count == 0) { return; }
            foreach (var f in active)
            {
                // Last only counts non-return purchases, and every active customer has one inside
                // the window, so days is between 0 and 365 when today is not before it.
                f.R = Recency((int)(today - f.Last).TotalDays);
                f.F = Frequency(f.VisitsSince(from));
            }
            // Monetary is a quintile of spend within the window, by rank rather than by value.
            // Customers with identical spend share one score.
            var byM = active.OrderBy(f => f.SpentSince(from)).ThenBy(f => f.Cid, StringComparer.Ordinal).ToList();
            int total = byM.Count;
            for (int i = 0; i < total;)
            {
                long v = byM[i].SpentSince(from);
                int j = i;
                while (j + 1 < total && byM[j + 1].SpentSince(from) == v) { j++; }
                // Spend ties share the score of the group's middle rank, so the order of tied
                // customers never changes it. With 10 customers and a tie at ranks 4 to 5, the
                // midpoint is 4.5, and 1 + (int)(5 * 4.5 / 10) gives 3. A single active customer
                // gets the middle score, 3.
                int score = total == 1 ? 3 : Math.Min(5, 1 + (int)(5.0 * ((i + j) / 2.0) / total));
                for (int k = i; k <= j; k++) { byM[k].M = score; }
                i = j + 1;
            }
            // The raw visit count is passed as well as F, because F scores both 0 and 1 visits as
            // 1, and "new" needs to tell them apart.
            foreach (var f in active) { f.Rfm = Group(f.R, f.F, f.M, f.VisitsSince(from)); }
        }

        /// <summary>Named segments over the three scores. Tested in order: a customer gets the
        /// first name that fits, so "champions" are never also "loyal".</summary>
        public static string Group(int r, int f, int m, int visits)
        {
            // The order of these tests matters. A recent customer with one visit and a high M is
            // still "new" unless F is also high, and moving New above Champions would change which
            // customers count as champions.
            if (r >= 4 && f >= 4 && m >= 4) { return Champions; }
            if (r >= 4 && visits <= 1) { return New; }
            if (r >= 3 && f >= 4) { return Loyal; }
            // This test comes before Lost, so a lapsed customer who used to visit often is
            // "at_risk" rather than "lost".
            if (r <= 2 && f >= 3) { return AtRisk; }
            if (r <= 1) { return Lost; }
            if (r >= 4) { return Promising; }
            return Regular;
        }
    }

    /// <summary>Rule kinds. <see cref="Known"/> guards the vocabulary.</summary>
    public static class CrmRuleKinds
    {
        public const string SpentOver = "spent_over";
        public const string SpentUnder = "spent_under";
        public const string Visits = "visits";
        public const string NotSeen = "not_seen";
        public const string SeenWithin = "seen_within";
        public const string NewWithin = "new_within";
        public const string Birthday = "birthday_month";
        public const string Tag = "tag";
        public const string Product = "product";
        public const string Branch = "branch";
        public const string City = "city";
        public const string StampsNear = "stamps_near";
        public const string CreditOverdue = "credit_overdue";
        public const string Points = "points_over";
        public const string Rfm = "rfm";
        public const string Consent = "consent";

        public static readonly string[] All = {
            SpentOver, SpentUnder, Visits, NotSeen, SeenWithin, NewWithin, Birthday,
            Tag, Product, Branch, City, StampsNear, CreditOverdue, Points, Rfm, Consent
        };

        public static bool Known(string s) => Array.IndexOf(All, s ?? "") >= 0;

        /// <summary>Kinds that take <see cref="CrmRule.Days"/>: the window behind the
        /// condition. The rest take none, and a stray number is ignored.</summary>
        public static bool TakesDays(string k) =>
            k == SpentOver || k == SpentUnder || k == Visits || k == NotSeen || k == SeenWithin
            || k == NewWithin || k == CrmRuleKinds.Product || k == CreditOverdue;

        /// <summary>Kinds that take a number: money, a count, stamps to go or points.</summary>
        public static bool TakesAmount(string k) =>
            k == SpentOver || k == SpentUnder || k == Visits || k == StampsNear || k == Points;

        /// <summary>Kinds that take a word. A segment group and a consent channel must also be
        /// one the system knows.</summary>
        public static bool TakesValue(string k) =>
            k == Tag || k == CrmRuleKinds.Product || k == Branch || k == City || k == Rfm || k == Consent;
    }

    /// <summary>One condition. A segment matches when all of its rules do, which keeps the
    /// model a conjunction: no OR, no nesting, nothing to configure twice.</summary>
    public sealed class CrmRule
    {
        public string Kind = "";
        public string Value = "";   // tag, product name, branch, city, consent channel, or a segment group
        public long Amount;         // money or a count, by kind
        public int Days;            // window, by kind

        /// <summary>Why this rule cannot be saved, or null. "amount" is reported for a negative
        /// number, or for a visit count below one.</summary>
        public string Invalid()
        {
            if (!CrmRuleKinds.Known(Kind)) { return "kind"; }
            if (CrmRuleKinds.TakesDays(Kind) && (Days < 1 || Days > 3650)) { return "days"; }
            if (CrmRuleKinds.TakesAmount(Kind) && (Amount < 0 || (Kind == CrmRuleKinds.Visits && Amount < 1)))
            { return "amount"; }
            if (CrmRuleKinds.TakesValue(Kind) && (Value ?? "").Trim().Length == 0) { return "value"; }
            if (Kind == CrmRuleKinds.Rfm && !CrmRfm.KnownGroup(Value)) { return "value"; }
            if (Kind == CrmRuleKinds.Consent && !CrmChannels.Known(Value)) { return "value"; }
            return null;
        }

        public bool Match(CrmFacts f, DateTime today)
        {
            // The window is worked out even for kinds that take no days. In that case Days is 0
            // and from is today, but those kinds never read it.
            var from = today.AddDays(-Days);
            switch (Kind)
            {
                case CrmRuleKinds.SpentOver: return f.SpentSince(from) > Amount;
                case CrmRuleKinds.SpentUnder: return f.SpentSince(from) < Amount;
                case CrmRuleKinds.Visits: return f.VisitsSince(from) >= Amount;
                // Without Count > 0, a customer with no purchases would have a Last of MinValue
                // and would always count as not seen.
                case CrmRuleKinds.NotSeen: return f.Count > 0 && f.Last < from;
                case CrmRuleKinds.SeenWithin: return f.Count > 0 && f.Last >= from;
                case CrmRuleKinds.NewWithin: return f.Count > 0 && f.First >= from;
                // Only the month is compared, so the whole birthday month matches. A birthday that
                // is not 5 characters long never matches.
                case CrmRuleKinds.Birthday: return f.Birthday.Length == 5 && f.Birthday.Substring(0, 2) == today.ToString("MM", CultureInfo.InvariantCulture);
                case CrmRuleKinds.Tag: return f.Tags.Any(t => string.Equals(t, (Value ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase));
                // Product names are matched exactly and case-sensitively, unlike tag and city.
                case CrmRuleKinds.Product: return f.Purchases.Any(p => p.Day >= from && !p.Return && p.Products.Contains(Value ?? ""));
                case CrmRuleKinds.Branch: return f.MainBranch() == (Value ?? "");
                case CrmRuleKinds.City: return string.Equals(f.City.Trim(), (Value ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase);
                // A requested amount of 0 is treated as 1. Cards without a stamp card (-1) never
                // match.
                case CrmRuleKinds.StampsNear: return f.StampsLeft >= 0 && f.StampsLeft <= Math.Max(1, Amount);
                // The debt must be outstanding and its overdue spell must have begun before the
                // window. MinValue means never owed.
                case CrmRuleKinds.CreditOverdue: return f.Balance > 0 && f.CreditSince != DateTime.MinValue && f.CreditSince < from;
                // A threshold of 0 matches nobody rather than everyone.
                case CrmRuleKinds.Points: return f.Points >= Amount && Amount > 0;
                case CrmRuleKinds.Rfm: return f.Rfm == (Value ?? "");
                case CrmRuleKinds.Consent: return CrmConsent.MaySend(f.Consent, Value);
                default: return false;
            }
        }
    }

    /// <summary>Filter over the base, evaluated in memory over <see cref="CrmFacts"/> already
    /// assembled.</summary>
    public static class CrmSegments
    {
        public static List<CrmFacts> Members(IEnumerable<CrmFacts> all, IList<CrmRule> rules, DateTime today)
        {
            // An empty rule list matches every customer, because All over nothing is true.
            return all
                .Where(f => rules.All(r => r.Match(f, today))).ToList();
        }
    }

    /// <summary>Delivery pacing: a daily cap, a monthly cap per customer, quiet hours and
    /// passes spread across the sending window.</summary>
    public sealed class CrmPacing
    {
        public int DailyCap = 200;
        public int PerCustomerMonth = 4;
        public int QuietFrom = 1260;    // 21:00, minutes since midnight local
        public int QuietTo = 540;       // 09:00
        public int PassMinutes = 5;

        /// <summary>Upper limits, regardless of what was asked for.</summary>
        public const int MaxDailyCap = 1000;
        public const int MaxPerCustomerMonth = 8;

        /// <summary>Quiet hours per country, both minutes since midnight local.</summary>
        public static void CountryQuiet(string country, out int from, out int to)
        {
            if ((country ?? "").ToUpperInvariant() == "AE") { from = 21 * 60; to = 7 * 60; }
            else { from = 21 * 60; to = 9 * 60; }
        }

        public static CrmPacing ForCountry(string country)
        {
            int f, t;
            CountryQuiet(country, out f, out t);
            // Quiet hours never end before 09:00 here.
            return new CrmPacing { QuietFrom = f, QuietTo = Math.Max(t, 9 * 60) };
        }

        /// <remarks>
        /// Caps are kept within their limits; the quiet band may start no later than the
        /// country's and no earlier than noon, and end no earlier than the country's and no
        /// later than noon.
        /// </remarks>
        public void Clamp(string country)
        {
            int qf, qt;
            CountryQuiet(country, out qf, out qt);
            DailyCap = Math.Max(1, Math.Min(MaxDailyCap, DailyCap));
            PerCustomerMonth = Math.Max(1, Math.Min(MaxPerCustomerMonth, PerCustomerMonth));
            QuietFrom = Math.Max(0, Math.Min(1439, QuietFrom));
            QuietTo = Math.Max(0, Math.Min(1439, QuietTo));
            // A start after the country's start or before noon falls back to the country's start.
            if (QuietFrom > qf || QuietFrom < 12 * 60) { QuietFrom = qf; }
            // QuietTo is raised to at least the country's end and lowered to at most noon. For
            // example, with AE (07:00), a value of 13:00 becomes 12:00 and 05:00 becomes 07:00.
            if (QuietTo < qt || QuietTo > 12 * 60) { QuietTo = Math.Max(qt, Math.Min(QuietTo, 12 * 60)); }
        }

        public bool Quiet(DateTimeOffset local)
        {
            int m = local.Hour * 60 + local.Minute;
            // The quiet band crosses midnight when From is after To.
            return QuietFrom <= QuietTo ? m >= QuietFrom && m < QuietTo : m >= QuietFrom || m < QuietTo;
        }

        /// <summary>How many customers to release on a pass at <paramref name="local"/>, given
        /// what has already gone out today. Spread across the rest of the sending window rather
        /// than released at the open.</summary>
        public int Allowed(DateTimeOffset local, int sentToday)
        {
            if (Quiet(local)) { return 0; }
            // A negative sentToday is treated as 0, so it cannot raise the cap.
            int left = DailyCap - Math.Max(0, sentToday);
            if (left <= 0) { return 0; }
            int m = local.Hour * 60 + local.Minute;
            // Minutes left until quiet hours begin, wrapping past midnight. At 10:00 with quiet
            // from 21:00, this is 660.
            int window = (QuietFrom > m ? QuietFrom - m : 1440 - m + QuietFrom);
            int passes = Math.Max(1, window / Math.Max(1, PassMinutes));
            // The remaining cap is split evenly over the passes left and rounded up. For example,
            // 200 left over 132 five-minute passes releases 2 per pass. At least one is always
            // released while any cap is left.
            return Math.Max(1, Math.Min(left, (int)Math.Ceiling(left / (double)passes)));
        }

        /// <summary>Whether this customer may be sent another, given her sends this month.</summary>
        public bool UnderMonthCap(int sentThisMonth) => sentThisMonth < PerCustomerMonth;
    }

    /// <summary>Message templates: plain text with {name} {points} {link} {shop}
    /// {stamps} {balance} {coupon}. A placeholder the system does not know is a mistake, not a
    /// blank - it is reported rather than printed as "{nmae}" on somebody's phone.</summary>
    public static class CrmTemplate
    {
        public static readonly string[] Placeholders =
        {
            "name", "points", "link", "shop", "stamps", "balance", "coupon"
        };

        /// <summary>Placeholders in <paramref name="text"/> that the system does not know, in first
        /// appearance order, comma-joined.</summary>
        public static string Unknown(string text)
        {
            var seen = new List<string>();
            string t = text ?? "";
            for (int i = 0; (i = t.IndexOf('{', i)) >= 0;)
            {
                int e = t.IndexOf('}', i + 1);
                if (e < 0) { break; }
                // Names are trimmed and lower-cased before the check, so "{ Name }" and "{NAME}"
                // count as known.
                string name = t.Substring(i + 1, e - i - 1).Trim().ToLowerInvariant();
                // Brace pairs longer than 20 characters are assumed not to be placeholders and are
                // not reported.
                if (name.Length > 0 && name.Length <= 20 && Array.IndexOf(Placeholders, name) < 0
                    && !seen.Contains(name)) { seen.Add(name); }
                i = e + 1;
            }
            return string.Join(",", seen);
        }

        /// <summary>Fill from a value map; an unknown placeholder is left as typed rather than
        /// erased, so a mistake survives to be seen in the preview.</summary>
        public static string Fill(string text, IDictionary<string, string> values)
        {
            // Names are trimmed and lower-cased as Unknown does, so "{Name}" and "{ name }" are
            // filled like "{name}".
            string t = System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\{([^{}]*)\}", m =>
            {
                string ph = m.Groups[1].Value.Trim().ToLowerInvariant(), v;
                if (Array.IndexOf(Placeholders, ph) < 0) { return m.Value; }
                return values != null && values.TryGetValue(ph, out v) ? v ?? "" : "";
            });
            return t.Trim();
        }

        /// <summary>First name for the greeting.</summary>
        public static string FirstName(string name)
        {
            string s = (name ?? "").Trim();
            int i = s.IndexOf(' ');
            // A name that starts with a space cannot reach here after Trim. When there is no
            // space, the whole name is returned.
            return i <= 0 ? s : s.Substring(0, i);
        }
    }

    /// <summary>Campaign lifecycle: draft -> scheduled -> sending -> done, with pause, and
    /// cancellation.</summary>
    public static class CrmCampaignStates
    {
        public const string Draft = "draft";
        public const string Scheduled = "scheduled";
        public const string Sending = "sending";
        public const string Paused = "paused";
        public const string Done = "done";
        public const string Cancelled = "cancelled";

        public static readonly string[] All = { Draft, Scheduled, Sending, Paused, Done, Cancelled };

        public static bool Known(string s) => Array.IndexOf(All, s ?? "") >= 0;

        public static bool Editable(string s) => s == Draft || s == Scheduled;
        public static bool Live(string s) => s == Scheduled || s == Sending;
    }

    public static class CrmSendStates
    {
        public const string Queued = "queued";
        public const string Sent = "sent";
        public const string Delivered = "delivered";
        public const string Skipped = "skipped";        // opted out, cap reached
        public const string Failed = "failed";

        // Sent and delivered both mean the customer has been reached.
        public static bool Out(string s) => s == Sent || s == Delivered;
        public static readonly string[] All = { Queued, Sent, Delivered, Skipped, Failed };
    }

    /// <summary>Automated flows: each one is a campaign that re-opens itself over the people
    /// its rule matches at the time.</summary>
    public static class CrmFlowKinds
    {
        public const string WinBack = "winback";        // lapsed N days
        public const string Birthday = "birthday";      // W days before theirs, every year
        public const string Welcome = "welcome";        // first sale, W days after
        public const string StampNear = "stamp_near";   // W stamps to go
        public const string Review = "review";          // W days after a sale
        public const string Credit = "credit";          // overdue on payment - not an own flow
        public const string Cart = "cart";              // not an own flow

        public static readonly string[] All =
            { WinBack, Birthday, Welcome, StampNear, Review, Credit, Cart };

        public static readonly string[] Own = { WinBack, Birthday, Welcome, StampNear, Review };

        public static bool Known(string s) => Array.IndexOf(All, s ?? "") >= 0;
        public static bool IsOwn(string s) => Array.IndexOf(Own, s ?? "") >= 0;

        /// <summary>The wait for a flow when the record did not say: days lapsed for a win-back,
        /// a day after the sale for a review, one stamp to go for a stamp reminder.</summary>
        public static int DefaultWait(string kind)
        {
            switch (kind)
            {
                case WinBack: return 45;
                case Review: return 1;
                case Welcome: return 0;
                case StampNear: return 1;
                case Birthday: return 0;
                default: return 0;
            }
        }

        /// <summary>What makes two runs of a flow the same send being made again versus two
        /// genuinely separate occasions, or "" when the customer is not owed the message.
        /// L and the day of their last sale for a win-back, Y and the birthday's year,
        /// W for a welcome; for a stamp reminder the points and the stamps left; for a review,
        /// V and the day of their last sale.</summary>
        public static string Occasion(string kind, CrmFacts f, DateTime today, int wait)
        {
            switch (kind)
            {
                case WinBack:
                    // The key holds the day of the last sale, so a lapsed customer is owed one
                    // win-back per lapse, and a new sale starts a new occasion.
                    return f.Count > 0 && (today - f.Last).TotalDays >= Math.Max(1, wait)
                        ? "L" + f.Last.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "";
                case Birthday:
                    if (f.Birthday.Length != 5) { return ""; }
                    // The send goes out wait days before the birthday. The key uses the year of
                    // the birthday itself, so a send in late December for an early-January
                    // birthday is keyed to the next year.
                    var climax = today.AddDays(Math.Max(0, wait));
                    if (f.Birthday != climax.ToString("MM-dd", CultureInfo.InvariantCulture)) { return ""; }
                    return "Y" + climax.Year.ToString(CultureInfo.InvariantCulture);
                case Welcome:
                    // A 7-day grace period lets a run that was missed on the exact day still
                    // welcome the customer. The key is a constant, so the welcome goes once per
                    // customer.
                    return f.Count > 0 && (today - f.First).TotalDays >= wait && (today - f.First).TotalDays <= wait + 7
                        ? "W" : "";
                case StampNear:
                    // The key includes the points, which change with each sale, so a customer
                    // still at the same stamps-left count is not reminded twice.
                    return f.StampsLeft > 0 && f.StampsLeft <= Math.Max(1, wait)
                        ? "S" + f.Points.ToString(CultureInfo.InvariantCulture)
                            + "-" + f.StampsLeft.ToString(CultureInfo.InvariantCulture)
                        : "";
                case Review:
                    if (f.Count == 0) { return ""; }
                    var day = today.AddDays(-Math.Max(0, wait));
                    // The match is exact, so a review request depends on a run on that very day.
                    // Last must have no time-of-day part for this to match.
                    return f.Last == day ? "V" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "";
                default: return "";
            }
        }
    }
}
