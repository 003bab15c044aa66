/*
 * Holds the till engine's fields and its life cycle: start and stop, pairing, loading the cloud
 * bundle from the network or the protected cache, receipt-number series, the on-screen sale draft
 * and advance-VAT (DVT) bookkeeping. Start creates the home folder, builds the client, opens the
 * offline queue and lifts the sequence floor above it, then applies any cached bundle and starts
 * the feed timer. Pair and Unpair reset the session state under _lock, and every bundle passes
 * through ApplyBundle, which sets the shift, the till letter, numbering and language. Number
 * series take their floor from the highest number still waiting in the queue, so a restart or a
 * fresh bundle cannot issue a number twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ZalteRio;
using ZalteRio.Devices;

namespace SolsaTec.Shell
{
    public sealed partial class TillEngine : IDisposable
    {
        // === multi-channel =================================================

        internal ZalteRio.OrderInfo ForSale(ZalteRio.OrderInfo o, bool quote)
        {
            if (o == null)
            {
                return null;
            }

            // Works on a clone, so the caller's order keeps its own channel fields and status.
            var c = o.Clone();
            // A known channel lets the app collect only when it is an app channel that also
            // collects; an unknown channel collects nothing and charges no commission.
            var ch = ZalteRio.OrderChannels.Find(Channels(), c.Channel);
            if (ch != null)
            {
                c.AppCollects = ch.App && ch.AppCollects;
                c.Commission = ch.Commission;
            }
            else
            {
                c.AppCollects = false;
                c.Commission = 0m;
            }

            // An empty status counts as "new" for the open check. Only a non-quote open order that
            // is a delivery or already has a status becomes delivered at Now(); for example an
            // empty-status counter order stays empty, while an empty-status delivery order turns
            // delivered.
            if (!quote && ZalteRio.OrderStatus.IsOpen(c.Status.Length == 0 ? "new" : c.Status))
            {
                if (c.IsDelivery || c.Status.Length > 0)
                {
                    c.Status = "delivered";
                    c.DoneAt = ZalteRio.Stamps.Iso(Now());
                }
            }

            return c;
        }

        /// The shop's wall-clock time of a moment, in the shop's own zone.
        public DateTime ShopWall(DateTimeOffset at)
        {
            return Stamps.Local(ShopClock.In(at, ShopZone));
        }

        public event Action<TillEngine> Changed;

        private readonly object _aptLock = new object();
        private readonly object _aptPumpLock = new object();

        private readonly Dictionary<string, Dictionary<string, object>> _aptAccess = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private readonly List<AptCart> _aptCarts = new List<AptCart>();
        private readonly List<AptCallback> _aptCallbacks = new List<AptCallback>();
        private readonly List<AptWalkIn> _aptWalkIns = new List<AptWalkIn>();
        private readonly Dictionary<string, long> _aptVersions = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _aptStatuses = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _aptCatalogUser = "";

        /// <summary>
        /// The bridge is polled every 60000 ms, one minute, and each bridge request waits up to
        /// 4000 ms.
        /// </summary>
        public ZalteRio.Devices.IBridgeLinks BridgeLinks = new SocketBridgeLinks();
        public int BridgePollMs = 60000;
        public int BridgeTimeoutMs = 4000;

        private DateTime _lastScan = DateTime.MinValue;

        private readonly object _bridgeLock = new object();

        private readonly object _draftLock = new object();

        /// <summary>
        /// Keyed weakly by the sale object: an entry lives only while its sale does and never keeps
        /// the sale alive.
        /// </summary>
        private readonly ConditionalWeakTable<Sale, DvtNotes> _dvtNotes = new ConditionalWeakTable<Sale, DvtNotes>();

        public ICloudTransport Transport = new HttpCloudTransport();

        /// <summary>
        /// Replaced by OfflineProtection in the constructor or in Pair when the store is a
        /// ProfileIdentityStore; the queue, the cache and the draft are all read and written
        /// through it.
        /// </summary>
        public IQueueProtector Protector = new PlainProtector();

        /// <summary>
        /// Replaceable clock; the default corrects the local time by the server offset, which
        /// LoadBundleFromCache restores from the cache.
        /// </summary>
        public Func<DateTimeOffset> Now = () => ServerClock.Correct(ShopClock.LocalNow);

        public Action<string> Log = s => SolsaTec.Shell.Log.Write(s);

        /// <summary>
        /// Both timeouts are copied into the client in MakeClient, so a change only reaches a
        /// client built afterwards.
        /// </summary>
        public int ReadTimeoutMs = 4000;

        public int WriteTimeoutMs = 6000;

        public string LastError = "";

        public string CachedAt = "";

        public DateTime LastSync = DateTime.MinValue;

        public DateTime DownSince = DateTime.MinValue;

        public DateTime LastOk = DateTime.MinValue;

        /// <summary>
        /// Stays "A" until MakeClient or ApplyBundle derives the letter from the till's name and
        /// device.
        /// </summary>
        public string Letter = "A";

        /// <summary>
        /// ApplyNumbering replaces it and substitutes an empty CloudNumbering for null, so it is
        /// not null after any bundle.
        /// </summary>
        public CloudNumbering Numbering = new CloudNumbering();

        /// <summary>
        /// Guards Start, Pair, Unpair, bundle application and the loading of the DVT series.
        /// </summary>
        private readonly object _lock = new object();

        private readonly object _replayLock = new object();

        private readonly object _pollLock = new object();

        private readonly Dictionary<string, int> _badTries = new Dictionary<string, int>(StringComparer.Ordinal);

        private readonly Dictionary<string, DateTimeOffset> _lockedUntil = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        /// <summary>
        /// Volatile so a write on one thread, such as a timer thread, is seen by reads on another
        /// without a lock.
        /// </summary>
        private volatile bool _eventsDirty = true;

        private readonly HashSet<string> _guestPaying = new HashSet<string>(StringComparer.Ordinal);

        private string _jobTrackBase = "";

        private readonly List<TillHeld> _heldApi = new List<TillHeld>();

        private readonly Dictionary<string, TillApproval> _approvals = new Dictionary<string, TillApproval>();

        public string PriceLevel = "";

        public string ReaderLang = "";

        private readonly Dictionary<string, string[]> _staffLocal = new Dictionary<string, string[]>(StringComparer.Ordinal);

        private readonly object _formulaLock = new object();

        private readonly ConditionalWeakTable<Sale, Dictionary<string, object>> _stampOf
            = new ConditionalWeakTable<Sale, Dictionary<string, object>>();

        private readonly Dictionary<string, int> _stampUses = new Dictionary<string, int>();

        /// <summary>
        /// The constructor only stores its arguments and picks the protector; nothing is loaded
        /// until Start.
        /// </summary>
        public TillEngine(TillIdentity identity, IIdentityStore store, string home, SolsaTec.Hardware.IHardware hardware)
        {
            Identity = identity;
            Store = store;
            Home = home;
            Hardware = hardware;
            if (store is ProfileIdentityStore p)
            {
                Protector = OfflineProtection.For(p, QueueKeyId(identity.Current != null ? identity.Current.Device : ""));
            }
        }

        /// <summary>
        /// Returns the key id saved in the home folder when there is one; otherwise it takes the
        /// device id, or the store's till id, and saves that. For example a first run with device
        /// "D1" saves "D1", and a later pairing as "D2" still gets "D1", so the old queue and draft
        /// stay readable. With neither id, the result is empty and nothing is written.
        /// </summary>
        private string QueueKeyId(string device)
        {
            var path = System.IO.Path.Combine(Home ?? "", QueueKeyFile);
            try
            {
                if (System.IO.File.Exists(path))
                {
                    var id = System.IO.File.ReadAllText(path).Trim();
                    if (id.Length > 0)
                    {
                        // The key id written before: a restored queue and draft open under the same secret.
                        return id;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is only logged; the code then falls through to derive and save a
                // fresh id.
                Log("till: queue key: " + ex.Message);
            }

            var ps = Store as ProfileIdentityStore;
            var stable = !string.IsNullOrEmpty(device) ? device : (ps != null ? ps.TillId : "");
            if (stable.Length > 0)
            {
                try
                {
                    // The home folder may not exist yet on a first run, so it is created before
                    // the durable write.
                    System.IO.Directory.CreateDirectory(Home);
                    OfflineQueue.WriteDurable(path, stable);
                }
                catch (Exception ex)
                {
                    Log("till: queue key: " + ex.Message);
                }
            }
            return stable;
        }

        // === state =========================================================

        public CloudClient Api { get; private set; }

        public CloudBundle Bundle { get; private set; }

        public OfflineQueue Queue { get; private set; }

        public TillState State { get; private set; }

        /// <summary>
        /// True only while ApplyNumbering kept a local series; otherwise the server numbers the
        /// receipts.
        /// </summary>
        public bool UsesTillNumbers { get { return Numbers != null; } }

        public bool Paired { get { return Identity.Paired; } }

        public bool Online { get { return State == TillState.Online; } }

        /// <summary>
        /// Without a bundle a fresh default subscription is returned, so ReadOnly and Feature read
        /// its defaults and never see null.
        /// </summary>
        public CloudSubscription Subscription { get { return Bundle == null ? new CloudSubscription() : Bundle.Subscription; } }

        public bool ReadOnly { get { return Subscription.ReadOnly; } }

        /// True while offline or while commands still wait in the queue.
        public bool MustQueue { get { return !Online || Pending > 0; } }

        // === commands ======================================================

        public int Pending { get { return Queue == null ? 0 : Queue.Count; } }

        /// Queued commands whose receipt is still waiting to be stored.
        public int ReceiptsWaiting { get { return Queue == null ? 0 : Queue.ReceiptsWaiting; } }

        // === session =======================================================

        public bool LoggedIn { get { return User != null; } }

        public string Device { get { return Identity.Current == null ? "" : Identity.Current.Device; } }

        /// The shift row id, empty when no shift is open.
        public string ShiftId { get { return Shift == null ? "" : Shift.Id; } }

        public string CashierId { get { return User == null ? "" : User.Id; } }

        public string CashierName { get { return User == null ? "" : User.Name; } }

        // === settings as the tills read them ==============================

        public string Setting(string key, string def)
        {
            string v;
            // A key that is present but empty counts as missing: with "language" set to "" the
            // caller's default is returned.
            return Bundle != null && Bundle.Settings.TryGetValue(key, out v) && !string.IsNullOrEmpty(v) ? v : def;
        }

        /// The retail receipt policy, read from the same settings.
        public bool PrintsByDefault { get { return ReceiptCopy.Default(k => Setting(k, "")) == "print"; } }

        public bool SettingOn(string key, bool def)
        {
            var v = Setting(key, "").ToLowerInvariant();
            if (v.Length == 0)
            {
                return def;
            }
            // Compared in lower case, so "TRUE" and "On" count as on; any other non-empty value,
            // such as "off" or "2", is false rather than the default.
            return v == "1" || v == "true" || v == "yes" || v == "on";
        }

        public decimal SettingDec(string key)
        {
            decimal v;
            // A missing key reads as "0". NumberStyles.Any in the invariant culture accepts group
            // separators, so "1,250.5" gives 1250.5; text that does not parse gives 0.
            return decimal.TryParse(Setting(key, "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0m;
        }

        /// On when the setting is on, the subscription includes it, and the workspace does not hide it.
        public bool Feature(string key)
        {
            // All three must hold: the setting is on, the plan key mapped from the setting is in
            // the subscription, and the workspace kind and hidden list do not hide the key.
            return SettingOn(key, false) && Subscription.Has(CloudPlans.KeyOfSwitch(key))
                && !Workspace.TillHides(Setting("ws_kind", ""), Setting("ws_hidden", ""), key);
        }

        public bool ShiftsOn { get { return Feature("feat_shifts"); } }

        /// <summary>
        /// With no bundle or no language setting the check reads "ar".
        /// </summary>
        public bool Arabic { get { return ShellText.IsArabic(ShellText.Normalize(Setting("language", "ar"))); } }

        // === life cycle ====================================================

        public void Start()
        {
            // Start runs once: a second call finds _started set and returns, and Stop does not
            // clear it.
            lock (_lock)
            {
                if (_started)
                {
                    return;
                }
                _started = true;
                System.IO.Directory.CreateDirectory(Home);
                // The client comes first, so a cached session restored further down has a client
                // to receive it.
                MakeClient();
                Queue = new OfflineQueue(Home, Protector, Log);
                Queue.Load();
                // After the queue loads, the store's sequence is lifted above the highest queued
                // sequence, so new commands never reuse a queued number.
                RaiseSeqToQueue();
                if (Queue.Count > 0)
                {
                    Log("till: " + Queue.Count + " command(s) waiting from an earlier run");
                }
                if (Paired)
                {
                    // The cached bundle is applied only on a paired till, where a client exists.
                    LoadBundleFromCache();
                }
                // The feed timer first fires after FeedMs and then every FeedMs, calling Poll on a
                // timer thread.
                _feed = new System.Threading.Timer(delegate(object s) { Poll(); }, null, FeedMs, FeedMs);
                if (Paired && BridgeOn)
                {
                    StartBridge();
                }
            }
            // Checked outside the lock: commands left from an earlier run put the till in the
            // offline state at once.
            if (Pending > 0)
            {
                MarkDown(TillState.Offline, "queued commands from an earlier run");
            }
        }

        /// <summary>
        /// Failures are logged and not thrown, so a store error does not stop Start or Pair.
        /// </summary>
        private void RaiseSeqToQueue()
        {
            try
            {
                var top = Queue != null ? Queue.HighestSeq : 0;
                if (top > 0)
                {
                    Store.RaiseSeq(top);
                }
            }
            catch (Exception ex)
            {
                Log("till: seq floor: " + ex.Message);
            }
        }

        // The client is built from the identity; there is none until the till is paired.
        private void MakeClient()
        {
            // With no paired identity the client is null, and RequirePaired then throws for every
            // cloud call.
            var id = Identity.Current;
            if (id == null || !id.Paired)
            {
                Api = null;
                return;
            }
            // Each request draws its sequence from the store, the same counter RaiseSeqToQueue
            // lifts.
            Api = new CloudClient(Transport, id, new SequenceSource(Store.NextSeq));
            Api.CarriesApprovals = true;
            Api.ReadTimeoutMs = ReadTimeoutMs;
            Api.WriteTimeoutMs = WriteTimeoutMs;
            Letter = OfflineNumbers.Letter(id.Name, id.Device);
        }

        /// <summary>
        /// Each timer field is cleared before it is disposed, so a second Stop finds null and
        /// disposes nothing twice.
        /// </summary>
        public void Stop()
        {
            var p = _probe;
            _probe = null;
            if (p != null)
            {
                p.Dispose();
            }
            var cache = _cacheTimer;
            _cacheTimer = null;
            if (cache != null)
            {
                cache.Dispose();
            }
            var f = _feed;
            _feed = null;
            if (f != null)
            {
                f.Dispose();
            }
            StopBridge();
            // The cache is written only for a paired till that holds a bundle.
            if (Paired && Bundle != null)
            {
                SaveCacheNow();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        // === pairing =======================================================

        public CloudIdentity Pair(string apiBase, string code, string name)
        {
            // The identity pairs before the lock is taken; if Pair throws, the engine state stays
            // as it was.
            var id = Identity.Pair(apiBase, code, name);
            lock (_lock)
            {
                var ps = Store as ProfileIdentityStore;
                // Only a plain protector is replaced. QueueKeyId keeps any key id saved earlier,
                // so a queue from a former pairing opens under the same secret.
                if (ps != null && Protector is PlainProtector)
                {
                    Protector = OfflineProtection.For(ps, QueueKeyId(id.Device));
                }
                MakeClient();
                var p = _probe;
                _probe = null;
                if (p != null)
                {
                    p.Dispose();
                }
                State = TillState.Online;
                LastError = "";
                // The queue is reopened with the current protector, and the sequence floor is
                // lifted again above it.
                Queue = new OfflineQueue(Home, Protector, Log);
                Queue.Load();
                RaiseSeqToQueue();
                // The bundle, shift and signed-in user are cleared, so the next EnsureBundle loads
                // them from the cloud for the new pairing.
                Bundle = null;
                Shift = null;
                User = null;
                FromCache = false;
                CachedAt = "";
            }
            return id;
        }

        public void Unpair()
        {
            // The identity is dropped before the lock; the queue file stays on disk for the next
            // pairing.
            Identity.Unpair();
            lock (_lock)
            {
                if (Pending > 0)
                {
                    Log("till: unpaired with " + Pending + " queued command(s) still in queue.tsv (kept for the next pairing)");
                }
                var p = _probe;
                _probe = null;
                if (p != null)
                {
                    p.Dispose();
                }
                try
                {
                    // Only the cached bundle is deleted; a failure to delete is logged and the
                    // in-memory state is still cleared.
                    var path = System.IO.Path.Combine(Home, "bundle.bin");
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    Log("till: " + ex.Message);
                }
                Api = null;
                Bundle = null;
                Shift = null;
                User = null;
                FromCache = false;
                CachedAt = "";
                _staffRoster = null;
                _staffLocal.Clear();
            }
            // Raised after the lock is released.
            Raise();
        }

        private void RequirePaired()
        {
            if (Api == null)
            {
                throw new InvalidOperationException("not_paired");
            }
        }

        // === bundle ========================================================

        public CloudBundle LoadBundle()
        {
            RequirePaired();
            // The network call runs without the lock; only applying the result is locked, and the
            // cache save and Raise follow after the lock is released.
            var doc = Call<object>(() => Api.Get("/v1/till/bundle"));
            var b = CloudBundle.Parse(doc);
            lock (_lock)
            {
                ApplyBundle(b);
                FromCache = false;
                // Held sales in the answer replace the held list along with the bundle.
                ApplyHeld(JsonText.Arr(doc, HeldKind));
            }
            SaveCacheNow();
            Raise();
            return b;
        }

        public void RefreshBundle()
        {
            LoadBundle();
        }

        /// The bundle from the cloud when it can be had; a network or server failure falls back to the cache.
        public CloudBundle EnsureBundle()
        {
            RequirePaired();
            // A live bundle is returned as is. A cached bundle while offline is returned without a
            // network call.
            if (Bundle != null && !FromCache)
            {
                return Bundle;
            }
            if (Online || Bundle == null)
            {
                try
                {
                    return LoadBundle();
                }
                catch (CloudException ex)
                {
                    // Errors that are neither network nor server errors are rethrown at once,
                    // since the cache cannot answer them.
                    if (!ex.Network && !ex.ServerSide)
                    {
                        throw;
                    }
                    // A network or server failure keeps the bundle already in memory, or falls
                    // back to the cache; for example the first start offline with no bundle.bin
                    // rethrows the failure.
                    if (Bundle == null && !LoadBundleFromCache())
                    {
                        throw;
                    }
                }
            }
            return Bundle;
        }

        public bool LoadBundleFromCache()
        {
            // A null result means no cache is present or it could not be read; the bundle in
            // memory is left as it was.
            var text = OfflineCache.Load(Home, Protector, Log);
            if (text == null)
            {
                return false;
            }
            try
            {
                var doc = JsonText.Parse(text);
                var b = CloudBundle.Parse(doc);
                lock (_lock)
                {
                    ApplyBundle(b);
                    FromCache = true;
                    CachedAt = JsonText.Str(doc, "cached_at");
                    // Restores the server clock offset saved with the cache, which Now uses, so
                    // offline times stay corrected.
                    ServerClock.Restore(JsonText.Long(doc, "clock_offset_s"));
                    var session = JsonText.Str(doc, "session");
                    if (Api != null && session.Length > 0)
                    {
                        // The cached session is given to the client only when both exist.
                        Api.Session = session;
                    }
                    ApplyHeld(JsonText.Arr(doc, HeldKind));
                    StaffFromCache(doc);
                    var userId = JsonText.Str(doc, "till_user");
                    // The signed-in user is taken from the cached bundle's accounts when found.
                    User = userId.Length > 0 ? FindUser(userId) : null;
                    if (userId.Length > 0 && User == null)
                    {
                        // A user missing from the bundle is rebuilt from the cached name, role and
                        // permissions; any role other than "admin" becomes "cashier".
                        User = new User
                        {
                            Id = userId,
                            Name = JsonText.Str(doc, "till_user_name"),
                            Role = JsonText.Str(doc, "till_user_role") == "admin" ? "admin" : "cashier",
                            Perms = JsonText.Str(doc, "till_user_perms"),
                        };
                    }
                }
                Log("till: bundle from the cache of " + CachedAt + " (" + b.Products.Count + " products, " + b.Customers.Count + " customers, "
                    + b.Users.Count + " accounts" + (User != null ? ", " + User.Name + " signed in" : "") + ")");
                return true;
            }
            catch (Exception ex)
            {
                Log("till cache: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Called under _lock by both the network and the cache loaders.
        /// </summary>
        private void ApplyBundle(CloudBundle b)
        {
            Bundle = b;
            // ChangeId only ever rises, while FeedCursor takes any positive change id of the
            // bundle, even a lower one.
            if (b.ChangeId > ChangeId)
            {
                ChangeId = b.ChangeId;
            }
            if (b.ChangeId > 0)
            {
                FeedCursor = b.ChangeId;
            }
            // A closed shift in the bundle counts as no open shift.
            Shift = b.Shift != null && !b.Shift.IsClosed ? b.Shift : null;
            var id = Identity.Current;
            // The bundle's device name wins over the identity's name when the bundle has one.
            Letter = OfflineNumbers.Letter(b.DeviceName.Length > 0 ? b.DeviceName : (id != null ? id.Name : ""), id != null ? id.Device : "");
            ApplyNumbering(b.Numbering);
            if (User != null)
            {
                // The signed-in user is refreshed from the new accounts; a user absent from them
                // is kept as before.
                var fresh = FindUser(User.Id);
                if (fresh != null)
                {
                    User = fresh;
                }
            }
            L.IsArabic = Arabic;
            ShellText.Locale = ShellText.FromSetting(Setting("language", "ar"));
        }

        // === receipt numbers ===============================================

        private void ApplyNumbering(CloudNumbering n)
        {
            // A bundle without a till series drops the local series, and the server numbers
            // receipts.
            Numbering = n ?? new CloudNumbering();
            if (!Numbering.TillSeries)
            {
                Numbers = null;
                return;
            }
            try
            {
                // The floor is the larger of the cloud's last number and the highest local number
                // queued in this series; for example cloud 120 and queued 123 give 123.
                var floor = Math.Max(Numbering.Last, Queue != null ? Queue.HighestLocalSeq(Numbering.Series) : 0);
                // A new series name or digit count loads a new series; otherwise the current one
                // is only raised to the floor.
                if (Numbers == null || Numbers.Series != Numbering.Series || Numbers.Digits != Numbering.Digits)
                {
                    Numbers = TillSeries.Load(Home, Numbering.Series, Numbering.Digits, floor, Log);
                    Log("till numbers: series " + Numbering.Series + ", last " + Numbers.Last + (Numbers.Repaired ? " (repaired)" : ""));
                }
                else
                {
                    Numbers.Raise(floor);
                }
            }
            catch (Exception ex)
            {
                // Any failure drops the local series until a later bundle brings it back.
                Log("till numbers: " + ex.Message + " - the server numbers this till until the next bundle");
                Numbers = null;
            }
        }

        private void TakeNumber(Sale s)
        {
            if (Numbers == null)
            {
                return;
            }
            long no;
            // Next gives the formatted number and its numeric value; the provisional reference is
            // cleared because the sale now has a real number.
            s.Number = Numbers.Next(out no);
            s.ReceiptNo = (int)no;
            s.Provisional = "";
        }

        private void GiveNumberBack(Sale s)
        {
            if (Numbers == null || s == null || s.Number.Length == 0)
            {
                return;
            }
            try
            {
                // The number is cleared from the sale only when the series takes it back;
                // otherwise the sale keeps it.
                if (Numbers.GiveBack(s.ReceiptNo))
                {
                    Log("till numbers: " + s.Number + " was not used (the sale was refused) - the next receipt takes it");
                    s.Number = "";
                    s.ReceiptNo = 0;
                }
            }
            catch (Exception ex)
            {
                Log("till numbers: " + ex.Message);
            }
        }

        /// The number was already stored: raise the series to what the cloud holds and take a new one.
        private bool RetakeNumber(Sale s)
        {
            if (Numbers == null)
            {
                return false;
            }
            try
            {
                // The current bundle is fetched only for its numbering; the series is raised only
                // when the cloud keeps the same series.
                var n = CloudNumbering.Parse(JsonText.Get(Call<object>(() => Api.Get("/v1/till/bundle")), "numbering"));
                if (n.TillSeries && n.Series == Numbers.Series)
                {
                    Numbers.Raise(n.Last);
                }
            }
            catch (Exception ex)
            {
                // A failed fetch is logged and the next local number is still taken.
                Log("till numbers: " + ex.Message);
            }
            long was = s.ReceiptNo;
            TakeNumber(s);
            Log("till numbers: " + Numbers.Series + "-" + was + " was already stored - the receipt takes " + s.Number);
            // True only when the new number is above the stored one; for example a sale holding 57
            // with the cloud at 60 raises to 60, takes 61, and returns true.
            return s.ReceiptNo > was;
        }

        private static string LocalRef(Sale s)
        {
            if (s == null)
            {
                return "";
            }
            // The provisional reference wins over the number; a null number gives an empty string.
            return s.Provisional.Length > 0 ? s.Provisional : (s.Number ?? "");
        }

        private static string PathRef(Sale s)
        {
            // The number, escaped, wins. The provisional reference is used only when there is no
            // receipt number, else the receipt number in invariant digits; for example no number,
            // receipt 0 and provisional "P-3" give the escaped "P-3".
            if (s.Number.Length > 0)
            {
                return Uri.EscapeDataString(s.Number);
            }
            if (s.ReceiptNo <= 0 && !string.IsNullOrEmpty(s.Provisional))
            {
                return Uri.EscapeDataString(s.Provisional);
            }
            return s.ReceiptNo.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only checks that the file exists, not that it can be read or decrypted.
        /// </summary>
        public bool HasCache { get { return System.IO.File.Exists(System.IO.Path.Combine(Home, "bundle.bin")); } }

        // === draft =========================================================

        /// A draft of the sale on screen, kept for twelve hours under the same protection the queue uses.
        public void DraftSet(string json)
        {
            // The draft file holds a timestamp line followed by the JSON, protected by the same
            // protector as the queue.
            var path = System.IO.Path.Combine(Home ?? "", DraftFile);
            lock (_draftLock)
            {
                try
                {
                    // Clearing writes an empty file rather than deleting it; DraftGet reads an
                    // empty file as no draft.
                    if (string.IsNullOrEmpty(json))
                    {
                        if (System.IO.File.Exists(path))
                        {
                            OfflineQueue.WriteDurable(path, new byte[0]);
                        }
                        return;
                    }
                    if (json.Length > DraftMaxChars)
                    {
                        // An over-long draft throws to the caller; every other failure is only
                        // logged.
                        throw new ArgumentException("the draft is too big");
                    }

                    System.IO.Directory.CreateDirectory(Home);
                    var doc = Now().ToString("o") + "\n" + json;
                    var body = Protector.Protect(new System.Text.UTF8Encoding(false).GetBytes(doc));
                    OfflineQueue.WriteDurable(path, body);
                    // The file is made private after each write.
                    OfflineProtection.MakePrivate(path);
                }
                catch (ArgumentException) { throw; }
                catch (Exception ex)
                {
                    Log("till: draft: " + ex.Message);
                }
            }
        }

        public string DraftGet()
        {
            var path = System.IO.Path.Combine(Home ?? "", DraftFile);
            lock (_draftLock)
            {
                try
                {
                    if (!System.IO.File.Exists(path))
                    {
                        return "";
                    }
                    var raw = System.IO.File.ReadAllBytes(path);
                    if (raw.Length == 0)
                    {
                        return "";
                    }
                    var doc = System.Text.Encoding.UTF8.GetString(Protector.Unprotect(raw));
                    // The split is at the first newline only, so the JSON after it may itself hold
                    // newlines.
                    int cut = doc.IndexOf('\n');
                    if (cut < 0)
                    {
                        return "";
                    }
                    // A timestamp that does not parse reads as MinValue, which is always older
                    // than the limit, so the draft is dropped.
                    var at = DateTimeOffset.TryParse(doc.Substring(0, cut), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ts) ? ts : DateTimeOffset.MinValue;
                    if (Now() - at > TimeSpan.FromHours(DraftHours))
                    {
                        return "";
                    }
                    return doc.Substring(cut + 1);
                }
                catch (Exception ex)
                {
                    // An unreadable or undecryptable draft reads as empty and is logged.
                    Log("till: draft unreadable: " + ex.Message);
                    return "";
                }
            }
        }

        // === DVT book ======================================================

        private string DvtDir { get { return System.IO.Path.Combine(Home, "dvt"); } }

        /// The advance-VAT policy, read from the settings for the shop's country pack; it applies when
        /// instalments or jobs are on.
        public DvtPolicy DvtPolicyNow
        {
            get
            {
                var country = Bundle != null && Bundle.Subscription != null ? Bundle.Subscription.Country : "";
                // Without a country on the subscription, the home pack is used.
                return DvtPolicy.Read(k => Setting(k, ""), country.Length > 0 ? CountryPacks.Of(country) : CountryPacks.Home, InstalmentsOn || JobsOn, false);
            }
        }

        /// This till's series "AV-{till}", or null when the till does not number its own receipts.
        ///
        /// The copy on this till never dips below any number still waiting in the queue, and once per running
        /// till the cloud is asked for the last number it holds, so nothing is issued twice.
        private TillSeries DvtSeries()
        {
            // Null when numbering is not per till or the till has no number.
            if (Numbering == null || !Numbering.TillSeries || Numbering.TillNo <= 0)
            {
                return null;
            }

            var s = DvtNumbers.Series("AV", Numbering.TillNo);

            lock (_lock)
            {
                // The series loads once per series name under _lock, with six digits, its floor
                // the highest deposit_doc number in this series still in the queue.
                if (_dvtNumbers == null || _dvtNumbers.Series != s)
                {
                    System.IO.Directory.CreateDirectory(DvtDir);
                    long fromQueue = 0;
                    if (Queue != null)
                    {
                        foreach (var c in Queue.Pending)
                        {
                            string series;
                            long n;
                            if (DvtNumbers.TryParse(JsonText.Str(SafeParse(c.Body), "deposit_doc"), out series, out n) && series == s && n > fromQueue)
                            {
                                fromQueue = n;
                            }
                        }
                    }
                    _dvtNumbers = TillSeries.Load(DvtDir, s, 6, fromQueue, Log);
                }
            }

            // The cloud is asked once per engine, and only online with nothing queued. The flag is
            // set before the call, so a failure is logged and not retried.
            if (!_dvtLastAsked && Online && !MustQueue)
            {
                _dvtLastAsked = true;
                try
                {
                    // The network is asked without the engine lock held.
                    var d = Call(() => Api.Get("/v1/instalments/dvt/series/" + Uri.EscapeDataString(s) + "/last"));
                    _dvtNumbers.Raise(JsonText.Long(d, "last"));
                }
                catch (Exception ex)
                {
                    Log("till dvt: series high-water: " + ex.Message);
                }
            }

            return _dvtNumbers;
        }

        private static object SafeParse(string body)
        {
            // Returns null for an empty body or malformed JSON; other exceptions propagate.
            try { return string.IsNullOrEmpty(body) ? null : JsonText.Parse(body); }
            catch (FormatException) { return null; }
        }

        /// Applies the advance-VAT markup to a plan that carries a fee.
        private void DvtMarkupOn(InsPlan p)
        {
            // A plan without a fee is left unchanged.
            if (p != null && p.Fee > 0)
            {
                DvtMarkup.Apply(p, DvtPolicyNow);
            }
        }

        /// What an instalment answer settled and the plan it carried, kept by the sale for its receipt.
        private sealed class DvtNotes
        {
            public List<DvtUse> Uses;
            public InsPlan Plan;
        }

        /// Keeps the advances an instalment answer settled, with the plan, by the sale, and attaches the
        /// receipt record to the sale itself.
        private void RememberDvt(Sale s, object insAnswer, InsPlan plan)
        {
            if (s == null)
            {
                return;
            }
            // Advances that DvtUse cannot read are skipped.
            var uses = new List<DvtUse>();
            foreach (var a in JsonText.Arr(insAnswer, "advances") ?? new List<object>())
            {
                var u = DvtUse.FromJson(a);
                if (u != null)
                {
                    uses.Add(u);
                }
            }
            // Nothing is stored when no advance was settled and the plan carries no fee tax or no
            // fee.
            if (uses.Count == 0 && (plan == null || plan.FeeTax.Length == 0 || plan.Fee <= 0))
            {
                return;
            }
            // Replaces any notes kept earlier for the same sale.
            _dvtNotes.AddOrUpdate(s, new DvtNotes { Uses = uses, Plan = plan });

            // The record also goes onto the sale, so DvtNotesOf can rebuild the rows after the
            // in-memory notes are gone.
            DvtReceipt.Attach(s, DvtReceipt.Of(uses, plan));
        }

        /// The advance-VAT rows for a sale's receipt, in the given locale; null when there are none.
        public List<string[]> DvtNotesOf(Sale s, string locale)
        {
            // Only sales of kind "SALE" carry these rows.
            if (s == null || s.Kind != "SALE")
            {
                return null;
            }

            // The receipt's own language when given, else the till's.
            var loc = L.Canonical(string.IsNullOrEmpty(locale) ? (Arabic ? "ar" : "en") : locale);
            // A missing text falls back to the shell's language, then to the key itself.
            Func<string, string> text = k => L.GetIn(k, loc) ?? L.Get(k, false) ?? k;
            List<string[]> rows;
            DvtNotes kept;
            if (_dvtNotes.TryGetValue(s, out kept))
            {
                // Notes kept in memory are preferred over the record attached to the sale.
                rows = DvtText.ReceiptRows(kept.Uses, kept.Plan, Money.ToMinor(s.Vat), text);
            }
            else
            {
                // No notes in memory: the record attached to the sale.
                var rec = DvtReceipt.On(s);
                if (rec == null)
                {
                    return null;
                }
                rows = rec.Rows(Money.ToMinor(s.Vat), text);
            }

            // No rows gives null rather than an empty list.
            return rows.Count == 0 ? null : rows;
        }

        /// The advance deposit of a job with the VAT it carries, numbered from this till's series when it has
        /// one; null when there is no deposit or no VAT to take.
        private InsDeposit DvtJobDeposit(Job j, long deposit, string tender, long plannedTotal, long plannedVat, DateTimeOffset now)
        {
            // Null when there is no deposit, when the policy charges no advance VAT, or when the
            // VAT taken from the deposit is zero or less.
            var p = DvtPolicyNow;
            if (deposit <= 0 || !p.Charges)
            {
                return null;
            }
            var taken = DvtMath.TakeVat(deposit, p.VatPctH, plannedTotal, plannedVat);
            if (taken <= 0)
            {
                return null;
            }
            var d = new InsDeposit
            {
                Id = j.Id + "-dep", Kind = "take", Customer = j.Customer, Name = j.Name, Phone = j.Phone, Held = j.Shown,
                Amount = deposit, Tender = tender, At = Stamps.Iso(now), By = CashierName,
                VatMode = "adv", VatPctH = p.VatPctH, Vat = taken, VatSet = true,
            };
            // The deposit is its own root: its Dep equals its Id, the job id plus "-dep".
            d.Dep = d.Id;
            // A document number is drawn only when the till has its own series; otherwise Doc is
            // left unset.
            var jSeries = DvtSeries();
            if (jSeries != null)
            {
                long no;
                d.Doc = jSeries.Next(out no);
            }
            return d;
        }

        /// The advance tax document of a deposit, from the shop as the settings name it, in the given language
        /// or the shell's.
        public InsSlip DvtDocOf(InsDeposit d, bool provisional, string lang)
        {
            if (d == null)
            {
                return null;
            }
            // Without a language, the shell locale is used, then "en".
            var loc = L.Canonical(string.IsNullOrEmpty(lang) ? (ShellText.Locale ?? "en") : lang);
            var shop = new DvtShop
            {
                Name = Setting("shop_name", Bundle != null ? Bundle.Subscription.ShopName : ""),
                Address = Setting("shop_address", ""),
                TaxNo = Setting("vat_number", "").Trim(),
            };
            var cc = Bundle != null && Bundle.Subscription != null ? Bundle.Subscription.Country : "";
            // The tax-id label is chosen in Arabic or not from the language of the document's
            // locale.
            shop.TaxLabel = (cc.Length > 0 ? CountryPacks.Of(cc) : CountryPacks.Home).TaxIdLabel(L.LanguageOf(loc) == "ar");
            // The state comes from the deposit alone; dates print as yyyy-MM-dd in invariant
            // digits.
            return DvtText.Document(d, Deposits.States(new[] { d })[0], shop,
                k => L.GetIn(k, loc) ?? L.Get(k, false) ?? k, x => x.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), provisional);
        }

        /// Prints a job's advance document when receipts print by default.
        private void PrintDvtDoc(InsSlip doc)
        {
            // Nothing prints without a document or hardware, or when receipts do not print by
            // default.
            if (doc == null || Hardware == null || !PrintsByDefault)
            {
                return;
            }
            // A print failure is logged and not thrown, so the job flow that called it goes on.
            try { Hardware.Print(InsSlipJob(doc, null)); }
            catch (Exception ex) { Log("till print (advance tax invoice): " + ex.Message); }
        }
    }
}
