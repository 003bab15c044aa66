/*
 * Reads attendance export files into punch records. Start scans each sheet for either a headerless
 * punch log or a heading row among the first 20 rows. It scores candidates by recognised columns
 * and a matching vendor profile, and returns a session holding the sheet, the heading row and one
 * role per column; ToJson and FromJson save and restore that session. Parse reads every row below
 * the heading with that session, resolving code, date and time through TryWhen and TryTime and
 * status and verify words through StatusOf and VerifyOf. It drops repeated punches by key and
 * returns the rest sorted, with per-code counts and per-line issues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // Column roles of an attendance file and the header words that name them.
    public static class AttCols
    {
        /// <summary>
        /// Role values stored in a session's Roles list; the empty string (Skip) marks a column the
        /// import ignores. Parse finds each role's column by the first list entry equal to the
        /// constant.
        /// </summary>
        public const string Code = "code";
        public const string Name = "name";
        public const string When = "when";
        public const string Date = "date";
        public const string Time = "time";
        public const string Status = "status";
        public const string Verify = "verify";
        public const string Device = "device";
        /// <summary>The cell is noted but the import does not act on it.</summary>
        public const string Skip = "";

        /// <summary>
        /// Every role except Skip. FromJson keeps a stored role only when it appears here, so any
        /// other word is read back as an ignored column.
        /// </summary>
        public static readonly string[] All = new string[] { Code, Name, When, Date, Time, Status, Verify, Device };

        /// <summary>
        /// Heading words per role, compared after Norm on both sides. A plain "Time" heading is
        /// listed under When, not Time, so on its own it is the instant; Normalize turns it into
        /// Time when a Date column sits beside it. Some words appear under more than one role, and
        /// RoleOf returns the first entry it reaches that holds the word.
        /// </summary>
        public static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {
                Code, new string[]
                {
                    "employee code","employee id","employee no","employee no.","emp id","emp no",
                    "user id","userid","person id","person no","person no.","personid","pin",
                    "ac-no","ac no","acno","id","no.","badge","badge number","staff id","staff no","staff number",
                    "code","كود","كود الموظف","رقم الموظف","الرقم","कोड","कर्मचारी कोड","کوڈ","ملازم کوڈ"
                }
            },
            { Name, new string[] { "name","employee name","person name","user name","first name","full name","staff name","الاسم","اسم الموظف","नाम","نام" } },
            { When, new string[] { "time","date time","datetime","date/time","punch time","check time","clock time","event time","timestamp","attendance time","التاريخ والوقت","وقت البصمة","समय","वक़्त","وقت" } },
            { Date, new string[] { "date","day","punch date","التاريخ","تاريخ","तारीख़","तारीख","تاریخ" } },
            { Time, new string[] { "clock","punch","hour","time of punch","in/out time","الوقت","الساعة","समय","وقت" } },
            { Status, new string[] { "status","state","in/out","in out","inout","attendance status","punch state","check type","type","direction","attendance state","event","punch type","الحالة","دخول/خروج","نوع","स्थिति","حالت" } },
            { Verify, new string[] { "verify","verify type","verify mode","verification","verification mode","method","auth type","credential","طريقة","تحقق","सत्यापन","تصدیق" } },
            { Device, new string[] { "device","device name","device sn","device serial","terminal","terminal name","sn","serial","machine","machine id","door","device id","الجهاز","رقم الجهاز","डिवाइस","ڈیوائس" } }
        };

        /// <summary>
        /// Lower case, letters, digits, '/' and '.' only, and "no." read as
        /// "no", so spelling differences in headers do not matter.
        /// </summary>
        public static string Norm(string s)
        {
            // Example: " Person No. " trims and lowers to "person no.", drops the space to
            // "personno.", then the replace gives "personno"; "Date/Time" becomes "date/time" and
            // "Emp-ID" becomes "empid". The replace works anywhere in the string, not only on a
            // separate word.
            StringBuilder b = new StringBuilder();
            string t = (s ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c) || c == '/' || c == '.') { b.Append(c); }
            }
            return b.ToString().Replace("no.", "no");
        }

        public static string RoleOf(string header)
        {
            // An exact match against any normalised heading word is tried first, and only then do
            // the substring fallbacks run. Example: "Punch Date" normalises to "punchdate", which
            // equals the normalised "punch date" in the Date list. "Clock-in time" becomes
            // "clockintime", matches no word, holds "time" but no "date", and so falls to Time. A
            // heading with no letters, digits, '/' or '.' gives "" at once.
            string h = Norm(header);
            if (h.Length == 0) { return ""; }
            foreach (var entry in Words)
            {
                foreach (string w in entry.Value)
                {
                    if (Norm(w) == h) { return entry.Key; }
                }
            }
            // A header that names both the date and the time is the instant.
            if (h.Contains("datetime") || (h.Contains(Date) && h.Contains(Time))) { return When; }
            if (h.Contains(Time)) { return Time; }
            if (h.Contains(Date)) { return Date; }
            return "";
        }
    }

    // A vendor is a column-map profile: its own headers mapped to roles.
    public sealed class AttFileProfile
    {
        /// <summary>
        /// Id is what Get looks up and what a session stores as ProfileId. Signature entries are
        /// already normalised because Detect compares them directly against normalised headings.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Brand = "";
        public string[] Sources = new string[0];
        public char Separator;
        public string[] Signature = new string[0];
        /// <summary>
        /// Copied into the session by Start, where it makes Parse read dates month first instead of
        /// day first.
        /// </summary>
        public bool MonthFirst;
        // Its own headings, normalised, mapped to a role.
        public readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool ExcerptOnly;
        public string Note = "";
        // True when the file is written without headings.
        public bool Headerless { get { return Positions != null; } }
        // Column roles by position, for headerless files.
        public string[] Positions;

        /// <summary>
        /// Stores each heading under its normalised form, so a later call with a heading that
        /// normalises the same overwrites the role. Mapping a heading to Skip still records its
        /// key, which stops Start from guessing a role for it through RoleOf. Returns the profile
        /// itself so calls chain after an initializer.
        /// </summary>
        public AttFileProfile M(string role, params string[] headers)
        {
            foreach (string h in headers) { Map[AttCols.Norm(h)] = role; }
            return this;
        }
    }

    public static class AttFileProfiles
    {
        /// <summary>
        /// Filled on the first read of All and returned unchanged afterwards.
        /// </summary>
        private static List<AttFileProfile> _all;

        public static List<AttFileProfile> All
        {
            get
            {
                if (_all != null) { return _all; }
                List<AttFileProfile> p = new List<AttFileProfile>();
                // Headerless: one punch per line with no column names.
                AttFileProfile zk = new AttFileProfile();
                zk.Id = "zk_attlog";
                zk.Name = "ZKTeco attlog.dat (USB)";
                zk.Brand = "ZKTeco";
                zk.Separator = '\t';
                // Column order of a headerless line: code, then the combined date and time, status
                // and verify. Setting Positions is what makes the profile headerless, so Detect
                // skips it and Start copies these roles only when LooksLikeAttlog accepts a sheet.
                zk.Positions = new string[] { AttCols.Code, AttCols.When, AttCols.Status, AttCols.Verify };
                zk.Sources = new string[]
                {
                    "https://github.com/jwsy/pyzk-adms (real attlog.dat samples)",
                    "https://github.com/adrobinoga/zk-protocol/blob/master/sections/attendance.md",
                    "https://github.com/fananimi/pyzk"
                };
                p.Add(zk);

                // Signatures hold normalised headings because Detect tests them against a set of
                // normalised headings; the Map usually covers more headings than the Signature
                // requires.
                p.Add(new AttFileProfile
                {
                    Id = "zk_biotime",
                    Name = "ZKTeco BioTime / ZKBio Time (transactions)",
                    Brand = "ZKTeco",
                    ExcerptOnly = true,
                    Signature = new string[] { AttCols.Norm("Employee ID"), AttCols.Norm("Punch Time") },
                    Sources = new string[] { "https://www.zkteco.com/en/ZKBio_Time" }
                }.M(AttCols.Code, "Employee ID")
                 .M(AttCols.Name, "First Name", "Employee Name")
                 .M(AttCols.When, "Punch Time")
                 .M(AttCols.Status, "Punch State")
                 .M(AttCols.Verify, "Verify Type")
                 .M(AttCols.Device, "Terminal SN", "Terminal Name", "Device SN"));

                p.Add(new AttFileProfile
                {
                    Id = "zk_zktime",
                    Name = "ZKTime.Net (attendance log)",
                    Brand = "ZKTeco",
                    ExcerptOnly = true,
                    Signature = new string[] { AttCols.Norm("User ID"), AttCols.Norm("Date/Time") },
                    Sources = new string[] { "https://www.zkteco.com/en/ZKTime.Net3.0" }
                }.M(AttCols.Code, "User ID")
                 .M(AttCols.Name, "Name")
                 .M(AttCols.When, "Date/Time")
                 .M(AttCols.Status, "State")
                 .M(AttCols.Verify, "Verify")
                 .M(AttCols.Device, "Device", "Device Name"));

                p.Add(new AttFileProfile
                {
                    Id = "hik_terminal",
                    Name = "Hikvision terminal / iVMS-4200 (attendance records)",
                    Brand = "Hikvision",
                    ExcerptOnly = true,
                    Signature = new string[] { AttCols.Norm("Person ID"), AttCols.Norm("Time") },
                    Sources = new string[] { "https://www.hikvision.com/en/support/download/software/ivms4200-series/" }
                }.M(AttCols.Code, "Person ID", "Person No.", "Employee ID")
                 .M(AttCols.Name, "Name", "Person Name")
                 .M(AttCols.When, "Time", "Date Time")
                 .M(AttCols.Status, "Attendance Status", "Status", "Attendance Type")
                 .M(AttCols.Verify, "Authentication Type", "Verification Mode", "Verify Mode")
                 .M(AttCols.Device, "Device Name", "Device", "Door"));

                // Date and Time are separate columns here.
                p.Add(new AttFileProfile
                {
                    Id = "anviz_crosschex",
                    Name = "Anviz CrossChex (records)",
                    Brand = "Anviz",
                    ExcerptOnly = true,
                    Signature = new string[] { AttCols.Norm("User ID"), AttCols.Norm("Date"), AttCols.Norm("Time") },
                    Sources = new string[] { "https://www.anviz.com/product/crosschex-standard" }
                }.M(AttCols.Code, "User ID", "Employee ID")
                 .M(AttCols.Name, "Name", "Employee Name")
                 .M(AttCols.Date, "Date")
                 .M(AttCols.Time, "Time")
                 .M(AttCols.Status, "Status", "Type")
                 .M(AttCols.Verify, "Verify", "Verify Mode")
                 .M(AttCols.Device, "Device", "Device ID", "Device Name"));

                // This profile maps "Date" to When, so its date column carries the whole instant.
                // "Device Name" is mapped to Skip so it stays ignored instead of being read as a
                // device column by RoleOf.
                p.Add(new AttFileProfile
                {
                    Id = "suprema_biostar",
                    Name = "Suprema BioStar 2 (event log)",
                    Brand = "Suprema",
                    ExcerptOnly = true,
                    Signature = new string[] { AttCols.Norm("User ID"), AttCols.Norm("Event") },
                    Sources = new string[] { "https://support.supremainc.com/" }
                }.M(AttCols.Code, "User ID")
                 .M(AttCols.Name, "User", "User Name", "Name")
                 .M(AttCols.When, "Date", "Datetime", "Date Time")
                 .M(AttCols.Status, "Event", "T&A Key", "TNA Key")
                 .M(AttCols.Device, "Device", "Device ID", "Door")
                 .M(AttCols.Skip, "Device Name"));

                // The business's own template. Last on purpose: a vendor
                // profile that matches wins over it.
                AttFileProfile plain = new AttFileProfile
                {
                    Id = "plain",
                    Name = "{brand} attendance template",
                    Brand = "",
                    Signature = new string[] { AttCols.Norm("Employee code"), AttCols.Norm("Date"), AttCols.Norm("Time") },
                    Sources = new string[0]
                }.M(AttCols.Code, "Employee code")
                 .M(AttCols.Date, "Date")
                 .M(AttCols.Time, "Time")
                 .M(AttCols.Status, "In/Out")
                 .M(AttCols.Verify, "Method")
                 .M(AttCols.Device, "Device");
                // Detect replaces its current best only on a strictly longer signature, so among
                // equal-length matches the profile added earlier is kept; adding this one last
                // makes it lose any such tie.
                p.Add(plain);
                _all = p;
                return p;
            }
        }

        /// <summary>
        /// Linear search by Id; an unknown id gives null. Start relies on "zk_attlog" being
        /// present.
        /// </summary>
        public static AttFileProfile Get(string id)
        {
            foreach (AttFileProfile p in All) { if (p.Id == id) { return p; } }
            return null;
        }

        /// <summary>True when the header row is the office's own template, in any locale.</summary>
        public static bool IsTemplate(string[] header)
        {
            // Compares only the first three headings, in order, with the code, date and time
            // headings of each entry in L.Locales; later columns do not matter. A null row or one
            // with fewer than three headings never matches.
            if (header == null || header.Length < 3) { return false; }
            foreach (string lc in L.Locales)
            {
                if (AttCols.Norm(HrText.T(lc, "att_col_code")) == AttCols.Norm(header[0])
                    && AttCols.Norm(HrText.T(lc, "att_col_date")) == AttCols.Norm(header[1])
                    && AttCols.Norm(HrText.T(lc, "att_col_time")) == AttCols.Norm(header[2])) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The profile whose signature columns are all present. Headers are
        /// compared with Norm(); the profile with the longer signature wins.
        /// </summary>
        public static AttFileProfile Detect(string[] header)
        {
            // A row matching the localised template picks "plain" before any signature check,
            // since a translated template would not carry plain's English signature words.
            // Otherwise every profile with positions unset and a signature is tried. Example:
            // headings "User ID", "Date/Time", "Date", "Time" satisfy both a two-heading signature
            // (User ID with Date/Time) and the three-heading one of User ID, Date and Time, and
            // the three-heading profile wins.
            if (header == null) { return null; }
            if (IsTemplate(header)) { return Get("plain"); }
            HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            foreach (string h in header) { have.Add(AttCols.Norm(h)); }
            AttFileProfile best = null;
            foreach (AttFileProfile p in All)
            {
                if (p.Headerless || p.Signature.Length == 0) { continue; }
                bool hit = true;
                foreach (string s in p.Signature) { if (!have.Contains(s)) { hit = false; break; } }
                if (hit && (best == null || p.Signature.Length > best.Signature.Length)) { best = p; }
            }
            return best;
        }
    }

    // How one import file is read: the sheet, the header row and the role of each column.
    public sealed class AttFileSession
    {
        public int Sheet;
        public int HeaderRow = -1;     // -1 when the file is headerless
        public string ProfileId = "";
        /// <summary>
        /// Position i is the role of column i. Start leaves at most one column per role, and Parse
        /// locates each role with IndexOf, so only the first column with a given role is ever read.
        /// </summary>
        public readonly List<string> Roles = new List<string>();
        /// <summary>
        /// Selects month-first order for every date Parse reads with this session.
        /// </summary>
        public bool MonthFirst;
        /// <summary>
        /// Device and Zone are only stored and restored here; Parse takes its device and time zone
        /// as separate arguments.
        /// </summary>
        public string Device = "";
        public string Zone = "";

        public JsonObj ToJson()
        {
            List<object> r = new List<object>();
            foreach (string role in Roles) { r.Add(role); }
            // These keys are the ones FromJson reads back.
            return JsonText.Obj()
                .Set("sheet", Sheet).Set("header_row", HeaderRow).Set("profile", ProfileId)
                .Set("roles", r).Set("month_first", MonthFirst)
                .Set("device", Device).Set("zone", Zone);
        }

        public static AttFileSession FromJson(object o)
        {
            if (o == null) { return null; }
            // Missing values fall back to sheet 0 and header row -1, so a stored session without
            // header_row is read as headerless and Parse starts at the first row. A null argument
            // gives null, not an empty session.
            AttFileSession s = new AttFileSession
            {
                Sheet = JsonText.Int(o, "sheet", 0),
                HeaderRow = JsonText.Int(o, "header_row", -1),
                ProfileId = JsonText.Str(o, "profile"),
                MonthFirst = JsonText.Bool(o, "month_first"),
                Device = JsonText.Str(o, "device"),
                Zone = JsonText.Str(o, "zone")
            };
            foreach (object r in JsonText.Arr(o, "roles"))
            {
                // Only known roles are kept; anything else becomes an ignored column.
                string role = Convert.ToString(r, CultureInfo.InvariantCulture) ?? "";
                // Array.IndexOf uses string equality, so a stored role must match a constant
                // exactly.
                s.Roles.Add(Array.IndexOf(AttCols.All, role) >= 0 ? role : "");
            }
            return s;
        }
    }

    public sealed class AttFileIssue
    {
        /// <summary>
        /// One-based row number in the sheet; Parse stores its zero-based index plus one.
        /// </summary>
        public int Line;
        /// <summary>
        /// A text key: Parse uses "att_fe_code" for a missing code and "att_fe_time" for an
        /// unreadable time.
        /// </summary>
        public string Reason = "";
        /// <summary>
        /// The row's cells joined with " | " and cut to 160 characters.
        /// </summary>
        public string Text = "";
    }

    public sealed class AttFileResult
    {
        public readonly List<RawPunch> Punches = new List<RawPunch>();
        public readonly List<AttFileIssue> Issues = new List<AttFileIssue>();
        /// <summary>
        /// Counts every non-blank row below the heading, so Rows equals Punches plus Issues plus
        /// Duplicates. Example: 10 readable rows with one missing code and two repeats give 7
        /// punches, 1 issue and 2 duplicates.
        /// </summary>
        public int Rows;
        public int Duplicates;
        /// <summary>
        /// First and Last are the earliest and latest device wall-clock times among kept punches,
        /// not their zone-adjusted instants; both stay MinValue when nothing is kept.
        /// </summary>
        public DateTime First = DateTime.MinValue;
        public DateTime Last = DateTime.MinValue;
        /// <summary>
        /// Kept punches per employee code, in ordinal code order; duplicates are not counted.
        /// </summary>
        public readonly SortedDictionary<string, int> Codes = new SortedDictionary<string, int>(StringComparer.Ordinal);
    }

    // Attendance file import: recognising columns and reading dates and times
    // the way vendors print them.
    public static class AttFiles
    {
        /// <summary>Opens a CSV, TSV or XLSX file through the importer's reader.</summary>
        public static ImpBook Read(byte[] bytes, string fileName)
        {
            // Uses the importer's default limits; no other options are passed.
            return ImpReader.Read(bytes, fileName, ImpLimits.Default);
        }

        /// <summary>
        /// Finds the sheet that holds the clockings, which row the headings
        /// are on (among the first 20) and what each column means.
        /// A headerless attlog sheet has no heading row to locate.
        /// </summary>
        public static AttFileSession Start(ImpBook book)
        {
            // A headerless log sheet scores 100, or 101 when visible; only the first one found can
            // be chosen, and only while nothing has scored 100 or more. A heading row scores 10
            // per recognised column, plus 50 with a detected profile, minus 5 on a hidden sheet.
            // It counts only with a code and some time column. Example: a profile with code, name
            // and when scores 80 and loses to a log sheet; seven recognised columns with a profile
            // score 120 and win.
            AttFileSession s = null;
            int best = -1;
            for (int si = 0; si < book.Sheets.Count; si++)
            {
                ImpSheet sh = book.Sheets[si];
                if (sh.Rows.Count == 0) { continue; }
                if (LooksLikeAttlog(sh))
                {
                    AttFileSession h = new AttFileSession
                    {
                        Sheet = si, HeaderRow = -1, ProfileId = "zk_attlog"
                    };
                    h.Roles.AddRange(AttFileProfiles.Get("zk_attlog").Positions);
                    // Pads the roles to the first row's width so extra cells map to the ignored
                    // role; a row narrower than four cells keeps all four roles.
                    int cols = sh.Rows[0].Length;
                    while (h.Roles.Count < cols) { h.Roles.Add(""); }
                    if (best < 100) { s = h; best = 100 + (sh.Hidden ? 0 : 1); }
                    continue;
                }
                // Each of the first 20 rows is tried as a heading, and a later row or sheet
                // replaces the current choice only with a strictly higher score.
                int limit = Math.Min(20, sh.Rows.Count);
                for (int r = 0; r < limit; r++)
                {
                    string[] row = sh.Rows[r];
                    AttFileProfile p = AttFileProfiles.Detect(row);
                    AttFileSession h = new AttFileSession
                    {
                        Sheet = si, HeaderRow = r,
                        ProfileId = p == null ? "" : p.Id,
                        MonthFirst = p != null && p.MonthFirst
                    };
                    int matches = 0;
                    bool hasCode = false;
                    bool hasWhen = false;
                    foreach (string h0 in row)
                    {
                        string role = "";
                        if (p != null)
                        {
                            string key = AttCols.Norm(h0);
                            // TryGetValue leaves role null on a miss, hence the reset to the empty
                            // string.
                            if (!p.Map.TryGetValue(key, out role)) { role = ""; }
                            if (role == null) { role = ""; }
                        }
                        if (role == "")
                        {
                            // A header the profile deliberately maps to nothing stays ignored;
                            // any other header is recognised by the general words.
                            if (p == null || !p.Map.ContainsKey(AttCols.Norm(h0)))
                            {
                                role = AttCols.RoleOf(h0);
                            }
                        }
                        // A role already held by an earlier column is dropped, so the leftmost
                        // column keeps it. Example: without a profile, "Device" and "Device Name"
                        // both read as Device, and the second becomes ignored.
                        if (h.Roles.Contains(role) && role != "") { role = ""; }
                        h.Roles.Add(role);
                        if (role == AttCols.Code) { hasCode = true; }
                        // Checked before Normalize; a Date, Time or When column alone satisfies
                        // the time requirement here.
                        if (role == AttCols.When || role == AttCols.Time || role == AttCols.Date) { hasWhen = true; }
                        if (role != "") { matches += 10; }
                    }
                    // Roles are normalised only after the whole row is read, because the choice
                    // between When and Time depends on whether a Date column exists anywhere in
                    // the row.
                    Normalize(h.Roles);
                    // A recognised vendor profile outweighs headers that merely look alike.
                    if (p != null) { matches += 50; }
                    // A hidden sheet loses to a visible one.
                    if (hasCode && hasWhen && sh.Hidden) { matches -= 5; }
                    // Rows without both a code and a time role are not candidates at all, even
                    // when a profile matched.
                    if (!hasCode || !hasWhen) { continue; }
                    if (matches > best) { s = h; best = matches; }
                }
            }
            // When no sheet scored, sheet 0 is used with row 0 as headings and roles straight from
            // RoleOf, without duplicate removal or Normalize; HeaderRow is -1 when sheet 0 is
            // missing or empty. With no sheets at all, Parse later rejects Sheet 0 and returns an
            // empty result.
            if (s == null)
            {
                s = new AttFileSession { Sheet = 0, HeaderRow = book.Sheets.Count > 0 && book.Sheets[0].Rows.Count > 0 ? 0 : -1 };
                if (book.Sheets.Count > 0 && book.Sheets[0].Rows.Count > 0)
                {
                    foreach (string h in book.Sheets[0].Rows[0]) { s.Roles.Add(AttCols.RoleOf(h)); } } }
            return s;
        }

        /// <summary>A single time column is the instant; beside a separate Date column it is the time of day.</summary>
        public static void Normalize(List<string> roles)
        {
            // Changes only the first matching column. Example: [code, date, when] becomes [code,
            // date, time] and [code, time] becomes [code, when]; a row holding both When and Time
            // is left as it is.
            bool hasDate = roles.Contains(AttCols.Date);
            bool hasTime = roles.Contains(AttCols.Time);
            bool hasWhen = roles.Contains(AttCols.When);
            if (hasDate && hasWhen && !hasTime)
            {
                // With a separate Date column, the other column holds the time of day.
                int i = roles.IndexOf(AttCols.When);
                roles[i] = AttCols.Time;
            }
            else if (hasTime && !hasDate && !hasWhen)
            {
                int i = roles.IndexOf(AttCols.Time);
                roles[i] = AttCols.When;
            }
        }

        /// <summary>
        /// ZKTeco's attlog.dat: headerless lines that start with a numeric
        /// code followed by a date and time. The first five lines decide.
        /// </summary>
        private static bool LooksLikeAttlog(ImpSheet sh)
        {
            // Blank rows are skipped and not counted. Each of the first five non-blank rows must
            // start with an all-digit code followed by a cell TryWhen reads day first. A heading
            // row fails the digit test, so a sheet with headings is never taken as a log, and a
            // sheet of only blank rows gives false.
            int punches = 0; int counted = 0;
            foreach (string[] row in sh.Rows)
            {
                if (row.Length == 0 || (row.Length == 1 && row[0].Trim().Length == 0)) { continue; }
                counted++;
                DateTime at;
                if (row.Length >= 2 && RawPunch.IsDigits(row[0].Trim()) && TryWhen(row[1], false, out at)) { punches++; }
                if (counted >= 5) { break; }
            }
            return counted > 0 && punches == counted;
        }

        public static AttFileResult Parse(ImpBook book, AttFileSession s, AttDevice device, TimeZoneInfo zone, string received)
        {
            AttFileResult r = new AttFileResult();
            // Null inputs or a sheet index outside the book give an empty result with zero counts.
            if (book == null || s == null || s.Sheet < 0 || s.Sheet >= book.Sheets.Count) { return r; }
            ImpSheet sh = book.Sheets[s.Sheet];
            // Each index is -1 when the session has no column for that role; every read below also
            // checks the index against the row's length, because rows can be shorter than the
            // heading.
            int ci = s.Roles.IndexOf(AttCols.Code);
            int ni = s.Roles.IndexOf(AttCols.Name);
            int wi = s.Roles.IndexOf(AttCols.When);
            int di = s.Roles.IndexOf(AttCols.Date);
            int ti = s.Roles.IndexOf(AttCols.Time);
            int si = s.Roles.IndexOf(AttCols.Status);
            int vi = s.Roles.IndexOf(AttCols.Verify);
            int dvi = s.Roles.IndexOf(AttCols.Device);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // HeaderRow -1 makes the loop start at the first row.
            for (int n = s.HeaderRow + 1; n < sh.Rows.Count; n++)
            {
                string[] row = sh.Rows[n];
                if (row.Length == 0 || AllBlank(row)) { continue; }
                r.Rows++;
                string code = ci >= 0 && ci < row.Length ? RawPunch.CleanCode(row[ci]) : "";
                // Rows without a cleaned code are reported and skipped before any time is read.
                if (code.Length == 0) { r.Issues.Add(new AttFileIssue { Line = n + 1, Reason = "att_fe_code", Text = Join(row) }); continue; }
                DateTime when = DateTime.MinValue;
                bool timed = false;
                // Time is resolved in order: the combined When column; failing that, a Date cell
                // plus a Time cell read by TryTime and added as seconds; and with no Time column
                // at all, the Date cell read as a combined value. Example: a Time cell "08:58"
                // adds 32280 seconds to the date's midnight. A Date that parses beside a Time cell
                // that does not is reported as an issue.
                if (wi >= 0 && wi < row.Length) { timed = TryWhen(row[wi], s.MonthFirst, out when); }
                if (!timed && di >= 0 && di < row.Length)
                {
                    DateTime d = ImpText.ParseDate(row[di], s.MonthFirst ? ImpDateOrder.MonthFirst : ImpDateOrder.DayFirst);
                    int secs;
                    if (d != DateTime.MinValue && ti >= 0 && ti < row.Length && TryTime(row[ti], out secs))
                    {
                        when = d.AddSeconds(secs);
                        timed = true;
                    }
                    else if (d != DateTime.MinValue && ti < 0)
                    {
                        // A combined "Date" column with its own time part.
                        TryWhen(row[di], s.MonthFirst, out when);
                        timed = when != DateTime.MinValue;
                    }
                }
                if (!timed) { r.Issues.Add(new AttFileIssue { Line = n + 1, Reason = "att_fe_time", Text = Join(row) }); continue; }
                // Device id and serial come from the device argument when one is given. DeviceTime
                // is the wall-clock reading in invariant format, Status is -1 without a status
                // column and Via defaults to the device value.
                RawPunch p = new RawPunch
                {
                    Device = device == null ? "" : device.Id,
                    Serial = device == null ? "" : device.Serial,
                    Code = code,
                    DeviceTime = when.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Zone = zone == null ? "" : zone.Id,
                    Source = "file",
                    Received = received ?? "",
                    Name = ni >= 0 && ni < row.Length ? HrKeys.Cut(row[ni], 60) : "",
                    Status = si >= 0 && si < row.Length ? StatusOf(row[si]) : -1,
                    Via = vi >= 0 && vi < row.Length ? VerifyOf(row[vi]) : AttKeys.ViaDevice
                };
                // A serial from the file's device column is used only when the device argument
                // gave none, and "FILE" is used when neither supplies one.
                if (dvi >= 0 && dvi < row.Length && p.Serial.Length == 0) { p.Serial = AttDevice.CleanSerial(row[dvi]); }
                if (p.Serial.Length == 0) { p.Serial = "FILE"; }
                DateTimeOffset offset;
                // At is the ISO stamp of the instant RawPunch.Instant derives from DeviceTime and
                // the zone.
                RawPunch.Instant(p.DeviceTime, zone, out offset);
                p.At = Stamps.Iso(offset);
                // Repeats are detected by Key within this one call only; a repeat is counted but
                // not reported as an issue, and it does not touch Codes, First or Last.
                if (!seen.Add(p.Key)) { r.Duplicates++; continue; }
                r.Punches.Add(p);
                int old;
                r.Codes.TryGetValue(code, out old);
                r.Codes[code] = old + 1;
                if (r.First == DateTime.MinValue || when < r.First) { r.First = when; }
                if (when > r.Last) { r.Last = when; }
            }
            // Sorted by Moment; List.Sort is not stable, so punches with equal Moment may leave
            // file order.
            r.Punches.Sort(delegate(RawPunch a, RawPunch b) { return a.Moment.CompareTo(b.Moment); });
            return r;
        }

        private static bool AllBlank(string[] row)
        {
            // Null cells count as blank, as do cells of only white space.
            foreach (string c in row) { if (c != null && c.Trim().Length > 0) { return false; } }
            return true;
        }

        private static string Join(string[] row)
        {
            return HrKeys.Cut(string.Join(" | ", row), 160);
        }

        /// <summary>
        /// A combined date-and-time cell: an Excel serial date, or a date
        /// optionally followed by a time, separated by a space or 'T'.
        /// </summary>
        public static bool TryWhen(string raw, bool monthFirst, out DateTime when)
        {
            // Digits are made ASCII and every 'T' becomes a space, so an ISO-style value splits
            // there. A bare number from 20000 to 80000 is an OLE automation day count with the
            // fraction as time of day, so 45000.5 is noon; numbers outside that range, such as a
            // short code, go on to the date parse.
            when = DateTime.MinValue;
            string s = ImpText.AsciiDigits(raw ?? "").Trim().Replace('T', ' ');
            if (s.Length == 0) { return false; }
            // An Excel serial date.
            double ole;
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out ole)
                && ole >= 20000 && ole <= 80000)
            {
                when = new DateTime(1899, 12, 30).AddDays(ole);
                return true;
            }
            // The text before the first space is the date and everything after it must be a valid
            // time; a date alone gives midnight, and an unreadable time part rejects the whole
            // value.
            int sp = s.IndexOf(' ');
            string day = sp < 0 ? s : s.Substring(0, sp);
            string rest = sp < 0 ? "" : s.Substring(sp + 1).Trim();
            DateTime d = ImpText.ParseDate(day, monthFirst ? ImpDateOrder.MonthFirst : ImpDateOrder.DayFirst);
            if (d == DateTime.MinValue) { return false; }
            int secs = 0;
            if (rest.Length > 0 && !TryTime(rest, out secs)) { return false; }
            when = d.AddSeconds(secs);
            return true;
        }

        /// <summary>A clock reading in any of the forms a vendor writes: 0915, 09:15, 09:15:03, 9.15 AM, 21:15.</summary>
        public static bool TryTime(string raw, out int secs)
        {
            secs = 0;
            // Digits are made ASCII and letters upper case before the AM/PM suffix, or its
            // one-letter alternative, is stripped.
            string s = ImpText.AsciiDigits(raw ?? "").Trim().ToUpperInvariant();
            if (s.Length == 0) { return false; }
            bool pm = false;
            bool am = false;
            if (s.EndsWith("PM") || s.EndsWith("م")) { pm = true; s = s.Substring(0, s.Length - (s.EndsWith("PM") ? 2 : 1)).Trim(); }
            else if (s.EndsWith("AM") || s.EndsWith("ص")) { am = true; s = s.Substring(0, s.Length - (s.EndsWith("AM") ? 2 : 1)).Trim(); }
            string[] parts = s.Split(new char[] { ':', '.' });
            int h;
            int m = 0;
            int q = 0;
            // Example: "0915" is one part, so h = 915 gives m = 15 and h = 9, or 33300 seconds; a
            // single part under three digits, such as "15", is rejected.
            if (parts.Length == 1)
            {
                // HHMM packed, at least three digits.
                if (parts[0].Length < 3 || !int.TryParse(parts[0], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out h)) { return false; }
                m = h % 100; h /= 100;
            }
            else
            {
                // NumberStyles.None rejects signs and inner spaces, so "-9:15" and "9 :15" fail.
                if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out h)
                    || !int.TryParse(parts[1], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out m)) { return false; }
                if (parts.Length > 2 && !int.TryParse(parts[2], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out q)) { return false; }
            }
            // "9.15 PM" gives h = 21 and 76500 seconds; "12:30 AM" gives h = 0 and 1800 seconds;
            // PM on hour 12 or above leaves the hour unchanged.
            if (pm && h < 12) { h += 12; }
            if (am && h == 12) { h = 0; }
            // The range check runs after the AM/PM adjustment, so "25:00" fails while "21:15"
            // gives 76500 seconds.
            if (h > 23 || m > 59 || q > 59) { return false; }
            secs = h * 3600 + m * 60 + q;
            return true;
        }

        /// <summary>
        /// The event column in the words a vendor prints it in. Numbers 0-5
        /// are taken as they are; anything unknown is -1.
        /// </summary>
        public static int StatusOf(string raw)
        {
            // Norm removes spaces and dashes first, so "Check In" matches "checkin", "OT-In"
            // matches "otin" and "C/Out" matches "c/out". An all-digit value is kept only from 0
            // to 5, so "6" gives -1, and empty input gives -1.
            string s = AttCols.Norm(raw);
            if (s.Length == 0) { return -1; }
            int n;
            if (int.TryParse(s, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out n))
            {
                return n >= 0 && n <= 5 ? n : -1;
            }
            switch (s)
            {
                case "checkin": case "clockin": case "c/in": case "دخول": case "داخل": case "حضور":
                case "in": case "entry": case "enter": case "प्रवेश":
                    return 0; // check in
                case "exit": case "خروج": case "باہر": case "c/out": case "leave": case "निकास": case "انصراف":
                case "checkout": case "clockout": case "out":
                    return 1; // check out
                case "breakout": case "breakstart":
                    return 2; // break out
                case "breakin": case "breakend":
                    return 3; // break in
                case "otin": case "overtimein":
                    return 4; // overtime in
                case "otout": case "overtimeout":
                    return 5; // overtime out
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Numeric verify codes go through the ZKTeco table; words are
        /// matched by keyword, and anything else is "device".
        /// </summary>
        public static string VerifyOf(string raw)
        {
            // An all-digit value that fits an int goes to PunchRules.ZkVerify. Keywords are tested
            // in order, so "Fingerprint + Card" reads as fingerprint and "Face/Password" as face.
            // Empty or unmatched input gives the device value.
            string s = AttCols.Norm(raw);
            int n;
            if (int.TryParse(s, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out n)) { return PunchRules.ZkVerify(n); }
            if (s.Contains("finger") || s == "fp") { return AttKeys.ViaFinger; }
            if (s.Contains("face")) { return AttKeys.ViaFace; }
            if (s.Contains("palm")) { return AttKeys.ViaPalm; }
            if (s.Contains("card") || s.Contains("rfid")) { return "card"; }
            if (s.Contains("pass") || s.Contains("pin")) { return AttKeys.ViaPassword; }
            return AttKeys.ViaDevice;
        }

        /// <summary>
        /// The office's own CSV template, with headings in the user's
        /// language and two sample rows.
        /// </summary>
        public static byte[] Template(string locale)
        {
            // Headings come from HrText for the given locale in the order code, date, time,
            // status, verify, device, the first three in the positions IsTemplate checks. The
            // sample rows use IN/OUT and fingerprint, which StatusOf reads as 0 and 1 and VerifyOf
            // as fingerprint; lines end with CRLF.
            Func<string, string> T = delegate(string k) { return HrText.T(locale, k); };
            StringBuilder b = new StringBuilder();
            b.Append(T("att_col_code")).Append(',').Append(T("att_col_date")).Append(',').Append(T("att_col_time")).Append(',')
             .Append(T("att_col_status")).Append(',').Append(T("att_col_verify")).Append(',').Append(T("att_col_device")).Append("\r\n");
            b.Append("7,2026-10-05,08:58,IN,fingerprint,Main door\r\n7,2026-10-05,17:03,OUT,fingerprint,Main door\r\n");
            // EF BB BF is the UTF-8 byte-order mark; it is written by hand
            // when the runtime's preamble comes back empty.
            if (System.Text.Encoding.UTF8.GetPreamble().Length == 0)
            {
                return Concat(new byte[] { 0xEF, 0xBB, 0xBF }, Encoding.UTF8.GetBytes(b.ToString()));
            }
            return Concat(System.Text.Encoding.UTF8.GetPreamble(), Encoding.UTF8.GetBytes(b.ToString()));
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            // Copies a and then b into one new array; Template uses it to put the byte-order mark
            // before the text.
            byte[] o = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, o, 0, a.Length);
            Buffer.BlockCopy(b, 0, o, a.Length, b.Length);
            return o;
        }
    }
}
