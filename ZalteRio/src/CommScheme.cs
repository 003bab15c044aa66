using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Teams with targets. When a branch reaches its target, the people on
    /// it get a percentage of their own base as a team bonus. Targets and
    /// percentages are the owner's settings.
    /// </summary>
    public sealed class CommScheme
    {
        /// <summary>One team: a branch, its target and its percentage.</summary>
        public sealed class Team
        {
            public string Branch = "";
            public long Target;
            public decimal Pct;   // percent, 0..100
        }

        /// <summary>Targets, one per branch.</summary>
        public readonly List<Team> Teams = new List<Team>();

        /// <summary>Owner approves each person's figure before it lands on a
        /// pay line.</summary>
        public bool Approve;

        /// <summary>
        /// This setting is read and written but not used in this file.
        /// </summary>
        public bool Clawback = true;

        /// <summary>The branch's own team, else the first blank (every-branch) team.</summary>
        public Team TeamOf(string branch)
        {
            Team any = null;
            foreach (Team t in Teams)
            {
                if (t.Branch == (branch ?? "")) return t;
                if (any == null && t.Branch.Length == 0) any = t;
            }
            return any;
        }

        public static CommScheme Parse(string json)
        {
            CommScheme s = new CommScheme();
            if (string.IsNullOrWhiteSpace(json)) return s;
            object o;
            // Unparseable text gives the defaults: no approval, clawback on, no teams.
            try { o = JsonText.Parse(json.Trim()); }
            catch (FormatException) { return s; }
            s.Approve = JsonText.Bool(o, "approve");
            s.Clawback = JsonText.Bool(o, "clawback", true);
            foreach (object r in JsonText.Arr(o, "teams"))
            {
                Team t = new Team
                {
                    Branch = HrKeys.Cut(JsonText.Str(r, "branch"), 40),
                    Target = Math.Max(0, JsonText.Long(r, "target")),
                    Pct = JsonText.Dec(r, "pct")
                };
                // Teams with no target or a percentage outside (0, 100] are dropped without
                // notice.
                if (t.Target > 0 && t.Pct > 0 && t.Pct <= 100) s.Teams.Add(t);
            }
            return s;
        }

        public string ToJson()
        {
            JsonObj o = JsonText.Obj().Set("approve", Approve).Set("clawback", Clawback);
            List<object> arr = new List<object>();
            foreach (Team t in Teams)
                arr.Add(JsonText.Obj().Set("branch", t.Branch).Set("target", t.Target)
                    .Set("pct", t.Pct.ToString("0.##", CultureInfo.InvariantCulture)));
            o.Set("teams", arr);
            return JsonText.Write(o);
        }

        /// <summary>null when the text is empty or a JSON object, otherwise
        /// what it should have been.</summary>
        public static string Invalid(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonText.Parse(json.Trim()) is Dictionary<string, object>
                    ? null : "a JSON object";
            }
            catch (FormatException) { return "a JSON object"; }
        }

        /// <summary>The team bonus for one person: nothing unless the branch
        /// reached its target, otherwise the team's percentage of the
        /// person's base.</summary>
        public long TeamBonus(string branch, long branchBase, long personBase)
        {
            Team t = TeamOf(branch);
            // The bonus is paid only when the branch base is at or above the target. At 5 percent,
            // a base of 40000 gives 2000.
            if (t == null || branchBase < t.Target || personBase <= 0) return 0;
            return HrPayroll.Round(personBase * t.Pct / 100m);
        }
    }

    /// <summary>
    /// The owner's approval of one person's commission figure for a period.
    /// </summary>
    public sealed class CommApproval
    {
        public const string Pending = "pending";
        public const string Approved = "approved";

        public string Staff = "";
        public string Period = "";
        public string Status = Pending;
        public long Computed;
        public long Approved_;
        public string By = "";
        public string At = "";
        public string Note = "";

        public static string IdOf(string branch, string period, string staff)
        {
            return branch + "|" + period + "|" + staff;
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("staff", Staff).Set("period", Period).Set("status", Status)
                .Set("by", By).Set("at", At).Set("note", Note)
                .Set("computed", Computed).Set(Approved, Approved_);
        }

        public static CommApproval FromJson(object o)
        {
            if (o == null) return null;
            CommApproval a = new CommApproval
            {
                Staff = JsonText.Str(o, "staff"), Period = JsonText.Str(o, "period"),
                Status = JsonText.Str(o, "status") == Approved ? Approved : Pending,
                By = JsonText.Str(o, "by"), At = JsonText.Str(o, "at"),
                Note = HrKeys.Cut(JsonText.Str(o, "note"), 200),
                Computed = JsonText.Long(o, "computed"),
                Approved_ = JsonText.Long(o, Approved)
            };
            // A row with no staff id is dropped.
            return a.Staff.Length > 0 ? a : null;
        }
    }
}
