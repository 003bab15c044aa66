/*
 * Defines the roster warning record, with string constants for the Key it carries, and a weekly
 * window of unavailability, each with its JSON form.
 */
using System;

namespace ZalteRio
{
    /// <summary>
    /// A roster warning about one staff member on one day.
    /// </summary>
    public sealed class RosterConflict
    {
        public const string Double = "hr_rc_double";
        public const string Rest = "hr_rc_rest";
        public const string WeekHours = "hr_rc_week_hours";
        public const string Minor = "hr_rc_minor";
        public const string Leave = "hr_rc_leave";
        public const string Unavailable = "hr_rc_unavailable";
        public const string Holiday = "hr_rc_holiday";

        public string Key = "";
        public string Staff = "";
        public string Name = "";
        public string Cell = "";
        public DateTime Day;
        public int Minutes;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("key", Key).Set("staff", Staff).Set("name", Name)
                .Set("cell", Cell).Set("day", HrKeys.Day(Day)).Set("minutes", Minutes);
        }
    }

    /// <summary>
    /// A weekly recurring window during which a staff member is not available.
    /// </summary>
    public sealed class Unavailable
    {
        public int Day;          // 0=Sunday..6=Saturday
        public int From, To;     // wall-clock minutes, From <= To

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("d", Day).Set("from", From).Set("to", To);
        }

        public static Unavailable FromJson(object o)
        {
            if (o == null) return null;
            // A missing or out-of-range d rejects the window. A missing from starts it at 0, and a
            // missing to runs it to 1440, the end of the day.
            Unavailable u = new Unavailable
            {
                Day = JsonText.Int(o, "d", -1),
                From = JsonText.Int(o, "from", 0),
                To = JsonText.Int(o, "to", 1440)
            };
            if (u.Day < 0 || u.Day > 6) return null;
            u.From = Math.Max(0, Math.Min(1440, u.From));
            // To is clamped up to From, so from 600 to 300 becomes an empty window at 600.
            u.To = Math.Max(u.From, Math.Min(1440, u.To));
            return u;
        }
    }
}
