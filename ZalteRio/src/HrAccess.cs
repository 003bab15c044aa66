using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // Who may open HR. One setting (`hr_access`) maps user ids to rights: a people-management
    // table is read and edited whole.
    public sealed class HrAccess
    {
        /// <summary>
        /// Ordinal comparison keeps user ids case-sensitive, so "Ab" and "ab" are different users.
        /// </summary>
        public readonly Dictionary<string, HashSet<string>> Users =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // The module's switch is not this class's business, and a user who holds no right sees
        // nothing. `owner` is passed in rather than looked up: the caller already has the user at hand.
        public bool Can(string userId, bool owner, string right)
        {
            // An owner passes every right, even one the table does not know.
            if (owner) return true;
            HashSet<string> h;
            if (string.IsNullOrEmpty(userId) || !Users.TryGetValue(userId, out h)) return false;
            if (h.Contains(right)) return true;
            // Only view is implied. Manage and payroll never imply each other.
            return right == HrKeys.RView && (h.Contains(HrKeys.RManage) || h.Contains(HrKeys.RPayroll));
        }

        // ---------- storage ----------

        public static HrAccess Parse(string json)
        {
            HrAccess a = new HrAccess();
            if (string.IsNullOrWhiteSpace(json)) return a;
            try
            {
                Dictionary<string, object> root = JsonText.ParseObject(json);
                if (root == null) return a;
                foreach (KeyValuePair<string, object> kv in root)
                {
                    HashSet<string> r = new HashSet<string>(StringComparer.Ordinal);
                    // Each value is a comma list; unknown rights are dropped, so a typo loses just
                    // that entry.
                    foreach (string x in Convert.ToString(kv.Value, CultureInfo.InvariantCulture).Split(','))
                        if (Array.IndexOf(HrKeys.Rights, x.Trim()) >= 0) r.Add(x.Trim());
                    // Users left with no valid right, or with an empty id or one longer than 40
                    // characters, are dropped.
                    if (r.Count > 0 && kv.Key.Length > 0 && kv.Key.Length <= 40) a.Users[kv.Key] = r;
                }
            }
            catch (FormatException) { }
            return a;
        }

        public string ToJson()
        {
            JsonObj o = JsonText.Obj();
            List<string> ks = new List<string>(Users.Keys);
            // The keys are sorted so the same table always writes the same text.
            ks.Sort(StringComparer.Ordinal);
            foreach (string k in ks)
            {
                List<string> r = new List<string>();
                foreach (string x in HrKeys.Rights) if (Users[k].Contains(x)) r.Add(x);
                if (r.Count > 0) o.Set(k, string.Join(",", r.ToArray()));
            }
            return JsonText.Write(o);
        }
    }
}
