// Stand-in: a small replacement for the SolsaTec cloud API (not the real server), serving the
// paths CloudClient, TillEngine, OfflineReplay and SyncClient call, on 127.0.0.1 only.
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static SolsaTec.Stubs.Cloud.Wire;

namespace SolsaTec.Stubs.Cloud;

public sealed class CloudStandInServer
{
    public readonly Shop Shop;
    public readonly SyncHub Sync = new();
    readonly object _gate = new();
    readonly Dictionary<string, (int status, string body)> _idem = new();
    HttpListener _http;
    Thread _loop;
    public int Port { get; private set; }
    public string BaseUrl => "http://127.0.0.1:" + Port.ToString(Inv);
    /// <summary>Each request as "METHOD target status", for a reader of the console.</summary>
    public Action<string> Log;

    public CloudStandInServer(string seedJson, IEnumerable<string> pairingCodes)
    {
        Shop = new Shop((JsonObject)JsonNode.Parse(seedJson ?? DefaultSeed()), pairingCodes);
    }

    /// <summary>The small shop in seed.json, built into this assembly.</summary>
    public static string DefaultSeed()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("seed.json");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    public void Start(int port)
    {
        Port = port;
        _http = new HttpListener();
        _http.Prefixes.Add(BaseUrl + "/");
        _http.Start();
        _loop = new Thread(Loop) { IsBackground = true, Name = "cloud-stand-in" };
        _loop.Start();
    }

    public void Stop()
    {
        var h = _http; _http = null;
        try { h?.Stop(); h?.Close(); } catch (ObjectDisposedException) { }
        _loop?.Join(2000);
    }

    void Loop()
    {
        while (_http is { IsListening: true } h)
        {
            HttpListenerContext ctx;
            try { ctx = h.GetContext(); }
            catch (Exception) { break; }
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    sealed class Req
    {
        public string Method = "", Target = "", Path = "";
        public Dictionary<string, string> Query = new();
        public WebHeaderCollection Headers;
        public byte[] Body = Array.Empty<byte>();
        public string Type = "";
        public string Header(string k) => Headers[k] ?? "";
        public string Q(string k) => Query.TryGetValue(k, out var v) ? v : "";
        public JsonNode Json() => Parse(Encoding.UTF8.GetString(Body));
    }

    void Serve(HttpListenerContext ctx)
    {
        int status; string body; var extra = new Dictionary<string, string>();
        try
        {
            var q = ctx.Request;
            var req = new Req { Method = q.HttpMethod.ToUpperInvariant(), Target = q.RawUrl ?? "/", Headers = (WebHeaderCollection)q.Headers, Type = q.ContentType ?? "" };
            using (var ms = new MemoryStream()) { q.InputStream.CopyTo(ms); req.Body = ms.ToArray(); }
            int cut = req.Target.IndexOf('?');
            req.Path = cut < 0 ? req.Target : req.Target.Substring(0, cut);
            if (cut >= 0)
                foreach (var part in req.Target.Substring(cut + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    req.Query[Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                }
            lock (_gate) (status, body) = Answer(req, extra);
            Log?.Invoke(req.Method + " " + req.Target + " " + status.ToString(Inv));
        }
        catch (Exception x)
        {
            status = 500;
            body = new Refusal(500, "internal", "Stand-in failure: " + x.Message).Body().ToJsonString();
        }
        try
        {
            var r = ctx.Response;
            r.StatusCode = status;
            r.ContentType = "application/json; charset=utf-8";
            foreach (var kv in extra) r.Headers[kv.Key] = kv.Value;
            var bytes = Encoding.UTF8.GetBytes(body);
            r.ContentLength64 = bytes.Length;
            r.OutputStream.Write(bytes, 0, bytes.Length);
            r.Close();
        }
        catch (Exception) { }
    }

    /// <summary>Idempotent writes: a key seen before gets the first answer again.</summary>
    (int, string) Answer(Req req, Dictionary<string, string> extra)
    {
        var key = req.Header("Idempotency-Key");
        if (key.Length > 0 && _idem.TryGetValue(key, out var first))
        {
            extra["Idempotent-Replay"] = "true";
            return first;
        }
        int status = 200; string body;
        try { body = Route(req)?.ToJsonString(Out) ?? "{}"; }
        catch (Refusal r) { status = r.Status; body = r.Body().ToJsonString(Out); }
        if (key.Length > 0 && status != 401 && status < 500) _idem[key] = (status, body);
        return (status, body);
    }

    static Refusal Unsigned(string why) =>
        new Refusal(401, why == "clock skew" ? "clock_skew" : "bad_signature", "The request signature was refused: " + why, "التوقيع مرفوض",
            new JsonObject { ["what"] = why });

    /// <summary>HMAC-SHA256 over METHOD, target, ts, nonce and the body's SHA-256, keyed by SHA-256 of the secret (TillSigning).</summary>
    static void CheckSig(Req req, string secretHex, string id, string ts, string nonce, string sig)
    {
        if (id.Length == 0 || ts.Length == 0 || nonce.Length == 0 || sig.Length == 0) throw Unsigned("unsigned");
        if (!long.TryParse(ts, out var t)) throw Unsigned("bad ts");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t) > 120) throw Unsigned("clock skew");
        if (nonce.Length < 16 || nonce.Length > 64) throw Unsigned("bad nonce");
        var key = SHA256.HashData(Convert.FromHexString(secretHex));
        var msg = req.Method + "\n" + req.Target + "\n" + t.ToString(Inv) + "\n" + nonce + "\n" + Convert.ToHexString(SHA256.HashData(req.Body)).ToLowerInvariant();
        var want = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(msg)));
        if (!string.Equals(want, sig, StringComparison.OrdinalIgnoreCase)) throw Unsigned("bad signature");
    }

