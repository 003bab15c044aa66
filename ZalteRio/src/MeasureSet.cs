using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // Tailoring measurements. A client's measurement card: the numbers taken
    // (chest, waist…), the unit they were taken in, and who took them.
    public sealed class MeasureSet
    {
        public string Id = "";               // 1..40
        public string Name = "";
        public string Garment = "";          // what it is taken for
        public string Unit = "cm";
        public string At = "";               // moment it was taken
        public string By = "";
        public string Note = "";
        public readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();

        public string Get(string field)
        {
            // The first entry with this key wins; a missing field gives "" rather than null.
            foreach (var kv in Values) if (kv.Key == field) return kv.Value;
            return "";
        }

        // "chest 92 · waist 78 · hips 100 cm"
        public string Line(Func<string, string> fieldName)
        {
            var parts = new List<string>();
            foreach (var kv in Values)
                if (kv.Value.Length > 0)
                    parts.Add((fieldName != null ? fieldName(kv.Key) : kv.Key) + " " + kv.Value);
            // The unit is written once, at the end, and only when some value was shown; a card
            // with all values empty gives "".
            return string.Join(" · ", parts.ToArray()) + (parts.Count > 0 ? " " + Unit : "");
        }

        public JsonObj ToJson()
        {
            var v = JsonText.Obj();
            foreach (var kv in Values) v.Set(kv.Key, kv.Value);
            var o = JsonText.Obj().Set("id", Id).Set("name", Name)
                .Set("garment", Garment).Set("unit", Unit)
                .Set("at", At).Set("by", By).Set("values", v);
            if (Note.Length > 0) o.Set("note", Note);
            return o;
        }

        // Tolerant: unknown fields dropped, over-long values cut rather than fatal.
        public static MeasureSet FromJson(object o)
        {
            if (o == null) return null;
            var m = new MeasureSet
            {
                Id = Job.Cut(JsonText.Str(o, "id"), 40),
                Name = Job.Cut(JsonText.Str(o, "name"), 60),
                Garment = Job.Cut(JsonText.Str(o, "garment"), 40),
                Unit = JsonText.Str(o, "unit") == "in" ? "in" : "cm",
                At = JsonText.Str(o, "at"),
                By = Job.Cut(JsonText.Str(o, "by"), 80),
                Note = Job.Cut(JsonText.Str(o, "note"), 200),
            };
            var vals = JsonText.Obj(o, "values");
            if (vals != null)
                foreach (var kv in vals)
                {
                    // Numbers in the JSON are turned into invariant text, and every value is cut
                    // to 12 characters whatever its type.
                    var val = Job.Cut(kv.Value as string ?? (kv.Value == null ? "" : Convert.ToString(kv.Value, CultureInfo.InvariantCulture)), 12);
                    // Empty keys and keys over 40 characters are skipped, and a card keeps at most
                    // 30 values; anything past that is dropped silently.
                    if (kv.Key.Length > 0 && kv.Key.Length <= 40 && m.Values.Count < 30)
                        m.Values.Add(new KeyValuePair<string, string>(kv.Key, val));
                }
            // A card with no id or no name is no card at all, and null is returned, just as for
            // null input.
            return m.Id.Length > 0 && m.Name.Length > 0 ? m : null;
        }

        // One typed measurement: Western or Arabic-Indic digits, "." or "," (or the
        // Arabic decimal mark) as the decimal mark, nothing else — no sign, no words.
        // "92cm" is rejected. Anything not between 0 and 1000 is "".
        public static string Clean(string typed)
        {
            var b = new StringBuilder();
            bool dot = false;
            foreach (char ch in (typed ?? "").Trim())
            {
                // Arabic-Indic digits U+0660..U+0669 map one to one onto '0'..'9', so "٩٢" is read
                // as "92".
                char c = ch >= '\u0660' && ch <= '\u0669' ? (char)('0' + (ch - '\u0660')) : ch;
                if (c >= '0' && c <= '9') b.Append(c);
                else if ((c == '.' || c == ',' || c == '\u066b') && !dot && b.Length > 0) { b.Append('.'); dot = true; }
                else return "";
            }
            // A trailing decimal mark is dropped, so "92." gives "92"; a leading one never gets
            // in, because the mark is only taken after a digit.
            string num = b.ToString().TrimEnd('.');
            decimal v;
            // Zero and anything from 1000 up count as not measured, so "0" and "1000" both give
            // "".
            if (num.Length == 0 || !decimal.TryParse(num, NumberStyles.Number, CultureInfo.InvariantCulture, out v) || v <= 0m || v >= 1000m)
                return "";
            return v.ToString("0.##", CultureInfo.InvariantCulture);   // "92.50" → "92.5", as taken on a tape
        }
    }
}
