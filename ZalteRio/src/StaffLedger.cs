/*
 * Keeps a money ledger per person: StaffEntry is one movement, read from and written to one JSON
 * object per line, StaffBalance is a position built from entries, and StaffLedger folds, checks
 * and words them. Reading normalizes amounts so that the sign comes from the kind, and Signed
 * turns each entry into its effect on what the business owes the person. Of keeps one person's
 * entries, orders them by time and adds up per-kind totals plus a running balance. Check says
 * whether a new entry may be posted given the existing ones, and DrawerNote words the cash-drawer
 * line for an advance or a settlement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>One money movement in the staff ledger.
    ///
    /// Amounts are stored positive, except an adjustment, which keeps its own sign, and the sign
    /// comes from the kind: a payout that arrives as "-5.00" is read as five units out.</summary>
    public sealed class StaffEntry
    {
        public string Id = "";
        public string Staff = "";
        public string Name = "";
        /// <summary>
        /// Default kind of a new entry; FromJson replaces it with the row's own kind and rejects an
        /// unknown one.
        /// </summary>
        public string Kind = "advance";
        /// <summary>
        /// Minor units. Positive for every kind but an adjustment, whose sign carries its meaning.
        /// </summary>
        public long Amount;
        /// <summary>
        /// ISO timestamp text; Moment parses it, and a row whose At does not parse is dropped on
        /// read.
        /// </summary>
        public string At = "";
        public string By = "";
        public string Note = "";
        /// <summary>
        /// Set when the movement went through the cash drawer; Check allows it only for an advance
        /// or a settlement.
        /// </summary>
        public bool Drawer;

        // Optional; written only when set.
        public string Shift = "";
        public string Branch = "";
        public string Period = "";

        public const string Advance = "advance";
        public const string Deduction = "deduction";
        public const string Commission = "commission";
        public const string Adjustment = "adjustment";
        /// <summary>A balance close-out paid with cash.</summary>
        public const string Settle = "settle";

        /// <summary>
        /// The set KnownKind accepts; a kind outside it makes FromJson return null and Check fail.
        /// </summary>
        public static readonly string[] Kinds = { Advance, Deduction, Commission, Adjustment, Settle };

        /// <summary>
        /// A null kind is compared as "", which is not in the list.
        /// </summary>
        public static bool KnownKind(string k) { return Array.IndexOf(Kinds, k ?? "") >= 0; }

        /// <summary>Only these two movements put cash through the drawer.</summary>
        public static bool MovesCash(string k) { return k == Advance || k == Settle; }

        /// <summary>What the balance gains. A commission adds and an adjustment adds with its own sign;
        /// an advance, a deduction and a settlement each reduce what the business owes the person.</summary>
        public long Signed
        {
            get
            {
                // Example: an adjustment of -500 gives -500, a deduction stored as 500 gives -500,
                // and an unknown kind gives 0 so it never moves the balance.
                switch (Kind)
                {
                    case Commission: return Amount;
                    case Adjustment: return Amount;
                    case Advance: case Deduction: case Settle: return -Math.Abs(Amount);
                    default: return 0;
                }
            }
        }

        public DateTimeOffset Moment
        {
            get
            {
                DateTimeOffset d;
                // MinValue is the not-parsed marker that FromJson tests for.
                return Stamps.TryParseIso(At, out d) ? d : DateTimeOffset.MinValue;
            }
        }

        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("name", Name)
                .Set("kind", Kind).Set("amount", Amount).Set("at", At);
            if (By.Length > 0) o.Set("by", By);
            if (Note.Length > 0) o.Set("note", Note);
            if (Drawer) o.Set("drawer", true);
            if (Shift.Length > 0) o.Set("shift", Shift);
            if (Branch.Length > 0) o.Set("branch", Branch);
            if (Period.Length > 0) o.Set("period", Period);
            return o;
        }

        public static StaffEntry FromJson(object o)
        {
            if (o == null) return null;
            var e = new StaffEntry
            {
                Id = StaffMember.Cut(JsonText.Str(o, "id"), 60),
                Staff = StaffMember.Cut(JsonText.Str(o, "staff"), 40),
                Name = StaffMember.Cut(JsonText.Str(o, "name"), 60),
                Kind = JsonText.Str(o, "kind"),
                Amount = JsonText.Long(o, "amount"),
                At = JsonText.Str(o, "at"),
                By = JsonText.Str(o, "by"),
                Note = StaffMember.Cut(JsonText.Str(o, "note"), 200),
                Drawer = JsonText.Bool(o, "drawer"),
                Shift = JsonText.Str(o, "shift"),
                Branch = JsonText.Str(o, "branch"),
                Period = JsonText.Str(o, "period")
            };
            // A row without a staff id, with an unknown kind or with an unreadable time is dropped
            // whole rather than half-read.
            if (e.Staff.Length == 0 || !KnownKind(e.Kind) || e.Moment == DateTimeOffset.MinValue)
                return null;
            // Example: a payout read as -500 becomes 500, and Signed restores the minus from the
            // kind.
            if (e.Kind != Adjustment) e.Amount = Math.Abs(e.Amount);
            // A missing id gets a fresh one, so the duplicate check in ParseLines and the
            // tie-break in Of have a value to compare.
            if (e.Id.Length == 0) e.Id = Ids.New();
            return e;
        }

        /// <summary>
        /// One JSON object per CRLF-ended line, the shape ParseLines reads back.
        /// </summary>
        public string Line() { return JsonText.Write(ToJson()) + "\r\n"; }

        /// <summary>One bad row is skipped, the rest arrive; a duplicate id is read once.</summary>
        public static List<StaffEntry> ParseLines(IEnumerable<string> lines)
        {
            var list = new List<StaffEntry>();
            if (lines == null) return list;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (string raw in lines)
            {
                string line = (raw ?? "").Trim();
                // Lines that do not open an object, such as blanks or comment lines, are passed
                // over.
                if (line.Length == 0 || line[0] != '{') continue;
                // A parse failure skips only this line.
                try
                {
                    StaffEntry e = FromJson(JsonText.Parse(line));
                    // ids.Add is false for an id already seen, so the first row with that id wins.
                    if (e != null && ids.Add(e.Id)) list.Add(e);
                }
                catch (FormatException) { }
            }
            return list;
        }
    }

    /// <summary>A person's running position, in oldest-first lines of (entry, balance after it).</summary>
    public sealed class StaffBalance
    {
        /// <summary>
        /// Per-kind totals of stored amounts, positive except Adjustments, which sums signed
        /// values; Balance is the net of Signed.
        /// </summary>
        public long Advances;
        public long Deductions;
        public long Commission;
        public long Adjustments;
        public long Settled;
        public long Balance;
        public string Staff = "";
        public string Name = "";
        /// <summary>
        /// Each pair is an entry and the balance after it, filled in time order by StaffLedger.Of.
        /// </summary>
        public readonly List<KeyValuePair<StaffEntry, long>> Lines = new List<KeyValuePair<StaffEntry, long>>();
    }

    public static class StaffLedger
    {
        public static StaffBalance Of(string staffId, string name, IEnumerable<StaffEntry> all)
        {
            var b = new StaffBalance { Staff = staffId ?? "", Name = name ?? "" };
            var rows = new List<StaffEntry>();
            if (all != null)
                foreach (StaffEntry e in all)
                    if (e != null && e.Staff == b.Staff) rows.Add(e);
            // Ordered by time, then by id ordinally for entries at the same moment, so the running
            // balance comes out the same whatever order the entries arrived in.
            rows.Sort(delegate(StaffEntry x, StaffEntry y)
            {
                int c = x.Moment.CompareTo(y.Moment);
                return c != 0 ? c : string.CompareOrdinal(x.Id, y.Id);
            });
            foreach (StaffEntry e in rows)
            {
                switch (e.Kind)
                {
                    case StaffEntry.Advance: b.Advances += e.Amount; break;
                    case StaffEntry.Deduction: b.Deductions += e.Amount; break;
                    case StaffEntry.Commission: b.Commission += e.Amount; break;
                    case StaffEntry.Adjustment: b.Adjustments += e.Amount; break;
                    case StaffEntry.Settle: b.Settled += e.Amount; break;
                }
                // Example: a commission of 10000 then an advance of 3000 gives line balances 10000
                // and 7000, with Commission 10000 and Advances 3000.
                b.Balance += e.Signed;
                b.Lines.Add(new KeyValuePair<StaffEntry, long>(e, b.Balance));
            }
            return b;
        }

        /// <summary>Why a movement may not be posted, as a label key, or "" when it may. A commission is
        /// posted once per period.</summary>
        public static string Check(StaffEntry e, IEnumerable<StaffEntry> existing)
        {
            // The checks run in order and the first failing one names the error.
            if (e == null || !StaffEntry.KnownKind(e.Kind)) return "stf_err_kind";
            // An adjustment may be negative but not zero; every other kind needs a positive
            // amount.
            if (e.Kind == StaffEntry.Adjustment ? e.Amount == 0 : e.Amount <= 0) return "stf_err_amount";
            if (e.Drawer && !StaffEntry.MovesCash(e.Kind)) return "stf_err_kind";
            // One commission per person per period: an existing entry with the same staff, kind
            // and period means it is already posted.
            if (e.Kind == StaffEntry.Commission)
            {
                if (Fmt.IsBlank(e.Period)) return "stf_err_period";
                if (existing != null)
                    foreach (StaffEntry x in existing)
                        if (x.Staff == e.Staff && x.Kind == StaffEntry.Commission && x.Period == e.Period)
                            return "stf_err_posted";
            }
            return "";
        }

        public static string DrawerNote(StaffEntry e, Func<string, string> t)
        {
            string key = e.Kind == StaffEntry.Settle ? "stf_drawer_settle" : "stf_drawer_advance";
            string pattern = t(key);
            // A missing translation, or one without the {0} slot, falls back to "{0}", so the note
            // is at least the person's name.
            string line = string.IsNullOrEmpty(pattern) || pattern.IndexOf("{0}", StringComparison.Ordinal) < 0
                ? "{0}" : pattern;
            return string.Format(CultureInfo.InvariantCulture, line, e.Name);
        }
    }
}
