using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    // ============================================================
    //  PortalCommands — the commands the management portal sends to a till,
    //  and the results the till reports back.
    //  ------------------------------------------------------------
    //  A reply is parsed defensively: malformed items are dropped, ids are
    //  restricted to a safe alphabet, and the lists are capped. Results are
    //  queued by id and only dropped once the portal has acknowledged them.
    // ============================================================
    public static class PortalCommands
    {
        /// <summary>The four portal command types, alongside block and unblock.</summary>
        public const string Key = "key";            // apply a new wrapped product key
        public const string Ext = "ext";            // grant a trial extension
        public const string UploadSettings = "upload_settings"; // "send your settings back"
        public const string Settings = "settings"; // a settings push

        public const int MaxCommands = 10;
        public const int MaxResults = 30;

        /// <summary>Result states. applied/already mean the command took effect; refused is a
        /// policy answer; stale means the till no longer has what was asked about; failed means
        /// it should be tried again.</summary>
        public const string Applied = "applied";
        public const string Already = "already";
        public const string Refused = "refused";
        public const string Stale = "stale";
        public const string Failed = "failed";
        public const string Skipped = "skipped"; // echo only, never shown as done

        /// <summary>A command or result id may only ever contain letters, digits, '-' and '_'.</summary>
        public static bool IdOk(string id)
        {
            // Ids are between 1 and 40 characters; null or empty is refused, so an item with a
            // missing id never reaches the queue or the ack set.
            if (string.IsNullOrEmpty(id) || id.Length > 40) return false;
            foreach (char c in id)
            {
                // Only ASCII ranges are tested, so a non-ASCII letter or digit fails the whole id
                // even where char.IsLetterOrDigit would pass it.
                if (('0' <= c && c <= '9') || ('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z')
                    || c == '-' || c == '_') continue;
                return false;
            }
            return true;
        }

        static bool Hex(string s, int len)
        {
            // Only lowercase hex passes; callers lower-case first, as the "wrapped" field is
            // before this check.
            if (s == null || s.Length != len) return false;
            foreach (char c in s)
                if (!(('0' <= c && c <= '9') || ('a' <= c && c <= 'f'))) return false;
            return true;
        }

        /// <summary>Parse a portal reply. Bad array items are dropped, not the whole reply.
        /// Commands are de-duplicated and capped; a reply that doesn't parse is ok=false
        /// with nothing in it.</summary>
        public static Reply ParseReply(string body)
        {
            var r = new Reply();
            object root;
            // Any parse exception gives a default Reply with Ok false and empty lists.
            try { root = JsonText.Parse(body); }
            catch (Exception) { return r; }
            var obj = root as Dictionary<string, object>;
            if (obj == null) return r;

            // The ack list is read whatever "ok" says; duplicates and bad ids are skipped, and at
            // most MaxResults ids are kept.
            r.Ok = JsonText.Bool(obj, "ok");
            foreach (object o in JsonText.Arr(obj, "ack"))
            {
                string a = o as string;
                if (IdOk(a) && r.Ack.Count < MaxResults && !r.Ack.Contains(a)) r.Ack.Add(a);
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object o in JsonText.Arr(obj, "commands"))
            {
                // The cap counts accepted commands only, so dropped items don't use up the ten
                // slots.
                if (r.Commands.Count >= MaxCommands) break;
                var c = o as Dictionary<string, object>;
                if (c == null) continue;
                var cm = new PortalCommand { Id = JsonText.Str(c, "id"), Type = JsonText.Str(c, "type") };
                // The id is claimed in "seen" before the type is checked, so a later item reusing
                // the id is dropped even when this one fails its type check.
                if (!IdOk(cm.Id) || !seen.Add(cm.Id)) continue;

                if (cm.Type == Key)
                {
                    cm.Wrapped = JsonText.Str(c, "wrapped").ToLowerInvariant();
                    cm.Tier = JsonText.Str(c, "tier").ToUpperInvariant();
                    // Shape-check regardless — a malformed parcel is refused on the till anyway,
                    // and this keeps a bad byte away from anything that logs it.
                    if (!Hex(cm.Wrapped, 32) || cm.Tier.Length > 8) continue;
                }
                else if (cm.Type == Ext)
                {
                    cm.Code = JsonText.Str(c, "code");
                    // The length cap comes before ParseCode so an oversized string is never
                    // parsed; the stored code is then rewritten in its formatted form.
                    if (cm.Code.Length > 20 || TrialExtension.ParseCode(cm.Code) == null) continue;
                    cm.Code = TrialExtension.FormatCode(TrialExtension.ParseCode(cm.Code));
                }
                else if (cm.Type == "block" || cm.Type == "unblock")
                {
                    // The token must parse and name the same command it arrived as.
                    cm.Token = JsonText.Str(c, "token").Trim();
                    var tk = TillCommand.Peek(cm.Token);
                    // Peek must return a token whose Command matches the outer type; otherwise a
                    // block token could arrive labelled as unblock.
                    if (tk == null || tk.Command != cm.Type) continue;
                }
                else if (cm.Type == Settings)
                {
                    // The token must carry a readable settings payload.
                    cm.Token = JsonText.Str(c, "token").Trim();
                    if (SettingsCommand.Peek(cm.Token) == null) continue;
                    // The portal's declared octet length, bounded so a tampered value is dropped.
                    cm.Size = JsonText.Long(c, "size", 0);
                    // The size must be 0 to 16 * 1024 * 1024 = 16,777,216; a missing size reads as
                    // 0.
                    if (cm.Size < 0 || cm.Size > 16 * 1024 * 1024) continue;
                }
                else if (cm.Type == UploadSettings)
                {
                    cm.Products = JsonText.Bool(c, "products");
                }
                else continue;
                r.Commands.Add(cm);
            }
            return r;
        }

        /// <summary>The ridden-along results. Control bytes downgrade to spaces — a newline
        /// in what the operator says happened is how a log is forged.</summary>
        public static string ResultsJson(IEnumerable<PortalResult> results)
        {
            var sb = new StringBuilder("[");
            int n = 0;
            if (results != null) foreach (var r in results)
            {
                // Output is capped at MaxResults entries, 30, however long the input is.
                if (n >= MaxResults) break;
                if (n++ > 0) sb.Append(',');
                sb.Append("{\"id\":"); JsonText.WriteString(sb, r.Id);
                sb.Append(",\"type\":"); JsonText.WriteString(sb, r.Type);
                sb.Append(",\"state\":"); JsonText.WriteString(sb, r.State);
                // Only the detail is clipped and stripped of control characters; id, type and
                // state go through WriteString as they are.
                sb.Append(",\"detail\":"); JsonText.WriteString(sb, Clip(r.Detail, 200));
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }

        static string Clip(string s, int max)
        {
            s = s ?? "";
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (sb.Length >= max) break;
                // Every char below U+0020, tab and newline included, becomes a space; the 200-char
                // cap counts chars, not bytes.
                sb.Append(c < ' ' ? ' ' : c);
            }
            return sb.ToString();
        }

        /// <summary>Read back what the till kept. Items without a valid id are skipped;
        /// a file that doesn't parse is an empty queue, not a crash.</summary>
        public static List<PortalResult> ParseResults(string json)
        {
            var list = new List<PortalResult>();
            object root;
            try { root = JsonText.Parse(json); }
            catch (Exception) { return list; }
            var arr = root as List<object>;
            if (arr == null) return list;
            foreach (object o in arr)
            {
                var r = new PortalResult
                {
                    Id = JsonText.Str(o, "id"), Type = JsonText.Str(o, "type"),
                    State = JsonText.Str(o, "state"), Detail = JsonText.Str(o, "detail")
                };
                // Results past the first MaxResults valid entries are dropped, so from a longer
                // file the oldest 30 are kept, not the newest.
                if (IdOk(r.Id) && list.Count < MaxResults) list.Add(r);
            }
            return list;
        }

        /// <summary>Queue a result, keyed by id — a redelivered command's repeat answer
        /// REPLACES the old one rather than piling up — capped at the newest MaxResults.</summary>
        public static List<PortalResult> AddResult(List<PortalResult> list, PortalResult r)
        {
            var kept = new List<PortalResult>();
            // Ids are compared ordinally, so an earlier result with the same id is removed before
            // the new one is added at the end.
            foreach (var x in list ?? new List<PortalResult>()) if (x.Id != r.Id) kept.Add(x);
            kept.Add(r);
            while (kept.Count > MaxResults) kept.RemoveAt(0);
            return kept;
        }

        /// <summary>Drop what the portal echoed back as received. The echo is transport
        /// logging, NOT verification — it proves the bytes crossed, never that they applied.</summary>
        public static List<PortalResult> DropAcked(List<PortalResult> list, IEnumerable<string> acked)
        {
            // A null ack list drops nothing.
            var set = new HashSet<string>(acked ?? new string[0], StringComparer.Ordinal);
            var kept = new List<PortalResult>();
            foreach (var r in list ?? new List<PortalResult>()) if (!set.Contains(r.Id)) kept.Add(r);
            return kept;
        }

        /// <summary>What the dashboard shows about the till's trial, as a UTC date. Derived from the trial end the
        /// till already computed; a licensed till, or one without a trial end, shows none.</summary>
        public static string TrialUntilUtc(LicenseStatus st)
        {
            if (st == null || st.Mode == LicenseMode.Licensed || st.TrialEnd == DateTime.MinValue) return "";
            // A Local or Unspecified TrialEnd is converted with ToUniversalTime, which treats
            // Unspecified as local time.
            DateTime c = st.TrialEnd.Kind == DateTimeKind.Utc ? st.TrialEnd : st.TrialEnd.ToUniversalTime();
            return c.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Days left in whatever trial the till is on: whole days, rounded UP, floored at 0.
        /// A licensed till has none; a reseller install reports its own DaysLeft. 'nowLocal' is the
        /// caller's clock (DateTime.Now).</summary>
        public static int? TrialDaysLeft(LicenseStatus st, DateTime nowLocal)
        {
            if (st == null || st.Mode == LicenseMode.Licensed) return null;
            // A reseller's DaysLeft is returned as it is, even where TrialEnd is unset.
            if (st.Mode == LicenseMode.Reseller) return st.DaysLeft;
            if (st.TrialEnd == DateTime.MinValue) return null;
            double d = (nowLocal - st.TrialEnd).TotalDays;            // <0 = still running, >0 = past the end
            // A negative gap is rounded up; a gap of -2.3 days gives Floor -3, which reports 3
            // days.
            return d >= 0 ? 0 : -(int)Math.Floor(d);                  // an expired till says 0
        }

        public sealed class Reply
        {
            public bool Ok;
            public List<PortalCommand> Commands = new List<PortalCommand>();
            public List<string> Ack = new List<string>();
        }
    }
}
