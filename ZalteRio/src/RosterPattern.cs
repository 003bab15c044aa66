using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// A repeating duty pattern — fortnightly, 10 on 4 off and the other awkward ones. A manager
    /// should not hand-fill a calendar every two weeks for a fixed pattern. <c>Runs</c> is
    /// alternating on/off day counts from an anchor date, the way rotas are actually expressed
    /// ("10 on 4 off" is [10,4]).
    /// </summary>
    public static class RosterPattern
    {
        /// <summary>"4-2/2-2" → [4,2,2,2]. Null on anything that is not a cycle of plain counts.
        /// Capped so a fat-fingered "10-10-10-10-10-10-10-10-10-10" cannot become three months of cells.</summary>
        public static List<int> Parse(string pattern)
        {
            List<int> runs = new List<int>();
            foreach (string part in (pattern ?? "").Split(new char[] { '-', '/', ',' }))
            {
                int n;
                if (!int.TryParse(part.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n) ||
                    n < 1 || n > 14) return null;
                runs.Add(n);
            }
            // A pattern needs 2 to 8 runs, each 1 to 14 days, so the longest possible cycle is 112
            // days.
            return runs.Count >= 2 && runs.Count <= 8 ? runs : null;
        }

        /// <summary>Is <paramref name="day"/> a working day under the pattern anchored at
        /// <paramref name="anchor"/> (the day a cycle begins)? Handles odd-length cycles by
        /// doubling them.</summary>
        public static bool On(List<int> runs, DateTime anchor, DateTime day)
        {
            List<int> cycle = new List<int>(runs);
            // An odd run count would put every second cycle out of step, so the runs are doubled:
            // [3,2,2] plays as 3 on, 2 off, 2 on, 3 off, 2 on, 2 off.
            if (runs.Count % 2 == 1) cycle.AddRange(runs);
            int length = 0;
            foreach (int n in cycle) length += n;
            // The double modulo keeps days before the anchor in the range 0..length-1.
            int step = (int)(((day.Date - anchor.Date).TotalDays % length + length) % length);
            bool working = true;
            foreach (int n in cycle)
            {
                if (step < n) return working;
                step -= n;
                working = !working;
            }
            return working;
        }

        /// <summary>Cells laid for one week from a pattern. The generator writes ROWS, not rules.</summary>
        public static List<RosterCell> Lay(List<int> runs, DateTime anchor, string staff,
            string shift, DateTime weekStart)
        {
            List<RosterCell> cells = new List<RosterCell>();
            for (int d = 0; d < 7; d++)
            {
                DateTime day = weekStart.AddDays(d);
                if (On(runs, anchor, day))
                    cells.Add(new RosterCell { Id = Ids.New(), Staff = staff, Shift = shift, Day = day });
            }
            return cells;
        }
    }
}
