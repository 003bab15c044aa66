/*
 * Models the outbound side of the HR module: scoped API keys that callers present as tokens,
 * webhook subscriptions that receive signed event notifications, and queued deliveries of those
 * events with a retry schedule. A key token is built by Compose and taken apart by Split. It is
 * checked by hashing the id and secret with HashOf and comparing the result to the stored Hash
 * through SameHash. Webhooks pass Check and sign each body with Sign; each HookDelivery carries an
 * Envelope body and takes its next attempt time from NextTry. Every type has a JSON row for
 * storage, and keys and hooks also have a public form without the hash or secret.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Server-to-server API keys for the HR module, limited by scope and
    /// revocable; a revoked key is no longer live.
    ///
    /// The token (hrk_ + id + '_' + secret) is returned once when it is made
    /// and only its SHA-256 is stored here.
    /// </summary>
    public sealed class HrApiKey
    {
        /// <summary>
        /// Every token starts with this prefix; Split rejects anything else before it looks for the
        /// id.
        /// </summary>
        public const string Prefix = "hrk_";
        /// <summary>
        /// Use count, stored and read back as "uses"; no method of this class changes it.
        /// </summary>
        public long Uses;

        public const string ScopePeople = "people:read";
        public const string ScopeAttendance = "attendance:read";
        public const string ScopePunch = "attendance:write";
        public const string ScopeLeave = "leave:read";
        public const string ScopePayroll = "payroll:read";
        public const string ScopeHooks = "webhooks";

        /// <summary>
        /// The only scope names FromJson keeps; any other string in a stored row is dropped on
        /// load.
        /// </summary>
        public static readonly string[] Scopes = {
            ScopePeople, ScopeAttendance, ScopePunch, ScopeLeave, ScopePayroll, ScopeHooks
        };

        /// <summary>
        /// A key stays live until Revoked holds any text, whatever that text says.
        /// </summary>
        public bool Live { get { return Revoked.Length == 0; } }
        public bool Has(string scope) { return ScopeList.Contains(scope); }

        /// <summary>The secret part of a new key.</summary>
        public static string NewSecret() { return SelfLink.NewToken(); }

        /// <summary>
        /// Example: id "k1" and secret "S" give "hrk_k1_S". Split cuts at the first '_' after the
        /// prefix, so an id containing '_' would not come back intact.
        /// </summary>
        public static string Compose(string id, string secret)
        {
            return Prefix + id + "_" + secret;
        }

        /// <summary>Splits a presented token. The first '_' after the prefix
        /// separates the id from the secret.</summary>
        public static bool Split(string presented, out string id, out string secret)
        {
            id = "";
            secret = "";
            string t = (presented ?? "").Trim();
            if (!t.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            // The search starts right after the prefix, so the prefix's own underscore is skipped.
            int us = t.IndexOf('_', Prefix.Length);
            // A result of -1 (no separator) or one equal to the prefix length (empty id) fails the
            // first test, and a separator in the last position would leave an empty secret.
            // Example: "hrk_abc_XYZ" gives us = 7, id "abc" and secret "XYZ".
            if (us <= Prefix.Length || us >= t.Length - 1) return false;
            id = t.Substring(Prefix.Length, us - Prefix.Length);
            secret = t.Substring(us + 1);
            // The id must be 1 to 40 characters and the secret must pass SelfLink.LooksLikeToken.
            // On a false return the out values still hold whatever was cut.
            return id.Length > 0 && id.Length <= 40 && SelfLink.LooksLikeToken(secret);
        }

        /// <summary>Hash of id||secret, so a copied hash row without the id
        /// in front of it proves nothing.</summary>
        public static string HashOf(string id, string secret)
        {
            // The fixed "hr-api|" prefix and the '|' separators bind the secret to its id, so the
            // same secret under another id hashes differently.
            return TillSigning.Sha256Hex(Encoding.UTF8.GetBytes("hr-api|" + id + "|" + secret));
        }

        public static bool SameHash(string a, string b)
        {
            // A null on either side is compared as an empty string instead of being passed on.
            return TillSigning.SameHex(a ?? "", b ?? "");
        }

        /// <summary>
        /// Loaded by FromJson in stored order without duplicates; Has is a case-sensitive Contains
        /// on this list.
        /// </summary>
        public readonly List<string> ScopeList = new List<string>();

        public string Id = "";
        public string Name = "";
        public string Hash = "";
        public string Created = "";
        public string By = "";
        public string Revoked = "";
        public string LastUsed = "";
        public string LastIp = "";

        /// <summary>The stored row, hash included.</summary>
        public JsonObj ToJson()
        {
            // Scopes are copied into a List<object> for the JSON writer.
            List<object> sc = new List<object>();
            foreach (string s in ScopeList) sc.Add(s);
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("hash", Hash)
                .Set("created", Created).Set("by", By).Set("revoked", Revoked)
                .Set("last_used", LastUsed).Set("last_ip", LastIp).Set("uses", Uses)
                .Set("scopes", sc);
        }

        /// <summary>What a caller of the API may be shown about itself —
        /// never the hash.</summary>
        public JsonObj ToPublicJson()
        {
            List<object> sc = new List<object>();
            foreach (string s in ScopeList) sc.Add(s);
            // Leaves out the hash and last_ip and adds the computed live flag.
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("created", Created)
                .Set("by", By).Set("revoked", Revoked).Set("last_used", LastUsed).Set("uses", Uses)
                .Set("scopes", sc).Set("live", Live);
        }

        public static HrApiKey FromJson(object o)
        {
            HrApiKey k = new HrApiKey
            {
                Id = JsonText.Str(o, "id"), Name = JsonText.Str(o, "name"),
                Hash = JsonText.Str(o, "hash"), Created = JsonText.Str(o, "created"),
                By = JsonText.Str(o, "by"), Revoked = JsonText.Str(o, "revoked"),
                LastUsed = JsonText.Str(o, "last_used"), LastIp = JsonText.Str(o, "last_ip"),
                Uses = JsonText.Long(o, "uses")
            };
            // A missing or non-array "scopes" value leaves the key with no scopes, so every Has
            // check returns false.
            List<object> sc = JsonText.Get(o, "scopes") as List<object>;
            if (sc != null)
                foreach (object x in sc)
                {
                    string s = x as string;
                    // Keeps only known scope names and skips repeats.
                    if (s != null && Array.IndexOf(Scopes, s) >= 0 && !k.ScopeList.Contains(s))
                        k.ScopeList.Add(s);
                }
            return k;
        }
    }

    /// <summary>
    /// Outbound notifications when something happens in HR. Each fires an
    /// event named below; the receiver verifies the signature over the raw
    /// body as
    ///
    ///     sha256=HEX( HMAC-SHA256(key=secret, data=body) )
    /// </summary>
    public sealed class HrWebhook
    {
        public const string EvEmployeeCreated = "employee.created";
        public const string EvEmployeeLeft = "employee.left";
        public const string EvPunch = "punch.recorded";
        public const string EvLeaveApproved = "leave.approved";
        public const string EvPayrollPaid = "payroll.paid";
        public const int MaxFailures = 20;

        /// <summary>
        /// Event names accepted by FromJson; any others vanish on load.
        /// </summary>
        public static readonly string[] Events = {
            EvEmployeeCreated, EvEmployeeLeft, EvPunch, EvLeaveApproved, EvPayrollPaid
        };

        /// <summary>
        /// A hook stays live until Disabled holds any text.
        /// </summary>
        public bool Live { get { return Disabled.Length == 0; } }
        public bool Wants(string ev) { return EventList.Contains(ev); }

        /// <summary>Error key, '' if it passes.
        /// https except loopback, a host, and at least one event.</summary>
        public string Check()
        {
            Uri u;
            // Relative or unparsable URLs, schemes other than http and https, and empty hosts all
            // return the same key.
            if (!Uri.TryCreate(Url, UriKind.Absolute, out u)
                || (u.Scheme != "https" && u.Scheme != "http") || u.Host.Length == 0)
                return "hr_err_hook_url";
            // Plain http is allowed only to a loopback host; an http URL to any other host returns
            // the https error.
            if (u.Scheme == "http" && !u.IsLoopback) return "hr_err_hook_https";
            // Checked last, so a bad URL is reported before an empty event list.
            if (EventList.Count == 0) return "hr_err_hook_events";
            return "";
        }

        public readonly List<string> EventList = new List<string>();

        public string Id = "";
        public string Url = "";
        public string Secret = "";
        public string Created = "";
        public string By = "";
        public string Disabled = "";
        public string LastOk = "";
        public string LastError = "";
        public int Failures;

        public JsonObj ToJson()
        {
            List<object> ev = new List<object>();
            foreach (string e in EventList) ev.Add(e);
            // Storage row, signing secret included; ToPublicJson is the form without it.
            return JsonText.Obj().Set("id", Id).Set("url", Url).Set("secret", Secret)
                .Set("created", Created).Set("by", By).Set("disabled", Disabled)
                .Set("last_ok", LastOk).Set("last_error", LastError).Set("events", ev)
                .Set("failures", Failures);
        }

        public JsonObj ToPublicJson()
        {
            List<object> ev = new List<object>();
            foreach (string e in EventList) ev.Add(e);
            return JsonText.Obj().Set("id", Id).Set("url", Url).Set("created", Created)
                .Set("by", By).Set("disabled", Disabled).Set("last_ok", LastOk)
                .Set("last_error", LastError).Set("events", ev).Set("failures", Failures)
                .Set("live", Live);
        }

        public static HrWebhook FromJson(object o)
        {
            HrWebhook w = new HrWebhook
            {
                Id = JsonText.Str(o, "id"), Url = JsonText.Str(o, "url"),
                Secret = JsonText.Str(o, "secret"), Created = JsonText.Str(o, "created"),
                By = JsonText.Str(o, "by"), Disabled = JsonText.Str(o, "disabled"),
                LastOk = JsonText.Str(o, "last_ok"), LastError = JsonText.Str(o, "last_error"),
                Failures = JsonText.Int(o, "failures", 0)
            };
            // A missing "events" array leaves EventList empty, which Check then rejects.
            List<object> ev = JsonText.Get(o, "events") as List<object>;
            if (ev != null)
                foreach (object x in ev)
                {
                    string s = x as string;
                    // Unknown and repeated event names are dropped.
                    if (s != null && Array.IndexOf(Events, s) >= 0 && !w.EventList.Contains(s))
                        w.EventList.Add(s);
                }
            return w;
        }

        /// <summary>HMAC-SHA256 of the raw body, "sha256=" + hex.
        /// This is the exact string the receiver recomputes.</summary>
        public static string Sign(string secret, byte[] body)
        {
            // A null secret becomes an empty key and a null body an empty array, so both still
            // produce a signature. The body bytes are signed exactly as given.
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? "")))
                return "sha256=" + TillSigning.Hex(h.ComputeHash(body ?? new byte[0]));
        }
    }

    /// <summary>
    /// One event being delivered, with its attempts and the time of the
    /// next try.
    /// </summary>
    public sealed class HookDelivery
    {
        /// <summary>
        /// Delivery states; a new HookDelivery starts as Waiting.
        /// </summary>
        public const string Waiting = "waiting";
        public const string Done = "done";
        public const string Failed = "failed";
        public int Attempts;
        public int LastStatus;

        /// <summary>Minutes between attempts 1→2, 2→3 … the last repeats.</summary>
        public static readonly int[] BackoffMinutes = { 1, 5, 30, 120, 720, 1440 };

        public static string NextTry(int attempts, DateTimeOffset now)
        {
            // attempts is clamped to the table's index range. A negative count acts as 0, so 0
            // gives 1 minute, 3 gives 120, and 5 or more all give 1440.
            int i = Math.Min(Math.Max(0, attempts), BackoffMinutes.Length - 1);
            // The chosen delay is added to now and formatted with Stamps.Iso.
            return Stamps.Iso(now.AddMinutes(BackoffMinutes[i]));
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("hook", Hook).Set("event", Event)
                .Set("body", Body).Set("at", At).Set("next_at", NextAt).Set("status", Status)
                .Set("attempts", Attempts).Set("last_status", LastStatus)
                .Set("last_error", LastError).Set("done_at", DoneAt);
        }

        public static HookDelivery FromJson(object o)
        {
            return new HookDelivery
            {
                Id = JsonText.Str(o, "id"), Hook = JsonText.Str(o, "hook"),
                Event = JsonText.Str(o, "event"), Body = JsonText.Str(o, "body"),
                At = JsonText.Str(o, "at"), NextAt = JsonText.Str(o, "next_at"),
                Status = JsonText.Str(o, "status"), Attempts = JsonText.Int(o, "attempts", 0),
                LastStatus = JsonText.Int(o, "last_status", 0), LastError = JsonText.Str(o, "last_error"),
                DoneAt = JsonText.Str(o, "done_at")
            };
        }

        /// <summary>The envelope a receiver sees.</summary>
        public static string Envelope(string id, string ev, string at, string tenant, JsonObj data)
        {
            // version is fixed at 1 and a null data becomes an empty object, so the receiver
            // always finds all six fields.
            return JsonText.Write(JsonText.Obj().Set("id", id).Set("event", ev).Set("at", at)
                .Set("tenant", tenant).Set("version", 1).Set("data", data ?? JsonText.Obj()));
        }

        public string Id = "", Hook = "", Event = "", Body = "";
        public string At = "", NextAt = "";
        public string Status = Waiting;
        public string LastError = "";
        public string DoneAt = "";
    }
}
