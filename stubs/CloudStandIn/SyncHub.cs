// Stand-in: part of a small replacement for the SolsaTec cloud API (not the real server).
// Desktop group sync: one group's members, join codes, the product catalogue by group id,
// pictures, and the numbered log of pushed changes that members pull.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static SolsaTec.Stubs.Cloud.Wire;

namespace SolsaTec.Stubs.Cloud;

public sealed class SyncMember
{
    public string Id = "", Name = "", Role = "member", Secret = "";
    public bool Removed, Init;
}

public sealed class SyncGroup
{
    public string Id = "", Name = "", Tier = "";
    public string Paused = "";
    public readonly Dictionary<string, SyncMember> Members = new();
    public readonly Dictionary<string, DateTime> Codes = new();
    public readonly Dictionary<string, JsonObject> Products = new();          // gid -> f
    public readonly Dictionary<string, Dictionary<string, long>> FieldSeq = new(); // gid -> field -> seq of last change
    public readonly Dictionary<string, string> FieldOrigin = new();          // gid|field -> member
    public readonly List<JsonObject> Log = new();
    public string Master => Members.Values.First(m => m.Role == "master").Id;
}

public sealed class SyncHub
{
    public readonly Dictionary<string, SyncGroup> Groups = new();
    readonly Dictionary<string, byte[]> _pics = new();
    long _ids;
    const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";

    static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public SyncMember Find(string memberId, out SyncGroup group)
    {
        foreach (var g in Groups.Values)
            if (g.Members.TryGetValue(memberId ?? "", out var m)) { group = g; return m; }
        group = null;
        return null;
    }

    static string Clean(string typed)
    {
        var s = new string((typed ?? "").Where(c => char.IsLetterOrDigit(c)).ToArray()).ToUpperInvariant();
        return s.Length == 8 && s.All(c => Alphabet.IndexOf(c) >= 0) ? s : "";
    }

    SyncGroup ByCode(string typed)
    {
        var code = Clean(typed);
        foreach (var g in Groups.Values)
            if (code.Length > 0 && g.Codes.TryGetValue(code, out var until) && until > DateTime.UtcNow) return g;
        throw new Refusal(404, "sync_bad_code", "This join code is not known or has run out", "كود الانضمام غير معروف أو انتهى");
    }

    SyncMember Add(SyncGroup g, string name, string role)
    {
        var m = new SyncMember { Id = "m" + (++_ids).ToString(Inv), Name = name ?? "", Role = role, Secret = Secret() };
        g.Members[m.Id] = m;
        return m;
    }

    public JsonObject Start(JsonNode body)
    {
        var g = new SyncGroup { Id = "g" + (++_ids).ToString(Inv), Name = Str(body, "name"), Tier = Str(body, "tier") };
        Groups[g.Id] = g;
        var m = Add(g, Str(body, "name"), "master");
        return new JsonObject { ["group"] = g.Id, ["member"] = m.Id, ["secret"] = m.Secret, ["name"] = g.Name };
    }

    static void Master(SyncGroup g, SyncMember m)
    {
        if (m.Role != "master") throw new Refusal(403, "sync_not_master", "Only the group's first desktop can do this", "ده للجهاز الرئيسي بس");
    }

    public JsonObject NewCode(SyncGroup g, SyncMember m)
    {
        Master(g, m);
        var b = RandomNumberGenerator.GetBytes(8);
        var code = new string(b.Select(x => Alphabet[x % Alphabet.Length]).ToArray());
        g.Codes[code] = DateTime.UtcNow.AddMinutes(15);
        return new JsonObject { ["code"] = code.Substring(0, 4) + "-" + code.Substring(4), ["minutes"] = 15 };
    }

    public JsonObject Preview(JsonNode body)
    {
        var g = ByCode(Str(body, "code"));
        int same = 0;
        foreach (var p in Arr(body, "products"))
            foreach (var f in g.Products.Values)
                if (Str(p, "barcode").Length > 0 && Str(p, "barcode") == Str(f, "barcode") || Str(p, "name").Length > 0 && Str(p, "name") == Str(f, "name")) { same++; break; }
        return new JsonObject
        {
            ["group"] = g.Id, ["name"] = g.Name, ["members"] = g.Members.Values.Count(x => !x.Removed),
            ["products"] = g.Products.Count, ["matched"] = same, ["yours"] = Arr(body, "products").Count,
        };
    }

