/*
 * Holds one staff loan or salary advance and works out what each pay run should deduct from it.
 * The outstanding balance is not kept on the loan. Due and Schedule both work from the balance the
 * caller passes in. FromJson clamps and trims what it reads, drops records without staff or a
 * positive amount, and fills a missing Id. Check reports a form error key or blank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public sealed class HrLoan
    {
        public string Id = "", Staff = "", Advance = "", Start = "", Note = "";
        public long Amount;
// Instalment per run — 0 charges all that is left.
        public long Instalment;
        public bool Paused;
        public string By = "", At = "";
        public string SettledAt = "";
        /// <summary>
        /// A loan counts as settled as soon as SettledAt holds any text; Due and Schedule then
        /// return nothing.
        /// </summary>
        public bool Settled { get { return SettledAt.Length > 0; } }
        public DateTime StartDay { get { return HrKeys.ParseDay(Start); } }

        public long Due(DateTime runFrom, DateTime runTo, long outstanding)
        {
            // Nothing is due while the loan is paused, settled or fully repaid.
            if (Paused || Settled || outstanding <= 0) return 0;
            // Nothing is due when the start date falls after the run's last day. A StartDay of
            // DateTime.MinValue counts as no start date, so the loan is due at once.
            if (StartDay != DateTime.MinValue && StartDay > runTo) return 0;
            // The instalment, or the whole balance when it is zero, is capped at what is
            // outstanding: an instalment of 500 with 300 outstanding charges 300.
            return Math.Min(Instalment > 0 ? Instalment : outstanding, outstanding);
        }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("advance", Advance)
                .Set("amount", Amount).Set("instalment", Instalment).Set("start", Start)
                .Set("paused", Paused).Set("note", Note).Set("by", By).Set("at", At);
            if (SettledAt.Length > 0) o.Set("settled_at", SettledAt);
            return o;
        }

        public static HrLoan FromJson(object o)
        {
            if (o == null) return null;
            HrLoan l = new HrLoan();
            l.Id = HrKeys.Cut(JsonText.Str(o, "id"), 40);
            l.Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40);
            l.Advance = HrKeys.Cut(JsonText.Str(o, "advance"), 60);
            // Negative amounts and instalments read as zero, and a zero amount then rejects the
            // record below.
            l.Amount = Math.Max(0, JsonText.Long(o, "amount"));
            l.Instalment = Math.Max(0, JsonText.Long(o, "instalment"));
            l.Start = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "start")));
            l.Paused = JsonText.Bool(o, "paused");
            l.Note = HrKeys.Cut(JsonText.Str(o, "note"), 200);
            l.By = HrKeys.Cut(JsonText.Str(o, "by"), 60);
            l.At = JsonText.Str(o, "at");
            l.SettledAt = JsonText.Str(o, "settled_at");
            // These checks run only after every field is read; a record with no staff or a
            // non-positive amount is dropped as null.
            if (l.Staff.Length == 0 || l.Amount <= 0) return null;
            if (l.Id.Length == 0) l.Id = Ids.New();
            return l;
        }

        /// <summary>Blank on a valid loan; otherwise a key for the form.</summary>
        public string Check()
        {
            if (Staff.Length == 0) return "hr_err_unknown_staff";
            // An instalment of zero is valid and means the whole balance at once; it may equal but
            // not exceed the loan amount.
            if (Amount <= 0 || Instalment < 0 || Instalment > Amount) return "hr_err_amount";
            return "";
        }

        public sealed class Step { public string Month = ""; public long Amount, Left;
            public JsonObj ToJson() { return JsonText.Obj().Set("month", Month).Set("amount", Amount).Set("left", Left); } }

        /// <summary>Month-by-month repayment plan, from the given month or the
        /// loan's start, whichever is later.</summary>
        public List<Step> Schedule(long outstanding, DateTime from, int max = 120)
        {
            List<Step> s = new List<Step>();
            if (Paused || Settled || outstanding <= 0) return s;
            // Months start at the first of from's month, moved to the loan's start month when that
            // is later.
            DateTime m = new DateTime(from.Year, from.Month, 1);
            if (StartDay != DateTime.MinValue && StartDay > m) m = new DateTime(StartDay.Year, StartDay.Month, 1);
            long each = Instalment > 0 ? Instalment : outstanding;
            long left = outstanding;
            // Example: 1000 outstanding at 300 a month gives four steps leaving 700, 400, 100 and
            // 0, the last taking only 100. The max limit can end the plan with Left still above
            // zero.
            while (left > 0 && s.Count < max)
            {
                long take = Math.Min(each, left);
                left -= take;
                s.Add(new Step { Month = m.ToString("yyyy-MM", CultureInfo.InvariantCulture), Amount = take, Left = left });
                m = m.AddMonths(1);
            }
            return s;
        }

        public static HrLoan Find(IEnumerable<HrLoan> l, string id)
        {
            if (l != null) foreach (HrLoan x in l) if (x.Id == id) return x;
            return null;
        }

        public static HrLoan OfAdvance(IEnumerable<HrLoan> l, string advance)
        {
            // A blank advance never matches, so loans without an advance are not found through one
            // another; the first match wins.
            if (l != null && !string.IsNullOrEmpty(advance))
                foreach (HrLoan x in l) if (x.Advance == advance) return x;
            return null;
        }
    }
}
