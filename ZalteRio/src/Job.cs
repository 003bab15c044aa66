/*
 * Models customer jobs on a jobsheet: per-trade templates of steps and tag lists, shop-wide
 * settings stored as string key/value pairs, and the job record with its lines, timeline events
 * and partial hand-overs. JobTemplate.Of supplies the defaults. JobSettings.Read layers the stored
 * settings over those defaults, and ToSettings writes them back in the same pipe-, semicolon- and
 * equals-delimited formats. Each record type pairs ToJson with a FromJson that trims and caps many
 * strings and replaces unknown enumerated values with defaults. Job.Copy depends on that round
 * trip to build an independent job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalteRio
{
    /// <summary>
    /// Default values for one trade. The field initialisers hold the generic values, and only Of
    /// sets them per trade. JobSettings.Read copies Days, WarrantyDays, PieceTags, Tags,
    /// Accessories and Garments as fallbacks when the matching setting is blank.
    /// </summary>
    public sealed class JobTemplate
    {
        public string Code = "generic";
        /// <summary>
        /// Ordered status codes a job walks through. JobSettings.Flow returns them in this order,
        /// minus any that are switched off.
        /// </summary>
        public string[] Steps = new string[0];
        /// <summary>
        /// The subset of Steps that settings may switch off. Read ignores a step listed in
        /// job_steps unless it appears here.
        /// </summary>
        public string[] Optional = new string[0];
        public int Days = 2;
        public int WarrantyDays;
        public bool PieceTags;
        public bool Measurements;
        public bool Device;
        public bool Approval;
        public string[] Tags = new string[0];
        public string[] Accessories = new string[0];
        /// <summary>
        /// Garment name paired with its measurement field names, in display order. It is a list
        /// rather than a dictionary, so order is kept and the same name may appear twice.
        /// </summary>
        public readonly List<System.Collections.Generic.KeyValuePair<string, string[]>> Garments = new List<System.Collections.Generic.KeyValuePair<string, string[]>>();
        public string[] Items = new string[0];
        public string[] Services = new string[0];

        /// <summary>
        /// Builds a fresh template on each call, so changing one result never affects another. Any
        /// cleaned code other than the three trades gets the generic values but keeps its own Code.
        /// </summary>
        public static JobTemplate Of(string code)
        {
            var t = new JobTemplate { Code = JobKeys.CleanTemplate(code) };
            switch (t.Code)
            {
                case "laundry":
                    t.Steps = new[] { "received", "progress", "ready" };
                    t.Days = 2;
                    t.PieceTags = true;
                    t.Tags = new[] { "stain", "tear", "button", "faded", "delicate", "no_starch" };
                    t.Items = new[] { "shirt", "trousers", "abaya", "kandura", "suit", "dress", "bedsheet", "blanket" };
                    t.Services = new[] { "wash_iron", "iron", "dry_clean" };
                    break;
                case "tailoring":
                    t.Steps = new[] { "received", "progress", "fitting", "ready" };
                    // Because "fitting" is listed as optional, a shop can drop it from the
                    // tailoring flow through job_steps.
                    t.Optional = new[] { "fitting" };
                    t.Days = 7;
                    t.Measurements = true;
                    t.Tags = new[] { "urgent_fit", "own_fabric", "embroidery", "lining" };
                    t.Garments.Add(new System.Collections.Generic.KeyValuePair<string, string[]>("kandura",
                        new[] { "length", "shoulder", "chest", "waist", "sleeve", "neck", "cuff" }));
                    t.Garments.Add(new System.Collections.Generic.KeyValuePair<string, string[]>("abaya",
                        new[] { "length", "shoulder", "chest", "sleeve", "wrist" }));
                    t.Garments.Add(new System.Collections.Generic.KeyValuePair<string, string[]>("shirt",
                        new[] { "length", "shoulder", "chest", "waist", "sleeve", "neck" }));
                    t.Garments.Add(new System.Collections.Generic.KeyValuePair<string, string[]>("trousers",
                        new[] { "length", "waist", "hip", "thigh", "bottom" }));
                    t.Garments.Add(new System.Collections.Generic.KeyValuePair<string, string[]>("suit",
                        new[] { "length", "shoulder", "chest", "waist", "sleeve", "hip", "trouser_length" }));
                    break;
                case "repair":
                    t.Steps = new[] { "received", "approval", "parts", "progress", "ready" };
                    // Only "parts" may be switched off, so "approval" always stays in the repair
                    // flow.
                    t.Optional = new[] { "parts" };
                    t.Days = 3;
                    // Thirty days becomes the warranty whenever job_warranty_days is blank or
                    // unparseable.
                    t.WarrantyDays = 30;
                    t.Device = true;
                    t.Approval = true;
                    t.Tags = new[] { "scratched", "cracked_screen", "dented", "water", "no_power", "bent" };
                    t.Accessories = new[] { "charger", "cable", "case", "sim", "memory_card", "box" };
                    break;
                default:
                    t.Steps = new[] { "received", "progress", "ready" };
                    t.Days = 3;
                    t.Tags = new[] { "urgent", "fragile" };
                    break;
            }
            return t;
        }
    }

    /// <summary>
    /// Every setting job tracking reads, in one place.
    /// </summary>
    public sealed class JobSettings
    {
        /// <summary>
        /// True only when the stored feat_jobs setting is exactly "1".
        /// </summary>
        public bool On;
        public JobTemplate Template = JobTemplate.Of("generic");
        public string Terms = "";
        public int ExpressPct = 50;
        public int WarrantyDays;
        public int Days = 2;
        public bool Track = true;
        public bool Email = true;
        public bool ShopCopy = true;
        public bool PieceTags;
        public List<string> Tags = new List<string>();
        public List<string> Accessories = new List<string>();
        /// <summary>
        /// Step codes switched off. Read adds only codes that appear in Template.Optional.
        /// </summary>
        public HashSet<string> Off = new HashSet<string>();
        /// <summary>
        /// Status code mapped to the shop's own display name. StatusName consults it before the
        /// translator.
        /// </summary>
        public Dictionary<string, string> Names = new Dictionary<string, string>();
        public List<System.Collections.Generic.KeyValuePair<string, string[]>> Garments =
            new List<System.Collections.Generic.KeyValuePair<string, string[]>>();
        /// <summary>
        /// Read only ever sets "cm" or "in".
        /// </summary>
        public string Unit = "cm";

        public string Code { get { return Template.Code; } }

        /// <summary>
        /// Builds a new list on each read. For the repair template with Off = {"parts"} it yields
        /// received, approval, progress, ready.
        /// </summary>
        public List<string> Flow
        {
            get
            {
                var r = new List<string>();
                foreach (string s in Template.Steps) if (!Off.Contains(s)) r.Add(s);
                return r;
            }
        }

        /// <summary>
        /// Parses a pipe-delimited list. Each entry has its line breaks turned into spaces and is
        /// then trimmed. Empty entries, entries over 60 characters and exact (case-sensitive)
        /// duplicates are dropped. For example, "a| b |a||" gives ["a", "b"]. Null is treated as
        /// empty and gives an empty list.
        /// </summary>
        public static List<string> Split(string v)
        {
            var r = new List<string>();
            foreach (string part in (v ?? "").Split('|'))
            {
                string s = part.Replace("\r", " ").Replace("\n", " ").Trim();
                if (s.Length > 0 && s.Length <= 60 && !r.Contains(s)) r.Add(s);
                // The check comes after the add, so the list holds at most 40 entries.
                if (r.Count >= 40) break;
            }
            return r;
        }

        /// <summary>
        /// Writes entries in the form Split reads back. Pipes inside an entry become spaces so they
        /// cannot split it on re-read, and empty or duplicate entries are skipped. Entries over 60
        /// characters are kept here, but Split drops them when reading.
        /// </summary>
        public static string Join(IEnumerable<string> l)
        {
            var r = new List<string>();
            if (l != null) foreach (string s0 in l)
            {
                string s = (s0 ?? "").Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
                if (s.Length > 0 && !r.Contains(s)) r.Add(s);
            }
            return string.Join("|", r.ToArray());
        }

        /// <summary>
        /// Parses an invariant-culture integer and falls back to def when the text is empty,
        /// non-numeric or overflows. The result, default included, is then clamped. For example,
        /// "500" with a range of 0..300 gives 300, and "abc" with def 50 gives 50.
        /// </summary>
        private static int Int(string v, int def, int min, int max)
        {
            int x;
            if (!int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out x)) x = def;
            return Math.Max(min, Math.Min(max, x));
        }

        // "kandura:length,shoulder;shirt:length,chest"
        public static List<System.Collections.Generic.KeyValuePair<string, string[]>> ParseGarments(string v)
        {
            // Entries are separated by ';'. Within an entry the name comes before the first ':'
            // and the fields after it are separated by ','.
            var r = new List<System.Collections.Generic.KeyValuePair<string, string[]>>();
            foreach (string part in (v ?? "").Split(';'))
            {
                int colon = part.IndexOf(':');
                // Skips entries with no colon or with the colon first, since they carry no name.
                if (colon <= 0) continue;
                string name = part.Substring(0, colon).Trim();
                if (name.Length == 0 || name.Length > 40) continue;
                var fields = new List<string>();
                foreach (string f0 in part.Substring(colon + 1).Split(','))
                {
                    string f = f0.Trim();
                    // Fields are trimmed, limited to 40 characters and de-duplicated, with at most
                    // 30 per garment. For example, "kandura: length, length ,chest" gives [length,
                    // chest].
                    if (f.Length > 0 && f.Length <= 40 && !fields.Contains(f)) fields.Add(f);
                    if (fields.Count >= 30) break;
                }
                // A garment with no surviving fields is dropped. Repeated garment names are not
                // merged; each is kept as its own entry.
                if (fields.Count > 0)
                    r.Add(new System.Collections.Generic.KeyValuePair<string, string[]>(name, fields.ToArray()));
                // The cap is checked after adding, so at most 20 garments are returned.
                if (r.Count >= 20) break;
            }
            return r;
        }

        public static string JoinGarments(IEnumerable<System.Collections.Generic.KeyValuePair<string, string[]>> g)
        {
            var r = new List<string>();
            // Semicolons and colons in the garment name become spaces so ParseGarments finds the
            // same boundaries. Field names are written as they are.
            if (g != null) foreach (var p in g)
                r.Add(p.Key.Replace(";", " ").Replace(":", " ").Trim() + ":" + string.Join(",", p.Value));
            return string.Join(";", r.ToArray());
        }

        /// <summary>
        /// Builds settings from a key lookup. Blank or invalid values fall back to the values of
        /// the chosen template, so the template must be read first. Fields whose keys are absent
        /// keep their template or initialiser defaults.
        /// </summary>
        public static JobSettings Read(Func<string, string> setting)
        {
            // Turns null into "" and trims, so every comparison below can treat a missing setting
            // as empty.
            Func<string, string> S = k => (setting(k) ?? "").Trim();
            var r = new JobSettings();
            r.On = S("feat_jobs") == "1";
            r.Template = JobTemplate.Of(S("job_template"));
            // Terms are trimmed and cut to 600 characters but keep their internal line breaks,
            // unlike the Split-based lists.
            r.Terms = (setting("job_terms") ?? "").Trim();
            if (r.Terms.Length > 600) r.Terms = r.Terms.Substring(0, 600);
            r.ExpressPct = Int(S("job_express_pct"), 50, 0, 300);
            // The template provides the fallback: for repair, a blank or invalid value gives 30;
            // for the others it gives 0.
            r.WarrantyDays = Int(S("job_warranty_days"), r.Template.WarrantyDays, 0, 730);
            r.Days = Int(S("job_days"), r.Template.Days, 0, 90);
            // These three default to on: only the exact value "0" turns them off.
            r.Track = S("job_track") != "0";
            r.Email = S("job_email") != "0";
            r.ShopCopy = S("job_copy") != "0";
            // Three-way rule: an empty value takes the template's choice, "1" turns tags on, and
            // any other value turns them off.
            r.PieceTags = S("job_piece_tags").Length == 0 ? r.Template.PieceTags : S("job_piece_tags") == "1";
            string tags = S("job_tags");
            // The template array is copied into a new list, so editing Tags never changes the
            // template.
            r.Tags = tags.Length > 0 ? Split(tags) : new List<string>(r.Template.Tags);
            string acc = S("job_accessories");
            r.Accessories = acc.Length > 0 ? Split(acc) : new List<string>(r.Template.Accessories);
            // job_steps lists steps to switch off. Names not in the template's Optional list are
            // ignored.
            foreach (string s in Split(S("job_steps")))
                if (Array.IndexOf(r.Template.Optional, s) >= 0) r.Off.Add(s);
            // Each entry is "code=name". The code must pass JobStatus.Known and the name must be 1
            // to 40 characters. A later pair for the same code overwrites an earlier one.
            foreach (string pair in Split(S("job_names")))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    string code = pair.Substring(0, eq).Trim();
                    string name = pair.Substring(eq + 1).Trim();
                    if (JobStatus.Known(code) && name.Length > 0 && name.Length <= 40) r.Names[code] = name;
                }
            }
            string gar = S("job_garments");
            // The fallback list is new, but the field-name arrays inside it are the template's own
            // arrays.
            r.Garments = gar.Length > 0 ? ParseGarments(gar) : new List<System.Collections.Generic.KeyValuePair<string, string[]>>(r.Template.Garments);
            r.Unit = S("job_unit") == "in" ? "in" : "cm";
            return r;
        }

        /// <summary>
        /// Writes every key Read consumes except feat_jobs, so On is not saved through this map.
        /// PieceTags is always written as "1" or "0", so after a save the template fallback no
        /// longer applies to it.
        /// </summary>
        public Dictionary<string, string> ToSettings()
        {
            var r = new Dictionary<string, string>();
            r["job_template"] = Code;
            r["job_terms"] = Terms ?? "";
            r["job_express_pct"] = ExpressPct.ToString(CultureInfo.InvariantCulture);
            r["job_warranty_days"] = WarrantyDays.ToString(CultureInfo.InvariantCulture);
            r["job_days"] = Days.ToString(CultureInfo.InvariantCulture);
            r["job_track"] = Track ? "1" : "0";
            r["job_email"] = Email ? "1" : "0";
            r["job_copy"] = ShopCopy ? "1" : "0";
            r["job_piece_tags"] = PieceTags ? "1" : "0";
            r["job_tags"] = Join(Tags);
            r["job_accessories"] = Join(Accessories);
            r["job_steps"] = Join(Off);
            var nm = new List<string>();
            // Pipes and equals signs in a name become spaces so Split and Read's first-'=' search
            // parse the pair back intact.
            foreach (var kv in Names) nm.Add(kv.Key + "=" + kv.Value.Replace("|", " ").Replace("=", " "));
            r["job_names"] = string.Join("|", nm.ToArray());
            r["job_garments"] = JoinGarments(Garments);
            r["job_unit"] = Unit == "in" ? "in" : "cm";
            return r;
        }

        /// <summary>
        /// Prefers the shop's own non-empty name and otherwise asks the translator for "job_s_"
        /// plus the code. A null code skips the lookup in Names.
        /// </summary>
        public string StatusName(string code, Func<string, string> t)
        {
            string own;
            if (code != null && Names.TryGetValue(code, out own) && own.Length > 0) return own;
            return t("job_s_" + code);
        }

        /// <summary>
        /// Looks up prefix + key through t. If t returns the lookup key unchanged or an empty
        /// string, no translation is assumed and the raw key is shown. An empty key returns ""
        /// without calling t.
        /// </summary>
        public static string Word(string prefix, string key, Func<string, string> t)
        {
            if (string.IsNullOrEmpty(key)) return "";
            string k = prefix + key;
            string s = t(k);
            return s != k && !string.IsNullOrEmpty(s) ? s : key;
        }
    }

    /// <summary>One thing on a jobsheet.</summary>
    public sealed class JobLine
    {
        /// <summary>
        /// The four allowed line kinds. FromJson turns any other value into Item.
        /// </summary>
        public const string Item = "item";
        public const string Part = "part";
        public const string Labour = "labour";
        public const string Fabric = "fabric";

        public string Pid = "";
        public string Name = "";
        public string Cat = "";
        /// <summary>
        /// Quantity in thousandths: 1000 is one unit, as Total and PieceCount both divide by 1000.
        /// </summary>
        public long Qty = 1000;
        public long Price;
        public long ListPrice;
        public string Kind = Item;
        public string Note = "";
        public bool Express;
        public List<string> Tags = new List<string>();
        public List<string> Pieces = new List<string>();
        /// <summary>
        /// Multiplies, divides by 1000 and rounds halves away from zero. For example, Qty 1500 and
        /// Price 333 gives 499.5, which rounds to 500.
        /// </summary>
        public long Total { get { return (long)Math.Round((Qty * Price) / 1000m, 0, MidpointRounding.AwayFromZero); } }
        /// <summary>
        /// Counts physical pieces only for items and fabric, rounding any part-unit up. For
        /// example, Qty 2500 gives 3; a negative Qty gives 0.
        /// </summary>
        public int PieceCount { get { return (Kind == Item || Kind == Fabric) ? (int)Math.Max(0m, Math.Ceiling(Qty / 1000m)) : 0; } }

        /// <summary>
        /// The first five keys are always written. The rest are written only when set, and
        /// FromJson's defaults restore them when missing.
        /// </summary>
        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("pid", Pid).Set("name", Name).Set("qty", Qty)
                .Set("price", Price).Set("kind", Kind);
            if (Cat.Length > 0) o.Set("cat", Cat);
            if (ListPrice != 0) o.Set("list", ListPrice);
            if (Note.Length > 0) o.Set("note", Note);
            if (Tags.Count > 0) o.Set("tags", new List<object>(Tags.ToArray()));
            if (Pieces.Count > 0) o.Set("pieces", new List<object>(Pieces.ToArray()));
            if (Express) o.Set("express", true);
            return o;
        }

        /// <summary>
        /// Returns null for a null input. Strings are cut to fixed lengths, and an unknown kind
        /// becomes Item. Qty and prices are taken as read.
        /// </summary>
        public static JobLine FromJson(object o)
        {
            if (o == null) return null;
            var r = new JobLine
            {
                Pid = Job.Cut(JsonText.Str(o, "pid"), 60),
                Name = Job.Cut(JsonText.Str(o, "name"), 120),
                Cat = Job.Cut(JsonText.Str(o, "cat"), 60),
                Qty = JsonText.Long(o, "qty"),
                Price = JsonText.Long(o, "price"),
                ListPrice = JsonText.Long(o, "list"),
                Kind = JsonText.Str(o, "kind", Item),
                Note = Job.Cut(JsonText.Str(o, "note"), 300),
                Express = JsonText.Bool(o, "express", false)
            };
            if (r.Kind != Item && r.Kind != Part && r.Kind != Labour && r.Kind != Fabric) r.Kind = Item;
            var tags = JsonText.Arr(o, "tags");
            if (tags != null) foreach (object t in tags)
            {
                // A non-string entry becomes null here and then "" after Cut, so it is skipped
                // below.
                string s = Job.Cut(t as string, 60);
                // Tags are de-duplicated and capped at 12.
                if (s.Length > 0 && !r.Tags.Contains(s) && r.Tags.Count < 12) r.Tags.Add(s);
            }
            var pc = JsonText.Arr(o, "pieces");
            if (pc != null) foreach (object t in pc)
            {
                string s = Job.Cut(t as string, 40);
                // Pieces keep duplicates and are capped at 200 entries of 40 characters each.
                if (s.Length > 0 && r.Pieces.Count < 200) r.Pieces.Add(s);
            }
            return r;
        }
    }

    /// <summary>One step on a job's timeline.</summary>
    public sealed class JobEvent
    {
        public string Status = "";
        public string At = "";
        public string By = "";
        public string Note = "";

        public JsonObj ToJson()
        {
            // The status is stored under "s". It is not checked here; Job.FromJson drops events
            // whose status JobStatus.Known rejects.
            var o = JsonText.Obj().Set("s", Status).Set("at", At).Set("by", By);
            if (Note.Length > 0) o.Set("note", Note);
            return o;
        }

        public static JobEvent FromJson(object o)
        {
            return new JobEvent
            {
                Status = JsonText.Str(o, "s"),
                At = JsonText.Str(o, "at"),
                By = Job.Cut(JsonText.Str(o, "by"), 80),
                Note = Job.Cut(JsonText.Str(o, "note"), 200)
            };
        }

        /// <summary>
        /// An unparseable or empty At gives DateTimeOffset.MinValue, which callers can compare
        /// against as "no time".
        /// </summary>
        public DateTimeOffset Moment
        {
            get { DateTimeOffset t; return Stamps.TryParseIso(At, out t) ? t : DateTimeOffset.MinValue; }
        }
    }

    /// <summary>One partial hand-over.</summary>
    public sealed class JobCollection
    {
        /// <summary>
        /// Line index mapped to the quantity handed over. FromJson keeps only non-negative indexes
        /// with positive quantities.
        /// </summary>
        public readonly Dictionary<int, long> Lines = new Dictionary<int, long>();
        public string Receipt = "";
        public string Key = "";
        public string At = "";
        public string By = "";
        public long Total;
        public long Deposit;
        public bool Void;

        public JsonObj ToJson()
        {
            var l = new List<object>();
            foreach (var kv in Lines) l.Add(JsonText.Obj().Set("i", kv.Key).Set("qty", kv.Value));
            var o = JsonText.Obj().Set("receipt", Receipt).Set("key", Key).Set("at", At).Set("by", By)
                .Set("total", Total).Set("dep", Deposit).Set("lines", l);
            // Written only when true; FromJson reads a missing flag as false.
            if (Void) o.Set("void", true);
            return o;
        }

        public static JobCollection FromJson(object o)
        {
            if (o == null) return null;
            var r = new JobCollection
            {
                Receipt = JsonText.Str(o, "receipt"),
                Key = JsonText.Str(o, "key"),
                At = JsonText.Str(o, "at"),
                By = JsonText.Str(o, "by"),
                Total = JsonText.Long(o, "total"),
                Deposit = JsonText.Long(o, "dep"),
                Void = JsonText.Bool(o, "void", false)
            };
            var arr = JsonText.Arr(o, "lines");
            if (arr != null) foreach (object e in arr)
            {
                // A missing index defaults to -1, so entries without "i" are dropped along with
                // non-positive quantities. A repeated index keeps the last quantity.
                int idx = JsonText.Int(e, "i", -1);
                long qty = JsonText.Long(e, "qty");
                if (idx >= 0 && qty > 0) r.Lines[idx] = qty;
            }
            return r;
        }

        public DateTimeOffset Moment
        {
            get { DateTimeOffset t; return Stamps.TryParseIso(At, out t) ? t : DateTimeOffset.MinValue; }
        }
    }

    /// <summary>One customer job on a jobsheet.</summary>
    public sealed class Job
    {
        public string Id = "";
        public string Number = "";
        public string Series = "";
        public long Seq;
        public string Prov = "";
        public string Token = "";
        public string Template = "generic";
        public string Status = "received";
        public string StatusAt = "";
        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        public string Email = "";
        public string Due = "";
        public string Priority = "normal";
        public string Staff = "";
        public string StaffName = "";
        public readonly List<JobLine> Lines = new List<JobLine>();
        /// <summary>
        /// Ordinal keys. Only keys listed in FieldKeys survive ToJson and FromJson; any others are
        /// lost in a round trip.
        /// </summary>
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool Express;
        public int ExpressPct;
        public long Estimate;
        public string Approval = "";
        public string ApprovalAt = "";
        public string ApprovalBy = "";
        public string ApprovalNote = "";
        public int WarrantyDays;
        public string DepId = "";
        public long Deposit;
        public string DepTender = "";
        public string Rack = "";
        public string Note = "";
        public string At = "";
        public string By = "";
        public string Branch = "";
        public string Dev = "";
        public readonly List<JobEvent> History = new List<JobEvent>();
        public readonly List<string> Notified = new List<string>();
        public string CancelAt = "";
        public string CancelBy = "";
        public string CancelWhy = "";
        public int Rev = 1;

        public static readonly string[] FieldKeys = new string[] {
            "device","brand","model","serial","fault","condition","accessories",
            "garment","fabric","style","fitting","mset","measures" };

        /// <summary>
        /// Delegates to JobStatus.Closed for the current status.
        /// </summary>
        public bool Closed { get { return JobStatus.Closed(Status); } }
        public DateTimeOffset Moment
        {
            get { DateTimeOffset t; return Stamps.TryParseIso(At, out t) ? t : DateTimeOffset.MinValue; }
        }
        /// <summary>
        /// Display number: Number once assigned, otherwise Prov.
        /// </summary>
        public string Shown { get { return Number.Length > 0 ? Number : Prov; } }
        /// <summary>
        /// Text before the first space of the trimmed name, or the whole name when it has no space.
        /// </summary>
        public string FirstName
        {
            get { string n = (Name ?? "").Trim(); int s = n.IndexOf(' '); return s > 0 ? n.Substring(0, s) : n; }
        }
        public string Field(string k) { string v; return Fields.TryGetValue(k, out v) ? v : ""; }

        /// <summary>
        /// Accepts three local formats with no offset, and returns DateTime.MinValue for an empty
        /// or unparseable value. The longest format, "yyyy-MM-ddTHH:mm:ss", is 19 characters,
        /// within the 20-character cap FromJson applies to Due.
        /// </summary>
        public DateTime DueTime
        {
            get
            {
                if (Due.Length == 0) return DateTime.MinValue;
                DateTime d;
                return DateTime.TryParseExact(Due, new[] { "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Scans from the end, so the most recent "ready" event wins. A job never marked ready, or
        /// one whose event time fails to parse, gives MinValue.
        /// </summary>
        public DateTimeOffset ReadyAt
        {
            get
            {
                for (int i = History.Count - 1; i >= 0; i--)
                    if (History[i].Status == "ready") return History[i].Moment;
                return DateTimeOffset.MinValue;
            }
        }

        public JsonObj ToJson()
        {
            var lines = new List<object>();
            foreach (var l in Lines) lines.Add(l.ToJson());
            var hist = new List<object>();
            foreach (var h in History) hist.Add(h.ToJson());
            var fields = JsonText.Obj();
            // Only FieldKeys entries with non-empty values are written.
            foreach (string k in FieldKeys) { string v; if (Fields.TryGetValue(k, out v) && v.Length > 0) fields.Set(k, v); }
            var o = JsonText.Obj()
                .Set("id", Id).Set("number", Number).Set("series", Series).Set("seq", Seq)
                .Set("token", Token).Set("tpl", Template).Set("status", Status).Set("status_at", StatusAt)
                .Set("cust", Customer).Set("name", Name).Set("phone", Phone)
                .Set("due", Due).Set("prio", Priority)
                .Set("lines", lines).Set("fields", fields)
                .Set("at", At).Set("by", By).Set("branch", Branch)
                .Set("history", hist).Set("rev", Rev);
            // Optional groups below are written only when their leading value is set. Staff also
            // writes staff_name, Approval writes its three companion keys, DepId writes the
            // deposit amount and tender, and CancelAt writes the canceller and reason.
            if (Prov.Length > 0) o.Set("prov", Prov);
            if (Email.Length > 0) o.Set("email", Email);
            if (Staff.Length > 0) o.Set("staff", Staff).Set("staff_name", StaffName);
            if (Express) o.Set("express", true).Set("express_pct", ExpressPct);
            if (Estimate != 0) o.Set("estimate", Estimate);
            if (Approval.Length > 0)
                o.Set("approval", Approval).Set("approval_at", ApprovalAt)
                 .Set("approval_by", ApprovalBy).Set("approval_note", ApprovalNote);
            if (WarrantyDays > 0) o.Set("warranty", WarrantyDays);
            if (DepId.Length > 0) o.Set("dep_id", DepId).Set("dep", Deposit).Set("dep_tender", DepTender);
            if (Rack.Length > 0) o.Set("rack", Rack);
            if (Note.Length > 0) o.Set("note", Note);
            if (Dev.Length > 0) o.Set("dev", Dev);
            if (Notified.Count > 0) o.Set("notified", new List<object>(Notified.ToArray()));
            if (CancelAt.Length > 0) o.Set("cancel_at", CancelAt).Set("cancel_by", CancelBy).Set("cancel_why", CancelWhy);
            return o;
        }

        /// <summary>
        /// Builds a job from parsed JSON and returns null when the input is null, Id is empty or At
        /// does not parse, so every caller must handle null. Strings are cut to fixed lengths, and
        /// Rev is raised to at least 1.
        /// </summary>
        public static Job FromJson(object o)
        {
            if (o == null) return null;
            var r = new Job
            {
                Id = Cut(JsonText.Str(o, "id"), 40),
                Number = Cut(JsonText.Str(o, "number"), 30),
                Series = Cut(JsonText.Str(o, "series"), 12),
                Seq = JsonText.Long(o, "seq"),
                Prov = Cut(JsonText.Str(o, "prov"), 30),
                Token = Cut(JsonText.Str(o, "token"), 64),
                Template = JobKeys.CleanTemplate(JsonText.Str(o, "tpl")),
                Status = JsonText.Str(o, "status", "received"),
                StatusAt = JsonText.Str(o, "status_at"),
                Customer = Cut(JsonText.Str(o, "cust"), 40),
                Name = Cut(JsonText.Str(o, "name"), 80),
                Phone = Cut(JsonText.Str(o, "phone"), 40),
                Email = Cut(JsonText.Str(o, "email"), 120),
                Due = Cut(JsonText.Str(o, "due"), 20),
                Priority = JsonText.Str(o, "prio", "normal"),
                Staff = Cut(JsonText.Str(o, "staff"), 40),
                StaffName = Cut(JsonText.Str(o, "staff_name"), 80),
                Express = JsonText.Bool(o, "express", false),
                ExpressPct = JsonText.Int(o, "express_pct", 0),
                Estimate = JsonText.Long(o, "estimate"),
                Approval = JsonText.Str(o, "approval"),
                ApprovalAt = JsonText.Str(o, "approval_at"),
                ApprovalBy = Cut(JsonText.Str(o, "approval_by"), 80),
                ApprovalNote = Cut(JsonText.Str(o, "approval_note"), 200),
                WarrantyDays = JsonText.Int(o, "warranty", 0),
                DepId = Cut(JsonText.Str(o, "dep_id"), 60),
                Deposit = JsonText.Long(o, "dep"),
                DepTender = JsonText.Str(o, "dep_tender"),
                Rack = Cut(JsonText.Str(o, "rack"), 40),
                Note = Cut(JsonText.Str(o, "note"), 300),
                At = JsonText.Str(o, "at"),
                By = Cut(JsonText.Str(o, "by"), 80),
                Branch = JsonText.Str(o, "branch"),
                Dev = JsonText.Str(o, "dev"),
                CancelAt = JsonText.Str(o, "cancel_at"),
                CancelBy = Cut(JsonText.Str(o, "cancel_by"), 80),
                CancelWhy = Cut(JsonText.Str(o, "cancel_why"), 200),
                Rev = Math.Max(1, JsonText.Int(o, "rev", 1))
            };
            // Enumerated values fall back to defaults: an unknown status becomes "received", any
            // priority other than high or urgent becomes "normal", and an approval other than
            // pending, yes or no becomes empty.
            if (!JobStatus.Known(r.Status)) r.Status = "received";
            if (r.Priority != "high" && r.Priority != "urgent") r.Priority = "normal";
            if (r.Approval != "pending" && r.Approval != "yes" && r.Approval != "no") r.Approval = "";
            var lines = JsonText.Arr(o, "lines");
            if (lines != null) foreach (object e in lines)
            {
                JobLine l = JobLine.FromJson(e);
                // A line with an empty Pid is dropped.
                if (l != null && l.Pid.Length > 0) r.Lines.Add(l);
            }
            var fields = JsonText.Get(o, "fields");
            if (fields != null) foreach (string k in FieldKeys)
            {
                // Caps: measures 600 characters, fault and style 300, and every other field 120.
                string v = Cut(JsonText.Str(fields, k), k == "measures" ? 600 : (k == "fault" || k == "style" ? 300 : 120));
                if (v.Length > 0) r.Fields[k] = v;
            }
            var hist = JsonText.Arr(o, "history");
            if (hist != null) foreach (object e in hist)
            {
                JobEvent h = JobEvent.FromJson(e);
                // Events whose status JobStatus.Known rejects are dropped from the timeline.
                if (JobStatus.Known(h.Status)) r.History.Add(h);
            }
            var n = JsonText.Arr(o, "notified");
            if (n != null) foreach (object e in n)
            {
                string code = e as string;
                // Codes are kept in order without de-duplication, with at most 50.
                if (!string.IsNullOrEmpty(code) && r.Notified.Count < 50) r.Notified.Add(code);
            }
            if (r.Id.Length == 0 || r.Moment == DateTimeOffset.MinValue) return null;
            return r;
        }

        /// <summary>
        /// Deep copy through a JSON text round trip, so it applies every FromJson rule. It returns
        /// null when Id is empty or At does not parse, and it drops Fields keys outside FieldKeys.
        /// </summary>
        public Job Copy() { return FromJson(JsonText.Parse(JsonText.Write(ToJson()))); }

        /// <summary>
        /// Null becomes "". Carriage returns become spaces, but line feeds are kept. The text is
        /// trimmed before cutting, so for example " ab\rcd " with max 4 gives "ab c".
        /// </summary>
        public static string Cut(string s, int max)
        {
            s = (s ?? "").Replace("\r", " ").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}
