using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The receipt numbers each till counts upward from - a small text file in the given folder,
    /// one line per series with the last number taken.
    /// </summary>
    public sealed class TillSeries
    {
        public const string FileName = "numbers.txt";

        public readonly string Dir;
        public readonly string Series;
        public readonly int Digits;
        /// <summary>
        /// Last is the last number handed out. Next returns Last + 1.
        /// </summary>
        public long Last;
        /// <summary>True when Load had to move past a number the file did not know - it was taken some other way.</summary>
        public bool Repaired;

        /// <summary>
        /// Holds every series in the file, not only this till's, so Write keeps the other tills'
        /// lines.
        /// </summary>
        readonly Dictionary<string, long> _all = new Dictionary<string, long>();
        readonly object _lock = new object();

        TillSeries(string dir, string series, int digits)
        {
            Dir = dir;
            Series = series;
            Digits = digits;
        }

        public string Path { get { return System.IO.Path.Combine(Dir, FileName); } }

        /// <summary>
        /// Reads the file, and never hands back a number at or below the highest one already
        /// known to be taken - when the file is behind, it is moved forward and written again.
        /// </summary>
        public static TillSeries Load(string dir, string series, int digits, long highestKnown, Action<string> log)
        {
            if (string.IsNullOrEmpty(series)) throw new ArgumentException("series");
            var t = new TillSeries(dir, series, digits);
            var p = t.Path;
            if (File.Exists(p))
            {
                try
                {
                    foreach (var raw in File.ReadAllLines(p, Encoding.UTF8))
                    {
                        // BOM and NUL characters are stripped, since a file cut short by a crash
                        // can be padded with NULs.
                        var line = raw.Trim().Trim('\0', '\uFEFF');
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        var eq = line.IndexOf('=');
                        // A line with no key before '=' is skipped, and so is a value that does
                        // not parse. One bad line never loses the rest.
                        if (eq <= 0) continue;
                        long v;
                        if (long.TryParse(line.Substring(eq + 1).Trim(),
                            NumberStyles.None, CultureInfo.InvariantCulture, out v))
                            t._all[line.Substring(0, eq).Trim()] = v;
                    }
                }
                catch (Exception e) { if (log != null) log("till numbers: cannot read " + FileName + ": " + e.Message); throw; }
            }

            long cur;
            t._all.TryGetValue(series, out cur);
            // highestKnown wins over the file. With the file at 100 and 120 already taken,
            // counting continues at 121.
            if (highestKnown > cur)
            {
                if (log != null) log("till numbers: " + series + " was at " + cur
                    + " in " + FileName + " but " + highestKnown + " is already taken - continuing after " + highestKnown);
                cur = highestKnown;
                t._all[series] = cur;
                t.Repaired = true;
                try { t.Write(); }
                catch (Exception e) { if (log != null) log("till numbers: " + e.Message); }
            }
            t.Last = cur;
            return t;
        }

        /// <summary>The next number, written down. Two calls through here never get the same one.</summary>
        public string Next(out long seq)
        {
            // The lock makes reading Last, writing the file and advancing Last one step, so two
            // threads can never get the same number.
            lock (_lock)
            {
                seq = Last + 1;
                _all[Series] = seq;
                // The file is written before Last moves. If Write throws, Last stays put, and the
                // number is not handed out by that call.
                Write();
                Last = seq;
                return ReceiptNumbers.Format(Series, seq, Digits);
            }
        }

        /// <summary>
        /// Give a number back - but only the one that was just taken, and only while nothing has
        /// been taken after it.
        /// </summary>
        public bool GiveBack(long seq)
        {
            lock (_lock)
            {
                // Only the most recent number can be returned, so there is never a gap below a
                // number already handed out.
                if (seq <= 0 || seq != Last) return false;
                _all[Series] = seq - 1;
                Write();
                Last = seq - 1;
                return true;
            }
        }

        /// <summary>Never hand out anything at or below n.</summary>
        public void Raise(long n)
        {
            lock (_lock)
            {
                // Raise only moves forward. A lower or equal n leaves the counter alone.
                if (n <= Last) return;
                _all[Series] = n;
                Write();
                Last = n;
            }
        }

        public string Format(long seq)
        {
            return ReceiptNumbers.Format(Series, seq, Digits);
        }

        void Write()
        {
            var sb = new StringBuilder();
            sb.Append("# SolsaTec till numbers - the last receipt number taken of each series. Written by the program.\n");
            foreach (var kv in _all)
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // The whole file is rewritten, with every series in the dictionary's order.
            OfflineQueue.WriteDurable(Path, sb.ToString());
        }
    }
}
