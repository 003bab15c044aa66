using System.Net;
using System.Net.Sockets;
using SolsaTec.Shell;
using SolsaTec.Stubs.Cloud;
using Xunit;
using ZalteRio;

namespace SolsaTec.Tests
{
    /// <summary>
    /// ZalteRio's cloud client, its offline cache and the desktop group sync against the cloud
    /// stand-in (stubs/CloudStandIn), started in-process on a free loopback port.
    /// </summary>
    [Collection("Host")]
    public class CloudTests
    {
        // ---------------------------------------------------------------- helpers

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static CloudStandInServer StartCloud(params string[] codes)
        {
            var s = new CloudStandInServer(null, codes);
            s.Start(FreePort());
            return s;
        }

        /// <summary>
        /// _seq is static and raised with Interlocked, so every client built through Paired draws
        /// from one rising sequence, across tests as well.
        /// </summary>
        static long _seq;
        internal static CloudClient Paired(CloudStandInServer s, string code = "123456")
        {
            // Registering spends the code: a second Paired with the same code is refused with
            // bad_code.
            var id = CloudClient.Register(new HttpCloudTransport(), s.BaseUrl + "/", code, "m1", "Till 1", "linux", "t1");
            return new CloudClient(new HttpCloudTransport(), id, () => Interlocked.Increment(ref _seq));
        }

        /// <summary>
        /// Tender and amount paid are set as given; no total or change is computed here.
        /// </summary>
        internal static Sale Sale(string tender, decimal paid, params (string pid, string name, decimal qty, decimal price)[] lines)
        {
            var s = new Sale { Tender = tender, Paid = paid };
            foreach (var l in lines) s.Lines.Add(new SaleLine { ProductId = l.pid, Name = l.name, Qty = l.qty, Price = l.price });
            return s;
        }

        /// <summary>
        /// The local date in the form the dashboard call takes.
        /// </summary>
        static string Today => DateTime.Now.ToString("yyyy-MM-dd");

        // ---------------------------------------------------------------- jobs

        // Sign-in, numbered sales, a return, a void, lookups; a resent write replays.
        [Fact]
        public void SalesAreNumberedReturnedVoidedAndFound()
        {
            var cloud = StartCloud("123456");
            try
            {
                var api = Paired(cloud);
                Assert.Equal("Sami", api.Login("Sami", "5678", "").Name);
                // Two teas at 15 and one coffee at 30 total 60; 100 is paid, so the change is 40.
                var sold = api.Sell(Sale("CASH", 100m, ("p1", "Tea", 2m, 15m), ("p2", "Coffee", 1m, 30m)), "");
                Assert.Equal(1, sold.No);
                Assert.Equal(60m, sold.Total);
                Assert.Equal(40m, sold.Change);
                Assert.Equal("Sami", sold.Receipt.Cashier);
                // Tea's stock is 48 after selling two, so the seed held 50.
                Assert.Contains(sold.Stock, d => d.Pid == "p1" && d.Delta == -2m && d.After == 48m);

                // Returning one tea against receipt 1 refunds 15 and records receipt 1 as RefNo.
                var back = api.Return(1, new List<SaleLine> { new SaleLine { ProductId = "p1", Qty = 1m } }, "CASH", "");
                Assert.Equal(15m, back.Refund);
                Assert.Equal(1, back.RefNo);
                // One tea is still returnable, so asking for two fails with ErrExceeds and reports
                // what remains.
                var over = Assert.Throws<CloudException>(() => api.Return(1, new List<SaleLine> { new SaleLine { ProductId = "p1", Qty = 2m } }, "CASH", ""));
                Assert.Equal(Returns.ErrExceeds, over.Code);
                Assert.Equal(1000, over.DetailLong("remaining"));          // thousandths, as quantities travel

                var second = api.Sell(Sale("CARD", 0m, ("p3", "Croissant", 1m, 25m)), "");
                // Voiding the card sale puts the croissant stock back to 20, and a second void is
                // refused with ErrVoided.
                var voided = api.Void(second.No, "wrong item");
                Assert.Equal("VOID", voided.Kind);
                Assert.Contains(voided.Stock, d => d.Pid == "p3" && d.After == 20m);
                Assert.Equal(Returns.ErrVoided, Assert.Throws<CloudException>(() => api.Void(second.No, "")).Code);

                Assert.Equal("Tea", JsonText.Str(JsonText.Arr(api.SaleByNo(1), "lines")[0], "name"));
                Assert.Equal(second.No, JsonText.Long(api.SaleByNumber(second.Number), "no"));
                // An unknown receipt number comes back as a CloudException carrying HTTP status
                // 404.
                Assert.Equal(404, Assert.Throws<CloudException>(() => api.SaleByNo(99)).Status);
                // Today's list holds three items: a full page of two, then one more behind the
                // cursor page.Next.
                var page = api.Sales(DateTime.Today, DateTime.Today, "", 2);
                Assert.Equal(2, page.Items.Count);
                Assert.Single(api.Sales(DateTime.Today, DateTime.Today, page.Next, 2).Items);

                // The same write sent again under its key gets the first answer, marked as a replay.
                string body = JsonText.Write(CloudMap.SaleRequest(Sale("CASH", 15m, ("p1", "Tea", 1m, 15m)), "", DateTimeOffset.Now));
                var first = CloudSaleResult.Parse(api.CallWithKey("POST", "/v1/sales", body, "dev1#900", null));
                var again = CloudSaleResult.Parse(api.CallWithKey("POST", "/v1/sales", body, "dev1#900", null));
                Assert.False(first.Replay);
                Assert.True(again.Replay);
                Assert.Equal(first.No, again.No);
            }
            finally { cloud.Stop(); }
        }

