// Stand-in: part of a small replacement for the SolsaTec cloud API (not the real server).
// JSON helpers and the error envelope the client reads.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolsaTec.Stubs.Cloud;

/// <summary>A refusal, written as {"error":{code,message_en,message_ar,detail}}.</summary>
public sealed class Refusal : Exception
{
    public readonly int Status;
    public readonly string Code, Ar;
    public readonly JsonNode Detail;
    public Refusal(int status, string code, string en, string ar = "", JsonNode detail = null) : base(en)
    {
        Status = status; Code = code; Ar = ar; Detail = detail;
    }
    public JsonObject Body()
    {
        var e = new JsonObject { ["code"] = Code, ["message_en"] = Message, ["message_ar"] = Ar.Length > 0 ? Ar : Message };
        if (Detail != null) e["detail"] = Detail;
        return new JsonObject { ["error"] = e };
    }
}

public static class Wire
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static readonly JsonSerializerOptions Out = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static JsonNode Get(JsonNode n, string k) => n is JsonObject o && o.TryGetPropertyValue(k, out var v) ? v : null;
    public static bool Has(JsonNode n, string k) => n is JsonObject o && o.ContainsKey(k);

    public static string Str(JsonNode n, string k, string d = "")
    {
        var v = Get(n, k);
        if (v is not JsonValue jv) return d;
        if (jv.TryGetValue<string>(out var s)) return s;
        return jv.ToJsonString().Trim('"');
    }

    public static long Long(JsonNode n, string k, long d = 0)
    {
        var v = Get(n, k) as JsonValue;
        if (v == null) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<decimal>(out var m)) return (long)m;
        if (v.TryGetValue<string>(out var s) && long.TryParse(s, NumberStyles.Integer, Inv, out l)) return l;
        return d;
    }

    public static bool Bool(JsonNode n, string k, bool d = false)
    {
        var v = Get(n, k) as JsonValue;
        if (v == null) return d;
        if (v.TryGetValue<bool>(out var b)) return b;
        if (v.TryGetValue<string>(out var s)) return s == "1" || s == "true";
        if (v.TryGetValue<long>(out var l)) return l != 0;
        return d;
    }

    public static JsonArray Arr(JsonNode n, string k) => Get(n, k) as JsonArray ?? new JsonArray();

    public static JsonNode Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        try { return JsonNode.Parse(text); }
        catch (JsonException) { throw new Refusal(400, "bad_json", "The body is not JSON", "الطلب مش JSON"); }
    }

    public static JsonNode Copy(JsonNode n) => n?.DeepClone();

    /// <summary>Rounds a/b half away from zero, as the till's Money.Round does.</summary>
    public static long Div(decimal a, decimal b) => b == 0 ? 0 : (long)Math.Round(a / b, 0, MidpointRounding.AwayFromZero);

    public static string Iso(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv);

    public static Refusal NotFound(string what) => new Refusal(404, "not_found", what + " not found", "غير موجود");
}