    Device Till(Req req)
    {
        var id = req.Header("X-Till-Id");
        if (!Shop.Devices.TryGetValue(id, out var d))
            throw new Refusal(403, "revoked", "This till is not paired with the shop", "الجهاز ده مش مربوط بالمحل");
        CheckSig(req, d.Secret, id, req.Header("X-Till-Ts"), req.Header("X-Till-Nonce"), req.Header("X-Till-Sig"));
        return d;
    }

    (SyncGroup, SyncMember) Member(Req req)
    {
        var id = req.Header("X-Sync-Member");
        var m = Sync.Find(id, out var g);
        if (m == null) throw new Refusal(401, "sync_unknown", "This desktop is not in a group", "الجهاز ده مش في مجموعة");
        CheckSig(req, m.Secret, id, req.Header("X-Sync-Ts"), req.Header("X-Sync-Nonce"), req.Header("X-Sync-Sig"));
        if (m.Removed) throw new Refusal(403, "sync_removed", "This desktop was removed from the group", "الجهاز ده اتشال من المجموعة");
        return (g, m);
    }

    static Refusal NoRoute(Req req) => new Refusal(404, "not_found", "No such path: " + req.Method + " " + req.Path, "المسار ده مش موجود");

    JsonNode Route(Req req)
    {
        var seg = req.Path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        string M = req.Method, p = req.Path;
        if (seg.Length < 2 || seg[0] != "v1") throw NoRoute(req);

        // Licences are never granted here.
        if (p == "/v1/desktop/licence-card/redeem" || p == "/v1/desktop/trial-extension/activate")
            throw new Refusal(403, "licence_refused", "The stand-in cloud grants no licence or trial extension", "السحابة البديلة ما بتديش ترخيص ولا تمديد تجربة");

        if (p == "/v1/devices/register" && M == "POST") return Shop.Register(req.Json());
        if (seg[1] == "sync") return SyncRoute(req, seg);

        var d = Till(req);
        var user = Shop.UserOf(req.Header("X-Till-Session"));
        if (user.Length == 0) user = req.Header("X-Till-Cashier");
        switch (seg[1])
        {
            case "health" when M == "GET":
                return new JsonObject { ["ok"] = true, ["device"] = "active", ["time"] = Iso(DateTimeOffset.UtcNow) };
            case "till" when seg.Length == 3 && seg[2] == "bundle" && M == "GET": return Shop.Bundle(d);
            case "till" when seg.Length == 3 && seg[2] == "login" && M == "POST": return Shop.Login(req.Json(), d);
            case "till" when seg.Length == 3 && seg[2] == "logout" && M == "POST": return Shop.Logout(req.Header("X-Till-Session"));
            case "till" when seg.Length == 3 && seg[2] == "approve" && M == "POST": return Shop.Approve(req.Json());
            case "changes" when M == "GET":
                long after = long.TryParse(req.Q("after"), out var a) ? a : 0;
                return seg.Length == 3 && seg[2] == "peek" ? Shop.Peek() : Shop.Changes(after);
            case "sales":
                if (seg.Length == 2 && M == "POST") return Shop.Sell(req.Json(), d, user);
                if (seg.Length == 2 && M == "GET")
                    return Shop.Sales(req.Q("from"), req.Q("to"), int.TryParse(req.Q("limit"), out var lim) ? lim : 50, req.Q("cursor"));
                if (seg.Length == 3 && M == "GET") return Shop.SaleGet(seg[2]);
                if (seg.Length == 4 && seg[3] == "void" && M == "POST") return Shop.Void(seg[2], req.Json(), d);
                break;
            case "customers":
                if (seg.Length == 2 && M == "POST") return Shop.CustomerCreate(req.Json());
                if (seg.Length == 4 && seg[3] == "payments" && M == "POST") return Shop.Payment(seg[2], req.Json(), d);
                if (seg.Length == 4 && seg[3] == "statement" && M == "GET") return Shop.Statement(seg[2]);
                break;
            case "shifts":
                if (seg.Length == 3 && seg[2] == "open" && M == "POST") return Shop.ShiftOpen(req.Json(), d, user);
                if (seg.Length == 3 && M == "GET") return Shop.ShiftGet(seg[2]);
                if (seg.Length == 4 && seg[3] == "cash" && M == "POST") return Shop.ShiftCash(seg[2], req.Json());
                if (seg.Length == 4 && seg[3] == "close" && M == "POST") return Shop.ShiftClose(seg[2], req.Json());
                break;
            case "products":
                if (seg.Length == 2 && M == "POST") return Shop.ProductSave("", req.Json());
                if (seg.Length == 3 && M == "PUT") return Shop.ProductSave(seg[2], req.Json());
                if (seg.Length == 3 && M == "DELETE") return Shop.ProductDelete(seg[2]);
                if (seg.Length == 4 && seg[3] == "picture" && M == "PUT") return Shop.Picture(seg[2], req.Body, req.Type);
                if (seg.Length == 4 && seg[3] == "picture" && M == "DELETE") return Shop.Picture(seg[2], null, null);
                break;
            case "categories" when seg.Length == 2:
                if (M == "GET") return Shop.Categories();
                if (M == "PUT") return Shop.PutCategories(req.Json());
                break;
            case "settings" when seg.Length == 2 && M == "PATCH": return Shop.SettingsPatch(req.Json());
            case "dashboard" when seg.Length == 2 && M == "GET": return Shop.Dashboard(req.Q("date"));
            case "bookings" when seg.Length >= 3:
                if (seg[2] == "access" && M == "GET") return Shop.BookingAccess(user);
                if (seg[2] == "catalog" && M == "GET") return Shop.BookingCatalog(user);
                if (seg[2] == "calendar" && M == "GET") return Shop.Calendar(user, req.Q("day"), req.Q("branch"));
                if (seg[2] == "appointments" && seg.Length == 4 && M == "GET") return Shop.AppointmentGet(user, seg[3]);
                if (seg[2] == "appointments" && seg.Length == 5 && seg[4] == "status" && M == "POST") return Shop.AppointmentStatus(user, seg[3], req.Json());
                break;
            case "instalments" when seg.Length == 6 && seg[2] == "dvt" && seg[3] == "series" && seg[5] == "last" && M == "GET":
                return Shop.DvtLast(seg[4]);
            case "att" when seg.Length == 3 && seg[2] == "bridge" && M == "POST": return Shop.Bridge(req.Json());
        }
        throw NoRoute(req);
    }

