namespace ZalteRio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    // A year of sales as one tidy file a book-keeper can sum without a support
    // call. State is derived, never stored: VOID receipts mark their SALE
    // through the record list. Every cell is a string; the reader decides
    // which cells are numeric.
    public static class SalesExport
    {
        // The seven promise_* columns are kept apart from the base columns and
        // appended after them, so the base columns keep their order.
        public static readonly string[] Columns = new string[]
        {
            "receipt", "date", "time", "kind", "voided",
            "tender", "cashier", "customer", "customer_id",
            "table", "till", "pricelevel", "items",
            "subtotal", "discount", "service", "vat", "total", "paid", "paid_cash", "paid_card",
            "ref_receipt"
        };

        public static readonly string[] PromiseColumns = new string[]
        {
            "promised_day", "promised_time", "promised_until",
            "promised_utc", "promised_until_utc", "store_zone", "promised_late"
        };

        /// <summary>
        /// The header is built from the same two arrays as FullRow, so the header and the cells
        /// always line up.
        /// </summary>
        public static string[] AllColumns()
        {
            string[] all = new string[Columns.Length + PromiseColumns.Length];
            Columns.CopyTo(all, 0);
            PromiseColumns.CopyTo(all, Columns.Length);
            return all;
        }

        public static string[] Row(Sale s, bool voided)
        {
            return new string[]
            {
                s.ReceiptNo.ToString(Fmt.Inv),
                Fmt.Date(s.Time),
                s.Time.ToString("HH:mm:ss", Fmt.Inv),
                s.Kind,
                (s.Kind == "SALE" && voided) ? "1" : "0",
                Cell(s.Tender),
                Cell(s.Cashier),
                Cell(s.CustomerName),
                Cell(s.CustomerId),
                Cell(s.Table),
                Cell(s.Till),
                Cell(s.PriceLevel),
                Fmt.Qty(s.ItemCount),
                // Before line discounts, since the discount column holds them: the columns add up.
                Fmt.Money(s.Subtotal + s.TotalDiscount - s.Discount),
                Fmt.Money(s.TotalDiscount),
                Fmt.Money(s.Service),
                Fmt.Money(s.Vat),
                Fmt.Money(s.Total),
                Fmt.Money(s.Paid),
                Fmt.Money(s.PaidCash),
                Fmt.Money(s.PaidCard),
                (s.RefNo > 0) ? s.RefNo.ToString(Fmt.Inv) : ""
            };
        }

        // Base row + web-order cells, one shape for the file and the audit.
        public static string[] FullRow(Sale s, bool voided, TimeZoneInfo fallback)
        {
            string[] basic = Row(s, voided);
            string[] more = PromiseCells(s, fallback);
            string[] all = new string[basic.Length + more.Length];
            basic.CopyTo(all, 0);
            more.CopyTo(all, basic.Length);
            return all;
        }

        // Cells of the seven promise_* columns. Every cell is blank for a sale
        // that carries no order or no delivery promise.
        public static string[] PromiseCells(Sale s, TimeZoneInfo fallback)
        {
            DeliveryPromise due = (s == null || s.Order == null) ? null : s.Order.Due;
            // Seven blanks keep the row the same width as the header when there is no promise.
            if (due == null) return new string[] { "", "", "", "", "", "", "" };
            return SafeCells(new string[]
            {
                due.Day, due.Time, due.Until, due.Utc, due.UntilUtc, due.Zone, Late(s, fallback)
            });
        }

        // "1" when the sale was entered past its promise, "0" when it was not,
        // "" when the question does not apply (no promise, wrong kind, or the
        // stamp could not be read). A DATE-only promise is honoured up to its
        // deadline, exclusive; a date+time one through its stamped second,
        // because that second is what the customer was shown.
        // DoneAt wins over Stamp: the time the bill was entered is the fact
        // the comparison is about.
        public static string Late(Sale s, TimeZoneInfo fallback)
        {
            if (s == null || s.Order == null || s.Order.Due == null
                || s.Kind != "SALE") return "";
            DateTimeOffset when;
            if (!Stamps.TryParseIso(s.Order.DoneAt, out when))
            {
                // The sale's own stamp is the fallback when DoneAt cannot be parsed; with neither
                // readable the cell is blank, not "0".
                if (s.Stamp == null || !s.Stamp.TryAt(out when)) return "";
            }
            DateTimeOffset deadline = DeliveryPromises.Deadline(s.Order.Due, fallback);
            // A date-only deadline is the end of the day, so exactly reaching it is late; a timed
            // promise is late only after the stamped second.
            bool missed = s.Order.Due.DateOnly ? (when >= deadline) : (when > deadline);
            return missed ? "1" : "0";
        }

        public static string Join(string[] cells, string sep)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) sb.Append(sep);
                string c = cells[i] == null ? "" : cells[i];
                // The separator is searched as a string, so a multi-character separator is quoted
                // correctly too.
                bool quote = c.IndexOf('"') >= 0
                    || c.IndexOf(sep, StringComparison.Ordinal) >= 0
                    || c.IndexOf('\n') >= 0
                    || c.IndexOf('\r') >= 0
                    || c.IndexOf('\t') >= 0;
                // Embedded quotes are doubled inside a quoted cell, so a"b is written as "a""b".
                sb.Append(quote ? "\"" + c.Replace("\"", "\"\"") + "\"" : c);
            }
            return sb.ToString();
        }

        // A cell that starts with one of these opens as a FORMULA in Excel,
        // LibreOffice and Numbers — and a customer's own name is typed text,
        // so "=cmd|'/C calc'!A0" in a name becomes a running program the next
        // time the owner opens the export ("=HYPERLINK(...)" phones out). The
        // shape is Office's: prefix one apostrophe, the reader shows the cell
        // as TEXT. A leading '-' or '+' is a number's own sign, so it survives
        // when the whole cell parses as one — a typed -15 stays -15, and the
        // cell stays a number a spreadsheet can sum.
        public static string Cell(string s)
        {
            s = s ?? "";
            if (s.Length == 0) return s;
            char first = s[0];
            switch (first)
            {
                case '=': break;
                case '+': break;
                case '-': break;
                case '@': break;
                case '\t': break;
                case '\r': break;
                default: return s;
            }
            if (first == '-' || first == '+')
            {
                decimal n;
                // Only sign, digits and a decimal point are accepted, so "-1,000" or "+1e3" still
                // gets the apostrophe.
                if (decimal.TryParse(s, NumberStyles.AllowDecimalPoint
                    | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                    out n)) return s;           // a genuine number: sums in Excel
            }
            return "'" + s;
        }

        public static string[] SafeCells(string[] cells)
        {
            string[] all = new string[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                all[i] = Cell(cells[i]);
            }
            return all;
        }

        public static string Csv(IEnumerable<Sale> sales, TimeZoneInfo fallback,
            string sep, out int rows)
        {
            List<Sale> records = new List<Sale>(sales ?? new Sale[0]);
            Dictionary<int, bool> voidedRef = new Dictionary<int, bool>();
            foreach (Sale s in records)
            {
                // A first pass collects voided receipt numbers so a SALE is marked even when its
                // VOID comes later in the list.
                if (s.Kind == "VOID") voidedRef[s.ReceiptNo] = true;
            }
            StringBuilder sb = new StringBuilder(65536);
            // Rows end with CRLF whatever the platform's line ending is.
            sb.Append(Join(AllColumns(), sep)).Append("\r\n");
            rows = 0;
            foreach (Sale s in records)
            {
                sb.Append(Join(FullRow(s, voidedRef.ContainsKey(s.ReceiptNo), fallback), sep))
                    .Append("\r\n");
                rows = rows + 1;
            }
            return sb.ToString();
        }
    }
}
