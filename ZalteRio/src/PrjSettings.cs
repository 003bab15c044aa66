/*
 * Holds a company's project settings and converts them to and from JSON. FromJson starts from the
 * field defaults and returns them untouched on blank or unparsable text. It clamps the three long
 * amounts at zero and drops non-positive rates. Upper bounds and the int ranges are left to Check,
 * which FromJson does not call, so the caller must run it.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // ---- settings --------------------------------------------------------

    // The company projects settings, one JSON record; absent values take
    // the defaults below.
    public sealed class PrjSettings
    {
        public long RetentionBp, MarkupBp, BillRate;
        public int UnbilledDays = 30;
        public int RetentionDays;
        public int WeekStart = 1;
		/// <summary>
		/// Rates are keyed ordinally, so keys that differ only in case are distinct. FromJson
		/// stores only positive values under non-empty keys.
		/// </summary>
		public readonly Dictionary<string, long> Rates = new Dictionary<string, long>(StringComparer.Ordinal);

        public static PrjSettings FromJson(string json)
        {
            PrjSettings p = new PrjSettings();
            if (string.IsNullOrWhiteSpace(json)) return p;
            object o;
            // Any parse exception yields the all-default settings rather than a partial read.
            try { o = JsonText.Parse(json); } catch (Exception) { return p; }
            p.RetentionBp = Math.Max(0L, JsonText.Long(o, "retention_bp"));
            p.MarkupBp = Math.Max(0L, JsonText.Long(o, "markup_bp"));
            p.BillRate = Math.Max(0L, JsonText.Long(o, "bill_rate"));
            p.UnbilledDays = JsonText.Int(o, "unbilled_days", 30);
            p.RetentionDays = JsonText.Int(o, "retention_days", 0);
            p.WeekStart = JsonText.Int(o, "week_start", 1);
            Dictionary<string, object> rates = JsonText.Obj(o, "rates");
            if (rates != null)
            {
                foreach (string k in rates.Keys)
                {
                    long v = JsonText.Long(rates, k);
                    if (v > 0 && k.Length > 0) p.Rates[k] = v;
                }
            }
            return p;
        }

        public JsonObj ToJson()
        {
            JsonObj rates = JsonText.Obj();
            foreach (KeyValuePair<string, long> a in Rates) rates.Set(a.Key, a.Value);
            return JsonText.Obj()
                .Set("retention_bp", RetentionBp).Set("markup_bp", MarkupBp).Set("bill_rate", BillRate)
                .Set("unbilled_days", UnbilledDays).Set("retention_days", RetentionDays)
                .Set("week_start", WeekStart)
                .Set("rates", rates);
        }

        // The name of the first value out of range, or "" when all are fine.
        public string Check()
        {
            // Checks run in a fixed order and stop at the first failure, so RetentionBp 6000 with
            // WeekStart 9 reports only "retention_bp".
            if (RetentionBp < 0 || RetentionBp > 5000) return "retention_bp";
            if (MarkupBp < 0 || MarkupBp > 100000) return "markup_bp";
            if (BillRate < 0 || BillRate > 100000000) return "bill_rate";
            if (UnbilledDays < 1 || UnbilledDays > 365) return "unbilled_days";
            if (RetentionDays < 0 || RetentionDays > 1095) return "retention_days";
            if (WeekStart < 0 || WeekStart > 6) return "week_start";
            // At most 500 rates are allowed, and each must be from 1 to 100000000.
            if (Rates.Count > 500) return "rates";
            foreach (long r in Rates.Values) if (r <= 0 || r > 100000000) return "rates";
            return "";
        }
    }
}