    public JsonObject Join(JsonNode body)
    {
        var g = ByCode(Str(body, "code"));
        if (!Bool(body, "confirm")) throw new Refusal(400, "sync_confirm", "Confirm the join", "أكد الانضمام");
        g.Codes.Remove(Clean(Str(body, "code")));
        var m = Add(g, Str(body, "name"), "member");
        return new JsonObject
        {
            ["group"] = g.Id, ["member"] = m.Id, ["secret"] = m.Secret, ["master"] = g.Name,
            ["snapshot"] = g.Log.Count == 0 ? 0 : Long(g.Log[^1], "seq"), ["tier"] = g.Tier,
        };
    }

    public JsonObject Status(SyncGroup g, SyncMember m)
    {
        var list = new JsonArray();
        foreach (var x in g.Members.Values)
            if (!x.Removed) list.Add(new JsonObject { ["id"] = x.Id, ["name"] = x.Name, ["role"] = x.Role, ["init"] = x.Init });
        return new JsonObject
        {
            ["group"] = g.Id, ["name"] = g.Name, ["member"] = m.Id, ["role"] = m.Role, ["members"] = list,
            ["products"] = g.Products.Count, ["head"] = g.Log.Count == 0 ? 0 : Long(g.Log[^1], "seq"), ["paused"] = g.Paused,
        };
    }

    public JsonObject Leave(SyncGroup g, SyncMember m)
    {
        m.Removed = true;
        return new JsonObject { ["ok"] = true };
    }

    public JsonObject Remove(SyncGroup g, SyncMember m, string id)
    {
        Master(g, m);
        if (!g.Members.TryGetValue(id, out var x) || x.Removed) throw NotFound("member " + id);
        if (x.Role == "master") throw new Refusal(409, "sync_is_master", "The first desktop cannot be removed", "الجهاز الرئيسي مايتشالش");
        x.Removed = true;
        return new JsonObject { ["ok"] = true, ["removed"] = id };
    }

    public JsonObject Init(SyncMember m) { m.Init = true; return new JsonObject { ["ok"] = true }; }

    long Append(SyncGroup g, JsonObject e)
    {
        long seq = g.Log.Count + 1;
        e["seq"] = seq;
        g.Log.Add(e);
        return seq;
    }

    public JsonObject Push(SyncGroup g, SyncMember m, JsonNode body)
    {
        var acks = new JsonArray();
        foreach (var c in Arr(body, "changes")) acks.Add(PushOne(g, m, c));
        return new JsonObject { ["acks"] = acks };
    }

