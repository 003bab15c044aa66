using System;
using System.Collections.Generic;

namespace ZalteRio.Restaurant {
    // One period a person spent on a batch. A closed segment has a real start and end; an
    // open one only has a start and stamps nothing.
    public sealed class TimingSegment {
        public const string Queue = "queue", Prep = "prep", Pause = "pause", Rework = "rework", ReadyWait = "ready_wait";
        public string Kind = "";
        public DateTime Start, End = DateTime.MinValue;
        public string Actor = "unknown", ActorName = "", Reason = "";
        public bool Open { get { return End == DateTime.MinValue; } }
        /// <summary>
        /// An open segment reads as zero; a backward span is clamped to zero.
        /// </summary>
        public long Seconds { get { return Open ? 0 : Math.Max(0, (long)(End - Start).TotalSeconds); } }
    }

    // How one kitchen batch ended, in plain terms. Performance counts from these: a cancelled
    // course never reads as a slow one, and an old order that never carried the facts is
    // "unavailable", never guessed at.
    public sealed class BatchTiming {
        public const string Completed = "completed", ReadyNotServed = "ready", Open = "open", Cancelled = "cancelled", Removed = "removed", Unavailable = "unavailable";
        public string Batch = "", Order = "", Visit = "", Station = "", Spot = "", Branch = "";
        public string Outcome = Open;
        public DateTime Submitted = DateTime.MinValue, FirstStart = DateTime.MinValue, Ready = DateTime.MinValue, Served = DateTime.MinValue;
        public long QueueSec = -1, PrepSec = -1, ReadyToServedSec = -1, TotalSec = -1, ReworkSec, PausedSec;
        public int ReworkCount, PauseCount;
        public string ServedBy = ServiceActors.Unknown, ServedByName = "", SubmittedBy = ServiceActors.Unknown, Source = "";
        public readonly List<TimingSegment> Segments = new List<TimingSegment>();
        // Human seconds per person who worked on the batch, for performance rollups.
        public readonly Dictionary<string, long> Contributors = new Dictionary<string, long>(StringComparer.Ordinal);
        // The names the facts carried, by key, so performance needs no staff file.
        public readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
        // When each line became ready and each line was served: the per-line handover record.
        public readonly Dictionary<string, DateTime> LineReady = new Dictionary<string, DateTime>(StringComparer.Ordinal), LineServed = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        // The hidden facts themselves, so the detail view prints the exact record that was read.
        public readonly List<ServiceEvent> Facts = new List<ServiceEvent>();
        public readonly List<string> Reasons = new List<string>();
        // What the batch asked for, as of its submission, and the product lines it held.
        public TargetSnapshot Targets;
        public readonly HashSet<string> Products = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> Categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // True when the batch carries an intact timeline: neither old, delayed, nor impossible.
        public bool Timed { get { return (Outcome == Completed || Outcome == ReadyNotServed) && PrepSec >= 0 && !Delayed && !Anomaly; } }
        // The prepared cover was ready within its stated expectation.
        public bool HasPrepTarget { get { return Targets != null && Targets.PrepSec > 0; } }
        /// <summary>
        /// Finishing exactly on the target counts as on target.
        /// </summary>
        public bool OnTarget { get { return HasPrepTarget && PrepSec >= 0 && PrepSec <= Targets.PrepSec; } }
        public bool Delayed, Anomaly;
    }

    // Read-time accounting of service facts. Nothing here mutates a fact; the derivation runs
    // over deduplicated facts every time, so a damaged recovery or a repeated register export
    // cannot change an already derived batch.
    public static class ServiceTiming {
        // Batches present in the facts, in first-seen order. `facts` is deduplicated here.
        public static List<BatchTiming> Derive(IEnumerable<ServiceEvent> facts) {
            Dictionary<string, List<ServiceEvent>> byBatch = new Dictionary<string, List<ServiceEvent>>(StringComparer.Ordinal);
            List<string> order = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ServiceEvent e in facts) {
                if (e == null || string.IsNullOrEmpty(e.Batch)) continue;
                // Events with an empty Id are never deduplicated and all count.
                if (e.Id.Length > 0 && !seen.Add(e.Id)) continue;
                List<ServiceEvent> list;
                if (!byBatch.TryGetValue(e.Batch, out list)) { byBatch[e.Batch] = list = new List<ServiceEvent>(); order.Add(e.Batch); }
                list.Add(e);
            }
            var result = new List<BatchTiming>();
            // Batch deduplicates again, so it is also correct when called directly with raw facts.
            foreach (string name in order) result.Add(Batch(byBatch[name]));
            return result;
        }

