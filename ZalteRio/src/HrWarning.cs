/*
 * Holds one warning given to a staff member, converts it to and from JSON, and has Check report
 * the first field that makes it unfit to save. FromJson turns an unknown level into Written, but
 * Check rejects an unknown level, so values set directly in code are still tested.
 */
using System;

namespace ZalteRio
{
    /// <summary>One warning to one person, which they may acknowledge.</summary>
    public sealed class HrWarning
    {
        public const string Verbal = "verbal", Written = "written", Final = "final";

        public static readonly string[] Levels = { Verbal, Written, Final };

        /// <summary>
        /// Level starts as Written, which is the same fallback FromJson uses.
        /// </summary>
        public string Id = "", Staff = "", Name = "", Level = Written, Day = "", Text = "";
        public string By = "", At = "";
        public string AckAt = "", AckNote = "";
        public string Letter = "", Void = "";

        /// <summary>
        /// Acknowledgement and voiding are each shown by a non-empty string in AckAt or Void, not
        /// by a separate flag.
        /// </summary>
        public bool Acknowledged { get { return AckAt.Length > 0; } }
        public bool IsVoid { get { return Void.Length > 0; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("name", Name).Set("level", Level)
                .Set("day", Day).Set("text", Text).Set("by", By).Set("at", At).Set("ack_at", AckAt)
                .Set("ack_note", AckNote).Set("letter", Letter).Set("void", Void);
        }

        public static HrWarning FromJson(object o)
        {
            if (o == null) return null;
            string lv = JsonText.Str(o, "level");
            return new HrWarning
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 80),
                Level = Array.IndexOf(Levels, lv) >= 0 ? lv : Written,
                Day = JsonText.Str(o, "day"),
                Text = HrKeys.Cut(JsonText.Str(o, "text"), 2000),
                By = HrKeys.Cut(JsonText.Str(o, "by"), 80),
                At = JsonText.Str(o, "at"),
                AckAt = JsonText.Str(o, "ack_at"),
                AckNote = HrKeys.Cut(JsonText.Str(o, "ack_note"), 300),
                Letter = JsonText.Str(o, "letter"),
                Void = JsonText.Str(o, "void")
            };
        }

        public string Check()
        {
            // The checks run in this order, and the message key of the first failure is returned;
            // null means the warning passes.
            if (Array.IndexOf(Levels, Level) < 0) return "hr_err_warn_level";
            if (HrKeys.ParseDay(Day) == DateTime.MinValue) return "hr_err_day";
            if (Text.Trim().Length == 0) return "hr_err_req_text";
            return null;
        }
    }
}
