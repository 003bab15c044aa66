/*
 * Tests for the till engine, each run against its own temporary home folder and an in-memory
 * cloud. A test builds an engine with Engine() or Paired(), drives it, and often builds a second
 * engine on the same folder to act as a restart. The shared FakeCloud keeps the cloud's state
 * across that restart, and its Up flag turns the cloud off to test offline behaviour. Each engine
 * a test creates is recorded so that Dispose can stop it. Dispose then resets the process-wide
 * Host state and locales and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SolsaTec.Hardware;
using SolsaTec.Shell;
using Xunit;
using ZalteRio;

// Host's clock, settings and locale are process-wide: test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolsaTec.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh home folder and a
    /// fresh FakeCloud and never sees another test's files.
    /// </summary>
    [Collection("Host")]
    public class ShellTests : IDisposable
    {
        /// <summary>
        /// Only passed through as the API base: FakeCloud.Send ignores its apiBase argument, so no
        /// request made through _cloud uses this address.
        /// </summary>
        const string Api = "http://127.0.0.1:9";
        /// <summary>
        /// Unique per instance (a GUID with no dashes), so leftover files from a crashed run cannot
        /// be read as an earlier pairing.
        /// </summary>
        readonly string _home = Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One cloud for all engines in a test, so pairing codes, counters and edits made before a
        /// simulated restart are still there after it.
        /// </summary>
        readonly FakeCloud _cloud = new FakeCloud();
        /// <summary>
        /// Every engine Engine() creates is added here so that Dispose can stop it, including
        /// engines a test abandons without calling Stop.
        /// </summary>
        readonly List<TillEngine> _engines = new List<TillEngine>();
        // the engine sets the process's language from the shop's; put it back afterwards
        readonly string _locale = L.Locale, _shellLocale = ShellText.Locale;

        /// <summary>
        /// Stops engines before Host.Reset so that no engine is still running while the global
        /// settings provider is cleared; deleting the folder comes last because engines may still
        /// hold its files until stopped.
        /// </summary>
        public void Dispose()
        {
            foreach (var e in _engines) e.Stop();
            Host.Reset();
            L.Locale = _locale;
            ShellText.Locale = _shellLocale;
            // An IOException while deleting is swallowed so that cleanup cannot fail a test that
            // already passed.
            try { Directory.Delete(_home, true); } catch (IOException) { }
        }

        /// <summary>
        /// The identity and the engine share one ProfileIdentityStore on _home, and both send
        /// through _cloud, so a second call in the same test reads everything the first engine
        /// saved. Log output is discarded.
        /// </summary>
        TillEngine Engine(IHardware hw = null)
        {
            var store = new ProfileIdentityStore(_home);
            var e = new TillEngine(new TillIdentity(store) { Transport = _cloud }, store, _home, hw) { Transport = _cloud, Log = s => { } };
            _engines.Add(e);
            return e;
        }

        /// <summary>
        /// Start comes before Pair, matching the order used in the pairing test; FakeCloud.Code is
        /// the only code the register endpoint accepts.
        /// </summary>
        TillEngine Paired(IHardware hw = null)
        {
            var e = Engine(hw);
            e.Start();
            e.Pair(Api, FakeCloud.Code, "Till 1");
            return e;
        }

        [Fact]
        public void PairsFromAnEmptyHomeAndKeepsTheIdentityAcrossARestart()
        {
            var e = Engine();
            e.Start();
            // Before pairing, loading the bundle is refused with the message "not_paired".
            Assert.Equal("not_paired", Assert.Throws<InvalidOperationException>(() => e.LoadBundle()).Message);
            // The register endpoint answers 400 with code bad_code for any other code, and the
            // engine surfaces it as a CloudException carrying that code.
            Assert.Equal("bad_code", Assert.Throws<CloudException>(() => e.Pair(Api, "000000", "Till 1")).Code);
            var id = e.Pair(Api, FakeCloud.Code, "Till 1");
            Assert.True(e.Paired);
            e.Stop();

            // A fresh engine on the same home acts as a restart; the device id and secret must
            // come back from the identity file.
            var again = Engine();
            again.Start();
            Assert.True(again.Paired);
            Assert.Equal(id.Device, again.Device);
            Assert.Equal(id.Secret, again.Identity.Current.Secret);
            // the secret is not on disk in the clear
            Assert.DoesNotContain(TillSigning.Hex(id.Secret), File.ReadAllText(Path.Combine(_home, TillIdentity.FileName), Encoding.Latin1));

            // unpairing forgets the identity and the cached bundle; the next start is unpaired until paired again
            again.LoadBundle();
            // The cache file exists only after a bundle load, so its removal below shows that
            // Unpair deletes it.
            Assert.True(File.Exists(Path.Combine(_home, OfflineCache.FileName)));
            again.Unpair();
            Assert.False(again.Paired);
            Assert.Null(again.Bundle);
            // Both the identity file and the cached bundle must be gone, not just hidden in
            // memory.
            Assert.False(File.Exists(Path.Combine(_home, TillIdentity.FileName)) || File.Exists(Path.Combine(_home, OfflineCache.FileName)));
            Assert.Equal("not_paired", Assert.Throws<InvalidOperationException>(() => again.EnsureBundle()).Message);
            again.Stop();
            // A brand-new engine on the same folder must also start unpaired.
            Assert.False(Engine().Paired);
            // Pair is called on the stopped engine without a new Start; the bundle that loads
            // afterwards still has the two catalogue products.
            again.Pair(Api, FakeCloud.Code, "Till 2");
            Assert.Equal(2, again.LoadBundle().Products.Count);
        }

        [Fact]
        public void LoadsTheBundleOnlineAndBootsFromTheCacheWhenTheCloudIsDown()
        {
            var e = Paired();
            // Signing in before the bundle load lets the cashier's name be saved with the cache
            // and checked after the restart.
            e.Login("ali", "pw", "");
            e.LoadBundle();
            Assert.True(e.Online);
            Assert.False(e.FromCache);
            Assert.Equal(2, e.Bundle.Products.Count);
            e.Stop();

            // With Up false every Send throws a CloudTransportException marked NotSent, so the
            // next engine cannot reach the cloud at all.
            _cloud.Up = false;
            var again = Engine();
            again.Start();
            // EnsureBundle has to fall back to the cached bundle here; the assertions below check
            // that state, flags and data all say offline-from-cache.
            again.EnsureBundle();
            Assert.False(again.Online);
            Assert.Equal(TillState.Offline, again.State);
            Assert.True(again.FromCache);
            Assert.Equal(2, again.Bundle.Products.Count);
            // what the cache must carry besides the catalogue
            Assert.Equal("EG", again.Bundle.Subscription.Country);
            Assert.Equal("1", again.Bundle.Hw["drawer"]);
            // The signed-in cashier's name also survives a restart with the cloud down.
            Assert.Equal("Ali", again.CashierName);
        }

        [Fact]
        public void SettingsFeaturesAndReadOnlyReachTheTillAndTheLogic()
        {
            var e = Paired();
            e.LoadBundle();
            // Points the process-wide settings at this engine's bundle; Host.Reset in Dispose
            // removes this provider again.
            Host.SettingsProvider = () => new TillSettings(e);
            Assert.Equal("Corner Shop", e.Setting("shop_name", ""));
            // "empty_one" is present but empty in the cloud settings, so the default "x" is
            // returned.
            Assert.Equal("x", e.Setting("empty_one", "x"));
            // "1" and "0" decide on and off whatever default is passed, so both calls here return
            // the opposite of their default.
            Assert.True(e.SettingOn("feat_shifts", false));
            Assert.False(e.SettingOn("feat_jobs", true));
            Assert.True(e.Feature("feat_shifts"));
            Assert.False(e.Feature("feat_jobs"));
            Assert.False(e.ReadOnly);
            // ZalteRio logic reads the same settings through Host.Settings
            Assert.Equal("print", ReceiptCopy.Default(Host.Settings));
            Assert.True(e.PrintsByDefault);

            // FakeCloud returns the same Bundle dictionary on each bundle request, so editing it
            // here changes what the next LoadBundle receives.
            _cloud.Bundle["subscription"] = JsonText.Obj().Set("status", "readonly").Set("plan", "business");
            e.LoadBundle();
            Assert.True(e.ReadOnly);
        }

        [Fact]
        public void ArabicFollowsEveryArabicLanguageSetting()
        {
            var e = Paired();
            // Settings is the same dictionary object as Bundle["settings"], so each edit shows up
            // on the next LoadBundle.
            _cloud.Settings["language"] = "ar-EG";
            e.LoadBundle();
            Assert.True(e.Arabic);
            _cloud.Settings["language"] = "en";
            e.LoadBundle();
            Assert.False(e.Arabic);
        }

        [Fact]
        public void SignsACashierInAndOut()
        {
            var e = Paired();
            e.LoadBundle();
            // The login endpoint only accepts the password "pw"; anything else is answered 401
            // bad_login and no session is kept.
            Assert.Equal("bad_login", Assert.Throws<CloudException>(() => e.Login("ali", "nope", "")).Code);
            Assert.False(e.LoggedIn);
            e.Login("ali", "pw", "");
            Assert.True(e.LoggedIn);
            Assert.Equal("u1", e.CashierId);
            // "s-1" is the session the login endpoint hands back, so the engine's API client must
            // have stored it.
            Assert.Equal("s-1", e.Api.Session);
            e.Logout();
            Assert.False(e.LoggedIn);
            // Logout both clears the stored session and calls the logout endpoint, as recorded in
            // _cloud.Seen.
            Assert.Equal("", e.Api.Session);
            Assert.Contains("/v1/till/logout", _cloud.Seen);
        }

        [Fact]
        public void KeepsTheSaleDraftProtectedAcrossARestart()
        {
            var e = Paired();
            e.DraftSet("{\"lines\":[{\"pid\":\"p1\",\"qty\":2}]}");
            Assert.Equal("{\"lines\":[{\"pid\":\"p1\",\"qty\":2}]}", e.DraftGet());
            // The draft file is read as Latin-1 so any bytes decode; a plain-text draft would show
            // the product id "p1".
            Assert.DoesNotContain("p1", File.ReadAllText(Path.Combine(_home, TillEngine.DraftFile), Encoding.Latin1));
            e.Stop();
            // The second engine is not started, so reading the draft must not depend on Start.
            var again = Engine();
            Assert.Equal("{\"lines\":[{\"pid\":\"p1\",\"qty\":2}]}", again.DraftGet());
            // Setting an empty draft clears it; DraftGet then returns "".
            again.DraftSet("");
            Assert.Equal("", again.DraftGet());
        }

        [Fact]
        public void QueuedCommandsGoOutWhenTheCloudIsBackWithFinalNumbersSwappedIn()
        {
            var e = Paired();
            e.LoadBundle();
            e.Stop();
            // an earlier run answered a sale and its return offline
            var sale = new OfflineCommand { Seq = 7, Key = "k-7", Kind = "sale", Path = "/v1/sales", Provisional = "A-7",
                Body = "{\"kind\":\"SALE\",\"total\":1500}" };
            var ret = new OfflineCommand { Seq = 8, Key = "k-8", Kind = "return", Path = "/v1/sales", Provisional = "A-8",
                Body = "{\"kind\":\"RETURN\",\"ref_provisional\":\"A-7\"}" };
            var store = new ProfileIdentityStore(_home);
            // Reuses the queue key file written by the paired engine above, so the queue the next
            // engine loads can be unprotected with its own key.
            var q = OfflineProtection.For(store, File.ReadAllText(Path.Combine(_home, TillEngine.QueueKeyFile)).Trim());
            // Each queue line is "P", a tab, then the base64 of the protected UTF-8 JSON of one
            // command.
            File.WriteAllLines(Path.Combine(_home, OfflineQueue.FileName), new[] { sale, ret }.Select(c =>
                "P\t" + Convert.ToBase64String(q.Protect(Encoding.UTF8.GetBytes(JsonText.Write(c.ToJson()))))));

            _cloud.Up = false;
            var again = Engine();
            again.Start();
            // Both commands are loaded from the hand-written file, and none can leave while Send
            // refuses.
            Assert.Equal(2, again.Pending);
            Assert.False(again.Online);
            // Waits longer than one probe interval; Pending still being 2 shows that failed probes
            // do not drop or lose commands.
            Thread.Sleep(TillEngine.ProbeMs + 500);
            Assert.Equal(2, again.Pending);

            _cloud.Up = true;
            // Polls every 250 ms for up to 40 rounds, about ten seconds, until the queue drains
            // and the engine reports online.
            for (int i = 0; i < 40 && (again.Pending > 0 || !again.Online); i++) Thread.Sleep(250);
            Assert.Equal(0, again.Pending);
            Assert.True(again.Online);
            Assert.Equal(2, _cloud.Sales.Count);
            // The cloud numbers sales from 1000 upward, so the sale gets 1001 and the return 1002.
            // The return's body must carry ref_no 1001, which shows A-7 was replaced by its final
            // number before the return was sent.
            Assert.Equal(1001L, JsonText.Long(JsonText.Parse(_cloud.Sales[1]), "ref_no"));
            Assert.True(again.Queue.TryFinal("A-8", out var final) && final == 1002);
        }

        [Fact]
        public void ServerErrorsCountAcrossARestart()
        {
            var dir = Path.Combine(_home, "q");
            Directory.CreateDirectory(dir);
            // A queue in its own sub-folder so it does not meet the engine's queue file; null is
            // passed for both extra constructor arguments.
            var q = new OfflineQueue(dir, null, null);
            var c = new OfflineCommand { Seq = 1, Key = "k-1", Kind = "sale", Path = "/v1/sales", Body = "{}", ServerErrors = 3 };
            // MarkTried must save the command: the queue reloaded below is a separate object that
            // only sees what reached disk.
            q.MarkTried(c);
            var back = new OfflineQueue(dir, null, null);
            back.Load();
            // ServerErrors keeps the 3 it was given, while Attempts reads 1 after the single
            // MarkTried.
            Assert.Equal(3, back.First.ServerErrors);
            Assert.Equal(1, back.First.Attempts);
        }

        [Fact]
        public void PollBringsAProductEditedOnTheCloudIntoTheBundle()
        {
            var e = Paired();
            e.LoadBundle();
            // The first Poll finds no change after the cursor that the bundle load stamped (40),
            // so the price stays at 1250, read as 12.50.
            e.Poll();
            Assert.Equal(12.50m, e.Bundle.Products.First(p => p.Id == "p1").Price);
            // Replaces p1 with version 2 at price 1375 and appends change 41 to the feed.
            _cloud.EditProduct("p1", 1375);
            var bundles = _cloud.Seen.Count(p => p == "/v1/till/bundle");
            e.Poll();
            Assert.Equal(13.75m, e.Bundle.Products.First(p => p.Id == "p1").Price);
            // The bundle request count is unchanged, so the new price came from the change feed
            // and not from a full reload.
            Assert.Equal(bundles, _cloud.Seen.Count(p => p == "/v1/till/bundle")); // applied from the feed, not reloaded
            // After applying change 41 the feed cursor must equal the cloud's latest change id.
            Assert.Equal(_cloud.ChangeId, e.FeedCursor);
            e.Stop();
            _cloud.Up = false;
            var again = Engine();
            again.Start();
            // Started with the cloud down, the edited price must come from the cache, so the feed
            // change was written through to disk.
            Assert.Equal(13.75m, again.Bundle.Products.First(p => p.Id == "p1").Price);
        }

        [Fact]
        public void AdvanceVatDocumentAndNotesPrintThroughTheHardware()
        {
            // Captures the jobs instead of printing, so the test can inspect exactly what the
            // engine sends to the hardware.
            var printed = new PrintedJobs();
            var e = Paired(printed);
            _cloud.Settings["shop_address"] = "1 Nile St";
            e.LoadBundle();
            var d = new InsDeposit { Id = "d1", Kind = "take", Name = "Mona", Amount = 11500, Tender = "CASH",
                At = "2026-12-01T10:00:00+02:00", VatMode = "adv", VatPctH = 1500, Vat = 1500, VatSet = true, Doc = "AV1-000001" };
            // Builds the document for an advance deposit with VAT; it must be non-null for this
            // deposit.
            var doc = e.DvtDocOf(d, false, "en");
            Assert.NotNull(doc);
            // Width 32 and two copies must be carried unchanged into the job the hardware
            // receives.
            e.Hardware.Print(e.InsSlipJob(doc, new TillPrint { Width = 32, Copies = 2 }));
            var job = Assert.Single(printed.Jobs);
            Assert.Equal(2, job.Copies);
            Assert.Equal(32, job.Receipt.Width);
            Assert.Equal("Corner Shop", job.Receipt.Model.Header.Shop);
            Assert.Contains(job.Receipt.Model.Meta, r => r.Value.Contains("AV1-000001"));
            // Rendering the captured receipt with no extra options must produce output.
            Assert.NotEmpty(ReceiptRenderer.Render(job.Receipt, null));

            var s = new Sale { Kind = "SALE" };
            // A sale with no advance attached gets no notes at all (null), not an empty list.
            Assert.Null(e.DvtNotesOf(s, "en"));
            // Attaches one use of the advance document to the sale; the notes built from it are
            // checked below.
            DvtReceipt.Attach(s, DvtReceipt.Of(new[] { new DvtUse { Doc = "AV1-000001", Deposit = "d1", Amount = 11500, Vat = 1500 } }, null));
            var rows = e.DvtNotesOf(s, "en");
            Assert.NotNull(rows);
            // less the advance, its VAT, and the VAT still due
            Assert.Equal(3, rows.Count);
            // The first row's amount begins with "-", so the advance is shown as a deduction.
            Assert.StartsWith("-", rows[0][1]);

            // The cloud stand-in's last number in a series is the highest deposit_doc of the sales it stored.
            var cloud = CloudTests.StartCloud("123456");
            // A separate cloud from the CloudTests helpers; finally stops it even when an
            // assertion fails.
            try
            {
                var api = CloudTests.Paired(cloud);
                const string last = "/v1/instalments/dvt/series/AV1/last";
                // Before any sale is stored, the last number in the series is 0.
                Assert.Equal(0L, JsonText.Long(api.Get(last), "last"));
                api.Post("/v1/sales", CloudMap.SaleRequest(CloudTests.Sale("CASH", 15m, ("p1", "Tea", 1m, 15m)), "", DateTimeOffset.Now).Set("deposit_doc", "AV1-000009"));
                Assert.Equal(9L, JsonText.Long(api.Get(last), "last"));
            }
            finally { cloud.Stop(); }
        }

        [Fact]
        public void AppointmentsAtTheTillRefuseAStaleVersionAndRefresh()
        {
            var e = Paired();
            // walk-ins kept from before: one done days ago, one still queued
            Directory.CreateDirectory(Path.Combine(_home, "bookings"));
            // Writes the walk-in state file with the engine's own protector, so the engine can
            // read it back as if it had saved it itself.
            File.WriteAllBytes(Path.Combine(_home, "bookings", TillEngine.AptStateFile), e.Protector.Protect(Encoding.UTF8.GetBytes(
                "{\"walkins\":[{\"key\":\"w1\",\"state\":\"done\",\"at\":\"2020-01-01T00:00:00+00:00\"},{\"key\":\"w2\",\"state\":\"queued\",\"at\":\"2020-01-01T00:00:00+00:00\"}]}")));
            // Before any bundle is loaded, the day's appointments are refused.
            Assert.Throws<InvalidOperationException>(() => e.AptToday("en"));
            e.LoadBundle();
            e.Login("ali", "pw", "");
            // With the bundle loaded but no feat_bookings setting, the engine refuses with
            // apt_off.
            Assert.Equal("apt_off", Assert.Throws<CloudException>(() => e.AptToday("en")).Code);
            _cloud.Settings["feat_bookings"] = "1";
            e.LoadBundle();

            var access = e.AptAccess();
            Assert.True((bool)access["on"]);
            Assert.True((bool)access["manage"]);
            var today = e.AptToday("en");
            // The calendar returns exactly one appointment; its confirmed status is what makes the
            // arrive action available.
            var row = (Dictionary<string, object>)Assert.Single((List<object>)today["items"]);
            Assert.Equal("Mona", row["customer"]);
            Assert.Equal("Haircut", row["services"]);
            Assert.True((bool)row["arrive"]);
            // Of the two stored walk-ins only the queued one is listed; the one marked done is
            // not.
            Assert.Equal("w2", ((Dictionary<string, object>)Assert.Single((List<object>)today["walkins"]))["key"]);
            var cat = e.AptCatalogJson();
            Assert.Single((List<object>)cat["services"]);

            // The status endpoint answers 409 apt_stale when the version sent differs from AptV,
            // so the engine's version 1 is now out of date.
            _cloud.AptV = 2; // someone else moved it
            Assert.Equal("apt_stale", Assert.Throws<CloudException>(() => e.AptStatus("a1", "arrived", "en")).Code);
            // The retry passes the version check, so the stale refusal must have refreshed the
            // engine's copy to version 2. The cloud then saves the new status and raises AptV to
            // 3.
            var after = e.AptStatus("a1", "arrived", "en");
            var moved = (Dictionary<string, object>)Assert.Single((List<object>)after["items"]);
            Assert.Equal("arrived", moved["status"]);
            // After arrival the appointment offers the start action.
            Assert.True((bool)moved["start"]);
        }

        [Fact]
        public void SaleRequestObjectsWriteTheirWireForm()
        {
            var job = new JobSaleAsk { Id = "J-1", Deposit = 500 };
            job.Index.Add(0); job.Qty.Add(2000);
            // The wire form uses short keys: "i" for the line index, "qty" for the quantity and
            // "dep" for the deposit.
            Assert.Equal("{\"id\":\"J-1\",\"lines\":[{\"i\":0,\"qty\":2000}],\"dep\":500}", JsonText.Write(job.ToJson()));
            var cart = new AptCart { Apt = "a1", Key = "c1", Count = 2, State = AptCart.Sold };
            cart.Lines.Add(new AptLine { Pid = "p1", Name = "Haircut", Price = 1250 });
            var back = AptCart.FromJson(JsonText.Parse(JsonText.Write(cart.ToJson())));
            Assert.Equal(2, back.Count);
            Assert.Equal(AptCart.Sold, back.State);
            // Qty was never set, yet the round-tripped line reads 1000.
            Assert.Equal(1000, back.Lines[0].Qty);
            Assert.False(new PaySession().Approved);

            // ForSale (internal, no caller yet: reached by reflection) stamps the channel's terms on a copy of the order
            var e = Paired();
            // One channel entry, in the setting's JSON list form, with commission "15" and app
            // collection on.
            _cloud.Settings[OrderChannels.SettingKey] = "[{\"code\":\"talabat\",\"comm\":\"15\",\"app_collects\":true}]";
            e.LoadBundle();
            var forSale = typeof(TillEngine).GetMethod("ForSale", BindingFlags.NonPublic | BindingFlags.Instance);
            var order = new OrderInfo { Type = OrderTypes.Delivery, Channel = "talabat" };
            // The second argument false is an ordinary sale; with true, a quote, the status stays
            // empty.
            var sold = (OrderInfo)forSale.Invoke(e, new object[] { order, false });
            Assert.True(sold.AppCollects);
            Assert.Equal(15m, sold.Commission);
            Assert.Equal(OrderStatus.Delivered, sold.Status);
            // ForSale returns a changed copy, so the order passed in keeps AppCollects false and
            // an empty status.
            Assert.False(order.AppCollects || order.Status.Length > 0); // the order passed in is left as it was
            Assert.Equal("", ((OrderInfo)forSale.Invoke(e, new object[] { order, true })).Status); // a quote stays open
            // a channel not in the list: no app collection, no commission; a bare pickup keeps its status
            var stray = (OrderInfo)forSale.Invoke(e, new object[] { new OrderInfo { Type = OrderTypes.Takeaway, Channel = "nope", AppCollects = true, Commission = 9 }, false });
            Assert.False(stray.AppCollects);
            Assert.Equal(0m, stray.Commission);
            Assert.Equal("", stray.Status);
        }

        [Fact]
        public void ShellTextFallsBackWhenNoStringsShip()
        {
            // With no strings shipped for Arabic, the key itself is returned.
            Assert.Equal("no_such_key", ShellText.Get("no_such_key", ShellText.Ar));
            // Spaces are trimmed, the underscore becomes a dash and letter case is fixed.
            Assert.Equal("ar-EG", ShellText.Normalize(" AR_eg "));
            Assert.Equal(0, ShellText.Count(ShellText.Ar));
            // The splash page must include the version string it was given.
            var page = ShellSplash.Page("http://127.0.0.1/", "", "en", "6.2.0");
            Assert.Contains("6.2.0", page);
        }

        /// A printer that keeps the jobs it is given.
        sealed class PrintedJobs : IHardware
        {
            /// <summary>
            /// Kept in the order Print was called; a test can assert on the single job it expects.
            /// </summary>
            public readonly List<PrintJob> Jobs = new List<PrintJob>();
            /// <summary>
            /// Returns 1 for every job.
            /// </summary>
            public int Print(PrintJob job) { Jobs.Add(job); return 1; }
        }

        /// The cloud API the till calls, answered in memory (loopback stand-in for the tests).
        sealed class FakeCloud : ICloudTransport
        {
            public const string Code = "123456";
            /// <summary>
            /// Volatile because the engine's background probing reads it while the test thread
            /// switches it.
            /// </summary>
            public volatile bool Up = true;
            /// <summary>
            /// Every request path, query stripped, in arrival order, so tests can count calls to
            /// one endpoint.
            /// </summary>
            public readonly List<string> Seen = new List<string>();
            /// <summary>
            /// The raw JSON body of each posted sale, in the order the cloud received them.
            /// </summary>
            public readonly List<string> Sales = new List<string>();
            /// <summary>
            /// Also served as the bundle's "settings", so tests edit settings by editing this
            /// dictionary.
            /// </summary>
            public readonly Dictionary<string, object> Settings = new Dictionary<string, object>
            {
                ["shop_name"] = "Corner Shop", ["feat_shifts"] = "1", ["feat_jobs"] = "0", ["empty_one"] = "", ["receipt_default"] = "print",
            };
            public readonly Dictionary<string, object> Bundle;
            /// <summary>
            /// ChangeId is the latest feed id (starts at 40); AptV is the one appointment's
            /// version, checked on status changes.
            /// </summary>
            public long ChangeId = 40, AptV = 1;
            readonly List<object> _changes = new List<object>();
            /// <summary>
            /// Sale number counter; the first sale gets 1001.
            /// </summary>
            long _no = 1000;
            string _aptStatus = "confirmed";

            public FakeCloud()
            {
                Bundle = new Dictionary<string, object>
                {
                    ["products"] = new List<object> { Product("p1", "Tea", 1250), Product("p2", "Cake", 3000) },
                    ["users"] = new List<object> { JsonText.Obj().Set("id", "u1").Set("name", "Ali").Set("role", "manager") },
                    ["customers"] = new List<object> { JsonText.Obj().Set("id", "c1").Set("name", "Mona") },
                    ["settings"] = Settings,
                    ["hw"] = JsonText.Obj().Set("drawer", "1"),
                    ["subscription"] = JsonText.Obj().Set("status", "active").Set("plan", "business").Set("country", "EG").Set("name", "Corner Shop"),
                    ["device"] = JsonText.Obj().Set("id", "dev-1").Set("branch", "main").Set("name", "Till 1"),
                };
            }

            /// <summary>
            /// Every product starts at version 1; EditProduct stamps version 2.
            /// </summary>
            static JsonObj Product(string id, string name, long price) => JsonText.Obj().Set("id", id).Set("name", name).Set("price", price).Set("v", 1);

            /// <summary>
            /// Always overwrites the first product and keeps the name "Tea", which matches p1 in
            /// these tests. The change is logged under the next ChangeId with the full item, so a
            /// feed read can apply it without a bundle reload.
            /// </summary>
            public void EditProduct(string id, long price)
            {
                // Locked because the engine's background polling may read the product list and the
                // change feed at the same time.
                lock (this)
                {
                    var p = Product(id, "Tea", price).Set("v", 2);
                    ((List<object>)Bundle["products"])[0] = p;
                    _changes.Add(JsonText.Obj().Set("change_id", ++ChangeId).Set("kind", "product").Set("id", id).Set("item", p));
                }
            }

            public CloudResponse Send(string apiBase, CloudRequest r)
            {
                // A down cloud fails before any request is recorded, and NotSent marks that
                // nothing left.
                if (!Up) throw new CloudTransportException("connection refused", false) { NotSent = true };
                // Endpoints are matched on the path alone; only /v1/changes reads its query string
                // again through After.
                var path = r.Path.Split('?')[0];
                // An empty body gives a null object, so Str and Long below read from null on GET
                // requests.
                var body = r.Body.Length == 0 ? null : JsonText.ParseObject(Encoding.UTF8.GetString(r.Body));
                // All state reads and writes happen under the lock, since sends can come from the
                // engine's background work and from the test thread.
                lock (this)
                {
                    Seen.Add(path);
                    if (path == "/v1/devices/register")
                        return JsonText.Str(body, "code") == Code
                            ? Ok(JsonText.Obj().Set("device", "dev-1").Set("tenant", "t1").Set("branch", "main").Set("role", "till").Set("secret", new string('a', 64)))
                            : Err(400, "bad_code");
                    if (path == "/v1/health") return Ok(JsonText.Obj().Set("ok", true));
                    if (path == "/v1/till/login")
                        return JsonText.Str(body, "password") == "pw"
                            ? Ok(JsonText.Obj().Set("session", "s-1").Set("user", JsonText.Obj().Set("id", "u1").Set("name", "Ali").Set("role", "manager")))
                            : Err(401, "bad_login");
                    if (path == "/v1/till/logout") return Ok(JsonText.Obj());
                    // Stamps the current change id so the engine's feed cursor starts from the
                    // bundle it just loaded.
                    if (path == "/v1/till/bundle") { Bundle["change_id"] = ChangeId; return Ok(Bundle); }
                    if (path == "/v1/changes/peek") return Ok(JsonText.Obj().Set("change_id", ChangeId));
                    // Only changes newer than the "after" value are returned, together with the
                    // latest id the engine should move its cursor to.
                    if (path == "/v1/changes")
                        return Ok(JsonText.Obj().Set("change_id", ChangeId).Set("changes", _changes.Where(c => JsonText.Long(c, "change_id") > After(r.Path)).ToList()));
                    if (path == "/v1/sales")
                    {
                        Sales.Add(Encoding.UTF8.GetString(r.Body));
                        // The same incremented number is returned as the sale number and as the
                        // receipt number.
                        return Ok(JsonText.Obj().Set("no", ++_no).Set("receipt", JsonText.Obj().Set("no", _no)));
                    }
                    if (path == "/v1/bookings/access") return Ok(JsonText.Obj().Set("on", true).Set("manage", true).Set("branch", "main"));
                    if (path == "/v1/bookings/catalog")
                        return Ok(JsonText.Obj().Set("services", new List<object> { JsonText.Obj().Set("id", "s1").Set("name", "Haircut") })
                            .Set("staff", new List<object> { JsonText.Obj().Set("id", "st1").Set("name", "Sara") }));
                    if (path == "/v1/bookings/calendar")
                        return Ok(JsonText.Obj().Set("items", new List<object> { JsonText.Obj().Set("id", "a1").Set("number", "B-1").Set("v", AptV)
                            .Set("status", _aptStatus).Set("start", "2026-12-14T09:00:00+00:00").Set("end", "2026-12-14T09:30:00+00:00").Set("cid", "c1")
                            .Set("items", new List<object> { JsonText.Obj().Set("sid", "s1").Set("staff", "st1") }) }));
                    if (path == "/v1/bookings/appointments/a1") return Ok(JsonText.Obj().Set("id", "a1").Set("v", AptV));
                    // Optimistic versioning: a version other than AptV is refused with 409, while
                    // a match saves the status and raises the version.
                    if (path == "/v1/bookings/appointments/a1/status")
                    {
                        if (JsonText.Long(body, "v") != AptV) return Err(409, "apt_stale");
                        _aptStatus = JsonText.Str(body, "status");
                        AptV++;
                        return Ok(JsonText.Obj().Set("id", "a1").Set("v", AptV));
                    }
                    // Any unknown path gets 404 not_found, in the same error shape as every other
                    // failure.
                    return Err(404, "not_found");
                }
            }

            /// <summary>
            /// Reads the number after "after=", so "/v1/changes?after=40" returns only change 41
            /// and later.
            /// </summary>
            static long After(string path) => long.Parse(path.Substring(path.IndexOf("after=") + 6));

            /// <summary>
            /// Every success is status 200 with the object written as JSON.
            /// </summary>
            static CloudResponse Ok(object o) => new CloudResponse { Status = 200, Body = JsonText.Write(o) };

            /// <summary>
            /// The error body nests code, message_en and message_ar under "error", with both
            /// messages equal to the code.
            /// </summary>
            static CloudResponse Err(int status, string code) => new CloudResponse
            {
                Status = status,
                Body = JsonText.Write(JsonText.Obj().Set("error", JsonText.Obj().Set("code", code).Set("message_en", code).Set("message_ar", code))),
            };
        }
    }
}