        public static BatchTiming Batch(IList<ServiceEvent> facts) {
            List<ServiceEvent> rows = new List<ServiceEvent>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ServiceEvent e in facts) {
                if (e == null) continue;
                if (e.Id.Length > 0 && !seen.Add(e.Id)) continue;
                rows.Add(e);
            }
            // Versions decide order; the clock never outranks the event that recorded it.
            rows.Sort(delegate (ServiceEvent a, ServiceEvent b) { return a.Version != b.Version ? a.Version.CompareTo(b.Version) : a.At.CompareTo(b.At); });
            var t = new BatchTiming();
            if (rows.Count == 0) return t;
            t.Batch = rows[0].Batch; t.Station = rows[0].Station; t.Order = rows[0].Order; t.Branch = rows[0].Branch;
            DateTime last = DateTime.MinValue;
            TimingSegment current = null;
            bool everReady = false;
            string state = "";           // "", NEW, PREP, PAUSED, DONE, SERVED, CLEARED, CANCELLED
            foreach (ServiceEvent e in rows) {
                t.Facts.Add(e);
                if (e.Delayed) t.Delayed = true;
                if (e.Visit.Length > 0) t.Visit = e.Visit;
                if (e.Spot.Length > 0) t.Spot = e.Spot;
                if (e.Station.Length > 0) t.Station = e.Station;
                if (e.Reason.Length > 0) t.Reasons.Add(e.Action + ": " + e.Reason);
                DateTime at = e.At;
                // A timestamp that runs backwards flags the batch and is clamped to the previous
                // one, so no segment gets negative length.
                if (last != DateTime.MinValue && at < last) { t.Anomaly = true; at = last; }
                last = at;
                Remember(t, e);
                if (e.Action == ServiceActions.Submitted || e.Action == ServiceActions.Added)
                    foreach (ServiceItem i in e.Items) { if (i.Pid.Length > 0) t.Products.Add(i.Pid); if (i.Cat.Length > 0) t.Categories.Add(i.Cat); }
                switch (e.Action) {
                    case ServiceActions.Submitted:
                        // Only the first submission sets the start, submitter and targets; a
                        // repeat only resets state to NEW.
                        if (t.Submitted == DateTime.MinValue) { t.Submitted = at; t.SubmittedBy = e.Actor; t.Source = e.Source; t.Targets = e.Targets; current = Open(t, TimingSegment.Queue, at, e); }
                        state = "NEW";
                        break;
                    case ServiceActions.Start:
                    case ServiceActions.Resume:
                        // Resume is ignored unless paused; a repeated start by the cook already
                        // working is ignored, while a start by another cook hands the work over.
                        if ((e.Action == ServiceActions.Resume && state != "PAUSED") || (state == "PREP" && current != null && current.Actor == e.Actor)) break;
                        // Queue time is measured only up to the first start, never later ones.
                        if (t.FirstStart == DateTime.MinValue) { t.FirstStart = at; if (t.Submitted != DateTime.MinValue) t.QueueSec = Math.Max(0, (long)(at - t.Submitted).TotalSeconds); }
                        Close(t, current, at);
                        // Work after a batch has once been ready is rework, not prep.
                        current = Open(t, everReady ? TimingSegment.Rework : TimingSegment.Prep, at, e);
                        state = "PREP";
                        break;
                    case ServiceActions.Pause:
                        if (state != "PREP") break;
                        Close(t, current, at);
                        current = Open(t, TimingSegment.Pause, at, e);
                        t.PauseCount++;
                        state = "PAUSED";
                        break;
                    case ServiceActions.Ready:
                        // Line readiness records the first time only, even when the batch status
                        // does not change.
                        foreach (ServiceItem i in e.Items) if (!t.LineReady.ContainsKey(i.Id)) t.LineReady[i.Id] = at;
                        // Only a move to DONE from PREP or PAUSED ends preparation; other ready
                        // events just mark lines.
                        if (e.To != BatchStates.Done || (state != "PREP" && state != "PAUSED")) break;
                        Close(t, current, at);
                        // Ready is overwritten by a later ready after rework, so handover time
                        // runs from the last cover.
                        t.Ready = at; everReady = true;
                        current = Open(t, TimingSegment.ReadyWait, at, e);
                        state = "DONE";
                        break;
                    case ServiceActions.Rework:
                        Close(t, current, at);
                        t.ReworkCount++;
                        // Rework from DONE marks the batch as once ready even without a prior
                        // ready event in this list.
                        everReady = everReady || state == "DONE";
                        current = Open(t, TimingSegment.Rework, at, e);
                        state = "PREP";
                        break;
                    case ServiceActions.Served:
                        foreach (ServiceItem i in e.Items) if (!t.LineServed.ContainsKey(i.Id)) t.LineServed[i.Id] = at;
                        if (e.To != BatchStates.Served) break;
                        // Clearing current stops later events from closing the wait segment again.
                        Close(t, current, at); current = null;
                        t.Served = at; t.ServedBy = e.Actor; t.ServedByName = e.ActorName; state = "SERVED";
                        break;
                    case ServiceActions.Cleared:
                        Close(t, current, at); current = null; state = "CLEARED";
                        break;
                    case ServiceActions.Cancel:
                        Close(t, current, at); current = null; state = "CANCELLED";
                        break;
                }
            }
            // Totals from human segment seconds only.
            long prep = 0, rework = 0, paused = 0;
            bool anyPrep = false;
            foreach (TimingSegment g in t.Segments) {
                // Segments still open at the end contribute nothing to totals.
                if (g.Open) continue;
                // Only prep seconds are credited to people; rework seconds reach ReworkSec but no
                // contributor.
                if (g.Kind == TimingSegment.Prep) { prep += g.Seconds; anyPrep = true; Add(t, g.Actor, g.Seconds); }
                else if (g.Kind == TimingSegment.Rework) rework += g.Seconds;
                else if (g.Kind == TimingSegment.Pause) paused += g.Seconds;
            }
            t.ReworkSec = rework; t.PausedSec = paused;
            // Preparation ends at the first cover. A batch that was never ready has no verified prep time.
            if (anyPrep && t.Ready != DateTime.MinValue) t.PrepSec = prep;
            if (t.Ready != DateTime.MinValue && t.Served != DateTime.MinValue) t.ReadyToServedSec = Math.Max(0, (long)(t.Served - t.Ready).TotalSeconds);
            if (t.Submitted != DateTime.MinValue && t.Served != DateTime.MinValue) t.TotalSec = Math.Max(0, (long)(t.Served - t.Submitted).TotalSeconds);
            // No submission means no trustworthy timeline, whatever later events say.
            if (t.Submitted == DateTime.MinValue) t.Outcome = BatchTiming.Unavailable;
            else if (state == "CANCELLED") t.Outcome = BatchTiming.Cancelled;
            else if (state == "SERVED" || state == "CLEARED") t.Outcome = t.Ready != DateTime.MinValue ? BatchTiming.Completed : BatchTiming.Removed;
            else if (state == "DONE") t.Outcome = BatchTiming.ReadyNotServed;
            else t.Outcome = BatchTiming.Open;
            return t;
        }

        static void Remember(BatchTiming t, ServiceEvent e) {
            // The latest non-empty name for a person wins.
            if (ServiceActors.IsPerson(e.Actor) && e.ActorName.Length > 0) t.Names[e.Actor] = e.ActorName;
        }
        static TimingSegment Open(BatchTiming t, string kind, DateTime at, ServiceEvent e) {
            TimingSegment s = new TimingSegment { Kind = kind, Start = at, Actor = string.IsNullOrEmpty(e.Actor) ? ServiceActors.Unknown : e.Actor, ActorName = e.ActorName, Reason = e.Reason };
            t.Segments.Add(s);
            return s;
        }
        /// <summary>
        /// Ending before the start closes the segment at zero length.
        /// </summary>
        static void Close(BatchTiming t, TimingSegment s, DateTime at) { if (s != null && s.Open) s.End = at < s.Start ? s.Start : at; }
        static void Add(BatchTiming t, string actor, long sec) { string a = string.IsNullOrEmpty(actor) ? ServiceActors.Unknown : actor; long old; t.Contributors.TryGetValue(a, out old); t.Contributors[a] = old + sec; }

        // Seconds a working segment has accumulated at `nowUtc`; closed segments are final.
        public static long Elapsed(TimingSegment s, DateTime nowUtc) { return s.Open ? Math.Max(0, (long)(nowUtc - s.Start).TotalSeconds) : s.Seconds; }
    }
}
