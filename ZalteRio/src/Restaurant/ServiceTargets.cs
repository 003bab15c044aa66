using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio.Restaurant {
    // One effective rule. Zero means "this stage has no target"; `From` is the only history.
    public sealed class TargetRule {
        public const string Station = "station", Category = "category", Product = "product";
        public string Id = "", Scope = Station, Key = "", Name = "", By = "";
        public int QueueSec, PrepSec, ServeSec;
        public DateTime From;

        public JsonObj ToJson() {
            return JsonText.Obj().Set("id", Id).Set("scope", Scope).Set("key", Key).Set("name", Name)
                .Set("queue", QueueSec).Set("prep", PrepSec).Set("serve", ServeSec)
                .Set("from", Stamps.Iso(new DateTimeOffset(DateTime.SpecifyKind(From, DateTimeKind.Utc)))).Set("by", By);
        }
        public static TargetRule FromJson(object o) {
            if (o == null) return null;
            return new TargetRule {
                Id = JsonText.Str(o, "id"), Scope = JsonText.Str(o, "scope", Station), Key = JsonText.Str(o, "key"), Name = JsonText.Str(o, "name"),
                QueueSec = JsonText.Int(o, "queue", 0), PrepSec = JsonText.Int(o, "prep", 0), ServeSec = JsonText.Int(o, "serve", 0),
                By = JsonText.Str(o, "by"), From = ServiceEvent.Utc(JsonText.Str(o, "from"))
            };
        }
        // One reason to refuse a rule. Nothing here reads a clock.
        public string Invalid() {
            // Any scope other than the three constants is refused.
            if (Scope != Station && Scope != Category && Scope != Product) return "scope";
            if (string.IsNullOrEmpty(Key) || Key.Length > 80) return "key";
            // Each stage is limited to one day of seconds.
            if (QueueSec < 0 || PrepSec < 0 || ServeSec < 0 || QueueSec > 86400 || PrepSec > 86400 || ServeSec > 86400) return "seconds";
            // A rule that sets no stage at all carries nothing and is refused.
            if (QueueSec == 0 && PrepSec == 0 && ServeSec == 0) return "seconds";
            // MinValue is treated as a missing start date.
            if (From == DateTime.MinValue) return "from";
            return "";
        }
    }

    // Targets in force when a batch was submitted, plus where each one came from: so a later
    // rule change does not rewrite an old order's timing, and the station can say which
    // setting was late.
    public sealed class TargetSnapshot {
        public int QueueSec, PrepSec, ServeSec;
        public string QueueFrom = "", PrepFrom = "", ServeFrom = "";
        public bool Any { get { return QueueSec > 0 || PrepSec > 0 || ServeSec > 0; } }

        public JsonObj ToJson() {
            return JsonText.Obj().Set("q", QueueSec).Set("p", PrepSec).Set("s", ServeSec)
                .Set("qf", QueueFrom).Set("pf", PrepFrom).Set("sf", ServeFrom);
        }
        public static TargetSnapshot FromJson(object o) {
            if (o == null) return null;
            return new TargetSnapshot {
                QueueSec = JsonText.Int(o, "q", 0), PrepSec = JsonText.Int(o, "p", 0), ServeSec = JsonText.Int(o, "s", 0),
                QueueFrom = JsonText.Str(o, "qf"), PrepFrom = JsonText.Str(o, "pf"), ServeFrom = JsonText.Str(o, "sf")
            };
        }
    }

    // One product line of a batch, narrow enough for the pure target resolution.
    public sealed class TargetLine { public string Product = "", Category = ""; }

    public static class ServiceTargets {
        // The rule of one scope and key in force at `at`: the latest From that is not in the
        // future. Several rows for the same key are history, never duplication.
        public static TargetRule InForce(IList<TargetRule> rules, string scope, string key, DateTime at) {
            TargetRule best = null;
            if (rules == null || string.IsNullOrEmpty(key)) return null;
            foreach (TargetRule r in rules) {
                // Keys match case-insensitively; the scope must match exactly.
                if (r.Scope != scope || !string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
                if (r.From > at) continue;                           // belongs to a later day
                // On equal From the rule listed first is kept.
                if (best == null || r.From > best.From) best = r;
            }
            return best;
        }

        // Per line and stage the most specific rule with a target wins: product, then category,
        // then station. Across the batch's lines the most generous value per stage is kept.
        public static TargetSnapshot Resolve(IList<TargetRule> rules, string station, IList<TargetLine> lines, DateTime at) {
            var snap = new TargetSnapshot();
            TargetRule st = InForce(rules, TargetRule.Station, station, at);
            var ls = new List<TargetLine>(lines ?? new List<TargetLine>());
            // With no lines, a blank line stands in so station rules still apply.
            if (ls.Count == 0) ls.Add(new TargetLine());
            foreach (TargetLine line in ls) {
                TargetRule pr = InForce(rules, TargetRule.Product, line.Product, at);
                TargetRule ct = InForce(rules, TargetRule.Category, line.Category, at);
                Take(ref snap.QueueSec, ref snap.QueueFrom, Pick(pr, ct, st, 0));
                Take(ref snap.PrepSec, ref snap.PrepFrom, Pick(pr, ct, st, 1));
                Take(ref snap.ServeSec, ref snap.ServeFrom, Pick(pr, ct, st, 2));
            }
            return snap;
        }

        static KeyValuePair<int, string> Pick(TargetRule p, TargetRule c, TargetRule st, int part) {
            // Specificity is per stage: a product rule with only a prep target still lets the
            // category or station supply the queue target.
            foreach (TargetRule r in new[] { p, c, st }) {
                if (r == null) continue;
                int s = part == 0 ? r.QueueSec : part == 1 ? r.PrepSec : r.ServeSec;
                // The origin is recorded as "scope:key" so the snapshot can name the setting that
                // applied.
                if (s > 0) return new KeyValuePair<int, string>(s, r.Scope + ":" + r.Key);
            }
            return new KeyValuePair<int, string>(0, "");
        }
        static void Take(ref int sec, ref string from, KeyValuePair<int, string> v) {
            // Keeping the larger value gives the batch its most generous line's target; ties keep
            // the first origin.
            if (v.Key > sec) { sec = v.Key; from = v.Value; }
        }

        public static List<TargetRule> Parse(string json) {
            var r = new List<TargetRule>();
            if (string.IsNullOrEmpty(json)) return r;
            // Unparseable text yields an empty list rather than an error.
            object root; try { root = JsonText.Parse(json); } catch (FormatException) { return r; }
            List<object> list = root as List<object>;
            if (list == null) return r;
            foreach (object o in list) {
                TargetRule t = TargetRule.FromJson(o);
                // Rules that fail Invalid are dropped silently, not reported.
                if (t != null && t.Invalid().Length == 0) r.Add(t);
            }
            return r;
        }
        public static string Write(IList<TargetRule> rules) {
            var a = new List<object>();
            foreach (TargetRule r in rules) a.Add(r.ToJson());
            return JsonText.Write(a);
        }

        // Seconds as minutes and seconds for display.
        public static string Seconds(int s) { return s > 0 ? (s / 60).ToString(CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture) : ""; }
    }
}
