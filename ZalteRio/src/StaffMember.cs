/*
 * Holds one team member and moves them to and from text of one JSON object per line. Credentials
 * are kept only as digests: SetPin salts and hashes a valid PIN through PasswordHash, CheckPin
 * verifies against it, and CardHashOf turns a card number into a scope-bound SHA-256 hex that
 * OfCard matches. ToJson writes the record with pay data optional, and ToPublicJson builds on it
 * to leave out pay and, unless asked, the digests. FromJson reads back with trimming, length caps
 * and per-field checks, so a bad field is dropped rather than the whole record; ParseLines and
 * Lines are the read and write ends of the stored list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>One team member: a name, the two credentials that can clock them in, a weekly schedule
    /// and (the only part that moves money) a pay rate.
    ///
    /// The PIN is stored salted and hashed; the card keeps only SHA-256(scope + "|" + digits), never
    /// the raw number.</summary>
    public sealed class StaffMember
    {
        /// <summary>
        /// Cap on name length, applied by FromJson through Cut.
        /// </summary>
        public const int MaxName = 60;

        public string Id = "";
        public string Name = "";
        public string Phone = "";
        public string Role = "";
        /// <summary>
        /// Kept as text, at most ten characters after FromJson.
        /// </summary>
        public string Start = "";

        /// <summary>Links to an existing user or driver account.</summary>
        public string UserId = "";
        public string DriverId = "";

        /// <summary>
        /// Salt and hash come from PasswordHash.Make together and are written and removed as a
        /// pair.
        /// </summary>
        public string PinSalt = "";
        public string PinHash = "";
        /// <summary>
        /// Empty means no card; CardHashOf gives "" for a number that is too short, which HasCard
        /// then reads as no card.
        /// </summary>
        public string CardHash = "";
        /// <summary>
        /// Only false is written out, and FromJson reads a missing flag as true.
        /// </summary>
        public bool Active = true;

        /// <summary>
        /// At most one window per weekday, sorted by Day, as FromJson builds it.
        /// </summary>
        public readonly List<ScheduleDay> Schedule = new List<ScheduleDay>();

        /// <summary>In minor units; 0 means not paid on the sheet.</summary>
        public long Salary;

        /// <summary>Commission rate in percent, two decimals: "2.5".</summary>
        public decimal? Commission;

        /// <summary>ISO date of the last edit.</summary>
        public string Upd = "";

        /// <summary>
        /// Whether a credential exists is judged by its digest alone.
        /// </summary>
        public bool HasPin { get { return PinHash.Length > 0; } }
        public bool HasCard { get { return CardHash.Length > 0; } }

        /// <summary>The schedule window for a weekday (Sunday is day 0), or null.</summary>
        public ScheduleDay ScheduleOf(DayOfWeek d)
        {
            // DayOfWeek numbers Sunday 0 through Saturday 6, the same range FromJson accepts for
            // d.
            foreach (ScheduleDay s in Schedule) if (s.Day == (int)d) return s;
            return null;
        }

        /// <summary>Hashes only a syntactically valid PIN.</summary>
        public bool SetPin(string pin)
        {
            // An invalid PIN leaves the existing salt and hash untouched and returns false.
            if (!ValidPin(pin)) return false;
            string salt, hash;
            PasswordHash.Make(pin, out salt, out hash);
            PinSalt = salt;
            PinHash = hash;
            return true;
        }

        /// <summary>Four to eight digits.</summary>
        public static bool ValidPin(string pin)
        {
            if (pin == null || pin.Length < 4 || pin.Length > 8) return false;
            // Example: "0123" passes, while "12a4" and "123" fail.
            foreach (char c in pin) if (c < '0' || c > '9') return false;
            return true;
        }

        public bool CheckPin(string pin)
        {
            // No stored PIN, or an empty attempt, fails before any hashing.
            if (!HasPin || string.IsNullOrEmpty(pin)) return false;
            return PasswordHash.Verify("pbkdf2", PinSalt, PinHash, pin);
        }

        /// <summary>Scope-bound card digest; a card number shorter than six digits gives "".</summary>
        public static string CardHashOf(string scope, string card)
        {
            // Example: a card that normalizes to "12345" is too short and gives "".
            string n = Cards.Normalize(card ?? "");
            if (n.Length < 6) return "";
            // The scope prefix makes the same card give a different digest under another scope.
            return TillSigning.Sha256Hex(Encoding.UTF8.GetBytes((scope ?? "") + "|" + n));
        }

        public JsonObj ToJson(bool payData)
        {
            var o = JsonText.Obj().Set("id", Id).Set("name", Name);
            if (Phone.Length > 0) o.Set("phone", Phone);
            if (Role.Length > 0) o.Set("role", Role);
            if (Start.Length > 0) o.Set("start", Start);
            if (UserId.Length > 0) o.Set("user", UserId);
            if (DriverId.Length > 0) o.Set("driver", DriverId);
            // The salt is written only together with a hash.
            if (PinHash.Length > 0) o.Set("pin_salt", PinSalt).Set("pin_hash", PinHash);
            if (CardHash.Length > 0) o.Set("card_hash", CardHash);
            if (!Active) o.Set("active", false);
            if (Schedule.Count > 0)
            {
                var days = new List<object>();
                // Times go out as HH:mm through Hm and come back through ParseHm in FromJson.
                foreach (ScheduleDay d in Schedule)
                    days.Add(JsonText.Obj().Set("d", d.Day).Set("from", ScheduleDay.Hm(d.From)).Set("to", ScheduleDay.Hm(d.To)));
                o.Set("sched", days);
            }
            // Salary and commission rate appear only when payData is true: Lines passes true,
            // ToPublicJson false.
            if (payData)
            {
                if (Salary > 0) o.Set("salary", Salary);
                // Invariant text with trailing zeros dropped, so 2.50 is written as "2.5".
                if (Commission.HasValue) o.Set("comm", Commission.Value.ToString("0.##", CultureInfo.InvariantCulture));
            }
            if (Upd.Length > 0) o.Set("upd", Upd);
            return o;
        }

        /// <summary>The public shape: no pay data, and unless asked for, the credential digests are
        /// replaced by has_pin and has_card.</summary>
        public JsonObj ToPublicJson(bool hashes)
        {
            JsonObj o = ToJson(false);
            // With hashes true the digests stay as ToJson wrote them; otherwise only the two
            // booleans remain.
            if (!hashes)
            {
                o.Remove("pin_salt");
                o.Remove("pin_hash");
                o.Remove("card_hash");
                o.Set("has_pin", HasPin).Set("has_card", HasCard);
            }
            return o;
        }

        public static StaffMember FromJson(object o)
        {
            if (o == null) return null;
            var s = new StaffMember();
            s.Id = Cut(JsonText.Str(o, "id"), 40);
            s.Name = Cut(JsonText.Str(o, "name"), MaxName);
            s.Phone = Cut(JsonText.Str(o, "phone"), 32);
            s.Role = Cut(JsonText.Str(o, "role"), 40);
            s.Start = Cut(JsonText.Str(o, "start"), 10);
            s.UserId = Cut(JsonText.Str(o, "user"), 40);
            s.DriverId = Cut(JsonText.Str(o, "driver"), 40);
            // Digests are neither trimmed nor cut, so they are kept exactly as read.
            s.PinSalt = JsonText.Str(o, "pin_salt");
            s.PinHash = JsonText.Str(o, "pin_hash");
            s.CardHash = JsonText.Str(o, "card_hash");
            s.Active = JsonText.Bool(o, "active", true);
            // A negative salary reads as 0, which means not paid on the sheet.
            s.Salary = Math.Max(0, JsonText.Long(o, "salary"));
            string c = JsonText.Str(o, "comm");
            decimal cv;
            // A rate that does not parse or lies outside 0 to 100 leaves Commission null instead
            // of rejecting the member.
            if (c.Length > 0 && decimal.TryParse(c, NumberStyles.Number, CultureInfo.InvariantCulture, out cv)
                && cv >= 0 && cv <= 100)
                s.Commission = cv;
            foreach (object d in JsonText.Arr(o, "sched"))
            {
                int day = JsonText.Int(d, "d", -1);
                int from = ScheduleDay.ParseHm(JsonText.Str(d, "from"));
                int to = ScheduleDay.ParseHm(JsonText.Str(d, "to"));
                // Drops a window with a day outside 0-6, an unreadable time, or from equal to to;
                // to before from is kept as a window past midnight.
                if (day < 0 || day > 6 || from < 0 || to < 0 || from == to) continue;
                if (s.ScheduleOf((DayOfWeek)day) != null) continue;      // one window per weekday
                s.Schedule.Add(new ScheduleDay { Day = day, From = from, To = to });
            }
            // Sorted by weekday, so Sunday comes first whatever order the file held.
            s.Schedule.Sort(delegate(ScheduleDay a, ScheduleDay b) { return a.Day.CompareTo(b.Day); });
            s.Upd = JsonText.Str(o, "upd");
            // The name is the one required field; an empty name discards the record.
            if (s.Name.Length == 0) return null;
            if (s.Id.Length == 0) s.Id = Ids.New();
            return s;
        }

        /// <summary>Trimmed, and cut to at most max characters.</summary>
        public static string Cut(string s, int max)
        {
            s = (s ?? "").Trim();
            // Example: Cut("  Ann Lee  ", 3) gives "Ann".
            return s.Length > max ? s.Substring(0, max) : s;
        }

        public static StaffMember Find(IEnumerable<StaffMember> list, string id)
        {
            // A null or empty id never matches, not even a member whose Id is empty.
            if (list != null && !string.IsNullOrEmpty(id))
                foreach (StaffMember s in list) if (s.Id == id) return s;
            return null;
        }

        public static StaffMember OfUser(IEnumerable<StaffMember> list, string userId)
        {
            if (list != null && !string.IsNullOrEmpty(userId))
                foreach (StaffMember s in list) if (s.UserId == userId) return s;
            return null;
        }

        /// <summary>The active member whose card digest matches, compared via TillSigning.SameHex.</summary>
        public static StaffMember OfCard(IEnumerable<StaffMember> list, string cardHash)
        {
            // Inactive members and members without a card are never matched.
            if (list != null && !string.IsNullOrEmpty(cardHash))
                foreach (StaffMember s in list)
                    if (s.Active && s.CardHash.Length > 0 && TillSigning.SameHex(s.CardHash, cardHash)) return s;
            return null;
        }

        /// <summary>Line-based reader: a bad line is skipped and a duplicate id is read once.</summary>
        public static List<StaffMember> ParseLines(IEnumerable<string> lines)
        {
            var list = new List<StaffMember>();
            if (lines == null) return list;
            foreach (string raw in lines)
            {
                string line = (raw ?? "").Trim();
                if (line.Length == 0 || line[0] != '{') continue;
                try
                {
                    StaffMember s = FromJson(JsonText.Parse(line));
                    // Find makes the first record with an id win; each check scans the list built
                    // so far.
                    if (s != null && Find(list, s.Id) == null) list.Add(s);
                }
                catch (FormatException) { }
            }
            return list;
        }

        public static string Lines(IEnumerable<StaffMember> list)
        {
            var b = new StringBuilder();
            // The header starts with '#', which ParseLines skips because it reads only lines that
            // open with '{'.
            b.Append("# staff: one JSON object per line (docs\\staff.md)\r\n");
            // Written with pay data, so a file from Lines keeps salary and commission rate.
            foreach (StaffMember s in list) b.Append(JsonText.Write(s.ToJson(true))).Append("\r\n");
            return b.ToString();
        }
    }
}
