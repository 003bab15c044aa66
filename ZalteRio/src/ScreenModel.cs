namespace ZalteRio
{
    using System;
    using System.Collections.Generic;

    // A customer-facing screen: what it is, and how its menu is drawn. Pure data
    // and pure rules, so a screen's CONTENT can be made and proven WITHOUT a
    // second monitor plugged in.
    //
    // A screen is one of two kinds. A MENU screen is what a supermarket hangs on
    // the wall: prices, pages, windows. A STATUS screen carries no goods at all —
    // it exists to keep the customer standing IN FRONT of the till (queue
    // numbers) or away from it (a payment address).
    public static class ScreenKinds
    {
        public const string Menu = "menu";
        public const string Status = "status";

        public static bool Valid(string k) { return k == Menu || k == Status; }
    }

    public static class MenuTemplates
    {
        public const string Grid = "grid";
        public const string List = "list";
        public const string Hero = "hero";
        public const string Offers = "offers";

        public static readonly string[] All = new string[] { Grid, List, Hero, Offers };

        // Anything not in the list is the grid: an unknown template must never
        // be able to corrupt a screen.
        public static string Resolve(string t)
        {
            return Array.IndexOf(All, t) >= 0 ? t : Grid;
        }

        public static int Capacity(string template, bool portrait)
        {
            // Offers is FREE-FORM, not a grid: the layout's own slots decide
            // how many (and which) cards a page has. 0 means "ask the layout".
            switch (Resolve(template))
            {
                case List: return portrait ? 12 : 16;
                case Hero: return 5;
                case Offers: return 0;
                // Unknown templates fall through Resolve to the grid sizes.
                default: return portrait ? 6 : 8;
            }
        }
    }

    public sealed class DayPart
    {
        public int From;          // minutes after midnight, the customer's time
        public int To;
        public string Name = "";
        public List<string> Cats = new List<string>(); // empty = every category
    }

    // When an offer may appear. ALL of it is optional: an offer with no window
    // is on all day, forever.
    public sealed class OfferWindow
    {
        public bool On = true;
        public int From = -1;     // minutes after midnight, the customer's time
        public int To = -1;
        public int Days = 0;      // bit per day of week; 0 = every day
        public DateTime Start = DateTime.MinValue;
        public DateTime End = DateTime.MinValue;
    }

    public static class ScreenSchedule
    {
        // Hours as "H:MM", 0:00–23:59 — or "24:00"/"24:0" for an end of day,
        // so a part entered as 12:00 to 24:00 ends at midnight.
        public static int ParseHm(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return -1;
            string[] parts = s.Split(':');
            if (parts.Length < 1 || parts.Length > 2) return -1;
            int h, mi = 0;
            if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out h)) return -1;
            if (parts.Length == 2
                && !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out mi)) return -1;
            // Only 24:00 is allowed past 23:59; 24:30 returns -1.
            if (h == 24 && mi == 0) return 24 * 60;
            return h < 0 || h > 23 || mi < 0 || mi > 59 ? -1 : h * 60 + mi;
        }

        // The canonical stored form. 1440 renders as "24:00" — anything else
        // would read back as "unset" and silently drop out of the roster.
        public static string Hm(int minutes)
        {
            if (minutes < 0) return "";
            // Values above 1440 are capped so the output always reads back through ParseHm.
            if (minutes > 1440) minutes = 1440;
            return (minutes / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                + ":" + (minutes % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A part wraps midnight when it was entered that way: "From" comes
        // AFTER "To". That is a real evening ("22:00–02:00"), not a mistake, and
        // it must not silently empty every evening part at once.
        public static bool InHours(int from, int to, int minute)
        {
            if (from < 0 && to < 0) return true;
            if (from < 0) from = 0;
            if (to < 0) to = 1440;
            // Equal from and to means the whole day, not an empty window.
            if (from == to) return true;
            if (from < to) return minute >= from && minute < to;
            // A wrapped window covers both sides of midnight: 22:00–02:00 includes 23:00 and
            // 01:00.
            return minute >= from || minute < to;
        }

        // Sunday=bit 0 … Saturday=bit 6: DayOfWeek's own numbering.
        public static int DayBit(DayOfWeek d) { return 1 << (int)d; }

        // True while an offer's window admits "local" — the customer's clock,
        // never the machine's. Days apply on the day the window STARTS: an
        // evening offer running 22:00–02:00 therefore still shows at 01:30 the
        // next morning.
        public static bool Live(OfferWindow w, DateTime local)
        {
            if (w == null || !w.On) return false;
            int minute = local.Hour * 60 + local.Minute;
            DateTime day = local.Date;
            // An offer whose hours WRAP midnight runs on the evening it
            // STARTED: a Friday 22:00–02:00 roster entry is one service
            // window, not two — ticking "Fri" for it must keep it on at
            // Saturday 01:30, which is when it is happening. Only the wrapped
            // morning does this; every other morning belongs to the day it is.
            if (w.From >= 0 && w.To >= 0 && w.To <= w.From && w.To != w.From
                && minute < w.To) day = day.AddDays(-1);
            if (w.Start != DateTime.MinValue && day < w.Start.Date) return false;
            if (w.End != DateTime.MinValue && day > w.End.Date) return false;
            if (w.Days != 0 && (w.Days & DayBit(day.DayOfWeek)) == 0) return false;
            return InHours(w.From, w.To, minute);
        }

        // The category a screen's timetable has now, or null for "all of them".
        public static DayPart Current(IList<DayPart> parts, DateTime local)
        {
            if (parts == null) return null;
            int minute = local.Hour * 60 + local.Minute;
            foreach (DayPart p in parts)
            {
                // The first matching part wins, so overlapping parts resolve by list order; parts
                // missing either time are ignored.
                if (p != null && p.From >= 0 && p.To >= 0 && InHours(p.From, p.To, minute)) return p;
            }
            return null;
        }

        // How long the display may sit before it needs to look again — the
        // nearest part boundary, but never longer than an hour and never
        // shorter than a minute.
        public static int MinutesToNextChange(IEnumerable<int> boundaries, DateTime local)
        {
            int now = local.Hour * 60 + local.Minute;
            // Midnight is always a boundary, so with no boundaries the wait is still capped at the
            // end of the day.
            int best = 1440 - now;
            if (boundaries != null)
            {
                foreach (int b in boundaries)
                {
                    if (b < 0) continue;
                    // Boundaries wrap, so 1440 means midnight; a boundary equal to the current
                    // minute is skipped as already reached.
                    int d = (b % 1440 - now + 1440) % 1440;
                    if (d > 0 && d < best) best = d;
                }
            }
            return Math.Max(1, Math.Min(60, best));
        }
    }
}
