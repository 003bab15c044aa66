// Stand-in: part of a small replacement for the SolsaTec cloud API (not the real server).
// The shop's data in memory: devices, sessions, catalogue, customers, sales, shifts, the
// change feed and the bookings state, seeded from seed.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static SolsaTec.Stubs.Cloud.Wire;

namespace SolsaTec.Stubs.Cloud;

public sealed class Device
{
    public string Id = "", Name = "", Secret = "", Role = "till";
    public int TillNo;
}

public sealed partial class Shop
{
    readonly JsonObject _seed;
    readonly HashSet<string> _codes;
    public readonly Dictionary<string, Device> Devices = new();
    readonly Dictionary<string, string> _sessions = new();          // token -> user id
    readonly Dictionary<string, JsonObject> _products = new();
    readonly Dictionary<string, JsonObject> _customers = new();
    readonly Dictionary<string, List<JsonObject>> _ledger = new();
    readonly Dictionary<string, byte[]> _pictures = new();
    readonly List<JsonObject> _users = new();
    JsonArray _categories;
    readonly JsonObject _settings;
    readonly List<JsonObject> _sales = new();
    readonly Dictionary<string, JsonObject> _shifts = new();
    readonly List<JsonObject> _changes = new();
    readonly JsonObject _bookings;
    long _change, _saleNo, _seq, _ids;

    public Shop(JsonObject seed, IEnumerable<string> pairingCodes)
    {
        _seed = seed;
        _codes = new HashSet<string>(pairingCodes ?? Array.Empty<string>());
        foreach (var p in Arr(seed, "products")) { var o = (JsonObject)p.DeepClone(); if (!Has(o, "v")) o["v"] = 1; _products[S(o, "id")] = o; }
        foreach (var c in Arr(seed, "customers")) { var o = (JsonObject)c.DeepClone(); _customers[S(o, "id")] = o; _ledger[S(o, "id")] = new(); }
        foreach (var u in Arr(seed, "users")) _users.Add((JsonObject)u.DeepClone());
        _categories = (JsonArray)(Arr(seed, "categories").DeepClone());
        _settings = Get(seed, "settings")?.DeepClone() as JsonObject ?? new JsonObject();
        _bookings = Get(seed, "bookings")?.DeepClone() as JsonObject ?? new JsonObject();
        // An appointment start or end written "T10:00:00+02:00" is on the day the stand-in started.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", Inv);
        foreach (var a in Arr(_bookings, "appointments"))
            foreach (var k in new[] { "start", "end" })
                if (S(a, k).StartsWith("T")) a[k] = today + S(a, k);
    }

    /// <summary>The next id not already held by a device, product, customer or shift (the seed's included).</summary>
    string NewId(string prefix)
    {
        string id;
        do id = prefix + (++_ids).ToString(Inv);
        while (Devices.ContainsKey(id) || _products.ContainsKey(id) || _customers.ContainsKey(id) || _shifts.ContainsKey(id));
        return id;
    }
    string Now() => Iso(DateTimeOffset.Now);

    /// <summary>Every change gets the next change id and goes on the feed.</summary>
    long Changed(string kind, string id, JsonNode item)
    {
        _change++;
        _changes.Add(new JsonObject { ["change_id"] = _change, ["kind"] = kind, ["id"] = id, ["item"] = Copy(item) });
        return _change;
    }

    // ------------------------------------------------------------------ devices and sign-in

    public JsonObject Register(JsonNode body)
    {
        var code = S(body, "code").Trim();
        if (code.Length == 0 || !_codes.Remove(code))
            throw new Refusal(404, "bad_code", "This pairing code is not known or was already used", "كود الربط غير معروف أو مستخدم قبل كده");
        var d = new Device
        {
            Id = NewId("dev"), Name = S(body, "name"), TillNo = Devices.Count + 1,
            Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
        };
        Devices[d.Id] = d;
        return new JsonObject
        {
            ["device"] = d.Id, ["tenant"] = S(Get(_seed, "shop"), "tenant", "demo"),
            ["branch"] = S(Get(_seed, "shop"), "branch", "main"), ["role"] = d.Role, ["secret"] = d.Secret,
        };
    }