    JsonObject PushOne(SyncGroup g, SyncMember m, JsonNode c)
    {
        var kind = Str(c, "k");
        var gid = Str(c, "gid");
        if (kind == "history")
        {
            var seq = Append(g, new JsonObject { ["k"] = "history", ["h"] = Copy(Get(c, "h")), ["origin"] = m.Id });
            return new JsonObject { ["status"] = "ok", ["seq"] = seq };
        }
        if (kind == "stock")
        {
            if (m.Role != "master" || !g.Products.TryGetValue(gid, out var sp)) return new JsonObject { ["status"] = "skipped" };
            sp["stock"] = Long(c, "stock").ToString(Inv);
            var seq = Append(g, new JsonObject { ["k"] = "stock", ["gid"] = gid, ["stock"] = Long(c, "stock"), ["through"] = Long(c, "through"), ["origin"] = m.Id });
            return new JsonObject { ["status"] = "ok", ["seq"] = seq };
        }
        if (kind != "product") return new JsonObject { ["status"] = "skipped" };
        var f = Get(c, "f") as JsonObject ?? new JsonObject();
        if (!g.Products.ContainsKey(gid))
        {
            // A new product the group already holds under the same barcode takes the group's id.
            var bc = Str(f, "barcode");
            if (bc.Length > 0)
                foreach (var kv in g.Products)
                    if (Str(kv.Value, "barcode") == bc)
                        return new JsonObject { ["status"] = "mapped", ["gid"] = kv.Key, ["current"] = kv.Value.DeepClone() };
            g.Products[gid] = new JsonObject();
            g.FieldSeq[gid] = new Dictionary<string, long>();
        }
        var cur = g.Products[gid];
        var seen = g.FieldSeq[gid];
        long b = Long(c, "base");
        var taken = new JsonObject();
        var rejected = new JsonObject();
        foreach (var kv in f)
        {
            // A member's edit of a field another desktop changed after the member last pulled
            // loses to it; the master's edits always land.
            if (m.Role != "master" && seen.TryGetValue(kv.Key, out var at) && at > b && g.FieldOrigin.GetValueOrDefault(gid + "|" + kv.Key) != m.Id)
            {
                rejected[kv.Key] = Str(cur, kv.Key);
                continue;
            }
            taken[kv.Key] = Copy(kv.Value);
        }
        var ack = new JsonObject { ["status"] = "ok" };
        if (taken.Count > 0)
        {
            var seq = Append(g, new JsonObject { ["k"] = "product", ["gid"] = gid, ["f"] = taken.DeepClone(), ["origin"] = m.Id });
            foreach (var kv in taken)
            {
                cur[kv.Key] = Copy(kv.Value);
                seen[kv.Key] = seq; g.FieldOrigin[gid + "|" + kv.Key] = m.Id;
            }
            ack["seq"] = seq;
        }
        if (rejected.Count > 0) ack["rejected"] = rejected;
        return ack;
    }

    public JsonObject Pull(SyncGroup g, SyncMember m, long after, int limit)
    {
        var r = new JsonObject { ["master"] = g.Master };
        long head = g.Log.Count == 0 ? 0 : Long(g.Log[^1], "seq");
        r["head"] = head;
        if (g.Paused.Length > 0) { r["paused"] = g.Paused; r["entries"] = new JsonArray(); r["next"] = after; r["more"] = false; return r; }
        var entries = new JsonArray();
        long next = after;
        foreach (var e in g.Log)
        {
            long seq = Long(e, "seq");
            if (seq <= after) continue;
            if (entries.Count >= Math.Max(1, limit)) break;
            next = seq;
            // A desktop is not sent back what it pushed itself.
            if (Str(e, "origin") != m.Id) entries.Add(e.DeepClone());
        }
        r["entries"] = entries; r["next"] = next; r["more"] = next < head;
        return r;
    }

    public JsonObject Product(SyncGroup g, string gid) =>
        g.Products.TryGetValue(gid, out var f) ? new JsonObject { ["gid"] = gid, ["f"] = f.DeepClone() } : throw NotFound("product " + gid);

    public JsonObject Catalogue(SyncGroup g, string after, int limit)
    {
        var keys = g.Products.Keys.OrderBy(k => k, StringComparer.Ordinal).Where(k => string.CompareOrdinal(k, after ?? "") > 0).ToList();
        var items = new JsonArray();
        foreach (var k in keys.Take(Math.Max(1, limit))) items.Add(new JsonObject { ["gid"] = k, ["f"] = g.Products[k].DeepClone() });
        var r = new JsonObject { ["items"] = items, ["total"] = g.Products.Count };
        r["next"] = keys.Count > limit ? keys[limit - 1] : "";
        return r;
    }

    public JsonObject PutPic(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) throw new Refusal(400, "sync_empty_picture", "The picture is empty", "الصورة فاضية");
        var id = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant().Substring(0, 24);
        _pics[id] = bytes;
        return new JsonObject { ["pic"] = id };
    }

    public JsonObject GetPic(string id) =>
        _pics.TryGetValue(id, out var b) ? new JsonObject { ["pic"] = id, ["jpg"] = Convert.ToBase64String(b) } : throw NotFound("picture " + id);
}
