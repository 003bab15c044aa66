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
        foreach (var p in Arr(seed, "products")) { var o = (JsonObject)p.DeepClone(); if (!Has(o, "v")) o["v"] = 1; _products[Str(o, "id")] = o; }
        foreach (var c in Arr(seed, "customers")) { var o = (JsonObject)c.DeepClone(); _customers[Str(o, "id")] = o; _ledger[Str(o, "id")] = new(); }
        foreach (var u in Arr(seed, "users")) _users.Add((JsonObject)u.DeepClone());
        _categories = (JsonArray)(Arr(seed, "categories").DeepClone());
        _settings = Get(seed, "settings")?.DeepClone() as JsonObject ?? new JsonObject();
        _bookings = Get(seed, "bookings")?.DeepClone() as JsonObject ?? new JsonObject();
        // An appointment start or end written "T10:00:00+02:00" is on the day the stand-in started.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", Inv);
        foreach (var a in Arr(_bookings, "appointments"))
            foreach (var k in new[] { "start", "end" })
                if (Str(a, k).StartsWith("T")) a[k] = today + Str(a, k);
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
        var code = Str(body, "code").Trim();
        if (code.Length == 0 || !_codes.Remove(code))
            throw new Refusal(404, "bad_code", "This pairing code is not known or was already used", "كود الربط غير معروف أو مستخدم قبل كده");
        var d = new Device
        {
            Id = NewId("dev"), Name = Str(body, "name"), TillNo = Devices.Count + 1,
            Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
        };
        Devices[d.Id] = d;
        return new JsonObject
        {
            ["device"] = d.Id, ["tenant"] = Str(Get(_seed, "shop"), "tenant", "demo"),
            ["branch"] = Str(Get(_seed, "shop"), "branch", "main"), ["role"] = d.Role, ["secret"] = d.Secret,
        };
    }

    public string UserOf(string session) => session != null && _sessions.TryGetValue(session, out var u) ? u : "";

    JsonObject FindUser(string who)
    {
        foreach (var u in _users)
            if (Str(u, "id") == who || string.Equals(Str(u, "name"), who, StringComparison.OrdinalIgnoreCase)) return u;
        return null;
    }

    /// <summary>PBKDF2-HMAC-SHA256 (100000 rounds) or the legacy SHA-256 of salt|password, as Passwords.cs stores them.</summary>
    static bool PasswordOk(JsonObject u, string password)
    {
        var hash = Str(u, "hash");
        if (hash.Length == 0) return string.IsNullOrWhiteSpace(password);
        string mine = Str(u, "pw_algo") == "pbkdf2"
            ? Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), Encoding.UTF8.GetBytes(Str(u, "salt")), 100000, HashAlgorithmName.SHA256, 32))
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Str(u, "salt") + "|" + password)));
        return string.Equals(mine, hash, StringComparison.OrdinalIgnoreCase);
    }

    JsonObject CheckLogin(JsonNode body)
    {
        var u = FindUser(Str(body, "user"));
        if (u == null || !PasswordOk(u, Str(body, "password")))
            throw new Refusal(401, "bad_login", "Wrong user or password", "اسم المستخدم أو كلمة السر غلط");
        if (!Bool(u, "active", true) || Str(u, "status", "active") != "active")
            throw new Refusal(403, "user_inactive", "This account is not active", "الحساب ده مش مفعّل");
        return u;
    }

    public JsonObject Login(JsonNode body, Device d)
    {
        var u = CheckLogin(body);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _sessions[token] = Str(u, "id");
        var shift = OpenShiftOf(d);
        return new JsonObject
        {
            ["session"] = token,
            ["user"] = new JsonObject { ["id"] = Str(u, "id"), ["name"] = Str(u, "name"), ["role"] = Str(u, "role"), ["perms"] = Str(u, "perms") },
            ["shift"] = shift == null ? "" : Str(shift, "id"),
        };
    }

    public JsonObject Logout(string session)
    {
        if (session != null) _sessions.Remove(session);
        return new JsonObject { ["ok"] = true };
    }

    public JsonObject Approve(JsonNode body)
    {
        var pw = Str(body, "manager_password", Str(body, "password"));
        var u = CheckLogin(new JsonObject { ["user"] = Str(body, "user"), ["password"] = pw });
        var role = Str(u, "role");
        if (role != "owner" && role != "manager")
            throw new Refusal(403, "forbidden", "This account cannot approve " + Str(body, "right"), "الحساب ده مايقدرش يوافق");
        return new JsonObject { ["approval"] = "apr-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() };
    }

    // ------------------------------------------------------------------ bundle and feed

    JsonObject Numbering(Device d)
    {
        var n = Get(_seed, "numbering")?.DeepClone() as JsonObject ?? new JsonObject { ["mode"] = "server" };
        if (Str(n, "mode") == "till" && d != null)
        {
            var series = Str(n, "prefix", "T") + d.TillNo.ToString(Inv);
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
            if (Str(s, field).StartsWith(series + "-") && long.TryParse(Str(s, field).Substring(series.Length + 1), out var q)) last = Math.Max(last, q);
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
            ["device"] = new JsonObject { ["id"] = d.Id, ["branch"] = Str(Get(_seed, "shop"), "branch", "main"), ["role"] = d.Role, ["name"] = d.Name },
            ["held"] = new JsonArray(),
        };
    }

    public JsonObject Peek() => new JsonObject { ["change_id"] = _change };

    public JsonObject Changes(long after)
    {
        var list = new JsonArray();
        foreach (var c in _changes) if (Long(c, "change_id") > after) list.Add(c.DeepClone());
        return new JsonObject { ["change_id"] = _change, ["changes"] = list };
    }

    // ------------------------------------------------------------------ customers

    JsonObject Customer(string cid) => _customers.TryGetValue(cid ?? "", out var c) ? c : throw NotFound("customer " + cid);

    public JsonObject CustomerCreate(JsonNode body)
    {
        var name = Str(body, "name").Trim();
        if (name.Length == 0) throw new Refusal(400, "name_required", "A customer needs a name", "العميل محتاج اسم");
        var c = new JsonObject
        {
            ["id"] = NewId("c"), ["name"] = name, ["phone"] = Str(body, "phone"), ["note"] = Str(body, "note"),
            ["tax_no"] = Str(body, "tax_no"), ["wholesale"] = Bool(body, "wholesale"), ["balance"] = 0, ["points"] = 0,
            ["last_activity"] = Now(),
        };
        _customers[Str(c, "id")] = c; _ledger[Str(c, "id")] = new();
        c["change_id"] = Changed("customer", Str(c, "id"), c);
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
        var b = Long(c, "balance") + delta;
        c["balance"] = b; c["last_activity"] = Now();
        Changed("customer", Str(c, "id"), c);
        return b;
    }

    public JsonObject Payment(string cid, JsonNode body, Device d)
    {
        var c = Customer(cid);
        var amount = Long(body, "amount");
        if (amount <= 0) throw new Refusal(400, "bad_amount", "The amount must be above zero", "المبلغ لازم يكون أكبر من صفر");
        var e = Entry(cid, "PAYMENT", amount, 0, Str(body, "note"), Str(body, "at"), d);
        var bal = Owe(c, -amount);
        var shift = OpenShiftOf(d);
        if (shift != null) { shift["credit_payments"] = Long(shift, "credit_payments") + amount; Changed("shift", Str(shift, "id"), shift); }
        return new JsonObject { ["balance"] = bal, ["entry"] = e.DeepClone(), ["change_id"] = _change };
    }

    public JsonObject Statement(string cid)
    {
        var c = Customer(cid);
        var list = new JsonArray();
        foreach (var e in _ledger[cid]) list.Add(e.DeepClone());
        return new JsonObject { ["customer"] = c.DeepClone(), ["balance"] = Long(c, "balance"), ["entries"] = list };
    }

    // ------------------------------------------------------------------ shifts

    JsonObject OpenShiftOf(Device d)
    {
        if (d == null) return null;
        foreach (var s in _shifts.Values) if (Str(s, "dev") == d.Id && Str(s, "closed").Length == 0) return s;
        return null;
    }

    JsonObject Shift(string id) => _shifts.TryGetValue(id ?? "", out var s) ? s : throw NotFound("shift " + id);

    static void Expected(JsonObject s)
    {
        s["expected"] = Long(s, "float") + Long(s, "cash_sales") + Long(s, "credit_payments") + Long(s, "cash_in") - Long(s, "cash_out");
    }

    public JsonObject ShiftOpen(JsonNode body, Device d, string userId)
    {
        if (OpenShiftOf(d) != null) throw new Refusal(409, "shift_open", "This till already has an open shift", "فيه وردية مفتوحة على الجهاز ده");
        var u = FindUser(userId);
        var s = new JsonObject
        {
            ["id"] = NewId("sh"), ["dev"] = d.Id, ["cashier"] = userId ?? "", ["cashier_name"] = u == null ? "" : Str(u, "name"),
            ["opened"] = Str(body, "at", Now()), ["float"] = Long(body, "float"),
        };
        foreach (var k in new[] { "sales", "cash_sales", "card_sales", "credit_sales", "discounts", "refunds", "vat", "service",
                     "cash_in", "cash_out", "credit_payments", "items", "counted", "receipts", "returns", "voids" }) s[k] = 0;
        s["movements"] = new JsonArray();
        Expected(s);
        _shifts[Str(s, "id")] = s;
        var ch = Changed("shift", Str(s, "id"), s);
        return new JsonObject { ["shift"] = s.DeepClone(), ["change_id"] = ch };
    }

    public JsonObject ShiftGet(string id) => (JsonObject)Shift(id).DeepClone();

    static void MustBeOpen(JsonObject s)
    {
        if (Str(s, "closed").Length > 0) throw new Refusal(409, "shift_closed", "This shift is closed", "الوردية دي مقفولة");
    }

    public JsonObject ShiftCash(string id, JsonNode body)
    {
        var s = Shift(id);
        MustBeOpen(s);
        var kind = Str(body, "kind");
        var amount = Long(body, "amount");
        if (kind != "IN" && kind != "OUT") throw new Refusal(400, "bad_kind", "kind is IN or OUT", "النوع IN أو OUT");
        if (amount <= 0) throw new Refusal(400, "bad_amount", "The amount must be above zero", "المبلغ لازم يكون أكبر من صفر");
        var m = new JsonObject { ["at"] = Str(body, "at", Now()), ["kind"] = kind, ["amount"] = amount, ["note"] = Str(body, "note") };
        ((JsonArray)s["movements"]).Add(m);
        var key = kind == "IN" ? "cash_in" : "cash_out";
        s[key] = Long(s, key) + amount;
        Expected(s);
        var ch = Changed("shift", id, s);
        return new JsonObject { ["shift"] = s.DeepClone(), ["movement"] = m.DeepClone(), ["change_id"] = ch };
    }

    public JsonObject ShiftClose(string id, JsonNode body)
    {
        var s = Shift(id);
        MustBeOpen(s);
        Expected(s);
        s["counted"] = Long(body, "counted");
        s["closed"] = Str(body, "at", Now());
        s["difference"] = Long(s, "counted") - Long(s, "expected");
        var ch = Changed("shift", id, s);
        return new JsonObject { ["shift"] = s.DeepClone(), ["change_id"] = ch };
    }

    /// <summary>The shift a sale books on: the one it names, else the till's open one.</summary>
    JsonObject ShiftFor(JsonNode body, Device d)
    {
        var id = Str(body, "shift");
        if (id.Length > 0 && _shifts.TryGetValue(id, out var s) && Str(s, "closed").Length == 0) return s;
        return OpenShiftOf(d);
    }

    static void Book(JsonObject s, string key, long delta) { if (s != null) s[key] = Long(s, key) + delta; }
}
