using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Who recorded a record, and in what order on that till: the till, its sequence number
    /// and the time. A sequence of 0 means "not stamped" and is written as an empty cell.
    /// </summary>
    public class Stamp
    {
        public string Till = "";
        public long Seq;
        public string At = "";

        /// <summary>
        /// Seq 0 is the unstamped marker, so it never counts as set.
        /// </summary>
        public bool IsSet { get { return Till.Length > 0 && Seq > 0; } }

        public string Cols()
        {
            // Seq 0 is written as an empty cell, which Read turns back into 0.
            return Tsv.Clean(Till) + "\t" + (Seq > 0 ? Seq.ToString(CultureInfo.InvariantCulture) : "") + "\t" + Tsv.Clean(At);
        }

        public static Stamp Read(string[] f, int i)
        {
            var s = new Stamp();
            if (f == null) return s;
            if (f.Length > i) s.Till = f[i].Trim();
            // NumberStyles.None accepts no sign or spaces. A failed parse leaves Seq at 0, i.e.
            // unstamped.
            if (f.Length > i + 1) long.TryParse(f[i + 1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out s.Seq);
            if (f.Length > i + 2) s.At = f[i + 2].Trim();
            return s;
        }

        /// <summary>The date the holder was stamped with, as an offset.</summary>
        public bool TryAt(out DateTimeOffset at) { return Stamps.TryParseIso(At, out at); }
    }

    /// <summary>
    /// The timestamp format of a <see cref="Stamp"/> and its helpers.
    /// </summary>
    public static class Stamps
    {
        public const string IsoFormat = "yyyy-MM-dd'T'HH:mm:sszzz";

        /// <summary>The wall-clock date+time of an offset-aware stamp, to the second.</summary>
        public static DateTime Local(DateTimeOffset at)
        {
            // Keeps the stamp's own wall-clock time and drops fractions of a second. The result
            // has Kind Unspecified.
            var c = at.DateTime; return new DateTime(c.Year, c.Month, c.Day, c.Hour, c.Minute, c.Second);
        }

        public static string Iso(DateTimeOffset at) { return at.ToString(IsoFormat, CultureInfo.InvariantCulture); }

        /// <summary>The label of a wall-clock time in the given zone (never uses the machine's offset).</summary>
        public static string IsoAt(DateTime local, TimeZoneInfo zone)
        {
            // The offset is the zone's offset for that wall-clock time, so a daylight-saving
            // change is followed.
            return Iso(new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone.GetUtcOffset(local)));
        }

        public static bool TryParseIso(string s, out DateTimeOffset at)
        {
            at = DateTimeOffset.MinValue;
            if (Fmt.IsBlank(s)) return false;
            return DateTimeOffset.TryParseExact(s.Trim(), IsoFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out at);
        }

        public static Stamp Make(string till, long seq, DateTimeOffset at)
        {
            return new Stamp { Till = till, Seq = seq, At = Iso(at) };
        }
    }

    /// <summary>
    /// The till's identity and its numbering block: records pick up a (till, number) from a
    /// block reserved by RAISING the mark first, so one machine restarting after a kill
    /// stays ahead of what the previous run may already have printed. Pure logic: no IO,
    /// no UI, no clock; the host brings the strings and the mirror's reading, writes the
    /// file and logs every message here.
    /// </summary>
    public sealed class TillSequence
    {
        /// <summary>
        /// Records per block: a restart loses the unused tail of its block; the block's mark
        /// is written BEFORE any of its records, so no number is issued twice.
        /// </summary>
        public const int Block = 1000;

        public delegate long MirrorFn(string till);
        public delegate string TextFn();

        public string Till = "";
        public string Machine = "";
        public string Created = "";
        public string Previous = "";
        public long Reserved;
        public readonly List<string> Messages = new List<string>();

        private long _next = 1;

        public static TillSequence Load(Dictionary<string, string> kv, string machineCode, MirrorFn readMirror, TextFn newId, TextFn nowIso)
        {
            var s = new TillSequence();
            // A blank machine code is stored as "?", which still lets a later start on a named
            // machine see a mismatch.
            s.Machine = Fmt.IsBlank(machineCode) ? "?" : machineCode.Trim();
            string till = Get(kv, "till_id"), mach = Get(kv, "machine");
            // A missing or unreadable mark reads as 0.
            long reserved; long.TryParse(Get(kv, "seq_reserved"), NumberStyles.None, CultureInfo.InvariantCulture, out reserved);
            string prev = Get(kv, "previous"), created = Get(kv, "created");
            if (till.Length == 0 || mach != s.Machine)
            {
                // First start, OR the data folder was copied to another PC.
                // A copy must never write as the original till: it gets its own identity,
                // keeping the trail.
                string nt = newId();
                if (till.Length == 0) s.Messages.Add("till identity: first start with events - this till is " + nt + " (machine " + s.Machine + ")");
                else s.Messages.Add("till identity: the data folder was made on machine " + mach + " as till " + till + "; this is machine " + s.Machine + ", so it is a new till " + nt + " (a copy never writes as the original)");
                // The old identity is kept as "previous"; a first start has none.
                prev = till.Length > 0 ? till : "";
                till = nt; reserved = 0; created = nowIso();
            }
            // The mirror is ahead of the file only when the data folder was restored from
            // an older copy: never go below the mirror.
            long mirror = readMirror(till);
            if (mirror > reserved)
            {
                s.Messages.Add("till identity: the sequence mark in till.txt (" + reserved + ") is behind the mirror (" + mirror + ") - the data folder was put back from an older copy; continuing after " + mirror);
                reserved = mirror;
            }
            // Starting at reserved + 1 skips whatever the last run left unused in its block.
            s.Till = till; s.Reserved = reserved; s._next = reserved + 1; s.Created = created; s.Previous = prev;
            return s;
        }

        /// <summary>
        /// The next number; mustWrite = the new reservation mark must be written to the till
        /// file and mirror BEFORE the caller writes any record that carries it.
        /// </summary>
        public long NextSeq(out bool mustWrite)
        {
            mustWrite = false;
            // Example: with Reserved 2000 and next 2001, Reserved becomes 3000 and mustWrite is
            // set once; 2002..3000 then need no write. After a first start, the first call
            // reserves 1..1000.
            if (_next > Reserved) { Reserved = _next + Block - 1; mustWrite = true; }
            return _next++;
        }

        public string FileText()
        {
            var sb = new StringBuilder();
            sb.Append("# SolsaTec till identity - written by the program. Not backed up: a copy on another PC makes its own till.\r\n");
            sb.Append("till_id=").Append(Till).Append("\r\n");
            sb.Append("machine=").Append(Machine).Append("\r\n");
            sb.Append("created=").Append(Created).Append("\r\n");
            if (!Fmt.IsBlank(Previous)) sb.Append("previous=").Append(Previous).Append("\r\n");
            sb.Append("seq_reserved=").Append(Reserved.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>The till.txt key=value reader.</summary>
        public static Dictionary<string, string> ParseFile(IEnumerable<string> lines)
        {
            var kv = new Dictionary<string, string>();
            foreach (string l0 in lines)
            {
                string l = l0.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                int eq = l.IndexOf('=');
                // The line splits at the first '='. Lines with no '=' or an empty key are skipped,
                // and a repeated key keeps its last value.
                if (eq > 0) kv[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
            return kv;
        }

        private static string Get(Dictionary<string, string> kv, string key)
        {
            // A missing key reads as "", which Load treats as absent.
            string v; return kv.TryGetValue(key, out v) ? v : "";
        }
    }
}
