/*
 * Holds the importer's reading of one file: which sheet, which header rows, each column with its
 * mapped field, the profile and the options. The column mapping can be exported as a plain array
 * and replaced from one. ToJson and FromJson carry all of this through a JSON object. Enums are
 * written as short strings, and reading falls back to fixed defaults for anything missing.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // What the importer understood of a file: sheet, header rows, columns with their mapping,
    // the vendor profile and the options. Round-trips through JSON.
    public sealed class ImpSession
    {
        public string Kind = "products";
        /// <summary>
        /// Sheet and HeaderRow start at zero. Only HeaderRows has an explicit default of 1, and
        /// FromJson falls back to the same 1.
        /// </summary>
        public int Sheet, HeaderRow, HeaderRows = 1;
        public readonly List<ImpColumn> Columns = new List<ImpColumn>();
        public ImpOptions Options = new ImpOptions();
        public string ProfileId = "";
        /// <summary>
        /// Gives one entry per column, in column order, with a null Field read as "", so the result
        /// lines up index by index with Columns and can be edited and handed back to SetMapping.
        /// </summary>
        public string[] Mapping()
        {
            var m = new string[Columns.Count];
            for (int i = 0; i < Columns.Count; i++) m[i] = Columns[i].Field ?? "";
            return m;
        }
        public void SetMapping(IList<string> fields)
        {
            // Walks only as far as the shorter of Columns and fields; a null list changes nothing,
            // and extra entries at either end are ignored.
            for (int i = 0; i < Columns.Count && fields != null && i < fields.Count; i++)
            {
                var f = (fields[i] ?? "").Trim();
                // A field the current Kind does not know is cleared rather than kept, so an
                // unknown name such as "bogus" leaves the column unmapped.
                if (f.Length > 0 && ImpKinds.Field(Kind, f) == null) f = "";
                // How becomes "user" only for columns whose field actually changed; passing back
                // an unchanged mapping keeps each column's earlier How.
                if (f != Columns[i].Field) { Columns[i].Field = f; Columns[i].How = "user"; }
            }
        }
        public string ToJson()
        {
            var r = JsonText.Obj().Set("kind", Kind).Set("sheet", (long)Sheet).Set("header_row", (long)HeaderRow).Set("header_rows", (long)HeaderRows).Set("profile", ProfileId);
            var cols = new List<object>();
            foreach (var c in Columns)
            {
                var sm = new List<object>();
                foreach (var s in c.Samples) sm.Add(s);
                cols.Add(JsonText.Obj().Set("i", (long)c.Index).Set("header", c.Header).Set("field", c.Field).Set("how", c.How)
                    .Set("store", c.Store).Set("samples", sm));
            }
            r.Set("columns", cols);
            // A MinValue opening date, a null decimal choice or a null date order are each written
            // as "", which FromJson reads back as the same unset value.
            var op = JsonText.Obj().Set("mode", Options.Mode).Set("opening_date", Options.OpeningDate > DateTime.MinValue ? Fmt.Date(Options.OpeningDate) : "")
                .Set("branch", Options.Branch ?? "").Set("decimal", Options.Decimal == null ? "" : (Options.Decimal == ImpDecimal.Comma ? "comma" : "point"))
                .Set("date_order", Options.DateOrder == null ? "" : (Options.DateOrder == ImpDateOrder.MonthFirst ? "mdy" : "dmy"));
            r.Set("options", op);
            return r.ToString();
        }
        public static ImpSession FromJson(string json)
        {
            var s = new ImpSession();
            // Null input is parsed as an empty object; if parsing still yields nothing, the fresh
            // default session is returned.
            var o = JsonText.ParseObject(json ?? "{}");
            if (o == null) return s;
            s.Kind = JsonText.Str(o, "kind", "products");
            s.Sheet = JsonText.Int(o, "sheet"); s.HeaderRow = JsonText.Int(o, "header_row"); s.HeaderRows = JsonText.Int(o, "header_rows", 1); s.ProfileId = JsonText.Str(o, "profile");
            foreach (var v in JsonText.Arr(o, "columns") ?? new List<object>())
            {
                var c = new ImpColumn { Index = JsonText.Int(v, "i"), Header = JsonText.Str(v, "header"), Field = JsonText.Str(v, "field"),
                    How = JsonText.Str(v, "how"), Store = JsonText.Str(v, "store") };
                var sm = JsonText.Arr(v, "samples");
                if (sm != null) foreach (var x in sm) c.Samples.Add(x as string ?? "");
                s.Columns.Add(c);
            }
            var op = JsonText.Obj(o, "options");
            if (op != null)
            {
                s.Options.Mode = ImpModes.Normalize(JsonText.Str(op, "mode"));
                var d = Fmt.ParseDate(JsonText.Str(op, "opening_date")); s.Options.OpeningDate = d;
                // When the options object exists but has no branch, the branch becomes "main".
                s.Options.Branch = JsonText.Str(op, "branch", "main");
                // Any string other than "comma" or "point" leaves the choice null, and the same
                // holds for "mdy" and "dmy" on the next line.
                var dec = JsonText.Str(op, "decimal"); s.Options.Decimal = dec == "comma" ? ImpDecimal.Comma : (dec == "point" ? ImpDecimal.Point : null);
                var dop = JsonText.Str(op, "date_order"); s.Options.DateOrder = dop == "mdy" ? ImpDateOrder.MonthFirst : (dop == "dmy" ? ImpDateOrder.DayFirst : null);
            }
            return s;
        }
    }
}