        // A new customer, a credit sale, a payment, the statement; the credit limit survives the offline cache.
        [Fact]
        public void CustomersChargePayAndKeepTheirCreditLimit()
        {
            var cloud = StartCloud("123456");
            try
            {
                var api = Paired(cloud);
                // A new customer gets an id starting with c and a zero balance.
                var c = api.CustomerCreate("Omar", "0100", "", "", false);
                Assert.StartsWith("c", c.Id);
                Assert.Equal(0m, c.Balance);

                var credit = Sale("CREDIT", 0m, ("p2", "Coffee", 2m, 30m));
                credit.CustomerId = c.Id;
                // The credit sale of two coffees at 30 charges 60; paying 25 leaves 35, which
                // Payment returns as the new balance.
                var r = api.Sell(credit, "");
                Assert.True(r.HasCreditAfter);
                Assert.Equal(60m, r.CreditAfter);
                Assert.Equal(35m, api.Payment(c.Id, 25m, "cash"));
                var st = api.Statement(c.Id);
                Assert.Equal(35m, st.Balance);
                // The statement lists the charge and then the payment, each carrying the
                // customer's name.
                Assert.Equal(new[] { "CHARGE", "PAYMENT" }, st.Entries.ConvertAll(e => e.Type));
                Assert.Equal("Omar", st.Entries[0].CustomerName);
                // Voiding the credit sale adds a third entry of type VOID and keeps the charge.
                api.Void(r.No, "");
                Assert.Equal("VOID", api.Statement(c.Id).Entries[2].Type);

                // Hassan's limit of 1000.00 refuses a credit sale past it.
                var big = Sale("CREDIT", 0m, ("p4", "Rice", 30m, 40m));
                // Thirty of p4 at 40 make 1200, past seed customer c1's limit, so the sale is
                // refused with credit_limit.
                big.CustomerId = "c1";
                Assert.Equal("credit_limit", Assert.Throws<CloudException>(() => api.Sell(big, "")).Code);

                // The bundle carries the limit; the offline cache must keep it.
                var b = api.Bundle();
                // The bundle is written through OfflineCache.ToJson, turned into text, parsed and
                // read back as a CloudBundle, as the cache would store and reload it.
                var cached = CloudBundle.Parse(JsonText.Parse(JsonText.Write(OfflineCache.ToJson(b.ChangeId, b.Products, b.Versions,
                    b.Customers, b.Users, b.Categories, b.NoPrintCategories, b.Settings, b.Subscription, b.Shift,
                    b.DeviceId, b.Branch, b.Role, b.DeviceName, "", DateTimeOffset.Now))));
                // Limits travel in hundredths, so 100000 is 1000.00, and the cached copy must hold
                // the same value.
                Assert.Equal(100000, b.Customers.Find(x => x.Id == "c1").CreditLimit);
                Assert.Equal(100000, cached.Customers.Find(x => x.Id == "c1").CreditLimit);
            }
            finally { cloud.Stop(); }
        }

        // Open a shift, sell into it, cash in and out, read it, close it.
        [Fact]
        public void ShiftOpensTakesCashAndClosesWithTotals()
        {
            var cloud = StartCloud("123456");
            try
            {
                var api = Paired(cloud);
                // Logging in sets the cashier that ShiftOpen records on the new shift.
                api.Login("Mona", "1234", "");
                var sh = api.ShiftOpen(500m);
                Assert.False(sh.IsClosed);
                Assert.Equal("Mona", sh.CashierName);
                // A second open while one shift is open is refused with shift_open.
                Assert.Equal("shift_open", Assert.Throws<CloudException>(() => api.ShiftOpen(1m)).Code);
                api.Sell(Sale("CASH", 60m, ("p1", "Tea", 4m, 15m)), sh.Id);
                // true adds cash and false takes it out: 50 goes in, then 20 comes out.
                api.ShiftCash(sh.Id, true, 50m, "change");
                api.ShiftCash(sh.Id, false, 20m, "ice");

                var now = api.ShiftGet(sh.Id);
                Assert.Equal(60m, now.CashSales);
                Assert.Equal(1, now.Receipts);
                Assert.Equal(4m, now.Items);
                Assert.Equal(2, now.Movements.Count);
                // The 500 the shift opened with, plus 60 of cash sales, plus 50 in, minus 20 out,
                // gives 590.
                Assert.Equal(590m, now.Expected);

                // Counting 585 against the expected 590 gives a difference of -5.
                var closed = api.ShiftClose(sh.Id, 585m);
                Assert.True(closed.IsClosed);
                Assert.Equal(-5m, closed.Difference);
                // A closed shift takes no more cash movements, and the bundle no longer carries a
                // current shift.
                Assert.Equal("shift_closed", Assert.Throws<CloudException>(() => api.ShiftCash(sh.Id, true, 1m, "")).Code);
                Assert.Null(api.Bundle().Shift);
            }
            finally { cloud.Stop(); }
        }

