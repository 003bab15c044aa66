/*
 * Sends queued offline commands to the cloud API in queue order, and saves and loads the cached
 * offline data bundle. Run repeatedly takes the head of the OfflineQueue and rewrites provisional
 * numbers and customer ids in its body and path to the final values the queue knows. It then sends
 * the command with its key and records the outcome. A success or a command set aside after
 * repeated server errors moves Run on to the next command; any other error ends the run.
 * OfflineCache builds one JSON object from products, customers, users, categories, settings,
 * subscription, shift, device and optional numbering, lots and promotions. Save writes it through
 * a protector to bundle.bin, and Load reads it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public static class OfflineReplay
    {
        /// <summary>
        /// Number of server errors blamed on one command before it is set aside.
        /// </summary>
        public const int MaxServerErrors = 5;
        public const string HeaderCashier = "X-Till-Cashier";

        /// <summary>
        /// Decides whether a 5xx error comes from this command rather than an outage. Network
        /// errors, maintenance and 502/503/504 count as outages, and any status below 500 gives
        /// false. For other 5xx codes the health probe decides: a healthy server means the command
        /// itself caused the error. A throwing probe gives false.
        /// </summary>
        public static bool CommandFails(CloudException ex, CloudClient api)
        {
            if (ex == null || ex.Network || ex.Code == "maintenance"
                || ex.Status == 502 || ex.Status == 503 || ex.Status == 504)
                return false;
            if (ex.Status < 500) return false;
            try { return api != null && api.Health(); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// These statuses and codes mean retry later without failing the command.
        /// </summary>
        public static bool MustWait(CloudException ex)
        {
            if (ex == null || ex.Network) return false;
            return ex.Status == 429 || ex.Status == 426 || ex.Status == 408 || ex.Status == 423
                || ex.Code == "rate_limited" || ex.Code == "upgrade_required";
        }

        public static ReplayResult Run(OfflineQueue q, CloudClient api, DateTimeOffset now,
            DoneFn onDone)
        {
            ReplayResult r = new ReplayResult();
            while (true)
            {
                // Reads the head again on every pass; the loop ends only when the head is null or
                // a break fires.
                OfflineCommand c = q.First;
                if (c == null) break;
                // Rewrites are computed on each attempt rather than stored, so they use whatever
                // final numbers the queue knows at that moment.
                string body = Rewrite(c, q);
                string path = RewritePath(c, q);
                Dictionary<string, string> hdr = new Dictionary<string, string>();
                hdr["X-Till-Offline"] = "1";
                if (!string.IsNullOrEmpty(c.Cashier)) hdr[HeaderCashier] = c.Cashier;

                // Attempts is increased before the call, so calls that throw still count.
                q.MarkTried(c);
                c.Attempts++;
                object answer;
                try { answer = api.CallWithKey(c.Method, path, body, c.Key, hdr); }
                catch (CloudException ex)
                {
                    r.Error = ex;
                    // Only server errors blamed on the command count; when the count reaches 5 the
                    // command is failed as "server_error" and the loop continues with the next
                    // one. Earlier such errors fall through and stop the run as Network. r.Error
                    // keeps the last exception even if later commands succeed.
                    if (!ex.Network && ex.ServerSide && CommandFails(ex, api))
                    {
                        if (++c.ServerErrors >= MaxServerErrors)
                        {
                            q.Fail(c, "server_error", ex.Text + " (" + ex.Code + ", HTTP " +
                                ex.Status.ToString(CultureInfo.InvariantCulture) + ")",
                                Stamps.Iso(now));
                            r.SetAside.Add(c);
                            continue;
                        }
                    }
                    // The order matters: network and server-side errors are checked first, so
                    // their codes are never tested against the later cases.
                    if (ex.Network || ex.ServerSide) { r.Stop = ReplayStop.Network; break; }
                    if (ex.Code == "readonly") { r.Stop = ReplayStop.ReadOnly; break; }
                    if (MustWait(ex)) { r.Stop = ReplayStop.Wait; break; }
                    if (ex.Status == 401 || ex.Code == "revoked") { r.Stop = ReplayStop.Unauthorized; break; }
                    // Any other error counts as a refusal: the command is failed with the server's
                    // code and text, and the run stops with it in Failed.
                    q.Fail(c, ex.Code, ex.Text, Stamps.Iso(now));
                    r.Stop = ReplayStop.Refused;
                    r.Failed = c;
                    break;
                }

                // The final number comes from "no". The receipt is stored as JSON text; a customer
                // command without one stores the whole answer, and anything else stores "".
                long real = JsonText.Long(answer, "no");
                object receipt = JsonText.Get(answer, "receipt");
                string storedReceipt = receipt != null ? JsonText.Write(receipt)
                    : (c.Kind == "customer" && answer != null ? JsonText.Write(answer) : "");
                int slot = q.MarkDone(c, real, storedReceipt, Stamps.Iso(now));
                r.Synced.Add(slot);
                r.Done++;
                if (onDone != null) onDone(c, answer);
            }

            // Compacts only when the run has emptied the queue.
            if (q.Count == 0) q.Compact();
            return r;
        }

        public static string Rewrite(OfflineCommand cmd, OfflineQueue q)
        {
            // Only return and sale bodies are rewritten; bodies that cannot be parsed, or parse to
            // an empty object, are sent unchanged.
            if (cmd.Kind != "return" && cmd.Kind != "sale") return cmd.Body;
            Dictionary<string, object> o;
            try { o = JsonText.ParseObject(cmd.Body); }
            catch (Exception) { return cmd.Body; }
            if (o == null || o.Count == 0) return cmd.Body;
            bool changed = false;

            if (cmd.Kind == "return")
            {
                string prov = JsonText.Str(o, "ref_provisional");
                long final;
                // Example: ref_no 0 and ref_provisional resolving to 1042 gives ref_no 1042 plus
                // provisional_map {prov: 1042}, while ref_provisional itself is kept.
                if (JsonText.Long(o, "ref_no") <= 0 && prov.Length > 0 && q.TryFinal(prov, out final))
                {
                    o["ref_no"] = final;
                    JsonObj map = JsonText.Obj();
                    map.Set(prov, final);
                    o["provisional_map"] = map;
                    changed = true;
                }
            }

            // The customer id is remapped for both kinds when the queue knows a different id.
            string c = JsonText.Str(o, "customer");
            if (c.Length > 0)
            {
                string mapped = q.MappedCustomer(c);
                if (mapped != null && mapped != c)
                {
                    o["customer"] = mapped;
                    changed = true;
                }
            }

            string h = JsonText.Str(o, "held_provisional");
            if (cmd.Kind == "sale" && h.Length > 0 && JsonText.Long(o, "held_no") <= 0)
            {
                long final;
                if (q.TryFinal(h, out final))
                {
                    o["held_no"] = final;
                    // Unlike ref_provisional, held_provisional is removed once held_no is set.
                    o.Remove("held_provisional");
                    changed = true;
                }
            }

            // An unchanged body is returned exactly as stored; a changed one is serialized again.
            if (!changed) return cmd.Body;
            return JsonText.Write(o);
        }

        public static string RewritePath(OfflineCommand cmd, OfflineQueue q)
        {
            string p = cmd.Path ?? "";
            string[] parts = p.Split('/');
            bool changed = false;
            for (int i = 0; i < parts.Length; i++)
            {
                // Segments are unescaped only for the test; segments that are not replaced keep
                // their escaped form, and a replaced one becomes the plain decimal final number.
                string seg = Uri.UnescapeDataString(parts[i]);
                long final;
                if (OfflineNumbers.IsProvisional(seg) && q.TryFinal(seg, out final))
                {
                    parts[i] = final.ToString(CultureInfo.InvariantCulture);
                    changed = true;
                }
            }
            if (!changed) return p;
            return string.Join("/", parts);
        }

        public static string RewriteReturn(string body, OfflineQueue q)
        {
            // Applies the return rules, and the customer remap, to a bare body.
            return Rewrite(new OfflineCommand { Kind = "return", Body = body }, q);
        }

        public delegate void DoneFn(OfflineCommand command, object answer);
    }

    public static class OfflineCache
    {
        public const string FileName = "bundle.bin";

        public static JsonObj ToJson(long changeId, List<Product> products,
            Dictionary<string, long> versions, List<Customer> customers, List<User> users,
            List<string> categories, List<string> noPrint, Dictionary<string, string> settings,
            CloudSubscription sub, CloudShift shift, string deviceId, string branch,
            string role, string deviceName, string session, DateTimeOffset at)
        {
            // Passes null numbering, so the bundle gets no "numbering" key.
            return ToJson(changeId, products, versions, customers, users, categories, noPrint,
                settings, sub, shift, deviceId, branch, role, deviceName, session, at, null);
        }

        public static JsonObj ToJson(long changeId, List<Product> products,
            Dictionary<string, long> versions, List<Customer> customers, List<User> users,
            List<string> categories, List<string> noPrint, Dictionary<string, string> settings,
            CloudSubscription sub, CloudShift shift, string deviceId, string branch,
            string role, string deviceName, string session, DateTimeOffset at,
            CloudNumbering numbering)
        {
            List<object> prods = new List<object>();
            foreach (Product p in products)
            {
                long v = 0;
                // A product with no entry in versions, or with versions null, gets version 0;
                // products, customers, users and categories must not be null.
                if (versions != null) versions.TryGetValue(p.Id, out v);
                prods.Add(CloudMap.ProductToJson(p, v, true));
            }

            List<object> custs = new List<object>();
            foreach (Customer c in customers) custs.Add(CloudMap.CustomerToJson(c));
            List<object> uses = new List<object>();
            foreach (User u in users) uses.Add(CloudMap.UserToJson(u));

            List<object> cats = new List<object>();
            int ord = 0;
            // ord is the category's position in the list, starting at 0, and noprint is true when
            // the key is in noPrint.
            foreach (string k in categories)
                cats.Add(JsonText.Obj().Set("key", k).Set("ord", ord++)
                    .Set("noprint", noPrint != null && noPrint.Contains(k)));

            JsonObj stn = JsonText.Obj();
            if (settings != null)
                foreach (KeyValuePair<string, string> kv in settings) stn.Set(kv.Key, kv.Value);

            JsonObj subj = JsonText.Obj();
            // With no subscription, "subscription" is an empty object.
            if (sub != null)
                subj.Set("status", sub.Status).Set("plan", sub.Plan).Set("reason", sub.Reason)
                    .Set("trial_until", sub.TrialUntil).Set("paid_until", sub.PaidUntil)
                    .Set("name", sub.ShopName).Set("currency", sub.Currency).Set("tz", sub.Tz).Set("country", sub.Country)
                    .Set("readonly", sub.ReadOnly)
                    .Set("features", new List<object>(sub.Features.ToArray()));

            JsonObj o = JsonText.Obj();
            // "hw" is always an empty object, and "shift" is null when there is no shift.
            o.Set("cached_at", Stamps.Iso(at)).Set("session", session ?? "")
                .Set("change_id", changeId)
                .Set("products", prods).Set("customers", custs).Set("users", uses)
                .Set("categories", cats).Set("settings", stn).Set("hw", JsonText.Obj())
                .Set("subscription", subj)
                .Set("shift", shift != null ? shift.ToJson() : null)
                .Set("device", JsonText.Obj().Set("id", deviceId ?? "").Set("branch", branch ?? "")
                    .Set("role", role ?? "").Set("name", deviceName ?? ""));
            if (numbering != null) o.Set("numbering", numbering.ToJson());
            return o;
        }

        /// <summary>
        /// Always sets "lots", as an empty array when lots is null; it changes o in place, so o
        /// must not be null.
        /// </summary>
        public static JsonObj WithLots(JsonObj o, List<Lot> lots)
        {
            List<object> arr = new List<object>();
            if (lots != null) foreach (Lot l in lots) arr.Add(CloudMap.LotToJson(l));
            o.Set("lots", arr);
            return o;
        }

        public static JsonObj WithPromotions(JsonObj cache, IList<Promotion> rules)
        {
            // With no rules, the cache is returned without a "promotions" key.
            if (cache != null && rules != null && rules.Count > 0)
                cache.Set("promotions", Promotions.ToJsonArray(rules));
            return cache;
        }

        public static void Save(string dir, IQueueProtector p, string json)
        {
            // A null protector falls back to PlainProtector, and null json is written as empty
            // content.
            byte[] outB = (p ?? new PlainProtector()).Protect(
                System.Text.Encoding.UTF8.GetBytes(json ?? ""));
            OfflineQueue.WriteDurable(System.IO.Path.Combine(dir, FileName), outB);
        }

        /// <summary>
        /// Gives null when the file is missing or cannot be read or unprotected, logging the reason
        /// in the second case.
        /// </summary>
        public static string Load(string dir, IQueueProtector p, Action<string> log)
        {
            string path = System.IO.Path.Combine(dir, FileName);
            if (!System.IO.File.Exists(path)) return null;
            try
            {
                byte[] data = System.IO.File.ReadAllBytes(path);
                byte[] raw = (p ?? new PlainProtector()).Unprotect(data);
                return System.Text.Encoding.UTF8.GetString(raw);
            }
            catch (Exception e)
            {
                if (log != null) log("offline cache: cannot read bundle.bin: " + e.Message);
                return null;
            }
        }
    }
}
