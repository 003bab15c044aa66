/*
 * Builds accounting exports of one journal in eight formats. File first picks the map through
 * MapFor, then hands the journal to one serializer. Each serializer walks either the flat list
 * from Rows (one row per voucher line, in journal order) or the de-duplicated list from Ledgers.
 * Utf8 turns CSV and XML text into bytes, and only CSV gets a BOM. CSV cells go through Cell and
 * Row, and ParseCsv reads the same quoting back. The Tally, Zoho, QuickBooks and Xero files
 * narrate in English; only the plain CSV and Excel use the caller's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // Accounting export: one journal, eight file layouts.
    //
    // Two formats are plain spreadsheets (Excel / CSV) and six are what
    // accounting software imports: Tally voucher and ledger XML, Zoho Books
    // journal and chart-of-accounts CSV, QuickBooks Online journal CSV and Xero
    // manual-journal CSV.  Every one of them comes out of the same set of rows
    // ([Rows]) and only the serialisation differs, so a fix to a narration or a
    // rounding rule is a one-place change.
    public static class AccExport
    {
        /// <summary>
        /// Format identifiers compared by exact string. Tally, Zoho, QuickBooks and Xero share
        /// their values with the AccSoftware names, because SoftwareOf returns these constants and
        /// MapFor compares them with map.Software.
        /// </summary>
        public const string Xlsx = "xlsx", Csv = "csv", Tally = "tally", TallyLedgers = "tally_ledgers",
            Zoho = "zoho", ZohoAccounts = "zoho_accounts", QuickBooks = "qbo", Xero = "xero";

        /// <summary>
        /// Eight entries; Known searches this array, so a new format must be added here as well as
        /// to File.
        /// </summary>
        public static readonly string[] Formats = { Xlsx, Csv, Tally, TallyLedgers, Zoho, ZohoAccounts, QuickBooks, Xero };

        // Plain files need no software map at all.
        public static bool IsPlain(string format) => format == Xlsx || format == Csv;

        // The Tally and Zoho formats, which need their own right.
        public static bool NeedsFormats(string format) =>
            format == Tally || format == TallyLedgers || format == Zoho || format == ZohoAccounts;

        // Per-format permission so a branch can be limited to, say, plain
        // Excel.
        public static string Capability(string format) => NeedsFormats(format) ? "acc_formats" : "acc_export";

        /// <summary>
        /// Array.IndexOf uses case-sensitive string equality, so "CSV" or " csv" is not known; null
        /// is not found either.
        /// </summary>
        public static bool Known(string format) => Array.IndexOf(Formats, format) >= 0;

        /// <summary>
        /// Tries the locale-specific text, then the general lookup, then the key itself, so a
        /// missing translation shows the raw key instead of null.
        /// </summary>
        private static string T(string key, string locale) => L.GetIn(key, locale) ?? L.Get(key, false) ?? key;

        // One place formats money so every file in this module agrees.
        public static string M(long minor) => Fmt.Money(Money.FromMinor(minor));

        /// <summary>
        /// Resolves the kind through KindKey and then T, so an untranslated kind comes back as its
        /// key, for example "acc_k_sales".
        /// </summary>
        public static string KindName(string kind, string locale) => T(KindKey(kind), locale);

        /// <summary>
        /// Three kinds use keys with other prefixes; every other kind becomes "acc_k_" plus the
        /// kind, so "expense" gives "acc_k_expense".
        /// </summary>
        public static string KindKey(string kind) =>
            kind == "supplier_credit" ? "fxl_acc_k_supplier_credit"
            : kind == "advance_vat" ? "dvt_acc_k_adv"
            : kind == "advance_vat_back" ? "dvt_acc_k_adv_back"
            : "acc_k_" + kind;

        // What a row is about, for the reader of the books.
        public static string Narration(AccVoucher v, string locale)
        {
            // The kind name leads every narration; the rest depends on whether the voucher has a
            // reference.
            string kind = KindName(v.Kind, locale);
            // A reference replaces everything else: date, count and free text are all left out.
            if (!string.IsNullOrEmpty(v.Reference)) return kind + " " + v.Reference;
            string s = kind + " " + Fmt.Date(v.Day);
            // The count is shown only above one and in invariant digits, e.g. kind, date, then "
            // (3)" for three grouped documents.
            if (v.Count > 1) s += " (" + v.Count.ToString(CultureInfo.InvariantCulture) + ")";
            if (!string.IsNullOrEmpty(v.Narration)) s += " - " + v.Narration;
            return s;
        }

        // One row per voucher line, with the account the map resolves its
        // bucket to.
        public static List<AccRow> Rows(AccJournal j, AccMap map)
        {
            var rows = new List<AccRow>();
            bool tally = map.Software == Tally;
            foreach (AccVoucher v in j.Vouchers)
            {
                foreach (AccLine l in v.Lines)
                {
                    // map.Resolve turns the line's bucket into an account; Ledger and Contact are
                    // then filled from it and the line's party.
                    var row = new AccRow { Voucher = v, Line = l, Account = map.Resolve(l.Bucket) };
                    // Tally's ledgers ARE the chart of accounts: the person has
                    // to be a ledger.
                    row.Ledger = row.Account.Name;
                    // With Tally the party replaces the ledger name and Contact stays unset. Other
                    // software keeps the account as ledger and moves the party to Contact.
                    if (!string.IsNullOrEmpty(l.Party)) { if (tally) row.Ledger = l.Party; else row.Contact = l.Party; }
                    rows.Add(row);
                }
            }
            // Rows keep voucher order and, inside a voucher, line order; TallyVouchers relies on a
            // voucher's lines being adjacent.
            return rows;
        }

        // The ledgers an import file must declare, de-duplicated in the order
        // they first appear.
        public static List<AccAccount> Ledgers(AccJournal j, AccMap map)
        {
            var list = new List<AccAccount>();
            // Ledger names are matched case-insensitively here. Totals uses ordinal keys, so names
            // differing only in case are one entry here but two there.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AccRow r in Rows(j, map))
            {
                if (!seen.Add(r.Ledger)) continue;
                // Only a ledger that is the account itself keeps its code; a Tally party ledger
                // gets an empty code but still takes the type of the account its line resolved to.
                list.Add(new AccAccount { Name = r.Ledger, Code = r.Ledger == r.Account.Name ? r.Account.Code : "", Type = r.Account.Type });
            }
            return list;
        }

        public static string FileName(AccJournal j, string format) => FileName(j.From, j.To, format);
        public static string FileName(DateTime from, DateTime to, string format)
        {
            // A one-day span shows one date. Only the date parts are compared, so a range ending
            // later the same day still gives a single date.
            string span = Fmt.Date(from) + (to.Date != from.Date ? "-" + Fmt.Date(to) : "");
            switch (format)
            {
                case Tally: return "tally-vouchers-" + span + ".xml";
                case TallyLedgers: return "tally-ledgers-" + span + ".xml";
                case Zoho: return "zoho-books-journals-" + span + ".csv";
                case ZohoAccounts: return "zoho-books-accounts-" + span + ".csv";
                case QuickBooks: return "quickbooks-journal-" + span + ".csv";
                case Xero: return "xero-manual-journals-" + span + ".csv";
                case Csv: return "journal-" + span + ".csv";
                // Also reached by any unknown format, matching File's default of Excel.
                default: return "journal-" + span + ".xlsx";
            }
        }

        // Which software a format is made for, or null for the two plain files.
        public static string SoftwareOf(string format)
        {
            switch (format)
            {
                case Tally: case TallyLedgers: return Tally;
                case Zoho: case ZohoAccounts: return Zoho;
                case QuickBooks: return QuickBooks;
                case Xero: return Xero;
                default: return null;
            }
        }

        // The map to use for this one file: a software format follows its own
        // software, the plain files keep the branch's map.
        public static AccMap MapFor(string format, AccMap map)
        {
            string need = SoftwareOf(format);
            // The plain files get null from SoftwareOf and keep the branch's map; a software
            // format whose software differs from the branch's gets map.With for that software.
            return need == null || need == map.Software ? map : map.With(need);
        }

        public static AccFile File(string format, AccJournal j, AccMap map, AccShop shop, string locale)
        {
            // Rebinding first means every serializer below resolves accounts with the map for this
            // file's software, not necessarily the branch's.
            map = MapFor(format, map);
            var f = new AccFile { Name = FileName(j, format) };
            switch (format)
            {
                case Tally:
                    f.Bytes = Utf8(TallyVouchers(j, map, shop), false);
                    f.ContentType = "application/xml";
                    break;
                case TallyLedgers:
                    f.Bytes = Utf8(TallyMasters(j, map), false);
                    f.ContentType = "application/xml";
                    break;
                case Zoho:
                    f.Bytes = Utf8(ZohoJournals(j, map, shop), true);
                    f.ContentType = "text/csv; charset=utf-8";
                    break;
                case ZohoAccounts:
                    f.Bytes = Utf8(ZohoChart(j, map), true);
                    f.ContentType = "text/csv; charset=utf-8";
                    break;
                case QuickBooks:
                    f.Bytes = Utf8(QuickBooksJournal(j, map, shop), true);
                    f.ContentType = "text/csv; charset=utf-8";
                    break;
                case Xero:
                    f.Bytes = Utf8(XeroJournals(j, map), true);
                    f.ContentType = "text/csv; charset=utf-8";
                    break;
                case Csv:
                    f.Bytes = Utf8(PlainCsv(j, map, shop, locale), true);
                    f.ContentType = "text/csv; charset=utf-8";
                    break;
                // Xlsx and any unknown format land here; Excel returns bytes directly, so Utf8 is
                // not used.
                default:
                    f.Bytes = Excel(j, map, shop, locale);
                    f.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    break;
            }
            return f;
        }

        // UTF-8 throughout; the CSV files carry a BOM so they are read as
        // UTF-8, the XML files do not.
        static byte[] Utf8(string text, bool bom)
        {
            // UTF8Encoding(false).GetBytes emits no preamble, so the BOM is added by hand below.
            byte[] body = new UTF8Encoding(false).GetBytes(text);
            if (!bom) return body;
            // Encoding.UTF8.GetPreamble gives the three bytes EF BB BF, copied in front of the
            // body.
            byte[] p = Encoding.UTF8.GetPreamble();
            var all = new byte[p.Length + body.Length];
            p.CopyTo(all, 0);
            body.CopyTo(all, p.Length);
            return all;
        }

        public static string Cell(string s)
        {
            // Null becomes empty and CsvSafe.Cell runs before quoting, so anything it adds is
            // quoted too.
            s = CsvSafe.Cell(s ?? "");
            // Quotes only when needed and doubles inner quotes: a"b becomes "a""b", while plain
            // text stays unquoted.
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        static void Row(StringBuilder sb, params string[] cells)
        {
            for (int i = 0; i < cells.Length; i++) { if (i > 0) sb.Append(','); sb.Append(Cell(cells[i])); }
            // Each record ends with CRLF; ParseCsv drops the CR.
            sb.Append("\r\n");
        }

        // A quoting-aware CSV reader; a leading BOM is skipped.
        public static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            // A leading U+FEFF is removed, so a file written with Utf8(..., true) and decoded with
            // its BOM parses cleanly.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote is one literal quote; a single quote ends
                        // the quoted part and later characters join the same cell.
                        if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                        else quoted = false;
                    }
                    else cell.Append(c);
                    // Commas, CR and LF inside quotes are kept as data.
                    continue;
                }
                // A quote outside a quoted part starts one anywhere in the cell, not only at its
                // start.
                if (c == '"') { quoted = true; continue; }
                if (c == ',') { row.Add(cell.ToString()); cell.Length = 0; continue; }
                // A CR outside quotes is dropped, so CRLF and LF line endings parse alike.
                if (c == '\r') continue;
                // A blank line yields a row holding one empty cell.
                if (c == '\n') { row.Add(cell.ToString()); cell.Length = 0; rows.Add(row); row = new List<string>(); continue; }
                cell.Append(c);
            }
            // Adds a last row that has no trailing newline. A trailing newline adds no empty row,
            // and empty text returns no rows.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
            return rows;
        }

        /// <summary>
        /// Zero gives an empty cell, so each line shows an amount only on its own side.
        /// </summary>
        static string Amount(long minor) { return minor == 0 ? "" : M(minor); }

        // -------- plain spreadsheet --------

        public static string[] PlainColumns(string locale) => new[]
        {
            T("acc_col_date", locale), T("acc_col_voucher", locale), T("acc_col_type", locale),
            T("acc_col_reference", locale), T("acc_col_code", locale), T("acc_col_account", locale),
            T("acc_col_party", locale), T("acc_col_description", locale), T("acc_col_debit", locale),
            T("acc_col_credit", locale), T("acc_col_currency", locale), T("acc_col_branch", locale)
        };

        /// <summary>
        /// The cells must stay in PlainColumns' order: date, voucher, type, reference, code,
        /// ledger, party, narration, debit, credit, currency, branch.
        /// </summary>
        public static string PlainCsv(AccJournal j, AccMap map, AccShop shop, string locale)
        {
            var sb = new StringBuilder();
            Row(sb, PlainColumns(locale));
            foreach (AccRow r in Rows(j, map))
                Row(sb, Fmt.Date(r.Voucher.Day), r.Voucher.Number, KindName(r.Voucher.Kind, locale),
                    r.Voucher.Reference, r.Account.Code, r.Ledger, r.Contact, Narration(r.Voucher, locale),
                    Amount(r.Line.Debit), Amount(r.Line.Credit), shop.Currency, r.Voucher.Branch);
            return sb.ToString();
        }

        // Ledger totals for the period, in the order the ledgers first
        // appear, as separate debit and credit.
        public static List<object[]> Totals(AccJournal j, AccMap map)
        {
            // order keeps first appearance, since the dictionaries carry no order of their own.
            var order = new List<string>();
            var dr = new Dictionary<string, long[]>(StringComparer.Ordinal);
            var code = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (AccRow r in Rows(j, map))
            {
                // The code is taken from the ledger's first row; slot 0 sums debits and slot 1
                // credits, in minor units.
                if (!dr.TryGetValue(r.Ledger, out long[] v)) { v = new long[2]; dr[r.Ledger] = v; order.Add(r.Ledger); code[r.Ledger] = r.Account.Code; }
                v[0] += r.Line.Debit; v[1] += r.Line.Credit;
            }
            var rows = new List<object[]>();
            foreach (string name in order)
                rows.Add(new object[] { code[name], name, Money.FromMinor(dr[name][0]), Money.FromMinor(dr[name][1]) });
            return rows;
        }

        public static byte[] Excel(AccJournal j, AccMap map, AccShop shop, string locale)
        {
            // The locale's direction is passed to the workbook writer at the end.
            bool rtl = L.IsRtlLocale(locale);
            var journal = new XlsxSheet(T("acc_sheet_journal", locale));
            // The arrow and end date appear only when To differs from From; the whole DateTime is
            // compared here, while FileName compares dates only.
            journal.Add(true, shop.Name + "  ·  " + T("acc_title", locale) + "  ·  " + Fmt.Date(j.From)
                + (j.To != j.From ? " → " + Fmt.Date(j.To) : ""));
            if (!Fmt.IsBlank(shop.TaxNumber))
                journal.Add(false, (Fmt.IsBlank(shop.TaxLabel) ? T("acc_tax_no", locale) : shop.TaxLabel) + ": " + shop.TaxNumber);
            // A blank spacer row between the heading lines and the column header.
            journal.Add(false);
            string[] cols = PlainColumns(locale);
            var head = new object[cols.Length];
            // Copied into object[] because the sheet takes cells as objects.
            for (int i = 0; i < cols.Length; i++) head[i] = cols[i];
            journal.Add(true, head);
            long debits = 0, credits = 0;
            foreach (AccRow r in Rows(j, map))
            {
                // Zero sides become null cells; amounts are Money values, not formatted text as in
                // the CSV.
                journal.Add(false, Fmt.Date(r.Voucher.Day), r.Voucher.Number, KindName(r.Voucher.Kind, locale),
                    r.Voucher.Reference, r.Account.Code, r.Ledger, r.Contact, Narration(r.Voucher, locale),
                    r.Line.Debit == 0 ? null : Money.FromMinor(r.Line.Debit),
                    r.Line.Credit == 0 ? null : Money.FromMinor(r.Line.Credit),
                    shop.Currency, r.Voucher.Branch);
                debits += r.Line.Debit; credits += r.Line.Credit;
            }
            // Eight nulls skip the eight text columns, so the totals sit under the debit and
            // credit columns.
            journal.Add(true, T("acc_total", locale), null, null, null, null, null, null, null,
                Money.FromMinor(debits), Money.FromMinor(credits));
            // Twelve widths, one per PlainColumns column.
            journal.Widths = new[] { 12, 22, 20, 14, 10, 32, 22, 40, 14, 14, 10, 10 };

            var accounts = new XlsxSheet(T("acc_sheet_accounts", locale));
            accounts.Add(true, T("acc_col_code", locale), T("acc_col_account", locale),
                T("acc_col_debit", locale), T("acc_col_credit", locale));
            // Each object[] fills the params array itself, giving four cells: code, name, debit,
            // credit.
            foreach (object[] t in Totals(j, map)) accounts.Add(false, t);
            // Reuses the journal sums; both sheets add up the same rows, so the totals agree.
            accounts.Add(true, null, T("acc_total", locale), Money.FromMinor(debits), Money.FromMinor(credits));
            accounts.Widths = new[] { 10, 36, 16, 16 };

            var vat = new XlsxSheet(T("acc_sheet_vat", locale));
            if (!Fmt.IsBlank(shop.TaxNumber))
            {
                vat.Add(true, Fmt.IsBlank(shop.TaxLabel) ? T("acc_tax_no", locale) : shop.TaxLabel, shop.TaxNumber);
                vat.Add(false);
            }
            vat.Add(true, T("acc_vat_rate", locale), T("acc_vat_amount", locale));
            // One row per rate key from VatByRate, with the rate shown as text by AccMap.RateText.
            foreach (KeyValuePair<long, long> kv in j.VatByRate()) vat.Add(false, AccMap.RateText(kv.Key), Money.FromMinor(kv.Value));
            vat.Add(true, T("acc_vat_net", locale), Money.FromMinor(j.NetVat));
            vat.Add(true, T("acc_vat_base", locale), Money.FromMinor(j.NetBase));
            vat.Add(false);
            // Document counts are cast to long so they are written as numbers.
            vat.Add(false, T("acc_receipts", locale), (long)j.Receipts);
            vat.Add(false, T("acc_returns", locale), (long)j.Returns);
            vat.Add(false, T("acc_voided_out", locale), (long)j.VoidedOut);
            vat.Add(false, T("acc_void_reversals", locale), (long)j.VoidReversals);
            // The stock line is written only when the amount is non-zero.
            if (j.StockReceived != 0) vat.Add(false, T("acc_stock_received", locale), Money.FromMinor(j.StockReceived));
            vat.Widths = new[] { 46, 18 };

            // Sheet order is journal, accounts, VAT.
            return ZalteRio.Xlsx.Write(new List<XlsxSheet> { journal, accounts, vat }, rtl);
        }

        // -------- Tally --------

        static string X(string s)
        {
            // Escapes the five XML special characters. Characters below 0x20 are dropped except
            // tab, so CR and LF vanish too; null becomes empty.
            var sb = new StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&apos;"); break;
                    default: if (c >= 0x20 || c == '\t') sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static string TallyType(string kind, bool allJournal)
        {
            // The map's all-journal setting overrides every kind; otherwise unknown kinds also
            // fall back to Journal.
            if (allJournal) return "Journal";
            switch (kind)
            {
                case "sales": return "Sales";
                case "return": case "void": return "Credit Note";
                case "credit_payment": case "cash_in": return "Receipt";
                case "expense": case "cash_out": case "supplier_payment": return "Payment";
                case "supplier_invoice": return "Purchase";
                default: return "Journal";
            }
        }

        public static string TallyVouchers(AccJournal j, AccMap map, AccShop shop)
        {
            var sb = new StringBuilder();
            // Vouchers go inside one Import Data envelope whose report name is Vouchers.
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<ENVELOPE>\r\n <HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER>\r\n <BODY>\r\n  <IMPORTDATA>\r\n")
              .Append("   <REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME></REQUESTDESC>\r\n   <REQUESTDATA>\r\n");
            AccVoucher cur = null;
            List<AccRow> rows = Rows(j, map);
            for (int i = 0; i < rows.Count; i++)
            {
                AccRow r = rows[i];
                // A new voucher element opens when the row's voucher object changes, compared by
                // reference.
                if (r.Voucher != cur)
                {
                    cur = r.Voucher;
                    string type = TallyType(cur.Kind, map.TallyJournal);
                    sb.Append("    <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">\r\n     <VOUCHER VCHTYPE=\"").Append(X(type)).Append("\" ACTION=\"Create\" OBJVIEW=\"Accounting Voucher View\">\r\n");
                    // The date is written as yyyyMMdd in invariant digits.
                    sb.Append("      <DATE>").Append(cur.Day.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append("</DATE>\r\n");
                    sb.Append("      <VOUCHERTYPENAME>").Append(X(type)).Append("</VOUCHERTYPENAME>\r\n");
                    sb.Append("      <VOUCHERNUMBER>").Append(X(cur.Number)).Append("</VOUCHERNUMBER>\r\n");
                    // Without a reference, the voucher number doubles as the reference.
                    sb.Append("      <REFERENCE>").Append(X(string.IsNullOrEmpty(cur.Reference) ? cur.Number : cur.Reference)).Append("</REFERENCE>\r\n");
                    sb.Append("      <NARRATION>").Append(X(Narration(cur, "en"))).Append("</NARRATION>\r\n");
                    sb.Append("      <PERSISTEDVIEW>Accounting Voucher View</PERSISTEDVIEW>\r\n      <ISINVOICE>No</ISINVOICE>\r\n");
                }
                // A line with no debit is written as a credit, so a line with both sides zero
                // becomes a zero credit.
                bool debit = r.Line.Debit > 0;
                long amt = debit ? r.Line.Debit : r.Line.Credit;
                // A debit is deemed positive with a negative amount, a credit is not deemed
                // positive and has a positive amount; a debit of 1500 minor units becomes "-"
                // followed by M(1500).
                sb.Append("      <ALLLEDGERENTRIES.LIST><LEDGERNAME>").Append(X(r.Ledger)).Append("</LEDGERNAME><ISDEEMEDPOSITIVE>").Append(debit ? "Yes" : "No").Append("</ISDEEMEDPOSITIVE><AMOUNT>").Append(debit ? "-" : "").Append(AccExport.M(amt)).Append("</AMOUNT></ALLLEDGERENTRIES.LIST>\r\n");
                // The voucher closes after its last row, when the next row belongs to another
                // voucher or the list ends; a voucher with no lines writes nothing.
                if (i + 1 == rows.Count || rows[i + 1].Voucher != cur)
                    sb.Append("     </VOUCHER>\r\n    </TALLYMESSAGE>\r\n");
            }
            sb.Append("   </REQUESTDATA>\r\n  </IMPORTDATA>\r\n </BODY>\r\n</ENVELOPE>\r\n");
            return sb.ToString();
        }

        public static string TallyMasters(AccJournal j, AccMap map)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<ENVELOPE>\r\n <HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER>\r\n <BODY>\r\n  <IMPORTDATA>\r\n")
              .Append("   <REQUESTDESC><REPORTNAME>All Masters</REPORTNAME></REQUESTDESC>\r\n   <REQUESTDATA>\r\n");
            // One ledger master per entry from Ledgers, filed under the Tally group for its
            // account type.
            foreach (AccAccount a in Ledgers(j, map))
            {
                sb.Append("    <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">\r\n     <LEDGER NAME=\"").Append(X(a.Name)).Append("\" ACTION=\"Create\">\r\n");
                sb.Append("      <NAME.LIST><NAME>").Append(X(a.Name)).Append("</NAME></NAME.LIST>\r\n");
                sb.Append("      <PARENT>").Append(X(AccType.TallyGroup(a.Type))).Append("</PARENT>\r\n");
                sb.Append("     </LEDGER>\r\n    </TALLYMESSAGE>\r\n");
            }
            sb.Append("   </REQUESTDATA>\r\n  </IMPORTDATA>\r\n </BODY>\r\n</ENVELOPE>\r\n");
            return sb.ToString();
        }

        // -------- Zoho Books --------

        public static string ZohoJournals(AccJournal j, AccMap map, AccShop shop)
        {
            var sb = new StringBuilder();
            // Thirteen columns; each row below must supply them in this order.
            Row(sb, "Journal Date", "Journal Number", "Reference Number", "Notes", "Journal Type", "Currency",
                "Account", "Account Code", "Description", "Contact Name", "Debit", "Credit", "Status");
            foreach (AccRow r in Rows(j, map))
                Row(sb, Fmt.Date(r.Voucher.Day), r.Voucher.Number,
                    string.IsNullOrEmpty(r.Voucher.Reference) ? r.Voucher.Number : r.Voucher.Reference,
                    Narration(r.Voucher, "en"), "both", shop.Currency,
                    r.Ledger, r.Account.Code, KindName(r.Voucher.Kind, "en"), r.Contact,
                    Amount(r.Line.Debit), Amount(r.Line.Credit), "published");
            return sb.ToString();
        }

        public static string ZohoChart(AccJournal j, AccMap map)
        {
            var sb = new StringBuilder();
            // The chart lists only ledgers used in this journal, each described as "POS" and typed
            // through AccType.ZohoType.
            Row(sb, "Account Name", "Account Code", "Description", "Account Type");
            foreach (AccAccount a in Ledgers(j, map))
                Row(sb, a.Name, a.Code, "POS", AccType.ZohoType(a.Type));
            return sb.ToString();
        }

        // -------- QuickBooks Online --------

        // Day/month/year, invariant.  The QuickBooks journal has no code
        // column: the account column carries the ledger name.  The journal
        // number is capped at 21 characters.
        static string DayMonthYear(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        public static string QuickBooksJournal(AccJournal j, AccMap map, AccShop shop)
        {
            var sb = new StringBuilder();
            // Location carries the branch, and Class is always empty.
            Row(sb, "JournalNo", "JournalDate", "AccountName", "Debits", "Credits", "Description",
                "Name", "Currency", "Location", "Class");
            foreach (AccRow r in Rows(j, map))
                Row(sb, QuickBooksNumber(r.Voucher.Number), DayMonthYear(r.Voucher.Day), r.Ledger,
                    Amount(r.Line.Debit), Amount(r.Line.Credit), Narration(r.Voucher, "en"),
                    r.Contact, shop.Currency, r.Voucher.Branch, "");
            return sb.ToString();
        }

        public static string QuickBooksNumber(string number)
        {
            // The tail is what distinguishes two vouchers, so cut the "POS-"
            // prefix off first and only clip what is still too long.
            if (number.Length > 21 && number.StartsWith("POS-", StringComparison.Ordinal)) number = number.Substring(4);
            // Keeps the last 21 characters. A 30-character "POS-" number loses its prefix, then
            // its first five characters. A number of 21 or fewer is returned unchanged, prefix and
            // all. number must be non-null.
            return number.Length <= 21 ? number : number.Substring(number.Length - 21);
        }

        // -------- Xero --------

        // Every line of a voucher carries the same narration.  There is no
        // credit column, so the side is the sign of the amount.
        public static string XeroJournals(AccJournal j, AccMap map)
        {
            var sb = new StringBuilder();
            Row(sb, "*Narration", "*Date", "Description", "*AccountCode", "*TaxRate", "*Amount",
                "TrackingName1", "TrackingOption1", "TrackingName2", "TrackingOption2");
            foreach (AccRow r in Rows(j, map))
            {
                // Debit minus credit: a debit of 500 gives M(500) and a credit of 500 gives
                // M(-500).
                long signed = r.Line.Debit - r.Line.Credit;
                // The contact is appended only when non-empty; Contact must not be null, because
                // its Length is read.
                string line = r.Ledger + (r.Contact.Length > 0 ? " - " + r.Contact : "");
                Row(sb, r.Voucher.Number + " " + Narration(r.Voucher, "en"), DayMonthYear(r.Voucher.Day),
                    line, r.Account.Code, map.XeroTax, M(signed), "", "", "", "");
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// One chart or ledger entry. The type defaults to the same string as AccType.Expense, and the
    /// code stays empty for party ledgers.
    /// </summary>
    public sealed class AccAccount
    {
        public string Name = "";
        public string Code = "";
        public string Type = "expense";
    }
}