        // Product create, update (version lock), picture, delete; categories; settings; dashboard.
        // A customer and a product sent without an id get new ids, none of the seed's.
        [Fact]
        public void BackOfficeEditsLand()
        {
            var cloud = StartCloud("123456");
            try
            {
                var api = Paired(cloud);
                var buyer = api.CustomerCreate("Nuts Buyer", "", "", "", false);
                // The price goes out as 900 in hundredths, and the new id is read from the answer
                // because none was sent.
                var nuts = JsonText.Str(api.ProductCreate(JsonText.Obj().Set("name", "Nuts").Set("price", 900L)), "id");
                // This create does send an id, p9, which the update and picture calls below use.
                var made = api.ProductCreate(CloudMap.ProductToJson(new Product { Id = "p9", Name = "Juice", Category = "Drinks", Price = 20m }, 0, false));
                // v is the version the cloud gave the product, and an update must send it back.
                long v = JsonText.Long(made, "v");
                // ProductPatch builds the update from the new product, the old product and version
                // v.
                var p = CloudMap.ProductFromJson(api.ProductUpdate("p9", CloudMap.ProductPatch(new Product { Id = "p9", Name = "Juice", Category = "Drinks", Price = 22m },
                    new Product { Id = "p9", Name = "Juice", Category = "Drinks", Price = 20m }, v, false)));
                Assert.Equal(22m, p.Price);
                var stale = Assert.Throws<CloudException>(() => api.ProductUpdate("p9", JsonText.Obj().Set("price", 2300L).Set("v", v)));
                Assert.Equal(409, stale.Status);
                // The picture comes back as a file name ending in .png for the image/png upload,
                // and deleting it empties the field.
                Assert.EndsWith(".png", JsonText.Str(api.ProductPicture("p9", new byte[] { 1, 2, 3 }, "image/png"), "image"));
                Assert.Equal("", JsonText.Str(api.ProductPictureDelete("p9"), "image"));
                api.ProductDelete("p1");
                var cats = new List<object> { JsonText.Obj().Set("key", "Juices").Set("ord", 1L) };
                // PutCategories replaces the whole list, so afterwards the bundle's categories are
                // exactly Juices.
                api.PutCategories(cats);
                api.SettingsPatch(new Dictionary<string, object> { ["receipt_footer"] = "Thanks" });

                var b = api.Bundle();
                Assert.Equal(22m, b.Products.Find(x => x.Id == "p9").Price);
                Assert.DoesNotContain(b.Products, x => x.Id == "p1");
                // The seed products other than p1 keep their names, and the created product sits
                // beside them under its new id.
                Assert.Equal(new[] { "Coffee", "Croissant", "Rice", "Nuts" }, new[] { "p2", "p3", "p4", nuts }.Select(id => b.Products.Find(x => x.Id == id).Name));
                // The seed ids still answer with the seed customers, and the new customer is found
                // under an id of its own.
                Assert.Equal(new[] { "Hassan Ali", "Layla Fathy", "Nuts Buyer" }, new[] { "c1", "c2", buyer.Id }.Select(id => b.Customers.Find(x => x.Id == id).Name));
                Assert.Equal(new[] { "Juices" }, b.Categories);
                Assert.Equal("Juices", JsonText.Str(api.Categories()[0], "key"));
                Assert.Equal("Thanks", b.Settings["receipt_footer"]);

                api.Sell(Sale("CASH", 25m, ("p3", "Croissant", 1m, 25m)), "");
                // The dashboard counts the one croissant sale made here: one receipt, and sales of
                // 2500 in hundredths.
                var dash = api.Dashboard(Today);
                Assert.Equal(1, JsonText.Long(dash, "receipts"));
                Assert.Equal(2500, JsonText.Long(dash, "sales"));
            }
            finally { cloud.Stop(); }
        }

