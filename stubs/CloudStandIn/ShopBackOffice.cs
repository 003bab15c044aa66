// Stand-in: part of a small replacement for the SolsaTec cloud API (not the real server).
// Back-office edits (products, pictures, categories, settings), bookings state, the
// advance-VAT series high-water and the attendance bridge.
using System.Text.Json.Nodes;
using static SolsaTec.Stubs.Cloud.Wire;

namespace SolsaTec.Stubs.Cloud;

public sealed partial class Shop
{
    readonly List<JsonObject> _punches = new();

    JsonObject Product(string pid) =>
        _products.TryGetValue(pid ?? "", out var p) && !Bool(p, "deleted") ? p : throw NotFound("product " + pid);

    /// <summary>POST and PUT both upsert; a "v" sent is the version the edit was made on.</summary>
    public JsonObject ProductSave(string pid, JsonNode body)
    {
        if (body is not JsonObject patch) throw new Refusal(400, "bad_json", "A product is a JSON object", "الصنف لازم يكون JSON");
        pid = string.IsNullOrEmpty(pid) ? Str(patch, "id") : pid;
        if (pid.Length == 0) pid = NewId("p");
        _products.TryGetValue(pid, out var cur);
        if (cur != null && !Bool(cur, "deleted") && Has(patch, "v") && Long(patch, "v") != Long(cur, "v"))
            throw new Refusal(409, "stale", "Someone changed this product since it was loaded", "حد غيّر الصنف ده بعد ما اتفتح",
                new JsonObject { ["v"] = Long(cur, "v"), ["current"] = cur.DeepClone() });
        if (cur == null || Bool(cur, "deleted"))
        {
            if (Str(patch, "name").Trim().Length == 0) throw new Refusal(400, "name_required", "A product needs a name", "الصنف محتاج اسم");
            cur = new JsonObject { ["id"] = pid, ["cat"] = "General", ["active"] = true, ["stock"] = 0, ["v"] = Long(cur, "v") };
            _products[pid] = cur;
        }
        foreach (var kv in patch)
            if (kv.Key != "id" && kv.Key != "v") cur[kv.Key] = Copy(kv.Value);
        cur["v"] = Long(cur, "v") + 1;
        cur.Remove("deleted");
        var ch = Changed("product", pid, cur);
        var o = (JsonObject)cur.DeepClone(); o["change_id"] = ch;
        return o;
    }

    public JsonObject ProductDelete(string pid)
    {
        var p = Product(pid);
        p["deleted"] = true; p["v"] = Long(p, "v") + 1;
        var ch = Changed("product", pid, p);
        return new JsonObject { ["id"] = pid, ["deleted"] = true, ["change_id"] = ch };
    }

    public JsonObject Picture(string pid, byte[] bytes, string type)
    {
        var p = Product(pid);
        if (bytes == null || bytes.Length == 0)
        {
            _pictures.Remove(pid);
            p["image"] = "";
        }
        else
        {
            _pictures[pid] = bytes;
            p["image"] = pid + "-" + (Long(p, "v") + 1).ToString(Inv) + (type != null && type.Contains("png") ? ".png" : ".jpg");
        }
        p["v"] = Long(p, "v") + 1;
        var ch = Changed("product", pid, p);
        var o = (JsonObject)p.DeepClone(); o["change_id"] = ch;
        return o;
    }

    public JsonObject Categories() => new JsonObject { ["list"] = _categories.DeepClone() };

    public JsonObject PutCategories(JsonNode body)
    {
        _categories = (JsonArray)Arr(body, "list").DeepClone();
        var ch = Changed("categories", "", _categories);
        return new JsonObject { ["list"] = _categories.DeepClone(), ["change_id"] = ch };
    }

    public JsonObject SettingsPatch(JsonNode body)
    {
        if (Get(body, "kv") is not JsonObject kv) throw new Refusal(400, "bad_json", "kv is an object of settings", "kv لازم يكون إعدادات");
        foreach (var p in kv) _settings[p.Key] = p.Value == null ? "" : p.Value is JsonValue v && v.TryGetValue<string>(out var s) ? s : p.Value.ToJsonString();
        var ch = Changed("settings", "", _settings);
        return new JsonObject { ["settings"] = _settings.DeepClone(), ["change_id"] = ch };
    }

