using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Shift-start time entry at sign-in: whether an employee at the till gets offered, or must take,
    /// a clock-in punch. prompt (the default, and what anything unknown reads as): the punch is offered.
    /// require: the employee is held until their shift runs at this branch. off: nothing is asked.
    /// Only employees are ever asked.
    /// </summary>
    public static class ShiftStart
    {
        public const string Key = "stf_signin", Prompt = "prompt", Require = "require", Off = "off", Stale = "stale";

        public static readonly string[] Modes = { Prompt, Require, Off };

        public static string Mode(string stored)
        {
            string v = (stored ?? "").Trim().ToLowerInvariant();
            // Any unknown or blank value reads as prompt.
            return v == Require ? Require : v == Off ? Off : Prompt;
        }

        /// <summary>A legal stored value: one of the modes, or blank for the default.</summary>
        public static bool Valid(string v) { return Array.IndexOf(Modes, (v ?? "").Trim().ToLowerInvariant()) >= 0 || (v ?? "").Trim().Length == 0; }

        /// <summary>Punch state as the sign-in sees it: an open state older than the open-shift limit reads as stale.</summary>
        public static string Seen(string state, DateTimeOffset since, DateTimeOffset now)
        {
            // A stale state is neither open nor out, so OpenShift ignores it and a new in is not
            // refused.
            return (state == "in" || state == "break") && since != DateTimeOffset.MinValue && (now - since).TotalHours > Attendance.OpenLimitHours ? Stale : (state ?? "");
        }

        public static bool Open(string seen) { return seen == "in" || seen == "break"; }

        /// <summary>One branch's latest known punch state, for asking whether the employee already clocked in somewhere.</summary>
        public sealed class Where
        {
            public string Branch = "", Seen = "";
            public DateTimeOffset Since = DateTimeOffset.MinValue;
        }

        /// <summary>The latest open shift among these branches (newest start wins), null if none is open.</summary>
        public static Where OpenShift(IEnumerable<Where> branches)
        {
            Where open = null;
            if (branches != null)
                foreach (Where w in branches)
                    if (w != null && Open(w.Seen) && (open == null || w.Since > open.Since)) open = w;
            return open;
        }

        /// <summary>Why an in punch must wait, as its words key, or "": a shift is already running at this branch, or at another one.</summary>
        public static string CanStart(Where open, string branch)
        {
            if (open == null) return "";
            return open.Branch == branch ? "shift_already_in" : "shift_other_branch";
        }

        /// <summary>Whether this sign-in should offer the punch: the mode is not off, the person is an employee, and no shift of theirs is open.</summary>
        public static bool Ask(string mode, bool employee, Where open)
        {
            // A stale shift counts as not open, so the punch is offered again.
            return employee && Mode(mode) != Off && open == null;
        }

        /// <summary>Whether the switch in `require` refuses what the cashier came to do: only in require, only for an employee, and unless their shift is running at this branch.</summary>
        public static bool Blocks(string mode, bool employee, Where open, string branch)
        {
            if (Mode(mode) != ShiftStart.Require || !employee) return false;
            // An open shift at another branch still blocks in require mode.
            return open == null || open.Branch != branch;
        }

        /// <summary>How long this shift has been open, in whole minutes; 0 when it isn't open.</summary>
        public static long Minutes(Where open, DateTimeOffset now)
        {
            if (open == null || open.Since == DateTimeOffset.MinValue) return 0;
            double m = (now - open.Since).TotalMinutes;
            // A start in the future gives 0; partial minutes are dropped.
            return m < 0 ? 0 : (long)m;
        }
    }
}
