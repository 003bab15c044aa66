/*
 * Models attendance punching: settings read from key-value text, puncher records and raw punches
 * stored as one JSON object per line, review and enrolment records, and the rules that turn raw
 * punches into register entries. PunchRules.Apply is the core path. It sorts a batch of RawPunch
 * values by instant and maps each card code to a staff member through AttMapping.Resolve. It then
 * screens each punch for earlier batches, a blocked device, age, future time and repeat taps, and
 * picks a register kind from the device's meaning and the staff member's current state. Apply
 * touches no disk or clock, so callers pass settings, device, staff, files, existing punches, done
 * keys, zone and now through PunchRules.Input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>Attendance device settings from one kv file.</summary>
    public sealed class AttSettings
    {
        public bool On;
        /// <summary>
        /// Seconds on either side of an existing punch for the same staff member within which a new
        /// tap counts as a repeat. From clamps it to 0..600; at 0 only a tap at the very same
        /// instant is a repeat.
        /// </summary>
        public int DedupeSec = 60;
        /// <summary>Keep punch photos this many days.</summary>
        public int PhotoDays = 30;
        public bool Photos;
        /// <summary>Minutes after midnight that an attendance day starts, so a night shift
        /// stays one day. 0 keeps the calendar day.</summary>
        public int DayStart = 240;
        /// <summary>Reject puncher-clock times this far ahead of our clock.</summary>
        public int FutureMin = 15;
        /// <summary>Alert when a device has been silent for this long. 5-1440.</summary>
        public int OfflineMin = 30;

        /// <summary>
        /// Builds settings from a key-value map. A null map or a missing key gives the field's
        /// default, and every number is clamped to its range by Int.
        /// </summary>
        public static AttSettings From(IDictionary<string, string> kv)
        {
            var s = new AttSettings();
            // G trims the value and turns a null map, a missing key or a null value into the empty
            // string, so later steps never see null.
            Func<string, string> G = k => kv != null && kv.TryGetValue(k, out var v) && v != null ? v.Trim() : "";
            // Only the exact text "1" switches a flag on; "true", "yes" or "on" leave it off.
            s.On = G("att_on") == "1";
            s.Photos = G("att_photos") == "1";
            // Example: att_dedupe_sec "900" clamps to 600, "-5" clamps to 0, and "abc" or an empty
            // value falls back to 60.
            s.DedupeSec = Int(G("att_dedupe_sec"), 60, 0, 600);
            s.PhotoDays = Int(G("att_photo_days"), 30, 1, 365);
            // Values above 720 clamp to 720, so the attendance day never starts later than noon.
            s.DayStart = Int(G("att_day_start"), 240, 0, 720);
            s.FutureMin = Int(G("att_future_min"), 15, 0, 1440);
            s.OfflineMin = Int(G("att_offline_min"), 30, 5, 1440);
            return s;
        }

        /// <summary>
        /// Writes the settings back under the same keys From reads, with invariant-culture numbers
        /// and "1"/"0" flags, so From(ToMap()) gives back equal values.
        /// </summary>
        public Dictionary<string, string> ToMap()
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "att_on", On ? "1" : "0" },
                { "att_photos", Photos ? "1" : "0" },
                { "att_dedupe_sec", DedupeSec.ToString(CultureInfo.InvariantCulture) },
                { "att_photo_days", PhotoDays.ToString(CultureInfo.InvariantCulture) },
                { "att_day_start", DayStart.ToString(CultureInfo.InvariantCulture) },
                { "att_future_min", FutureMin.ToString(CultureInfo.InvariantCulture) },
                { "att_offline_min", OfflineMin.ToString(CultureInfo.InvariantCulture) },
            };
        }

        /// <summary>
        /// Parses an integer for From: empty or unparseable text yields def, and anything else is
        /// clamped into min..max. NumberStyles.Integer allows surrounding whitespace and a leading
        /// sign but no separators. A value too large for int fails to parse and gives def, not max.
        /// </summary>
        static int Int(string v, int def, int min, int max)
        {
            if (v.Length == 0) return def;
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return def;
            return Math.Max(min, Math.Min(max, n));
        }
    }

    /// <summary>
    /// One puncher. Serial is the approved identity a panel must present, SeenSerial the last one heard.
    /// </summary>
    public sealed class AttDevice
    {
        public string Id = "";
        public string Name = "";
        public string Brand = "";
        public string Model = "";
        public string Branch = "main";
        public string Zone = "";                  // time zone id; empty = none set
        /// <summary>
        /// FromJson keeps only "push", "bridge", "file" or "hook"; anything else loads as "push".
        /// </summary>
        public string Route = "push";
        public string Serial = "";
        public string SeenSerial = "";
        /// <summary>
        /// FromJson keeps only "new", "waiting", "ok" or "blocked". "blocked" makes
        /// PunchRules.Apply refuse every punch from the device, and "ok" with a non-empty Serial
        /// makes the device Approved.
        /// </summary>
        public string Status = "new";
        public string Channel = "";
        /// <summary>
        /// Steers PunchRules.Kind, which handles "in", "out", "first_last" and "status" itself and
        /// hands any other value to Attendance.NextKind. FromJson loads a value missing from
        /// AttKeys.Meanings as "status".
        /// </summary>
        public string Meaning = "status";
        /// <summary>
        /// When false, punches that pass every check are still built, but their outcome is Held
        /// rather than Applied.
        /// </summary>
        public bool Trusted = true;
        public bool Photos;
        public int Users;
        public string Since = "";                 // punches dated before this day count as old
        public string LastSeen = "";
        public string LastPunch = "";
        public string Firmware = "";
        public string Note = "";
        public string AttStamp = "0";
        public string OpStamp = "0";
        public string DeviceClock = "";
        /// <summary>
        /// Written to JSON as "drift" only when non-zero.
        /// </summary>
        public int DriftSec;
        public string Upd = "";
        public string By = "";

        /// <summary>True once the panel's identity is pinned.</summary>
        public bool Approved { get { return Status == "ok" && Serial.Length > 0; } }

        /// <summary>
        /// Always writes id, name, brand, model, branch, route, status, meaning and trusted. Every
        /// other text field is written only when non-empty, and photos, users and drift only when
        /// set. AttStamp and OpStamp default to "0", which is not empty, so they are written too.
        /// </summary>
        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("id", Id).Set("name", Name).Set("brand", Brand).Set("model", Model)
                .Set("branch", Branch).Set("route", Route).Set("status", Status).Set("meaning", Meaning)
                .Set("trusted", Trusted);
            Action<string, string> put = (k, v) => { if (!string.IsNullOrEmpty(v)) o.Set(k, v); };
            put("zone", Zone); put("serial", Serial); put("seen_serial", SeenSerial); put("channel", Channel);
            put("since", Since); put("last_seen", LastSeen); put("last_punch", LastPunch); put("firmware", Firmware);
            put("note", Note); put("att_stamp", AttStamp); put("op_stamp", OpStamp); put("device_clock", DeviceClock);
            put("upd", Upd); put("by", By);
            if (Photos) o.Set("photos", true);
            if (Users > 0) o.Set("users", Users);
            if (DriftSec != 0) o.Set("drift", DriftSec);
            return o;
        }

        /// <summary>
        /// Rebuilds a device from a parsed JSON object. Text fields go through HrKeys.Cut with a
        /// per-field limit, serials through CleanSerial, and Since through HrKeys.ParseDay and
        /// HrKeys.Day. It returns null only for a null object.
        /// </summary>
        public static AttDevice FromJson(object o)
        {
            if (o == null) return null;
            var d = new AttDevice
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 60),
                Brand = HrKeys.Cut(JsonText.Str(o, "brand"), 40),
                Model = HrKeys.Cut(JsonText.Str(o, "model"), 60),
                Branch = HrKeys.Cut(JsonText.Str(o, "branch", "main"), 40),
                Zone = HrKeys.Cut(JsonText.Str(o, "zone"), 60),
                Serial = CleanSerial(JsonText.Str(o, "serial")),
                SeenSerial = CleanSerial(JsonText.Str(o, "seen_serial")),
                Channel = HrKeys.Cut(JsonText.Str(o, "channel"), 64),
                Trusted = JsonText.Bool(o, "trusted", true),
                Photos = JsonText.Bool(o, "photos"),
                Since = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "since"))),
                LastSeen = JsonText.Str(o, "last_seen"),
                LastPunch = JsonText.Str(o, "last_punch"),
                Firmware = HrKeys.Cut(JsonText.Str(o, "firmware"), 60),
                Note = HrKeys.Cut(JsonText.Str(o, "note"), 300),
                AttStamp = HrKeys.Cut(JsonText.Str(o, "att_stamp", "0"), 20),
                OpStamp = HrKeys.Cut(JsonText.Str(o, "op_stamp", "0"), 20),
                Users = JsonText.Int(o, "users", 0),
                DeviceClock = HrKeys.Cut(JsonText.Str(o, "device_clock"), 20),
                DriftSec = JsonText.Int(o, "drift", 0),
                Upd = JsonText.Str(o, "upd"),
                By = HrKeys.Cut(JsonText.Str(o, "by"), 60),
            };
            // Enumerated fields are checked against fixed lists, so a hand-edited line cannot load
            // an unknown route, status or meaning.
            var route = JsonText.Str(o, "route");
            d.Route = route == "bridge" || route == "file" || route == "hook"
                ? route : "push";
            var status = JsonText.Str(o, "status");
            d.Status = status == "waiting" || status == "ok" || status == "blocked"
                ? status : "new";
            var meaning = JsonText.Str(o, "meaning");
            d.Meaning = Array.IndexOf(AttKeys.Meanings, meaning) >= 0 ? meaning : "status";
            if (d.Branch.Length == 0) d.Branch = "main";
            // A line without an id gets a value from Ids.New() at load time, and ParseLines then
            // keys the device by that new id.
            if (d.Id.Length == 0) d.Id = Ids.New();
            return d;
        }

        /// <summary>Letters, digits, '-' and '_' only, uppercase, at most 40.</summary>
        public static string CleanSerial(string s)
        {
            var b = new StringBuilder();
            foreach (var ch in (s ?? "").Trim())
            {
                // Example: " ab-12 c/x " becomes "AB-12CX". The spaces and slash are dropped and
                // letters are upper-cased with the invariant culture. char.IsLetterOrDigit also
                // lets through non-ASCII letters and digits.
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') b.Append(char.ToUpperInvariant(ch));
            }
            // The 40-character limit applies after filtering, so dropped characters do not count
            // toward it.
            return b.Length > 40 ? b.ToString(0, 40) : b.ToString();
        }

        /// <summary>
        /// Returns the message key of the first problem found, or the empty string when name, brand
        /// and zone pass. An empty zone is allowed.
        /// </summary>
        public string Check()
        {
            if (Name.Length == 0) return "att_err_name";
            if (Brand.Length == 0) return "att_err_brand";
            if (Zone.Length > 0)
            {
                // The zone id is valid only if the system time zone store finds it. Any exception,
                // not only the not-found one, is reported as att_err_zone.
                try { TimeZoneInfo.FindSystemTimeZoneById(Zone); }
                catch (Exception) { return "att_err_zone"; }
            }
            return "";
        }

        /// <summary>
        /// Linear search that returns the first device with this exact, case-sensitive id. It
        /// returns null for a null list, an empty id or no match.
        /// </summary>
        public static AttDevice Find(IEnumerable<AttDevice> list, string id)
        {
            if (list != null && !string.IsNullOrEmpty(id))
                foreach (var d in list) if (d.Id == id) return d;
            return null;
        }

        /// <summary>
        /// Reads the device file. Blank lines and lines not starting with '{', such as the '#'
        /// header written by Lines, are skipped, and a line that fails with FormatException is
        /// dropped; other exception types are not caught. When two lines share an id, the later one
        /// wins but keeps the first one's place, so lines A1, B, A2 give [A2, B].
        /// </summary>
        public static List<AttDevice> ParseLines(IEnumerable<string> lines)
        {
            var byId = new Dictionary<string, AttDevice>(StringComparer.Ordinal);
            var order = new List<string>();
            if (lines != null)
                foreach (var l in lines)
                {
                    var t = (l ?? "").Trim();
                    if (t.Length == 0 || t[0] != '{') continue;
                    try
                    {
                        var d = FromJson(JsonText.Parse(t));
                        if (d == null) continue;
                        if (!byId.ContainsKey(d.Id)) order.Add(d.Id);
                        byId[d.Id] = d;
                    }
                    catch (FormatException) { }
                }
            var sorted = new List<AttDevice>();
            foreach (var id in order) sorted.Add(byId[id]);
            return sorted;
        }

        public static string Lines(IEnumerable<AttDevice> list)
        {
            // Writes the inverse of ParseLines: a '#' header line, then one JSON object per device
            // in list order, each ended with CRLF.
            var b = new StringBuilder("# attendance devices: one JSON object per line (docs\\attendance-devices.md)\r\n");
            foreach (var d in list) b.Append(JsonText.Write(d.ToJson())).Append("\r\n");
            return b.ToString();
        }
    }

    /// <summary>
    /// One decoded punch, kept even before it can be applied. The card number is the identity
    /// that maps it to an employee.
    /// </summary>
    public sealed class RawPunch
    {
        /// <summary>
        /// Status flag codes a panel attaches to a tap. ByStatus folds the overtime flags into
        /// plain in and out, and NoStatus means no flag was sent.
        /// </summary>
        public const int CheckIn = 0;
        public const int CheckOut = 1;
        public const int BreakOut = 2;
        public const int BreakIn = 3;
        public const int OvertimeIn = 4;
        public const int OvertimeOut = 5;
        public const int NoStatus = -1;

        public string Device = "";
        public string Serial = "";
        public string Code = "";                  // card / badge number
        public string DeviceTime = "";            // wall-clock yyyy-MM-dd HH:mm:ss, no offset
        public string Zone = "";                  // zone for DeviceTime
        /// <summary>
        /// ISO text read by Moment; FromJson drops a punch whose At does not parse.
        /// </summary>
        public string At = "";                    // the punch's instant
        public int Status = NoStatus;             // 0..5; -1 = no status flag pressed
        public string Via = "device";
        public string Source = "push";
        public string Received = "";
        public string Name = "";                  // name as the puncher knows it, if any
        public string Photo = "";                  // saved image name
        public string Applied = "";                // punch id it became; empty = held / skipped
        /// <summary>
        /// Parses At on every read. An unparseable value gives DateTimeOffset.MinValue, which sorts
        /// first in PunchRules.Apply and makes FromJson reject the punch.
        /// </summary>
        public System.DateTimeOffset Moment
        {
            get
            {
                if (!Stamps.TryParseIso(At, out var d)) return DateTimeOffset.MinValue;
                return d;
            }
        }
        /// <summary>Read-only convenience for the server; not part of the stored JSON.</summary>
        public string Key
        {
            // Identity of one tap: serial, code, the instant in UTC to the second, and status,
            // joined by '#'. Two At texts for one instant in different offsets give the same key,
            // sub-second differences are lost, and an unparsed At becomes "0". Apply uses the key
            // for the Done set, as the sort tie-break and as the new Punch's Raw.
            get
            {
                var t = Moment;
                return Serial + "#" + Code + "#"
                    + (t == DateTimeOffset.MinValue ? "0" : t.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture))
                    + "#" + Status.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// dev, sn, code, dt, at, status, via and src are always written; zone, rcv, name, photo
        /// and applied only when non-empty.
        /// </summary>
        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("dev", Device).Set("sn", Serial).Set("code", Code)
                .Set("dt", DeviceTime).Set("at", At).Set("status", Status)
                .Set("via", Via).Set("src", Source);
            if (Zone.Length > 0) o.Set("zone", Zone);
            if (Received.Length > 0) o.Set("rcv", Received);
            if (Name.Length > 0) o.Set("name", Name);
            if (Photo.Length > 0) o.Set("photo", Photo);
            if (Applied.Length > 0) o.Set("applied", Applied);
            return o;
        }

        /// <summary>
        /// Returns null for a null object, an empty cleaned code or an At that Moment cannot parse,
        /// so every loaded raw has a card code and an instant. Status defaults to NoStatus but is
        /// not range-checked. The dt limit of 19 is the length of yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static RawPunch FromJson(object o)
        {
            if (o == null) return null;
            var r = new RawPunch
            {
                Device = HrKeys.Cut(JsonText.Str(o, "dev"), 40),
                Serial = AttDevice.CleanSerial(JsonText.Str(o, "sn")),
                Code = CleanCode(JsonText.Str(o, "code")),
                DeviceTime = HrKeys.Cut(JsonText.Str(o, "dt"), 19),
                Zone = HrKeys.Cut(JsonText.Str(o, "zone"), 60),
                At = JsonText.Str(o, "at"),
                Status = JsonText.Int(o, "status", NoStatus),
                Via = HrKeys.Cut(JsonText.Str(o, "via", "device"), 20),
                Source = HrKeys.Cut(JsonText.Str(o, "src", "push"), 10),
                Received = JsonText.Str(o, "rcv"),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 60),
                Photo = HrKeys.Cut(JsonText.Str(o, "photo"), 64),
                Applied = HrKeys.Cut(JsonText.Str(o, "applied"), 60),
            };
            if (r.Code.Length == 0 || r.Moment == DateTimeOffset.MinValue) return null;
            return r;
        }

        /// <summary>
        /// Letters, digits, '-', '_' and '.' only; an all-digit code loses its leading zeros, so
        /// 00012345, 12345 and ' 12345 ' are one card.
        /// </summary>
        public static string CleanCode(string s)
        {
            var b = new StringBuilder();
            foreach (var ch in (s ?? "").Trim())
            {
                // Unlike CleanSerial, case is kept and '.' is also allowed.
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.') b.Append(ch);
            }
            var code = b.ToString();
            // Example: "00012345" becomes "12345". "000" stays "000" because stripping would leave
            // nothing, and "A0012" keeps its zeros because it is not all ASCII digits.
            var digits = code.TrimStart('0');
            if (digits.Length > 0 && IsDigits(code)) code = digits;
            // The 24-character limit applies after zero stripping, so a long zero-padded number
            // keeps its significant digits.
            return code.Length > 24 ? code.Substring(0, 24) : code;
        }

        /// <summary>
        /// Only ASCII '0' to '9' count, unlike char.IsDigit; null or empty gives false.
        /// </summary>
        public static bool IsDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var ch in s) if (ch < '0' || ch > '9') return false;
            return true;
        }

        /// <summary>
        /// Read a puncher's own wall clock in the given zone. A skipped hour moves forward one
        /// hour; a repeated one takes the last listed offset.
        /// </summary>
        public static bool Instant(string deviceTime, TimeZoneInfo zone, out DateTimeOffset at)
        {
            at = DateTimeOffset.MinValue;
            // A 'T' separator is replaced by a space first, so "yyyy-MM-ddTHH:mm:ss" reads like
            // the first format. The other formats cover slashes, day-first dates, missing seconds
            // and single-digit parts. Parsing is exact, so any other shape returns false with at
            // left at MinValue.
            if (!DateTime.TryParseExact((deviceTime ?? "").Trim().Replace('T', ' '),
                new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy/MM/dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "yyyy-M-d H:m:s", "yyyy-M-d H:m" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return false;
            // Unspecified kind makes TimeZoneInfo treat the value as wall-clock time in the given
            // zone rather than as machine-local or UTC.
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
            // A null zone reads the clock as UTC.
            zone = zone ?? TimeZoneInfo.Utc;
            // Example: in a zone that jumps from 02:00 to 03:00, a reading of 02:30 does not exist
            // and becomes 03:30.
            if (zone.IsInvalidTime(dt)) dt = dt.AddHours(1);
            // In a repeated hour the reading maps to two offsets, and the last entry of the
            // GetAmbiguousTimeOffsets array is used.
            var off = zone.IsAmbiguousTime(dt)
                ? zone.GetAmbiguousTimeOffsets(dt)[zone.GetAmbiguousTimeOffsets(dt).Length - 1]
                : zone.GetUtcOffset(dt);
            at = new DateTimeOffset(dt, off);
            return true;
        }

        /// <summary>Label key for a status flag; empty when unknown.</summary>
        public static string StatusKey(int status)
        {
            // Label keys for the six flags; NoStatus and any other value give the empty string.
            switch (status)
            {
                case CheckIn: return "att_st_in";
                case CheckOut: return "att_st_out";
                case BreakOut: return "att_st_break_out";
                case BreakIn: return "att_st_break_in";
                case OvertimeIn: return "att_st_ot_in";
                case OvertimeOut: return "att_st_ot_out";
                default: return "";
            }
        }
    }

    /// <summary>A punch held for review.</summary>
    public sealed class AttHolding
    {
        public string Device = "";
        public string Code = "";                  // normalised card number
        public string Name = "";
        public string FirstSeen = "";
        public string LastSeen = "";
        public int Count;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("dev", Device).Set("code", Code).Set("name", Name)
                .Set("first", FirstSeen).Set("last", LastSeen).Set("count", Count);
        }

        /// <summary>
        /// Returns null when the cleaned code is empty. Device is read as stored, while Name goes
        /// through HrKeys.Cut with a limit of 60.
        /// </summary>
        public static AttHolding FromJson(object o)
        {
            if (o == null) return null;
            var h = new AttHolding
            {
                Device = JsonText.Str(o, "dev"),
                Code = RawPunch.CleanCode(JsonText.Str(o, "code")),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 60),
                FirstSeen = JsonText.Str(o, "first"),
                LastSeen = JsonText.Str(o, "last"),
                Count = JsonText.Int(o, "count", 0),
            };
            return h.Code.Length == 0 ? null : h;
        }
    }

    /// <summary>
    /// A card the puncher itself holds.
    /// </summary>
    public sealed class AttDeviceUser
    {
        public string Device = "";
        public string Code = "";                  // normalised card number
        public string Name = "";
        public string Card = "";                  // raw enrolment number, may be richer

        /// <summary>
        /// card is written only when non-empty.
        /// </summary>
        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("dev", Device).Set("code", Code).Set("name", Name);
            if (Card.Length > 0) o.Set("card", Card);
            return o;
        }

        /// <summary>
        /// Returns null when the cleaned code is empty, so every loaded user has a card code to
        /// match punches against.
        /// </summary>
        public static AttDeviceUser FromJson(object o)
        {
            if (o == null) return null;
            var u = new AttDeviceUser
            {
                Device = JsonText.Str(o, "dev"),
                Code = RawPunch.CleanCode(JsonText.Str(o, "code")),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 60),
                Card = HrKeys.Cut(JsonText.Str(o, "card"), 40),
            };
            return u.Code.Length == 0 ? null : u;
        }
    }

    /// <summary>How a card number became an employee.</summary>
    public static class AttMapping
    {
        /// <summary>
        /// Who owns this card: the first employee file whose device code matches it.
        /// </summary>
        public static StaffMember Resolve(string code, IEnumerable<StaffMember> people,
            IEnumerable<HrEmployee> files)
        {
            // Both the punch code and each file's DeviceCode pass through CleanCode, so a file
            // holding "00012345" owns punches carrying "12345".
            code = RawPunch.CleanCode(code);
            if (code.Length == 0) return null;
            if (files != null)
                foreach (var e in files)
                    if (e.DeviceCode.Length > 0 && RawPunch.CleanCode(e.DeviceCode) == code)
                        return StaffMember.Find(people, e.StaffId);
            return null;
        }

        /// <summary>
        /// Active unmapped staff whose roster name matches a punch name, for the enrol screen.
        /// An exact match comes first; otherwise any shared word of three or more characters.
        /// </summary>
        public static List<StaffMember> Suggest(string deviceName, IEnumerable<StaffMember> people,
            IEnumerable<HrEmployee> files)
        {
            var hits = new List<StaffMember>();
            var want = Fold(deviceName);
            // An empty name, or one made only of symbols, gives no suggestions.
            if (want.Length == 0 || people == null) return hits;
            var words = want.Split(' ');
            foreach (var p in people)
            {
                if (!p.Active) continue;
                var f = HrEmployee.Find(files, p.Id);
                // Staff whose file already has a device code are left out.
                if (f != null && f.DeviceCode.Length > 0) continue;
                var have = Fold(p.Name);
                // Exact folded matches are inserted at the front, so with several exact matches
                // the last one found comes first. Word matches follow in roster order.
                if (have == want) { hits.Insert(0, p); continue; }
                foreach (var w in words)
                {
                    // Padding both sides with spaces makes this a whole-word test. "dev
                    // room-north" gives the word "north", which matches a roster name "North Gate"
                    // but not "Northgate"; words under three characters are ignored.
                    if (w.Length >= 3 && (" " + have + " ").Contains(" " + w + " ")) { hits.Add(p); break; }
                }
            }
            return hits;
        }

        /// <summary>
        /// Lower-cases, turns every character that is not a letter or digit into a space, and
        /// collapses runs of spaces, so "Dev  Room-North!" folds to "dev room north".
        /// </summary>
        static string Fold(string s)
        {
            var b = new StringBuilder();
            foreach (var ch in (s ?? "").ToLowerInvariant()) b.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            return string.Join(" ", b.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    /// <summary>One punch's fate.</summary>
    public sealed class PunchDecision
    {
        public const string Applied = "applied";   // in the register
        public const string Held = "hold";          // device not trusted
        public const string Unmapped = "unmapped";  // nobody owns the card yet
        public const string Duplicate = "dup";      // repeat tap inside att_dedupe_sec / same state already true
        public const string Future = "future";      // device clock too far ahead of ours
        public const string Old = "old";            // before the device was listed
        public const string Done = "done";          // seen in an earlier batch
        public const string Blocked = "blocked";    // device blocked

        public RawPunch Raw;
        public Punch Punch;                          // null unless Applied or Held
        public StaffMember Staff;                    // null when unmapped
        /// <summary>
        /// One of the constants above; Apply sets it on every decision it returns.
        /// </summary>
        public string Outcome = "";
        public string Why = "";                      // short reason, for the report line
    }

    /// <summary>
    /// The whole attendance decision tree, with no file, no clock and no device in it. The
    /// caller only supplies facts and stores results.
    /// </summary>
    public static class PunchRules
    {
        /// <param name="raws">New raws, any order. They are sorted by instant, then by key.</param>
        public static List<PunchDecision> Apply(Input i, IEnumerable<RawPunch> raws)
        {
            // Returns an empty list when the input, its device or raws is null. Otherwise it
            // returns one decision per raw in sorted order, including raws that are skipped.
            var result = new List<PunchDecision>();
            if (i == null || i.Device == null || raws == null) return result;
            var list = new List<RawPunch>(raws);
            // Sorting by instant makes one staff member's punches get judged in time order even
            // when a batch arrives shuffled. The Key tie-break gives same-instant punches a fixed
            // order.
            list.Sort((a, b) =>
            {
                var c = a.Moment.CompareTo(b.Moment);
                return c == 0 ? string.CompareOrdinal(a.Key, b.Key) : c;
            });
            // A Since that HrKeys.ParseDay turns into DateTime.MinValue disables the Old check
            // below.
            var since = HrKeys.ParseDay(i.Device.Since);
            var zone = i.Zone ?? TimeZoneInfo.Utc;

            // Live state per staff id, so two punches in one body are judged in order.
            var history = new Dictionary<string, List<Punch>>(StringComparer.Ordinal);
            // History is seeded from Attendance.Effective over the existing register and grouped
            // by staff id. Punches built in this batch are added to it as the loop runs.
            foreach (var p in Attendance.Effective(i.Existing)) Add(history, p);

            foreach (var r in list)
            {
                var d = new PunchDecision { Raw = r };
                result.Add(d);
                // Checks run in this order and the first hit decides: earlier batch, blocked
                // device, unmapped card, before Since, too far ahead, repeat tap, no allowed kind.
                if (i.Done.Contains(r.Key)) { d.Outcome = PunchDecision.Done; continue; }
                if (i.Device.Status == "blocked") { d.Outcome = PunchDecision.Blocked; continue; }
                var staff = AttMapping.Resolve(r.Code, i.People, i.Files);
                if (staff == null) { d.Outcome = PunchDecision.Unmapped; continue; }
                d.Staff = staff;
                var when = r.Moment;
                // The Old test compares Since with the date Stamps.Local gives for the punch in
                // the device zone, not with its attendance day.
                var day = Stamps.Local(TimeZoneInfo.ConvertTime(when, zone));
                if (since != DateTime.MinValue && day.Date < since) { d.Outcome = PunchDecision.Old; continue; }
                // Example: with FutureMin 15, a punch 16 minutes ahead of Now is Future and one 15
                // minutes ahead passes. An unset Now (MinValue) turns the check off.
                if (i.Now != DateTimeOffset.MinValue && (when - i.Now).TotalMinutes > i.Settings.FutureMin)
                { d.Outcome = PunchDecision.Future; continue; }

                if (!history.TryGetValue(staff.Id, out var past)) past = new List<Punch>();
                var effective = new List<Punch>();
                Punch prior = null, near = null;
                foreach (var q in past)
                {
                    // effective holds only the punches at or before this tap, and prior is the
                    // latest of them. near is the closest punch on either side, so a tap just
                    // before an already recorded later punch can also be a repeat.
                    if (q.Moment <= when) { effective.Add(q); if (prior == null || q.Moment > prior.Moment) prior = q; }
                    if (near == null || Math.Abs((q.Moment - when).TotalSeconds) < Math.Abs((near.Moment - when).TotalSeconds))
                        near = q;
                }
                // Example: with DedupeSec 60, a tap 45 seconds before or after an existing punch
                // is Duplicate.
                if (near != null && Math.Abs((when - near.Moment).TotalSeconds) <= i.Settings.DedupeSec)
                { d.Outcome = PunchDecision.Duplicate; continue; }

                // state and doneAt come from Attendance.StateOf over the punches up to this tap.
                var state = Attendance.StateOf(effective, staff.Id, out var doneAt);
                // An open state older than 32 hours is dropped, so a missing clock-out does not
                // turn the next day's tap into an out.
                if (state.Length > 0 && (when - doneAt).TotalHours > 32) state = "";
                // Across attendance days, an open state is kept only up to 8 hours. Example with
                // DayStart 240: an in at 22:00 and a tap at 03:30 the next morning share one
                // attendance day, because 03:30 less four hours is 23:30 the day before. The state
                // then stays open for any gap under 32 hours.
                var sameShift = state.Length > 0 && SameDay(doneAt, when, zone, i.Settings.DayStart);
                if (state.Length > 0 && !sameShift && (when - doneAt).TotalHours > 8) state = "";

                // Kind can set d.Why even when it returns a kind, when it had to ignore a status
                // flag.
                var kind = Kind(i.Device.Meaning, r.Status, state, out d.Why);
                Punch made = null;
                // On first_last devices, a later tap on the same attendance day as an earlier out
                // replaces that out, whatever kind Kind chose. An earlier out with an empty Raw
                // does not qualify. The correction records Now as its Made time, or the punch time
                // when Now is unset.
                if (i.Device.Meaning == "first_last" && prior != null && prior.Kind == "out"
                    && prior.Raw.Length > 0 && SameDay(prior.Moment, when, zone, i.Settings.DayStart))
                {
                    // Later tap the same day: this one is the real clock-out, not a second
                    // clock-in. The earlier out is corrected once, and the next tap is In again.
                    made = new Punch
                    {
                        Id = Ids.New(), Staff = staff.Id, Name = staff.Name, Kind = "out",
                        At = Stamps.Iso(TimeZoneInfo.ConvertTime(when, zone)),
                        Dev = i.Device.Id, Branch = i.Device.Branch, Via = Via(r.Via),
                        IsCorrection = true, Fix = prior.Id, Reason = "att_why_last_out",
                        Made = Stamps.Iso(i.Now == DateTimeOffset.MinValue ? when : i.Now), Raw = r.Key,
                    };
                }
                else if (kind.Length == 0)
                {
                    // An empty kind means the tap would not change the state, so it is reported as
                    // Duplicate, with Kind's reason or att_why_same_state.
                    d.Outcome = PunchDecision.Duplicate; if (d.Why.Length == 0) d.Why = "att_why_same_state"; continue;
                }
                else made = new Punch
                {
                    Id = Ids.New(), Staff = staff.Id, Name = staff.Name, Kind = kind,
                    At = Stamps.Iso(TimeZoneInfo.ConvertTime(when, zone)),
                    Dev = i.Device.Id, Branch = i.Device.Branch, Via = Via(r.Via), Raw = r.Key,
                };
                d.Punch = made;
                // Held punches are still added to history, so later taps in the batch are judged
                // as if they had been applied.
                d.Outcome = i.Device.Trusted ? PunchDecision.Applied : PunchDecision.Held;
                // A correction takes the place of the out it fixes, so that out no longer counts
                // as prior or near for later taps.
                if (made.IsCorrection) past.RemoveAll(q => q.Id == made.Fix);
                past.Add(made);
                // Re-sorting keeps history in time order for the next tap's state and prior
                // search.
                past.Sort((a, b) => a.Moment.CompareTo(b.Moment));
                history[staff.Id] = past;
            }
            return result;
        }

        /// <summary>The register kind for one raw punch given its meaning and current state.</summary>
        public static string Kind(string meaning, int status, string state, out string why)
        {
            why = "";
            // "in" refuses when the state is in or break, "out" refuses when nothing is open, and
            // "first_last" alternates on whether any state is open. Any other meaning takes
            // Attendance.NextKind unchecked. An empty result means no punch.
            switch (meaning)
            {
                case "in":
                    if (state == "in" || state == "break") { why = "att_why_already_in"; return ""; }
                    return "in";
                case "out":
                    if (state == "") { why = "att_why_not_in"; return ""; }
                    return "out";
                case "first_last":
                    return state == "" ? "in" : "out";
                case "status":
                    var forced = ByStatus(status);
                    // An empty answer from Attendance.CanPunch counts as allowed. If the flagged
                    // kind is refused, Why becomes att_why_status_ignored and the state's next
                    // kind is tried under the same test.
                    if (forced.Length > 0 && Attendance.CanPunch(state, forced).Length == 0) return forced;
                    if (forced.Length > 0) why = "att_why_status_ignored";
                    return Attendance.CanPunch(state, Attendance.NextKind(state)).Length == 0
                        ? Attendance.NextKind(state) : "";
                default:
                    return Attendance.NextKind(state);
            }
        }

        /// <summary>Status flag to CLOCK IN / CLOCK OUT / BREAK, where the code is known.</summary>
        public static string ByStatus(int status)
        {
            // Overtime flags fold into plain in and out; BreakOut gives "break" and BreakIn gives
            // "back".
            switch (status)
            {
                case RawPunch.CheckIn: case RawPunch.OvertimeIn: return "in";
                case RawPunch.CheckOut: case RawPunch.OvertimeOut: return "out";
                case RawPunch.BreakOut: return "break";
                case RawPunch.BreakIn: return "back";
                default: return "";                             // NoStatus / unknown: ignore it
            }
        }

        /// <summary>Panel to storage word. Unknown values record as "device".</summary>
        public static string Via(string v)
        {
            // Case-insensitive, and several panel spellings share one word: "FP" and "Finger" both
            // store as "fingerprint".
            switch ((v ?? "").ToLowerInvariant())
            {
                case "fingerprint": case "fp": case "finger": return "fingerprint";
                case "face": return "face";
                case "palm": return "palm";
                case "card": case "rfid": return "card";
                case "password": case "pin": return "password";
                default: return "device";
            }
        }

        /// <summary>
        /// Whether two punches count as one body. Dedupe and the pairing window use this so a
        /// night shift that starts 21:00 still nets when it ends 05:00 (att_day_start).
        /// </summary>
        public static bool SameDay(DateTimeOffset a, DateTimeOffset b, TimeZoneInfo zone, int dayStart)
        {
            return AttDay(a, zone, dayStart) == AttDay(b, zone, dayStart);
        }

        /// <summary>
        /// Shifts the local time back by dayStart minutes and takes the date, with a null zone read
        /// as UTC. Example with 240: 03:59 belongs to the previous date and 04:00 to its own; with
        /// 0 it is the calendar date.
        /// </summary>
        public static DateTime AttDay(DateTimeOffset at, TimeZoneInfo zone, int dayStart)
        {
            var l = TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Utc).DateTime;
            l = l.AddMinutes(-dayStart);
            return l.Date;
        }

        /// <summary>
        /// Appends p to its staff member's list, creating the list on first use.
        /// </summary>
        static void Add(Dictionary<string, List<Punch>> t, Punch p)
        {
            if (!t.TryGetValue(p.Staff, out var l)) { l = new List<Punch>(); t[p.Staff] = l; }
            l.Add(p);
        }

        /// <summary>
        /// Verify-mode code to storage word.
        /// </summary>
        public static string ZkVerify(int code)
        {
            // Several codes share one word, and any code not listed records as "device".
            switch (code)
            {
                case 0: return "password";
                case 1: return "fingerprint";
                case 2: case 3: case 4: return "card";
                case 15: case 16: case 17: return "face";
                case 25: case 26: return "palm";
                default: return "device";
            }
        }

        /// <summary>Status word to flag code; unknown -> -1.</summary>
        public static int HikStatus(string s)
        {
            // Trimmed and case-insensitive, and both joined and underscored spellings are
            // accepted, so " Check_In " gives CheckIn.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "checkin": case "check_in": case "in": return RawPunch.CheckIn;
                case "checkout": case "check_out": case "out": return RawPunch.CheckOut;
                case "breakout": case "break_out": return RawPunch.BreakOut;
                case "breakin": case "break_in": return RawPunch.BreakIn;
                case "overtimein": case "overtime_in": return RawPunch.OvertimeIn;
                case "overtimeout": case "overtime_out": return RawPunch.OvertimeOut;
                default: return RawPunch.NoStatus;
            }
        }

        /// <summary>
        /// Formats with the invariant culture so the text never depends on the machine's locale.
        /// </summary>
        public static string Int(int n) { return n.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Facts Apply needs. The defaults give default settings, an empty roster, files and
        /// register, a null zone read as UTC, and a Now of MinValue that turns off the future
        /// check.
        /// </summary>
        public sealed class Input
        {
            public AttSettings Settings = new AttSettings();
            public AttDevice Device;
            public IList<StaffMember> People = new List<StaffMember>();
            public IList<HrEmployee> Files = new List<HrEmployee>();
            public IList<Punch> Existing = new List<Punch>();
            /// <summary>
            /// Keys of raws decided in earlier batches, compared ordinally with RawPunch.Key.
            /// </summary>
            public ISet<string> Done = new HashSet<string>(StringComparer.Ordinal);
            public TimeZoneInfo Zone;
            public DateTimeOffset Now;
        }
    }
}