    // ------------------------------------------------------------------ bookings

    public JsonObject BookingAccess(string userId)
    {
        var row = Get(Get(_bookings, "access"), userId ?? "");
        return row?.DeepClone() as JsonObject ?? new JsonObject { ["on"] = false, ["manage"] = false, ["own"] = "" };
    }

    void RequireBookings(string userId)
    {
        if (userId.Length == 0) throw new Refusal(401, "session_required", "Sign in first", "لازم تسجل دخول الأول");
        if (!Bool(BookingAccess(userId), "on")) throw new Refusal(403, "apt_off", "Bookings are not open to this account", "الحجوزات مش متاحة للحساب ده");
    }

    public JsonObject BookingCatalog(string userId)
    {
        RequireBookings(userId);
        return Get(_bookings, "catalog")?.DeepClone() as JsonObject ?? new JsonObject();
    }

    public JsonObject Calendar(string userId, string day, string branch)
    {
        RequireBookings(userId);
        var items = new JsonArray();
        foreach (var a in Arr(_bookings, "appointments"))
            if (Str(a, "start").StartsWith(day ?? "") && (branch.Length == 0 || Str(a, "branch", branch) == branch)) items.Add(a.DeepClone());
        return new JsonObject { ["day"] = day, ["items"] = items };
    }

    JsonNode Appointment(string id)
    {
        foreach (var a in Arr(_bookings, "appointments")) if (Str(a, "id") == id) return a;
        throw NotFound("appointment " + id);
    }

    public JsonObject AppointmentGet(string userId, string id)
    {
        RequireBookings(userId);
        return (JsonObject)Appointment(id).DeepClone();
    }

    /// <summary>arrived from requested/confirmed, in_service from arrived, on the version the till last saw.</summary>
    public JsonObject AppointmentStatus(string userId, string id, JsonNode body)
    {
        RequireBookings(userId);
        var acc = BookingAccess(userId);
        if (!Bool(acc, "manage") && Str(acc, "own").Length == 0)
            throw new Refusal(403, "forbidden", "This account cannot change appointments", "الحساب ده مايقدرش يغيّر المواعيد", new JsonObject { ["right"] = "bookings_manage" });
        var a = Appointment(id);
        if (Long(body, "v") != Long(a, "v"))
            throw new Refusal(409, "apt_stale", "The appointment changed; look again", "الميعاد اتغيّر، بص تاني", new JsonObject { ["v"] = Long(a, "v") });
        var want = Str(body, "status");
        var now = Str(a, "status");
        bool ok = want == "arrived" ? now == "requested" || now == "confirmed" : want == "in_service" && now == "arrived";
        if (!ok) throw new Refusal(409, "apt_state", "The appointment cannot go from " + now + " to " + want, "الميعاد مايقدرش يتنقل للحالة دي",
            new JsonObject { ["status"] = now });
        a["status"] = want; a["v"] = Long(a, "v") + 1;
        var ch = Changed("appointment", id, a);
        var o = (JsonObject)a.DeepClone(); o["change_id"] = ch;
        return o;
    }

    // ------------------------------------------------------------------ advance VAT, attendance

    /// <summary>The highest number in the series: the seed's, or a stored sale's deposit_doc "SERIES-NNNNNN".</summary>
    public JsonObject DvtLast(string series) =>
        new JsonObject { ["series"] = series, ["last"] = Math.Max(Long(Get(_seed, "dvt_series"), series), Highest("deposit_doc", series)) };

    public JsonObject Bridge(JsonNode body)
    {
        var punches = Arr(body, "punches");
        foreach (var p in punches) _punches.Add(new JsonObject { ["device"] = Str(body, "device"), ["serial"] = Str(body, "serial"), ["punch"] = p.DeepClone() });
        return new JsonObject { ["ok"] = true, ["punches"] = punches.Count };
    }
}
