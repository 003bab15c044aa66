/*
 * Keeps the till's link to the cloud and its offline copy of the bundle. Each cloud call goes
 * through Call: an answer marks the till online, and a network failure goes through MarkDown,
 * which marks it offline and starts a timer that runs Probe until a health check passes and the
 * offline queue has replayed. Poll applies the change feed to the shared bundle, and SaveCacheNow
 * snapshots the bundle, signed-in user, held orders and staff to disk. Shared state is changed
 * under _lock, while _replayLock, _pollLock and _aptPumpLock are only tried, so an overlapping
 * timer tick or pump is skipped rather than queued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using ZalteRio;

namespace SolsaTec.Shell
{
    public sealed partial class TillEngine : IDisposable
    {
        // === reaching the cloud ============================================

        /// Every cloud call goes through here: an answer means the cloud is up; a network failure marks
        /// the till offline, starts the probe, and still reaches the caller.
        private T Call<T>(Func<T> call)
        {
            try
            {
                // LastOk and State are updated only after the call returns, so an exception from
                // the call leaves them as they were.
                T r = call();
                LastOk = DateTime.Now;
                State = TillState.Online;
                return r;
            }
            catch (CloudException ex) when (ex.Network)
            {
                // Only network failures take the till down; other CloudExceptions and any other
                // exception pass through with the state unchanged.
                MarkDown(TillState.Offline, ex.Message);
                throw;
            }
        }

        private void MarkDown(TillState state, string reason)
        {
            lock (_lock)
            {
                State = state;
                // DateTime.MinValue means "up", so DownSince keeps the time of the first failure
                // across repeated failures until Probe resets it.
                if (DownSince == DateTime.MinValue)
                {
                    DownSince = DateTime.Now;
                }
                LastError = reason ?? "";
                // At most one probe timer exists; it is not started when there is no Api to probe,
                // and it ticks every ProbeMs until Probe disposes it.
                if (_probe == null && Api != null)
                {
                    _probe = new Timer(delegate(object s) { Probe(); }, null, ProbeMs, ProbeMs);
                }
            }
            // Logging and raising happen outside _lock, so a Changed handler that reads till state
            // under the same lock cannot deadlock here.
            Log("till: offline - " + reason);
            Raise();
        }

        /// While down: once the cloud answers its health check, the queue goes out in order; the till is
        /// online again when the queue is empty.
        private void Probe()
        {
            // Timer ticks can overlap when a replay runs longer than ProbeMs; a tick that finds a
            // replay running returns at once and leaves the next tick to try.
            if (!Monitor.TryEnter(_replayLock))
            {
                return;
            }
            try
            {
                var api = Api;
                if (api == null || !api.Health())
                {
                    // A failed health check just waits for the next tick; the finally block still
                    // releases _replayLock.
                    return;
                }
                // The callback logs each item as it is sent, adding the cloud's number only when
                // the answer carries a positive "no".
                var r = OfflineReplay.Run(Queue, api, Now(), (c, answer) =>
                    Log("till: sent " + c.Kind + " " + c.Provisional + (JsonText.Long(answer, "no") > 0 ? " as " + JsonText.Long(answer, "no") : "")));
                foreach (var c in r.SetAside)
                {
                    Log("till: " + c.Kind + " " + c.Provisional + " set aside after " + OfflineReplay.MaxServerErrors + " server errors");
                }
                if (r.Failed != null)
                {
                    Log("till: " + r.Failed.Kind + " " + r.Failed.Provisional + " refused: " + r.Error.Message);
                }
                lock (_lock)
                {
                    LastSync = DateTime.Now;
                    LastError = r.Error != null ? r.Error.Message : "";
                    // Any other stop reason leaves the till offline with the timer still running,
                    // so the next tick replays from where the queue now stands.
                    if (r.Stop == ReplayStop.None)
                    {
                        State = TillState.Online;
                        DownSince = DateTime.MinValue;
                        var p = _probe;
                        _probe = null;
                        if (p != null)
                        {
                            // Disposing the timer from inside its own callback ends further ticks;
                            // _probe is cleared first so a later MarkDown creates a fresh timer.
                            p.Dispose();
                        }
                    }
                }
                if (r.Stop == ReplayStop.None) Log("till: online");
                // Listeners are raised after every replay pass, even one that stopped early, so
                // LastSync and LastError are shown either way.
                Raise();
            }
            catch (Exception ex)
            {
                Log("till probe: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_replayLock);
            }
        }

        private void Raise()
        {
            // The handler is copied first so an unsubscribe between the null check and the call
            // cannot leave a null delegate; a throwing handler is logged, not passed on.
            var h = Changed;
            if (h == null)
            {
                return;
            }
            try
            {
                h(this);
            }
            catch (Exception ex)
            {
                Log("till: " + ex.Message);
            }
        }

        // === change feed ===================================================

        /// The feed timer: the changes since FeedCursor, applied to the bundle. A change this till cannot
        /// apply by itself reloads the whole bundle.
        public void Poll()
        {
            // A poll that finds another still running returns at once rather than stacking up
            // behind it.
            if (!Monitor.TryEnter(_pollLock))
            {
                return;
            }
            try
            {
                // Offline, the feed is not read at all; Probe brings the till back online first.
                if (Api == null || Bundle == null || !Online)
                {
                    return;
                }
                var head = Call(() => Api.ChangesHead(FeedCursor));
                // ChangesHead is a cheap check: a head at or below the cursor means nothing new. A
                // negative head skips this return, so the full change list is fetched anyway.
                if (head >= 0 && head <= FeedCursor)
                {
                    return;
                }
                var changes = Call(() => Api.Changes(FeedCursor));
                var whole = false;
                lock (_lock)
                {
                    foreach (var c in changes.Items)
                    {
                        // Every change is still applied even after one fails; whole only records
                        // that at least one needs a full reload.
                        whole |= !ApplyChange(c);
                    }
                    // Put-in-place products are appended at the end of the list, so the list is
                    // sorted by Order again after all changes.
                    Bundle.Products.Sort(delegate(Product x, Product y) { return x.Order.CompareTo(y.Order); });
                    // Math.Max keeps both the cursor and ChangeId from moving backwards if the
                    // feed reports an older head.
                    FeedCursor = Math.Max(FeedCursor, changes.Head);
                    ChangeId = Math.Max(ChangeId, changes.Head);
                }
                if (whole)
                {
                    // The reload takes the place of the cache write and raise below.
                    LoadBundle();
                    return;
                }
                SaveCacheNow();
                Raise();
            }
            catch (Exception ex)
            {
                // Network failures were already turned into offline state by Call; here they and
                // any other error are only logged.
                Log("till feed: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_pollLock);
            }
        }

        /// A change carries its kind and the record as it now stands: {"kind":"product","item":{…}}. Products
        /// and customers are put in place; sales, shifts and appointments are not kept in the bundle;
        /// anything else asks for the whole bundle.
        private bool ApplyChange(Dictionary<string, object> c)
        {
            var kind = JsonText.Str(c, "kind");
            var item = JsonText.Get(c, "item");
            // A product with an empty id falls through to the final return, which gives false and
            // so a whole reload.
            if (kind == "product" && JsonText.Str(item, "id").Length > 0)
            {
                var p = CloudMap.ProductFromJson(item);
                Bundle.Products.RemoveAll(x => x.Id == p.Id);
                // The old entry and its version are removed first, so a change marked deleted
                // leaves the product gone and an update is re-added with its new version.
                Bundle.Versions.Remove(p.Id);
                if (!JsonText.Bool(item, "deleted"))
                {
                    Bundle.Products.Add(p);
                    Bundle.Versions[p.Id] = CloudMap.ProductVersion(item);
                }
                return true;
            }
            if (kind == "customer" && JsonText.Str(item, "id").Length > 0)
            {
                var cu = CloudMap.CustomerFromJson(item);
                Bundle.Customers.RemoveAll(x => x.Id == cu.Id);
                // A customer change always replaces the record; unlike products, a deleted flag is
                // not looked at.
                Bundle.Customers.Add(cu);
                return true;
            }
            // True here means nothing to do for kinds the bundle does not keep; false for any
            // unknown kind asks Poll for a whole reload.
            return kind == "sale" || kind == "shift" || kind == "appointment";
        }

        // === offline cache =================================================

        /// Writes bundle.bin with everything LoadBundleFromCache reads back.
        public void SaveCacheNow()
        {
            try
            {
                // The whole snapshot is taken under _lock so products, user and held orders are
                // written as one consistent state.
                lock (_lock)
                {
                    var b = Bundle;
                    // Without a bundle or a pairing nothing is written, and the file already on
                    // disk is left as it was.
                    if (b == null || !Paired)
                    {
                        return;
                    }
                    var o = OfflineCache.ToJson(ChangeId, b.Products, b.Versions, b.Customers, b.Users, b.Categories, b.NoPrintCategories,
                        b.Settings, b.Subscription, Shift, b.DeviceId, b.Branch, b.Role, b.DeviceName, Api != null ? Api.Session : "", Now(), Numbering);
                    OfflineCache.WithPromotions(OfflineCache.WithLots(o, b.Lots), b.Promotions);
                    var hw = JsonText.Obj();
                    foreach (var kv in b.Hw)
                    {
                        hw.Set(kv.Key, kv.Value);
                    }
                    var held = new List<object>();
                    foreach (var h in _heldApi)
                    {
                        held.Add(h.Doc);
                    }
                    // With no signed-in user the four till_user fields are stored as empty
                    // strings.
                    o.Set("hw", hw).Set("clock_offset_s", ServerClock.OffsetSeconds).Set(HeldKind, held).Set("staff", _staffRoster)
                        .Set("till_user", User != null ? User.Id : "").Set("till_user_name", User != null ? User.Name : "")
                        .Set("till_user_role", User != null ? User.Role : "").Set("till_user_perms", User != null ? User.Perms : "");
                    OfflineCache.Save(Home, Protector, JsonText.Write(o));
                    // The file is made private after every write, since Save may create it anew.
                    OfflineProtection.MakePrivate(System.IO.Path.Combine(Home, OfflineCache.FileName));
                }
            }
            catch (Exception ex)
            {
                // A failed write is logged and swallowed, so callers like Poll and Login carry on
                // with only the in-memory state.
                Log("till cache: not written: " + ex.Message);
            }
        }

        private void ApplyHeld(List<object> held)
        {
            // The held list is replaced, not merged; each entry takes its number from the
            // document's "no".
            _heldApi.Clear();
            foreach (var h in held)
            {
                _heldApi.Add(new TillHeld { No = JsonText.Long(h, "no"), Doc = h });
            }
        }

        private void StaffFromCache(object doc)
        {
            // The staff node is kept as read, and SaveCacheNow writes it back unchanged.
            _staffRoster = JsonText.Get(doc, "staff");
        }

        // === lookups =======================================================

        private User FindUser(string id)
        {
            // Returns null when there is no bundle or no user with that id.
            return Bundle == null ? null : Bundle.Users.Find(u => u.Id == id);
        }

        private Customer FindCustomer(string id)
        {
            // An empty or null id gives null without searching.
            return Bundle == null || string.IsNullOrEmpty(id) ? null : Bundle.Customers.Find(c => c.Id == id);
        }

        /// The shop's zone, from the subscription.
        private TimeZoneInfo ShopZone => ShopClock.Zone(Subscription.Tz);

        /// <summary>
        /// The date is taken in the shop's zone, so near midnight it can differ from the machine's
        /// local date.
        /// </summary>
        private DateTime ShopToday => ShopClock.In(Now(), ShopZone).Date;

        private List<OrderChannel> Channels()
        {
            var cc = Subscription.Country;
            // An empty country code falls back to the home country pack.
            return OrderChannels.Load(cc.Length > 0 ? CountryPacks.Of(cc) : CountryPacks.Home, Setting(OrderChannels.SettingKey, ""));
        }

        private bool InstalmentsOn => Feature(InsKeys.Switch);

        private bool JobsOn => Feature(JobKeys.Switch);

        // === printing ======================================================

        /// A slip as a receipt job for the till's printer, with the sale's print settings when given.
        public SolsaTec.Hardware.PrintJob InsSlipJob(InsSlip doc, TillPrint print)
        {
            var m = doc.ToModel("", "", ShellText.IsArabic(ShellText.Locale), Subscription.Currency);
            // The slip carries its own number and date rows.
            m.Meta.RemoveAll(r => r.Key == "number" || r.Key == "time");
            var job = new SolsaTec.Hardware.PrintJob { Receipt = new SolsaTec.Hardware.ReceiptDoc { Model = m } };
            if (print != null)
            {
                // Copies is at least one; width is overridden only by a positive value, while both
                // code page settings are taken as given.
                job.Copies = Math.Max(1, print.Copies);
                job.Receipt.Width = print.Width > 0 ? print.Width : job.Receipt.Width;
                job.Receipt.CodePage = print.CodePage;
                job.Receipt.CodePageTable = print.CodePageTable;
            }
            return job;
        }

        // === session =======================================================

        private void RequireSession()
        {
            if (User == null)
            {
                // Callers that need a signed-in cashier get an InvalidOperationException instead.
                throw new InvalidOperationException("not_signed_in");
            }
        }

        /// Signs a cashier in with a password or a card; the cloud checks it.
        public User Login(string user, string password, string card)
        {
            RequirePaired();
            // A network failure here marks the till offline and reaches the caller; no offline
            // sign-in is tried.
            var l = Call(() => Api.Login(user, password, card));
            lock (_lock)
            {
                // The bundle's user record is preferred; when the bundle lacks it, a user is built
                // from the login answer alone.
                User = FindUser(l.UserId) ?? CloudMap.UserFromJson(JsonText.Obj().Set("id", l.UserId).Set("name", l.Name).Set("role", l.Role).Set("perms", l.Perms));
            }
            // The cache write stores the signed-in user, so it is back after a restart.
            SaveCacheNow();
            Log("till: " + User.Name + " signed in");
            Raise();
            return User;
        }

        /// Signs out here even when the cloud cannot be told.
        public void Logout()
        {
            // Without a session the cloud is not contacted and only the local sign-out happens.
            if (Api != null && !string.IsNullOrEmpty(Api.Session))
            {
                try
                {
                    Call(() => { Api.Logout(); return true; });
                }
                catch (CloudException ex)
                {
                    // Network and server-side errors only log and the sign-out goes on; any other
                    // refusal is rethrown and the user stays signed in.
                    if (!ex.Network && !ex.ServerSide)
                    {
                        throw;
                    }
                    Log("till: sign-out not sent: " + ex.Message);
                }
            }
            lock (_lock)
            {
                User = null;
            }
            // The cache is written again so the cleared user is not restored on the next start.
            SaveCacheNow();
            Raise();
        }

        // === appointment callbacks =========================================

        /// Once every cart of an appointment is sold, the till reports it done to the cloud.
        private void AptAfterSold(string apt)
        {
            lock (_aptLock)
            {
                var carts = _aptCarts.FindAll(c => c.Apt == apt);
                // Only one callback is made per appointment; later sales for it return here.
                if (carts.Count == 0 || _aptCallbacks.Exists(c => c.Apt == apt))
                {
                    return;
                }
                var cb = new AptCallback
                {
                    Apt = apt,
                    Path = "/v1/bookings/appointments/" + Uri.EscapeDataString(apt) + "/status?" + AptQuery,
                    Key = Idempotency.KeyFor(Device, Store.NextSeq()),
                    At = Stamps.Iso(Now()),
                };
                foreach (var c in carts)
                {
                    // Every cart must be sold, and the number of carts found must reach each
                    // cart's expected Count, or no callback is made yet.
                    if (c.State != AptCart.Sold || carts.Count < c.Count)
                    {
                        return;
                    }
                    cb.V = Math.Max(cb.V, c.V);
                    // The cloud receipt number is used when known, otherwise the local one.
                    cb.Receipts.Add(c.Receipt.Length > 0 ? c.Receipt : c.Local);
                }
                _aptCallbacks.Add(cb);
                AptSave();
            }
            // Sending happens outside _aptLock, on a pool thread.
            AptPumpSoon();
        }

        private void AptPumpSoon()
        {
            lock (_aptLock)
            {
                // The pool is not used when nothing is waiting.
                if (!_aptCallbacks.Exists(c => c.State == AptCallback.Waiting))
                {
                    return;
                }
            }
            ThreadPool.QueueUserWorkItem(delegate { AptPump(); });
        }

        private void AptPump()
        {
            // A second pump while one is sending returns at once; the running pump only sends what
            // it found waiting when it started.
            if (!Monitor.TryEnter(_aptPumpLock))
            {
                return;
            }
            try
            {
                List<AptCallback> waiting;
                lock (_aptLock)
                {
                    // The waiting list is copied under the lock so sending can happen without
                    // holding it.
                    waiting = _aptCallbacks.FindAll(c => c.State == AptCallback.Waiting);
                }
                foreach (var cb in waiting)
                {
                    if (!Online || Api == null)
                    {
                        // Going offline stops the pass; the remaining callbacks stay Waiting.
                        return;
                    }
                    try
                    {
                        var body = JsonText.Obj().Set("status", "done").Set("v", cb.V).Set("reason", "").Set("receipts", new List<object>(cb.Receipts.ToArray()));
                        Call(() => Api.CallWithKey("POST", cb.Path, JsonText.Write(body), cb.Key, null));
                        // The idempotency key lets the cloud treat a resent callback as the same
                        // request.
                        cb.State = AptCallback.Done;
                    }
                    catch (CloudException ex)
                    {
                        if (ex.Network || ex.ServerSide)
                        {
                            // Network and server failures leave the callback Waiting, with At and
                            // the file untouched, for a later pump.
                            return;
                        }
                        // A stale version is fetched again and sent under a new key, a few times at most.
                        if (ex.Code == "apt_stale" && ++cb.Stale < 3)
                        {
                            // With Stale counted up before the test, a callback is refetched on
                            // its first and second stale answers and refused on the third; a
                            // failing refetch ends the pass through the outer catch.
                            cb.V = JsonText.Long(Call(() => Api.Get("/v1/bookings/appointments/" + Uri.EscapeDataString(cb.Apt) + "?" + AptQuery)), "v");
                            cb.Key = Idempotency.KeyFor(Device, Store.NextSeq());
                        }
                        else
                        {
                            cb.State = AptCallback.Refused;
                            cb.Reason = ex.Code;
                        }
                    }
                    // At is stamped and the list saved after each attempt, sent, refetched or
                    // refused.
                    cb.At = Stamps.Iso(Now());
                    AptSave();
                }
            }
            catch (Exception ex)
            {
                Log("till bookings: callbacks: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_aptPumpLock);
            }
        }
    }
}