        // Health, the change feed head and its items; a skewed clock resyncs once; an unknown till is revoked.
        [Fact]
        public void HealthAndChangeFeed()
        {
            var cloud = StartCloud("123456");
            try
            {
                var api = Paired(cloud);
                Assert.Equal(CloudClient.HealthUp, api.HealthState());
                // ChangesHead takes a known head and returns the latest one; a single new customer
                // raises it by one.
                long head = api.ChangesHead(0);
                api.CustomerCreate("Feed", "", "", "", false);
                Assert.Equal(head + 1, api.ChangesHead(head));
                // Changes lists what came after the given head, each item with its kind and the
                // changed record.
                var ch = api.Changes(head);
                Assert.Equal(head + 1, ch.Head);
                Assert.Equal("customer", JsonText.Str(ch.Items[0], "kind"));
                Assert.Equal("Feed", JsonText.Str(JsonText.Get(ch.Items[0], "item"), "name"));

                // Ten minutes off: the first answer is a clock-skew refusal, the client learns the offset and retries.
                Host.Clock = new ShiftedClock(TimeSpan.FromMinutes(-10));
                // Host and ServerClock are put back even if an assertion fails, so later tests see
                // the real clock.
                try
                {
                    // Reset clears any learned offset, so the skew is learned fresh on the next
                    // call.
                    ServerClock.Reset();
                    Assert.Equal(ch.Head, api.ChangesHead(0));
                    // The learned offset must be about 600 seconds, with 5 seconds of slack for
                    // timing.
                    Assert.True(Math.Abs(ServerClock.OffsetSeconds - 600) < 5);
                }
                finally { Host.Reset(); ServerClock.Reset(); }

                var stranger = new CloudClient(new HttpCloudTransport(), new CloudIdentity { ApiBase = cloud.BaseUrl, Device = "devX", Secret = new byte[16] }, () => 1);
                Assert.Equal(CloudClient.HealthRevoked, stranger.HealthState());
            }
            finally { cloud.Stop(); }
        }

        /// <summary>
        /// Reads the real clock and adds a fixed span to every value, which lets tests fake clock
        /// skew or move days ahead.
        /// </summary>
        sealed class ShiftedClock : IClock
        {
            readonly TimeSpan _by;
            public ShiftedClock(TimeSpan by) { _by = by; }
            public DateTime Now => DateTime.Now + _by;
            public DateTime UtcNow => DateTime.UtcNow + _by;
            public DateTime Today => Now.Date;
            public DateTimeOffset NowOffset => DateTimeOffset.Now + _by;
        }

        // The signature covers method, target, time, nonce and body.
        [Fact]
        public void SignedRequestsCheckOut()
        {
            byte[] key = TillSigning.SigningKey(new byte[32]);
            byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"a\":1}");
            // Signs at time 1000 with a fixed 16-character nonce; Check reuses that timestamp and
            // nonce and varies the method, body, current time and signature.
            var h = TillSigning.SignHeaders(key, "dev1", "POST", "/v1/sales", body, 1000, "0123456789abcdef");
            string Check(string method, byte[] b, long now, string sig) =>
                TillSigning.Check(key, method, "/v1/sales", b, "dev1", h[TillSigning.HeaderTs], h[TillSigning.HeaderNonce], sig, now);
            // The method's letter case and the signature's hex case do not matter, and a check 100
            // seconds after signing still passes.
            Assert.Equal("", Check("post", body, 1100, h[TillSigning.HeaderSig].ToUpperInvariant()));
            // A check 121 seconds after signing answers clock skew even though the signature is
            // right.
            Assert.Equal("clock skew", Check("POST", body, 1121, h[TillSigning.HeaderSig]));
            // Changing either the body or the method breaks the signature.
            Assert.Equal("bad signature", Check("POST", new byte[0], 1000, h[TillSigning.HeaderSig]));
            Assert.Equal("bad signature", Check("PUT", body, 1000, h[TillSigning.HeaderSig]));
            // An empty signature is reported as unsigned rather than as a bad signature.
            Assert.Equal("unsigned", Check("POST", body, 1000, ""));
        }

        // A wrong pairing code comes back as the cloud's refusal, in both languages.
        [Fact]
        public void RegisterWithAWrongCodeIsRefused()
        {
            var cloud = StartCloud("123456");
            try
            {
                // A wrong code is a refusal from the cloud: status 404 with code bad_code, not a
                // network failure, and it carries a message in each language.
                var x = Assert.Throws<CloudException>(() => CloudClient.Register(new HttpCloudTransport(), cloud.BaseUrl, "654321", "m1", "Till", "linux", "t1"));
                Assert.Equal(404, x.Status);
                Assert.Equal("bad_code", x.Code);
                Assert.False(x.Network);
                Assert.NotEqual("", x.MessageAr);
                Assert.Contains("pairing code", x.MessageEn);
                // A code is good once.
                Paired(cloud);
                Assert.Equal("bad_code", Assert.Throws<CloudException>(() => Paired(cloud)).Code);
            }
            finally { cloud.Stop(); }
        }

