using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ZalteRio
{
	// Roster conflicts. Pure function. No IO.
	//
	// A conflict is flagged, never blocked — the manager always keeps the
	// override. Each staff member's cells are laid out in time order, and
	// neighbouring shifts are checked for overlap and for the rest period
	// left between them.
	public static class RosterRules
	{
		public sealed class Input
		{
			public RosterWeek Week;
			// The week that came before. Only its trailing cells matter.
			public RosterWeek Previous;
			public List<ShiftTemplate> Shifts = new List<ShiftTemplate>();
			// Staff names for messages that don't speak ids.
			public List<StaffMember> People = new List<StaffMember>();
			// HR files, for date of birth and availability.
			public List<HrEmployee> Files = new List<HrEmployee>();
			public List<LeaveRequest> Leave = new List<LeaveRequest>();
			// 0 = no rest rule.
			public int RestMin = 660;
			// Weekly paid minutes above this are flagged; 0 turns the check off.
			public int WeekMaxMin = 2880;
			// Minors: no cover in the night window, and a cap on shift length.
			public int MinorNightFrom = 1140;
			public int MinorNightTo = 420;
			public int MinorMaxMin = 360;
			public HrSettings Settings;
		}

		/// <summary>
		/// Returns one entry per broken rule per cell. Null input or week gives an empty list.
		/// </summary>
		public static List<RosterConflict> Check(Input x)
		{
			var o = new List<RosterConflict>();
			if (x == null || x.Week == null) return o;

			// Per-staff timeline of real shifts, opens skipped.
			var byStaff = new Dictionary<string, List<RosterCell>>(StringComparer.Ordinal);
			foreach (var c in x.Week.Cells)
			{
				if (c.Open) continue;
				if (!byStaff.TryGetValue(c.Staff, out var l)) byStaff[c.Staff] = l = new List<RosterCell>();
				l.Add(c);
			}

			foreach (var kv in byStaff)
			{
				var sid = kv.Key;
				var m = StaffMember.Find(x.People, sid);
				var name = m == null ? sid : m.Name;
				var emp = HrEmployee.Find(x.Files, sid); // may be null

				var seq = new List<(DateTime from, DateTime to, RosterCell cell)>();
				foreach (var c in kv.Value)
				{
					var sh = ShiftTemplate.Find(x.Shifts, c.Shift);
					seq.Add((c.From(sh), c.To(sh), c));
				}
				// Neighbours in last week, within two days — enough to
				// catch a 22:00 cell on Sunday against an 06:00 one.
				if (x.Previous != null)
					foreach (var c in x.Previous.Of(sid))
					{
						var sh = ShiftTemplate.Find(x.Shifts, c.Shift);
						// Earlier cells of last week can't sit next to this week's first shift
						// closely enough to matter. Null-cell entries still count for overlap and
						// rest but never own a conflict alone.
						if (c.Day >= x.Week.WeekStart.AddDays(-2))
							seq.Add((c.From(sh), c.To(sh), null));
					}
				seq.Sort((a, b) => a.from.CompareTo(b.from));

				var hours = 0;
				for (var i = 0; i < seq.Count; i++)
				{
					var s = seq[i];
					// Only this week's cells count toward weekly hours; last week's neighbours are
					// there for spacing only.
					if (s.cell != null) hours += s.cell.PaidOf(ShiftTemplate.Find(x.Shifts, s.cell.Shift));

					// ---- R1 double booking / R2 rest period ---------
					if (i > 0)
					{
						var p = seq[i - 1];
						// When both neighbours came from last week neither is ours, so nothing is
						// flagged. Otherwise the conflict is filed on this week's cell, preferring
						// the later one.
						var owner = s.cell ?? p.cell;
						if (s.from < p.to && owner != null)
						{
							// Minutes is the overlap, e.g. previous ends 14:00, this starts 13:30
							// gives 30.
							o.Add(new RosterConflict { Key = "hr_rc_double", Staff = sid, Name = name, Cell = owner.Id, Day = owner.Day, Minutes = (int)(p.to - s.from).TotalMinutes });
						}
						else if (x.RestMin > 0 && owner != null)
						{
							// Example: out at 22:00, in at 06:00 gives 480, under the default 660,
							// so flagged.
							var gap = (int)(s.from - p.to).TotalMinutes;
							if (gap < x.RestMin)
								o.Add(new RosterConflict { Key = "hr_rc_rest", Staff = sid, Name = name, Cell = owner.Id, Day = owner.Day, Minutes = gap });
						}
					}

					if (s.cell == null) continue;

					// ---- R3 minor cover ------------------------------
					var dob = emp == null ? DateTime.MinValue : HrKeys.ParseDay(emp.Dob);
					// Under 18 on the shift's day, not today. A missing or unreadable date of
					// birth skips the check.
					if (dob != DateTime.MinValue && dob.AddYears(18) > s.cell.Day)
					{
						var sh = ShiftTemplate.Find(x.Shifts, s.cell.Shift);
						if (Overlaps(s.cell.StartOf(sh), s.cell.SpanOf(sh), x.MinorNightFrom, x.MinorNightTo)
							|| s.cell.SpanOf(sh) > x.MinorMaxMin)
							o.Add(new RosterConflict { Key = "hr_rc_minor", Staff = sid, Name = name, Cell = s.cell.Id, Day = s.cell.Day, Minutes = s.cell.SpanOf(sh) });
					}

					// ---- R4 approved leave ---------------------------
					foreach (var lv in x.Leave)
					{
						if (lv.Staff != sid || lv.Status != "approved") continue;
						if (lv.FromDay <= s.cell.Day && lv.ToDay >= s.cell.Day)
						{
							o.Add(new RosterConflict { Key = "hr_rc_leave", Staff = sid, Name = name, Cell = s.cell.Id, Day = s.cell.Day });
							break;
						}
					}

					// ---- R5 availability ----------------------------
					if (emp != null)
						foreach (var na in emp.NotAvailable)
						{
							var sh = ShiftTemplate.Find(x.Shifts, s.cell.Shift);
							// Day numbers follow DayOfWeek, so 0 is Sunday.
							if (na.Day == (int)s.cell.Day.DayOfWeek && Overlaps(s.cell.StartOf(sh), s.cell.SpanOf(sh), na.From, na.To))
							{
								o.Add(new RosterConflict { Key = "hr_rc_unavailable", Staff = sid, Name = name, Cell = s.cell.Id, Day = s.cell.Day });
								break;
							}
						}

					// ---- R6 holiday ---------------------------------
					if (x.Settings != null && x.Settings.IsHoliday(s.cell.Day))
						o.Add(new RosterConflict { Key = "hr_rc_holiday", Staff = sid, Name = name, Cell = s.cell.Id, Day = s.cell.Day });
				}

				// ---- R7 weekly hours --------------------------------
				if (x.WeekMaxMin > 0 && hours > x.WeekMaxMin)
					o.Add(new RosterConflict { Key = "hr_rc_week_hours", Staff = sid, Name = name, Day = x.Week.WeekStart, Minutes = hours });
			}

			return o;
		}

		// True when [start, start+span) touches the [from, to) window,
		// possibly wrapping midnight.
		public static bool Overlaps(int start, int span, int from, int to)
		{
			// A window with from > to wraps midnight, so 1140..420 reads as "at or after 19:00 or
			// before 07:00". Equal bounds match nothing.
			var night = from <= to ? (Func<int, bool>)(m => m >= from && m < to) : m => m >= from || m < to;
			// Samples every 15 minutes from start, so a touch shorter than a sample step can slip
			// between samples. Zero or negative span is never a match.
			for (var m = start; m < start + span; m += 15)
				if (night(m % 1440)) return true;
			return false;
		}
	}
}
