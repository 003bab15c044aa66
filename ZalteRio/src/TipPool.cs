/*
 * Holds a tip pool and each person's share, splits the pool's amount among given people under the
 * pool's rule, and reads and writes both as JSON. ParsePoints turns a role-to-points text into the
 * map that Share uses for the points rule, and Check validates the period and the amount. Share
 * replaces the share list with the people passed in and writes Points and Amount into those same
 * objects. FromJson maps unknown enum values to their defaults and refuses rows without an id or
 * readable days.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One person's share of a tip pool.</summary>
    public sealed class TipShare
    {
        public string Staff = "";
        public string Name = "";
        public string Role = "";
        public int Minutes;
        public int Points;
        public long Amount;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("staff", Staff).Set("name", Name).Set("role", Role)
                .Set("minutes", Minutes).Set("points", Points).Set("amount", Amount);
        }

        public static TipShare FromJson(object o)
        {
            // A null element gives null, which TipPool.FromJson skips.
            if (o == null) return null;
            return new TipShare
            {
                Staff = JsonText.Str(o, "staff"), Name = JsonText.Str(o, "name"),
                Role = JsonText.Str(o, "role"), Minutes = JsonText.Int(o, "minutes", 0),
                Points = JsonText.Int(o, "points", 0), Amount = JsonText.Long(o, "amount")
            };
        }
    }

    /// <summary>
    /// A tip pool: an amount collected over a period, split among the people
    /// on it by one rule — equal, by minutes worked, or by role points —
    /// then approved and paid through payroll or in cash.
    /// </summary>
    public sealed class TipPool
    {
        public string Id = "";
        public string Branch = "main";
        public string From = "";             // YYYY-MM-DD
        public string To = "";
        public string Source = SourceService;   // service | manual
        public string Rule = RuleEqual;         // equal | hours | points
        public string Payout = PayrollOut;      // payroll | cash
        public string Status = Draft;           // draft | approved | paid
        public string Note = "";
        public string CreatedBy = "";
        public string CreatedAt = "";
        public string ApprovedBy = "";
        public string ApprovedAt = "";
        public string PaidAt = "";
        public string PaidRef = "";
        public readonly List<TipShare> Shares = new List<TipShare>();

        public const string SourceService = "service";
        public const string SourceManual = "manual";
        public const string RuleEqual = "equal";
        public const string RuleHours = "hours";
        public const string RulePoints = "points";
        public const string PayrollOut = "payroll";
        public const string CashOut = "cash";
        public const string Draft = "draft";
        public const string Approved = "approved";
        public const string Paid = "paid";

        /// <summary>
        /// The total to split; FromJson floors a stored negative value at 0.
        /// </summary>
        public long Amount;

        /// <summary>
        /// Check treats DateTime.MinValue as a day that did not parse.
        /// </summary>
        public DateTime FromDay { get { return HrKeys.ParseDay(From); } }
        public DateTime ToDay { get { return HrKeys.ParseDay(To); } }

        /// <summary>
        /// Can differ from Amount, for example when every weight is zero and all shares come out 0.
        /// </summary>
        public long Shared
        {
            get { long s = 0; foreach (TipShare x in Shares) s += x.Amount; return s; }
        }

        public TipShare Of(string staff)
        {
            // Returns the first share with this staff id, or null.
            foreach (TipShare s in Shares) if (s.Staff == staff) return s;
            return null;
        }

        public JsonObj ToJson()
        {
            // "shared" is written for readers of the row, but FromJson does not read it back; it
            // is recomputed from the shares.
            JsonObj o = JsonText.Obj().Set("id", Id).Set("branch", Branch).Set("from", From).Set("to", To)
                .Set("source", Source).Set("rule", Rule).Set("payout", Payout).Set("status", Status)
                .Set("note", Note).Set("created_by", CreatedBy).Set("created_at", CreatedAt)
                .Set("approved_by", ApprovedBy).Set("approved_at", ApprovedAt)
                .Set("paid_at", PaidAt).Set("paid_ref", PaidRef)
                .Set("amount", Amount).Set("shared", Shared);
            List<object> arr = new List<object>();
            foreach (TipShare s in Shares) arr.Add(s.ToJson());
            o.Set("shares", arr);
            return o;
        }

        public static TipPool FromJson(object o)
        {
            if (o == null) return null;
            string st = JsonText.Str(o, "status");
            string ru = JsonText.Str(o, "rule");
            // Each day is parsed and formatted again so the stored text is normalised. Unknown
            // source, rule, payout or status values fall back to service, equal, payroll and
            // draft.
            TipPool p = new TipPool
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Branch = HrKeys.Cut(JsonText.Str(o, "branch", "main"), 40),
                From = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "from"))),
                To = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "to"))),
                Source = JsonText.Str(o, "source") == SourceManual ? SourceManual : SourceService,
                Rule = ru == RuleHours || ru == RulePoints ? ru : RuleEqual,
                Payout = JsonText.Str(o, "payout") == CashOut ? CashOut : PayrollOut,
                Status = st == Approved || st == Paid ? st : Draft,
                Note = HrKeys.Cut(JsonText.Str(o, "note"), 200),
                CreatedBy = JsonText.Str(o, "created_by"), CreatedAt = JsonText.Str(o, "created_at"),
                ApprovedBy = JsonText.Str(o, "approved_by"), ApprovedAt = JsonText.Str(o, "approved_at"),
                PaidAt = JsonText.Str(o, "paid_at"), PaidRef = JsonText.Str(o, "paid_ref"),
                Amount = Math.Max(0, JsonText.Long(o, "amount"))
            };
            // A pool without an id, or with either day empty, is not loaded at all.
            if (p.Id.Length == 0 || p.From.Length == 0 || p.To.Length == 0) return null;
            foreach (object x in JsonText.Arr(o, "shares"))
            {
                TipShare s = TipShare.FromJson(x);
                // Shares without a staff id are dropped.
                if (s != null && s.Staff.Length > 0) p.Shares.Add(s);
            }
            return p;
        }

        /// <summary>role -> points, 0..1000 each; null when the text is not valid.</summary>
        public static Dictionary<string, int> ParsePoints(string json)
        {
            // Role names match regardless of case.
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Blank text gives a valid empty map, whereas invalid text gives null.
            if (string.IsNullOrWhiteSpace(json)) return map;
            try
            {
                Dictionary<string, object> raw = JsonText.Parse(json.Trim()) as Dictionary<string, object>;
                // JSON that is not an object is invalid.
                if (raw == null) return null;
                foreach (KeyValuePair<string, object> kv in raw)
                {
                    // A value that does not read as a number gives -1 and so fails the range
                    // check.
                    int pts = JsonText.Int(raw, kv.Key, -1);
                    // One bad entry rejects the whole map.
                    if (pts < 0 || pts > 1000) return null;
                    map[kv.Key] = pts;
                }
                return map;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>Splits <paramref name="people"/> by the pool's rule. A
        /// person with no entry in <paramref name="points"/> is not dropped
        /// — shown at 1 point, so the owner sees the gap before paying.</summary>
        public void Share(IList<TipShare> people, Dictionary<string, int> points)
        {
            Shares.Clear();
            List<long> weights = new List<long>();
            foreach (TipShare p in people)
            {
                // The default is 1 point, also for a person with no role.
                int pts = 1;
                if (points != null && p.Role.Length > 0 && points.ContainsKey(p.Role))
                    pts = points[p.Role];
                // Points are recorded on every share, whatever the rule.
                p.Points = pts;
                // Under the equal rule every person weighs 1, hours uses minutes, and points uses
                // the role's points, so a role set to 0 gets nothing.
                long w = Rule == RuleHours ? p.Minutes : Rule == RulePoints ? pts : 1;
                // Negative weights count as 0.
                weights.Add(Math.Max(0, w));
                // The passed objects themselves become the shares, so the caller's list sees the
                // new Points and Amount.
                Shares.Add(p);
            }
            // With no people, the pool is left with no shares.
            if (Shares.Count == 0) return;
            long any = 0; foreach (long w in weights) any += w;
            // When every weight is 0, TaxReport.Share is not called and every share is 0.
            long[] amounts = any > 0
                ? TaxReport.Share(Amount, weights)
                : new long[Shares.Count];
            // Amounts are matched to shares by position.
            for (int i = 0; i < Shares.Count; i++) Shares[i].Amount = amounts[i];
        }

        public string Check()
        {
            // The two days may be at most 62 days apart, which is 63 calendar days counting both
            // ends; a To before From also fails.
            if (FromDay == DateTime.MinValue || ToDay == DateTime.MinValue || ToDay < FromDay
                || (ToDay - FromDay).TotalDays > 62) return "hr_err_period";
            // A pool must hold a positive amount.
            if (Amount <= 0) return "hr_err_amount";
            return "";
        }
    }
}
