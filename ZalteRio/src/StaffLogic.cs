using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One day of one person's hours.</summary>
    public sealed class TimesheetDay
    {
        public DateTime Date;
        /// <summary>
        /// Worked and break seconds are kept apart, so Worked does not include breaks.
        /// </summary>
        public int Worked, Breaks, Overtime;  // seconds, breaks separately
        public bool Late, Early, MissingOut, MissingIn, Absent, OnClock, Corrected;
        public int LateBy, EarlyBy;           // seconds, populated with Late / Early
        public ScheduleDay Scheduled;

        /// <summary>
        /// MinValue means no clock-in or clock-out was seen that day.
        /// </summary>
        public DateTime FirstIn = DateTime.MinValue;
        public DateTime LastOut = DateTime.MinValue;

        public readonly List<Punch> Punches = new List<Punch>(); // what the day says, as written

        /// <summary>True when the day is late, early, missing a punch or absent.</summary>
        public bool HasFlag { get { return Late || Early || MissingOut || MissingIn || Absent; } }

        /// <summary>The text keys of the day's flags, corrections included.</summary>
        public List<string> FlagKeys()
        {
            var keys = new List<string>();
            if (Late) keys.Add("stf_flag_late");
            if (Early) keys.Add("stf_flag_early");
            if (MissingOut) keys.Add("stf_flag_missing_out");
            if (MissingIn) keys.Add("stf_flag_missing_in");
            if (Absent) keys.Add("stf_flag_absent");
            if (Corrected) keys.Add("stf_flag_corrected");
            return keys;
        }
    }

    public sealed class Timesheet
    {
        public StaffMember Staff;
        public DateTime From, To;
        public int Worked, Breaks, Overtime;  // seconds
        public int DaysWorked, Late, Early, Missing, Absent;
        public readonly List<TimesheetDay> Days = new List<TimesheetDay>();
        public string Now = "";
        public DateTime Since = DateTime.MinValue;
    }
}
