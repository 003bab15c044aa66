using System;

namespace ZalteRio {
    // Leave TYPES: each type says whether its days are paid in full, by half, or unpaid, so a paid
    // leave such as maternity is not deducted like an absence.
    public sealed class LeaveType {
        public const string PaidFull = "full";
        public const string PaidHalf = "half";
        public const string Unpaid = "unpaid";
        public string Code = "";
        public string Name = "";
        public string Paid = PaidFull;
        public decimal Days;
        public bool Accrues;
        public decimal Carry;
        public JsonObj ToJson() {
            JsonObj o = JsonText.Obj().Set("code", Code).Set("days", Days).Set("paid", Paid);
            if (Name.Length > 0) o.Set("name", Name);
            if (Accrues) o.Set("accrues", true);
            if (Carry > 0) o.Set("carry", Carry);
            return o;
        }
        public static LeaveType FromJson(object o) {
            if (o == null) return null;
            var t = new LeaveType { Code = HrKeys.Cut(JsonText.Str(o, "code"), 30), Name = HrKeys.Cut(JsonText.Str(o, "name"), 40) };
            if (t.Code.Length == 0) return null;
            // Codes allow only lowercase letters, digits and underscore; anything else rejects the
            // type.
            foreach (char c in t.Code) if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_') return null; // a code is a word, not a sentence
            string p = JsonText.Str(o, "paid");
            // An unknown paid value defaults to full pay, so nothing is deducted for it.
            t.Paid = p == PaidHalf || p == Unpaid ? p : PaidFull;
            // Days and carry are clamped to 0..366.
            t.Days = Math.Max(0, Math.Min(366, JsonText.Dec(o, "days")));
            t.Accrues = JsonText.Bool(o, "accrues");
            t.Carry = Math.Max(0, Math.Min(366, JsonText.Dec(o, "carry")));
            return t;
        }
        // The unpaid share of a day: a day off with pay does not come off the wage.
        public decimal DeductShare { get { return Paid == Unpaid ? 1 : Paid == PaidHalf ? 0.5m : 0; } }
    }

    // A public holiday: a date the workplace does not operate, its name, and whether the day was
    // fixed rather than confirmed.
    public sealed class Holiday {
        public DateTime Date;
        public string NameEn = "";
        public string NameAr = "";
        public bool Approx;
        /// <summary>
        /// An Arabic locale gets the Arabic name when there is one; otherwise the English name.
        /// </summary>
        public string NameIn(string locale) { return (locale ?? "").StartsWith("ar", StringComparison.Ordinal) && NameAr.Length > 0 ? NameAr : NameEn; }
        public JsonObj ToJson() {
            JsonObj o = JsonText.Obj().Set("date", HrKeys.Day(Date)).Set("name", JsonText.Obj().Set("en", NameEn).Set("ar", NameAr));
            if (Approx) o.Set("approx", true);
            return o;
        }
        public static Holiday FromJson(object o) {
            if (o == null) return null;
            DateTime d = HrKeys.ParseDay(JsonText.Str(o, "date"));
            // An unparseable date drops the holiday entirely.
            if (d == DateTime.MinValue) return null;
            var h = new Holiday { Date = d, Approx = JsonText.Bool(o, "approx") };
            var n = JsonText.Obj(o, "name");
            if (n != null) { h.NameEn = HrKeys.Cut(JsonText.Str(n, "en"), 60); h.NameAr = HrKeys.Cut(JsonText.Str(n, "ar"), 60); }
            else h.NameEn = HrKeys.Cut(JsonText.Str(o, "name"), 60);
            // Each language falls back to the other so neither name is left empty when one is
            // given.
            if (h.NameEn.Length == 0) h.NameEn = h.NameAr;
            if (h.NameAr.Length == 0) h.NameAr = h.NameEn;
            return h;
        }
    }
}