    JsonNode SyncRoute(Req req, string[] seg)
    {
        if (seg.Length < 4 || seg[2] != "d") throw NoRoute(req);
        string M = req.Method, what = seg[3];
        if (M == "POST" && what == "start") return Sync.Start(req.Json());
        if (M == "POST" && what == "preview") return Sync.Preview(req.Json());
        if (M == "POST" && what == "join") return Sync.Join(req.Json());
        var (g, m) = Member(req);
        int limit = int.TryParse(req.Q("limit"), out var l) ? l : 500;
        switch (what)
        {
            case "code" when M == "POST": return Sync.NewCode(g, m);
            case "status" when M == "GET": return Sync.Status(g, m);
            case "leave" when M == "POST": return Sync.Leave(g, m);
            case "init" when M == "POST": return Sync.Init(m);
            case "members" when seg.Length == 6 && seg[5] == "remove" && M == "POST": return Sync.Remove(g, m, seg[4]);
            case "pull" when M == "GET": return Sync.Pull(g, m, long.TryParse(req.Q("after"), out var a) ? a : 0, limit);
            case "product" when seg.Length == 5 && M == "GET": return Sync.Product(g, seg[4]);
            case "pic" when seg.Length == 4 && M == "PUT": return Sync.PutPic(req.Body);
            case "pic" when seg.Length == 5 && M == "GET": return Sync.GetPic(seg[4]);
        }
        if (g.Paused.Length > 0)
            throw new Refusal(403, "sync_paused", "The group is paused", "المجموعة متوقفة", new JsonObject { ["why"] = g.Paused });
        if (what == "push" && M == "POST") return Sync.Push(g, m, req.Json());
        if (what == "catalogue" && M == "GET") return Sync.Catalogue(g, req.Q("after"), limit);
        throw NoRoute(req);
    }
}
