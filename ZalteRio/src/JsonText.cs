// json reader and writer over plain collections (no external deps beyond the runtime).
// objects parse to Dictionary<string, object>, arrays to List<object>, integers to long,
// other numbers to decimal, plus bool, string and null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ZalteRio
{
    /// <summary>A json object under construction; ToString() gives its json.</summary>
    public sealed class JsonObj : Dictionary<string, object>
    {
        /// <summary>
        /// Set stores through the indexer, so an existing key is overwritten rather than refused,
        /// and it returns the same object so calls can be chained.
        /// </summary>
        public JsonObj Set(string key, object value) { this[key] = value; return this; }

        /// <summary>
        /// The object takes the IDictionary branch of JsonText.Write, so nested values are written
        /// by the same rules.
        /// </summary>
        public override string ToString() { return JsonText.Write(this); }
    }

    public static class JsonText
    {
        public static JsonObj Obj() { return new JsonObj(); }

        // parse json text; bad text (empty included) throws FormatException.
        public static object Parse(string text)
        {
            // Null or whitespace-only text is refused here, before JsonDocument sees it.
            if (string.IsNullOrWhiteSpace(text)) throw new FormatException("empty json");
            try
            {
                // From copies every element into plain collections before the using block disposes
                // the document, so nothing returned depends on the disposed JsonDocument.
                using (JsonDocument d = JsonDocument.Parse(text)) return From(d.RootElement);
            }
            catch (JsonException e) { throw new FormatException(e.Message, e); }
        }

        // parse json text that should hold an object; null when it does not.
        public static Dictionary<string, object> ParseObject(string text)
        {
            // Valid json that is an array or a scalar gives null through the 'as' cast, the same
            // as text that does not parse.
            try { return Parse(text) as Dictionary<string, object>; }
            catch (FormatException) { return null; }
        }

        static object From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var o = new Dictionary<string, object>();
                    // If a property name appears twice, the indexer assignment lets the last one
                    // win.
                    foreach (JsonProperty p in e.EnumerateObject()) o[p.Name] = From(p.Value);
                    return o;
                case JsonValueKind.Array:
                    var a = new List<object>();
                    foreach (JsonElement x in e.EnumerateArray()) a.Add(From(x));
                    return a;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number:
                    // Whole numbers in long range come back as long (42 gives 42L), others as
                    // decimal (0.1 gives 0.1m, and 9223372036854775808, one past long.MaxValue,
                    // also gives decimal); the double path is reached only when decimal cannot
                    // hold the value.
                    if (e.TryGetInt64(out long l)) return l;
                    if (e.TryGetDecimal(out decimal m)) return m;
                    return (decimal)e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                // The json null value lands here and becomes a C# null.
                default: return null;
            }
        }

        public static object Get(object o, string key)
        {
            var d = o as IDictionary<string, object>;
            // A non-dictionary input, a null key and a missing key all give null, so a key that
            // holds json null reads the same as an absent one; Has tells these apart.
            return d != null && key != null && d.TryGetValue(key, out object v) ? v : null;
        }

        public static bool Has(object o, string key)
        {
            var d = o as IDictionary<string, object>;
            return d != null && key != null && d.ContainsKey(key);
        }

        public static string Str(object o, string key, string def = "")
        {
            object v = Get(o, key);
            if (v == null) return def;
            if (v is string s) return s;
            if (v is bool b) return b ? "true" : "false";
            // Long and decimal values from Parse take this branch; the invariant culture means
            // 1.5m always gives "1.5". Dictionaries and lists give def.
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return def;
        }

        public static long Long(object o, string key, long def = 0)
        {
            object v = Get(o, key);
            if (v is long l) return l;
            if (v is int i) return i;
            // The decimal cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
            if (v is decimal m) return (long)m;
            if (v is double d) return (long)d;
            // Surrounding spaces are trimmed, so " 42 " gives 42, but "4.0" does not parse and
            // gives def.
            if (v is string s && long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long p)) return p;
            return def;
        }

        public static int Int(object o, string key, int def = 0)
        {
            // long.MinValue marks a missing value, so a stored long.MinValue also gives def; other
            // values are clamped, so 5000000000 gives int.MaxValue.
            long v = Long(o, key, long.MinValue);
            return v == long.MinValue ? def : (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, v));
        }

        public static decimal Dec(object o, string key, decimal def = 0m)
        {
            object v = Get(o, key);
            if (v is decimal m) return m;
            if (v is long l) return l;
            if (v is int i) return i;
            if (v is double d) return (decimal)d;
            // With AllowExponent and the thousands separator that Number allows, "1e3" and "1,000"
            // both give 1000.
            if (v is string s && decimal.TryParse(s.Trim(), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal p)) return p;
            return def;
        }

        public static bool Bool(object o, string key, bool def = false)
        {
            object v = Get(o, key);
            // Only real json booleans count; the string "true" gives def.
            return v is bool b ? b : def;
        }

        // the object under key, or null.
        public static Dictionary<string, object> Obj(object o, string key)
        {
            // An array or a scalar under the key also gives null.
            return Get(o, key) as Dictionary<string, object>;
        }

        // the array under key; an empty list when absent (use Has to tell absent from empty).
        public static List<object> Arr(object o, string key)
        {
            return Get(o, key) as List<object> ?? new List<object>();
        }

        /// <summary>
        /// One StringBuilder is passed down the whole recursion, and the text is taken from it once
        /// at the end.
        /// </summary>
        public static string Write(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// Every quoted value goes through here: keys, strings, chars, enums, dates and the
        /// ToString fallback.
        /// </summary>
        public static void WriteString(StringBuilder sb, string s)
        {
            sb.Append(Json.Quote(s));
        }

        /// <summary>
        /// Case order matters: Enum and DateTime are IFormattable and would otherwise be written
        /// unquoted, and dictionaries are IEnumerable and would otherwise become arrays of entries.
        /// </summary>
        static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); return;
                case string s: WriteString(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case char c: WriteString(sb, c.ToString()); return;
                case Enum e: WriteString(sb, e.ToString()); return;
                // The "R" format gives text that parses back to the same double or float.
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case DateTime t: WriteString(sb, t.ToString("o", CultureInfo.InvariantCulture)); return;
                case IFormattable n: sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); return;
                case IDictionary map:
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry kv in map)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // Keys of any type become json strings through invariant conversion; an
                        // int key 5 gives "5".
                        WriteString(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                        sb.Append(':');
                        Write(sb, kv.Value);
                    }
                    sb.Append('}');
                    return;
                case IEnumerable list:
                    sb.Append('[');
                    bool start = true;
                    foreach (object x in list)
                    {
                        if (!start) sb.Append(',');
                        start = false;
                        Write(sb, x);
                    }
                    sb.Append(']');
                    return;
                // Any other object is written as its quoted ToString text.
                default: WriteString(sb, v.ToString()); return;
            }
        }
    }
}
