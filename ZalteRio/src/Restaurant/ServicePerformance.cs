/*
 * Turns derived batch timings into a performance report. Build reads each batch once and feeds
 * several rows: one total row, one per station, one per preparer at each station, and one per
 * server. It gathers seconds samples in side dictionaries keyed by row. After the loop, Finish and
 * Stats turn those samples into median, p90 and average. Rows are created on first use by key.
 * Every list is then sorted by name, with the unknown key placed after the named rows.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio.Restaurant {
    public sealed class PerfRow {
        /// <summary>
        /// Low is true while Completed is below this, so a row with 9 completed batches is flagged.
        /// </summary>
        public const int LowSample = 10;            // a smaller sample never grows a rate the store must act on
        public string Key = "", Name = "";
        public int Completed, WithTarget, OnTarget, Reworked, ServedSamples;
        public int Cancelled, Open, Delayed, Anomalies, Unavailable;
        /// <summary>
        /// These stay -1 when the row gathered no samples, because Stats leaves them at -1.
        /// </summary>
        public long Median = -1, P90 = -1, Average = -1, ReadyToServedMedian = -1;
        public double Share;                        // fractional credit of a shared batch
        public readonly List<string> Batches = new List<string>();
        public bool Low { get { return Completed < LowSample; } }
        /// <summary>
        /// With 7 of 8 on target, 87.5 rounds away from zero to 88. The value is -1 when no
        /// completed batch carried a prep target.
        /// </summary>
        public int OnTargetPct { get { return WithTarget != 0 ? (int)Math.Round(100d * OnTarget / WithTarget, MidpointRounding.AwayFromZero) : -1; } }
        public int ReworkPct { get { return Completed != 0 ? (int)Math.Round(100d * Reworked / Completed, MidpointRounding.AwayFromZero) : -1; } }
    }

    public sealed class PerfReport {
        public PerfRow Total = new PerfRow { Key = "total" };
        public readonly List<PerfRow> Stations = new List<PerfRow>();
        public readonly List<PerfRow> People = new List<PerfRow>();       // prepared, by preparer
        public readonly List<PerfRow> Waiters = new List<PerfRow>();      // served, by the server
        public readonly Dictionary<string, int> Reasons = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<long> PrepSamples = new List<long>();
    }

    // Pure performance math. No I/O, no wall-clock reads: everything needed arrives as data.
    public static class ServicePerformance {
        public const string UnknownKey = "unknown";

        // Aggregates derived batches. `nameOf` resolves a current name for a person key;
        // names the facts carry answer first.
        public static PerfReport Build(IList<BatchTiming> batches, Func<string, string> nameOf) {
            var r = new PerfReport();
            var st = new Dictionary<string, PerfRow>(StringComparer.Ordinal);
            // The station is part of the key, so one person working two stations gets two separate
            // rows.
            var per = new Dictionary<string, PerfRow>(StringComparer.Ordinal); // "person|station" rows
            var wt = new Dictionary<string, PerfRow>(StringComparer.Ordinal);
            // Both sample maps are keyed by row object, so the same row object must be used when
            // looking a row up again in Finish.
            var times = new Dictionary<PerfRow, List<long>>();
            var served = new Dictionary<PerfRow, List<long>>();
            foreach (BatchTiming b in batches) {
                PerfRow s = Row(st, b.Station, b.Station);
                // The total row and the station row classify each batch in the same way.
                foreach (PerfRow row in new[] { r.Total, s }) Count(row, b, times, served);
                foreach (string reason in b.Reasons) { int n; r.Reasons.TryGetValue(reason, out n); r.Reasons[reason] = n + 1; }
                if (b.Timed) r.PrepSamples.Add(b.PrepSec);
                if (b.Timed) {
                    long total = 0;
                    foreach (long v in b.Contributors.Values) total += v;
                    foreach (KeyValuePair<string, long> c in b.Contributors) {
                        // Every non-person contributor is merged into the one unknown row of the
                        // station.
                        string who = ServiceActors.IsPerson(c.Key) ? c.Key : UnknownKey;
                        PerfRow row = Row(per, who + "|" + b.Station, NameOf(nameOf, b, who));
                        row.Completed++;
                        // If contributors A and B gave 120 s and 60 s, A gets 0.667 and B gets
                        // 0.333. If the seconds sum to zero, each contributor gets an equal
                        // 1/count.
                        row.Share += total > 0 ? (double)c.Value / total : 1.0 / b.Contributors.Count;
                        row.Batches.Add(b.Batch);
                        List<long> list;
                        if (!times.TryGetValue(row, out list)) times[row] = list = new List<long>();
                        // A preparer's sample is their own contributed seconds, not the whole
                        // batch's prep time.
                        list.Add(c.Value);
                        if (b.HasPrepTarget) { row.WithTarget++; if (b.OnTarget) row.OnTarget++; }
                        if (b.ReworkCount > 0) row.Reworked++;
                    }
                }
                // Line to handover belongs to the person who served the guest.
                if (b.ReadyToServedSec >= 0 && !b.Delayed && !b.Anomaly && b.Outcome != "unavailable") {
                    string who = ServiceActors.IsPerson(b.ServedBy) ? b.ServedBy : UnknownKey;
                    // The name from the serving event comes first, then the usual name lookup.
                    PerfRow row = Row(wt, who, who == UnknownKey ? UnknownKey : (b.ServedByName.Length > 0 ? b.ServedByName : NameOf(nameOf, b, who)));
                    row.Completed++; row.Batches.Add(b.Batch);
                    List<long> list;
                    if (!served.TryGetValue(row, out list)) served[row] = list = new List<long>();
                    list.Add(b.ReadyToServedSec);
                }
            }
            Finish(r.Total, times, served);
            foreach (PerfRow row in st.Values) { Finish(row, times, served); r.Stations.Add(row); }
            // People rows get no handover stats, because null skips that part of Finish.
            foreach (PerfRow row in per.Values) { Finish(row, times, null); r.People.Add(row); }
            // Waiter rows have no prep samples. Stats over their handover list therefore fills
            // Median, P90 and Average, and the median is copied to ReadyToServedMedian.
            foreach (PerfRow row in wt.Values) { List<long> list; if (served.TryGetValue(row, out list)) { Stats(list, out row.Median, out row.P90, out row.Average); row.ReadyToServedMedian = row.Median; row.ServedSamples = list.Count; } r.Waiters.Add(row); }
            // Name plus key breaks ties between people who share a display name.
            Comparison<PerfRow> byName = (a, b) => a.Key == UnknownKey ? 1 : b.Key == UnknownKey ? -1 : string.Compare(a.Name + a.Key, b.Name + b.Key, StringComparison.CurrentCulture);
            r.Stations.Sort(byName); r.People.Sort(byName); r.Waiters.Sort(byName);
            return r;
        }

        static string NameOf(Func<string, string> nameOf, BatchTiming b, string who) {
            // Name precedence is the names carried by the facts, then the live lookup, then the
            // raw key itself.
            if (who == UnknownKey) return UnknownKey;
            string n;
            if (b.Names.TryGetValue(who, out n) && n.Length > 0) return n;
            string live = nameOf == null ? null : nameOf(who);
            return string.IsNullOrEmpty(live) ? who : live;
        }

        static PerfRow Row(Dictionary<string, PerfRow> d, string key, string name) {
            PerfRow row;
            // A null key or name is stored as an empty string, so the dictionary never receives a
            // null key.
            if (!d.TryGetValue(key ?? "", out row)) d[key ?? ""] = row = new PerfRow { Key = key ?? "", Name = name ?? "" };
            return row;
        }

        // How one batch counts in a row of its own.
        static void Count(PerfRow row, BatchTiming b, Dictionary<PerfRow, List<long>> times, Dictionary<PerfRow, List<long>> served) {
            row.Batches.Add(b.Batch);
            // The outcome is checked first, then delayed, then anomaly, then untimed. A batch that
            // is ready but has PrepSec -1 therefore lands in Open, not Completed.
            switch (b.Outcome) {
                case BatchTiming.Unavailable: row.Unavailable++; return;
                case BatchTiming.Cancelled: case BatchTiming.Removed: row.Cancelled++; return;
                case BatchTiming.Open: row.Open++; return;
            }
            if (b.Delayed) { row.Delayed++; return; }
            if (b.Anomaly) { row.Anomalies++; return; }
            if (!b.Timed) { row.Open++; return; }
            // Each completed batch adds a whole 1 to Share, so station and total Share equals
            // Completed.
            row.Completed++; row.Share += 1;
            List<long> list;
            if (!times.TryGetValue(row, out list)) times[row] = list = new List<long>();
            list.Add(b.PrepSec);
            if (b.HasPrepTarget) { row.WithTarget++; if (b.OnTarget) row.OnTarget++; }
            if (b.ReworkCount > 0) row.Reworked++;
            // A handover sample is added only when both ready and served times exist.
            if (b.ReadyToServedSec >= 0) {
                List<long> s;
                if (!served.TryGetValue(row, out s)) served[row] = s = new List<long>();
                s.Add(b.ReadyToServedSec);
            }
        }

        static void Finish(PerfRow row, Dictionary<PerfRow, List<long>> times, Dictionary<PerfRow, List<long>> served) {
            List<long> list;
            if (times.TryGetValue(row, out list)) Stats(list, out row.Median, out row.P90, out row.Average);
            // Only the handover median and the sample count are kept; p90 and average are
            // discarded.
            if (served != null && served.TryGetValue(row, out list)) { long w, a; Stats(list, out row.ReadyToServedMedian, out w, out a); row.ServedSamples = list.Count; }
        }

        // Median (even count averages the two middle values, rounded), nearest-rank p90, rounded average.
        public static void Stats(List<long> values, out long median, out long p90, out long average) {
            median = p90 = average = -1;
            if (values == null || values.Count == 0) return;
            // Sorting a copy leaves the caller's list order unchanged.
            List<long> s = new List<long>(values);
            s.Sort();
            int n = s.Count;
            // For [10, 20, 30, 41], the two middle values give 35.5, which rounds to 36.
            median = n % 2 == 1 ? s[n / 2] : (long)Math.Round((s[n / 2 - 1] + s[n / 2]) / 2d, MidpointRounding.AwayFromZero);
            // With n = 5, 4.5 rounds up to rank 5, which reads s[4].
            int rank = (int)Math.Ceiling(0.9 * n);
            // The clamp keeps the index within 0 to n-1.
            p90 = s[Math.Max(0, Math.Min(n - 1, rank - 1))];
            long sum = 0; foreach (long v in s) sum += v;
            // A sum of 7 over 2 samples gives 3.5, which rounds to 4.
            average = (long)Math.Round((double)sum / n, MidpointRounding.AwayFromZero);
        }
    }
}
