/*
 * Turns one staff member's timesheet register, roster cells and work rules into a per-day
 * evaluation and a period summary of worked, overtime, deduction and exception figures. Evaluate
 * makes three passes. First, each date from Sheet.From to Sheet.To gets its expected hours, worked
 * minutes, lateness, night minutes and daily overtime, while normal-rate minutes are summed per
 * week. Then minutes past the weekly bar move into overtime, from the latest day back. Last,
 * overtime turns into toil when the rules ask, and every day is added into the PeriodEval. The
 * weekly pass must follow the daily one, and the toil pass both, since each reads what the earlier
 * pass set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZalteRio;

namespace ZalteRio
{
	// The timesheet. Pure function: punches + roster + rules → days,
	// numbers, exceptions. No IO.
	//
	// This prices what was worked and raises what deserves looking at. It
	// does not accuse.
	public sealed class DayEval
	{
		public DateTime Date;
		/// <summary>
		/// -1 means no start or end is expected; both are minutes from midnight of Date, and
		/// ExpectedEnd can pass 1440 for a shift running past midnight.
		/// </summary>
		public int ExpectedStart = -1, ExpectedEnd = -1;
		public int ExpectedMin;
		public string Shift = "";
		/// <summary>
		/// Exception keys, one per finding; the period's Exceptions figure is the sum of these
		/// counts.
		/// </summary>
		public readonly List<string> Exceptions = new List<string>();
		public int Raw, Rounded, Breaks, AutoBreak;
		public int LateMin, LateDeduct, EarlyMin, EarlyDeduct;
		public string LateAction = "";
		public bool Absent, OnLeave, Holiday, RestDay, Ramadan;
		public bool MissingPunch, BreakShort, OverCap;
		// The money, by rate class.
		public int OtNormal, OtNight, OtRest, OtHoliday, Toil;
		public int Night;

		/// <summary>
		/// Sum of the four paid overtime classes; Toil is kept apart and not included.
		/// </summary>
		public int Ot { get { return OtNormal + OtNight + OtRest + OtHoliday; } }
		public int Deductions { get { return LateDeduct + EarlyDeduct; } }

		public JsonObj ToJson()
		{
			// The "ot" key carries OtNormal only, not the Ot total.
			var o = JsonText.Obj()
				.Set("date", HrKeys.Day(Date))
				.Set("expected_start", ExpectedStart)
				.Set("expected_end", ExpectedEnd)
				.Set("expected", ExpectedMin)
				.Set("shift", Shift)
				.Set("raw", Raw)
				.Set("rounded", Rounded)
				.Set("breaks", Breaks)
				.Set("auto_break", AutoBreak)
				.Set("late", LateMin)
				.Set("late_action", LateAction)
				.Set("late_deduct", LateDeduct)
				.Set("early", EarlyMin)
				.Set("early_deduct", EarlyDeduct)
				.Set("absent", Absent)
				.Set("on_leave", OnLeave)
				.Set("holiday", Holiday)
				.Set("rest_day", RestDay)
				.Set("ramadan", Ramadan)
				.Set("missing", MissingPunch)
				.Set("break_short", BreakShort)
				.Set("over_cap", OverCap)
				.Set("ot", OtNormal)
				.Set("ot_night", OtNight)
				.Set("ot_rest", OtRest)
				.Set("ot_holiday", OtHoliday)
				.Set("toil", Toil)
				.Set("night", Night);
			var e = new List<object>();
			foreach (var x in Exceptions) e.Add(x);
			o.Set("exceptions", e);
			return o;
		}
	}

	public sealed class PeriodEval
	{
		public string Staff = "", Name = "";
		public readonly List<DayEval> Days = new List<DayEval>();
		/// <summary>
		/// Period totals, filled only by Evaluate's last loop, after toil conversion.
		/// </summary>
		public int Raw, Rounded, OtNormal, OtNight, OtRest, OtHoliday, Toil, Deductions;
		public int AbsentDays, LateDays, Exceptions;

		public JsonObj ToJson()
		{
			var o = JsonText.Obj()
				.Set("staff", Staff).Set("name", Name)
				.Set("raw", Raw).Set("rounded", Rounded)
				.Set("ot", OtNormal).Set("ot_night", OtNight).Set("ot_rest", OtRest).Set("ot_holiday", OtHoliday)
				.Set("toil", Toil).Set("deductions", Deductions)
				.Set("absent_days", AbsentDays).Set("late_days", LateDays).Set("exceptions", Exceptions);
			var d = new List<object>();
			foreach (var x in Days) d.Add(x.ToJson());
			o.Set("days", d);
			return o;
		}
	}

	public static class TimesheetEval
	{
		public sealed class Input
		{
			public Timesheet Sheet;
			public WorkRules Rules;
			public List<RosterCell> Cells = new List<RosterCell>();
			public List<ShiftTemplate> Shifts = new List<ShiftTemplate>();
			public Dictionary<DateTime, LeaveRequest> Leave = new Dictionary<DateTime, LeaveRequest>(); // approved only, by day
			public HrSettings Settings;
			public DateTime Today;
		}

		public static PeriodEval Evaluate(Input x)
		{
			var e = new PeriodEval();
			if (x == null || x.Sheet == null) return e;
			// With no rules given, defaults come from the settings' country, or "EG" when there
			// are no settings.
			var rules = x.Rules ?? ZalteRio.WorkRules.Defaults(x.Settings == null ? "EG" : x.Settings.Country);
			e.Staff = x.Sheet.Staff == null ? "" : x.Sheet.Staff.Id;
			e.Name = x.Sheet.Staff == null ? "" : x.Sheet.Staff.Name;

			// The register's own view of each day, for days with closes but
			// no roster and no punches (the era of everyone on "Open").
			var reg = new Dictionary<DateTime, TimesheetDay>();
			// Register days by date; a repeated date keeps its last entry.
			foreach (var d in x.Sheet.Days) reg[d.Date] = d;
			var byDay = new Dictionary<DateTime, List<RosterCell>>();
			foreach (var c in x.Cells) { if (!byDay.TryGetValue(c.Day, out var l)) byDay[c.Day] = l = new List<RosterCell>(); l.Add(c); }
			var weekStart = x.Settings == null ? 1 : x.Settings.WeekStart;
			// Per week start, the worked minutes that were not daily overtime on ordinary days;
			// holidays and rest days never add to it.
			var weekOT = new Dictionary<DateTime, int>();

			// Both ends are inclusive; every date gets a DayEval, even with no register entry.
			for (var day = x.Sheet.From; day <= x.Sheet.To; day = day.AddDays(1))
			{
				reg.TryGetValue(day, out var reging);
				byDay.TryGetValue(day, out var roster);
				var d = new DayEval { Date = day };
				d.Holiday = x.Settings != null && x.Settings.IsHoliday(day);
				d.Ramadan = rules.InRamadan(day);
				d.OnLeave = x.Leave != null && x.Leave.ContainsKey(day);

				// What the day was expected. A roster says so exactly;
				// otherwise the staff member's own template; otherwise
				// nothing.
				var expectPaid = 0;
				if (roster != null && roster.Count > 0)
				{
					// Cells are sorted by start, so the first gives the expected start and the end
					// is the last-starting cell's start plus span. For example, cells at 480 and
					// 780, each 240 long, give 480 and 1020, and expectPaid is the sum of their
					// paid minutes.
					roster.Sort((a, b) => a.StartOf(ShiftTemplate.Find(x.Shifts, a.Shift)).CompareTo(b.StartOf(ShiftTemplate.Find(x.Shifts, b.Shift))));
					var first = ShiftTemplate.Find(x.Shifts, roster[0].Shift);
					d.ExpectedStart = roster[0].StartOf(first);
					// The template's name, or the cell's note when its template is not found.
					d.Shift = first != null ? first.Name : roster[0].Note;
					var last = roster[roster.Count - 1];
					var lastSh = ShiftTemplate.Find(x.Shifts, last.Shift);
					d.ExpectedEnd = last.StartOf(lastSh) + last.SpanOf(lastSh);
					foreach (var c in roster) expectPaid += c.PaidOf(ShiftTemplate.Find(x.Shifts, c.Shift));
				}
				else if (reging != null && reging.Scheduled != null)
				{
					d.ExpectedStart = reging.Scheduled.From;
					d.ExpectedEnd = reging.Scheduled.From + reging.Scheduled.Minutes;
					expectPaid = reging.Scheduled.Minutes;
				}
				else if (x.Sheet.Staff != null)
				{
					var sd = x.Sheet.Staff.ScheduleOf(day.DayOfWeek);
					if (sd != null) { d.ExpectedStart = sd.From; d.ExpectedEnd = sd.From + sd.Minutes; expectPaid = sd.Minutes; }
				}
				// A rest day needs both nothing expected and a weekday listed in the settings'
				// weekend.
				d.RestDay = expectPaid == 0 && x.Settings != null && x.Settings.Weekend.Contains((int)day.DayOfWeek);
				// ExpectedMin can differ from expectPaid for the day; the gap between them pulls
				// the early-leave target earlier below.
				d.ExpectedMin = rules.ExpectedOf(expectPaid, day);

				// A day the register marked absent (scheduled, nothing clocked) is judged below as an absence.
				if (reging != null && !reging.Absent)
				{
					d.Raw = reging.Worked;
					d.Breaks = reging.Breaks;
					d.MissingPunch = reging.MissingIn || reging.MissingOut;
					if (d.MissingPunch) d.Exceptions.Add("hr_x_missing");

					// Auto-deduct a break on a day whose punches never
					// separate one out.
					if (rules.AutoBreakMin > 0 && reging.Breaks == 0 && reging.Worked > rules.AutoBreakAfterMin && !reging.OnClock)
					{
						// Capped at the worked minutes so the auto break cannot push Raw below
						// zero.
						d.AutoBreak = Math.Min(rules.AutoBreakMin, reging.Worked);
						d.Raw -= d.AutoBreak;
					}
					// A break punched short is an exception, not a theft
					// detected.
					if (rules.MinBreakMin > 0 && reging.Worked > rules.MinBreakAfterMin && reging.Breaks + d.AutoBreak < rules.MinBreakMin && !reging.OnClock)
					{
						// Measured on the register's worked minutes with the auto break counted,
						// so an auto break of at least MinBreakMin keeps this flag off.
						d.BreakShort = true;
						d.Exceptions.Add("hr_x_break");
					}

					// Rounding comes after the auto break; all overtime below uses the rounded
					// figure.
					d.Rounded = rules.Round(d.Raw);

					// Lateness against the expected start; early against
					// the expected end.
					if (d.ExpectedStart >= 0 && reging.FirstIn != DateTime.MinValue && !d.OnLeave)
					{
						// Whole minutes after the expected start, floored, and negative when
						// early; for example, start 540 and a first in at 09:12:30 give 12.
						var late = (int)Math.Floor((reging.FirstIn - day.AddMinutes(d.ExpectedStart)).TotalMinutes);
						if (late > rules.Grace)
						{
							d.LateMin = late;
							var band = rules.BandOf(late);
							// With no matching band, lateness is still recorded as a warning; a
							// deduct band takes its DeductMin, or the whole lateness when that is
							// 0.
							d.LateAction = band == null ? "warn" : band.Action;
							if (band != null && band.Action == "deduct") d.LateDeduct = band.DeductMin > 0 ? band.DeductMin : late;
							d.Exceptions.Add("hr_x_late");
						}
						// Reached only inside the start check, so early leave needs an expected
						// start and a first in, and is skipped on leave days.
						if (reging.LastOut != DateTime.MinValue && !reging.OnClock && d.ExpectedEnd > d.ExpectedStart)
						{
							// The target is the expected end pulled back by expectPaid minus
							// ExpectedMin; for example, end 1020 with 480 paid and 360 expected
							// gives 900.
							var early = (int)Math.Floor((day.AddMinutes(d.ExpectedEnd - (expectPaid - d.ExpectedMin)) - reging.LastOut).TotalMinutes);
							if (early > rules.EarlyGrace)
							{
								d.EarlyMin = early;
								if (rules.EarlyAction == "deduct") d.EarlyDeduct = early;
								d.Exceptions.Add("hr_x_early");
							}
						}
					}

					d.Night = NightMinutes(reging, rules);

					var worked = d.Rounded;
					if (d.Holiday) { d.OtHoliday = worked; d.Exceptions.Add("hr_x_ot"); }
					else if (d.RestDay && worked > 0) { d.OtRest = worked; d.Exceptions.Add("hr_x_ot"); }
					else
					{
						// With nothing expected, the bar is the rules' daily threshold run through
						// ExpectedOf for this date.
						var threshold = d.ExpectedMin > 0 ? d.ExpectedMin : rules.ExpectedOf(rules.DailyOtAfterMin, day);
						var ot = Math.Max(0, worked - threshold);
						// The cap only flags the day; ot is not trimmed to it.
						if (rules.MaxOtDailyMin > 0 && ot > rules.MaxOtDailyMin) { d.OverCap = true; d.Exceptions.Add("hr_x_ot_cap"); }
						if (ot > 0)
						{
							// Night minutes are priced as overtime first; for example, 600 worked
							// over 480 is 120 overtime, and with 90 night minutes that splits into
							// 90 night and 30 normal.
							d.OtNight = Math.Min(ot, d.Night);
							d.OtNormal = ot - d.OtNight;
							d.Exceptions.Add("hr_x_ot");
						}
						var wk = RosterWeek.StartOfWeek(day, weekStart);
						weekOT.TryGetValue(wk, out var acc);
						// Only the non-overtime part counts toward the weekly bar, so no minute is
						// moved twice.
						weekOT[wk] = acc + (worked - ot);
					}
				}
				else if (d.ExpectedMin > 0 && !d.OnLeave && !d.Holiday && day < x.Today)
				{
					// Judged only for days before Today that have something expected and are
					// neither leave nor holiday; a register day marked absent also lands here.
					d.Absent = true;
					d.Exceptions.Add("hr_x_absent");
				}
				e.Days.Add(d);
			}

			// Weekly overtime: normal minutes past the weekly bar move to
			// overtime, latest working day first.
			if (rules.WeeklyOtAfterMin > 0)
				foreach (var kv in weekOT)
				{
					// For example, 2520 normal minutes against a 2400 bar leave 120 to move.
					var extra = kv.Value - rules.WeeklyOtAfterMin;
					if (extra <= 0) continue;
					// Walks the whole period from its last day back, taking only days of this week
					// that are neither holiday nor rest day.
					for (var i = e.Days.Count - 1; i >= 0 && extra > 0; i--)
					{
						var d = e.Days[i];
						if (RosterWeek.StartOfWeek(d.Date, weekStart) != kv.Key) continue;
						if (d.Holiday || d.RestDay) continue;
						// Only minutes not already overtime can move, and they go to OtNormal even
						// if worked at night.
						var move = Math.Min(d.Rounded - d.Ot, extra);
						if (move <= 0) continue;
						d.OtNormal += move;
						extra -= move;
						if (!d.Exceptions.Contains("hr_x_ot_week")) d.Exceptions.Add("hr_x_ot_week");
					}
				}

			// Toil down, then the totals.
			foreach (var d in e.Days)
			{
				// d.Ot is read before the classes are zeroed; weekly moves are included because
				// this pass runs last.
				if (rules.Toil && d.Ot > 0)
				{
					d.Toil = d.Ot; d.OtNormal = 0; d.OtNight = 0; d.OtRest = 0; d.OtHoliday = 0;
				}
				e.Raw += d.Raw; e.Rounded += d.Rounded;
				e.OtNormal += d.OtNormal; e.OtNight += d.OtNight; e.OtRest += d.OtRest; e.OtHoliday += d.OtHoliday;
				e.Toil += d.Toil;
				e.Deductions += d.Deductions;
				if (d.Absent) e.AbsentDays++;
				// Counts days whose lateness passed Grace, whatever the band's action.
				if (d.LateMin > 0) e.LateDays++;
				e.Exceptions += d.Exceptions.Count;
			}
			return e;
		}

		// Minutes of each in/out punch pair that fall inside the night
		// window.
		public static int NightMinutes(TimesheetDay td, WorkRules r)
		{
			// Each "in" opens a pair and the next "out" closes it; a second "in" replaces the open
			// one, an "out" with nothing open is ignored, and a pair still open at the end adds
			// nothing.
			var night = 0;
			DateTime open = DateTime.MinValue;
			foreach (var p in td.Punches)
			{
				var t = p.Moment.DateTime;
				if (p.Kind == "in") open = t;
				else if (p.Kind == "out" && open != DateTime.MinValue) { night += Overlap(open, t, r.NightFrom, r.NightTo); open = DateTime.MinValue; }
			}
			return night;
		}

		// Minutes of [from, to) inside [nightFrom, nightTo). Five-minute
		// slices: good enough for a figure, and it never double counts a
		// boundary.
		public static int Overlap(DateTime from, DateTime to, int nightFrom, int nightTo)
		{
			var m = 0;
			for (var t = from; t < to; t = t.AddMinutes(5))
			{
				// Each five-minute slice is judged by its starting minute; a window whose from is
				// above its to wraps midnight, and equal bounds match nothing.
				var minute = t.Hour * 60 + t.Minute;
				var inNight = nightFrom <= nightTo ? (minute >= nightFrom && minute < nightTo) : (minute >= nightFrom || minute < nightTo);
				if (inNight) m += 5;
			}
			// The clamp trims a partial last slice; for example, 22:00 to 22:07 in a 1320–360
			// window counts two slices, 10 minutes, cut to 7.
			return Math.Min(m, (int)(to - from).TotalMinutes);
		}
	}
}
