/*
 * Holds the roster for one branch and week as a list of cells, and moves it to and from JSON
 * through JsonText. A cell's hours come from its ShiftTemplate unless Start or End is set. Every
 * time calculation goes through StartOf and EndOf, so the two sources combine field by field.
 * FromJson on both types trims strings with HrKeys.Cut, drops cells it cannot place on a day and
 * fills in missing ids with Ids.New. CopyTo and StartOfWeek support moving between weeks.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One roster assignment. Either <see cref="Shift"/> names a template and the cell
    /// inherits its hours, or Start/End carry the custom hours (they override the template
    /// when set). A cell with no staff is an OPEN shift — legal, not an error, because "who
    /// covers Friday" is exactly what a manager writes a row for.
    /// </summary>
    public sealed class RosterCell
    {
        public string Id = "";
        public string Staff = "";
        public string Shift = "";
        public string Note = "";
        public DateTime Day;
        /// <summary>Wall-clock minutes; -1 means "take it from the template".</summary>
        public int Start = -1;
        public int End = -1;

        public bool Open
        {
            get { return Staff.Length == 0; }
        }

        public int StartOf(ShiftTemplate t)
        {
            // With neither an override nor a template, the start falls back to 0, which is
            // midnight.
            return Start >= 0 ? Start : (t != null ? t.Start : 0);
        }

        public int EndOf(ShiftTemplate t)
        {
            return End >= 0 ? End : (t != null ? t.End : 0);
        }

        public int SpanOf(ShiftTemplate t)
        {
            int s = StartOf(t), e = EndOf(t);
            // An end at or before the start wraps past midnight. 1320 to 360 gives 360 + 1440 -
            // 1320 = 480 minutes, and an equal start and end give a full 1440.
            return e > s ? e - s : e + 1440 - s;
        }

        public int PaidOf(ShiftTemplate t)
        {
            int span = SpanOf(t);
            // The break is subtracted only when a template says it is unpaid, and never below
            // zero; without a template the whole span counts.
            return t != null && !t.BreakPaid ? Math.Max(0, span - t.BreakMin) : span;
        }

        public DateTime From(ShiftTemplate t)
        {
            return Day.AddMinutes(StartOf(t));
        }

        public DateTime To(ShiftTemplate t)
        {
            // Adds the span to the start, so an overnight cell ends on the next calendar day.
            return From(t).AddMinutes(SpanOf(t));
        }

        public JsonObj ToJson()
        {
            // Fields at their defaults are left out, so FromJson reads them back as empty strings
            // and -1.
            JsonObj o = JsonText.Obj().Set("id", Id).Set("day", HrKeys.Day(Day));
            if (Staff.Length > 0) o.Set("staff", Staff);
            if (Shift.Length > 0) o.Set("shift", Shift);
            if (Start >= 0) o.Set("start", Start);
            if (End >= 0) o.Set("end", End);
            if (Note.Length > 0) o.Set("note", Note);
            return o;
        }

        public static RosterCell FromJson(object o)
        {
            if (o == null) return null;
            RosterCell c = new RosterCell
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40),
                Shift = HrKeys.Cut(JsonText.Str(o, "shift"), 40),
                Note = HrKeys.Cut(JsonText.Str(o, "note"), 120),
                Day = HrKeys.ParseDay(JsonText.Str(o, "day"))
            };
            object s = JsonText.Get(o, "start");
            object e = JsonText.Get(o, "end");
            // Only values of type long are taken, clamped to 0..1439; anything else leaves -1,
            // meaning the template's time is used.
            if (s is long) c.Start = (int)Math.Max(0L, Math.Min(1439L, (long)s));
            if (e is long) c.End = (int)Math.Max(0L, Math.Min(1439L, (long)e));
            // A missing or unreadable day drops the cell.
            if (c.Day == DateTime.MinValue) return null;
            // Without a template both times must be present; with a template, either override may
            // stand alone.
            if (c.Shift.Length == 0 && (c.Start < 0 || c.End < 0)) return null;
            // Filling missing ids here means every cell returned has a non-empty Id.
            if (c.Id.Length == 0) c.Id = Ids.New();
            return c;
        }
    }

    /// <summary>One branch's roster for one week.</summary>
    public sealed class RosterWeek
    {
        public string Branch = "main";
        public DateTime WeekStart;
        public bool Published;
        public string PublishedAt = "";
        public string PublishedBy = "";
        public string Upd = "";
        public readonly List<RosterCell> Cells = new List<RosterCell>();

        public DateTime WeekEnd
        {
            get { return WeekStart.AddDays(6); }
        }

        public string Key
        {
            get { return HrKeys.Day(WeekStart); }
        }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("branch", Branch).Set("week", HrKeys.Day(WeekStart))
                .Set("published", Published);
            // published_by is written only together with published_at, so a week read back keeps
            // the two paired.
            if (PublishedAt.Length > 0) o.Set("published_at", PublishedAt).Set("published_by", PublishedBy);
            List<object> cells = new List<object>();
            foreach (RosterCell c in Cells) cells.Add(c.ToJson());
            o.Set("cells", cells);
            if (Upd.Length > 0) o.Set("upd", Upd);
            return o;
        }

        public static RosterWeek FromJson(object o)
        {
            if (o == null) return null;
            RosterWeek w = new RosterWeek
            {
                Branch = HrKeys.Cut(JsonText.Str(o, "branch"), 40),
                WeekStart = HrKeys.ParseDay(JsonText.Str(o, "week")),
                Published = JsonText.Bool(o, "published"),
                PublishedAt = JsonText.Str(o, "published_at"),
                PublishedBy = HrKeys.Cut(JsonText.Str(o, "published_by"), 60),
                Upd = JsonText.Str(o, "upd")
            };
            // Only an unreadable week start rejects the whole week; bad cells are skipped one by
            // one below.
            if (w.WeekStart == DateTime.MinValue) return null;
            if (w.Branch.Length == 0) w.Branch = "main";
            foreach (object item in JsonText.Arr(o, "cells"))
            {
                RosterCell c = RosterCell.FromJson(item);
                if (c != null) w.Cells.Add(c);
            }
            return w;
        }

        /// <summary>One person's cells, in day and start order.</summary>
        public List<RosterCell> Of(string staff)
        {
            List<RosterCell> list = new List<RosterCell>();
            // Null staff matches open cells, whose Staff is empty.
            foreach (RosterCell c in Cells)
                if (c.Staff == (staff ?? "")) list.Add(c);
            // Sorting uses the raw Start field, so on the same day, cells taking their hours from
            // a template (-1) come before cells with custom hours.
            list.Sort(delegate(RosterCell a, RosterCell b)
                { return a.Day != b.Day ? a.Day.CompareTo(b.Day) : a.Start.CompareTo(b.Start); });
            return list;
        }

        /// <summary>First day of the week containing <paramref name="day"/>, by the week
        /// the tenant starts on (0=Sunday..6=Saturday, .NET's own numbering).</summary>
        public static DateTime StartOfWeek(DateTime day, int weekStart)
        {
            // Example: a Wednesday (3) in weeks starting Monday (1) goes back (3 - 1 + 7) % 7 = 2
            // days; a Sunday goes back 6.
            int back = ((int)day.DayOfWeek - weekStart + 7) % 7;
            return day.Date.AddDays(-back);
        }

        /// <summary>Copy this week's cells onto another week. New ids; everything else
        /// verbatim.</summary>
        public RosterWeek CopyTo(DateTime weekStart)
        {
            // Only Branch and WeekStart are set, so the copy starts unpublished and with no Upd.
            RosterWeek w = new RosterWeek { Branch = Branch, WeekStart = weekStart };
            // The whole-day offset moves every cell's day by the same amount; any fractional
            // difference is truncated.
            int shift = (int)(weekStart - WeekStart).TotalDays;
            foreach (RosterCell c in Cells)
                w.Cells.Add(new RosterCell
                {
                    Id = Ids.New(), Staff = c.Staff, Shift = c.Shift,
                    Day = c.Day.AddDays(shift),
                    Start = c.Start, End = c.End, Note = c.Note
                });
            return w;
        }
    }
}