    public string UserOf(string session) => session != null && _sessions.TryGetValue(session, out var u) ? u : "";

    JsonObject FindUser(string who)
    {
        foreach (var u in _users)
            if (S(u, "id") == who || string.Equals(S(u, "name"), who, StringComparison.OrdinalIgnoreCase)) return u;
        return null;
    }

    /// <summary>PBKDF2-HMAC-SHA256 (100000 rounds) or the legacy SHA-256 of salt|password, as Passwords.cs stores them.</summary>
    static bool PasswordOk(JsonObject u, string password)
    {
        var hash = S(u, "hash");
        if (hash.Length == 0) return string.IsNullOrWhiteSpace(password);
        string mine = S(u, "pw_algo") == "pbkdf2"
            ? Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), Encoding.UTF8.GetBytes(S(u, "salt")), 100000, HashAlgorithmName.SHA256, 32))
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(S(u, "salt") + "|" + password)));
        return string.Equals(mine, hash, StringComparison.OrdinalIgnoreCase);
    }

    JsonObject CheckLogin(JsonNode body)
    {
        var u = FindUser(S(body, "user"));
        if (u == null || !PasswordOk(u, S(body, "password")))
            throw new Refusal(401, "bad_login", "Wrong user or password", "اسم المستخدم أو كلمة السر غلط");
        if (!B(u, "active", true) || S(u, "status", "active") != "active")
            throw new Refusal(403, "user_inactive", "This account is not active", "الحساب ده مش مفعّل");
        return u;
    }

    public JsonObject Login(JsonNode body, Device d)
    {
        var u = CheckLogin(body);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _sessions[token] = S(u, "id");
        var shift = OpenShiftOf(d);
        return new JsonObject
        {
            ["session"] = token,
            ["user"] = new JsonObject { ["id"] = S(u, "id"), ["name"] = S(u, "name"), ["role"] = S(u, "role"), ["perms"] = S(u, "perms") },
            ["shift"] = shift == null ? "" : S(shift, "id"),
        };
    }

    public JsonObject Logout(string session)
    {
        if (session != null) _sessions.Remove(session);
        return new JsonObject { ["ok"] = true };
    }

    public JsonObject Approve(JsonNode body)
    {
        var pw = S(body, "manager_password", S(body, "password"));
        var u = CheckLogin(new JsonObject { ["user"] = S(body, "user"), ["password"] = pw });
        var role = S(u, "role");
        if (role != "owner" && role != "manager")
            throw new Refusal(403, "forbidden", "This account cannot approve " + S(body, "right"), "الحساب ده مايقدرش يوافق");
        return new JsonObject { ["approval"] = "apr-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() };
    }

    // ------------------------------------------------------------------ bundle and feed

    JsonObject Numbering(Device d)
    {
        var n = Get(_seed, "numbering")?.DeepClone() as JsonObject ?? new JsonObject { ["mode"] = "server" };
        if (S(n, "mode") == "till" && d != null)
        {
            var series = S(n, "prefix", "T") + d.TillNo.ToString(Inv);
            n["series"] = series; n["till_no"] = d.TillNo; n["last"] = Highest("number", series);
        }
        else n["last"] = _saleNo;
        return n;
    }

    /// <summary>The highest NNNNNN of a stored sale's field "SERIES-NNNNNN" in the series, else 0.</summary>
    long Highest(string field, string series)
    {
        long last = 0;
        foreach (var s in _sales)
            if (S(s, field).StartsWith(series + "-") && long.TryParse(S(s, field).Substring(series.Length + 1), out var q)) last = Math.Max(last, q);
        return last;
    }

    public JsonObject Bundle(Device d)
    {
        var products = new JsonArray();
        foreach (var p in _products.Values) products.Add(p.DeepClone());
        var customers = new JsonArray();
        foreach (var c in _customers.Values) customers.Add(c.DeepClone());
        var users = new JsonArray();
        foreach (var u in _users) users.Add(u.DeepClone());
        return new JsonObject
        {
            ["numbering"] = Numbering(d), ["change_id"] = _change,
            ["products"] = products, ["lots"] = Arr(_seed, "lots").DeepClone(), ["promotions"] = Arr(_seed, "promotions").DeepClone(),
            ["customers"] = customers, ["users"] = users, ["categories"] = _categories.DeepClone(),
            ["settings"] = _settings.DeepClone(), ["hw"] = Get(_seed, "hw")?.DeepClone() ?? new JsonObject(),
            ["subscription"] = Get(_seed, "subscription")?.DeepClone(),
            ["shift"] = OpenShiftOf(d)?.DeepClone(),
            ["device"] = new JsonObject { ["id"] = d.Id, ["branch"] = S(Get(_seed, "shop"), "branch", "main"), ["role"] = d.Role, ["name"] = d.Name },
            ["held"] = new JsonArray(),
        };
    }

    public JsonObject Peek() => new JsonObject { ["change_id"] = _change };

    public JsonObject Changes(long after)
    {
        var list = new JsonArray();
        foreach (var c in _changes) if (L(c, "change_id") > after) list.Add(c.DeepClone());
        return new JsonObject { ["change_id"] = _change, ["changes"] = list };
    }

    // ------------------------------------------------------------------ customers

    JsonObject Customer(string cid) => _customers.TryGetValue(cid ?? "", out var c) ? c : throw NotFound("customer " + cid);

    public JsonObject CustomerCreate(JsonNode body)
    {
        var name = S(body, "name").Trim();
        if (name.Length == 0) throw new Refusal(400, "name_required", "A customer needs a name", "العميل محتاج اسم");
        var c = new JsonObject
        {
            ["id"] = NewId("c"), ["name"] = name, ["phone"] = S(body, "phone"), ["note"] = S(body, "note"),
            ["tax_no"] = S(body, "tax_no"), ["wholesale"] = B(body, "wholesale"), ["balance"] = 0, ["points"] = 0,
            ["last_activity"] = Now(),
        };
        _customers[S(c, "id")] = c; _ledger[S(c, "id")] = new();
        c["change_id"] = Changed("customer", S(c, "id"), c);
        return (JsonObject)c.DeepClone();
    }

    JsonObject Entry(string cid, string kind, long amount, long receiptNo, string note, string at, Device d)
    {
        var e = new JsonObject
        {
            ["cid"] = cid, ["kind"] = kind, ["amount"] = amount, ["receipt_no"] = receiptNo, ["note"] = note ?? "",
            ["at"] = string.IsNullOrEmpty(at) ? Now() : at, ["dev"] = d?.Id ?? "", ["seq"] = ++_seq,
        };
        _ledger[cid].Add(e);
        return e;
    }

    /// <summary>Moves a customer's balance (what the customer owes) and puts it on the feed.</summary>
    long Owe(JsonObject c, long delta)
    {
        var b = L(c, "balance") + delta;
        c["balance"] = b; c["last_activity"] = Now();
        Changed("customer", S(c, "id"), c);
        return b;
    }

    public JsonObject Payment(string cid, JsonNode body, Device d)
    {
        var c = Customer(cid);
        var amount = L(body, "amount");
        if (amount <= 0) throw new Refusal(400, "bad_amount", "The amount must be above zero", "المبلغ لازم يكون أكبر من صفر");
        var e = Entry(cid, "PAYMENT", amount, 0, S(body, "note"), S(body, "at"), d);
        var bal = Owe(c, -amount);
        var shift = OpenShiftOf(d);
        if (shift != null) { shift["credit_payments"] = L(shift, "credit_payments") + amount; Changed("shift", S(shift, "id"), shift); }
        return new JsonObject { ["balance"] = bal, ["entry"] = e.DeepClone(), ["change_id"] = _change };
    }

    public JsonObject Statement(string cid)
    {
        var c = Customer(cid);
        var list = new JsonArray();
        foreach (var e in _ledger[cid]) list.Add(e.DeepClone());
        return new JsonObject { ["customer"] = c.DeepClone(), ["balance"] = L(c, "balance"), ["entries"] = list };
    }

    // ------------------------------------------------------------------ shifts

    JsonObject OpenShiftOf(Device d)
    {
        if (d == null) return null;
        foreach (var s in _shifts.Values) if (S(s, "dev") == d.Id && S(s, "closed").Length == 0) return s;
        return null;
    }

    JsonObject Shift(string id) => _shifts.TryGetValue(id ?? "", out var s) ? s : throw NotFound("shift " + id);

    static void Expected(JsonObject s)
    {
        s["expected"] = L(s, "float") + L(s, "cash_sales") + L(s, "credit_payments") + L(s, "cash_in") - L(s, "cash_out");
    }

    public JsonObject ShiftOpen(JsonNode body, Device d, string userId)
    {
        if (OpenShiftOf(d) != null) throw new Refusal(409, "shift_open", "This till already has an open shift", "فيه وردية مفتوحة على الجهاز ده");
        var u = FindUser(userId);
        var s = new JsonObject
        {
            ["id"] = NewId("sh"), ["dev"] = d.Id, ["cashier"] = userId ?? "", ["cashier_name"] = u == null ? "" : S(u, "name"),
            ["opened"] = S(body, "at", Now()), ["float"] = L(body, "float"),
        };
        foreach (var k in new[] { "sales", "cash_sales", "card_sales", "credit_sales", "discounts", "refunds", "vat", "service",
                     "cash_in", "cash_out", "credit_payments", "items", "counted", "receipts", "returns", "voids" }) s[k] = 0;
        s["movements"] = new JsonArray();
        Expected(s);
        _shifts[S(s, "id")] = s;
        var ch = Changed("shift", S(s, "id"), s);
        return new JsonObject { ["shift"] = s.DeepClone(), ["change_id"] = ch };
    }

    public JsonObject ShiftGet(string id) => (JsonObject)Shift(id).DeepClone();

    static void MustBeOpen(JsonObject s)
    {
        if (S(s, "closed").Length > 0) throw new Refusal(409, "shift_closed", "This shift is closed", "الوردية دي مقفولة");
    }

    public JsonObject ShiftCash(string id, JsonNode body)
    {
        var s = Shift(id);
        MustBeOpen(s);
        var kind = S(body, "kind");
        var amount = L(body, "amount");
        if (kind != "IN" && kind != "OUT") throw new Refusal(400, "bad_kind", "kind is IN or OUT", "النوع IN أو OUT");
        if (amount <= 0) throw new Refusal(400, "bad_amount", "The amount must be above zero", "المبلغ لازم يكون أكبر من صفر");
        var m = new JsonObject { ["at"] = S(body, "at", Now()), ["kind"] = kind, ["amount"] = amount, ["note"] = S(body, "note") };
        ((JsonArray)s["movements"]).Add(m);
        var key = kind == "IN" ? "cash_in" : "cash_out";
        s[key] = L(s, key) + amount;
        Expected(s);
        var ch = Changed("shift", id, s);
        return new JsonObject { ["shift"] = s.DeepClone(), ["movement"] = m.DeepClone(), ["change_id"] = ch };
    }

    public JsonObject ShiftClose(string id, JsonNode body)
    {
        var s = Shift(id);
        MustBeOpen(s);
        Expected(s);
        s["counted"] = L(body, "counted");
        s["closed"] = S(body, "at", Now());
        s["difference"] = L(s, "counted") - L(s, "expected");
        var ch = Changed("shift", id, s);
        return new JsonObject { ["shift"] = s.DeepClone(), ["change_id"] = ch };
    }

    /// <summary>The shift a sale books on: the one it names, else the till's open one.</summary>
    JsonObject ShiftFor(JsonNode body, Device d)
    {
        var id = S(body, "shift");
        if (id.Length > 0 && _shifts.TryGetValue(id, out var s) && S(s, "closed").Length == 0) return s;
        return OpenShiftOf(d);
    }

    static void Book(JsonObject s, string key, long delta) { if (s != null) s[key] = L(s, key) + delta; }
}
