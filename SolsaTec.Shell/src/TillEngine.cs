/*
 * Keeps the till's appointment work: carts, callbacks and walk-ins in a protected state file under
 * the till's home folder, plus a cached access row per user. AptLoad reads that file once and
 * re-syncs open carts with the offline queue, and AptSave prunes old finished records before
 * rewriting the file. Every public bookings call first passes AptRequire, which checks the
 * feat_bookings switch and then the user's cached right, refetching it once when online. AptToday
 * rebuilds the day's list from the server calendar and the catalog, and records each appointment's
 * version, which AptStatus sends back when it changes a status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using SolsaTec.Hardware;
using ZalteRio;

namespace SolsaTec.Shell
{
    /// <summary>
    /// The till shell, logic and no UI.
    /// </summary>
    public sealed partial class TillEngine : IDisposable
    {
        // ===== Appointments at the till =====
        //
        // Off unless the feat_bookings switch is on AND this till's user holds the right.

        public const string AptQueueKind = "apt_walkin";
        /// <summary>
        /// Name of the state file inside AptDir; AptLoad and AptSave must agree on it.
        /// </summary>
        public const string AptStateFile = "state.bin";
        /// <summary>
        /// Age limit used by AptSave: finished records stamped more than three days before Now()
        /// are pruned, so one stamped four days ago goes and one stamped two days ago stays.
        /// </summary>
        public const int AptKeepDays = 3;

        /// <summary>
        /// With Home null the path is just the relative "bookings", resolved against the process's
        /// current directory.
        /// </summary>
        private string AptDir => System.IO.Path.Combine(Home ?? "", "bookings");

        /// <summary>
        /// Set inside the lock before the file is read, so a load that fails is logged once and
        /// never retried.
        /// </summary>
        private bool _aptLoaded;
        /// <summary>
        /// The last catalog answer, paired with _aptCatalogUser so that a change of user forces a
        /// new fetch while online.
        /// </summary>
        private object _aptCatalog;

        /// <summary>
        /// The branch sent with every bookings request; with no identity or an empty branch it
        /// falls back to "main".
        /// </summary>
        private string AptBranch
        {
            get
            {
                CloudIdentity c = Identity.Current;
                return c != null && c.Branch.Length > 0 ? c.Branch : "main";
            }
        }

        /// <summary>
        /// Escaped so that a branch name holding characters such as '&amp;' or '=' stays one query
        /// value.
        /// </summary>
        private string AptQuery => "branch=" + Uri.EscapeDataString(AptBranch);

        /// <summary>
        /// A refusal carrying both texts of its code, formatted with the given arguments.
        /// </summary>
        private static CloudException AptRefuse(int status, string code, params object[] args)
        {
            // Each text falls back to the code itself when the lookup gives null, so a refusal
            // always carries some text.
            string en = L.Get(code, true) ?? code, ar = L.Get(code, false) ?? code;
            // Formatting runs only when arguments are given, so text holding literal braces is
            // never passed to string.Format without them.
            if (args != null && args.Length > 0)
            {
                try
                {
                    // A malformed placeholder throws FormatException; the empty catch then keeps
                    // the unformatted text rather than failing the refusal itself.
                    en = string.Format(CultureInfo.InvariantCulture, en, args);
                    ar = string.Format(CultureInfo.InvariantCulture, ar, args);
                }
                catch (FormatException)
                {
                }
            }
            return new CloudException(status, code, en, ar, null);
        }

        /// <summary>
        /// Gives a lookup that tries the requested language, or the shell locale (default "en")
        /// when none is given, then L.Get(k, false), and finally the key itself.
        /// </summary>
        private Func<string, string> AptWords(string lang)
        {
            string loc = string.IsNullOrEmpty(lang) ? (ShellText.Locale ?? "en") : lang;
            return k => L.GetIn(k, loc) ?? L.Get(k, false) ?? k;
        }

        /// <summary>
        /// Runs at most once per engine under _aptLock: it fills the lists and access cache from
        /// disk, raises the key sequence floor, then repairs carts left open.
        /// </summary>
        private void AptLoad()
        {
            lock (_aptLock)
            {
                if (_aptLoaded)
                {
                    return;
                }
                _aptLoaded = true;
                string path = System.IO.Path.Combine(AptDir, AptStateFile);
                try
                {
                    if (!System.IO.File.Exists(path))
                    {
                        return;
                    }
                    byte[] stored = System.IO.File.ReadAllBytes(path);
                    // An empty file is treated like an absent one: nothing is loaded, and the
                    // floor and recovery steps after the try still run.
                    if (stored.Length == 0)
                    {
                        return;
                    }
                    // The bytes go back through Protector before parsing, which matches
                    // Protector.Protect in AptSave.
                    object o = JsonText.Parse(Encoding.UTF8.GetString(Protector.Unprotect(stored)));
                    foreach (object c in JsonText.Arr(o, "carts"))
                    {
                        _aptCarts.Add(AptCart.FromJson(c));
                    }
                    foreach (object c in JsonText.Arr(o, "callbacks"))
                    {
                        _aptCallbacks.Add(AptCallback.FromJson(c));
                    }
                    foreach (object c in JsonText.Arr(o, "walkins"))
                    {
                        _aptWalkIns.Add(AptWalkIn.FromJson(c));
                    }
                    // Only entries whose value is an object are kept; any other value under
                    // "access" is skipped without error.
                    Dictionary<string, object> access = JsonText.Obj(o, "access");
                    if (access != null)
                    {
                        foreach (KeyValuePair<string, object> kv in access)
                        {
                            Dictionary<string, object> row = kv.Value as Dictionary<string, object>;
                            if (row != null)
                            {
                                _aptAccess[kv.Key] = row;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Records added before the failure stay in memory, and the floor and recovery
                    // below still run on them.
                    Log("till bookings: state unreadable: " + ex.Message);
                }
                // Raise the idempotency floor past everything already stored under this till, so a
                // newly minted key is never one the server has seen.
                long floor = 0;
                // Example: stored keys with sequences 5, 9 and 7 give a floor of 9; keys that do
                // not parse count as 0.
                foreach (AptCart c in _aptCarts)
                {
                    floor = Math.Max(floor, SeqOf(c.SaleKey));
                }
                foreach (AptCallback c in _aptCallbacks)
                {
                    floor = Math.Max(floor, SeqOf(c.Key));
                }
                foreach (AptWalkIn c in _aptWalkIns)
                {
                    floor = Math.Max(floor, SeqOf(c.Key));
                }
                // With nothing stored, or no parseable key, the floor stays 0 and RaiseSeq is not
                // called.
                if (floor > 0)
                {
                    try
                    {
                        // A failure here is only logged, so loading still completes and recovery
                        // still runs.
                        Store.RaiseSeq(floor);
                    }
                    catch (Exception ex)
                    {
                        Log("till bookings: seq floor: " + ex.Message);
                    }
                }
                // Called inside the lock, after the lists are loaded, so recovery sees every
                // stored cart.
                AptRecover();
            }
        }

        /// <summary>
        /// Returns the sequence part of an idempotency key, or 0 when the key is null, empty or
        /// does not parse.
        /// </summary>
        private static long SeqOf(string key)
        {
            string b;
            long s;
            return string.IsNullOrEmpty(key) || !Idempotency.TryParse(key, out b, out s) ? 0 : s;
        }

        /// <summary>
        /// A cart stored as 'open' because the program stopped between acceptance and the write is
        /// put right from the queue itself.
        /// </summary>
        private void AptRecover()
        {
            // Without a queue there is nothing to compare against, so open carts stay open.
            if (Queue == null)
            {
                return;
            }
            foreach (AptCart c in _aptCarts)
            {
                // Only open carts that already carry a sale key can have reached the queue; others
                // are skipped.
                if (c.State != "open" || c.SaleKey.Length == 0)
                {
                    continue;
                }
                // A sale still waiting in the queue is matched by its exact key, and its
                // provisional number becomes the cart's local number.
                foreach (OfflineCommand pc in Queue.Pending)
                {
                    if (pc.Kind == "sale" && pc.Key == c.SaleKey)
                    {
                        c.State = "sold";
                        c.Queued = true;
                        c.Local = pc.Provisional;
                    }
                }
                if (c.State == "open")
                {
                    // Finished queue entries are matched by sequence number instead, taken from
                    // the cart's key.
                    long seq = SeqOf(c.SaleKey);
                    foreach (OfflineDone d in Queue.Done)
                    {
                        if (d.Kind == "sale" && d.Seq == seq)
                        {
                            c.State = "sold";
                            c.Queued = true;
                            c.Local = d.Provisional;
                            // The final receipt number replaces nothing unless the server gave one
                            // (above 0) and the local number is provisional.
                            if (d.FinalNo > 0 && OfflineNumbers.IsProvisional(d.Provisional))
                            {
                                c.Receipt = d.FinalNo.ToString(CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
                if (c.State == "sold")
                {
                    Log("till bookings: cart " + c.Key + " was sold before the program stopped (" + c.Local + ")");
                    // Each cart found sold during recovery gets the same follow-up as one sold
                    // normally.
                    AptAfterSold(c.Apt);
                }
            }
        }

        /// <summary>
        /// Prunes finished records, writes the whole state through Protector durably and makes the
        /// file private; any failure is logged and rethrown, so callers learn the state was not
        /// saved.
        /// </summary>
        private void AptSave()
        {
            lock (_aptLock)
            {
                try
                {
                    // Finished records older than AptKeepDays days are dropped.
                    DateTimeOffset cut = Now().AddDays(-AptKeepDays);
                    // A stamp that is missing or unreadable counts as old, so such finished
                    // records are pruned at once.
                    Func<string, bool> old = s =>
                    {
                        DateTimeOffset t;
                        return !DateTimeOffset.TryParse(s ?? "", CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out t) || t < cut;
                    };
                    HashSet<string> settled = new HashSet<string>(StringComparer.Ordinal);
                    // Callbacks go first, so an old done callback no longer blocks settling its
                    // appointment's carts below.
                    _aptCallbacks.RemoveAll(k => k.State == "done" && old(k.At));
                    foreach (AptCart c in _aptCarts)
                    {
                        // A sold cart is settled once no callback for its appointment is still open.
                        if (c.State == "sold" && old(c.At) && !_aptCallbacks.Exists(x => x.Apt == c.Apt && x.State != "done"))
                        {
                            settled.Add(c.Apt);
                        }
                    }
                    // Carts are removed only when sold, old and settled; open carts are kept
                    // however old they are.
                    _aptCarts.RemoveAll(c => settled.Contains(c.Apt) && c.State == "sold" && old(c.At));
                    // Walk-ins are pruned only when Done and old; queued or flagged ones stay.
                    _aptWalkIns.RemoveAll(w => w.State == AptWalkIn.Done && old(w.At));
                    List<object> carts = new List<object>();
                    List<object> calls = new List<object>();
                    List<object> walks = new List<object>();
                    foreach (AptCart c in _aptCarts)
                    {
                        carts.Add(c.ToJson());
                    }
                    foreach (AptCallback c in _aptCallbacks)
                    {
                        calls.Add(c.ToJson());
                    }
                    foreach (AptWalkIn w in _aptWalkIns)
                    {
                        walks.Add(w.ToJson());
                    }
                    // The access cache is written as it is, without pruning, so a user's last
                    // known right survives restarts.
                    JsonObj access = JsonText.Obj();
                    foreach (KeyValuePair<string, Dictionary<string, object>> kv in _aptAccess)
                    {
                        access.Set(kv.Key, kv.Value);
                    }
                    string text = JsonText.Write(JsonText.Obj().Set("carts", carts).Set("callbacks", calls)
                        .Set("walkins", walks).Set("access", access));
                    System.IO.Directory.CreateDirectory(AptDir);
                    string path = System.IO.Path.Combine(AptDir, AptStateFile);
                    // The text is encoded as UTF-8 without a byte order mark before it goes
                    // through Protector.
                    OfflineQueue.WriteDurable(path, Protector.Protect(new UTF8Encoding(false).GetBytes(text)));
                    OfflineProtection.MakePrivate(path);
                }
                catch (Exception ex)
                {
                    Log("till bookings: state not written: " + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// The logged-in user's access there, plus whether this till can reach the server.
        /// </summary>
        public Dictionary<string, object> AptAccess()
        {
            // Loads local state first, so the cached access row is available when the server
            // cannot be reached.
            AptLoad();
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                ["on"] = false,
                ["online"] = Online,
            };
            // Without pairing, a signed-in user or the switch, the answer stays off and no request
            // is made.
            if (!Paired || User == null || !BookingsSwitchOn)
            {
                return result;
            }
            string who = User.Id;
            Dictionary<string, object> got = null;
            if (Online)
            {
                try
                {
                    // A successful answer replaces this user's cached row and stamps it with the
                    // current time, then the state is saved.
                    object o = Call(() => Api.Get("/v1/bookings/access?" + AptQuery));
                    got = new Dictionary<string, object>
                    {
                        ["on"] = JsonText.Bool(o, "on"),
                        ["manage"] = JsonText.Bool(o, "manage"),
                        ["own"] = JsonText.Str(o, "own"),
                        ["branch"] = JsonText.Str(o, "branch"),
                        ["zone"] = JsonText.Str(o, "zone"),
                        ["at"] = Stamps.Iso(Now()),
                    };
                    lock (_aptLock)
                    {
                        _aptAccess[who] = got;
                    }
                    AptSave();
                }
                // The server answered, so the old flag no longer stands: a right taken away takes effect on
                // the next open rather than after someone signs out and back in.
                catch (CloudException ex)
                {
                    // Network and server-side failures fall through to the cached row; any other
                    // refusal drops it and returns its code.
                    if (!ex.Network && !ex.ServerSide)
                    {
                        lock (_aptLock)
                        {
                            _aptAccess.Remove(who);
                        }
                        AptSave();
                        result["code"] = ex.Code;
                        return result;
                    }
                }
            }
            // Offline, or after a network or server failure, the last cached row for this user is
            // used.
            if (got == null)
            {
                lock (_aptLock)
                {
                    _aptAccess.TryGetValue(who, out got);
                }
            }
            if (got == null)
            {
                return result;
            }
            result["on"] = JsonText.Bool(got, "on");
            result["manage"] = JsonText.Bool(got, "manage");
            // Only whether an "own" value is present is reported, not the value itself.
            result["own"] = JsonText.Str(got, "own").Length > 0;
            result["online"] = Online;
            return result;
        }

        /// <summary>
        /// The guard for every bookings call: the switch first, then the user's cached right.
        /// </summary>
        private Dictionary<string, object> AptRequire(bool manage)
        {
            // Every check runs in this order: session, local state, switch (409), then right
            // (403), so the most general refusal wins.
            RequireSession();
            AptLoad();
            if (!BookingsSwitchOn)
            {
                throw AptRefuse(409, "apt_off");
            }
            Dictionary<string, object> row;
            lock (_aptLock)
            {
                _aptAccess.TryGetValue(User.Id, out row);
            }
            // Offline, a missing row is refused at once; no fetch is tried.
            if (row == null && Online)
            {
                // The flag is cached from this user's last online open, which may be weeks old or may
                // never have happened here: fetch it once before answering that the right is missing.
                AptAccess();
                lock (_aptLock)
                {
                    _aptAccess.TryGetValue(User.Id, out row);
                }
            }
            // A row that exists but has "on" false is refused the same way as a missing row.
            if (row == null || !JsonText.Bool(row, "on"))
            {
                throw AptRefuse(403, "apt_off");
            }
            // Managing is allowed with the manage flag or with a non-empty "own" value; either one
            // is enough.
            if (manage && !JsonText.Bool(row, "manage") && JsonText.Str(row, "own").Length == 0)
            {
                throw new CloudException(403, "forbidden", ShellText.ArText("needs_manager"),
                    ShellText.EnText("needs_manager"), JsonText.Obj().Set("right", "bookings_manage"));
            }
            return row;
        }

        /// <summary>
        /// Status changes need the server.
        /// </summary>
        private void AptRequireOnline()
        {
            // Refuses with 409 when the till is offline; AptStatus calls this only after the
            // access and argument checks.
            if (!Online)
            {
                throw AptRefuse(409, "apt_till_online");
            }
        }

        /// <summary>
        /// The bookings catalog (names for ids the list does not carry), fetched once per user.
        /// Offline or on a network failure it falls back to the cached copy.
        /// </summary>
        private object AptCatalog()
        {
            // An empty id stands for no user, so the cache stays usable before sign-in.
            string uid = User != null ? User.Id : "";
            if (_aptCatalog != null && _aptCatalogUser == uid)
            {
                return _aptCatalog;
            }
            // Offline it returns the cached copy as it is, which is null when the catalog was
            // never fetched.
            if (!Online)
            {
                return _aptCatalog;
            }
            try
            {
                _aptCatalog = Call(() => Api.Get("/v1/bookings/catalog?" + AptQuery));
                _aptCatalogUser = uid;
            }
            catch (CloudException ex)
            {
                // Network and server-side failures keep the old copy; other refusals reach the
                // caller.
                if (!ex.Network && !ex.ServerSide)
                {
                    throw;
                }
            }
            return _aptCatalog;
        }

        /// <summary>
        /// Looks up an id in the named list of the catalog and returns its name, or "" when the
        /// catalog, id or entry is missing.
        /// </summary>
        private static string NameIn(object catalog, string list, string id)
        {
            if (catalog == null || string.IsNullOrEmpty(id))
            {
                return "";
            }
            foreach (object r in JsonText.Arr(catalog, list))
            {
                if (JsonText.Str(r, "id") == id)
                {
                    return JsonText.Str(r, "name");
                }
            }
            return "";
        }

        /// <summary>
        /// Tries Stamps' ISO parser, then a general invariant parse; an unreadable stamp gives ""
        /// and the result is 24-hour time in the shop's zone.
        /// </summary>
        private string ShopTime(string iso)
        {
            DateTimeOffset d = default;
            if (!Stamps.TryParseIso(iso, out d)
                && !DateTimeOffset.TryParse(iso ?? "", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
            {
                return "";
            }
            return ShopClock.In(d, ShopZone).ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        public Dictionary<string, object> AptToday(string lang)
        {
            // Any user with the right may see the list; the manage flag only decides which action
            // buttons are offered.
            Dictionary<string, object> row = AptRequire(false);
            bool manage = JsonText.Bool(row, "manage") || JsonText.Str(row, "own").Length > 0;
            Func<string, string> t = AptWords(lang);
            // The day is the shop's calendar day, written as year-month-day for the query.
            string day = ShopToday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                ["day"] = day,
                ["online"] = Online,
                ["manage"] = manage,
            };
            List<object> rows = new List<object>();
            object g = null;
            if (Online)
            {
                try
                {
                    g = Call(() => Api.Get("/v1/bookings/calendar?day=" + day + "&view=day&" + AptQuery));
                }
                catch (CloudException ex)
                {
                    // Network and server failures leave the list empty and report offline;
                    // walk-ins from local state are still returned.
                    if (!ex.Network && !ex.ServerSide)
                    {
                        throw;
                    }
                    result["online"] = false;
                }
            }
            if (g != null)
            {
                object catalog = AptCatalog();
                List<object> items = new List<object>(JsonText.Arr(g, "items"));
                // Ordinal order of the start strings, which matches time order for ISO stamps
                // written in the same form and offset.
                items.Sort((a, b) => string.CompareOrdinal(JsonText.Str(a, "start"), JsonText.Str(b, "start")));
                lock (_aptLock)
                {
                    // Versions and statuses are cleared only when a calendar arrived, so offline
                    // calls keep the last known versions.
                    _aptVersions.Clear();
                    _aptStatuses.Clear();
                }
                foreach (object a in items)
                {
                    string id = JsonText.Str(a, "id");
                    string st = JsonText.Str(a, "status");
                    long v = JsonText.Long(a, "v");
                    lock (_aptLock)
                    {
                        // AptStatus sends this version back, so it must reflect the list the user
                        // sees.
                        _aptVersions[id] = v;
                        _aptStatuses[id] = st;
                    }
                    // Service and staff names of the appointment, each listed once.
                    List<string> services = new List<string>();
                    List<string> staff = new List<string>();
                    foreach (object s in JsonText.Arr(a, "items"))
                    {
                        string sn = NameIn(catalog, "services", JsonText.Str(s, "sid"));
                        if (sn.Length > 0 && !services.Contains(sn))
                        {
                            services.Add(sn);
                        }
                        string pn = NameIn(catalog, "staff", JsonText.Str(s, "staff"));
                        // A staff id missing from the "staff" list is looked up again in the
                        // "people" list.
                        if (pn.Length == 0)
                        {
                            pn = NameIn(catalog, "people", JsonText.Str(s, "staff"));
                        }
                        if (pn.Length > 0 && !staff.Contains(pn))
                        {
                            staff.Add(pn);
                        }
                    }
                    string cid = JsonText.Str(a, "cid");
                    string who = JsonText.Str(JsonText.Get(a, "customer"), "name");
                    // When the appointment carries no customer name, the locally known customer
                    // for its cid is used.
                    if (who.Length == 0)
                    {
                        Customer c = FindCustomer(cid);
                        if (c != null)
                        {
                            who = c.Name ?? "";
                        }
                    }
                    Dictionary<string, object> it = new Dictionary<string, object>
                    {
                        ["id"] = id,
                        ["number"] = JsonText.Str(a, "number"),
                        ["v"] = v,
                        ["status"] = st,
                        ["status_text"] = t("apt_s_" + st),
                        ["time"] = ShopTime(JsonText.Str(a, "start")),
                        ["end"] = ShopTime(JsonText.Str(a, "end")),
                        ["customer"] = who,
                        ["services"] = string.Join(", ", services.ToArray()),
                        ["staff"] = string.Join(", ", staff.ToArray()),
                        ["party"] = JsonText.Long(a, "party", 1),
                        ["source"] = JsonText.Str(a, "source"),
                        // The server still checks every change; these only decide which button is shown.
                        ["arrive"] = manage && (st == "requested" || st == "confirmed"),
                        ["start"] = manage && st == "arrived",
                        ["checkout"] = manage && st == "in_service",
                    };
                    // Local cart and callback progress may switch the checkout button off
                    // afterwards.
                    AptProgress(id, it, t);
                    rows.Add(it);
                }
            }
            result["items"] = rows;
            result["walkins"] = AptWalkInsJson(t);
            AptPumpSoon();
            return result;
        }

        /// <summary>
        /// Adds this till's carts and callback for the appointment to its row.
        /// </summary>
        private void AptProgress(string id, Dictionary<string, object> it, Func<string, string> t)
        {
            // Example: two carts for the appointment with Count 2 each, one sold, give carts 2 and
            // sold 1, so checkout stays on; once both are sold, sold 2 reaches carts 2 and
            // checkout is hidden.
            lock (_aptLock)
            {
                int carts = 0;
                int sold = 0;
                foreach (AptCart c in _aptCarts)
                {
                    if (c.Apt == id)
                    {
                        // The largest Count among the appointment's carts is used, not a sum of
                        // them.
                        if (c.Count > carts)
                        {
                            carts = c.Count;
                        }
                        if (c.State == "sold")
                        {
                            sold++;
                        }
                    }
                }
                if (carts > 0)
                {
                    it["carts"] = carts;
                    it["sold"] = sold;
                }
                // Only the first callback stored for the appointment is shown.
                AptCallback cb = _aptCallbacks.Find(x => x.Apt == id);
                if (cb != null)
                {
                    it["callback"] = cb.State;
                    it["callback_text"] = cb.State == "done" ? t("apt_till_reported")
                        : (cb.State == "refused" ? t("apt_till_report_refused")
                            : t("apt_till_report_waiting"));
                    // Checkout stays available only while the callback is waiting; done or refused
                    // hides it.
                    if (cb.State != "waiting")
                    {
                        it["checkout"] = false;
                    }
                }
                else if (carts > 0 && sold >= carts)
                {
                    it["checkout"] = false;
                }
            }
        }

        private List<object> AptWalkInsJson(Func<string, string> t)
        {
            List<object> rows = new List<object>();
            lock (_aptLock)
            {
                foreach (AptWalkIn w in _aptWalkIns)
                {
                    // A queued walk-in the queue gave up on shows as refused.
                    string state = w.State;
                    // The failed list is checked only for queued walk-ins; other states are shown
                    // as stored.
                    if (state == "queued" && Queue != null)
                    {
                        foreach (OfflineFailed f in Queue.Failed)
                        {
                            if (f.Command != null && f.Command.Key == w.Key)
                            {
                                state = "refused";
                            }
                        }
                    }
                    rows.Add(new Dictionary<string, object>
                    {
                        ["key"] = w.Key,
                        ["state"] = state,
                        ["flagged"] = state == "flagged",
                        ["id"] = w.Id,
                        ["number"] = w.Number,
                        ["what"] = w.What,
                        ["name"] = w.Name,
                        ["time"] = ShopTime(w.At),
                        ["text"] = state == "flagged" ? t("apt_till_flagged")
                            : (state == "queued" ? t("apt_till_queued")
                                : (state == "refused" ? t("apt_till_walkin_refused") : t("apt_till_walkin_done"))),
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Moves an appointment to 'arrived' or 'in_service' and answers with the refreshed list.
        /// </summary>
        public Dictionary<string, object> AptStatus(string id, string status, string lang)
        {
            // The access check comes before argument checks, so a user without the right gets a
            // refusal rather than an argument error.
            AptRequire(true);
            if (status != "arrived" && status != "in_service")
            {
                throw new ArgumentException("status");
            }
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("id");
            }
            AptRequireOnline();
            long v;
            bool known;
            lock (_aptLock)
            {
                known = _aptVersions.TryGetValue(id, out v);
            }
            // Without a version from the last list, the appointment is fetched once to get its
            // current version.
            if (!known)
            {
                v = JsonText.Long(Call(() => Api.Get("/v1/bookings/appointments/" + Uri.EscapeDataString(id)
                    + "?" + AptQuery)), "v");
            }
            try
            {
                // The server compares the sent version with its own, so a change made elsewhere
                // since the list was read is refused.
                Call(() => Api.Post("/v1/bookings/appointments/" + Uri.EscapeDataString(id) + "/status?" + AptQuery,
                    JsonText.Obj().Set("status", status).Set("v", v).Set("reason", "")));
            }
            catch (CloudException ex)
            {
                // On a stale or disallowed change the cached version is dropped and the list
                // reloaded, so a retry uses the server's current version.
                if (ex.Code == "apt_stale" || ex.Code == "apt_state")
                {
                    lock (_aptLock)
                    {
                        _aptVersions.Remove(id);
                    }
                    try
                    {
                        AptToday(lang);
                    }
                    catch (Exception e)
                    {
                        // A failed reload is only logged, so the caller still receives the
                        // original refusal.
                        Log("till bookings: list after " + ex.Code + ": " + e.Message);
                    }
                }
                throw;
            }
            Log("till bookings: " + id + " " + status);
            // On success the returned list is fetched anew and shows the new status.
            return AptToday(lang);
        }

        /// <summary>
        /// The active services and the staff of the catalog, for the till's pickers.
        /// </summary>
        public Dictionary<string, object> AptCatalogJson()
        {
            // Needs the manage right; the catalog may come from the cache when offline.
            AptRequire(true);
            object catalog = AptCatalog();
            List<object> services = new List<object>();
            List<object> staff = new List<object>();
            foreach (object s in JsonText.Arr(catalog, "services"))
            {
                // A service without an "active" field counts as active.
                if (JsonText.Bool(s, "active", true))
                {
                    services.Add(new Dictionary<string, object>
                    {
                        ["id"] = JsonText.Str(s, "id"),
                        ["name"] = JsonText.Str(s, "name"),
                    });
                }
            }
            foreach (object p in JsonText.Arr(catalog, "staff"))
            {
                string id = JsonText.Str(p, "id");
                string name = JsonText.Str(p, "name");
                // A staff entry without a name takes it from the catalog's "people" list, and
                // stays "" if not found there.
                if (name.Length == 0)
                {
                    name = NameIn(catalog, "people", id);
                }
                staff.Add(new Dictionary<string, object>
                {
                    ["id"] = id,
                    ["name"] = name,
                });
            }
            return new Dictionary<string, object>
            {
                ["services"] = services,
                ["staff"] = staff,
                ["online"] = Online,
                ["cached"] = catalog != null,
            };
        }

        public const string SaleRefused = "sale_refused";

        // ===== ATT bridge =====
        public const string BridgeFile = "bridge.json";
        public const string BridgeKind = "att_bridge";
        public const string BridgePath = "/v1/att/bridge";
        private Timer _bridgeTimer;
        /// <summary>
        /// The bridge's device list, typed from ZalteRio.Devices.
        /// </summary>
        private List<ZalteRio.Devices.BridgeDevice> _bridge;
        private int _bridgePolls;

        private string BridgeFilePath => System.IO.Path.Combine(Home ?? "", BridgeFile);

        // ===== Delivery =====
        private object _dlvSetup;

        public const string DraftFile = "draft.bin";
        public const int DraftHours = 12;
        public const int DraftMaxChars = 200000;

        /// <summary>
        /// Kept alongside _dvtLastAsked in its own field, apart from the shared Numbers.
        /// </summary>
        private ZalteRio.TillSeries _dvtNumbers;
        private bool _dvtLastAsked;

        public const int ProbeMs = 2000;
        /// <summary>
        /// Readonly: these references are set only while the engine is constructed.
        /// </summary>
        public readonly TillIdentity Identity;
        public readonly IIdentityStore Store;
        public readonly string Home;
        public IHardware Hardware;
        public ZalteRio.CloudShift Shift;
        /// <summary>
        /// Volatile, so a thread reading this flag sees another thread's latest write without
        /// taking a lock.
        /// </summary>
        public volatile bool Syncing;
        public bool FromCache;
        public ZalteRio.User User;
        public long ChangeId;
        public ZalteRio.TillSeries Numbers;
        private Timer _probe;
        private Timer _cacheTimer;
        private bool _started;
        public const string QueueKeyFile = "queue-key.txt";
        public const int SlowProbeMs = 30000;
        public const int LineCheckMs = 12000;
        private int _lineCheck;
        public const int FeedMs = 60000;
        private Timer _feed;
        public long FeedCursor;
        public const int MaxBadTries = 5;
        public const int LockMinutes = 5;

        /// <summary>
        /// ThreadStatic gives each thread its own value, which starts null there, so a key reserved
        /// on one thread is not seen by another.
        /// </summary>
        [ThreadStatic]
        private static string _reservedKey;

        private TillPayments _payments;
        /// <summary>
        /// Per thread as well, starting false on each new thread.
        /// </summary>
        [ThreadStatic]
        private static bool _neverSent;

        private ZalteRio.Sale _returnedFor;
        private Dictionary<string, decimal> _returnedApi;
        private decimal? _refundedApi;

        public const string EventsFile = "till-events.jsonl";
        public const int EventsBatch = 100;
        private ZalteRio.TillEventLog _events;
        private int _sendingEvents;
        public const string SharePlanField = "share_plan";
        public const string ErrShareStale = "split_stale";

        /// <summary>
        /// Per thread, starting null on each thread.
        /// </summary>
        [ThreadStatic]
        private static ZalteRio.InsAsk _pendingIns;

        private ZalteRio.TillSeries _jobNumbers;
        private bool _jobLastAsked;

        private TillKiosk _kiosk;

        public const string HeldKind = "held";

        public const string HeldResumeKind = "held_resume";

        public const string HeldDeleteKind = "held_delete";

        public const int ApprovalSeconds = 60;

        public const int RewardWaitMinutes = 15;

        /// <summary>
        /// Per thread; being internal, other classes of the assembly can set it for the current
        /// thread.
        /// </summary>
        [ThreadStatic]
        internal static bool SlipHeld;

        private TillHeld _reopened;

        private List<ZalteRio.SaleLine> _reopenedSent;

        public const string HeldPartKind = "held_part";

        public const string ClockKind = "clock";

        private object _staffRoster;

        public const string FormulasFile = "weigh-formulas.json";

        public const string FormulasPendingFile = "weigh-formulas-pending.json";

        /// <summary>
        /// The shell's switch, read from the feat_bookings setting; off unless set.
        /// </summary>
        public bool BookingsSwitchOn => Bundle != null && SettingOn("feat_bookings", false);
    }
}
