/*
 * Describes a named shift with wall-clock start and end minutes and a break, reads and writes it
 * as JSON, and validates it. Span, Paid and CrossesMidnight all treat an end at or before the
 * start as running into the next day.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public sealed class ShiftTemplate
    {
        public string Id = "", Name = "", Colour = "", Branch = "", Role = "";
        public bool Active = true;
        public string Upd = "";

        /// <summary>Wall-clock minutes. End &lt;= Start means across midnight — a nightshift
        /// is one row, not two.</summary>
        public int Start, End;
        /// <summary>Minutes of break; paid breaks keep the full span as hours.</summary>
        public int BreakMin;
        public bool BreakPaid;

        public int Span
        {
            // Example: 1320 to 360 gives 480 minutes, and an equal start and end give 1440.
            get { return End > Start ? End - Start : End + 1440 - Start; }
        }

        public int Paid
        {
            // An unpaid break is taken off the span, floored at zero.
            get { return Math.Max(0, Span - (BreakPaid ? 0 : BreakMin)); }
        }

        public bool CrossesMidnight
        {
            get { return End <= Start; }
        }

        public string Times
        {
            get { return ScheduleDay.Hm(Start) + "–" + ScheduleDay.Hm(End); }
        }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("id", Id).Set("name", Name)
                .Set("start", Start).Set("end", End);
            if (BreakMin > 0) o.Set("break", BreakMin).Set("break_paid", BreakPaid);
            if (Colour.Length > 0) o.Set("colour", Colour);
            if (Branch.Length > 0) o.Set("branch", Branch);
            if (Role.Length > 0) o.Set("role", Role);
            if (!Active) o.Set("active", false);
            if (Upd.Length > 0) o.Set("upd", Upd);
            return o;
        }

        public static ShiftTemplate FromJson(object o)
        {
            if (o == null) return null;
            ShiftTemplate t = new ShiftTemplate
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 40),
                Start = JsonText.Int(o, "start", 0), End = JsonText.Int(o, "end", 0),
                BreakMin = JsonText.Int(o, "break", 0),
                BreakPaid = JsonText.Bool(o, "break_paid"),
                Colour = Colour6(JsonText.Str(o, "colour")),
                Branch = HrKeys.Cut(JsonText.Str(o, "branch"), 40),
                Role = HrKeys.Cut(JsonText.Str(o, "role"), 40),
                Upd = JsonText.Str(o, "upd")
            };
            object a = JsonText.Get(o, "active");
            // Active changes only when the value is a real boolean, so a missing key leaves it
            // true.
            if (a is bool) t.Active = (bool)a;
            if (t.Name.Length == 0) return null;
            if (t.Id.Length == 0) t.Id = Ids.New();
            // Times are wrapped into 0..1439: -60 becomes 1380 and 1500 becomes 60.
            t.Start = ((t.Start % 1440) + 1440) % 1440;
            t.End = ((t.End % 1440) + 1440) % 1440;
            // Breaks are clamped to 0..480 minutes.
            t.BreakMin = Math.Max(0, Math.Min(480, t.BreakMin));
            return t;
        }

        /// <summary>Colours are only ever used as a dot/block background in the roster — a
        /// CSS injection sink otherwise, so only #rrggbb passes. Empty when junk: the roster
        /// falls back to a stable per-shift colour rather than rejecting the row.</summary>
        public static string Colour6(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length != 7 || s[0] != '#') return "";
            // Anything other than # followed by six hex digits yields an empty string; a valid
            // value is returned lower-cased.
            for (int i = 1; i < 7; i++) if (!Uri.IsHexDigit(s[i])) return "";
            return s.ToLowerInvariant();
        }

        public string Check()
        {
            if (Name.Length == 0) return "hr_err_shift_name";
            // Spans from 30 to 960 minutes pass. An equal start and end means 1440 minutes, so
            // that case fails here.
            if (Span < 30 || Span > 960) return "hr_err_shift_span";
            // The break must be shorter than the span.
            if (BreakMin >= Span) return "hr_err_shift_break";
            return "";
        }

        public static ShiftTemplate Find(IEnumerable<ShiftTemplate> list, string id)
        {
            // The first match wins; a null list, an empty id or no match gives null.
            if (list != null && !string.IsNullOrEmpty(id))
                foreach (ShiftTemplate t in list) if (t.Id == id) return t;
            return null;
        }
    }
}
