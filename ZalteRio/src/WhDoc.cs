/*
 * Holds one transfer's route, time stamps, lines and issues, and derives its totals by summing
 * over the lines. WhFlow reads and changes Status, the lines and the issues; the totals here are
 * getters, so each read recomputes them from the current line and issue values.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One transfer document: where it goes from and to, its lines and its issues.
    /// </summary>
    public sealed class WhDoc
    {
        public long No;
        public long V;

        public string Mode = "transit";
        public string Status = "requested";

        public string FromBranch = "";
        public string FromLoc = "";
        public string ToBranch = "";
        public string ToLoc = "";
        public string FromName = "";
        public string ToName = "";
        public string Note = "";
        public string Source = "";
        public string SourceRef = "";

        public string CreatedAt = "";
        public string DispatchedAt = "";
        public string ReceivedAt = "";
        public string DoneAt = "";

        public readonly List<WhLine> Lines = new List<WhLine>();
        public readonly List<WhIssue> Issues = new List<WhIssue>();

        public string FromKey
        {
            get { return WhKeys.StockKey(FromBranch, FromLoc); }
        }

        public string ToKey
        {
            get { return WhKeys.StockKey(ToBranch, ToLoc); }
        }

        /// <summary>
        /// Returns the first line whose Pid matches exactly, or null; the flow methods turn a null
        /// into a "no_line" error.
        /// </summary>
        public WhLine Line(string pid)
        {
            foreach (WhLine l in Lines)
            {
                if (l.Pid == pid) { return l; }
            }
            return null;
        }

        /// <summary>Units still on the way, over all lines.</summary>
        public long InTransit
        {
            get
            {
                long n = 0;
                foreach (WhLine l in Lines) { n += l.InTransit; }
                return n;
            }
        }

        /// <summary>Value sent, in piastres.</summary>
        public long SentValue
        {
            get
            {
                long n = 0;
                foreach (WhLine l in Lines) { n += l.Value; }
                return n;
            }
        }

        /// <summary>Value still on the way, in piastres.</summary>
        public long InTransitValue
        {
            get
            {
                long n = 0;
                // Truncates per line before summing: 3 units at cost 1500 give 4500 / 1000 = 4, so
                // two such lines give 8, not 9.
                foreach (WhLine l in Lines) { n += l.InTransit * l.Cost / 1000; }
                return n;
            }
        }

        public int OpenIssues
        {
            get
            {
                int n = 0;
                foreach (WhIssue i in Issues)
                {
                    // Only "open" issues count; WhFlow.StatusAfter uses this count to leave a
                    // document with nothing in transit at Received rather than Done.
                    if (i.State == "open") { n++; }
                }
                return n;
            }
        }
    }
}
