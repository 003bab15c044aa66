using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // The recurring-billing rules: the plan's dunning calendar, retries,
    // grace, pause and cancel switches and the alert thresholds, kept in one
    // place so every screen reads the same rule tables.

    public sealed class SubSettings
    {
        public readonly List<SubDunningStep> Steps = new List<SubDunningStep>();
        public readonly List<int> Retries = new List<int>();
        public int GraceDays = 3;
        public int QuietFrom = 1260;
        public int QuietTo = 540;
        public int MaxPauseDays = 60;
        public int DeliveryDaysAhead = 2;
        public bool CustomerPause = true;
        public bool CustomerCancel = true;
        public bool Signup = true;
        public bool SignupCash = true;
        public long PastDueAlert;          // 0 = off, else minor-unit amount past due
        public long ChurnAlertBp = 1000;   // 0 = off, else retention in bp

        public static SubSettings Default()
        {
            SubSettings s = new SubSettings();
            // link on the day, reminder at 3, second reminder at 7, suspend at
            // 14, cancel at 30.
            s.Steps.Add(new SubDunningStep { Day = 0, Action = "link" });
            s.Steps.Add(new SubDunningStep { Day = 3, Action = "remind" });
            s.Steps.Add(new SubDunningStep { Day = 7, Action = "remind2" });
            s.Steps.Add(new SubDunningStep { Day = 14, Action = "suspend" });
            s.Steps.Add(new SubDunningStep { Day = 30, Action = "cancel" });
            s.Retries.AddRange(new[] { 1, 3, 5 });
            return s;
        }

        // Reads the saved form; a missing or unreadable text gives the
        // defaults, and a missing key its default value.
        public static SubSettings FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return Default();
            object o;
            try { o = JsonText.Parse(json); }
            catch (Exception) { return Default(); }
            SubSettings s = new SubSettings();
            List<object> steps = JsonText.Arr(o, "steps");
            // An absent "steps" key gives the default calendar, while an empty array gives no
            // steps at all. The same holds for "retries".
            if (!JsonText.Has(o, "steps")) s.Steps.AddRange(Default().Steps);
            else foreach (object e in steps)
                s.Steps.Add(new SubDunningStep {
                    Day = JsonText.Int(e, "day", 0),
                    Action = JsonText.Str(e, "action", "remind") });
            List<object> retries = JsonText.Arr(o, "retries");
            if (!JsonText.Has(o, "retries")) s.Retries.AddRange(Default().Retries);
            else foreach (object r in retries)
            {
                int n;
                // Retry entries that do not read as invariant-culture integers are dropped without
                // error rather than failing the whole load.
                if (int.TryParse(Convert.ToString(r, CultureInfo.InvariantCulture),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) s.Retries.Add(n);
            }
            s.GraceDays = JsonText.Int(o, "grace_days", 3);
            s.QuietFrom = JsonText.Int(o, "quiet_from", 1260);
            s.QuietTo = JsonText.Int(o, "quiet_to", 540);
            s.MaxPauseDays = JsonText.Int(o, "max_pause_days", 60);
            s.DeliveryDaysAhead = JsonText.Int(o, "delivery_days_ahead", 2);
            s.CustomerPause = JsonText.Bool(o, "customer_pause", true);
            s.CustomerCancel = JsonText.Bool(o, "customer_cancel", true);
            s.Signup = JsonText.Bool(o, "signup", true);
            s.SignupCash = JsonText.Bool(o, "signup_cash", true);
            // With no default given, a missing key presumably reads as 0, which switches the alert
            // off.
            s.PastDueAlert = JsonText.Long(o, "past_due_alert");
            s.ChurnAlertBp = JsonText.Long(o, "churn_alert_bp", 1000);
            // Sort runs before returning so that Due and RetryDay can rely on calendar and
            // ascending order. Hand-built settings need Sort called too.
            s.Sort();
            return s;
        }

        // Calendar order: by day, ties in the registry order of the actions.
        public void Sort()
        {
            Steps.Sort(delegate (SubDunningStep a, SubDunningStep b)
            {
                if (a.Day != b.Day) return a.Day.CompareTo(b.Day);
                // An action missing from SubDunningActions.All gets index -1 and sorts ahead of
                // known actions on the same day.
                int x = Array.IndexOf(SubDunningActions.All, a.Action);
                int y = Array.IndexOf(SubDunningActions.All, b.Action);
                return x.CompareTo(y);
            });
            Retries.Sort();
        }

        public JsonObj ToJson()
        {
            List<object> steps = new List<object>();
            foreach (SubDunningStep st in Steps)
                steps.Add(JsonText.Obj().Set("day", st.Day).Set("action", st.Action));
            List<object> retries = new List<object>();
            foreach (int r in Retries) retries.Add(r);
            return JsonText.Obj()
                .Set("steps", steps)
                .Set("retries", retries)
                .Set("grace_days", GraceDays)
                .Set("quiet_from", QuietFrom)
                .Set("quiet_to", QuietTo)
                .Set("max_pause_days", MaxPauseDays)
                .Set("delivery_days_ahead", DeliveryDaysAhead)
                .Set("customer_pause", CustomerPause)
                .Set("customer_cancel", CustomerCancel)
                .Set("signup", Signup)
                .Set("signup_cash", SignupCash)
                .Set("past_due_alert", PastDueAlert)
                .Set("churn_alert_bp", ChurnAlertBp);
        }

        // The save-time check: returns the failing field or "".
        public string Check()
        {
            if (Steps.Count > 12) return "steps";
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (SubDunningStep st in Steps)
                if (st.Day < 0 || st.Day > 120 || !SubDunningActions.Known(st.Action)
                    || !keys.Add(st.Key))
                    return "steps";
            // Up to 6 retry days are allowed, each between 1 and 60. Duplicate retry days are not
            // rejected here.
            if (Retries.Count > 6) return "retries";
            foreach (int r in Retries) if (r < 1 || r > 60) return "retries";
            if (GraceDays < 0 || GraceDays > 60) return "grace_days";
            if (QuietFrom < -1 || QuietFrom > 1439 || QuietTo < -1 || QuietTo > 1439)
                return "quiet";
            if (MaxPauseDays < 1 || MaxPauseDays > 365) return "max_pause_days";
            if (DeliveryDaysAhead < 0 || DeliveryDaysAhead > 14) return "delivery_days_ahead";
            // The ceiling is in minor units, so 100000000000 allows arrears up to one billion in
            // major units.
            if (PastDueAlert < 0 || PastDueAlert > 100000000000L) return "past_due_alert";
            if (ChurnAlertBp < 0 || ChurnAlertBp > 10000) return "churn_alert_bp";
            return "";
        }

        // The alert clock gate, including the wrap past midnight.
        public bool QuietAt(int minute)
        {
            // A negative end switches quiet hours off, and so does an empty window where both ends
            // are the same minute.
            if (QuietFrom < 0 || QuietTo < 0 || QuietFrom == QuietTo) return false;
            // Minutes count from midnight (0..1439), with the start inclusive and the end
            // exclusive. With the defaults 1260..540 the window wraps, so 21:00 (1260) and 08:59
            // (539) are quiet and 09:00 (540) is not.
            return QuietFrom < QuietTo
                ? minute >= QuietFrom && minute < QuietTo
                : minute >= QuietFrom || minute < QuietTo;
        }

        // The next dunning step due now: the first in calendar order whose
        // day has come and which this subscription has not had yet; null
        // when there is none.
        public SubDunningStep Due(int daysPast, ICollection<string> done)
        {
            foreach (SubDunningStep st in Steps)
            {
                // Steps must already be in calendar order, as Sort leaves them, for this early
                // exit to be right. The first step later than today ends the search.
                if (st.Day > daysPast) break;
                // Steps already taken are skipped by Key, so each run returns at most one overdue
                // step, the earliest still outstanding. With a null set, nothing counts as done.
                if (done != null && done.Contains(st.Key)) continue;
                return st;
            }
            return null;
        }

        // Whether a retry is still to attempt: a retry day has come and it is
        // not in the set of days already tried.
        public bool RetryDue(int daysPast, ICollection<int> tried)
        {
            foreach (int r in Retries)
            {
                // Retries stay in ascending order after Sort, but this loop skips instead of
                // breaking, so it does not rely on that order.
                if (r > daysPast) continue;
                if (tried == null || !tried.Contains(r)) return true;
            }
            return false;
        }

        // The latest retry day that has come.
        public int RetryDay(int daysPast)
        {
            int latest = 0;
            // This relies on ascending order: the last qualifying value wins. With retries 1,3,5
            // and daysPast 4 it returns 3, and before day 1 it returns 0.
            foreach (int r in Retries) if (r <= daysPast) latest = r;
            return latest;
        }
    }

    // The included-quantity arithmetic for a period: what the plan promises
    // against what this period has used. Stored usage counts only when its
    // period equals the current one, so an older period's usage reads as zeros.
    public sealed class SubUsage
    {
        public string Period = "";
        public readonly Dictionary<string, int> Included = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> Used = new Dictionary<string, int>(StringComparer.Ordinal);

        public static string KeyOf(SubInclude i)
        {
            // A plan line with no product id is keyed by its trimmed name under "n:", so it cannot
            // collide with an id. Callers must build keys through this same function.
            return (i.Pid ?? "").Length > 0 ? i.Pid : "n:" + (i.Name ?? "").Trim();
        }

        public static SubUsage For(SubPlanDef plan, string period, string storedPeriod,
            IDictionary<string, int> storedUsed)
        {
            SubUsage u = new SubUsage { Period = period ?? "" };
            if (plan != null) foreach (SubInclude i in plan.Includes)
            {
                // Lines with zero or negative quantity add nothing. Lines that share a key add up,
                // so two lines of 2 for one product give 4 included.
                if (i.Qty <= 0) continue;
                string k = KeyOf(i);
                int q;
                u.Included.TryGetValue(k, out q);
                u.Included[k] = q + i.Qty;
            }
            // Usage stored for another period is ignored, so a new period starts from zero.
            // Negative stored counts clamp to 0.
            if (storedUsed != null && storedPeriod == period)
                foreach (KeyValuePair<string, int> kv in storedUsed) u.Used[kv.Key] = Math.Max(0, kv.Value);
            return u;
        }

        public int Left(string key)
        {
            int inc, used;
            Included.TryGetValue(key ?? "", out inc);
            Used.TryGetValue(key ?? "", out used);
            // The result is never negative, even when usage exceeds the allowance.
            return Math.Max(0, inc - used);
        }

        // Spends quantity if the whole amount is available; false (and no
        // change) if not, so a scan that overshoots the allowance cannot
        // half-redeem.
        public bool Redeem(string key, int qty)
        {
            // A quantity of zero or less is refused, and so is any quantity above what is left.
            // With 3 left, a redeem of 4 fails and changes nothing.
            if (qty <= 0 || Left(key) < qty) return false;
            int u;
            Used.TryGetValue(key, out u);
            Used[key] = u + qty;
            return true;
        }
    }

    // The subscription alert texts, shared so every caller words them alike.
    public static class SubText
    {
        // An owner alert. `pctBp` is the retention in basis points and
        // `amount` the arrears already formatted.
        public static string Alert(LocaleStrings t, string kind, string name, int count,
                                   long pctBp, string amount)
        {
            switch (kind)
            {
                case "sub_past_due": return t.T("sub_own_past_due", count, amount);
                case "sub_churn": return t.T("sub_own_churn", Pct(pctBp), count);
                case "sub_unscheduled": return t.T("sub_own_unscheduled", name, count);
            }
            // For an unknown kind, the raw kind string is returned as the text.
            return kind;
        }

        public static string Pct(long bp)
        {
            // Basis points become a percentage with at most one decimal: 1000 gives "10", 1250
            // gives "12.5", and 1255 gives "12.6" under decimal's default rounding.
            return (bp / 100.0m).ToString("0.#", CultureInfo.InvariantCulture);
        }
    }

    // Supplier price lists: reading an uploaded sheet into checked rows of
    // codes, names, prices, pack sizes and minimum order quantities.
    public sealed class PriceListRow
    {
        public int Line;
        public long Price;           // minor units (hundredths)
        public long MinQty;          // milli-units, default = pack qty
        public bool GtinChecked;     // the check digit holds
        public string Gtin = "";     // the normalized code
        public string Name = "";
        public string Brand = "";
        public string Category = "";
        public string Unit = "each";
        public long PackQty = 1000;  // milli-units per pack
        public string Error = "";    // a localization key, empty = imports
    }

    public sealed class PriceListResult
    {
        public readonly List<PriceListRow> Rows = new List<PriceListRow>();
        public string Problem = "";            // a localization key, empty = parsed
        public bool Ok { get { return Problem.Length == 0; } }
        // What each canonical field was read from (canonical => header).
        public readonly Dictionary<string, string> Columns =
            new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public static class SupplierPriceList
    {
        // Reading stops past this many data rows and reports the list as too long.
        public const int MaxRows = 500;

        private const int HeaderScan = 15;

        // One header classified into a canonical field: "gtin" (a barcode
        // column), "gtin2" (a code column), "name", "name2" (a description
        // column), "price", "pack", "min", "unit", "brand", "category".
        // The first field whose synonyms match wins; null when none does.
        public static string FieldOf(string header)
        {
            // Matching uses the same normalization on both the header and each synonym, so
            // synonyms may be written in any spacing or case that HeaderNorm folds.
            string h = Key(header);
            if (h.Length == 0) return null;
            // Dictionary enumeration order is not guaranteed by contract, so "first field" depends
            // on the insertion order kept by Dictionary in practice. A word listed under two
            // fields would resolve by that order.
            foreach (KeyValuePair<string, string[]> field in Words)
                foreach (string syn in field.Value)
                    if (h == Key(syn)) return field.Key;
            return null;
        }

        // Header words compare after the product import's normalization, with
        // '.', '/', '#', '_', '-' and apostrophes dropped ("Price (EXC.VAT)",
        // "UPC/EAN").
        private static string Key(string s)
        {
            string k = ProductIO.HeaderNorm(s ?? "");
            StringBuilder sb = new StringBuilder(k.Length);
            foreach (char c in k)
                if (c != '.' && c != '/' && c != '#' && c != '_' && c != '-'
                    && c != '\'' && c != '’') sb.Append(c);
            return sb.ToString();
        }

        public static PriceListResult Read(byte[] bytes)
        {
            string problem;
            List<string[]> table = ImportFiles.ReadRows(bytes, out problem);
            if (table == null) return new PriceListResult { Problem = problem };
            return Parse(table);
        }

        // The header is the first row carrying a price column AND a name-or-
        // code column. Every row after it is data; blank rows are skipped.
        public static PriceListResult Parse(List<string[]> table)
        {
            PriceListResult res = new PriceListResult();
            int head = -1;
            Dictionary<string, int> cols = null;
            // Only the first HeaderScan rows are searched, which allows for title lines above the
            // header.
            for (int i = 0; i < table.Count && i < HeaderScan; i++)
            {
                Dictionary<string, int> map = Map(table[i]);
                if (!map.ContainsKey("price")) continue;
                // This test runs after Map has folded a code column into "gtin" and a description
                // column into "name", so those columns alone can qualify a header.
                if (!map.ContainsKey("gtin") && !map.ContainsKey("name")) continue;
                head = i;
                cols = map;
                break;
            }
            if (head < 0)
            {
                res.Problem = "smi_no_header";
                return res;
            }
            foreach (KeyValuePair<string, int> kv in cols)
                res.Columns[kv.Key] = table[head][kv.Value].Trim();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int r = head + 1; r < table.Count; r++)
            {
                string[] cells = table[r];
                if (Blank(cells)) continue;
                // Blank rows do not count toward MaxRows. Rows with errors do count, and the rows
                // read so far are kept alongside the problem.
                if (res.Rows.Count >= MaxRows)
                {
                    res.Problem = "smi_too_many";
                    break;
                }
                // Line is the row's one-based position in the sheet, including rows above the
                // header.
                PriceListRow row = Row(cells, cols, r + 1);
                // The first occurrence of a barcode wins, and later copies are marked as
                // duplicates. A row with an error never claims its code.
                if (row.Error.Length == 0 && row.Gtin.Length > 0 && !seen.Add(row.Gtin))
                    row.Error = "smi_err_dup";
                res.Rows.Add(row);
            }
            if (res.Rows.Count == 0 && res.Problem.Length == 0)
                res.Problem = "smi_no_rows";
            return res;
        }

        // The FIRST matching column wins a canonical field. A code column
        // stands in for a missing barcode column (gtin2 -> gtin) and a
        // description column for a missing name column (name2 -> name).
        private static Dictionary<string, int> Map(string[] header)
        {
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int c = 0; c < header.Length; c++)
            {
                string f = FieldOf(header[c]);
                // The leftmost column wins when two headers map to the same field.
                if (f != null && !map.ContainsKey(f)) map[f] = c;
            }
            int second;
            if (!map.ContainsKey("gtin") && map.TryGetValue("gtin2", out second)) map["gtin"] = second;
            if (!map.ContainsKey("name") && map.TryGetValue("name2", out second)) map["name"] = second;
            map.Remove("gtin2");
            map.Remove("name2");
            return map;
        }

        private static string Cell(string[] cells, Dictionary<string, int> cols, string field)
        {
            int c;
            // A short row, or a field with no column, gives an empty cell.
            if (!cols.TryGetValue(field, out c) || c >= cells.Length) return "";
            return (cells[c] ?? "").Trim();
        }

        private static PriceListRow Row(string[] cells, Dictionary<string, int> cols, int line)
        {
            PriceListRow row = new PriceListRow { Line = line };
            row.Name = Clip(Cell(cells, cols, "name"), 180);
            row.Brand = Clip(Cell(cells, cols, "brand"), 120);
            row.Category = Clip(Cell(cells, cols, "category"), 100);
            row.Unit = Unit(Cell(cells, cols, "unit"));
            string gtins = Cell(cells, cols, "gtin");
            if (gtins.Length > 0)
            {
                row.Gtin = Gtin(gtins);
                if (row.Gtin.Length == 0)
                {
                    row.Error = "smi_err_gtin";
                    return row;
                }
                // A failed check digit only clears GtinChecked. The row still imports.
                row.GtinChecked = BarcodeCheck.IsValidGs1(row.Gtin);
            }
            // A row needs either a usable code or a name. Once a code has been read, the name may
            // be empty.
            if (row.Gtin.Length == 0 && row.Name.Length == 0)
            {
                row.Error = "smi_err_name";
                return row;
            }
            decimal price;
            if (!Number(Cell(cells, cols, "price"), out price) || price <= 0m || price > 1000000m)
            {
                row.Error = "smi_err_price";
                return row;
            }
            // Prices go to hundredths, rounding half away from zero: 1.005 gives 101. A positive
            // price under 0.005 rounds to 0 and is refused.
            row.Price = (long)Math.Round(price * 100m, MidpointRounding.AwayFromZero);
            if (row.Price <= 0) { row.Error = "smi_err_price"; return row; }
            string pack = Cell(cells, cols, "pack");
            string min = Cell(cells, cols, "min");
            decimal packQty = 1m;
            if (pack.Length > 0)
            {
                if (!Number(pack, out packQty) || packQty <= 0m || packQty > 100000m)
                {
                    row.Error = "smi_err_pack";
                    return row;
                }
            }
            // Pack sizes are stored in thousandths. With no pack column, the pack is one unit
            // (1000). A pack of 0.0004 rounds to 0 and is refused.
            row.PackQty = (long)Math.Round(packQty * 1000m, MidpointRounding.AwayFromZero);
            if (row.PackQty <= 0) { row.Error = "smi_err_pack"; return row; }
            if (min.Length == 0)
            {
                row.MinQty = row.PackQty;
            }
            else
            {
                decimal minQty;
                if (!Number(min, out minQty) || minQty <= 0m || minQty > 100000000m)
                {
                    row.Error = "smi_err_min";
                    return row;
                }
                row.MinQty = (long)Math.Round(minQty * 1000m, MidpointRounding.AwayFromZero);
                // The minimum order must be a whole number of packs: with a pack of 12 (12000), a
                // minimum of 24 passes and 30 fails. On this failure MinQty stays set.
                if (row.MinQty % row.PackQty != 0)
                    row.Error = "smi_err_min";
            }
            return row;
        }

        private static string Clip(string s, int max)
        {
            // Line breaks and tabs become spaces before trimming and clipping, so a clipped value
            // stays on one line.
            s = (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static bool Blank(string[] row)
        {
            foreach (string c in row) if ((c ?? "").Trim().Length > 0) return false;
            return true;
        }

        // A number after the same cleanup the product import uses.
        public static bool Number(string s, out decimal value)
        {
            value = 0m;
            string x = ImportFiles.CleanNumber(s ?? "");
            if (x.Length == 0) return false;
            // decimal.MinValue serves as the "unparseable" sentinel, so that exact value can never
            // be read as a number.
            decimal d = Fmt.ParseMoney(x, decimal.MinValue);
            if (d == decimal.MinValue) return false;
            value = d;
            return true;
        }

        // A GTIN as text, never as a number: Arabic-Indic digits become ASCII,
        // spaces and dashes go. A value in scientific notation or with a
        // decimal point is expanded, and refused if it is not whole or has
        // lost digits. 7 and 11 digits get their leading zero back (GTIN-8
        // and GTIN-12); only 8, 12, 13 and 14 digit codes are accepted.
        public static string Gtin(string s)
        {
            s = s ?? "";
            // A leading apostrophe, the sheet text marker, is dropped.
            string raw = s.Trim().TrimStart('\'');
            StringBuilder sb = new StringBuilder(raw.Length);
            foreach (char ch in raw)
            {
                char c = ch;
                if (c >= '\u0660' && c <= '\u0669') c = (char)('0' + (c - '\u0660'));
                else if (c >= '\u06F0' && c <= '\u06F9') c = (char)('0' + (c - '\u06F0'));
                if (c == ' ' || c == '-' || c == '\u00A0') continue;
                sb.Append(c);
            }
            string digits = sb.ToString();
            // A code stored as a number shows up as "5.01234E+12" or "123.0". It is expanded only
            // if the value is whole and positive.
            if (digits.IndexOfAny(new[] { 'E', 'e' }) >= 0 || digits.IndexOf('.') >= 0)
            {
                decimal d;
                if (!decimal.TryParse(digits, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out d)
                    || d != Math.Floor(d) || d <= 0m) return "";
                digits = d.ToString("0", CultureInfo.InvariantCulture);
                // Fewer shown digits than the expanded code means digits were lost.
                if (s.IndexOfAny(new[] { 'E', 'e' }) >= 0
                    && s.Split('E', 'e')[0].Replace(".", "").Replace("-", "").Trim().Length
                        < digits.Length - 1) return "";
            }
            foreach (char c in digits)
                if (c < '0' || c > '9') return "";
            // A code that lost its leading zero in a numeric cell gets it back: 7 digits become
            // GTIN-8 and 11 become GTIN-12.
            if (digits.Length == 7 || digits.Length == 11) digits = "0" + digits;
            if (digits.Length != 8 && digits.Length != 12 && digits.Length != 13 && digits.Length != 14) return "";
            return digits;
        }

        // Units: the words supplier sheets use, mapped onto the canonical
        // vocabulary (each kg litre metre); anything else is "each".
        public static string Unit(string s)
        {
            string k = Key(s);
            if (k.Length == 0) return "each";
            switch (k)
            {
                // Matching uses Key, so case, dots and dashes have already been removed: "Kg." and
                // "KG" both match "kg".
                case "kg": case "كغ": case "kgs": case "كجم": case "کلو":
                case "kilo": case "كيلو": case "किलो":
                case "kilogram": case "كيلوجرام": case "كيلوغرام": case "kilograms": return "kg";
                case "lt": case "ltr": case "لتر": case "ليتر": case "لیٹر": case "लीटर":
                case "litre": case "liter": case "litres": case "liters": case "l": return "litre";
                case "mtr": case "متر": case "मीटर": case "میٹر":
                case "metre": case "meter": case "metres": case "meters": case "m": return "metre";
            }
            return "each";
        }

        // The synonym dictionary: ONE sequence per canonical field, in
        // matching preference; FieldOf takes the first field that matches.
        private static readonly Dictionary<string, string[]> Words =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "gtin", new[] { "gtin", "gtin13", "gtin14", "ean", "ean13", "ean8", "upc",
              "barcode", "barcodes", "barcodeno", "barcodenumber", "itembarcode",
              "productbarcode",
              "الباركود", "باركود", "رقمالباركود", "كودالباركود", "رمزالباركود",
              "بارکود", "बारकोड", "بارکوڈ" } },
            { "gtin2", new[] { "code", "itemcode", "productcode",
              "الكود", "كود", "كودالصنف", "كودالمنتج" } },
            { "name", new[] { "name", "productname", "itemname", "product", "item", "article",
              "الاسم", "اسم", "اسمالصنف", "الصنف", "صنف", "المنتج", "منتج", "اسمالمنتج",
              "नाम", "उत्पाद", "نام", "پروڈکٹ" } },
            { "name2", new[] { "description", "itemdescription", "productdescription",
              "البيان", "الوصف" } },
            { "price", new[] { "price", "unitprice", "wholesaleprice", "wholesale",
              "tradeprice", "priceperunit", "netprice", "cost", "rate",
              "pricebeforevat", "priceexvat", "priceexcludingvat",
              "السعر", "سعر", "سعرالجمله", "سعرالوحده", "سعرالقطعه",
              "الثمن", "ثمن", "سعرالتاجر", "التكلفه",
              "कीमत", "मूल्य", "قیمت" } },
            { "pack", new[] { "pack", "packsize", "packqty", "packquantity", "pack_qty",
              "case", "casesize", "caseqty", "carton", "cartonqty", "cartonsize",
              "unitspercase", "unitsperpack", "unitspercarton", "qtyperpack", "qtypercase",
              "العبوه", "عبوه", "حجمالعبوه", "عددالعبوه", "التعبئه", "تعبئه",
              "الكرتونه", "كرتونه", "عددفيالكرتونه", "عددالقطعفيالكرتونه",
              "القطعفيالكرتونه", "الكرتون",
              "पैक", "پیک" } },
            { "min", new[] { "min", "minorder", "minimumorder", "minqty", "minimumqty",
              "minimumquantity", "moq", "minorderqty", "minimum",
              "الحدالادني", "الحدالادنيللطلب", "اقلكميه", "اقلطلب",
              "حدادنيللطلب", "اقلكميهللطلب",
              "न्यूनतमऑर्डर", "کمازکمآرڈر" } },
            { "unit", new[] { "unit", "uom", "unitofmeasure", "sellingunit",
              "الوحده", "وحده", "وحدهالبيع", "इकाई", "اکائی" } },
            { "brand", new[] { "brand", "make", "manufacturer",
              "الماركه", "ماركه", "البراند", "العلامهالتجاريه", "الشركه",
              "ब्रांड", "برانڈ" } },
            { "category", new[] { "category", "group", "department", "section",
              "الفئه", "فئه", "القسم", "قسم", "التصنيف", "المجموعه", "श्रेणी", "زمرہ" } },
        };
    }

    public sealed class SupportSetting
    {
        public string Key = "";
        public string Group = "";
        public string Kind = "";
        public string Ar = "";
        public string En = "";
        public string Gate = "";
        public decimal Min, Max;
        public int MaxLen;
        public string[] Choices = new string[0];
    }

}
