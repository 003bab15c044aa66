/*
 * A signed HTTP client for the till's cloud API. Every request passes through Build, which signs
 * it with the device key, a timestamp and a random nonce, then adds the session, idempotency and
 * client headers. Writes take one idempotency key per logical call, drawn from the sequence source
 * before the retry loop, so every resend carries the same key. The private Call loop makes up to
 * two transport attempts, plus one resync resend when the server-clock answer is trusted and marks
 * a skew refusal. Login stores the session that later Builds attach, and Logout clears it.
 * Registration and health probes take their own paths, and the closing classes hold parsed
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>
    /// Only LastRequest is held per thread; Session, CarriesApprovals, the timeouts and Calls are
    /// shared by every thread using the instance.
    /// </summary>
    public sealed class CloudClient : ICloudApi
    {
        /// <summary>
        /// Sent in HeaderClient on every Build and as client_version in the registration body.
        /// </summary>
        public const string ClientVersion = "6.2.0";
        public const string HeaderSession = "X-Till-Session";
        public const string HeaderClient  = "X-SolsaTec-Client";
        public const string HeaderIdem    = "Idempotency-Key";

        public readonly ICloudTransport Transport;
        public readonly CloudIdentity Identity;
        /// <summary>
        /// Empty means no session header is sent; Login sets it and Logout resets it to empty.
        /// </summary>
        public string Session { get; set; }
        // Per-thread.
        private readonly ThreadLocal<CloudRequest> _lastRequest = new ThreadLocal<CloudRequest>();
        /// <summary>
        /// Set by Call before each send, so after a transport failure it still holds the request
        /// that failed; the health probes do not touch it.
        /// </summary>
        public CloudRequest LastRequest { get { return _lastRequest.Value; } set { _lastRequest.Value = value; } }
        /// <summary>
        /// Build picks WriteTimeoutMs whenever an idempotency key is present, otherwise
        /// ReadTimeoutMs; the health probes override both with 3000.
        /// </summary>
        public int ReadTimeoutMs = 4000;
        public int WriteTimeoutMs = 6000;
        /// <summary>
        /// Invoked once per write to number its idempotency key, so each logical write consumes one
        /// value.
        /// </summary>
        private readonly SequenceSource _seq;
        /// <summary>
        /// Counts every send made by Call, including the second transport attempt and the skew
        /// resync, not logical calls.
        /// </summary>
        public int Calls;
        // When set, every Build() carries the approvals header. Off by default.
        public bool CarriesApprovals;
        public const string HeaderApprovals = "X-Till-Approvals";
        public const string HeaderOffline = "X-Till-Offline";

        public CloudClient(ICloudTransport transport, CloudIdentity identity, SequenceSource seq)
        {
            Transport = transport; Identity = identity; _seq = seq; Session = "";
        }

        /// <summary>
        /// Sixteen fresh random bytes per Build, so a resend never reuses the nonce of an earlier
        /// attempt.
        /// </summary>
        public static string NewNonce()
        {
            byte[] b = new byte[16]; Host.Random.GetBytes(b);
            return TillSigning.Hex(b);
        }

        /// <summary>
        /// The signature covers the uppercased method, the path as given, the final body bytes, the
        /// timestamp and the nonce. Headers are written afterwards in a fixed order, so later
        /// writes replace earlier ones of the same name. Example: Build("post", "/v1/sales", obj,
        /// "k") yields method POST, a JSON body and a 6000 ms timeout.
        /// </summary>
        public CloudRequest Build(string method, string path, object body, string idemKey)
        {
            CloudRequest r = new CloudRequest();
            r.Method = method.ToUpperInvariant(); r.Path = path;
            // Null becomes an empty body, a byte array is used as is, a string is UTF-8 encoded,
            // and any other object is written as JSON and then encoded.
            r.Body = body == null ? new byte[0] : (body is byte[] ? (byte[])body : Encoding.UTF8.GetBytes(body is string ? (string)body : JsonText.Write(body)));
            // Delete has no body but carries a key, so it still gets the write timeout.
            r.TimeoutMs = idemKey != null ? WriteTimeoutMs : ReadTimeoutMs;
            long ts = ServerClock.UnixNow(Host.Clock.UtcNow);
            foreach (KeyValuePair<string, string> kv in TillSigning.SignHeaders(Identity.Key, Identity.Device, r.Method, path, r.Body, ts, NewNonce()))
                r.Headers[kv.Key] = kv.Value;
            // A session is attached only after Login has stored a non-empty one.
            if (!string.IsNullOrEmpty(Session)) r.Headers[HeaderSession] = Session;
            if (idemKey != null) r.Headers[HeaderIdem] = idemKey;
            r.Headers[HeaderClient] = ClientVersion;
            // The offline-approvals negotiation, only when enabled.
            if (CarriesApprovals) r.Headers[HeaderApprovals] = "1";
            return r;
        }

        /// <summary>
        /// Only GET goes without an idempotency key; DELETE is treated as a write like the
        /// body-carrying verbs.
        /// </summary>
        public object Get(string path) { return Call("GET", path, null, false); }
        public object Post(string path, object body) { return Call("POST", path, body, true); }
        public object Put(string path, object body) { return Call("PUT", path, body, true); }
        public object Patch(string path, object body) { return Call("PATCH", path, body, true); }
        public object Delete(string path) { return Call("DELETE", path, null, true); }

        private object Call(string method, string path, object body, bool write)
        {
            // The key is drawn once, outside the retry loop, so both transport attempts and any
            // resync resend share it.
            string key = write ? Idempotency.KeyFor(Identity.Device, _seq()) : null;
            return Call(method, path, body, key, null);
        }
        // Replay a previously captured write (same key, same exact body bytes, same extra
        // headers). The device identity is unchanged, so the server dedupes it exactly like a
        // normal retry.
        public object CallWithKey(string method, string path, string bodyJson, string key,
            IDictionary<string, string> extraHeaders)
        {
            // The string body is UTF-8 encoded byte for byte, with no re-serialisation.
            return Call(method, path, bodyJson, key, extraHeaders);
        }
        /// <summary>
        /// At most three sends happen. The loop makes two transport attempts, and one skew refusal
        /// can give back an attempt by decrementing the counter. Example: attempt 0 is refused for
        /// skew and repeated, then fails in transport, and attempt 1 also fails. That is three
        /// sends, ending in a CloudException wrapping the last transport error.
        /// </summary>
        private object Call(string method, string path, object body, string key, IDictionary<string, string> extraHeaders)
        {
            CloudTransportException lastEx = null;
            bool resynced = false;
            bool neverSent = true;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Rebuild each attempt so the timestamp/nonce/signature are fresh.
                CloudRequest req = Build(method, path, body, key);
                // Extra headers are applied after signing and replace any built header of the same
                // name, for example Content-Type for picture uploads; they are not inputs to
                // SignHeaders.
                if (extraHeaders != null)
                    foreach (KeyValuePair<string, string> kv in extraHeaders) req.Headers[kv.Key] = kv.Value;
                // Recorded before the send, so callers can inspect the exact request even when
                // Transport.Send throws.
                LastRequest = req; Calls++;
                CloudResponse resp;
                try { resp = Transport.Send(Identity.ApiBase, req); }
                catch (CloudTransportException x)
                {
                    // neverSent is sticky: one attempt that may have arrived keeps it false for
                    // the rest of the call. Example: NotSent true on attempt 0, then false on
                    // attempt 1, marks the second request as possibly sent.
                    lastEx = x;
                    // Only a request that provably never left is marked as never sent; a read
                    // timeout may still have reached the server, so the idempotency key is the
                    // sole double-post defence there.
                    neverSent = neverSent && x.NotSent;
                    req.NeverSent = neverSent;
                    continue;
                }
                // Only a trusted clock reading may trigger the resync; an untrusted one lets a
                // skew refusal fall through to the status checks below.
                bool trusted = ServerClock.Learn(resp.Headers, Host.Clock.UtcNow);
                if (!resynced && trusted && ServerClock.IsSkewRefusal(resp))
                {
                    // Exactly ONE resync-retry for skew refusals; the resynced signature is fresh.
                    resynced = true; attempt--; continue;
                }
                // An empty 2xx body returns null. A replayed answer that is a JSON object is
                // tagged with _replay, which CloudSaleResult.Parse turns into Replay; arrays and
                // scalars are returned untagged.
                if (resp.Status >= 200 && resp.Status < 300)
                {
                    object o = resp.Body.Length == 0 ? null : JsonText.Parse(resp.Body);
                    Dictionary<string, object> od = o as Dictionary<string, object>;
                    if (od != null && resp.Replay) od["_replay"] = true;
                    return o;
                }
                // Any non-2xx answer that is not a handled skew refusal throws at once, 5xx
                // included, with no second attempt.
                throw CloudException.From(resp);   // non-transport failure: no retry
            }
            // Reached only when both attempts ended in transport exceptions, since every response
            // either returns or throws above.
            throw new CloudException(lastEx);      // both transport attempts failed
        }

        // --- pairing (unauthenticated) ---
        public static CloudIdentity Register(ICloudTransport t, string apiBase, string code, string machineCode,
            string name, string os, string tillId)
        {
            // Built by hand instead of through Build: no signature, session or idempotency key, a
            // fixed 8000 ms timeout, and an explicit JSON Content-Type.
            CloudRequest r = new CloudRequest();
            r.Method = "POST"; r.Path = "/v1/devices/register"; r.TimeoutMs = 8000;
            // The pairing code is trimmed, and null arguments are sent as empty strings.
            r.Body = Encoding.UTF8.GetBytes(JsonText.Write(JsonText.Obj()
                .Set("code", (code ?? "").Trim()).Set("machine_code", machineCode ?? "")
                .Set("name", name ?? "").Set("os", os ?? "").Set("client_version", ClientVersion)
                .Set("till_id", tillId ?? "")));
            r.Headers["Content-Type"] = "application/json; charset=utf-8"; r.Headers[HeaderClient] = ClientVersion;
            CloudResponse resp;
            // Transport failure is wrapped in CloudException, so callers see one exception type
            // for every registration failure.
            try { resp = t.Send(apiBase, r); } catch (CloudTransportException x) { throw new CloudException(x); }
            if (resp.Status < 200 || resp.Status >= 300) throw CloudException.From(resp);
            object z = JsonText.Parse(resp.Body);
            CloudIdentity id = new CloudIdentity();
            // Trailing slashes are trimmed so that paths such as /v1/... join without doubling.
            id.ApiBase = (apiBase ?? "").TrimEnd('/');
            id.Device = JsonText.Str(z, "device"); id.Tenant = JsonText.Str(z, "tenant");
            // Branch and role fall back to main and till when the answer omits them.
            id.Branch = JsonText.Str(z, "branch", "main"); id.Role = JsonText.Str(z, "role", "till");
            id.Secret = TillSigning.FromHex(JsonText.Str(z, "secret"));   // materials arrive EXACTLY ONCE
            id.Name = name ?? "";
            // A 2xx answer whose fields fail the identity's Paired check is still rejected, with
            // the parsed answer attached.
            if (!id.Paired) throw new CloudException(resp.Status, "bad_register", "رد التسجيل ناقص", "Incomplete registration answer", z);
            return id;
        }

        // --- /health --- (skew-aware; transport failure = not reachable, NEVER a financial refusal)
        public bool Reachable()
        {
            // Any HTTP response, including 4xx or 5xx, counts as reachable; only a transport
            // exception returns false. It sends once, with no resync, and still lets the clock
            // learn from the headers.
            CloudRequest r = Build("GET", "/v1/health", null, null); r.TimeoutMs = 3000;
            try { ServerClock.Learn(Transport.Send(Identity.ApiBase, r).Headers, Host.Clock.UtcNow); return true; }
            catch (CloudTransportException) { return false; }
        }

        // Besides up and down, health reports a revoked device and a required upgrade.
        public const string HealthUp = "up";
        public const string HealthDown = "down";
        public const string HealthRevoked = "revoked";
        public const string HealthUpgrade = "upgrade_required";

        /// <summary>
        /// True only for the up state; revoked, upgrade_required and down all give false.
        /// </summary>
        public bool Health() { return HealthState() == HealthUp; }

        /// <summary>
        /// Checks run in order. 426 means upgrade required. A 403 whose error.code is revoked, or a
        /// 200 whose device is revoked, means revoked. A 200 with ok true means up, and everything
        /// else is down. Example: a 503 gives down. An unparsable body leaves body null rather than
        /// failing the probe.
        /// </summary>
        public string HealthState()
        {
            CloudRequest r = Build("GET", "/v1/health", null, null); r.TimeoutMs = 3000;
            try
            {
                CloudResponse resp = Transport.Send(Identity.ApiBase, r);
                // A trusted skew refusal gets one freshly signed resend; the clock does not learn
                // from that second answer.
                if (ServerClock.Learn(resp.Headers, Host.Clock.UtcNow) && ServerClock.IsSkewRefusal(resp))
                {
                    r = Build("GET", "/v1/health", null, null); r.TimeoutMs = 3000;
                    resp = Transport.Send(Identity.ApiBase, r);
                }
                if (resp.Status == 426) return HealthUpgrade;
                object body = null;
                try { body = JsonText.Parse(resp.Body); } catch (FormatException) { }
                if (resp.Status == 403 && JsonText.Str(JsonText.Get(body, "error"), "code") == HealthRevoked) return HealthRevoked;
                if (resp.Status == 200 && JsonText.Str(body, "device") == HealthRevoked) return HealthRevoked;
                return resp.Status == 200 && JsonText.Bool(body, "ok") ? HealthUp : HealthDown;
            }
            catch (CloudTransportException) { return HealthDown; }
            catch (FormatException) { return HealthDown; }
        }

        // --- authentication ---
        public CloudLogin Login(string user, string password, string card)
        {
            // Goes through Post, so the login is signed, carries an idempotency key and includes
            // any existing session.
            object z = Post("/v1/till/login", JsonText.Obj().Set("user", user ?? "").Set("password", password ?? "").Set("card", card ?? ""));
            CloudLogin l = new CloudLogin();
            l.Session = JsonText.Str(z, "session");
            object u = JsonText.Get(z, "user");
            l.UserId = JsonText.Str(u, "id"); l.Name = JsonText.Str(u, "name");
            l.Role = JsonText.Str(u, "role"); l.Perms = JsonText.Str(u, "perms");
            l.Shift = JsonText.Str(z, "shift");
            // The session is stored only after a successful answer; a failed login throws and
            // leaves the previous session in place.
            Session = l.Session;
            return l;
        }
        public void Logout()
        {
            // The session is cleared even when the request throws, and the exception still
            // propagates.
            try { Post("/v1/till/logout", JsonText.Obj()); } finally { Session = ""; }
        }
        // Supervisor approval. 404/405 means an older cloud and returns null; every other
        // failure is rethrown.
        public string Approve(string user, string password, string card, string right)
        {
            try
            {
                // Send both compatible password field names.
                string approval = JsonText.Str(Post("/v1/till/approve", JsonText.Obj()
                    .Set("user", user ?? "").Set("manager_password", password ?? "")
                    .Set("password", password ?? "").Set("card", card ?? "").Set("right", right ?? "")), "approval");
                // An empty approval string is also reported as null, the same as the older-cloud
                // case.
                return approval.Length > 0 ? approval : null;
            }
            catch (CloudException x) { if (x.Status == 404 || x.Status == 405) return null; throw; }
        }

        // --- bundle (the entire org-scoped snapshot + changes head) ---
        public CloudBundle Bundle()
        {
            return CloudBundle.Parse(this.Get("/v1/till/bundle"));
        }

        // --- push tail (universal event queue) ---
        // /v1/changes/peek is the cheap "has anything changed?" probe; /v1/till/bundle carries
        // the same head but returns the whole snapshot.
        public long ChangesHead(long after)
        {
            // Returns -1 both when change_id is missing from the answer and when the endpoint
            // answers 404 or 405.
            try { return JsonText.Long(this.Get("/v1/changes/peek?after=" + after.ToString(CultureInfo.InvariantCulture)), "change_id", -1); }
            catch (CloudException x) { if (x.Status == 404 || x.Status == 405) return -1; throw; }
        }
        public CloudChanges Changes(long after)
        {
            object z = this.Get("/v1/changes?after=" + after.ToString(CultureInfo.InvariantCulture));
            CloudChanges c = new CloudChanges();
            c.Head = JsonText.Long(z, "change_id");
            // Entries that are not JSON objects are skipped, so Items may hold fewer entries than
            // the feed carried.
            foreach (object o in JsonText.Arr(z, "changes"))
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d != null) c.Items.Add(d);
            }
            return c;
        }

        // --- sales ---
        public CloudSaleResult Sell(Sale sale, string shift)
        {
            // The sale's timestamp comes from Host.Clock.NowOffset at send time, not from the
            // Sale.
            return CloudSaleResult.Parse(this.Post("/v1/sales", CloudMap.SaleRequest(sale, shift, Host.Clock.NowOffset)));
        }
        public CloudSaleResult Return(long refNo, List<SaleLine> lines, string tender, string shift)
        {
            // Returns post to the same /v1/sales endpoint as sales; only the body built by
            // CloudMap.ReturnRequest distinguishes them.
            return CloudSaleResult.Parse(this.Post("/v1/sales", CloudMap.ReturnRequest(refNo, lines, tender, shift, Host.Clock.NowOffset)));
        }
        public CloudSaleResult Void(long no, string reason)
        {
            return CloudSaleResult.Parse(this.Post("/v1/sales/" + no.ToString(CultureInfo.InvariantCulture) + "/void",
                JsonText.Obj().Set("at", Stamps.Iso(Host.Clock.NowOffset)).Set("reason", reason ?? "")));
        }
        public Dictionary<string, object> SaleByNo(long no)
        {
            // Yields null when the answer is not a JSON object.
            return this.Get("/v1/sales/" + no.ToString(CultureInfo.InvariantCulture)) as Dictionary<string, object>;
        }
        public Dictionary<string, object> SaleByNumber(string number)
        {
            // The receipt number is trimmed and escaped as one path segment under the same
            // /v1/sales/ prefix as SaleByNo.
            return this.Get("/v1/sales/" + Uri.EscapeDataString((number ?? "").Trim())) as Dictionary<string, object>;
        }
        public CloudSales Sales(DateTime from, DateTime to, string cursor, int limit)
        {
            // Only the calendar date of from and to is sent, and limit is clamped to 1..200.
            // Example: 0 becomes 1 and 500 becomes 200.
            string path = "/v1/sales?from=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                "&to=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&limit=" + Math.Max(1, Math.Min(200, limit)).ToString(CultureInfo.InvariantCulture);
            // Pass back the previous page's Next as the cursor; null or empty sends no cursor
            // parameter.
            if (!string.IsNullOrEmpty(cursor)) path += "&cursor=" + Uri.EscapeDataString(cursor);
            object z = this.Get(path);
            CloudSales s = new CloudSales();
            s.Next = JsonText.Str(z, "next", null);
            foreach (object o in JsonText.Arr(z, "items"))
            {
                // Receipts that CloudMap cannot turn into a Sale are dropped from the page.
                Sale sh = CloudMap.ReceiptToSale(o);
                if (sh != null) s.Items.Add(sh);
            }
            return s;
        }

        // --- customers / credit ledger ---
        public Customer CustomerCreate(string name, string phone, string note, string taxNo, bool wholesale)
        {
            return CloudMap.CustomerFromJson(this.Post("/v1/customers", JsonText.Obj().Set("name", name ?? "")
                .Set("phone", phone ?? "").Set("note", note ?? "").Set("tax_no", taxNo ?? "").Set("wholesale", wholesale)));
        }
        public decimal Payment(string cid, decimal amount, string note)
        {
            // Amounts go over the wire as whole piastres via Money.ToPiastres, and the returned
            // balance is converted back the same way.
            return Money.FromPiastres(JsonText.Long(this.Post("/v1/customers/" + Uri.EscapeDataString(cid) + "/payments",
                JsonText.Obj().Set("amount", Money.ToPiastres(amount)).Set("note", note ?? "").Set("at", Stamps.Iso(Host.Clock.NowOffset))), "balance"));
        }
        public CloudStatement Statement(string cid)
        {
            object z = this.Get("/v1/customers/" + Uri.EscapeDataString(cid) + "/statement");
            CloudStatement s = new CloudStatement();
            s.Balance = Money.FromPiastres(JsonText.Long(z, "balance"));
            Customer c = CloudMap.CustomerFromJson(JsonText.Get(z, "customer"));
            // Every ledger entry is mapped with the single customer parsed from the statement.
            foreach (object o in JsonText.Arr(z, "entries")) s.Entries.Add(CloudMap.CreditFromJson(o, c));
            return s;
        }

        // --- shifts ---
        public CloudShift ShiftOpen(decimal floatAmount)
        {
            // The posted float is in piastres, and the answer's nested shift object is what gets
            // parsed.
            return CloudShift.Parse(JsonText.Get(this.Post("/v1/shifts/open", JsonText.Obj().Set("float", Money.ToPiastres(floatAmount)).Set("at", Stamps.Iso(Host.Clock.NowOffset))), "shift"));
        }
        public CloudShift ShiftGet(string id) { return CloudShift.Parse(this.Get("/v1/shifts/" + ShiftPath(id))); }
        public Dictionary<string, object> ShiftCash(string id, bool cashIn, decimal amount, string note)
        {
            // cashIn selects IN or OUT; the amount is always sent as given, converted to piastres.
            return this.Post("/v1/shifts/" + ShiftPath(id) + "/cash", JsonText.Obj()
                .Set("kind", cashIn ? "IN" : "OUT").Set("amount", Money.ToPiastres(amount)).Set("note", note ?? "").Set("at", Stamps.Iso(Host.Clock.NowOffset))) as Dictionary<string, object>;
        }
        public CloudShift ShiftClose(string id, decimal counted)
        {
            return CloudShift.Parse(JsonText.Get(this.Post("/v1/shifts/" + ShiftPath(id) + "/close", JsonText.Obj().Set("counted", Money.ToPiastres(counted)).Set("at", Stamps.Iso(Host.Clock.NowOffset))), "shift"));
        }
        // The shift id is escaped like every other path segment.
        public static string ShiftPath(string id) { return Uri.EscapeDataString(id ?? ""); }

        // --- products (POST/PUT upserts, DELETE, and picture sync) ---
        // Server mutation methods: POST create, PUT update, DELETE delete.
        public Dictionary<string, object> ProductCreate(Dictionary<string, object> product) { return this.Post("/v1/products", product) as Dictionary<string, object>; }
        public Dictionary<string, object> ProductUpdate(string pid, Dictionary<string, object> product) { return this.Put("/v1/products/" + Uri.EscapeDataString(pid), product) as Dictionary<string, object>; }
        public void ProductDelete(string pid) { this.Delete("/v1/products/" + Uri.EscapeDataString(pid)); }
        // Media is sent outside the JSON row, with a fresh idempotency key per picture sync.
        public Dictionary<string, object> ProductPicture(string pid, byte[] picture, string contentType)
        {
            // Calls the private Call directly so raw bytes go out unchanged, with their own
            // Content-Type overriding any built one. The key is drawn here exactly as for other
            // writes, a null picture sends an empty body, and a missing content type falls back to
            // application/octet-stream.
            Dictionary<string, string> media = new Dictionary<string, string>();
            media["Content-Type"] = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
            string key = Idempotency.KeyFor(Identity.Device, _seq());
            return this.Call("PUT", "/v1/products/" + Uri.EscapeDataString(pid) + "/picture", picture ?? new byte[0], key, media) as Dictionary<string, object>;
        }
        public Dictionary<string, object> ProductPictureDelete(string pid) { return this.Delete("/v1/products/" + Uri.EscapeDataString(pid) + "/picture") as Dictionary<string, object>; }
        /// <summary>
        /// The categories array is read from the answer's list field.
        /// </summary>
        public List<object> Categories() { return JsonText.Arr(this.Get("/v1/categories"), "list"); }
        public void PutCategories(List<object> list) { this.Put("/v1/categories", JsonText.Obj().Set("list", list)); }

        // --- settings ---
        public Dictionary<string, object> SettingsPatch(Dictionary<string, object> kv)
        {
            // The settings pairs are nested under kv instead of being sent as the top-level
            // object.
            return this.Patch("/v1/settings", JsonText.Obj().Set("kv", kv)) as Dictionary<string, object>;
        }

        // --- dashboard ---
        public Dictionary<string, object> Dashboard(string day)
        {
            // A null or empty day omits the date filter; otherwise day is appended to the query as
            // given.
            return this.Get("/v1/dashboard" + (string.IsNullOrEmpty(day) ? "" : "?date=" + day)) as Dictionary<string, object>;
        }
    }

    public sealed class CloudLogin
    {
        /// <summary>
        /// Every field starts empty, so missing answer fields read as empty strings.
        /// </summary>
        public string Session = "", UserId = "", Name = "", Role = "", Perms = "", Shift = "";
    }

    public sealed class CloudChanges
    {
        /// <summary>
        /// The change id the server reported as head, meant for the next Changes(after) call.
        /// </summary>
        public long Head;
        public List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();
    }

    public sealed class CloudSales
    {
        public string Next;
        public List<Sale> Items = new List<Sale>();
    }

    public sealed class CloudStatement
    {
        public decimal Balance;
        public List<CreditEntry> Entries = new List<CreditEntry>();
    }

    /// <summary>
    /// Delta and After are decoded from thousandths, not from piastres like the money fields.
    /// </summary>
    public sealed class CloudStockDelta { public string Pid = ""; public decimal Delta, After; }

    // POST /v1/sales and POST {id}/void both return this envelope.
    public sealed class CloudSaleResult
    {
        public long No, ChangeId, RefNo;
        public string Number = "", RefNumber = "", Kind = "", At = "";
        public decimal Total, Net, Vat, Service, Change, CreditAfter, Refund;
        public bool HasCreditAfter, Replay;
        public Sale Receipt;
        public List<CloudStockDelta> Stock = new List<CloudStockDelta>();

        /// <summary>
        /// Money fields are decoded from piastres and stock quantities from thousandths. At falls
        /// back to voided_at, so the void envelope fills it too. HasCreditAfter separates an absent
        /// credit_after from a zero balance, and Replay reflects the _replay tag added by Call.
        /// </summary>
        public static CloudSaleResult Parse(object d)
        {
            CloudSaleResult x = new CloudSaleResult();
            x.No = JsonText.Long(d, "no"); x.ChangeId = JsonText.Long(d, "change_id"); x.RefNo = JsonText.Long(d, "ref_no");
            x.Kind = JsonText.Str(d, "kind"); x.At = JsonText.Str(d, "at", JsonText.Str(d, "voided_at"));
            x.Number = JsonText.Str(d, "number"); x.RefNumber = JsonText.Str(d, "ref_number");
            x.Total = Money.FromPiastres(JsonText.Long(d, "total"));
            x.Net = Money.FromPiastres(JsonText.Long(d, "net")); x.Vat = Money.FromPiastres(JsonText.Long(d, "vat"));
            x.Service = Money.FromPiastres(JsonText.Long(d, "service")); x.Change = Money.FromPiastres(JsonText.Long(d, "change"));
            x.Refund = Money.FromPiastres(JsonText.Long(d, "refund"));
            x.HasCreditAfter = JsonText.Has(d, "credit_after");                  // credit sales only
            x.CreditAfter = Money.FromPiastres(JsonText.Long(d, "credit_after"));
            x.Replay = JsonText.Bool(d, "_replay");                    // set on an Idempotent-Replay: true envelope
            x.Receipt = CloudMap.ReceiptToSale(JsonText.Get(d, "receipt"));
            foreach (object o in JsonText.Arr(d, "stock"))
            {
                CloudStockDelta sd = new CloudStockDelta();
                sd.Pid = JsonText.Str(o, "pid"); sd.Delta = Money.FromThousandths(JsonText.Long(o, "delta")); sd.After = Money.FromThousandths(JsonText.Long(o, "after"));
                x.Stock.Add(sd);
            }
            return x;
        }
    }
}
