/*
 * Builds CRM follow-up settings from a JSON blob on top of country-specific pacing defaults,
 * writes them back under the same keys, and validates them field by field. It also maps CRM alert
 * kinds to localized message keys. It also converts exported CSV bytes into a workbook or JSON,
 * checking size limits before any conversion work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    // CRM follow-up settings: message pacing, WhatsApp template, VIP spend
    // threshold and the number of days after which an order counts as stuck.
    public sealed class CrmSettings
    {
        /// <summary>
        /// FromJson replaces this with CrmPacing.ForCountry(country), so the country decides the
        /// pacing defaults.
        /// </summary>
        public CrmPacing Pacing = new CrmPacing();
        public string WaTemplate = ""; // empty = no template
        public string WaTemplateLang = ""; // e.g. ar / en
        public long VipSpend;
        public int StuckDays = 14;

        /// <summary>
        /// Blank or unparseable JSON yields the country defaults. Each pacing read passes the
        /// current default as its fallback, and Clamp runs only after every key has been read.
        /// </summary>
        public static CrmSettings FromJson(string json, string country)
        {
            CrmSettings s = new CrmSettings { Pacing = CrmPacing.ForCountry(country) };
            if (string.IsNullOrWhiteSpace(json)) return s;
            object root;
            try { root = JsonText.Parse(json); }
            catch (Exception) { return s; }
            s.Pacing.DailyCap = JsonText.Int(root, "daily_cap", s.Pacing.DailyCap);
            s.Pacing.PerCustomerMonth = JsonText.Int(root, "per_month", s.Pacing.PerCustomerMonth);
            s.Pacing.QuietFrom = JsonText.Int(root, "quiet_from", s.Pacing.QuietFrom);
            s.Pacing.QuietTo = JsonText.Int(root, "quiet_to", s.Pacing.QuietTo);
            s.WaTemplate = JsonText.Str(root, "wa_template");
            s.WaTemplateLang = JsonText.Str(root, "wa_template_lang");
            // A negative stored spend is floored to 0.
            s.VipSpend = Math.Max(0, JsonText.Long(root, "vip_spend"));
            s.StuckDays = JsonText.Int(root, "stuck_days", 14);
            s.Pacing.Clamp(country);
            return s;
        }

        /// <summary>
        /// Keys match those read by FromJson, so saved settings load back the same.
        /// </summary>
        public JsonObj ToJson()
        {
            return JsonText.Obj()
                .Set("daily_cap", Pacing.DailyCap)
                .Set("per_month", Pacing.PerCustomerMonth)
                .Set("quiet_from", Pacing.QuietFrom)
                .Set("quiet_to", Pacing.QuietTo)
                .Set("wa_template", WaTemplate)
                .Set("wa_template_lang", WaTemplateLang)
                .Set("vip_spend", VipSpend)
                .Set("stuck_days", StuckDays);
        }

        /// <summary>
        /// Returns the key of the first failing field, or "" when all pass. For example, a template
        /// "order-ready" fails on the '-'. char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        public string Check()
        {
            if (Pacing.DailyCap < 1 || Pacing.DailyCap > 1000) return "daily_cap";
            if (Pacing.PerCustomerMonth < 1 || Pacing.PerCustomerMonth > 8) return "per_month";
            if ((WaTemplate ?? "").Length > 120 || (WaTemplate ?? "").Any(ch => !char.IsLetterOrDigit(ch) && ch != '_')) return "wa_template";
            if ((WaTemplateLang ?? "").Length > 10) return "wa_template_lang";
            if (VipSpend < 0 || VipSpend > 100000000000L) return "vip_spend";
            if (StuckDays < 1 || StuckDays > 365) return "stuck_days";
            return "";
        }
    }

    // Localized text for CRM alerts; unknown kinds come back unchanged.
    public static class CrmText
    {
        /// <summary>
        /// Each key gets its own argument order: done takes a count, quiet takes days, and stuck
        /// takes the reference and days. The amount always comes last.
        /// </summary>
        public static string Alert(LocaleStrings t, string kind, string name, string reference, int days, int count, string amount)
        {
            switch (kind)
            {
                case "crm_done": return t.T("scrm_own_done", new object[] { name, count, amount });
                case "crm_quiet": return t.T("scrm_own_quiet", new object[] { name, days, amount });
                case "crm_stuck": return t.T("scrm_own_stuck", new object[] { name, reference, days, amount });
                default: return kind;
            }
        }
    }

    public static class CsvFormatExport
    {
        // Same data in the chosen format: CSV as is, an Excel workbook, or JSON. Capped
        // so a very large export cannot exhaust memory building the workbook.
        public const string FileFilter = "CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|JSON (*.json)|*.json";
        public static byte[] Convert(byte[] csv, string source, string format, bool rtl)
        {
            // The 10 MiB limit applies even to plain CSV, which returns the same array without
            // parsing.
            if (csv == null || csv.Length > 10 * 1024 * 1024) throw new ArgumentException("Export too large");
            if (format == "csv") return csv;
            List<string[]> rows = ExportCsvRows.Parse(System.Text.Encoding.UTF8.GetString(csv));
            // 1,048,576 rows and 16,384 columns are the xlsx worksheet limits.
            if (rows.Count > 1048576 || rows.Any(row => row.Length > 16384)) throw new ArgumentException("Export too large");
            if (format == "xlsx")
            {
                XlsxSheet sheet = new XlsxSheet("Export");
                // The flag is true only for the first row added.
                foreach (string[] row in rows) sheet.Add(sheet.Rows.Count == 0, row.Cast<object>().ToArray());
                return Xlsx.Write(new[] { sheet }, rtl);
            }
            if (format == "json")
            {
                // UTF8Encoding(false) writes no byte-order mark. Only the file name of the source
                // path is kept.
                return new System.Text.UTF8Encoding(false).GetBytes(JsonText.Write(
                    JsonText.Obj().Set("source", System.IO.Path.GetFileName(source ?? "export.csv")).Set("cell_type", "text").Set("rows", rows)));
            }
            throw new ArgumentException("Unsupported export format");
        }
    }
}
