/*
 * Turns timesheet, commission and staff-ledger data into lists of TaxSection, each a titled table
 * or, with Pairs set, a two-column label/value block. Every label goes through the caller's t
 * lookup and every date or moment through the caller's formatter, so the sections hold text and
 * numbers ready for export. Timesheet and the single-person commission statement put a summary
 * block before their detail tables. Ledger gives one table whose last column is the running
 * balance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The timesheet, the commission statement (one person or everybody) and the staff
    /// ledger, shaped as export sections.</summary>
    public static class StaffExport
    {
        /// <summary>An unset time is blank, not 00:00.</summary>
        public static string Time(DateTime t)
        {
            // DateTime.MinValue marks a missing clock time, such as a day with no clock-out, so
            // the In or Out cell stays empty instead of showing midnight.
            return t == DateTime.MinValue ? "" : t.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>The day's flags, spelled out.</summary>
        public static string Flags(TimesheetDay d, Func<string, string> t)
        {
            var parts = new List<string>();
            // Each flag key is both the label key and the test below, so a late or early flag gets
            // its amount appended only when the matching LateBy or EarlyBy is positive.
            foreach (string f in d.FlagKeys())
            {
                string s = t(f);
                // The amount rides behind the label so the cell is self-contained.
                if (f == "stf_flag_late" && d.LateBy > 0) s += " " + Attendance.Hours(d.LateBy);
                if (f == "stf_flag_early" && d.EarlyBy > 0) s += " " + Attendance.Hours(d.EarlyBy);
                parts.Add(s);
            }
            // Being still on the clock is not one of the flag keys, so it is added last; with no
            // flags and not on the clock the cell is an empty string.
            if (d.OnClock) parts.Add(t("stf_on_clock"));
            return string.Join(", ", parts.ToArray());
        }

        public static List<TaxSection> Timesheet(Timesheet ts, Func<string, string> t, Func<DateTime, string> date)
        {
            var secs = new List<TaxSection>();

            // Pairs marks a label/value block: each row is two cells, the translated label and its
            // value.
            var head = new TaxSection { Key = "summary", Title = ts.Staff.Name, Pairs = true };
            head.Rows.Add(new object[] { t("stf_period"), date(ts.From) + " → " + date(ts.To) });
            head.Rows.Add(new object[] { t("stf_days_worked"), ts.DaysWorked });
            head.Rows.Add(new object[] { t("stf_hours"), Attendance.Hours(ts.Worked) });
            head.Rows.Add(new object[] { t("stf_overtime"), Attendance.Hours(ts.Overtime) });
            head.Rows.Add(new object[] { t("stf_breaks"), Attendance.Hours(ts.Breaks) });
            head.Rows.Add(new object[] { t("stf_flag_late"), ts.Late });
            head.Rows.Add(new object[] { t("stf_flag_early"), ts.Early });
            head.Rows.Add(new object[] { t("stf_flag_missing_out"), ts.Missing });
            head.Rows.Add(new object[] { t("stf_flag_absent"), ts.Absent });
            secs.Add(head);

            var days = new TaxSection { Key = "days", Title = t("stf_timesheet") };
            days.Columns = new string[] { t("stf_day"), t("stf_in"), t("stf_out"), t("stf_breaks"),
                t("stf_hours"), t("stf_overtime"), t("stf_flags") };
            // One row per day in ts.Days order, and the seven cells follow the seven columns
            // above.
            foreach (TimesheetDay d in ts.Days)
                days.Rows.Add(new object[] { date(d.Date), Time(d.FirstIn), Time(d.LastOut),
                    Attendance.Hours(d.Breaks), Attendance.Hours(d.Worked),
                    d.Overtime > 0 ? Attendance.Hours(d.Overtime) : "", Flags(d, t) });
            // The total row leaves the in, out and flags cells blank and takes its figures from
            // the timesheet's totals, not by adding the rows, so overtime shows here even when
            // every day cell was blank for zero.
            days.TotalRow = new object[] { t("stf_total"), "", "", Attendance.Hours(ts.Breaks),
                Attendance.Hours(ts.Worked), Attendance.Hours(ts.Overtime), "" };
            secs.Add(days);

            return secs;
        }

        public static string Pct(long hundredths)
        {
            // The "0.##" format drops trailing zeros, so 2.50 prints as "2.5%" and 3.00 as "3%".
            return Money.FromPctHundredths(hundredths).ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }

        public static List<TaxSection> Commission(CommissionReport rep, string staffId, Func<string, string> t, Func<DateTime, string> date)
        {
            var secs = new List<TaxSection>();
            // Inside this class the bare name Commission means this method, so the type is reached
            // through its namespace. A blank staffId, or a lookup that gives null, falls through
            // to the everybody table.
            CommissionRow one = Fmt.IsBlank(staffId) ? null : ZalteRio.Commission.Of(rep, staffId);

            if (one == null)
            {
                var people = new TaxSection { Key = "people",
                    Title = t("stf_commission") + " " + date(rep.From) + " → " + date(rep.To) };
                people.Columns = new string[] { t("stf_person"), t("stf_receipts"), t("stf_sales"),
                    t("stf_base"), t("stf_commission") };
                // Unassigned rows get a translated marker after the name, which keeps them apart
                // from a person of the same name.
                foreach (CommissionRow r in rep.Rows)
                    people.Rows.Add(new object[] { r.Unassigned ? r.Name + " (" + t("stf_unassigned") + ")" : r.Name,
                        r.Receipts, Money.FromMinor(r.Sales), Money.FromMinor(r.Base),
                        Money.FromMinor(r.Commission) });
                people.TotalRow = new object[] { t("stf_total"), rep.Receipts, Money.FromMinor(rep.Sales),
                    Money.FromMinor(rep.Base), Money.FromMinor(rep.Commission) };
                secs.Add(people);
                // The everybody view ends here; the three sections below are built only for a
                // found row.
                return secs;
            }

            var sum = new TaxSection { Key = "summary", Title = t("stf_statement") + " — " + one.Name, Pairs = true };
            sum.Rows.Add(new object[] { t("stf_period"), date(rep.From) + " → " + date(rep.To) });
            sum.Rows.Add(new object[] { t("stf_receipts"), one.Receipts });
            sum.Rows.Add(new object[] { t("stf_sales"), Money.FromMinor(one.Sales) });
            sum.Rows.Add(new object[] { t("stf_base"), Money.FromMinor(one.Base) });
            sum.Rows.Add(new object[] { t("stf_commission"), Money.FromMinor(one.Commission) });
            // One extra summary row per tier reached, with the tier key after the label and its
            // rate in percent.
            foreach (KeyValuePair<string, decimal> k in one.Tiers)
                sum.Rows.Add(new object[] { t("stf_tier_reached") + " " + k.Key,
                    k.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%" });
            secs.Add(sum);

            var rate = new TaxSection { Key = "rates", Title = t("stf_by_rate") };
            rate.Columns = new string[] { t("stf_rate"), t("stf_base"), t("stf_commission") };
            // Each rate entry holds base at index 0 and commission at index 1, in minor units; the
            // total row repeats the person's overall base and commission.
            foreach (KeyValuePair<long, long[]> k in one.ByRate)
                rate.Rows.Add(new object[] { Pct(k.Key), Money.FromMinor(k.Value[0]), Money.FromMinor(k.Value[1]) });
            rate.TotalRow = new object[] { t("stf_total"), Money.FromMinor(one.Base), Money.FromMinor(one.Commission) };
            secs.Add(rate);

            var bydays = new TaxSection { Key = "days", Title = t("stf_by_day") };
            bydays.Columns = new string[] { t("stf_day"), t("stf_sales"), t("stf_base") };
            // Day keys are date strings, parsed back to DateTime so the caller's formatter renders
            // them; each value holds sales at index 0 and base at index 1.
            foreach (KeyValuePair<string, long[]> k in one.ByDay)
                bydays.Rows.Add(new object[] { date(Fmt.ParseDate(k.Key)),
                    Money.FromMinor(k.Value[0]), Money.FromMinor(k.Value[1]) });
            secs.Add(bydays);

            return secs;
        }

        public static List<TaxSection> Ledger(StaffBalance b, Func<string, string> t, Func<DateTimeOffset, string> when)
        {
            var secs = new List<TaxSection>();
            var led = new TaxSection { Key = "ledger", Title = t("stf_ledger") + " — " + b.Name };
            led.Columns = new string[] { t("stf_when"), t("stf_entry"), t("stf_note"), t("stf_amount"), t("stf_balance") };
            // Lines come oldest first, each with the balance after that entry, so the last column
            // reads as a running balance. The entry label is looked up as "stf_kind_" plus the
            // kind.
            foreach (KeyValuePair<StaffEntry, long> r in b.Lines)
                led.Rows.Add(new object[] { when(r.Key.Moment), t("stf_kind_" + r.Key.Kind), r.Key.Note,
                    Money.FromMinor(r.Key.Signed), Money.FromMinor(r.Value) });
            led.TotalRow = new object[] { t("stf_balance"), "", "", "", Money.FromMinor(b.Balance) };
            secs.Add(led);
            return secs;
        }
    }
}
