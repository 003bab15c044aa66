using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One line of the staff log: a clock-in, clock-out, break or
    /// return, a correction of one, or a void of one. A correction is another
    /// line: `corr` flags it, `fix` names the line it amends, `void` marks that
    /// the corrected line counts for nothing.</summary>
    public sealed class Punch
    {
        public string Id = "";
        public string Staff = "";
        public string Name = "";
        public string Kind = In;               // in | out | break | back
        public string At = "";
        public string Dev = "";
        public string Branch = "";
        public string Via = ViaPin;
        public string By = "";
        public bool IsCorrection;
        public string Fix = "";                // id of the corrected line
        public bool Void;                      // this line voids the one 'fix' names
        public string Reason = "";
        public string Made = "";
        public bool Offline;
        public string Raw = "";
        public string Geo = "";
        public int GeoBand;

        public DateTimeOffset Moment
        {
            get
            {
                DateTimeOffset t;
                // An unreadable or empty stamp gives MinValue, which FromJson treats as no time.
                return Stamps.TryParseIso(At, out t) ? t : DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// The constants are compile-time values, so this array sees them filled in despite being
        /// declared above them.
        /// </summary>
        public static readonly string[] Kinds = { In, Out, Break, Back };

        public const string In = "in";
        public const string Out = "out";
        public const string Break = "break";
        public const string Back = "back";
        public const string ViaPin = "pin";
        public const string ViaCard = "card";
        public const string ViaManager = "manager";
        public const string ViaMobile = "mobile";
        public const string ViaQr = "qr";
        public const string ViaSession = "session";

        public static bool KnownKind(string k) { return Array.IndexOf(Kinds, k ?? "") >= 0; }

        public JsonObj ToJson()
        {
            var json = JsonText.Obj()
                .Set("id", Id).Set("staff", Staff).Set("name", Name)
                .Set("kind", Kind).Set("at", At);
            if (Dev.Length > 0) json.Set("dev", Dev);
            if (Branch.Length > 0) json.Set("branch", Branch);
            if (Via.Length > 0) json.Set("via", Via);
            if (By.Length > 0) json.Set("by", By);
            if (IsCorrection)
            {
                // Correction fields are only written for a correction; void is only written on a
                // correction line.
                json.Set("corr", true).Set("fix", Fix).Set("reason", Reason).Set("made", Made);
                if (Void) json.Set("void", true);
            }
            if (Offline) json.Set("offline", true);
            if (Raw.Length > 0) json.Set("raw", Raw);
            // The band is written only alongside a geo value.
            if (Geo.Length > 0) json.Set("geo", Geo).Set("geo_m", GeoBand);
            return json;
        }

        /// <summary>A line or null. A row with no staff fails closed, and so does
        /// a row that is not a void with an unknown kind or an unreadable
        /// time.</summary>
        public static Punch FromJson(object o)
        {
            if (o == null) return null;
            var p = new Punch
            {
                Id = StaffMember.Cut(JsonText.Str(o, "id"), 60),
                Staff = StaffMember.Cut(JsonText.Str(o, "staff"), 40),
                Name = StaffMember.Cut(JsonText.Str(o, "name"), 60),
                Kind = JsonText.Str(o, "kind"),
                At = JsonText.Str(o, "at"),
                Dev = JsonText.Str(o, "dev"),
                Branch = JsonText.Str(o, "branch"),
                Via = JsonText.Str(o, "via"),
                By = JsonText.Str(o, "by"),
                IsCorrection = JsonText.Bool(o, "corr"),
                Fix = JsonText.Str(o, "fix"),
                Void = JsonText.Bool(o, "void"),
                Reason = StaffMember.Cut(JsonText.Str(o, "reason"), 200),
                Made = JsonText.Str(o, "made"),
                Offline = JsonText.Bool(o, "offline"),
                Raw = StaffMember.Cut(JsonText.Str(o, "raw"), 120),
                Geo = StaffMember.Cut(JsonText.Str(o, "geo"), 10),
                GeoBand = JsonText.Int(o, "geo_m", 0),
            };
            if (p.Staff.Length == 0) return null;
            // A void line is kept even with an unknown kind or no time, since it only points at
            // the line named in fix.
            if (!p.Void && (!KnownKind(p.Kind) || p.Moment == DateTimeOffset.MinValue)) return null;
            // A line with no id gets a fresh one, so the id differs each time the same line is
            // read.
            if (p.Id.Length == 0) p.Id = Ids.New();
            return p;
        }

        /// <summary>
        /// Lines end in CRLF whatever the host.
        /// </summary>
        public string Line() { return JsonText.Write(ToJson()) + "\r\n"; }

        /// <summary>All readable lines. Unreadable ones are skipped, not fatal:
        /// one bad line must not blank the board. Null lines give an empty
        /// list.</summary>
        public static List<Punch> ParseLines(IEnumerable<string> lines)
        {
            var punches = new List<Punch>();
            if (lines == null) return punches;
            foreach (var l in lines)
            {
                var t = (l ?? "").Trim();
                // Lines that do not start with '{' are skipped without trying to parse them.
                if (t.Length == 0 || t[0] != '{') continue;
                try
                {
                    var p = FromJson(JsonText.Parse(t));
                    if (p != null) punches.Add(p);
                }
                catch (FormatException) { /* skip */ }
            }
            return punches;
        }
    }
}
