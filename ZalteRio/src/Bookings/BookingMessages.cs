/*
 * Holds the booking data types and the logic that builds customer messages and checks permissions.
 * ValidateTemplate and Text fill a shop's custom template, or a localized fallback, from named
 * placeholder values. Plan compares an appointment with its previous state and picks at most one
 * event message, then schedules reminders. Every due time passes through BookingRules.NextSend.
 * BookingKeys.Can resolves a right from an owner flag and a comma-separated grant list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalteRio.Bookings
{
    public static class BookingMessages
    {
        public static readonly string[] Kinds = { "received", "confirmed", "reminder", "rescheduled", "cancelled", "deposit", "waitlist", "missed", "thanks", "rebook", "birthday" };
        /// <summary>
        /// The order matters: Text's fallback passes the values positionally in this order.
        /// </summary>
        public static readonly string[] Fields = { "customer", "shop", "time", "services", "link", "deposit" };

        /// <summary>
        /// Rejects, with code apt_invalid, a null template, one over 4000 characters, any
        /// placeholder not in Fields, and any brace left after removing placeholders. For example
        /// "Hi {customer}" passes, "{price}" fails, and "{}" fails because the pattern needs at
        /// least one character inside. "{{customer}}" also fails, since the match captures
        /// "{customer".
        /// </summary>
        public static void ValidateTemplate(string template)
        {
            // The null and length check comes before any regex work on the template.
            BookingRules.Require(template != null && template.Length <= 4000, "apt_invalid");
            foreach (Match match in Regex.Matches(template, @"\{([^}]+)\}"))
            {
                BookingRules.Require(Fields.Contains(match.Groups[1].Value), "apt_invalid");
            }
            string rest = Regex.Replace(template, @"\{([^}]+)\}", "");
            BookingRules.Require(!rest.Contains("{") && !rest.Contains("}"), "apt_invalid");
        }

        public static string Text(BookingSettings settings, string lang, string kind, Dictionary<string, string> values)
        {
            string template;
            // Custom templates are keyed "lang:kind", e.g. "en:reminder", and are validated again
            // at send time before filling.
            if (settings.Templates.TryGetValue(lang + ":" + kind, out template))
            {
                ValidateTemplate(template);
                return Regex.Replace(template, @"\{([^}]+)\}", delegate(Match m)
                {
                    string value;
                    // A known placeholder with no supplied value becomes an empty string.
                    return values.TryGetValue(m.Groups[1].Value, out value) ? value : "";
                });
            }
            // Without a custom template, the key "apt_msg_" + kind is used with six arguments in
            // Fields order; missing values are passed as "".
            return L.For(lang).T("apt_msg_" + kind, Fields.Select(f => { string value; return values.TryGetValue(f, out value) ? value : ""; }).ToArray());
        }

        /// <summary>
        /// The returned messages are not stored here. The ids are built only from appointment id,
        /// V, kind and reminder minute, so planning the same version again yields the same ids.
        /// </summary>
        public static List<BookingMessage> Plan(Appointment a, Appointment before, BookingSettings settings, TimeZoneInfo zone, bool offer = false)
        {
            List<BookingMessage> result = new List<BookingMessage>();
            // A held appointment produces no messages unless this is a waitlist offer.
            if (a.HoldUntil.HasValue && !offer) { return result; }
            // If there is no previous state, or the previous state was held, the kind is "deposit"
            // when DepositDue exceeds DepositAmount, else "confirmed" or "received". Otherwise a
            // moved Start wins ("rescheduled"), an unchanged Status gives "", and the new Status
            // maps to a kind. Statuses such as "arrived" give "" and so no event message. Example:
            // requested to cancelled at the same Start gives "cancelled".
            string kind = before == null || before.HoldUntil.HasValue ? (a.DepositDue > a.DepositAmount ? "deposit" : a.Status == "confirmed" ? "confirmed" : "received") : a.Start != before.Start ? "rescheduled" : a.Status == before.Status ? "" : a.Status == "confirmed" ? "confirmed" : a.Status == "cancelled" ? "cancelled" : a.Status == "no_show" ? "missed" : a.Status == "done" ? "thanks" : "";
            if (offer) { kind = "waitlist"; }
            // The event message is due now, before NextSend adjustment in Add.
            if (kind.Length > 0) { Add(kind, ShopClock.UtcNow, ""); }
            if (!offer && settings.Reminders && (a.Status == "requested" || a.Status == "confirmed"))
            {
                // Distinct stops duplicate minutes from producing clashing ids. With the defaults
                // 1440 and 120 and a start at 10:00 tomorrow, reminders fall at 10:00 today and
                // 08:00 tomorrow. Each is kept only if it is still in the future and NextSend does
                // not push it to or past the start.
                foreach (int minute in settings.ReminderMinutes.Distinct())
                {
                    DateTimeOffset due = a.Start.AddMinutes(-minute);
                    if (due > ShopClock.UtcNow && BookingRules.NextSend(due, settings, zone) < a.Start) { Add("reminder", due, ":" + minute.ToString()); }
                }
            }
            return result;
            // Captures result, a, settings and zone. The id looks like "A1:3:reminder:120", and
            // Due is recomputed through NextSend, so the stored time is the adjusted one.
            void Add(string k, DateTimeOffset due, string suffix)
            {
                result.Add(new BookingMessage { Id = a.Id + ":" + a.V.ToString(CultureInfo.InvariantCulture) + ":" + k + suffix, Appointment = a.Id, AppointmentVersion = a.V, Branch = a.Branch, Kind = k, Due = BookingRules.NextSend(due, settings, zone), Phone = a.Customer.Phone, Email = a.Customer.Email, Language = a.Customer.Lang, Customer = a.Cid });
            }
        }
    }

    public static class BookingKeys
    {
        public const string Switch = "feat_bookings", Plan = "bookings", View = "bookings_view", Manage = "bookings_manage", Setup = "bookings_setup", Reports = "bookings_reports", Own = "bookings_own";
        /// <summary>
        /// Switch and Plan are not in this list.
        /// </summary>
        public static readonly string[] Rights = { View, Manage, Setup, Reports, Own };
        public static readonly string[] States = { "requested", "confirmed", "arrived", "in_service", "done", "no_show", "cancelled" };

        /// <summary>
        /// An empty or null user is always refused and an owner always allowed. Otherwise the first
        /// trimmed grant equal to "+right" or "-right" decides, and no match means false. For
        /// example "-bookings_view, +bookings_view" refuses bookings_view.
        /// </summary>
        public static bool Can(string user, bool owner, string grants, string right)
        {
            if (String.IsNullOrEmpty(user)) { return false; }
            if (owner) { return true; }
            foreach (string item in (grants ?? "").Split(','))
            {
                if (item.Trim() == "+" + right) { return true; }
                if (item.Trim() == "-" + right) { return false; }
            }
            return false;
        }
    }

    /// <summary>
    /// V is copied into each planned message's id and AppointmentVersion.
    /// </summary>
    public class BookingEntity { public long V { get; set; } public string Id { get; set; } = ""; }

    public sealed class BookingSettings
    {
        public bool Online { get; set; }
        public int Slot { get; set; } = 15;
        public int MinNotice { get; set; } = 60;
        public int MaxDays { get; set; } = 90;
        public int CancelHours { get; set; } = 24;
        public int DailyPhoneCap { get; set; } = 3;
        public bool AutoConfirm { get; set; } = true;
        public bool BookPage { get; set; } = true;
        public bool ReservePage { get; set; }
        public bool ClassesPage { get; set; }
        public int TableHoldMinutes { get; set; } = 15;
        public Dictionary<int, int> TableTurnMinutes { get; set; } = new Dictionary<int, int>();
        public bool FeesEnabled { get; set; }
        public long NoShowFee { get; set; }
        /// <summary>
        /// These defaults are 1260 and 540, the same fallbacks Settings uses.
        /// </summary>
        public int QuietFrom { get; set; } = 21 * 60;
        public int QuietTo { get; set; } = 9 * 60;
        /// <summary>
        /// Off by default; Plan schedules reminders only when this is true.
        /// </summary>
        public bool Reminders { get; set; }
        public string BusinessType { get; set; } = "other";
        public string Intro { get; set; } = "";
        public string Policy { get; set; } = "";
        public string PaymentInstructions { get; set; } = "";
        public bool StaffSurnames { get; set; }
        public string Assignment { get; set; } = "any_free";
        public Dictionary<string, List<BookingHours>> Hours { get; set; } = new Dictionary<string, List<BookingHours>>();
        public Dictionary<string, List<BookingHours>> Exceptions { get; set; } = new Dictionary<string, List<BookingHours>>();
        public List<string> Holidays { get; set; } = new List<string>();
        /// <summary>
        /// Minutes before Start at which Plan schedules reminders: 1440 is a day and 120 is two
        /// hours.
        /// </summary>
        public List<int> ReminderMinutes { get; set; } = new List<int> { 1440, 120 };
        /// <summary>
        /// Keys are "lang:kind", the form Text looks up.
        /// </summary>
        public Dictionary<string, string> Templates { get; set; } = new Dictionary<string, string>();
    }

    public sealed class BookingResource : BookingEntity {
        public string Name { get; set; } = "";
        public string Name2 { get; set; } = "";
        public string Kind { get; set; } = "chair";
        public string Branch { get; set; } = "main";
        public int Capacity { get; set; } = 1;
        public int Order { get; set; }
        public bool Active { get; set; } = true;
        public bool Shared { get; set; }
        public List<string> Combines { get; set; } = new List<string>();
        public string SpotId { get; set; } = "";
    }
    public sealed class BookingBlock : BookingEntity { public DateTimeOffset From { get; set; } public DateTimeOffset To { get; set; } public string Who { get; set; } = ""; public string Branch { get; set; } = "main"; public string Reason { get; set; } = ""; public bool AllDay { get; set; } }
    public sealed class BookingLine {
        public string Sid { get; set; } = "";
        public List<string> Xids { get; set; } = new List<string>();
        public string Staff { get; set; } = "";
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public List<string> Resources { get; set; } = new List<string>();
        public long Price { get; set; }
        public string Pid { get; set; } = "";
        public long Revenue { get; set; }
        public int Before { get; set; }
        public int After { get; set; }
        public List<BookingAddon> Extras { get; set; } = new List<BookingAddon>();
    }
    public sealed class Appointment : BookingEntity {
        public string Number { get; set; } = "";
        public string Branch { get; set; } = "main";
        public string Cid { get; set; } = "";
        public BookingCustomer Customer { get; set; } = new BookingCustomer();
        public List<BookingLine> Items { get; set; } = new List<BookingLine>();
        /// <summary>
        /// Recomputed on every read, 0 for no items; a sum beyond long range throws
        /// OverflowException because of checked.
        /// </summary>
        public long Total { get { long value = 0; foreach (BookingLine line in Items) { value = checked(value + line.Price); } return value; } }
        public string Day { get; set; } = "";
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public string Status { get; set; } = "confirmed";
        public string Source { get; set; } = "staff";
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset Changed { get; set; }
        public int Party { get; set; } = 1;
        public string Notes { get; set; } = "";
        public string PrivateNotes { get; set; } = "";
        public string CancelReason { get; set; } = "";
        public DateTimeOffset? ArrivedAt { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? DoneAt { get; set; }
        public DateTimeOffset? CancelledAt { get; set; }
        public string SeatingPreference { get; set; } = "";
        public string Occasion { get; set; } = "";
        public string Deposit { get; set; } = "";
        public long DepositAmount { get; set; }
        /// <summary>
        /// When this exceeds DepositAmount, Plan chooses the "deposit" message for a new
        /// appointment.
        /// </summary>
        public long DepositDue { get; set; }
        public string Sale { get; set; } = "";
        public List<string> Sales { get; set; } = new List<string>();
        /// <summary>
        /// While set, Plan sends only waitlist offers, and a previous state with it set counts as
        /// new.
        /// </summary>
        public DateTimeOffset? HoldUntil { get; set; }
        public string PendingMoney { get; set; } = "";
        public string PendingMoneyHash { get; set; } = "";
        public string Token { get; set; } = "";
        public string Series { get; set; } = "";
        public string Package { get; set; } = "";
        public Dictionary<string, string> Answers { get; set; } = new Dictionary<string, string>();
        public string CreatedBy { get; set; } = "";
        public List<BookingSlot> Slots { get; set; } = new List<BookingSlot>();
        public string ClassId { get; set; } = "";
        public int ClassCapacity { get; set; }
        public int ClassBooked { get; set; }
    }
    public sealed class BookingSlot {
        public string Partition { get; set; } = "";
        public string Key { get; set; } = "";
        public int Capacity { get; set; } = 1;
        public int Units { get; set; } = 1;
        /// <summary>
        /// Joins both parts with a bar, e.g. Partition "p" and Key "k" give "p|k".
        /// </summary>
        public string Identity { get { return Partition + "|" + Key; } }
    }
    public sealed class BookingProfile : BookingEntity { public DateTimeOffset? LastVisit { get; set; } public DateTimeOffset? FirstVisit { get; set; } public string Notes { get; set; } = ""; public int NoShows { get; set; } public int Cancels { get; set; } public bool Blocked { get; set; } public bool OptOut { get; set; } public DateTimeOffset? NextVisit { get; set; } public string PreferredStaff { get; set; } = ""; public string Birthday { get; set; } = ""; public Dictionary<string, string> Consents { get; set; } = new Dictionary<string, string>(); }
    public sealed class BookingPackage : BookingEntity { public string Pid { get; set; } = ""; public string Name { get; set; } = ""; public string Name2 { get; set; } = ""; public int Sessions { get; set; } public List<string> Services { get; set; } = new List<string>(); public long Price { get; set; } public int ValidDays { get; set; } = 365; public bool Active { get; set; } = true; }
    public sealed class BookingPurchase : BookingEntity { public string PackageId { get; set; } = ""; public string CustomerId { get; set; } = ""; public string Sale { get; set; } = ""; public string Branch { get; set; } = "main"; public int Left { get; set; } public bool Unlimited { get; set; } public DateTimeOffset Bought { get; set; } public DateTimeOffset Expires { get; set; } public string Claim { get; set; } = ""; public List<string> Uses { get; set; } = new List<string>(); public List<string> Reserved { get; set; } = new List<string>(); public DateTimeOffset? FrozenAt { get; set; } public long Paid { get; set; } public long RevenueBase { get; set; } public int TotalSessions { get; set; } public int UsedCount { get; set; } public long Recognized { get; set; } }
    public sealed class BookingAlternative { public DateTimeOffset Start { get; set; } public DateTimeOffset End { get; set; } public long Total { get; set; } }
    /// <summary>
    /// The code is also the exception message; Alternatives is null unless set.
    /// </summary>
    public sealed class BookingFault : Exception { public string Code { get; private set; } public List<BookingAlternative> Alternatives { get; set; } public string Zone { get; set; } = ""; public BookingFault(string code) : base(code) { Code = code; } }
}
