/*
 * Keeps the job book as one JSON object per line. Each line has a "rec" tag that marks it as a
 * job, a collection against a job, a void of a collection, or a customer's measure set. JobFile
 * writes each kind with a CRLF ending, and Parse replays the lines in file order into a JobBook,
 * so later lines can replace or change earlier ones. JobBook holds jobs in first-seen order,
 * collections per job id and measure sets per customer id, and answers lookups, number sequences,
 * job states and searches from them. JobKeys and JobStatus hold the setting names, template names
 * and status values the rest of the code compares against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// The shop's job book.
//
// A job line that does not parse is read as nothing.
namespace ZalteRio
{
    // ── the stored line ── settings-only
    public static class JobKeys
    {
        public const string Switch = "feat_jobs";

        public const string Plan = "jobs";
        public const string Template = "job_template";
        public const string Terms = "job_terms";
        public const string ExpressPct = "job_express_pct";
        public const string WarrantyDays = "job_warranty_days";
        public const string Track = "job_track";
        public const string Email = "job_email";
        public const string Tags = "job_tags";
        public const string Accessories = "job_accessories";
        public const string Steps = "job_steps";
        public const string Names = "job_names";
        public const string ShopCopy = "job_copy";
        public const string PieceTags = "job_piece_tags";
        public const string Garments = "job_garments";
        public const string Unit = "job_unit";
        public const string Days = "job_days";

        public const string Laundry = "laundry";
        public const string Tailoring = "tailoring";
        public const string Repair = "repair";
        public const string Generic = "generic";

        public const string SaleField = "job";
        public const string QueueKind = "job";
        public const string Prefix = "J";
        public const int Digits = 4;
        public const int MaxLines = 80;
        public const int MaxNote = 300;
        public const int MaxField = 120;

        public static readonly string[] Templates = { Laundry, Tailoring, Repair, Generic };

        /// <summary>
        /// Trims and lowercases the value, then falls back to generic for null or unknown names: "
        /// Repair " gives "repair" and "shoes" gives "generic".
        /// </summary>
        public static string CleanTemplate(string t)
        {
            t = (t ?? "").Trim().ToLowerInvariant();
            return Array.IndexOf(Templates, t) >= 0 ? t : Generic;
        }
    }

    public static class JobStatus
    {
        public const string Received = "received";
        public const string Approval = "approval";
        public const string Parts = "parts";
        public const string Progress = "progress";
        public const string Fitting = "fitting";
        public const string Ready = "ready";
        public const string Collected = "collected";
        public const string Cancelled = "cancelled";

        public static readonly string[] All = { Received, Approval, Parts, Progress, Fitting, Ready, Collected, Cancelled };

        /// <summary>
        /// Only collected and cancelled count as closed. Known needs an exact, case-sensitive match
        /// against All.
        /// </summary>
        public static bool Closed(string s) { return s == Collected || s == Cancelled; }
        public static bool Known(string s) { return Array.IndexOf(All, s) >= 0; }
    }

    public static class JobFile
    {
        public const string FileName = "jobs.tsv";
        public const string RecJob = "job";
        public const string RecCollection = "col";
        public const string RecVoid = "void";
        public const string RecMeasure = "mset";

        public static string JobLine(Job j)
        {
            // The job's own JSON gets a "rec" tag so Parse can tell the record kinds apart.
            JsonObj o = j.ToJson();
            o.Set("rec", RecJob);
            return JsonText.Write(o) + "\r\n";
        }

        public static string CollectionLine(string jobId, JobCollection c)
        {
            JsonObj o = c.ToJson();
            // The owning job id is stored under the "job" field so Parse can attach the collection
            // to its job.
            o.Set("rec", RecCollection).Set(RecJob, jobId ?? "");
            return JsonText.Write(o) + "\r\n";
        }

        public static string VoidLine(string jobId, string receipt, string at, string by)
        {
            // A void record names a collection by its job id and receipt. It does not carry the
            // collection itself.
            return JsonText.Write(JsonText.Obj().Set("rec", RecVoid).Set(RecJob, jobId ?? "")
                .Set("receipt", receipt ?? "").Set("at", at ?? "").Set("by", by ?? "")) + "\r\n";
        }

        public static string MeasureLine(string customerId, MeasureSet m)
        {
            JsonObj o = m.ToJson();
            o.Set("rec", RecMeasure).Set("cid", customerId ?? "");
            return JsonText.Write(o) + "\r\n";
        }

        /// <summary>
        /// Uses invariant digits, so 42 gives "#42".
        /// </summary>
        public static string KeyOf(int receiptNo) { return "#" + receiptNo.ToString(CultureInfo.InvariantCulture); }

        public static JobBook Parse(IEnumerable<string> lines)
        {
            var book = new JobBook();
            if (lines == null) return book;
            foreach (string raw in lines)
            {
                // Removes whitespace and byte-order marks from both ends, so a file's first line
                // still starts with '{'.
                string line = (raw ?? "").Trim().Trim('\uFEFF');
                if (line.Length == 0 || line[0] != '{') continue;
                object o;
                // A line that fails to parse is skipped and reading carries on with the next line.
                try { o = JsonText.Parse(line); }
                catch (FormatException) { continue; }
                catch (ArgumentException) { continue; }
                if (o == null) continue;
                // A line without a "rec" tag is read as a job. Tags not matched below are ignored.
                string rec = JsonText.Str(o, "rec", RecJob);
                if (rec == RecJob)
                {
                    Job j = Job.FromJson(o);
                    if (j != null) book.PutJob(j);
                }
                else if (rec == RecCollection)
                {
                    JobCollection c = JobCollection.FromJson(o);
                    // A collection with an empty job id is dropped inside AddCollection.
                    if (c != null) book.AddCollection(JsonText.Str(o, RecJob), c);
                }
                else if (rec == RecVoid)
                {
                    // A void only marks collections already read, so a void line placed before its
                    // collection line has no effect.
                    book.MarkVoid(JsonText.Str(o, RecJob), JsonText.Str(o, "receipt"));
                }
                else if (rec == RecMeasure)
                {
                    MeasureSet m = MeasureSet.FromJson(o);
                    if (m != null) book.PutMeasure(JsonText.Str(o, "cid"), m);
                }
            }
            return book;
        }
    }

    public sealed class JobBook
    {
        /// <summary>
        /// Jobs by id. _order keeps the order in which each id was first seen.
        /// </summary>
        private readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>(StringComparer.Ordinal);
        private readonly List<string> _order = new List<string>();
        private readonly Dictionary<string, List<JobCollection>> _cols = new Dictionary<string, List<JobCollection>>(StringComparer.Ordinal);
        /// <summary>
        /// Measure sets per customer id, each keyed by the set's own Id.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, MeasureSet>> _sets = new Dictionary<string, Dictionary<string, MeasureSet>>(StringComparer.Ordinal);

        internal void PutJob(Job j)
        {
            // Re-putting an id keeps its first position but replaces its content: lines for A, B,
            // then A again give the order A, B with the later A.
            if (!_jobs.ContainsKey(j.Id)) _order.Add(j.Id);
            _jobs[j.Id] = j;
        }

        internal void AddCollection(string jobId, JobCollection c)
        {
            if (string.IsNullOrEmpty(jobId)) return;
            List<JobCollection> list;
            if (!_cols.TryGetValue(jobId, out list)) { list = new List<JobCollection>(); _cols[jobId] = list; }
            // The duplicate key is the collection's Key, or its Receipt when Key is empty. The
            // first collection read under a key is kept and later ones are dropped.
            string key = c.Key.Length > 0 ? c.Key : c.Receipt;
            foreach (var e in list) if ((e.Key.Length > 0 ? e.Key : e.Receipt) == key) return;
            list.Add(c);
        }

        internal void MarkVoid(string jobId, string receipt)
        {
            List<JobCollection> list;
            if (string.IsNullOrEmpty(jobId) || !_cols.TryGetValue(jobId, out list)) return;
            // Every collection on that job with the matching receipt is marked void.
            foreach (var c in list) if (c.Receipt == receipt) c.Void = true;
        }

        internal void PutMeasure(string cid, MeasureSet m)
        {
            if (string.IsNullOrEmpty(cid)) return;
            Dictionary<string, MeasureSet> set;
            if (!_sets.TryGetValue(cid, out set)) { set = new Dictionary<string, MeasureSet>(StringComparer.Ordinal); _sets[cid] = set; }
            // A later set with the same Id replaces the earlier one.
            set[m.Id] = m;
        }

        public List<Job> Jobs
        {
            get
            {
                var r = new List<Job>();
                // Builds a new list on each call, in first-seen order.
                foreach (string id in _order) r.Add(_jobs[id]);
                return r;
            }
        }

        public Job Find(string id)
        {
            Job j;
            return id != null && _jobs.TryGetValue(id, out j) ? j : null;
        }

        public List<JobCollection> CollectionsOf(string jobId)
        {
            List<JobCollection> list;
            // Returns a new list, so adding to or removing from it leaves the book unchanged. The
            // collection objects in it are the same ones the book holds.
            return jobId != null && _cols.TryGetValue(jobId, out list) ? new List<JobCollection>(list) : new List<JobCollection>();
        }

        /// <summary>Which job a collected receipt settled.</summary>
        public Job CollectedBy(string receipt, out JobCollection collection)
        {
            collection = null;
            // Searches every job's collections and returns on the first non-void match. Find gives
            // null when collections exist for an id that has no job record.
            foreach (var kv in _cols)
                foreach (var c in kv.Value)
                    if (!c.Void && c.Receipt == receipt) { collection = c; return Find(kv.Key); }
            return null;
        }

        public List<MeasureSet> MeasuresOf(string cid)
        {
            var r = new List<MeasureSet>();
            Dictionary<string, MeasureSet> set;
            if (cid != null && _sets.TryGetValue(cid, out set)) r.AddRange(set.Values);
            // Sorts by At compared as text, in descending order.
            r.Sort((a, b) => string.CompareOrdinal(b.At, a.At));
            return r;
        }

        /// <summary>The highest number already used in a series.</summary>
        public long HighestSeq(string series)
        {
            // Returns zero when no job number in that series parses.
            long high = 0;
            foreach (var j in _jobs.Values)
            {
                string s; long n;
                if (JobNumbers.TryParse(j.Number, out s, out n) && s == series && n > high) high = n;
            }
            return high;
        }

        public JobState State(Job j, decimal vatPct, bool vatAdded, Func<Job, long> depositLeft)
        {
            // A null deposit function passes -1 to JobState.Of in place of a deposit amount.
            return JobState.Of(j, CollectionsOf(j.Id), depositLeft == null ? -1 : depositLeft(j), vatPct, vatAdded);
        }

        public List<JobState> States(decimal vatPct, bool vatAdded, Func<Job, long> depositLeft)
        {
            var r = new List<JobState>();
            foreach (var j in Jobs) r.Add(State(j, vatPct, vatAdded, depositLeft));
            return r;
        }

        /// <summary>Finds jobs by a job number, a shown code, a phone or a name.</summary>
        public List<Job> Search(string code)
        {
            var r = new List<Job>();
            string c = (code ?? "").Trim();
            if (c.Length == 0) return r;
            // An empty result means the code is not read as a job number, so only the shown-code,
            // phone and name tests can match.
            string asNumber = JobNumbers.FromPiece(c);
            string digits = PhoneRules.Digits(c);
            foreach (var j in Jobs)
            {
                bool hit = false;
                // The tests are tried in order and the first match decides: number or provisional
                // number, then shown code, then phone, then name.
                if (asNumber.Length > 0 && (
                    string.Equals(j.Number, asNumber, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(j.Prov, asNumber, StringComparison.OrdinalIgnoreCase))) hit = true;
                else if (string.Equals(j.Shown, c, StringComparison.OrdinalIgnoreCase)) hit = true;
                else if (digits.Length >= 6 && digits.Length == c.Replace(" ", "").Replace("+", "").Length
                    && PhoneRules.Digits(j.Phone).EndsWith(digits, StringComparison.Ordinal)) hit = true;
                else if (c.Length >= 2 && digits.Length == 0 && (j.Name ?? "").IndexOf(c, StringComparison.CurrentCultureIgnoreCase) >= 0) hit = true;
                if (hit) r.Add(j);
            }
            // Open jobs come before closed ones, and within each group At is compared as text in
            // descending order.
            r.Sort((a, b) => a.Closed != b.Closed ? (a.Closed ? 1 : -1) : string.CompareOrdinal(b.At, a.At));
            return r;
        }
    }
}
