/*
 * Holds the data of a final settlement: the inputs a calculation is fed, the lines it produces and
 * the result that sums them. SettleResult and SettleLine round-trip through JSON. The total is
 * written out but rebuilt from the lines on read, and an edited line is marked by a non-empty
 * Reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // One line of a final settlement. A line whose amount was changed by hand carries the reason and who changed it.
    public sealed class SettleLine
    {
        /// <summary>
        /// These are the keys a line can carry, but FromJson accepts any non-empty key within its
        /// limit, not only these.
        /// </summary>
        public const string Salary = "salary";
        public const string Encash = "encash";
        public const string Notice = "notice";
        public const string Gratuity = "gratuity";
        public const string Loans = "loans";
        public const string Assets = "assets";
        public const string Other = "other";
        public const string Comp = "comp";
        public string Key = "other";
        public string Label = "";
        public string Detail = "";
        public long Amount;
        /// <summary>
        /// Computed keeps the calculated figure beside Amount, which is the one Total sums, so an
        /// edited line holds both.
        /// </summary>
        public long Computed;
        public string Reason = "";
        public string By = "";
        /// <summary>
        /// A line counts as edited only through Reason; changing Amount without a reason leaves
        /// Edited false.
        /// </summary>
        public bool Edited { get { return Reason.Length > 0; } }
        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("key", Key).Set("label", Label).Set("detail", Detail).Set("amount", Amount)
                .Set("computed", Computed).Set("reason", Reason).Set("by", By);
        }
        public static SettleLine FromJson(object o)
        {
            if (o == null) { return null; }
            // Each text field passes through HrKeys.Cut with its own limit: 20 for the key, 80 for
            // the label, 200 for detail and reason, and 60 for who changed it.
            SettleLine l = new SettleLine {
                Key = HrKeys.Cut(JsonText.Str(o, "key"), 20),
                Label = HrKeys.Cut(JsonText.Str(o, "label"), 80),
                Detail = HrKeys.Cut(JsonText.Str(o, "detail"), 200),
                Amount = JsonText.Long(o, "amount"),
                Computed = JsonText.Long(o, "computed"),
                Reason = HrKeys.Cut(JsonText.Str(o, "reason"), 200),
                By = HrKeys.Cut(JsonText.Str(o, "by"), 60) };
            // A line without a key is dropped, which also removes it from Total when a result is
            // read back.
            return l.Key.Length == 0 ? null : l;
        }
    }

    public sealed class SettleInput
    {
        public StaffMember Staff;
        public HrEmployee File;
        public HrSettings Settings;
        public DateTime LastDay;
        public int NoticeDays;
        public bool NoticeDeducted;
        public long AssetsValue;
        public int UnpaidDays;
        public DateTime PaidTo = DateTime.MinValue;
        public IList<LeaveRequest> Leave = new List<LeaveRequest>();
        public IList<StaffEntry> Ledger = new List<StaffEntry>();
        public string AssetsNote = "";
        public string Reason = "";
        public string Contract = "";
    }

    public sealed class SettleResult
    {
        public string Staff = "";
        public string Name = "";
        public string LastDay = "";
        public string Reason = "";
        public string Contract = "";
        public GratuityResult GratuityDetail;
        public EosTable Eos;
        public readonly List<SettleLine> Lines = new List<SettleLine>();
        public readonly List<string> Assumptions = new List<string>();

        /// <summary>
        /// Sums Amount over every line, so edited amounts count and Computed does not; an empty
        /// Lines gives 0.
        /// </summary>
        public long Total
        {
            get
            {
                long sum = 0;
                foreach (SettleLine l in Lines) { sum += l.Amount; }
                return sum;
            }
        }

        /// <summary>
        /// Returns the first line with the key, or null, so a later line with the same key is never
        /// returned.
        /// </summary>
        public SettleLine Line(string key)
        {
            foreach (SettleLine l in Lines) { if (l.Key == key) { return l; } }
            return null;
        }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("staff", Staff).Set("name", Name).Set("last", LastDay).Set("total", Total);
            // Reason and contract are written only when non-empty.
            if (Reason.Length > 0) { o.Set("reason", Reason); }
            if (Contract.Length > 0) { o.Set("contract", Contract); }
            List<object> lines = new List<object>();
            foreach (SettleLine l in Lines) { lines.Add(l.ToJson()); }
            o.Set("lines", lines);
            o.Set("assumptions", new List<object>(Assumptions.ConvertAll<object>(s => s)));
            return o;
        }

        public static SettleResult FromJson(object o)
        {
            if (o == null) { return null; }
            // Reason and contract pass through EosCalc's cleaners on read. The stored total is not
            // read back, since Total is recomputed from the lines.
            SettleResult r = new SettleResult {
                Staff = JsonText.Str(o, "staff"),
                Name = JsonText.Str(o, "name"),
                LastDay = JsonText.Str(o, "last"),
                Reason = EosCalc.CleanReason(JsonText.Str(o, "reason")),
                Contract = EosCalc.CleanContract(JsonText.Str(o, "contract")) };
            foreach (object item in JsonText.Arr(o, "lines"))
            {
                SettleLine l = SettleLine.FromJson(item);
                if (l != null) { r.Lines.Add(l); }
            }
            foreach (object item in JsonText.Arr(o, "assumptions"))
            {
                // Each assumption is turned into text with the invariant culture, whatever JSON
                // type it came as.
                r.Assumptions.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
            }
            // A result without a staff value is rejected as a whole.
            return r.Staff.Length == 0 ? null : r;
        }
    }
}
