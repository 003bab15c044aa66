using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // One filed document with its expiry already classified.
    public sealed class HrExpiryRow
    {
        public HrDocument Doc;
        // days until expiry; negative once overdue
        public int DaysLeft;
        // the configured window it falls into (days before expiry, e.g. 30 / 14 /
        // 7), 0 for one already expired, -1 for none
        public int Window;

        /// <summary>
        /// An expiry of today gives 0 days left, which is not yet expired.
        /// </summary>
        public bool Expired { get { return DaysLeft < 0; } }
        public string OwnerName = "";
    }

    // A reminder: the date it falls on, what it is, kind/ref for dedupe, and —
    // for a person's date — the staff id it belongs to.
    public sealed class HrReminder
    {
        public const string DocExpiry = "doc";
        public const string Birthday = "birthday";
        public const string Anniversary = "anniversary";
        public const string Probation = "probation";
        public const string LeaveWaiting = "leave";
        public const string Retention = "retention";

        public DateTime Date;
        public int DaysLeft;      // negative once overdue
        public int Window;        // 0 = overdue / today, else the configured window
        public int Years;         // a birthday's age / an anniversary's years in the post
        public bool Shop;
        public string Kind = DocExpiry;
        public string Ref = "";   // kind + subject, for dedupe
        public string Who = "";
        public string What = "";
        public string StaffId = "";
    }

    // The expiry board and the due reminders. Pure on purpose.
    public static class HrExpiry
    {
        // The window a document falls into: the smallest configured threshold at or
        // above its days left (so 12 days left lands in 14, and an overdue document
        // is 0). Falling in no window —
        // further off than the largest — returns -1; a shop that sets no window
        // never matches one.
        public static int WindowOf(int daysLeft, IList<int> windows)
        {
            // Overdue always lands in window 0, even when no windows are configured.
            if (daysLeft < 0) return 0;
            int best = -1;
            foreach (int w in windows)
                if (daysLeft <= w && (best < 0 || w < best)) best = w;
            return best;
        }

        // every dated live document, with its days left against today and its
        // window. all = false: only documents within the largest window (and any
        // overdue); true: every dated live document. Sorted by days left, then id.
        public static List<HrExpiryRow> Board(IEnumerable<HrDocument> docs, Func<string, string> ownerName,
            DateTime today, IList<int> windows, bool all)
        {
            int reach = 0;
            // The reach is the largest window; with no windows it is 0, so only today's and
            // overdue documents show.
            foreach (int w in windows) reach = Math.Max(reach, w);
            List<HrExpiryRow> rows = new List<HrExpiryRow>();
            if (docs != null)
                foreach (HrDocument d in docs)
                {
                    if (d == null || d.Archived) continue;
                    DateTime e = d.ExpiresDay;
                    if (e == DateTime.MinValue) continue;
                    // Days are counted between calendar dates, so the time of day never shifts the
                    // count.
                    int left = (int)(e.Date - today.Date).TotalDays;
                    int window = WindowOf(left, windows);
                    if (!all && left > reach) continue; // still distant: not yet on the board
                    rows.Add(new HrExpiryRow { Doc = d, DaysLeft = left, Window = window,
                        OwnerName = ownerName == null ? "" : (ownerName(d.Owner) ?? "") });
                }
            rows.Sort(delegate(HrExpiryRow a, HrExpiryRow b) {
                int c = a.DaysLeft.CompareTo(b.DaysLeft);
                // The id tie-break gives a fixed order when several documents share the same days
                // left.
                return c != 0 ? c : string.CompareOrdinal(a.Doc.Id, b.Doc.Id);
            });
            return rows;
        }

        // the stable reference of one document's reminder, per configured window: it
        // carries the expiry day, so a document re-filed under the same id comes up
        // as a new reminder rather than being swallowed by an old dedup record.
        public static string DocRef(HrDocument d, int window)
        {
            // The window is part of the key, so each threshold crossed raises its own reminder
            // once.
            return "hr-doc:" + d.Id + ":" + d.Expires + ":" + window.ToString(CultureInfo.InvariantCulture);
        }

        // What is due now: leavers past retention, dated documents reaching a
        // configured window, then birthdays, anniversaries and probation ends
        // (staff file when one exists, the member's own start date otherwise).
        public static List<HrReminder> Due(IEnumerable<HrDocument> docs, IEnumerable<StaffMember> people,
            IEnumerable<HrEmployee> files, HrSettings s, DateTime today, Func<string, string> ownerName)
        {
            return Due(docs, people, files, null, s, today, ownerName);
        }

        // the same set plus pending leave requests left waiting beyond the
        // configured days; leave = null counts no leave.
        public static List<HrReminder> Due(IEnumerable<HrDocument> docs, IEnumerable<StaffMember> people,
            IEnumerable<HrEmployee> files, IEnumerable<LeaveRequest> leave, HrSettings s, DateTime today,
            Func<string, string> ownerName)
        {
            List<HrReminder> outList = new List<HrReminder>();
            // A waiting threshold of 0 or less turns leave reminders off.
            if (leave != null && s.RemLeaveDays > 0)
                foreach (LeaveRequest lr in leave)
                {
                    if (lr.Status != LeaveRequest.Pending) continue;
                    // the day the request was filed
                    DateTime seen = lr.At.Length >= 10 ? HrKeys.ParseDay(lr.At.Substring(0, 10))
                                                       : DateTime.MinValue;
                    if (seen == DateTime.MinValue) continue;
                    // With a 3-day threshold, a request filed on the 1st first shows on the 4th.
                    if ((today - seen).TotalDays < s.RemLeaveDays) continue;
                    outList.Add(new HrReminder { Kind = HrReminder.LeaveWaiting,
                        Ref = "hr-leave:" + lr.Id, Who = lr.Name, What = lr.Type, StaffId = lr.Staff,
                        Date = lr.FromDay, DaysLeft = (int)(today - seen).TotalDays });
                }
            // leaver retention: once the period is done the record is due for
            // erasure and says so, until erased.
            if (files != null && people != null)
                foreach (HrEmployee f in files)
                {
                    if (!f.HasLeft || f.IsErased || f.LeftDay == DateTime.MinValue) continue;
                    // This mirrors HrErase.DueDay, so a reminder shows exactly when erasure stops
                    // being refused for retention.
                    DateTime due = f.LeftDay.AddDays(s.RetainDaysEffective);
                    if (due > today) continue;
                    StaffMember m = StaffMember.Find(people, f.StaffId);
                    // A leaver whose member record is gone raises no retention reminder.
                    if (m == null) continue;
                    outList.Add(new HrReminder { Kind = HrReminder.Retention,
                        Ref = "hr-ret:" + f.StaffId + ":" + f.LeftOn, Who = m.Name,
                        StaffId = f.StaffId, Date = due, DaysLeft = (int)(today - due).TotalDays });
                }
            foreach (HrExpiryRow r in Board(docs, ownerName, today, s.RemWindows, false))
            {
                // Overdue documents have window 0 and so always remind.
                if (r.Window < 0) continue; // not in a window — the board may still list it
                outList.Add(new HrReminder { Kind = HrReminder.DocExpiry, Ref = DocRef(r.Doc, r.Window),
                    Who = r.OwnerName, What = r.Doc.Type == "custom" ? r.Doc.Name : r.Doc.Type,
                    Date = r.Doc.ExpiresDay, DaysLeft = r.DaysLeft, Window = r.Window,
                    Shop = r.Doc.IsShop, StaffId = r.Doc.IsShop ? "" : r.Doc.Owner });
            }
            // With date reminders off, people are still used for retention above.
            if (!s.RemDates || people == null) return outList;

            foreach (StaffMember m in people)
            {
                if (!m.Active) continue;
                HrEmployee f = HrEmployee.Find(files, m.Id);
                // Inactive members and leavers get no birthday, anniversary or probation reminder.
                if (f != null && f.HasLeft) continue; // a leaver's dates are history
                DateTime bd = f == null ? DateTime.MinValue : HrKeys.ParseDay(f.Dob);
                if (bd != DateTime.MinValue && SameDay(bd, today))
                    outList.Add(new HrReminder { Kind = HrReminder.Birthday,
                        Ref = "hr-bd:" + m.Id + ":" + today.Year.ToString(CultureInfo.InvariantCulture),
                        Who = m.Name, StaffId = m.Id, Date = today, Years = today.Year - bd.Year });
                DateTime join = f == null ? HrKeys.ParseDay(m.Start) : f.JoinedDay(m);
                // The join year itself is skipped, so an anniversary needs at least one full year.
                if (join != DateTime.MinValue && join.Year < today.Year && SameDay(join, today))
                    outList.Add(new HrReminder { Kind = HrReminder.Anniversary,
                        Ref = "hr-ann:" + m.Id + ":" + today.Year.ToString(CultureInfo.InvariantCulture),
                        Who = m.Name, StaffId = m.Id, Date = today, Years = today.Year - join.Year });
                DateTime pe = f == null ? DateTime.MinValue : HrKeys.ParseDay(f.ProbationEnd);
                // Probation reminders run from 7 days before the end through the end day itself; a
                // past end day raises none.
                if (pe != DateTime.MinValue && pe >= today && (pe - today).TotalDays <= 7)
                    outList.Add(new HrReminder { Kind = HrReminder.Probation,
                        Ref = "hr-prob:" + m.Id + ":" + f.ProbationEnd, Who = m.Name, StaffId = m.Id,
                        Date = pe, DaysLeft = (int)(pe - today).TotalDays });
            }
            return outList;
        }

        // a date falls on today by month and day — a 29 February date falls on
        // 28 February in a non-leap year
        private static bool SameDay(DateTime d, DateTime today)
        {
            // A 29 February date falls on 28 February in a non-leap year, so it is never missed.
            if (d.Month == 2 && d.Day == 29 && !DateTime.IsLeapYear(today.Year))
                return today.Month == 2 && today.Day == 28;
            return d.Month == today.Month && d.Day == today.Day;
        }
    }

    public sealed class LeaveRequest
    {
        public const string Pending = "pending";
        public const string Approved = "approved";
        public const string Rejected = "rejected";
        public const string Cancelled = "cancelled";

        public string Id = "";
        public string Staff = "";
        public string Name = "";
        public string Type = "annual";
        public string From = "";
        public string To = "";
        public string Reason = "";
        public string Status = Pending;
        public string By = "";
        public string At = "";
        public string DecidedBy = "";
        public string DecidedAt = "";
        public string Note = "";

        // half a working day
        public bool Half;
        // working days as booked
        public decimal Days;

        public DateTime FromDay { get { return HrKeys.ParseDay(From); } }
        public DateTime ToDay { get { return HrKeys.ParseDay(To); } }
        public bool Live { get { return Status == Pending || Status == Approved; } }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("name", Name)
                .Set("type", Type).Set("from", From).Set("to", To).Set("days", Days).Set("status", Status);
            if (Half) o.Set("half", true);
            if (Reason.Length > 0) o.Set("reason", Reason);
            if (By.Length > 0) o.Set("by", By);
            if (At.Length > 0) o.Set("at", At);
            if (DecidedBy.Length > 0) o.Set("decided_by", DecidedBy).Set("decided_at", DecidedAt);
            if (Note.Length > 0) o.Set("note", Note);
            return o;
        }

        public static LeaveRequest FromJson(object o)
        {
            if (o == null) return null;
            LeaveRequest r = new LeaveRequest();
            r.Id = HrKeys.Cut(JsonText.Str(o, "id"), 40);
            r.Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40);
            r.Name = HrKeys.Cut(JsonText.Str(o, "name"), 60);
            r.Type = HrKeys.Cut(JsonText.Str(o, "type"), 30);
            r.From = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "from")));
            r.To = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "to")));
            r.Half = JsonText.Bool(o, "half");
            r.Days = JsonText.Dec(o, "days");
            r.Reason = HrKeys.Cut(JsonText.Str(o, "reason"), 300);
            string st = JsonText.Str(o, "status");
            // Any unknown or missing status is read as pending.
            r.Status = st == Approved || st == Rejected || st == Cancelled ? st : Pending;
            r.By = HrKeys.Cut(JsonText.Str(o, "by"), 60);
            r.At = JsonText.Str(o, "at");
            r.DecidedBy = HrKeys.Cut(JsonText.Str(o, "decided_by"), 60);
            r.DecidedAt = JsonText.Str(o, "decided_at");
            r.Note = HrKeys.Cut(JsonText.Str(o, "note"), 300);
            // A line with no staff id or no valid from and to day is dropped. A missing id gets a
            // new one.
            if (r.Staff.Length == 0 || r.From.Length == 0 || r.To.Length == 0) return null;
            if (r.Id.Length == 0) r.Id = Ids.New();
            return r;
        }

        // Latest line of an id wins.
        public static List<LeaveRequest> ParseLines(IEnumerable<string> lines)
        {
            Dictionary<string, LeaveRequest> by = new Dictionary<string, LeaveRequest>(StringComparer.Ordinal);
            List<string> order = new List<string>();
            if (lines != null)
                foreach (string raw in lines)
                {
                    string line = (raw ?? "").Trim();
                    if (line.Length == 0 || line[0] != '{') continue;
                    try
                    {
                        LeaveRequest r = FromJson(JsonText.Parse(line));
                        if (r == null) continue;
                        // A record keeps the position where its id first appeared, but holds the
                        // content of its last line.
                        if (!by.ContainsKey(r.Id)) order.Add(r.Id);
                        by[r.Id] = r;
                    }
                    catch (FormatException) { }
                }
            List<LeaveRequest> list = new List<LeaveRequest>();
            foreach (string id in order) list.Add(by[id]);
            return list;
        }
    }

    public sealed class LeaveBalance
    {
        public int Year;
        public string Type = "";
        public decimal Entitled;   // entitlement for the year
        public decimal Accrued;    // earned to the reference day
        public decimal Carried;    // carried from the previous year
        public bool Unlimited;
        public decimal Taken;
        public decimal Pending;
        /// <summary>
        /// Left counts against what has been accrued so far; LeftYear counts against the whole
        /// year's entitlement. Both subtract pending days as if they were already taken.
        /// </summary>
        public decimal Left { get { return Accrued + Carried - Taken - Pending; } }
        public decimal LeftYear { get { return Entitled + Carried - Taken - Pending; } }
    }
}
