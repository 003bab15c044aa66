using System;

namespace ZalteRio
{
    /// <summary>The seller of a sale, as a small JSON object in its own column.</summary>
    public static class SellerWire
    {
        public const string Field = "sp";

        public static JsonObj ToJson(string id, string name)
        {
            return JsonText.Obj().Set("id", id ?? "").Set("name", name ?? "");
        }

        public static string ToColumn(Sale s)
        {
            if (s == null || Fmt.IsBlank(s.Seller)) return "";
            // The JSON is cleaned for a tab-separated column, so separators inside a name cannot
            // break the row.
            return Tsv.Clean(JsonText.Write(ToJson(s.Seller, s.SellerName)));
        }

        /// <summary>Reads either a parsed object or its JSON text; anything unreadable gives no seller,
        /// and a name without an id is dropped.</summary>
        public static void Read(object o, out string id, out string name)
        {
            id = "";
            name = "";
            if (o == null) return;
            string text = o as string;
            if (text != null)
            {
                text = text.Trim();
                if (text.Length == 0) return;
                try
                {
                    // Unparseable text is treated as no seller, never as an error.
                    o = JsonText.Parse(text);
                }
                catch (FormatException) { return; }
            }
            id = StaffMember.Cut(JsonText.Str(o, "id"), 40);
            name = StaffMember.Cut(JsonText.Str(o, "name"), 60);
            // A name on its own cannot identify anyone, so it is discarded.
            if (id.Length == 0) name = "";
        }

        public static void Apply(Sale s, object o)
        {
            if (s == null) return;
            string id, name;
            Read(o, out id, out name);
            // Both fields are always overwritten, so a missing seller clears any seller already
            // set.
            s.Seller = id;
            s.SellerName = name;
        }
    }
}
