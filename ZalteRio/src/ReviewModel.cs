/*
 * Models performance reviews. A ReviewCycle, either a normal cycle or a probation, groups
 * ReviewEntry records; each entry ties one staff member to a cycle through the cycle's id and
 * carries self and manager ratings plus a list of goals. An entry's status is open, self_done or
 * done, and ToSelfJson gives the employee a copy with manager data withheld. ReviewScale turns the
 * comma-separated rating labels into a list, checks a scale before it is saved, and tests whether
 * a rating belongs to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>One review cycle, or a probation.</summary>
    public sealed class ReviewCycle
    {
        /// <summary>
        /// Kind and Status values; FromJson keeps probation and closed, and reads anything else as
        /// cycle and open.
        /// </summary>
        public const string Cycle = "cycle";
        public const string Probation = "probation";
        public const string Open = "open";
        public const string Closed = "closed";

        public string Id = "", Name = "", Kind = Cycle;
        public string From = "", To = "", Due = "";
        public string Status = Open, Created = "", By = "";

        public bool Live { get { return Status == Open; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("kind", Kind).Set("from", From)
                .Set("to", To).Set("due", Due).Set("status", Status).Set("created", Created).Set("by", By);
        }

        public static ReviewCycle FromJson(object o)
        {
            if (o == null) return null;
            return new ReviewCycle
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 80),
                Kind = JsonText.Str(o, "kind") == Probation ? Probation : Cycle,
                From = JsonText.Str(o, "from"),
                To = JsonText.Str(o, "to"),
                Due = JsonText.Str(o, "due"),
                Status = JsonText.Str(o, "status") == Closed ? Closed : Open,
                Created = JsonText.Str(o, "created"),
                By = HrKeys.Cut(JsonText.Str(o, "by"), 80)
            };
        }
    }

    /// <summary>
    /// One goal line. FromJson passes its text through HrKeys.Cut with 200 and reads "done" as a
    /// bool.
    /// </summary>
    public sealed class ReviewGoal
    {
        public string Text = "";
        public bool Done;

        public JsonObj ToJson() { return JsonText.Obj().Set("text", Text).Set("done", Done); }

        public static ReviewGoal FromJson(object o)
        {
            return new ReviewGoal { Text = HrKeys.Cut(JsonText.Str(o, "text"), 200), Done = JsonText.Bool(o, "done") };
        }
    }

    /// <summary>One person's rating for one review.</summary>
    public sealed class ReviewEntry
    {
        /// <summary>
        /// Entry statuses; FromJson keeps self_done and done, and reads anything else as open.
        /// </summary>
        public const string Open = "open";
        public const string SelfDone = "self_done";
        public const string Done = "done";

        public const int MaxGoals = 10;

        /// <summary>
        /// Cycle holds the id of the ReviewCycle this entry belongs to.
        /// </summary>
        public string Id = "", Cycle = "", Staff = "", Name = "";
        public string Status = Open;
        public string SelfRating = "", SelfNotes = "", SelfAt = "";
        public string MgrRating = "", MgrNotes = "", MgrBy = "", MgrAt = "";
        public string ProbationEnd = "", Created = "";
        public readonly List<ReviewGoal> Goals = new List<ReviewGoal>();

        /// <summary>
        /// An entry counts as a probation review when it has a probation end date, whatever its
        /// cycle's kind is.
        /// </summary>
        public bool IsProbation { get { return ProbationEnd.Length > 0; } }

        public JsonObj ToJson()
        {
            List<object> goals = new List<object>();
            foreach (ReviewGoal g in Goals) goals.Add(g.ToJson());
            return JsonText.Obj().Set("id", Id).Set("cycle", Cycle).Set("staff", Staff).Set("name", Name)
                .Set("status", Status).Set("self_rating", SelfRating).Set("self_notes", SelfNotes).Set("self_at", SelfAt)
                .Set("mgr_rating", MgrRating).Set("mgr_notes", MgrNotes).Set("mgr_by", MgrBy).Set("mgr_at", MgrAt)
                .Set("probation_end", ProbationEnd).Set("created", Created).Set("goals", goals);
        }

        public static ReviewEntry FromJson(object o)
        {
            if (o == null) return null;
            string st = JsonText.Str(o, "status");
            ReviewEntry e = new ReviewEntry
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Cycle = HrKeys.Cut(JsonText.Str(o, "cycle"), 40),
                Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 80),
                Status = st == SelfDone || st == Done ? st : Open,
                SelfRating = HrKeys.Cut(JsonText.Str(o, "self_rating"), 20),
                SelfNotes = HrKeys.Cut(JsonText.Str(o, "self_notes"), 2000),
                SelfAt = JsonText.Str(o, "self_at"),
                MgrRating = HrKeys.Cut(JsonText.Str(o, "mgr_rating"), 20),
                MgrNotes = HrKeys.Cut(JsonText.Str(o, "mgr_notes"), 2000),
                MgrBy = HrKeys.Cut(JsonText.Str(o, "mgr_by"), 80),
                MgrAt = JsonText.Str(o, "mgr_at"),
                ProbationEnd = JsonText.Str(o, "probation_end"),
                Created = JsonText.Str(o, "created")
            };
            // Goals keep their stored order. A missing array gives no goals, and null entries are
            // skipped.
            List<object> goals = JsonText.Get(o, "goals") as List<object>;
            if (goals != null) foreach (object g in goals) if (g != null) e.Goals.Add(ReviewGoal.FromJson(g));
            return e;
        }

        /// <summary>What the employee may see: the manager's notes are blanked, and the manager's rating until the review is done.</summary>
        public JsonObj ToSelfJson()
        {
            // Starts from the full JSON, so every other field, goals included, is still shown.
            JsonObj j = ToJson();
            j.Set("mgr_notes", "");
            // Until the status is Done, even an employee who has finished the self review cannot
            // see the manager's rating.
            if (Status != Done) j.Set("mgr_rating", "");
            return j;
        }
    }

    /// <summary>The rating labels.</summary>
    public static class ReviewScale
    {
        /// <summary>The comma-separated labels in the order they were offered, with 1..5 when there are too few or too many.</summary>
        public static List<string> Parse(string text)
        {
            List<string> labels = new List<string>();
            foreach (string s in (text ?? "").Split(','))
            {
                string t = s.Trim();
                // Empty labels and labels longer than 20 characters are dropped without error,
                // whereas Invalid rejects a long one. Duplicate labels are kept.
                if (t.Length > 0 && t.Length <= 20) labels.Add(t);
            }
            // Fewer than 2 or more than 10 usable labels fall back to 1..5. For example, "Low,
            // Mid, High" gives those three labels, while "Good" alone gives "1" to "5".
            if (labels.Count < 2 || labels.Count > 10)
            {
                labels.Clear();
                for (int i = 1; i <= 5; i++) labels.Add(i.ToString(CultureInfo.InvariantCulture));
            }
            return labels;
        }

        /// <summary>Why a scale does not fit, or null. An empty scale is the default and is fine.</summary>
        public static string Invalid(string text)
        {
            // Blank text is accepted because Parse then supplies 1..5.
            if (string.IsNullOrWhiteSpace(text)) return null;
            int n = 0;
            foreach (string s in text.Split(','))
            {
                string t = s.Trim();
                // Empty pieces from stray commas are skipped, so "A,,B" counts as 2 labels.
                if (t.Length == 0) continue;
                if (t.Length > 20) return "a label up to 20 characters";
                n++;
            }
            // Only non-empty labels are counted, so " , " has none and is rejected.
            if (n < 2 || n > 10) return "2 to 10 labels";
            return null;
        }

        /// <summary>The rating is one of the labels, or it is nothing.</summary>
        public static bool Has(string text, string rating) { return rating.Length == 0 || Parse(text).Contains(rating); }
    }
}