        // The queue straight through OfflineReplay.Run: a customer made offline lends its cloud id
        // to the credit sale after it, a void's path gets the sale's final number, and a torn body is sent
        // as it stands, refused, and stops the run with the next command never sent.
        [Fact]
        public void OfflineQueueSwapsInCustomerAndSaleNumbersAndStopsAtARefusal()
        {
            var cloud = StartCloud("123456");
            var dir = Path.Combine(Path.GetTempPath(), "replay-" + Guid.NewGuid().ToString("N"));
            try
            {
                var api = Paired(cloud);
                // Each queued command's key is dev1# followed by its sequence number, and all are
                // queued by the same cashier.
                OfflineCommand Cmd(long seq, string kind, string path, string prov, string body) => new OfflineCommand
                    { Seq = seq, Key = "dev1#" + seq, Kind = kind, Path = path, Provisional = prov, Body = body, Cashier = "u1" };
                var credit = Sale("CREDIT", 0m, ("p2", "Coffee", 2m, 30m));
                // L-c1 is the provisional id of the customer queued first, so the sale refers to a
                // customer that has no cloud id yet.
                credit.CustomerId = "L-c1";
                // The queue lives in a temp folder that is removed in finally.
                var q = new OfflineQueue(dir, null, null);
                // The void's path names the sale by its provisional number A-2, and command 4 is a
                // torn body that does not parse as JSON.
                q.Pending.AddRange(new[] {
                    Cmd(1, "customer", "/v1/customers", "L-c1", "{\"name\":\"Omar\"}"),
                    Cmd(2, "sale", "/v1/sales", "A-2", JsonText.Write(CloudMap.SaleRequest(credit, "", DateTimeOffset.Now))),
                    Cmd(3, "void", "/v1/sales/A-2/void", "A-3", "{\"reason\":\"wrong\"}"),
                    Cmd(4, "sale", "/v1/sales", "A-4", "{\"kind\":\"SALE\",\"lines\":["),
                    Cmd(5, "sale", "/v1/sales", "A-5", "{}") });

                // Run sends the commands in order. The sale goes out with the new customer's cloud
                // id, and the void's path gets the sale's final number. The torn body is refused,
                // and the run stops there.
                var r = OfflineReplay.Run(q, api, DateTimeOffset.Now, null);
                Assert.Equal(3, r.Done);
                Assert.Equal(ReplayStop.Refused, r.Stop);
                Assert.Equal("A-4", r.Failed.Provisional);
                // The refused command moves to the failed list carrying the cloud's code bad_json.
                Assert.Equal("bad_json", Assert.Single(q.Failed).Code);
                // Command 5 stays first in line and shows no attempts, so it was never sent.
                Assert.Equal("A-5", q.First.Provisional);
                Assert.Equal(0, q.First.Attempts);

                // MappedCustomer and TryFinal read back the ids the run learned, and the cloud
                // shows the sale under the real customer, charged and then voided.
                string cid = q.MappedCustomer("L-c1");
                Assert.True(q.TryFinal("A-2", out long no));
                Assert.Equal(cid, JsonText.Str(api.SaleByNo(no), "customer"));
                Assert.Equal(new[] { "CHARGE", "VOID" }, api.Statement(cid).Entries.ConvertAll(e => e.Type));
            }
            finally { cloud.Stop(); if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        // A sale answered offline keeps its local receipt through the queue file; no receipt,
        // or one that cannot be read, gives none.
        [Fact]
        public void AQueuedSaleGivesBackItsLocalReceipt()
        {
            // Money and quantities are stored as integers: paid 5000 is 50, qty 2000 is 2 and
            // price 1500 is 15, so the total is 2 × 15 = 30.
            var cmd = new OfflineCommand { Seq = 7, Kind = OfflineCommand.Sale, Provisional = OfflineNumbers.Provisional("A", 7),
                Receipt = "{\"kind\":\"SALE\",\"provisional\":\"A-7\",\"offline\":true,\"at\":\"2026-12-14T10:05:00+02:00\",\"tender\":\"CASH\"," +
                    "\"paid\":5000,\"cashier_name\":\"Sami\",\"lines\":[{\"pid\":\"p1\",\"name\":\"Tea\",\"qty\":2000,\"price\":1500}]}" };
            // The command goes through ToJson and FromJson first, so the receipt must survive a
            // trip through the queue file.
            var s = OfflineCommand.FromJson(JsonText.Parse(JsonText.Write(cmd.ToJson()))).LocalReceipt();
            // The time comes back as the clock time written in at, 10:05, with no conversion for
            // its offset.
            Assert.Equal(("A-7", true, "Sami", new DateTime(2026, 12, 14, 10, 5, 0), 30m, 50m), (s.Provisional, s.Offline, s.Cashier, s.Time, s.Total, s.Paid));
            Assert.Equal("p1 Tea 2", string.Join(";", s.Lines.Select(l => l.ProductId + " " + l.Name + " " + l.Qty)));
            // Without a receipt, or with one that does not parse, the result is null rather than a
            // partial sale.
            Assert.Null(new OfflineCommand { Kind = OfflineCommand.Sale }.LocalReceipt());
            Assert.Null(new OfflineCommand { Kind = OfflineCommand.Sale, Receipt = "{\"kind\":\"SALE\",\"lines\":[" }.LocalReceipt());
        }

        // ---------------------------------------------------------------- desktop group sync

        sealed class MemFiles : ISyncFiles
        {
            /// <summary>
            /// Files live in a dictionary keyed by path; Read gives null for a missing name, and
            /// Append starts from empty.
            /// </summary>
            public readonly Dictionary<string, string> F = new Dictionary<string, string>();
            public string Read(string name) => F.TryGetValue(name, out var t) ? t : null;
            public void Write(string name, string text) => F[name] = text;
            public void Append(string name, string text) => F[name] = (Read(name) ?? "") + text;
            public List<string> List(string folder)
            {
                var l = new List<string>();
                // List returns every name below folder/, nested ones included, with the folder
                // prefix cut off.
                foreach (var k in F.Keys) if (k.StartsWith(folder + "/")) l.Add(k.Substring(folder.Length + 1));
                return l;
            }
        }

        /// <summary>
        /// Stock moves add the delta straight onto the product, every capability is allowed and
        /// saves do nothing, so sync results can be read directly from Products and Sales.
        /// </summary>
        sealed class MemStore : ISyncStore
        {
            public List<Product> Products { get; } = new List<Product>();
            public List<Sale> Sales = new List<Sale>();
            /// <summary>
            /// The change runs under a lock on the store object itself.
            /// </summary>
            public void Locked(Action change) { lock (this) change(); }
            public void SaveProducts() { }
            public Product AddProduct(string preferId, string category)
            {
                // The id asked for is used as it stands, without a check against existing
                // products.
                var p = new Product { Id = preferId, Category = category };
                Products.Add(p);
                return p;
            }
            /// <summary>
            /// Own sales are those whose date falls from from to to, both days included.
            /// </summary>
            public List<Sale> OwnSales(DateTime from, DateTime to) => Sales.FindAll(s => s.Time.Date >= from.Date && s.Time.Date <= to.Date);
            public void MoveStock(Product p, decimal delta, string kind, string reference) { p.Stock += delta; }
            public void SetStock(Product p, decimal value, string reference) { p.Stock = value; }
            public byte[] ReadPicture(string file) => null;
            public string SavePicture(byte[] jpeg, string name) => name;
            public bool Allows(string cap) => true;
            public string Backup() => "backup-1";
        }

        /// <summary>
        /// Each desktop gets its own MemFiles, so no sync state is shared between desktops.
        /// </summary>
        static SyncClient Desk(CloudStandInServer s, MemStore store) => new SyncClient(new HttpCloudTransport(), store, new MemFiles(), s.BaseUrl);

        // SyncFields, SyncHistory, SyncMatch: a side without price tiers or stock sends no price2,
        // par or expiry, so its values leave ours; a pulled return puts stock back and is fitted for a side
        // without tables or loyalty; pairing matches by id, barcode, then name, each of theirs once.
        [Fact]
        public void SyncValuesSkipWhatASideLacksAndEachOfTheirsMatchesOnce()
        {
            var theirs = new Product { Id = "B1", Name = "Tea", Price = 16m, Expiry = new DateTime(2027, 3, 1) };
            var ours = new Product { Id = "A1", Name = "Tea", Price = 15m, Price2 = 14m, Par = 2m, Expiry = new DateTime(2027, 1, 1) };
            // With no price tiers or stock on their side, theirs sends no price2, par or expiry,
            // so only the price moves, from 15 to 16.
            SyncFields.ApplyTo(ours, SyncFields.Of(theirs, "", "", new SyncCaps { Price2 = false, Stock = false }), "");
            Assert.Equal((16m, 14m, 2m, new DateTime(2027, 1, 1)), (ours.Price, ours.Price2, ours.Par, ours.Expiry));

            var ret = new Sale { Kind = "RETURN", ReceiptNo = 9, RefNo = 4, Time = DateTime.Now, Table = "T4", PointsEarned = -3 };
            ret.Lines.Add(new SaleLine { ProductId = "A1", Name = "Tea", Qty = -2m, Price = 15m });
            // The return becomes a group history row, with each id mapped to G plus the local id,
            // and passes through JSON text as it would travel.
            var row = (Dictionary<string, object>)JsonText.Parse(JsonText.Write(SyncHistory.Of(ret, "dev-a", "Branch A", id => "G" + id)));
            // A returned quantity of -2 puts stock back: the delta for GA1 is +2000 in
            // thousandths.
            Assert.Equal(2000, SyncHistory.StockDeltas(row)["GA1"]);
            // Fit strips the table and loyalty parts for a side without them and reports what it
            // skipped.
            Assert.Equal(new[] { "skip_tables", "skip_loyalty" }, SyncHistory.Fit(row, new SyncCaps { Tables = false, Loyalty = false }));
            // Mapping G ids back by dropping the first letter gives A1; the table comes back empty
            // and the points 0.
            var back = SyncHistory.ToSale(row, gid => gid.Substring(1));
            Assert.Equal(("RETURN", 4, "", 0L, "A1", -2m), (back.Kind, back.RefNo, back.Table, back.PointsEarned, back.Lines[0].ProductId, back.Lines[0].Qty));

            SyncMatch.Item I(string id, string bc, string name) => new SyncMatch.Item { Id = id, Barcode = bc, Name = name };
            // Pairs by id, then barcode, then name. G2 pairs by id, L1 with G1 by barcode once its
            // leading space is trimmed, and L3 with G3 by name, ignoring case and extra spaces. L4
            // has the same name, but G3 is already taken, so L4 is kept.
            var m = SyncMatch.Match(new[] { I("G2", "", "Coffee"), I("L1", " 111", "Tea"), I("L3", "", " cola  ZERO"), I("L4", "", "Cola Zero") },
                new[] { I("G1", "111", "Black tea"), I("G2", "", "Coffee"), I("G3", "", "Cola zero") });
            Assert.Equal((1, 1, 1, 1), (m.ById, m.ByBarcode, m.ByName, m.Kept));
            Assert.Equal(new[] { "G2->G2", "L1->G1", "L3->G3" }, m.Map.Select(kv => kv.Key + "->" + kv.Value).OrderBy(s => s));
        }

        // Start a group, a join code, preview, join, push, pull, status, leave, remove a member.
        [Fact]
        public void DesktopsShareProductsInAGroup()
        {
            var cloud = StartCloud();
            try
            {
                var a = new MemStore();
                a.Products.Add(new Product { Id = "A1", Name = "Tea", Category = "Drinks", Price = 15m, Barcode = "111", Stock = 10m, Par = 1m });
                a.Products.Add(new Product { Id = "A2", Name = "Cake", Category = "Bakery", Price = 40m, Stock = 5m, Par = 1m });
                var master = Desk(cloud, a);
                // Start makes this desktop the master of a new group, and its first Run completes
                // the initial sync and sets Init.
                master.Start("Main shop", "");
                Assert.True(master.IsMaster && master.InGroup);
                Assert.True(master.Run());
                Assert.True(master.Init);

                var b = new MemStore();
                b.Products.Add(new Product { Id = "B7", Name = "Tea", Category = "Drinks", Price = 14m, Barcode = "111" });
                var member = Desk(cloud, b);
                string code = JsonText.Str(master.NewCode(), "code");
                // Preview counts the group's 2 products and 1 match, B7 by barcode 111, before the
                // member joins.
                var preview = member.Preview(code);
                Assert.Equal(2, JsonText.Long(preview, "products"));
                Assert.Equal(1, JsonText.Long(preview, "matched"));
                member.Join(code, "Branch");
                Assert.Equal("Main shop", member.GroupName);
                // The member's first run adopts the group: B7 takes the group's price and Cake
                // arrives with the master's stock, leaving 2 products.
                Assert.True(member.Run(), member.LastError);
                Assert.True(member.Init);
                Assert.Equal(2, b.Products.Count);
                Assert.Equal(15m, b.Products.Find(p => p.Id == "B7").Price);          // matched by barcode, the group's price
                Assert.Equal(5m, b.Products.Find(p => p.Name == "Cake").Stock);

                // The master changes a price; the member pulls it. The member's new product reaches the master.
                a.Products[1].Price = 45m;
                b.Products.Add(new Product { Id = "B9", Name = "Juice", Category = "Drinks", Price = 20m });
                // Three runs in this order carry the changes both ways: the master pushes the
                // price, the member pulls it and pushes Juice, and the master pulls Juice.
                Assert.True(master.Run());
                Assert.True(member.Run(), member.LastError);
                Assert.True(master.Run());
                Assert.Equal(45m, b.Products.Find(p => p.Name == "Cake").Price);
                Assert.Contains(a.Products, p => p.Name == "Juice" && p.Price == 20m);
                Assert.Equal(2, JsonText.Arr(master.Status(), "members").Count);

                // Leaving takes the member off the master's member list.
                member.Leave();
                Assert.False(member.InGroup);
                Assert.Single(JsonText.Arr(master.Status(), "members"));

                var c = new MemStore();
                var third = Desk(cloud, c);
                third.Join(JsonText.Str(master.NewCode(), "code"), "Kiosk");
                string id = third.Member;
                // Once the master removes this member, its next Run fails, it leaves the group and
                // it sets the removed flag.
                master.RemoveMember(id);
                Assert.False(third.Run());
                Assert.False(third.InGroup);
                Assert.Equal("1", third.Get("removed"));
            }
            finally { cloud.Stop(); }
        }
        // A pause the group reports holds the member (first sync included); a desktop that
        // leaves and joins another group brings none of the old group's own-sale counts along.
        [Fact]
        public void APausedGroupHoldsAndARejoinStartsClean()
        {
            var cloud = StartCloud();
            try
            {
                var a = new MemStore();
                a.Products.Add(new Product { Id = "1", Name = "Tea", Barcode = "111", Stock = 10m });
                var master = Desk(cloud, a);
                master.Start("G1", "");
                master.Run();
                var m = new MemStore();
                m.Products.Add(new Product { Id = "L1", Name = "Tea", Barcode = "111" });
                m.Products.Add(new Product { Id = "L2", Name = "Mint" });
                var member = Desk(cloud, m);
                member.Join(JsonText.Str(master.NewCode(), "code"), "M");
                var g1 = cloud.Sync.Groups[master.Group];
                // The hook pauses the group halfway through the member's first run, at the push
                // stage.
                member.OnProgress = p => { if (p.Stage == "push") g1.Paused = "not_licensed"; };
                member.Run();
                // The pause stops the run before the first sync completes, so Init stays false.
                Assert.Equal("not_licensed", member.Paused);
                Assert.False(member.Init);
                member.OnProgress = null;
                g1.Paused = "";
                Assert.True(member.Run(), member.LastError);
                Assert.True(member.Init);
                // A pause reported after the first sync holds later runs as well.
                g1.Paused = "not_licensed";
                Assert.False(member.Run());
                Assert.Equal("not_licensed", member.Paused);
                g1.Paused = "";

                // The member sells 2 teas; the master counts 20 before it hears of that sale.
                m.Sales.Add(new Sale { Kind = "SALE", ReceiptNo = 1, Time = DateTime.Now, Lines = { new SaleLine { ProductId = "L1", Name = "Tea", Qty = 2m, Price = 15m } } });
                Assert.True(member.Run(), member.LastError);
                a.Products[0].Stock = 20m;
                Assert.True(master.Run());
                Assert.True(member.Run(), member.LastError);
                // The member ends at the master's 20 less its own 2, so its uncounted sale is
                // taken off the pulled value.
                Assert.Equal(18m, m.Products.Find(p => p.Id == "L1").Stock);

                // Three days on, off to another group whose master holds product "1" as well.
                member.Leave();
                // Three days later the member joins a second group whose product 1 carries the
                // same name and barcode as L1.
                Host.Clock = new ShiftedClock(TimeSpan.FromDays(3));
                var b = new MemStore();
                b.Products.Add(new Product { Id = "1", Name = "Tea", Barcode = "111", Stock = 50m });
                var master2 = Desk(cloud, b);
                master2.Start("G2", "");
                master2.Run();
                member.Join(JsonText.Str(master2.NewCode(), "code"), "M");
                Assert.True(member.Run(), member.LastError);
                b.Products[0].Stock = 60m;
                Assert.True(master2.Run());
                Assert.True(member.Run(), member.LastError);
                // The member ends at 60, the new master's count, with nothing taken off for the
                // sale made in the first group.
                Assert.Equal(60m, m.Products.Find(p => p.Id == "L1").Stock);
            }
            finally { cloud.Stop(); Host.Reset(); ServerClock.Reset(); }
        }
        // After a restore the member waits; taking the group puts back the group's values
        // and products; keeping the restore sends it on.
        [Fact]
        public void ARestoredDesktopWaitsThenTakesOrKeeps()
        {
            var cloud = StartCloud();
            try
            {
                var a = new MemStore();
                a.Products.Add(new Product { Id = "A1", Name = "Tea", Price = 15m, Barcode = "111" });
                a.Products.Add(new Product { Id = "A2", Name = "Cake", Price = 40m });
                var master = Desk(cloud, a);
                master.Start("Main", "");
                master.Run();
                var m = new MemStore();
                var member = Desk(cloud, m);
                member.Join(JsonText.Str(master.NewCode(), "code"), "M");
                Assert.True(member.Run(), member.LastError);

                // An old backup comes back: Tea at 9, no Cake.
                m.Products.RemoveAll(p => p.Name == "Cake");
                m.Products[0].Price = 9m;
                // After MarkRestored a Run does not sync, and Paused shows PausedRestored until
                // TakeGroupAfterRestore or KeepRestored is called.
                member.MarkRestored("backup of Monday");
                Assert.False(member.Run());
                Assert.Equal(SyncClient.PausedRestored, member.Paused);
                // Taking the group returns 2 here, sets Tea back to 15 and brings Cake back at 40.
                Assert.Equal(2, member.TakeGroupAfterRestore());
                Assert.Equal(15m, m.Products.Find(p => p.Name == "Tea").Price);
                Assert.Equal(40m, m.Products.Find(p => p.Name == "Cake").Price);
                Assert.True(member.Run(), member.LastError);

                m.Products.Find(p => p.Name == "Tea").Price = 11m;
                // Keeping the restore clears the pause at once, and the next runs carry the
                // member's 11 to the master.
                member.MarkRestored("");
                member.KeepRestored();
                Assert.Equal("", member.Paused);
                Assert.True(member.Run(), member.LastError);
                Assert.True(master.Run());
                Assert.Equal(11m, a.Products[0].Price);

                // Both change Tea's price, the master first: the member's edit is refused, the group's
                // value lands, and the loss is on the conflict list and the report until cleared.
                a.Products[0].Price = 17m;
                // The master's 17 reaches the group first, so the member's later 12 is refused on
                // its run.
                Assert.True(master.Run());
                m.Products.Find(p => p.Name == "Tea").Price = 12m;
                Assert.True(member.Run(), member.LastError);
                Assert.Equal(17m, m.Products.Find(p => p.Name == "Tea").Price);
                // Past its first field, the conflict row names the product, the field, and the
                // lost and winning values in hundredths, 1200 and 1700.
                Assert.Equal(new[] { "Tea", "price", "1200", "1700" }, Assert.Single(member.Conflicts()).Skip(1));
                // The report counts one conflict that the master won, and ClearReport empties both
                // the report and the conflict list.
                Assert.Equal("1", member.Report["conflict_master_won"][0]);
                member.ClearReport();
                Assert.Empty(member.Conflicts());
                Assert.Empty(member.Report);
            }
            finally { cloud.Stop(); }
        }
    }
}
