/*
 * Defines the personnel records kept beside staff members: numbered letters, onboarding and
 * offboarding checklists, and company assets. Each record writes itself with ToJson and reads
 * itself back with FromJson under the same keys. FromJson maps an unknown kind or status to a
 * default instead of failing. ChecklistTemplates chooses the lines for a new checklist, using a
 * usable workspace JSON list or else localized default keys plus country extras, and Make turns
 * those lines into numbered items for one person. HrAsset follows one item through stock, issue,
 * return or loss, and totals what a person still holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// A stored letter, with a second language and body beside the first; a non-empty Void marks it
    /// voided, and IsVoid reads that.
    /// </summary>
    public sealed class HrLetterRecord
    {
        public string Id = "", Number = "", Kind = "", Staff = "", Name = "";
        public string Lang = "", Lang2 = "", At = "", By = "", To = "", Purpose = "", Body = "", Body2 = "";
        public string Request = "", Warning = "", Void = "";

        public bool IsVoid { get { return Void.Length > 0; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("number", Number).Set("kind", Kind).Set("staff", Staff)
                .Set("name", Name).Set("lang", Lang).Set("lang2", Lang2).Set("at", At).Set("by", By)
                .Set("to", To).Set("purpose", Purpose).Set("body", Body).Set("body2", Body2).Set("request", Request)
                .Set("warning", Warning).Set("void", Void);
        }

        public static HrLetterRecord FromJson(object o)
        {
            if (o == null) return null;
            // Kind, the languages, both bodies, Request and Warning are read as they are; only the
            // shorter text fields go through HrKeys.Cut with their limits.
            return new HrLetterRecord
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Number = HrKeys.Cut(JsonText.Str(o, "number"), 20),
                Kind = JsonText.Str(o, "kind"),
                Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 80),
                Lang = JsonText.Str(o, "lang"),
                Lang2 = JsonText.Str(o, "lang2"),
                At = JsonText.Str(o, "at"),
                By = HrKeys.Cut(JsonText.Str(o, "by"), 80),
                To = HrKeys.Cut(JsonText.Str(o, "to"), 120),
                Purpose = HrKeys.Cut(JsonText.Str(o, "purpose"), 200),
                Body = JsonText.Str(o, "body"),
                Body2 = JsonText.Str(o, "body2"),
                Request = JsonText.Str(o, "request"),
                Warning = JsonText.Str(o, "warning"),
                Void = JsonText.Str(o, "void")
            };
        }
    }

    /// <summary>One line on a checklist - with whom it is done.</summary>
    public sealed class ChecklistItem
    {
        /// <summary>
        /// Due and DoneAt are strings, and an item counts as done once DoneAt is non-empty,
        /// whatever DoneBy holds.
        /// </summary>
        public string Id = "", Text = "", Assignee = "", Due = "", DoneBy = "", DoneAt = "";
        public bool Done { get { return DoneAt.Length > 0; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("text", Text).Set("assignee", Assignee)
                .Set("due", Due).Set("done_by", DoneBy).Set("done_at", DoneAt);
        }

        /// <summary>
        /// Checklist.FromJson calls this only for the non-null entries of the items array.
        /// </summary>
        public static ChecklistItem FromJson(object o)
        {
            return new ChecklistItem
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Text = HrKeys.Cut(JsonText.Str(o, "text"), 200),
                Assignee = HrKeys.Cut(JsonText.Str(o, "assignee"), 80),
                Due = JsonText.Str(o, "due"),
                DoneBy = HrKeys.Cut(JsonText.Str(o, "done_by"), 80),
                DoneAt = JsonText.Str(o, "done_at")
            };
        }
    }

    /// <summary>Onboarding or offboarding.</summary>
    public sealed class Checklist
    {
        /// <summary>
        /// Kind and Status values; FromJson keeps offboard and done, and reads anything else as
        /// onboard and open.
        /// </summary>
        public const string Onboard = "onboard";
        public const string Offboard = "offboard";
        public const string Open = "open";
        public const string Done = "done";

        public string Id = "", Kind = Onboard, Staff = "", Name = "";
        public string Created = "", By = "", Status = Open, DoneAt = "";
        /// <summary>
        /// Only Make fills this, and only for an offboard list, using the due date passed in.
        /// </summary>
        public string LastDay = "";
        public readonly List<ChecklistItem> Items = new List<ChecklistItem>();

        public int DoneCount { get { int n = 0; foreach (ChecklistItem i in Items) if (i.Done) n++; return n; } }
        /// <summary>
        /// An empty checklist is never all done, so a list with no items cannot pass this test.
        /// </summary>
        public bool AllDone { get { return Items.Count > 0 && DoneCount == Items.Count; } }
        public bool Live { get { return Status == Open; } }

        public JsonObj ToJson()
        {
            List<object> items = new List<object>();
            foreach (ChecklistItem i in Items) items.Add(i.ToJson());
            return JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("staff", Staff).Set("name", Name)
                .Set("created", Created).Set("by", By).Set("status", Status).Set("done_at", DoneAt)
                .Set("last_day", LastDay).Set("items", items);
        }

        public static Checklist FromJson(object o)
        {
            if (o == null) return null;
            Checklist c = new Checklist
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Kind = JsonText.Str(o, "kind") == Offboard ? Offboard : Onboard,
                Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40),
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 80),
                Created = JsonText.Str(o, "created"),
                By = HrKeys.Cut(JsonText.Str(o, "by"), 80),
                Status = JsonText.Str(o, "status") == Done ? Done : Open,
                DoneAt = JsonText.Str(o, "done_at"),
                LastDay = JsonText.Str(o, "last_day")
            };
            // A missing "items" key or a value that is not an array leaves the list empty. Null
            // elements are skipped, and the rest keep their stored order.
            List<object> items = JsonText.Get(o, "items") as List<object>;
            if (items != null) foreach (object i in items) if (i != null) c.Items.Add(ChecklistItem.FromJson(i));
            return c;
        }
    }

    /// <summary>The defaults and the country extras, or the workspace file's own lists in their place.</summary>
    public static class ChecklistTemplates
    {
        /// <summary>
        /// These are counts of numbered text keys: seven default lines for each kind, plus three
        /// onboarding or two offboarding extras for country AE. MaxItems caps each list in a
        /// templates file.
        /// </summary>
        public const int OnboardDefaults = 7;
        public const int OffboardDefaults = 7;
        public const int AeOnboard = 3;
        public const int AeOffboard = 2;
        public const int MaxItems = 40;

        public static List<string> Default(string kind, string country, string locale)
        {
            List<string> lines = new List<string>();
            // Any kind other than "offboard" is treated as onboarding.
            bool on = kind != Checklist.Offboard;
            int n = on ? OnboardDefaults : OffboardDefaults;
            // Builds the keys hr_cl_on_1 to hr_cl_on_7, or hr_cl_off_1 to hr_cl_off_7, and has
            // HrText.T render each one in the locale.
            for (int i = 1; i <= n; i++)
                lines.Add(HrText.T(locale, (on ? "hr_cl_on_" : "hr_cl_off_") + i.ToString(CultureInfo.InvariantCulture)));
            // Only the exact code "AE" adds extras. For example, onboarding there gives 7 + 3 = 10
            // lines.
            if (country == "AE")
            {
                int m = on ? AeOnboard : AeOffboard;
                for (int i = 1; i <= m; i++)
                    lines.Add(HrText.T(locale, (on ? "hr_cl_on_ae_" : "hr_cl_off_ae_") + i.ToString(CultureInfo.InvariantCulture)));
            }
            return lines;
        }

        /// <summary>The workspace list for one kind, or the defaults if there is none or it is unreadable.</summary>
        public static List<string> Of(string json, string kind, string country, string locale)
        {
            // Blank or whitespace-only JSON goes straight to the defaults.
            if (!string.IsNullOrWhiteSpace(json))
            {
                // Only a FormatException is treated as unreadable JSON; any other exception passes
                // on to the caller.
                try
                {
                    // The kind string is used as the key, so a file that holds only "offboard"
                    // still gives the defaults for onboarding.
                    Dictionary<string, object> o = JsonText.Parse(json) as Dictionary<string, object>;
                    List<object> list = o == null ? null : JsonText.Get(o, kind) as List<object>;
                    if (list != null && list.Count > 0)
                    {
                        List<string> lines = new List<string>();
                        foreach (object o2 in list)
                        {
                            // Each entry is turned into invariant text, passed through HrKeys.Cut
                            // with 200 and trimmed. Blank entries are dropped, and a list left
                            // with none falls back to the defaults.
                            string s = HrKeys.Cut(Convert.ToString(o2, CultureInfo.InvariantCulture), 200).Trim();
                            if (s.Length > 0) lines.Add(s);
                        }
                        if (lines.Count > 0) return lines;
                    }
                }
                catch (FormatException) { }
            }
            return Default(kind, country, locale);
        }

        /// <summary>Why a templates file is not worth saving, or null.</summary>
        public static string Invalid(string json)
        {
            // An empty file is valid, and Of then uses the defaults for both kinds.
            if (string.IsNullOrWhiteSpace(json)) return null;
            Dictionary<string, object> o;
            // A parse failure is reported as "JSON". Each reason is a short phrase naming what the
            // file should have held.
            try { o = JsonText.Parse(json) as Dictionary<string, object>; }
            catch (FormatException) { return "JSON"; }
            if (o == null) return "an object";
            foreach (KeyValuePair<string, object> kv in o)
            {
                // Keys are checked in the object's order and the first problem is returned: an
                // unknown key, a value that is not an array, or more than MaxItems entries. For
                // example, 41 items gives "up to 40 items".
                if (kv.Key != Checklist.Onboard && kv.Key != Checklist.Offboard) return "onboard or offboard";
                List<object> list = kv.Value as List<object>;
                if (list == null) return "a list per kind";
                if (list.Count > MaxItems) return "up to " + MaxItems + " items";
            }
            return null;
        }

        /// <summary>
        /// Any kind other than offboard makes an onboarding list. m must not be null, because its
        /// Id and Name are read.
        /// </summary>
        public static Checklist Make(string kind, StaffMember m, IList<string> lines, string created, string by, string due)
        {
            Checklist c = new Checklist
            {
                Id = Ids.New(), Kind = kind == Checklist.Offboard ? Checklist.Offboard : Checklist.Onboard,
                Staff = m.Id, Name = m.Name, Created = created, By = by,
                LastDay = kind == Checklist.Offboard ? due : ""
            };
            int seq = 0;
            // Items are numbered "1", "2" and so on in line order, and every item gets the same
            // due date. An empty lines list gives a checklist with no items.
            foreach (string s in lines) { seq++; c.Items.Add(new ChecklistItem { Id = seq.ToString(CultureInfo.InvariantCulture), Text = HrKeys.Cut(s, 200), Due = due }); }
            return c;
        }
    }

    /// <summary>A company asset that goes out and comes back in.</summary>
    public sealed class HrAsset
    {
        /// <summary>
        /// Kinds and statuses as stored; FromJson turns an unknown kind into Other and an unknown
        /// status into InStock.
        /// </summary>
        public const string Uniform = "uniform", Keys = "keys", Phone = "phone", Card = "card";
        public const string Vehicle = "vehicle", Tool = "tool", Other = "other";
        public const string InStock = "in_stock", Issued = "issued", Returned = "returned", Lost = "lost";

        public static readonly string[] Kinds = { Uniform, Keys, Phone, Card, Vehicle, Tool, Other };

        public string Id = "", Kind = Other, Name = "", Tag = "";
        /// <summary>What it is worth.</summary>
        public long Value;
        public string Staff = "", Holder = "", IssuedOn = "", ReturnedOn = "";
        public string Condition = "", Notes = "";
        public string Status = InStock, By = "", Upd = "";

        /// <summary>
        /// Lost items still count as outstanding, so they stay in OutstandingOf and in the value
        /// total.
        /// </summary>
        public bool Outstanding { get { return Status == Issued || Status == Lost; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("name", Name).Set("tag", Tag)
                .Set("value", Value).Set("staff", Staff).Set("holder", Holder).Set("issued", IssuedOn)
                .Set("returned", ReturnedOn).Set("condition", Condition).Set("notes", Notes)
                .Set("status", Status).Set("by", By).Set("upd", Upd);
        }

        public static HrAsset FromJson(object o)
        {
            if (o == null) return null;
            string st = JsonText.Str(o, "status");
            return new HrAsset
            {
                Id = HrKeys.Cut(JsonText.Str(o, "id"), 40),
                Kind = Array.IndexOf(Kinds, JsonText.Str(o, "kind")) >= 0 ? JsonText.Str(o, "kind") : Other,
                Name = HrKeys.Cut(JsonText.Str(o, "name"), 80),
                Tag = HrKeys.Cut(JsonText.Str(o, "tag"), 40),
                Value = JsonText.Long(o, "value"),
                Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40),
                Holder = HrKeys.Cut(JsonText.Str(o, "holder"), 80),
                IssuedOn = JsonText.Str(o, "issued"),
                ReturnedOn = JsonText.Str(o, "returned"),
                Condition = HrKeys.Cut(JsonText.Str(o, "condition"), 120),
                Notes = HrKeys.Cut(JsonText.Str(o, "notes"), 300),
                Status = st == Issued || st == Returned || st == Lost ? st : InStock,
                By = HrKeys.Cut(JsonText.Str(o, "by"), 80),
                Upd = JsonText.Str(o, "upd")
            };
        }

        public string Check()
        {
            if (Name.Trim().Length == 0) return "hr_err_asset_name";
            if (Value < 0) return "hr_err_amount";
            return null;
        }

        /// <summary>What a person still has out.</summary>
        public static List<HrAsset> OutstandingOf(IEnumerable<HrAsset> all, string staff)
        {
            List<HrAsset> list = new List<HrAsset>();
            // Matches on the Staff id only, not on the Holder name.
            foreach (HrAsset a in all) if (a.Staff == staff && a.Outstanding) list.Add(a);
            return list;
        }

        /// <summary>Their total worth.</summary>
        public static long ValueOf(IEnumerable<HrAsset> l)
        {
            long t = 0;
            // An empty sequence gives 0. For example, outstanding values 150 and 75 give 225.
            foreach (HrAsset a in l) t += a.Value;
            return t;
        }
    }
}
