using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>How a person is paid, and how a payroll run divides the calendar. A person's
    /// basic is ALWAYS a monthly figure on their file; the basis says how that figure becomes
    /// pay for the window.</summary>
    public static class PayBasis
    {
        public const string Monthly = "monthly";
        public const string Weekly = "weekly";
        public const string Daily = "daily";
        public const string Hourly = "hourly";
        public const string Piece = "piece";

        public static readonly string[] All = { Monthly, Weekly, Daily, Hourly, Piece };
        public static bool Known(string b) { return Array.IndexOf(All, b ?? "") >= 0; }

        /// <summary>Whether a person's basis belongs to a cycle's window at all. A person
        /// cannot be in a window the cycle's length cannot produce — a salesman paid per
        /// day is not paid through a monthly run, and a company runs only the cycles its
        /// people are actually paid on. "all" keeps every person, for the cycle that
        /// predates this field.</summary>
        public static bool InCycle(string basis, string cycle)
        {
            if (string.IsNullOrEmpty(cycle) || cycle == "all") return true;
            // A weekly run gathers every basis with a short period, including daily, hourly and
            // piece. Every other cycle matches only its own basis.
            if (cycle == Weekly) return basis == Weekly || basis == Daily || basis == Hourly || basis == Piece;
            return basis == cycle;
        }
    }

    /// <summary>An allowance or a deduction on a person's file. Dated ones apply only
    /// within their start and end; a one-off is paid in one run only.</summary>
    public sealed class PayItem
    {
        public const string Allowance = "allow";
        public const string Deduction = "deduct";

        public string Id = "";
        public string Kind = Allowance;
        public string Label = "";
        public long Amount;               // fixed minor amount, OR 0 when Pct is used
        public decimal Pct;               // or this share of the basic
        public string Start = "";
        public string End = "";
        public string Note = "";
        public bool OneOff;               // paid once, in one run
        public bool Taxable = true;
        public bool Insurable = true;
        public string Taken = "";         // the run that paid it

        public bool IsAllowance { get { return Kind != Deduction; } }
        public DateTime StartDay { get { return HrKeys.ParseDay(Start); } }
        public DateTime EndDay { get { return HrKeys.ParseDay(End); } }

        public bool Applies(DateTime from, DateTime to)
        {
            // A one-off that has already been paid never applies again. The Taken run id is what
            // stops it being paid a second time.
            if (OneOff && Taken.Length > 0) return false;  // already paid; the locked line keeps the record
            // An unreadable or empty day leaves that end open. Both bounds are inclusive.
            if (StartDay != DateTime.MinValue && StartDay > to) return false;
            if (EndDay != DateTime.MinValue && EndDay < from) return false;
            return true;
        }

        public long Of(long basic)
        {
            // A fixed amount takes precedence over Pct. For example, Pct 12.5 on a basic of 8000
            // gives 1000.
            if (Amount > 0) return Amount;
            return Pct > 0 ? HrPayroll.Round(basic * Pct / 100m) : 0;
        }

        public JsonObj ToJson()
        {
            JsonObj j = JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("label", Label)
                .Set("amount", Amount).Set("pct", Pct.ToString("0.###", CultureInfo.InvariantCulture))
                .Set("one_off", OneOff).Set("taxable", Taxable).Set("insurable", Insurable);
            if (Start.Length > 0) j.Set("start", Start);
            if (End.Length > 0) j.Set("end", End);
            if (Note.Length > 0) j.Set("note", Note);
            if (Taken.Length > 0) j.Set("taken", Taken);
            return j;
        }
        public static PayItem FromJson(object o)
        {
            if (o == null) return null;
            PayItem i = new PayItem
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Kind = JsonText.Str(o, "kind") == Deduction ? Deduction : Allowance,
                Label = HrKeys.Cut(JsonText.Str(o, "label"), 60),
                Amount = Math.Max(0, JsonText.Long(o, "amount")),
                Pct = Math.Max(0, Math.Min(100, JsonText.Dec(o, "pct"))),
                OneOff = JsonText.Bool(o, "one_off"),
                Taxable = JsonText.Bool(o, "taxable", true), Insurable = JsonText.Bool(o, "insurable", true),
                Start = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "start"))),
                End = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "end"))),
                Note = HrKeys.Cut(JsonText.Str(o, "note"), 200),
                Taken = HrKeys.Cut(JsonText.Str(o, "taken"), 40)
            };
            if (i.Label.Length == 0) return null;
            // An item with no id gets a new one on read. Reading the same stored item twice
            // therefore gives two different ids.
            if (i.Id.Length == 0) i.Id = Ids.New();
            return i;
        }
        public string Check()
        {
            if (Label.Length == 0) return "hr_err_label";
            if (Amount <= 0 && Pct <= 0) return "hr_err_amount";
            if (StartDay != DateTime.MinValue && EndDay != DateTime.MinValue && EndDay < StartDay) return "hr_err_doc_dates";
            return "";
        }
    }
}
