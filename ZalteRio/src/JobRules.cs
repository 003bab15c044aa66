using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // Job numbers.
    //
    //   J       -> J0001, and J12345 once past J9999
    //   J3      -> J3-0001, the series of till 3
    //   J0001/3 -> piece 3 of job J0001
    public static class JobNumbers
    {
        public static string ServerSeries { get { return "J"; } }
        public static string TillSeries(int tillNo)
        {
            return tillNo <= 0 ? "" : "J" + tillNo.ToString(CultureInfo.InvariantCulture);
        }

        public static string Format(string series, long seq)
        {
            if (seq <= 0) return "";
            // D4 pads to four digits and leaves longer numbers alone, so 12345 stays "J12345".
            string n = seq.ToString("D4", CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(series) || series == "J" ? "J" + n : series + "-" + n;
        }

        public static bool TryParse(string s, out string series, out long seq)
        {
            series = ""; seq = 0;
            s = (s ?? "").Trim().ToUpperInvariant();
            if (s.Length < 2 || s.Length > 20 || !s.StartsWith("J", StringComparison.Ordinal)) return false;
            int dash = s.IndexOf('-');
            string ser = dash < 0 ? "J" : s.Substring(0, dash);
            // Without a dash the number comes straight after "J", so "J0001" is series "J" with 1.
            string num = dash < 0 ? s.Substring("J".Length) : s.Substring(dash + 1);
            if (num.Length == 0 || num.Length > 10) return false;
            foreach (char c in num) if (c < '0' || c > '9') return false;
            if (dash >= 0)
            {
                // A dashed series needs digits after the "J": "J-5" fails and "J3-5" passes.
                if (ser.Length <= "J".Length) return false;
                for (int i = "J".Length; i < ser.Length; i++) if (ser[i] < '0' || ser[i] > '9') return false;
            }
            // NumberStyles.None rejects a sign or spaces; a value that overflows a long, or zero,
            // is not a job number.
            if (!long.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out seq) || seq <= 0)
            { seq = 0; return false; }
            series = ser;
            return true;
        }

        public static string Piece(string number, int n) { return number + "/" + n.ToString(CultureInfo.InvariantCulture); }

        public static string FromPiece(string code)
        {
            string s = (code ?? "").Trim().ToUpperInvariant(), ser;
            long seq;
            // A bare job number is tried first; the piece suffix is only stripped when that fails,
            // and Format normalises "J01" to "J0001".
            if (TryParse(s, out ser, out seq)) return Format(ser, seq);
            int sl = s.LastIndexOf('/');
            // The last slash splits the piece from the job, so "J3-0001/2" gives "J3-0001".
            return sl > 0 && TryParse(s.Substring(0, sl), out ser, out seq) ? Format(ser, seq) : "";
        }

        // The tracking token out of a scanned or typed link.
        //
        //   http://host:8080/job/<token>   -> token
        //
        // Anything without "/job/" or not shaped like a token gives "".
        public static string TokenOf(string scanned)
        {
            string s = (scanned ?? "").Trim();
            // The last "/job/" wins, and the match ignores case.
            int i = s.LastIndexOf("/job/", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            string t = s.Substring(i + "/job/".Length);
            // The query, the fragment or any further path segment is cut off before the shape
            // check.
            int e = t.IndexOfAny(new[] { '?', '#', '/' });
            if (e >= 0) t = t.Substring(0, e);
            return TokenShape(t) ? t : "";
        }

        // Tokens are minted by us (NewToken). Base64url-nopad of 24 bytes is
        // 32 chars; anything outside 20..64 url-safe characters is no token at all.
        public static bool TokenShape(string token)
        {
            if (string.IsNullOrEmpty(token) || token.Length < 20 || token.Length > 64) return false;
            foreach (char c in token)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                    return false;
            return true;
        }

        public static string NewToken()
        {
            // base64url, so it survives a URL, a QR code and being read aloud.
            byte[] b = new byte[24];
            Host.Random.GetBytes(b);
            // 24 bytes make exactly 32 base64 characters, so the trim of '=' finds none, and
            // TokenShape accepts the length.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    // One job as the board sees it: the job itself plus its collections.
    public sealed class JobState
    {
        public Job Job;
        public long Total, CollectedTotal, LeftTotal, DepositLeft;
        public decimal VatPct;
        public bool VatAdded;
        public int Pieces, PiecesLeft;
        public readonly List<JobCollection> Collections = new List<JobCollection>();
        public long[] Collected = new long[0];

        public long Left(int i)
        {
            if (i < 0 || i >= Job.Lines.Count) return 0;
            // Over-collection is never shown as a negative quantity left; the result is floored at
            // 0.
            return Math.Max(0, Job.Lines[i].Qty - (i < Collected.Length ? Collected[i] : 0));
        }

        public bool AnyCollected
        {
            get
            {
                foreach (long c in Collected) if (c > 0) return true;
                return false;
            }
        }

        public bool AllCollected
        {
            get
            {
                // A job with no lines is never fully collected.
                if (Job.Lines.Count == 0) return false;
                for (int i = 0; i < Job.Lines.Count; i++) if (Left(i) > 0) return false;
                return true;
            }
        }

        public bool Partly { get { return AnyCollected && !AllCollected; } }

        /// <summary>
        /// Only what is owed beyond the deposit still held; a deposit above the amount left gives
        /// 0.
        /// </summary>
        public long Balance { get { return Math.Max(0, LeftTotal - DepositLeft); } }

        // Collections are taken once each (by key, else by receipt); voided ones are
        // listed but count for nothing. A negative depositLeft means "work it out".
        public static JobState Of(Job j, IEnumerable<JobCollection> collections, long depositLeft, decimal vatPct, bool vatAdded)
        {
            var st = new JobState { Job = j, VatPct = vatPct, VatAdded = vatAdded };
            st.Collected = new long[j.Lines.Count];
            long depositUsed = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (collections != null)
                foreach (var c in collections)
                {
                    // Duplicates are dropped on the key, or on the receipt when there is no key;
                    // the first one seen is the one kept.
                    if (c == null || !seen.Add(c.Key.Length > 0 ? c.Key : c.Receipt)) continue;
                    st.Collections.Add(c);
                    // Voided collections stay in the list for display but add nothing to the
                    // totals or the collected counts.
                    if (c.Void) continue;
                    st.CollectedTotal += c.Total;
                    depositUsed += c.Deposit;
                    foreach (var kv in c.Lines)
                        if (kv.Key >= 0 && kv.Key < st.Collected.Length) st.Collected[kv.Key] += kv.Value;
                }
            st.Collections.Sort((x, y) => x.Moment.CompareTo(y.Moment));
            var all = new Dictionary<int, long>();
            var rest = new Dictionary<int, long>();
            for (int i = 0; i < j.Lines.Count; i++)
            {
                all[i] = j.Lines[i].Qty;
                long left = st.Left(i);
                if (left > 0) rest[i] = left;
                st.Pieces += j.Lines[i].PieceCount;
                // The quantity is in thousandths, so each started 1000 counts as one piece: 1500
                // left gives 2 pieces.
                if (left > 0 && j.Lines[i].PieceCount > 0) st.PiecesLeft += (int)Math.Ceiling((decimal)left / 1000);
            }
            st.Total = JobMath.TotalOf(j, all, vatPct, vatAdded);
            // With nothing left the total is 0, and no sale is built for an empty set.
            st.LeftTotal = rest.Count == 0 ? 0 : JobMath.TotalOf(j, rest, vatPct, vatAdded);
            // With no depositLeft given, it is the deposit less what collections used, floored at
            // 0: a deposit of 500 with 300 used leaves 200.
            st.DepositLeft = depositLeft >= 0 ? depositLeft : Math.Max(0, j.Deposit - depositUsed);
            // A cancelled job keeps no worked-out deposit; only an explicit depositLeft survives
            // the cancel.
            if (j.Status == "cancelled") st.DepositLeft = depositLeft >= 0 ? depositLeft : 0;
            return st;
        }
    }

    // Repairs take a word the shop agreed on with the client: the system asks
    // before work begins.
    public static class JobRules
    {
        // Refusal codes, returned for the UI to name.
        public const string ErrOff = "job_off";
        public const string ErrCustomer = "job_err_customer";
        public const string ErrPhone = "job_err_phone";
        public const string ErrLines = "job_err_lines";
        public const string ErrQty = "job_err_qty";
        public const string ErrPrice = "job_err_price";
        public const string ErrDeposit = "job_err_deposit";
        public const string ErrDue = "job_err_due";
        public const string ErrClosed = "job_err_closed";
        public const string ErrStep = "job_err_step";
        public const string ErrSame = "job_err_same";
        public const string ErrUseSale = "job_err_use_sale";
        public const string ErrUseCancel = "job_err_use_cancel";
        public const string ErrNeedsApproval = "job_err_needs_approval";
        public const string ErrDeclined = "job_err_declined";
        public const string ErrNoEstimate = "job_err_no_estimate";
        public const string ErrNothing = "job_err_nothing";
        public const string ErrTooMany = "job_err_too_many";
        public const string ErrPartRepair = "job_err_part_repair";
        public const string ErrNotFound = "job_err_not_found";
        public const string ErrEmail = "job_err_email";
        public const string ErrPaid = "job_err_paid";
        public const string ErrMeasure = "job_err_measure";

        // Is a new job acceptable? Money must be a whole, non-negative amount in
        // the fixed unit, and the things being fixed need saying.
        public static string Check(Job j, JobSettings s)
        {
            if (j == null) return ErrLines;
            if (Fmt.IsBlank(j.Customer) && Fmt.IsBlank(j.Name)) return ErrCustomer;
            if (PhoneRules.Digits(j.Phone).Length < 6) return ErrPhone;
            // Repair and tailoring jobs may be taken in with no lines yet; any other template
            // needs at least one.
            bool want = j.Template == "repair" || j.Template == "tailoring";
            if (j.Lines.Count == 0 && !want) return ErrLines;
            if (j.Lines.Count > 80) return ErrTooMany;
            foreach (var l in j.Lines)
            {
                if (Fmt.IsBlank(l.Pid)) return ErrLines;
                // Quantities are in thousandths, so this allows up to 999 units.
                if (l.Qty <= 0 || l.Qty > 999000) return ErrQty;
                if (l.Price < 0 || l.Price > 100000000000L) return ErrPrice;
            }
            // A due text that did not parse, leaving DueTime at MinValue, is refused.
            if (j.Due.Length > 0 && j.DueTime == DateTime.MinValue) return ErrDue;
            if (j.Deposit < 0) return ErrDeposit;
            // An email at receipt should not be an address that for sure cannot be right.
            if (j.Email.Length > 0 && !EmailOk(j.Email)) return ErrEmail;
            return "";
        }

        // The deposit must fit under the larger of the total and the estimate.
        // A deposit with no price on it at all is let through.
        public static string CheckDeposit(Job j, long total)
        {
            if (j.Deposit < 0) return ErrDeposit;
            long amount = Math.Max(total, j.Estimate);
            // When the total and the estimate are both zero there is nothing to compare, and any
            // deposit is allowed.
            return j.Deposit > 0 && amount > 0 && j.Deposit > amount ? ErrDeposit : "";
        }
        public static bool EmailOk(string e)
        {
            e = (e ?? "").Trim();
            int at = e.IndexOf('@');
            // There must be exactly one '@', not first, with a '.' in the domain that is neither
            // right after the '@' nor last, and no spaces.
            return e.Length <= 120 && at > 0 && at == e.LastIndexOf('@')
                   && e.IndexOf('.', at) > at + 1 && !e.EndsWith(".", StringComparison.Ordinal) && e.IndexOf(' ') < 0;
        }

        // May this job move one step forward? Collected only through a sale, so
        // the money and the status can never part ways.
        public static string CanMove(JobState st, string to, JobSettings s)
        {
            var j = st.Job;
            if (j.Closed) return ErrClosed;
            // The order of checks sets which code the UI gets: a closed job reports ErrClosed even
            // for a move to collected or cancelled.
            if (to == "collected") return ErrUseSale;
            if (to == "cancelled") return ErrUseCancel;
            // "received" is always a valid target, even when the flow does not list it.
            if (!s.Flow.Contains(to) && to != "received") return ErrStep;
            if (to == j.Status) return ErrSame;
            if (j.Template == "repair" && (to == "parts" || to == "progress" || to == "ready"))
            {
                if (j.Approval == "pending") return ErrNeedsApproval;
                // A declined repair may still go to ready, so the item can be handed back without
                // the work.
                if (j.Approval == "no" && to != "ready") return ErrDeclined;
            }
            return "";
        }

        public static void Move(Job j, string to, DateTimeOffset at, string by, string rack, string note)
        {
            j.Status = to;
            j.StatusAt = Stamps.Iso(at);
            // The rack is only set on the move to ready; a null rack leaves the earlier one in
            // place.
            if (to == "ready" && rack != null) j.Rack = Job.Cut(rack, 40);
            j.History.Add(new JobEvent { Status = to, At = j.StatusAt, By = by ?? "", Note = Job.Cut(note, 200) });
            // Every change bumps Rev, including those that do not move the status.
            j.Rev++;
        }

        public static string Estimate(Job j, long amount, DateTimeOffset at, string by, JobSettings s)
        {
            if (j.Closed) return ErrClosed;
            if (amount <= 0) return ErrNoEstimate;
            j.Estimate = amount;
            // A new estimate wipes any earlier answer; the client has to approve again.
            j.Approval = "pending"; j.ApprovalAt = ""; j.ApprovalBy = ""; j.ApprovalNote = "";
            // Without an approval step in the flow, only the estimate and Rev change and the
            // status stays put.
            if (j.Status != "approval" && s.Flow.Contains("approval")) Move(j, "approval", at, by, null, "");
            else j.Rev++;
            return "";
        }

        public static string Approve(Job j, bool yes, DateTimeOffset at, string by, string note, JobSettings s)
        {
            if (j.Closed) return ErrClosed;
            if (j.Estimate <= 0) return ErrNoEstimate;
            j.Approval = yes ? "yes" : "no";
            j.ApprovalAt = Stamps.Iso(at);
            j.ApprovalBy = by ?? "";
            j.ApprovalNote = Job.Cut(note, 200);
            // The client's answer is the shop's green light.
            if (yes && j.Status == "approval") Move(j, "progress", at, by, null, "");
            else j.Rev++;
            return "";
        }

        // Which lines leave on this sale. None chosen = the rest of the order, which is
        // what a till expects. A repair cannot leave in parts.
        public static JobCollectPlan Plan(JobState st, IDictionary<int, long> picks)
        {
            var plan = new JobCollectPlan();
            var j = st.Job;
            if (j.Status == "cancelled") { plan.Error = ErrClosed; return plan; }
            if (picks == null || picks.Count == 0)
            {
                for (int i = 0; i < j.Lines.Count; i++)
                {
                    long left = st.Left(i);
                    if (left > 0) plan.Picks[i] = left;
                }
            }
            else foreach (var kv in picks)
            {
                // Picks of zero or less are skipped before the range check, so a bad index with
                // zero quantity passes.
                if (kv.Value <= 0) continue;
                if (kv.Key < 0 || kv.Key >= j.Lines.Count) { plan.Error = ErrLines; return plan; }
                if (kv.Value > st.Left(kv.Key)) { plan.Error = ErrQty; return plan; }
                plan.Picks[kv.Key] = kv.Value;
            }
            if (plan.Picks.Count == 0) { plan.Error = ErrNothing; return plan; }
            plan.All = true;
            for (int i = 0; i < j.Lines.Count; i++)
            { long p; plan.Picks.TryGetValue(i, out p); if (st.Left(i) - p > 0) { plan.All = false; break; } }
            if (!plan.All && j.Template == "repair") { plan.Error = ErrPartRepair; return plan; }
            plan.Sale = JobMath.SaleOf(j, plan.Picks, st.VatPct, st.VatAdded);
            plan.Total = Money.ToMinor(plan.Sale.Total);
            // The deposit covers at most this sale's total, so Pay is never negative: a deposit of
            // 800 on a total of 500 uses 500 and pays 0.
            plan.DepositUse = Math.Min(st.DepositLeft, plan.Total);
            plan.Pay = plan.Total - plan.DepositUse;
            return plan;
        }

        // The job moves to collected only when every line is out; a part pickup
        // leaves it open.
        public static void AfterCollect(Job j, JobState st, DateTimeOffset at, string by)
        {
            // Only a full collection closes the job, and a job already collected gets no second
            // history entry.
            if (st.AllCollected && j.Status != "collected") Move(j, "collected", at, by, null, "");
        }

        public static void Cancel(Job j, DateTimeOffset at, string by, string why)
        {
            j.CancelAt = Stamps.Iso(at); j.CancelBy = by ?? ""; j.CancelWhy = Job.Cut(why, 200);
            Move(j, "cancelled", at, by, null, why);
        }

        // Due date arithmetic, all in local wall-clock time (DueTime), never UTC.
        public static bool Overdue(Job j, DateTime nowLocal)
        {
            // Ready is not overdue: the missed moment then is collection.
            if (j.Closed || j.Status == "ready") return false;
            DateTime d = j.DueTime;
            return d != DateTime.MinValue && d < nowLocal;
        }
        public static bool DueOn(Job j, DateTime day)
        {
            DateTime d = j.DueTime;
            return !j.Closed && d != DateTime.MinValue && d.Date == day.Date;
        }

        // Ready for how many whole days. -1 when this is not an open Ready job or
        // it carries no ready mark.
        public static int WaitingDays(JobState st, DateTimeOffset now)
        {
            var j = st.Job;
            if (j.Closed || j.Status != "ready") return -1;
            DateTimeOffset r = j.ReadyAt;
            // A clock behind the ready mark gives 0 days, not a negative number.
            return r == DateTimeOffset.MinValue ? -1 : Math.Max(0, (int)Math.Floor((now - r).TotalDays));
        }
        // 30 -> 30, 59 -> 30, 60 -> 60, 120 -> 90: no job appears in two columns
        // of the report.
        public static int Bucket(int days)
        {
            return days >= 90 ? 90 : days >= 60 ? 60 : days >= 30 ? 30 : 0;
        }

        // 6 pm, the given number of days from today; if that is already past, two
        // hours from now.
        public static DateTime DefaultDue(DateTime nowLocal, int days)
        {
            // A negative day count is treated as today.
            DateTime d = nowLocal.Date.AddDays(Math.Max(0, days)).AddHours(18);
            // At 7 pm with days 0, 6 pm has passed, so the due time becomes 9 pm.
            return d < nowLocal ? nowLocal.AddHours(2) : d;
        }

        public static string DueText(DateTime d)
        {
            return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
        }
    }

    public sealed class JobCollectPlan
    {
        public readonly Dictionary<int, long> Picks = new Dictionary<int, long>();
        public long Total, DepositUse, Pay;
        public bool All;
        public Sale Sale;
        public string Error = "";
    }

    // Money on a job. A line is a slice of a work order — quantity times the
    // price agreed — so there is no per-line rounding anywhere: the total is
    // made once, as a sale is.
    public static class JobMath
    {
        // Express rate: a percentage on top of the price, rounded to whole minor
        // units. 25% on 250 = 312.5 -> 313.
        public static long ExpressPrice(long price, int pct)
        {
            if (pct <= 0 || price <= 0) return price;
            // The surcharge is added on top of the price, so 250 at 25% gives 313, not 63.
            return price + (long)Math.Round((decimal)price * pct / 100, 0, MidpointRounding.AwayFromZero);
        }

        public static List<SaleLine> LinesOf(Job j, IDictionary<int, long> picks)
        {
            var list = new List<SaleLine>();
            // Keys are sorted so the sale lines always follow the job's line order, whatever the
            // order of the picks.
            var keys = new List<int>(picks.Keys); keys.Sort();
            foreach (int i in keys)
            {
                if (i < 0 || i >= j.Lines.Count || picks[i] <= 0) continue;
                var l = j.Lines[i];
                list.Add(new SaleLine { ProductId = l.Pid, Name = l.Name, Category = l.Cat,
                    Qty = Money.FromThousandths(picks[i]), Price = Money.FromMinor(l.Price), Cook = false });
            }
            return list;
        }

        public static Sale SaleOf(Job j, IDictionary<int, long> picks, decimal vatPct, bool vatAdded)
        {
            var s = new Sale();
            s.Lines.AddRange(LinesOf(j, picks));
            // A VAT rate outside 0..100 is left off the sale entirely.
            if (vatPct > 0 && vatPct < 100) { s.VatPercent = vatPct; s.VatAdded = vatAdded; }
            return s;
        }

        public static long TotalOf(Job j, IDictionary<int, long> picks, decimal vatPct, bool vatAdded)
        {
            if (picks == null || picks.Count == 0) return 0;
            return Money.ToMinor(SaleOf(j, picks, vatPct, vatAdded).Total);
        }

        public static long TotalOf(Job j, decimal vatPct, bool vatAdded)
        {
            var picks = new Dictionary<int, long>();
            for (int i = 0; i < j.Lines.Count; i++) picks[i] = j.Lines[i].Qty;
            return TotalOf(j, picks, vatPct, vatAdded);
        }
    }

    public sealed class JobReport
    {
        public sealed class StaffRow { public string Id = "", Name = ""; public int Received, Collected; public long Value; }

        public int Received, Ready, Collected, Cancelled, Open, Overdue, Waiting;
        public long ReceivedValue, CollectedValue, DepositsHeld;
        public double TurnaroundHours;
        public int TurnaroundCount;
        public readonly Dictionary<int, int> Uncollected = new Dictionary<int, int> { { 30, 0 }, { 60, 0 }, { 90, 0 } };
        public readonly Dictionary<int, long> UncollectedValue = new Dictionary<int, long> { { 30, 0 }, { 60, 0 }, { 90, 0 } };
        public readonly Dictionary<string, int> ByStatus = new Dictionary<string, int>();
        public readonly List<StaffRow> ByStaff = new List<StaffRow>();

        StaffRow Staff(Job j)
        {
            string id = j.Staff ?? "";
            foreach (var row in ByStaff) if (row.Id == id) return row;
            var added = new StaffRow { Id = id, Name = j.StaffName ?? "" };
            ByStaff.Add(added);
            return added;
        }

        // A job event counts for the period its moment falls in; a job counts as Ready
        // if it reached that step in the period, and its turnaround runs from receipt
        // to its first ready entry. Open, overdue and waiting are as of now.
        public static JobReport Of(IEnumerable<JobState> states, DateTime from, DateTime to, DateTimeOffset now)
        {
            var r = new JobReport();
            var a = from.Date; var b = to.Date.AddDays(1);
            // Moments are compared by their own wall-clock time, and the end day is included
            // because b is the day after.
            Func<DateTimeOffset, bool> inRange = m => m != DateTimeOffset.MinValue && m.DateTime >= a && m.DateTime < b;
            foreach (var st in states)
            {
                var j = st.Job;
                if (inRange(j.Moment)) { r.Received++; r.ReceivedValue += st.Total; r.Staff(j).Received++; }
                DateTimeOffset readyAt = DateTimeOffset.MinValue; bool becameReady = false;
                // Turnaround uses the first ready entry, but the job counts as Ready when any
                // ready entry falls in the period.
                foreach (var ev in j.History) if (ev.Status == "ready") { if (readyAt == DateTimeOffset.MinValue) readyAt = ev.Moment; if (inRange(ev.Moment)) becameReady = true; }
                if (becameReady)
                {
                    r.Ready++;
                    if (readyAt != DateTimeOffset.MinValue && j.Moment != DateTimeOffset.MinValue)
                    { r.TurnaroundHours += Math.Max(0, (readyAt - j.Moment).TotalHours); r.TurnaroundCount++; }
                }
                bool got = false; long gotV = 0;
                // One job counts once as collected however many collections it had in the period;
                // the value adds them all up.
                foreach (var c in st.Collections) if (!c.Void && inRange(c.Moment)) { got = true; gotV += c.Total; }
                if (got)
                {
                    r.Collected++; r.CollectedValue += gotV;
                    var row = r.Staff(j); row.Collected++; row.Value += gotV;
                }
                DateTimeOffset cx;
                // Only a cancel moment that parses and falls in the period counts.
                if (j.Status == "cancelled" && Stamps.TryParseIso(j.CancelAt, out cx) && inRange(cx)) r.Cancelled++;
                if (!j.Closed)
                {
                    r.Open++; int c; r.ByStatus.TryGetValue(j.Status, out c); r.ByStatus[j.Status] = c + 1;
                    r.DepositsHeld += st.DepositLeft;
                    if (JobRules.Overdue(j, now.DateTime)) r.Overdue++;
                    int days = JobRules.WaitingDays(st, now);
                    if (days >= 0) r.Waiting++;
                    // Waiting days of -1 fall into bucket 0, so such jobs never reach the
                    // uncollected columns.
                    int bucket = JobRules.Bucket(days);
                    // The uncollected value is the balance after the deposit, not the job total.
                    if (bucket > 0) { r.Uncollected[bucket]++; r.UncollectedValue[bucket] += st.Balance; }
                }
            }
            if (r.TurnaroundCount > 0) r.TurnaroundHours /= r.TurnaroundCount;
            r.ByStaff.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase));
            return r;
        }
    }

    // What the card printer needs to know about the shop.
    public sealed class JobTicketShop
    {
        public string Name = "";
        public string Currency = "";
        public string DateFormat = "yyyy-MM-dd";
        public List<string> Header = new List<string>();
        public string TrackUrl;
        public bool Rtl;
        public CountryPack Country = CountryPacks.Home;
    }
}
