using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One person who wants the job - from the shop's own page or typed in at the desk.</summary>
    public sealed class HrApplicant
    {
        public const string New = "new", Interview = "interview", Offer = "offer", Hired = "hired", Rejected = "rejected";
        public const int MaxText = 1500;

        /// <summary>The pipeline, in order.</summary>
        public static readonly string[] Statuses = { New, Interview, Offer, Hired, Rejected };

        public string Id = "", Name = "", Phone = "", Email = "", Role = "";
        public string Text = "";
        /// <summary>The attached CV, base64.</summary>
        public string Cv = "", CvType = "", CvName = "";
        public string At = "";
        public string Status = New;
        public string Notes = "";
        public string By = "";
        /// <summary>The person they became, once hired.</summary>
        public string Staff = "";
        /// <summary>web, or a name at the desk.</summary>
        public string Source = "";
        public string Upd = "";

        /// <summary>
        /// Hired and rejected are final; CanMove refuses to move from them.
        /// </summary>
        public bool Closed { get { return Status == Hired || Status == Rejected; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("phone", Phone).Set("email", Email).Set("role", Role)
                .Set("text", Text).Set("cv", Cv).Set("cv_type", CvType).Set("cv_name", CvName).Set("at", At)
                .Set("status", Status).Set("notes", Notes).Set("by", By).Set("staff", Staff).Set("source", Source).Set("upd", Upd);
        }

        public static HrApplicant FromJson(object o)
        {
            if (o == null) return null;
            string st = JsonText.Str(o, "status");
            return new HrApplicant
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 80),
                Phone = HrKeys.Cut(JsonText.Str(o, "phone"), 32),
                Email = HrKeys.Cut(JsonText.Str(o, "email"), 120),
                Role = HrKeys.Cut(JsonText.Str(o, "role"), 60),
                Text = HrKeys.Cut(JsonText.Str(o, "text"), MaxText),
                Cv = JsonText.Str(o, "cv"),
                CvType = JsonText.Str(o, "cv_type"),
                CvName = HrKeys.Cut(JsonText.Str(o, "cv_name"), 120),
                At = JsonText.Str(o, "at"),
                Status = Array.IndexOf(Statuses, st) >= 0 ? st : New,
                Notes = HrKeys.Cut(JsonText.Str(o, "notes"), 2000),
                By = HrKeys.Cut(JsonText.Str(o, "by"), 80),
                Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40),
                Source = HrKeys.Cut(JsonText.Str(o, "source"), 20),
                Upd = JsonText.Str(o, "upd")
            };
        }

        /// <summary>null, or why this is not worth keeping - too little of a name, no way back to anyone, a role the shop does not have.</summary>
        public string Check(IList<string> roles)
        {
            // Fewer than two non-space characters in the name are refused.
            if (Name.Trim().Length < 2) return "hr_err_app_name";
            if (Phone.Trim().Length == 0 && Email.Trim().Length == 0) return "hr_err_app_contact";
            // An @ must come after at least one character. Only the address as given is checked,
            // and 120 matches the cap on read.
            if (Email.Trim().Length > 0 && (Email.IndexOf('@') <= 0 || Email.Length > 120)) return "hr_err_email";
            // With no roles set up, any role is accepted, including an empty one.
            if (roles != null && roles.Count > 0 && !roles.Contains(Role)) return "hr_err_app_role";
            if (Text.Length > MaxText) return "hr_err_req_text";
            return null;
        }

        /// <summary>The pipeline goes forward one step at a time, or to rejected from any open step. A closed one does not move.</summary>
        public static bool CanMove(string from, string to)
        {
            // The target must be a known status.
            if (Array.IndexOf(Statuses, to) < 0 || from == Hired || from == Rejected) return false;
            if (to == Rejected) return true;
            // Only one step forward is allowed: new to interview works, but new to offer does not,
            // and nothing moves backward.
            return Array.IndexOf(Statuses, to) == Array.IndexOf(Statuses, from) + 1;
        }
    }

    /// <summary>The hiring limits, the roles on offer and how long closed applications are kept.</summary>
    public static class Hiring
    {
        public const int DefaultKeepDays = 180;
        public const int MaxPerIpPerDay = 5;
        public const int MaxOpen = 500;

        /// <summary>The roles named in the shop's own words - what people can apply for.</summary>
        public static List<string> Roles(string text)
        {
            List<string> r = new List<string>();
            foreach (string s in (text ?? "").Split(','))
            {
                string t = s.Trim();
                if (t.Length > 0 && t.Length <= 60 && !r.Contains(t)) r.Add(t);
            }
            return r;
        }

        /// <summary>Whether a closed application is past keeping. An open one is not expired by being old.</summary>
        public static bool Expired(HrApplicant a, DateTime today, int keepDays)
        {
            if (!a.Closed) return false;
            DateTimeOffset t;
            if (!Stamps.TryParseIso(a.Upd.Length > 0 ? a.Upd : a.At, out t)) return false;
            // keepDays is at least 1. With 180 days, a record closed on 1 March is removed once
            // today reaches 28 August.
            return t.Date.AddDays(Math.Max(1, keepDays)) <= today;
        }
    }
}
